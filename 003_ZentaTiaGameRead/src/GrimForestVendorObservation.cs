/*
 * Immutable snapshot holding HUD visibility, the offers, and optional chest and curio details.
 */
using System.Collections.Generic;

namespace ZentaTia.GameRead;

public sealed record GrimForestVendorObservation(
    bool HudVisible,
    IReadOnlyList<GrimForestVendorOffer> Offers,
    GrimForestVendorDetails? Chest,
    GrimForestVendorDetails? Curio);
