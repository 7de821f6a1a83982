using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// The trait card state of the level-up surfaces: the difficulty the open overlay belongs to and,
/// per difficulty, the squad level with its owned cards and pending offers. Unavailable carries
/// only its cause.
/// </summary>
internal sealed record GrimForestCardObservation(
    bool Available,
    string? Cause,
    int? OverlayDifficultyId,
    IReadOnlyList<GrimForestCardProgress> Progress);

/// <summary>
/// Reads the trait card leg of a daily observation. Like the other Grim Forest readers it admits
/// only the catalogued build; no trait card layout is catalogued for any build, so every read
/// fails closed with its cause and the trait card action refuses on it.
/// </summary>
internal sealed class GrimForestCardReader
{
    private readonly IReadMemory _mem;
    private readonly IClassLocator _locator;

    public GrimForestCardReader(IReadMemory memory, IClassLocator locator)
    {
        _mem = memory;
        _locator = locator;
    }

    public GrimForestCardObservation Read(long root, string digest)
    {
        if (digest != ResourceCatalog.BuildSha256)
            throw new IOException("GRIM_FOREST_CARDS_BUILD_UNSUPPORTED: trait card layout is not admitted.");
        throw new IOException("GRIM_FOREST_CARDS_LAYOUT_UNKNOWN: no trait card layout is catalogued for this build.");
    }

    public static GrimForestCardObservation LegUnavailable(string cause) =>
        new(false, cause, null, Array.Empty<GrimForestCardProgress>());
}
