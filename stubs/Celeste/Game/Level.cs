// Stand-in for Celeste's level: rooms loaded from the map, transitions between them, the room made again after a
// death, the camera, bounds, cutscene state, the chapter's completion and drawing.
using System;
using System.Collections.Generic;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste;

public class Level : Scene {
    public Session Session;
    public Camera Camera = new();
    public Vector2 CameraOffset;
    public Rectangle Bounds;
    public bool InCutscene, Transitioning, Completed;
    public DisplacementRenderer Displacement = new();
    public ScreenWipe Wipe;
    public SolidTiles SolidTiles;
    public BackgroundTiles BgTiles;
    RenderTarget2D gameplay;
    List<Entity> leaving;
    Vector2 playerFrom, playerTo, cameraFrom, cameraTo;
    float transitionTime, deadTime, completedTime;
    const float TransitionLength = 0.5f, RespawnDelay = 1f, CompleteDelay = 1.5f;

    public Level(Session session) => Session = session;

    public bool FrozenOrPaused => Paused || Engine.FreezeTimer > 0f;
    public Player Player => Tracker.GetEntity<Player>();

    public void LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false) =>
        On.Celeste.Level.CallLoadLevel(this, playerIntro, isFromLoader, (self, intro, fromLoader) => self.Load(intro));

    void Load(Player.IntroTypes intro) {
        LevelData room = Session.LevelData;
        Bounds = room.Bounds;
        Add(SolidTiles = new SolidTiles(room));
        Add(BgTiles = new BackgroundTiles(room));
        foreach (EntityData data in room.Entities) AddEntity(data, room);
        foreach (EntityData data in room.Triggers) AddEntity(data, room);
        Player player = Player ?? (Player)Entities.ToAdd.Find(e => e is Player);
        if (player == null) {
            Vector2 spawn = Session.RespawnPoint is Vector2 at && Bounds.Contains(at) ? at
                : room.Spawns.Count > 0 ? room.Spawns[0] : room.Position;
            Session.RespawnPoint = spawn;
            Add(player = new Player(spawn));
        }
        player.IntroType = intro;
        Camera.Position = CameraFor(player.Center);
    }

    void AddEntity(EntityData data, LevelData room) {
        if (Everest.EntityTypes.TryGetValue(data.Name, out Type type))
            Add((Entity)Activator.CreateInstance(type, data, room.Position));
        else Logger.Log(LogLevel.Warn, "Level", "Skipped unknown entity " + data.Name + " in room " + room.Name);
    }

    // The room's entities: all but the Global ones and the one kept.
    List<Entity> RoomEntities(Entity keep) {
        var entities = new List<Entity>(Entities);
        entities.AddRange(Entities.ToAdd);
        entities.RemoveAll(e => e == keep || e.TagCheck(Tags.Global));
        return entities;
    }

    // The room's non-Global entities leave; the player is placed at the other room's position + offset.
    public void TeleportTo(Player player, string nextLevel, Player.IntroTypes introType, Vector2? offset = null) {
        foreach (Entity e in RoomEntities(player)) Remove(e);
        UpdateLists();
        Session.Level = nextLevel;
        Session.FirstLevel = false;
        LevelData room = Session.LevelData;
        player.Position = room.Position + (offset ?? (room.Spawns.Count > 0 ? room.Spawns[0] - room.Position : Vector2.Zero));
        player.ZeroRemainderX();
        player.ZeroRemainderY();
        Session.RespawnPoint = player.Position;
        LoadLevel(introType);
    }

    public override void Update() => On.Celeste.Level.CallUpdate(this, self => self.UpdateBody());

    void UpdateBody() {
        if (Completed && (completedTime += Engine.RawDeltaTime) >= CompleteDelay && Engine.Scene == this)
            Engine.Scene = new Overworld(Session.Area);
        if (Transitioning) {
            UpdateTransition();
            return;
        }
        base.Update();
        Player player = Player;
        if (player == null) return;
        if (player.Dead && (deadTime += Engine.DeltaTime) >= RespawnDelay) Reload();
        else if (!InCutscene) Camera.Position = CameraFor(player.Center);
    }

    // A while after a death the room's non-Global entities are made again, with a new player at the respawn point.
    void Reload() {
        deadTime = 0f;
        foreach (Entity e in RoomEntities(null)) Remove(e);
        UpdateLists();
        LoadLevel(Player.IntroTypes.None);
        UpdateLists();
    }

    LevelData RoomAt(Vector2 point) => Session.MapData.Levels.Find(room => room != Session.LevelData && room.Bounds.Contains(point));

    // Into the room beyond the edge: it is loaded at once, the camera pans to it while the player is carried
    // over the edge, and only then do the old room's non-Global entities leave.
    void BeginTransition(Player player, LevelData next) {
        leaving = RoomEntities(player);
        Transitioning = true;
        transitionTime = 0f;
        playerFrom = player.Position;
        Rectangle to = next.Bounds;
        playerTo = new Vector2(MathHelper.Clamp(player.X, to.Left + 8, to.Right - 8), MathHelper.Clamp(player.Y, to.Top + 16, to.Bottom - 4));
        cameraFrom = Camera.Position;
        Session.Level = next.Name;
        Session.FirstLevel = false;
        LoadLevel(Player.IntroTypes.Transition);
        cameraTo = CameraFor(playerTo + player.Center - player.Position);
        Camera.Position = cameraFrom;
        Vector2? respawn = null;
        foreach (Vector2 spawn in next.Spawns)
            if (respawn == null || Vector2.Distance(spawn, playerTo) < Vector2.Distance(respawn.Value, playerTo)) respawn = spawn;
        Session.RespawnPoint = respawn ?? playerTo;
    }

    // While a transition runs only TransitionUpdate-tagged entities update.
    void UpdateTransition() {
        TimeActive += Engine.DeltaTime;
        UpdateLists();
        foreach (Entity e in Entities)
            if (e.Active && e.Scene == this && e.TagCheck(Tags.TransitionUpdate)) e.Update();
        float t = Math.Min(1f, (transitionTime += Engine.DeltaTime) / TransitionLength);
        Camera.Position = Vector2.Lerp(cameraFrom, cameraTo, Ease.CubeOut(t));
        Player player = Player;
        if (player != null) player.Position = Vector2.Lerp(playerFrom, playerTo, t);
        if (t >= 1f) {
            foreach (Entity e in leaving) Remove(e);
            leaving = null;
            player?.ZeroRemainderX();
            player?.ZeroRemainderY();
            Transitioning = false;
        }
        UpdateLists();
    }

    public void EnforceBounds(Player player) =>
        On.Celeste.Level.CallEnforceBounds(this, player, (self, p) => self.KeepInBounds(p));

    // Over an edge with a room beyond it the level moves into that room; otherwise walls left, right and at the
    // top, and below the bottom the player dies.
    void KeepInBounds(Player player) {
        if (player.Dead || Transitioning) return;
        Vector2 edge = player.Left < Bounds.Left ? -Vector2.UnitX : player.Right > Bounds.Right ? Vector2.UnitX
            : player.Top < Bounds.Top ? -Vector2.UnitY : player.Bottom > Bounds.Bottom ? Vector2.UnitY : Vector2.Zero;
        if (edge != Vector2.Zero && RoomAt(player.Center + edge * 8f) is LevelData next) {
            BeginTransition(player, next);
            return;
        }
        if (player.Left < Bounds.Left) {
            player.Left = Bounds.Left;
            player.Speed.X = Math.Max(0f, player.Speed.X);
        } else if (player.Right > Bounds.Right) {
            player.Right = Bounds.Right;
            player.Speed.X = Math.Min(0f, player.Speed.X);
        }
        if (player.Top < Bounds.Top) {
            player.Top = Bounds.Top;
            player.Speed.Y = Math.Max(0f, player.Speed.Y);
        } else if (player.Top > Bounds.Bottom) player.Die(-Vector2.UnitY);
    }

    internal Vector2 CameraFor(Vector2 center) {
        Vector2 at = center + CameraOffset - new Vector2(160f, 90f);
        return new Vector2(MathHelper.Clamp(at.X, Bounds.Left, Math.Max(Bounds.Left, Bounds.Right - 320)),
            MathHelper.Clamp(at.Y, Bounds.Top, Math.Max(Bounds.Top, Bounds.Bottom - 180)));
    }

    public void Shake(float time = 0.3f) { }

    // The stand-in never zooms.
    public void ResetZoom() { }

    // The chapter's stats go to the save data; a moment later the level gives way to the chapter panel.
    public void CompleteArea(bool spotlightWipe = true, bool skipScreenWipe = false, bool skipCompleteScreen = false) {
        if (Completed) return;
        Completed = true;
        SaveData.Instance.RegisterCompletion(Session);
    }

    // Gameplay at 320x180 through the camera, then HUD-tagged entities at 1920x1080.
    // Gameplay is drawn at 320x180 and scaled up to the back buffer; the HUD is drawn over it at 1920x1080.
    public override void Render() {
        GraphicsDevice device = Engine.Instance.GraphicsDevice;
        gameplay ??= new RenderTarget2D(device, 320, 180);
        device.SetRenderTarget(gameplay);
        device.Clear(Color.Black);
        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp,
            DepthStencilState.None, RasterizerState.CullNone, null, Camera.Matrix);
        Entities.RenderExcept(Tags.HUD);
        Draw.SpriteBatch.End();
        device.SetRenderTarget(null);
        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.PointClamp, null, null);
        Draw.SpriteBatch.Draw(gameplay, new Rectangle(0, 0, device.PresentationParameters.BackBufferWidth,
            device.PresentationParameters.BackBufferHeight), Color.White);
        Draw.SpriteBatch.End();
        HiresRenderer.BeginRender();
        Entities.RenderOnly(Tags.HUD);
        HiresRenderer.EndRender();
    }

    public override void End() {
        base.End();
        gameplay?.Dispose();
    }
}

public class LevelLoader : Scene {
    readonly Session session;
    Level level;

    public LevelLoader(Session session) => this.session = session;

    public override void Update() {
        if (level != null) return;
        level = new Level(session);
        level.LoadLevel(Player.IntroTypes.None, true);
        Engine.Scene = level;
    }
}

// Displacement, screen wipes: nothing happens, there are no shaders.
public class DisplacementRenderer {
    public void AddBurst(Vector2 position, float duration, float radiusFrom, float radiusTo, float alpha = 1f,
        Ease.Easer alphaEaser = null, Ease.Easer radiusEaser = null) { }
}

public class ScreenWipe {
    public void Cancel() { }
}

// Tiles from a room's tile string: rows split by '\n', any char but '0' and ' ' is an 8x8 tile.
public class SolidTiles : Solid {
    public TileGrid Tiles;

    public SolidTiles(LevelData room) : base(room.Position, 0f, 0f, true) {
        Depth = -10000;
        Add(Tiles = BackgroundTiles.Build(room, room.Solids, Color.DimGray));
        var grid = new Grid(Tiles.Tiles.Columns, Tiles.Tiles.Rows, 8f, 8f);
        Collider = grid;
        for (int x = 0; x < Tiles.Tiles.Columns; x++)
            for (int y = 0; y < Tiles.Tiles.Rows; y++)
                grid[x, y] = Tiles.Tiles[x, y] != null;
    }
}

public class BackgroundTiles : Entity {
    public TileGrid Tiles;

    public BackgroundTiles(LevelData room) : base(room.Position) {
        Depth = 10000;
        Collidable = false;
        Add(Tiles = Build(room, room.Bg, new Color(40, 40, 56)));
    }

    internal static TileGrid Build(LevelData room, string tiles, Color color) {
        Rectangle size = room.TileBounds;
        var grid = new TileGrid(8, 8, size.Width, size.Height);
        string[] rows = (tiles ?? "").Replace("\r", "").Split('\n');
        MTexture tile = null;
        for (int y = 0; y < Math.Min(rows.Length, size.Height); y++)
            for (int x = 0; x < Math.Min(rows[y].Length, size.Width); x++)
                if (rows[y][x] != '0' && rows[y][x] != ' ')
                    grid.Tiles[x, y] = tile ??= new MTexture(VirtualContent.CreateTexture("tiles", 8, 8, color));
        return grid;
    }
}
