using System.Text.Json;
using ZentaTia.Engine;

namespace ZentaTia.Stubs.GameClient;

/// <summary>
/// The screen and action commands: observe_screen, travel_home, activate_element, open_view and
/// action_gate_state, answered from the state's screen, home, views and action capabilities. A
/// landing changes the state's screen.
/// </summary>
public sealed class ScreenCommands(GameState state)
{
    private int _viewToken;

    public static void Register(CommandTable table, GameState state)
    {
        var commands = new ScreenCommands(state);
        table.Add("observe_screen", (id, _) => commands.Observed(id));
        table.Add("travel_home", (id, _) => commands.Land(id, state.Home));
        table.Add("activate_element", commands.ActivateElement);
        table.Add("open_view", commands.OpenView);
        table.Add("action_gate_state", (id, _) => FrameJson.EncodeActionGateStateReply(id,
            state.Actions.Select(action => (action.Capability, action.Enabled, action.Cause?.Code!, action.Cause?.Message!))));
    }

    private byte[] Observed(long id) => state.Screen is { } screen
        ? FrameJson.EncodeObservedStateReply(id, screen.Screen, screen.Popup!)
        : throw new Refusal("SCREEN_NOT_RECOGNIZED", ErrorMessages.ScreenNotRecognized);

    private byte[] Land(long id, ScreenState? landing)
    {
        if (landing != null) state.Screen = new() { Screen = landing.Screen, Popup = landing.Popup };
        return Observed(id);
    }

    /// <summary>Activates a method element of an enabled action capability; one only in disabled
    /// capabilities is CAPABILITY_DISABLED, and one in none is not actionable.</summary>
    private byte[] ActivateElement(long id, JsonElement payload)
    {
        const string cmd = "activate_element";
        if (!payload.TryGetProperty("element", out var element) || element.ValueKind != JsonValueKind.Object)
            throw new Refusal("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(cmd, "member 'element' is missing"));
        var className = CommandTable.Text(cmd, element, "class");
        var name = CommandTable.Text(cmd, element, "name");
        var namespc = CommandTable.OptionalText(cmd, element, "namespace");
        var holders = state.Actions.SelectMany(action => action.Elements
                .Where(item => item.Class == className && item.Name == name &&
                               (namespc == null || (item.Namespace ?? "") == namespc))
                .Select(item => (Action: action, Element: item)))
            .ToArray();
        var text = ErrorMessages.Element("method", className, name, namespc ?? "");
        if (holders.FirstOrDefault(holder => holder.Action.Enabled) is { Action: not null } enabled)
            return Land(id, enabled.Element.Lands);
        throw holders.Length > 0
            ? new Refusal("CAPABILITY_DISABLED", ErrorMessages.CapabilityDisabled(holders[0].Action.Capability, text))
            : new Refusal("ELEMENT_NOT_ACTIONABLE",
                ErrorMessages.ElementNotActionable(text, ErrorMessages.ElementReasons.OutsideGateSet));
    }

    /// <summary>Opens one of the state's views; the token counts the dispatches.</summary>
    private byte[] OpenView(long id, JsonElement payload)
    {
        var target = CommandTable.Text("open_view", payload, "target");
        if (!state.Views.TryGetValue(target, out var screen))
            throw new Refusal("NAV_TARGET_UNSUPPORTED", ErrorMessages.NavigationTargetUnsupported(target));
        state.Screen = new() { Screen = screen };
        return FrameJson.EncodeOpenViewSuccessReply(id, target, ++_viewToken);
    }
}
