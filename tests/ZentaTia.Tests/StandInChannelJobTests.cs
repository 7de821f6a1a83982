/*
 * Starts a StandIn game process from a JSON state built by State, runs one channel job of the CLI
 * against its pid, and checks the printed outcome lines and the exit code. Each job is also run on
 * a case it must refuse, either the test runner's own pid or a missing sets file, to check the
 * exit code and error prefix.
 */
using Xunit;

namespace ZentaTia.Tests;

/// <summary>
/// The channel jobs (--attach, --session, --live-check) run as the program against the stand-in
/// game client, each on its own state file.
/// </summary>
public sealed class StandInChannelJobTests
{
    /// <summary>
    /// Used as both the current screen and the home screen, so going home lands on Village.
    /// </summary>
    private const string Village = """{ "screen": "Village", "popup": null }""";

    /// <summary>The surface Program.cs's armed legs expect, with the test's screen (also home) and
    /// action capabilities.</summary>
    private static string State(bool metadata = true, string screen = "null", string actions = "[]") => $$"""
        {
          "metadata": {{(metadata ? "true" : "false")}},
          "classes": [
            { "name": "AppViewModel", "fields": { "buttons": 16, "links": 24 }, "methods": { "OnStart": {} },
              "statics": { "instanceCount": { "type": "i32", "value": 1 } } },
            { "name": "StubScreen", "namespace": "Stub.UI" },
            { "name": "StubManifestNeeds", "fields": { "late": null } }
          ],
          "screen": {{screen}},
          "home": {{screen}},
          "actions": {{actions}}
        }
        """;

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AttachRunsItsLegsAndFindsNoChannelWithoutAStandIn(bool metadata)
    {
        using var standIn = StandIn.Start(State(metadata));
        // With metadata the attach reaches the gate and action legs. Without it, resolve_class is
        // refused with METADATA_UNAVAILABLE, the channel stays open, and the closing ping still
        // answers.
        var (exit, output, error) = standIn.Run(null, "--attach", standIn.Pid.ToString());
        Assert.True(exit == 0, output + error);
        Assert.Contains("attach: hello ok; helper impl 'zentatia-stand-in/0.1'", output);
        if (metadata)
        {
            Assert.Contains("gate_state: stub-demo enabled=true, demo-disabled enabled=false", output);
            Assert.Contains("action_gate_state: ok (no action capabilities registered)", output);
            Assert.EndsWith("ping: ok (after action legs)" + Environment.NewLine, output);
        }
        else
        {
            Assert.Contains("resolve_class: METADATA_UNAVAILABLE (expected; request id 4 echoed; channel open)", output);
            Assert.EndsWith("ping: ok (after resolve_class)" + Environment.NewLine, output);
        }
        // The test runner's own pid has no channel, so the job exits 1 with CHANNEL_NOT_FOUND.
        var (missing, _, refusal) = standIn.Run(null, "--attach", Environment.ProcessId.ToString());
        Assert.Equal(1, missing);
        Assert.StartsWith("CHANNEL_NOT_FOUND: ", refusal);
    }

    [Fact]
    public void SessionAnswersEveryLineKindAndRefusesABrokenLine()
    {
        using var standIn = StandIn.Start(State(screen: Village));
        // The lines are joined with newlines as standard input. "ping now" is refused before any
        // frame is sent, and the session then goes on to quit.
        var (exit, output, error) = standIn.Run(string.Join('\n', "ping", "echo two words", "observe_screen",
                "resolve_class StubScreen Stub.UI", "resolve_class_namespace StubScreen", "list_class_members AppViewModel",
                "read_static_field AppViewModel instanceCount", "resolve_class Missing", "ping now", "quit"),
            "--session", standIn.Pid.ToString());
        Assert.True(exit == 0, output + error);
        Assert.Contains("echo: ok (two words)", output);
        Assert.Contains("observe_screen: ok (screen 'Village', popup none)", output);
        Assert.Matches(@"resolve_class 'Stub\.UI\.StubScreen': ok \(address [1-9][0-9]*\)", output);
        Assert.Contains("resolve_class_namespace 'StubScreen': ok ('Stub.UI')", output);
        // Four members in this order: the two fields, the static field, then the method.
        Assert.Contains("list_class_members 'AppViewModel': ok (4 members, truncated=false): " +
            "field:buttons, field:links, field:instanceCount, method:OnStart", output);
        Assert.Contains("read_static_field 'AppViewModel.instanceCount': ok (value 1)", output);
        Assert.Contains("resolve_class 'Missing': CLASS_NOT_FOUND: ", output);
        Assert.Contains("ping: ok (after resolve_class 'Missing')", output);
        Assert.Contains("session: SESSION_USAGE: 'ping now': 'ping' takes no arguments; no frame was sent.", output);
        Assert.EndsWith("session: quit; channel closed" + Environment.NewLine, output);
    }

    [Fact]
    public void LiveCheckRunsTheSetsFileAndRefusesAnUnreadableOne()
    {
        // The action's OnStart element lands on Arena, so activating it from Village must move the
        // screen there.
        using var standIn = StandIn.Start(State(screen: Village, actions: """
            [{ "capability": "stub-action", "enabled": true,
               "elements": [{ "class": "AppViewModel", "name": "OnStart", "lands": { "screen": "Arena" } }] }]
            """));
        var sets = Path.Combine(standIn.Folder, "sets.json");
        // The sets file drives every leg below: namespace lookup, member listing, field offset,
        // both gates, travel home and activation.
        File.WriteAllText(sets, """
            {
              "namespaces": ["StubScreen"],
              "members": [{ "name": "StubScreen", "namespace": "Stub.UI" }],
              "sets": [{ "capability": "stub-demo", "elements": [
                { "kind": "class", "name": "AppViewModel", "namespace": "" },
                { "kind": "field", "class": "AppViewModel", "name": "links" }] }],
              "actionSets": [{ "capability": "stub-action", "elements": [
                { "kind": "method", "class": "AppViewModel", "name": "OnStart" }] }],
              "travelHome": true,
              "activates": [{ "class": "AppViewModel", "name": "OnStart" }]
            }
            """);
        var (exit, output, error) = standIn.Run(null, "--live-check", standIn.Pid.ToString(), sets);
        Assert.True(exit == 0, output + error);
        Assert.Contains("resolve_class_namespace 'StubScreen': ok (namespace 'Stub.UI')", output);
        Assert.Contains("list_class_members 'Stub.UI.StubScreen': ok (0 members, truncated=false)", output);
        Assert.Contains("resolve_field 'AppViewModel.links': ok (offset 24)", output);
        Assert.Contains("gate_evaluate 'stub-demo': ok (enabled)", output);
        Assert.Contains("gate_evaluate action 'stub-action': ok (enabled)", output);
        Assert.Contains("travel_home: ok (screen 'Village', popup none)", output);
        Assert.Contains("activate_element 'AppViewModel.OnStart': ok (screen 'Arena', popup none)", output);
        Assert.Contains("action_gate_state: stub-action enabled=true", output);
        Assert.EndsWith("exit: every leg answered a named outcome" + Environment.NewLine, output);
        // A missing sets file exits 2 with PAYLOAD_INVALID, a different code from the exit 1
        // channel refusal.
        var (unreadable, _, refusal) = standIn.Run(null, "--live-check", standIn.Pid.ToString(),
            Path.Combine(standIn.Folder, "absent.json"));
        Assert.Equal(2, unreadable);
        Assert.StartsWith("PAYLOAD_INVALID: Payload for 'live-check sets' is invalid: the set file could not be read: ", refusal);
    }
}
