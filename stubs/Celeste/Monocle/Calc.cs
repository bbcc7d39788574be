// Stand-in for Monocle (Celeste's engine): math helpers and easers.
using System;
using Microsoft.Xna.Framework;

namespace Monocle;

public static class Calc {
    public static System.Random Random = new();

    public static float NextFloat(this System.Random random) => (float)random.NextDouble();
    public static float NextFloat(this System.Random random, float max) => (float)random.NextDouble() * max;
    public static bool Chance(this System.Random random, float chance) => random.NextDouble() < chance;

    public static float Approach(float val, float target, float maxMove) =>
        val > target ? Math.Max(val - maxMove, target) : Math.Min(val + maxMove, target);

    public static Vector2 Approach(Vector2 val, Vector2 target, float maxMove) {
        Vector2 diff = target - val;
        float length = diff.Length();
        return length <= maxMove ? target : val + diff / length * maxMove;
    }

    public static Vector2 AngleToVector(this float angleRadians, float length) =>
        new((float)Math.Cos(angleRadians) * length, (float)Math.Sin(angleRadians) * length);

    public static Vector2 SafeNormalize(this Vector2 vec, Vector2 ifZero) =>
        vec == Vector2.Zero ? ifZero : Vector2.Normalize(vec);

    public static Vector2 SafeNormalize(this Vector2 vec) => SafeNormalize(vec, Vector2.Zero);

    public static Vector2 Floor(this Vector2 vec) => new((float)Math.Floor(vec.X), (float)Math.Floor(vec.Y));

    public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
}

public static class Ease {
    public delegate float Easer(float t);

    public static readonly Easer SineInOut = t => (1 - (float)Math.Cos(t * MathHelper.Pi)) / 2;
    public static readonly Easer CubeOut = t => 1 - (1 - t) * (1 - t) * (1 - t);
}
