/*
 * Holds two kinds of helper: a polling loop that re-reads a game state until it settles, is
 * cancelled or runs out of reads or time, and the readers and validators FrameJson uses on JSON
 * frames and payloads. Most integer checks first match the raw text with IsSignedJsonInteger and
 * only then parse, so 1.0, 1e3 or +1 fail even where System.Text.Json could read them as numbers.
 * Failure comes back as false, null, -1 or an error string rather than an exception. Two gear
 * ascension records at the end check their own ranges through Valid.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace ZentaTia.Engine;

static class GameReadback
{
    /// <summary>
    /// Pause between reads in Wait, in milliseconds, when the caller gives no interval.
    /// </summary>
    internal const int DefaultIntervalMs = 250;

    /// <summary>
    /// Waiting and Conflict keep polling like Pending and Discarded; Success, Done and Foreign end
    /// the wait like Ready and Mismatch.
    /// </summary>
    internal enum State { Ready, Pending, Discarded, Mismatch, Cancelled, TimedOut, Waiting, Conflict, Success, Foreign, Done }

    /// <summary>
    /// Calls observe up to maxReads times and returns the first state that is not Pending,
    /// Discarded, Waiting or Conflict. It returns Cancelled if cancelled() is true before a read,
    /// and TimedOut if reads or wall time run out. For example, with maxReads 4 and the default 250
    /// ms, the budget is 1000 ms and reads happen near 0, 250, 500 and 750 ms. A delay callback
    /// replaces Thread.Sleep, but the budget is still measured by the Stopwatch.
    /// </summary>
    internal static State Wait(string operation, System.Func<State> observe,
        int maxReads, int intervalMs = DefaultIntervalMs,
        System.Func<bool>? cancelled = null, System.Action<string>? log = null,
        System.Action? delay = null)
    {
        // Both bounds must be at least 1, otherwise an ArgumentOutOfRangeException is thrown
        // before any read.
        System.ArgumentOutOfRangeException.ThrowIfLessThan(maxReads, 1);
        System.ArgumentOutOfRangeException.ThrowIfLessThan(intervalMs, 1);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var interval = System.TimeSpan.FromMilliseconds(intervalMs);
        // The cast to long keeps the product from overflowing int; 10,000,000 reads at 250 ms
        // would overflow it.
        var maximum = System.TimeSpan.FromMilliseconds((long) maxReads * intervalMs);
        int discarded = 0, reads = 0;
        var outcome = State.TimedOut;
        while (reads < maxReads && clock.Elapsed < maximum)
        {
            // Cancellation is checked before each read, so a wait cancelled at once returns
            // Cancelled with zero reads.
            if (cancelled != null && cancelled()) { outcome = State.Cancelled; break; }
            State state = observe();
            reads++;
            // The discarded count only feeds the log line; it does not change the outcome.
            if (state is State.Discarded or State.Conflict) discarded++;
            // A settling state, including Mismatch, Success, Foreign or Done, becomes the outcome
            // at once.
            if (state is not (State.Pending or State.Discarded or State.Waiting or State.Conflict)) { outcome = state; break; }
            // Skips the sleep when no later read could happen. With a 1000 ms budget and 800 ms
            // elapsed, only 200 ms remain, which is less than 250, so the loop ends with TimedOut
            // instead of sleeping past the budget.
            if (reads == maxReads || maximum - clock.Elapsed < interval) break;
            if (delay == null) System.Threading.Thread.Sleep(interval);
            else delay();
        }
        // One log line is written for every outcome, cancelled and timed out included.
        log?.Invoke($"game-readback: operation={operation} outcome={outcome} reads={reads} " +
            $"discarded={discarded} elapsedMs={clock.ElapsedMilliseconds}");
        return outcome;
    }
}

public static partial class FrameJson
{
    /// <summary>
    /// 2^53 - 1, the largest integer a JSON double holds exactly. Ids, accounts and amounts on the
    /// wire stay within it.
    /// </summary>
    public const long MaxRequestId = 9_007_199_254_740_991;
    /// <summary>
    /// The same 2^53 - 1 bound, used by GearAscensionQuote for balances.
    /// </summary>
    public const long MaxWireInteger = MaxRequestId;
    const int MaxErrMessageCodePoints = 512;
    /// <summary>
    /// Cap on the length of the gear id and gear item arrays.
    /// </summary>
    const int MaxGateElements = 256;
    /// <summary>
    /// Also the exact member count of a gear item (ValidGearItemsArray).
    /// </summary>
    const int MaxInvokeArguments = 16;

    /// <summary>
    /// A surrogate pair counts once and a lone surrogate counts as one; null counts as zero.
    /// </summary>
    public static int CountCodePoints(string? value) => value?.EnumerateRunes().Count() ?? 0;

    /// <summary>
    /// A plain JSON integer that also fits a long, so ToLong never throws on it.
    /// </summary>
    static bool IsJsonInteger(string raw) =>
        IsSignedJsonInteger(raw) && long.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _);

    /// <summary>
    /// Throws on text that is not an integer fitting a long, so callers check IsJsonInteger first.
    /// </summary>
    static long ToLong(string raw) => long.Parse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the number 63 written as a plain integer matches; the string "63", 63.0 and 6.3e1 do
    /// not.
    /// </summary>
    static bool IsContractVersion(JsonElement value) =>
        value.ValueKind == JsonValueKind.Number && IsJsonInteger(value.GetRawText()) && ToLong(value.GetRawText()) == 63;

    /// <summary>
    /// The raw JSON text, so a string "63" stays distinct from the number 63.
    /// </summary>
    static string RenderVersionValue(JsonElement value) => value.GetRawText();

    /// <summary>
    /// Null unless the value is a plain integer from 0 to MaxRequestId.
    /// </summary>
    static long? ParseIdMember(JsonElement value) =>
        value.ValueKind == JsonValueKind.Number && IsJsonInteger(value.GetRawText())
        && ToLong(value.GetRawText()) is >= 0 and <= MaxRequestId and var id ? id : null;

    /// <summary>
    /// EnumerateObject throws on a non-object, so callers must pass an object element.
    /// </summary>
    static bool HasMembers(JsonElement value) => value.EnumerateObject().Any();

    /// <summary>
    /// A repeated name keeps its last value, as in ValidateSuccessPayload.
    /// </summary>
    internal static Dictionary<string, JsonElement> ObjectMembers(JsonElement value)
    {
        var members = new Dictionary<string, JsonElement>();
        foreach (var member in value.EnumerateObject()) members[member.Name] = member.Value;
        return members;
    }

    /// <summary>
    /// True for a plain JSON integer (no fraction, exponent or plus sign) within minimum..maximum.
    /// </summary>
    static bool IntegerMember(IReadOnlyDictionary<string, JsonElement> members, string name, long minimum, long maximum) =>
        members.TryGetValue(name, out var value) && value.ValueKind == JsonValueKind.Number &&
        IsSignedJsonInteger(value.GetRawText()) && value.TryGetInt64(out long number) && number >= minimum && number <= maximum;

    /// <summary>
    /// Like the readers below, -1 stands for a member that is missing or not a non-negative integer
    /// of its width.
    /// </summary>
    static int Int(IReadOnlyDictionary<string, JsonElement> members, string name) =>
        IntegerMember(members, name, 0, int.MaxValue) ? members[name].GetInt32() : -1;

    /// <summary>
    /// Returns -1 when the member is missing or outside 0..MaxRequestId, so -1 never collides with
    /// a valid id.
    /// </summary>
    static long LongRequired(IReadOnlyDictionary<string, JsonElement> members, string name) =>
        IntegerMember(members, name, 0, MaxRequestId) ? members[name].GetInt64() : -1;

    /// <summary>
    /// Null when the member is absent or not a string.
    /// </summary>
    static string? String0(IReadOnlyDictionary<string, JsonElement> members, string name) =>
        members.TryGetValue(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Null when the payload is not an object or lacks the name. A member holding JSON null comes
    /// back as an element of kind Null, not as C# null.
    /// </summary>
    public static JsonElement? ReadPayloadMember(JsonElement payload, string name) =>
        payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(name, out var value) ? value : null;

    /// <summary>
    /// Null for a missing member and for any non-string value, JSON null included.
    /// </summary>
    public static string? ReadPayloadString(JsonElement payload, string name) =>
        ReadPayloadMember(payload, name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

    /// <summary>
    /// Null for an absent member, JSON null or anything that is not a plain integer fitting a long.
    /// </summary>
    public static long? ReadPayloadInteger(JsonElement payload, string name) =>
        ReadPayloadMember(payload, name) is { ValueKind: JsonValueKind.Number } value && IsJsonInteger(value.GetRawText())
            ? ToLong(value.GetRawText()) : null;

    /// <summary>
    /// Only the JSON literals true and false count; the string "true" or the number 1 give null.
    /// </summary>
    public static bool? ReadPayloadBoolean(JsonElement payload, string name) =>
        ReadPayloadMember(payload, name) is { ValueKind: JsonValueKind.True or JsonValueKind.False } value ? value.GetBoolean() : null;

    /// <summary>
    /// Null unless the member is a JSON object; arrays and null are rejected.
    /// </summary>
    public static JsonElement? ReadPayloadObject(JsonElement payload, string name) =>
        ReadPayloadMember(payload, name) is { ValueKind: JsonValueKind.Object } value ? value : null;

    /// <summary>
    /// Reward types 61 to 63 are chests with 1 to 256 prizes; 65 to 70 are curios with none.
    /// </summary>
    static bool FoggyChestRewardMember(IReadOnlyDictionary<string, JsonElement> members) =>
        IntegerMember(members, "rewardType", 61, 70) && members["rewardType"].GetInt32() is var rewardType && rewardType != 64 &&
        IntegerMember(members, "prizes", rewardType <= 63 ? 1 : 0, rewardType <= 63 ? 256 : 0);

    /// <summary>
    /// Examples: ("city-amius", 2, 5) is true, ("forest", 0, 5) is true, ("forest", 1, 5) is false,
    /// and any kind with targetId 0 is false.
    /// </summary>
    internal static bool IsAreaQuestTarget(string kind, int difficulty, int targetId) => targetId > 0 && kind switch
    {
        // A forest quest is claimed by its quest id and has no difficulty.
        "forest" => difficulty == 0,
        "city-stages" or "city-awakened" or "city-amius" => difficulty is 1 or 2,
        _ => false,
    };

    /// <summary>
    /// Map navigation carries no stage, and only start carries champions (up to five, or none for
    /// a champion-power pick). Only finish names its battle, as a canonical non-empty "D" GUID.
    /// </summary>
    internal static bool IsCursedCityTarget(string operation, int difficulty, int stageId,
        IReadOnlyList<int> championIds, string? battleId) =>
        operation switch
        {
            "enter" or "notice" or "leave" => difficulty == 0 && stageId == 0,
            "difficulty" => difficulty is 1 or 2 && stageId == 0,
            "open" or "start" or "finish" => difficulty is 1 or 2 && stageId > 0,
            _ => false,
        }
        && (operation == "start"
            ? championIds.Count <= 5 && championIds.All(id => id > 0) && championIds.Distinct().Count() == championIds.Count
            : championIds.Count == 0)
        && (operation == "finish"
            ? Guid.TryParseExact(battleId, "D", out var battle) && battle != Guid.Empty && battleId == battle.ToString("D")
            : battleId == "");

    /// <summary>
    /// Every element must be a plain integer fitting an int and above zero. An empty array passes,
    /// and repeated ids are not checked.
    /// </summary>
    static bool ValidGearIdArray(IReadOnlyDictionary<string, JsonElement> members, string name) =>
        members.TryGetValue(name, out var value) && value.ValueKind == JsonValueKind.Array &&
        value.GetArrayLength() <= MaxGateElements && value.EnumerateArray().All(id =>
            id.ValueKind == JsonValueKind.Number && IsSignedJsonInteger(id.GetRawText()) && id.TryGetInt32(out int gearId) && gearId > 0);

    /// <summary>
    /// A stat is exactly its kind (1..18, the kinds sell rules name) and whether it is absolute.
    /// </summary>
    static bool ValidGearStat(JsonElement stat) =>
        stat.ValueKind == JsonValueKind.Object && ObjectMembers(stat) is { Count: 2 } fields &&
        IntegerMember(fields, "kind", 1, 18) && fields.TryGetValue("absolute", out var absolute) &&
        absolute.ValueKind is JsonValueKind.True or JsonValueKind.False;

    /// <summary>
    /// Each item must be an object with exactly MaxInvokeArguments (16) distinct member names. The
    /// 16 required names below fill that count, so no extra member can be present. Unlike
    /// ObjectMembers, the ordinal TryAdd rejects a repeated name instead of keeping the last value.
    /// </summary>
    static bool ValidGearItemsArray(
        Dictionary<string, JsonElement> members, string name)
    {
        if (!members.TryGetValue(name, out var value) ||
            value.ValueKind != JsonValueKind.Array ||
            value.GetArrayLength() > MaxGateElements) return false;
        foreach (var item in value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) return false;
            var fields = new Dictionary<string, JsonElement>(
                System.StringComparer.Ordinal);
            foreach (var member in item.EnumerateObject())
                if (!fields.TryAdd(member.Name, member.Value)) return false;
            if (fields.Count != MaxInvokeArguments ||
                !IntegerMember(fields, "id", 1, int.MaxValue) ||
                !IntegerMember(fields, "revision", 0, int.MaxValue) ||
                !IntegerMember(fields, "inboxItemId", 0, int.MaxValue) ||
                !fields.TryGetValue("location", out var location) ||
                location.ValueKind != JsonValueKind.String) return false;
            // The null-forgiving operator holds because the kind was just checked to be String.
            string presentation = location.GetString()!;
            // Location is compared case-sensitively, so only "storage" or "inbox" pass.
            if (presentation != "storage" && presentation != "inbox") return false;
            // ascendLevel is the only member here allowed to be negative, from -1 to 6.
            if (!IntegerMember(fields, "kindId", 0, 11) ||
                !IntegerMember(fields, "rankId", 0, 6) ||
                !IntegerMember(fields, "rarityId", 0, 6) ||
                !IntegerMember(fields, "setKindId", 0, 10000) ||
                !IntegerMember(fields, "requiredFraction", 0, 100) ||
                !IntegerMember(fields, "level", 0, 16) ||
                !fields.TryGetValue("ascendLevel", out var ascend) ||
                ascend.ValueKind != JsonValueKind.Number ||
                !IsSignedJsonInteger(ascend.GetRawText()) ||
                !ascend.TryGetInt32(out int ascendLevel) ||
                ascendLevel < -1 || ascendLevel > 6 ||
                !fields.TryGetValue("isActivated", out var activated) ||
                activated.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
                !fields.TryGetValue("isEquipped", out var equipped) ||
                equipped.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
                !IntegerMember(fields, "sellPrice", 0, int.MaxValue) ||
                !fields.TryGetValue("primary", out var primary) ||
                !ValidGearStat(primary) ||
                !fields.TryGetValue("secondaries", out var secondaries) ||
                secondaries.ValueKind != JsonValueKind.Array ||
                secondaries.GetArrayLength() > 6) return false;
            // Each secondary must pass the same check as primary. An empty array passes, with at
            // most six entries.
            foreach (var stat in secondaries.EnumerateArray())
                if (!ValidGearStat(stat)) return false;
        }
        return true;
    }

    /// <summary>
    /// These wrappers carry a member dictionary or a writer so each reader family below takes its
    /// own type by ref. A default instance has a null field, and the readers would throw on it.
    /// </summary>
    private struct FrameMembers
    {
        public IReadOnlyDictionary<string, JsonElement> members;
    }

    private struct TextMembers
    {
        public IReadOnlyDictionary<string, JsonElement> members;
    }

    private struct ScrollWriter
    {
        public Utf8JsonWriter writer;
    }

    private struct ScrollMembers
    {
        public IReadOnlyDictionary<string, JsonElement> members;
    }

    private struct StatusMembers
    {
        public IReadOnlyDictionary<string, JsonElement> members;
    }

    private struct ResultMembers
    {
        public IReadOnlyDictionary<string, JsonElement> members;
    }

    /// <summary>
    /// Returns null when the value is a string of minimum..128 code points, otherwise an error
    /// message. A surrogate-pair emoji counts as one point.
    /// </summary>
    static string? ValidateBoundedText(string name, JsonElement value, int minimum)
    {
        if (value.ValueKind != JsonValueKind.String) return "member '" + name + "' has the wrong type (expected string)";
        int points = CountCodePoints(value.GetString());
        return points < minimum || points > 128
            ? $"string '{name}' is not within {minimum}..128 code points" : null;
    }

    /// <summary>
    /// Accepts an optional leading minus followed by digits, 1 to 20 characters in all, which fits
    /// "-9223372036854775808". "-", "+1", "1.0" and "1e3" fail. Range is not checked here;
    /// IsJsonInteger adds the fit in a long.
    /// </summary>
    internal static bool IsSignedJsonInteger(string raw) =>
        raw != null && raw.Length is >= 1 and <= 20 && raw.Length > (raw[0] == '-' ? 1 : 0)
        && raw.Skip(raw[0] == '-' ? 1 : 0).All(c => c is >= '0' and <= '9');

    /// <summary>
    /// Accepts 1 to 19 digits with no sign and no leading zero except "0" itself. It checks only
    /// the shape; the value is not bounded.
    /// </summary>
    static bool IsDateTimeTicks(string raw) =>
        raw != null && raw.Length is >= 1 and <= 19 && (raw[0] != '0' || raw.Length == 1) && raw.All(c => c is >= '0' and <= '9');

    /// <summary>
    /// Uses the default case-sensitive comparer, so "bad_frame" is not a known code.
    /// </summary>
    static readonly HashSet<string> KnownErrCodes = new HashSet<string>
    {
        "VERSION_MISMATCH", "BAD_FRAME", "UNKNOWN_COMMAND", "PAYLOAD_INVALID",
        "INTERNAL", "CLASS_NOT_FOUND", "FIELD_NOT_FOUND", "METHOD_NOT_FOUND",
        "AMBIGUOUS_CANDIDATE", "MANIFEST_VALUE_MISSING", "RESOLUTION_SET_INVALID",
        "METADATA_UNAVAILABLE", "METHOD_HANDLE_MISMATCH", "MEMBERS_UNAVAILABLE",
        "SCREEN_NOT_RECOGNIZED", "POPUP_UNCLASSIFIED", "ELEMENT_NOT_ACTIONABLE",
        "STEP_OUTCOME_AMBIGUOUS", "CAPABILITY_DISABLED", "HOOK_OPT_IN_ABSENT",
        "CLASS_NAME_NOT_FOUND", "CLASS_NAME_AMBIGUOUS", "NOT_STATIC",
        "UNSUPPORTED_VALUE_TYPE", "VALUE_UNAVAILABLE",
        "ARGUMENT_UNSUPPORTED", "ARGUMENT_COUNT_MISMATCH", "ARGUMENT_TYPE_MISMATCH",
        "INSTANCE_UNAVAILABLE", "RESULT_UNSUPPORTED", "INVOCATION_FAILED",
        "DRAFT_STATE_UNAVAILABLE", "QUEST_RECEIVER_UNRESOLVED", "QUEST_RECEIVER_MISMATCH",
        "QUEST_DISPATCH_CANCELLED",
        "CLASSIC_ARENA_DISPATCH_CANCELLED",
        "NAV_TARGET_UNSUPPORTED", "NAV_PRECONDITION_UNMET"
    };

    /// <summary>
    /// Names of the five members a reply frame must carry.
    /// </summary>
    static readonly string[] RequiredReplyMembers = { "v", "id", "ok", "err", "payload" };

    /// <summary>
    /// Returns the member as a long when it is a number TryGetInt64 accepts. A negative value
    /// passes through unchanged, so a stored -1 reads the same as a missing member.
    /// </summary>
    static long FrameInt64(string key, ref FrameMembers index)
    {
        if (!index.members.TryGetValue(key, out var value) || value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt64(out long result))
            return -1;
        return result;
    }

    static int FrameInt32(string key, ref FrameMembers index)
    {
        long value = FrameInt64(key, ref index);
        // Values outside 0..int.MaxValue become -1; for example 3,000,000,000 and -5 both give -1.
        return value < 0 || value > int.MaxValue ? -1 : (int) value;
    }

    static string? FrameString(string key, ref FrameMembers index)
    {
        return index.members.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// Follows the same rules as FrameInt64, over the text index.
    /// </summary>
    static long TextInt64(string key, ref TextMembers index)
    {
        if (!index.members.TryGetValue(key, out var value) || value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt64(out long result))
            return -1;
        return result;
    }

    static int TextInt32(string key, ref TextMembers index)
    {
        long value = TextInt64(key, ref index);
        return value < 0 || value > int.MaxValue ? -1 : (int) value;
    }

    static string? TextString(string key, ref TextMembers index)
    {
        return index.members.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// Reads a string member holding decimal digits. NumberStyles.None rejects signs and spaces,
    /// and the round-trip comparison rejects leading zeros: "007" parses to 7, but "7" differs from
    /// "007", so the result is -1. A missing member makes TryParse fail, which also gives -1.
    /// </summary>
    static long TextDecimalInt64(string key, ref TextMembers index)
    {
        if (!long.TryParse(TextString(key, ref index), NumberStyles.None, CultureInfo.InvariantCulture, out long result) ||
            TextString(key, ref index) != result.ToString(CultureInfo.InvariantCulture))
            return -1;
        return result;
    }

    /// <summary>
    /// Writes [bronze, silver, gold] in that order, which is the order ReadScrolls reads back by
    /// index 0, 1 and 2.
    /// </summary>
    static void WriteScrolls(string key, MasteryScrolls value, ref ScrollWriter writer)
    {
        writer.writer.WriteStartArray(key);
        writer.writer.WriteNumberValue(value.Bronze);
        writer.writer.WriteNumberValue(value.Silver);
        writer.writer.WriteNumberValue(value.Gold);
        writer.writer.WriteEndArray();
    }

    /// <summary>
    /// Follows the same rules as FrameInt64, over the scroll index.
    /// </summary>
    static long ScrollInt64(string key, ref ScrollMembers index)
    {
        if (!index.members.TryGetValue(key, out var value) || value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt64(out long result))
            return -1;
        return result;
    }

    static int ScrollInt32(string key, ref ScrollMembers index)
    {
        long value = ScrollInt64(key, ref index);
        return value < 0 || value > int.MaxValue ? -1 : (int) value;
    }

    static string? ScrollString(string key, ref ScrollMembers index)
    {
        return index.members.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// Null unless the member is an array of exactly three elements. A slot that is not an int32
    /// number becomes -1 rather than failing the whole read; for example [5, "x", 2] gives (5, -1,
    /// 2).
    /// </summary>
    static MasteryScrolls? ReadScrolls(string key, ref ScrollMembers index)
    {
        if (!index.members.TryGetValue(key, out var value) || value.ValueKind != JsonValueKind.Array ||
            value.GetArrayLength() != 3) return null;
        int[] scrolls = value.EnumerateArray().Select(item =>
            item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out int count) ? count : -1)
            .ToArray();
        return new MasteryScrolls(scrolls[0], scrolls[1], scrolls[2]);
    }

    /// <summary>
    /// Follows the same rules as FrameInt64, over the status index.
    /// </summary>
    static long StatusInt64(string key, ref StatusMembers index)
    {
        if (!index.members.TryGetValue(key, out var value) || value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt64(out long result))
            return -1;
        return result;
    }

    static int StatusInt32(string key, ref StatusMembers index)
    {
        long value = StatusInt64(key, ref index);
        return value < 0 || value > int.MaxValue ? -1 : (int) value;
    }

    static string? StatusString(string key, ref StatusMembers index)
    {
        return index.members.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// Follows the same rules as FrameInt64, over the result index.
    /// </summary>
    static long ResultInt64(string key, ref ResultMembers index)
    {
        if (!index.members.TryGetValue(key, out var value) || value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt64(out long result))
            return -1;
        return result;
    }

    static int ResultInt32(string key, ref ResultMembers index)
    {
        long value = ResultInt64(key, ref index);
        return value < 0 || value > int.MaxValue ? -1 : (int) value;
    }

    static string? ResultString(string key, ref ResultMembers index)
    {
        return index.members.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }
}

public sealed record GearAscensionQuote(
    int Revision,
    int Level,
    int ResourceId,
    int Units,
    long Balance)
{
    /// <summary>
    /// Level must be 0 to 5, and ResourceId must be one of the six listed ids. Balance must stay
    /// within the exact JSON integer range; for example Units 1001 or Level 6 makes the quote
    /// invalid.
    /// </summary>
    public bool Valid =>
        Revision >= 0 && Level is >= 0 and < 6
        && ResourceId is 7001 or 7002 or 7003 or 7011 or 7012 or 7013
        && Units is >= 1 and <= 1000 && Balance is >= 0 and <= FrameJson.MaxWireInteger;
}

public sealed record GearAscensionApproval(int GearId, int MaxOrbs)
{
    /// <summary>
    /// Both values must be positive, and MaxOrbs may not exceed 1000, the same ceiling as a quote's
    /// Units.
    /// </summary>
    public bool Valid => GearId > 0 && MaxOrbs is >= 1 and <= 1000;
}
