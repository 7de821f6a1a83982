/*
 * Turns a quest snapshot into progress records for the four Faction Wars quest prototypes. A quest
 * is kept only when it is due at the next UTC midnight, is its prototype's sole entry and has one
 * objective shaped as that prototype expects. Callers then query the records, and Credits compares
 * two records of one quest taken before and after an action.
 */
namespace ZentaTia.Engine;

public sealed record FactionWarsQuestProgress(
    int PrototypeId,
    int QuestId,
    DateTime DeadlineUtc,
    long Required,
    long Collected,
    bool Complete,
    IReadOnlyList<int>? MaterialIds = null);

/// <summary>
/// Boundary restricted to the current four Faction Wars quests; this must not become a generic quest engine.
/// </summary>
public static class FactionWarsObjectives
{
    public const int NoLosses = 5364000;
    public const int Boss = 5364001;
    public const int Rare = 5364002;
    public const int Materials = 5367002;

    public static bool Owns(int prototypeId) => prototypeId is NoLosses or Boss or Rare or Materials;

    public static IReadOnlyList<FactionWarsQuestProgress> Read(GameRead.QuestsSnapshot snapshot, DateTime utcNow)
    {
        // When the reported total differs from the listed quests, an empty list is returned
        // instead of a partial one.
        if (snapshot.TotalCount != snapshot.Quests.Count) return [];
        // Only quests due at the next UTC midnight pass; at 14:30 on any day the deadline is 00:00
        // of the following day.
        var deadline = utcNow.Date.AddDays(1);
        var result = new List<FactionWarsQuestProgress>();
        var groups = snapshot.Quests
            .Where(quest => quest.CategoryId == 16 && Owns(quest.PrototypeId))
            .Select(quest => (quest, state: GameRead.QuestStateObservation.FromReader(quest)))
            .Where(row => row.state.TimeDeadlineUtc == deadline)
            .GroupBy(row => row.state.PrototypeId);
        foreach (var group in groups)
        {
            // Take(2) is enough to detect a duplicate; a prototype listed twice with this deadline
            // yields no record at all.
            var rows = group.Take(2).ToArray();
            if (rows.Length != 1) continue;
            var (quest, state) = rows[0];
            if (state.QuestId <= 0 || state.StateId is not (20 or 30))
                continue;
            // The quest needs exactly one interpreted objective with area type 5, no region, stage
            // or difficulty, a positive required count, a non-negative collected count and Faction
            // Wars data.
            if (quest.Objectives is not [{ Interpreted: true } objective] ||
                objective.AreaTypeId != 5 ||
                objective.RegionTypeId is not null ||
                objective.StageOrFloorNumber is not null ||
                objective.DifficultyId is not null ||
                objective.CountRequired is not > 0 ||
                objective.CountCollected is not >= 0 ||
                objective.FactionWars is not { } faction)
                continue;

            // Despite the name, this value becomes Complete for every prototype: state 30, a given
            // prize, completion state 9 or a reached count each suffice.
            var completedMaterialCount = state.StateId == 30 ||
                state.PrizeGiven ||
                objective.CompletionStateId == 9 ||
                objective.CountCollected >= objective.CountRequired;
            // Materials needs a loot objective of 30 whose resources are all materials; the other
            // three need victory-only battles plus their own count and flag, such as 3 with no
            // losses for NoLosses.
            var owned = state.PrototypeId == Materials
                ? objective.Class == "QuestCompletionByLoot" &&
                    objective.CountRequired == 30 &&
                    faction.ResourceTypeIds is { Length: > 0 } resourceTypeIds &&
                    resourceTypeIds.All(IsMaterial)
                : objective.Class == "QuestCompletionByBattle" &&
                    faction.OnlyVictory == true &&
                    (state.PrototypeId != NoLosses ||
                        (objective.CountRequired == 3 && faction.WithNoLosses == true)) &&
                    (state.PrototypeId != Boss ||
                        (objective.CountRequired == 1 && faction.StageHasBoss == true)) &&
                    (state.PrototypeId != Rare ||
                        (objective.CountRequired == 1 && faction.UserHeroRarity == 3 && faction.UserHeroesRarity is null));
            if (!owned) continue;

            result.Add(new(
                state.PrototypeId,
                state.QuestId,
                deadline,
                objective.CountRequired!.Value,
                objective.CountCollected!.Value,
                completedMaterialCount,
                faction.ResourceTypeIds));
        }

        return result;
    }

    static bool IsMaterial(int id) =>
        GameRead.ResourceCatalog.Names.GetValueOrDefault(id) is { } name &&
        (name.StartsWith("Forge_", StringComparison.Ordinal) ||
         name.StartsWith("RelicCraftMaterial_", StringComparison.Ordinal));

    /// <summary>
    /// True when the stage is known to reward one of the Materials quest's resources; an unread
    /// reward list never matches.
    /// </summary>
    public static bool MatchesLoot(FactionWarsQuestProgress quest, GameRead.FactionWarsStageObservation stage) =>
        quest.PrototypeId == Materials && quest.MaterialIds is { Count: > 0 } wanted &&
        stage.MaterialRewardIds is { } rewards && rewards.Any(id => wanted.Contains(id));

    public static bool Active(IReadOnlyList<FactionWarsQuestProgress> quests, int prototypeId) =>
        quests.Any(quest => quest.PrototypeId == prototypeId && !quest.Complete);

    /// <summary>
    /// Accepts an action only if the quest was unfinished, kept its identity, requirement and
    /// materials (null as empty), and either grew by exactly expected or completed at Required;
    /// Required 3, Collected 2 and expected 2 pass with after Collected 3 and Complete.
    /// </summary>
    public static bool Credits(FactionWarsQuestProgress before, FactionWarsQuestProgress after, long expected) =>
        !before.Complete &&
        before.Collected < before.Required &&
        expected > 0 &&
        after.QuestId == before.QuestId &&
        after.PrototypeId == before.PrototypeId &&
        after.DeadlineUtc == before.DeadlineUtc &&
        after.Required == before.Required &&
        (before.MaterialIds ?? []).SequenceEqual(after.MaterialIds ?? []) &&
        (after.Collected == before.Collected + expected ||
            (after.Complete &&
             before.Collected + expected >= before.Required &&
             after.Collected == before.Required));
}
