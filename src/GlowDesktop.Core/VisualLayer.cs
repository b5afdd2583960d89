/*
 * Describes one drawing layer whose position, size and path points are fractions of its canvas,
 * and validates lists of them. Validate walks the layers in order and throws InvalidDataException
 * at the first rule a layer breaks, so no partial result is returned. Range checks, font checks
 * and literal color checks are handed to ThemeCodec, while the allowed names for types, materials,
 * icons and bindings come from the static arrays here. The live flag separates widget contexts,
 * where data bindings and content layers are allowed, from all other uses.
 */
namespace GlowDesktop.Core;

public sealed record VisualLayer(string Type, double X, double Y, double Width, double Height, string Fill = "accent", string? Stroke = null, double StrokeWidth = 1, double Opacity = 1, double Radius = 0, double Rotation = 0, string Text = "", string Binding = "none", string? Font = null, double FontSize = 24, string Align = "left", bool Bold = false, double StartAngle = -90, double SweepAngle = 270, List<LayerPoint>? Points = null, string Fit = "stretch", string? Fill2 = null, double GradientAngle = 90, int Count = 48, string Material = "paper", string Icon = "leaf", bool Closed = false)
{
    public static readonly string[] Types = ["rect", "ellipse", "line", "polygon", "polyline", "text", "arc", "bar", "chart", "ticks", "content", "material", "icon", "bezier", "segments"];
    public static readonly string[] Materials = ["paper", "linen", "glass", "wood"];
    public static readonly string[] Icons = ["leaf", "book", "cup", "sun", "moon", "spark", "hourglass", "check", "storage"];
    public static readonly string[] Bindings = ["none", "time", "hours", "minutes", "seconds", "date", "weekday", "month", "year", "cpu", "memory", "disk", "download", "upload", "value", "detail", "progress", "days", "remainingHours", "remainingMinutes", "remainingSeconds"];
    /// <summary>
    /// A null list passes as empty. The layer count is capped before any single layer is inspected.
    /// </summary>
    public static void Validate(List<VisualLayer>? layers, int maximum, bool live)
    {
        if (layers == null) { return; }
        if (layers.Count > maximum) { throw new InvalidDataException($"Use at most {maximum} drawing layers."); }
        foreach (var layer in layers)
        {
            if (layer == null || !Types.Contains(layer.Type)) { throw new InvalidDataException("Unknown drawing layer."); }
            // Content layers need a live context and must stay unbound.
            if (layer.Type == "content" && (!live || layer.Binding != "none")) { throw new InvalidDataException("Content layers are only available inside widgets."); }
            // Material and Icon are checked on every layer, whatever its type, so their defaults
            // must remain in the arrays above.
            if (!Materials.Contains(layer.Material) || !Icons.Contains(layer.Icon)) { throw new InvalidDataException("Unknown material or icon."); }
            // One start point plus three points per segment: 4 points gives one segment and 28
            // gives nine, while 5 or 6 fail because (count − 1) is not divisible by 3.
            if (layer.Type == "bezier" && (layer.Points == null || layer.Points.Count < 4 || layer.Points.Count > 28 || (layer.Points.Count - 1) % 3 != 0)) { throw new InvalidDataException("Bezier curves need a start point and 1–9 groups of three control/end points."); }
            // Only lines may have zero width or height. Every other type needs at least 0.001.
            ThemeCodec.Range(layer.X, 0, 1, "Layer x"); ThemeCodec.Range(layer.Y, 0, 1, "Layer y"); ThemeCodec.Range(layer.Width, layer.Type == "line" ? 0 : .001, 1, "Layer width"); ThemeCodec.Range(layer.Height, layer.Type == "line" ? 0 : .001, 1, "Layer height");
            if (layer.Type == "line" && layer.Width == 0 && layer.Height == 0) { throw new InvalidDataException("A line must have length."); }
            // The slack above 1 absorbs rounding, as when X 0.3 plus Width 0.7 sums to slightly
            // more than 1 in doubles.
            if (layer.X + layer.Width > 1.00001 || layer.Y + layer.Height > 1.00001) { throw new InvalidDataException("Layers must fit within their canvas."); }
            // Fill is always checked. Stroke and Fill2 are checked only when set.
            Color(layer.Fill); if (layer.Stroke != null) { Color(layer.Stroke); } if (layer.Fill2 != null) { Color(layer.Fill2); }
            if (layer.Fit is not ("stretch" or "circle")) { throw new InvalidDataException("Unknown shape fit."); }
            // Count is range-checked for every layer, so a non-dial layer must still keep a value
            // from 4 to 96.
            ThemeCodec.Range(layer.GradientAngle, -360, 360, "Gradient angle"); ThemeCodec.Range(layer.Count, 4, 96, "Dial tick count");
            // A sweep of 0 is accepted only for arcs bound to progress. All other layers need at
            // least 1.
            ThemeCodec.Range(layer.StrokeWidth, 0, 20, "Stroke width"); ThemeCodec.Range(layer.Opacity, 0, 1, "Layer opacity"); ThemeCodec.Range(layer.Radius, 0, 200, "Layer radius"); ThemeCodec.Range(layer.Rotation, -360, 360, "Rotation"); ThemeCodec.Range(layer.FontSize, 6, 240, "Font size"); ThemeCodec.Range(layer.StartAngle, -360, 360, "Arc start"); ThemeCodec.Range(layer.SweepAngle, layer.Type == "arc" && layer.Binding == "progress" ? 0 : 1, 360, "Arc sweep");
            if (layer.Font != null) { ThemeCodec.ValidateFont(layer.Font); }
            // Newline, carriage return and tab are the only control characters allowed.
            if (layer.Text == null || layer.Text.Length > 280 || layer.Text.Any(c => char.IsControl(c) && c is not '\n' and not '\r' and not '\t')) { throw new InvalidDataException("Layer text is invalid."); }
            if (layer.Align is not ("left" or "center" or "right") || !Bindings.Contains(layer.Binding) || (!live && layer.Binding != "none")) { throw new InvalidDataException("Unsupported text alignment or data binding."); }
            if (layer.Type == "chart" && layer.Binding is not ("cpu" or "download" or "upload")) { throw new InvalidDataException("Charts bind to cpu, download or upload history."); }
            // The "is … or …" pattern binds before &&, so the binding rule applies only to bar,
            // arc and segments layers.
            if (layer.Type is "bar" or "arc" or "segments" && layer.Binding is not ("none" or "disk" or "cpu" or "memory" or "seconds" or "minutes" or "hours" or "progress")) { throw new InvalidDataException("Gauges need a percentage, progress or time binding."); }
            // The cap of 96 points applies to every type. Polygons and polylines also need at
            // least two points.
            if (layer.Points is { Count: > 96 } || (layer.Type is "polygon" or "polyline" && layer.Points is not { Count: >= 2 })) { throw new InvalidDataException("Paths need 2–96 points."); }
            if (layer.Points != null) { foreach (var point in layer.Points) { if (point == null) { throw new InvalidDataException("Empty path point."); } ThemeCodec.Range(point.X, 0, 1, "Point x"); ThemeCodec.Range(point.Y, 0, 1, "Point y"); } }
        }
    }
    /// <summary>
    /// Named palette roles pass unchanged. Any other string goes to ThemeCodec.OptionalColor to be
    /// checked as a literal color.
    /// </summary>
    private static void Color(string? color)
    {
        if (color == null) { throw new InvalidDataException("Empty layer color."); }
        if (color is not ("none" or "background" or "foreground" or "surface" or "muted" or "accent" or "secondary" or "accentColor")) { ThemeCodec.OptionalColor(color); }
    }
}
