using System.Text.Json;

namespace ZentaTia.Engine;

/// <summary>
/// A minimal view of a reply frame: enough for the caller to tell
/// accepted-vs-rejected (<see cref="ErrCode"/>) and to forward the
/// opaque per-op payload (<see cref="Payload"/>) without the protocol
/// layer knowing any per-op shape.
/// </summary>
public sealed record ReplyFrame(
    long Id,
    bool Ok,
    string ErrCode,
    string ErrMessage,
    JsonElement? Payload)
{
    /// <summary>
    /// Kept out of the constructor, so it stays null unless an initializer sets it.
    /// </summary>
    public (long, long)? RewardGear { get; init; }
}
