/*
 * A solid barrier that stays shut while any living SoulEnemy with the same HomeRoom remains in the
 * level. Each Update asks CanOpen about that. Once it passes, the door stops colliding, drops its
 * static movers, bursts smoke, fades out and removes itself 1.3 seconds later. While it is shut,
 * an enlarged PlayerCollider bounces the player out through the nearest edge, computed by
 * RepelOrigin. All timers and the smoke are frozen during cutscenes, during transitions, or while
 * the player is missing or dead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain {
    [CustomEntity("LastCelesteMountain/SoulDoor")]
    public sealed class SoulDoor : Solid {
        public bool Opening { get; private set; }
        internal string HomeRoom { get; private set; }

        private readonly SoulSmoke smoke = new(dense: false);
        /// <summary>
        /// A random start phase keeps separate doors' strand animations out of step.
        /// </summary>
        private float clock = Calc.NextFloat(Calc.Random, 10f);
        private float openAge, bumpCooldown, emitTimer;

        /// <summary>
        /// Each side is at least 8 pixels, so the strand loops in Render always have a positive
        /// span.
        /// </summary>
        public SoulDoor(EntityData data, Vector2 offset) : base(data.Position + offset, Math.Max(8, data.Width), Math.Max(8, data.Height), false) {
            Depth = -9000;
            // The hitbox reaches 6 pixels past each side, so the bounce fires before the player
            // presses against the solid.
            Add(new PlayerCollider(Repel, new Hitbox(Width + 12f, Height + 12f, -6f, -6f)));
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            HomeRoom = (scene as Level)?.Session.Level;
        }

        /// <summary>
        /// This is true when no alive enemy shares the room, which includes an empty sequence; dead
        /// enemies and enemies from other rooms never block.
        /// </summary>
        internal static bool CanOpen(IEnumerable<SoulEnemy> enemies, string room) => !enemies.Any(e => e.HomeRoom == room && e.IsAlive);

        /// <summary>
        /// If the player is outside the rectangle, the origin is the nearest point on it. If the
        /// player is inside or on an edge, the origin is one pixel inward from the nearest edge,
        /// with ties favouring left, right, top, then bottom. For example, bounds 0..16 and a
        /// player at (3,8) give left 3, so the origin is (4,8) and the bounce pushes out leftward.
        /// </summary>
        internal static Vector2 RepelOrigin(Vector2 player, Rectangle bounds) {
            Vector2 inside = new(
                MathHelper.Clamp(player.X, bounds.Left, bounds.Right),
                MathHelper.Clamp(player.Y, bounds.Top, bounds.Bottom));
            if (inside != player) return inside;
            float left = player.X - bounds.Left,
                right = bounds.Right - player.X,
                top = player.Y - bounds.Top,
                bottom = bounds.Bottom - player.Y,
                nearest = Math.Min(Math.Min(left, right), Math.Min(top, bottom));
            return nearest == left ? player + Vector2.UnitX : nearest == right ? player - Vector2.UnitX
                : nearest == top ? player + Vector2.UnitY : player - Vector2.UnitY;
        }

        private void Repel(Player player) {
            if (Opening || !Collidable || bumpCooldown > 0f || player.Dead
                || Scene is not Level level || level.InCutscene || level.Transitioning || player.StateMachine.Locked) return;
            player.PointBounce(RepelOrigin(player.Center, new Rectangle((int)Left, (int)Top, (int)Width, (int)Height)));
            // The cooldown limits bounces to one per 0.18 seconds while the player stays in the
            // padded area.
            bumpCooldown = 0.18f;
            if (Audio.AudioInitialized)
                Audio.Play("event:/game/03_resort/forcefield_bump", player.Center).setVolume(0.6f);
            smoke.Emit(player.Center, 6, burst: true);
        }

        public override void Update() {
            Level level = (Level)Scene;
            Player player = level.Tracker.GetEntity<Player>();
            if (level.InCutscene || level.Transitioning || player == null || player.Dead) return;
            float dt = Engine.DeltaTime;
            clock += dt;
            bumpCooldown = Math.Max(0f, bumpCooldown - dt);
            smoke.Update(dt);
            // Opening is set only once, so the sound and the smoke burst play a single time.
            if (!Opening && CanOpen(level.Entities.OfType<SoulEnemy>(), HomeRoom)) {
                Opening = true;
                Collidable = false;
                DestroyStaticMovers();
                if (Audio.AudioInitialized)
                    Audio.Play("event:/game/03_resort/forcefield_vanish", Center).setVolume(0.65f);
                // One smoke burst every 8 pixels down the vertical centre line, starting 4 pixels
                // from the top.
                for (int y = 4; y < Height; y += 8)
                    smoke.Emit(new Vector2(CenterX, Y + y), 4, burst: true);
            }
            if (Opening) {
                openAge += dt;
                // Removal waits 1.3 seconds, although Render's fade ends at 0.85, so the smoke has
                // time to play out.
                if (openAge >= 1.3f) {
                    RemoveSelf();
                    return;
                }
            } else {
                emitTimer -= dt;
                if (emitTimer <= 0f) {
                    emitTimer = .08f;
                    smoke.Emit(new Vector2(X + Calc.NextFloat(Calc.Random, Width), Y + Calc.NextFloat(Calc.Random, Height)), 2);
                }
            }
            base.Update();
        }

        public override void Render() {
            // The door fades linearly, for example openAge 0.425 gives alpha 0.5; the smoke is
            // still drawn after alpha reaches zero.
            float alpha = Opening ? Math.Max(0f, 1f - openAge / 0.85f) : 1f;
            smoke.Render();
            if (alpha <= 0f) return;
            Draw.Rect(X, Y, Width, Height, new Color(9, 10, 15) * (.9f * alpha));
            Draw.HollowRect(X, Y, Width, Height, new Color(81, 83, 93) * (.7f * alpha));
            // There is one column every 4 pixels and Height/10+1 strands per column.
            for (int x = 0; x < (int)Width / 4; x++)
                for (int strand = 0; strand < (int)Height / 10 + 1; strand++) {
                    float left = X + 2 + x * 4,
                        y = Y + 1 + ((strand * 11 + x * 7 - clock * (13 + x % 3 * 5)) % (Height - 2) + Height - 2) % (Height - 2);
                    float sway = (float)Math.Round(left + Math.Sin(clock * 1.4f + strand + x) * 1.2f);
                    // Segment length is cut at the door's bottom edge.
                    Draw.Rect(sway, (float)Math.Round(y), 1f, Math.Min(4f, Bottom - y), new Color(118, 121, 132) * ((.25f + .15f * (float)Math.Sin(clock + x)) * alpha));
                }
        }
    }
}
