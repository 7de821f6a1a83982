/*
 * Drives the Grim Forest jobs as separate program runs against one StandIn process started from
 * State's JSON. Each completed action changes that state, so later runs in a test see its effects,
 * such as energy going from 5 to 4 or a tile becoming passed. Job supplies the pid and account 7
 * after the flag. Policy writes the account's policy into a history folder, passed as an argument
 * or, for desktop requests, through IXLERIX_GRIM_FOREST_HISTORY. The last tests call the energy
 * and boss hold ledgers, the gate evaluator and the map selector directly in temp folders.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;
using ZentaTia.Engine;
using ZentaTia.GameRead;

namespace ZentaTia.Tests;

/// <summary>
/// The Grim Forest jobs (--grim-forest-footprint, -chest, -draw, -team, -daily, -status, the
/// grim-forest-daily kind and the observer's grim-forest route) run as the program against the
/// stand-in game client, and the rules they rest on: eligibility, the map selector's choice, the
/// shared 30-energy day and the two-loss boss hold.
/// </summary>
public sealed class GrimForestJobTests
{
    /// <summary>
    /// Must equal the account id in State and the prefix of the policy and ledger file names.
    /// </summary>
    private const string Account = "7";
    /// <summary>
    /// A JSON fragment starting with a comma, spliced in by Policy before the closing brace, that
    /// turns off both Vendor buying flags.
    /// </summary>
    private const string VendorOff = ""","vendorGoldEnabled":false,"vendorCoinsEnabled":false""";

    /// <summary>Normal's map shown: slot 1 passed, 2 an open footprint, 3 an open fight (stage
    /// 9101, its six heroes drawn when <paramref name="drawn"/>), 4 a hidden side boss behind 2;
    /// five Distorted Energy, two redraw keys.</summary>
    private static string State(string forest = "", bool drawn = false, string quests = "[]") => $$"""
        {
          "quests": {{quests}},
          "account": { "id": {{Account}}, "name": "Forester", "level": 60, "resources": { "1": 100, "2": 5000, "4": 10, "10000": 5, "10104": 2 } },
          "grimForest": {
            "rotation": 3, "progress": 3, "unlockLevel": 40, "heroPool": [101, 102, 103, 104, 105, 106],
            "difficulties": [
              { "id": 1, "slots": [
                { "id": 1, "kind": 8, "connections": [2, 3], "state": "Passed", "opened": true, "revealed": 7 },
                { "id": 2, "kind": 8, "connections": [1, 4], "state": "Opened" },
                { "id": 3, "kind": 1, "stageId": 9101, "connections": [1], "state": "Opened", "drawn": {{(drawn ? "[101, 102, 103, 104, 105, 106]" : "null")}} },
                { "id": 4, "kind": 2, "stageId": 9102, "zone": 2, "connections": [2], "state": "Hidden" } ] },
              { "id": 2, "slots": [ { "id": 1, "kind": 8, "state": "Opened" } ] }
            ]{{forest}}
          }
        }
        """;

    /// <summary>
    /// A forest fragment that opens the team dialog on difficulty 1, slot 3, with hadRolled and
    /// overlay set.
    /// </summary>
    private const string TeamOpen = """, "team": { "difficulty": 1, "slot": 3, "hadRolled": true, "overlay": true }""";

    /// <summary>
    /// rest[0] is the flag; the pid and account are inserted after it, followed by the remaining
    /// arguments.
    /// </summary>
    private static (int Exit, string Out, string Err) Job(StandIn standIn, params string[] rest) =>
        standIn.Run(null, [rest[0], standIn.Pid.ToString(), Account, .. rest[1..]]);

    /// <summary>The account's policy (Normal preferred, Vendor buying on unless <paramref name="extra"/>
    /// says otherwise) in a history folder of the stand-in's.</summary>
    private static string Policy(StandIn standIn, string extra = "")
    {
        // Every call writes into the same history folder, so a later call replaces the earlier
        // policy, which the invalid-policy step relies on.
        var root = Directory.CreateDirectory(Path.Combine(standIn.Folder, "history")).FullName;
        File.WriteAllText(Path.Combine(root, $"{Account}.policy.json"),
            """{"enabled":true,"mimicsEnabled":false,"treasureGoblinsEnabled":false,"areaBossesEnabled":false,"finalBossEnabled":false,"extraHighZoneEnabled":false,"preferredDifficulty":1""" + extra + "}");
        return root;
    }

    [Fact]
    public void FootprintRevealsOneOpenedFootprint()
    {
        using var standIn = StandIn.Start(State());
        var (exit, output, error) = Job(standIn, "--grim-forest-footprint", "1", "2", "--inspect");
        Assert.True(exit == 0, output + error);
        // The following run still starts from energy 5, so inspecting spent nothing.
        Assert.Contains("GRIM_FOREST_INSPECT account=7 activeDifficulty=1 requested=1/2 rotation=3 progress=3 energy=5 available=True", output);
        Assert.Contains("candidate difficulty=1 slot=2 state=Opened displayKind=8 receiverKind=8 modelElement=8 completed=False revealed=none", output);

        (exit, output, error) = Job(standIn, "--grim-forest-footprint", "1", "2");
        Assert.True(exit == 0, output + error);
        // Worked example: the reveal costs one energy, 5 to 4, and the StandIn state now shows
        // slot 2 completed.
        Assert.Contains("GRIM_FOREST_COMPLETE: GRIM_FOREST_REVEAL_RECONCILED (account=7 difficulty=1 slot=2 rotation=3 energy=5->4 completed=True revealed=7", output);
        // The tile is passed and no longer a candidate; a second click refuses before any call.
        (exit, output, error) = Job(standIn, "--grim-forest-footprint", "1", "2");
        // Refusals exit 3 and print on standard error, while usage goes to standard output.
        Assert.Equal(3, exit);
        Assert.StartsWith("GRIM_FOREST_REFUSED: GRIM_FOREST_NOT_OPENED (account=7 difficulty=1 slot=2 rotation=3 energy=4->", error);

        (exit, output, _) = Job(standIn, "--grim-forest-footprint", "1", "0");
        // Slot 0 is rejected as usage with exit 2.
        Assert.Equal(2, exit);
        Assert.Contains("--grim-forest-footprint <pid> <accountId> <difficultyId> <slotId> [--inspect]", output);
    }

    [Fact]
    public void ChestClosesOnePopupAndReportsItsReplacement()
    {
        // Two popups are queued: a reward 62 chest with three prizes, then a reward 66 popup.
        using var standIn = StandIn.Start(State(""", "popups": [ { "rewardType": 62, "prizes": 3 }, { "rewardType": 66 } ]"""));
        var (exit, output, error) = Job(standIn, "--grim-forest-chest", "--inspect");
        Assert.True(exit == 0, output + error);
        // Only the first popup is visible (popups=1) before anything is closed.
        Assert.Contains("GRIM_FOREST_CHEST_INSPECT account=7 rotation=3 energy=5 mapViews=1 popups=1 reward=62 prizes=3 closing=False", output);
        Assert.Contains("  admit: admitted", output);

        (exit, output, error) = Job(standIn, "--grim-forest-chest");
        // Exit 4: the 62 popup closed but the 66 one took its place, and energy stays at 5.
        Assert.True(exit == 4, output + error);
        Assert.StartsWith("GRIM_FOREST_CHEST_REPLACEMENT: GRIM_FOREST_CHEST_REPLACEMENT_POPUP (account=7 rotation=3 reward=62->66 energy=5->5", error);
        (exit, output, error) = Job(standIn, "--grim-forest-chest");
        // The next run dismisses the 66 popup, leaving none.
        Assert.True(exit == 0, output + error);
        Assert.Contains("GRIM_FOREST_CHEST_COMPLETE: GRIM_FOREST_CHEST_POPUP_DISMISSED (account=7 rotation=3 reward=66->none energy=5->5", output);

        // Nothing is left to close: refused before any call.
        (exit, _, error) = Job(standIn, "--grim-forest-chest");
        Assert.Equal(3, exit);
        Assert.StartsWith("GRIM_FOREST_CHEST_REFUSED: GRIM_FOREST_CHEST_POPUP_ABSENT: ", error);
    }

    [Fact]
    public void DrawDrawsTheDialogsHeroesOnce()
    {
        using var standIn = StandIn.Start(State(""", "team": { "difficulty": 1, "slot": 3 }"""));
        var (exit, output, error) = Job(standIn, "--grim-forest-draw", "1", "3", "--inspect");
        Assert.True(exit == 0, output + error);
        // Before drawing, the inspect shows hadRolled False, no heroes rolled, energy 5 and two
        // redraw keys.
        Assert.Contains("dialogAvailable=True dialogTarget=1/3 stage=9101 hadRolled=False dialogRolled=0 durableRolled=absent energy=5 redrawKey=2", output);
        Assert.Contains("  dialogState: NO_DRAW", output);

        (exit, output, error) = Job(standIn, "--grim-forest-draw", "1", "3");
        Assert.True(exit == 0, output + error);
        // The draw records six durable heroes and spends neither energy nor redraw keys.
        Assert.Contains("GRIM_FOREST_DRAW_COMPLETE: GRIM_FOREST_DRAW_RECONCILED (account=7 difficulty=1 slot=3 rotation=3 durable=unknown->6 energy=5->5 redrawKey=2->2", output);
        (exit, output, error) = Job(standIn, "--grim-forest-draw", "1", "3");
        // Drawing again is a no-op with exit 4, reported on standard output.
        Assert.True(exit == 4, output + error);
        Assert.Contains("GRIM_FOREST_DRAW_NOOP: GRIM_FOREST_DRAW_ALREADY_DRAWN", output);

        (exit, output, _) = Job(standIn, "--grim-forest-draw", "1", "3", "--inspectx");
        // Any flag other than the exact --inspect is a usage error.
        Assert.Equal(2, exit);
        Assert.Contains("--grim-forest-draw <pid> <accountId> <difficultyId> <slotId> [--inspect]", output);
    }

    [Fact]
    public void TeamStartsTheDrawnSquadAndLeavesTheFinishDialog()
    {
        using var standIn = StandIn.Start(State(TeamOpen, drawn: true));
        var (exit, output, error) = Job(standIn, "--grim-forest-team", "1", "3", "--inspect");
        Assert.True(exit == 0, output + error);
        // With drawn set, the dialog shows six heroes and an empty squad.
        Assert.Contains("GRIM_FOREST_TEAM_INSPECT rotation=3 dialogAvailable=True dialogTarget=1/3 stage=9101 drawn=6 rollOverlay=True rollOverlayTarget=1/3 squadAvailable=True squadSelected=0 squadStatus=EMPTY result=False", output);

        (exit, output, error) = Job(standIn, "--grim-forest-team", "1", "3");
        Assert.True(exit == 0, output + error);
        Assert.Contains("GRIM_FOREST_TEAM_COMPLETE: GRIM_FOREST_TEAM_RECONCILED (account=7 difficulty=1 slot=3 rotation=3 squad=0->", output);
        // Starting the fight costs one energy, 5 to 4, and closes the roll overlay.
        Assert.Contains("energy=5->4 overlay=True->False", output);
        (exit, output, error) = Job(standIn, "--grim-forest-team", "1", "3", "--inspect");
        Assert.True(exit == 0, output + error);
        // Afterwards the dialog is gone and the result screen shows, still at energy 4.
        Assert.Contains("dialogAvailable=False dialogTarget=none/none stage=none drawn=unreadable rollOverlay=False", output);
        Assert.Contains("result=True resultKey=2512 resultType=1 energy=4", output);

        (exit, output, _) = Job(standIn, "--grim-forest-team", "3", "3");
        // Difficulty 3 is refused as usage with exit 2.
        Assert.Equal(2, exit);
        Assert.Contains("--grim-forest-team <pid> <accountId> <difficultyId> <slotId> [--inspect]", output);
    }

    [Fact]
    public void DailyDispatchesOneBoundedStepPerRunAndKeepsItsLedgers()
    {
        using var standIn = StandIn.Start(State(TeamOpen, drawn: true));
        // Vendor buying is off for this run.
        var root = Policy(standIn, VendorOff);
        var (exit, output, error) = Job(standIn, "--grim-forest-daily", root, "--inspect");
        Assert.True(exit == 0, output + error);
        // Inspect reports the chosen step's target and the shared day at 0 of 30 spent, without
        // acting.
        Assert.Contains("grim-forest: status=inspect action=none code=GRIM_FOREST_INSPECT account=7 difficulty=1 slot=3 rotation=3 energy=5 spentToday=0/30 enabled=true bossHeld=false", output);
        Assert.Contains("visibleContexts=FoggyForestMapContext,FoggyForestHUDContext,HeroesSelectionFoggyForestDialogContext,FoggyForestRollHeroesOverlayContext", output);

        (exit, output, error) = Job(standIn, "--grim-forest-daily", root);
        Assert.True(exit == 0, output + error);
        // The first real run starts the fight: energy 5 to 4 and spentToday 1 of 30.
        Assert.Contains("grim-forest: status=complete action=team code=GRIM_FOREST_TEAM_RECONCILED account=7 difficulty=1 slot=3 rotation=3 energy=5->4 spentToday=1/30", output);
        (exit, output, error) = Job(standIn, "--grim-forest-daily", root);
        Assert.True(exit == 0, output + error);
        // The next run closes the finish screen, with energy and spentToday unchanged and
        // finish=matched.
        Assert.Contains("grim-forest: status=complete action=finish-dismiss code=GRIM_FOREST_FINISH_DISMISSED account=7 difficulty=1 slot=3 rotation=3 energy=4->4 spentToday=1/30 finish=matched result=Victory", output);
        // The energy ledger keeps the last observed energy, 4, and the day's spend, 1.
        var energy = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, $"{Account}.grim-forest-energy.json"))).RootElement;
        Assert.Equal(4, energy.GetProperty("observedEnergy").GetInt32());
        Assert.Equal(1, energy.GetProperty("spentToday").GetInt32());
        var holds = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, $"{Account}.grim-forest-holds.json"))).RootElement;
        // A single settled battle id: the finished fight was recorded once.
        Assert.Single(holds.GetProperty("settledBattleIds").EnumerateArray());

        // A policy with an unknown member refuses before any read.
        Policy(standIn, ""","vendor":true""");
        (exit, output, _) = Job(standIn, "--grim-forest-daily", root);
        Assert.Equal(3, exit);
        Assert.Contains("grim-forest: status=refused action=none code=GRIM_FOREST_POLICY_INVALID account=7 ", output);
    }

    [Fact]
    public void DailyKindClaimsTheQuestThenEntersTheForestFromTheBastion()
    {
        // A finished Grim Forest quest (category 27) whose reward is two Distorted Energy.
        using var standIn = StandIn.Start(State(""", "screen": "bastion" """,
            quests: """[ { "id": 501, "prototypeId": 9001, "stateId": 30, "categoryId": 27, "opened": "2026-01-01T00:00:00Z", "prize": { "10000": 2 } } ]"""));
        // The same request shape the desktop sends, carrying the StandIn process's start time
        // alongside its pid.
        var request = $$"""
            {"version":1,"pid":{{standIn.Pid}},"startedUtc":"{{DateTime.FromFileTimeUtc(ProcessGate.CreationFileTime(standIn.Pid)!.Value):O}}","accountId":{{Account}},"action":"grim-forest-daily","botSession":"test-session"}
            """;
        // Without the desktop's history root there is no policy: refused before any read.
        var (exit, output, error) = standIn.Run(request, "--desktop-action");
        Assert.Equal(3, exit);
        Assert.Contains("code=GRIM_FOREST_POLICY_MISSING account=7 ", output);

        // The chained assignment sets the environment variable and also keeps the folder path in
        // root.
        var root = standIn.ProgramEnvironment["IXLERIX_GRIM_FOREST_HISTORY"] = Policy(standIn, VendorOff);
        (exit, output, error) = standIn.Run(request, "--desktop-action");
        Assert.True(exit == 0, output + error);
        // The first run collects the finished quest before entering the forest: energy still 5,
        // with no difficulty or slot.
        Assert.Contains("grim-forest: status=complete action=quest-reward code=GRIM_FOREST_QUEST_COLLECTED account=7 difficulty=- slot=- rotation=3 energy=5 ", output);
        // The claim leaves a marker file under quest-claims whose name ends in the quest id 501.
        Assert.True(File.Exists(Path.Combine(root, "quest-claims", "7-forest-3-0-501")));
        (exit, output, error) = standIn.Run(request, "--desktop-action");
        Assert.True(exit == 0, output + error);
        // The second run leaves the bastion for the forest.
        Assert.Contains("grim-forest: status=complete action=bastion-entry code=GRIM_FOREST_NAVIGATION_CONFIRMED account=7 ", output);
        // Unattended passes keep to the footprint frontier: the reveal, not the open fight.
        (exit, output, error) = standIn.Run(request, "--desktop-action");
        Assert.True(exit == 0, output + error);
        // Worked example: energy reads 7, the 5 held plus the quest prize of 2, and the reveal
        // spends one, leaving 6.
        Assert.Contains("grim-forest: status=complete action=reveal code=GRIM_FOREST_REVEAL_RECONCILED account=7 difficulty=1 slot=2 rotation=3 energy=7->6 spentToday=1/30", output);
    }

    [Fact]
    public void StatusReportsTheForestAndTheObserverServesIt()
    {
        using var standIn = StandIn.Start(State());
        var root = Policy(standIn);
        var holds = new GrimForestBossHoldLedger(root, 7);
        // Two confirmed defeats against slot 4 reach the two-loss hold before the status is read.
        foreach (var _ in new[] { 1, 2 })
            holds.RecordOutcome(new GrimForestTarget(1, 4, "slot:4"), GrimForestEncounterFamily.AreaBoss,
                GrimForestBattleOutcome.ConfirmedDefeat, "fight", DateTimeOffset.UtcNow);
        // Difficulty 1 reports 1 completed of 4 slots (slot 1 passed) and difficulty 2 reports 0
        // of 1; the hold shows consecutiveDefeats 2 for slot:4.
        const string Status = """{"accountId":7,"rotationRevision":3,"progressRevision":3,"distortedEnergy":5,"difficulties":[{"difficultyId":1,"grimCrowns":0,"leshunDefeated":null,"completed":1,"slots":4},{"difficultyId":2,"grimCrowns":0,"leshunDefeated":null,"completed":0,"slots":1}],"bossHolds":[{"difficultyId":1,"bossKey":"slot:4","consecutiveDefeats":2}],"uncertainHolds":[],"choiceHolds":[]}""";
        var (exit, output, error) = Job(standIn, "--grim-forest-status", root);
        Assert.True(exit == 0, output + error);
        Assert.Equal(Status, output.Trim());
        (exit, output, _) = Job(standIn, "--grim-forest-status", " ");
        // A blank policy directory is a usage error, exit 2.
        Assert.Equal(2, exit);

        // The observer takes the pid and a free port; IXLERIX_GRIM_FOREST_HISTORY points its
        // grim-forest route at the same ledgers.
        var port = StandIn.FreePort();
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "ZentaTia.Engine.Cli.exe" : "ZentaTia.Engine.Cli"))
        {
            RedirectStandardOutput = true,
            ArgumentList = { "--observe", standIn.Pid.ToString(), port.ToString() },
            Environment = { ["IXLERIX_GRIM_FOREST_HISTORY"] = root },
        };
        using var observer = Process.Start(start)!;
        try
        {
            // Reading the HOST_READY line first keeps the HTTP calls from starting before the
            // observer reports itself ready.
            Assert.StartsWith("HOST_READY", observer.StandardOutput.ReadLine());
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/api/clients/{standIn.Pid}/") };
            Assert.Contains("\"ok\":true", http.GetStringAsync("state").Result);
            // The route returns the same JSON as the status job.
            Assert.Equal(Status, http.GetStringAsync("grim-forest?accountId=7").Result);
            Assert.Equal("""{"ok":false,"code":"GRIM_FOREST_STATUS_BAD_ACCOUNT","message":"Expected one positive accountId."}""",
                http.GetStringAsync("grim-forest?accountId=0").Result);
        }
        finally
        {
            // Killed in finally so a failed assertion does not leave the observer running;
            // WaitForExit waits for it to end before the using disposes it.
            observer.Kill();
            observer.WaitForExit();
        }
    }

    [Fact]
    public void EligibilityAndTheMapSelectorPreferAFightThenAFootprint()
    {
        var root = Directory.CreateTempSubdirectory("zentatia-grim-forest-").FullName;
        try
        {
            var policy = new GrimForestPolicy(Enabled: true);
            var energy = new GrimForestEnergyLedger(root, 7);
            var holds = new GrimForestBossHoldLedger(root, 7);
            var gates = new GrimForestObservedGates(0, false);
            var now = DateTimeOffset.UtcNow;
            // Builds a difficulty 1 candidate and evaluates its gates with 5 energy, the same
            // fresh ledgers and the same time, so only slot, family and zone differ between the
            // four.
            GrimForestMapCandidate Candidate(int slot, int kind, GrimForestEncounterFamily family, GrimForestZone zone) =>
                new(1, slot, kind, family, zone, GrimForestTarget.ForSlot(1, slot),
                    GrimForestGateEvaluator.EvaluateDispatch(policy, family, zone, gates, energy, 5, holds, GrimForestTarget.ForSlot(1, slot), now));

            var reveal = Candidate(2, 8, GrimForestEncounterFamily.EmptyStage, GrimForestZone.Easy);
            var fight = Candidate(3, 1, GrimForestEncounterFamily.StandardStage, GrimForestZone.Easy);
            var sideBoss = Candidate(4, 2, GrimForestEncounterFamily.SideBoss, GrimForestZone.Easy);
            var extraHigh = Candidate(5, 1, GrimForestEncounterFamily.StandardStage, GrimForestZone.ExtraHigh);
            Assert.Equal(GrimForestActionDecision.Reveal, reveal.Eligibility.Decision);
            Assert.Equal(GrimForestActionDecision.Fight, fight.Eligibility.Decision);
            // A side boss is held at its choice popup, and the extra-high zone is refused by the
            // policy.
            Assert.Equal(GrimForestActionDecision.HoldChoicePopup, sideBoss.Eligibility.Decision);
            Assert.StartsWith("GRIM_FOREST_EXTRA_HIGH_ZONE_DISABLED", extraHigh.Eligibility.Cause);

            // With every kind present, the fight at slot 3 wins; without it, the footprint at slot
            // 2; with only the held side boss, nothing is selected and the blocked slot 4 is
            // reported.
            var choice = GrimForestMapSelector.SelectNext([reveal, fight, sideBoss, extraHigh], policy, gates);
            Assert.Equal((GrimForestMapSelectionTier.Fight, 3), (choice.Tier, choice.Selected?.SlotId));
            choice = GrimForestMapSelector.SelectNext([reveal, sideBoss], policy, gates);
            Assert.Equal((GrimForestMapSelectionTier.Footprint, 2), (choice.Tier, choice.Selected?.SlotId));
            choice = GrimForestMapSelector.SelectNext([sideBoss], policy, gates);
            Assert.Equal((GrimForestMapSelectionTier.None, 4), (choice.Tier, choice.TopBlocked?.SlotId));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void TheDayAllowsThirtyEnergyAndTwoBossLossesHoldTheBoss()
    {
        var root = Directory.CreateTempSubdirectory("zentatia-grim-forest-").FullName;
        try
        {
            var now = DateTimeOffset.UtcNow;
            var energy = new GrimForestEnergyLedger(root, 7);
            // Six battles of 5 energy each: slot 1 goes from 100 to 95 and slot 6 from 75 to 70,
            // for 30 spent today.
            for (int slot = 1; slot <= 6; slot++)
                energy.RecordObservedBattleSpend(1, slot, 100 - 5 * (slot - 1), 95 - 5 * (slot - 1), 5, now);
            Assert.Equal(30, energy.Read().SpentToday);
            var spent = energy.EvaluateDispatch(70, 1, now);
            Assert.False(spent.Allowed);
            // Although 70 energy is observed, the shared daily cap leaves 0 to spend.
            Assert.StartsWith("GRIM_FOREST_ENERGY_INSUFFICIENT: spendable Distorted Energy (0, observed 70, shared daily spent 30/30)", spent.Cause);
            // A day later the cap has reset.
            Assert.True(energy.EvaluateDispatch(70, 1, now.AddDays(1)).Allowed);

            var holds = new GrimForestBossHoldLedger(root, 7);
            var boss = GrimForestTarget.ForRoamingBoss(1, 4, 42);
            holds.RecordOutcome(boss, GrimForestEncounterFamily.AreaBoss, GrimForestBattleOutcome.ConfirmedDefeat, "fight", now);
            // One defeat does not hold the boss, whose key minion:42 comes from the roaming boss
            // id 42.
            Assert.False(holds.IsBossHeld(1, "minion:42", now));
            holds.RecordOutcome(boss, GrimForestEncounterFamily.AreaBoss, GrimForestBattleOutcome.ConfirmedDefeat, "fight", now);
            Assert.True(holds.IsBossHeld(1, "minion:42", now));
            // The hold lapses the next day.
            Assert.False(holds.IsBossHeld(1, "minion:42", now.AddDays(1)));
            // An energy ledger for account 8, with no spend in this root, keeps the energy gate
            // open, so the boss hold decides the result.
            var held = GrimForestGateEvaluator.EvaluateDispatch(new GrimForestPolicy(Enabled: true, AreaBossesEnabled: true),
                GrimForestEncounterFamily.AreaBoss, GrimForestZone.Easy, new(), new GrimForestEnergyLedger(root, 8), 5, holds, boss, now);
            Assert.Equal(GrimForestActionDecision.BossCoolingHold, held.Decision);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void DailyLeavesTheVendorOnceAndGoesOnToTheMap()
    {
        // The open Vendor's one Curio costs 50 coins the account does not hold: nothing to buy.
        using var standIn = StandIn.Start(State(""", "vendor": { "open": true, "offers": [ { "itemId": 41, "blackMarketItemId": 5001, "type": 0, "limit": 3, "currency": 10101, "price": 50 } ] }"""));
        // Here Vendor buying stays on, so the daily visits the open Vendor first.
        var root = Policy(standIn);
        var (exit, output, error) = Job(standIn, "--grim-forest-daily", root);
        Assert.True(exit == 0, output + error);
        Assert.Contains("grim-forest: status=complete action=vendor-exit code=GRIM_FOREST_VENDOR_EXIT account=7 ", output);
        // The next run keeps the visit of the same bot session and client start: no second entry.
        (exit, output, error) = Job(standIn, "--grim-forest-daily", root);
        Assert.True(exit == 0, output + error);
        // The second run goes on to the team dialog for the open fight at slot 3.
        Assert.Contains("grim-forest: status=complete action=open-team code=GRIM_FOREST_OPEN_TEAM_RECONCILED account=7 difficulty=1 slot=3 ", output);
    }

    /// <summary>
    /// The Replace in the state below injects the squad into difficulty 1's entry only, because the
    /// slot objects with id 1 are followed by kind, not slots, and do not match.
    /// </summary>
    [Fact]
    public void DailyTakesTheTraitCardFromTheLevelUpOverlay()
    {
        // Normal's squad, level 2, owns card 12 at rank 1; its stat 10 ranks first, so card 12 is
        // taken to rank 2. One desktop request opens the selection from the level-up overlay and
        // applies the card: Applied is reported only once a fresh read shows it owned at rank 2.
        using var standIn = StandIn.Start(State(""", "levelUp": { "difficulty": 1, "screen": "level-up" }""").Replace(
            """{ "id": 1, "slots": [""",
            """{ "id": 1, "squad": { "level": 2, "cards": { "12": 1 }, "offers": [ { "id": 11, "rarity": 4, "stats": [1, 2] }, { "id": 12, "rank": 2, "stats": [10] } ] }, "slots": ["""));
        standIn.ProgramEnvironment["IXLERIX_GRIM_FOREST_HISTORY"] = Policy(standIn);
        // StandIn.Desktop sends the grim-forest-daily request, and the program finds the policy
        // through the environment variable set above.
        var (exit, output, error) = standIn.Desktop(Account, "grim-forest-daily");
        Assert.True(exit == 0, output + error);
        Assert.Contains("GRIM_FOREST_LEVEL_UP_CLOSED: The trait card selection opened.", output);
        Assert.Contains("grim-forest: status=complete action=trait-card code=GRIM_FOREST_TRAIT_CARD_APPLIED account=7 difficulty=1 ", output);
        Assert.Contains("GRIM_FOREST_TRAIT_CARD_APPLIED: Card 12 applied at squad level 2.", output);
    }

    [Fact]
    public void DailyRefusesADamagedVendorLedgerAsItsOtherLedgers()
    {
        using var standIn = StandIn.Start(State());
        var root = Policy(standIn);
        // A lone brace is not valid JSON, so the vendor ledger cannot be parsed.
        File.WriteAllText(Path.Combine(root, $"{Account}.grim-forest-vendor.json"), "{");
        var (exit, output, error) = Job(standIn, "--grim-forest-daily", root);
        Assert.True(exit == 3, output + error);
        // The damaged vendor ledger is refused with exit 3, like the other ledgers.
        Assert.Contains("grim-forest: status=refused action=none code=GRIM_FOREST_LEDGER_INVALID account=7 ", output);
        Assert.Contains("GRIM_FOREST_LEDGER_INVALID: Invalid Grim Forest vendor ledger.", output);
    }
}
