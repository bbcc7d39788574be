// Stand-in for Monocle (Celeste's engine): Entity and its component list.
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Monocle;

public class Entity {
    public Vector2 Position;
    public bool Active = true;
    public bool Visible = true;
    public bool Collidable = true;
    public int Tag;
    internal int AddOrder;
    private int depth;
    private Collider collider;

    public Entity() : this(Vector2.Zero) { }

    public Entity(Vector2 position) {
        Position = position;
        Components = new ComponentList(this);
    }

    public Scene Scene { get; internal set; }
    public ComponentList Components { get; }

    public int Depth {
        get => depth;
        set {
            if (depth == value) return;
            depth = value;
            if (Scene != null) Scene.Entities.Unsorted = true;
        }
    }

    public Collider Collider {
        get => collider;
        set {
            if (collider != null && collider.Entity == this) collider.Entity = null;
            collider = value;
            if (collider != null) collider.Entity = this;
        }
    }

    public float X { get => Position.X; set => Position.X = value; }
    public float Y { get => Position.Y; set => Position.Y = value; }
    public float Width => collider?.Width ?? 0;
    public float Height => collider?.Height ?? 0;
    public float Left { get => X + (collider?.Left ?? 0); set => X = value - (collider?.Left ?? 0); }
    public float Top { get => Y + (collider?.Top ?? 0); set => Y = value - (collider?.Top ?? 0); }
    public float Right { get => Left + Width; set => Left = value - Width; }
    public float Bottom { get => Top + Height; set => Top = value - Height; }
    public float CenterX { get => Left + Width / 2; set => Left = value - Width / 2; }
    public float CenterY { get => Top + Height / 2; set => Top = value - Height / 2; }
    public Vector2 Center { get => new(CenterX, CenterY); set { CenterX = value.X; CenterY = value.Y; } }
    public Vector2 BottomCenter => new(CenterX, Bottom);

    /// <summary>
    /// Only Scene is set here; Monocle's Entity.Added also calls EntityAdded on each component.
    /// </summary>
    public virtual void Added(Scene scene) => Scene = scene;

    /// <summary>
    /// Scene is left set here and cleared by EntityList.UpdateLists after this call; Monocle's
    /// Entity.Removed sets Scene to null itself.
    /// </summary>
    public virtual void Removed(Scene scene) {
        foreach (Component c in Components) c.EntityRemoved(scene);
    }

    public virtual void SceneEnd(Scene scene) { }

    public virtual void Update() {
        foreach (Component c in Components)
            if (c.Active && c.Entity == this) c.Update();
    }

    public virtual void Render() {
        foreach (Component c in Components)
            if (c.Visible && c.Entity == this) c.Render();
    }

    public void Add(Component component) => Components.Add(component);
    public void Remove(Component component) => Components.Remove(component);
    public T Get<T>() where T : Component => Components.Get<T>();
    public void RemoveSelf() => Scene?.Remove(this);
    public T SceneAs<T>() where T : Scene => Scene as T;

    public bool TagCheck(int tag) => (Tag & tag) != 0;

    public bool CollideCheck(Entity other) =>
        other != this && other != null && other.Collidable && collider != null && other.collider != null && collider.Collide(other.collider);

    public bool CollidePoint(Vector2 point) => collider != null && collider.Collide(point);

    public T CollideFirst<T>() where T : Entity {
        if (Scene == null) return null;
        foreach (Entity e in Scene.Tracker.GetEntities<T>())
            if (CollideCheck(e)) return (T)e;
        return null;
    }

    public T CollideFirst<T>(Vector2 at) where T : Entity {
        Vector2 old = Position;
        Position = at;
        T hit = CollideFirst<T>();
        Position = old;
        return hit;
    }

    public bool CollideCheck<T>(Vector2 at) where T : Entity => CollideFirst<T>(at) != null;
}

public class ComponentList : IEnumerable<Component> {
    private readonly Entity entity;
    private readonly List<Component> components = new();

    public ComponentList(Entity entity) => this.entity = entity;

    public void Add(Component component) {
        if (component == null || components.Contains(component)) return;
        component.Entity?.Remove(component);
        components.Add(component);
        component.Entity = entity;
        entity.Scene?.Tracker.ComponentAdded(component);
    }

    public void Remove(Component component) {
        if (!components.Remove(component)) return;
        entity.Scene?.Tracker.ComponentRemoved(component);
        component.Removed(entity);
        component.Entity = null;
    }

    public T Get<T>() where T : Component {
        foreach (Component c in components)
            if (c is T t) return t;
        return null;
    }

    public IEnumerator<Component> GetEnumerator() => ((IEnumerable<Component>)components.ToArray()).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
