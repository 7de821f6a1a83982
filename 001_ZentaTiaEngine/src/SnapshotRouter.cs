using System.Text.Json;
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

/// <summary>
/// Routes one request of the per-client engine: GET /api/clients/&lt;pid&gt;/&lt;endpoint&gt; for the one bound
/// pid. The checks run in a fixed order: endpoint, method, pid grammar, pid ownership, then the client
/// gate, so a request never reaches a read once one of them refused it.
/// </summary>
public static class SnapshotRouter
{
    private const string Prefix = "/api/clients/";

    /// <summary>A read of the bound client: gone, or a snapshot captured at <c>CapturedUtc</c>.</summary>
    public sealed record SnapshotOutcome(bool Gone, ServeSnapshot? Snapshot);

    public sealed record ServeSnapshot(DateTime CapturedUtc, ClientObservation State);

    /// <summary>
    /// Status 200 carries either a Snapshot (wrapped in the envelope) or a precomputed Body; any other
    /// status carries Code and Message. Gone ends the serve loop.
    /// </summary>
    public sealed record ServeResult(bool Gone, int Status, string? Code, string? Message, ServeSnapshot? Snapshot, byte[]? Body);

    public static ServeResult Route(
        string method,
        string path,
        int pid,
        IClientGate gate,
        Func<SnapshotOutcome> serve,
        Func<ClientResolutionState?>? resolution,
        Func<SnapshotOutcome> serveRoster,
        Func<byte[]>? profile,
        Func<byte[]>? grimForest,
        Func<byte[]>? cursedCity,
        Func<byte[]>? portraits,
        Func<byte[]>? glyphStock)
    {
        var parts = path.StartsWith(Prefix, StringComparison.Ordinal) ? path[Prefix.Length..].Split('/') : [];
        // An endpoint whose reader this engine was not given does not exist here.
        Func<ServeResult>? read = parts.Length != 2 ? null : parts[1] switch
        {
            "state" => () => Snapshot(serve()),
            "roster" => () => Snapshot(serveRoster()),
            "resolution" when resolution is not null => () => Body(Resolution(resolution())),
            "profile" when profile is not null => () => Body(profile()),
            "hero-portraits" when portraits is not null => () => Body(portraits()),
            "grim-forest" when grimForest is not null => () => Body(grimForest()),
            "cursed-city" when cursedCity is not null => () => Body(cursedCity()),
            "glyph-stock" when glyphStock is not null => () => Body(glyphStock()),
            _ => null,
        };
        if (read is null)
            return Refused(404, "NO_SUCH_ENDPOINT", ServeMessages.NoSuchEndpoint);
        if (method != "GET")
            return Refused(405, "METHOD_NOT_ALLOWED", ServeMessages.MethodNotAllowed(method, path));
        if (!PidGrammar.TryParse(parts[0], out int requested))
            return Refused(400, "BAD_PID", ServeMessages.BadPid(parts[0]));
        if (requested != pid)
            return Refused(404, "WRONG_PROCESS", ServeMessages.NotOwned(requested, pid));
        return gate.Observe() switch
        {
            ServeGateState.Gone => Gone(pid),
            ServeGateState.NotAmd64 => Refused(409, "CLIENT_UNSUPPORTED", ServeMessages.MachineTypeRefused(pid)),
            _ => read(),
        };

        ServeResult Snapshot(SnapshotOutcome outcome) =>
            outcome is { Gone: false, Snapshot: { } snapshot } ? new(false, 200, null, null, snapshot, null) : Gone(pid);
    }

    private static ServeResult Body(byte[] body) => new(false, 200, null, null, null, body);

    private static ServeResult Refused(int status, string code, string message) => new(false, status, code, message, null, null);

    private static ServeResult Gone(int pid) => new(true, 409, "CLIENT_GONE", ServeMessages.ClientGone(pid), null, null);

    /// <summary>The warm root as JSON, or the not-warm error body before the first validated read.</summary>
    private static byte[] Resolution(ClientResolutionState? state) => state is null
        ? SnapshotServer.Error("RESOLUTION_NOT_WARM", "Waiting for the observer's first validated read of this process generation.")
        : JsonSerializer.SerializeToUtf8Bytes(state, JsonSerializerOptions.Web);
}
