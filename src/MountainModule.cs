/*
 * Adds teleport aiming, a shockwave ability, Storm puffer rules and cutscene locks to Celeste by
 * hooking player, puffer, level and chapter-panel methods in Load and removing them in Unload.
 * Each player update runs its checks in a fixed order: cutscene locks come first, then the
 * shockwave, then teleport aiming inside a TeleportZone. Any lock that returns early skips the
 * rest. Per-player aim state sits in a weak table, so the update and render hooks share it without
 * keeping players alive. Level loading sets up rooms, music and weather only for maps under this
 * mod's SID prefix.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

public class MountainModule : EverestModule {
    public static MountainModule Instance;
    public override Type SettingsType => typeof(MountainSettings);
    /// <summary>
    /// Keyed weakly by Player. UpdatePlayer creates an entry on first use, while RenderPlayer only
    /// reads entries, so drawing never adds one.
    /// </summary>
    readonly ConditionalWeakTable<Player, Controls> controls = new();

    /// <summary>
    /// One aim session per player. Zone and Aiming are set when grab is pressed inside a zone.
    /// InitialSpeed and InitialFacing are the snapshot that RestoreMomentum puts back when the
    /// session ends.
    /// </summary>
    sealed class Controls {
        public bool Aiming, HasDirection;
        public TeleportZone Zone;
        public Vector2 Direction, Target, InitialSpeed;
        public Facings InitialFacing;
        public float Cooldown;
        public bool Valid;
        public TeleportAimEffect Effect;
        public readonly TeleportDirectionBuffer DirectionHistory = new();

        /// <summary>
        /// Nulls Effect after stopping it, so repeated calls do nothing further.
        /// </summary>
        public void EndEffect() { Effect?.Stop(); Effect = null; }
        public void SampleAim(Vector2 aim) {
            // 16/400 is 0.04 squared, so the stick must exceed a length of 0.2; weaker input keeps
            // the previous Direction.
            if (aim.LengthSquared() > 16f / 400f) {
                // Snaps to the nearest of eight 45° directions. For example, aim (1, 0.3) gives
                // atan2 ≈ 0.29 rad, and 0.29 / 0.785 ≈ 0.37 rounds to 0, which is straight right.
                float angle = (float)Math.Round(Math.Atan2(aim.Y, aim.X) / (Math.PI / 4)) * (float)(Math.PI / 4);
                Direction = Calc.AngleToVector(angle, 1f);
                HasDirection = true;
            }
            // Once any direction exists, it is pushed every sampled frame, even when the stick is
            // inside the threshold and the direction is only repeated.
            if (HasDirection) DirectionHistory.Push(Direction);
        }
        /// <summary>
        /// Ends the aim session completely: it restores the snapshot, clears the flags and history,
        /// and stops the effect.
        /// </summary>
        public void RestoreMomentum(Player p) {
            p.Speed = InitialSpeed;
            p.Facing = InitialFacing;
            Aiming = false; HasDirection = false;
            DirectionHistory.Reset(); EndEffect();
        }
    }

    /// <summary>
    /// Instance is read by UpdatePlayer to reach the settings.
    /// </summary>
    public MountainModule() => Instance = this;
    public override void Load() {
        On.Celeste.OuiChapterPanel._ModAreaselectTexture += GoldenChapterCard.Resolve;
        On.Celeste.OuiChapterPanel.Render += GoldenChapterCard.Render;
        On.Celeste.LevelData.ctor += HeartStageRooms.LoadRoom;
        On.Celeste.Player.Update += UpdatePlayer;
        On.Celeste.Player.Render += RenderPlayer;
        On.Celeste.Puffer.OnPlayer += PufferContact;
        On.Celeste.Puffer.ProximityExplodeCheck += PufferProximity;
        On.Celeste.Level.LoadLevel += LoadLevel;
        On.Celeste.Level.Update += UpdateLevel;
        On.Celeste.Level.EnforceBounds += EnforceBounds;
    }

    /// <summary>
    /// Unhooks, then stops any running singleton cutscenes, wind, darkness and music, so nothing
    /// keeps playing once the hooks are gone.
    /// </summary>
    public override void Unload() {
        On.Celeste.OuiChapterPanel._ModAreaselectTexture -= GoldenChapterCard.Resolve;
        On.Celeste.OuiChapterPanel.Render -= GoldenChapterCard.Render;
        HeartEndingCutscene.Current?.Abort();
        HeartApproach.Current?.Restore();
        EndingWind.Current?.Stop();
        if (Engine.Scene is Level level) {
            // Also searches ToAdd, so bosses queued but not yet added to the level stop their
            // audio too.
            foreach (SoulBoss boss in level.Entities.OfType<SoulBoss>().Concat(level.Entities.ToAdd.OfType<SoulBoss>()))
                boss.StopAudio();
        }
        On.Celeste.LevelData.ctor -= HeartStageRooms.LoadRoom;
        HeartFinalCutscene.Current?.Abort();
        HeartFinalMusic.Shutdown();
        SoulBossCutscene.Current?.Abort();
        MidpointCutscene.Current?.Abort();
        MidpointWind.Current?.Shutdown();
        MidpointDarkness.Current?.RemoveSelf();
        OpeningCutscene.Current?.Abort();
        MountainMusic.Current?.Stop();
        SoulBossMusic.Current?.Stop();
        On.Celeste.Player.Update -= UpdatePlayer;
        On.Celeste.Player.Render -= RenderPlayer;
        On.Celeste.Puffer.OnPlayer -= PufferContact;
        On.Celeste.Puffer.ProximityExplodeCheck -= PufferProximity;
        On.Celeste.Level.LoadLevel -= LoadLevel;
        On.Celeste.Level.Update -= UpdateLevel;
        On.Celeste.Level.EnforceBounds -= EnforceBounds;
    }

    /// <summary>
    /// Skips bounds enforcement while any of the four cutscenes holds this player, so a cutscene
    /// can move the player outside the room without the level acting on it.
    /// </summary>
    void EnforceBounds(On.Celeste.Level.orig_EnforceBounds orig, Level level, Player player) {
        if (HeartEndingCutscene.Current?.LockedPlayer != player &&
            HeartFinalCutscene.Current?.LockedPlayer != player &&
            MidpointCutscene.Current?.LockedPlayer != player &&
            SoulBossCutscene.Current?.LockedPlayer != player) {
            orig(level, player);
        }
    }

    /// <summary>
    /// Runs after the original update so music matches the level's state for this frame.
    /// MountainMusic is synced only when it belongs to this level.
    /// </summary>
    void UpdateLevel(On.Celeste.Level.orig_Update orig, Level level) {
        orig(level);
        HeartFinalMusic.Reconcile(level);
        if (MountainMusic.Current?.Scene == level) MountainMusic.Current.Synchronize(level);
    }

    void LoadLevel(On.Celeste.Level.orig_LoadLevel orig, Level level, Player.IntroTypes intro, bool fromLoader) {
        orig(level, intro, fromLoader);
        FrostWaveBridge.Configure(level);
        // FrostWaveBridge is configured for every level. Everything below applies only to maps
        // whose SID starts with the prefix, compared ordinally.
        if (level.Session.Area.GetSID().StartsWith("LastCelesteMountain/", StringComparison.Ordinal)) {
            level.Session.MapData.DetectedHeartGem = true;

            HeartStageRooms.Configure(level);
            HeartTileEffects.Ensure(level);
            HeartBackgroundEffects.Ensure(level);
            if (!HeartStageRooms.IsIndoor(level) && OpeningCutscene.IsStartRoom(level.Session.Level))
                OpeningCutscene.TryStart(level, true);
            MidpointRooms.Configure(level);
            SoulBossRooms.Configure(level);
            // Clears the game's own music. A new MountainMusic is created only when there is none
            // or it belongs to another scene. Because it is tagged Global, it normally survives
            // room loads and is reused.
            Audio.SetMusic(null);
            if (MountainMusic.Current == null || MountainMusic.Current.Scene != level)
                level.Add(new MountainMusic());
            // Outdoor rooms get one RainLens per level; the Tracker check stops duplicates on
            // later room loads.
            if (!HeartStageRooms.IsIndoor(level) && level.Tracker.GetEntity<RainLens>() == null)
                level.Add(new RainLens(0.65f, 0.22f));
            // A cloud-background StormAtmosphere is added at the room's top-left corner, only when
            // the room data does not already place one.
            if (!HeartStageRooms.IsIndoor(level) && !level.Session.LevelData.Entities.Any(d => d.Name == "LastCelesteMountain/StormAtmosphere")) {
                EntityData atmosphere = new() { Values = new() { ["cloudBackground"] = true } };
                level.Add(new StormAtmosphere(atmosphere, new Vector2(level.Bounds.Left, level.Bounds.Top)));
            }
        }
    }

    void PufferContact(On.Celeste.Puffer.orig_OnPlayer orig, Puffer puffer, Player player) {
        // Storm puffers kill on contact only while CanTouch holds. The player is pushed away from
        // the puffer, and SafeNormalize falls back to UnitY when the two centers coincide.
        if (puffer is StormPuffer storm) {
            if (storm.CanTouch) player.Die(Calc.SafeNormalize(player.Center - puffer.Center, Vector2.UnitY));
        } else orig(puffer, player);
    }

    /// <summary>
    /// Storm puffers never proximity-explode; other puffers keep their original check.
    /// </summary>
    bool PufferProximity(On.Celeste.Puffer.orig_ProximityExplodeCheck orig, Puffer self) =>
        self is not StormPuffer && orig(self);

    /// <summary>
    /// The order matters. Each lock branch returns before the aim logic, and most also skip orig,
    /// so a locked player is held still with zero speed.
    /// </summary>
    void UpdatePlayer(On.Celeste.Player.orig_Update orig, Player p) {
        Controls c = controls.GetOrCreateValue(p);
        // TryLock runs before the LockedPlayer check so a lock taken this frame applies
        // immediately.
        HeartEndingCutscene.Current?.TryLock(p);
        if (HeartEndingCutscene.Current?.LockedPlayer == p) {
            if (c.Aiming) c.RestoreMomentum(p);
            c.Aiming = false; c.EndEffect(); p.Speed = Vector2.Zero;
            return;
        }
        HeartFinalCutscene.Current?.TryLock(p);
        if (HeartFinalCutscene.Current?.LockedPlayer == p) {
            if (c.Aiming) c.RestoreMomentum(p);
            c.Aiming = false; c.EndEffect(); p.Speed = Vector2.Zero;
            return;
        }
        // Only the first SoulBoss is offered the chance to begin, and only for a living player
        // inside a Level.
        if (p.Scene is Level playerLevel && !p.Dead)
            playerLevel.Entities.OfType<SoulBoss>().FirstOrDefault()?.TryBegin(p);
        if (SoulBossCutscene.Current?.LockedPlayer == p) {
            if (c.Aiming) c.RestoreMomentum(p);
            // The shockwave cooldown is cleared while the boss cutscene holds the player.
            c.Cooldown = 0f;
            p.Speed = Vector2.Zero;
            return;
        }
        if (MidpointCutscene.Current?.LockedPlayer == p) {
            if (c.Aiming) c.RestoreMomentum(p);
            // The one lock that still runs the normal update: the midpoint cutscene's native
            // flight while the player is in the summit-launch state.
            if (MidpointCutscene.Current.NativeFlight && p.StateMachine.State == Player.StSummitLaunch) {
                orig(p);
                return;
            }
            p.Speed = Vector2.Zero;
            return;
        }
        if (OpeningCutscene.Current?.LockedPlayer == p) {
            c.Aiming = false; c.EndEffect(); p.Speed = Vector2.Zero;
            return;
        }
        // Outside normal play, any aim is cancelled and the normal update runs. Momentum is
        // restored only for a living player, and Zone is cleared so the next aim must find a zone
        // again.
        if (p.Scene is not Level level || p.Dead || level.Transitioning || level.FrozenOrPaused) {
            if (c.Aiming && !p.Dead) c.RestoreMomentum(p);
            c.Aiming = false; c.EndEffect(); c.Zone = null; orig(p); return;
        }
        // Counts down by frame time and clamps at 0.
        c.Cooldown = Math.Max(0f, c.Cooldown - Engine.DeltaTime);
        // The shockwave needs a WaveController in the level. The first one found supplies the
        // radius and the cooldown.
        WaveController waveSource = level.Tracker.GetEntities<WaveController>().Cast<WaveController>().FirstOrDefault();
        ButtonBinding wave = ((MountainSettings)Instance._Settings).Shockwave;
        bool stateEligible = p.StateMachine.State == Player.StNormal || p.StateMachine.State == Player.StClimb
                          || p.StateMachine.State == Player.StDash || p.StateMachine.State == Player.StSwim;
        if (waveSource is not null && stateEligible && c.Cooldown <= 0f && wave.Pressed) {
            // Consuming the press stops the same press from firing again before it is released.
            wave.ConsumePress(); c.Cooldown = waveSource.Cooldown;
            if (MidpointRooms.IsActive(level)) level.Session.SetFlag(MidpointRooms.UsedWaveFlag, true);
            Shockwave shockwave = new(p, waveSource.Radius); shockwave.ApplyHits(level);
            level.Add(shockwave);
            // Plays quieter (0.28 instead of 0.65) while any boss is fighting or dying.
            Audio.Play("event:/game/09_core/iceball_break", p.Center)
                .setVolume(level.Entities.OfType<SoulBoss>().Any(b => b.CombatActive || b.Dying) ? 0.28f : 0.65f);
            // The lock was not held at the earlier check. If this player is locked now, the update
            // stops here like the lock branch above.
            if (SoulBossCutscene.Current?.LockedPlayer == p) {
                if (c.Aiming) c.RestoreMomentum(p);
                p.Speed = Vector2.Zero;
                return;
            }
        }
        // Aiming starts on the frame grab is pressed, only in a normal or dash state, with nothing
        // held, and inside a TeleportZone. Speed is saved and then zeroed.
        if (!c.Aiming && Input.Grab.Pressed && CanAimTeleport(p.StateMachine.State) && p.Holding is null) {
            c.Zone = level.Tracker.GetEntities<TeleportZone>().Cast<TeleportZone>().FirstOrDefault(z => z.CollideCheck(p));
            if (c.Zone is not null) {
                c.Aiming = true; c.HasDirection = false;
                c.InitialSpeed = p.Speed; c.InitialFacing = p.Facing;
                c.Direction = Vector2.Zero; c.DirectionHistory.Reset(); p.Speed = Vector2.Zero;
                c.Effect = new TeleportAimEffect(p); level.Add(c.Effect);
            }
        }
        // From here on orig is never called while aiming, so the player stays frozen in place.
        if (!c.Aiming) { orig(p); return; }
        // Removing the zone, leaving it or changing state cancels the aim and returns to the
        // normal update.
        if (c.Zone.Scene != level || !c.Zone.CollideCheck(p) || !CanAimTeleport(p.StateMachine.State)) {
            c.RestoreMomentum(p); orig(p); return;
        }
        bool grabbing = Input.Grab.Check;
        if (grabbing) c.SampleAim(Input.Aim.Value);
        // Letting go of grab before any direction was chosen cancels without teleporting.
        if (!c.HasDirection) { if (!grabbing) c.RestoreMomentum(p); return; }
        // On release, the direction comes from the history's Commit instead of the last sample.
        if (!grabbing) c.Direction = c.DirectionHistory.Commit(c.Direction);
        c.Target = TeleportLanding.Target(p.Position, c.Direction, c.Zone.Distance);
        Vector2 offset = c.Target - p.Position;
        // Valid only when the player's hitbox, moved by the offset, lies fully inside the room
        // bounds and overlaps no Solid at the target.
        c.Valid = p.Left + offset.X >= level.Bounds.Left && p.Right + offset.X <= level.Bounds.Right
               && p.Top + offset.Y >= level.Bounds.Top && p.Bottom + offset.Y <= level.Bounds.Bottom
               && !p.CollideCheck<Solid>(c.Target);
        c.Effect?.SetTarget(p.Center + offset, c.Valid);
        if (!grabbing) {
            // Momentum is restored first, so the player keeps their pre-aim speed and facing after
            // landing. An invalid target plays a different sound and does not move the player.
            c.RestoreMomentum(p);
            if (c.Valid) {
                // Freezes the game for 0.05 s before the move.
                Celeste.Freeze(TeleportReleaseFreeze);
                Vector2 from = p.Center;
                TeleportLanding.Place(p, c.Target);
                level.Add(new TeleportBurst(from, c.Direction, false));
                level.Add(new TeleportBurst(p.Center, c.Direction, true));
                Audio.Play("event:/game/06_reflection/feather_bubble_get", p.Center);
                level.Displacement.AddBurst(p.Center, 0.3f, 4f, 32f, 0.5f);
            } else Audio.Play("event:/game/general/assist_screenbottom", p.Center);
        }
    }

    internal const float TeleportReleaseFreeze = 0.05f;
    /// <summary>
    /// Shared by aim start and aim continuation, so switching to any other state cancels an aim.
    /// </summary>
    internal static bool CanAimTeleport(int state) => state == Player.StNormal || state == Player.StDash;

    void RenderPlayer(On.Celeste.Player.orig_Render orig, Player p) {
        // In indoor sanctum rooms, HeartSanctumLight draws the player's visible components instead
        // of orig, and the aim preview is skipped.
        if (p.Scene is Level level && HeartStageRooms.IsIndoor(level) &&
            HeartEndingRooms.IsSanctum(HeartStageRooms.RoomName(level))) {
            HeartSanctumLight.RenderPlayer(p, () => {
                foreach (Component component in p.Components) if (component.Visible) component.Render();
            });
            return;
        }
        orig(p);
        // The preview is drawn only while aiming with a chosen direction.
        if (!controls.TryGetValue(p, out Controls c) || !c.Aiming || !c.HasDirection) return;
        Color color = c.Valid ? Color.LightGray : Color.IndianRed;
        // Target - Position is the teleport offset, so this line runs from the player's center to
        // the center they would land at.
        Draw.Line(p.Center, p.Center + c.Target - p.Position, color * 0.35f);
        Vector2 pos = p.Sprite.Position; Color spriteColor = p.Sprite.Color;
        // The sprite is drawn again at the target in a faded tint. The finally block puts back its
        // position and color even if rendering throws.
        try {
            p.Sprite.Position += c.Target - p.Position; p.Sprite.Color = color * 0.5f; p.Sprite.Render();
        } finally { p.Sprite.Position = pos; p.Sprite.Color = spriteColor; }
        // Outlines the hitbox at the landing spot.
        Draw.HollowRect(p.Left + c.Target.X - p.X, p.Top + c.Target.Y - p.Y, p.Width, p.Height, color * 0.7f);
        // Invalid targets also get a white 10×10 cross over the landing center.
        if (!c.Valid) {
            Vector2 center = p.Center + c.Target - p.Position;
            Draw.Line(center - new Vector2(5f, 5f), center + new Vector2(5f, 5f), Color.White * 0.8f);
            Draw.Line(center + new Vector2(5f, -5f), center + new Vector2(-5f, 5f), Color.White * 0.8f);
        }
    }
}
