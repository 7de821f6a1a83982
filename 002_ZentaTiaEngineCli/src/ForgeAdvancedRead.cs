/*
 * Reads quest and forge data from a running game process in one attach and prints it as a single
 * camelCase JSON object on standard output. It polls a validated snapshot, loads the quest layout,
 * and checks status, account, start time, pinned build digest and resolved pid before opening
 * process memory. Quests and ingredient sets are read from the same anchor slot, while the relic
 * quote is optional and its read failure is reported inside the JSON instead of aborting. IO,
 * access, argument and invalid-operation failures print a FORGE_ADVANCED_UNAVAILABLE line on
 * standard error and return 1; success returns 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

// Aggregated read for the Relic Forge page: the live onDemand-quest inventory
// and the per-rarity unlocked ingredient sets, in ONE attach. Refuses on
// anything short of the proven process, build, slot, account or complete
// quest read.
internal static class ForgeAdvancedRead
{
    public static int Inspect(int pid, long accountId)
    {
        try
        {
            var source = ActionSources.For(pid);
            // A missing snapshot or state is turned into an IOException instead of a null result.
            var initial = SnapshotPoll.Read(() => source.Serve().Snapshot?.State
                              ?? throw new System.IO.IOException("Raid is unavailable."), null, 4, 500, null);
            var (manifest, layoutFound) = ArenaManifestLeg.TryLoad();
            if (manifest is null)
                throw new System.IO.IOException(layoutFound ?? "The quest layout is unavailable.");
            if (initial.Status != "candidate-state-validated"
                || initial.Account?.AccountId != accountId
                || initial.StartedUtc is not DateTime observationStart
                || initial.GameAssemblySha256 != ActionBuild.PinnedDigest
                || source.Resolution(observationStart) is not { } resolution || resolution.Pid != pid)
                throw new System.IO.IOException("The Forge quest account, process or build is unavailable.");
            using var process = new ProcessMemory(pid);
            // Comparing the creation time with the observed start rejects a pid that now belongs
            // to a different process than the one in the snapshot.
            if (process.CreationTimeFileTime() != observationStart.ToFileTimeUtc())
                throw new System.IO.IOException("Raid process changed.");
            // The complete count checked below proves that nothing was
            // truncated.
            var quests = new QuestsReader(process).Read(
                resolution.AnchorSlot, manifest, initial.GameAssemblySha256,
                false, false, false, accountId, false, true, false);
            // Single throws InvalidOperationException when zero or several modules match, which
            // the outer filter turns into exit code 1.
            var gameModule = initial.Modules.Single(module =>
                module.Name.Equals("GameAssembly.dll", System.StringComparison.OrdinalIgnoreCase));
            var recipes = new ForgeRecipeReader(process);
            var ingredients = recipes.Read(
                resolution.AnchorSlot, gameModule.Base, initial.GameAssemblySha256, accountId,
                new HashSet<int> { 37, 38 });
            // When the relic read fails, relics stays null and the exception message is emitted as
            // relicQuoteError, so the other results are still printed.
            RelicForgeQuote? relics = null;
            string? relicsNote = null;
            try
            {
                relics = recipes.ReadRelics(
                    resolution.AnchorSlot, gameModule.Base, initial.GameAssemblySha256, accountId);
            }
            catch (System.IO.IOException unreadable)
            {
                relicsNote = unreadable.Message;
            }
            // Checking the start time again after every read confirms that all reads came from the
            // same process.
            if (quests.TotalCount != quests.Quests.Count
                || process.CreationTimeFileTime() != observationStart.ToFileTimeUtc())
                throw new System.IO.IOException("The Forge quest snapshot is incomplete or the process changed.");
            // Only quests whose deadline matches the expected one survive.
            var deadline = System.DateTime.UtcNow.Date.AddDays(1);
            // The prototype pattern keeps 5367000 to 5367001 and 5367004 to 5367006, so 5367002
            // and 5367003 are dropped; the deadline is the next UTC midnight, so a run at 15:00
            // UTC keeps only quests ending at the coming midnight.
            System.Console.WriteLine(JsonSerializer.Serialize(new
            {
                objectives = quests.Quests
                    .Where(quest => quest.CategoryId == 16
                        && quest.PrototypeId is >= 5367000 and <= 5367001 or >= 5367004 and <= 5367006
                        && QuestStateObservation.FromReader(quest).TimeDeadlineUtc == deadline)
                    .Select(quest => new
                    {
                        quest.QuestId,
                        quest.PrototypeId,
                        quest.StateId,
                        deadline,
                        objectives = quest.Objectives.Select(objective => new
                        {
                            objective.Class,
                            objective.CountRequired,
                            objective.CountCollected,
                            objective.Code,
                            condition = objective.Forge
                        })
                    }).ToArray(),
                quotes = ingredients,
                relicQuote = relics,
                relicQuoteError = relicsNote
            }, ActivityJson.StrictCamelCase));
            return 0;
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException
            or System.ArgumentException or System.InvalidOperationException)
        {
            // Exceptions of other types are not caught here and propagate to the caller.
            System.Console.Error.WriteLine("FORGE_ADVANCED_UNAVAILABLE: " + ex.Message);
            return 1;
        }
    }
}
