/*
 * Drives a daily campaign quest through a caller-supplied step function: each Request names one
 * action plus the quest context the caller expects, and each Observation is the state read back
 * afterwards. Run inspects the quest, keeps or fills a four-hero team, configures auto battles
 * with a limit equal to the remaining victories, and starts a background run. It then either hands
 * that run off as a BackgroundRun or collects the results itself. FinishBackground later resumes a
 * handed-off run using only inspect, open-results and collect-results. A per-account LossLedger
 * persists confirmed losses, so Run refuses to spend again with a team and policy that already
 * lost in the same quest reset; failures surface as ChannelException values that leave the channel
 * open.
 */
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

public static class CampaignQuest
{
    /// <summary>
    /// One roster entry as read back. Run leaves heroes in storage or the bathhouse out of
    /// automatic team filling, though they may already sit in the active team.
    /// </summary>
    public sealed record Hero(
        int Id, int Rank, int Level, bool InStorage, bool InBathhouse);

    /// <summary>
    /// Step is one of the IsStep names. The bare Request("inspect") used at the start of Run sends
    /// zero or null for every other field. Only select-explicit-team carries ExpectedHeroIds, and
    /// it sends a battle limit of zero.
    /// </summary>
    public sealed record Request(
        string Step,
        int QuestId = 0,
        int ExpectedProgress = 0,
        int StageId = 0,
        int[]? HeroIds = null,
        int[]? QueueIds = null,
        int BattleLimit = 0,
        int[]? ExpectedHeroIds = null);

    /// <summary>
    /// State is one of the IsState names. CountCollected and CountRequired count quest victories.
    /// BattleId is the background run identity, and an empty value means none is available.
    /// </summary>
    public sealed record Observation(
        string State,
        int QuestId,
        string ResetId,
        int CountCollected,
        int CountRequired,
        int StageId,
        int Energy,
        int EnergyCost,
        int[] HeroIds,
        Hero[] Heroes,
        string BattleId,
        string BattleResult,
        int[] QueuedHeroIds,
        int BattleLimit,
        bool StopOnLoss,
        bool StopOnMaxLevel,
        bool SuperRaids,
        bool AtBastion);

    /// <summary>
    /// Saved handoff for a started background run. Before is the progress at start, Required is the
    /// quest total, and AccountId is zero when Run had no ledger.
    /// </summary>
    public sealed record BackgroundRun(
        string RunId,
        int QuestId,
        string ResetId,
        int StageId,
        int Before,
        int Required,
        int BattleLimit,
        TeamPolicy? Identity = null,
        long AccountId = 0)
    {
        /// <summary>
        /// For example, Required 7, Before 5 and BattleLimit 2 is valid, while BattleLimit 0 or 8
        /// is not. The 128-character limits match the checks the ledger applies to its own entries.
        /// </summary>
        public bool IsValid =>
            !string.IsNullOrWhiteSpace(RunId) && RunId.Length <= 128 &&
            QuestId > 0 && !string.IsNullOrWhiteSpace(ResetId) &&
            ResetId.Length <= 128 && StageId > 0 && Before is >= 0 and <= 7 &&
            Required is 3 or 7 && Before <= Required && BattleLimit >= 1 &&
            BattleLimit <= Required && (Identity is null || Identity.IsValid) &&
            AccountId is >= 0 and <= FrameJson.MaxWireInteger;
    }

    /// <summary>
    /// The identity under which a loss is latched. Callers compare it field by field with
    /// SequenceEqual, because record equality would compare the arrays by reference and hero order
    /// matters.
    /// </summary>
    public sealed record TeamPolicy(
        int[] HeroIds,
        int[] QueueIds,
        bool StopOnLoss,
        bool StopOnMaxLevel,
        bool SuperRaids)
    {
        /// <summary>
        /// Needs a four-hero ordered team and a queue that is either empty or three distinct
        /// positive ids absent from the team. For example, team [1,2,3,4] with queue [5,6,7]
        /// passes, but queue [4,5,6] fails.
        /// </summary>
        public bool IsValid =>
            IsOrderedTeam(HeroIds) && QueueIds is { Length: 0 or 3 } &&
            QueueIds.All(id => id > 0) && QueueIds.Distinct().Count() == QueueIds.Length &&
            !HeroIds.Intersect(QueueIds).Any();

        /// <summary>
        /// Used as the loss identity when a saved BackgroundRun carries no Identity.
        /// </summary>
        public static TeamPolicy FromObservation(Observation observation) =>
            new(
                observation.HeroIds,
                observation.QueuedHeroIds,
                observation.StopOnLoss,
                observation.StopOnMaxLevel,
                observation.SuperRaids);
    }

    /// <summary>
    /// One confirmed loss. RunId is the background battle id and must be unique within a ledger.
    /// </summary>
    public sealed record Loss(
        long AccountId,
        int QuestId,
        string ResetId,
        int StageId,
        TeamPolicy Identity,
        string RunId,
        int CountCollected,
        int CountRequired,
        DateTime RecordedAtUtc);

    /// <summary>The one confirmed principal's durable loss history, bounded below 1 MB.</summary>
    public sealed class LossLedger
    {
        /// <summary>
        /// Hard cap on entries; Record refuses new entries beyond it rather than evicting old ones.
        /// </summary>
        private const int MaxLosses = 256;
        private readonly string file;
        /// <summary>
        /// When set, IsLatched ignores losses recorded before this instant, so older entries stay
        /// on file without blocking.
        /// </summary>
        private readonly DateTimeOffset? activationStartedUtc;

        public long AccountId { get; }

        /// <summary>
        /// The account id must be between 1 and MaxWireInteger, and it names the file inside root.
        /// Nothing is read here, so a damaged file only shows up on the first Read.
        /// </summary>
        public LossLedger(
            string root, long accountId, DateTimeOffset? activationStartedUtc = null)
        {
            if (accountId is < 1 or > FrameJson.MaxWireInteger)
                throw new ArgumentOutOfRangeException(nameof(accountId));
            AccountId = accountId;
            Directory.CreateDirectory(root);
            file = Path.Combine(root, $"{accountId}.losses.json");
            this.activationStartedUtc = activationStartedUtc;
        }

        /// <summary>
        /// A missing file reads as empty history. Read and parse failures, and any failed content
        /// check, raise IOException with the CAMPAIGN_LOSS_HISTORY_INVALID prefix and leave the
        /// file in place.
        /// </summary>
        public Loss[] Read()
        {
            if (!File.Exists(file))
                return [];
            Archive? archive;
            try
            {
                archive = System.Text.Json.JsonSerializer.Deserialize<Archive>(
                    File.ReadAllText(file), ActivityJson.StrictCamelCase);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or System.Text.Json.JsonException)
            {
                throw new IOException(
                    "CAMPAIGN_LOSS_HISTORY_INVALID: loss history is unreadable; evidence is retained.",
                    ex);
            }
            // Rejects a file that belongs to another account, holds more than 256 entries,
            // contains any invalid entry, or repeats a run id.
            if (archive is null || archive.AccountId != AccountId ||
                archive.Losses is null || archive.Losses.Length > MaxLosses ||
                archive.Losses.Any(loss => !IsValid(loss)) ||
                archive.Losses.Select(loss => loss.RunId).Distinct().Count() !=
                archive.Losses.Length)
                throw new IOException("CAMPAIGN_LOSS_HISTORY_INVALID: loss history has invalid or duplicate entries.");
            return archive.Losses;
        }

        /// <summary>
        /// Re-reads the whole file on every call. A match needs the same quest, the same reset and
        /// an identical policy, with hero and queue order included; any read problem surfaces as
        /// IOException.
        /// </summary>
        public bool IsLatched(int questId, string resetId, TeamPolicy identity)
        {
            if (!identity.IsValid)
                throw new IOException("CAMPAIGN_LOSS_HISTORY_INVALID: team policy identity is unreadable.");
            return Read().Any(loss =>
                (activationStartedUtc is null || loss.RecordedAtUtc >= activationStartedUtc.Value) &&
                loss.QuestId == questId && loss.ResetId == resetId &&
                loss.Identity.HeroIds.SequenceEqual(identity.HeroIds) &&
                loss.Identity.QueueIds.SequenceEqual(identity.QueueIds) &&
                loss.Identity.StopOnLoss == identity.StopOnLoss &&
                loss.Identity.StopOnMaxLevel == identity.StopOnMaxLevel &&
                loss.Identity.SuperRaids == identity.SuperRaids);
        }

        /// <summary>
        /// Idempotent per run id: recording the same loss again returns without writing. The same
        /// run id carrying different evidence throws. RecordedAtUtc is not compared, so a later
        /// duplicate keeps the first timestamp.
        /// </summary>
        public void Record(
            int questId, string resetId, int stageId, TeamPolicy identity, string runId,
            int countCollected, int countRequired)
        {
            var loss = new Loss(
                AccountId, questId, resetId, stageId, identity, runId,
                countCollected, countRequired, DateTime.UtcNow);
            if (!IsValid(loss))
                throw new IOException("CAMPAIGN_LOSS_HISTORY_INVALID: confirmed loss evidence is malformed.");
            Loss[] current = Read();
            Loss? existing = current.FirstOrDefault(row => row.RunId == runId);
            if (existing is not null)
            {
                if (existing.QuestId != loss.QuestId || existing.ResetId != loss.ResetId ||
                    existing.StageId != loss.StageId || existing.CountCollected != loss.CountCollected ||
                    existing.CountRequired != loss.CountRequired ||
                    !existing.Identity.HeroIds.SequenceEqual(loss.Identity.HeroIds) ||
                    !existing.Identity.QueueIds.SequenceEqual(loss.Identity.QueueIds) ||
                    existing.Identity.StopOnLoss != loss.Identity.StopOnLoss ||
                    existing.Identity.StopOnMaxLevel != loss.Identity.StopOnMaxLevel ||
                    existing.Identity.SuperRaids != loss.Identity.SuperRaids)
                    throw new IOException("CAMPAIGN_LOSS_HISTORY_INVALID: one run identity carries conflicting loss evidence.");
                return;
            }
            // A full history throws instead of discarding an older entry.
            if (current.Length >= MaxLosses)
                throw new IOException("CAMPAIGN_LOSS_HISTORY_INVALID: confirmed loss history is full; no entry was discarded.");
            // Appends the new loss and rewrites the whole archive.
            Write([.. current, loss]);
        }

        /// <summary>
        /// Also checks on-disk entries, so a stored timestamp that does not read back as UTC
        /// invalidates the entire file.
        /// </summary>
        private bool IsValid(Loss? loss) =>
            loss is not null && loss.AccountId == AccountId && loss.QuestId > 0 &&
            !string.IsNullOrWhiteSpace(loss.ResetId) && loss.ResetId.Length <= 128 &&
            loss.StageId > 0 && loss.Identity is { IsValid: true } &&
            !string.IsNullOrWhiteSpace(loss.RunId) && loss.RunId.Length <= 128 &&
            loss.CountCollected is >= 0 and <= 7 && loss.CountRequired is 3 or 7 &&
            loss.CountCollected <= loss.CountRequired && loss.RecordedAtUtc.Kind == DateTimeKind.Utc;

        /// <summary>
        /// Writes to a sibling .tmp file, flushes it to disk, then renames it over the target.
        /// Readers therefore see either the old archive or the new one in full, never a partial
        /// write.
        /// </summary>
        private void Write(Loss[] losses)
        {
            try
            {
                byte[] bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                    new Archive(AccountId, losses), ActivityJson.StrictCamelCase);
                using (var output = new FileStream(file + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    output.Write(bytes);
                    output.Flush(flushToDisk: true);
                }
                File.Move(file + ".tmp", file, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new IOException(
                    "CAMPAIGN_LOSS_HISTORY_WRITE_FAILED: loss evidence could not be replaced atomically; the prior file is retained.",
                    ex);
            }
        }

        /// <summary>
        /// The on-disk shape: the owning account id plus the full loss array, serialized with
        /// ActivityJson.StrictCamelCase.
        /// </summary>
        private sealed record Archive(long AccountId, Loss[] Losses);
    }

    /// <summary>
    /// Error codes Run and FinishBackground attach to ChannelException for a collected loss, a
    /// refused latched team, and a ledger that cannot be read or written.
    /// </summary>
    public const string BattleLostCode = "CAMPAIGN_BATTLE_LOST";
    public const string LossLatchedCode = "CAMPAIGN_LOSS_LATCHED";
    public const string LossHistoryUnavailableCode = "CAMPAIGN_LOSS_HISTORY_UNAVAILABLE";

    /// Completes a saved background run from bounded reads. It never starts new campaign preparation.
    public static Observation? FinishBackground(
        BackgroundRun run, Func<Request, Observation> step,
        Action validateIdentity, Action delay, LossLedger? losses = null)
    {
        // Inspects with the saved quest, starting progress and battle limit, then requires the
        // readback to match the saved run; progress may only grow. A saved Identity must also
        // match, except when the settings panel is open and reads no heroes.
        Observation Read()
        {
            validateIdentity();
            Observation o = step(new(
                "inspect", run.QuestId, run.Before, run.StageId,
                BattleLimit: run.BattleLimit));
            if (o.BattleId != run.RunId || o.StageId != run.StageId ||
                o.QuestId != run.QuestId || o.ResetId != run.ResetId ||
                o.CountRequired != run.Required || o.CountCollected < run.Before)
                throw Uncertain(
                    "Campaign background readback does not match its saved run, quest or team policy.");
            // The pattern binds as HeroIds being empty AND State being settings or
            // background-ready; otherwise the full policy must equal the saved one.
            if (run.Identity is { } expected &&
                !((o.HeroIds.Length == 0 &&
                    o.State is "settings" or "background-ready") ||
                (o.HeroIds.SequenceEqual(expected.HeroIds) &&
                    o.QueuedHeroIds.SequenceEqual(expected.QueueIds) &&
                    o.StopOnLoss == expected.StopOnLoss &&
                    o.StopOnMaxLevel == expected.StopOnMaxLevel &&
                    o.SuperRaids == expected.SuperRaids)))
                throw Uncertain(
                    "Campaign background readback does not match its saved run, quest or team policy.");
            return o;
        }
        // Up to 40 delayed reads. Two known transient NAV_PRECONDITION_UNMET failures are
        // swallowed and still use up an attempt, while any other exception, including a readback
        // mismatch, propagates at once.
        Observation Wait(string expected)
        {
            for (int i = 0; i < 40; i++)
            {
                delay();
                try
                {
                    Observation o = Read();
                    if (o.State == expected) return o;
                }
                catch (ChannelException ex) when (!ex.ClosesChannel &&
                    ex.Code == "NAV_PRECONDITION_UNMET" &&
                    (ex.Message == "Iron Twins object pointer unavailable" ||
                        ex.Message.StartsWith(
                            "Campaign readback is outside the wire contract",
                            StringComparison.Ordinal))) { }
            }
            throw Uncertain("Campaign background rewards did not confirm their transition.");
        }
        // Sends the progress last seen as the expected value. The step's own result is ignored
        // because the following Wait confirms the transition.
        void Mutate(string action, Observation seen)
        {
            validateIdentity();
            step(new(
                action, run.QuestId, seen.CountCollected, run.StageId,
                BattleLimit: run.BattleLimit));
        }

        // Rejects a damaged handoff before any step is sent.
        if (!run.IsValid) throw new IOException(
            "CAMPAIGN_BACKGROUND_UNAVAILABLE: saved run identity is invalid.");
        Observation? o = Read();
        // A run that is still going returns null without submitting anything, so the caller can
        // try again later.
        if (o.State == "background-running") return null;
        // A completed run is opened only at the Bastion. A completed run elsewhere falls through
        // to the rewards-pending check and throws.
        if (o.State == "background-complete" && o.AtBastion)
        {
            Mutate("open-results", o);
            o = Wait("rewards-pending");
        }
        if (o.State != "rewards-pending") throw
            Uncertain("The saved Campaign result is not ready to collect.");
        Mutate("collect-results", o);
        Observation after = Wait("collected");
        // The results must agree between the rewards-pending read and the collected read, and a
        // win must show progress past Before. For example, with Before 2, a win reading
        // CountCollected 2 throws.
        if (o.BattleResult != after.BattleResult ||
            after.BattleResult is not ("win" or "loss") ||
            (after.BattleResult == "win" && after.CountCollected <= run.Before))
            throw Uncertain("The saved Campaign result did not establish a loss or progress.");
        // Losses are recorded only when a ledger is supplied. The account check applies only when
        // the handoff saved a nonzero AccountId.
        if (after.BattleResult == "loss" && losses is not null)
        {
            try
            {
                if (run.AccountId > 0 && run.AccountId != losses.AccountId)
                    throw new IOException("Campaign handoff account does not match its loss history.");
                // Without a saved Identity, the policy read from the collected screen becomes the
                // latch identity.
                losses.Record(
                    run.QuestId, run.ResetId, run.StageId,
                    run.Identity ?? TeamPolicy.FromObservation(after), run.RunId,
                    after.CountCollected, after.CountRequired);
            }
            catch (IOException ex)
            {
                // Any ledger IOException becomes LossHistoryUnavailableCode. A loss is otherwise
                // returned rather than thrown, so the caller must inspect BattleResult.
                throw new ChannelException(LossHistoryUnavailableCode,
                    $"The confirmed Campaign loss could not be durably recorded; the handoff is retained. {ex.Message}",
                    false);
            }
        }
        // Returns the collected observation for both a win and a recorded loss.
        return after;
    }

    /// Automatically collects the required victories for today or stops at the next safe state.
    public static void Run(
        Func<Request, Observation> step, Action validateIdentity, Action delay,
        Action<Observation> report, int attempts = 7200,
        Action<BackgroundRun>? handoff = null, LossLedger? losses = null,
        int[]? explicitTeam = null, Action<int>? preparePreset = null,
        Action<int>? prepareGear = null)
    {
        // attempts is the upper bound on inspections in every Poll.
        ArgumentOutOfRangeException.ThrowIfLessThan(attempts, 1, nameof(attempts));
        // An explicit team is validated before any step is sent.
        if (explicitTeam is not null && !IsOrderedTeam(explicitTeam))
            throw new ChannelException("PAYLOAD_INVALID",
                "An explicit Campaign team requires four ordered, distinct positive hero IDs.",
                closesChannel: false);

        // State shared by the local functions: initial is fixed by the first inspect, and current
        // is the latest accepted observation. ids, queue and limit are the chosen team, queue and
        // battle limit, sent with every later request.
        Observation initial = null!;
        Observation current = null!;
        int[] ids = [];
        int[] queue = [];
        int limit = 0;

        // Every step is preceded by a delay and an identity check, and every observation is
        // reported, including the repeated inspections inside Poll.
        Observation Check(Request r)
        {
            delay();
            validateIdentity();
            Observation o = step(r);
            report(o);
            return o;
        }

        // Uses the quest and stage from initial with the progress from current. For
        // select-explicit-team it sends limit 0 and the on-screen team as ExpectedHeroIds; every
        // other action sends the current limit and no expected team.
        Request InspectionRequest(string action) => new(
            action, initial.QuestId, current.CountCollected, initial.StageId,
            ids, queue,
            action == SelectExplicitTeam ? 0 : limit,
            action == SelectExplicitTeam ? current.HeroIds : null);

        // Progress may not fall below the last accepted value; for example, current 2 followed by
        // a readback of 1 throws.
        void ValidateConsistentQuest(Observation o)
        {
            if (o.QuestId != initial.QuestId || o.ResetId != initial.ResetId ||
                o.StageId != initial.StageId || o.CountRequired != initial.CountRequired ||
                o.CountCollected < current.CountCollected)
                throw Uncertain("Campaign quest, reset, stage or progress changed; no further action was submitted.");
        }

        // Repeats inspections until done accepts one. A blocked state throws. When reapply
        // matches, configure-background is sent again, at most three times; a fourth reapply
        // throws.
        Observation Poll(
            Func<Observation, bool> done, Func<Observation, bool>? reapply = null,
            bool collectingResults = false, int pollLimit = int.MaxValue,
            bool canLeave = false)
        {
            int inspectionFailures = 0;
            int reapplications = 0;
            string lastInspectionFailure = "";
            // For example, attempts 7200 and pollLimit 40 give at most 40 inspections.
            for (int i = 0; i < Math.Min(attempts, pollLimit); i++)
            {
                Observation o;
                // Wire-contract readback failures are tolerated at any time, and the
                // missing-pointer failure only while results are being collected. The sixth
                // consecutive failure gives up.
                try { o = Check(InspectionRequest("inspect")); }
                catch (ChannelException ex) when (!ex.ClosesChannel &&
                    ex.Code == "NAV_PRECONDITION_UNMET" && (
                        (collectingResults &&
                            ex.Message == "Iron Twins object pointer unavailable") ||
                        ex.Message.StartsWith(
                            "Campaign readback is outside the wire contract",
                            StringComparison.Ordinal)))
                {
                    lastInspectionFailure = ex.Message;
                    if (++inspectionFailures < 6) continue;
                    string failure =
                        $"Campaign inspection stayed unavailable ({lastInspectionFailure}); reconcile without replay.";
                    // LeaveAndThrow always throws, so the Uncertain below is reached only when
                    // leaving is not allowed.
                    if (canLeave) LeaveAndThrow(failure);
                    throw Uncertain(failure);
                }
                // Reset after each good read, so only consecutive failures count toward the limit
                // of six.
                inspectionFailures = 0;
                ValidateConsistentQuest(o);
                if (done(o)) return o;
                if (o.State == "blocked")
                    throw Uncertain("Campaign became blocked after submission; reconcile before continuing.");
                if (reapply is not null && reapply(o))
                {
                    if (++reapplications > 3) throw Uncertain(
                        "The game repeatedly reset the configured campaign background settings; nothing further was submitted.");
                    Step("configure-background");
                }
            }
            const string pollTimeout = "Campaign transition was not confirmed; nothing was replayed.";
            if (canLeave) LeaveAndThrow(pollTimeout);
            throw Uncertain(pollTimeout);
        }

        // Sends return-to-bastion. If the settings panel still reads as open, it polls up to 40
        // times for it to close and sends a second return when not yet at the Bastion. Its Polls
        // cannot leave, so there is no recursion. Any pending battle makes it throw Uncertain.
        void LeaveAndThrow(string reason, string code = "NAV_PRECONDITION_UNMET")
        {
            if (HasOpenSettings(Check(InspectionRequest("return-to-bastion"))))
            {
                if (!Poll(o => RequireNoPendingBattle(o) && !HasOpenSettings(o),
                    pollLimit: 40).AtBastion)
                    Check(InspectionRequest("return-to-bastion"));
            }
            Poll(o => RequireNoPendingBattle(o) && o.AtBastion, pollLimit: 40);
            // Always ends here with NAV_PRECONDITION_UNMET by default, carrying the reason plus a
            // note that the Bastion was reached.
            throw new ChannelException(code, $"{reason} Returned to Bastion.",
                closesChannel: false);
        }

        // Needs enough energy for every remaining victory, computed in long to avoid overflow. For
        // example, cost 8, required 7 and collected 3 need 32 energy. A cost of zero counts as
        // insufficient.
        void RequireSelectedStageEnergy(Observation o)
        {
            if (o.EnergyCost > 0 && o.Energy >= (long)o.EnergyCost * (o.CountRequired - o.CountCollected))
                return;
            if (!o.AtBastion)
                LeaveAndThrow(InsufficientEnergy);
            throw Blocked(InsufficientEnergy);
        }

        // A precondition failure raised by the action itself sends the flow back to the Bastion,
        // with the energy message normalised to InsufficientEnergy. The rethrow after
        // LeaveAndThrow is never reached and only saves the method from needing a return.
        Observation Step(string action)
        {
            try { return Check(InspectionRequest(action)); }
            catch (ChannelException ex)
                when (!ex.ClosesChannel && ex.Code == "NAV_PRECONDITION_UNMET")
            {
                string reason = ex.Message == "Campaign energy balance cannot cover the full configured background count"
                    ? InsufficientEnergy
                    : ex.Message;
                LeaveAndThrow(reason);
                throw;
            }
        }

        // Settings that read as open while Run waits for team selection are treated as left over,
        // and Run leaves.
        bool ReachedTeamSelection(Observation o)
        {
            if (HasOpenSettings(o))
                LeaveAndThrow(RetainedSettings);
            return o.State == "team-selection";
        }

        // Gives the callback the stage id. Its precondition failures lead back to the Bastion with
        // their message, and other exceptions propagate unchanged.
        void Prepare(Action<int> prepare, int stageId)
        {
            try { prepare(stageId); }
            catch (ChannelException ex) when (!ex.ClosesChannel &&
                ex.Code == "NAV_PRECONDITION_UNMET")
            { LeaveAndThrow(ex.Message); }
        }

        // Leaves first when away from the Bastion; at the Bastion it throws Blocked directly.
        void Unavailable(string reason)
        {
            if (!current.AtBastion) LeaveAndThrow(reason);
            throw Blocked(reason);
        }

        // The first inspect carries no quest context, and initial itself is never checked by
        // ValidateConsistentQuest.
        initial = Check(new("inspect"));
        if (initial.State is "no-quest" or "complete") return;
        // Pending runs are left to the FinishBackground path; Run never starts over one.
        if (HasPendingBattle(initial)) throw Uncertain(
            "An existing background run must be reconciled before campaign work starts.");
        if (initial.QuestId <= 0 || initial.ResetId.Length == 0 ||
            initial.StageId <= 0 || initial.CountRequired is not (3 or 7))
            throw Blocked("The campaign daily or selected stage is unavailable.");

        current = initial;
        // An auto-battle panel left open earlier is closed by returning to the Bastion, which
        // throws.
        if (HasOpenSettings(initial))
        {
            LeaveAndThrow(RetainedSettings);
        }
        // At most CountRequired iterations, each starting one background run. Because the limit
        // covers every remaining victory, a further pass happens only when a run won with progress
        // but the quest is not yet complete.
        for (int battle = 0; battle < initial.CountRequired; battle++)
        {
            Observation fresh = Check(InspectionRequest("inspect"));
            ValidateConsistentQuest(fresh);
            current = fresh;
            if (current.CountCollected >= current.CountRequired || current.State == "complete")
                return;
            if (HasPendingBattle(current))
                throw Uncertain("A background battle appeared before Campaign preparation.");
            if (HasOpenSettings(current)) LeaveAndThrow(RetainedSettings);
            if (current.State == "blocked")
                throw Blocked("Campaign prerequisites are unavailable.");

            RequireSelectedStageEnergy(current);
            if (current.State != "team-selection")
            {
                Check(InspectionRequest("navigate"));
                current = Poll(ReachedTeamSelection, canLeave: true);
            }
            // A preset must leave the team-selection screen showing an ordered four-hero team, and
            // it uses no queue.
            if (preparePreset is not null)
            {
                Prepare(preparePreset, current.StageId);
                current = Check(InspectionRequest("inspect"));
                ValidateConsistentQuest(current);
                if (current.State != "team-selection" || !IsOrderedTeam(current.HeroIds))
                    LeaveAndThrow("The chosen Campaign preset needs four eligible champions.");
            }
            // Only a lead champion is required here; automatic filling completes the team later.
            int count = current.HeroIds.Length;
            if (count is < 1 or > 4 || current.HeroIds.Any(id => id <= 0) ||
                current.HeroIds.Distinct().Count() != current.HeroIds.Length)
                Unavailable("A saved campaign lead champion is required.");

            // ToDictionary throws ArgumentException if the roster read back repeats a hero id.
            var heroes = current.Heroes.ToDictionary(h => h.Id);
            if (preparePreset is not null)
            {
                ids = current.HeroIds;
                queue = [];
            }
            else if (explicitTeam is not null)
            {
                // An explicit team must keep the current leader, and every current hero must
                // appear in the fresh roster.
                if (explicitTeam[0] != current.HeroIds[0])
                    Unavailable("The explicit Campaign team must preserve the current leader.");
                if (current.HeroIds.Any(id => !heroes.ContainsKey(id)))
                    Unavailable("An active Campaign champion is missing from the fresh roster.");
                ids = explicitTeam;
                queue = [];
            }
            else
            {
                // Active members are numbered from slot 1. Unavailable always throws, so the else
                // branch runs only for heroes that were found.
                var active = new CampaignTeamSelection.TeamMember[current.HeroIds.Length];
                for (int i = 0; i < current.HeroIds.Length; i++)
                {
                    if (!heroes.TryGetValue(current.HeroIds[i], out Hero? active_hero))
                        Unavailable("A saved champion is missing from the fresh roster.");
                    else
                        active[i] = new(i + 1, new(active_hero.Id, active_hero.Rank, active_hero.Level));
                }
                // Only heroes outside storage and the bathhouse can fill empty slots or join the
                // queue.
                var selectable = current.Heroes
                    .Where(h => !h.InStorage && !h.InBathhouse)
                    .Select(h => new CampaignTeamSelection.Hero(h.Id, h.Rank, h.Level))
                    .ToArray();
                IReadOnlyList<CampaignTeamSelection.TeamMember> projected =
                    CampaignTeamSelection.Select(active, selectable);
                // The projection is ordered by slot and must produce a full ordered team of four.
                int[] next = projected.OrderBy(m => m.Slot).Select(m => m.Hero.Id).ToArray();
                if (!IsOrderedTeam(next)) Unavailable(
                    "Three eligible collection champions are required to fill the campaign team.");
                ids = next;
                queue = CampaignTeamSelection.Queue(projected, selectable).Select(h => h.Id).ToArray();
            }

            // The policy is fixed at stop-on-loss and stop-on-max-level on and super raids off,
            // matching what the configure-background poll below requires.
            var policy = new TeamPolicy(ids, queue, true, true, false);
            if (losses is not null)
            {
                try
                {
                    // A latched policy leaves with LossLatchedCode. That ChannelException is not
                    // an IOException, so it passes the catch; only ledger failures become
                    // LossHistoryUnavailableCode.
                    if (losses.IsLatched(initial.QuestId, initial.ResetId, policy))
                        LeaveAndThrow(
                            $"The same team and policy already lost in quest reset {initial.ResetId}; change the team or policy, or wait for a new reset.",
                            LossLatchedCode);
                }
                catch (IOException ex)
                {
                    throw new ChannelException(LossHistoryUnavailableCode,
                        $"Campaign loss history is unavailable; no further spending was submitted. {ex.Message}",
                        closesChannel: false);
                }
            }
            // A team that already matches is left alone.
            if (!ids.SequenceEqual(current.HeroIds))
            {
                if (explicitTeam is null)
                {
                    Step("set-team");
                    current = Poll(o => o.State == "team-selection" &&
                        o.HeroIds.SequenceEqual(ids), canLeave: true);
                }
                else
                {
                    // The explicit path needs the callback's own readback to confirm the slots,
                    // then polls up to 40 times without leaving.
                    Observation selected = Step(SelectExplicitTeam);
                    ValidateConsistentQuest(selected);
                    if (selected.State != "team-selection" ||
                        !selected.HeroIds.SequenceEqual(ids))
                        throw Uncertain(
                            "The explicit Campaign team callback did not confirm the ordered slots.");
                    current = Poll(o => o.State == "team-selection" &&
                        o.HeroIds.SequenceEqual(ids), pollLimit: 40);
                }
            }
            if (prepareGear is not null)
                Prepare(prepareGear, current.StageId);
            RequireSelectedStageEnergy(current);
            // The limit is the number of remaining victories; for example, required 7 with 3
            // collected gives 4. Requests sent earlier in this iteration carry the previous limit,
            // which is 0 on the first pass.
            limit = current.CountRequired - current.CountCollected;
            // Only the explicit path sends open-settings through Step, so only there does a
            // precondition failure lead back to the Bastion.
            if (explicitTeam is not null)
                Step("open-settings");
            else
                Check(InspectionRequest("open-settings"));
            current = Poll(HasOpenSettings, canLeave: true);
            if (explicitTeam is not null &&
                !current.HeroIds.SequenceEqual(ids))
                Unavailable("The explicit Campaign team changed before Auto Battles configuration.");
            RequireSelectedStageEnergy(current);
            Step("configure-background");
            // Succeeds only on the exact configuration. Drift seen on the settings screen triggers
            // a reapply, but a read with SuperRaids on triggers none, so that poll can end only by
            // timeout.
            current = Poll(
                o =>
                {
                    if (HasOpenSettings(o))
                        RequireSelectedStageEnergy(o);
                    if (explicitTeam is not null && HasOpenSettings(o) &&
                        !o.HeroIds.SequenceEqual(ids))
                        throw Uncertain("The explicit Campaign team changed during Auto Battles configuration.");
                    return o.State == "background-ready" && o.BattleLimit == limit &&
                        o.StopOnLoss && o.StopOnMaxLevel && !o.SuperRaids &&
                        o.QueuedHeroIds.SequenceEqual(queue) && o.HeroIds.SequenceEqual(ids);
                },
                o => o.State == "settings" && !o.SuperRaids &&
                    (o.BattleLimit != limit || !o.StopOnLoss || !o.StopOnMaxLevel ||
                     !o.QueuedHeroIds.SequenceEqual(queue) || !o.HeroIds.SequenceEqual(ids)),
                canLeave: true);

            int before = current.CountCollected;
            Step("start-background");
            // This wait cannot leave and only times out as Uncertain.
            Observation run = Poll(o => o.State is "background-running" or "background-complete");
            if (run.BattleId.Length == 0) throw Uncertain("Background campaign run identity is unavailable.");
            string runId = run.BattleId;
            // After returning to the Bastion, the run id must stay the same. A still-running run
            // is accepted only when it will be handed off.
            Check(InspectionRequest("return-to-bastion"));
            Poll(o =>
            {
                if (o.BattleId != runId)
                    throw Uncertain("The campaign background run changed.");
                return o.AtBastion && (o.State == "background-complete" ||
                    (handoff is not null && o.State == "background-running"));
            });

            // With a handoff, Run stops after one run, and FinishBackground later collects its
            // results.
            if (handoff is not null)
            {
                handoff(new(runId, initial.QuestId, initial.ResetId,
                    initial.StageId, before, initial.CountRequired, limit,
                    policy, losses?.AccountId ?? 0));
                return;
            }

            // Result collection tolerates the transient missing-pointer readback failure while
            // waiting for the collected state.
            Check(InspectionRequest("open-results"));
            Observation result = Poll(
                o => o.State == "rewards-pending" && o.BattleId == runId);
            Check(InspectionRequest("collect-results"));
            Observation after = Poll(
                o => o.State == "collected" && o.BattleId == runId,
                collectingResults: true);
            // A loss counts only when both reads agree. It is recorded first, and a ledger failure
            // replaces BattleLostCode with LossHistoryUnavailableCode.
            if (result.BattleResult == "loss" && after.BattleResult == "loss")
            {
                if (losses is not null)
                {
                    try
                    {
                        // after.StageId equals initial.StageId here, because
                        // ValidateConsistentQuest checked it on every poll.
                        losses.Record(
                            initial.QuestId, initial.ResetId, after.StageId, policy,
                            runId, after.CountCollected, after.CountRequired);
                    }
                    catch (IOException ex)
                    {
                        throw new ChannelException(LossHistoryUnavailableCode,
                            $"The confirmed Campaign loss could not be durably recorded; no further spending was submitted. {ex.Message}",
                            closesChannel: false);
                    }
                }
                throw new ChannelException(BattleLostCode,
                    $"Campaign fight LOST: background run {runId} on stage {after.StageId} " +
                    $"lost its fight ({after.CountCollected}/{after.CountRequired} quest victories), " +
                    "so stop-on-loss ended the run and no further energy was spent. " +
                    "The failed fight is collected and latched for this team and policy; change the team or policy, or wait for a new reset.",
                    closesChannel: false);
            }
            // A single-sided loss is never latched.
            if (result.BattleResult == "loss" || after.BattleResult == "loss")
                throw Uncertain("Campaign result reads disagree about the loss; no loss was latched and no further spending was submitted.");
            if (result.BattleResult != "win" || after.BattleResult != "win")
                throw Uncertain("Campaign results do not establish an all-win run; further spending stopped.");
            // A win without progress stops the loop instead of starting another run.
            if (after.CountCollected <= before)
                throw Uncertain("The campaign run made no observed quest progress; no further run was submitted.");
            current = after;
            // A completed quest ends Run; otherwise the next iteration starts another run.
            if (current.CountCollected >= current.CountRequired) return;
        }
        throw Uncertain("Campaign work did not reach observed quest completion.");
    }

    /// <summary>
    /// For example, [4,1,9,2] is an ordered team, while [4,1,1,2] and a three-hero array are not.
    /// </summary>
    public static bool IsOrderedTeam(int[]? ids) =>
        ids is { Length: 4 } && ids.All(id => id > 0) && ids.Distinct().Count() == 4;

    /// <summary>
    /// Both states mean the auto-battle settings panel is open.
    /// </summary>
    private static bool HasOpenSettings(Observation o) =>
        o.State is "settings" or "background-ready";

    private static bool HasPendingBattle(Observation o) =>
        o.State is "background-running" or "background-complete" or "rewards-pending";

    /// <summary>
    /// Written as a poll predicate: it throws on a pending battle and otherwise returns true, so it
    /// can be combined with &amp;&amp;.
    /// </summary>
    internal static bool RequireNoPendingBattle(Observation o)
    {
        if (HasPendingBattle(o))
            throw Uncertain("A background battle appeared during Campaign recovery.");
        return true;
    }

    /// <summary>
    /// Declared as a constant so that IsStep can use it inside a pattern.
    /// </summary>
    internal const string SelectExplicitTeam = "select-explicit-team";

    /// <summary>
    /// Lists every action name that Run and FinishBackground send.
    /// </summary>
    public static bool IsStep(string s) => s is
        "inspect" or "navigate" or "set-team" or SelectExplicitTeam or "configure-background" or
        "open-settings" or "start-background" or "return-to-bastion" or
        "open-results" or "collect-results";

    public static bool IsState(string s) => s is
        "no-quest" or "complete" or "settings" or "ready" or "team-selection" or
        "background-ready" or "background-running" or "background-complete" or
        "rewards-pending" or "collected" or "pending" or "blocked";

    private const string InsufficientEnergy =
        "Insufficient energy for the remaining campaign battles.";
    /// <summary>
    /// Reason given when the auto-battle panel is found open before or during team selection.
    /// </summary>
    private const string RetainedSettings = "Campaign Auto Battles settings were left open.";

    /// <summary>
    /// Marks an outcome that is not known; the flows stop here rather than replaying a step.
    /// </summary>
    private static ChannelException Uncertain(string text) =>
        new("STEP_OUTCOME_AMBIGUOUS", text, closesChannel: false);

    /// <summary>
    /// Marks an unmet precondition. Both helpers keep the channel open.
    /// </summary>
    private static ChannelException Blocked(string text) =>
        new("NAV_PRECONDITION_UNMET", text, closesChannel: false);
}
