using ZentaTia.GameRead;

namespace ZentaTia.Engine;

/// <summary>The build admitted for actions.</summary>
public static class ActionBuild
{
    /// <summary>
    /// The GameAssembly.dll digest of the deployed Raid action profile, layouts/raid-action-profile.sha256
    /// beside the program. Empty when that file is missing, unreadable or malformed, which admits no build.
    /// </summary>
    public static string PinnedDigest => ResourceCatalog.BuildSha256;
}
