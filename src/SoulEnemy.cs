/*
 * A chasing enemy with three health points: each WaveHit removes one, and at zero, or on Dismiss,
 * it stops colliding, silences its whisper, fades and is removed after 1.3 seconds. While alive it
 * kills the player on contact and steers toward the player's centre at a speed read from entity
 * data, clamped inside the level bounds. A looping whisper restarts on a random timer, with volume
 * falling off with distance and shared among living enemies of the same HomeRoom. SoulDoor reads
 * HomeRoom and IsAlive to decide when to open.
 */
using System;
using System.Linq;
using Celeste;
using Celeste.Mod.Entities;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain {
    [CustomEntity("LastCelesteMountain/SoulEnemy")]
    [Tracked]
    public sealed class SoulEnemy : Entity {
        /// <summary>
        /// This also sets the health ring in Render, which lights ten of its 30 dots per point.
        /// </summary>
        public const int RequiredWaves = 3;
        public int Health { get; private set; } = RequiredWaves;
        public bool IsAlive => Health > 0;
        internal SoulBoss Summoner;
        internal string HomeRoom { get; private set; }

        private readonly float chaseSpeed;
        private readonly SoulSmoke smoke = new(dense: true);
        private readonly SoulEmbers embers = new();
        private EventInstance whisper;
        private float clock = Calc.NextFloat(Calc.Random, 10f);
        private float audioTimer = Calc.NextFloat(Calc.Random, 1.5f);
        private Vector2 velocity;
        private float emitTimer, emberTimer, hitFlash, stun, deathAge;

        public SoulEnemy(EntityData data, Vector2 offset) : base(data.Position + offset) {
            // The default is 22 px/s, and any value is held between 4 and 120.
            chaseSpeed = MathHelper.Clamp(data.Float("speed", 22f), 4f, 120f);
            Collider = new Circle(8f);
            Depth = -8500;
            // PauseUpdate keeps Update running while the level is paused, so its early return can
            // stop the whisper then.
            Tag = Tags.PauseUpdate;
            Add(new PlayerCollider(OnPlayer));
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            HomeRoom = (scene as Level)?.Session.Level;
        }

        private void OnPlayer(Player player) {
            // The death direction points away from the enemy, falling back to straight down when
            // the centres coincide.
            if (IsAlive && Collidable && Scene is Level level && !level.InCutscene && !level.Transitioning && !player.Dead)
                player.Die(Calc.SafeNormalize(player.Center - Center, Vector2.UnitY));
        }

        /// <summary>
        /// For example, health 3→2 gives a flash, a 0.22 s stun, 14 smoke particles and the appear
        /// sound. Health 1→0 gives a 60-particle burst, the disappear sound, no collision and the
        /// start of the death fade.
        /// </summary>
        public void WaveHit() {
            if (!IsAlive) return;
            Health--;
            hitFlash = 0.16f;
            stun = 0.22f;
            velocity = Vector2.Zero;
            smoke.Emit(Position, IsAlive ? 14 : 60, !IsAlive);
            embers.Emit(Position, IsAlive ? 5 : 20);
            if (Audio.AudioInitialized)
                Audio.Play(IsAlive ? "event:/char/badeline/appear" : "event:/char/badeline/disappear", Position).setVolume(IsAlive ? 0.35f : 0.6f);
            if (!IsAlive) {
                Collidable = false;
                deathAge = 0f;
                StopWhisper();
            }
        }

        /// <summary>
        /// This kills the enemy directly without the hit sound or flash, and does nothing if it is
        /// already dead.
        /// </summary>
        internal void Dismiss() {
            if (!IsAlive) return;
            Health = 0;
            Collidable = false;
            deathAge = 0f;
            StopWhisper();
            smoke.Emit(Position, 40, true);
            embers.Emit(Position, 12);
        }

        private void StopWhisper() {
            Audio.Stop(whisper, true);
            // Clearing the reference lets UpdateWhisper start a fresh instance later.
            whisper = null;
        }

        private void UpdateWhisper(Level level, Player player) {
            if (!Audio.AudioInitialized) return;
            audioTimer = Math.Max(0f, audioTimer - Engine.DeltaTime);
            // A finished instance is released so the timer can start a new one.
            if (whisper != null && whisper.getPlaybackState(out PLAYBACK_STATE state) == FMOD.RESULT.OK && state == PLAYBACK_STATE.STOPPED)
                StopWhisper();
            if (whisper == null && audioTimer <= 0f) {
                whisper = Audio.Play("event:/char/badeline/boss_idle_air", Position);
                // The next start is delayed 2.6 to 4.0 seconds.
                audioTimer = 2.6f + Calc.NextFloat(Calc.Random, 1.4f);
            }
            if (whisper == null) return;
            float distance = Vector2.Distance(Position, player.Center);
            // Crowd counts this enemy too and never drops below 1, so the division is always
            // defined.
            int crowd = Math.Max(1, level.Entities.OfType<SoulEnemy>().Count(e => e.IsAlive && e.HomeRoom == HomeRoom));
            // For example, a distance of 80 with two living enemies gives 0.07 × 0.5 / 2 = 0.0175;
            // at 160 pixels or more it is silent.
            whisper.setVolume(0.07f * MathHelper.Clamp(1f - distance / 160f, 0f, 1f) / crowd);
            Audio.Position(whisper, Position);
        }

        public override void Update() {
            Level level = (Level)Scene;
            Player player = level.Tracker.GetEntity<Player>();
            if (level.FrozenOrPaused || level.InCutscene || level.Transitioning || player == null || player.Dead) {
                StopWhisper();
                return;
            }
            base.Update();
            float dt = Engine.DeltaTime;
            clock += dt;
            smoke.Update(dt);
            embers.Update(dt);
            hitFlash = Math.Max(0f, hitFlash - dt);
            stun = Math.Max(0f, stun - dt);
            // A dead enemy only advances its fade; it no longer chases, emits or whispers.
            if (!IsAlive) {
                deathAge += dt;
                if (deathAge >= 1.3f) RemoveSelf();
                return;
            }
            UpdateWhisper(level, player);
            emitTimer -= dt;
            if (emitTimer <= 0f) {
                emitTimer = 0.025f + Calc.NextFloat(Calc.Random, 0.02f);
                smoke.Emit(Position, 5);
            }
            emberTimer -= dt;
            if (emberTimer <= 0f) {
                emberTimer = 0.065f + Calc.NextFloat(Calc.Random, 0.045f);
                embers.Emit(Position, 2);
            }
            // Velocity moves toward the target by at most 65 px/s each second; a stun sets the
            // target to zero, so a hit brakes it rather than stopping it instantly.
            velocity = Calc.Approach(velocity, stun > 0f ? Vector2.Zero : Calc.SafeNormalize(player.Center - Position) * chaseSpeed, 65f * dt);
            Position += velocity * dt;
            Position = new Vector2(
                MathHelper.Clamp(X, level.Bounds.Left + 9, level.Bounds.Right - 9),
                MathHelper.Clamp(Y, level.Bounds.Top + 11, level.Bounds.Bottom - 12));
        }

        /// <summary>
        /// Rows 0–3 widen from half-width 4 to 7, rows 4–11 hold 8, and lower rows taper with
        /// integer division: row 12 gives 8, row 13 gives 7, row 22 gives 1.
        /// </summary>
        private static int HalfWidth(int row) => row < 4 ? 4 + row : row < 12 ? 8 : Math.Max(1, 8 - (row - 11) * 7 / 11);

        private float RowLeft(int row) {
            // Only rows below 11 sway, with amplitude growing to about 1.6 pixels at row 22.
            float wobble = row <= 11 ? 0f : (float)Math.Sin(clock * 3f - row * .3f) * (row - 11) / 7f;
            return (float)Math.Round(X + wobble - HalfWidth(row));
        }

        public override void Render() {
            smoke.Render();
            embers.Render();
            float alpha = IsAlive ? 1f : Math.Max(0f, 1f - deathAge / 0.65f);
            if (alpha <= 0f) return;
            float bob = (float)Math.Sin(clock * 2f) * 1.5f;
            Color body = hitFlash > 0f ? new Color(154, 157, 164) : new Color(69, 72, 81);
            Color mask = new Color(8, 9, 13);
            for (int row = 0; row < 23; row++) {
                int half = HalfWidth(row);
                // While dying, every fourth row is skipped in a pattern that shifts 40 rows per
                // second, and the figure rises 8 px/s.
                if (!IsAlive && (row + (int)(deathAge * 40f)) % 4 == 0) continue;
                float left = RowLeft(row),
                    y = (float)Math.Round(Y - 11f + row + bob - deathAge * 8f);
                Draw.Rect(left, y, half * 2, 1f, body * alpha);
                if (row <= 0 || row >= 22) continue;
                // The dark mask covers only the span shared with both neighbouring rows, leaving a
                // one-pixel body-coloured outline where the silhouette changes width; the top and
                // bottom rows stay solid.
                float inner = Math.Max(left + 1f, Math.Max(RowLeft(row - 1), RowLeft(row + 1))),
                    right = Math.Min(left + half * 2 - 1f, Math.Min(RowLeft(row - 1) + HalfWidth(row - 1) * 2, RowLeft(row + 1) + HalfWidth(row + 1) * 2));
                if (right > inner) Draw.Rect(inner, y, right - inner, 1f, mask * alpha);
            }
            Vector2 ringCenter = new(X, Y - 3f + bob);
            // The 30 dots sit on a radius-4 circle, starting at the top and going clockwise on
            // screen; health 2 lights 20 of them.
            for (int dot = 0; dot < 30; dot++) {
                Vector2 point = ringCenter + Calc.AngleToVector(-MathHelper.PiOver2 + dot * MathHelper.TwoPi / 30f, 4f);
                Color ring = dot < Health * 10 ? new Color(152, 158, 171) : new Color(37, 40, 49);
                Draw.Rect((float)Math.Round(point.X), (float)Math.Round(point.Y), 1f, 1f, ring * alpha);
            }
        }

        public override void Removed(Scene scene) {
            // The whisper is stopped on removal and scene end, so a looping instance does not
            // outlive the entity.
            StopWhisper();
            base.Removed(scene);
        }

        public override void SceneEnd(Scene scene) {
            StopWhisper();
            base.SceneEnd(scene);
        }
    }
}
