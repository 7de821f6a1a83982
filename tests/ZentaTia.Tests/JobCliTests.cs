/*
 * Runs the built program as a child process and checks the exit code and the stream that carries
 * each refusal, for job flags given a process id and account that are refused before any game is
 * touched.
 */
using System.Diagnostics;
using Xunit;
using ZentaTia.Engine.Cli;

namespace ZentaTia.Tests;

/// <summary>Refusals of the job runners that come before any game contact, run through the program.</summary>
public sealed class JobCliTests
{
    private static (int Exit, string Out, string Err) RunProgram(params string[] args)
    {
        // DOTNET_HOST_PATH names the host running the tests; when it is unset, the dotnet found on
        // the path is used.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.ArgumentList.Add(typeof(DesktopActionCli).Assembly.Location);
        foreach (string arg in args) start.ArgumentList.Add(arg);
        // Removing this variable is what makes the Doom Tower live run below refuse with exit 1.
        start.Environment.Remove("IXLERIX_DOOM_TOWER_HISTORY");
        using var process = Process.Start(start)!;
        // Both streams are read asynchronously before waiting, so a full pipe on either one cannot
        // keep the child from exiting.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(60_000), "the program did not exit");
        return (process.ExitCode, output.Result, error.Result);
    }

    [Fact]
    public void DoomTowerBlockRefusesAnUnknownFlagWithUsage()
    {
        // -i is not taken as --inspect, so this is a usage error: exit 2, with the usage on
        // standard output.
        var (exit, output, _) = RunProgram("--doom-tower-block", "4321", "77", "-i");
        Assert.Equal(2, exit);
        Assert.Contains("--doom-tower-block <pid> <accountId> [--inspect]", output);
    }

    [Fact]
    public void DungeonReplayInspectRefusesAZeroAccount()
    {
        var (exit, _, error) = RunProgram("--dungeon-replay-inspect", "4321", "0");
        Assert.Equal(2, exit);
        Assert.StartsWith("Usage: --dungeon-replay-inspect <pid> <accountId>", error);
    }

    [Fact]
    public void DoomTowerLiveRunNeedsTheHistoryRootBeforeAnyGameContact()
    {
        var (exit, _, error) = RunProgram("--doom-tower-silver", "4321", "77");
        Assert.Equal(1, exit);
        Assert.StartsWith("DOOM_TOWER_UNAVAILABLE: The Doom Tower history directory must be supplied", error);
    }
}
