using System.Text.Json.Serialization;

namespace ZentaTia.GameRead;

/// <summary>
/// Read-only grim forest rotation state. <see cref="RotationRevision"/> advances when the
/// live difficulty set or ids change. <see cref="ProgressRevision"/> advances whenever any
/// per-difficulty solar energy total changes (including first attunement to a non-power-up
/// stage and stages that progress without power-up ids). <see cref="ModelSelectedDifficultyId"/>
/// is the model's assembled selection for diagnostics and tie-breaking only; live staleness
/// requires the assembled model to match a fresh <c>GetVendorEntryModel</c> response.
/// IL2CPP getter/method offsets and the captured unlock-level constants in
/// GrimForestModelAssembler are GF1-verified only for a recorded client build; the fingerprint
/// scanner validates the live process against <c>GameRead:
/// GrimForestRotationClientBuildFingerprint</c>. A caller that rebinds against a differing
/// build must supply its own, separately captured fingerprint. If VendorEntryOffers is still empty,
/// the offer collection struct was missing or unreadable and readiness stays false until a
/// later frame surfaces offers.
/// </summary>
public sealed record GrimForestObservation(
    long AccountId,
    long? DistortedEnergy,
    long RotationRevision,
    long? ProgressRevision,
    IReadOnlyList<GrimForestDifficulty> Difficulties)
{
    /// <summary>
    /// Init-only properties still take part in the record's generated equality, so two snapshots
    /// with the same revisions but a different selection, flag or unlock level compare unequal. A
    /// null selection means the model gave none.
    /// </summary>
    public int? ModelSelectedDifficultyId { get; init; }

    /// <summary>
    /// Nullable so an unread flag stays distinct from a disabled feature; treating null as false
    /// would merge the two cases.
    /// </summary>
    public bool? FeatureEnabled { get; init; }

    /// <summary>
    /// Null when the unlock level was not read, not level zero.
    /// </summary>
    public int? FeatureUnlockLevel { get; init; }

    /// <summary>
    /// Optional model-layer vendor offer log. Empty when vendor memory was not read; vendor-only
    /// observations are not counted as readable Grim rotation state. Offers do not expose item ids or
    /// remaining attempts in the prefix type data; <see cref="GrimForestVendorOffer.ItemTypeId"/> is the
    /// stable persisted key for item naming. For natural GF1 Grim Forest legs, prefer
    /// <see cref="DistortedEnergy"/> for difficulty-scoped staleness or re-query after a confirmed
    /// item-8241 start outcome.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<GrimForestVendorOffer> VendorEntryOffers { get; init; }
}
