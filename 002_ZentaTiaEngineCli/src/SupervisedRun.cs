using ZentaTia.Engine;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// P8-05: the product's granted-bounds execution, behind `run-supervised` (command
/// `14-supervised-run`). The operator's approval register — a <c>SupervisedRun</c> plan
/// file — declares the exact actions they approve this session; the engine attaches to
/// the open, unmodified client and performs them now, in the declared order, through
/// the P8-06 navigation router. This one-shot mode takes no live orders afterwards: the
/// process exits when the approved order is complete or a step blocks. The wait-resync
/// variant that holds the channel open and re-reads the file is P8-07.
///
/// One message vocabulary, additions only: attach, <c>set_home_route</c>,
/// <c>capture_deployment</c> (explicit capture or the shortcut's deploy auto-capture),
/// <c>engage_deployment</c>, the supervised client-thread router family, and
/// <c>observe_screen</c>. No field of any message carries a string that addresses a
/// control — every element an approved action touches is bound verbatim to its P8-01
/// catalog capability and this build's reflection shape before its first message; a
/// fact the build does not provide is refused at plan parse, before anything attaches,
/// with no fallback and no coordinates.
///
/// The approval gate is structural, not advisory: unapproved popup dispatch is the
/// failure the release forbids (P8-10), so the popup policy the router consults refuses
/// to dispatch any catalogued popup that the performed approved action's bounds do not
/// name — the named popup and the popups its settling reveals. Such a refusal carries
/// <c>ACTION_NOT_APPROVED</c> and is non-retryable (contract §3.4). Popups the policy
/// <i>blocks</i> anyway (detect-only and ambiguous popups) still block.
///
/// Every approved action is followed by a read-back — a fresh <c>observe_screen</c> the
/// action's replies must agree with — before the next approval is attempted, so state
/// the game changed on its own can never be acted on blind or under a stale reading.
/// </summary>
public static class SupervisedRun
{
    /// <summary>The file and the declared catalog only — proves the register before any
    /// attach (command `14-supervised-run.dry`).</summary>
    public static int DryRun(string planPath)
    {
        // A dry run parses, checks the preflight and prints verdicts exactly like Run. Plan and
        // preflight failures return 2, and no client is attached.
        Prepared prepared;
        try { prepared = Prepare(planPath); }
        catch (ChannelException e)
        {
            Console.Error.WriteLine(e.Code + ": " + e.Message);
            return 2;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("INTERNAL: unexpected failure: " + e.Message);
            return 2;
        }

        PrintHeader(prepared);
        try { PrintPreflight(prepared); }
        catch (ChannelException e)
        {
            Console.Error.WriteLine(e.Code + ": " + e.Message);
            return 2;
        }

        PrintVerdicts(prepared);
        // Refused is declared minus approved; for example, 5 declared and 2 approved prints 3
        // refused.
        Console.WriteLine($"dry run: no client was attached and no action was attempted; {prepared.Order.Count} approved, {prepared.Declared.Count - prepared.Order.Count} refused");
        return 0;
    }

    public static int Run(int pid, string planPath, TimeSpan? replyTimeout = null)
    {
        Prepared prepared;
        try { prepared = Prepare(planPath); }
        catch (ChannelException e)
        {
            Console.Error.WriteLine(e.Code + ": " + e.Message);
            return 2;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("INTERNAL: unexpected failure: " + e.Message);
            return 2;
        }

        PrintHeader(prepared);
        try { PrintPreflight(prepared); }
        catch (ChannelException e)
        {
            Console.Error.WriteLine(e.Code + ": " + e.Message);
            return 2;
        }

        PrintVerdicts(prepared);
        // When nothing is approved, the run ends with 0 and never opens a channel to the client.
        if (prepared.Order.Count == 0)
        {
            Console.WriteLine("run complete: 0 done, 0 deferred, 0 refused — the register approved no action");
            return 0;
        }

        try
        {
            using EngineChannel channel = EngineChannel.Open(pid, replyTimeout: replyTimeout);
            Console.WriteLine($"attach: hello ok; helper impl '{channel.HelperImpl}'");
            return Execute(channel, prepared);
        }
        catch (ChannelException e)
        {
            Console.Error.WriteLine(e.Code + ": " + e.Message);
            // Failures after the plan was accepted (attach or channel) return 1, unlike plan and
            // preflight failures, which return 2.
            return 1;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("INTERNAL: unexpected failure: " + e.Message);
            return 1;
        }
    }

    /// <summary>The parsed plan, bound to this build's declared actions and popup policy.</summary>
    private sealed record Prepared(
        string PlanPath,
        SupervisedPlan Plan,
        IReadOnlyList<SupervisedAction> Declared,
        IReadOnlyList<SupervisedAction> Order,
        PopupPolicy Policy);

    private static Prepared Prepare(string planPath)
    {
        SupervisedPlan plan;
        // A ChannelException from the parser passes through with its own code. Any other failure,
        // such as a missing or unreadable file, becomes PAYLOAD_INVALID with a truncated message.
        try { plan = SupervisedPlanFile.Parse(File.ReadAllText(planPath)); }
        catch (ChannelException) { throw; }
        catch (Exception e)
        {
            throw new ChannelException("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid("supervised run plan",
                "the plan file could not be read: " + ErrorMessages.Truncate(e.Message)), closesChannel: false);
        }

        IReadOnlyList<SupervisedAction> declared = SupervisedActions.Declared();
        var order = new List<SupervisedAction>(plan.Approved.Count);
        foreach (string key in plan.Approved)
        {
            SupervisedAction? action = SupervisedActions.Find(declared, key);
            if (action is null)
                throw new ChannelException("APPROVAL_UNKNOWN_ACTION", ErrorMessages.ApprovalUnknownAction(key), closesChannel: false);
            // Duplicates are detected by the resolved action's key, not by the raw text of the
            // plan entry.
            if (order.Any(existing => string.Equals(existing.Key, action.Key, StringComparison.Ordinal)))
                throw new ChannelException("APPROVAL_DUPLICATE", ErrorMessages.ApprovalDuplicate(key), closesChannel: false);
            order.Add(action);
        }

        return new Prepared(planPath, plan, declared, order, PopupPolicy.Declared());
    }

    private static void PrintHeader(Prepared prepared)
    {
        Console.WriteLine($"supervised run: {prepared.PlanPath}");
        if (prepared.Plan.RunLabel is { } label)
            Console.WriteLine($"run: {label}");
        Console.WriteLine($"register: {prepared.Order.Count} approved action(s); " +
                          $"this build declares {prepared.Declared.Count} action(s)");
    }

    private static void PrintVerdicts(Prepared prepared)
    {
        foreach (SupervisedAction action in prepared.Declared)
        {
            bool approved = prepared.Order.Any(a => string.Equals(a.Key, action.Key, StringComparison.Ordinal));
            if (approved)
            {
                Console.WriteLine($"action '{action.Key}': APPROVED");
                continue;
            }

            Console.WriteLine($"action '{action.Key}': REFUSED: ACTION_NOT_APPROVED: " +
                              ErrorMessages.ActionNotApproved(action.Key));
        }
    }

    /// <summary>
    /// The arena-mode popup exemption, asserted before anything attaches (contract §3.12;
    /// command `14-supervised-run.dry`). An arena mode's route keeps the Battle review
    /// window open by design, so no leg may dispatch or dismiss it: for every screen any
    /// declared route passes through (home, the home route's expectation, each
    /// destination and its shortcut and battle-tree legs) the popup policy's answer to the
    /// background battle review window must be a screen-mismatch block — and for screens
    /// the policy's table lists as arena modes, that block must be the arena one naming the
    /// exemption. Any other answer fails the run's preflight.
    /// </summary>
    private static void PrintPreflight(Prepared prepared)
    {
        NavigationRouteTable routes = prepared.Plan.Routes;
        var screens = new List<string> { routes.HomeScreenName, routes.HomeRoute.ExpectedScreen };
        screens.AddRange(routes.Destinations.Select(destination => destination.Name));
        foreach (NavigationDestination destination in routes.Destinations)
        {
            foreach (NavigationRoute route in new[] { destination.ShortcutRoute, destination.BattleTreeRoute })
            {
                // A destination may lack either route; only the routes present add their legs'
                // screens.
                if (route is null)
                    continue;
                screens.AddRange(route.Steps.Select(leg => leg.ExpectedScreen));
            }
        }

        // Duplicates are removed with ordinal comparison, so the printed count is the number of
        // distinct screens, not legs.
        string[] routeScreens = screens.Distinct(StringComparer.Ordinal).ToArray();
        var arenaModes = new List<string>();
        foreach (string screen in routeScreens)
        {
            // Each route screen is probed as if the battle review popup were showing on it, and
            // the answer must be a block.
            PopupDecision decision = prepared.Policy.Decide(new EngineChannel.ObservedState(screen, "battle-review"));
            bool arenaMode = prepared.Policy.Table.IsArenaMode(screen);
            // Any answer other than a POPUP_SCREEN_MISMATCH block fails the preflight, including a
            // dispatch or a block with another code.
            if (decision.Action != PopupAction.Block || decision.Code != "POPUP_SCREEN_MISMATCH")
                throw new ChannelException("ARENA_EXEMPTION_UNASSERTED", ErrorMessages.ArenaExemptionUnasserted(screen), closesChannel: false);
            // Arena screens must also carry this exact phrase in the block message; it is an
            // ordinal substring match, so rewording that policy message fails every arena screen.
            if (arenaMode && !decision.Message.Contains("arena modes never show the background battle review window", StringComparison.Ordinal))
                throw new ChannelException("ARENA_EXEMPTION_UNASSERTED", ErrorMessages.ArenaExemptionUnasserted(screen), closesChannel: false);
            if (arenaMode)
                arenaModes.Add(screen);
        }

        string exempt = arenaModes.Count == 0
            ? "no declared route screen is an arena mode"
            : "arena modes exempt: " + string.Join(", ", arenaModes.Select(screen => $"'{screen}'"));
        Console.WriteLine($"preflight: arena exemption asserted for {routeScreens.Length} route " +
                          $"screen(s) — the Battle review window is never dismissible there ({exempt})");
    }

    /// <summary>Executes every approved action in order; stops at the first blocked one.</summary>
    private static int Execute(EngineChannel channel, Prepared prepared)
    {
        int done = 0;
        int deferred = 0;
        for (int index = 0; index < prepared.Order.Count; index++)
        {
            SupervisedAction action = prepared.Order[index];
            ActionOutcome outcome = RunOne(channel, prepared, action, index, prepared.Order.Count);
            switch (outcome.Kind)
            {
                case ActionOutcomeKind.Done:
                    done++;
                    break;
                case ActionOutcomeKind.Deferred:
                    deferred++;
                    break;
                default:
                    // Blocked is the only other outcome, so the first blocked action ends the run
                    // and the actions after it are never attempted.
                    return StopRun(prepared, index, action.Key, outcome.Code, done, deferred);
            }
        }

        Console.WriteLine($"run complete: {done} done, {deferred} deferred, {prepared.Declared.Count - prepared.Order.Count} refused for want of an approval");
        return 0;
    }

    private readonly record struct ActionOutcome(ActionOutcomeKind Kind, string? Code = null);

    private enum ActionOutcomeKind { Done, Deferred, Blocked }

    /// <summary>One approved action: perform, read-back, print. The one-shot outcomes.</summary>
    private static ActionOutcome RunOne(EngineChannel channel, Prepared prepared, SupervisedAction action, int index, int total)
    {
        Console.WriteLine($"--- action {index + 1}/{total}: '{action.Key}'");
        NavigationResult result;
        EngineChannel.ObservedState read;
        try
        {
            result = Perform(channel, prepared, action);
        }
        catch (NavigationException e) when (e.Code == "POPUP_NOT_SHOWING")
        {
            PrintSteps(e.Steps);
            Console.WriteLine($"DEFERRED '{action.Key}': {e.Code}: {e.Message}");
            return new ActionOutcome(ActionOutcomeKind.Deferred, e.Code);
        }
        catch (NavigationException e)
        {
            PrintSteps(e.Steps);
            Console.WriteLine($"BLOCKED '{action.Key}': {e.Code}: {e.Message}");
            return new ActionOutcome(ActionOutcomeKind.Blocked, e.Code);
        }
        catch (ChannelException e)
        {
            Console.WriteLine($"BLOCKED '{action.Key}': {e.Code}: {e.Message}");
            return new ActionOutcome(ActionOutcomeKind.Blocked, e.Code);
        }

        // Read back after the action, before the next action: a fresh observation proves
        // the state the replies reported is still the state in the game.
        try
        {
            read = ReadBack(channel, action, result);
        }
        catch (NavigationException e)
        {
            // The action has already acted at this point, so its steps are printed before the
            // block that the read-back raised.
            PrintSteps(result.Steps);
            Console.WriteLine($"BLOCKED '{action.Key}': {e.Code}: {e.Message}");
            return new ActionOutcome(ActionOutcomeKind.Blocked, e.Code);
        }
        catch (ChannelException e)
        {
            PrintSteps(result.Steps);
            Console.WriteLine($"BLOCKED '{action.Key}': {e.Code}: {e.Message}");
            return new ActionOutcome(ActionOutcomeKind.Blocked, e.Code);
        }

        PrintSteps(result.Steps);
        Console.WriteLine("observed: " + ObservedStateText(result.Final));
        Console.WriteLine("read-back: " + ObservedStateText(read));
        Console.WriteLine($"DONE '{action.Key}'");
        return new ActionOutcome(ActionOutcomeKind.Done);
    }

    /// <summary>Blocks every action the one-shot run did not reach, then ends the run.</summary>
    private static int StopRun(Prepared prepared, int blockedIndex, string blockedKey, string? code, int done, int deferred)
    {
        // Every approved action after the blocked one is listed as not run, so the operator sees
        // which approvals were left unused.
        for (int index = blockedIndex + 1; index < prepared.Order.Count; index++)
            Console.WriteLine($"NOT RUN '{prepared.Order[index].Key}': the run stopped at '{blockedKey}' ({code})");

        Console.WriteLine($"run stopped: {done} done, {deferred} deferred, blocked at '{blockedKey}'");
        return 1;
    }

    private static NavigationResult Perform(EngineChannel channel, Prepared prepared, SupervisedAction action)
    {
        // The gate is built from this one action only, so a popup approved for a later settle
        // action is still refused while an earlier action runs.
        ApprovalGatedPopupPolicy policy = new(prepared.Policy, new[] { action }, prepared.Declared);
        switch (action.Kind)
        {
            case SupervisedActionKind.SetHome:
                return new NavigationRouter(channel, prepared.Plan.Routes, policy).TravelHomeStep();
            case SupervisedActionKind.Navigate:
            {
                NavigationRouteTable? routes = ApprovedRouteOnly(prepared.Plan.Routes, action);
                // When the destination is not in the plan's table, the action blocks before any
                // message is sent, with an empty step list.
                if (routes is null)
                    throw new NavigationException("NAV_DESTINATION_UNKNOWN",
                        ErrorMessages.NavigationDestinationUnknown(action.Destination),
                        Array.Empty<NavigationStep>());
                return new NavigationRouter(channel, routes, policy).NavigateTo(action.Destination);
            }
            case SupervisedActionKind.SettlePopups:
                return new NavigationRouter(channel, prepared.Plan.Routes, policy).SettlePopupsNow(action.Popup!);
            default:
                throw new InvalidOperationException($"unknown supervised action kind for '{action.Key}'");
        }
    }

    /// <summary>
    /// A route table containing only the destination the approved action names and only
    /// the route it chose — the router's staging refuses a destination the table does not
    /// declare, so a shortcut action structurally cannot walk an approved battle tree.
    /// </summary>
    private static NavigationRouteTable? ApprovedRouteOnly(NavigationRouteTable routes, SupervisedAction action)
    {
        NavigationDestination? destination = routes.Find(action.Destination);
        if (destination is null)
            return null;
        // Only the BattleTree route name keeps the battle tree; any other route name keeps the
        // shortcut. The dropped route is nulled, so the router cannot take it.
        NavigationDestination scoped = action.RouteName == SupervisedActionParser.RouteNames.BattleTree
            ? destination with { ShortcutRoute = null }
            : destination with { BattleTreeRoute = null };
        return new NavigationRouteTable(routes.HomeScreenName, routes.HomeRoute, new[] { scoped });
    }

    // ----- mode "wait" (P8-07) -----

    /// <summary>The plan file on disk: byte length plus UTC timestamp ticks, <c>(-1, -1)</c> when it
    /// does not exist. Any write — including the same length rewritten — moves the timestamp.</summary>
    private static (long Length, long TicksUtc) FileStamp(string planPath)
    {
        FileInfo file = new(planPath);
        // A missing file yields (-1, -1), which no existing file can match, so creating or
        // deleting it is seen as a change.
        return file.Exists ? (file.Length, file.LastWriteTimeUtc.Ticks) : (-1L, -1L);
    }

    /// <summary>
    /// The topology the router runs on, serialised stably: home destination, then every
    /// destination's shortcut and battle-tree legs. A leg carries its capability, its
    /// expected screen, and its resolved bound (remote type identity plus member) or the
    /// reason it is unbound — so a rebinding or an un-binding moves the topology.
    /// </summary>
    private static string RenderRoutes(NavigationRouteTable routes)
    {
        var builder = new System.Text.StringBuilder();
        // Home comes first, then one line per destination in table order, with "-" for an absent
        // route. The same table therefore always renders to the same string.
        builder.Append(routes.HomeScreenName).Append('|').Append(RenderLeg(routes.HomeRoute));
        foreach (NavigationDestination destination in routes.Destinations)
        {
            builder.Append('\n').Append(destination.Name).Append('|')
                .Append(destination.ShortcutRoute is null ? "-" : RenderRoute(destination.ShortcutRoute)).Append('|')
                .Append(destination.BattleTreeRoute is null ? "-" : RenderRoute(destination.BattleTreeRoute));
        }

        return builder.ToString();
    }

    private static string RenderRoute(NavigationRoute route)
        => route.Name + ":" + string.Join(";", route.Steps.Select(RenderLeg));

    private static string RenderLeg(NavigationLeg leg)
    {
        // A bound leg renders its remote class, member and namespace, and an unbound leg renders
        // its reason. Binding or unbinding a leg therefore changes the rendered topology.
        string shape = leg.Element is { } bound
            ? $"->{bound.Class}.{bound.Name}@{bound.Namespc}"
            : $"#{leg.UnboundReason}";
        return $"{leg.Capability}@{leg.ExpectedScreen}{shape}";
    }

    /// <summary>Prints each router step.</summary>
    private static void PrintSteps(IReadOnlyList<NavigationStep> steps)
    {
        foreach (NavigationStep step in steps)
        {
            // Steps that touch an element print the element; the others print the channel command
            // their kind stands for.
            string command = step.Element is null ? StepCommand(step.Kind) : $"'{step.Element}'";
            Console.WriteLine($"  step {step.Sequence} {step.Kind.ToString().ToLowerInvariant()} {command}: " +
                              $"expected '{step.ExpectedScreen ?? "-"}' -> observed {ObservedStateText(step.ObservedScreen, step.ObservedPopup)} " +
                              $"({step.Outcome})");
        }
    }

    private static string StepCommand(NavigationStepKind kind) => kind switch
    {
        NavigationStepKind.ObserveScreen => "observe_screen",
        NavigationStepKind.ActionGateState => "action_gate_state",
        NavigationStepKind.TravelHome => "travel_home",
        NavigationStepKind.Blocked => "blocked",
        _ => "activate_element",
    };

    private static EngineChannel.ObservedState ReadBack(EngineChannel channel, SupervisedAction action, NavigationResult result)
    {
        EngineChannel.ObservedState read;
        try { read = channel.ObserveScreen(); }
        catch (ChannelException e) when (!e.ClosesChannel && e.Code == "REPLY_TIMEOUT")
        {
            throw new NavigationException("STEP_OUTCOME_AMBIGUOUS",
                ErrorMessages.StepOutcomeAmbiguous($"no answer to the read-back observe_screen after '{action.Key}'"),
                result.Steps);
        }

        // Screen and popup must both match exactly; two null popups count as equal. Any drift
        // after the action is reported as ambiguous rather than accepted.
        if (read.Screen != result.Final.Screen || read.Popup != result.Final.Popup)
        {
            throw new NavigationException("STEP_OUTCOME_AMBIGUOUS",
                ErrorMessages.StepOutcomeAmbiguous($"read-back {Describe(read)} disagrees with the action's final {Describe(result.Final)}"),
                result.Steps);
        }

        return read;
    }

    private static string Describe(EngineChannel.ObservedState observed)
        => observed.Popup is null ? $"'{observed.Screen}'" : $"'{observed.Screen}' with popup '{observed.Popup}'";

    private static string ObservedStateText(EngineChannel.ObservedState observed)
        => ObservedStateText(observed.Screen, observed.Popup);

    private static string ObservedStateText(string? screen, string? popup)
        => $"screen '{screen ?? "-"}', popup {(popup is null ? "none" : $"'{popup}'")}";

    /// <summary>How often a wait polls the plan file for a change while it holds its channel open.</summary>
    private static readonly TimeSpan WaitPollInterval = TimeSpan.FromMilliseconds(120);

    /// <summary>
    /// <c>run-supervised --pid N --plan PATH --mode wait</c> (P8-07 / contract §3.12): the
    /// operator's approval register stays in one file; <b>one</b> channel stays open to the
    /// game and re-reads it, executing newly approved actions in order as they appear. A
    /// change to the already-executed prefix and a mid-run route topology change are
    /// rejected with distinct codes and stop the run; a clean close after
    /// <c>"done": true</c> ends it. One-shot mode's outcome semantics per action are
    /// unchanged.
    /// </summary>
    public static int Wait(int pid, string planPath, TimeSpan? replyTimeout = null)
    {
        try
        {
            return WaitCore(pid, planPath, replyTimeout);
        }
        catch (ChannelException e)
        {
            Console.Error.WriteLine(e.Code + ": " + e.Message);
            return 1;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("INTERNAL: unexpected failure: " + e.Message);
            return 1;
        }
    }

    private static int WaitCore(int pid, string planPath, TimeSpan? replyTimeout)
    {
        (long Length, long Ticks) lastStamp = FileStamp(planPath);

        Prepared prepared;
        try { prepared = Prepare(planPath); }
        catch (ChannelException e)
        {
            Console.Error.WriteLine(e.Code + ": " + e.Message);
            return 2;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("INTERNAL: unexpected failure: " + e.Message);
            return 2;
        }

        PrintHeader(prepared);
        try { PrintPreflight(prepared); }
        catch (ChannelException e)
        {
            Console.Error.WriteLine(e.Code + ": " + e.Message);
            return 2;
        }

        PrintVerdicts(prepared);

        using EngineChannel channel = EngineChannel.Open(pid, replyTimeout: replyTimeout);
        Console.WriteLine($"attach: hello ok; helper impl '{channel.HelperImpl}'");
        Console.WriteLine("waiting: holding this one channel open; append approvals to the plan and mark it \"done\": true when the pass is over");

        int done = 0;
        int deferred = 0;
        var executed = new List<string>();
        string topology = RenderRoutes(prepared.Plan.Routes);
        bool waitLogged = false;

        // The run leaves this loop only when every approved action has run and the plan says done.
        // Marking done while approvals are still pending lets them run first.
        while (executed.Count < prepared.Order.Count || !prepared.Plan.Done)
        {
            if (executed.Count < prepared.Order.Count)
            {
                int index = executed.Count;
                SupervisedAction action = prepared.Order[index];
                ActionOutcome outcome = RunOne(channel, prepared, action, index, prepared.Order.Count);
                if (outcome.Kind == ActionOutcomeKind.Blocked)
                    return StopRun(prepared, index, action.Key, outcome.Code, done, deferred);

                executed.Add(action.Key);
                if (outcome.Kind == ActionOutcomeKind.Done)
                    done++;
                else
                    deferred++;
                // Pending actions run one after another with no file poll between them. The file
                // is checked only once the run has caught up.
                continue;
            }

            if (!waitLogged)
            {
                Console.WriteLine($"waiting for approved actions: {prepared.Order.Count} approved, " +
                                  $"{executed.Count} executed; append the next approval to the plan " +
                                  $"and mark it \"done\": true when the pass is over");
                waitLogged = true;
            }

            (long Length, long Ticks) stamp = FileStamp(planPath);
            // The file is compared by length and write time. Deleting it also moves the stamp to
            // (-1, -1), and the re-read then fails with exit code 2.
            if (stamp != lastStamp)
            {
                lastStamp = stamp;
                waitLogged = false; // the next quiet window logs afresh
                Prepared reread;
                try { reread = Prepare(planPath); }
                catch (ChannelException e)
                {
                    Console.Error.WriteLine(e.Code + ": " + e.Message);
                    return 2;
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("INTERNAL: unexpected failure: " + e.Message);
                    return 2;
                }

                // The re-read register must start with exactly the executed keys in the same
                // order; a shorter list counts as a change. Prepare maps Approved to Order one to
                // one (unknown and duplicate keys throw), so Approved[i] and Order[i] name the
                // same action.
                bool prefixChanged = reread.Plan.Approved.Count < executed.Count;
                for (int i = 0; !prefixChanged && i < executed.Count; i++)
                    prefixChanged = !string.Equals(reread.Plan.Approved[i], executed[i], StringComparison.Ordinal);
                if (prefixChanged)
                {
                    Console.Error.WriteLine("APPROVAL_PREFIX_CHANGED: " +
                        ErrorMessages.ApprovalPrefixChanged(string.Join(", ", executed),
                            reread.Plan.Approved.Count == 0 ? "an empty approved list" : $"'{reread.Plan.Approved[0]}'"));
                    return 2;
                }

                // Topology is compare-only: every resolved leg fact, every declared
                // destination, the home route — any change is a mid-run topology change.
                if (!string.Equals(RenderRoutes(reread.Plan.Routes), topology, StringComparison.Ordinal))
                {
                    Console.Error.WriteLine("PLAN_ROUTES_CHANGED: " + ErrorMessages.PlanRoutesChanged());
                    return 2;
                }

                // The re-read plan replaces the old one only after both checks pass. Order may
                // have grown, and `executed` still indexes into it because the prefix was proved
                // unchanged.
                prepared = reread;
                Console.WriteLine($"plan changed: {prepared.Order.Count} approved action(s) now, {prepared.Order.Count - executed.Count} not yet run");
                continue;
            }

            // The sleep happens only when nothing changed. A detected change loops straight back
            // so newly approved actions start without a delay.
            Thread.Sleep(WaitPollInterval);
        }

        // Here executed equals Order.Count, so refused is declared minus executed; for example, 6
        // declared and 4 executed gives 2.
        Console.WriteLine($"run complete: {done} done, {deferred} deferred, {prepared.Declared.Count - executed.Count} refused for want of an approval");
        return 0;
    }

    /// <summary>
    /// The approval gate the action's router uses (contract §3.11). A popup blocked
    /// anyway (detect-only, ambiguous, or off its expected screen) keeps the inner
    /// policy's decision and code; a popup the inner policy would dispatch is refused with
    /// <c>ACTION_NOT_APPROVED</c> unless the approved action's bounds name it — route
    /// auto-dispatch is no approval of its own.
    /// </summary>
    private sealed class ApprovalGatedPopupPolicy : IPopupPolicySeam
    {
        private readonly PopupPolicy _inner;
        private readonly IReadOnlyList<SupervisedAction> _declared;

        // Popup name -> key of the approved popup-settle action whose bounds name it: the
        // named popup and, following the policy table, each popup its settling reveals.
        private readonly Dictionary<string, string> _coveredBy = new(StringComparer.Ordinal);

        public ApprovalGatedPopupPolicy(PopupPolicy inner, IReadOnlyList<SupervisedAction> approved, IReadOnlyList<SupervisedAction> declared)
        {
            _inner = inner;
            _declared = declared;
            foreach (SupervisedAction action in approved.Where(candidate => candidate.Kind == SupervisedActionKind.SettlePopups))
            {
                string? popup = action.Popup;
                // The walk follows each popup's SettledPopup chain. It stops at the end of the
                // chain or when TryAdd fails, so a cycle in the table cannot loop forever, and a
                // popup already claimed keeps the key of the first approved action that named it.
                while (popup is not null && _coveredBy.TryAdd(popup, action.Key))
                    popup = inner.Table.Find(popup)?.SettledPopup;
            }
        }

        public PopupDecision Decide(EngineChannel.ObservedState observed)
        {
            PopupDecision decision = _inner.Decide(observed);
            // Only Dispatch decisions are gated. Blocks (detect-only, ambiguous, off-screen) keep
            // the inner policy's own code, and a dispatch with no popup or with a covered popup
            // passes unchanged.
            if (decision.Action != PopupAction.Dispatch || observed.Popup is null || _coveredBy.ContainsKey(observed.Popup))
                return decision;

            // The refusal names the declared settle action that would have approved this popup. If
            // no declared action names it, the popup name itself is used as the key.
            string key = _declared.FirstOrDefault(candidate =>
                candidate.Kind == SupervisedActionKind.SettlePopups && candidate.Popup == observed.Popup)?.Key ?? observed.Popup;
            return PopupDecision.Block("ACTION_NOT_APPROVED", ErrorMessages.ActionNotApproved(key));
        }
    }
}
