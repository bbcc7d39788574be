// Stand-in for MonoMod.Utils.DynamicData: reads fields and properties and calls methods, private ones too, by reflection.
using System;
using System.Reflection;

namespace MonoMod.Utils;

public class DynamicData {
    const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
    readonly Type type;
    readonly object target;

    public DynamicData(Type type, object target) {
        this.type = type;
        this.target = target;
    }

    public DynamicData(object target) : this(target.GetType(), target) { }

    public object Get(string name) {
        for (Type t = type; t != null; t = t.BaseType) {
            if (t.GetField(name, Flags) is FieldInfo field) return field.GetValue(target);
            if (t.GetProperty(name, Flags) is PropertyInfo property) return property.GetValue(target);
        }
        // An unknown name throws here, whereas MonoMod's DynamicData.Get returns null for a name
        // it cannot find.
        throw new MissingMemberException(type.FullName, name);
    }

    public T Get<T>(string name) => (T)Get(name);

    public object Invoke(string name, params object[] args) {
        for (Type t = type; t != null; t = t.BaseType)
            foreach (MethodInfo method in t.GetMethods(Flags))
                if (method.Name == name && method.GetParameters().Length == args.Length) return method.Invoke(target, args);
        throw new MissingMethodException(type.FullName, name);
    }
}
