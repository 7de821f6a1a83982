/*
 * Keeps a per-account JSON ledger of Distorted Energy spending against a shared daily allowance of
 * 30, stored in one file per account and replaced through a temporary file. Read validates every
 * field and allows at most one unresolved (pending or unknown) reservation. Observe moves the
 * ledger day forward, stores the latest balance and releases a stale reservation. A dispatch
 * passes EvaluateDispatch inside Reserve, which writes a pending entry that Settle later marks
 * complete, unknown or refused. RecordObservedBattleSpend instead logs a spend that was already
 * seen as complete, and every instance method re-reads the file rather than caching state.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace ZentaTia.Engine;
public sealed class GrimForestEnergyLedger
{
    public const int DailyAllowance = 30, MaxSlotId = 403;
    /// <summary>
    /// MaxEntries caps the rows kept, since appends drop the oldest rows. LegacyDayCeiling splits
    /// DayName output between calendar dates and "legacy-day-N" labels.
    /// </summary>
    const int MaxEntries = 128, MaxDayNumber = 3_700_000, LegacyDayCeiling = 700_000;
    const long MaxEnergySanity = 1_000_000;
    readonly string file;
    /// <summary>
    /// Rejects account ids below 1 and creates the root directory, so later reads and writes can
    /// assume it exists.
    /// </summary>
    public GrimForestEnergyLedger(string root, long accountId)
    { if (accountId < 1) throw new ArgumentOutOfRangeException(nameof(accountId)); Directory.CreateDirectory(root); file = Path.Combine(root, accountId + ".grim-forest-energy.json"); }
    /// <summary>
    /// DateOnly.DayNumber counts days from 0001-01-01, taken here in UTC, so the ledger day changes
    /// at UTC midnight.
    /// </summary>
    public static int DayNumber(DateTimeOffset now) => DateOnly.FromDateTime(now.UtcDateTime).DayNumber;
    /// <summary>
    /// For example, day 5 gives "legacy-day-5", while any day at or above the ceiling prints as
    /// yyyy-MM-dd.
    /// </summary>
    public static string DayName(int day) => day >= LegacyDayCeiling ? DateOnly.FromDayNumber(day).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : $"legacy-day-{day}";
    public State Read()
    {
        State state;
        try
        {
            // A missing file starts an empty ledger at day 0 with no balance. A JSON null or
            // malformed JSON surfaces as IOException.
            state = File.Exists(file)
                ? (JsonSerializer.Deserialize<State>(File.ReadAllText(file), ActivityJson.StrictCamelCase) ?? throw new IOException("Invalid Grim Forest energy ledger."))
                : new(null, 0, Array.Empty<Entry>());
        }
        catch (JsonException) { throw new IOException("Invalid Grim Forest energy ledger."); }
        if (state.ObservedEnergy is < 0 or > MaxEnergySanity) throw new IOException("Grim Forest energy ledger has an invalid balance observation.");
        if (state.Day is < 0 or > MaxDayNumber) throw new IOException("Grim Forest energy ledger has an invalid game day.");
        if (state.Entries.Length > MaxEntries) throw new IOException("Grim Forest energy ledger has more rows than it may retain.");
        // A null ObservedSpend passes, because relational patterns do not match null, so pending
        // rows without a spend are valid.
        if (state.Entries.Any(e => e.DifficultyId is not (1 or 2) || e.SlotId is < 1 or > MaxSlotId || e.ExpectedCost is < 1 or > DailyAllowance || e.EnergyBefore is < 0 or > MaxEnergySanity || e.Day is < 0 or > MaxDayNumber || e.Status is not ("pending" or "complete" or "unknown" or "refused" or "released") || e.ObservedSpend is < 0 or > DailyAllowance))
            throw new IOException("Grim Forest energy ledger has invalid entries.");
        // Observe, Settle and Reserve find the first unresolved row and rely on this limit to mean
        // it is the only one.
        if (state.Entries.Count(e => e.Status is "pending" or "unknown") > 1) throw new IOException("Grim Forest energy ledger has more than one unresolved reservation.");
        return state;
    }
    public State Observe(
        long? energy,
        DateTimeOffset now,
        long? rotationRevision = null)
    {
        var state = Read(); var today = DayNumber(now);
        if (state.Day > today) throw new IOException("Grim Forest energy ledger day is ahead of the current UTC day.");
        var dayChanged = state.Day < today;
        // A missing or out-of-range balance is stored as null, which overwrites any earlier
        // observation.
        long? observed = energy is >= 0 and <= MaxEnergySanity ? energy : null;
        var next = dayChanged ? state with { Day = today, ObservedEnergy = observed } : state with { ObservedEnergy = observed };
        if (observed is not null)
        {
            // A rotation change counts only when both the stored and the supplied revisions are
            // known and differ.
            bool rotationChanged = rotationRevision is not null
                && state.RotationRevision is not null
                && rotationRevision != state.RotationRevision;
            // Stale reservations are released only when a balance was readable. A row from an
            // earlier day, or any unresolved row after a rotation change, becomes released and
            // loses its Reveal.
            var i = Array.FindIndex(next.Entries, e => e.Status is ("pending" or "unknown") && (e.Day < today || rotationChanged));
            if (i >= 0)
            {
                var entries = next.Entries.ToArray();
                entries[i] = entries[i] with { Status = "released", Reveal = null };
                next = next with { Entries = entries };
            }
            if (rotationRevision is not null) next = next with { RotationRevision = rotationRevision };
        }
        // Entries is compared by reference, and only a release replaces the array, so an unchanged
        // day, balance and revision return without writing.
        if (next.Day == state.Day && next.ObservedEnergy == state.ObservedEnergy && next.RotationRevision == state.RotationRevision && next.Entries == state.Entries) return state;
        Write(next); return next;
    }
    public Entry? RecordObservedBattleSpend(int difficultyId, int slotId, long energyBefore, long? energyAfter, int maxExpectedCost, DateTimeOffset now)
    {
        if (difficultyId is not (1 or 2)) throw new ArgumentOutOfRangeException(nameof(difficultyId));
        if (slotId is < 1 or > MaxSlotId) throw new ArgumentOutOfRangeException(nameof(slotId));
        if (maxExpectedCost is < 1 or > DailyAllowance) throw new ArgumentOutOfRangeException(nameof(maxExpectedCost));
        if (energyBefore is < 0 or > MaxEnergySanity) throw new ArgumentOutOfRangeException(nameof(energyBefore));
        // Observe runs first, so the day rolls forward and energyAfter becomes the stored balance
        // even when no row is added.
        var state = Observe(energyAfter, now);
        // For example, before 20 with max 3 records a spend of 2 for after 18, but returns null
        // for after 16 or after 21.
        if (energyAfter is not >= 0 or > MaxEnergySanity || energyAfter > energyBefore || energyBefore - energyAfter > maxExpectedCost) return null;
        var entry = new Entry(difficultyId, slotId, maxExpectedCost, energyBefore, state.Day, "complete", checked((int)(energyBefore - energyAfter.Value)));
        var entries = state.Entries.Append(entry).ToArray();
        // Keeps only the newest 128 rows.
        Write(state with { Entries = entries.Length > MaxEntries ? entries[^MaxEntries..] : entries });
        return entry;
    }
    public DispatchEvaluation EvaluateDispatch(
        long? observedEnergy,
        int cost,
        DateTimeOffset now)
    {
        if (cost < 1) throw new ArgumentOutOfRangeException(nameof(cost));
        var state = Read(); var today = DayNumber(now);
        if (state.Day > today) throw new IOException("Grim Forest energy ledger day is ahead of the current UTC day.");
        // When the stored day is earlier than today, SpentToday would count the old day, so
        // today's complete rows are summed directly instead.
        var spent = state.Day == today
            ? state.SpentToday
            : state.Entries.Where(e => e.Day == today && e.Status == "complete").Sum(e => e.ObservedSpend ?? 0);
        var remaining = Math.Max(0, DailyAllowance - spent);
        var validEnergy = observedEnergy is >= 0 and <= MaxEnergySanity ? observedEnergy : null;
        // An unresolved row from today always blocks. An older one blocks only with an unknown
        // balance, because a readable balance would make Observe release it.
        if (state.Entries.Any(e => e.Status is ("pending" or "unknown") && (e.Day == today || validEnergy is null)))
            return new(false, "GRIM_FOREST_ENERGY_UNRESOLVED: an unresolved energy reservation blocks further dispatch.",
                validEnergy, spent, remaining, validEnergy is null ? null : Math.Min(validEnergy.Value, remaining));
        if (validEnergy is null) return new(false, "GRIM_FOREST_ENERGY_UNKNOWN: missing or unreadable Distorted Energy balance stays unknown and blocks dispatch.",
            null, spent, remaining, null);
        // For example, observed 12 with 25 spent leaves a remaining allowance of 5 and a spendable
        // amount of 5, so a cost of 6 is refused.
        var spendable = Math.Min(validEnergy.Value, remaining);
        if (spendable < cost) return new(false,
            $"GRIM_FOREST_ENERGY_INSUFFICIENT: spendable Distorted Energy ({spendable}, observed {validEnergy.Value}, shared daily spent {spent}/{DailyAllowance}) is below required {cost}.",
            validEnergy, spent, remaining, spendable);
        return new(true, null, validEnergy, spent, remaining, spendable);
    }
    public Entry Reserve(
        int difficultyId,
        int slotId,
        int expectedCost,
        long? observedEnergy,
        DateTimeOffset now,
        RevealIdentity? reveal = null)
    {
        if (difficultyId is not (1 or 2)) throw new ArgumentOutOfRangeException(nameof(difficultyId));
        if (slotId is < 1 or > MaxSlotId) throw new ArgumentOutOfRangeException(nameof(slotId));
        if (expectedCost is < 1 or > DailyAllowance) throw new ArgumentOutOfRangeException(nameof(expectedCost));
        // A reveal reservation must cost exactly 1 and carry positive process-start ticks and
        // rotation revision.
        if (reveal is not null && (expectedCost != 1 || !IsValidRevealIdentity(reveal))) throw new ArgumentException(
            "A reveal reservation needs a client lifetime, rotation and one-energy cost.", nameof(reveal));
        // Observe runs before the evaluation so that a day rollover or stale release is on disk
        // when EvaluateDispatch re-reads the file. No rotation revision is passed, so only
        // day-based releases apply here.
        var state = Observe(observedEnergy, now);
        var evaluation = EvaluateDispatch(observedEnergy, expectedCost, now);
        if (!evaluation.Allowed)
            throw new IOException(evaluation.Cause ?? "GRIM_FOREST_ENERGY_UNAVAILABLE");
        // An allowed evaluation implies a valid observed balance, so Value is non-null here.
        var entry = new Entry(difficultyId, slotId, expectedCost, observedEnergy!.Value, state.Day, "pending", null)
        { Reveal = reveal };
        var entries = state.Entries.Append(entry).ToArray();
        Write(state with { Entries = entries.Length > MaxEntries ? entries[^MaxEntries..] : entries });
        return entry;
    }
    public Entry Settle(long? energyAfter, bool reconciliationPending = false)
    {
        // Read guarantees at most one unresolved row, so this index is that reservation. An
        // unknown row can be settled again by a later read.
        var state = Read(); var index = Array.FindIndex(state.Entries, e => e.Status is "pending" or "unknown");
        if (index < 0) throw new IOException("Grim Forest energy ledger has no reservation to settle.");
        var pending = state.Entries[index];
        var observed = energyAfter is >= 0 and <= MaxEnergySanity ? energyAfter : null;
        // Example with EnergyBefore 20 and ExpectedCost 3: after 17 is complete with spend 3,
        // after 16 or 21 is unknown, after 20 with reconciliation pending is refused, and after 20
        // without it is complete with spend 0.
        var settled = observed is null || observed > pending.EnergyBefore || pending.EnergyBefore - observed > pending.ExpectedCost
            ? pending with { Status = "unknown" }
            : reconciliationPending && observed == pending.EnergyBefore
                ? pending with { Status = "refused", Reveal = null }
                : pending with { Status = "complete", ObservedSpend = checked((int)(pending.EnergyBefore - observed.Value)), Reveal = null };
        // The balance is replaced by the settling observation, even when that is null, and the
        // ledger day is left unchanged.
        var entries = state.Entries.ToArray(); entries[index] = settled; Write(state with { ObservedEnergy = observed, Entries = entries });
        return settled;
    }
    void Write(State state)
    {
        // The JSON is written to a .tmp file and flushed to disk, then moved over the ledger, so
        // an interrupted write leaves the previous ledger in place.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state, ActivityJson.StrictCamelCase);
        using (var output = new FileStream(file + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            output.Write(bytes); output.Flush(flushToDisk: true);
        }
        File.Move(file + ".tmp", file, overwrite: true);
    }
    static bool IsValidRevealIdentity(RevealIdentity reveal)
    {
        return reveal.ProcessStartTicks > 0 && reveal.RotationRevision > 0;
    }
    public sealed record State(
        long? ObservedEnergy,
        int Day,
        Entry[] Entries,
        long? RotationRevision = null)
    {
        /// <summary>
        /// Counts only complete rows whose Day equals the state's own Day. For example, rows with
        /// spends 3 and 2 on that day give 5, and 25 remain.
        /// </summary>
        public int SpentToday => Entries.Where(e => e.Day == Day && e.Status == "complete").Sum(e => e.ObservedSpend ?? 0);
        public int RemainingDailyAllowance => Math.Max(0, DailyAllowance - SpentToday);

        /// <summary>True while a reserved spend is still unresolved.</summary>
        public bool HasUnresolvedReservation =>
            Entries.Any(e => e.Status is "pending" or "unknown");

        /// <summary>
        /// Throws while any pending or unknown row exists.
        /// </summary>
        public void RequireNoUnresolvedReservation()
        {
            if (HasUnresolvedReservation)
                throw new IOException("Grim Forest energy ledger holds an unresolved reservation; no further spend is admitted until a fresh read resolves it.");
        }
    }
    public sealed record Entry(
        int DifficultyId,
        int SlotId,
        int ExpectedCost,
        long EnergyBefore,
        int Day,
        string Status,
        int? ObservedSpend)
    {
        /// <summary>
        /// Reveal is omitted from the JSON when null. It is cleared on release, refusal and
        /// completion but kept when a settle is unknown.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public RevealIdentity? Reveal { get; init; }

        /// <summary>True while the reservation is pending or unknown, awaiting a settling read.</summary>
        [JsonIgnore]
        public bool ReconciliationPending => Status is "pending" or "unknown";
    }
    /// <summary>
    /// ProcessStartTicks is written as a JSON string and is accepted on read as either a string or
    /// a number.
    /// </summary>
    public sealed record RevealIdentity(
        [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)] long ProcessStartTicks,
        long RotationRevision,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ResourceSpendQuest.Progress? AdvancedEnergyQuestBefore = null);
    /// <summary>
    /// ObservedEnergy and SpendableBalance are null when the balance was unreadable. Cause is null
    /// only for an allowed dispatch.
    /// </summary>
    public sealed record DispatchEvaluation(
        bool Allowed,
        string? Cause,
        long? ObservedEnergy,
        int SpentToday,
        int RemainingDailyAllowance,
        long? SpendableBalance);
}
