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

/// <summary>Small built-in scene examples.</summary>
public static class FunctionalScenes
{
    /// <summary>A quiet, editable timer/checklist composition with no network or decorative asset requirement.</summary>
    public static ThemeManifest Hearth => new(4, "Hearth · a slower day",
        "Warm walnut, cream ink and tactile instruments. A focus countdown, daily checklist, reading goal and read-only storage estimate. " +
        "Use Find real photo for a cabin or forest wallpaper.", "dark", "Doppio One",
        new Palette("#211C19", "#382C24", "#F9E8CC", "#C4A98D", "#DDA66D", "#A6B994"),
        new WallpaperSpec("dunes", 451, .6, .35, null, null, null, null, "cover"), [
            new WidgetSpec("hearth-clock", "custom", "SLOW MORNINGS", .06, .07, .42, .39, "",
                new WidgetDesign("canvas", "none", "primary", "none", .8, 1, null, null, null, null, null, null, 18, 1, 20, false, "custom", Layers: [
                    new("text", .01, .03, .8, .09, "accent", Text: "T H E   Q U I E T   H O U R", FontSize: 14),
                    new("line", .01, .18, .9, 0, "muted", Opacity: .5, FontSize: 24),
                    new("text", 0, .22, .94, .48, "foreground", Text: "", Binding: "time", FontSize: 140),
                    new("text", .01, .78, .65, .11, "muted", Text: "", Binding: "date", FontSize: 22),
                    new("text", .77, .78, .14, .11, "accent", Text: "", Binding: "seconds", FontSize: 22, Align: "right"),
                    new("line", .01, .96, .9, 0, "muted", Opacity: .4, FontSize: 24)])),
            new WidgetSpec("hearth-focus", "countdown", "A LITTLE TIME FOR YOU", .6, .08, .32, .36, "",
                new WidgetDesign("dial", "glass", "primary", "none", .94, Padding: 32, Radius: 24), new("countdown", DurationSeconds: 1500)),
            new WidgetSpec("hearth-list", "utility", "TODAY, GENTLY", .06, .59, .30, .30, "",
                new WidgetDesign("poster", "none", "primary", "none", .8, Padding: 18, Radius: 12), new("checklist", Items: [
                    new("Make a little space"), new("Finish one meaningful thing"), new("Step outside for a while")])),
            new WidgetSpec("hearth-goal", "utility", "A CHAPTER AT A TIME", .43, .6, .23, .25, "",
                new WidgetDesign("tiles", "glass", "primary", "none", .85, Padding: 20, Radius: 20), new("progress", Goal: 100, Unit: "pages read")),
            new WidgetSpec("hearth-storage", "junk", "ROOM TO BREATHE", .73, .6, .21, .25, "",
                new WidgetDesign("poster", "none", "secondary", "none", .8, Padding: 18, Radius: 20), new("junk")),
        ]);
}
