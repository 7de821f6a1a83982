/*
 * Holds one immutable footprint candidate, each numeric display, kind and element value paired
 * with its name, plus optional progress, energy and reveal data.
 */
namespace ZentaTia.GameRead;

public sealed record GrimForestFootprintCandidate(
    int DifficultyId,
    int SlotId,
    int DisplayStateValue,
    string DisplayStateName,
    int DisplayKindValue,
    string DisplayKindName,
    int ReceiverElementTypeValue,
    string ReceiverElementTypeName,
    int? ModelElementTypeId,
    bool? ProgressCompleted,
    int? RevealedElementTypeId,
    long? DistortedEnergy,
    long RotationRevision,
    long? ProgressRevision,
    IReadOnlyList<string> UnprovenAvailability)
{
    /// <summary>
    /// These init-only members sit outside the positional constructor, so they stay null or false
    /// unless an object initializer or with-expression sets them.
    /// </summary>
    public string? RevealedElementTypeName { get; init; }
    public int? RevealedMapElementTypeId { get; init; }
    public string? RevealedMapElementTypeName { get; init; }
    public bool IsRevealedAmbush { get; init; }
}
