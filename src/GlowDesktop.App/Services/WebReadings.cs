/*
 * Builds the object a widget page receives: text readings, resolved colors, per-layer text styles,
 * telemetry series, clock and calendar fractions, and layout numbers. Message resolves the
 * widget's design, the theme palette, its behavior and its current reading, then returns either a
 * full "render" object or, when dataOnly is set, a lighter "update" object without styling or
 * layout. Next calls Message with the gate's HasSent flag, serializes the result with
 * ThemeCodec.Json, and lets WebUpdateGate.Prepare decide whether a string goes out. The caller's
 * revision counter is passed by ref so it stays in step with what was sent.
 */
using System.Text.Json;
using GlowDesktop.Core;

namespace GlowDesktop.App.Services;

public static class WebReadings
{
    public static object Message(WidgetSpec widget, ThemeManifest theme, TelemetryService telemetry, long revision, bool dataOnly = false)
    {
        // Every later lookup uses the widget as returned by WebMigration.Ensure, not the one
        // passed in.
        widget = WebMigration.Ensure(widget);
        var design = DesignCatalog.Resolve(widget);
        var palette = theme.Palette;
        var reading = WidgetData.Read(widget, telemetry);
        var now = DateTime.Now;
        var behavior = WidgetBehaviors.Resolve(widget);
        // Converted to a TimeSpan so the readings below can split it into days, hours, minutes and
        // seconds.
        var remaining = TimeSpan.FromSeconds(WidgetBehaviors.Remaining(behavior, DateTimeOffset.UtcNow));
        // Design values win over the theme palette. A custom design background fills both
        // background and surface. Accent takes an explicit AccentColor first. Otherwise
        // design.Accent chooses secondary or foreground, and any other value means the palette
        // accent. Secondary always comes from the palette.
        var colors = new Dictionary<string, string>
        {
            ["background"] = design.Background ?? palette.Background,
            ["surface"] = design.Background ?? palette.Surface,
            ["foreground"] = design.Foreground ?? palette.Foreground,
            ["muted"] = design.Muted ?? palette.Muted,
            ["accent"] = design.AccentColor ?? (design.Accent == "secondary" ? palette.Secondary : design.Accent == "foreground" ? palette.Foreground : palette.Accent),
            ["secondary"] = palette.Secondary,
            ["border"] = design.BorderColor ?? palette.Muted
        };
        // All clock fields come from one DateTime.Now, so they agree within a message. "days" is
        // the whole TotalDays, while the other remaining fields are components. For example, 1 day
        // 3 h 5 min 9 s gives "01", "03", "05", "09".
        var text = new Dictionary<string, string>
        {
            ["title"] = widget.Title,
            ["userText"] = widget.Text,
            ["value"] = reading.Value,
            ["detail"] = reading.Detail,
            ["progress"] = reading.Progress.ToString("P0"),
            ["time"] = now.ToString("HH:mm"),
            ["hours"] = now.ToString("HH"),
            ["minutes"] = now.ToString("mm"),
            ["seconds"] = now.ToString("ss"),
            ["date"] = now.ToString("dd MMM yyyy"),
            ["weekday"] = now.ToString("dddd"),
            ["day"] = now.ToString("dd"),
            ["month"] = now.ToString("MMMM"),
            ["year"] = now.ToString("yyyy"),
            ["days"] = ((int)remaining.TotalDays).ToString("00"),
            ["remainingHours"] = remaining.Hours.ToString("00"),
            ["remainingMinutes"] = remaining.Minutes.ToString("00"),
            ["remainingSeconds"] = remaining.Seconds.ToString("00"),
            ["cpu"] = telemetry.CpuLabel,
            ["memory"] = telemetry.MemoryLabel,
            ["disk"] = telemetry.DiskLabel,
            ["download"] = telemetry.DownloadLabel,
            ["upload"] = telemetry.UploadLabel
        };
        // Filled only on the full render path; the update path returns before the layer loop.
        var tokens = new Dictionary<string, object>();
        // Fractions scale to 0–1: CPU 42 gives 0.42, and 18:00 gives hour 0.75. firstDay is the
        // DayOfWeek number of the month's first day, with Sunday as 0.
        if (dataOnly)
            return new
            {
                type = "update",
                revision,
                readings = text,
                items = WidgetBehaviors.Resolve(widget).Items ?? [],
                progress = reading.Progress,
                series = new { cpu = telemetry.CpuHistory, download = telemetry.DownloadHistory, upload = telemetry.UploadHistory },
                fractions = new { cpu = telemetry.Cpu / 100.0, memory = telemetry.Memory / 100.0, disk = telemetry.Disk / 100.0, seconds = now.Second / 60.0, minute = now.Minute / 60.0, hour = now.Hour / 24.0, progress = reading.Progress },
                calendar = new { year = now.Year, month = now.Month, day = now.Day, firstDay = (int)new DateTime(now.Year, now.Month, 1).DayOfWeek, days = DateTime.DaysInMonth(now.Year, now.Month) },
                motion = telemetry.MotionEnabled && design.Motion != "none"
            };
        // Only text layers are used, but index counts positions in the whole layer list. So
        // "layer:3" always means the fourth layer overall.
        foreach (var (layer, index) in (design.Layers ?? []).Select((l, i) => (l, i)).Where(x => x.l.Type == "text"))
        {
            // A layer bound to "none" is keyed by its own text, so layers showing the same literal
            // share one key.
            var binding = layer.Binding == "none" ? "literal:" + layer.Text : layer.Binding;
            // A fill naming a colors entry resolves to that color, and "accentColor" is treated as
            // "accent". Otherwise a value starting with '#' is used as-is, and anything else falls
            // back to foreground. The font falls back from layer to design to theme.
            var token = new
            {
                fill = colors.GetValueOrDefault(layer.Fill == "accentColor" ? "accent" : layer.Fill, layer.Fill.StartsWith('#') ? layer.Fill : colors["foreground"]),
                font = layer.Font ?? design.Font ?? theme.Font,
                bold = layer.Bold
            };
            // When several layers share a binding, the first one's style is kept. The per-index
            // key below is always written.
            tokens.TryAdd(binding, token);
            tokens["layer:" + index] = token;
        }
        // Width and height scale by 1600 and 900, so a width of 0.25 becomes 400. Padding drops to
        // 0 when any element is a LegacyCanvas and the title is hidden. The title is suppressed
        // when WebCatalog reports an inner title. Fonts are gathered from a copy of the theme
        // holding only this widget.
        return new
        {
            type = "render", revision,
            web = design.Web, readings = text, colors, tokens,
            textStyles = design.TextStyles,
            fonts = FontCatalog.WebFaces(theme with { Widgets = [widget] }),
            items = WidgetBehaviors.Resolve(widget).Items ?? [],
            progress = reading.Progress,
            progressKind = widget.Kind,
            variant = design.Variant,
            composition = design.Composition,
            layers = design.Layers ?? [],
            thresholdType = WidgetBehaviors.Resolve(widget).Type,
            series = new { cpu = telemetry.CpuHistory, download = telemetry.DownloadHistory, upload = telemetry.UploadHistory },
            fractions = new { cpu = telemetry.Cpu / 100.0, memory = telemetry.Memory / 100.0, disk = telemetry.Disk / 100.0, seconds = now.Second / 60.0, minute = now.Minute / 60.0, hour = now.Hour / 24.0, progress = reading.Progress },
            calendar = new { year = now.Year, month = now.Month, day = now.Day, firstDay = (int)new DateTime(now.Year, now.Month, 1).DayOfWeek, days = DateTime.DaysInMonth(now.Year, now.Month) },
            width = widget.Width * 1600.0, height = widget.Height * 900.0,
            font = design.Font ?? theme.Font, opacity = design.Opacity,
            radius = design.Radius,
            borderWidth = (design.Surface == "none" && design.BorderColor is null) ? 0 : design.BorderWidth,
            backgroundOpacity = design.BackgroundOpacity ?? design.Opacity, contentOpacity = design.ContentOpacity, padding = design.Web.Elements.Values.Any(n => n.Type == "LegacyCanvas") && !design.ShowTitle ? 0 : design.Padding, showTitle = design.ShowTitle && !WebCatalog.HasInnerTitle(widget),
            scale = design.Scale,
            surface = design.Surface,
            customBackground = design.Background is not null,
            motion = telemetry.MotionEnabled && design.Motion != "none"
        };
    }

    /// <summary>
    /// The next message for the page, or null when the gate finds nothing new. The revision only
    /// advances once the gate approves a message, so a message the gate rejects does not use up a
    /// number.
    /// </summary>
    public static string? Next(WidgetSpec widget, ThemeManifest theme, TelemetryService telemetry, WebUpdateGate updates, ref long revision)
    {
        // Once the gate has sent something, HasSent turns later messages into data-only updates.
        // The page sees revision + 1 before the counter itself moves.
        var message = Message(widget, theme, telemetry, revision + 1, updates.HasSent);
        // Converted to a JsonObject because Prepare works on the node tree rather than the
        // anonymous object.
        var envelope = JsonSerializer.SerializeToNode(message, ThemeCodec.Json)!.AsObject();
        var prepared = updates.Prepare(envelope);
        if (prepared is not null)
        {
            revision++;
        }
        return prepared;
    }
}
