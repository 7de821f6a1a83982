/*
 * Reads one account's Demon Lord settings policy, polls the client snapshot, and checks that the
 * account id and game build hash match before computing a preflight allocation. When the boss
 * hero-selection view or the enemies list view is open and visible, it reads either the team or
 * the reward rows from process memory. It then polls the client again to confirm the same
 * identity. The combined result is printed as one JSON object with exit code 0, while listed
 * exception types print a prefixed error to stderr and return 1.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>Read-only, current-identity Demon Lord tuple diagnostic. Sets are deliberately unavailable.</summary>
internal static class DemonLordInspectCli
{
    public static int Run(int pid, long accountId, string policyDirectory)
    {
        try
        {
            using var policyJson = JsonDocument.Parse(File.ReadAllText(Path.Combine(policyDirectory, $"{accountId}.settings.json")));
            var policy = DemonLordPolicy.Parse(policyJson.RootElement, allowLegacy: false);
            var source = ActionSources.For(pid);
            SnapshotRouter.ServeSnapshot? snapshot = null;
            // ReadObservation sets the captured snapshot as a side effect, so the snapshot used
            // for CapturedUtc below comes from the same serve that SnapshotPoll accepted.
            ClientObservation observation = SnapshotPoll.Read(ReadObservation, log: Console.Error.WriteLine);
            ClientObservation ReadObservation()
            {
                var outcome = source.Serve();
                snapshot = outcome.Gone ? null : outcome.Snapshot;
                // A gone or empty outcome clears the snapshot and throws, so the poll sees a
                // failure instead of a null state.
                return snapshot?.State ?? throw new IOException("The client is unavailable.");
            }
            // An observation without a start time is treated as having no account, so it fails the
            // identity check.
            AccountState? account = observation.StartedUtc.HasValue ? observation.Account : null;
            if (account == null || account.AccountId != accountId)
                throw new IOException("The client identity does not match the requested account or is unreadable.");
            if (observation.GameAssemblySha256 != ResourceCatalog.BuildSha256)
                throw new IOException("The game build is not admitted for Demon Lord inspection.");
            var result = DemonLordPreflight.Inspect(policy, account, snapshot!.CapturedUtc);
            DemonLordTeam? team = null;
            IReadOnlyList<DemonLordRewardListRow>? rewardRows = null;
            string? unavailableReason = null, rewardRowsReason = null;
            // A view counts only when both State and Visibility are 1, and a null Views list
            // admits nothing.
            bool admitTeam = observation.Views?.Any(view =>
                view.Key == 1072 &&
                view.ContextClass == "HeroesSelectionAllianceBossDialogContext" &&
                view.State == 1 && view.Visibility == 1) == true;
            bool admitRewardRows = observation.Views?.Any(view =>
                view.Key == 1071 &&
                view.ContextClass == "AllianceEnemiesDialogContext" &&
                view.State == 1 && view.Visibility == 1) == true;
            // If both views are admitted, only the team is read, because the reward list sits in
            // the else branch.
            if (admitTeam || admitRewardRows)
            {
                try
                {
                    using var process = Process.GetProcessById(pid);
                    using var memory = new ProcessMemory(pid);
                    // Comparing the process creation time with the observed start time stops the
                    // read if a different process now holds the same pid.
                    if (DateTime.FromFileTimeUtc(memory.CreationTimeFileTime()) != observation.StartedUtc)
                        throw new IOException("The client process changed before the Demon Lord view read.");
                    if (admitTeam) team = DemonLordTeamReader.Read(memory, observation.GameAssemblySha256!, readRarity: false);
                    else rewardRows = DemonLordRewardListReader.Read(memory, observation.GameAssemblySha256!);
                }
                catch (IOException exception) when (admitTeam) { unavailableReason = exception.Message; }
                catch (IOException exception) { rewardRowsReason = exception.Message; }
                // A gone or empty second serve yields null, and its null start time never equals
                // the observed one, so that case also throws.
                ClientObservation? after = source.Serve().Snapshot?.State;
                if (after?.StartedUtc != observation.StartedUtc || after.Account?.AccountId != accountId)
                    throw new IOException("The client identity changed during the Demon Lord view read.");
            }
            IReadOnlyList<DemonLordRewardRevision> revisions = account.DemonLord.RewardRevisions;
            IReadOnlyList<DemonLordClaimedReward> claims = account.DemonLord.ClaimedRewards;
            string? stateError = account.DemonLord.Error;
            // The team and reward list fields stay null whenever their view was not admitted or
            // the read failed.
            Console.WriteLine(JsonSerializer.Serialize(new { allocation = result, team, teamError = unavailableReason, rewardList = rewardRows,
                rewardListError = rewardRowsReason, rewardRevisions = revisions, claimedRewards = claims, bossReadError = stateError },
                ActivityJson.StrictCamelCase));
            return 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException
            or JsonException or InvalidOperationException or ArgumentException)
        {
            Console.Error.WriteLine($"DEMON_LORD_INSPECTION_UNAVAILABLE: {exception.Message}");
            return 1;
        }
    }
}
