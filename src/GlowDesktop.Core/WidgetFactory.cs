namespace GlowDesktop.Core;

/// <summary>Adds functional widgets to a theme and keeps widget boxes on the desktop.</summary>
public static class WidgetFactory
{
    const double Width = .2, Height = .22, Step = .02;

    /// <summary>
    /// Adds a widget of the given behaviour in the first free spot, scanning rows from the top
    /// left, or in the centre when the desktop is full. Any rejection is an InvalidDataException.
    /// </summary>
    public static ThemeManifest Add(ThemeManifest theme, string behaviorType, DateTimeOffset now)
    {
        if (behaviorType == "none" || !WidgetBehaviors.Types.Contains(behaviorType)) throw new InvalidDataException("Unknown widget function.");
        var id = Enumerable.Range(1, 99).Select(n => $"{behaviorType}-{n}").First(i => theme.Widgets.All(w => w.Id != i));
        var free = Spots(1 - Height).SelectMany(y => Spots(1 - Width).Select(x => (X: x, Y: y)))
            .Where(p => theme.Widgets.All(w => p.X >= w.X + w.Width || p.X + Width <= w.X || p.Y >= w.Y + w.Height || p.Y + Height <= w.Y)).Take(1).ToList();
        var (x, y) = free.Count > 0 ? free[0] : ((1 - Width) / 2, (1 - Height) / 2);
        var widget = new WidgetSpec(id, behaviorType is "countdown" or "junk" ? behaviorType : "utility",
            behaviorType == "junk" ? "Junk estimate" : char.ToUpperInvariant(behaviorType[0]) + behaviorType[1..], x, y, Width, Height,
            Behavior: new(behaviorType, Items: behaviorType == "checklist" ? [new("First step")] : null));
        var added = WidgetBehaviors.Prepare(theme with { Widgets = [.. theme.Widgets, Normalize(widget)] }, now);
        ThemeCodec.Validate(added);
        return added;
    }

    static IEnumerable<double> Spots(double max) => Enumerable.Range(0, (int)(max / Step) + 1).Select(i => Math.Round(i * Step, 4));

    /// <summary>Clamps the size to 2–100% of the work area and moves the box fully onto it.</summary>
    public static WidgetSpec Normalize(WidgetSpec widget)
    {
        double width = Math.Clamp(widget.Width, .02, 1), height = Math.Clamp(widget.Height, .02, 1);
        return widget with { Width = width, Height = height, X = Math.Clamp(widget.X, 0, 1 - width), Y = Math.Clamp(widget.Y, 0, 1 - height) };
    }
}

/// <summary>Diagnostics: shows a widget through the shipped preset artwork instead of its authored design.</summary>
public static class ShippedVisual
{
    /// <summary>
    /// Drops the authored web spec, layers and variant, keeping colours, fonts, text and function,
    /// and rebuilds the shipped web instrument for the widget's kind.
    /// </summary>
    public static WidgetSpec Force(WidgetSpec widget) =>
        WebMigration.Ensure(widget with { Design = (widget.Design ?? new()) with { Variant = "auto", Composition = "preset", Layers = null, Web = null } });
}
