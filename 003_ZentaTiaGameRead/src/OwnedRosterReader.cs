/*
 * Reads the owned hero roster from another process's memory within a fixed budget. MeteredMemory
 * wraps an IReadMemory source and counts each read against call, byte and elapsed-time limits,
 * throwing an IOException with a budget code once any limit is hit. Read first checks the digest
 * against the layout. It then resolves the app and user objects and confirms that two account ID
 * fields match the expected ID. Finally it reads the owned rows through a second guard and
 * verifies both guards before returning the sample.
 */
namespace ZentaTia.GameRead;
using System.Diagnostics;
using System.IO;
using System.Linq;

internal static class OwnedRosterReader
{
    internal const string Digest = "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db";
    internal const int ReadLimit = 56000, ByteLimit = 2097152;
    internal const int MillisecondLimit = 5000;
    /// <summary>
    /// 2^53 − 1, the largest integer a double holds exactly.
    /// </summary>
    internal const long MaxAccountId = 9007199254740991L;
    /// <summary>
    /// Offsets and class names for the roster walk, bound to Digest. Read passes the caller's
    /// digest to ValidateGameAssembly before any memory read.
    /// </summary>
    static readonly LayoutManifest Layout = LayoutManifest.FromTables(new Dictionary<string, long>
    {
        ["roster.user.wrapper"] = 0x28, ["roster.wrapper.data"] = 0x88, ["roster.data.lastHeroId"] = 0x10,
        ["roster.data.heroById"] = 0x18, ["roster.data.knownGlobalHeroRevision"] = 0xf8,
        ["roster.hero.id"] = 0x18, ["roster.hero.typeId"] = 0x1c, ["roster.hero.grade"] = 0x20,
        ["roster.hero.level"] = 0x24, ["roster.hero.locked"] = 0x34, ["roster.hero.inStorage"] = 0x35,
        ["roster.hero.inBathhouse"] = 0x36, ["roster.hero.marker"] = 0x58
    }, new Dictionary<string, string>
    {
        ["roster.wrapper.class"] = "HeroesWrapper", ["roster.data.class"] = "UpdatableHeroData",
        ["roster.hero.class"] = "Hero"
    }, Digest);

    internal sealed class MeteredMemory(IReadMemory source, Func<double>? elapsedMilliseconds = null,
        int readLimit = ReadLimit, int byteLimit = ByteLimit, string budgetCode = "ROSTER_READ_BUDGET_EXCEEDED")
        : IReadMemory
    {
        IReadMemory source = source;
        Func<double>? elapsedMs = elapsedMilliseconds;
        int readLimit = readLimit, byteLimit = byteLimit;
        string budgetCode = budgetCode;
        readonly Stopwatch timer = Stopwatch.StartNew();
        int reads, bytes;
        /// <summary>
        /// An injected clock, when given, replaces the stopwatch.
        /// </summary>
        double ElapsedMs => elapsedMs?.Invoke() ?? timer.Elapsed.TotalMilliseconds;
        internal RosterReadCost Cost => new(reads, bytes, ElapsedMs);
        internal void CheckTime()
        {
            if (ElapsedMs >= MillisecondLimit) throw new IOException(budgetCode + ": elapsed read budget reached.");
        }
        public byte[] Read(long address, int count)
        {
            CheckTime();
            // Subtracting keeps the sum from overflowing. For example, with 2097000 bytes used, a
            // 200-byte read fails because 200 > 152.
            if (count <= 0 || count > byteLimit - bytes || reads >= readLimit)
                throw new IOException(budgetCode + ": byte or call budget reached.");
            // Counters grow before the source read, so a failed read still uses up budget.
            reads++; bytes += count; byte[] data = source.Read(address, count);
            if (data.Length != count) throw new IOException("ROSTER_READ_FAILED: short memory read.");
            return data;
        }
    }
    internal static OwnedRosterSample Read(MeteredMemory memory, long slot, string digest,
        long expectedAccountId, Action<string>? phase = null)
    {
        Layout.ValidateGameAssembly(digest);
        if (expectedAccountId <= 0 || expectedAccountId > MaxAccountId)
            throw new IOException("ROSTER_ACCOUNT_MISMATCH: expected a positive supported account ID.");
        phase?.Invoke("root");
        SampleGuard root = new(memory);
        long app = Walk.ResolveApp(root, slot).Item2, user = Walk.Typed(root, app + 0x1f8, "UserWrapper");
        phase?.Invoke("account");
        long dto = Walk.Typed(root, user + 0x10, "User"), social = Walk.Typed(root, user + 0x18, "SocialWrapper");
        // Both the User object and SocialWrapper must carry the expected ID, or the read stops
        // before any roster row.
        if (Walk.Int64(root, dto + 0x10) != expectedAccountId || Walk.Int64(root, social + 0x20) != expectedAccountId)
            throw new IOException("ROSTER_ACCOUNT_MISMATCH: account identity differs from the observed account.");
        phase?.Invoke("roster");
        // A separate guard for the roster walk lets the root reads and roster reads each be
        // verified on their own.
        SampleGuard roster = new(memory);
        var owned = RosterReader.ReadOwnedRows(roster, user, Layout, expectedAccountId);
        phase?.Invoke("verify"); RosterReader.Verify(roster); RosterReader.Verify(root);
        // Catches time spent in verification, which adds no reads to trigger the check.
        memory.CheckTime();
        return new OwnedRosterSample(owned.Item1, owned.Item2, owned.Item3);
    }
}
/// <summary>
/// Snapshot of MeteredMemory's counters and elapsed time.
/// </summary>
internal sealed record RosterReadCost(int ReadCalls, int RequestedBytes, double ElapsedMs);
