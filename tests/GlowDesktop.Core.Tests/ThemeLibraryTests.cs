/*
 * Saves one theme name twice, plants a corrupt manifest, and expects Load to return the single
 * replaced theme, count one skipped file and serialize the theme identically.
 */
namespace GlowDesktop.Core.Tests;

public class ThemeLibraryTests
{
    [Fact]
    public void SavesReplacesByNameAndSkipsBrokenFiles()
    {
        var dir = Path.Combine(Path.GetTempPath(), "glow-library-" + Guid.NewGuid().ToString("N"));
        var library = new ThemeLibrary(dir);
        // The name contains ':' and '/', so saving must work even when the name can't be used
        // verbatim as a file name.
        var theme = StarterThemes.All[0] with { Name = "My: theme/1" };
        library.Save(theme);
        library.Save(theme with { Description = "Changed" });
        File.WriteAllText(Path.Combine(dir, "broken.glowdesktop.json"), "{\"schemaVersion\":");
        var loaded = library.Load();
        Assert.Equal(1, loaded.Skipped);
        Assert.Equal("Changed", Assert.Single(loaded.Themes).Description);
        Assert.Equal(ThemeCodec.Serialize(theme with { Description = "Changed" }), ThemeCodec.Serialize(loaded.Themes[0]));
        // Two files remain: the one saved theme, replaced in place, and the broken file.
        Assert.Equal(2, Directory.GetFiles(dir).Length);
        Directory.Delete(dir, true);
    }
}
