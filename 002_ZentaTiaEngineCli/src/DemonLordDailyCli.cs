/*
 * Runs the daily Demon Lord pass against a live client. A fight left pending in the ledger is
 * settled and ends the run; otherwise unclaimed reward chests are claimed, and then one fight is
 * started through the shared StartFight in DemonLordFightCli. Settle polls fresh snapshots until
 * the reservation reconciles against the account, then ReturnAfterFight drives the finish overlay
 * back to Bastion. When the reservation tracked Advanced quests, their credit is read afterwards.
 * The Wait helpers share one pattern: a snapshot read with retries, a 250 ms pause, and an
 * IOException once their time limit passes.
 */
using System.ComponentModel;
using System.Diagnostics;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

internal static class DemonLordDailyCli
{
    /// <summary>
    /// Caps the chests claimed in one run; unclaimed revisions beyond six are left for a later run.
    /// </summary>
    private const int MaxChestClaims = 6;
    /// <summary>
    /// FinishContext names the Quick Battle finish overlay's view context, which ReturnAfterFight
    /// waits for and then waits to clear.
    /// </summary>
    private const string NavigateList = "open-list", NavigateTeam = "open-team", DismissChest = "dismiss-chest", FinishReturn = "finish-return", FinishContext = "QuickBattleFinishAllianceBossOverlayContext";

    /// <summary>
    /// The daily Demon Lord pass: an unsettled fight from an earlier run is settled first; then up to
    /// six pending chests are claimed and one key is spent on the preflight's candidate.
    /// </summary>
    internal static int Run(DesktopActionRequest request)
    {
        // Declared outside the try so each catch can append how many chests were claimed before
        // the failure.
        int claimed = 0;
        try
        {
            var (policy, directory) = DemonLordFightCli.LoadPolicy(request.AccountId);
            ClientSnapshotSource source = ActionSources.For(request.Pid);
            Func<ClientObservation> read = DemonLordFightCli.Serve(source);
            // Reads that gate an action go through this helper, so each snapshot is checked
            // against the request by ValidateIdentity before its result is used.
            ClientObservation Validated()
            {
                ClientObservation observed = SnapshotPoll.Read(read, readRetries: 4, retryDelayMilliseconds: 500);
                DesktopActionCli.ValidateIdentity(request, observed);
                return observed;
            }
            using var ledger = new DemonLordFight.Ledger(directory, request.AccountId);
            ClientObservation observed = Validated();
            using EngineChannel channel = EngineChannel.Open(request.Pid);
            // A pending reservation from an earlier run is settled with a chest count of zero and
            // returns, so neither chests nor a new fight are attempted in that run.
            if (ledger.Pending is { } pending) return Settle(ledger, pending, read, source, channel, 0);
            // The key balance is read once here, and the same value is passed to every chest claim
            // in the loop.
            long keys = KeyBalance(observed);
            AccountState account = observed.Account!;
            // Picks reward revisions with no claimed row of the same difficulty and revision and
            // takes the first six, materialized once from this snapshot. Example: revisions (1,5),
            // (2,5) and (1,6) with a claimed row (1,5) leave (2,5) and (1,6).
            foreach (DemonLordRewardRevision reward in account.DemonLord.RewardRevisions.Where(reward =>
                !account.DemonLord.ClaimedRewards.Any(row => row.DifficultyId == reward.DifficultyId &&
                    row.Revision == reward.Revision)).Take(MaxChestClaims).ToArray())
            {
                // A pause is honoured between chests and ends the run with exit 0, reporting any
                // chests already claimed.
                if (ActionPause.Requested(request.AccountId)) return Complete(claimed, "Demon Lord daily paused.");
                if (DemonLordChestCli.Claim(request.AccountId, reward, directory, read, () => Validated(), channel, keys))
                    claimed++;
            }
            if (ActionPause.Requested(request.AccountId)) return Complete(claimed, "Demon Lord daily paused before the fight.");
            // StartFight receives a freshly validated observation, so the preflight sees the
            // account after any chest claims.
            DemonLordFight.Reservation? reservation = DemonLordFightCli.StartFight(request, policy, ledger, source, read,
                Validated, channel, Validated(), out string status);
            // A preflight that could not read the boss, the keys, the day or the damage target leaves the fight not executed.
            if (reservation is null && status is "boss-read-unavailable" or "key-stock-unknown" or "boss-period-unverified"
                or "day-spend-unverified" or "damage-target-unknown")
                return NotExecuted($"Demon Lord daily: no fight was run ({status})." + (claimed > 0 ? $" {claimed} chest(s) claimed first." : ""));
            // A null reservation with any other status means the preflight found nothing due,
            // which completes the run with exit 0. A reservation goes straight to settlement with
            // the chest count for the damage line.
            return reservation is null
                ? Complete(claimed, $"Demon Lord daily: no fight is due ({status}).")
                : Settle(ledger, reservation, read, source, channel, claimed);
        }
        catch (StepNotExecutedException exception)
        {
            // StepNotExecutedException, such as a start refused before dispatch, is reported as
            // not executed with exit 3.
            return NotExecuted(exception.Message + (claimed > 0 ? $" {claimed} chest(s) claimed first." : ""));
        }
        catch (Exception exception) when (exception is IOException or ChannelException or UnauthorizedAccessException
            or FormatException or System.Text.Json.JsonException or InvalidOperationException)
        {
            // The listed read, channel, file and parse failures become a refusal with exit 3;
            // other exception types are not caught here.
            return Refuse(exception.Message + (claimed > 0 ? $" {claimed} chest(s) claimed first." : ""));
        }
    }

    /// <summary>
    /// Returns the first observation holding a view with this key and context class whose state and
    /// visibility are both Visible; a null view list counts as no match. It polls for about 8
    /// seconds, each pass being a retried read plus 250 ms, and always makes at least one read.
    /// </summary>
    internal static ClientObservation WaitForView(Func<ClientObservation> read, int key, string contextClass, string name)
    {
        var timer = Stopwatch.StartNew();
        do
        {
            ClientObservation observed = SnapshotPoll.Read(read, readRetries: 4, retryDelayMilliseconds: 500);
            if (observed.Views?.Any(view => view.Key == key && view.ContextClass == contextClass &&
                view.State == ViewState.Visible && view.Visibility == ViewVisibility.Visible) == true)
            {
                return observed;
            }
            Thread.Sleep(250);
        } while (timer.Elapsed < TimeSpan.FromSeconds(8));
        throw new IOException($"Demon Lord navigation did not reach {name}.");
    }

    /// <summary>
    /// Returns once a readable view list has no visible view of the context class, whatever its
    /// key. A null view list makes the comparison false, so unreadable views keep it waiting rather
    /// than counting as cleared.
    /// </summary>
    private static void WaitForViewGone(Func<ClientObservation> read, string contextClass, string name)
    {
        var timer = Stopwatch.StartNew();
        do
        {
            IReadOnlyList<ViewIdentity> views = SnapshotPoll.Read(read, readRetries: 4, retryDelayMilliseconds: 500).Views!;
            if (views?.Any(view => view.ContextClass == contextClass && view.State == ViewState.Visible &&
                view.Visibility == ViewVisibility.Visible) == false) return;
            Thread.Sleep(250);
        } while (timer.Elapsed < TimeSpan.FromSeconds(8));
        throw new IOException($"Demon Lord navigation did not clear {name}.");
    }

    /// <summary>
    /// Waits up to 15 seconds for the account's claimed rewards to list this difficulty and
    /// revision, and returns that observation as evidence of the claim.
    /// </summary>
    internal static ClientObservation WaitForClaim(Func<ClientObservation> read, int difficulty, long revision)
    {
        var timer = Stopwatch.StartNew();
        do
        {
            ClientObservation observed = SnapshotPoll.Read(read, readRetries: 4, retryDelayMilliseconds: 500);
            if (observed.Account.DemonLord.ClaimedRewards.Any(row => row.DifficultyId == difficulty && row.Revision == revision))
                return observed;
            Thread.Sleep(250);
        } while (timer.Elapsed < TimeSpan.FromSeconds(15));
        throw new IOException("The game has not recorded the matching Demon Lord chest claim.");
    }

    /// <summary>
    /// Polls about once a second for up to 3 minutes. Each observation is first checked for a
    /// boss-period rollover that lets the ledger retire the pending attempt, and only then
    /// reconciled against the reservation.
    /// </summary>
    private static int Settle(DemonLordFight.Ledger ledger, DemonLordFight.Reservation reservation, Func<ClientObservation> read, ClientSnapshotSource source, EngineChannel channel, int claimed)
    {
        var timer = Stopwatch.StartNew();
        AccountState? lastKnown = null;
        do
        {
            ClientObservation observed = SnapshotPoll.Read(read, readRetries: 4, retryDelayMilliseconds: 500);
            lastKnown = observed.Account;
            if (ledger.CanRetirePending(observed.Account))
            {
                ledger.RetirePending(observed.Account);
                Console.WriteLine("Demon Lord pending attempt retired by boss-period rollover; history preserved; no fight replayed.");
                return 0;
            }
            // Reconcile yields a result only once the matching key debit and damage record are
            // visible; until then the loop keeps polling.
            DemonLordFight.Result? result = DemonLordFight.Reconcile(reservation, observed.Account);
            if (result is not null)
            {
                // The ledger is settled before navigation, so a failed return to Bastion cannot
                // leave the fight pending.
                ledger.Settle(result);
                Console.WriteLine(DesktopActionOutcome.DemonLordDaily(result));
                Console.WriteLine(DesktopActionOutcome.DemonLordDamageLine(result) + (claimed > 0 ? $" {claimed} chest(s) claimed first." : ""));
                try
                {
                    ReturnAfterFight(read, channel, reservation, observed);
                    // With Advanced quests tracked, a fresh observation taken after the return
                    // becomes the first evidence for the quest-credit read.
                    if (reservation.Advanced is not null) observed = SnapshotPoll.Read(
                        read, readRetries: 4, retryDelayMilliseconds: 500);
                }
                catch (Exception exception) when (exception is IOException or ChannelException or InvalidOperationException)
                {
                    // A navigation failure after settlement is only reported; the exit code stays
                    // 0.
                    Console.WriteLine("Demon Lord fight confirmed. Return to Bastion unverified: " + exception.Message);
                }
                DemonLordObjectives.Progress[]? startedQuests = reservation.Advanced;
                if (startedQuests is null) return 0;
                // The observation already in hand feeds the first credit read, then is set to
                // null, so later attempts take new snapshots without read retries.
                ClientObservation? firstQuestEvidence = observed;
                IReadOnlyDictionary<int, DemonLordObjectives.Progress> credits = DemonLordObjectives.ReadCredits(startedQuests, result.Damage, () =>
                {
                    try
                    {
                        ClientObservation candidate = firstQuestEvidence ?? SnapshotPoll.Read(read, readRetries: 0, retryDelayMilliseconds: 500);
                        firstQuestEvidence = null;
                        // A candidate counts only if its state is validated and it still
                        // reconciles to the same result, so credit is read from a snapshot that
                        // includes this fight; otherwise that attempt yields nothing.
                        if (candidate.Status != "candidate-state-validated" || candidate.Account is null ||
                            DemonLordFight.Reconcile(reservation, candidate.Account) != result)
                            return [];
                        return DemonLordAdvancedRead.TryRead(source, candidate);
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception)
                    {
                        // Read failures in one attempt yield an empty credit set instead of ending
                        // settlement.
                        return [];
                    }
                }, () => Thread.Sleep(250), 5);
                foreach (DemonLordObjectives.Progress started in startedQuests)
                {
                    // Each started quest is reported from its collected count at reservation time
                    // to the credited count, e.g. "3 to 4 of 5"; a quest with no credit entry gets
                    // a no-credit line.
                    if (credits.TryGetValue(started.PrototypeId, out DemonLordObjectives.Progress? credited))
                        Console.WriteLine($"Demon Lord Advanced quest {started.PrototypeId}: {started.Collected} to {credited.Collected} of {credited.Required}.");
                    else Console.WriteLine($"Demon Lord Advanced quest {started.PrototypeId}: no matching quest credit observed for this fight.");
                }
                return 0;
            }
            Thread.Sleep(1_000);
        } while (timer.Elapsed < TimeSpan.FromMinutes(3));
        // After the time limit, a key debit seen without an attack record is retired and its
        // difficulty held for this period, giving exit 0 instead of 1.
        if (lastKnown is not null && ledger.CanRetireUnsettledDebit(lastKnown))
        {
            ledger.RetireUnsettledDebit(lastKnown);
            Console.WriteLine($"Demon Lord key debit was observed without an attack record;" +
                $" difficulty {reservation.Difficulty} is held for this period and no fight is replayed.");
            return 0;
        }
        return Unknown("The reserved Demon Lord fight awaits the matching key debit and damage record.");
    }

    /// <summary>
    /// Closes the Quick Battle finish and waits until Bastion's VillageContext view with key 1032
    /// is visible. It throws IOException if the views are unreadable or a wait times out.
    /// </summary>
    internal static void ReturnAfterFight(Func<ClientObservation> read, EngineChannel channel, DemonLordFight.Reservation reservation, ClientObservation observed)
    {
        IReadOnlyList<ViewIdentity> views = observed.Views ?? throw new IOException("Demon Lord finish views are unreadable.");
        // The key count sent with navigation is the reserved balance minus the spent key; for
        // example, 3 reserved keys send 2.
        long currentKeys = reservation.Keys - 1;
        // The finish overlay may not be populated in the same observation that confirms the debit, even
        // while it covers Bastion's Demon Lord team dialog.
        if (views.Any(view => view.ContextClass == "HeroesSelectionAllianceBossDialogContext" &&
            view.Visibility == ViewVisibility.Visible && view.State == ViewState.Visible))
        {
            observed = WaitForView(read, 2212, FinishContext, "the Quick Battle finish");
            views = observed.Views!;
        }
        if (views.Any(view => view.ContextClass == FinishContext && view.Visibility == ViewVisibility.Visible &&
            view.State == ViewState.Visible))
        {
            var timer = Stopwatch.StartNew();
            while (true)
            {
                // Retries finish-return every 250 ms only while the channel reports this exact
                // precondition message. After 8 seconds the filter fails and the exception
                // propagates to the caller.
                try { channel.NavigateDemonLord(reservation.AccountId, FinishReturn, reservation.Difficulty, currentKeys); break; }
                catch (ChannelException exception) when (exception.Code == "NAV_PRECONDITION_UNMET" &&
                    exception.Message == "The Demon Lord Quick Battle finish is not ready to close" && timer.Elapsed < TimeSpan.FromSeconds(8))
                { Thread.Sleep(250); }
            }
            // The overlay must then leave the view list within 8 seconds.
            WaitForViewGone(read, FinishContext, "the Quick Battle finish");
        }
        // This finish-return is sent whether or not the overlay branch ran, and Bastion must then
        // appear within 8 seconds.
        channel.NavigateDemonLord(reservation.AccountId, FinishReturn, reservation.Difficulty, currentKeys);
        WaitForView(read, 1032, "VillageContext", "Bastion");
    }

    /// <summary>
    /// The exit codes are 0 for Complete, 3 for Refuse and NotExecuted with their own failure
    /// codes, and 1 for Unknown while settlement is pending.
    /// </summary>
    private static int Complete(int claimed, string message)
    { Console.WriteLine(message); if (claimed > 0) Console.WriteLine($"Demon Lord claimed {claimed} chest(s)."); return 0; }
    private static int Refuse(string message)
    { Console.WriteLine(DesktopActionOutcome.Failure("demon-lord-daily", "DEMON_LORD_UNAVAILABLE", message)); return 3; }
    private static int NotExecuted(string message)
    { Console.WriteLine(DesktopActionOutcome.Failure("demon-lord-daily", "DEMON_LORD_NOT_EXECUTED", message)); return 3; }
    private static int Unknown(string message)
    { Console.WriteLine(DesktopActionOutcome.Failure("demon-lord-daily", "DEMON_LORD_SETTLEMENT_PENDING", message)); return 1; }

    /// <summary>
    /// Uses the single balance row of resource type 300. No row raises IOException; more than one
    /// makes SingleOrDefault throw InvalidOperationException, which Run turns into a refusal.
    /// </summary>
    internal static long KeyBalance(ClientObservation state) =>
        state.Account.ResourceBalances.SingleOrDefault(balance => balance.ResourceTypeId == 300)?.Amount ??
        throw new IOException("Demon Lord key balance is unavailable.");

    /// <summary>
    /// A one-shot form of the WaitForView test, requiring the same key, context class, state and
    /// visibility.
    /// </summary>
    internal static bool ReservedChestVisible(ClientObservation state, int key, string contextClass) =>
        state.Views?.Any(view => view.Key == key && view.ContextClass == contextClass && view.State == ViewState.Visible &&
            view.Visibility == ViewVisibility.Visible) == true;

    /// <summary>
    /// Matches any visible chest overlay regardless of key; null views give false.
    /// </summary>
    internal static bool ChestVisible(ClientObservation state) => state.Views?.Any(view =>
        view.ContextClass == "GachaChestOverlayContext" && view.State == ViewState.Visible && view.Visibility == ViewVisibility.Visible) == true;
}
