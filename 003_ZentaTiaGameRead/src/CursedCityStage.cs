namespace ZentaTia.GameRead;

/// <param name="Awakened">
/// The awakened state observed for the stage. <c>false</c> is also the default
/// when the state was not observed.
/// </param>
public sealed record CursedCityStage(
    int StageId,
    int? RegionTypeId,
    int? DifficultyId,
    int? Number,
    IReadOnlyList<int>? RelatedStageIds,
    bool? IsBarrierStage,
    bool Awakened = false);
