namespace ZentaTia.Engine;

/// <summary>Policy values "first-five", "highest-power" and "highest-crit-rate".</summary>
public enum GrimForestChampionPickPriority
{
    FirstFive,
    HighestPower,
    HighestCritRate
}
