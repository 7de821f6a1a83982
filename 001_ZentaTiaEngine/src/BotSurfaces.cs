/*
 * Builds action summaries as the "summary|" prefix plus camelCase JSON, using shared options that
 * also reject unknown JSON properties whenever they are used for deserialization.
 */
using System.Security.Cryptography;
using System.Text.Json;
using GameRead = ZentaTia.GameRead;
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

internal static class ActionSummary
{
    /// <summary>
    /// The payload is serialized by its runtime type, so every public property ends up in the text.
    /// </summary>
    public static string Format(object payload) =>
        "summary|" + JsonSerializer.Serialize(payload, ActivityJson.StrictCamelCase);
}

internal static class ActivityJson
{
    public static readonly JsonSerializerOptions StrictCamelCase = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
    };
}
