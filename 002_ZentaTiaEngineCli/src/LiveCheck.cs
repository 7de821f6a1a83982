/*
 * Attaches to one process through EngineChannel and runs a fixed sequence of diagnostic and
 * automation legs taken from a parsed sets file, printing one transcript line per leg. Each leg
 * catches only named ChannelExceptions, meaning ones that echo a request id and leave the channel
 * open. It prints the code and message, then pings to show the channel still answers before the
 * next leg. Any other failure, including a failed ping, escapes RunLegs and ends the run with exit
 * 1. Numbers are printed with invariant culture, so the transcript does not depend on the
 * machine's locale.
 */
using System.Globalization;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// The protocol's operator CLI as a library: attach to one
/// process, run the diagnostic legs (when the sets file asks for
/// them) and the automation legs, print a transcript, and
/// return a status code.
/// </summary>
public static class LiveCheck
{
    /// <summary>
    /// Returns 0 when every leg answered a named outcome
    /// (success or a named refusal, request ids matching);
    /// 2 when the sets file was malformed (send
    /// nothing); 1 when a leg failed to answer by name — a
    /// busy refusal, a bad frame, anything that means no result
    /// was named.
    /// </summary>
    public static int Run(int pid, string setsPath)
    {
        LiveCheckSets sets;
        try
        {
            // The parser signals a bad file with a ChannelException that carries its own code.
            // Other read errors, such as a missing or unreadable file, are wrapped as
            // PAYLOAD_INVALID with a truncated message. Both return 2 before the process is
            // touched.
            sets = LiveCheckFile.Parse(File.ReadAllText(setsPath));
        }
        catch (ChannelException invalid)
        {
            Console.Error.WriteLine(invalid.Code + ": " + invalid.Message);
            return 2;
        }
        catch (Exception unreadable)
        {
            Console.Error.WriteLine("PAYLOAD_INVALID: " +
                ErrorMessages.PayloadInvalid(
                    "live-check sets",
                    "the set file could not be read: " +
                    ErrorMessages.Truncate(unreadable.Message)));
            return 2;
        }
        try
        {
            // RunLegs returns only when every leg either succeeded or produced a named refusal
            // followed by a successful ping.
            RunLegs(pid, sets);
            Console.WriteLine("exit: every leg answered a named outcome");
            return 0;
        }
        catch (ChannelException failure)
        {
            Console.Error.WriteLine(failure.Code + ": " + failure.Message);
            return 1;
        }
        catch (Exception failure)
        {
            // Any non-channel exception is reported as INTERNAL and also ends with exit 1, so a
            // formatting cast failure stops the transcript here.
            Console.Error.WriteLine("INTERNAL: unexpected failure: " +
                failure.Message);
            return 1;
        }
    }

    /// <summary>
    /// The order is fixed: hello, ping and echo first, then namespace, member and static-field
    /// probes, then the draft, observe and gate legs. After those come travel home, activations and
    /// invokes, which act on the client, and the action gate state comes last.
    /// </summary>
    private static void RunLegs(int pid, LiveCheckSets sets)
    {
        using EngineChannel channel = EngineChannel.Open(pid);
        Console.WriteLine("attach: hello ok; helper impl '" +
            channel.HelperImpl + "'");
        // Ping and echo are not wrapped in a catch, so any failure on them ends the whole run with
        // exit 1.
        channel.Ping();
        Console.WriteLine("ping: ok");
        Console.WriteLine("echo: ok (" + channel.Echo("zentatia-engine 0.1.0") + ")");
        foreach (string name in sets.Namespaces)
            RunNamespaceLeg(channel, name);
        foreach (ClassMemberProbe probe in sets.Members)
            RunClassMembersLeg(channel, probe);
        foreach (StaticFieldProbe probe in sets.StaticFields)
            RunStaticFieldLeg(channel, probe);
        // Both draft legs run only when the sets file names a draft capability, and the capability
        // leg always runs before the snapshot leg.
        string? capability = sets.DraftSnapshot;
        if (capability is not null)
        {
            RunDraftCapabilityLeg(channel, capability);
            RunDraftSnapshotLeg(channel, capability);
        }
        RunObserveScreenLeg(channel);
        foreach (LiveCheckSet set in sets.Sets)
            RunSetLeg(channel, set, "gate_evaluate");
        // The optional disabled set runs through the same leg and label as the ordinary sets.
        if (sets.DemoDisabled is { } disabled)
            RunSetLeg(channel, disabled, "gate_evaluate");
        foreach (LiveCheckSet set in sets.ActionSets)
            RunSetLeg(channel, set, "gate_evaluate action");
        try
        {
            IReadOnlyList<EngineChannel.GateStateEntry> states = channel.GateState();
            // Entries print as "capability enabled=true" or "enabled=false", joined by commas in
            // the order the channel returned them.
            Console.WriteLine("gate_state: " + string.Join(", ",
                states.Select(entry => entry.Capability + " enabled=" +
                    BoolWord(entry.Enabled))));
        }
        catch (ChannelException named) when (IsNamed(named))
        {
            PrintNamed("gate_state", named);
            PingAfter(channel, "gate_state");
        }
        // travel_home runs only when the sets file asks for it, and it always runs before any
        // activation or invoke.
        if (sets.TravelHome)
            RunTravelHomeLeg(channel);
        foreach (ActionElement element in sets.Activates)
            RunActivateLeg(channel, element);
        foreach (InvokeLeg invoke in sets.Invokes)
            RunInvokeLeg(channel, invoke);
        RunActionGateStateLeg(channel);
    }

    private static void RunNamespaceLeg(EngineChannel channel, string name)
    {
        string line = "resolve_class_namespace '" + name + "'";
        try
        {
            string resolved = channel.ResolveClassNamespace(name);
            // An empty resolved string is printed as the global namespace instead of empty quotes.
            Console.WriteLine(resolved.Length == 0
                ? line + ": ok (global namespace)"
                : line + ": ok (namespace '" + resolved + "')");
        }
        catch (ChannelException named) when (IsNamed(named))
        {
            PrintNamed(line, named);
            PingAfter(channel, line);
        }
    }

    private static void RunClassMembersLeg(EngineChannel channel, ClassMemberProbe probe)
    {
        // An empty namespace drops both the prefix and the dot: Name "Hero" with Namespc "" prints
        // as 'Hero', and with Namespc "Game" as 'Game.Hero'.
        string qualified = probe.Namespc.Length > 0
            ? probe.Namespc + "." + probe.Name
            : probe.Name;
        string line = "list_class_members '" + qualified + "'";
        try
        {
            EngineChannel.ClassMembers members =
                channel.ListClassMembers(probe.Name, probe.Namespc);
            // The count, the truncated flag and the member names all come from the same reply, so
            // with truncated=true the listed names may be fewer than the class really has.
            Console.WriteLine(line + ": ok (" + members.Count +
                " members, truncated=" + BoolWord(members.Truncated) + ")" +
                FormatMemberNames(members));
        }
        catch (ChannelException named) when (IsNamed(named))
        {
            PrintNamed(line, named);
            PingAfter(channel, line);
        }
    }

    private static void RunStaticFieldLeg(EngineChannel channel, StaticFieldProbe probe)
    {
        string qualified = probe.Namespc.Length > 0
            ? probe.Namespc + "." + probe.Name
            : probe.Name;
        // The field is appended after the class, so the label reads 'Namespace.Class.Field'.
        string line = "read_static_field '" + qualified +
            "." + probe.Field + "'";
        try
        {
            EngineChannel.StaticFieldValue value = channel.ReadStaticField(
                probe.Name, probe.Namespc, probe.Field);
            Console.WriteLine(line + ": ok (value " +
                FormatStaticValue(value) + ")");
        }
        catch (ChannelException named) when (IsNamed(named))
        {
            PrintNamed(line, named);
            PingAfter(channel, line);
        }
    }

    /// <summary>
    /// Each cast follows ValueType and assumes the boxed value matches that tag. Floats use the
    /// round-trip R format, so 0.1f prints as 0.1 and not as a widened double. An unknown tag falls
    /// back to ToString, and a null value prints as an empty string.
    /// </summary>
    private static string FormatStaticValue(EngineChannel.StaticFieldValue value) =>
        value.ValueType switch
        {
            "bool" => value.Value is true ? "true" : "false",
            "i32" => ((int)value.Value).ToString(CultureInfo.InvariantCulture),
            "i64" => ((long)value.Value).ToString(CultureInfo.InvariantCulture),
            "f32" => ((float)value.Value).ToString("R", CultureInfo.InvariantCulture),
            "f64" => ((double)value.Value).ToString("R", CultureInfo.InvariantCulture),
            _ => value.Value?.ToString() ?? "",
        };

    private static void RunObserveScreenLeg(EngineChannel channel)
    {
        try
        {
            EngineChannel.ObservedState observed = channel.ObserveScreen();
            Console.WriteLine("observe_screen: ok (" +
                ObservedStateText(observed) + ")");
        }
        catch (ChannelException named) when (IsNamed(named))
        {
            PrintNamed("observe_screen", named);
            PingAfter(channel, "observe_screen");
        }
    }

    private static void RunTravelHomeLeg(EngineChannel channel)
    {
        try
        {
            EngineChannel.ObservedState observed = channel.TravelHome();
            Console.WriteLine("travel_home: ok (" +
                ObservedStateText(observed) + ")");
        }
        catch (ChannelException named) when (IsNamed(named))
        {
            PrintNamed("travel_home", named);
            PingAfter(channel, "travel_home");
        }
    }

    private static void RunActivateLeg(EngineChannel channel, ActionElement element)
    {
        // Unlike the other probes, Namespc may be null here; null and empty both leave out the
        // namespace prefix.
        string qualified = element.Namespc is not null && element.Namespc.Length > 0
            ? $"{element.Namespc}.{element.Class}.{element.Name}"
            : element.Class + "." + element.Name;
        string line = "activate_element '" + qualified + "'";
        try
        {
            EngineChannel.ObservedState observed = channel.ActivateElement(element);
            Console.WriteLine(line + ": ok (" + ObservedStateText(observed) + ")");
        }
        catch (ChannelException named) when (IsNamed(named))
        {
            PrintNamed(line, named);
            PingAfter(channel, line);
        }
    }

    private static void RunDraftCapabilityLeg(EngineChannel channel, string capability)
    {
        // Element resolution legs run only for the draft read capability, but the gate is
        // evaluated against DraftCapabilities.ReadSet whatever capability is named.
        if (capability == "live-arena-draft-read")
            foreach (ResolutionElement element in DraftCapabilities.ReadSet)
                RunElementLeg(channel, element);
        string gateLine = "gate_evaluate '" + capability + "'";
        try
        {
            channel.GateEvaluate(capability, DraftCapabilities.ReadSet);
            Console.WriteLine(gateLine + ": ok (enabled)");
        }
        catch (ChannelException named) when (IsNamed(named))
        {
            PrintNamed(gateLine, named);
            PingAfter(channel, gateLine);
        }
        string rowLine = "action_gate '" + capability + "'";
        try
        {
            EngineChannel.ActionGateEntry? entry = DraftCapabilities.FindRow(
                channel.ActionGateState(), capability);
            // A capability missing from the action gate reply is printed as treated disabled and
            // does not fail the leg. A disabled row prints its cause code and message.
            Console.WriteLine(entry is null
                ? rowLine + ": not reported by this helper build, so " +
                    "it is treated as disabled"
                : entry.Enabled
                    ? rowLine + ": enabled=true"
                    : rowLine + ": enabled=false (" + entry.CauseCode +
                        ": " + entry.CauseMessage + ")");
        }
        catch (ChannelException named) when (IsNamed(named))
        {
            PrintNamed(rowLine, named);
            PingAfter(channel, rowLine);
        }
    }

    private static void RunDraftSnapshotLeg(EngineChannel channel, string capability)
    {
        string line = "read_draft_snapshot '" + capability + "'";
        try
        {
            EngineChannel.DraftSnapshot snapshot = channel.ReadDraftSnapshot(capability);
            Console.WriteLine(line + ": ok (" + DraftSnapshotText(snapshot) + ")");
        }
        catch (ChannelException named) when (IsNamed(named))
        {
            PrintNamed(line, named);
            PingAfter(channel, line);
        }
    }

    /// <summary>
    /// One line rendering a decoded snapshot: the phase and last
    /// revision, the turn owner, the finish-turn time as raw ticks
    /// and kind, both selected hero lists, and the blocked and
    /// leader slots.
    /// </summary>
    internal static string DraftSnapshotText(EngineChannel.DraftSnapshot snapshot)
    {
        EngineChannel.DraftDeadline? finish = snapshot.FinishTurnTime;
        // Missing ints print as the word null. The deadline prints as raw ticks and kind with no
        // conversion to a time, and the hero lists keep their reply order inside brackets.
        return $"phase {Optional(snapshot.Phase)}" +
            $", last_revision {Optional(snapshot.LastRevision)}, " +
            $"turn_owner {snapshot.TurnOwnerUserId ?? "null"}, " +
            $"finish_turn_time {(finish is not null
                ? "ticks " + finish.Ticks + " kind " + finish.Kind
                : "null")}, " +
            $"player_selected [{string.Join(", ", snapshot.PlayerSelectedHeroIds)}], " +
            $"enemy_selected [{string.Join(", ", snapshot.EnemySelectedHeroIds)}], " +
            $"player_blocked {Optional(snapshot.PlayerBlockedSlotIndex)}, " +
            $"enemy_blocked {Optional(snapshot.EnemyBlockedSlotIndex)}, " +
            $"best_enemy_blocked {Optional(snapshot.BestEnemyBlockedSlotIndex)}, " +
            $"player_leader {Optional(snapshot.PlayerLeaderSlotIndex)}, " +
            $"enemy_leader {Optional(snapshot.EnemyLeaderSlotIndex)}";
    }

    private static string Optional(int? value) =>
        value?.ToString(CultureInfo.InvariantCulture) ?? "null";

    private static void RunInvokeLeg(EngineChannel channel, InvokeLeg invoke)
    {
        string qualified = invoke.Namespc.Length > 0
            ? $"{invoke.Namespc}.{invoke.Class}.{invoke.Method}"
            : invoke.Class + "." + invoke.Method;
        // The plural follows the count: 1 gives "(1 argument)", while 0 or 2 give "arguments".
        string line = "invoke_method '" + qualified + "' (" +
            invoke.Arguments.Count + " argument" +
            (invoke.Arguments.Count == 1 ? "" : "s") + ")";
        try
        {
            EngineChannel.InvokeMethodResult result = channel.InvokeMethod(
                invoke.Capability, invoke.Namespc, invoke.Class,
                invoke.Method, invoke.Arguments);
            Console.WriteLine(line + ": ok (result " +
                InvokeResultText(result.Result) + ")");
        }
        catch (ChannelException named) when (IsNamed(named))
        {
            PrintNamed(line, named);
            PingAfter(channel, line);
        }
    }

    /// <summary>
    /// void and null print only their type word. Integers are prefixed with their tag, floats use
    /// invariant round-trip formatting, and any other tag falls to the quoted string form.
    /// </summary>
    internal static string InvokeResultText(EngineChannel.InvokeResultValue result) =>
        result.Type switch
        {
            "void" or "null" => result.Type,
            "bool" => result.Value is true ? "bool true" : "bool false",
            "i32" => $"i32 {result.Value}",
            "i64" => $"i64 {result.Value}",
            "f32" => "f32 " + ((float)result.Value).ToString(
                "R", CultureInfo.InvariantCulture),
            "f64" => "f64 " + ((double)result.Value).ToString(
                "R", CultureInfo.InvariantCulture),
            _ => $"string '{result.Value}'",
        };

    private static void RunActionGateStateLeg(EngineChannel channel)
    {
        try
        {
            IReadOnlyList<EngineChannel.ActionGateEntry> states =
                channel.ActionGateState();
            // An empty list is still a successful answer and gets its own line instead of a bare
            // label.
            if (states.Count == 0)
            {
                Console.WriteLine("action_gate_state: ok (no action capabilities registered)");
                return;
            }
            Console.WriteLine("action_gate_state: " + string.Join(", ",
                states.Select(entry => entry.Enabled
                    ? entry.Capability + " enabled=true"
                    : entry.Capability + " enabled=false (" + entry.CauseCode +
                        ": " + entry.CauseMessage + ")")));
        }
        catch (ChannelException named) when (IsNamed(named))
        {
            PrintNamed("action_gate_state", named);
            PingAfter(channel, "action_gate_state");
        }
    }

    private static void RunSetLeg(EngineChannel channel, LiveCheckSet set, string legLabel)
    {
        // Each element is resolved and printed on its own before the gate is evaluated on the
        // whole set, so the per-element results come before the gate verdict in the transcript.
        foreach (ResolutionElement element in set.Elements)
            RunElementLeg(channel, element);
        string gateLine = legLabel + " '" + set.Capability + "'";
        try
        {
            channel.GateEvaluate(set.Capability, set.Elements);
            Console.WriteLine(gateLine + ": ok (enabled)");
        }
        catch (ChannelException named) when (IsNamed(named))
        {
            PrintNamed(gateLine, named);
            PingAfter(channel, gateLine);
        }
    }

    /// <summary>One completed resolution leg, printed in natural words.</summary>
    private static void RunElementLeg(EngineChannel channel, ResolutionElement element)
    {
        // Any kind other than Class or Field is treated as a method, both in the label and in the
        // call.
        string kind = element.Kind switch
        {
            ResolutionKind.Class => "resolve_class",
            ResolutionKind.Field => "resolve_field",
            _ => "resolve_method",
        };
        // Classes are spelled with their namespace when it is non-empty. Fields and methods are
        // spelled only as Class.Name, even though their namespace is still sent.
        string spelled = element.Kind == ResolutionKind.Class
            ? (element.Namespc is { Length: > 0 }
                ? $"'{element.Namespc}.{element.Name}'"
                : "'" + element.Name + "'")
            : $"'{element.Class}.{element.Name}'";
        string line = kind + " " + spelled;
        try
        {
            // Class resolution turns a null namespace into an empty string, while fields and
            // methods pass Namespc unchanged and rely on Class being set.
            long value = element.Kind switch
            {
                ResolutionKind.Class => channel.ResolveClass(
                    element.Name, element.Namespc ?? ""),
                ResolutionKind.Field => channel.ResolveField(
                    element.Class!, element.Name, element.Namespc),
                _ => channel.ResolveMethod(
                    element.Class!, element.Name, element.Namespc),
            };
            // The resolved number is labelled by kind: address for a class, offset for a field,
            // handle for a method.
            string word = element.Kind switch
            {
                ResolutionKind.Class => "address",
                ResolutionKind.Field => "offset",
                _ => "handle",
            };
            Console.WriteLine(line + ": ok (" +
                word + " " + value + ")");
        }
        catch (ChannelException named) when (IsNamed(named))
        {
            PrintNamed(line, named);
            PingAfter(channel, line);
        }
    }

    /// <summary>
    /// A named, id-matching busy refusal or validation
    /// rejection — the channel is still reusable, so the
    /// transcript continues with a ping instead of ending.
    /// </summary>
    private static bool IsNamed(ChannelException failure) =>
        failure.RequestId.HasValue && !failure.ClosesChannel;

    private static void PrintNamed(string leg, ChannelException named) =>
        Console.WriteLine(leg + ": " + named.Code + ": " +
            named.Message + " (request id " + named.RequestId + " echoed)");

    private static void PingAfter(EngineChannel channel, string leg)
    {
        // The ping is not guarded, so a channel that stops answering after a named refusal ends
        // the run with exit 1.
        channel.Ping();
        Console.WriteLine("ping: ok (after " + leg + ")");
    }

    internal static string BoolWord(bool value) => value ? "true" : "false";

    /// <summary>
    /// ": kind:name, kind:name..." listing one member leg's table
    /// in wire order: ": field:roster, method:Append, ...", and
    /// nothing at all for a class with no members.
    /// </summary>
    public static string FormatMemberNames(EngineChannel.ClassMembers members)
    {
        // An empty member table adds nothing, so the line ends right after the closing
        // parenthesis.
        if (members.Members.Count == 0) return "";
        return ": " + string.Join(", ",
            members.Members.Select(entry => entry.Kind + ":" + entry.Name));
    }

    /// <summary>
    /// "screen 'token', popup 'name'", the resting popup named
    /// or "none" — the same shape for a requested observation
    /// and a requested travel_home landing.
    /// </summary>
    internal static string ObservedStateText(EngineChannel.ObservedState observed) =>
        observed.Popup is null
            ? "screen '" + observed.Screen + "', popup none"
            : $"screen '{observed.Screen}', popup '{observed.Popup}'";
}
