/*
 * Records an explicit review of one account's low-damage hold at a difficulty from 0 to 5. Run
 * polls the client and requires a start time, a matching account id and the admitted build hash.
 * It then calls Review with the current UTC time. Review first writes a JSON marker file through a
 * temporary file and rename, then asks the ledger to clear the hold. If clearing fails, it deletes
 * the marker. Exit codes are 0 for success, 1 when unavailable and 2 for invalid arguments.
 */
using System.Text.Json;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>Durable, explicit clearing of a low-damage hold under the current shared account identity.</summary>
internal static class DemonLordReviewCli
{
    public static int Run(int pid, long accountId, int difficulty, string directory)
    {
        // Invalid arguments return 2 before the client is touched.
        if (accountId <= 0 || difficulty is < 0 or > 5 || string.IsNullOrWhiteSpace(directory)) return 2;
        var source = ActionSources.For(pid);
        // ChannelException is caught only here, not in Review.
        try
        {
            // With a null log, polling attempts print nothing.
            ClientObservation observation = SnapshotPoll.Read(ReadObservation, log: null);
            AccountState account = ReadAccount(observation);
            return Review(directory, accountId, difficulty, account, DateTime.UtcNow);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException
            or JsonException or InvalidOperationException or ArgumentException or ChannelException)
        {
            Console.Error.WriteLine($"DEMON_LORD_REVIEW_UNAVAILABLE: {exception.Message}");
            return 1;
        }
        ClientObservation ReadObservation()
        {
            var outcome = source.Serve();
            SnapshotRouter.ServeSnapshot? snapshot = outcome.Gone ? null : outcome.Snapshot;
            if (snapshot == null) throw new IOException("The client is unavailable.");
            return snapshot.State;
        }
        AccountState ReadAccount(ClientObservation observation)
        {
            AccountState? account = observation.StartedUtc.HasValue ? observation.Account : null;
            if (account == null || account.AccountId != accountId || observation.GameAssemblySha256 != ResourceCatalog.BuildSha256)
                throw new IOException("Demon Lord client account, process, build or read state is unavailable.");
            return account;
        }
    }

    /// <summary>
    /// Review repeats the argument checks because it can be called directly, and it takes the
    /// review time as a parameter.
    /// </summary>
    internal static int Review(string directory, long accountId, int difficulty, AccountState account, DateTime reviewedAtUtc)
    {
        if (accountId <= 0 || difficulty is < 0 or > 5 || string.IsNullOrWhiteSpace(directory)) return 2;
        try
        {
            // The ledger is opened before the marker is written, so a ledger that cannot be opened
            // leaves no marker.
            using var ledger = new DemonLordFight.Ledger(directory, accountId);
            // For account 42, this gives 42.demon-lord-review.json and
            // 42.demon-lord-review.json.tmp.
            string path = Path.Combine(directory, $"{accountId}.demon-lord-review.json"), temp = path + ".tmp";
            try
            {
                string marker = JsonSerializer.Serialize(new { accountId, difficulty, reviewedAtUtc = reviewedAtUtc.ToString("O") },
                    new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
                using (var stream = File.Create(temp)) using (var writer = new StreamWriter(stream))
                { writer.Write(marker); writer.Flush(); stream.Flush(flushToDisk: true); }
                // A later review overwrites the previous marker for this account, whatever its
                // difficulty.
                File.Move(temp, path, overwrite: true);
            }
            catch
            {
                // Any write failure removes the temp file and replaces the original error with a
                // generic IOException.
                try { File.Delete(temp); } catch { }
                throw new IOException("Demon Lord review marker could not be written.");
            }
            try { ledger.ReviewLowDamage(difficulty, account); }
            catch { try { File.Delete(path); } catch { } throw; }
            Console.WriteLine($"DEMON_LORD_REVIEW_OK: difficulty {difficulty} reviewed; key hold cleared, failed result and history preserved; no replay.");
            return 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException
            or JsonException or InvalidOperationException or ArgumentException)
        {
            Console.Error.WriteLine($"DEMON_LORD_REVIEW_UNAVAILABLE: {exception.Message}");
            return 1;
        }
    }
}
