/*
 * Runs a one-time opening for the mod: a timed slideshow of three captioned panels over a black
 * HUD layer, then, in the start room, the player walking in and a short conversation with a
 * Badeline dummy. The cutscene locks the player in the dummy state, silences the ambience and
 * loops wind. It saves the previous values so that Cleanup can restore them, and the cleaned flag
 * limits that restore to one run, whether OnEnd, Abort, Removed or SceneEnd reaches it first. The
 * static Current reference stops a second instance from starting. The same namespace also holds
 * small helpers: a trigger that starts the opening by hand, an entry-edge detector, a spark burst,
 * a cached red outline glow built from sprite alpha, a screen-space rain overlay, a timed
 * three-shot burst and a 60-point boss health counter with phases.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Celeste.Mod.Entities;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoMod;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain {
    public sealed class OpeningCutscene : CutsceneEntity {
        /// <summary>
        /// Set when a run ends without aborting; TryStart refuses to start while it is set.
        /// </summary>
        public const string SeenFlag = "lcm_intro_seen";

        /// <summary>
        /// Set in the constructor and cleared by Cleanup or Abort; TryStart returns early while it
        /// is non-null, so only one opening runs at a time.
        /// </summary>
        public static OpeningCutscene Current;

        /// <summary>
        /// Holds the music pause flag as it was before TryStart forced it on; Cleanup writes it
        /// back.
        /// </summary>
        readonly bool previousMusicPause;
        private readonly MTexture[] panels = new MTexture[3];
        private readonly string[] captions = new string[3];
        /// <summary>
        /// The cleaned flag makes Cleanup run once, although OnEnd, Removed and SceneEnd can each
        /// call it.
        /// </summary>
        bool previousCollidable, previousGravity, previousLocked, cleaned;
        int previousState;
        /// <summary>
        /// Cutscene clock in seconds that drives the slideshow; during the first 25 seconds it
        /// advances only while the level is unpaused.
        /// </summary>
        float age;
        bool roomSequence, aborting;
        /// <summary>
        /// Goes from 0 to 1 as the black overlay clears during the entrance walk.
        /// </summary>
        float roomReveal;
        Vector2 entranceMark;
        BadelineDummy badeline;
        Textbox conversation;
        EventInstance wind;
        string previousAmbience;
        public Player LockedPlayer { get; private set; }

        public OpeningCutscene(bool previousMusicPause) : base(false, false) {
            this.previousMusicPause = previousMusicPause;
            Current = this;
            // The HUD tag makes Render draw in 1920x1080 screen coordinates.
            Tag = Tags.HUD;
            Depth = -10000;
        }

        /// <summary>
        /// An automatic start needs all three: the session started from the beginning, the player
        /// is in the first room, and the opening has not been seen.
        /// </summary>
        public static bool ShouldPlay(bool beginning, bool firstRoom, bool seen)
            => beginning && firstRoom && !seen;

        /// <summary>
        /// With automatic false (the trigger path) the ShouldPlay check is skipped, but the
        /// Current, InCutscene and SeenFlag guards still apply. The old pause flag is captured
        /// before it is forced on so that the cutscene can restore it, and then the current
        /// MountainMusic, if any, is synchronized with the level.
        /// </summary>
        public static void TryStart(Level level, bool automatic = true) {
            if (Current != null || level.InCutscene || level.Session.GetFlag(SeenFlag))
                return;
            if (automatic && !ShouldPlay(level.Session.StartedFromBeginning, level.Session.FirstLevel,
                level.Session.GetFlag(SeenFlag)))
                return;
            bool music = level.Session.GetFlag(MountainMusic.PauseFlag);
            level.Session.SetFlag(MountainMusic.PauseFlag, true);
            level.Add(new OpeningCutscene(music) { Level = level });
            MountainMusic.Current?.Synchronize(level);
        }

        public override void OnBegin(Level level) {
            for (int i = 0; i < panels.Length; i++) {
                // Panels load as p1 to p3; captions are always read from the English dialog and
                // upper-cased, whatever language is selected.
                panels[i] = GFX.Gui["LastCelesteMountain/episode/p" + (i + 1)];
                captions[i] = Dialog.Clean("LCM_OPENING_" + (i + 1), Dialog.Languages["english"]).ToUpperInvariant();
            }
            // Remembered so that a normal end can restore it; the abort and removal paths pass
            // restoreAmbience false and leave it unrestored.
            previousAmbience = level.Session.Audio.Ambience.Event;
            Audio.SetAmbience(null);
            wind = Audio.Loop("event:/env/amb/04_main", "strong_wind", 1f);
            Audio.SetParameter(wind, "wind_direction", 1f);
            wind.setVolume(.55f);
            // The player may not exist yet or may not be in the normal state; the routine keeps
            // calling this until the lock succeeds.
            LockIfReady();
            Add(new Coroutine(Routine()));
        }

        /// <summary>
        /// Locks at most once, and only a live player in the normal state. State is assigned before
        /// Locked is set, and Cleanup unlocks before restoring the state, because a locked Monocle
        /// StateMachine ignores state changes.
        /// </summary>
        void LockIfReady() {
            if (LockedPlayer != null)
                return;
            Player p = Level.Tracker.GetEntity<Player>();
            if (p == null || p.Dead || p.StateMachine.State != Player.StNormal)
                return;
            LockedPlayer = p;
            previousCollidable = p.Collidable;
            previousGravity = p.DummyGravity;
            previousLocked = p.StateMachine.Locked;
            previousState = p.StateMachine.State;
            p.StateMachine.State = Player.StDummy;
            p.StateMachine.Locked = true;
            p.DummyGravity = false;
            p.Collidable = false;
            p.Speed = Vector2.Zero;
        }

        /// <summary>
        /// The slideshow runs for 25 seconds of unpaused time. The routine then waits for a locked
        /// player, then plays the entrance walk in a start room or otherwise advances age to 26 so
        /// that the black overlay fades out.
        /// </summary>
        IEnumerator Routine() {
            while (age < 25f) {
                if (!Level.Paused) {
                    LockIfReady();
                    age += Engine.DeltaTime;
                }
                yield return null;
            }
            // If the player never becomes lockable, the cutscene stays here and does not end.
            while (LockedPlayer == null) {
                LockIfReady();
                yield return null;
            }

            if (IsStartRoom(Level.Session.Level))
                yield return EntranceRoutine();
            else {
                // This loop advances age even while paused; Render clears the black between 25.2
                // and 26 seconds.
                while (age < 26f) {
                    age += Engine.DeltaTime;
                    yield return null;
                }
            }
            EndCutscene(Level);
        }

        internal static bool IsStartRoom(string name) => name == "01" || name == "lcm_01";

        /// <summary>
        /// The mark is 44 px right of the room's left edge at the given height; for example, left 0
        /// and floorY 160 give (44, 160).
        /// </summary>
        internal static Vector2 EntrancePosition(int left, float floorY)
            => new Vector2(left + 44, floorY);

        /// <summary>
        /// Puts the player 12 px left of the room edge and walks them to the mark over 1.4 s.
        /// roomReveal is walk*2, so the black is gone after 0.7 s; the wind volume drops from 0.55
        /// to 0.20 along the way.
        /// </summary>
        IEnumerator EntranceRoutine() {
            Player p = LockedPlayer;
            entranceMark = EntrancePosition(Level.Bounds.Left, p.Y);
            MoveActor(p, new Vector2(Level.Bounds.Left - 12, entranceMark.Y));
            p.Facing = Facings.Right;
            p.Sprite.Play("walk");
            roomSequence = true;

            float walk = 0f;
            while (walk < 1f) {
                walk = Math.Min(1f, walk + Engine.DeltaTime / 1.4f);
                roomReveal = Math.Min(1f, walk * 2f);
                MoveActor(p, new Vector2(MathHelper.Lerp(Level.Bounds.Left - 12, entranceMark.X, walk), entranceMark.Y));
                wind?.setVolume(MathHelper.Lerp(.55f, .20f, walk));
                yield return null;
            }
            p.Sprite.Play("idle");
            yield return .35f;

            // Badeline appears 20 px right of and 24 px above the mark, flipped to face the
            // player.
            badeline = new BadelineDummy(entranceMark + new Vector2(20f, -24f));
            badeline.Sprite.Scale.X = -1f;
            badeline.Hair.Facing = Facings.Left;
            Level.Add(badeline);
            badeline.Appear(Level, false);
            yield return .6f;

            conversation = new Textbox("LCM_START_CONVERSATION");
            Level.Add(conversation);
            // Holds until the player has closed the textbox.
            while (conversation.Opened)
                yield return null;
            conversation = null;

            yield return .25f;
            // Badeline floats to 8 px above the player and then vanishes.
            yield return badeline.FloatTo(p.Position + new Vector2(0f, -8f), 1, false);
            badeline.Vanish();
            badeline = null;
            yield return .25f;
        }

        /// <summary>
        /// Teleports the player without collision checks. The subpixel remainders are zeroed so
        /// that later movement starts from the exact position, and the hair nodes shift by the same
        /// delta so that they do not stretch across the jump.
        /// </summary>
        static void MoveActor(Player p, Vector2 position) {
            Vector2 delta = position - p.Position;
            p.Position = position;
            p.ZeroRemainderX();
            p.ZeroRemainderY();
            p.Hair.MoveHairBy(delta);
        }

        public override void Update() {
            base.Update();
            // While the player is dummy-locked for the walk, the sprite and hair are advanced here
            // so that the walk animation plays and the hair follows the facing.
            if (roomSequence && LockedPlayer != null && !LockedPlayer.Dead) {
                LockedPlayer.Sprite.Update();
                LockedPlayer.Hair.Facing = LockedPlayer.Facing;
                LockedPlayer.Hair.Update();
                LockedPlayer.Hair.AfterUpdate();
            }
        }

        /// <summary>
        /// Returns -1 before 1 s and from 25 s on; otherwise each page lasts 8 s, clamped to 2. For
        /// example, age 10 gives (int)(9/8) = 1, and age 24.9 gives 2.
        /// </summary>
        internal static int PageAt(float age)
            => age < 1f || age >= 25f ? -1 : Math.Min(2, (int)((age - 1f) / 8f));

        /// <summary>
        /// Seconds into the current page; for example, age 10 gives 10 - 1 - 8 = 1.
        /// </summary>
        internal static float PageAge(float age) => age - 1f - PageAt(age) * 8;

        public override void Render() {
            // During the slideshow the overlay is fully black until 25.2 s and clear by 26 s;
            // during the walk it follows roomReveal.
            float black = roomSequence ? 1f - roomReveal : MathHelper.Clamp((26f - age) / .8f, 0f, 1f);
            Draw.Rect(0, 0, 1920, 1080, Color.Black * black);

            int page = PageAt(age);
            if (page < 0 || panels[page] == null)
                return;

            float pageAge = PageAge(age);
            // Fades in over the first 0.55 s of the 8-second page and out over its last 0.4 s.
            float alpha = MathHelper.Clamp(pageAge / .55f, 0f, 1f) * MathHelper.Clamp((8f - pageAge) / .4f, 0f, 1f);
            MTexture source = panels[page];
            // The panel is drawn at 5x and centered vertically, but its bottom stays at least 24
            // px above y 948, and its top never goes above y 12. For example, a height of 120
            // gives 600 px: centered y is 240, the cap is 948 - 600 - 24 = 324, so y is 240.
            float y = Math.Max(12f, Math.Min((1080 - source.Height * 5) / 2f, 948 - source.Height * 5 - 24f));
            Vector2 at = new Vector2((1920 - source.Width * 5) / 2f, (float)Math.Floor(y));
            // Restarts the hires batch with point sampling so that the 5x pixel art stays sharp;
            // the finally block restores the default batch even if drawing throws.
            HiresRenderer.EndRender();
            HiresRenderer.BeginRender(null, SamplerState.PointClamp);
            try {
                DrawPanelFrame(at, source.Width * 5, source.Height * 5, alpha);
                source.Draw(at, Vector2.Zero, Color.White * alpha, new Vector2(5));
                // The caption types out at 29 characters per second, starting 0.85 s into the
                // page.
                int visible = (int)(Math.Max(0f, pageAge - .85f) * 29);
                StoryPixelFont.Draw(captions[page], visible, 158, Color.White * alpha);
            } finally {
                HiresRenderer.EndRender();
                HiresRenderer.BeginRender();
            }
        }

        /// <summary>
        /// Draws a black backing with a 12 px margin, then three nested 1 px white outlines that
        /// form a 3 px border, then an inner outline 3 px outside the image at 80% alpha.
        /// </summary>
        static void DrawPanelFrame(Vector2 at, float width, float height, float alpha) {
            Draw.Rect(at.X - 12f, at.Y - 12f, width + 24f, height + 24f, Color.Black * alpha);
            for (int i = 0; i < 3; i++)
                Draw.HollowRect(at.X - 12f + i, at.Y - 12f + i, width + 24f - i * 2f,
                    height + 24f - i * 2f, Color.White * alpha);
            Draw.HollowRect(at.X - 3f, at.Y - 3f, width + 6f, height + 6f,
                Color.White * (alpha * .8f));
        }

        /// <summary>
        /// A normal end marks the opening as seen. In the start room it snaps the player to the
        /// entrance mark facing right, computing the mark first if the walk never ran, and sets the
        /// conversation flag.
        /// </summary>
        public override void OnEnd(Level level) {
            if (!aborting) {
                level.Session.SetFlag(SeenFlag);
                if (IsStartRoom(level.Session.Level) && LockedPlayer != null && !LockedPlayer.Dead && LockedPlayer.Scene == level) {
                    if (!roomSequence)
                        entranceMark = EntrancePosition(level.Bounds.Left, LockedPlayer.Y);
                    MoveActor(LockedPlayer, entranceMark);
                    LockedPlayer.Facing = Facings.Right;
                    LockedPlayer.Sprite.Play("idle");
                    level.Session.SetFlag("lcm_start_conversation_seen");
                }
            }
            Cleanup(level, true);
        }

        /// <summary>
        /// Setting aborting makes OnEnd skip the seen flag. A running cutscene ends through
        /// EndCutscene; otherwise it cleans up directly. The later Removed call finds cleaned
        /// already set.
        /// </summary>
        public void Abort() {
            aborting = true;
            if (Level != null) {
                if (Running)
                    EndCutscene(Level);
                else
                    Cleanup(Level, false);
            } else if (Current == this)
                Current = null;
            RemoveSelf();
        }

        /// <summary>
        /// Saved player values are restored only if the player is still alive and in this level;
        /// the reference, the pause flag and Current are released either way.
        /// </summary>
        void Cleanup(Level level, bool restoreAmbience) {
            if (cleaned)
                return;
            cleaned = true;
            Audio.Stop(wind);
            wind = null;
            if (conversation != null) {
                conversation.Close();
                conversation = null;
            }
            if (badeline != null) {
                badeline.RemoveSelf();
                badeline = null;
            }
            if (LockedPlayer != null && !LockedPlayer.Dead && LockedPlayer.Scene == level) {
                LockedPlayer.StateMachine.Locked = false;
                LockedPlayer.StateMachine.State = previousState;
                LockedPlayer.StateMachine.Locked = previousLocked;
                LockedPlayer.DummyGravity = previousGravity;
                LockedPlayer.Collidable = previousCollidable;
                LockedPlayer.Speed = Vector2.Zero;
            }
            LockedPlayer = null;
            level.Session.SetFlag(MountainMusic.PauseFlag, previousMusicPause);
            if (restoreAmbience)
                Audio.SetAmbience(previousAmbience);
            if (Current == this)
                Current = null;
        }

        /// <summary>
        /// Removal and scene end both clean up without restoring ambience.
        /// </summary>
        public override void Removed(Scene scene) {
            if (scene is Level level)
                Cleanup(level, false);
            base.Removed(scene);
        }

        public override void SceneEnd(Scene scene) {
            if (scene is Level level)
                Cleanup(level, false);
            base.SceneEnd(scene);
        }
    }

    [CustomEntity("LastCelesteMountain/Opening")]
    public sealed class OpeningTrigger : Trigger {
        public OpeningTrigger(EntityData data, Vector2 offset) : base(data, offset) { }

        public override void OnEnter(Player player) {
            base.OnEnter(player);
            // Starts with automatic false, so the start-of-session checks are skipped.
            OpeningCutscene.TryStart((Level)Scene, false);
        }
    }

    sealed class WaveRangeEntry {
        bool inside;

        /// <summary>
        /// Returns true only on the call where now switches from false to true; for example, the
        /// inputs F,T,T,F,T give F,T,F,F,T.
        /// </summary>
        internal bool Update(bool now) {
            bool enter = now && !inside;
            inside = now;
            return enter;
        }
    }

    /// <summary>
    /// Spreads 24 sparks evenly around a circle with up to 0.16 rad of jitter. Each starts 7 to 10
    /// px out, moves at 35 to 77 px/s and lives 0.26 to 0.48 s, and the colors alternate; the
    /// entity removes itself at 0.5 s.
    /// </summary>
    sealed class PufferRangeBurst : Entity {
        struct Spark {
            internal Vector2 Offset, Velocity;
            internal float Life;
            internal Color Color;
        }

        float age;
        readonly Spark[] sparks = new Spark[24];

        internal PufferRangeBurst(Vector2 center) : base(center) {
            Depth = -10000;
            for (int i = 0; i < sparks.Length; i++) {
                Vector2 direction = Calc.AngleToVector(i * MathHelper.TwoPi / sparks.Length +
                    Calc.NextFloat(Calc.Random, .16f), 1f);
                sparks[i] = new Spark {
                    Offset = direction * (7f + Calc.NextFloat(Calc.Random, 3f)),
                    Velocity = direction * (35f + Calc.NextFloat(Calc.Random, 42f)),
                    Life = .26f + Calc.NextFloat(Calc.Random, .22f),
                    Color = i % 2 == 0 ? new Color(255, 77, 153) : new Color(255, 45, 66)
                };
            }
        }

        public override void Update() {
            base.Update();
            age += Engine.DeltaTime;
            if (age >= .5f) {
                RemoveSelf();
                return;
            }
            for (int i = 0; i < sparks.Length; i++) {
                sparks[i].Offset += sparks[i].Velocity * Engine.DeltaTime;
                // Damps the velocity by 1 - 2.5*dt each frame; at 60 fps that is about 0.958.
                sparks[i].Velocity *= Math.Max(0f, 1f - Engine.DeltaTime * 2.5f);
            }
        }

        public override void Render() {
            foreach (Spark spark in sparks) {
                // Fade falls from 1 to 0 over the spark's life; the trail shrinks from 5 px to 2
                // px as it does.
                float fade = Math.Max(0f, 1f - age / spark.Life);
                if (fade <= 0f)
                    continue;
                Vector2 at = Position + spark.Offset;
                Vector2 direction = Calc.SafeNormalize(spark.Velocity, Vector2.UnitY);
                Draw.Line(at - direction * (2f + fade * 3f), at, spark.Color * (fade * fade));
                Draw.Rect((float)Math.Round(at.X), (float)Math.Round(at.Y), 1f, 1f, spark.Color * fade);
            }
        }
    }

    /// <summary>
    /// Builds a white silhouette from each sprite frame's alpha, caches it per frame, and stamps it
    /// in eight directions at 3, 2 and 1 px to form a red outline. Dispose frees the created
    /// textures.
    /// </summary>
    sealed class PufferRedGlow : IDisposable {
        sealed class Mask {
            internal VirtualTexture Asset;
            internal MTexture Image;
            internal Color[] Pixels;
            internal Texture2D Uploaded;
        }

        readonly Dictionary<MTexture, Mask> masks = new Dictionary<MTexture, Mask>();

        Mask GetMask(MTexture source) {
            if (masks.TryGetValue(source, out Mask cached))
                return cached;
            Rectangle rect = source.ClipRect;
            Color[] pixels = new Color[rect.Width * rect.Height];
            // Reads only the frame's clip rectangle from the atlas texture.
            source.Texture.Texture_Safe.GetData(0, rect, pixels, 0, pixels.Length);
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = Color.White * (pixels[i].A / 255f);
            VirtualTexture texture = VirtualContent.CreateTexture("LastCelesteMountain/pufferGlow",
                rect.Width, rect.Height, Color.Transparent);
            cached = new Mask {
                Asset = texture,
                Image = new MTexture(texture, source.DrawOffset, source.Width, source.Height),
                Pixels = pixels
            };
            masks.Add(source, cached);
            return cached;
        }

        internal void Draw(Sprite sprite, float pulse) {
            Mask mask = GetMask(sprite.Texture);
            Texture2D uploaded = mask.Asset.Texture_Safe;
            // Re-uploads the pixels whenever the asset's current Texture2D differs from the one
            // last filled, including the first draw, because the texture is created transparent.
            if (!ReferenceEquals(mask.Uploaded, uploaded)) {
                uploaded.SetData(mask.Pixels);
                mask.Uploaded = uploaded;
            }

            for (int layer = 3; layer >= 1; layer--) {
                // Opacity is 0.04 for the outer layer, 0.11 for the middle and 0.28 for the inner,
                // all scaled by pulse.
                Color color = new Color(255, 36, 72) * (pulse * (layer == 3 ? .04f : layer == 2 ? .11f : .28f));
                for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++) {
                    if (x == 0 && y == 0)
                        continue;
                    mask.Image.Draw(sprite.RenderPosition + new Vector2(x * layer, y * layer),
                        sprite.Origin, color, sprite.Scale, sprite.Rotation);
                }
            }
        }

        public void Dispose() {
            foreach (Mask mask in masks.Values)
                mask.Asset.Dispose();
            masks.Clear();
        }
    }

    /// <summary>
    /// Draws a rain overlay over the 320x180 view at the camera position. It is global, updates
    /// during transitions, and neither updates nor draws in indoor rooms.
    /// </summary>
    [CustomEntity("LastCelesteMountain/RainLens")]
    [Tracked]
    public class RainLens : Entity {
        class Bead {
            public Vector2 Position;
            public float Age, Life, Speed, Scale;
        }

        readonly Bead[] beads = new Bead[18];
        readonly Vector2[] spray = new Vector2[14];
        readonly float[] speeds = new float[14];
        readonly float strength;
        readonly float veilOpacity;
        readonly MTexture mask = GFX.Game["objects/LastCelesteMountain/rainLens/mask"];
        readonly MTexture drop = GFX.Game["objects/LastCelesteMountain/rainLens/drop"];
        float clock;

        /// <summary>
        /// Defaults: strength 0.65, veil opacity 0.22; both are clamped to 0 to 1.
        /// </summary>
        public RainLens(EntityData d, Vector2 offset)
            : this(d.Float("strength", .65f), d.Float("veilOpacity", .22f)) { }

        public RainLens(float strength, float veilOpacity = .22f) {
            this.strength = MathHelper.Clamp(strength, 0f, 1f);
            this.veilOpacity = MathHelper.Clamp(veilOpacity, 0f, 1f);
            Depth = -100000;
            Tag = Tags.Global | Tags.TransitionUpdate;
            for (int i = 0; i < beads.Length; i++) {
                beads[i] = new Bead();
                Reset(beads[i]);
                // A random starting age keeps the beads from all resetting together.
                beads[i].Age = Calc.NextFloat(Calc.Random, beads[i].Life);
            }
            for (int i = 0; i < spray.Length; i++) {
                spray[i] = new Vector2(Calc.NextFloat(Calc.Random, 360f) - 20f, Calc.NextFloat(Calc.Random, 200f));
                speeds[i] = 330f + Calc.NextFloat(Calc.Random, 250f);
            }
        }

        static void Reset(Bead bead) {
            // In 80% of cases the bead lands within 52 px of the left or right edge; otherwise it
            // lands anywhere across the 320 px width.
            float side = Calc.NextFloat(Calc.Random) < .8f
                ? (Calc.NextFloat(Calc.Random) < .5f ? Calc.NextFloat(Calc.Random, 52f) : 268f + Calc.NextFloat(Calc.Random, 52f))
                : Calc.NextFloat(Calc.Random, 320f);
            bead.Position = new Vector2(side, Calc.NextFloat(Calc.Random, 165f) - 10f);
            bead.Age = 0f;
            bead.Life = .8f + Calc.NextFloat(Calc.Random, 2.3f);
            bead.Speed = 2f + Calc.NextFloat(Calc.Random, 7f);
            bead.Scale = .35f + Calc.NextFloat(Calc.Random, .6f);
        }

        public override void Update() {
            if (Scene is Level roomLevel && HeartStageRooms.IsIndoor(roomLevel))
                return;
            base.Update();
            clock += Engine.DeltaTime;
            foreach (Bead bead in beads) {
                bead.Age += Engine.DeltaTime;
                bead.Position.Y += bead.Speed * Engine.DeltaTime;
                // Adds a slow sideways wobble whose phase differs per bead through its speed.
                bead.Position.X += (float)Math.Sin(clock + bead.Speed) * .6f * Engine.DeltaTime;
                if (bead.Age >= bead.Life)
                    Reset(bead);
            }
            for (int i = 0; i < spray.Length; i++) {
                spray[i] += new Vector2(-speeds[i] * .28f, speeds[i]) * Engine.DeltaTime;
                // Streaks move down and to the left at 0.28 of their fall speed; they respawn
                // above the top once they pass y 200 or x -25.
                if (spray[i].Y > 200f || spray[i].X < -25f) {
                    spray[i] = new Vector2(Calc.NextFloat(Calc.Random, 380f), -20f - Calc.NextFloat(Calc.Random, 30f));
                    speeds[i] = 330f + Calc.NextFloat(Calc.Random, 250f);
                }
            }
        }

        public override void Render() {
            if (Scene is Level roomLevel && HeartStageRooms.IsIndoor(roomLevel))
                return;
            Vector2 at = ((Level)Scene).Camera.Position;
            Draw.Rect(at.X, at.Y, 320f, 180f, new Color(18, 20, 24) * veilOpacity);
            mask.Draw(at, Vector2.Zero, Color.White * strength);
            foreach (Bead bead in beads) {
                // Fades in over 0.15 s and out over the last 0.5 s of the bead's life, scaled by
                // strength.
                float fade = Math.Min(1f, bead.Age / .15f) * Math.Min(1f, (bead.Life - bead.Age) / .5f) * strength;
                drop.DrawCentered(at + bead.Position, Color.White * fade, bead.Scale);
                Draw.Line(at + bead.Position - new Vector2(0f, 5f), at + bead.Position - new Vector2(1f, 12f + bead.Speed),
                    new Color(168, 199, 215) * fade * .055f);
            }
            for (int i = 0; i < spray.Length; i++) {
                Vector2 p = at + spray[i];
                Draw.Line(p, p + new Vector2(-5f, 18 + i % 6), new Color(197, 217, 229) * strength * .12f, 1 + i % 2);
            }
        }
    }

    /// <summary>
    /// Fires three shots 0.22 s apart at 55 px/s in the given direction. Because the timer starts
    /// at 0, the first Tick fires at once.
    /// </summary>
    sealed class SoulAimedBurst {
        internal const float Speed = 55f;

        internal bool Active => remaining > 0;
        internal const float Interval = .22f;

        Vector2 velocity;
        int remaining;
        float timer;

        internal void Start(Vector2 direction) {
            velocity = Calc.SafeNormalize(direction, Vector2.UnitY) * Speed;
            remaining = 3;
            timer = 0f;
        }

        internal void Clear() {
            remaining = 0;
            timer = 0f;
        }

        internal bool Tick(float dt, out Vector2 shot) {
            shot = Vector2.Zero;
            if (!Active)
                return false;
            timer -= dt;
            if (timer > 0f) {
                return false;
            }
            remaining--;
            // Adding the interval keeps any overshoot, so the shot spacing does not drift with
            // frame time.
            timer += Interval;
            shot = velocity;
            return true;
        }
    }

    /// <summary>
    /// Counts 60 hits: phase 1 above 50, phase 2 from 26 to 50, phase 3 at 25 and below. Hit counts
    /// only when the boss is vulnerable and health remains, and reports whether it counted.
    /// </summary>
    sealed class SoulBossHealth {
        internal const int Maximum = 60;

        internal int Health { get; private set; } = Maximum;
        internal int Phase => PhaseAt(Health);

        internal static int PhaseAt(int health) => health <= 25 ? 3 : health <= 50 ? 2 : 1;

        internal bool Hit(bool vulnerable) {
            if (!vulnerable || Health <= 0)
                return false;
            Health--;
            return true;
        }
    }
}
