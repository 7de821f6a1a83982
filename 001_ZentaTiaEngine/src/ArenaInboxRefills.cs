/*
 * Claims at most one inbox refill item per call and keeps a per-account JSON ledger of
 * reservations, so a claim whose outcome was never observed is not repeated blindly. TryRefill
 * reads a snapshot, checks it, and reconciles open ledger entries against it. It then selects an
 * eligible item and records a pending reservation holding the balance before the claim. After
 * invoking the claim it re-inspects up to five times. Reconcile and Classify decide from a
 * snapshot whether an open entry completed, never ran, or stays unknown, and any unknown entry
 * blocks every new claim.
 */
using System.Globalization;
using System.Text.Json;
namespace ZentaTia.Engine;
/// <summary>Conservative model of Classic Arena's inbox-refill policy.</summary>
public static partial class ArenaInboxRefills
{
    public sealed record Item(int Id, int Tokens, long ExpiresTicks);
    public sealed record Snapshot(int Tokens, long NowTicks, string ResetId, Item[] Items);
    public sealed record Usage(int ItemId, int Tokens, long ExpiresTicks, string ResetId, bool Expiring, string Status, string? CompletedResetId = null, int? TokensBefore = null);
    public sealed record Reconciliation(int Confirmed, int NotExecuted, int Unknown, Item[] Released);

    /// <summary>
    /// Validates the policy, then selects with a reserve of zero and no released items.
    /// </summary>
    public static Item? Select(Snapshot snapshot, ClassicArenaPolicy policy, IReadOnlyList<Usage> usage)
    {
        policy.Validate();
        return Select(snapshot, policy.UseExpiringInboxRefills,
            policy.AdditionalInboxRefillsPerDay, reserve: 0, usage);
    }

    static Item? Select(Snapshot snapshot, bool expiring, int additional, int reserve,
        IReadOnlyList<Usage> usage, IReadOnlyList<Item>? released = null)
    {
        // Counts non-expiring claims already charged to this reset against the daily allowance.
        int used = AdditionalUsed(usage, snapshot.ResetId);
        // Among eligible items, the earliest expiry wins, then the smaller token count, then the
        // lower id.
        return snapshot.Items
            .Where(x => { bool ex = Expiring(x, snapshot.NowTicks);
                // Rejects non-positive ids, token counts other than 5 or 10, items already
                // expired, and items whose tokens do not exceed the reserve.
                if (x.Id <= 0 || x.Tokens is not (5 or 10) || x.ExpiresTicks <= snapshot.NowTicks || x.Tokens <= reserve) return false;
                // An item with the same id and expiry in the ledger is skipped unless its entry is
                // not-executed or retired.
                if (usage.Any(u => u.ItemId == x.Id && u.ExpiresTicks == x.ExpiresTicks && (u.Status is not ("not-executed" or "retired")))) return false;
                // Items released by this pass's reconciliation are also skipped, so a claim just
                // found not executed is not retried in the same call.
                if (released?.Any(item => item.Id == x.Id && item.ExpiresTicks == x.ExpiresTicks) == true) return false;
                // Expiring items pass only when expiring use is enabled; others pass while used <
                // additional, so with additional 2 and used 2 none pass.
                return ex ? expiring : used < additional; })
            .OrderBy(x => x.ExpiresTicks).ThenBy(x => x.Tokens).ThenBy(x => x.Id)
            .FirstOrDefault();
    }
    /// <summary>
    /// Pending and unknown entries count for every reset. Other entries count only when their
    /// ResetId or CompletedResetId equals resetId, and not-executed entries never count.
    /// </summary>
    public static int AdditionalUsed(IEnumerable<Usage> usage, string resetId) => usage.Count(x => !x.Expiring && x.Status != "not-executed" &&
        (x.Status is "pending" or "unknown" || x.ResetId == resetId || x.CompletedResetId == resetId));
    /// <summary>
    /// Expiring means strictly in the future and at most one day away: an expiry 24 hours ahead
    /// counts, and 24 hours plus one tick does not.
    /// </summary>
    public static bool Expiring(Item item, long now) => item.ExpiresTicks > now && item.ExpiresTicks - now <= TimeSpan.FromDays(1).Ticks;
    public static Reconciliation Reconcile(Snapshot snapshot, Ledger ledger, Action<string>? log = null)
    {
        var entries = ledger.Read();
        // If the snapshot fails validation, every open entry is treated as unknown.
        bool valid = IsValidSnapshot(snapshot, out var reason);
        int confirmed = 0, notExecuted = 0, unknown = 0;
        var released = new List<Item>();
        foreach (var intent in entries.Where(x => x.Status is "pending" or "unknown"))
        {
            string next = valid ? Classify(intent, snapshot) : "unknown";
            if (next == "unknown")
            {
                // Only pending entries are rewritten; an entry already unknown is left as it is.
                if (intent.Status == "pending") ledger.Put(intent with { Status = "unknown" });
                unknown++;
                log?.Invoke($"ARENA_INBOX_RECONCILIATION_UNKNOWN: item {intent.ItemId}, expiryTicks={intent.ExpiresTicks} stays reserved.");
                continue;
            }
            Item item = new(intent.ItemId, intent.Tokens, intent.ExpiresTicks);
            if (next == "complete")
            {
                ledger.Put(intent with { Status = "complete", CompletedResetId = snapshot.ResetId });
                confirmed++;
                log?.Invoke($"ARENA_INBOX_RECONCILED_CONFIRMED: item {intent.ItemId}, +{intent.Tokens} tokens, reset={snapshot.ResetId}.");
                continue;
            }
            // The item is still present and the balance is unchanged, so the reservation is marked
            // not-executed and reported as released.
            ledger.Put(intent with { Status = "not-executed" });
            notExecuted++;
            released.Add(item);
            log?.Invoke($"ARENA_INBOX_RECONCILED_NOT_EXECUTED: item {intent.ItemId} is present and tokens are unchanged; only that reservation was released.");
        }
        return new Reconciliation(confirmed, notExecuted, unknown, released.ToArray());
    }

    /// <summary>
    /// With before 40 and 10 tokens: the item absent and balance 50 gives complete, while balance
    /// 55 gives unknown. The same item present with 10 tokens and balance 40 gives not-executed.
    /// </summary>
    static string Classify(Usage intent, Snapshot snapshot)
    {
        // Without the pre-claim balance, no outcome can be proven.
        if (intent.TokensBefore is not { } before) return "unknown";
        var matches = snapshot.Items.Where(item =>
            item.Id == intent.ItemId && item.ExpiresTicks == intent.ExpiresTicks).ToArray();
        if (matches.Length == 1)
            return matches[0].Tokens == intent.Tokens && snapshot.Tokens == before ? "not-executed" : "unknown";
        // The id is present but with a different expiry, so the entry cannot be matched safely.
        if (snapshot.Items.Any(item => item.Id == intent.ItemId))
            return "unknown";
        // The subtraction is done in long, so it cannot overflow int.
        return (long)snapshot.Tokens - before == intent.Tokens ? "complete" : "unknown";
    }
    public static bool TryRefill(ClassicArenaPolicy policy, Func<Snapshot?> inspect,
        Action<Item, string> claim, Action validateIdentity, Ledger ledger,
        Action wait, Action<string> log)
    {
        policy.Validate();
        return TryRefill("Classic Arena", policy.UseExpiringInboxRefills,
            policy.AdditionalInboxRefillsPerDay, reserve: 0, inspect, claim, validateIdentity,
            ledger, wait, log);
    }

    /// <summary>
    /// Claims at most one inbox refill. Open claims are reconciled first and an unresolved one
    /// holds every new claim. The selected item is reserved with the balance before the claim,
    /// and only a fresh inspection showing the item gone and the balance up by its tokens
    /// confirms it; otherwise the reservation stays unknown until a later reconciliation.
    /// </summary>
    internal static bool TryRefill(string area, bool expiring, int additional, int reserve, Func<Snapshot?> inspect,
        Action<Item, string> claim, Action validateIdentity, Ledger ledger, Action wait, Action<string> log)
    {
        // Identity is checked before each inspection and again right before the claim.
        validateIdentity();
        var snapshot = inspect();
        if (!IsValidSnapshot(snapshot, out var reason))
        {
            log($"{area}: no inbox refill is claimed because the {reason}.");
            return false;
        }
        // Reconciliation runs before selection because an unresolved entry must block any new
        // claim.
        var reconciled = Reconcile(snapshot!, ledger, log);
        if (reconciled.Unknown > 0)
        {
            log($"{area}: an unresolved inbox refill claim holds every new claim.");
            return false;
        }
        // The ledger is read again because Reconcile has just rewritten entries.
        var item = Select(snapshot!, expiring, additional, reserve, ledger.Read(), reconciled.Released);
        if (item is null) return false;
        var usage = new Usage(item.Id, item.Tokens, item.ExpiresTicks, snapshot!.ResetId,
            Expiring(item, snapshot.NowTicks), "pending", TokensBefore: snapshot.Tokens);
        // The pending entry is written before the claim, so an interruption afterwards leaves
        // evidence that the next Reconcile resolves.
        ledger.Put(usage);
        validateIdentity();
        claim(item, snapshot.ResetId);
        // Each of the five attempts waits, rechecks identity, and inspects again; an invalid
        // snapshot just uses up an attempt.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            wait();
            validateIdentity();
            var after = inspect();
            if (IsValidSnapshot(after, out _) && Classify(usage, after!) == "complete")
            {
                ledger.Put(usage with { Status = "complete", CompletedResetId = after!.ResetId });
                log($"{area}: inbox refill item {item.Id} claimed, +{item.Tokens} tokens.");
                return true;
            }
        }
        // Unconfirmed claims stay unknown and reserved, which blocks later calls until a
        // reconciliation resolves them.
        ledger.Put(usage with { Status = "unknown" });
        log($"ARENA_INBOX_RECONCILIATION_UNKNOWN: {area} inbox refill item {item.Id} was claimed but not confirmed; it stays reserved.");
        return false;
    }

    static bool IsValidSnapshot(Snapshot? snapshot, out string reason)
    {
        reason = "snapshot is unreadable";
        // The reset id must be a tick count after now and within 25 hours of it. Items are limited
        // to 512 with unique ids.
        if (snapshot is null || snapshot.NowTicks <= 0 || snapshot.NowTicks > DateTime.MaxValue.Ticks ||
            snapshot.Tokens < 0 || !TryTicks(snapshot.ResetId, out long reset) ||
            reset <= snapshot.NowTicks || reset - snapshot.NowTicks > TimeSpan.FromHours(25).Ticks ||
            snapshot.Items is null || snapshot.Items.Length > 512 ||
            snapshot.Items.Any(item => item is null || item.Id <= 0 || item.Tokens is not (5 or 10)
                || item.ExpiresTicks <= 0 || item.ExpiresTicks > DateTime.MaxValue.Ticks) ||
            snapshot.Items.Select(item => item.Id).Distinct().Count() != snapshot.Items.Length)
            return false;
        reason = "";
        return true;
    }
    /// <summary>
    /// NumberStyles.None rejects signs and whitespace, and the round-trip comparison rejects forms
    /// such as "0123", which parses to 123 but does not equal "123".
    /// </summary>
    static bool TryTicks(string value, out long ticks) =>
        long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out ticks) && ticks > 0 &&
        ticks <= DateTime.MaxValue.Ticks && value == ticks.ToString(CultureInfo.InvariantCulture);

    /// <summary>Atomic per-account reservation ledger.</summary>
    public sealed class Ledger
    {
        readonly string file;
        public Ledger(string root, long accountId)
        {
            if (accountId < 1) throw new ArgumentOutOfRangeException(nameof(accountId));
            Directory.CreateDirectory(root);
            // One file per account id under root.
            file = Path.Combine(root, accountId + ".refills.json");
        }
        public Usage[] Read()
        {
            // A missing file is an empty ledger, not an error.
            if (!File.Exists(file)) return [];
            Usage[]? records;
            try { records = JsonSerializer.Deserialize<Usage[]>(File.ReadAllText(file), ActivityJson.StrictCamelCase); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            { throw new IOException("ARENA_INBOX_LEDGER_INVALID: refill ledger is unreadable; evidence is retained.", exception); }
            // Entries are keyed by item id and expiry, and a duplicate key makes the whole ledger
            // invalid rather than ambiguous.
            if (records is null || records.Any(x => x is null || !IsValid(x)) ||
                records.Select(x => (x.ItemId, x.ExpiresTicks)).Distinct().Count() != records.Length)
                throw new IOException("ARENA_INBOX_LEDGER_INVALID: refill ledger has invalid or duplicate reservations.");
            return records;
        }

        static bool IsValid(Usage usage)
        {
            // Status must be one of the five known values, TokensBefore null or non-negative, and
            // ResetId non-blank with at most 128 characters.
            bool validStatus = usage is not null && usage.ItemId > 0 &&
                usage.Tokens is 5 or 10 && usage.ExpiresTicks > 0 &&
                usage.ExpiresTicks <= DateTime.MaxValue.Ticks && usage.Status is "pending" or "complete"
                or "unknown" or "not-executed" or "retired" && usage.TokensBefore is null or >= 0 &&
                !string.IsNullOrWhiteSpace(usage.ResetId) && usage.ResetId.Length <= 128;
            return validStatus && (usage.CompletedResetId is null ||
                (!string.IsNullOrWhiteSpace(usage.CompletedResetId) && usage.CompletedResetId.Length <= 128));
        }
        public void Put(Usage usage)
        {
            if (!IsValid(usage)) throw new IOException("ARENA_INBOX_LEDGER_INVALID: refill reservation is malformed.");
            // The existing entry with the same item id and expiry is replaced, and an invalid
            // ledger makes Read throw before anything is written.
            Usage[] next = Read()
                .Where(x => x.ItemId != usage.ItemId || x.ExpiresTicks != usage.ExpiresTicks).Append(usage).ToArray();
            try
            {
                byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(next, ActivityJson.StrictCamelCase);
                // Bytes go to a temporary file flushed to disk, then replace the ledger in one
                // move, so readers see either the old or the new contents.
                using (var stream = new FileStream(file + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes);
                    stream.Flush(true);
                }
                File.Move(file + ".tmp", file, true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw new IOException("ARENA_INBOX_LEDGER_WRITE_FAILED: refill evidence could not be replaced atomically; the prior file is retained.", exception);
            }
        }
    }
}
