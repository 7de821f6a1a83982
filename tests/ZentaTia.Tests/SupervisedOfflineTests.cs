/*
 * Runs the built program through StandIn.RunProgram with plan files only and no pid, covering the
 * dry runs that print each verdict and the refusal of a missing or malformed plan with exit 2 and
 * PAYLOAD_INVALID on stderr. Plan writes each JSON text to a uniquely named temporary file.
 */
using Xunit;
using ZentaTia.Engine;

namespace ZentaTia.Tests;

/// <summary>The plan-file dry runs (--supervise, --quest-claim), run through the built program: no pid, no channel.</summary>
public sealed class SupervisedOfflineTests
{
    private static string Plan(string json)
    {
        string path = Path.Combine(Path.GetTempPath(), $"zentatia-plan-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public void SuperviseDryRunPrintsEveryDeclaredActionsVerdict()
    {
        var (exit, output, error) = StandIn.RunProgram(null, "--supervise", Plan("""{"run":"offline","approved":["travel-home","dismiss daily-offer"]}"""));
        Assert.True(exit == 0, error);
        // The dry run prints one verdict line for each declared action, so their count must equal
        // Declared().Count.
        Assert.Equal(SupervisedActions.Declared().Count, output.Split('\n').Count(line => line.StartsWith("action '")));
        Assert.Contains("action 'travel-home': APPROVED", output);
        Assert.Contains("action 'resolve battle-review': REFUSED: ACTION_NOT_APPROVED: ", output);
        Assert.Contains("dry run: no client was attached and no action was attempted; 2 approved", output);
    }

    [Fact]
    public void SuperviseRefusesAMissingPlanBeforeAnyVerdict()
    {
        // The named file is never created, so the plan is refused before any verdict is printed.
        var (exit, output, error) = StandIn.RunProgram(null, "--supervise", Path.Combine(Path.GetTempPath(), $"zentatia-none-{Guid.NewGuid():N}.json"));
        Assert.Equal(2, exit);
        Assert.StartsWith("PAYLOAD_INVALID: ", error);
        Assert.DoesNotContain("action '", output);
    }

    [Fact]
    public void QuestClaimDryRunPrintsTheAdmittedEntryVerdict()
    {
        var (exit, output, error) = StandIn.RunProgram(null, "--quest-claim",
            Plan("""{"accountId":77,"questId":12,"prototypeId":3001,"processId":4321,"processStartedUtc":"2026-01-02T03:04:05Z"}"""));
        Assert.True(exit == 0, error);
        Assert.Contains("plan: account 77, quest 12 (prototype 3001), process 4321", output);
        // The entry is admitted only for the build the deployed action profile pins.
        Assert.Contains(ActionBuild.PinnedDigest.Length == 0
            ? "entry: REFUSED: CLAIM_ENTRY_UNADMITTED: "
            : $"entry: ADMITTED 'Client.ViewModel.Contextes.Quests.PeriodicQuestItemContext.ClaimReward' (capability 'quest_claim') for build '{ActionBuild.PinnedDigest}'",
            output);
    }

    [Fact]
    public void QuestClaimRefusesAMalformedPlan()
    {
        // This plan omits prototypeId, which is refused before any entry verdict is printed.
        var (exit, output, error) = StandIn.RunProgram(null, "--quest-claim", Plan("""{"accountId":77,"questId":12}"""));
        Assert.Equal(2, exit);
        Assert.StartsWith("PAYLOAD_INVALID: ", error);
        Assert.Contains("member 'prototypeId' is missing", error);
        Assert.DoesNotContain("entry:", output);
    }
}
