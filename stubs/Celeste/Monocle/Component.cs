// Stand-in for Monocle (Celeste's engine): the base of every component.
namespace Monocle;

public class Component {
    public bool Active = true;
    public bool Visible = true;

    public Component() { }

    public Component(bool active, bool visible) {
        Active = active;
        Visible = visible;
    }

    public Entity Entity { get; internal set; }

    /// <summary>
    /// The base Removed is empty in this stub, whereas Monocle's own Component.Removed sets Entity
    /// back to null.
    /// </summary>
    public virtual void Removed(Entity entity) { }
    public virtual void EntityRemoved(Scene scene) { }
    public virtual void Update() { }
    public virtual void Render() { }
    public void RemoveSelf() => Entity?.Remove(this);
}
