// Stand-in for Monocle (Celeste's engine): a component that runs an IEnumerator, one step a frame.
using System.Collections;
using System.Collections.Generic;

namespace Monocle;

// yield return null waits one frame, a float waits that many seconds, an IEnumerator runs nested.
public class Coroutine : Component {
    private readonly Stack<IEnumerator> routines = new();
    private float wait;
    public bool RemoveOnComplete;

    public Coroutine(IEnumerator routine, bool removeOnComplete = true) : base(routine != null, false) {
        RemoveOnComplete = removeOnComplete;
        if (routine != null) routines.Push(routine);
    }

    public override void Update() {
        if (wait > 0) {
            wait -= Engine.DeltaTime;
            if (wait > 0) return;
        }
        // Unlike Monocle's one step per update, nested and ended routines continue within this
        // same update.
        while (routines.Count > 0) {
            IEnumerator routine = routines.Peek();
            if (!routine.MoveNext()) {
                routines.Pop();
                continue;
            }
            switch (routine.Current) {
                case IEnumerator nested:
                    routines.Push(nested);
                    continue;
                case float seconds:
                    wait = seconds;
                    break;
                case int seconds:
                    wait = seconds;
                    break;
            }
            return;
        }
        Active = false;
        if (RemoveOnComplete) RemoveSelf();
    }
}
