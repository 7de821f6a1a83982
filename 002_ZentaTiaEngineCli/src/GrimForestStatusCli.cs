/*
 * Prints or returns one JSON status for a single account's Grim Forest, read from a live client
 * process. Run first polls the snapshot source for the client's start time. Build then refuses to
 * answer until a resolution exists for that start time. Read cross-checks the pid, the account and
 * the process lifetime around two direct memory reads, then merges them with hold ledgers from the
 * history root and with any visible choice popups. Every expected failure becomes a JSON error
 * whose code comes from the exception message's prefix. Run turns the result into an exit code,
 * while Observe returns only the bytes.
 */
using System.ComponentModel;
using System.Text;
using System.Text.Json;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// --grim-forest-status and the observer's grim-forest route: one read-only JSON status of an
/// account's Grim Forest. It opens no channel, dispatches nothing and writes nothing; the
/// durable holds come from the history root.
/// </summary>
internal static class GrimForestStatusCli
{
    internal sealed record Arguments(int Pid, long AccountId, string HistoryRoot);

    internal static bool TryParseArguments(string[] args, out Arguments? parsed)
    {
        parsed = null;
        // Exactly four tokens are accepted, the account id must be a positive long and the history
        // root must not be blank. For example, `--grim-forest-status 4120 77 D:\h` parses, but an
        // account of 0 or a fifth token fails.
        if (args.Length != 4 || args[0] != "--grim-forest-status"
            || !PidGrammar.TryParse(args[1], out int pid)
            || !long.TryParse(args[2], out long accountId) || accountId <= 0
            || string.IsNullOrWhiteSpace(args[3]))
            return false;
        // parsed stays null on every failing path, so callers can rely on it only when true is
        // returned.
        parsed = new Arguments(pid, accountId, args[3]);
        return true;
    }

    /// <summary>Prints the status object on stdout. Exit 0, or 1 when it is unavailable.</summary>
    public static int Run(Arguments args)
    {
        var source = ActionSources.For(args.Pid);
        DateTime? started = null;
        try
        {
            // The lambda throws when no snapshot state is served, so an empty client surfaces with
            // its own code. Only StartedUtc is kept, and it may be null, in which case Build
            // answers NOT_WARM.
            started = SnapshotPoll.Read(() => source.Serve().Snapshot?.State
                ?? throw new IOException("GRIM_FOREST_SNAPSHOT_UNAVAILABLE: the client has no fresh snapshot.")).StartedUtc;
        }
        catch (Exception e) when (IsUnavailable(e))
        {
            // A failure here skips Build and prints the same error shape that Build would produce.
            Console.WriteLine(Encoding.UTF8.GetString(Unavailable(e)));
            return 1;
        }
        // The body is printed even when ok is false; only the exit code tells the two apart.
        var (body, ok) = Build(source, started, args);
        Console.WriteLine(Encoding.UTF8.GetString(body));
        return ok ? 0 : 1;
    }

    /// <summary>The observer's answer for one account of the client it has validated.</summary>
    internal static byte[] Observe(ClientSnapshotSource source, DateTime? started, Arguments args)
        => Build(source, started, args).Body;

    /// <summary>
    /// Exceptions that IsUnavailable rejects are not caught here and propagate to the caller.
    /// </summary>
    private static (byte[] Body, bool Ok) Build(ClientSnapshotSource source, DateTime? started, Arguments args)
    {
        // Answer only once the read session has validated this exact process instance.
        if (started is null || source.Resolution(started.Value) is not { } resolution)
            return (SnapshotServer.Error("GRIM_FOREST_STATUS_NOT_WARM", "Waiting for the observer's first validated read."), false);
        try
        {
            // The anonymous object from Read is serialized with the shared strict camel-case
            // options, so its property names become camelCase.
            return (JsonSerializer.SerializeToUtf8Bytes(Read(source, resolution, args), ActivityJson.StrictCamelCase), true);
        }
        catch (Exception e) when (IsUnavailable(e))
        {
            return (Unavailable(e), false);
        }
    }

    private static object Read(ClientSnapshotSource source, ClientResolutionState resolution, Arguments args)
    {
        // The snapshot is read again here instead of reusing the one Run polled, so the checks
        // below run against current state.
        var snapshot = source.Serve().Snapshot?.State
            ?? throw new IOException("GRIM_FOREST_SNAPSHOT_UNAVAILABLE: the client has no fresh snapshot.");
        if (resolution.Pid != args.Pid)
            throw new IOException("GRIM_FOREST_PROCESS_CHANGED: the resolution state belongs to another process.");
        // Admit returns either null or a refusal message. That message becomes the exception text,
        // and its prefix can become the error code through Unavailable.
        if (GrimForestFootprintCli.Admit(snapshot, args.AccountId, resolution.ProcessStartedUtc) is { } refusal)
            throw new IOException(refusal);
        var module = snapshot.Modules.FirstOrDefault(m => m.Name.Equals("GameAssembly.dll", StringComparison.OrdinalIgnoreCase))
            ?? throw new IOException("GRIM_FOREST_GAME_MODULE_MISSING: GameAssembly.dll is not in the snapshot.");
        var digest = snapshot.GameAssemblySha256;
        // The start time is converted to FILETIME so it can be compared with the creation time
        // that ProcessMemory reports.
        var lifetime = resolution.ProcessStartedUtc.ToFileTimeUtc();
        using var memory = new ProcessMemory(args.Pid);
        // This check runs both before and after the two memory reads, so a pid taken over by a new
        // process during the read is refused.
        if (memory.CreationTimeFileTime() != lifetime)
            throw new IOException("GRIM_FOREST_PROCESS_CHANGED: the process lifetime changed during the read.");
        // Both readers share one memory handle, anchor slot and assembly digest.
        var model = new GrimForestReader(memory).Read(resolution.AnchorSlot, module.Base, digest);
        var account = new AccountReader(memory).Read(resolution.AnchorSlot, gameAssemblyDigest: digest);
        // The account must match three ways: the account read, the model read and the requested
        // id.
        if (account.AccountId != model.AccountId || model.AccountId != args.AccountId)
            throw new IOException("GRIM_FOREST_ACCOUNT_CHANGED: the account changed between the model and account reads.");
        if (memory.CreationTimeFileTime() != lifetime)
            throw new IOException("GRIM_FOREST_PROCESS_CHANGED: the process lifetime changed during the read.");

        // Boss and uncertain holds come from durable files under the history root, not from
        // process memory.
        var holds = new GrimForestBossHoldLedger(args.HistoryRoot, args.AccountId).Read();
        // Only boss holds stamped with today's UTC day number are reported; older ones are
        // filtered out below.
        var today = GrimForestEnergyLedger.DayNumber(DateTimeOffset.UtcNow);
        // A live choice hold is a visible popup the daily run holds on rather than dismisses.
        var choiceHolds = (snapshot.Views ?? [])
            .Where(view => view.Visibility == 1
                && GrimForestGateEvaluator.EvaluatePopup(GrimForestDailyCli.ClassifyChoiceContext(view.ContextClass)).Decision
                    == GrimForestPopupDecision.HoldChoicePopup)
            .Select(view => view.ContextClass)
            .Distinct()
            .ToArray();
        // completed is null, not 0, when a difficulty has no progress list. uncertainHolds are
        // reported without any day filter.
        return new
        {
            accountId = model.AccountId,
            model.RotationRevision,
            model.ProgressRevision,
            model.DistortedEnergy,
            difficulties = model.Difficulties.Select(difficulty =>
            {
                // Gates are derived per difficulty from the same model and account that passed the
                // identity checks.
                var gates = GrimForestDailyCli.DeriveGates(model, account, null, difficulty.DifficultyId);
                return new
                {
                    difficulty.DifficultyId,
                    grimCrowns = gates.GrimCrownsObserved,
                    leshunDefeated = gates.LeshunDefeated,
                    completed = difficulty.Progress?.Count(progress => progress.Completed),
                    slots = difficulty.Slots.Count,
                };
            }).ToArray(),
            bossHolds = holds.Bosses.Where(boss => boss.Held && boss.Day == today)
                .Select(boss => new { boss.DifficultyId, boss.BossKey, boss.ConsecutiveDefeats }).ToArray(),
            uncertainHolds = holds.UncertainHolds
                .Select(hold => new { hold.DifficultyId, hold.SlotId, hold.Action, hold.Reason }).ToArray(),
            choiceHolds,
        };
    }

    /// <summary>
    /// Any other exception type propagates out of Build and Run uncaught.
    /// </summary>
    private static bool IsUnavailable(Exception error)
        => error is IOException or InvalidOperationException or ArgumentException or UnauthorizedAccessException
            or Win32Exception;

    /// <summary>The message's own code prefix names the error; otherwise it is GRIM_FOREST_STATUS_UNAVAILABLE.</summary>
    private static byte[] Unavailable(Exception error)
    {
        // For "GRIM_FOREST_PROCESS_CHANGED: the ..." the prefix is entirely uppercase letters and
        // underscores, so it becomes the code. "Access is denied." has no colon, and "Path: x"
        // contains lowercase letters, so both fall back to GRIM_FOREST_STATUS_UNAVAILABLE. A
        // leading colon, at index 0, also falls back.
        var separator = error.Message.IndexOf(':');
        var prefix = separator > 0 ? error.Message[..separator] : "";
        var code = prefix.Length > 0 && prefix.All(c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c) || c == '_')
            ? prefix
            : "GRIM_FOREST_STATUS_UNAVAILABLE";
        // The full message, including its prefix, is kept as the error text.
        return SnapshotServer.Error(code, error.Message);
    }
}
