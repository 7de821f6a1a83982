/*
 * Reads the daily timed-reward chest from another process's memory through a SampleGuard and
 * reports collected and total counts plus two UTC times. Read checks the build digest and the
 * account id, then walks to the prize settings that match the account's level. It reads the hourly
 * track and an optional timed-chest track. Each track yields received and threshold counts and the
 * milliseconds left until its last unclaimed threshold. A server clock rebuilt from a snapshot
 * plus elapsed stopwatch time decides whether the reset belongs to today, and read or range
 * failures become null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ZentaTia.GameRead;

/// <summary>Read-only progress for the daily timed reward chest.</summary>
public sealed record PlaytimeRewardsProgress(int Collected, int Total, DateTime AllUnlockAtUtc, DateTime ResetAtUtc)
{
    public const int MaxRewards = 128;

    public void Validate()
    {
        if (Collected < 0 || Total < Collected || Total > MaxRewards ||
            AllUnlockAtUtc.Kind != DateTimeKind.Utc || ResetAtUtc.Kind != DateTimeKind.Utc)
        {
            throw new IOException("Invalid playtime reward progress.");
        }
    }
}

public sealed class PlaytimeRewardsReader
{
    private readonly IReadMemory memory;
    private const int MaxTrackRewards = 64;

    public PlaytimeRewardsReader(IReadMemory memory) { this.memory = memory; }

    /// <summary>Counts clains and timed opens as one daily collection set.</summary>
    public PlaytimeRewardsProgress? Read(long slot, string? digest, long accountId)
    {
        if (string.IsNullOrEmpty(digest) || digest != ResourceCatalog.BuildSha256)
        {
            return null;
        }

        try
        {
            SampleGuard sample = new(memory);
            long app = Walk.ResolveApp(sample, slot).Item2;
            long wrapper = Walk.UserWrapper(sample, app, null);
            long user = Walk.Typed(sample, wrapper + 16L, "User");
            long social = Walk.Typed(sample, wrapper + 24L, "SocialWrapper");
            // Both the user record and the social record must carry the caller's id, and a
            // non-positive id is refused, so an account switch during the read aborts it.
            if (accountId <= 0 || Walk.Int64(sample, user + 16L) != accountId ||
                Walk.Int64(sample, social + 32L) != accountId)
            {
                throw new IOException("Playtime reward account changed.");
            }
            long hourlyGifts = Walk.Typed(sample, wrapper + 232L, "HourlyGiftsWrapper");
            long staticData = Walk.Typed(sample, hourlyGifts + 24L, "StaticSessionChestData");
            long session = Walk.Typed(sample, hourlyGifts + 32L, "UpdatableUserSessionChestData");
            int level = Walk.Int32(sample, session + 36L);
            long prize = PrizeInfo(sample, staticData, level);
            var hourly = ReadTrack(sample, prize + 24L, session + 16L, session + 32L);
            long timedChest = Walk.Int64(sample, session + 40L);
            // A zero pointer means there is no timed chest, and the default tuple adds 0 received,
            // 0 total and 0 ms to the hourly track.
            var timed = timedChest == 0
                ? default((int Received, int Total, int Milliseconds))
                : ReadTrack(sample, prize + 32L,
                    Walk.TypedObject(sample, timedChest, "UserPlariumProgramSessionChest") + 24L,
                    timedChest + 16L);
            DateTime reset = ReadUtc(sample, session + 24L);
            DateTime serverNow = ReadServerClock(sample, app);
            DateTime observedUtc = DateTime.UtcNow;
            sample.Verify();
            // A reset stamp from another server day, or one later than the server's current time,
            // means the session data is stale, so no progress is reported.
            if (reset.Date != serverNow.Date || reset > serverNow)
            {
                return null;
            }

            // Everything unlocks when the slower track finishes: with 40 min left on hourly and 15
            // min on timed, the result is 40 min after observedUtc.
            double repeatMs = Math.Max(
                0, Math.Max(hourly.Milliseconds, timed.Milliseconds));
            int received = hourly.Received + timed.Received, total = hourly.Total + timed.Total;
            DateTime allUnlockAtUtc = observedUtc.AddMilliseconds(repeatMs);
            DateTime localDay = serverNow.Date;
            // ResetAtUtc adds the time left until the next server midnight to the local UTC clock,
            // so at server time 22:30 it is observedUtc plus 1 h 30 min.
            PlaytimeRewardsProgress progress = new(
                received,
                total,
                allUnlockAtUtc,
                observedUtc.Add(localDay.AddDays(1) - serverNow));
            progress.Validate();
            return progress;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the first SessionChestInfo whose inclusive range of ints at +16 and +20 contains
    /// level, so overlapping ranges resolve to the earliest entry. A level below 1, an empty or
    /// mistyped list, or no match throws.
    /// </summary>
    private static long PrizeInfo(IReadMemory sample, long settings, int level)
    {
        long list = Walk.Typed(sample, settings + 16L, "List`1");
        (long items, int size) = Walk.ListOf(sample, list, MaxTrackRewards);
        if (level < 1 || size == 0 || Walk.ClassOf(sample, items) != "SessionChestInfo[]" ||
            Walk.Int64(sample, items + 24L) < size)
        {
            throw new IOException("Invalid playtime reward level settings.");
        }
        for (int i = 0; i < size; i++)
        {
            long info = Walk.Typed(sample, items + 32L + i * 8L, "SessionChestInfo");
            if (level >= Walk.Int32(sample, info + 16L) && level <= Walk.Int32(sample, info + 20L))
            {
                return info;
            }
        }
        throw new IOException("No playtime reward settings for the account's reward level.");
    }

    /// <summary>
    /// Returns the received count, the distinct threshold count and the milliseconds still needed
    /// for the largest unclaimed threshold; a null or empty dictionary gives (0, 0, 0).
    /// </summary>
    private static (int Received, int Total, int Milliseconds) ReadTrack(
        IReadMemory sample, long prizesField, long receivedField, long millisecondsField)
    {
        long dictionary = Walk.Int64(sample, prizesField);
        if (dictionary == 0)
        {
            return default;
        }
        Walk.TypedObject(sample, dictionary, "Dictionary`2");
        int total = Walk.Int32(sample, dictionary + 32L);
        if (total == 0)
        {
            return default;
        }
        long entries = Walk.Typed(sample, dictionary + 24L, "Entry[]");
        long capacity = Walk.Int64(sample, entries + 24L);
        // The count is bounded by 64 and by the entry array length, which is itself capped at
        // 4096.
        if (total < 0 || total > MaxTrackRewards || total > capacity || capacity > 4096)
        {
            throw new IOException("Invalid playtime prize dictionary bounds.");
        }
        HashSet<int> thresholds = [];
        for (int entry = 0; entry < total; entry++)
        {
            // Entries are 24 bytes apart, and a negative int at the start marks a freed slot that
            // is skipped.
            long at = entries + 32L + entry * 24L;
            if (Walk.Int32(sample, at) < 0)
            {
                continue;
            }
            int minutes = Walk.Int32(sample, at + 8);
            if (minutes < 0 || minutes > 24 * 60 || !thresholds.Add(minutes))
            {
                throw new IOException("Invalid playtime reward threshold.");
            }
        }
        long receivedList = Walk.Int64(sample, receivedField);
        HashSet<int> received = [];
        if (receivedList != 0)
        {
            Walk.TypedObject(sample, receivedList, "List`1");
            (long items, int size) = Walk.ListOf(sample, receivedList, MaxTrackRewards);
            if (size > 0 && (Walk.ClassOf(sample, items) != "Int32[]" ||
                Walk.Int64(sample, items + 24L) < size))
            {
                throw new IOException("Invalid playtime receipt list backing array.");
            }
            for (int i = 0; i < size; i++)
            {
                int minutes = Walk.Int32(sample, items + 32L + i * 4L);
                // Receipts matching no threshold are ignored and repeats collapse in the set, so
                // Received never exceeds Total.
                if (thresholds.Contains(minutes))
                {
                    received.Add(minutes);
                }
            }
        }
        int playedMilliseconds = Walk.Int32(sample, millisecondsField);
        if (playedMilliseconds < 0)
        {
            throw new IOException("Invalid accumulated playtime.");
        }
        // With thresholds {10, 30, 60}, received {10} and 1,200,000 ms played, the result is 60 ×
        // 60,000 − 1,200,000 = 2,400,000 ms; when every threshold is claimed it is 0. The largest
        // threshold, 1440 min (86,400,000 ms), fits an int.
        int repeatMinutes = thresholds.Except(received).DefaultIfEmpty(0).Max();
        return (received.Count, thresholds.Count,
            Math.Max(0, repeatMinutes * 60_000 - playedMilliseconds));
    }

    private static DateTime ReadServerClock(IReadMemory sample, long app)
    {
        long manager = Walk.Typed(sample, app + 216L, "ServerTimeManager");
        long timeTicks = Walk.Typed(sample, app + 528L, "TimeTicks");
        DateTime snapshot = ReadUtc(sample, manager + 24);
        long snapshotTicks = Walk.Int64(sample, manager + 32);
        // Stopwatch time is converted to milliseconds in Int128 so that timestamp × 1000 cannot
        // overflow. Adding the value at timeTicks+48 and subtracting the snapshot's tick value
        // gives milliseconds since the snapshot.
        long currentTicks = (long)((Int128)Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency)
            + Walk.Int64(sample, timeTicks + 48) - snapshotTicks;
        // An unset snapshot, or an elapsed span outside zero to one day, counts as no clock.
        if (snapshot == DateTime.MinValue || currentTicks < 0 ||
            currentTicks > TimeSpan.FromDays(1).TotalMilliseconds)
        {
            throw new IOException("Playtime server clock is unavailable.");
        }
        return snapshot.AddMilliseconds(currentTicks);
    }

    private static DateTime ReadUtc(IReadMemory sample, long address)
    {
        // The top two bits of a DateTime's stored value hold its Kind, so masking them leaves the
        // raw tick count, which is rebuilt here as UTC.
        return new DateTime(Walk.Int64(sample, address) & 0x3FFFFFFFFFFFFFFFL, DateTimeKind.Utc);
    }
}
