/*
 * Draws upper-case captions from a small stroke font whose glyphs are segments on a 7×7 grid.
 * SoulBossTitle scales that grid to 10×14 units per step and draws each segment as ink over a
 * thick black outline, with an optional eased rail beneath the text. StoryPixelFont reuses the
 * same Glyphs table but fills grid cells instead of drawing lines, and adds word wrap and a
 * character-count reveal.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

internal static class SoulBossTitle
{
    /// <summary>
    /// Each four-digit token is one segment: the start's column and row, then the end's, each 0–6;
    /// "0060" runs along the top row from column 0 to column 6. Only upper case and '.' exist, so
    /// callers upper-case their text first.
    /// </summary>
    internal static readonly Dictionary<char, string> Glyphs =
        new()
        {
            ['T'] = "0060 3036",
            ['H'] = "0006 6066 0363",
            ['E'] = "0006 0060 0353 0666",
            ['S'] = "6000 0003 0363 6366 6606",
            ['O'] = "1050 5061 6165 6556 5616 1605 0501 0110",
            ['U'] = "0005 0516 1656 5665 6560",
            ['L'] = "0006 0666",
            ['P'] = "0006 0050 5061 6162 6253 5303",
            ['A'] = "0630 3066 1454",
            ['I'] = "0060 3036 0666",
            ['B'] = "0006 0050 5061 6162 6253 5303 5364 6465 6556 5606",
            ['D'] = "0006 0040 4062 6264 6446 4606",
            ['F'] = "0006 0060 0353",
            ['C'] = "6110 1001 0105 0516 1665",
            ['G'] = "6110 1001 0105 0516 1665 6563 6333",
            ['J'] = "0060 6065 6556 5615 1504",
            ['K'] = "0006 0360 0366",
            ['M'] = "0006 0033 3360 6066",
            ['N'] = "0006 0066 6660",
            ['R'] = "0006 0050 5061 6162 6253 5303 3366",
            ['V'] = "0036 3660",
            ['W'] = "0016 1633 3356 5660",
            ['Y'] = "0033 6033 3336",
            ['X'] = "0066 6006",
            ['Q'] = "1050 5061 6165 6556 5616 1605 0501 0110 4466",
            ['Z'] = "0060 6006 0666",
            ['.'] = "2636"
        };

    internal static Color TitleColor(string text) =>
        text.ToUpperInvariant() switch
        {
            "PHASE II" => new Color(133, 228, 161),
            "PHASE III" => new Color(240, 153, 205),
            "BOSS DEFEATED" => new Color(230, 99, 109),
            _ => new Color(220, 223, 228)
        };

    internal static void Draw(string text, float opacity, float progress)
    {
        DrawAt(text, opacity, progress, new Vector2(960, 490), 1f, true);
    }

    internal static void DrawAt(
        string text,
        float opacity,
        float progress,
        Vector2 at,
        float scale,
        bool decoration,
        Color? tint = null)
    {
        if (opacity <= 0f) return;

        text = text.ToUpperInvariant();
        const float advance = 78f, spacingAdvance = 40f;

        // At scale 1 a glyph is 60 wide and advances 78, so starting at -18 drops the last
        // letter's trailing gap; "PHASE II" measures 7×78 + 40 - 18 = 568.
        var width = -18f;
        foreach (var ch in text) width += ch == ' ' ? spacingAdvance : advance;

        var x = at.X - width * scale / 2f;
        var y = at.Y;
        var baseColor = tint ?? TitleColor(text);
        var ink = baseColor * opacity;
        var shadow = Color.Black * (.85f * opacity);

        foreach (var ch in text)
        {
            if (ch == ' ')
            {
                x += spacingAdvance * scale;
                continue;
            }

            // A character with no glyph draws nothing but still takes a full advance.
            if (Glyphs.TryGetValue(ch, out var strokes))
                foreach (var s in strokes.Split(' '))
                {
                    var a = new Vector2(x + (s[0] - '0') * 10 * scale, y + (s[1] - '0') * 14 * scale);
                    var b = new Vector2(x + (s[2] - '0') * 10 * scale, y + (s[3] - '0') * 14 * scale);
                    DrawSegment(a, b, ink, shadow);

                    // Vertical strokes get an 8-unit crossbar at each end.
                    if (a.X == b.X)
                    {
                        DrawSegment(a - new Vector2(4, 0), a + new Vector2(4, 0), ink, shadow);
                        DrawSegment(b - new Vector2(4, 0), b + new Vector2(4, 0), ink, shadow);
                    }
                }

            x += advance * scale;
        }

        if (!decoration) return;

        var ease = Ease.CubeOut(MathHelper.Clamp(progress, 0f, 1f));
        // The rail grows with CubeOut of progress to at least 330 px on each side, or half the
        // text width plus 45 if that is larger; for "PHASE II" that is 329, so 330 wins.
        var rail = ease * System.Math.Max(330f, width * scale / 2f + 45f);
        var railColor = baseColor * (.65f * opacity);
        // It sits 120×scale below the anchor, under the 84-unit glyph height, leaving a 12 px gap
        // on each side of the centre diamond.
        var railCenter = at + new Vector2(0, 120 * scale);
        Monocle.Draw.Line(railCenter - new Vector2(12, 0), railCenter - new Vector2(rail, 0), railColor, 2f);
        Monocle.Draw.Line(railCenter + new Vector2(12, 0), railCenter + new Vector2(rail, 0), railColor, 2f);

        Monocle.Draw.Line(railCenter + new Vector2(-5, 0), railCenter + new Vector2(0, -5), ink, 2f);
        Monocle.Draw.Line(railCenter + new Vector2(0, -5), railCenter + new Vector2(5, 0), ink, 2f);
        Monocle.Draw.Line(railCenter + new Vector2(5, 0), railCenter + new Vector2(0, 5), ink, 2f);
        Monocle.Draw.Line(railCenter + new Vector2(0, 5), railCenter + new Vector2(-5, 0), ink, 2f);

        // — Vertical ticks at each rail end —
        foreach (var direction in new[] { -1f, 1f })
        {
            var end = railCenter + new Vector2(direction * rail, 0);
            Monocle.Draw.Line(end - new Vector2(0, 4), end + new Vector2(0, 4), railColor, 2f);
        }
    }

    private static void DrawSegment(Vector2 a, Vector2 b, Color ink, Color shadow)
    {
        Monocle.Draw.Line(a, b, shadow, 7f);
        Monocle.Draw.Line(a, b, ink, 3f);
    }
}

/// <summary>The opening's captions: SoulBossTitle's glyphs set in blocks, one block a game pixel on the HUD.</summary>
internal static class StoryPixelFont
{
    /// <summary>
    /// A glyph cell is 7 game pixels plus a 1-pixel gap, lines are 9 rows apart, and Columns allows
    /// 39 characters in a 320-pixel row.
    /// </summary>
    private const int Pixel = 6, Advance = 8, LineHeight = 9, Columns = 320 / Advance - 1;

    /// <summary>
    /// visible is the number of characters to reveal; spaces count, and each line end costs one
    /// more.
    /// </summary>
    internal static void Draw(string text, int visible, int y, Color color)
    {
        var lines = new List<string>();
        var line = "";
        foreach (var word in text.Split(' ', '\n'))
        {
            // Greedy wrap at 39 columns; spaces and newlines both just separate words, and a
            // longer word still gets a line to itself.
            if (line.Length > 0 && line.Length + 1 + word.Length > Columns)
            {
                lines.Add(line);
                line = word;
            }
            else line = line.Length > 0 ? line + " " + word : word;
        }

        lines.Add(line);
        foreach (var row in lines)
        {
            // Centres the row: 10 characters give x = (320 - 80 + 1) / 2 = 120 in integer
            // division.
            var x = (320 - row.Length * Advance + 1) / 2;
            foreach (var ch in row)
            {
                if (visible-- <= 0) return;
                DrawGlyph(ch, x, y, color);
                x += Advance;
            }

            visible--;
            y += LineHeight;
        }
    }

    private static void DrawGlyph(char ch, int x, int y, Color color)
    {
        if (!SoulBossTitle.Glyphs.TryGetValue(ch, out var strokes)) return;

        var lit = new bool[49];
        foreach (var s in strokes.Split(' '))
        {
            int x0 = s[0] - '0', y0 = s[1] - '0', dx = s[2] - '0' - x0, dy = s[3] - '0' - y0;
            // Walks each segment in max(|dx|, |dy|) rounded steps, at least one so a zero-length
            // stroke still lights its point; "0066" lights the 7 cells of the diagonal.
            var steps = System.Math.Max(1, System.Math.Max(System.Math.Abs(dx), System.Math.Abs(dy)));
            for (var i = 0; i <= steps; i++)
                lit[(y0 + (int)System.Math.Round(dy * i / (float)steps)) * 7 + x0 + (int)System.Math.Round(dx * i / (float)steps)] = true;
        }

        for (var i = 0; i < lit.Length; i++)
            if (lit[i]) Monocle.Draw.Rect((x + i % 7) * Pixel, (y + i / 7) * Pixel, Pixel, Pixel, color);
    }
}
