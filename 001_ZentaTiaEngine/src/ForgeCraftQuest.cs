using System;

namespace ZentaTia.Engine;

/// <summary>One Forge commission quest: its prototype, deadline, the specific charm it
/// asks for if any, and whether it is complete.</summary>
public sealed record ForgeCraftQuest(
    int Id,
    int Prototype,
    DateTime Deadline,
    int? SpecificCharm,
    bool Complete);
