/*
 * Holds the settings for Grim Forest runs in an immutable record and reads them from JSON with
 * strict checks. The file also declares small records for gate observations, eligibility outcomes
 * and popup outcomes. Parse walks one JSON object and checks each member's name and value type
 * against a fixed set of names before building the record. An unknown, repeated, mistyped or
 * missing member raises FormatException rather than falling back to a default. The starting values
 * in Parse match the constructor defaults, so an omitted optional member gets the same value
 * either way.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZentaTia.Engine;

public sealed record GrimForestPolicy(bool Enabled = false, bool MimicsEnabled = false, bool TreasureGoblinsEnabled = false, bool AreaBossesEnabled = false,
    bool FinalBossEnabled = false, bool ExtraHighZoneEnabled = false, bool VendorGoldEnabled = true, bool VendorCoinsEnabled = true,
    GrimForestChampionPickPriority ChampionPickPriority = GrimForestChampionPickPriority.FirstFive, int PreferredDifficulty = 2, bool PrioritizeGrimCrowns = false)
{
    public const int DistortedEnergyResourceTypeId = 10000;
    public const int DailyDistortedEnergyAllowance = 30;
    public const int RequiredGrimCrownsForFinalBoss = 3;
    public const int MaxConsecutiveBossDefeatsPerDay = 2;

    public static GrimForestPolicy Default => new();
    /// <summary>
    /// When the record comes from Parse, preferred difficulty is 1 or 2, so this yields the other
    /// one: 2 gives 1 and 1 gives 2. The attribute keeps this derived value out of serialized JSON.
    /// </summary>
    [JsonIgnore]
    public int FallbackDifficulty => 3 - PreferredDifficulty;

    public static GrimForestPolicy Parse(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) throw new FormatException("Grim Forest policy must be an object.");
        // This set tracks which members are still expected. Each member seen is removed, so a
        // repeated name fails the Remove and is rejected. Names are matched case-sensitively.
        var names = new HashSet<string>(["enabled", "mimicsEnabled", "treasureGoblinsEnabled", "areaBossesEnabled", "finalBossEnabled", "extraHighZoneEnabled",
            "vendorGoldEnabled", "vendorCoinsEnabled", "championPickPriority", "preferredDifficulty", "prioritizeGrimCrowns"]);
        var enabled = false; var mimics = false; var goblins = false; var areaBosses = false; var finalBoss = false; var extraHigh = false;
        var gold = true; var coins = true; var pick = GrimForestChampionPickPriority.FirstFive; var preferredDifficulty = 2; var crowns = false;
        foreach (var property in value.EnumerateObject())
        {
            if (!names.Remove(property.Name)) throw new FormatException("Unknown or duplicate Grim Forest policy member.");
            // Rejects a non-number, a value that does not fit an Int32, and any value other than 1
            // or 2.
            if (property.NameEquals("preferredDifficulty")) { if (property.Value.ValueKind != JsonValueKind.Number || !property.Value.TryGetInt32(out preferredDifficulty) || (preferredDifficulty != 1 && preferredDifficulty != 2)) throw new FormatException("Invalid Grim Forest preferred difficulty."); }
            else if (property.NameEquals("championPickPriority")) { if (property.Value.ValueKind != JsonValueKind.String) throw new FormatException("Invalid Grim Forest champion pick priority."); pick = property.Value.GetString() switch { "first-five" => GrimForestChampionPickPriority.FirstFive, "highest-power" => GrimForestChampionPickPriority.HighestPower, "highest-crit-rate" => GrimForestChampionPickPriority.HighestCritRate, _ => throw new FormatException("Invalid Grim Forest champion pick priority.") }; }
            else { if (property.Value.ValueKind is not JsonValueKind.True and not JsonValueKind.False) throw new FormatException("Invalid Grim Forest policy."); var v = property.Value.GetBoolean(); switch (property.Name) { case "enabled": enabled = v; break; case "mimicsEnabled": mimics = v; break; case "treasureGoblinsEnabled": goblins = v; break; case "areaBossesEnabled": areaBosses = v; break; case "finalBossEnabled": finalBoss = v; break; case "extraHighZoneEnabled": extraHigh = v; break; case "vendorGoldEnabled": gold = v; break; case "vendorCoinsEnabled": coins = v; break; case "prioritizeGrimCrowns": crowns = v; break; } }
        }
        // These three members may be left out entirely.
        names.Remove("championPickPriority"); names.Remove("preferredDifficulty"); names.Remove("prioritizeGrimCrowns");
        // The six core flags are always required. The vendor pair is optional only as a pair: if
        // both are absent, the remaining set equals the pair and passes. If only one is given, the
        // other is left alone and the check throws.
        if (names.Count != 0 && !names.SetEquals(["vendorGoldEnabled", "vendorCoinsEnabled"])) throw new FormatException("Missing Grim Forest policy members.");
        return new GrimForestPolicy(enabled, mimics, goblins, areaBosses, finalBoss, extraHigh, gold, coins, pick, preferredDifficulty, crowns);
    }
}

/// <summary>
/// Both members default to null, so an unset gate stays distinct from zero or false.
/// </summary>
public sealed record GrimForestObservedGates(int? GrimCrownsObserved = null, bool? LeshunDefeated = null);
public sealed record GrimForestEligibilityResult(bool Eligible, GrimForestActionDecision Decision, bool SpendsEnergy, bool HoldsForChoice, string Cause);
public sealed record GrimForestPopupResult(bool CanDismiss, GrimForestPopupDecision Decision, string Cause);
