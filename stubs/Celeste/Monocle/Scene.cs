// Stand-in for Monocle (Celeste's engine): Scene, its entity list and tags.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle;

public class Scene {
    public bool Paused;
    public float TimeActive;
    public event Action OnEndOfFrame;

    public Scene() {
        Tracker = new Tracker(this);
        Entities = new EntityList(this);
    }

    public Tracker Tracker { get; }
    public EntityList Entities { get; }

    public virtual void End() {
        foreach (Entity e in Entities.ToArray()) e.SceneEnd(this);
    }

    /// <summary>
    /// Paused is never read, so TimeActive and the entities advance while it is set; Monocle skips
    /// entity updates while the scene is paused.
    /// </summary>
    public virtual void Update() {
        TimeActive += Engine.DeltaTime;
        Entities.UpdateLists();
        Entities.Update();
        Entities.UpdateLists();
    }

    public virtual void AfterUpdate() {
        Action actions = OnEndOfFrame;
        OnEndOfFrame = null;
        actions?.Invoke();
    }

    /// <summary>
    /// Every visible entity is drawn in one scaled sprite batch, since a mask of 0 excludes
    /// nothing; Monocle's Scene.Render draws through the scene's renderer list instead.
    /// </summary>
    public virtual void Render() {
        float scale = Engine.Instance.GraphicsDevice.PresentationParameters.BackBufferWidth / (float)Engine.Width;
        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null,
            RasterizerState.CullNone, null, Matrix.CreateScale(scale));
        Entities.RenderExcept(0);
        Draw.SpriteBatch.End();
    }

    public void Add(Entity entity) => Entities.Add(entity);
    public void Remove(Entity entity) => Entities.Remove(entity);
    public void UpdateLists() => Entities.UpdateLists();

    public bool OnInterval(float interval) =>
        (int)((TimeActive - Engine.DeltaTime) / interval) < (int)(TimeActive / interval);

    public T CollideFirst<T>(Vector2 point) where T : Entity {
        foreach (Entity e in Tracker.GetEntities<T>())
            if (e.Collidable && e.CollidePoint(point)) return (T)e;
        return null;
    }

    public bool CollideCheck<T>(Vector2 point) where T : Entity => CollideFirst<T>(point) != null;
}

public class EntityList : IEnumerable<Entity> {
    private readonly List<Entity> entities = new();
    private readonly HashSet<Entity> current = new();
    private int added;
    internal bool Unsorted;

    public EntityList(Scene scene) => Scene = scene;

    public Scene Scene { get; }
    public List<Entity> ToAdd { get; } = new();
    public List<Entity> ToRemove { get; } = new();

    public void Add(Entity entity) {
        if (!current.Contains(entity) && !ToAdd.Contains(entity)) ToAdd.Add(entity);
        ToRemove.Remove(entity);
    }

    public void Remove(Entity entity) {
        if (ToAdd.Remove(entity)) return;
        if (current.Contains(entity) && !ToRemove.Contains(entity)) ToRemove.Add(entity);
    }

    public void UpdateLists() {
        if (ToAdd.Count > 0) {
            Entity[] adding = ToAdd.ToArray();
            ToAdd.Clear();
            foreach (Entity e in adding) {
                if (!current.Add(e)) continue;
                entities.Add(e);
                e.AddOrder = added++;
                e.Scene = Scene;
                Scene.Tracker.EntityAdded(e);
                Unsorted = true;
            }
            foreach (Entity e in adding)
                if (e.Scene == Scene) e.Added(Scene);
        }
        if (ToRemove.Count > 0) {
            Entity[] removing = ToRemove.ToArray();
            ToRemove.Clear();
            foreach (Entity e in removing) {
                if (!current.Remove(e)) continue;
                entities.Remove(e);
                Scene.Tracker.EntityRemoved(e);
                e.Removed(Scene);
                e.Scene = null;
            }
        }
        Sort();
    }

    private void Sort() {
        if (!Unsorted) return;
        Unsorted = false;
        entities.Sort((a, b) => a.Depth != b.Depth ? b.Depth.CompareTo(a.Depth) : a.AddOrder.CompareTo(b.AddOrder));
    }

    public void Update() {
        foreach (Entity e in entities.ToArray())
            if (e.Active && e.Scene == Scene) e.Update();
    }

    public void RenderOnly(int tagMask) => RenderWhere(e => e.TagCheck(tagMask));
    public void RenderExcept(int tagMask) => RenderWhere(e => !e.TagCheck(tagMask));

    private void RenderWhere(Func<Entity, bool> match) {
        Sort();
        foreach (Entity e in entities.ToArray())
            if (e.Visible && match(e)) e.Render();
    }

    public Entity[] ToArray() => entities.ToArray();
    public IEnumerator<Entity> GetEnumerator() => ((IEnumerable<Entity>)entities.ToArray()).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class BitTag {
    private static int count;

    public BitTag(string name) {
        if (count >= 32) throw new InvalidOperationException("At most 32 tags");
        Value = 1 << count++;
    }

    public int Value { get; }

    public static implicit operator int(BitTag tag) => tag.Value;
}
