// The start: the host's part that Everest and Celeste play for the mod, and no more.
// Usage: dotnet run --project example -- path/to/map.bin [room]
using System;
using System.IO;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.LastCelesteMountain;
using Monocle;

if (args.Length < 1) {
    Console.Error.WriteLine("usage: example <map.bin> [room]");
    return 1;
}
string map = Path.GetFullPath(args[0]);
using Celeste.Celeste game = new();
Everest.Content.RootPath = FindModFolder();
Everest.Register(new MountainModule());

AreaData area = new() { ID = AreaData.Areas.Count, SID = "LastCelesteMountain/" + Path.GetFileNameWithoutExtension(map), Mode = new[] { new ModeProperties() } };
AreaData.Areas.Add(area);
area.Mode[0].MapData = new MapData(new AreaKey(area.ID), map);
Session session = new(new AreaKey(area.ID));
if (args.Length > 1) session.Level = args[1];
Engine.Scene = new LevelLoader(session);
game.Run();
return 0;

static string FindModFolder() {
    for (DirectoryInfo dir = new(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        if (File.Exists(Path.Combine(dir.FullName, "everest.yaml"))) return dir.FullName;
    return Directory.GetCurrentDirectory();
}
