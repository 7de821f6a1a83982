namespace ZentaTia.Engine;

/// <summary>
/// One supervised action the bot declares to run unattended: the Home travel, a popup
/// resolution, or a shortcut-menu / battle-tree destination. A record, because the
/// declared set is compared by value (determinism).
/// </summary>
/// <param name="Key">
/// The stable identity the report cites for the action, for example
/// <c>travel-home</c>, <c>dismiss daily-offer</c> or
/// <c>navigate shortcut-menu Level</c>.
/// </param>
/// <param name="Kind">How the action is driven.</param>
/// <param name="RouteName">
/// The declared navigation route a <see cref="SupervisedActionKind.Navigate"/> action runs;
/// otherwise <c>null</c>.
/// </param>
/// <param name="Destination">
/// The destination a <see cref="SupervisedActionKind.Navigate"/> action travels to;
/// otherwise <c>null</c>.
/// </param>
/// <param name="Popup">
/// The declared popup a <see cref="SupervisedActionKind.Popup"/> action resolves;
/// otherwise <c>null</c>.
/// </param>
public sealed record SupervisedAction(
    string Key,
    SupervisedActionKind Kind,
    string? RouteName = null,
    string? Destination = null,
    string? Popup = null);

/// <summary>
/// Where the declared set of <see cref="SupervisedAction"/> values comes from: Home, the
/// declared popups and the declared navigation destinations.
/// </summary>
public static class SupervisedActions
{
    /// <summary>The stable key of the travel-Home action.</summary>
    public const string TravelHome = "travel-home";

    /// <summary>The route name of a shortcut-menu destination action.</summary>
    public const string ShortcutMenuRoute = "shortcut-menu";

    /// <summary>The route name of a battle-tree destination action.</summary>
    public const string BattleTreeRoute = "battle-tree";

    /// <summary>The popup name of the daily offer.</summary>
    public const string DailyOfferPopup = "daily-offer";

    /// <summary>The popup name of the single-time (shop) offer.</summary>
    public const string SingleTimeOfferPopup = "single-time-offer";

    /// <summary>The popup name of the battle-result review.</summary>
    public const string BattleReviewPopup = "battle-review";

    /// <summary>The per-popup selector of the dismissal resolution.</summary>
    public const string Dismiss = "dismiss";

    /// <summary>The per-popup selector of the decline resolution.</summary>
    public const string Decline = "decline";

    /// <summary>The per-popup selector of the resolve resolution.</summary>
    public const string Resolve = "resolve";

    /// <summary>The declared set of supervised actions, derived from committed knowledge
    /// read again: Home travel, one shortcut-menu action and one battle-tree action per
    /// declared destination, and one action per popup resolution route.</summary>
    public static IReadOnlyList<SupervisedAction> Declared()
    {
        // Home travel is always the first declared action and the rest follow in a fixed order.
        // Two calls over the same table therefore give lists that are equal element by element.
        var actions = new List<SupervisedAction>
        {
            new(TravelHome, SupervisedActionKind.TravelHome),
        };

        // Reads the shipped route table, not a plan's own routes, so a plan file neither widens
        // nor narrows this set.
        foreach (NavigationDestination destination in
                 NavigationRouteTable.Declared().Destinations)
        {
            // Both route actions are added for every destination without checking which routes it
            // carries. With three destinations the list holds 1 + 2×3 + 3 = 10 actions.
            actions.Add(Navigate(ShortcutMenuRoute, destination.Name));
            actions.Add(Navigate(BattleTreeRoute, destination.Name));
        }

        // Names each popup's one declared resolution route: the daily offer is dismissed,
        // the single-time offer is declined and the battle-result review is resolved.
        actions.Add(new SupervisedAction(
            "dismiss daily-offer", SupervisedActionKind.Popup, Popup: DailyOfferPopup));
        actions.Add(new SupervisedAction(
            "decline single-time-offer", SupervisedActionKind.Popup,
            Popup: SingleTimeOfferPopup));
        actions.Add(new SupervisedAction(
            "resolve battle-review", SupervisedActionKind.Popup, Popup: BattleReviewPopup));
        // Each call builds and returns a new list.
        return actions;
    }

    /// <summary>
    /// The key joins route and destination with single spaces: (shortcut-menu, Level) gives
    /// "navigate shortcut-menu Level", the form a plan lists under approved.
    /// </summary>
    private static SupervisedAction Navigate(string route, string destination) => new(
        $"navigate {route} {destination}",
        SupervisedActionKind.Navigate,
        RouteName: route,
        Destination: destination);

    /// <summary>The action declared under <paramref name="key"/>, or <c>null</c>.</summary>
    public static SupervisedAction? Find(
        IReadOnlyList<SupervisedAction> declared, string key) =>
        declared.FirstOrDefault(action => string.Equals(action.Key, key, StringComparison.Ordinal));
}

/// <summary>
/// The plan a supervised run executes: the run label stamped in the report name, the
/// approved action list, the navigation route table the actions travel and a done flag.
/// </summary>
/// <param name="RunLabel">The label stamped in the report name.</param>
/// <param name="Approved">
/// The approved actions, by <see cref="SupervisedAction.Key"/>, in execution order.
/// </param>
/// <param name="Routes">
/// The route table the actions travel: the shipped routes, or a file's table.
/// </param>
/// <param name="Done">Whether the plan reports itself done.</param>
public sealed record SupervisedPlan(
    string RunLabel,
    IReadOnlyList<string> Approved,
    NavigationRouteTable Routes,
    bool Done = false);
