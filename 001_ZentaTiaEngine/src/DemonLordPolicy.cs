/*
 * Defines the rules for picking which Demon Lord difficulty to run next, out of six numbered 0 to
 * 5. A policy holds a preferred order, a set of disabled difficulties and several flags. Parse
 * builds a policy strictly from a JSON object and then checks it with Validate. NextDifficulty
 * returns the first difficulty that is available, not disabled and not yet completed, or null once
 * the day's keys are spent. The key budget is six minus the number of disabled difficulties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ZentaTia.Engine;

public sealed record DemonLordPolicy(
    int[] DifficultyOrder,
    int[] DisabledDifficulties,
    bool UseCumulativeDamage = false,
    bool PreResetLockoutEnabled = false,
    int PreResetLockoutHours = 1,
    int? AdvancedRarePresetId = null)
{
    internal const int DifficultyCount = 6;

    private static readonly int[] AllDifficulties = [0, 1, 2, 3, 4, 5];

    /// <summary>
    /// For example, Default disables 0 and 1, so the budget is 6 - 2 = 4 keys.
    /// </summary>
    public int DailyKeyBudget => DifficultyCount - DisabledDifficulties.Length;

    public static DemonLordPolicy Default() => new([5, 4, 3, 2, 1, 0], [0, 1], true);

    public void Validate()
    {
        if (DifficultyOrder is null || DifficultyOrder.Length != DifficultyCount || DifficultyOrder.Distinct().Count() != DifficultyOrder.Length ||
            DifficultyOrder.Any(d => d is < 0 or >= DifficultyCount) ||
            DisabledDifficulties is null || DisabledDifficulties.Any(d => d is < 0 or >= DifficultyCount) ||
            DisabledDifficulties.Distinct().Count() != DisabledDifficulties.Length ||
            PreResetLockoutHours is < 1 or > 24 ||
            AdvancedRarePresetId is < 1 or > 15)
        {
            throw new FormatException("Invalid Demon Lord policy.");
        }
    }

    public static DemonLordPolicy Parse(JsonElement value, bool allowLegacy = false)
    {
        HashSet<string> names = new(["dailyKeyBudget", "difficultyOrder", "disabledDifficulties", "useCumulativeDamage",
            "preResetLockoutEnabled", "preResetLockoutHours", "advancedRarePresetId"]);
        if (value.ValueKind != JsonValueKind.Object) throw new FormatException("Demon Lord policy must be an object.");
        foreach (JsonProperty property in value.EnumerateObject())
            if (!names.Remove(property.Name)) throw new FormatException("Unknown or duplicate Demon Lord policy member.");
        // Optional members are dropped here, so only difficultyOrder and disabledDifficulties can
        // remain as missing required members.
        names.Remove("useCumulativeDamage");
        names.Remove("dailyKeyBudget");
        names.Remove("preResetLockoutEnabled");
        names.Remove("preResetLockoutHours");
        names.Remove("advancedRarePresetId");
        // In legacy mode, an object missing only disabledDifficulties is accepted, and that list
        // is taken as empty.
        bool legacy = allowLegacy && names.SetEquals(["disabledDifficulties"]);
        if (names.Count != 0 && !legacy) throw new FormatException("Missing Demon Lord policy members.");
        // When present, dailyKeyBudget must be an integer from 0 to 6; the budget the policy uses
        // is still derived from the disabled list.
        if (value.TryGetProperty("dailyKeyBudget", out JsonElement budget) && (budget.ValueKind != JsonValueKind.Number ||
            !budget.TryGetInt32(out int parsedBudget) || parsedBudget is < 0 or > DifficultyCount)) throw new FormatException("Invalid Demon Lord policy.");

        JsonSerializerOptions options = ActivityJson.StrictCamelCase;
        int[]? order = JsonSerializer.Deserialize<int[]>(value.GetProperty("difficultyOrder"), options);
        int[]? disabled = legacy ? [] : JsonSerializer.Deserialize<int[]>(value.GetProperty("disabledDifficulties"), options);
        bool cumulative = value.TryGetProperty("useCumulativeDamage", out JsonElement cum) && JsonSerializer.Deserialize<bool>(cum, options);
        if (order is null || disabled is null) throw new FormatException("Invalid Demon Lord policy.");
        bool lockout = value.TryGetProperty("preResetLockoutEnabled", out JsonElement lockoutEnabled) && JsonSerializer.Deserialize<bool>(lockoutEnabled, options);
        // An absent lockout window defaults to 1 hour, the same as the constructor default.
        int hours = value.TryGetProperty("preResetLockoutHours", out JsonElement lockoutHours) ? JsonSerializer.Deserialize<int>(lockoutHours, options) : 1;
        int? preset = value.TryGetProperty("advancedRarePresetId", out JsonElement advancedPreset)
            ? JsonSerializer.Deserialize<int?>(advancedPreset, options) : null;
        DemonLordPolicy policy = new(order, disabled, cumulative, lockout, hours, preset);
        // Deserialization checks only the JSON shape; the ranges and uniqueness of the values are
        // enforced here.
        policy.Validate();
        return policy;
    }

    public int? NextDifficulty(IReadOnlyCollection<int> completedDifficulties)
        => NextDifficulty(completedDifficulties, completedDifficulties.Count, AllDifficulties);
    internal int? NextDifficulty(IReadOnlyCollection<int> completedDifficulties, int usedKeys, IReadOnlyCollection<int> availableDifficulties)
    {
        Validate();
        if (completedDifficulties.Any(d => d is < 0 or >= DifficultyCount)) throw new FormatException("Invalid completed difficulty evidence.");
        if (usedKeys >= DailyKeyBudget) return null;
        // With cumulative damage on, DifficultyOrder is ignored and the search runs from 5 down to
        // 0. For example, with Default and {5} completed, one of four keys is used, so 4 is
        // returned.
        int next = (UseCumulativeDamage ? System.Linq.Enumerable.Reverse(AllDifficulties) : DifficultyOrder)
            .FirstOrDefault(d => availableDifficulties.Contains(d) && !DisabledDifficulties.Contains(d) && !completedDifficulties.Contains(d), -1);
        // -1 cannot be a valid difficulty, so it marks that no candidate was found.
        return next == -1 ? null : next;
    }
}
