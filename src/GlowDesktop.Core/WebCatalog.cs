/*
 * Checks a proposed web layout for a widget and applies it to the theme manifest. Apply is the
 * entry point: it caps the JSON size, rejects duplicate keys, deserializes the artwork and runs
 * Validate. Validate walks the element tree through ValidateNode, which also checks every property
 * through ValidatePaths and fixed option lists. Apply then compares the result with the widget's
 * saved layers and earlier web layout, using LayoutFingerprint and ReadingGroups, so that
 * readings, charts, styles and animations are kept and no unrelated readings are added. The
 * widget's design is replaced only after every check passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GlowDesktop.Core;

/// <summary>
/// Every validation failure throws InvalidDataException with a message meant for display.
/// </summary>
public static class WebCatalog
{
    /// <summary>
    /// Only these element types may have children; ValidateNode rejects children on any other type,
    /// and LayoutFingerprint drops these types when they end up with no shaped children.
    /// </summary>
    private static readonly HashSet<string> Containers = new() { "Layout", "Panel" };

    /// <summary>
    /// Allowed values for a Text element's binding property. Any other string fails in
    /// ValidateNode.
    /// </summary>
    private static readonly HashSet<string> Bindings = new()
    {
        "title", "userText", "value", "detail", "time", "hours", "minutes", "seconds", "date", "weekday", "day", "month", "year",
        "progress", "days", "remainingHours", "remainingMinutes", "remainingSeconds", "cpu", "memory", "disk", "download", "upload"
    };

    /// <summary>
    /// Allowed property names per element type. A type missing from this map, or a property not in
    /// its list, fails in ValidateNode.
    /// </summary>
    private static readonly Dictionary<string, string[]> Fields = new()
    {
        ["Layout"] = new[] { "direction", "gap", "padding", "align", "justify", "grow" },
        ["Panel"] = new[] { "direction", "gap", "padding", "align", "justify", "grow", "material", "tone", "edge", "inset" },
        ["Text"] = new[] { "binding", "text", "size", "tone", "align", "grow", "emphasis", "tracking", "case", "layerIndex" },
        ["Progress"] = new[] { "appearance", "grow", "tone", "segments", "source" },
        ["Chart"] = new[] { "source", "appearance", "grow", "tone" },
        ["Metrics"] = new[] { "appearance", "grow" },
        ["Calendar"] = new[] { "appearance", "grow" },
        ["Clock"] = new[] { "appearance", "grow" },
        ["Signal"] = new[] { "appearance", "grow" },
        ["Instrument"] = new[] { "grow" },
        ["LegacyCanvas"] = new[] { "grow" },
        ["Artwork"] = new[] { "paths", "grow", "motion", "duration" },
        ["Motif"] = new[] { "kind", "grow", "tone", "seed", "density", "motion", "duration" },
        ["Rule"] = new[] { "tone", "grow" },
        ["Checklist"] = new[] { "grow" }
    };

    /// <summary>
    /// Allowed tone values inside an Artwork path object, checked by ValidatePaths.
    /// </summary>
    private static readonly string[] PathTones = { "foreground", "muted", "accent", "secondary", "background", "surface" };

    /// <summary>
    /// All five values must be finite. The content may overflow its box by at most 2 units on each
    /// axis: width 100 with scrollWidth 102 fits, but scrollWidth 102.5 does not. Boxes shorter
    /// than 8 or fonts under 9 never fit.
    /// </summary>
    public static bool TextFits(double width, double height, double scrollWidth, double scrollHeight, double fontSize) =>
        new[] { width, height, scrollWidth, scrollHeight, fontSize }.All(double.IsFinite)
        && width >= 1 && height >= 8 && fontSize >= 9
        && scrollWidth <= width + 2 && scrollHeight <= height + 2;

    public static bool Supports(WidgetSpec widget) => ThemeCodec.WidgetKinds.Contains(widget.Kind);

    /// <summary>
    /// True when any Text element is bound to "title" or has literal text equal to the widget
    /// title, ignoring case and surrounding spaces. Returns false when the widget has no web
    /// design.
    /// </summary>
    public static bool HasInnerTitle(WidgetSpec widget) =>
        widget.Design?.Web?.Elements.Values.Any(n => n.Type == "Text"
            && (String(n, "binding") == "title"
                || String(n, "text").Trim().Equals(widget.Title.Trim(), StringComparison.OrdinalIgnoreCase))) ?? false;

    /// <summary>
    /// Returns the fallback when the key is missing or holds a non-string JSON value, so a number
    /// stored as the string "2" is not read here as a number.
    /// </summary>
    public static string String(WebNode node, string key, string fallback = "") =>
        node.Props.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : fallback;

    /// <summary>
    /// Returns the fallback for a missing key, a non-number value, or a number that does not fit a
    /// double.
    /// </summary>
    public static double Number(WebNode node, string key, double fallback = 0) =>
        node.Props.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number)
            ? number
            : fallback;

    /// <summary>
    /// Structural checks run first, then the content rules. A bridge spec skips every content rule
    /// after the legacy-canvas check.
    /// </summary>
    public static void Validate(WebSpec spec, WidgetSpec widget)
    {
        if (!Supports(widget))
        {
            throw new InvalidDataException("This instrument currently uses the native renderer.");
        }

        // The root must exist, resolve to an element, and be a Layout. Element counts from 2 to 40
        // are accepted.
        if (spec?.Elements is not { Count: >= 2 and <= 40 }
            || spec.Root is null
            || !spec.Elements.TryGetValue(spec.Root, out var root)
            || root is null
            || root.Type != "Layout")
        {
            throw new InvalidDataException("A web canvas needs a Layout root and 2–40 elements.");
        }

        var visited = new HashSet<string>();
        // ValidateNode adds each id it reaches to visited and throws on a revisit. An equal count
        // therefore means every element is reachable from the root.
        ValidateNode(spec.Root, 0, spec, widget, visited);
        if (visited.Count != spec.Elements.Count)
        {
            throw new InvalidDataException("The web layout contains unreachable elements.");
        }

        var nodes = spec.Elements.Values;
        // A LegacyCanvas element is only allowed when the widget has at least one saved drawing
        // layer.
        if (nodes.Any(n => n.Type == "LegacyCanvas") && widget.Design?.Layers is not { Count: > 0 })
        {
            throw new InvalidDataException("A legacy canvas requires saved drawing layers.");
        }

        if (WebMigration.IsBridge(spec))
        {
            return;
        }

        var behavior = WidgetBehaviors.Resolve(widget).Type;
        // A clock passes with a Clock element, a "time" binding, or both "hours" and "minutes"
        // bindings. "hours" alone is not enough.
        if (widget.Kind == "clock"
            && !nodes.Any(n => n.Type == "Clock")
            && !HasBinding(spec, "time")
            && (!HasBinding(spec, "hours") || !HasBinding(spec, "minutes")))
        {
            throw new InvalidDataException("The design omitted the live clock.");
        }

        if (behavior == "checklist" && !nodes.Any(n => n.Type == "Checklist"))
        {
            throw new InvalidDataException("The design omitted checklist items.");
        }

        // Any behavior other than "none" or "checklist" must show both the "value" and "detail"
        // readings as Text bindings.
        if (behavior is not ("none" or "checklist") && (!HasBinding(spec, "value") || !HasBinding(spec, "detail")))
        {
            throw new InvalidDataException("The design omitted the widget's live readings.");
        }

        // These behaviors feed a progress value. The flag is used twice: once to require a
        // Progress element, and again further down to forbid a progress-sourced bar when it is
        // false.
        var hasProgress = behavior is "countdown" or "timer" or "counter" or "progress" or "battery";
        if (hasProgress && !nodes.Any(n => n.Type == "Progress"))
        {
            throw new InvalidDataException("The design omitted live progress.");
        }

        // When the widget has saved user text, some Text element must be bound to "userText".
        if (widget.Text.Length > 0 && !HasBinding(spec, "userText"))
        {
            throw new InvalidDataException("The design omitted your saved text.");
        }

        if (widget.Kind == "calendar" && !nodes.Any(n => n.Type == "Calendar"))
        {
            throw new InvalidDataException("The calendar is missing.");
        }

        if (widget.Kind == "performance"
            && !nodes.Any(n => n.Type == "Metrics")
            && (!HasBinding(spec, "cpu") || !HasBinding(spec, "memory") || !HasBinding(spec, "disk")))
        {
            throw new InvalidDataException("CPU, memory and disk readings are required.");
        }

        // A network widget needs both Text bindings and two Chart elements, one with source
        // "download" and one with source "upload".
        if (widget.Kind == "network"
            && (!HasBinding(spec, "download")
                || !HasBinding(spec, "upload")
                || !nodes.Any(n => n.Type == "Chart" && String(n, "source") == "download")
                || !nodes.Any(n => n.Type == "Chart" && String(n, "source") == "upload")))
        {
            throw new InvalidDataException("Network readings and both real histories are required.");
        }

        if (widget.Kind is "radar" or "spectrum" && !nodes.Any(n => n.Type == "Signal"))
        {
            throw new InvalidDataException("The decorative signal is missing.");
        }

        // The checklist rule holds both ways: a Checklist element appears only when the behavior
        // is "checklist".
        if (behavior != "checklist" && nodes.Any(n => n.Type == "Checklist"))
        {
            throw new InvalidDataException("Checklist content requires a checklist behavior.");
        }

        // A Progress element without a source counts as source "progress", so it is rejected for
        // widgets whose behavior feeds no progress.
        if (!hasProgress && nodes.Any(n => n.Type == "Progress" && String(n, "source", "progress") == "progress"))
        {
            throw new InvalidDataException("This widget has no progress source.");
        }
    }

    /// <summary>
    /// Checks the Artwork "paths" value: 1 to 32 path objects. Each may use only the five listed
    /// keys.
    /// </summary>
    private static void ValidatePaths(JsonElement paths)
    {
        if (paths.ValueKind != JsonValueKind.Array || paths.GetArrayLength() is < 1 or > 32)
        {
            throw new InvalidDataException("Artwork uses 1–32 bounded paths.");
        }

        foreach (var path in paths.EnumerateArray())
        {
            if (path.ValueKind != JsonValueKind.Object
                || path.EnumerateObject().Any(p => p.Name is not ("points" or "tone" or "closed" or "strokeWidth" or "fillOpacity")))
            {
                throw new InvalidDataException("Invalid artwork path.");
            }

            // Points form a flat x,y list of even length from 4 to 128 numbers, which gives 2 to
            // 64 points. For example, 6 numbers are three points, while 5 numbers fail.
            if (!path.TryGetProperty("points", out var points)
                || points.ValueKind != JsonValueKind.Array
                || points.GetArrayLength() is < 4 or > 128
                || points.GetArrayLength() % 2 != 0)
            {
                throw new InvalidDataException("Artwork points must be bounded XY pairs.");
            }

            foreach (var point in points.EnumerateArray())
            {
                if (point.ValueKind != JsonValueKind.Number)
                {
                    throw new InvalidDataException("Invalid point.");
                }

                // Each coordinate is range-checked from 0 to 100.
                ThemeCodec.Range(point.GetDouble(), 0, 100, "Artwork coordinate");
            }

            foreach (var property in path.EnumerateObject())
            {
                // Only "tone" and "closed" are tested here. Tone must be one of PathTones and
                // closed must be a JSON boolean. Other keys give false here and are handled below.
                var invalid = property.Name == "tone"
                    ? property.Value.ValueKind != JsonValueKind.String || !PathTones.Contains(property.Value.GetString()!)
                    : property.Name == "closed" && property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False);
                if (invalid)
                {
                    throw new InvalidDataException("Invalid artwork paint.");
                }

                if (property.Name is "strokeWidth" or "fillOpacity")
                {
                    if (property.Value.ValueKind != JsonValueKind.Number)
                    {
                        throw new InvalidDataException("Invalid artwork paint.");
                    }

                    // strokeWidth is range-checked from 0 to 5 and fillOpacity from 0 to 1.
                    ThemeCodec.Range(property.Value.GetDouble(), 0, property.Name == "strokeWidth" ? 5 : 1, "Artwork paint");
                }
            }
        }
    }

    /// <summary>
    /// Builds a hash of the layout's shape so that Apply can detect a repeated layout. Only element
    /// type, direction, rounded grow, binding and child structure count. Literal text, tones,
    /// materials, paths and the Rule and Motif elements are ignored, so a restyle that keeps the
    /// same shape gives the same fingerprint.
    /// </summary>
    public static string LayoutFingerprint(WebSpec spec)
    {
        object? Shape(string id)
        {
            var node = spec.Elements[id];
            if (node.Type is "Rule" or "Motif")
            {
                return null;
            }

            // Children that shape to null are dropped, so a Panel holding only a Rule becomes an
            // empty container and is pruned on the next check.
            var children = node.Children.Select(Shape).Where(c => c != null).ToArray();
            if (Containers.Contains(node.Type) && children.Length == 0)
            {
                return null;
            }

            // Defaults make missing and explicit values match: no direction equals "column", and
            // no grow equals 1 for containers and 0 otherwise. Rounding to one decimal means grow
            // 1.04 and 1.0 hash the same.
            return new
            {
                node.Type,
                Direction = String(node, "direction", "column"),
                Grow = Math.Round(Number(node, "grow", Containers.Contains(node.Type) ? 1 : 0), 1),
                Binding = String(node, "binding"),
                Children = children
            };
        }

        // The shape tree is serialized to JSON, hashed with SHA-256 over its UTF-8 bytes, and
        // returned as hex. If the root itself prunes away, the JSON is "null" and still hashes.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize<object?>(Shape(spec.Root)))));
    }

    /// <summary>
    /// Rejects a new layout that introduces a reading group the old layout lacked. For example, a
    /// clock layout that only had clock/calendar readings fails if the new one adds a Text bound to
    /// "cpu", because that adds "system". Groups may be dropped without failing here.
    /// </summary>
    public static void ValidateRepairScope(WebSpec before, WebSpec after, string kind)
    {
        var added = ReadingGroups(after, kind).Except(ReadingGroups(before, kind)).ToArray();
        if (added.Length != 0)
        {
            throw new InvalidDataException("Artwork added unrelated readings: " + string.Join(", ", added)
                + ". Preserve this widget's existing functions; do not import readings from the whole desktop brief or design studies.");
        }
    }

    /// <summary>
    /// Returns a new manifest with the widget's web design replaced. Any failure throws before
    /// anything is built, so the current manifest is returned to no caller in a changed form.
    /// previous holds fingerprints of layouts already produced, and layoutRepair turns off the
    /// repeat-layout check.
    /// </summary>
    public static ThemeManifest Apply(string json, ThemeManifest current, string id, IReadOnlyCollection<string>? previous = null, bool layoutRepair = false)
    {
        // The cap is 65536 UTF-8 bytes, not characters, so multi-byte text reaches it sooner.
        if (Encoding.UTF8.GetByteCount(json) > 65536)
        {
            throw new InvalidDataException("Web artwork is too large.");
        }

        // The parse limits nesting to 16 levels and exists only for the duplicate-key check. The
        // document is disposed before the typed deserialization below.
        using (var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 }))
        {
            ThemeCodec.RejectDuplicates(document.RootElement);
        }

        var art = JsonSerializer.Deserialize<WebArtwork>(json, ThemeCodec.Json)
            ?? throw new InvalidDataException("No web artwork returned.");
        if (string.IsNullOrWhiteSpace(art.Description) || art.Description.Length > 500)
        {
            throw new InvalidDataException("Missing artwork description.");
        }

        // Single throws when no widget, or more than one, has this id.
        var widget = current.Widgets.Single(w => w.Id == id);
        Validate(art.Spec, widget);

        var fingerprint = LayoutFingerprint(art.Spec);
        // The repeat check compares the new fingerprint with the current web layout and with
        // earlier attempts. Each comparison applies only when its input exists.
        if (!layoutRepair
            && (widget.Design?.Web is { } existing && fingerprint == LayoutFingerprint(existing)
                || previous != null && previous.Contains(fingerprint)))
        {
            throw new InvalidDataException("AI repeated the layout. Your widget is unchanged.");
        }

        if (widget.Design?.Web is { } before)
        {
            ValidateRepairScope(before, art.Spec, widget.Kind);
        }

        var elements = art.Spec.Elements.Values;
        var text = elements.Where(n => n.Type == "Text").ToList();

        // A binding counts as kept when a Text element uses it, or a Clock covers time and date
        // values, or Metrics covers cpu, memory and disk. Any LegacyCanvas or Instrument element
        // makes every binding count as kept.
        bool Keeps(string binding) =>
            text.Any(n => String(n, "binding") == binding)
            || elements.Any(n => n.Type is "LegacyCanvas" or "Instrument"
                || (n.Type == "Clock" && binding is "time" or "hours" or "minutes" or "seconds" or "date")
                || (n.Type == "Metrics" && binding is "cpu" or "memory" or "disk"));

        foreach (var layer in widget.Design?.Layers?.Where(l => l.Type == "text") ?? Enumerable.Empty<VisualLayer>())
        {
            // A literal layer ("none" binding) is kept by a Text with the same literal, or by a
            // userText Text when the layer text equals the widget's saved text. A LegacyCanvas
            // also keeps it. Blank literal layers are never required.
            var missing = layer.Binding == "none"
                ? !string.IsNullOrWhiteSpace(layer.Text)
                    && !text.Any(n => String(n, "text") == layer.Text || layer.Text == widget.Text && String(n, "binding") == "userText")
                    && !elements.Any(n => n.Type == "LegacyCanvas")
                : !Keeps(layer.Binding);
            if (missing)
            {
                throw new InvalidDataException("AI omitted your existing text or live reading. Your widget is unchanged.");
            }
        }

        foreach (var layer in widget.Design?.Layers?.Where(l => l.Type == "chart") ?? Enumerable.Empty<VisualLayer>())
        {
            // Each saved chart layer needs a Chart with the same source as its binding, unless a
            // LegacyCanvas is present.
            if (!elements.Any(n => n.Type == "LegacyCanvas" || n.Type == "Chart" && String(n, "source") == layer.Binding))
            {
                throw new InvalidDataException("The existing live chart source must be kept.");
            }
        }

        var layers = widget.Design?.Layers;
        if (layers != null && !elements.Any(n => n.Type == "LegacyCanvas"))
        {
            // Text layers are grouped by binding, or by "literal:" plus the text for unbound
            // layers. A group needs per-layer references only when its members differ in font,
            // fill or bold. For example, layers 0 and 3 both bound to "value", one bold and one
            // not, require Text elements with layerIndex 0 and 3.
            var styledGroups = layers
                .Select((layer, index) => (Layer: layer, Index: index))
                .Where(x => x.Layer.Type == "text")
                .GroupBy(x => x.Layer.Binding == "none" ? "literal:" + x.Layer.Text : x.Layer.Binding)
                .Where(g => g.Select(x => (x.Layer.Font, x.Layer.Fill, x.Layer.Bold)).Distinct().Count() > 1);
            foreach (var group in styledGroups)
            {
                foreach (var item in group)
                {
                    // The stored layerIndex is read as a double and compared with the int index.
                    // -1 stands for a missing index and matches no layer.
                    if (!text.Any(n => Number(n, "layerIndex", -1) == item.Index))
                    {
                        throw new InvalidDataException("Keep each individually styled reading using its original layerIndex.");
                    }
                }
            }
        }

        if (widget.Design?.Web is { } previousWeb)
        {
            // Each animated Motif or Artwork in the old layout needs a new element of the same
            // type, with the same kind for a Motif, the same motion, and the same duration. A
            // missing duration counts as 9 on both sides.
            foreach (var animated in previousWeb.Elements.Values.Where(n => n.Type is "Motif" or "Artwork" && IsAnimated(n)))
            {
                if (!elements.Any(n => n.Type == animated.Type
                    && (n.Type != "Motif" || String(n, "kind") == String(animated, "kind"))
                    && String(n, "motion") == String(animated, "motion")
                    && Number(n, "duration", 9) == Number(animated, "duration", 9)))
                {
                    throw new InvalidDataException($"Keep the existing {animated.Type} {String(animated, "kind")} animation: motion {String(animated, "motion")}, duration {Number(animated, "duration", 9)} seconds.");
                }
            }

            // Even with no per-element match required, an animated old layout must stay animated
            // somewhere.
            if (previousWeb.Elements.Values.Any(IsAnimated) && !elements.Any(IsAnimated))
            {
                throw new InvalidDataException("Keep the requested artwork animated with a bounded motion property.");
            }

            // This one Motif kind must survive whenever the old layout had it.
            if (previousWeb.Elements.Values.Any(n => n.Type == "Motif" && String(n, "kind") == "omnitrix")
                && !elements.Any(n => n.Type == "Motif" && String(n, "kind") == "omnitrix"))
            {
                throw new InvalidDataException("Keep the user's recognizable Omnitrix device in the new composition.");
            }

            foreach (var node in previousWeb.Elements.Values.Where(n => n.Type == "Text"))
            {
                var binding = String(node, "binding");
                // Old bound Text elements must still be kept by the Keeps rule. Old literal Text
                // elements need a new Text with exactly the same text.
                if (binding.Length > 0 ? !Keeps(binding) : !text.Any(t => String(t, "text") == String(node, "text")))
                {
                    throw new InvalidDataException(binding.Length > 0
                        ? "Keep a Text component with the existing live binding: " + binding + "."
                        : "Keep a Text component with this exact saved label: " + JsonSerializer.Serialize(String(node, "text")) + ".");
                }
            }

            foreach (var node in previousWeb.Elements.Values.Where(n => n.Type == "Chart"))
            {
                if (!elements.Any(t => t.Type == "Chart" && String(t, "source") == String(node, "source")))
                {
                    throw new InvalidDataException("AI omitted an existing live chart source. Your widget is unchanged.");
                }
            }
        }

        // Widgets without a saved design start from the catalog's resolved design. Text styles are
        // remapped to the new spec's elements.
        var design = widget.Design ?? DesignCatalog.Resolve(widget);
        // The revision counter stops at 1,000,000, so repeated redesigns cannot overflow it.
        var updated = widget with
        {
            Design = design with { Web = art.Spec, TextStyles = ManualCustomization.RemapTextStyles(design, art.Spec) },
            RedesignRevision = Math.Min(1000000, widget.RedesignRevision + 1)
        };
        var manifest = current with { Widgets = current.Widgets.Select(w => w.Id == id ? updated : w).ToList() };
        // The serialized result is not used. The manifest is returned only after this call
        // completes without throwing.
        ThemeCodec.Serialize(manifest);
        return manifest;
    }

    /// <summary>
    /// Only these four motions count as animation. "none" or a missing motion does not.
    /// </summary>
    private static bool IsAnimated(WebNode node) => String(node, "motion") is "spin" or "pulse" or "scan" or "float";

    /// <summary>
    /// Recursive check of one element and its subtree. depth starts at 0 at the root, and anything
    /// past 7 fails, allowing eight levels.
    /// </summary>
    private static void ValidateNode(string id, int depth, WebSpec spec, WidgetSpec widget, HashSet<string> visited)
    {
        // Ids are 1 to 40 ASCII letters, digits, hyphens or underscores. visited.Add runs before
        // the lookup, so a child listed twice or a cycle fails on the second visit.
        if (depth > 7
            || string.IsNullOrWhiteSpace(id)
            || id.Length > 40
            || !id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            || !visited.Add(id)
            || !spec.Elements.TryGetValue(id, out var node))
        {
            throw new InvalidDataException("The web layout contains a cycle, duplicate child or invalid reference.");
        }

        if (node is null
            || node.Type is null
            || node.Props is null
            || node.Children is null
            || !Fields.TryGetValue(node.Type, out var allowed)
            || node.Props.Keys.Any(k => !allowed.Contains(k)))
        {
            throw new InvalidDataException("Unsupported web component or property.");
        }

        // Up to 12 children per element, none on non-containers, and a Panel may not be empty.
        if (node.Children.Count > 12
            || !Containers.Contains(node.Type) && node.Children.Count != 0
            || node.Type == "Panel" && node.Children.Count == 0)
        {
            throw new InvalidDataException("Invalid web component children.");
        }

        foreach (var (key, value) in node.Props)
        {
            // layerIndex must be an int32 pointing at a saved text layer. The node must also match
            // that layer: the same literal text for an unbound layer, or the same binding
            // otherwise.
            if (key == "layerIndex")
            {
                var layers = widget.Design?.Layers;
                if (value.ValueKind != JsonValueKind.Number
                    || !value.TryGetInt32(out var index)
                    || index < 0
                    || layers is null
                    || index >= layers.Count
                    || layers[index].Type != "text")
                {
                    throw new InvalidDataException("Text style must reference a saved text layer.");
                }

                var layer = layers[index];
                if (layer.Binding == "none" ? String(node, "text") != layer.Text : String(node, "binding") != layer.Binding)
                {
                    throw new InvalidDataException("Text style reference must match its saved reading.");
                }
            }
            else if (key == "paths")
            {
                ValidatePaths(value);
            }
            else if (key is "grow" or "seed" or "gap" or "padding" or "density" or "segments" or "duration" or "tracking")
            {
                if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number))
                {
                    throw new InvalidDataException("Invalid numeric web property.");
                }

                // "density" is the only listed key that reaches the default, so it runs from 1 to
                // 12. tracking may be slightly negative, down to -0.08.
                var (min, max) = key switch
                {
                    "tracking" => (-0.08, 0.5),
                    "grow" => (0d, 8d),
                    "duration" => (2d, 60d),
                    "gap" => (0d, 40d),
                    "padding" => (0d, 40d),
                    "seed" => (0d, 99999d),
                    "segments" => (4d, 48d),
                    _ => (1d, 12d)
                };
                ThemeCodec.Range(number, min, max, "Web " + key);
            }
            else
            {
                if (value.ValueKind != JsonValueKind.String)
                {
                    throw new InvalidDataException("Web properties must be literal bounded values.");
                }

                var literal = value.GetString()!;
                // Each string property gets its list of allowed values. appearance and source
                // lists depend on the element type; the appearance default covers Progress. An
                // empty list means no list check applies, which is the case for binding and text;
                // those two are checked just below.
                var options = key switch
                {
                    "motion" => new[] { "none", "float", "spin", "pulse", "scan" },
                    "direction" => new[] { "row", "column" },
                    "align" => new[] { "start", "center", "end", "stretch" },
                    "justify" => new[] { "start", "center", "end", "between" },
                    "material" => new[] { "none", "paper", "linen", "glass", "wood" },
                    "tone" => new[] { "background", "surface", "foreground", "muted", "accent", "secondary" },
                    "edge" => new[] { "none", "line", "double", "stitched" },
                    "inset" => new[] { "none", "lifted", "pressed" },
                    "size" => new[] { "micro", "caption", "body", "heading", "hero", "display" },
                    "case" => new[] { "normal", "upper", "lower" },
                    "emphasis" => new[] { "light", "normal", "bold", "italic" },
                    "appearance" => node.Type switch
                    {
                        "Chart" => new[] { "line", "area", "bars" },
                        "Metrics" => new[] { "gauges", "bars", "rows" },
                        "Calendar" => new[] { "month", "strip" },
                        "Clock" => new[] { "analog", "digital", "split" },
                        "Signal" => new[] { "radar", "spectrum" },
                        _ => new[] { "rail", "steps", "ring" }
                    },
                    "source" => node.Type == "Chart"
                        ? new[] { "cpu", "download", "upload" }
                        : new[] { "progress", "cpu", "memory", "disk", "seconds" },
                    "kind" => new[] { "botanical", "topography", "celestial", "geometry", "waves", "webbing", "spider", "skyline", "comic", "circuitry", "omnitrix" },
                    _ => Array.Empty<string>()
                };

                // Literal text is capped at 280 characters, and control characters other than tab
                // and newline fail.
                if (options.Length != 0 && !options.Contains(literal)
                    || key == "binding" && !Bindings.Contains(literal)
                    || key == "text" && (literal.Length > 280 || literal.Any(c => char.IsControl(c) && c is not ('\t' or '\n'))))
                {
                    throw new InvalidDataException("Unsupported web artwork property value.");
                }
            }
        }

        // A Text element must have exactly one of binding and text. Having both fails, and so does
        // having neither.
        if (node.Type == "Text" && node.Props.ContainsKey("binding") == node.Props.ContainsKey("text"))
        {
            throw new InvalidDataException("Text needs either a live binding or literal text.");
        }

        if (node.Type == "Chart" && !node.Props.ContainsKey("source"))
        {
            throw new InvalidDataException("Chart needs a real history source.");
        }

        if (node.Type == "Artwork" && !node.Props.ContainsKey("paths"))
        {
            throw new InvalidDataException("Artwork needs bounded paths.");
        }

        // Children are checked after the element's own properties, depth-first, in listed order.
        foreach (var child in node.Children)
        {
            ValidateNode(child, depth + 1, spec, widget, visited);
        }
    }

    /// <summary>
    /// Only Text elements count here. A Clock or Metrics element does not satisfy a binding check.
    /// </summary>
    private static bool HasBinding(WebSpec spec, string binding) =>
        spec.Elements.Values.Any(n => n.Type == "Text" && String(n, "binding") == binding);

    /// <summary>
    /// Maps a binding or source value to its reading group. title, userText and the empty string
    /// fall in no group. Any other value, such as "value" or "progress", falls into "behavior".
    /// </summary>
    internal static string BindingCategory(string binding) => binding switch
    {
        "time" or "date" or "year" or "hours" or "month" or "minutes" or "seconds" or "weekday" or "day" => "clock/calendar",
        "disk" or "cpu" or "memory" => "system",
        "upload" or "download" => "network",
        "title" or "userText" or "" => "",
        _ => "behavior"
    };

    /// <summary>
    /// Collects the reading groups a spec shows. Instrument and LegacyCanvas elements take their
    /// group from the widget kind. Chart and Progress take theirs from the source, so a Progress
    /// without a source adds no group, while a Chart with source "cpu" adds "system".
    /// </summary>
    private static HashSet<string> ReadingGroups(WebSpec spec, string kind) =>
        spec.Elements.Values
            .Select(n => n.Type switch
            {
                "Clock" or "Calendar" => "clock/calendar",
                "Metrics" => "system",
                "Instrument" or "LegacyCanvas" => kind == "performance" ? "system"
                    : kind == "network" ? "network"
                    : kind is "clock" or "calendar" ? "clock/calendar"
                    : "behavior",
                "Text" => BindingCategory(String(n, "binding")),
                "Chart" or "Progress" => BindingCategory(String(n, "source")),
                _ => ""
            })
            .Where(s => s.Length > 0)
            .ToHashSet();
}
