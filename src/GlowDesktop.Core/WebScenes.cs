/*
 * Builds a showcase theme with three countdown widgets. Each widget's web tree is loaded from an
 * embedded JSON resource named after its scene. Studio assembles the manifest, Make fills in the
 * fixed widget fields, and Example finds and deserializes the resource.
 */
namespace GlowDesktop.Core;

using System.Reflection;
using System.Text.Json;

public static class WebScenes
{
    public static WebSpec? Example(string name)
    {
        var assembly = typeof(WebScenes).Assembly;
        // Single throws unless exactly one embedded resource name ends with ".name.json", so a
        // missing or duplicated scene fails at once.
        var resource = assembly.GetManifestResourceNames()
            .Single(n => n.EndsWith("." + name + ".json", StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(resource)!;
        // A resource holding JSON null gives a null spec.
        return JsonSerializer.Deserialize<WebSpec>(stream, ThemeCodec.Json);
    }

    /// <summary>
    /// Every read builds a new manifest and reopens all three resources.
    /// </summary>
    public static ThemeManifest Studio
    {
        get
        {
            var palette = new Palette("#202720", "#303A30", "#EEE6D5", "#B3B4A2", "#D5AF7E", "#9DAF8A");
            return new(4, "Web studio · quiet moments",
                "Three original compositions rendered with WebView2 and json-render. Curated examples; redesign with AI to invent your own.",
                "dark", "Doppio One", palette,
                new("silk", 82), [
                    Make("folio", "A little time", 0.04, 0.08, 0.44, 0.40),
                    Make("observatory", "The quiet hour", 0.53, 0.08, 0.43, 0.40),
                    Make("landscape", "Make room", 0.25, 0.56, 0.52, 0.34)]);
        }
    }

    /// <summary>
    /// The scene name gives both the id and the resource, so "folio" becomes "web-folio" and loads
    /// the resource ending ".folio.json".
    /// </summary>
    private static WidgetSpec Make(string name, string title, double x, double y, double width, double height)
        => new("web-" + name, "countdown", title, x, y, width, height, "",
            Design: new("poster", "none", "primary", "none", 1, 1,
                Composition: "preset", Web: Example(name)),
            Behavior: new("countdown"),
            "A premium cozy countdown with thoughtful typography and layered artwork.");
}
