using System.Diagnostics.CodeAnalysis;


namespace ZentaTia.GameRead;

/// <summary>One rendered FoggyForestDifficultyController header/indicator pair.</summary>
[SuppressMessage("", "CA1819",
    Justification = "Observation owns an immutable copy; the reader allocates a fresh sequence.")]
public sealed record GrimForestDifficultyDropdownObservation(
    int SelectedDifficultyId,
    string SelectedDifficultyName,
    bool HasIndicator,
    IReadOnlyList<int> AvailableDifficultyIds,
    long? PolicyRevision);
