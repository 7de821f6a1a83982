/*
 * Automates repeated Tag Arena series on one account by driving the game through the injected step
 * callback, which moves between named screens and reports a State. Each pass of Run reads the idle
 * opponent list, checks the token balance, may spend a refill, then revalidates the policy's
 * chosen row against a fresh read and prepares teams and quests. It then persists a pending
 * attempt, starts one series, and polls until a win or loss with a round tally. BoardIdentity and
 * AttemptedOnBoard tie persisted attempts to one page of opponents, so a target whose series has
 * begun is not dispatched again on that page.
 */
using System.Text.Json;
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

/// <summary>Continuity farming of Tag Arena series for token consumption.</summary>
public static class TagArenaFarming
{
    /// <summary>
    /// A board counts as complete only with exactly this many distinct positive ids. Refills are
    /// considered only while the policy's reserve is below this count.
    /// </summary>
    public const int PageRows = 10;
    /// <summary>
    /// A started series must lower the observed balance by exactly this amount, or its outcome is
    /// recorded as unknown.
    /// </summary>
    public const int TokensPerSeries = 1;
    public const string DispatchCancelledCode = "TAG_ARENA_DISPATCH_CANCELLED";
    public const string TargetUnavailablePrefix = "TAG_ARENA_TARGET_UNAVAILABLE:";

    /// <summary>
    /// Snapshot returned by every step call. StateName drives navigation ("list", "selection",
    /// "reward", "finished", "bastion"). OpponentId and BattleId correlate a running series, and a
    /// negative Tokens value means the balance could not be read.
    /// </summary>
    public sealed record State
    {
        public State(string Step, string StateName, long OpponentId, string BattleId, string Result, int RoundsWon, int Tokens)
        {
            this.Step = Step;
            this.StateName = StateName;
            this.OpponentId = OpponentId;
            this.BattleId = BattleId;
            this.Result = Result;
            this.RoundsWon = RoundsWon;
            this.Tokens = Tokens;
        }

        public string Step { get; init; }
        public string StateName { get; init; }
        public long OpponentId { get; init; }
        public string BattleId { get; init; }
        public string Result { get; init; }
        public int RoundsWon { get; init; }
        public int Tokens { get; init; }
    }

    /// <summary>
    /// Result of prepareMatchup. Qualified tells whether the installed team fits the open target,
    /// and OpponentIds lists the rows that the redirect in Run may choose instead.
    /// </summary>
    public sealed record QuestPreparation
    {
        public QuestPreparation(bool Qualified, IReadOnlyList<long> OpponentIds)
        {
            this.Qualified = Qualified;
            this.OpponentIds = OpponentIds;
        }

        public bool Qualified { get; init; }
        public IReadOnlyList<long> OpponentIds { get; init; }
    }

    /// <summary>The opponent board's identity, or null when the page cannot be held fixed: incomplete, or with any opponent repeated.</summary>
    public static string BoardIdentity(IReadOnlyList<ArenaOpponent> opponents)
    {
        // For example, nine rows yield null, and so do ten rows where one id repeats or is zero.
        if (opponents == null || opponents.Count != PageRows) return null;
        var ids = opponents.Select(o => o.Id).ToArray();
        if (ids.Any(id => id < 1) || ids.Distinct().Count() != ids.Length) return null;
        // Sorting makes the identity independent of row order, so a re-sorted page holding the
        // same ten ids gives the same string.
        return string.Join(",", ids.Order());
    }

    /// <summary>
    /// Whether this account's latest durable outcome for the exact opponent proves that the
    /// series began.
    /// </summary>
    public static bool AttemptedOnBoard(IEnumerable<TagArenaAttempt> attempts, long accountId, string boardId, long opponentId)
    {
        // One attempt is stored twice, first as "pending" and again when settled, so each
        // AttemptId keeps only its last record in the order the sequence yields. A latest record
        // of "not-executed" leaves the opponent eligible; "pending", "unknown", "win" and "loss"
        // all mark the series as begun.
        return attempts
            .Where(a => a.AccountId == accountId && a.BoardId == boardId && a.OpponentId == opponentId)
            .GroupBy(a => a.AttemptId)
            .Select(group => group.Last())
            .Any(a => a.Result != "not-executed");
    }

    public static void Run(
        long accountId,
        TagArenaPolicy policy,
        Func<ArenaListSnapshot> readList,
        Func<string, long, State> step,
        Action validateIdentity,
        Func<TagArenaAttempt[]> history,
        Action<TagArenaAttempt> persist,
        Action wait,
        Action<string> log,
        Func<DateTimeOffset> clock = null,
        Action clearPopups = null,
        Func<ArenaOpponent, bool> tryRefill = null,
        Func<bool> shouldPause = null,
        Action prepareGear = null,
        // A missing or failed sibling quest read makes the credit decision unavailable too.
        Func<TagArenaObjectives.SeriesProgress> readSeriesQuest = null,
        Func<IReadOnlyList<ClassicArenaObjectives.Progress>> readMatchups = null,
        // Installs and revalidates a matchup's requested Arena Team before its target is confirmed.
        Func<ClassicArenaObjectives.Progress, long, QuestPreparation> prepareMatchup = null,
        // Restores the operator's configured Arena Team after a matchup-specific installer changes its caption.
        Action preparePreset = null)
    {
        // The policy is validated before any navigation, so an invalid policy changes nothing in
        // the game.
        policy.Validate();
        clock ??= () => DateTimeOffset.UtcNow;

        validateIdentity();
        clearPopups?.Invoke();
        var state = step("open", 0);
        // If the game opens straight into an opponent's selection, it returns to the bastion and
        // reopens, so the loop always starts from the list.
        if (state.StateName == "selection") { RestoreList();  clearPopups?.Invoke(); state = step("open", 0); }
        state = WaitForState(state, 0, "list");

        // Holds ids whose series settled during this run. They stay excluded even after the board
        // changes, and the count decides whether FailForObservation throws or only logs.
        var dispatched = new HashSet<long>();
        string lastBoard = null;
        while (true)
        {
            if (Pause()) return;
            validateIdentity();
            state = step("inspect", 0);
            // Every pass must begin at the idle list; any other screen aborts the whole run.
            if (state.StateName != "list") throw new IOException("Tag Arena is not at an idle opponent list.");
            var snapshot = readList();
            // Null when the page is not the Tag list or is not a full page of distinct ids.
            var boardId = snapshot?.Tag == true ? BoardIdentity(snapshot.Opponents) : null;

            // Spending the observed balance must still leave its reserve intact after the fixed cost.
            var affordable = policy.TokenAllowance(state.Tokens, TokensPerSeries) >= TokensPerSeries;
            // A refill is considered only at a balance of exactly zero, with refills allowed, a
            // reserve below PageRows and a refill callback supplied.
            var refill = state.Tokens == 0
                && policy.UsesRefills
                && policy.TokenReserve < PageRows
                && tryRefill != null;
            // A free refresh is only useful if something can be spent afterwards, either tokens or
            // a refill.
            bool canRefreshBoard = snapshot is not null && snapshot.Tag && snapshot.FreeRefresh is true && (affordable || refill);
            if (snapshot is null || !snapshot.Tag || boardId is null)
            {
                // An incomplete page may be the service's truthful end of the arena.
                if (canRefreshBoard) { YieldCurrentBoard(null, "Tag Arena: incomplete opponent board; using the game's free page refresh."); return; }
                // When no series settled this run, this throws a not-executed error so the caller
                // may retry; otherwise it only logs.
                FailForObservation(snapshot is null || !snapshot.Tag
                    ? "Tag Arena opponent list is unavailable."
                    : $"Tag Arena opponent board is not a full page of {PageRows} distinct ids.");
                return;
            }

            // A successful refresh is a new board: other accounts' defeats re-sort it.
            if (lastBoard != null && lastBoard != boardId)
                log("Tag Arena: the opponent board changed between series; every target this run already dispatched stays excluded.");
            lastBoard = boardId;

            // This check comes after the board checks, so an unreadable page is reported first.
            if (state.Tokens < 0) throw new IOException("Tag Arena token balance is unavailable; no series is dispatched.");
            // History is read only when something could be spent. Otherwise the empty list is
            // harmless, because no selection follows.
            var attempts = affordable || refill ? history() : [];
            // Eligible rows exclude this run's settled targets and any opponent with a begun
            // attempt on this same board identity.
            var eligible = snapshot.Opponents
                .Where(o => !dispatched.Contains(o.Id)
                    && !AttemptedOnBoard(attempts, accountId, boardId, o.Id)).ToList();

            if (!affordable && refill)
            {
                // The policy chooses the target; the refill decides whether this still-open row
                // yields a fresh charge.
                var refilledOnBoard = false;
                // The policy chooses again after each removal, so a dropped row makes way for its
                // next preference.
                while (policy.SelectOpponent(eligible) is { } refillOpponent)
                {
                    // Refresh the final read before spending it so a reorder cannot redirect a round onto another player.
                    validateIdentity();
                    var fresh = readList();
                    if (fresh is null || !fresh.Tag || BoardIdentity(fresh.Opponents) != boardId)
                    {
                        FailForObservation("Tag Arena board changed before a refill.");
                        return;
                    }

                    // Single cannot miss, because the fresh board has the same identity and
                    // therefore holds this id exactly once.
                    var row = fresh.Opponents.Single(row => row.Id == refillOpponent.Id);
                    // A changed power, a nonzero status or a policy rejection drops only this row.
                    // The selection loop below instead aborts on a changed row.
                    if (row.TeamsPower != refillOpponent.TeamsPower || row.Status != 0 || !policy.AdmitsChampions(row))
                    {
                        // This row no longer qualifies for a refill; remove and try the next.
                        eligible.Remove(refillOpponent);
                        continue;
                    }

                    try
                    {
                        if (Pause()) return;
                        // A false result ends the refill attempt; the balance stays zero and the
                        // affordability check below decides what follows.
                        if (!tryRefill(row)) break;   // genuine charge limit.
                        validateIdentity();
                        // After a refill the list is reread, so state.Tokens reflects the new
                        // charge.
                        state = WaitForState(step("inspect", 0), 0, "list");
                        refilledOnBoard = true;
                    }
                    catch (TagArenaTargetUnavailableException ex)
                    {
                        // Defeated; remove and try the next candidate this pass may hold.
                        log(ex.Message);
                        eligible.Remove(refillOpponent);
                        continue;
                    }
                    // At most one refill succeeds per pass.
                    break;
                }
                // After a refill the run yields instead of dispatching; the next run starts with
                // the refilled balance.
                if (refilledOnBoard) { log(ActionSummary.Format(new { kind = "tag-arena-yield", reason = "refill" })); return; }
            }
            // This stops when unaffordable, unless a refill was considered and no eligible target
            // remains. In that case selection finds nothing, and the free page refresh may be used
            // because canRefreshBoard accepts a pending refill.
            if (!affordable && (!refill || policy.SelectOpponent(eligible) != null))
            {
                log($"Tag Arena: {state.Tokens} observed tokens cannot fund one series while keeping the " +
                    $"reserve of {policy.TokenReserve}; nothing is dispatched.");
                RestoreList();
                return;
            }

            ArenaOpponent selected = null;
            ArenaOpponent fallback = null;
            // Holds the id of a redirected target, so that a second visit to it whose alternate
            // still fails is dropped rather than redirected again.
            long? excludedPrimary = null;
            ClassicArenaObjectives.Progress[] eligibleMatchups = [];
            while (true)
            {
                if (!affordable) break;
                // A redirect target from the previous pass takes precedence for exactly one pass.
                var candidate = fallback ?? policy.SelectOpponent(eligible);
                if (candidate is null) break;
                fallback = null;
                validateIdentity();
                var fresh = readList();
                if (fresh is null || !fresh.Tag || BoardIdentity(fresh.Opponents) != boardId)
                {
                    FailForObservation("Tag Arena opponent board changed before selection.");
                    return;
                }
                var row = fresh.Opponents.SingleOrDefault(o => o.Id == candidate.Id);
                // Unlike the refill path, a changed or missing row here aborts the run by
                // exception.
                if (row is null || row.TeamsPower != candidate.TeamsPower || row.Status != 0)
                    throw new IOException("Selected Tag Arena opponent changed or cannot be revalidated.");
                if (!policy.AdmitsChampions(row)) { eligible.Remove(candidate); continue; }
                if (Pause()) return;

                // The game may report the target as already defeated; that row is dropped and the
                // next one is tried.
                try { state = step("select", candidate.Id); }
                catch (TagArenaTargetUnavailableException ex)
                { log(ex.Message); eligible.Remove(candidate); continue; }

                state = WaitForState(state, candidate.Id, "selection");
                // A just-opened target can finish loading briefly.
                wait();
                if (Pause()) return;

                // Quest progress is read for each candidate. A failed read yields no matchups, so
                // no team preparation follows.
                eligibleMatchups = Quest(readMatchups, [])
                    .Where(quest => !quest.Complete)
                    .ToArray();
                try
                {
                    // Prepare the primary installer only under its compatible matchup. Revalidate the
                    // same open target afterward so a change or failure cannot emit any round.
                    preparePreset?.Invoke();
                    if (prepareMatchup is not null)
                        foreach (var matchup in eligibleMatchups.Where(quest => quest.PrototypeId != 5365006))
                        {
                            validateIdentity();
                            if (prepareMatchup(matchup, candidate.Id).Qualified) break;
                        }

                    prepareGear?.Invoke();
                    if (Pause()) return;

                    QuestPreparation alternate = null;
                    if (prepareMatchup is not null)
                    {
                        // SingleOrDefault throws if that prototype appears more than once.
                        var advanced = eligibleMatchups.SingleOrDefault(quest => quest.PrototypeId == 5365006);
                        if (advanced is not null)
                        {
                            validateIdentity();
                            alternate = prepareMatchup(advanced, candidate.Id);
                        }
                    }

                    // This is the second visit to a redirected target: if the alternate still does
                    // not qualify, the row is dropped.
                    if (excludedPrimary == candidate.Id && alternate?.Qualified != true)
                    {
                        log("Tag Arena Advanced quest: the alternate no longer qualifies after the final power check.");
                        eligible.Remove(candidate);
                        if (!ReopenList()) return;
                        continue;
                    }
                    // On a first visit where the alternate fails, another eligible row from its
                    // permitted ids is chosen, the list is reopened, and the loop continues.
                    // Without such a row, the current candidate is kept.
                    if (excludedPrimary is null && alternate is not null && !alternate.Qualified)
                    {
                        var permitted = alternate;
                        var redirect = policy.SelectOpponent(eligible
                            .Where(row => permitted.OpponentIds.Contains(row.Id) && row.Id != candidate.Id)
                            .ToArray());
                        if (redirect is not null)
                        {
                            if (!ReopenList()) return;
                            log("Tag Arena Advanced quest: selecting an eligible opponent with a stronger round.");
                            fallback = redirect;
                            excludedPrimary = redirect.Id;
                            continue;
                        }
                    }
                }
                catch (ChannelException ex) when (ex.Code == "NAV_PRECONDITION_UNMET")
                {
                    // The list is restored when possible, but the original navigation error is
                    // what propagates.
                    try { RestoreList(); }
                    catch { /* Reporting the incomplete preparation is more specific. */ }
                    throw;
                }

                // The row comes from the fresh read, so the attempt records the revalidated power
                // and name.
                selected = row;
                break;
            }
            if (selected is null)
            {
                if (canRefreshBoard)
                {
                    YieldCurrentBoard(boardId, "Tag Arena: no eligible opponents; using the game's free page refresh.");
                    return;
                }
                log("Tag Arena: no eligible opponent remains on this board; nothing is dispatched.");
                RestoreList();
                return;
            }

            if (Pause()) return;

            // Quest progress is read once per series, before the dispatch.
            var seriesQuestBefore = Quest(readSeriesQuest, null);

            // The attempt starts as "pending", with the balance observed before the start as
            // TokensBefore.
            var attempt = new TagArenaAttempt(
                Guid.NewGuid().ToString("N"),
                accountId,
                selected.Id,
                boardId,
                selected.TeamsPower,
                clock(),
                null,
                "pending",
                null,
                state.Tokens,
                null,
                selected.Name,
                null,
                selected.Clan,
                selected.TagTeamChampionIds?.Select(team => team.ToArray()).ToArray());
            // Settled records are persisted and summarized. The initial pending record is
            // persisted directly and logged as strict camel-case JSON instead.
            void Persist(TagArenaAttempt settled)
            {
                persist(settled);
                log(ActionSummary.Format(new { kind = "tag-arena-series", series = settled }));
            }
            // The attempt is persisted before the start, so a failure after dispatch still leaves
            // a record that excludes this opponent on this board.
            persist(attempt);
            log(JsonSerializer.Serialize(attempt, ActivityJson.StrictCamelCase));
            // Set only after start returns. It decides which catch clause classifies a failure as
            // "unknown" or "not-executed".
            bool dispatchStarted = false;
            try
            {
                validateIdentity();
                state = step("start", selected.Id);
                dispatchStarted = true;
                var battleId = state.BattleId;
                if (string.IsNullOrWhiteSpace(battleId) || state.OpponentId != selected.Id)
                    throw new IOException("Tag Arena start has no correlated battle identity.");
                // Polling stops at the reward or finished screen, after 1200 reads, or after ten
                // minutes, whichever comes first.
                var deadline = clock().AddMinutes(10);
                for (var read = 0; state.StateName is not ("reward" or "finished") && read < 1200 && clock() < deadline; read++)
                {
                    wait();
                    validateIdentity();
                    state = step("inspect", selected.Id);
                    if (state.BattleId != battleId || state.OpponentId != selected.Id)
                        throw new IOException("Tag Arena result identity changed.");
                }
                if (state.StateName is not ("reward" or "finished") ||
                    state.Result is not ("win" or "loss") ||
                    !TagArenaWire.IsRoundsWon(state.Result, state.RoundsWon))
                    throw new IOException("Tag Arena outcome or round tally is unknown; no retry.");
                // For example, with TokensBefore at 5, the balance must read exactly 4 after the
                // series.
                if (state.Tokens != attempt.TokensBefore - TokensPerSeries)
                    throw new IOException(
                        $"Tag Arena observed {attempt.TokensBefore} -> {state.Tokens} tokens for one series; " +
                        "the outcome is unknown and no retry follows.");

                attempt = attempt with
                {
                    Result = state.Result,
                    BattleId = battleId,
                    TokensAfter = state.Tokens,
                    FinishedAt = clock(),
                    RoundsWon = state.RoundsWon
                };
                Persist(attempt);
                // The id is added only after the settled record has been persisted.
                dispatched.Add(selected.Id);

                // Cleanup failures leave the settled outcome recorded; nothing is retried.
                try
                {
                    // Acknowledging the reward may land on the finished screen or directly on the
                    // list; a finished screen is then closed back to the list.
                    if (state.StateName == "reward")
                    {
                        validateIdentity();
                        state = WaitForState(step("ack-reward", selected.Id), selected.Id, "finished", "list");
                    }
                    if (state.StateName == "finished")
                    {
                        validateIdentity();
                        state = WaitForState(step("finish", selected.Id), 0, "list");
                    }
                }
                catch (Exception ex)
                {
                    throw new IOException(
                        $"Tag Arena settled series {battleId} but its cleanup did not finish " +
                        $"({ex.Message}); nothing is retried.", ex);
                }

                // A failed second quest read only skips the credit log; the outcome is already durable.
                if (seriesQuestBefore is not null && !seriesQuestBefore.Complete &&
                    Quest(readSeriesQuest, null) is { } seriesQuestAfter &&
                    TagArenaObjectives.CreditsSeries(seriesQuestBefore, seriesQuestAfter))
                    log($"Tag Arena Advanced quest 5362004 credited by Raid " +
                        $"({seriesQuestAfter.Collected}/5).");

                // A matchup that requires a win is checked only when at least one round was won.
                if (eligibleMatchups.Length > 0)
                {
                    var after = Quest(readMatchups, []);
                    foreach (var matchup in eligibleMatchups)
                    {
                        if (matchup.RequiresWin && !(attempt.RoundsWon > 0))
                            continue;
                        if (after.Any(row => TagArenaObjectives.CreditsMatchup(matchup, row)))
                            log($"Tag Arena Advanced quest {matchup.PrototypeId} credited by Raid (1/1).");
                    }
                }

                // A loss with StopAfterLoss set leaves the outer loop after returning to the
                // bastion, so Run ends without error.
                if (policy.StopAfterLoss && attempt.Result == "loss") { RestoreList(); break; }
            }
            catch (Exception ex) when (dispatchStarted && attempt.Result == "pending" &&
                (ex is TagArenaNotExecutedException || ex is ChannelException))
            {
                // The start was submitted but the outcome was not verified, so the attempt is
                // recorded as "unknown" and still excludes the opponent.
                Persist(attempt with { Result = "unknown", FinishedAt = clock() });
                throw new IOException(
                    $"Tag Arena submitted the series but could not verify its outcome ({ex.Message}); nothing is retried.", ex);
            }
            catch (TagArenaNotExecutedException ex) when (!dispatchStarted)
            {
                // "not-executed" is the only result that AttemptedOnBoard ignores, so the opponent
                // remains eligible later.
                Persist(attempt with { Result = "not-executed", FinishedAt = clock() });
                log($"Tag Arena: no series was submitted ({ex.Message}); the target stays eligible.");
                try { RestoreList(); }
                catch (Exception restoreEx) { log($"Tag Arena: could not leave its selection ({restoreEx.Message})."); }
                throw;
            }
            catch
            {
                // Any other failure turns a still-pending record into "unknown". Cleanup failures
                // after settlement keep their settled record.
                if (attempt.Result == "pending") Persist(attempt with { Result = "unknown", FinishedAt = clock() });
                throw;
            }
        }

        // A null boardId treats any full readable page as a change, which covers the
        // incomplete-page case.
        void YieldCurrentBoard(string boardId, string reason)
        {
            clearPopups?.Invoke();
            validateIdentity();
            if (Pause()) return;
            log(reason);
            step("refresh", 0);
            log(ActionSummary.Format(new { kind = "tag-arena-refresh" }));
            wait();

            // After one refresh, the page is reread up to 60 times within 15 seconds, waiting
            // until its identity differs from the old board.
            var deadline = clock().AddSeconds(15);
            string refreshedBoard = null;
            for (var read = 0; read < 60 && clock() < deadline; read++)
            {
                validateIdentity();
                WaitForState(step("inspect", 0), 0, "list");
                var page = readList();
                refreshedBoard = page is not null && page.Tag ? BoardIdentity(page.Opponents) : null;
                if (refreshedBoard != null && refreshedBoard != boardId)
                {
                    log(ActionSummary.Format(new { kind = "tag-arena-yield", reason = "refresh" }));
                    RestoreList();
                    return;
                }
                wait();
            }

            // A page that never became a full readable board counts as an observation failure.
            if (refreshedBoard == null)
            {
                FailForObservation("Tag Arena opponent list is unavailable after the free refresh.");
                return;
            }
            log("Tag Arena: the free refresh left the page unchanged; stopping.");
            RestoreList();
        }

        // Every pause returns to the bastion first, so a paused run never stays inside the arena.
        bool Pause()
        {
            if (shouldPause?.Invoke() != true) return false;
            RestoreList();
            return true;
        }

        void RestoreList()
        {
            validateIdentity();
            var state = step("bastion", 0);
            // If bastion navigation did not land at once, popups are cleared and the screen is
            // reread before waiting.
            if (state.StateName != "bastion")
            {
                wait();
                clearPopups?.Invoke();
                state = step("inspect", 0);
            }
            WaitForState(state, 0, "bastion");
        }

        // This reads and updates Run's captured state. It throws if the balance moved while no
        // series was spent.
        bool ReopenList()
        {
            var tokens = state.Tokens;
            if (Pause()) return false;
            RestoreList();
            clearPopups?.Invoke();
            validateIdentity();
            state = WaitForState(step("open", 0), 0, "list");
            if (state.Tokens != tokens)
                throw new IOException("Tag Arena token stock changed during unspent quest opponent selection.");
            return true;
        }

        // Restoration errors are only logged here, so that the reported failure stays the
        // observation itself.
        void FailForObservation(string reason)
        {
            try { RestoreList(); }
            catch (Exception ex) when (ex is IOException || ex is ChannelException)
            { log($"Tag Arena: could not return from the opponent board ({ex.Message})."); }

            // Zero successful rounds means nothing was proven dispatched on this page; the
            // caller must be able to try again later.
            if (dispatched.Count == 0)
                throw new TagArenaNotExecutedException("read-list", reason);
            log($"Tag Arena: {reason} No further series was submitted.");
        }

        // Read failures are logged and replaced by the supplied fallback, so they never reach the
        // settlement catch clauses.
        T Quest<T>(Func<T> read, T unavailable)
        {
            // A quest read started after settlement must not turn a recorded uncertain outcome
            // into ordinary retry state. Treat all direct-read failures as unavailable evidence.
            try { return read is null ? unavailable : read(); }
            catch (Exception ex) when (ex is IOException || ex is ChannelException)
            {
                log("Tag Arena Advanced quest read unavailable: " + ex.Message);
                return unavailable;
            }
        }

        // The game may not have reached the expected state yet, so reading it immediately
        // would fail spuriously; the deadline turns a genuinely stuck action into one failure.
        State WaitForState(State current, long target, params string[] expected)
        {
            // The current state is checked before any wait, so an expected screen returns
            // immediately; otherwise up to 60 reads within 30 seconds follow.
            var deadline = clock().AddSeconds(30);
            for (var read = 0; !expected.Contains(current.StateName, StringComparer.Ordinal) &&
                read < 60 && clock() < deadline; read++)
            {
                wait();
                validateIdentity();
                current = step("inspect", target);
            }
            if (!expected.Contains(current.StateName, StringComparer.Ordinal))
                throw new IOException("Tag Arena did not reach " + string.Join("/", expected) + "; no mutation retried.");
            return current;
        }
    }
}
