/*
 * Runs a scripted midpoint sequence as a global HUD entity: an optional launch through a booster,
 * a walk across a bridge that collapses, and a plunge into a dark room where the player wakes and
 * merges with Badeline. TryStart admits one instance at a time through the static Current. OnBegin
 * then snapshots session flags, ambience, time rate, camera offset and player state, locks the
 * player as a dummy and starts the coroutine. Stages run in order, and a room transfer done at end
 * of frame follows each one. Cleanup, reached from OnEnd, Abort, Removed or SceneEnd, restores the
 * snapshot once; wind, darkness and ambience come back only when aborting.
 */
using System;
using System.Collections;
using System.Linq;
using FMOD.Studio;
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

public sealed class MidpointCutscene : CutsceneEntity
{
    /// <summary>
    /// Where the sequence starts: Launch plays all three parts and Bridge skips the launch. Fall
    /// plays only the fall, in whichever room is current, since no transfer comes before it.
    /// </summary>
    public enum Stage { Launch, Bridge, Fall }

    /// <summary>
    /// Set in the constructor and cleared by Cleanup or Abort; while it is non-null, TryStart
    /// refuses to start another cutscene.
    /// </summary>
    public static MidpointCutscene Current;
    /// <summary>
    /// Seconds the screen stays fully black after the launch fade, before the transfer to the
    /// bridge room.
    /// </summary>
    internal const float LaunchBlackHold = 3f;
    internal const Player.IntroTypes TransferIntro = Player.IntroTypes.Transition;

    /// <summary>
    /// Wraps the global Engine.TimeRate; Launch and Cleanup write back the value saved in OnBegin,
    /// undoing any change made during the launch.
    /// </summary>
    static float VanillaTimeRate { get => Engine.TimeRate; set => Engine.TimeRate = value; }
    readonly Stage initialStage;
    readonly string bridgeRoom, fallRoom;
    readonly MidpointBooster booster;
    Coroutine routine;
    BadelineDummy badeline;
    Textbox textbox;
    EventInstance rumble;
    /// <summary>
    /// Snapshot taken in OnBegin and written back by Cleanup. cleaned makes Cleanup run once,
    /// aborting selects the fuller restore, transferring is the wait handshake with the
    /// end-of-frame teleport, and completed tells OnEnd whether the coroutine finished.
    /// </summary>
    bool previousPause, previousWind, previousDarkness, previousCollision, previousGravity, previousLocked, previousAutoAnimate, cleaned, aborting, transferring, completed;
    string previousAmbience;
    /// <summary>
    /// black is the 0..1 opacity of the full-screen cover, glow is the 0..1 strength of the
    /// player's light once awake, and spotlightRadius is the hole size passed to DrawMask.
    /// </summary>
    float previousLightAlpha, black, glow, spotlightRadius = MidpointDarkness.AwakeningRadius, previousTimeRate;
    Vector2 previousCameraOffset;
    /// <summary>
    /// nativeBoostStarted tells Cleanup to restore time rate, zoom and camera offset;
    /// nativeBoostPlaying limits Update's Badeline lookup to the boost itself.
    /// </summary>
    bool nativeBoostStarted, nativeBoostPlaying;
    /// <summary>
    /// Badelines that existed before the boost, so the one that appears during it can be told
    /// apart.
    /// </summary>
    System.Collections.Generic.HashSet<BadelineDummy> previousBadelines;
    MidpointLightning bolt;

    public Player LockedPlayer { get; private set; }
    /// <summary>
    /// True from the end of the boost until the fade to black completes; while it is set, Update
    /// leaves the player's sprite and hair alone.
    /// </summary>
    public bool NativeFlight { get; private set; }

    public MidpointCutscene(Player player, Stage stage, MidpointBooster booster, string bridgeRoom, string fallRoom) : base(restoreTime: false, quickEnd: false)
    {
        LockedPlayer = player;
        initialStage = stage;
        this.booster = booster;
        this.bridgeRoom = bridgeRoom;
        this.fallRoom = fallRoom;
        Current = this;
        // Global keeps the entity alive across its own TeleportTo calls; HUD makes Render draw in
        // 1920x1080 screen space.
        Tag = Tags.Global | Tags.HUD;
        Depth = 10000;
        // Only the launch starts visible; a Bridge or Fall start begins under full black, which
        // those stages lift themselves.
        black = stage == Stage.Launch ? 0f : 1f;
    }

    public static bool TryStart(Level level, Player player, Stage stage, MidpointBooster booster = null, string bridgeRoom = MidpointRooms.BridgeRoom, string fallRoom = MidpointRooms.FallRoom)
    {
        // Any cutscene already in progress, of this kind or another, blocks a new one.
        if (Current != null || level.InCutscene || player == null || player.Dead) return false;
        // The fall room is always needed, the bridge room only when the bridge stage will play; a
        // missing room logs a warning and nothing starts.
        if (MidpointRooms.Find(level, fallRoom) == null || stage != Stage.Fall && MidpointRooms.Find(level, bridgeRoom) == null)
        {
            Logger.Log(LogLevel.Warn, "LastCelesteMountainHelper", $"Midpoint needs rooms '{bridgeRoom}' and '{fallRoom}'.");
            return false;
        }
        level.Add(new MidpointCutscene(player, stage, booster, bridgeRoom, fallRoom));
        return true;
    }

    public override void OnBegin(Level level)
    {
        var p = LockedPlayer;
        previousPause = level.Session.GetFlag(MountainMusic.PauseFlag); previousWind = level.Session.GetFlag(MidpointRooms.WindFlag); previousDarkness = level.Session.GetFlag(MidpointRooms.DarknessFlag);
        previousAmbience = level.Session.Audio.Ambience.Event;
        previousCollision = p.Collidable; previousGravity = p.DummyGravity; previousLocked = p.StateMachine.Locked; previousAutoAnimate = p.DummyAutoAnimate; previousLightAlpha = p.Light.Alpha;
        previousTimeRate = VanillaTimeRate;
        previousCameraOffset = level.CameraOffset;
        LockForStory(p);
        level.Session.SetFlag(MountainMusic.PauseFlag);
        level.Session.SetFlag(MidpointRooms.WindFlag);
        MountainMusic.Current?.Synchronize(level);
        // Music and ambience stay silent for the whole sequence; only an abort puts the old
        // ambience back.
        Audio.SetMusic(null, true, true);
        Audio.SetAmbience(null);
        // Wind is added only when none is present, so repeated starts do not stack wind entities.
        if (!level.Entities.OfType<MidpointWind>().Any()) level.Add(new MidpointWind());
        Add(routine = new Coroutine(Routine()));
    }

    internal static void LockForStory(Player p)
    {
        // The state machine ignores State writes while locked, so it is unlocked, set to dummy and
        // relocked, which keeps other code from moving the player out of the dummy state.
        p.StateMachine.Locked = false;
        p.StateMachine.State = Player.StDummy;
        p.StateMachine.Locked = true;
        p.Collidable = false;
        p.DummyGravity = false;
        p.DummyAutoAnimate = false;
        p.Speed = Vector2.Zero;
    }

    internal static void TransferPlayer(Level level, Player player, LevelData room)
    {
        player.IntroType = TransferIntro;
        // Landing gives a world position; subtracting the room origin passes it to TeleportTo
        // relative to the room.
        level.TeleportTo(player, room.Name, TransferIntro, MidpointRooms.Landing(room) - room.Position);
    }

    IEnumerator Routine()
    {
        // A session that has already seen the sequence goes straight to the fall room's landing
        // and still counts as completed.
        if (Level.Session.GetFlag(MidpointRooms.SeenFlag))
        {
            yield return Transfer(fallRoom);
            PlaceAtLanding();
            completed = true;
            EndCutscene(Level);
            yield break;
        }
        // Stages chain by falling through the blocks: Launch runs every block, Bridge skips the
        // first, and Fall runs only the last.
        if (initialStage == Stage.Launch)
        {
            yield return Launch();
            yield return Transfer(bridgeRoom);
        }
        if (initialStage != Stage.Fall)
        {
            yield return Bridge();
            yield return Transfer(fallRoom);
        }
        yield return Fall();
        completed = true;
        EndCutscene(Level);
    }

    void Move(Vector2 position)
    {
        var p = LockedPlayer;
        // Hair is shifted by the same delta so it does not stretch across the jump; zeroing the
        // remainders keeps leftover subpixel movement from nudging the set position.
        var delta = position - p.Position;
        p.Position = position;
        p.ZeroRemainderX();
        p.ZeroRemainderY();
        p.Hair.MoveHairBy(delta);
    }

    void CameraAtPlayer()
    {
        // Places the player 160 pixels from the left and 104 from the top of the 320x180 view,
        // clamped to the room. Math.Max keeps the clamp range valid for rooms smaller than the
        // view: a room 320 wide gives Left..Left and pins the camera.
        var p = LockedPlayer.Position - new Vector2(160f, 104f);
        Level.Camera.Position = new Vector2(MathHelper.Clamp(p.X, Level.Bounds.Left, Math.Max(Level.Bounds.Left, Level.Bounds.Right - 320)), MathHelper.Clamp(p.Y, Level.Bounds.Top, Math.Max(Level.Bounds.Top, Level.Bounds.Bottom - 180)));
    }

    void AppearBadeline(Vector2 position)
    {
        badeline = new BadelineDummy(position);
        badeline.Sprite.Scale.X = -1f;
        badeline.Hair.Facing = Facings.Left;
        Level.Add(badeline);
        badeline.Appear(Level);
    }

    void RemoveBadeline()
    {
        if (badeline != null)
        {
            if (badeline.Scene != null) badeline.RemoveSelf();
            badeline = null;
        }
    }

    IEnumerator Talk(string key)
    {
        textbox = new Textbox(key);
        Level.Add(textbox);
        while (textbox.Opened) yield return null;
        textbox = null;
    }

    IEnumerator Launch()
    {
        var p = LockedPlayer;
        nativeBoostStarted = nativeBoostPlaying = true;
        previousBadelines = new System.Collections.Generic.HashSet<BadelineDummy>(Level.Entities.OfType<BadelineDummy>());
        // Unlocked so the booster can drive the player's state during the boost; it is relocked
        // right after.
        p.StateMachine.Locked = false;
        yield return booster.NativeBoost(p);
        nativeBoostPlaying = false; p.StateMachine.Locked = true;
        NativeFlight = true;
        // Hold on the conclusive last pose before black, so the power-up
        // reads as an end rather than a transition.
        yield return 1.2f;
        // Fades to black over 0.65 seconds. t is clamped, so the loop ends on the frame t reaches
        // 1, and black is then set to 1 because the last drawn value was below it.
        for (float t = 0f; t < 1f; t = Math.Min(1f, t + Engine.DeltaTime / 0.65f))
        {
            black = Ease.SineInOut(t);
            yield return null;
        }
        black = 1f;
        NativeFlight = false;
        p.StateMachine.Locked = false;
        p.StateMachine.State = Player.StDummy;
        p.StateMachine.Locked = true;
        p.Speed = Vector2.Zero;
        RemoveBadeline();
        Level.CameraOffset = previousCameraOffset;
        VanillaTimeRate = previousTimeRate;
        // Let the celebration land over black before the new room appears.
        yield return LaunchBlackHold;
    }

    IEnumerator Transfer(string destination)
    {
        transferring = true;
        RemoveBadeline();
        if (textbox != null) { textbox.Close(); textbox = null; }
        // The teleport is deferred to the end of the frame, and the coroutine spins on
        // transferring until the callback clears it.
        Level.OnEndOfFrame += () =>
        {
            // The cutscene may have been cancelled before the frame ended;
            // never revive the coroutine or transfer after cleanup restored state.
            if (aborting || cleaned || Scene != Level) { transferring = false; return; }
            // The coroutine is paused while the player moves. The finally block resumes it and
            // clears transferring even if the room lookup or the teleport throws, so the wait loop
            // below still ends.
            routine.Active = false;
            try
            {
                var room = MidpointRooms.Find(Level, destination);
                // Locked before the teleport and again after it, so the player stays a dummy on
                // both sides of any state change TeleportTo makes.
                LockForStory(LockedPlayer);
                TransferPlayer(Level, LockedPlayer, room);
                LockForStory(LockedPlayer);
                // Cancelling the wipe and snapping the camera shows the new room at once.
                Level.Wipe?.Cancel(); CameraAtPlayer();
                MountainMusic.Current?.Synchronize(Level);
            }
            finally
            {
                routine.Active = true;
                transferring = false;
            }
        };
        while (transferring) yield return null;
    }

    IEnumerator Bridge()
    {
        var p = LockedPlayer;
        black = 1f; glow = 0f;
        var bridge = Level.Entities.OfType<MidpointBridge>().FirstOrDefault();
        // Without a placed bridge, one is built 32 pixels in from the left edge at the player's
        // height, spanning the room width minus 96 but at least 32.
        if (bridge == null) { bridge = new MidpointBridge(new Vector2(Level.Bounds.Left + 32, p.Y), Math.Max(32, Level.Bounds.Width - 96)); Level.Add(bridge); }
        float floor = bridge.Y;
        Move(new Vector2(Level.Bounds.Left - 12f, floor)); p.Facing = Facings.Right; p.Sprite.Play("walk", false, false); CameraAtPlayer();
        float t = 0f;
        // Walks from 12 pixels left of the room to 12 past the bridge start over 1.7 seconds;
        // black reaches 0 halfway, at t = 0.5.
        while (t < 1f) { Move(new Vector2(MathHelper.Lerp(Level.Bounds.Left - 12, bridge.X + 12, t), floor)); black = 1f - Math.Min(1f, t * 2f); yield return null; t = Math.Min(1f, t + Engine.DeltaTime / 1.7f); }
        black = 0f; p.Sprite.Play("idle", false, false); AppearBadeline(p.Position + new Vector2(24, -24)); yield return 0.5f; yield return Talk("LCM_MID_BRIDGE");
        p.Sprite.Play("walk", false, false); float from = p.X;
        // Second walk, to the bridge centre over 1.8 seconds, with Badeline held 24 pixels right
        // of and 24 above the player.
        t = 0f; while (t < 1f) { Move(new Vector2(MathHelper.Lerp(from, bridge.CenterX, t), floor)); badeline.Position = p.Position + new Vector2(24, -24); yield return null; t = Math.Min(1f, t + Engine.DeltaTime / 1.8f); }
        p.Sprite.Play("idle", false, false); yield return 0.55f;
        Strike(p.Position); Audio.Play("event:/new_content/game/10_farewell/lightning_strike", p.Position); Celeste.Freeze(.08f); Level.Shake(.5f);
        // Prologue bridge gag: rumble builds before the timber slips.
        rumble = Audio.Loop("event:/game/00_prologue/bridge_rumble_loop");
        rumble.setVolume(.65f);
        p.Sprite.Play("shaking", false, false);
        t = 0;
        // Shakes about every 0.12 seconds for 2.8 seconds while the rumble loops.
        while (t < 2.8f)
        {
            if (Level.OnInterval(.12f)) Level.Shake(.16f);
            yield return null;
            t += Engine.DeltaTime;
        }
        bridge.Collapse(); p.Sprite.Play("bigFall", false, false); RemoveBadeline(); float speed = 20; t = 0;
        // Falls under 420 per second squared, starting at 20, so after 1.1 seconds the speed is
        // about 20 + 462 = 482. black reaches 1 at 0.7 seconds and hides the rest of the drop.
        while (t < 1.1f) { speed += 420 * Engine.DeltaTime; Move(p.Position + new Vector2(0, speed * Engine.DeltaTime)); black = Math.Min(1, t / .7f); yield return null; t += Engine.DeltaTime; }
        // An abort during the bridge stops the rumble in Cleanup instead.
        Audio.Stop(rumble); rumble = null; black = 1f;
    }

    IEnumerator Fall()
    {
        // The player starts above the landing, 16 pixels below the room top, in full black with
        // the light off.
        var p = LockedPlayer; black = 1f; glow = 0; p.Light.Alpha = 0f; var landing = MidpointRooms.Landing(Level.Session.LevelData); Move(new Vector2(landing.X, Level.Bounds.Top + 16)); p.Sprite.Play("bigFall", false, false); CameraAtPlayer();
        yield return 0.3f;
        // Weighted plunge: heavy acceleration, clamped to a top speed.
        float speed = 260f;
        // If the player already starts at or below the landing, the plunge is skipped.
        while (p.Y < landing.Y)
        {
            // From 260, accelerating at 320 per second squared reaches the 520 cap after 0.8125
            // seconds; Y is clamped to landing.Y so the final step lands exactly and ends the
            // loop.
            speed = Math.Min(520f, speed + 320f * Engine.DeltaTime);
            Move(new Vector2(landing.X, Math.Min(landing.Y, p.Y + speed * Engine.DeltaTime)));
            CameraAtPlayer();
            yield return null;
        }
        // The landing becomes the respawn point, so a death after this returns here.
        Level.Session.RespawnPoint = landing;
        // The fall-block impact sound punctuates the landing before
        // she curls up on the floor.
        Audio.Play("event:/game/general/fallblock_impact", landing);
        Level.Shake(.25f);
        p.Sprite.Play("asleep", false, false); yield return 1.6f;
        p.Sprite.Play("wakeUp", false, false);
        float t = 0;
        while (t < 1f)
        {
            // Light fades in on a sine ease over 2.7 seconds, up to the alpha saved in OnBegin;
            // once glow is above 0, Render swaps the black rectangle for the spotlight mask.
            glow = Ease.SineInOut(t); p.Light.Alpha = previousLightAlpha * glow;
            yield return null; t = Math.Min(1f, t + Engine.DeltaTime / 2.7f);
        }
        p.Sprite.Play("idle", false, false); yield return 0.6f;
        AppearBadeline(p.Position + new Vector2(28, -22)); yield return 0.6f;
        yield return Talk("LCM_MID_DEPTHS");
        yield return badeline.FloatTo(p.Position + new Vector2(0, -8), 1, false);
        Audio.Play("event:/char/badeline/maddy_join", p.Position);
        Level.Displacement.AddBurst(p.Center, 0.6f, 4, 48, 0.6f, null, null);
        // The field is cleared right after Vanish so a later RemoveBadeline or Cleanup does not
        // remove her mid-vanish.
        badeline.Vanish(); badeline = null;
        Level.Session.SetFlag(MidpointRooms.WaveFlag, true);
        Level.Add(new TeleportBurst(p.Center, Vector2.UnitY, true));
        p.RefillDash(); p.RefillStamina(); yield return 0.5f;
        yield return Talk("LCM_MID_POWER");
        // Widens the spotlight from the awakening radius to the playing radius over 1.7 seconds.
        for (t = 0f; t < 1f; t = Math.Min(1f, t + Engine.DeltaTime / 1.7f)) { spotlightRadius = MathHelper.Lerp(MidpointDarkness.AwakeningRadius, MidpointDarkness.PlayingRadius, Ease.SineInOut(t)); yield return null; }
        // After the darkness flag and entity are in place, one more frame passes before the
        // routine ends the cutscene.
        spotlightRadius = MidpointDarkness.PlayingRadius; Level.Session.SetFlag(MidpointRooms.DarknessFlag); MidpointDarkness.Ensure(Level); yield return null;
    }

    void PlaceAtLanding()
    {
        Move(MidpointRooms.Landing(Level.Session.LevelData)); Level.Session.RespawnPoint = LockedPlayer.Position; CameraAtPlayer();
    }

    /// <summary>
    /// The bolt starts 24 pixels above the camera's top edge; Render draws it even when there is no
    /// black cover.
    /// </summary>
    void Strike(Vector2 target) => bolt = new MidpointLightning(target, Level.Camera.Y - 24, Calc.Random.Next());

    public override void Update()
    {
        // A dead locked dummy must not be revived into the next run.
        if (LockedPlayer?.Dead == true) { Abort(); return; }
        base.Update();
        bolt?.Update(Engine.DeltaTime);
        if (nativeBoostPlaying && previousBadelines != null)
            badeline = Level.Entities.OfType<BadelineDummy>().FirstOrDefault(b => !previousBadelines.Contains(b));
        if (!NativeFlight) { var p = LockedPlayer; if (p != null && p.Scene == Scene && !p.Dead) { p.Sprite.Update(); p.Hair.Facing = p.Facing; p.Hair.Update(); p.Hair.AfterUpdate(); } }
    }

    // Drawn on the HUD in screen space; room positions are converted
    // from the room camera for every flash and overlay.
    public override void Render()
    {
        Vector2 camera = Level.Camera.Position;
        bolt?.Render(camera);
        // Once black is 0, nothing but the bolt is drawn.
        if (black <= 0f) return;
        if (glow <= 0f || LockedPlayer == null)
        {
            Draw.Rect(0, 0, 1920, 1080, Color.Black * black);
            return;
        }
        // HUD space is six times the 320x180 view, so a player 160,90 from the camera maps to
        // 960,540, the screen centre.
        MidpointDarkness.DrawMask((LockedPlayer.Center - camera) * 6f,
            black, glow, spotlightRadius);
    }

    public override void OnEnd(Level level)
    {
        // An abort only restores state; it grants no power and moves no one.
        if (aborting) { Cleanup(level); return; }
        MidpointRooms.GrantPower(level.Session);
        // Not completed means the cutscene ended early, as by a skip. State is restored first,
        // then at end of frame the player goes to the fall room landing with dash and stamina
        // refilled.
        if (!completed)
        {
            // Captured here because Cleanup sets LockedPlayer to null.
            var p = LockedPlayer;
            Cleanup(level);
            level.OnEndOfFrame += () =>
            {
                if (p.Dead || p.Scene != level) return;
                var room = MidpointRooms.Find(level,fallRoom); if (room == null) return;
                TransferPlayer(level,p,room); level.Wipe?.Cancel(); p.Position=MidpointRooms.Landing(room); p.Speed=Vector2.Zero; p.RefillDash(); p.RefillStamina(); level.Session.RespawnPoint=p.Position; level.Camera.Position=p.CameraTarget; MountainMusic.Current?.Synchronize(level); MidpointDarkness.Ensure(level);
            };
            return;
        }
        // The player is placed before Cleanup, while Move can still reach LockedPlayer.
        PlaceAtLanding(); Cleanup(level); MidpointDarkness.Ensure(level);
    }

    // Death/restart/slot replacement cancels without a SceneEnd guarantee.
    public void Abort()
    {
        aborting = true;
        if (Level != null)
        {
            // A running cutscene ends through EndCutscene, whose OnEnd sees aborting and only
            // cleans up; otherwise Cleanup runs directly.
            if (Running) EndCutscene(Level);
            else Cleanup(Level);
        }
        else if (Current == this) Current = null;
        RemoveSelf();
    }

    void Cleanup(Level level)
    {
        // Reachable from OnEnd, Abort, Removed and SceneEnd, so this flag makes every later call
        // return at once.
        if (cleaned) return; cleaned = true;
        if (routine != null) routine.Active = false;
        Audio.Stop(rumble); rumble = null;
        RemoveBadeline();
        if (textbox != null) { textbox.Close(); textbox = null; }
        NativeFlight = false;
        // Time rate, zoom and camera offset are touched only if the boost ran.
        if (nativeBoostStarted)
        {
            VanillaTimeRate = previousTimeRate;
            level.ResetZoom();
            level.CameraOffset = previousCameraOffset;
        }
        var p = LockedPlayer;
        if (p != null && p.Scene == level && !p.Dead)
        {
            // The player returns to the normal state under its earlier lock, but only while alive
            // and still in this level.
            p.StateMachine.Locked = false;
            p.StateMachine.State = Player.StNormal;
            p.StateMachine.Locked = previousLocked;
            p.Collidable = previousCollision;
            p.DummyGravity = previousGravity;
            p.DummyAutoAnimate = previousAutoAnimate;
            if (p.Light != null) p.Light.Alpha = previousLightAlpha;
            p.Speed = Vector2.Zero;
            p.Sprite?.Play("idle", false, false);
        }
        level.Session.SetFlag(MountainMusic.PauseFlag, previousPause);
        LockedPlayer = null;
        if (Current == this) Current = null;
        // A normal end leaves the wind and darkness flags set for the play that follows; only an
        // abort rolls them and the ambience back.
        if (aborting)
        {
            level.Session.SetFlag(MidpointRooms.WindFlag, previousWind); level.Session.SetFlag(MidpointRooms.DarknessFlag, previousDarkness);
            if (Audio.AudioInitialized) Audio.SetAmbience(previousAmbience);
        }
        // After an aborted boost, the booster entity is removed as well.
        if (aborting && nativeBoostStarted && booster?.Scene == level) booster.RemoveSelf();
    }

    public override void Removed(Scene scene)
    {
        // Removal without an abort cleans up but keeps the wind and darkness flags.
        if (scene is Level level) Cleanup(level);
        base.Removed(scene);
    }

    public override void SceneEnd(Scene scene)
    {
        // A scene ending counts as an abort, so the session flags and ambience are put back.
        aborting = true;
        if (scene is Level level) Cleanup(level);
        base.SceneEnd(scene);
    }
}
