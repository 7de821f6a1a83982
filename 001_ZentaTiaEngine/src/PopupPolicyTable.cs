/*
 * Holds the popup classifications and arena-mode screen identifiers that PopupPolicy.Decide
 * consults. Find matches a popup key by exact ordinal comparison and returns the first entry or
 * null, while IsArenaMode tests ordinal membership. Declared builds the default five-entry table,
 * in which the two-stage offer and battle-review entries chain through SettledPopup to another
 * entry's key.
 */
namespace ZentaTia.Engine;

using System;
using System.Collections.Generic;
using System.Linq;
using ZentaTia.GameRead;

/// <summary>
/// The declared popup-policy source: which popups the engine classifies and
/// which element each family dismisses, on which screens, through which
/// capability. Production defaults to the declared entries; other callers
/// supply their own.
/// </summary>
public sealed class PopupPolicyTable
{
    // Screen identifiers.
    private const string BastionScreen = "home";
    /// <summary>
    /// Only the battle-review entries are declared for this screen, and it is not in ArenaScreens,
    /// so Decide's arena check passes them here.
    /// </summary>
    private const string BattleFinishScreen = "battle-finish";

    /// <summary>
    /// Declared passes this as the arena-mode list; a BattleReview popup seen on any of these
    /// screens is blocked by Decide, whatever its declared screens.
    /// </summary>
    private static readonly string[] ArenaScreens = new[] { "live-arena", "classic-arena", "tag-arena" };
    /// <summary>
    /// Both single-time offer stages share BankLimited and both battle-review stages share
    /// BattleFinishDialog, differing only in the handler named.
    /// </summary>
    private const string BankDaily = "Client.ViewModel.Contextes.Bank.Tabs.Daily";
    private const string BankLimited = "Client.ViewModel.Contextes.Bank.Tabs.Limited";
    private const string BattleFinishDialog = "Client.ViewModel.Contextes.BattleFinishDialog";

    public PopupPolicyTable(
        IEnumerable<PopupClassification> classifications,
        IEnumerable<string> arenaModeScreens)
    {
        // ToArray copies both sequences, so later changes to the caller's collections do not reach
        // Find or IsArenaMode; duplicate keys are kept, but Find returns only the first.
        this.Classifications = classifications.ToArray();
        this.ArenaModeScreens = arenaModeScreens.ToArray();
    }

    public IReadOnlyList<PopupClassification> Classifications { get; }

    public IReadOnlyList<string> ArenaModeScreens { get; }

    /// <summary>
    /// Linear, case-sensitive scan: Find("Daily-Offer") returns null, which Decide reports as
    /// POPUP_UNCLASSIFIED.
    /// </summary>
    public PopupClassification? Find(string popup)
        => this.Classifications.FirstOrDefault(c => string.Equals(c.Popup, popup, StringComparison.Ordinal));

    /// <summary>
    /// Ordinal, so "Live-Arena" is not an arena mode.
    /// </summary>
    public bool IsArenaMode(string screen)
        => this.ArenaModeScreens.Contains(screen, StringComparer.Ordinal);

    /// <summary>
    /// Example chain: battle-review dismisses through OnResults and names battle-review-rewards as
    /// its settled popup, itself classified and closed through OnClose.
    /// </summary>
    public static PopupPolicyTable Declared() => new(
        new[]
        {
            new PopupClassification(
                "daily-offer",
                PopupFamily.Offer,
                "regular offer",
                "offer-popup-handling",
                new ActionElement("DailyOfferContext", "OnDismiss", BankDaily),
                null,
                new[] { BastionScreen }),
            new PopupClassification(
                "single-time-offer",
                PopupFamily.Offer,
                "single-time offer",
                "offer-popup-handling",
                new ActionElement("LimitedOfferContext", "OnDismiss", BankLimited),
                "single-time-offer-confirm",
                new[] { BastionScreen }),
            new PopupClassification(
                "single-time-offer-confirm",
                PopupFamily.Offer,
                "single-time offer confirm",
                "offer-popup-handling",
                new ActionElement("LimitedOfferContext", "OnConfirmClose", BankLimited),
                null,
                new[] { BastionScreen }),
            new PopupClassification(
                "battle-review",
                PopupFamily.BattleReview,
                "battle review stage one",
                "battle-review-handling",
                new ActionElement("BattleFinishDialogState", "OnResults", BattleFinishDialog),
                "battle-review-rewards",
                new[] { BattleFinishScreen }),
            new PopupClassification(
                "battle-review-rewards",
                PopupFamily.BattleReview,
                "battle review stage two",
                "battle-review-handling",
                new ActionElement("BattleFinishDialogState", "OnClose", BattleFinishDialog),
                null,
                new[] { BattleFinishScreen }),
        },
        ArenaScreens);
}
