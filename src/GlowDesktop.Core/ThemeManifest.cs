namespace GlowDesktop.Core;

/// <summary>
/// A whole desktop theme: palette, wallpaper and widgets. Widgets can be replaced on a copy made
/// with `with`; Origin names the community theme it was installed from, if any.
/// </summary>
public sealed record ThemeManifest(int SchemaVersion, string Name, string Description, string Mode, string Font,
    Palette Palette, WallpaperSpec Wallpaper, List<WidgetSpec> Widgets)
{
    public List<WidgetSpec> Widgets { get; set; } = Widgets;
    public ThemeOrigin? Origin { get; init; }
}

public sealed record ThemeOrigin(string ThemeId, string CreatorName);

/// <summary>Layered artwork the AI returns for one widget.</summary>
public sealed record RedesignArtwork(string Description, List<VisualLayer> Layers);

/// <summary>The AI provider settings; the key is kept apart, protected.</summary>
public sealed record AiSettings(string Endpoint, string Model, bool JsonMode, bool StudioQuality, bool WallpaperVision, bool AutoRepair, bool VisualInspiration);

public sealed record StoredSettings(AiSettings Ai, string? ProtectedKey);

/// <summary>The desktop a theme session applies wallpapers to.</summary>
public interface IDesktopAdapter
{
    DesktopSnapshot Capture();
    void Apply(string wallpaperPath);
    void Restore(DesktopSnapshot snapshot);
}

/// <summary>The built-in starter themes; the first one has a clock.</summary>
public static class StarterThemes
{
    public static IReadOnlyList<ThemeManifest> All => [Glow, StudioScenes.Canopy, StudioScenes.Workshop];

    /// <summary>A plain first theme: a large clock and the month, on a silk wallpaper.</summary>
    static ThemeManifest Glow => new(4, "Glow", "A large live clock and the month on soft silk. A calm place to start.", "dark", "Doppio One",
        new Palette("#14161C", "#1E222B", "#F2EEE6", "#A3A7B3", "#F0B36A", "#8EC5C0"),
        new WallpaperSpec("silk", 7), [
            new("clock", "clock", "NOW", 0.06, 0.1, 0.42, 0.32, "", new WidgetDesign("hero", "none")),
            new("calendar", "calendar", "THIS MONTH", 0.06, 0.56, 0.26, 0.32, "", new WidgetDesign("month", "glass"))]);
}
