using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Vehicles;
using HarmonyLib;
using UnityEngine;

namespace TorriNo;

/// <summary>
/// Harmony skips the original EnterVehicle when this prefix returns false, so the NPC stays out of
/// any vehicle that AllowNpcEnter refuses.
/// </summary>
[HarmonyPatch(typeof(NPC), "EnterVehicle")]
internal static class NpcEnterVehiclePatch
{
    private static bool Prefix(LandVehicle veh) => Carjack.AllowNpcEnter(veh);
}

// Watches NPCs leaving a vehicle, remembering which vehicle they were in.
[HarmonyPatch(typeof(NPC), "ExitVehicle")]
internal static class NpcExitVehiclePatch
{
    /// <summary>
    /// Read before the original runs and handed to the postfix through Harmony's __state, so
    /// OnNpcExited gets the vehicle as it was before the exit.
    /// </summary>
    private static void Prefix(NPC __instance, out LandVehicle __state) =>
        __state = __instance.CurrentVehicle;

    private static void Postfix(NPC __instance, LandVehicle __state) =>
        Carjack.OnNpcExited(__instance, __state);
}

// Keeps the police station from taking back a protected cruiser.
[HarmonyPatch(typeof(PoliceStation), "ReturnVehicle")]
internal static class PoliceReturnVehiclePatch
{
    private static bool Prefix(LandVehicle vehicle) => !Carjack.IsProtected(vehicle);
}

// Showing a vehicle is always allowed; hiding a protected cruiser is not.
[HarmonyPatch(typeof(LandVehicle), "SetVisible")]
internal static class SetVisiblePatch
{
    /// <summary>
    /// Returning false skips the original, so a protected cruiser is never hidden.
    /// </summary>
    private static bool Prefix(LandVehicle __instance, bool vis) =>
        vis || !Carjack.IsProtected(__instance);
}

// A protected cruiser is never destroyed.
[HarmonyPatch(typeof(LandVehicle), "DestroyVehicle")]
internal static class DestroyVehiclePatch
{
    private static bool Prefix(LandVehicle __instance) => !Carjack.IsProtected(__instance);
}

// FixedUpdate records the state the car is driven at, and OnCollisionEnter
// uses it to handle the crash.
[HarmonyPatch(typeof(LandVehicle), "FixedUpdate")]
internal static class FixedUpdatePatch
{
    private static void Postfix(LandVehicle __instance) => PoliceBoost.OnFixedUpdate(__instance);
}

[HarmonyPatch(typeof(LandVehicle), "OnCollisionEnter")]
internal static class CollisionPatch
{
    private static void Postfix(LandVehicle __instance, Collision collision) =>
        PoliceBoost.OnCollision(__instance, collision);
}

// Tells the carjack logic when the local player goes to sleep.
[HarmonyPatch(typeof(Player), "SleepStart")]
internal static class SleepStartPatch
{
    private static void Postfix(Player __instance)
    {
        // Compares the native pointers instead of the managed wrappers, since two wrappers can
        // stand for the same object. Other players' sleep is ignored.
        if (__instance != null && Player.Local != null && __instance.Pointer == Player.Local.Pointer)
        {
            Carjack.OnSleep();
        }
    }
}

// The pickpocket minigame hooks. SetSlotLocked unlocks a zone, StopArrow is
// the player spending a turn, and Fail/Close end the session.
[HarmonyPatch(typeof(PickpocketScreen), "SetSlotLocked")]
internal static class PickpocketSlotPatch
{
    private static void Postfix(bool locked)
    {
        // Only unlocks count as a hit. Calls that lock a slot pass through unchanged.
        if (!locked) Minigame.OnSlotUnlocked();
    }
}

[HarmonyPatch(typeof(PickpocketScreen), "StopArrow")]
internal static class PickpocketStopArrowPatch
{
    private static void Postfix() => Minigame.AfterArrowStopped();
}

[HarmonyPatch(typeof(PickpocketScreen), "Fail")]
internal static class PickpocketFailPatch
{
    private static void Postfix() => Minigame.OnFail();
}

[HarmonyPatch(typeof(PickpocketScreen), "Close")]
internal static class PickpocketClosePatch
{
    private static void Postfix() => Minigame.OnClose();
}
