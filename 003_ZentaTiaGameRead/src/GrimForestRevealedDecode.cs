/*
 * Immutable decoded element type with optional map type, ambush flag and verified flag.
 */
using System.Diagnostics.CodeAnalysis;

namespace ZentaTia.GameRead;

public sealed record GrimForestRevealedDecode(int RawElementTypeId, string ElementTypeName, int? MapElementTypeId, string? MapElementTypeName, bool IsAmbush, bool Verified);
