/*
 * Each fact seeds one StandIn from a JSON state, runs the program's advanced job flags or desktop
 * actions against it, and asserts the exit code and fragments of the printed text. Start builds
 * that state, Job and Desktop build the argument lists, and Prints does the checking. Each fact
 * disposes its own StandIn, so what one fact spends or credits never reaches another. Within a
 * fact the calls run in order, so a later read sees what an earlier craft changed. The last fact
 * calls the static rules directly, with no StandIn.
 */
using Xunit;
using ZentaTia.Engine;
using ZentaTia.GameRead;

namespace ZentaTia.Tests;

/// <summary>
/// The advanced reads, quotes and crafts (Forge, gear ascension, Glyphs, Mastery, clan bosses,
/// arena objectives) and the squad gear reads, run as the program against the stand-in game client:
/// what each prints from the stand-in's state, a live Forge craft and the state it leaves, the
/// named refusal where a reader admits only the real build, and one harmless mistake each; then
/// the rules these jobs rest on.
/// </summary>
public sealed class AdvancedJobTests
{
    /// <summary>
    /// This is the account id written into the seeded state and passed by every Job and Desktop
    /// call; the Forge settings file is named 77.settings.json to match, and the arena fact passes
    /// 78 to get a different account.
    /// </summary>
    private const long Account = 77;
    /// <summary>
    /// This is a JSON member fragment, not a whole object, so callers prepend a comma to join it
    /// after other members; the first forge-craft call leaves it out and is blocked.
    /// </summary>
    private const string Session = "\"botSession\":\"6f1c2a4e-0d3b-4c55-9a77-0123456789ab\"";

    /// <summary>Today's Advanced quests (deadline the next UTC midnight), with the Forge's catalog,
    /// stored gear, Glyphs, Masteries and clan the handlers answer from.</summary>
    private static StandIn Start()
    {
        // This is the current UTC date at midnight, so every seeded quest opens today and its
        // deadline is today plus one day, both in round-trip "O" format.
        var today = DateTime.UtcNow.Date;
        // Quest builds a quest with a single objective whose class is QuestCompletionBy plus the
        // type; the text in more is appended raw after collected, so it must start with a comma.
        // For example, ", \"code\": 24" yields "collected": 0, "code": 24. With $$""", {{x}}
        // interpolates and single braces stay literal JSON.
        string Quest(int id, int prototype, string type, int required, string more = "") => $$"""
            { "id": {{id}}, "prototypeId": {{prototype}}, "stateId": 20, "opened": "{{today:O}}", "deadline": "{{today.AddDays(1):O}}",
              "categoryId": 16, "objectives": [{ "class": "QuestCompletionBy{{type}}", "stateId": 1, "required": {{required}}, "collected": 0{{more}} }] }
            """;
        // The counts here feed the expected output. Resource 2 holds 50000, the silver and first
        // stock, against recipe 37010's price of 1000, 1 and 10 from stocks of 50000, 5 and 20.
        // Resources 4101 and 4102 hold 60 each for the relic stocks, 7001 is the ascension balance
        // of 200, and 1000 and 1050 hold 3 and 2 keys.
        return StandIn.Start($$"""
            { "account": { "id": {{Account}}, "name": "Forger", "level": 60, "resources": { "1": 120, "2": 50000, "4": 100,
                "601": 5, "611": 20, "612": 10, "4101": 60, "4102": 60, "7001": 200, "1000": 3, "1050": 2 } },
              "quests": [{{Quest(9001, 5367000, "Forge", 1)}}, {{Quest(9002, 5367004, "Action", 1, ", \"code\": 24")}},
                {{Quest(9003, 5367006, "Action", 1, ", \"code\": 46")}}, {{Quest(9010, 5366004, "Artifact", 1, ", \"code\": 3")}},
                {{Quest(9020, 5364003, "Action", 3, ", \"code\": 23")}}, {{Quest(9030, 5366000, "Action", 1, ", \"code\": 8")}},
                {{Quest(9040, 5365000, "Battle", 1, ", \"areaTypeId\": 3, \"regionTypeId\": 301")}}, {{Quest(9050, 5363004, "Battle", 1)}}],
              "questConditions": { "9001": { "ints": { "24": 37 } }, "9040": { "flags": { "106": true } } },
              "forge": { "recipes": { "37010": { "2": 1000, "601": 1, "611": 10 }, "37020": { "2": 3000, "601": 3, "611": 10, "612": 5 } },
                "charms": { "8001": 2 } },
              "storedGear": [{ "id": 501, "revision": 3, "kind": 1, "rank": 6, "substats": [{ "statId": 1, "absolute": true }] }],
              "ascensionPrices": [{ "accessory": false, "rank": 6, "toLevel": 1, "resourceId": 7001, "units": 120 }],
              "glyphs": { "7011": { "statId": 1, "absolute": true, "stock": 3, "price": 20000 } },
              "mastery": { "nodes": { "500111": { "price": [100, 0, 0] }, "500112": { "parents": [500111], "price": [0, 50, 0] } },
                "heroes": { "3001": { "typeId": 5, "scrolls": [300, 10, 0] } } },
              "weeklyClanBoss": { "clanId": 4242 } }
            """);
    }

    /// <summary>
    /// The program gets the flag, the StandIn's process id and the account, then any further
    /// arguments; Run's first argument is null here, while the squad-gear preflight and validate
    /// calls pass "[]".
    /// </summary>
    private static (int Exit, string Out, string Err) Job(StandIn standIn, string flag, params string[] rest) =>
        standIn.Run(null, [flag, standIn.Pid.ToString(), Account.ToString(), .. rest]);

    /// <summary>
    /// The version defaults to 1; only the glyph-apply call passes 6.
    /// </summary>
    private static (int Exit, string Out, string Err) Desktop(StandIn standIn, string action, string members, int version = 1) =>
        standIn.Desktop(Account.ToString(), action, members, version);

    /// <summary>
    /// The exit code is checked first, with output and error joined as the message, so a failure
    /// shows what the program printed. Each part only has to appear as a substring of either
    /// stream, in any order.
    /// </summary>
    private static void Prints((int Exit, string Out, string Err) run, int exit, params string[] parts)
    {
        Assert.True(run.Exit == exit, run.Out + run.Err);
        foreach (var part in parts) Assert.Contains(part, run.Out + run.Err);
    }

    [Fact]
    public void ForgeReadsAndQuotesTheOpenQuests()
    {
        using var standIn = Start();
        // The setId of 37 comes from questConditions for 9001. canAfford is true because 1000, 1
        // and 10 are all within 50000, 5 and 20.
        Prints(Job(standIn, "--forge-advanced-inspect"), 0, "\"questId\":9001,\"prototypeId\":5367000", "\"setId\":37,\"rarityId\":null",
            "{\"recipeId\":37010,\"setId\":37,\"rankRangeId\":10,\"price\":{\"2\":1000,\"601\":1,\"611\":10},\"canAfford\":true}",
            "\"relicQuote\":{\"slotCount\":4,\"unitsPerSlot\":25");
        // Without a charm the quote is answered by quest 9001; with charm 8001 it goes to quest
        // 9002, and charmStock 2 comes from forge.charms.
        Prints(Job(standIn, "--forge-advanced-quote", "37010"), 0, "\"questId\":9001", "\"stocks\":\"50000,5,20\"", "\"state\":\"quoted\"");
        Prints(Job(standIn, "--forge-advanced-quote", "37010", "8001"), 0, "\"questId\":9002", "\"charmId\":8001", "\"charmStock\":2");
        // Four slots holding two ids are answered by quest 9003, and stocks lists each distinct id
        // once: 60 and 60.
        Prints(Job(standIn, "--forge-relic-quote", "4101", "4101", "4102", "4102"), 0, "\"questId\":9003",
            "\"relicSlots\":\"4101,4101,4102,4102\"", "\"stocks\":\"60,60\"", "\"state\":\"quoted\"");
        // 37040 is not a recipe by IsRecipe below, and "x" is not a number, so both stop at usage
        // with exit 2.
        Prints(Job(standIn, "--forge-advanced-quote", "37040"), 2, "Usage: --forge-advanced-quote");
        Prints(Job(standIn, "--forge-relic-quote", "x", "12", "13", "14"), 2, "Usage: --forge-relic-quote");
    }

    [Fact]
    public void ForgeCraftCraftsForTheQuestAndSpendsItsPrice()
    {
        using var standIn = Start();
        var root = Path.Combine(standIn.Folder, "forge");
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "77.settings.json"), """
            {"accountId":77,"enabled":true,"recipeIds":[37010],"dailyAttempts":1,"silverReserve":0,"materialReserve":0,"charmId":0,"charmReserve":0}
            """);
        standIn.ProgramEnvironment["IXLERIX_FORGE_ROOT"] = root;
        // Without the Session member the craft is blocked with exit 3, even though the saved
        // policy is enabled.
        Prints(Desktop(standIn, "forge-craft", ""), 3, "forge-craft: status=blocked Forge requires a saved account policy and an active bot session.");
        // The settled craft credits quest 9001 and spends recipe 37010's price, which the next two
        // reads check.
        Prints(Desktop(standIn, "forge-craft", "," + Session), 0,
            "forge-craft: status=settled Crafted artifact 1 at rank 3, rarity 4. Advanced quest credited.");
        // countCollected rises from the seeded 0 to 1, meeting countRequired.
        Prints(Job(standIn, "--forge-advanced-inspect"), 0, "\"countRequired\":1,\"countCollected\":1,\"code\":null,\"condition\":{\"setId\":37");
        // The stocks are now 50000 − 1000 = 49000, 5 − 1 = 4 and 20 − 10 = 10.
        Prints(Job(standIn, "--forge-advanced-quote", "37010", "8001"), 0, "\"questId\":9002", "\"stocks\":\"49000,4,10\"");
        // The saved dailyAttempts of 1 was used by the craft above, so a second craft is a noop
        // with exit 0.
        Prints(Desktop(standIn, "forge-craft", "," + Session), 0, "forge-craft: status=noop The saved Forge attempt budget is exhausted");
    }

    [Fact]
    public void GearAscensionQuotesAnItemAndStopsAtTheBuildForTheCatalog()
    {
        using var standIn = Start();
        // The quote uses the ascensionPrices row for rank 6 to level 1: 120 units of 7001, against
        // the seeded balance of 200.
        Prints(Job(standIn, "--gear-ascension-inspect", "501"), 0,
            "{\"gearId\":501,\"revision\":3,\"level\":0,\"kind\":1,\"rank\":6,\"quote\":{\"revision\":3,\"level\":0,\"resourceId\":7001,\"units\":120,\"balance\":200");
        // With no gear id the catalog read needs the admitted build and exits 1; the desktop
        // action is blocked with exit 3, and gear id 0 is a usage error with exit 2.
        Prints(Job(standIn, "--gear-ascension-inspect"), 1, "GEAR_ASCENSION_UNAVAILABLE: Gear ascension requires the admitted build.");
        standIn.ProgramEnvironment["IXLERIX_GEAR_ASCENSION_ROOT"] = Path.Combine(standIn.Folder, "ascension");
        Prints(Desktop(standIn, "gear-ascension", ",\"questId\":9010,\"gearAscension\":{\"gearId\":501,\"maxOrbs\":200}," + Session), 3,
            "gear-ascension: status=blocked Gear ascension requires the admitted build.");
        Prints(Job(standIn, "--gear-ascension-inspect", "0"), 2, "Usage: --gear-ascension-inspect");
    }

    [Fact]
    public void GlyphQuotesAPairAndStopsAtTheBuildForTheCatalog()
    {
        using var standIn = Start();
        // Stock 3 and price 20000 come from glyph 7011, and silver 50000 is resource 2.
        Prints(Job(standIn, "--glyph-advanced-inspect", "501", "7011"), 0, "\"state\":\"quoted\"",
            "\"quote\":{\"revision\":3,\"stock\":3,\"silver\":50000,\"price\":20000,\"unusedBonus\":true");
        Prints(Job(standIn, "--glyph-advanced-inspect"), 1, "GLYPH_CATALOG_UNAVAILABLE: Glyph catalog requires the admitted build.");
        standIn.ProgramEnvironment["IXLERIX_GLYPH_ROOT"] = Path.Combine(standIn.Folder, "glyphs");
        Prints(Desktop(standIn, "glyph-apply", ",\"questId\":9020,\"glyphPolicy\":{\"gearLevel\":16,\"materialIds\":[7011]}," + Session, 6), 3,
            "glyph-apply: status=blocked Glyph catalog requires the admitted build.");
        // A missing glyph id and glyph 7020 are both usage errors; 7020 also fails GlyphPair in
        // the last fact.
        Prints(Job(standIn, "--glyph-advanced-inspect", "501"), 2, "Usage: --glyph-advanced-inspect");
        Prints(Job(standIn, "--glyph-advanced-inspect", "501", "7020"), 2, "Usage: --glyph-advanced-inspect");
    }

    [Fact]
    public void MasteryQuotesANodeAndStopsAtTheBuildForTheCatalog()
    {
        using var standIn = Start();
        // Node 500111 has no parents, and its price of [100, 0, 0] prints as bronze 100.
        Prints(Job(standIn, "--mastery-advanced-inspect", "3001", "500111"), 0, "\"state\":\"quoted\"",
            "\"price\":{\"bronze\":100,\"silver\":0,\"gold\":0");
        // Node 500112 lists 500111 as a parent, which is not unlocked, so it is blocked with exit
        // 3.
        Prints(Job(standIn, "--mastery-advanced-inspect", "3001", "500112"), 3, "mastery-unlock: status=blocked", "prerequisites are not");
        // A string array given to the params parameter is passed as the array itself, so the first
        // pass adds no arguments and the second adds only the hero.
        foreach (var hero in new[] { Array.Empty<string>(), ["3001"] })
            Prints(Job(standIn, "--mastery-advanced-inspect", hero), 1,
                "MASTERY_INSPECT_UNAVAILABLE: Mastery preflight requires an admitted target and build.");
        Prints(Job(standIn, "--mastery-advanced-inspect", "0"), 2, "Usage: --mastery-advanced-inspect");
    }

    [Fact]
    public void ClanBossAndArenaObjectivesReadAndAbyssDevourerStopsAtTheBuild()
    {
        using var standIn = Start();
        // clanId 4242 comes from weeklyClanBoss, and the hydra and chimera key counts come from
        // resources 1000 and 1050.
        Prints(Job(standIn, "--weekly-clan-boss-advanced-inspect"), 0, "\"questId\":9050", "\"clanId\":4242",
            "\"hydra\":{\"keyResourceId\":1000,\"keys\":3", "\"chimera\":{\"keyResourceId\":1050,\"keys\":2");
        Prints(Desktop(standIn, "weekly-clan-boss", ",\"questId\":9050,\"weeklyClanBoss\":{\"kind\":2,\"difficulty\":1,\"presetId\":1,\"recover\":false}"),
            3, "WEEKLY_CLAN_BOSS_DISABLED: Hydra and Chimera automation is disabled.");
        // Quest 9040, the Battle quest seeded with questConditions flags, is listed as classic
        // with a condition.
        Prints(Job(standIn, "--arena-advanced-inspect"), 0, "\"classic\":[{\"prototypeId\":5365000,\"questId\":9040",
            "\"condition\":{\"sameFaction\":true");
        // Account 78 is not the seeded 77, so the read reports that the account changed and exits
        // 1.
        Prints(standIn.Run(null, "--arena-advanced-inspect", standIn.Pid.ToString(), "78"), 1, "ARENA_ADVANCED_UNAVAILABLE: The account changed.");
        Prints(Job(standIn, "--abyss-devourer-advanced-inspect"), 1,
            "ABYSS_DEVOURER_INSPECT_UNAVAILABLE: The Abyss Devourer account, process or build is unavailable.");
    }

    [Fact]
    public void SquadGearReadsStopAtTheBuild()
    {
        using var standIn = Start();
        // The build check fails with exit 3 for capture, inspect, preflight and validate alike.
        Prints(Job(standIn, "--squad-gear-capture", "1,2"), 3, "SQUAD_GEAR_CAPTURE_FAILED: SQUAD_GEAR_BUILD_UNAVAILABLE: game build is not admitted.");
        Prints(Job(standIn, "--squad-gear-inspect", "classic-arena"), 3, "SQUAD_GEAR_CAPTURE_FAILED: SQUAD_GEAR_BUILD_UNAVAILABLE");
        Prints(standIn.Run("[]", "--squad-gear-preflight", standIn.Pid.ToString(), "77"), 3,
            "SQUAD_GEAR_PREFLIGHT_FAILED: SQUAD_GEAR_BUILD_UNAVAILABLE");
        Prints(standIn.Run("[]", "--squad-gear-validate", standIn.Pid.ToString(), "77", "full"), 3,
            "SQUAD_GEAR_VALIDATION_FAILED: SQUAD_GEAR_BUILD_UNAVAILABLE");
        Prints(Job(standIn, "--squad-gear-validate", "partial"), 2, "Usage: --squad-gear-validate");
        // "1,0" reports SQUAD_GEAR_INVALID rather than the build error, so this list is rejected
        // before the build is checked.
        Prints(Job(standIn, "--squad-gear-capture", "1,0"), 3, "SQUAD_GEAR_CAPTURE_FAILED: SQUAD_GEAR_INVALID");
    }

    [Fact]
    public void RecipesRelicSlotsGlyphPairsAndAQuestRowFollowTheirRules()
    {
        // 37010 and 38030 are recipes; 37040 and 39010 are not.
        Assert.True(ForgeCraft.IsRecipe(37010) && ForgeCraft.IsRecipe(38030));
        Assert.False(ForgeCraft.IsRecipe(37040) || ForgeCraft.IsRecipe(39010));
        // Four slots are accepted here, including a repeated 4203; the set with 4104 and the
        // three-slot list are rejected.
        Assert.True(ForgeCraft.ValidRelicSlots([4100, 4101, 4203, 4203]));
        Assert.False(ForgeCraft.ValidRelicSlots([4100, 4104, 4101, 4101]) || ForgeCraft.ValidRelicSlots([4100, 4101, 4102]));
        // (1, 7089) is valid, while (1, 7020), (0, 7011) and (1, 7090) are not.
        Assert.True(new GlyphPair(1, 7089).Valid);
        Assert.False(new GlyphPair(1, 7020).Valid || new GlyphPair(0, 7011).Valid || new GlyphPair(1, 7090).Valid);
        var now = DateTime.UtcNow;
        // Row builds a snapshot holding one quest, 9020, that is due at tomorrow's midnight and
        // has one Action objective requiring 3, with the given code and collected count.
        QuestsSnapshot Row(int code, long collected) => new(1, [new QuestObservation(9020, 5364003, 20, false, false, false, 0, null,
            now.Date.AddDays(1).Ticks, null, 1, 16, null, null,
            [new("QuestCompletionByAction", 1, true, 3, collected, code, null, null, null, null, null, null, null, null, null, null)], null!)]);
        // With code 23 and 1 of 3 collected, ReadQuest gives quest 9020, tomorrow's deadline, 1
        // collected and not complete; collecting 3 makes it complete, and code 24 gives null.
        Assert.Equal(new GlyphApply.Quest(9020, now.Date.AddDays(1), 1, false), GlyphApply.ReadQuest(Row(23, 1), now));
        Assert.True(GlyphApply.ReadQuest(Row(23, 3), now)!.Complete);
        Assert.Null(GlyphApply.ReadQuest(Row(24, 1), now));
    }
}
