/*
 * Drives one boss fireball from a harmless warning, through flight, to an extinguish fade and
 * removal. During the warning it draws a pulsing ring and cannot collide. After that it moves each
 * frame through AdvanceMotion and kills the player on contact. It is removed after 8 s or once it
 * leaves the level bounds. Breakable fireballs break when WaveHit is called, and any fireball
 * extinguishes once its owner stops combat or leaves the scene. Large fireballs fall under gravity
 * and shed small fireballs through Owner.Fire, while drizzle fireballs sway sideways along a
 * random wind curve.
 */
using System;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

/// <summary>
/// A boss fireball in its breakable, large, rain, drizzle, ring and scatter variants.
/// </summary>
internal sealed class SoulFireball : Entity {
    internal readonly SoulBoss Owner;
    internal readonly bool Breakable, Large, Rain, Drizzle, OrangeRing, Scatter;
    internal const float RainRadius = 4f, DrizzleRadius = 2.5f, ScatterRadius = 3.5f, LargeGravity = 110f;
    internal bool OriginalRain => Rain && Breakable;
    /// <summary>
    /// Rain that is also breakable gets the pale outline; otherwise an orange ring wins over the
    /// plain fireball colour.
    /// </summary>
    internal Color OutlineColor => OriginalRain ? new Color(206, 217, 229) : OrangeRing ? SoulWarning.RingColor : SoulWarning.FireballColor;
    /// <summary>
    /// Flags are tested in order, so a large fireball is 11 px whatever else is set, and scatter
    /// beats drizzle and rain.
    /// </summary>
    float Radius => Large ? 11f : Scatter ? ScatterRadius : Drizzle ? DrizzleRadius : Rain ? RainRadius : 4f;
    internal bool IsActive => !extinguished;
    Vector2 velocity;
    /// <summary>
    /// The fade counts from 1 down to 0 only after extinguishing, and the first shed of a large
    /// fireball comes 0.35 s after its warning ends.
    /// </summary>
    float motionAge, windPhase, windAmplitude, windRate, warning, age, fade = 1f, shedTimer = .35f;
    bool extinguished, waveBroken;
    float breakSeed;
    readonly SoulSmoke smoke = new(true);
    internal SoulFireball(
        SoulBoss owner, Vector2 at, Vector2 speed, bool breakable, bool large, float warning, bool rain,
        bool drizzle = false, bool orangeRing = false, bool scatter = false
    ) : base(at) {
        Owner = owner; velocity = speed; Breakable = breakable;
        Large = large; Rain = rain; Drizzle = drizzle; this.warning = warning;
        OrangeRing = orangeRing; Scatter = scatter;
        // The wind values stay zero unless the fireball is a drizzle, and only drizzle motion
        // reads them.
        if (drizzle) {
            windPhase = Calc.NextFloat(Calc.Random, MathF.Tau);
            windAmplitude = 7f + Calc.NextFloat(Calc.Random, 6f);
            windRate = 2f + Calc.NextFloat(Calc.Random, 2f);
        }
        Collider = new Circle(Radius);
        Depth = -9800;
        // A fireball with a warning starts non-collidable, and Update switches collision on when
        // the countdown reaches zero.
        Collidable = warning <= 0f;
        Add(new PlayerCollider(p => {
            // Extinguished is rechecked here because the collider can still be hit this frame. The
            // push direction points away from the fireball and falls back to straight down when
            // the two centers coincide.
            if (Collidable && !extinguished && !p.Dead)
                p.Die(Calc.SafeNormalize(p.Center - Center, Vector2.UnitY));
        }));
    }

    /// <summary>Breaks a breakable fireball when the light wave reaches it, also while it is still a warning.</summary>
    internal void WaveHit() {
        if (!Breakable || extinguished) return;
        // The random seed rotates the six break shards drawn in Render, and waveBroken selects
        // that burst instead of a plain fade.
        waveBroken = true; breakSeed = Calc.NextFloat(Calc.Random, MathF.Tau); Extinguish();
        if (Rain) Owner?.RainBreakFeedback(Position);
    }

    /// <summary>A smothered fireball extinguishes with a short smoke burst.</summary>
    internal void Extinguish() {
        if (extinguished) return;
        extinguished = true; Collidable = false;
        // The burst spawns 20 smoke motes for a large fireball and 8 for any other.
        smoke.Emit(Position, Large ? 20 : 8, burst: true);
    }

    /// <summary>
    /// Follows a sine relative to its start, so the offset at 0 is 0, until 0.45 s; after that it
    /// continues in a line at the curve's slope there, clamped to ±14 px/s. With amplitude 10, rate
    /// 3 and phase 0, the offset is 9.76 at 0.45 s, the slope is 6.57, and the offset reaches about
    /// 16.3 at 1.45 s.
    /// </summary>
    internal float DrizzleOffset(float time) {
        float t = Math.Min(.45f, time);
        float wave = windAmplitude * ((float)Math.Sin(windPhase + t * windRate) - (float)Math.Sin(windPhase));
        float postSpeed = Calc.Clamp(windAmplitude * windRate * (float)Math.Cos(windPhase + .45f * windRate), -14f, 14f);
        return wave + Math.Max(0f, time - .45f) * postSpeed;
    }
    internal void AdvanceMotion(float dt) {
        Position += velocity * dt;
        // Only the change in offset over this step is added, so the sway rides on top of the
        // straight velocity motion.
        if (Drizzle) { Position.X += DrizzleOffset(motionAge + dt) - DrizzleOffset(motionAge); motionAge += dt; }
        // Adding 55·dt², half of the 110 gravity, before raising the velocity gives exact
        // constant-acceleration steps: Δy = v·dt + ½·g·dt².
        if (Large) { Position.Y += 55f * dt * dt; velocity.Y += LargeGravity * dt; }
    }

    // A large fireball sheds a small fireball now and then while travelling.
    void Shed(float dt) {
        shedTimer -= dt;
        if (shedTimer > 0f) return;
        // The next shed comes after 0.42 to 0.65 s.
        shedTimer = .42f + Calc.NextFloat(Calc.Random, .23f);
        for (int i = 0; i < 1; i++) {
            // The angle is π/2 ± 1.2 rad, so with screen Y pointing down, shed fireballs fly
            // downward in a spread at 42 to 84 px/s. Each starts 8 px from the center in a random
            // direction.
            float a = MathF.PI / 2f + Calc.NextFloat(Calc.Random, 2.4f) - 1.2f;
            Vector2 p = Position + Calc.AngleToVector(Calc.NextFloat(Calc.Random, MathF.Tau), 8f);
            Owner.Fire(p, Calc.AngleToVector(a, 42f + Calc.NextFloat(Calc.Random, 42f)));
        }
    }

    public override void Update() {
        if (Scene is not Level level) return;
        var player = level.Tracker.GetEntity<Player>();
        // While the game is frozen, transitioning, in a cutscene or without a live player, nothing
        // advances, not even the smoke.
        if (level.FrozenOrPaused || level.Transitioning || level.InCutscene || player is not { Dead: false }) return;
        base.Update(); float dt = Engine.DeltaTime; smoke.Update(dt); age += dt;
        if (!Owner.CombatActive || Owner.Scene != Scene) Extinguish();
        if (extinguished) {
            // The fade takes 0.25 s, and removal waits for it so the burst can finish drawing.
            fade = Math.Max(0f, fade - dt / .25f);
            if (fade <= 0f) RemoveSelf();
            return;
        }
        // A warned fireball holds still until its countdown ends.
        if (warning > 0f) {
            warning = Math.Max(0f, warning - dt);
            if (warning <= 0f) Collidable = true;
            return;
        }
        AdvanceMotion(dt);
        if (Large) Shed(dt);
        if (level.OnInterval(Drizzle ? .13f : .065f)) smoke.Emit(Position, Large ? 3 : 1);
        // Large fireballs are not removed above the top edge, because gravity can bring them back
        // down.
        if (age >= 8f || X < level.Bounds.Left - 24 || X > level.Bounds.Right + 24 || Y > level.Bounds.Bottom + 24 || (!Large && Y < level.Bounds.Top - 24))
            RemoveSelf();
    }

    // A one-pixel-aligned filled orb.
    internal static void DrawOrb(Vector2 at, float radius, Color rim, float alpha, Color? fill = null) {
        // Draws a rim one pixel outside the radius, then fills the circle as one-pixel rows. Each
        // row's half-width comes from the circle equation and is at least 1 px wide, so with
        // radius 4 the rows at y = ±4 are a single pixel. With no fill given, rows use a
        // near-black colour.
        Draw.Circle(at, radius + 1f, rim * alpha, 24);
        for (int y = (int)-radius; y <= (int)radius; y++) {
            float halfWidth = MathF.Sqrt(MathF.Max(0f, radius * radius - y * y));
            float y0 = MathF.Round(at.Y + y), x0 = MathF.Round(at.X - halfWidth), width = Math.Max(1f, MathF.Round(halfWidth * 2f));
            Draw.Rect(x0, y0, width, 1f, (fill ?? new Color(3, 4, 7)) * alpha);
        }
    }

    public override void Render() {
        // Smoke is drawn first so it sits under the orb.
        smoke.Render();
        float radius = Radius;
        var rim = OutlineColor;
        if (warning > 0f && !extinguished) {
            // The warning ring pulses its alpha between 0.1 and 0.5, and a pale dot marks a
            // breakable one.
            Draw.Circle(Position, radius + 3f, rim * (.3f + .2f * (float)Math.Sin(age * 18f)), 24);
            if (Breakable) Draw.Rect(X - 1f, Y - 1f, 3f, 3f, new Color(206, 217, 229) * .85f);
            return;
        }
        if (extinguished) {
            // A smothered fireball shows only its smoke. A wave-broken one grows a ring by 12 px
            // and pushes six shards outward 20 px as they shrink from 3 px, while its center dot
            // lasts the first quarter of the fade.
            if (waveBroken) {
                var pale = new Color(165, 205, 221) * fade;
                float growth = 1f - fade;
                Draw.Circle(Position, radius + growth * 12f, pale * .55f, 24);
                if (growth < .25f) Draw.Rect(X - 1f, Y - 1f, 3f, 3f, pale);
                for (int i = 0; i < 6; i++) {
                    Vector2 u = Calc.AngleToVector(breakSeed + i * MathF.PI * 2f / 6f, 1f);
                    Vector2 q = Position + u * (radius + growth * 20f);
                    Draw.Line(q, q + u * (3f * (1f - growth)), pale);
                }
            }
            return;
        }
        // Breakable rain skips the two faint halo rings.
        if (!OriginalRain) {
            Draw.Circle(Position, radius + 3f, rim * (.055f * fade), 24);
            Draw.Circle(Position, radius + 2f, rim * (.18f * fade), 24);
        }
        DrawOrb(Position, radius, rim * (.86f + .1f * (float)Math.Sin(age * 4f)), fade, OrangeRing ? new Color(64, 27, 10) : null);
        if (Drizzle) {
            // The drizzle's horizontal speed is estimated from its offset change over 0.01 s, and
            // the streak leans against that motion by 4 % of it.
            float shownX = velocity.X + (DrizzleOffset(motionAge + .01f) - DrizzleOffset(motionAge)) / .01f;
            Draw.Line(new Vector2(X, Y - 1), new Vector2(X - shownX * .04f, Y - 7),
                new Color(65, 70, 84) * fade);
        } else {
            for (int i = 0; i < 3; i++) { // three steady wisps
                // Wisps sit at −r/2, 0 and +r/2 from the center and flicker ±2 px around 9 px for
                // a large fireball or 4 px otherwise.
                float x = X - radius * .5f + i * radius * .5f, n = (Large ? 9 : 4) + 2f * (float)Math.Sin(age * 19f + i * 2);
                Draw.Line(new Vector2(x, Y - radius + 2), new Vector2(x + (float)Math.Sin(age * 15f + i) * 2f, Y - radius - n),
                    (OrangeRing ? new Color(192, 91, 32) : new Color(45, 49, 61)) * fade);
            }
        }
        if (Breakable) {
            Draw.Circle(Position, radius + 3f, rim * (.55f * fade), 24);
            Draw.Rect(X - 1f, Y - 1f, 3f, 3f, new Color(206, 217, 229) * (.9f * fade));
        }
    }
}
