/*
 * Projects a vendor screen from process memory into one observation. Read checks the build digest,
 * finds which of four view contexts are visible, then reads offers from the dialog and detail
 * records from the chest and curio overlays. Within Read, every memory access goes through one
 * SampleGuard, which is verified only after the observation is assembled. ReadEntryOffers is a
 * separate static path that builds offers without any open view, by joining static shop rows with
 * user stock, curio clears and rotation rewards. Structures that are malformed or ambiguous raise
 * IOException rather than returning partial data.
 */
namespace ZentaTia.GameRead;

/// <summary>
/// Read-only Grim Forest Vendor item, price, and ownership projection.
/// </summary>
public sealed class GrimForestVendorReader
{
    public const string HudClass = "FoggyForestHUDContext";
    public const string VendorClass = "FoggyForestShopDialogContext";
    public const string ChestClass = "FoggyForestShopChestInfoOverlayContext";
    public const string CurioClass = "FoggyForestShopCurioInfoOverlayContext";

    /// <summary>
    /// Kind codes compared against offer kinds; ReadOffers accepts 0 to 2, and 1 has no named
    /// constant here.
    /// </summary>
    private const int Curio = 0, Chest = 2;

    private readonly IReadMemory _mem;
    private readonly IClassLocator _locator;

    public GrimForestVendorReader(IReadMemory memory, IClassLocator locator)
    { _mem = memory; _locator = locator; }

    /// <summary>
    /// Reads the closed vendor layout. HUD presence is reported; dialog, chest, and curio
    /// visibility decide which item/price/detail projections are exposed.
    /// </summary>
    public GrimForestVendorObservation Read(
        string digest, GrimForestOpenViews? openViews = null)
    {
        // The digest must match the one admitted build exactly, and any other value throws before
        // memory is read, because every fixed offset below assumes that layout.
        if (digest != ResourceCatalog.BuildSha256)
            throw new IOException("GRIM_FOREST_VENDOR_BUILD_UNSUPPORTED: Vendor layout is not admitted.");
        var sample = new SampleGuard(_mem);
        // Views supplied by the caller take precedence, and only when none are given are views
        // read through the same sample.
        var views = openViews?.Views ?? ArenaReader.ReadViews(sample, _locator);
        // A view matches when it is visible and has either the class name or the key. Exactly one
        // match carrying both yields the typed context at offset 32. No match yields null, meaning
        // the view is closed. Two matches, or one match with only the name or only the key,
        // throws; for example, a visible view at key 2510 with another class throws.
        long? ContextFor(string name, int key)
        {
            var matches = views.Where(view => view.Visibility == 1
                && (view.ContextClass == name || view.Key == key)).ToArray();
            switch (matches.Length)
            {
                case 0: return null;
                case 1 when matches[0].Key == key && matches[0].ContextClass == name:
                    return Walk.Typed(sample, matches[0].Context + 32, name);
                default: throw new IOException($"GRIM_FOREST_VENDOR_VIEW_INVALID: Expected one {name} at view key {key}.");
            }
        }
        // For the HUD only its presence is reported, and its context is not read any further.
        long? hud = ContextFor(HudClass, 2501);
        long? vendor = ContextFor(VendorClass, 2510);
        long? chestContext = ContextFor(ChestClass, 2514);
        long? curioContext = ContextFor(CurioClass, 2505);
        // Each projection is read only when its view is visible, so a null here means the view was
        // closed, not that a read failed.
        var offers = vendor is { } vendorContext ? ReadOffers(sample, vendorContext) : null;
        var chest = chestContext is { } chestFrame ? ReadDetails(sample, chestFrame, chest: true) : null;
        var curio = curioContext is { } curioFrame ? ReadDetails(sample, curioFrame, chest: false) : null;
        var observation = new GrimForestVendorObservation(hud.HasValue, offers, chest, curio);
        // The observation is built before verification, so if either Verify throws the caller
        // receives nothing.
        sample.Verify();
        openViews?.Verify();
        return observation;
    }

    /// <summary>
    /// Read static shop data joined with user stock, caps, and generated prices.
    /// </summary>
    internal static IReadOnlyList<GrimForestVendorOffer> ReadEntryOffers(
        IReadMemory sample, long staticDataField, long map, long userMap, int difficulty)
    {
        long root = Walk.Int64(sample, staticDataField);
        string staticType = Walk.ClassOf(sample, root);
        // The root must be one of the two accepted static data classes, otherwise every offset
        // after it is meaningless.
        if (staticType is not ("StaticData" or "ClientStaticData"))
            throw new IOException("Grim Forest Vendor static data is unavailable.");
        var stage = Walk.Typed(sample, root + 72, "StaticStageData");
        var forest = Walk.Typed(sample, stage + 96, "StaticFoggyForestData");
        // The difficulty list is read with a cap of 2 and filtered on the int at +16, so exactly
        // one row must carry the requested difficulty.
        var difficulties = ReadList(sample, forest + 16, "StaticFoggyForestDifficultyData", 2)
            .Where(row => Walk.Int32(sample, row + 16) == difficulty).ToArray();
        if (difficulties.Length != 1)
            throw new IOException("Grim Forest Vendor difficulty is ambiguous.");
        var staticShop = Walk.Typed(sample, difficulties[0] + 24, "StaticFoggyForestShopData");
        var user = Walk.Typed(sample, userMap + 48, "UserFoggyForestShopData");
        var progression = Walk.Typed(sample, userMap + 40, "UserFoggyForestProgressionData");
        var staticProgression = Walk.Typed(sample, forest + 32, "StaticFoggyForestProgressionData");
        int curioClearCap = Walk.Int32(sample, staticProgression + 56);
        // The unsigned compare accepts only 1 to 5. For example, 0 wraps to uint.MaxValue and 6
        // gives 5, and both are rejected.
        if ((uint)(curioClearCap - 1) > 4)
            throw new IOException("Grim Forest Vendor Curio rank limit is invalid.");
        // Rewards are keyed by blackMarket id, and duplicates throw so that each static row
        // resolves to exactly one reward.
        var rewards = new Dictionary<int, long>();
        foreach (long row in ReadList(sample, map + 32, "FoggyForestShopDynamicItem"))
        {
            int blackMarket = Walk.Int32(sample, row + 16);
            if (!rewards.TryAdd(blackMarket, Walk.Typed(sample, row + 24, "UserPrize")))
                throw new IOException("Duplicate Grim Forest Vendor rotation reward.");
        }
        // Chest stock allows zero counts (minimum 0), while curio clear counts must be at least 1.
        var chestStock = ReadUserStock(sample, user + 16, "UserFoggyForestShopItem", 0);
        var curioClearsBySelector = ReadUserStock(sample, progression + 40, "UserFoggyForestCurio", 1);
        var offers = new List<GrimForestVendorOffer>();
        foreach (long row in ReadList(sample, staticShop + 16, "FoggyForestStaticShopItem"))
        {
            int blackMarket = Walk.Int32(sample, row + 16);
            if (!rewards.TryGetValue(blackMarket, out long reward))
                throw new IOException("Grim Forest Vendor rotation reward is missing.");
            int caratId = Walk.Int32(sample, row + 32);
            // With no stock entry, owned is 0. The ownership flag passed below is true once owned
            // reaches caratId, for example owned 3 with caratId 3.
            int owned = chestStock.GetValueOrDefault(blackMarket);
            var price = ReadPrice(sample, row + 24);
            // A reward with a non-empty prize list at 0x140 is a Curio, and an empty list falls
            // through to the chest check. The Curio branch needs exactly one prize, at the
            // requested difficulty, holding exactly one curio prize.
            if (Walk.Int64(sample, reward + 0x140) != 0)
            {
                var raw = ReadList(sample, reward + 0x140, "FoggyForestPrize");
                if (raw.Count != 0)
                {
                    if (raw.Count != 1 || Walk.Int32(sample, raw[0] + 16) != difficulty)
                        throw new IOException("Grim Forest Vendor Curio has ambiguous difficulty.");
                    var curioRewards = ReadList(sample, raw[0] + 40, "FoggyForestCurioPrize");
                    if (curioRewards.Count != 1)
                        throw new IOException("Grim Forest Vendor Curio reward is ambiguous.");
                    int curioId = Walk.Int32(sample, curioRewards[0] + 16);
                    // The completion flag is true when this curio's clears reach the cap; for
                    // example, cap 3 with 3 clears gives true.
                    offers.Add(new(blackMarket, 0, difficulty, Curio, false, owned >= caratId,
                        curioClearsBySelector.GetValueOrDefault(curioId) >= curioClearCap, owned, caratId,
                        null, price));
                    continue;
                }
            }
            // For chests, each live dictionary key is an artisanLevel that ChestTier maps to a
            // tier. Keys outside the known ranges are dropped silently, so one static row can
            // yield several chest offers or none.
            if (Walk.Int64(sample, reward + 0xA0) != 0)
            {
                var dictionary = Walk.Typed(sample, reward + 0xA0, "Dictionary`2");
                var (entries, count) = SemanticWalk.DictionaryOf(sample, dictionary, 128);
                for (int i = 0; i < count; i++)
                {
                    // Entries are 16 bytes wide and start after a 32-byte array header. Entries
                    // whose first int is negative are skipped as unused slots.
                    long entry = entries + 32 + i * 16L;
                    if (Walk.Int32(sample, entry) < 0)
                        continue;
                    int artisanLevel = Walk.Int32(sample, entry + 8);
                    int chestTier = ChestTier(difficulty, artisanLevel) ?? -1;
                    if (chestTier >= 0)
                        offers.Add(new(blackMarket, artisanLevel, difficulty, Chest, false, owned >= caratId,
                            false, owned, caratId, chestTier, price));
                }
            }
        }
        return offers;
    }

    /// <summary>
    /// Resolves the List`1 at the field, then type-checks each element reference stored at
    /// items+32+i*8. The cap bounds how many elements are accepted.
    /// </summary>
    internal static List<long> ReadList(IReadMemory sample, long field, string type, int cap = 128)
    {
        long list = Walk.Typed(sample, field, "List`1");
        var (items, count) = Walk.ListOf(sample, list, cap);
        var rows = new List<long>(count);
        for (int i = 0; i < count; i++)
            rows.Add(Walk.Typed(sample, items + 32 + i * 8L, type));
        return rows;
    }

    /// <summary>
    /// Entries are 24 bytes wide. The key at +8 must be positive and equal the item's own id at
    /// +16, the value at +20 must be at least minimum, and a repeated id throws.
    /// </summary>
    private static Dictionary<int, int> ReadUserStock(
        IReadMemory sample, long field, string type, int minimum)
    {
        long dictionary = Walk.Typed(sample, field, "Dictionary`2");
        var (entries, count) = SemanticWalk.DictionaryOf(sample, dictionary, 128);
        var stock = new Dictionary<int, int>();
        for (int i = 0; i < count; i++)
        {
            long entry = entries + 32 + i * 24L;
            if (Walk.Int32(sample, entry) < 0)
                continue;
            int id = Walk.Int32(sample, entry + 8);
            long item = Walk.Typed(sample, entry + 16, type);
            int value = Walk.Int32(sample, item + 20);
            if (id <= 0 || Walk.Int32(sample, item + 16) != id || value < minimum || !stock.TryAdd(id, value))
                throw new IOException("Invalid Grim Forest Vendor " + type + " record.");
        }
        return stock;
    }

    private static IReadOnlyList<GrimForestVendorOffer> ReadOffers(IReadMemory sample, long vendor)
    {
        // Offers come from the dialog's context list. Each kind at 0xC4 must lie in 0 to 2 and
        // agree with the int property at 0x70, otherwise reading throws.
        long contexts = Walk.Typed(sample, vendor + 104, "UserContextList`1");
        long list = Walk.Typed(sample, contexts + 120, "List`1");
        var (items, count) = Walk.ListOf(sample, list, 128);
        var offers = new List<GrimForestVendorOffer>(count);
        for (int i = 0; i < count; i++)
        {
            long offer = Walk.Typed(sample, items + 0x20 + i * 8L, "FoggyForestShopItemContext");
            int kind = Walk.Int32(sample, offer + 0xC4);
            if (kind < 0 || kind > 2 || kind != SemanticWalk.IntProperty(sample, offer + 0x70))
                throw new IOException("GRIM_FOREST_VENDOR_ITEM_TYPE_UNREADABLE: offer type disagrees with its display.");
            int blackMarket = Walk.Int32(sample, offer + 0xC8);
            int cost = Walk.Int32(sample, offer + 0xC0);
            offers.Add(new GrimForestVendorOffer(
                Walk.Int32(sample, offer + 0xBC), cost, blackMarket, kind,
                ReadFlag(sample, offer + 0x58), ReadFlag(sample, offer + 0x60), ReadFlag(sample, offer + 0x68),
                SemanticWalk.IntProperty(sample, offer + 0x80), SemanticWalk.IntProperty(sample, offer + 0x88),
                kind == Chest ? ChestTier(blackMarket, cost) : null,
                ReadPrice(sample, offer + 0xD8)));
        }
        return offers;
    }

    private static bool ReadFlag(IReadMemory sample, long field)
    {
        long property = Walk.Typed(sample, field, "BoolProperty");
        // Only a byte of exactly 0 or 1 is accepted; any other byte throws instead of being
        // coerced to a bool.
        byte flag = sample.Read(property + 0x21, 1)[0];
        return flag switch
        {
            0 => false,
            1 => true,
            _ => throw new IOException("GRIM_FOREST_VENDOR_FLAG_UNREADABLE: Vendor offer flag is invalid."),
        };
    }

    private static GrimForestVendorDetails ReadDetails(
        IReadMemory sample, long overlay, bool chest)
    {
        // Chest overlays read the tier from +0x20 and the price from +0x18. Curio overlays have no
        // tier and take the price from +0x20.
        long info = Walk.Typed(sample, overlay + 0x68, "State");
        int tierValue = chest ? Walk.Int32(sample, info + 0x20) : -1;
        int owned = Walk.Int32(sample, info + 0x10);
        int cost = Walk.Int32(sample, info + 0x14);
        // A tier outside 0 to 2, including the curio's -1, becomes null.
        int? tier = tierValue is >= 0 and <= 2 ? tierValue : null;
        return new(owned, cost, tier, ReadPrice(sample, info + (chest ? 0x18 : 0x20)));
    }

    /// <summary>Read the single generated cost, or null when it is absent or malformed.</summary>
    private static GrimForestVendorPrice? ReadPrice(IReadMemory sample, long field)
    {
        // A null pointer means there is no price, which is distinct from the malformed case below.
        if (Walk.Int64(sample, field) == 0)
            return null;
        var resources = Walk.Typed(sample, field, "Resources");
        var dictionary = Walk.Typed(sample, resources + 0x10, "Dictionary`2");
        var (entries, count) = SemanticWalk.DictionaryOf(sample, dictionary, 64);
        GrimForestVendorPrice? price = null;
        for (int i = 0; i < count; i++)
        {
            // Each entry is 24 bytes: a slot marker int at 0, the reference type at 8 and a double
            // amount at 16.
            byte[] entry = sample.Read(entries + 32 + i * 24L, 24);
            if (BitConverter.ToInt32(entry) < 0)
                continue;
            int referenceType = BitConverter.ToInt32(entry, 8);
            double amount = BitConverter.ToDouble(entry, 16);
            // A price needs exactly one valid entry. A second entry, a non-positive type, or an
            // amount that is not a positive whole number up to int.MaxValue makes the whole price
            // null; for example, 150.0 is accepted and 150.5 is rejected.
            if (price is not null || referenceType <= 0 || !double.IsFinite(amount) || amount <= 0
                || amount > int.MaxValue || amount != Math.Truncate(amount))
            {
                return null;
            }
            price = new(referenceType, (long)amount);
        }
        return price;
    }

    /// <summary>
    /// Each difficulty has a range of three ids, and an id maps to its offset in that range; for
    /// example, difficulty 2 with id 23432 gives tier 1. Any other difficulty or id gives null.
    /// </summary>
    private static int? ChestTier(int difficulty, int blackMarketId) => difficulty switch
    {
        1 when blackMarketId is >= 23331 and <= 23333 => blackMarketId - 23331,
        2 when blackMarketId is >= 23431 and <= 23433 => blackMarketId - 23431,
        _ => null,
    };
}
