using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

internal static partial class GrimForestDailyCli
{
    /// <summary>What one daily run shares with its seams: the arguments, log, squad and cancel flag.</summary>
    private sealed class bht(Arguments args, TextWriter log, BattleSquadAssignment? squad, Func<bool> bhs)
    {
        public readonly Arguments args = args;
        public readonly TextWriter log = log;
        public readonly BattleSquadAssignment? squad = squad;
        public readonly Func<bool> bhs = bhs;

        public bool cancelled => this.bhs();
    }

    /// <summary>
    /// The daily run's seams over the engine channel. The first admitted snapshot pins the
    /// process start time, anchor root, module base and digest for every later read.
    /// </summary>
    private sealed partial class gt(bht bht, DateTime? started, ClientSnapshotSource source)
    {
        private readonly bht bht = bht;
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
            this.bid, this.bie, this.bif, this.big, this.bih, this.bij,
            this.bht.bhs, () => Thread.Sleep(250), () => DateTimeOffset.UtcNow,
            this.bik, this.bil, this.bim, this.bio, this.bip, this.biq, this.bir, this.bis,
            this.bit, this.biu, this.biv, this.biw, this.bix);
    }
}
