/*
 * Tests how the mod is loaded, how its settings are parsed and saved, how a scene unload resets
 * it, and how errors are handled. The per-frame update and delayed actions scheduled with
 * GtaMod.Later are checked for error handling, and each test runs with a fresh loader. Invalid
 * setting values fall back with a warning, and Quit writes the preferences out to a single
 * section.
 */
using System;
using System.IO;
using HarmonyLib;
using Il2CppScheduleOne.Equipping;
using static Il2CppScheduleOne.PlayerScripts.PlayerCrimeData;

namespace TorriNo.Tests;

public class LoaderTests : ModTest
{
    [Fact]
    public void Load_PatchesAndLogsTheKeys()
    {
        Assert.Contains("TorriNo loaded. [F] steal a police car, aim a gun at one to make the cops get out, [G] siren.", MelonLogger.Lines);
        // Loading is expected to leave exactly 13 patched methods.
        Assert.Equal(13, Harmony.GetAllPatchedMethods().Count());
    }

    [Fact]
    public void Settings_SavedValuesWinAndBadOnesFallBack()
    {
        var cfg = Settings("StealKey = nope", "SirenKey = None", "PursuitLevel = None", "StealRange = 7",
            "MinigameZoneWidth = 1.3", "MinigameSlowdown = 1.2");
        // StealRange 7 is kept, while the other entries come out as F, G, Lethal, 2.2 and 1.6,
        // with exactly three warnings logged.
        Assert.Equal((Key.F, Key.G, EPursuitLevel.Lethal), (cfg.StealKey, cfg.SirenKey, cfg.PursuitLevel));
        Assert.Equal((7f, 2.2f, 1.6f), (cfg.StealRange.Value, cfg.MinigameZoneWidth.Value, cfg.MinigameSlowdown.Value));
        Assert.Equal(3, Log.Count(l => l.StartsWith("[Warning]")));

        // Quit writes the preferences file; it is deleted here after reading so that it does not
        // carry over into other tests.
        Loader.Quit();
        var saved = File.ReadAllLines(MelonPreferences.FilePath);
        File.Delete(MelonPreferences.FilePath);
        Assert.Equal(1, saved.Count(l => l.StartsWith('[')));
        Assert.Contains("[TorriNo]", saved);
        Assert.Contains("MinigameZoneWidth = 2.2", saved);
    }

    [Fact]
    public void SceneUnload_DropsPendingActionsAndResetsState()
    {
        var ran = false;
        // The action is due after 0.5 s, but the unload must drop it so it never runs.
        GtaMod.Later(0.5f, "test action", () => ran = true);
        // A minigame left open by the unload doesn't block the next one.
        Scene.PoliceCar(new Vector3(3, 0, 0), 1);
        Press(Key.F, 0.1f);
        // The minigame opened by the previous press is still open at unload, yet after the rebuild
        // a new press must open it again.
        Loader.UnloadScene();
        Scene.Build();
        Scene.PoliceCar(new Vector3(3, 0, 0), 1);
        Press(Key.F, 1f);
        Assert.True(Scene.Screen.IsOpen);
        Assert.False(ran);
    }

    [Fact]
    public void Failures_AreLoggedOnceAndDelayedActionsRunOnce()
    {
        var camera = Camera.main;
        new GameObject("Pistol").AddComponent<Equippable_RangedWeapon>().Equip(null);
        Camera.main = new Camera(); // a camera without its object: every frame throws
        Loader.Run(0.5f);
        Camera.main = camera;
        Loader.Run(0.1f);
        Camera.main = new Camera();
        Loader.Run(0.5f);
        // Two separate failing stretches produce exactly two errors, so a failure is logged once
        // and the recovered frame in between allows the next one to be logged.
        Assert.Equal(2, Log.Count(l => l.StartsWith("[Error] Update failed")));

        var runs = 0;
        // A delayed action that throws is not retried; it runs once and logs a warning with its
        // label and message.
        GtaMod.Later(0f, "test action", () => { runs++; throw new InvalidOperationException("boom"); });
        Loader.Run(0.5f);
        Assert.Equal(1, runs);
        Assert.Contains("[Warning] test action failed: boom", Log);
    }
}
