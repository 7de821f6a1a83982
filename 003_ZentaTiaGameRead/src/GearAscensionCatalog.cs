/*
 * Reads gear ascension settings and per-rank price tables from game memory and marks which prices
 * the current account can afford. Read checks the build digest and the account, walks typed
 * objects from the static data to the settings, checks their bounds, and then fills the price list
 * for artifacts and accessories through the local add helper. All reads go through one
 * SampleGuard, which is verified once after both tables are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZentaTia.GameRead;

public sealed record GearAscensionPrice(bool Accessory, int Rank, int ToLevel, IReadOnlyDictionary<int, int> Price, bool Affordable);

public sealed record GearAscensionCatalog(bool ArtifactsEnabled, bool AccessoriesEnabled, int RequiredAccountLevel,
    int MinimumGearLevel, int MinimumRank, IReadOnlyList<GearAscensionPrice> Prices);

public sealed class GearAscensionReader {
    private IReadMemory memory;

    public GearAscensionReader(IReadMemory memory) {
        this.memory = memory;
    }

    public GearAscensionCatalog Read(long slot, long gameBase, string digest, long accountId) {
        if (digest is not ("cd6076585b86cb64b89bcabc00869e7c5f839e1cb470b5a9e60964cc350fa106" or
            "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db"))
            throw new IOException("Gear ascension requires the admitted build.");
        SampleGuard sample = new(memory);
        AccountState account = new AccountReader(sample).Read(slot, false, digest);
        // Fails if the account read from memory differs from the one the caller expects.
        if (account.AccountId != accountId) throw new IOException("Gear ascension account changed.");
        long data = Walk.Typed(sample, PveStageMemory.StaticData(sample, gameBase, digest) + 0x28L,
            "StaticArtifactData");
        long settings = Walk.Typed(sample, Walk.Typed(sample, data + 0x10L, "ArtifactSettings") + 0x78L,
            "ArtifactAscendSettings");
        bool artifacts = SemanticWalk.Bool(sample, settings + 0x10L);
        bool accessories = SemanticWalk.Bool(sample, settings + 0x11L);
        int requiredLevel = Walk.Int32(sample, settings + 0x14L);
        int minimumLevel = Walk.Int32(sample, settings + 0x18L);
        int minimumRank = Walk.Int32(sample, settings + 0x1cL);
        // A value outside any of these ranges fails the whole read, so no partial catalog is
        // returned.
        if (requiredLevel is < 1 or > 100 || minimumLevel is < 0 or > 16 || minimumRank is < 1 or > 6)
            throw new IOException("Gear ascension settings are outside the supported bounds.");
        // A resource missing from this map yields null in GetValueOrDefault, and null >= amount is
        // false, so that price is not affordable.
        Dictionary<int, long?> balances = account.ResourceBalances.ToDictionary(row => row.ResourceTypeId,
            row => row.Amount);
        List<GearAscensionPrice> prices = [];
        // Artifact prices are added before accessory prices; a disabled kind adds nothing.
        add(artifacts, false, data + 0x50L);
        add(accessories, true, data + 0x58L);
        sample.Verify();
        return new GearAscensionCatalog(artifacts, accessories, requiredLevel, minimumLevel, minimumRank, prices);

        void add(bool enabled, bool accessory, long field) {
            if (!enabled) return;
            Dictionary<int, long> levels = PveStageMemory.ObjectEntries(sample, field, 8);
            // A price must hold at least one id from first to first+2 (7001–7003 or 7011–7013),
            // and no other id except 2.
            int first = accessory ? 7011 : 7001;
            // Every rank from minimumRank up to 6 must be present, or the read fails.
            for (int rank = minimumRank; rank <= 6; rank++) {
                if (!levels.TryGetValue(rank, out long vector))
                    throw new IOException("Gear ascension price rank is missing.");
                long resources = Walk.TypedObject(sample, vector, "Resources[]");
                long stored = Walk.Int64(sample, resources + 0x18L);
                // stored is the element count read from the resources array; each element then
                // sits at an 8-byte stride from +0x20, so level 3 reads resources+0x30.
                if (stored is not (>= 1 and <= 6))
                    throw new IOException("Gear ascension price level count is invalid.");
                for (int level = 1; level <= stored; level++) {
                    // Entries with zero or negative amounts are dropped, and the rest are ordered
                    // by resource id.
                    Dictionary<int, int> price = PveStageMemory.ResourceAmounts(sample,
                        resources + 0x20L + 8L * (level - 1)).Where(row => row.Value > 0).OrderBy(row => row.Key)
                        .ToDictionary(row => row.Key, row => row.Value);
                    if (!price.Keys.Any(id => id >= first && id <= first + 2) ||
                        price.Keys.Any(id => id != 2 && (id < first || id > first + 2)))
                        throw new IOException("Gear ascension price has an unexpected resource.");
                    // The account level must meet the required level and every listed amount must
                    // be covered by the balance.
                    bool affordable = account.Level >= requiredLevel &&
                        price.All(row => balances.GetValueOrDefault(row.Key) >= row.Value);
                    prices.Add(new GearAscensionPrice(accessory, rank, level, price, affordable));
                }
            }
        }
    }
}
