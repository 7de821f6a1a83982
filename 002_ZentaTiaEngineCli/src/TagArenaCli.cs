/*
 * Drives Tag Arena series farming for one account through TagArenaFarming.Run. This file supplies
 * the pieces that loop needs: a pinned observation reader, channel step calls, history read and
 * append, refills, popup clearing, pause checks, and optional gear and preset preparation. The
 * history directory must be set and the policy must validate before anything is read or opened.
 * Exit 0 means finished. Exit 3 means a step was cancelled before dispatch or a navigation
 * precondition was unmet, and that outcome is also printed on stdout. Exit 1 covers every other
 * expected failure.
 */
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// Tag Arena continuity farming for one desktop request: one token per series against the weakest
/// admitted opponent of a fixed board, the squad's staged teams and gear before each series, and
/// inbox then gem refills as the rules allow. The history directory is IXLERIX_TAG_ARENA_HISTORY.
/// </summary>
public static class TagArenaCli
{
    public static int Run(int pid, long accountId, TagArenaPolicy policy, ArenaSquadAssignment? squad)
    {
        try
        {
            // A missing variable throws IOException, ending with exit 1 before the policy is
            // checked or the client is touched.
            string historyRoot = Environment.GetEnvironmentVariable("IXLERIX_TAG_ARENA_HISTORY")
                ?? throw new IOException("The Tag Arena history directory must be supplied by the desktop owner (IXLERIX_TAG_ARENA_HISTORY); no series runs without it.");
            policy.Validate();
            var history = new TagArenaHistory(historyRoot, accountId);
            // Every read goes through this reader for this pid and account. Validate discards the
            // observation, so its only effect is whatever the reader throws.
            Func<ClientObservation> pinned = ActionSources.PinnedReader(pid, accountId, "Tag Arena");
            ClientObservation Read() => pinned();
            void Validate() => Read();
            // The first validation happens before the channel is opened.
            Validate();
            using EngineChannel channel = EngineChannel.Open(pid);
            // Every step carries the policy's power cap, token reserve and avoided champions, so
            // the worker applies them on each call.
            TagArenaChannelState Send(string step, long opponentId, ClassicArenaObjectives.Target? quest)
            {
                try
                {
                    return channel.TagArenaStep(step, opponentId, policy.MaxOpponentTeamPower, policy.TokenReserve,
                        policy.AvoidChampionIds, quest);
                }
                // The worker cancelled the step before running it, so nothing was dispatched.
                catch (ChannelException exception) when (exception.Code == TagArenaFarming.DispatchCancelledCode)
                {
                    // Rethrown as TagArenaNotExecutedException so the outer catch reports exit 3.
                    throw new TagArenaNotExecutedException(step, exception.Message);
                }
                catch (ChannelException exception) when (exception.Code + ":" == TagArenaFarming.TargetUnavailablePrefix)
                {
                    // The channel code plus a colon must equal the prefix exactly, and the prefix
                    // is prepended to the message again.
                    throw new TagArenaTargetUnavailableException(TagArenaFarming.TargetUnavailablePrefix + " " + exception.Message);
                }
            }
            TagArenaFarming.State Step(string step, long opponentId)
            {
                TagArenaChannelState state = Send(step, opponentId, null);
                // checked makes a token count outside the int range throw instead of wrapping
                // around.
                return new TagArenaFarming.State(step, state.StateName, state.OpponentId, state.BattleId, state.Result,
                    state.RoundsWon, checked((int)state.Tokens));
            }
            // A quest-team step installs and checks the matchup's team; HigherPower carries no presets.
            TagArenaFarming.QuestPreparation PrepareMatchup(ClassicArenaObjectives.Progress quest, long opponentId)
            {
                // A HigherPower quest is sent with no preset ids. Other quests use the policy's
                // advanced presets, or an empty list when those are null.
                TagArenaChannelState prepared = Send("quest-team", opponentId,
                    new ClassicArenaObjectives.Target(accountId, quest.PrototypeId, quest.QuestId, quest.DeadlineUtc,
                        quest.PrototypeId == TagArenaObjectives.HigherPower ? [] : policy.AdvancedPresetIds ?? []));
                // A null QuestQualified counts as not qualified, and missing opponent ids become
                // an empty list.
                return new TagArenaFarming.QuestPreparation(prepared.QuestQualified == true, prepared.QuestOpponentIds ?? []);
            }
            // The refill ledger lives under the same history root and account as the series
            // history.
            var refills = new ArenaInboxRefills.Ledger(historyRoot, accountId);
            Action delay = () => Thread.Sleep(500);
            // In tryRefill, the gem refill is tried only when the inbox path is disabled or
            // returns false, and only when MaxGemRefillsPerReset is above 0. prepareGear is null
            // when the squad has no members, and preparePreset is null when it has no tag preset
            // ids.
            TagArenaFarming.Run(accountId, policy,
                () => Read().Arena?.Tag,
                Step, Validate, history.Read, history.Append, delay, Console.WriteLine,
                clearPopups: () => channel.CloseOfferPopups(Validate, Console.WriteLine),
                // An inbox refill first, then one gem refill within the reset's allowance.
                tryRefill: row => policy.UsesInboxRefills && ArenaInboxRefills.TryRefill("Tag Arena",
                        policy.UseExpiringInboxRefills, policy.AdditionalInboxRefillsPerDay, policy.TokenReserve,
                        () => channel.ArenaInboxStep(accountId, "inspect", tagOpponentId: row.Id),
                        (item, resetId) => channel.ArenaInboxStep(accountId, "claim", item, resetId, row.Id),
                        Validate, refills, delay, Console.WriteLine)
                    || policy.MaxGemRefillsPerReset > 0 && TagArenaShop.Refill(historyRoot, accountId,
                        policy.MaxGemRefillsPerReset, () => channel.TagArenaShopStep(accountId, row.Id),
                        quote => channel.TagArenaShopStep(accountId, row.Id, quote), Validate, Console.WriteLine),
                shouldPause: () => ActionPause.Requested(accountId),
                prepareGear: squad is { Members.Length: > 0 }
                    ? () => ArenaSquadGear.PrepareActiveArenaTeam(pid, accountId, "tag-team-arena", squad, channel, Read,
                        Validate, Console.WriteLine)
                    : null,
                readSeriesQuest: () => TagArenaObjectives.ReadSeries(Read().Quests, DateTime.UtcNow)!,
                readMatchups: () => ArenaAdvancedRead.TryReadTagMatchups(Read()),
                prepareMatchup: PrepareMatchup,
                preparePreset: squad?.TagPresetIds is { } presets
                    ? () => channel.SquadGearReadTeam(accountId, "tag-team-arena", 0, 0, presets)
                    : null);
            // Success is only a console line; no desktop outcome is printed on this path.
            Console.WriteLine("tag-arena: finished");
            return 0;
        }
        catch (Exception exception) when (exception is TagArenaNotExecutedException or
            ChannelException { Code: "NAV_PRECONDITION_UNMET" })
        {
            // A cancelled step reports TAG_ARENA_NOT_EXECUTED, and a navigation failure keeps its
            // channel code.
            string code = exception is ChannelException channelFailure ? channelFailure.Code : "TAG_ARENA_NOT_EXECUTED";
            Console.Error.WriteLine(code + ": " + exception.Message);
            // This failure is written on stdout as a desktop outcome, in addition to the stderr
            // line.
            Console.WriteLine(DesktopActionOutcome.Failure("tag-arena-farm", code, exception.Message));
            return 3;
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or IOException or ChannelException or
                                          FormatException or InvalidOperationException or UnauthorizedAccessException)
        {
            // This filter is reached only after the first one, so ChannelExceptions other than
            // NAV_PRECONDITION_UNMET land here with exit 1.
            Console.Error.WriteLine("TAG_ARENA_UNAVAILABLE: " + exception.Message);
            return 1;
        }
    }
}
