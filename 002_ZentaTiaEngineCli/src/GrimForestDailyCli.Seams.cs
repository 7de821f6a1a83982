using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

internal static partial class GrimForestDailyCli
{
    /// <summary>What one daily run shares with its seams: the arguments, log, squad and cancel flag.</summary>
    private sealed class RunContext(Arguments args, TextWriter log, BattleSquadAssignment? squad, Func<bool> cancelledCheck)
    {
        public readonly Arguments args = args;
        public readonly TextWriter log = log;
        public readonly BattleSquadAssignment? squad = squad;
        public readonly Func<bool> cancelledCheck = cancelledCheck;

        public bool cancelled => this.cancelledCheck();
    }

    /// <summary>
    /// The daily run's seams over the engine channel. The first admitted snapshot pins the
    /// process start time, anchor root, module base and digest for every later read.
    /// </summary>
    private sealed partial class ChannelSession(RunContext run, DateTime? started, ClientSnapshotSource source)
    {
        private readonly RunContext run = run;
        private readonly ClientSnapshotSource source = source;
        private readonly ClassMetadataCache metadataCache = new();
        private DateTime? started = started;
        private long root;
        private long gameBase;
        private string digest = string.Empty;
        private bool readTraitCards;
        private GrimForestFootprintCli.SubmitReceiptDiagnostic? footprintDiagnostic;
        private (string, ChannelException)? submitFailure;

        /// <summary>The channel opened by the first command; null until then.</summary>
        public EngineChannel? channel;

        public DailySeams Seams() => new(
            this.Observe, this.SubmitChestClose, this.SubmitFootprint, this.SubmitDraw, this.SubmitTeam, this.SubmitOpenTeam,
            this.run.cancelledCheck, () => Thread.Sleep(250), () => DateTimeOffset.UtcNow,
            this.OpenChannel, this.FootprintDiagnostic, this.ExecuteCollectible, this.SubmitFinishDismiss, this.SubmitTraitCard, this.SubmitVendor, this.SubmitNavigation, this.SubmitFailure,
            this.ClearBastionEntryOffers, this.ObserveNavigation, this.ConfirmRewardGear, this.ReadAdvancedEnergyQuest, this.QuestStep);
    }
}
