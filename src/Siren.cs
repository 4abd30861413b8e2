using Il2CppScheduleOne.Lighting;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TorriNo;

/// <summary>
/// In a police car the siren key switches lights and siren together; Shift + the key mutes or
/// unmutes the siren sound alone.
/// </summary>
internal static class Siren
{
    internal static void Tick()
    {
        var kb = Keyboard.current;
        if (kb == null || !kb[GtaMod.Cfg.SirenKey].wasPressedThisFrame || Cursor.lockState != CursorLockMode.Locked) return;
        var p = Player.Local;
        if (p == null || p.CurrentVehicle == null || !Carjack.IsPolice(p.CurrentVehicle)) return;
        var light = p.CurrentVehicle.GetComponentInChildren<PoliceLight>(true);
        if (light == null) return;

        if (kb[Key.LeftShift].isPressed || kb[Key.RightShift].isPressed)
        {
            light.Siren.mute = !light.Siren.mute;
            GtaMod.Log.Msg(light.Siren.mute ? "Siren muted." : "Siren unmuted.");
            return;
        }
        light.SetIsOn(!light.IsOn);
        GtaMod.Log.Msg(light.IsOn ? "Lights and siren on." : "Lights and siren off.");
    }
}
