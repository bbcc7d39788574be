/*
 * Lets the shockwave break FrostHelper ice spinners that the room's map data marks waveBreakable.
 * Configure must run for a level first. It clears and refills that level's ID set from the current
 * room's entity data, held in a weak table so the set lives only as long as the Level. TryShatter
 * then finds the spinner's ID field and Destroy(bool) method by reflection, caches them per type,
 * and destroys only spinners whose ID is in the set.
 */
using Monocle;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Celeste.Mod.LastCelesteMountain;

internal static class FrostWaveBridge
{
    private static readonly ConditionalWeakTable<Level, RoomTargets> rooms = new();
    private static readonly Dictionary<Type, (FieldInfo Id, MethodInfo Destroy)> methods = new();

    internal static void Configure(Level level)
    {
        HashSet<int> ids = rooms.GetOrCreateValue(level).IDs;
        ids.Clear();
        foreach (EntityData data in level.Session.LevelData.Entities)
            if (data.Name == "FrostHelper/IceSpinner" && data.Bool("waveBreakable", false)) ids.Add(data.ID);
    }

    internal static bool TryShatter(Entity entity, Level level)
    {
        Type type = entity.GetType();
        if (type.FullName != "FrostHelper.CustomSpinner") return false;
        if (!rooms.TryGetValue(level, out RoomTargets targets)) return false;
        if (!methods.TryGetValue(type, out var members))
        {
            members = (type.GetField("ID"), type.GetMethod("Destroy", new[] { typeof(bool) }));
            methods[type] = members;
        }
        if (members.Id is null || members.Destroy is null || !targets.IDs.Contains((int)members.Id.GetValue(entity))) return false;
        // Turning off collision before Destroy makes the shockwave's collidable check skip this
        // spinner from then on.
        entity.Collidable = false;
        members.Destroy.Invoke(entity, new object[] { false });
        return true;
    }

    private sealed class RoomTargets { public readonly HashSet<int> IDs = new(); }
}
