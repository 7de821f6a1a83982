/*
 * Answers two read requests against a running game process and returns UTF-8 JSON. Both methods
 * validate the query strictly first, then require a start time and a warm ClientReadSession, open
 * the process memory, and admit the process only when the cached digest of GameAssembly.dll beside
 * its executable equals ResourceCatalog.BuildSha256 and a valid anchor is found. Read takes the
 * profile selection from memory, resolves avatar, frame and featured-hero artwork through the
 * shared ProfileArtwork, then checks digest and selection again so a change during resolution
 * fails instead of mixing states. ReadHeroPortraits resolves portraits for a deduplicated list of
 * hero IDs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

/// <summary>Reads the profile selection and its artwork from one already-running game process.</summary>
internal sealed class ProfileObservation
{
    /// <summary>
    /// One ProfileArtwork instance serves every call on this observer.
    /// </summary>
    private readonly ProfileArtwork artwork = new ProfileArtwork();

    internal byte[] Read(int pid, DateTime? startedUtc, ClientReadSession? warm, NameValueCollection query)
    {
        // Only these four keys are allowed, each with one value; NumberStyles.None accepts digits
        // only (no sign or whitespace), and the account must be above zero.
        if (query.AllKeys.Any(key => key != "account" && key != "avatar" && key != "frame" && key != "champion") ||
            query.AllKeys.Any(key => query.GetValues(key)?.Length != 1) ||
            !long.TryParse(query["account"], NumberStyles.None, CultureInfo.InvariantCulture, out long accountId) || accountId <= 0)
            throw new InvalidDataException("PROFILE_REQUEST_INVALID");
        // Hints are optional, but a hint that is present must be exactly 64 lowercase hex
        // characters.
        foreach (var hint in new[] { "avatar", "frame", "champion" })
        {
            var value = query[hint];
            if (value is not null && (value.Length != 64 || !value.All(char.IsAsciiHexDigitLower)))
                throw new InvalidDataException("PROFILE_HINT_INVALID");
        }
        // This check comes after input validation, so a malformed request reports its request
        // error before any process state is judged.
        if (startedUtc is null || warm is null) throw new IOException("PROFILE_OBSERVER_NOT_WARM");

        using var memory = new ProcessMemory(pid);
        string executable = memory.ImagePath(), directory = Path.GetDirectoryName(executable)!;
        string assembly = Path.Combine(directory, "GameAssembly.dll");
        // Local function, so the digest comparison can be repeated after artwork is resolved; an
        // empty or wrong-length BuildSha256 never admits.
        bool Admitted() => ResourceCatalog.BuildSha256.Length == 64 &&
            warm.CachedDigest(assembly) == ResourceCatalog.BuildSha256;
        // The parsed product version is passed to every artwork lookup, so an executable without
        // one fails here.
        if (!Version.TryParse(FileVersionInfo.GetVersionInfo(executable).ProductVersion, out var product) ||
            !Admitted() || warm.ValidAnchor(memory) is not long anchor)
            throw new IOException("PROFILE_BUILD_OR_ROOT_UNAVAILABLE");

        var selection = ProfileSelection.Read(memory, anchor, accountId);
        var avatarImage = artwork.Resolve(directory, product, accountId, "avatar",
            selection.AvatarId, query["avatar"]);
        var frame = artwork.Resolve(directory, product, accountId, "frame",
            selection.FrameId, query["frame"]);
        // When a skin is selected, the champion image is not resolved and is reported as
        // "unavailable" with null fields.
        var featured = selection.SkinId is null
            ? artwork.Resolve(directory, product, accountId, "champion", selection.FeaturedHeroId, query["champion"])
            : new ProfileImage("unavailable", null, null);
        // A second selection read must compare equal to the first, otherwise the artwork may
        // belong to a selection that has since changed.
        if (!Admitted() || ProfileSelection.Read(memory, anchor, accountId) != selection)
            throw new IOException("PROFILE_SELECTION_CHANGED");
        // JsonSerializerOptions.Web writes camelCase property names.
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = 1,
            pid,
            startedUtc,
            digest = ResourceCatalog.BuildSha256,
            capturedUtc = DateTime.UtcNow,
            selection,
            avatar = avatarImage,
            frame,
            champion = featured
        }, JsonSerializerOptions.Web);
    }

    internal byte[] ReadHeroPortraits(int pid, DateTime? startedUtc, ClientReadSession? warm,
        NameValueCollection query)
    {
        // The query must hold only the key "ids", once, with a non-empty value.
        if (query.AllKeys.Length != 1 || query.AllKeys[0] != "ids" ||
            query.GetValues("ids") is not { Length: 1 } rawIds || rawIds[0] is not { Length: > 0 })
            throw new InvalidDataException("HERO_PORTRAITS_REQUEST_INVALID");
        var parts = rawIds[0].Split(',');
        // Split on a non-empty string never returns zero parts, so the limit that matters is 128
        // parts, counted before duplicates are removed.
        if (parts.Length is < 1 or > 128)
            throw new InvalidDataException("HERO_PORTRAITS_REQUEST_INVALID");
        var ids = new List<int>(parts.Length);
        var seen = new HashSet<int>();
        foreach (var part in parts)
        {
            // An empty part such as the middle of "5,,7" fails parsing here.
            if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id <= 0)
                throw new InvalidDataException("HERO_PORTRAITS_ID_INVALID");
            // Keeps first-seen order, so "5,5,7" yields [5, 7].
            if (seen.Add(id)) ids.Add(id);
        }
        if (startedUtc is null || warm is null) throw new IOException("PROFILE_OBSERVER_NOT_WARM");
        using var memory = new ProcessMemory(pid);
        string executable = memory.ImagePath(), directory = Path.GetDirectoryName(executable)!;
        string assembly = Path.Combine(directory, "GameAssembly.dll");
        bool Admitted() => ResourceCatalog.BuildSha256.Length == 64 &&
            warm.CachedDigest(assembly) == ResourceCatalog.BuildSha256;
        // The anchor is only required to exist; portraits are not read from process memory.
        if (!Version.TryParse(FileVersionInfo.GetVersionInfo(executable).ProductVersion, out var product) ||
            !Admitted() || warm.ValidAnchor(memory) is null)
            throw new IOException("PROFILE_BUILD_OR_ROOT_UNAVAILABLE");
        var portraits = artwork.ResolveHeroPortraits(directory, product, ids);
        // Only the digest is checked again here, since no selection was read that could have
        // changed.
        if (!Admitted())
            throw new IOException("PROFILE_BUILD_OR_ROOT_UNAVAILABLE");
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = 1,
            pid,
            startedUtc,
            digest = ResourceCatalog.BuildSha256,
            portraits
        }, JsonSerializerOptions.Web);
    }
}
