/*
 * Builds an equipment snapshot from a running client's memory by following pointers from the app
 * object through the user wrapper to a data object. It then decodes the artifact list, two
 * dictionaries and each hero's kind-to-artifact map. Every read up to the snapshot goes through
 * one SampleGuard, and the code also checks cross-cache rules (updated ids,
 * equipped-but-inactive). Before returning, Guard re-reads key fields straight from memory and the
 * guard is verified, so a sample that moved during the read throws instead of being returned.
 */
namespace ZentaTia.GameRead;

/// <summary>Reads the equipment inventory (UserData.artifacts), its cache
/// dictionaries, and each roster entry's equipped artifacts.</summary>
public sealed class EquipmentReader
{
    /// <summary>
    /// Unwrapped memory source; Read wraps it in a SampleGuard, while Guard reads from it directly
    /// to compare against the sampled values.
    /// </summary>
    private readonly IReadMemory _memory;

    /// <summary>
    /// Most list elements decoded per read; a longer list still reports its full size in the
    /// snapshot, but elements past this index are skipped.
    /// </summary>
    public const int ArtifactsCap = 4096;
    /// <summary>
    /// Cap passed to DictionaryOf for the updated-artifacts dictionary.
    /// </summary>
    public const int UpdatedArtifactsCap = 512;
    /// <summary>
    /// Cap passed to DictionaryOf for the per-hero artifact data dictionary.
    /// </summary>
    public const int HeroArtifactDataCap = 2048;
    /// <summary>
    /// Cap passed to DictionaryOf for each hero's kind-to-artifact dictionary.
    /// </summary>
    public const int ArtifactIdByKindCap = 17;
    /// <summary>
    /// Cap passed to ListOf for one artifact's secondary bonus array.
    /// </summary>
    public const int SecondaryBonusCap = 6;

    public EquipmentReader(IReadMemory memory) => _memory = memory;

    /// <summary>Reads all cohorts plus the caches from one quiescent sample.
    /// <paramref name="gameAssemblyDigest"/> (the running client's
    /// GameAssemblyIdentity) is verified against the layout before any read;
    /// null skips the check.</summary>
    public EquipmentSnapshot Read(long slot, LayoutManifest layout, string? gameAssemblyDigest = null)
    {
        if (gameAssemblyDigest is not null) { layout.ValidateGameAssembly(gameAssemblyDigest); }
        // All reads until Guard go through this wrapper, which is verified last.
        var guarded = new SampleGuard(_memory);
        var (_, app) = Walk.ResolveApp(guarded, slot);
        var wrapper = Walk.UserWrapper(guarded, app);
        var userData = Walk.Typed(guarded, wrapper + layout.O("equipment.user.wrapper"), layout.C("equipment.wrapper.class"));
        var data = Walk.Typed(guarded, userData + layout.O("equipment.wrapper.data"), layout.C("equipment.data.class"));
        // Captured so Guard can detect a revision change made while the sample was taken.
        var revision = Walk.Int32(guarded, data + layout.O("equipment.data.lastArtifactRevisionId"));

        var listField = data + layout.O("equipment.data.artifacts");
        var list = Walk.Int64(guarded, listField);
        // A null list throws rather than yielding an empty inventory.
        if (list is 0) { throw new System.IO.IOException("Artifacts list is null; the equipment inventory cannot be read."); }
        Walk.Validate(list);
        // size is the list's reported count, bounded by 65536 inside ListOf, and may exceed
        // ArtifactsCap.
        var (items, size) = Walk.ListOf(guarded, list, 65536);

        var artifactData = Walk.Typed(guarded, data + layout.O("equipment.data.artifactDataByHeroId"), "Dictionary`2");
        var (heroEntries, heroCount) = SemanticWalk.DictionaryOf(guarded, artifactData, HeroArtifactDataCap);
        // Each 24-byte entry holds a 32-bit hash at 0, the hero id at 8 and a value pointer at 16,
        // as the loop below reads them.
        var heroBytes = SemanticWalk.EntryBytes(guarded, heroEntries, heroCount, 24);

        var updated = Walk.Typed(guarded, data + layout.O("equipment.data.updatedArtifacts"), "Dictionary`2");
        var (updatedEntries, updatedCount) = SemanticWalk.DictionaryOf(guarded, updated, UpdatedArtifactsCap);
        var updatedBytes = SemanticWalk.EntryBytes(guarded, updatedEntries, updatedCount, 24);

        // For example, size 5000 gives cached 4096, and the snapshot still carries 5000 as its
        // size.
        var cached = System.Math.Min(size, ArtifactsCap);
        var artifacts = new List<ArtifactObservation>(cached);
        var byId = new Dictionary<int, ArtifactObservation>(cached);
        for (var index = 0; index < cached; index++)
        {
            // Element pointers start 32 bytes into the items block and are 8 bytes apart, so index
            // 3 reads items + 56.
            var element = Walk.TypedObject(guarded, Walk.Pointer(guarded, items + 32 + index * 8), layout.C("equipment.artifact.class"));
            var artifactId = Walk.Int32(guarded, element + layout.O("equipment.artifact.id"));
            // Ids of zero or below throw instead of being skipped.
            if (artifactId <= 0) { throw new System.IO.IOException($"Artifact id {artifactId} is not a valid identity."); }
            var artifact = new ArtifactObservation(
                artifactId,
                Walk.Int32(guarded, element + layout.O("equipment.artifact.level")),
                SemanticWalk.NullableInt32(guarded, element + layout.O("equipment.artifact.ascendLevel")),
                SemanticWalk.Bool(guarded, element + layout.O("equipment.artifact.isActivated")),
                CheckedKind(Walk.Int32(guarded, element + layout.O("equipment.artifact.kindId"))),
                Walk.Int32(guarded, element + layout.O("equipment.artifact.rankId")),
                Walk.Int32(guarded, element + layout.O("equipment.artifact.rarityId")),
                CheckedSetKind(Walk.Int32(guarded, element + layout.O("equipment.artifact.setKindId"))),
                Walk.Int32(guarded, element + layout.O("equipment.artifact.requiredFraction")),
                ReadBonus(guarded, layout, element + layout.O("equipment.artifact.primaryBonus")),
                ReadSecondary(guarded, layout, element + layout.O("equipment.artifact.secondaryBonuses")));
            // TryAdd fails on a repeated id, so a duplicate aborts the whole read.
            if (!byId.TryAdd(artifactId, artifact)) { throw new System.IO.IOException($"Duplicate artifact id {artifactId} in the inventory list."); }
            artifacts.Add(artifact);
        }

        // UpdatedArtifacts ⊆ Artifacts by artifact id.
        for (var position = 0; position < updatedBytes.Length; position += 24)
        {
            // Entries whose hash is negative are skipped and not treated as live.
            if (System.BitConverter.ToInt32(updatedBytes, position) < 0) { continue; }
            var artifactId = System.BitConverter.ToInt32(updatedBytes, position + 8);
            // The subset rule only holds when the whole list was decoded: with size 5000 and
            // cached 4096, a missing id may sit past the cap, so no error is raised.
            if (!byId.ContainsKey(artifactId) && size <= cached)
            {
                throw new System.IO.IOException($"ARTIFACT_CACHE_INCONSISTENT: UpdatedArtifacts id {artifactId} is not in the Artifacts list.");
            }
        }

        var equipment = new List<RosterEquipment>(heroCount);
        for (var position = 0; position < heroBytes.Length; position += 24)
        {
            var hash = System.BitConverter.ToInt32(heroBytes, position);
            if (hash < 0) { continue; }
            var heroId = System.BitConverter.ToInt32(heroBytes, position + 8);
            // Value pointer at offset 16, validated and then type-checked against the layout's
            // hero data class.
            var heroDataClass = System.BitConverter.ToInt64(heroBytes, position + 16);
            Walk.Validate(heroDataClass);
            var nested = Walk.TypedObject(guarded, heroDataClass, layout.C("equipment.heroData.class"));
            var byKind = Walk.Typed(guarded, nested + layout.O("equipment.heroData.artifactIdByKind"), "Dictionary`2");
            var (kindEntries, kindCount) = SemanticWalk.DictionaryOf(guarded, byKind, ArtifactIdByKindCap);
            // Kind-map entries are 16 bytes: hash at 0, kind id at 8, artifact id at 12.
            var kindBytes = SemanticWalk.EntryBytes(guarded, kindEntries, kindCount, 16);
            var slots = new List<(int kindId, int artifactId)>(kindCount);
            for (var kindPosition = 0; kindPosition < kindBytes.Length; kindPosition += 16)
            {
                if (System.BitConverter.ToInt32(kindBytes, kindPosition) < 0) { continue; }
                slots.Add((
                    System.BitConverter.ToInt32(kindBytes, kindPosition + 8),
                    System.BitConverter.ToInt32(kindBytes, kindPosition + 12)));
            }

            equipment.Add(new RosterEquipment(heroId, slots));
        }

        // Equipped artifacts must be activated.
        foreach (var hero in equipment)
        {
            foreach (var (_, artifactId) in hero.Equipped)
            {
                // Only ids found in byId are checked, so an equipped id beyond ArtifactsCap or
                // absent from the list passes.
                if (byId.TryGetValue(artifactId, out var artifact) && !artifact.IsActivated)
                {
                    throw new System.IO.IOException($"ARTIFACT_EQUIP_CONFLICT: artifact {artifactId} is equipped on hero {hero.HeroId} but is not activated.");
                }
            }
        }

        // Built before the checks, but returned only if both Guard and Verify pass.
        var snapshot = new EquipmentSnapshot(size, artifacts, equipment);
        // Compares the sampled wrapper, list pointer, list size, revision and hero count with
        // fresh reads.
        Guard(slot, layout, wrapper, data, list, size, artifactData, heroCount, revision);
        guarded.Verify();
        return snapshot;
    }

    /// <summary>An absent bonus reads as null. The raw value is a 2^32-scaled
    /// fixed-point number; a non-finite or negative magnitude throws.</summary>
    private BonusObservation? ReadBonus(IReadMemory sample, LayoutManifest layout, long bonusField)
    {
        // A zero pointer means no bonus, and null is returned before any validation.
        var bonus = Walk.Int64(sample, bonusField);
        if (bonus is 0) { return null; }
        Walk.Validate(bonus);
        var instance = Walk.TypedObject(sample, bonus, layout.C("equipment.bonus.class"));
        var value = Walk.TypedObject(sample, Walk.Pointer(sample, instance + layout.O("equipment.bonus.value")), layout.C("equipment.bonusValue.class"));
        var raw = Walk.Int64(sample, value + layout.O("equipment.bonusValue.value"));
        // For example, raw 21474836480 decodes to 5.0 and raw 2147483648 to 0.5; a negative raw
        // gives a negative magnitude and throws.
        var magnitude = raw / 4294967296.0; // 2^32
        if (!double.IsFinite(magnitude) || magnitude < 0) { throw new System.IO.IOException($"ARTIFACT_BONUS_INVALID: bonus raw {raw} decodes to {magnitude}; bonuses are non-negative on this client."); }
        return new BonusObservation(
            Walk.Int32(sample, instance + layout.O("equipment.bonus.kindId")),
            SemanticWalk.Bool(sample, value + layout.O("equipment.bonusValue.isAbsolute")),
            magnitude,
            Walk.Int32(sample, instance + layout.O("equipment.bonus.level")));
    }

    /// <summary>
    /// Reads an artifact's secondary bonus array; a null array pointer returns null, and a zero
    /// element pointer leaves a null entry at that index.
    /// </summary>
    private IReadOnlyList<BonusObservation>? ReadSecondary(IReadMemory sample, LayoutManifest layout, long field)
    {
        var array = Walk.Int64(sample, field);
        if (array is 0) { return null; }
        Walk.Validate(array);
        var (items, length) = Walk.ListOf(sample, array, SecondaryBonusCap);
        var bonuses = new BonusObservation?[length];
        for (var index = 0; index < length; index++)
        {
            // Elements use the same 32-byte start and 8-byte stride as the artifact list.
            bonuses[index] = ReadBonus(sample, layout, items + 32 + index * 8);
        }

        return bonuses!;
    }

    /// <returns>The checked kindId: 1..9 are artifact kinds, 10 is the
    /// accessory placeholder.</returns>
    private static int CheckedKind(int kindId) =>
        kindId is >= 1 and <= 10
            ? kindId
            : throw new System.IO.IOException($"ARTIFACT_KIND_INVALID: {kindId} is not a real artifact kind (1..9 artifacts, 10 accessory placeholder).");

    /// <summary>
    /// Accepts 0..66 and 1000..1004: 66 and 1002 pass, while 67 or 999 throw.
    /// </summary>
    private static int CheckedSetKind(int setKindId) =>
        setKindId is (>= 0 and <= 66) or (>= 1000 and <= 1004)
            ? setKindId
            : throw new System.IO.IOException($"ARTIFACT_SET_KIND_INVALID: {setKindId} is outside ArtifactSetKindId 0..66 ∪ 1000..1004.");

    /// <summary>
    /// Re-resolves the chain from the raw memory, not the sample, and throws if any of five sampled
    /// values changed; the list count is read at list + 24 and the hero dictionary count at
    /// heroDict + 32.
    /// </summary>
    private void Guard(long slot, LayoutManifest layout, long wrapper, long data, long list, int size,
        long heroDict, int heroCount, int revision)
    {
        // Starts again from the slot so that a replaced app or wrapper is detected as a wrapper
        // mismatch.
        var (_, app) = Walk.ResolveApp(_memory, slot);
        if (Walk.UserWrapper(_memory, app) != wrapper
            || Walk.Int64(_memory, data + layout.O("equipment.data.artifacts")) != list
            || Walk.Int32(_memory, list + 24) != size
            || Walk.Int32(_memory, data + layout.O("equipment.data.lastArtifactRevisionId")) != revision
            || Walk.Int32(_memory, heroDict + 32) != heroCount)
        {
            throw new System.IO.IOException("ARTIFACTS_CHANGED_DURING_READ: artifacts changed during the sample; discarded. Take a fresh sample.");
        }
    }
}
 
/// <summary>One global-event instance.</summary>
public sealed record GlobalEventObservation(int Id, int GboId, int Revision, bool IsFull);
 
/// <summary>One sector grid entry of a global event map.</summary>
public sealed record EventSectorObservation(int SectorId, int State, int Rarity, bool IsFinal, bool IsConnected);
 
/// <summary>Solo events summary; both leaderboard positions may be absent.</summary>
public sealed record SoloEventsSummary(int? CooperationLeaderboardPosition, int? CooperationBracketLeaderboardPosition, long CooperationGlobalPoints);
 
/// <summary>Server events summary counts.</summary>
public sealed record ServerEventsSummary(int ProgressiveBoostChanceCount, int OpenedShardsCount);
