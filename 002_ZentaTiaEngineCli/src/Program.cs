/*
 * Command-line entry point that reads the first argument as a command, checks the remaining
 * arguments against that command's grammar, and returns the process exit code. Most commands parse
 * a pid through PidGrammar and a positive account id, then hand off to a command-specific Run,
 * Inspect or Standalone method. A failed check prints usage and returns 2. The --attach path opens
 * one EngineChannel and walks a fixed chain of requests through RunAttach,
 * ResolveAgainstArmedSurface and ResolveArmedActions; each step relies on the channel still
 * answering after the one before. The --serve and --observe paths parse their own options and
 * start a long-running loopback host through SnapshotServer or ServeHost.
 */
using ZentaTia.Engine;
using ZentaTia.Engine.Cli;
using System.Linq;
using static ZentaTia.Engine.ArtifactUpgrade;

/// <summary>
/// Holds the entry point and the attach, observe and serve helpers. Every method is static and the
/// class declares no fields, so nothing carries over from one invocation to the next.
/// </summary>
internal class Program {
    /// <summary>
    /// The exit code is returned directly. The values 0 and 1 come from the dispatched command.
    /// This method itself only ever produces 2: for an empty argument list, an unknown command, or
    /// arguments that fail a command's checks.
    /// </summary>
    private static int Main(string[] args) {
        // Runs the one-shot --attach demo against a single pid and maps every failure to exit 1.
        // As a local function it can only be reached from Main's --attach case. A ChannelException
        // that no narrower filter catches further in lands in the first outer catch, including
        // those thrown inside ResolveAgainstArmedSurface and ResolveArmedActions, and its code and
        // message are printed.
        int RunAttach(int pid) {
            try {
                using EngineChannel channel = EngineChannel.Open(pid);
                // HelperImpl is printed as the channel reports it; nothing here checks its value.
                Console.WriteLine($"attach: hello ok; helper impl '{channel.HelperImpl}'");
                // Ping and Echo run before any metadata request. A channel that cannot carry a
                // plain round trip therefore fails here under its own code, instead of showing up
                // later as a resolution disagreement.
                channel.Ping();
                Console.WriteLine("ping: ok");
                // The echo payload is a fixed string, and the reply is only printed, never
                // compared with what was sent.
                string reply = channel.Echo("zentatia-engine 0.1.0");
                Console.WriteLine($"echo: ok ({reply})");
                // The metadata contingency: a build without a class or method
                // metadata surface answers with the named refusal, which
                // proves the typed error path reaches the consumer.
                long address;
                try {
                    // The empty second argument is passed as the namespace. A ChannelException
                    // with any code other than the one filtered below skips that catch and reaches
                    // the outer one, ending the run with exit 1.
                    address = channel.ResolveClass("AppViewModel", "");
                }
                catch (ChannelException reject) when (reject.Code == "METADATA_UNAVAILABLE") {
                    // The request id is taken from the exception, so the output shows which
                    // request the refusal answered.
                    Console.WriteLine($"resolve_class: METADATA_UNAVAILABLE (expected; request id {reject.RequestId} echoed; channel open)");
                    // The channel survived the refusal: prove it with a
                    // second ping.
                    channel.Ping();
                    Console.WriteLine("ping: ok (after resolve_class)");
                    // This branch returns 0 without calling ResolveAgainstArmedSurface, so the
                    // armed-surface legs run only when resolve_class answered with an address.
                    return 0;
                }
                // Reached only when ResolveClass returned normally. The armed-surface result
                // becomes RunAttach's exit code and so Main's.
                return ResolveAgainstArmedSurface(channel, address);
            }
            catch (ChannelException refusal) {
                Console.Error.WriteLine($"{refusal.Code}: {refusal.Message}");
                return 1;
            }
            catch (Exception failure) {
                Console.Error.WriteLine($"INTERNAL: unexpected failure: {failure.Message}");
                return 1;
            }
        }

        // With no arguments there is no command to dispatch. The method prints usage and exits 2
        // before the switch would index args[0].
        if (args.Length == 0) {
            PrintUsage();
            return 2;
        }

        // Each case owns its argument grammar. The out variables declared in the case conditions
        // share the scope of the whole switch block, so each case gives them distinct names such
        // as loyaltyPid, shopPid and arenaPid2.
        switch (args[0]) {
            // The four squad-gear commands share one handler. It receives the full argument array,
            // including the command name in args[0].
            case "--squad-gear-capture":
            case "--squad-gear-inspect":
            case "--squad-gear-preflight":
            case "--squad-gear-validate":
                return SquadGearCli.Run(args);
            case "--terminate-raid":
                // Argument checking for this command is left wholly to TerminateRaidCli.Run, which
                // gets the full array unchecked.
                return TerminateRaidCli.Run(args);
            case "--loyalty-reward":
                // This shape recurs in many cases below: a pid, an account id that parses as a
                // long and is above zero, and an optional literal --inspect. The inspect flag is
                // derived from the count. Example: '--loyalty-reward 4321 77 --inspect' gives
                // inspect true and '--loyalty-reward 4321 77' gives false. Any other fourth token,
                // such as '-i', fails the last clause and prints usage. No upper bound is applied
                // to the account in this case.
                if (args.Length is 3 or 4 &&
                    PidGrammar.TryParse(args[1], out int loyaltyPid) &&
                    long.TryParse(args[2], out long loyaltyAccount) &&
                    loyaltyAccount > 0 &&
                    (args.Length == 3 || args[3] == "--inspect")) {
                    return LoyaltyRewardCli.Run(loyaltyPid, loyaltyAccount, args.Length == 4);
                }

                PrintUsage();
                return 2;
            case "--shop-rewards":
                // Same grammar as --loyalty-reward; only the handler differs.
                if (args.Length is 3 or 4 &&
                    PidGrammar.TryParse(args[1], out int shopPid) &&
                    long.TryParse(args[2], out long shopAccount) &&
                    shopAccount > 0 &&
                    (args.Length == 3 || args[3] == "--inspect")) {
                    return ShopRewardsCli.Run(shopPid, shopAccount, args.Length == 4);
                }

                PrintUsage();
                return 2;
            case "--arena-weekly-inspect":
                // Here the fourth token is a required mode word checked by
                // ArenaWeeklyRewards.IsMode, not a flag. The account is also capped at
                // FrameJson.MaxWireInteger. A zero, negative or over-cap account, or a rejected
                // mode, all print usage.
                if (args.Length == 4 &&
                    PidGrammar.TryParse(args[1], out int arenaWeeklyPid) &&
                    long.TryParse(args[2], out long arenaWeeklyAccount) &&
                    arenaWeeklyAccount > 0 && arenaWeeklyAccount <= FrameJson.MaxWireInteger &&
                    ArenaWeeklyRewards.IsMode(args[3])) {
                    // The final argument is always true; the grammar offers no form that passes
                    // false.
                    return ArenaWeeklyRewardsCli.Run(arenaWeeklyPid, arenaWeeklyAccount, args[3], true);
                }

                PrintUsage();
                return 2;
            case "--gem-mine":
                // Same optional --inspect grammar as --loyalty-reward, except the account is also
                // capped at FrameJson.MaxWireInteger. A positive value above that ceiling is
                // refused as usage.
                if (args.Length is 3 or 4 &&
                    PidGrammar.TryParse(args[1], out int gemMinePid) &&
                    long.TryParse(args[2], out long gemMineAccount) &&
                    gemMineAccount > 0 && gemMineAccount <= FrameJson.MaxWireInteger &&
                    (args.Length == 3 || args[3] == "--inspect")) {
                    return GemMineCli.Run(gemMinePid, gemMineAccount, args.Length == 4);
                }

                PrintUsage();
                return 2;
            case "--playtime-rewards":
                // Same pid, positive account and optional --inspect grammar; only the handler
                // differs.
                if (args.Length is 3 or 4 &&
                    PidGrammar.TryParse(args[1], out int playtimePid) &&
                    long.TryParse(args[2], out long playtimeAccount) &&
                    playtimeAccount > 0 &&
                    (args.Length == 3 || args[3] == "--inspect")) {
                    return PlaytimeRewardsCli.Run(playtimePid, playtimeAccount, args.Length == 4);
                }

                PrintUsage();
                return 2;
            case "--close-offers":
                // Same grammar again; the inspect flag is still derived from the argument count.
                if (args.Length is 3 or 4 &&
                    PidGrammar.TryParse(args[1], out int closePid) &&
                    long.TryParse(args[2], out long closeAccount) &&
                    closeAccount > 0 &&
                    (args.Length == 3 || args[3] == "--inspect")) {
                    return CloseOffersCli.Run(closePid, closeAccount, args.Length == 4);
                }

                PrintUsage();
                return 2;
            case "--campaign-daily":
                // Same grammar, dispatched to the campaign quest handler.
                if (args.Length is 3 or 4 &&
                    PidGrammar.TryParse(args[1], out int campaignPid) &&
                    long.TryParse(args[2], out long campaignAccount) &&
                    campaignAccount > 0 &&
                    (args.Length == 3 || args[3] == "--inspect")) {
                    return CampaignQuestCli.Run(campaignPid, campaignAccount, args.Length == 4);
                }

                PrintUsage();
                return 2;
            case "--classic-arena":
                // Same grammar; the handler is entered through RunCli rather than Run, with the
                // same argument order.
                if (args.Length is 3 or 4 &&
                    PidGrammar.TryParse(args[1], out int arenaPid) &&
                    long.TryParse(args[2], out long arenaAccount) &&
                    arenaAccount > 0 &&
                    (args.Length == 3 || args[3] == "--inspect")) {
                    return ClassicArenaCli.RunCli(arenaPid, arenaAccount, args.Length == 4);
                }

                PrintUsage();
                return 2;
            case "--arena-advanced-inspect":
                // The advanced-inspect commands take exactly a pid and a capped account id. Unlike
                // the cases above, a failed check prints their own one-line usage to stderr rather
                // than the full usage text to stdout.
                if (args.Length == 3
                    && PidGrammar.TryParse(args[1], out int arenaPid2)
                    && long.TryParse(args[2], out long arenaAccount2)
                    && arenaAccount2 > 0
                    && arenaAccount2 <= FrameJson.MaxWireInteger) {
                    return ArenaAdvancedRead.Inspect(arenaPid2, arenaAccount2);
                }

                Console.Error.WriteLine("Usage: --arena-advanced-inspect <pid> <accountId>");
                return 2;
            case "--forge-advanced-inspect":
                // Same exact three-argument shape and stderr usage as --arena-advanced-inspect.
                if (args.Length == 3
                    && PidGrammar.TryParse(args[1], out int forgePid)
                    && long.TryParse(args[2], out long forgeAccount)
                    && forgeAccount > 0
                    && forgeAccount <= FrameJson.MaxWireInteger) {
                    return ForgeAdvancedRead.Inspect(forgePid, forgeAccount);
                }

                Console.Error.WriteLine("Usage: --forge-advanced-inspect <pid> <accountId>");
                return 2;
            case "--gear-ascension-inspect":
                // A fourth argument turns this into a per-item quote and must be a positive int.
                // Values such as '0', '-3' or 'abc' fall out of both inner branches to the usage
                // line below, as does a failed pid or account check.
                if ((args.Length == 3 || args.Length == 4)
                    && PidGrammar.TryParse(args[1], out var gearPid)
                    && long.TryParse(args[2], out long gearAccount)
                    && gearAccount > 0
                    && gearAccount <= FrameJson.MaxWireInteger) {
                    if (args.Length == 3) {
                        return GearAscensionRead.Inspect(gearPid, gearAccount);
                    }
                    if (int.TryParse(args[3], out var gearId) && gearId > 0) {
                        return GearAscensionCli.InspectItem(gearPid, gearAccount, gearId);
                    }
                }
                Console.Error.WriteLine("Usage: --gear-ascension-inspect <pid> <accountId> [gearId]");
                return 2;
            case "--glyph-advanced-inspect":
                // Accepts either no pair or a complete gear/material pair; a lone fourth argument
                // (length 4) is refused outright. The three-argument form reuses
                // GearAscensionRead.Inspect with true as a third argument instead of a separate
                // reader.
                if ((args.Length == 3 || args.Length == 5)
                    && PidGrammar.TryParse(args[1], out var glyphPid)
                    && long.TryParse(args[2], out long glyphAccount)
                    && glyphAccount > 0
                    && glyphAccount <= FrameJson.MaxWireInteger) {
                    if (args.Length == 3) {
                        return GearAscensionRead.Inspect(glyphPid, glyphAccount, true);
                    }
                    // Both ids only have to parse as ints here. Whether they are acceptable is
                    // decided by GlyphPair.Valid, and a pair that fails it falls through to the
                    // usage line.
                    if (int.TryParse(args[3], out var glyphGear)
                        && int.TryParse(args[4], out var glyphItem)) {
                        var pair = new GlyphPair(glyphGear, glyphItem);
                        if (pair is { Valid: true }) {
                            return GlyphApplyCli.InspectPair(glyphPid, glyphAccount, pair);
                        }
                    }
                }
                Console.Error.WriteLine("Usage: --glyph-advanced-inspect <pid> <accountId> [<gearId> <materialId>]");
                return 2;
            case "--abyss-devourer-advanced-inspect":
                if (args.Length == 3
                    && PidGrammar.TryParse(args[1], out var devourerPid)
                    && long.TryParse(args[2], out long devourerAccount)
                    && devourerAccount > 0
                    && devourerAccount <= FrameJson.MaxWireInteger) {
                    return AbyssDevourerAdvancedRead.Inspect(devourerPid, devourerAccount);
                }
                Console.Error.WriteLine("Usage: --abyss-devourer-advanced-inspect <pid> <accountId>");
                return 2;
            case "--weekly-clan-boss-advanced-inspect":
                if (args.Length == 3
                    && PidGrammar.TryParse(args[1], out var weeklyPid)
                    && long.TryParse(args[2], out long weeklyAccount)
                    && weeklyAccount > 0
                    && weeklyAccount <= FrameJson.MaxWireInteger) {
                    return WeeklyClanBossAdvancedRead.Inspect(weeklyPid, weeklyAccount);
                }
                Console.Error.WriteLine("Usage: --weekly-clan-boss-advanced-inspect <pid> <accountId>");
                return 2;
            case "--mastery-advanced-inspect":
                // Optional arguments nest. Length 3 inspects with no hero, length 4 adds a
                // positive hero id, and length 5 adds a positive node id and switches to the node
                // quote. A non-positive or unparseable hero or node at either depth falls through
                // to the usage line.
                if ((args.Length == 3 || args.Length == 4 || args.Length == 5)
                    && PidGrammar.TryParse(args[1], out var masteryPid)
                    && long.TryParse(args[2], out long masteryAccount)
                    && masteryAccount > 0
                    && masteryAccount <= FrameJson.MaxWireInteger) {
                    if (args.Length == 3) {
                        return MasteryAdvancedRead.Inspect(masteryPid, masteryAccount, null);
                    }
                    if (int.TryParse(args[3], out var masteryHero) && masteryHero > 0) {
                        if (args.Length == 4) {
                            return MasteryAdvancedRead.Inspect(masteryPid, masteryAccount, masteryHero);
                        }
                        if (int.TryParse(args[4], out var masteryNode) && masteryNode > 0) {
                            return MasteryUnlockCli.InspectNode(masteryPid, masteryAccount,
                                new MasteryApproval(masteryHero, masteryNode));
                        }
                    }
                }
                Console.Error.WriteLine("Usage: --mastery-advanced-inspect <pid> <accountId> [heroId [nodeId]]");
                return 2;
            case "--forge-advanced-quote":
                // Declared before the condition with 0 because, with four arguments,
                // short-circuiting skips int.TryParse(args[4], out charmId). So 0 is what reaches
                // InspectQuote when no charm is given.
                var charmId = 0;
                // The recipe must parse and pass ForgeCraft.IsRecipe. An optional fifth argument
                // must parse and pass ForgeCraft.IsCharm. With four arguments only the recipe
                // check runs; with five, both must succeed or usage is printed.
                if ((args.Length == 4 || args.Length == 5)
                    && PidGrammar.TryParse(args[1], out int quotePid)
                    && long.TryParse(args[2], out long quoteAccount)
                    && quoteAccount > 0
                    && quoteAccount <= FrameJson.MaxWireInteger
                    && int.TryParse(args[3], out int recipeId) && ForgeCraft.IsRecipe(recipeId)
                    && (args.Length == 4
                        || (int.TryParse(args[4], out charmId) && ForgeCraft.IsCharm(charmId)))) {
                    return ForgeCraftCli.InspectQuote(quotePid, quoteAccount, recipeId, charmId);
                }

                Console.Error.WriteLine("Usage: --forge-advanced-quote <pid> <accountId> <recipeId> [charmId]");
                return 2;
            case "--forge-relic-quote":
                // Exactly four material tokens must follow the pid and account, seven arguments in
                // all. Any other count prints this command's usage line.
                if (args.Length == 7
                    && PidGrammar.TryParse(args[1], out int relicQuotePid)
                    && long.TryParse(args[2], out long relicQuoteAccount)
                    && relicQuoteAccount > 0
                    && relicQuoteAccount <= FrameJson.MaxWireInteger) {
                    // A token that does not parse becomes 0 instead of rejecting the command. For
                    // example, 'x 5 6 7' arrives as [0, 5, 6, 7], and ForgeCraft.ValidRelicSlots
                    // alone decides whether that array is acceptable.
                    var relicMaterials = args.Skip(3).Select(raw => int.TryParse(raw, out var value) ? value : 0).ToArray();
                    if (ForgeCraft.ValidRelicSlots(relicMaterials)) {
                        // Recipe and charm are passed as 0, and the four materials go in as the
                        // last argument.
                        return ForgeCraftCli.InspectQuote(relicQuotePid, relicQuoteAccount, 0, 0, relicMaterials);
                    }
                }
                Console.Error.WriteLine("Usage: --forge-relic-quote <pid> <accountId> <material1> <material2> <material3> <material4>");
                return 2;
            case "--demon-lord-inspect":
                // The fourth argument is the policy directory and is passed on as given; this case
                // does not check whether it exists.
                if (args.Length == 4 &&
                    PidGrammar.TryParse(args[1], out int demonPid) &&
                    long.TryParse(args[2], out long demonAccount) &&
                    demonAccount > 0) {
                    return DemonLordInspectCli.Run(demonPid, demonAccount, args[3]);
                }

                PrintUsage();
                return 2;
            case "--demon-lord-advanced-inspect":
                // Same exact three-argument, capped-account shape as the other advanced-inspect
                // commands.
                if (args.Length == 3
                    && PidGrammar.TryParse(args[1], out int demonPid2)
                    && long.TryParse(args[2], out long demonAccount2)
                    && demonAccount2 > 0
                    && demonAccount2 <= FrameJson.MaxWireInteger) {
                    return DemonLordAdvancedRead.Inspect(demonPid2, demonAccount2);
                }

                Console.Error.WriteLine("Usage: --demon-lord-advanced-inspect <pid> <accountId>");
                return 2;
            case "--demon-lord-chest":
                // Difficulty must be an int from 0 through 5 inclusive, so '5' is accepted while
                // '6' or '-1' print usage. The fifth argument is the policy directory, passed on
                // as given.
                if (args.Length == 5 &&
                    PidGrammar.TryParse(args[1], out int chestPid) &&
                    long.TryParse(args[2], out long chestAccount) &&
                    chestAccount > 0 &&
                    int.TryParse(args[3], out int chestDifficulty) &&
                    chestDifficulty is >= 0 and <= 5) {
                    return DemonLordChestCli.Run(chestPid, chestAccount, chestDifficulty, args[4]);
                }

                PrintUsage();
                return 2;
            case "--demon-lord-review":
                // Same grammar as --demon-lord-chest, including the 0 through 5 difficulty range;
                // only the handler differs.
                if (args.Length == 5 &&
                    PidGrammar.TryParse(args[1], out int reviewPid) &&
                    long.TryParse(args[2], out long reviewAccount) &&
                    reviewAccount > 0 &&
                    int.TryParse(args[3], out int reviewDifficulty) &&
                    reviewDifficulty is >= 0 and <= 5) {
                    return DemonLordReviewCli.Run(reviewPid, reviewAccount, reviewDifficulty, args[4]);
                }

                PrintUsage();
                return 2;
            case "--grim-forest-footprint":
                // These Grim Forest commands parse their own arguments from the full array,
                // including args[0]. Main only picks the handler and prints the shared usage when
                // parsing fails.
                if (GrimForestFootprintCli.TryParseArguments(args, out var footprintArguments)) {
                    return GrimForestFootprintCli.Run(footprintArguments);
                }

                PrintUsage();
                return 2;
            case "--grim-forest-chest":
                if (GrimForestChestCli.TryParseArguments(args, out var chestArguments)) {
                    return GrimForestChestCli.Run(chestArguments);
                }
                PrintUsage();
                return 2;
            case "--grim-forest-draw":
                if (GrimForestDrawCli.TryParseArguments(args, out var drawArguments)) {
                    return GrimForestDrawCli.Run(drawArguments);
                }
                PrintUsage();
                return 2;
            case "--grim-forest-team":
                if (GrimForestTeamCli.TryParseArguments(args, out var teamArguments)) {
                    return GrimForestTeamCli.Run(teamArguments);
                }
                PrintUsage();
                return 2;
            case "--grim-forest-daily":
                // Here TryParseArguments reports through a nullable Arguments. The null-forgiving
                // operator on the next call relies on a true result always coming with a non-null
                // value.
                if (GrimForestDailyCli.TryParseArguments(args, out GrimForestDailyCli.Arguments? forestArguments)) {
                    return GrimForestDailyCli.Run(forestArguments!);
                }
                PrintUsage();
                return 2;
            case "--cursed-city-inspect":
                // cityAccount starts at 0 so it has a defined value when the account argument is
                // absent and its out assignment never runs.
                long cityAccount = 0;
                // The pid is parsed with int.TryParse and must be positive, rather than going
                // through PidGrammar. Example: '--cursed-city-inspect 900' has Length 2 and leaves
                // the account at 0, while '--cursed-city-inspect 900 0' fails the positivity check
                // and prints usage.
                if ((args.Length is 2 or 3) &&
                    int.TryParse(args[1], out int cityPid) &&
                    cityPid > 0 &&
                    (args.Length == 2 || (long.TryParse(args[2], out cityAccount) &&
                        cityAccount > 0 &&
                        cityAccount <= FrameJson.MaxWireInteger))) {
                    // A supplied account must be above zero, so 0 can only mean that none was
                    // given, and it is turned into null.
                    return CursedCityDailyCli.Inspect(cityPid, cityAccount == 0 ? null : cityAccount);
                }

                Console.Error.WriteLine("Usage: --cursed-city-inspect <pid> [accountId]");
                return 2;
            case "--potion-mix-inspect":
                if (args.Length == 3
                    && PidGrammar.TryParse(args[1], out int potionPid)
                    && long.TryParse(args[2], out long potionAccount)
                    && potionAccount > 0
                    && potionAccount <= FrameJson.MaxWireInteger) {
                    return DungeonReplayCli.InspectPotions(potionPid, potionAccount);
                }
                Console.Error.WriteLine("Usage: --potion-mix-inspect <pid> <accountId>");
                return 2;
            case "--dungeon-replay-inspect":
                if (args.Length == 3
                    && PidGrammar.TryParse(args[1], out int replayPid)
                    && long.TryParse(args[2], out long replayAccount)
                    && replayAccount > 0
                    && replayAccount <= FrameJson.MaxWireInteger) {
                    return DungeonReplayCli.Inspect(replayPid, replayAccount);
                }
                Console.Error.WriteLine("Usage: --dungeon-replay-inspect <pid> <accountId>");
                return 2;
            case "--faction-wars-inspect":
                // Either no crypt rule (three arguments) or a complete four-part rule (seven);
                // lengths four to six are refused.
                if ((args.Length == 3 || args.Length == 7)
                    && PidGrammar.TryParse(args[1], out int wardPid)
                    && long.TryParse(args[2], out long wardAccount)
                    && wardAccount > 0
                    && wardAccount <= FrameJson.MaxWireInteger) {
                    if (args.Length == 3) {
                        return FactionWarsCli.Inspect(wardPid, wardAccount, null);
                    }
                    // Each rule field has its own range: crypt id 501 through 516 except 504,
                    // difficulty 1 or 2, stage 1 through 21, and a positive key limit. For
                    // example, '503 2 21 4' builds a rule, while '504 1 1 1', '517 1 1 1' or '503
                    // 3 1 1' fall through to the usage line.
                    if (int.TryParse(args[3], out var cryptId) && cryptId is >= 501 and <= 516 && cryptId != 504
                        && int.TryParse(args[4], out var cryptDifficulty) && cryptDifficulty is 1 or 2
                        && int.TryParse(args[5], out var stageNumber) && stageNumber is >= 1 and <= 21
                        && int.TryParse(args[6], out var maxKeys) && maxKeys > 0) {
                        return FactionWarsCli.Inspect(wardPid, wardAccount,
                            new FactionWarsCryptRule(cryptId, cryptDifficulty, stageNumber, maxKeys));
                    }
                }
                Console.Error.WriteLine("Usage: --faction-wars-inspect <pid> <accountId> [<cryptId> <difficulty> <stageNumber> <maxKeys>]");
                return 2;
            case "--grim-forest-status":
                // Same nullable-result pattern as --grim-forest-daily; a true result is taken to
                // carry non-null arguments.
                if (GrimForestStatusCli.TryParseArguments(args, out GrimForestStatusCli.Arguments? forestStatusArguments)) {
                    return GrimForestStatusCli.Run(forestStatusArguments!);
                }
                PrintUsage();
                return 2;
            case "--doom-tower-block":
                // The block, boss and silver commands share DoomTowerBlockCli.Run with identical
                // argument checks and differ only in the trailing booleans. Block passes false,
                // boss passes true, and silver passes false followed by an extra true.
                if (args.Length is 3 or 4 &&
                    PidGrammar.TryParse(args[1], out int towerPid) &&
                    long.TryParse(args[2], out long towerAccount) &&
                    towerAccount > 0 &&
                    (args.Length == 3 || args[3] == "--inspect")) {
                    return DoomTowerBlockCli.Run(towerPid, towerAccount, args.Length == 4, false);
                }

                PrintUsage();
                return 2;
            case "--doom-tower-boss":
                if (args.Length is 3 or 4 &&
                    PidGrammar.TryParse(args[1], out int bossPid) &&
                    long.TryParse(args[2], out long bossAccount) &&
                    bossAccount > 0 &&
                    (args.Length == 3 || args[3] == "--inspect")) {
                    return DoomTowerBlockCli.Run(bossPid, bossAccount, args.Length == 4, true);
                }

                PrintUsage();
                return 2;
            case "--doom-tower-silver":
                if (args.Length is 3 or 4 &&
                    PidGrammar.TryParse(args[1], out int silverPid) &&
                    long.TryParse(args[2], out long silverAccount) &&
                    silverAccount > 0 &&
                    (args.Length == 3 || args[3] == "--inspect")) {
                    return DoomTowerBlockCli.Run(silverPid, silverAccount, args.Length == 4,
                        false, true);
                }

                PrintUsage();
                return 2;
            case "--doom-tower-room":
                if (args.Length is 3 or 4 &&
                    PidGrammar.TryParse(args[1], out int roomPid) &&
                    long.TryParse(args[2], out long roomAccount) &&
                    roomAccount > 0 &&
                    (args.Length == 3 || args[3] == "--inspect")) {
                    // The room command keeps the same grammar but goes to its own handler.
                    return DoomTowerRoomCli.Run(roomPid, roomAccount, args.Length == 4);
                }

                PrintUsage();
                return 2;
            case "--tavern-upgrade":
                if (args.Length is 3 or 4 &&
                    PidGrammar.TryParse(args[1], out int tavernPid) &&
                    long.TryParse(args[2], out long tavernAccount) &&
                    tavernAccount > 0 &&
                    (args.Length == 3 || args[3] == "--inspect")) {
                    // Same optional --inspect grammar; only the handler differs.
                    return TavernUpgradeCli.Run(tavernPid, tavernAccount, args.Length == 4);
                }

                PrintUsage();
                return 2;
            case "--artifact-upgrade":
                if (args.Length is 3 or 4 &&
                    PidGrammar.TryParse(args[1], out int artifactPid) &&
                    long.TryParse(args[2], out long artifactAccount) &&
                    artifactAccount > 0 &&
                    (args.Length == 3 || args[3] == "--inspect")) {
                    // Same optional --inspect grammar, dispatched to the artifact upgrade handler
                    // that --accessory-upgrade-inspect also uses.
                    return ArtifactUpgradeCli.Run(artifactPid, artifactAccount, args.Length == 4);
                }

                PrintUsage();
                return 2;
            case "--accessory-upgrade-inspect":
                // Each value only has to parse here. No positivity or ceiling check is applied to
                // the account, quest or silver limit, so AccessoryApproval.IsValid is the only
                // gate on those values.
                if (args.Length == 5
                    && PidGrammar.TryParse(args[1], out var accessoryPid)
                    && long.TryParse(args[2], out var accessoryAccount)
                    && int.TryParse(args[3], out var accessoryQuest)
                    && long.TryParse(args[4], out var accessorySilver)) {
                    var approval = new AccessoryApproval(accessoryAccount, accessoryQuest, accessorySilver);
                    if (approval.IsValid) {
                        // Runs the artifact upgrade handler with inspect fixed to true, null in
                        // the fourth position and the approval last. This command has no form that
                        // runs without inspect.
                        return ArtifactUpgradeCli.Run(accessoryPid, accessoryAccount, true, null, approval);
                    }
                }

                PrintUsage();
                return 2;
            case "--post-fight-gear":
                // After the pid and a positive account, any number of trailing options are read in
                // order by the loop below.
                if (args.Length >= 3
                    && PidGrammar.TryParse(args[1], out int postFightPid)
                    && long.TryParse(args[2], out long postFightAccount)
                    && postFightAccount > 0) {
                    var inspect = false;
                    string? sellFile = null;
                    var postFightArgumentsValid = true;
                    // '--inspect' may appear more than once with the same effect. '--sell-file'
                    // consumes the following token, and if it is repeated the last path wins.
                    // Example: '... --sell-file a.json --inspect' gives sellFile 'a.json' and
                    // inspect true. A trailing '--sell-file' with nothing after it, or any other
                    // token, marks the arguments invalid and stops the scan.
                    for (var index = 3; index < args.Length; index++) {
                        if (args[index] == "--inspect") {
                            inspect = true;
                        }
                        else if (args[index] == "--sell-file" && index + 1 < args.Length) {
                            // The pre-increment skips the consumed token so the loop does not read
                            // it as an option. Because of this, a value that happens to be
                            // '--inspect' is taken as the path.
                            sellFile = args[++index];
                        }
                        else {
                            postFightArgumentsValid = false;
                            break;
                        }
                    }
                    if (postFightArgumentsValid) {
                        // The last argument is null for every call from this command.
                        return PostFightGearCli.Run(postFightPid, postFightAccount, inspect, sellFile, null);
                    }
                }

                PrintUsage();
                return 2;
            case "--market-shards":
                // --inspect is mandatory here: only the four-argument form is accepted, the
                // account is capped at FrameJson.MaxWireInteger, and the handler always receives
                // true.
                if (args.Length == 4
                    && args[3] == "--inspect"
                    && PidGrammar.TryParse(args[1], out int shardsPid)
                    && long.TryParse(args[2], out long shardsAccount)
                    && shardsAccount > 0
                    && shardsAccount <= FrameJson.MaxWireInteger) {
                    return MarketShardsCli.Run(shardsPid, shardsAccount, true);
                }

                PrintUsage();
                return 2;
            case "--summon-champions":
                if (args.Length is 3 or 4 &&
                    PidGrammar.TryParse(args[1], out var summonPid) &&
                    long.TryParse(args[2], out long summonAccount) &&
                    summonAccount > 0 &&
                    (args.Length == 3 || args[3] == "--inspect")) {
                    // Same optional --inspect grammar, entered through Standalone rather than Run.
                    return SummonChampionsCli.Standalone(summonPid, summonAccount, args.Length == 4);
                }

                PrintUsage();
                return 2;
            case "--quest-claim-all":
                if (args.Length is 3 or 4 &&
                    PidGrammar.TryParse(args[1], out var claimPid) &&
                    long.TryParse(args[2], out long claimAccount) &&
                    claimAccount > 0 &&
                    (args.Length == 3 || args[3] == "--inspect")) {
                    // Same optional --inspect grammar, also entered through Standalone.
                    return QuestClaimAllCli.Standalone(claimPid, claimAccount, args.Length == 4);
                }

                PrintUsage();
                return 2;
            case "--iron-twins":
                // The trailing flags must come from a fixed set of five and appear at most once
                // each. At most one of --inspect, --prepare, --finish and --start-only may be
                // present, and --summon-daily is allowed only alone or beside --finish. Examples:
                // '--finish --summon-daily' passes; '--inspect --summon-daily' and '--prepare
                // --prepare' print usage. No flags at all passes with every option false.
                if (args.Length >= 3 &&
                    PidGrammar.TryParse(args[1], out var ironPid) &&
                    long.TryParse(args[2], out long ironAccount) &&
                    ironAccount > 0 &&
                    args.Skip(3).All(value => value is "--inspect" or "--prepare" or "--finish"
                        or "--start-only" or "--summon-daily") &&
                    args.Skip(3).Distinct().Count() == args.Length - 3 &&
                    args.Skip(3).Count(value => value is "--inspect" or "--prepare"
                        or "--finish" or "--start-only") <= 1 &&
                    (!args.Contains("--summon-daily") ||
                        (!args.Contains("--inspect") && !args.Contains("--prepare")
                            && !args.Contains("--start-only")))) {
                    // Each option is recovered with args.Contains over the whole array. The last
                    // argument is a fixed false for this entry.
                    return IronTwinsCli.Run(ironPid, ironAccount, args.Contains("--inspect"),
                        args.Contains("--prepare"), args.Contains("--finish"),
                        args.Contains("--start-only"), args.Contains("--summon-daily"), false);
                }

                PrintUsage();
                return 2;
            case "--attach":
                // args[1] is parsed with int.TryParse rather than PidGrammar, and no other
                // argument is allowed before RunAttach opens the channel.
                if (args.Length != 2 || !int.TryParse(args[1], out int attachPid)) {
                    PrintUsage();
                    return 2;
                }

                return RunAttach(attachPid);
            case "--live-check":
                // The pid goes through PidGrammar. The second argument is the capability-sets file
                // path, passed on unread.
                if (args.Length != 3 || !PidGrammar.TryParse(args[1], out int checkPid)) {
                    PrintUsage();
                    return 2;
                }

                return LiveCheck.Run(checkPid, args[2]);
            case "--session":
                if (args.Length != 2 || !PidGrammar.TryParse(args[1], out int sessionPid)) {
                    PrintUsage();
                    return 2;
                }

                // Console.In is handed over as the source of request lines.
                return Session.Run(sessionPid, Console.In);
            case "--serve":
                // The choice between the per-client child and the legacy host depends only on
                // whether '--pid' appears anywhere after the command. args[1..] copies the array
                // without '--serve', so each parser sees only its own options.
                return args.Contains("--pid", StringComparer.Ordinal)
                    ? ServeClient(args[1..])
                    : ServeLegacy(args[1..]);
            case "--observe":
                // Sliced the same way as --serve; Observe checks the pid and optional port itself.
                return Observe(args[1..]);
            case "--nav-preview":
                // Takes a snapshot path and an optional destination; the destination is null when
                // omitted.
                if (args.Length is < 2 or > 3) {
                    PrintUsage();
                    return 2;
                }

                return NavigationPreview.Run(args[1], args.Length == 3 ? args[2] : null);
            case "--supervise":
                // The argument count selects the mode. A plan path alone is the dry run, a pid
                // plus plan is the live run, and a trailing --wait makes it the waiting run. A bad
                // pid in the latter two, or any other shape, prints usage.
                if (args.Length == 2) {
                    return SupervisedRun.DryRun(args[1]);
                }
                if (args.Length == 3 && PidGrammar.TryParse(args[1], out int supervisePid)) {
                    return SupervisedRun.Run(supervisePid, args[2]);
                }
                if (args.Length == 4 && args[3] == "--wait" && PidGrammar.TryParse(args[1], out int waitPid)) {
                    return SupervisedRun.Wait(waitPid, args[2]);
                }
                PrintUsage();
                return 2;
            case "--quest-claim":
                // Same count-based split as --supervise: a plan path alone is the dry run, and a
                // pid plus plan is the live claim.
                if (args.Length == 2) {
                    return QuestClaimCli.DryRun(args[1]);
                }
                if (args.Length == 3 && PidGrammar.TryParse(args[1], out int claimAttachPid)) {
                    return QuestClaimCli.Run(claimAttachPid, args[2]);
                }
                PrintUsage();
                return 2;
            case "--quest-preflight":
                // Both the pid and the quest id must parse; the quest id may be any int, with no
                // range check here.
                if (args.Length != 3 ||
                    !PidGrammar.TryParse(args[1], out int preflightPid) ||
                    !int.TryParse(args[2], out int preflightQuest)) {
                    PrintUsage();
                    return 2;
                }
                return QuestClaimCli.Preflight(preflightPid, preflightQuest);
            case "--desktop-action":
                // Takes no further arguments, because the request arrives on standard input
                // instead of the command line.
                if (args.Length != 1) {
                    PrintUsage();
                    return 2;
                }
                return DesktopActionCli.Run(Console.In);
            case "--action-host":
                // The desktop's resident warm action carrier: one PID, one
                // request per stdin line. With --observer-port the host is
                // handed the resident observer's port; the port must lie in
                // 1..65535.
                int? hostObserverPort = null;
                if ((args.Length == 2 || args.Length == 4)
                    && PidGrammar.TryParse(args[1], out int hostPid)) {
                    if (args.Length == 4) {
                        if (args[2] != "--observer-port"
                            || !int.TryParse(args[3], out int parsedPort)
                            || parsedPort is < 1 or > 65535) {
                            PrintUsage();
                            return 2;
                        }
                        hostObserverPort = parsedPort;
                    }
                    // Priority is lowered only after the arguments are accepted, so a refused
                    // command line never changes the process priority.
                    DemoteHost();
                    return ActionHostCli.Run(hostPid, hostObserverPort);
                }
                PrintUsage();
                return 2;
            // Matching on args[0] is case-sensitive, so a known command spelled with different
            // case also lands here and exits 2.
            default:
                PrintUsage();
                return 2;
        }
    }

    /// <summary>
    /// Writes the whole usage text to standard output as fixed lines. It takes no input, so every
    /// caller prints the same text whatever was wrong, and the caller supplies the exit code.
    /// </summary>
    private static void PrintUsage() {
        Console.WriteLine("--terminate-raid <pid> <startedUtc>");
        Console.WriteLine("--playtime-rewards <pid> <accountId> [--inspect]");
        Console.WriteLine("    Run or inspect one automatic playtime (Hourly Gifts) claim-all through");
        Console.WriteLine("    the game's own menu and button handler; never spends.");
        Console.WriteLine("--gem-mine <pid> <accountId> [--inspect]");
        Console.WriteLine("    Collect available Bastion mine gems once, or inspect without claiming.");
        Console.WriteLine("--arena-weekly-inspect <pid> <accountId> <classic|tag>");
        Console.WriteLine("--shop-rewards <pid> <accountId> [--inspect]");
        Console.WriteLine("    Run or inspect one bounded shop reward collection for free offers");
        Console.WriteLine("    and already-purchased claimable rewards; never spends.");
        Console.WriteLine("--close-offers <pid> <accountId> [--inspect]");
        Console.WriteLine("    Close visible offer popups and verify disappearance, or inspect only.");
        Console.WriteLine("--campaign-daily <pid> <accountId> [--inspect]");
        Console.WriteLine("--classic-arena <pid> <accountId> [--inspect]");
        Console.WriteLine("--demon-lord-inspect <pid> <accountId> <policy-directory>");
        Console.WriteLine("--demon-lord-chest <pid> <accountId> <difficultyId> <policy-directory>");
        Console.WriteLine("--demon-lord-review <pid> <accountId> <difficultyId> <policy-directory>");
        Console.WriteLine("    Inspect one read-only Arena step/state/token read, or run one bounded");
        Console.WriteLine("    farm loop with the saved account rules from artifacts/classic-arena");
        Console.WriteLine("    (the farm consumes one token per fight; refills follow the saved rules).");
        Console.WriteLine("--grim-forest-footprint <pid> <accountId> <difficultyId> <slotId> [--inspect]");
        Console.WriteLine("    Inspect one coherent Grim Forest model/view preflight (read-only), or");
        Console.WriteLine("    submit ONE explicit empty-stage footprint click through the owned helper");
        Console.WriteLine("    channel and reconcile it from a newer coherent sample. No adjacency");
        Console.WriteLine("    choice, navigation, purchase, fight or popup dismissal. Exit 0 verified,");
        Console.WriteLine("    3 definite no-click refusal, 1 uncertain, 2 usage.");
        Console.WriteLine("--grim-forest-chest <pid> <accountId> [--inspect]");
        Console.WriteLine("    Inspect the visible Grim Forest reward popup (read-only), or close ONE");
        Console.WriteLine("    mapped forest chest reward (ChestRewardType 61/62/63) through the game's");
        Console.WriteLine("    inherited OverlayContext.Close over the Forest map or Bastion. Verify");
        Console.WriteLine("    disappearance and unchanged energy. A replacement popup is reported, never closed.");
        Console.WriteLine("    Exit 0 verified, 4 replacement left, 3 definite no-call refusal,");
        Console.WriteLine("    1 uncertain, 2 usage.");
        Console.WriteLine("--grim-forest-draw <pid> <accountId> <difficultyId> <slotId> [--inspect]");
        Console.WriteLine("    Inspect the visible team dialog and durable per-slot draw (read-only), or");
        Console.WriteLine("    submit ONE first initial champion draw: the helper proves the game's own null");
        Console.WriteLine("    RollPrice for this difficulty/slot and the no-draw display, then invokes the");
        Console.WriteLine("    dialog's top-level TryRollHeroes once. A non-null price (a saved draw) is a");
        Console.WriteLine("    redraw and refuses. Reconciles by a newer durable nonempty drawn list plus a");
        Console.WriteLine("    distinct collection state, same rotation and no energy or redraw-key delta.");
        Console.WriteLine("    Accept, squad fill and Start are not implemented here. Exit 0 verified,");
        Console.WriteLine("    4 already drawn (no-op), 3 definite no-call refusal, 1 uncertain, 2 usage.");
        Console.WriteLine("--grim-forest-team <pid> <accountId> <difficultyId> <slotId> [--inspect]");
        Console.WriteLine("    Inspect the dialog, roll overlay and backing squad (read-only), or Confirm");
        Console.WriteLine("    the roll (inherited OverlayContext.Close), pick the first five drawn ids");
        Console.WriteLine("    and invoke the inherited StartBattleClick once through the owned helper.");
        Console.WriteLine("    Reconciles by the overlay gone, a full five-hero squad (or closed dialog),");
        Console.WriteLine("    one Distorted Energy debit and the same rotation. Exit 0 verified start,");
        Console.WriteLine("    4 already filled (no-op), 3 definite no-call refusal, 1 uncertain, 2 usage.");
        Console.WriteLine("--grim-forest-daily <pid> <accountId> <policy-directory> [--inspect]");
        Console.WriteLine("    Evaluate Grim Forest policy, shared 30-energy ledger, observed gates and");
        Console.WriteLine("    2-loss boss/choice-popup holds from <policy-directory>, and dispatch at most");
        Console.WriteLine("    one bounded step (chest close, footprint reveal, initial draw or team start).");
        Console.WriteLine("    Exit 0 settled/no-op, 3 refused/unavailable/held, 1 uncertain, 2 usage.");
        Console.WriteLine("--grim-forest-status <pid> <accountId> <history-root>");
        Console.WriteLine("--cursed-city-inspect <pid> [accountId]");
        Console.WriteLine("--potion-mix-inspect <pid> <accountId>");
        Console.WriteLine("--dungeon-replay-inspect <pid> <accountId>");
        Console.WriteLine("--faction-wars-inspect <pid> <accountId> [<cryptId> <difficulty> <stageNumber> <maxKeys>]");
        Console.WriteLine("    Read-only Grim Forest Areas status for exactly one account: observed");
        Console.WriteLine("    Distorted Energy, rotation revision, per-difficulty crowns/Leshun/progress,");
        Console.WriteLine("    durable boss holds and live choice holds as one JSON object on stdout.");
        Console.WriteLine("    Opens no channel, dispatches nothing, writes nothing. Exit 0, 1 unavailable, 2 usage.");
        Console.WriteLine("--doom-tower-block <pid> <accountId> [--inspect]");
        Console.WriteLine("    Inspect the Doom Tower schedule, wave block, background facts and");
        Console.WriteLine("    ledger (read-only), or dispatch ONE game-owned auto-climb wave block");
        Console.WriteLine("    with a durable gold-key day reservation; never requests a boss and");
        Console.WriteLine("    never purchases. A live dispatch requires the desktop-owned");
        Console.WriteLine("    IXLERIX_DOOM_TOWER_HISTORY root and the account's saved policy file.");
        Console.WriteLine("--doom-tower-boss <pid> <accountId> [--inspect]");
        Console.WriteLine("    Inspect only, or dispatch ONE foreground Doom Tower boss fight (the");
        Console.WriteLine("    schedule's derived unpassed boss; background idle, one attempt per");
        Console.WriteLine("    run, its own day-ledger row) and acknowledge the game's finish");
        Console.WriteLine("    dialog. The same history root and policy requirements apply.");
        Console.WriteLine("--doom-tower-silver <pid> <accountId> [--inspect]");
        Console.WriteLine("    Inspect the strict-priority silver-key resolution, the observed 701");
        Console.WriteLine("    stock and the silver ledger (read-only), or dispatch ONE bounded");
        Console.WriteLine("    silver-key boss-repeat fight on the receiver's already-passed boss");
        Console.WriteLine("    floor (exactly one battle per dispatch, its own durable silver-key");
        Console.WriteLine("    day ledger, reconciled by the observed 701 delta). The same history");
        Console.WriteLine("    root and policy requirements apply; never purchases.");
        Console.WriteLine("--doom-tower-room <pid> <accountId> [--inspect]");
        Console.WriteLine("    Inspect the +5-day secret-room resolution, its gates, candidates,");
        Console.WriteLine("    lockout ledger and the silver ledger's chamber rows (read-only), or");
        Console.WriteLine("    dispatch the day's ONE decoded chamber fight on an eligible room:");
        Console.WriteLine("    a durable silver-ledger chamber reservation, tower-room-navigate,");
        Console.WriteLine("    tower-room-start (the static one-silver-key entry price), the shared");
        Console.WriteLine("    foreground fight wait and finish ack, reconciled by the observed 701");
        Console.WriteLine("    delta (a loss records the room ledger's defeat; the second defeat on");
        Console.WriteLine("    a room latches its 48-hour lockout). The same history root and");
        Console.WriteLine("    policy requirements apply; never purchases.");
        Console.WriteLine("--tavern-upgrade <pid> <accountId> [--inspect]");
        Console.WriteLine("    Run or inspect the guarded daily tavern upgrade quest; no reward claim.");
        Console.WriteLine("--artifact-upgrade <pid> <accountId> [--inspect]");
        Console.WriteLine("--accessory-upgrade-inspect <pid> <accountId> <questId> <maxSilver>");
        Console.WriteLine("    Roll one level-zero item to +4 in the background, or inspect the Daily candidate.");
        Console.WriteLine("--summon-champions <pid> <accountId> [--inspect]");
        Console.WriteLine("--market-shards <pid> <accountId> --inspect");
        Console.WriteLine("    Run or inspect the guarded daily summon quest.");
        Console.WriteLine("--quest-claim-all <pid> <accountId> [--inspect]");
        Console.WriteLine("    Claim eligible rewards from all four open quest sections.");
        Console.WriteLine("--forge-advanced-inspect <pid> <accountId>");
        Console.WriteLine("    Read current Advanced Forge quests and Resilience/Perception recipe prices.");
        Console.WriteLine("--gear-ascension-inspect <pid> <accountId> [gearId]");
        Console.WriteLine("    Read current gear quest data and prices, or quote one piece through the helper.");
        Console.WriteLine("--glyph-advanced-inspect <pid> <accountId> [<gearId> <materialId>]");
        Console.WriteLine("    Read the current Glyph catalog and quest, or quote one owned gear and material pair.");
        Console.WriteLine("--mastery-advanced-inspect <pid> <accountId> [heroId [nodeId]]");
        Console.WriteLine("    Read the Mastery quest, node prerequisites and prices, and one owned champion's scrolls and unlocked nodes.");
        Console.WriteLine("    Supply both IDs to quote one node through the read-only helper step.");
        Console.WriteLine("--abyss-devourer-advanced-inspect <pid> <accountId>");
        Console.WriteLine("--weekly-clan-boss-advanced-inspect <pid> <accountId>");
        Console.WriteLine("    Read current Hydra and Chimera key quests, key balances, weekly resets and loaded clan difficulty rows.");
        Console.WriteLine("--forge-advanced-quote <pid> <accountId> <recipeId> [charmId]");
        Console.WriteLine("    Check the live quest, recipe, wallet and optional Charm through the read-only helper step.");
        Console.WriteLine("--forge-relic-quote <pid> <accountId> <material1> <material2> <material3> <material4>");
        Console.WriteLine("    Check an open Relic quest and the proposed four-slot mix without crafting.");
        Console.WriteLine("       ZentaTia.Engine.Cli --iron-twins <pid> <accountId> [--inspect|--prepare|--finish|--start-only] [--summon-daily]");
        // The 'usage:' header opens this block of one-line forms only, not the whole text.
        Console.WriteLine("usage: ZentaTia.Engine.Cli --attach <pid>");
        Console.WriteLine("       ZentaTia.Engine.Cli --live-check <pid> <sets.json>");
        Console.WriteLine("       ZentaTia.Engine.Cli --session <pid>");
        Console.WriteLine("       ZentaTia.Engine.Cli --serve [port] [--process-names <name,name,...>]");
        Console.WriteLine("       ZentaTia.Engine.Cli --serve --pid <pid> [port]");
        Console.WriteLine("       ZentaTia.Engine.Cli --observe <pid> [port]");
        Console.WriteLine("       ZentaTia.Engine.Cli --supervise <plan.json>");
        Console.WriteLine("       ZentaTia.Engine.Cli --supervise <pid> <plan.json> [--wait]");
        Console.WriteLine("       ZentaTia.Engine.Cli --quest-claim <plan.json>");
        Console.WriteLine("       ZentaTia.Engine.Cli --quest-claim <pid> <plan.json>");
        Console.WriteLine("       ZentaTia.Engine.Cli --quest-preflight <pid> <questId>");
        Console.WriteLine("       ZentaTia.Engine.Cli --desktop-action (one strict JSON request on stdin)");
        Console.WriteLine("       ZentaTia.Engine.Cli --loyalty-reward <pid> <accountId> [--inspect]");
        Console.WriteLine("       ZentaTia.Engine.Cli --nav-preview <snapshot.json> [destination]");
        // The empty line separates the one-line forms above from the longer per-command
        // descriptions that follow.
        Console.WriteLine();
        Console.WriteLine("--attach <pid>");
        Console.WriteLine("    One-shot attach demo for one PID: opens the contract v7 channel,");
        Console.WriteLine("    completes the hello handshake, then pings and echoes once and");
        Console.WriteLine("    branches on resolve_class's outcome: the surface-less contingency");
        Console.WriteLine("    keeps the named METADATA_UNAVAILABLE leg, while a live success runs");
        Console.WriteLine("    the armed-surface resolution/gate sequence plus the v3 action");
        Console.WriteLine("    commands' named refusal legs (helper-resolver/05,");
        Console.WriteLine("    navigation-popup/02).");
        Console.WriteLine("--live-check <pid> <sets.json> (helper-resolver/08, navigation-popup/02, 04, 13, arena-discovery/02)");
        Console.WriteLine("    Live driver for the resolution surfaces against ONE running pid:");
        Console.WriteLine("    hello/ping/echo, one read-only resolve_class_namespace query per");
        Console.WriteLine("    declared \"namespaces\" entry (each an explicit class name the file");
        Console.WriteLine("    supplies - the Engine never guesses one), one read-only");
        Console.WriteLine("    list_class_members per declared \"members\" entry (the v7 member");
        Console.WriteLine("    enumeration, printed as `ok (N members, truncated=...)` or its named");
        Console.WriteLine("    failure), then observe_screen, then");
        Console.WriteLine("    for every declared capability set: each element resolves individually");
        Console.WriteLine("    and gate_evaluate evaluates the set (the demoDisabled leg is one");
        Console.WriteLine("    extra gate leg), then the v3 actionSets the same way, then gate_state");
        Console.WriteLine("    (so the report covers the action capabilities too), then travel_home");
        Console.WriteLine("    only when the file opts in with \"travelHome\": true, then one");
        Console.WriteLine("    activate_element per \"activates\" entry in file order (one one-step");
        Console.WriteLine("    action request each), then action_gate_state last.");
        Console.WriteLine("    Successes AND named failures both print lawfully (the live pass");
        Console.WriteLine("    decides expectations, not the Cli); `ping` follows every failing");
        Console.WriteLine("    leg; exit 0 iff every leg answered a named outcome — channel-level");
        Console.WriteLine("    faults or unparseable replies exit nonzero, no retries, fail closed.");
        Console.WriteLine("--session <pid> (engine-session/01)");
        Console.WriteLine("    One long-lived read-only session over ONE open channel. The channel is");
        Console.WriteLine("    opened once, then one request is read per stdin line and answered in the");
        Console.WriteLine("    same format as --live-check (request id on every named failure, plus the");
        Console.WriteLine("    ping that follows it). The fixed read-only grammar is: ping; echo <text>;");
        Console.WriteLine("    observe_screen; resolve_class <name> [namespace]; list_class_members");
        Console.WriteLine("    <name> [namespace]; read_static_field <class> [namespace] <field>; quit.");
        Console.WriteLine("    Parsing is strict: an unknown line prints");
        Console.WriteLine("    SESSION_USAGE and sends no frame. A failed request does not end the");
        Console.WriteLine("    session; quit, end of input or an unrecoverable channel fault does, and");
        Console.WriteLine("    the closing line says which. No action command is available (decisions");
        Console.WriteLine("    19, 43), nothing is injected and no contract changes.");
        // The 8736 default shown here matches the defaultPort constant in ServeLegacy.
        Console.WriteLine("--serve [port] (default 8736)");
        Console.WriteLine("    Localhost-only HTTP status host (http://127.0.0.1:<port>/):");
        Console.WriteLine("      GET  /api/clients");
        Console.WriteLine("      POST /api/clients/{pid}/attach   -> {ok, id, echoLatencyMs} or {ok:false, code, message}");
        Console.WriteLine("      POST /api/clients/{pid}/detach");
        Console.WriteLine("    Raid-like process names are matched case-insensitively and config");
        Console.WriteLine("    with --process-names; default \"RaidClient,target\" so the stub target");
        Console.WriteLine("    counts for the demo. Attached channel state lives in this process");
        Console.WriteLine("    only (single-user local demo host, no multi-user support).");
        Console.WriteLine("--serve --pid <pid> [port]");
        Console.WriteLine("    contracts/engine-api.md per-client engine child: snapshot reads");
        Console.WriteLine("    stay external, plus the v2 action_gate helper-channel report");
        Console.WriteLine("    (a 200 payload leg, never an HTTP leg). It");
        Console.WriteLine("    binds an OS-assigned loopback port (or the given [port]), prints");
        Console.WriteLine("    \"HOST_READY <port>\" as its first stdout line, then serves");
        Console.WriteLine("      GET /api/clients/{pid}/state");
        Console.WriteLine("    until the bound process exits or its lifetime changes, tears down");
        Console.WriteLine("    with exit code 0 afterwards. Every failure is a named");
        Console.WriteLine("    contracts/engine-api.md §7 leg with its fixed sentence.");
        Console.WriteLine("--observe <pid> [port]");
        Console.WriteLine("    Observation-only per-client engine child: the same loopback");
        Console.WriteLine("    endpoint, HOST_READY line and external GameRead snapshot as");
        Console.WriteLine("    --serve --pid, but it opens no helper channel, so the v2");
        Console.WriteLine("    action_gate member is always the named ACTION_GATE_UNAVAILABLE");
        Console.WriteLine("    payload leg. The pid obeys the same section 4 grammar and the");
        Console.WriteLine("    port the same 1..65535 rule. No injection, no helper messaging,");
        Console.WriteLine("    no game action; the human drives the client.");
        Console.WriteLine("--supervise <plan.json> (navigation-popup/09)");
        Console.WriteLine("    Dry run of the supervised action register: parses the plan, prints every");
        Console.WriteLine("    declared action's verdict (APPROVED, or the named ACTION_NOT_APPROVED");
        Console.WriteLine("    refusal) and the arena-exemption preflight. No pid, no channel, no click.");
        Console.WriteLine("--supervise <pid> <plan.json> (navigation-popup/09)");
        Console.WriteLine("    The supervised run: attaches to ONE user-launched client and executes the");
        Console.WriteLine("    register's approved actions one at a time, in register order -- travel");
        Console.WriteLine("    home, a Shortcut menu route, a Battle tree route, the regular offer");
        Console.WriteLine("    dismissal, the single-time offer two-step decline, the Battle review");
        Console.WriteLine("    (background) two-stage resolution. Each action prints its decision-38 step");
        Console.WriteLine("    log, the observed state, the read-only read-back and a named DONE line;");
        Console.WriteLine("    an unapproved action is never attempted and is refused by name. A step");
        Console.WriteLine("    that does not reconcile stops the run (no retries, decision 18) and names");
        Console.WriteLine("    every approved action that did not run. Nothing here is unattended: the");
        Console.WriteLine("    register is a file the user edits outside the runner (decisions 19, 43).");
        Console.WriteLine("    With --wait the same run holds ONE channel open for the whole pass and");
        Console.WriteLine("    executes approvals APPENDED to the plan as the operator records them");
        Console.WriteLine("    (a second attach would answer HANDSHAKE_TIMEOUT: the ready event is");
        Console.WriteLine("    one-shot). An already-run approval may not be re-scoped, and the plan's");
        Console.WriteLine("    route table may not change mid-pass: both are named refusals. The plan");
        Console.WriteLine("    marks the pass finished with \"done\": true.");
        Console.WriteLine("--quest-claim <plan.json> (first daily-claim slice)");
        Console.WriteLine("    Dry run of ONE explicit quest-reward claim: parses the plan (the");
        Console.WriteLine("    account's real AccountId — never a PID — plus the quest's id and");
        Console.WriteLine("    prototype id and the bound process), prints the admitted-entry");
        Console.WriteLine("    verdict. No pid, no channel, no process contact.");
        Console.WriteLine("--quest-claim <pid> <plan.json> (first daily-claim slice)");
        Console.WriteLine("    The claim run on ONE bound client: one fresh engine read verifies");
        Console.WriteLine("    the process identity (pid + StartedUtc), the account identity and");
        Console.WriteLine("    the quest's daily proof (CategoryId 16, or CategoryId 3 with the");
        Console.WriteLine("    row's own read PeriodicQuestGroupId value 1), Completed state and");
        Console.WriteLine("    unclaimed prize; the helper action gate is sampled immediately");
        Console.WriteLine("    before the send; at most ONE dispatch follows, never a replay on");
        Console.WriteLine("    timeout or an unreadable outcome; a second fresh read must observe");
        Console.WriteLine("    the PrizeGiven transition on the same quest row, else the result is");
        Console.WriteLine("    named and left unreconciled. With an empty admitted-entry table");
        Console.WriteLine("    every attempt refuses with CLAIM_ENTRY_UNADMITTED before any frame.");
        Console.WriteLine("--quest-preflight <pid> <questId> (2026-11-13 integration-fix slice)");
        Console.WriteLine("    READ-ONLY receiver preflight on ONE bound client: one owned helper");
        Console.WriteLine("    channel carries the action-gate report AND the helper's in-process");
        Console.WriteLine("    receiver walk (quest_preflight) for the named quest id. It never");
        Console.WriteLine("    claims, never invokes, never arms a dispatch request and needs no");
        Console.WriteLine("    hold settings (there is no claim to hold); the named walk legs");
        Console.WriteLine("    (QUEST_RECEIVER_UNRESOLVED / QUEST_RECEIVER_MISMATCH) and the");
        Console.WriteLine("    attach/gate causes are reported verbatim. While the helper's cold");
        Console.WriteLine("    metadata discovery warms, the read-only availability poll re-asks on");
        Console.WriteLine("    a bounded budget; there is no implicit injection and no retry on any");
        Console.WriteLine("    attach or outcome failure.");
        Console.WriteLine("--desktop-action (desktop-actions/01)");
        Console.WriteLine("    The Electron desktop's ONE action child per request: reads ONE strict JSON");
        Console.WriteLine("    request from stdin ({version:1, pid, startedUtc, accountId, action[, questId,");
        Console.WriteLine("    allowEnergyReward, allowRefillReward]}; contracts/desktop-actions.md) and");
        Console.WriteLine("    refuses unknown or malformed input before any read or mutation (exit 2).");
        Console.WriteLine("    ONE fresh external snapshot validates the request's process session");
        Console.WriteLine("    (StartedUtc), account identity and admitted build against the request");
        Console.WriteLine("    (named refusals, exit 1); then the existing guarded CLI for the action is");
        Console.WriteLine("    invoked verbatim and its named logs and exit code are forwarded. For");
        Console.WriteLine("    quest-claim the plan's prototype id comes from that validated fresh read's");
        Console.WriteLine("    quest row and the hold settings are constructed from the request's two");
        Console.WriteLine("    explicit allow booleans; the claim runs in-process under this request's");
        Console.WriteLine("    hold policy (the hold variable is set for this isolated run, then restored).");
        Console.WriteLine("--action-host <pid> [--observer-port <port>] (desktop-actions §action host)");
        Console.WriteLine("    The desktop's RESIDENT warm action carrier for one PID: pays the read");
        Console.WriteLine("    session's warm-up once at startup, then serves one strict JSON request");
        Console.WriteLine("    per stdin line with the same fresh-read identity gates and in-process");
        Console.WriteLine("    invoke as --desktop-action (plus the host-required botSession member).");
        Console.WriteLine("    Every accepted request ends with one ACTION_HOST_RESULT <exit> line on");
        Console.WriteLine("    stdout; end of input exits cleanly. The host stays up across refusals");
        Console.WriteLine("    and never runs two actions at once. With --observer-port the host first");
        Console.WriteLine("    adopts the resident observer's validated resolution state (bounded poll;");
        Console.WriteLine("    pid + process start bound to this side's own read) so the first read only");
        Console.WriteLine("    revalidates; a cold, invalid or mismatched handoff self-warms by name.");
        Console.WriteLine("--nav-preview <snapshot.json> [destination] (ACT-01-PREVIEW)");
        Console.WriteLine("    Offline readiness preview over a SAVED engine-api v3 snapshot envelope");
        Console.WriteLine("    (the bytes a per-client engine serves, not a JSONL recording). Prints one");
        Console.WriteLine("    structured JSON report for NavigationRouteTable.Declared(): every");
        Console.WriteLine("    destination's ordered legs, expected screens, binding gaps and the router's");
        Console.WriteLine("    structural verdict (NAV_ROUTE_UNAVAILABLE while the table's deeper legs stay");
        Console.WriteLine("    unbound), plus the snapshot's historical identity and observed Views.");
        Console.WriteLine("    Unproven facts are named: route-digest binding, the live invocation surface,");
        Console.WriteLine("    the screen-vocabulary mapping, combat (positive battle evidence denies, its");
        Console.WriteLine("    absence proves nothing) and unlock readiness. previewOnly:true and");
        Console.WriteLine("    executionEnabled:false always: a captured snapshot never authorizes an");
        Console.WriteLine("    action, even if the file claims enabled gates. No pid, no helper channel, no");
        Console.WriteLine("    injection, no input, no live process. Exit 0 is a well-formed (blocked)");
        Console.WriteLine("    preview; exit 2 is bad grammar/input, an unknown destination");
        Console.WriteLine("    (NAV_DESTINATION_UNKNOWN), an unreadable file (NAV_PREVIEW_FILE_UNREADABLE),");
        Console.WriteLine("    an unsupported version (ENGINE_API_VERSION_MISMATCH) or a malformed");
        Console.WriteLine("    snapshot (ENGINE_SCHEMA_INVALID). Omitted destination reports all four.");
    }

    /// <summary>
    /// With the surface armed, resolve the build's metadata through the
    /// helper channel: field legs for the view model's 0x10 and 0x18, a
    /// method leg, a namespaced class leg, the gate_evaluate legs (the full
    /// stub set enabled, the demo-disabled set refused by name), the
    /// manifest-absent field leg and the gate_state report. Typed failures
    /// exit nonzero with the code named; a ping after the gate legs proves
    /// the channel survived, then the action legs follow.
    /// </summary>
    internal static int ResolveAgainstArmedSurface(EngineChannel channel, long classAddress) {
        // classAddress is the value RunAttach's first resolve_class returned. It is only printed
        // here and, unlike the namespaced address below, not checked for sign.
        Console.WriteLine($"resolve_class: ok (address {classAddress})");
        // The offset must be exactly 0x10. Any other value, including 0, ends the demo with exit 1
        // before later legs run.
        long viewOffset = channel.ResolveField("AppViewModel", "buttons");
        if (viewOffset != 0x10) {
            Console.Error.WriteLine($"RESOLUTION_LEG_DISAGREEMENT: resolve_field 'AppViewModel.buttons' resolved offset {viewOffset}, " +
                $"not the stub surface contract's fixed 0x10; the field leg disagrees.");
            return 1;
        }

        Console.WriteLine($"resolve_field: ok (offset {viewOffset})");
        // The second field leg must come back as 0x18, eight bytes past the first. Each leg stops
        // the whole sequence on its own mismatch.
        long linksOffset = channel.ResolveField("AppViewModel", "links");
        if (linksOffset != 0x18) {
            Console.Error.WriteLine($"RESOLUTION_LEG_DISAGREEMENT: resolve_field 'AppViewModel.links' resolved offset {linksOffset}, " +
                $"not the versioned manifest value's fixed 0x18; the field leg disagrees.");
            return 1;
        }

        Console.WriteLine($"resolve_field: ok (offset {linksOffset})");
        // Only the sign of the method handle is checked: any value above zero passes, and 0 or a
        // negative value fails.
        long methodHandle = channel.ResolveMethod("AppViewModel", "OnStart");
        if (methodHandle <= 0) {
            Console.Error.WriteLine($"RESOLUTION_LEG_DISAGREEMENT: resolve_method 'AppViewModel.OnStart' resolved {methodHandle}, " +
                $"not a positive method handle; the method leg disagrees.");
            return 1;
        }

        Console.WriteLine($"resolve_method: ok (handle {methodHandle})");
        // Unlike the first class lookup, this one passes a namespace and requires a positive
        // address.
        long namespacedAddress = channel.ResolveClass("StubScreen", "Stub.UI");
        if (namespacedAddress <= 0) {
            Console.Error.WriteLine($"RESOLUTION_LEG_DISAGREEMENT: resolve_class class 'Stub.UI.StubScreen' resolved {namespacedAddress}, " +
                $"not a positive class address; the namespaced leg disagrees.");
            return 1;
        }

        Console.WriteLine($"resolve_class: ok (address {namespacedAddress})");
        // The set groups the class, the 0x10 field and the method already resolved one by one
        // above, so the gate is asked to validate them together.
        var declaredSet = new[] {
            new ResolutionElement(ResolutionKind.Class, "AppViewModel", "AppViewModel", ""),
            new ResolutionElement(ResolutionKind.Field, "AppViewModel", "buttons"),
            new ResolutionElement(ResolutionKind.Method, "AppViewModel", "OnStart"),
        };
        // The result is a nullable bool, so comparing it with true treats both false and null as a
        // disagreement.
        bool? enabled = channel.GateEvaluate("stub-demo", declaredSet);
        if (enabled != true) {
            Console.Error.WriteLine("RESOLUTION_LEG_DISAGREEMENT: gate_evaluate 'stub-demo' reported enabled=false; " +
                "the full stub set must validate, so the gate leg disagrees.");
            return 1;
        }

        Console.WriteLine("gate_evaluate: ok (capability stub-demo enabled)");
        try {
            // This call must throw; returning normally means the absent class was accepted. Only
            // RESOLUTION_SET_INVALID is caught, and any other code propagates to RunAttach's outer
            // catch and exits 1.
            channel.GateEvaluate("demo-disabled", new[] {
                new ResolutionElement(ResolutionKind.Class, "Demo.Example.NeverPresent", "Demo.Example.NeverPresent", ""),
            });
            Console.Error.WriteLine("RESOLUTION_LEG_DISAGREEMENT: gate_evaluate 'demo-disabled' reported enabled; the stub surface " +
                "must not carry class 'Demo.Example.NeverPresent', so the demo-disabled leg stays unproven.");
            return 1;
        }
        catch (ChannelException reject) when (reject.Code == "RESOLUTION_SET_INVALID") {
            // The code alone is not enough: the message must also name the absent class, compared
            // ordinally so a difference in case also fails.
            if (!reject.Message.Contains("class 'Demo.Example.NeverPresent'", StringComparison.Ordinal)) {
                Console.Error.WriteLine($"RESOLUTION_LEG_DISAGREEMENT: {reject.Code}: {reject.Message}");
                return 1;
            }

            Console.WriteLine("gate_evaluate: demo-disabled disabled named: class 'Demo.Example.NeverPresent'");
        }
        try {
            // Expected to throw MANIFEST_VALUE_MISSING. A success, or any other code that escapes
            // to RunAttach, ends the run with exit 1.
            channel.ResolveField("StubManifestNeeds", "late");
            Console.Error.WriteLine("RESOLUTION_LEG_DISAGREEMENT: resolve_field 'StubManifestNeeds.late' succeeded; the versioned " +
                "manifest carries no value for it, so the manifest-absent leg stays unproven.");
            return 1;
        }
        catch (ChannelException absence) when (absence.Code == "MANIFEST_VALUE_MISSING") {
            // As with the gate refusal, the message must name the field it refused, or the leg
            // counts as a disagreement.
            if (!absence.Message.Contains("StubManifestNeeds.late", StringComparison.Ordinal)) {
                Console.Error.WriteLine($"RESOLUTION_LEG_DISAGREEMENT: {absence.Code}: {absence.Message}");
                return 1;
            }

            Console.WriteLine($"resolve_field: MANIFEST_VALUE_MISSING (expected for StubManifestNeeds.late; request id {absence.RequestId} echoed; fail closed)");
        }

        // gate_state is read after both gate_evaluate calls. The check requires both entries, so
        // the refused evaluation must still leave a demo-disabled entry behind.
        var entries = channel.GateState();
        // FirstOrDefault yields null when a capability is absent, and the next condition treats a
        // missing entry the same as a wrong Enabled value.
        var enabledEntry = entries.FirstOrDefault(entry => entry.Capability == "stub-demo");
        var disabledEntry = entries.FirstOrDefault(entry => entry.Capability == "demo-disabled");
        if (enabledEntry is null || !enabledEntry.Enabled || disabledEntry is null || disabledEntry.Enabled) {
            Console.Error.WriteLine("RESOLUTION_LEG_DISAGREEMENT: gate_state did not report stub-demo enabled=true with demo-disabled enabled=false.");
            return 1;
        }

        // Yn prints the flags in lowercase.
        Console.WriteLine($"gate_state: stub-demo enabled={Yn(enabledEntry.Enabled)}, demo-disabled enabled={Yn(disabledEntry.Enabled)}");
        // This ping shows the channel still answers after two expected refusals, before the action
        // legs start.
        channel.Ping();
        Console.WriteLine("ping: ok (after gate legs)");
        // The action legs' exit code becomes this method's result and, through RunAttach, the
        // process exit code.
        return ResolveArmedActions(channel);
    }

    /// <summary>
    /// The v3 action-command legs, each on this build's named failure:
    /// observe_screen reports the absence of a screen vocabulary as the
    /// named SCREEN_NOT_RECOGNIZED; activate_element refuses an element that
    /// is not part of any gate-validated capability set; travel_home reports
    /// SCREEN_NOT_RECOGNIZED as well, never a success. A legged refusal exits
    /// nonzero with the code named. The action_gate_state leg follows last
    /// and must read an empty registry.
    /// </summary>
    internal static int ResolveArmedActions(EngineChannel channel) {
        try {
            // observe_screen is expected to refuse; a returned screen ends the run with exit 1.
            var observed = channel.ObserveScreen();
            Console.Error.WriteLine($"ACTION_LEG_DISAGREEMENT: observe_screen succeeded (screen '{observed.Screen}'); the stub surface registers no validated screen, so the named SCREEN_NOT_RECOGNIZED leg stays unproven.");
            return 1;
        }
        catch (ChannelException reject) when (reject.Code == "SCREEN_NOT_RECOGNIZED") {
            // The whole sentence must appear in the message, matched ordinally. A
            // SCREEN_NOT_RECOGNIZED with different wording still counts as a disagreement.
            if (!reject.Message.Contains("Screen not recognized: the current screen matches no validated screen on this build; the step was not attempted.", StringComparison.Ordinal)) {
                Console.Error.WriteLine($"ACTION_LEG_DISAGREEMENT: {reject.Code}: {reject.Message}");
                return 1;
            }

            Console.WriteLine($"observe_screen: SCREEN_NOT_RECOGNIZED (expected on the stub surface; request id {reject.RequestId} echoed; channel open)");
        }

        try {
            // This is the same method the gate legs resolved. The expected refusal shows that
            // being resolvable alone does not make an element actionable.
            channel.ActivateElement(new ActionElement("AppViewModel", "OnStart"));
            Console.Error.WriteLine("ACTION_LEG_DISAGREEMENT: activate_element succeeded for method 'AppViewModel.OnStart'; the stub build " +
                "registers no action capability, so the named ELEMENT_NOT_ACTIONABLE leg stays unproven.");
            return 1;
        }
        catch (ChannelException reject) when (reject.Code == "ELEMENT_NOT_ACTIONABLE") {
            // Both fragments must appear: the element's name and the reason clause. Either one
            // missing is reported as a disagreement with the raw code and message.
            if (!reject.Message.Contains("method 'AppViewModel.OnStart'", StringComparison.Ordinal)
                || !reject.Message.Contains("it is not part of any gate-validated capability set", StringComparison.Ordinal)) {
                Console.Error.WriteLine($"ACTION_LEG_DISAGREEMENT: {reject.Code}: {reject.Message}");
                return 1;
            }

            Console.WriteLine($"activate_element: ELEMENT_NOT_ACTIONABLE named: method 'AppViewModel.OnStart' (expected; request id {reject.RequestId} echoed; channel open)");
        }

        try {
            // travel_home goes through the same expected-refusal check and exact sentence match as
            // observe_screen.
            var observed = channel.TravelHome();
            Console.Error.WriteLine($"ACTION_LEG_DISAGREEMENT: travel_home succeeded (screen '{observed.Screen}'); the stub surface registers no validated screen, so the named SCREEN_NOT_RECOGNIZED leg stays unproven.");
            return 1;
        }
        catch (ChannelException reject) when (reject.Code == "SCREEN_NOT_RECOGNIZED") {
            if (!reject.Message.Contains("Screen not recognized: the current screen matches no validated screen on this build; the step was not attempted.", StringComparison.Ordinal)) {
                Console.Error.WriteLine($"ACTION_LEG_DISAGREEMENT: {reject.Code}: {reject.Message}");
                return 1;
            }

            Console.WriteLine($"travel_home: SCREEN_NOT_RECOGNIZED (expected on the stub surface; request id {reject.RequestId} echoed; channel open)");
        }

        // Any nonzero count fails, so an action gate registry with even one capability ends the
        // run with exit 1.
        var actionEntries = channel.ActionGateState();
        if (actionEntries.Count != 0) {
            Console.Error.WriteLine($"ACTION_LEG_DISAGREEMENT: action_gate_state reported {actionEntries.Count} capabilities; " +
                $"the stub build registers none, so the empty-registry leg stays unproven.");
            return 1;
        }

        Console.WriteLine("action_gate_state: ok (no action capabilities registered)");
        // A final ping after three refused action requests, before returning 0, the only success
        // exit of the armed path.
        channel.Ping();
        Console.WriteLine("ping: ok (after action legs)");
        return 0;
    }

    /// <summary>
    /// Runs the current host process at BelowNormal priority.
    /// Best-effort: a failure to adjust priority (or a platform without the
    /// class) is not a host failure.
    /// </summary>
    internal static void DemoteHost() {
        try {
            // The using declaration disposes the Process object for the current process once the
            // priority is set or the setter throws.
            using var self = System.Diagnostics.Process.GetCurrentProcess();
            self.PriorityClass = System.Diagnostics.ProcessPriorityClass.BelowNormal;
        }
        catch (Exception) {
            // Best-effort demotion only.
        }
    }

    /// <summary>
    /// Returns lowercase 'true' or 'false', unlike bool.ToString(), which gives 'True' and 'False'.
    /// </summary>
    internal static string Yn(bool value) {
        return value ? "true" : "false";
    }

    /// <summary>
    /// The observation-only per-client engine child: --observe &lt;pid&gt;
    /// [port]. The same loopback endpoint, HOST_READY line and external
    /// GameRead snapshot as --serve --pid, but no helper channel is ever
    /// opened, so the v2 actionGate member is always the named
    /// ACTION_GATE_UNAVAILABLE payload leg.
    /// </summary>
    internal static int Observe(string[] rest) {
        // rest excludes '--observe', so one element is a pid alone and two add a port. Zero, or
        // three or more, print usage.
        if (rest.Length is < 1 or > 2) {
            PrintUsage();
            return 2;
        }

        // A bad pid gets its own stderr message naming the grammar instead of the usage text,
        // still with exit 2.
        if (!PidGrammar.TryParse(rest[0], out int pid)) {
            Console.Error.WriteLine($"'{rest[0]}' is not a process id per the contracts/engine-api.md section 4 grammar.");
            return 2;
        }

        int? requestedPort = null;
        if (rest.Length == 2) {
            // The port is optional; when it is absent, requestedPort stays null and RunClient
            // receives null.
            if (!int.TryParse(rest[1], out int parsedPort) || parsedPort is < 1 or > 65535) {
                PrintUsage();
                return 2;
            }

            requestedPort = parsedPort;
        }

        // Both roots come from the environment. An unset or whitespace-only Grim Forest root drops
        // that observer by passing null, while the Cursed City root is forwarded as read, possibly
        // null.
        string? historyRoot = Environment.GetEnvironmentVariable("IXLERIX_GRIM_FOREST_HISTORY");
        string? cityRoot = Environment.GetEnvironmentVariable("IXLERIX_CURSED_CITY_ROOT");
        // Priority drops only after the argument checks pass, as with --action-host.
        DemoteHost();
        // Compared with ServeClient's call, this one passes true as the third argument and
        // supplies two observer callbacks. Both callbacks capture pid from this method, so the
        // status arguments always carry the pid from the command line.
        return SnapshotServer.RunClient(
            pid, requestedPort, true,
            string.IsNullOrWhiteSpace(historyRoot) ? null : (source, startedUtc, accountId) =>
                GrimForestStatusCli.Observe(
                    source, startedUtc,
                    new GrimForestStatusCli.Arguments(pid, accountId, historyRoot)),
            (source, startedUtc, accountId, includeQuests) =>
                CursedCityDailyCli.Observe(source, startedUtc, pid, accountId, cityRoot, includeQuests));
    }

    /// <summary>
    /// The per-client engine child (contracts/engine-api.md section 3):
    /// --serve --pid &lt;pid&gt; [port]. Binds the loopback endpoint, prints
    /// the HOST_READY readiness line first, then serves the per-pid
    /// snapshot until the bound process exits or its lifetime changes — at
    /// which point it tears down the endpoint with exit code 0.
    /// </summary>
    internal static int ServeClient(string[] rest) {
        // Both values are nullable so the loop can tell 'not seen yet' from a parsed value.
        int? pid = null;
        int? requestedPort = null;
        // Options may come in any order, so '--pid 42 9000' and '9000 --pid 42' both parse. A
        // second --pid, a --pid with no value, a second port, a non-numeric token or a port
        // outside 1..65535 each end with usage and exit 2.
        for (int index = 0; index < rest.Length; index++) {
            if (rest[index] == "--pid") {
                if (pid is not null || index + 1 >= rest.Length) {
                    PrintUsage();
                    return 2;
                }

                // The pre-increment consumes the value so the loop does not treat it as a port. On
                // failure, rest[index] now holds that value, which the message quotes.
                if (!PidGrammar.TryParse(rest[++index], out int parsedPid)) {
                    Console.Error.WriteLine($"'{rest[index]}' is not a process id per the contracts/engine-api.md section 4 grammar.");
                    return 2;
                }

                pid = parsedPid;
            }
            else if (requestedPort is not null || !int.TryParse(rest[index], out int parsedPort) || parsedPort is < 1 or > 65535) {
                PrintUsage();
                return 2;
            }
            else {
                requestedPort = parsedPort;
            }
        }

        if (pid is null) {
            PrintUsage();
            return 2;
        }

        // Here the third argument is false and no observer callbacks are passed, unlike Observe's
        // call.
        return SnapshotServer.RunClient(pid.Value, requestedPort, false, null, null);
    }

    /// <summary>
    /// Starts the legacy status host on a port and a case-insensitive allow-list of process names,
    /// both optional on the command line.
    /// </summary>
    internal static int ServeLegacy(string[] rest) {
        const int defaultPort = 8736;
        int port = defaultPort;
        bool sawPort = false;
        // The default allow-list, used when --process-names is absent; it is split and trimmed the
        // same way as a supplied list.
        string processNames = "RaidClient,target";
        for (int i = 0; i < rest.Length; i++) {
            // A repeated --process-names is accepted and the last value wins, because only the
            // port has a seen-flag.
            if (rest[i] == "--process-names") {
                if (i + 1 >= rest.Length) {
                    PrintUsage();
                    return 2;
                }

                processNames = rest[i + 1];
                i++;
                continue;
            }

            // Any token that is neither --process-names nor its value is taken as the port. Only
            // one port is allowed, and it must lie in 1..65535.
            if (sawPort || !int.TryParse(rest[i], out int parsed) || parsed is < 1 or > 65535) {
                PrintUsage();
                return 2;
            }

            port = parsed;
            sawPort = true;
        }

        // Empty pieces are dropped and whitespace is trimmed before the set is built, so 'a, ,b,'
        // yields {a, b}. The OrdinalIgnoreCase comparer makes 'A' and 'a' a single entry, and an
        // empty --process-names value yields an empty set.
        var allow = processNames.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return ServeHost.Run(port, allow);
    }
}
