/*
 * Runs a loopback HTTP host for one game client process, identified by pid. RunClient starts an
 * HttpListener, prints a HOST_READY line with the port, and serves requests one at a time until a
 * handled request reports Gone. Handle passes the method, the path and a delegate for each route
 * to SnapshotRouter.Route, then writes the result in one of three ways: raw bytes as they are, a
 * snapshot wrapped in a JSON envelope with a freshly sampled action gate, or an error object.
 * Account-scoped routes check their query in ReadAccountStatus before reading. The serial loop
 * lets one envelope buffer be reused for every request.
 */
using System.Buffers;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

public static class SnapshotServer
{
    /// <summary>
    /// ObservationGate uses this as its reason text, so every observation-only envelope reports the
    /// action gate as unavailable with this explanation.
    /// </summary>
    public const string ObservationGateReason = "observation mode never opens the helper channel, so no action gate report was requested";

    /// <summary>
    /// Returns 1 on an unsupported platform, when the listener cannot start, or when the listener
    /// fails while waiting. Returns 0 once a handled request reports Gone. When a status delegate
    /// is null, the matching route gets a null handler.
    /// </summary>
    public static int RunClient(
        int pid,
        int? port,
        bool observationOnly = false,
        Func<ClientSnapshotSource, DateTime?, long, byte[]>? grimForestStatus = null,
        Func<ClientSnapshotSource, DateTime?, long, bool, byte[]>? cursedCityStatus = null)
    {
        // Both conditions must hold, so a 32-bit process is rejected even on Windows or Linux.
        if (!(OperatingSystem.IsWindows() || OperatingSystem.IsLinux()) || !Environment.Is64BitProcess)
        {
            Console.Error.WriteLine("Windows or Linux x64 is required.");
            return 1;
        }

        // With no port given, AssignPort picks a free one. The chosen value is printed in
        // HOST_READY so the caller knows where to connect.
        var actualPort = port ?? AssignPort();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{actualPort}/");
        try { listener.Start(); }
        catch (HttpListenerException error)
        {
            Console.Error.WriteLine($"serve-client: cannot listen on http://127.0.0.1:{actualPort}/: {error.Message}");
            return 1;
        }
        // The creation file time pins the identity of the process. If it cannot be read,
        // processStartedUtc stays null. That disables the resolution delegate and makes glyph
        // stock reads report GLYPH_STOCK_NOT_WARM.
        var processStartFileTime = ProcessGate.CreationFileTime(pid);
        IClientGate gate = new ClientGate(pid, processStartFileTime);
        var processStartedUtc = processStartFileTime.HasValue
            ? DateTime.FromFileTimeUtc(processStartFileTime.Value)
            : (DateTime?)null;
        var snapshotSource = new ClientSnapshotSource(pid);
        using ClientActionGateSource? actionGateSource = observationOnly ? null : new(pid);
        Func<DateTime, ActionGateStatus>? helperSampler = actionGateSource is null
            ? null
            : actionGateSource.Sample;
        // Outside observation mode GateSampler throws on a null helperSampler. That cannot happen
        // here, because the source exists whenever observationOnly is false.
        var gateSampler = GateSampler(pid, observationOnly, helperSampler);
        // Cancelling the default Ctrl+C termination and calling Exit(0) makes an interrupt end
        // with exit code 0. The helper session is released first, so the client can be attached again.
        Console.CancelKeyPress += (_, cancel) => { cancel.Cancel = true; actionGateSource?.Dispose(); Environment.Exit(0); };
        Console.WriteLine($"HOST_READY {actualPort}");
        // The buffer starts at 16 KiB, and ArrayBufferWriter grows it if an envelope is larger.
        var envelopeBuffer = new ArrayBufferWriter<byte>(16 * 1024);
        try
        {
            HttpListenerContext context;
            // GetContext blocks, so requests are handled strictly one after another, and the
            // shared envelopeBuffer depends on that.
            do
            {
                try { context = listener.GetContext(); }
                catch (HttpListenerException error)
                {
                    Console.Error.WriteLine("serve-client: listener failure: " + error.Message);
                    return 1;
                }
            }
            while (!Handle(
                context,
                pid,
                gate,
                snapshotSource,
                gateSampler,
                processStartedUtc,
                observationOnly,
                grimForestStatus,
                cursedCityStatus,
                envelopeBuffer).Gone);
        }
        finally { listener.Close(); }
        return 0;
    }

    /// <summary>
    /// Binding to port 0 lets the operating system choose a free loopback port. The probe is
    /// stopped before the port is returned, so HttpListener can then bind it.
    /// </summary>
    private static int AssignPort()
    {
        using var probe = new TcpListener(IPAddress.Parse("127.0.0.1"), 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// In observation mode helperSampler is ignored and a constant unavailable status is returned
    /// for any capture time. Otherwise the helper sampler is required.
    /// </summary>
    public static Func<DateTime, ActionGateStatus> GateSampler(
        int pid,
        bool observationOnly,
        Func<DateTime, ActionGateStatus>? helperSampler)
    {
        if (observationOnly)
            return _ => ObservationGate(pid);
        return helperSampler ?? throw new ArgumentNullException(nameof(helperSampler));
    }

    public static ActionGateStatus ObservationGate(int pid)
        => ActionGateStatus.Unavailable(
            "ACTION_GATE_UNAVAILABLE",
            ActionGateMessages.Unavailable(pid, ObservationGateReason));

    /// <summary>
    /// Returns the router's result so the loop in RunClient can stop on Gone. Any exception is
    /// turned into a 500 INTERNAL response and a matching INTERNAL result.
    /// </summary>
    private static SnapshotRouter.ServeResult Handle(
        HttpListenerContext context,
        int pid,
        IClientGate gate,
        ClientSnapshotSource snapshotSource,
        Func<DateTime, ActionGateStatus> gateSampler,
        DateTime? processStartedUtc,
        bool observationOnly,
        Func<ClientSnapshotSource, DateTime?, long, byte[]>? grimForestStatus,
        Func<ClientSnapshotSource, DateTime?, long, bool, byte[]>? cursedCityStatus,
        ArrayBufferWriter<byte> envelopeBuffer)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            // Resolution is offered only when the process start time is known, because
            // snapshotSource.Resolution needs it.
            Func<ClientResolutionState>? resolution = processStartedUtc is DateTime startedUtc
                ? () => snapshotSource.Resolution(startedUtc)
                : null;
            // Handlers are passed as lambdas, so work happens only for the route the router picks.
            // The profile, hero portrait and glyph stock routes get null handlers unless
            // observationOnly is set. The lambdas capture request, so they are meant to run inside
            // this call.
            var result = SnapshotRouter.Route(
                request.HttpMethod,
                request.Url!.AbsolutePath,
                pid,
                gate,
                snapshotSource.Serve,
                resolution,
                snapshotSource.ServeRoster,
                observationOnly ? () => snapshotSource.ServeProfile(processStartedUtc, request.QueryString) : null,
                grimForestStatus is null
                    ? null
                    : () => ReadAccountStatus(
                        grimForestStatus,
                        "GRIM_FOREST_STATUS_BAD_ACCOUNT",
                        request.QueryString,
                        snapshotSource,
                        processStartedUtc),
                cursedCityStatus is null
                    ? null
                    : () => ReadAccountStatus(
                        (source, started, accountId) => cursedCityStatus(
                            source,
                            started,
                            accountId,
                            request.QueryString["quests"] == "1"),
                        "CURSED_CITY_STATUS_BAD_ACCOUNT",
                        request.QueryString,
                        snapshotSource,
                        processStartedUtc,
                        allowQuests: true),
                observationOnly ? () => snapshotSource.ServeHeroPortraits(processStartedUtc, request.QueryString) : null,
                observationOnly
                    ? () => ReadAccountStatus(
                        ReadGlyphStock,
                        "GLYPH_STOCK_BAD_ACCOUNT",
                        request.QueryString,
                        snapshotSource,
                        processStartedUtc)
                    : null);
            // A 200 with a Body is written verbatim, and a 200 with a Snapshot gets the envelope.
            // Anything else takes the error branch, which dereferences Code and Message with the
            // null-forgiving operator.
            if (result.Status == 200 && result.Body is { } replay)
                WriteBytes(response, 200, replay);
            else if (result.Status == 200 && result.Snapshot is { } success)
            {
                var state = success.State;
                // The gate is sampled at the snapshot's capture time rather than now, so the gate
                // and the state in one envelope describe the same moment.
                var actionGate = gateSampler(success.CapturedUtc);
                // The shared buffer is reset first so it holds only this envelope.
                envelopeBuffer.ResetWrittenCount();
                WriteEnvelope(
                    envelopeBuffer,
                    engineApiVersion: 29,
                    readerVersion: "0.9.0",
                    pid: pid,
                    capturedUtc: success.CapturedUtc,
                    state,
                    actionGate: actionGate);
                WriteBytes(response, 200, envelopeBuffer.WrittenSpan);
                // Example: Code "X" with 2 flaps logs "action gate X (2 flapping)". A null Code
                // logs "action gate reported".
                var gateNote = $"action gate {actionGate.Code ?? "reported"}" +
                    (actionGate.Flaps.Count > 0 ? $" ({actionGate.Flaps.Count} flapping)" : "");
                Console.WriteLine($"read: pid {pid} status {state.Status}; {gateNote}");
            }
            else
                WriteBytes(response, result.Status, Error(result.Code!, result.Message!));
            return result;
        }
        catch (Exception error)
        {
            var path = request.Url?.AbsolutePath ?? "";
            var message = ServeMessages.Internal(request.HttpMethod, path, error.Message);
            // The response may already be partly written or closed, so a failure while writing the
            // 500 is swallowed.
            try { WriteBytes(response, 500, Error("INTERNAL", message)); } catch { }
            return new SnapshotRouter.ServeResult(false, 500, "INTERNAL", message, null, null);
        }
        finally
        {
            // The managed listener (Linux) may have answered a request itself already, e.g. 411
            // for a POST without a length, and closed its response.
            try { response.OutputStream.Close(); } catch (ObjectDisposedException) { }
            // Closing the response finishes it and sends it to the client.
            context.Response.Close();
        }
    }

    /// <summary>
    /// Accepts exactly one query key, accountId. With allowQuests it also accepts a second key,
    /// quests, equal to "1". "accountId=5" passes, and "accountId=5&amp;quests=1" passes only with
    /// allowQuests. "accountId=0", "accountId=+5" and a repeated accountId all return the errorCode
    /// error.
    /// </summary>
    private static byte[] ReadAccountStatus(
        Func<ClientSnapshotSource, DateTime?, long, byte[]> read,
        string errorCode,
        NameValueCollection query,
        ClientSnapshotSource snapshotSource,
        DateTime? processStartedUtc,
        bool allowQuests = false)
    {
        if (query.Count != 1)
        {
            // The quests value is looked up only when quests is allowed and exactly two keys are
            // present. The remaining key must then be accountId, which is checked next.
            var quests = allowQuests && query.Count == 2 ? query.GetValues("quests") : null;
            if (quests is not ["1"])
                return Error(errorCode, "Expected one positive accountId.");
        }
        var accountIds = query.GetValues("accountId");
        // NumberStyles.None rejects signs, whitespace and separators. The invariant culture keeps
        // parsing the same on any host locale.
        if (accountIds is not [{ } accountText]
            || !long.TryParse(accountText, NumberStyles.None, CultureInfo.InvariantCulture, out var accountId)
            || accountId <= 0)
        {
            return Error(errorCode, "Expected one positive accountId.");
        }
        return read(snapshotSource, processStartedUtc, accountId);
    }

    /// <summary>
    /// Reads only when the process start time is known, a resolution exists and its digest equals
    /// the fixed admitted value. Otherwise it reports GLYPH_STOCK_NOT_WARM.
    /// </summary>
    private static byte[] ReadGlyphStock(
        ClientSnapshotSource source,
        DateTime? started,
        long accountId)
    {
        if (started is not { } start
            || source.Resolution(start) is not { } resolution
            || resolution.Digest != "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db")
        {
            return Error("GLYPH_STOCK_NOT_WARM", "Waiting for the observer's first validated read on the admitted build.");
        }

        try
        {
            using var candidate = new ProcessMemory(resolution.Pid);
            // Comparing creation times makes sure the process opened by pid is the one whose start
            // was recorded, and not a later process reusing the pid.
            if (candidate.CreationTimeFileTime() != start.ToFileTimeUtc())
                throw new IOException("Raid process changed.");
            var reader = new GlyphCatalogReader(candidate);
            var quantities = reader.ReadStandardStock(resolution.AnchorSlot, resolution.Digest, accountId);
            return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                new { accountId, stock = quantities });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
        {
            return Error("GLYPH_STOCK_UNAVAILABLE", error.Message);
        }
    }

    /// <summary>
    /// ContentLength64 is set before the body is written, so the response is sent with a fixed
    /// length.
    /// </summary>
    private static void WriteBytes(HttpListenerResponse response, int statusCode, ReadOnlySpan<byte> bytes)
    {
        response.StatusCode = statusCode;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
    }

    /// <summary>
    /// This allocating counterpart of WriteEnvelope produces the same JSON as the served envelope,
    /// returned as a new byte array.
    /// </summary>
    public static byte[] Envelope(
        int engineApiVersion,
        string readerVersion,
        int pid,
        DateTime capturedUtc,
        ClientObservation state,
        ActionGateStatus actionGate)
    {
        var buffer = new ArrayBufferWriter<byte>(16 * 1024);
        WriteEnvelope(buffer, engineApiVersion, readerVersion, pid, capturedUtc, state, actionGate);
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Writes the fields in a fixed order: ok, engine_api_version, reader_version, pid,
    /// captured_utc, action_gate, then state. Disposing the writer flushes it into buffer.
    /// </summary>
    private static void WriteEnvelope(
        IBufferWriter<byte> buffer,
        int engineApiVersion,
        string readerVersion,
        int pid,
        DateTime capturedUtc,
        ClientObservation state,
        ActionGateStatus actionGate)
    {
        using var writer = new Utf8JsonWriter(buffer);
        writer.WriteStartObject();
        writer.WriteBoolean("ok", true);
        writer.WriteNumber("engine_api_version", engineApiVersion);
        writer.WriteString("reader_version", readerVersion);
        writer.WriteNumber("pid", pid);
        writer.WritePropertyName("captured_utc");
        // WriteStringValue on a DateTime writes an ISO 8601 round-trip string.
        writer.WriteStringValue(capturedUtc);
        WriteActionGate(writer, actionGate);
        writer.WritePropertyName("state");
        // state is serialized with default serializer options into the same writer and becomes the
        // value of the state property.
        JsonSerializer.Serialize(writer, state);
        writer.WriteEndObject();
    }

    /// <summary>
    /// status is "reported" or "unavailable", taken from Reported. A null code, message or cause is
    /// written as an explicit null rather than left out, so the object always has the same keys.
    /// </summary>
    private static void WriteActionGate(Utf8JsonWriter writer, ActionGateStatus actionGate)
    {
        writer.WritePropertyName("action_gate");
        writer.WriteStartObject();
        writer.WriteString("status", actionGate.Reported ? "reported" : "unavailable");
        writer.WritePropertyName("code");
        if (actionGate.Code is null) writer.WriteNullValue();
        else writer.WriteStringValue(actionGate.Code);
        writer.WritePropertyName("message");
        if (actionGate.Message is null) writer.WriteNullValue();
        else writer.WriteStringValue(actionGate.Message);
        writer.WritePropertyName("capabilities");
        writer.WriteStartArray();
        foreach (var capability in actionGate.Capabilities)
        {
            writer.WriteStartObject();
            writer.WriteString("capability", capability.Capability);
            writer.WriteBoolean("enabled", capability.Enabled);
            writer.WritePropertyName("cause");
            if (capability.Cause is null) writer.WriteNullValue();
            else
            {
                writer.WriteStartObject();
                writer.WriteString("code", capability.Cause.Code);
                writer.WriteString("message", capability.Cause.Message);
                writer.WriteEndObject();
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WritePropertyName("flaps");
        writer.WriteStartArray();
        foreach (var flap in actionGate.Flaps)
        {
            writer.WriteStartObject();
            writer.WriteString("capability", flap.Capability);
            writer.WriteNumber("transitions", flap.Transitions);
            writer.WriteNumber("window_seconds", flap.WindowSeconds);
            writer.WriteString("code", flap.Code);
            writer.WriteString("message", flap.Message);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    /// <summary>
    /// Every error body has the same shape: ok set to false, plus code and message.
    /// </summary>
    public static byte[] Error(string code, string message)
        => JsonSerializer.SerializeToUtf8Bytes(new { ok = false, code, message });
}
