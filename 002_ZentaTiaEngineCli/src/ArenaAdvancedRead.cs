/*
 * Reads daily Arena quest progress from the running game client's memory. The two Try methods
 * first look in the observation for an owned category-16 quest due at the next UTC midnight. Only
 * if one is found do they read memory, and they turn expected failures into an empty list. Inspect
 * takes a fresh snapshot for a process id, checks the account, and prints classic and tag results
 * with raw objective rows as camel-case JSON, returning 0 or 1. The private Read checks the
 * client's identity and start time before and after the memory pass.
 */
namespace ZentaTia.Engine.Cli;

using System.Text.Json;
using ZentaTia.GameRead;

internal static class ArenaAdvancedRead
{
    public static IReadOnlyList<ClassicArenaObjectives.Progress> TryRead(ClientObservation observation)
    {
        var now = DateTime.UtcNow;
        // The result is null when the observation has no quests, and != true treats null like
        // false. Example: at 15:00 UTC a quest qualifies only if its deadline is 00:00 UTC the
        // next day.
        var ownedDailies = observation.Quests?.Quests.Any(
            quest => quest.CategoryId == 16
                     && ClassicArenaObjectives.Owns(quest.PrototypeId)
                     && quest.TimeDeadlineUtc == now.Date.AddDays(1));
        if (ownedDailies != true)
        {
            return [];
        }

        try
        {
            return ClassicArenaObjectives.Read(Read(observation), now);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            Console.WriteLine("Classic Arena Advanced quest read unavailable: " + exception.Message);
            return [];
        }
    }

    public static IReadOnlyList<ClassicArenaObjectives.Progress> TryReadTagMatchups(ClientObservation observation)
    {
        var now = DateTime.UtcNow;
        var ownedDailies = observation.Quests?.Quests.Any(
            quest => quest.CategoryId == 16
                     && TagArenaObjectives.OwnsMatchup(quest.PrototypeId)
                     && quest.TimeDeadlineUtc == now.Date.AddDays(1));
        if (ownedDailies != true)
        {
            return [];
        }

        try
        {
            return TagArenaObjectives.ReadMatchups(Read(observation), now);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            Console.WriteLine("Tag Arena Advanced matchup read unavailable: " + exception.Message);
            return [];
        }
    }

    public static int Inspect(int pid, long accountId)
    {
        try
        {
            // A missing snapshot state becomes an IOException, so it ends in the
            // ARENA_ADVANCED_UNAVAILABLE path.
            var observation = SnapshotPoll.Read(() => ActionSources.For(pid).Serve().Snapshot?.State
                                                      ?? throw new IOException("Raid is unavailable."),
                null, 4, 500, null);
            // A null account also fails this comparison.
            if (observation.Account?.AccountId != accountId)
            {
                throw new IOException("The account changed.");
            }
            var quests = Read(observation);
            var now = DateTime.UtcNow;
            var progress = ClassicArenaObjectives.Read(quests, now);
            var material = ClassicArenaObjectives.ReadMaterials(observation.Quests, now);
            // Raw rows for one fixed prototype due at the next UTC midnight. The value is null
            // when the observation has no quests.
            var advanced = observation.Quests?.Quests.Where(q =>
                q.CategoryId == 16 && q.PrototypeId == 5367003
                && q.TimeDeadlineUtc == now.Date.AddDays(1));
            var families = TagArenaObjectives.ReadSeries(observation.Quests, now);
            var others = TagArenaObjectives.ReadMatchups(quests, now);
            // Diagnostic projection of category-16 quests whose prototype ids fall in the
            // inclusive range, listing each objective's counts, area, victory flag and arena
            // condition.
            var diagnostic = quests.Quests.Where(q => q.CategoryId == 16
                                                   && q.PrototypeId is >= 5365000 and <= 5365007)
                .Select(q => new
                {
                    q.PrototypeId,
                    q.StateId,
                    objectives = q.Objectives.Select(o => new
                    {
                        o.CountRequired,
                        o.CountCollected,
                        o.AreaTypeId,
                        o.OnlyVictory,
                        condition = o.Arena,
                    }),
                });
            Console.WriteLine(JsonSerializer.Serialize(
                new
                {
                    classic = progress,
                    classicMaterials = material,
                    classicMaterialRows = advanced,
                    tagSeries = families,
                    tagMatchups = others,
                    objectives = diagnostic,
                },
                ActivityJson.StrictCamelCase));
            return 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or ArgumentException or InvalidOperationException)
        {
            Console.Error.WriteLine("ARENA_ADVANCED_UNAVAILABLE: " + exception.Message);
            return 1;
        }
    }

    private static QuestsSnapshot Read(ClientObservation observation)
    {
        // Loading the layout first makes a missing manifest fail before any process is opened.
        var (manifest, failure) = ArenaManifestLeg.TryLoad();
        if (manifest is null)
        {
            throw new IOException(failure ?? "The quest layout is unavailable.");
        }
        // The read needs a start time, a positive account id, a game assembly hash equal to the
        // catalog's build hash, and a resolution for the same pid. Any miss throws one
        // IOException.
        if (observation.StartedUtc is not { } startedUtc || observation.Account is not { AccountId: > 0 } account
            || observation.GameAssemblySha256 != ResourceCatalog.BuildSha256
            || ActionSources.For(observation.Pid).Resolution(startedUtc) is not { Pid: var resolvedPid } resolution
            || resolvedPid != observation.Pid)
        {
            throw new IOException("The Arena quest root is unavailable for this client.");
        }

        using var memory = new ProcessMemory(observation.Pid);
        // A creation time that differs from the observed start means the pid now belongs to a
        // different process.
        if (memory.CreationTimeFileTime() != startedUtc.ToFileTimeUtc())
        {
            throw new IOException("Raid process changed.");
        }
        // Only the discarded-sample IOException is retried, matched by its exact message. Attempts
        // 0 and 1 pause 100 ms and try again; the third failure propagates.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // Only arena conditions are read; the other condition families are switched off.
                var read = new QuestsReader(memory).Read(
                    resolution.AnchorSlot,
                    manifest,
                    observation.GameAssemblySha256,
                    readFactionWarsConditions: false,
                    readDungeonConditions: false,
                    readDemonLordConditions: false,
                    accountId: account.AccountId,
                    readArenaConditions: true);
                // Checked again because the process could have been replaced during the read.
                if (memory.CreationTimeFileTime() != startedUtc.ToFileTimeUtc())
                {
                    throw new IOException("Raid process changed during the quest read.");
                }
                return read;
            }
            catch (IOException exception) when (
                attempt < 2
                && exception.Message == "Game state changed during the sample; discarded. Take a fresh sample.")
            {
                Thread.Sleep(100);
            }
        }
    }
}
