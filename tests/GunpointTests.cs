/*
 * Tests making police officers leave their car at gunpoint. Equipping a ranged weapon and keeping
 * it aimed at an occupied police car for long enough makes the cops leave it. They shout, then
 * pursue the player, the wanted level goes up, and the car stays protected from the station. The
 * aim must be held without a break, must have a clear line of sight, and must be within
 * GunpointRange.
 */
using Il2CppScheduleOne.Equipping;
using static Il2CppScheduleOne.PlayerScripts.PlayerCrimeData;

namespace TorriNo.Tests;

public class GunpointTests : ModTest
{
    [Fact]
    public void HoldingTheAim_MakesTheCopsGetOutAndKeepsTheCar()
    {
        var car = Scene.PoliceCar(new Vector3(0, 0, 15), 2);
        var cops = Cops(car);
        new GameObject("Pistol").AddComponent<Equippable_RangedWeapon>().Equip(null);
        Loader.Run(0.3f);
        // After 0.3 s both cops are still inside; by 0.5 s they have left, so the required hold
        // lies between those times.
        Assert.Equal(2, Cops(car).Length);
        Loader.Run(0.2f);
        Assert.Empty(Cops(car));
        Assert.All(cops, c => Assert.Equal("Drop the weapon!", c.Speech));
        Assert.Contains("Held up a police car: 2 got out.", Log);
        Loader.Run(1f);
        Assert.All(cops, c => Assert.Equal(P, c.PursuitTarget));
        Assert.Equal(EPursuitLevel.Lethal, P.CrimeData.CurrentPursuitLevel);
        Assert.Contains("TorriNo_CarTheft", P.CrimeData.CrimesInProgress);
        // The station refuses the held-up car, and the player is not put into it.
        Scene.Station.ReturnVehicle(car);
        Assert.Empty(Scene.Station.Returned);
        Assert.False(P.IsInVehicle);
    }

    [Fact]
    public void NeedsAClearSteadyAimInRange()
    {
        var cop = Cops(Scene.PoliceCar(new Vector3(0, 0, 15), 1))[0];
        new GameObject("Pistol").AddComponent<Equippable_RangedWeapon>().Equip(null);
        var wall = Scene.Box("Wall", new Vector3(0, 0, 8), new Vector3(6, 3, 0.3f));
        Loader.Run(1f);
        Assert.NotNull(cop.CurrentVehicle);

        // Looking away restarts the hold.
        Object.Destroy(wall.gameObject);
        Loader.Run(0.3f);
        // Turning the camera away for a single frame resets the hold, so the next 0.3 s is not
        // enough to clear the car.
        Camera.main.transform.position = new Vector3(20, 1.6f, 0);
        Loader.Frame();
        Camera.main.transform.position = new Vector3(0, 1.6f, 0);
        Loader.Run(0.3f);
        Assert.NotNull(cop.CurrentVehicle);

        // The car is 15 units away, so a 10-unit range blocks the holdup and a 30-unit range
        // allows it.
        Cfg.GunpointRange.Value = 10f;
        Loader.Run(1f);
        Assert.NotNull(cop.CurrentVehicle);
        Cfg.GunpointRange.Value = 30f;
        Loader.Run(1f);
        Assert.Null(cop.CurrentVehicle);
    }
}
