/*
 * Holds a roster observation with its dictionary bounds and revision flag.
 */
using System.Buffers;

namespace ZentaTia.GameRead;

internal sealed record OwnedRosterSample(
    RosterObservation Value,
    RosterDictionaryBounds Bounds,
    bool RevisionPresent);
