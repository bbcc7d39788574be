/*
 * Runs the story cutscene around the soul boss fight in two modes. The intro walks or snaps the
 * locked player to a standing point, shows a title, and starts the fight from OnEnd. The outro
 * shows a title, fades to black, and teleports to the final room at end of frame. There it walks
 * the player in under a fading overlay, runs a Badeline dialogue and sets the completion flags.
 * OnBegin saves the player's physics and lock state, and the once-only Cleanup restores it whether
 * the cutscene finishes, is skipped, aborted or removed, or its scene ends. The static Current
 * field keeps a second cutscene from starting while one is live.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

public sealed class SoulBossCutscene : CutsceneEntity
{
    /// <summary>
    /// Set in the constructor and cleared by Cleanup or Abort; Start and SoulBossFinalEntry refuse
    /// to begin anything while it is non-null.
    /// </summary>
    public static SoulBossCutscene Current;

    private readonly SoulBoss boss;
    private readonly bool outro;
    /// <summary>
    /// When true the outro skips the title, the fade-out and the teleport, and starts fully black
    /// in the final room.
    /// </summary>
    private readonly bool alreadyFinal;
    private readonly string finalRoom;
    private Coroutine routine;
    private Textbox textbox;
    private BadelineDummy badeline;
    /// <summary>
    /// These four values are captured in OnBegin before the story lock is applied, so Cleanup can
    /// put back what the player had.
    /// </summary>
    private bool oldCollision;
    private bool oldGravity;
    private bool oldAutoAnimate;
    private bool oldLocked;
    /// <summary>
    /// Guard that makes Cleanup idempotent; it also tells the end-of-frame transfer callback not to
    /// touch the player or resume the routine.
    /// </summary>
    private bool cleaned;
    /// <summary>
    /// Set by Abort and SceneEnd; OnEnd then only cleans up, and pending end-of-frame callbacks
    /// return without teleporting.
    /// </summary>
    private bool aborting;
    private bool completed;
    /// <summary>
    /// Cleared by the end-of-frame callback in Transfer on every path, which releases the coroutine
    /// polling it.
    /// </summary>
    private bool transferPending;
    /// <summary>
    /// While true, Removed leaves Cleanup to the deferred skip callback, which still needs
    /// LockedPlayer and the saved state.
    /// </summary>
    private bool skipPending;
    /// <summary>
    /// Opacity, from 0 to 1, of the full-screen black rectangle drawn in Render.
    /// </summary>
    private float black;
    private float titleAlpha;
    private float titleProgress;
    private string title;

    public Player LockedPlayer { get; private set; }

    internal SoulBossCutscene(Player player, SoulBoss boss, bool outro, string finalRoom, bool alreadyFinal)
        : base(false, false)
    {
        LockedPlayer = player;
        this.boss = boss;
        this.outro = outro;
        this.finalRoom = finalRoom;
        this.alreadyFinal = alreadyFinal;
        Current = this;
        // Global keeps the cutscene alive through the TeleportTo room change; HUD makes Render
        // draw in screen space, which is why the overlay is 1920x1080.
        Tag = Tags.Global | Tags.HUD;
        Depth = 10000;
        // Starting at full black hides the final room until the fade-in walk in FinalDialogue
        // lifts it.
        black = alreadyFinal ? 1f : 0f;
    }

    internal static void Start(Level level, Player player, SoulBoss boss, bool outro, string finalRoom, bool alreadyFinal = false)
    {
        // A live cutscene, a missing or dead player, or any other running cutscene silently drops
        // the request.
        if (Current != null || player == null || player.Dead || level.InCutscene)
        {
            return;
        }
        level.Add(new SoulBossCutscene(player, boss, outro, finalRoom, alreadyFinal));
    }

    public override void OnBegin(Level level)
    {
        Player player = LockedPlayer;
        oldCollision = player.Collidable;
        oldGravity = player.DummyGravity;
        oldAutoAnimate = player.DummyAutoAnimate;
        oldLocked = player.StateMachine.Locked;
        MidpointCutscene.LockForStory(player);
        KeepWind(level);
        routine = new Coroutine(Run());
        Add(routine);
    }

    internal static void KeepWind(Level level)
    {
        level.Session.SetFlag(MidpointRooms.WindFlag, true);
        level.Session.SetFlag(MountainMusic.PauseFlag, true);
        Audio.SetMusic(null, true);
        MountainMusic.Current?.Synchronize(level);
        // ToAdd is checked as well, because a wind entity added earlier this frame is not yet in
        // Entities and would otherwise be added twice.
        if (!level.Entities.OfType<MidpointWind>().Any() && !level.Entities.ToAdd.OfType<MidpointWind>().Any())
        {
            level.Add(new MidpointWind());
        }
    }

    private void Move(Vector2 at)
    {
        Player player = LockedPlayer;
        Vector2 delta = at - player.Position;
        player.Position = at;
        // Subpixel remainders are cleared so the next physics step starts from the exact assigned
        // position.
        player.ZeroRemainderX();
        player.ZeroRemainderY();
        // Hair is shifted by the same delta so it follows the jump instead of trailing across the
        // gap.
        player.Hair.MoveHairBy(delta);
        CameraAtPlayer();
    }

    private void CameraAtPlayer()
    {
        // Centres a 320x180 view on the player and clamps it to the room; Math.Max stops the upper
        // bound falling below the lower one in narrow rooms, e.g. Left 0, Right 200 gives a bound
        // of max(0, -120) = 0.
        Vector2 target = LockedPlayer.Position - new Vector2(160f, 104f);
        Level.Camera.Position = new Vector2(
            MathHelper.Clamp(target.X, Level.Bounds.Left, Math.Max(Level.Bounds.Left, Level.Bounds.Right - 320)),
            MathHelper.Clamp(target.Y, Level.Bounds.Top, Math.Max(Level.Bounds.Top, Level.Bounds.Bottom - 180)));
    }

    internal static Vector2 FinalSpawn(LevelData room)
    {
        return room.Spawns.OrderBy(p => p.X).ThenByDescending(p => p.Y).FirstOrDefault();
    }

    private Vector2 IntroEnd()
    {
        if (boss.IntroTarget.HasValue)
        {
            return boss.IntroTarget.Value;
        }

        Player player = LockedPlayer;
        // Without a set target, scans every row of the room's centre column, with 12 px top and 8
        // px bottom margins, for an empty spot resting on solid ground. It keeps the one nearest
        // the player's Y, or the player's own Y if none is found.
        float x = Level.Bounds.Center.X, bestY = player.Y, best = float.MaxValue;
        for (float y = Level.Bounds.Top + 12; y < Level.Bounds.Bottom - 8; y++)
        {
            Vector2 at = new(x, y);
            if (!player.CollideCheck<Solid>(at) && player.CollideCheck<Solid>(at + Vector2.UnitY) && Math.Abs(y - player.Y) < best)
            {
                bestY = y;
                best = Math.Abs(y - player.Y);
            }
        }

        return new Vector2(x, bestY);
    }

    private IEnumerator Walk(Vector2 end, float duration, bool fade = false)
    {
        Player player = LockedPlayer;
        Vector2 start = player.Position;
        player.Facing = end.X >= start.X ? Facings.Right : Facings.Left;
        player.Sprite.Play("walk");
        // t grows by dt/duration and is capped at 1, so the loop ends exactly at 1 and the final
        // Move(end) below lands the player precisely; at 60 fps a 1.45 s walk takes about 87
        // frames.
        for (float t = 0f; t < 1f; t = Math.Min(1f, t + Engine.DeltaTime / duration))
        {
            Move(Vector2.Lerp(start, end, t));
            if (fade)
            {
                // The fade runs 1.4 times faster than the walk, so the screen is fully clear at
                // about t = 0.71.
                black = 1f - Ease.SineInOut(Math.Min(1f, t * 1.4f));
            }

            yield return null;
        }

        Move(end);
        if (fade)
        {
            black = 0f;
        }

        player.Sprite.Play("idle");
    }

    private IEnumerator Title(string text, float duration)
    {
        title = text;
        for (float age = 0f; age < duration; age += Engine.DeltaTime)
        {
            // Progress is not clamped and keeps rising past 1 after 0.55 s; SoulBossTitle.Draw
            // receives the raw value.
            titleProgress = age / .55f;
            // Alpha rises over the first 0.3 s and falls over the last 0.35 s, capped at 1; for a
            // 2.15 s title at age 2.0 it is 0.15 / 0.35 ≈ 0.43.
            titleAlpha = Math.Min(1f, Math.Min(age / .3f, (duration - age) / .35f));
            yield return null;
        }

        title = null;
        titleAlpha = 0f;
    }

    private IEnumerator Run()
    {
        if (!outro)
        {
            Vector2 center = IntroEnd();
            // Once the boss music flag is set, the player is placed directly at the end point
            // instead of walking.
            if (Level.Session.GetFlag(SoulBossMusic.StartedFlag))
            {
                Move(center);
                LockedPlayer.Sprite.Play("idle");
            }
            else
            {
                yield return Walk(center, 1.45f);
            }

            Level.Session.RespawnPoint = center;
            yield return Title("The Soul", 2.15f);
            // completed must be set before EndCutscene so that OnEnd treats the ending as finished
            // rather than skipped.
            completed = true;
            EndCutscene(Level);
            yield break;
        }

        if (!alreadyFinal)
        {
            yield return Title("Boss Defeated", 2.1f);
            for (float t = 0f; t < 1f; t = Math.Min(1f, t + Engine.DeltaTime / .9f))
            {
                black = Ease.SineInOut(t);
                yield return null;
            }

            black = 1f;
            // In a Monocle coroutine, yielding a float waits that many seconds.
            yield return .3f;
            yield return Transfer();
        }

        yield return FinalDialogue();
        completed = true;
        EndCutscene(Level);
    }

    private IEnumerator Transfer()
    {
        transferPending = true;
        // The teleport runs at end of frame, outside the entity update. The routine is paused
        // during it and resumed in finally unless Cleanup has run. A missing final room logs an
        // error and aborts the cutscene.
        Level.OnEndOfFrame += () =>
        {
            if (cleaned || aborting || LockedPlayer == null || LockedPlayer.Dead || Engine.Scene != Level)
            {
                transferPending = false;
                return;
            }

            routine.Active = false;
            try
            {
                LevelData room = MidpointRooms.Find(Level, finalRoom);
                if (room == null)
                {
                    Logger.Log(LogLevel.Error, "LastCelesteMountainHelper", "Soul boss needs final room '" + finalRoom + "'.");
                    Abort();
                    return;
                }

                Player player = LockedPlayer;
                MidpointCutscene.LockForStory(player);
                player.IntroType = Player.IntroTypes.None;
                Level.TeleportTo(player, room.Name, Player.IntroTypes.None, FinalSpawn(room) - room.Position);
                MidpointCutscene.LockForStory(player);
                // Any wipe still active after the teleport is cancelled, leaving the cutscene's
                // own black overlay to hide the room change.
                Level.Wipe?.Cancel();
                CameraAtPlayer();
                KeepWind(Level);
            }
            finally
            {
                if (!cleaned) routine.Active = true;
                transferPending = false;
            }
        };
        while (transferPending)
        {
            yield return null;
        }
    }

    private IEnumerator FinalDialogue()
    {
        black = 1f;
        Player player = LockedPlayer;
        // The player is placed 12 px left of the room's left edge at the spawn's height and walks
        // in to the spawn while the fade lifts.
        Vector2 end = FinalSpawn(Level.Session.LevelData);
        Move(new Vector2(Level.Bounds.Left - 12, end.Y));
        player.Facing = Facings.Right;
        yield return Walk(end, 1.6f, true);

        // Badeline appears 24 px right and 22 px above the player and is flipped to face left,
        // towards the player.
        badeline = new BadelineDummy(player.Position + new Vector2(24f, -22f));
        badeline.Sprite.Scale.X = -1f;
        badeline.Hair.Facing = Facings.Left;
        Level.Add(badeline);
        badeline.Appear(Level, false);
        yield return .45f;
        textbox = new Textbox("LCM_SOUL_FINAL");
        Level.Add(textbox);
        while (textbox.Opened)
        {
            yield return null;
        }

        textbox = null;
        badeline.Vanish();
        badeline = null;
        yield return .3f;

        Level.Session.RespawnPoint = player.Position;
        // lcm_soul_final_seen makes SoulBossRooms and SoulBossFinalEntry stop starting this outro
        // again.
        Level.Session.SetFlag("lcm_soul_final_seen");
        Level.Session.SetFlag(SoulBoss.DefeatedFlag);
    }

    public override void Update()
    {
        // A dead player aborts before base.Update, so the coroutine never advances with a dead
        // player.
        if (LockedPlayer?.Dead == true)
        {
            Abort();
            return;
        }

        base.Update();
        Player player = LockedPlayer;
        if (player != null && player.Scene == Scene && !player.Dead)
        {
            player.Sprite.Update();
            // The player's sprite and hair are stepped here each frame, with the hair facing kept
            // in line with the player.
            player.Hair.Facing = player.Facing;
            player.Hair.Update();
            player.Hair.AfterUpdate();
        }
    }

    public override void Render()
    {
        if (black > 0f)
        {
            Draw.Rect(0, 0, 1920, 1080, Color.Black * black);
        }

        if (title != null)
        {
            SoulBossTitle.Draw(title, titleAlpha, titleProgress);
        }
    }

    public override void OnEnd(Level level)
    {
        // Abort, intro, completed outro and skipped outro each end differently; only the intro
        // starts the fight and the boss music.
        if (aborting)
        {
            Cleanup(level);
            return;
        }
        if (!outro)
        {
            LockedPlayer?.RefillDash();
            LockedPlayer?.RefillStamina();
            boss?.BeginFight();
            SoulBossMusic.Ensure(level);
            Cleanup(level);
            return;
        }
        if (completed)
        {
            Cleanup(level);
            return;
        }

        // A skipped outro pauses the routine and defers the teleport to end of frame. It then does
        // what FinalDialogue would: place the player on the final spawn, set the respawn point and
        // both flags. Cleanup runs in finally even when the callback bails out early.
        skipPending = true;
        if (routine != null)
        {
            routine.Active = false;
        }

        level.OnEndOfFrame += () =>
        {
            try
            {
            Player player = LockedPlayer;
            if (aborting || player == null || player.Dead || player.Scene != level || Engine.Scene != level)
            {
                return;
            }

            LevelData room = MidpointRooms.Find(level, finalRoom);
            if (room == null)
            {
                return;
            }

            MidpointCutscene.LockForStory(player);
            player.IntroType = Player.IntroTypes.None;
            level.TeleportTo(player, room.Name, Player.IntroTypes.None, FinalSpawn(room) - room.Position);
            level.Wipe?.Cancel();
            // The position is set again to the absolute spawn after TeleportTo, and the camera is
            // snapped to CameraTarget so no camera easing shows.
            player.Position = FinalSpawn(room);
            player.Speed = Vector2.Zero;
            level.Session.RespawnPoint = player.Position;
            level.Camera.Position = player.CameraTarget;
            level.Session.SetFlag("lcm_soul_final_seen");
            level.Session.SetFlag(SoulBoss.DefeatedFlag);
            KeepWind(level);
            }
            finally
            {
                skipPending = false;
                Cleanup(level);
            }
        };
    }

    private void Cleanup(Level level)
    {
        if (cleaned)
        {
            return;
        }

        cleaned = true;
        if (routine != null)
        {
            routine.Active = false;
        }

        if (textbox != null)
        {
            textbox.Close();
            textbox = null;
        }

        if (badeline?.Scene != null)
        {
            badeline.RemoveSelf();
        }

        badeline = null;
        Player player = LockedPlayer;
        if (player != null && player.Scene == level && !player.Dead)
        {
            // The state machine is unlocked so the switch to StNormal takes, then the lock value
            // saved in OnBegin is restored.
            player.StateMachine.Locked = false;
            player.StateMachine.State = Player.StNormal;
            player.StateMachine.Locked = oldLocked;
            player.Collidable = oldCollision;
            player.DummyGravity = oldGravity;
            player.DummyAutoAnimate = oldAutoAnimate;
            player.Speed = Vector2.Zero;
            player.Sprite?.Play("idle");
        }

        // Clearing LockedPlayer makes later Update, Move and deferred callbacks treat the cutscene
        // as finished.
        LockedPlayer = null;
        if (Current == this)
        {
            Current = null;
        }
    }

    /// <summary>
    /// When the cutscene is running, EndCutscene reaches OnEnd, which sees aborting and cleans up;
    /// otherwise Cleanup runs directly. Without a level only Current is cleared.
    /// </summary>
    internal void Abort()
    {
        aborting = true;
        if (Level != null)
        {
            if (Running)
            {
                EndCutscene(Level);
            }
            else
            {
                Cleanup(Level);
            }
        }
        else if (Current == this)
        {
            Current = null;
        }

        if (Scene != null)
        {
            RemoveSelf();
        }
    }

    public override void Removed(Scene scene)
    {
        // While a skip is pending, Cleanup is left to the finally block of the deferred skip
        // callback.
        if (!skipPending && scene is Level level)
        {
            Cleanup(level);
        }

        base.Removed(scene);
    }

    public override void SceneEnd(Scene scene)
    {
        // aborting is forced so that any end-of-frame callback still queued returns without
        // teleporting.
        aborting = true;
        if (scene is Level level)
        {
            Cleanup(level);
        }

        base.SceneEnd(scene);
    }
}
