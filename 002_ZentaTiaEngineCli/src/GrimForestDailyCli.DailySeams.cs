/*
 * Holds, in one record, the delegates the daily routine uses to observe game state, submit each
 * kind of action, wait, read the clock and check for cancellation, so that work can be supplied
 * from outside the routine.
 */
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

internal static partial class GrimForestDailyCli
{
    internal sealed partial record DailyObservation;

    /// <summary>
    /// The first nine delegates are required and the rest default to null, so code that invokes an
    /// optional one has to allow for it being absent. Observe yields a DailyObservation, which
    /// SubmitOpenTeam, ExecuteCollectible, SubmitFinishDismiss and SubmitNavigation take as input,
    /// while the chest, footprint, draw, team, trait and vendor submitters each take their own
    /// module's observation or sample type.
    /// </summary>
    internal sealed record DailySeams(
        Func<DailyObservation> Observe,
        Func<GrimForestChestClose.Observation, GrimForestChestClose.Submit> SubmitChestClose,
        Func<GrimForestFootprint.Observation, GrimForestFootprint.Request, GrimForestFootprint.Submit> SubmitFootprint,
        Func<GrimForestDrawLoop.Observation, GrimForestDrawLoop.Request, GrimForestDrawLoop.Submit> SubmitDraw,
        Func<GrimForestTeamLoop.Observation, GrimForestTeamLoop.Request, GrimForestTeamLoop.Submit> SubmitTeam,
        Func<DailyObservation, OpenTeamRequest, OpenTeamSubmit> SubmitOpenTeam,
        Func<bool> Cancelled,
        Action Delay,
        Func<DateTimeOffset> UtcNow,
        Func<IDisposable>? OpenChannel = null,
        Func<GrimForestFootprintCli.SubmitReceiptDiagnostic>? FootprintDiagnostic = null,
        Func<DailyObservation, CollectibleRequest, CollectibleResult>? ExecuteCollectible = null,
        Func<DailyObservation, FinishDismissRequest, FinishDismissSubmit>? SubmitFinishDismiss = null,
        Func<GrimForestTraitCards.Observation, int?, GrimForestTraitCards.Submission>? SubmitTraitCard = null,
        Func<GrimForestVendor.Sample, int, GrimForestVendorOffer, GrimForestVendor.Submission>? SubmitVendor = null,
        Func<DailyObservation, string, NavigationResult>? SubmitNavigation = null,
        Func<string, ChannelException>? SubmitFailure = null,
        Action? ClearBastionEntryOffers = null,
        Func<DailyObservation>? ObserveNavigation = null,
        Action? ConfirmRewardGear = null,
        Func<ResourceSpendQuest.Progress>? ReadAdvancedEnergyQuest = null,
        Func<AreaQuestClaim.Target, string, string>? QuestStep = null);
}
