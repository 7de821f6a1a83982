namespace ZentaTia.Engine;

/// <summary>What one recorded navigation step sent; any other press is an element activation.</summary>
public enum NavigationStepKind
{
    ObserveScreen,
    ActionGateState,
    TravelHome,
    ActivateElement,
    Blocked,
}

public enum SupervisedActionKind
{
    TravelHome,
    Navigate,
    Popup,
    /// <summary>The runner's name for the Home travel.</summary>
    SetHome = TravelHome,
    /// <summary>The runner's name for a popup resolution.</summary>
    SettlePopups = Popup,
}

/// <summary>Whether the single claim attempt left the engine: never, certainly, or not knowably.</summary>
public enum QuestClaimDispatchState
{
    None,
    Sent,
    Unknown,
}
