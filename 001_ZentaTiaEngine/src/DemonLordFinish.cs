/*
 * Scans view identities for the finish overlay, counting a view only when its State and Visibility
 * both equal 1.
 */
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

public static class DemonLordFinish
{
    public const string ContextClass = "QuickBattleFinishAllianceBossOverlayContext";

    public static bool IsVisible(IReadOnlyList<ViewIdentity> views) =>
        views is not null && views.Any(view =>
            view.ContextClass == ContextClass && view.State == 1 && view.Visibility == 1);

    /// <summary>
    /// True only when that overlay and the hero-selection dialog context are both showing at once.
    /// </summary>
    public static bool CanReturn(IReadOnlyList<ViewIdentity> views) =>
        IsVisible(views) && views.Any(view =>
            view.ContextClass == "HeroesSelectionAllianceBossDialogContext"
            && view.State == 1 && view.Visibility == 1);
}
