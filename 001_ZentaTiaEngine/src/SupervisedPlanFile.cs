/*
 * Turns the JSON text of a supervised run plan into a SupervisedPlan, refusing anything malformed
 * by throwing a PAYLOAD_INVALID ChannelException. Control goes down the nesting: Parse handles the
 * top object, ParseRoutes the optional route table, then ParseDestination, ParseLegs, ParseLeg and
 * ParseElement, with BoundedString checking every string member. Each level works the same way: it
 * checks the JSON kind, records each member in one pass while refusing duplicate or unknown names,
 * and only then checks for required members. A route table from the file is checked against the
 * shipped table from NavigationRouteTable.Declared(). Approved keys are kept as plain strings in
 * file order and are not matched against declared actions here.
 */
using System.Text.Json;

namespace ZentaTia.Engine;

/// <summary>
/// Reads the file input of <c>run --file</c> into a fully-validated <see cref="SupervisedPlan"/>,
/// before anything is launched or opened: strict JSON input —
/// duplicate member names refused, unknown members refused, every required member
/// enforced, every string bounded, empty route lists refused.
/// </summary>
/// <remarks>
/// <para>
/// A plan omitting <c>routes</c> gets the shipped routes:
/// </para>
/// <code>
/// {
///   "run": "hourly-2026-07-01T09Z",
///   "done": false,
///   "approved": ["travel-home", "navigate shortcut-menu Level"],
///   "routes": {
///     "home": { "capability": "travel home", "expectedScreen": "Home",
///               "unboundReason": "the persistent icon bar" },
///     "destinations": [
///       {
///         "name": "Level",
///         "shortcut": [
///           { "capability": "use shortcut icon", "expectedScreen": "Shortcut Menu",
///             "element": { "class": "UITMGButton", "name": "shortcutButton" } },
///           { "capability": "press Level", "expectedScreen": "Level",
///             "element": { "class": "UITMGButton", "name": "activateButton",
///                          "namespace": "" } }
///         ]
///       }
///     ]
///   }
/// }
/// </code>
/// <para>
/// <c>approved</c> lists action keys in execution order (<c>travel-home</c>,
/// <c>dismiss &lt;popup&gt;</c>, <c>navigate &lt;route&gt; &lt;destination&gt;</c>);
/// <c>routes</c> is optional and defaults to the shipped table. When given, it names the
/// Home leg, whose expected screen must be the shipped Home screen, and its
/// <c>destinations</c> replace the shipped ones; each must be a destination this build
/// ships, bound once. A destination carries <c>shortcut</c> and/or <c>battleTree</c>; each
/// leg carries its capability id and expected screen, and either a concrete
/// <c>{class, name, namespace}</c> element or an explicit <c>unboundReason</c>. Only
/// well-formed input is refused here; whether an element resolves to exactly one live
/// element on the mounted session, execution decides.
/// </para>
/// </remarks>
public static class SupervisedPlanFile
{
    /// <summary>
    /// Command label passed to ErrorMessages.PayloadInvalid in every refusal, so all messages from
    /// this parser name the same command.
    /// </summary>
    private const string Cmd = "supervised run plan";

    // Memory bounds: a plan parses wholly before it launches or opens, so bound it before it
    // is read.
    private const int MaxApproved = 64;
    /// <summary>
    /// Also caps the number of legs in a single shortcut or battleTree route, because ParseLegs
    /// reuses this bound.
    /// </summary>
    private const int MaxDestinations = 64;
    /// <summary>
    /// Measured in code points, not UTF-16 chars, by BoundedString; it applies to every string
    /// member, including run, approved entries, capability ids and element fields.
    /// </summary>
    private const int MaxStringCodePoints = 128;

    /// <summary>
    /// Only builds the exception; each call site throws it, so the first failed check stops
    /// parsing.
    /// </summary>
    private static ChannelException Refuse(string reason) =>
        new("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(Cmd, reason), false);

    /// <summary>Parses <paramref name="json"/> strictly into a <see cref="SupervisedPlan"/>
    /// built from the declared navigation record and the run overrides it names.</summary>
    public static SupervisedPlan Parse(string json)
    {
        // Declared outside the try so the parse can be guarded on its own, and a successful
        // document can then be disposed by the using block below.
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(json);
        }
        catch (JsonException e)
        {
            // The parser's message is shortened through ErrorMessages.Truncate before it is put
            // into the refusal text.
            throw Refuse($"the plan is not valid JSON: {ErrorMessages.Truncate(e.Message)}");
        }

        // The JsonElements captured below are only valid while the document is alive, so all
        // parsing, ParseRoutes included, must finish inside this block; the result holds only
        // strings and records built from them.
        using (doc)
        {
            // Rules out arrays, strings and other non-object roots before EnumerateObject, which
            // requires an object.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw Refuse("the plan is not a JSON object");
            }

            string? run = null;
            var done = false;
            JsonElement approvedElement = default;
            var approvedPresent = false;
            JsonElement routesElement = default;
            var routesPresent = false;

            // Duplicates have to be caught by hand because the name-by-name switch would otherwise
            // let a later value overwrite an earlier one without notice.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonProperty property in doc.RootElement.EnumerateObject())
            {
                if (!seen.Add(property.Name))
                {
                    throw Refuse($"duplicate member '{property.Name}'");
                }

                // Members may appear in any order; approved and routes are only captured here and
                // checked after the loop, once every member has been seen.
                switch (property.Name)
                {
                    case "run":
                        if (property.Value.ValueKind != JsonValueKind.String)
                        {
                            throw Refuse("member 'run' is not a JSON string");
                        }
                        run = BoundedString("run", property.Value, minimum: 1);
                        break;
                    case "done":
                        // When done is absent it stays false; null or a number is refused rather
                        // than converted.
                        done = property.Value.ValueKind switch
                        {
                            JsonValueKind.True => true,
                            JsonValueKind.False => false,
                            _ => throw Refuse("member 'done' is not a JSON boolean"),
                        };
                        break;
                    case "approved":
                        approvedPresent = true;
                        approvedElement = property.Value;
                        break;
                    case "routes":
                        routesPresent = true;
                        routesElement = property.Value;
                        break;
                    default:
                        throw Refuse($"unknown member '{property.Name}'");
                }
            }

            // The presence flag is needed because the default JsonElement cannot tell an absent
            // member from one that was given.
            if (!approvedPresent)
            {
                throw Refuse("member 'approved' is missing");
            }
            if (approvedElement.ValueKind != JsonValueKind.Array)
            {
                throw Refuse("member 'approved' is not a JSON array");
            }

            // The count is checked before the list is allocated with that capacity, so an
            // oversized array is refused before its entries are read.
            var approvedCount = approvedElement.GetArrayLength();
            if (approvedCount > MaxApproved)
            {
                throw Refuse(
                    $"member 'approved' declares {approvedCount} actions; " +
                    $"the maximum is {MaxApproved}");
            }
            // An empty list is accepted here.
            var approved = new List<string>(approvedCount);
            var approvedIndex = 0;
            foreach (JsonElement item in approvedElement.EnumerateArray())
            {
                // The counter is incremented before use, so the message subtracts one; the first
                // entry is reported as approved entry 0.
                approvedIndex++;
                approved.Add(BoundedString($"approved entry {approvedIndex - 1}", item, minimum: 1));
            }

            // An absent routes member means the shipped table is used unchanged; a routes member
            // that is present replaces the shipped destinations with the file's own.
            var routes = routesPresent
                ? ParseRoutes(routesElement)
                : NavigationRouteTable.Declared();

            return new SupervisedPlan(run!, approved, routes, done);
        }
    }

    // ---------------------------------------------------------------------- routes

    private static NavigationRouteTable ParseRoutes(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object)
        {
            throw Refuse("member 'routes' is not a JSON object");
        }

        JsonElement homeElement = default;
        var homePresent = false;
        JsonElement destinationsElement = default;
        var destinationsPresent = false;

        // A separate name set is kept for the routes object; names seen at the top level do not
        // count here.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonProperty property in item.EnumerateObject())
        {
            if (!seen.Add(property.Name))
            {
                throw Refuse($"member 'routes' has a duplicate member '{property.Name}'");
            }

            switch (property.Name)
            {
                case "home":
                    homePresent = true;
                    homeElement = property.Value;
                    break;
                case "destinations":
                    destinationsPresent = true;
                    destinationsElement = property.Value;
                    break;
                default:
                    throw Refuse($"member 'routes' has an unknown member '{property.Name}'");
            }
        }

        if (!homePresent)
        {
            throw Refuse("member 'routes.home' is missing");
        }
        if (!destinationsPresent)
        {
            throw Refuse("member 'routes.destinations' is missing");
        }
        if (destinationsElement.ValueKind != JsonValueKind.Array)
        {
            throw Refuse("member 'routes.destinations' is not a JSON array");
        }

        var destinationCount = destinationsElement.GetArrayLength();
        // For example, an empty destinations array (0) or one with 65 entries is refused, while 1
        // through 64 entries pass.
        if (destinationCount is < 1 or > MaxDestinations)
        {
            throw Refuse(
                $"member 'routes.destinations' must hold 1..{MaxDestinations} entries " +
                $"(got {destinationCount})");
        }

        // The home leg goes through ParseLeg like any other leg, so it may be bound to an element
        // or left unbound with a reason.
        var home = ParseLeg("routes.home", homeElement);
        var shipped = NavigationRouteTable.Declared();
        // The comparison is ordinal, so "home" does not match a shipped "Home".
        if (!string.Equals(home.ExpectedScreen, shipped.HomeScreenName, StringComparison.Ordinal))
        {
            throw Refuse(
                $"home expectedScreen '{home.ExpectedScreen}' is not the shipped Home " +
                $"screen '{shipped.HomeScreenName}'");
        }

        var destinations = new List<NavigationDestination>(destinationCount);
        var names = new HashSet<string>(StringComparer.Ordinal);
        var index = 0;
        foreach (JsonElement entry in destinationsElement.EnumerateArray())
        {
            var destination = ParseDestination($"routes.destinations[{index}]", entry);
            // A destination from the file can only rebind a name the shipped table already has; it
            // cannot add a new one.
            if (shipped.Find(destination.Name) is null)
            {
                throw Refuse(
                    $"destination '{destination.Name}' is not shipped on this build");
            }
            // The set is ordinal, so names differing only by case count as distinct here.
            if (!names.Add(destination.Name))
            {
                throw Refuse($"destination '{destination.Name}' is bound more than once");
            }
            destinations.Add(destination);
            index++;
        }

        // The home screen name comes from the shipped table; the check above has already made the
        // home leg's expectedScreen equal to it.
        return new NavigationRouteTable(shipped.HomeScreenName, home, destinations);
    }

    private static NavigationDestination ParseDestination(string prefix, JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object)
        {
            throw Refuse($"{prefix} is not a JSON object");
        }

        string? name = null;
        JsonElement shortcutElement = default;
        var shortcutPresent = false;
        JsonElement battleTreeElement = default;
        var battleTreePresent = false;

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonProperty property in item.EnumerateObject())
        {
            if (!seen.Add(property.Name))
            {
                throw Refuse($"{prefix} has a duplicate member '{property.Name}'");
            }

            switch (property.Name)
            {
                case "name":
                    name = BoundedString($"{prefix}.name", property.Value, minimum: 1);
                    break;
                case "shortcut":
                    shortcutPresent = true;
                    shortcutElement = property.Value;
                    break;
                case "battleTree":
                    battleTreePresent = true;
                    battleTreeElement = property.Value;
                    break;
                default:
                    throw Refuse($"{prefix} has an unknown member '{property.Name}'");
            }
        }

        if (name is null)
        {
            throw Refuse($"{prefix}: member 'name' is missing");
        }
        // Supplying both is allowed; a destination with neither route is refused.
        if (!shortcutPresent && !battleTreePresent)
        {
            throw Refuse(
                $"{prefix} declares no route: give it 'shortcut', 'battleTree' or both");
        }

        // Route names are fixed to the same constants that SupervisedActions uses in its navigate
        // keys, for example navigate shortcut-menu Level.
        NavigationRoute? shortcut = shortcutPresent
            ? new NavigationRoute(
                SupervisedActions.ShortcutMenuRoute,
                ParseLegs($"{prefix}.shortcut", shortcutElement))
            : null;
        NavigationRoute? battleTree = battleTreePresent
            ? new NavigationRoute(
                SupervisedActions.BattleTreeRoute,
                ParseLegs($"{prefix}.battleTree", battleTreeElement))
            : null;

        return new NavigationDestination(name, shortcut, battleTree);
    }

    private static List<NavigationLeg> ParseLegs(string prefix, JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Array)
        {
            throw Refuse($"{prefix} is not a JSON array");
        }

        var count = item.GetArrayLength();
        // The lower bound refuses an empty route; the upper bound borrows MaxDestinations, so a
        // route has 1..64 legs.
        if (count is < 1 or > MaxDestinations)
        {
            throw Refuse(
                $"{prefix} must hold 1..{MaxDestinations} legs (got {count})");
        }

        var legs = new List<NavigationLeg>(count);
        var index = 0;
        foreach (JsonElement entry in item.EnumerateArray())
        {
            legs.Add(ParseLeg($"{prefix}[{index}]", entry));
            index++;
        }
        return legs;
    }

    private static NavigationLeg ParseLeg(string prefix, JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object)
        {
            throw Refuse($"{prefix} is not a JSON object");
        }

        string? capability = null;
        string? expectedScreen = null;
        string? unboundReason = null;
        JsonElement elementElement = default;
        var elementPresent = false;

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonProperty property in item.EnumerateObject())
        {
            if (!seen.Add(property.Name))
            {
                throw Refuse($"{prefix} has a duplicate member '{property.Name}'");
            }

            switch (property.Name)
            {
                case "capability":
                    capability = BoundedString($"{prefix}.capability", property.Value, minimum: 1);
                    break;
                case "expectedScreen":
                    expectedScreen =
                        BoundedString($"{prefix}.expectedScreen", property.Value, minimum: 1);
                    break;
                case "unboundReason":
                    unboundReason =
                        BoundedString($"{prefix}.unboundReason", property.Value, minimum: 1);
                    break;
                case "element":
                    elementPresent = true;
                    elementElement = property.Value;
                    break;
                default:
                    throw Refuse($"{prefix} has an unknown member '{property.Name}'");
            }
        }

        if (capability is null)
        {
            throw Refuse($"{prefix}: member 'capability' is missing");
        }
        if (expectedScreen is null)
        {
            throw Refuse($"{prefix}: member 'expectedScreen' is missing");
        }
        // Refuses whenever both sides agree. Element plus unboundReason gives true == true;
        // neither member gives false == false. Only exactly one of the two passes.
        if (elementPresent == (unboundReason is not null))
        {
            throw Refuse(
                $"{prefix} must declare exactly one of 'element' and 'unboundReason'");
        }
        if (!elementPresent)
        {
            // The argument order differs from Bound below: here the expected screen comes before
            // the reason, while Bound takes the element before the expected screen.
            return NavigationLeg.Unbound(capability, expectedScreen, unboundReason!);
        }

        var element = ParseElement($"{prefix}.element", elementElement);
        return NavigationLeg.Bound(capability, element, expectedScreen);
    }

    private static ActionElement ParseElement(string prefix, JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object)
        {
            throw Refuse($"{prefix} is not a JSON object");
        }

        string? className = null;
        string? elementName = null;
        string? nameSpace = null;

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonProperty property in item.EnumerateObject())
        {
            if (!seen.Add(property.Name))
            {
                throw Refuse($"{prefix} has a duplicate member '{property.Name}'");
            }

            switch (property.Name)
            {
                case "class":
                    className = BoundedString($"{prefix}.class", property.Value, minimum: 1);
                    break;
                case "name":
                    elementName = BoundedString($"{prefix}.name", property.Value, minimum: 1);
                    break;
                case "namespace":
                    // Minimum 0 allows an empty namespace such as the "" in the example. An absent
                    // namespace stays null, so null and "" reach ActionElement as different
                    // values.
                    nameSpace = BoundedString($"{prefix}.namespace", property.Value, minimum: 0);
                    break;
                default:
                    throw Refuse($"{prefix} has an unknown member '{property.Name}'");
            }
        }

        if (className is null)
        {
            throw Refuse($"{prefix}: member 'class' is missing");
        }
        if (elementName is null)
        {
            throw Refuse($"{prefix}: member 'name' is missing");
        }

        return new ActionElement(className, elementName, nameSpace);
    }

    // ---------------------------------------------------------------------- helpers

    private static string BoundedString(string prefix, JsonElement item, int minimum)
    {
        // The kind check comes before GetString, which would throw on a non-string kind instead of
        // producing a refusal.
        if (item.ValueKind != JsonValueKind.String)
        {
            throw Refuse($"{prefix} is not a JSON string");
        }

        var text = item.GetString();
        // Example: "Level" counts 5 code points and passes 1..128, while an empty name fails its
        // minimum of 1.
        var code = FrameJson.CountCodePoints(text);
        if (code < minimum || code > MaxStringCodePoints)
        {
            throw Refuse(
                $"{prefix} is not within {minimum}..{MaxStringCodePoints} " +
                "code points");
        }
        // GetString does not return null for a String-kind element, which the check above has
        // confirmed.
        return text!;
    }
}
