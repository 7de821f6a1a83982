namespace ZentaTia.GameRead;

/// <summary>
/// Published facts for the Grim Forest roll overlay: the view and the difficulty and slot it is
/// bound to. Everything but Available, Cause and Limitations is null when unavailable.
/// </summary>
public sealed record GrimForestRollOverlayObservation(
    bool Available,
    string? Cause,
    int? ViewKey,
    int? DifficultyId,
    int? ForestSlotId,
    GrimForestRollOverlayObservation.EvidencePhase? Phase,
    IReadOnlyList<string> Limitations)
{
    /// <summary>Rolling until the overlay holds drawn heroes, then Selected.</summary>
    public enum EvidencePhase
    {
        Rolling,
        Selected,
    }

    /// <summary>
    /// Only a visible overlay with the roll overlay's view key and both ids equal matches.
    /// </summary>
    public bool MatchesTarget(int difficulty, int slot) =>
        Available && ViewKey == GrimForestRollOverlayReader.OverlayViewKey &&
        DifficultyId == difficulty && ForestSlotId == slot;
}
