/*
 * Builds a fixed list of class, method and field elements for the live-arena draft wrapper,
 * resolves each one through an EngineChannel, and then asks the channel's gate about the whole
 * capability. Every element is resolved even after one fails, so the report has a row per element.
 * The report's code and message come from the first failed element, or from the gate when no
 * element failed. Render and FindRow format an element or look up a gate entry.
 */
namespace ZentaTia.Engine;

/// <summary>Draft read-only capability declaration and all-members error report.</summary>
public static class DraftCapabilities
{
    public const string Read = "live-arena-draft-read";
    public const string LiveArenaNamespace = "Client.Model.Gameplay.LiveArena";
    private const string Wrapper = "LiveArenaWrapper";
    private const string Draft = "LiveArenaDraftWrapper";

    /// <summary>
    /// Produces the two classes and the get_Draft method, then one field per DraftStateFields entry
    /// in listed order, giving 3 + 11 = 14 elements.
    /// </summary>
    static ResolutionElement[] BuildReadSet()
    {
        var s = new List<ResolutionElement>
        {
            new(ResolutionKind.Class, Wrapper, Wrapper, LiveArenaNamespace),
            new(ResolutionKind.Class, Draft, Draft, LiveArenaNamespace),
            new(ResolutionKind.Method, Wrapper, "get_Draft", LiveArenaNamespace),
        };
        foreach (var field in DraftStateFields) s.Add(new(ResolutionKind.Field, Draft, field, LiveArenaNamespace));
        return s.ToArray();
    }
    public static IReadOnlyList<string> DraftStateFields { get; } = new[] {
        "<UserIdTurn>k__BackingField","<Phase>k__BackingField","<FinishTurnTime>k__BackingField","<LastRevision>k__BackingField",
        "<PlayerSelectedHeroes>k__BackingField","<EnemySelectedHeroes>k__BackingField","<PlayerBlockedSlotIndex>k__BackingField",
        "<EnemyBlockedSlotIndex>k__BackingField","<BestEnemyBlockedSlotIndex>k__BackingField",
        "<PlayerLeaderSlotIndex>k__BackingField","<EnemyLeaderSlotIndex>k__BackingField"};
    /// <summary>
    /// Static initializers run in textual order, so DraftStateFields is already set when
    /// BuildReadSet reads it; moving this property above it would make that loop see null.
    /// </summary>
    public static IReadOnlyList<ResolutionElement> ReadSet { get; } = BuildReadSet();

    public static DraftCapabilityReport EvaluateDeclared(EngineChannel channel) => Evaluate(channel, Read, ReadSet);

    public static DraftCapabilityReport Evaluate(EngineChannel channel, string capability,
        IReadOnlyList<ResolutionElement> elements)
    {
        var rows = new List<DraftMemberValidation>(elements.Count);
        DraftMemberValidation? first = null;
        foreach (var element in elements)
        {
            var row = ResolveMember(channel, element);
            rows.Add(row);
            // Only the earliest failing row is kept; once set, later failures do not replace it.
            first ??= row.Validated ? null : row;
        }
        string? code = first?.Code;
        string? message = first?.Message;
        bool gate;
        // The gate is asked even when a member already failed, so its code and message are used
        // only if no member supplied one.
        try { gate = channel.GateEvaluate(capability, elements); }
        catch (ChannelException exception) when (exception.RequestId.HasValue && !exception.ClosesChannel)
        { gate = false; code ??= exception.Code; message ??= exception.Message; }
        // The capability counts as available only when the gate passes and every element resolved.
        return new DraftCapabilityReport(capability, rows, gate && first is null, code, message);
    }

    static DraftMemberValidation ResolveMember(EngineChannel channel, ResolutionElement element)
    {
        try
        {
            switch (element.Kind)
            {
                // A null namespace becomes an empty string for classes, while fields and methods
                // pass it through unchanged.
                case ResolutionKind.Class: channel.ResolveClass(element.Name, element.Namespc ?? ""); break;
                case ResolutionKind.Field: channel.ResolveField(element.Class, element.Name, element.Namespc); break;
                // Any kind other than Class or Field is resolved as a method.
                default: channel.ResolveMethod(element.Class, element.Name, element.Namespc); break;
            }
            return new(element, true, null, null);
        }
        catch (ChannelException exception) when (exception.RequestId.HasValue && !exception.ClosesChannel)
        { return new(element, false, exception.Code, exception.Message); }
    }

    /// <summary>
    /// Returns the first entry whose capability matches exactly, or null when none does.
    /// </summary>
    public static EngineChannel.ActionGateEntry? FindRow(
        IReadOnlyList<EngineChannel.ActionGateEntry> report, string capability)
        => report.FirstOrDefault(entry => entry.Capability == capability);

    /// <summary>
    /// Kinds other than Class and Field are labelled as a method, matching the fallback in
    /// ResolveMember.
    /// </summary>
    public static string Render(ResolutionElement element) => element.Kind switch
    {
        ResolutionKind.Class => ErrorMessages.Element("class", element.Class, element.Name, element.Namespc),
        ResolutionKind.Field => ErrorMessages.Element("field", element.Class, element.Name, element.Namespc),
        _ => ErrorMessages.Element("method", element.Class, element.Name, element.Namespc),
    };
}
