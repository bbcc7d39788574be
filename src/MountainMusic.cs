/*
 * Plays one looping mp3 straight through FMOD's low-level system, outside the game's music events,
 * and keeps it going across room transitions. Only one MountainMusic exists at a time through
 * Current. The sound loads lazily when first synced after audio is ready, and each sync reapplies
 * volume and pause state. MusicControl triggers change the session pause flag and resync.
 * MusicLoop chooses the loop points for the loaded track.
 */
using System;
using System.Runtime.InteropServices;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

/// <summary>Stable entity-owned looping music that continues through screen transitions.</summary>
public sealed class MountainMusic : Entity {
    /// <summary>
    /// Session flag read on every sync and written by MusicControl.
    /// </summary>
    public const string PauseFlag = "last_mountain_music_paused";
    public static MountainMusic Current;
    FMOD.Sound sound;
    FMOD.Channel channel;
    /// <summary>
    /// Set before loading, so a failed load is not retried by this instance.
    /// </summary>
    bool attempted;

    public MountainMusic() {
        // A new instance stops the previous one. The Global tag keeps this entity through room
        // loads.
        Current?.Stop(); Current = this; Tag = Tags.Global | Tags.TransitionUpdate | Tags.PauseUpdate; Visible = false;
    }
    public override void Added(Scene scene) { base.Added(scene); UpdateMusic((Level)scene); }
    public void Synchronize(Level level) => UpdateMusic(level);
    void UpdateMusic(Level level) {
        // Paused during cutscenes, after completion, while the flag is set, or while the midpoint
        // rooms are active.
        bool paused = ShouldPause(level.InCutscene, level.Completed, level.Session.GetFlag(PauseFlag)) ||
                      MidpointRooms.IsActive(level);
        // If audio is not initialized yet, attempted stays false and a later sync tries again.
        if (!attempted && Audio.AudioInitialized) {
            attempted = true;
            try {
                // Tries the mod-qualified path first, then the plain path. A missing file throws
                // and is handled by the catch below.
                if (!Everest.Content.TryGet("LastCelesteMountain:/music/should have been.mp3", out ModAsset asset) &&
                    !Everest.Content.TryGet("music/should have been.mp3", out asset)) throw new InvalidOperationException("Missing music/should have been.mp3");
                byte[] data = asset.Data;
                // OPENMEMORY reads the bytes from data, so the struct size and the data length are
                // both filled in.
                FMOD.CREATESOUNDEXINFO info = new() { cbsize = Marshal.SizeOf<FMOD.CREATESOUNDEXINFO>(), length = (uint)data.Length };
                Check(Audio.System.getLowLevelSystem(out FMOD.System low));
                Check(low.createSound(data, FMOD.MODE.OPENMEMORY | FMOD.MODE.LOOP_NORMAL | FMOD.MODE._2D, ref info, out sound));
                uint loopStart = MusicLoop.Configure(sound, "should have been.mp3");
                // Starts paused and seeks to the loop start. The channel is unpaused only by the
                // pause update below.
                Check(low.playSound(sound, null, true, out channel)); Check(channel.setPosition(loopStart, FMOD.TIMEUNIT.MS));
                Audio.SetMusic(null);
            } catch (Exception e) { Stop(); Logger.Log(LogLevel.Error, "LastCelesteMountainHelper", "Music could not be loaded: " + e); }
        }
        if (channel != null) {
            // Half of the game's music volume, reapplied on each sync so settings changes take
            // effect.
            channel.setVolume(Audio.MusicVolume * 0.5f);
            // Also pauses when the game pauses music or the master bus is muted.
            channel.setPaused(paused || Audio.PauseMusic || Audio.BusMuted("bus:/"));
        }
    }
    internal static bool ShouldPause(bool cutscene, bool completed, bool flag) => cutscene || completed || flag;
    static void Check(FMOD.RESULT result) { if (result != FMOD.RESULT.OK) throw new InvalidOperationException("FMOD: " + result); }
    /// <summary>
    /// Nulls each handle after stopping it, so later calls do nothing. Current is cleared only when
    /// it still points at this instance.
    /// </summary>
    public void Stop() {
        channel?.stop(); channel = null; sound?.release(); sound = null; if (Current == this) Current = null;
    }
    /// <summary>
    /// Both removal and scene end release the FMOD sound.
    /// </summary>
    public override void Removed(Scene scene) { Stop(); base.Removed(scene); }
    public override void SceneEnd(Scene scene) { Stop(); base.SceneEnd(scene); }
}

/// <summary>Switches the session-owned music pause flag without a per-tick loop.</summary>
[CustomEntity("LastCelesteMountain/MusicControl")]
public sealed class MusicControl : Trigger {
    readonly bool paused;
    bool previous;
    /// <summary>
    /// Flag values captured on enter, restored on leave when restoreOnLeave is set.
    /// </summary>
    bool previousWind, previousDarkness, previousLargeLight;
    readonly bool restoreOnLeave;
    public MusicControl(EntityData data, Vector2 offset) : base(data, offset) {
        paused = data.Bool("paused", true);
        restoreOnLeave = data.Bool("restoreOnLeave");
    }
    /// <summary>
    /// Snapshots the four flags before writing. Unpausing also turns off wind, darkness and the
    /// large light.
    /// </summary>
    public override void OnEnter(Player player) {
        base.OnEnter(player);
        Level level = (Level)Scene;
        previous = level.Session.GetFlag(MountainMusic.PauseFlag);
        previousWind = level.Session.GetFlag(MidpointRooms.WindFlag);
        previousDarkness = level.Session.GetFlag(MidpointRooms.DarknessFlag);
        previousLargeLight = level.Session.GetFlag(MidpointDarkness.LargeLightFlag);
        level.Session.SetFlag(MountainMusic.PauseFlag, paused);
        if (!paused) {
            level.Session.SetFlag(MidpointRooms.WindFlag, false);
            level.Session.SetFlag(MidpointRooms.DarknessFlag, false);
            level.Session.SetFlag(MidpointDarkness.LargeLightFlag, false);
        }
        MountainMusic.Current?.Synchronize(level);
    }
    public override void OnLeave(Player player) {
        base.OnLeave(player);
        // Restores all four flags, re-runs MidpointDarkness.Ensure so darkness matches the
        // restored flags, then resyncs music.
        if (restoreOnLeave) {
            Level level = (Level)Scene;
            level.Session.SetFlag(MountainMusic.PauseFlag, previous);
            level.Session.SetFlag(MidpointRooms.WindFlag, previousWind);
            level.Session.SetFlag(MidpointRooms.DarknessFlag, previousDarkness);
            level.Session.SetFlag(MidpointDarkness.LargeLightFlag, previousLargeLight);
            MidpointDarkness.Ensure(level);
            MountainMusic.Current?.Synchronize(level);
        }
    }
}

internal static class MusicLoop {
    /// <summary>
    /// Returns [start, end] in milliseconds. The two named tracks get fixed points when the
    /// measured length is within 500 ms of an expected length; for example, "should have been.mp3"
    /// at 171300 ms differs by 60 and gets [0, 169750]. Subtracting a long makes the difference
    /// signed, so a short duration cannot wrap around.
    /// </summary>
    internal static uint[] Bounds(string filename, uint duration) {
        if (filename.EndsWith("moonsliders.mp3", StringComparison.OrdinalIgnoreCase) &&
            Math.Abs(duration - 153024L) < 500) return new uint[] { 1400, 150850 };
        if (filename.EndsWith("should have been.mp3", StringComparison.OrdinalIgnoreCase) &&
            Math.Abs(duration - 171240L) < 500) return new uint[] { 0, 169750 };
        // Any other track loops from 0 to its last millisecond. A zero duration gives [0, 0].
        return new uint[] { 0, duration > 0 ? duration - 1 : 0 };
    }
    /// <summary>
    /// Returns the loop start so the caller can seek there before unpausing.
    /// </summary>
    internal static uint Configure(FMOD.Sound sound, string filename) {
        Check(sound.getLength(out uint duration, FMOD.TIMEUNIT.MS));
        uint[] bounds = Bounds(filename, duration);
        Check(sound.setLoopPoints(bounds[0], FMOD.TIMEUNIT.MS, bounds[1], FMOD.TIMEUNIT.MS));
        return bounds[0];
    }
    static void Check(FMOD.RESULT result) {
        if (result != FMOD.RESULT.OK) throw new InvalidOperationException("FMOD loop: " + result);
    }
}
