#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

/// <summary>
/// The native (typed-channel) close of a mapped Grim Forest reward popup.
/// Covered popups are the chest pick result, the altar allocation, boss keys
/// acquired, boss unlocked and the Curio congratulations. The close is
/// trigger-generic: it closes whichever single popup is visible, provided
/// the reward identity is one of the mapped dispatches.
///
/// Every flow outside the Grim Forest map and Bastion is refused before any
/// call. A visible blocker or an unreadable authority is also refused before
/// any call.
///
/// Submission uses the helper's inherited OverlayContext.Close gate. Success
/// is settled only by a later sample.
/// </summary>
public static class GrimForestChestClose
{
    public const string DismissedCause = "GRIM_FOREST_CHEST_POPUP_DISMISSED";

    /// <summary>
    /// A different single mapped popup settled at the end of one of our own
    /// dispatches, with the map open and the energy unchanged.
    /// </summary>
    public const string ReplacementCause = "GRIM_FOREST_CHEST_REPLACEMENT_POPUP";

    /// <summary>
    /// Visible context names that never block a close: the whole passive
    /// notification family. They are readiness noise, not fences.
    /// </summary>
    public static readonly IReadOnlySet<string> PassiveNotificationContexts = new HashSet<string>(StringComparer.Ordinal)
    {
        "TextNotificationsContext",
        "BattleTextNotificationsContext",
        "BattlePassLevelNotificationsContext",
        "RevivalPathLevelNotificationsContext",
        "PrizeNotificationsContext",
        "ConfigurationsNotificationsContext",
        "QuestNotificationsContext",
        "CooperationEventQuestNotificationsContext",
        "RecommendedQuestNotificationsContext",
        "CursedCityQuestNotificationsContext",
        "SuggestionNotificationsContext",
        "TournamentPointsNotificationsContext",
        "TournamentPositionNotificationsContext",
        "HeroSkinNotificationsContext",
        "SoloEventPointsNotificationsContext",
        "CommonInfoNotificationsContext",
        "CooperationEventMultiplierChangeNotificationsContext",
        "AllianceBossElementChangedNotificationsContext",
        "ProgressiveBoostChanceNotificationsContext",
        "SpecialProgramNotificationsContext",
        "CooperationEventEngagementNotificationsContext",
        "FoggyForestQuestNotificationsContext",
        "BackgroundBattleFinishedNotificationsContext",
        "FriendlyBattlesIncomingInviteNotificationsContext",
        "LiveBossBattleIncomingInviteNotificationsContext",
        "ConquestEventQuestNotificationsContext",
    };

    /// <summary>
    /// Covers the mapped popups themselves, the map and its HUD, the Bastion base and the passive
    /// notifications. Any other visible context is a blocker.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedContexts =
    [
        "GachaChestOverlayContext",
        "FoggyForestAltarRewardOverlayContext",
        "FoggyForestMainBossKeysAcquiredOverlayContext",
        "FoggyForestMainBossUnlockedOverlayContext",
        "CuriosCongratulationsOverlayContext",
        "FoggyForestMapContext",
        "FoggyForestHUDContext",
        "BlockingViewContext",
        // Bastion: the reward base outside the Grim Forest map.
        "VillageContext",
        "VillageHUDContext",
        .. PassiveNotificationContexts,
    ];

    public sealed record Request(long AccountId, long ProcessStartTicks);

    /// <summary>
    /// One independent sample. <see cref="Closing"/> is the overlay's
    /// _closing flag; null when it was not published.
    /// </summary>
    public sealed record Observation(
        long AccountId,
        long ProcessStartTicks,
        long RotationRevision,
        long? DistortedEnergy,
        int MapViewCount,
        int PopupCount,
        IReadOnlyList<string> VisibleContexts,
        int? RewardType,
        int? PrizeCount,
        bool? Closing,
        string? UnreadableCause);

    /// <summary>Submission outcome.</summary>
    public enum Submit
    {
        /// <summary>Exactly one close command reached the app and it accepted; its completion is a later sample (dismissal OR a replacement popup).</summary>
        Dispatched,
        /// <summary>The helper's inherited gate declined BEFORE any call.</summary>
        Refused,
        /// <summary>The command may have been accepted with its receipt lost. Keep probing passively; never retry the close.</summary>
        UnknownReceipt,
    }

    /// <summary>
    /// Settle one close of a visible mapped Grim Forest reward popup.
    /// At most one submit; every success is a later-sample reconciliation.
    /// </summary>
    public static Result Run(
        Request request,
        Func<Observation> observe,
        Func<Observation, Submit> submit,
        Func<bool> cancelled,
        Action delay,
        int pollAttempts = 12)
    {
        // With zero attempts the loop would never sample, and every run that submitted would end
        // as READBACK_BOUNDED.
        ArgumentOutOfRangeException.ThrowIfLessThan(pollAttempts, 1);

        // This one sample is both the admission check and the baseline that every later sample is
        // compared against.
        var before = observe();
        var refusal = Admit(before, request);
        if (refusal is not null)
        {
            return new Result("refused", refusal, request, before.RotationRevision, before.DistortedEnergy, null,
                before.RewardType, before.PrizeCount, null, null, 0, before);
        }

        // Cancellation before the submit is a clean refusal. After the submit it can only end as
        // uncertain, because the close may already be in flight.
        if (cancelled())
        {
            return new Result("refused", "GRIM_FOREST_CHEST_CANCELLED_BEFORE_SUBMISSION", request, before.RotationRevision,
                before.DistortedEnergy, null, before.RewardType, before.PrizeCount, null, null, 0, before);
        }

        // This is the only submit call. Dispatched and UnknownReceipt both fall through to
        // polling, so a lost receipt is never answered with a second close.
        var command = submit(before);
        if (command == Submit.Refused)
        {
            return new Result("refused", "GRIM_FOREST_CHEST_CLOSE_REFUSED: the helper's inherited OverlayContext.Close gate declined before any call.", request,
                before.RotationRevision, before.DistortedEnergy, null, before.RewardType, before.PrizeCount, null, null, 0, before);
        }

        // Dispatched or receipt unknown: success still means a later sample.
        var polls = 0;
        // Starts as the baseline so an uncertain result still carries the pre-close reward if no
        // usable sample arrives.
        var last = before;
        // polls counts iterations, including discarded samples, so a run of torn reads still uses
        // up the budget.
        for (; polls < pollAttempts; polls++)
        {
            // Checked both before and after the delay, so a cancel raised during the wait does not
            // take one more sample.
            if (cancelled())
            {
                return Uncertain("GRIM_FOREST_CHEST_READBACK_CANCELLED", request, before, last, polls);
            }

            delay();
            if (cancelled())
            {
                return Uncertain("GRIM_FOREST_CHEST_READBACK_CANCELLED", request, before, last, polls);
            }

            Observation after;
            try
            {
                after = observe();
            }
            catch (System.IO.IOException error) when (error.Message == "Game state changed during the sample; discarded. Take a fresh sample.")
            {
                continue;
            }

            if (after.UnreadableCause == "Game state changed during the sample; discarded. Take a fresh sample.")
            {
                continue;
            }

            // Pending samples also update last, so an uncertain result reports the most recent
            // readable state.
            last = after;
            var verdict = Reconcile(request, before, after);
            if (verdict == "complete")
            {
                // polls + 1 counts the sample taken in this iteration.
                return new Result("complete", DismissedCause, request, before.RotationRevision, before.DistortedEnergy,
                    after.DistortedEnergy, before.RewardType, before.PrizeCount, null, null, polls + 1, after);
            }

            if (verdict == "replacement")
            {
                return new Result("replacement", ReplacementCause, request, before.RotationRevision,
                    before.DistortedEnergy, after.DistortedEnergy, before.RewardType, before.PrizeCount,
                    after.RewardType, after.PrizeCount, polls + 1, after);
            }

            // A sample from another account, process or rotation ends the run at once. Further
            // polling could not tie it back to this close.
            if (verdict == "foreign")
            {
                return Uncertain("GRIM_FOREST_CHEST_FOREIGN_SAMPLE", request, before, after, polls + 1);
            }
        }

        // Here polls equals pollAttempts.
        return Uncertain("GRIM_FOREST_CHEST_READBACK_BOUNDED", request, before, last, polls);
    }

    /// <summary>Reason to not submit for one sample, or null.</summary>
    public static string? Admit(Observation sample, Request request)
    {
        // Account and process identity come first, so a sample from another session is never
        // judged on its content.
        if (sample.AccountId != request.AccountId)
        {
            return "GRIM_FOREST_ACCOUNT_CHANGED: the sample belongs to another account.";
        }

        if (sample.ProcessStartTicks != request.ProcessStartTicks)
        {
            return "GRIM_FOREST_PROCESS_CHANGED: the sample belongs to another process lifetime.";
        }

        // The torn-sample text is returned unchanged, so the caller can recognise it and take a
        // fresh sample.
        if (sample.UnreadableCause == "Game state changed during the sample; discarded. Take a fresh sample.")
        {
            return sample.UnreadableCause;
        }

        // Zero map views is admitted only at the bare Bastion. More than one is always refused.
        if (sample.MapViewCount == 0 && !AtBastion(sample))
        {
            return "GRIM_FOREST_MAP_VIEW_ABSENT: the reward popup is visible without the Grim Forest map or Bastion.";
        }

        if (sample.MapViewCount > 1)
        {
            return $"GRIM_FOREST_MAP_VIEW_AMBIGUOUS: {sample.MapViewCount} visible FoggyForestMapContext views.";
        }

        if (sample.PopupCount == 0)
        {
            return "GRIM_FOREST_CHEST_POPUP_ABSENT: no visible mapped Grim Forest reward overlay; nothing is open to close.";
        }

        if (sample.PopupCount != 1)
        {
            return $"GRIM_FOREST_CHEST_POPUP_AMBIGUOUS: {sample.PopupCount} visible mapped Grim Forest reward overlays (chest, altar, boss keys or boss unlocked).";
        }

        // Any visible name outside AllowedContexts blocks, and the first one found is reported. An
        // empty list passes.
        var unknownContext = sample.VisibleContexts.FirstOrDefault(name => !AllowedContexts.Contains(name));
        if (unknownContext is not null)
        {
            return $"GRIM_FOREST_CHEST_BLOCKER: {unknownContext} is visible with the reward overlay, so no close is admitted.";
        }

        // Other unreadable causes are checked after the blocker check, so a visible blocker is
        // reported first.
        if (sample.UnreadableCause is not null)
        {
            return sample.UnreadableCause;
        }

        if (sample.Closing is null)
        {
            return "GRIM_FOREST_CHEST_STATE_UNREADABLE: the overlay's _closing flag was not published.";
        }

        if (sample.Closing == true)
        {
            return "GRIM_FOREST_CHEST_ALREADY_CLOSING: the overlay is already closing.";
        }

        if (sample.RewardType is not { } reward)
        {
            return "GRIM_FOREST_CHEST_REWARD_UNREADABLE: the displayed reward identity was not published.";
        }

        if (!GrimForestChestPopupReader.IsDismissableOverlay(reward))
        {
            return $"GRIM_FOREST_CHEST_REWARD_UNSUPPORTED: reward identity {reward} is not a mapped Grim Forest dismissal (chest 61/62/63, altar 65/66/67, boss keys 68, boss unlocked 69 or Curios congratulations 70).";
        }

        // Only chest rewards need a prize. A null count is treated as 0 here and then told apart
        // from an empty list in the message.
        if (GrimForestChestPopupReader.IsSupportedChest(reward) && (sample.PrizeCount ?? 0) < 1)
        {
            return sample.PrizeCount is null
                ? "GRIM_FOREST_CHEST_PRIZE_UNREADABLE: the displayed prize list was not published."
                : "GRIM_FOREST_CHEST_NO_CURRENT_PRIZE: the displayed prize list is empty.";
        }

        if (!GrimForestChestPopupReader.IsSupportedChest(reward) && sample.PrizeCount is not null)
        {
            return "GRIM_FOREST_CHEST_PRIZE_UNEXPECTED: a non-chest reward overlay must not publish a prize list.";
        }

        // A null energy passes. Only a published negative value refuses.
        if (sample.DistortedEnergy is < 0)
        {
            return "GRIM_FOREST_ENERGY_INVALID: Distorted Energy was negative.";
        }

        return null;
    }

    /// <summary>
    /// The bare Bastion: the reward base without any Grim Forest map, as
    /// recognised by the shared popup reader.
    /// </summary>
    private static bool AtBastion(Observation sample)
    {
        return GrimForestChestPopupReader.IsBastionRewardBase(sample.VisibleContexts);
    }

    /// <summary>
    /// dismissed = the mapped dispatch's popups are gone, the map view count
    /// and the distorted-energy seed (when seen before) unchanged;
    /// replacement = a single, not-closing popup whose reward identity or
    /// prize count differs from the one closed; otherwise pending or foreign.
    /// </summary>
    private static string Reconcile(Request request, Observation before, Observation after)
    {
        // A changed RotationRevision is treated like a different session.
        if (after.AccountId != request.AccountId
            || after.ProcessStartTicks != request.ProcessStartTicks
            || after.RotationRevision != before.RotationRevision)
        {
            return "foreign";
        }

        // A null energy before the close disables the energy comparison. With a seen value, any
        // change, including to null, keeps the result pending.
        if (after.MapViewCount != before.MapViewCount
            || (after.MapViewCount == 0 && !AtBastion(after))
            || (before.DistortedEnergy is not null
                && after.DistortedEnergy != before.DistortedEnergy)
            || (after.DistortedEnergy is < 0)
            || after.UnreadableCause is not null)
        {
            return "pending";
        }

        // Zero popups under an unchanged map and energy is the only path to complete.
        if (after.PopupCount == 0)
        {
            return "complete";
        }

        // A new popup with the same reward identity and prize count cannot be told apart from the
        // one that was closed, so it stays pending. A null Closing flag also stays pending.
        if (after.PopupCount == 1
            && after.Closing == false
            && after.RewardType is not null
            && (after.RewardType != before.RewardType
                || after.PrizeCount != before.PrizeCount))
        {
            return "replacement";
        }

        return "pending";
    }

    /// <summary>
    /// The before values come from the baseline and the after values from the last readable sample.
    /// </summary>
    private static Result Uncertain(string cause, Request request, Observation before, Observation last, int polls)
        => new("uncertain", cause, request, before.RotationRevision, before.DistortedEnergy, last.DistortedEnergy,
            before.RewardType, before.PrizeCount, last.RewardType, last.PrizeCount, polls, last);

    /// <summary>
    /// Terminal close outcome: <c>refused</c>, <c>complete</c>,
    /// <c>replacement</c> or <c>uncertain</c>.
    /// </summary>
    public sealed record Result(
        string State,
        string Cause,
        Request Request,
        long RotationRevision,
        long? EnergyBefore,
        long? EnergyAfter,
        int? RewardTypeBefore,
        int? PrizeCountBefore,
        int? RewardTypeAfter,
        int? PrizeCountAfter,
        int Polls,
        Observation LastSample);
}
