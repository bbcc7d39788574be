// Stand-in for Monocle (Celeste's engine): per-type lists of entities and components marked [Tracked].
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Monocle;

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class TrackedAttribute : Attribute {
    public bool Inherited;

    public TrackedAttribute(bool inherited = false) => Inherited = inherited;
}

public class Tracker {
    private static readonly Dictionary<Type, List<Type>> keysCache = new();
    private readonly Scene scene;
    private readonly Dictionary<Type, List<Entity>> entities = new();
    private readonly Dictionary<Type, List<Component>> components = new();

    public Tracker(Scene scene) => this.scene = scene;

    // The tracked types an object of this type is listed under.
    private static List<Type> Keys(Type type) {
        if (keysCache.TryGetValue(type, out List<Type> keys)) return keys;
        keys = new List<Type>();
        for (Type t = type; t != null; t = t.BaseType) {
            TrackedAttribute attr = t.GetCustomAttribute<TrackedAttribute>(false);
            if (attr != null && (t == type || attr.Inherited)) keys.Add(t);
        }
        return keysCache[type] = keys;
    }

    private static bool IsTracked(Type type) => type.GetCustomAttribute<TrackedAttribute>(false) != null;

    private static List<TV> ListFor<TV>(Dictionary<Type, List<TV>> lists, Type type) {
        if (!lists.TryGetValue(type, out List<TV> list)) lists[type] = list = new List<TV>();
        return list;
    }

    internal void EntityAdded(Entity entity) {
        foreach (Type t in Keys(entity.GetType())) {
            List<Entity> list = ListFor(entities, t);
            if (!list.Contains(entity)) list.Add(entity);
        }
        foreach (Component c in entity.Components) ComponentAdded(c);
    }

    internal void EntityRemoved(Entity entity) {
        foreach (Type t in Keys(entity.GetType())) ListFor(entities, t).Remove(entity);
        foreach (Component c in entity.Components) ComponentRemoved(c);
    }

    internal void ComponentAdded(Component component) {
        foreach (Type t in Keys(component.GetType())) {
            List<Component> list = ListFor(components, t);
            if (!list.Contains(component)) list.Add(component);
        }
    }

    internal void ComponentRemoved(Component component) {
        foreach (Type t in Keys(component.GetType())) ListFor(components, t).Remove(component);
    }

    public List<Entity> GetEntities<T>() where T : Entity {
        // An untracked type gets a new list built by scanning the scene's entities; Monocle's
        // Tracker looks the type up directly, which throws for a type not marked [Tracked].
        if (IsTracked(typeof(T))) return ListFor(entities, typeof(T));
        var found = new List<Entity>();
        foreach (Entity e in scene.Entities)
            if (e is T) found.Add(e);
        return found;
    }

    public T GetEntity<T>() where T : Entity {
        List<Entity> list = GetEntities<T>();
        return list.Count > 0 ? (T)list[0] : null;
    }

    public List<Component> GetComponents<T>() where T : Component {
        if (IsTracked(typeof(T))) return ListFor(components, typeof(T));
        var found = new List<Component>();
        foreach (Entity e in scene.Entities)
            foreach (Component c in e.Components)
                if (c is T) found.Add(c);
        return found;
    }
}
