/*
 * Streams a looping boss track through FMOD and fades it in and out, keeping the live instance in
 * Current. Ensure sets the started flag and adds an instance unless one is present or queued, and
 * Added stops any previous one. Update loads the sound once audio is ready, then each frame
 * derives the fade from the room and the defeat flag and applies it to the channel. Stop releases
 * everything and runs on removal and scene end.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using FMOD;
using Monocle;
using Celeste;

namespace Celeste.Mod.LastCelesteMountain;

internal sealed class SoulBossMusic : Entity
{
    internal const string StartedFlag = "lcm_soul_boss_music_started";
    internal static SoulBossMusic Current;
    private Sound sound;
    private Channel channel;
    private bool attempted;
    private bool ending;
    private float gain;

    /// <summary>
    /// The complement of gain: 1 while the music is silent, 0 at full volume.
    /// </summary>
    internal float WindMix => 1f - gain;

    internal SoulBossMusic()
    {
        // Global keeps the entity across room changes, and the update tags keep fades running
        // during transitions and pauses.
        Tag = Tags.Global | Tags.TransitionUpdate | Tags.PauseUpdate;
        Visible = false;
    }

    internal static void Ensure(Level level)
    {
        level.Session.SetFlag(StartedFlag);
        if (Current?.Scene == level) return;

        // Checks the pending list as well, so two calls in one frame don't queue two instances.
        if (level.Entities.ToAdd.OfType<SoulBossMusic>().Any()) return;

        level.Add(new SoulBossMusic());
    }

    public override void Added(Scene scene)
    {
        base.Added(scene);
        Current?.Stop();
        Current = this;
    }

    internal void FadeOut() => ending = true;

    /// <summary>
    /// Fades in over 2 s and out over 3 s: from 0 at dt 1/60, gain climbs 1/120 per frame and
    /// reaches 1 after 120 frames.
    /// </summary>
    internal static float AdvanceGain(float value, bool ending, float dt) =>
        Calc.Approach(value, ending ? 0f : 1f, dt / (ending ? 3f : 2f));

    public override void Update()
    {
        var level = (Level)Scene;
        // ending is only ever set here, never cleared, so once the player leaves the boss room or
        // the boss falls this instance fades out for good.
        if (MidpointRooms.Normalize(level.Session.Level) != "boss" || level.Session.GetFlag(SoulBoss.DefeatedFlag))
            ending = true;
        if (!level.Paused) gain = AdvanceGain(gain, ending, Engine.DeltaTime);
        if (ending && gain <= 0f) { Stop(); RemoveSelf(); return; }

        // Loading is tried once per instance; the channel starts paused at the loop's start offset
        // in ms with volume 0, and the block below unpauses it and sets its level.
        if (!attempted && Audio.AudioInitialized)
        {
            attempted = true;
            try
            {
                if (!Everest.Content.TryGet("LastCelesteMountain:/music/moonsliders.mp3", out var asset) &&
                    !Everest.Content.TryGet("music/moonsliders.mp3", out asset, false))
                    throw new InvalidOperationException("Missing music/moonsliders.mp3");

                var data = asset.Data;
                var info = new CREATESOUNDEXINFO { cbsize = Marshal.SizeOf(typeof(CREATESOUNDEXINFO)), length = (uint)data.Length };
                Check(Audio.System.getLowLevelSystem(out var system));
                Check(system.createSound(data, MODE.OPENMEMORY | MODE.LOOP_NORMAL | MODE._2D, ref info, out sound));
                var start = MusicLoop.Configure(sound, "moonsliders.mp3");
                Check(system.playSound(sound, null, true, out channel));
                Check(channel.setPosition(start, TIMEUNIT.MS));
                channel.setVolume(0f);
            }
            catch (Exception ex)
            {
                // On failure the gain is already zero with ending set, so the next Update removes
                // the entity.
                Stop();
                ending = true;
                gain = 0f;
                Logger.Log(LogLevel.Error, "LastCelesteMountainHelper", "Boss music could not be loaded: " + ex);
            }
        }

        if (channel != null)
        {
            // The final level is the game's music volume halved and scaled by gain.
            channel.setVolume(Audio.MusicVolume * .5f * gain);
            channel.setPaused(Audio.PauseMusic || Audio.BusMuted("bus:/"));
        }
    }

    private static void Check(RESULT result)
    {
        if (result != RESULT.OK) throw new InvalidOperationException("FMOD: " + result);
    }

    internal void Stop()
    {
        channel?.stop(); channel = null;
        sound?.release(); sound = null;
        if (Current == this) Current = null;
    }

    public override void Removed(Scene scene) { Stop(); base.Removed(scene); }
    public override void SceneEnd(Scene scene) { Stop(); base.SceneEnd(scene); }
}
