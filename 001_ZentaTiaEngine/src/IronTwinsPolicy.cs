/*
 * Holds two switches, enabled and Sunday key purchase, and reads them strictly from a JSON object.
 * Parse accepts the two boolean members exactly once each and throws FormatException for anything
 * else. The legacy allowance member is tolerated only when it is a number, and its value is
 * discarded. Default turns both switches off.
 */
using System.Text.Json;
namespace ZentaTia.Engine;
public sealed record IronTwinsPolicy(bool Enabled = false, bool PurchaseSundayKeys = false) {
    public const int DailyKeyGrant = 6, MaxFortressKeys = 6, MaxHeldFortressKeys = 12, FortressKeyResource = 1101;
    public const int EnergyPerAttempt = 20, RefillGemCost = 150, MaxRefillsPerDay = 1;
    private const string LegacyDailyKeyAllowance = "dailyKeyAllowance";
    public static IronTwinsPolicy Default => new(false, false);
    public static IronTwinsPolicy Parse(JsonElement value) {
        if (value.ValueKind != JsonValueKind.Object) throw new FormatException("Iron Twins policy must be an object.");
        // Each name is removed the first time it is seen, so a repeated or unknown name fails
        // Remove and is rejected.
        var required = new HashSet<string>(["enabled", "purchaseSundayKeys"]);
        bool enabled = false, purchase = false, seenEnabled = false, seenPurchase = false;
        foreach (var property in value.EnumerateObject()) {
            // This is checked before the set, so the legacy member may appear more than once
            // without error.
            if (property.NameEquals(LegacyDailyKeyAllowance)) {
                if (property.Value.ValueKind != JsonValueKind.Number) throw new FormatException("Invalid Iron Twins policy.");
                continue;
            }
            if (!required.Remove(property.Name)) throw new FormatException("Unknown or duplicate Iron Twins policy member.");
            if (property.Value.ValueKind is not JsonValueKind.True and not JsonValueKind.False) throw new FormatException("Invalid Iron Twins policy.");
            bool member = property.Value.GetBoolean();
            if (property.NameEquals("enabled")) { enabled = member; seenEnabled = true; } else { purchase = member; seenPurchase = true; }
        }
        if (required.Count != 0 || !seenEnabled || !seenPurchase) throw new FormatException("Missing Iron Twins policy members.");
        return new(enabled, purchase);
    }
}
