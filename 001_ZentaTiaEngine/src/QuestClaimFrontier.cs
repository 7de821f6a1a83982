namespace ZentaTia.Engine;

using ZentaTia.GameRead;

/// <summary>
/// Injectable seams for the on-demand read-back claim wire.
/// </summary>
public sealed record QuestClaimSeams(
	Func<ClientObservation> FreshRead,
	Func<DateTime> Clock,
	Func<QuestClaimHoldDecision>? HoldPolicy = null,
	Func<ActionGateStatus>? GateSample = null,
	Func<QuestClaimEntry, int, QuestClaimDispatchReceipt>? Dispatch = null,
	Action? ReadBackDelay = null);

/// <summary>What the production dispatch adapter actually sent.</summary>
public sealed record QuestClaimDispatchReceipt(
	string Capability,
	string Namespc,
	string Class,
	string Method,
	int QuestId);
