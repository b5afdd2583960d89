namespace GlowDesktop.Core;

/// <summary>
/// A candidate image returned by a photo source before any download happens.
/// </summary>
public sealed record PhotoCandidate(
    string Id,
    Uri ImageUrl,
    int Width,
    int Height,
    PhotoCredit Credit,
    Uri? ThumbnailUrl = null);
