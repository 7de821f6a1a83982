using System.Net.Http;
using System.Text.Json;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// The desktop's resident action carrier for one pid: the read session is warmed once, then each
/// stdin line is one desktop action request run through the same identity gates and in-process
/// invoke as <c>--desktop-action</c>, one at a time.
/// </summary>
internal static class ActionHostCli
{
    /// <summary>How many times the observer's resolution handoff is asked for before self-warming.</summary>
    private const int HandoffPolls = 10;

    public static int Run(int pid, int? observerPort)
    {
        DesktopActionSeams seams = DesktopActionCli.ProductionSeams(pid);
        ClientResolutionState? handoff = observerPort is { } port ? Handoff(pid, port) : null;
        try
        {
            // The handoff seeds the read session only when its anchor validates against this client.
            if (handoff is not null)
                Console.WriteLine(ActionSources.For(pid).Adopt(handoff)
                    ? $"action-host: adopted the observer's resolution (anchor slot {handoff.AnchorSlot}); the warm read only revalidates"
                    : "action-host: the observer's resolution does not validate against the client; self-warming by name");
            ClientObservation warm = seams.FreshRead(pid);
            Console.WriteLine($"action-host: warm read of PID {pid}: status {warm.Status}");
        }
        catch (Exception failure)
        {
            // The host stays up: every request makes its own fresh read and refuses on its own.
            Console.WriteLine($"{DesktopActionCli.Codes.ClientUnavailable}: the warm-up read failed ({ErrorMessages.Truncate(failure.Message)}).");
        }

        Console.WriteLine($"action-host: serving PID {pid}; one JSON request per line");
        string? line;
        while ((line = Console.In.ReadLine()) is not null)
        {
            DesktopActionRequest request;
            try
            {
                request = DesktopActionCli.ParseRequest(line);
                if (request.BotSession is null)
                    throw new ChannelException(DesktopActionCli.Codes.RequestInvalid,
                        "the desktop action request is invalid: the action host requires member 'botSession'.");
                if (request.Pid != pid)
                    throw new ChannelException(DesktopActionCli.Codes.RequestInvalid,
                        $"the desktop action request is invalid: member 'pid' is {request.Pid}, but this host serves PID {pid}.");
            }
            catch (ChannelException refusal)
            {
                Console.Error.WriteLine(refusal.Code + ": " + refusal.Message);
                continue;
            }

            Console.WriteLine($"ACTION_HOST_RESULT {DesktopActionCli.Run(request, seams)}");
        }

        return 0;
    }

    /// <summary>The resident observer's validated resolution for this pid, or null when it stays cold or does not answer.</summary>
    private static ClientResolutionState? Handoff(int pid, int port)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        for (int poll = 1; poll <= HandoffPolls; poll++)
        {
            try
            {
                string body = http.GetStringAsync($"http://127.0.0.1:{port}/api/clients/{pid}/resolution").GetAwaiter().GetResult();
                if (JsonSerializer.Deserialize<ClientResolutionState>(body, JsonSerializerOptions.Web) is { Pid: var owner } state &&
                    owner == pid && state.Digest is { Length: > 0 })
                {
                    // The process start is bound to this side's own read of the process.
                    if (ProcessGate.CreationFileTime(pid) is { } created && DateTime.FromFileTimeUtc(created) == state.ProcessStartedUtc)
                        return state;
                    Console.WriteLine("action-host: the observer's resolution names another process start; self-warming by name");
                    return null;
                }
            }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException or JsonException)
            {
            }

            Thread.Sleep(500);
        }

        Console.WriteLine($"action-host: the observer on port {port} handed over no validated resolution; self-warming by name");
        return null;
    }
}
