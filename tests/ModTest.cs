global using System.Linq;
global using Example;
global using MelonLoader;
global using UnityEngine;
global using UnityEngine.InputSystem;
global using Xunit;
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;

// The tests share the mod's static state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorriNo.Tests;

// The mod is loaded once, as the loader does; each test gets a fresh scene and fresh settings.
public abstract class ModTest
{
    static ModTest()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.FilePath));
        File.Delete(MelonPreferences.FilePath);
        Loader.Load(Path.Combine(AppContext.BaseDirectory, "TorriNo.dll"));
    }

    private readonly int _mark;

    protected ModTest()
    {
        Loader.UnloadScene();
        GtaMod.Cfg = new GtaConfig();
        Scene.Build();
        _mark = MelonLogger.Lines.Count;
    }

    // What the mod logged during this test.
    protected List<string> Log => MelonLogger.Lines.Skip(_mark).ToList();
    protected static Player P => Scene.Player;
    private protected static GtaConfig Cfg => GtaMod.Cfg;

    protected static void Press(Key key, float thenSeconds = 1f)
    {
        Keyboard.current[key].wasPressedThisFrame = true;
        Loader.Run(thenSeconds);
    }

    protected static PoliceOfficer[] Cops(LandVehicle car) =>
        Enumerable.Range(0, car.OccupantNPCs.Length).Select(i => car.OccupantNPCs[i]).OfType<PoliceOfficer>().ToArray();

    // Settings as saved in the preferences file; the file is gone again afterwards.
    private protected static GtaConfig Settings(params string[] lines)
    {
        File.WriteAllLines(MelonPreferences.FilePath, lines.Prepend("[TorriNo]"));
        MelonPreferences.Load();
        File.Delete(MelonPreferences.FilePath);
        var cfg = new GtaConfig();
        MelonPreferences.Load();
        return cfg;
    }
}
