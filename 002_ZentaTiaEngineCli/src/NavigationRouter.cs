namespace ZentaTia.Engine.Cli;

/// <summary>
/// The supervised navigation router over one open channel: it observes the screen and samples the
/// action gate before its first press, settles showing popups only through the popup policy it was
/// given, and accepts a press only when its reply reports the leg's expected screen. Every frame is
/// recorded as a step; a step that does not reconcile throws a <see cref="NavigationException"/>
/// carrying the steps so far, and nothing is retried.
/// </summary>
internal sealed class NavigationRouter
{
    private readonly EngineChannel _channel;
    private readonly NavigationRouteTable _routes;
    private readonly IPopupPolicySeam _policy;
    private readonly List<NavigationStep> _steps = new();
    private IReadOnlyList<EngineChannel.ActionGateEntry>? _gate;

    public NavigationRouter(EngineChannel channel, NavigationRouteTable routes, IPopupPolicySeam policy)
    {
        _channel = channel;
        _routes = routes;
        _policy = policy;
    }

    /// <summary>Settles any popup the policy admits, then travels home; the reply must report the home screen.</summary>
    public NavigationResult TravelHomeStep()
    {
        NavigationLeg home = _routes.HomeRoute;
        // An unbound home leg is refused before any frame.
        if (!home.IsBound)
            throw Block("NAV_ROUTE_UNAVAILABLE", ErrorMessages.NavigationHomeRouteUnavailable(home.UnboundReason ?? "no element is bound for it"));
        Settle(Observe());
        RequireCapability(home.Capability, home.Render);
        EngineChannel.ObservedState arrived = _channel.TravelHome();
        Record(NavigationStepKind.TravelHome, null, _routes.HomeScreenName, arrived, "travelled");
        Expect(arrived, _routes.HomeScreenName, null, "travel_home");
        return new NavigationResult(_routes.HomeScreenName, arrived, _steps);
    }

    /// <summary>Walks the destination's one declared route from the home screen, leg by leg.</summary>
    public NavigationResult NavigateTo(string? destinationName)
    {
        NavigationDestination destination = _routes.Find(destinationName ?? "")
            ?? throw Block("NAV_DESTINATION_UNKNOWN", ErrorMessages.NavigationDestinationUnknown(destinationName ?? ""));
        NavigationRoute? route = destination.ShortcutRoute ?? destination.BattleTreeRoute;
        if (route is null)
            throw Block("NAV_ROUTE_UNAVAILABLE", ErrorMessages.NavigationRouteUnavailable(destination.Name, "no route is declared for it"));
        // The structural verdict comes first: a route with an unbound leg sends no frame at all.
        if (route.Steps.FirstOrDefault(leg => !leg.IsBound) is { } unbound)
            throw Block("NAV_ROUTE_UNAVAILABLE", ErrorMessages.NavigationRouteUnavailable(destination.Name,
                $"the {route.Name} route is unbound at '{unbound.ExpectedScreen}': {unbound.UnboundReason}"));

        EngineChannel.ObservedState current = Settle(Observe());
        // Routes start from home; this router never travels there on its own.
        if (current.Screen != _routes.HomeScreenName)
            throw Block("NAV_PRECONDITION_UNMET", ErrorMessages.NavigationPreconditionUnmet(destination.Name,
                $"the route starts from '{_routes.HomeScreenName}' but the client shows '{current.Screen}'"));
        foreach (NavigationLeg leg in route.Steps)
        {
            RequireCapability(leg.Capability, leg.Render);
            current = Press(leg.Element!, leg.ExpectedScreen, null);
            current = Settle(current);
        }

        return new NavigationResult(destination.Name, current, _steps);
    }

    /// <summary>Settles exactly the named popup (and the popups its settling reveals); a different or no popup defers.</summary>
    public NavigationResult SettlePopupsNow(string popup)
    {
        EngineChannel.ObservedState observed = Observe();
        if (observed.Popup != popup)
        {
            Record(NavigationStepKind.Blocked, null, observed.Screen, observed, "POPUP_NOT_SHOWING");
            throw new NavigationException("POPUP_NOT_SHOWING", ErrorMessages.PopupNotShowing(popup, observed.Popup), _steps);
        }

        EngineChannel.ObservedState settled = Settle(observed);
        return new NavigationResult(settled.Screen, settled, _steps);
    }

    private EngineChannel.ObservedState Observe()
    {
        EngineChannel.ObservedState observed = _channel.ObserveScreen();
        Record(NavigationStepKind.ObserveScreen, null, null, observed, "observed");
        return observed;
    }

    /// <summary>Dismisses popups while the policy says so; a block stops the route with the policy's own code.</summary>
    private EngineChannel.ObservedState Settle(EngineChannel.ObservedState observed)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        while (observed.Popup is not null)
        {
            PopupDecision decision = _policy.Decide(observed);
            if (decision.Action == PopupAction.None)
                break;
            if (decision.Action == PopupAction.Block)
            {
                Record(NavigationStepKind.Blocked, null, observed.Screen, observed, decision.Code);
                throw new NavigationException(decision.Code, decision.Message, _steps);
            }
            // A popup that returns after its own dismissal was not settled by it.
            if (!seen.Add(observed.Popup))
                throw Block("STEP_OUTCOME_AMBIGUOUS", ErrorMessages.StepOutcomeAmbiguous($"popup '{observed.Popup}' is still showing after its dismissal"));
            RequireCapability(decision.Capability, ErrorMessages.ActionElement(decision.Element!.Class, decision.Element.Name));
            observed = Press(decision.Element, decision.ExpectedScreen, decision.ExpectedPopup);
        }

        return observed;
    }

    private EngineChannel.ObservedState Press(ActionElement element, string expectedScreen, string? expectedPopup)
    {
        EngineChannel.ObservedState observed = _channel.ActivateElement(element);
        Record(NavigationStepKind.ActivateElement, element.Class + "." + element.Name, expectedScreen, observed, "pressed");
        Expect(observed, expectedScreen, expectedPopup, $"activate_element {element.Class}.{element.Name}");
        return observed;
    }

    private void Expect(EngineChannel.ObservedState observed, string expectedScreen, string? expectedPopup, string command)
    {
        if (observed.Screen != expectedScreen || observed.Popup != expectedPopup)
            throw Block("STEP_OUTCOME_AMBIGUOUS", ErrorMessages.StepOutcomeAmbiguous(
                $"{command} reported screen '{observed.Screen}' with {(observed.Popup is null ? "no popup" : $"popup '{observed.Popup}'")}, " +
                $"expected '{expectedScreen}' with {(expectedPopup is null ? "no popup" : $"popup '{expectedPopup}'")}"));
    }

    /// <summary>The action gate is sampled once per router, before its first press; an unreported capability counts as disabled.</summary>
    private void RequireCapability(string capability, string element)
    {
        if (_gate is null)
        {
            _gate = _channel.ActionGateState();
            Record(NavigationStepKind.ActionGateState, null, null, null, $"{_gate.Count} capabilities");
        }

        EngineChannel.ActionGateEntry? entry = _gate.FirstOrDefault(candidate => candidate.Capability == capability);
        if (entry is null)
            throw Block("CAPABILITY_DISABLED", ErrorMessages.NavigationCapabilityUnreported(capability));
        if (!entry.Enabled)
            throw Block("CAPABILITY_DISABLED", ErrorMessages.CapabilityDisabled(capability, element));
    }

    private void Record(NavigationStepKind kind, string? element, string? expectedScreen, EngineChannel.ObservedState? observed, string outcome)
        => _steps.Add(new NavigationStep(_steps.Count + 1, kind, element!, expectedScreen!, observed?.Screen!, observed?.Popup!, outcome));

    private NavigationException Block(string code, string message) => new(code, message, _steps.ToArray());
}
