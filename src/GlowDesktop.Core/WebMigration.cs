/*
 * Gives a widget with no web tree a default three-node one: a root Layout, a body Layout, and one
 * instrument node. The design resolved from the catalog decides whether that instrument is a
 * LegacyCanvas bridge or a plain Instrument. Node builds each node by round-tripping its props
 * through JSON.
 */
namespace GlowDesktop.Core;

using System.Text.Json;

public static class WebMigration
{
    /// <summary>
    /// Turns any props object into a map from names to JsonElement by serializing it with the
    /// ThemeCodec.Json options and reading it back. Null props, or a null result, give an empty
    /// map.
    /// </summary>
    public static WebNode Node(string type, object? props = null, params string[] children)
        => new(type,
            props is null
                ? new Dictionary<string, JsonElement>()
                : JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
                      JsonSerializer.Serialize(props, ThemeCodec.Json)) ?? new(),
            children.ToList());
    /// <summary>
    /// A null spec counts as not a bridge, and so does a tree with no elements.
    /// </summary>
    public static bool IsBridge(WebSpec? web) => web?.Elements.Values.Any(n =>
        n.Type == "LegacyCanvas" || n.Type == "Instrument") == true;

    public static WidgetSpec Ensure(WidgetSpec widget)
    {
        // A widget that already has a web tree comes back unchanged, so running Ensure again does
        // nothing.
        if (widget.Design?.Web is not null) return widget;
        var design = DesignCatalog.Resolve(widget);
        // Example: two layers with composition "preset" give LegacyCanvas, while composition
        // "mini" gives Instrument.
        var bridge = design.Layers is { Count: > 0 } &&
                     design.Composition is not ("composed" or "mini" or "native");
        return widget with
        {
            Design = design with
            {
                Web = new("root", new()
                {
                    ["root"] = Node("Layout", null, "body"),
                    ["body"] = Node("Layout", null, "instrument"),
                    ["instrument"] = Node(bridge ? "LegacyCanvas" : "Instrument")
                })
            }
        };
    }

    public static ThemeManifest Ensure(ThemeManifest theme) =>
        theme with { Widgets = [.. theme.Widgets.Select(Ensure)] };
}
