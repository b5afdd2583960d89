namespace GlowDesktop.Core;

public sealed record DesignUpdate(
    string? Variant = null,
    string? Surface = null,
    string? Accent = null,
    string? Motion = null,
    double? Opacity = null,
    double? Scale = null,
    string? Background = null,
    string? Foreground = null,
    string? Muted = null,
    string? AccentColor = null,
    string? BorderColor = null,
    string? Font = null,
    double? Radius = null,
    double? BorderWidth = null,
    double? Padding = null,
    bool? ShowTitle = null,
    string? Composition = null,
    List<VisualLayer>? Layers = null,
    List<string>? Reset = null,
    WebSpec? Web = null,
    double? BackgroundOpacity = null,
    double? ContentOpacity = null)
{
    /// <summary>
    /// Builds a new design from d; a null property keeps d's value, so an update with every field
    /// null returns an equal design apart from recomputed text styles.
    /// </summary>
    public WidgetDesign Apply(WidgetDesign d)
    {
        // Model edits re-author the design surface only; a web
        // composition's structure stays owned by, and refined in, the
        // visual web editor. A change that would leave a web definition
        // behind under a different or missing composition is refused
        // outright — keeping a web definition under a material/layer
        // composition would silently drop (or leave stranded) the web
        // content on save.
        if (d.Web is { } currentWeb && !WebMigration.IsBridge(currentWeb) && Web is null &&
            ((Layers is not null) ||
             (Variant is not null && Variant != d.Variant) ||
             (Composition is not null && Composition != d.Composition)))
            throw new InvalidDataException("This widget uses a web composition. Redesign its web layout to change its structure; your widget is unchanged.");

        // Duplicate entries in Reset are harmless for the field checks, but more than six entries
        // is rejected even when all are valid names.
        var reset = Reset ?? [];
        // Changing or resetting the font clears its per-role text style
        // overrides too, so the block falls back to the new baseline
        // rather than silently keeping old overrides. A new web spec
        // remaps the text styles through ManualCustomization.RemapTextStyles.
        var afterTextStyles = Web is not null ? ManualCustomization.RemapTextStyles(d, Web) : d.TextStyles;
        if (Font is not null || reset.Contains("font"))
            afterTextStyles = afterTextStyles?.ToDictionary(p => p.Key, p => p.Value with { Font = null });

        // Reset only what the controls and sliders expose; colors
        // fall back to the resulting palette.
        if (reset.Count > 6 || reset.Any(s => s is not ("background" or "foreground" or "muted" or "accentColor" or "borderColor" or "font")))
            throw new InvalidDataException("Unknown style reset field.");

        var v       = Variant ?? d.Variant;
        // A background colour only shows on a solid surface, so giving Background switches the
        // surface unless Surface is set too.
        var surface = Surface ?? (Background is not null ? "solid" : d.Surface);
        var accent  = Accent ?? d.Accent;
        var motion  = Motion ?? d.Motion;
        // Setting an explicit background also forces full opacity unless Opacity is given, so the
        // new colour is not washed out by an older translucent setting; the same applies to
        // BackgroundOpacity below.
        var opacity = Opacity ?? (Background is not null ? 1.0 : d.Opacity);
        var scale   = Scale ?? d.Scale;
        // Reset wins over a value given in the same update: resetting "background" while also
        // sending Background still yields null.
        var bg      = reset.Contains("background") ? null : Background ?? d.Background;
        var fg      = reset.Contains("foreground") ? null : Foreground ?? d.Foreground;
        var muted   = reset.Contains("muted")      ? null : Muted      ?? d.Muted;
        var aCol    = reset.Contains("accentColor")? null : AccentColor ?? d.AccentColor;
        var bCol    = reset.Contains("borderColor")? null : BorderColor ?? d.BorderColor;
        var font    = reset.Contains("font")       ? null : Font       ?? d.Font;
        var radius  = Radius      ?? d.Radius;
        var border  = BorderWidth ?? d.BorderWidth;
        var padding = Padding     ?? d.Padding;
        var title   = ShowTitle   ?? d.ShowTitle;
        // Supplying at least one layer marks the design as custom; an empty layer list leaves the
        // composition as it was.
        var composition = Composition ?? (Layers is { Count: > 0 } ? "custom" : d.Composition);

        // A font change or reset restyles text layers too: clear the per-layer
        // overrides, keeping the authored colors, positions and shape.
        var layers = Layers ?? ((Font is not null || reset.Contains("font")) && d.Layers?.Any(l => l.Font is not null) == true
            ? [.. d.Layers!.Select(l => l with { Font = null })]
            : d.Layers);

        // A null Web keeps the existing web spec, so the web definition cannot be removed through
        // this update.
        var web = Web ?? d.Web;
        return new WidgetDesign(
            v, surface, accent, motion, opacity, scale,
            bg, fg, muted, aCol, bCol, font,
            radius, border, padding, title,
            composition, layers, web,
            BackgroundOpacity ?? (Background is not null ? 1.0 : d.BackgroundOpacity),
            ContentOpacity ?? d.ContentOpacity,
            afterTextStyles);
    }
}
