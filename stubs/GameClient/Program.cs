// A stand-in for the game client (Raid.exe) and the helper injected into it, which can't be had
// here. One process plays both, because the engine keys both the channel objects and the memory
// reads by the same pid. It reads one JSON state file (GameState), lays the state's classes out in
// its own memory (ClassMetadata, NativeLayout), creates the channel objects under its own pid,
// prints "STUB_READY <pid>" and answers the engine's requests from the state until SIGTERM or
// SIGINT. It plays no game: its replies only keep consistent with its state.
//
//   stubs/GameClient/bin/.../Raid.exe <state.json>

using System.Runtime.InteropServices;
using System.Text.Json;
using ZentaTia.Stubs.GameClient;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Raid.exe <state.json>");
    return 2;
}

GameState state;
try
{
    state = GameState.Load(args[0]);
}
catch (Exception unreadable) when (unreadable is IOException or UnauthorizedAccessException or JsonException)
{
    Console.Error.WriteLine($"stand-in: the state file cannot be read: {unreadable.Message}");
    return 2;
}

// Lets a sibling process read this one's memory where Yama's ptrace scope would forbid it.
if (OperatingSystem.IsLinux()) Native.prctl(Native.PrSetPtracer, nuint.MaxValue, 0, 0, 0);

_ = new StandInMemory(state);
var commands = new CommandTable();
SessionCommands.Register(commands, state);
MetadataCommands.Register(commands, state, new ClassMetadata(state, new NativeLayout()));
ScreenCommands.Register(commands, state);
QuestCommands.Register(commands, state);
DemonLordCommands.Register(commands, state);
RewardCommands.Register(commands, state);
DoomTowerCommands.Register(commands, state);
ArenaCommands.Register(commands, state);
GrimForestCommands.Register(commands, state);
AdvancedCommands.Register(commands, state);
CampaignModesCommands.Register(commands, state);

using var stop = new CancellationTokenSource();
void Stop(PosixSignalContext signal)
{
    signal.Cancel = true;
    stop.Cancel();
}
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var host = new ChannelHost();
host.Arm();
Console.WriteLine($"STUB_READY {Environment.ProcessId}");
host.Serve(commands, stop.Token);
return 0;

internal static partial class Native
{
    public const int PrSetPtracer = 0x59616d61;

    [LibraryImport("libc")]
    public static partial int prctl(int option, nuint arg2, nuint arg3, nuint arg4, nuint arg5);
}
