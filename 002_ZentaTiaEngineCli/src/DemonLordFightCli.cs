/*
 * Runs a single Demon Lord fight for one account and supplies the pieces the daily pass reuses:
 * the saved policy, an unvalidated snapshot reader and the fight start. StartFight turns the
 * preflight's candidate into a team check, optional squad preparation and a ledger reservation
 * recorded before the start is sent. Settle then polls the account until that reservation
 * reconciles, retires or times out. One ledger instance carries the reservation through each of
 * these steps.
 */
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

internal static class DemonLordFightCli
{
    /// <summary>
    /// Spends one Demon Lord key on the preflight's candidate difficulty and reports the damage
    /// the account records. Exit 0 settled, 3 refused or not executed, 1 settlement pending.
    /// </summary>
    internal static int Run(DesktopActionRequest request)
    {
        try
        {
            // Settings are loaded before any client read, so a missing variable or settings file
            // ends the run as a refusal.
            var (policy, directory) = LoadPolicy(request.AccountId);
            ClientSnapshotSource source = ActionSources.For(request.Pid);
            Func<ClientObservation> read = Serve(source);
            ClientObservation Validated()
            {
                ClientObservation observed = SnapshotPoll.Read(read, readRetries: 4, retryDelayMilliseconds: 500);
                DesktopActionCli.ValidateIdentity(request, observed);
                return observed;
            }
            using var ledger = new DemonLordFight.Ledger(directory, request.AccountId);
            ClientObservation observed = Validated();
            using EngineChannel channel = EngineChannel.Open(request.Pid);
            // A fight left unsettled by an earlier run is settled before another key is considered.
            if (ledger.Pending is { } pending) return Settle(ledger, pending, read, channel);
            // Unlike the daily pass, a pause here is a refusal with exit 3.
            if (ActionPause.Requested(request.AccountId)) return Refuse("Demon Lord account is paused.");
            DemonLordFight.Reservation? reservation = StartFight(request, policy, ledger, source, read, Validated,
                channel, observed, out string status);
            // A null reservation is refused with the preflight status, so a run with no fight due
            // exits 3 here, where the daily pass exits 0.
            return reservation is null
                ? Refuse($"Demon Lord has no fight to run ({status}).")
                : Settle(ledger, reservation, read, channel);
        }
        catch (StepNotExecutedException exception)
        {
            Console.WriteLine(DesktopActionOutcome.Failure("demon-lord-fight", "DEMON_LORD_NOT_EXECUTED", exception.Message));
            return 3;
        }
        catch (Exception exception) when (exception is IOException or ChannelException or UnauthorizedAccessException
            or FormatException or System.Text.Json.JsonException or InvalidOperationException)
        {
            return Refuse(exception.Message);
        }
    }

    /// <summary>
    /// The desktop's saved Demon Lord rules, {accountId}.settings.json under IXLERIX_DEMON_LORD_ROOT;
    /// the same directory holds the fight ledger and the chest attempt records.
    /// </summary>
    internal static (DemonLordPolicy Policy, string Directory) LoadPolicy(long accountId)
    {
        string directory = Environment.GetEnvironmentVariable("IXLERIX_DEMON_LORD_ROOT")
            ?? throw new IOException("The Demon Lord directory must be supplied by the desktop owner (IXLERIX_DEMON_LORD_ROOT); no key is spent without it.");
        // The JsonDocument is disposed on return, so whatever DemonLordPolicy.Parse keeps must not
        // depend on RootElement afterwards. Read and parse failures surface as IOException or
        // JsonException, which Run refuses.
        using var settings = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, $"{accountId}.settings.json")));
        return (DemonLordPolicy.Parse(settings.RootElement), directory);
    }

    /// <summary>One unvalidated snapshot of the client; a gone client is unavailable.</summary>
    internal static Func<ClientObservation> Serve(ClientSnapshotSource source) => () =>
    {
        SnapshotRouter.SnapshotOutcome outcome = source.Serve();
        return (outcome.Gone ? null : outcome.Snapshot)?.State ?? throw new IOException("The client is unavailable.");
    };

    /// <summary>
    /// Opens the team of the preflight's candidate, prepares the assigned squad and reserves the key
    /// before the start. A start refused before its dispatch drops the reservation and raises
    /// StepNotExecutedException; any other start failure leaves the reservation to settlement,
    /// because the key may have been spent. Null when no fight is due.
    /// </summary>
    internal static DemonLordFight.Reservation? StartFight(DesktopActionRequest request, DemonLordPolicy policy,
        DemonLordFight.Ledger ledger, ClientSnapshotSource source, Func<ClientObservation> read,
        Func<ClientObservation> validated, EngineChannel channel, ClientObservation observed, out string status)
    {
        AccountState account = observed.Account ?? throw new IOException("The Demon Lord account is unreadable.");
        DemonLordPreflight.Result preflight = GuardedInspect(account, policy, ledger);
        // The status is set before the null return so callers can report why nothing ran.
        status = preflight.Status;
        if (preflight.Fight is not { } candidate) return null;
        int difficulty = candidate.DifficultyId;
        long keys = DemonLordDailyCli.KeyBalance(observed);
        // Keeps only Advanced quests that are valid, incomplete, short of their target and matched
        // to this difficulty and revision; they ride on the reservation so settlement can report
        // their credit.
        DemonLordObjectives.Progress[] advanced = DemonLordAdvancedRead.TryRead(source, observed)
            .Where(quest => quest is { Valid: true, Complete: false } && quest.Collected < quest.Required &&
                quest.MatchesFight(difficulty, candidate.Revision)).ToArray();
        DemonLordObjectives.Progress? rare = advanced.FirstOrDefault(quest => quest.PrototypeId == DemonLordObjectives.Rare);
        // Re-checks the client identity before the first navigation; the observation itself is
        // discarded.
        validated();
        channel.NavigateDemonLord(request.AccountId, "open-team", difficulty, keys);
        ClientObservation teamView = DemonLordDailyCli.WaitForView(read, DemonLordTeamReader.ViewKey,
            DemonLordTeamReader.ContextClass, "the Demon Lord team");
        // With no battle squads, the team is used as found. With squads, Single demands exactly
        // one and otherwise throws InvalidOperationException, which Run treats as a refusal. The
        // returned check runs later, just before reserving.
        Action? verifySquad = request.BattleSquads?.Single() is { } squad
            ? ArenaSquadGear.PreparePveTeam(request.Pid, request.AccountId, "demon-lord", ReadTeam(teamView, false).StageId,
                squad, channel, validated, () => validated(), Console.WriteLine)
            : null;
        // The team is read again after squad preparation, reading rarity only when a rare-hero
        // quest is open, and its difficulty must match the candidate.
        DemonLordTeam team = ReadTeam(validated(), rare is not null);
        if (team.DifficultyId != difficulty)
            throw new IOException($"The Demon Lord team dialog shows difficulty {team.DifficultyId}, not {difficulty}.");
        // A rare-hero quest swaps in the saved rare preset; otherwise a rare hero already on the
        // team carries the quest.
        DemonLordFight.RarePreset? alternate = rare is not null && policy.AdvancedRarePresetId is { } rarePreset &&
            rarePreset != (team.PresetId ?? 0)
            ? new DemonLordFight.RarePreset(rarePreset, rare.QuestId, rare.DeadlineUtc)
            : null;
        // The rare hero id goes with the request only when a rare quest is open and no preset swap
        // is made. A missing preset id counts as 0, so a configured preset 4 swaps against no
        // preset but not against preset 4.
        var start = new DemonLordFight.StartRequest(request.AccountId, difficulty, team.StageId, candidate.Revision, keys,
            team.HeroIds, team.PresetId ?? 0, alternate is null && rare is not null ? team.RareHeroId : null, alternate);
        // The reservation keeps the key count, minimum damage, cumulative-damage setting, spent
        // keys and given damage from the preflight, plus the tracked quests (or null when there
        // are none), for later reconciliation.
        var reservation = new DemonLordFight.Reservation(request.AccountId, Guid.NewGuid(), preflight.DayStartUtc,
            account.DemonLord.StartTimeUtc!, difficulty, candidate.Revision, keys, candidate.MinimumDamage,
            policy.UseCumulativeDamage, candidate.SpentKeys, candidate.GivenDamage, DateTime.UtcNow,
            advanced.Length > 0 ? advanced : null);
        verifySquad?.Invoke();
        validated();
        // Reserving before the start means a failure after dispatch leaves a pending record that
        // the next run settles instead of spending another key.
        ledger.Reserve(reservation);
        try
        {
            channel.StartDemonLord(start);
        }
        catch (ChannelException exception) when (exception.Code is "PAYLOAD_INVALID" or "NAV_PRECONDITION_UNMET")
        {
            ledger.CancelBeforeDispatch();
            throw new StepNotExecutedException("demon-lord-start", exception.Message);
        }
        catch (ChannelException exception)
        {
            Console.WriteLine("Demon Lord start receipt is unconfirmed (" + exception.Message + "); settling from fresh reads.");
        }
        return reservation;

        // The team is read from the open dialog of the same process generation as the observation.
        DemonLordTeam ReadTeam(ClientObservation view, bool readRarity)
        {
            using var memory = new ProcessMemory(request.Pid);
            // A restarted client under the same pid, or an observation without a start time, fails
            // this creation-time comparison and raises IOException.
            if (memory.CreationTimeFileTime() != view.StartedUtc?.ToFileTimeUtc())
                throw new IOException("The client process changed before the Demon Lord team read.");
            return DemonLordTeamReader.Read(memory, view.GameAssemblySha256!, readRarity);
        }
    }

    /// <summary>
    /// Polls once a second for up to 3 minutes for the key debit and damage record of the
    /// reservation, then returns to Bastion. Exit 0 when settled or retired, 1 while pending.
    /// </summary>
    private static int Settle(DemonLordFight.Ledger ledger, DemonLordFight.Reservation reservation,
        Func<ClientObservation> read, EngineChannel channel)
    {
        var timer = System.Diagnostics.Stopwatch.StartNew();
        AccountState? lastKnown = null;
        do
        {
            ClientObservation observed = SnapshotPoll.Read(read, readRetries: 4, retryDelayMilliseconds: 500);
            // Keeps the last readable account, so the final debit check still has one if later
            // reads lack it.
            lastKnown = observed.Account ?? lastKnown;
            // Rollover retirement is checked before reconciliation; observations without an
            // account are skipped for both.
            if (observed.Account is { } account && ledger.CanRetirePending(account))
            {
                ledger.RetirePending(account);
                Console.WriteLine("Demon Lord pending attempt retired by boss-period rollover; history preserved; no fight replayed.");
                return 0;
            }
            if (observed.Account is { } current && DemonLordFight.Reconcile(reservation, current) is { } result)
            {
                // Settling before navigation means a failed return only changes the message, not
                // the exit code.
                ledger.Settle(result);
                Console.WriteLine(DesktopActionOutcome.DemonLord(result));
                Console.WriteLine(DesktopActionOutcome.DemonLordDamageLine(result));
                try { DemonLordDailyCli.ReturnAfterFight(read, channel, reservation, observed); }
                catch (Exception exception) when (exception is IOException or ChannelException or InvalidOperationException)
                {
                    Console.WriteLine("Demon Lord fight confirmed. Return to Bastion unverified: " + exception.Message);
                }
                return 0;
            }
            Thread.Sleep(1_000);
        } while (timer.Elapsed < TimeSpan.FromMinutes(3));
        // After 3 minutes, a key debit seen without a damage record retires the reservation and
        // holds its difficulty; otherwise exit 1 leaves the reservation pending in the ledger.
        if (lastKnown is not null && ledger.CanRetireUnsettledDebit(lastKnown))
        {
            ledger.RetireUnsettledDebit(lastKnown);
            Console.WriteLine($"Demon Lord key debit was observed without an attack record; difficulty {reservation.Difficulty} is held for this period and no fight is replayed.");
            return 0;
        }
        return Unknown("The reserved Demon Lord fight awaits the matching key debit and damage record.");
    }

    /// <summary>
    /// Exit 3 for a refusal; Unknown below gives exit 1 while settlement is pending.
    /// </summary>
    private static int Refuse(string message)
    { Console.WriteLine(DesktopActionOutcome.Failure("demon-lord-fight", "DEMON_LORD_UNAVAILABLE", message)); return 3; }

    private static int Unknown(string message)
    { Console.WriteLine(DesktopActionOutcome.Failure("demon-lord-fight", "DEMON_LORD_SETTLEMENT_PENDING", message)); return 1; }

    /// <summary>
    /// Gives the preflight the current UTC time, the difficulties the ledger holds for this boss
    /// period (keyed by an empty string when the start time is missing) and the debits it has not
    /// recorded.
    /// </summary>
    private static DemonLordPreflight.Result GuardedInspect(AccountState observed, DemonLordPolicy policy, DemonLordFight.Ledger ledger) =>
        DemonLordPreflight.Inspect(policy, observed, DateTime.UtcNow, ledger.HeldDifficultiesFor(observed.DemonLord.StartTimeUtc ?? ""), ledger.UnrecordedDebits(observed));
}
