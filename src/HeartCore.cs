/*
 * Paints a full-screen animated cave backdrop behind the level from three rock textures. Each
 * RockLayer reads its source pixels once and keeps a greyscale copy, the horizontal lava runs and
 * traced edge routes. It then redraws them every frame in 8-row strips shifted by RockWarp. One
 * clock drives HeartPulse, a two-peak beat whose period shortens as tension rises. CrossedBeat
 * turns the beat's main peak into events that spawn pressure waves and motes, and energyClock runs
 * faster during beats to speed vein shimmer and route travel. Layers are built in Added and
 * released on removal or scene end, after which Render skips them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

/// <summary>
/// The native 320x180 rock layers and their lava veins, driven by one slow
/// heart pulse: rock displacement in whole pixels, faint white mineral edges
/// and route shimmer, pressure rings, drifting dust, passing crystals and
/// luminous motes that burst at their peak.
/// </summary>
public sealed class HeartCoreBackdrop : Entity {
    /// <summary>
    /// Loaded in this order in Added; the array index becomes the layer index, which selects scroll
    /// rate, tone, warp strength and route speed.
    /// </summary>
    internal static readonly string[] NativePaths = { "bgs/09/bg0", "bgs/09/bg1", "bgs/09/bg2" };

    /// <summary>One darkened texture per parallax layer, drawn in horizontal strips
    /// together with its lava veins and traveling edge routes.</summary>
    private sealed class RockLayer : IDisposable {
        /// <summary>
        /// A horizontal run of identical lava pixels on one row, kept with its source color so
        /// LavaTone can recompute its shimmer each frame.
        /// </summary>
        private struct LavaRun {
            internal int X, Y, Length;
            internal Color Source;
        }

        private readonly VirtualTexture asset;
        private readonly MTexture image;
        private readonly MTexture[] strips; // direct srcRect views onto the calculated build
        /// <summary>
        /// Greyscale copy of the source in the same row-major layout, written into the texture
        /// whenever the texture object changes.
        /// </summary>
        private readonly Color[] dark;
        private readonly List<Vector2[]> routes;
        private readonly Vector2 drawOffset;
        private readonly float scroll;
        private readonly int index;
        /// <summary>
        /// Texture instance that last received dark; when Texture_Safe returns a different
        /// instance, SetData runs again.
        /// </summary>
        private Texture2D uploaded;
        private bool disposed;
        private readonly List<LavaRun> lava = new List<LavaRun>();

        internal RockLayer(MTexture source, int index) {
            this.index = index;
            scroll = index == 0 ? 0.07f : index == 1 ? 0.08f : 0.1f;

            Rectangle clip = source.ClipRect;
            Color[] pixels = new Color[clip.Width * clip.Height];
            // Reads only the clip region, so pixel indices are relative to the clip's top-left,
            // matching the coordinates used for veins, routes and strips.
            source.Texture.Texture_Safe.GetData(0, clip, pixels, 0, pixels.Length);
            routes = BuildRoutes(pixels, clip.Width, clip.Height);
            dark = new Color[pixels.Length];
            for (int i = 0; i < pixels.Length; i++) dark[i] = CoreTone(pixels[i], index);
            for (int y = 0; y < clip.Height; y++) {
                for (int x = 0; x < clip.Width; x++) {
                    Color pixel = pixels[y * clip.Width + x];
                    if (!IsLava(pixel)) continue;
                    int start = x;
                    while (x + 1 < clip.Width && pixels[y * clip.Width + x + 1] == pixel && IsLava(pixels[y * clip.Width + x + 1])) x++;
                    lava.Add(new LavaRun { X = start, Y = y, Length = x - start + 1, Source = pixel });
                }
            }
            // Created transparent; the greyscale data is written lazily in RenderLayer.
            asset = VirtualContent.CreateTexture("LastCelesteMountain/heartCore" + index, clip.Width, clip.Height, Color.Transparent);
            image = new MTexture(asset, source.DrawOffset, source.Width, source.Height);
            drawOffset = source.DrawOffset;
            MTexture whole = new(asset);
            // Strip count rounds up: a 180-row clip gives (180+7)/8 = 23 strips, the last
            // Math.Min(8, 180-176) = 4 rows tall. The 8-row height matches the row quantization in
            // RockWarp, so each strip moves as one piece.
            strips = new MTexture[(clip.Height + 7) / 8];
            for (int strip = 0; strip < strips.Length; strip++)
                strips[strip] = whole.GetSubtexture(0, strip * 8, clip.Width, Math.Min(8, clip.Height - strip * 8), null);
        }

        internal void RenderLayer(Vector2 camera, float clock, float energyClock, float tension) {
            Texture2D texture = asset.Texture_Safe;
            // Uploads dark on first render and again whenever the content system returns a new
            // texture object.
            if (!ReferenceEquals(uploaded, texture)) { texture.SetData(dark); uploaded = texture; }
            float energySpeed = index == 0 ? -2.2f : index == 1 ? 1.1f : 3.2f;
            // C# % keeps the dividend's sign, so a positive result is shifted back one tile below,
            // leaving the offset in (-width, 0].
            float x = (-camera.X * scroll + clock * energySpeed) % image.Width;
            float y = (-camera.Y * scroll + (float)Math.Sin(clock * 0.3f + index) * 1.4f) % image.Height;
            if (x > 0) x -= image.Width;
            if (y > 0) y -= image.Height;
            float beat = HeartPulse(clock, tension);
            for (float tileY = y; tileY < 180f; tileY += image.Height) {
                // Starting one tile further left and running to 324 leaves room for the warp,
                // which moves strips up to 4 pixels either way; tiles wholly left of -4 are
                // skipped.
                for (float tileX = x - image.Width; tileX < 324f; tileX += image.Width) {
                    if (tileX + image.Width < -4f) continue;
                    Vector2 origin = camera + new Vector2((float)Math.Floor(tileX), (float)Math.Floor(tileY));
                    // Every piece drawn in a tile goes through this, so veins and routes get the
                    // same warp as the strip covering their row.
                    Vector2 Local(Vector2 point) => origin + drawOffset + point + RockWarp(clock, index, point.Y, tension);
                    for (int strip = 0; strip < strips.Length; strip++)
                        strips[strip].Draw(Local(new Vector2(0f, strip * 8)), Vector2.Zero, Color.White * (0.96f + beat * 0.04f));
                    foreach (LavaRun vein in lava) {
                        Color color = LavaTone(vein.Source, vein.Y, energyClock);
                        color = Color.Lerp(color, Color.White * (color.A / 255f), beat * tension * 0.35f);
                        Vector2 point = Local(new Vector2(vein.X, vein.Y));
                        Draw.Rect(point.X, point.Y, vein.Length, 1, color);
                        // LavaTone returns equal grey channels premultiplied by alpha, so R/A is
                        // its brightness in 0..1; the halo around each vein grows with the beat.
                        float bloom = color.R / (float)Math.Max(1, (int)color.A) * (0.07f + beat * 0.07f * tension);
                        Draw.Rect(point.X - 1, point.Y - 1, vein.Length + 2, 3, Color.White * (bloom * color.A / 255f));
                    }
                    for (int r = 0; r < routes.Count; r++) {
                        Vector2[] route = routes[r];
                        // head runs from 0 to route.Length + 72 and wraps; once the trail passes
                        // the last point nothing is drawn for the rest of that span, leaving a
                        // pause before it restarts. The r * 19.7 term staggers routes so they
                        // don't move in step.
                        float head = (energyClock * (12 + index * 2) + r * 19.7f) % (route.Length + 72);
                        int end = Math.Min(route.Length - 1, (int)head);
                        // Draws up to 12 segments behind the head, fading linearly with distance;
                        // starting at 1 keeps route[i - 1] in range.
                        for (int i = Math.Max(1, (int)head - 12); i <= end; i++) {
                            float alpha = Math.Max(0f, 1f - (head - i) / 12f) * (0.45f + index * 0.1f);
                            Vector2 point = Local(route[i]);
                            Draw.Line(Local(route[i - 1]), point, Color.White * alpha);
                            // A faint glow marks the head only while it is still on the route.
                            if (i == end && head < route.Length) Draw.Rect(point.X - 1, point.Y - 1, 3, 3, new Color(214, 224, 237) * (alpha * 0.1f));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Guarded so repeated calls from Release do nothing after the first.
        /// </summary>
        public void Dispose() { if (disposed) return; disposed = true; asset.Dispose(); }
    }

    private RockLayer[] layers;
    /// <summary>
    /// Clamped into 0.5..1 by the constructor; scales the warp, beat brightening, energy speed-up
    /// and mote rise.
    /// </summary>
    private readonly float tension;
    private readonly Crystal[] crystals = new Crystal[14];
    private readonly List<Mote> motes = new();
    private readonly List<Fragment> fragments = new();
    private readonly List<Ring> rings = new();
    private readonly List<Ring> pressureWaves = new();

    /// <summary>
    /// Elapsed time since creation; drives the beat, warp and scrolling.
    /// </summary>
    private float clock;
    /// <summary>
    /// Advances faster than clock while the beat is high, so vein shimmer and route travel surge on
    /// each pulse.
    /// </summary>
    private float energyClock;
    /// <summary>
    /// Countdown to the next timed mote; it starts at zero, so the first Update spawns one.
    /// </summary>
    private float nextMote;
    private readonly Dust[] dust = new Dust[36];

    /// <summary>A bare backdrop with a fixed, representative tension.</summary>
    public HeartCoreBackdrop() : this(0.65f) { }

    internal HeartCoreBackdrop(float tension) {
        this.tension = MathHelper.Clamp(tension, 0.5f, 1f);
        // A high depth keeps the backdrop behind ordinary level entities.
        Depth = 10001;
        for (int i = 0; i < crystals.Length; i++) {
            ResetCrystal(i);
            // ResetCrystal places crystals at an entry edge; overwriting the position scatters the
            // initial set across the whole 320x180 view.
            crystals[i].Position = new Vector2(Calc.NextFloat(Calc.Random, 320f), Calc.NextFloat(Calc.Random, 180f));
        }
        for (int i = 0; i < dust.Length; i++)
            dust[i] = new Dust {
                Position = new Vector2(Calc.NextFloat(Calc.Random, 320f), Calc.NextFloat(Calc.Random, 180f)),
                Phase = Calc.NextFloat(Calc.Random, (float)Math.PI * 2f),
                Speed = 3f + Calc.NextFloat(Calc.Random, 8f)
            };
    }

    /// <summary>Ambient rock energy follows the fin_NN rise; other rooms keep
    /// a fixed intensity.</summary>
    internal static float TensionForRoom(string name) {
        // Rooms named fin_ followed by an integer rise with the number: fin_03 gives 0.52 + 3 *
        // 0.048 = 0.664, fin_10 or higher reaches the cap of 1, and negative numbers count as 0.
        // Any other name, or null, gets 0.65.
        if (name == null || !name.StartsWith("fin_", StringComparison.Ordinal)
            || !int.TryParse(name.AsSpan(4), out int stage)) return 0.65f;
        return MathHelper.Clamp(0.52f + Math.Max(0, stage) * 0.048f, 0.5f, 1f);
    }

    // ---- pure beat math -----------------------------------------------------

    internal static float HeartPeriod(float tension) => 2.05f - 0.55f * MathHelper.Clamp(tension, 0.5f, 1f);

    /// <summary>A double beat shaped by two Gaussian peaks within each period.</summary>
    internal static float HeartPulse(float time, float tension) {
        // The period runs from 1.775 s at tension 0.5 down to 1.5 s at tension 1.
        float period = HeartPeriod(tension);
        float phase = time % period / period;
        // A negative time gives a negative remainder; adding 1 folds the phase into 0..1.
        if (phase < 0f) phase++;
        // Main peak at phase 0.12 with height 1 and a smaller 0.6 peak at 0.27; their sum slightly
        // exceeds 1 near the first peak, hence the cap.
        return Math.Min(1f, (float)(Math.Exp(-Math.Pow((phase - 0.12f) / 0.045f, 2)) + 0.6 * Math.Exp(-Math.Pow((phase - 0.27f) / 0.07f, 2))));
    }

    internal static Vector2 RockWarp(float time, int layer, float row, float tension) {
        // A horizontally constant quantized field preserves one toppled-rock origin.
        row = (float)Math.Floor(row / 8f) * 8f;
        float beat = HeartPulse(time, tension);
        // A slow sine sway plus a beat-driven tilt that pushes rows above 90 one way and rows
        // below the other. The sum is clamped to ±4 and rounded to whole pixels, with no vertical
        // movement. Example: row 0, layer 0, tension 1, beat 1 gives a tilt of -1 * 1 * 0.6 =
        // -0.6.
        return new Vector2((float)Math.Round(MathHelper.Clamp(
            (float)Math.Sin(row * 0.045f - time * 0.7f + layer * 1.7f) * (0.65f + layer * 0.65f) * tension
            + (row - 90f) / 90f * beat * (0.6f + layer * 0.5f) * tension, -4f, 4f)), 0f);
    }

    /// <summary>True when the clock step crosses a beat threshold (a rise).</summary>
    internal static bool CrossedBeat(float previous, float current, float tension) {
        float period = HeartPeriod(tension);
        // Thresholds sit at period * 0.12 plus whole periods, the main peak of HeartPulse.
        // Comparing floored beat indices reports one crossing per step, even if a long step
        // crosses several.
        return Math.Floor((current - period * 0.12f) / period) > Math.Floor((previous - period * 0.12f) / period);
    }

    internal static bool IsLava(Color pixel) {
        if (pixel.A == 0) return false;
        // Channels are scaled by 255/A so the test judges color independently of alpha.
        float adjust = 255f / pixel.A;
        float red = pixel.R * adjust, green = pixel.G * adjust, blue = pixel.B * adjust;
        // Bright, red-dominant and not too blue: straight (230, 120, 40) passes, while (230, 210,
        // 40) fails on red minus green.
        return red >= 180f && green >= 80f && red - green > 30f && blue < 160f;
    }

    internal static Color LavaTone(Color pixel, float y, float time) {
        // Traveling luminance: one shimmer crawl along each vein.
        float shimmer = 0.5f + 0.5f * (float)Math.Sin(y * 0.24f - time * 3.2f);
        // Straight green in 0..1 lifts brighter sources by at most 16.
        float source = pixel.G * 255f / Math.Max(1, (int)pixel.A) / 255f;
        // Example with A = 255, G = 128 and shimmer 0.5: 181 + 31 + 8 ≈ 220. The result is
        // multiplied back by alpha so it stays premultiplied.
        int value = (int)Math.Round(MathHelper.Clamp(181f + shimmer * 62f + source * 16f, 0f, 255f) * pixel.A / 255f);
        return new Color(value, value, value, pixel.A);
    }
    internal static Color CoreTone(Color pixel, int layer) {
        if (pixel.A == 0) return Color.Transparent;
        // Lava pixels are stored with a fixed mid shimmer; the moving shimmer comes from the vein
        // runs drawn over them.
        if (IsLava(pixel)) return LavaTone(pixel, 0, 0);
        float source = (pixel.R * 0.2126f + pixel.G * 0.7152f + pixel.B * 0.0722f) * 255f / pixel.A;
        // Luminance is divided by alpha and remapped so higher layer indices come out brighter,
        // then capped at 210 and rescaled by alpha. Example for layer 0 with luminance 100: 19 +
        // 100 * 0.82 = 101.
        int value = (int)Math.Round(Math.Min(210f, 19 + layer * 5 + source * (0.82f + layer * 0.06f)) * pixel.A / 255f);
        return new Color(value, value, value, pixel.A);
    }

    internal static List<Vector2[]> BuildRoutes(Color[] pixels, int width, int height) {
        float Bright(int index) => pixels[index].R * 0.2126f + pixels[index].G * 0.7152f + pixels[index].B * 0.0722f;
        List<Vector2[]> routes = new();
        // An image smaller than 3x3, or a buffer whose length doesn't match the size, yields no
        // routes.
        if (width < 3 || height < 3 || pixels.Length != width * height) return routes;
        bool[] edges = new bool[pixels.Length];
        bool[] visited = new bool[pixels.Length];
        for (int y = 1; y < height - 1; y++) {
            for (int x = 1; x < width - 1; x++) {
                int i = y * width + x;
                Color pixel = pixels[i];
                float center = Bright(i);
                // Border pixels are never edges, so the four-neighbor reads stay in range. A pixel
                // qualifies when fairly opaque, not lava, and either strongly reddish or more than
                // 18 brighter than its darkest neighbor.
                edges[i] = pixel.A > 100 && !IsLava(pixel) &&
                    ((pixel.R > 150 && pixel.R - pixel.G > 55 && pixel.G > 30) || center - Math.Min(Bright(i + 1), Math.Min(Bright(i + width), Math.Min(Bright(i - 1), Bright(i - width)))) > 18f);
            }
        }
        // Pixels are scanned in row-major order, stopping once 36 routes exist; a pixel already
        // walked by any trace, kept or not, never starts another.
        for (int start = 0; start < edges.Length && routes.Count < 36; start++) {
            if (!edges[start] || visited[start]) continue;
            List<Vector2> route = new();
            int head = start; Vector2 direction = Vector2.Zero;
            // Greedy walk of up to 96 points: each step takes the unvisited edge neighbor best
            // aligned with the last step, with a 0.15 penalty on diagonals. On the first step the
            // direction is zero, so the first orthogonal neighbor in scan order wins ties: up,
            // then left, right, down.
            while (route.Count < 96) {
                visited[head] = true;
                int x = head % width, y = head / width;
                route.Add(new Vector2(x, y));
                int bestIndex = -1; float bestScore = float.MinValue; Vector2 bestDirection = Vector2.Zero;
                for (int dy = -1; dy <= 1; dy++) {
                    for (int dx = -1; dx <= 1; dx++) {
                        if (dx == 0 && dy == 0) continue;
                        int nx = x + dx, ny = y + dy;
                        if (nx < 0 || nx >= width || ny < 0 || ny >= height) continue;
                        int next = ny * width + nx;
                        if (!edges[next] || visited[next]) continue;
                        Vector2 candidate = new(dx, dy);
                        float score = Vector2.Dot(direction, candidate) - (dx != 0 && dy != 0 ? 0.15f : 0f);
                        if (score > bestScore) { bestScore = score; bestIndex = next; bestDirection = candidate; }
                    }
                }
                if (bestIndex < 0) break;
                head = bestIndex; direction = bestDirection;
            }
            // Traces shorter than 9 points are dropped, but their pixels stay visited.
            if (route.Count >= 9) routes.Add(route.ToArray());
        }
        return routes;
    }

    public override void Added(Scene scene) {
        base.Added(scene);
        // All three layers are required; any load failure aborts entry.
        layers = new RockLayer[3];
        try {
            for (int i = 0; i < layers.Length; i++)
                layers[i] = new RockLayer(GFX.Game[NativePaths[i]], i);
        } catch {
            // The layers already created hold VirtualAssets that must be released.
            Release();
            // Rethrows the original exception after cleanup so the failure still reaches the
            // caller.
            throw;
        }
    }

    // ---- simulation ---------------------------------------------------------

    private void SpawnMote() {
        // Caps live motes at 28; extra spawn requests are dropped.
        if (motes.Count >= 28) return;
        // Motes start below the 180-row view at y = 188 and burst when they rise to a target
        // height between 24 and 136.
        motes.Add(new Mote {
            Position = new Vector2(8 + Calc.NextFloat(Calc.Random, 304f), 188f),
            Speed = 17 + Calc.NextFloat(Calc.Random, 18f),
            Target = 24 + Calc.NextFloat(Calc.Random, 112f),
            Phase = Calc.NextFloat(Calc.Random, (float)Math.PI * 2f)
        });
    }

    private void Burst(Vector2 at) {
        // The ring is added on every burst; only fragments are capped, at 180 in total, so a burst
        // near the cap adds fewer than 12.
        rings.Add(new Ring { Position = at });
        for (int i = 0; i < 12 && fragments.Count < 180; i++) {
            // Twelve directions 30 degrees apart, each jittered by up to 0.2 radians.
            float angle = i * (float)Math.PI * 2f / 12f + Calc.NextFloat(Calc.Random, 0.2f);
            fragments.Add(new Fragment {
                Position = at,
                Velocity = angle.AngleToVector(12 + Calc.NextFloat(Calc.Random, 20f)),
                Life = 0.4f + Calc.NextFloat(Calc.Random, 0.4f)
            });
        }
    }

    private void ResetCrystal(int i) {
        // About 60% enter along the top edge and the rest from the right edge; all move left and
        // down, with vertical speed 0.52 to 0.77 times the horizontal.
        float diagonal = 120 + Calc.NextFloat(Calc.Random, 90f);
        crystals[i] = new Crystal {
            Position = Calc.NextFloat(Calc.Random) < 0.6f
                ? new Vector2(40 + Calc.NextFloat(Calc.Random, 300f), -12)
                : new Vector2(332f, Calc.NextFloat(Calc.Random, 145f)),
            Velocity = new Vector2(-diagonal, diagonal * (0.52f + Calc.NextFloat(Calc.Random, 0.25f))),
            Phase = Calc.NextFloat(Calc.Random, (float)Math.PI * 2f),
            Size = 1f + Calc.NextFloat(Calc.Random, 1.4f)
        };
    }

    public override void Update() {
        base.Update();
        float delta = Engine.DeltaTime;
        // The clock from before this step is kept so CrossedBeat can test the interval just
        // advanced.
        float previous = clock;
        clock += delta;
        nextMote -= delta;
        for (int i = 0; i < crystals.Length; i++) {
            crystals[i].Position += crystals[i].Velocity * delta;
            // A crystal past the left or bottom edge respawns at an entry edge.
            if (crystals[i].Position.X < -16 || crystals[i].Position.Y > 196f) ResetCrystal(i);
        }
        float heart = HeartPulse(clock, tension);
        // At full beat with tension 1, energyClock runs 1.9 times as fast as clock.
        energyClock += delta * (1f + heart * tension * 0.9f);
        // Each main beat launches a pressure wave from (160, 106), at most 4 at a time, plus two
        // extra motes.
        if (CrossedBeat(previous, clock, tension)) {
            if (pressureWaves.Count < 4)
                pressureWaves.Add(new Ring { Position = new Vector2(160f, 106f) });
            SpawnMote();
            SpawnMote();
        }
        if (nextMote <= 0) {
            // Between beats, motes also spawn every 0.24 to 0.46 seconds.
            nextMote = 0.24f + Calc.NextFloat(Calc.Random, 0.22f);
            SpawnMote();
        }
        // Iterating backwards lets RemoveAt drop expired items without skipping the next one; Mote
        // and Fragment are classes, so edits through the local variable persist.
        for (int i = motes.Count - 1; i >= 0; i--) {
            Mote mote = motes[i];
            mote.Age += delta;
            mote.Position.Y -= mote.Speed * delta * (1 + heart * tension * 0.3f);
            mote.Position.X += (float)Math.Sin(mote.Phase + mote.Age * 1.4f) * 4f * delta;
            if (mote.Position.Y <= mote.Target) { Burst(mote.Position); motes.RemoveAt(i); }
        }
        for (int i = fragments.Count - 1; i >= 0; i--) {
            Fragment fragment = fragments[i];
            fragment.Age += delta;
            fragment.Position += fragment.Velocity * delta;
            // Drag removes 1.5 times delta of the velocity each step, floored at 0 for very long
            // frames.
            fragment.Velocity *= Math.Max(0f, 1f - delta * 1.5f);
            if (fragment.Age >= fragment.Life) fragments.RemoveAt(i);
        }
        for (int i = rings.Count - 1; i >= 0; i--) { rings[i].Age += delta; if (rings[i].Age >= 0.5f) rings.RemoveAt(i); }
        for (int i = pressureWaves.Count - 1; i >= 0; i--) { pressureWaves[i].Age += delta; if (pressureWaves[i].Age >= 1.3f) pressureWaves.RemoveAt(i); }
        for (int i = 0; i < dust.Length; i++) {
            dust[i].Position += new Vector2((float)Math.Sin(clock * 0.4f + dust[i].Phase) * 2f, -dust[i].Speed) * (delta * (1f + heart * 0.4f));
            // Dust that drifts above the top is recycled to y = 184 at a new random column.
            if (dust[i].Position.Y < -4) { dust[i].Position.Y = 184f; dust[i].Position.X = Calc.NextFloat(Calc.Random, 320f); }
        }
    }

    // ---- rendering -----------------------------------------------------------

    public override void Render() {
        Vector2 camera = ((Level)Scene).Camera.Position;
        Draw.Rect(camera.X, camera.Y, 320f, 180f, Color.Black); // nothing outside the level
        // layers is null before Added completes and after Release, so no rock is drawn then.
        if (layers != null) foreach (RockLayer layer in layers) layer?.RenderLayer(camera, clock, energyClock, tension);
        float beat = HeartPulse(clock, tension);
        foreach (Ring ring in pressureWaves) {
            // The radius grows from 24 at 140 per second; the ellipse is squashed vertically to
            // 0.62 and traced with 64 segments.
            float radius = 24f + ring.Age * 140f;
            float alpha = (1 - ring.Age / 1.3f) * (0.05f + tension * 0.045f);
            Vector2 previous = camera + ring.Position + new Vector2(radius, 0);
            for (int i = 1; i <= 64; i++) {
                float angle = i * (float)Math.PI * 2f / 64f;
                Vector2 next = camera + ring.Position + new Vector2((float)Math.Cos(angle) * radius, (float)Math.Sin(angle) * radius * 0.62f);
                Draw.Line(previous, next, Color.White * alpha); previous = next;
            }
        }
        for (int i = 0; i < dust.Length; i++) {
            // Dust brightness comes in three fixed levels by index and rises with the beat.
            float alpha = (0.1f + i % 3 * 0.035f) * (1f + beat * 0.65f);
            Vector2 point = camera + dust[i].Position;
            Draw.Rect((float)Math.Round(point.X), (float)Math.Round(point.Y), 1, 1, Color.White * alpha);
        }
        foreach (Crystal crystal in crystals) {
            Vector2 point = camera + crystal.Position;
            float size = crystal.Size;
            float alpha = 0.13f + 0.09f * (0.5f + 0.5f * (float)Math.Sin(clock * 5f + crystal.Phase));
            // trail, then a tiny whole-pixel four-sided sparkle (no rotation or blur)
            Draw.Line(point - crystal.Velocity.SafeNormalize() * 7f, point, Color.White * (alpha * 0.3f));
            // A diamond 1.5 times taller than wide; the two upper edges are drawn at full alpha
            // and the lower two at half.
            Vector2 a0 = point - new Vector2(0, size * 1.5f), a1 = point + new Vector2(size, 0),
                a2 = point + new Vector2(0, size * 1.5f), a3 = point - new Vector2(size, 0);
            Draw.Line(a0, a1, Color.White * alpha); Draw.Line(a1, a2, Color.White * (alpha * 0.5f));
            Draw.Line(a2, a3, Color.White * (alpha * 0.5f)); Draw.Line(a3, a0, Color.White * alpha);
        }
        foreach (Mote mote in motes) {
            Vector2 point = camera + mote.Position;
            // Fades in over the first 0.4 seconds, then flickers and brightens with the beat.
            float alpha = Math.Min(1f, mote.Age / 0.4f) * Math.Min(1f,
                0.7f + 0.2f * (float)Math.Sin(mote.Age * 4f + mote.Phase) + beat * 0.2f);
            Draw.Line(point + new Vector2(0, 6f), point, Color.White * (alpha * 0.25f));
            Draw.Rect(point.X - 2f, point.Y - 2f, 5f, 5f, Color.White * (alpha * 0.05f));
            Draw.Rect((float)Math.Round(point.X), (float)Math.Round(point.Y), 1, 2f, Color.White * alpha);
        }
        foreach (Fragment fragment in fragments) { float alpha = 1 - fragment.Age / fragment.Life;
            Vector2 point = camera + fragment.Position;
            // A 2-pixel streak behind the fragment; the UnitY fallback gives a direction when
            // velocity is zero.
            Draw.Line(point, point - fragment.Velocity.SafeNormalize(Vector2.UnitY) * 2f, Color.White * (alpha * 0.7f)); }
        // Burst rings expand from radius 2 to 11 over their 0.5 second life while fading out.
        foreach (Ring ring in rings) Draw.Circle(camera + ring.Position, 2f + ring.Age * 18f, Color.White * ((1 - ring.Age / 0.5f) * 0.22f), 16);
    }

    /// <summary>
    /// Disposes each layer's texture and clears layers, so later calls and renders skip them.
    /// </summary>
    private void Release() { if (layers != null) { foreach (RockLayer layer in layers) layer?.Dispose(); layers = null; } }
    /// <summary>
    /// Both removal and scene end release textures; Release tolerates being called twice.
    /// </summary>
    public override void Removed(Scene scene) { Release(); base.Removed(scene); }
    public override void SceneEnd(Scene scene) { Release(); base.SceneEnd(scene); }

    private sealed class Mote { internal Vector2 Position; internal float Speed, Target, Phase, Age; }
    private sealed class Fragment { internal Vector2 Position, Velocity; internal float Age, Life; }
    private sealed class Ring { internal Vector2 Position; internal float Age; }
    private struct Crystal { internal Vector2 Position, Velocity; internal float Phase, Size; }
    private struct Dust { internal Vector2 Position; internal float Phase, Speed; }
}
