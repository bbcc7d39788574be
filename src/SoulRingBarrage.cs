/*
 * Launches the third-phase ring barrage and holds the particle pools used by the fireballs.
 * SoulRingPattern times three rings over the boss: each appears over 0.45 s in turn and is
 * launched one at a time. SoulRingBarrage fires a launched ring as 18 fireballs through
 * Owner.Fire, each aimed from its own spot at the player's center, and draws the rings still
 * waiting with a warning ray just before each launch. After the third launch there is a 2 s rest,
 * then the cycle starts over. SoulSmoke and SoulEmbers keep capped lists of struct particles that
 * move, fade and expire.
 */
using System;
using System.Collections.Generic;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

/// <summary>Three formations, launched one at a time after 2.85/4.35/5.85 s, with 2 s of rest.</summary>
internal sealed class SoulRingPattern {
    /// <summary>
    /// The nominal cycle of 7.85 s is the 2.85 s first launch, plus two 1.5 s intervals, plus 2 s
    /// of rest; a held launch stretches it.
    /// </summary>
    internal const float Formation = .45f, FirstLaunch = 2.85f, LaunchInterval = 1.5f, CycleLength = 7.85f;
    internal float Age { get; private set; }
    internal float NextLaunch { get; private set; } = FirstLaunch;
    internal int Launched { get; private set; }
    float nextCycle = CycleLength;

    /// <summary>
    /// Ring i fills between i·0.45 and (i+1)·0.45 s, so ring 1 at Age 0.6 is one third shown.
    /// </summary>
    internal float Reveal(int index) => MathHelper.Clamp((Age - index * Formation) / Formation, 0f, 1f);

    internal int Tick(float dt, bool canFire) {
        Age += dt;
        // A launch due while canFire is false waits, and the next interval counts from the actual
        // launch.
        if (Launched < 3 && Age >= NextLaunch && canFire) {
            int index = Launched++; NextLaunch = Age + LaunchInterval;
            if (Launched == 3) nextCycle = Age + 2f;
            return index;
        }
        // Two seconds after the third launch, the age and count reset, so the rings form again
        // from empty.
        if (Launched == 3 && Age >= nextCycle) { Age = 0f; Launched = 0; NextLaunch = FirstLaunch; }
        return -1;
    }
}

internal sealed class SoulRingBarrage : Entity {
    internal const int Bullets = 18; internal const float Radius = 18f, Speed = 75f;
    internal readonly SoulBoss Owner;
    readonly Vector2[] centers;
    readonly SoulRingPattern pattern = new();
    readonly Vector2[] offsets = Offsets();
    bool cancelled;
    Vector2 target;
    /// <summary>
    /// The barrage itself never collides; only the fireballs it fires do. Its ring centers are
    /// fixed from the boss position at creation.
    /// </summary>
    internal SoulRingBarrage(SoulBoss owner, Rectangle room) : base(owner.Position) {
        Owner = owner; centers = Centers(owner.Position, room); Depth = -9799; Collidable = false;
    }
    /// <summary>
    /// The three centers sit left, above and right of the boss, kept 26 px inside the room.
    /// </summary>
    internal static Vector2[] Centers(Vector2 boss, Rectangle room) {
        var points = new[] { boss + new Vector2(-58f, -48f), boss + new Vector2(0f, -68f), boss + new Vector2(58f, -48f) };
        for (int i = 0; i < points.Length; i++) points[i] = new Vector2(
            MathHelper.Clamp(points[i].X, room.Left + 26f, room.Right - 26f),
            MathHelper.Clamp(points[i].Y, room.Top + 26f, room.Bottom - 26f));
        return points;
    }
    internal static Vector2[] Offsets() {
        var list = new Vector2[Bullets];
        // Bullets are 20° apart around an 18 px circle, starting at the top.
        for (int i = 0; i < Bullets; i++) list[i] = Calc.AngleToVector(-MathF.PI / 2f + i * MathF.PI * 2f / Bullets, Radius);
        return list;
    }
    internal static Vector2 Aim(Vector2 center, Vector2 target) =>
        Calc.SafeNormalize(target - center, Vector2.UnitY) * Speed;
    /// <summary>
    /// Each bullet aims from its own position at the same target, so the ring closes in on that
    /// point instead of sliding as a whole.
    /// </summary>
    internal static Vector2[] Velocities(Vector2 center, Vector2 target) {
        var offsets = Offsets(); var velocities = new Vector2[Bullets];
        for (int i = 0; i < Bullets; i++) velocities[i] = Aim(center + offsets[i], target);
        return velocities;
    }
    internal void Cancel() { cancelled = true; RemoveSelf(); }
    public override void Update() {
        if (Scene is not Level level) return;
        // The barrage removes itself once cancelled, or once the boss leaves, stops combat or is
        // out of phase 3.
        if (cancelled || Owner.Scene != Scene || !Owner.CombatActive || Owner.Phase != 3) { RemoveSelf(); return; }
        var player = level.Tracker.GetEntity<Player>();
        if (level.FrozenOrPaused || level.InCutscene || level.Transitioning || player is not { Dead: false }) return;
        // The target refreshes every live frame, and Render reuses it for the warning ray.
        target = player.Center;
        int index = pattern.Tick(Engine.DeltaTime, Owner.CanFire(Bullets));
        if (index < 0) return;
        var velocities = Velocities(centers[index], target);
        for (int i = 0; i < Bullets; i++)
            Owner.Fire(centers[index] + offsets[i], velocities[i], breakable: false, circular: true);
    }
    public override void Render() {
        if (cancelled || Owner.Scene != Scene || !Owner.CombatActive) return;
        // Starting at Launched hides rings that are already fired.
        for (int center = pattern.Launched; center < 3; center++) {
            float reveal = pattern.Reveal(center);
            if (reveal <= 0f) continue;
            // Bullets appear one by one from the top as the reveal grows, with a dimmer dot
            // marking the next slot.
            int visible = (int)(reveal * Bullets);
            for (int i = 0; i < visible; i++)
                SoulFireball.DrawOrb(centers[center] + offsets[i], 4f, SoulWarning.RingColor, 1f, new Color(64, 27, 10));
            if (reveal < 1f) {
                var pending = centers[center] + Calc.AngleToVector(-MathF.PI / 2f + reveal * MathF.PI * 2f, Radius);
                Draw.Rect(pending.X - 1, pending.Y - 1, 2, 2, SoulWarning.RingColor * .65f);
            }
            // The time until this ring launches assumes the later rings follow at 1.5 s steps.
            // With one ring fired at 2.85 s, ring 2 is due at 5.85 s, so at Age 5.6 the ray shows
            // with alpha of about 0.55.
            float remaining = pattern.NextLaunch + (center - pattern.Launched) * SoulRingPattern.LaunchInterval - pattern.Age;
            if (remaining is >= 0f and <= .35f && Scene is Level level)
                SoulWarning.Ray(centers[center], target, level.Bounds, .45f + .35f * (1f - remaining / .35f));
        }
    }
}

/// <summary>Ashen smoke motes, used by the fireballs.</summary>
internal sealed class SoulSmoke {
    /// <summary>
    /// Dense smoke holds up to 144 motes in darker colours, and light smoke holds 96. Emit stops
    /// adding once the cap is reached.
    /// </summary>
    readonly bool dense;
    readonly List<Mote> motes = new();
    public SoulSmoke(bool dense = false) { this.dense = dense; }
    public void Emit(Vector2 position, int count, bool burst = false) {
        for (int i = 0; i < count && motes.Count < (dense ? 144 : 96); i++) {
            float angle = Calc.NextFloat(Calc.Random, MathF.Tau);
            motes.Add(new Mote {
                Position = position + Calc.AngleToVector(angle, Calc.NextFloat(Calc.Random, 9f)),
                Speed = burst ? Calc.AngleToVector(angle, 15f + Calc.NextFloat(Calc.Random, 28f))
                    : new Vector2(Calc.NextFloat(Calc.Random, 16f) - 8f, -10f - Calc.NextFloat(Calc.Random, 12f)),
                Life = .55f + Calc.NextFloat(Calc.Random, .7f), Size = 2f + Calc.NextFloat(Calc.Random, 3f)
            });
        }
    }
    public void Update(float dt) {
        // Walking backward keeps RemoveAt from skipping entries. Each mote is a struct copy, so it
        // must be written back.
        for (int i = motes.Count - 1; i >= 0; i--) {
            var mote = motes[i]; mote.Age += dt;
            if (mote.Age >= mote.Life) { motes.RemoveAt(i); continue; }
            mote.Position += mote.Speed * dt;
            // Sideways speed damps toward zero while the rise speeds up by 5 px/s².
            mote.Speed.X *= Math.Max(0f, 1f - dt * .8f);
            mote.Speed.Y -= dt * 5f;
            motes[i] = mote;
        }
    }
    public void Render(float opacity = 1f) {
        foreach (var item in motes) {
            var m = item; float t = m.Age / m.Life;
            float size = MathF.Ceiling(m.Size + t * 2f);
            var color = dense ? Color.Lerp(new Color(3, 4, 7), new Color(20, 21, 26), t) : Color.Lerp(new Color(28, 30, 35), new Color(81, 83, 89), t);
            float a = (1f - t) * (dense ? .85f : .55f) * opacity;
            float x = MathF.Round(m.Position.X - size / 2f), y = MathF.Round(m.Position.Y - size / 2f);
            // Two overlapping rectangles leave out the corner pixels, giving a rounded square that
            // grows 2 px over its life.
            Draw.Rect(x + 1f, y, size - 2f, size, color * a); Draw.Rect(x, y + 1f, size, size - 2f, color * a);
        }
    }
    struct Mote { public Vector2 Position, Speed; public float Age, Life, Size; }
}

/// <summary>Single-pixel pale embers drifting away from a center.</summary>
internal sealed class SoulEmbers {
    readonly List<Ember> embers = new();
    public void Emit(Vector2 center, int count) {
        // Up to 40 embers start on a band 11 to 19 px from the center, then drift outward at 3 to
        // 10 px/s while also rising.
        for (int i = 0; i < count && embers.Count < 40; i++) {
            float angle = Calc.NextFloat(Calc.Random, MathF.Tau);
            embers.Add(new Ember {
                Position = center + Calc.AngleToVector(angle, 1f) * (11f + Calc.NextFloat(Calc.Random, 8f)),
                Speed = Calc.AngleToVector(angle, 1f) * (3f + Calc.NextFloat(Calc.Random, 7f)) + new Vector2(0f, -6f),
                Life = .6f + Calc.NextFloat(Calc.Random, .6f), Phase = Calc.NextFloat(Calc.Random, MathF.Tau)
            });
        }
    }
    public void Update(float dt) {
        for (int i = embers.Count - 1; i >= 0; i--) {
            var e = embers[i]; e.Age += dt;
            if (e.Age >= e.Life) { embers.RemoveAt(i); continue; }
            e.Position += e.Speed * dt; e.Speed.Y -= dt * 4f;
            embers[i] = e;
        }
    }
    public void Render() {
        foreach (var item in embers) {
            var e = item;
            // Brightness rises and falls as a sine over the lifetime, and the shimmer scales it
            // between 0.2 and 1.
            float fade = (float)Math.Sin(e.Age / e.Life * Math.PI);
            float shimmer = .6f + .4f * (float)Math.Sin(e.Phase + e.Age * 12f);
            var color = new Color(118, 122, 136) * (fade * shimmer * .55f);
            Draw.Rect((float)Math.Round(e.Position.X), (float)Math.Round(e.Position.Y), 1f, 1f, color);
        }
    }
    struct Ember { public Vector2 Position, Speed; public float Age, Life, Phase; }
}
