/*
 * Provides the visuals, sound and room setup around the soul boss fight. A HUD entity draws the
 * health bar and phase titles from the boss's state, and a barrier solid walls the arena and fades
 * away once the boss dies or leaves. A sound holder stops each attack voice after a short fixed
 * time, and a backdrop ramps an intensity value while fighting and scales ribbon motion by phase.
 * Room configuration keys on the normalized room name to set flags, music and darkness. It also
 * adds an entity that keeps the screen black until it can start the outro cutscene.
 */
using System;
using System.Linq;
using Celeste;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

internal sealed class SoulBossHud : Entity
{
    private readonly SoulBoss boss;
    private float clock;

    internal SoulBossHud(SoulBoss boss)
    {
        this.boss = boss;
        Tag = Tags.HUD;
        Depth = -100000;
    }

    public override void Update()
    {
        // The HUD removes itself as soon as the boss is no longer in the same scene.
        if (boss.Scene != Scene)
        {
            RemoveSelf();
            return;
        }

        // The clock stops while the level is paused, so the health bar animation halts with it.
        if (Scene is Level level && !level.Paused)
        {
            clock += Engine.DeltaTime;
        }
    }

    public override void Render()
    {
        if (boss.CombatActive && !boss.Dying)
        {
            // Health is passed as a fraction of SoulBossHealth.Maximum; for example 15 of a
            // maximum of 60 gives 0.25.
            SoulBossHealthBar.Draw(boss.Health / (float)SoulBossHealth.Maximum, clock, boss.Vulnerable);
        }

        if (boss.PhaseTitle != null)
        {
            SoulBossTitle.Draw(boss.PhaseTitle, boss.PhaseTitleOpacity, boss.PhaseTitleProgress);
        }
    }
}

internal sealed class SoulBossBarrier : Solid
{
    private readonly SoulBoss boss;
    private float clock;
    private float fade = 1f;

    internal SoulBossBarrier(SoulBoss boss, Rectangle bounds)
        : base(new Vector2(bounds.X, bounds.Y), bounds.Width, bounds.Height, false)
    {
        this.boss = boss;
        Depth = -9000;
    }

    public override void Update()
    {
        base.Update();
        clock += Engine.DeltaTime;
        // Once the boss is dying or gone, the wall stops colliding at once, fades out over 0.8 s,
        // and then removes itself.
        if (boss.Dying || boss.Scene != Scene)
        {
            Collidable = false;
            fade = Math.Max(0f, fade - Engine.DeltaTime / 0.8f);
            if (fade <= 0f)
            {
                RemoveSelf();
            }
        }
    }

    public override void Render()
    {
        Draw.Rect(X, Y, Width, Height, new Color(9, 11, 16) * (.9f * fade));
        Draw.HollowRect(X, Y, Width, Height, new Color(100, 110, 126) * (.7f * fade));
        for (int yy = 0; yy < Height; yy += 9)
        {
            for (int xx = 0; xx < Width; xx += 9)
            {
                // Draws a 1x2 speck every 9 px; the xx + yy term in the sine makes neighbouring
                // specks bob out of step.
                Draw.Rect(X + xx + 2f, Y + yy + 2f + (float)Math.Sin(clock * 3f + xx + yy), 1f, 2f, new Color(141, 146, 161) * (.45f * fade));
            }
        }
    }
}

internal sealed class SoulBossAttackSound : IDisposable
{
    internal const string Event = "event:/char/badeline/boss_bullet";

    private EventInstance voice;
    private float remaining;

    /// <summary>
    /// Stopping first means at most one attack voice plays through this holder.
    /// </summary>
    internal void Start(EventInstance instance)
    {
        Stop();
        voice = instance;
        remaining = 0.24f;
    }

    internal void Update(float dt)
    {
        // Update must be called each frame; the voice is stopped once 0.24 s of dt has
        // accumulated.
        remaining -= dt;
        if (remaining <= 0f)
        {
            Stop();
        }
    }

    internal void Stop()
    {
        Audio.Stop(voice);
        voice = null;
        remaining = 0f;
    }

    public void Dispose() => Stop();
}

internal sealed class SoulBossBackdrop
{
    internal float Amount { get; private set; }

    /// <summary>
    /// At Amount 1 the factors are 5, 9 and 14 for phase 1, phase 2 and any other phase; at Amount
    /// 0 both helpers return 1.
    /// </summary>
    internal float Speed(int phase) => 1f + Amount * (phase == 1 ? 4f : phase == 2 ? 8f : 13f);
    internal float LightningRate(int phase) => 1f + Amount * (phase == 1 ? .8f : phase == 2 ? 2.2f : 4f);

    internal Vector2 Warp(float clock, float y, int phase)
    {
        // Horizontal sway reaches 4, 11 or 22 px at full Amount, and the vertical component is 16%
        // of that.
        float strength = Amount * (phase == 1 ? 4f : phase == 2 ? 11f : 22f);
        return new Vector2((float)Math.Sin(y * .045f + clock * (.8f + phase * .3f)) * strength, (float)Math.Sin(y * .02f - clock * .7f) * strength * .16f);
    }

    internal void Update(float dt, bool fighting)
    {
        // Intensity climbs to 1 over 1.8 s while fighting and drops to 0 at once when the fight is
        // not active.
        Amount = fighting ? Calc.Approach(Amount, 1f, dt / 1.8f) : 0f;
    }

    internal void Draw(Vector2 camera, Vector2 center, float clock, int phase)
    {
        if (Amount <= 0f) return;
        Color bright = phase == 3 ? new Color(111, 81, 105) : phase == 2 ? new Color(79, 106, 91) : new Color(85, 99, 116);
        Monocle.Draw.Rect(camera.X, camera.Y, 320, 180, Color.Black * (Amount * .1f));
        // Seven elliptical ribbons, with orbits from 58 to 148 px, alternate direction. Each is
        // drawn as ten short arc segments that fade toward the tail. Warp is sampled with ribbon *
        // 17 as its y input, so every segment of a ribbon shares one offset.
        for (int ribbon = 0; ribbon < 7; ribbon++)
        {
            float orbit = 58 + ribbon * 15;
            float direction = ribbon % 2 == 0 ? .34f : -.27f;
            float phaseOffset = clock * direction * (1f + phase * 1.1f) + ribbon * 1.35f;
            for (int segment = 0; segment < 10; segment++)
            {
                float a0 = phaseOffset - segment * .04f;
                float a1 = a0 - .04f;
                Vector2 from = center + Warp(clock, ribbon * 17, phase) + new Vector2((float)Math.Cos(a0) * orbit, (float)Math.Sin(a0) * orbit * .62f);
                Vector2 to = center + Warp(clock, ribbon * 17, phase) + new Vector2((float)Math.Cos(a1) * orbit, (float)Math.Sin(a1) * orbit * .62f);
                Monocle.Draw.Line(from, to, bright * (Amount * .24f * (1f - segment / 11f)));
            }
        }
        // Darkens 7 px bands at the left and right edges of the 320-wide view.
        Monocle.Draw.Rect(camera.X, camera.Y, 7, 180, Color.Black * (Amount * .18f));
        Monocle.Draw.Rect(camera.X + 313, camera.Y, 7, 180, Color.Black * (Amount * .18f));
    }
}

internal static class SoulBossRooms
{
    internal static void Configure(Level level)
    {
        if (HeartStageRooms.IsIndoor(level))
        {
            return;
        }

        string room = MidpointRooms.Normalize(level.Session.Level);
        // Only these three normalized room names receive the boss setup.
        if (room != "5_t" && room != "boss" && room != "final")
        {
            return;
        }

        SoulBossCutscene.KeepWind(level);
        level.Session.SetFlag(MidpointRooms.WaveFlag, true);
        if (room == "boss" && level.Session.GetFlag(SoulBossMusic.StartedFlag) && !level.Session.GetFlag(SoulBoss.DefeatedFlag))
        {
            SoulBossMusic.Ensure(level);
        }

        if (room == "5_t" && !level.Session.GetFlag(MidpointDarkness.ClearedFlag))
        {
            level.Session.SetFlag(MidpointRooms.DarknessFlag, true);
            MidpointDarkness.Ensure(level);
        }

        if (room == "boss" || room == "final")
        {
            level.Session.SetFlag(MidpointDarkness.ClearedFlag, true);
        }

        // && binds tighter than ||, so this reads as (boss room and boss defeated) or the final
        // room.
        if (room == "boss" && level.Session.GetFlag(SoulBoss.DefeatedFlag) || room == "final")
        {
            if (!level.Session.GetFlag("lcm_soul_final_seen") && SoulBossCutscene.Current == null)
            {
                // The flag inFinal tells the cutscene it is already in the final room, so no
                // transfer is needed.
                level.Add(new SoulBossFinalEntry(room == "final"));
            }
        }
    }
}

internal sealed class SoulBossFinalEntry : Entity
{
    private readonly bool inFinal;

    internal SoulBossFinalEntry(bool inFinal)
    {
        this.inFinal = inFinal;
        Tag = Tags.HUD;
        Depth = 10000;
    }

    /// <summary>
    /// Covers the screen with black until the outro cutscene's own overlay takes over.
    /// </summary>
    public override void Render() => Draw.Rect(0, 0, 1920, 1080, Color.Black);

    public override void Update()
    {
        Level level = (Level)Scene;
        Player player = Scene.Tracker.GetEntity<Player>();
        // The entry retires once a cutscene is live or the outro has been seen.
        if (SoulBossCutscene.Current != null || level.Session.GetFlag("lcm_soul_final_seen"))
        {
            RemoveSelf();
            return;
        }
        // Waits for a living player in the normal state, with no transition or other cutscene
        // running.
        if (player == null || player.Dead || level.Transitioning || level.InCutscene || player.StateMachine.State != Player.StNormal)
        {
            return;
        }

        // Starts the outro with no boss attached, passing inFinal as alreadyFinal.
        SoulBossCutscene.Start(level, player, null, true, SoulBoss.FinalRoom, inFinal);
        RemoveSelf();
    }
}
