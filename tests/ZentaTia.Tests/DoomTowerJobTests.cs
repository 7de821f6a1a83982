/*
 * Runs the Doom Tower block, boss, silver and room jobs through the StandIn process harness and
 * checks their console lines, exit codes and the JSON ledgers they write under a per-account
 * history folder. Each end-to-end test builds a tower state with State, starts StandIn through
 * Start (history root plus saved policy), then calls Job or Desktop in the order a real day would,
 * so later calls see the keys and ledger rows earlier ones left. The last tests call
 * DoomTowerSchedule, DoomTowerBlock.Ledger, DoomTowerRoomLedger and DoomTowerBlock directly, on
 * temporary folders they delete in finally blocks.
 */
using System.Text.Json;
using Xunit;
using ZentaTia.Engine;
using ZentaTia.GameRead;

namespace ZentaTia.Tests;

/// <summary>
/// The Doom Tower jobs (--doom-tower-block, -boss, -silver, -room and the desktop's doom-tower-*
/// kinds) run as the program against the stand-in game client, and the rules they rest on: the
/// schedule derivation, the gold-key day reservation and the room lockout after a second defeat.
/// </summary>
public sealed class DoomTowerJobTests
{
    /// <summary>
    /// Account id passed to every job and desktop call; the policy and ledger files in the history
    /// root are named after it.
    /// </summary>
    private const long Account = 4815162342;
    /// <summary>
    /// Environment variable through which the program finds the history root; Start sets it, and
    /// the block test clears it to show live dispatch refuses to run without it.
    /// </summary>
    private const string History = "IXLERIX_DOOM_TOWER_HISTORY";
    /// <summary>
    /// Saved policy used by default: difficultyOrder [2,1] puts Hard before Normal, which is why
    /// schedule.Difficulties[0] is difficulty 2, and silverTarget 22600 matches the first boss
    /// type, so the floor-10 boss resolves as the silver target.
    /// </summary>
    private const string Policy = """{"difficultyOrder":[2,1],"progressionEnabled":true,"silverEnabled":true,"silverTargets":[22600],"secretRoomsEnabled":true}""";

    /// <summary>Normal (stages 1001..1120) unpassed, Hard (2001..2120) passed to <paramref name="hardPassed"/>;
    /// one open room on each (x801), bosses of hero types 22600, 22700 ... on floors 10, 20 ...</summary>
    private static string State(int hardPassed, int gold, int silver, string quests = "[]") => $$"""
        {
          "account": { "id": {{Account}}, "name": "StandIn", "level": 60,
            "resources": { "1": 130, "2": 2500000, "4": 1200, "700": {{gold}}, "701": {{silver}} } },
          "quests": {{quests}},
          "doomTower": {
            "staticRotationId": 7, "userRotationId": 3, "regionTypeId": 2, "keyGrantPeriodUtc": "{{DateTime.UtcNow:yyyy-MM-dd}}T00:00:00Z",
            "difficulties": [
              { "id": 1, "stageBase": 1000, "rotationStartUtc": "2026-01-01T00:00:00Z", "passed": 0,
                "bossTypes": [22600, 22700, 22800, 22900, 23000, 23100, 22600], "rooms": [ { "chamber": 1, "openFloor": 5, "unlocked": true } ] },
              { "id": 2, "stageBase": 2000, "rotationStartUtc": "2026-01-01T00:00:00Z", "passed": {{hardPassed}},
                "bossTypes": [22600, 22700, 22800, 22900, 23000, 23100, 22600], "rooms": [ { "chamber": 1, "openFloor": 5, "unlocked": true } ] }
            ]
          }
        }
        """;

    /// <summary>The stand-in on <paramref name="state"/> with the saved policy under its history root.</summary>
    private static StandIn Start(string state, string? policy = Policy)
    {
        // StandIn.Start owns the folder; the history directory is created inside it, so disposing
        // StandIn in each test also removes the ledgers.
        var standIn = StandIn.Start(state);
        // FullName gives an absolute path, so the program resolves the same root whatever its
        // working directory.
        var root = Directory.CreateDirectory(Path.Combine(standIn.Folder, "history")).FullName;
        // A null policy leaves the file absent; the boss test uses this to get
        // DOOM_TOWER_UNAVAILABLE before writing Policy by hand.
        if (policy != null) File.WriteAllText(Path.Combine(root, $"{Account}.policy.json"), policy);
        // Set last so the environment points at a directory that already exists and already holds
        // the policy.
        standIn.ProgramEnvironment[History] = root;
        return standIn;
    }

    /// <summary>
    /// Runs a command-line job with the StandIn pid and Account as positional arguments; inspect
    /// appends --inspect, which the tests use to read state lines (rotation, keys, next stage,
    /// ledger day) after a real run.
    /// </summary>
    private static (int Exit, string Out, string Err) Job(StandIn standIn, string job, bool inspect = false) =>
        inspect ? standIn.Run(null, job, standIn.Pid.ToString(), Account.ToString(), "--inspect")
            : standIn.Run(null, job, standIn.Pid.ToString(), Account.ToString());

    /// <summary>
    /// Runs a desktop action for Account; the extra JSON fragment adds botSession "test-session",
    /// which progression later copies into the ledger row's background.botSession.
    /// </summary>
    private static (int Exit, string Out, string Err) Desktop(StandIn standIn, string action) =>
        standIn.Desktop(Account.ToString(), action, ",\"botSession\":\"test-session\"");

    /// <summary>The entries of one of the account's ledgers ("doom-tower-blocks", "doom-tower-silver", "doom-tower-rooms").</summary>
    private static JsonElement Ledger(StandIn standIn, string name, string member = "entries") =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(standIn.Folder, "history", $"{Account}.{name}.json"))).RootElement.GetProperty(member);

    /// <summary>
    /// Hard has passed 13 floors and there are 10 gold keys: the Hard block is floors 14..19
    /// (stages 2014..2019), six keys, stopping before the floor-20 boss because State marks every
    /// tenth floor as a boss.
    /// </summary>
    [Fact]
    public void BlockClimbsTheDaysWaveBlockOnReservedGoldKeys()
    {
        // The State arguments are hardPassed 13, gold 10 (resource 700) and silver 0.
        using var standIn = Start(State(13, 10, 0));
        var (exit, output, error) = Job(standIn, "--doom-tower-block", inspect: true);
        // output + error is the failure message, so a non-zero exit shows what the program
        // printed.
        Assert.True(exit == 0, output + error);
        // rotation=7/3/2 is staticRotationId/userRotationId/regionTypeId from State; no background
        // climb is running yet.
        Assert.Contains("doom-tower: rotation=7/3/2 backgroundState=none run=- autoClimb=- goldKeys=10", output);
        Assert.Contains("doom-tower: difficulty 2: next stage 2014 (floor 14, boss=False), block 6 floors from 2014, expected keys 6.", output);
        // Before any live run the ledger is on day 1 with no reservations and no gold observation
        // saved.
        Assert.Contains("doom-tower: ledger day 1 (last observed gold none), 0 reservations: ", output);

        // A live dispatch without the desktop's history root runs nothing.
        standIn.ProgramEnvironment[History] = null;
        (exit, _, error) = Job(standIn, "--doom-tower-block");
        // Exit 1 with DOOM_TOWER_UNAVAILABLE: a live dispatch needs the history root from the
        // environment; the root is restored before the next run.
        Assert.Equal(1, exit);
        Assert.StartsWith("DOOM_TOWER_UNAVAILABLE: The Doom Tower history directory must be supplied by the desktop owner", error);
        standIn.ProgramEnvironment[History] = Path.Combine(standIn.Folder, "history");

        (exit, output, error) = Job(standIn, "--doom-tower-block");
        Assert.True(exit == 0, output + error);
        Assert.Contains("Doom Tower block: difficulty 2, 6 floors from stage 2014, 6 expected gold keys, day tower-day-1; reservation written.", output);
        // The run id is a 36-character GUID in "D" form; observedSpend=6 means StandIn debited
        // exactly the reserved keys.
        Assert.Matches(@"doom-tower: status=started cause=- stage=2014 difficulty=2 expectedKeys=6 run=[0-9a-f-]{36} firstStage=2014 lastStage=2019 observedSpend=6", output);
        // The desktop's block kind takes the next wave block, Normal's, cut to the four keys left.
        (exit, output, error) = Desktop(standIn, "doom-tower-block");
        Assert.True(exit == 0, output + error);
        Assert.Contains("doom-tower: status=started cause=- stage=1001 difficulty=1 expectedKeys=4", output);

        // Both rows are settled complete on tower-day-1, with spends 6 and 4 adding up to the 10
        // keys the day started with.
        var entries = Ledger(standIn, "doom-tower-blocks");
        Assert.Equal(["2014 complete 6 tower-day-1", "1001 complete 4 tower-day-1"], entries.EnumerateArray().Select(entry =>
            $"{entry.GetProperty("stageId")} {entry.GetProperty("status")} {entry.GetProperty("observedSpend")} {entry.GetProperty("completedDayId")}"));
        (_, output, _) = Job(standIn, "--doom-tower-block", inspect: true);
        Assert.Contains("goldKeys=0", output);
        Assert.Contains("doom-tower: difficulty 2: next stage 2020 (floor 20, boss=True), no wave block", output);
        Assert.Contains("doom-tower: difficulty 1: next stage 1005 (floor 5, boss=False), block 5 floors from 1005, expected keys 5.", output);
    }

    /// <summary>
    /// Hard has passed 19 with 3 gold keys, so the scheduled boss is stage 2020 at one key;
    /// afterwards two keys are left for the Hard wave block 2021..2022.
    /// </summary>
    [Fact]
    public void BossClearsTheScheduledBossAndProgressionHandsTheNextBlockOff()
    {
        // policy: null leaves no policy file, so the first boss run fails before touching the
        // tower.
        using var standIn = Start(State(19, 3, 0), policy: null);
        var (exit, _, error) = Job(standIn, "--doom-tower-boss");
        Assert.Equal(1, exit);
        Assert.Contains($"DOOM_TOWER_UNAVAILABLE: No saved Doom Tower policy for account {Account} under ", error);
        // Writing the policy afterwards shows the job reads it on every run rather than once at
        // start.
        File.WriteAllText(Path.Combine(standIn.Folder, "history", $"{Account}.policy.json"), Policy);

        (exit, var output, error) = Job(standIn, "--doom-tower-boss");
        Assert.True(exit == 0, output + error);
        // The boss spends one key (3 -> 2) and the job confirms the finish dialog before reporting
        // boss-cleared.
        Assert.Contains("Doom Tower boss: difficulty 2, stage 2020 (floor 20), 1 expected gold key(s), day tower-day-1; reservation written.", output);
        Assert.Contains("Doom Tower boss: the finish dialog acknowledged.", output);
        Assert.Contains("doom-tower: status=boss-cleared cause=- stage=2020 difficulty=2 expectedKeys=1 run=- firstStage=- lastStage=- observedSpend=1", output);

        // Progression hands the next Hard block (two keys left) to the background and leaves it pending.
        (exit, output, error) = Desktop(standIn, "doom-tower-progression");
        Assert.True(exit == 0, output + error);
        Assert.Matches(@"doom-tower: status=background-handed-off cause=- stage=2021 difficulty=2 expectedKeys=2 run=[0-9a-f-]{36}", output);
        // Row 0 is the settled boss; row 1 is the hand-off, still pending, listing its stages and
        // the desktop session that asked for it.
        var row = Ledger(standIn, "doom-tower-blocks")[1];
        Assert.Equal(("pending", "[2021,2022]", "test-session"), (row.GetProperty("status").GetString(),
            row.GetProperty("background").GetProperty("stages").GetRawText(), row.GetProperty("background").GetProperty("botSession").GetString()));

        (_, output, _) = Job(standIn, "--doom-tower-boss", inspect: true);
        // backgroundState=2 and goldKeys=0 show StandIn running the handed-off block with both
        // keys spent; the next foreground stage is 2023, after 2021..2022.
        Assert.Contains("backgroundState=2", output);
        Assert.Contains("goldKeys=0", output);
        Assert.Contains("doom-tower: difficulty 2: next stage 2023 (floor 23, boss=False)", output);
    }

    /// <summary>
    /// The saved row says the 2020 boss attempt began with goldBefore 4; the fresh read shows 3
    /// keys and Hard passed to 25, so the spend is 4 - 3 = 1, which matches expectedKeys 1 and
    /// settles the row as cleared.
    /// </summary>
    [Fact]
    public void ReconcileSettlesTheSavedBossAttemptFromTheFreshRead()
    {
        // The boss attempt of stage 2020 was saved with four gold keys; the tower now reads it passed and three left.
        using var standIn = Start(State(25, 3, 0));
        // The grant period is today's UTC midnight, the same value State writes, so the saved
        // ledger counts as the current key period and is not rolled to a new day.
        var period = $"{DateTime.UtcNow:yyyy-MM-dd}T00:00:00Z";
        // Hand-written ledger in the shape the program saves: lastGold 4, day 1, one pending boss
        // row bound to rotation 7/3/2.
        File.WriteAllText(Path.Combine(standIn.Folder, "history", $"{Account}.doom-tower-blocks.json"), $$"""
            {"lastGold":4,"day":1,"entries":[{"stageId":2020,"difficulty":2,"expectedKeys":1,"dayId":"tower-day-1","goldBefore":4,
            "rotation":"7/3/2","status":"pending","runId":null,"observedSpend":null,"completedDayId":null,"keyGrantPeriodUtc":"{{period}}"}],
            "lossLatchedDay":null,"lossLatchedSession":null,"keyGrantPeriodUtc":"{{period}}"}
            """);
        var (exit, output, error) = Desktop(standIn, "doom-tower-reconcile");
        Assert.True(exit == 0, output + error);
        // Reconcile reports the settlement as a summary| JSON line of kind doom-tower-boss with
        // the observed spend.
        Assert.Contains("summary|{\"kind\":\"doom-tower-boss\",\"account\":4815162342,\"stageId\":2020,\"difficulty\":2,\"expectedKeys\":1,\"result\":\"cleared\",\"observedSpend\":1", output);
        Assert.Contains("doom-tower: status=boss-cleared cause=- stage=2020 difficulty=2 expectedKeys=1 run=- firstStage=- lastStage=- observedSpend=1", output);
        var entry = Ledger(standIn, "doom-tower-blocks")[0];
        Assert.Equal(("complete", 1), (entry.GetProperty("status").GetString(), entry.GetProperty("observedSpend").GetInt32()));
        // With no saved attempt left there is nothing to finish.
        (exit, _, error) = Desktop(standIn, "doom-tower-reconcile");
        // A second reconcile finds no pending foreground row left and exits 3 with
        // DOOM_TOWER_FINISH_UNBOUND.
        Assert.Equal(3, exit);
        Assert.Contains("DOOM_TOWER_FINISH_UNBOUND: no unique saved foreground attempt matches the current rotation.", error);
        (_, output, _) = Job(standIn, "--doom-tower-boss", inspect: true);
        // The ledger now records last observed gold 3, the count it settled against.
        Assert.Contains("doom-tower: ledger day 1 (last observed gold 3), 1 reservations: tower-day-1 stage 2020 d2 complete keys=1 spend=1", output);
    }

    /// <summary>
    /// The silver job looks up a configured hero type among the passed boss floors; Hard floor 10's
    /// boss is type 22600 (first entry of bossTypes), Normal bosses are excluded, and one 3-battle
    /// 2× set costs 3 × 2 = 6 silver keys.
    /// </summary>
    [Fact]
    public void SilverHandsA2xSetOnThePassedTargetBossToTheBackground()
    {
        // Gold 0 and silver 7; replacing 22600 with 99999 only in the policy leaves the target
        // matching no boss, so the first run exits 3 but still prints a desktop-action outcome
        // line.
        using var standIn = Start(State(20, 0, 7), Policy.Replace("22600", "99999"));
        var (exit, output, error) = Job(standIn, "--doom-tower-silver");
        Assert.Equal(3, exit);
        Assert.Contains("DOOM_TOWER_SILVER_NO_TARGET: no configured silver target resolves a repeat-eligible boss floor", error);
        Assert.Contains("desktop-action: outcome|{\"action\":\"doom-tower-silver\"", output);
        File.WriteAllText(Path.Combine(standIn.Folder, "history", $"{Account}.policy.json"), Policy);

        (exit, output, error) = Job(standIn, "--doom-tower-silver", inspect: true);
        Assert.True(exit == 0, output + error);
        Assert.Contains("doom-tower-silver: rotation=7/3/2 backgroundState=none run=- silverKeys=7", output);
        // Hard has passed 20 floors, so floor 10 (stage 2010) is passed and repeatable; Normal has
        // passed nothing and its bosses are excluded anyway.
        Assert.Contains("doom-tower-silver: target priority 1 hero type 22600 (the day's receiver): difficulty 2: floor 10 stage 2010; difficulty 1: DOOM_TOWER_SILVER_NORMAL_BOSS_EXCLUDED", output);

        (exit, output, error) = Job(standIn, "--doom-tower-silver");
        Assert.True(exit == 0, output + error);
        // Seven silver keys cover the six the set needs; the row is reserved before the hand-off.
        Assert.Contains("Doom Tower silver: difficulty 2, stage 2010 (floor 10), 6 expected silver key(s) in one 3-battle 2× background set, day tower-day-1; reservation written.", output);
        Assert.Matches(@"doom-tower-silver: status=background-handed-off cause=- stage=2010 difficulty=2 expectedKeys=6 run=[0-9a-f-]{36} firstStage=2010 lastStage=2010 observedSpend=-", output);
        // The silver row stays "unknown" after the hand-off, because the set's result is not read
        // back yet.
        Assert.Equal("unknown", Ledger(standIn, "doom-tower-silver")[0].GetProperty("status").GetString());

        // The day's set is unresolved until its rewards are picked up, which settles it from the 701 delta.
        (exit, output, error) = Desktop(standIn, "doom-tower-silver");
        // While that row is unresolved, the desktop silver action exits 3 instead of starting a
        // second set.
        Assert.Equal(3, exit);
        Assert.Contains("DOOM_TOWER_SILVER_OUTCOME_PENDING", output + error);
        (exit, output, error) = Desktop(standIn, "multibattle-rewards");
        Assert.True(exit == 0, output + error);
        var entry = Ledger(standIn, "doom-tower-silver")[0];
        Assert.Equal(("complete", 6), (entry.GetProperty("status").GetString(), entry.GetProperty("observedSpend").GetInt32()));
        (_, output, _) = Job(standIn, "--doom-tower-silver", inspect: true);
        Assert.Contains("silverKeys=1", output);
        Assert.Contains("doom-tower-silver: ledger day 1 (last observed silver 1), 1 reservations: tower-day-1 stage 2010 d2 complete keys=6 spend=6", output);
    }

    /// <summary>The day's silver-key quest, paying five silver keys.</summary>
    private static string SilverQuest => $$"""
        [ { "id": 900, "prototypeId": 5362001, "stateId": 20, "opened": "2026-01-01T00:00:00Z", "deadline": "{{DateTime.UtcNow.Date.AddDays(1):O}}",
            "categoryId": 16, "advancedDailyTypeId": 2, "prize": { "701": 5 },
            "objectives": [ { "stateId": 20, "required": 1, "collected": 0 } ] } ]
        """;

    /// <summary>
    /// With rooms enabled and 3 silver keys on a plus-five day, the job picks the Hard chamber
    /// first (difficultyOrder [2,1]) and fights exactly one room for the UTC day.
    /// </summary>
    [Fact]
    public void RoomFightsOneEligibleChamberOnAPlusFiveDay()
    {
        // Hard passed 13 reaches each difficulty's openFloor 5, so both x801 rooms are open; the
        // disabled policy makes the first run a no-op reported on stdout with exit 0.
        using var standIn = Start(State(13, 0, 3, SilverQuest), Policy.Replace("\"secretRoomsEnabled\":true", "\"secretRoomsEnabled\":false"));
        var (exit, output, error) = Job(standIn, "--doom-tower-room");
        Assert.True(exit == 0, output + error);
        Assert.Contains("doom-tower-rooms: DOOM_TOWER_ROOMS_DISABLED: secret rooms are disabled in the saved policy", output);
        File.WriteAllText(Path.Combine(standIn.Folder, "history", $"{Account}.policy.json"), Policy);

        (exit, output, error) = Job(standIn, "--doom-tower-room", inspect: true);
        Assert.True(exit == 0, output + error);
        Assert.Contains("doom-tower-rooms: rotation=7/3/2 silverKeys=3 plusFiveDay=yes secretRoomsEnabled=yes", output);
        // Room stage is stageBase + 801 (2801, 1801), and the opener stage is stageBase +
        // openFloor (2005, 1005).
        Assert.Contains("doom-tower-rooms: candidate stage 2801 (difficulty 2, chamber 1, opener stage 2005); 2 eligible room(s): 2801 d2 chamber 1; 1801 d1 chamber 1", output);

        (exit, output, error) = Job(standIn, "--doom-tower-room");
        Assert.True(exit == 0, output + error);
        // A room reserves one silver key; the win shows observedSpend 1 against expectedKeys 1.
        Assert.Contains("Doom Tower room: difficulty 2, stage 2801 (chamber 1), one expected silver key; reservation written.", output);
        Assert.Contains("doom-tower-rooms: status=room-won stage=2801 difficulty=2 expectedKeys=1 observedSpend=1", output);
        // One room attempt per UTC day, whichever job asks.
        (exit, _, error) = Desktop(standIn, "doom-tower-secret-room");
        Assert.Equal(3, exit);
        Assert.Contains("DOOM_TOWER_ROOM_DAY_ALREADY_STARTED", error);

        // The win is written twice: as an attempt in the rooms ledger and as a completed row in
        // the silver ledger, since the room was paid in silver keys.
        Assert.Equal("win", Ledger(standIn, "doom-tower-rooms", "attempts")[0].GetProperty("outcome").GetString());
        Assert.Equal("complete", Ledger(standIn, "doom-tower-silver")[0].GetProperty("status").GetString());
        (_, output, _) = Job(standIn, "--doom-tower-room", inspect: true);
        Assert.Contains("silverKeys=4", output);
        // 2801 has dropped out of the candidates; only Normal's 1801 remains.
        Assert.Contains("doom-tower-rooms: candidate stage 1801 (difficulty 1, chamber 1, opener stage 1005); 1 eligible room(s)", output);
        // The day journal is keyed by today's UTC date and lists the Hard room already fought.
        Assert.Contains($"doom-tower-rooms: day journal (1): {DateTime.UtcNow:yyyy-MM-dd} stage 2801 d2", output);
    }

    /// <summary>
    /// Builds a difficulty row of 120 floors: stage id is id × 1000 + floor, every tenth floor is a
    /// boss, and floors up to passed count as passed. The null-forgiving rotationStart lets a test
    /// pass null for a difficulty with no anchor.
    /// </summary>
    private static DoomTowerDifficultyState Row(int id, int passed, string? rotationStart = "2026-01-01T00:00:00Z") =>
        new(id, null, null, rotationStart!, Enumerable.Range(1, 120).Select(floor =>
            new DoomTowerFloor(id * 1000 + floor, floor, floor % 10 == 0, floor <= passed, null)).ToArray(), []);

    /// <summary>
    /// Builds a tower on rotation 7/3/2 with only the given difficulty rows set; everything else is
    /// null or empty, including Background.
    /// </summary>
    private static DoomTowerState Tower(params DoomTowerDifficultyState[] rows) =>
        new(7, 3, 2, null, null, null, null, null, null, null, null, null, null, rows, null, [], null);

    /// <summary>
    /// Derives the schedule straight from a DoomTowerState and the parsed policy, with no process,
    /// to check the per-difficulty numbers the block and boss jobs print.
    /// </summary>
    [Fact]
    public void ScheduleDerivesEachDifficultysBlockAndBossAgainstTheSharedGoldBudget()
    {
        var policy = DoomTowerPolicy.Parse(JsonDocument.Parse(Policy).RootElement);
        // Normal has passed 0 and Hard 13; Hard is listed first in Difficulties because the policy
        // orders it first.
        var schedule = DoomTowerSchedule.Derive(Tower(Row(1, 0), Row(2, 13)), policy);
        var (hard, normal) = (schedule.Difficulties[0], schedule.Difficulties[1]);
        // Hard: next stage 2014, a six-key block 2014..2019, and the boss at 2020 right after it.
        Assert.Equal((2, 2014, 6, 2020), (hard.DifficultyId, hard.NextStageId, hard.Block!.ExpectedGoldKeys, hard.Boss!.StageId));
        Assert.Equal(new DoomTowerScheduleAdvisory(10, 6, true, 3), hard.Advisory);
        // Normal sees only what Hard left: three of its nine first passes, and no boss.
        Assert.Equal(new DoomTowerScheduleAdvisory(3, 3, false, 0), normal.Advisory);
        // LimitToGoldStock(3) keeps the block's first three stages in order, 1001..1003.
        Assert.Equal([1001, 1002, 1003], normal.Block!.LimitToGoldStock(3).Stages.Select(stage => stage.StageId));
        // NextProgression names Hard, the first difficulty in policy order that has work to do.
        Assert.Equal(2, schedule.NextProgression()!.DifficultyId);
        // A difficulty with passes but no rotation-start anchor derives nothing.
        Assert.StartsWith("DOOM_TOWER_ROTATION_START_ABSENT:",
            DoomTowerSchedule.Derive(Tower(Row(1, 4, null)), policy).Difficulties.Single(d => d.DifficultyId == 1).NotDerivableReason);
    }

    /// <summary>
    /// Day numbers come from ObserveGold: the same grant period keeps the day even when gold falls,
    /// and a new period starts the next day. Used(day) sums a pending or lost row's expected keys,
    /// or a complete row's observed spend.
    /// </summary>
    [Fact]
    public void GoldKeyReservationsHoldTheirDayUntilSettledAndANewGrantPeriodStartsTheNext()
    {
        // A fresh temporary directory per test, so each ledger starts with no file.
        var root = Directory.CreateTempSubdirectory("zentatia-doom-tower-").FullName;
        try
        {
            // Opens the ledger on a fresh root; every call reads and writes the account's file,
            // not memory alone.
            var ledger = new DoomTowerBlock.Ledger(root, Account);
            // The first observation starts day 1.
            Assert.Equal(1, ledger.ObserveGold(10, "period-1"));
            // Stage 2014, difficulty 2, 6 expected keys, 10 keys before, pending; the nulls leave
            // the run fields unset.
            var entry = new DoomTowerBlock.Entry(2014, 2, 6, "tower-day-1", 10, "7/3/2", "pending", null!, null, null!);
            ledger.Put(entry);
            // A pending row counts its six expected keys against day 1.
            Assert.Equal(6, ledger.Used(1));
            // Spending within the period keeps the day; the settled row counts what it spent.
            Assert.Equal(1, ledger.ObserveGold(5, "period-1"));
            // Putting a row with the same stage and day replaces the pending one instead of adding
            // a second.
            ledger.Put(entry with { Status = "complete", RunId = Guid.NewGuid().ToString("D"), ObservedSpend = 5, CompletedDayId = "tower-day-1" });
            // One row in total, and day 1 now counts the observed 5, not the expected 6.
            Assert.Equal((1, 5), (ledger.Read().Entries.Length, ledger.Used(1)));
            // A new grant period moves to day 2 even with gold back at 10, and day 2 starts with
            // nothing used.
            Assert.Equal(2, ledger.ObserveGold(10, "period-2"));
            Assert.Equal(0, ledger.Used(2));
            // A lost row on day 2 still counts its six expected keys.
            ledger.Put(entry with { DayId = "tower-day-2", Status = "lost" });
            Assert.Equal(6, ledger.Used(2));
        }
        finally
        {
            // Recursive delete removes the ledger files the test wrote.
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Lockout by the room ledger alone: one defeat does not lock the room, a second defeat within
    /// two hours throws IOException, and a second defeat a day later latches a lockout that ends 48
    /// hours after it.
    /// </summary>
    [Fact]
    public void ASecondRoomDefeatLocksTheRoomOutFor48Hours()
    {
        var root = Directory.CreateTempSubdirectory("zentatia-doom-tower-").FullName;
        try
        {
            // Ledger for room stage 2801 on difficulty 2 under the temporary root.
            var rooms = new DoomTowerRoomLedger(root, Account);
            var first = new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);
            // The first defeat is recorded at a fixed UTC time, so the hour offsets below are
            // exact.
            rooms.RecordDefeat(2801, 2, first);
            Assert.False(rooms.IsLockedOut(2801, first.AddHours(1)));
            // A second defeat two hours after the first is refused with IOException, leaving one
            // defeat recorded.
            Assert.Throws<IOException>(() => rooms.RecordDefeat(2801, 2, first.AddHours(2)));
            var second = first.AddDays(1);
            // A defeat a day after the first is accepted and becomes the latch time.
            rooms.RecordDefeat(2801, 2, second);
            // The latch plus 47 hours is still inside the 48-hour lockout; plus 49 hours is past
            // it.
            Assert.True(rooms.IsLockedOut(2801, second.AddHours(47)));
            Assert.False(rooms.IsLockedOut(2801, second.AddHours(49)));
            // The saved row holds two defeats and the second defeat's time as LatchedUtc.
            Assert.Equal((2, second), (rooms.Read().Rooms[0].Defeats, rooms.Read().Rooms[0].LatchedUtc!.Value));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    /// <summary>The gold-key ledger of tower day 1 with <paramref name="entries"/> (rotation 7/3/2) after <paramref name="lastGold"/> keys.</summary>
    private static void Blocks(StandIn standIn, int lastGold, params (int Stage, int Keys, int GoldBefore, string Status)[] entries)
    {
        // Today's UTC midnight matches State's keyGrantPeriodUtc, so the hand-written ledger is
        // read as the current period's day 1.
        var period = $"{DateTime.UtcNow:yyyy-MM-dd}T00:00:00Z";
        // Every row is difficulty 2, tower-day-1, rotation 7/3/2 with no run or spend, so tests
        // vary only stage, keys, gold before and status.
        var rows = entries.Select(row => $$"""
            {"stageId":{{row.Stage}},"difficulty":2,"expectedKeys":{{row.Keys}},"dayId":"tower-day-1","goldBefore":{{row.GoldBefore}},"rotation":"7/3/2",
            "status":"{{row.Status}}","runId":null,"observedSpend":null,"completedDayId":null,"keyGrantPeriodUtc":"{{period}}"}
            """);
        // Overwrites any ledger the program wrote, with lastGold as the last observed gold.
        File.WriteAllText(Path.Combine(standIn.Folder, "history", $"{Account}.doom-tower-blocks.json"),
            $$"""{"lastGold":{{lastGold}},"day":1,"entries":[{{string.Join(",", rows)}}],"lossLatchedDay":null,"lossLatchedSession":null,"keyGrantPeriodUtc":"{{period}}"}""");
    }

    /// <summary>
    /// Two pending Hard rows on the same day (boss 2020 and block 2014) both fit the current
    /// rotation, so reconcile exits 3 and changes neither.
    /// </summary>
    [Fact]
    public void ReconcileRefusesABossAndAWaveBlockRowOfTheSameDayAsAmbiguous()
    {
        using var standIn = Start(State(25, 3, 0));
        Blocks(standIn, 4, (2020, 1, 4, "pending"), (2014, 6, 4, "pending"));
        var (exit, _, error) = Desktop(standIn, "doom-tower-reconcile");
        Assert.Equal(3, exit);
        Assert.Contains("DOOM_TOWER_FINISH_UNBOUND: no unique saved foreground attempt matches the current rotation.", error);
        // Both rows stay pending, showing the refusal wrote nothing.
        Assert.Equal(["pending", "pending"], Ledger(standIn, "doom-tower-blocks").EnumerateArray().Select(entry => entry.GetProperty("status").GetString()));
    }

    /// <summary>
    /// An "unknown" block row is adopted as complete only when floor progress and the gold debit
    /// agree: floors 14..19 passed, and 10 - 4 = 6 keys spent equals the six reserved.
    /// </summary>
    [Fact]
    public void BlockSettlesAnUnknownReservationFromItsPassedFloorsAndTheMatchingGoldDebit()
    {
        // Hard floors 14..19 show their battles returned (19 fought with no finish triggered); ten keys became four.
        var floors = string.Join(",", Enumerable.Range(14, 5).Select(floor => $$"""
            "{{floor}}": { "status": "returned" }
            """)) + """, "19": { "completedBattles": 1 }""";
        // Only Hard's JSON holds "passed": 19, so the Replace inserts floorBattles into that
        // difficulty alone; the triple braces give a literal brace around the interpolated floors.
        using var standIn = Start(State(19, 4, 0).Replace("\"passed\": 19,", $"\"passed\": 19, \"floorBattles\": {{{floors}}},"));
        // Saved ledger: lastGold 10 and one unknown six-key row from stage 2014.
        Blocks(standIn, 10, (2014, 6, 10, "unknown"));
        var (exit, output, error) = Job(standIn, "--doom-tower-block");
        Assert.True(exit == 0, output + error);
        // The job settles the row first, then goes on to a new block in the same run.
        Assert.Contains("Doom Tower block: unknown reservation for stage 2014 (tower-day-1) adopted as complete from observed floor progress and matching gold-key debit (10 -> 4); 6 reserved floor(s) passed", output);
        // With Hard at its floor-20 boss, the new block is Normal's from 1001, cut to the four
        // keys left.
        Assert.Contains("doom-tower: status=started cause=- stage=1001 difficulty=1 expectedKeys=4", output);
        var entry = Ledger(standIn, "doom-tower-blocks")[0];
        Assert.Equal(("complete", 6), (entry.GetProperty("status").GetString(), entry.GetProperty("observedSpend").GetInt32()));
    }

    /// <summary>
    /// A single pending wave-block row is refused too: reconcile settles only one matching
    /// foreground attempt, and a block row does not qualify, so the row stays pending.
    /// </summary>
    [Fact]
    public void ReconcileRefusesALoneWaveBlockRowAndLeavesItPending()
    {
        using var standIn = Start(State(25, 3, 0));
        Blocks(standIn, 4, (2014, 6, 4, "pending"));
        var (exit, _, error) = Desktop(standIn, "doom-tower-reconcile");
        Assert.Equal(3, exit);
        Assert.Contains("DOOM_TOWER_FINISH_UNBOUND: no unique saved foreground attempt matches the current rotation.", error);
        Assert.Equal("pending", Ledger(standIn, "doom-tower-blocks")[0].GetProperty("status").GetString());
    }

    /// <summary>
    /// The saved silver row for room 2801 began at 3 silver keys, but the read shows 6; a win would
    /// not raise the stock that far, so the row stays unknown.
    /// </summary>
    [Fact]
    public void RoomKeepsAnUnknownChamberRowWhoseStockRoseByMoreThanTheWinSignature()
    {
        // Silver 6 on a plus-five day, against lastSilver 3 in the saved silver ledger.
        using var standIn = Start(State(13, 0, 6, SilverQuest));
        var period = $"{DateTime.UtcNow:yyyy-MM-dd}T00:00:00Z";
        // The row asked for the finish acknowledgement and started an hour ago, so it is past any
        // start in progress and waits only on settlement.
        File.WriteAllText(Path.Combine(standIn.Folder, "history", $"{Account}.doom-tower-silver.json"), $$"""
            {"lastSilver":3,"day":1,"entries":[{"stageId":2801,"difficulty":2,"expectedKeys":1,"dayId":"tower-day-1","goldBefore":3,
            "rotation":"7/3/2","status":"unknown","runId":null,"observedSpend":null,"completedDayId":null,"finishAckRequested":true,
            "bossStartRequestedUtc":"{{DateTime.UtcNow.AddHours(-1):O}}","keyGrantPeriodUtc":"{{period}}"}],"keyGrantPeriodUtc":"{{period}}"}
            """);
        // Only the message and the row's status are checked, not the exit code.
        var (_, output, error) = Job(standIn, "--doom-tower-room");
        Assert.Contains("unknown chamber row for stage 2801 (tower-day-1) was not adopted", output + error);
        Assert.Equal("unknown", Ledger(standIn, "doom-tower-silver")[0].GetProperty("status").GetString());
    }

    /// <summary>
    /// StandIn's background already holds run "old" on stages 1001..1004; when the start answer
    /// names that same run for the new 2014..2019 block, the job must not claim it, so it throws
    /// DOOM_TOWER_START_UNKNOWN and leaves its row unknown.
    /// </summary>
    [Fact]
    public void BlockNeverTakesTheEarlierRunNamedByTheStartAnswerAsItsOwn()
    {
        var root = Directory.CreateTempSubdirectory("zentatia-doom-tower-").FullName;
        try
        {
            // The id of the run already in the background.
            var old = Guid.NewGuid().ToString("D");
            // Ten gold keys (resource 700) and a tower whose Background already carries the old
            // run.
            var account = new AccountState(Account, "StandIn", 60, 0, 0, 0, 0, 0, 0)
            {
                ResourceBalances = [new(700, "", 10)],
                DoomTower = Tower(Row(1, 0), Row(2, 13)) with { Background = new DoomTowerBackground(2, old, 1001, 1004, 4, 4, true, false) },
            };
            // The candidate-state-validated observation wraps the account; the null-forgiving
            // members and empty lists are parts Run does not read here.
            var observation = new ClientObservation(1, null, "", "", true, false, true, true, true, "candidate-state-validated", "", "",
                1, 1, account, null!, null!, null!, null!, [], [], []);
            var ledger = new DoomTowerBlock.Ledger(root, Account);
            // Run takes the account, the policy, a function returning the observation, the step
            // handler used below, the ledger, and further callbacks left empty here.
            var error = Assert.Throws<ChannelException>(() => DoomTowerBlock.Run(Account, DoomTowerPolicy.Parse(JsonDocument.Parse(Policy).RootElement),
                () => observation, () => { }, request => request.Step switch
                {
                    "tower-navigate" => new DoomTowerBlock.Observation("dialog-open", null, null, null, null, null, request.StageId, request.Difficulty, null),
                    "tower-start-block" => new DoomTowerBlock.Observation("started", 1, old, 2014, 2019, true, 2014, 2, null),
                    _ => throw new ChannelException("UNKNOWN_COMMAND", request.Step, false),
                }, ledger, () => { }, _ => { }));
            Assert.Contains("DOOM_TOWER_START_UNKNOWN", error.Message);
            // The reservation was written before the start and is left as the only row, now
            // unknown.
            Assert.Equal("unknown", Assert.Single(ledger.Read().Entries).Status);
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>
    /// A pending row bound to run R over stages 2014..2015 (two keys, six before), while the
    /// background still shows R running: with Hard passed to 15 and gold at 4, the 6 - 4 = 2 debit
    /// matches, so the row settles complete at 2.
    /// </summary>
    [Fact]
    public void ARetainedClimbStillPresentingTheRunningStateSettlesForAccounting()
    {
        var root = Directory.CreateTempSubdirectory("zentatia-doom-tower-").FullName;
        try
        {
            var run = Guid.NewGuid().ToString("D");
            var ledger = new DoomTowerBlock.Ledger(root, Account);
            // BoundBlock ties the pending row to run R and its two stages.
            ledger.Put(new DoomTowerBlock.Entry(2014, 2, 2, "tower-day-1", 6, "7/3/2", "pending", null!, null, null!,
                new DoomTowerBlock.BoundBlock(run, [2014, 2015], false, false, null!, null)));
            // Four gold keys and a background still reporting run R over 2014..2015.
            var account = new AccountState(Account, "StandIn", 60, 0, 0, 0, 0, 0, 0)
            {
                ResourceBalances = [new(700, "", 4)],
                DoomTower = Tower(Row(2, 15)) with { Background = new DoomTowerBackground(1, run, 2014, 2015, 2, 2, true) },
            };
            var observation = new ClientObservation(1, null, "", "", true, false, true, true, true, "candidate-state-validated", "", "",
                1, 1, account, null!, null!, null!, null!, [], [], []);
            // ReconcileRetainedHandedOffRun settles the row from the fresh observation alone, with
            // no process or step handler.
            DoomTowerBlock.ReconcileRetainedHandedOffRun(observation, ledger, Account, _ => { });
            // Settling replaces the pending row, leaving one row.
            var row = Assert.Single(ledger.Read().Entries);
            Assert.Equal(("complete", 2), (row.Status, row.ObservedSpend));
        }
        finally { Directory.Delete(root, true); }
    }
}
