/*
 * Copies one quest objective read from game data into an immutable record, field for field.
 */
namespace ZentaTia.GameRead;

/// <summary>
/// Equality and ToString cover all sixteen positional fields, so any single changed value makes two
/// observations unequal.
/// </summary>
public sealed record QuestObjectiveObservation(
string Class,
int CompletionStateId,
bool Interpreted,
long? CountRequired,
long? CountCollected,
int? Code,
int? AreaTypeId,
int? RegionTypeId,
int? StageOrFloorNumber,
int? DifficultyId,
bool? OnlyVictory,
int? ResourceTypeId,
int? ResourceKindId,
int? PeriodicPrototypeId,
long? CurrentPoints,
long? NeedCollectPoints)
{
/// <summary>
/// Arguments bind by position, so their order must match the record's parameter list, and a new
/// field needs a matching argument here.
/// </summary>
public static QuestObjectiveObservation FromReader(QuestObjectiveData objective) =>
    new(
        objective.Class,
        objective.CompletionStateId,
        objective.Interpreted,
        objective.CountRequired,
        objective.CountCollected,
        objective.Code,
        objective.AreaTypeId,
        objective.RegionTypeId,
        objective.StageOrFloorNumber,
        objective.DifficultyId,
        objective.OnlyVictory,
        objective.ResourceTypeId,
        objective.ResourceKindId,
        objective.PeriodicPrototypeId,
        objective.CurrentPoints,
        objective.NeedCollectPoints);
}
