namespace ZentaTia.Engine;

/// <summary>
/// The channel object names for a game process, built from a fixed prefix and the resolved PID.
/// </summary>
public static class ChannelNames
{
    /// <summary>
    /// Every name embeds the PID, so each game process gets its own set: PID 4120 gives
    /// "ZentaTia.Ch.4120.cmd".
    /// </summary>
    private const string Prefix = "ZentaTia.Ch";

    public static string Cmd(int pid) => $"{Prefix}.{pid}.cmd";

    public static string Rsp(int pid) => $"{Prefix}.{pid}.rsp";

    public static string Ready(int pid) => $"{Prefix}.{pid}.ready";

    public static string CmdWake(int pid) => $"{Prefix}.{pid}.cmd.wake";

    public static string RspWake(int pid) => $"{Prefix}.{pid}.rsp.wake";

    public static string Attach(int pid) => $"{Prefix}.{pid}.attach";
}
