/*
 * Pairs a capability string with a read-only list of resolution elements.
 */
namespace ZentaTia.Engine;
public sealed record LiveCheckSet(string Capability, IReadOnlyList<ResolutionElement> Elements);
