using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

/// <summary>The second phase's finite 5/1/3 cycle, with a small formation beat between skills.</summary>
internal sealed class SoulPhaseTwoPattern {
    int skill = 1, emitted;
    float timer = 1.2f;

    internal void Reset() { skill = 1; emitted = 0; timer = 1.2f; }

    // Returns the skill just formed, otherwise 0 while nothing is emitted this frame.
    internal int Tick(float dt, bool clear) {
        int quota = skill == 1 ? 5 : skill == 3 ? 3 : 1;
        if (emitted >= quota) {
            if (!clear) return 0;
            // Advances 1→2→3→1 only after the quota is spent and clear is true; the .9 s timer is
            // the beat before that skill's first emission.
            skill = skill % 3 + 1; emitted = 0; timer = .9f;
        }
        timer -= dt;
        if (timer > 0f) return 0;
        emitted++; timer = skill == 3 ? 2.5f : 1.8f; return skill;
    }
}
