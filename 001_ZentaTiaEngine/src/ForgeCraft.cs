/*
 * Selects today's forge quests, turns them into craft requests, and settles those requests from
 * receipts and wallet balances. ReadQuests keeps rows from a complete quest snapshot that expire
 * at the next UTC midnight and whose single objective has the shape expected for their prototype.
 * Candidates combines the open quests with policy, recipe quotes and balances to lazily yield
 * "quote" requests that leave reserves intact, and each request stores the balances seen before
 * crafting. Reconcile later checks an "inspect" receipt and the current balances against those
 * stored stocks, and UncreditedQuestIds lists the quests the crafted result can still credit.
 * Every member is static and works only on its arguments.
 */
namespace ZentaTia.Engine;

using System;
using System.Collections.Generic;
using System.Linq;

using GameRead;

/// <summary>
/// Pure forge-quest policy. The client receives a complete intent,
/// not an unlimited source of secret recipe brute force.
/// </summary>
public static class ForgeCraft
{
    public const int Resilience = 5367000;
    public const int Perception = 5367001;
    public const int Charm = 5367004;
    public const int Epic = 5367005;
    public const int Relic = 5367006;

    public static bool Owns(int prototype) =>
        prototype is Resilience or Perception or Charm or Epic or Relic;
    /// <summary>
    /// The thousands part must be 37 or 38 and the remainder 10, 20 or 30: 37020 passes, while
    /// 37040 and 39010 fail.
    /// </summary>
    public static bool IsRecipe(int id) =>
        id / 1000 is 37 or 38 && id % 1000 is 10 or 20 or 30;
    public static bool IsCharm(int id) =>
        id is >= 8001 and <= 8003 or >= 8051 and <= 8056 or >= 8101 and <= 8108;

    /// <summary>
    /// Needs exactly four ids, each from 4100 to 4203 with a last digit of at most 3: 4123 passes
    /// and 4124 fails.
    /// </summary>
    internal static bool ValidRelicSlots(int[] slots)
    {
        return slots.Length == 4 && slots.All(id => id is >= 4100 and <= 4203 && id % 10 <= 3);
    }

    /// <summary>
    /// Each distinct slot id costs 25 per occurrence, so [4100, 4100, 4101, 4203] prices 4100 at 50
    /// and 4101 and 4203 at 25 each.
    /// </summary>
    internal static IReadOnlyDictionary<int, int> RelicPrice(IEnumerable<int> slots)
    {
        return slots.GroupBy(id => id).OrderBy(group => group.Key)
            .ToDictionary(group => group.Key, group => group.Count() * 25);
    }

    /// <summary>
    /// Relic quests never pass here because RelicCandidate handles them, and Charm accepts any
    /// recipe as long as the charm id is valid.
    /// </summary>
    internal static bool Compatible(int prototype, int recipe, int charm)
    {
        return prototype switch {
            Resilience => recipe / 1000 == 37 && charm == 0,
            Perception => recipe / 1000 == 38 && charm == 0,
            Epic => charm == 0,
            Charm => IsCharm(charm),
            _ => false
        };
    }

    /// <summary>
    /// Set 37 recipes use resources from 611 and set 38 recipes from 621, and the rank remainder
    /// scales the amounts, so 38020 costs {2:3000, 601:3, 621:10, 622:5}. The default branch covers
    /// rank 30 because IsRecipe has already limited the remainder.
    /// </summary>
    public static IReadOnlyDictionary<int, int> Price(int recipe)
    {
        if (!IsRecipe(recipe))
            return new Dictionary<int, int>();
        int set = recipe / 1000 == 37 ? 611 : 621;
        return (recipe % 1000) switch {
            10 => new Dictionary<int, int> { [2] = 1000, [601] = 1, [set] = 10 },
            20 => new Dictionary<int, int> {
                [2] = 3000, [601] = 3, [set] = 10, [set + 1] = 5
            },
            _ => new Dictionary<int, int> {
                [2] = 10000, [601] = 5, [set + 1] = 10, [set + 2] = 5
            }
        };
    }

    public static IReadOnlyList<ForgeCraftQuest> ReadQuests(
        QuestsSnapshot questState, DateTime utcNow)
    {
        // A partial snapshot yields nothing, because the uniqueness check below would be
        // unreliable on a partial list.
        if (questState.TotalCount != questState.Quests.Count)
            return Array.Empty<ForgeCraftQuest>();
        // Only quests whose deadline is exactly the next midnight after utcNow's date count as
        // today's.
        var deadline = utcNow.Date.AddDays(1);
        var rows = questState.Quests.Where(row =>
            row.CategoryId == 16 && Owns(row.PrototypeId) &&
            QuestStateObservation.FromReader(row).TimeDeadlineUtc == deadline)
            .ToArray();
        var quests = new List<ForgeCraftQuest>();
        foreach (var row in rows)
        {
            // A prototype that appears more than once among today's rows drops every copy. A row
            // is also skipped unless its state is 20 or 30 and it has exactly one interpreted
            // objective with a required count of 1.
            if (row.QuestId <= 0 || row.StateId is not (20 or 30) ||
                rows.Count(other => other.PrototypeId == row.PrototypeId) != 1 ||
                row.Objectives is not { Count: 1 } objectives ||
                objectives[0] is not { Interpreted: true, CountRequired: 1,
                    CountCollected: >= 0 } objective)
                continue;
            // Any one of the state, prize, completion-state or collected-count signals is enough
            // to mark the quest complete.
            bool complete = row.StateId == 30 || row.PrizeGiven ||
                objective.CompletionStateId == 9 ||
                objective.CountCollected is >= 1;
            // Fails when Forge is null or carries any kind, rank or stat filter, a higher-rank
            // allowance or extra conditions.
            bool plainForge = objective is {
                Class: "QuestCompletionByForge",
                Forge: { KindId: null, RankId: null, StatId: null,
                         RankCanBeHigher: false, HasAdditionalConditions: false }
            };
            var forge = objective.Forge;
            // Charm also accepts an action objective with code 24, and Relic only accepts an
            // action objective with code 46.
            bool expectedSpecific =
                row.PrototypeId switch {
                    Resilience => plainForge && forge is
                    {
                        SetId: 37, RarityId: null, CharmId: null
                    },
                    Perception => plainForge && forge is
                    {
                        SetId: 38, RarityId: null, CharmId: null
                    },
                    Epic => plainForge && forge is
                    {
                        SetId: null, RarityId: 4, CharmId: null
                    },
                    Charm => objective is
                    {
                        Class: "QuestCompletionByAction", Code: 24
                    } ||
                        plainForge && forge is
                        {
                            SetId: null, RarityId: null,
                            CharmId: > 0 and var charm
                        } && IsCharm(charm),
                    Relic => objective is
                    {
                        Class: "QuestCompletionByAction", Code: 46
                    },
                    _ => false
                };
            // For action objectives forge?.CharmId is null, so such quests carry no SpecificCharm.
            if (expectedSpecific)
                quests.Add(new ForgeCraftQuest(
                    row.QuestId, row.PrototypeId, deadline,
                    forge?.CharmId, complete));
        }
        return quests;
    }

    /// <summary>
    /// Produces a bounded, reserve-respecting craft stream.
    /// </summary>
    public static IEnumerable<ForgeCraftRequest> Candidates(
        long account, ForgeCraftPolicy policy,
        IReadOnlyList<ForgeCraftQuest> quests,
        IReadOnlyList<ForgeRecipeQuote> quotes,
        IReadOnlyDictionary<int, long?> balances, int used,
        RelicForgeQuote relicQuote = null,
        IReadOnlyCollection<int> creditHolds = null)
    {
        // Because this is an iterator, none of this runs until enumeration, and an invalid or
        // disabled policy or no remaining attempts yields nothing.
        int remaining = policy.DailyAttempts - used;
        if (!policy.Valid || !policy.Enabled || remaining <= 0)
            yield break;
        // Quests in creditHolds are left out so they do not get crafted a second time while their
        // credit is still pending.
        var open = quests.Where(quest => !quest.Complete &&
            (creditHolds is null || !creditHolds.Contains(quest.Id))).ToArray();
        // Charm sorts first with key 0, and the other quests follow in ascending prototype order.
        foreach (var quest in open.OrderBy(quest =>
            quest.Prototype == Charm ? 0 : quest.Prototype))
        {
            if (quest.Prototype == Relic)
            {
                if (RelicCandidate(account, policy, quest, relicQuote) is { } relic)
                    yield return relic;
                continue;
            }
            // A Charm quest tied to a specific charm is skipped when the policy's charm differs
            // from it.
            int charm = quest.Prototype == Charm ? policy.CharmId : 0;
            if (quest.SpecificCharm is { } specific && charm != specific)
                continue;
            // For Charm quests, recipes that would also suit an open Resilience or Perception
            // quest are tried first. For example, with a Perception quest open, 38xxx ids move
            // ahead of 37xxx ids, and the stable ordering keeps the policy order within each
            // group.
            var options = quest.Prototype == Charm
                ? policy.RecipeIds.OrderBy(id =>
                    open.Any(other => other.Prototype is Resilience or Perception &&
                        Compatible(other.Prototype, id, 0)) ? 0 : 1)
                : (IEnumerable<int>)policy.RecipeIds;
            foreach (int id in options)
            {
                if (!Compatible(quest.Prototype, id, charm))
                    continue;
                // SingleOrDefault throws if two quotes share one recipe id.
                var quote = quotes.SingleOrDefault(row => row.RecipeId == id);
                var price = Price(id);
                // Resource 2 must stay at or above SilverReserve after paying, and every other
                // resource at or above MaterialReserve. With a balance of 5000, a cost of 3000 and
                // a reserve of 2500, the result of 2000 falls short and the recipe is skipped, as
                // it is when a balance is missing or null.
                if (quote is not { CanAfford: true } ||
                    quote.SetId != id / 1000 || quote.RankRangeId != id % 1000 ||
                    !quote.Price.OrderBy(row => row.Key).SequenceEqual(price) ||
                    !price.All(row => balances.GetValueOrDefault(row.Key) is { } amount &&
                        amount - row.Value >= (row.Key == 2
                            ? policy.SilverReserve : policy.MaterialReserve)))
                    continue;
                // Safe to index balances here because the check above proved that every price key
                // has a non-null balance.
                string stock = Stocks(price, balances);
                // The loop does not stop after a match, so each passing recipe yields its own
                // request.
                var request = new ForgeCraftRequest("quote", account, quest.Id,
                    quest.Prototype, quest.Deadline.Ticks, id, charm, 0,
                    stock, Guid.NewGuid());
                if (request.Valid)
                    yield return request;
            }
        }
    }

    /// <summary>
    /// Each distinct slot resource must cover its relic price plus MaterialReserve, so a slot id
    /// used twice needs 50 plus the reserve.
    /// </summary>
    private static ForgeCraftRequest RelicCandidate(
        long account, ForgeCraftPolicy policy, ForgeCraftQuest quest,
        RelicForgeQuote quote)
    {
        var slots = policy.RelicSlots;
        if (slots is null || slots.Length != 4 || quote is null ||
            quote.SlotCount != 4 || quote.UnitsPerSlot != 25)
            return null;
        var stocks = quote.Materials.ToDictionary(
            row => row.ResourceTypeId, row => row.Amount);
        var price = RelicPrice(slots);
        if (!price.All(row => stocks.GetValueOrDefault(row.Key) is { } amount &&
            amount >= row.Value + policy.MaterialReserve))
            return null;
        // The slot ids go into the request in invariant-culture form, and the recipe and charm
        // fields are set to zero.
        string ids = string.Join(',', slots.Select(id =>
            id.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        var request = new ForgeCraftRequest("quote", account, quest.Id, Relic,
            quest.Deadline.Ticks, 0, 0, 0, Stocks(price, stocks),
            Guid.NewGuid(), ids);
        return request.Valid ? request : null;
    }

    /// <summary>
    /// Throws if a key is missing or its value is null, so callers check every price key before
    /// calling it.
    /// </summary>
    private static string Stocks(IReadOnlyDictionary<int, int> price,
        IReadOnlyDictionary<int, long?> balances)
        => string.Join(',', price.Keys.Select(resource =>
            balances[resource].Value.ToString(
                System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>
    /// Pairs price entries with the stored stocks by position. With a stock of 5000 and a cost of
    /// 3000, a crafted request expects 2000 and an uncrafted one expects 5000.
    /// </summary>
    public static bool WalletMatches(ForgeCraftRequest request,
        IReadOnlyDictionary<int, long?> balances, bool crafted)
    {
        if (!request.Valid || request.ReadStocks() is not { } stocks)
            return false;
        return request.Price().Zip(stocks).All(row =>
            balances.GetValueOrDefault(row.First.Key) is { } amount &&
            amount == row.Second - (crafted ? row.First.Value : 0));
    }

    public static ForgeSettlement Reconcile(ForgeCraftRequest target,
        ForgeCraftReceipt receipt, ForgeCraftQuest quest,
        IReadOnlyDictionary<int, long?> balances, long currentDeadline)
    {
        // Record equality requires the receipt to describe this exact request, changed only to the
        // "inspect" step.
        if (receipt.Target != target with { Step = "inspect" })
            return ForgeSettlement.Unverified;
        bool dayIsCurrent = currentDeadline == target.Deadline;
        bool sameQuest = quest?.Id == target.QuestId &&
            quest.Prototype == target.PrototypeId &&
            quest.Deadline.Ticks == target.Deadline;
        int charmCost = target.CharmId == 0 ? 0 : 1;
        bool legendarilyWon = target.PrototypeId != Epic ||
            receipt.RarityId >= 4;
        bool resultMatches = target.PrototypeId == Relic
            ? receipt.RelicResultId > 0 && receipt.ArtifactId == 0
            : receipt.ArtifactId > 0 &&
              receipt.SetId == target.RecipeId / 1000 &&
              receipt.RelicResultId == 0;
        // A success becomes Credited when the same quest is now complete and the rarity goal is
        // met. It becomes Crafted when the day has passed or an Epic rarity is short, and
        // otherwise AwaitingCredit.
        if (receipt.State == "succeeded" && resultMatches &&
            receipt.CharmStock == target.CharmBefore - charmCost &&
            WalletMatches(target, balances, true))
            return sameQuest && quest.Complete && legendarilyWon
                ? ForgeSettlement.Credited
                : !dayIsCurrent || !legendarilyWon
                    ? ForgeSettlement.Crafted
                    : ForgeSettlement.AwaitingCredit;
        // A failure counts as Rejected only when the charm stock and wallet are untouched and the
        // quest is not already complete.
        if (receipt.State == "failed" &&
            receipt.CharmStock == target.CharmBefore &&
            WalletMatches(target, balances, false) &&
            (!sameQuest || !quest.Complete))
            return ForgeSettlement.Rejected;
        // Any unsettled receipt from a past day expires, and everything else stays Unverified for
        // another try.
        return !dayIsCurrent && receipt.State is "absent" or "failed" or "unknown" or "succeeded"
            ? ForgeSettlement.Expired
            : ForgeSettlement.Unverified;
    }

    public static IEnumerable<int> UncreditedQuestIds(
        ForgeCraftReceipt receipt, IReadOnlyList<ForgeCraftQuest> quests,
        ForgeSettlement settlement)
    {
        // Only settlements in which something was crafted can credit quests.
        if (settlement is not (ForgeSettlement.Credited or ForgeSettlement.Crafted or
            ForgeSettlement.AwaitingCredit))
            return Array.Empty<int>();
        var target = receipt.Target;
        // A single craft may credit the target quest and other incomplete quests with the same
        // deadline, but only ones of a different prototype.
        var matching = quests.Where(row =>
            !row.Complete && row.Deadline.Ticks == target.Deadline &&
            (row.Id == target.QuestId || row.Prototype != target.PrototypeId) &&
            CanCredit(row, receipt))
            .Select(row => row.Id);
        // While awaiting credit, the target quest is always included even if CanCredit rejects it.
        return settlement == ForgeSettlement.AwaitingCredit
            ? matching.Append(target.QuestId).Distinct() : matching;
    }

    /// <summary>
    /// The rules for each prototype mirror the result checks in Compatible and Reconcile, and a
    /// Charm craft also has to match the quest's specific charm when it has one.
    /// </summary>
    private static bool CanCredit(ForgeCraftQuest quest, ForgeCraftReceipt receipt)
        => quest.Prototype switch {
            Resilience => receipt.SetId == 37 && receipt.ArtifactId > 0,
            Perception => receipt.SetId == 38 && receipt.ArtifactId > 0,
            Epic => receipt.ArtifactId > 0 &&
                receipt.RarityId >= 4,
            Charm => receipt.ArtifactId > 0 &&
                receipt.Target.CharmId > 0 &&
                (quest.SpecificCharm is null ||
                 quest.SpecificCharm == receipt.Target.CharmId),
            Relic => receipt.RelicResultId > 0,
            _ => false
        };
}
