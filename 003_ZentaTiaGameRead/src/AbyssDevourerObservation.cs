namespace ZentaTia.GameRead;

/// <summary>
/// Keys is null when the account holds no key resource; Player and Phase are null when the
/// client holds no such data.
/// </summary>
public sealed record AbyssDevourerObservation(long? Keys, AbyssDevourerPlayerState? Player, AbyssDevourerPhase? Phase);

/// <summary>
/// Type 0 phases carry no rotation or time range.
/// </summary>
public sealed record AbyssDevourerPhase(
    int Type,
    long Raw,
    int Uid,
    int? Raid,
    int? Key,
    DateTime? StartUtc,
    DateTime? EndUtc)
{
    /// <summary>Open from StartUtc inclusive to EndUtc exclusive; a phase without a range is closed.</summary>
    public bool IsOpenAt(DateTime utc) => StartUtc <= utc && utc < EndUtc;
}
