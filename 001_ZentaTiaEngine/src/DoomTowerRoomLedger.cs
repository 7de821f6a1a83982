/*
 * Keeps one JSON journal per account that records room-stage defeats, one room start per UTC day
 * and each attempt's outcome, and answers lockout and daily-limit queries from it. Every query and
 * record call re-reads and validates the whole file through Read, and the only state the class
 * holds is the file path. RecordDefeat and RecordClear refuse a second start on the same UTC day,
 * append a day row and an attempt row, then rewrite the file through Put. A stage that reaches two
 * defeats is latched at that moment and accepts no further defeat for 48 hours.
 */
using System.Globalization;
using System.Text.Json;

namespace ZentaTia.Engine;

/// <summary>
/// Per (character, room stage) two-defeat latch journalled locally
/// (account-bound).
/// </summary>
public sealed class DoomTowerRoomLedger
{
    /// <summary>
    /// The window runs from LatchedUtc, and callers compare now minus latched with a strict
    /// less-than, so the exact 48-hour instant is no longer locked.
    /// </summary>
    public static readonly TimeSpan Lockout = TimeSpan.FromHours(48);
    private readonly string _file;

    public DoomTowerRoomLedger(string root, long accountId)
    {
        // Ids below 1 are rejected. An accepted id such as 42 gives the file
        // 42.doom-tower-rooms.json under root.
        if (accountId < 1)
            throw new ArgumentOutOfRangeException(nameof(accountId));
        Directory.CreateDirectory(root);
        _file = Path.Combine(root, accountId + ".doom-tower-rooms.json");
    }

    public State Read()
    {
        if (!File.Exists(_file))
            return new State(Array.Empty<RoomRow>(), Array.Empty<DayRow>(), Array.Empty<AttemptRow>());
        // A document that deserializes to null, such as the literal null, is reported as an
        // IOException.
        var a = JsonSerializer.Deserialize<Archive>(File.ReadAllText(_file), ActivityJson.StrictCamelCase)
                ?? throw new IOException("Invalid Doom Tower room ledger.");
        // The == binds tighter than !=, so a latch time must be present exactly when Defeats is 2.
        // Each stage id may appear only once.
        if (
            a.Rooms.Any(row => row.StageId <= 0 || row.Defeats is not (1 or 2)
                               || row.Defeats == 2 != row.LatchedUtc.HasValue
                               || row.LatchedUtc is { Kind: not DateTimeKind.Utc })
            || a.Rooms.Select(row => row.StageId).Distinct().Count() != a.Rooms.Count
        )
            throw new IOException("Doom Tower room ledger has invalid room rows.");
        // Unique day strings are what hold the journal to one start per calendar day.
        if (a.Days.Any(row => row.StageId <= 0
                              || row.Difficulty is not (1 or 2)
                              || !DateTime.TryParseExact(
                                  row.UtcDay,
                                  "yyyy-MM-dd",
                                  CultureInfo.InvariantCulture,
                                  DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                                  out _
                              ))
            || a.Days.Select(row => row.UtcDay).Distinct().Count() != a.Days.Count)
            throw new IOException("Doom Tower room ledger has invalid day rows.");
        // Journals written without attempts deserialize with a null list, which is read here as
        // empty.
        var attempts = a.Attempts ?? Array.Empty<AttemptRow>();
        if (
            attempts.Any(row => row.StageId <= 0
                                || row.Difficulty is not (1 or 2)
                                || row.Outcome is not ("win" or "loss")
                                || row.AtUtc.Kind != DateTimeKind.Utc)
            || attempts.Select(row => row.AtUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Distinct().Count()
                != attempts.Count
        )
            throw new IOException("Doom Tower room ledger has invalid attempt rows.");
        return new State(a.Rooms, a.Days, attempts);
    }

    /// <summary>Lockout probe: a latched stage's next defeat cannot be observed before +48h.</summary>
    public bool IsLockedOut(int stageId, DateTime now)
    {
        var latched = Read().Rooms.FirstOrDefault(row => row.StageId == stageId)?.LatchedUtc;
        // If there is no row or no latch, the result is false. A stage latched at 10:00 on day 1
        // is still locked at 09:59 on day 3, 47h59m later.
        return latched is not null && now - latched < Lockout;
    }

    /// <summary>Once a day: one room START per character per UTC day, fleet-wide.</summary>
    public DayRow? Day(DateTime now)
    {
        // The day key is the calendar date of now as passed in, with no conversion to UTC.
        var day = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return Read().Days.FirstOrDefault(row => row.UtcDay == day);
    }

    /// <summary>The latest recorded attempt burns its whole UTC day.</summary>
    public bool AttemptedToday(DateTime now)
    {
        var state = Read();
        if (state.Attempts is { Count: > 0 })
        {
            // Only the most recent attempt is compared with today's date.
            var latest = state.Attempts.Max(row => row.AtUtc);
            if (
                latest.Kind == DateTimeKind.Utc
                && latest.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                == now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            )
                return true;
        }

        // Pre-attempt journals keep their old once-a-day success fact as the burn.
        var day = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return state.Days.Any(row => row.UtcDay == day);
    }

    public void RecordDefeat(int stageId, int difficulty, DateTime now)
    {
        if (difficulty is not (1 or 2))
            throw new ArgumentOutOfRangeException(nameof(difficulty));
        var state = Read();
        var day = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The same-day check runs before any room change, so a refused call writes nothing.
        if (state.Days.Any(row => row.UtcDay == day))
            throw new IOException($"Doom Tower room ledger already journales one room start for {day}; one room START per UTC day.");
        var rooms = state.Rooms.ToList();
        var index = rooms.FindIndex(row => row.StageId == stageId);
        // An unseen stage starts from zero defeats. Zero is never stored, because the count is
        // incremented below.
        var room = index < 0 ? new RoomRow(stageId, 0, null) : rooms[index];
        if (room.LatchedUtc is { } latched)
        {
            if (now - latched < Lockout)
                throw new IOException($"Room stage {stageId} is inside its 48-hour lockout (latched {latched:O}); no defeat can be observed for it.");
            // Once the lockout has passed, the latched row is cleared, so this defeat counts as
            // the first again: (2, t) becomes (1, null).
            room = room with { Defeats = 0, LatchedUtc = null };
        }
        // The count moves 0→1 with no latch, and 1→2 with the latch set to now.
        room = room.Defeats + 1 == 2
            ? room with { Defeats = 2, LatchedUtc = now }
            : room with { Defeats = room.Defeats + 1 };
        if (index >= 0)
            rooms[index] = room; else rooms.Add(room);
        Put(
            new(
                rooms,
                state.Days.Append(new DayRow(day, stageId, difficulty)).ToArray(),
                state.Attempts.Append(new AttemptRow(stageId, difficulty, "loss", now)).ToArray()
            )
        );
    }

    /// <summary>
    /// Room rows are carried over unchanged, so a clear neither checks the lockout nor resets the
    /// defeat count or latch.
    /// </summary>
    public void RecordClear(int stageId, int difficulty, DateTime now)
    {
        if (difficulty is not (1 or 2))
            throw new ArgumentOutOfRangeException(nameof(difficulty));
        var state = Read();
        var day = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (state.Days.Any(row => row.UtcDay == day))
            throw new IOException(
                $"Doom Tower room ledger already journales one room start for {day}; one room START per UTC day."
            );
        Put(
            new(
                state.Rooms,
                state.Days.Append(new DayRow(day, stageId, difficulty)).ToArray(),
                state.Attempts.Append(new AttemptRow(stageId, difficulty, "win", now)).ToArray()
            )
        );
    }

    private void Put(State state)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(
            new Archive(state.Rooms, state.Days, state.Attempts),
            ActivityJson.StrictCamelCase
        );
        // The new content goes to a .tmp file and is flushed through to disk first. If the write
        // fails, the existing journal is left untouched.
        using (var file = new FileStream(_file + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            file.Write(bytes);
            file.Flush(true);
        }

        // The overwrite flag lets the completed temp file replace the journal in a single move.
        File.Move(_file + ".tmp", _file, true);
    }

    /// <summary>LatchedUtc is only ever set by a second defeat.</summary>
    public sealed record RoomRow(int StageId, int Defeats, DateTime? LatchedUtc);

    public sealed record DayRow(string UtcDay, int StageId, int Difficulty);

    public sealed record AttemptRow(int StageId, int Difficulty, string Outcome, DateTime AtUtc);

    public sealed record State(
        IReadOnlyList<RoomRow> Rooms,
        IReadOnlyList<DayRow> Days,
        IReadOnlyList<AttemptRow> Attempts
    );

    /// <summary>
    /// The null default on Attempts is what lets journals written without attempts load.
    /// </summary>
    private sealed record Archive(
        IReadOnlyList<RoomRow> Rooms,
        IReadOnlyList<DayRow> Days,
        IReadOnlyList<AttemptRow>? Attempts = null
    );
}
