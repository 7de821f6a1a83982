/*
 * Holds one Forge commission request and checks it: Valid tests each field, then pairs the parsed
 * stock list with Price entries through Zip. Stocks are therefore read in the order Price
 * enumerates its entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZentaTia.Engine;

public sealed record ForgeCraftRequest(
    string Step, long AccountId, int QuestId, int PrototypeId, long Deadline,
    int RecipeId, int CharmId, int CharmBefore, string Stocks, Guid AttemptId, string RelicSlots = null) {
    /// <summary>
    /// Returns null unless the count matches Price's entry count and every entry is a canonical
    /// non-negative integer within the wire maximum; signs, whitespace and leading zeros such as
    /// "07" all fail.
    /// </summary>
    public long[] ReadStocks() {
        var values = Stocks?.Split(',');
        if (values?.Length != Price().Count) return null;
        var result = new long[values.Length];
        for (var i = 0; i < values.Length; i++) {
            if (!long.TryParse(values[i], NumberStyles.None, CultureInfo.InvariantCulture,
                    out result[i]) || result[i] > FrameJson.MaxWireInteger
                || values[i] != result[i].ToString(CultureInfo.InvariantCulture)) return null;
        }
        return result;
    }

    internal IReadOnlyDictionary<int, int> Price() {
        // The relic commission is priced by its relic loadout.
        if (PrototypeId == 5367006) {
            // Any count other than four, a non-canonical number or an invalid loadout yields an
            // empty price, which Valid then rejects through Count > 0.
            var vector = RelicSlots?.Split(',');
            if (vector?.Length != 4) return new Dictionary<int, int>();
            var relics = new int[vector.Length];
            for (var i = 0; i < vector.Length; i++) {
                if (!int.TryParse(vector[i], NumberStyles.None, CultureInfo.InvariantCulture,
                        out relics[i]) || vector[i] != relics[i].ToString(CultureInfo.InvariantCulture))
                    return new Dictionary<int, int>();
            }
            return ForgeCraft.ValidRelicSlots(relics)
                ? ForgeCraft.RelicPrice(relics) : new Dictionary<int, int>();
        }
        return ForgeCraft.Price(RecipeId);
    }

    /// <summary>
    /// Deadline must be a whole number of days, at least 10 × 864,000,000,000 = 8,640,000,000,000
    /// ticks. With a charm, only a quote may have CharmBefore 0.
    /// </summary>
    internal bool Valid => (Step is "quote" or "submit" or "inspect")
        && AccountId is > 0 and <= FrameJson.MaxWireInteger
        && QuestId > 0
        && Deadline >= 10L * TimeSpan.TicksPerDay
        && Deadline <= DateTime.MaxValue.Ticks
        && Deadline % TimeSpan.TicksPerDay == 0
        && AttemptId != Guid.Empty
        // The relic commission carries no recipe or charm; its price comes from the relic slots.
        && (PrototypeId == 5367006
            ? RecipeId == 0 && CharmId == 0 && Price().Count > 0
            : RelicSlots is null && ForgeCraft.IsRecipe(RecipeId)
            && ForgeCraft.Compatible(PrototypeId, RecipeId, CharmId))
        && CharmBefore >= 0
        && (CharmId == 0 ? CharmBefore == 0 : Step is "quote" || CharmBefore > 0)
        && ReadStocks() is { } amounts
        && amounts.Zip(Price(), (amount, price) => amount >= price.Value).All(value => value);
}
