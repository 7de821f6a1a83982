namespace ZentaTia.Engine;

using System;
using System.Linq;

/// <summary>
/// Classifies observed popups against the declared policy table and decides
/// whether the declared dismissal may run now. Unknown popups, and popups
/// seen on a screen they are not declared for, are never dismissed.
/// </summary>
public sealed class PopupPolicy : IPopupPolicySeam
{
    private readonly PopupPolicyTable _table;

    public PopupPolicy(PopupPolicyTable table)
    {
        this._table = table;
    }

    public static PopupPolicy Declared() => new(PopupPolicyTable.Declared());

    public PopupPolicyTable Table => this._table;

    /// <summary>
    /// The order of checks decides the reported reason: unclassified, then arena mismatch, then
    /// undeclared screen. The arena check comes first, so it blocks a review even if a supplied
    /// table declares an arena screen for it.
    /// </summary>
    public PopupDecision Decide(EngineChannel.ObservedState observed)
    {
        // No popup showing means nothing to do, and it is not a block.
        if (observed.Popup == null)
        {
            return PopupDecision.None;
        }

        var classification = this._table.Find(observed.Popup);
        if (classification == null)
        {
            return PopupDecision.Block(
                "POPUP_UNCLASSIFIED",
                "Popup unclassified: a popup is showing that matches no validated classification on this build; it was left untouched and dependent actions stay blocked.");
        }

        // The arena-mode screens never show the battle review window in
        // the background. A review popup reporting over an arena mode screen
        // is a mismatch — blocked, its element never run.
        if (classification.Family == PopupFamily.BattleReview
            && this._table.IsArenaMode(observed.Screen))
        {
            return PopupDecision.Block(
                "POPUP_SCREEN_MISMATCH",
                ErrorMessages.PopupScreenMismatch(
                    observed.Popup,
                    observed.Screen,
                    "arena modes never show the background battle review window"));
        }

        // An empty Screens list blocks the popup on every screen.
        if (!classification.Screens.Contains(observed.Screen, StringComparer.Ordinal))
        {
            return PopupDecision.Block(
                "POPUP_SCREEN_MISMATCH",
                ErrorMessages.PopupScreenMismatch(
                    observed.Popup,
                    observed.Screen,
                    ErrorMessages.PopupDeclaredScreens(classification.Screens)));
        }

        // Reached only when the popup is classified and seen on one of its declared screens.
        return PopupDecision.Dismiss(classification.Capability, classification.Element, observed.Screen, classification.SettledPopup);
    }
}
