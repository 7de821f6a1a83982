using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// Iron Twins command support: start gates, key-ledger reservations, and the
/// reconciliation of key and gem debits from fresh client reads.
/// </summary>
public static class IronTwinsCli
{
    /// <summary>
    /// The fortress event's advanced quest, whose progress counts spent fortress keys
    /// (resource 1101).
    /// </summary>
    private const int AdvancedFortressQuest = 5369005;

    /// <summary>
    /// The advanced quest's target: the number of fortress keys to spend.
    /// </summary>
    private const int AdvancedFortressKeys = 6;

    /// <summary>
    /// One Iron Twins command. The command line passes its mode flags in this order: --inspect,
    /// --prepare, --finish, --start-only and --summon-daily; the desktop names the same five
    /// positions after its own request and asks for a plain run. A plain run first finishes a
    /// completed run, then starts a new background run and hands it off at the Bastion; start-only
    /// leaves any result screen alone. <paramref name="sundayKeys"/> lets the start buy the
    /// Sunday keys that IXLERIX_IRON_TWINS_SUNDAY_KEYS and the saved policy allow.
    /// </summary>
    public static int Run(int pid, long accountId, bool startSoloSession, bool sweepSoloStages,
        bool serveTickets, bool claimFreeWishes, bool purchaseBought, bool sundayKeys,
        IronTwinsSquadAssignment? squad = null)
    {
        bool inspectOnly = startSoloSession, prepareOnly = sweepSoloStages, finishOnly = serveTickets,
            startOnly = claimFreeWishes, summonDaily = purchaseBought;
        bool startMayHaveRun = false;
        IronTwinsKeyLedger.Entry? reservation = null;
        try
        {
            Func<ClientObservation> pinned = ActionSources.PinnedReader(pid, accountId, "Iron Twins");
            ClientObservation Read() => pinned();
            void Validate() => Read();
            ClientObservation initial = Read();
            using EngineChannel channel = EngineChannel.Open(pid);
            Action delay = () => Thread.Sleep(500);
            bool AtBastion() => channel.LastIronTwinsObservation?.AtBastion == true;
            EngineChannel.IronTwinsObservation Inspect()
            {
                Validate();
                channel.IronTwinsStep("inspect");
                return channel.LastIronTwinsObservation!;
            }
            if (inspectOnly)
            {
                var (_, armed) = Gate(initial, accountId, readOnly: true);
                EngineChannel.IronTwinsObservation observed = Inspect();
                Console.WriteLine(
                    $"iron-twins: state={observed.State} run={observed.RunId ?? "-"} stage={observed.StageId?.ToString() ?? "-"} " +
                    $"atBastion={observed.AtBastion} keys={FortressKeys(initial)?.ToString() ?? "unknown"} " +
                    $"energy={initial.Account?.Energy} gems={Gems(initial)?.ToString() ?? "unknown"} " +
                    $"sundayRefill={(sundayKeys && armed ? "armed" : "not-armed")}");
                return 0;
            }
            if (ActionPause.Requested(accountId))
                throw new ChannelException("NAV_PRECONDITION_UNMET", "Iron Twins account is paused.", false);
            // A finish, and a plain run over a finished one, collect the rewards and settle the
            // handed-off reservation before anything new is reserved.
            if (finishOnly || !prepareOnly && !startOnly &&
                Inspect().State is "background-complete" or "rewards-pending" or "rewards-ready")
            {
                IronTwins.Run(channel.IronTwinsStep, Validate, delay, Console.WriteLine, finishOnly: true,
                    atBastion: AtBastion);
                foreach (MultibattleRewards.BackgroundResolution resolution in SettleHandedOffRun(accountId,
                    channel.MultibattleRewardsStep("inspect"), Read(), Inspect))
                    Console.WriteLine(MultibattleRewardsCli.ResolutionFrame(resolution));
            }
            if (prepareOnly)
            {
                Gate(initial, accountId, readOnly: true);
                IronTwins.Run(channel.IronTwinsStep, Validate, delay, Console.WriteLine, startBackground: false,
                    atBastion: AtBastion);
                if (squad is not null) PrepareSquad(channel, accountId, squad, Validate);
            }
            else if (!finishOnly)
            {
                ClientObservation before = Read();
                var (ledger, refill) = Gate(before, accountId, readOnly: false);
                // The ledger and the outcome line record what the start may really buy.
                refill &= sundayKeys;
                string Step(string step)
                {
                    if (step.StartsWith("start-background", StringComparison.Ordinal))
                    {
                        if (squad is not null) PrepareSquad(channel, accountId, squad, Validate);
                        // The reservation is durable before the start is sent, with the evidence a
                        // later process needs to bind a run it never saw.
                        ClientObservation current = Read();
                        reservation = ledger?.Reserve(15, RequireSpendableStock(current), FortressKeys(current),
                            new IronTwinsKeyLedger.StartEvidence(channel.LastIronTwinsObservation?.RunId,
                                current.Account!.Energy, Gems(current), refill, ProcessGeneration(current), BotSession()),
                            ReadFortressQuest(current, DateTimeOffset.UtcNow));
                        startMayHaveRun = true;
                    }
                    return channel.IronTwinsStep(step);
                }
                IronTwins.Run(Step, Validate, delay, Console.WriteLine, startBackground: true, atBastion: AtBastion,
                    purchaseSundayKeys: refill);
                if (ledger is not null && reservation is not null &&
                    channel.LastIronTwinsObservation is { RunId: { } runId, StageId: { } stageId })
                {
                    ledger.BindBackgroundRun(runId, stageId, Gems(before), refill, ProcessGeneration(initial), BotSession());
                    Console.WriteLine($"iron-twins: background run={runId} stage={stageId} handed off at the Bastion");
                    if (BotSession() is { } session && ProcessGeneration(initial) is { } processStarted)
                        Console.WriteLine(DesktopActionOutcome.BackgroundStart("iron-twins", runId, stageId,
                            processStarted, session, IronTwinsKeyLedger.DayName(reservation.Day),
                            new { keysBefore = reservation.KeysBefore, expectedKeys = reservation.ExpectedKeys, refillArmed = refill }));
                }
            }
            if (summonDaily)
                SummonChampionsCli.Run(channel, Validate, shouldPause: () => ActionPause.Requested(accountId));
            return 0;
        }
        catch (ChannelException error) when (IsUnsubmittedPreStartRefusal(startMayHaveRun, reservation is not null, error))
        {
            Console.Error.WriteLine(error.Code + ": " + error.Message);
            Console.WriteLine(DesktopActionOutcome.Failure("iron-twins", error.Code, error.Message));
            return 3;
        }
        catch (ChannelException error)
        {
            Console.Error.WriteLine(error.Code + ": " + error.Message);
            return 1;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException
            or FormatException or System.Text.Json.JsonException)
        {
            Console.Error.WriteLine("IRON_TWINS_UNAVAILABLE: " + error.Message);
            return 1;
        }
    }

    /// <summary>
    /// Installs the assigned Iron Twins team: the preset (0 keeps the client's team), then each
    /// member's gear. Every assigned champion must be in the team the client reports.
    /// </summary>
    private static void PrepareSquad(EngineChannel channel, long accountId, IronTwinsSquadAssignment squad,
        Action validate)
    {
        validate();
        int[] heroIds = squad.Members.Select(member => member.HeroId).ToArray();
        EngineChannel.IronTwinsSquad team = channel.PrepareIronTwinsSquad(accountId, squad.PresetId, heroIds);
        if (heroIds.Except(team.HeroIds).Any())
            throw SquadRefusal("SQUAD_GEAR_ROSTER_MISMATCH: The Iron Twins team does not hold every assigned champion.");
        foreach (SquadGearMember member in squad.Members.Where(member => member.ArtifactIds.Count > 0))
        {
            validate();
            // The preview confirms gear already worn; only other gear is submitted.
            if (channel.IronTwinsGear(accountId, member.HeroId, member.ArtifactIds, false) == "confirmed") continue;
            validate();
            if (channel.IronTwinsGear(accountId, member.HeroId, member.ArtifactIds, true) == "failed")
                throw SquadRefusal($"SQUAD_GEAR_TEAM_CHANGED: The requested gear of champion {member.HeroId} is not equipped.");
        }
    }

    /// <summary>
    /// A refusal of the assigned squad, raised as a non-retryable
    /// NAV_PRECONDITION_UNMET channel error.
    /// </summary>
    private static ChannelException SquadRefusal(string message) =>
        new("NAV_PRECONDITION_UNMET", message, retryable: false);

    /// <summary>
    /// True when a NAV_PRECONDITION_UNMET refusal arrived before any start could have
    /// run and before a key reservation was made.
    /// </summary>
    internal static bool IsUnsubmittedPreStartRefusal(
        bool startMayHaveRun, bool hasReservation, ChannelException error) =>
        !startMayHaveRun && !hasReservation && error.Code == "NAV_PRECONDITION_UNMET";

    /// <summary>The observed fortress-key stock: the confirmed 1101 balance, or none
    /// when the account read does not carry one.</summary>
    public static long? FortressKeys(ClientObservation observation) =>
        observation.Account?.ResourceBalances.FirstOrDefault(r => r.ResourceTypeId == 1101)?.Amount;

    /// <summary>Confirmed gem balance (resource 4), for the refill-pricing proof.</summary>
    public static long? Gems(ClientObservation observation) =>
        observation.Account?.ResourceBalances.FirstOrDefault(r => r.ResourceTypeId == 4)?.Amount;

    /// <summary>
    /// Settles today's background-run reservations of this account once the handed-off
    /// Multi Battle run is observed past its running state.
    /// </summary>
    internal static IReadOnlyList<MultibattleRewards.BackgroundResolution>
        SettleHandedOffRun(
            long accountId,
            MultibattleRewards.Observation completed,
            ClientObservation current,
            Func<EngineChannel.IronTwinsObservation> inspectIronTwins = null,
            Action<MultibattleRewards.QuestReadback> deferQuestReadback = null)
    {
        var history =
            Environment.GetEnvironmentVariable("IXLERIX_IRON_TWINS_HISTORY");
        // No history directory means no ledger. A read of another account never settles this
        // account's ledger.
        if (string.IsNullOrWhiteSpace(history)
            || current.Account?.AccountId != accountId)
        {
            return Array.Empty<MultibattleRewards.BackgroundResolution>();
        }
        return SettleHandedOffRun(
            new IronTwinsKeyLedger(history, accountId),
            completed,
            current,
            DateTimeOffset.UtcNow,
            inspectIronTwins,
            deferQuestReadback: deferQuestReadback);
    }

    /// <summary>
    /// Settlement runs in three phases: bind a recovered start to the observed run, settle the row
    /// bound to that run, and when idle sweep today's remaining background rows.
    /// </summary>
    internal static IReadOnlyList<MultibattleRewards.BackgroundResolution>
        SettleHandedOffRun(
            IronTwinsKeyLedger ledger,
            MultibattleRewards.Observation completed,
            ClientObservation current,
            DateTimeOffset now,
            Func<EngineChannel.IronTwinsObservation> inspectIronTwins = null,
            Action<string> questLog = null,
            Action<MultibattleRewards.QuestReadback> deferQuestReadback =
                null)
    {
        var collected =
            new List<MultibattleRewards.BackgroundResolution>();
        var today = IronTwinsKeyLedger.DayNumber(now);
        // Picks today's unresolved stage-15 row that has start evidence but no run identity yet,
        // meaning a start whose run was never recorded.
        var recoveredStart = ledger.Read().Entries
            .FirstOrDefault(e => e.Status is "pending" or "unknown"
                && e.Day == today
                && e.StageId == 15
                && e.RunId is null
                && e.Start is not null)
            ?.Start;
        // A recovered start is bound only if every check holds. The run must differ from the run
        // seen before the start, and this client process generation must be the one that recorded
        // the start. The energy must have dropped by at least one attempt's 20 unless the run is
        // still running. A fresh inspection must show the same run, stage and state. If any check
        // fails, the row stays unbound.
        if (recoveredStart is not null
            && completed.RunId is { } completedRun
            && completedRun != recoveredStart.PriorRunId
            && completed.StageId is > 0
                and var completedStage
            && completed.State is "background-running"
                or "background-complete" or "rewards-pending"
                or "rewards-ready"
                or "rewards-collected"
            && recoveredStart.ProcessStartedUtc is { } recoveredStarted
            && recoveredStart.ProcessStartedUtc
                == ProcessGeneration(current)
            && current.Account is { } account
            && (completed.State == "background-running"
                || recoveredStart.EnergyBefore
                    - account.Energy >= 20)
            && InspectRecoveryCandidate(inspectIronTwins)
                is { RunId: { } confirmedRun } candidate
            && confirmedRun == completedRun
            && candidate.StageId == completedStage
            && candidate.State == completed.State)
        {
            ledger.BindBackgroundRun(
                completedRun,
                completedStage,
                recoveredStart.GemsBefore,
                recoveredStart.RefillArmed,
                recoveredStarted,
                recoveredStart.BotSession);
        }
        // A still-running run can be bound but not settled.
        if (completed.State == "background-running")
        {
            return collected;
        }
        // The ledger is read again so that a row bound just above is found.
        var bound = ledger.Read().Entries.FirstOrDefault(e =>
            e.Status is "pending" or "unknown"
            && e.Background is not null
            && e.Day == today
            && e.RunId == completed.RunId
            && e.Background.StageId == completed.StageId);
        var run = bound?.Background;
        if (run is not null)
        {
            var keys = FortressKeys(current);
            var after = Gems(current);
            // The refill spend is 0 when no refill was armed. It is null when either gem read is
            // missing, and otherwise the gem drop. For example, 1000 gems before and 850 after
            // gives 150.
            var refillSpent = run.RefillArmed
                ? run.GemsBefore is { } before && after is { } observed
                    ? before - observed
                    : (long?)null
                : 0L;
            // Only a read key balance with a refill spend of exactly 0 or 150 is accepted. A null
            // spend, or a drop of 100 or 300, raises.
            if (keys is null
                || refillSpent is not 0 and not 150)
                throw new IOException(
                    "Iron Twins background key or refill debit cannot be " +
                    "reconciled.");
            // "idle" means the run's report is gone, so the row is retired. Any other state
            // settles against a present matching report.
            var finalRun = completed.State == "idle";
            var settled = ReconcileRow(
                ledger,
                keys,
                after,
                now,
                ProcessGeneration(current),
                BotSession(),
                matchingReportPresent: !finalRun,
                completedRunId: completed.RunId,
                reportAbsent: finalRun,
                energyAfter: current.Account?.Energy);
            if (settled.Status is not ("complete" or "retired"))
                throw new IOException(
                    "Iron Twins background key debit could not be " +
                    "reconciled.");
            Console.WriteLine(
                $"iron-twins-keys: run={settled.RunId} status={settled.Status} " +
                $"observedSpend={settled.ObservedSpend} refillGems={settled.RefillGems}");
            ReportFortressQuest(settled, current, now, questLog ?? Console.WriteLine,
                finalRun ? null : deferQuestReadback);
            // The settled row's run identity is preferred, and the bound row's is the fallback.
            var runId = settled.RunId ?? bound.RunId
                ?? throw new IOException(
                    "Iron Twins background reservation has no run identity.");
            collected.Add(new MultibattleRewards.BackgroundResolution(
                runId,
                bound.Background?.StageId ?? bound.StageId,
                finalRun ? "retired" : "collected",
                "settled"));
            return collected;
        }
        // A non-idle run with no bound row has nothing to settle.
        if (completed.State != "idle")
        {
            return collected;
        }
        // When idle with no row bound to this run, every unresolved background row of today is
        // retried against the same reads. A row that does not reach complete or retired stays for
        // a later read.
        foreach (var prior in ledger.Read().Entries.Where(e =>
            e.Status is "pending" or "unknown"
            && e.Day == today
            && e.Background is not null))
        {
            var proof = ReconcileRow(
                ledger,
                FortressKeys(current),
                Gems(current),
                now,
                ProcessGeneration(current),
                BotSession(),
                matchingReportPresent: false,
                completedRunId: prior.RunId,
                reportAbsent: true);
            if (proof.Status is not ("complete" or "retired"))
                continue;
            Console.WriteLine(
                $"iron-twins-keys: run={proof.RunId} status={proof.Status} " +
                $"observedSpend={proof.ObservedSpend} refillGems={proof.RefillGems}");
            ReportFortressQuest(proof, current, now, questLog ?? Console.WriteLine);
            var runId = proof.RunId ?? prior.RunId
                ?? throw new IOException(
                    "Iron Twins background reservation has no run identity.");
            collected.Add(new MultibattleRewards.BackgroundResolution(
                runId,
                prior.Background?.StageId ?? prior.StageId,
                "retired",
                "settled"));
        }
        return collected;
    }

    /// <summary>
    /// Publishes a recovered Multi Battle pickup when today's ledger holds the completed
    /// reservation of the same run and stage, with its start evidence and energy after.
    /// </summary>
    internal static void PublishRecoveredPickup(
        long accountId,
        MultibattleRewards.Observation collected)
    {
        var history =
            Environment.GetEnvironmentVariable("IXLERIX_IRON_TWINS_HISTORY");
        if (string.IsNullOrWhiteSpace(history) || collected.RunId is null)
        {
            return;
        }
        // The latest completed row of today for this run and stage is used.
        var entry = new IronTwinsKeyLedger(history, accountId)
            .Read().Entries.LastOrDefault(e =>
                e.Status == "complete"
                && e.RunId == collected.RunId
                && e.Background?.StageId == collected.StageId
                && e.Day
                    == IronTwinsKeyLedger.DayNumber(DateTimeOffset.UtcNow));
        // Nothing is published without both start evidence and the energy after.
        if (entry?.Start is not { } start || entry.EnergyAfter is not { } after)
        {
            return;
        }
        Console.WriteLine(ActionSummary.Format(new
        {
            kind = "iron-twins-pickup",
            runId = entry.RunId,
            stageId = collected.StageId,
            periodId = IronTwinsKeyLedger.DayName(entry.Day),
            processStartedUtc = start.ProcessStartedUtc,
            botSession = start.BotSession,
            observedSpend = entry.ObservedSpend,
            energyBefore = start.EnergyBefore,
            energyAfter = after,
        }));
    }

    /// <summary>
    /// Runs the optional Iron Twins inspection; a non-closing NAV_PRECONDITION_UNMET
    /// refusal yields no candidate.
    /// </summary>
    private static EngineChannel.IronTwinsObservation InspectRecoveryCandidate(
        Func<EngineChannel.IronTwinsObservation> inspect)
    {
        try
        {
            // A null inspector yields no candidate without being called.
            return inspect?.Invoke();
        }
        catch (ChannelException error)
            when (!error.ClosesChannel
                && error.Code == "NAV_PRECONDITION_UNMET")
        {
            // Every other refusal remains the verb's authoritative refusal.
            return null;
        }
    }

    /// <summary>Reconciles the row from one moment's fresh reads, or raises a refusal
    /// when the reservation is missing.</summary>
    private static IronTwinsKeyLedger.Entry ReconcileRow(
        IronTwinsKeyLedger ledger, long? keys, long? gems, DateTimeOffset now,
        DateTime? processStartedUtc, string botSession, bool matchingReportPresent,
        string completedRunId, bool reportAbsent = false, long? energyAfter = default)
    {
        var entry = ledger.ReconcileFromFreshRead(
            keys, gems, now,
            processStartedUtc, botSession, matchingReportPresent,
            completedRunId, reportAbsent, energyAfter);
        // A missing reservation raises instead of returning null.
        return entry ?? throw new IOException(
            "Iron Twins key reservation is missing.");
    }

    /// <summary>
    /// The local pre-gates, in order: the policy is saved and enabled; stock and energy
    /// are proven by a just-read account; and no reservation is unresolved. The refill
    /// is armed only when allowed, in the first window, and the gems cover its price.
    /// </summary>
    private static (IronTwinsKeyLedger Ledger, bool Refill) Gate(
        ClientObservation initial, long accountId, bool readOnly)
    {
        var sundayKeys = Environment.GetEnvironmentVariable(
                             "IXLERIX_IRON_TWINS_SUNDAY_KEYS") == "1";
        var history = Environment.GetEnvironmentVariable(
            "IXLERIX_IRON_TWINS_HISTORY");
        if (string.IsNullOrWhiteSpace(history))
        {
            // Without a history directory there is no ledger, and the refill follows the flag
            // alone, with no policy or gem check.
            return (null, sundayKeys);
        }
        var policyPath = Path.Combine(history, $"{accountId}.policy.json");
        if (!File.Exists(policyPath))
        {
            throw new IOException($"No saved Iron Twins policy for account " +
                                  $"{accountId} under {history}; save it in " +
                                  "Areas first.");
        }
        IronTwinsPolicy policy;
        using (var doc = System.Text.Json.JsonDocument.Parse(
            File.ReadAllText(policyPath)))
        {
            policy = IronTwinsPolicy.Parse(doc.RootElement);
        }
        var ledger = new IronTwinsKeyLedger(history, accountId);
        var observed = ledger.Observe(FortressKeys(initial), DateTimeOffset.UtcNow);
        // The refill is armed only when the flag is "1", the policy permits it, the window is 0 or
        // 1, and a read gem balance is at least 150. For example, 149 gems leaves it unarmed.
        var refill = sundayKeys && policy.PurchaseSundayKeys
                     && observed.Window < 2
                     && Gems(initial) is { } priorGems
                     && priorGems >= 150;
        // A read-only call returns before the enabled, stock and reservation checks and yields no
        // ledger.
        if (readOnly)
        {
            return (null, refill);
        }
        if (!policy.Enabled)
        {
            throw new IOException(
                "IRON_TWINS_DISABLED: Iron Twins is disabled in Run Order.");
        }
        // The order holds: disabled refuses first, then stock and energy, then an unresolved
        // reservation. The key count is not used here.
        RequireSpendableStock(initial);
        observed.RequireNoUnresolvedReservation();
        return (ledger, refill);
    }

    /// <summary>The start gate's stock-and-energy pre-refusal: the key balance must be
    /// read, between 1 and 12, and the energy must cover 20 per key. Returns the key
    /// count (1..12).</summary>
    private static int RequireSpendableStock(ClientObservation observation)
    {
        var keys = FortressKeys(observation);
        if (keys is null)
        {
            throw new IOException(
                "IRON_TWINS_KEYS_UNKNOWN: the fortress-key balance is not read; " +
                "no run is started from an unknown stock.");
        }
        if (keys < 1)
        {
            throw new IOException(
                "IRON_TWINS_NO_KEYS: the observed fortress-key stock is 0; no run is " +
                "started and no purchase is attempted (no keys is never a purchase " +
                "permission).");
        }
        if (keys > 12)
        {
            throw new IOException(
                $"IRON_TWINS_KEYS_UNREADABLE: the observed fortress-key stock " +
                $"({keys}) exceeds 12, " +
                "the most a daily grant plus one refill can hold; the read is not trusted.");
        }
        // Each key needs 20 energy, so 3 keys need 60 and 12 keys need 240.
        var required = keys.Value * 20;
        // A read key balance implies an account read, so the energy check always runs here.
        if (observation.Account is { } account && account.Energy < required)
        {
            throw new IOException(
                $"IRON_TWINS_ENERGY_SHORT: {account.Energy} energy cannot cover " +
                $"{keys.Value} attempt(s) at 20 energy each (a victory " +
                "costs one key plus the energy; a defeat costs the energy only).");
        }
        return (int)keys.Value;
    }

    /// <summary>
    /// The fresh-read reconciliation after a command: the keys consumed are measured, and
    /// the refill spend is read back as the gem drop between the bracketing reads.
    /// </summary>
    private static void Settle(
        IronTwinsKeyLedger ledger, IronTwinsKeyLedger.Entry reservation,
        string runId, ClientObservation initial,
        Func<ClientObservation> read, bool refillArmed)
    {
        ClientObservation current = null;
        try
        {
            // Only an IOException leaves the read null; any other exception propagates.
            current = read();
        }
        catch (IOException)
        {
            // The reservation stays unknown; the next admitted read settles it.
        }
        var now = DateTimeOffset.UtcNow;
        // The day is checked before any ledger write. A run crossing the UTC reset raises and
        // leaves the reservation as it was.
        if (reservation.Day != IronTwinsKeyLedger.DayNumber(now))
        {
            throw new IOException(
                "IRON_TWINS_RECONCILIATION_UNKNOWN: the UTC reset crossed the run; " +
                "a fresh key read is needed for today's keys.");
        }
        // Keys after are taken only with a run identity and a fresh read, plus a gem read when a
        // refill was armed. Otherwise null goes to the ledger.
        var keysAfter = runId is not null && current is not null
                        && (!refillArmed
                            || Gems(current) is not null)
            ? FortressKeys(current)
            : null;
        var refillGems = refillArmed
            ? MeasuredRefillGems(initial, current)
            : 0;
        var entry = ledger.Settle(runId, keysAfter, refillGems, false);
        // Quest progress is reported only from the same client process and account as the initial
        // read.
        if (current is not null
            && current.StartedUtc == initial.StartedUtc
            && current.Account?.AccountId == initial.Account?.AccountId)
        {
            ReportFortressQuest(entry, current, now, Console.WriteLine);
        }
        Console.WriteLine(
            $"iron-twins-keys: run={entry.RunId ?? "-"} stage={entry.StageId} " +
            $"day={IronTwinsKeyLedger.DayName(entry.Day)} window={entry.Window} " +
            $"status={entry.Status} expected={entry.ExpectedKeys} " +
            $"observedSpend={entry.ObservedSpend?.ToString() ?? "-"} " +
            $"refillGems={entry.RefillGems}");
        // The summary line is printed before an unknown status raises.
        if (entry.Status == "unknown")
        {
            throw new IOException(
                "IRON_TWINS_RECONCILIATION_UNKNOWN: the settled run's key or gem " +
                "debit is unreadable; the reservation blocks the next start.");
        }
        // At least 150 gems means the refill was bought.
        if (entry.RefillGems >= 150)
        {
            Console.WriteLine(
                $"iron-twins-keys: the game's refill auto-buy spent {entry.RefillGems} " +
                "gems, opening this day's second (last) spend window.");
        }
    }

    /// <summary>
    /// The advanced fortress quest's observed progress, or null when no confirmed
    /// candidate read carries the artifact. The artifact is complete only with its
    /// exact fingerprint and no retained quest-data error; a degraded read is not
    /// silently treated as an empty (complete) dictionary.
    /// </summary>
    private static ResourceSpendQuest.Progress ReadFortressQuest(
        ClientObservation current, DateTimeOffset now)
    {
        // A read that is not validated, carries a quest-data error, or comes from a different game
        // build yields no progress rather than an empty one.
        if (current is null || current.Status != "candidate-state-validated"
            || current.QuestsError is not null
            || current.GameAssemblySha256 != ActionBuild.PinnedDigest)
        {
            return null;
        }
        return ResourceSpendQuest.Read(
            current.Quests, now.UtcDateTime, AdvancedFortressQuest,
            resourceTypeId: 1101, target: AdvancedFortressKeys);
    }

    /// <summary>
    /// Reports the advanced fortress quest's progress for a completed run of today.
    /// Silent unless the run spent keys, its quest progress before the run is known,
    /// and a read of the same client and account confirms the rise; otherwise the
    /// check may be deferred to a later read of a background run.
    /// </summary>
    private static void ReportFortressQuest(
        IronTwinsKeyLedger.Entry settled, ClientObservation current,
        DateTimeOffset now, Action<string> log,
        Action<MultibattleRewards.QuestReadback> deferQuestReadback = null)
    {
        // Silent unless the row is complete with a run, spent at least one key, has a known quest
        // baseline, and belongs to today.
        if (settled is not {
            Status: "complete",
            RunId: { } run,
            ObservedSpend: > 0 and var spent,
            AdvancedQuestBefore: { } before
        }
            || settled.Day != IronTwinsKeyLedger.DayNumber(now))
        {
            return;
        }
        bool Confirm(
            ClientObservation observation, DateTimeOffset at)
        {
            ResourceSpendQuest.Progress after;
            // Progress is compared only on reads of the same client start and account as the
            // settling read. The baseline and spend captured here also serve any deferred
            // readback.
            if (observation.StartedUtc == current.StartedUtc
                && observation.Account?.AccountId
                    == current.Account?.AccountId
                && (after = ReadFortressQuest(observation, at)) is not null
                && ResourceSpendQuest.Confirms(before, after, spent,
                    AdvancedFortressKeys))
            {
                log(ActionSummary.Format(new
                {
                    kind = "iron-twins-quest",
                    questId = before.QuestId,
                    settled.RunId,
                    observedSpend = spent,
                    countCollected = Math.Min(after.Collected,
                        (long)AdvancedFortressKeys),
                    countRequired = AdvancedFortressKeys,
                }));
                return true;
            }
            return false;
        }
        // The check is deferred only when the immediate read does not confirm, the row is a
        // background run, and a callback was given.
        if (!Confirm(current, now)
            && settled.Background is { StageId: var stage }
            && deferQuestReadback is not null)
        {
            deferQuestReadback(new MultibattleRewards.QuestReadback(
                run,
                stage,
                (observation, at) => Confirm(observation, at)));
        }
    }

    /// <summary>
    /// The client process generation as the ledger's normalized UTC instant, or null
    /// when the read carries no parseable creation time.
    /// </summary>
    private static DateTime? ProcessGeneration(ClientObservation observation) =>
        observation.StartedUtc?.Kind switch
        {
            DateTimeKind.Utc => observation.StartedUtc,
            DateTimeKind.Local => observation.StartedUtc.Value.ToUniversalTime(),
            _ => observation.StartedUtc is { } unspecified
                ? DateTime.SpecifyKind(unspecified, DateTimeKind.Utc)
                : null
        };

    /// <summary>The pinned bot client session stamp, when one supervised this process;
    /// retirement ownership is the proven stamp, with creation time as the fallback.</summary>
    private static string BotSession()
    {
        var session = Environment.GetEnvironmentVariable("ZENTATIA_SESSION");
        // Only a stamp of 1 to 64 characters counts; an empty or longer value gives null.
        return session is { Length: > 0 and <= 64 } ? session : null;
    }

    /// <summary>The gems a confirmed game-priced refill cost, measured between the
    /// bracketing fresh reads — zero when either read is missing or the debit is
    /// below the 150-gem refill price.</summary>
    public static int MeasuredRefillGems(
        ClientObservation before, ClientObservation after)
    {
        if (before is null || after is null)
        {
            return 0;
        }
        if (Gems(before) is not { } previous || Gems(after) is not { } current)
        {
            return 0;
        }
        var spent = previous - current;
        // A drop of 300 is returned whole. A drop of 100, a gem rise or a drop beyond int range
        // gives 0.
        return spent is >= 150 and <= int.MaxValue
            ? (int)spent
            : 0;
    }
}
