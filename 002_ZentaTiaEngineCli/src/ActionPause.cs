namespace ZentaTia.Engine.Cli;

/// <summary>
/// The desktop's pause of one account's automation: a marker file <c>{accountId}.pause</c> in the
/// desktop action directory. Actions check it before each effect, so removing the file resumes.
/// </summary>
internal static class ActionPause
{
    internal static string Directory { get; } = Path.Combine(Path.GetTempPath(), "zentatia-desktop-actions");

    internal static bool Requested(long accountId) => File.Exists(Path.Combine(Directory, accountId + ".pause"));
}
