namespace ZentaTia.GameRead;

/// <summary>One routing-table row; a null link means the record holds none.</summary>
public sealed record RoutingEdge(int Key, int? ParentKey, int? DefaultChildKey);

/// <summary>One opened node of the active branch, root first.</summary>
public sealed record RoutingBranchNode(int Key, int Token);

/// <summary>
/// The single-active-branch leg. Valid false carries the cause and no nodes.
/// </summary>
public sealed record RoutingBranchEvidence(
    bool Valid,
    string? Cause,
    string BranchLayout,
    int Count,
    int? Capacity,
    int Version,
    IReadOnlyList<RoutingBranchNode> Nodes,
    bool HomeBranchMatched,
    string Limitation)
{
    public static RoutingBranchEvidence Unsupported(string cause) =>
        new(false, cause, "not-read", 0, null, 0, [], false, "No branch was read; nothing is evidenced.");
}
