/*
 * SoulScatterPattern counts age and reports a launch exactly once, on the first Tick after 1.45
 * seconds where firing is allowed. Its Spread eases from 0 to 1 over 0.85 seconds.
 * SoulScatterBarrage lays an odd number of points in a row across the camera view inside the room,
 * draws them fanning out from the middle point, and then fires them all through its owner with
 * random directions. It cancels itself when the owner leaves the scene, combat stops or the phase
 * is not 2. SoulWarning holds shared colours and draws long warning rays.
 */
using System;
using System.Linq;
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain {
    internal sealed class SoulScatterPattern {
        internal const float Formation = 0.85f;
        internal const float LaunchDelay = 1.45f;
        internal float Age { get; private set; }
        /// <summary>
        /// For example, Age 0.425 gives CubeOut(0.5) = 0.875.
        /// </summary>
        internal float Spread => Ease.CubeOut(MathHelper.Clamp(Age / Formation, 0f, 1f));
        private bool launched;

        internal bool Tick(float dt, bool canFire) {
            Age += dt;
            // If firing is refused at the delay, the check repeats every tick until it is allowed.
            if (launched || Age < LaunchDelay || !canFire) return false;
            launched = true;
            return true;
        }
    }

    internal sealed class SoulScatterBarrage : Entity {
        internal const float Spacing = 11f;
        internal readonly SoulBoss Owner;
        internal bool IsForming { get; private set; } = true;
        private readonly Vector2[] points, velocities;
        private readonly Vector2 center;
        private readonly SoulScatterPattern pattern = new();

        internal SoulScatterBarrage(SoulBoss owner, Vector2 camera, Rectangle room) : base(owner.Position) {
            Owner = owner;
            points = Points(camera, room);
            // Count is always odd, so this is the exact middle point that the formation spreads
            // from.
            center = points[points.Length / 2];
            velocities = new Vector2[points.Length];
            for (int i = 0; i < velocities.Length; i++)
                velocities[i] = Calc.AngleToVector(Calc.NextFloat(Calc.Random, MathHelper.TwoPi), 32f + Calc.NextFloat(Calc.Random, 12f));
            Depth = -9799;
            Collidable = false;
        }

        internal static Vector2[] Points(Vector2 camera, Rectangle room) {
            // Both ends stay 12 pixels inside the 320-wide camera view and the room; the centre is
            // the camera's horizontal middle, clamped the same way.
            float left = Math.Max(camera.X + 12f, room.Left + 12f), right = Math.Min(camera.X + 308f, room.Right - 12f),
                safeCenter = MathHelper.Clamp(camera.X + 160f, room.Left + 12f, Math.Max(room.Left + 12f, room.Right - 12f));
            // This is the full span symmetric about safeCenter. With the camera at 0 and a room
            // spanning 0..320, it is 296, giving 27 points from 17 to 303.
            float halfWidth = Math.Max(0f, Math.Min(safeCenter - left, right - safeCenter)) * 2f;
            int count = Math.Max(1, (int)(halfWidth / Spacing) + 1);
            // An even count is reduced by one so a point falls on safeCenter; a zero span still
            // yields one point.
            if (count % 2 == 0) count--;
            float height = MathHelper.Clamp(camera.Y + 90f, room.Top + 12f, Math.Max(room.Top + 12f, room.Bottom - 12f));
            Vector2[] result = new Vector2[count];
            for (int i = 0; i < count; i++)
                result[i] = new Vector2(safeCenter + (i - count / 2) * Spacing, height);
            return result;
        }

        internal void Cancel() {
            IsForming = false;
            RemoveSelf();
        }

        public override void Update() {
            if (Scene is not Level level) return;
            // A barrage that has already launched or been cancelled is also removed here.
            if (!IsForming || Owner.Scene != Scene || !Owner.CombatActive || Owner.Phase != 2) {
                Cancel();
                return;
            }
            Player player = level.Tracker.GetEntity<Player>();
            if (level.FrozenOrPaused || level.Transitioning || level.InCutscene || player == null || player.Dead) return;
            if (!pattern.Tick(Engine.DeltaTime, Owner.CanFire(points.Length))) return;
            for (int i = 0; i < points.Length; i++)
                Owner.Fire(points[i], velocities[i], false, false, 0f, false, false, false, true);
            IsForming = false;
            RemoveSelf();
        }

        public override void Render() {
            // Drawing is hidden as soon as the owner leaves or combat ends, even before Update
            // cancels the barrage.
            if (!IsForming || Owner.Scene != Scene || !Owner.CombatActive) return;
            float spread = pattern.Spread;
            Draw.Line(Vector2.Lerp(center, points[0], spread), Vector2.Lerp(center, points[^1], spread), SoulWarning.FireballColor * .18f);
            for (int i = 0; i < points.Length; i++)
                SoulFireball.DrawOrb(Vector2.Lerp(center, points[i], spread), 3.5f, SoulWarning.FireballColor, .45f + spread * .55f);
        }
    }

    internal static class SoulWarning {
        internal static readonly Color Color = new(255, 36, 72), FireballColor = new(224, 136, 255), RingColor = new(255, 169, 76);

        internal static Vector2 RayEnd(Vector2 origin, Vector2 target, Rectangle bounds) {
            Vector2 direction = Calc.SafeNormalize(target - origin, Vector2.UnitY);
            // The ray always reaches past the room. For example, a 320×180 room (diagonal about
            // 367) with a target 100 away gives 499, so 640 is used.
            float distance = Math.Max(640f, new Vector2(bounds.Width, bounds.Height).Length() + Vector2.Distance(origin, target) + 32f);
            return origin + direction * distance;
        }

        internal static void Ray(Vector2 origin, Vector2 target, Rectangle bounds, float intensity) {
            Vector2 end = RayEnd(origin, target, bounds);
            // A wide faint glow is drawn under a one-pixel full-intensity core.
            Draw.Line(origin, end, Color * (intensity * .15f), 3f);
            Draw.Line(origin, end, Color * intensity);
        }
    }
}
