using System.Text.RegularExpressions;

namespace GlowDesktop.Core;

/// <summary>The local collection: one `&lt;name&gt;.glowdesktop.json` per theme, so saving a name again replaces it.</summary>
public sealed class ThemeLibrary(string directory)
{
    public sealed record Contents(List<ThemeManifest> Themes, int Skipped);

    public void Save(ThemeManifest theme)
    {
        // Anything but letters, digits, spaces, '_' and '-' becomes '_', so a name can never leave the folder.
        var name = Regex.Replace(theme.Name, "[^\\p{L}\\p{N} _-]", "_").Trim();
        AtomicFile.Write(Path.Combine(directory, (name.Length > 0 ? name : "theme") + ".glowdesktop.json"), ThemeCodec.Serialize(theme));
    }

    /// <summary>Every theme that parses and validates; the other files are only counted.</summary>
    public Contents Load()
    {
        List<ThemeManifest> themes = [];
        int skipped = 0;
        if (Directory.Exists(directory))
            foreach (var file in Directory.GetFiles(directory, "*.glowdesktop.json").Order(StringComparer.OrdinalIgnoreCase))
                try { themes.Add(ThemeCodec.Parse(AtomicFile.ReadBounded(file))); }
                catch (Exception e) when (e is InvalidDataException or IOException) { skipped++; }
        return new(themes, skipped);
    }
}
