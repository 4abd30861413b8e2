using System;
using System.Collections.Generic;
using Il2CppFishNet.Connection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Lighting;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TorriNo
{
    // Stealing police cars, like GTA: walk up to one, press the steal key, jump in and drive off. They
    // can't be kept: a new day or sleep sends them back to their station. The one you're driving isn't
    // taken from under you; it goes back once you're out of it.
    internal static class Carjack
    {
        // Police cars the player got into via EnterDirect.
        private static readonly HashSet<IntPtr> _direct = new HashSet<IntPtr>();
        // A police car you got out of and parked up is safe from station-confiscation for a while;
        // once that runs out the station can take it back.
        private static readonly Dictionary<IntPtr, float> _abandonedUntil = new Dictionary<IntPtr, float>();
        private const float AbandonedProtectSeconds = 300f;
        // Police cars we've already carjacked / held up / found a downed officer in, so we don't double-steal.
        private static readonly HashSet<IntPtr> _handled = new HashSet<IntPtr>();
        // Police cars you've stolen (carjacked, held up, downed officer). New day or sleep sends them back.
        private static readonly List<LandVehicle> _stolen = new List<LandVehicle>();
        private static int _lastDay = -1;
        private static LandVehicle _directRide;   // the police car you got into via EnterDirect
        private static float _directRideSince;
        private static float _nextDeathScan;
        private const float DeathScanInterval = 0.5f;
        private const float DeathScanRange = 120f;
        private static bool _resetPending;        // new day arrived while you were driving one
        private static bool _cleanedOnLoad;
        // True while WE are toggling an officer's exit, so OnNpcExited ignores it.
        internal static bool Busy;

        private static GtaConfig Cfg => GtaMod.Cfg;

        // Drop transient state: runs before a save/exit so nothing points at destroyed game objects.
        internal static void Reset()
        {
            _direct.Clear();
            _abandonedUntil.Clear();
            _handled.Clear();
            _stolen.Clear();
            _directRide = null;
            _resetPending = false;
            // Lets the next Tick remove owned police cars again.
            _cleanedOnLoad = false;
            _lastDay = -1;
        }

        private static VehicleManager Manager =>
            NetworkSingleton<VehicleManager>.InstanceExists ? NetworkSingleton<VehicleManager>.Instance : null;

        // True while the police car is yours for now: one you got into, or one you got out of and
        // parked up less than a while ago.
        internal static bool IsProtected(LandVehicle v)
        {
            if (v == null) return false;
            // Keys are the native object pointer, so different managed wrappers of the same car
            // still match as one entry.
            IntPtr k = v.Pointer;
            if (_directRide != null && _directRide.Pointer == k) return true; // one you're driving: the station shouldn't grab it
            return _abandonedUntil.TryGetValue(k, out float until) && Time.time < until;
        }

        // NPCs may only get into police cars that aren't protected.
        internal static bool AllowNpcEnter(LandVehicle v)
        {
            return !IsProtected(v);
        }

        internal static void Tick()
        {
            Player p = Player.Local;
            if (p == null) return;
            VehicleManager vm = Manager;
            if (vm == null) return;

            if (!_cleanedOnLoad)
            {
                // Set before the call so the owned-car cleanup runs once per Reset, and only after
                // the player and manager exist.
                _cleanedOnLoad = true;
                RemoveOwnedPoliceCars(vm, "loaded save");
            }

            if (NetworkSingleton<TimeManager>.InstanceExists)
            {
                int days = NetworkSingleton<TimeManager>.Instance.ElapsedDays;
                // _lastDay starts at -1, so the first tick after a load or Reset only records the
                // day; a change from 4 to 5 then calls OnNewDay once.
                if (_lastDay >= 0 && days != _lastDay) OnNewDay();
                _lastDay = days;
            }

            // Out of the police car: it's no longer the player's.
            if (_directRide != null && !p.IsInVehicle && Time.time - _directRideSince > 1.5f)
            {
                try { _directRide.IsPlayerOwned = false; } catch {}
                _abandonedUntil[_directRide.Pointer] = Time.time + AbandonedProtectSeconds;
                _directRide = null;
            }

            if (_resetPending && !p.IsInVehicle) ReturnStolenCars("new day");

            if (Cfg.ReplaceOnDriverDeath.Value && Time.time >= _nextDeathScan)
            {
                _nextDeathScan = Time.time + DeathScanInterval;
                ScanForDeadDrivers(vm, p);
            }

            Keyboard kb = Keyboard.current;
            if (kb != null && kb[Cfg.StealKey].wasPressedThisFrame && !p.IsInVehicle
                && Cursor.lockState == CursorLockMode.Locked)
            {
                TrySteal(p, vm);
            }
        }

        // ---------------------------------------------------------------- new day / sleep

        // A police car you're driving won't be taken out from under you at a new day; it goes back
        // once you get out.
        internal static void OnNewDay()
        {
            Player p = Player.Local;
            // A new day while riding only sets _resetPending; Tick returns the cars once the
            // player is out.
            if (p != null && p.IsInVehicle && _directRide != null) { _resetPending = true; GtaMod.Log.Msg("New day: your police car goes back to the station once you get out."); return; }
            ReturnStolenCars("new day");
        }

        internal static void OnSleep() { ReturnStolenCars("sleep"); }

        // Sends every stolen police car back to its station and removes any police car on the player's save.
        private static void ReturnStolenCars(string why)
        {
            _resetPending = false;
            int n = 0;
            foreach (LandVehicle v in _stolen)
            {
                if (v != null && SendHome(v)) n++;
            }
            // _handled is cleared too, so the same cars can be carjacked or held up again after
            // they return.
            _stolen.Clear();
            _handled.Clear();

            VehicleManager vm = Manager;
            if (vm != null) RemoveOwnedPoliceCars(vm, why);

            if (n > 0) GtaMod.Log.Msg(n + " stolen police car(s) went back to the station (" + why + ").");
        }

        // Hands the car back to its station and parks it in the station lot a moment later.
        private static bool SendHome(LandVehicle v)
        {
            IntPtr ptr = v.Pointer;
            _direct.Remove(ptr);
            _abandonedUntil.Remove(ptr);
            if (_directRide != null && _directRide.Pointer == ptr) _directRide = null;
            try { v.IsPlayerOwned = false; } catch {}

            if (v.Agent != null) v.Agent.enabled = true; // we switched it off to carjack; otherwise it won't drive back
            if (v.Rb != null) { v.Rb.velocity = Vector3.zero; v.Rb.angularVelocity = Vector3.zero; }

            PoliceLight pl = v.GetComponentInChildren<PoliceLight>(true);
            if (pl != null && pl.IsOn) pl.SetIsOn(false);

            // An inactive car is still dropped from the tracking sets but counts as not sent home.
            if (!v.gameObject.activeSelf) return false;
            PoliceStation home = OwningStation(v);
            // Falls back to the nearest station for parking, but ReturnVehicle is only called on a
            // station that lists the car.
            PoliceStation st = home ?? PoliceStation.GetClosestPoliceStation(v.transform.position);
            if (st == null) return false;

            if (home != null)
            {
                try { st.ReturnVehicle(v); }
                catch (Exception e) { GtaMod.Verbose("ReturnVehicle: " + e.Message); }
            }
            // Checked again after the delay: the car may have been destroyed, disabled or already
            // parked by ReturnVehicle.
            GtaMod.Later(0.2f, "park police car", delegate
            {
                if (v != null && v.gameObject.activeSelf && !v.isParked) ParkInLot(v, st);
            });
            return true;
        }

        // Parks in a random free spot of the station lot, or at the lot's entrance when it's full.
        private static void ParkInLot(LandVehicle v, PoliceStation station)
        {
            ParkingLot lot = station.PoliceVehicleParkingLot;
            if (lot == null) return;
            int i = lot.GetRandomFreeSpotIndex();
            // A negative index means no free spot.
            if (i < 0)
            {
                GtaMod.Verbose("Station lot is full, putting the police car at its entrance.");
                Transform t = lot.EntryPoint != null ? lot.EntryPoint : station.transform;
                v.SetTransform(t.position + Vector3.up * 0.3f, t.rotation);
                return;
            }
            ParkingSpot spot = lot.ParkingSpots[i];
            v.Park(null, new ParkData(lot.GUID, i, spot.Alignment), true);
        }

        // The station whose police vehicles include this car, or null.
        private static PoliceStation OwningStation(LandVehicle v)
        {
            var list = PoliceStation.PoliceStations;
            if (list == null) return null;
            for (int i = 0; i < list.Count; i++)
            {
                PoliceStation s = list[i];
                if (s == null || s.PoliceVehicles == null) continue;
                foreach (LandVehicle own in s.PoliceVehicles)
                {
                    if (own != null && own.Pointer == v.Pointer) return s;
                }
            }
            return null;
        }

        private static void RemoveOwnedPoliceCars(VehicleManager vm, string why)
        {
            var owned = vm.PlayerOwnedVehicles;
            if (owned == null) return;
            // Collected first, then destroyed, so destroying doesn't happen while the owned list
            // is being indexed.
            List<LandVehicle> bad = new List<LandVehicle>();
            for (int i = 0; i < owned.Count; i++)
            {
                LandVehicle v = owned[i];
                // The car in _direct is kept even though it is player-owned.
                if (v == null || _direct.Contains(v.Pointer)) continue;
                if (IsPolice(v)) bad.Add(v);
            }
            // Each car has its own try so one failure doesn't stop the rest.
            foreach (LandVehicle v in bad) try { v.DestroyVehicle(); } catch (Exception e) { GtaMod.Verbose("DestroyVehicle: " + e.Message); }
            if (bad.Count > 0) GtaMod.Log.Msg("Removed " + bad.Count + " police car(s) you owned (" + why + "). Police cars can't be kept.");
        }

        // ---------------------------------------------------------------- carjack

        private static void TrySteal(Player p, VehicleManager vm)
        {
            LandVehicle v = FindNearestPoliceCar(vm, p.transform.position, Cfg.StealRange.Value);
            if (v == null) return;

            // A car already in _direct is re-entered without a new theft, crime or minigame.
            if (_direct.Contains(v.Pointer)) { EnterDirect(v); return; }
            if (v.IsPlayerOwned) { v.EnterVehicle(); return; }

            // Abs so a car reversing fast is refused too.
            if (Mathf.Abs(v.Speed_Kmh) > Cfg.MaxCarjackSpeedKmh.Value)
            {
                GtaMod.Log.Msg("That police car is moving too fast to carjack. Point a gun at it to make it stop.");
                return;
            }
            List<NPC> occ = Occupants(v);
            // The car is stopped before the Minigame.Active check, so it halts even when a
            // takedown is already running.
            StopAI(v);
            if (Minigame.Active) return;            // a takedown you walked into is already in progress
            // If Start returns false, the carjack happens at once below.
            if (occ.Count > 0 && Cfg.CarjackMinigame.Value
                && Minigame.Start(v, occ[0], p, delegate { DoCarjack(v, p); }))
            {
                return;
            }
            DoCarjack(v, p);
        }

        private static void DoCarjack(LandVehicle v, Player p)
        {
            if (v == null || p == null) return;

            // Occupants are read again because this may run later as the minigame callback.
            List<NPC> occ = Occupants(v);
            StopAI(v);

            foreach (NPC npc in occ) DragOut(npc, v, p);

            if (Cfg.AddTheftCrime.Value) Reactions.AddTheft(p);
            Reactions.Seen(p, "TorriNo_CarTheft", Cfg.NoticeSeconds.Value);
            Reactions.Wanted(p);

            GtaMod.Log.Msg(occ.Count > 0
                ? "Carjacked a police car (" + occ.Count + " thrown out)."
                : "Stealing a parked police car.");

            // Marked before the delayed Seize so the death scan and hold-up skip this car
            // meanwhile.
            _handled.Add(v.Pointer);
            // 0.6 s gives dragged-out occupants time to clear the seats; an empty car is taken
            // almost at once.
            float settle = occ.Count > 0 ? 0.6f : 0.05f;
            GtaMod.Later(settle, "steal police car", delegate { Seize(v, true); });
        }

        private static LandVehicle FindNearestPoliceCar(VehicleManager vm, Vector3 pos, float range)
        {
            LandVehicle best = null;
            // Starting at the range means only cars closer than it are picked; ties keep the first
            // found.
            float bestDist = range;
            var all = vm.AllVehicles;
            for (int i = 0; i < all.Count; i++)
            {
                LandVehicle v = all[i];
                if (v == null || !v.gameObject.activeInHierarchy) continue;
                // Distance to the hull rather than to the car's origin.
                float d = DistanceToCar(v, pos);
                // The distance test runs before IsPolice, which searches the car's children.
                if (d >= bestDist) continue;
                if (!IsPolice(v)) continue;
                bestDist = d;
                best = v;
            }
            return best;
        }

        // Distance from a point to the car's bounding box, clamping each local-axis offset to the box.
        private static float DistanceToCar(LandVehicle v, Vector3 pos)
        {
            BoxCollider box = v.boundingBox;
            // Without a bounding box: distance to the origin minus 2 m, never below 0; 5 m away
            // gives 3.
            if (box == null) return Mathf.Max(0f, Vector3.Distance(pos, v.transform.position) - 2f);
            Transform t = box.transform;
            // Works in the box's local space, so a rotated car is measured along its own axes.
            Vector3 local = t.InverseTransformPoint(pos) - box.center;
            Vector3 h = box.size * 0.5f;
            Vector3 closest = new Vector3(
                Mathf.Clamp(local.x, -h.x, h.x),
                Mathf.Clamp(local.y, -h.y, h.y),
                Mathf.Clamp(local.z, -h.z, h.z));
            // A point inside the box gives 0; a point 3 m ahead of a box with half-length 2 gives
            // 1.
            return Vector3.Distance(pos, t.TransformPoint(closest + box.center));
        }

        // Dragged out, thrown clear, then they square up to you a moment later.
        private static void DragOut(NPC npc, LandVehicle v, Player p)
        {
            Exit(npc);
            Reactions.Say(npc, "Hey! That's a police vehicle!");

            float force = Cfg.DragOutForce.Value;
            if (force > 0f)
            {
                // Ragdoll is delayed 0.1 s so it applies after the exit.
                GtaMod.Later(0.1f, "ragdoll", delegate
                {
                    if (npc == null) return;
                    Vector3 from = npc.transform.position - v.transform.position;
                    from.y = 0f;
                    // An NPC within 0.1 m of the car's origin has no usable direction, so it is
                    // thrown to the car's left.
                    if (from.sqrMagnitude < 0.01f) from = -v.transform.right;
                    // Adds lift: a flat (1,0,0) becomes about (0.96, 0.29, 0).
                    from = (from.normalized + Vector3.up * 0.3f).normalized;
                    npc.Movement.ActivateRagdoll_Server(npc.transform.position + Vector3.up, from, force);
                });
            }

            GtaMod.Later(2.2f, "carjack reaction", delegate { Reactions.Pursue(npc, p); });
        }

        // ---------------------------------------------------------------- gun + shoot

        // An occupied police car that isn't the player's and hasn't been dealt with yet.
        internal static bool CanHoldUp(LandVehicle v)
        {
            // Each hold-up or seizure happens once per car until _handled is cleared.
            return v != null && !v.IsPlayerOwned && !_handled.Contains(v.Pointer)
                   && IsPolice(v) && Occupants(v).Count > 0;
        }

        // At gunpoint the officers get out and come after you; the car is kept parked for you.
        internal static void HoldUp(LandVehicle v, Player p)
        {
            if (!CanHoldUp(v)) return;
            _handled.Add(v.Pointer);
            List<NPC> occ = Occupants(v);

            StopAI(v);
            foreach (NPC npc in occ)
            {
                Exit(npc);
                Reactions.Say(npc, "Drop the weapon!");
                GtaMod.Later(0.5f, "gunpoint reaction", delegate { Reactions.Pursue(npc, p); });
            }

            Reactions.Seen(p, "TorriNo_CarTheft", Cfg.NoticeSeconds.Value);
            Reactions.Wanted(p);

            GtaMod.Log.Msg("Held up a police car: " + occ.Count + " got out.");
            GtaMod.Later(0.8f, "keep held-up police car", delegate { Seize(v, false); });
        }

        // A nearby police car with an unconscious occupant: everyone gets out and the car is kept
        // parked for the player.
        private static void ScanForDeadDrivers(VehicleManager vm, Player p)
        {
            Vector3 from = p.transform.position;
            var all = vm.AllVehicles;
            for (int i = 0; i < all.Count; i++)
            {
                LandVehicle v = all[i];
                if (v == null || v.IsPlayerOwned || _handled.Contains(v.Pointer)) continue;
                // Squared distances avoid a square root; 120 m compares against 14400.
                if ((v.transform.position - from).sqrMagnitude > DeathScanRange * DeathScanRange) continue;
                List<NPC> occ = Occupants(v);
                if (occ.Count == 0 || !IsPolice(v)) continue;
                bool down = false;
                // One unconscious occupant is enough.
                foreach (NPC npc in occ) { if (!npc.IsConscious) { down = true; break; } }
                if (!down) continue;

                _handled.Add(v.Pointer);
                StopAI(v);
                foreach (NPC npc in occ)
                {
                    Exit(npc);
                    // Only conscious partners go after the player.
                    if (npc.IsConscious) GtaMod.Later(0.5f, "partner reaction", delegate { Reactions.Pursue(npc, p); });
                }
                GtaMod.Verbose("Officer driving a police car is down, keeping the car.");
                GtaMod.Later(1f, "keep police car of downed officer", delegate { Seize(v, false); });
            }
        }

        // An unconscious officer leaving an otherwise empty police car: keep the car.
        internal static void OnNpcExited(NPC npc, LandVehicle v)
        {
            // Busy is set while this class makes an NPC exit, so only other exits are handled
            // here.
            if (Busy || v == null || npc == null) return;
            if (!Cfg.ReplaceOnDriverDeath.Value) return;
            if (npc.IsConscious || v.IsPlayerOwned || _handled.Contains(v.Pointer)) return;
            // Only once the car is empty.
            if (Occupants(v).Count > 0) return;
            if (!IsPolice(v)) return;
            _handled.Add(v.Pointer);
            GtaMod.Later(1f, "keep police car of downed officer", delegate { Seize(v, false); });
        }

        // Hand the keys to the player; enter immediately, or leave them parked for later.
        private static void Seize(LandVehicle v, bool enter)
        {
            if (v == null) return;
            IntPtr key = v.Pointer;
            StopAI(v);
            // Cleared first so entering drops the timed protection and leaving parked restarts it.
            _abandonedUntil.Remove(key);
            // The same car is never listed twice.
            if (!_stolen.Exists(x => x != null && x.Pointer == key)) _stolen.Add(v);

            if (enter) EnterDirect(v);
            else _abandonedUntil[key] = Time.time + AbandonedProtectSeconds;
        }

        // Get into a police car, marked as the player's while riding it.
        private static void EnterDirect(LandVehicle v)
        {
            _direct.Add(v.Pointer);
            _abandonedUntil.Remove(v.Pointer);
            StopAI(v);
            // The agent stays off while ridden; SendHome turns it back on.
            if (v.Agent != null) v.Agent.enabled = false;
            // Ownership is cleared by Tick after the player leaves, or by SendHome.
            try { v.IsPlayerOwned = true; } catch {}
            _directRide = v;
            _directRideSince = Time.time;
            v.EnterVehicle();
            GtaMod.Log.Msg("In the police car. [" + Cfg.SirenKey + "] lights + siren, Shift+[" + Cfg.SirenKey + "] mute siren.");
        }

        // ---------------------------------------------------------------- helpers

        // Sets Busy so OnNpcExited ignores exits we cause.
        private static void Exit(NPC npc)
        {
            Busy = true;
            // finally resets Busy even if ExitVehicle throws.
            try { npc.ExitVehicle(); }
            finally { Busy = false; }
        }

        private static void StopAI(LandVehicle v)
        {
            try { if (v.Agent != null) v.Agent.StopNavigating(); }
            catch (Exception e) { GtaMod.Verbose("StopNavigating: " + e.Message); }
        }

        internal static List<NPC> Occupants(LandVehicle v)
        {
            List<NPC> list = new List<NPC>();
            Il2CppReferenceArray<NPC> arr = v.OccupantNPCs;
            if (arr == null) return list;
            for (int i = 0; i < arr.Length; i++)
            {
                // Empty seats are null and skipped.
                if (arr[i] != null) list.Add(arr[i]);
            }
            return list;
        }

        // Police lights or a police officer inside.
        internal static bool IsPolice(LandVehicle v)
        {
            // Inactive children count too, so an empty parked car with its lights off is still
            // police.
            if (v.GetComponentInChildren<PoliceLight>(true) != null) return true;
            foreach (NPC npc in Occupants(v))
            {
                if (npc.TryCast<PoliceOfficer>() != null) return true;
            }
            return false;
        }
    }
}
