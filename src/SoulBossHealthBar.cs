/*
 * Draws a fixed-position boss health bar whose colour tracks the remaining ratio. BaseColor maps
 * the ratio onto a three-stop ramp, Gradient lays a scrolling light band over that colour, and
 * Draw builds the frame, fill and side ornaments from both.
 */
using System;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

internal static class SoulBossHealthBar
{
    /// <summary>
    /// Ratios 0–0.5 blend red into the middle stop, and 0.5–1 blend that stop into teal; a ratio of
    /// 0.75 gives the colour halfway between the middle stop and teal.
    /// </summary>
    internal static Color BaseColor(float ratio)
    {
        ratio = MathHelper.Clamp(ratio, 0f, 1f);
        var red = new Color(201, 70, 89);
        var mauve = new Color(211, 166, 105);
        var teal = new Color(111, 191, 179);

        return ratio >= .5f
            ? Color.Lerp(mauve, teal, (ratio - .5f) * 2f)
            : Color.Lerp(red, mauve, ratio * 2f);
    }

    internal static Color Gradient(float ratio, float x, float time)
    {
        var b = BaseColor(ratio);
        // x is the fraction across the bar, so 14 rad spans about 2.2 bright bands, which drift
        // along as time grows.
        var wave = .5f + .5f * MathF.Sin(x * 14f - time * 2.4f);
        return Color.Lerp(b * .65f, Color.Lerp(b, new Color(229, 235, 239), .3f), wave);
    }

    internal static void Draw(float ratio, float time, bool vulnerable)
    {
        ratio = MathHelper.Clamp(ratio, 0f, 1f);

        var accent = BaseColor(ratio);
        var frame = new Color(104, 116, 131);

        Monocle.Draw.Rect(648, 1002, 624, 32, new Color(6, 8, 12) * .94f);

        // An octagon with cut corners that frames the 600×16 track at (660, 1010).
        var outline = new[]
        {
            new Vector2(650, 1010), new Vector2(660, 1002), new Vector2(1260, 1002),
            new Vector2(1270, 1010), new Vector2(1270, 1026), new Vector2(1260, 1034),
            new Vector2(660, 1034), new Vector2(650, 1026)
        };

        for (var i = 0; i < outline.Length; i++) Monocle.Draw.Line(outline[i], outline[(i + 1) % outline.Length], frame * .75f, 2f);

        Monocle.Draw.Rect(660, 1010, 600, 16, new Color(21, 24, 32));

        var fill = 600f * ratio;
        // Fill is laid in 2 px columns, the last trimmed to fill - x; at ratio 0.5 fill is 300 and
        // 150 columns are drawn, each with a lighter 2 px top edge and a darker 3 px lower band.
        for (var x = 0f; x < fill; x += 2f)
        {
            var color = Gradient(ratio, x / 600f, time);
            Monocle.Draw.Rect(660 + x, 1010, Math.Min(2f, fill - x), 16, color);
            Monocle.Draw.Rect(660 + x, 1010, Math.Min(2f, fill - x), 2, Color.Lerp(color, Color.White, .25f));
            Monocle.Draw.Rect(660 + x, 1023, Math.Min(2f, fill - x), 3, color * .55f);
        }

        Monocle.Draw.Line(new Vector2(660, 1006), new Vector2(1260, 1006), accent * .3f, 1f);
        Monocle.Draw.Line(new Vector2(660, 1030), new Vector2(1260, 1030), accent * .2f, 1f);
        // A 2 px cap marks the end of the fill and is brighter while vulnerable.
        if (fill > 0f) Monocle.Draw.Rect(660 + fill - 2f, 1010, 2, 16, Color.White * (vulnerable ? .85f : .4f));

        // Ticks at the track's thirds, x 860 and 1060.
        for (var i = 1; i < 3; i++) Monocle.Draw.Rect(660 + 600f * i / 3f, 1029, 1, 3, frame * .7f);

        for (var direction = -1; direction <= 1; direction += 2)
        {
            // Diamonds sit just outside the frame at x 637 and 1283, level with the middle of the
            // track.
            var p = new Vector2(direction < 0 ? 637 : 1283, 1018);
            var diamond = new[] { p + new Vector2(-5, 0), p + new Vector2(0, -5), p + new Vector2(5, 0), p + new Vector2(0, 5) };
            for (var i = 0; i < 4; i++) Monocle.Draw.Line(diamond[i], diamond[(i + 1) % 4], accent * .65f, 1f);

            Monocle.Draw.Rect(p.X - 1, p.Y - 1, 2, 2, accent * .7f);
        }
    }
}
