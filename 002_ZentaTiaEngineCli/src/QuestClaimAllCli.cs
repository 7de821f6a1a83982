/*
 * Claims quest rewards section by section through an engine channel, or only reports state when
 * inspecting. Run takes its identity check as a delegate; Standalone builds that check from a
 * snapshot source and checks session start, account and pinned build on every call. A claiming run
 * opens the quest menu first and always tries to close it again. If claiming fails, the close is
 * still attempted, a close error is only logged, and the original exception is rethrown.
 * Standalone returns 0 on success and 1 for any failure, channel errors printing their own code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>Bounded quest claim-all runner.</summary>
public static class QuestClaimAllCli
{
    public static void Run(EngineChannel channel, Action validateIdentity, bool inspectOnly = false,
        IReadOnlyList<string>? sections = null, Func<string, QuestClaimAll.SectionQuests>? readSectionQuests = null,
        Func<bool>? shouldPause = null)
    {
        // Sections are resolved once, so inspect and claim runs use the same list.
        string[] selected = QuestClaimAll.ResolveSections(sections);
        if (inspectOnly)
        {
            validateIdentity();
            QuestClaimAll.Result menu = channel.QuestClaimAllStep("inspect-menu", "daily");
            Report(menu);
            // Section inspects run only when the menu inspect reports zero remaining; otherwise
            // only the menu line is printed.
            if (menu.Remaining != 0)
                return;
            foreach (string section in selected)
            {
                validateIdentity();
                Report(channel.QuestClaimAllStep("inspect", section));
            }
            return;
        }
        // The menu is opened with popup closing and a 250 ms wait available between steps before
        // any claim is attempted.
        var observedMenu = QuestClaimAll.EnsureMenuOpen(channel.QuestClaimAllStep,
            () => channel.CloseOfferPopups(validateIdentity), validateIdentity,
            () => Thread.Sleep(250));
        Report(observedMenu);
        try
        {
            QuestClaimAll.Run(channel.QuestClaimAllStep, validateIdentity, () => Thread.Sleep(250),
                Report, sections: selected, readSectionQuests: readSectionQuests, shouldPause: shouldPause);
        }
        catch
        {
            // Cleanup is kept separate so a failed close cannot hide the exception that ended
            // claiming.
            try
            {
                Report(QuestClaimAll.CloseMenu(channel.QuestClaimAllStep, validateIdentity, () => Thread.Sleep(250)));
            }
            catch (Exception cleanup)
            {
                Console.Error.WriteLine("quest-claim-all menu cleanup: " + ErrorMessages.Truncate(cleanup.Message));
            }
            throw;
        }
        // A successful run closes the menu too, so both paths leave it closed.
        Report(QuestClaimAll.CloseMenu(channel.QuestClaimAllStep, validateIdentity, () => Thread.Sleep(250)));
    }

    public static int Standalone(int pid, long accountId, bool simulate, IReadOnlyList<string>? sections = null)
    {
        bool inspectOnly = simulate;
        try
        {
            // Snapshot is a local function declared below; it only uses source, which is assigned
            // before the first call.
            ClientSnapshotSource source = ActionSources.For(pid);
            ClientObservation initial = Snapshot();
            DateTime started = initial.StartedUtc ?? throw new IOException("The process creation time is unavailable.");
            // Unlike the other runners, Fresh does not check the snapshot status, only session
            // start, account and build.
            ClientObservation Fresh()
            {
                ClientObservation observation = Snapshot();
                if (observation.StartedUtc != started)
                    throw new IOException("The client process session changed.");
                if (observation.Account?.AccountId != accountId)
                    throw new IOException("The client account does not match this run or is unreadable.");
                if (observation.GameAssemblySha256 != ActionBuild.PinnedDigest)
                    throw new IOException("The game build is not admitted for quest claims.");
                return observation;
            }
            ClientObservation Snapshot()
            {
                SnapshotRouter.SnapshotOutcome outcome = source.Serve();
                if (outcome.Gone || outcome.Snapshot is null)
                    throw new IOException("The client is unavailable.");
                return outcome.Snapshot.State;
            }

            Fresh();
            using EngineChannel channel = EngineChannel.Open(pid);
            // Each section read goes through Fresh, so every read revalidates the session, and
            // pausing is asked per account.
            Run(channel, () => Fresh(), inspectOnly, sections, section => QuestClaimAll.ReadSectionQuests(Fresh(), section),
                () => ActionPause.Requested(accountId));
            return 0;
        }
        catch (ChannelException exception)
        {
            Console.Error.WriteLine(exception.Code + ": " + exception.Message);
            return 1;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("QUEST_CLAIM_ALL_UNAVAILABLE: " + ErrorMessages.Truncate(exception.Message));
            return 1;
        }
    }

    /// <summary>
    /// Prints one line per step result.
    /// </summary>
    internal static void Report(QuestClaimAll.Result result)
    {
        Console.WriteLine($"quest-claim-all: section={result.Section} step={result.Step} remaining={result.Remaining}");
    }
}
