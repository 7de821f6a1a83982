/*
 * Handles four squad-gear commands chosen by args[0]: inspect, capture, preflight and validate.
 * Run checks the argument count and values, calls the matching SquadGearReader method, writes the
 * result to stdout as camel-case JSON and returns 0. Bad arguments print a usage line for the
 * command and return 2. The listed IO, JSON, argument and parse failures print a coded message to
 * stderr and return 3. Preflight and validate read their member array from stdin through
 * ReadMembers, and capture parses its hero ids through ParseHeroIds.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// Read-only squad equipment commands. Raw schema-owned JSON is emitted on
/// stdout; diagnostics never reveal raw game state.
/// </summary>
public static class SquadGearCli
{
    /// <summary>
    /// Upper stdin bound that keeps an oversized stream a bounded read failure.
    /// </summary>
    private const int MaxPreflightChars = 327_680;

    /// <summary>
    /// Shared by input and output: stdin JSON must use camel-case names, and an unknown property
    /// raises JsonException, which Run turns into exit code 3.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    public static int Run(string[] args)
    {
        var command = args[0];
        // Preflight takes 3 arguments and the others take 4, the account id must be positive, and
        // validate's fourth argument must be "full" or "farming"; any other command name is
        // handled as capture, both here and in the switches below.
        if (args.Length != (command == "--squad-gear-preflight" ? 3 : 4) ||
            !PidGrammar.TryParse(args[1], out var pid) ||
            !long.TryParse(args[2], out var accountId) ||
            accountId <= 0 ||
            command == "--squad-gear-validate" &&
            args[3] is not ("full" or "farming"))
        {
            Console.Error.WriteLine(
                command == "--squad-gear-preflight"
                    ? "Usage: --squad-gear-preflight <pid> <accountId> (JSON member array on stdin)"
                    : command == "--squad-gear-validate"
                        ? "Usage: --squad-gear-validate <pid> <accountId> <full|farming> " +
                          "(JSON member array on stdin)"
                        : command == "--squad-gear-inspect"
                            ? "Usage: --squad-gear-inspect <pid> <accountId> <area>"
                            : "Usage: --squad-gear-capture <pid> <accountId> <comma-separated-heroIds>");
            return 2;
        }

        try
        {
            object result = command switch
            {
                "--squad-gear-inspect" => SquadGearReader.Teams(pid, accountId, args[3]),
                "--squad-gear-preflight" => SquadGearReader.Preflight(
                    pid, accountId, ReadMembers()),
                "--squad-gear-validate" => SquadGearReader.Validate(
                    pid, accountId, ReadMembers(), args[3] == "full"),
                _ => SquadGearReader.Capture(
                    pid,
                    accountId,
                    ParseHeroIds(args[3]))
            };
            Console.WriteLine(JsonSerializer.Serialize(result, Json));
            return 0;
        }
        catch (Exception ex) when (ex is IOException or JsonException or
                                       InvalidOperationException or ArgumentException or
                                       Win32Exception or OverflowException)
        {
            // Inspect and capture failures share the capture code.
            var code = command switch
            {
                "--squad-gear-preflight" => "SQUAD_GEAR_PREFLIGHT_FAILED",
                "--squad-gear-validate" => "SQUAD_GEAR_VALIDATION_FAILED",
                _ => "SQUAD_GEAR_CAPTURE_FAILED"
            };
            Console.Error.WriteLine(code + ": " + ex.Message);
            return 3;
        }
    }

    private static SquadGearMember[] ReadMembers()
    {
        // The buffer is one char larger than the bound, so a stream that fills it completely is
        // provably too long: a 327,681-char read is rejected, while 327,680 chars pass.
        var chars = new char[MaxPreflightChars + 1];
        var count = Console.In.ReadBlock(chars, 0, chars.Length);
        if (count > MaxPreflightChars)
        {
            throw new IOException("SQUAD_GEAR_INVALID: preflight JSON exceeds its size bound.");
        }

        // A literal JSON null deserializes to null and is rejected like a missing array.
        return JsonSerializer.Deserialize<SquadGearMember[]>(chars.AsSpan(..count), Json) ??
               throw new IOException("SQUAD_GEAR_INVALID: require a JSON member array.");
    }

    private static int[] ParseHeroIds(string input)
    {
        var parts = input.Split(',');
        // "12,7" is accepted, while "12,,7", "0", "-3" and any list longer than 2048 ids are
        // rejected.
        if (parts.Length is < 1 or > 2048 || parts.Any(part =>
                !int.TryParse(part, out var parsed) || parsed <= 0))
        {
            throw new IOException(
                "SQUAD_GEAR_INVALID: require a bounded list of comma-separated positive hero IDs.");
        }

        // int.Parse cannot fail here, because every part passed TryParse above.
        return parts.Select(int.Parse).ToArray();
    }
}
