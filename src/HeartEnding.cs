/*
 * Runs the ending around a heart pickup in three flows: a gateway that fades to white and
 * teleports the player into the ending room, an entrance that fades in from black, and a timed
 * credits roll that completes the area. Every flow locks the player first and saves their
 * collision, gravity, animation and state-machine lock flags, and Cleanup restores them whether
 * the cutscene completes, is skipped, aborts or loses its scene. Teleports and area completion are
 * queued on the level's end-of-frame callback, with the coroutine paused until they run.
 * HeartEndingRooms prepares the two ending rooms on load, and EndingWind loops wind ambience while
 * the player stays in the sanctum room.
 */
using System;
using System.Collections;
using System.Linq;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

/// <summary>
/// Full-screen HUD cutscene entity whose flow depends on Kind, with progress held in private flags
/// shared by the coroutine, the deferred callbacks and Cleanup.
/// </summary>
public sealed class HeartEndingCutscene : CutsceneEntity
{
    /// <summary>
    /// Gateway fades to white, transfers rooms, then plays the dialogue; Entrance plays only the
    /// dialogue, fading in from black; Credits plays the roll and then completes the area.
    /// </summary>
    internal enum Kind { Gateway, Entrance, Credits }
    /// <summary>
    /// Each card holds an optional title at index 0 (an empty string skips it), a heading at index
    /// 1, and zero or more lines after that, which Render lays out in that order.
    /// </summary>
    internal static readonly string[][] CreditCards =
    {
        new[] { "THE LAST CELESTE MOUNTAIN", "MAP BY", "Kestrel Vane" },
        new[] { "", "CODE BY", "Kestrel Vane" },
        new[] { "", "ART BY", "Kestrel Vane" },
        new[] { "", "MUSIC BY", "Frums", "DJ Noriken", "Rengoku Teien" },
        new[] { "", "TESTERS", "\u6668\u5149\u5C0F\u96E8", "Tessa_Moor", "rook-lane", "quillfen" },
        new[] { "", "THANK YOU FOR PLAYING" },
        new[] { "", "TO BE CONTINUED..." }
    };
    /// <summary>
    /// Holds one more entry than there are cards: card i shows from CreditStarts[i] until
    /// CreditStarts[i + 1], and the last entry is the roll's total length in seconds. For example,
    /// the music card shows from 21 s to 30 s.
    /// </summary>
    internal static readonly float[] CreditStarts = { 0f, 7f, 14f, 21f, 30f, 39f, 46f, 53f };

    /// <summary>
    /// Set by the constructor and cleared by Cleanup only while it still points at this instance,
    /// so Start and Configure can refuse to begin a second cutscene.
    /// </summary>
    internal static HeartEndingCutscene Current;
    private readonly Level owner;
    private readonly BlackCrystalHeart heart;
    private readonly Kind kind;
    private Coroutine routine;
    private Textbox textbox;
    private BadelineDummy badeline;
    private EventInstance collectSound;
    /// <summary>
    /// The first four hold the player's values as they were before locking, and Cleanup writes them
    /// back. transferPending and skipPending cover a queued end-of-frame action, and finishing
    /// marks that credits completion has started.
    /// </summary>
    private bool collision, gravity, animate, locked, cleaned, aborting, completed, transferPending, skipPending, finishing;
    /// <summary>
    /// black and white are opacities from 0 to 1 of the full-screen overlays drawn in Render;
    /// oldGlitch is put back when the cutscene ends.
    /// </summary>
    private float black, white, oldGlitch;
    private Vector2 destination, oldCameraOffset;
    private PixelFontSize testerLatinFont, testerChineseFont;
    public Player LockedPlayer { get; private set; }
    internal bool IsCredits => kind == Kind.Credits;
    /// <summary>
    /// A negative age makes CreditPage return -1, so no card is drawn outside the roll.
    /// </summary>
    private float creditsAge = -1f;

    /// <summary>
    /// The player may be null, as it is when Configure creates an Entrance; Run then polls for one.
    /// Entrance and Credits start with black at 1 so the screen is covered from the first frame,
    /// and Credits is not removed on skip so that OnEnd's deferred completion can still run.
    /// </summary>
    internal HeartEndingCutscene(Level level, Player player, BlackCrystalHeart heart, Kind kind)
        : base(false, kind == Kind.Credits)
    {
        owner = level;
        this.heart = heart;
        this.kind = kind;
        Current = this;
        Tag = Tags.Global | Tags.HUD;
        Depth = -10000;
        black = kind == Kind.Entrance || kind == Kind.Credits ? 1f : 0f;
        if (kind == Kind.Credits) RemoveOnSkipped = false;
        oldGlitch = Glitch.Value;
        oldCameraOffset = level.CameraOffset;
        if (player != null) TryLock(player);
    }

    /// <summary>
    /// Refuses when another ending cutscene is current, a cutscene is already playing, the player
    /// is missing or dead, or a Gateway's target room cannot be found. On success it restores the
    /// approach effect, marks the heart as taken and adds the cutscene.
    /// </summary>
    internal static bool Start(Level level, Player player, BlackCrystalHeart heart, Kind kind)
    {
        if (Current != null || level.InCutscene || player == null || player.Dead) return false;
        if (kind == Kind.Gateway && HeartEndingRooms.FindRoom(level, heart.TargetRoom) == null)
        {
            Logger.Log(LogLevel.Error, "LastCelesteMountainHelper", $"Missing ending room '{heart.TargetRoom}'.");
            return false;
        }
        HeartApproach.Current?.Restore();
        heart?.Take();
        level.Add(new HeartEndingCutscene(level, player, heart, kind));
        return true;
    }

    /// <summary>
    /// Locks only from the normal, dash, climb or swim states; in any other case it returns, and
    /// Run tries again on the next frame. The player's flags are saved before LockForStory changes
    /// them.
    /// </summary>
    internal void TryLock(Player player)
    {
        if (cleaned || LockedPlayer != null || player.Scene != owner || player.Dead ||
            player.StateMachine.State != Player.StNormal && player.StateMachine.State != Player.StDash && player.StateMachine.State != Player.StClimb && player.StateMachine.State != Player.StSwim) return;
        LockedPlayer = player;
        collision = player.Collidable;
        gravity = player.DummyGravity;
        animate = player.DummyAutoAnimate;
        locked = player.StateMachine.Locked;
        MidpointCutscene.LockForStory(player);
    }

    /// <summary>
    /// Silences the other music sources and pauses the mountain music through a session flag. For
    /// credits it also records the heart as collected in both the session and the save data before
    /// the roll starts.
    /// </summary>
    public override void OnBegin(Level level)
    {
        HeartApproach.Current?.Restore();
        HeartFinalMusic.Current?.Stop();
        MountainMusic.Current?.Synchronize(level);
        level.Session.SetFlag(MountainMusic.PauseFlag, true);
        Audio.SetMusic(null);
        level.Wipe?.Cancel();
        if (kind == Kind.Credits)
        {
            level.Session.HeartGem = true;
            SaveData.Instance?.RegisterHeartGem(level.Session.Area);
        }
        if (kind == Kind.Credits)
        {
            LoadTesterFonts();
            BeginCollectSound();
            Add(new Coroutine(FinishCollectSound()));
        }
        Add(routine = new Coroutine(Run()));
    }

    /// <summary>
    /// Shifts the hair by the same offset as the body so it travels with the player. For example,
    /// moving from (100, 50) to (110, 45) shifts the hair by (10, -5). Clearing the subpixel
    /// remainders stops leftover fractions from nudging the exact position.
    /// </summary>
    private void Move(Vector2 at)
    {
        Player player = LockedPlayer;
        Vector2 offset = at - player.Position;
        player.Position = at;
        player.ZeroRemainderX();
        player.ZeroRemainderY();
        player.Hair.MoveHairBy(offset);
    }

    /// <summary>
    /// Pins the camera to the room's left edge and places it so the destination sits 104 px below
    /// the top, kept inside the room. The bottom limit is Bottom - 180 for a 180 px tall view, and
    /// Math.Max keeps the clamp range valid in rooms shorter than that. For example, with top 0,
    /// bottom 300 and destination Y 56, the value -48 clamps to 0.
    /// </summary>
    private void CameraToRoom()
    {
        owner.CameraOffset = Vector2.Zero;
        owner.ResetZoom();
        owner.Camera.Position = new Vector2(owner.Bounds.Left, MathHelper.Clamp(destination.Y - 104f, owner.Bounds.Top, Math.Max(owner.Bounds.Top, owner.Bounds.Bottom - 180)));
    }

    private void StopCollectSound()
    {
        Audio.Stop(collectSound, false);
        collectSound = null;
    }

    /// <summary>
    /// Plays only during credits, at the heart's position when there is a heart, at 0.55 volume.
    /// </summary>
    private void BeginCollectSound()
    {
        if (kind != Kind.Credits || !Audio.AudioInitialized) return;
        collectSound = Audio.CreateInstance("event:/game/general/crystalheart_blue_get", heart?.Position);
        if (collectSound != null)
        {
            collectSound.setVolume(0.55f);
            collectSound.start();
        }
    }

    /// <summary>
    /// After 1.2 s it sets the sound's "end" parameter, then waits until playback stops or the
    /// state query fails before releasing the instance.
    /// </summary>
    private IEnumerator FinishCollectSound()
    {
        yield return 1.2f;
        if (collectSound == null) yield break;
        collectSound.setParameterValue("end", 1f);
        while (collectSound != null)
        {
            if (collectSound.getPlaybackState(out PLAYBACK_STATE state) != FMOD.RESULT.OK || state == PLAYBACK_STATE.STOPPED) break;
            yield return null;
        }
        StopCollectSound();
    }

    /// <summary>
    /// Raises the white overlay over 0.85 s of raw delta time, so the current time rate does not
    /// change the length, then holds full white for 0.15 s.
    /// </summary>
    private IEnumerator Shatter()
    {
        for (float t = 0f; t < 1f; t = Math.Min(1f, t + Engine.RawDeltaTime / 0.85f))
        {
            white = Ease.SineInOut(t);
            yield return null;
        }
        white = 1f;
        yield return 0.15f;
    }

    /// <summary>
    /// Waits until a player is locked and any room transition has finished. Credits calls
    /// EndCutscene with false so the entity stays in the scene, which OnEnd's deferred area
    /// completion relies on.
    /// </summary>
    private IEnumerator Run()
    {
        while (LockedPlayer == null)
        {
            Player found = owner.Tracker.GetEntity<Player>();
            if (found != null) TryLock(found);
            yield return null;
        }
        while (owner.Transitioning) yield return null;
        if (kind == Kind.Gateway) yield return Shatter();
        if (kind == Kind.Credits)
        {
            yield return Credits();
            completed = true;
            EndCutscene(owner, false);
            yield break;
        }
        if (kind == Kind.Gateway)
        {
            yield return Transfer();
        }
        yield return Dialogue();
        completed = true;
        EndCutscene(owner);
    }

    /// <summary>
    /// Queues the teleport for the end of the frame and pauses the coroutine until it has run. It
    /// gives up if the cutscene was cleaned up or aborted, the player is dead or the scene changed.
    /// The spawn passed to TeleportTo is relative to the room, and the story lock is applied again
    /// after the teleport. The finally block re-enables the coroutine unless cleanup happened and
    /// clears the pending flag so the wait loop ends.
    /// </summary>
    private IEnumerator Transfer()
    {
        transferPending = true;
        owner.OnEndOfFrame += () =>
        {
            if (cleaned || aborting || LockedPlayer == null || LockedPlayer.Dead || Engine.Scene != owner)
            {
                transferPending = false;
                return;
            }
            routine.Active = false;
            try
            {
                LevelData room = HeartEndingRooms.FindRoom(owner, heart.TargetRoom);
                if (room == null) { Abort(); return; }
                Player player = LockedPlayer;
                MidpointCutscene.LockForStory(player);
                player.IntroType = Player.IntroTypes.None;
                owner.TeleportTo(player, room.Name, Player.IntroTypes.None, SoulBossCutscene.FinalSpawn(room) - room.Position);
                MidpointCutscene.LockForStory(player);
                owner.Wipe?.Cancel();
                destination = SoulBossCutscene.FinalSpawn(room);
                CameraToRoom();
                EndingWind.Ensure(owner);
            }
            finally
            {
                if (!cleaned) routine.Active = true;
                transferPending = false;
            }
        };
        while (transferPending) yield return null;
    }

    /// <summary>
    /// Places the player 12 px left of the room and walks them to the spawn over 1.5 s. The overlay
    /// fades during the first 80 % of the walk, since t * 1.25 reaches 1 at t = 0.8; a gateway
    /// arrival fades white, any other fades black. A Badeline dummy then appears up and to the
    /// right, facing left, until the textbox closes, floats into the player and vanishes. Setting
    /// the respawn point and the IntroSeen flag stops Configure from starting the entrance again.
    /// </summary>
    private IEnumerator Dialogue()
    {
        bool whiteArrival = kind == Kind.Gateway;
        black = whiteArrival ? 0f : 1f;
        destination = SoulBossCutscene.FinalSpawn(owner.Session.LevelData);
        CameraToRoom();
        EndingWind.Ensure(owner);
        Player player = LockedPlayer;
        Vector2 entrance = new Vector2(owner.Bounds.Left - 12, destination.Y);
        Move(entrance);
        player.Facing = Facings.Right;
        player.Sprite.Play("idle");
        yield return 0.4f;
        player.Sprite.Play("walk");
        for (float t = 0f; t < 1f; t = Math.Min(1f, t + Engine.DeltaTime / 1.5f))
        {
            Move(Vector2.Lerp(entrance, destination, t));
            float fade = 1f - Ease.SineInOut(Math.Min(1f, t * 1.25f));
            if (whiteArrival) white = fade; else black = fade;
            yield return null;
        }
        Move(destination);
        black = white = 0f;
        player.Sprite.Play("idle");
        badeline = new BadelineDummy(player.Position + new Vector2(24f, -22f));
        badeline.Sprite.Scale.X = -1f;
        badeline.Hair.Facing = Facings.Left;
        owner.Add(badeline);
        badeline.Appear(owner, false);
        yield return 0.45f;
        textbox = new Textbox("LCM_HEART_FINALE");
        owner.Add(textbox);
        while (textbox.Opened) yield return null;
        textbox = null;
        yield return badeline.FloatTo(player.Position + new Vector2(0f, -8f), 1, false, false, false);
        badeline.Vanish();
        badeline = null;
        yield return 0.2f;
        owner.Session.RespawnPoint = destination;
        owner.Session.SetFlag(HeartEndingRooms.IntroSeen, true);
    }

    /// <summary>
    /// The two closing headings are drawn larger, at 0.65 instead of 0.45.
    /// </summary>
    internal static float CreditHeadingScale(string heading)
    {
        return StringComparer.Ordinal.Equals(heading, "THANK YOU FOR PLAYING") ||
            StringComparer.Ordinal.Equals(heading, "TO BE CONTINUED...") ? 0.65f : 0.45f;
    }

    /// <summary>
    /// Matches without regard to case through ToUpperInvariant; any other label is drawn white.
    /// </summary>
    internal static Color CreditColor(string label)
    {
        switch (label.ToUpperInvariant())
        {
            case "THE LAST CELESTE MOUNTAIN": return new Color(0x9a, 0xbf, 0xf5);
            case "MAP BY": return new Color(0xe5, 0xc0, 0x75);
            case "CODE BY": return new Color(0x7a, 0xda, 0xd1);
            case "ART BY": return new Color(0xda, 0xa4, 0xec);
            case "MUSIC BY": return new Color(0xef, 0xa4, 0xa6);
            case "TESTERS": return new Color(0x99, 0xc3, 0xdd);
            case "THANK YOU FOR PLAYING": return new Color(0xb2, 0xd3, 0x9c);
            case "TO BE CONTINUED...": return new Color(0xad, 0xb4, 0xe4);
            default: return Color.White;
        }
    }

    /// <summary>
    /// Returns the card whose start is at or before age and whose successor's start is after it;
    /// for example, age 25 gives 3. Negative ages and ages of 53 or more return -1.
    /// </summary>
    internal static int CreditPage(float age)
    {
        for (int i = 0; i < CreditCards.Length; i++)
            if (age >= CreditStarts[i] && age < CreditStarts[i + 1]) return i;
        return -1;
    }

    /// <summary>
    /// Tester names are drawn with the English and Simplified Chinese dialog fonts, loaded once
    /// when the credits begin.
    /// </summary>
    private void LoadTesterFonts()
    {
        Language english = Dialog.Languages["english"], schinese = Dialog.Languages["schinese"];
        testerLatinFont = Fonts.Load(english.FontFace).Get(english.FontFaceSize);
        testerChineseFont = Fonts.Load(schinese.FontFace).Get(schinese.FontFaceSize);
    }

    /// <summary>
    /// Advances the age by scaled delta time until the final start entry is reached, then sets it
    /// back to -1 to hide the cards.
    /// </summary>
    private IEnumerator Credits()
    {
        black = 1f;
        creditsAge = 0f;
        while (creditsAge < CreditStarts[CreditCards.Length]) { yield return null; creditsAge += Engine.DeltaTime; }
        creditsAge = -1f;
    }

    /// <summary>
    /// Aborts when the locked player dies, except once credits completion has begun. The player's
    /// sprite and hair are advanced here by hand so they keep animating while the player is held.
    /// </summary>
    public override void Update()
    {
        if (!finishing && LockedPlayer?.Dead == true) { Abort(); return; }
        base.Update();
        Player player = LockedPlayer;
        if (player != null && player.Scene == Scene && !player.Dead)
        {
            player.Sprite.Update();
            player.Hair.Facing = player.Facing;
            player.Hair.Update();
            player.Hair.AfterUpdate();
        }
    }

    /// <summary>
    /// Both overlays cover the 1920x1080 HUD space, white drawn over black. Card alpha fades in
    /// over 0.6 s from the start and out over the final 0.6 s; for example, at 6.7 s card 0 gets 1
    /// × 0.3 / 0.6 = 0.5. Text reveal finishes after 0.8 s.
    /// </summary>
    public override void Render()
    {
        if (black > 0f) Draw.Rect(0f, 0f, 1920f, 1080f, Color.Black * black);
        if (white > 0f) Draw.Rect(0f, 0f, 1920f, 1080f, Color.White * white);
        int page = CreditPage(creditsAge);
        if (page < 0) return;
        float start = CreditStarts[page], end = CreditStarts[page + 1];
        float alpha = MathHelper.Clamp((creditsAge - start) / 0.6f, 0f, 1f) * MathHelper.Clamp((end - creditsAge) / 0.6f, 0f, 1f);
        string[] card = CreditCards[page];
        float reveal = Math.Min(1f, (creditsAge - start) / 0.8f);
        if (card[0].Length > 0)
            SoulBossTitle.DrawAt(card[0], alpha, reveal, new Vector2(960f, 230f), 0.4f, false, CreditColor(card[0]));
        // Cards holding only a title and a heading center the heading lower, at 460, because they
        // have no lines below it.
        bool tester = card[1] == "TESTERS"; bool twoLine = card.Length == 2;
        SoulBossTitle.DrawAt(card[1], alpha, reveal, new Vector2(960f, twoLine ? 460f : 360f),
            CreditHeadingScale(card[1]), true, CreditColor(card[1]));
        for (int i = 2; i < card.Length; i++)
        {
            if (tester)
            {
                // Any character above 127 selects the Chinese font, and a missing font skips the
                // name.
                bool cjk = false;
                string name = card[i];
                for (int j = 0; j < name.Length; j++)
                    if (name[j] > 127) { cjk = true; break; }
                PixelFontSize font = cjk ? testerChineseFont : testerLatinFont;
                font?.Draw(card[i], new Vector2(960f, 530f + (i - 2) * 100f), new Vector2(0.5f, 0.5f), Vector2.One * 0.82f, Color.White * alpha);
            }
            else SoulBossTitle.DrawAt(card[i], alpha, reveal, new Vector2(960f, 510f + (i - 2) * 110f), page == 3 ? 0.68f : 1.05f, false);
        }
    }

    /// <summary>
    /// An abort only cleans up. Credits runs once: it keeps the screen black and queues area
    /// completion for the end of the frame. A completed flow cleans up. A skip queues an
    /// end-of-frame step that teleports a gateway not yet in the sanctum, puts the player at the
    /// spawn, sets the respawn point and flag, and always cleans up in finally.
    /// </summary>
    public override void OnEnd(Level level)
    {
        if (aborting)
        {
            Cleanup(level);
            return;
        }
        if (kind == Kind.Credits)
        {
            if (finishing) return;
            finishing = true;
            black = 1f;
            if (routine != null) routine.Active = false;
            StopCollectSound();
            Glitch.Value = oldGlitch;
            level.OnEndOfFrame += () =>
            {
                if (aborting || Engine.Scene != level) return;
                EndingWind.Current?.Stop();
                level.CompleteArea(false, true, false);
            };
            return;
        }
        if (completed) { Cleanup(level); return; }

        skipPending = true;
        if (routine != null) routine.Active = false;
        level.OnEndOfFrame += () =>
        {
            try
            {
                Player player = LockedPlayer;
                if (aborting || player == null || player.Dead || player.Scene != level || Engine.Scene != level) return;
                if (kind == Kind.Gateway && !HeartEndingRooms.IsSanctum(HeartStageRooms.RoomName(level)))
                {
                    LevelData room = HeartEndingRooms.FindRoom(level, heart.TargetRoom);
                    if (room == null) return;
                    MidpointCutscene.LockForStory(player);
                    player.IntroType = Player.IntroTypes.None;
                    level.TeleportTo(player, room.Name, Player.IntroTypes.None, SoulBossCutscene.FinalSpawn(room) - room.Position);
                    level.Wipe?.Cancel();
                }
                destination = SoulBossCutscene.FinalSpawn(level.Session.LevelData);
                Move(destination);
                CameraToRoom();
                level.Session.RespawnPoint = destination;
                level.Session.SetFlag(HeartEndingRooms.IntroSeen, true);
                EndingWind.Ensure(level);
            }
            finally { skipPending = false; Cleanup(level); }
        };
    }

    /// <summary>
    /// Runs at most once through the cleaned flag. The player's state is reset only while they are
    /// alive and in this level. An abort also makes the heart collectable again and restores the
    /// camera offset from before the cutscene.
    /// </summary>
    private void Cleanup(Level level)
    {
        if (cleaned) return;
        cleaned = true;
        if (routine != null) routine.Active = false;
        StopCollectSound();
        textbox?.Close(); textbox = null;
        if (badeline?.Scene != null) badeline.RemoveSelf(); badeline = null;
        Glitch.Value = oldGlitch;
        HeartApproach.Current?.Restore();
        Player player = LockedPlayer;
        if (player != null && player.Scene == level && !player.Dead)
        {
            player.StateMachine.Locked = false;
            player.StateMachine.State = Player.StNormal;
            player.StateMachine.Locked = locked;
            player.Collidable = collision;
            player.DummyGravity = gravity;
            player.DummyAutoAnimate = animate;
            player.Speed = Vector2.Zero;
            player.Sprite?.Play("idle");
        }
        if (aborting)
        {
            heart?.ResetTaken();
            level.CameraOffset = oldCameraOffset;
        }
        else level.CameraOffset = Vector2.Zero;
        LockedPlayer = null;
        if (Current == this) Current = null;
    }

    /// <summary>
    /// When running, EndCutscene reaches OnEnd, whose aborting path calls Cleanup; otherwise
    /// Cleanup is called directly.
    /// </summary>
    internal void Abort()
    {
        aborting = true;
        if (Running) EndCutscene(owner);
        else Cleanup(owner);
        if (Scene != null) RemoveSelf();
    }

    /// <summary>
    /// Cleanup is left to the queued skip step, or held back while credits completion keeps the
    /// player locked.
    /// </summary>
    public override void Removed(Scene scene)
    {
        if (!skipPending && !finishing) Cleanup(owner);
        base.Removed(scene);
    }

    /// <summary>
    /// Losing the scene is treated as an abort, so the heart is reset and the old camera offset
    /// returns.
    /// </summary>
    public override void SceneEnd(Scene scene)
    {
        aborting = true;
        Cleanup(owner);
        base.SceneEnd(scene);
    }
}

/// <summary>
/// Prepares the gateway room and the sanctum room, and finds rooms by name.
/// </summary>
internal static class HeartEndingRooms
{
    internal const string Room = "heart", IntroSeen = "lcm_ending_conversation_seen";
    internal const float FinalHeartY = 56f;

    internal static bool IsSanctum(string name) => name == Room;

    /// <summary>
    /// Compares against the captured name when there is one, otherwise the room name, and returns
    /// the first match or null.
    /// </summary>
    internal static LevelData FindRoom(Level level, string name)
    {
        return level.Session.MapData.Levels.FirstOrDefault(r => (HeartStageRooms.CapturedName(r) ?? r.Name) == name);
    }

    /// <summary>
    /// Picks the camera target trigger furthest to the right, or null if the room has none.
    /// </summary>
    internal static EntityData LastCameraTarget(LevelData room)
    {
        return room.Triggers.Where(t => t.Name == "cameraTargetTrigger").OrderByDescending(t => t.Position.X).FirstOrDefault();
    }

    /// <summary>
    /// Uses the trigger's first node when it has any, otherwise its center.
    /// </summary>
    internal static Vector2 GatewayPosition(EntityData camera)
    {
        return camera.Nodes is { Length: > 0 } ? camera.Nodes[0] : camera.Position + new Vector2(camera.Width / 2f, camera.Height / 2f);
    }

    internal static Rectangle CameraRegion(LevelData room, EntityData camera) =>
        new((int)(room.Position.X + camera.Position.X), (int)(room.Position.Y + camera.Position.Y), camera.Width, camera.Height);

    /// <summary>
    /// Looks in live entities, entities waiting to be added and the room's entity data, so an
    /// already placed heart is not added twice.
    /// </summary>
    private static bool HasHeart(Level level, bool final)
        => level.Entities.OfType<BlackCrystalHeart>().Concat(level.Entities.ToAdd.OfType<BlackCrystalHeart>()).Any(h => h.FinalHeart == final) ||
            level.Session.LevelData.Entities.Any(e => e.Name == "LastCelesteMountain/BlackCrystalHeart" && e.Bool("finalHeart", false) == final);

    /// <summary>
    /// In fin_8 it adds a gateway heart at the last camera target and an approach region over that
    /// trigger. In the sanctum it stops the other music, starts the wind, and adds the final heart
    /// at the room's horizontal center 56 px down along with the backdrop, light and mask. It
    /// starts the entrance cutscene while IntroSeen is unset and no ending cutscene is current.
    /// </summary>
    internal static void Configure(Level level)
    {
        string roomName = HeartStageRooms.RoomName(level);
        LevelData room = level.Session.LevelData;
        if (roomName == "fin_8")
        {
            EntityData target = LastCameraTarget(room);
            if (target is null) return;
            if (!HasHeart(level, false))
                level.Add(new BlackCrystalHeart(new EntityData { Position = GatewayPosition(target), Values = new() }, room.Position));
            if (!level.Entities.OfType<HeartApproach>().Any() && !level.Entities.ToAdd.OfType<HeartApproach>().Any())
                level.Add(new HeartApproach(CameraRegion(room, target)));
            return;
        }
        if (!IsSanctum(roomName)) return;

        HeartFinalMusic.Current?.Stop();
        SoulBossMusic.Current?.Stop();
        EndingWind.Ensure(level);
        if (!HasHeart(level, true))
            level.Add(new BlackCrystalHeart(new EntityData
            {
                Position = new Vector2(room.Bounds.Width / 2f, FinalHeartY),
                Values = new() { ["finalHeart"] = true }
            }, room.Position));
        if (!level.Entities.OfType<HeartSanctumLight>().Any() && !level.Entities.ToAdd.OfType<HeartSanctumLight>().Any())
        {
            level.Add(new HeartSanctumBackdrop());
            level.Add(new HeartSanctumLight(room));
            level.Add(new HeartSanctumMask());
        }
        if (!level.Session.GetFlag(IntroSeen) && HeartEndingCutscene.Current == null)
            level.Add(new HeartEndingCutscene(level, null, null, HeartEndingCutscene.Kind.Entrance));
    }
}

/// <summary>
/// Loops strong wind only while the level is in the sanctum room and not completed.
/// </summary>
internal sealed class EndingWind : Entity
{
    internal static EndingWind Current;
    private EventInstance voice;
    internal EndingWind()
    {
        Current = this;
        // Updates during transitions and pauses, so it can mute while paused and notice leaving
        // the room.
        Tag = Tags.Global | Tags.TransitionUpdate | Tags.PauseUpdate;
        Visible = false;
    }
    internal static void Ensure(Level level) { if (Current == null) level.Add(new EndingWind()); }
    public override void Update()
    {
        Level level = (Level)Scene;
        if (!HeartEndingRooms.IsSanctum(HeartStageRooms.RoomName(level)) || level.Completed)
        {
            Stop();
            RemoveSelf();
            return;
        }
        if (voice == null && Audio.AudioInitialized)
        {
            voice = Audio.Loop("event:/env/amb/04_main", "strong_wind", 1f);
            Audio.SetParameter(voice, "wind_direction", 1f);
        }
        // Muted while the game is paused, otherwise held at 0.4.
        voice?.setVolume(level.Paused ? 0f : 0.4f);
    }
    internal void Stop()
    {
        Audio.Stop(voice, false);
        voice = null;
        // Clears Current only if it still points here, so Ensure can add a new instance later.
        if (Current == this) Current = null;
    }
    public override void Removed(Scene scene) { Stop(); base.Removed(scene); }
    public override void SceneEnd(Scene scene) { Stop(); base.SceneEnd(scene); }
}
