using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZentaTia.Engine;

/// <summary>
/// Durable upper bounds on Iron Twins key spend, kept across process restarts because keys
/// regenerate outside the bot.
/// </summary>
/// <remarks>
/// One row per reservation, recorded before the run starts. A process killed between the reservation
/// and its first report therefore leaves the next process an unresolved row. That row is reconciled
/// from a fresh read instead of being guessed. An unresolved row from an earlier UTC key day is
/// released by the next observation.
/// </remarks>
public sealed class IronTwinsKeyLedger
{
    /// <summary>
    /// Reserve trims to the newest MaxEntries rows, and Read rejects a file holding more than this.
    /// </summary>
    private const int MaxEntries = 64;                // one row per commission; 64 is far past any real day
    private const int MaxGemsRecorded = 1_000_000;    // no honest gem balance reaches this; a larger number is a mis-parse
    private const int MaxDayNumber = 3_700_000;       // ~year 10131; catches epoch/millisecond mistakes
    private const int LegacyDayCeiling = 700_000;     // days below this boundary come from pre-UTC measurements
    public const int RefillWindow = 2;

    private readonly string file;

    public IronTwinsKeyLedger(string root, long accountId)
    {
        if (accountId < 1) throw new ArgumentOutOfRangeException(nameof(accountId));
        Directory.CreateDirectory(root);
        // Each account gets its own file under root, so ledgers for different accounts never share
        // state.
        file = Path.Combine(root, accountId + ".iron-twins-keys.json");
    }

    /// <summary>The UTC key day: midnight-to-midnight UTC.</summary>
    public static int DayNumber(DateTimeOffset now) => DateOnly.FromDateTime(now.UtcDateTime).DayNumber;

    /// <summary>
    /// Display name for a stored day number. Days at or above the ceiling are genuine DayNumbers and
    /// format as dates. Days below it were counted on the pre-UTC local-clock axis and must not be
    /// rendered as dates.
    /// </summary>
    public static string DayName(int day) => day >= LegacyDayCeiling
        ? DateOnly.FromDayNumber(day).ToString("yyyy-MM-dd")
        : $"legacy-day-{day}";

    /// <exception cref="IOException"/>
    public State Read()
    {
        // With no file yet, Day 0 is always behind today, so the first Observe moves the ledger
        // onto the current day and writes it.
        if (!File.Exists(file)) return new(null, 0, 1, []);

        State state;
        try
        {
            state = JsonSerializer.Deserialize<State>(File.ReadAllText(file), ActivityJson.StrictCamelCase)
                    ?? throw new IOException("Invalid Iron Twins key ledger.");
        }
        catch (JsonException ex)
        {
            throw new IOException($"Invalid Iron Twins key ledger at {ex.Path ?? "$"}.", ex);
        }

        // Key stock is held within 0–12. A stored spend may reach 18, which is the full stock plus
        // the 6 keys a refill adds.
        if (state.LastKeys is < 0 or > 12)
            throw new IOException("Iron Twins key ledger has an invalid stock observation.");
        if (state.Day is < 0 or > MaxDayNumber || state.Window is < 1 or > RefillWindow)
            throw new IOException("Iron Twins key ledger has an invalid day or spend window.");
        if (state.Entries is null || state.Entries.Any(e => e is null))
            throw new IOException("Iron Twins key ledger is missing reservation data.");
        if (state.Entries.Length > MaxEntries)
            throw new IOException("Iron Twins key ledger has more rows than it may retain.");
        if (state.Entries.Any(e => e.StageId <= 0
                                   || e.ExpectedKeys < 0 || e.ExpectedKeys > 12
                                   || e.KeysBefore is < 0 or > 12
                                   || e.Day is < 0 or > MaxDayNumber
                                   || e.Window is < 1 or > RefillWindow
                                   || e.RefillGems is < 0 or > MaxGemsRecorded
                                   || e.ObservedSpend is < 0 or > 12 + 6))
            throw new IOException("Iron Twins key ledger has invalid reservations.");
        // Reserve refuses to add a row while one is unresolved, so more than one unresolved row
        // means the file was not produced by this class.
        if (state.Entries.Count(e => e is { Status: "pending" or "unknown" }) > 1)
            throw new IOException("Iron Twins key ledger has more than one unresolved reservation; the bot serializes runs.");
        return state;
    }

    /// <summary>
    /// Records a fresh key reading. A new UTC key day opens a fresh refill window. An unresolved
    /// reservation from an earlier day is released.
    /// </summary>
    /// <exception cref="IOException">The stored day is ahead of the current UTC day.</exception>
    public State Observe(long? keys, DateTimeOffset now)
    {
        State state = Read();
        int today = DayNumber(now);
        if (state.Day > today)
            throw new IOException("Iron Twins key ledger day is ahead of the current UTC day.");

        (bool rederived, State observed) = state.Day < today
            ? (true, state with { Day = today, Window = 1 })
            : (false, state);

        if (keys is >= 0 and <= 12)
        {
            // Only rows from earlier days are released. An unresolved row from today still blocks
            // new runs until it is reconciled.
            int pending = Array.FindIndex(observed.Entries, e
                => e.Status is "pending" or "unknown" && e.Day < today);
            if (pending >= 0) observed.Entries[pending] = observed.Entries[pending] with { Status = "released" };
            observed = observed with { LastKeys = keys };
        }
        else if (!rederived)
            return state;

        Write(observed);
        return observed;
    }

    /// <summary>Whether today's refill purchase has not been spent yet.</summary>
    public bool RefillAvailable => Read().Window < RefillWindow;

    /// <param name="refillArmed">True when the run may buy the day's refill; such a run must supply its gem balance.</param>
    /// <param name="processStartedUtc">Start time of the process that was ASKED to run this reservation. A later process may inherit the PID, so identity includes this timestamp.</param>
    /// <remarks>
    /// The START of a background run binds its stage and gem balance to THIS reservation immediately, because a process killed before
    /// its first measurement must not leave the next one to guess which reservation the deltas belonged to.
    /// </remarks>
    /// <exception cref="IOException">No open reservation, or invalid handoff data.</exception>
    public void BindBackgroundRun(string runId, int stageId, long? gemsBefore, bool refillArmed,
        DateTime? processStartedUtc = null, string? botSession = null)
    {
        State state = Read();
        // The handoff binds the first unresolved row that has no RunId yet. A row already bound to
        // a run cannot be bound again.
        int index = Array.FindIndex(state.Entries,
            e => e.Status is "pending" or "unknown" && e.RunId is null);
        // runId must be a hyphenated GUID ("D" format). An armed run needs a gem baseline, because
        // reconciliation checks the refill by gem delta.
        if (index < 0 || stageId <= 0 || !Guid.TryParseExact(runId, "D", out _)
            || (refillArmed && gemsBefore is null)
            || botSession is { Length: > MaxEntries } || processStartedUtc is { Kind: not DateTimeKind.Utc })
            throw new IOException("Iron Twins background handoff cannot bind its reservation.");
        state.Entries[index] = state.Entries[index] with
        {
            RunId = runId, Background = new BackgroundRun(stageId, gemsBefore, refillArmed, processStartedUtc, botSession),
        };
        Write(state);
    }

    /// <param name="advancedQuestBefore">The advanced quest's separate progress baseline when an auto-resolved quest combat is the first keyed run.</param>
    public Entry Reserve(int stageId, int expectedKeys, long? keysBefore, StartEvidence? start = null,
        ResourceSpendQuest.Progress? advancedQuestBefore = null)
    {
        State state = Read();
        state.RequireNoUnresolvedReservation();
        int stage = stageId, expected = expectedKeys;
        long? before = keysBefore;
        int day = state.Day;
        int window = state.Window;
        string status = "pending";
        Entry entry = new(stage, expected, before, day, window, status, null, null, 0, null, start,
            AdvancedQuestBefore: advancedQuestBefore);
        Entry[] entries = state.Entries.Append(entry).ToArray();
        // Only the newest MaxEntries rows are kept.
        Write(state with { Entries = entries.Length > MaxEntries ? entries[^MaxEntries..] : entries });
        return entry;
    }

    /// <param name="refillGems">Gems the run's own purchase cost. A value of at least the refill price closes the day's refill window.</param>
    /// <remarks>
    /// A run without a fresh key reading inside the possible range stays unknown instead of settling.
    /// </remarks>
    /// <exception cref="IOException">Invalid refill cost, no reservation to settle, or a second refill in one day.</exception>
    public Entry Settle(string? runId, long? keysAfter, int refillGems = 0, bool faulted = false)
    {
        if (refillGems is < 0 or > MaxGemsRecorded)
            throw new IOException("Iron Twins key ledger received an invalid refill cost.");
        State state = Read();
        int index = Array.FindIndex(state.Entries,
            e => e.Status is "pending" or "unknown");
        if (index < 0) throw new IOException("Iron Twins key ledger has no reservation to settle.");
        Entry row = state.Entries[index];
        // 150 gems is treated as the refill price and as worth 6 extra keys.
        bool purchased = refillGems >= 150;
        // This throws before any write, so the row stays unresolved and blocks further runs.
        if (purchased && row.Window >= RefillWindow)
            throw new IOException("Iron Twins key ledger: a second refill was measured in one day, beyond the one-per-day cap; record it and stop, the day is closed.");
        // Example: 4 keys before plus a bought refill gives a ceiling of 10. A reading of 2
        // afterwards means 8 keys were spent.
        long? maxPossible = row.KeysBefore is { } before
            ? before + (purchased ? 6L : 0L)
            : null;

        Entry next;
        // A missing pre-run reading, a reading outside 0–12 or above the ceiling, or a cost above
        // one refill cannot be attributed, so the row becomes unknown.
        if (keysAfter is >= 0 and <= 12 && maxPossible is { } max && keysAfter <= max && refillGems <= 150)
        {
            if (faulted && keysAfter == max && !purchased)
            {
                // RUN REFUSED BEFORE SPEND: a faulted run whose fresh stock read shows the full
                // pre-run floor proves nothing was paid, so the reservation settles as refused.
                next = row with { Status = "refused", RunId = runId ?? row.RunId };
            }
            else
            {
                next = row with
                {
                    Status = "complete", RunId = runId ?? row.RunId,
                    ObservedSpend = checked((int)(max - keysAfter.Value)), RefillGems = refillGems,
                };
            }
        }
        else
        {
            next = row with
            {
                Status = "unknown", RunId = runId ?? row.RunId, RefillGems = refillGems,
            };
        }
        var entries = state.Entries.ToArray();
        entries[index] = next;
        State nextState = state with
        {
            Entries = entries,
            LastKeys = keysAfter is >= 0 and <= 12 ? keysAfter : state.LastKeys,
            Window = purchased ? RefillWindow : state.Window,
        };
        Write(nextState);
        return next;
    }

    /// <summary>
    /// Reconciles today's unresolved reservation against a fresh key and gem read. Rows that cannot be
    /// proven become unknown, or retired when a new process generation is evident. A provable spend
    /// completes the row.
    /// </summary>
    public Entry? ReconcileFromFreshRead(long? keys, long? gems, DateTimeOffset now,
        DateTime? processStartedUtc, string botSession, bool matchingReportPresent,
        string? completedRunId = null, bool reportAbsent = false, long? energyAfter = null)
    {
        // Observe runs first so a day rollover and the release of earlier-day rows happen before
        // today's row is searched.
        State state = Observe(keys, now);
        int today = DayNumber(now);
        int index = Array.FindIndex(state.Entries,
            e => e.Status is "pending" or "unknown" && e.Day == today
                && (completedRunId is null || string.Equals(e.RunId, completedRunId, StringComparison.Ordinal)));
        if (index < 0) return null;

        Entry row = state.Entries[index];
        // Without a bound background run there is no stage or gem baseline to check against.
        if (row.Background is not { } background) return MarkUnknown(state, index, row);
        if (row.KeysBefore is not { } before || keys is not (>= 0 and <= 12))
            return MarkUnknown(state, index, row);
        // A run counts as belonging to an earlier process only when no report exists and the
        // recorded process start time differs from the current one.
        bool newProcess = reportAbsent && !matchingReportPresent
                          && IsNewProcessGeneration(background, processStartedUtc, botSession);

        int grossGems = 0;
        if (background.RefillArmed)
        {
            if (background.GemsBefore is not { } gemsBefore || gems is not { } actualGems)
                return MarkUnknown(state, index, row);
            long gemDelta = gemsBefore - actualGems;
            // For an armed run the gem delta must be exactly 0 or exactly one refill. Any other
            // amount cannot be attributed to this run.
            if (gemDelta == 0)
                grossGems = 0;
            else if (gemDelta == 150)
                grossGems = 150;
            else if (newProcess)
                return MarkRetired(state, index, row);
            else return MarkUnknown(state, index, row);
        }
        else if (!matchingReportPresent)
        {
            if (background.GemsBefore is not { } gemsBefore || gems is not { } actualGems)
                return MarkUnknown(state, index, row);
            long gemDelta = gemsBefore - actualGems;
            if (gemDelta == 0)
                grossGems = 0;
            else if (newProcess)
                return MarkRetired(state, index, row);
            else return MarkUnknown(state, index, row);
        }

        bool purchased = grossGems >= 150;
        long maxPossible = before + (purchased ? 6 : 0);
        if (purchased && row.Window >= RefillWindow)
        {
            return newProcess ? MarkRetired(state, index, row) : MarkUnknown(state, index, row);
        }
        // Stock above the ceiling means keys regenerated, so spend can no longer be measured.
        if (keys!.Value > maxPossible)
        {
            // Keys regenerated while no process could say why.
            return newProcess ? MarkRetired(state, index, row) : MarkUnknown(state, index, row);
        }
        // Example: 5 keys before, no refill, 2 now, so 3 keys were spent.
        int observedSpend = checked((int)(maxPossible - keys.Value));
        // Zero spend completes only when a matching report and start evidence confirm the run
        // actually happened.
        if (observedSpend == 0 && !purchased)
        {
            if (matchingReportPresent && row.Start is not null)
                return MarkComplete(state, index, row, completedRunId, keys, 0, 0, false, energyAfter);
            if (newProcess) return MarkRetired(state, index, row);
            // A row that is already unknown is returned as it is, without another write.
            return row.Status == "unknown" ? row : MarkUnknown(state, index, row);
        }
        // A spend above the reservation's expected keys, plus 6 if a refill was bought, cannot
        // come from this run alone.
        if (observedSpend < 0 || observedSpend > row.ExpectedKeys + (purchased ? 6 : 0))
        {
            return newProcess ? MarkRetired(state, index, row) : MarkUnknown(state, index, row);
        }
        return MarkComplete(state, index, row, completedRunId ?? row.RunId, keys, observedSpend, grossGems, purchased, energyAfter);
    }

    private static bool IsNewProcessGeneration(BackgroundRun? background,
        DateTime? processStartedUtc, string? botSession) =>
        background?.ProcessStartedUtc is { } before && processStartedUtc is { } after && before != after;

    private Entry MarkUnknown(State state, int index, Entry row)
    {
        // Returning early avoids rewriting the file when the status is already unknown.
        if (row.Status == "unknown") return row;
        var entries = state.Entries.ToArray();
        entries[index] = row with { Status = "unknown" };
        Write(state with { Entries = entries });
        return entries[index];
    }

    private Entry MarkRetired(State state, int index, Entry row)
    {
        var entries = state.Entries.ToArray();
        entries[index] = row with { Status = "retired" };
        Write(state with { Entries = entries });
        return entries[index];
    }

    private Entry MarkComplete(State state, int index, Entry row, string? runId,
        long? keysAfter, int observedSpend, int refillGems, bool purchased, long? energyAfter)
    {
        var entries = state.Entries.ToArray();
        entries[index] = row with
        {
            Status = "complete", RunId = runId ?? row.RunId,
            ObservedSpend = observedSpend, RefillGems = refillGems, EnergyAfter = energyAfter,
        };
        State next = state with
        {
            Entries = entries,
            LastKeys = keysAfter is >= 0 and <= 12 ? keysAfter : state.LastKeys,
            Window = purchased ? RefillWindow : state.Window,
        };
        Write(next);
        return entries[index];
    }

    private void Write(State state)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(state, ActivityJson.StrictCamelCase);
        string temporary = file + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            // The temporary file is flushed to disk before it replaces the ledger, so a crash
            // leaves either the old file or the complete new one.
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporary, file, overwrite: true);
    }

    public sealed record State(long? LastKeys, int Day, int Window, Entry[] Entries)
    {
        /// <summary>
        /// No run follows a reservation whose key spend is unresolved: a refused or faulted run says nothing about keys already paid.
        /// </summary>
        public void RequireNoUnresolvedReservation()
        {
            // "pending" and "unknown" are the only unresolved statuses. "complete", "refused",
            // "released" and "retired" all allow the next run.
            if (Entries.Any(e => e.Status is "pending" or "unknown"))
                throw new IOException("IRON_TWINS_UNRESOLVED_RESERVATION: the key ledger holds an unresolved reservation; its key spend was never reconciled and no further run is started until a fresh read resolves it.");
        }
    }

    public sealed record Entry(int StageId, int ExpectedKeys, long? KeysBefore, int Day, int Window,
        string Status, string? RunId, int? ObservedSpend, int RefillGems, BackgroundRun? Background = null,
        StartEvidence? Start = null, long? EnergyAfter = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ResourceSpendQuest.Progress? AdvancedQuestBefore = null);

    public sealed record StartEvidence(string? PriorRunId, long EnergyBefore, long? GemsBefore,
        bool RefillArmed, DateTime? ProcessStartedUtc, string? BotSession);

    public sealed record BackgroundRun(int StageId, long? GemsBefore, bool RefillArmed,
        DateTime? ProcessStartedUtc = null, string? BotSession = null);
}
