/*
 * Records holding a wallpaper analysis: subject, colors, sampled backdrop zones and an optional
 * scene map; the image data URL is left out of JSON serialization.
 */
using System.Text.Json.Serialization;

namespace GlowDesktop.Core;

public sealed record BackdropZone(
    double X,
    double Y,
    string Color,
    double Brightness,
    double Detail);

public sealed record WallpaperContext(
    string Subject,
    List<string> Colors,
    List<BackdropZone> Zones,
    [property: JsonIgnore] string? ImageDataUrl = null,
    SceneMap? Scene = null);
