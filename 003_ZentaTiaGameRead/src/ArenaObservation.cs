/*
 * Immutable records hold arena read results, each beside its own error string, and a view's
 * identity, shaped for System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace ZentaTia.GameRead;

public sealed record ArenaObservation(
    string ClassicError,
    ArenaListSnapshot Classic,
    string TagError,
    ArenaListSnapshot Tag,
    string SquadsError,
    TagSquads Squads,
    string DraftError,
    LiveDraft Draft,
    string FinishError,
    BattleFinish Finish)
{
    /// <summary>
    /// JsonRequired makes deserialization throw when this key is missing from the JSON.
    /// </summary>
    [JsonRequired]
    public LiveArenaLobby LiveLobby { get; init; }

    [JsonRequired]
    public string LiveLobbyError { get; init; }

    [JsonRequired]
    public LiveArenaMatchObservation LiveMatch { get; init; }

    [JsonRequired]
    public string LiveMatchError { get; init; }
}

public sealed record ViewIdentity(
    int Key,
    int State,
    int Visibility,
    string ContextClass)
{
    /// <summary>
    /// Required yet nullable, so the key must appear but its value may be null.
    /// </summary>
    [JsonRequired]
    public int? GrimForestChestRewardType { get; init; }
}
