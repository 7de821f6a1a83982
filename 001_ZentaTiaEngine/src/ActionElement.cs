namespace ZentaTia.Engine;

/// <summary>A method element the helper activates: class, method name and an optional namespace.</summary>
public sealed record ActionElement(string Class, string Name, string? Namespc = null);

/// <summary>One metadata element a capability is gated on. For a class, Name repeats the class name.</summary>
public sealed record ResolutionElement(ResolutionKind Kind, string Class, string Name, string? Namespc = null);

public enum ResolutionKind
{
    Class,
    Field,
    Method,
}

public static class ResolutionKindNames
{
    /// <summary>The wire spelling of the kind: "class", "field" or "method".</summary>
    public static string ToContractName(this ResolutionKind kind) => kind switch
    {
        ResolutionKind.Class => "class",
        ResolutionKind.Field => "field",
        ResolutionKind.Method => "method",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };
}
