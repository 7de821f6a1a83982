/*
 * Runs the program's offline modes through StandIn.RunProgram, whose first argument is the text
 * handed to the program and whose rest are its arguments. SavedSnapshot writes a /state-shaped
 * JSON file describing a client that was found but not read. The nav-preview tests load that file,
 * one with capabilities composed and one with them null, and delete it in finally.
 */
using System.Text.Json;
using Xunit;
using ZentaTia.Engine;
using ZentaTia.GameRead;

namespace ZentaTia.Tests;

/// <summary>The offline jobs, run through the built program as a user runs it.</summary>
public sealed class ProgramOfflineTests
{
    [Fact]
    public void NoArgumentsPrintsUsageAndExits2()
    {
        // With no arguments the program prints its usage, which lists --nav-preview, to standard
        // output and exits 2.
        var (exit, output, _) = StandIn.RunProgram("");
        Assert.Equal(2, exit);
        Assert.Contains("--nav-preview", output);
    }

    /// <summary>A saved snapshot of a client that was found but not read, as the engine's /state serves it.</summary>
    private static string SavedSnapshot(bool capabilities)
    {
        const string status = "discovery-only", detail = "Process memory is not readable.";
        // Only one read flag is true, and the quest and view sections carry the discovery-only
        // status as their reason. Capabilities is composed from that same status, or left null to
        // trip the schema check.
        var state = new ClientObservation(4242, new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc), "/opt/raid/Raid.exe", "",
            false, false, false, true, false, status, detail, "", 0, 0, null!, null!, "Quests were not read: " + status + ".",
            null!, "Views were not read: " + status + ".", null!,
            capabilities ? CapabilityReport.Compose(status, detail, null, null, null, false, null, true) : null!, []) { Roster = null! };
        // A fresh GUID in the file name keeps concurrent runs from sharing a file.
        string path = Path.Combine(Path.GetTempPath(), $"zentatia-nav-preview-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["ok"] = true, ["engine_api_version"] = 29, ["reader_version"] = "test", ["pid"] = 4242,
            ["captured_utc"] = new DateTime(2025, 1, 2, 3, 5, 0, DateTimeKind.Utc),
            ["action_gate"] = new { status = "unavailable", code = "ACTION_GATE_UNAVAILABLE", message = "No gate was read.",
                capabilities = Array.Empty<object>(), flaps = Array.Empty<object>() },
            ["state"] = state,
        }));
        return path;
    }

    [Fact]
    public void NavPreviewReportsTheRouteOfOneDestination()
    {
        string path = SavedSnapshot(capabilities: true);
        // Only the first declared destination is passed, so the report must carry exactly that one
        // destination.
        string destination = NavigationRouteTable.Declared().Destinations[0].Name;
        try
        {
            var (exit, output, error) = StandIn.RunProgram("", "--nav-preview", path, destination);
            // When the exit code is not 0, the error text becomes the assertion message.
            Assert.True(exit == 0, error);
            using var report = JsonDocument.Parse(output);
            Assert.Equal("nav-preview", report.RootElement.GetProperty("mode").GetString());
            Assert.False(report.RootElement.GetProperty("executionEnabled").GetBoolean());
            var entry = Assert.Single(report.RootElement.GetProperty("destinations").EnumerateArray());
            Assert.Equal(destination, entry.GetProperty("destination").GetString());
            Assert.NotEmpty(entry.GetProperty("routes").EnumerateArray());
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void NavPreviewRefusesNullCapabilities()
    {
        string path = SavedSnapshot(capabilities: false);
        try
        {
            // No destination is named; the null Capabilities alone gives exit 2 with
            // ENGINE_SCHEMA_INVALID.
            var (exit, _, error) = StandIn.RunProgram("", "--nav-preview", path);
            Assert.Equal(2, exit);
            Assert.StartsWith("ENGINE_SCHEMA_INVALID: snapshot body rejected: state.Capabilities is null.", error);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void DesktopActionRefusesAMalformedRequest()
    {
        // The request text is truncated JSON, so the desktop action refuses it as invalid with
        // exit 2.
        var (exit, _, error) = StandIn.RunProgram("{\"version\":1,\"pid\":1", "--desktop-action");
        Assert.Equal(2, exit);
        Assert.StartsWith("ACTION_REQUEST_INVALID:", error);
    }
}
