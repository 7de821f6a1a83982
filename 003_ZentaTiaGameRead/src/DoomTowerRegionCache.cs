/*
 * Keeps a single-slot cache of one region snapshot: TryGet hands it back only when all three key
 * values match, Store replaces it, and Clear empties it.
 */
using System.Collections.Generic;

namespace ZentaTia.GameRead;

internal sealed class DoomTowerRegionCache
{
    internal sealed record StageDescriptor(
        int StageId,
        int Floor,
        bool HasBoss,
        int? BossTypeId,
        bool IsChamber,
        int OpenStageId);

    internal sealed record DifficultyDescriptor(
        int DifficultyId,
        IReadOnlyList<StageDescriptor> Stages);

    internal sealed record RegionSnapshot(
        long StaticStageData,
        int RegionTypeId,
        int? StaticRotationId,
        long RegionPointer,
        HashSet<int> StageIds,
        IReadOnlyList<DifficultyDescriptor> Difficulties);

    /// <summary>
    /// Only one snapshot is held, so storing another discards the previous one whatever its key.
    /// </summary>
    private RegionSnapshot? cached;

    internal bool TryGet(long staticStageData, int regionTypeId, int? staticRotationId, out RegionSnapshot? snapshot)
    {
        // The field is read once so the checks and the returned value refer to the same snapshot.
        RegionSnapshot? current = cached;
        if (current is not null
            && current.StaticStageData == staticStageData
            && current.RegionTypeId == regionTypeId
            && current.StaticRotationId == staticRotationId)
        {
            snapshot = current;
            return true;
        }

        snapshot = null;
        return false;
    }

    internal void Store(RegionSnapshot snapshot)
    {
        cached = snapshot;
    }

    internal void Clear()
    {
        cached = null;
    }
}
