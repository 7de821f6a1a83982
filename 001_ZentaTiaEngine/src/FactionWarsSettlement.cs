namespace ZentaTia.Engine;

/// <summary>
/// How a started Faction Wars battle settled from the observed counters and keys. The journal
/// keeps only final results and names them Completed, Cleared and EnergyLimit; those names are
/// the Victory, Defeat and Draw values it stores.
/// </summary>
public enum FactionWarsSettlement
{
    Pending,
    Victory,
    Defeat,
    Draw,
    Unverified,
    Completed = Victory,
    Cleared = Defeat,
    EnergyLimit = Draw,
}
