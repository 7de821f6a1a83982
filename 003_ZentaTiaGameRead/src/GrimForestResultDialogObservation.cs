using System.Collections.Generic;

namespace ZentaTia.GameRead;

/// <summary>
/// One decoded view of the Foggy Forest battle finish dialog.
///
/// <see cref="Identity"/> is separate on purpose: the typed identity carries
/// its own availability and never invents a battle.
/// </summary>
public sealed record GrimForestResultDialogObservation(
    bool Available,
    string? Cause,
    int? ViewKey,
    int? ViewState,
    int? ResultType,
    string? ResultTypeName,
    GrimForestResultIdentity Identity,
    IReadOnlyList<string> Limitations);
