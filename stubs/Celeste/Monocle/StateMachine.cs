// Stand-in for Monocle (Celeste's engine): numbered states with update, coroutine, begin and end callbacks.
using System;
using System.Collections;

namespace Monocle;

public class StateMachine : Component {
    private readonly Func<int>[] updates;
    private readonly Func<IEnumerator>[] coroutines;
    private readonly Action[] begins;
    private readonly Action[] ends;
    private readonly Coroutine coroutine = new(null, false);
    private int state;
    public bool Locked;

    public StateMachine(int maxStates = 10) : base(true, false) {
        updates = new Func<int>[maxStates];
        coroutines = new Func<IEnumerator>[maxStates];
        begins = new Action[maxStates];
        ends = new Action[maxStates];
    }

    public int PreviousState { get; private set; }

    public int State {
        get => state;
        set {
            if (Locked || state == value) return;
            PreviousState = state;
            state = value;
            ends[PreviousState]?.Invoke();
            begins[state]?.Invoke();
            if (coroutines[state] != null) coroutine.Replace(coroutines[state]());
            else coroutine.Cancel();
        }
    }

    public void SetCallbacks(int state, Func<int> onUpdate, Func<IEnumerator> coroutine = null, Action begin = null, Action end = null) {
        updates[state] = onUpdate;
        coroutines[state] = coroutine;
        begins[state] = begin;
        ends[state] = end;
    }

    public override void Update() {
        if (updates[state] != null) State = updates[state]();
        if (coroutine.Active) coroutine.Update();
    }
}
