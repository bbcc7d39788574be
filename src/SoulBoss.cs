/*
 * Runs a floating boss entity whose fight opens through SoulBossCutscene. TryBegin starts the
 * intro cutscene, and BeginFight then turns combat on and adds the HUD and two 8-pixel barriers at
 * the room's left and right edges. Shockwaves reach the boss through WaveOverlaps and WaveHit,
 * which pass each hit to the health tracker; its Health and Phase then decide whether a phase
 * change or the defeat follows. While combat is active, Update counts down invulnerability and
 * drives Attack, which fires aimed bursts, falling rain and a separate phase-2 pattern, all
 * limited by CanFire. After defeat the boss fades over DeathLength seconds and then starts the
 * outro cutscene toward FinalRoom; if the DefeatedFlag session flag is set, it removes itself when
 * added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

/// <summary>The Soul: three phases driven by light-wave hits, then the outro into the final room.</summary>
[CustomEntity("LastCelesteMountain/SoulBoss")]
public sealed class SoulBoss : Entity {
    internal const string FinalRoom = "mid_final", DefeatedFlag = "lcm_soul_boss_defeated";
    /// <summary>
    /// HitRadius sizes the circle that shockwaves are tested against; TitleLength is both how long
    /// a phase title shows and the pause in invulnerability and attacks after a phase change.
    /// </summary>
    const float HitRadius = 16f, TitleLength = 2.1f, DeathLength = 1.5f;
    /// <summary>
    /// Cap on active SoulFireball entities in the whole scene, checked by CanFire before shots.
    /// </summary>
    const int MaxFireballs = 96;
    readonly SoulBossHealth health = new();
    readonly SoulAimedBurst burst = new();
    readonly SoulPhaseTwoPattern phaseTwo = new();
    readonly SoulBossHalos halos = new();
    readonly SoulBossHitParticles hitParticles = new();
    readonly SoulSmoke smoke = new(true);
    readonly SoulEmbers embers = new();
    readonly SoulBossAttackSound attackSound = new();
    /// <summary>
    /// Enemies spawned at phase changes, kept so that Defeat can dismiss every one of them.
    /// </summary>
    readonly List<SoulEnemy> summoned = new();
    /// <summary>
    /// Rest position from the map; Update rebuilds Position from it each frame, so Position set
    /// anywhere else is overwritten.
    /// </summary>
    readonly Vector2 home;
    bool begun, outro;
    /// <summary>
    /// soundTime holds the scene time of the last attack sound, starting at -1 so the first shot
    /// always sounds; attackTimer and rainTimer begin as the opening delays.
    /// </summary>
    float clock, attackTimer = 1.5f, rainTimer = 2.5f, invulnerable, flash, titleAge, deathAge, soundTime = -1f;

    internal Vector2? IntroTarget { get; }
    internal bool CombatActive { get; private set; }
    internal bool Dying { get; private set; }
    internal int Health => health.Health;
    internal int Phase => health.Phase;
    internal bool Vulnerable => CombatActive && invulnerable <= 0f;
    internal string PhaseTitle { get; private set; }
    /// <summary>
    /// Fades in over .3 s and out over the last .35 s of TitleLength: at titleAge .15 it is min(.5,
    /// 5.57) = .5, and at 2.0 it is min(6.67, .29) ≈ .29.
    /// </summary>
    internal float PhaseTitleOpacity => MathHelper.Clamp(Math.Min(titleAge / .3f, (TitleLength - titleAge) / .35f), 0f, 1f);
    internal float PhaseTitleProgress => titleAge / .55f;

    public SoulBoss(EntityData data, Vector2 offset) : base(data.Position + offset) {
        home = Position;
        Vector2[] nodes = data.NodesOffset(offset);
        // Only the first node becomes IntroTarget; any further nodes are ignored.
        if (nodes.Length > 0) IntroTarget = nodes[0];
        Collider = new Circle(HitRadius);
        Depth = -9500;
    }

    public override void Added(Scene scene) {
        base.Added(scene);
        if (((Level)scene).Session.GetFlag(DefeatedFlag)) RemoveSelf();
    }

    internal void TryBegin(Player player) {
        // begun is set only if Start actually left a current cutscene, so a refused start is tried
        // again on a later call.
        if (begun || SoulBossCutscene.Current != null || Scene is not Level level || level.InCutscene || level.Transitioning
            || player.StateMachine.State != Player.StNormal) return;
        SoulBossCutscene.Start(level, player, this, false, FinalRoom);
        begun = SoulBossCutscene.Current != null;
    }

    internal void BeginFight() {
        // The guard keeps repeated calls from adding a second HUD or barrier pair.
        if (CombatActive || Dying || Scene is not Level level) return;
        CombatActive = true;
        Rectangle b = level.Bounds;
        level.Add(new SoulBossHud(this));
        level.Add(new SoulBossBarrier(this, new Rectangle(b.Left, b.Top, 8, b.Height)));
        level.Add(new SoulBossBarrier(this, new Rectangle(b.Right - 8, b.Top, 8, b.Height)));
    }

    internal bool WaveOverlaps(Shockwave wave) => CombatActive && wave.CollideCheck(this);

    internal void WaveHit() {
        int phase = Phase;
        // The phase is read before the hit so that a change can be seen afterward; when Hit
        // returns false, nothing else happens.
        if (!health.Hit(Vulnerable)) return;
        flash = .12f;
        hitParticles.Emit(Position, Phase);
        if (Audio.AudioInitialized) Audio.Play("event:/char/badeline/boss_hug", Position);
        // Zero health takes priority over a phase change, so the last hit goes straight to Defeat.
        if (Health <= 0) Defeat();
        else if (Phase != phase) EnterPhase();
    }

    void EnterPhase() {
        halos.Break(Position);
        // Any phase other than 2 is titled Phase III.
        PhaseTitle = Phase == 2 ? "Phase II" : "Phase III";
        titleAge = 0f;
        // The next regular attack also waits out the title.
        invulnerable = attackTimer = TitleLength;
        burst.Clear();
        phaseTwo.Reset();
        Summon(Phase);
        if (Phase == 3) Scene.Add(new SoulRingBarrage(this, ((Level)Scene).Bounds));
    }

    void Summon(int count) {
        for (int i = 0; i < count; i++) {
            // The phase number is the enemy count, spread evenly on a 28-pixel circle: phase 2
            // places two enemies, at 0 and 180 degrees.
            var at = Position + Calc.AngleToVector(i * MathHelper.TwoPi / count, 28f);
            var enemy = new SoulEnemy(new EntityData { Position = at, Values = new() }, Vector2.Zero) { Summoner = this };
            summoned.Add(enemy);
            Scene.Add(enemy);
            smoke.Emit(at, 16, burst: true);
        }
    }

    void Defeat() {
        CombatActive = false;
        Dying = true;
        halos.Break(Position);
        burst.Clear();
        foreach (var enemy in summoned) enemy.Dismiss();
        smoke.Emit(Position, 60, burst: true);
        embers.Emit(Position, 30);
        SoulBossMusic.Current?.FadeOut();
        StopAudio();
    }

    internal bool CanFire(int count) =>
        CombatActive && Scene.Entities.OfType<SoulFireball>().Count(f => f.IsActive) + count <= MaxFireballs;

    internal void Fire(Vector2 at, Vector2 speed, bool breakable = false, bool large = false, float warning = 0f,
        bool rain = false, bool drizzle = false, bool circular = false, bool scatter = false) {
        Scene.Add(new SoulFireball(this, at, speed, breakable, large, warning, rain, drizzle, circular, scatter));
        // Rain shots make no sound, and matching soundTime allows only one attack sound per scene
        // time.
        if (rain || soundTime == Scene.TimeActive || !Audio.AudioInitialized) return;
        soundTime = Scene.TimeActive;
        attackSound.Start(Audio.Play(SoulBossAttackSound.Event, at));
    }

    internal void RainBreakFeedback(Vector2 at) => hitParticles.Emit(at, Phase);

    internal void StopAudio() => attackSound.Stop();

    public override void Update() {
        base.Update();
        if (Scene is not Level level) return;
        float dt = Engine.DeltaTime;
        clock += dt;
        flash = Math.Max(0f, flash - dt);
        smoke.Update(dt); embers.Update(dt); halos.Update(dt); hitParticles.Update(dt); attackSound.Update(dt);
        // Bobs ±3 pixels around home, one cycle about every 3.9 s (2π / 1.6).
        Position = home + new Vector2(0f, (float)Math.Sin(clock * 1.6f) * 3f);
        if (!Dying && level.OnInterval(.08f)) smoke.Emit(Position, 1);
        if (PhaseTitle != null && (titleAge += dt) >= TitleLength) PhaseTitle = null;
        Player player = level.Tracker.GetEntity<Player>();
        if (Dying) {
            deathAge += dt;
            // The outro waits for the fade and a living player; outro is set only if the cutscene
            // started, so it is retried every frame until it does.
            if (!outro && deathAge >= DeathLength && player is { Dead: false }) {
                SoulBossCutscene.Start(level, player, this, true, FinalRoom);
                outro = SoulBossCutscene.Current != null;
            }
            return;
        }
        // Invulnerability does not run down during pauses, cutscenes or transitions, or without a
        // living player.
        if (!CombatActive || level.FrozenOrPaused || level.InCutscene || level.Transitioning || player is not { Dead: false }) return;
        invulnerable = Math.Max(0f, invulnerable - dt);
        Attack(level, player, dt);
    }

    void Attack(Level level, Player player, float dt) {
        // A burst shot that comes due while at the cap is dropped, not delayed.
        if (burst.Tick(dt, out Vector2 shot) && CanFire(1)) Fire(Position, shot);
        if ((rainTimer -= dt) <= 0f) {
            bool drizzle = Phase == 3;
            // Phase 1 rains every 1.8 s and phase 2 every 2.6 s, two breakable drops at 70 px/s
            // with a .6 s warning; phase 3 drizzles one unbreakable drop at 45 px/s every .4 s.
            rainTimer = drizzle ? .4f : Phase == 1 ? 1.8f : 2.6f;
            for (int i = 0; i < (drizzle ? 1 : 2) && CanFire(1); i++)
                Fire(new Vector2(level.Camera.X + 16f + Calc.NextFloat(Calc.Random, 288f), level.Camera.Y + 8f),
                    new Vector2(0f, drizzle ? 45f : 70f), !drizzle, false, drizzle ? 0f : .6f, true, drizzle);
        }
        if (Phase == 2) {
            bool clear = !burst.Active && !Scene.Entities.OfType<SoulScatterBarrage>().Any();
            switch (phaseTwo.Tick(dt, clear)) {
                case 1: burst.Start(player.Center - Position); break;
                case 2: Scene.Add(new SoulScatterBarrage(this, level.Camera.Position, level.Bounds)); break;
                case 3:
                    // Large lob: horizontal speed is the player's offset / 1.3, clamped to ±120,
                    // so 65 px away gives 50 and 200 px gives 120; vertical speed is -50.
                    if (CanFire(1)) Fire(Position, new Vector2(MathHelper.Clamp((player.Center.X - X) / 1.3f, -120f, 120f), -50f), false, true);
                    break;
            }
        } else if ((attackTimer -= dt) <= 0f && !burst.Active) {
            // The timer keeps falling below zero while a burst runs, so the next burst starts as
            // soon as the current one ends.
            attackTimer = Phase == 1 ? 2.4f : 3.2f;
            burst.Start(player.Center - Position);
        }
    }

    public override void Render() {
        float fade = Dying ? Math.Max(0f, 1f - deathAge / DeathLength) : 1f;
        smoke.Render();
        halos.Draw(Position, false, fade);
        if (fade > 0f) {
            SoulFireball.DrawOrb(Position, 12f, flash > 0f ? Color.White : new Color(113, 128, 139), fade);
            Draw.Rect(X - 1f, Y - 1f, 3f, 3f, new Color(164, 180, 189) * (fade * (.7f + .3f * (float)Math.Sin(clock * 3f))));
        }
        halos.Draw(Position, true, fade);
        embers.Render();
        hitParticles.Render();
    }

    /// <summary>
    /// The attack sound is stopped on both removal and scene end, so it cannot outlive the boss.
    /// </summary>
    public override void Removed(Scene scene) { StopAudio(); base.Removed(scene); }
    public override void SceneEnd(Scene scene) { StopAudio(); base.SceneEnd(scene); }
}
