/*
 * Records carrying battle context names, an optional team stage id and an optional finish result.
 */
using System;
using System.Collections.Generic;

namespace ZentaTia.GameRead;

public sealed record DungeonBattleFinish(Guid BattleId, int StageId, int Result, int? GearCount);
public sealed record DungeonBattleViews(
    IReadOnlyList<string> Contexts, int? TeamStageId, DungeonBattleFinish? Finish);
