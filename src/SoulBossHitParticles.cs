/*
 * Keeps a capped pool of short-lived hit sparks: Emit bursts a ring of them in a phase colour,
 * Update moves, slows and expires them, and Render draws each one as a fading streak behind its
 * motion.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

internal sealed class SoulBossHitParticles
{
    /// <summary>
    /// A struct, so every change made through a local copy must be stored back into the list.
    /// </summary>
    private struct Spark
    {
        internal Vector2 Position, Speed;
        internal float Age, Life;
        internal Color Color;
    }

    private readonly List<Spark> sparks = new();
    internal int Count => sparks.Count;

    internal void Emit(Vector2 center, int phase)
    {
        var color = phase == 3
            ? new Color(232, 166, 205)
            : phase == 2
                ? new Color(154, 220, 181)
                : new Color(191, 216, 230);

        // 20 sparks are spread evenly with up to 0.2 rad of jitter; the burst stops early once the
        // pool holds 160.
        for (var i = 0; i < 20 && sparks.Count < 160; i++)
        {
            var dir = Calc.AngleToVector(i * MathHelper.TwoPi / 20f + Calc.NextFloat(Calc.Random, .2f), 1f);
            sparks.Add(
                new Spark
                {
                    Position = center + dir * (8f + Calc.NextFloat(Calc.Random, 8f)),
                    Speed = dir * (42f + Calc.NextFloat(Calc.Random, 58f)),
                    Life = .25f + Calc.NextFloat(Calc.Random, .3f),
                    Color = color
                });
        }
    }

    internal void Update(float dt)
    {
        for (var i = sparks.Count - 1; i >= 0; i--)
        {
            var s = sparks[i];
            s.Age += dt;
            if (s.Age >= s.Life)
            {
                sparks.RemoveAt(i);
                continue;
            }

            s.Position += s.Speed * dt;
            // Drag scales speed by 1 - 2dt per frame, clamped at 0 so a long frame stops a spark
            // instead of reversing it.
            s.Speed *= Math.Max(0f, 1f - dt * 2f);
            sparks[i] = s;
        }
    }

    internal void Render()
    {
        foreach (var s in sparks)
        {
            var life = 1f - s.Age / s.Life;
            var d = Calc.SafeNormalize(s.Speed, Vector2.UnitY);
            // The streak trails 2–5 px behind the spark, and its alpha falls with the square of
            // remaining life; a stopped spark falls back to UnitY for its direction.
            Draw.Line(s.Position - d * (2f + life * 3f), s.Position, s.Color * (life * life), 1f);
            // For its first 0.08 s a spark also shows a 2×2 white flash snapped to whole pixels.
            if (s.Age < .08f)
                Draw.Rect(
                    (float)Math.Round(s.Position.X),
                    (float)Math.Round(s.Position.Y),
                    2f,
                    2f,
                    Color.White * (life * .7f));
        }
    }
}
