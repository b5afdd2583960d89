/*
 * Builds the Atelier theme entirely from constructor calls: one ThemeManifest with text fields, a
 * six-colour Palette, a WallpaperSpec and four WidgetSpecs. Each widget supplies its own
 * WidgetDesign with an explicit variant. The custom-kind clock uses canvas, and the countdown,
 * utility and junk widgets use poster. Each of these variants is listed in DesignCatalog.Variants
 * for its kind, and DesignCatalog.Resolve passes all four through unchanged. Every widget and
 * every layer starts with four numbers that lie between 0 and 1. Only the checklist widget carries
 * preset items.
 */
using GlowDesktop.Core;

namespace GlowDesktop.Core;

/// <summary>Hand-built source scenes for people who want precise design control.</summary>
public static class CraftScenes
{
    /// <summary>
    /// The property is expression-bodied, so every read builds a new manifest and widget list
    /// rather than sharing one. Layers refer to colours by role names such as surface, accent,
    /// muted, foreground and secondary, not by hex values. Text layers with empty literal text put
    /// a token such as time, date, seconds, value or detail in the next slot, while fixed titles
    /// put none there. Line layers have 0 as their third or fourth number, as in the list divider
    /// 0.1, 0.08, 0, 0.82 and the clock rule 0.06, 0.12, 0.62, 0. The bezier is given four points,
    /// running from (0.5, 1) to (0.4, 0).
    /// </summary>
    public static ThemeManifest Atelier => new(
        4,
        "Atelier · paper & pine",
        "Warm paper, stitched linen, botanical linework and generous typography. A collection of quiet, functional objects for your desktop.",
        "dark",
        "Doppio One",
        new Palette("#242722", "#343A31", "#F5EBD7", "#B9B49D", "#D3AE7C", "#9BAF91"),
        new WallpaperSpec("silk", 832, 0.4, 0.25, null, null, null, null, "cover"),
        new()
        {
        new WidgetSpec("atelier-clock", "custom", "THE SLOW HOUR", 0.05, 0.06, 0.5, 0.39, "", Design: new WidgetDesign("canvas", "none", "primary", "none", 0.8, 1, null, null, null, null, null, null, 18, 1, 20, false, "custom", Layers: [
            new("material", 0.02, 0.04, 0.72, 0.88, "surface", "accent", 1, 1, 22, 0, "", "none", null, 24, "left", false, -90, 270, null, "stretch", null, 90, 48, "linen"),
            new("line", 0.06, 0.12, 0.62, 0, "muted", null, 1, 0.3),
            new("text", 0.07, 0.17, 0.58, 0.08, "accent", null, 1, 1, 0, 0, "T H E   S L O W   H O U R", "none", null, 13),
            new("text", 0.06, 0.31, 0.6, 0.3, "foreground", null, 1, 1, 0, 0, "", "time", null, 100),
            new("line", 0.07, 0.71, 0.58, 0, "muted", null, 1, 0.35),
            new("text", 0.07, 0.77, 0.49, 0.08, "muted", null, 1, 1, 0, 0, "", "date", null, 15),
            new("text", 0.58, 0.77, 0.1, 0.08, "accent", null, 1, 1, 0, 0, "", "seconds", null, 15, "right"),
            new("bezier", 0.73, 0.1, 0.23, 0.8, "none", "secondary", 2, 1, 0, 0, "", "none", null, 24, "left", false, -90, 270,
                [new(0.5, 1), new(0.1, 0.7), new(0.9, 0.3), new(0.4, 0)]),
            new("icon", 0.76, 0.12, 0.15, 0.22, "secondary", "secondary", 1.2, 1, 0, -28),
            new("icon", 0.72, 0.39, 0.15, 0.22, "secondary", "secondary", 1.2, 1, 0, 24),
            new("icon", 0.77, 0.65, 0.15, 0.22, "secondary", "secondary", 1.2, 1, 0, -22)])),

        new("atelier-focus", "countdown", "A MOMENT, JUST FOR YOU", 0.61, 0.1, 0.34, 0.34, "",
            new WidgetDesign("poster", "none", "primary", "none", 0.8, 1, null, null, null, null, null, null, 18, 1, 20, false, "custom", Layers: [
            new("material", 0.03, 0.05, 0.92, 0.87, "surface", "muted", 1, 1, 20),
            new("rect", 0.03, 0.05, 0.028, 0.87, "accent", null, 1, 1, 3),
            new("icon", 0.8, 0.13, 0.09, 0.14, "accent", "accent", 1.3, 1, 0, 0, "", "none", null, 24, "left", false, -90, 270, null, "stretch", null, 90, 48, "paper", "hourglass"),
            new("text", 0.1, 0.14, 0.65, 0.08, "accent", null, 1, 1, 0, 0, "A MOMENT, JUST FOR YOU", "none", null, 13),
            new("text", 0.1, 0.3, 0.7, 0.25, "foreground", null, 1, 1, 0, 0, "", "value", null, 72),
            new("text", 0.1, 0.6, 0.77, 0.1, "muted", null, 1, 1, 0, 0, "", "detail", null, 12),
            new("segments", 0.1, 0.79, 0.77, 0.025, "accent", null, 1, 1, 2, 0, "", "progress", null, 24, "left", false, -90, 270, null, "stretch", null, 90, 24),
            new("line", 0.1, 0.72, 0.77, 0, "muted", null, 1, 0.2)]),
            new WidgetBehavior("countdown"), "Cozy paper folio, original asymmetric typography and tactile details. Preserve the function and palette."),

        new("atelier-list", "utility", "SMALL THINGS, WELL DONE", 0.06, 0.57, 0.37, 0.34, "",
            new WidgetDesign("poster", "none", "primary", "none", 0.8, 1, null, null, null, null, null, null, 18, 1, 20, false, "custom", Layers: [
            new("material", 0.03, 0.03, 0.92, 0.91, "surface", "accent", 1, 1, 16, 0, "", "none", null, 24, "left", false, -90, 270, null, "stretch", null, 90, 48, "linen"),
            new("line", 0.1, 0.08, 0, 0.82, "secondary", null, 1, 0.45),
            new("text", 0.16, 0.1, 0.73, 0.08, "accent", null, 1, 1, 0, 0, "SMALL THINGS, WELL DONE", "none", null, 13),
            new("content", 0.16, 0.25, 0.73, 0.66, "foreground"),
            new("rect", 0.07, 0.03, 0.1, 0.055, "accent", null, 1, 0.4, 3),
            new("rect", 0.77, 0.03, 0.1, 0.055, "accent", null, 1, 0.4, 3)]),
            new WidgetBehavior("checklist", Items: [new("Make something thoughtful", false), new("Leave room for a little quiet", false), new("Take the long way home", false)])),

        new("atelier-storage", "junk", "ROOM TO BREATHE", 0.5, 0.61, 0.44, 0.26, "",
            new WidgetDesign("poster", "none", "primary", "none", 0.8, 1, null, null, null, null, null, null, 18, 1, 20, false, "custom", Layers: [
            new("material", 0.02, 0.03, 0.94, 0.91, "surface", "muted", 1, 1, 16, 0, "", "none", null, 24, "left", false, -90, 270, null, "stretch", null, 90, 48, "wood"),
            new("icon", 0.05, 0.18, 0.16, 0.3, "secondary", "secondary", 1.3, 1, 0, 0, "", "none", null, 24, "left", false, -90, 270, null, "stretch", null, 90, 48, "paper", "storage"),
            new("line", 0.26, 0.18, 0, 0.61, "muted", null, 1, 0.3),
            new("text", 0.32, 0.18, 0.58, 0.09, "secondary", null, 1, 1, 0, 0, "ROOM TO BREATHE", "none", null, 12),
            new("text", 0.32, 0.34, 0.58, 0.25, "foreground", null, 1, 1, 0, 0, "", "value", null, 52),
            new("text", 0.32, 0.69, 0.58, 0.12, "muted", null, 1, 1, 0, 0, "", "detail", null, 10)]),
            new WidgetBehavior("junk")),
    });
}
