/*
 * Works out which Faction Wars Crypts are open on the current UTC day, and until when, from the
 * server clock, the shared schedule data and the user's timed passes. Read walks memory under one
 * SampleGuard and checks that the server clock and the account agree with the caller. It bounds
 * every list it reads and passes the raw schedule and passes to Evaluate. Evaluate is pure, so it
 * can be tested without memory. Read errors never escape Read: they become an Unknown availability
 * carrying a message.
 */
using System.Globalization;
using System.IO;

namespace ZentaTia.GameRead;

public sealed record FactionWarsAvailability(
    string? DayUtc,
    string? ValidUntilUtc,
    IReadOnlyList<int>? OpenKeyResourceTypeIds,
    string? Error)
{
    /// <summary>
    /// Every field but the error is null, so callers detect failure by a non-null Error.
    /// </summary>
    public static FactionWarsAvailability Unknown(string cause) => new(null, null, null, cause);
}

public sealed class FactionWarsReader(IReadMemory memory)
{
    private IReadMemory Memory { get; } = memory;

    public FactionWarsAvailability Read(
        long slot, long gameBase, string digest, DateTime nowUtc, long? expectedAccountId = null)
    {
        if (digest is not ("cd6076585b86cb64b89bcabc00869e7c5f839e1cb470b5a9e60964cc350fa106" or "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db"))
            return FactionWarsAvailability.Unknown("FACTION_WARS_BUILD_UNSUPPORTED: schedule layout is not admitted.");
        try
        {
            var sample = new SampleGuard(Memory);
            long app = Walk.ResolveApp(sample, slot).Item2;
            // The ServerTimeManager offset on the app object depends on the layout digest.
            long manager = Walk.Typed(sample, app + (digest == "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db" ? 0xd8L : 0xb8L), "ServerTimeManager");
            DateTime currentDate = Date(Walk.Int64(sample, manager + 24));
            // The server time must fall on the same calendar day as nowUtc and be within 30
            // minutes of it; otherwise the schedule cannot be trusted for today.
            if (currentDate.Date != nowUtc.Date || Math.Abs((nowUtc - currentDate).TotalMinutes) > 30)
                throw new IOException("FACTION_WARS_CLOCK_UNVERIFIED: server day is stale or disagrees with UTC.");
            long statics = Walk.SharedModelStatics(sample, gameBase, digest);
            long dynamic = Walk.Typed(sample, statics + 16, "DynamicData");
            long stage = Walk.Typed(sample, dynamic + 16, "DynamicStageData");
            long data = Walk.Typed(sample, stage + 16, "FractionWarData");
            DateTime generated = Date(Walk.Int64(sample, data + 16));
            long dictionary = Walk.Typed(sample, data + 24, "Dictionary`2"), entries = Walk.Typed(sample, dictionary + 24, "Entry[]");
            int entryCount = Walk.Int32(sample, dictionary + 32);
            long entryCapacity = Walk.Int64(sample, entries + 24);
            // The dictionary needs 1 to 32 used entries, no more than the entry array length, and
            // at most 128 slots.
            if (entryCount is < 1 or > 32 || entryCount > entryCapacity || entryCapacity > 128)
                throw new IOException("Invalid faction schedule bounds.");
            var schedule = new Dictionary<int, IReadOnlyList<DateTime>>();
            for (int ordinal = 0; ordinal < entryCount; ordinal++)
            {
                // Entries are 24 bytes apart after a 32-byte array header. A negative first field
                // marks a slot that is skipped.
                long entry = entries + 32 + ordinal * 24L;
                if (Walk.Int32(sample, entry) < 0) continue;
                int id = Walk.Int32(sample, entry + 8);
                // Schedule ids must be 1 to 17 and unique.
                if (id is < 1 or > 17 || schedule.ContainsKey(id)) throw new IOException("Invalid or duplicate faction schedule row.");
                long list = Walk.Typed(sample, entry + 16, "List`1");
                var (items, count) = List(sample, list, 64);
                DateTime[] times = new DateTime[count];
                for (int item = 0; item < count; item++) times[item] = Date(Walk.Int64(sample, items + 32 + item * 8));
                schedule.Add(id, times);
            }
            long user = Walk.UserWrapper(sample, app, digest), userObject = Walk.Typed(sample, user + 16, "User");
            long socialWrapper = Walk.Typed(sample, user + 24, "SocialWrapper");
            long balanceAccount = Walk.Int64(sample, userObject + 16);
            // The user id must be positive, match the social wrapper's id and, when given, the
            // expected id.
            if (balanceAccount <= 0 || balanceAccount != Walk.Int64(sample, socialWrapper + 32)
                || (expectedAccountId is { } expected && balanceAccount != expected))
                throw new IOException("FACTION_WARS_ACCOUNT_CHANGED: schedule account does not match the balance sample.");
            long effectWrapper = Walk.Typed(sample, user + 184, "UserEffectWrapper");
            long effectData = Walk.Pointer(sample, effectWrapper + 24);
            string effectClass = Walk.ClassOf(sample, effectData);
            if (effectClass is not ("UserEffectData" or "UpdatableUserEffectData"))
                throw new IOException("UserEffectData class mismatch.");
            long effectList = Walk.Typed(sample, effectData + 24, "List`1");
            var (effectItems, effectCount) = List(sample, effectList, 1024);
            List<(int Key, DateTime Start, DateTime Stop)> passes = [];
            for (int item = 0; item < effectCount; item++)
            {
                long effect = Walk.Typed(sample, effectItems + 32 + item * 8, "UserEffect");
                int key = Walk.Int32(sample, effect + 24);
                // Only effects keyed 501 to 516 count as passes. Their start and stop times come
                // from +40 and +48.
                if (key is >= 501 and <= 516) passes.Add((key, Date(Walk.Int64(sample, effect + 40)), Date(Walk.Int64(sample, effect + 48))));
            }
            FactionWarsAvailability result = Evaluate(nowUtc, generated, schedule, passes);
            sample.Verify();
            return result;
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or OverflowException)
        {
            return FactionWarsAvailability.Unknown("FACTION_WARS_UNAVAILABLE: " + exception.Message);
        }
    }

    public static FactionWarsAvailability Evaluate(
        DateTime nowUtc,
        DateTime generated,
        IReadOnlyDictionary<int, IReadOnlyList<DateTime>> schedule,
        IEnumerable<(int Key, DateTime Start, DateTime Stop)> passes)
    {
        DateTime day = nowUtc.Date;
        // With an empty schedule, DefaultIfEmpty yields DateTime.MinValue, which is earlier than
        // any day and so throws below.
        DateTime validUntil = schedule.Values.SelectMany(days => days).Select(date => date.Date).DefaultIfEmpty().Max();
        if (generated > nowUtc || validUntil < day)
            throw new IOException("Faction schedule does not cover the current server day.");
        // A schedule row with a date on today opens key 500 + id; row 3 opens 503.
        HashSet<int> open = [.. schedule.Where(row => row.Value.Any(date => date.Date == day))
            .Select(row => 500 + row.Key)];
        // Open until the next midnight, unless a pass starts later today or an active pass stops
        // sooner. The earliest of these becomes ValidUntilUtc.
        DateTime nextTransition = day.AddDays(1);
        foreach (var pass in passes)
        {
            if (pass.Stop < pass.Start) throw new IOException("Invalid faction pass interval.");
            if (pass.Start > nowUtc && pass.Start < nextTransition) nextTransition = pass.Start;
            // A pass is active on the half-open interval [Start, Stop), and it adds its key even
            // if the schedule also opened it.
            if (pass.Start <= nowUtc && nowUtc < pass.Stop)
            {
                open.Add(pass.Key);
                if (pass.Stop < nextTransition) nextTransition = pass.Stop;
            }
        }
        // Every open id must be between 501 and 516 and have a ResourceCatalog name, which Read in
        // FactionWarsBattleReader relies on for zero balances.
        if (open.Any(id => id is < 501 or > 516 || !ResourceCatalog.Names.ContainsKey(id)))
            throw new IOException("Open faction has no mapped key resource.");
        return new(
            day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            nextTransition.ToString("O", CultureInfo.InvariantCulture),
            [.. open.OrderBy(id => id)],
            null);
    }

    /// <summary>
    /// Reads the backing array pointer at +16 and the count at +24. The array length at +24 must be
    /// at least the count and at most max.
    /// </summary>
    private static (long Items, int Count) List(IReadMemory sample, long list, int max)
    {
        long items = Walk.Pointer(sample, list + 16);
        int count = Walk.Int32(sample, list + 24);
        long capacity = Walk.Int64(sample, items + 24);
        if (count < 0 || count > capacity || capacity > max)
            throw new IOException("Invalid faction list bounds.");
        return (items, count);
    }

    private static DateTime Date(long raw)
    {
        // The top two bits are cleared because DateTime binary values keep the Kind there. The
        // remaining ticks must fall between the Unix epoch and DateTime.MaxValue.
        long ticks = raw & 0x3FFFFFFFFFFFFFFF;
        if (ticks < DateTime.UnixEpoch.Ticks || ticks > DateTime.MaxValue.Ticks)
            throw new IOException("Invalid faction timestamp.");
        return new(ticks, DateTimeKind.Utc);
    }
}
