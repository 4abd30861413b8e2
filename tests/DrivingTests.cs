/*
 * Tests the siren key and the handling changes that apply while the player drives a police car.
 * The siren key works only from inside the car, Shift mutes the siren without turning the lights
 * off, and a further press switches both off. Boosted physics values are applied when the player
 * gets in and restored one frame after they get out. While boosted, the car ragdolls people,
 * shoves other cars and loses some speed each time, but a wall stops it dead.
 */
using Il2CppScheduleOne.Lighting;
using Il2CppScheduleOne.NPCs;

namespace TorriNo.Tests;

public class DrivingTests : ModTest
{
    [Fact]
    public void SirenKey_SwitchesLightsAndShiftMutesTheSiren()
    {
        var car = Scene.PoliceCar(new Vector3(3, 0, 0));
        var light = car.GetComponentInChildren<PoliceLight>(true);
        // Before the player gets in, G does nothing.
        Press(Key.G, 0.1f);
        Assert.False(light.IsOn);

        Press(Key.F);
        Press(Key.G, 0.1f);
        Assert.True(light.IsOn && light.Siren.isPlaying && !light.Siren.mute);
        Keyboard.current[Key.LeftShift].isPressed = true;
        Press(Key.G, 0.1f);
        Keyboard.current[Key.LeftShift].isPressed = false;
        Assert.True(light.IsOn && light.Siren.mute);
        Press(Key.G, 0.1f);
        Assert.False(light.IsOn || light.Siren.isPlaying);
    }

    [Fact]
    public void Boost_WhileThePlayerDrivesAPoliceCar()
    {
        var car = Scene.PoliceCar(new Vector3(3, 0, 0));
        Press(Key.F);
        // Mass rises from 1 to 4, and the expected engine torque is the base 400 times 4 times
        // 1.8.
        Assert.Equal((160f, 4f, 400f * 4f * 1.8f, 6000f), (car.TopSpeed, car.Rb.mass, car.EngineTorque, car.BrakeForce));
        Assert.All(car.Wheels, w => Assert.Equal((140000f, 18000f), (w.suspensionSpring.spring, w.suspensionSpring.damper)));

        P.CurrentVehicle = null;
        Loader.Frame();
        Assert.Equal((100f, 1f, 400f, 1500f), (car.TopSpeed, car.Rb.mass, car.EngineTorque, car.BrakeForce));
        Assert.All(car.Wheels, w => Assert.Equal((35000f, 4500f), (w.suspensionSpring.spring, w.suspensionSpring.damper)));
    }

    [Fact]
    public void Boost_PlowsThroughPeopleAndCarsButNotWalls()
    {
        var car = Scene.PoliceCar(new Vector3(3, 0, 0));
        Press(Key.F);
        var walker = Scene.Box("Walker", new Vector3(3, 0, 8), new Vector3(0.6f, 1.8f, 0.6f)).gameObject.AddComponent<NPC>();
        car.Rb.velocity = new Vector3(0, 0, 20);
        Loader.Run(0.5f);
        // The walker is ragdolled along +z with force 20, matching the car's speed, and the hit
        // costs the car 3 units of speed.
        Assert.Equal((new Vector3(0, 0, 1), 20f), walker.Movement.Ragdoll);
        Assert.Equal(17f, car.Rb.velocity.z, 3);

        var ahead = Scene.Car("Sedan", car.transform.position + new Vector3(0, 0, 6));
        Loader.Run(0.3f);
        // Hitting the sedan leaves the car with 0.85 of its 17 and pushes the sedan at 0.6 of it.
        Assert.Equal(17f * 0.85f, car.Rb.velocity.z, 3);
        Assert.Equal(17f * 0.6f, ahead.Rb.velocity.z, 3);

        Scene.Box("Wall", car.transform.position + new Vector3(0, 0, 12), new Vector3(10, 3, 0.5f));
        Loader.Run(1f);
        // A wall is not plowed through: the car ends at zero velocity.
        Assert.Equal(Vector3.zero, car.Rb.velocity);
    }
}
