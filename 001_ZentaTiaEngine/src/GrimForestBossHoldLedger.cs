/*
 * Keeps a per-account JSON ledger for Grim Forest fights, with one file per account under the
 * given root. The ledger holds day-scoped boss defeat streaks, treasure goblin damage milestones,
 * holds on actions whose outcome was uncertain, one pending fight, recently settled battle ids,
 * the last seen rotation revision and a difficulty fallback. Every public operation re-reads and
 * fully validates the file through Read, changes an immutable State copy with `with`, and saves it
 * through Write. There is no caching, so each call sees whatever the previous call wrote. A new
 * rotation revision wipes all retained state.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZentaTia.Engine;

public sealed class GrimForestBossHoldLedger
{
    /// <summary>
    /// Upper bound for slot ids; every slot check accepts only 1 through this value.
    /// </summary>
    public const int MaxSlotId = 403;
    /// <summary>
    /// Row cap applied by KeepLatest on write and enforced by Read. It also limits how long an
    /// uncertain-hold reason can be.
    /// </summary>
    private const int MaxRows = 256;
    private const int MaxDayNumber = 3700000;
    public sealed record BossRecord(int DifficultyId, string BossKey, int Day, int ConsecutiveDefeats, bool Held);
    public sealed record UncertainHold(int DifficultyId, int SlotId, string Action, int Day, string Reason);
    public sealed record MilestoneRecord(int DifficultyId, int SlotId, int Day, long MaxDamage);
    public sealed record PendingFightRecord(int DifficultyId, int SlotId, int? StageId, long RotationRevision, long? EnergyBefore, int Day, string BossKey, GrimForestEncounterFamily Family, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ResourceSpendQuest.Progress? AdvancedEnergyQuestBefore = null);
    public sealed record DifficultyFallback(string BotSession, long ProcessStartTicks, int Day, GrimForestPolicy Policy);
    public sealed record State(BossRecord[] Bosses, UncertainHold[] UncertainHolds, MilestoneRecord[] Milestones, PendingFightRecord? PendingFight = null, string[]? SettledBattleIds = null, long? RotationRevision = null, DifficultyFallback? Fallback = null);
    /// <summary>
    /// Ledger file path, built as "&lt;root&gt;/&lt;accountId&gt;.grim-forest-holds.json". Write
    /// stages its data in a sibling ".tmp" file.
    /// </summary>
    private readonly string file;
    public GrimForestBossHoldLedger(string root, long accountId)
    {
        // Ids below 1 are rejected, so every file name carries a positive account number.
        if (accountId < 1) throw new ArgumentOutOfRangeException(nameof(accountId));
        file = Path.Combine(root, accountId + ".grim-forest-holds.json");
    }

    public static bool IsBossFamily(GrimForestEncounterFamily family) => family is GrimForestEncounterFamily.AreaBoss or GrimForestEncounterFamily.GrimCrownDefender or GrimForestEncounterFamily.FinalBoss;
    public State Read()
    {
        State state;
        // A missing file is an empty ledger with no pending fight, revision or fallback. The file
        // is first created by the first Write.
        if (!File.Exists(file)) return new([], [], []);
        // Both a null result and malformed JSON surface as IOException, so callers deal with one
        // failure type for a corrupt ledger.
        try { state = JsonSerializer.Deserialize<State>(File.ReadAllText(file), ActivityJson.StrictCamelCase) ?? throw new IOException("Invalid Grim Forest hold ledger."); }
        catch (JsonException) { throw new IOException("Invalid Grim Forest hold ledger."); }
        if (state.Bosses.Length > MaxRows || state.UncertainHolds.Length > MaxRows || state.Milestones.Length > MaxRows)
            throw new IOException("Grim Forest hold ledger exceeds maximum retained rows.");
        // A fallback is only valid once a rotation revision is recorded. It also needs a session
        // of 1 to 64 characters, positive process start ticks, a day in range, and a preferred
        // difficulty of 1 or 2.
        if (state.RotationRevision is < 0 || state.Fallback is { } fallback && (state.RotationRevision is null || fallback.BotSession is not { Length: > 0 and <= 64 } ||
            fallback.ProcessStartTicks <= 0 || fallback.Day is < 0 or > MaxDayNumber || fallback.Policy is not { PreferredDifficulty: 1 or 2 }))
            throw new IOException("Grim Forest hold ledger has invalid rotation or fallback state.");
        // Held must agree with the streak: Held is true exactly when ConsecutiveDefeats is 2. The
        // Distinct check rejects two rows with the same difficulty, boss and day.
        if (state.Bosses.Any(b => b.DifficultyId is not 1 and not 2 || string.IsNullOrWhiteSpace(b.BossKey) || b.BossKey.Length > 64 || b.Day is < 0 or > MaxDayNumber || b.ConsecutiveDefeats is < 0 or > 2 || b.Held != (b.ConsecutiveDefeats >= 2)) ||
            state.Bosses.Select(b => (b.DifficultyId, b.BossKey, b.Day)).Distinct().Count() != state.Bosses.Length)
            throw new IOException("Grim Forest hold ledger has invalid boss records.");
        // Uncertain holds are unique per difficulty, slot and action, and their day is not part of
        // that key.
        if (state.UncertainHolds.Any(h => h.DifficultyId is not 1 and not 2 || h.SlotId is < 1 or > MaxSlotId || string.IsNullOrWhiteSpace(h.Action) || h.Action.Length > 32 || h.Day is < 0 or > MaxDayNumber || string.IsNullOrWhiteSpace(h.Reason) || h.Reason.Length > 256) ||
            state.UncertainHolds.Select(h => (h.DifficultyId, h.SlotId, h.Action)).Distinct().Count() != state.UncertainHolds.Length)
            throw new IOException("Grim Forest hold ledger has invalid uncertain holds.");
        if (state.Milestones.Any(m => m.DifficultyId is not 1 and not 2 || m.SlotId is < 1 or > MaxSlotId || m.Day is < 0 or > MaxDayNumber || m.MaxDamage < 0) ||
            state.Milestones.Select(m => (m.DifficultyId, m.SlotId, m.Day)).Distinct().Count() != state.Milestones.Length)
            throw new IOException("Grim Forest hold ledger has invalid milestone records.");
        var pending = state.PendingFight;
        // These checks repeat the ones in SetPendingFight, so a hand-edited pending record fails
        // here rather than later.
        if (pending is not null && (pending.DifficultyId is not 1 and not 2 || pending.SlotId is < 1 or > MaxSlotId || pending.RotationRevision < 0 ||
            pending.Day is < 0 or > MaxDayNumber || string.IsNullOrWhiteSpace(pending.BossKey) || pending.BossKey.Length > 64 ||
            pending.EnergyBefore is < 0 or > 1000000))
            throw new IOException("Grim Forest hold ledger has an invalid pending fight record.");
        // Settled ids must parse as non-empty GUIDs, and at most 64 are kept, which matches the
        // cap in MarkBattleSettled.
        if (state.SettledBattleIds is { } settled && (settled.Length > 64 || settled.Any(id => string.IsNullOrWhiteSpace(id) || !Guid.TryParse(id, out var guid) || guid == Guid.Empty)))
            throw new IOException("Grim Forest hold ledger has invalid settled battle ids.");
        return state;
    }
    /// <summary>
    /// Resets the ledger when the rotation changes. The known revision is the stored one, or else
    /// the pending fight's. If a known revision differs, everything is dropped except the new
    /// revision: stored 5 and observing 6 gives a fresh state at 6. If no revision is known yet, or
    /// only the pending fight's matches, the current state is kept and stamped with the revision.
    /// </summary>
    public void ObserveRotation(long revision)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(revision);
        var state = Read();
        // An unchanged revision skips the file write entirely.
        if (state.RotationRevision == revision) return;
        var pending = state.RotationRevision ?? state.PendingFight?.RotationRevision;
        State next = pending.HasValue && pending.Value != revision
            ? new([], [], [], null, null, revision, null)
            : state with { RotationRevision = revision };
        Write(next);
    }
    /// <summary>
    /// Writes only when the new fallback differs by record value equality.
    /// </summary>
    public void SetDifficultyFallback(DifficultyFallback fallback) { var state = Read(); if (state.Fallback != fallback) Write(state with { Fallback = fallback }); }

    /// <summary>
    /// True only if today's row for this boss is held. Rows from earlier days never match, so a
    /// hold lapses when the day number changes.
    /// </summary>
    public bool IsBossHeld(int difficultyId, string bossKey, DateTimeOffset now)
    {
        if (difficultyId is not 1 and not 2) throw new ArgumentOutOfRangeException(nameof(difficultyId));
        if (string.IsNullOrWhiteSpace(bossKey)) throw new ArgumentException("BossKey is required.", nameof(bossKey));
        var today = GrimForestEnergyLedger.DayNumber(now);
        var state = Read();
        return state.Bosses.Any(b => b.DifficultyId == difficultyId && b.BossKey == bossKey && b.Day == today && b.Held);
    }

    /// <summary>
    /// Returns 0 when there is no row for today, and at most 2, because RecordOutcome caps the
    /// streak there.
    /// </summary>
    public int GetConsecutiveDefeats(int difficultyId, string bossKey, DateTimeOffset now)
    {
        if (difficultyId is not 1 and not 2) throw new ArgumentOutOfRangeException(nameof(difficultyId));
        if (string.IsNullOrWhiteSpace(bossKey)) throw new ArgumentException("BossKey is required.", nameof(bossKey));
        var today = GrimForestEnergyLedger.DayNumber(now);
        var state = Read();
        var record = state.Bosses.FirstOrDefault(b => b.DifficultyId == difficultyId && b.BossKey == bossKey && b.Day == today);
        return record?.ConsecutiveDefeats ?? 0;
    }
    /// <summary>
    /// Unlike boss holds, this lookup ignores the day. An uncertain hold lasts until a later
    /// outcome, ClearUncertainHold, or a rotation reset removes it.
    /// </summary>
    public bool IsActionUncertainHeld(int difficultyId, int slotId, string action)
    {
        if (difficultyId is not 1 and not 2) throw new ArgumentOutOfRangeException(nameof(difficultyId));
        if (slotId is < 1 or > MaxSlotId) throw new ArgumentOutOfRangeException(nameof(slotId));
        if (string.IsNullOrWhiteSpace(action)) throw new ArgumentException("Action is required.", nameof(action));
        var state = Read();
        return state.UncertainHolds.Any(h => h.DifficultyId == difficultyId && h.SlotId == slotId && h.Action == action);
    }

    /// <summary>
    /// Returns null when no goblin damage was recorded today for this slot, as distinct from a
    /// recorded 0.
    /// </summary>
    public long? GetGoblinDamageMilestone(int difficultyId, int slotId, DateTimeOffset now)
    {
        if (difficultyId is not 1 and not 2) throw new ArgumentOutOfRangeException(nameof(difficultyId));
        if (slotId is < 1 or > MaxSlotId) throw new ArgumentOutOfRangeException(nameof(slotId));
        var today = GrimForestEnergyLedger.DayNumber(now);
        var state = Read();
        var record = state.Milestones.FirstOrDefault(m => m.DifficultyId == difficultyId && m.SlotId == slotId && m.Day == today);
        return record?.MaxDamage;
    }

    /// <summary>
    /// Applies one battle result to the ledger, writes it, and returns the saved state.
    /// </summary>
    public State RecordOutcome(GrimForestTarget target, GrimForestEncounterFamily family, GrimForestBattleOutcome outcome, string action, DateTimeOffset now, long? damageDealt = null, string? cause = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (target.DifficultyId is not 1 and not 2) throw new ArgumentOutOfRangeException(nameof(target));
        if (target.SlotId is < 1 or > MaxSlotId) throw new ArgumentOutOfRangeException(nameof(target));
        if (string.IsNullOrWhiteSpace(target.BossKey) || target.BossKey.Length > 64) throw new ArgumentException("Invalid BossKey.", nameof(target));
        if (string.IsNullOrWhiteSpace(action) || action.Length > 32) throw new ArgumentException("Invalid action.", nameof(action));
        if (damageDealt is < 0) throw new ArgumentOutOfRangeException(nameof(damageDealt));

        var today = GrimForestEnergyLedger.DayNumber(now);
        var state = Read();
        var bosses = state.Bosses.ToList();
        var holds = state.UncertainHolds.ToList();
        var milestones = state.Milestones.ToList();
        // An uncertain outcome only sets or refreshes the hold. Boss streaks and milestones stay
        // untouched until the result is known.
        if (outcome == GrimForestBattleOutcome.Uncertain)
        {
            // A blank cause gets a default reason. A longer cause is cut to MaxRows characters,
            // which keeps it within the reason length that Read accepts.
            var reason = string.IsNullOrWhiteSpace(cause)
                ? "GRIM_FOREST_OUTCOME_UNCERTAIN"
                : cause!.Length > MaxRows ? cause[..MaxRows] : cause!;
            var index = holds.FindIndex(h => h.DifficultyId == target.DifficultyId && h.SlotId == target.SlotId && h.Action == action);
            var hold = new UncertainHold(target.DifficultyId, target.SlotId, action, today, reason);
            // Replacing in place updates the day and reason without creating a duplicate key,
            // which Read would reject.
            if (index >= 0) holds[index] = hold;
            else holds.Add(hold);
            var next = state with { Bosses = KeepLatest(bosses), UncertainHolds = KeepLatest(holds), Milestones = KeepLatest(milestones) };
            Write(next);
            return next;
        }

        // Any resolved outcome clears the hold for this difficulty, slot and action before the
        // family-specific handling.
        holds.RemoveAll(h => h.DifficultyId == target.DifficultyId && h.SlotId == target.SlotId && h.Action == action);
        if (family == GrimForestEncounterFamily.TreasureGoblin)
        {
            // The milestone keeps the day's highest damage. After 500 and then 300 it stays 500.
            // Without a damage value, only the hold removal is saved.
            if (damageDealt is { } damage)
            {
                var index = milestones.FindIndex(m => m.DifficultyId == target.DifficultyId && m.SlotId == target.SlotId && m.Day == today);
                if (index >= 0)
                {
                    var current = milestones[index];
                    milestones[index] = current with { MaxDamage = Math.Max(current.MaxDamage, damage) };
                }
                else milestones.Add(new MilestoneRecord(target.DifficultyId, target.SlotId, today, damage));
            }
            var nextGoblin = state with { Bosses = KeepLatest(bosses), UncertainHolds = KeepLatest(holds), Milestones = KeepLatest(milestones) };
            Write(nextGoblin);
            return nextGoblin;
        }
        // Other families fall through with only the hold removal saved.
        if (IsBossFamily(family))
        {
            var index = bosses.FindIndex(b => b.DifficultyId == target.DifficultyId && b.BossKey == target.BossKey && b.Day == today);
            if (outcome == GrimForestBattleOutcome.ConfirmedVictory)
            {
                // A victory resets today's streak and unholds the boss. It keeps the row, and if
                // no row exists for today, none is created.
                if (index >= 0) bosses[index] = bosses[index] with { ConsecutiveDefeats = 0, Held = false };
            }
            else if (outcome == GrimForestBattleOutcome.ConfirmedDefeat)
            {
                var current = index >= 0 ? bosses[index].ConsecutiveDefeats : 0;
                // Defeats count up and stop at 2: 0 becomes 1 (not held), 1 becomes 2 (held), and
                // 2 stays 2.
                var next = Math.Min(2, current + 1);
                var record = new BossRecord(target.DifficultyId, target.BossKey, today, next, next >= 2);
                if (index >= 0) bosses[index] = record;
                else bosses.Add(record);
            }
        }
        var newState = state with { Bosses = KeepLatest(bosses), UncertainHolds = KeepLatest(holds), Milestones = KeepLatest(milestones) };
        Write(newState);
        return newState;
    }
    /// <summary>
    /// Returns false without writing when no hold matched. Returns true after removing the matching
    /// hold.
    /// </summary>
    public bool ClearUncertainHold(int difficultyId, int slotId, string action)
    {
        if (difficultyId is not 1 and not 2) throw new ArgumentOutOfRangeException(nameof(difficultyId));
        if (slotId is < 1 or > MaxSlotId) throw new ArgumentOutOfRangeException(nameof(slotId));
        if (string.IsNullOrWhiteSpace(action)) throw new ArgumentException("Action is required.", nameof(action));
        var state = Read();
        var remaining = state.UncertainHolds.Where(h => h.DifficultyId != difficultyId || h.SlotId != slotId || h.Action != action).ToArray();
        if (remaining.Length == state.UncertainHolds.Length) return false;
        Write(state with { UncertainHolds = remaining });
        return true;
    }
    public PendingFightRecord? GetPendingFight() => Read().PendingFight;

    public void SetPendingFight(PendingFightRecord fight)
    {
        ArgumentNullException.ThrowIfNull(fight);
        if (fight.DifficultyId is not 1 and not 2) throw new ArgumentOutOfRangeException(nameof(fight));
        if (fight.SlotId is < 1 or > MaxSlotId) throw new ArgumentOutOfRangeException(nameof(fight));
        if (fight.RotationRevision < 0) throw new ArgumentOutOfRangeException(nameof(fight));
        if (fight.Day is < 0 or > MaxDayNumber) throw new ArgumentOutOfRangeException(nameof(fight));
        if (string.IsNullOrWhiteSpace(fight.BossKey) || fight.BossKey.Length > 64) throw new ArgumentException("Invalid BossKey.", nameof(fight));
        if (fight.EnergyBefore is < 0 or > 1000000) throw new ArgumentOutOfRangeException(nameof(fight));
        // Replaces any earlier pending fight, because only one is kept.
        Write(Read() with { PendingFight = fight });
    }

    public void ClearPendingFight()
    {
        var state = Read();
        // Skips the write when nothing is pending.
        if (state.PendingFight is null) return;
        Write(state with { PendingFight = null });
    }

    /// <summary>
    /// Input that is not a non-empty GUID counts as not settled rather than throwing. Matching uses
    /// the hyphenated "D" form and ignores case.
    /// </summary>
    public bool IsBattleSettled(string battleSetupId)
    {
        if (!Guid.TryParse(battleSetupId, out var guid) || guid == Guid.Empty) return false;
        var canonical = guid.ToString("D");
        return Read().SettledBattleIds?.Any(id => string.Equals(id, canonical, StringComparison.OrdinalIgnoreCase)) == true;
    }

    public void MarkBattleSettled(string battleSetupId)
    {
        // Stores the canonical "D" form so equivalent spellings of one GUID produce a single
        // entry.
        if (!Guid.TryParse(battleSetupId, out var guid) || guid == Guid.Empty) throw new ArgumentException("BattleSetupId must be a non-empty GUID.", nameof(battleSetupId));
        var canonical = guid.ToString("D");
        var state = Read();
        var ids = (state.SettledBattleIds ?? []).ToList();
        if (!ids.Any(id => string.Equals(id, canonical, StringComparison.OrdinalIgnoreCase))) ids.Add(canonical);
        while (ids.Count > 64) ids.RemoveAt(0);
        Write(state with { SettledBattleIds = ids.ToArray() });
    }

    private void Write(State state)
    {
        // Creates the ledger directory on first use.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state, ActivityJson.StrictCamelCase);
        // Writing and flushing to a temp file first, then moving it over the ledger, means Read
        // sees either the old or the new whole file. Flush(true) also flushes the data to disk
        // before the move.
        using (var stream = new FileStream(file + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(true); }
        File.Move(file + ".tmp", file, true);
    }

    /// <summary>
    /// Keeps the last MaxRows entries; new rows are appended, so the oldest go first. With 258
    /// rows, the first 2 are skipped.
    /// </summary>
    internal static T[] KeepLatest<T>(List<T> list) => list.Count <= MaxRows ? list.ToArray() : list.Skip(list.Count - MaxRows).ToArray();
}
