using System.Globalization;

namespace ZentaTia.Engine;

/// <summary>
/// The exact <c>message</c> strings the engine's HTTP error bodies carry, kept
/// in one place so they can be read against CONTRACT.md section 4. Every
/// builder routes its echoed request token through
/// <see cref="ErrorMessages.Truncate" />: these carry text decoded off the
/// <b>wire</b>, and an enormous path would otherwise be echoed back whole.
/// </summary>
public static class ServeMessages
{
    /// <summary>The <c>message</c> for any path that is not an endpoint of this engine.</summary>
    public const string NoSuchEndpoint =
        "<method> <path> is not an endpoint; this engine serves its own "
        + "/api/clients/<pid>/state.";

    /// <summary>
    /// The 405 message for a method other than GET on a valid route.
    /// </summary>
    public static string MethodNotAllowed(string method, string path) =>
        ErrorMessages.Truncate(method) + " " + ErrorMessages.Truncate(path) + " is not supported; use GET.";

    /// <summary>The message for pid text that does not satisfy the section 4 grammar.</summary>
    public static string BadPid(string pidText) =>
        ErrorMessages.Truncate(pidText) + " is not a process id per the section 4 grammar: digits only, no sign, "
        + "no whitespace, no leading zeros, within 1..2147483647.";

    /// <summary>The <c>wrong_process</c> message for a pid this engine does not serve.</summary>
    public static string NotOwned(int requested, int bound) =>
        $"PID {requested} is not served by this engine; it serves PID {bound}. "
        + "Point the poll at the pid whose engine you spawned.";

    /// <summary>The 409 <c>client_gone</c> message.</summary>
    public static string ClientGone(int pid) =>
        $"Client PID {pid} is gone: the Raid process has exited or its lifetime "
        + "changed. This engine tears down; the tab will be removed by the scan.";

    /// <summary>
    /// The 409 <c>client_unsupported</c> message for the refused 32-bit branch
    /// — section 4's "not an x64 (AMD64) Raid process" made a message.
    /// </summary>
    public static string MachineTypeRefused(int pid) =>
        $"PID {pid} is not an x64 (AMD64) Raid process; ZentaTia is Windows x64 only and refuses 32-bit targets.";

    /// <summary>The 500 <c>internal</c> message: "while handling &lt;method&gt; &lt;path&gt;: &lt;exception text&gt;".</summary>
    public static string Internal(string method, string path, string detail) =>
        $"Engine error while handling {ErrorMessages.Truncate(method)} {ErrorMessages.Truncate(path)}: "
        + $"{ErrorMessages.Truncate(detail)}.";
}

/// <summary>The CONTRACT.md section 4 digit grammar for a pid. A non-empty ASCII digit run with no leading zero, in the C# <c>Int32</c> band.</summary>
public static class PidGrammar
{
    /// <summary>
    /// <c>true</c> when <paramref name="text" /> is grammar-valid, written to
    /// <paramref name="pid" />. The text is parsed with
    /// <see cref="int.TryParse(string, NumberStyles, IFormatProvider, out int)" /> and
    /// <see cref="NumberStyles.None" />, so signs and whitespace are refused; a leading
    /// zero and values below 1 are refused as well.
    /// </summary>
    public static bool TryParse(string? text, out int pid)
    {
        // The out value must be set before the early return, so a refusal from the first check
        // leaves the pid at 0.
        pid = 0;
        // This runs before parsing because NumberStyles.None would read "007" as 7, so a leading
        // zero has to be refused as text. A lone "0" ends here too, and empty or null text never
        // reaches the parser.
        if (text is null || text.Length == 0 || text[0] == '0') return false;
        // NumberStyles.None accepts only the digits 0 to 9, so a sign, whitespace or group
        // separator fails here. Text above 2147483647, such as "2147483648", overflows and also
        // returns false, which keeps the upper end of the band.
        if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out pid)) return false;

        // The lower bound of 1 is stated here so the accepted range matches the grammar text in
        // BadPid.
        return pid >= 1;
    }
}
