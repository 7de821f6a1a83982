/*
 * Immutable records that hold faction wars values read from the game; FactionWarsViews gathers the
 * context names, team stage, finish result, rewards, super raid state and combat state, most of
 * them nullable.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ZentaTia.GameRead;

public sealed record FactionWarsFinish(
    Guid BattleId,
    int StageId,
    int ResultType,
    int SourceId);

public sealed record FactionWarsSuperRaidView(
    int DisplayedMultiplier,
    int SelectedMultiplier,
    int TeamMultiplier,
    bool Active,
    bool Enabled,
    bool Locked,
    bool HasEnoughForTriple,
    bool AutoSelected,
    bool AutoEnabled,
    bool AutoInteractable);

/// <summary>
/// BattleId and Multiplier default to null when a caller leaves them out.
/// </summary>
public sealed record FactionWarsCombatView(
    int StageId,
    int CurrentRound,
    int RoundsCount,
    bool AutoEnabled,
    Guid? BattleId = null,
    int? Multiplier = null);

/// <summary>
/// Parameters after Finish default to null, and the init-only properties below are set through an
/// object initializer, so callers fill only what they read.
/// </summary>
public sealed record FactionWarsViews(
    IReadOnlyList<string> Contexts,
    int? TeamStageId,
    FactionWarsFinish? Finish,
    bool? TeamHasRare = null,
    IReadOnlyList<FactionWarsStagePrice>? RewardResources = null,
    bool? AllChampionsAlive = null)
{
    public FactionWarsSuperRaidView? SuperRaid { get; init; }
    public int? FinishMultiplier { get; init; }
    public FactionWarsCombatView? Combat { get; init; }
}
