using System.Text.Json;
using ZentaTia.Engine;

namespace ZentaTia.Stubs.GameClient;

/// <summary>hello, ping, echo and release_session.</summary>
public static class SessionCommands
{
    public static void Register(CommandTable table, GameState state)
    {
        table.Add("hello", (id, _) => FrameJson.EncodeHelloSuccessReply(id, 63, state.Impl));
        table.Add("ping", (id, _) => FrameJson.EncodeEmptySuccessReply(id));
        table.Add("echo", (id, payload) => FrameJson.EncodeEchoSuccessReply(id,
            payload.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String
                ? text.GetString()!
                : throw new Refusal("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid("echo", "member 'text' is missing"))));
        // The channel host re-arms ready once this reply is out.
        table.Add("release_session", (id, _) => FrameJson.EncodeEmptySuccessReply(id));
    }
}
