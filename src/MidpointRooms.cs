/*
 * Names the midpoint rooms and session flags and sets each outdoor room up on entry. Room names
 * are compared after removing a "lcm_", "lvl_" or "mid_" prefix. Configure updates the darkness,
 * then in active rooms silences music, makes sure wind and darkness entities exist, adds a bridge
 * if the map has none authored, and queues the cutscene entry in the bridge and fall rooms until
 * it has been seen.
 */
using System;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

internal static class MidpointRooms
{
    public const string BridgeRoom = "mid_intro_1";
    public const string FallRoom = "mid_intro_2";
    public const string SeenFlag = "lcm_midpoint_seen";
    public const string WaveFlag = "lcm_wave_unlocked";
    public const string UsedWaveFlag = "lcm_midpoint_wave_used";
    public const string WindFlag = "lcm_midpoint_wind";
    public const string DarknessFlag = "lcm_midpoint_darkness";

    /// <summary>
    /// Removes one four-character prefix, so "mid_intro_1" becomes "intro_1"; other names and null
    /// pass through.
    /// </summary>
    internal static string Normalize(string room) =>
        room != null && (room.StartsWith("lcm_", StringComparison.Ordinal) || room.StartsWith("lvl_", StringComparison.Ordinal) || room.StartsWith("mid_", StringComparison.Ordinal)) ? room[4..] : room;
    /// <summary>
    /// A room counts as middle if it has the "mid_" prefix, normalizes to intro_1 or intro_2, or is
    /// named exactly "1".
    /// </summary>
    internal static bool IsMiddle(string room) => room != null && (room.StartsWith("mid_", StringComparison.Ordinal) || Normalize(room) is "intro_1" or "intro_2" || room == "1");
    internal static bool IsActive(Level level) => !HeartStageRooms.IsIndoor(level) && (level.Session.GetFlag(WindFlag) || IsMiddle(level.Session.Level));
    internal static LevelData FindRoom(System.Collections.Generic.IEnumerable<LevelData> rooms, string room) => rooms.FirstOrDefault(r => Normalize(r.Name) == Normalize(room));
    internal static LevelData Find(Level level, string room) => FindRoom(level.Session.MapData.Levels, room);

    internal static void GrantPower(Session session)
    {
        session.SetFlag(SeenFlag, true);
        session.SetFlag(WaveFlag, true);
        session.SetFlag(WindFlag, true);
        session.SetFlag(DarknessFlag, true);
    }

    /// <summary>
    /// Picks the lowest spawn point, the one with the largest Y; a room without spawns gives
    /// Vector2.Zero.
    /// </summary>
    internal static Vector2 Landing(LevelData room) => room.Spawns.OrderByDescending(p => p.Y).FirstOrDefault();

    internal static void Configure(Level level)
    {
        // Indoor rooms skip all of this, darkness setup included.
        if (HeartStageRooms.IsIndoor(level)) return;
        MidpointDarkness.ConfigureRoom(level);
        if (!IsActive(level)) return;
        Audio.SetMusic(null, true, true);
        if (!level.Entities.OfType<MidpointWind>().Any()) level.Add(new MidpointWind());
        MidpointDarkness.Ensure(level);
        string room = Normalize(level.Session.Level);
        if (room == Normalize(BridgeRoom) && !level.Entities.OfType<MidpointBridge>().Any())
        {
            // A bridge placed in the map editor takes priority over the generated one.
            bool authored = level.Session.LevelData.Entities.Any(e => e.Name == "LastCelesteMountain/MidpointBridge");
            if (!authored)
            {
                var landing = Landing(level.Session.LevelData);
                // The generated bridge sits 32 pixels in from the room's left edge at the landing
                // height and is at least 32 pixels wide.
                level.Add(new MidpointBridge(new Vector2(level.Bounds.Left + 32, landing.Y), Math.Max(32, level.Bounds.Width - 96)));
            }
        }
        if (room == Normalize(BridgeRoom) || room == Normalize(FallRoom))
        {
            if (MidpointCutscene.Current == null && !level.Session.GetFlag(SeenFlag))
                level.Add(new MidpointEntry(room == Normalize(FallRoom)));
        }
    }
}
