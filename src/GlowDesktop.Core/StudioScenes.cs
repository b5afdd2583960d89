/*
 * Defines two built-in theme manifests, Canopy and Signal Workshop, as static properties. Each
 * manifest bundles a name, a description, the "dark" string, the Doppio One font, a Palette, a
 * WallpaperSpec and a list of widgets. Every widget gives an id, a kind, a title, four values
 * between 0 and 1, a content string and a style. Widgets of kind "custom" add a list of drawing
 * elements: text, line, arc, bar, chart and rect.
 */
namespace GlowDesktop.Core;

/// <summary>
/// Both properties have expression bodies, so every read runs the whole constructor chain again and
/// returns a new manifest. In both manifests the Palette arguments run Background, Surface,
/// Foreground, Muted, Accent and Secondary. Element colours are either "none" or one of those
/// member names in lower case, such as "accent" or "muted".
/// </summary>
public static class StudioScenes
{
    /// <summary>
    /// Widgets of kind "custom" take the "canvas" style, end with "custom" and pass an element
    /// list; the others end with "preset" and pass none. Inside the list, elements with literal
    /// text bind to "none", while elements bound to "time" or "date" leave their text empty. In
    /// every widget the first plus the third number stays at or below 1, as in the system widget's
    /// 0.74 + 0.21 = 0.95. Only the note widget has content, split over two lines by \n. Unlike in
    /// Workshop, some styles here pass their own hex colours instead of null.
    /// </summary>
    public static ThemeManifest Canopy => new(
        3,
        "Canopy",
        "A layered jungle illustration, Doppio One typography and quiet live instruments. No image API required.",
        "dark",
        "Doppio One",
        new Palette("#061C17", "#0D2B24", "#F4F5DD", "#BCD4BA", "#E8C989", "#91BD9C"),
        new WallpaperSpec("jungle", 241, 0.85, 0.7),
        [new("time", "custom", "CANOPY / LOCAL TIME", 0.32, 0.13, 0.40, 0.28, "",
            new("canvas", "none", "primary", "none", 0.8, 1, null, "#F5F5DE", "#C4D9BD", null, null, null,
                18, 1, 20, false, "custom",
                [
                    new("text", 0.02, 0.03, 0.96, 0.12, "muted", null, 1, 1, 0, 0,
                        "C A N O P Y  /  L O C A L", "none", null, 14, "center"),
                    new("text", 0.00, 0.17, 1.00, 0.62, "foreground", null, 1, 1, 0, 0,
                        "", "time", null, 114, "center"),
                    new("line", 0.35, 0.84, 0.30, 0.001, "accent", null, 2, 1, 0, 0,
                        "", "none", null, 24, "left"),
                    new("text", 0.10, 0.89, 0.80, 0.10, "muted", null, 1, 1, 0, 0,
                        "", "date", null, 13, "center"),
                ])),
        new("system", "performance", "LIVING / SYSTEM", 0.74, 0.67, 0.21, 0.25, "",
            new("meters", "solid", "primary", "none", 0.82, 1, "#0B251E", null, null, null, null, null,
                3, 0, 20, true, "preset")),
        new("note", "note", "FIELD / NOTES", 0.10, 0.68, 0.33, 0.23, "Make room\nfor the wild.",
            new("editorial", "none", "primary", "none", 0.80, 1, null, "#F4F5DD", null, null, null, null,
                18, 1, 20, true, "preset")),
        new("date", "calendar", "WEEK / 01", 0.47, 0.79, 0.23, 0.13, "",
            new("strip", "solid", "primary", "none", 0.82, 1, "#0B251E", null, null, null, null, null,
                3, 0, 20, true, "preset"))]);

    /// <summary>
    /// Three of the four widgets are canvases. In the vitals widget, two arcs share the box 0.20,
    /// 0.23, 0.60, 0.50: one is bound to "none" in muted and the other to "cpu" in accent. The
    /// "cpu" text spans 0.27 to 0.73 across, inside that box. Lines are given as boxes with one
    /// side of 0.001: a vertical one at the time widget's left edge and a horizontal one below its
    /// clock. One source can bind several elements; "memory" binds a bar and a text, and "download"
    /// binds a chart and a text.
    /// </summary>
    public static ThemeManifest Workshop => new(
        3,
        "Signal Workshop",
        "An original canvas composition: oversized live type, an offset ruled frame and layered telemetry. Every instrument is editable.",
        "dark",
        "Doppio One",
        new Palette("#101A27", "#192A3E", "#EAE8DA", "#8DABB8", "#FDB784", "#A5D4DC"),
        new WallpaperSpec("solid", 13, 0.65, 0.6),
        [new("time", "custom", "WORKSHOP / TIME", 0.07, 0.13, 0.51, 0.44, "",
            new("canvas", "none", "primary", "none", 0.8, 1, null, null, null, null, null, null,
                18, 1, 20, false, "custom",
                [
                    new("line", 0.01, 0.02, 0.001, 0.95, "accent", null, 3, 1, 0, 0,
                        "", "none", null, 24, "left"),
                    new("text", 0.05, 0.02, 0.90, 0.09, "accent", null, 1, 1, 0, 0,
                        "S I G N A L  /  W O R K S H O P", "none", null, 14, "left"),
                    new("text", 0.04, 0.18, 0.94, 0.48, "foreground", null, 1, 1, 0, 0,
                        "", "time", null, 156, "left"),
                    new("line", 0.05, 0.77, 0.92, 0.001, "muted", null, 1, 0.35, 0, 0,
                        "", "none", null, 24, "left"),
                    new("text", 0.05, 0.83, 0.55, 0.12, "muted", null, 1, 1, 0, 0,
                        "", "weekday", null, 21, "left"),
                    new("text", 0.72, 0.83, 0.25, 0.12, "accent", null, 1, 1, 0, 0,
                        "", "seconds", null, 25, "right"),
                ])),
        new("vitals", "custom", "SYSTEM / LIVE", 0.71, 0.15, 0.23, 0.49, "",
            new("canvas", "none", "primary", "none", 0.8, 1, null, null, null, null, null, null,
                18, 1, 20, false, "custom",
                [
                    new("rect", 0.02, 0.01, 0.96, 0.97, "none", "muted", 1, 0.4, 2, 0,
                        "", "none", null, 24, "left"),
                    new("text", 0.10, 0.06, 0.80, 0.08, "accent", null, 1, 1, 0, 0,
                        "01  /  MACHINE", "none", null, 12, "left"),
                    new("arc", 0.20, 0.23, 0.60, 0.50, "muted", null, 2, 0.3, 0, 0,
                        "", "none", null, 24, "left"),
                    new("arc", 0.20, 0.23, 0.60, 0.50, "accent", null, 7, 1, 0, 0,
                        "", "cpu", null, 24, "left"),
                    new("text", 0.27, 0.40, 0.46, 0.14, "foreground", null, 1, 1, 0, 0,
                        "", "cpu", null, 36, "center"),
                    new("text", 0.30, 0.56, 0.40, 0.06, "muted", null, 1, 1, 0, 0,
                        "CPU / LIVE", "none", null, 10, "center"),
                    new("bar", 0.10, 0.82, 0.80, 0.012, "secondary", null, 1, 1, 0, 0,
                        "", "memory", null, 24, "left"),
                    new("text", 0.10, 0.87, 0.80, 0.07, "muted", null, 1, 1, 0, 0,
                        "", "memory", null, 12, "left"),
                ])),
        new("network", "custom", "TRAFFIC", 0.08, 0.72, 0.49, 0.18, "",
            new("canvas", "none", "primary", "none", 0.8, 1, null, null, null, null, null, null,
                18, 1, 20, false, "custom",
                [
                    new("text", 0.00, 0.00, 0.50, 0.14, "muted", null, 1, 1, 0, 0,
                        "02 / NETWORK TRAFFIC", "none", null, 11, "left"),
                    new("chart", 0.00, 0.25, 0.70, 0.60, "secondary", null, 2, 1, 0, 0,
                        "", "download", null, 24, "left"),
                    new("text", 0.75, 0.25, 0.25, 0.30, "foreground", null, 1, 1, 0, 0,
                        "", "download", null, 19, "right"),
                    new("text", 0.75, 0.65, 0.25, 0.14, "accent", null, 1, 1, 0, 0,
                        "DOWNLOAD", "none", null, 10, "right"),
                ])),
        new("date", "calendar", "TODAY", 0.74, 0.73, 0.17, 0.19, "",
            new("date", "none", "primary", "none", 0.80, 1, null, null, null, null, null, null,
                18, 1, 20, false, "preset"))]);
}
