// Stand-in for the game (Il2CppScheduleOne.*, Il2CppFishNet): plain data and the direct effect of each
// call. No AI and no networking: officers, stations and screens only record what they were told.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppFishNet.Connection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Il2CppFishNet.Connection
{
    public class NetworkConnection { }
}

namespace Il2CppScheduleOne
{
    public static class Registry
    {
        public static readonly Dictionary<string, ItemDefinition> Items = new();
        public static ItemDefinition GetItem(string id) => Items.GetValueOrDefault(id);
    }
}

namespace Il2CppScheduleOne.DevUtilities
{
    public class NetworkSingleton<T> : MonoBehaviour where T : Object
    {
        public static T Instance { get; set; }
        public static bool InstanceExists => Instance != null;
    }

    public class Singleton<T> : MonoBehaviour where T : Object
    {
        public static T Instance { get; set; }
        public static bool InstanceExists => Instance != null;
    }
}

namespace Il2CppScheduleOne.GameTime
{
    public class TimeManager : NetworkSingleton<TimeManager> { public int ElapsedDays; }
}

namespace Il2CppScheduleOne.Vehicles
{
    public class LandVehicle : MonoBehaviour
    {
        public bool IsPlayerOwned, isParked, IsVisible = true;
        public VehicleAgent Agent;
        public Rigidbody Rb;
        public BoxCollider boundingBox;
        public Il2CppReferenceArray<NPC> OccupantNPCs = new(4);
        public float TopSpeed = 100f, EngineTorque = 400f, BrakeForce = 1500f;
        public readonly List<WheelCollider> Wheels = new();
        // Negative when reversing.
        public float Speed_Kmh => Vector3.Dot(Rb.velocity, transform.forward) * 3.6f;

        public void SetTransform(Vector3 position, Quaternion rotation)
        {
            transform.position = position;
            transform.rotation = rotation;
        }

        public void Park(NetworkConnection conn, ParkData parkData, bool moveToSpot)
        {
            var lot = Object.FindObjectsOfType<ParkingLot>().First(l => l.GUID == parkData.lotGUID);
            var spot = lot.ParkingSpots[parkData.spotIndex];
            if (moveToSpot) SetTransform(spot.transform.position, spot.transform.rotation);
            Rb.velocity = Vector3.zero;
            spot.OccupantVehicle = this;
            isParked = true;
        }

        // The local player gets in.
        public void EnterVehicle()
        {
            Player.Local.CurrentVehicle = this;
            isParked = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroyVehicle()
        {
            if (NetworkSingleton<VehicleManager>.InstanceExists)
            {
                NetworkSingleton<VehicleManager>.Instance.AllVehicles.Remove(this);
                NetworkSingleton<VehicleManager>.Instance.PlayerOwnedVehicles.Remove(this);
            }
            Destroy(gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetVisible(bool vis) => IsVisible = vis;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCollisionEnter(Collision collision) { }
    }

    public class VehicleAgent : Behaviour
    {
        public void StopNavigating()
        {
            var rb = GetComponentInParent<Rigidbody>();
            if (rb != null) rb.velocity = Vector3.zero;
        }
    }

    public class VehicleManager : NetworkSingleton<VehicleManager>
    {
        public Il2CppSystem.Collections.Generic.List<LandVehicle> AllVehicles = new(), PlayerOwnedVehicles = new();
    }

    public class ParkData(Guid lotGUID, int spotIndex, EParkingAlignment alignment)
    {
        public Guid lotGUID = lotGUID;
        public int spotIndex = spotIndex;
    }
}

namespace Il2CppScheduleOne.Map
{
    public enum EParkingAlignment { FrontToKerb }

    public class ParkingSpot : MonoBehaviour
    {
        public EParkingAlignment Alignment;
        public LandVehicle OccupantVehicle;
    }

    public class ParkingLot : MonoBehaviour
    {
        public Guid GUID = Guid.NewGuid();
        public List<ParkingSpot> ParkingSpots = new();
        public Transform EntryPoint;

        // -1 when every spot holds a parked car.
        public int GetRandomFreeSpotIndex()
        {
            var free = Enumerable.Range(0, ParkingSpots.Count)
                .Where(i => ParkingSpots[i].OccupantVehicle == null || !ParkingSpots[i].OccupantVehicle.isParked).ToList();
            return free.Count == 0 ? -1 : free[Random.Shared.Next(free.Count)];
        }
    }

    public class PoliceStation : MonoBehaviour
    {
        public static readonly List<PoliceStation> PoliceStations = new();
        public Il2CppSystem.Collections.Generic.List<LandVehicle> PoliceVehicles = new();
        public ParkingLot PoliceVehicleParkingLot;
        public readonly List<LandVehicle> Returned = new();
        public int Dispatched;
        public Player DispatchTarget;

        public static PoliceStation GetClosestPoliceStation(Vector3 point) =>
            PoliceStations.Where(s => s != null).MinBy(s => Vector3.Distance(s.transform.position, point));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReturnVehicle(LandVehicle vehicle) => Returned.Add(vehicle);

        public void Dispatch(int officers, Player target)
        {
            Dispatched += officers;
            DispatchTarget = target;
        }
    }
}

namespace Il2CppScheduleOne.Lighting
{
    public class PoliceLight : MonoBehaviour
    {
        public bool IsOn;
        public AudioSource Siren = new();

        // The siren sounds with the lights.
        public void SetIsOn(bool isOn)
        {
            IsOn = isOn;
            if (isOn) Siren.Play();
            else Siren.Stop();
        }
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : MonoBehaviour
    {
        public NPCInventory Inventory = new();
        public NPCMovement Movement = new();
        public LandVehicle CurrentVehicle;
        public bool IsConscious = true;
        public string Speech;

        public void Speak(string text) => Speech = text;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterVehicle(NetworkConnection connection, LandVehicle veh)
        {
            for (var i = 0; i < veh.OccupantNPCs.Length; i++)
            {
                if (veh.OccupantNPCs[i] != null) continue;
                veh.OccupantNPCs[i] = this;
                CurrentVehicle = veh;
                return;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExitVehicle()
        {
            if (CurrentVehicle == null) return;
            for (var i = 0; i < CurrentVehicle.OccupantNPCs.Length; i++)
                if (CurrentVehicle.OccupantNPCs[i] == this) CurrentVehicle.OccupantNPCs[i] = null;
            CurrentVehicle = null;
        }
    }

    public class NPCInventory
    {
        public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots = new();
        // What this NPC would carry.
        public List<ItemDefinition> CarriedItems = new();

        public ItemDefinition GetRandomInventoryItem(Il2CppSystem.Collections.Generic.List<string> excluded)
        {
            var pick = CarriedItems.Where(d => !excluded.Contains(d.ID)).ToList();
            return pick.Count == 0 ? null : pick[Random.Shared.Next(pick.Count)];
        }
    }

    public class NPCMovement
    {
        public (Vector3 Direction, float Force)? Ragdoll;

        public void ActivateRagdoll_Server(Vector3 forcePoint, Vector3 forceDir, float forceMagnitude) =>
            Ragdoll = (forceDir, forceMagnitude);
    }
}

namespace Il2CppScheduleOne.Police
{
    public class PoliceOfficer : NPC
    {
        public Player PursuitTarget;
        public void BeginFootPursuit(Player target) => PursuitTarget = target;
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour
    {
        public static Player Local;
        public LandVehicle CurrentVehicle;
        public PlayerCrimeData CrimeData = new();
        public bool IsInVehicle => CurrentVehicle != null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SleepStart() { }
    }

    public class PlayerCrimeData
    {
        public enum EPursuitLevel { None, Investigating, Arresting, NonLethal, Lethal }
        public EPursuitLevel CurrentPursuitLevel;
        public readonly List<string> Crimes = new();
        // Ids of the crimes the player is seen committing right now.
        public readonly HashSet<string> CrimesInProgress = new();
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemDefinition
    {
        public string ID;
        public ItemInstance GetDefaultInstance(int quantity) => new() { Definition = this };
    }

    public class ItemInstance { public ItemDefinition Definition; }

    public class ItemSlot
    {
        public ItemInstance ItemInstance { get; private set; }
        public void ClearStoredInstance(bool _internal) => ItemInstance = null;
        public void SetStoredItem(ItemInstance instance, bool _internal) => ItemInstance = instance;
    }
}

namespace Il2CppScheduleOne.Equipping
{
    public class Equippable_RangedWeapon : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Equip(ItemInstance item) { }
    }
}

namespace Il2CppScheduleOne.UI
{
    // One green zone per filled slot of the NPC's pockets, spread along a slider from 0 to 1.
    public class PickpocketScreen : Singleton<PickpocketScreen>
    {
        public bool IsOpen;
        public float GreenAreaMinWidth = 0.05f, GreenAreaMaxWidth = 0.1f, SlideTime = 1f, Tolerance = 0.01f;
        public float slideTimeMultiplier = 1f;
        // Where the arrow stands on the slider; the player stops it there.
        public float ArrowPosition;
        public readonly List<(int Slot, float Centre, float Width)> Zones = new();

        public void Open(NPC npc)
        {
            var slots = npc.Inventory.ItemSlots;
            Zones.Clear();
            slideTimeMultiplier = 1f;
            IsOpen = true;
            for (var i = 0; i < slots.Count; i++)
            {
                if (slots[i].ItemInstance == null) continue;
                var width = GreenAreaMinWidth + (GreenAreaMaxWidth - GreenAreaMinWidth) * Random.Shared.NextSingle();
                Zones.Add((i, (i + 0.5f) / slots.Count, width));
                SetSlotLocked(i, true);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close()
        {
            IsOpen = false;
            Zones.Clear();
        }

        // Inside a zone: its slot unlocks and the slider speeds up. Outside: the NPC notices.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopArrow()
        {
            var hit = Zones.FindIndex(z => Math.Abs(ArrowPosition - z.Centre) <= z.Width / 2f + Tolerance);
            if (hit < 0)
            {
                Fail();
                Close();
                return;
            }
            var slot = Zones[hit].Slot;
            Zones.RemoveAt(hit);
            SetSlotLocked(slot, false);
            slideTimeMultiplier *= 1.25f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSlotLocked(int index, bool locked) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fail() { }
    }
}
