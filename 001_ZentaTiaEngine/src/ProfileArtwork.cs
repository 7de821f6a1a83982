using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZentaTia.Engine;

/// <summary>Bounded profile image plus its hit key.</summary>
/// <param name="Status"><c>image</c>, <c>cached</c>, <c>absent</c>, or <c>unavailable</c>.</param>
/// <param name="Key">Hit key, omitted for absent/unavailable.</param>
/// <param name="Png">Bounded PNG bytes, present only for a fresh <c>image</c>.</param>
internal sealed record ProfileImage(string Status, string? Key = null, byte[]? Png = null);

/// <summary>
/// Profile sprite lookup and bounded PNG decode.  Bundles are selected by
/// family and by the newest revision not after the game version; each bundle
/// is indexed once in memory, so a later request only pays for decoding the
/// one sprite it names.
/// </summary>
internal sealed class ProfileArtwork
{
    // Family revisions are an exact release suffix; unrelated X.Y names do not
    // enter the candidate set.
    private static readonly Regex Family = new(
        "^(HeroAvatars(?:Local)?(?:_[0-9]+)?|FuseAvatarsLocal|UserAvatarFrames)_([0-9]+\\.[0-9]+\\.[0-9]+)$",
        RegexOptions.CultureInvariant);
    private const int MaxBundle = 16 * 1024 * 1024;
    private const string FusionAvatars = "FuseAvatarsLocal";

    // Candidate bundle paths for one artwork family.  Each family is
    // represented by its newest revision not after the given version.
    private static IEnumerable<string> Sources(string build, Version version, bool frames,
        bool includeFusionAvatars = false)
    {
        List<(string Family, Version Release, string Path)> candidates = [];
        string resources = Path.Combine(Path.GetDirectoryName(build)!, "resources");
        string localPattern = frames ? "UserAvatarFrames_*" : "HeroAvatars_*";
        if (Directory.Exists(resources))
            foreach (string directory in Directory.EnumerateDirectories(resources, localPattern))
                Offer(Path.GetFileName(directory), directory);

        string streaming = Path.Combine(build, "Raid_Data", "StreamingAssets", "AssetBundles");
        if (!frames && Directory.Exists(streaming))
        {
            IEnumerable<string> avatarFamilies = Directory.EnumerateDirectories(
                streaming, "HeroAvatarsLocal*");
            if (includeFusionAvatars)
                avatarFamilies = avatarFamilies.Concat(Directory.EnumerateDirectories(
                    streaming, FusionAvatars));
            // Only files named after their family folder plus "_" are offered; other bundles under
            // the folder are ignored.
            foreach (string directory in avatarFamilies)
                foreach (string file in Directory.EnumerateFiles(
                    directory, "*.unity3d",
                    new EnumerationOptions
                    {
                        RecurseSubdirectories = true,
                        // Atlas files sit nested under the family folder; the
                        // depth cap bounds a hostile tree and reparse points
                        // are skipped.
                        MaxRecursionDepth = 3,
                        AttributesToSkip = FileAttributes.ReparsePoint,
                    }))
                    if (Path.GetFileName(file).StartsWith(
                        Path.GetFileName(directory) + "_", StringComparison.Ordinal))
                        Offer(Path.GetFileNameWithoutExtension(file), file);
        }

        // Callers take the first bundle with a match, so this order picks the winner: the fusion
        // family sorts last (false before true), then families with the newer release, then
        // ordinal name so ties stay stable.
        foreach (IGrouping<string, (string Family, Version Release, string Path)> group in candidates
            .GroupBy(candidate => candidate.Family)
            .OrderBy(group => group.Key == FusionAvatars) // playable set first
            .ThenByDescending(group => group.Max(candidate => candidate.Release))
            .ThenBy(group => group.Key, StringComparer.Ordinal))
        {
            Version latest = group.Max(candidate => candidate.Release);
            foreach ((string _, Version _, string path) in group.Where(candidate =>
                candidate.Release == latest))
            {
                if (File.Exists(path)) { yield return path; continue; }
                string[] data = Directory.EnumerateDirectories(path)
                    .Select(directory => Path.Combine(directory, "__data"))
                    .Where(File.Exists).Take(2).ToArray();
                // Two revision folders that each hold __data throw out of the enumeration; Resolve
                // then reports unavailable, and the portrait walk stops with what it already has.
                if (data.Length > 1)
                    throw new InvalidDataException("Ambiguous profile bundle revision.");
                // A folder with no __data contributes nothing, and older revisions of that family
                // are not tried.
                if (data.Length == 1)
                    yield return data[0];
            }
        }

        void Offer(string name, string path)
        {
            Match match = Family.Match(name);
            // A name counts only when being UserAvatarFrames agrees with frames. Example: at game
            // version 1.2.5, releases 1.2.3 and 1.2.6 leave only 1.2.3 as a candidate.
            if (match.Success && (match.Groups[1].Value == "UserAvatarFrames") == frames
                && Version.TryParse(match.Groups[2].Value, out Version? release)
                && release <= version)
                candidates.Add((match.Groups[1].Value, release, path));
        }
    }

    private sealed record Index(string Revision, long Length, DateTime LastWriteTimeUtc,
        Dictionary<string, long> Names);
    private readonly Dictionary<string, Index> indices = [];

    // One open serves freshness, hashing and indexing; the descriptor is
    // handed back to the caller for decoding.
    private bool TryGetIndex(string path, out Index? index, out FileStream? openedStream)
    {
        openedStream = null;
        FileInfo info = new(path);
        if (!info.Exists) { index = null; return false; }
        long length = info.Length;
        // Empty files and files over 16 MiB are skipped before any stream is opened.
        if (length <= 0 || length > MaxBundle) { index = null; return false; }
        DateTime stamp = info.LastWriteTimeUtc;
        // A cache hit returns true with no stream; the decode paths then open the file themselves.
        if (indices.TryGetValue(path, out Index? cached) && cached.Length == length
            && cached.LastWriteTimeUtc == stamp) { index = cached; return true; }
        FileStream source = File.OpenRead(path);
        long actual = source.Length;
        // The length is checked again on the open handle because the file can change between the
        // stat and the open.
        if (actual <= 0 || actual > MaxBundle) { source.Dispose(); index = null; return false; }
        string revision = Convert.ToHexStringLower(SHA256.HashData(source));
        // Hashing leaves the stream at its end; this branch keeps it there and callers rewind
        // before decoding.
        if (cached is not null && revision == cached.Revision)
        {
            // mtime-only movement does not invalidate an already proven owner.
            indices[path] = index = cached with { Length = length, LastWriteTimeUtc = stamp };
        }
        else
        {
            source.Position = 0;
            using (ProfileBundle bundle = Open(source))
            {
                // The whole cache is dropped at 256 entries; later lookups rehash and reindex.
                if (indices.Count >= 256) indices.Clear();
                indices[path] = index = new(revision, length, stamp, bundle.Sprites());
            }
        }
        openedStream = source; return true;
    }

    /// <summary>
    /// Resolve one profile image and its hit key.  The key is SHA-256 of the
    /// account, slot, sprite name and bundle revision; a matching hint yields
    /// <c>cached</c> without decoding.  Any failure lands in unavailable.
    /// </summary>
    internal ProfileImage Resolve(
        string build, Version version, long account, string slot, int? id, string? hint)
    {
        // A missing id answers absent without touching the disk.
        if (id is null) return new("absent");
        bool frame = slot == "frame";
        // Frames are named AvatarFrame_{id}; every other slot looks up the bare id.
        string name = frame ? $"AvatarFrame_{id}" : id.Value.ToString(CultureInfo.InvariantCulture);
        try
        {
            // At most 128 bundles are tried, and the first one that indexes the name wins. When
            // none has it, the result is unavailable, not absent.
            foreach (string path in Sources(build, version, frame).Take(128))
                if (TryGetIndex(path, out Index? index, out FileStream? stream))
                {
                    using FileStream live = stream!;
                    if (!index!.Names.TryGetValue(name, out long spriteId)) continue;
                    // Match runs decode before it returns, so the retained stream is read before
                    // the using above disposes it at block exit.
                    return Match(
                        account, slot, name, index.Revision, hint, () =>
                        {
                            if (stream is not null)
                            {
                                // Rewind the retained descriptor instead of
                                // reopening for decode.
                                stream.Position = 0;
                                using ProfileBundle bundle = Open(stream);
                                return bundle.Png(name, spriteId);
                            }
                            using FileStream source = File.OpenRead(path);
                            using ProfileBundle reopened = Open(source);
                            return reopened.Png(name, spriteId);
                        });
                }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        { Console.Error.WriteLine($"profile {slot}: {error.GetType().Name}: {error.Message}"); }
        return new("unavailable");
    }

    /// <summary>
    /// Decode every requested hero portrait in ONE walk across the avatar
    /// bundle families, each bundle visited once — not once per request.
    /// Heroes without a portrait simply stay missing from the returned
    /// dictionary.
    /// </summary>
    internal Dictionary<string, string> ResolveHeroPortraits(
        string build, Version version, IReadOnlyCollection<int> heroTypeIds)
    {
        // Requests collapse to their base id; results key by that base id's
        // string.
        Dictionary<int, string> remaining = [];
        foreach (int typeId in heroTypeIds)
            if (typeId > 0)
            {
                // Example: 7364 and 7361 both become 7360, while ids 1 to 9 stay as they are. Ids
                // of zero or below never get here.
                int baseId = typeId < 10 ? typeId : typeId - typeId % 10;
                remaining.TryAdd(
                    baseId,
                    baseId.ToString(CultureInfo.InvariantCulture));
            }
        Dictionary<string, string> portraits = new(remaining.Count);
        if (remaining.Count == 0) return portraits;
        try
        {
            // Only avatar families can carry hero heads.
            foreach (string path in Sources(build, version, false, true).Take(128))
            {
                if (remaining.Count == 0) break;
                // A bad bundle is logged and the walk moves on; only errors raised by the
                // enumeration itself end it.
                try
                {
                    if (!TryGetIndex(path, out Index? index, out FileStream? stream))
                        continue;
                    using FileStream live = stream!;
                    // All wanted heads in this atlas, found before ANY decode.
                    List<(int BaseId, string Key, string Name, long Sprite)> wanted = [];
                    // remaining is only read in this loop; removals happen in the decode loop
                    // below, so this enumeration stays valid.
                    foreach (KeyValuePair<int, string> entry in remaining)
                    {
                        (int baseId, string key) = entry;
                        (string Name, long Sprite)? found = FindHeroPortrait(
                            baseId, key, index!.Names);
                        if (found is not null)
                            wanted.Add((baseId, key, found.Value.Name, found.Value.Sprite));
                    }
                    if (wanted.Count == 0) continue;
                    FileStream? owned = null;
                    try
                    {
                        // On an index cache hit there is no retained stream, so one is opened here
                        // and disposed in the finally.
                        FileStream decoder = stream
                            ?? (owned = File.OpenRead(path));
                        decoder.Position = 0;
                        using ProfileBundle opened = Open(decoder);
                        foreach ((int baseId, string key, string name, long sprite) in wanted)
                            try
                            {
                                portraits[key] = Convert.ToBase64String(opened.Png(name, sprite));
                                // Removing the id keeps a later bundle from overwriting a portrait
                                // an earlier one supplied; a failed decode leaves it for the next
                                // bundle.
                                remaining.Remove(baseId);
                            }
                            catch (Exception error) when (error is not OutOfMemoryException)
                            { Console.Error.WriteLine($"hero-portrait {key} ({name}): {error.GetType().Name}: {error.Message}"); }
                    }
                    finally { owned?.Dispose(); }
                }
                catch (Exception error) when (error is not OutOfMemoryException)
                { Console.Error.WriteLine($"hero-portraits bundle {Path.GetFileName(path)}: {error.GetType().Name}: {error.Message}"); }
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        { Console.Error.WriteLine("hero-portraits: " + error.GetType().Name + ": " + error.Message); }
        return portraits;
    }

    // Exact atlas key first; base id 7360 falls back to the sprite "6205"
    // when its sprite id matches.
    internal static (string Name, long Sprite)? FindHeroPortrait(
        int baseId, string key, IReadOnlyDictionary<string, long> sprites)
    {
        if (sprites.TryGetValue(key, out long sprite))
            return (key, sprite);
        if (baseId == 7360 && sprites.TryGetValue("6205", out sprite)
            && sprite == 8392153991158926334L)
            return ("6205", sprite);
        return null;
    }

    internal static ProfileImage Match(
        long account, string slot, string name, string revision, string? hint, Func<byte[]?> decode)
    {
        // Account, slot, name and bundle content hash all feed the key, so a change to any of them
        // makes an old hint miss.
        byte[] material = Encoding.UTF8.GetBytes($"profile-png-1/{account}/{slot}/{name}/{revision}");
        string key = Convert.ToHexStringLower(SHA256.HashData(material));
        // The comparison is ordinal, so a null hint or one in upper-case hex never matches and the
        // image is decoded.
        return key == hint ? new("cached", key) : new("image", key, decode());
    }

    private static ProfileBundle Open(FileStream source)
    {
        // ReadExactly reads from the current position, so callers must rewind first; a stream left
        // at its end after hashing would throw here. The 16 MiB cap keeps the checked cast in
        // range.
        byte[] read = new byte[checked((int)source.Length)];
        source.ReadExactly(read);
        return new(read);
    }
}
