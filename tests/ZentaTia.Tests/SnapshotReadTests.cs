/*
 * Runs the built command-line program as a child process against a StandIn game process, reads the
 * port it prints on its first output line, and sends it real loopback HTTP requests, checking
 * status codes and JSON error codes. The second class lays out the StandIn's memory inside the
 * test process and calls the readers directly. Its tests change that shared layout and restore it,
 * so later tests see the original values. Hosts are disposed through using, which kills any host
 * still running.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;
using ZentaTia.Engine;
using ZentaTia.GameRead;
using ZentaTia.Stubs.GameClient;

namespace ZentaTia.Tests;

/// <summary>
/// The snapshot hosts (--serve, --serve --pid, --observe) and --terminate-raid, run as the program
/// against the stand-in, with HTTP through real loopback requests.
/// </summary>
public sealed class SnapshotReadTests
{
    /// <summary>
    /// JSON game state given to StandIn.Start and, in the rule tests, deserialized into GameState.
    /// The assertions below check its account id, objective required count and opponent name, so
    /// changing a value here means changing those assertions.
    /// </summary>
    internal const string State = """
        {
          "account": { "id": 4815162342, "name": "StandIn", "level": 60, "resources": { "1": 130, "2": 2500000, "4": 1200 } },
          "openViews": [ { "key": 1000, "context": "VillageContext" } ],
          "quests": [ { "id": 11, "prototypeId": 501, "stateId": 1, "opened": "2026-12-01T00:00:00Z", "categoryId": 3,
            "prize": { "4": 10 }, "objectives": [ { "stateId": 1, "required": 5, "collected": 2 } ] } ],
          "classicArena": { "screen": "list", "opponents": [ { "id": 9001, "name": "Rival", "teamPower": 1200, "points": 2100,
            "heroTypeIds": [ 310, 420 ] } ] },
          "roster": [ { "id": 1, "typeId": 310, "grade": 6, "level": 60 } ]
        }
        """;

    /// <summary>
    /// One client is shared by every request. Send uses its synchronous Send, so the tests need no
    /// async code.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>The program as a background host on the stand-in's channel folder; its first line is read.</summary>
    private sealed class Host : IDisposable
    {
        public Process Process { get; }
        public string FirstLine { get; }

        /// <summary>
        /// Starts the built CLI next to the test assembly, with the StandIn folder as both working
        /// directory and the channel-directory variable. It then blocks until the first output line
        /// arrives; tests parse the port from that line, and end of output gives an empty string.
        /// </summary>
        public Host(StandIn standIn, params string[] args)
        {
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ZentaTia.Engine.Cli"))
            {
                RedirectStandardOutput = true,
                WorkingDirectory = standIn.Folder,
            };
            // ArgumentList passes each argument as its own element, so a padded value such as "
            // raid.EXE " reaches the program with its spaces and case unchanged.
            foreach (var arg in args) start.ArgumentList.Add(arg);
            start.Environment[ChannelObjects.DirectoryVariable] = standIn.Folder;
            Process = Process.Start(start)!;
            FirstLine = Process.StandardOutput.ReadLine() ?? "";
        }

        /// <summary>
        /// Waits at most ten seconds and fails the test if the host is still running, so a host
        /// that never stops cannot hang the run.
        /// </summary>
        public int Exit()
        {
            Assert.True(Process.WaitForExit(10_000), "the host did not exit");
            return Process.ExitCode;
        }

        /// <summary>
        /// Kills a host the test left running, for example after a failed assertion, so no listener
        /// outlives its test.
        /// </summary>
        public void Dispose()
        {
            if (!Process.HasExited) Process.Kill();
            Process.Dispose();
        }
    }

    /// <summary>
    /// A POST gets an empty body so the request carries a content length; the raw-socket test shows
    /// a POST without one is refused. Every response is parsed as JSON, and Clone keeps the root
    /// usable after the document and response are disposed.
    /// </summary>
    private static (int Status, JsonElement Body) Send(HttpMethod method, string url)
    {
        using var response = Http.Send(new HttpRequestMessage(method, url) { Content = method == HttpMethod.Post ? new StringContent("") : null });
        return ((int)response.StatusCode, JsonDocument.Parse(response.Content.ReadAsStream()).RootElement.Clone());
    }

    [Fact]
    public void ServeListsAttachesAndDetachesTheStandIn()
    {
        using var standIn = StandIn.Start(State);
        int port = StandIn.FreePort();
        // The process name is given padded and in a different case, yet the listing must still
        // report the StandIn by its real process name.
        using var host = new Host(standIn, "--serve", port.ToString(), "--process-names", " raid.EXE ");
        Assert.StartsWith($"serve: listening on http://127.0.0.1:{port}/", host.FirstLine);
        string clients = $"http://127.0.0.1:{port}/api/clients";
        var (_, listed) = Send(HttpMethod.Get, clients);
        Assert.Contains(listed.GetProperty("clients").EnumerateArray(),
            client => client.GetProperty("pid").GetInt32() == standIn.Pid && client.GetProperty("name").GetString() == "Raid.exe");
        var (status, attached) = Send(HttpMethod.Post, $"{clients}/{standIn.Pid}/attach");
        Assert.Equal(200, status);
        Assert.Equal(standIn.Pid, attached.GetProperty("id").GetInt32());
        Assert.True(attached.GetProperty("echoLatencyMs").GetInt64() >= 0);
        Assert.Equal(200, Send(HttpMethod.Post, $"{clients}/{standIn.Pid}/detach").Status);
        // The test runner's own pid is not in the listing, so attaching to it must answer 404 with
        // CLIENT_NOT_LISTED.
        var (refused, body) = Send(HttpMethod.Post, $"{clients}/{Environment.ProcessId}/attach");
        Assert.Equal((404, "CLIENT_NOT_LISTED"), (refused, body.GetProperty("code").GetString()));
    }

    [Fact]
    public void ServeDoesNotAttachOnAPostTheListenerRefused()
    {
        using var standIn = StandIn.Start(State);
        int port = StandIn.FreePort();
        using var host = new Host(standIn, "--serve", port.ToString(), "--process-names", "Raid.exe");
        // Raw TCP lets the request go out with no Content-Length, which HttpClient would add. The
        // listener answers 411 Length Required, and the listing must still show the client
        // unattached, so the refused request never attached.
        using (var client = new System.Net.Sockets.TcpClient("127.0.0.1", port))
        {
            client.GetStream().Write(System.Text.Encoding.ASCII.GetBytes($"POST /api/clients/{standIn.Pid}/attach HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"));
            Assert.StartsWith("HTTP/1.1 411", new StreamReader(client.GetStream()).ReadLine());
        }
        var (_, listed) = Send(HttpMethod.Get, $"http://127.0.0.1:{port}/api/clients");
        Assert.False(listed.GetProperty("clients").EnumerateArray().Single(client => client.GetProperty("pid").GetInt32() == standIn.Pid).GetProperty("attached").GetBoolean());
    }

    [Fact]
    public void ServePidServesEachRouteAndExitsWhenTheStandInStops()
    {
        // The StandIn is not in a using block because the test stops it partway, then expects
        // CLIENT_GONE and exit code 0 from the host.
        var standIn = StandIn.Start(State);
        using var host = new Host(standIn, "--serve", "--pid", standIn.Pid.ToString());
        // The first line has the form "HOST_READY 5123"; slicing past the prefix leaves "5123" as
        // the port.
        string api = $"http://127.0.0.1:{host.FirstLine["HOST_READY ".Length..]}/api/clients/{standIn.Pid}";
        var (status, read) = Send(HttpMethod.Get, $"{api}/state");
        Assert.Equal(200, status);
        Assert.Equal("reported", read.GetProperty("action_gate").GetProperty("status").GetString());
        var state = read.GetProperty("state");
        Assert.Equal("candidate-state-validated", state.GetProperty("Status").GetString());
        Assert.Equal(4815162342, state.GetProperty("Account").GetProperty("AccountId").GetInt64());
        Assert.Equal(5, state.GetProperty("Quests").GetProperty("Quests")[0].GetProperty("Objectives")[0].GetProperty("CountRequired").GetInt64());
        Assert.Equal("Rival", state.GetProperty("Arena").GetProperty("Classic").GetProperty("Opponents")[0].GetProperty("Name").GetString());
        // The resolution digest must equal the state's GameAssemblySha256, so both routes describe
        // the same module.
        Assert.Equal(state.GetProperty("GameAssemblySha256").GetString(), Send(HttpMethod.Get, $"{api}/resolution").Body.GetProperty("digest").GetString());
        // The owned roster is admitted for the Raid 1.200 build only.
        Assert.Equal("ROSTER_LAYOUT_UNAVAILABLE", Send(HttpMethod.Get, $"{api}/roster").Body.GetProperty("state").GetProperty("RosterError").GetString()![..25]);
        Assert.Equal(405, Send(HttpMethod.Post, $"{api}/state").Status);
        // Replacing the pid with 1 addresses a process this host was not started for, which must
        // be refused with WRONG_PROCESS.
        Assert.Equal("WRONG_PROCESS", Send(HttpMethod.Get, api.Replace($"/{standIn.Pid}", "/1") + "/state").Body.GetProperty("code").GetString());
        standIn.Dispose();
        Assert.Equal("CLIENT_GONE", Send(HttpMethod.Get, $"{api}/state").Body.GetProperty("code").GetString());
        Assert.Equal(0, host.Exit());
    }

    [Fact]
    public void ServePidReleasesTheHelperSessionOnCtrlC()
    {
        using var standIn = StandIn.Start(State);
        using var host = new Host(standIn, "--serve", "--pid", standIn.Pid.ToString());
        string api = $"http://127.0.0.1:{host.FirstLine["HOST_READY ".Length..]}/api/clients/{standIn.Pid}";
        Assert.Equal("reported", Send(HttpMethod.Get, $"{api}/state").Body.GetProperty("action_gate").GetProperty("status").GetString());
        // Signal 2 is the interrupt a Ctrl+C sends. The host must exit 0, and a fresh --attach
        // must then get hello ok, which holds only if the host released its helper session.
        Assert.Equal(0, StandIn.Kill(host.Process.Id, 2));
        Assert.Equal(0, host.Exit());
        Assert.Contains("attach: hello ok", standIn.Run(null, "--attach", standIn.Pid.ToString()).Out);
    }

    [Fact]
    public void ObserveReadsWithoutTheChannelAndAnswersItsOwnRoutes()
    {
        using var standIn = StandIn.Start(State);
        using var host = new Host(standIn, "--observe", standIn.Pid.ToString());
        string api = $"http://127.0.0.1:{host.FirstLine["HOST_READY ".Length..]}/api/clients/{standIn.Pid}";
        // Reads the "code" property from any route's JSON error body.
        string Code(string route) => Send(HttpMethod.Get, $"{api}/{route}").Body.GetProperty("code").GetString()!;
        // This comes before the first state read, while the profile observer has not warmed up
        // yet.
        Assert.Equal("PROFILE_OBSERVER_NOT_WARM", Code("profile?account=4815162342"));
        var read = Send(HttpMethod.Get, $"{api}/state").Body;
        // --observe runs without the channel, so the action gate reports unavailable while the
        // memory read still validates.
        Assert.Equal("ACTION_GATE_UNAVAILABLE", read.GetProperty("action_gate").GetProperty("code").GetString());
        Assert.Equal("candidate-state-validated", read.GetProperty("state").GetProperty("Status").GetString());
        // Each malformed query gets its own code: an extra parameter, an empty id in a list, a
        // foreign account, and a leading plus sign.
        Assert.Equal("PROFILE_REQUEST_INVALID", Code("profile?account=1&x=2"));
        Assert.Equal("HERO_PORTRAITS_ID_INVALID", Code("hero-portraits?ids=1,,2"));
        Assert.Equal("CURSED_CITY_STATUS_BAD_ACCOUNT", Code("cursed-city?accountId=42&quests=0"));
        Assert.Equal("GLYPH_STOCK_BAD_ACCOUNT", Code("glyph-stock?accountId=+5"));
        // Readers of the one build the stand-in cannot be refuse by their own codes.
        Assert.Equal("CURSED_CITY_STATUS_UNAVAILABLE", Code("cursed-city?accountId=4815162342"));
        Assert.Equal("GLYPH_STOCK_NOT_WARM", Code("glyph-stock?accountId=4815162342"));
    }

    [Fact]
    public void TerminateRaidEndsTheStandInOnlyForItsStartTime()
    {
        using var standIn = StandIn.Start(State);
        // The creation file time is converted to UTC. A time one second early must fail with exit
        // 1, and only the exact start time in round-trip "O" format ends the process. After that
        // CreationFileTime returns null.
        var started = DateTime.FromFileTimeUtc(ProcessGate.CreationFileTime(standIn.Pid)!.Value);
        var (refused, refusal, _) = standIn.Run(null, "--terminate-raid", standIn.Pid.ToString(), started.AddSeconds(-1).ToString("O"));
        Assert.Equal(1, refused);
        Assert.StartsWith("TERMINATE_PROCESS_MISMATCH: ", refusal);
        var (exit, output, _) = standIn.Run(null, "--terminate-raid", standIn.Pid.ToString(), started.ToString("O"));
        Assert.Equal(0, exit);
        Assert.Contains("terminated.", output);
        Assert.Null(ProcessGate.CreationFileTime(standIn.Pid));
    }

    [Fact]
    public void AChangedStartTimeIsAnotherSession()
    {
        using var standIn = StandIn.Start(State);
        // File times count 100 ns ticks, so adding 10_000_000 shifts the start by one second. A
        // gate holding that time sees Gone even though the pid is live.
        long created = ProcessGate.CreationFileTime(standIn.Pid)!.Value;
        var started = DateTime.FromFileTimeUtc(created);
        Assert.Equal(ServeGateState.Live, new ClientGate(standIn.Pid, created).Observe());
        Assert.Equal(ServeGateState.Gone, new ClientGate(standIn.Pid, created + 10_000_000).Observe());
        var source = new ClientSnapshotSource(standIn.Pid);
        // The source reports the StandIn's real start time, and Resolution answers only for that
        // exact time.
        Assert.Equal(started, source.Serve().Snapshot!.State.StartedUtc);
        Assert.NotNull(source.Resolution(started));
        Assert.Null(source.Resolution(started.AddSeconds(1)));
    }

    [Fact]
    public void ASavedStateReadsInNavPreview()
    {
        using var standIn = StandIn.Start(State);
        using var host = new Host(standIn, "--serve", "--pid", standIn.Pid.ToString());
        string path = Path.Combine(standIn.Folder, "state.saved.json");
        // The whole JSON body of the state route is saved, and --nav-preview must accept it and
        // report the same pid.
        File.WriteAllText(path, Send(HttpMethod.Get, $"http://127.0.0.1:{host.FirstLine["HOST_READY ".Length..]}/api/clients/{standIn.Pid}/state").Body.GetRawText());
        var (exit, output, error) = standIn.Run(null, "--nav-preview", path);
        Assert.True(exit == 0, error);
        Assert.Equal(standIn.Pid, JsonDocument.Parse(output).RootElement.GetProperty("snapshot").GetProperty("pid").GetInt32());
    }
}

/// <summary>
/// The read rules, on the stand-in's memory laid out in this test process (one GameAssembly.dll
/// mapping for the class; its tests run one at a time and restore what they change).
/// </summary>
public sealed class SnapshotReadRuleTests
{
    /// <summary>
    /// Deserialized from the same JSON with web options. Laid builds the memory layout once, on
    /// first use, and every test in the class shares it.
    /// </summary>
    private static readonly GameState Game = JsonSerializer.Deserialize<GameState>(SnapshotReadTests.State, JsonSerializerOptions.Web)!;
    private static readonly Lazy<StandInMemory> Laid = new(() => new StandInMemory(Game));

    /// <summary>
    /// Address of the AppModel pointer slot inside the laid module image.
    /// </summary>
    private static long Slot => Laid.Value.Module.Base + ModuleImage.AppModelSlot;

    [Fact]
    public void AReadFollowsTheStateAndAMovedAccountIdFailsTheCrossCheck()
    {
        var memory = Laid.Value;
        using var process = new ProcessMemory(Environment.ProcessId);
        Assert.Equal(60, new AccountReader(process).Read(Slot).Level);
        // Refresh rewrites the layout from Game, so the next read reports level 61.
        Game.Account.Level = 61;
        memory.Refresh();
        Assert.Equal(61, new AccountReader(process).Read(Slot).Level);
        // Overwrites only the account id at User+0x10, so the two copies of the id disagree and
        // the read throws.
        memory.Layout.Write(memory.User + 0x10, 4815162343L);
        Assert.Equal("Account ID cross-check failed.", Assert.Throws<IOException>(() => new AccountReader(process).Read(Slot)).Message);
        // Refresh restores both the level and the overwritten id, as the final assertion confirms.
        Game.Account.Level = 60;
        memory.Refresh();
        Assert.Equal(4815162342, new AccountReader(process).Read(Slot).AccountId);
    }

    [Fact]
    public void TwoAppModelRootsRefuse()
    {
        var memory = Laid.Value;
        // Copies the AppModel pointer into a second module slot so two roots lead to it. The
        // finally block zeroes that slot again, so other tests find one root.
        var appModel = System.Runtime.InteropServices.Marshal.ReadIntPtr(memory.Module.Base + (nint)ModuleImage.AppModelSlot);
        memory.Module.SetSlot(ModuleImage.Raid1200ArtifactStorageResolverSlot, appModel);
        try
        {
            var state = new ClientSnapshotSource(Environment.ProcessId).Serve().Snapshot!.State;
            Assert.Equal(("layout-unavailable", 2), (state.Status, state.ValidRoots));
            Assert.StartsWith("Expected one AppModel root, found 2 of ", state.Detail);
        }
        finally { memory.Module.SetSlot(ModuleImage.Raid1200ArtifactStorageResolverSlot, 0); }
    }

    /// <summary>Each address reads as laid the first time and one bit off after, as a client that moved on.</summary>
    private sealed class MovingMemory(IReadMemory inner) : IReadMemory
    {
        /// <summary>
        /// Addresses already read once. A repeat read flips the low bit of the first byte, so 0x2A
        /// read again returns 0x2B.
        /// </summary>
        private readonly HashSet<long> seen = [];
        public byte[] Read(long address, int count)
        {
            var data = inner.Read(address, count);
            if (!seen.Add(address)) data[0] ^= 1;
            return data;
        }
    }

    [Fact]
    public void ADriftedViewSampleIsNotReportedAsAnAbsentFinishDialog()
    {
        // Forces the layout to be built before the reader runs. Because every repeated sample
        // differs, the reader must report a changed sample rather than an absent dialog.
        _ = Laid.Value;
        using var process = new ProcessMemory(Environment.ProcessId);
        var reader = new GrimForestResultDialogReader(new MovingMemory(process), new ClassLocator(process));
        Assert.Equal(SampleGuard.ChangedMessage,
            Assert.Throws<IOException>(() => reader.Read(ResourceCatalog.BuildSha256)).Message);
    }
}
