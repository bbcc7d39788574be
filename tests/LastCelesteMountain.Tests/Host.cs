/*
 * Runs every test body on one background thread that owns the game. The first Run launches that
 * thread: it creates a Celeste instance with a small back buffer, steps one frame and registers
 * the module, then drains a blocking queue of actions. Run enqueues a body and waits for it,
 * resets inputs and time rate afterwards, and rethrows any failure on the calling test thread.
 * Start writes the given rooms to a temporary binary map, registers a new area for it and steps
 * frames until a Level with a tracked Player is running, while Step, Seconds and Until advance the
 * game by whole frames and Maps builds the room and entity elements that Start takes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.LastCelesteMountain;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;
using Element = Celeste.BinaryPacker.Element;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LastCelesteMountain.Tests;

// Does the start's part (window, module, content, map, level) on the one thread that owns the game.
public static class Host {
    /// <summary>
    /// Test bodies waiting to run; only the game thread consumes it, in the order they were added.
    /// </summary>
    static readonly BlockingCollection<Action> work = new();
    static Celeste.Celeste game;
    /// <summary>
    /// Set on the game thread during Launch; Shockwave reads its settings, so it must be registered
    /// before any test presses that binding.
    /// </summary>
    public static MountainModule Module;

    /// <summary>
    /// Null until the first Run, which is what makes Run launch the game exactly once.
    /// </summary>
    static Thread thread;

    // The game's thread: creates the window, registers the module, then runs the test bodies.
    static void Launch() {
        // Holds an exception thrown during setup on the game thread so Launch can rethrow it on
        // the caller with its original stack trace.
        ExceptionDispatchInfo failure = null;
        using ManualResetEventSlim ready = new();
        thread = new Thread(() => {
            try {
                // The content root is the first ancestor of the test output folder that holds
                // everest.yaml, so the mod's assets are loaded from the repository.
                Everest.Content.RootPath = RepoRoot();
                game = new Celeste.Celeste { IsFixedTimeStep = false };
                // A small back buffer without vsync keeps software rendering under Xvfb fast.
                Engine.Graphics.PreferredBackBufferWidth = 320;
                Engine.Graphics.PreferredBackBufferHeight = 180;
                Engine.Graphics.SynchronizeWithVerticalRetrace = false;
                // The first frame lets the game initialize before the module is created and
                // registered.
                game.RunOneFrame();
                Module = new MountainModule();
                Everest.Register(Module);
            } catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); }
            // Set on success and on failure alike, so Launch never waits forever after a setup
            // exception; the work loop still starts afterwards.
            ready.Set();
            // GetConsumingEnumerable blocks while the queue is empty, so this loop lasts for the
            // whole process; IsBackground lets the process exit anyway.
            foreach (Action action in work.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        thread.Start();
        ready.Wait();
        failure?.Throw();
    }

    // Runs a test body on the game's thread.
    public static void Run(Action body) {
        if (thread == null) Launch();
        ExceptionDispatchInfo failure = null;
        using ManualResetEventSlim done = new();
        // The finally block runs Reset even when the body throws, so a failed test can't leave a
        // button held or time sped up for the next one.
        work.Add(() => {
            try { body(); } catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); }
            finally { Reset(); done.Set(); }
        });
        // Blocks the xUnit thread until the game thread has finished the body and its reset.
        done.Wait();
        failure?.Throw();
    }

    static void Reset() {
        // Releases every button the tests press, including the module's Shockwave binding; Aim and
        // MoveX go back to null, meaning no forced value.
        foreach (VirtualButton button in new[] { Input.Grab, Input.Jump, Input.Dash, Input.MenuConfirm, Shockwave }) button.SetDown(false);
        Input.Aim.SetValue(null); Input.MoveX.SetValue(null);
        // Clearing FreezeTimer keeps a freeze left by one test from stalling the first frames of
        // the next.
        Engine.TimeRate = 1f; Engine.FreezeTimer = 0f;
    }

    public static VirtualButton Shockwave => ((MountainSettings)Module._Settings).Shockwave.Button;

    // Loads the rooms as a map of the chapter and starts it in the named room, as the start does.
    public static Level Start(string room, params Element[] rooms) {
        // A fresh name per call, so maps written by earlier tests are never overwritten.
        string path = Path.Combine(Path.GetTempPath(), "lcm-test-" + Guid.NewGuid().ToString("N") + ".bin");
        Element levels = new() { Name = "levels", Children = rooms.ToList() };
        BinaryPacker.ToBinary(new Element { Name = "Map", Children = { levels } }, path);
        // Each Start appends one more area with a single mode; its ID equals the list count, which
        // makes it the new entry's index, and the list keeps growing across tests.
        AreaData area = new() { ID = AreaData.Areas.Count, SID = "LastCelesteMountain/test", Mode = new[] { new ModeProperties() } };
        AreaData.Areas.Add(area);
        area.Mode[0].MapData = new MapData(new AreaKey(area.ID), path);
        Session session = new(new AreaKey(area.ID)) { Level = room };
        Engine.Scene = new LevelLoader(session);
        // Allows 60 frames for the loader; comparing the session rules out a Level left by an
        // earlier test.
        Assert.True(Until(() => Engine.Scene is Level level && level.Session == session && level.Tracker.GetEntity<Player>() != null, 1f));
        return (Level)Engine.Scene;
    }

    // Presses the Shockwave binding for one frame, then lets the wave run out.
    public static void Wave() {
        Shockwave.SetDown(true);
        Step();
        Shockwave.SetDown(false);
        // 0.3 s is 18 frames, enough for the wave to run out.
        Seconds(0.3f);
    }

    public static void Step(int frames = 1) {
        for (int i = 0; i < frames; i++) game.RunOneFrame();
    }

    /// <summary>
    /// Rounds up to whole frames: 0.4 s gives 24 frames, 0.01 s still gives 1.
    /// </summary>
    public static void Seconds(float seconds) => Step((int)Math.Ceiling(seconds * 60f));

    // Steps until the condition holds; false when it didn't within the time.
    public static bool Until(Func<bool> condition, float seconds = 10f) {
        // Checks before each step and once more after the last: with 0.5 s that is 30 steps and up
        // to 31 checks, and with 0 s a single check without stepping.
        for (int i = 0; i < seconds * 60f; i++) {
            if (condition()) return true;
            Step();
        }
        return condition();
    }

    public static Player Player => Engine.Scene.Tracker.GetEntity<Player>();

    public static IEnumerable<T> All<T>() => Engine.Scene.Entities.OfType<T>();

    /// <summary>
    /// Walks up from the test binaries to the first folder holding everest.yaml and throws if no
    /// ancestor has one.
    /// </summary>
    static string RepoRoot() {
        for (DirectoryInfo dir = new(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "everest.yaml"))) return dir.FullName;
        throw new DirectoryNotFoundException("everest.yaml");
    }
}

// A room of a map: a floor of solid tiles along its bottom, a spawn, and entities.
public static class Maps {
    /// <summary>
    /// 320 by 184 px is 40 tile columns by 23 rows.
    /// </summary>
    public static Element Room(string name, params Element[] entities) => Room(name, 0, 0, 320, 184, entities);

    public static Element Room(string name, int x, int y, int width, int height, params Element[] entities) {
        int columns = width / 8, rows = height / 8;
        // Integer division gives 8 px tiles; the last two rows are solid, so a 184-high room has
        // its floor top at 168 and a 96-high one at 80.
        string solids = string.Join("\n", Enumerable.Range(0, rows).Select(r => new string(r >= rows - 2 ? '1' : '0', columns)));
        // At height − 16 the spawn stands on that floor top: (40, 168) in a default room, or (room
        // x + 40, 80) in a 96-high one.
        Element spawn = Entity("player", 40, height - 16);
        // Elements named in Triggers go under triggers and all the others, with the spawn first,
        // go under entities.
        return new Element {
            Name = "level",
            Attributes = { ["name"] = name, ["x"] = x, ["y"] = y, ["width"] = width, ["height"] = height },
            Children = {
                new Element { Name = "solids", Attributes = { ["innerText"] = solids } },
                new Element { Name = "bg", Attributes = { ["innerText"] = "" } },
                new Element { Name = "entities", Children = new[] { spawn }.Concat(entities.Where(e => !Triggers.Contains(e.Name))).ToList() },
                new Element { Name = "triggers", Children = entities.Where(e => Triggers.Contains(e.Name)).ToList() },
            }
        };
    }

    static readonly string[] Triggers = { "LastCelesteMountain/Opening", "LastCelesteMountain/MusicControl" };
    /// <summary>
    /// Never reset, so ids stay unique across all the maps the process builds.
    /// </summary>
    static int nextId = 1;
    public static Element Entity(string name, float x, float y, params (string key, object value)[] values) {
        Element e = new() { Name = name, Attributes = { ["id"] = nextId++, ["x"] = x, ["y"] = y } };
        // Extra values are written after id, x and y, so a pair with one of those keys replaces
        // it.
        foreach ((string key, object value) in values) e.Attributes[key] = value;
        return e;
    }
}
