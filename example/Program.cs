// The host's part: loads TorriNo as the mod loader does, builds a small scene, runs its frames,
// presses the steal key once, and quits.
using System;
using System.IO;
using Example;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;

Loader.Load(Path.Combine(AppContext.BaseDirectory, "TorriNo.dll"));
Scene.Build();
var car = Scene.PoliceCar(new Vector3(3, 0, 0));
car.Park(null, new ParkData(Scene.Station.PoliceVehicleParkingLot.GUID, 0, EParkingAlignment.FrontToKerb), true);
Loader.Run(0.5f);

Console.WriteLine("(the player presses F beside the parked police car)");
Keyboard.current[Key.F].wasPressedThisFrame = true;
Loader.Run(1f);
Loader.Quit();

Console.WriteLine(Player.Local.CurrentVehicle == car
    ? "The player sits in the police car."
    : "The player is still on foot.");
