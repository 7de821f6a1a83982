namespace ZentaTia.Engine;

// Gameplay vocabulary for Cursed City stages.

public enum CursedCityStageKind
{
    /// <summary>
    /// Explicit values keep the numbering fixed if members are reordered.
    /// </summary>
    Standard = 0,
    Awakened = 1,
    Boss = 2,
    DoubleBoss = 3,
    Amius = 4,
    /// <summary>An awakened stage: its boss carries the awakening requirement.</summary>
    AwakenedBoss = Awakened,
}
