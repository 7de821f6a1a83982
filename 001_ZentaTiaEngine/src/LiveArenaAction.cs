/*
 * Describes one Live Arena step and its target, read strictly from JSON. LiveArenaAction.Parse
 * checks member names, counts and JSON kinds, and hands the optional inbox object to
 * LiveArenaInboxTarget.Parse. It then builds the record and throws FormatException unless IsValid
 * holds. IsValid ties each step to its allowed match id, revision, token count, champion count and
 * extra member. The inbox parser returns null instead of throwing, so the action parser reports
 * that failure, and Write emits the same shape with ticks as strings.
 */
using System.Globalization;
using System.Text.Json;
namespace ZentaTia.Engine;
public sealed record LiveArenaInboxTarget(int ItemId, int Tokens, long ExpiresTicks, long ResetTicks, bool Expiring) {
    /// <summary>
    /// Reset must be a whole number of days, since 864000000000 ticks is 24 hours at 10,000,000
    /// ticks per second. Expiry must come after reset and still fit in a DateTime.
    /// </summary>
    public bool IsValid => ItemId > 0 && Tokens is 5 or 10
        && ResetTicks > 0 && ExpiresTicks > ResetTicks && ExpiresTicks <= DateTime.MaxValue.Ticks
        && ResetTicks % 864000000000 == 0;
    internal static LiveArenaInboxTarget? Parse(JsonElement value) {
        if (value.ValueKind != JsonValueKind.Object) return null;
        JsonProperty[] properties = [.. value.EnumerateObject()];
        // Five members with five distinct names, all five of them found by name, means no other
        // member can be present.
        if (properties.Length != 5 || properties.Select(row => row.Name).Distinct().Count() != 5
            || !value.TryGetProperty("itemId", out var itemElement) || itemElement.ValueKind != JsonValueKind.Number || !itemElement.TryGetInt32(out int item)
            || !value.TryGetProperty("tokens", out var tokenElement) || tokenElement.ValueKind != JsonValueKind.Number || !tokenElement.TryGetInt32(out int tokens)
            || !value.TryGetProperty("expiresTicks", out var expiresElement) || !Ticks(expiresElement, out long expires)
            || !value.TryGetProperty("resetTicks", out var resetElement) || !Ticks(resetElement, out long reset)
            || !value.TryGetProperty("expiring", out var expiringElement)
            || expiringElement.ValueKind is not JsonValueKind.True and not JsonValueKind.False) return null;
        LiveArenaInboxTarget target = new(item, tokens, expires, reset, expiringElement.GetBoolean());
        return target.IsValid ? target : null;
    }
    /// <summary>
    /// Accepts only 1 to 19 ASCII digits with no leading zero, so "0", "-5" and padded text fail. A
    /// 19-digit value above long.MaxValue fails TryParse.
    /// </summary>
    private static bool Ticks(JsonElement value, out long ticks) {
        ticks = 0;
        return value.ValueKind == JsonValueKind.String
            && value.GetString() is { Length: > 0 and <= 19 } text
            && text[0] != '0'
            && text.All(char.IsAsciiDigit)
            && long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out ticks);
    }
    /// <summary>
    /// Writes a property named inbox, so an object must already be open on the writer. Ticks go out
    /// as strings so that Ticks can read them back.
    /// </summary>
    internal void Write(Utf8JsonWriter writer) {
        writer.WriteStartObject("inbox");
        writer.WriteNumber("itemId", ItemId);
        writer.WriteNumber("tokens", Tokens);
        writer.WriteBoolean("expiring", Expiring);
        writer.WriteString("expiresTicks", ExpiresTicks.ToString(CultureInfo.InvariantCulture));
        writer.WriteString("resetTicks", ResetTicks.ToString(CultureInfo.InvariantCulture));
        writer.WriteEndObject();
    }
}
public sealed record LiveArenaAction(
    string Step,
    string MatchId,
    int Revision,
    int Tokens,
    int[] ChampionIds,
    LiveArenaInboxTarget? Inbox = null,
    int? MaxGemRefills = null) {
    /// <summary>
    /// buy-shop-refill has no match target, and every other step goes through ValidTarget. Inbox
    /// appears only with claim-inbox-refill and MaxGemRefills only with buy-shop-refill, and both
    /// require zero tokens. For example, a pick with [7, 7] fails the distinct check.
    /// </summary>
    public bool IsValid => (Step is "buy-shop-refill"
        ? MatchId == "" && Revision == -1
        : ValidTarget(Step, MatchId, Revision))
        && Tokens is >= 0 and <= 100 && ChampionIds.Length >= MinimumChampions(Step) && ChampionIds.Length <= MaximumChampions(Step)
        && ChampionIds.All(id => id > 0) && ChampionIds.Distinct().Count() == ChampionIds.Length
        && (Step != "claim-inbox-refill" ? Inbox is null : Tokens == 0 && Inbox?.IsValid == true)
        && (Step != "buy-shop-refill" ? MaxGemRefills is null : Tokens == 0 && MaxGemRefills is >= 1 and <= 8);
    /// <summary>
    /// Unknown steps, including buy-shop-refill, yield false. finish also accepts revision -1, and
    /// finish-overlay accepts only revision 1 or 2.
    /// </summary>
    internal static bool ValidTarget(string step, string matchId, int revision) => step switch {
        "open" or "find-opponent" or "win-streak-check" or "win-streak-cancel" or "close-chest" or "claim-inbox-refill" => matchId == "" && revision == -1,
        "collect-reward" => IsRewardKind(matchId) && revision >= 0,
        "finish" => ValidMatchId(matchId) && revision >= -1,
        "finish-overlay" => ValidMatchId(matchId) && revision is 1 or 2,
        "pick" or "enable-auto" or "leader" or "ban" => ValidMatchId(matchId) && revision >= 0,
        _ => false
    };
    /// <summary>
    /// The length check alone would let an all-blank id through, and the whitespace test rejects
    /// it.
    /// </summary>
    private static bool ValidMatchId(string matchId) => matchId is { Length: > 0 and <= 128 } && !string.IsNullOrWhiteSpace(matchId);
    internal static bool IsRewardKind(string kind) => kind is "daily" or "regular" or "daily-win" or "milestone" or "seasonal-milestone" or "repeatable";
    private static int MinimumChampions(string step) => step is "pick" or "ban" or "leader" ? 1 : 0;
    /// <summary>
    /// Only pick takes up to two champions. For every other step the maximum equals the minimum:
    /// one for ban and leader, none for the rest.
    /// </summary>
    private static int MaximumChampions(string step) => step is "pick" ? 2 : MinimumChampions(step);
    public static LiveArenaAction Parse(JsonElement input) {
        if (input.ValueKind != JsonValueKind.Object) throw new FormatException("liveArenaAction must be an object");
        var members = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in input.EnumerateObject())
            if (!members.TryAdd(property.Name, property.Value)) throw new FormatException("Duplicate Live Arena action member");
        // Six members are expected for the two refill steps, whose extra member is inbox or
        // maxGemRefills, and five otherwise. A stray sixth member passes here but leaves Inbox or
        // MaxGemRefills null, so IsValid rejects the action. More than two ids fail here already.
        if (!members.TryGetValue("step", out var stepElement) || stepElement.ValueKind != JsonValueKind.String
            || members.Count != (stepElement.GetString() is "claim-inbox-refill" or "buy-shop-refill" ? 6 : 5)
            || !members.TryGetValue("matchId", out var matchElement) || matchElement.ValueKind != JsonValueKind.String
            || !members.TryGetValue("revision", out var revisionElement) || revisionElement.ValueKind != JsonValueKind.Number || !revisionElement.TryGetInt32(out int revision)
            || !members.TryGetValue("tokens", out var tokensElement) || tokensElement.ValueKind != JsonValueKind.Number || !tokensElement.TryGetInt32(out int tokens)
            || !members.TryGetValue("championIds", out var idsElement) || idsElement.ValueKind != JsonValueKind.Array || idsElement.GetArrayLength() > 2)
            throw new FormatException("Invalid Live Arena action members");
        // Non-integer entries become 0, which IsValid rejects because ids must be positive.
        var ids = idsElement.EnumerateArray().Select(value => value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int id) ? id : 0);
        LiveArenaInboxTarget? inbox = members.TryGetValue("inbox", out var inboxElement) ? LiveArenaInboxTarget.Parse(inboxElement) : null;
        // An inbox that cannot be parsed, or one paired with another step, fails here with its own
        // message.
        if (members.ContainsKey("inbox") && (inbox is null || stepElement.GetString() != "claim-inbox-refill")) throw new FormatException("Invalid Live Arena inbox target");
        int? gemRefillLimit = null;
        // Only the JSON type is checked here; the 1 to 8 range and the buy-shop-refill pairing are
        // left to IsValid.
        if (members.TryGetValue("maxGemRefills", out var limitElement)) {
            if (limitElement.ValueKind != JsonValueKind.Number || !limitElement.TryGetInt32(out int parsedLimit))
                throw new FormatException("Invalid Live Arena gem refill limit");
            gemRefillLimit = parsedLimit;
        }
        // GetString cannot return null for elements already checked to be strings.
        LiveArenaAction action = new(stepElement.GetString()!, matchElement.GetString()!, revision, tokens, [.. ids], inbox, gemRefillLimit);
        if (!action.IsValid) throw new FormatException("Invalid Live Arena step or target");
        return action;
    }
}
