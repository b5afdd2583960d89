/*
 * Partial-update records that merge onto widget, palette and wallpaper specs: each Apply builds a
 * new value in which every non-null field of the update replaces the current one and every null
 * keeps it. WidgetUpdate also rebinds caption text on a rename and re-resolves custom designs,
 * while WallpaperUpdate derives the image dim and credit.
 */
namespace GlowDesktop.Core;

/// <summary>A partial edit of a widget — null means "left alone".</summary>
public sealed record WidgetUpdate(string Id, string? Title = null, double? X = null, double? Y = null,
    double? Width = null, double? Height = null, string? Text = null, DesignUpdate? Design = null,
    string? Kind = null, WidgetBehavior? Behavior = null)
{
    public WidgetSpec Apply(WidgetSpec w)
    {
        // A design update is applied to the widget's own design, or to the catalog design resolved
        // for it when it has none; with no design update the old design is kept.
        var next = w with
        {
            Kind = Kind ?? w.Kind,
            Title = Title ?? w.Title,
            X = X ?? w.X,
            Y = Y ?? w.Y,
            Width = Width ?? w.Width,
            Height = Height ?? w.Height,
            Text = Text ?? w.Text,
            Design = Design?.Apply(w.Design ?? Core.DesignCatalog.Resolve(w)) ?? w.Design,
            Behavior = Behavior ?? w.Behavior,
        };
        // A renamed widget keeps its caption in step: text layers that showed the old title
        // are bound to the title instead.
        if (Title is not null && Title != w.Title && next.Design?.Web is { } web)
        {
            // A mutable copy, so matching nodes can be replaced while the loop still enumerates
            // the original elements.
            var elements = web.Elements.ToDictionary(x => x.Key, x => x.Value);
            // Matches text nodes without a layerIndex whose trimmed text equals the old title
            // ignoring case: with old title "Clock", a node reading " clock " is rebound.
            foreach (var (id, node) in web.Elements.Where(x => x.Value.Type == "Text"
                && !x.Value.Props.ContainsKey("layerIndex")
                && WebCatalog.String(x.Value, "text", "").Trim().Equals(w.Title!.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                // Copied so the original node keeps its props.
                var props = new Dictionary<string, System.Text.Json.JsonElement>(node.Props);
                props.Remove("text");
                props["binding"] = System.Text.Json.JsonSerializer.SerializeToElement("title");
                elements[id] = node with { Props = props };
            }
            next = next with { Design = next.Design with { Web = web with { Elements = elements } } };
        }
        // For custom widgets the merged design is discarded and resolved again from the finished
        // spec.
        return next.Kind == "custom" ? next with { Design = Core.DesignCatalog.Resolve(next) } : next;
    }
}

public sealed record PaletteUpdate(string? Background = null, string? Surface = null, string? Foreground = null,
    string? Muted = null, string? Accent = null, string? Secondary = null)
{
    public Palette Apply(Palette p) => new(Background ?? p.Background, Surface ?? p.Surface,
        Foreground ?? p.Foreground, Muted ?? p.Muted, Accent ?? p.Accent, Secondary ?? p.Secondary);
}

/// <summary>
/// When no dim is given and the pattern is set to "photo", ImageDim becomes 0.25; any other update
/// keeps the current dim.
/// </summary>
public sealed record WallpaperUpdate(string? Pattern = null, int? Seed = null, double? Detail = null,
    double? Glow = null, string? Sky = null, string? Foliage = null, string? Mist = null,
    string? ImageAsset = null, string? ImageFit = null, double? ImageDim = null,
    List<VisualLayer>? Layers = null, string? SearchQuery = null)
{
    // A new pattern or a new image drops the old credit.
    public WallpaperSpec Apply(WallpaperSpec w) => new(
        Pattern ?? w.Pattern, Seed ?? w.Seed, Detail ?? w.Detail, Glow ?? w.Glow,
        Sky ?? w.Sky, Foliage ?? w.Foliage, Mist ?? w.Mist,
        ImageAsset ?? w.ImageAsset, ImageFit ?? w.ImageFit,
        ImageDim ?? (Pattern == "photo" ? 0.25 : w.ImageDim), Layers ?? w.Layers,
        SearchQuery ?? w.SearchQuery,
        Pattern != null && Pattern != w.Pattern || ImageAsset != null ? null : w.Credit);
}
