/*
 * Covers intake of community themes: turning share links into a 32-character hex id, reading a
 * manifest out of a document and crediting its creator, and reading WebP headers for image size
 * while refusing other images. Helpers build the document JSON and minimal WebP byte sequences in
 * memory.
 */
using System.Text;
using System.Text.Json;

namespace GlowDesktop.Core.Tests;

public class CommunityTests
{
    const string Id = "0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Only an exact id is taken: an extra character, a trailing argument or a web link gives null,
    /// while a second scheme form with a trailing slash is accepted.
    /// </summary>
    [Theory]
    [InlineData("glowdesktop://theme/" + Id, Id)]
    [InlineData("MelsaNix:" + Id + "/", Id)]
    [InlineData("glowdesktop:" + Id + "0", null)]
    [InlineData("glowdesktop:" + Id + " --smoke-test", null)]
    [InlineData("https://community.glowdesktop.example/" + Id, null)]
    public void ParseLinkTakesOnlyAThemeLink(string link, string? id) => Assert.Equal(id, CommunityTheme.ParseLink(link));

    [Fact]
    public void ValidIdIsUrlSafeHex()
    {
        Assert.True(CommunityTheme.ValidId(Id));
        // A traversal prefix and a trailing newline are both refused.
        Assert.False(CommunityTheme.ValidId("../" + Id[3..]));
        Assert.False(CommunityTheme.ValidId(Id + "\n"));
    }

    /// <summary>
    /// The manifest travels as a serialized string inside fields.manifest.stringValue, next to an
    /// empty assetPath.
    /// </summary>
    static string Document(ThemeManifest theme) => JsonSerializer.Serialize(new { creatorName = "Ana", fields = new { manifest = new { stringValue = ThemeCodec.Serialize(theme) }, assetPath = new { stringValue = "" } } });

    [Fact]
    public void ParseDocumentReadsManifestAndCreditsCreator()
    {
        ThemeManifest theme = CommunityTheme.ParseDocument(Id, Document(StudioScenes.Canopy), "Ana", true);
        Assert.Equal("Canopy", theme.Name);
        Assert.Equal(new ThemeOrigin(Id, "Ana"), theme.Origin);
    }

    [Fact]
    public void ParseDocumentRefusesInvalidManifestOrUnservedWallpaper()
    {
        ThemeManifest theme = StudioScenes.Canopy;
        Assert.Throws<InvalidDataException>(() => CommunityTheme.ParseDocument(Id, Document(theme with { Palette = theme.Palette with { Background = "nope" } }), "Ana", true));
        // Without the final argument, a wallpaper that names an image asset is refused.
        Assert.Throws<InvalidDataException>(() => CommunityTheme.ParseDocument(Id, Document(theme with { Wallpaper = theme.Wallpaper with { ImageAsset = Id } }), "Ana"));
    }

    /// <summary>
    /// Builds a RIFF container holding one chunk named "VP8" plus kind; the RIFF size field is 12
    /// plus the payload length.
    /// </summary>
    static byte[] Webp(string kind, params byte[] payload) =>
        [.. "RIFF"u8, .. BitConverter.GetBytes(12 + payload.Length), .. "WEBPVP8"u8, .. Encoding.ASCII.GetBytes(kind), .. BitConverter.GetBytes(payload.Length), .. payload];

    static readonly byte[] Lossless = Webp("L", [0x2f, .. BitConverter.GetBytes(1599 | 899 << 14), 0, 0, 0, 0, 0]);
    static readonly byte[] Extended = Webp("X", 0x10, 0, 0, 0, 0xff, 0x09, 0, 0x9f, 0x05, 0);

    [Fact]
    public void WebpDimensionsReadsEachHeaderKind()
    {
        Assert.Equal((640, 360), CommunityMedia.WebpDimensions(Webp(" ", 0x10, 0x02, 0, 0x9d, 0x01, 0x2a, 0x80, 0x02, 0x68, 0x01), true));
        Assert.Equal((1600, 900), CommunityMedia.WebpDimensions(Lossless, true));
        Assert.Equal((2560, 1440), CommunityMedia.WebpDimensions(Extended, false));
    }

    [Fact]
    public void WebpDimensionsRefusesOtherImages()
    {
        // Sets one extra bit in the extended header; that copy is expected to be refused.
        byte[] animated = Extended.ToArray(); animated[20] |= 2;
        // Changing the first byte means the data no longer starts with "RIFF".
        byte[] png = Lossless.ToArray(); png[0] = 0x89;
        Assert.Throws<InvalidDataException>(() => CommunityMedia.WebpDimensions(animated, false));
        Assert.Throws<InvalidDataException>(() => CommunityMedia.WebpDimensions(png, false));
        // The same extended header is accepted when the flag is false but refused when it is true.
        Assert.Throws<InvalidDataException>(() => CommunityMedia.WebpDimensions(Extended, true));
    }
}
