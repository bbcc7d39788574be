/*
 * Draws a full-screen darkness mask around the player while the darkness flag is set, and manages
 * a "large light" flag that also scales the player's own light. ConfigureRoom updates that flag on
 * room entry and calls Ensure, which keeps a single global instance. Reaching the right edge of
 * room 5_t sets the cleared flag, and the mask then fades out over 1.8 s before both flags are
 * cleared. Scaled light radii are recorded and put back whenever the entity is removed or the
 * scene ends.
 */
using System;
using System.Globalization;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

internal sealed class MidpointDarkness : Entity
{
    internal const float AwakeningRadius = 50f;
    internal const float PlayingRadius = 62f;
    internal const string LargeLightFlag = "lcm_midpoint_large_light";
    internal const string ClearedFlag = "lcm_midpoint_light_cleared";

    float reveal;
    internal static MidpointDarkness Current;
    VertexLight trackedLight;
    float originalStart;
    float originalEnd;

    internal MidpointDarkness()
    {
        // Only one instance is kept: a new one removes the previous one if that one is still in a
        // scene.
        if (Current?.Scene != null) Current.RemoveSelf();
        Current = this;
        Tag = Tags.Global | Tags.HUD | Tags.TransitionUpdate;
        Depth = 10000;
    }

    internal static void Ensure(Level level)
    {
        if (level.Session.GetFlag(MidpointRooms.DarknessFlag) || level.Session.GetFlag(LargeLightFlag))
        {
            // The pending add list is also checked, so a second Ensure in the same frame does not
            // queue a duplicate.
            if ((Current == null || Current.Scene != level) && !level.Entities.ToAdd.Contains(Current))
                level.Add(new MidpointDarkness());
        }
    }

    /// <summary>
    /// Works on the normalized name: "lcm_3" gives false, "lvl_3" becomes "3" and gives true, "03"
    /// parses but fails the round-trip check and gives false, "4" or a non-numeric room keeps the
    /// previous value.
    /// </summary>
    internal static bool LargeLightAfterRoom(string room, bool previous)
    {
        if (room != null && room.StartsWith("lcm_", StringComparison.Ordinal)) return false;
        room = MidpointRooms.Normalize(room);
        if (room == "intro_1" || room == "intro_2" || room == "1" || room == "2") return false;
        if (int.TryParse(room, out int number))
        {
            if (room != number.ToString(CultureInfo.InvariantCulture) || number < 3) return false;
            if (number == 3) return true;
        }
        return previous;
    }

    internal static void ConfigureRoom(Level level)
    {
        level.Session.SetFlag(LargeLightFlag, LargeLightAfterRoom(level.Session.Level, level.Session.GetFlag(LargeLightFlag)));
        Ensure(level);
    }

    /// <summary>
    /// 62 normally, 93 when enlarged.
    /// </summary>
    internal static float Radius(bool enlarged) => PlayingRadius * (enlarged ? 1.5f : 1f);

    void RestoreLight()
    {
        if (trackedLight == null) return;
        trackedLight.StartRadius = originalStart;
        trackedLight.EndRadius = originalEnd;
        trackedLight = null;
    }

    /// <summary>
    /// Keeps the light's original radii the first time it is seen, so scaling always starts from
    /// those values and does not compound from frame to frame; turning enlargement off or switching
    /// lights puts the originals back.
    /// </summary>
    internal void ApplyLight(VertexLight light, bool enlarged)
    {
        if (!enlarged) { RestoreLight(); return; }
        if (trackedLight != light)
        {
            RestoreLight();
            if (light != null)
            {
                trackedLight = light;
                originalStart = light.StartRadius;
                originalEnd = light.EndRadius;
            }
        }
        if (trackedLight != null)
        {
            // Enlarged is true at this point, so both radii become 1.5 times the recorded
            // originals.
            trackedLight.StartRadius = originalStart * (enlarged ? 1.5f : 1f);
            trackedLight.EndRadius = originalEnd * (enlarged ? 1.5f : 1f);
        }
    }

    public override void Update()
    {
        base.Update();
        var level = (Level)Scene;
        var player = level.Tracker.GetEntity<Player>();
        // The cleared flag is set once a living player comes within 24 pixels of the right edge of
        // room 5_t.
        if (MidpointRooms.Normalize(level.Session.Level) == "5_t" && player != null && !player.Dead && player.Right >= level.Bounds.Right - 24)
            level.Session.SetFlag(ClearedFlag, true);
        if (level.Session.GetFlag(ClearedFlag))
        {
            // Reveal climbs from 0 to 1 over 1.8 s; if the cleared flag is unset, the fade
            // restarts from zero.
            reveal = Math.Min(1f, reveal + Engine.DeltaTime / 1.8f);
            if (reveal >= 1f)
            {
                level.Session.SetFlag(MidpointRooms.DarknessFlag, false);
                level.Session.SetFlag(LargeLightFlag, false);
            }
        }
        else reveal = 0f;
        ApplyLight(level.Tracker.GetEntity<Player>()?.Light, level.Session.GetFlag(LargeLightFlag));
    }

    /// <summary>
    /// Light falls off linearly: at distance 31 with radius 62, illumination is 0.5, so black 1 and
    /// glow 1 give 0.5 opacity.
    /// </summary>
    internal static float Opacity(float distance, float radius, float black, float glow)
    {
        float illumination = MathHelper.Clamp(1f - distance / radius, 0f, 1f);
        return black * (1f - illumination * glow);
    }

    internal static void DrawMask(Vector2 center, float black, float glow, float radius)
    {
        // The radius arrives in game pixels and is scaled by 6 to the 1920×1080 HUD.
        radius *= 6f;
        if (glow <= 0f) { Draw.Rect(0, 0, 1920, 1080, Color.Black * black); return; }
        // Four solid rectangles cover everything outside the square around the light, and only
        // that square is shaded tile by tile.
        Draw.Rect(0, 0, 1920, Math.Max(0f, center.Y - radius), Color.Black * black);
        Draw.Rect(0, center.Y + radius, 1920, Math.Max(0f, 1080 - center.Y - radius), Color.Black * black);
        Draw.Rect(0, center.Y - radius, Math.Max(0f, center.X - radius), radius * 2, Color.Black * black);
        Draw.Rect(center.X + radius, center.Y - radius, Math.Max(0f, 1920 - center.X - radius), radius * 2, Color.Black * black);
        const float pitch = 24f;
        for (float oy = -radius; oy < radius; oy += pitch)
        {
            for (float ox = -radius; ox < radius; ox += pitch)
            {
                // Edge tiles are clipped so the grid stays inside the square; each tile is shaded
                // by the distance from its centre.
                float width = Math.Min(pitch, radius - ox);
                float height = Math.Min(pitch, radius - oy);
                var v = new Vector2(ox + width / 2f, oy + height / 2f);
                Draw.Rect(center.X + ox, center.Y + oy, width, height, Color.Black * Opacity(v.Length(), radius, black, glow));
            }
        }
    }

    public override void Render()
    {
        var level = (Level)Scene;
        if (!level.Session.GetFlag(MidpointRooms.DarknessFlag) || MidpointCutscene.Current?.Scene == level) return;
        var player = level.Tracker.GetEntity<Player>();
        if (player == null) { Draw.Rect(0, 0, 1920, 1080, Color.Black); return; }
        // The player's position relative to the camera is scaled by 6 to HUD pixels, and darkness
        // eases out along a sine curve as reveal grows.
        DrawMask((player.Center - level.Camera.Position) * 6f, 1f - Ease.SineInOut(reveal), 1f, Radius(level.Session.GetFlag(LargeLightFlag)));
    }

    public override void Removed(Scene scene)
    {
        RestoreLight();
        if (Current == this) Current = null;
        base.Removed(scene);
    }

    public override void SceneEnd(Scene scene)
    {
        RestoreLight();
        if (Current == this) Current = null;
        base.SceneEnd(scene);
    }
}
