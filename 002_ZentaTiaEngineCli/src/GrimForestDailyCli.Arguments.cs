using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

internal static partial class GrimForestDailyCli
{
    /// <summary>
    /// PolicyDirectory holds the account's saved policy and its energy and boss-hold ledgers.
    /// Unattended runs (the desktop action) also route, claim quests and may leave the visit.
    /// </summary>
    internal sealed record Arguments(int Pid, long AccountId, string PolicyDirectory, bool Inspect, bool Unattended);

    /// <summary>One map-to-battle open of an opened fight tile, bound to its sample's identity.</summary>
    internal sealed record OpenTeamRequest(
        long AccountId,
        long ProcessStartTicks,
        int DifficultyId,
        int SlotId,
        int MapElementType,
        long RotationRevision);

    /// <summary>One dismissal of the battle finish dialog, bound to the battle it reports.</summary>
    internal sealed record FinishDismissRequest(
        long AccountId,
        string BattleSetupId,
        int ResultType,
        long RotationRevision);

    internal sealed partial record CollectibleRequest(
        long AccountId,
        long ProcessStartTicks,
        int DifficultyId,
        int SlotId,
        int MapElementType,
        GrimForestEncounterFamily Family,
        long RotationRevision);

    private enum ExitCode
    {
        Complete = 0,
        Uncertain = 1,
        Refused = 3
    }

    /// <summary>The status words of the terminal line.</summary>
    private static class Status
    {
        public const string Complete = "complete";
        public const string Uncertain = "uncertain";
        public const string Refused = "refused";
    }

    /// <summary>
    /// How a routing terminal is reported: Interrupted waits for a fresh read without an action,
    /// Blocked refuses the route.
    /// </summary>
    private enum DailyProtocol
    {
        Interrupted,
        Blocked
    }
}
