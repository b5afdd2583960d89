/*
 * Fills in widget designs from per-kind preset variants. Resolve supplies a default design, picks
 * a variant and forces canvas for custom widgets. Upgrade applies Resolve to each widget whose
 * design lacks a Web value and sets the schema version to 4.
 */
using GlowDesktop.Core;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GlowDesktop.Core;

/// <summary>Preset catalogue for widget design variants.</summary>
public static class DesignCatalog
{
    /// <summary>
    /// Resolve takes the first entry of each array as the default for an auto variant, so an auto
    /// clock becomes hero.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> Variants =
        new Dictionary<string, string[]>
        {["clock"] = ["hero", "orbital", "analog", "stacked", "split"],
         ["performance"] = ["rings", "waveform", "terminal", "meters"],
         ["calendar"] = ["month", "date", "strip"],
         ["note"] = ["editorial", "quote", "sticky"],
         ["spectrum"] = ["wave", "equalizer", "ribbon"],
         ["network"] = ["traffic", "uplink"],
         ["radar"] = ["sweep", "orbit"],
         ["custom"] = ["canvas"],
         ["countdown"] = ["dial", "tiles", "poster"],
         ["junk"] = ["gauge", "ledger", "poster"],
         ["utility"] = ["dial", "tiles", "poster"]};

    public static readonly string[] Surfaces = ["none", "glass", "outline", "hud", "paper", "solid"];
    public static readonly string[] Motions = ["none", "breathe", "orbit", "scan", "flow"];
    public static WidgetDesign Resolve(WidgetSpec widget)
    {
        // A widget with no design gets this glass, auto-variant default, which then goes through
        // the rules below.
        var design = widget.Design ?? new("auto", "glass", "primary", "none", 0.8, 1, null, null, null, null, null, null, 18, 1, 20, true, "preset");
        // Custom widgets always end with custom composition; auto or custom variants become
        // canvas, and any other variant is kept.
        if (widget.Kind == "custom") return design with { Variant = design.Variant is "auto" or "custom" ? "canvas" : design.Variant, Composition = "custom" };
        // An auto variant on a kind missing from Variants throws KeyNotFoundException.
        return design.Variant == "auto" ? design with { Variant = Variants[widget.Kind][0] } : design;
    }

    /// <summary>
    /// Returns a new manifest with a freshly built widget list.
    /// </summary>
    public static ThemeManifest Upgrade(ThemeManifest theme) => theme with
    {
        SchemaVersion = 4,
        Widgets = [.. theme.Widgets.Select(w => w.Design?.Web is null ? w with { Design = Resolve(w) } : w)]
    };
}
