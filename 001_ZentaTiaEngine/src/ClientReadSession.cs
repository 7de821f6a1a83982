using System.Collections.Concurrent;
using System.Security.Cryptography;
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

/// <summary>
/// What one validated read of one process generation established: the start time, the single
/// AppModel root and the build digest, plus the class metadata its locators found. Later reads of
/// the same generation reuse it instead of scanning the module again.
/// </summary>
public sealed class ClientReadSession
{
    /// <summary>File digests by full path, valid while the file's length and write time stay unchanged.</summary>
    private static readonly ConcurrentDictionary<string, (long Length, DateTime WriteUtc, string Digest)> Digests =
        new(StringComparer.Ordinal);

    public ClientReadSession(int pid, DateTime startedUtc, long anchorSlot, string digest, int anchorCandidates)
    {
        Pid = pid;
        StartedUtc = startedUtc;
        AnchorSlot = anchorSlot;
        Digest = digest;
        AnchorCandidates = anchorCandidates;
    }

    public int Pid { get; }
    public DateTime StartedUtc { get; }
    public long AnchorSlot { get; }
    public string Digest { get; }
    /// <summary>The candidate slot count of the scan that found the root.</summary>
    public int AnchorCandidates { get; }
    public ClassMetadataCache Metadata { get; } = new();

    /// <summary>The lowercase SHA-256 of the file, hashed again only when its length or write time changed.</summary>
    public string CachedDigest(string path) => DigestOf(path);

    internal static string DigestOf(string path)
    {
        var file = new FileInfo(Path.GetFullPath(path));
        long length = file.Length;
        DateTime written = file.LastWriteTimeUtc;
        if (Digests.TryGetValue(file.FullName, out var cached) && cached.Length == length && cached.WriteUtc == written)
            return cached.Digest;
        using var stream = file.OpenRead();
        var digest = Convert.ToHexStringLower(SHA256.HashData(stream));
        Digests[file.FullName] = (length, written, digest);
        return digest;
    }

    /// <summary>The root when it still resolves to the AppModel in this memory, otherwise null.</summary>
    public long? ValidAnchor(IReadMemory memory) =>
        new AccountReader(memory).IsAppModelSlot(AnchorSlot) ? AnchorSlot : null;

    internal ClientResolutionState Resolution() => new(
        Pid,
        StartedUtc,
        AnchorSlot,
        Digest,
        Metadata.Entries().Select(entry => new ClassMetadataEntry(entry.Name, entry.ExpectedNamespace, entry.Klass)).ToArray());
}

/// <summary>The validated root of one process generation, for readers that walk from it.</summary>
public sealed record ClientResolutionState(
    int Pid,
    DateTime ProcessStartedUtc,
    long AnchorSlot,
    string Digest,
    IReadOnlyList<ClassMetadataEntry> Metadata);

/// <summary>One class a locator found: its name, namespace and class address.</summary>
public sealed record ClassMetadataEntry(string Name, string Namespace, long Address);
