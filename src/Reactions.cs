using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;

namespace TorriNo;

/// <summary>
/// How the world answers a theft: the charge on the record, cops noticing, the wanted level, the
/// cops' lines and their pursuit. Also run from delayed actions, so a player or NPC that is gone by
/// then is skipped.
/// </summary>
internal static class Reactions
{
    private static GtaConfig Cfg => GtaMod.Cfg;

    internal static void AddTheft(Player p)
    {
        if (p == null) return;
        p.CrimeData.Crimes.Add("Theft");
    }

    /// <summary>
    /// Marks the player as committing a crime in progress, so any cop who sees them reacts. With
    /// seconds the mark goes that long after; without, it stays until Unseen.
    /// </summary>
    internal static void Seen(Player p, string id, float? seconds = null)
    {
        if (p == null || !Cfg.PoliceNotice.Value) return;
        p.CrimeData.CrimesInProgress.Add(id);
        if (seconds.HasValue) GtaMod.Later(seconds.Value, "end notice", () => Unseen(p, id));
    }

    internal static void Unseen(Player p, string id)
    {
        if (p == null) return;
        p.CrimeData.CrimesInProgress.Remove(id);
    }

    // A higher pursuit level already in force stays.
    internal static void Wanted(Player p)
    {
        if (p == null || !Cfg.WantedOnSteal.Value) return;
        if (p.CrimeData.CurrentPursuitLevel < Cfg.PursuitLevel) p.CrimeData.CurrentPursuitLevel = Cfg.PursuitLevel;
        var station = PoliceStation.GetClosestPoliceStation(p.transform.position);
        if (station != null && Cfg.DispatchOfficers.Value > 0) station.Dispatch(Cfg.DispatchOfficers.Value, p);
    }

    internal static void Say(NPC npc, string text)
    {
        if (npc == null) return;
        npc.Speak(text);
    }

    // Only a conscious police officer gives chase, on foot.
    internal static void Pursue(NPC npc, Player p)
    {
        if (npc == null || p == null || !npc.IsConscious) return;
        var cop = npc.TryCast<PoliceOfficer>();
        if (cop != null) cop.BeginFootPursuit(p);
    }
}
