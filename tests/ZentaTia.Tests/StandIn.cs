using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Xunit;
using ZentaTia.Engine;
using ZentaTia.Engine.Cli;

namespace ZentaTia.Tests;

/// <summary>
/// A running stand-in game client (stubs/GameClient, built beside the tests as Raid.exe) on its own
/// copy of a state file, in its own temp folder that also holds its channel objects. <see cref="Run"/>
/// runs the program (ZentaTia.Engine.Cli, built beside the tests) against it. Disposing stops it
/// with SIGTERM, so it removes its channel objects, and deletes the folder.
/// </summary>
public sealed class StandIn : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    private readonly Process _process;

    public int Pid { get; }

    /// <summary>The temp folder: state.json, the channel objects, and the program's working folder.</summary>
    public string Folder { get; }

    /// <summary>Environment settings <see cref="Run"/> gives the program (null removes one).</summary>
    public Dictionary<string, string?> ProgramEnvironment { get; } = [];

    private StandIn(string folder, Process process, int pid)
    {
        Folder = folder;
        _process = process;
        Pid = pid;
    }

    /// <summary>Starts the stand-in on <paramref name="stateJson"/> and waits for its ready line.</summary>
    public static StandIn Start(string stateJson)
    {
        var folder = Directory.CreateTempSubdirectory("zentatia-stand-in-").FullName;
        File.WriteAllText(Path.Combine(folder, "state.json"), stateJson);
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Raid.exe"))
        {
            RedirectStandardOutput = true,
            WorkingDirectory = folder,
        };
        start.ArgumentList.Add(Path.Combine(folder, "state.json"));
        start.Environment[ChannelObjects.DirectoryVariable] = folder;
        var process = Process.Start(start)!;
        var ready = process.StandardOutput.ReadLineAsync();
        if (!ready.Wait(Timeout) || ready.Result is not { } line || !line.StartsWith("STUB_READY ", StringComparison.Ordinal))
        {
            process.Kill();
            throw new InvalidOperationException($"the stand-in did not get ready (exit {(process.HasExited ? process.ExitCode : "none")})");
        }
        return new(folder, process, int.Parse(line["STUB_READY ".Length..]));
    }

    /// <summary>Runs the program with <paramref name="args"/> and, when given, <paramref name="input"/>
    /// on its stdin; returns its exit code and what it printed.</summary>
    public (int Exit, string Out, string Err) Run(string? input, params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory,
            OperatingSystem.IsWindows() ? "ZentaTia.Engine.Cli.exe" : "ZentaTia.Engine.Cli"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Folder,
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment[ChannelObjects.DirectoryVariable] = Folder;
        foreach (var (name, value) in ProgramEnvironment) start.Environment[name] = value;
        using var program = Process.Start(start)!;
        var output = program.StandardOutput.ReadToEndAsync();
        var error = program.StandardError.ReadToEndAsync();
        program.StandardInput.Write(input ?? "");
        program.StandardInput.Close();
        if (!program.WaitForExit(Timeout))
        {
            program.Kill();
            Assert.Fail($"the program did not exit: {string.Join(' ', args)}");
        }
        return (program.ExitCode, output.Result, error.Result);
    }

    /// <summary>Runs one --desktop-action request for this process and its start time: the account,
    /// the action and <paramref name="members"/> (each with its leading comma).</summary>
    public (int Exit, string Out, string Err) Desktop(string account, string action, string members = "", int version = 1)
    {
        var started = DateTime.FromFileTimeUtc(ProcessGate.CreationFileTime(Pid)!.Value).ToString("O");
        return Run($$"""
            {"version":{{version}},"pid":{{Pid}},"startedUtc":"{{started}}","accountId":{{account}},"action":"{{action}}"{{members}}}
            """, "--desktop-action");
    }

    /// <summary>Runs the program with <paramref name="args"/> and no game client, with
    /// <paramref name="input"/> on its stdin; returns its exit code and what it printed.</summary>
    public static (int Exit, string Out, string Err) RunProgram(string? input, params string[] args)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.ArgumentList.Add(typeof(DesktopActionCli).Assembly.Location);
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input ?? "");
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(60_000), "the program did not exit");
        return (process.ExitCode, output.Result, error.Result);
    }

    /// <summary>A loopback port no listener holds now.</summary>
    public static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            if (OperatingSystem.IsWindows() || Kill(_process.Id, 15) != 0 || !_process.WaitForExit(Timeout))
                _process.Kill();
            _process.WaitForExit();
        }
        _process.Dispose();
        Directory.Delete(Folder, true);
    }

    [DllImport("libc", EntryPoint = "kill")]
    internal static extern int Kill(int pid, int signal);
}
