using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZentaTia.Stubs.GameClient;

/// <summary>
/// The stand-in's input, read from the JSON state file named on its command line: one account and
/// the parts of the game that the jobs read or act on. Member names are camelCase and an unknown
/// member refuses the file. Commands that act change this state. Later job families add their own
/// sections as properties in their own files (the class is partial).
/// </summary>
public sealed partial class GameState
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>The helper implementation name the hello reply carries (1..128 code points).</summary>
    public string Impl { get; set; } = "zentatia-stand-in/0.1";

    public AccountState Account { get; set; } = new();

    /// <summary>False for a build without a metadata surface: every resolution command then answers
    /// METADATA_UNAVAILABLE.</summary>
    public bool Metadata { get; set; } = true;

    /// <summary>The classes laid out in memory; the resolution commands answer from them.</summary>
    public List<ClassState> Classes { get; set; } = [];

    /// <summary>The gate registry, capability to enabled, in report order; gate_evaluate records its
    /// verdicts here.</summary>
    public Dictionary<string, bool> Gates { get; set; } = [];

    /// <summary>The action capabilities action_gate_state reports; activate_element acts only on
    /// their elements.</summary>
    public List<ActionCapabilityState> Actions { get; set; } = [];

    /// <summary>The screen showing now; null when it matches no validated screen.</summary>
    public ScreenState? Screen { get; set; }

    /// <summary>Where travel_home lands; null when no route home is recognized.</summary>
    public ScreenState? Home { get; set; }

    /// <summary>The open_view targets this build opens, each with the screen it lands on.</summary>
    public Dictionary<string, string> Views { get; set; } = [];

    /// <summary>The Live Arena draft snapshot payload as read_draft_snapshot reports it; null when
    /// it is unavailable.</summary>
    public JsonElement? Draft { get; set; }

    public static GameState Load(string path) =>
        JsonSerializer.Deserialize<GameState>(File.ReadAllText(path), Options)
        ?? throw new JsonException($"state file '{path}' holds null");
}

public sealed partial class AccountState
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public int Level { get; set; }

    /// <summary>Resource id to amount (1 energy, 2 silver, 4 gems ...).</summary>
    public Dictionary<int, double> Resources { get; set; } = [];
}

public sealed class ClassState
{
    public string Name { get; set; } = "";
    public string Namespace { get; set; } = "";

    /// <summary>The parent class's name, laid at +0x58 when the state holds that class.</summary>
    public string? Parent { get; set; }

    /// <summary>Instance field offsets; null for a field whose manifest value this build lacks.</summary>
    public Dictionary<string, long?> Fields { get; set; } = [];

    public Dictionary<string, MethodState> Methods { get; set; } = [];

    /// <summary>Static fields, laid 8 bytes apart in the class's statics block.</summary>
    public Dictionary<string, WireValue> Statics { get; set; } = [];
}

public sealed class MethodState
{
    /// <summary>Parameter wire types (bool, i32, i64, f32, f64, string, list&lt;i32&gt;).</summary>
    public List<string> Parameters { get; set; } = [];

    /// <summary>What invoke_method returns; null for void.</summary>
    public WireValue? Returns { get; set; }
}

/// <summary>A typed value as it travels: type bool, i32, i64, f32, f64, string or null, and its value
/// (absent for null).</summary>
public sealed class WireValue
{
    public string Type { get; set; } = "";
    public JsonElement? Value { get; set; }
}

public sealed class ActionCapabilityState
{
    public string Capability { get; set; } = "";
    public bool Enabled { get; set; }

    /// <summary>Why the capability is disabled; null when enabled.</summary>
    public CauseState? Cause { get; set; }

    public List<ElementState> Elements { get; set; } = [];
}

public sealed class CauseState
{
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>A method element an action activates, and the screen it lands on (null: stays).</summary>
public sealed class ElementState
{
    public string Class { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Namespace { get; set; }
    public ScreenState? Lands { get; set; }
}

public sealed class ScreenState
{
    public string Screen { get; set; } = "";
    public string? Popup { get; set; }
}
