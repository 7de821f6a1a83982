/*
 * Builds a quest observation from a reader snapshot, converting each quest state.
 */
namespace ZentaTia.GameRead;

public sealed record QuestsObservation(
    int TotalCount,
    IReadOnlyList<QuestStateObservation> Quests)
{
    public static QuestsObservation FromReader(QuestsSnapshot snapshot)
    {
        // TotalCount is copied from the snapshot, not derived from the array length.
        return new QuestsObservation(
            snapshot.TotalCount,
            snapshot.Quests.Select(QuestStateObservation.FromReader).ToArray());
    }
}
