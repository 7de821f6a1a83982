/*
 * Runs the gem mine action for one account through an engine channel, or, when simulate is set,
 * only inspects the mine and prints its state. The process start comes from the caller or from a
 * fresh snapshot. proveSession rechecks that the snapshot still shows that start, the account and
 * the pinned build. It runs once before the channel opens and is then handed to GemMine.Run. Exit
 * 0 means inspected, deferred or settled; 3 means a navigation precondition failed or the
 * capability was disabled before any submit; 1 covers other failures.
 */
namespace ZentaTia.Engine.Cli;

using System;
using System.IO;
using ZentaTia.GameRead;

public static class GemMineCli
{
   public static int Run(int pid, long accountId, bool simulate, DateTime? nowUtc = null)
   {
      // The desktop seam passes its pinned process start as nowUtc.
      bool inspectOnly = simulate; DateTime? expectedStartedUtc = nowUtc;
      // This is set by the step callback once any step reports submitted, and it decides whether a
      // channel error may still end with exit code 3.
      bool submitted = false;
      try
      {
         // The CLI cannot retain the worker's process channel, so only one unambiguous,
         // pinned client process identity is eligible for this launch. The worker supplies
         // its already validated process identity so a newer client is never proxied by an
         // older base snapshot.
         ClientSnapshotSource source = ActionSources.For(pid);
         // The caller's value takes precedence; only without it is the start read from the current
         // snapshot, and a missing one fails.
         DateTime started = expectedStartedUtc ?? source.Serve().Snapshot?.State.StartedUtc
            ?? throw new IOException("The client process identity is unavailable.");
         Action proveSession = () =>
         {
            SnapshotRouter.SnapshotOutcome outcome = source.Serve();
            ClientObservation? state = outcome.Snapshot?.State;
            // A gone client, a missing state, or any change in start time, account or digest
            // aborts with an IOException.
            if (outcome.Gone || state == null || state.Status != "candidate-state-validated"
               || state.StartedUtc != started || state.Account?.AccountId != accountId
               || state.GameAssemblySha256 != ActionBuild.PinnedDigest) throw new IOException(
                  "The gem mine account, session or game build changed.");
         };
         proveSession();
         using EngineChannel channel = EngineChannel.Open(pid);
         if (inspectOnly)
         {
            // Inspect mode issues a single inspect step and never enters the GemMine.Run loop.
            GemMine.Observation observation = channel.GemMineStep("inspect", accountId);
            Console.WriteLine($"gem-mine: inspect state={observation.State} produced={observation.Produced} gems={observation.Gems} collectedAtTicks={observation.CollectedAtTicks}");
            return 0;
         }

         // GemMine.Run gets the step callback, the session proof, a pause check for this account
         // and a 250 ms sleep.
         GemMine.Outcome result = GemMine.Run(
            step =>
            {
               GemMine.Observation value = channel.GemMineStep(step, accountId);
               if (value.State == "submitted") submitted = true;
               return value;
            },
            proveSession,
            () => ActionPause.Requested(accountId),
            () => Thread.Sleep(250));
         Console.WriteLine(result.State == "deferred" ? "gem-mine: deferred"
            : $"gem-mine: settled collected={result.Collected}");
         return 0;
      }
      catch (ChannelException error)
      {
         Console.Error.WriteLine(error.Code + ": " + error.Message);
         // After a step has reported submitted, even these codes return 1 without the desktop
         // failure line.
         if (!submitted && error.Code is "NAV_PRECONDITION_UNMET" or "CAPABILITY_DISABLED")
         {
            Console.WriteLine(DesktopActionOutcome.Failure("gem-mine", error.Code, error.Message));
            return 3;
         }

         return 1;
      }
      catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
      {
         Console.Error.WriteLine("GEM_MINE_UNAVAILABLE: " + error.Message);
         return 1;
      }
   }
}
