/*
 * Weekly clan boss rule and approval records, valid only for preset ids 1 to 15 and a difficulty
 * accepted for the boss kind.
 */
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

public sealed record WeeklyClanBossRule(bool Enabled, int Difficulty, int PresetId)
{
    public bool Valid(WeeklyClanBossKind kind) =>
        PresetId is >= 1 and <= 15 && WeeklyClanBoss.ValidDifficulty(kind, Difficulty);
}

public sealed record WeeklyClanBossApproval(
    WeeklyClanBossKind Kind,
    int Difficulty,
    int PresetId,
    bool Recover = false)
{
    public bool Valid => PresetId is >= 1 and <= 15 && WeeklyClanBoss.ValidDifficulty(Kind, Difficulty);
    /// <summary>
    /// Always enabled; Recover is not carried over.
    /// </summary>
    public WeeklyClanBossRule Rule() => new(true, Difficulty, PresetId);
}
