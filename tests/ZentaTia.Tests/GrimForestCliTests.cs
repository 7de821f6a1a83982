/*
 * Runs the built program through StandIn.RunProgram with no game process, using a pid no process
 * holds, to check the Grim Forest daily's argument and policy rules. Usage errors exit 2 and print
 * the usage line. Refusals exit 3 with a status line naming the refusal code. Policy folders are
 * temp directories that each test deletes.
 */
using Xunit;

namespace ZentaTia.Tests;

/// <summary>
/// The rules the Grim Forest daily run applies before it touches a client, run through the built
/// program as a user runs it.
/// </summary>
public sealed class GrimForestCliTests
{
    /// <summary>A pid no process holds on a test machine.</summary>
    private const string AbsentPid = "2147483000";

    /// <summary>
    /// Writes 7.policy.json for account 7 with every encounter family off and only the enabled flag
    /// varying; the caller owns the folder and must delete it.
    /// </summary>
    private static string PolicyDirectory(bool enabled)
    {
        string directory = Path.Combine(Path.GetTempPath(), $"zentatia-grim-forest-{Guid.NewGuid():N}");
        Directory.CreateDirectory(directory);
        string flag = enabled ? "true" : "false";
        File.WriteAllText(Path.Combine(directory, "7.policy.json"),
            $"{{\"enabled\":{flag},\"mimicsEnabled\":false,\"treasureGoblinsEnabled\":false,\"areaBossesEnabled\":false," +
            "\"finalBossEnabled\":false,\"extraHighZoneEnabled\":false}");
        return directory;
    }

    /// <summary>
    /// The rows give account 0, --inspect where the policy directory goes, pid 0, and an extra
    /// --force; each is refused with the usage line on standard output.
    /// </summary>
    [Theory]
    [InlineData(AbsentPid, "0", "policies")]
    [InlineData(AbsentPid, "7", "--inspect")]
    [InlineData("0", "7", "policies")]
    [InlineData(AbsentPid, "7", "policies", "--force")]
    public void DailyRefusesABadLineWithUsage(params string[] rest)
    {
        var (exit, output, _) = StandIn.RunProgram(null, ["--grim-forest-daily", .. rest]);
        Assert.Equal(2, exit);
        Assert.Contains("--grim-forest-daily <pid> <accountId> <policy-directory>", output);
    }

    [Fact]
    public void DailyRefusesAMissingOrDisabledPolicyBeforeAnyRead()
    {
        // This path is never created, so the policy is missing rather than unreadable.
        string empty = Path.Combine(Path.GetTempPath(), $"zentatia-grim-forest-{Guid.NewGuid():N}");
        string disabled = PolicyDirectory(enabled: false);
        try
        {
            var (exit, output, error) = StandIn.RunProgram(null, "--grim-forest-daily", AbsentPid, "7", empty);
            Assert.True(exit == 3, output + error);
            Assert.Contains("grim-forest: status=refused action=none code=GRIM_FOREST_POLICY_MISSING account=7 ", output);

            (exit, output, error) = StandIn.RunProgram(null, "--grim-forest-daily", AbsentPid, "7", disabled);
            Assert.True(exit == 3, output + error);
            Assert.Contains("grim-forest: status=refused action=none code=GRIM_FOREST_DISABLED account=7 ", output);
            // Nothing was observed, so no ledger was opened.
            Assert.Equal(["7.policy.json"], Directory.GetFiles(disabled).Select(Path.GetFileName));
        }
        finally
        {
            // Only the disabled folder exists to delete; the empty path was never created.
            Directory.Delete(disabled, true);
        }
    }

    [Fact]
    public void DailyWithoutAClientRefusesThroughTheEngineChannelSeams()
    {
        string directory = PolicyDirectory(enabled: true);
        try
        {
            var (exit, output, error) = StandIn.RunProgram(null, "--grim-forest-daily", AbsentPid, "7", directory);
            // The observation seam reports the unreadable client as a refusal; nothing is sent.
            Assert.True(exit == 3, output + error);
            // The code is a GRIM_FOREST_ one other than the disabled and policy codes, so the
            // policy was accepted before the refusal.
            Assert.Contains("grim-forest: status=refused action=none code=GRIM_FOREST_", output);
            Assert.DoesNotContain("code=GRIM_FOREST_DISABLED", output);
            Assert.DoesNotContain("code=GRIM_FOREST_POLICY_", output);
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }
}
