// Stand-in for MonoMod HookGen's On.Celeste hooks of the game world: each hooked method calls
// through the added hooks, the last added outermost, down to the stand-in's own body.
using System;
using C = Celeste;

namespace On.Celeste;

static class HookChain {
    internal static T Wrap<T>(Delegate hooks, T body, Func<Delegate, T, T> wrap) {
        // Here the hooks are composed again from the event on every call, and only calls routed
        // through a Call method see them; MonoMod's HookGen instead detours the method itself when
        // a hook is added.
        foreach (Delegate hook in hooks?.GetInvocationList() ?? Array.Empty<Delegate>()) body = wrap(hook, body);
        return body;
    }
}

public static class Player {
    public delegate void orig_Update(C.Player self);
    public delegate void hook_Update(orig_Update orig, C.Player self);
    public delegate void orig_Render(C.Player self);
    public delegate void hook_Render(orig_Render orig, C.Player self);

    public static event hook_Update Update;
    public static event hook_Render Render;

    internal static void CallUpdate(C.Player self, orig_Update body) =>
        HookChain.Wrap(Update, body, (h, o) => s => ((hook_Update)h)(o, s))(self);

    internal static void CallRender(C.Player self, orig_Render body) =>
        HookChain.Wrap(Render, body, (h, o) => s => ((hook_Render)h)(o, s))(self);
}

public static class Puffer {
    public delegate void orig_OnPlayer(C.Puffer self, C.Player player);
    public delegate void hook_OnPlayer(orig_OnPlayer orig, C.Puffer self, C.Player player);
    public delegate bool orig_ProximityExplodeCheck(C.Puffer self);
    public delegate bool hook_ProximityExplodeCheck(orig_ProximityExplodeCheck orig, C.Puffer self);

    public static event hook_OnPlayer OnPlayer;
    public static event hook_ProximityExplodeCheck ProximityExplodeCheck;

    internal static void CallOnPlayer(C.Puffer self, C.Player player, orig_OnPlayer body) =>
        HookChain.Wrap(OnPlayer, body, (h, o) => (s, p) => ((hook_OnPlayer)h)(o, s, p))(self, player);

    internal static bool CallProximityExplodeCheck(C.Puffer self, orig_ProximityExplodeCheck body) =>
        HookChain.Wrap(ProximityExplodeCheck, body, (h, o) => s => ((hook_ProximityExplodeCheck)h)(o, s))(self);
}

public static class Level {
    public delegate void orig_LoadLevel(C.Level self, C.Player.IntroTypes playerIntro, bool isFromLoader);
    public delegate void hook_LoadLevel(orig_LoadLevel orig, C.Level self, C.Player.IntroTypes playerIntro, bool isFromLoader);
    public delegate void orig_Update(C.Level self);
    public delegate void hook_Update(orig_Update orig, C.Level self);
    public delegate void orig_EnforceBounds(C.Level self, C.Player player);
    public delegate void hook_EnforceBounds(orig_EnforceBounds orig, C.Level self, C.Player player);

    public static event hook_LoadLevel LoadLevel;
    public static event hook_Update Update;
    public static event hook_EnforceBounds EnforceBounds;

    internal static void CallLoadLevel(C.Level self, C.Player.IntroTypes intro, bool fromLoader, orig_LoadLevel body) =>
        HookChain.Wrap(LoadLevel, body, (h, o) => (s, i, l) => ((hook_LoadLevel)h)(o, s, i, l))(self, intro, fromLoader);

    internal static void CallUpdate(C.Level self, orig_Update body) =>
        HookChain.Wrap(Update, body, (h, o) => s => ((hook_Update)h)(o, s))(self);

    internal static void CallEnforceBounds(C.Level self, C.Player player, orig_EnforceBounds body) =>
        HookChain.Wrap(EnforceBounds, body, (h, o) => (s, p) => ((hook_EnforceBounds)h)(o, s, p))(self, player);
}

public static class LevelData {
    public delegate void orig_ctor(C.LevelData self, C.BinaryPacker.Element data);
    public delegate void hook_ctor(orig_ctor orig, C.LevelData self, C.BinaryPacker.Element data);

    public static event hook_ctor ctor;

    internal static void CallCtor(C.LevelData self, C.BinaryPacker.Element data, orig_ctor body) =>
        HookChain.Wrap(ctor, body, (h, o) => (s, d) => ((hook_ctor)h)(o, s, d))(self, data);
}
