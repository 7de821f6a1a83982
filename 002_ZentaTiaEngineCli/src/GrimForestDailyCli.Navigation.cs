/*
 * Writes the daily Grim Forest run's terminal report and chooses at most one navigation step from
 * a single observation. EmitTerminal reduces a status and cause to one uppercase business code and
 * writes a "CODE: message" line, a key=value summary line, an optional receipt line and, on a
 * nonzero exit, a failure line. The code helpers around it keep that code from appearing twice.
 * RouteBeforeStep checks an observation in a fixed order (overlays, Bastion, foreign screens, deck
 * setup, rotation, then difficulty agreement). It returns null to leave the sample to other
 * handlers, or reports a block or interruption, or calls Navigate. Navigate submits one command
 * and then polls fresh observations until the same client shows the expected change.
 */
using ZentaTia.GameRead;

using System.Globalization;
namespace ZentaTia.Engine.Cli;

/// <summary>One-day Bastion-to-return Grim Forest surface for ADR 0151.</summary>
internal static partial class GrimForestDailyCli
{
    /// <summary>
    /// Collapse one canonical-or-raw terminal into three
    /// non-duplicated lines that preserve the machine code as prefix,
    /// adopting the bounded reader's UI vocabulary.
    /// </summary>
    private static int EmitTerminal(TextWriter log, int exitCode, string status, string action, string cause, long accountId,
        int? difficulty = null, int? slot = null, long? rotation = null,
        long? energyBefore = null, long? distortedEnergyAfter = null, int? spentToday = null,
        GrimForestTeamLoop.FinishOutcome? finish = null, bool bossHeld = false,
        GrimForestFootprintCli.SubmitReceiptDiagnostic? footprint = null)
    {
        // The business code travels on its own line, so the
        // message is its explanation alone -- a uniform
        // "CODE: prose" contract, with no state token inlined or
        // repeated.
        var code = ExtractCode(cause, status.ToUpperInvariant());
        // Drops every leading "CODE:" copy, so a cause such as "GRIM_FOREST_X: GRIM_FOREST_X:
        // text" prints "text" only once after the code.
        var message = WithoutRepeatedCode(code, cause);
        // An empty message means the cause was only the code, or only whitespace. Known readback
        // codes get a fixed sentence. Exit code 3 gets the no-dispatch sentence, and every other
        // case names the raw status.
        if (message.Length == 0)
            message = code switch
            {
                "GRIM_FOREST_READBACK_BOUNDED" => "The expected map change did not appear within the readback window.",
                "GRIM_FOREST_READBACK_CANCELLED" => "Readback stopped before the map change could be verified.",
                "GRIM_FOREST_FOREIGN_SAMPLE" => "Readback no longer matches the original client or target.",
                "GRIM_FOREST_REVEAL_RECONCILED" => "The footprint reveal was observed on the map.",
                "GRIM_FOREST_COLLECT_RECONCILED" => "The collection was observed on the map.",
                _ => exitCode == 3 ? "No action was dispatched." : $"Grim Forest reported {status}.",
            };
        // A receipt fault is its own explained class: keep the business line above and
        // append the helper's second-identity explanation rather than replacing it.
        if (exitCode != 0 && footprint is { Status: "refused" or "unknown" })
        {
            // A receipt code of "none" adds no parenthesis, so the sentence reads "Helper receipt:
            // reason." in that case.
            var suffix = footprint.Code == "none" ? "" : $" ({footprint.Code})";
            message += $" Helper receipt{suffix}: {footprint.Reason}.";
        }
        // This line always comes first, so the human-readable explanation comes before the machine
        // summary.
        log.WriteLine(code + ": " + message);
        // With no before value, energy prints "unknown". A before value of 12 alone prints "12".
        // Before 12 and after 11 prints "12->11".
        var energy = energyBefore is null
            ? "unknown"
            : distortedEnergyAfter is null
                ? energyBefore.Value.ToString(CultureInfo.InvariantCulture)
                : energyBefore.Value.ToString(CultureInfo.InvariantCulture) + "->" + distortedEnergyAfter.Value.ToString(CultureInfo.InvariantCulture);
        // Missing finish data prints "-" rather than an empty field, so the key=value line keeps
        // the same set of keys on every call.
        var terminalFinish = finish?.Status ?? "-";
        var terminalResult = finish?.ResultTypeName ?? "-";
        // For example, spentToday 4 prints "4/30", and null prints "-".
        var terminalSpent = spentToday is null
            ? "-"
            : $"{spentToday.Value.ToString(CultureInfo.InvariantCulture)}/30";
        // All numbers use the invariant culture, so the summary can be parsed the same way
        // whatever the host locale is.
        log.WriteLine(
            $"grim-forest: status={status} action={action} code={code} " +
            $"account={accountId} " +
            $"difficulty={difficulty?.ToString(CultureInfo.InvariantCulture) ?? "-"} " +
            $"slot={slot?.ToString(CultureInfo.InvariantCulture) ?? "-"} " +
            $"rotation={rotation?.ToString(CultureInfo.InvariantCulture) ?? "-"} " +
            $"energy={energy} spentToday={terminalSpent} " +
            $"finish={terminalFinish} result={terminalResult} " +
            $"bossHeld={(bossHeld ? "true" : "false")}");
        // A submit receipt is its own second identity: one inspectable
        // line, code/status/reason only.
        if (footprint is not null)
            log.WriteLine($"grim-forest-reveal-submit: status={OneLine(footprint.Status)} " +
                $"code={OneLine(footprint.Code)} reason={OneLine(footprint.Reason)}");
        // A failure outcome is written only for nonzero exits, and it reuses the already extended
        // message, so it carries any helper receipt text.
        if (exitCode != 0)
            log.WriteLine(DesktopActionOutcome.Failure("grim-forest-daily", code, message));
        // The exit code passes through unchanged, so callers can write "return EmitTerminal(...)".
        return exitCode;
    }

    /// <summary>
    /// Only uppercase letters, digits and underscores count: "GRIM_FOREST_X1" passes, while "Grim"
    /// and the empty string fail. char.IsUpper also accepts non-ASCII uppercase letters.
    /// </summary>
    private static bool IsCodeToken(string value)
        => value.Length > 0 && value.All(c => char.IsUpper(c) || char.IsDigit(c) || c == '_');

    /// <summary>
    /// The text before the first colon wins if it is a code token. Otherwise the whole trimmed text
    /// is tried, and otherwise the fallback is returned. For example, "Waiting: x" with fallback
    /// "BLOCKED" yields "BLOCKED".
    /// </summary>
    private static string ExtractCode(string message, string fallback)
    {
        var separator = message.IndexOf(':');
        if (separator > 0)
        {
            var prefix = message[..separator].Trim();
            if (IsCodeToken(prefix)) return prefix;
        }

        var whole = message.Trim();
        return IsCodeToken(whole) ? whole : fallback;
    }

    /// <summary>
    /// Matching is ordinal and needs the colon right after the code, so "CODE : x" is not stripped.
    /// A message equal to the bare code becomes empty, which triggers EmitTerminal's default
    /// sentence.
    /// </summary>
    private static string WithoutRepeatedCode(string code, string message)
    {
        var rest = message.Trim();
        while (rest.StartsWith(code + ":", StringComparison.Ordinal))
            rest = rest[(code.Length + 1)..].TrimStart();
        return rest == code ? "" : rest;
    }

    // A helper failure preserves the terminal's common prefix, then appends
    // the helper's own code and reason.
    private static string WithSubmitFailure(string cause, ChannelException? failure)
    {
        // With no helper failure, the cause is returned unchanged.
        if (failure is null) return cause;
        // A helper code that is not a valid token is replaced, so the appended text always names a
        // parsable code.
        var code = IsCodeToken(failure.Code) ? failure.Code : "HELPER_ERROR";
        // The helper reason is flattened to one line and capped at 256 characters before the
        // "(truncated)" marker.
        var reason = OneLine(WithoutRepeatedCode(code, failure.Message), 256);
        // When the cause already opens with the helper's code, the reason replaces the cause's
        // text instead of repeating that code. Passing "" as the fallback means a cause with no
        // code prefix never matches here.
        if (ExtractCode(cause, "") == code)
            return reason.Length == 0 ? cause : code + ": " + reason;
        return reason.Length == 0
            ? cause + " Helper reported " + code + "."
            : $"{cause} Helper reported {code}: {reason}";
    }

    // True when the text opens with a business code (an all-caps identifier before a colon).
    private static bool HasCodePrefix(string message)
    {
        // "CODE: text" is true. "text" is false, and so is ": text", because the separator must
        // come after position zero.
        var separator = message.IndexOf(':');
        return separator > 0 && IsCodeToken(message[..separator].Trim());
    }

    /// <summary>
    /// Carriage returns and newlines become spaces. Text longer than the limit keeps its first
    /// limit characters plus "(truncated)", so the result can be 11 characters longer than the
    /// limit.
    /// </summary>
    private static string OneLine(string value, int limit = 96)
    {
        var oneLine = value.Replace('\r', ' ').Replace('\n', ' ');
        return oneLine.Length <= limit ? oneLine : oneLine[..limit] + "(truncated)";
    }

    // A malformed read surfaces as one of these exception types. A product
    // read is bounded and fail-closed, so each is caught per read and
    // reported as its own typed outcome -- never a crash.
    private static bool IsReadError(Exception error)
        => error is IOException or InvalidOperationException or ArgumentException
            or UnauthorizedAccessException or FormatException or System.Text.Json.JsonException;

    /// <summary>
    /// Only ChannelException becomes a typed result. Any other exception from submit propagates to
    /// the caller.
    /// </summary>
    internal static NavigationResult SubmitNavigationCommand(Action submit)
    {
        try
        {
            submit();
            return new NavigationResult(OpenTeamSubmit.Dispatched, null);
        }
        catch (ChannelException failure)
        {
            return new NavigationResult(OpenTeamDecision(failure), failure);
        }
    }

    // -- The ordered one-attempt loops --------------------------------

    private static int? RouteBeforeStep(Arguments args, DailySeams seams, TextWriter log,
        GrimForestPolicy policy, GrimForestEnergyLedger energy, GrimForestBossHoldLedger holds,
        DailyObservation initial, DateTimeOffset now)
    {
        // Interruptions are reported against the initial observation under the "route" action with
        // a zero argument. Blocks go through Blocked.
        int Interrupted(string cause)
            => ReportTerminal(args, log, DailyProtocol.Interrupted, initial, "route", 0, cause);
        int Block(string cause) => Blocked(args, log, initial, cause);

        // Roll, trait and reward surfaces are checked first, because each one owns the foreground.
        // Returning null hands the sample to their own handlers.
        if (HasRollOverlay(initial)) return null;
        var model = initial.Model;
        // A trait overlay seen only through the navigation read has no fresh top-level context
        // yet, so the route waits for another read instead of acting.
        if (HasTraitOverlay(initial))
        {
            if (!initial.VisibleContexts.Any(IsTraitOverlay))
                return Interrupted("GRIM_FOREST_TRAIT_OVERLAY_READ_PENDING: waiting for a fresh Grim Forest foreground read.");
            return null;
        }
        // With no visible chest popup and no recorded popup cause, reward evidence is still
        // incomplete, so the route interrupts. Otherwise the reward handler takes the sample.
        if (HasRewardOverlay(initial))
        {
            var popup = initial.ChestPopup;
            if (popup is null || !popup.PopupPresent)
            {
                if (initial.ChestPopupCause is null)
                    return Interrupted("GRIM_FOREST_REWARD_OVERLAY_READ_PENDING: waiting for a fresh Grim Forest foreground read.");
            }
            return null;
        }
        // All three Bastion flags must hold. A partially drawn Bastion falls through to the
        // foreground check below.
        var navigation = initial.Navigation;
        if (navigation is { ScreenLocation: "Bastion", BastionVisible: true, BastionHudVisible: true })
        {
            // A newly observed Bastion attempt is intentionally not bound to the
            // previous forest's history.
            holds.SetDifficultyFallback(null);
            // Entry is checked twice: once here against the first sample, and again inside
            // Navigate against the sample taken after offer cleanup.
            var blocked = BastionEntryBlocker(initial, policy, energy, now);
            if (blocked is not null)
                return Interrupted(blocked);
            return ReportNavigation(args, log, initial, "bastion-entry",
                Navigate(seams, log, initial, "enter",
                    sample => BastionEntryBlocker(sample, policy, energy, now)));
        }
        // Any screen other than the Bastion or a Grim Forest surface is not an
        // admitted entry point.
        if (!OwnsForestForeground(initial))
            return Interrupted("GRIM_FOREST_ENTRY_REQUIRES_BASTION: waiting for the Bastion or a Grim Forest screen.");
        // Either the navigation read or a visible context can show deck setup. Both are treated
        // the same, as an operator-owned block.
        if (navigation?.DeckSetupOverlays is { AnyDeckSetupOverlayPresent: true }
            || initial.VisibleContexts.Any(c => c is "FoggyForestDeckSetupIntroOverlayContext" or "FoggyForestDeckSetupOverlayContext"))
            return Block("GRIM_FOREST_DECK_SETUP_OVERLAY_OPEN: roster confirmation is operator-owned.");
        if (navigation?.RotationExpiredOverlayVisible == true
            || initial.VisibleContexts.Contains("FoggyForestRotationExpiredOverlayContext"))
            return Block("GRIM_FOREST_ROTATION_EXPIRED: waiting for the next observed rotation.");
        // A progress revision that differs from the rotation revision means roster data from
        // another rotation. A missing progress revision does not block.
        if (model.ProgressRevision is { } progressRevision && progressRevision != model.RotationRevision)
            return Block("GRIM_FOREST_ROTATION_PROGRESS_STALE: awaiting roster and progress for the current rotation.");

        // Readiness is computed for both policy difficulties up front, because the team-dialog and
        // dropdown branches below each need one of the two.
        var preferredReadiness = GrimForestNavigationReader.EvaluateDeckSetupReadiness(model, navigation, policy.PreferredDifficulty);
        var fallbackReadiness = GrimForestNavigationReader.EvaluateDeckSetupReadiness(model, navigation,
            policy.FallbackDifficulty);
        // The fallback counts as held when the preferred difficulty cannot proceed, or when the
        // ledger holds a key for this session, process, day and policy.
        var fallbackStillHeld = !preferredReadiness.CanProceed
            || holds.Read().Fallback == FallbackKey(policy, initial, now);
        var teamDialog = initial.TeamDialog;
        // An open team dialog for a difficulty that cannot proceed blocks with that difficulty's
        // own cause, before any dropdown switch is tried.
        if (teamDialog is { Available: true }
            && teamDialog.DifficultyId == preferredReadiness.DifficultyId
            && !preferredReadiness.CanProceed)
            return Block(preferredReadiness.Cause);
        // If the fallback dialog is open but the fallback is no longer held, the message tells the
        // operator to recheck the preferred difficulty.
        if (teamDialog is { Available: true }
            && teamDialog.DifficultyId == fallbackReadiness.DifficultyId
            && (!fallbackStillHeld || !fallbackReadiness.CanProceed))
            return Block(fallbackReadiness.Cause ?? "GRIM_FOREST_FALLBACK_NOT_ADMITTED: recheck " +
                preferredReadiness.DifficultyName + " before opening another team.");

        // Idle chrome and passive notifications belong to this route; operation,
        // timer, battle, chest and unknown foreground surfaces remain routeless.
        if (initial.VisibleContexts.Any(context => !IsIdleForestContext(context))) return null;
        // The model, the HUD dropdown and the single difficulty drawn on the map must all agree,
        // and the HUD policy revision must match the rotation. Without this agreement no switch is
        // attempted.
        if (navigation is { Available: true, MapVisible: true }
            && navigation.Hud is { Available: true } hud
            && hud.DifficultyDropdown is { } dropdown
            && hud.PolicyRevision == model.RotationRevision
            && (model.ModelSelectedDifficultyId is not { } modelSelected
                || modelSelected == dropdown.SelectedDifficultyId)
            && ResolveSingleMapDifficulty(initial.MapView) == dropdown.SelectedDifficultyId)
        {
            // On the preferred difficulty, a failing readiness tries a fallback switch only when
            // energy allows one dispatch. That fallback passes remember false, so this switch is
            // not written to the ledger.
            if (dropdown.SelectedDifficultyId == preferredReadiness.DifficultyId)
            {
                if (preferredReadiness.CanProceed) return null;
                // A policy-backed switch keeps the unchanged readiness cause when
                // the one-day fallback is unavailable or exhausted.
                if (energy.EvaluateDispatch(model.DistortedEnergy, 1, now).Allowed
                    && TryDifficultyFallback(args, seams, log, policy, holds, initial, now,
                        preferredReadiness.Cause, false) is { } fallbackOutcome)
                    return fallbackOutcome;
                return Block(preferredReadiness.Cause);
            }
            // On a difficulty other than the preferred one, a held fallback is kept as long as its
            // own readiness passes.
            if (fallbackStillHeld)
            {
                if (!fallbackReadiness.CanProceed)
                    return Block(fallbackReadiness.Cause);
                return null;
            }
            // Returning to the preferred difficulty costs a navigation, so it needs the same
            // one-unit energy admission as the fallback switch.
            var switchBlocker = energy.EvaluateDispatch(model.DistortedEnergy, 1, now);
            if (!switchBlocker.Allowed)
                return Block(switchBlocker.Cause);
            // A missing list of available difficulties blocks in the same way as a list that lacks
            // the preferred ID.
            if (dropdown.AvailableDifficultyIds is not { } available || !available.Contains(preferredReadiness.DifficultyId))
                return Block("GRIM_FOREST_DIFFICULTY_OPTION_UNKNOWN: the dropdown did not publish " + preferredReadiness.DifficultyName + " as available.");
            return SwitchDifficulty(args, seams, log, initial, preferredReadiness.DifficultyId);
        }
        // Reached when the map is hidden, the HUD is unavailable, or any of the difficulty sources
        // disagree.
        return Block("GRIM_FOREST_MAP_DIFFICULTY_UNPROVEN: the model, HUD and map do not agree on the active difficulty.");
    }

    /// <summary>
    /// Returns null when entry is admitted. Otherwise it returns the first failing cause: feature
    /// access and account level, then progress staleness, then both difficulties' readiness, then
    /// energy.
    /// </summary>
    private static string? BastionEntryBlocker(DailyObservation sample, GrimForestPolicy policy,
        GrimForestEnergyLedger energy, DateTimeOffset now)
    {
        var model = sample.Model;
        if (model is not
            {
                FeatureEnabled: true,
                FeatureUnlockLevel: { } unlockLevel,
                RotationRevision: > 0,
            }
            || sample.AccountLevel is not { } level
            || level < unlockLevel)
            return "GRIM_FOREST_ENTRY_UNAVAILABLE: active rotation and feature access are required.";
        // The same staleness rule as in RouteBeforeStep, so the recheck after offer cleanup
        // applies it as well.
        if (model.ProgressRevision is { } progressRevision && progressRevision != model.RotationRevision)
            return "GRIM_FOREST_ROTATION_PROGRESS_STALE: awaiting roster and progress for the current rotation.";
        var preferred = GrimForestNavigationReader.EvaluateDeckSetupReadiness(model,
            sample.Navigation, policy.PreferredDifficulty);
        // Entry is refused only when neither difficulty can proceed, and the preferred cause is
        // the one reported.
        if (!preferred.CanProceed
            && !GrimForestNavigationReader.EvaluateDeckSetupReadiness(model,
                sample.Navigation, policy.FallbackDifficulty).CanProceed)
            return preferred.Cause;
        // A null cause from the energy ledger admits entry.
        return energy.EvaluateDispatch(model.DistortedEnergy, 1, now).Cause;
    }

    /// <summary>
    /// The key binds a fallback to a session name, the client process start, the ledger day and the
    /// policy. A change in any of them makes the stored key stop matching.
    /// </summary>
    private static GrimForestBossHoldLedger.DifficultyFallback FallbackKey(
        GrimForestPolicy policy, DailyObservation initial, DateTimeOffset now)
    {
        // An unset, empty or longer-than-64-character ZENTATIA_SESSION value falls back to
        // "unattended".
        var sessionName = Environment.GetEnvironmentVariable("ZENTATIA_SESSION");
        var session = sessionName is { Length: > 0 and <= 64 }
            ? sessionName : "unattended";
        return new GrimForestBossHoldLedger.DifficultyFallback(session,
            initial.ProcessStartTicks, GrimForestEnergyLedger.DayNumber(now), policy);
    }

    // Switch the in-container Foggy Forest dropdown to `difficultyId`, then let the next
    // observation re-evaluate the now-stated difficulty against its OWN revision-matched roster
    // and the energy ledger -- no readiness objects threaded in (the post-switch observation
    // does not exist yet, and a stale pre-switch roster must never gate the new stage).
    private static int SwitchDifficulty(Arguments args, DailySeams seams, TextWriter log,
        DailyObservation initial, int difficultyId)
    {
        // Only ID 1 maps to "normal". Every other ID is sent as "hard".
        var difficulty = difficultyId == 1 ? "normal" : "hard";
        return ReportNavigation(args, log, initial, "switch-" + difficulty,
            Navigate(seams, log, initial, difficulty));
    }

    /// <summary>
    /// Returns null when the fallback is not offered in the dropdown or its readiness fails, so the
    /// caller keeps its own block.
    /// </summary>
    private static int? TryDifficultyFallback(Arguments args, DailySeams seams, TextWriter log,
        GrimForestPolicy policy, GrimForestBossHoldLedger holds, DailyObservation initial,
        DateTimeOffset now, string reason, bool remember = true)
    {
        var navigation = initial.Navigation;
        var difficultyId = policy.FallbackDifficulty;
        if (navigation is null
            || navigation.Hud.DifficultyDropdown is not { } dropdown
            || dropdown.AvailableDifficultyIds?.Contains(difficultyId) != true
            || !GrimForestNavigationReader.EvaluateDeckSetupReadiness(
                initial.Model, navigation, difficultyId).CanProceed)
            return null;

        var difficulty = difficultyId == 1 ? "normal" : "hard";
        var result = Navigate(seams, log, initial, difficulty);
        // The fallback is recorded only after a verified dispatch, so an unknown or refused switch
        // leaves the ledger unchanged.
        if (result.Decision is OpenTeamSubmit.Dispatched && remember)
            holds.SetDifficultyFallback(FallbackKey(policy, initial, now));
        return ReportNavigation(args, log, initial, "switch-" + difficulty, result, reason);
    }

    /// <summary>
    /// The Village contexts count as idle chrome as well, alongside the forest map, the HUD and
    /// passive notifications.
    /// </summary>
    private static bool IsIdleForestContext(string context)
        => context is "FoggyForestMapContext" or "FoggyForestHUDContext" or "BlockingViewContext"
               or "VillageContext" or "VillageHUDContext"
           || GrimForestChestClose.PassiveNotificationContexts.Contains(context);

    /// <summary>
    /// Adds the battle-mode dialog and background battle overlays on top of the idle contexts.
    /// </summary>
    private static bool IsBastionEntryContext(string context)
        => context is "BattleModeSelectionDialogContext" or "BackgroundBattleStatusOverlayContext"
               or "BackgroundBattleRewardListOverlayContext" || IsIdleForestContext(context);

    // An attributed entry-card popup can precede the affected-set read; once it
    // exists, only Choose is useful and reward/timer/navigation wait for the set.
    private static bool HasRollOverlay(DailyObservation sample)
        => sample.VisibleContexts.Contains("FoggyForestRollHeroesOverlayContext")
            || sample.Navigation?.VisibleContexts.Contains("FoggyForestRollHeroesOverlayContext") == true;

    // A deferred Trait Points popup owns the forest until its own terminal read.
    private static bool HasTraitOverlay(DailyObservation sample)
        => sample.VisibleContexts.Any(IsTraitOverlay)
            || sample.Navigation?.VisibleContexts.Any(IsTraitOverlay) == true;

    // A mapped opaque overlay is not reward evidence. Either fresh chest
    // observation (process-local popup or container-observer context) owns
    // reward classification while combat, timer and normal routing wait.
    // Deck setup remains separate and governs Start.
    private static bool HasRewardOverlay(DailyObservation sample)
        => sample.ChestPopup is { PopupPresent: true }
            || sample.VisibleContexts.Any(GrimForestChestPopupReader.IsMappedOverlayClass)
            || sample.Navigation?.VisibleContexts.Any(GrimForestChestPopupReader.IsMappedOverlayClass) == true;

    // The forest owns the foreground when its map location or one of its own
    // dialogs is visible; roll and reward overlays keep their own handling.
    private static bool OwnsForestForeground(DailyObservation sample)
    {
        // Roll and reward overlays are excluded first, so a forest map under such an overlay does
        // not count as owned.
        if (HasRollOverlay(sample) || HasRewardOverlay(sample)) return false;
        // A GrimForestMap location is enough, even when no forest context is listed.
        if (sample.Navigation?.ScreenLocation == "GrimForestMap") return true;
        return sample.VisibleContexts.Any(context => context
            is "FoggyForestMapContext" or "FoggyForestHUDContext"
               or "FoggyForestRotationExpiredOverlayContext"
               or "FoggyForestDeckSetupIntroOverlayContext"
               or "HeroesSelectionFoggyForestDialogContext"
               or "FoggyForestDeckSetupOverlayContext" or "BattleFinishFoggyForestDialogContext"
            || IsTraitOverlay(context)
            || ClassifyChoiceContext(context) is GrimForestPopupFamily.Route
                or GrimForestPopupFamily.Trap or GrimForestPopupFamily.FreeReveal);
    }

    /// <summary>
    /// The snapshot must exist, and both account IDs and the process start ticks must match the
    /// first sample. A restarted client counts as foreign.
    /// </summary>
    private static bool SameClient(DailyObservation initial, DailyObservation latest)
        => latest.SnapshotAvailable && latest.AccountId == initial.AccountId
           && latest.Model?.AccountId == initial.AccountId
           && latest.ProcessStartTicks == initial.ProcessStartTicks;

    /// <summary>
    /// Returns Dispatched only after readback confirms the change. A submit without confirmation
    /// becomes UnknownReceipt, and precondition failures become Refused.
    /// </summary>
    private static NavigationResult Navigate(
        DailySeams seams, TextWriter log, DailyObservation initial, string operation,
        Func<DailyObservation, string?>? entryBlocker = null)
    {
        // Refusals that have a reason carry it in a ChannelException with a fixed precondition
        // code.
        NavigationResult Refuse(string reason)
            => new(OpenTeamSubmit.Refused, new ChannelException("NAV_PRECONDITION_UNMET", reason));

        // Repeats the overlay checks, so Navigate refuses even when it is called without
        // RouteBeforeStep.
        if (HasRollOverlay(initial) || HasTraitOverlay(initial) || HasRewardOverlay(initial))
            return new NavigationResult(OpenTeamSubmit.Refused, null);
        // Cancellation and a missing submit seam both refuse with no exception, so nothing is
        // sent.
        if (seams.Cancelled() || seams.SubmitNavigation is null)
            return new NavigationResult(OpenTeamSubmit.Refused, null);

        // A dedicated navigation observer is used when one exists; otherwise the general observer
        // is used.
        var observe = seams.ObserveNavigation ?? seams.Observe;
        var latest = initial;
        var effectiveInitial = initial;
        // Only entry clears Bastion offers first. A failure there refuses before any navigation is
        // submitted.
        if (operation == "enter" && seams.ClearBastionEntryOffers is { } clear)
        {
            try { clear(); }
            catch (ChannelException failure) { return new NavigationResult(OpenTeamSubmit.Refused, failure); }
            catch (Exception error) when (IsReadError(error))
            {
                return new NavigationResult(OpenTeamSubmit.Refused,
                    new ChannelException("NAV_PRECONDITION_UNMET", error.Message));
            }

            // The preflight polls up to 12 times for the same client back at a clear Bastion. Read
            // errors count as still pending instead of failing the wait.
            var preflight = GameReadback.Wait("grim-forest-entry-preflight", () =>
            {
                try
                {
                    latest = observe();
                }
                catch (Exception error) when (IsReadError(error))
                {
                    return GameReadback.State.Pending;
                }
                // The client check runs before the Bastion check, so a foreign sample ends the
                // wait even when it shows a Bastion.
                if (!SameClient(initial, latest)) return GameReadback.State.Foreign;
                return AtBastion(latest) ? GameReadback.State.Done : GameReadback.State.Pending;
            }, 12, GameReadback.DefaultIntervalMs, seams.Cancelled, log.WriteLine, seams.Delay);
            // Any result other than Done, including Foreign and cancellation, refuses with the
            // readback state named in the reason.
            if (preflight != GameReadback.State.Done)
                return Refuse(
                    $"Bastion entry could not verify a clear, same-session foreground after offer cleanup ({preflight}).");
            // The entry rules are re-evaluated on the cleaned sample, because clearing offers may
            // have changed what the Bastion shows.
            var blocker = entryBlocker?.Invoke(latest);
            if (blocker is not null) return Refuse(blocker);
            // The submit then works from the post-cleanup sample, while SameClient keeps comparing
            // against the original one.
            effectiveInitial = latest;
        }

        // Cancellation is checked again just before sending, because the preflight may have taken
        // several polls.
        if (seams.Cancelled()) return new NavigationResult(OpenTeamSubmit.Refused, null);
        var submitted = seams.SubmitNavigation(effectiveInitial, operation);
        // A refused submit is returned as it is, with its own exception, and no readback starts.
        if (submitted.Decision is OpenTeamSubmit.Refused) return submitted;

        var outcome = GameReadback.Wait("grim-forest-" + operation, () =>
        {
            try
            {
                latest = observe();
            }
            catch (Exception error) when (IsReadError(error))
            {
                return GameReadback.State.Pending;
            }
            if (!SameClient(initial, latest)) return GameReadback.State.Foreign;
            // Entry succeeds once the forest owns the foreground. A switch succeeds once the
            // selected difficulty differs from the initial one; it is not compared with the
            // requested ID.
            var arrived = operation == "enter"
                ? OwnsForestForeground(latest)
                : latest.Navigation?.Hud?.DifficultyDropdown?.SelectedDifficultyId is { } selected
                    && selected != initial.Navigation?.Hud?.DifficultyDropdown?.SelectedDifficultyId;
            return arrived ? GameReadback.State.Done : GameReadback.State.Pending;
        }, NavigationReadbackPolls, GameReadback.DefaultIntervalMs, seams.Cancelled, log.WriteLine, seams.Delay);
        // When readback fails, the submit's own exception is kept and only its decision changes.
        return outcome == GameReadback.State.Done
            ? new NavigationResult(OpenTeamSubmit.Dispatched, null)
            : submitted with { Decision = OpenTeamSubmit.UnknownReceipt };
    }

    /// <summary>
    /// A clear Bastion means all three Bastion flags are set, no forest surface owns the
    /// foreground, and no battle is active in the foreground.
    /// </summary>
    private static bool AtBastion(DailyObservation sample)
        => sample.Navigation is { ScreenLocation: "Bastion", BastionVisible: true, BastionHudVisible: true }
            && !OwnsForestForeground(sample) && ActiveForegroundBattle(sample) is null;

}
