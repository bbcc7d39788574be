// Stand-in for Monocle (Celeste's engine): numbered states with update callbacks.
using System;

namespace Monocle;

public class StateMachine : Component {
    private readonly Func<int>[] updates;
    private int state;
    public bool Locked;

    public StateMachine(int maxStates = 10) : base(true, false) => updates = new Func<int>[maxStates];

    public int State {
        get => state;
        set { if (!Locked) state = value; }
    }

    /// <summary>
    /// Only an update callback; Monocle also takes coroutine, begin and end callbacks.
    /// </summary>
    public void SetCallbacks(int state, Func<int> onUpdate) => updates[state] = onUpdate;

    public override void Update() {
        if (updates[state] != null) State = updates[state]();
    }
}
