/*
 * Classifies a UTC account snapshot into one Demon Lord status and, when a fight is allowed, the
 * difficulty to attack with its damage target. Checks run in a fixed order: key stock, boss period
 * timing, keys already spent that day, the pre-reset lockout, and the daily budget. Policy decides
 * the next difficulty from the inspected and eligible sets.
 */
using System.Linq;
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

public static class DemonLordPreflight
{
    /// <summary>
    /// Daily boundary at 10:00 UTC, used for the day start both before and after the boss period is
    /// verified.
    /// </summary>
    internal static readonly TimeSpan ResetTimeUtc = TimeSpan.FromHours(10);
    /// <summary>
    /// A boss start must fall between 10:00 and 11:00 UTC, and keys only count as usable from 11:00
    /// on.
    /// </summary>
    private static readonly TimeSpan ResetWindowEndUtc = TimeSpan.FromHours(11);
    public sealed record Candidate(int DifficultyId, long Revision, long MinimumDamage,
        int SpentKeys = 0, long GivenDamage = 0);
    public sealed record Result(string Status, DateTime DayStartUtc, long? KeysHeld,
        int? ObservedSpendUpperBound, Candidate? Fight);

    public static Result Inspect(
        DemonLordPolicy policy,
        AccountState account,
        DateTime capturedUtc,
        IReadOnlySet<int>? blockedDifficulties = null,
        int unrecordedDebits = 0)
    {
        policy.Validate();
        if (capturedUtc.Kind != DateTimeKind.Utc)
            throw new ArgumentException("Demon Lord requires a UTC snapshot capture timestamp.", nameof(capturedUtc));
        // A capture at 09:30 gives the previous day's 10:00 as the day start, and a capture at
        // 10:30 gives the same day's 10:00.
        var dayStart = capturedUtc.Date + ResetTimeUtc;
        if (capturedUtc < dayStart) dayStart = dayStart.AddDays(-1);
        // SingleOrDefault throws if more than one balance row has type 300.
        var keys = account.ResourceBalances.SingleOrDefault(row => row.ResourceTypeId == 300)?.Amount;
        var boss = account.DemonLord;
        if (boss.Error is not null)
            return new("boss-read-unavailable", dayStart, keys, null, null);
        if (keys is null || keys < 0)
            return new("key-stock-unknown", dayStart, null, null, null);
        if (keys == 0)
            return new("no-keys", dayStart, keys, null, null);
        if (!ReadUtc(boss.StartTimeUtc, out var bossStart)
            || bossStart > capturedUtc
            || !ReadUtc(boss.NextRefreshTimeUtc, out var nextRefresh)
            || nextRefresh <= capturedUtc
            || boss.Difficulties.Count == 0)
            return new("boss-period-unverified", dayStart, keys, null, null);
        var bossDay = bossStart.Date + ResetTimeUtc;
        // A boss start at 10:05 passes this check, but a capture at or after 11:00 on the
        // following day counts as stale.
        if (bossStart < bossDay
            || bossStart > bossStart.Date + ResetWindowEndUtc
            || capturedUtc >= bossStart.Date.AddDays(1) + ResetWindowEndUtc)
            return new("day-spend-unverified", dayStart, keys, null, null);
        dayStart = bossDay;
        // Debits not yet recorded in the snapshot count against the budget.
        var spent = boss.Difficulties.Sum(row => row.OwnAttack?.SpentKeys ?? 0)
            + unrecordedDebits;
        if (capturedUtc < bossStart.Date + ResetWindowEndUtc)
            return new("before-key-start", dayStart, keys, spent, null);
        if (policy.PreResetLockoutEnabled
            && nextRefresh - capturedUtc <= TimeSpan.FromHours(policy.PreResetLockoutHours))
            return new("pre-reset-lockout", dayStart, keys, spent, null);
        // A difficulty counts as inspected when its damage reaches the top chest's threshold, or
        // otherwise when it has any recorded attack.
        var inspected = boss.Difficulties.Where(row => policy.UseCumulativeDamage
            ? MinimumDamage(row) is > 0 and var threshold
              && (row.OwnAttack?.GivenDamage ?? 0) >= threshold
            : row.OwnAttack is { } attack && (attack.SpentKeys > 0 || attack.GivenDamage > 0))
            .Select(row => row.DifficultyId).ToArray();
        var eligible = boss.Difficulties.Select(row => row.DifficultyId)
            .Where(id => blockedDifficulties?.Contains(id) != true).ToArray();
        // The budget is checked before selection, so spending never exceeds it.
        if (spent >= policy.DailyKeyBudget)
            return new("key-allowance-unavailable", dayStart, keys, spent, null);
        var next = policy.NextDifficulty(inspected, spent, eligible);
        if (next is null)
            return new("no-eligible-difficulty", dayStart, keys, spent, null);
        var row = boss.Difficulties.Single(value => value.DifficultyId == next);
        var threshold = MinimumDamage(row);
        if (threshold is null || threshold <= 0)
            return new("damage-target-unknown", dayStart, keys, spent, null);
        return new("candidate", dayStart, keys, spent, new(
            row.DifficultyId, row.Revision, threshold.Value,
            row.OwnAttack?.SpentKeys ?? 0, row.OwnAttack?.GivenDamage ?? 0));
    }

    /// <summary>
    /// Uses the chest with the highest RangeId, and gives null when the difficulty has no chests.
    /// </summary>
    private static long? MinimumDamage(DemonLordDifficulty row)
        => row.Chests.MaxBy(chest => chest.RangeId)?.MinDamage;

    /// <summary>
    /// Only round-trip strings that parse to the UTC kind pass, so a string with an explicit offset
    /// is rejected.
    /// </summary>
    private static bool ReadUtc(string value, out DateTime timestamp)
        => DateTime.TryParseExact(value, "O",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out timestamp)
           && timestamp.Kind == DateTimeKind.Utc;
}
