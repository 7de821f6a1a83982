/*
 * Keeps a per-account on-disk ledger of Demon Lord key reservations and works out what the
 * account's current remote boss state proves about them. A caller writes a Reservation before
 * spending a key. It later settles it with a Result from Reconcile, cancels it before dispatch, or
 * retires it when Classify or the rollover check gives decisive remote evidence. Every change goes
 * through Ledger.Write, which replaces the JSON file atomically and then swaps the in-memory
 * entries. Holds, reviewed low-damage results and unrecorded debits from those entries feed
 * Resume, which lists which difficulties may still take a key.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

/// <summary>
/// Static helpers compare a stored reservation with a freshly read AccountState, so the ledger and
/// its callers share one definition of remote evidence.
/// </summary>
public static class DemonLordFight
{
    /// <summary>
    /// Builds a Result only when the remote row proves exactly one key was spent on the reserved
    /// fight. For example, with Keys 3, SpentKeysBefore 0, DamageBefore 0 and Target 1000, a read
    /// showing 2 keys, SpentKeys 1 and GivenDamage 400 gives Damage 400 and TargetMet false.
    /// </summary>
    public static Result? Reconcile(Reservation pending, AccountState account)
    {
        // A different account, a failed boss read or a different boss period proves nothing about
        // this reservation, so no result is produced.
        if (account.AccountId != pending.AccountId ||
            account.DemonLord.Error is not null ||
            account.DemonLord.StartTimeUtc != pending.BossPeriod)
            return null;
        var row = account.DemonLord.Difficulties.SingleOrDefault(item => item.DifficultyId == pending.Difficulty);
        // Resource type 300 is the balance compared with the reserved key count. A missing balance
        // yields null, which never equals Keys - 1.
        var keys = account.ResourceBalances.SingleOrDefault(balance => balance.ResourceTypeId == 300)?.Amount;
        // All of these must hold: the balance is exactly one lower, the row keeps its inspected
        // revision, and spent keys rose by exactly one. Damage must also not have dropped below
        // the pre-fight value. A missing row or attack fails through the null-propagating
        // comparisons.
        if (keys != pending.Keys - 1 || row?.Revision != pending.Revision ||
            row?.OwnAttack is not { } attack || attack.SpentKeys != pending.SpentKeysBefore + 1 ||
            attack.GivenDamage < pending.DamageBefore)
            return null;
        // Damage is the increase over DamageBefore. In cumulative mode TargetMet compares total
        // damage, so DamageBefore 700 and GivenDamage 1100 against Target 1000 give Damage 400,
        // TargetMet true and CumulativeDamage 1100.
        return new(
            pending.Difficulty, 1, attack.GivenDamage - pending.DamageBefore, pending.Target,
            attack.GivenDamage >= pending.Target,
            CumulativeDamage: pending.UseCumulativeDamage ? attack.GivenDamage : null);
    }

    /// <summary>
    /// Sorts a pending reservation into one evidence class, with Reconcile tried first. Only an
    /// untouched attack row combined with an exact key balance leads to a decisive "without record"
    /// answer.
    /// </summary>
    public static PendingEvidence Classify(Reservation pending, AccountState account)
    {
        if (Reconcile(pending, account) is not null) return PendingEvidence.Reconciled;
        // An identity, error or period mismatch cannot be resolved either way, so it is Ambiguous
        // rather than a debit claim.
        if (account.AccountId != pending.AccountId ||
            account.DemonLord.Error is not null ||
            account.DemonLord.StartTimeUtc != pending.BossPeriod)
            return PendingEvidence.Ambiguous;
        var keys = account.ResourceBalances.SingleOrDefault(balance => balance.ResourceTypeId == 300)?.Amount;
        var row = account.DemonLord.Difficulties.SingleOrDefault(item => item.DifficultyId == pending.Difficulty);
        if (keys is null || row?.Revision != pending.Revision) return PendingEvidence.Ambiguous;
        // Attack progress must still equal the reserved before-values. Any other change means the
        // remote side moved in a way this reservation cannot explain.
        if ((row.OwnAttack?.SpentKeys ?? 0) != pending.SpentKeysBefore ||
            (row.OwnAttack?.GivenDamage ?? 0) != pending.DamageBefore)
            return PendingEvidence.Ambiguous;
        // With Keys 3, a balance of 2 means the key left while the row shows nothing
        // (DebitedWithoutRecord). A balance of 3 means it never left, and any other balance stays
        // Ambiguous.
        return keys == pending.Keys - 1 ? PendingEvidence.DebitedWithoutRecord :
            keys == pending.Keys ? PendingEvidence.NotDebitedWithoutRecord :
            PendingEvidence.Ambiguous;
    }

    /// <summary>
    /// Outcome of Classify. Only DebitedWithoutRecord lets the ledger retire a pending entry as a
    /// debited hold.
    /// </summary>
    public enum PendingEvidence
    {
        /// <summary>
        /// No decision can be made from this read, and the caller has to read again.
        /// </summary>
        Ambiguous,
        /// <summary>
        /// Reconcile produced a full result from this read.
        /// </summary>
        Reconciled,
        /// <summary>
        /// The key balance dropped by one but the attack row is unchanged.
        /// </summary>
        DebitedWithoutRecord,
        /// <summary>
        /// The key balance and attack row both still match the reservation.
        /// </summary>
        NotDebitedWithoutRecord
    }

    /// <summary>Evidence for a reservation whose reset start is now older than the account state.</summary>
    public static bool IsRetiredByRollover(Reservation pending, AccountState account)
        => IsRolloverRetired(pending, account);

    /// <summary>
    /// True only for the same account with a readable boss state whose current period start is
    /// strictly later than the reserved one. Any period that cannot be parsed gives false.
    /// </summary>
    private static bool IsRolloverRetired(Reservation pending, AccountState account)
    {
        if (account.AccountId != pending.AccountId || account.DemonLord.Error is not null) return false;
        return ReadUtc(account.DemonLord.StartTimeUtc, out var captured) &&
               ReadUtc(pending.BossPeriod, out var reserved) && captured > reserved;
    }

    /// <summary>
    /// Accepts only round-trip "O" timestamps that come out as Kind Utc. A null input or a value
    /// with a non-Z offset fails, so comparisons are never made across kinds.
    /// </summary>
    private static bool ReadUtc(string? value, out DateTime timestamp)
        => DateTime.TryParseExact(
               value, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out timestamp) &&
           timestamp.Kind == DateTimeKind.Utc;

    /// <summary>
    /// Owns one account's JSON ledger file for as long as an exclusive lock file is held. It
    /// enforces at most 64 entries and at most one pending (unsettled, unretired) reservation.
    /// </summary>
    public sealed class Ledger : IDisposable
    {
        /// <summary>
        /// Day starts at 12:00 UTC are still accepted from older entries next to the current
        /// preflight reset time.
        /// </summary>
        private static readonly TimeSpan LegacyDayStartUtc = TimeSpan.FromHours(12);
        /// <summary>
        /// Unknown JSON properties make deserialization throw, so a file written with different
        /// fields fails at load.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new()
        {
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
        };
        private readonly string file;
        private readonly long accountId;
        /// <summary>
        /// Opened with FileShare.None, so a second Ledger for the same account cannot be created
        /// while this one is alive.
        /// </summary>
        private readonly FileStream accountLock;
        /// <summary>
        /// In-memory copy of the file. It is replaced only after a successful Write.
        /// </summary>
        private Entry[] entries;

        public Ledger(string directory, long accountId)
        {
            this.accountId = accountId;
            Directory.CreateDirectory(directory);
            file = Path.Combine(directory, $"{accountId}.demon-lord-fights.json");
            // The lock is taken before the ledger is read, so no other holder can rewrite the file
            // between this load and later writes.
            accountLock = new(file + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            try
            {
                // A missing file means an empty ledger. JSON that deserializes to null is treated
                // as unreadable.
                entries = File.Exists(file)
                    ? JsonSerializer.Deserialize<Entry[]>(File.ReadAllBytes(file), Json) ??
                      throw new IOException("Demon Lord ledger is unreadable.")
                    : [];
                // Rejects more than 64 entries, more than one pending entry, or any entry that
                // fails IsValid for this account.
                if (entries.Length > 64 ||
                    entries.Count(entry => entry.Result is null && !entry.Retired) > 1 ||
                    entries.Any(entry => !IsValid(entry, accountId)))
                    throw new IOException("Demon Lord ledger has invalid entries.");
            }
            catch
            {
                // Releases the lock on any load failure, because the caller never gets an instance
                // to dispose.
                accountLock.Dispose();
                throw;
            }
        }

        /// <summary>Returns a reservation awaiting verification, if one exists for this account.</summary>
        public Reservation? Pending
            => entries.SingleOrDefault(entry => entry.Result is null && !entry.Retired).Reservation;

        /// <summary>Returns the most recent low-damage result for this account, if any.</summary>
        public Result? DamageHold => entries
            .Where(entry => !entry.HoldCleared && !entry.Reservation.UseCumulativeDamage)
            .Select(entry => entry.Result)
            .LastOrDefault(result => result is not null && !result.TargetMet && !result.Reviewed);

        /// <summary>
        /// Snapshot of retired reservations, whether retired by rollover or by an unsettled debit.
        /// </summary>
        public IReadOnlyList<Reservation> RetiredAttempts
            => entries.Where(entry => entry.Retired).Select(entry => entry.Reservation).ToArray();

        /// <summary>
        /// Counts retired entries of both kinds.
        /// </summary>
        public int RetiredCount => entries.Count(entry => entry.Retired);

        /// <summary>
        /// Counts results that missed their target and have already been reviewed.
        /// </summary>
        public int ReviewedLowDamageCount => entries.Count(entry =>
            entry.Result is { TargetMet: false, Reviewed: true });

        /// <summary>
        /// Settled results only, in file order; pending and retired entries have none.
        /// </summary>
        public IReadOnlyList<Result> Results
            => entries.Select(entry => entry.Result).OfType<Result>().ToArray();

        /// <summary>Difficulty preserved by verified low damage for one remote boss period.</summary>
        public IReadOnlySet<int> HeldDifficultiesFor(string period)
            => entries.Where(entry => !entry.HoldCleared &&
                                      entry.HeldDifficulty is not null &&
                                      entry.Reservation.BossPeriod == period)
                .Select(entry => entry.HeldDifficulty!.Value)
                .ToHashSet();

        /// <summary>
        /// True when an uncleared hold from RetireUnsettledDebit pins this difficulty in this boss
        /// period. Reserve uses it to refuse a second key there.
        /// </summary>
        public bool HoldsDifficulty(int difficulty, string period)
            => entries.Any(entry => !entry.HoldCleared &&
                                    entry.HeldDifficulty == difficulty &&
                                    entry.Reservation.BossPeriod == period);

        /// <summary>
        /// Counts debited-hold entries in the current period whose remote row, at the same
        /// revision, still shows no spent key past the reserved before-value. Resume subtracts
        /// these from the budget so a debit that is not yet visible is not spent twice.
        /// </summary>
        public int UnrecordedDebits(AccountState account)
            => entries.Count(entry =>
                entry.HeldDifficulty is { } difficulty &&
                entry.Reservation.BossPeriod == account.DemonLord.StartTimeUtc &&
                account.DemonLord.Difficulties.Any(row =>
                    row.DifficultyId == difficulty &&
                    row.Revision == entry.Reservation.Revision &&
                    (row.OwnAttack?.SpentKeys ?? 0) <= entry.Reservation.SpentKeysBefore));

        /// <summary>True only when every recorded boss period has live remote key evidence.</summary>
        public bool ConfirmsDay(AccountState account, DateTime dayStartUtc)
            => entries.Where(entry => entry.Result is not null &&
                                      (entry.Reservation.DayStartUtc == dayStartUtc ||
                                       entry.Reservation.DayStartUtc.TimeOfDay == LegacyDayStartUtc &&
                                       entry.Reservation.BossPeriod == account.DemonLord.StartTimeUtc))
                .All(entry => account.DemonLord.StartTimeUtc == entry.Reservation.BossPeriod &&
                              account.DemonLord.Difficulties.Any(row =>
                                  row.DifficultyId == entry.Reservation.Difficulty &&
                                  row.Revision == entry.Reservation.Revision &&
                                  row.OwnAttack?.SpentKeys > entry.Reservation.SpentKeysBefore));

        public void Reserve(Reservation reservation)
        {
            var entry = new Entry(reservation, null);
            // Blocks when another reservation is pending, or when an unreviewed low-damage hold
            // exists and the new reservation is not cumulative. It also blocks on a held
            // difficulty or a day start off the reset time, and the entry must pass full
            // validation.
            if (Pending is not null || !reservation.UseCumulativeDamage && DamageHold is not null ||
                HoldsDifficulty(reservation.Difficulty, reservation.BossPeriod) ||
                reservation.DayStartUtc.TimeOfDay != DemonLordPreflight.ResetTimeUtc ||
                !IsValid(entry, accountId))
                throw new IOException("Demon Lord cannot reserve another key.");
            // When the limit is exceeded the oldest entries are dropped. The new pending entry is
            // last, so it is always kept.
            var next = entries.Append(entry).ToArray();
            Write(next.Length > 64 ? next[^64..] : next);
        }

        /// <summary>
        /// Attaches a result to the single pending reservation. IsValid checks that difficulty,
        /// target and damage arithmetic agree with it.
        /// </summary>
        public void Settle(Result result)
        {
            var pending = Pending ?? throw new IOException("Demon Lord has no reservation to settle.");
            var entry = new Entry(pending, result);
            if (!IsValid(entry, accountId))
                throw new IOException("Demon Lord result does not match the reservation.");
            // Replaces the entry by AttemptId and keeps its position, so the newest-first searches
            // still see it in order.
            Write(entries.Select(old => old.Reservation.AttemptId == pending.AttemptId ? entry : old).ToArray());
        }

        /// <summary>
        /// Removes the pending reservation entirely, for attempts that never reached the remote
        /// side.
        /// </summary>
        public void CancelBeforeDispatch()
        {
            var pending = Pending ?? throw new IOException("Demon Lord has no reservation to cancel.");
            // Deletes by AttemptId rather than marking it, so no trace of the attempt stays in the
            // ledger.
            Write(entries.Where(entry => entry.Reservation.AttemptId != pending.AttemptId).ToArray());
        }

        /// <summary>Whether a pending reservation is decisively stale after remote rollover.</summary>
        public bool CanRetirePending(AccountState account)
            => Pending is { } pending && DemonLordFight.IsRetiredByRollover(pending, account);

        /// <summary>Releases a pending reservation only after decisive remote rollover evidence.</summary>
        public void RetirePending(AccountState account)
        {
            var pending = Pending ?? throw new IOException("Demon Lord has no reservation to retire.");
            // Checked in addition to the rollover test, so a state read for another account throws
            // rather than returning quietly.
            if (account.AccountId != accountId)
                throw new IOException("Demon Lord account identity does not match.");
            if (!DemonLordFight.IsRetiredByRollover(pending, account))
                throw new IOException("Demon Lord rollover is not decisively retired.");
            // Marks only the pending entry retired with no result and no held difficulty, so it
            // blocks nothing afterwards.
            var replacement = entries.Select(entry =>
                entry.Result is null && !entry.Retired && entry.Reservation.AttemptId == pending.AttemptId
                    ? new Entry(entry.Reservation, null, Retired: true)
                    : entry).ToArray();
            Write(replacement);
        }

        /// <summary>Whether one unresolved reservation has key-debit evidence without a result.</summary>
        public bool CanRetireUnsettledDebit(AccountState account)
            => Pending is { } pending && DemonLordFight.Classify(pending, account) ==
               DemonLordFight.PendingEvidence.DebitedWithoutRecord;

        /// <summary>
        /// Retires one interrupted attempt whose remote key/revision proves the consuming action happened.
        /// Only this conjunctive evidence may override local settlement; both user intents remain untouched.
        /// </summary>
        public void RetireUnsettledDebit(AccountState account)
        {
            var pending = Pending ?? throw new IOException("Demon Lord has no reservation to retire.");
            if (account.AccountId != accountId) throw new IOException("Demon Lord account identity does not match.");
            // Requires the exact debited-but-unrecorded shape. Ambiguous or reconcilable reads
            // must be settled or reread instead.
            if (DemonLordFight.Classify(pending, account) != DemonLordFight.PendingEvidence.DebitedWithoutRecord)
                throw new IOException("Demon Lord key debit is not decisively unrecorded.");
            // Retires the entry and records its difficulty as held. This feeds HoldsDifficulty,
            // HeldDifficultiesFor and UnrecordedDebits.
            var replacement = entries.Select(entry =>
                entry.Result is null && !entry.Retired && entry.Reservation.AttemptId == pending.AttemptId
                    ? new Entry(entry.Reservation, null, true, entry.Reservation.Difficulty)
                    : entry).ToArray();
            Write(replacement);
        }

        /// <summary>
        /// Reviews from local ledger evidence alone, with no remote check.
        /// </summary>
        public void ReviewLowDamage(int difficulty) => ReviewLowDamage(difficulty, null);

        /// <summary>
        /// Marks the newest exact hold reviewed. With a live state, the boss period and remote
        /// attack row must match the stored result; otherwise atomically-written local evidence is used.
        /// </summary>
        public void ReviewLowDamage(int difficulty, AccountState? account)
        {
            var index = -1;
            // Scans newest-first for an unreviewed, non-cumulative result below target on this
            // difficulty.
            for (var i = entries.Length - 1; i >= 0; i--)
                if (entries[i].Reservation.UseCumulativeDamage is false &&
                    entries[i].Result is { TargetMet: false, Reviewed: false } hold &&
                    hold.Difficulty == difficulty)
                { index = i; break; }
            if (index < 0) throw new IOException($"Demon Lord has no low-damage hold for difficulty {difficulty}.");
            var entry = entries[index];
            // True when the live boss period is strictly later than the reserved one. The old row
            // can no longer be inspected then, so remote row checks are skipped.
            var freshBossPeriod = DemonLordFight.ReadUtc(account?.DemonLord.StartTimeUtc, out var capturedBossPeriod) &&
                                  DemonLordFight.ReadUtc(entry.Reservation.BossPeriod, out var reservedBossPeriod) &&
                                  capturedBossPeriod > reservedBossPeriod;
            if (account is not null)
            {
                if (account.AccountId != accountId) throw new IOException("Demon Lord account identity does not match.");
                if (account.DemonLord.Error is not null) throw new IOException("Demon Lord boss read is unavailable.");
                // In the same period the remote row must still show the reserved revision, exactly
                // one spent key and the stored damage.
                if (!freshBossPeriod)
                {
                    var row = account.DemonLord.Difficulties.SingleOrDefault(item => item.DifficultyId == difficulty);
                    if (row?.Revision != entry.Reservation.Revision || row.OwnAttack?.SpentKeys != 1 ||
                        row.OwnAttack.GivenDamage != entry.Result.Damage)
                        throw new IOException("Demon Lord low-damage evidence is unavailable.");
                }
            }
            // Only the Reviewed flag changes. The entry stays in place, so DamageHold stops
            // reporting it and Resume starts treating it as a reviewed hold.
            var result = entry.Result with { Reviewed = true };
            var replacement = entries.ToArray();
            replacement[index] = entry with { Result = result };
            Write(replacement);
        }

        /// <summary>
        /// Ordered candidates for one key in this inspected action window. Most preferred is first.
        /// The caller must reread immediately after its normal boss start action.
        /// </summary>
        public IReadOnlyList<int> Resume(DemonLordPolicy policy, AccountState account, DateTime capturedUtc)
        {
            // Validates the policy and the state read before any evidence from either is trusted.
            policy.Validate();
            if (account.AccountId != accountId) throw new IOException("Demon Lord account identity does not match.");
            if (account.DemonLord.Error is not null) throw new IOException("Demon Lord boss read is unavailable.");
            // A reviewed low result locally reserves its exact boss/revision hold.
            var held = new HashSet<int>(entries.Where(entry => !entry.HoldCleared &&
                            entry.Reservation.BossPeriod == account.DemonLord.StartTimeUtc &&
                            account.DemonLord.Difficulties.Any(row =>
                                row.DifficultyId == entry.Reservation.Difficulty &&
                                row.Revision == entry.Reservation.Revision) &&
                            entry.Result is { TargetMet: false, Reviewed: true })
                    .Select(entry => entry.Reservation.Difficulty));
            // Either local exact evidence or legacy remote attack progress reserves its difficulty.
            // This may deliberately leave a key unused if the first running hold cannot be closed.
            var heldRemote = new HashSet<int>(account.DemonLord.Difficulties
                .Where(row => row.OwnAttack is { } attack &&
                              (attack.SpentKeys > 0 || attack.GivenDamage > 0))
                .Select(row => row.DifficultyId));
            // The union covers remote attack progress, reviewed low results and debited holds in
            // the current period. Any difficulty in it is skipped.
            heldRemote.UnionWith(held);
            // A missing boss period start is looked up as an empty string, which valid entries
            // never store, so no local holds match.
            heldRemote.UnionWith(HeldDifficultiesFor(account.DemonLord.StartTimeUtc ?? ""));
            var disabled = new HashSet<int>(policy.DisabledDifficulties);
            // Local evidence may only remove the documented not-yet-visible transient debit. Every
            // other missing remote key/difficulty fact must make the next caller clear-and-reread.
            var visible = account.DemonLord.Difficulties.Select(row => row.DifficultyId).ToHashSet();
            // Keys left today: the budget minus debits not yet visible minus keys spent across all
            // visible rows. For example, budget 3, one unrecorded debit and one spent key leave 1.
            var total = policy.DailyKeyBudget - UnrecordedDebits(account) -
                        account.DemonLord.Difficulties.Sum(row => row.OwnAttack?.SpentKeys ?? 0);
            var candidates = new List<int>();
            // A zero or negative remainder returns an empty list, and the caller spends nothing.
            if (total <= 0) return candidates;
            foreach (var difficulty in policy.DifficultyOrder)
            {
                if (!visible.Contains(difficulty) || disabled.Contains(difficulty) ||
                    heldRemote.Contains(difficulty)) continue;
                candidates.Add(difficulty);
                // The list stops at the remaining key count and keeps the order of
                // policy.DifficultyOrder.
                if (candidates.Count >= total) break;
            }
            return candidates;
        }

        /// <summary>
        /// Validation rule used at load, reserve, settle and by the constructor. It covers
        /// reservation bounds, result consistency and which retire/hold flag combinations may
        /// appear together.
        /// </summary>
        private static bool IsValid(Entry entry, long accountId)
        {
            var reservation = entry.Reservation;
            // A day start must be UTC and sit on either the preflight reset time or the legacy
            // noon start. Non-cumulative reservations must start from zero spent keys and zero
            // damage.
            if (reservation is null || reservation.AccountId != accountId || reservation.AttemptId == Guid.Empty ||
                reservation.DayStartUtc.Kind != DateTimeKind.Utc ||
                reservation.DayStartUtc.TimeOfDay != DemonLordPreflight.ResetTimeUtc &&
                reservation.DayStartUtc.TimeOfDay != LegacyDayStartUtc ||
                string.IsNullOrWhiteSpace(reservation.BossPeriod) ||
                reservation.Difficulty is < 0 or > 5 ||
                reservation.Revision is < 0 or > 1125899906842624L ||
                reservation.Keys is <= 0 or > 2147483647 ||
                reservation.Target is <= 0 or > 1125899906842624L ||
                reservation.SpentKeysBefore is < 0 or >= 6 ||
                reservation.StartedUtc is { Kind: not DateTimeKind.Utc } ||
                reservation.Advanced is { } advancedReservation &&
                (advancedReservation.Length is <= 0 or > 5 ||
                 advancedReservation.DistinctBy(objective => objective?.PrototypeId).Count() != advancedReservation.Length ||
                 advancedReservation.Any(objective => objective is not { Valid: true, Complete: false } ||
                     objective.Collected >= objective.Required ||
                     !objective.MatchesFight(reservation.Difficulty, reservation.Revision))) ||
                reservation.DamageBefore is < 0 || reservation.DamageBefore >= reservation.Target ||
                (!reservation.UseCumulativeDamage &&
                 (reservation.SpentKeysBefore != 0 || reservation.DamageBefore != 0)))
                return false;
            var result = entry.Result;
            // A result must spend exactly one key on the reserved difficulty and target.
            // Cumulative damage appears only in cumulative mode and must equal DamageBefore plus
            // Damage. TargetMet must match the comparison that Reconcile makes.
            if (result is not null &&
                (result.Difficulty != reservation.Difficulty ||
                 result.KeysSpent != 1 || result.Damage < 0 ||
                 reservation.UseCumulativeDamage && (result.CumulativeDamage is not { } cumulative ||
                     cumulative < reservation.DamageBefore ||
                     cumulative - reservation.DamageBefore != result.Damage) ||
                 !reservation.UseCumulativeDamage && result.CumulativeDamage is not null ||
                 result.Target != reservation.Target ||
                 result.TargetMet != (result.CumulativeDamage ?? result.Damage) >= result.Target))
                return false;
            // Retired entries carry no result. A held difficulty may appear only on a retired,
            // result-less entry, and only for its own difficulty.
            return (!entry.Retired || entry.Result is null) &&
                   (entry.HeldDifficulty is null || entry is { Retired: true, Result: null } &&
                    entry.HeldDifficulty == reservation.Difficulty);
        }

        /// <summary>
        /// Serializes to a temporary file, flushes it to disk and moves it over the ledger. A
        /// failure before the move leaves both the file and the in-memory entries as they were.
        /// </summary>
        private void Write(Entry[] value)
        {
            var temporary = file + ".tmp";
            using (var stream = File.Create(temporary))
            {
                JsonSerializer.Serialize(stream, value, Json);
                stream.Flush(true);
            }
            // Overwriting by move swaps the whole file, so readers see either the old or the new
            // ledger.
            File.Move(temporary, file, overwrite: true);
            // Memory is updated only after the file holds the same value.
            entries = value;
        }

        /// <summary>
        /// One ledger row. Retired, HeldDifficulty and HoldCleared default to false/null, and
        /// IsValid checks how they may combine.
        /// </summary>
        private readonly record struct Entry(
            Reservation? Reservation, Result? Result, bool Retired = false, int? HeldDifficulty = null, bool HoldCleared = false);
        /// <summary>
        /// Releases the lock file so another Ledger can open this account.
        /// </summary>
        public void Dispose() => accountLock.Dispose();
    }

    /// <summary>Exact bounded PresetChange payload. Selected immediately before the run.</summary>
    public sealed record RarePreset(int PresetId, int QuestId, DateTime QuestDeadlineUtc)
    {
        /// <summary>
        /// Preset ids run from 1 to 15, and the quest deadline must be a nonzero UTC midnight.
        /// </summary>
        internal bool IsValid =>
            PresetId is >= 1 and <= 15 && QuestId > 0 &&
            QuestDeadlineUtc.Kind == DateTimeKind.Utc && QuestDeadlineUtc.Ticks > 0 &&
            QuestDeadlineUtc.TimeOfDay == TimeSpan.Zero;
    }

    /// <summary>
    /// Local precommitment for one exact fight. AccountId and Keys must match the fight-affordability
    /// snapshot; Difficulty, StageId and Revision identify its inspected remote boss row.
    /// All are required so StartDemonLord can never use a current-state read after spending reviewed resources.
    /// PresetId remains the durable ordinary fallback. An explicitly activated Rare need is also committed
    /// here so startup recovery and settlement use the proven PresetChange path. Otherwise
    /// RequiredRareHeroId preserves the legacy persistent-heroes path.
    /// </summary>
    public sealed record StartRequest(
        long AccountId, int Difficulty, int StageId, long Revision, long Keys,
        IReadOnlyList<int> Heroes, int PresetId,
        int? RequiredRareHeroId = null, RarePreset? Alternate = null)
    {
        /// <summary>
        /// With an Alternate preset, no required rare hero is allowed and the preset ids must
        /// differ. Up to five non-negative heroes are allowed, with positive ids distinct while
        /// zeros may repeat. Without one, exactly five distinct positive heroes are required,
        /// including the required rare hero if set.
        /// </summary>
        internal bool IsValid =>
            AccountId is > 0 and <= FrameJson.MaxWireInteger &&
            Difficulty is >= 0 and <= 5 &&
            StageId > 0 &&
            Revision is >= 0 and <= 1125899906842624L &&
            Keys is > 0 and <= 2147483647 && PresetId >= 0 &&
            (Alternate is not null
                ? RequiredRareHeroId is null && Alternate.IsValid && Alternate.PresetId != PresetId &&
                  Heroes.Count <= 5 &&
                  Heroes.All(hero => hero >= 0) &&
                  Heroes.Where(hero => hero > 0).Distinct().Count() ==
                  Heroes.Count(hero => hero > 0)
                : Heroes.Count == 5 &&
                  Heroes.All(hero => hero > 0) && Heroes.Distinct().Count() == 5 &&
                  (RequiredRareHeroId is not { } required || Heroes.Contains(required)));
    }

    /// <summary>
    /// Durable precommitment written before consuming a key and committed exactly once.
    /// The offset-free revision proves the row was inspected. Costs are intentionally not stored here.
    /// DamageBefore is validated as &lt; Target so at least the canonical one-damage stall is
    /// provable; every later target is then >= 2.
    /// </summary>
    public sealed record Reservation(
        long AccountId, Guid AttemptId, DateTime DayStartUtc, string BossPeriod,
        int Difficulty, long Revision, long Keys, long Target,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool UseCumulativeDamage = false,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int SpentKeysBefore = 0,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] long DamageBefore = 0,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTime? StartedUtc = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        DemonLordObjectives.Progress[]? Advanced = null);

    /// <summary>
    /// Conservative evidence read back from the account's Demon Lord state; independent verification is required.
    /// </summary>
    public sealed record Result(
        int Difficulty, long KeysSpent, long Damage, long Target, bool TargetMet,
        bool Reviewed = false,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? CumulativeDamage = null);
}
