/*
 * Holds the saved Doom Tower settings and builds them from a JSON object. Parse rejects unknown or
 * repeated members, drops the two key-allowance members, fills defaults for members left off the
 * end, deserializes through ActivityJson.StrictCamelCase and ends with Validate, so every parsed
 * policy has passed the same checks Validate applies. Validate can also run on its own, as the
 * room schedule does before using a policy.
 */
namespace ZentaTia.Engine;

using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

public sealed record DoomTowerPolicy(
    int[] DifficultyOrder,
    bool ProgressionEnabled = false,
    bool SilverEnabled = false,
    int[]? SilverTargets = null,
    bool SecretRoomsEnabled = false
)
{
    public const int FixedDailyGoldKeyAllowance = 10;
    public const int MaxSilverTargets = 3;

    public static DoomTowerPolicy Default => new(
        new[] { 2, 1 },
        false,
        true,
        new[] { 22600 },
        true
    );

    public void Validate()
    {
        // Accepts only { 1, 2 } or { 2, 1 }: exactly two distinct entries, each 1 or 2.
        bool difficultyOrder =
            DifficultyOrder is { Length: 2 }
            && DifficultyOrder.Distinct().Count() == 2
            && !DifficultyOrder.Any(d => d is not (1 or 2));
        // Null targets pass; otherwise one to MaxSilverTargets entries, each at least 1, so {
        // 22600 } passes while an empty array or { 0 } fails.
        bool silver =
            SilverTargets is null
            || (
                SilverTargets.Length is > 0 and <= MaxSilverTargets
                && !SilverTargets.Any(t => t < 1)
            );

        if (!difficultyOrder || !silver)
        {
            throw new FormatException("Invalid Doom Tower policy.");
        }
    }

    public static DoomTowerPolicy Parse(JsonElement value)
    {
        // The set both lists the allowed names and, as names are removed below, ends up holding
        // the members the input left out.
        var names = new HashSet<string>(
            new[]
            {
                "difficultyOrder",
                "progressionEnabled",
                "silverEnabled",
                "dailySilverKeyAllowance",
                "silverTargets",
                "secretRoomsEnabled",
                "dailyGoldKeyAllowance",
            }
        );
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException("Doom Tower policy must be an object.");
        }

        foreach (var property in value.EnumerateObject())
        {
            // Remove fails for an unknown name and also for a name's second occurrence, since the
            // first occurrence already removed it.
            if (!names.Remove(property.Name))
            {
                throw new FormatException(
                    "Unknown or duplicate Doom Tower policy member."
                );
            }
        }

        var serialized = new JsonObject();
        foreach (var property in value.EnumerateObject())
        {
            // The allowance members are accepted but never reach the record.
            if (property.Name is "dailyGoldKeyAllowance" or "dailySilverKeyAllowance")
            {
                continue;
            }

            serialized[property.Name] = JsonNode.Parse(property.Value.GetRawText());
        }
        // Defaults fill only a trailing run of absent members: with only difficultyOrder given,
        // all four below are filled; with difficultyOrder and silverEnabled, neither
        // progressionEnabled nor silverTargets is filled and the count check throws.
        if (
            names.Contains("progressionEnabled")
            && names.Contains("silverEnabled")
            && names.Contains("silverTargets")
            && names.Contains("secretRoomsEnabled")
        )
        {
            serialized["progressionEnabled"] = false;
        }
        if (
            names.Contains("silverEnabled")
            && names.Contains("silverTargets")
            && names.Contains("secretRoomsEnabled")
        )
        {
            serialized["silverEnabled"] = false;
            serialized["silverTargets"] = null;
        }
        if (names.Contains("secretRoomsEnabled"))
        {
            serialized["secretRoomsEnabled"] = false;
        }

        // All five record members must now be present, difficultyOrder included, since nothing
        // fills it; a silverTargets entry set to null still counts.
        if (serialized.Count != 5)
        {
            throw new FormatException("Missing Doom Tower policy members.");
        }

        var policy =
            JsonSerializer.Deserialize<DoomTowerPolicy>(
                serialized.ToJsonString(),
                ActivityJson.StrictCamelCase
            ) ?? throw new FormatException("Missing Doom Tower policy members.");
        // A difficultyOrder given as JSON null comes back null and gets the default order 2, 1.
        if (policy.DifficultyOrder is null)
        {
            policy = policy with { DifficultyOrder = new[] { 2, 1 } };
        }

        policy.Validate();
        return policy;
    }
}
