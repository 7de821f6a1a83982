using System.Diagnostics;
using System.Globalization;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// <c>--terminate-raid &lt;pid&gt; &lt;startedUtc&gt;</c>: ends one game client, pinned by its pid and its
/// process start instant, so a pid the system reused for another process is never touched.
/// </summary>
internal static class TerminateRaidCli
{
    public static int Run(string[] args)
    {
        // The start instant must be a UTC ISO-8601 instant, the form every engine read reports.
        if (args.Length != 3 ||
            !PidGrammar.TryParse(args[1], out int pid) ||
            !DateTime.TryParse(args[2], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime startedUtc) ||
            startedUtc.Kind != DateTimeKind.Utc)
        {
            Console.Error.WriteLine("Usage: --terminate-raid <pid> <startedUtc>");
            return 2;
        }

        if (ProcessGate.CreationFileTime(pid) is null)
        {
            Console.WriteLine($"terminate-raid: PID {pid} is not running; nothing was terminated.");
            return 0;
        }

        // Exit state, start instant and image name must all name the pinned client.
        if (new ClientGate(pid, startedUtc.ToFileTimeUtc()).Observe() != ServeGateState.Live)
        {
            Console.WriteLine($"TERMINATE_PROCESS_MISMATCH: PID {pid} is not the Raid client started {startedUtc:O} " +
                              "(it exited, restarted or runs another image); nothing was terminated.");
            return 1;
        }

        try
        {
            using Process process = Process.GetProcessById(pid);
            process.Kill();
            if (!process.WaitForExit(10_000))
            {
                Console.WriteLine($"TERMINATE_UNCONFIRMED: PID {pid} was signalled but did not exit within 10 s.");
                return 1;
            }
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            Console.WriteLine($"TERMINATE_FAILED: PID {pid} could not be terminated: {error.Message}");
            return 1;
        }

        Console.WriteLine($"terminate-raid: PID {pid} (started {startedUtc:O}) terminated.");
        return 0;
    }
}
