namespace ZentaTia.Engine;

/// <summary>
/// Answer to an observed potion mix step.
/// </summary>
/// <param name="Target">The step the answer belongs to.</param>
/// <param name="State">The game's answer for that step.</param>
public sealed record PotionMixReceipt(PotionMixStep Target, string State);
