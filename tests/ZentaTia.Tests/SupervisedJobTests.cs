/*
 * Runs the command-line program end to end against a live StandIn process built from the State
 * JSON, and checks exit codes and printed lines for the supervised run, the wait loop, the quest
 * claim and its preflight, desktop-action requests and the action host. The helpers prepare the
 * inputs. Write drops plan and hold files into the StandIn folder in one step, and Request builds
 * a desktop-action request bound to the StandIn's pid and start time. Start launches the program
 * with every stream redirected, and Finish feeds stdin and gathers both outputs. Copy puts a
 * private copy of the program beside a chosen action-profile file so admission can be exercised.
 * The last two tests call the request parser and the claim-entry lookup directly.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;
using ZentaTia.Engine;
using ZentaTia.Engine.Cli;
using ZentaTia.GameRead;

namespace ZentaTia.Tests;

/// <summary>
/// The supervised run (--supervise, --wait), the quest claim (--quest-claim, --quest-preflight, the
/// desktop's quest-claim kind), --desktop-action's gates and --action-host, run as the program
/// against the stand-in; and the rules they rest on: the request grammar's couplings and the
/// claim entry's admission.
/// </summary>
public sealed class SupervisedJobTests
{
    /// <summary>
    /// Equals account.id in State, so a Request built with the default passes the account check;
    /// any other value, such as 42, draws ACTION_ACCOUNT_MISMATCH.
    /// </summary>
    private const long Account = 4815162342;

    /// <summary>The home screen under a daily offer; the routing, offer and claim capabilities
    /// enabled; quest 501 a completed daily row with an unclaimed energy prize.</summary>
    private const string State = """
        {
          "account": { "id": 4815162342, "name": "StandIn", "level": 60, "resources": { "1": 130, "2": 2500000, "4": 1200 } },
          "screen": { "screen": "home", "popup": "daily-offer" },
          "home": { "screen": "home" },
          "actions": [
            { "capability": "battle-tree-routing", "enabled": true, "elements": [] },
            { "capability": "shortcut-menu-routing", "enabled": true, "elements": [
              { "class": "HiddenMenuContext", "name": "OnOpen", "lands": { "screen": "shortcut-menu" } },
              { "class": "HiddenMenuItemContext", "name": "OnClassicArena", "lands": { "screen": "classic-arena" } } ] },
            { "capability": "offer-popup-handling", "enabled": true, "elements": [
              { "class": "DailyOfferContext", "name": "OnDismiss", "namespace": "Client.ViewModel.Contextes.Bank.Tabs.Daily", "lands": { "screen": "home" } } ] },
            { "capability": "quest_claim", "enabled": true, "elements": [] }
          ],
          "quests": [
            { "id": 501, "prototypeId": 7001, "stateId": 30, "opened": "2026-01-02T00:00:00Z", "completed": "2026-01-02T05:00:00Z",
              "categoryId": 3, "periodicGroupId": 1, "prize": { "1": 10 } }
          ]
        }
        """;

    /// <summary>
    /// A bare "routes" member rather than a whole object, so it is spliced inside a plan's braces;
    /// every element it names is also an enabled element of State, which is what lets each step
    /// land on its expected screen.
    /// </summary>
    private const string Routes = """
        "routes": {
          "home": { "capability": "battle-tree-routing", "expectedScreen": "home", "element": { "class": "AppViewModel", "name": "OnHome" } },
          "destinations": [ { "name": "classic-arena", "shortcut": [
            { "capability": "shortcut-menu-routing", "expectedScreen": "shortcut-menu", "element": { "class": "HiddenMenuContext", "name": "OnOpen" } },
            { "capability": "shortcut-menu-routing", "expectedScreen": "classic-arena", "element": { "class": "HiddenMenuItemContext", "name": "OnClassicArena" } } ] } ]
        }
        """;

    /// <summary>Writes a file into the stand-in's folder whole (by rename, so a polling reader never sees it half written).</summary>
    private static string Write(StandIn standIn, string name, string text)
    {
        string path = Path.Combine(standIn.Folder, name);
        // Writing to a side file and then moving it over the target with overwrite on lets the
        // same name, such as wait.json, be replaced while the program is running.
        File.WriteAllText(path + ".tmp", text);
        File.Move(path + ".tmp", path, true);
        return path;
    }

    /// <summary>
    /// The $$ raw string keeps single braces literal; startedUtc defaults to the StandIn process's
    /// creation time in round-trip "O" form, so the session check passes unless a different start
    /// is given, and members are appended last with no trailing comma.
    /// </summary>
    private static string Request(StandIn standIn, string members, long account = Account, DateTime? started = null) =>
        $$"""{"version":1,"pid":{{standIn.Pid}},"startedUtc":"{{started ?? DateTime.FromFileTimeUtc(ProcessGate.CreationFileTime(standIn.Pid)!.Value):O}}","accountId":{{account}},{{members}}}""";

    /// <summary>
    /// Carries only two of the three reward members; each caller appends allowRefillReward, since
    /// the grammar refuses a quest-claim missing any of them.
    /// </summary>
    private const string Claim = "\"action\":\"quest-claim\",\"questId\":501,\"allowEnergyReward\":true";

    /// <summary>Starts the program with its stdout kept open for reading as it runs.</summary>
    private static Process Start(StandIn standIn, string program, params string[] args)
    {
        // Uses the host named by DOTNET_HOST_PATH when the test runner sets it, otherwise "dotnet"
        // from the path, so the program runs on the same runtime as the tests.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = standIn.Folder,
        };
        start.ArgumentList.Add(program);
        foreach (string arg in args) start.ArgumentList.Add(arg);
        // Set before the StandIn's own variables, so an entry in ProgramEnvironment such as the
        // claim-hold file path is added on top and could override this one.
        start.Environment[ChannelObjects.DirectoryVariable] = standIn.Folder;
        foreach (var (name, value) in standIn.ProgramEnvironment) start.Environment[name] = value;
        return Process.Start(start)!;
    }

    private static (int Exit, string Out, string Err) Finish(Process program, string? input = null)
    {
        // Both reads start before stdin is written and before the wait, so a program that fills
        // its output pipe cannot block while the test waits on it; callers may already have
        // consumed some lines with ReadLine, and this collects only the rest.
        var output = program.StandardOutput.ReadToEndAsync();
        var error = program.StandardError.ReadToEndAsync();
        program.StandardInput.Write(input ?? "");
        // Closing stdin ends the input, which --desktop-action reads its request from; an absent
        // input is sent as an empty string and then closed.
        program.StandardInput.Close();
        // After 30 seconds the test fails instead of hanging; the process is not killed.
        Assert.True(program.WaitForExit(30_000), "the program did not exit");
        return (program.ExitCode, output.Result, error.Result);
    }

    /// <summary>A copy of the program in the stand-in's folder, beside which lies no action profile
    /// or the one given (its arena manifest comes from the working folder).</summary>
    private static string Copy(StandIn standIn, string? profile)
    {
        // The folder is "program" plus the profile's first eight characters, so the no-profile
        // copy and each profiled copy get separate folders within one StandIn; a profile shorter
        // than eight characters would throw here.
        string folder = Directory.CreateDirectory(Path.Combine(standIn.Folder, "program" + (profile?[..8] ?? ""), "layouts")).Parent!.FullName;
        foreach (string file in new[] { "ZentaTia.Engine.Cli.dll", "ZentaTia.Engine.Cli.deps.json", "ZentaTia.Engine.Cli.runtimeconfig.json",
                     "ZentaTia.Engine.dll", "ZentaTia.GameRead.dll", "AssetsTools.NET.dll", "StbImageWriteSharp.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(folder, file));
        // With no profile no file is written, which the program reports as
        // ACTION_PROFILE_UNREADABLE or as no admitted claim entry.
        if (profile != null) File.WriteAllText(Path.Combine(folder, "layouts", "raid-action-profile.sha256"), profile);
        string layouts = Directory.CreateDirectory(Path.Combine(standIn.Folder, "layouts")).FullName;
        // Overwrite is on because a single test can call Copy more than once against the same
        // StandIn folder.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "layouts", "arena-manifest.json"), Path.Combine(layouts, "arena-manifest.json"), true);
        return Path.Combine(folder, "ZentaTia.Engine.Cli.dll");
    }

    [Fact]
    public void SuperviseRunsTheApprovedActionsInRegisterOrder()
    {
        using var standIn = StandIn.Start(State);
        string plan = Write(standIn, "plan.json", $$"""
            {"run":"fam14","approved":["dismiss daily-offer","navigate shortcut-menu classic-arena","travel-home"],{{Routes}}}
            """);
        // The printed summary counts every declared action: 3 done plus 9 refused means 12
        // declared, and anything unapproved, such as resolve battle-review, is listed as refused.
        var (exit, output, error) = standIn.Run(null, "--supervise", standIn.Pid.ToString(), plan);
        Assert.True(exit == 0, output + error);
        Assert.Contains("action 'resolve battle-review': REFUSED: ACTION_NOT_APPROVED: ", output);
        // Step numbers restart for each action, so travel-home's own home step is numbered 3.
        Assert.Contains("""
              step 1 observescreen observe_screen: expected '-' -> observed screen 'home', popup 'daily-offer' (observed)
              step 2 actiongatestate action_gate_state: expected '-' -> observed screen '-', popup none (4 capabilities)
              step 3 activateelement 'DailyOfferContext.OnDismiss': expected 'home' -> observed screen 'home', popup none (pressed)
            """.ReplaceLineEndings("\n"), output);
        Assert.Contains("step 4 activateelement 'HiddenMenuItemContext.OnClassicArena': expected 'classic-arena' -> observed screen 'classic-arena', popup none (pressed)", output);
        Assert.Contains("step 3 travelhome travel_home: expected 'home' -> observed screen 'home', popup none (travelled)", output);
        // The DONE lines must appear exactly in this order and no others may appear.
        Assert.Equal(["DONE 'dismiss daily-offer'", "DONE 'navigate shortcut-menu classic-arena'", "DONE 'travel-home'"],
            output.Split('\n').Where(line => line.StartsWith("DONE ")));
        Assert.EndsWith("run complete: 3 done, 0 deferred, 9 refused for want of an approval\n", output);

        // The mistake: a plan approving an action this build does not declare, refused before attaching.
        (exit, output, error) = standIn.Run(null, "--supervise", standIn.Pid.ToString(),
            Write(standIn, "plan.json", """{"approved":["travel-home","navigate shortcut-menu nowhere"]}"""));
        Assert.Equal(2, exit);
        Assert.StartsWith("APPROVAL_UNKNOWN_ACTION: ", error);
        Assert.DoesNotContain("attach:", output);
    }

    [Fact]
    public void SuperviseWaitRunsAppendedApprovalsUntilDone()
    {
        using var standIn = StandIn.Start(State);
        string cli = Path.Combine(AppContext.BaseDirectory, "ZentaTia.Engine.Cli.dll");
        // Each pass starts the program with --wait on an empty approval list, then, for each
        // appended plan, reads stdout up to the "waiting for approved actions" prompt before
        // overwriting wait.json; if stdout ends first the plan is still written.
        string Pass(params string[] appended)
        {
            string plan = Write(standIn, "wait.json", """{"approved":[]}""");
            using var program = Start(standIn, cli, "--supervise", standIn.Pid.ToString(), plan, "--wait");
            var output = new List<string>();
            foreach (string plans in appended)
            {
                // Each plan is written once the run is waiting for the next approval.
                while (program.StandardOutput.ReadLine() is { } line)
                {
                    output.Add(line);
                    if (line.StartsWith("waiting for approved actions")) break;
                }
                Write(standIn, "wait.json", plans);
            }
            var (exit, rest, error) = Finish(program);
            // Packs the exit code, the lines read so far, the rest of stdout and all of stderr
            // into one string, so the asserts can check both the exit code and the text.
            return $"{exit}\n{string.Join('\n', output)}\n{rest}{error}";
        }

        // The second plan keeps the first approval as its prefix and adds travel-home with done
        // set, which ends the loop: 2 done plus 10 refused again makes 12 declared.
        string done = Pass("""{"approved":["dismiss daily-offer"]}""", """{"approved":["dismiss daily-offer","travel-home"],"done":true}""");
        Assert.StartsWith("0\n", done);
        Assert.Contains("plan changed: 1 approved action(s) now, 1 not yet run", done);
        Assert.Contains("DONE 'dismiss daily-offer'", done);
        Assert.Contains("DONE 'travel-home'", done);
        Assert.Contains("run complete: 2 done, 0 deferred, 10 refused for want of an approval", done);

        // The mistake: an already-run approval re-scoped in the register stops the pass.
        string changed = Pass("""{"approved":["travel-home"]}""", """{"approved":["dismiss daily-offer"]}""");
        Assert.StartsWith("2\n", changed);
        Assert.Contains("APPROVAL_PREFIX_CHANGED: ", changed);
    }

    [Fact]
    public void QuestClaimClaimsTheDailyRowOnceAndPreflightOnlyReads()
    {
        using var standIn = StandIn.Start(State);
        // Preflight resolves the receiver walk for quest 501 and claims nothing; quest 999 fails
        // with exit 1 because State opens only one quest.
        var (exit, output, error) = standIn.Run(null, "--quest-preflight", standIn.Pid.ToString(), "501");
        Assert.True(exit == 0, output + error);
        Assert.Contains("action gate: 'quest_claim' enabled", output);
        Assert.Contains("quest_preflight: ok (quest 501; the receiver walk resolved; nothing was claimed)", output);
        (exit, output, _) = standIn.Run(null, "--quest-preflight", standIn.Pid.ToString(), "999");
        Assert.Equal(1, exit);
        Assert.Contains("QUEST_RECEIVER_UNRESOLVED: Quest 999 is not among the account's 1 opened quests", output);

        string plan = Write(standIn, "claim.json", $$"""{"accountId":{{Account}},"questId":501,"prototypeId":7001,"processId":{{standIn.Pid}}}""");
        // The hold file is reached through an environment variable added to ProgramEnvironment, so
        // it applies to every later program start in this test.
        standIn.ProgramEnvironment["ZENTATIA_QUEST_CLAIM_HOLDS"] = Write(standIn, "holds.json", """{"rewardClaimsHeld":false}""");
        // With no action profile beside the program no entry is admitted: refused before any frame.
        (exit, output, error) = Finish(Start(standIn, Copy(standIn, null), "--quest-claim", standIn.Pid.ToString(), plan));
        Assert.Equal(1, exit);
        Assert.Contains("eligible: quest 501 verified: Periodic group 1, state Completed, prize unclaimed", output);
        Assert.Contains("refused: CLAIM_ENTRY_UNADMITTED: No claim entry is admitted for this build", output);
        Assert.Contains("dispatch: none", output);

        (exit, output, error) = standIn.Run(null, "--quest-claim", standIn.Pid.ToString(), plan);
        Assert.True(exit == 0, output + error);
        Assert.Contains("receipt: dispatch receipt: quest_claim/Client.ViewModel.Contextes.Quests.PeriodicQuestItemContext.ClaimReward (quest 501)", output);
        Assert.Contains("verified: read-back observed the transition: quest 501 now reads PrizeGiven true", output);
        Assert.Contains($"DONE: quest 501 on account {Account} claimed and verified by read-back.", output);

        // The mistake: the same claim again; the fresh read shows the prize given and nothing is sent.
        (exit, output, _) = standIn.Run(null, "--quest-claim", standIn.Pid.ToString(), plan);
        Assert.Equal(1, exit);
        Assert.Contains("refused: CLAIM_ALREADY_CLAIMED: ", output);
        Assert.Contains("dispatch: none", output);
    }

    [Fact]
    public void QuestClaimKindClaimsUnderTheRequestsAllows()
    {
        using var standIn = StandIn.Start(State);
        // The mistake: one category not allowed holds the claim.
        var (exit, output, error) = standIn.Run(Request(standIn, Claim + ",\"allowRefillReward\":false"), "--desktop-action");
        Assert.Equal(1, exit);
        Assert.Contains("desktop-action: claim target quest 501 reads prototype 7001 on the validated fresh read", output);
        Assert.Contains("refused: CLAIM_HOLD_ACTIVE: the reward-claim hold is active: the request did not explicitly allow both reward categories", output);

        (exit, output, error) = standIn.Run(Request(standIn, Claim + ",\"allowRefillReward\":true"), "--desktop-action");
        Assert.True(exit == 0, output + error);
        Assert.Contains("hold: the hold policy allows this claim: the desktop action request explicitly allowed", output);
        Assert.Contains("verified: read-back observed the transition: quest 501 now reads PrizeGiven true", output);
        Assert.Contains("desktop-action: 'quest-claim' finished with exit code 0.", output);
    }

    [Fact]
    public void DesktopActionRefusesOnGrammarIdentityAndBuild()
    {
        using var standIn = StandIn.Start(State);
        string claim = Request(standIn, Claim + ",\"allowRefillReward\":true");
        // An unknown member is a grammar error: exit 2, exactly one stderr line and nothing on
        // stdout.
        var (exit, output, error) = standIn.Run(claim.Replace("\"version\":1", "\"version\":1,\"colour\":\"red\""), "--desktop-action");
        Assert.Equal(2, exit);
        Assert.Equal("ACTION_REQUEST_INVALID: the desktop action request is invalid: unknown member 'colour'.\n", error);
        Assert.Equal("", output);
        (exit, _, error) = standIn.Run(Request(standIn, "\"action\":\"gem-mine\",\"questId\":501"), "--desktop-action");
        Assert.Equal(2, exit);
        Assert.Contains("member 'questId' is only valid for quest-claim", error);

        (exit, output, _) = standIn.Run(Request(standIn, Claim + ",\"allowRefillReward\":true", 42), "--desktop-action");
        Assert.Equal(1, exit);
        Assert.Contains($"ACTION_ACCOUNT_MISMATCH: the fresh external read reports account {Account}, not the request's account 42", output);
        (exit, output, _) = standIn.Run(Request(standIn, Claim + ",\"allowRefillReward\":true", started: new(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc)), "--desktop-action");
        Assert.Equal(1, exit);
        Assert.Contains("ACTION_SESSION_MISMATCH: the client process session changed", output);

        (exit, output, _) = Finish(Start(standIn, Copy(standIn, null), "--desktop-action"), claim);
        Assert.Equal(3, exit);
        Assert.Contains("desktop-action: channel-control|{\"action\":\"quest-claim\",\"error\":{\"code\":\"ACTION_PROFILE_UNREADABLE\"", output);
        (exit, output, _) = Finish(Start(standIn, Copy(standIn, "e1f001ff" + new string('0', 56)), "--desktop-action"), claim);
        Assert.Equal(3, exit);
        Assert.Contains("ACTION_BUILD_UNADMITTED: the game build is not admitted for desktop actions", output);
        Assert.DoesNotContain("dispatch:", output);
    }

    [Fact]
    public void ActionHostServesEachLineAfterAdoptingTheObserversResolution()
    {
        using var standIn = StandIn.Start(State);
        int port;
        // Binding port 0 lets the system pick a free port; the listener is disposed so that the
        // observer can bind that port.
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        using var observer = Start(standIn, Path.Combine(AppContext.BaseDirectory, "ZentaTia.Engine.Cli.dll"), "--observe", standIn.Pid.ToString(), port.ToString());
        try
        {
            // The observer must print HOST_READY with its port as its first line before any HTTP
            // call is made.
            Assert.Equal($"HOST_READY {port}", observer.StandardOutput.ReadLine());
            using var http = new HttpClient();
            // The observer's first state read warms the resolution it hands over.
            Assert.Contains("candidate-state-validated", http.GetStringAsync($"http://127.0.0.1:{port}/api/clients/{standIn.Pid}/state").Result);
            string claim = Request(standIn, Claim + ",\"allowRefillReward\":true");
            // TrimEnd drops the request's closing brace so botSession can be appended as one more
            // member.
            string hosted = claim.TrimEnd('}') + ",\"botSession\":\"host-session\"}";
            // Three stdin lines: the plain claim is refused on stderr without ending the host, the
            // first hosted claim yields result 0, and the repeat yields result 1 because the prize
            // is already given.
            var (exit, output, error) = standIn.Run($"{claim}\n{hosted}\n{hosted}\n", "--action-host", standIn.Pid.ToString(), "--observer-port", port.ToString());
            Assert.True(exit == 0, output + error);
            Assert.Contains("action-host: adopted the observer's resolution (anchor slot ", output);
            // The mistake: a request without the host's botSession is refused and the host stays up.
            Assert.Equal("ACTION_REQUEST_INVALID: the desktop action request is invalid: the action host requires member 'botSession'.\n", error);
            Assert.Equal(["ACTION_HOST_RESULT 0", "ACTION_HOST_RESULT 1"], output.Split('\n').Where(line => line.StartsWith("ACTION_HOST_RESULT")));
            Assert.Contains("refused: CLAIM_ALREADY_CLAIMED: ", output);
        }
        finally
        {
            // The observer keeps serving until stopped, so it is killed whether or not the asserts
            // pass.
            observer.Kill();
        }
    }

    [Theory]
    [InlineData("\"action\":\"quest-claim\",\"questId\":5,\"allowEnergyReward\":true", "'questId', 'allowEnergyReward' and 'allowRefillReward' are all required for quest-claim")]
    [InlineData("\"action\":\"gem-mine\",\"allowEnergyReward\":true", "'allowEnergyReward' and 'allowRefillReward' are only valid for quest-claim")]
    [InlineData("\"action\":\"gem-mine\",\"sundayKeys\":true", "member 'sundayKeys' is only valid for iron-twins")]
    [InlineData("\"action\":\"nap\"", "member 'action' is not one of")]
    public void RequestGrammarRefusesUncoupledMembers(string members, string reason)
    {
        // ParseRequest only parses, so pid 7 and account 1 need no live process; each row breaks
        // one coupling between action and members.
        var refusal = Assert.Throws<ChannelException>(() => DesktopActionCli.ParseRequest(
            $$"""{"version":1,"pid":7,"startedUtc":"2026-01-01T00:00:00Z","accountId":1,{{members}}}"""));
        Assert.Equal("ACTION_REQUEST_INVALID", refusal.Code);
        Assert.Contains(reason, refusal.Message);
    }

    [Fact]
    public void ClaimEntryIsAdmittedOnlyForThePinnedBuild()
    {
        // Exactly one entry is admitted, and Find matches the pinned digest regardless of case;
        // any other digest, or an empty entry list, gives null.
        var entries = QuestClaimEntries.Admitted();
        Assert.Equal("quest_claim", Assert.Single(entries).Capability);
        Assert.Same(entries[0], QuestClaimEntries.Find(entries, ActionBuild.PinnedDigest.ToUpperInvariant()));
        Assert.Null(QuestClaimEntries.Find(entries, "e1f001ff" + new string('0', 56)));
        Assert.Null(QuestClaimEntries.Find([], ActionBuild.PinnedDigest));
    }
}
