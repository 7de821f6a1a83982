using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZentaTia.GameRead;

/// <summary>
/// Reads the result of the Foggy Forest battle finish dialog.
///
/// The displayed result is the <c>IntProperty</c> at context +0xA8. That
/// display is not trusted alone. The typed <c>BattleResult</c> and its
/// <c>BattleSetup</c> must both be readable before the identity is accepted.
/// The displayed value is then cross-checked against the typed value, and a
/// mismatch fails closed.
///
/// The named result types are <c>BattleResultType</c> victory 1, defeat 2 and
/// draw 3. Anything else is unknown and is never folded into Defeat. No losses
/// are counted here.
/// </summary>
public sealed class GrimForestResultDialogReader
{
    private IReadMemory _memory;
    private IClassLocator _locator;
    public const string ContextClass = "BattleFinishFoggyForestDialogContext";
    public const int ExpectedViewKey = 2512;
    public const int Victory = 1;
    public const int Defeat = 2;
    public const int Draw = 3;
    public const int FoggyForestMapSource = 23;
    public const int TeamDialogSource = 0;
    private const string StateClass = "BattleFinishDialogState";
    private const string BattleResultClass = "BattleResult";
    private const string BattleSetupClass = "BattleSetup";
    private const int MinSlot = 1;
    private const int MaxSlot = 403;
    private const int MaxStageId = 100000000;
    private const long ViewContextOffset = 0x20;
    private const long DialogResultOffset = 0xA8;
    private const long DialogStateOffset = 0x60;
    private const long StateBattleResultOffset = 0x10;
    private const long StateModeOffset = 0x24;
    private const long StateGoldenDamageOffset = 0x80;
    private const long ResultResultTypeOffset = 0x10;
    private const long ResultSetupOffset = 0x18;
    private const long SetupGuidOffset = 0x10;
    private const long SetupStageIdOffset = 0x38;
    private const long SetupForestSlotOffset = 0xA0;
    private const long SetupForestRevisionOffset = 0xA8;
    public GrimForestResultDialogReader(IReadMemory memory, IClassLocator locator)
    {
        _memory = memory;
        _locator = locator;
    }

    public GrimForestResultDialogObservation Read(string digest)
    {
        // Every offset below is pinned to one build. Any other digest is refused before memory is
        // touched.
        if (digest != ResourceCatalog.BuildSha256)
        {
            throw new IOException(
                "GRIM_FOREST_RESULT_DIALOG_BUILD_UNSUPPORTED: the result dialog layout is not admitted for this build.");
        }
        SampleGuard guard = new SampleGuard(_memory);
        IReadOnlyList<ArenaReader.OpenView> views = ArenaReader.ReadViews(guard, _locator);

        // No shared leg view was supplied, so this read opened one for its own
        // sake and must re-verify it: a dialog key only names a view slot, and
        // the slot can hold another view by the time the guard rules.
        return ReadFromViews(guard, views, sharedViews: null);
    }

    /// <summary>
    /// Read the result payload from the pass's ONE shared view snapshot,
    /// re-verifying that snapshot after the capture window. The single open
    /// leg closing on it is then the final verification of the dialog pass;
    /// none of this pass's reads touch the memory afterwards.
    /// </summary>
    public GrimForestResultDialogObservation Read(string digest, GrimForestOpenViews openViews)
    {
        // This check runs before the digest check, so a null snapshot always throws
        // ArgumentNullException.
        ArgumentNullException.ThrowIfNull(openViews);
        if (digest != ResourceCatalog.BuildSha256)
        {
            throw new IOException(
                "GRIM_FOREST_RESULT_DIALOG_BUILD_UNSUPPORTED: the result dialog layout is not admitted for this build.");
        }
        SampleGuard guard = new SampleGuard(_memory);
        return ReadFromViews(guard, openViews.Views, openViews);
    }

    private static GrimForestResultDialogObservation ReadFromViews(
        SampleGuard sample,
        IReadOnlyList<ArenaReader.OpenView> views,
        GrimForestOpenViews? sharedViews)
    {
        // Visibility and class are the filter, and the key is checked separately below. An
        // unexpected key therefore surfaces as an error instead of as absence.
        ArenaReader.OpenView[] dialogs = views
            .Where(view => view.Visibility == 1 && view.ContextClass == ContextClass)
            .ToArray();

        if (dialogs.Length == 0)
        {
            // The shared snapshot still stands: no dialog is a positive
            // statement about this update, and a drifted one must not read
            // as definite absence.
            sample.Verify();
            sharedViews?.Verify();
            return Unavailable(
                $"GRIM_FOREST_RESULT_DIALOG_ABSENT: no visible {ContextClass} (view key {ExpectedViewKey}) among {views.Count} open views.",
                "GRIM_FOREST_RESULT_IDENTITY_NONE: no visible finish dialog.");
        }
        if (dialogs.Length != 1)
        {
            // A second visible finish dialog is ambiguous state. The snapshot
            // is consistent, so this is a genuine ambiguity, never drift.
            sample.Verify();
            sharedViews?.Verify();
            return Unavailable(
                $"GRIM_FOREST_RESULT_DIALOG_AMBIGUOUS: {dialogs.Length} visible {ContextClass} views.",
                "GRIM_FOREST_RESULT_IDENTITY_NONE: ambiguous finish dialog.");
        }
        ArenaReader.OpenView dialog = dialogs[0];
        // A visible dialog of the right class under another key is a layout this reader does not
        // admit. It throws instead of reporting absence or an unavailable result.
        if (dialog.Key != ExpectedViewKey)
        {
            throw new IOException(
                $"GRIM_FOREST_RESULT_DIALOG_VIEW_KEY_UNKNOWN: {dialog.Key} is not the pinned {ExpectedViewKey}.");
        }

        long context = Walk.Typed(sample, dialog.Context + ViewContextOffset, ContextClass);
        int result;
        try
        {
            result = SemanticWalk.IntProperty(sample, context + DialogResultOffset);
        }
        catch (IOException unreadable)
        {
            // An unreadable displayed result throws to the caller with this prefix added. Identity
            // faults, by contrast, come back as an unavailable identity.
            throw new IOException("GRIM_FOREST_RESULT_DIALOG_RESULT_UNREADABLE: " + unreadable.Message);
        }
        string? name = result switch
        {
            Victory => "Victory",
            Defeat => "Defeat",
            Draw => "Draw",
            _ => null,
        };
        // Any value outside 1..3 throws, so no unknown outcome is ever reported as a defeat.
        if (name is null)
        {
            throw new IOException(
                $"GRIM_FOREST_RESULT_DIALOG_RESULT_UNKNOWN: {result} is not a BattleResultType (victory 1, defeat 2, draw 3); never folded into Defeat.");
        }

        // The displayed result is passed in so the typed record can be compared against it.
        GrimForestResultIdentity identity = ReadIdentity(sample, context, result);
        // Both checks run only after every read of this pass, including the identity walk, so they
        // cover all of them. The shared snapshot is checked last, which makes it the final step of
        // the pass.
        sample.Verify();
        sharedViews?.Verify();
        return new GrimForestResultDialogObservation(
            Available: true,
            Cause: null,
            ViewKey: dialog.Key,
            ViewState: dialog.State,
            ResultType: result,
            ResultTypeName: name,
            Identity: identity,
            Limitations: ReadLimitations);
    }

    private static GrimForestResultIdentity ReadIdentity(IReadMemory sample, long dialog, int displayedResult)
    {
        // An unreadable payload fails closed into an unavailable identity
        // instead of throwing.
        try
        {
            // The chain resolves dialog +0x60 to the state, state +0x10 to the result and result
            // +0x18 to the setup. A break at any link ends in PAYLOAD_UNREADABLE below.
            long state = Walk.Typed(sample, dialog + DialogStateOffset, StateClass);
            long result = Walk.Typed(sample, state + StateBattleResultOffset, BattleResultClass);
            long setup = Walk.Typed(sample, result + ResultSetupOffset, BattleSetupClass);

            int source = Walk.Int32(sample, state + StateModeOffset);
            // Only the map source 23 and the team dialog source 0 are accepted. Any other mode is
            // foreign.
            if (source != FoggyForestMapSource && source != TeamDialogSource)
            {
                return IdentityUnavailable(
                    $"GRIM_FOREST_RESULT_IDENTITY_SOURCE_FOREIGN: source {source} is not FoggyForestMap({FoggyForestMapSource}) or None({TeamDialogSource}).");
            }

            int typed = Walk.Int32(sample, result + ResultResultTypeOffset);
            if (typed != Victory && typed != Defeat && typed != Draw)
            {
                return IdentityUnavailable(
                    $"GRIM_FOREST_RESULT_IDENTITY_RESULT_TYPE_UNKNOWN: typed result {typed} is outside BattleResultType 1..3.");
            }
            // The displayed value is already known to be 1..3, so this check alone would catch an
            // out-of-range typed value too. The separate check above keeps that case under its own
            // cause.
            if (typed != displayedResult)
            {
                return IdentityUnavailable(
                    $"GRIM_FOREST_RESULT_IDENTITY_RESULT_TYPE_MISMATCH: displayed {displayedResult} != typed {typed}.");
            }

            // A setup whose Id is all zero bytes carries no battle identity, so it is rejected.
            Guid battle = new Guid(sample.Read(setup + SetupGuidOffset, 16));
            if (battle == Guid.Empty)
            {
                return IdentityUnavailable(
                    "GRIM_FOREST_RESULT_IDENTITY_GUID_EMPTY: BattleSetup.Id is Guid.Empty.");
            }

            int stage = Walk.Int32(sample, setup + SetupStageIdOffset);
            // Bounds are inclusive: stage 1 and stage 100000000 pass, while 0 and 100000001 fail.
            if (stage is <= 0 or > MaxStageId)
            {
                return IdentityUnavailable(
                    $"GRIM_FOREST_RESULT_IDENTITY_STAGE_INVALID: stage {stage} is outside 1..{MaxStageId}.");
            }

            int? slot = SemanticWalk.NullableInt32(sample, setup + SetupForestSlotOffset);
            // A null slot matches neither relational pattern, so an absent slot passes as unknown.
            // For example, 0 and 404 are rejected, while 1, 403 and null pass.
            if (slot is < MinSlot or > MaxSlot)
            {
                return IdentityUnavailable(
                    $"GRIM_FOREST_RESULT_IDENTITY_SLOT_INVALID: slot {slot} is outside {MinSlot}..{MaxSlot}.");
            }
            // Revision has no range check, and null is kept as null.
            long? revision = SemanticWalk.NullableInt64(sample, setup + SetupForestRevisionOffset);
            long? damage = SemanticWalk.NullableInt64(sample, state + StateGoldenDamageOffset);
            // A null damage also passes here. Only a present negative value fails.
            if (damage is < 0L)
            {
                return IdentityUnavailable(
                    $"GRIM_FOREST_RESULT_IDENTITY_DAMAGE_INVALID: golden goblin damage {damage} is negative.");
            }

            // A None source must still carry the setup's own slot and revision.
            if (source == TeamDialogSource && (slot is null || revision is null))
            {
                // The source 23 path may leave slot and revision null. Source 0 has no map source
                // to bind the battle, so it needs both values.
                return IdentityUnavailable(
                    "GRIM_FOREST_RESULT_IDENTITY_SOURCE_NONE_UNBOUND: source 0 requires both FoggyForestStageSlot and FoggyForestRevision.");
            }

            return new GrimForestResultIdentity(
                Available: true,
                Cause: null,
                BattleSetupId: battle.ToString(),
                StageId: stage,
                ForestSlotId: slot,
                ForestRevision: revision,
                SourceId: source,
                SourceName: source == FoggyForestMapSource ? "FoggyForestMap" : "None",
                TypedResultType: typed,
                ResultTypeMatches: true)
            {
                GoldenGoblinDamage = damage
            };
        }
        catch (IOException unreadable)
        {
            return IdentityUnavailable("GRIM_FOREST_RESULT_IDENTITY_PAYLOAD_UNREADABLE: " + unreadable.Message);
        }
    }

    private static GrimForestResultIdentity IdentityUnavailable(string cause)
    {
        return new GrimForestResultIdentity(
            Available: false,
            Cause: cause,
            BattleSetupId: null,
            StageId: null,
            ForestSlotId: null,
            ForestRevision: null,
            SourceId: null,
            SourceName: null,
            TypedResultType: null,
            ResultTypeMatches: null);
    }

    /// <summary>
    /// Callers use this to report a whole result leg as unavailable without reading any memory.
    /// </summary>
    public static GrimForestResultDialogObservation LegUnavailable(string cause)
    {
        return Unavailable(cause, "GRIM_FOREST_RESULT_IDENTITY_NONE: result leg unavailable.");
    }

    private static GrimForestResultDialogObservation Unavailable(string cause, string identityCause)
    {
        return new GrimForestResultDialogObservation(
            Available: false,
            Cause: cause,
            ViewKey: null,
            ViewState: null,
            ResultType: null,
            ResultTypeName: null,
            Identity: IdentityUnavailable(identityCause),
            Limitations: ReadLimitations);
    }

    /// <summary>
    /// Every observation, available or not, shares this one list.
    /// </summary>
    private static readonly IReadOnlyList<string> ReadLimitations =
    [
        "DISPLAY_RESULT_ONLY: _battleResultType (IntProperty at context +0xA8) is the displayed result. Typed BattleResult.ResultType is read only to cross-check it, never to invent a result.",
        "NO_LIVE_START_IDENTITY: the typed identity is the settled battle's BattleSetup from the finish dialog. It is not correlated with a live start reservation or bot attempt, and no action is authorized.",
        "SLOT_NO_DEFAULT: an absent FoggyForestStageSlot nullable stays unknown. The game's DefaultForestSlot 2 is never substituted as a fought target.",
        "REWARD_NOT_A_CLAIM: the optional UserPrize at state +0x18 is not read; no first-clear, grant or reward claim is made from it.",
        "NO_REVISION_PROVENANCE: FoggyForestRevision is published as the setup's own value only. Equating it to the current map rotation revision needs separate provenance and is not done here.",
        "NO_DEFEAT_COUNT_OR_ACTION: no loss is counted and no fight, claim or navigation is authorized by this read.",
        "NO_METHOD_CALLED: no game method is invoked and no energy, currency or progress mutation is read as a result.",
    ];
}
