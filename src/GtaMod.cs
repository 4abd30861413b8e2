/*
 * Mod entry point that sets up the logger and settings, then each frame runs due delayed actions
 * followed by the feature ticks, and clears per-scene state when a scene unloads.
 */
using MelonLoader;

namespace TorriNo;

public class GtaMod : MelonMod
{
    /// <summary>
    /// Both are assigned in OnInitializeMelon and stay null until then.
    /// </summary>
    internal static MelonLogger.Instance Log = null!;
    internal static GtaConfig Cfg = null!;

    private static bool _tickFailed;
    // Delayed actions, run from OnUpdate once their time has come.
    private static readonly System.Collections.Generic.List<(float t, string what, System.Action act)> _later = new();

    public override void OnInitializeMelon()
    {
        // Must come before building GtaConfig, whose constructor warns through Log about bad
        // settings.
        Log = LoggerInstance;
        Cfg = new GtaConfig();

        Log.Msg($"TorriNo loaded. [{Cfg.StealKey}] steal a police car, aim a gun at one to make the cops get out, [{Cfg.SirenKey}] siren.");
    }

    public override void OnUpdate()
    {
        try
        {
            // Delayed actions run first. An exception in any tick skips the ticks after it for
            // that frame.
            RunLater();
            Minigame.Tick();
            Carjack.Tick();
            Gunpoint.Tick();
            Siren.Tick();
            PoliceBoost.Tick();
            _tickFailed = false;
        }
        catch (System.Exception ex)
        {
            // OnUpdate runs every frame, so a failure would repeat the same
            // error every frame -- log it once until an update succeeds again.
            if (!_tickFailed)
            {
                Log.Error("Update failed (logged once until it works again): " + ex);
            }
            _tickFailed = true;
        }
    }

    public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
    {
        // Pending delayed actions are dropped without running.
        _later.Clear();
        Carjack.Reset();
        Gunpoint.Reset();
        PoliceBoost.Reset();
        Minigame.Reset();
    }

    internal static void Later(float delay, string what, System.Action act)
    {
        // Stores an absolute due time in scaled game time.
        _later.Add((UnityEngine.Time.time + delay, what, act));
    }

    private static void RunLater()
    {
        // Walking backwards keeps RemoveAt from skipping entries. Actions added while running land
        // past i, so they wait for the next frame. Each failing action is logged under its label,
        // and the rest still run.
        for (var i = _later.Count - 1; i >= 0; i--)
        {
            var it = _later[i];
            if (UnityEngine.Time.time < it.t) continue;
            _later.RemoveAt(i);
            try { it.act(); }
            catch (System.Exception ex) { Log.Warning(it.what + " failed: " + ex.Message); }
        }
    }

    internal static void Verbose(string msg)
    {
        if (Cfg.VerboseLog.Value)
        {
            Log.Msg(msg);
        }
    }
}
