/*
 * Turns the operator's hold-command JSON into a QuestClaimHoldSettings. It accepts only a required
 * boolean rewardClaimsHeld and an optional reason of 1 to 128 code points. Parse reads the
 * document and walks its members once, checking each one by name, and passes the reason to
 * BoundedString. Every refusal is a ChannelException with code PAYLOAD_INVALID built by Refuse.
 */
using System.Text.Json;

namespace ZentaTia.Engine;

// Decodes and validates the host hold command's operator payload:
// exactly {"rewardClaimsHeld": bool, "reason"?: bounded string}.
// A returned value is schema-valid; malformed content is refused, never a
// guessed or inferred declaration.
public static class QuestClaimHoldSettingsFile
{
    private const string Cmd = "quest claim holds";

    private static ChannelException Refuse(string reason) =>
        new("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(Cmd, reason), false);

    public static QuestClaimHoldSettings Parse(string json)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException failure)
        {
            throw Refuse("the hold settings are not valid JSON: " + ErrorMessages.Truncate(failure.Message));
        }

        // The document is disposed on every path out of the block, including each refusal thrown
        // inside it.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind is not JsonValueKind.Object)
            {
                throw Refuse("the hold settings are not a JSON object");
            }

            // Nullable so that a missing member can be told apart from an explicit false once the
            // loop ends.
            bool? held = null;
            string? reason = null;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in root.EnumerateObject())
            {
                // JsonDocument keeps repeated names, so this set catches them:
                // {"reason":"a","reason":"b"} is refused instead of keeping either value.
                if (!seen.Add(property.Name))
                {
                    throw Refuse($"duplicate member '{property.Name}'");
                }

                switch (property.Name)
                {
                    case "rewardClaimsHeld":
                        if (property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                        {
                            throw Refuse("member 'rewardClaimsHeld' is not a JSON boolean");
                        }

                        held = property.Value.GetBoolean();
                        break;
                    case "reason":
                        reason = BoundedString("reason", property.Value);
                        break;
                    default:
                        throw Refuse($"unknown member '{property.Name}'");
                }
            }

            // A payload holding only a valid reason still fails here, because the boolean is the
            // one required member.
            if (held is null)
            {
                throw Refuse("member 'rewardClaimsHeld' is missing");
            }

            return new QuestClaimHoldSettings(held.Value, reason);
        }
    }

    private static string BoundedString(string name, JsonElement value)
    {
        if (value.ValueKind is not JsonValueKind.String)
        {
            throw Refuse($"member '{name}' is not a JSON string");
        }

        // GetString cannot return null for a String element, which the kind check above ensures.
        var text = value.GetString()!;
        // An empty reason fails the lower bound, so an absent reason stays null rather than
        // becoming an empty string.
        if (FrameJson.CountCodePoints(text) is < 1 or > 128)
        {
            throw Refuse($"member '{name}' is not within 1..128 code points");
        }

        return text;
    }
}
