/*
 * Checks an AI-generated layered artwork for one widget of a theme manifest and, if accepted,
 * returns a new manifest with that widget's design replaced. Apply parses the JSON under size,
 * depth and duplicate-key limits, fills defaults, and carries fonts and colors over from the
 * widget's previous layers. It fades shapes that would hide low-contrast text, then rejects new
 * hex colors, unreadable text, missing live data and layouts that repeat earlier ones. Hero finds
 * the dominant reading element, which Fingerprint and TooSimilar use to compare layouts, and
 * Contrast computes an sRGB luminance ratio from theme tokens. Canvas and MinimumHero size the
 * drawing area, and ValidateCraft checks a finished design against a planned concept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.IO;

namespace GlowDesktop.Core;

public static class AiRedesign
{
    /// <summary>
    /// Candidates are content areas, text bound to value, time, hours or cpu, and unbound text of
    /// font size 28 or more; the largest by area wins, the earliest on ties. Null or no candidates
    /// gives null.
    /// </summary>
    public static ArtBox Hero(IEnumerable<VisualLayer>? layers) =>
        layers?.Where(l => l.Type == "content" || (l.Type == "text" && l.Binding is "value" or "time" or "hours" or "cpu")
            || (l.Type == "text" && l.Binding == "none" && l.FontSize >= 28))
        .OrderByDescending(l => l.Width * l.Height).FirstOrDefault() is { } h ? new(h.X, h.Y, h.Width, h.Height) : null;
    /// <summary>
    /// These widgets must get exactly one content layer from a redesign.
    /// </summary>
    public static bool NeedsContent(WidgetSpec w) => w.Kind is "calendar" or "performance" or "network" or "spectrum" or "radar"
        || WidgetBehaviors.Resolve(w).Type == "checklist";
    /// <summary>
    /// Bar, arc and segments all show progress, so they count as one role; other types must match
    /// exactly.
    /// </summary>
    static bool SameDataRole(VisualLayer a, VisualLayer b) =>
        a.Type == b.Type || ((a.Type is "bar" or "arc" or "segments") && (b.Type is "bar" or "arc" or "segments"));

    /// <summary>
    /// Hashes only rounded geometry, rotation, points and binding, sorted by type then position, so
    /// reordering or recoloring layers leaves the fingerprint unchanged.
    /// </summary>
    public static string Fingerprint(IEnumerable<VisualLayer>? layers) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
        layers?.Select(l => new { l.Type, X = Math.Round(l.X, 2), Y = Math.Round(l.Y, 2), Width = Math.Round(l.Width, 2), Height = Math.Round(l.Height, 2), l.Rotation, l.Points, l.Binding })
            .OrderBy(l => l.Type).ThenBy(l => l.X).ThenBy(l => l.Y), ThemeCodec.Json))));

    public static ThemeManifest Apply(string json, ThemeManifest current, string id, IReadOnlyCollection<string>? previous = null)
    {
        ThemeCodec.Validate(current);
        // The 64 KiB UTF-8 limit is checked before any parsing.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > 65_536) throw new InvalidDataException("Redesign exceeds the artwork budget.");
        using var doc = JsonDocument.Parse(json, new() { MaxDepth = 16 });
        // Duplicate property names are caught on the raw element tree before typed
        // deserialization.
        ThemeCodec.RejectDuplicates(doc.RootElement);
        var response = JsonSerializer.Deserialize<RedesignArtwork>(json, ThemeCodec.Json) ?? throw new InvalidDataException("No artwork returned.");
        if (string.IsNullOrWhiteSpace(response.Description) || response.Description.Length > 500 || response.Layers is not { Count: >= 4 and <= 32 })
            throw new InvalidDataException("AI returned an incomplete composition. Your widget is unchanged.");
        // A zero Count, FontSize or SweepAngle becomes 48, 24 or 270 on layers whose type is not
        // ticks/segments, text or arc respectively; layers of those types keep their own values.
        var layers = response.Layers.Select(l => l is null ? throw new InvalidDataException("Empty artwork layer.") : l with
        {
            Count = l.Type is not ("ticks" or "segments") && l.Count == 0 ? 48 : l.Count,
            FontSize = l.Type != "text" && l.FontSize == 0 ? 24 : l.FontSize,
            SweepAngle = l.Type != "arc" && l.SweepAngle == 0 ? 270 : l.SweepAngle
        }).ToList();
        VisualLayer.Validate(layers, 32, live: true);
        // Duplicate widget ids make SingleOrDefault throw InvalidOperationException instead of
        // this error.
        var widget = current.Widgets.SingleOrDefault(w => w.Id == id) ?? throw new InvalidDataException("Select an existing widget.");
        var design = DesignCatalog.Resolve(widget);
        var previousLayers = design.Layers ?? [];
        var live = layers.Where(l => l.Type == "arc" && l.Binding == "progress").ToList();
        for (int i = 0; i < layers.Count; i++)
        {
            // Arcs, ellipses and ticks whose box exactly equals a progress arc's box, including
            // that arc itself, get circle fit.
            if (layers[i].Type is "arc" or "ellipse" or "ticks" && live.Any(r => r.X == layers[i].X && r.Y == layers[i].Y && r.Width == layers[i].Width && r.Height == layers[i].Height))
                layers[i] = layers[i] with { Fit = "circle" };
            // Bound layers match an old layer with the same binding; unbound text matches
            // identical literal text; unbound non-text never matches, and the first old match
            // wins.
            var old = previousLayers.FirstOrDefault(o => SameDataRole(o, layers[i])
                && (layers[i].Binding != "none" ? o.Binding == layers[i].Binding : layers[i].Type == "text" && o.Text == layers[i].Text));
            var fill = old?.Fill ?? layers[i].Fill;
            var stroke = old?.Stroke ?? layers[i].Stroke;
            if (old is not null && old.Type != layers[i].Type)
            {
                // When the role changes shape, the old paint moves to the slot the new type draws
                // with: an old arc with stroke "accent" turned into a bar gets fill "accent".
                var paint = old.Type == "arc" && old.Stroke is not (null or "none") ? old.Stroke : old.Fill;
                if (layers[i].Type == "arc") stroke = paint; else fill = paint;
            }
            // Font always comes from the match, so unmatched layers end up with no font.
            layers[i] = layers[i] with { Font = old?.Font, Fill = fill, Stroke = stroke };
        }
        for (int i = 0; i < layers.Count; i++)
        {
            var l = layers[i];
            // A solid shape under a later, higher-drawn text layer whose center lies inside it,
            // with contrast below 3, is faded to opacity 0.12 or less so the text stays readable.
            if (l.Type is "rect" or "ellipse" or "polygon" or "material"
                && l.Fill is not ("none" or "background" or "surface")
                && layers.Skip(i + 1).Any(t => t.Type == "text"
                    && t.X + t.Width / 2 >= l.X && t.X + t.Width / 2 <= l.X + l.Width && t.Y + t.Height / 2 >= l.Y && t.Y + t.Height / 2 <= l.Y + l.Height
                    && Contrast(l.Fill, t.Fill, current, design) < 3))
            {
                layers[i] = l with { Opacity = Math.Min(l.Opacity, .12) };
            }
        }
        var palette = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The palette is every color the previous layers used, compared case-insensitively.
        foreach (var old in previousLayers) foreach (var color in new[] { old.Fill, old.Stroke, old.Fill2 }) if (color is not null) palette.Add(color);
        foreach (var layer in layers)
        {
            foreach (var color in new[] { layer.Fill, layer.Stroke, layer.Fill2 })
                if (color?.StartsWith('#') == true && !palette.Contains(color)) throw new InvalidDataException("AI tried to change your colors. Your widget is unchanged; try Redesign again.");
            // Size limits are fractions of the canvas: text under 0.12 wide or 0.04 tall is
            // refused.
            if (layer.Type is "text" or "content" && (layer.Opacity < .6 || layer.Rotation != 0 || layer.Width < .12 || layer.Height < .04 || layer.Fill == "none"))
                throw new InvalidDataException("AI returned unreadable content. Your widget is unchanged.");
        }
        var content = layers.Where(l => l.Type == "content").ToList();
        if (content.Count > 1 || content.Any(l => l.Width < .65 || l.Height < .65 || l.Opacity != 1)
            || (widget.Kind == "custom" && WidgetBehaviors.Resolve(widget).Type == "none" && content.Count > 0))
            throw new InvalidDataException("AI returned an invalid live-content area.");
        if (NeedsContent(widget) && content.Count != 1) throw new InvalidDataException("AI omitted the live content. Your widget is unchanged.");
        bool Has(string binding) => layers.Any(l => l.Type == "text" && l.Binding == binding);
        bool HasLiteral(string? text) => string.IsNullOrWhiteSpace(text) || layers.Any(l => l.Type == "text" && l.Binding == "none" && l.Text == text);
        // Without a content area, bound text must carry the live data: a clock needs time, or both
        // hours and minutes; a behavior needs value or all four countdown parts; set widget text
        // must appear literally.
        if (content.Count == 0)
        {
            if (widget.Kind == "clock" && !Has("time") && (!Has("hours") || !Has("minutes")))
                throw new InvalidDataException("AI omitted the live clock.");
            if (WidgetBehaviors.Resolve(widget).Type != "none" && !Has("value") && !new[] { "days", "remainingHours", "remainingMinutes", "remainingSeconds" }.All(Has))
                throw new InvalidDataException("AI omitted the widget's live value.");
            if (!HasLiteral(widget.Text)) throw new InvalidDataException("AI omitted your widget text.");
        }
        // Custom compositions must keep every old text layer and every old binding, the latter on
        // a layer of the same role.
        if (design.Composition == "custom" || widget.Kind == "custom")
        {
            foreach (var l in previousLayers.Where(l => l.Type == "text" || l.Binding != "none"))
                if (l.Binding == "none" ? !HasLiteral(l.Text) : !layers.Any(n => n.Binding == l.Binding && SameDataRole(n, l)))
                    throw new InvalidDataException("AI removed existing content or data. Your widget is unchanged.");
        }
        var fp = Fingerprint(layers);
        // Rejects a layout equal to the current one, to any fingerprint in previous, or one
        // TooSimilar judges a near copy.
        if (fp == Fingerprint(previousLayers) || (previous is not null && previous.Contains(fp)) || TooSimilar(previousLayers, layers))
            throw new InvalidDataException("AI repeated an earlier layout. Your widget is unchanged; try another Redesign.");
        // The revision counter stops at 1,000,000.
        var updated = widget with { Design = design with { Composition = "custom", Layers = layers }, RedesignRevision = Math.Min(1_000_000, widget.RedesignRevision + 1) };
        var manifest = current with { Widgets = current.Widgets.Select(w => w.Id == id ? updated : w).ToList() };
        // The result is discarded; serialization runs only so an unencodable manifest throws
        // before being returned.
        ThemeCodec.Serialize(manifest);
        return manifest;
    }
    static bool TooSimilar(List<VisualLayer> old, List<VisualLayer> next)
    {
        var a = Hero(old); var b = Hero(next);
        if (a is not null && b is not null)
        {
            // Drift is the Manhattan distance between hero centers; scale is the larger absolute
            // log size ratio, so widths 0.5 to 0.6 give log 1.2 ≈ 0.18, under 0.33 (about a 1.39x
            // change).
            double drift = Math.Abs(a.X + a.Width / 2 - b.X - b.Width / 2) + Math.Abs(a.Y + a.Height / 2 - b.Y - b.Height / 2);
            double scale = Math.Max(Math.Abs(Math.Log(b.Width / a.Width)), Math.Abs(Math.Log(b.Height / a.Height)));
            if (drift < .13 && scale < .33) return true;
        }
        // With fewer than four old layers only the hero test applies.
        if (old.Count < 4) return false;
        int matched = next.Count(n => old.Any(o => o.Type == n.Type && o.Binding == n.Binding && Math.Abs(o.X - n.X) + Math.Abs(o.Y - n.Y) + Math.Abs(o.Width - n.Width) + Math.Abs(o.Height - n.Height) < .08));
        // Needs 80% of the larger count to match: 10 old and 12 new layers need 10 matches, since
        // 9.6 rounds up in effect.
        return matched >= Math.Max(old.Count, next.Count) * .8;
    }
    static double Contrast(string background, string foreground, ThemeManifest theme, WidgetDesign d)
    {
        // Theme tokens resolve through design overrides first, then the palette; anything else is
        // taken as a literal color.
        string Color(string token) => token switch
        {
            "foreground" => d.Foreground ?? theme.Palette.Foreground,
            "muted" => d.Muted ?? theme.Palette.Muted,
            "accent" or "accentColor" => d.AccentColor ?? (d.Accent == "secondary" ? theme.Palette.Secondary
                : d.Accent == "foreground" ? theme.Palette.Foreground : theme.Palette.Accent),
            "secondary" => theme.Palette.Secondary, "background" => d.Background ?? theme.Palette.Background, "surface" => d.Background ?? theme.Palette.Surface, _ => token
        };
        double Light(string token)
        {
            var color = Color(token);
            // "none" counts as black luminance.
            if (color == "none") return 0;
            // Reads #RRGGBB pairs and linearizes each sRGB channel before weighting.
            double C(int start) { double v = Convert.ToInt32(color.Substring(start, 2), 16) / 255.0; return v <= .04045 ? v / 12.92 : Math.Pow((v + .055) / 1.055, 2.4); }
            return .2126 * C(1) + .7152 * C(3) + .0722 * C(5);
        }
        // White against black gives (1 + 0.05) / (0 + 0.05) = 21, the maximum; identical colors
        // give 1.
        double a = Light(background), b = Light(foreground); return (Math.Max(a, b) + .05) / (Math.Min(a, b) + .05);
    }
    public static ArtBox Canvas(WidgetSpec widget)
    {
        var design = DesignCatalog.Resolve(widget);
        // Widget size is a fraction of a 1600×900 reference, scaled up until at least 200×120:
        // 0.1×0.1 gives 160×90, scale 1.333, hence 213×120.
        double width = widget.Width * 1600, height = widget.Height * 900;
        double scale = Math.Max(1, Math.Max(200 / width, 120 / height));
        double pad = design.Surface == "none" && design.Background is null ? 4.0 : design.Padding;
        // A shown title costs padding on both sides, plus 25 more vertically.
        return new(0, 0, width * scale - (design.ShowTitle ? pad * 2 : 0), height * scale - (design.ShowTitle ? pad * 2 + 25 : 0));
    }
    public static ArtBox MinimumHero(WidgetSpec widget)
    {
        if (NeedsContent(widget)) return new(0, 0, .65, .65);
        var c = Canvas(widget);
        // Hero must be at least 180×64 canvas units, capped at 0.55 and 0.3 of the canvas: a
        // 400-wide canvas gives width 0.45.
        return new(0, 0, Math.Min(.55, 180 / c.Width), Math.Min(.3, 64 / c.Height));
    }
    public static void ValidateCraft(WidgetSpec widget, DesignConcept concept)
    {
        var layers = widget.Design.Layers!;
        var hero = Hero(layers);
        // The built hero must sit within a total box difference of 0.02 from the planned one.
        if (hero is null || Math.Abs(hero.X - concept.Hero.X) + Math.Abs(hero.Y - concept.Hero.Y)
            + Math.Abs(hero.Width - concept.Hero.Width) + Math.Abs(hero.Height - concept.Hero.Height) > .02)
            throw new InvalidDataException("AI did not follow its planned composition. Your widget is unchanged.");
        // The material layer must be the planned one, opacity 0.2 or more, covering at least 8% of
        // the canvas.
        if (!layers.Any(l => l.Type == "material" && l.Material == concept.Material && l.Opacity >= .2 && l.Width * l.Height >= .08))
            throw new InvalidDataException("AI omitted the planned material treatment. Your widget is unchanged.");
        if (!NeedsContent(widget) && WidgetBehaviors.Resolve(widget).Type is "countdown" or "timer" or "counter" or "progress" or "battery")
        {
            if (!layers.Any(l => l.Type is "bar" or "arc" or "segments" && l.Binding == "progress"))
                throw new InvalidDataException("AI omitted the live progress indicator. Your widget is unchanged.");
        }
        // The main reading is the first text or content layer whose box equals the hero's exactly.
        var main = layers.First(l => l.Type is "text" or "content" && l.X == hero.X && l.Y == hero.Y && l.Width == hero.Width && l.Height == hero.Height);
        foreach (var text in layers.Where(l => l.Type is "text" or "content" && !ReferenceEquals(l, main)))
        {
            double overlap = Math.Max(0, Math.Min(main.X + main.Width, text.X + text.Width) - Math.Max(main.X, text.X))
                * Math.Max(0, Math.Min(main.Y + main.Height, text.Y + text.Height) - Math.Max(main.Y, text.Y));
            // Other text may cover at most 10% of the smaller of the two areas.
            if (overlap > Math.Min(main.Width * main.Height, text.Width * text.Height) * .1) throw new InvalidDataException("AI placed supporting text over the main reading. Your widget is unchanged.");
        }
    }
}
