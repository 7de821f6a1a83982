/*
 * Declares the records this CLI passes around: screen observations paired with cause text, a live
 * vendor session with its holds and visit state, that session's saved form, and a navigation
 * outcome with an optional failure.
 */
using System.Collections.Concurrent;
using ZentaTia.Engine;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

internal static partial class GrimForestDailyCli
{
    /// <summary>
    /// Each observation is paired with a cause string.
    /// </summary>
    internal sealed record ViewLegs(
        GrimForestMapViewObservation MapView,
        string MapViewCause,
        GrimForestChestPopupObservation ChestPopup,
        string ChestPopupCause,
        GrimForestTeamDialogObservation TeamDialog,
        string TeamDialogCause,
        GrimForestRollOverlayObservation RollOverlay,
        string RollOverlayCause,
        GrimForestSquadSelectionObservation Squad,
        string SquadCause,
        GrimForestResultDialogObservation ResultDialog,
        string ResultDialogCause);

    /// <summary>
    /// Record equality also compares the Holds and Visits instances, so two sessions with equal
    /// values are still unequal.
    /// </summary>
    private sealed record VendorSession(
        string BotSession,
        long ProcessStartTicks)
    {
        public GrimForestVendor.PurchaseHolds Holds { get; } = new();

        /// <summary>
        /// A concurrent dictionary, so visits keyed by int can be updated from several threads.
        /// </summary>
        public ConcurrentDictionary<int,
            (long AccountId, long ProcessStartTicks, long RotationRevision,
             bool Unsupported, bool Interrupted)> Visits { get; } = new();
    }

    /// <summary>A vendor session as the vendor ledger keeps it between runs.</summary>
    private sealed record SavedVendorSession(string BotSession, long ProcessStartTicks,
        Dictionary<int, SavedVendorVisit> Visits, GrimForestVendor.PurchaseHolds.Hold[] Holds);

    /// <summary>A visit's rotation, the paired coin and gold balances and the policy toggles it was left under.</summary>
    private sealed record SavedVendorVisit(long Rotation, long Coins, long Gold, bool CoinsEnabled, bool GoldEnabled);

    /// <summary>
    /// Failure defaults to null when only a decision is given.
    /// </summary>
    internal readonly record struct NavigationResult(GrimForestDailyCli.OpenTeamSubmit Decision,
        ChannelException Failure = null);
}
