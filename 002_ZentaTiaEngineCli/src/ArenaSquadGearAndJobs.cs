/*
 * Prepares champion gear before Arena, Live Arena and PvE battles, claims weekly Arena rewards,
 * runs artifact upgrades and navigates the client back to the Bastion, all through an
 * EngineChannel opened on one game process. Before commands are sent, each entry point checks the
 * client snapshot again: status validated, same process start time, same account and the pinned
 * game build digest. Gear preparation runs a preflight to find pending item moves, applies them
 * one champion at a time until the preflight reports none left, and then rechecks the team and
 * gear before battle. The CLI runners print results and return 0 on success, 3 for some refusals
 * that came before anything was submitted or dispatched, and 1 otherwise.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZentaTia.Engine;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

internal static class ArenaSquadGear
{
    /// <summary>
    /// Keeps configured members that have at least one artifact id and whose hero id is in scope,
    /// in configured order. Example: heroes 5 (two artifacts), 7 (none) and 9 (one) against scope
    /// {5, 7} yield only hero 5.
    /// </summary>
    internal static SquadGearMember[] MatchMembers(
        IReadOnlyList<SquadGearMember> configured,
        IReadOnlyCollection<int> scopeHeroes)
    {
        var allowed = scopeHeroes.ToHashSet();
        return configured.Where(member => member.ArtifactIds.Count > 0
            && allowed.Contains(member.HeroId)).ToArray();
    }

    /// <summary>
    /// An absent or empty squad returns without touching the channel. The team read before gear is
    /// applied is kept and compared afterwards, so a roster swap made while gear was being applied
    /// is refused instead of battling with gear on the wrong champions.
    /// </summary>
    internal static void PrepareActiveArenaTeam(
        int pid,
        long accountId,
        string area,
        ArenaSquadAssignment squad,
        EngineChannel channel,
        Func<ClientObservation> read,
        Action validate,
        Action<string> log)
    {
        if (squad is null || squad.Members is not { Length: > 0 })
            return;
        validate();
        var team = channel.SquadGearReadTeam(accountId, area);
        var matched = MatchMembers(squad.Members, team);
        if (matched.Length == 0)
            throw SquadRefusal("SQUAD_GEAR_ROSTER_MISMATCH: The assigned squad covers none of the active "
                + AreaLabel(area) + " champions.");
        ApplyMatched(pid, accountId, area, matched, channel, read,
            validate, log);
        validate();
        // SequenceEqual is order-sensitive, so the same champions in a new order also count as a
        // changed team.
        if (!channel.SquadGearReadTeam(accountId, area).SequenceEqual(team))
            throw SquadRefusal("SQUAD_GEAR_TEAM_CHANGED: The active " + AreaLabel(area)
                + " team changed before battle.");
        // A second preflight must report zero changed items. Preflight also throws if it reports a
        // refusal, so this recheck fails on either condition.
        var recheck = Preflight(pid, accountId, matched);
        if (recheck.ChangedItems > 0)
            throw SquadRefusal("SQUAD_GEAR_TEAM_CHANGED: The requested " + AreaLabel(area)
                + " gear is not equipped.");
    }

    /// <summary>
    /// Picks the hero scope in one of three ways: the "tags" scope reads the heroes behind the
    /// configured tags (null tags are read as none). A positive PresetId uses that saved Live Arena
    /// preset. Otherwise every member with artifacts is used. Unlike the active-team path, only the
    /// gear is rechecked after applying, not the roster.
    /// </summary>
    internal static void PrepareLiveArena(
        int pid,
        long accountId,
        ArenaSquadAssignment squad,
        EngineChannel channel,
        Func<ClientObservation> read,
        Action<ClientObservation> validate,
        Action<string> log)
    {
        if (squad is null || squad.Members is not { Length: > 0 })
            return;
        validate(read());
        SquadGearMember[] matched;
        if (squad.LiveScope == "tags")
        {
            var team = SquadGearReader.LiveTagHeroes(pid, accountId,
                squad.LiveTags ?? Array.Empty<int>());
            matched = MatchMembers(squad.Members, team);
        }
        else if (squad.PresetId > 0)
        {
            // Preset ids are compared as invariant-culture decimal strings, for example 12 becomes
            // "12". SingleOrDefault throws InvalidOperationException if more than one team carries
            // the same id.
            var matchedPreset = SquadGearReader.Teams(pid, accountId, "live-arena").Teams
                .SingleOrDefault(team => team.Id == squad.PresetId.ToString(
                    CultureInfo.InvariantCulture));
            if (matchedPreset is null)
                throw SquadRefusal("SQUAD_GEAR_PRESET_UNAVAILABLE: The saved Live Arena scope preset is missing.");
            matched = MatchMembers(squad.Members, matchedPreset.HeroIds);
        }
        else
            matched = squad.Members.Where(member => member.ArtifactIds.Count > 0).ToArray();
        if (matched.Length == 0)
            throw SquadRefusal("SQUAD_GEAR_ROSTER_MISMATCH: The assigned squad covers no champions in the Live Arena scope.");
        ApplyMatched(pid, accountId, "live-arena", matched, channel, read,
            () => validate(read()), log);
        if (Preflight(pid, accountId, matched).ChangedItems > 0)
            throw SquadRefusal("SQUAD_GEAR_TEAM_CHANGED: The requested Live Arena gear is not equipped.");
    }

    /// <summary>
    /// Applies gear at once, then returns an action the caller runs just before battle to confirm
    /// that the team and gear still hold. A pause request or an unavailable squad is refused before
    /// anything is read. With no members, no gear is applied, but the returned check still refuses
    /// if the team changed.
    /// </summary>
    internal static Action PreparePveTeam(
        int pid,
        long accountId,
        string area,
        int stageId,
        BattleSquadAssignment squad,
        EngineChannel channel,
        Func<ClientObservation> read,
        Action validate,
        Action<string> log)
    {
        if (ActionPause.Requested(accountId))
            throw SquadRefusal("Account paused before squad preparation.");
        if (squad.Unavailable)
            throw SquadRefusal("SQUAD_GEAR_UNAVAILABLE: The configured preset or gear squad is unavailable.");
        // Every area except dungeons-keeps and campaign-quest asks the preflight for full gear.
        // The same flag is passed to the later recheck so both use one rule.
        var requireFullGear = area is not ("dungeons-keeps" or "campaign-quest");
        validate();
        var heroes = channel.SquadGearReadTeam(accountId, area, stageId, squad.PresetId);
        if (squad.Members.Length != 0)
        {
            // The roster must match as a set: order and duplicates are ignored here, but the
            // returned check compares the exact sequence.
            if (!heroes.ToHashSet().SetEquals(
                squad.Members.Select(member => member.HeroId)))
                throw SquadRefusal("SQUAD_GEAR_ROSTER_MISMATCH: The gear squad must match the active PvE champions.");
            ApplyMatched(pid, accountId, area, squad.Members, channel, read,
                () => validate(), log, stageId, requireFullGear);
        }
        // This read passes no preset id, unlike the read above, and its result must equal the
        // earlier hero sequence exactly.
        return () =>
        {
            validate();
            if (!channel.SquadGearReadTeam(accountId, area, stageId).SequenceEqual(heroes))
                throw SquadRefusal("SQUAD_GEAR_TEAM_CHANGED: The active PvE team changed before battle.");
            if (squad.Members.Length != 0
                && Preflight(pid, accountId, squad.Members,
                    requireFullGear).ChangedItems > 0)
                throw SquadRefusal("SQUAD_GEAR_TEAM_CHANGED: The requested PvE gear is not equipped.");
        };
    }

    /// <summary>
    /// Wraps the reader's preflight so every failure surfaces as a squad refusal. An IOException
    /// keeps its message, and a reported refusal code is joined with the needed and free counts for
    /// artifacts and accessories.
    /// </summary>
    private static SquadGearPreflight Preflight(
        int pid,
        long accountId,
        IReadOnlyList<SquadGearMember> members,
        bool requireFullGear = false)
    {
        SquadGearPreflight preflight;
        try
        {
            preflight = SquadGearReader.Preflight(pid, accountId, members,
                requireFullGear);
        }
        catch (IOException error)
        {
            throw SquadRefusal(error.Message);
        }
        if (preflight.Refusal is not null)
            throw SquadRefusal(
                $"{preflight.Refusal}: artifacts need {preflight.Artifacts.Needed}, free {preflight.Artifacts.Available}. " +
                $"Accessories need {preflight.Accessories.Needed}, free {preflight.Accessories.Available}.");
        return preflight;
    }

    /// <summary>
    /// Each pass takes the hero of the first pending move, gathers all of that hero's item ids into
    /// one command, waits for confirmation and runs the preflight again. The cycled set lets each
    /// champion be handled only once. If a champion still has pending moves after its command was
    /// confirmed, the outcome is reported as ambiguous instead of sending the command again. So the
    /// loop runs at most once per distinct hero.
    /// </summary>
    private static void ApplyMatched(
        int pid,
        long accountId,
        string area,
        IReadOnlyList<SquadGearMember> matched,
        EngineChannel channel,
        Func<ClientObservation> read,
        Action validate,
        Action<string> log,
        int stageId = 0,
        bool requireFullGear = false)
    {
        var preflight = Preflight(pid, accountId, matched, requireFullGear);
        if (preflight.ChangedItems == 0)
            return;
        // The first count is kept for the final log line, because preflight is replaced on every
        // pass.
        var requested = preflight.ChangedItems;
        var cycled = new HashSet<int>();
        while (preflight.ChangedItems > 0)
        {
            var hero = preflight.Moves[0].HeroId;
            if (!cycled.Add(hero))
                throw new ChannelException("STEP_OUTCOME_AMBIGUOUS",
                    $"SQUAD_GEAR_UNSETTLED: Champion {hero} still has pending gear after confirmation.");
            var items = preflight.Moves.Where(move => move.HeroId == hero)
                .Select(move => move.ItemId).ToArray();
            // The observation from before the command is kept so silver can be compared once the
            // command settles.
            var before = read();
            validate();
            if (ActionPause.Requested(accountId))
                throw SquadRefusal("Account paused before applying the next champion's gear.");
            // The first call passes true and every poll passes false. Polling allows up to 60 more
            // calls 250 ms apart, about 15 seconds, and validation runs between them.
            var status = channel.SquadGearApply(accountId, area, hero, items, true, stageId);
            for (var poll = 0; poll < 60 && status == "pending"; poll++)
            {
                Thread.Sleep(250);
                validate();
                status = channel.SquadGearApply(accountId, area, hero, items, false, stageId);
            }
            // Any final status other than "confirmed", including a status still pending after the
            // polls, ends the run as ambiguous and the command is not sent again.
            if (status != "confirmed")
                throw new ChannelException("STEP_OUTCOME_AMBIGUOUS",
                    $"SQUAD_GEAR_UNSETTLED: Raid gear command for champion {hero} ended as {status}. No command was retried.");
            var after = read();
            validate();
            // Checked only when both observations carry an account. Any drop in silver across one
            // champion's command is treated as an ambiguous outcome.
            if (before.Account is not null && after.Account is not null
                && after.Account.Silver < before.Account.Silver)
                throw new ChannelException("STEP_OUTCOME_AMBIGUOUS",
                    "SQUAD_GEAR_SILVER_CHANGED: The account's silver decreased during gear application.");
            preflight = Preflight(pid, accountId, matched, requireFullGear);
        }
        log($"{AreaLabel(area)} gear confirmed for {requested} items across {cycled.Count} champion(s).");
    }

    /// <summary>
    /// Refusals share the NAV_PRECONDITION_UNMET code, while unsettled or unexpected outcomes in
    /// this class use STEP_OUTCOME_AMBIGUOUS.
    /// </summary>
    private static ChannelException SquadRefusal(string message)
        => new("NAV_PRECONDITION_UNMET", message);

    /// <summary>
    /// Unknown area keys are returned unchanged, so messages still name the area.
    /// </summary>
    private static string AreaLabel(string area) => area switch
    {
        "classic-arena" => "Classic Arena",
        "tag-team-arena" => "Tag Arena",
        "live-arena" => "Live Arena",
        "faction-wars" => "Faction Wars",
        "dungeons-keeps" => "Dungeon",
        "doom-tower" => "Doom Tower",
        "demon-lord" => "Demon Lord",
        "campaign-quest" => "Campaign",
        "cursed-city" => "Cursed City",
        "hydra" => "Hydra",
        "chimera" => "Chimera",
        "grim-forest" => "Grim Forest",
        _ => area
    };
}

public static class ArenaWeeklyRewardsCli
{
    /// <summary>
    /// Mode "classic" selects the classic label, and any other mode is labeled as the tag arena.
    /// The process start time comes from the caller if given, otherwise from the current snapshot,
    /// and Validate compares every later snapshot against it.
    /// </summary>
    public static int Run(
        int pid,
        long accountId,
        string mode,
        bool inspectOnly,
        DateTime? expectedStartedUtc = null)
    {
        var label = mode == "classic" ? "classic-arena-weekly" : "tag-arena-weekly";
        var submitted = false;
        try
        {
            var source = ActionSources.For(pid);
            var started = expectedStartedUtc
                ?? source.Serve().Snapshot?.State.StartedUtc
                ?? throw new IOException("The client process identity is unavailable.");
            void Validate()
            {
                var outcome = source.Serve();
                var state = outcome.Snapshot?.State;
                if (outcome.Gone
                    || state?.Status != "candidate-state-validated"
                    || state.StartedUtc != started
                    || state.Account?.AccountId != accountId
                    || state.GameAssemblySha256 != ActionBuild.PinnedDigest)
                    throw new IOException("The weekly Arena reward account, session or game build changed.");
            }

            Validate();
            using var channel = EngineChannel.Open(pid);

            // A claim step returns "deferred" with amount 0 when a pause is requested, without
            // calling the channel. Inspect and other steps still go through.
            ArenaWeeklyRewards.Observation Step(string step)
            {
                Validate();
                if (step == "claim" && ActionPause.Requested(accountId))
                    return new("deferred", 0);
                var result = channel.ArenaWeeklyStep(step, mode, accountId);
                // The flag is sticky: once any step reports "submitted", later failures can no
                // longer map to exit code 3.
                submitted |= result.State == "submitted";
                return result;
            }

            var observation = inspectOnly
                ? Step("inspect")
                : ArenaWeeklyRewards.Run(Step,
                    () => Thread.Sleep(250), 40);
            Console.WriteLine($"{label}: {observation.State} amount={observation.Amount}");
            return 0;
        }
        catch (ChannelException e)
        {
            Console.Error.WriteLine(e.Code + ": " + e.Message);
            Console.WriteLine(DesktopActionOutcome.Failure(
                label, e.Code, e.Message));
            // The pattern binds as "not submitted and code is one of the two", so exit 3 needs
            // both. The IO-type failures below always return 1 and print no outcome line.
            return !submitted && e.Code is "NAV_PRECONDITION_UNMET" or "CAPABILITY_DISABLED"
                ? 3 : 1;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Console.Error.WriteLine("ARENA_WEEKLY_UNAVAILABLE: " + e.Message);
            return 1;
        }
    }
}

public static class ArtifactUpgradeCli
{
    /// <summary>
    /// A gone process or a missing snapshot raises IOException, which RunWithSeams reports as
    /// unavailable. The channel is opened lazily through the factory.
    /// </summary>
    public static int Run(
        int pid,
        long accountId,
        bool inspectOnly,
        Action<string>? outcome = null,
        ArtifactUpgrade.AccessoryApproval? accessory = null)
    {
        var source = ActionSources.For(pid);
        return RunWithSeams(accountId, inspectOnly, () =>
        {
            var response = source.Serve();
            return (response.Gone ? null : response.Snapshot)?.State
                ?? throw new IOException("The client is unavailable.");
        }, () => EngineChannel.Open(pid), outcome, accessory: accessory);
    }

    internal static int RunWithSeams(
        long accountId,
        bool inspectOnly,
        Func<ClientObservation> read,
        Func<EngineChannel> openChannel,
        Action<string>? outcome = null,
        Action<int>? delay = null,
        ArtifactUpgrade.AccessoryApproval? accessory = null)
    {
        // With no delay supplied, waits block the thread. Injected delays let the loop run without
        // real sleeping.
        delay ??= Thread.Sleep;
        var upgradeMayHaveRun = false;
        try
        {
            ClientObservation StableRead()
                => SnapshotPoll.Read(read, Console.WriteLine, 4, 500, delay);
            var started = StableRead().StartedUtc
                ?? throw new IOException("The process creation time is unavailable.");
            void ValidateState()
            {
                var state = StableRead();
                if (state.Status != "candidate-state-validated")
                    throw new IOException($"The client snapshot is '{state.Status}' ({state.Detail ?? "no detail"}).");
                if (state.StartedUtc != started)
                    throw new IOException("The client process session changed.");
                if (state.Account?.AccountId != accountId)
                    throw new IOException("The client account does not match this run or is unreadable.");
                if (state.GameAssemblySha256 != ActionBuild.PinnedDigest)
                    throw new IOException("The game build is not admitted for artifact upgrades.");
            }
            ValidateState();
            using var channel = openChannel();
            ArtifactUpgrade.Result? last = null;
            // Steps other than "upgrade" use the accessory's quest id when an accessory approval
            // is given. For "upgrade", the flag is set before the call because the command may
            // take effect even if the call throws.
            ArtifactUpgrade.Result Step(string step, int quest, int artifact)
            {
                if (step != "upgrade")
                    return channel.ArtifactUpgradeStep(
                        step, accessory?.QuestId ?? quest, artifact, accessory);
                var confirmed = upgradeMayHaveRun;
                upgradeMayHaveRun = true;
                try
                {
                    return channel.ArtifactUpgradeStep(
                        step, quest, artifact, accessory);
                }
                catch (ChannelException error)
                    when (error.Code == "NAV_PRECONDITION_UNMET")
                {
                    // A NAV_PRECONDITION_UNMET refusal restores the flag to its value before this
                    // call, so that refusal alone does not mark an upgrade as possibly run. Any
                    // other exception leaves it set.
                    upgradeMayHaveRun = confirmed;
                    throw;
                }
            }
            void Record(ArtifactUpgrade.Result result)
            {
                last = result;
                Console.WriteLine(
                    $"artifact: state={result.State} quest={result.QuestId} artifact={result.ArtifactId} " +
                    $"revision={result.ArtifactRevision} level={result.Level} rank={result.RankId} " +
                    $"accessory={(result.IsAccessory ? "yes" : "no")} silverCost={result.SilverCost} silver={result.SilverBalance} " +
                    $"failed={result.FailedUpgrades} " +
                    $"progress={result.CountCollected}/{result.CountRequired}");
            }

            // Inspect mode validates once and records a single inspect result. Otherwise
            // ArtifactUpgrade.Run drives the steps with validation, a 250 ms delay, pause checks
            // and logging.
            if (inspectOnly)
            {
                ValidateState();
                Record(Step("inspect", 0, 0));
            }
            else
                ArtifactUpgrade.Run(Step, ValidateState, () => delay(250), Record,
                    observationAttempts: 30, log: Console.WriteLine,
                    shouldPause: () => ActionPause.Requested(accountId),
                    accessory: accessory);
            // An outcome is reported only for a real run that recorded at least one result.
            // Inspect results are printed but not reported.
            if (!inspectOnly && last is not null)
                outcome?.Invoke(DesktopActionOutcome.Artifact(last));
            return 0;
        }
        catch (ChannelException e)
        {
            Console.Error.WriteLine(e.Code + ": " + e.Message);
            outcome?.Invoke(DesktopActionOutcome.Failure("artifact-upgrade", e.Code, e.Message));
            return ExitCodeFor(e, upgradeMayHaveRun);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Console.Error.WriteLine("ARTIFACT_UPGRADE_UNAVAILABLE: " + e.Message);
            outcome?.Invoke(DesktopActionOutcome.Failure(
                "artifact-upgrade", "ARTIFACT_UPGRADE_UNAVAILABLE", e.Message));
            // Unlike the weekly rewards runner, IO-type failures here return 3 when no upgrade
            // call may have run.
            return upgradeMayHaveRun ? 1 : 3;
        }
    }

    /// <summary>
    /// Example: (NAV_PRECONDITION_UNMET, false) returns 3, (NAV_PRECONDITION_UNMET, true) returns
    /// 1, and any other code returns 1.
    /// </summary>
    internal static int ExitCodeFor(ChannelException error, bool upgradeMayHaveRun)
    {
        return error.Code == "NAV_PRECONDITION_UNMET" && !upgradeMayHaveRun
            ? 3 : 1;
    }
}

internal static class BastionRecoveryCli
{
    /// <summary>
    /// Makes up to 20 attempts 250 ms apart. Each one rereads the client and requires the request's
    /// account, process start time and admitted build. A pause request returns 3 at once. When
    /// views are readable, the foreground screen is fingerprinted, one recovery command is sent,
    /// and success needs both a "bastion" status and a fresh read that passes ReadyAtBastion.
    /// Attempts with unreadable views send nothing.
    /// </summary>
    internal static int Run(DesktopActionRequest request)
    {
        var source = ActionSources.For(request.Pid);
        ClientObservation Read()
        {
            var outcome = source.Serve();
            if (!outcome.Gone && outcome.Snapshot is not null)
                return outcome.Snapshot.State;
            throw new IOException("Bastion recovery lost its client.");
        }

        ClientObservation StableRead()
        {
            var observed = SnapshotPoll.Read(Read, null, 3, 250);
            var current = observed.Status == "candidate-state-validated"
                && observed.Account?.AccountId == request.AccountId
                && observed.StartedUtc == request.StartedUtc
                && observed.GameAssemblySha256 == ActionBuild.PinnedDigest;
            if (!current)
                throw new IOException("Bastion recovery lost its account, process or admitted build.");
            return observed;
        }
        var dispatched = false;
        var visited = new HashSet<string>(StringComparer.Ordinal);
        string? previousSignature = null;
        try
        {
            using var channel = EngineChannel.Open(request.Pid);
            for (var attempt = 0; attempt < 20; attempt++)
            {
                var observation = StableRead();
                if (ActionPause.Requested(request.AccountId))
                {
                    Console.WriteLine("BASTION_RECOVERY_PAUSED: the account paused during recovery.");
                    return 3;
                }
                if (observation.ViewsError is null && observation.Views is not null)
                {
                    var signature = ForegroundSignature(observation.Views);
                    // Only screens on which a command was dispatched go into visited, and staying
                    // on the same screen is allowed. Example: dispatch on A, dispatch on B, then A
                    // appears again: A differs from B and was visited, so it counts as a cycle.
                    if (signature != previousSignature && visited.Contains(signature))
                    {
                        Console.Error.WriteLine(
                            "BASTION_RECOVERY_CYCLE: the foreground returned to an earlier screen.");
                        return 1;
                    }
                    var status = channel.RecoverBastion(request.AccountId);
                    if (status == "dispatched")
                    {
                        dispatched = true;
                        visited.Add(signature);
                    }
                    previousSignature = signature;
                    if (status == "bastion" && ReadyAtBastion(StableRead()))
                    {
                        Console.WriteLine("Returned to Bastion.");
                        return 0;
                    }
                }
                Thread.Sleep(250);
            }
            Console.Error.WriteLine(
                "BASTION_RECOVERY_UNCONFIRMED: Bastion did not become visible within the readback window.");
            return 1;
        }
        catch (ChannelException error)
        {
            Console.Error.WriteLine(error.Code + ": " + error.Message);
            // Exit 3 only when the channel refused before any recovery command was dispatched.
            // Otherwise the client may already have moved, so the result is 1.
            return error.Code == "NAV_PRECONDITION_UNMET" && !dispatched ? 3 : 1;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Console.Error.WriteLine("BASTION_RECOVERY_UNAVAILABLE: " + error.Message);
            return 1;
        }
    }

    /// <summary>
    /// Builds the signature from active, visible, non-passive views as "Key:Context" entries,
    /// sorted ordinally and joined with "|". Sorting makes the signature independent of the order
    /// the views are listed in, and passive overlays do not change it.
    /// </summary>
    private static string ForegroundSignature(IReadOnlyList<ViewIdentity> views)
    {
        return string.Join("|", views.Where(view => view is not null
                && view.State == 1
                && view.Visibility == 1
                && !IsPassive(view.ContextClass))
            .Select(view => $"{view.Key}:{view.ContextClass}")
            .Order(StringComparer.Ordinal));
    }

    /// <summary>
    /// Three fixed overlay contexts plus the passive notification contexts that
    /// GrimForestChestClose lists are treated as passive.
    /// </summary>
    private static bool IsPassive(string context)
        => context is "BlockingViewContext"
            or "BackgroundBattleStatusOverlayContext"
            or "BackgroundBattleRewardListOverlayContext"
            || GrimForestChestClose.PassiveNotificationContexts.Contains(context);

    /// <summary>
    /// Ready means exactly one active VillageContext and one active VillageHUDContext, with every
    /// other active view passive. Example: village, HUD and a BlockingViewContext pass. Two HUD
    /// views, or any other non-passive screen, fail.
    /// </summary>
    internal static bool ReadyAtBastion(ClientObservation state)
    {
        if (state.Status != "candidate-state-validated"
            || state.ViewsError is not null
            || state.Views is null)
            return false;
        var active = state.Views
            .Where(view => view is not null && view.State == 1 && view.Visibility == 1)
            .ToArray();
        var villages = active.Count(view => view.ContextClass == "VillageContext");
        var huds = active.Count(view => view.ContextClass == "VillageHUDContext");
        return villages == 1
            && huds == 1
            && active.All(view => view.ContextClass is "VillageContext"
                or "VillageHUDContext" || IsPassive(view.ContextClass));
    }
}
