/*
 * Draws an ordered list of visual layers into a WPF DrawingContext, sized to a target width and
 * height. Each layer's box is stored as fractions of that size; Draw turns it into pixels and
 * picks a drawing routine by the layer's type string. Color tokens are resolved through Token,
 * which checks the widget design first and then the theme palette. Live values come from Fraction
 * and LiveText, which read telemetry, the local clock, or widget data. In normal flow, each
 * layer's opacity and rotation pushes are popped before the next layer is drawn.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GlowDesktop.Core;

namespace GlowDesktop.App.Services;

public static class LayerRenderer
{
    /// <summary>
    /// Layers are painted in list order, so later layers cover earlier ones. A null list draws
    /// nothing.
    /// </summary>
    public static void Draw(DrawingContext dc, IReadOnlyList<VisualLayer> layers, double width, double height, ThemeManifest theme, WidgetDesign? design = null, TelemetryService? telemetry = null, WidgetSpec? widget = null, Action<DrawingContext, Rect>? drawContent = null)
    {
        if (layers == null) return;
        // Clips everything to the target area, so layers whose fractions reach past 0..1 are cut
        // off at the edge.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, width, height)));
        foreach (var l in layers)
        {
            // Fractions scale to pixels. For example, X .25 and Width .5 on a 200-wide target give
            // x 50 and width 100.
            var r = new Rect(l.X * width, l.Y * height, l.Width * width, l.Height * height);
            // A circle fit centers the largest square in the box. A 100x60 box becomes 60x60,
            // shifted right by 20.
            if (l.Fit == "circle") { var s = Math.Min(r.Width, r.Height); r = new Rect(r.X + (r.Width - s) / 2, r.Y + (r.Height - s) / 2, s, s); }
            var fill = Brush(l.Fill, design, theme);
            Point AtPoint(LayerPoint p) => new(r.X + p.X * r.Width, r.Y + p.Y * r.Height);
            var stroke = Brush(l.Stroke, design, theme);
            // The pen is null when there is no stroke token or the width is zero. Several cases
            // below then build a fallback pen from the fill.
            var pen = stroke == null || l.StrokeWidth == 0 ? null : new Pen(stroke, l.StrokeWidth);
            // A gradient replaces the flat fill only when both fill tokens name real colors, not
            // "none".
            if (l.Fill2 != null && l.Fill != "none" && l.Fill2 != "none")
                fill = new LinearGradientBrush(WallpaperRenderer.Color(Token(l.Fill, design, theme)), WallpaperRenderer.Color(Token(l.Fill2, design, theme)), l.GradientAngle);
            // The design's background opacity applies only to large unbound rect or material
            // layers, whose fractional area is over .32. For example, .6 x .6 = .36 qualifies.
            // Other layers use their own opacity alone.
            dc.PushOpacity(l.Opacity * (design?.BackgroundOpacity is { } background && l.Type is "rect" or "material" && l.Width * l.Height > .32 && l.Binding == "none" ? background : 1));
            // Rotation is in degrees about the center of the resolved box.
            dc.PushTransform(new RotateTransform(l.Rotation, r.X + r.Width / 2, r.Y + r.Height / 2));
            // Fraction returns 1 for unknown bindings, so bars, arcs and segments without a live
            // source draw full.
            var progress = l.Binding == "progress" ? WidgetData.Read(widget, telemetry).Progress : Fraction(l.Binding, telemetry);
            switch (l.Type)
            {
                case "material": CraftRenderer.Material(dc, r, l, fill, stroke ?? Brush("muted", design, theme), Brush("foreground", design, theme)!); break;
                case "icon": CraftRenderer.Icon(dc, r, l.Icon, fill, pen ?? new Pen(Brush("foreground", design, theme), Math.Max(1, l.StrokeWidth))); break;
                case "bezier":
                    // The first point starts the figure. Each curve then uses the next three
                    // points, so 7 points give two curves.
                    var b = new StreamGeometry(); using (var ctx = b.Open()) { ctx.BeginFigure(AtPoint(l.Points[0]), l.Closed, l.Closed); for (int i = 1; i < l.Points.Count; i += 3) ctx.BezierTo(AtPoint(l.Points[i]), AtPoint(l.Points[i + 1]), AtPoint(l.Points[i + 2]), true, false); }
                    // An open curve gets no fill. Without a stroke it is drawn with a fill-colored
                    // pen of at least .5 width.
                    dc.DrawGeometry(l.Closed ? fill : null, pen ?? new Pen(fill, Math.Max(.5, l.StrokeWidth)), b); break;
                case "segments":
                    // The segment count is capped at 48. The gap is 20% of a slot, at most 4. For
                    // example, width 200 and count 10 give slots of 20, a gap of 4 and bars of 16.
                    var count = Math.Min(l.Count, 48); var gap = Math.Min(4, r.Width / count * .2); var barWidth = r.Width / count - gap;
                    for (int i = 0; i < count; i++)
                    {
                        var bar = new Rect(r.X + i * r.Width / count, r.Y, Math.Max(.1, barWidth), r.Height);
                        // Segments before count*progress are lit, and the rest are dimmed to .12.
                        // With count 10 and progress .35, bars 0 to 3 are lit.
                        dc.PushOpacity(i < count * progress ? 1 : .12);
                        dc.DrawRoundedRectangle(fill, pen, bar, Math.Min(l.Radius, 3), Math.Min(l.Radius, 3)); dc.Pop();
                    }
                    break;
                case "content":
                    // The caller's callback draws inside the clipped box. With no callback,
                    // nothing is drawn.
                    dc.PushClip(new RectangleGeometry(r));
                    drawContent?.Invoke(dc, r);
                    dc.Pop();
                    break;
                case "rect": dc.DrawRoundedRectangle(fill, pen, r, l.Radius, l.Radius); break;
                case "ellipse": dc.DrawEllipse(fill, pen, new Point(r.X + r.Width / 2, r.Y + r.Height / 2), r.Width / 2, r.Height / 2); break;
                // The line runs diagonally from the box's top-left corner to its bottom-right
                // corner.
                case "line": dc.DrawLine(pen ?? new Pen(fill, l.StrokeWidth), r.TopLeft, r.BottomRight); break;
                case "ticks": var tickCenter = new Point(r.X + r.Width / 2, r.Y + r.Height / 2); var tickRadius = Math.Min(r.Width, r.Height) / 2;
                    // Ticks are spaced evenly from StartAngle. Because y grows downward, angles
                    // turn clockwise. Every fourth tick starts at .88 of the radius instead of
                    // .95, so it is drawn longer.
                    for (int i = 0; i < l.Count; i++) { var angle = (l.StartAngle + i * 360.0 / l.Count) * Math.PI / 180; var inner = tickRadius * (i % 4 == 0 ? .88 : .95); dc.DrawLine(pen ?? new Pen(fill, Math.Max(.5, l.StrokeWidth)), new Point(tickCenter.X + Math.Cos(angle) * inner, tickCenter.Y + Math.Sin(angle) * inner), new Point(tickCenter.X + Math.Cos(angle) * tickRadius, tickCenter.Y + Math.Sin(angle) * tickRadius)); }
                    break;
                case "text":
                    // Bound text comes from LiveText. Empty text, including from unknown bindings,
                    // draws nothing.
                    var text = l.Binding == "none" ? l.Text : LiveText(l.Binding, telemetry, widget);
                    if (string.IsNullOrEmpty(text)) break;
                    // The font falls back from the layer to the design to the theme.
                    var typeface = new Typeface(FontCatalog.Resolve(l.Font ?? design?.Font ?? theme.Font), FontStyles.Normal, l.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
                    FormattedText MakeText(double size) => new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, size, fill ?? Brushes.Transparent, 1.0);
                    // Single-line text wider than the box shrinks in proportion. For example, 300
                    // wide in a 150 box halves the size. MaxTextWidth then wraps any remaining
                    // text at the box width.
                    var size = l.FontSize * (design?.Scale ?? 1); var formatted = MakeText(size); if (!text.Contains('\n') && formatted.Width > r.Width) size *= r.Width / formatted.Width; formatted = MakeText(Math.Max(.5, size)); formatted.MaxTextWidth = Math.Max(1, r.Width);
                    // Text still taller than the box is scaled by the height ratio, with a 2%
                    // margin.
                    if (formatted.Height > r.Height) { size *= r.Height / formatted.Height * .98; formatted = MakeText(Math.Max(.5, size)); formatted.MaxTextWidth = Math.Max(1, r.Width); }
                    formatted.TextAlignment = l.Align == "center" ? TextAlignment.Center : l.Align == "right" ? TextAlignment.Right : TextAlignment.Left;
                    dc.PushClip(new RectangleGeometry(r));
                    dc.DrawText(formatted, r.TopLeft);
                    dc.Pop();
                    break;
                case "bar":
                    // The outline is drawn only when a stroke exists. The fill width is box width
                    // times progress.
                    if (pen != null) dc.DrawRoundedRectangle(null, pen, r, l.Radius, l.Radius);
                    dc.DrawRoundedRectangle(fill, null, new Rect(r.X, r.Y, r.Width * progress, r.Height), l.Radius, l.Radius);
                    break;
                case "arc":
                    // At zero progress there is no arc to draw.
                    if (progress <= 0) break;
                    // An unset sweep on a progress binding means a full circle. The cap keeps the
                    // end point apart from the start, since an arc that ends where it begins draws
                    // nothing. For example, SweepAngle 270 at progress .5 sweeps 135.
                    var sweep = Math.Min(359.99, (l.SweepAngle == 0 && l.Binding == "progress" ? 360 : l.SweepAngle) * progress);
                    var center = new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
                    Point At(double a) => new(center.X + Math.Cos(a * Math.PI / 180) * r.Width / 2, center.Y + Math.Sin(a * Math.PI / 180) * r.Height / 2);
                    var geometry = new StreamGeometry();
                    using (var ctx = geometry.Open())
                    {
                        ctx.BeginFigure(At(l.StartAngle), false, false);
                        // The large-arc flag is needed once the sweep passes 180, or the short way
                        // round would be drawn.
                        ctx.ArcTo(At(l.StartAngle + sweep), new Size(r.Width / 2, r.Height / 2), 0, sweep > 180, SweepDirection.Clockwise, true, false);
                    }
                    dc.DrawGeometry(null, pen ?? (new Pen(fill, l.StrokeWidth) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }), geometry);
                    break;
                case "chart":
                    // Any binding other than cpu or download charts the upload history. At least
                    // two samples are needed to form a line.
                    var values = l.Binding == "cpu" ? telemetry?.CpuHistory : l.Binding == "download" ? telemetry?.DownloadHistory : telemetry?.UploadHistory;
                    if (values == null || values.Count < 2) break;
                    // CPU is a percentage, so it is scaled to 100. Network series scale to their
                    // own peak, at least 1.
                    var max = l.Binding == "cpu" ? 100.0 : Math.Max(1, values.Max());
                    var line = new StreamGeometry();
                    using (var ctx = line.Open())
                        for (int i = 0; i < values.Count; i++)
                        {
                            // Samples are spread evenly across the width. Values are measured up
                            // from the bottom and clamped to the box.
                            var p = new Point(r.X + i * r.Width / (values.Count - 1), r.Bottom - Math.Clamp(values[i] / max, 0, 1) * r.Height);
                            if (i == 0) ctx.BeginFigure(p, false, false); else ctx.LineTo(p, true, false);
                        }
                    dc.DrawGeometry(null, pen ?? new Pen(fill, l.StrokeWidth), line);
                    break;
                case "polyline":
                case "polygon":
                    var path = new StreamGeometry();
                    using (var ctx = path.Open())
                        for (int i = 0; i < l.Points.Count; i++)
                        {
                            var p = l.Points[i]; var at = new Point(r.X + p.X * r.Width, r.Y + p.Y * r.Height);
                            // A polygon is closed and filled. A polyline stays open and, without a
                            // stroke, uses a fill-colored pen.
                            if (i == 0) ctx.BeginFigure(at, l.Type == "polygon", l.Type == "polygon"); else ctx.LineTo(at, true, false);
                        }
                    dc.DrawGeometry(l.Type == "polygon" ? fill : null, pen ?? (l.Type == "polyline" ? new Pen(fill, l.StrokeWidth) : null), path);
                    break;
            }
            // Pops the rotation and then the opacity pushed for this layer.
            dc.Pop(); dc.Pop();
        }
        dc.Pop();
    }

    /// <summary>
    /// Telemetry percentages are divided by 100, and clock parts become fractions of their range.
    /// Missing telemetry gives 0, unknown bindings give 1, and results are clamped to 0..1.
    /// </summary>
    private static double Fraction(string binding, TelemetryService? t) => Math.Clamp(binding switch
    {
        "cpu" => t == null ? 0 : t.Cpu / 100, "memory" => t == null ? 0 : t.Memory / 100, "disk" => t == null ? 0 : t.Disk / 100,
        "hours" => DateTime.Now.Hour / 24.0, "minutes" => DateTime.Now.Minute / 60.0, "seconds" => DateTime.Now.Second / 60.0, _ => 1}, 0, 1);
    /// <summary>
    /// Missing telemetry reads "Unavailable". Dates format in the current culture. Countdown parts
    /// come from Remaining, and unknown bindings yield an empty string.
    /// </summary>
    private static string LiveText(string binding, TelemetryService? t, WidgetSpec? widget) => binding switch
    {
        "cpu" => t?.CpuLabel ?? "Unavailable", "memory" => t?.MemoryLabel ?? "Unavailable", "disk" => t?.DiskLabel ?? "Unavailable",
        "download" => t?.DownloadLabel ?? "Unavailable", "upload" => t?.UploadLabel ?? "Unavailable", "hours" => DateTime.Now.ToString("HH"), "minutes" => DateTime.Now.ToString("mm"), "seconds" => DateTime.Now.ToString("ss"), "time" => DateTime.Now.ToString("HH:mm"),
        "date" => DateTime.Now.ToString("dd MMM yyyy"), "weekday" => DateTime.Now.ToString("dddd"), "month" => DateTime.Now.ToString("MMMM"), "year" => DateTime.Now.ToString("yyyy"), "remainingHours" => Remaining(widget).Hours.ToString("00"), "remainingMinutes" => Remaining(widget).Minutes.ToString("00"), "remainingSeconds" => Remaining(widget).Seconds.ToString("00"),
        "days" => ((int)Remaining(widget).TotalDays).ToString("00"),
        "value" => WidgetData.Read(widget, t).Value, "detail" => WidgetData.Read(widget, t).Detail, "progress" => WidgetData.Read(widget, t).Progress.ToString("P0"), _ => ""};
    /// <summary>
    /// The remaining time is in seconds. A null widget yields zero.
    /// </summary>
    private static TimeSpan Remaining(WidgetSpec? widget) => TimeSpan.FromSeconds(widget == null ? 0 : WidgetBehaviors.Remaining(WidgetBehaviors.Resolve(widget), DateTimeOffset.UtcNow));
    /// <summary>
    /// Design overrides win over palette entries. "surface" also takes the design background.
    /// Unrecognized tokens pass through unchanged, to be read as literal colors.
    /// </summary>
    private static string Token(string token, WidgetDesign? design, ThemeManifest theme) => token switch
    {
        "background" => design?.Background ?? theme.Palette.Background,
        "surface" => design?.Background ?? theme.Palette.Surface,
        "foreground" => design?.Foreground ?? theme.Palette.Foreground,
        "muted" => design?.Muted ?? theme.Palette.Muted,
        "accent" or "accentColor" => design?.AccentColor ?? (design?.Accent == "secondary" ? theme.Palette.Secondary : design?.Accent == "foreground" ? theme.Palette.Foreground : theme.Palette.Accent),
        "secondary" => theme.Palette.Secondary,
        _ => token
    };
    /// <summary>
    /// A null token or "none" means no brush, which leaves that fill or stroke undrawn.
    /// </summary>
    private static Brush? Brush(string token, WidgetDesign? design, ThemeManifest theme) => token is null or "none" ? null : WallpaperRenderer.Brush(Token(token, design, theme));
}
