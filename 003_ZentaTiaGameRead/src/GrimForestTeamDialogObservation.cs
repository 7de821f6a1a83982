namespace ZentaTia.GameRead;

/// <summary>
/// Published facts for a Grim Forest team selection dialog.
/// </summary>
public sealed record GrimForestTeamDialogObservation(
    bool Available,
    string? Cause,
    int? ViewKey,
    int? ViewState,
    long? CurrentUserId,
    int? DifficultyId,
    int? StageId,
    int? ForestSlotId,
    int? DeckHeroCount,
    int? RolledHeroCount,
    IReadOnlyList<string> Limitations)
{
    /// <summary>
    /// Null when the dialog is unavailable. Otherwise it holds the game's raw flag, with no draw
    /// inference.
    /// </summary>
    public bool? HadRolledHeroes { get; init; }

    public int? RefreshCount { get; init; }

    /// <summary>
    /// One of LIST_MISSING, NO_DRAW or DRAWN when available, and null otherwise.
    /// </summary>
    public string? RolledHeroState { get; init; }

    /// <summary>Internal validated ids. Not published.</summary>
    internal IReadOnlyList<int>? RolledHeroIds { get; init; }

    /// <summary>
    /// Count of ALL visible roll overlays among the supplied open views.
    /// </summary>
    public int VisibleRollOverlayCount { get; init; }
}
