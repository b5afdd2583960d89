/*
 * Turns theme JSON into a checked ThemeManifest and writes it back, and gives whole-file reads and
 * writes. Parse first scans the raw JSON for repeated property names, then deserializes with the
 * shared options and runs Validate. Validate walks the manifest from the top down: name and mode,
 * palette, wallpaper, then each widget's fields, design and behaviour. It hands layers, web
 * settings and text styles to VisualLayer, WebCatalog and ManualCustomization. Write stages
 * content in a temporary file beside the target and moves it into place, and ReadBounded checks
 * the file's length before reading.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GlowDesktop.Core;

/// <summary>Reads, writes and checks theme manifests. Every rejection is an InvalidDataException.</summary>
public static class ThemeCodec
{
    /// <summary>camelCase JSON shared by every theme, draft, message and result file.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true, MaxDepth = 32 };
    /// <summary>
    /// A new array of the DesignCatalog.Variants keys is built on each access, so the kinds always
    /// follow that catalog.
    /// </summary>
    public static IReadOnlyCollection<string> WidgetKinds => DesignCatalog.Variants.Keys.ToArray();
    public static readonly string[] Fonts = ["Doppio One", "Segoe UI", "Segoe UI Variable", "Bahnschrift", "Cascadia Code", "Consolas", "Georgia", "Palatino Linotype"];
    static readonly string[] Patterns = ["solid", "silk", "dunes", "jungle", "forest", "image", "photo"];
    static readonly string[] Accents = ["primary", "secondary", "foreground"];

    public static ThemeManifest Parse(string json)
    {
        try
        {
            // This pass exists only to look for repeated names and is disposed before the text is
            // deserialized a second time. The Web defaults bind property names without regard to
            // case, so "name" and "Name" would fill one property.
            using (var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 32 })) RejectDuplicates(document.RootElement);
            // Deserialize returns null for the JSON literal null, which is reported as an empty
            // theme.
            var theme = JsonSerializer.Deserialize<ThemeManifest>(json, Json) ?? throw new InvalidDataException("The theme is empty.");
            Validate(theme);
            return theme;
        }
        catch (JsonException e) { throw new InvalidDataException("The theme is not valid JSON: " + e.Message, e); }
    }

    public static string Serialize(ThemeManifest theme) => JsonSerializer.Serialize(theme, Json);

    public static void Validate(ThemeManifest theme)
    {
        if (theme is null) throw new InvalidDataException("The theme is empty.");
        // Schema versions 1 to 4 are accepted.
        if (theme.SchemaVersion is < 1 or > 4) throw new InvalidDataException("Unsupported theme schema version.");
        Text(theme.Name, 1, 120, "Theme name"); Text(theme.Description, 0, 4096, "Theme description");
        if (theme.Mode is not ("dark" or "light")) throw new InvalidDataException("Mode must be dark or light.");
        ValidateFont(theme.Font);
        var p = theme.Palette ?? throw new InvalidDataException("The palette is missing.");
        // Palette colours are required, unlike the optional wallpaper and design colours, so null
        // is refused here before OptionalColor checks the #RRGGBB form.
        foreach (var color in new[] { p.Background, p.Surface, p.Foreground, p.Muted, p.Accent, p.Secondary })
            OptionalColor(color ?? throw new InvalidDataException("A palette colour is missing."));
        var w = theme.Wallpaper ?? throw new InvalidDataException("The wallpaper is missing.");
        if (!Patterns.Contains(w.Pattern)) throw new InvalidDataException("Unknown wallpaper pattern.");
        Range(w.Detail, 0, 1, "Wallpaper detail"); Range(w.Glow, 0, 1, "Wallpaper glow"); Range(w.ImageDim, 0, .9, "Wallpaper dim");
        OptionalColor(w.Sky); OptionalColor(w.Foliage); OptionalColor(w.Mist);
        if (w.ImageFit is not ("cover" or "contain")) throw new InvalidDataException("Unknown image fit.");
        if (w.Pattern == "image" && w.ImageAsset is null) throw new InvalidDataException("An image wallpaper needs an image.");
        // The name allows only letters, digits, underscore and hyphen, plus an optional ".png", so
        // it cannot carry a path separator or "..". For example, "sunset_01.png" passes and "../x"
        // fails.
        if (w.ImageAsset is not null && !Regex.IsMatch(w.ImageAsset, "^[A-Za-z0-9_-]{1,64}(\\.png)?\\z")) throw new InvalidDataException("Invalid wallpaper image name.");
        if (w.SearchQuery is not null) Text(w.SearchQuery, 1, 200, "Photo search");
        VisualLayer.Validate(w.Layers, 64, false);
        if (theme.Widgets is not { Count: >= 1 and <= 16 }) throw new InvalidDataException("A theme needs 1–16 widgets.");
        // Any short-circuits, so a null widget is refused before x.Id would be read. Distinct uses
        // ordinal comparison, so "a" and "A" count as different IDs.
        if (theme.Widgets.Any(x => x is null) || theme.Widgets.Select(x => x.Id).Distinct().Count() != theme.Widgets.Count)
            throw new InvalidDataException("Widget IDs must be unique.");
        foreach (var widget in theme.Widgets) ValidateWidget(widget);
    }

    static void ValidateWidget(WidgetSpec widget)
    {
        if (!IsIdentifier(widget.Id)) throw new InvalidDataException("Invalid widget ID.");
        if (!WidgetKinds.Contains(widget.Kind)) throw new InvalidDataException("Unknown widget kind.");
        Text(widget.Title, 0, 80, "Widget title"); Text(widget.Text, 0, 280, "Widget text"); Text(widget.Brief, 0, 2048, "Widget brief");
        Range(widget.X, 0, 1, "Widget x"); Range(widget.Y, 0, 1, "Widget y");
        Range(widget.Width, .02, 1, "Widget width"); Range(widget.Height, .02, 1, "Widget height");
        // The small margin absorbs floating-point sums: for example, 0.7 + 0.3 can come out
        // slightly above 1 in double arithmetic.
        if (widget.X + widget.Width > 1.00001 || widget.Y + widget.Height > 1.00001) throw new InvalidDataException("Widgets must fit on the desktop.");
        if (widget.Design is { } d)
        {
            // The variant has to appear in some kind's variant list, not necessarily the list of
            // this widget's kind.
            if (d.Variant != "auto" && d.Variant != "custom" && !DesignCatalog.Variants.Values.Any(v => v.Contains(d.Variant))) throw new InvalidDataException("Unknown design variant.");
            if (!DesignCatalog.Surfaces.Contains(d.Surface) || !DesignCatalog.Motions.Contains(d.Motion) || !Accents.Contains(d.Accent))
                throw new InvalidDataException("Unknown surface, motion or accent.");
            if (d.Composition is not ("preset" or "custom" or "overlay" or "composed" or "mini" or "native")) throw new InvalidDataException("Unknown composition.");
            Range(d.Opacity, 0, 1, "Opacity"); Range(d.Scale, .5, 2, "Scale"); Range(d.Radius, 0, 200, "Radius");
            Range(d.BorderWidth, 0, 12, "Border width"); Range(d.Padding, 0, 80, "Padding"); Range(d.ContentOpacity, 0, 1, "Content opacity");
            if (d.BackgroundOpacity is { } background) Range(background, 0, 1, "Background opacity");
            OptionalColor(d.Background); OptionalColor(d.Foreground); OptionalColor(d.Muted); OptionalColor(d.AccentColor); OptionalColor(d.BorderColor);
            if (d.Font is not null) ValidateFont(d.Font);
            VisualLayer.Validate(d.Layers, 64, true);
            if (d.Web is not null) WebCatalog.Validate(d.Web, widget);
        }
        if (widget.Behavior is { } b)
        {
            if (!WidgetBehaviors.Types.Contains(b.Type)) throw new InvalidDataException("Unknown widget function.");
            if (b.TargetUtc is not null && !DateTimeOffset.TryParse(b.TargetUtc, out _)) throw new InvalidDataException("Invalid countdown deadline.");
            // 366 × 86400 = 31,622,400 seconds, which is one leap year.
            Range(b.DurationSeconds, 1, 366 * 86400, "Duration"); Range(b.RemainingSeconds, 0, 366 * 86400, "Remaining time");
            Range(b.Value, -1e9, 1e9, "Value"); Range(b.Goal, 0, 1e9, "Goal"); Text(b.Unit, 0, 24, "Unit");
            // The item count is capped at MaxChecklist, and each item must be non-null with 1–100
            // characters of text.
            if (b.Items is { } items && (items.Count > WidgetBehaviors.MaxChecklist || items.Any(i => i is null || i.Text is not { Length: > 0 and <= 100 })))
                throw new InvalidDataException($"A checklist has 1–{WidgetBehaviors.MaxChecklist} items of up to 100 characters.");
        }
        ManualCustomization.ValidateTextStyles(widget);
    }

    static void Text(string? value, int min, int max, string label)
    {
        // Null always fails, even when min is 0. Control characters are refused except newline,
        // carriage return and tab.
        if (value is null || value.Length < min || value.Length > max || value.Any(c => char.IsControl(c) && c is not '\n' and not '\r' and not '\t'))
            throw new InvalidDataException($"{label} must be {min}–{max} characters of text.");
    }

    public static void Range(double value, double min, double max, string label)
    {
        // NaN makes both comparisons false, so without the IsFinite check it would pass.
        // Infinities are refused here too.
        if (!double.IsFinite(value) || value < min || value > max) throw new InvalidDataException($"{label} must be between {min} and {max}.");
    }

    /// <summary>Null passes; anything else must be a #RRGGBB colour.</summary>
    public static string? OptionalColor(string? color)
    {
        // The colour is returned unchanged so that a caller can check it and use it in one
        // expression.
        if (color is not null && !Regex.IsMatch(color, "^#[0-9A-Fa-f]{6}\\z")) throw new InvalidDataException("Colours must be #RRGGBB.");
        return color;
    }

    /// <summary>A font is named by its family: letters, digits, spaces and hyphens.</summary>
    public static void ValidateFont(string font)
    {
        // The pattern also admits apostrophes, ampersands and periods after a first letter or
        // digit, so a name runs from 1 to 64 characters.
        if (font is null || !Regex.IsMatch(font, "^[\\p{L}\\p{N}][\\p{L}\\p{N} '&.-]{0,63}\\z")) throw new InvalidDataException("Invalid font name.");
    }

    /// <summary>
    /// Identifiers are 1–40 characters and start with an ASCII letter or digit.
    /// </summary>
    public static bool IsIdentifier(string id) => id is not null && Regex.IsMatch(id, "^[A-Za-z0-9][A-Za-z0-9_-]{0,39}\\z");

    /// <summary>Refuses an object that names one property twice, at any depth.</summary>
    public static void RejectDuplicates(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            // Names are compared case-insensitively to match the case-insensitive binding of the
            // Web serializer options.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in element.EnumerateObject())
            {
                // The check recurses into each value, so a repeated name is found at any depth,
                // inside arrays as well.
                if (!names.Add(property.Name)) throw new InvalidDataException($"Duplicate property \"{property.Name}\".");
                RejectDuplicates(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array) foreach (var item in element.EnumerateArray()) RejectDuplicates(item);
    }
}

/// <summary>Whole-file reads and writes: a write never leaves a half-written file behind.</summary>
public static class AtomicFile
{
    public static void Write(string path, string content)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // The temporary file sits in the same directory as the target, so the later move stays on
        // one volume. The GUID keeps concurrent writers from picking the same name.
        var temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew throws instead of reusing a file that already exists. WriteThrough asks
            // the operating system not to hold the bytes in its cache.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(Encoding.UTF8.GetBytes(content));
                // The bytes are flushed to disk before the move, so the renamed file is never
                // short of content.
                stream.Flush(true);
            }
            // The move replaces an existing target. If anything earlier throws, the finally block
            // removes the leftover temporary file, and after a successful move that file no longer
            // exists.
            File.Move(temp, full, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>Reads a UTF-8 text file, refusing one over maxBytes.</summary>
    public static string ReadBounded(string path, int maxBytes = 1024 * 1024)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is checked before reading, so an oversized file is refused without being
        // loaded. The default limit is 1,048,576 bytes.
        if (stream.Length > maxBytes) throw new InvalidDataException($"{Path.GetFileName(path)} is larger than {maxBytes} bytes.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
