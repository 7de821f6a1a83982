using ZentaTia.GameRead;

namespace ZentaTia.Engine;

/// <summary>
/// Pure, read-only projection of a <see cref="DoomTowerState"/> into four parts:
/// <list type="bullet">
/// <item>the static/user/region identity;</item>
/// <item>the per-difficulty first-pass floor block up to the next boss boundary;</item>
/// <item>that boss row;</item>
/// <item>an advisory expected-gold-key count per block against a shared daily gold-key budget.</item>
/// </list>
///
/// <para>
/// It is fail-closed by construction. Each of these resolves to a typed blocked result
/// (<see cref="DoomTowerScheduleDifficulty.NotDerivableReason"/>) that names its cause and proposes nothing:
/// <list type="bullet">
/// <item>a difficulty the read state carries no floor rows for;</item>
/// <item>a rotation with no anchor;</item>
/// <item>a floor list that is not the admitted layout;</item>
/// <item>a floor list with no boss boundary.</item>
/// </list>
/// </para>
/// </summary>
public sealed record DoomTowerSchedule(
    int? StaticRotationId,
    int? UserRotationId,
    int? RegionTypeId,
    IReadOnlyList<DoomTowerScheduleDifficulty> Difficulties,
    string? NotDerivableReason)
    {
        /// <summary>
        /// Stable identity: the static rotation id the schedule was derived under. It is null only on the
        /// identity-absent fail-closed branch, where <see cref="NotDerivableReason"/> is set.
        /// </summary>
        public int? StaticRotationId { get; init; } = StaticRotationId;

        public int? UserRotationId { get; init; } = UserRotationId;

        /// <summary>The Doom Tower region this schedule belongs to.</summary>
        public int? RegionTypeId { get; init; } = RegionTypeId;

        /// <summary>One schedule per configured difficulty, in <see cref="DoomTowerPolicy.DifficultyOrder"/>.</summary>
        public IReadOnlyList<DoomTowerScheduleDifficulty> Difficulties { get; init; } = Difficulties;

        /// <summary>
        /// Non-null only when identity itself is absent and the whole schedule is blocked. This is the typed
        /// fail-closed branch. Per-difficulty blocks carry their own reason on
        /// <see cref="DoomTowerScheduleDifficulty.NotDerivableReason"/>.
        /// </summary>
        public string? NotDerivableReason { get; init; } = NotDerivableReason;

        /// <summary>
        /// Derives a projection from an already-read <see cref="DoomTowerState"/>, after validating the policy
        /// (<see cref="DoomTowerPolicy.Validate"/>).
        /// </summary>
        public static DoomTowerSchedule Derive(DoomTowerState state, DoomTowerPolicy policy)
        {
            policy.Validate();

            // All three identifiers must be present and at least one difficulty row must exist. A
            // null Difficulties list also fails this pattern, because the extended property
            // pattern checks the intermediate for null.
            if (state is not
                {
                    StaticRotationId: { } staticRotationId,
                    UserRotationId: { } userRotationId,
                    RegionTypeId: { } regionTypeId,
                    Difficulties.Count: > 0,
                })
            {
                return new DoomTowerSchedule(
                    StaticRotationId: null,
                    UserRotationId: null,
                    RegionTypeId: null,
                    Difficulties: [],
                    NotDerivableReason: "DOOM_TOWER_SCHEDULE_STATE_INCOMPLETE: the read state has no " +
                                        "static/user rotation record, region or difficulty rows; no " +
                                        "schedule is derivable.");
            }

            // There is one entry per configured difficulty, in policy order, including
            // difficulties the state has no row for; those come back blocked.
            DoomTowerScheduleDifficulty[] difficulties = new DoomTowerScheduleDifficulty[policy.DifficultyOrder.Length];
            // The daily gold-key budget starts at 10 on every call and is threaded through the
            // difficulties in DifficultyOrder. Earlier difficulties therefore draw on it first,
            // and a later one only sees what is left.
            int budgetRemaining = 10;
            for (int i = 0; i < policy.DifficultyOrder.Length; i++)
            {
                // Passing budgetRemaining both in and out is sound: the int argument is copied
                // before the out write. A blocked difficulty hands back the same value it
                // received.
                difficulties[i] = DeriveDifficulty(state, policy.DifficultyOrder[i], budgetRemaining, out budgetRemaining);
            }

            return new DoomTowerSchedule(
                StaticRotationId: staticRotationId,
                UserRotationId: userRotationId,
                RegionTypeId: regionTypeId,
                Difficulties: difficulties,
                NotDerivableReason: null);
        }

        private static DoomTowerScheduleDifficulty DeriveDifficulty(
            DoomTowerState state,
            int difficulty,
            int budgetBefore,
            out int budgetAfter)
        {
            budgetAfter = budgetBefore; // a failed branch must not charge or release any budget.
            // If the state holds several rows with the same DifficultyId, only the first one is
            // used.
            DoomTowerDifficultyState? row = state.Difficulties.FirstOrDefault(d => d.DifficultyId == difficulty);
            if (row is null || row.Floors.Count == 0)
            {
                return DoomTowerScheduleDifficulty.Blocked(
                    difficulty,
                    $"DOOM_TOWER_DIFFICULTY_ABSENT: the read state carries no floor rows for " +
                    $"difficulty {difficulty}; nothing is derivable for it.");
            }

            // The admitted layout is exactly 120 contiguous floors numbered from 1. This branch
            // deliberately does not try to salvage some other shape.
            bool fullLayout = row.Floors.Count == 120
                && row.Floors.Select((floor, index) => floor.Floor == index + 1).All(valid => valid);

            // Without a rotation-start anchor only an untouched full layout (no pass state on any
            // floor, stage indicator absent or at floor 1) is trusted; anything else is blocked.
            if (row.RotationStartUtc is null &&
                !((row.StageIndicatorFloor is null or 1) && fullLayout &&
                  row.Floors.All(floor => floor.Passed is null)))
            {
                // Without an anchor, any pass state or a stage indicator beyond floor 1 cannot be
                // tied to the current rotation, so the whole difficulty is withheld.
                return DoomTowerScheduleDifficulty.Blocked(
                    difficulty,
                    $"DOOM_TOWER_ROTATION_START_ABSENT: difficulty {difficulty} has no rotation-start " +
                    $"anchor, so no row can prove a current-rotation pass (the T01 anchor-less rule); " +
                    $"no schedule is derived for it.");
            }

            IReadOnlyList<DoomTowerFloor> floors = row.Floors;
            int firstUncleared = -1;
            for (int i = 0; i < floors.Count; i++)
            {
                // Only Passed == true counts as cleared, so a floor whose pass state is null is
                // the frontier just like a false one.
                if (floors[i].Passed is not true)
                {
                    firstUncleared = i;
                    break;
                }
            }

            // This check must come before the PROGRESSION_COMPLETE branch. A truncated or
            // renumbered list whose rows are all passed would otherwise be reported as complete,
            // and NextProgression would then skip it.
            if (firstUncleared < 0 && !fullLayout)
            {
                return DoomTowerScheduleDifficulty.Blocked(
                    difficulty,
                    $"DOOM_TOWER_FLOORS_INCOMPLETE: difficulty {difficulty} has no full floor list to prove completion.");
            }

            if (firstUncleared < 0)
            {
                return DoomTowerScheduleDifficulty.Blocked(
                    difficulty,
                    $"DOOM_TOWER_PROGRESSION_COMPLETE: every floor of difficulty {difficulty} is passed " +
                    $"in the current rotation; no progression task remains and silver-key farming is " +
                    $"T06 scope, out of this slice.");
            }

            // When the frontier is itself a boss floor, the block is empty and proposes zero gold
            // keys.
            DoomTowerFloor firstUnclearedFloor = floors[firstUncleared];
            List<DoomTowerFloor> floorsBeforeNextBoss = [];
            DoomTowerFloor boss;
            if (firstUnclearedFloor.HasBoss)
            {
                // A boss floor is already the frontier: the block holds no first-pass floor ahead of it,
                // and the boss row keeps its own pass state rather than being assumed cleared.
                boss = firstUnclearedFloor;
            }
            else
            {
                // The walk stops at the first boss floor after the frontier. Floors in between
                // that are already passed are still collected, but as non-first-pass stages.
                for (int i = firstUncleared; i < floors.Count && !floors[i].HasBoss; i++)
                {
                    floorsBeforeNextBoss.Add(floors[i]);
                }

                // If the walk ran off the end, the list has no later boss floor and the difficulty
                // is blocked rather than treating the end as a boundary.
                int bossIndex = firstUncleared + floorsBeforeNextBoss.Count;
                if (bossIndex >= floors.Count)
                {
                    return DoomTowerScheduleDifficulty.Blocked(
                        difficulty,
                        $"DOOM_TOWER_SCHEDULE_NO_BOSS_BOUNDARY: difficulty {difficulty}'s rows after " +
                        $"stage {firstUnclearedFloor.StageId} end without a boss boundary; the shape is " +
                        $"not the admitted 120-floor layout, so nothing is derived for it.");
                }

                boss = floors[bossIndex];
            }

            // FirstPass is false for rows already passed between the frontier and the boss, so
            // only unpassed floors add to ExpectedGoldKeys.
            DoomTowerScheduleStage[] stages = floorsBeforeNextBoss
                .Select(f => new DoomTowerScheduleStage(f.StageId, f.Floor, FirstPass: f.Passed is not true))
                .ToArray();
            DoomTowerScheduleBlock block = new(
                stages,
                ExpectedGoldKeys: stages.Count(s => s.FirstPass));
            // The boss is worth one gold key unless it is passed. A null pass state still counts
            // as one.
            DoomTowerScheduleBoss bossRow = new(boss.StageId, boss.Floor, boss.Passed, ExpectedGoldKeys: boss.Passed is not true ? 1 : 0);

            // Advisory coupling to the shared daily gold-key budget: the block proposes how many gold
            // keys its first-pass floors are worth, and the ledger below reports what the budget would
            // hold afterwards. The boss is charged only when it still fits. Nothing is consumed here.
            int budgetUsedByBlock = Math.Min(budgetBefore, block.ExpectedGoldKeys);
            int budgetRemainingAfterBlock = budgetBefore - budgetUsedByBlock;
            bool bossFitsInRemainingBudget = budgetRemainingAfterBlock >= bossRow.ExpectedGoldKeys;
            budgetAfter = budgetRemainingAfterBlock - (bossFitsInRemainingBudget ? bossRow.ExpectedGoldKeys : 0);

            DoomTowerScheduleAdvisory advisory = new(
                BudgetBefore: budgetBefore,
                AffordableStages: budgetUsedByBlock,
                BossAffordable: bossFitsInRemainingBudget,
                RemainingBudget: budgetAfter);

            // Only this success path charges the budget; every return above leaves budgetAfter
            // equal to budgetBefore.
            return new DoomTowerScheduleDifficulty(
                difficulty,
                row.RotationStartUtc,
                NextStageId: firstUnclearedFloor.StageId,
                NextStageFloor: firstUnclearedFloor.Floor,
                firstUnclearedFloor.HasBoss,
                block,
                bossRow,
                advisory,
                NotDerivableReason: null);
        }

        /// <summary>
        /// The next progression boundary: the earliest difficulty in <see cref="DoomTowerPolicy.DifficultyOrder"/>
        /// whose derivation is not the typed "every floor passed" branch. Every other blocked difficulty is
        /// still returned here as a fail-closed finding and is never silently skipped. Examples are an absent
        /// anchor, a list that is not the 120-floor layout, or missing rows. Null when every difficulty has
        /// cleared every floor, i.e. nothing progression-related remains at all.
        /// </summary>
        public DoomTowerScheduleDifficulty? NextProgression()
        {
            // This matches on the reason-code prefix. Renaming DOOM_TOWER_PROGRESSION_COMPLETE in
            // DeriveDifficulty changes which difficulty is returned. On the identity-absent
            // schedule Difficulties is empty, so this also returns null; read NotDerivableReason
            // to tell that case apart from full completion.
            return Difficulties.FirstOrDefault(d =>
                d.NotDerivableReason?.StartsWith("DOOM_TOWER_PROGRESSION_COMPLETE:", StringComparison.Ordinal) != true);
        }

        /// <summary>
        /// The silver-key repeat resolution covers each configured <see cref="DoomTowerPolicy.SilverTargets"/>
        /// hero type. For each type it gives the single floor a silver key is worth spending on. Where the
        /// published rows cannot prove one, it gives the typed fail-closed blocked reason instead.
        /// Informational only: it spends nothing.
        ///
        /// <para>
        /// A floor is eligible only when two things hold:
        /// <list type="bullet">
        /// <item>it is passed in the current rotation;</item>
        /// <item>its immediate predecessor floor is passed as well.</item>
        /// </list>
        /// Each of these resolves to a <see cref="DoomTowerSilverTargetDifficulty.NotDerivableReason"/> instead:
        /// <list type="bullet">
        /// <item>Normal mode (DifficultyId 1);</item>
        /// <item>a hero type absent from the published boss types;</item>
        /// <item>a difficulty without rows or without a matching boss floor.</item>
        /// </list>
        /// </para>
        /// </summary>
        public static DoomTowerSilverResolution ResolveSilverTargets(DoomTowerState state, DoomTowerPolicy policy)
        {
            policy.Validate();

            // Only the static rotation id is carried into the result. The user rotation and region
            // just have to be present.
            if (state is not
                {
                    StaticRotationId: { } rotationId,
                    UserRotationId: not null,
                    RegionTypeId: not null,
                    Difficulties.Count: > 0,
                })
            {
                return new DoomTowerSilverResolution(
                    null,
                    [],
                    [],
                    null,
                    "DOOM_TOWER_SILVER_STATE_INCOMPLETE: the read state has no static/user rotation " +
                    "record, region or difficulty rows; no silver target is resolvable.");
            }

            // Boss types are pooled across every difficulty row, Normal included, then
            // de-duplicated and sorted ascending. The rotation-wide membership check below depends
            // on this.
            int[] publishedBossTypes = state.Difficulties
                .SelectMany(row => row.Floors)
                .Where(floor => floor.BossTypeId is not null)
                .Select(floor => floor.BossTypeId!.Value)
                .Distinct()
                .OrderBy(id => id)
                .ToArray();
            // Floor numbers are merged across difficulties. The same floor number published on two
            // difficulties therefore appears once in a type's trail.
            DoomTowerSilverBossType[] published = publishedBossTypes
                .Select(type => new DoomTowerSilverBossType(
                    type,
                    state.Difficulties
                        .SelectMany(row => row.Floors)
                        .Where(floor => floor.BossTypeId == type)
                        .Select(floor => floor.Floor)
                        .Distinct()
                        .OrderBy(floor => floor)
                        .ToArray()))
                .ToArray();

            List<DoomTowerSilverTarget> targets = [];
            // A null SilverTargets yields no targets. Priority is the 1-based position in the
            // configured list, and a type listed twice is resolved twice with different
            // priorities.
            foreach (int configuredHeroTypeId in policy.SilverTargets ?? [])
            {
                targets.Add(ResolveSilverTarget(state, publishedBossTypes, configuredHeroTypeId, targets.Count + 1, policy.DifficultyOrder));
            }

            // NextProductiveSpend is the priority of the first eligible type in configured order,
            // not the type id. It is null when no type is eligible.
            DoomTowerSilverTarget? eligibleTarget = targets.FirstOrDefault(target => target.Eligible);
            return new DoomTowerSilverResolution(
                StaticRotationId: rotationId,
                PublishedBossTypes: published,
                Targets: targets,
                NextProductiveSpend: eligibleTarget?.Priority,
                NotDerivableReason: null);
        }

        /// <summary>
        /// Per-type silver-target resolution. Within each difficulty, the candidate floors are those whose
        /// BossTypeId is the configured type. Only candidates that are passed and whose immediate predecessor
        /// floor is passed are kept. The deepest of those is chosen, so a lower sibling floor of the same boss
        /// type never wins by order alone. The first difficulty in order that yields a floor becomes the
        /// type's chosen target.
        /// </summary>
        private static DoomTowerSilverTarget ResolveSilverTarget(
            DoomTowerState state,
            int[] bossTypes,
            int heroTypeId,
            int priority,
            int[] difficultyOrder)
        {
            List<DoomTowerSilverTargetDifficulty> perDifficulty = [];
            foreach (int difficulty in difficultyOrder)
            {
                // Normal mode is excluded before its rows are looked up, so it gets this reason
                // even when the state carries no Normal row.
                if (difficulty == 1)
                {
                    perDifficulty.Add(new DoomTowerSilverTargetDifficulty(
                        1,
                        Floor: null,
                        StageId: null,
                        NotDerivableReason: "DOOM_TOWER_SILVER_NORMAL_BOSS_EXCLUDED: silver keys are never " +
                            "spent on a Normal-mode boss repeat; Normal-mode silver goes to secret rooms " +
                            "only."));
                    continue;
                }

                DoomTowerDifficultyState? row = state.Difficulties.FirstOrDefault(d => d.DifficultyId == difficulty);
                if (row is null || row.Floors.Count == 0)
                {
                    perDifficulty.Add(new DoomTowerSilverTargetDifficulty(
                        difficulty,
                        Floor: null,
                        StageId: null,
                        NotDerivableReason:
                            $"DOOM_TOWER_DIFFICULTY_ABSENT: the read state carries no floor rows for " +
                            $"difficulty {difficulty}; nothing is resolvable for it."));
                    continue;
                }

                // The type must be published somewhere in the current rotation; a hero type the region
                // does not carry is unresolvable. This check is rotation-wide, not per-difficulty.
                if (bossTypes.Length > 0 && !bossTypes.Contains(heroTypeId))
                {
                    perDifficulty.Add(new DoomTowerSilverTargetDifficulty(
                        difficulty,
                        Floor: null,
                        StageId: null,
                        NotDerivableReason:
                            $"DOOM_TOWER_SILVER_TARGET_ABSENT: hero type {heroTypeId} is not one of the " +
                            $"current rotation region's published boss types; nothing is resolvable for " +
                            $"it."));
                    continue;
                }

                List<DoomTowerFloor> candidates = row.Floors
                    .Where(floor => floor.BossTypeId == heroTypeId)
                    .ToList();
                if (candidates.Count == 0)
                {
                    perDifficulty.Add(new DoomTowerSilverTargetDifficulty(
                        difficulty,
                        Floor: null,
                        StageId: null,
                        NotDerivableReason:
                            $"DOOM_TOWER_SILVER_TYPE_UNKNOWN: the published rows of difficulty " +
                            $"{difficulty} attribute no boss floor to hero type {heroTypeId} (its boss " +
                            $"floors publish no BossTypeId); nothing is resolvable for it."));
                    continue;
                }

                // A candidate counts only when it is passed in the current rotation and its immediate
                // predecessor floor is passed as well.
                bool PredicatePassed(DoomTowerFloor floor) => floor.Passed == true && SilverFloorOpened(row, floor);

                // A candidate on floor 1 is eligible only if a row numbered 0 exists, since the
                // predecessor is looked up by floor number minus one.
                DoomTowerFloor[] eligibleCandidates = candidates.Where(PredicatePassed).ToArray();

                // The deepest eligible floor is the silver-farming target.
                DoomTowerFloor? chosen = eligibleCandidates.Length == 0
                    ? null
                    : eligibleCandidates.OrderByDescending(floor => floor.Floor).First();
                // Difficulties that yield no eligible floor record a reason and the loop moves on,
                // so a later difficulty can still supply the target.
                if (chosen is null)
                {
                    perDifficulty.Add(new DoomTowerSilverTargetDifficulty(
                        difficulty,
                        Floor: null,
                        StageId: null,
                        NotDerivableReason: SilverBlockedReason(heroTypeId, difficulty, candidates)));
                    continue;
                }

                perDifficulty.Add(new DoomTowerSilverTargetDifficulty(
                    difficulty,
                    Floor: chosen.Floor,
                    StageId: chosen.StageId,
                    NotDerivableReason: null));
            }

            // The chosen target is the first difficulty in DifficultyOrder with a floor. A deeper
            // floor on a later difficulty never overrides it.
            DoomTowerSilverTargetDifficulty? chosenDifficulty =
                perDifficulty.FirstOrDefault(d => d.NotDerivableReason is null);
            return new DoomTowerSilverTarget(
                HeroTypeId: heroTypeId,
                Priority: priority,
                PerDifficulty: perDifficulty,
                Eligible: chosenDifficulty is not null,
                ChosenDifficultyId: chosenDifficulty?.DifficultyId,
                ChosenFloor: chosenDifficulty?.Floor,
                ChosenStageId: chosenDifficulty?.StageId);
        }

        /// <summary>
        /// True when the published rows hold the floor immediately below <paramref name="floor"/> and that
        /// floor is passed in the current rotation.
        /// </summary>
        private static bool SilverFloorOpened(DoomTowerDifficultyState row, DoomTowerFloor floor) =>
            row.Floors.Any(prev => prev.Floor == floor.Floor - 1 && prev.Passed == true);

        /// <summary>
        /// Fail-closed reason string for one silver-target difficulty/type pair whose candidates yielded no
        /// target. These two causes stay distinct:
        /// <list type="bullet">
        /// <item>no candidate floor is passed at all;</item>
        /// <item>a candidate is passed but none has a passed predecessor floor.</item>
        /// </list>
        /// </summary>
        private static string SilverBlockedReason(
            int heroTypeId,
            int difficulty,
            List<DoomTowerFloor> candidates)
        {
            // NOT_CLEARED takes precedence. NOT_OPENED is returned only when some candidate is
            // passed but none of the passed ones has a passed floor directly below it.
            if (!candidates.Any(floor => floor.Passed == true))
            {
                return
                    $"DOOM_TOWER_SILVER_NOT_CLEARED: hero type {heroTypeId} has no floor passed in the " +
                    $"current rotation on difficulty {difficulty}; the target is not repeat-eligible.";
            }

            return
                $"DOOM_TOWER_SILVER_NOT_OPENED: hero type {heroTypeId}'s cleared floors on difficulty " +
                $"{difficulty} have no provably opened predecessor floor; the target is not " +
                $"repeat-eligible.";
        }
}

/// <summary>
/// One configured hero type's silver-target resolution across every configured difficulty. Every
/// difficulty keeps its own entry in <see cref="PerDifficulty"/>. The chosen target is the first
/// difficulty whose entry carries no <see cref="DoomTowerSilverTargetDifficulty.NotDerivableReason"/>.
/// </summary>
public sealed record DoomTowerSilverTarget(
    int HeroTypeId,
    int Priority,
    IReadOnlyList<DoomTowerSilverTargetDifficulty> PerDifficulty,
    bool Eligible,
    int? ChosenDifficultyId,
    int? ChosenFloor,
    int? ChosenStageId);

/// <summary>
/// One configured hero type's target inside one difficulty. It holds one of two things:
/// <list type="bullet">
/// <item>the chosen repeat-target floor, when <see cref="DoomTowerSilverTargetDifficulty.NotDerivableReason"/> is null;</item>
/// <item>the typed fail-closed reason for its absence.</item>
/// </list>
/// The possible reasons are DOOM_TOWER_DIFFICULTY_ABSENT, DOOM_TOWER_SILVER_TARGET_ABSENT,
/// DOOM_TOWER_SILVER_TYPE_UNKNOWN, DOOM_TOWER_SILVER_NOT_CLEARED, DOOM_TOWER_SILVER_NOT_OPENED and
/// DOOM_TOWER_SILVER_NORMAL_BOSS_EXCLUDED.
/// </summary>
public sealed record DoomTowerSilverTargetDifficulty(
    int DifficultyId,
    int? Floor,
    int? StageId,
    string? NotDerivableReason);

/// <summary>The full silver-key resolution for one projection, or its own typed fail-closed reason
/// (<see cref="NotDerivableReason"/>) when identity itself is absent, mirroring <see cref="DoomTowerSchedule"/>'s own shape.</summary>
public sealed record DoomTowerSilverResolution(
    int? StaticRotationId,
    IReadOnlyList<DoomTowerSilverBossType> PublishedBossTypes,
    IReadOnlyList<DoomTowerSilverTarget> Targets,
    int? NextProductiveSpend,
    string? NotDerivableReason);

/// <summary>
/// One boss type's full trail: every distinct floor the current rotation publishes this type on, across
/// every difficulty row, in ascending order. It is kept apart from <see cref="DoomTowerSilverTarget"/>'s
/// single chosen floor. That way two published floors of the same boss type stay distinguishable here
/// instead of collapsing into one of them.
/// </summary>
public sealed record DoomTowerSilverBossType(int BossTypeId, IReadOnlyList<int> Floors);
