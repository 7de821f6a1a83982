/*
 * Records describing a per-difficulty tower schedule: a block of stages with its expected gold key
 * cost, an optional boss and budget advisory, or a blocked entry with only a reason. A block can
 * be trimmed to what a gold key stock can pay.
 */
using System.Text.Json;

namespace ZentaTia.Engine;

public sealed record DoomTowerScheduleStage(int StageId, int Floor, bool FirstPass);
public sealed record DoomTowerScheduleBlock(IReadOnlyList<DoomTowerScheduleStage> Stages, int ExpectedGoldKeys)
{
    public DoomTowerScheduleBlock LimitToGoldStock(long stock)
    {
        // If the stock covers the cost, this same instance is returned.
        if (stock >= ExpectedGoldKeys) return this;
        var limited = new List<DoomTowerScheduleStage>();
        var paidStages = 0;
        foreach (var stage in Stages)
        {
            // Only first-pass stages cost a key, and repeat stages stay free until the first
            // unaffordable one. For stock 2 and passes [no, yes, yes, no, yes], four stages are
            // kept.
            if (stage.FirstPass)
            {
                if (paidStages >= stock) break;
                paidStages++;
            }
            limited.Add(stage);
        }
        // The new cost counts only the paid stages that were kept.
        return new(limited, paidStages);
    }
}
public sealed record DoomTowerScheduleBoss(int StageId, int Floor, bool? Passed, int ExpectedGoldKeys);
public sealed record DoomTowerScheduleAdvisory(int BudgetBefore, int AffordableStages, bool BossAffordable, int RemainingBudget);
public sealed record DoomTowerScheduleDifficulty(
    int DifficultyId,
    string RotationStartUtc,
    int? NextStageId,
    int? NextStageFloor,
    bool? NextStageIsBoss,
    DoomTowerScheduleBlock? Block,
    DoomTowerScheduleBoss? Boss,
    DoomTowerScheduleAdvisory? Advisory,
    string NotDerivableReason)
{
    /// <summary>
    /// Only the id and reason are set. Every other member is null.
    /// </summary>
    public static DoomTowerScheduleDifficulty Blocked(int difficultyId, string reason) =>
        new(difficultyId, null, null, null, null, null, null, null, reason);
}
