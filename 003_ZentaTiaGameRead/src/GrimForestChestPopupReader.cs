/*
 * Turns the game's visible reward overlays into one observation, using memory reads only. Each
 * Read first checks the build digest. It then reads the open views, either fresh from its own
 * sample or taken from a supplied GrimForestOpenViews. ReadFromViews keeps the visible views,
 * counts map contexts, and reads an overlay only when exactly one mapped overlay class is visible.
 * The overlay's class chooses ReadChest, ReadAltar or ReadNoPrizeOverlay; each one resolves the
 * typed overlay object and its closing byte. An IOException from that read becomes the
 * observation's problem text. The sample, and the shared views when given, are still verified
 * before the result is built.
 */
using System.Linq;
namespace ZentaTia.GameRead;

/// <summary>
/// Grim Forest reward/completion overlays. No method invocation: read one
/// sample, classify the visible contexts, map the supported overlays, and
/// verify the sample before returning the observation.
/// </summary>
public sealed class GrimForestChestPopupReader
{
    /// <summary>
    /// Each Read builds a new SampleGuard over Memory; Locator is used only by the single-argument
    /// Read to list open views.
    /// </summary>
    readonly IReadMemory Memory;
    readonly IClassLocator Locator;
    /// <summary>
    /// Compared exactly against each view's ContextClass; these five overlay names are the only
    /// ones ReadOverlay maps.
    /// </summary>
    public const string OverlayClass = "GachaChestOverlayContext";
    public const string AltarOverlayClass = "FoggyForestAltarRewardOverlayContext";
    public const string BossKeysOverlayClass = "FoggyForestMainBossKeysAcquiredOverlayContext";
    public const string BossUnlockedOverlayClass = "FoggyForestMainBossUnlockedOverlayContext";
    public const string CuriosCongratulationsOverlayClass = "CuriosCongratulationsOverlayContext";
    public const string MapClass = "FoggyForestMapContext";
    public const string StateClass = "State";
    /// <summary>
    /// Cap passed to Walk.ListOf when counting chest prizes.
    /// </summary>
    public const int MaxPrizes = 256;
    /// <summary>
    /// Codes 61 to 63 come raw from a chest's State, 65 to 67 from the altar mapping, and 68 to 70
    /// are fixed per overlay class.
    /// </summary>
    public const int GoldChest = 61;
    public const int SilverChest = 62;
    public const int BronzeChest = 63;
    public const int AltarCurio = 65;
    public const int AltarHero = 66;
    public const int AltarRefresh = 67;
    public const int MainBossKeysAcquired = 68;
    public const int MainBossUnlocked = 69;
    public const int CuriosCongratulations = 70;
    /// <summary>
    /// Byte offsets into game objects; RewardTypeOffset is used both for the wrapper-to-overlay
    /// pointer and for the int inside State.
    /// </summary>
    const int ClosingOffset = 100;
    const int StateOffset = 104;
    const int PrizesOffset = 24;
    const int RewardTypeOffset = 32;
    const int AltarRewardTypeOffset = 112;

    public GrimForestChestPopupReader(IReadMemory memory, IClassLocator locator)
    {
        Memory = memory;
        Locator = locator;
    }

    public static bool IsSupportedChest(int value) =>
        value is GoldChest or SilverChest or BronzeChest;

    /// <summary>
    /// The &amp;&amp; range binds tighter than ||, so 62 and 68 are true while 60 and 64 are false.
    /// </summary>
    public static bool IsDismissableOverlay(int value) =>
        IsSupportedChest(value) || value >= AltarCurio && value <= CuriosCongratulations;

    public static bool IsMappedOverlayClass(string name) =>
        name is OverlayClass or AltarOverlayClass or BossKeysOverlayClass or BossUnlockedOverlayClass or CuriosCongratulationsOverlayClass;

    /// <summary>
    /// True only with exactly one VillageContext and one VillageHUDContext and with no map or
    /// forest HUD context; for example, two VillageContext entries give false.
    /// </summary>
    public static bool IsBastionRewardBase(IReadOnlyList<string> contexts) =>
        contexts.Count(context => context == "VillageContext") == 1 &&
        contexts.Count(context => context == "VillageHUDContext") == 1 &&
        !contexts.Contains(MapClass) &&
        !contexts.Contains("FoggyForestHUDContext");

    /// <summary>Maps the altar overlay's raw RewardType (0..2) to its reward code.</summary>
    public static int? AltarRewardType(int value) => value switch
    {
        0 => AltarCurio,
        1 => AltarHero,
        2 => AltarRefresh,
        _ => null
    };

    /// <summary>
    /// 60 has a name but is neither a supported chest nor dismissable; any unlisted code, including
    /// a raw chest value outside 61 to 63, maps to "Unsupported".
    /// </summary>
    public static string RewardTypeName(int value) => value switch
    {
        GoldChest => "FoggyForestGold",
        SilverChest => "FoggyForestSilver",
        BronzeChest => "FoggyForestBronze",
        AltarCurio => "AltarCurio",
        AltarHero => "AltarHero",
        AltarRefresh => "AltarRefresh",
        MainBossKeysAcquired => "MainBossKeysAcquired",
        MainBossUnlocked => "MainBossUnlocked",
        CuriosCongratulations => "CuriosCongratulations",
        60 => "FoggyForest",
        _ => "Unsupported"
    };

    public GrimForestChestPopupObservation Read(string digest)
    {
        // A digest mismatch throws before any memory is read.
        if (digest != ResourceCatalog.BuildSha256)
        {
            throw new System.IO.IOException("GRIM_FOREST_CHEST_BUILD_UNSUPPORTED: the chest overlay layout is not admitted for this build.");
        }
        // One SampleGuard covers both the view listing and the overlay reads, so a single Verify
        // checks them together.
        var sample = new SampleGuard(Memory);
        var views = ArenaReader.ReadViews(sample, Locator);
        // There are no shared views here, because the views came from this reader's own sample.
        return ReadFromViews(sample, views, sharedViews: null);
    }

    /// <summary>
    /// Reads one chest sample against an already-confirmed open-context set.
    /// <paramref name="openViews"/> supplies the context list; the overlay's
    /// own closing flag and State still come from this reader's sample.
    /// </summary>
    public GrimForestChestPopupObservation Read(string digest, GrimForestOpenViews openViews)
    {
        ArgumentNullException.ThrowIfNull(openViews);
        if (digest != ResourceCatalog.BuildSha256)
        {
            throw new System.IO.IOException("GRIM_FOREST_CHEST_BUILD_UNSUPPORTED: the chest overlay layout is not admitted for this build.");
        }
        // Views come from openViews but overlay fields come from a fresh SampleGuard, so
        // ReadFromViews verifies both.
        return ReadFromViews(new SampleGuard(Memory), openViews.Views, openViews);
    }

    static GrimForestChestPopupObservation ReadFromViews(
        SampleGuard sample, IReadOnlyList<ArenaReader.OpenView> views, GrimForestOpenViews? sharedViews)
    {
        // Only views with Visibility exactly 1 feed the contexts, the map count and the overlay
        // choice.
        var visible = views.Where(view => view.Visibility == 1).ToArray();
        var contexts = visible.Select(view => view.ContextClass).ToArray();
        var mapCount = visible.Count(view => view.ContextClass == MapClass);
        var dismissable = visible.Where(view => IsMappedOverlayClass(view.ContextClass)).ToArray();
        int? rewardType = null;
        int? rewards = null;
        bool? closing = null;
        string? problem = null;

        // With zero or several mapped overlays, the reward, rewards, closing and problem fields
        // stay null; the caller sees the count instead.
        if (dismissable.Length == 1)
        {
            try
            {
                var (value, prizeCount, isClosing) = ReadOverlay(sample, dismissable[0]);
                rewardType = value;
                rewards = prizeCount;
                closing = isClosing;
            }
            catch (System.IO.IOException failure)
            {
                // Only IOException is turned into problem text; other exception types propagate
                // and skip the verify calls.
                problem = failure.Message;
            }
        }

        // Runs after the overlay read whether or not that read failed.
        sample.Verify();
        sharedViews?.Verify();
        return new GrimForestChestPopupObservation(
            mapCount,
            dismissable.Length,
            contexts,
            rewardType,
            rewardType is { } type ? RewardTypeName(type) : null,
            rewards,
            closing,
            problem);
    }

    /// <summary>
    /// The default arm cannot be reached from ReadFromViews, because dismissable views already
    /// passed IsMappedOverlayClass with the same five names.
    /// </summary>
    static (int RewardType, int? Rewards, bool Closing) ReadOverlay(SampleGuard read, ArenaReader.OpenView view)
    {
        return view.ContextClass switch
        {
            OverlayClass => ReadChest(read, view.Context),
            AltarOverlayClass => ReadAltar(read, view.Context),
            BossKeysOverlayClass => ReadNoPrizeOverlay(read, view.Context, BossKeysOverlayClass, MainBossKeysAcquired),
            BossUnlockedOverlayClass => ReadNoPrizeOverlay(read, view.Context, BossUnlockedOverlayClass, MainBossUnlocked),
            CuriosCongratulationsOverlayClass => ReadNoPrizeOverlay(read, view.Context, CuriosCongratulationsOverlayClass, CuriosCongratulations),
            _ => throw new System.IO.IOException(
                $"GRIM_FOREST_CHEST_OVERLAY_UNMAPPED: {view.ContextClass} is not a mapped forest reward overlay.")
        };
    }

    static (int RewardType, int? Rewards, bool Closing) ReadChest(SampleGuard read, long wrapper)
    {
        // The wrapper context holds the overlay pointer at +32, which is resolved with the
        // expected class name.
        var overlay = Walk.Typed(read, wrapper + RewardTypeOffset, OverlayClass);
        var closing = ReadClosing(read, overlay);
        var state = Walk.Typed(read, overlay + StateOffset, StateClass);
        // The raw value is returned without checking it against IsSupportedChest.
        var rewardType = Walk.Int32(read, state + RewardTypeOffset);
        var prizes = Walk.Typed(read, state + PrizesOffset, "List`1");
        // Only the element count is kept; the items pointer is discarded.
        var (_, count) = Walk.ListOf(read, prizes, MaxPrizes);
        return (rewardType, count, closing);
    }

    /// <summary>
    /// The altar reward overlay: RewardType(int) is read at 0x70 and mapped
    /// through <see cref="AltarRewardType"/>; values outside 0..2 are rejected.
    /// </summary>
    static (int RewardType, int? Rewards, bool Closing) ReadAltar(SampleGuard read, long wrapper)
    {
        var overlay = Walk.Typed(read, wrapper + RewardTypeOffset, AltarOverlayClass);
        var closing = ReadClosing(read, overlay);
        var raw = SemanticWalk.IntProperty(read, overlay + AltarRewardTypeOffset);
        // For example, raw 1 maps to AltarHero (66), and raw 3 throws, which ReadFromViews records
        // as the problem.
        var mapped = AltarRewardType(raw) ?? throw new System.IO.IOException(
            $"GRIM_FOREST_CHEST_REWARD_UNSUPPORTED: altar RewardType {raw} is outside {{0..2}}.");
        // Altar overlays have no prize list, so Rewards is null.
        return (mapped, null, closing);
    }

    static (int RewardType, int? Rewards, bool Closing) ReadNoPrizeOverlay(
        SampleGuard read, long wrapper, string overlayClass, int rewardType)
    {
        // The reward code is fixed by the overlay class; only the pointer and the closing flag are
        // read.
        var overlay = Walk.Typed(read, wrapper + RewardTypeOffset, overlayClass);
        return (rewardType, null, ReadClosing(read, overlay));
    }

    static bool ReadClosing(SampleGuard read, long overlay)
    {
        // One byte is read: 0 means not closing, 1 means closing, and any other value, such as 2,
        // throws.
        var raw = read.Read(overlay + ClosingOffset, 1)[0];
        if (raw > 1)
        {
            throw new System.IO.IOException(
                $"GRIM_FOREST_CHEST_CLOSING_UNREADABLE: _closing is {raw}, not 0 or 1.");
        }
        return raw == 1;
    }
}
