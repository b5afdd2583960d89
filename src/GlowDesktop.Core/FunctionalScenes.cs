namespace GlowDesktop.Core;

/// <summary>Small built-in scene examples.</summary>
public static class FunctionalScenes
{
    /// <summary>A quiet, editable timer/checklist composition with no network or decorative asset requirement.</summary>
    public static ThemeManifest Hearth => new(4, "Hearth · a slower day",
        "Warm walnut, cream ink and tactile instruments. A focus countdown, daily checklist, reading goal and read-only storage estimate. " +
        "Use Find real photo for a cabin or forest wallpaper.", "dark", "Doppio One",
        new Palette("#211C19", "#382C24", "#F9E8CC", "#C4A98D", "#DDA66D", "#A6B994"),
        new WallpaperSpec("dunes", 451, .6, .35, null, null, null, null, "cover"), [
            new WidgetSpec("hearth-clock", "custom", "SLOW MORNINGS", .06, .07, .42, .39, "",
                new WidgetDesign("canvas", "none", "primary", "none", .8, 1, null, null, null, null, null, null, 18, 1, 20, false, "custom", Layers: [
                    new("text", .01, .03, .8, .09, "accent", Text: "T H E   Q U I E T   H O U R", FontSize: 14),
                    new("line", .01, .18, .9, 0, "muted", Opacity: .5, FontSize: 24),
                    new("text", 0, .22, .94, .48, "foreground", Text: "", Binding: "time", FontSize: 140),
                    new("text", .01, .78, .65, .11, "muted", Text: "", Binding: "date", FontSize: 22),
                    new("text", .77, .78, .14, .11, "accent", Text: "", Binding: "seconds", FontSize: 22, Align: "right"),
                    new("line", .01, .96, .9, 0, "muted", Opacity: .4, FontSize: 24)])),
            new WidgetSpec("hearth-focus", "countdown", "A LITTLE TIME FOR YOU", .6, .08, .32, .36, "",
                new WidgetDesign("dial", "glass", "primary", "none", .94, Padding: 32, Radius: 24), new("countdown", DurationSeconds: 1500)),
            new WidgetSpec("hearth-list", "utility", "TODAY, GENTLY", .06, .59, .30, .30, "",
                new WidgetDesign("poster", "none", "primary", "none", .8, Padding: 18, Radius: 12), new("checklist", Items: [
                    new("Make a little space"), new("Finish one meaningful thing"), new("Step outside for a while")])),
            new WidgetSpec("hearth-goal", "utility", "A CHAPTER AT A TIME", .43, .6, .23, .25, "",
                new WidgetDesign("tiles", "glass", "primary", "none", .85, Padding: 20, Radius: 20), new("progress", Goal: 100, Unit: "pages read")),
            new WidgetSpec("hearth-storage", "junk", "ROOM TO BREATHE", .73, .6, .21, .25, "",
                new WidgetDesign("poster", "none", "secondary", "none", .8, Padding: 18, Radius: 20), new("junk")),
        ]);
}
