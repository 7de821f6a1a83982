/*
 * Drives the Classic, Tag and Live Arena jobs, Iron Twins and Multi-Battle rewards end to end.
 * Each test starts a StandIn from a JSON state and runs the program either by command-line flags
 * through Run or by desktop requests through Desktop, then checks exit codes, output lines and the
 * files each job leaves in its history directory. Most job tests first show the refusal that comes
 * before settings or a history directory exist, then supply them and run again, so later
 * assertions depend on state that earlier runs changed. The remaining tests call
 * ClassicArenaFarming, ArenaInboxRefills, IronTwins and IronTwinsKeyLedger directly with
 * hand-built snapshots and delegates.
 */
using Xunit;
using ZentaTia.Engine;
using ZentaTia.GameRead;

namespace ZentaTia.Tests;

/// <summary>
/// The arena, Iron Twins and Multi-Battle jobs, run as the program against the stand-in game client,
/// and the rules they rest on: Classic Arena's opponent choice, the inbox refill limits and the Iron
/// Twins key ledger.
/// </summary>
public sealed class ArenaJobTests
{
    /// <summary>
    /// Account id used in every state built here, in every program run, and as the stem of every
    /// history file name, such as the account plus .jsonl or .settings.json.
    /// </summary>
    private const string Account = "4815162342";
    /// <summary>
    /// Used both as the saved settings file and as a desktop request's arenaPolicy. Against the
    /// rows in Classic, the 50000 cap rules out 201 (90000) and the avoid list bars 203. That
    /// leaves 202 (20000) as the weakest eligible row, ahead of 204 (30000).
    /// </summary>
    private const string Rules = """{ "maxOpponentTeamPower": 50000, "avoidChampionIds": [43], "skipAfterLoss": true, "opponentSkipHours": 24, "battleLimit": 2, "useExpiringInboxRefills": true, "additionalInboxRefillsPerDay": 0 }""";

    /// <summary>The account (300 energy, 1200 gems, six fortress keys) at the Bastion, with the state's sections.</summary>
    private static string State(string sections) => $$"""
        {
          "account": { "id": {{Account}}, "name": "Arena", "level": 60, "resources": { "1": 300, "2": 2500000, "4": 1200, "1101": 6 } },
          "openViews": [ { "key": 1, "context": "VillageContext" }, { "key": 2, "context": "VillageHUDContext" } ],
          {{sections}}
        }
        """;

    /// <summary>Four Classic Arena rows (one over the power cap, one fielding the avoided family 40) and a
    /// 10-token refill expiring in six hours.</summary>
    private static string Classic(int tokens) => $$"""
        "classicArena": {
          "tokens": {{tokens}}, "freeRefresh": true,
          "opponents": [
            { "id": 201, "name": "Strong", "teamPower": 90000, "heroTypeIds": [11, 12, 13, 14] },
            { "id": 202, "name": "Weak", "clan": "Kin", "teamPower": 20000, "heroTypeIds": [21, 22] },
            { "id": 203, "name": "Avoided", "teamPower": 10000, "heroTypeIds": [47, 22] },
            { "id": 204, "name": "Middle", "teamPower": 30000, "heroTypeIds": [31] }
          ],
          "refreshPages": [ [ { "id": 301, "name": "Fresh", "teamPower": 15000, "heroTypeIds": [51] } ] ]
        },
        "arenaInbox": [ { "id": 91, "tokens": 10, "expiresUtc": "{{DateTime.UtcNow.AddHours(6):O}}" } ],
        "squads": { "presets": { "102": [1, 2, 3, 4] } }
        """;

    /// <summary>
    /// Iron Twins section with four attempt outcomes and a summon quest at progress 1, 5 shards and
    /// collection 10 of 20. The --summon-daily run later expects progress 3, shards 3 and
    /// collection 12.
    /// </summary>
    private const string Twins = """
        "ironTwins": { "outcomes": ["win", "win", "loss", "win"] },
        "summon": { "questId": 501, "countCollected": 1, "shards": 5, "collectionCount": 10, "collectionCapacity": 20, "reserveCapacity": 5 }
        """;

    /// <summary>Runs one desktop action request against the stand-in's process session.</summary>
    private static (int Exit, string Out, string Err) Desktop(StandIn standIn, string action, string members = "", int version = 1) =>
        standIn.Desktop(Account, action, members, version);

    /// <summary>
    /// Creates the job's history folder under the StandIn folder and exposes it to later program
    /// runs through an environment variable. Its name is the job name upper-cased, with dashes
    /// turned to underscores, so "live-arena-shop" becomes IXLERIX_LIVE_ARENA_SHOP_HISTORY.
    /// </summary>
    private static string History(StandIn standIn, string name)
    {
        var root = Path.Combine(standIn.Folder, name);
        // This must be set before the run that needs it, which is why each desktop test's first
        // request, sent without it, is refused with exit 1.
        standIn.ProgramEnvironment["IXLERIX_" + name.ToUpperInvariant().Replace('-', '_') + "_HISTORY"] = root;
        return Directory.CreateDirectory(root).FullName;
    }

    [Fact]
    public void ClassicArenaInspectsThenFightsTheWeakestAndRefillsFromTheInbox()
    {
        // One token, enough for exactly one fight before an inbox refill is needed.
        using var standIn = StandIn.Start(State(Classic(tokens: 1)));
        var pid = standIn.Pid.ToString();
        // With no settings file yet, even inspection refuses with exit 1.
        var (missing, _, refusal) = standIn.Run(null, "--classic-arena", pid, Account, "--inspect");
        Assert.Equal(1, missing);
        Assert.StartsWith($"CLASSIC_ARENA_UNAVAILABLE: No saved Classic Arena rules for account {Account} under ", refusal);

        // The settings are looked up by account id under artifacts/classic-arena, the same folder
        // that receives the fight log and the refill ledger.
        var root = Directory.CreateDirectory(Path.Combine(standIn.Folder, "artifacts", "classic-arena")).FullName;
        File.WriteAllText(Path.Combine(root, Account + ".settings.json"), Rules);
        // maxPower and limit echo the saved maxOpponentTeamPower and battleLimit; opponent=0 and
        // result=none mean no battle is in progress.
        Assert.Equal("classic-arena: state=bastion tokens=1 battle= opponent=0 result=none maxPower=50000 refills=enabled limit=2\n",
            standIn.Run(null, "--classic-arena", pid, Account, "--inspect").Out);
        // The run spends its single token on 202, then claims inbox item 91 and stops there
        // instead of fighting on.
        var (exit, output, error) = standIn.Run(null, "--classic-arena", pid, Account);
        Assert.True(exit == 0, output + error);
        Assert.Contains("Classic Arena: inbox refill item 91 claimed, +10 tokens.", output);
        Assert.EndsWith("classic-arena: finished; yielded after an inbox refill\n", output);
        // The fight log holds two lines, and the finished fight is on the second.
        var fights = File.ReadAllLines(Path.Combine(root, Account + ".jsonl"));
        Assert.Equal(2, fights.Length);
        Assert.Contains("\"opponentId\":202,\"playerName\":\"Weak\",\"clanName\":\"Kin\"", fights[1]);
        Assert.Contains("\"result\":\"win\"", fights[1]);
        // The refill ledger records the claimed item with its token count and marks it complete.
        Assert.Contains("\"itemId\":91,\"tokens\":10,", File.ReadAllText(Path.Combine(root, Account + ".refills.json")));
        Assert.Contains("\"status\":\"complete\"", File.ReadAllText(Path.Combine(root, Account + ".refills.json")));
        // Tokens read 10: 1 at the start, minus 1 for the fight, plus 10 from item 91.
        Assert.StartsWith("classic-arena: state=bastion tokens=10 ", standIn.Run(null, "--classic-arena", pid, Account, "--inspect").Out);
    }

    [Fact]
    public void ClassicArenaFarmSkipsExcludedOpponentsInstallsThePresetAndYieldsAfterTheFreeRefresh()
    {
        // Two tokens, but the request excludes 202. Of the four rows only 204 (30000) is left, so
        // after one fight nothing is eligible and the run takes the free page refresh.
        using var standIn = StandIn.Start(State(Classic(tokens: 2)));
        // This fragment is appended to the desktop request JSON, which is why it starts with a
        // comma. presetId 102 matches the preset defined in the state.
        const string request = $$"""
            , "excludedOpponentIds": [202], "arenaPolicy": {{Rules}},
            "arenaSquad": { "members": [], "liveScope": "active", "presetId": 102, "liveTags": [] }
            """;
        // Version 4 request; without the history variable the farm refuses with exit 1.
        var (unset, _, refusal) = Desktop(standIn, "classic-arena-farm", request, 4);
        Assert.Equal(1, unset);
        Assert.StartsWith("CLASSIC_ARENA_UNAVAILABLE: The Classic Arena history directory must be supplied", refusal);

        var root = History(standIn, "classic-arena");
        var (exit, output, error) = Desktop(standIn, "classic-arena-farm", request, 4);
        Assert.True(exit == 0, output + error);
        Assert.Contains("\"kind\":\"arena-fight\",\"fight\":{", output);
        Assert.Contains("Classic Arena: no eligible opponents; using the game's free page refresh.", output);
        // The yield reason is refresh, so the run ends once the free refresh is used.
        Assert.Contains("summary|{\"kind\":\"arena-yield\",\"reason\":\"refresh\"}", output);
        Assert.Contains("classic-arena: finished\n", output);
        Assert.Contains("\"opponentId\":204,", File.ReadAllLines(Path.Combine(root, Account + ".jsonl"))[^1]);
        // The desktop request carried its own policy, so the settings file is written only now, to
        // let --inspect run. Tokens read 1: two minus the one fight.
        File.WriteAllText(Path.Combine(root, Account + ".settings.json"), Rules);
        Assert.StartsWith("classic-arena: state=bastion tokens=1 ", standIn.Run(null, "--classic-arena", standIn.Pid.ToString(), Account, "--inspect").Out);
    }

    [Fact]
    public void TagArenaFarmPlaysSeriesOnTheStagedTeamsUntilTheFirstLoss()
    {
        // Ten rows with ids 401 to 410, team power 10000 times the row number, and three
        // single-hero teams each. The 50000 cap keeps only rows 1 to 5 in play.
        var board = string.Join(",", Enumerable.Range(1, 10).Select(row =>
            $$"""{ "id": {{400 + row}}, "name": "T{{row}}", "teamPower": {{10000 * row}}, "teams": [[{{10 * row + 1}}], [{{10 * row + 2}}], [{{10 * row + 4}}]] }"""));
        // Three tokens and two outcomes: a three-round win, then a loss.
        using var standIn = StandIn.Start(State($$"""
            "tagArena": { "tokens": 3, "opponents": [{{board}}], "freeRefresh": false, "outcomes": ["win3", "loss"] },
            "squads": { "presets": { "101": [1], "102": [2], "103": [3] } }
            """));
        // presetId is 0, and the three tagPresetIds give one preset per team, matching the three
        // presets in the state.
        const string request = """
            , "tagArenaPolicy": { "maxOpponentTeamPower": 50000, "tokenReserve": 0, "stopAfterLoss": true, "avoidChampionIds": [13] },
            "arenaSquad": { "members": [], "liveScope": "active", "presetId": 0, "liveTags": [], "tagPresetIds": [101, 102, 103] }
            """;
        var (unset, _, refusal) = Desktop(standIn, "tag-arena-farm", request, 4);
        Assert.Equal(1, unset);
        Assert.StartsWith("TAG_ARENA_UNAVAILABLE: The Tag Arena history directory must be supplied", refusal);

        var root = History(standIn, "tag-arena");
        var (exit, output, error) = Desktop(standIn, "tag-arena-farm", request, 4);
        Assert.True(exit == 0, output + error);
        Assert.Contains("tag-arena: finished\n", output);
        var series = File.ReadAllLines(Path.Combine(root, Account + ".jsonl"));
        // Four log lines for two series; the fights sit on the second and fourth lines.
        Assert.Equal(4, series.Length);
        // T1 fields the avoided family 10, so T2 and T3 are played: a 3-round win, then the loss that stops the run.
        Assert.Contains("\"opponentId\":402,", series[1]);
        Assert.Contains("\"result\":\"win\",", series[1]);
        // Each series costs one token.
        Assert.Contains("\"tokensBefore\":3,\"tokensAfter\":2,", series[1]);
        Assert.Contains("\"opponentId\":403,", series[3]);
        Assert.Contains("\"result\":\"loss\",", series[3]);
        // Tokens are now 1 (3 minus two series); with tokenReserve raised to 1, the rerun reports
        // that single observed token.
        Assert.Contains("Tag Arena: 1 observed tokens", Desktop(standIn, "tag-arena-farm", request.Replace("\"tokenReserve\": 0", "\"tokenReserve\": 1"), 4).Out);
    }

    [Fact]
    public void LiveArenaMatchCollectsARewardOnceAndBuysOneShopRefill()
    {
        // Lobby screen with no tokens and one regular reward, id 7.
        using var standIn = StandIn.Start(State("""
            "liveArena": { "screen": "lobby", "tokens": 0, "rewards": [ { "kind": "regular", "id": 7 } ] }
            """));
        // Builds the liveArenaAction fragment for one step. matchId and revision default to empty
        // and -1, and more appends extra fields such as maxGemRefills.
        static string Step(string step, string matchId = "", int revision = -1, string more = "") =>
            $$""", "liveArenaAction": { "step": "{{step}}", "matchId": "{{matchId}}", "revision": {{revision}}, "tokens": 0, "championIds": []{{more}} }""";
        var refill = Step("buy-shop-refill", more: ", \"maxGemRefills\": 2");
        // A shop refill needs the shop history directory, so it is refused with exit 1 before any
        // purchase.
        var (unset, _, refusal) = Desktop(standIn, "live-arena-match", refill);
        Assert.Equal(1, unset);
        Assert.StartsWith("LIVE_ARENA_UNAVAILABLE: Live Arena shop history directory must be supplied", refusal);

        // Collecting a reward needs no history directory. matchId carries the reward kind and
        // revision carries its id, as the later "no regular reward 7" message shows.
        var collect = Desktop(standIn, "live-arena-match", Step("collect-reward", "regular", 7));
        Assert.True(collect.Exit == 0, collect.Out + collect.Err);
        Assert.Contains("live-arena: step=collect-reward confirmed", collect.Out);
        var again = Desktop(standIn, "live-arena-match", Step("collect-reward", "regular", 7));
        // Exit 3 on the repeat: reward 7 is no longer in the lobby, so it cannot be collected
        // twice.
        Assert.Equal(3, again.Exit);
        Assert.Contains("no regular reward 7 waits in the lobby", again.Out);

        var root = History(standIn, "live-arena-shop");
        var (exit, output, error) = Desktop(standIn, "live-arena-match", refill);
        Assert.True(exit == 0, output + error);
        // First refill price: 15 gems for 5 tokens.
        Assert.Contains("summary|{\"kind\":\"live-arena-shop-refill\",\"gems\":15,\"tokens\":5,", output);
        // Exactly one confirmed purchase record, whose name ends in -0, is left in the shop
        // history.
        Assert.Single(Directory.GetFiles(root, Account + ".live-shop-*-0.json.confirmed"));
        // After the purchase, a find-opponent step is confirmed.
        Assert.Contains("live-arena: step=find-opponent confirmed", Desktop(standIn, "live-arena-match", Step("find-opponent")).Out);
    }

    [Fact]
    public void IronTwinsRunsEachFormAndSettlesItsKeyLedger()
    {
        using var standIn = StandIn.Start(State(Twins));
        var root = History(standIn, "iron-twins");
        // The saved policy enables the job but not Sunday key purchases, hence
        // sundayRefill=not-armed below.
        File.WriteAllText(Path.Combine(root, Account + ".policy.json"), """{ "enabled": true, "purchaseSundayKeys": false }""");
        // Builds the --iron-twins arguments for this process and account, followed by any flags.
        string[] Twin(params string[] flags) => ["--iron-twins", standIn.Pid.ToString(), Account, .. flags];
        // --prepare together with --finish is a usage error, exit 2.
        var (usage, _, _) = standIn.Run(null, Twin("--prepare", "--finish"));
        Assert.Equal(2, usage);
        Assert.Equal("iron-twins: state=idle run=- stage=- atBastion=True keys=6 energy=300 gems=1200 sundayRefill=not-armed\n",
            standIn.Run(null, Twin("--inspect")).Out);
        Assert.EndsWith("Observed super-raids.\n", standIn.Run(null, Twin("--prepare")).Out);

        // --start-only hands the run to the game and returns; the key ledger keeps a pending entry
        // until a later read settles it.
        var (exit, output, error) = standIn.Run(null, Twin("--start-only"));
        Assert.True(exit == 0, output + error);
        Assert.Contains("Sent start-background; waiting for game state.", output);
        Assert.Matches("iron-twins: background run=[0-9a-f-]{36} stage=15 handed off at the Bastion", output);
        Assert.Contains("\"status\":\"pending\"", File.ReadAllText(Path.Combine(root, Account + ".iron-twins-keys.json")));

        // A plain run finishes the handed-off run first; seven attempts spent the six keys, so none is started.
        (exit, output, error) = standIn.Run(null, Twin());
        Assert.Equal(1, exit);
        Assert.Contains("Iron Twins rewards are confirmed collected for this run.", output);
        // observedSpend=6 equals the six keys the state started with, and no gems went to refills.
        Assert.Matches("iron-twins-keys: run=[0-9a-f-]{36} status=complete observedSpend=6 refillGems=0", output);
        Assert.StartsWith("IRON_TWINS_UNAVAILABLE: IRON_TWINS_NO_KEYS:", error);
        Assert.Contains("\"status\":\"complete\"", File.ReadAllText(Path.Combine(root, Account + ".iron-twins-keys.json")));

        (exit, output, error) = standIn.Run(null, Twin("--finish", "--summon-daily"));
        Assert.True(exit == 0, output + error);
        Assert.EndsWith("summon: state=complete quest=501 progress=3/3 shards=3 collection=12/20 reserve=0/5 destination=collection\n", output);
        // After the finished run and the summons, the account is away from the Bastion with keys
        // 0, and energy has fallen from 300 to 160.
        Assert.Matches("iron-twins: state=rewards-collected run=[0-9a-f-]{36} stage=15 atBastion=False keys=0 energy=160 gems=1200 ",
            standIn.Run(null, Twin("--inspect")).Out);

        // Preparation leaves pending rewards alone: it refuses after the one inspection.
        var steps = new List<string>();
        // Calls IronTwins.Run directly with a step delegate that always answers rewards-pending
        // and with startBackground false; it throws a ChannelException coded
        // NAV_PRECONDITION_UNMET.
        Assert.Equal("NAV_PRECONDITION_UNMET", Assert.Throws<ChannelException>(() => IronTwins.Run(
            step => { steps.Add(step); return "rewards-pending"; }, () => { }, () => { }, _ => { }, startBackground: false)).Code);
        Assert.Equal(["inspect"], steps);
    }

    [Fact]
    public void IronTwinsKindInstallsTheSquadAndArmsTheSundayRefill()
    {
        using var standIn = StandIn.Start(State(Twins));
        var root = History(standIn, "iron-twins");
        // Request fragment that names the bot session, asks for Sunday keys and gives a two-member
        // squad for preset 1102.
        const string request = """
            , "botSession": "s1", "sundayKeys": true,
            "ironTwinsSquad": { "presetId": 1102, "members": [ { "heroId": 11, "artifactIds": [501, 502] }, { "heroId": 12, "artifactIds": [] } ] }
            """;
        // Version 3 request; without the saved policy file it is refused with exit 1, even though
        // the request itself asks for Sunday keys.
        var (missing, _, refusal) = Desktop(standIn, "iron-twins", request, 3);
        Assert.Equal(1, missing);
        Assert.StartsWith($"IRON_TWINS_UNAVAILABLE: No saved Iron Twins policy for account {Account}", refusal);

        // The saved policy now allows Sunday purchases.
        File.WriteAllText(Path.Combine(root, Account + ".policy.json"), """{ "enabled": true, "purchaseSundayKeys": true }""");
        var (exit, output, error) = Desktop(standIn, "iron-twins", request, 3);
        Assert.True(exit == 0, output + error);
        Assert.Contains("\"botSession\":\"s1\"", output);
        // expectedKeys equals keysBefore (6) while refillArmed is true.
        Assert.Contains("\"expected\":{\"keysBefore\":6,\"expectedKeys\":6,\"refillArmed\":true}", output);
        var ledger = File.ReadAllText(Path.Combine(root, Account + ".iron-twins-keys.json"));
        // The ledger stores the arming flag together with the process start time.
        Assert.Contains("\"refillArmed\":true,\"processStartedUtc\":", ledger);
        // On a UTC Sunday the game's refill buys six more keys, so the balances are left out.
        Assert.Matches("iron-twins: state=background-complete run=[0-9a-f-]{36} stage=15 atBastion=True keys=",
            standIn.Run(null, "--iron-twins", standIn.Pid.ToString(), Account, "--inspect").Out);
    }

    [Fact]
    public void MultibattleRewardsHoldsAnUnreadableLedgerThenCollectsAndRetiresTheRun()
    {
        var run = Guid.NewGuid().ToString("D");
        // A finished background run for stage 2110015 is waiting for its rewards.
        using var standIn = StandIn.Start(State($$"""
            "ironTwins": { "stageId": 2110015, "run": { "runId": "{{run}}", "stageId": 2110015, "state": "complete" } }
            """));
        var root = History(standIn, "iron-twins");
        var ledger = Path.Combine(root, Account + ".iron-twins-keys.json");
        // A single brace is unreadable JSON. multibattle-rewards then holds with exit 3 instead of
        // collecting without accounting.
        File.WriteAllText(ledger, "{");
        var (held, _, pending) = Desktop(standIn, "multibattle-rewards");
        Assert.Equal(3, held);
        Assert.StartsWith("MULTIBATTLE_REWARDS_ACCOUNTING_PENDING: Iron Twins: ", pending);

        // With the ledger removed, iron-twins-finish collects the run.
        File.Delete(ledger);
        var (exit, output, error) = Desktop(standIn, "iron-twins-finish");
        Assert.True(exit == 0, output + error);
        Assert.Contains($"multibattle-rewards: collected run={run} stage=2110015", output);
        Assert.Contains($$"""background-resolution|{"action":"multibattle-rewards","runId":"{{run}}","stageId":2110015,"status":"collected",""", output);
        // A second multibattle-rewards call on the same run reports it as retired.
        Assert.Contains($$"""background-resolution|{"action":"multibattle-rewards","runId":"{{run}}","stageId":2110015,"status":"retired",""",
            Desktop(standIn, "multibattle-rewards").Out);
    }
    [Fact]
    public void ClassicArenaFightsTheWeakestEligibleOpponent()
    {
        // 1 is over the power cap, 2 fields the avoided family 40, 5 beat this account an hour ago.
        var policy = new ClassicArenaPolicy(50_000, [43], true, 24, 1);
        // Opponent row whose first two fields are both the id, with name p plus the id, the given
        // power and the hero ids.
        static ArenaOpponent Row(long id, int power, params int[] heroes) => new((int)id, id, "p" + id, power, 0, heroes, null, null, 0, 0);
        var list = new ArenaListSnapshot(false, [Row(1, 60_000, 11), Row(2, 9_000, 47, 12), Row(3, 30_000, 12), Row(4, 25_000, 13),
            Row(5, 10_000, 14)], true);
        var now = DateTimeOffset.UtcNow;
        // With skipAfterLoss on and 24 skip hours, this one-hour-old loss keeps 5 out. That leaves
        // 3 and 4, and 4 (25000) is weaker than 3 (30000).
        var history = new List<ClassicArenaBattle>
        {
            new("old", 7, 5, "p5", "", 10_000, [14], now.AddHours(-2), now.AddHours(-1), "loss"),
        };
        var (screen, steps) = ("bastion", new List<string>());
        // Simulates the screens: open and finish go to list, select to selected, start to running,
        // and inspect while running to result. Every other step leaves the screen unchanged.
        ClassicArenaFarming.State Step(string step, long opponent)
        {
            steps.Add(step + (opponent > 0 ? ":" + opponent : ""));
            screen = (step, screen) switch
            {
                ("open" or "finish", _) => "list",
                ("select", _) => "selected",
                ("start", _) => "running",
                ("inspect", "running") => "result",
                _ => screen,
            };
            // Opponent reads 0 on the list screen, win appears only on the result screen, and
            // battle id b1 never changes.
            return new(screen, "b1", screen == "list" ? 0 : opponent, screen == "result" ? "win" : "none", 5);
        }

        // History is handed out as a copy and appended through history.Add, so its last entry is
        // the battle the run recorded.
        ClassicArenaFarming.Run(7, policy, () => list, Step, () => { }, () => [.. history], history.Add, () => { }, _ => { });

        // Only one fight: the steps end at finish:4 with no second select.
        Assert.Equal(["open", "inspect", "select:4", "start:4", "inspect:4", "finish:4"], steps);
        Assert.Equal(("win", 4L), (history[^1].Result, history[^1].OpponentId));
    }

    [Fact]
    public void InboxRefillsTakeExpiringItemsFirstAndOthersWithinTheDailyAllowance()
    {
        long now = DateTime.UtcNow.Ticks, hour = TimeSpan.TicksPerHour;
        // Reset is five hours away: soon expires before it (2 h), while later and last expire
        // after it (72 h and 96 h).
        var reset = (now + 5 * hour).ToString();
        ArenaInboxRefills.Item soon = new(1, 5, now + 2 * hour), later = new(2, 10, now + 72 * hour), last = new(3, 5, now + 96 * hour);
        // The items are listed as later, soon, last, so choosing soon first must come from its
        // expiry, not its position.
        var snapshot = new ArenaInboxRefills.Snapshot(0, now, reset, [later, soon, last]);
        ArenaInboxRefills.Usage Used(ArenaInboxRefills.Item item, string status) =>
            new(item.Id, item.Tokens, item.ExpiresTicks, reset, ArenaInboxRefills.Expiring(item, now), status);
        // Only the expiring switch and the daily additional allowance vary between these policies.
        ClassicArenaPolicy Policy(bool expiring, int additional) => new(50_000, [], false, 24, 0, expiring, additional);

        // With expiring refills on, soon, the item expiring before reset, is taken first.
        Assert.Equal(soon, ArenaInboxRefills.Select(snapshot, Policy(true, 1), []));
        // Once soon is complete, later is taken as the day's one additional refill.
        Assert.Equal(later, ArenaInboxRefills.Select(snapshot, Policy(true, 1), [Used(soon, "complete")]));
        // One additional refill a day: a confirmed one uses it up; an unresolved claim holds its item and counts.
        Assert.Null(ArenaInboxRefills.Select(snapshot, Policy(true, 1), [Used(soon, "complete"), Used(later, "complete")]));
        // Allowance 2 with later unknown: later is held and counts as one, and soon is passed over
        // with expiring refills off, which leaves last.
        Assert.Equal(last, ArenaInboxRefills.Select(snapshot, Policy(false, 2), [Used(later, "unknown")]));
        // With allowance 1, the unknown claim already uses it up.
        Assert.Null(ArenaInboxRefills.Select(snapshot, Policy(false, 1), [Used(later, "unknown")]));
        // A not-executed claim neither holds its item nor counts, so later is offered again.
        Assert.Equal(later, ArenaInboxRefills.Select(snapshot, Policy(false, 1), [Used(later, "not-executed")]));
    }

    [Fact]
    public void IronTwinsKeyLedgerMeasuresSpendAndHoldsAnUnresolvedReservation()
    {
        var root = Directory.CreateTempSubdirectory("zentatia-iron-twins-").FullName;
        try
        {
            // Ledger rooted in a temporary folder that the finally block deletes.
            var ledger = new IronTwinsKeyLedger(root, 7);
            var now = DateTimeOffset.UtcNow;
            string first = Guid.NewGuid().ToString("D"), second = Guid.NewGuid().ToString("D");
            ledger.Observe(6, now);
            // Reserves stage 15 with the 6 observed keys; a second reservation is refused while
            // this one is unresolved.
            ledger.Reserve(15, 6, 6);
            Assert.StartsWith("IRON_TWINS_UNRESOLVED_RESERVATION:", Assert.Throws<IOException>(() => ledger.Reserve(15, 6, 6)).Message);
            // A refill-armed run: the 150-gem refill adds six keys to what the run could spend.
            ledger.BindBackgroundRun(first, 15, 1000, true);
            // Fresh read of 0 keys and 850 gems. Spend is 12 (the 6 held plus the 6 the refill
            // bought), refill gems are 150 (1000 minus 850), and the window moves to 2.
            var settled = ledger.ReconcileFromFreshRead(0, 850, now, null, "", true, first)!;
            Assert.Equal(("complete", 12, 150, 2), (settled.Status, settled.ObservedSpend!.Value, settled.RefillGems, ledger.Read().Window));

            // Keys above what the run started with regenerated unseen: the spend stays unknown until the day turns.
            ledger.Reserve(15, 2, 2);
            ledger.BindBackgroundRun(second, 15, 850, false);
            // Bound with 2 keys but read back with 5, more than the run started with, so the spend
            // cannot be measured.
            Assert.Equal("unknown", ledger.ReconcileFromFreshRead(5, 850, now, null, "", true, second)!.Status);
            // The unknown entry keeps holding its reservation.
            Assert.Throws<IOException>(() => ledger.Reserve(15, 5, 5));
            // Observing a day later releases it, and the window restarts at 1.
            var tomorrow = ledger.Observe(6, now.AddDays(1));
            Assert.Equal(("released", 1), (tomorrow.Entries[^1].Status, tomorrow.Window));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void TagArenaFarmRefillsFromTheInboxThenFromTheShopAndFightsOn()
    {
        var board = string.Join(",", Enumerable.Range(1, 10).Select(row =>
            $$"""{ "id": {{400 + row}}, "name": "T{{row}}", "teamPower": {{10000 * row}}, "teams": [[{{10 * row + 1}}], [{{10 * row + 2}}], [{{10 * row + 4}}]] }"""));
        // Zero tokens, a 5-token inbox item marked for the tag arena, and five wins followed by a
        // loss.
        using var standIn = StandIn.Start(State($$"""
            "tagArena": { "tokens": 0, "opponents": [{{board}}], "freeRefresh": false, "outcomes": ["win", "win", "win", "win", "win", "loss"] },
            "arenaInbox": [ { "id": 92, "tokens": 5, "expiresUtc": "{{DateTime.UtcNow.AddHours(6):O}}", "arena": "tag" } ],
            "squads": { "presets": { "101": [1], "102": [2], "103": [3] } }
            """));
        // The 200000 cap admits every row, and one gem refill is allowed per reset.
        const string request = """
            , "tagArenaPolicy": { "maxOpponentTeamPower": 200000, "tokenReserve": 0, "stopAfterLoss": true, "useExpiringInboxRefills": true, "maxGemRefillsPerReset": 1 },
            "arenaSquad": { "members": [], "liveScope": "active", "presetId": 0, "liveTags": [], "tagPresetIds": [101, 102, 103] }
            """;
        var root = History(standIn, "tag-arena");
        // First run: with no tokens, it claims item 92 and yields.
        var (exit, output, error) = Desktop(standIn, "tag-arena-farm", request, 4);
        Assert.True(exit == 0, output + error);
        Assert.Contains("Tag Arena: inbox refill item 92 claimed, +5 tokens.", output);
        Assert.Contains("summary|{\"kind\":\"tag-arena-yield\",\"reason\":\"refill\"}", output);

        // The five inbox tokens are spent; with the inbox empty, one refill is bought at the first price.
        (exit, output, error) = Desktop(standIn, "tag-arena-farm", request, 4);
        Assert.True(exit == 0, output + error);
        // The last inbox token is spent, 1 down to 0.
        Assert.Contains("\"tokensBefore\":1,\"tokensAfter\":0,", output);
        Assert.Contains("summary|{\"kind\":\"tag-arena-shop-refill\",\"gems\":15,\"tokens\":10,", output);
        // The purchase record sits in a shop-*-0.json file and is confirmed.
        Assert.Contains("\"status\":\"confirmed\"", File.ReadAllText(Assert.Single(Directory.GetFiles(root, Account + ".shop-*-0.json"))));

        (exit, output, error) = Desktop(standIn, "tag-arena-farm", request, 4);
        Assert.True(exit == 0, output + error);
        // Third run fights on the bought tokens, 10 down to 9.
        Assert.Contains("\"tokensBefore\":10,\"tokensAfter\":9,", File.ReadAllLines(Path.Combine(root, Account + ".jsonl"))[^1]);
    }
}
