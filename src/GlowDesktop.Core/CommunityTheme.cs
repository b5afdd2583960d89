using System.Buffers.Binary;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GlowDesktop.Core;

/// <summary>Community theme links and the community server's theme document.</summary>
public static class CommunityTheme
{
    /// <summary>
    /// Theme ids are the 32 lower-case hex digits (Guid "N") the service mints, so an id that
    /// passes can be put into a URL path as it is.
    /// </summary>
    public static bool ValidId(string id) => Regex.IsMatch(id, "^[0-9a-f]{32}\\z");

    /// <summary>
    /// Returns the theme id of <c>glowdesktop:[//][theme/]id[/]</c> (or the older <c>melsanix:</c>
    /// prefix); any other text, extra text or a malformed id gives null.
    /// </summary>
    public static string? ParseLink(string arg) =>
        Regex.Match(arg, "^(?i:glowdesktop|melsanix):(?://)?(?:(?i:themes?)/)?([^/]*)/?\\z") is { Success: true } m && ValidId(m.Groups[1].Value) ? m.Groups[1].Value : null;

    /// <summary>
    /// Reads <c>fields.manifest.stringValue</c> of the server's theme document, upgrades and
    /// validates it and credits the creator. Only the community API serves wallpaper images
    /// (remoteWallpaper), so elsewhere a theme naming an image asset is refused.
    /// </summary>
    public static ThemeManifest ParseDocument(string id, string json, string creatorName, bool remoteWallpaper = false)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        ThemeManifest theme = DesignCatalog.Upgrade(ThemeCodec.Parse(document.RootElement.GetProperty("fields").GetProperty("manifest").GetProperty("stringValue").GetString()!));
        ThemeCodec.Validate(theme);
        if (!remoteWallpaper && theme.Wallpaper.ImageAsset is not null) throw new InvalidDataException("This theme's wallpaper cannot be downloaded.");
        return theme with { Origin = new ThemeOrigin(id, creatorName) };
    }
}

/// <summary>Header checks for WebP images exchanged with the community service.</summary>
public static class CommunityMedia
{
    /// <summary>
    /// Width and height from a still WebP (VP8, VP8L or VP8X header). A preview fits the
    /// 1600×900 screenshot; a wallpaper at most 8192 pixels a side.
    /// </summary>
    public static (int Width, int Height) WebpDimensions(ReadOnlySpan<byte> data, bool preview)
    {
        if (data.Length < 30 || !data[..4].SequenceEqual("RIFF"u8) || !data[8..12].SequenceEqual("WEBP"u8)) throw new InvalidDataException("The image is not a WebP file.");
        ReadOnlySpan<byte> kind = data[12..16], p = data[20..];
        uint bits = BinaryPrimitives.ReadUInt32LittleEndian(p[1..]);
        (int Width, int Height) size =
            kind.SequenceEqual("VP8 "u8) && p[3..6].SequenceEqual(new byte[] { 0x9d, 0x01, 0x2a }) ? (BinaryPrimitives.ReadUInt16LittleEndian(p[6..]) & 0x3fff, BinaryPrimitives.ReadUInt16LittleEndian(p[8..]) & 0x3fff)
            : kind.SequenceEqual("VP8L"u8) && p[0] == 0x2f ? ((int)(bits & 0x3fff) + 1, (int)(bits >> 14 & 0x3fff) + 1)
            // VP8X flag 0x02 marks an animation, which is refused.
            : kind.SequenceEqual("VP8X"u8) && (p[0] & 2) == 0 ? ((p[4] | p[5] << 8 | p[6] << 16) + 1, (p[7] | p[8] << 8 | p[9] << 16) + 1)
            : throw new InvalidDataException("Unsupported WebP image.");
        if (size.Width < 1 || size.Height < 1 || size.Width > (preview ? 1600 : 8192) || size.Height > (preview ? 900 : 8192)) throw new InvalidDataException("The WebP image size is outside the supported range.");
        return size;
    }
}
