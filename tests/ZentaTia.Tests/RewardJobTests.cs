/*
 * Seeds a StandIn client from JSON sections and runs each job as the program several times against
 * it, so each run sees the state the earlier runs left. The tests check whole output lines and
 * exit codes; the last four call LoyaltyReward, ShopRewards and CampaignQuest directly. Start adds
 * the shared account section. Job puts the process id and Account after a job flag, Desktop sends
 * a --desktop-action request, and Ok requires exit 0 plus each expected line. Exit 2 marks a
 * refused command line; 1 and 3 mark refusals from the job itself.
 */
using Xunit;
using ZentaTia.Engine;

namespace ZentaTia.Tests;

/// <summary>
/// The daily reward, upgrade and Campaign jobs run as the program against the stand-in game
/// client: inspect, a live run and the state it leaves, a second run that finds nothing left, and
/// one harmless mistake each; then the rules these jobs rest on.
/// </summary>
public sealed class RewardJobTests
{
    /// <summary>
    /// This value is above the int range, so the id must travel as a long through the arguments,
    /// the seeded account and the file names built from it: the pause marker, the sell files and
    /// the Campaign files.
    /// </summary>
    private const long Account = 4815162342;

    /// <summary>
    /// The $$ raw string keeps single braces as JSON and interpolates with double braces. In the
    /// jobs' output, resource 1 shows as Campaign energy 200, resource 2 as silver 100000 and
    /// resource 4 as gems 50.
    /// </summary>
    private static StandIn Start(string sections) => StandIn.Start($$"""
        { "account": { "id": {{Account}}, "name": "StandIn", "level": 60, "resources": { "1": 200, "2": 100000, "4": 50 } },
          {{sections}} }
        """);

    /// <summary>Runs <c>flag pid account rest…</c>.</summary>
    private static (int Exit, string Out, string Err) Job(StandIn standIn, string flag, params string[] rest) =>
        standIn.Run(null, [flag, standIn.Pid.ToString(), Account.ToString(), .. rest]);

    /// <summary>Runs one --desktop-action request for the stand-in's process and account.</summary>
    private static (int Exit, string Out, string Err) Desktop(StandIn standIn, string action, string members = "", int version = 1) =>
        standIn.Desktop(Account.ToString(), action, members, version);

    /// <summary>
    /// Both streams form the failure message. Appending the newline means each expected text must
    /// end a printed line, so a line with extra trailing fields fails.
    /// </summary>
    private static void Ok((int Exit, string Out, string Err) run, params string[] lines)
    {
        Assert.True(run.Exit == 0, run.Out + run.Err);
        foreach (var line in lines) Assert.Contains(line + Environment.NewLine, run.Out);
    }

    [Fact]
    public void LoyaltyRewardCollectsTheDayOnce()
    {
        using var standIn = Start("""
            "offers": ["starter-pack"],
            "loyalty": { "programTypeId": 3, "dayId": 12, "dayNumber": 4, "claimCount": 3, "claimable": true, "serverDay": 900 }
            """);
        Ok(Job(standIn, "--loyalty-reward", "--inspect"),
            "loyalty: state=ready program=3 day=12/4 claims=3 claimable=True overlay=False serverDay=900");
        // The live run first closes the one seeded offer popup, then collects; inspect goes from
        // claims=3 claimable=True to claims=4 claimable=False.
        Ok(Job(standIn, "--loyalty-reward"), "close-offers: closed 1 offer popup(s).", "loyalty: settled serverDay=900");
        Ok(Job(standIn, "--loyalty-reward", "--inspect"),
            "loyalty: state=collected program=3 day=12/4 claims=4 claimable=False overlay=False serverDay=900");
        var again = Job(standIn, "--loyalty-reward");
        Ok(again, "loyalty: settled serverDay=900");
        Assert.DoesNotContain("Requested daily login reward collection", again.Out);
        // -i is not a short form of --inspect: it is a usage error, exit 2, with the usage on
        // standard output.
        var (usage, output, _) = Job(standIn, "--loyalty-reward", "-i");
        Assert.Equal(2, usage);
        Assert.Contains("--loyalty-reward", output);
    }

    [Fact]
    public void ShopRewardsClaimsEveryEligibleRewardAndReportsTheUnsupported()
    {
        using var standIn = Start("""
            "shop": { "serverDay": 900,
              "gives": [{ "id": 5, "promoId": 50, "stateId": 2, "free": true, "avail": true, "retention": { "ready": [1, 2] } }],
              "statics": [{ "id": 9, "promoId": 70, "stateId": 8, "progress": { "ready": [3] } }],
              "defs": [{ "promoId": 80, "free": true, "avail": 0 }, { "promoId": 81, "free": true, "avail": 0, "gap": "bingo" }] }
            """);
        // The eligible count of 5 is give 5's two retention keys, plus its free give, plus static
        // promo 70's progress key 3, plus the free def 80. Def 81's bingo gap is reported as
        // unsupported instead.
        const string inspect = "shop-rewards: inspect state=ready account=4815162342 gives=1 statics=1 defs=2 eligible={0} unsupported=bingo";
        Ok(Job(standIn, "--shop-rewards", "--inspect"), string.Format(inspect, 5));
        Ok(Job(standIn, "--shop-rewards"), "shop-rewards: submitted static-progress id=70 key=3; verifying the same item.",
            "shop-rewards: settled claims=5 (give-retention=2 static-retention=0 static-progress=1 free-give=1 free-static=1) unsupported=bingo remaining=0");
        Ok(Job(standIn, "--shop-rewards", "--inspect"), string.Format(inspect, 0));
        Ok(Job(standIn, "--shop-rewards"), "shop-rewards: settled claims=0 (give-retention=0 static-retention=0 static-progress=0 free-give=0 free-static=0) unsupported=bingo remaining=0");
        // Account 77 differs from the seeded account, so the job refuses with exit 1.
        var (exit, _, error) = standIn.Run(null, "--shop-rewards", standIn.Pid.ToString(), "77");
        Assert.Equal(1, exit);
        Assert.Equal("SHOP_REWARDS_UNAVAILABLE: The client account does not match this run or is unreadable." + Environment.NewLine, error);
    }

    [Fact]
    public void PlaytimeRewardsClaimsTheReachedRewardsAndClosesTheMenu()
    {
        using var standIn = Start("""
            "playtime": { "playtimeRegular": 45, "playtimePlarium": 10, "regular": { "1": 10, "2": 30, "3": 60 }, "plarium": { "7": 5 } }
            """);
        // Regular time 45 reaches thresholds 10 and 30 but not 60. The other track's 10 reaches
        // its threshold of 5. So the run claims regular rewards 1 and 2 plus reward 7, three in
        // all.
        Ok(Job(standIn, "--playtime-rewards", "--inspect"), "playtime-rewards: inspect state=ready hasAny=True regular=45m " +
            "plarium=10m received=0/0 allCollected=False/False menuOpen=False rewardsOpen=False");
        Ok(Job(standIn, "--playtime-rewards"), "playtime-rewards: settled claims=3 (regular=1,2 plarium=7) remaining=0");
        // Afterwards received=2/1, and the regular track is not all collected because reward 3
        // still needs 60.
        Ok(Job(standIn, "--playtime-rewards", "--inspect"), "playtime-rewards: inspect state=settled hasAny=False regular=45m " +
            "plarium=10m received=2/1 allCollected=False/True menuOpen=False rewardsOpen=False");
        // A rerun finds nothing reached and unclaimed, so both lists print empty.
        Ok(Job(standIn, "--playtime-rewards"), "playtime-rewards: settled claims=0 (regular= plarium=) remaining=0");
        var (exit, _, error) = standIn.Run(null, "--playtime-rewards", standIn.Pid.ToString(), "77");
        Assert.Equal(1, exit);
        Assert.Equal("PLAYTIME_REWARDS_UNAVAILABLE: Playtime account, session or build changed." + Environment.NewLine, error);
    }

    [Fact]
    public void GemMineWaitsOutAPauseThenCollectsIntoTheAccount()
    {
        using var standIn = Start("""
            "gemMine": { "produced": 30, "collectedAtTicks": 638000000000000000 }
            """);
        Ok(Job(standIn, "--gem-mine", "--inspect"), "gem-mine: inspect state=ready produced=30 gems=50 collectedAtTicks=638000000000000000");
        // ActionPause's marker lives under the temp path, which this run moves into the test's folder.
        standIn.ProgramEnvironment["TMPDIR"] = standIn.Folder;
        // While a file named after the account exists in this folder, the gem-mine job defers
        // instead of collecting.
        var pause = Directory.CreateDirectory(Path.Combine(standIn.Folder, "zentatia-desktop-actions")).FullName;
        File.WriteAllText(Path.Combine(pause, $"{Account}.pause"), "");
        Ok(Job(standIn, "--gem-mine"), "gem-mine: deferred");
        File.Delete(Path.Combine(pause, $"{Account}.pause"));
        // Once the marker is gone the 30 produced gems are collected: gems go from 50 to 80,
        // produced drops to 0, and collectedAtTicks becomes a value starting with a nonzero digit.
        Ok(Job(standIn, "--gem-mine"), "gem-mine: settled collected=30");
        Assert.Matches("gem-mine: inspect state=settled produced=0 gems=80 collectedAtTicks=[1-9]", Job(standIn, "--gem-mine", "--inspect").Out);
        Ok(Job(standIn, "--gem-mine"), "gem-mine: settled collected=0");
        // This account argument is refused as a usage error with exit 2, not with the mismatch
        // exit 1 that the other jobs give for 77.
        Assert.Equal(2, standIn.Run(null, "--gem-mine", standIn.Pid.ToString(), "9007199254740992").Exit);
    }

    [Fact]
    public void CloseOffersClosesEveryPopup()
    {
        using var standIn = Start("""
            "offers": ["starter-pack", "arena-pack"]
            """);
        Ok(Job(standIn, "--close-offers", "--inspect"), "offers: offer");
        Ok(Job(standIn, "--close-offers"), "close-offers: closed 2 offer popup(s).");
        Ok(Job(standIn, "--close-offers", "--inspect"), "offers: clear");
        // With no popups left, the desktop close-offers run prints no close-offers line.
        Assert.DoesNotContain("close-offers:", Desktop(standIn, "close-offers").Out);
        var (exit, _, error) = standIn.Run(null, "--close-offers", standIn.Pid.ToString(), "77");
        Assert.Equal(1, exit);
        Assert.StartsWith("CLOSE_OFFERS_UNAVAILABLE: The client account does not match this run", error);
    }

    [Fact]
    public void QuestClaimAllClaimsTheChosenSectionsThenTheRest()
    {
        // Each quest has one objective needing 3, so quest 3 (collected 1) is unfinished. Each
        // prize is 10 gems of resource 4. Groups 1 and 2 report as the daily and weekly sections.
        static string Quest(int id, int group, int state, int collected) => $$"""
            { "id": {{id}}, "prototypeId": {{100000 + id}}, "stateId": {{state}}, "categoryId": 3, "periodicGroupId": {{group}},
              "opened": "2026-01-01T00:00:00Z", "prize": { "4": 10 }, "objectives": [{ "stateId": 5, "required": 3, "collected": {{collected}} }] }
            """;
        using var standIn = Start($"""
            "quests": [{Quest(1, 1, 30, 3)}, {Quest(2, 1, 20, 3)}, {Quest(3, 1, 20, 1)}, {Quest(4, 2, 30, 3)}]
            """);
        Ok(Job(standIn, "--quest-claim-all", "--inspect"), "quest-claim-all: section=daily step=inspect-menu remaining=1");
        // The members text starts with a comma and adds a sections list, so only daily is claimed:
        // remaining goes from 2 to 0.
        Ok(Desktop(standIn, "quest-claim-all", ""","sections":["daily"]"""), "quest-claim-all: section=daily step=inspect remaining=2",
            "quest-claim-all: section=daily step=inspect remaining=0");
        var rest = Job(standIn, "--quest-claim-all");
        // Without sections the weekly quest is claimed as well, and daily is not claimed again
        // from remaining=2.
        Ok(rest, "quest-claim-all: section=weekly step=inspect remaining=1", "quest-claim-all: section=daily step=inspect-menu remaining=1");
        Assert.DoesNotContain("section=daily step=inspect remaining=2", rest.Out);
        // Three prizes of 10 gems landed in the account.
        Ok(Job(standIn, "--gem-mine", "--inspect"), "gem-mine: inspect state=deferred produced=0 gems=80 collectedAtTicks=0");
        // Naming a section twice makes the request invalid, with exit 2.
        var (exit, _, error) = Desktop(standIn, "quest-claim-all", ""","sections":["daily","daily"]""");
        Assert.Equal(2, exit);
        Assert.StartsWith("ACTION_REQUEST_INVALID: ", error);
    }

    [Fact]
    public void SummonChampionsFillsTheCollectionThenTheReserve()
    {
        using var standIn = Start("""
            "summon": { "questId": 801, "shards": 5, "collectionCount": 10, "collectionCapacity": 11, "reserveCapacity": 5 }
            """);
        // Three summons complete quest 801, taking shards from 5 to 2. The first fills the last
        // collection slot (10 to 11) and the other two go to the reserve (0 to 2), so the
        // destination becomes reserve.
        const string line = "summon: state={0} quest=801 progress={1}/3 shards={2} collection=11/11 reserve={3}/5 destination=reserve";
        Ok(Job(standIn, "--summon-champions", "--inspect"),
            "summon: state=ready quest=801 progress=0/3 shards=5 collection=10/11 reserve=0/5 destination=collection");
        Ok(Job(standIn, "--summon-champions"), string.Format(line, "complete", 3, 2, 2));
        // Once the quest is complete, a rerun spends nothing and prints the same line.
        Ok(Job(standIn, "--summon-champions"), string.Format(line, "complete", 3, 2, 2));
        Assert.Equal(2, Job(standIn, "--summon-champions", "--simulate").Exit);
    }

    [Fact]
    public void MarketShardsInspectsAndTheDesktopRunBuysEachShardOnce()
    {
        using var standIn = Start("""
            "market": { "revision": 41, "offers": [{ "itemId": 3, "kind": 1, "silver": 5000 }, { "itemId": 4, "kind": 2, "silver": 8000 }] }
            """);
        Ok(Job(standIn, "--market-shards", "--inspect"), "market-shards: inspect state=ready revision=41 itemId=3 kind=1 silver=5000");
        // The desktop run buys both shard offers: the one inspect showed, then item 4.
        Ok(Desktop(standIn, "market-shards"), "market-shards: bought itemId=3 kind=1 silver=5000",
            "market-shards: bought itemId=4 kind=2 silver=8000");
        Ok(Job(standIn, "--market-shards", "--inspect"), "market-shards: inspect state=idle revision=41 itemId=0 kind=0 silver=0");
        // Artifact inspect is used here to read silver: 100000 − 5000 − 8000 = 87000.
        Ok(Job(standIn, "--artifact-upgrade", "--inspect"), "artifact: state=no-quest quest=0 artifact=0 revision=0 level=0 " +
            "rank=0 accessory=no silverCost=0 silver=87000 failed=0 progress=0/0");
        // The live market run is not offered on the command line: without --inspect it is a usage
        // error, exit 2, and it runs only as a desktop action.
        Assert.Equal(2, Job(standIn, "--market-shards").Exit);
    }

    [Fact]
    public void TavernUpgradeFeedsThreeLevelOneChampions()
    {
        using var standIn = Start("""
            "tavern": { "questId": 501, "brews": 4, "heroes": [{ "id": 11, "typeId": 1100, "affinity": 2 },
              { "id": 12, "typeId": 1200, "affinity": 1 }, { "id": 13, "typeId": 1300, "affinity": 3 }, { "id": 14, "typeId": 1400, "affinity": 4 }] }
            """);
        Ok(Job(standIn, "--tavern-upgrade", "--inspect"),
            "tavern-upgrade: state=ready quest=501 hero=11 heroType=1100 level=1 affinity=2 brews=4 progress=0/3");
        // Three feeds take the brews from 4 to 1 and complete the quest at 3/3.
        Ok(Job(standIn, "--tavern-upgrade"),
            "tavern-upgrade: state=complete quest=501 hero=13 heroType=1300 level=2 affinity=3 brews=1 progress=3/3");
        var again = Desktop(standIn, "tavern-upgrade");
        Ok(again, "tavern-upgrade: state=complete quest=501 hero=14 heroType=1400 level=1 affinity=4 brews=1 progress=3/3");
        // With the quest complete, the desktop run feeds no further champion.
        Assert.DoesNotContain("tavern-feed", again.Out);
        Assert.Equal(2, Job(standIn, "--tavern-upgrade", "-i").Exit);
    }

    [Fact]
    public void ArenaWeeklyInspectsAndTheDesktopClaimCollects()
    {
        using var standIn = Start("""
            "arenaWeekly": { "classic": { "ready": true, "amount": 1 }, "tag": { "ready": false } }
            """);
        // Before collection, inspect shows amount=0 although the seed holds 1. The desktop claim
        // collects that 1, and inspect then reports collected.
        Ok(Job(standIn, "--arena-weekly-inspect", "classic"), "classic-arena-weekly: ready amount=0");
        Ok(Desktop(standIn, "classic-arena-weekly"), "classic-arena-weekly: collected amount=1");
        Ok(Job(standIn, "--arena-weekly-inspect", "classic"), "classic-arena-weekly: collected amount=1");
        Ok(Desktop(standIn, "tag-arena-weekly"), "tag-arena-weekly: idle amount=0");
        // The mode argument is matched case-sensitively, so Classic is a usage error.
        Assert.Equal(2, Job(standIn, "--arena-weekly-inspect", "Classic").Exit);
    }

    [Fact]
    public void ArtifactAndAccessoryUpgradesRollOnePieceEachForItsSilver()
    {
        using var standIn = Start("""
            "artifacts": { "quests": [{ "id": 601 }, { "id": 602, "accessory": true }],
              "pieces": [{ "id": 31, "rankId": 5, "silverCost": 20000 }, { "id": 32, "rankId": 4, "accessory": true, "silverCost": 9000 }] }
            """);
        const string piece = "artifact: state={0} quest=601 artifact=31 revision={1} level={2} rank=5 accessory=no silverCost=20000 silver={3} failed=0 progress={4}/4";
        Ok(Job(standIn, "--artifact-upgrade", "--inspect"), string.Format(piece, "ready", 0, 0, 100000, 0));
        // One run pays piece 31's silverCost once, taking silver from 100000 to 80000, while the
        // level goes from 0 to 4 and the revision to 1.
        Ok(Job(standIn, "--artifact-upgrade"), string.Format(piece, "complete", 1, 4, 80000, 4));
        // With quest 601 complete, the rerun touches no piece and silver stays at 80000.
        Ok(Job(standIn, "--artifact-upgrade"), "artifact: state=complete quest=601 artifact=0 revision=0 level=0 rank=0 " +
            "accessory=no silverCost=0 silver=80000 failed=0 progress=4/4");
        const string accessory = "artifact: state={0} quest=602 artifact=32 revision={1} level={2} rank=4 accessory=yes silverCost=9000 silver={3} failed=0 progress={4}/4";
        // The last argument is a silver limit. 1000 is below the accessory's cost of 9000, giving
        // above-limit; 10000 covers it, giving ready.
        Ok(Job(standIn, "--accessory-upgrade-inspect", "602", "1000"), string.Format(accessory, "above-limit", 0, 0, 80000, 0));
        Ok(Job(standIn, "--accessory-upgrade-inspect", "602", "10000"), string.Format(accessory, "ready", 0, 0, 80000, 0));
        // Request version 6 carries questId and accessoryUpgrade; the run pays 9000, taking silver
        // from 80000 to 71000.
        Ok(Desktop(standIn, "artifact-upgrade", ""","questId":602,"accessoryUpgrade":true""", 6),
            string.Format(accessory, "complete", 1, 4, 71000, 4));
        Assert.Equal(2, Job(standIn, "--accessory-upgrade-inspect", "602", "0").Exit);
    }

    [Fact]
    public void PostFightGearSellsWhatTheSellFileNamesAndKeepsTheRest()
    {
        using var standIn = Start("""
            "gear": [{ "id": 41, "kindId": 1, "rankId": 2, "rarityId": 1, "setKindId": 1, "sellPrice": 300, "primary": { "kind": 1, "absolute": true } },
                     { "id": 42, "kindId": 1, "rankId": 5, "rarityId": 4, "setKindId": 1, "sellPrice": 900, "primary": { "kind": 1, "absolute": true } }]
            """);
        var root = Directory.CreateDirectory(Path.Combine(standIn.Folder, "sell")).FullName;
        // Under the sell root the job finds files named by the account id: one enabling selling
        // and one holding the sell rules.
        File.WriteAllText(Path.Combine(root, $"{Account}.json"), """{ "enabled": true }""");
        // The rule for the two 1 keys sells rarities 1 and 2 up to rank 3. Piece 41 (rarity 1,
        // rank 2) matches; piece 42 (rarity 4, rank 5) does not.
        File.WriteAllText(Path.Combine(root, $"{Account}.sell-setup.json"),
            """{ "app": "RSL-Xtender", "kind": "sell-setup", "version": 3, "sets": { "1": { "1": { "rules": [{ "rarities": [1, 2], "max_rank": 3 }] } } } }""");
        // With the root variable cleared, the live run refuses with exit 3.
        standIn.ProgramEnvironment[PostFightGearCliRoot] = null;
        var (refused, _, error) = Job(standIn, "--post-fight-gear");
        Assert.Equal(3, refused);
        Assert.Equal("POST_FIGHT_GEAR_UNAVAILABLE: Post-fight gear sell root is not configured." + Environment.NewLine, error);
        // Naming the sell file lets inspect run without the root; it sells nothing, keeps one
        // piece and leaves silver at 100000.
        Ok(Job(standIn, "--post-fight-gear", "--inspect", "--sell-file", Path.Combine(root, $"{Account}.sell-setup.json")),
            "post-fight-gear: state=inspected examined=2 sold=0 kept=1 silverEarned=0 silver=100000");
        standIn.ProgramEnvironment[PostFightGearCliRoot] = root;
        // Selling piece 41 adds its sellPrice: 100000 + 300 = 100300.
        Ok(Job(standIn, "--post-fight-gear"), "post-fight-gear: state=sold examined=2 sold=1 kept=1 silverEarned=300 silver=100300");
        Ok(Job(standIn, "--post-fight-gear"), "post-fight-gear: state=no-gear examined=0 sold=0 kept=0 silverEarned=0 silver=100300");
    }

    /// <summary>
    /// Taking the name from PostFightGearCli.RootEnv keeps the variable cleared and set here the
    /// same as the one the program reads.
    /// </summary>
    private const string PostFightGearCliRoot = ZentaTia.Engine.Cli.PostFightGearCli.RootEnv;

    /// <summary>
    /// Quest 701 needs 3 collections at stage 10712, each costing 8 energy. With 200 energy from
    /// the account, the day costs 24 and leaves 176.
    /// </summary>
    private const string CampaignSections = """
        "campaign": { "questId": 701, "resetId": "2026-01-01T00:00:00Z", "countRequired": 3, "stageId": 10712, "energyCost": 8,
          "heroIds": [1, 2, 3, 4], "screen": "team-selection", "atBastion": false },
        "roster": [{ "id": 1, "grade": 6, "level": 60 }, { "id": 2, "grade": 2, "level": 1 }, { "id": 3, "grade": 2, "level": 5 }, { "id": 4, "grade": 3, "level": 1 }]
        """;

    [Fact]
    public void CampaignDailyWinsTheQuestInOneBackgroundRun()
    {
        using var standIn = Start(CampaignSections);
        const string line = "campaign: state={0} quest=701 progress={1}/3 stage=10712 energy={2} cost=8 battle={3} result={4}";
        Ok(Job(standIn, "--campaign-daily", "--inspect"), string.Format(line, "team-selection", 0, 200, "", "none"));
        // Clearing the history variable must stop the run before any energy is spent.
        standIn.ProgramEnvironment["IXLERIX_CAMPAIGN_HISTORY"] = null;
        var (refused, _, error) = Job(standIn, "--campaign-daily");
        Assert.Equal(1, refused);
        Assert.Equal("CAMPAIGN_LOSS_HISTORY_UNAVAILABLE: IXLERIX_CAMPAIGN_HISTORY is required before Campaign spending." + Environment.NewLine, error);
        standIn.ProgramEnvironment["IXLERIX_CAMPAIGN_HISTORY"] = Path.Combine(standIn.Folder, "campaign");
        // The run prints background-ready first and must end with the collected line: progress
        // 3/3, energy 200 − 3 × 8 = 176, a battle id of 32 hex digits, and a win.
        var run = Job(standIn, "--campaign-daily");
        Ok(run, string.Format(line, "background-ready", 0, 200, "", "none"));
        Assert.Matches(string.Format(line, "collected", 3, 176, "[0-9a-f]{32}", "win") + "\n$", run.Out);
        var again = Job(standIn, "--campaign-daily");
        // The rerun prints only two lines, and the won run leaves no loss ledger file.
        Assert.Equal(2, again.Out.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.False(File.Exists(Path.Combine(standIn.Folder, "campaign", $"{Account}.losses.json")));
    }

    [Fact]
    public void ReturnBastionClosesTheCoveringViews()
    {
        using var standIn = Start("""
            "openViews": [{ "key": 1, "context": "VillageContext" }, { "key": 2, "context": "VillageHUDContext" },
              { "key": 1200, "context": "ShopDialogContext" }, { "key": 9, "context": "BlockingViewContext" }, { "key": 1201, "context": "OfferDialogContext" }]
            """);
        // A second return still prints success even though the covering views are already closed.
        Ok(Desktop(standIn, "return-bastion"), "Returned to Bastion.");
        Ok(Desktop(standIn, "return-bastion"), "Returned to Bastion.");
        // This startedUtc does not match the StandIn process, so the request is refused as a
        // session change: exit 1, with the code on standard output.
        var (exit, output, _) = standIn.Run($$"""
            {"version":1,"pid":{{standIn.Pid}},"startedUtc":"2020-01-01T00:00:00Z","accountId":{{Account}},"action":"return-bastion"}
            """, "--desktop-action");
        Assert.Equal(1, exit);
        Assert.Contains("ACTION_SESSION_MISMATCH: the client process session changed", output);
    }

    // ---- the rules the jobs rest on

    [Fact]
    public void LoyaltyRewardStopsAfterItsStepBudgetWhenTheMenuNeverArrives()
    {
        var steps = new List<string>();
        var closed = new LoyaltyReward.Observation("ready", 3, 12, 4, 3, true, false, 900);
        // Every step returns the same claimable observation, so the menu never arrives. After
        // inspect and open, the job inspects once per attempt, three times, then throws
        // STEP_OUTCOME_AMBIGUOUS.
        var failure = Assert.Throws<ChannelException>(() => LoyaltyReward.Run(step =>
        {
            steps.Add(step);
            return closed;
        }, () => { }, () => { }, _ => { }, attempts: 3));
        Assert.Equal("STEP_OUTCOME_AMBIGUOUS", failure.Code);
        Assert.Equal(["inspect", "open", "inspect", "inspect", "inspect"], steps);
    }

    [Fact]
    public void ShopRewardsEligibleOrdersTheFamiliesAndSkipsGapsAndTakenItems()
    {
        // Rows builds a key row from the given ready keys; its other fields stay empty or 0.
        ShopRewards.KeyRows Rows(params int[] ready) => new(ready, [], 0, 0);
        var view = new ShopRewards.Observation("ready", Account, 900,
            [
                new(7, 70, 8, true, true, false, "", Rows(2), Rows()),
                new(5, 50, 2, true, true, false, "", Rows(3, 1), Rows(4)),
                new(6, 60, 2, true, true, false, "bingo", Rows(1), Rows()),
            ],
            [new(9, 90, 8, Rows(), Rows(5)), new(8, 80, 2, Rows(1), Rows())],
            [new(95, true, 0, false, false, ""), new(94, true, 1, false, false, ""), new(96, true, 0, false, false, "triple")],
            null);
        // Gives come out in id order, 5 before 7, with retention keys ascending (listed 3, 1,
        // claimed 1 then 3) and give 5's free give after them. Then come static 9's progress key 5
        // and def 95. Give 6 and def 96 are left out for their gaps, def 94 for its avail of 1,
        // and static 8 yields no target.
        ShopRewards.ShopTarget[] expected =
        [
            new("give-retention", 5, 50, 0, 1), new("give-retention", 5, 50, 0, 3), new("free-give", 5, 50, 0, 0),
            new("give-retention", 7, 70, 0, 2), new("static-progress", 90, 90, 9, 5), new("free-static", 95, 95, 0, 0),
        ];
        Assert.Equal(expected, ShopRewards.Eligible(view));
        // The gaps come back in ordinal order and include give-progress beside the two gaps named
        // in the data.
        Assert.Equal(["bingo", "give-progress", "triple"], ShopRewards.SupportedGaps(view));
    }

    [Fact]
    public void CampaignLossIsRecordedInTheLossLedgerAndLatchesTheTeam()
    {
        // A client whose one background battle is lost: team selection, Auto Battles, the run, its results.
        var (screen, result, battle, bastion) = ("team-selection", "none", "", false);
        // Step moves the screen forward for each requested step. start-background loses the battle
        // under a fresh run id kept in battle. The count of 3 and the two flags turn on once the
        // screen is past team selection and settings.
        CampaignQuest.Observation Step(CampaignQuest.Request request)
        {
            (screen, result, battle) = request.Step switch
            {
                "open-settings" => ("settings", result, battle),
                "configure-background" => ("background-ready", result, battle),
                "start-background" => ("background-complete", "loss", Guid.NewGuid().ToString("D")),
                "open-results" => ("rewards-pending", result, battle),
                "collect-results" => ("collected", result, battle),
                _ => (screen, result, battle),
            };
            // Once return-to-bastion has been requested, every later observation reports the
            // bastion.
            bastion |= request.Step == "return-to-bastion";
            bool configured = screen != "team-selection" && screen != "settings";
            return new(screen, 701, "reset-1", 0, 3, 10712, 200, 8, [1, 2, 3, 4],
                [new(1, 6, 60, false, false), new(2, 2, 1, false, false), new(3, 2, 5, false, false), new(4, 3, 1, false, false)],
                battle, result, [], configured ? 3 : 0, configured, configured, false, bastion);
        }
        // A fresh temp folder holds the ledger, and finally deletes it with its contents.
        var root = Directory.CreateTempSubdirectory("zentatia-campaign-").FullName;
        try
        {
            var ledger = new CampaignQuest.LossLedger(root, Account);
            var lost = Assert.Throws<ChannelException>(() => CampaignQuest.Run(Step, () => { }, () => { }, _ => { }, losses: ledger));
            // The loss surfaces as BattleLostCode and leaves exactly one ledger entry, whose run
            // id is the one the start-background step produced.
            Assert.Equal(CampaignQuest.BattleLostCode, lost.Code);
            var loss = Assert.Single(ledger.Read());
            Assert.Equal((701, "reset-1", 10712, battle, 0, 3), (loss.QuestId, loss.ResetId, loss.StageId, loss.RunId, loss.CountCollected, loss.CountRequired));
            // The same quest, reset and team are latched; a new reset id no longer matches the
            // latch.
            Assert.True(ledger.IsLatched(701, "reset-1", new([1, 2, 3, 4], [], true, true, false)));
            Assert.False(ledger.IsLatched(701, "reset-2", new([1, 2, 3, 4], [], true, true, false)));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void CampaignDailyHandoffIsCollectedByMultibattleRewardsAndTheNextRunGoesOn()
    {
        using var standIn = Start(CampaignSections);
        standIn.ProgramEnvironment["IXLERIX_CAMPAIGN_HISTORY"] = Path.Combine(standIn.Folder, "campaign");
        // The desktop run hands the background battle off, printing its run id and leaving a
        // background file named by the account.
        var handoff = Desktop(standIn, "campaign-daily");
        Ok(handoff);
        var run = System.Text.RegularExpressions.Regex.Match(handoff.Out, "campaign: background handed off run=([0-9a-f]{32}) stage=10712\n").Groups[1].Value;
        Assert.True(File.Exists(Path.Combine(standIn.Folder, "campaign", $"{Account}.background.json")), handoff.Out);
        // multibattle-rewards settles that same run at Campaign 3/3 and removes the handoff file.
        Ok(Desktop(standIn, "multibattle-rewards"), $"multibattle-rewards: settled run={run} (Campaign 3/3)");
        Assert.False(File.Exists(Path.Combine(standIn.Folder, "campaign", $"{Account}.background.json")));
        // The next campaign-daily finds the quest collected with the same battle id and energy
        // 176.
        Ok(Desktop(standIn, "campaign-daily"), $"campaign: state=collected quest=701 progress=3/3 stage=10712 energy=176 cost=8 battle={run} result=win");
    }
}
