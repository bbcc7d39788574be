// Stand-in for Everest (the Celeste mod loader): modules, settings, custom entities, mod content and the log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste.Mod;

public abstract class EverestModule {
    public virtual Type SettingsType => null;
    public EverestModuleSettings _Settings { get; set; }
    public abstract void Load();
    public abstract void Unload();
}

public class EverestModuleSettings { }

public class ButtonBinding {
    public readonly VirtualButton Button;
    public ButtonBinding(params Keys[] keys) { Button = new VirtualButton(keys); }
    public bool Pressed => Button.Pressed;
    public void ConsumePress() => Button.ConsumePress();
}

[AttributeUsage(AttributeTargets.Property)]
public class DefaultButtonBindingAttribute : Attribute {
    public readonly Keys Key;
    /// <summary>
    /// The gamepad button is dropped and only the key is kept, whereas Everest binds both.
    /// </summary>
    public DefaultButtonBindingAttribute(Buttons button, Keys key) { Key = key; }
}

public static class Everest {
    public static readonly Dictionary<string, Type> EntityTypes = new();

    static Everest() { AddEntities(typeof(Everest).Assembly); }

    public static void Register(EverestModule module) {
        if (module.SettingsType != null) {
            module._Settings = (EverestModuleSettings)Activator.CreateInstance(module.SettingsType);
            foreach (PropertyInfo property in module.SettingsType.GetProperties()) {
                if (property.PropertyType != typeof(ButtonBinding) || !property.CanWrite) continue;
                DefaultButtonBindingAttribute def = property.GetCustomAttribute<DefaultButtonBindingAttribute>();
                property.SetValue(module._Settings, def != null ? new ButtonBinding(def.Key) : new ButtonBinding());
            }
        }
        module.Load();
        AddEntities(module.GetType().Assembly);
    }

    public static void Unregister(EverestModule module) {
        module.Unload();
    }

    static void AddEntities(Assembly assembly) {
        foreach (Type type in assembly.GetTypes())
            foreach (CustomEntityAttribute attribute in type.GetCustomAttributes<CustomEntityAttribute>())
                foreach (string id in attribute.IDs) EntityTypes[id.Split('=')[0].Trim()] = type;
    }

    public static class Content {
        // The mod folder; "Name:/path" and "path" are read from here.
        public static string RootPath = Directory.GetCurrentDirectory();

        /// <summary>
        /// The mod name before ":/" is dropped and the path is read straight from RootPath, and
        /// includeDirs is ignored, unlike Everest, which looks the path up in the content of loaded
        /// mods.
        /// </summary>
        public static bool TryGet(string path, out ModAsset asset, bool includeDirs = false) {
            int colon = path.IndexOf(":/", StringComparison.Ordinal);
            if (colon >= 0) path = path.Substring(colon + 2);
            string file = Path.Combine(RootPath, path.Replace('\\', '/'));
            asset = File.Exists(file) ? new ModAsset(file) : null;
            return asset != null;
        }
    }
}

public class ModAsset {
    public readonly string FilePath;
    byte[] data;
    public ModAsset(string filePath) { FilePath = filePath; }
    public byte[] Data => data ??= File.ReadAllBytes(FilePath);
}

public enum LogLevel { Warn, Error }

public static class Logger {
    /// <summary>
    /// The level is ignored and only the tag is printed, while Everest's logger writes the level
    /// with each line.
    /// </summary>
    public static void Log(LogLevel level, string tag, string message) => Console.Error.WriteLine("[" + tag + "] " + message);
}
