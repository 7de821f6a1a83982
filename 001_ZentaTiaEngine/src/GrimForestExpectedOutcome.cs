namespace ZentaTia.Engine;

public static class GrimForestExpectedOutcome
{
    /// <summary>Grim Crowns that must be observed before Leshun, the final boss, is fought.</summary>
    public const int LeshunRequiredCrowns = GrimForestPolicy.RequiredGrimCrownsForFinalBoss;
}
