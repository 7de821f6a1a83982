using System.Collections.Generic;

namespace ZentaTia.GameRead;

/// <summary>
/// Read-only observation of Grim Forest navigation: which Bastion, map, HUD and overlay views are
/// visible, the visible contexts, and the limitations of the reading.
/// </summary>
public sealed record GrimForestNavigationObservation(
    bool Available,
    string Cause,
    string ScreenLocation,
    bool BastionVisible,
    bool BastionHudVisible,
    bool BattleModeSelectionVisible,
    int MapViewCount,
    int HudViewCount,
    int RotationExpiredOverlayCount,
    bool? RotationExpiredOverlayClosing,
    IReadOnlyList<string> VisibleContexts,
    GrimForestHudObservation Hud,
    GrimForestDeckSetupOverlayObservation DeckSetupOverlays,
    IReadOnlyList<string> Limitations)
{
    /// <summary>
    /// True only for exactly one map view; zero or several views both read as not visible, unlike
    /// the expired-rotation overlay, which counts as visible for any count above zero.
    /// </summary>
    public bool MapVisible => MapViewCount == 1;

    /// <summary>
    /// Presence of the distinct read-only expired-rotation fact in Grim Forest navigation.
    /// It neither closes the overlay nor changes navigation ownership.
    /// </summary>
    public bool RotationExpiredOverlayVisible => RotationExpiredOverlayCount > 0;
}
