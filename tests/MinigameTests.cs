/*
 * Tests the carjack minigame that opens when the player tries to take an occupied police car.
 * While the screen is open, it shows zones with a slowed slide and the cop's cuffs are moved out
 * of their slot. A carjacking crime stays in progress until the minigame ends. Hitting every zone
 * restores the screen's own settings and the cop's inventory, and the carjack follows after a
 * delay. Closing the screen calls it off, a miss raises the wanted level, and an already wanted
 * player skips the minigame.
 */
using static Il2CppScheduleOne.PlayerScripts.PlayerCrimeData;

namespace TorriNo.Tests;

public class MinigameTests : ModTest
{
    [Fact]
    public void AllZonesHit_RestoresPocketsAndScreenThenCarjacks()
    {
        var car = Scene.PoliceCar(new Vector3(3, 0, 0), 1);
        var cop = Cops(car)[0];
        var screen = Scene.Screen;
        // Saves the screen's own settings so that they can be compared once the minigame closes.
        var own = (screen.GreenAreaMinWidth, screen.GreenAreaMaxWidth, screen.SlideTime, screen.Tolerance);
        Press(Key.F, 0.1f);
        Assert.True(screen.IsOpen);
        // Three zones spread over four slots; the cop's cuffs are out of slot 1 meanwhile.
        Assert.Equal([0, 2, 3], screen.Zones.Select(z => z.Slot));
        Assert.All(screen.Zones, z => Assert.Equal(0.22f, z.Width, 4));
        // The slide time is slowed to 1.6 times the screen's own value.
        Assert.Equal(own.SlideTime * 1.6f, screen.SlideTime, 4);
        Assert.Null(cop.Inventory.ItemSlots[1].ItemInstance);
        Assert.Contains("TorriNo_Carjacking", P.CrimeData.CrimesInProgress);

        foreach (var zone in screen.Zones.ToList())
        {
            screen.ArrowPosition = zone.Centre;
            screen.StopArrow();
            // While zones remain, each hit leaves the slide time multiplier at 1.
            if (screen.Zones.Count > 0) Assert.Equal(1f, screen.slideTimeMultiplier);
        }
        Loader.Run(0.3f);
        Assert.False(screen.IsOpen);
        Assert.Equal(own, (screen.GreenAreaMinWidth, screen.GreenAreaMaxWidth, screen.SlideTime, screen.Tolerance));
        // The cuffs go back to slot 1 and the other slots stay empty.
        Assert.Equal([null, "cuffs", null, null], cop.Inventory.ItemSlots.Select(s => s.ItemInstance?.Definition.ID));
        Loader.Run(1f);
        Assert.Equal(car, P.CurrentVehicle);
        Assert.Null(cop.CurrentVehicle);
        Assert.DoesNotContain("TorriNo_Carjacking", P.CrimeData.CrimesInProgress);
    }

    [Fact]
    public void CalledOffMissedOrWanted()
    {
        var car = Scene.PoliceCar(new Vector3(3, 0, 0), 1);
        var cop = Cops(car)[0];
        var screen = Scene.Screen;

        // Closed early: nothing stolen.
        Press(Key.F, 0.1f);
        screen.Close();
        Assert.Contains("Carjack called off.", Log);
        Assert.Empty(P.CrimeData.Crimes);

        // A miss: the cop catches the player.
        Press(Key.F, 0.1f);
        // 0.375 falls outside every zone, so stopping there counts as a miss.
        screen.ArrowPosition = 0.375f;
        screen.StopArrow();
        Assert.False(screen.IsOpen);
        Assert.Contains("Carjack failed: the cop caught you!", Log);
        // A failed attempt still sets a lethal pursuit level and marks the car theft as in
        // progress; the cop pursues after a delay but stays in the car.
        Assert.Equal(EPursuitLevel.Lethal, P.CrimeData.CurrentPursuitLevel);
        Assert.Contains("TorriNo_CarTheft", P.CrimeData.CrimesInProgress);
        Loader.Run(1.5f);
        Assert.Equal(P, cop.PursuitTarget);
        Assert.Equal(car, cop.CurrentVehicle);
        Assert.False(P.IsInVehicle);

        // Wanted, with MinigameWhenWanted off: straight to the carjack.
        Press(Key.F);
        Assert.Contains("Carjacked a police car (1 thrown out).", Log);
        Assert.Equal(car, P.CurrentVehicle);
    }
}
