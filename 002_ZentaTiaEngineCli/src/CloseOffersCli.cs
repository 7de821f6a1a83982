/*
 * Closes offer popups in a running client, or in simulate mode only prints the result of an
 * inspect step. Each run first confirms that the client's process start time, account and build
 * digest match. The start time comes from the first snapshot, and CheckIdentity re-reads and
 * compares it, once before the channel opens and again as the callback given to CloseOfferPopups.
 * Handled failures return 1.
 */
using System;
using System.IO;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

public static class CloseOffersCli
{
    /// <summary>Run or inspect guarded offer cleanup.</summary>
    public static int Run(int pid, long accountId, bool simulate)
    {
        bool inspectOnly = simulate;
        try
        {
            var source = ActionSources.For(pid);
            ClientObservation Read()
            {
                SnapshotRouter.SnapshotOutcome outcome = source.Serve();
                SnapshotRouter.ServeSnapshot claimed = (outcome.Gone ? null : outcome.Snapshot)
                    ?? throw new IOException("The client is unavailable.");
                return claimed.State;
            }
            ClientObservation observation = Read();
            // This first snapshot fixes the process baseline that CheckIdentity compares against.
            DateTime started = observation.StartedUtc ?? throw new IOException("The process creation time is unavailable.");
            void CheckIdentity()
            {
                ClientObservation current = Read();
                // The checks run in order, so only the first mismatch is reported; a missing
                // account block fails the account check.
                if (current.StartedUtc != started)
                    throw new IOException("The client process session changed.");
                if (current.Account?.AccountId != accountId)
                    throw new IOException("The client account does not match this run or is unreadable.");
                if (current.GameAssemblySha256 != ActionBuild.PinnedDigest)
                    throw new IOException("The game build is not admitted for offer cleanup.");
            }
            CheckIdentity();
            using EngineChannel channel = EngineChannel.Open(pid);
            if (inspectOnly)
                Console.WriteLine("offers: " + channel.CloseOffersStep("inspect"));
            else
                channel.CloseOfferPopups(CheckIdentity, Console.WriteLine);
            return 0;
        }
        catch (ChannelException exception)
        {
            // Channel failures print their own code instead of CLOSE_OFFERS_UNAVAILABLE.
            Console.Error.WriteLine(exception.Code + ": " + exception.Message);
            return 1;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                                          InvalidOperationException)
        {
            // Exceptions of other types are not caught here and propagate to the caller.
            Console.Error.WriteLine("CLOSE_OFFERS_UNAVAILABLE: " + exception.Message);
            return 1;
        }
    }
}
