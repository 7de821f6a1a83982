/*
 * Record pairing a popup key with its family, dismissing element, follow-up popup and permitted
 * screens.
 */
namespace ZentaTia.Engine;

using System.Collections.Generic;

public sealed record PopupClassification(
    string Popup,
    PopupFamily Family,
    string Label,
    string Capability,
    ActionElement Element,
    string? SettledPopup,
    IReadOnlyList<string> Screens);
