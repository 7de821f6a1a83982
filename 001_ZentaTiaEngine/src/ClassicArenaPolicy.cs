/*
 * Holds the Classic Arena farming rules as a record and builds one from a JSON object. Parse first
 * checks the property names exactly, then deserializes with ActivityJson.StrictCamelCase and runs
 * Validate, so any returned record has passed both checks.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZentaTia.Engine;

public sealed record ClassicArenaPolicy(
    int MaxOpponentTeamPower,
    int[] AvoidChampionIds,
    bool SkipAfterLoss,
    int OpponentSkipHours,
    int BattleLimit,
    bool UseExpiringInboxRefills = true,
    int AdditionalInboxRefillsPerDay = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int[] AdvancedPresetIds = null)
{
    public void Validate()
    {
        // Champion IDs must be positive, distinct and at most 256; a null preset list is checked
        // by ClassicArenaObjectives.ValidPresets as empty.
        if (MaxOpponentTeamPower < 1
            || AvoidChampionIds == null
            || AvoidChampionIds.Length > 256
            || AvoidChampionIds.Any(x => x < 1)
            || AvoidChampionIds.Distinct().Count() != AvoidChampionIds.Length
            || AdditionalInboxRefillsPerDay is < 0 or > 100
            || ClassicArenaObjectives.ValidPresets(AdvancedPresetIds ?? Array.Empty<int>()) is false
            || OpponentSkipHours is not (12 or 24 or 48 or 72)
            || BattleLimit is < 0 or > 100)
        {
            throw new FormatException("Invalid Classic Arena farming rules.");
        }
    }

    public static ClassicArenaPolicy Parse(JsonElement value)
    {
        var names = new HashSet<string>(["maxOpponentTeamPower", "avoidChampionIds", "skipAfterLoss", "opponentSkipHours", "battleLimit", "useExpiringInboxRefills", "additionalInboxRefillsPerDay", "advancedPresetIds"]);
        if (value.ValueKind != JsonValueKind.Object)
            throw new FormatException("Arena rules must be an object.");
        // Each known name is removed the first time it is seen, so an unknown name or a repeated
        // one fails.
        foreach (var property in value.EnumerateObject())
            if (names.Remove(property.Name) is false)
                throw new FormatException("Unknown or duplicate arena rule.");
        // advancedPresetIds is optional, so whether or not it appeared, only the required names
        // can remain.
        names.Remove("advancedPresetIds");
        if (names.Count is not 0)
            throw new FormatException("Missing arena rules.");
        var parsed = JsonSerializer.Deserialize<ClassicArenaPolicy>(value, ActivityJson.StrictCamelCase)
            ?? throw new FormatException("Missing arena rules.");
        parsed.Validate();
        return parsed;
    }
}
