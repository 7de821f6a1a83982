/*
 * Guards gem-paid arena refills with reservation files on disk, so a purchase whose outcome was
 * lost is neither repeated nor forgotten. Refill inspects the shop quote and reconciles earlier
 * reservations against it. It then writes a pending reservation named after the account, reset and
 * tier, calls the purchase, and reconciles again with the returned quote. Reconcile reads the
 * account's reservations and compares each pending one with the current quote through Classify; it
 * then marks it confirmed, archives it under a new name, or leaves it held. Unreadable or misnamed
 * files surface as an IOException rather than being skipped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace ZentaTia.Engine;

public static class TagArenaShop
{
    /// <summary>
    /// Highest tier count a quote may report. At this count Prices has no next entry, so
    /// IsValidQuote accepts any positive price. It also scales the 4096-file cap in
    /// ReadReservations.
    /// </summary>
    public const int MaxRefills = 8;
    public const string PurchaseUnknown = "TAG_ARENA_SHOP_PURCHASE_UNKNOWN";
    public const string ReservationInvalid = "TAG_ARENA_SHOP_RESERVATION_INVALID";

    /// <summary>
    /// Indexed by the number already purchased in the reset: a quote with Purchased 2 must carry
    /// Price 50.
    /// </summary>
    private static readonly int[] Prices = { 15, 40, 50, 60, 70, 80, 90, 100 };
    public enum Reconciliation { None, Confirmed, NotExecuted, Unknown, Retired }

    public sealed record Quote(
        int OfferId,
        int Price,
        int Purchased,
        string ResetId,
        int Gems,
        int Tokens);

    /// <summary>
    /// Status is "pending" until a later quote proves the debit, then "confirmed";
    /// IsValidReservation rejects any other value.
    /// </summary>
    private sealed record StoredReservation(Quote Quote, string Status);
    private sealed record ReservationFile(string Path, StoredReservation Stored);

    /// <summary>
    /// Accepts only a canonical decimal tick count of a whole day. NumberStyles.None bars signs and
    /// spaces, and the round-trip comparison bars leading zeros. So "864000000000" passes, while
    /// "0864000000000" and "864000000001" fail.
    /// </summary>
    internal static bool IsReset(string value)
    {
        long ticks;
        return long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture,
                   out ticks)
               && ticks > 0 && ticks <= DateTime.MaxValue.Ticks
               && ticks % TimeSpan.TicksPerDay == 0
               && value == ticks.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Purchased must lie in 0..MaxRefills, and below the cap Price must equal Prices[Purchased].
    /// The bounds are checked before the index, so Prices is never indexed out of range.
    /// </summary>
    private static bool IsValidQuote([NotNullWhen(true)] Quote? quote) =>
        quote is { OfferId: > 0, Price: > 0, Purchased: >= 0 }
        and var valid && valid.Purchased <= MaxRefills && IsReset(valid.ResetId) &&
        valid.Gems >= 0 && valid.Tokens >= 0 &&
        (valid.Purchased == MaxRefills || valid.Price == Prices[valid.Purchased]);

    /// <summary>
    /// A quote is only reserved, and in Refill only bought, when it shows no tokens yet and at
    /// least Price gems.
    /// </summary>
    private static bool IsValidReservation([NotNullWhen(true)] StoredReservation? stored) =>
        stored is { Status: "pending" or "confirmed" } valid && IsValidQuote(valid.Quote) &&
        valid.Quote.Tokens == 0 && valid.Quote.Gems >= valid.Quote.Price;

    /// <summary>
    /// Combines per-file results: Unknown is never replaced, Confirmed and NotExecuted replace each
    /// other in file order, and Retired only replaces None. An IOException from ReadReservations is
    /// not caught here.
    /// </summary>
    public static Reconciliation Reconcile(
        Quote? current, string root, long accountId, Action<string>? log = null)
    {
        var files = ReadReservations(root, accountId);
        // With no reservations the current quote is never consulted, so an unreadable quote only
        // matters when evidence exists.
        if (files.Count == 0) return Reconciliation.None;
        if (!IsValidQuote(current))
        {
            log?.Invoke($"{PurchaseUnknown}: current quote is unreadable; " +
                        "every reservation stays held.");
            return Reconciliation.Unknown;
        }

        var outcome = Reconciliation.None;
        foreach (var file in files)
        {
            var before = file.Stored.Quote;
            // Confirmed files stay on disk as history and are never archived; they are only
            // checked for contradiction.
            if (file.Stored.Status == "confirmed")
            {
                // Durable history has no action id. Refuse to release a
                // repeated or ambiguous purchase into the next shop calculation.
                if (current.ResetId == before.ResetId &&
                    (current.Purchased <= before.Purchased ||
                     current.OfferId != before.OfferId))
                {
                    // Example: a confirmed tier 1 in the same reset needs a current quote on the
                    // same offer with Purchased of at least 2; Purchased 1 holds spending.
                    log?.Invoke($"{PurchaseUnknown}: confirmed purchase history " +
                                "contradicts the current reset, offer or purchase " +
                                "count; spending stays held.");
                    outcome = Reconciliation.Unknown;
                }
                continue;
            }

            var classified = Classify(before, current);
            if (classified == Reconciliation.Retired)
            {
                // A failed archive leaves the file in place and marks the run Unknown, so the next
                // call reads it again.
                if (!Archive(file.Path, "retired", log)) outcome = Reconciliation.Unknown;
                else
                {
                    log?.Invoke("TAG_ARENA_SHOP_RESERVATION_RETIRED: " +
                                $"reset={before.ResetId}, offer={before.OfferId}, " +
                                $"tier={before.Purchased} belongs to a previous reset; " +
                                "only that tier was released.");
                    if (outcome == Reconciliation.None) outcome = Reconciliation.Retired;
                }
            }
            else if (classified == Reconciliation.Unknown)
            {
                log?.Invoke($"{PurchaseUnknown}: reset={before.ResetId}, " +
                            $"offer={before.OfferId}, tier={before.Purchased} " +
                            "has no decisive quote evidence.");
                // The file is left untouched, so every later call reclassifies it until a quote
                // decides it.
                outcome = Reconciliation.Unknown;
            }
            else if (classified == Reconciliation.NotExecuted)
            {
                if (!Archive(file.Path, "not-executed", log))
                    outcome = Reconciliation.Unknown;
                else
                {
                    log?.Invoke("TAG_ARENA_SHOP_RECONCILED_NOT_EXECUTED: " +
                                $"reset={before.ResetId}, offer={before.OfferId}, " +
                                $"tier={before.Purchased} is unchanged; only that " +
                                "tier was released.");
                    if (outcome != Reconciliation.Unknown)
                        outcome = Reconciliation.NotExecuted;
                }
            }
            else
            {
                try
                {
                    // Rewrites the same file with status confirmed, so later runs only check it
                    // for contradiction instead of classifying it.
                    WriteReservation(
                        file.Path,
                        file.Stored with { Status = "confirmed" },
                        overwrite: true);
                    log?.Invoke("TAG_ARENA_SHOP_RECONCILED_CONFIRMED: " +
                                $"reset={before.ResetId}, offer={before.OfferId}, " +
                                $"tier={before.Purchased}, exact debit=" +
                                $"{before.Price} gems, tokens=10.");
                    LogSummary(before, log);
                    if (outcome != Reconciliation.Unknown)
                        outcome = Reconciliation.Confirmed;
                }
                catch (IOException ex)
                {
                    // The file stays pending and could be classified again later, hence Unknown.
                    log?.Invoke(ReservationInvalid + ": confirmed purchase " +
                                "evidence could not be updated; the pending " +
                                "reservation is retained. " + ex.Message);
                    outcome = Reconciliation.Unknown;
                }
            }
        }
        return outcome;
    }

    /// <summary>
    /// Buys at most one refill while fewer than <paramref name="limit"/> were bought in this reset.
    /// Earlier reservations are reconciled first and an unresolved one holds spending; the quote is
    /// reserved as pending before the purchase, and only the reply reconciling it as confirmed
    /// returns true. Anything else leaves the reservation for a later reconciliation.
    /// </summary>
    public static bool Refill(string root, long accountId, int limit, Func<Quote> inspect,
        Func<Quote, Quote> purchase, Action validateIdentity, Action<string> log)
    {
        // Called before inspection and again just before the purchase, bracketing the reservation
        // write.
        validateIdentity();
        // The inspected quote doubles as the candidate reservation; reconciling it first resolves
        // leftovers from an earlier lost reply, or stops here.
        var before = new StoredReservation(inspect(), "pending");
        if (Reconcile(before.Quote, root, accountId, log) == Reconciliation.Unknown) return false;
        // Example: Purchased 2, Price 50 and 45 gems fails IsValidReservation; with limit 2 the
        // count alone stops the buy.
        if (!IsValidReservation(before) || before.Quote.Purchased >= limit)
        {
            log($"Tag Arena: no gem refill is bought ({before.Quote.Purchased} of at most {limit} bought in this " +
                $"reset, {before.Quote.Gems} gems, {before.Quote.Tokens} tokens).");
            return false;
        }
        // Written before the purchase, so a lost reply still leaves evidence. With overwrite
        // false, an existing file for this reset and tier makes the move fail as an IOException.
        WriteReservation(Path.Combine(root, $"{accountId}.shop-{before.Quote.ResetId}-{before.Quote.Purchased}.json"),
            before, overwrite: false);
        validateIdentity();
        // This pass also sees the file just written. It is confirmed only if the returned quote
        // shows one more purchase, gems lowered by exactly Price, and 10 tokens.
        return Reconcile(purchase(before.Quote), root, accountId, log) == Reconciliation.Confirmed;
    }

    /// <summary>
    /// Worked case: before has Purchased 1, Price 40, Gems 100 and Tokens 0. A quote with the same
    /// reset and offer, Purchased 2, Gems 60 and Tokens 10 is Confirmed. A quote equal in all six
    /// fields is NotExecuted. A different reset is Retired whatever the other fields say.
    /// </summary>
    private static Reconciliation Classify(Quote before, Quote current)
    {
        if (current.ResetId != before.ResetId) return Reconciliation.Retired;
        if (current.OfferId != before.OfferId) return Reconciliation.Unknown;
        if (current == before) return Reconciliation.NotExecuted;
        if (current.Purchased != before.Purchased + 1 ||
            current.Gems != before.Gems - before.Price ||
            current.Tokens != 10)
        {
            return Reconciliation.Unknown;
        }
        return Reconciliation.Confirmed;
    }

    /// <summary>
    /// Every matching file must parse, validate and be named after its own reset and tier;
    /// otherwise the whole read throws rather than dropping held evidence.
    /// </summary>
    private static IReadOnlyList<ReservationFile> ReadReservations(
        string root, long accountId)
    {
        if (accountId < 1) throw new ArgumentOutOfRangeException(nameof(accountId));
        Directory.CreateDirectory(root);
        var prefix = accountId + ".shop-";
        var result = new List<ReservationFile>();
        foreach (var path in Directory.EnumerateFiles(root, prefix + "*.json"))
        {
            StoredReservation? stored;
            string name;
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    throw new JsonException("Reservation must be an object.");
                // A file without a quote member is read as a bare Quote and treated as pending.
                stored = document.RootElement.TryGetProperty("quote", out _)
                    ? document.RootElement.Deserialize<StoredReservation>(
                        ActivityJson.StrictCamelCase)
                    : new StoredReservation(
                        document.RootElement.Deserialize<Quote>(
                            ActivityJson.StrictCamelCase)!,
                        "pending");
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or JsonException)
            {
                throw new IOException($"{ReservationInvalid}: " +
                                      $"{Path.GetFileName(path)} is unreadable; " +
                                      "evidence is retained.",
                                      exception);
            }
            if (!IsValidReservation(stored))
                throw new IOException($"{ReservationInvalid}: " +
                                      $"{Path.GetFileName(path)} has an invalid " +
                                      "quote or status.");
            // Example: account 7, reset 864000000000, tier 3 must be named
            // 7.shop-864000000000-3.json.
            name = prefix + stored.Quote.ResetId + "-" +
                   stored.Quote.Purchased + ".json";
            if (Path.GetFileName(path) != name)
                throw new IOException($"{ReservationInvalid}: " +
                                      $"{Path.GetFileName(path)} does not match " +
                                      "its quote identity.");
            result.Add(new ReservationFile(path, stored));
            // Caps the scan at MaxRefills * 512 = 4096 files.
            if (result.Count > MaxRefills * 512)
                throw new IOException($"{ReservationInvalid}: shop history exceeds " +
                                      "its bound.");
        }
        return result;
    }

    private static void WriteReservation(
        string path, StoredReservation stored, bool overwrite = true)
    {
        try
        {
            // The data goes to a sibling .tmp file flushed to disk, then is moved over the target,
            // so the target holds either its old content or the full new content.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(
                stored, ActivityJson.StrictCamelCase);
            using (var file = new FileStream(
                path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
            {
                file.Write(bytes);
                file.Flush(flushToDisk: true);
            }
            File.Move(path + ".tmp", path, overwrite);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            throw new IOException($"{ReservationInvalid}: could not atomically " +
                                  $"write {Path.GetFileName(path)}; existing " +
                                  "evidence is retained.",
                                  exception);
        }
    }

    /// <summary>
    /// The new name ends in the outcome instead of .json, so later scans skip the file while it
    /// stays on disk as history.
    /// </summary>
    private static bool Archive(string path, string outcome, Action<string>? log)
    {
        try
        {
            File.Move(path, path + $".{Guid.NewGuid():N}.{outcome}");
            log?.Invoke("TAG_ARENA_SHOP_HISTORY_RETAINED: " +
                        Path.GetFileName(path) + $" -> {outcome}.");
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            log?.Invoke($"{ReservationInvalid}: could not archive " +
                        $"{Path.GetFileName(path)}: {exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// Reports the reservation's price as the gem debit, with the 10 tokens that Classify requires.
    /// </summary>
    private static void LogSummary(Quote before, Action<string>? log) =>
        log?.Invoke(ActionSummary.Format(new
        {
            kind = "tag-arena-shop-refill",
            gems = before.Price,
            tokens = 10,
            resetId = before.ResetId
        }));
}
