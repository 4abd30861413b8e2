/*
 * Builds a small world for the host to run in. Build sets the vehicle, time and pickpocket
 * managers as their singletons' instances and registers a donut item. It then places one police
 * station with its lot, the local player and the main camera. PoliceCar and Car add vehicles to
 * this world and read Station and Vehicles, so Build must run first. Box gives players and cars
 * their one collider shape.
 */
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Lighting;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Example;

// The host's small scene: the game's managers, a police station with its parking lot, and the local
// player on foot at the origin, looking along +z, cursor locked.
public static class Scene
{
    public static Player Player;
    public static PoliceStation Station;
    public static VehicleManager Vehicles;
    public static TimeManager Clock;
    public static PickpocketScreen Screen;

    public static void Build(int spots = 2)
    {
        // Each manager is kept in a field and also set as its singleton's Instance, so code that
        // looks it up through the singleton finds this object.
        Vehicles = NetworkSingleton<VehicleManager>.Instance = new GameObject("Vehicles").AddComponent<VehicleManager>();
        Clock = NetworkSingleton<TimeManager>.Instance = new GameObject("Time").AddComponent<TimeManager>();
        Screen = Singleton<PickpocketScreen>.Instance = new GameObject("Pickpocket").AddComponent<PickpocketScreen>();
        Registry.Items["donut"] = new ItemDefinition { ID = "donut" };

        // Clearing first keeps a repeated Build from leaving an earlier station in the list.
        PoliceStation.PoliceStations.Clear();
        Station = new GameObject("Police station").AddComponent<PoliceStation>();
        Station.transform.position = new Vector3(10, 0, 10);
        PoliceStation.PoliceStations.Add(Station);
        var lot = Station.PoliceVehicleParkingLot = Station.gameObject.AddComponent<ParkingLot>();
        lot.EntryPoint = new GameObject("Lot entrance").transform;
        lot.EntryPoint.position = new Vector3(10, 0, -5);
        for (var i = 0; i < spots; i++)
        {
            var spot = new GameObject("Spot " + i).AddComponent<ParkingSpot>();
            // Spots run along x, 4 apart: with two they stand at (3,0,0) and (7,0,0), where 2-wide
            // cars span x 2 to 4 and 6 to 8, clear of each other and of the player's box at the
            // origin.
            spot.transform.position = new Vector3(3 + 4 * i, 0, 0);
            lot.ParkingSpots.Add(spot);
        }

        Player = Player.Local = Box("Player", Vector3.zero, new Vector3(0.6f, 1.8f, 0.6f)).gameObject.AddComponent<Player>();
        Camera.main = new GameObject("Camera").AddComponent<Camera>();
        Camera.main.transform.parent = Player.transform;
        Camera.main.transform.position = new Vector3(0, 1.6f, 0);
        Cursor.lockState = CursorLockMode.Locked;
    }

    // A police car of the station, facing +z, with `cops` officers in it. Each officer's pockets have
    // four slots, one holding his cuffs.
    public static LandVehicle PoliceCar(Vector3 at, int cops = 0)
    {
        var car = Car("Police car", at);
        var lights = new GameObject("Lights");
        lights.transform.parent = car.transform;
        lights.AddComponent<PoliceLight>();
        Station.PoliceVehicles.Add(car);
        for (var i = 0; i < cops; i++)
        {
            var cop = new GameObject("Officer").AddComponent<PoliceOfficer>();
            cop.transform.position = at;
            for (var s = 0; s < 4; s++) cop.Inventory.ItemSlots.Add(new ItemSlot());
            // Only index 1 is filled, so slots 0, 2 and 3 stay empty, and a pickpocket screen
            // opened on this officer makes one zone, centred at (1 + 0.5) / 4 = 0.375.
            cop.Inventory.ItemSlots[1].SetStoredItem(new ItemDefinition { ID = "cuffs" }.GetDefaultInstance(1), false);
            cop.EnterVehicle(null, car);
        }
        return car;
    }

    public static LandVehicle Car(string name, Vector3 at)
    {
        // The 4.5 length lies along z with the rotation left at identity, so the car faces +z;
        // this box is the car's only BoxCollider, which the next line takes as its bounding box.
        var car = Box(name, at, new Vector3(2, 1.5f, 4.5f)).gameObject.AddComponent<LandVehicle>();
        car.boundingBox = car.GetComponentInChildren<BoxCollider>(true);
        car.Rb = car.gameObject.AddComponent<Rigidbody>();
        car.Agent = car.gameObject.AddComponent<VehicleAgent>();
        for (var i = 0; i < 4; i++)
            car.Wheels.Add(car.gameObject.AddComponent<WheelCollider>());
        foreach (var w in car.Wheels) w.suspensionSpring = new JointSpring { spring = 35000f, damper = 4500f };
        Vehicles.AllVehicles.Add(car);
        return car;
    }

    // A box standing on the ground at `at`.
    public static BoxCollider Box(string name, Vector3 at, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        // Raising the centre by half the height puts the bottom face at at.y: a 1.5-tall car at y
        // 0 spans y 0 to 1.5.
        box.center = new Vector3(0, size.y / 2, 0);
        return box;
    }
}
