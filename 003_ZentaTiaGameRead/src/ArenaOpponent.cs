namespace ZentaTia.GameRead;

/// <summary>
/// One opponent row. TeamsPower is the summed Tag team powers and stays 0 for classic rows;
/// Status is the game enum {None 0, Defeated 1, Won 2}.
/// </summary>
public sealed record ArenaOpponent(
    int Row,
    long Id,
    string Name,
    int TeamPower,
    long Points,
    IReadOnlyList<int> HeroTypeIds,
    string? Clan,
    string? PowerText,
    int TeamsPower,
    int Status)
{
    /// <summary>Tag rows only: the hero types of each team, in team order.</summary>
    public IReadOnlyList<int>[]? TagTeamChampionIds { get; init; }
}

/// <summary>FreeRefresh is null when the flag could not be read.</summary>
public sealed record ArenaListSnapshot(bool Tag, IReadOnlyList<ArenaOpponent> Opponents, bool? FreeRefresh);
