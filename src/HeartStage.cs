/*
 * Draws a lit sanctum for a room: solid tiles become black shapes whose exposed edges are lit from
 * a point light, and visible entities become black silhouettes that cast stretched, fading shadows
 * onto the tile tops below them. A HUD mask darkens the screen with the same falloff, since
 * HeartSanctumLight and HeartSanctumMask both use Anchor and StrengthAt. HeartSeamMist draws a
 * swaying mist column centred on tile seams in the room and releases rising wisps when the player
 * leaves it. HeartStageRooms works out a room's name, either caught by a LevelData constructor
 * hook or read back from the map binary by room position. Its Configure method then sets flags and
 * adds mist, cutscene, music, backdrop and foreground entities according to that name.
 */
using Celeste.Mod.Entities;
using Celeste.Mod.UI;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Celeste.Mod.LastCelesteMountain;

/// <summary>
/// Silhouette renderer for one room, built from the room's Solids tile string; a tile counts as
/// solid unless it is '0' or a space.
/// </summary>
internal sealed class HeartSanctumLight : Entity
{
    private readonly string[] rows;
    private readonly Vector2 origin;
    /// <summary>
    /// Solid cells with no solid cell directly above; they serve as the floors that entity shadows
    /// land on.
    /// </summary>
    private readonly List<Vector2> surfaces = new();
    private readonly List<Vector2> cells = new();
    /// <summary>
    /// Cache of each texture cut into vertical slices two pixels wide, built once per texture by
    /// Strips.
    /// </summary>
    private readonly Dictionary<MTexture, MTexture[]> shadowStrips = new();

    internal HeartSanctumLight(LevelData room)
    {
        Depth = -10002;
        // Room top-left corner in world pixels; tile coordinates are converted using 8-pixel
        // tiles.
        origin = new Vector2(room.TileBounds.X * 8, room.TileBounds.Y * 8);
        // Carriage returns are removed, because a leftover '\r' would count as a solid tile. Null
        // Solids gives a single empty row.
        rows = (room.Solids ?? "").Replace("\r", "").Split('\n');
        for (int y = 0; y < rows.Length; y++)
            for (int x = 0; x < rows[y].Length; x++)
                if (Solid(x, y))
                {
                    Vector2 position = origin + new Vector2(x * 8f, y * 8f);
                    cells.Add(position);
                    // The top row always counts as a surface, since Solid reports false above row
                    // 0.
                    if (!Solid(x, y - 1)) surfaces.Add(position);
                }
    }

    /// <summary>
    /// Anything outside the grid or past the end of a short row counts as empty.
    /// </summary>
    private bool Solid(int x, int y) => y >= 0 && y < rows.Length && x >= 0 && x < rows[y].Length
        && rows[y][x] != '0' && rows[y][x] != ' ';

    internal static Vector2 Anchor(Level level)
    {
        // Uses the final heart's sprite render position first, then the heart's position. With no
        // heart, it falls back to the room's horizontal centre at FinalHeartY.
        BlackCrystalHeart heart = level.Entities.OfType<BlackCrystalHeart>().FirstOrDefault(h => h.FinalHeart);
        return heart?.Sprite?.RenderPosition ?? (heart?.Position
            ?? level.Session.LevelData.Position + new Vector2(level.Bounds.Width / 2f, HeartEndingRooms.FinalHeartY));
    }

    /// <summary>
    /// Same falloff as StrengthAt, but measured from a fixed point in room-local coordinates.
    /// </summary>
    internal static float Strength(Vector2 local) => StrengthAt(local, new Vector2(160f, HeartEndingRooms.FinalHeartY));

    internal static float StrengthAt(Vector2 local, Vector2 source)
    {
        // Gaussian falloff exp(-d²/30000), multiplied by a fade that runs from full at 150 px to
        // zero at 220 px. At d=100 this gives about 0.72. At d=185 it gives exp(-1.14)≈0.32 ×
        // (1-0.5) ≈ 0.16. At 220 px or more it gives 0.
        float distanceSquared = Vector2.DistanceSquared(local, source);
        float horizontal = (float)Math.Sqrt(distanceSquared);
        return (float)Math.Exp(-distanceSquared / 30000f) * (1f - Ease.SineInOut(Math.Clamp((horizontal - 150f) / 70f, 0f, 1f)));
    }

    internal static Vector2 ShadowTip(Vector2 edge, Vector2 light, float floor)
    {
        // Projects an edge point away from the light onto the floor line. The vertical gap is held
        // at 8 or more to avoid blow-up, and the factor is at least 1. With light (0,0), edge
        // (10,20) and floor 60, the factor is 3 and the tip is (30,60).
        float vertical = Math.Max(8f, edge.Y - light.Y);
        return new Vector2(light.X + (edge.X - light.X) * Math.Max(1f, (floor - light.Y) / vertical), floor);
    }

    /// <summary>
    /// Finds the highest surface in the 8-pixel column containing x that lies at or below below-1;
    /// the 1-pixel slack still matches feet resting exactly on a tile top. Returns positive
    /// infinity when no surface exists.
    /// </summary>
    internal float Floor(float x, float below)
    {
        float floor = float.PositiveInfinity;
        foreach (Vector2 surface in surfaces)
            if (x >= surface.X && x < surface.X + 8f && surface.Y >= below - 1f)
                floor = Math.Min(floor, surface.Y);
        return floor;
    }

    internal bool Occluded(Vector2 point, Vector2 source)
    {
        // Marches from the light toward the point in about 2-pixel steps, sampling only strictly
        // between the two ends. A 20-pixel distance gives 10 steps sampled at 10% to 90% of the
        // way. The tile containing the point itself is ignored.
        Vector2 start = (point - origin) / 8f;
        int startX = (int)Math.Floor(start.X), startY = (int)Math.Floor(start.Y);
        int steps = Math.Max(1, (int)Math.Ceiling(Vector2.Distance(point, source) / 2f));
        for (int step = 1; step < steps; step++)
        {
            Vector2 cell = (Vector2.Lerp(source, point, step / (float)steps) - origin) / 8f;
            int x = (int)Math.Floor(cell.X), y = (int)Math.Floor(cell.Y);
            if ((x != startX || y != startY) && Solid(x, y)) return true;
        }
        return false;
    }

    private MTexture[] Strips(MTexture texture)
    {
        if (shadowStrips.TryGetValue(texture, out MTexture[] strips)) return strips;
        // Cuts the texture into ceil(width/2) slices, so a 5-pixel texture gives slices 2, 2 and 1
        // pixels wide.
        strips = new MTexture[(texture.Width + 1) / 2];
        for (int x = 0; x < strips.Length; x++)
            strips[x] = texture.GetSubtexture(x * 2, 0, Math.Min(2, texture.Width - x * 2), texture.Height, null);
        shadowStrips[texture] = strips;
        return strips;
    }

    /// <summary>
    /// Draws the player as a pure black shape through the draw callback. The finally block puts
    /// back position, scale, hair and image colours even if draw throws.
    /// </summary>
    internal static void RenderPlayer(Player player, Action draw)
    {
        PlayerSprite sprite = player.Sprite;
        Vector2 position = sprite.Position, scale = sprite.Scale;
        Color hair = player.Hair.Color, border = player.Hair.Border;
        List<KeyValuePair<Image, Color>> images = new();
        foreach (Component component in player.Components)
            if (component is Image image) images.Add(new KeyValuePair<Image, Color>(image, image.Color));
        try
        {
            sprite.RenderPosition = Calc.Floor(sprite.RenderPosition);
            // Facing is -1 or 1, so this mirrors the sprite for left-facing players.
            sprite.Scale = new Vector2(scale.X * (int)player.Facing, scale.Y);
            foreach (KeyValuePair<Image, Color> pair in images) pair.Key.Color = Color.Black;
            player.Hair.Color = player.Hair.Border = Color.Black;
            draw();
        }
        finally
        {
            sprite.Position = position;
            sprite.Scale = scale;
            player.Hair.Color = hair;
            player.Hair.Border = border;
            foreach (KeyValuePair<Image, Color> pair in images) pair.Key.Color = pair.Value;
        }
    }

    /// <summary>
    /// Three passes in order: fill every solid cell black, add lit lines on exposed edges, then
    /// draw entity silhouettes and their shadows.
    /// </summary>
    public override void Render()
    {
        Level level = (Level)Scene;
        Vector2 source = Anchor(level);

        void Edge(Vector2 a, Vector2 b, Vector2 normal)
        {
            Vector2 midpoint = (a + b) * 0.5f;
            // Cosine between the edge's outward normal and the direction to the light; edges
            // facing away get zero and are skipped.
            float incidence = Math.Max(0f, Vector2.Dot(Calc.SafeNormalize(source - midpoint), normal));
            // The occlusion test starts just inside the edge's own tile, so Occluded skips that
            // tile and only other tiles can block the light.
            if (incidence <= 0f || Occluded(midpoint - normal * 0.1f, source)) return;
            float brightness = StrengthAt(midpoint, source) * incidence;
            Draw.Line(a, b, Color.White * (brightness * 0.85f));
        }

        // Filled before any edge is drawn, so edge lines lie over the black cells and are not
        // covered by a neighbour.
        foreach (Vector2 cell in cells)
            Draw.Rect(cell.X, cell.Y, 8f, 8f, Color.Black);
        foreach (Vector2 cell in cells)
        {
            int column = (int)((cell.X - origin.X) / 8f), row = (int)((cell.Y - origin.Y) / 8f);
            // Each side with no solid neighbour is lit: top, left, right, bottom, each with its
            // outward normal.
            if (!Solid(column, row - 1)) Edge(cell, cell + new Vector2(8f, 0f), -Vector2.UnitY);
            if (!Solid(column - 1, row)) Edge(cell, cell + new Vector2(0f, 8f), -Vector2.UnitX);
            if (!Solid(column + 1, row)) Edge(cell + new Vector2(8f, 0f), cell + new Vector2(8f, 8f), Vector2.UnitX);
            if (!Solid(column, row + 1)) Edge(cell + new Vector2(0f, 8f), cell + new Vector2(8f, 8f), Vector2.UnitY);
        }

        foreach (Entity entity in level.Entities)
        {
            // The heart and this renderer are excluded, so neither gets a silhouette or a shadow.
            if (!entity.Visible || ReferenceEquals(entity, this) || entity is BlackCrystalHeart) continue;
            Image sprite = entity is Player player ? player.Sprite
                : entity is BadelineDummy dummy ? dummy.Sprite
                : entity.Get<Sprite>() ?? entity.Get<Image>();
            PlayerHair hair = entity is Player p ? p.Hair : (entity as BadelineDummy)?.Hair;

            // Players are not silhouetted in this pass. Other entities have their hair and visible
            // images drawn black, with each colour restored in finally.
            if (entity is not Player)
            {
                if (hair != null)
                {
                    Color color = hair.Color;
                    try { hair.Color = Color.Black; hair.Render(); }
                    finally { hair.Color = color; }
                }

                foreach (Component component in entity.Components)
                    if (component is Image image && image.Visible)
                    {
                        Color color = image.Color;
                        try { image.Color = Color.Black; image.Render(); }
                        finally { image.Color = color; }
                    }
            }

            if (sprite?.Texture == null || !sprite.Visible) continue;
            float entityX = sprite.RenderPosition.X;
            // Shadows start from the player's hitbox bottom, or from the entity's position for
            // anything else.
            float feet = entity is Player bodyFeet ? bodyFeet.Bottom : entity.Position.Y;
            // Per-echo sideways shift that grows with distance from the light, capped at ±2.2. At
            // 130 px right of the light, drift is 2, so echo 7 sits 2×7×3 = 42 px further right.
            float drift = Math.Clamp((entityX - source.X) / 65f, -2.2f, 2.2f);
            MTexture[] strips = Strips(sprite.Texture);
            for (int echo = 0; echo < 8; echo++)
            {
                // Applies facing so player shadows mirror with the sprite, and widens each echo by
                // 5%.
                float width = sprite.Scale.X * (entity is Player facing ? (int)facing.Facing : 1) * (1f + echo * 0.05f);
                float echoX = entityX + drift * echo * 3f;
                for (int index = 0; index < strips.Length; index++)
                {
                    // World x of this slice's left side, measured from the sprite origin and
                    // scaled by the echo width.
                    float x = echoX + (index * 2 - sprite.Origin.X) * width;
                    float floor = Floor(x, feet);
                    // Slices with no surface beneath them get no shadow.
                    if (float.IsPositiveInfinity(floor)) continue;
                    float brightness = StrengthAt(new Vector2(x, floor), source);
                    // Echoes fade from full opacity at echo 0 to 0.3 at echo 7.
                    float ghost = 1f - echo / 10f;
                    // The origin is at the slice bottom and the vertical scale is 0.16, so each
                    // slice becomes a thin flattened band resting 2 px below the surface top;
                    // later echoes sit slightly lower.
                    strips[index].Draw(new Vector2(x, floor + 2f + echo * 0.35f),
                        new Vector2(0f, sprite.Texture.Height), Color.Black * (brightness * 0.45f * ghost),
                        new Vector2(width, 0.16f), 0f);
                }
            }
        }
    }
}

/// <summary>
/// Screen-space darkness on the HUD layer, matching the light falloff.
/// </summary>
internal sealed class HeartSanctumMask : Entity
{
    internal HeartSanctumMask()
    {
        Tag = Tags.HUD;
        Depth = 10000;
    }

    public override void Render()
    {
        // While the ending cutscene reports credits, the whole 1920×1080 HUD is covered in black.
        if (HeartEndingCutscene.Current?.IsCredits == true)
        {
            Draw.Rect(0f, 0f, 1920f, 1080f, Color.Black);
            return;
        }
        Level level = (Level)Scene;
        Vector2 camera = level.Camera.Position;
        Vector2 source = HeartSanctumLight.Anchor(level);
        // Samples the 320×180 view in 2×2 blocks at each block's centre and scales by 6 to HUD
        // pixels.
        for (int y = 0; y < 180; y += 2)
            for (int x = 0; x < 320; x += 2)
            {
                float brightness = HeartSanctumLight.StrengthAt(camera + new Vector2(x + 1, y + 1), source);
                // StrengthAt never exceeds 1, so nearly every block gets some darkness, with
                // opacity 1 minus brightness.
                if (brightness < 1f) Draw.Rect(x * 6f, y * 6f, 12f, 12f, Color.Black * (1f - brightness));
            }
    }
}

/// <summary>
/// Mist column spanning the tile seams of a transition room; it bursts into wisps when the player
/// leaves it.
/// </summary>
public sealed class HeartSeamMist : Entity
{
    private readonly Rectangle bounds;
    /// <summary>
    /// Last frame's player and whether it was inside, used to detect the frame on which it leaves.
    /// </summary>
    private Player trackedPlayer;
    private bool wasInside;
    private float clock;
    private readonly List<Wisp> wisps = new();

    public HeartSeamMist(LevelData room)
    {
        bounds = SeamBounds(room);
        Depth = -20000;
    }

    internal static Rectangle SeamBounds(LevelData room)
    {
        List<float> seams = new();
        // In each row, takes the last old tile and the first new tile, if that tile lies 1 to 4
        // tiles to the right. It records the pixel midpoint of the gap: with a=10 and b=12, that
        // is (10+1+12)×4 = 92, halfway between 88 and 96.
        void Collect(string text, char oldTile, char newTile)
        {
            foreach (string row in (text ?? "").Replace("\r", "").Split('\n'))
            {
                int a = row.LastIndexOf(oldTile), b = row.IndexOf(newTile);
                if (a >= 0 && b > a && b - a <= 4) seams.Add((a + 1 + b) * 4.0f);
            }
        }

        Collect(room.Solids, 'u', HeartTileEffects.TileID);
        Collect(room.Bg, 'v', HeartBackgroundEffects.TileID);

        // With no seams found, the column is centred on the room.
        float left = room.Bounds.Width * 0.5f, right = left;
        if (seams.Count > 0)
        {
            left = float.MaxValue; right = float.MinValue;
            foreach (float seam in seams) { left = Math.Min(left, seam); right = Math.Max(right, seam); }
        }

        // Width is the seam spread plus 24 px on each side, at least 64. Seams at 92 and 100 give
        // width 64 spanning 64..128 relative to the room. Vertically the column overhangs the room
        // by 12 px at top and bottom.
        int width = (int)Math.Ceiling(Math.Max(64f, right - left + 48f));
        return new Rectangle(room.Bounds.Left + (int)Math.Round(((left + right - width) * 0.5f)),
            room.Bounds.Top - 12, width, room.Bounds.Height + 24);
    }

    internal bool Contains(Vector2 point) => bounds.Contains((int)Math.Floor(point.X), (int)Math.Floor(point.Y));
    internal int ParticleCount => wisps.Count;

    internal void Burst(Vector2 center, Vector2 speed)
    {
        // Adds up to 18 wisps per burst and stops once 144 exist.
        for (int index = 0; index < 18 && wisps.Count < 144; index++)
        {
            float angle = Calc.NextFloat(Calc.Random, MathHelper.TwoPi);
            wisps.Add(new Wisp
            {
                Position = center + Calc.AngleToVector(angle, Calc.NextFloat(Calc.Random, 5f)),
                Velocity = Calc.AngleToVector(angle, 8f + Calc.NextFloat(Calc.Random, 18f)) + speed * 0.06f
                    - new Vector2(0f, 10f),
                Life = 0.5f + Calc.NextFloat(Calc.Random, 0.55f),
                Phase = angle,
            });
        }
    }

    public override void Update()
    {
        base.Update();
        clock += Engine.DeltaTime;
        Player player = ((Level)Scene).Tracker.GetEntity<Player>();
        bool inside = player != null && !player.Dead && Contains(player.Center);
        // Bursts only when the same living player goes from inside to outside. A new player
        // instance resets tracking without a burst.
        if (player == trackedPlayer && player != null && !player.Dead && wasInside && !inside)
            Burst(player.Center, player.Speed);
        trackedPlayer = player; wasInside = inside;

        // Iterates backwards so RemoveAt does not skip the next wisp.
        for (int index = wisps.Count - 1; index >= 0; index--)
        {
            Wisp wisp = wisps[index];
            wisp.Age += Engine.DeltaTime;
            if (wisp.Age >= wisp.Life) wisps.RemoveAt(index);
            else { wisp.Position += wisp.Velocity * Engine.DeltaTime; wisp.Velocity.Y -= 8f * Engine.DeltaTime; }
        }
    }

    public override void Render()
    {
        Camera camera = ((Level)Scene).Camera;
        // Limits the rows to the visible camera span with a few pixels of margin.
        float top = Math.Max(bounds.Top, camera.Y - 4f), bottom = Math.Min(bounds.Bottom, camera.Y + 184f);
        for (float y = top; y < bottom; y += 3f)
        {
            // Two sine waves shift each 3-pixel row sideways by up to 4.5 px.
            float drift = (float)Math.Sin(y * 0.055f + clock * 0.65f) * 3f + (float)Math.Sin(y * 0.13f - clock * 0.4f) * 1.5f;
            for (int x = 0; x < bounds.Width; x += 2)
            {
                // Opacity eases in over 18 px at each side of the column.
                float edge = Math.Clamp(Math.Min(x, bounds.Width - x - 2) / 18f, 0f, 1f);
                // Grey level varies around 93 by up to ±15, moving over time.
                float shade = 93f + 10f * (float)Math.Sin(x * 0.2f + y * 0.08f - clock * 0.7f) + 5f * (float)Math.Sin(y * 0.19f + clock);
                Draw.Rect((float)Math.Floor(bounds.Left + x + drift), y, 2f, 3f,
                    new Color((int)shade, (int)shade, (int)shade) * (0.98f * Ease.SineInOut(edge)));
            }
        }

        foreach (Wisp wisp in wisps)
        {
            // Remaining life fraction, which fades a faint 3×3 halo and a bright 1×1 core.
            float life = 1f - wisp.Age / wisp.Life;
            Vector2 center = wisp.Position + new Vector2((float)Math.Sin(wisp.Phase + wisp.Age * 6f) * 2f, 0f);
            Draw.Rect((float)Math.Round(center.X) - 1f, (float)Math.Round(center.Y) - 1f, 3f, 3f,
                new Color(131, 136, 145) * (life * 0.12f));
            Draw.Rect((float)Math.Round(center.X), (float)Math.Round(center.Y), 1f, 1f,
                new Color(198, 204, 211) * (life * 0.8f));
        }
    }

    /// <summary>
    /// A class rather than a struct, so updating an item taken from the list changes the stored
    /// wisp.
    /// </summary>
    private sealed class Wisp
    {
        internal Vector2 Position;
        internal Vector2 Velocity;
        internal float Age;
        internal float Life;
        internal float Phase;
    }
}

internal static class HeartStageRooms
{
    private sealed class Label { internal string Name; }
    /// <summary>
    /// Weak tables, so names and parsed maps do not keep LevelData or MapData alive.
    /// </summary>
    private static readonly ConditionalWeakTable<LevelData, Label> names = new();
    private sealed class MapLabels { internal readonly Dictionary<Point, string> Names = new(); }
    private static readonly ConditionalWeakTable<MapData, MapLabels> maps = new();

    internal static void Remember(LevelData room, string name)
    {
        // Keeps the text before any ':' and drops a leading "lvl_", so "lvl_fin_a:x" becomes
        // "fin_a".
        name = (name ?? "").Split(':')[0];
        if (name.StartsWith("lvl_", StringComparison.Ordinal)) name = name.Substring(4);
        names.GetOrCreateValue(room).Name = name;
    }

    internal static string CapturedName(LevelData room) => names.TryGetValue(room, out Label label) ? label.Name : null;

    internal static void LoadRoom(On.Celeste.LevelData.orig_ctor orig, LevelData room, BinaryPacker.Element data)
    {
        // The original constructor runs first so the room is fully built before its name is
        // stored.
        orig(room, data);
        Remember(room, data.Attr("name", ""));
    }

    internal static bool IsTransition(string name) => name == "mid_to_fin" || name == "to_fin";
    internal static bool IsFinal(string name) => name != null && name.StartsWith("fin_", StringComparison.Ordinal);

    internal static string RoomName(Level level)
    {
        LevelData room = level.Session.LevelData;
        string captured = CapturedName(room);
        if (captured != null) return captured;
        // Used when the hook did not capture a name. The map binary is parsed once per MapData,
        // and room names are keyed by each room's x and y. On failure it logs, and the empty table
        // makes the lookup fall back to room.Name.
        string name = maps.GetValue(level.Session.MapData, map =>
        {
            MapLabels labels = new MapLabels();
            try
            {
                BinaryPacker.Element levels = BinaryPacker.FromBinary(map.Filepath)
                    .Children.FirstOrDefault(child => child.Name == "levels");
                if (levels != null) foreach (BinaryPacker.Element child in levels.Children)
                    labels.Names[new Point((int)child.AttrFloat("x", 0f), (int)child.AttrFloat("y", 0f))]
                        = child.Attr("name", "");
            }
            catch (Exception exception)
            {
                Logger.Log(LogLevel.Warn, "LastCelesteMountainHelper",
                    "Could not recover heart room names: " + exception.Message);
            }
            return labels;
        }).Names.TryGetValue(new Point(room.Bounds.X, room.Bounds.Y), out string recovered)
            ? recovered : room.Name;
        // Stores the name in normalised form so later calls return it directly.
        Remember(room, name);
        return CapturedName(room);
    }

    internal static bool IsIndoor(Level level)
    {
        // Guards against missing sessions, out-of-range area IDs and maps outside the
        // LastCelesteMountain SID prefix.
        if (level?.Session == null || AreaData.Areas == null
            || level.Session.Area.ID < 0 || level.Session.Area.ID >= AreaData.Areas.Count
            || !(level.Session.Area.GetSID()?.StartsWith("LastCelesteMountain/", StringComparison.Ordinal) ?? false))
            return false;
        string name = RoomName(level);
        return IsTransition(name) || IsFinal(name) || HeartEndingRooms.IsSanctum(name);
    }

    internal static void Configure(Level level)
    {
        string name = RoomName(level);
        // Only transition, final and sanctum rooms are changed; all other rooms are left alone.
        if (!IsTransition(name) && !IsFinal(name) && !HeartEndingRooms.IsSanctum(name)) return;
        // Silences ambience, stops wind, pauses mountain music and removes midpoint darkness
        // before the heart rooms take over.
        if (Audio.AudioInitialized) Audio.SetAmbience(null);
        MidpointWind.Current?.Shutdown();
        level.Session.SetFlag(MountainMusic.PauseFlag, true);
        level.Session.SetFlag(MidpointRooms.DarknessFlag, false);
        level.Session.SetFlag(MidpointDarkness.LargeLightFlag, false);
        MidpointDarkness.Current?.RemoveSelf();
        HeartEndingRooms.Configure(level);
        // Checking pending additions stops a second call in the same frame from adding a
        // duplicate.
        if (IsTransition(name) && !level.Entities.ToAdd.OfType<HeartSeamMist>().Any())
            level.Add(new HeartSeamMist(level.Session.LevelData));
        // Starts the final cutscene when it should begin and none is running. Otherwise a final
        // room only makes sure the final music is playing.
        if (HeartFinalCutscene.ShouldBegin(name, level.Session.GetFlag(HeartFinalCutscene.SeenFlag))
            && HeartFinalCutscene.Current == null)
            level.Add(new HeartFinalCutscene(level));
        else if (IsFinal(name) && HeartFinalCutscene.Current == null) HeartFinalMusic.Ensure(level);
        if (IsFinal(name) && !level.Entities.ToAdd.OfType<HeartCoreBackdrop>().Any())
            level.Add(new HeartCoreBackdrop(HeartCoreBackdrop.TensionForRoom(name)));
        // The foreground checks both live and pending entities, so it is added at most once.
        if (IsFinal(name) && !level.Entities.OfType<HeartCrystalForeground>().Any() && !level.Entities.ToAdd.OfType<HeartCrystalForeground>().Any())
            level.Add(new HeartCrystalForeground());
    }
}
