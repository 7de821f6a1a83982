namespace ZentaTia.GameRead;

/// <param name="InBattle"><c>BattleViewContext</c> resolves and
/// <c>.instance</c> is live (non-zero). <c>false</c> is a valid observed state, the
/// player is not in combat.</param>
/// <param name="BattleViewClass">The runtime class name of the
/// <c>BattleViewContext.instance</c> object, for example <c>BattleView3D</c> for a
/// 3D battle. <c>null</c> when not in battle.</param>
/// <param name="RegionType"><c>get_regionType</c>, the current battle region, a
/// value of <c>RegionTypeId</c>. <c>null</c> when not in battle.</param>
/// <param name="IsPlayerTurnReady"><c>get_isPlayerTurnReady</c>. <c>null</c> when
/// not in battle.</param>
/// <param name="IsStageWithBoss"><c>get_isStageWithBoss</c>. Boss stage versus
/// normal stage. <c>null</c> when not in battle.</param>
/// <param name="ModeClass">The runtime class name of the view's <c>mode</c>,
/// for example <c>BattleSoloMode</c>. <c>null</c> when not in battle, or when no
/// mode object is resolved yet.</param>
/// <param name="ResultType"><c>BattleResult.type</c> when a terminal result is
/// present: 1 victory, 2 defeat, 3 draw.
/// <c>null</c> while no result is resolved (not in battle, or combat in progress).
/// Specific non-victory reasons are in <see cref="FinishCause"/>.</param>
/// <param name="FinishCause"><c>BattleResult.cause</c> from the same result object
/// when present, 0 .. 6; values outside <c>0..6</c> are rejected loudly.</param>
/// <param name="TotalBattleCount"><c>RewardData.totalBattleCount</c>: the list
/// count of <c>currentRewardData.lastBattles</c>. <c>null</c> when the pointer
/// chain has no list, for example no battle data allocated yet.</param>
/// <param name="LastBattles">The first <see cref="CombatReader.LastBattlesCap"/>
/// references of <c>currentRewardData.lastBattles</c>, bounded for
/// observability and not for reward math. <c>null</c> when the pointer
/// chain has no list.</param>
public sealed record CombatObservation(
    bool InBattle,
    string? BattleViewClass,
    int? RegionType,
    bool? IsPlayerTurnReady,
    bool? IsStageWithBoss,
    string? ModeClass,
    int? ResultType,
    int? FinishCause,
    int? TotalBattleCount,
    IReadOnlyList<long>? LastBattles);

/// <summary>Reads combat state from a verified BattleViewContext handle.</summary>
/// <remarks>
/// The view state comes from the <c>BattleViewContext</c> object held by
/// <c>PlayerContext</c>; the runtime class name of the live view object
/// discriminates between battle views.
///
/// <c>lastBattles</c> is read from the battle data object reached through the
/// user wrapper. Its values are recorded as references only, without any
/// reward arithmetic here.
///
/// Every sample is re-read after decoding; any change in the walked chain
/// discards the sample.
/// </remarks>
public sealed class CombatReader
{
    private readonly IReadMemory memory;

    /// <summary>
    /// Projection cap for <c>lastBattles</c>. 32 references of 8 bytes fit a
    /// 256 B data window. A longer session raises
    /// <c>TotalBattleCount</c> past the cap.
    /// </summary>
    public const int LastBattlesCap = 32;

    /// <param name="memory">Any <see cref="IReadMemory"/> primitive; the reader
    /// creates one <see cref="SampleGuard"/> per <see cref="Read"/> so the
    /// sample state belongs to that read alone.</param>
    public CombatReader(IReadMemory memory) => this.memory = memory;

    /// <param name="slot">
    /// Observe slot of the pinned process.
    /// </param>
    /// <param name="battleViewContext">
    /// When known, a trusted non-zero <c>BattleViewContext</c> object address:
    /// the view handle is read from it and re-read afterwards together with
    /// its <c>regionType</c>; a changed handle or changed region discards the
    /// whole sample. <c>null</c> skips the view read —
    /// <c>lastBattles</c> and <c>totalBattleCount</c> have their own
    /// state-change discard either way.
    /// </param>
    /// <exception cref="IOException">
    /// Any layer breaks or the state changed during the read.
    /// </exception>
    public CombatObservation Read(
        long slot,
        long? battleViewContext,
        LayoutManifest layout,
        string? gameAssemblyDigest = null)
    {
        // The digest check runs before any memory read, so a mismatch throws without touching the
        // process.
        if (gameAssemblyDigest is not null)
            layout.ValidateGameAssembly(gameAssemblyDigest);

        // A new SampleGuard per call keeps sample state from leaking between reads.
        SampleGuard sample = new(memory);
        (_, long app) = Walk.ResolveApp(sample, slot);
        long wrapper = Walk.UserWrapper(sample, app);
        long dataField = wrapper + layout.O("combat.battle.user.wrapper");
        // A zero wrapper pointer throws instead of reporting "not in battle", because nothing
        // below it can be resolved.
        if (Walk.Int64(sample, dataField) == 0)
            throw new IOException(
                "BattleWrapper pointer is null; the combat family is not initialized on this client.");
        long wrapperObject = Walk.Typed(sample, dataField, layout.C("combat.battle.wrapper.class"));
        long battleData = wrapperObject + layout.O("combat.battle.wrapper.data");

        long dataObject = 0;
        long lastBattlesList = 0;
        int battleCount = 0;
        int? totalBattles = null;
        IReadOnlyList<long>? lastBattles = null;

        ViewState? view = null;
        // A zero battle data pointer is not an error; dataObject stays 0, the list fields stay
        // null, and Guard skips the list checks.
        if (Walk.Int64(sample, battleData) != 0)
        {
            dataObject = Walk.Typed(sample, battleData, layout.C("combat.battle.data.class"));
            lastBattlesList = Walk.Int64(
                sample, dataObject + layout.O("combat.battle.data.lastBattles"));
            // A zero list leaves list and battleCount at 0, so Guard skips the count comparison.
            if (lastBattlesList != 0)
            {
                Walk.Validate(lastBattlesList);
                (long items, int count) = Walk.ListOf(sample, lastBattlesList);
                // The uncapped count is kept for Guard, which compares it with the Int32 at list +
                // 24 to detect the list growing during the poll.
                battleCount = count;
                totalBattles = count;
                // Only the copy is capped: a list of 40 stores 32 references while
                // TotalBattleCount still reports 40.
                int stored = Math.Min(count, LastBattlesCap);
                long[] references = new long[stored];
                for (int i = 0; i < stored; i++)
                    references[i] = Walk.Int64(sample, items + 32 + (long)i * 8);
                lastBattles = references;
            }
        }

        if (battleViewContext is { } expectedContext)
            view = ReadView(sample, layout, expectedContext);

        // The view observation carries null list fields, which are filled from the list read.
        // Without a context, InBattle is false even while a battle runs.
        CombatObservation observation = view is { } viewState
            ? viewState.Observation with { TotalBattleCount = totalBattles, LastBattles = lastBattles }
            : new CombatObservation(false, null, null, null, null, null, null, null, totalBattles, lastBattles);

        // Guard receives battleData as its dataField and dataObject as its data, so it re-reads
        // the pointer slot and compares it with the object already walked.
        Guard(slot, layout, wrapper, battleData, dataObject,
            lastBattlesList, battleCount, view, battleViewContext);
        // The observation is built first but returned only after both checks pass; any throw
        // discards it.
        sample.Verify();

        return observation;
    }

    /// <summary>
    /// Resolves a trusted context object into the runtime view plus region
    /// property, mode, result and turn flags.
    /// </summary>
    private ViewState? ReadView(IReadMemory sample, LayoutManifest layout, long context)
    {
        // The view handle sits at context + 32; Guard re-reads this same offset to detect a moved
        // handle.
        long inner = Walk.Typed(sample, context + 32, layout.C("combat.view.class"));
        long regionField = inner + layout.O("combat.view.regionType");
        // Guard later re-reads this value at offset 36 of the same IntProperty and compares it
        // with regionType.
        int regionType = SemanticWalk.IntProperty(sample, regionField);
        if (!RegionTypes.IsValid(regionType))
            // typed rejection so that a region outside the enumerated set produces
            // an explicit error.
            throw new IOException(
                $"BATTLE_REGION_INVALID: {regionType} is not a RegionTypeId "
                + "of the enumerated set.");
        long runtimeMode = Walk.Int64(sample, inner + layout.O("combat.view.mode"));
        string? modeClass = null;
        // A zero mode pointer is an accepted state and leaves ModeClass null.
        if (runtimeMode != 0)
        {
            Walk.Validate(runtimeMode);
            modeClass = Walk.ClassOf(sample, runtimeMode);
        }

        long result = Walk.Int64(sample, inner + layout.O("combat.view.battleResult"));
        int? resultType = null;
        int? finishCause = null;
        // A zero result pointer means no terminal result yet, so both result fields stay null.
        if (result != 0)
        {
            Walk.Validate(result);
            Walk.TypedObject(sample, result, "BattleResult");
            resultType = Walk.Int32(sample, result + layout.O("battle.result.type"));
            if (resultType is not (1 or 2 or 3))
                throw new IOException(
                    $"BATTLE_RESULT_INVALID: {resultType} is not a "
                    + "BattleResultType (victory 1, defeat 2, draw 3).");
            finishCause = Walk.Int32(sample, result + layout.O("battle.result.cause"));
            if (finishCause is < 0 or > 6)
                // same loud-rejection rule for the finish cause.
                throw new IOException(
                    $"BATTLE_FINISH_INVALID: {finishCause} is not a "
                    + "BattleFinishCause (0..6).");
        }

        return new ViewState(
            inner,
            regionField,
            regionType,
            new CombatObservation(
                true,
                Walk.ClassOf(sample, inner),
                regionType,
                SemanticWalk.BoolProperty(sample, inner + layout.O("combat.view.isPlayerTurnReady")),
                SemanticWalk.BoolProperty(sample, inner + layout.O("combat.view.isStageWithBoss")),
                modeClass,
                resultType,
                finishCause,
                null,
                null));
    }

    /// <summary>
    /// Re-reads the handle and every walked object from scratch and
    /// discards the sample on any change: the user wrapper moving, a different
    /// battle data object, a different <c>lastBattles</c> list, the list count
    /// changing mid-poll, the view handle moving, or the region
    /// type changing between the two reads.
    /// </summary>
    private void Guard(
        long slot, LayoutManifest layout, long wrapper, long dataField, long data,
        long list, int listCount, ViewState? view, long? battleViewContext)
    {
        (_, long app) = Walk.ResolveApp(memory, slot);
        // These re-reads go through memory, not through the sample, so they see the process as it
        // is now rather than this sample's recorded state.
        bool stateChanged =
            Walk.UserWrapper(memory, app) != wrapper
            || Walk.Int64(memory, dataField) != data
            || (data != 0 && Walk.Int64(memory, data + layout.O("combat.battle.data.lastBattles")) != list)
            || (list != 0 && Walk.Int32(memory, list + 24) != listCount)
            || (view is not null
                && (battleViewContext is not { } expectedContext
                    || Walk.Int64(memory, expectedContext + 32) != view.Inner
                    || Walk.Int32(memory, Walk.Typed(memory, view.RegionProperty, "IntProperty") + 36) != view.RegionValue));
        if (stateChanged)
            throw new IOException(
                "BATTLE_CHANGED_DURING_READ: battle state changed during the "
                + "sample; discarded. Take a fresh sample.");
    }

    private sealed record ViewState(long Inner, long RegionProperty, int RegionValue, CombatObservation Observation);
}
