namespace ZentaTia.Engine;

/// <summary>One capability of the engine's action-gate report; a disabled one carries its named cause.</summary>
public sealed record ActionGateCapability(string Capability, bool Enabled, ActionGateCause? Cause);

/// <summary>The machine code and human sentence the engine gave for a disabled capability.</summary>
public sealed record ActionGateCause(string? Code, string? Message);

/// <summary>A capability that toggled <see cref="ActionGateMonitor.FlapThreshold"/> or more times within the window.</summary>
public sealed record ActionGateFlap(string Capability, int Transitions, int WindowSeconds, string Code, string Message);

/// <summary>The sentences of the action-gate readings.</summary>
public static class ActionGateMessages
{
    public static string Unavailable(int pid, string reason) =>
        $"The action gate of PID {pid} is unavailable: {reason}; readiness is unknown, not \"nothing is gated\".";

    public static string Flap(string capability, int transitions, int windowSeconds) =>
        $"Capability '{ErrorMessages.Truncate(capability)}' toggled {transitions} times within {windowSeconds} s; dependent actions are not trusted until it settles.";
}
