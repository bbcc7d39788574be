/*
 * Simulates and draws a rainstorm over the level: two layers of rain, splashes where near drops
 * hit solids, drifting gray clouds, lightning with a screen flash and cast shadows, and a wet
 * reflection under the player. StormAtmosphere keeps all the state and advances it in Update. A
 * separate StormSky entity calls DrawSky to paint the background layer (dark fill, clouds, boss
 * backdrop, far rain, bolt). Render paints the foreground (near rain, splashes, reflection, flash,
 * shadows). A SoulBoss in the scene drives backdrop strength, cloud speed and lightning rate
 * through SoulBossBackdrop, and indoor rooms skip the drawing and stop the rain sound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoMod.Utils;
using Monocle;
using FMOD.Studio;
using Celeste.Mod.Entities;

namespace Celeste.Mod.LastCelesteMountain;

/// <summary>Cheap full-screen storm sky, extracted-cloud wind, and adaptive boss lightning.</summary>
[CustomEntity("LastCelesteMountain/StormAtmosphere")]
public class StormAtmosphere : Entity
{
    /// <summary>
    /// Refreshed every outdoor Update to the first SoulBoss in the scene, or null; callers then
    /// fall back to phase 1.
    /// </summary>
    private SoulBoss skyBoss;
    private readonly SoulBossBackdrop bossBackdrop = new();
    internal static readonly string[] CloudPaths =
    [
        "scenery/summitclouds/cloud00",
        "scenery/summitclouds/cloud01",
        "scenery/summitclouds/cloud03"
    ];
    private GrayCloud[] cloudTextures;

    /// <summary>
    /// Keeps a grayscale CPU copy of a cloud and a VirtualTexture created blank, uploading the
    /// pixels lazily; the 8-row strips let each band be shifted sideways on its own.
    /// </summary>
    private sealed class GrayCloud : IDisposable
    {
        private readonly VirtualTexture asset;
        private readonly Color[] pixels;
        private readonly MTexture image;
        private readonly Vector2 drawOffset;
        private readonly MTexture[] strips;
        /// <summary>
        /// The Texture2D that last received the pixels; a different instance from Texture_Safe
        /// means the texture was recreated and must be filled again.
        /// </summary>
        private Texture2D uploaded;
        public int Width => image.Width;

        public GrayCloud(MTexture source)
        {
            Rectangle clip = source.ClipRect;
            pixels = new Color[clip.Width * clip.Height];
            // Reads only the cloud's clip rectangle out of the atlas page.
            source.Texture.Texture_Safe.GetData(0, clip, pixels, 0, pixels.Length);
            for (int i = 0; i < pixels.Length; i++) pixels[i] = GrayPixel(pixels[i]);
            asset = VirtualContent.CreateTexture("LastCelesteMountain/grayCloud", clip.Width, clip.Height, Color.Transparent);
            image = new(asset, source.DrawOffset, source.Width, source.Height);
            drawOffset = source.DrawOffset;
            MTexture whole = new(asset);
            // Ceiling division: a clip 50 rows high gives (50+7)/8 = 7 strips, the last one
            // Math.Min(8, 50-48) = 2 rows tall.
            strips = new MTexture[(clip.Height + 7) / 8];
            for (int i = 0; i < strips.Length; i++)
                strips[i] = whole.GetSubtexture(0, i * 8, clip.Width, Math.Min(8, clip.Height - i * 8));
        }

        public MTexture Image
        {
            get
            {
                Texture2D texture = asset.Texture_Safe;
                if (!ReferenceEquals(texture, uploaded)) { texture.SetData(pixels); uploaded = texture; }
                return image;
            }
        }

        internal void Draw(Vector2 at, Color color, SoulBossBackdrop backdrop, float clock, int phase, float screenY)
        {
            MTexture cloud = Image;
            // With no backdrop the whole image is drawn at scale 2 with its own draw offset;
            // strips cut from the bare texture lack that offset, so the warped path adds
            // drawOffset*2 and places strip i 16 screen pixels (8 rows at scale 2) below the
            // previous one.
            if (backdrop.Amount <= 0f) { cloud.Draw(at, Vector2.Zero, color, Vector2.One * 2f); return; }
            for (int i = 0; i < strips.Length; i++)
            {
                Vector2 offset = backdrop.Warp(clock, screenY + i * 16f, phase);
                strips[i].Draw(at + drawOffset * 2f + new Vector2(offset.X, i * 16f), Vector2.Zero, color, Vector2.One * 2f);
            }
        }

        public void Dispose() => asset.Dispose();
    }

    /// <summary>
    /// Example: (200, 220, 255) gives 42.52 + 157.344 + 18.411 = 218.275, rounded to 218 on all
    /// three channels.
    /// </summary>
    internal static Color GrayPixel(Color source)
    {
        // Rec. 709 luma weighting keeps alpha and silhouette while erasing blue-white tinting.
        byte value = (byte)Math.Round(source.R * 0.2126 + source.G * 0.7152 + source.B * 0.0722);
        return new Color(value, value, value, source.A);
    }

    /// <summary>
    /// Bolt points are in world coordinates, 12 pixels apart vertically, starting 12 above the
    /// camera top.
    /// </summary>
    private readonly Vector2[] bolt = new Vector2[18];
    private readonly Vector2[] branch = new Vector2[7];
    /// <summary>
    /// Left and right side branches, drawn only while the boss backdrop is active in phase 2 or
    /// later.
    /// </summary>
    private readonly Vector2[][] stormBranches = [new Vector2[7], new Vector2[7]];
    private readonly SoundSource rain = new();
    private readonly List<Splash> splashes = [];
    /// <summary>
    /// Camera-relative cloud positions laid out as 8 rows of 6.
    /// </summary>
    private readonly Vector2[] clouds = new Vector2[48];
    private readonly float[] cloudSpeeds = new float[48];
    private float clock;
    /// <summary>
    /// Starts above every age threshold so no bolt, flash or shadow shows before the first strike.
    /// </summary>
    private float boltAge = 10;
    private float nextBolt;
    private readonly float intensity, interval;
    private readonly float rainVolume;
    private readonly bool lightning;
    private StormSky sky;
    private EventInstance rainEvent;
    private float flash, shadow;
    private Vector2 strike;
    private readonly bool cloudBackground;
    private struct Drop { public Vector2 Position, Velocity; public float Length, Opacity; }
    private sealed class Splash { public Vector2 Position; public float Age, Width; }
    /// <summary>
    /// Camera-relative drops; far drops are drawn in the sky layer behind scenery, near drops in
    /// front.
    /// </summary>
    private readonly Drop[] farDrops, nearDrops;

    public StormAtmosphere(EntityData d, Vector2 offset) : base(d.Position + offset)
    {
        intensity = MathHelper.Clamp(d.Float("intensity", 1f), 0.1f, 2f);
        lightning = d.Bool("lightning", d.Bool("thunder", true));
        // Never less than 2 seconds between scheduled strikes.
        interval = Math.Max(2, d.Float("lightningInterval", 5.5f));
        rainVolume = MathHelper.Clamp(d.Float("rainVolume", .16f), 0f, 1f);
        // The first strike comes after 65% of the interval; depth -12000 puts the foreground pass
        // in front of most entities.
        nextBolt = interval * .65f; Depth = -12000; Add(rain);
        cloudBackground = d.Bool("cloudBackground", d.Bool("mountainBackground", false));
        // Intensity 1 gives 72 far and 68 near drops, 2 gives 144 and 136, 0.1 gives 7 and 6.
        farDrops = new Drop[(int)(72 * intensity)];
        nearDrops = new Drop[(int)(68 * intensity)];
        for (int i = 0; i < farDrops.Length; i++) ResetDrop(ref farDrops[i], false, true);
        for (int i = 0; i < nearDrops.Length; i++) ResetDrop(ref nearDrops[i], true, true);
        for (int i = 0; i < clouds.Length; i++)
        {
            // Column i%6 is spaced 100 from -256, row i/6 is spaced 26 from -72, both jittered: i
            // = 13 sits near x -156, y -20.
            clouds[i] = new(i % 6 * 100 - 256 + Calc.NextFloat(Calc.Random, 14), -72 + i / 6 * 26 + Calc.NextFloat(Calc.Random, 18) - 6);
            // Lower rows drift faster: row 2 moves at 3 + 2*1.1 = 5.2 pixels per second before the
            // boss multiplier.
            cloudSpeeds[i] = 3 + (i / 6) * 1.1f;
        }
    }

    public override void Added(Scene scene)
    {
        // Indoors the entity stays but is hidden and gets no sky, sound or cloud textures.
        if (HeartStageRooms.IsIndoor((Level)scene)) { base.Added(scene); Visible = false; return; }
        base.Added(scene); scene.Add(sky = new StormSky(this));
        // The EventInstance is pulled out of the SoundSource through DynamicData so Update can
        // change its volume every frame.
        rain.Play("event:/new_content/env/10_rain"); rainEvent = new DynamicData(rain).Get<EventInstance>("instance");
        rainEvent.setVolume(rainVolume);
        if (cloudBackground) cloudTextures = CloudPaths.Select(path => new GrayCloud(GFX.Game[path])).ToArray();
    }
    /// <summary>
    /// The sky entity is removed along with its owner, and the cloud textures are released.
    /// </summary>
    public override void Removed(Scene scene) { if (sky is not null) scene.Remove(sky); ReleaseClouds(); base.Removed(scene); }
    /// <summary>
    /// ReleaseClouds nulls the array, so running it again from Removed does nothing.
    /// </summary>
    public override void SceneEnd(Scene scene) { ReleaseClouds(); base.SceneEnd(scene); }
    private void ReleaseClouds()
    {
        if (cloudTextures is null) return;
        foreach (var cloud in cloudTextures) cloud.Dispose();
        cloudTextures = null;
    }
    /// <summary>
    /// The next countdown is the larger of the backdrop's LightningRate value and a random 0.65 to
    /// 1.25 times the interval; the bolt drops at a random x 40 to 280 pixels across the view, each
    /// point jittered by up to 11 either way.
    /// </summary>
    private void NewBolt()
    {
        nextBolt = Math.Max(bossBackdrop.LightningRate(skyBoss?.Phase ?? 1),
            interval * (.65f + Calc.NextFloat(Calc.Random, .6f)));
        boltAge = 0;
        Vector2 pos = ((Level)Scene).Camera.Position;
        float x = pos.X + 40 + Calc.NextFloat(Calc.Random, 240);
        for (int i = 0; i < bolt.Length; i++) bolt[i] = new(x + Calc.NextFloat(Calc.Random, 22) - 11, pos.Y - 12 + i * 12);
        // Point 10 is where shadows are cast from.
        strike = bolt[10];
        for (int i = 0; i < branch.Length; i++) branch[i] = bolt[5] + new Vector2(i * 9 + Calc.NextFloat(Calc.Random, 7), i * 9);
        for (int side = 0; side < stormBranches.Length; side++)
            for (int i = 0; i < stormBranches[side].Length; i++)
                stormBranches[side][i] = bolt[3 + side * 5] + new Vector2((side == 0 ? -1 : 1) * (i * 11 + Calc.NextFloat(Calc.Random, 6)), i * 7);
    }
    public override void Update()
    {
        // base.Update is skipped here, so nothing advances while indoors.
        if (HeartStageRooms.IsIndoor((Level)Scene))
        {
            rain.Stop(true);
            rainEvent = null;
            flash = shadow = 0f;
            return;
        }
        // Rain is muted while the opening cutscene runs or a midpoint room is active.
        rainEvent?.setVolume(OpeningCutscene.Current is not null || MidpointRooms.IsActive((Level)Scene) ? 0f : rainVolume);
        base.Update(); clock += Engine.DeltaTime; boltAge += Engine.DeltaTime;
        Level level = (Level)Scene;
        Player player = Scene.Tracker.GetEntity<Player>();
        skyBoss = Scene.Entities.OfType<SoulBoss>().FirstOrDefault();
        // The backdrop ramps toward combat only while the boss fights a living player outside
        // cutscenes and transitions.
        bool stormCombat = skyBoss is not null && skyBoss.CombatActive && player is not null
            && !player.Dead && !level.InCutscene && !level.Transitioning;
        bossBackdrop.Update(Engine.DeltaTime, stormCombat);
        UpdateDrops(farDrops, false); UpdateDrops(nearDrops, true);
        // Walks backwards so RemoveAt does not skip the next splash; splashes live 0.38 seconds.
        for (int i = splashes.Count - 1; i >= 0; i--)
        {
            splashes[i].Age += Engine.DeltaTime;
            if (splashes[i].Age > .38f) splashes.RemoveAt(i);
        }
        // Wrapping by 600 at -260 keeps clouds cycling within [-260, 340) relative to the camera.
        for (int i = 0; i < clouds.Length; i++) { clouds[i].X -= cloudSpeeds[i] * bossBackdrop.Speed(skyBoss?.Phase ?? 1) * Engine.DeltaTime; if (clouds[i].X < -260) clouds[i].X += 600; }
        // A higher lightning rate drains the countdown faster.
        nextBolt -= Engine.DeltaTime * bossBackdrop.LightningRate(skyBoss?.Phase ?? 1);
        if (lightning && nextBolt <= 0) NewBolt();
        // Two fading pulses: 0.38 falling to 0 over 0.08-0.16 s and 0.22 falling to 0 over
        // 0.22-0.28 s; at age 0.12 the flash is 0.38*0.5 = 0.19.
        flash = boltAge >= .08f && boltAge < .16f ? .38f * (1 - (boltAge - .08f) / .08f)
            : boltAge >= .22f && boltAge < .28f ? .22f * (1 - (boltAge - .22f) / .06f) : 0;
        // Boosted in boss phases: amount 1 at phase 3 multiplies the flash by 1.24.
        flash *= 1 + bossBackdrop.Amount * Math.Max(0, (skyBoss?.Phase ?? 1) - 1) * .12f;
        shadow = ShadowOpacity(boltAge);
    }
    /// <summary>
    /// Full 0.32 from 0.08 to 0.22 s, then linear to zero at 0.65; at 0.435 it is 0.32*(1 -
    /// 0.215/0.43) = 0.16.
    /// </summary>
    internal static float ShadowOpacity(float age) => age >= .08f && age < .65f
        ? .32f * (1 - Math.Max(0, age - .22f) / .43f) : 0;
    internal void DrawSky()
    {
        if (HeartStageRooms.IsIndoor((Level)Scene)) return;
        Vector2 pos = ((Level)Scene).Camera.Position;
        // The dark fill covers the 320x180 view only when the cloud background is on.
        if (cloudBackground) Draw.Rect(pos.X, pos.Y, 320, 180, new Color(5, 6, 8));
        if (cloudTextures is not null)
            for (int i = 0; i < clouds.Length; i++)
            {
                // Rows cycle through shades 96, 110, 124 and 138, darkened by up to 12% as the
                // backdrop strengthens.
                int shade = (int)((96 + (i / 6 % 4) * 14) * (1 - bossBackdrop.Amount * .12f));
                // The (i + i/6) index shifts the texture choice per row so a column does not stack
                // the same cloud; positions are rounded to whole pixels.
                cloudTextures[(i + i / 6) % cloudTextures.Length].Draw(pos + new Vector2((float)Math.Round(clouds[i].X),
                    (float)Math.Round(clouds[i].Y)), new Color(shade, shade, shade) * .94f,
                    bossBackdrop, clock, skyBoss?.Phase ?? 1, clouds[i].Y);
            }
        if (skyBoss is not null) bossBackdrop.Draw(pos, skyBoss.Position, clock, skyBoss.Phase);
        // A zero velocity would draw straight down through the SafeNormalize fallback.
        foreach (var d in farDrops) Draw.Line(pos + d.Position, pos + d.Position + Calc.SafeNormalize(d.Velocity, Vector2.UnitY) * d.Length, new Color(128, 148, 171) * d.Opacity);
        if (boltAge < .45f)
        {
            // The channel grows downward first, then fades out together with its branches.
            int n = boltAge < .08f ? Math.Max(1, (int)(boltAge / .08f * (bolt.Length - 1))) : bolt.Length - 1;
            // Half alpha while growing, then 1 - age/0.45: at age 0.2 alpha is about 0.56.
            float alpha = boltAge < .08f ? .5f : Math.Max(0, 1 - boltAge / .45f);
            for (int i = 0; i < n; i++)
            {
                // Wide dim glow, medium halo and thin white core, drawn in that order.
                Draw.Line(bolt[i], bolt[i + 1], new Color(99, 140, 207) * alpha * .30f, 5);
                Draw.Line(bolt[i], bolt[i + 1], new Color(189, 215, 245) * alpha, 2);
                Draw.Line(bolt[i], bolt[i + 1], Color.White * alpha);
            }
            // The side branch appears only once the channel is nearly grown.
            if (boltAge >= .06f)
                for (int i = 0; i < branch.Length - 1; i++)
                    Draw.Line(branch[i], branch[i + 1], new Color(169, 199, 230) * alpha * .6f);
            if (boltAge >= .06f && bossBackdrop.Amount > 0f)
            {
                // Phase 2 draws one side branch, phase 3 and up draw both; 6 segments join the 7
                // points.
                for (int side = 0; side < Math.Min(2, (skyBoss?.Phase ?? 1) - 1); side++)
                    for (int i = 0; i < 6; i++)
                        Draw.Line(stormBranches[side][i], stormBranches[side][i + 1],
                            new Color(169, 199, 230) * (alpha * .7f * bossBackdrop.Amount), 1);
            }
        }
    }
    /// <summary>
    /// Initial drops spread over the whole view; respawned drops start 15 to 40 pixels above the
    /// top, with x between -15 and 355 so wind-blown drops still cover the right edge.
    /// </summary>
    private void ResetDrop(ref Drop drop, bool near, bool initial = false)
    {
        drop.Position = new(Calc.NextFloat(Calc.Random, 370) - 15,
            initial ? Calc.NextFloat(Calc.Random, 205) - 15 : -15 - Calc.NextFloat(Calc.Random, 25));
        drop.Velocity = new(-(near ? 55 : 20) - Calc.NextFloat(Calc.Random, near ? 95 : 35), (near ? 185 : 80) + Calc.NextFloat(Calc.Random, near ? 140 : 80));
        drop.Length = (near ? 6 : 3) + Calc.NextFloat(Calc.Random, near ? 9 : 6);
        drop.Opacity = (near ? .16f : .08f) + Calc.NextFloat(Calc.Random, .18f);
    }
    private void UpdateDrops(Drop[] drops, bool near)
    {
        Level level = (Level)Scene; Vector2 pos = level.Camera.Position;
        for (int i = 0; i < drops.Length; i++)
        {
            // A shared sway of up to 12 pixels per second sideways, following the clock.
            drops[i].Position += (drops[i].Velocity + new Vector2((float)Math.Sin(clock * .7f) * 12, 0)) * Engine.DeltaTime;
            Vector2 worldDrop = pos + drops[i].Position;
            // Only near drops hit solids; the search climbs up to 18 pixels to find the surface,
            // makes no splash if it is still inside a solid, and caps splashes at 35.
            if (near && Scene.CollideCheck<Solid>(worldDrop))
            {
                Vector2 topOfSolid = worldDrop;
                int climb = 0;
                for (; climb < 18 && Scene.CollideCheck<Solid>(topOfSolid); climb++) topOfSolid.Y -= 1;
                if (climb < 18 && splashes.Count < 35)
                    splashes.Add(new() { Position = topOfSolid, Width = 2 + Calc.NextFloat(Calc.Random, 4) });
                ResetDrop(ref drops[i], near);
            }
            else if (drops[i].Position.Y > 195 || drops[i].Position.X < -20)
            {
                // Drops leaving through the bottom or left edge respawn at the top.
                ResetDrop(ref drops[i], near);
            }
        }
    }

    public override void Render()
    {
        if (HeartStageRooms.IsIndoor((Level)Scene)) return;
        Level level = (Level)Scene;
        Vector2 pos = level.Camera.Position;
        foreach (var d in nearDrops) Draw.Line(pos + d.Position, pos + d.Position + Calc.SafeNormalize(d.Velocity, Vector2.UnitY) * d.Length, new Color(181, 199, 219) * d.Opacity);
        foreach (var s in splashes)
        {
            // t runs 0 to 1 over the splash's 0.38 s life; the ring widens to Width while fading.
            float t = s.Age / .38f; Vector2 p = s.Position;
            Draw.Line(p - new Vector2(t * s.Width, 0), p + new Vector2(t * s.Width, 0), new Color(158, 180, 199) * (1 - t) * .45f);
            // This streak brightens while the lightning flash is lit.
            Draw.Line(p - new Vector2(s.Width + 2, -1), p + new Vector2(s.Width + 2, 1), new Color(187, 210, 228) * (1 - t) * (.09f + flash * .6f));
            // Droplets fly only during the first 30% of the life.
            if (t < .3f)
            {
                Draw.Line(p, p + new Vector2(-2, -3 + t * 7), Color.LightSteelBlue * (.3f - t));
                Draw.Line(p, p + new Vector2(2, -2 + t * 5), Color.LightSteelBlue * (.3f - t));
            }
        }
        DrawWetReflection(level);
        if (flash > 0) Draw.Rect(pos.X, pos.Y, 320, 180, new Color(210, 225, 249) * flash);
        if (shadow > 0)
        {
            foreach (Entity e in Scene.Entities)
            {
                // Only visible players, StormPuffers and WaveBlocks with a collider cast shadows.
                if ((e is not Player and not StormPuffer and not WaveBlock) || !e.Visible || e.Collider is null) continue;
                // Points away from the strike, with Y forced into 0.5 to 1 so shadows always fall
                // downward: (0.6, -0.8) becomes (0.6, 0.9).
                Vector2 dir = Calc.SafeNormalize(e.Center - strike, Vector2.UnitY); dir.Y = Math.Abs(dir.Y) * .5f + .5f;
                Vector2 offset = dir * 12;
                // Entities with a Sprite get three black copies at one, two and three thirds of
                // the offset; others get a thick line from their bottom center.
                Sprite sprite = e.Get<Sprite>();
                if (sprite is not null)
                {
                    Vector2 position = sprite.Position;
                    Color color = sprite.Color;
                    // Position and color are restored even if Render throws, so the real sprite is
                    // never left black and shifted.
                    try
                    {
                        sprite.Color = Color.Black * shadow;
                        for (int i = 3; i >= 1; i--)
                        {
                            sprite.Position = position + offset * i / 3;
                            sprite.Render();
                        }
                    }
                    finally { sprite.Position = position; sprite.Color = color; }
                }
                else Draw.Line(e.BottomCenter, e.BottomCenter + offset, Color.Black * shadow, Math.Max(2, e.Width));
            }
        }
    }

    /// <summary>
    /// Scans up to 24 pixels below the player's feet for a solid and draws a vertically flipped
    /// copy squashed to 22% there; at depth 12 the reflection is half as strong as at depth 0.
    /// </summary>
    private void DrawWetReflection(Level level)
    {
        Player player = level.Tracker.GetEntity<Player>();
        if (player is null || player.Dead) return;
        Vector2 feet = new(player.CenterX, player.Bottom + 1);
        int depth = 0;
        for (; depth < 24 && !level.CollideCheck<Solid>(feet); depth++) feet.Y += 1;
        if (depth >= 24) return;
        Sprite sprite = player.Sprite;
        Vector2 oldPosition = sprite.Position;
        Vector2 oldScale = sprite.Scale;
        Color oldColor = sprite.Color;
        try
        {
            // Sprite positions are relative to the player, hence the surface y minus the player's
            // y.
            sprite.Position = new(oldPosition.X, feet.Y - player.Y + 1);
            sprite.Scale = new(oldScale.X, -Math.Abs(oldScale.Y) * .22f);
            sprite.Color = new Color(164, 190, 210) * (.12f + flash * .28f) * (1 - depth / 24f);
            sprite.Render();
        }
        finally { sprite.Position = oldPosition; sprite.Scale = oldScale; sprite.Color = oldColor; }
        // A 16-pixel sheen on the surface, brightened by the flash.
        Draw.Line(feet - new Vector2(8, 0), feet + new Vector2(8, 0), new Color(175, 202, 224) * (.1f + flash * .5f));
    }
}

/// <summary>Draws the storm sky behind the level's scenery.</summary>
internal class StormSky : Entity
{
    private readonly StormAtmosphere owner;
    /// <summary>
    /// Depth 10001 draws it behind default-depth scenery.
    /// </summary>
    public StormSky(StormAtmosphere owner) { this.owner = owner; Depth = 10001; }
    /// <summary>
    /// Draws nothing once the owner has left this scene.
    /// </summary>
    public override void Render() { if (owner.Scene == Scene) owner.DrawSky(); }
}
