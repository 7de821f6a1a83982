/*
 * Holds the Tag Arena settings and applies them to choosing an opponent and to counting how many
 * series the token stock allows. Parse first checks member names, then deserializes, then
 * validates. SelectOpponent and TokenAllowance both call Validate on each use, so a record built
 * directly is checked as well.
 */
using System.Text.Json;
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

public sealed record TagArenaPolicy(int MaxOpponentTeamPower, int TokenReserve, bool StopAfterLoss, int[]? AvoidChampionIds = null, bool UseExpiringInboxRefills = false, int AdditionalInboxRefillsPerDay = 0, int MaxGemRefillsPerReset = 0, int[]? AdvancedPresetIds = null)
{
    public bool UsesInboxRefills => UseExpiringInboxRefills || AdditionalInboxRefillsPerDay > 0;
    public bool UsesRefills => UsesInboxRefills || MaxGemRefillsPerReset > 0;

    public void Validate()
    {
        // The rules are: token reserve and extra inbox refills from 0 to 100, gem refills from 0
        // to 8, presets empty or three valid ones, and at most 256 distinct positive champion ids
        // to avoid.
        if (MaxOpponentTeamPower < 1 || TokenReserve is < 0 or > 100 || AdditionalInboxRefillsPerDay is < 0 or > 100 || MaxGemRefillsPerReset is < 0 or > 8 ||
            !TagArenaObjectives.ValidPresets(AdvancedPresetIds ?? []) || AvoidChampionIds is { Length: > 256 } || AvoidChampionIds?.Any(id => id <= 0) is true || AvoidChampionIds?.Distinct().Count() is var distinct && distinct != AvoidChampionIds?.Length)
            throw new FormatException("Invalid Tag Arena policy.");
    }

    public static TagArenaPolicy Parse(JsonElement value)
    {
        var required = new HashSet<string>(["maxOpponentTeamPower", "tokenReserve", "stopAfterLoss"], StringComparer.Ordinal);
        if (value.ValueKind != JsonValueKind.Object) throw new FormatException("Tag Arena policy must be an object.");
        var optional = new HashSet<string>(["avoidChampionIds", "useExpiringInboxRefills", "additionalInboxRefillsPerDay", "maxGemRefillsPerReset", "advancedPresetIds"], StringComparer.Ordinal);
        // Each name may be used once from either set. A null value for an optional member falls
        // through and throws. Unknown or repeated names throw, and required names are skipped with
        // continue.
        foreach (var property in value.EnumerateObject())
            if (!optional.Remove(property.Name) || property.Value.ValueKind == JsonValueKind.Null)
                if (!required.Remove(property.Name)) throw new FormatException("Unknown or duplicate Tag Arena policy member.");
                else continue;
        if (required.Count > 0) throw new FormatException("Missing Tag Arena policy members.");
        var policy = JsonSerializer.Deserialize<TagArenaPolicy>(value, ActivityJson.StrictCamelCase) ?? throw new FormatException("Missing Tag Arena policy members.");
        policy.Validate();
        return policy;
    }

    public ArenaOpponent? SelectOpponent(IReadOnlyList<ArenaOpponent> opponents)
    {
        Validate(); ArgumentNullException.ThrowIfNull(opponents);
        // Any id that appears more than once is excluded.
        var counts = opponents.GroupBy(o => o.Id).ToDictionary(g => g.Key, g => g.Count());
        // The lowest TeamsPower wins, with ties going to the lower Id. For example, with a maximum
        // of 1000, the candidates (id 7, 900), (id 9, 800) and (id 3, 800) give id 3.
        return opponents
            .Where(o => o.Id > 0 && counts[o.Id] == 1 && o.Status == ArenaStatus.Alive &&
                        o.TeamsPower is > 0 && o.TeamsPower <= MaxOpponentTeamPower && AdmitsChampions(o))
            .OrderBy(o => o.TeamsPower).ThenBy(o => o.Id).FirstOrDefault();
    }

    internal bool AdmitsChampions(ArenaOpponent opponent)
    {
        if (AvoidChampionIds is not { Length: > 0 }) return true;
        var count = opponent.HeroTypeIds.Count;
        // While avoidance is active, a team listing fewer than 3 or more than 12 hero ids is
        // rejected.
        if (count is < 3 or > 12) return false;
        // Ids are compared after mapping through ChampionFamilyBase, so two ids that share a base
        // count as a match.
        var families = AvoidChampionIds.Select(ClassicArenaFarming.ChampionFamilyBase).ToHashSet();
        return !opponent.HeroTypeIds.Any(id => id <= 0 || families.Contains(ClassicArenaFarming.ChampionFamilyBase(id)));
    }

    public long? TokenAllowance(long? stock, int costPerSeries)
    {
        Validate();
        if (costPerSeries <= 0) throw new FormatException("Tag Arena series cost must be positive.");
        // An unknown or negative stock gives null rather than zero.
        if (stock is not { } actual || actual < 0) return null;
        var available = actual - TokenReserve;
        // For example, stock 23, reserve 5 and cost 4 give 18 / 4 = 4 series. A stock at or below
        // the reserve gives 0.
        return available <= 0 ? 0 : available / costPerSeries;
    }
}
