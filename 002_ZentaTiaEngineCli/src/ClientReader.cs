using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>Layouts of the one build whose readers some jobs are written for.</summary>
internal static class ClientReader
{
    internal const string Raid1200Sha256 = "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db";

    /// <summary>
    /// That build's manifest, layouts/raid-1200-manifest.json deployed beside the program and
    /// validated against its digest. Without it the read is unavailable (IOException).
    /// </summary>
    internal static LayoutManifest Raid1200Layout
    {
        get
        {
            var (manifest, failure) = ArenaManifestLeg.TryLoad("raid-1200-manifest.json", Raid1200Sha256);
            return manifest ?? throw new IOException(failure);
        }
    }
}
