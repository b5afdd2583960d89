/*
 * Checks shipped assets: the studio scene and its web examples against the web catalog, and the
 * font catalog's source URLs, content hashes and blob check.
 */
namespace GlowDesktop.Core.Tests;

public class AssetTests
{
    [Fact]
    public void StudioAndItsExamplesValidate()
    {
        var studio = WebScenes.Studio;
        ThemeCodec.Validate(studio);
        Assert.Equal(3, studio.Widgets.Count);
        foreach (var w in studio.Widgets) WebCatalog.Validate(w.Design!.Web!, w);
    }

    [Theory, InlineData("comic-splash"), InlineData("canopy-clock")]
    public void ClockExamplesKeepALiveClock(string id)
    {
        var spec = WebScenes.Example(id)!;
        // A throwaway clock widget gives the example a context, so validation can demand a live
        // clock.
        WebCatalog.Validate(spec, new("regression-" + id, "clock", "Clock", .03, .03, .4, .44, "", new(Font: "Doppio One", Web: spec)));
    }

    [Fact]
    public void CatalogFindsAndPinsOnlyItsOwnPaths()
    {
        var font = FontLibrary.Find("space grotesk")!;
        Assert.Equal("https://raw.githubusercontent.com/google/fonts/973a8934ba60f3a32a83617dce24edc3605fe3bb/ofl/spacegrotesk/SpaceGrotesk%5Bwght%5D.ttf",
            FontLibrary.SourceUrl(font.Path));
        Assert.EndsWith("/ofl/spacegrotesk/OFL.txt", FontLibrary.SourceUrl(font.LicensePath));
        // A path the catalog does not list is refused, not turned into a URL.
        Assert.Throws<InvalidDataException>(() => FontLibrary.SourceUrl("ofl/spacegrotesk/METADATA.pb"));
        Assert.All(FontLibrary.Catalog.Fonts, f => Assert.True(FontLibrary.IsHash(f.Hash) && FontLibrary.IsHash(f.LicenseHash) && f.Bytes > 0));
    }

    [Fact]
    public void VerifyChecksTheGitBlobId()
    {
        const string id = "ce013625030ba8dba906f756967f9e9ca394464a"; // git hash-object of "hello\n"
        var blob = "hello\n"u8.ToArray();
        Assert.True(FontLibrary.Verify(blob, id));
        // The same id in uppercase fails, so the comparison is case-sensitive on lowercase hex.
        Assert.False(FontLibrary.Verify(blob, id.ToUpperInvariant()));
        // Flipping one bit of the content must make the check fail.
        blob[0] ^= 1;
        Assert.False(FontLibrary.Verify(blob, id));
    }
}
