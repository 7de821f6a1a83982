/*
 * Runs the Demon Lord inspect, advanced inspect, chest, review and desktop fight/daily commands
 * against a StandIn whose boss rows the program refuses to read. Each command must stop at that
 * refusal without writing anything into the policy directory beyond the settings file or a lock.
 * Policy writes the per-account settings these commands read, and Inspect parses the JSON report.
 * The last tests drive DemonLordPolicy, DemonLordPreflight and DemonLordFight.Ledger directly on
 * AccountState values built by Boss and Reservation.
 */
using System.Text.Json;
using Xunit;
using ZentaTia.Engine;
using ZentaTia.GameRead;

namespace ZentaTia.Tests;

/// <summary>
/// The Demon Lord jobs run as the program against the stand-in, and the rules they rest on: the
/// policy's key allocation, the preflight's candidate, and the fight ledger's low-damage key hold
/// and its review. The boss read (G/AllianceBossReader.cs) admits only the builds it names, so on
/// the stand-in every job that needs the boss rows stops at that reader's refusal.
/// </summary>
public sealed class DemonLordJobTests
{
    private const long Account = 4815162342;
    /// <summary>
    /// Refusal text from the boss reader; the inspect report and the chest error repeat it word for
    /// word.
    /// </summary>
    private const string BossRefusal = "DEMON_LORD_BUILD_UNSUPPORTED: tracker layout is not admitted for this build.";
    /// <summary>
    /// Open-view list for the hero selection dialog. With it open, the report carries a team and no
    /// reward list.
    /// </summary>
    private const string Team = """[{ "key": 1072, "context": "HeroesSelectionAllianceBossDialogContext" }]""";
    /// <summary>
    /// Open-view list for the enemies dialog. With it open, the report carries the reward list.
    /// </summary>
    private const string List = """[{ "key": 1071, "context": "AllianceEnemiesDialogContext" }]""";

    /// <summary>
    /// Resource 300 at 3.5 is reported as keysHeld 3. Boss 4 has a chest waiting and shows up with
    /// hasPrize true; boss 5 has none.
    /// </summary>
    private static string State(string views, string quests = "[]") => $$"""
        {
          "account": { "id": {{Account}}, "name": "StandIn", "level": 60, "resources": { "1": 130, "2": 2500000, "4": 1200, "300": 3.5 } },
          "openViews": {{views}},
          "quests": {{quests}},
          "demonLord": {
            "difficulty": 4, "heroes": [11, 12, 13, 14, 15], "presetId": 2, "rareHeroId": 13,
            "bosses": [
              { "id": 4, "stageId": 7004, "revision": 40, "fightDamage": 900000, "chest": 17, "chestCount": 2 },
              { "id": 5, "stageId": 7005, "revision": 50, "spentKeys": 1, "damage": 1200000 }
            ]
          }
        }
        """;

    /// <summary>The policy directory with the account's settings.</summary>
    private static string Policy(StandIn standIn)
    {
        var directory = Directory.CreateDirectory(Path.Combine(standIn.Folder, "policy")).FullName;
        // The order lists all six difficulties, with 0 and 1 disabled.
        File.WriteAllText(Path.Combine(directory, $"{Account}.settings.json"), """{"difficultyOrder":[5,4,3,2,1,0],"disabledDifficulties":[0,1]}""");
        return directory;
    }

    /// <summary>
    /// The run must exit 0, and its output must be one JSON document.
    /// </summary>
    private static JsonElement Inspect(StandIn standIn, string policy)
    {
        var (exit, output, error) = standIn.Run(null, "--demon-lord-inspect", standIn.Pid.ToString(), Account.ToString(), policy);
        Assert.True(exit == 0, output + error);
        return JsonDocument.Parse(output).RootElement;
    }

    [Fact]
    public void InspectReadsTheTeamDialogAndReportsTheBossRefusal()
    {
        using var standIn = StandIn.Start(State(Team));
        var policy = Policy(standIn);
        var report = Inspect(standIn, policy);
        // The boss rows are refused, so the allocation stops at boss-read-unavailable while still
        // reporting the 3 keys.
        Assert.Equal("boss-read-unavailable", report.GetProperty("allocation").GetProperty("status").GetString());
        Assert.Equal(3, report.GetProperty("allocation").GetProperty("keysHeld").GetInt64());
        // rareHeroId is null here even though the state sets 13; only the advanced inspect reports
        // it.
        Assert.Equal("""{"difficultyId":4,"stageId":7004,"heroIds":[11,12,13,14,15],"presetId":2,"rareHeroId":null}""",
            report.GetProperty("team").GetRawText());
        Assert.Equal(JsonValueKind.Null, report.GetProperty("rewardList").ValueKind);
        Assert.Equal(BossRefusal, report.GetProperty("bossReadError").GetString());
        // Only the settings file exists afterwards, so inspection wrote nothing.
        Assert.Single(Directory.GetFiles(policy));

        // Account 77 has no settings file, so the read fails with exit 1 and empty output.
        var (exit, output, error) = standIn.Run(null, "--demon-lord-inspect", standIn.Pid.ToString(), "77", policy);
        Assert.Equal((1, ""), (exit, output));
        Assert.StartsWith("DEMON_LORD_INSPECTION_UNAVAILABLE: Could not find file", error);
    }

    [Fact]
    public void AdvancedInspectReadsTheKeyQuestAndTheRareHero()
    {
        // One quest spending resource 300, with 1 of 2 collected and due at the end of today UTC.
        var quest = $$"""
            [{ "id": 901, "prototypeId": 5362001, "stateId": 20, "categoryId": 16, "opened": "2026-01-01T10:00:00Z",
               "deadline": "{{DateTime.UtcNow.Date.AddDays(1):O}}",
               "objectives": [{ "class": "QuestCompletionByResourceSpent", "required": 2, "collected": 1, "resourceTypeId": 300 }] }]
            """;
        using var standIn = StandIn.Start(State(Team, quest));
        var (exit, output, error) = standIn.Run(null, "--demon-lord-advanced-inspect", standIn.Pid.ToString(), Account.ToString());
        Assert.True(exit == 0, output + error);
        var report = JsonDocument.Parse(output).RootElement;
        var progress = Assert.Single(report.GetProperty("progress").EnumerateArray());
        Assert.Equal((901, 2, 1, false), (progress.GetProperty("questId").GetInt32(), progress.GetProperty("required").GetInt32(),
            progress.GetProperty("collected").GetInt32(), progress.GetProperty("complete").GetBoolean()));
        Assert.Equal(13, report.GetProperty("team").GetProperty("rareHeroId").GetInt32());

        // The advanced inspect takes no policy directory but checks the requested account against
        // the client's.
        var wrong = standIn.Run(null, "--demon-lord-advanced-inspect", standIn.Pid.ToString(), "77");
        Assert.Equal((1, "", "DEMON_LORD_ADVANCED_UNAVAILABLE: The client account does not match the requested account." + Environment.NewLine), wrong);
    }

    [Fact]
    public void ChestStopsAtTheBossRefusalAndLeavesTheChestWaiting()
    {
        using var standIn = StandIn.Start(State(List));
        var policy = Policy(standIn);
        var (exit, output, error) = standIn.Run(null, "--demon-lord-chest", standIn.Pid.ToString(), Account.ToString(), "4", policy);
        Assert.Equal((1, ""), (exit, output));
        Assert.Equal("DEMON_LORD_CHEST_UNAVAILABLE: Demon Lord boss read is unavailable: " + BossRefusal + Environment.NewLine, error);
        // The refused chest leaves no file behind.
        Assert.Single(Directory.GetFiles(policy));
        Assert.Equal("""[{"difficultyId":4,"hasPrize":true},{"difficultyId":5,"hasPrize":false}]""",
            Inspect(standIn, policy).GetProperty("rewardList").GetRawText());

        // Difficulty 6 lies outside the 0 to 5 in the order, so it is a usage error with exit 2
        // and the usage text on standard output.
        var (usage, text, _) = standIn.Run(null, "--demon-lord-chest", standIn.Pid.ToString(), Account.ToString(), "6", policy);
        Assert.Equal(2, usage);
        Assert.Contains("--demon-lord-chest <pid> <accountId> <difficultyId> <policy-directory>", text);
    }

    [Fact]
    public void ReviewKeepsTheHoldAndNoMarkerWhenTheBossRowsCannotConfirmIt()
    {
        using var standIn = StandIn.Start(State("[]"));
        var policy = Policy(standIn);
        // Reserves difficulty 4 and settles 600,000 damage against a 1,000,000 target, which
        // leaves a low-damage hold. The using block closes this ledger before the program opens
        // the same directory.
        using (var ledger = new DemonLordFight.Ledger(policy, Account))
        {
            ledger.Reserve(Reservation(4, 40, 1_000_000));
            ledger.Settle(new DemonLordFight.Result(4, 1, 600_000, 1_000_000, false));
        }
        var (exit, output, error) = standIn.Run(null, "--demon-lord-review", standIn.Pid.ToString(), Account.ToString(), "4", policy);
        // Without boss rows the review cannot confirm the damage.
        Assert.Equal((1, "", "DEMON_LORD_REVIEW_UNAVAILABLE: Demon Lord boss read is unavailable." + Environment.NewLine), (exit, output, error));
        // No review marker is written.
        Assert.False(File.Exists(Path.Combine(policy, $"{Account}.demon-lord-review.json")));
        using (var ledger = new DemonLordFight.Ledger(policy, Account))
            Assert.False(ledger.DamageHold!.Reviewed);

        // Difficulty 6 is again a usage error, exit 2.
        Assert.Equal(2, standIn.Run(null, "--demon-lord-review", standIn.Pid.ToString(), Account.ToString(), "6", policy).Exit);
    }

    [Theory]
    [InlineData("demon-lord-fight", 3, "desktop-action: outcome|{\"action\":\"demon-lord-fight\",\"error\":{\"code\":\"DEMON_LORD_UNAVAILABLE\",\"message\":\"Demon Lord has no fight to run (boss-read-unavailable).\"}}")]
    [InlineData("demon-lord-daily", 3, "desktop-action: outcome|{\"action\":\"demon-lord-daily\",\"error\":{\"code\":\"DEMON_LORD_NOT_EXECUTED\",\"message\":\"Demon Lord daily: no fight was run (boss-read-unavailable).\"}}")]
    public void FightAndDailyFindNoFightWithoutTheBossRows(string action, int code, string line)
    {
        using var standIn = StandIn.Start(State(Team));
        var policy = Policy(standIn);
        // startedUtc is the process creation time, so the request names this exact StandIn
        // process.
        var started = DateTime.FromFileTimeUtc(ProcessMemory.CreationTimeFileTime(standIn.Pid)).ToString("O");
        var request = $$"""{"version":1,"pid":{{standIn.Pid}},"startedUtc":"{{started}}","accountId":{{Account}},"action":"{{action}}"}""";
        // The desktop action takes its directory only from this variable.
        standIn.ProgramEnvironment["IXLERIX_DEMON_LORD_ROOT"] = policy;
        var (exit, output, error) = standIn.Run(request, "--desktop-action");
        Assert.True(exit == code, output + error);
        Assert.Contains(line + Environment.NewLine, output);
        // The job leaves a fight ledger lock beside the settings file and nothing else.
        Assert.Equal(new[] { $"{Account}.demon-lord-fights.json.lock", $"{Account}.settings.json" },
            Directory.GetFiles(policy).Select(Path.GetFileName).Order().ToArray());
        // The key count is still 3, so no keys were spent.
        Assert.Equal(3, Inspect(standIn, policy).GetProperty("allocation").GetProperty("keysHeld").GetInt64());

        // Clearing the variable makes the action refuse with exit 3 and report the missing
        // directory in its output.
        standIn.ProgramEnvironment["IXLERIX_DEMON_LORD_ROOT"] = null;
        (exit, output, _) = standIn.Run(request, "--desktop-action");
        Assert.Equal(3, exit);
        Assert.Contains("The Demon Lord directory must be supplied by the desktop owner (IXLERIX_DEMON_LORD_ROOT)", output);
    }

    [Fact]
    public void PolicyAllocatesTheDailyKeysAndPreflightPicksTheNextDifficulty()
    {
        var policy = DemonLordPolicy.Parse(JsonDocument.Parse("""{"difficultyOrder":[3,5,4,2,1,0],"disabledDifficulties":[0,1]}""").RootElement);
        // The four enabled difficulties (3, 5, 4, 2) give a budget of 4.
        Assert.Equal(4, policy.DailyKeyBudget);
        // With 3 done, the next in order is 5.
        Assert.Equal(5, policy.NextDifficulty([3]));
        // With all four enabled difficulties done there is none left.
        Assert.Null(policy.NextDifficulty([3, 5, 4, 2]));
        // With cumulative damage on, an empty done list yields 5, not 3.
        Assert.Equal(5, (policy with { UseCumulativeDamage = true }).NextDifficulty([]));
        // An order missing difficulty 0 is rejected.
        Assert.Throws<FormatException>(() => DemonLordPolicy.Parse(JsonDocument.Parse("""{"difficultyOrder":[5,4,3,2,1]}""").RootElement));

        var day = DateTime.UtcNow.Date.AddDays(-1);
        // Difficulty 3 already took 2,000,000 damage in one attack; 5 and 4 are unattacked.
        var account = Boss(day, (3, 30, new DemonLordAttackInfo(2_000_000, 1, 0, 0)), (5, 50, null), (4, 40, null));
        var result = DemonLordPreflight.Inspect(policy, account, day.AddHours(12));
        // The one attack on 3 bounds the spend at 1. Next comes 5, with revision 50 and the
        // 1,000,000 top chest as its target.
        Assert.Equal(("candidate", 1), (result.Status, result.ObservedSpendUpperBound));
        Assert.Equal(new DemonLordPreflight.Candidate(5, 50, 1_000_000), result.Fight);
        // Excluding 5 moves the choice to 4.
        Assert.Equal(4, DemonLordPreflight.Inspect(policy, account, day.AddHours(12), new HashSet<int> { 5 }).Fight!.DifficultyId);
        // At 10:30 the status is before-key-start, whereas noon gives a candidate.
        Assert.Equal("before-key-start", DemonLordPreflight.Inspect(policy, account, day.AddHours(10.5)).Status);
    }

    [Fact]
    public void LedgerHoldsKeysAfterLowDamageUntilTheReviewMatchesTheBossRow()
    {
        var directory = Directory.CreateTempSubdirectory("zentatia-demon-lord-").FullName;
        try
        {
            using var ledger = new DemonLordFight.Ledger(directory, Account);
            var day = DateTime.UtcNow.Date.AddDays(-1);
            // BossPeriod is set to the same 10:00:30 start that Boss uses.
            var reservation = Reservation(5, 50, 1_000_000) with { BossPeriod = day.AddHours(10).AddSeconds(30).ToString("O") };
            ledger.Reserve(reservation);
            // Only one reservation can be pending at a time.
            Assert.Throws<IOException>(() => ledger.Reserve(Reservation(4, 40, 1_000_000)));
            var after = Boss(day, (5, 50, new DemonLordAttackInfo(600_000, 1, 0, 0)));
            // Keys drop from 3 to 2 with 600,000 damage: one key spent, below the 1,000,000
            // target.
            var result = DemonLordFight.Reconcile(reservation, after with { ResourceBalances = [new(300, "", 2)] });
            Assert.Equal(new DemonLordFight.Result(5, 1, 600_000, 1_000_000, false), result);
            ledger.Settle(result!);
            // The low-damage result becomes the hold.
            Assert.Equal(result, ledger.DamageHold);
            // The hold blocks new reservations.
            Assert.Throws<IOException>(() => ledger.Reserve(Reservation(4, 40, 1_000_000)));
            // A row showing 700,000 does not match the settled 600,000, so the review throws.
            Assert.Throws<IOException>(() => ledger.ReviewLowDamage(5, Boss(day, (5, 50, new DemonLordAttackInfo(700_000, 1, 0, 0)))));
            // The matching row clears the hold and counts one review.
            ledger.ReviewLowDamage(5, after);
            Assert.Null(ledger.DamageHold);
            Assert.Equal(1, ledger.ReviewedLowDamageCount);
            ledger.Reserve(Reservation(4, 40, 1_000_000));
            // With the hold gone, the new reservation for difficulty 4 is pending.
            Assert.Equal(4, ledger.Pending!.Difficulty);
        }
        finally { Directory.Delete(directory, true); }
    }

    /// <summary>
    /// Reservation for this account with a fresh id, a start at 10:00 UTC yesterday, the period
    /// text "period", and the given difficulty, revision and damage target.
    /// </summary>
    private static DemonLordFight.Reservation Reservation(int difficulty, long revision, long target) =>
        new(Account, Guid.NewGuid(), DateTime.UtcNow.Date.AddDays(-1).AddHours(10), "period", difficulty, revision, 3, target);

    /// <summary>An account with 3 keys whose boss period began at 10:00:30 UTC on <paramref name="day"/>;
    /// each row's top chest needs 1,000,000 damage.</summary>
    private static AccountState Boss(DateTime day, params (int Id, long Revision, DemonLordAttackInfo? Attack)[] rows) =>
        new(Account, "StandIn", 60, 0, 0, 0, 0, 0, 0)
        {
            ResourceBalances = [new(300, "", 3)],
            DemonLord = new(day.AddHours(10).AddSeconds(30).ToString("O"), day.AddDays(1).AddHours(10).ToString("O"), null, 5, 6,
                rows.Select(row => new DemonLordDifficulty(row.Id, 0, 0, row.Revision, 1, row.Attack,
                    [new DemonLordChest(1, 300_000, 1), new DemonLordChest(2, 1_000_000, 2)])).ToArray(), null),
        };
}
