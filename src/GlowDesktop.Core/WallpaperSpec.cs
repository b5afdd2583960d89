namespace GlowDesktop.Core;

/// <summary>
/// A wallpaper design as a set of semantic slots. Either a procedural pattern
/// rendered onto the canvas, a photograph used as a backdrop, or a layered
/// composition.
/// </summary>
public sealed record WallpaperSpec(
    string Pattern,
    int Seed,
    double Detail = 0.65,
    double Glow = 0.6,
    string? Sky = null,
    string? Foliage = null,
    string? Mist = null,
    string? ImageAsset = null,
    string ImageFit = "cover",
    double ImageDim = 0,
    List<VisualLayer>? Layers = null,
    // What the photo search used.
    string? SearchQuery = null,
    PhotoCredit? Credit = null);

/// <summary>
/// Attribution for a photo-backed wallpaper.
/// </summary>
public sealed record PhotoCredit(string Title, string Creator, string License,
    string LicenseUrl, string SourceUrl, string Provider);
