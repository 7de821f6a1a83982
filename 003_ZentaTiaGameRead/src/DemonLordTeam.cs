namespace ZentaTia.GameRead;

/// <summary>The team target read out of an open Demon Lord team dialog.</summary>
public sealed record DemonLordTeam(
    int DifficultyId,
    int StageId,
    IReadOnlyList<int> HeroIds,
    int? PresetId,
    int? RareHeroId = null);
