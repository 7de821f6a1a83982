namespace ZentaTia.Engine;

/// <summary>
/// Outcome of one Grim Forest action as the hold ledger records it. Only the two confirmed
/// outcomes settle a boss row; UnconfirmedTransition and Unknown are the callers' names for an
/// uncertain outcome and hold the action like Uncertain.
/// </summary>
public enum GrimForestBattleOutcome
{
    ConfirmedVictory,
    ConfirmedDefeat,
    Uncertain,
    UnconfirmedTransition = Uncertain,
    Unknown = Uncertain
}
