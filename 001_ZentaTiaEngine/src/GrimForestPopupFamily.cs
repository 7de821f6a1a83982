namespace ZentaTia.Engine;

/// <summary>
/// Foreground popup families for GrimForestGateEvaluator.EvaluatePopup. Only the non-choice chest
/// reward is dismissible; values 2 to 6 are the mapped choice popups, which hold; every other
/// value is an unmapped blocker.
/// </summary>
public enum GrimForestPopupFamily
{
    Generic,
    NonChoiceChestReward,
    LevelUp,
    Heroes,
    Curio,
    ScheduledEvent,
    Chest,
    Route,
    Trap,
    FreeReveal,
    Vendor,
    ChestReward = NonChoiceChestReward
}

public enum GrimForestPopupDecision
{
    DismissNonChoiceReward,
    HoldChoicePopup,
    HaltAccount,
    HoldForUser = HoldChoicePopup
}
