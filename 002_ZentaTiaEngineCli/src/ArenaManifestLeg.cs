using System.Text.Json;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// The deployed layout manifest (layouts/ beside the program, then under the working directory),
/// validated against the build it is for, or the sentence why there is none.
/// </summary>
internal static class ArenaManifestLeg
{
    internal static (LayoutManifest? Manifest, string? Failure) TryLoad() =>
        TryLoad("arena-manifest.json", ActionBuild.PinnedDigest);

    internal static (LayoutManifest? Manifest, string? Failure) TryLoad(string fileName, string digest)
    {
        try
        {
            string? path = LayoutManifest.CandidatePaths(null)
                .Select(candidate => Path.Combine(Path.GetDirectoryName(candidate)!, fileName))
                .FirstOrDefault(File.Exists);
            if (path is null)
                return (null, $"{CapabilityReport.ManifestDisabledPrefix} no layouts/{fileName} is deployed.");
            var manifest = LayoutManifest.LoadCached(path);
            manifest.ValidateGameAssembly(digest);
            return (manifest, null);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException
            or KeyNotFoundException or InvalidOperationException)
        {
            return (null, error.Message.StartsWith(CapabilityReport.BuildUnsupportedPrefix, StringComparison.Ordinal)
                ? error.Message
                : CapabilityReport.ManifestDisabledPrefix + " " + error.Message);
        }
    }
}
