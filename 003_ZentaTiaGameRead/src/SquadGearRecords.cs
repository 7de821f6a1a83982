namespace ZentaTia.GameRead;

/// <summary>A champion and the gear items it should wear.</summary>
public sealed record SquadGearMember(int HeroId, IReadOnlyList<int> ArtifactIds);

/// <summary>The equipped items of each requested champion.</summary>
public sealed record SquadGearCapture(IReadOnlyList<SquadGearMember> Members);

/// <summary>One item to be put on one champion.</summary>
public sealed record SquadGearMove(int HeroId, int ItemId);

/// <summary>Bag places one pool needs at its peak, and the free places it has.</summary>
public sealed record SquadGearSpace(int Needed, int Available);

/// <summary>
/// Artifacts are the gear kinds 1 to 6 and Accessories the kinds 7 to 9; each pool has its own
/// bag space.
/// </summary>
public sealed record SquadGearPreflight(int ChangedItems, SquadGearSpace Artifacts, SquadGearSpace Accessories)
{
    public IReadOnlyList<SquadGearMove> Moves { get; init; } = [];

    /// <summary>Set when either pool needs more bag places than are free.</summary>
    public string? Refusal =>
        Artifacts.Needed > Artifacts.Available || Accessories.Needed > Accessories.Available
            ? "SQUAD_GEAR_INVENTORY_FULL"
            : null;
}
