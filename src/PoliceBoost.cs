using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace TorriNo;

/// <summary>
/// A police car the player drives is faster and heavier, with engine, brakes and suspension
/// scaled to the weight, and plows through the cars and people it hits.
/// </summary>
internal static class PoliceBoost
{
    // The boosted car and its values from before the boost.
    private static LandVehicle _car;
    private static float _topSpeed, _mass, _torque, _brake;
    private static readonly System.Collections.Generic.List<JointSpring> _springs = new();
    // The boosted car's velocity in the last physics step: its speed just before a crash.
    private static Vector3 _velocity;

    // On scene unload the car is gone, so it is forgotten without being touched.
    internal static void Reset() => _car = null;

    internal static void Tick()
    {
        var p = Player.Local;
        var v = p != null ? p.CurrentVehicle : null;
        if (_car != null && (v == null || v.Pointer != _car.Pointer)) Restore();
        if (v == null || _car != null || !Carjack.IsPolice(v)) return;

        var cfg = GtaMod.Cfg;
        var mass = cfg.MassMultiplier.Value;
        _car = v;
        _topSpeed = v.TopSpeed;
        _mass = v.Rb.mass;
        _torque = v.EngineTorque;
        _brake = v.BrakeForce;
        v.TopSpeed *= cfg.SpeedMultiplier.Value;
        v.Rb.mass *= mass;
        // The engine first makes up for the weight, then gets the extra power on top.
        v.EngineTorque *= mass * cfg.AccelerationMultiplier.Value;
        v.BrakeForce *= mass;
        _springs.Clear();
        foreach (var w in v.Wheels)
        {
            var s = w.suspensionSpring;
            _springs.Add(s);
            s.spring *= mass;
            s.damper *= mass;
            w.suspensionSpring = s;
        }
    }

    private static void Restore()
    {
        var v = _car;
        _car = null;
        v.TopSpeed = _topSpeed;
        v.Rb.mass = _mass;
        v.EngineTorque = _torque;
        v.BrakeForce = _brake;
        for (var i = 0; i < v.Wheels.Count && i < _springs.Count; i++) v.Wheels[i].suspensionSpring = _springs[i];
    }

    internal static void OnFixedUpdate(LandVehicle v)
    {
        if (_car != null && v.Pointer == _car.Pointer) _velocity = v.Rb.velocity;
    }

    // Cars and people don't stop the boosted car: it keeps PlowThrough of its speed and what it hit
    // is thrown along. Anything else (walls, poles) stops it as usual.
    internal static void OnCollision(LandVehicle v, Collision collision)
    {
        if (_car == null || v.Pointer != _car.Pointer || collision.collider == null) return;
        var cfg = GtaMod.Cfg;
        var car = collision.collider.GetComponentInParent<LandVehicle>();
        var npc = car == null ? collision.collider.GetComponentInParent<NPC>() : null;
        if (car == null && npc == null) return;

        var speed = _velocity.magnitude;
        var dir = _velocity.normalized;
        v.Rb.velocity = Vector3.Lerp(v.Rb.velocity, _velocity, cfg.PlowThrough.Value);
        if (car != null)
        {
            if (car.Rb != null) car.Rb.velocity += dir * (cfg.ShoveStrength.Value * speed);
        }
        else
        {
            npc.Movement.ActivateRagdoll_Server(npc.transform.position, dir, cfg.PersonLaunch.Value * speed);
        }
    }
}
