using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GlowDesktop.Core;

namespace GlowDesktop.Core;

/// <summary>License-aware Google Fonts library reference.</summary>
public sealed record LibraryFont(string Family, string Category, string Path, string Hash, int Bytes,
    string LicensePath, string LicenseHash, bool Variable);

/// <summary>A frozen snapshot of Google Fonts' public web-font index.</summary>
public sealed record LibraryFonts(string Revision, string Source, List<LibraryFont> Fonts);

/// <summary>Loads the shipped Google Fonts reference and verifies its downloaded assets.</summary>
public static class FontLibrary
{
    /// <summary>
    /// Deserialized once on first access and shared by every caller; a missing resource or
    /// malformed JSON surfaces as an exception from Catalog.
    /// </summary>
    private static readonly Lazy<LibraryFonts> data = new(() =>
    {
        using var s = typeof(FontLibrary).Assembly.GetManifestResourceStream("GlowDesktop.Core.Assets.font-catalog.json");
        return JsonSerializer.Deserialize<LibraryFonts>(s!, ThemeCodec.Json)!;
    });
    /// <summary>The frozen Google Fonts catalog.</summary>
    public static LibraryFonts Catalog => data.Value;
    /// <summary>Returns a catalog entry by family name, without case sensitivity.</summary>
    public static LibraryFont? Find(string name) =>
        Catalog.Fonts.FirstOrDefault(f => f.Family.Equals(name, StringComparison.OrdinalIgnoreCase));
    /// <summary>Whether a value is a lowercase 40-character Git blob ID.</summary>
    public static bool IsHash(string hash) => hash.Length == 40 && hash.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>Gets the version-pinned Google Fonts raw URL for a known font or license asset path.</summary>
    public static string SourceUrl(string path)
    {
        // Only paths listed in the catalog are turned into URLs, so arbitrary paths cannot be
        // fetched through this method.
        if (!Catalog.Fonts.Any(f => f.Path == path || f.LicensePath == path))
            throw new InvalidDataException("Unknown library font asset.");
        // Each path segment is escaped separately while the slashes between them are kept, and the
        // catalog revision pins the URL to one snapshot of the repository.
        return "https://raw.githubusercontent.com/google/fonts/" + Catalog.Revision + "/" +
               string.Join('/', path.Split('/').Select(Uri.EscapeDataString));
    }
    /// <summary>Verifies a downloaded blob by its Git SHA-1 content ID.</summary>
    public static bool Verify(ReadOnlySpan<byte> bytes, string hash)
    {
        // Anything larger than 10 MiB, or a hash that is not 40 lowercase hex characters, is
        // rejected before any hashing work is done.
        if (!IsHash(hash) || bytes.Length > 10 * 1024 * 1024) return false;
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        // Git blob IDs hash the header "blob <length>\0" followed by the content, so a 3-byte file
        // is hashed as "blob 3\0" plus those 3 bytes.
        sha.AppendData(Encoding.ASCII.GetBytes("blob " + bytes.Length + "\0"));
        sha.AppendData(bytes);
        // ToHexString returns uppercase hex, so the comparison ignores case; IsHash has already
        // required the expected value to be lowercase.
        return Convert.ToHexString(sha.GetHashAndReset()).Equals(hash, StringComparison.OrdinalIgnoreCase);
    }
}
