/*
 * Animates up to three tilted elliptical halos around a center, and the shards each one bursts
 * into. Update spins the rings still present and moves shards under gravity until they age out.
 * Point holds the ring geometry that both Draw and Break sample, so shards start on a ring's
 * current outline. Each Draw call covers only half of every ring, chosen by front, so a whole halo
 * needs one call with false and one with true.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

internal sealed class SoulBossHalos
{
    /// <summary>
    /// Speed eases toward Target, which is rerolled whenever Timer runs out; Seed phase-shifts this
    /// ring's shape wobble.
    /// </summary>
    private sealed class Ring
    {
        internal float Angle = Calc.NextFloat(Calc.Random, MathHelper.TwoPi), Speed, Target, Timer,
            Seed = Calc.NextFloat(Calc.Random, MathHelper.TwoPi);

        internal Ring()
        {
            Speed = Target = (Calc.Chance(Calc.Random, .5f) ? -1f : 1f) *
                             (.5f + Calc.NextFloat(Calc.Random, .4f));

            Timer = 2f;
        }
    }

    private sealed class Shard
    {
        internal Vector2 Position, Velocity;
        internal float Angle, Spin, Age, Length;
    }

    private readonly Ring[] rings = { new(), new(), new() };
    private readonly List<Shard> shards = new();
    private float clock;
    internal int Count { get; private set; } = 3;
    internal int FragmentCount => shards.Count;

    internal void Update(float dt)
    {
        clock += dt;
        for (var i = 0; i < Count; i++)
        {
            var r = rings[i];
            r.Timer -= dt;
            if (r.Timer <= 0f)
            {
                r.Timer = 2f + Calc.NextFloat(Calc.Random, 2f);
                r.Target = (Calc.Chance(Calc.Random, .5f) ? -1f : 1f) *
                           (.45f + Calc.NextFloat(Calc.Random, .45f));
            }

            // New targets of 0.45–0.9 rad/s in a random direction arrive every 2–4 s, and Speed
            // moves at most 0.45 rad/s per second toward them, so reversing from 0.9 to -0.9 takes
            // 4 s.
            r.Speed = Calc.Approach(r.Speed, r.Target, dt * .45f);
            r.Angle += r.Speed * dt;
        }

        for (var i = shards.Count - 1; i >= 0; i--)
        {
            var s = shards[i];
            s.Age += dt;
            s.Position += s.Velocity * dt;
            s.Velocity.Y += 18f * dt;
            s.Angle += s.Spin * dt;
            if (s.Age >= 1.4f) shards.RemoveAt(i);
        }
    }

    /// <summary>
    /// Radius is 38, 46 or 54 for index 0–2; the vertical radius breathes between 31% and 65% of
    /// it, and the ellipse is then rotated by Angle plus a ±0.12 rad wobble.
    /// </summary>
    private Vector2 Point(int index, float t)
    {
        var r = rings[index];
        float radius = 38 + index * 8;
        var eccentricity = .48f + .17f * MathF.Sin(clock * .45f + r.Seed);

        var point = new Vector2(
            MathF.Cos(t) * radius,
            MathF.Sin(t) * radius * eccentricity);

        var orbitalTilt = r.Angle + .12f * MathF.Sin(clock * .6f + r.Seed);

        return new Vector2(
            point.X * MathF.Cos(orbitalTilt) - point.Y * MathF.Sin(orbitalTilt),
            point.X * MathF.Sin(orbitalTilt) + point.Y * MathF.Cos(orbitalTilt));
    }

    /// <summary>
    /// Returns false once no rings remain; otherwise ring Count-1, the largest left, stops drawing
    /// and becomes 24 shards spaced evenly around it, pushed outward at 24–56 px/s with sideways
    /// jitter and a slight upward kick.
    /// </summary>
    internal bool Break(Vector2 center)
    {
        if (Count <= 0) return false;

        var index = --Count;
        for (var i = 0; i < 24; i++)
        {
            var t = i * MathHelper.TwoPi / 24f;
            var p = Point(index, t);
            shards.Add(
                new Shard
                {
                    Position = center + p,
                    Velocity =
                        Calc.SafeNormalize(p, Vector2.UnitY) * (24f + Calc.NextFloat(Calc.Random, 32f)) +
                        new Vector2(Calc.NextFloat(Calc.Random, 16f) - 8f, -9f),
                    Angle = Calc.NextFloat(Calc.Random, MathHelper.TwoPi),
                    Spin = Calc.NextFloat(Calc.Random, 5f) - 2.5f,
                    Length = 3f + Calc.NextFloat(Calc.Random, 4f)
                });
        }

        return true;
    }

    internal void Draw(Vector2 center, bool front, float fade)
    {
        for (var i = 0; i < Count; i++)
        for (var n = 0; n < 64; n++)
        {
            var t = n * MathHelper.TwoPi / 64f;
            // Samples with non-negative unrotated sine go to the front pass, the rest to the back
            // pass.
            if ((MathF.Sin(t) >= 0f) != front) continue;

            var a = center + Point(i, t);
            // 0.09817477 equals the 2π/64 sample step, so each segment ends where the next begins.
            var b = center + Point(i, t + .09817477f);
            var pulse = .38f + .20f * MathF.Sin(t * 3f - clock * 1.2f + rings[i].Seed);

            DrawLine(a, b, new Color(90, 100, 112) * (.10f * fade), 5f);
            DrawLine(a, b, new Color(2, 3, 5) * fade, 3f);
            DrawLine(a, b, new Color(113, 128, 139) * (pulse * fade), 1f);

            // A bright glint sits on every 17th segment and advances one segment every 1/8 s; the
            // i*7 term staggers it per ring.
            if ((n + (int)(clock * 8f) + i * 7) % 17 == 0) DrawLine(a, b, new Color(164, 180, 189) * (.8f * fade), 1f);
        }

        // Shards draw only in the front pass, their alpha falling linearly to zero over the 1.4 s
        // they live.
        if (!front) return;
        foreach (var s in shards)
        {
            var pulse = (1f - s.Age / 1.4f) * fade;
            var d = Calc.AngleToVector(s.Angle, s.Length / 2f);
            DrawLine(s.Position - d, s.Position + d, new Color(3, 4, 6) * pulse, 3f);
            DrawLine(s.Position - d, s.Position + d, new Color(151, 172, 185) * pulse, 1f);
        }
    }

    private static void DrawLine(Vector2 a, Vector2 b, Color color, float thickness)
    {
        Monocle.Draw.Line(a, b, color, thickness);
    }
}
