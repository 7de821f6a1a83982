/*
 * Carries one snapshot of an observed client process: process and window state, access rights,
 * read status, and the account, arena, quests, views and roster readings, each with its error
 * text.
 */
namespace ZentaTia.GameRead;

using System.Text.Json;

public sealed record ClientObservation(int Pid, DateTime? StartedUtc, string ImagePath, string ProductVersion,
    bool Foreground, bool Minimized, bool WindowVisible, bool QueryLimitedAllowed, bool ReadMemoryAllowed,
    string Status, string Detail, string GameAssemblySha256, int AnchorCandidates, int ValidRoots,
    AccountState Account, ArenaObservation Arena, string QuestsError, QuestsObservation Quests,
    string ViewsError, IReadOnlyList<ViewIdentity> Views, IReadOnlyList<ReadCapability> Capabilities,
    IReadOnlyList<ModuleInfo> Modules)
{
    /// <summary>
    /// JsonRequired makes deserialization fail when RosterError or Roster is missing from the JSON.
    /// The initializer only applies when the record is built in code.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public string RosterError { get; init; } = "Roster was not requested for this snapshot.";
    [System.Text.Json.Serialization.JsonRequired]
    public RosterObservation Roster { get; init; }
}
