using System.Text.Json;
using ZentaTia.Engine;

namespace ZentaTia.Stubs.GameClient;

/// <summary>One command's handler: the request id and payload in, the encoded reply frame out. It
/// refuses by throwing <see cref="Refusal"/>, which becomes the named error reply.</summary>
public delegate byte[] CommandHandler(long id, JsonElement payload);

/// <summary>A named failure reply: a code of the contract's known set and its message.</summary>
public sealed class Refusal(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>
/// The commands the stand-in answers, by name. Each job family registers its handlers from its own
/// file; a command nobody registered gets UNKNOWN_COMMAND. Every reply is checked with the engine's
/// own reply parser before it leaves, so a reply that would fault the channel goes out as INTERNAL.
/// </summary>
public sealed class CommandTable
{
    private readonly Dictionary<string, CommandHandler> _handlers = new(StringComparer.Ordinal);

    public void Add(string cmd, CommandHandler handler) => _handlers.Add(cmd, handler);

    /// <summary>Answers one request frame; <paramref name="lastRequestId"/> (from the cmd region)
    /// stands in for an id the frame does not carry readably.</summary>
    public (string Cmd, byte[] Reply) Answer(byte[] frame, long lastRequestId)
    {
        long id = lastRequestId;
        string cmd = "";
        byte[] reply;
        try
        {
            using var document = JsonDocument.Parse(frame);
            var request = document.RootElement;
            if (request.ValueKind != JsonValueKind.Object) throw BadFrame("the request is not a JSON object");
            if (request.TryGetProperty("id", out var idValue) && idValue.ValueKind == JsonValueKind.Number &&
                idValue.TryGetInt64(out var parsed) &&
                parsed is >= 1 and <= FrameJson.MaxRequestId)
                id = parsed;
            else
                throw BadFrame("member 'id' is not an integer in 1..9007199254740991");
            if (!request.TryGetProperty("v", out var version) || version.GetRawText() != "63")
                throw new Refusal("VERSION_MISMATCH", ErrorMessages.VersionMismatch(63,
                    request.TryGetProperty("v", out var actual) ? actual.GetRawText() : "none"));
            if (!request.TryGetProperty("cmd", out var cmdValue) || cmdValue.ValueKind != JsonValueKind.String)
                throw BadFrame("member 'cmd' is not a string");
            cmd = cmdValue.GetString()!;
            if (!request.TryGetProperty("payload", out var payload) || payload.ValueKind != JsonValueKind.Object)
                throw BadFrame("member 'payload' is not a JSON object");
            if (!_handlers.TryGetValue(cmd, out var handler))
                throw new Refusal("UNKNOWN_COMMAND", ErrorMessages.UnknownCommand(cmd));
            reply = handler(id, payload);
        }
        catch (Refusal refusal)
        {
            reply = FrameJson.EncodeErrorReply(id, refusal.Code, refusal.Message);
        }
        catch (JsonException malformed)
        {
            reply = FrameJson.EncodeErrorReply(id, "BAD_FRAME", ErrorMessages.BadFrame(malformed.Message));
        }
        catch (Exception unexpected)
        {
            // A member of the wrong JSON kind, for one; the stand-in answers and keeps serving.
            reply = FrameJson.EncodeErrorReply(id, "INTERNAL", ErrorMessages.Internal(cmd, unexpected.Message));
        }
        if (FrameJson.TryParseReply(reply, cmd, out var detail, out _) == null)
        {
            Console.Error.WriteLine($"stand-in: reply to '{cmd}' failed its check ({detail}); sent INTERNAL");
            reply = FrameJson.EncodeErrorReply(id, "INTERNAL", ErrorMessages.Internal(cmd, detail));
        }
        return (cmd, reply);
    }

    private static Refusal BadFrame(string reason) => new("BAD_FRAME", ErrorMessages.BadFrame(reason));

    /// <summary>A success reply: the envelope FrameJson writes, around the given payload members.</summary>
    public static byte[] Success(long id, Action<Utf8JsonWriter> payload)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("v", 63);
            writer.WriteNumber("id", id);
            writer.WriteBoolean("ok", true);
            writer.WriteNull("err");
            writer.WriteStartObject("payload");
            payload(writer);
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>A string member of 1..128 code points (0.. for a namespace); absent or mistyped is
    /// PAYLOAD_INVALID.</summary>
    public static string Text(string cmd, JsonElement payload, string name) =>
        OptionalText(cmd, payload, name) ?? throw new Refusal("PAYLOAD_INVALID",
            ErrorMessages.PayloadInvalid(cmd, $"member '{name}' is missing"));

    /// <summary>A 64-bit integer member; absent or mistyped is PAYLOAD_INVALID.</summary>
    public static long Long(string cmd, JsonElement payload, string name) =>
        payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)
            ? number
            : throw new Refusal("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(cmd, $"member '{name}' is not an integer"));

    /// <summary>As <see cref="Long"/>, a 32-bit integer member.</summary>
    public static int Int(string cmd, JsonElement payload, string name) =>
        payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            ? number
            : throw new Refusal("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(cmd, $"member '{name}' is not an integer"));

    /// <summary>As <see cref="Text"/>, but an absent or null member gives null.</summary>
    public static string? OptionalText(string cmd, JsonElement payload, string name)
    {
        if (!payload.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        var minimum = name == "namespace" ? 0 : 1;
        if (value.ValueKind != JsonValueKind.String ||
            FrameJson.CountCodePoints(value.GetString()) is var length && (length < minimum || length > 128))
            throw new Refusal("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(cmd,
                $"member '{name}' is not a string of {minimum}..128 code points"));
        return value.GetString()!;
    }
}
