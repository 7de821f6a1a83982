/*
 * Turns the text of a quest-claim plan into a QuestClaimPlan, accepting only one JSON object whose
 * members are all known and none repeated. Each member is checked by JSON type and range through
 * PositiveInteger or BoundedString. Required IDs are verified after the member loop, and the
 * optional start time is parsed as a UTC instant. Every refusal is a ChannelException with code
 * PAYLOAD_INVALID, built by Refuse with a reason that names the member.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace ZentaTia.Engine;

/// <summary>A plan to claim one quest on one exact process incarnation.</summary>
public sealed record QuestClaimPlan(string RunLabel, long AccountId, int QuestId, int PrototypeId,
    int ProcessId, DateTime? ProcessStartedUtc);

/// <summary>Strict parser for the quest-claim plan file.</summary>
public static class QuestClaimPlanFile
{
    private const string Cmd = "quest claim plan";

    /// <summary>
    /// Wraps a reason into the payload-invalid error message, with Cmd as the subject.
    /// </summary>
    private static ChannelException Refuse(string reason) =>
        new("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(Cmd, reason), false);

    public static QuestClaimPlan Parse(string json)
    {
        JsonDocument document;
        try { document = JsonDocument.Parse(json); }
        catch (JsonException e)
        {
            // Parser messages are shortened by ErrorMessages.Truncate before they go into the
            // refusal.
            throw Refuse("the plan is not valid JSON: " + ErrorMessages.Truncate(e.Message));
        }
        // Disposing the document returns its pooled buffers, on both return and throw.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw Refuse("the plan is not a JSON object");
            string? run = null, started = null;
            long accountId = 0, questId = 0, prototypeId = 0, processId = 0;
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var member in root.EnumerateObject())
            {
                // JsonDocument keeps repeated property names and EnumerateObject yields each one,
                // so duplicates are caught here by name.
                if (!names.Add(member.Name)) throw Refuse("duplicate member '" + member.Name + "'");
                switch (member.Name)
                {
                    case "run": run = BoundedString("run", member.Value, 1); break;
                    case "accountId": accountId = PositiveInteger("accountId", member.Value, 1, FrameJson.MaxWireInteger); break;
                    // Capping at int.MaxValue lets these IDs be cast to int when the plan is built
                    // without losing value.
                    case "questId": questId = PositiveInteger("questId", member.Value, 1, int.MaxValue); break;
                    case "prototypeId": prototypeId = PositiveInteger("prototypeId", member.Value, 1, int.MaxValue); break;
                    case "processId": processId = PositiveInteger("processId", member.Value, 1, int.MaxValue); break;
                    case "processStartedUtc":
                        started = BoundedString("processStartedUtc", member.Value, 1); break;
                    default: throw Refuse("unknown member '" + member.Name + "'");
                }
            }
            // Since every accepted ID is at least 1, a zero left from initialization means the
            // member never appeared.
            if (MissingRequired(accountId, questId, prototypeId, processId) is { } missing)
                throw Refuse($"member '{missing}' is missing");
            DateTime? parsed = null;
            if (started is not null)
            {
                // A value with "Z" or an offset such as "+02:00" is converted to UTC; the Kind
                // test refuses any parse that does not come back marked UTC.
                if (!DateTime.TryParse(started, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal,
                        out var instant) || instant.Kind != DateTimeKind.Utc)
                    throw Refuse("member 'processStartedUtc' is not a UTC ISO-8601 instant");
                parsed = instant;
            }
            return new QuestClaimPlan(run!, accountId, (int)questId, (int)prototypeId, (int)processId, parsed);
        }
    }

    /// <summary>
    /// Returns the first absent name in this fixed order, or null when all four are present,
    /// because the default tuple's Name is null.
    /// </summary>
    private static string? MissingRequired(long accountId, long questId, long prototypeId, long processId) =>
        new (bool Present, string Name)[]
        {
            (accountId > 0, "accountId"), (questId > 0, "questId"), (prototypeId > 0, "prototypeId"),
            (processId > 0, "processId")
        }.FirstOrDefault(entry => !entry.Present).Name;

    /// <summary>
    /// TryGetInt64 refuses fractions and out-of-range numbers, e.g. 1.5 or 1e30, before the range
    /// check runs.
    /// </summary>
    private static long PositiveInteger(string name, JsonElement value, long minimum, long maximum)
    {
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var number))
            throw Refuse($"member '{name}' is not a JSON integer");
        if (number < minimum || number > maximum)
            throw Refuse($"member '{name}' is outside {minimum}..{maximum}");
        return number;
    }

    /// <summary>
    /// Length is counted in Unicode code points, so a surrogate pair counts once toward the 128
    /// limit.
    /// </summary>
    private static string BoundedString(string name, JsonElement value, int minimum)
    {
        if (value.ValueKind != JsonValueKind.String)
            throw Refuse($"member '{name}' is not a JSON string");
        var actual = FrameJson.CountCodePoints(value.GetString()!);
        if (actual < minimum || actual > 128)
            throw Refuse($"member '{name}' is not within {minimum}..{128} code points");
        return value.GetString()!;
    }
}
