/*
 * Immutable snapshot of the deck-setup intro and setup overlays, holding their visibility, counts,
 * closing flags and setup difficulty, plus a text cause field.
 */
using System.Diagnostics.CodeAnalysis;

namespace ZentaTia.GameRead;

public sealed record GrimForestDeckSetupOverlayObservation(
    bool IntroOverlayVisible,
    int IntroOverlayCount,
    bool? IntroOverlayClosing,
    bool SetupOverlayVisible,
    int SetupOverlayCount,
    bool? SetupOverlayClosing,
    int? SetupOverlayDifficultyId,
    string? SetupOverlayDifficultyName,
    bool? SetupOverlayIsReplacement,
    bool? SetupOverlayStateIsReplacement,
    bool? SetupOverlayAnyMonthlyReward,
    string UnreadableCause)
{
    /// <summary>
    /// Presence follows the counts, not the Visible flags, so either count above zero makes this
    /// true.
    /// </summary>
    public bool AnyDeckSetupOverlayPresent => IntroOverlayCount > 0 || SetupOverlayCount > 0;
}
