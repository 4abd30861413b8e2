using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using Reg = Il2CppScheduleOne.Registry;

namespace TorriNo;

/// <summary>
/// Carjacking a cop while they're in their car: hit all the green zones on the
/// pickpocket screen and the cop gets dragged out, same as any other carjack.
/// Miss one and you get caught. The zones are items placed in the cop's
/// pockets for the duration of the minigame; the original pockets are restored
/// afterwards.
/// </summary>
internal static class Minigame
{
    // filler that's obviously not evidence if it's all that ever lands in pockets
    private static readonly string[] FillerIds = { "banana", "cuke", "donut", "energydrink", "mouthwash" };

    /// <summary>
    /// One per carjack attempt. MinWidth, MaxWidth, SlideTime and Tolerance hold the screen's own
    /// values so they can be put back.
    /// </summary>
    private class Session
    {
        public LandVehicle Vehicle;
        public NPC Cop;
        public Player Player;
        public System.Action OnSuccess;
        public int Required;
        public int Hits;
        public bool Started;
        public bool Done;
        public float MinWidth, MaxWidth, SlideTime, Tolerance;
        public float BaseSpeed;
        public float OpenedAt;
        public readonly System.Collections.Generic.List<(ItemSlot, ItemInstance)> Stash = new();
    }

    private static Session _s;

    internal static bool Active => _s != null;
    private static PickpocketScreen Screen => PickpocketScreen.InstanceExists ? PickpocketScreen.Instance : null;
    internal static void Reset() => _s = null;

    // ---- start ----

    /// false if the minigame couldn't be set up -- steal it normally then
    internal static bool Start(LandVehicle v, NPC cop, Player p, System.Action onSuccess)
    {
        var screen = Screen;
        // Only one session at a time. The screen must exist and be closed, and the cop needs an
        // inventory to hold the zones.
        if (_s != null || screen == null || screen.IsOpen || cop.Inventory == null) return false;
        if (!GtaMod.Cfg.MinigameWhenWanted.Value
            && p.CrimeData != null
            && p.CrimeData.CurrentPursuitLevel != PlayerCrimeData.EPursuitLevel.None) return false;

        var s = new Session { Vehicle = v, Cop = cop, Player = p, OnSuccess = onSuccess };
        try
        {
            FillPockets(s);
            // Required is 0 when no filler item could be made. With no zone to hit, the pockets go
            // back and the caller steals without the minigame.
            if (s.Required == 0) { RestorePockets(s); return false; }

            s.MinWidth = screen.GreenAreaMinWidth;
            s.MaxWidth = screen.GreenAreaMaxWidth;
            s.SlideTime = screen.SlideTime;
            s.Tolerance = screen.Tolerance;
            // Both multipliers are clamped to at least 0.1 so a zero or negative setting can't
            // collapse the zone or the slide time. With MaxWidth 0.1 and the default 2.2, every
            // zone is 0.22 wide.
            var mul = System.Math.Max(0.1f, GtaMod.Cfg.MinigameZoneWidth.Value);
            var width = s.MaxWidth * mul;
            screen.GreenAreaMinWidth = width;
            screen.GreenAreaMaxWidth = width;
            screen.Tolerance = s.Tolerance * mul;
            screen.SlideTime = s.SlideTime * System.Math.Max(0.1f, GtaMod.Cfg.MinigameSlowdown.Value);

            _s = s;
            screen.Open(cop);
            if (!screen.IsOpen) { GtaMod.Verbose("Pickpocket screen didn't open, carjacking without the minigame."); Cleanup(screen, s); _s = null; return false; }
            s.Started = true;
            s.OpenedAt = Time.time;
            // Read after Open, as the slider's starting speed. AfterArrowStopped writes it back
            // after each stop.
            s.BaseSpeed = screen.slideTimeMultiplier;
            // cops who see the attempt count it as a crime in progress
            Reactions.Seen(p, "TorriNo_Carjacking");
            GtaMod.Log.Msg($"Carjack: hit all {s.Required} green zones to drag the cop out. Miss one and they catch you.");
            return true;
        }
        catch (System.Exception ex)
        {
            GtaMod.Log.Warning("Couldn't open the carjack minigame, carjacking without it: " + ex.Message);
            Cleanup(screen, s);
            _s = null;
            return false;
        }
    }

    /// <summary>Ends the session once the pickpocket screen is gone.</summary>
    internal static void Tick()
    {
        var s = _s;
        // Skips the first 0.5 s after opening. After that, a closed or destroyed screen ends the
        // session even without the Close hook.
        if (s == null || !s.Started || Time.time - s.OpenedAt < 0.5f) return;
        var screen = Screen;
        if (screen != null && screen.IsOpen) return;
        GtaMod.Verbose("Carjack minigame screen is gone, ending it.");
        Finish(s);
    }

    // undo the speed-up the game applies after each stop
    internal static void AfterArrowStopped()
    {
        var s = _s;
        if (s == null || !s.Started || s.Done || !GtaMod.Cfg.MinigameNoSpeedUp.Value) return;
        var screen = Screen;
        if (screen != null && s.BaseSpeed > 0f) screen.slideTimeMultiplier = s.BaseSpeed;
    }

    internal static void OnSlotUnlocked()
    {
        var s = _s;
        if (s == null || !s.Started || s.Done) return;
        s.Hits++;
        GtaMod.Verbose($"Carjack minigame hit {s.Hits}/{s.Required}");
        if (s.Hits < s.Required) return;
        // Marked done at once, so further unlocks and a Fail during the 0.25 s delay are ignored.
        s.Done = true;
        // the unlock animation runs first, then the game hands control back
        GtaMod.Later(0.25f, "carjack minigame win", () =>
        {
            var sc = Screen;
            if (sc != null && sc.IsOpen) sc.Close();   // OnClose finishes the session
            else Finish(s);
            // Runs after cleanup, so the pockets and screen settings are back before the cop is
            // dragged out.
            s.OnSuccess?.Invoke();
        });
    }

    internal static void OnFail()
    {
        var s = _s;
        if (s == null || !s.Started || s.Done) return;
        // Only marks the session done. It ends when the screen closes, through OnClose or Tick.
        s.Done = true;
        GtaMod.Log.Msg("Carjack failed: the cop caught you!");
        Reactions.Say(s.Cop, "Hey! Get away from my car!");
        Reactions.Wanted(s.Player);
        Reactions.Seen(s.Player, "TorriNo_CarTheft", GtaMod.Cfg.NoticeSeconds.Value);
        GtaMod.Later(1f, "cop catches carjacker", () => Reactions.Pursue(s.Cop, s.Player));
    }

    internal static void OnClose()
    {
        var s = _s;
        if (s == null || !s.Started) return;
        if (!s.Done) GtaMod.Log.Msg("Carjack called off.");
        Finish(s);
    }

    // ---- pockets ----

    /// Empty every slot, then put exactly one zone item in `want` of them. At
    /// least 1 and at most the number of slots.
    private static void FillPockets(Session s)
    {
        var inv = s.Cop.Inventory;
        var slots = inv.ItemSlots;
        var n = slots.Count;
        // Clamped to 1..n, so CarjackHits 0 gives 1 and 5 with 4 slots gives 4. With no slots it
        // is 0 and Required stays 0.
        var want = System.Math.Min(System.Math.Max(1, GtaMod.Cfg.CarjackHits.Value), n);

        for (var i = 0; i < n; i++)
        {
            var slot = slots[i];
            s.Stash.Add((slot, slot.ItemInstance));
            // Empty slots are stashed too, as null, so they are emptied again on restore.
            if (slot.ItemInstance != null) slot.ClearStoredInstance(false);
        }

        foreach (var i in SpreadIndices(n, want))
        {
            var item = MakeFiller(inv);
            // A slot with no filler stays empty and doesn't count, so Required can end up below
            // want.
            if (item == null) continue;
            slots[i].SetStoredItem(item, false);
            s.Required++;
        }
    }

    // want == 1: middle. want == n: every slot. Otherwise evenly spread, so the
    // zones don't all land in one corner.
    private static System.Collections.Generic.IEnumerable<int> SpreadIndices(int n, int want)
    {
        if (want >= n) { for (var i = 0; i < n; i++) yield return i; yield break; }
        if (want == 1) { yield return n / 2; yield break; }
        // Spreads from the first slot to the last, e.g. n = 8 and want = 3 gives 0, 4 (3.5 rounds
        // to even) and 7. want - 1 is at least 1 here.
        for (var i = 0; i < want; i++) yield return (int)System.Math.Round((double)i * (n - 1) / (want - 1));
    }

    /// Whatever this NPC would normally carry, falling back to a fixed list of plain items
    private static ItemInstance MakeFiller(NPCInventory inv)
    {
        try
        {
            // An empty exclusion list. A null result or an exception falls through to the fixed
            // list.
            var def = inv.GetRandomInventoryItem(new Il2CppSystem.Collections.Generic.List<string>());
            var item = def?.GetDefaultInstance(1);
            if (item != null) return item;
        }
        catch (System.Exception ex) { GtaMod.Verbose("random filler: " + ex.Message); }
        foreach (var id in FillerIds)
        {
            var def = Reg.GetItem(id);
            if (def != null) return def.GetDefaultInstance(1);
        }
        return null;
    }

    private static void RestorePockets(Session s)
    {
        foreach (var (slot, item) in s.Stash)
        {
            if (slot == null) continue;
            try
            {
                // Takes out the filler before the original goes back. Slots that were empty stay
                // empty.
                if (slot.ItemInstance != null) slot.ClearStoredInstance(false);
                if (item != null) slot.SetStoredItem(item, false);
            }
            catch (System.Exception ex) { GtaMod.Verbose("restore pocket: " + ex.Message); }
        }
        // Emptied so a second restore does nothing, as Cleanup can run from more than one ending
        // path.
        s.Stash.Clear();
    }

    // ---- end ----

    private static void Finish(Session s)
    {
        // Clears _s only if it still holds this session, so a late Finish from a delayed action
        // can't end a newer one.
        if (ReferenceEquals(_s, s)) _s = null;
        Cleanup(Screen, s);
    }

    private static void Cleanup(PickpocketScreen screen, Session s)
    {
        Reactions.Unseen(s.Player, "TorriNo_Carjacking");
        RestorePockets(s);
        // MaxWidth > 0 means the screen values were captured and not yet restored. It is zeroed
        // afterwards, so a second Cleanup writes nothing.
        if (screen != null && s.MaxWidth > 0f)
        {
            screen.GreenAreaMinWidth = s.MinWidth;
            screen.GreenAreaMaxWidth = s.MaxWidth;
            screen.SlideTime = s.SlideTime;
            screen.Tolerance = s.Tolerance;
            s.MaxWidth = 0f;
        }
    }
}
