/*
 * Keeps the set of font family names the app may offer and resolves each one to an installed
 * system font, a bundled file or a cached download. Installed names and library catalogue names
 * are merged lazily once and filtered through the codec's font validation. Used collects every
 * font a theme references, and the ranking, web-face and availability methods all start from it.
 * Library fonts are found by catalogue hash, first in the bundle folder beside the executable,
 * then in CacheDirectory. EnsureAvailableAsync downloads missing licence and font files one at a
 * time, verifies them against their hashes, then rechecks the whole theme.
 */
using GlowDesktop.Core;
using System.IO;
using System.Net.Http;
using System.Windows.Media;
namespace GlowDesktop.App.Services;
public static class FontCatalog
{
    /// <summary>
    /// The installed list takes each family's localised names plus its Source, and adds "Doppio
    /// One", which Resolve loads from app resources. Names failing validation are dropped, and
    /// duplicates are removed case-insensitively.
    /// </summary>
    private static readonly Lazy<string[]> installed = new(() => Fonts.SystemFontFamilies.SelectMany(f => f.FamilyNames.Values.Append(f.Source)).Append("Doppio One").Where(IsSafe).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
    /// <summary>
    /// Adds catalogue families to the installed names and sorts them case-insensitively. This
    /// becomes Available.
    /// </summary>
    private static readonly Lazy<string[]> families = new(() => [.. installed.Value.Concat(FontLibrary.Catalog.Fonts.Select(f => f.Family)).Where(IsSafe).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)]);
    private static readonly HttpClient http = new(new HttpClientHandler { AutomaticDecompression = System.Net.DecompressionMethods.All }) { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// This single-slot semaphore serialises downloads across concurrent EnsureAvailableAsync
    /// calls.
    /// </summary>
    private static readonly SemaphoreSlim downloads = new(1, 1);
    /// <summary>
    /// CacheDirectory must be set before FileForHash reaches its cache lookup or any download runs,
    /// because it is dereferenced with !.
    /// </summary>
    public static string? CacheDirectory { get; set; }
    public static string BundleDirectory => Path.Combine(AppContext.BaseDirectory, "Assets", "FontLibrary");
    public static IReadOnlyList<string> Available => families.Value;
    /// <summary>
    /// Only InvalidDataException counts as unsafe. Any other exception from validation propagates.
    /// </summary>
    private static bool IsSafe(string name) { try { ThemeCodec.ValidateFont(name); return true; } catch (InvalidDataException) { return false; } }
    public static IReadOnlyList<string> ForRequest(string request, ThemeManifest theme)
    {
        // These are bundled file names without the extension. If the bundle folder is absent the
        // set is empty, so the bundled step adds nothing.
        var hashes = Directory.Exists(BundleDirectory) ? Directory.EnumerateFiles(BundleDirectory, "*.ttf").Select(Path.GetFileNameWithoutExtension).ToHashSet() : [];
        // Candidates are ranked by name matches in the request, design references, bundled fonts,
        // 20 random catalog picks, the theme's own fonts and codec defaults; only installed or
        // catalogued fonts are offered, duplicates are removed and the list is capped at 90.
        return Available.Where(n => request.Contains(n, StringComparison.OrdinalIgnoreCase))
            .Concat(DesignReferences.Choose(request, null, 3).SelectMany(r => r.Fonts))
            .Concat(FontLibrary.Catalog.Fonts.Where(f => hashes.Contains(f.Hash)).Select(f => f.Family))
            .Concat(FontLibrary.Catalog.Fonts.OrderBy(_ => Random.Shared.Next()).Take(20).Select(f => f.Family))
            .Concat(Used(theme))
            .Concat(ThemeCodec.Fonts)
            .Where(n => Available.Contains(n, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(90).ToArray();
    }
    /// <summary>
    /// Order is the theme font, widget fonts, widget layer fonts, text style fonts, then wallpaper
    /// layer fonts. Null fonts are skipped, missing collections count as empty, and the first
    /// spelling of a case-insensitive duplicate is kept.
    /// </summary>
    public static IEnumerable<string> Used(ThemeManifest theme)
        => new[] { theme.Font }.Concat(theme.Widgets.Select(w => w.Design?.Font).OfType<string>())
            .Concat(theme.Widgets.SelectMany(w => w.Design?.Layers ?? []).Select(l => l.Font).OfType<string>())
            .Concat(theme.Widgets.SelectMany(w => w.Design?.TextStyles?.Values ?? Enumerable.Empty<TextStyle>()).Select(s => s.Font).OfType<string>())
            .Concat((theme.Wallpaper.Layers ?? new()).Select(l => l.Font).OfType<string>()).Distinct(StringComparer.OrdinalIgnoreCase);
    public static string? FileForHash(string hash)
    {
        // Only well-formed hashes listed in the catalogue become file names. The catalogue match
        // is an exact, case-sensitive comparison.
        if (!FontLibrary.IsHash(hash) || !FontLibrary.Catalog.Fonts.Any(f => f.Hash == hash)) return null;
        // A bundled file wins over a cached one.
        string bundled = Path.Combine(BundleDirectory, hash + ".ttf"); if (File.Exists(bundled)) return bundled;
        // This only checks that the file exists. Its contents are verified in
        // EnsureAvailableAsync, not here.
        string cached = Path.Combine(CacheDirectory!, hash + ".ttf"); return File.Exists(cached) ? cached : null;
    }

    /// <summary>
    /// Returns one anonymous object per library font that has a file. Each carries the family, a
    /// URL whose host prefix says whether the file is bundled or cached, and the variable flag.
    /// Names not in the library are skipped.
    /// </summary>
    public static object[] WebFaces(ThemeManifest theme)
        => Used(theme).Select(FontLibrary.Find).OfType<LibraryFont>()
            .Where(f => FileForHash(f.Hash) is not null)
            .Select(f => (object)new { family = f.Family, url = "https://" + (File.Exists(Path.Combine(BundleDirectory, f.Hash + ".ttf")) ? "bundled" : "cached") + "-fonts.glowdesktop.local/" + f.Hash + ".ttf", variable = f.Variable })
            .ToArray();
    public static FontFamily Resolve(string name)
    {
        // "Doppio One" always comes from the application's pack resources.
        if (name.Equals("Doppio One", StringComparison.OrdinalIgnoreCase)) return new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Fonts/#Doppio One");
        var font = FontLibrary.Find(name);
        // The directory URI ends with a separator so "./#Family" is looked up among the font files
        // in that folder.
        if (font is not null && FileForHash(font.Hash) is string file)
            return new FontFamily(new Uri(Path.GetDirectoryName(file) + Path.DirectorySeparatorChar), "./#" + font.Family);
        // Falls back to a system family by name. Unknown names are not rejected here.
        return new FontFamily(name);
    }

    /// <summary>Throws when a used font is neither installed nor present as a library file.</summary>
    public static void EnsureAvailable(ThemeManifest theme)
    {
        // A name is missing when it is not installed and either is not in the library or has no
        // file. File contents are not verified here.
        var missing = Used(theme).Where(n => !installed.Value.Contains(n, StringComparer.OrdinalIgnoreCase) && (FontLibrary.Find(n) is null || FileForHash(FontLibrary.Find(n)!.Hash) is null)).ToArray();
        if (missing.Length > 0) throw new InvalidDataException("Download this theme's fonts before previewing: " + string.Join(", ", missing));
    }

    public static async Task EnsureAvailableAsync(ThemeManifest theme, CancellationToken ct = default, Action<string>? progress = null)
    {
        foreach (string name in Used(theme))
        {
            ct.ThrowIfCancellationRequested();
            // Skips "Doppio One" and installed names the library lacks. A name that is both
            // installed and in the library still goes through the library file path.
            if (name.Equals("Doppio One", StringComparison.OrdinalIgnoreCase) || installed.Value.Contains(name, StringComparer.OrdinalIgnoreCase) && FontLibrary.Find(name) is null) continue;
            var font = FontLibrary.Find(name) ?? throw new InvalidDataException("Choose a font from the library or install " + name + " in Windows.");
            string? cached = FileForHash(font.Hash);
            // A cached or bundled file is reused only if it fits the catalogue byte count and its
            // hash matches.
            if (cached is not null && await VerifiedFile(cached, font.Hash, font.Bytes, ct)) continue;
            progress?.Invoke("Preparing font · " + name);
            // The wait honours cancellation, and the finally block releases the slot even when a
            // fetch throws.
            await downloads.WaitAsync(ct);
            try
            {
                Directory.CreateDirectory(CacheDirectory!);
                // The licence is fetched first, capped at 64 KiB. If it fails, the font is not
                // fetched.
                await Fetch(font.LicensePath, font.LicenseHash, ".txt", 64 * 1024, ct);
                await Fetch(font.Path, font.Hash, ".ttf", font.Bytes, ct);
            }
            finally { downloads.Release(); }
        }
        // Final check, which throws with a list of any fonts still unavailable.
        EnsureAvailable(theme);
    }

    private static async Task Fetch(string asset, string hash, string extension, int limit, CancellationToken ct)
    {
        string path = Path.Combine(CacheDirectory!, hash + extension);
        // Skips the network when the target is already verified, for example after another caller
        // fetched it while this one waited on the semaphore.
        if (await VerifiedFile(path, hash, limit, ct)) return;
        using var response = await http.GetAsync(FontLibrary.SourceUrl(asset), HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // Rejects early when the declared length exceeds the limit. A missing header compares as
        // false, leaving the streaming check to enforce the cap.
        if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("Font download exceeded its catalog size.");
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var data = new MemoryStream();
        byte[] buffer = new byte[16 * 1024];
        int n;
        while ((n = await stream.ReadAsync(buffer, ct)) > 0)
        {
            // Enforces the cap while reading, so an undeclared or understated size still stops at
            // the limit.
            if (data.Length + n > limit) throw new InvalidDataException("Font download exceeded its catalog size.");
            data.Write(buffer, 0, n);
        }
        byte[] bytes = data.ToArray();
        // The hash is checked before anything is written to disk.
        if (!FontLibrary.Verify(bytes, hash)) throw new InvalidDataException("Font integrity check failed. Retry the download.");
        // Writing to a unique temp name and then moving it over the target means the path never
        // holds a partial file. The finally block removes the temp file if the write or the move
        // failed.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temp, bytes, ct);
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Size is checked before reading, so an oversized file is never loaded.
    /// </summary>
    private static async Task<bool> VerifiedFile(string path, string hash, int limit, CancellationToken ct)
        => File.Exists(path) && new FileInfo(path).Length <= limit && FontLibrary.Verify(await File.ReadAllBytesAsync(path, ct), hash);
}
