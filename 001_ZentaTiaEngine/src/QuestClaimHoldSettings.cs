namespace ZentaTia.Engine;

// The operator's declared reward-claim hold posture for this instance: whether
// the bot is holding reward-eligible claims, with an optional reason.
public sealed record QuestClaimHoldSettings(bool RewardClaimsHeld, string? Reason);
