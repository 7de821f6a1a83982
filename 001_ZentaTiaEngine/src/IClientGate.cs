namespace ZentaTia.Engine;

/// <summary>The serve loop's view of the bound client's process identity.</summary>
public interface IClientGate
{
    ServeGateState Observe();
}

public enum ServeGateState
{
    /// <summary>The bound process exited or its lifetime changed.</summary>
    Gone,
    Live,
    /// <summary>A 32-bit client, which is refused.</summary>
    NotAmd64,
}
