/*
 * Reads weekly clan boss state for one account from a running game process and prints it as
 * camel-case JSON. Inspect wraps Read: it returns 0 after printing, or 1 with a message on stderr
 * for I/O, access, invalid-operation or argument failures. Read polls for a validated snapshot and
 * checks its account, build hash and process. It then picks a quest layout and reads quests, boss
 * state and optional battle views from the same process memory. Afterwards it rechecks the process
 * creation time and the UTC day, so a restart or a midnight rollover during the read fails instead
 * of mixing data.
 */
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

internal static class WeeklyClanBossAdvancedRead
{
    private const string Raid1200BuildSha256 = "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db";

    internal static int Inspect(int pid, long accountId)
    {
        try
        {
            Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(Read(pid, accountId), ActivityJson.StrictCamelCase));
            return 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            Console.Error.WriteLine("WEEKLY_CLAN_BOSS_INSPECT_UNAVAILABLE: " + exception.Message);
            return 1;
        }
    }

    private static object Read(int pid, long accountId)
    {
        var source = ActionSources.For(pid);
        // Polls up to 4 times, 500 ms apart, and a missing snapshot surfaces as an IOException.
        var observation = SnapshotPoll.Read(
            () => source.Serve().Snapshot?.State ??
                throw new IOException("No fresh weekly clan boss snapshot is available."),
            null,
            attempts: 4,
            delayMilliseconds: 500);
        // The snapshot must be validated and match the requested account. Its build hash must be
        // one of the two accepted ones, and its start time must resolve to the same pid.
        if (observation is not
            {
                Status: "candidate-state-validated",
                StartedUtc: { } observedStartedUtc,
                Account: { AccountId: var observedAccountId },
                GameAssemblySha256: { } observedBuildSha256,
            } || accountId != observedAccountId ||
            (observedBuildSha256 != Raid1200BuildSha256 && observedBuildSha256 != ResourceCatalog.BuildSha256) ||
            source.Resolution(observedStartedUtc) is not { } resolution || resolution.Pid != pid)
            throw new IOException("The weekly clan boss account, process or build is unavailable.");
        // The Raid1200 build uses a built-in layout, while the other accepted build loads a
        // manifest whose failure message is thrown below.
        var (manifest, manifestUnavailable) = observedBuildSha256 == Raid1200BuildSha256
            ? (ClientReader.Raid1200Layout, (string?)null)
            : ArenaManifestLeg.TryLoad();
        if (manifest is null)
            throw new IOException(manifestUnavailable ?? "The quest layout is unavailable.");
        using var memory = new ProcessMemory(pid);
        // Comparing creation times catches a pid that now belongs to a different process.
        if (memory.CreationTimeFileTime() != observedStartedUtc.ToFileTimeUtc())
            throw new IOException("The weekly clan boss process changed before the read.");
        var startDay = DateTime.UtcNow.Date;
        var questSnapshot = new QuestsReader(memory).Read(
            resolution.AnchorSlot,
            manifest,
            observedBuildSha256,
            readFactionWarsConditions: false,
            readDungeonConditions: false,
            readDemonLordConditions: false,
            accountId: accountId);
        var snapshot = new WeeklyClanBossReader(memory).Read(
            resolution.AnchorSlot,
            observedBuildSha256,
            accountId);
        var views = (WeeklyClanBossViews?)null;
        string? battleViewsUnavailable = null;
        // Battle views are optional, so an IOException becomes viewsError instead of failing the
        // read.
        try
        {
            views = new WeeklyClanBossBattleReader(memory, new ClassLocator(memory)).Read(observedBuildSha256);
        }
        catch (IOException exception)
        {
            battleViewsUnavailable = exception.Message;
        }
        // A count mismatch means the quest list was only partly read.
        if (questSnapshot.TotalCount != questSnapshot.Quests.Count ||
            DateTime.UtcNow.Date != startDay ||
            memory.CreationTimeFileTime() != observedStartedUtc.ToFileTimeUtc())
        {
            throw new IOException("Weekly clan boss preflight lost the account, process or UTC day.");
        }
        // For a read on UTC day D, only quests of category 16 with the listed prototypes and a
        // deadline of D+1 00:00 UTC are kept.
        var quests = questSnapshot.Quests.Where(static quest =>
            quest.CategoryId == 16 &&
            quest.PrototypeId is 5363004 or 5363005 or 5369000 or 5369003)
            .Select(QuestStateObservation.FromReader)
            .Where(quest => quest.TimeDeadlineUtc == startDay.AddDays(1))
            .ToArray();
        return new
        {
            objectives = quests,
            state = snapshot,
            views,
            viewsError = battleViewsUnavailable,
        };
    }
}
