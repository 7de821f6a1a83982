namespace ZentaTia.Engine;

public sealed class ChannelException : Exception
{
    /// <summary>
    /// RequestId can be set after construction, and it is null unless a caller sets it.
    /// </summary>
    public string Code { get; }
    public bool ClosesChannel { get; }
    public long? RequestId { get; init; }
    /// <summary>The helper answered, so the step may have taken effect.</summary>
    public bool ReplySent { get; }
    /// <summary>The fault is kept on the channel, which stays attached until disposal.</summary>
    public bool DetachRetained { get; }
    /// <summary>False when the step must not be sent again.</summary>
    public bool Retryable { get; }
    /// <summary>False when the caller must reconcile game state instead of replaying.</summary>
    public bool Recoverable { get; }

    public ChannelException(string code, string message, bool closesChannel = false, bool replySent = false,
        bool detachRetained = false, bool retryable = true, bool recoverable = true) : base(message)
    {
        Code = code;
        ClosesChannel = closesChannel;
        ReplySent = replySent;
        DetachRetained = detachRetained;
        Retryable = retryable;
        Recoverable = recoverable;
    }
}

/// <summary>A wire-form argument value with its type name, e.g. ["i32", 42].</summary>
public sealed record InvokeArgument(string Type, object? Value)
{
    public static InvokeArgument Bool(bool value) => new("bool", value);
    public static InvokeArgument I32(int value) => new("i32", value);
    public static InvokeArgument I64(long value) => new("i64", value);
    public static InvokeArgument F32(float value) => new("f32", value);
    public static InvokeArgument F64(double value) => new("f64", value);
    public static InvokeArgument Str(string value) => new("string", value);
    public static InvokeArgument Null() => new("null", null);
    public static InvokeArgument ListI32(IReadOnlyList<int> value) => new("list<i32>", value);

    /// <summary>The closed v9 vocabulary: the eight forms a foreign value may take.</summary>
    public static IReadOnlyList<string> Types { get; } =
        ["bool", "i32", "i64", "f32", "f64", "string", "null", "list<i32>"];

    /// <summary>Why this argument is outside the v9 vocabulary, or null.</summary>
    public string? InvalidReason(int index)
    {
        var notAForm = $"argument {index} is not one of the v9 forms {string.Join(", ", Types)}";
        // Type names match exactly, with no widening. An int stored under "i64" is rejected as not
        // a form.
        return Type switch
        {
            "bool" => Value is bool ? null : notAForm,
            "i32" => Value is int ? null : notAForm,
            "i64" => Value is long ? null : notAForm,
            "f32" => Value is float f
                ? (float.IsFinite(f) ? null : $"argument {index} is not a finite number")
                : notAForm,
            "f64" => Value is double d
                ? (double.IsFinite(d) ? null : $"argument {index} is not a finite number")
                : notAForm,
            // Counted in Unicode code points, not UTF-16 units.
            "string" => Value is string s
                ? (FrameJson.CountCodePoints(s) <= 4096 ? null : $"argument {index} exceeds the maximum of 4096 code points")
                : notAForm,
            "null" => Value is null ? null : notAForm,
            "list<i32>" => Value is IReadOnlyList<int> l
                ? (l.Count <= 32 ? null : $"argument {index} holds {l.Count} list items; the maximum is 32")
                : notAForm,
            _ => notAForm,
        };
    }
}
