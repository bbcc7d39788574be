/*
 * Runs the final heart room: a one-time entrance cutscene, a slowdown of game time near the heart,
 * a looping music track played straight through FMOD, and a glowing backdrop. HeartFinalCutscene
 * locks the player, walks them in from the left edge, shows one dialogue with a Badeline dummy,
 * then stores a seen flag and respawn point and calls HeartFinalMusic.Ensure. While the player is
 * inside its region, HeartApproach scales Engine.TimeRate by distance to the heart and passes a
 * matching gain to HeartFinalMusic.Current. HeartFinalMusic loads an mp3 and hands it to
 * HeartMusicPlayback, which crossfades two channels to loop it. Each class keeps a static Current,
 * which it clears when removed or when its scene ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

/// <summary>
/// Its tags keep it updating during transitions and pauses, so Restore can still run in those
/// states.
/// </summary>
internal sealed class HeartApproach : Entity {
    internal static HeartApproach Current;
    /// <summary>
    /// ownsRate is true only while this entity has changed TimeRate; previousRate is the rate
    /// captured on entry and written back by Restore.
    /// </summary>
    readonly Rectangle region; bool ownsRate; float entryDistance;
    float previousRate = 1f; float current = 1f;
    internal HeartApproach(Rectangle region) { this.region = region; Current = this; Tag = Tags.TransitionUpdate | Tags.PauseUpdate; Visible = false; }
    /// <summary>
    /// Maps distance to a rate between 0.18 and 1, with a ramp at least 46 units long; for entry 64
    /// and distance 41, (41-18)/46 = 0.5, SineInOut gives 0.5, and the rate is 0.59.
    /// </summary>
    internal static float RateAt(float distance, float entry) => MathHelper.Lerp(0.18f, 1f,
        Ease.SineInOut(MathHelper.Clamp((distance - 18f) / Math.Max(46f, entry - 18f), 0f, 1f)));
    public override void Update() {
        var level = (Level)Scene; var p = level.Tracker.GetEntity<Player>();
        var heart = level.Entities.OfType<BlackCrystalHeart>().FirstOrDefault(h => !h.FinalHeart && !h.Taken);
        // Any of these conditions undoes the slowdown; the overlap test uses the player's hitbox
        // with its size rounded up.
        if (p == null || p.Dead || heart == null || level.InCutscene || level.Transitioning ||
            !region.Intersects(new Rectangle((int)p.Left, (int)p.Top, (int)Math.Ceiling(p.Width), (int)Math.Ceiling(p.Height)))) { Restore(); return; }
        // A pause returns without restoring, so the slowed rate stays in place until play resumes.
        if (level.Paused) return;
        float d = Vector2.Distance(p.Center, heart.Position);
        // On the first frame in the region, the current rate is saved and the entry distance is
        // set to at least 64.
        if (!ownsRate) { ownsRate = true; previousRate = GetRate(); entryDistance = Math.Max(64f, d); current = 1f; }
        // The raw delta moves the factor toward its target at 2 per real second, unaffected by the
        // slowdown it causes.
        current = Calc.Approach(current, RateAt(d, entryDistance), Engine.RawDeltaTime * 2f);
        SetRate(previousRate * current);
        // Maps the factor from 0.18–1 onto a music gain of 0.08–1; a factor of 0.59 gives
        // (0.41/0.82) = 0.5, which becomes a gain of 0.54.
        HeartFinalMusic.Current?.SetApproachGain(MathHelper.Lerp(0.08f, 1f, MathHelper.Clamp((current - 0.18f) / 0.82f, 0f, 1f)));
    }
    static float GetRate() => Engine.TimeRate;
    static void SetRate(float rate) => Engine.TimeRate = rate;
    internal void Restore() { if (ownsRate) SetRate(previousRate); ownsRate = false; current = 1f; HeartFinalMusic.Current?.SetApproachGain(1f); }
    public override void Removed(Scene scene) { Restore(); if (Current == this) Current = null; base.Removed(scene); }
    public override void SceneEnd(Scene scene) { Restore(); if (Current == this) Current = null; base.SceneEnd(scene); }
}

/// <summary>
/// Plays only in room fin_1 until SeenFlag is set, and draws a black fade over the HUD while the
/// player walks in.
/// </summary>
public sealed class HeartFinalCutscene : CutsceneEntity {
    internal const string SeenFlag = "lcm_heart_intro_seen";
    internal static HeartFinalCutscene Current;
    /// <summary>
    /// These fields hold the player's collision, dummy gravity, auto-animate and state-machine lock
    /// so that Cleanup can put them back.
    /// </summary>
    readonly Level owner; Vector2 destination; bool collision, gravity, autoAnimate, locked, cleaned, aborting;
    Textbox textbox; BadelineDummy badeline;
    internal static bool ShouldBegin(string room, bool seen) => room == "fin_1" && !seen;
    public Player LockedPlayer { get; private set; }
    float black = 1f;
    internal HeartFinalCutscene(Level level) : base(false, false) { owner = level; Current=this; Tag=Tags.HUD; Depth=10000; }
    internal void TryLock(Player p) {
        // A player is locked only once, and only when they are alive, in the owning level, in the
        // normal state, and Cleanup has not run yet.
        if (cleaned || LockedPlayer != null || p.Scene != owner || p.Dead || p.StateMachine.State != Player.StNormal) return;
        LockedPlayer=p; collision=p.Collidable; gravity=p.DummyGravity; autoAnimate=p.DummyAutoAnimate; locked=p.StateMachine.Locked;
        destination=SoulBossCutscene.FinalSpawn(owner.Session.LevelData); MidpointCutscene.LockForStory(p);
    }
    public override void OnBegin(Level level) { level.Wipe?.Cancel(); Add(new Coroutine(Run(), true)); }
    void Move(Vector2 at) {
        var p=LockedPlayer; var delta=at-p.Position; p.Position=at; p.ZeroRemainderX(); p.ZeroRemainderY(); p.Hair.MoveHairBy(delta);
    }
    System.Collections.IEnumerator Run() {
        // Polls each frame until a player can be locked, then waits for any room transition to
        // finish.
        while (LockedPlayer==null) { var p=owner.Tracker.GetEntity<Player>(); if (p!=null) TryLock(p); yield return null; }
        while (owner.Transitioning) yield return null;
        var player=LockedPlayer;
        // The camera is pinned to the left edge, 104 units above the destination and clamped to
        // the room; Math.Max keeps the clamp range valid in rooms shorter than 180.
        owner.Camera.Position=new Vector2(owner.Bounds.Left,
            MathHelper.Clamp(destination.Y-104f,owner.Bounds.Top,Math.Max(owner.Bounds.Top,owner.Bounds.Bottom-180)));
        var entrance=new Vector2(owner.Bounds.Left-12,destination.Y);
        Move(entrance); player.Facing=Facings.Right; player.Sprite.Play("idle",false,false);
        yield return .6f; player.Sprite.Play("walk",false,false);
        // The walk lasts 1.6 seconds; since the black fade uses t*1.35, it clears at t of about
        // 0.74, before the walk ends.
        for (float t=0;t<1;t=Math.Min(1,t+Engine.DeltaTime/1.6f)) { Move(Vector2.Lerp(entrance,destination,t)); black=1-Ease.SineInOut(Math.Min(1,t*1.35f)); yield return null; }
        Move(destination); black=0f; player.Sprite.Play("idle",false,false);
        // Badeline appears 24 units right of the player and 22 units up, flipped to face left
        // toward the player.
        badeline=new BadelineDummy(player.Position+new Vector2(24,-22)); badeline.Sprite.Scale.X=-1; badeline.Hair.Facing=Facings.Left;
        owner.Add(badeline); badeline.Appear(owner,false); yield return .45f;
        textbox=new Textbox("LCM_HEART_ENTRANCE"); owner.Add(textbox); while (textbox.Opened) yield return null; textbox=null;
        badeline.Vanish(); badeline=null; yield return .3f; EndCutscene(owner,true);
    }
    /// <summary>
    /// A death ends the cutscene through Abort. Otherwise this method advances the locked player's
    /// sprite and hair, with the hair's facing copied from the player.
    /// </summary>
    public override void Update() { if (LockedPlayer?.Dead == true) { Abort(); return; } base.Update();
        if (LockedPlayer != null) { LockedPlayer.Sprite.Update(); LockedPlayer.Hair.Facing=LockedPlayer.Facing; LockedPlayer.Hair.Update(); LockedPlayer.Hair.AfterUpdate(); }
    }
    public override void Render() { if (black>0) Draw.Rect(0,0,1920,1080,Color.Black*black); }
    public override void OnEnd(Level level) {
        // Only a normal end places the player, sets the respawn point and flag, and starts the
        // music; an abort skips all of these.
        if(!aborting && LockedPlayer!=null && !LockedPlayer.Dead){Move(destination);level.Session.RespawnPoint=destination;level.Session.SetFlag(SeenFlag,true);}
        Cleanup(level);if(!aborting && level.Session.GetFlag(SeenFlag))HeartFinalMusic.Ensure(level);
    }
    void Cleanup(Level level) {
        // The cleaned flag makes Cleanup run only once, however many of OnEnd, Abort, Removed and
        // SceneEnd call it.
        if(cleaned)return;cleaned=true;textbox?.Close();textbox=null;if(badeline?.Scene!=null)badeline.RemoveSelf();badeline=null;
        // Locked is cleared so the state can be set to normal, then the saved lock value is put
        // back.
        var p=LockedPlayer;if(p!=null&&p.Scene==level&&!p.Dead){p.StateMachine.Locked=false;p.StateMachine.State=Player.StNormal;p.StateMachine.Locked=locked;p.Collidable=collision;p.DummyGravity=gravity;p.DummyAutoAnimate=autoAnimate;p.Speed=Vector2.Zero;p.Sprite?.Play("idle",false,false);}
        LockedPlayer=null;if(Current==this)Current=null;
    }
    internal void Abort() { aborting=true; if (Running) EndCutscene(owner,true); else Cleanup(owner); if(Scene!=null)RemoveSelf(); }
    public override void Removed(Scene scene) { Cleanup(owner); base.Removed(scene); }
    public override void SceneEnd(Scene scene) { aborting=true; Cleanup(owner); base.SceneEnd(scene); }
}

/// <summary>
/// Plays one sound between its loop points. It starts a second channel overlap milliseconds before
/// the end and crossfades into it with equal power.
/// </summary>
internal sealed class HeartMusicPlayback : IDisposable {
    readonly FMOD.System core; readonly FMOD.Sound sound; readonly uint start, end, overlap;
    readonly float correlation; FMOD.Channel main, incoming;
    /// <summary>
    /// Returns start, end, overlap and the first play position in milliseconds. Within 500 ms of
    /// 157936, fixed values are used. Otherwise, for example, a 120000 ms track gives end 119750,
    /// overlap min(2100, 29937) = 2100, and start 0.
    /// </summary>
    internal static uint[] Bounds(uint duration) {
        if (Math.Abs((long)duration - 157936) < 500) return new[]{7923u,150860u,1045u,900u};
        var safeEnd=duration>500 ? duration-250 : Math.Max(1,duration/2);
        var overlap=(uint)Math.Min(2100,Math.Max(1,safeEnd/4)); return new[]{0u,safeEnd,overlap,0u};
    }
    internal HeartMusicPlayback(FMOD.System core,FMOD.Sound sound) {
        this.core=core; this.sound=sound; Check(sound.getLength(out var duration,FMOD.TIMEUNIT.MS));
        var b=Bounds(duration); start=b[0]; end=b[1]; overlap=b[2]; correlation=Math.Abs((long)duration-157936)<500?.34f:0f; main=Voice(b[3]);
    }
    /// <summary>
    /// Each channel starts paused and silent; Tick sets its volume and its paused state.
    /// </summary>
    FMOD.Channel Voice(uint position) {
        Check(core.playSound(sound,null,true,out var c)); Check(c.setPosition(position,FMOD.TIMEUNIT.MS)); Check(c.setVolume(0)); return c;
    }
    internal void Tick(float gain,bool paused) {
        Check(main.getPosition(out var position,FMOD.TIMEUNIT.MS));
        // The incoming channel starts as far past start as main already is past the crossfade
        // point; with the fixed bounds and main at 149900, it starts at 7923+85 = 8008.
        if(position>=end-overlap && incoming==null) incoming=Voice(start+Math.Min(overlap,position-(end-overlap)));
        if(incoming!=null) {
            float fraction=Clamp((float)((long)position-(end-overlap))/overlap);
            float a=(float)Math.Cos(fraction*Math.PI/2),b=(float)Math.Sin(fraction*Math.PI/2);
            // Divides by the expected summed amplitude for the given correlation; at the midpoint
            // with 0.34, sqrt(1 + 0.34) = 1.158, so each channel gets 0.611 of the gain.
            float amplitudeSum=(float)Math.Sqrt(a*a+b*b+2*correlation*a*b);
            Check(main.setVolume(gain*a/amplitudeSum)); Check(incoming.setVolume(gain*b/amplitudeSum)); Check(incoming.setPaused(paused));
            // When the fade completes, the old main channel stops and the incoming channel becomes
            // main at full gain.
            if(fraction>=1){main.stop();main=incoming;incoming=null;Check(main.setVolume(gain));}
        } else Check(main.setVolume(gain));
        Check(main.setPaused(paused));
    }
    static float Clamp(float value) => Math.Max(0,Math.Min(1,value));
    static void Check(FMOD.RESULT result) { if(result!=FMOD.RESULT.OK) throw new InvalidOperationException("Final music: "+result); }
    public void Dispose() { main?.stop(); incoming?.stop(); main=null; incoming=null; }
}

public sealed class HeartFinalMusic : Entity {
    internal static HeartFinalMusic Current;
    /// <summary>
    /// The sound and playback are static, so audio outlives any single entity; audioLevel records
    /// which level loaded them.
    /// </summary>
    static FMOD.Sound sound; static HeartMusicPlayback playback; static Level audioLevel; static float retryDelay;
    float fade; bool stopped; float approachGain=1f;
    internal HeartFinalMusic() { Current=this; Tag=Tags.Global|Tags.TransitionUpdate|Tags.PauseUpdate; Visible=false; }
    internal static void Ensure(Level level) {
        // ToAdd is searched as well, so calling this twice in one frame does not add a second
        // entity.
        Current=level.Entities.OfType<HeartFinalMusic>().Concat(level.Entities.ToAdd.OfType<HeartFinalMusic>()).FirstOrDefault();
        if (Current==null) level.Add(new HeartFinalMusic());
    }
    /// <summary>
    /// Removes the music outside the final indoor room or once the level is completed, and also
    /// while the entrance or ending cutscene owns the room.
    /// </summary>
    internal static void Reconcile(Level level) {
        if (!HeartStageRooms.IsIndoor(level) || !HeartStageRooms.IsFinal(HeartStageRooms.RoomName(level)) || level.Completed) {
            ReleaseAudio(); Current?.RemoveSelf(); Current=null; return;
        }
        if (HeartEndingCutscene.Current!=null || HeartFinalCutscene.ShouldBegin(HeartStageRooms.RoomName(level),
            level.Session.GetFlag(HeartFinalCutscene.SeenFlag))) {
            ReleaseAudio(); Current=level.Entities.OfType<HeartFinalMusic>().FirstOrDefault(); Current?.RemoveSelf(); return;
        }
        Ensure(level);
    }
    internal void SetApproachGain(float gain) { approachGain=Math.Max(0f,Math.Min(1f,gain)); }
    public override void Update() {
        base.Update(); var level=(Level)Scene; if (stopped) return; Current=this;
        if (!HeartStageRooms.IsFinal(HeartStageRooms.RoomName(level))) { Stop(); RemoveSelf(); return; }
        if (audioLevel!=null && audioLevel!=level) ReleaseAudio();
        // After a failure, loading is retried only once 2 seconds of real time have passed.
        retryDelay=Math.Max(0,retryDelay-Engine.RawDeltaTime);
        if (playback==null && retryDelay<=0 && Audio.AudioInitialized) {
            try {
                ModAsset asset=null;
                foreach (var name in new[]{"fin.mp3","final.mp3"})
                    if(Everest.Content.TryGet("LastCelesteMountain:/music/"+name,out asset,false)||Everest.Content.TryGet("music/"+name,out asset,false))break;
                if (asset==null) throw new InvalidOperationException("Missing music/fin.mp3 (or final.mp3)");
                // With OPENMEMORY, FMOD reads the raw bytes, and the exinfo must carry its own
                // size and the data length.
                var data=asset.Data; var info=new FMOD.CREATESOUNDEXINFO{cbsize=Marshal.SizeOf<FMOD.CREATESOUNDEXINFO>(),length=(uint)data.Length};
                Check(Audio.System.getLowLevelSystem(out var core));
                Check(core.createSound(data,FMOD.MODE.OPENMEMORY|FMOD.MODE._2D|FMOD.MODE.LOOP_OFF,ref info,out sound));
                // Audio.SetMusic(null...) silences the game's own music track while this one
                // plays.
                playback=new HeartMusicPlayback(core,sound); audioLevel=level; Audio.SetMusic(null,true,true);
            } catch(Exception e){ ReleaseAudio(); retryDelay=2; Logger.Log(LogLevel.Error,"LastCelesteMountainHelper","Final music could not be loaded: "+e); }
        }
        if (playback==null) return;
        // Music pauses during cutscenes, after completion, on a global music pause, or when the
        // master bus is muted; the 2.5 s fade-in advances only while unpaused.
        bool pause=level.InCutscene||level.Completed||Audio.PauseMusic||Audio.BusMuted("bus:/",null);
        if (!pause) fade=Math.Min(1,fade+Engine.DeltaTime/2.5f);
        // The final volume is MusicVolume × 0.45 × fade × approach gain; at full fade with a gain
        // of 0.54, that gives 0.243 × MusicVolume.
        try { playback.Tick(Audio.MusicVolume*.45f*fade*approachGain,pause); }
        catch(Exception e){ ReleaseAudio(); retryDelay=2; Logger.Log(LogLevel.Error,"LastCelesteMountainHelper","Final music playback will restart: "+e.Message); }
    }
    static void Check(FMOD.RESULT result) { if(result!=FMOD.RESULT.OK)throw new InvalidOperationException("FMOD: "+result); }
    /// <summary>
    /// This resets retryDelay to 0, so the callers that catch errors set the 2-second delay after
    /// calling it.
    /// </summary>
    static void ReleaseAudio() { playback?.Dispose(); playback=null; sound?.release(); sound=null; audioLevel=null; retryDelay=0; }
    internal static void Shutdown() { ReleaseAudio(); Current=null; }
    internal void Stop() { stopped=true; ReleaseAudio(); if(Current==this)Current=null; }
    public override void Removed(Scene scene) { if(Current==this)Current=null;base.Removed(scene); }
    /// <summary>
    /// Releases audio only if that scene owns it, so a new level's playback is left alone.
    /// </summary>
    public override void SceneEnd(Scene scene) { if(audioLevel==scene)ReleaseAudio(); if(Current==this)Current=null;base.SceneEnd(scene); }
}

/// <summary>
/// Behind the level, fills the 320×180 view with black and a white glow around
/// HeartSanctumLight.Anchor, sampled in 2×2 cells.
/// </summary>
internal sealed class HeartSanctumBackdrop : Entity {
    internal HeartSanctumBackdrop() { Depth=100001; }
    public override void Render() {
        var level=(Level)Scene; var o=level.Camera.Position; var anchor=HeartSanctumLight.Anchor(level);
        Draw.Rect(o.X,o.Y,320,180,Color.Black);
        for (int y=0;y<180;y+=2) for (int x=0;x<320;x+=2) {
            float d=Vector2.DistanceSquared(o+new Vector2(x+1,y+1),anchor);
            // Two Gaussian falloffs, one wide and one tight; at distance 20 (d = 400) the value is
            // 0.329 + 0.247 = 0.576, and cells below 0.002 are skipped.
            float value=.34f*(float)Math.Exp(-d/12000f)+.75f*(float)Math.Exp(-d/360f);
            if(value>.002f)Draw.Rect(o.X+x,o.Y+y,2,2,Color.White*Math.Min(1,value));
        }
    }
}
