/*
 * Runs a loopback HTTP loop that serves three routes. GET /api/clients lists running processes
 * whose names are in the allow set. POST /api/clients/{pid}/attach opens and echo-tests an engine
 * channel, and POST /api/clients/{pid}/detach disposes it. Open channels live in a pid-keyed
 * dictionary owned by the loop. Every channel is disposed when the loop ends, whether by Ctrl+C, a
 * listener failure or an exception.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// The legacy localhost status host (<c>--serve [port]</c>): lists processes whose names the allow
/// set admits, and attaches or detaches one engine channel per pid. Channel state lives in this
/// process only; requests are handled one at a time.
/// </summary>
internal static class ServeHost
{
    /// <summary>
    /// Every route is this prefix, optionally followed by "/{pid}/attach" or "/{pid}/detach".
    /// </summary>
    private const string Prefix = "/api/clients";

    public static int Run(int port, HashSet<string> allow)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        try { listener.Start(); }
        catch (HttpListenerException error)
        {
            Console.Error.WriteLine($"serve: cannot listen on http://127.0.0.1:{port}/: {error.Message}");
            return 1;
        }

        // Only the single request loop reads or writes this map, so it needs no locking.
        var channels = new Dictionary<int, EngineChannel>();
        // Cancelling the event keeps the process alive. Stopping the listener makes GetContext
        // throw, which returns 0 and runs the finally block that disposes the channels.
        Console.CancelKeyPress += (_, cancel) =>
        {
            cancel.Cancel = true;
            listener.Stop();
        };
        Console.WriteLine($"serve: listening on http://127.0.0.1:{port}/ for process names {string.Join(",", allow)}");
        try
        {
            while (true)
            {
                HttpListenerContext context;
                // Any of these exceptions ends serving with exit 0, which is how a Ctrl+C stop
                // ends the loop.
                try { context = listener.GetContext(); }
                catch (Exception error) when (error is HttpListenerException or ObjectDisposedException or InvalidOperationException)
                {
                    return 0;
                }

                // The listener answers some requests itself (411 for a POST without a length) and
                // still hands them on; such a request neither attaches nor detaches.
                if (context.Response.StatusCode != 200)
                    continue;
                (int status, object body) = Handle(context.Request.HttpMethod, context.Request.Url?.AbsolutePath ?? "", allow, channels);
                // The Web options use camel case, so a Client serializes as pid, name and
                // attached.
                byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body, JsonSerializerOptions.Web);
                // A response the listener already answered itself (or a client that left) is dropped;
                // the host keeps serving.
                try
                {
                    // The status code and headers are set before the body is written.
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes);
                    context.Response.Close();
                }
                catch (Exception error) when (error is ObjectDisposedException or HttpListenerException or IOException)
                {
                }
            }
        }
        finally
        {
            // Channels still attached at shutdown are disposed before the listener is closed.
            foreach (EngineChannel channel in channels.Values)
                channel.Dispose();
            listener.Close();
        }
    }

    /// <summary>
    /// Checks run in this order: endpoint shape, then method, then pid. So GET
    /// /api/clients/x/attach returns 405 rather than 400. A trailing slash after attach yields
    /// three parts and therefore 404.
    /// </summary>
    private static (int Status, object Body) Handle(string method, string path, HashSet<string> allow, Dictionary<int, EngineChannel> channels)
    {
        if (path.TrimEnd('/') == Prefix)
        {
            if (method != "GET")
                return Refused(405, "METHOD_NOT_ALLOWED", $"{ErrorMessages.Truncate(method)} {ErrorMessages.Truncate(path)} is not supported; use GET.");
            return (200, new { ok = true, clients = Clients(allow, channels) });
        }

        // For "/api/clients/123/attach" the slice after the prefix and slash is "123/attach",
        // which splits into ["123", "attach"].
        string[] parts = path.StartsWith(Prefix + "/", StringComparison.Ordinal) ? path[(Prefix.Length + 1)..].Split('/') : [];
        if (parts.Length != 2 || parts[1] is not ("attach" or "detach"))
            return Refused(404, "NO_SUCH_ENDPOINT", $"{ErrorMessages.Truncate(method)} {ErrorMessages.Truncate(path)} is not an endpoint of this host.");
        if (method != "POST")
            return Refused(405, "METHOD_NOT_ALLOWED", $"{ErrorMessages.Truncate(method)} {ErrorMessages.Truncate(path)} is not supported; use POST.");
        if (!PidGrammar.TryParse(parts[0], out int pid))
            return Refused(400, "BAD_PID", ServeMessages.BadPid(parts[0]));

        if (parts[1] == "detach")
        {
            // Detach only touches channels this host opened, and a second detach returns 409.
            if (!channels.Remove(pid, out EngineChannel? attached))
                return Refused(409, "NOT_ATTACHED", $"PID {pid} has no channel attached by this host.");
            attached.Dispose();
            return (200, new { ok = true, id = pid });
        }

        // A duplicate attach is refused before processes are listed, so an existing channel is
        // never replaced.
        if (channels.ContainsKey(pid))
            return Refused(409, "CHANNEL_IN_USE", $"PID {pid} already has a channel attached by this host.");
        // Only a process the allow set names may be attached.
        if (!Clients(allow, channels).Any(client => client.Pid == pid))
            return Refused(404, "CLIENT_NOT_LISTED", $"PID {pid} is not a running process whose name is admitted by --process-names.");
        // The channel is declared outside try so the catch can dispose one that opened but failed
        // its echo.
        EngineChannel? channel = null;
        try
        {
            channel = EngineChannel.Open(pid);
            var clock = Stopwatch.StartNew();
            // The echo round trip is timed in milliseconds. The channel is stored only after the
            // echo succeeds, so a failed attach leaves no entry behind.
            channel.Echo("zentatia-engine 0.1.0");
            long latency = clock.ElapsedMilliseconds;
            channels[pid] = channel;
            Console.WriteLine($"serve: attached PID {pid} (helper impl '{channel.HelperImpl}', echo {latency} ms)");
            return (200, new { ok = true, id = pid, echoLatencyMs = latency });
        }
        catch (ChannelException refusal)
        {
            // channel is null here when Open itself threw.
            channel?.Dispose();
            // The channel's own refusal code and message are passed through, with status 409.
            return Refused(409, refusal.Code, refusal.Message);
        }
    }

    /// <summary>
    /// Every running process is enumerated and disposed after inspection. Names are matched with
    /// the allow set's own comparer, and the list is returned sorted by pid.
    /// </summary>
    private static Client[] Clients(HashSet<string> allow, Dictionary<int, EngineChannel> channels)
    {
        var clients = new List<Client>();
        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
                if (allow.Contains(process.ProcessName))
                    clients.Add(new Client(process.Id, process.ProcessName, channels.ContainsKey(process.Id)));
            }
        }

        return clients.OrderBy(client => client.Pid).ToArray();
    }

    private sealed record Client(int Pid, string Name, bool Attached);

    /// <summary>
    /// Every refusal has the same body shape: ok false, a code and a message.
    /// </summary>
    private static (int, object) Refused(int status, string code, string message)
        => (status, new { ok = false, code, message });
}
