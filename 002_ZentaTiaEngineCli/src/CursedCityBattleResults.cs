namespace ZentaTia.Engine.Cli;

// The Cursed City reads carry these codes as plain ints (the readers return them verbatim), so they
// are int constants rather than enums.

/// <summary>Battle result codes of a finish view and of the model's stage results.</summary>
internal static class CursedCityBattleResults
{
    public const int Victory = 1;
    public const int Defeat = 2;
    public const int Draw = 3;
}

/// <summary>Difficulty ids decoded from a stage id (its thousands digit).</summary>
internal static class CursedCityDifficulties
{
    public const int Hard = 2;
}

/// <summary>Map item kinds; the boss item is the Eclipse Tower's Amius stage.</summary>
internal static class CursedCityMapItemKinds
{
    public const int Boss = (int)CursedCityStageKind.Amius;
}

/// <summary>Map item states, numbered as <see cref="CursedCityStageState"/>.</summary>
internal static class CursedCityMapItemStates
{
    public const int Active = (int)CursedCityStageState.Open;
    public const int Victory = (int)CursedCityStageState.Cleared;
}
