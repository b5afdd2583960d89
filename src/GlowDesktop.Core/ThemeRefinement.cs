/*
 * Parses a size- and depth-limited JSON edit, rejects duplicate keys, and merges only the fields
 * it carries into a copy of a theme manifest. When a widget is selected, the edit may only update
 * or remove that widget. Widget IDs are checked against the original set so each ID is touched at
 * most once. Removals, font clearing, updates and additions are then applied in that order. The
 * result is validated, and it is rejected if it serializes the same as the original apart from its
 * description.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace GlowDesktop.Core;

/// <summary>A bounded AI edit. It contains only changed fields; authority fields such as schema, settings, signature and Glow-owned widget subtrees are impossible to express here.</summary>
public sealed record ThemeRefinement(
    string Description,
    string? Name = null,
    string? Mode = null,
    string? Font = null,
    PaletteUpdate? Palette = null,
    WallpaperUpdate? Wallpaper = null,
    List<WidgetUpdate>? WidgetUpdates = null,
    List<string>? RemoveWidgetIds = null,
    List<WidgetSpec>? AddWidgets = null)
{
    public static ThemeManifest ParseAndApply(string json, ThemeManifest original, string? selectedWidgetId = null)
    {
        // The limit counts UTF-8 bytes, not characters, and is checked before any parsing happens.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > 65536) throw new InvalidDataException("Refinement exceeds 64 KB.");
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
        // The JSON is parsed twice: this document serves only the duplicate-key check, and the
        // deserializer below reads the raw string again.
        ThemeCodec.RejectDuplicates(doc.RootElement);

        var edit = JsonSerializer.Deserialize<ThemeRefinement>(json, ThemeCodec.Json) ?? throw new InvalidDataException("Refinement is empty.");
        // Every result is stamped with schema version 4, whatever version the original had, and
        // the comparison at the end uses this stamped copy.
        var manifest = original with { SchemaVersion = 4 };
        var updates = edit.WidgetUpdates ?? []; var removed = edit.RemoveWidgetIds ?? []; var added = edit.AddWidgets ?? [];

        if (selectedWidgetId is not null)
        {
            if (!manifest.Widgets.Any(w => w.Id == selectedWidgetId)) throw new InvalidDataException("The selected widget no longer exists. Select it again.");
            // In scoped mode, any top-level field, any added widget, a null update, or an update
            // or removal naming another ID fails the whole edit. Description is not checked
            // because it is always replaced.
            if (edit.Name is not null || edit.Mode is not null || edit.Font is not null || edit.Palette is not null || edit.Wallpaper is not null ||
                added.Count != 0 || updates.Any(u => u is null || u.Id != selectedWidgetId) || removed.Any(id => id != selectedWidgetId))
            {
                throw new InvalidDataException("The AI tried to change something outside the selected widget. Nothing was changed; try a more specific instruction or select Whole desktop.");
            }
        }
        // Each list is capped separately, so up to 24 widget operations can pass.
        if (updates.Count > 8 || removed.Count > 8 || added.Count > 8) throw new InvalidDataException("Too many widget edits.");

        var ids = manifest.Widgets.Select(w => w.Id).ToHashSet(StringComparer.Ordinal);
        var changed = new HashSet<string>(StringComparer.Ordinal);
        // The changed set is shared by both loops, so a widget that is both updated and removed
        // fails in the removal loop.
        foreach (var u in updates) if (u is null || !ids.Contains(u.Id) || !changed.Add(u.Id)) throw new InvalidDataException("Refinement updates an unknown or duplicate widget ID.");
        foreach (var id in removed) if (!ids.Contains(id) || !changed.Add(id)) throw new InvalidDataException("Refinement removes an unknown, duplicate or simultaneously edited widget.");

        var next = manifest with
        {
            Name = edit.Name ?? manifest.Name,
            Description = edit.Description,
            Mode = edit.Mode ?? manifest.Mode,
            Font = edit.Font ?? manifest.Font,
            Palette = edit.Palette?.Apply(manifest.Palette) ?? manifest.Palette,
            Wallpaper = edit.Wallpaper?.Apply(manifest.Wallpaper) ?? manifest.Wallpaper
        };
        // When the edit sets a font, each widget whose design resolves has its design, text-style
        // and layer fonts cleared. Layers are rebuilt only if some layer had a font. Updates run
        // after this step, so an update can set a widget font again. Added custom widgets with a
        // design get it resolved through the catalog.
        next.Widgets = manifest.Widgets
            .Where(w => !removed.Contains(w.Id))
            .Select(w => edit.Font is null || DesignCatalog.Resolve(w) is not { } d ? w :
                w with
                {
                    Design = d with { Font = null, TextStyles = d.TextStyles?.ToDictionary(p => p.Key, p => p.Value with { Font = null }), Layers = d.Layers?.Any(l => l.Font is not null) == true ? d.Layers.Select(l => l with { Font = null }).ToList() : d.Layers }
                })
            .Select(w => updates.FirstOrDefault(u => u.Id == w.Id)?.Apply(w) ?? w)
            .Concat(added.Select(w => w is not null && w.Kind == "custom" && w.Design is not null ? w with { Design = DesignCatalog.Resolve(w) } : w))
            .ToList();
        ThemeCodec.Validate(next);
        // Description is ignored here, so a refinement that only rewrites the description is
        // treated as no change and throws.
        if (ThemeCodec.Serialize(next with { Description = manifest.Description }) == ThemeCodec.Serialize(manifest))
            throw new InvalidDataException("The AI returned no actual design changes. Your preview is unchanged; try specifying the widget and property to change.");
        return next;
    }
}
