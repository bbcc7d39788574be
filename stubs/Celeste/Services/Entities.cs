// Stand-in for Everest's entity attribute and the namespaces the mod imports (Celeste.Mod.UI, MonoMod, MonoMod.Cil).
using System;

namespace Celeste.Mod.Entities {
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CustomEntityAttribute : Attribute {
        public readonly string[] IDs;
        public CustomEntityAttribute(params string[] ids) { IDs = ids; }
    }
}

namespace Celeste.Mod.UI {
    internal static class Namespace { }
}

namespace MonoMod {
    internal static class Namespace { }
}

namespace MonoMod.Cil {
    internal static class Namespace { }
}
