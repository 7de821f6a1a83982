/*
 * Captures one routing-graph read as an immutable record: a validity flag with its cause,
 * dictionary counts, edges, an optional classic-arena path and the active-branch evidence.
 */
namespace ZentaTia.GameRead;

public sealed record RoutingGraphSnapshot(
    bool Valid,
    string Cause,
    string? GameAssemblySha256,
    string DictionaryLayout,
    int EntryCount,
    int FreeEntryCount,
    int DictionaryVersion,
    IReadOnlyList<RoutingEdge> Edges,
    IReadOnlyList<int>? ClassicArenaPath,
    string? ClassicArenaPathCause,
    RoutingBranchEvidence ActiveBranch)
{
    /// <summary>
    /// Builds the invalid result with zero counts, no edges or path, layout "not-read", and branch
    /// evidence that is itself marked unsupported; the digest stays null unless supplied.
    /// </summary>
    public static RoutingGraphSnapshot Unsupported(string cause, string? digest = null) =>
        new(
            false,
            cause,
            digest,
            "not-read",
            0,
            0,
            0,
            Array.Empty<RoutingEdge>(),
            null,
            null,
            RoutingBranchEvidence.Unsupported("ROUTING_BRANCH_NOT_READ: the route-graph leg did not validate."));
}
