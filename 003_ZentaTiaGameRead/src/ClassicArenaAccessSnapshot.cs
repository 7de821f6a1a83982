namespace ZentaTia.GameRead;

/// <summary>
/// Read of the Classic Arena level threshold together with the game assembly
/// and static-data hashes it was read under. The legacy threshold comparison
/// (MeetsLevelThreshold) is arithmetic on the static value only and is not
/// game eligibility; the level gate carries that separately.
/// </summary>
public sealed record ClassicArenaAccessSnapshot(
    bool Valid,
    string? Cause,
    string? GameAssemblySha256,
    string? StaticDataHash,
    string? StaticDataHashExpected,
    int? UserLevel,
    int? AreaId,
    int? AreaUserLevelRequired,
    int? ArenaUserLevelRequired,
    bool? MeetsLevelThreshold,
    string? ThresholdPredicate,
    string? ScreenEvidence,
    ClassicArenaLevelGate? LevelGate)
{
    /// <summary>
    /// Stored as ThresholdPredicate. Unsupported sets it too, so the caveat travels with the record
    /// even when it holds no numbers.
    /// </summary>
    public const string PredicateText =
        "userLevel >= Area.Condition.UserLevelRequired: arithmetic on the static threshold only; a missing value (-1) is not zero. This legacy comparison is not the AB-aware level gate and is not game eligibility.";
    public const string ScreenNotRead =
        "NOT_READ: the screen-local 1108 ArenaMap row was not sampled; its absence or lock state is never eligibility.";

    /// <summary>
    /// Every reading is null, so MeetsLevelThreshold is unknown rather than false. The gate code is
    /// the cause text before its first colon, e.g. "LAYOUT_BUILD_UNSUPPORTED: x" gives
    /// "LAYOUT_BUILD_UNSUPPORTED"; a cause with no colon is used whole.
    /// </summary>
    public static ClassicArenaAccessSnapshot Unsupported(
        string cause, string? digest = null, string? staticDataHash = null, string? expectedHash = null) =>
        new(false, cause, digest, staticDataHash, expectedHash, null, null, null, null, null, PredicateText, ScreenNotRead,
            ClassicArenaLevelGate.Unknown(cause.Split(':', 2)[0].Trim(), cause));
}
