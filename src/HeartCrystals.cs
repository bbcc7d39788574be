/*
 * Draws ten bright crystal shards streaking left and down across the screen in front of the level.
 * The constructor scatters them over the 320x180 view, and Update moves them, respawning any that
 * leave at the top or right edge. Render draws each as a trail plus a small diamond at
 * camera-relative whole-pixel positions. Shards keep moving in every room, but Render draws them
 * only when HeartStageRooms.IsFinal accepts the current room name.
 */
using System;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

/// <summary>
/// Sparse tiny crystal shards passing in front of the final heart core backdrop.
/// They reset whole-pixel and drift with no rotation or smoothing, drawn only
/// in the final stage rooms.
/// </summary>
internal sealed class HeartCrystalForeground : Entity {
    private struct Shard { internal Vector2 Position, Velocity; internal float Size, Phase, Tail; }

    private float clock;
    private readonly Shard[] shards = new Shard[10];

    internal HeartCrystalForeground() {
        // A strongly negative depth draws the shards over most of the level; TransitionUpdate
        // keeps them updating while the camera moves between rooms.
        Depth = -95000;
        Tag = Tags.TransitionUpdate;
        for (int i = 0; i < shards.Length; i++) {
            Reset(i);
            shards[i].Position = new Vector2(Calc.NextFloat(Calc.Random, 320f), Calc.NextFloat(Calc.Random, 180f));
        }
    }

    private void Reset(int i) {
        // Faster than the backdrop's crystals; about 60% enter above the top edge and the rest
        // past the right edge, all heading left and down.
        float diagonal = 185f + Calc.NextFloat(Calc.Random, 100f);
        shards[i] = new Shard {
            Position = Calc.Chance(Calc.Random, 0.6f)
                ? new Vector2(40f + Calc.NextFloat(Calc.Random, 292f), -16f)
                : new Vector2(336f, Calc.NextFloat(Calc.Random, 148f)),
            Velocity = new Vector2(-diagonal, diagonal * (0.53f + Calc.NextFloat(Calc.Random, 0.23f))),
            Size = 1.5f + Calc.NextFloat(Calc.Random, 1.4f),
            Phase = Calc.NextFloat(Calc.Random, (float)Math.PI * 2f),
            Tail = 9f + Calc.NextFloat(Calc.Random, 7f)
        };
    }

    public override void Update() {
        base.Update();
        clock += Engine.DeltaTime;
        for (int i = 0; i < shards.Length; i++) {
            shards[i].Position += shards[i].Velocity * Engine.DeltaTime;
            // The wide margins give the trail room to leave the view before the shard respawns.
            if (shards[i].Position.X < -24f || shards[i].Position.Y > 204f) Reset(i);
        }
    }

    public override void Render() {
        Level level = (Level)Scene;
        // Only drawing is gated; positions keep advancing in other rooms.
        if (!HeartStageRooms.IsFinal(HeartStageRooms.RoomName(level))) return;
        Vector2 camera = level.Camera.Position;
        foreach (Shard shard in shards) {
            Vector2 point = camera + shard.Position;
            point = new Vector2((float)Math.Round(point.X), (float)Math.Round(point.Y)); // whole-pixel positions
            float alpha = 0.19f + 0.1f * (0.5f + 0.5f * (float)Math.Sin(clock * 5f + shard.Phase));
            Vector2 direction = shard.Velocity.SafeNormalize();
            Draw.Line(point - direction * shard.Tail, point, Color.White * (alpha * 0.2f)); // thin long trail
            Draw.Line(point - direction * 4f, point, Color.White * (alpha * 0.4f)); // short tail
            // Rounding the size keeps the diamond's corners on whole pixels around the rounded
            // center.
            float r = (float)Math.Round(shard.Size); // whole-pixel sparkle, no rotation
            Vector2 a = point - new Vector2(0, r + 1f), b = point + new Vector2(r, 0),
                c = point + new Vector2(0, r + 1f), d = point - new Vector2(r, 0);
            Draw.Line(a, b, Color.White * alpha); Draw.Line(b, c, Color.White * (alpha * 0.5f));
            Draw.Line(c, d, Color.White * (alpha * 0.5f)); Draw.Line(d, a, Color.White * alpha);
            Draw.Line(a, point, Color.White * (alpha * 0.6f)); // tiny light-point sparkle
        }
    }
}
