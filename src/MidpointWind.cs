/*
 * Plays a looping strong-wind ambience while the player is outdoors in an active midpoint room or
 * a midpoint cutscene runs in this scene. A single global instance is kept in Current; a new one
 * shuts down the previous one for good, and Stop only releases the sound so it can start again
 * later.
 */
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

internal sealed class MidpointWind : Entity
{
    internal static MidpointWind Current;
    FMOD.Studio.EventInstance wind;
    bool stopped;

    internal MidpointWind()
    {
        // Shutting down the old instance sets its stopped flag so it never restarts.
        Current?.Shutdown();
        Current = this;
        Tag = Tags.Global | Tags.TransitionUpdate | Tags.PauseUpdate;
        Visible = false;
    }

    public override void Update()
    {
        if (stopped) return;
        var level = (Level)Scene;
        // Leaving the active area releases the loop, and it is created again the next time the
        // conditions hold.
        bool active = !HeartStageRooms.IsIndoor(level) && (MidpointRooms.IsActive(level) || MidpointCutscene.Current?.Scene == level);
        if (!active) { Stop(); return; }
        if (wind == null && Audio.AudioInitialized)
        {
            wind = Audio.Loop("event:/env/amb/04_main", "strong_wind", 1f);
            Audio.SetParameter(wind, "wind_direction", 1f);
        }
        // Muted while paused; otherwise half volume, scaled by the boss music's wind mix when that
        // music is in this scene.
        wind?.setVolume(level.Paused ? 0f : 0.5f * (SoulBossMusic.Current?.Scene == level ? SoulBossMusic.Current.WindMix : 1f));
    }

    void Stop()
    {
        Audio.Stop(wind, true);
        wind = null;
    }

    /// <summary>
    /// Unlike Stop, this is final: stopped blocks later updates and Current is cleared.
    /// </summary>
    internal void Shutdown()
    {
        stopped = true;
        Stop();
        if (Current == this) Current = null;
        if (Scene != null) RemoveSelf();
    }

    public override void Removed(Scene scene)
    {
        Stop();
        if (Current == this) Current = null;
        base.Removed(scene);
    }

    public override void SceneEnd(Scene scene)
    {
        Stop();
        if (Current == this) Current = null;
        base.SceneEnd(scene);
    }
}
