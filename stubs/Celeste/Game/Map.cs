// Stand-in for Celeste's maps: the binary map format, areas, rooms, entity data and the session.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Xna.Framework;

namespace Celeste;

static class MapValues {
    internal static T Get<T>(Dictionary<string, object> values, string key, T defaultValue) =>
        values != null && values.TryGetValue(key, out object value) && value != null
            ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
}

// Little-endian; strings as BinaryWriter writes them; names and attribute keys through a lookup table.
public static class BinaryPacker {
    public class Element {
        public string Name;
        public Dictionary<string, object> Attributes = new();
        public List<Element> Children = new();

        public string Attr(string name, string defaultValue = "") => MapValues.Get(Attributes, name, defaultValue);
        public int AttrInt(string name, int defaultValue = 0) => MapValues.Get(Attributes, name, defaultValue);
        public float AttrFloat(string name, float defaultValue = 0f) => MapValues.Get(Attributes, name, defaultValue);
    }

    public static Element FromBinary(string path) {
        using var reader = new BinaryReader(File.OpenRead(path));
        if (reader.ReadString() != "CELESTE MAP") throw new InvalidDataException("Not a Celeste map: " + path);
        reader.ReadString();
        var lookup = new string[reader.ReadInt16()];
        for (int i = 0; i < lookup.Length; i++) lookup[i] = reader.ReadString();
        return Read(reader, lookup);
    }

    static Element Read(BinaryReader reader, string[] lookup) {
        var element = new Element { Name = lookup[reader.ReadInt16()] };
        int count = reader.ReadByte();
        for (int i = 0; i < count; i++) {
            string key = lookup[reader.ReadInt16()];
            element.Attributes[key] = reader.ReadByte() switch {
                0 => reader.ReadBoolean(),
                1 => (int)reader.ReadByte(),
                2 => (int)reader.ReadInt16(),
                3 => reader.ReadInt32(),
                4 => reader.ReadSingle(),
                5 => lookup[reader.ReadInt16()],
                6 => reader.ReadString(),
                7 => Decode(reader.ReadBytes(reader.ReadInt16())),
                byte type => throw new InvalidDataException("Unknown attribute type " + type)
            };
        }
        int children = reader.ReadInt16();
        for (int i = 0; i < children; i++) element.Children.Add(Read(reader, lookup));
        return element;
    }

    // Run-length text: pairs of (count, character).
    static string Decode(byte[] bytes) {
        var text = new StringBuilder();
        for (int i = 0; i + 1 < bytes.Length; i += 2) text.Append((char)bytes[i + 1], bytes[i]);
        return text.ToString();
    }

    static byte[] Encode(string text) {
        var bytes = new List<byte>();
        for (int i = 0; i < text.Length;) {
            if (text[i] > 255) return null;
            int run = 1;
            while (run < 255 && i + run < text.Length && text[i + run] == text[i]) run++;
            bytes.Add((byte)run);
            bytes.Add((byte)text[i]);
            i += run;
        }
        return bytes.Count < short.MaxValue ? bytes.ToArray() : null;
    }

    public static void ToBinary(Element root, string path, string package = "") {
        var lookup = new List<string>();
        var index = new Dictionary<string, short>();
        void Note(string name) {
            if (index.TryAdd(name, (short)lookup.Count)) lookup.Add(name);
        }
        void Collect(Element element) {
            Note(element.Name);
            foreach (string key in element.Attributes.Keys) Note(key);
            foreach (Element child in element.Children) Collect(child);
        }
        Collect(root);
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("CELESTE MAP");
        writer.Write(package ?? "");
        writer.Write((short)lookup.Count);
        foreach (string name in lookup) writer.Write(name);
        Write(writer, root, index);
    }

    static void Write(BinaryWriter writer, Element element, Dictionary<string, short> index) {
        writer.Write(index[element.Name]);
        writer.Write((byte)element.Attributes.Count);
        foreach (var (key, value) in element.Attributes) {
            writer.Write(index[key]);
            switch (value) {
                case bool b: writer.Write((byte)0); writer.Write(b); break;
                case byte b: writer.Write((byte)1); writer.Write(b); break;
                case short s: writer.Write((byte)2); writer.Write(s); break;
                case int n: writer.Write((byte)3); writer.Write(n); break;
                case float or double: writer.Write((byte)4); writer.Write(Convert.ToSingle(value)); break;
                default:
                    string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                    byte[] packed = key == "innerText" ? Encode(text) : null;
                    if (packed != null) {
                        writer.Write((byte)7);
                        writer.Write((short)packed.Length);
                        writer.Write(packed);
                    } else {
                        writer.Write((byte)6);
                        writer.Write(text);
                    }
                    break;
            }
        }
        writer.Write((short)element.Children.Count);
        foreach (Element child in element.Children) Write(writer, child, index);
    }
}

public class EntityData {
    public int ID;
    public string Name;
    public LevelData Level;
    public Vector2 Position;
    public int Width, Height;
    public Vector2[] Nodes = Array.Empty<Vector2>();
    public Dictionary<string, object> Values = new();

    public string Attr(string key, string defaultValue = "") => MapValues.Get(Values, key, defaultValue);
    public bool Bool(string key, bool defaultValue = false) => MapValues.Get(Values, key, defaultValue);
    public int Int(string key, int defaultValue = 0) => MapValues.Get(Values, key, defaultValue);
    public float Float(string key, float defaultValue = 0f) => MapValues.Get(Values, key, defaultValue);

    public Vector2[] NodesOffset(Vector2 offset) {
        var nodes = new Vector2[Nodes.Length];
        for (int i = 0; i < nodes.Length; i++) nodes[i] = Nodes[i] + offset;
        return nodes;
    }
}

// One room; its construction runs through the On.Celeste.LevelData.ctor hooks.
public class LevelData {
    public string Name;
    public Rectangle Bounds;
    public string Solids = "", Bg = "";
    public List<Vector2> Spawns = new();
    public List<EntityData> Entities = new();
    public List<EntityData> Triggers = new();

    public LevelData(BinaryPacker.Element data) => On.Celeste.LevelData.CallCtor(this, data, (self, d) => self.Load(d));

    public Vector2 Position => new(Bounds.X, Bounds.Y);
    public Rectangle TileBounds => new(Bounds.X / 8, Bounds.Y / 8, (Bounds.Width + 7) / 8, (Bounds.Height + 7) / 8);

    /// <summary>
    /// Reads only the name, bounds, solids, bg, entities and triggers. Celeste's LevelData also
    /// reads tile layers, decals and room attributes such as music, which stay unset here.
    /// </summary>
    void Load(BinaryPacker.Element data) {
        Name = data.Attr("name");
        Bounds = new Rectangle(data.AttrInt("x"), data.AttrInt("y"), data.AttrInt("width"), data.AttrInt("height"));
        foreach (BinaryPacker.Element child in data.Children) {
            if (child.Name == "solids") Solids = child.Attr("innerText");
            else if (child.Name == "bg") Bg = child.Attr("innerText");
            else if (child.Name == "entities" || child.Name == "triggers")
                foreach (BinaryPacker.Element e in child.Children) {
                    if (e.Name == "player") Spawns.Add(Position + new Vector2(e.AttrFloat("x"), e.AttrFloat("y")));
                    else (child.Name == "entities" ? Entities : Triggers).Add(Read(e));
                }
        }
    }

    EntityData Read(BinaryPacker.Element e) {
        var data = new EntityData {
            ID = e.AttrInt("id"), Name = e.Name, Level = this,
            Position = new Vector2(e.AttrFloat("x"), e.AttrFloat("y")),
            Width = e.AttrInt("width"), Height = e.AttrInt("height")
        };
        var nodes = new List<Vector2>();
        foreach (BinaryPacker.Element node in e.Children)
            if (node.Name == "node") nodes.Add(new Vector2(node.AttrFloat("x"), node.AttrFloat("y")));
        data.Nodes = nodes.ToArray();
        foreach (var (key, value) in e.Attributes)
            if (key is not ("id" or "x" or "y" or "width" or "height")) data.Values[key] = value;
        return data;
    }
}

public class MapData {
    public string Filepath;
    /// <summary>
    /// Never set in this stub, so it stays false. Celeste's MapData sets it when a room holds a
    /// blackGem entity.
    /// </summary>
    public bool DetectedHeartGem;
    public List<LevelData> Levels = new();
    public List<EntityData> Goldenberries = new();

    public MapData(AreaKey area, string filepath) {
        Filepath = filepath;
        foreach (BinaryPacker.Element child in BinaryPacker.FromBinary(filepath).Children)
            if (child.Name == "levels")
                foreach (BinaryPacker.Element room in child.Children)
                    if (room.Name == "level") Levels.Add(new LevelData(room));
        foreach (LevelData room in Levels)
            foreach (EntityData e in room.Entities)
                if (e.Name == "goldenBerry") Goldenberries.Add(e);
    }

    public LevelData Get(string name) => Levels.Find(room => room.Name == name);
}

/// <summary>
/// Celeste also has a third mode, CSide. Here mode 2 has no name, though AreaStats still keeps
/// three mode entries.
/// </summary>
public enum AreaMode { Normal, BSide }

public struct AreaKey {
    public int ID;
    public AreaMode Mode;

    public AreaKey(int id, AreaMode mode = AreaMode.Normal) {
        ID = id;
        Mode = mode;
    }
}

public static class AreaKeyExt {
    public static string GetSID(this AreaKey area) =>
        area.ID >= 0 && area.ID < AreaData.Areas.Count ? AreaData.Areas[area.ID].SID : null;
}

public class AreaData {
    public static List<AreaData> Areas = new();

    public string SID;
    public int ID;
    public ModeProperties[] Mode;
    public Color TitleBaseColor = Color.White, TitleAccentColor = Color.White;
}

public class ModeProperties {
    public MapData MapData;
}

public class AreaStats {
    public AreaModeStats[] Modes = { new(), new(), new() };
}

public class AreaModeStats {
    public bool Completed;
    public HashSet<EntityID> Strawberries = new();
}

public record struct EntityID(string Level, int ID);

public class Session {
    public AreaKey Area;
    public MapData MapData;
    public string Level;
    public Vector2? RespawnPoint;
    public bool HeartGem, StartedFromBeginning = true, FirstLevel = true;
    public AudioState Audio = new();
    public HashSet<string> Flags = new();
    public HashSet<EntityID> Strawberries = new();

    public Session(AreaKey area) {
        Area = area;
        MapData = AreaData.Areas[area.ID].Mode[(int)area.Mode].MapData;
        Level = MapData.Levels[0].Name;
    }

    public LevelData LevelData => MapData.Get(Level);

    public bool GetFlag(string flag) => Flags.Contains(flag);

    public void SetFlag(string flag, bool setTo = true) {
        if (setTo) Flags.Add(flag);
        else Flags.Remove(flag);
    }
}

public class AudioState {
    public AudioTrackState Music = new(), Ambience = new();
}

public class AudioTrackState {
    public string Event;
}
