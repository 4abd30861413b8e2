using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using HarmonyLib;
using UnityEngine;

namespace TorriNo;

/// <summary>
/// Aiming a gun at a police car makes the cops inside get out.
/// </summary>
internal static class Gunpoint
{
    // How long you have to keep aiming at the car before its cop gets out.
    private const float AimThreshold = 0.5f;
    // Radius of the sphere cast along the view, slightly forgiving aim.
    private const float RayRadius = 0.35f;

    // The weapon you're holding, captured when one is equipped.
    internal static Equippable_RangedWeapon Weapon;
    // the police car you're currently aiming at (null if not aiming at one)
    private static LandVehicle _aimed;
    private static float _aimStart;

    internal static void Reset() { Weapon = null; _aimed = null; }

    /// <summary>
    /// Keeping the crosshair on an occupied police car for GunpointHoldSeconds holds it up.
    /// </summary>
    internal static void Tick()
    {
        var p = Player.Local;
        // Unequipping destroys the weapon, so a destroyed one counts as none.
        if (!GtaMod.Cfg.GunpointEject.Value || p == null || p.IsInVehicle || Weapon == null
            || Cursor.lockState != CursorLockMode.Locked) { _aimed = null; return; }

        var v = AimedVehicle();
        if (!Carjack.CanHoldUp(v)) { _aimed = null; return; }
        if (_aimed == null || _aimed.Pointer != v.Pointer) { _aimed = v; _aimStart = Time.time; return; }
        if (Time.time - _aimStart < GtaMod.Cfg.GunpointHoldSeconds.Value) return;
        Carjack.HoldUp(v, p);
        _aimed = null;
    }

    /// <summary>
    /// The vehicle under your crosshair, if there is one: the nearest hit along
    /// a sphere cast from the camera that doesn't belong to a player.
    /// </summary>
    private static LandVehicle AimedVehicle()
    {
        var cam = Camera.main;
        if (cam == null) return null;

        // ~0 tests every layer. Trigger colliders are ignored and never count as the aimed object.
        var hits = Physics.SphereCastAll(cam.transform.position, RayRadius, cam.transform.forward,
            GtaMod.Cfg.GunpointRange.Value, ~0, QueryTriggerInteraction.Ignore);
        _hits.Clear();
        foreach (var h in hits) _hits.Add(h);
        // SphereCastAll returns hits in no set order, so they are sorted to find the nearest one.
        _hits.Sort((a, b) => a.distance.CompareTo(b.distance));

        foreach (var hit in _hits)
        {
            var c = hit.collider;
            if (c == null) continue;
            // Skip anything belonging to a player.
            if (c.GetComponentInParent<Player>() != null) continue;
            // The nearest non-player collider decides. If it isn't part of a vehicle this returns
            // null, so a wall in front blocks the aim.
            return c.GetComponentInParent<LandVehicle>();
        }
        return null;
    }

    /// <summary>
    /// Reused between calls and cleared at the start of each one.
    /// </summary>
    private static readonly System.Collections.Generic.List<RaycastHit> _hits = new();
}

[HarmonyPatch(typeof(Equippable_RangedWeapon), "Equip")]
internal static class RangedWeaponEquipPatch
{
    /// <summary>
    /// Records whichever ranged weapon was equipped last. Reset clears it on scene unload.
    /// </summary>
    private static void Postfix(Equippable_RangedWeapon __instance) => Gunpoint.Weapon = __instance;
}
