using System.Diagnostics;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

internal static partial class FactionWarsCli
{
    internal sealed partial class Visit
    {
        /// <summary>
        /// Starts the opened attempt and follows it to its visible result. Null means the start was
        /// refused before anything ran, so the caller tries the next candidate.
        /// </summary>
        private int? Start(FactionWarsJournal.Attempt attempt, bool requireRare, Action? pendingSquad)
        {
            var index = rows.FindIndex(row => row.Id == attempt.Id);
            var quest = client.QuestRows();
            try
            {
                // The deferred squad check runs right before the battle.
                pendingSquad?.Invoke();
                if (ActionPause.Requested(client.AccountId))
                {
                    LeaveUnstarted(attempt);
                    return Report("noop", "Account paused before starting the Crypt battle.");
                }
                // The start and its quest baselines are journaled before the command is sent, so a
                // crash after it keeps the Crypt's keys reserved.
                attempt = attempt with
                {
                    StartRequested = true, Quest = quest.Keys, Objectives = quest.Advanced, RareSquad = requireRare,
                };
                rows[index] = attempt; journal.Write(rows);
                client.Submit(EntryStep(attempt.Target, "start", requireRare));
            }
            catch (ChannelException error) when (error.Code == "NAV_PRECONDITION_UNMET")
            { return RefuseStart(attempt, error.Message); }
            var stageId = attempt.Target.Stage.StageId;
            var battle = WaitFor(view => view.Combat?.BattleId is not null || view.Finish is not null,
                NavigationTimeout);
            if (battle?.Combat is { BattleId: { } battleId } combat && combat.StageId == stageId)
            {
                // The observed battle binds the row before the result shows.
                rows[index] = attempt = attempt with { ObservedBattleId = battleId }; journal.Write(rows);
                if (!combat.AutoEnabled)
                    client.Submit(new FactionWarsStep(client.AccountId, "arm-auto", day, stageId, 0, 0, 0,
                        BattleId: battleId, ActivationId: activation, Multiplier: attempt.Target.Multiplier));
            }
            var finished = WaitFor(view => view.Finish is not null, BattleTimeout, readQuestDetails: true);
            return finished?.Finish is { } visible
                ? Finish(rows[index], visible, finished)
                : Report("held", $"The Crypt battle on stage {stageId} started; its result was not observed in time.");
        }

        /// <summary>Polls the Crypt views every 250 ms until the condition holds or the time is up
        /// (null).</summary>
        private FactionWarsViews? WaitFor(Func<FactionWarsViews, bool> condition, TimeSpan timeout,
            bool readQuestDetails = false)
        {
            var stopwatch = Stopwatch.StartNew();
            while (true)
            {
                var view = client.Views(readQuestDetails);
                if (condition(view)) return view;
                if (stopwatch.Elapsed >= timeout) return null;
                Thread.Sleep(250);
            }
        }
    }
}
