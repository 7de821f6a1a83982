/*
 * Chooses which open stages to attack in one rotation, walking difficulties in the policy's order
 * and returning each pick as its rotation, difficulty and stage id. For each map, cleared stages
 * plus policy-allowed stages not already held form the routable set. When eclipse-key priority and
 * double bosses are both enabled, distances toward uncleared key-granting double bosses rank
 * stages ahead of district and id.
 */
namespace ZentaTia.Engine;

public sealed record CursedCityMap(
    int Difficulty,
    bool AmiusUnlocked,
    IReadOnlyList<CursedCityEncounter> Stages);

public static class CursedCityProgression
{
    public const int MaxDefeatsPerStagePerDay = 2;

    public static IReadOnlyList<CursedCityTarget> Select(
        CursedCityPolicy policy,
        long rotation,
        int? keys,
        IEnumerable<CursedCityMap> maps,
        IReadOnlySet<CursedCityTarget> held)
    {
        if (!policy.Enabled || rotation < 1)
            return [];
        // A lookup yields an empty group for a difficulty with no map, so such difficulties add
        // nothing, while maps sharing a difficulty all contribute in input order.
        var mapsByDifficulty = maps.ToLookup(map => map.Difficulty);
        return [.. policy.DifficultyOrder()
            .SelectMany(difficulty => mapsByDifficulty[difficulty])
            .SelectMany(map => SelectFromMap(map, policy, rotation, keys, held))];
    }

    private static IEnumerable<CursedCityTarget> SelectFromMap(
        CursedCityMap map,
        CursedCityPolicy policy,
        long rotation,
        int? keys,
        IReadOnlySet<CursedCityTarget> held)
    {
        // A map with any stage id below 1 or a repeated id is skipped whole, with no targets.
        if (map.Stages.Any(stage => stage.Id < 1)
            || map.Stages.Select(stage => stage.Id).Distinct().Count() != map.Stages.Count)
            return [];
        // Cleared stages stay in the set so routes can pass through them, though the final
        // open-state filter never selects them.
        var enabledStages = map.Stages
            .Where(stage => stage.State == CursedCityStageState.Cleared
                || policy.Allows(stage) && !held.Contains(Target(stage)))
            .ToArray();
        var towardEclipseKeys = policy.PrioritizeEclipseKeys && policy.DoubleBossEnabled
            ? MapRouteDistances.ToNearestGoal(
                enabledStages.Select(stage => (stage.Id, stage.AdjacentStageIds)),
                enabledStages
                    .Where(stage => stage.Kind == CursedCityStageKind.DoubleBoss
                        && stage.State != CursedCityStageState.Cleared
                        && stage.GrantsEclipseKey)
                    .Select(stage => stage.Id))
            : new Dictionary<int, int>();

        // Amius stages need the map unlocked; other stages need a known positive key count, so
        // null keys excludes them. Ordering puts Amius first, then nearer key routes, with
        // unreachable stages last at int.MaxValue, then district, then id.
        return enabledStages
            .Where(stage => stage.State == CursedCityStageState.Open && (stage.Kind == CursedCityStageKind.Amius
                ? map.AmiusUnlocked
                : keys is > 0))
            .OrderByDescending(stage => stage.Kind == CursedCityStageKind.Amius)
            .ThenBy(stage => towardEclipseKeys.GetValueOrDefault(stage.Id, int.MaxValue))
            .ThenBy(stage => stage.District)
            .ThenBy(stage => stage.Id)
            .Select(Target);

        CursedCityTarget Target(CursedCityEncounter stage) =>
            new(rotation, map.Difficulty, stage.Id);
    }
}
