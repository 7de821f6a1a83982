namespace ZentaTia.GameRead;

using System.Text.Json;

/// <summary>
/// Pointer-chain offsets and class/method/field names for one GameAssembly build.
/// Loaded from a candidate layouts file; absent entries make the layout unsupported.
/// </summary>
public sealed class LayoutManifest
{
    private static readonly object LoadCacheLock = new();
    private static (string Path, long Length, DateTime LastWriteUtc, LayoutManifest Manifest)? LoadCache;

    private readonly IReadOnlyDictionary<string, long> offsets;
    private readonly IReadOnlyDictionary<string, string> names;
    private string? gameAssemblySha256;
    internal LayoutManifest(
        IReadOnlyDictionary<string, long> offsets, IReadOnlyDictionary<string, string> names)
    { this.offsets = offsets; this.names = names; }

    /// <summary>Builds a manifest in memory (tests and in-process tooling).</summary>
    public static LayoutManifest FromTables(
        IReadOnlyDictionary<string, long> offsets, IReadOnlyDictionary<string, string> names,
        string? gameAssemblySha256 = null)
        => new(offsets, names) { gameAssemblySha256 = gameAssemblySha256 };

    /// <summary>Candidate layout paths, most preferred first.</summary>
    public static string[] CandidatePaths(string? explicitPath) => explicitPath is not null
        ? new[] { explicitPath }
        : new[]
        {
            Path.Combine(AppContext.BaseDirectory, "layouts", "arena-manifest.json"),
            Path.Combine(Directory.GetCurrentDirectory(), "layouts", "arena-manifest.json"),
        };

    public static LayoutManifest LoadCached(string path)
    {
        // Normalizing to a full path lets relative spellings of one file share the cache entry,
        // and the path compare below ignores case.
        string full = Path.GetFullPath(path);
        var info = new FileInfo(full);
        // Cached by full path, file length, and last write time.
        if (!info.Exists)
            throw new FileNotFoundException($"Could not find file '{full}'.", full);
        // Length and write time are taken before parsing. A file rewritten during Load is cached
        // under the older stamp, and the next call sees a new stamp and reloads.
        long length = info.Length;
        DateTime lastWriteUtc = info.LastWriteTimeUtc;
        // The lock is released before Load, so two callers can both parse the file, and the last
        // one to store wins. The cache holds a single entry, so loading another path evicts it.
        lock (LoadCacheLock)
            if (LoadCache is { } cached
                && string.Equals(cached.Path, full, StringComparison.OrdinalIgnoreCase)
                && cached.Length == length && cached.LastWriteUtc == lastWriteUtc)
                return cached.Manifest;
        var manifest = Load(full);
        lock (LoadCacheLock)
            LoadCache = (full, length, lastWriteUtc, manifest);
        return manifest;
    }

    /// <summary>Load a manifest file.</summary>
    public static LayoutManifest Load(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var root = doc.RootElement;
        var offsets = new Dictionary<string, long>();
        foreach (var prop in root.GetProperty("offsets").EnumerateObject())
            offsets[prop.Name] = prop.Value.GetInt64();
        var names = new Dictionary<string, string>();
        foreach (var prop in root.GetProperty("names").EnumerateObject())
            names[prop.Name] = prop.Value.GetString()
                ?? throw new IOException($"Null name for {prop.Name}.");
        // GetProperty throws when the key is absent, so every loaded manifest carries a digest.
        string digest = root.GetProperty("_validatedAgainstGameAssemblySha256").GetString()
            ?? throw new IOException("LAYOUT_IDENTITY_INVALID: expected a GameAssembly SHA-256.");
        // The digest must be exactly 64 hex characters, in either case.
        if (digest.Length != 64 || !digest.All(Uri.IsHexDigit))
            throw new IOException("LAYOUT_IDENTITY_INVALID: expected a GameAssembly SHA-256.");
        return new LayoutManifest(offsets, names) { gameAssemblySha256 = digest };
    }

    /// <summary>Reject a manifest that was not validated against the supplied dump.</summary>
    public void ValidateGameAssembly(string digest)
    {
        // A manifest built by FromTables without a digest accepts any digest. Otherwise the
        // compare ignores case, matching the hex of either case that Load admits.
        if (gameAssemblySha256 is not null
            && !gameAssemblySha256.Equals(digest, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException(
                "LAYOUT_BUILD_UNSUPPORTED: GameAssembly digest does not match the candidate layout.");
        }
    }

    /// <summary>Offset for a key, or throws when absent.</summary>
    public long O(string key) => offsets.TryGetValue(key, out long value)
        ? value : throw new IOException($"Layout not available: {key}");

    /// <summary>Offset for a key, or -1 when absent.</summary>
    public long OrMissing(string key) => offsets.TryGetValue(key, out long value) ? value : -1;

    /// <summary>True when the key has an offset or a name.</summary>
    public bool Has(string key) => offsets.ContainsKey(key) || names.ContainsKey(key);

    /// <summary>Class/method/field name, or throws when absent.</summary>
    public string C(string key) => names.TryGetValue(key, out string? value)
        ? value : throw new IOException($"Layout not available: {key}");
}
