// Stand-in for FMOD (the game's audio library): sounds from MP3 memory (length read with NLayer), channels that
// advance with game time, and plain Studio event instances.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using NLayer;

namespace FMOD {
    public enum RESULT { OK, ERR_FORMAT, ERR_INVALID_HANDLE, ERR_INVALID_PARAM, ERR_INVALID_POSITION }

    [Flags]
    public enum MODE : uint { LOOP_OFF = 0x1, LOOP_NORMAL = 0x2, _2D = 0x8, OPENMEMORY = 0x800 }

    public enum TIMEUNIT { MS = 1 }

    [StructLayout(LayoutKind.Sequential)]
    public struct CREATESOUNDEXINFO {
        public int cbsize;
        public uint length;
    }

    public class ChannelGroup { }

    public class System {
        readonly List<Channel> channels = new();

        /// <summary>
        /// Only MP3 data opened from memory is accepted here, while FMOD also opens files and reads
        /// other formats such as WAV and Ogg.
        /// </summary>
        public RESULT createSound(byte[] data, MODE mode, ref CREATESOUNDEXINFO exinfo, out Sound sound) {
            sound = null;
            if ((mode & MODE.OPENMEMORY) == 0 || data == null) return RESULT.ERR_INVALID_PARAM;
            int size = exinfo.length == 0 ? data.Length : (int)Math.Min(exinfo.length, (uint)data.Length);
            try {
                using MpegFile mp3 = new(new MemoryStream(data, 0, size, false));
                if (mp3.Length <= 0 || mp3.Channels <= 0 || mp3.SampleRate <= 0) return RESULT.ERR_FORMAT;
                sound = new Sound(this, (uint)(mp3.Length / sizeof(float) / mp3.Channels * 1000 / mp3.SampleRate), mode);
                return RESULT.OK;
            } catch (Exception) {
                return RESULT.ERR_FORMAT;
            }
        }

        /// <summary>
        /// The channel group is ignored here, whereas FMOD adds the channel to that group.
        /// </summary>
        public RESULT playSound(Sound sound, ChannelGroup channelgroup, bool paused, out Channel channel) {
            channel = null;
            if (sound == null || sound.Released) return RESULT.ERR_INVALID_HANDLE;
            channels.Add(channel = new Channel(sound, paused));
            return RESULT.OK;
        }

        // Called once a frame (Audio.Update) with the frame's time.
        internal void Update(float seconds) {
            foreach (Channel channel in channels) channel.Advance(seconds * 1000.0);
            channels.RemoveAll(c => c.Stopped);
        }

        internal void StopChannels(Sound sound) {
            foreach (Channel channel in channels)
                if (channel.Sound == sound) channel.stop();
        }
    }

    public class Sound {
        readonly System owner;
        internal readonly uint Length;
        internal readonly MODE Mode;
        internal uint LoopStart, LoopEnd;
        internal bool Released;

        internal Sound(System owner, uint length, MODE mode) {
            this.owner = owner;
            Length = length;
            Mode = mode;
            LoopEnd = length;
        }

        public RESULT getLength(out uint length, TIMEUNIT lengthtype) {
            length = Length;
            return Released ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }

        public RESULT setLoopPoints(uint loopstart, TIMEUNIT loopstarttype, uint loopend, TIMEUNIT loopendtype) {
            if (Released) return RESULT.ERR_INVALID_HANDLE;
            if (loopstart >= loopend || loopend > Length) return RESULT.ERR_INVALID_PARAM;
            LoopStart = loopstart;
            LoopEnd = loopend;
            return RESULT.OK;
        }

        public RESULT release() {
            Released = true;
            owner.StopChannels(this);
            return RESULT.OK;
        }
    }

    // A playing sound; once stopped (or played to the end without looping) its calls answer ERR_INVALID_HANDLE.
    public class Channel {
        internal readonly Sound Sound;
        internal bool Stopped;
        double position;
        bool paused;

        internal Channel(Sound sound, bool paused) {
            Sound = sound;
            this.paused = paused;
        }

        internal void Advance(double ms) {
            if (Stopped || paused) return;
            position += ms;
            if ((Sound.Mode & MODE.LOOP_NORMAL) != 0) {
                if (position >= Sound.LoopEnd) position = Sound.LoopStart + (position - Sound.LoopEnd) % (Sound.LoopEnd - Sound.LoopStart);
            } else if (position >= Sound.Length) {
                stop();
            }
        }

        RESULT Result => Stopped ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;

        public RESULT setPosition(uint position, TIMEUNIT postype) {
            if (!Stopped && position >= Sound.Length) return RESULT.ERR_INVALID_POSITION;
            if (!Stopped) this.position = position;
            return Result;
        }

        public RESULT getPosition(out uint position, TIMEUNIT postype) {
            position = (uint)this.position;
            return Result;
        }

        /// <summary>
        /// The volume is dropped and the channel makes no sound, while FMOD changes the channel's
        /// loudness.
        /// </summary>
        public RESULT setVolume(float volume) => Result;

        public RESULT setPaused(bool paused) {
            if (!Stopped) this.paused = paused;
            return Result;
        }

        public RESULT stop() {
            Stopped = true;
            return RESULT.OK;
        }
    }
}

namespace FMOD.Studio {
    public enum PLAYBACK_STATE { PLAYING, STOPPED }

    public enum STOP_MODE { ALLOWFADEOUT, IMMEDIATE }

    public class System {
        readonly FMOD.System lowLevel = new();

        public RESULT getLowLevelSystem(out FMOD.System system) {
            system = lowLevel;
            return RESULT.OK;
        }
    }

    // A named game event: volume and a playback state; it makes no sound.
    public class EventInstance {
        public readonly string Path;
        float volume = 1f;
        PLAYBACK_STATE state = PLAYBACK_STATE.STOPPED;

        public EventInstance(string path) { Path = path; }

        public RESULT start() {
            state = PLAYBACK_STATE.PLAYING;
            return RESULT.OK;
        }

        /// <summary>
        /// The mode is ignored and the state turns STOPPED at once, while FMOD with ALLOWFADEOUT
        /// lets the fade play out first.
        /// </summary>
        public RESULT stop(STOP_MODE mode) {
            state = PLAYBACK_STATE.STOPPED;
            return RESULT.OK;
        }

        public RESULT getPlaybackState(out PLAYBACK_STATE state) {
            state = this.state;
            return RESULT.OK;
        }

        public RESULT setVolume(float volume) {
            this.volume = volume;
            return RESULT.OK;
        }

        public RESULT getVolume(out float volume) {
            volume = this.volume;
            return RESULT.OK;
        }

        /// <summary>
        /// The parameter is ignored here, while FMOD stores the value and the event responds to it.
        /// </summary>
        public RESULT setParameterValue(string name, float value) => RESULT.OK;
    }
}
