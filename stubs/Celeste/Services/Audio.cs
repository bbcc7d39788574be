// Stand-in for Celeste's audio front end: events are plain FMOD.Studio instances; low-level channels advance each frame.
using System.Collections.Generic;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

public static class Audio {
    public static bool AudioInitialized { get; set; } = true;
    public static FMOD.Studio.System System { get; } = new();
    public static float MusicVolume { get; set; } = 1f;
    public static bool PauseMusic { get; set; }
    public static string CurrentMusic { get; private set; }
    public static string CurrentAmbience { get; private set; }
    static readonly HashSet<string> mutedBuses = new();
    static EventInstance music, ambience;

    // Called each frame by Celeste.Celeste.
    public static void Update() {
        System.getLowLevelSystem(out FMOD.System lowLevel);
        lowLevel.Update(Engine.RawDeltaTime);
    }

    /// <summary>
    /// The position argument is ignored here, unlike Celeste, which gives an instance created with
    /// a position that 3D location.
    /// </summary>
    public static EventInstance CreateInstance(string path, Vector2? position = null) =>
        string.IsNullOrEmpty(path) ? null : new EventInstance(path);

    public static EventInstance Play(string path, Vector2 position) {
        EventInstance instance = CreateInstance(path, position);
        instance?.start();
        return instance;
    }

    public static EventInstance Loop(string path, string param = null, float value = 0) {
        EventInstance instance = CreateInstance(path);
        if (param != null) instance?.setParameterValue(param, value);
        instance?.start();
        return instance;
    }

    public static void SetParameter(EventInstance instance, string param, float value) => instance?.setParameterValue(param, value);

    public static void Stop(EventInstance instance, bool allowFadeOut = true) =>
        instance?.stop(allowFadeOut ? STOP_MODE.ALLOWFADEOUT : STOP_MODE.IMMEDIATE);

    /// <summary>
    /// Empty in this stub, whereas Celeste moves the instance's 3D position.
    /// </summary>
    public static void Position(EventInstance instance, Vector2 position) { }

    public static bool SetMusic(string path, bool startPlaying = true, bool allowFadeOut = true) {
        if (path == CurrentMusic) return false;
        Stop(music, allowFadeOut);
        CurrentMusic = path;
        music = CreateInstance(path);
        if (startPlaying) music?.start();
        return true;
    }

    public static bool SetAmbience(string path) {
        if (path == CurrentAmbience) return false;
        Stop(ambience);
        CurrentAmbience = path;
        ambience = Loop(path);
        return true;
    }

    /// <summary>
    /// Muting only records the path in a set here, while Celeste mutes or unmutes the FMOD bus
    /// itself.
    /// </summary>
    public static bool BusMuted(string path, bool? mute = null) {
        if (mute == true) mutedBuses.Add(path);
        else if (mute == false) mutedBuses.Remove(path);
        return mutedBuses.Contains(path);
    }
}

public class SoundSource : Component {
    EventInstance instance;

    public SoundSource Play(string path) {
        Stop();
        instance = Audio.CreateInstance(path, Entity?.Position);
        instance?.start();
        return this;
    }

    public SoundSource Stop(bool allowFadeout = true) {
        Audio.Stop(instance, allowFadeout);
        instance = null;
        return this;
    }

    public override void Removed(Entity entity) {
        Stop();
        base.Removed(entity);
    }

    public override void EntityRemoved(Scene scene) {
        Stop();
        base.EntityRemoved(scene);
    }
}
