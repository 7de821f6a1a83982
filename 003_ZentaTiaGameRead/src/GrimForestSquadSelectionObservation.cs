namespace ZentaTia.GameRead;

/// <summary>
/// Published facts for the Grim Forest squad selection; Status is EMPTY, PARTIAL, FULL or
/// UNAVAILABLE.
/// </summary>
public sealed record GrimForestSquadSelectionObservation(
    bool Available,
    string? Cause,
    long? AccountId,
    int? DifficultyId,
    int? StageId,
    int? ForestSlotId,
    int? Capacity,
    int? SelectedCount,
    int? SlotCount,
    string Status,
    IReadOnlyList<string> Limitations)
{
    /// <summary>Internal validated hero id per backing slot, null for an empty slot. Not published.</summary>
    internal IReadOnlyList<int?>? Slots { get; init; }
}
