/*
 * Keeps per-account Doom Tower key ledgers as JSON files, and each call reads the whole file,
 * derives a new state and rewrites it through a temporary file. ObserveGold and ObserveSilver turn
 * a stock reading or a key grant period into a day counter. Put records reservations keyed by
 * stage and day, and Used totals what one day has consumed. Nothing is cached between calls, so
 * each write builds on a fresh Read. SilverLedger also checks its archive for valid days, readings
 * and reservations on every Read.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZentaTia.Engine;

public static partial class DoomTowerBlock
{
    public sealed partial class Ledger : ILedgerWriter
    {
        /// <summary>
        /// Returns the current day number. With a grant period, a change from the stored period
        /// advances the day by one, and the first period ever seen is stored without advancing it.
        /// Without a period, a rise in gold counts as a new day: stored 500 and observed 800 gives
        /// Day + 1, while 300 only lowers the stored gold.
        /// </summary>
        public int ObserveGold(long? gold, string? keyGrantPeriodUtc = null)
        {
            var state = Read();
            if (keyGrantPeriodUtc is { } grantPeriod)
            {
                if (!ValidKeyGrantPeriod(grantPeriod))
                    throw new IOException("Doom Tower block ledger received an invalid grant period.");
                // True only when a stored period exists and a different one arrives.
                var exact = state.KeyGrantPeriodUtc is not null
                    && state.KeyGrantPeriodUtc != grantPeriod;
                var firstPeriod = state.KeyGrantPeriodUtc is null;
                // Same period as the stored one: the day stays, and a write happens only if the
                // gold reading changed.
                if (!exact && !firstPeriod)
                {
                    if (gold is { } exactGold && state.LastGold != exactGold)
                        Put(state with { LastGold = exactGold });
                    return state.Day;
                }
                // A null gold keeps the previous reading while the period is recorded.
                var replacement = state with
                {
                    LastGold = gold ?? state.LastGold,
                    Day = exact ? state.Day + 1 : state.Day,
                    KeyGrantPeriodUtc = grantPeriod,
                };
                Put(replacement);
                return replacement.Day;
            }
            // With neither a period nor a reading there is nothing to observe.
            if (gold is not { } value) return state.Day;
            if (state.LastGold is null)
            {
                Put(state with { LastGold = value });
                return state.Day;
            }
            if (value == state.LastGold) return state.Day;
            // A drop lowers the baseline so the next rise is measured from it, without counting a
            // new day.
            if (value < state.LastGold)
            {
                Put(state with { LastGold = value });
                return state.Day;
            }
            Put(state with { LastGold = value, Day = state.Day + 1 });
            return state.Day + 1;
        }

        /// <summary>
        /// Counts keys charged to a day. Unresolved and lost reservations count their ExpectedKeys
        /// against their own DayId. Complete ones count ObservedSpend against either the day they
        /// were reserved for or the day they finished on.
        /// </summary>
        public int Used(int day) => Read().Entries.Sum(e => e.Status switch
        {
            "pending" or "unknown" when e.DayId == DayName(day) => e.ExpectedKeys,
            "lost" when e.DayId == DayName(day) => e.ExpectedKeys,
            "complete" when e.DayId == DayName(day) || e.CompletedDayId == DayName(day) =>
                e.ObservedSpend!.Value,
            _ => 0,
        });

        /// <summary>
        /// Upsert keyed by StageId and DayId: any older entry with that pair is dropped and the new
        /// one is appended at the end.
        /// </summary>
        public void Put(Entry entry)
        {
            var state = Read();
            Put(state with
            {
                Entries = state.Entries
                    .Where(e => e.StageId != entry.StageId || e.DayId != entry.DayId)
                    .Append(entry).ToArray(),
            });
        }

        /// <summary>
        /// Writes the full state to a temporary file and then moves it over the ledger, so the
        /// ledger is replaced by rename and not written in place.
        /// </summary>
        private void Put(State state)
        {
            var archive = new Archive(
                state.LastGold,
                state.Day,
                state.Entries,
                state.LossLatchedDay,
                state.LossLatchedSession,
                state.KeyGrantPeriodUtc);
            var contents = JsonSerializer.SerializeToUtf8Bytes(archive, ActivityJson.StrictCamelCase);
            // The temporary file sits beside the ledger, and FileShare.None keeps other handles
            // off it while it is written.
            var temporary = file + ".tmp";
            using (var output = new FileStream(
                       temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                output.Write(contents);
                // Flush(true) pushes the bytes through the operating system buffers to disk before
                // the rename.
                output.Flush(true);
            }
            File.Move(temporary, file, true);
        }

        /// <summary>
        /// On-disk shape of the gold ledger, and KeyGrantPeriodUtc is left out of the JSON when
        /// null.
        /// </summary>
        private sealed record Archive(
            long? LastGold, int Day, Entry[] Entries,
            string? LossLatchedDay, string? LossLatchedSession,
            [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            string? KeyGrantPeriodUtc = null);
    }

    public sealed partial class SilverLedger : ILedgerWriter
    {
        private readonly string file;

        /// <summary>
        /// accountId must be 1 or more, the root directory is created if missing, and each account
        /// gets its own file.
        /// </summary>
        public SilverLedger(string root, long accountId)
        {
            if (accountId < 1) throw new ArgumentOutOfRangeException(nameof(accountId));
            Directory.CreateDirectory(root);
            file = Path.Combine(root, accountId + ".doom-tower-silver.json");
        }

        /// <summary>
        /// Day ids are built only here. Read requires every entry's DayId to equal
        /// DayName(GrantDayIndex), so index 3 must carry "tower-day-3".
        /// </summary>
        public static string DayName(int day) => $"tower-day-{day}";

        public State Read()
        {
            // With no file yet, the state is day 1 with no silver reading and no entries.
            if (!File.Exists(file)) return new(null, 1, []);
            var archive = JsonSerializer.Deserialize<Archive>(
                              File.ReadAllText(file), ActivityJson.StrictCamelCase)
                          ?? throw new IOException("Invalid Doom Tower silver ledger.");
            // Rejects a day outside 1..366000, a negative silver reading or an invalid period by
            // throwing IOException.
            if (archive.Day is < 1 or > 366_000 || archive.LastSilver is < 0
                || !ValidKeyGrantPeriod(archive.KeyGrantPeriodUtc))
                throw new IOException("Doom Tower silver ledger has an invalid day or stock observation.");
            var entries = archive.Entries;
            if (entries.Any(static e => e.DayId != DayName(e.GrantDayIndex)))
                throw new IOException("Doom Tower silver ledger has invalid reservations.");
            // At most one pending or unknown entry may exist per day id, the same rule Put
            // enforces when writing.
            var unresolved = entries.Where(static e => e.Status is "pending" or "unknown")
                .GroupBy(static e => e.DayId);
            if (unresolved.Any(static group => group.Count() > 1))
                throw new IOException("Doom Tower silver ledger has multiple unresolved reservations for one grant day.");
            return new(archive.LastSilver, archive.Day, entries, archive.KeyGrantPeriodUtc);
        }

        /// <summary>
        /// Applies the same day rules as ObserveGold to the silver stock: a changed grant period or
        /// a rise in silver advances the day.
        /// </summary>
        public int ObserveSilver(long? silver, string? keyGrantPeriodUtc = null)
        {
            var state = Read();
            if (keyGrantPeriodUtc is { } grantPeriod)
            {
                if (!ValidKeyGrantPeriod(grantPeriod))
                    throw new IOException("Doom Tower silver ledger received an invalid grant period.");
                var exact = state.KeyGrantPeriodUtc is not null
                    && state.KeyGrantPeriodUtc != grantPeriod;
                var firstPeriod = state.KeyGrantPeriodUtc is null;
                if (!exact && !firstPeriod)
                {
                    if (silver is { } exactSilver && state.LastSilver != exactSilver)
                        Put(state with { LastSilver = exactSilver });
                    return state.Day;
                }
                var replacement = state with
                {
                    LastSilver = silver ?? state.LastSilver,
                    Day = exact ? state.Day + 1 : state.Day,
                    KeyGrantPeriodUtc = grantPeriod,
                };
                Put(replacement);
                return replacement.Day;
            }
            if (silver is not { } value) return state.Day;
            // The first reading is stored and the day is unchanged.
            if (state.LastSilver is null) Put(state with { LastSilver = value });
            else if (value == state.LastSilver) return state.Day;
            else if (value < state.LastSilver) Put(state with { LastSilver = value });
            else
            {
                Put(state with { LastSilver = value, Day = state.Day + 1 });
                return state.Day + 1;
            }
            return state.Day;
        }

        /// <summary>
        /// Only complete entries count here, so pending, unknown and lost reservations add nothing,
        /// unlike the gold ledger's Used.
        /// </summary>
        public int Used(int day) => Read().Entries.Sum(e => e.Status == "complete"
            && (e.DayId == DayName(day) || e.CompletedDayId == DayName(day))
                ? e.ObservedSpend!.Value
                : 0);

        public void Put(Entry entry)
        {
            var state = Read();
            var index = Array.FindIndex(state.Entries,
                e => e.StageId == entry.StageId && e.DayId == entry.DayId);
            // A second reservation for the same stage and day, or for a day that already has an
            // unresolved reservation, is refused, and a settlement must keep the reserved difficulty.
            if (entry.Status == "pending" && (index >= 0
                    || state.Entries.Any(e => e.DayId == entry.DayId
                        && (e.Status is "pending" or "unknown"))))
                throw new IOException("Doom Tower silver ledger already has an unresolved reservation.");
            if (index >= 0
                && (state.Entries[index].StageId != entry.StageId
                    || state.Entries[index].Difficulty != entry.Difficulty))
                throw new IOException("Doom Tower silver settlement does not match its reservation.");
            // When no entry matched, index is -1 and the filter removes nothing, so the entry is
            // simply appended.
            Put(state with
            {
                Entries = state.Entries.Where((_, i) => i != index).Append(entry).ToArray(),
            });
        }

        /// <summary>
        /// Swaps one entry found by Equals against previous. If the stored entry no longer equals
        /// it, the method throws instead of overwriting. The loaded array is changed in place and
        /// then written whole.
        /// </summary>
        internal void Replace(Entry previous, Entry updated)
        {
            var state = Read();
            var index = Array.IndexOf(state.Entries, previous);
            if (index < 0)
                throw new IOException("The Doom Tower silver reservation changed before recovery.");
            state.Entries[index] = updated;
            Put(state);
        }

        /// <summary>
        /// Uses the same temporary-file, flush and rename sequence as the gold ledger.
        /// </summary>
        private void Put(State state)
        {
            var archive = new Archive(
                state.LastSilver, state.Day, state.Entries, state.KeyGrantPeriodUtc);
            var contents = JsonSerializer.SerializeToUtf8Bytes(
                archive, ActivityJson.StrictCamelCase);
            var temporary = file + ".tmp";
            using (var output = new FileStream(
                       temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                output.Write(contents);
                output.Flush(true);
            }
            File.Move(temporary, file, true);
        }

        public sealed partial record State(
            long? LastSilver, int Day, Entry[] Entries,
            [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            string? KeyGrantPeriodUtc = null);
        /// <summary>
        /// On-disk shape of the silver ledger, and a null KeyGrantPeriodUtc is omitted when
        /// written.
        /// </summary>
        private sealed record Archive(
            long? LastSilver, int Day, Entry[] Entries,
            [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            string? KeyGrantPeriodUtc = null);
    }
}
