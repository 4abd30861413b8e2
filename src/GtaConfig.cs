/*
 * Builds the mod's MelonLoader preferences category, registers each setting with its default and
 * description, and turns the text settings for the two keys and the pursuit level into typed
 * values. The constructor does everything once and in order. It creates the entries so their
 * stored values load, moves two values saved with older defaults to the new ones, and only then
 * parses the key names and pursuit level. Other code reads the Entry fields' Value for live
 * numbers and flags. StealKey, SirenKey and PursuitLevel are fixed at construction, and invalid
 * text is reported through GtaMod.Log, which must already be set.
 */
using InputKey = UnityEngine.InputSystem.Key;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;

namespace TorriNo;

internal class GtaConfig
{
    /// <summary>
    /// Set only by the constructor from StealKeyName, so editing the entry later does not change it
    /// until a new GtaConfig is built.
    /// </summary>
    public InputKey StealKey { get; private set; } = InputKey.F;
    /// <summary>
    /// Raw key-name text as stored, and the source that ParseKey reads for StealKey.
    /// </summary>
    public readonly MelonPreferences_Entry<string> StealKeyName;
    public readonly MelonPreferences_Category Category;

    public InputKey SirenKey { get; private set; } = InputKey.G;
    public readonly MelonPreferences_Entry<string> SirenKeyName;
    public readonly MelonPreferences_Entry<float> StealRange;
    public readonly MelonPreferences_Entry<float> MaxCarjackSpeedKmh;
    public readonly MelonPreferences_Entry<bool> ReplaceOnDriverDeath;
    public readonly MelonPreferences_Entry<bool> GunpointEject;
    public readonly MelonPreferences_Entry<float> GunpointRange;
    public readonly MelonPreferences_Entry<float> GunpointHoldSeconds;
    public readonly MelonPreferences_Entry<float> DragOutForce;
    public readonly MelonPreferences_Entry<bool> AddTheftCrime;
    public readonly MelonPreferences_Entry<bool> CarjackMinigame;
    public readonly MelonPreferences_Entry<int> CarjackHits;
    public readonly MelonPreferences_Entry<float> MinigameZoneWidth;
    public readonly MelonPreferences_Entry<float> MinigameSlowdown;
    public readonly MelonPreferences_Entry<bool> MinigameNoSpeedUp;
    public readonly MelonPreferences_Entry<bool> MinigameWhenWanted;
    public readonly MelonPreferences_Entry<bool> PoliceNotice;
    public readonly MelonPreferences_Entry<float> NoticeSeconds;
    public readonly MelonPreferences_Entry<bool> WantedOnSteal;
    // Lethal = "dead or alive" (ArrestOrKill).
    public PlayerCrimeData.EPursuitLevel PursuitLevel { get; private set; } = PlayerCrimeData.EPursuitLevel.Lethal;
    public readonly MelonPreferences_Entry<string> PursuitLevelName;
    public readonly MelonPreferences_Entry<int> DispatchOfficers;
    public readonly MelonPreferences_Entry<float> SpeedMultiplier;
    public readonly MelonPreferences_Entry<float> AccelerationMultiplier;
    public readonly MelonPreferences_Entry<float> MassMultiplier;
    public readonly MelonPreferences_Entry<float> PlowThrough;
    public readonly MelonPreferences_Entry<float> ShoveStrength;
    public readonly MelonPreferences_Entry<float> PersonLaunch;
    public readonly MelonPreferences_Entry<bool> VerboseLog;

    public GtaConfig()
    {
        Category = MelonPreferences.CreateCategory("TorriNo", "TorriNo");
        StealKeyName = Category.CreateEntry("StealKey", "F", null, "Key to carjack / steal the nearest police car (UnityEngine.InputSystem.Key name).");
        SirenKeyName = Category.CreateEntry("SirenKey", "G", null, "Key to toggle the police lights + siren while driving a police car. Shift + this key mutes/unmutes only the siren sound.");
        StealRange = Category.CreateEntry("StealRange", 4.5f, null, "How close (meters) you must be to a police car to steal it.");
        MaxCarjackSpeedKmh = Category.CreateEntry("MaxCarjackSpeedKmh", 30f, null, "Police cars driving faster than this can't be carjacked (point a gun at them to make them stop).");
        ReplaceOnDriverDeath = Category.CreateEntry("ReplaceOnDriverDeath", true, null, "Keep a police car from vanishing when its officer is killed or knocked out inside it.");
        GunpointEject = Category.CreateEntry("GunpointEject", true, null, "Aiming a gun at a police car makes the cops inside get out.");
        GunpointRange = Category.CreateEntry("GunpointRange", 30f, null, "Max distance (meters) for gunpoint to work.");
        GunpointHoldSeconds = Category.CreateEntry("GunpointHoldSeconds", 0.4f, null, "How long you must keep aiming at the car before they get out.");
        DragOutForce = Category.CreateEntry("DragOutForce", 6f, null, "How hard the cop is thrown out when carjacked (0 = no ragdoll).");
        AddTheftCrime = Category.CreateEntry("AddTheftCrime", true, null, "Stealing a police car adds a Theft charge to your record (counts if you get arrested).");
        CarjackMinigame = Category.CreateEntry("CarjackMinigame", true, null, "Carjacking a police car with a cop inside plays the pickpocket minigame first. Miss and the cop catches you.");
        // Minigame clamps this to at least 1 and at most the cop's pocket slot count. For example,
        // 3 hits over 8 slots fills slots 0, 4 and 7, because 3.5 rounds to even.
        CarjackHits = Category.CreateEntry("CarjackHits", 3, null, "How many green zones you have to hit to win the carjack.");
        // Minigame multiplies the screen's widest green zone by this, floored at 0.1, and uses the
        // result as both min and max width. It scales the hit tolerance by the same factor.
        MinigameZoneWidth = Category.CreateEntry("MinigameZoneWidth", 2.2f, null, "Green zone width for the carjack minigame, times the widest zone normal pickpocketing has. Bigger = easier.");
        // Multiplies the screen's SlideTime, floored at 0.1. A longer slide time means a slower
        // slider.
        MinigameSlowdown = Category.CreateEntry("MinigameSlowdown", 1.6f, null, "How much slower the slider moves than in normal pickpocketing. Bigger = easier.");
        // When set, the slider speed multiplier read when the screen opened is put back after
        // every arrow stop.
        MinigameNoSpeedUp = Category.CreateEntry("MinigameNoSpeedUp", true, null, "Keep the slider at the same speed after each hit (normal pickpocketing speeds it up).");
        // When off, Minigame.Start declines whenever the player's pursuit level is anything but
        // None.
        MinigameWhenWanted = Category.CreateEntry("MinigameWhenWanted", false, null, "Also play the minigame while you're wanted. Off = when the cops are already after you, F just yanks the cop out.");
        // Values saved with older defaults are upgraded to the current ones.
        if (System.Math.Abs(MinigameZoneWidth.Value - 1.3f) < 0.001f) MinigameZoneWidth.Value = 2.2f;
        // The 0.001 tolerance matches a float read back from the preferences file. Only a value
        // equal to the old default is replaced, so a user's own setting is kept. This must run
        // after CreateEntry has loaded the stored value.
        if (System.Math.Abs(MinigameSlowdown.Value - 1.2f) < 0.001f) MinigameSlowdown.Value = 1.6f;
        PoliceNotice = Category.CreateEntry("PoliceNotice", true, null, "Stealing a police car (and the carjack minigame) counts as a crime in progress, like pickpocketing: any cop who sees you reacts.");
        NoticeSeconds = Category.CreateEntry("NoticeSeconds", 8f, null, "How long after the theft cops who see you still count it as a crime in progress.");
        WantedOnSteal = Category.CreateEntry("WantedOnSteal", true, null, "Stealing a police car (carjack, parked, or gunpoint) instantly makes you wanted and starts a police pursuit.");
        // Parsed below, ignoring case and surrounding spaces. "None" is rejected, so it cannot
        // switch off the pursuit.
        PursuitLevelName = Category.CreateEntry("PursuitLevel", "Lethal", null, "Wanted level you get for stealing a police car: Investigating, Arresting, NonLethal, or Lethal (= dead or alive).");
        DispatchOfficers = Category.CreateEntry("DispatchOfficers", 4, null, "How many officers the nearest station sends after you when you steal a police car (0 = none, only the cops already there).");
        SpeedMultiplier = Category.CreateEntry("SpeedMultiplier", 1.6f, null, "Top speed of a police car while you drive it, times the normal top speed.");
        AccelerationMultiplier = Category.CreateEntry("AccelerationMultiplier", 1.8f, null, "Engine power of a police car while you drive it (on top of the extra power that makes up for the extra weight).");
        MassMultiplier = Category.CreateEntry("MassMultiplier", 4f, null, "How much heavier a police car is while you drive it. Engine, brakes and suspension are scaled to match, so it handles the same but shoves other cars.");
        PlowThrough = Category.CreateEntry("PlowThrough", 0.85f, null, "How much of your speed you keep when you hit a car or a person (0 = normal crash, 1 = no slowdown at all). Walls and poles still stop you.");
        ShoveStrength = Category.CreateEntry("ShoveStrength", 0.6f, null, "How hard cars you hit get knocked away (fraction of your speed they're pushed at).");
        PersonLaunch = Category.CreateEntry("PersonLaunch", 1f, null, "How far people you hit get thrown (multiplied by your speed).");
        VerboseLog = Category.CreateEntry("VerboseLog", false, null, "Log extra detail for troubleshooting.");
        // Parsing waits until every entry exists and has loaded its stored text. The fallbacks
        // match the property initializers.
        StealKey = ParseKey(StealKeyName, InputKey.F);
        SirenKey = ParseKey(SirenKeyName, InputKey.G);
        // A null Value becomes null after ?.Trim, so TryParse fails and the warning path runs.
        if (System.Enum.TryParse<PlayerCrimeData.EPursuitLevel>(PursuitLevelName.Value?.Trim(), ignoreCase: true, out var lvl) && lvl != PlayerCrimeData.EPursuitLevel.None)
        {
            PursuitLevel = lvl;
        }
        else
        {
            // PursuitLevel keeps its initializer, Lethal, and the warning quotes the raw text so
            // the user can find the bad value.
            GtaMod.Log.Warning($"PursuitLevel '{PursuitLevelName.Value}' is not valid, using {PursuitLevel}.");
        }
    }

    /// <summary>
    /// Returns the parsed key, ignoring case and surrounding spaces, so "g" gives G. An unparseable
    /// name or Key.None logs a warning and returns fallback. The entry keeps its text.
    /// </summary>
    private static InputKey ParseKey(MelonPreferences_Entry<string> entry, InputKey fallback)
    {
        if (System.Enum.TryParse<InputKey>(entry.Value?.Trim(), ignoreCase: true, out var key) && key != InputKey.None)
        {
            return key;
        }
        GtaMod.Log.Warning($"{entry.Identifier} '{entry.Value}' is not a valid key name, using {fallback}.");
        return fallback;
    }
}
