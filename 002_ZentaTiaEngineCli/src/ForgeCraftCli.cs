/*
 * Automates one forge craft for a running game process on each call, with a quote-only inspection
 * path and a full run path. Run checks the environment, holds an exclusive per-account lock file
 * and loads the saved policy. Visit then reads a per-account ledger holding the daily attempt
 * count, any pending attempt and credit holds. It quotes candidates, re-reads the policy, records
 * a reservation and only then dispatches the submit step. Reconcile polls inspect readbacks to
 * settle, release or keep that reservation. Client wraps the process reads and checks before each
 * one that the session has not changed.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using ZentaTia.Engine;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

internal static class ForgeCraftCli
{
    /// <summary>
    /// ReadPolicy copies these fields by position into ForgeCraftPolicy, so their order must match
    /// that constructor; RelicSlots is optional in the JSON.
    /// </summary>
    private sealed record SavedPolicy(long AccountId, bool Enabled, int[] RecipeIds, int DailyAttempts,
        long SilverReserve, int MaterialReserve, int CharmId, int CharmReserve, int[]? RelicSlots = null);

    /// <summary>
    /// ProcessStart lets Visit reconcile a pending attempt from the same game process even after
    /// the quest day has rolled over.
    /// </summary>
    private sealed record Attempt(DateTime ProcessStart, ForgeCraftRequest Target);
    /// <summary>
    /// Deadline is the tick count of the UTC midnight ending the quest day. Used counts
    /// reservations rather than confirmed crafts. Pending is set only between reservation and
    /// settlement, and CreditHolds gathers quest ids from UncreditedQuestIds and is passed back to
    /// Candidates.
    /// </summary>
    private sealed record Ledger(long Deadline, int Used, Attempt? Pending, int[]? CreditHolds = null);

    /// <summary>
    /// Builds a one-shot policy with one daily attempt and zero reserves, then prints the first
    /// candidate's Step result as JSON; it takes no lock and leaves the ledger alone. Passing
    /// relicSlots switches to relic mode and drops the recipe list.
    /// </summary>
    internal static int InspectQuote(int pid, long accountId, int recipe, int charm, int[]? relicSlots = null)
    {
        try
        {
            var observation = SnapshotPoll.Read(() => ActionSources.For(pid).Serve().Snapshot?.State
                                                      ?? throw new IOException("Raid is unavailable."),
                null, 4, 500, null);
            // The snapshot must belong to the requested account and report a start time, which
            // becomes the Client's session identity.
            if (observation.Account?.AccountId != accountId || observation.StartedUtc is not { } stable)
                throw new IOException("The Forge account or process is unavailable.");
            using var client = new Client(new DesktopActionRequest(pid, stable.ToString("O"), stable, accountId,
                "forge-craft"));
            var policy = new ForgeCraftPolicy(true, relicSlots is null ? [recipe] : [], 1, 0, 0, charm, 0,
                relicSlots);
            var quests = client.Quests();
            // Relic mode stops early unless an incomplete quest with prototype 5_367_006 is open;
            // recipe mode leaves matching to Candidates.
            if (relicSlots is not null && !quests.Any(static quest => quest is not null && quest.Prototype == 5_367_006
                && !quest.Complete))
                return Report("noop", "No current Relic crafting quest is open.");
            // Only the first candidate is sent, so the order Candidates returns decides what is
            // inspected.
            var request = ForgeCraft.Candidates(accountId, policy, quests,
                    relicSlots is null ? client.Recipes([recipe]) : [], client.Balances(), 0,
                    relicSlots is null ? null : client.Relics())
                .FirstOrDefault();
            if (request is null)
                return Report("noop", "No current quest and stock match the requested craft.");
            Console.WriteLine(JsonSerializer.Serialize(client.Step(request), ActivityJson.StrictCamelCase));
            return 0;
        }
        catch (Exception error) when (Unavailable(error)) { return Report("blocked", error.Message); }
    }

    /// <summary>
    /// Both environment variables are required, and the session must parse as a hyphenated GUID
    /// that is not all zeros; otherwise the result is "blocked" with exit code 3.
    /// </summary>
    internal static int Run(DesktopActionRequest request)
    {
        try
        {
            var root = Environment.GetEnvironmentVariable("IXLERIX_FORGE_ROOT");
            if (string.IsNullOrWhiteSpace(root) || !Guid.TryParseExact(
                    Environment.GetEnvironmentVariable("ZENTATIA_SESSION"), "D", out var session)
                || session == Guid.Empty)
                return Report("blocked", "Forge requires a saved account policy and an active bot session.");
            Directory.CreateDirectory(root);
            var basePath = Path.Combine(root,
                request.AccountId.ToString(CultureInfo.InvariantCulture));
            // FileShare.None keeps this handle exclusive while the using scope lasts, so two runs
            // for the same account cannot interleave their ledger read-modify-write; a second run
            // fails here with an IOException and reports "blocked".
            using var owner = new FileStream(basePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.None);
            var settingsPath = basePath + ".settings.json";
            var ledgerPath = basePath + ".attempt.json";
            // A missing settings file yields a disabled policy, which ends in the noop below.
            var policy = ReadPolicy(settingsPath, request.AccountId);
            if (!policy.Enabled || ActionPause.Requested(request.AccountId))
                return Report("noop", "Forge is disabled or paused.");
            using var client = new Client(request);
            return Visit(client, policy, settingsPath, ledgerPath);
        }
        catch (Exception error) when (Unavailable(error)) { return Report("blocked", error.Message); }
    }

    private static int Visit(Client client, ForgeCraftPolicy policy, string settingsPath, string ledgerPath)
    {
        // Any moment of a UTC day maps to the ticks of the next midnight, so all runs on that day
        // share one deadline, and it is a whole multiple of TicksPerDay, which ReadLedger
        // requires.
        var deadline = DateTime.UtcNow.Date.AddDays(1).Ticks;
        var ledger = ReadLedger(ledgerPath, client.AccountId, deadline);
        var pending = ledger.Pending;
        // A pending attempt is reconciled once without waiting if it came from this process or
        // this quest day. One from an earlier day and another process falls through and is
        // discarded, with Used and holds, by the reset below.
        if (pending is not null && (pending.ProcessStart == client.StartedUtc || ledger.Deadline == deadline))
            return Reconcile(client, ledgerPath, ledger, pending, wait: false);
        if (ledger.Deadline != deadline)
            ledger = new Ledger(deadline, 0, null);
        // Used is raised before dispatch, so held or unverified attempts also spend the daily
        // budget.
        if (ledger.Used >= policy.DailyAttempts)
            return Report("noop", "The saved Forge attempt budget is exhausted for this quest day.");
        var quests = client.Quests();
        if (!quests.Any(static quest => !quest.Complete))
            return Report("noop", "No current supported Forge objective is open.");
        var balances = client.Balances();
        RelicForgeQuote? relicQuote = null;
        // Relic materials are read only for exactly four saved slots and an open relic quest; a
        // read failure is only logged, so recipe crafts can still go ahead.
        if (policy.RelicSlots is { Length: 4 } && quests.Any(static quest => quest is not null
            && quest.Prototype == 5_367_006 && !quest.Complete))
            try { relicQuote = client.Relics(); }
            catch (IOException error) { Console.WriteLine("Relic materials unavailable. " + error.Message); }
        IReadOnlyList<ForgeRecipeQuote> quotes = [];
        // Recipe quotes are read only when some open quest is not the relic prototype.
        if (policy.RecipeIds.Length > 0 && quests.Any(quest => !quest.Complete
            && quest.Prototype != 5_367_006))
            try { quotes = client.Recipes(policy.RecipeIds); }
            catch (IOException error) { Console.WriteLine("Artifact recipes unavailable. " + error.Message); }
        var candidates = ForgeCraft.Candidates(client.AccountId, policy, quests, quotes, balances,
            ledger.Used, relicQuote, ledger.CreditHolds);
        ForgeCraftRequest? approved = null;
        var charmDepleted = false;
        // Candidates are quoted in order. A precondition refusal or a state other than "quoted"
        // skips one. Once a Charm candidate quotes stock at or below CharmReserve, later Charm
        // candidates are skipped without quoting, while Charm-free ones are still tried. The first
        // passing candidate becomes the submit request carrying the quoted Charm stock.
        foreach (var candidate in candidates)
        {
            if (candidate.CharmId != 0 && charmDepleted)
                continue;
            ForgeCraftReceipt quoted;
            try { quoted = client.Step(candidate); }
            catch (ChannelException error) when (error.Code == "NAV_PRECONDITION_UNMET")
            {
                Console.WriteLine($"Forge quote for quest {candidate.QuestId} refused. {error.Message}");
                continue;
            }
            if (quoted.State != "quoted")
                continue;
            if (candidate.CharmId != 0 && quoted.CharmStock <= policy.CharmReserve)
                charmDepleted = true;
            else
            {
                approved = candidate with { Step = "submit", CharmBefore = quoted.CharmStock };
                break;
            }
        }
        if (approved is null)
            return Report("noop", "No approved active Forge recipe fits the quest and available resources.");
        // Records compare arrays by reference, so the arrays are swapped back in to compare only
        // scalar fields, then compared by content. Any edit or pause since loading ends the run
        // before anything is recorded.
        var latest = ReadPolicy(settingsPath, client.AccountId);
        if (ActionPause.Requested(client.AccountId) || latest with
            {
                RecipeIds = policy.RecipeIds,
                RelicSlots = policy.RelicSlots
            } != policy || !latest.RecipeIds.AsSpan().SequenceEqual(policy.RecipeIds)
            || !(latest.RelicSlots ?? []).AsSpan().SequenceEqual(policy.RelicSlots ?? []))
            return Report("noop", "Forge settings or pause changed before submission.");
        var attempt = new Attempt(client.StartedUtc, approved);
        // The reservation is written before dispatch, so a crash after submitting still leaves
        // Pending and the spent attempt for the next run to reconcile.
        var reserved = ledger with { Used = ledger.Used + 1, Pending = attempt };
        WriteLedger(ledgerPath, reserved);
        if (ActionPause.Requested(client.AccountId))
        {
            // Rewriting the earlier ledger undoes the reservation when a pause arrives in the gap
            // after writing it.
            WriteLedger(ledgerPath, ledger);
            return Report("noop", "Forge paused before submission.");
        }
        try
        {
            var dispatch = client.Step(attempt.Target).State;
            // Any state other than "submitted" keeps the reservation, since the game may still
            // have accepted the craft.
            if (dispatch != "submitted")
                return Report("held", "Forge ownership is unverified. The attempt stays reserved.");
        }
        catch (ChannelException error) when (error.Code == "NAV_PRECONDITION_UNMET")
        {
            // A precondition refusal means nothing was submitted, so the prior ledger is restored.
            // Other failures below keep the reservation because the outcome is unknown.
            WriteLedger(ledgerPath, ledger);
            return Report("noop", "Forge preflight refused before submission. " + error.Message);
        }
        catch (Exception error) when (Unavailable(error))
        {
            return Report("held", "Forge dispatch is unverified. " + error.Message);
        }
        return Reconcile(client, ledgerPath, reserved, attempt, wait: true);
    }

    /// <summary>
    /// Makes up to 20 passes when waiting and one otherwise. Each pass inspects, reads balances
    /// and, only while the quest day still matches the ledger, reads quests, matching the target by
    /// id, prototype and deadline ticks. A duplicate match makes SingleOrDefault throw
    /// InvalidOperationException, which ends as "held".
    /// </summary>
    private static int Reconcile(Client client, string path, Ledger ledger, Attempt attempt, bool wait)
    {
        var target = attempt.Target;
        try
        {
            for (var index = 0; index < (wait ? 20 : 1); index++)
            {
                var receipt = client.Step(target with { Step = "inspect" });
                var finalBalances = client.Balances();
                var today = DateTime.UtcNow.Date.AddDays(1).Ticks;
                var finalQuests = today == ledger.Deadline ? client.Quests() : [];
                var quest = finalQuests.SingleOrDefault(row => row.Id == target.QuestId
                    && row.Prototype == target.PrototypeId && row.Deadline.Ticks == target.Deadline);
                var settlement = ForgeCraft.Reconcile(target, receipt, quest, finalBalances, today);
                // Progress is retried with 250 ms sleeps through pass 18; on the last pass it is
                // accepted as a craft with unverified credit. Waiting adds at most 19 × 250 = 4750
                // ms of sleep.
                if (settlement == ForgeSettlement.Progress && wait && index < 19)
                {
                    Thread.Sleep(250);
                    continue;
                }
                if (settlement is ForgeSettlement.Settled or ForgeSettlement.Submitted
                    or ForgeSettlement.Progress)
                {
                    // Union removes duplicate ids, keeping the distinctness ReadLedger checks.
                    // Pending is cleared but Used stays counted.
                    var holds = (ledger.CreditHolds ?? []).Union(ForgeCraft
                        .UncreditedQuestIds(receipt, finalQuests, settlement)).ToArray();
                    WriteLedger(path, ledger with { Pending = null, CreditHolds = holds.Length == 0 ? null : holds });
                    if (target.PrototypeId == 5_367_006)
                    {
                        Console.WriteLine(ActionSummary.Format(new
                        {
                            kind = "forge-relic",
                            receipt.RelicResultId,
                            receipt.Inbox,
                            questCredited = settlement == ForgeSettlement.Settled
                        }));
                        return Report("settled", (receipt.Inbox
                                ? $"Crafted a Relic and sent it to inbox entry {receipt.RelicResultId}."
                                : $"Crafted Relic {receipt.RelicResultId}.")
                            + (settlement == ForgeSettlement.Settled
                                ? " Advanced quest credited." : " Quest credit is unverified."));
                    }
                    Console.WriteLine(ActionSummary.Format(new
                    {
                        kind = "forge-craft",
                        target.RecipeId,
                        target.PrototypeId,
                        receipt.ArtifactId,
                        receipt.SetId,
                        receipt.RarityId,
                        receipt.Rank,
                        receipt.Inbox,
                        questCredited = settlement == ForgeSettlement.Settled
                    }));
                    return Report("settled",
                        $"Crafted artifact {receipt.ArtifactId} at rank {receipt.Rank}, rarity {receipt.RarityId}."
                        + (settlement switch
                        {
                            ForgeSettlement.Settled => " Advanced quest credited.",
                            ForgeSettlement.Progress => " Quest credit is unverified.",
                            _ => " The quest did not confirm credit."
                        }));
                }
                if (settlement == ForgeSettlement.Failed)
                {
                    // The attempt is released but Used is not lowered, so a rejected craft still
                    // spends budget.
                    WriteLedger(path, ledger with { Pending = null });
                    return Report("noop", "Raid rejected the craft. Resource and Charm stocks are unchanged.");
                }
                if (settlement == ForgeSettlement.PreviousDay)
                {
                    WriteLedger(path, ledger with { Pending = null });
                    return Report("noop",
                        "The previous day's Forge attempt is no longer current. Its quest credit is unverified.");
                }
                // Other settlements sleep and retry. If the loop ends, the ledger is left as it
                // was, so the pending attempt is kept for a later run.
                if (wait && index < 19)
                    Thread.Sleep(250);
            }
            return Report("held", "Forge still needs a matching craft response, stock debit and current quest readback.");
        }
        catch (Exception error) when (Unavailable(error))
        {
            return Report("held", "Forge readback is unverified. " + error.Message);
        }
    }

    /// <summary>
    /// A null or foreign-account document and an invalid policy all throw IOException, which Run
    /// reports as "blocked".
    /// </summary>
    private static ForgeCraftPolicy ReadPolicy(string path, long accountId)
    {
        if (!File.Exists(path))
            return new ForgeCraftPolicy(false, [], 0, 0, 0, 0, 0);
        var saved = JsonSerializer.Deserialize<SavedPolicy>(File.ReadAllBytes(path), ActivityJson.StrictCamelCase);
        if (saved?.AccountId != accountId)
            throw new IOException("The Forge policy belongs to another account.");
        var policy = new ForgeCraftPolicy(saved.Enabled, saved.RecipeIds, saved.DailyAttempts,
            saved.SilverReserve, saved.MaterialReserve, saved.CharmId, saved.CharmReserve, saved.RelicSlots);
        if (!policy.Valid)
            throw new IOException("The saved Forge policy is invalid.");
        return policy;
    }

    /// <summary>
    /// Used must be 0–10, and Deadline must be positive, no later than today's and a whole day;
    /// holds are at most five per used attempt, positive and distinct. For example, Used 2 allows
    /// up to 10 holds. A pending attempt needs Used above zero, a set process start and a valid
    /// submit target for this account and deadline. Any breach throws, and runs stay "blocked"
    /// until the file changes.
    /// </summary>
    private static Ledger ReadLedger(string path, long accountId, long deadline)
    {
        if (!File.Exists(path))
            return new Ledger(deadline, 0, null);
        var ledger = JsonSerializer.Deserialize<Ledger>(File.ReadAllBytes(path), ActivityJson.StrictCamelCase);
        if (ledger is { Used: >= 0 and <= 10, Deadline: > 0 } and var saved
            && saved.Deadline <= deadline && saved.Deadline % TimeSpan.TicksPerDay == 0
            && (saved.CreditHolds is null || saved.CreditHolds.Length <= saved.Used * 5
                && !saved.CreditHolds.Any(id => id <= 0) && saved.CreditHolds.Distinct().Count() == saved.CreditHolds.Length)
            && (saved.Pending is not { } pending
                || saved.Used != 0 && pending.ProcessStart != default
                && pending.Target is { Valid: true, Step: "submit" } target && target.AccountId == accountId
                && target.Deadline == saved.Deadline))
            return saved;
        throw new IOException("The Forge attempt ledger is invalid.");
    }

    /// <summary>
    /// Writes and flushes a temporary file, then moves it over the ledger, so a crash mid-write
    /// leaves the previous ledger in place.
    /// </summary>
    private static void WriteLedger(string path, Ledger ledger)
    {
        var temporary = path + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, ledger, ActivityJson.StrictCamelCase);
            stream.Flush(true);
        }
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// These types count as environment failures reported as "blocked" or "held"; any other
    /// exception propagates.
    /// </summary>
    private static bool Unavailable(Exception error)
        => error is IOException or InvalidOperationException or UnauthorizedAccessException
            or Win32Exception or ArgumentException or JsonException or ChannelException;

    private static int Report(string state, string detail)
    {
        Console.WriteLine($"forge-craft: status={state} {detail}");
        // Only "blocked" gives a non-zero exit code; "noop", "held" and "settled" all return 0.
        return state == "blocked" ? 3 : 0;
    }

    private sealed class Client : PveActionClient
    {
        public Client(DesktopActionRequest request)
            : base(request.Pid, request.AccountId, request.StartedUtc)
        {
        }

        internal IReadOnlyList<ForgeCraftQuest> Quests()
        {
            // The quest layout must load before identity is validated and memory is read.
            var (manifest, failure) = ArenaManifestLeg.TryLoad();
            if (manifest is null)
                throw new IOException(failure ?? "The Forge quest layout is unavailable.");
            ValidateIdentity();
            // Reads up to three times, 100 ms apart, only when the reader reports that exact
            // sample-changed message; the third failure propagates.
            for (var attempt = 0;; attempt++)
                try
                {
                    var snapshot = new QuestsReader(Memory).Read(Slot, manifest, Digest,
                        readFactionWarsConditions: false, readDungeonConditions: false, readDemonLordConditions: false, accountId: AccountId,
                        readArenaConditions: false, readForgeConditions: true);
                    if (!SameProcess())
                        throw new IOException("The Forge quest process changed during readback.");
                    return ForgeCraft.ReadQuests(snapshot, DateTime.UtcNow);
                }
                catch (IOException error) when (attempt < 2
                    && error.Message == "Game state changed during the sample; discarded. Take a fresh sample.")
                {
                    Thread.Sleep(100);
                }
        }

        /// <summary>
        /// Integer division groups ids, so 12345 and 12999 both become 12, and the set sends each
        /// group once.
        /// </summary>
        internal IReadOnlyList<ForgeRecipeQuote> Recipes(IEnumerable<int> ids)
        {
            if (!SameProcess())
                throw new IOException("The Forge client session changed.");
            return new ForgeRecipeReader(Memory).Read(Slot, GameBase, Digest, AccountId,
                ids.Select(static id => id / 1000).ToHashSet());
        }

        internal RelicForgeQuote Relics()
        {
            if (!SameProcess())
                throw new IOException("The Forge client session changed.");
            return new ForgeRecipeReader(Memory).ReadRelics(Slot, GameBase, Digest, AccountId);
        }

        /// <summary>
        /// ToDictionary throws ArgumentException on a repeated resource type id, which Unavailable
        /// treats as an environment failure.
        /// </summary>
        internal IReadOnlyDictionary<int, long?> Balances()
        {
            var snapshot = Snapshot();
            if (snapshot.StartedUtc != StartedUtc)
                throw new IOException("The Forge client session changed.");
            return snapshot.Account.ResourceBalances.ToDictionary(static resource => resource.ResourceTypeId,
                static resource => resource.Amount);
        }

        /// <summary>
        /// Only "quote" and "submit" re-validate identity; "inspect" relies on the process check
        /// alone.
        /// </summary>
        internal ForgeCraftReceipt Step(ForgeCraftRequest target)
        {
            if (target.Step is "quote" or "submit")
                ValidateIdentity();
            if (!SameProcess())
                throw new IOException("The Forge client session changed.");
            return Channel.ForgeCraftStep(target);
        }
    }
}
