/*
 * Immutable record pairing a craft request with its resulting state and identifiers.
 */
namespace ZentaTia.Engine;

/// <summary>
/// Callers that omit RelicResultId get zero.
/// </summary>
public sealed record ForgeCraftReceipt(
    ForgeCraftRequest Target,
    string State,
    int CharmStock,
    int ArtifactId,
    int SetId,
    int RarityId,
    int Rank,
    bool Inbox,
    int RelicResultId = 0);
