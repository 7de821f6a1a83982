using System.Globalization;
using System.Text.Json.Serialization;
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

public static partial class DoomTowerBlock
{
    public sealed partial record Entry
    {
        /// <summary>
        /// The grant day the row was reserved on, parsed back from DayId ("tower-day-12" gives 12).
        /// A DayId not in that exact form gives 0, whose DayName matches no valid row.
        /// </summary>
        [JsonIgnore]
        public int GrantDayIndex =>
            DayId is { } id && id.StartsWith("tower-day-", StringComparison.Ordinal)
            && int.TryParse(id.AsSpan("tower-day-".Length), NumberStyles.None, CultureInfo.InvariantCulture, out var day)
                ? day
                : 0;
    }

    public sealed partial class SilverLedger
    {
        public sealed partial record State
        {
            [JsonIgnore]
            public string DayId => DayName(Day);

            /// <summary>The grant day before the current one; on day 1 it names day 0, which no row carries.</summary>
            [JsonIgnore]
            public string PreviousDayId => DayName(Day - 1);
        }
    }

    /// <summary>
    /// The read cannot move the Advanced silver-key quest any further: the quest already reads
    /// complete, so there is nothing left to read back.
    /// </summary>
    private static bool Blocked(ClientObservation observation, DateTime utcNow) =>
        ReadSilverKeyQuest(observation, utcNow) is { Complete: true };

    /// <summary>
    /// A validated read of this client that shows the Advanced silver-key quest open or complete
    /// at <paramref name="utcNow"/>; any other read cannot speak for the quest.
    /// </summary>
    private static bool Current(ClientObservation observation, DateTime utcNow) =>
        observation.StartedUtc is not null && ReadSilverKeyQuest(observation, utcNow) is not null;

    /// <summary>
    /// The quest readback ends here without a confirmed report and is not retried: any further
    /// progress is left to the game's next read. The gap is noted on standard error.
    /// </summary>
    private static void DeferredFollowUpBlocked() =>
        Console.Error.WriteLine("doom-tower: the Advanced silver-key quest readback ended unconfirmed; later progress is left to the next read.");

    /// <summary>
    /// The deferred readback of a background silver set, run once its rewards are picked up: the
    /// later read confirms when it is current and the quest has counted spent silver keys.
    /// </summary>
    private static bool DeferredQuestReadback(ClientObservation observation, DateTimeOffset confirmedUtc) =>
        Current(observation, confirmedUtc.UtcDateTime)
        && ReadSilverKeyQuest(observation, confirmedUtc.UtcDateTime) is { Collected: > 0 };

    /// <summary>
    /// Journals that the saved attempt's finish dialog was observed, before its outcome is
    /// settled: the row turns unknown (never replayed) with FinishAckRequested set, and a row
    /// without a start request takes its reservation time (or now) as one, so the settlement can
    /// find it again. The journaled row is returned.
    /// </summary>
    private static Entry FinishObservedSilverKeySpend(Entry saved, ILedgerWriter ledger)
    {
        var finished = saved with
        {
            Status = "unknown",
            FinishAckRequested = true,
            BossStartRequestedUtc = saved.BossStartRequestedUtc ?? saved.ReservationCreatedUtc ?? DateTime.UtcNow,
        };
        ledger.Put(finished);
        return finished;
    }

    /// <summary>
    /// Settles a wave row bound to a handed-off background run whose report is gone or not ours.
    /// Null means the row keeps blocking. A debit is adopted only when it equals the bound
    /// stages now passed (one gold key per first pass); otherwise the row is retired only after
    /// explicit report absence in a new client process.
    /// </summary>
    private static MultibattleRewards.BackgroundResolution? RecoverBoundWaveRow(
        ClientObservation observation, Entry row, Ledger ledger, Action<string> log)
    {
        if (row.Background is not { } binding) return null;
        if (observation.Account?.DoomTower is not { Error: null, StaticRotationId: not null,
                UserRotationId: not null, RegionTypeId: not null } tower)
        {
            log($"Doom Tower block: bound run {binding.RunId} keeps blocking because the current rotation is unreadable.");
            return null;
        }
        var current = tower.Background;
        if (current?.StateId == 1)
        {
            log($"Doom Tower block: bound run {binding.RunId} is still active; its report remains pickup evidence.");
            return null;
        }
        bool retire = BackgroundReportAbsent(current) && IsNewProcessGeneration(binding, observation);
        MultibattleRewards.BackgroundResolution Retire(string why)
        {
            ledger.Put(row with { Status = "retired" });
            log($"Doom Tower block: bound run {binding.RunId} retired after a client process change with explicit report absence ({why}); history is preserved and collection is not asserted.");
            return new MultibattleRewards.BackgroundResolution(binding.RunId, row.StageId, "retired", "settled");
        }
        if (row.Rotation != $"{tower.StaticRotationId}/{tower.UserRotationId}/{tower.RegionTypeId}")
            return retire ? Retire("the rotation changed") : null;
        // A report still in the slot, ours or another run's, is left to pickup.
        if (current is { StateId: > 1 } && current.Collectable != false)
        {
            log($"Doom Tower block: bound run {binding.RunId} leaves the published report of run {current.RunId ?? "without an identity"} to pickup.");
            return null;
        }
        if (row.GoldBefore is not { } before || GoldKeys(observation) is not { } after)
        {
            log($"Doom Tower block: bound run {binding.RunId} keeps blocking because its gold baseline or current stock is unreadable.");
            return null;
        }
        long debit = before - after;
        var passed = tower.Difficulties.FirstOrDefault(d => d.DifficultyId == row.Difficulty)?.Floors
            .Where(floor => floor.Passed == true).Select(floor => floor.StageId).ToHashSet();
        int passedStages = passed is null ? -1 : binding.Stages.Count(passed.Contains);
        if (debit > 0 && debit <= row.ExpectedKeys && debit == passedStages)
        {
            int day = ledger.ObserveGold(after, tower.KeyGrantPeriodUtc);
            bool lost = debit < binding.Stages.Length;
            ledger.Put(row with
            {
                Status = "complete",
                RunId = binding.RunId,
                ObservedSpend = (int)debit,
                CompletedDayId = SettlementDayId(row, tower.KeyGrantPeriodUtc, day),
                Background = binding with { Lost = lost },
            });
            if (lost && binding.Retry) ledger.LatchLoss(day, binding.BotSession);
            log($"Doom Tower block: bound run {binding.RunId} adopted as complete from the observed {debit}-key debit matching {passedStages} passed bound floor(s); report loss does not prove pickup.");
            return new MultibattleRewards.BackgroundResolution(binding.RunId, row.StageId, "retired", "settled");
        }
        if (retire)
            return Retire($"expected up to {row.ExpectedKeys} keys from {before}, observed {after}");
        log($"Doom Tower block: bound run {binding.RunId} keeps blocking: the observed debit {debit} does not match the {passedStages} passed bound floor(s).");
        return null;
    }

    /// <summary>
    /// Starts the reserved 2× silver set as a background run from the open boss dialog: opens the
    /// Auto Battles settings, ticks the 2× checkbox, sets the battle count and starts. The setup
    /// steps spend nothing, so their refusals release the row as refused. The row turns unknown
    /// before the start is sent and is bound to the started run, whose report settles it later.
    /// </summary>
    private static Outcome StartSilverBackground(
        Func<ClientObservation> read,
        Action validateIdentity,
        Func<Request, Observation> step,
        SilverLedger ledger,
        Action delay,
        Action<string> log,
        Func<MultibattleRewards.Observation> inspectBackground,
        Entry entry,
        int battles,
        DateTime? processStartedUtc)
    {
        int stageId = entry.StageId;
        int difficulty = entry.Difficulty;
        Observation Setup(string action)
        {
            validateIdentity();
            try
            {
                return step(StepRequest(action, stageId, difficulty, battles));
            }
            catch (ChannelException failure)
            {
                ledger.Put(entry with { Status = "refused" });
                if (failure.Code is "NAV_PRECONDITION_UNMET" or "CAPABILITY_DISABLED" or "PAYLOAD_INVALID" or "UNKNOWN_COMMAND")
                    throw Refused("DOOM_TOWER_SILVER_SETUP_REFUSED", $"{action}: {failure.Message}");
                throw new ChannelException(failure.Code,
                    $"DOOM_TOWER_SILVER_SETUP_FAILED: {action}: {failure.Message} Nothing was started.", failure.ClosesChannel);
            }
        }
        void RefuseSetup(string detail)
        {
            ledger.Put(entry with { Status = "refused" });
            throw Refused("DOOM_TOWER_SILVER_SETUP_REFUSED", detail + " Nothing was started.");
        }

        Setup("tower-silver-open");
        bool ready = false;
        for (int check = 0; check < NavigateConfirmations && !ready; check++)
        {
            delay();
            validateIdentity();
            ready = AutoBattleSettingsReady(read());
        }
        if (!ready) RefuseSetup("the Auto Battles settings did not open.");
        if (Setup("tower-silver-enable").CheckboxSelected != true) RefuseSetup("the 2× Super Raid checkbox was not confirmed selected.");
        if (Setup("tower-silver-configure").State is "unknown") RefuseSetup($"the {battles}-battle count was not confirmed.");

        entry = entry with { BossStartRequestedUtc = DateTime.UtcNow, Status = "unknown" };
        ledger.Put(entry);
        Observation started;
        try
        {
            validateIdentity();
            started = step(StepRequest("tower-silver-start", stageId, difficulty, battles));
        }
        catch (ChannelException refused) when (refused.Code is "NAV_PRECONDITION_UNMET" or "CAPABILITY_DISABLED"
            or "PAYLOAD_INVALID" or "UNKNOWN_COMMAND")
        {
            ledger.Put(entry with { Status = "refused" });
            throw Refused("DOOM_TOWER_SILVER_START_REFUSED", refused.Message);
        }
        catch (ChannelException unknown)
        {
            throw new ChannelException(unknown.Code,
                $"DOOM_TOWER_SILVER_START_UNKNOWN: {unknown.Message} The reservation stays unknown and is never replayed.",
                unknown.ClosesChannel);
        }
        if (started is not { State: "started" or "background-running", RunId: { } runId })
            throw new ChannelException("STEP_OUTCOME_AMBIGUOUS",
                $"DOOM_TOWER_SILVER_START_UNKNOWN: the silver start answered state '{started.State}' without a run identity; the reservation stays unknown and nothing was resubmitted.",
                false);
        // The run identity is journaled before anything else is sent, so a later read can settle it.
        entry = entry with
        {
            Background = new BoundBlock(runId, [stageId], false, false,
                Environment.GetEnvironmentVariable(SessionEnvVar), processStartedUtc),
        };
        ledger.Put(entry);
        try
        {
            step(StepRequest("tower-silver-close", stageId, difficulty, battles));
        }
        catch (ChannelException closeFailure) when (!closeFailure.ClosesChannel)
        {
            log($"Doom Tower silver: closing the Auto Battles settings failed ({closeFailure.Code}: {closeFailure.Message}); the run continues.");
        }
        ReturnToSilverBastion(runId, stageId, delay, validateIdentity, read, inspectBackground,
            request => step(request), log);
        log($"doom-tower: silver background handed off run={runId} stage={stageId} battles={battles}");
        return new Outcome("background-handed-off", null, stageId, difficulty, entry.ExpectedKeys, runId, stageId, stageId);
    }
}
