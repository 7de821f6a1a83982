/*
 * Immutable draw match answer: availability, cause, rolled counts, bonus presence, match status
 * and limitations.
 */
using System.Diagnostics.CodeAnalysis;

namespace ZentaTia.GameRead;

public sealed record GrimForestDrawMatchObservation(bool Available, string Cause, int? DialogRolledCount, int? DurableRolledCount, bool? DurableBonusPresent, string Match, IReadOnlyList<string> Limitations);
