namespace ZentaTia.Engine;

/// <summary>One leg of a navigation route: the catalogued element that takes the picture from one screen to the next, and the
/// screen that readback must confirm comes next. A transition is recorded only from a confirming readback — the leg is
/// an intent, the confirming readback is the fact. A leg whose <see cref="Element"/> is <c>null</c> was recorded and not bound on
/// this designer build: its button lives on a list row whose clip the live layout walk discards (<c>dataViewLib</c>'s
/// <c>DataItemElement</c> builds a <c>ViewElement</c>, and <c>GetRectangleInfo</c> rejects any <c>GetType() != ViewElement</c>),
/// so the element cannot be located on the designer projection and binding it would drive the wrong row.
/// <paramref name="Capability"/> names the catalogued capability an unbound leg is recorded under
/// (<c>GameData.Capabilities</c> in <c>game-data/45_navigation.tsv</c>); <paramref name="UnboundReason"/> says exactly why the
/// element is unbound.</summary>
public sealed record NavigationLeg(string Capability, ActionElement? Element, string ExpectedScreen, string? UnboundReason = null)
{
    /// <summary>A leg whose element is bound on the designer projection.</summary>
    public static NavigationLeg Bound(string capability, ActionElement element, string expectedScreen) =>
        new(capability, element, expectedScreen);

    /// <summary>An unconfirmed leg, recorded as an intent only: its button sits on a row the designer projection does not
    /// expose, so the element is unbound on this build and the live layout walk supplies it.</summary>
    public static NavigationLeg Unbound(string capability, string expectedScreen, string reason) =>
        new(capability, null, expectedScreen, reason);

    /// <summary>True when <see cref="Element"/> is bound on the designer projection — the precondition for pressing the leg.</summary>
    public bool IsBound => Element is not null;

    /// <summary>The element as catalogued, or a plain statement that the leg is unbound — diagnostic strings, not outcomes.</summary>
    public string Render => Element is null ? "(no element bound)" : ErrorMessages.ActionElement(Element.Class, Element.Name);
}

/// <summary>Ordered route from the village home screen: every leg's press is confirmed by the next readback, in order.</summary>
public sealed record NavigationRoute(string Name, IReadOnlyList<NavigationLeg> Steps);

/// <summary>One named destination with a route per launch method, resolved from the engine's declared route table.
/// Two travel routes lead to every destination:
/// <list type="bullet">
///   <item><see cref="ShortcutRoute"/> — the keyboard menu: <c>F12</c> opens the hidden shortcut menu (the executable's
///   <c>Alt Is Ctrl</c> / <c>Alt Is F12</c> convention), then a row invokes the destination's command directly.</item>
///   <item><see cref="BattleTreeRoute"/> — the battle route: the village's battle entry, then the battle-mode picker's
///   area list to the destination row. Where the game's channel flows (<c>ZentaTia.Channel</c>) drive a destination, the
///   channel opens it through the game's own invocation path; the route records the same destination's UI path, bound where
///   the designer projection and the live layout walk locate it and unbound — recorded as an intent — where the process
///   discards the row's clip before the projection can see it.</item>
/// </list>
/// Every route leg is an elements-file entry pressed through the framework's <c>ITreeRoutingContext.RouteToElement</c> whose
/// arrival readback then confirms the landing screen, then the destination arrival's own element press (<c>OnClick</c> through
/// the same routing channel) whose readback is the destination's confirming proof — <c>FindButtonInline</c> deliberately puts
/// the command target on the PAGE (Client.dll/ViewModel/Contextes/Village/HUD/BattleMapButtonContext.cs),
/// so the destination element that belongs to the arriving screen is its page-level command, which the page-binding index
/// locates under <c>BasePageViewModel.OnClick</c>.
/// </summary>
public sealed record NavigationDestination(string Name, NavigationRoute ShortcutRoute, NavigationRoute BattleTreeRoute);

/// <summary>The engine's declared route table: the one place these implementations encode where each command sits on each
/// launch screen's UI path. It is <b>route data</b>, not destination knowledge — the launch method picks the route
/// (<see cref="LaunchMethod"/>), the route's elements do the driving, and every leg is confirmed by the next readback before
/// the next press, exactly as the channel flows confirm their opener guards before driving. The engine picks no arena, boss
/// or timing: <see cref="NavigationDestination"/> is the launchable data the launching CODE supplies, and an undeclared
/// destination fails loudly in <see cref="Find"/> instead of guessing.
/// Connections per the executable's <c>engine-ux.md</c> and
/// <c>GameStrings.Loading.en.xaml</c>: the shortcut menu's BATTLE/ARENA/TAG TEAM ARENA/IRON TWINS entries
/// (<c>HiddenMenuContext.Goto*Arena</c>, <c>GotoIronTwins</c>) each call <c>Main.BattleHandler</c> — the battle route's
/// opener; the village making-camp button (<c>BattleMapButtonContext.OnClick</c>) opens the world map
/// (<c>OnBattlerMapRequest</c> → <c>WorldMapModeVM</c>), whose area list holds the mode pickers; a battle mode's view-model
/// (<c>ArenaModeVM</c>, <c>TagTeamModeVM</c>, <c>BossAreaModeVM</c>) lists only its own kind (arena areas /
/// <c>AreaType.TagStage</c> areas / boss-entry areas), so each mode holds one picker destination.</summary>
public sealed class NavigationRouteTable
{
    /// <summary>The home screen name the routes start from (<c>GameData.Screens</c> in <c>game-data/31_screens.tsv</c>).</summary>
    private const string HomeScreen = "home";
    /// <summary>The area-picker screen the battle-tree route lands on before it reads the destination rows
    /// (<c>battle-map</c> is the one catalogued region inside the shared <c>ic-app</c> process).</summary>
    private const string BattleMapScreen = "battle-map";

    /// <summary>Builds a table from a home screen, its home route leg and the destinations in display order.</summary>
    public NavigationRouteTable(string homeScreen, NavigationLeg homeRoute, IEnumerable<NavigationDestination> destinations)
    {
        // The name is stored as given and is not compared with HomeRoute's expected screen.
        // Declared passes the same "home" constant to both, so for the declared table they match.
        HomeScreenName = homeScreen;
        // Boundness is not checked here. Declared always supplies a bound leg.
        HomeRoute = homeRoute;
        // ToArray takes a snapshot, so the caller's sequence is enumerated once and later changes
        // to it never reach the table. A null sequence throws here. Duplicate names are kept, and
        // Find returns the first one in display order.
        Destinations = destinations.ToArray();
    }

    /// <summary>Home screen name the route table starts every route from.</summary>
    public string HomeScreenName { get; }
    /// <summary>The home route's single leg — <c>ZentaTia.GameRead/FlowElements/TreeRouting.xml</c> <c>OnHome</c> — confirmed
    /// by the home screen readback before the route reads its destination rows: it brings the screen back to a row the live
    /// layout walk enumerates even after an out-of-band hop left it elsewhere.</summary>
    public NavigationLeg HomeRoute { get; }
    /// <summary>Destinations in display order (<c>GameData.DestinationOrder</c> in <c>game-data/45_navigation.tsv</c>).</summary>
    public IReadOnlyList<NavigationDestination> Destinations { get; }
    /// <summary>The destination with this name, or <c>null</c>. Callers turn a missing name into a named refusal; the table
    /// never substitutes a neighbour.</summary>
    public NavigationDestination? Find(string name) => Destinations.FirstOrDefault(destination => destination.Name == name);

    /// <summary>Builds the table purely from the declared constants and elements of this class.</summary>
    public static NavigationRouteTable Declared()
    {
        // HomeRouteElement and the other element fields are declared further down, but static
        // field initializers run before any static method of the type. They are therefore non-null
        // when Declared or Arena reads them. Moving them into another static initializer placed
        // above them would make them null.
        var home = NavigationLeg.Bound("battle-tree-routing", HomeRouteElement, HomeScreen);
        // Each destination name also serves as its final expected screen, e.g. "tag-arena". Every
        // destination carries 5 legs: the shortcut route has 1 bound and 1 unbound, and the battle
        // tree has 1 bound and 2 unbound. The four declared destinations therefore hold 20 legs, 8
        // bound and 12 unbound, plus the bound home leg.
        return new NavigationRouteTable(HomeScreen, home,
        [
            Arena("live-arena", "Live Arena"),
            Arena("classic-arena", "Classic Arena"),
            Arena("tag-arena", "Tag Team Arena"),
            Arena("iron-twins", "Iron Twins"),
        ]);
    }

    /// <summary>Builds one arena destination's two routes. The shortcut menu's opener and the village's battle entry are bound
    /// on the designer projection; the arena's row in the shortcut menu and the two rows inside the world map's area list are
    /// built by the page's datacontext-driven item container, live at runtime, so their route legs stand as recorded-unbound
    /// intents with the reason recorded — never substituted with a neighbouring row.</summary>
    private static NavigationDestination Arena(string screen, string label) => new(screen,
        new NavigationRoute("shortcut menu",
        [
            NavigationLeg.Bound("shortcut-menu-routing", ShortcutMenuElement, HomeScreen),
            NavigationLeg.Unbound("shortcut-menu-routing", screen, $"the Shortcut menu's {label} entry is not bound on this build (the live layout walk binds it)"),
        ]),
        new NavigationRoute("battle tree",
        [
            NavigationLeg.Bound("battle-tree-routing", BattleButtonElement, BattleMapScreen),
            NavigationLeg.Unbound("battle-tree-routing", BattleMapScreen, $"the area picker's {label} group row is not bound on this build (the live layout walk binds it)"),
            NavigationLeg.Unbound("battle-tree-routing", screen, $"the {label} destination entry is not bound on this build (the live layout walk binds it)"),
        ]));

    /// <summary>The branch's home route — the elements-file <c>TreeRouting.xml</c> <c>OnHome</c> entry, which primes the screen
    /// and then runs exactly <c>GoHomeCommand.Invoke()</c>, the executable's own home route. A viable forward route: the live
    /// readback that followed showed the screen return to home region with the destination screen catalogued.</summary>
    private static readonly ActionElement HomeRouteElement = new("AppViewModel", "OnHome", "Client.ViewModel");
    /// <summary>The village's battle entry — <c>BattleMapButtonContext.OnClick</c> opens the world map
    /// (<c>OnBattlerMapRequest</c> → <c>WorldMapModeVM</c>), whose modes' areas hold the destination rows.</summary>
    private static readonly ActionElement BattleButtonElement = new("BattleMapButtonContext", "OnClick", "Client.ViewModel.Contextes.Village.HUD");
    /// <summary>The shortcut menu's opener — <c>HiddenMenuContext.OnOpen</c> opens the menu whose arena rows call
    /// <c>Main.BattleHandler</c>, so the same opener that serves the destination's channel flow serves this route leg.</summary>
    private static readonly ActionElement ShortcutMenuElement = new("HiddenMenuContext", "OnOpen", "Client.ViewModel.Contextes.Village.HiddenMenu");
}

/// <summary>The readback-directed popup rule's verdict for one observed <c>ObservedPopup</c>. <see cref="Action"/> is
/// <c>None</c> when no popup blocks the route, <c>Dismiss</c> for a popup left through a catalogued dismissal element, or
/// <c>Block</c> for a popup whose close element carries a body-locked guard or an arrangement the body state does not
/// satisfy. The health and energy refill elements are known background interactions and are not classified as popups.</summary>
public sealed record PopupDecision
{
    /// <summary>
    /// This constructor is private, so only None, Dismiss and Block create instances, which fixes
    /// which fields are filled for each Action. Code and Message are empty strings, not null, for
    /// None and Dismiss. Capability and ExpectedScreen are empty for None and Block.
    /// </summary>
    private PopupDecision(PopupAction action, string capability, ActionElement? element, string expectedScreen, string? expectedPopup, string code, string message)
    {
        Action = action;
        Capability = capability;
        Element = element;
        ExpectedScreen = expectedScreen;
        ExpectedPopup = expectedPopup;
        Code = code;
        Message = message;
    }

    /// <summary>No popup blocks the route.</summary>
    public static PopupDecision None { get; } = new(PopupAction.None, "", null, "", null, "", "");

    /// <summary>Press this named dismissal element to leave the popup; <paramref name="expectedPopup"/> was seen popped up
    /// in the walk at this tier and is cleared after the press.</summary>
    public static PopupDecision Dismiss(string capability, ActionElement element, string expectedScreen, string? expectedPopup) =>
        new(PopupAction.Dismiss, capability, element, expectedScreen, expectedPopup, "", "");

    /// <summary>Fail this developer route with an exact <paramref name="code"/> and <paramref name="message"/>.
    /// Never substitutes a guess.</summary>
    public static PopupDecision Block(string code, string message) =>
        new(PopupAction.Block, "", null, "", null, code, message);

    /// <summary>
    /// Check Action before reading the rest, because the other properties are only meaningful for
    /// the action that set them.
    /// </summary>
    public PopupAction Action { get; }
    public string Capability { get; }
    /// <summary>
    /// Set only by Dismiss. It is null for None and Block.
    /// </summary>
    public ActionElement? Element { get; }
    public string ExpectedScreen { get; }
    /// <summary>
    /// This can be null even for Dismiss, because the caller decides whether a popup name was seen.
    /// </summary>
    public string? ExpectedPopup { get; }
    /// <summary>
    /// Set only by Block. It stays empty for None and Dismiss, so an empty Code does not tell
    /// Dismiss apart from None.
    /// </summary>
    public string Code { get; }
    public string Message { get; }
}

/// <summary>One press in the developer navigation loop: compare catalogued element, pointer button and probe
/// outcome. <see cref="ObservedScreen"/> and <see cref="ObservedPopup"/> come from the EngineChannel's texture
/// inspection and are the ONLY external evidence that an element press
/// transitioned the game — the recorded data in <c>game-data/45_navigation.tsv</c> supplies the handler and the bittest
/// <see cref="ExpectedScreen"/> confirms the route, and the loop refuses to proceed without a step record for each
/// click, probe and element press.</summary>
public sealed record NavigationStep(
    int Sequence,
    NavigationStepKind Kind,
    string Element,
    string ExpectedScreen,
    string ObservedScreen,
    string ObservedPopup,
    string Outcome);

/// <summary>Route to <paramref name="Destination"/> confirmed by readback: every leg's bittest confirming readback of
/// <see cref="EngineChannel.ObservedState.Screen"/> validated the landing screen, every popup encountered was dismissed, and
/// <see cref="Final"/> reports the destination with no popup left and the body empty. <see cref="Steps"/> is the probe record.</summary>
public sealed record NavigationResult(string Destination, EngineChannel.ObservedState Final, IReadOnlyList<NavigationStep> Steps);

/// <summary>A route that could not be confirmed and carries a failing <see cref="Code"/> plus the probe record collected so far
/// — it never substitutes a guess for a missing transition.</summary>
public sealed class NavigationException : Exception
{
    /// <summary>A route that could not be confirmed. <paramref name="code"/> names the game-data fact that was
    /// missing and <paramref name="steps"/> carries the probe record collected so far.</summary>
    public NavigationException(string code, string message, IReadOnlyList<NavigationStep> steps)
        : base(message)
    {
        // Code is kept apart from the message, which goes to Exception.Message through the base
        // constructor. Callers match on Code and show Message.
        Code = code;
        // The list is kept as passed and is not copied. A caller that goes on adding to a mutable
        // list after throwing changes what this exception reports. The route table's constructor,
        // by contrast, copies its destinations.
        Steps = steps;
    }

    /// <summary>The failing code, naming the game-data fact that was missing.</summary>
    public string Code { get; }
    /// <summary>Probe records collected before the failure.</summary>
    public IReadOnlyList<NavigationStep> Steps { get; }
}
