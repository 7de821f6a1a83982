/*
 * Prints one JSON observation of the Abyss Devourer raid for a single account in a running game
 * process, or a one-line error with exit code 1. A client snapshot is validated against the
 * expected status, account, build hash and process before memory is opened. Quests and raid state
 * are then read from the same anchor slot. The process start time and UTC day are checked again
 * afterwards, so the output never spans a process restart or a day boundary.
 */
using System.Text.Json;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>Read-only Abyss Devourer observation from one stable process and UTC-day snapshot.</summary>
internal static class AbyssDevourerAdvancedRead
{
    /// <summary>Prototype of the per-account Abyss Devourer quest.</summary>
    internal const int QuestPrototype = 5369006;

    /// <summary>
    /// The snapshot state and both memory readers are all tied to this one build hash.
    /// </summary>
    private const string GameAssemblySha256 = "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db";

    internal static int Inspect(int pid, long accountId)
    {
        try
        {
            ClientSnapshotSource snapshots = ActionSources.For(pid);
            // A missing snapshot or state throws inside the delegate, so the poll sees a failure
            // rather than a null.
            ClientObservation state = SnapshotPoll.Read(() => snapshots.Serve().Snapshot?.State ??
                throw new IOException("No fresh Abyss Devourer snapshot is available."));
            // Every condition must hold, including a resolved process whose pid matches the one
            // requested.
            if (state is null ||
                state.Status != "candidate-state-validated" ||
                state.StartedUtc is not { } startedUtc ||
                state.Account is null ||
                state.GameAssemblySha256 != GameAssemblySha256 ||
                state.Account.AccountId != accountId ||
                snapshots.Resolution(startedUtc) is not { } resolution ||
                resolution.Pid != pid)
            {
                throw new IOException("The Abyss Devourer account, process or build is unavailable.");
            }

            using ProcessMemory memory = new(pid);
            // A creation time that differs from the snapshot's start time means the pid now
            // belongs to a different process.
            if (memory.CreationTimeFileTime() != startedUtc.ToFileTimeUtc())
            {
                throw new IOException("The Abyss Devourer process changed before the read.");
            }

            // The day is captured before the reads so that a midnight crossing during them is
            // detected below.
            var day = DateTime.UtcNow.Date;
            QuestsSnapshot quests = new QuestsReader(memory).Read(
                resolution.AnchorSlot,
                ClientReader.Raid1200Layout,
                GameAssemblySha256,
                readFactionWarsConditions: false,
                readDungeonConditions: false,
                readDemonLordConditions: false,
                accountId: accountId);
            AbyssDevourerObservation expedition = new AbyssDevourerReader(memory).Read(
                resolution.AnchorSlot,
                GameAssemblySha256,
                accountId);
            var checkedUtc = DateTime.UtcNow;
            // A count mismatch means the quest list was only partly read.
            if (quests.TotalCount != quests.Quests.Count ||
                day != checkedUtc.Date ||
                memory.CreationTimeFileTime() != startedUtc.ToFileTimeUtc())
            {
                throw new IOException("Abyss Devourer preflight lost the account, process or UTC day.");
            }

            // For a read on day D, only quests whose deadline is exactly D+1 at 00:00 UTC are
            // kept.
            QuestStateObservation[] devourerQuests = [.. quests.Quests
                .Where(row => row.CategoryId.GetValueOrDefault() == 16 && row.PrototypeId == QuestPrototype)
                .Select(QuestStateObservation.FromReader)
                .Where(row => row.TimeDeadlineUtc == day.AddDays(1))];
            // A null phase counts as closed.
            var gateOpen = expedition.Phase?.IsOpenAt(checkedUtc) == true;
            ViewIdentity[]? expeditionViews = state.Views?
                .Where(view => view.Key is >= 2550 and <= 2563 or 3043)
                .ToArray();
            Console.WriteLine(JsonSerializer.Serialize(
                new
                {
                    capturedUtc = checkedUtc,
                    raidOpen = gateOpen,
                    state = expedition,
                    quests = devourerQuests,
                    views = expeditionViews,
                    state.ViewsError
                },
                ActivityJson.StrictCamelCase));
            return 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            Console.Error.WriteLine($"ABYSS_DEVOURER_INSPECT_UNAVAILABLE: {exception.Message}");
            return 1;
        }
    }
}
