/*
 * Tests police-car theft from start to finish in a test scene. Each test places cars with
 * Scene.PoliceCar, presses keys with Press and moves time forward with Loader.Run or Loader.Frame.
 * It then checks the player's vehicle, crime record, pursuit level, station dispatch and log.
 * Delayed effects, such as the notice running out, cops starting pursuit or ownership being
 * released, are checked only after enough simulated seconds have passed. Between phases, the
 * player is moved tens of units along z so that earlier cars are out of steal range for the next
 * press. Settings are changed through Cfg, or by replacing GtaMod.Cfg, before the press that
 * should use them.
 */
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Police;
using static Il2CppScheduleOne.PlayerScripts.PlayerCrimeData;

namespace TorriNo.Tests;

public class CarjackTests : ModTest
{
    [Fact]
    public void StealParked_NearestCarWithTheftNoticeWantedAndDispatch()
    {
        // This car is 3 units away and the second one is 4 units away, so the press must pick this
        // nearer car.
        var car = Scene.PoliceCar(new Vector3(3, 0, 0));
        Scene.PoliceCar(new Vector3(-4, 0, 0));
        Press(Key.F);
        Assert.Equal(car, P.CurrentVehicle);
        Assert.True(car.IsPlayerOwned);
        // Exactly one Theft entry is recorded, and the later re-entry checks that it stays at one.
        Assert.Equal(["Theft"], P.CrimeData.Crimes);
        Assert.Contains("TorriNo_CarTheft", P.CrimeData.CrimesInProgress);
        Assert.Equal(EPursuitLevel.Lethal, P.CrimeData.CurrentPursuitLevel);
        // The station dispatches 4 units, all aimed at the player.
        Assert.Equal((4, P), (Scene.Station.Dispatched, Scene.Station.DispatchTarget));
        // Once NoticeSeconds have passed, the car theft crime in progress is cleared again.
        Loader.Run(Cfg.NoticeSeconds.Value);
        Assert.Empty(P.CrimeData.CrimesInProgress);

        // Out and back in: no new theft.
        P.CurrentVehicle = null;
        // Two seconds outside the car is enough for it to stop being player-owned.
        Loader.Run(2f);
        Assert.False(car.IsPlayerOwned);
        // Getting back into the same car must not record a second theft, even though ownership was
        // released.
        Press(Key.F);
        Assert.Equal(car, P.CurrentVehicle);
        Assert.Single(P.CrimeData.Crimes);
    }

    [Fact]
    public void StealParked_ReactionsFollowTheirSettingsAndRange()
    {
        // Builds a config from preference lines: an arresting pursuit level, no wanted level on
        // stealing and no police notice.
        GtaMod.Cfg = Settings("PursuitLevel = Arresting", "WantedOnSteal = False", "PoliceNotice = False");
        var first = Scene.PoliceCar(new Vector3(3, 0, 0));
        Press(Key.F, 0.1f);
        Assert.Equal(first, P.CurrentVehicle);
        Assert.Single(P.CrimeData.Crimes);
        Assert.Empty(P.CrimeData.CrimesInProgress);
        // With WantedOnSteal off, pursuit stays None and nobody is dispatched, but the theft is
        // still recorded.
        Assert.Equal((EPursuitLevel.None, 0), (P.CrimeData.CurrentPursuitLevel, Scene.Station.Dispatched));

        // A higher level already in force stays.
        Cfg.WantedOnSteal.Value = true;
        // The steal only raises the pursuit level, so this NonLethal level must survive the next
        // theft while dispatch still sends 4 units.
        P.CrimeData.CurrentPursuitLevel = EPursuitLevel.NonLethal;
        P.CurrentVehicle = null;
        // Moving 50 units along z leaves the first car out of reach, so the next press can only
        // find the new car.
        P.transform.position = new Vector3(0, 0, 50);
        var second = Scene.PoliceCar(new Vector3(3, 0, 50));
        Press(Key.F, 0.1f);
        Assert.Equal(second, P.CurrentVehicle);
        Assert.Equal((EPursuitLevel.NonLethal, 4), (P.CrimeData.CurrentPursuitLevel, Scene.Station.Dispatched));

        // Out of range: nothing happens.
        P.CurrentVehicle = null;
        P.transform.position = new Vector3(0, 0, 100);
        Scene.PoliceCar(new Vector3(7, 0, 100));
        Press(Key.F, 0.1f);
        Assert.False(P.IsInVehicle);
        // The count of two is just the two earlier thefts; the car 7 units away was not taken.
        Assert.Equal(2, P.CrimeData.Crimes.Count);
    }

    [Fact]
    public void Carjack_WithoutMinigame_ThrowsTheCopsOut()
    {
        // With the minigame off, pressing F at an occupied car carjacks it straight away.
        Cfg.CarjackMinigame.Value = false;
        var car = Scene.PoliceCar(new Vector3(3, 0, 0), 2);
        var cops = Cops(car);
        // A speed of 2 is slow enough to carjack; the carjack then sets the car's velocity to
        // zero.
        car.Rb.velocity = new Vector3(0, 0, 2);
        Press(Key.F);
        Assert.Equal(Vector3.zero, car.Rb.velocity);
        Assert.Equal(car, P.CurrentVehicle);
        Assert.Contains("Carjacked a police car (2 thrown out).", Log);
        foreach (var cop in cops)
        {
            Assert.Null(cop.CurrentVehicle);
            Assert.Equal("Hey! That's a police vehicle!", cop.Speech);
            Assert.Equal(6f, cop.Movement.Ragdoll?.Force);
            // Pursuit is not immediate: the thrown-out cops only target the player after a delay,
            // which Loader.Run(1.5f) covers.
            Assert.Null(cop.PursuitTarget);
        }
        Loader.Run(1.5f);
        Assert.All(cops, c => Assert.Equal(P, c.PursuitTarget));

        // DragOutForce 0: no ragdoll.
        Cfg.DragOutForce.Value = 0f;
        P.CurrentVehicle = null;
        P.transform.position = new Vector3(0, 0, 50);
        var cop2 = Cops(Scene.PoliceCar(new Vector3(3, 0, 50), 1))[0];
        Press(Key.F);
        Assert.Null(cop2.CurrentVehicle);
        Assert.Null(cop2.Movement.Ragdoll);
        // Knocked out meanwhile: no pursuit.
        cop2.IsConscious = false;
        Loader.Run(1.5f);
        Assert.Null(cop2.PursuitTarget);
    }

    [Fact]
    public void TooFast_ForwardsOrBackwards_IsRefused()
    {
        var car = Scene.PoliceCar(new Vector3(3, 0, 0), 1);
        // Both directions are refused, so the speed check does not depend on the sign of the
        // velocity; the position is reset on each pass because the earlier simulation moved the
        // car.
        foreach (var speed in new[] { 10f, -10f })
        {
            car.transform.position = new Vector3(3, 0, 0);
            car.Rb.velocity = new Vector3(0, 0, speed);
            Press(Key.F, 0.05f);
        }
        Assert.Equal(2, Log.Count(l => l == "That police car is moving too fast to carjack. Point a gun at it to make it stop."));
        Assert.False(P.IsInVehicle);
        // A refused carjack opens no minigame screen and leaves the cop in the car.
        Assert.False(Scene.Screen.IsOpen);
        Assert.Equal(car, Cops(car)[0].CurrentVehicle);
    }

    [Fact]
    public void DownedOfficer_TheCarIsKeptAndProtected()
    {
        // At z=30 the car is beyond steal range; once one officer is downed, both occupants leave
        // within 2 s and only the conscious partner pursues.
        var car = Scene.PoliceCar(new Vector3(0, 0, 30), 2);
        var (down, partner) = (Cops(car)[0], Cops(car)[1]);
        down.IsConscious = false;
        Loader.Run(2f);
        Assert.Empty(Cops(car));
        Assert.Equal((null, P), (down.PursuitTarget, partner.PursuitTarget));

        // Out of the scan's reach, an unconscious officer leaves an otherwise empty car.
        var lone = Scene.PoliceCar(new Vector3(0, 0, 500), 1);
        var cop = Cops(lone)[0];
        cop.IsConscious = false;
        cop.ExitVehicle();
        Loader.Run(1.5f);
        Scene.Station.ReturnVehicle(car);
        Scene.Station.ReturnVehicle(lone);
        // The station refuses to take back both cars, so a car emptied by a downed officer is
        // protected like a stolen one.
        Assert.Empty(Scene.Station.Returned);
    }

    [Fact]
    public void Protection_OnlyForThePlayersPoliceCar()
    {
        var mine = Scene.PoliceCar(new Vector3(3, 0, 0));
        var other = Scene.PoliceCar(new Vector3(0, 0, 40));
        Press(Key.F);
        foreach (var car in new[] { mine, other })
        {
            Scene.Station.ReturnVehicle(car);
            car.SetVisible(false);
            // Each car gets the same treatment: the station tries to return it, it is hidden, an
            // officer is put inside, and it is destroyed.
            new GameObject("Officer").AddComponent<PoliceOfficer>().EnterVehicle(null, car);
            car.DestroyVehicle();
        }
        Assert.Equal([other], Scene.Station.Returned);
        Assert.Equal((true, false), (mine.IsVisible, other.IsVisible));
        Assert.Equal((0, 1), (Cops(mine).Length, Cops(other).Length));
        // Unity's overloaded comparison makes a destroyed object equal null, so mine survived and
        // other was destroyed.
        Assert.True(mine != null);
        Assert.True(other == null);

        // Got out and walked away: still safe for a while, then the station can take it back.
        P.CurrentVehicle = null;
        Loader.Run(2f);
        Scene.Station.ReturnVehicle(mine);
        Assert.Equal([other], Scene.Station.Returned);
        // After 300 more seconds the protection has run out and the station accepts the car.
        Loader.Run(300f);
        Scene.Station.ReturnVehicle(mine);
        Assert.Equal([other, mine], Scene.Station.Returned);
    }

    [Fact]
    public void NewDaySleepAndLoad_SendStolenCarsBack()
    {
        // After a load, owned police cars are removed; other owned cars stay.
        var owned = Scene.PoliceCar(new Vector3(0, 0, 60));
        var sedan = Scene.Car("Sedan", new Vector3(0, 0, 70));
        Scene.Vehicles.PlayerOwnedVehicles.AddRange([owned, sedan]);
        // A single frame after the load is enough to remove owned police cars and keep the sedan.
        Loader.Frame();
        Assert.True(owned == null);
        Assert.True(sedan != null);

        // A new day while driving: back once the player is out, into a free spot of the lot.
        var lot = Scene.Station.PoliceVehicleParkingLot;
        var car = Scene.PoliceCar(new Vector3(3, 0, 0));
        Press(Key.F);
        // The car is moved 200 units away so that returning it to the lot is a real move.
        car.transform.position = new Vector3(0, 0, 200);
        Scene.Clock.ElapsedDays++;
        Loader.Run(1f);
        // A new day does not throw the player out: the car is only returned once they leave it.
        Assert.Equal(car, P.CurrentVehicle);
        P.CurrentVehicle = null;
        Loader.Run(1f);
        Assert.Contains(car, Scene.Station.Returned);
        Assert.True(car.isParked);
        Assert.False(car.IsPlayerOwned);
        // The returned car takes a parking spot whose position matches its own exactly.
        Assert.Contains(lot.ParkingSpots, s => s.OccupantVehicle == car && s.transform.position.Equals(car.transform.position));

        // Stolen again, the lot fills up, sleep: it waits at the lot's entrance.
        P.transform.position = car.transform.position - new Vector3(0, 0, 4);
        Press(Key.F);
        Assert.Equal(car, P.CurrentVehicle);
        // The return released ownership, so taking it again counts as a second theft.
        Assert.Equal(2, P.CrimeData.Crimes.Count);
        // Parks another police car in every spot of the lot so that no free spot remains.
        for (var i = 0; i < lot.ParkingSpots.Count; i++)
            Scene.PoliceCar(Vector3.zero).Park(null, new(lot.GUID, i, EParkingAlignment.FrontToKerb), true);
        // The lot-full message is only checked with verbose logging on.
        Cfg.VerboseLog.Value = true;
        P.CurrentVehicle = null;
        P.SleepStart();
        Loader.Run(1f);
        // With no spot free, the car is put 0.3 units above the lot's entry point.
        Assert.Equal(lot.EntryPoint.position + Vector3.up * 0.3f, car.transform.position);
        Assert.Contains("Station lot is full, putting the police car at its entrance.", Log);
    }
}
