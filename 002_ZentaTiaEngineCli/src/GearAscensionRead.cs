/*
 * Reads gear-ascension quest objectives together with either the ascension catalog or the glyph
 * catalog from a running game client's memory, and prints them as one camel-case JSON object on
 * stdout. Before reading, it requires a client snapshot with a validated status, the expected
 * account id, a known start time, the pinned assembly digest and a resolution for the same pid.
 * Every memory read is bracketed by comparing the process creation time with that start, so data
 * from a restarted process is discarded. Expected failure kinds become a prefixed stderr line and
 * exit code 1.
 */
using System.Text.Json;
using ZentaTia.GameRead;
namespace ZentaTia.Engine.Cli;

internal static class GearAscensionRead
{
   // Reads the gear-ascension quests with the ascension catalog, or the glyph catalog, of an
   // identified client; nothing is submitted. 0 written, 1 failed closed.
   internal static int Inspect(int pid, long accountId, bool glyphsOnly = false)
   {
      try
      {
         ClientSnapshotSource source = ActionSources.For(pid);
         // A missing snapshot or state is turned into an IOException, so it surfaces through the
         // catch below as exit code 1 rather than as a null state.
         ClientObservation state = SnapshotPoll.Read(() => source.Serve().Snapshot?.State
                                 ?? throw new IOException("Raid is unavailable."));
         (LayoutManifest? layout, string? failure) = ArenaManifestLeg.TryLoad();
         if (layout == null)
         {
            throw new IOException(failure ?? "The quest layout is unavailable.");
         }

         // Every condition must hold; the pattern tests also bind started and resolution for the
         // later code, so they have to stay inside this condition.
         if (state.Status != "candidate-state-validated"
            || state.Account?.AccountId != accountId
            || state.StartedUtc is not DateTime started
            || state.GameAssemblySha256 != ActionBuild.PinnedDigest
            || source.Resolution(started) is not ClientResolutionState resolution
            || resolution.Pid != pid)
         {
            throw new IOException("The gear ascension account, process or build is unavailable.");
         }

         using ProcessMemory memory = new(pid);
         // The creation time is compared in FILETIME units, tying the opened handle to the
         // validated process rather than to a later process that reused the pid.
         if (memory.CreationTimeFileTime() != started.ToFileTimeUtc())
         {
            throw new IOException("Raid process changed.");
         }

         QuestsSnapshot quests = new QuestsReader(memory).Read(
            resolution.AnchorSlot, layout, state.GameAssemblySha256, false, false, false, accountId, false, false, !glyphsOnly);
         ModuleInfo assembly = state.Modules.Single(module => module.Name.Equals(
            "GameAssembly.dll", StringComparison.OrdinalIgnoreCase));
         // A TotalCount that differs from the number of rows returned means the quest list was
         // only partly read.
         if (quests.TotalCount != quests.Quests.Count
            || memory.CreationTimeFileTime() != started.ToFileTimeUtc())
         {
            throw new IOException("The quest read is incomplete or Raid process changed.");
         }

         // The deadline is the next UTC midnight; for example, at 15:00 UTC it is the coming 00:00
         // UTC, so only quests expiring at the end of the current UTC day match.
         DateTime deadline = DateTime.UtcNow.Date.AddDays(1);
         // The filter keeps quests in category 16 with one of three prototype ids whose deadline
         // equals that exact instant, and projects each one with its objective counters and
         // ascension data.
         var gearAscensionQuests = quests.Quests
            .Where(row => row.CategoryId == 16
               && row.PrototypeId is 5364003 or 5366000 or 5366004
               && QuestStateObservation.FromReader(row).TimeDeadlineUtc == deadline)
            .Select(row => new
            {
               row.QuestId,
               row.PrototypeId,
               row.StateId,
               deadline,
               Conditions = row.Objectives.Select(objective => new
               {
                  objective.Class,
                  objective.Code,
                  objective.CountRequired,
                  objective.CountCollected,
                  objective.GearAscension,
               }),
            })
            .ToArray();
         // The bracketed read proves the process and UTC day did not change between independent reads.
         object payload = glyphsOnly
            ? new
            {
               objectives = gearAscensionQuests.Where(row => row.PrototypeId == 5364003),
               glyphs = new GlyphCatalogReader(memory)
                  .Read(resolution.AnchorSlot, assembly.Base, state.GameAssemblySha256, accountId),
            }
            : new
            {
               objectives = gearAscensionQuests,
               catalog = new GearAscensionReader(memory).Read(
                  resolution.AnchorSlot, assembly.Base, state.GameAssemblySha256, accountId),
            };
         // The check is repeated after the catalog reads, so a restart or a crossing of UTC
         // midnight during them drops the payload instead of printing mixed data.
         if (memory.CreationTimeFileTime() != started.ToFileTimeUtc()
            || deadline != DateTime.UtcNow.Date.AddDays(1))
         {
            throw new IOException("Raid process or UTC day changed during the read.");
         }

         Console.WriteLine(JsonSerializer.Serialize(payload, ActivityJson.StrictCamelCase));
         return 0;
      }
      catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException
         or InvalidOperationException)
      {
         // The prefix names the mode that failed; exception types outside the filter are not
         // caught here.
         Console.Error.WriteLine((glyphsOnly ? "GLYPH_CATALOG_UNAVAILABLE: " : "GEAR_ASCENSION_UNAVAILABLE: ") + error.Message);
         return 1;
      }
   }
}
