/*
 * Decides whether to mix one potion toward a daily action quest, then checks what happened
 * afterwards. ObserveQuest reduces a quest observation to one record for the current UTC day.
 * Select combines that record with a policy and a stock snapshot into a target that stores the
 * stocks from before the mix. After a command result, Reconcile compares fresh stocks and the
 * quest against that target through StocksMatch and Credits. PotionMixStep carries a step as flat
 * values and checks them.
 */
namespace ZentaTia.Engine;

using System;
using System.Linq;
using ZentaTia.GameRead;

public sealed record PotionMixQuest(int Id, DateTime DeadlineUtc, long Count, bool Complete);
public sealed record PotionMixTarget(long AccountId, PotionMixQuest Quest, PotionRecipe Recipe,
    long Ingredients, long Output, long Silver);

public static class PotionMix
{
    public const int PrototypeId = 5366001;
    public const int ActionCode = 22;

    /// <summary>Exactly one matching quest row for the current day is accepted; anything else yields null.</summary>
    public static PotionMixQuest? ObserveQuest(QuestsObservation? quests, DateTime utcNow)
    {
        // A partial quest list, where the total differs from the rows present, yields null so that
        // a matching row cannot be missed.
        if (quests is null || quests.TotalCount != quests.Quests.Count) return null;
        var cycle = utcNow.Date;
        // For example, a utcNow of 14:00 on one day gives a deadline of 00:00 the next day, and
        // the row's deadline must equal it exactly.
        var deadline = cycle.AddDays(1);
        // Two rows are enough to tell one match from several, and the pattern below rejects
        // several.
        var rows = quests.Quests.Where(row => row.PrototypeId == PrototypeId &&
                row.CategoryId == 16 && row.TimeDeadlineUtc == deadline).Take(2).ToArray();
        if (rows is not [{ QuestId: > 0 } row]
            || row.StateId is not (20 or 30)
            || row.Objectives is not [{ Class: "QuestCompletionByAction", Interpreted: true,
                Code: ActionCode, CountRequired: 1, CountCollected: >= 0 and var count }])
        { return null; }
        return new PotionMixQuest(row.QuestId, deadline, count, row.StateId == 30 || row.PrizeGiven ||
            row.Objectives[0].CompletionStateId == 9 || count >= 1);
    }

    public static PotionMixTarget? Select(bool enabled, PotionMixPolicy? policy, PotionMixQuest? quest, PotionMixObservation state)
    {
        // Needs an open quest with no progress and the reserves intact after the cost. For
        // example, reserve 5 plus recipe count 10 needs at least 15 ingredients, and silver 120000
        // minus cost 100000 leaves 20000, which is under a reserve of 30000.
        if (!enabled || policy is not { Valid: true } || quest is not { Complete: false, Count: 0 }
            || state.Recipes.SingleOrDefault(recipe => recipe.OutputId == policy.OutputId) is not { Valid: true } recipe
            || Amount(state, recipe.IngredientId) is not { } ingredients || ingredients is < 0 or > FrameJson.MaxWireInteger
            || Amount(state, recipe.OutputId) is not { } output || output is < 0 or >= FrameJson.MaxWireInteger
            || ingredients < (long)policy.IngredientReserve + recipe.IngredientCount
            || state.Silver < recipe.Silver || state.Silver > FrameJson.MaxWireInteger || state.Silver - recipe.Silver < policy.SilverReserve)
        { return null; }
        return new PotionMixTarget(state.AccountId, quest, recipe, ingredients, output, state.Silver);
    }

    /// <summary>
    /// Mixed expects the ingredients lowered by the recipe count, one more potion and silver
    /// lowered by the cost; unmixed expects every stock unchanged.
    /// </summary>
    public static bool StocksMatch(PotionMixTarget target, PotionMixObservation state, bool mixed) =>
        state.AccountId == target.AccountId
        && Amount(state, target.Recipe.IngredientId) == target.Ingredients - (mixed ? target.Recipe.IngredientCount : 0)
        && Amount(state, target.Recipe.OutputId) == target.Output + (mixed ? 1 : 0)
        && state.Silver == target.Silver - (mixed ? target.Recipe.Silver : 0);

    public static bool Credits(PotionMixTarget target, PotionMixQuest? quest) =>
        quest is not null && quest.Complete && quest.Id == target.Quest.Id
        && quest.DeadlineUtc == target.Quest.DeadlineUtc;

    public static PotionMixSettlement Reconcile(
        PotionMixTarget target, PotionMixObservation state, PotionMixQuest? quest, string command,
        bool freshActivation)
    {
        // "absent" counts as success only on a fresh activation, and the stocks must show the mix
        // and the same quest must be complete.
        if ((command == "succeeded" || command == "absent" && freshActivation)
            && StocksMatch(target, state, true) && Credits(target, quest))
        { return PotionMixSettlement.Settled; }
        // Record inequality means any change in quest progress or completion, or any stock drift,
        // leaves the outcome unknown.
        if (quest != target.Quest || !StocksMatch(target, state, false)) return PotionMixSettlement.Unverified;
        return command == "failed" ? PotionMixSettlement.Rejected
            : (command == "absent" && freshActivation ? PotionMixSettlement.NotSubmitted : PotionMixSettlement.Unverified);
    }

    /// <summary>
    /// Returns null when no row has the id; SingleOrDefault throws if two rows share it.
    /// </summary>
    private static long? Amount(PotionMixObservation state, int id) => state.Potions
        .SingleOrDefault(row => row.ResourceTypeId == id)?.Amount;
}

public sealed record PotionMixStep(string Step, long AccountId, int QuestId, long Deadline,
    int OutputId, long Ingredients, long PotionStock, long Silver, Guid AttemptId)
{
    internal string DeadlineText => Deadline.ToString(System.Globalization.CultureInfo.InvariantCulture);
    internal string AttemptText => AttemptId.ToString("D");

    /// <summary>
    /// 864000000000 ticks is one day, so the deadline must be a positive whole number of days, that
    /// is, a UTC midnight.
    /// </summary>
    internal bool Valid => Step is "submit" or "inspect"
        && AccountId is > 0 and <= FrameJson.MaxWireInteger && QuestId > 0
        && Deadline >= 864000000000 && Deadline <= DateTime.MaxValue.Ticks && Deadline % 864000000000 == 0
        && PotionRecipe.IsAffinityOutput(OutputId) && Ingredients is >= 10 and <= FrameJson.MaxWireInteger
        && PotionStock is >= 0 and < FrameJson.MaxWireInteger
        && Silver <= FrameJson.MaxWireInteger
        && Silver >= (OutputId % 10 == 2 ? 20000 : 100000) && AttemptId != Guid.Empty;
}
