/*
 * Declares nested record types for the daily forest command: an empty partial request record whose
 * members live elsewhere in the partial, a result record with an exit code, status, cause and
 * optional energy, and a daily observation record that gathers one account's readings. Most
 * observation parameters are followed by a string cause, and the later parameters default to null
 * so they can be omitted.
 */
using System.Threading.Channels;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Text.Json;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

internal static partial class GrimForestDailyCli
{
    internal sealed partial record CollectibleRequest
    {
    }

    /// <summary>
    /// Positional record with value equality; EnergyAfter defaults to null, so a result built
    /// without an energy reading leaves it unset rather than zero.
    /// </summary>
    internal sealed record CollectibleResult(int ExitCode, string Status, string Cause, long? EnergyAfter = null);

    internal sealed partial record DailyObservation(
        long AccountId,
        long ProcessStartTicks,
        bool SnapshotAvailable,
        string SnapshotCause,
        GrimForestObservation Model,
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
        string ResultDialogCause,
        IReadOnlyList<string> VisibleContexts,
        GrimForestObservedGates Gates,
        int? RedrawKeyBalance = null,
        GrimForestCardObservation Cards = null,
        GrimForestVendorObservation Vendor = null,
        string VendorCause = null,
        IReadOnlyDictionary<int, long> VendorBalances = null,
        GrimForestNavigationObservation Navigation = null,
        int? AccountLevel = null,
        ResourceSpendQuest.Progress AdvancedEnergyQuest = null,
        IReadOnlyList<QuestStateObservation> AreaQuests = null);

}
