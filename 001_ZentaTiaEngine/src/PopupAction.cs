namespace ZentaTia.Engine;

public enum PopupAction
{
    None,
    Dismiss,
    Block,
    /// <summary>The approval gate's name for a dismissal the policy would run.</summary>
    Dispatch = Dismiss,
}

public enum PopupFamily
{
    Offer,
    BattleReview,
}

/// <summary>The decision seam the navigation router consults for an observed popup.</summary>
public interface IPopupPolicySeam
{
    PopupDecision Decide(EngineChannel.ObservedState observed);
}
