/*
 * Immutable HUD snapshot holding an Available flag with Cause, optional view, deck and reward
 * fields, and a nested difficulty dropdown observation.
 */
using System.Diagnostics.CodeAnalysis;

namespace ZentaTia.GameRead;

public sealed record GrimForestHudObservation(
    bool Available,
    string Cause,
    int? ViewKey,
    int? ViewState,
    bool? DeckSetUpped,
    bool? HasQuestReward,
    long? PolicyRevision,
    GrimForestDifficultyDropdownObservation DifficultyDropdown);
