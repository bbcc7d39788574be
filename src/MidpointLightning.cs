/*
 * Builds one seeded lightning bolt, a jagged main path from above down to the impact point plus
 * four side branches, and animates it over half a second. The owner advances the age with Update
 * and calls Render with the camera position; stroke and flash opacity are pure functions of that
 * age.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

internal sealed class MidpointLightning
{
    internal readonly Vector2[] Main;
    internal readonly List<Vector2[]> Branches = new();
    readonly Random random;
    float age;

    internal MidpointLightning(Vector2 impact, float top, int seed)
    {
        random = new Random(seed);
        // The main bolt has 16 segments and starts up to 22 pixels left or right of the impact
        // point.
        Main = Path(new Vector2(impact.X + Noise(22), top), impact, 16, 15);
        for (int i = 0; i < 4; i++)
        {
            // Branches leave from main points 3, 6, 9 and 12, alternating sides, each shorter and
            // flatter than the last.
            int index = 3 + i * 3;
            var origin = Main[index];
            float side = i % 2 == 0 ? -1 : 1;
            var end = origin + new Vector2(side * (44 - i * 7 + Noise(6)), 32 - i * 3);
            // Branch ends are kept at least 6 pixels above the impact point.
            end.Y = Math.Min(end.Y, impact.Y - 6);
            Branches.Add(Path(origin, end, 8, 6));
        }
    }

    float Noise(float range) => ((float)random.NextDouble() * 2 - 1) * range;

    Vector2[] Path(Vector2 start, Vector2 end, int segments, float jitter)
    {
        var points = new Vector2[segments + 1];
        points[0] = start; points[segments] = end;
        Subdivide(points, 0, segments, jitter);
        return points;
    }

    void Subdivide(Vector2[] points, int start, int end, float jitter)
    {
        if (end - start <= 1) return;
        int middle = (start + end) / 2;
        // Midpoint displacement: the horizontal jitter shrinks by 0.55 at each recursion level and
        // vertical jitter is 15% of it, so the coarse shape is rough and the fine detail stays
        // small.
        points[middle] = (points[start] + points[end]) * 0.5f + new Vector2(Noise(jitter), Noise(jitter * 0.15f));
        Subdivide(points, start, middle, jitter * 0.55f);
        Subdivide(points, middle, end, jitter * 0.55f);
    }

    internal static float StrokeOpacity(float age)
    {
        // For the first 0.075 s the bolt draws in at 0.4 opacity, then fades to zero at 0.5 s with
        // a brief bright flicker; at 0.3 s the fade is 0.2/0.425 ≈ 0.47, times 0.72 ≈ 0.34.
        if (age < 0 || age >= 0.5f) return 0;
        if (age < 0.075f) return 0.4f;
        float fade = MathHelper.Clamp((0.5f - age) / 0.425f, 0, 1);
        float flicker = age > 0.18f && age < 0.215f ? 1f : 0.72f;
        return fade * flicker;
    }

    internal static float FlashOpacity(float age)
    {
        // Two triangular pulses: 0.34 peak at 0.085 s and 0.12 peak at 0.195 s.
        float primary = MathHelper.Clamp(1 - Math.Abs(age - 0.085f) / 0.075f, 0, 1) * 0.34f;
        float secondary = MathHelper.Clamp(1 - Math.Abs(age - 0.195f) / 0.035f, 0, 1) * 0.12f;
        return Math.Max(primary, secondary);
    }

    internal void Update(float delta) => age += delta;

    internal void Render(Vector2 camera)
    {
        float alpha = StrokeOpacity(age);
        if (alpha <= 0) return;
        Draw.Rect(0, 0, 1920, 1080, Color.White * FlashOpacity(age));
        DrawPath(Main, camera, alpha, 1.4f, MathHelper.Clamp(age / 0.075f, 0, 1));
        if (age >= 0.075f)
            foreach (var branch in Branches)
                DrawPath(branch, camera, alpha * 0.68f, 0.65f, 1);
    }

    void DrawPath(Vector2[] points, Vector2 camera, float alpha, float width, float progress)
    {
        // Progress picks how many segments appear; the last one is drawn partway by lerping toward
        // its end point.
        float drawn = (points.Length - 1) * progress;
        for (int i = 1; i < points.Length && i - 1 < drawn; i++)
        {
            float partFade = 1 - i / (float)points.Length * 0.25f;
            Vector2 a = (points[i - 1] - camera) * 6, b = (Vector2.Lerp(points[i - 1], points[i], Math.Min(1, drawn - i + 1)) - camera) * 6;
            // Endpoints are snapped to the 6-pixel grid so lines match the game's pixel scale.
            a = new Vector2((float)Math.Round(a.X / 6) * 6, (float)Math.Round(a.Y / 6) * 6);
            b = new Vector2((float)Math.Round(b.X / 6) * 6, (float)Math.Round(b.Y / 6) * 6);
            Draw.Line(a, b, new Color(180, 188, 195) * alpha * 0.08f, (width + 3) * 6 * partFade);
            Draw.Line(a, b, new Color(218, 224, 226) * alpha * 0.30f, (width + 1) * 6 * partFade);
            Draw.Line(a, b, Color.White * alpha, width * 6 * partFade);
        }
    }
}
