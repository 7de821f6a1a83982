namespace ZentaTia.GameRead;

/// <summary>
/// Stage-selection setup readiness derived from direct stage-specific deck evidence.
/// <paramref name="CanProceed"/> is true only when present evidence proves existing setup;
/// missing or unproven evidence is represented by null values and <see cref="Cause"/>.
/// </summary>
public sealed record GrimForestDeckReadiness(
    int DifficultyId,
    string DifficultyName,
    string Status,
    bool CanProceed,
    bool? ModelDeckSetUp,
    int? ModelDeckCount,
    bool? HudDeckSetUpped,
    bool DeckSetupOverlayPresent,
    string Cause);
