/*
 * Runs the built program against a StandIn game process to drive the Cursed City, Faction Wars,
 * dungeon replay and potion mix jobs. Each job is reached two ways: as a direct flag through Job,
 * or as a desktop-action request through Desktop, which names the process by pid and start time.
 * Job tests seed settings, ledger and journal files under a folder whose path the program learns
 * from its environment. They then check the exit code (0 noop, 1 inspect refusal, 2 usage, 3
 * blocked), the last line printed and what the files hold afterwards. The second class calls the
 * rule code directly: FactionWarsBattle.Select on a fixed Crypt model, CursedCityDailyCli.RunVisit
 * with an in-memory client, and PotionMixPolicy validation.
 */
using System.Text.Json;
using Xunit;
using ZentaTia.Engine;
using ZentaTia.Engine.Cli;
using ZentaTia.GameRead;

namespace ZentaTia.Tests;

/// <summary>
/// The Cursed City, Faction Wars, dungeon replay and potion mix jobs run as the program against the
/// stand-in. Their model reads (the city model, the Crypt stages and views, the dungeon stages and
/// views, the potion recipes) admit only the real builds, so on the stand-in each job ends in that
/// reader's refusal; what comes before it runs for real: the settings and journals, the Cursed City
/// views and the result dismissal, the journaled potion mix's readback.
/// </summary>
public sealed class DungeonModesJobTests
{
    /// <summary>
    /// Must equal the account id in Start's state and in every desktop request; the inspect tests
    /// use 77 as an account that matches neither.
    /// </summary>
    private const long Account = 4815162342;
    /// <summary>
    /// Desktop's default botSession; the dungeon replay journal records it as the attempt's
    /// activation, and the Faction Wars test contrasts it with another session string.
    /// </summary>
    private const string Session = "6f1c2a52-1b1e-4c55-9d0a-3f7f2a1b9c10";
    /// <summary>
    /// The battle id shown on the StandIn's Cursed City finish screen; once the defeat is settled,
    /// the ledger row's finishId must carry it.
    /// </summary>
    private const string Battle = "0b6f5c1e-4a0a-4f7e-9a55-2f0d3c1b7e21";
    /// <summary>
    /// The potion attempt id the StandIn reports as pending, so a journal entry naming it is held
    /// rather than read back.
    /// </summary>
    private const string Mix = "5d0c7e8e-0f63-4c1f-b1a4-6f7a53c1d0a2";

    /// <summary>
    /// In a $$ raw string only doubled braces interpolate, so single braces stay literal JSON. The
    /// state leaves Cursed City on its finish screen for stage 10012002 at rotation 12, difficulty
    /// 2, which is the target of the Cursed City ledger row. Its resources 121, 122 and 2 are the
    /// stocks the potion journal records.
    /// </summary>
    private static StandIn Start() => StandIn.Start($$"""
        {
          "account": { "id": {{Account}}, "name": "StandIn", "level": 60,
                       "resources": { "1": 130, "2": 2500000, "4": 1200, "121": 40, "122": 2, "503": 12, "1301": 3 } },
          "openViews": [{ "key": 1032, "context": "VillageContext" }],
          "cursedCity": {
            "rotation": 12, "difficulty": 2, "screen": "finish", "open": [10012002, 10022001], "cleared": [10012001],
            "keyBosses": [10042025], "finish": { "battleId": "{{Battle}}", "stageId": 10012002, "result": 2 }
          },
          "factionWars": { "stages": { "5032005": { "wins": 3 } } },
          "dungeons": { "stages": { "2069003": { "wins": 7, "defeats": 1 } } },
          "potionMix": { "attempts": { "{{Mix}}": "pending" } }
        }
        """);

    /// <summary>
    /// Puts the flag first and the StandIn's pid second, then any further arguments; the first
    /// argument of Run, null here, is where Desktop passes its request text instead.
    /// </summary>
    private static (int Exit, string Out, string Err) Job(StandIn standIn, string flag, params string[] rest) =>
        standIn.Run(null, [flag, standIn.Pid.ToString(), .. rest]);

    /// <summary>
    /// Sends a version 1 request through --desktop-action naming the pid, the process start time in
    /// round-trip O format, the account, the action and the bot session.
    /// </summary>
    private static (int Exit, string Out, string Err) Desktop(StandIn standIn, string action, string session = Session) =>
        standIn.Run($$"""
            {"version":1,"pid":{{standIn.Pid}},"startedUtc":"{{Started(standIn):O}}","accountId":{{Account}},"action":"{{action}}","botSession":"{{session}}"}
            """, "--desktop-action");

    /// <summary>
    /// Converts the process creation file time to UTC; .Value throws InvalidOperationException if
    /// no creation time was read.
    /// </summary>
    private static DateTime Started(StandIn standIn) => DateTime.FromFileTimeUtc(ProcessGate.CreationFileTime(standIn.Pid)!.Value);

    /// <summary>The account's files root under the stand-in's folder, named to the program by <paramref name="variable"/>.</summary>
    private static string Root(StandIn standIn, string variable)
    {
        // CreateDirectory returns the existing folder on a repeat call, so calling Root again for
        // the same variable reuses it.
        var root = Directory.CreateDirectory(Path.Combine(standIn.Folder, variable)).FullName;
        // Set before the next Run, so the program resolves that job's settings, ledgers and
        // journals under this folder.
        standIn.ProgramEnvironment[variable] = root;
        return root;
    }

    private static void Ends((int Exit, string Out, string Err) run, int exit, string line)
    {
        // The combined output is the failure message, so a wrong exit code shows what the program
        // printed.
        Assert.True(run.Exit == exit, run.Out + run.Err);
        // Appending the newline requires the expected text to end a line in either stream rather
        // than sit inside one.
        Assert.Contains(line + Environment.NewLine, run.Out + run.Err);
    }

    [Fact]
    public void CursedCityInspectStopsAtTheCityModelRefusal()
    {
        using var standIn = Start();
        const string refusal = "CURSED_CITY_READ_UNAVAILABLE: CURSED_CITY_BUILD_UNSUPPORTED: the Sintranos layout is not admitted for this build.";
        // With no account argument and with the matching one, the job reaches the city model read
        // and fails with exit 1.
        Ends(Job(standIn, "--cursed-city-inspect"), 1, refusal);
        Ends(Job(standIn, "--cursed-city-inspect", Account.ToString()), 1, refusal);
        // An account that is not the StandIn's gets the snapshot mismatch refusal instead of the
        // layout refusal.
        Ends(Job(standIn, "--cursed-city-inspect", "77"), 1,
            "CURSED_CITY_READ_UNAVAILABLE: The validated snapshot does not match the Cursed City account, process or admitted build.");
        // Called through Run because Job would insert the real pid; pid 0 is rejected as usage
        // with exit 2, printed on standard error.
        var usage = standIn.Run(null, "--cursed-city-inspect", "0");
        Assert.Equal((2, "Usage: --cursed-city-inspect <pid> [accountId]" + Environment.NewLine), (usage.Exit, usage.Err));
    }

    [Fact]
    public void CursedCityDailyDismissesTheShownDefeatOnItsReservationThenStopsAtTheModelRefusal()
    {
        using var standIn = Start();
        var root = Root(standIn, "IXLERIX_CURSED_CITY_ROOT");
        // No settings file exists in the root yet, so the job treats the mode as off and exits 0.
        Ends(Desktop(standIn, "cursed-city-daily"), 0, "cursed-city: status=noop Cursed City is off for this account.");

        // Files are named by account id: one settings file and one attempts ledger.
        File.WriteAllText(Path.Combine(root, $"{Account}.settings.json"), $$"""{"accountId":{{Account}},"enabled":true}""");
        var ledger = Path.Combine(root, $"{Account}.attempts.json");
        // The single row targets exactly the stage shown on the StandIn's finish screen. It is
        // dated today in UTC, records one defeat and still has the reservation pending.
        File.WriteAllText(ledger, $$"""
            [{"target":{"rotation":12,"difficulty":2,"stageId":10012002},"day":"{{DateTime.UtcNow:yyyy-MM-dd}}","defeats":1,"skipped":false,
              "pending":true,"beforeFailures":null,"keysBefore":4,"finishId":null,"dismissRequested":false,"clearQuest":null,"awaitingQuestCredit":false}]
            """);
        const string refusal = "cursed-city: status=blocked CURSED_CITY_BUILD_UNSUPPORTED: the Sintranos layout is not admitted for this build.";
        // The visit dismisses the shown result, then ends blocked with exit 3 at the model read.
        Ends(Desktop(standIn, "cursed-city-daily"), 3, refusal);
        // The defeat settled the reservation as its second defeat today, which holds the stage.
        var row = JsonDocument.Parse(File.ReadAllText(ledger)).RootElement[0];
        // Worked example: defeats goes from 1 to 2, pending clears, finishId takes the Battle id
        // and dismissRequested is set. Two defeats today is one of the holds the rule tests check.
        Assert.Equal((2, false, Battle, true), (row.GetProperty("defeats").GetInt32(), row.GetProperty("pending").GetBoolean(),
            row.GetProperty("finishId").GetString(), row.GetProperty("dismissRequested").GetBoolean()));

        // The stand-in closed the result onto the map, so the next visit goes straight to the model.
        var before = File.ReadAllText(ledger);
        Ends(Desktop(standIn, "cursed-city-daily"), 3, refusal);
        // Byte-for-byte equality shows this visit neither settled the reservation again nor
        // rewrote the ledger.
        Assert.Equal(before, File.ReadAllText(ledger));
    }

    [Fact]
    public void FactionWarsInspectStopsAtTheCryptReadRefusal()
    {
        using var standIn = Start();
        const string refusal = "FACTION_WARS_BATTLE_READ_UNAVAILABLE: FACTION_WARS_BUILD_UNSUPPORTED: the Crypt stage layout is not admitted.";
        Ends(Job(standIn, "--faction-wars-inspect", Account.ToString()), 1, refusal);
        // The four optional arguments are crypt id, difficulty, stage number and key limit, as the
        // usage line names them; with crypt 503 the run still ends at the same refusal.
        Ends(Job(standIn, "--faction-wars-inspect", Account.ToString(), "503", "2", "5", "10"), 1, refusal);
        // Account 77 fails the account, process or build check with the same exit code 1 but a
        // different message.
        Ends(Job(standIn, "--faction-wars-inspect", "77"), 1,
            "FACTION_WARS_BATTLE_READ_UNAVAILABLE: The Crypt account, process or build is unavailable.");
        // Crypt 504 with the other three values unchanged is refused as usage with exit 2, so the
        // optional arguments are checked for more than being numbers.
        Ends(Job(standIn, "--faction-wars-inspect", Account.ToString(), "504", "2", "5", "10"), 2,
            "Usage: --faction-wars-inspect <pid> <accountId> [<cryptId> <difficulty> <stageNumber> <maxKeys>]");
    }

    [Fact]
    public void FactionWarsDailyTakesTheJournalLockThenStopsAtTheViewsRefusal()
    {
        using var standIn = Start();
        var root = Root(standIn, "IXLERIX_FACTION_WARS_ROOT");
        // With no settings the daily is a noop with exit 0.
        Ends(Desktop(standIn, "faction-wars-daily"), 0, "faction-wars: status=noop Faction Wars is disabled or the account is paused.");

        // One crypt rule: crypt 503, difficulty 2, stage 5 and a daily limit of 10 keys.
        File.WriteAllText(Path.Combine(root, $"{Account}.settings.json"),
            $$"""{"accountId":{{Account}},"enabled":true,"crypts":[{"cryptId":503,"difficultyId":2,"stageNumber":5,"dailyKeyLimit":10}]}""");
        // A botSession of test-session instead of Session is blocked at the session check.
        Ends(Desktop(standIn, "faction-wars-daily", "test-session"), 3,
            "faction-wars: status=blocked Faction Wars requires an active desktop bot session.");
        // With Session the run gets past that check and is blocked at the battle views.
        Ends(Desktop(standIn, "faction-wars-daily"), 3,
            "faction-wars: status=blocked FACTION_WARS_BUILD_UNSUPPORTED: the Crypt battle views are not admitted.");
        // Only the lock file was added beside the settings, so no journal or ledger was written.
        // Order sorts the names so the comparison does not depend on the order GetFiles returns
        // them.
        Assert.Equal(new[] { $"{Account}.lock", $"{Account}.settings.json" }, Directory.GetFiles(root).Select(path => Path.GetFileName(path)).Order());
    }

    [Theory]
    [InlineData("--dungeon-replay-inspect", "DUNGEON_REPLAY_UNAVAILABLE: DUNGEON_BATTLE_BUILD_UNSUPPORTED: the stage catalog is not admitted.")]
    [InlineData("--potion-mix-inspect", "POTION_MIX_UNAVAILABLE: POTION_MIX_BUILD_UNSUPPORTED: recipes are not admitted.")]
    public void DungeonAndPotionInspectsStopAtTheirReadRefusals(string flag, string refusal)
    {
        using var standIn = Start();
        // Both inspects take only pid and account; with the account given, each reaches its build
        // refusal with exit 1.
        Ends(Job(standIn, flag, Account.ToString()), 1, refusal);
        // Without the account, the usage line goes to standard error with exit 2.
        var usage = Job(standIn, flag);
        Assert.Equal((2, $"Usage: {flag} <pid> <accountId>" + Environment.NewLine), (usage.Exit, usage.Err));
    }

    [Fact]
    public void DungeonReplayReadsBackTheJournaledMixThenStopsAtTheirRefusals()
    {
        using var standIn = Start();
        var root = Root(standIn, "IXLERIX_DUNGEON_REPLAY_ROOT");
        // With no settings: noop with exit 0.
        Ends(Desktop(standIn, "dungeon-replay"), 0, "dungeon-replay: status=noop Dungeon replay is disabled or the account is paused.");

        // One stage rule and a potion mix policy. The policy's output 122 is one PotionMixPolicy
        // accepts; the ingredient reserve is 10 and the silver reserve 100000.
        File.WriteAllText(Path.Combine(root, $"{Account}.settings.json"), $$"""
            {"accountId":{{Account}},"enabled":true,"energyReserve":0,"dailyEnergyLimit":60,"stages":[{"regionId":206,"difficultyId":9,"stageNumber":3}],
             "potionMix":{"outputId":122,"ingredientReserve":10,"silverReserve":100000} }
            """);
        // Builds a journal entry tied to Session and this process's start, with a quest deadline
        // of tomorrow's UTC midnight. Its stocks of 40, 2 and 2500000 equal the StandIn's
        // resources 121, 122 and 2. Calling it again with the same id yields the same text, which
        // the last assertion relies on.
        string Attempt(string id) => $$"""
            {"accountId":{{Account}},"id":"{{id}}","activation":"{{Session}}","processStart":"{{Started(standIn):O}}",
             "target":{"accountId":{{Account}},"quest":{"id":77,"deadlineUtc":"{{DateTime.UtcNow.Date.AddDays(1):O}}","count":0,"complete":false},
               "recipe":{"outputId":122,"ingredientId":121,"ingredientCount":10,"silver":20000},"ingredients":40,"output":2,"silver":2500000},"state":0}
            """;
        var journal = Path.Combine(root, $"{Account}.potion.json");
        // The stand-in still has the journaled mix in flight: the visit leaves it and goes on to the battles.
        File.WriteAllText(journal, Attempt(Mix));
        var run = Desktop(standIn, "dungeon-replay");
        // The run still ends blocked at the dungeon views, with exit 3.
        Ends(run, 3, "dungeon-replay: status=blocked The dungeon views are not admitted.");
        // The held mix is reported on standard output in the same run that ends at the dungeon
        // views.
        Assert.Contains("potion-mix: status=held the mix outcome awaits readback.", run.Out);

        // A mix the stand-in never saw is read back against the stocks, which only the real builds show.
        File.WriteAllText(journal, Attempt("9a3e4c21-7d5b-4f0e-8c6a-1b2d3e4f5a6b"));
        // The readback itself needs the recipes, so this run is blocked with the potion mix
        // refusal instead of the dungeon one.
        Ends(Desktop(standIn, "dungeon-replay"), 3, "dungeon-replay: status=blocked POTION_MIX_BUILD_UNSUPPORTED: recipes are not admitted.");
        // The journal is left exactly as written, so the refused readback did not change the
        // entry's state.
        Assert.Equal(Attempt("9a3e4c21-7d5b-4f0e-8c6a-1b2d3e4f5a6b"), File.ReadAllText(journal));
    }
}

/// <summary>The rules those jobs rest on: the Crypt pick, the Cursed City holds and the potion mix policy.</summary>
public sealed class DungeonModesRuleTests
{
    /// <summary>
    /// A fixed UTC instant, so the Crypt schedule's day and validity window are judged against a
    /// known time; moving ValidUntilUtc to an hour before it yields no target.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 15, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Derives crypt, difficulty and stage number from the id's digits: 5032004 gives 5032004 /
    /// 10000 = 503, 5032004 / 1000 % 10 = 2 and 5032004 % 1000 = 4. The first list prices the stage
    /// in its own crypt's key unless priceKey names another crypt.
    /// </summary>
    private static FactionWarsStageObservation Stage(int id, bool passed = true, int priceKey = 0, bool boss = false) =>
        new(id, id / 10000, id / 1000 % 10, id % 1000, 5, boss, passed, 0, 0, 0, [new(priceKey == 0 ? id / 10000 : priceKey, 1)], [],
            [new(id / 10000, 1)], 0, null);

    // Crypts 503 and 505 (with a boss stage) are open; 504 is closed. Each has 12 keys.
    private static readonly FactionWarsBattleObservation Crypts = new(1,
        new("2026-12-15", "2026-12-16T00:00:00Z", [503, 505], null),
        [new(503, "CryptKey503", 12), new(504, "CryptKey504", 12), new(505, "CryptKey505", 12)],
        [Stage(5031001, priceKey: 505), Stage(5031005), Stage(5032004), Stage(5032005, passed: false), Stage(5042001), Stage(5052003, boss: true)]);

    /// <summary>
    /// Calls FactionWarsBattle.Select with the mode enabled. settled is counted against crypt 503
    /// only, and held puts 503 in the held set.
    /// </summary>
    private static FactionWarsBattleTarget? Select(FactionWarsBattleObservation model, bool held = false,
        IReadOnlyList<FactionWarsQuestProgress>? quests = null, int settled = 0, params FactionWarsCryptRule[] rules) =>
        FactionWarsBattle.Select(model, true, rules, new Dictionary<int, int> { [503] = settled },
            held ? new HashSet<int> { 503 } : new HashSet<int>(), Now, quests);

    [Theory]
    [InlineData(503, 0, 0, 10, 0, false, 5032004, 3)] // hardest passed difficulty, then highest stage; tripled on difficulty 2
    [InlineData(503, 1, 5, 10, 0, false, 5031005, 2)] // the named stage, doubled off difficulty 2
    [InlineData(503, 2, 4, 5, 0, false, 5032004, 1)]  // a tripled pair over the daily limit is not boosted
    [InlineData(503, 2, 4, 10, 5, false, 0, 0)]       // a boosted pair over the rest of the day drops the crypt
    [InlineData(503, 2, 5, 10, 0, false, 0, 0)]       // a stage not passed
    [InlineData(503, 1, 1, 10, 0, false, 0, 0)]       // a price in another crypt's key
    [InlineData(504, 0, 0, 10, 0, false, 0, 0)]       // a closed crypt
    [InlineData(503, 0, 0, 10, 0, true, 0, 0)]        // a held crypt
    public void FactionWarsSelectPricesTheRuleStage(int crypt, int difficulty, int stage, int limit, int settled, bool held,
        int stageId, int multiplier)
    {
        // Start keys equal the multiplier and victory keys are twice it, so row 1 expects 3 and 6.
        // Row 1 takes difficulty 2 because 5032004 is passed there, and stage 4 because 5032005 is
        // not. Rows 3 and 4 both leave 5 keys, from a limit of 5 or from 10 with 5 settled. With 5
        // left, row 3 falls back to multiplier 1, while row 4 yields no target.
        var target = Select(Crypts, held, settled: settled, rules: new FactionWarsCryptRule(crypt, difficulty, stage, limit));
        Assert.Equal<(int, int, int, int)?>(stageId == 0 ? null : (stageId, multiplier, 2 * multiplier, multiplier),
            target is null ? null : (target.Stage.StageId, target.StartKeys, target.VictoryKeys, target.Multiplier));
    }

    [Fact]
    public void FactionWarsSelectPutsBossesFirstUnderTheBossObjectiveOnlyOnTodaysSchedule()
    {
        // Both crypts are given automatic rules (difficulty and stage 0); without quests, crypt
        // 503's pick 5032004 wins.
        FactionWarsCryptRule[] rules = [new(503, 0, 0, 10), new(505, 0, 0, 10)];
        Assert.Equal(5032004, Select(Crypts, rules: rules)?.Stage.StageId);
        // With this quest progress entry, whose deadline is tomorrow, the boss stage 5052003 of
        // crypt 505 is chosen first.
        Assert.Equal(5052003, Select(Crypts, quests: [new(5364001, 9, Now.Date.AddDays(1), 1, 0, false)], rules: rules)?.Stage.StageId);
        // The with expressions copy the model with a schedule day other than Now's, which yields
        // no target.
        Assert.Null(Select(Crypts with { Availability = Crypts.Availability with { DayUtc = "2026-12-14" } }, rules: rules));
        // A validity end an hour before Now also yields no target.
        Assert.Null(Select(Crypts with { Availability = Crypts.Availability with { ValidUntilUtc = "2026-12-15T11:00:00Z" } }, rules: rules));
        // With the enabled argument false, nothing is chosen even though the rules are valid.
        Assert.Null(FactionWarsBattle.Select(Crypts, false, rules, new Dictionary<int, int>(), new HashSet<int>(), Now));
    }

    /// <summary>A client on a Cursed City map with no open stage, so a visit only prints each difficulty's holds.</summary>
    private sealed class EmptyMap : CursedCityDailyCli.IClient
    {
        /// <summary>
        /// Starts at 2 and takes the difficulty of each submitted target, so views read after a
        /// Submit reflect the switch.
        /// </summary>
        private int difficulty = 2;
        public long AccountId => 4815162342;
        public bool IsSameProcess() => true;
        /// <summary>
        /// A model with empty stage lists, 3 active keys and account level 60, so no stage is open
        /// on any difficulty.
        /// </summary>
        public (CursedCityObservation City, int? ActiveKeys, int? AccountLevel) ReadModel() =>
            (new(AccountId, 12, 12, null, true, 1, [], [], [], [], [], false, false), 3, 60);
        public CursedCityClearQuest.Progress? ReadClearQuest() => null;
        public CursedCityViews ReadViews() => new([], new(12, difficulty, []), null);
        /// <summary>
        /// The team and quest reads throw IOException; the hold tests expect the visit to end at
        /// the noop status line instead.
        /// </summary>
        public CursedCityTeamObservation ReadTeam() => throw new IOException("no team screen");
        public void Submit(string operation, CursedCityTarget target, int[]? squad, string battleId) => difficulty = target.Difficulty;
        public string QuestStep(AreaQuestClaim.Target target, string step) => throw new IOException("no quests");
    }

    private static string Visit(params string[] rows)
    {
        // Each call gets its own temp folder holding the account's enabled settings and the given
        // rows as its attempts ledger.
        var root = Directory.CreateTempSubdirectory("fam9b").FullName;
        File.WriteAllText(Path.Combine(root, "4815162342.settings.json"), """{"accountId":4815162342,"enabled":true}""");
        File.WriteAllText(Path.Combine(root, "4815162342.attempts.json"), "[" + string.Join(",", rows) + "]");
        var log = new StringWriter();
        // The finally deletes the folder even when RunVisit throws, as it does in the duplicate
        // target test.
        try { CursedCityDailyCli.RunVisit(new EmptyMap(), root, log, () => false); }
        finally { Directory.Delete(root, true); }
        return log.ToString();
    }

    /// <summary>
    /// One ledger row for stage 10012002 on difficulty 2; dayOffset shifts the UTC day, so -1 means
    /// yesterday.
    /// </summary>
    private static string Row(long rotation, int dayOffset, int defeats, bool skipped, bool pending) => $$"""
        {"target":{"rotation":{{rotation}},"difficulty":2,"stageId":10012002},"day":"{{DateTime.UtcNow.AddDays(dayOffset):yyyy-MM-dd}}",
         "defeats":{{defeats}},"skipped":{{(skipped ? "true" : "false")}},"pending":{{(pending ? "true" : "false")}},"beforeFailures":null,
         "keysBefore":3,"finishId":null,"dismissRequested":false,"clearQuest":null,"awaitingQuestCredit":false}
        """;

    [Theory]
    [InlineData(12, -1, 0, false, true, 1)]  // a pending reservation holds across days
    [InlineData(12, 0, 2, false, false, 1)]  // two defeats today hold
    [InlineData(12, 0, 1, false, false, 0)]  // one does not
    [InlineData(12, 0, 0, true, false, 1)]   // a skip today holds
    [InlineData(12, -1, 2, true, false, 0)]  // yesterday's defeats and skip lapse
    [InlineData(11, 0, 2, false, true, 0)]   // another rotation's row holds nothing
    public void CursedCityLedgerHoldsAStage(long rotation, int dayOffset, int defeats, bool skipped, bool pending, int held)
    {
        var output = Visit(Row(rotation, dayOffset, defeats, skipped, pending));
        // held counts the stages held on difficulty 2, the only difficulty the rows target; the
        // noop line follows because EmptyMap opens nothing.
        Assert.Contains($"cursed-city-map: difficulty=2 cleared=0 eclipseKeys=0 open=0 held={held}" + Environment.NewLine, output);
        Assert.EndsWith("cursed-city: status=noop No open, enabled and unheld stage can run on either difficulty." + Environment.NewLine, output);
    }

    /// <summary>
    /// The two rows differ only in defeats, so duplicates are judged by target, and the whole
    /// ledger is refused with IOException.
    /// </summary>
    [Fact]
    public void CursedCityLedgerRefusesADuplicateTarget() =>
        Assert.Equal("Cursed City attempts contain an invalid or duplicate target.",
            Assert.Throws<IOException>(() => Visit(Row(12, 0, 0, false, false), Row(12, 0, 1, false, false))).Message);

    /// <summary>
    /// 9007199254740991 is 2^53 − 1, the largest integer a double holds exactly; one more is
    /// refused, as are negative reserves and output 121.
    /// </summary>
    [Theory]
    [InlineData(122, 10, 100000, true)]
    [InlineData(103, 0, 9007199254740991, true)] // the largest exact silver reserve
    [InlineData(121, 10, 100000, false)]         // not an affinity potion
    [InlineData(122, -1, 100000, false)]
    [InlineData(122, 10, -1, false)]
    [InlineData(122, 10, 9007199254740992, false)]
    public void PotionMixPolicyIsValidOnlyForAnAffinityOutputAndReservesInRange(int output, int ingredients, long silver, bool valid) =>
        Assert.Equal(valid, new PotionMixPolicy(output, ingredients, silver).Valid);
}
