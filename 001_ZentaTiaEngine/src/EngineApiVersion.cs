namespace ZentaTia.Engine;

/// <summary>Engine API version.</summary>
public static class EngineApiVersion
{
    /// <summary>
    /// As a const, this value is copied into callers when they are compiled.
    /// </summary>
    public const int Version = 29;
}
