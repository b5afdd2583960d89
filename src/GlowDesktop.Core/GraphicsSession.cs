/*
 * Guards an opt-in GPU rendering mode with marker files, bounds image decode sizes, and checks and
 * remaps per-widget text styles and box edits. GraphicsSession keeps its state on disk in one
 * directory. Start writes a pending marker that only a clean Finish deletes, so a marker found at
 * the next Start means the last session never finished cleanly, and the opt-in file is renamed
 * away. ManualCustomization validates style keys against a widget's design, carries node-keyed
 * styles to a new web layout by text signature, and clamps moves and resizes to the unit canvas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GlowDesktop.Core;

/// <summary>Quarantines WebView2 hardware rendering after an unclean opt-in GPU session.</summary>
public sealed class GraphicsSession
{
    private readonly string directory;
    public GraphicsSession(string directory) => this.directory = directory;
    public string EnabledPath => Path.Combine(directory, "web-gpu.enabled");
    public string PendingPath => Path.Combine(directory, "web-gpu-session.pending");
    public bool Active { get; private set; }
    /// <summary>Starts an opt-in GPU session and refuses it if the previous one did not close cleanly.</summary>
    public bool Start()
    {
        if (Active) return true;
        // Opt-in exists only while web-gpu.enabled is present; Quarantine renames it, so Start
        // keeps returning false until that file is recreated.
        if (!File.Exists(EnabledPath)) return false;
        // A marker left by an earlier Start that Finish(true) never cleared means that session
        // ended uncleanly.
        if (File.Exists(PendingPath))
        {
            Quarantine("The previous GPU session did not close cleanly.");
            return false;
        }
        // The marker is written before Active is set, so a crash during this session leaves it for
        // the next Start to find.
        AtomicFile.Write(PendingPath, DateTimeOffset.UtcNow.ToString("O"));
        Active = true;
        return true;
    }
    public void Quarantine(string reason)
    {
        if (File.Exists(EnabledPath)) File.Move(EnabledPath, Path.Combine(directory, "web-gpu.disabled"), true);
        Active = false;
        AtomicFile.Write(Path.Combine(directory, "web-gpu-recovery.txt"), DateTimeOffset.UtcNow.ToString("O") + "\n" + reason);
        // With the marker gone, a later Start is refused only by the missing enabled file, not by
        // quarantining again.
        if (File.Exists(PendingPath)) File.Delete(PendingPath);
    }
    /// <summary>Clears the pending marker after a clean process exit; a later crash is detected.</summary>
    public void Finish(bool clean)
    {
        // A session that Start refused or never began is neither cleared nor quarantined.
        if (!Active) return;
        if (!clean)
        {
            Quarantine("The GPU session exited after an application failure.");
            return;
        }
        if (File.Exists(PendingPath)) File.Delete(PendingPath);
        Active = false;
    }
}

/// <summary>Enforces payload and pixel-count limits before a selected image is decoded.</summary>
public static class ImageBudget
{
    public const long MaxBytes = 40L * 1024 * 1024;
    /// <summary>Validates dimensions and returns the largest dimensions that fit the requested bounds.</summary>
    public static (int Width, int Height) DecodeSize(int width, int height, int maxWidth, int maxHeight)
    {
        // The product is taken as long so large dimensions cannot overflow int before the
        // 100,000,000-pixel check.
        if (width <= 0 || height <= 0 || (long)width * height > 100_000_000) throw new InvalidDataException(
            "Choose an image below 100 megapixels with valid dimensions.");
        // Scale is capped at 1, so images shrink but never grow: 4000×3000 into 1000×1000 gives
        // min(0.25, 0.333) = 0.25 and returns (1000, 750); each side is at least 1.
        var scale = Math.Min(1.0, Math.Min((double)maxWidth / width, (double)maxHeight / height));
        return (Math.Max(1, (int)Math.Floor(width * scale)), Math.Max(1, (int)Math.Floor(height * scale)));
    }
}

/// <summary>Nondestructive individual text and binding-widget transformations.</summary>
public static class ManualCustomization
{
    /// <summary>
    /// Names accepted after the "binding:" prefix; such keys need no matching element in the
    /// design.
    /// </summary>
    public static readonly string[] Bindings = ["title", "userText", "time", "hours", "minutes", "seconds", "date", "weekday", "day", "month",
        "year", "cpu", "memory", "disk", "download", "upload", "value", "detail", "progress", "days", "remainingHours", "remainingMinutes", "remainingSeconds"];
    public static bool IsTextTarget(WidgetSpec widget, string key)
    {
        // "node:ID" must name a Text element of the web design, "layer:N" must index a layer of
        // type "text", and "binding:NAME" must be in Bindings; any other key is rejected.
        return key.StartsWith("node:", StringComparison.Ordinal)
            ? widget.Design?.Web?.Elements.TryGetValue(key[5..], out var node) == true && node.Type == "Text" : key.StartsWith("layer:", StringComparison.Ordinal)
            ? int.TryParse(key[6..], out var i) && i >= 0 && widget.Design?.Layers is { } layers && i < layers.Count && layers[i].Type == "text" : key.StartsWith("binding:", StringComparison.Ordinal) && Bindings.Contains(key[8..]);
    }
    public static void ValidateTextStyles(WidgetSpec widget)
    {
        var styles = widget.Design?.TextStyles;
        if (styles is null) return;
        if (styles.Count > 96) throw new InvalidDataException("Too many individual text styles.");
        foreach (var (key, style) in styles)
        {
            // Throws InvalidDataException for a key over 48 characters, a key IsTextTarget
            // rejects, or a null style.
            if (key.Length > 48 || !IsTextTarget(widget, key) || style is null) throw new InvalidDataException("Invalid text customization target.");
            if (style.Font is not null) ThemeCodec.ValidateFont(style.Font);
            ThemeCodec.OptionalColor(style.Color);
            if (style.Size is { } size) ThemeCodec.Range(size, 9, 180, "Text size");
        }
    }
    /// <summary>Keeps non-node styles and maps node styles by text signature, matching duplicates by their order.</summary>
    public static Dictionary<string, TextStyle>? RemapTextStyles(WidgetDesign original, WebSpec next)
    {
        if (original.TextStyles is null) return null;
        var result = new Dictionary<string, TextStyle>();
        foreach (var (key, style) in original.TextStyles)
        {
            // Layer and binding keys do not depend on node IDs, so they are copied unchanged; node
            // keys missing from the original design are dropped.
            if (!key.StartsWith("node:", StringComparison.Ordinal)) result[key] = style;
            else if (original.Web?.Elements.TryGetValue(key[5..], out var node) == true)
            {
                var signature = Signature(node);
                var oldMatches = original.Web!.Elements.Where(p => p.Value.Type == "Text" && Signature(p.Value) == signature).Select(p => p.Key).ToList();
                var newMatches = next.Elements.Where(p => p.Value.Type == "Text" && Signature(p.Value) == signature).Select(p => p.Key).ToList();
                // Position among same-signature Text nodes pairs old and new: a style on the
                // second of two literal "Hi" texts moves to the second matching node in next.
                var index = oldMatches.IndexOf(key[5..]);
                // A layout with fewer matching Text nodes throws instead of silently losing the
                // style.
                if (index < 0 || index >= newMatches.Count) throw new InvalidDataException("Keep the individually customized text in the new layout.");
                result["node:" + newMatches[index]] = style;
            }
        }
        return result;
    }
    /// <summary>Moves or resizes the widget within the normalized canvas bounds.</summary>
    public static WidgetSpec Transform(WidgetSpec original, double dx, double dy, string edge = "move")
    {
        if (!double.IsFinite(dx) || !double.IsFinite(dy)) throw new InvalidDataException("Invalid pointer position.");
        // Moving keeps the size and clamps the origin inside the canvas: X = 0.9 with Width 0.3
        // clamps to 0.7.
        if (edge == "move") return original with { X = Math.Clamp(original.X + dx, 0, 1 - original.Width), Y = Math.Clamp(original.Y + dy, 0, 1 - original.Height) };
        string[] edges = ["n", "s", "e", "w", "ne", "nw", "se", "sw"];
        if (!edges.Contains(edge)) throw new InvalidDataException("Invalid resize edge.");
        var left = original.X; var top = original.Y; var right = left + original.Width; var bottom = top + original.Height;
        // Width stays within 0.1–0.75 and inside the canvas: with X = 0.2 and Width = 0.3,
        // dragging "e" lets right range over [0.3, 0.95]; compound edges such as "ne" adjust two
        // sides.
        if (edge.Contains('w')) left = Math.Clamp(left + dx, Math.Max(0, right - .75), right - .1);
        if (edge.Contains('e')) right = Math.Clamp(right + dx, left + .1, Math.Min(1, left + .75));
        // Height is held between 0.075 and 0.8 the same way.
        if (edge.Contains('n')) top = Math.Clamp(top + dy, Math.Max(0, bottom - .8), bottom - .075);
        if (edge.Contains('s')) bottom = Math.Clamp(bottom + dy, top + .075, Math.Min(1, top + .8));
        // Rounding to 10 decimals trims floating noise, and the clamps keep the rounded size in
        // range.
        return original with { X = Math.Round(left, 10), Y = Math.Round(top, 10), Width = Math.Clamp(Math.Round(right - left, 10), .1, .75),
            Height = Math.Clamp(Math.Round(bottom - top, 10), .075, .8) };
    }
    /// <summary>
    /// A layerIndex prop takes precedence over binding, and binding over literal text, so nodes
    /// sharing a layer index match whatever their text.
    /// </summary>
    internal static string Signature(WebNode n) => n.Props.ContainsKey("layerIndex")
        ? "layer:" + WebCatalog.Number(n, "layerIndex", 0).ToString() : n.Props.ContainsKey("binding") ?
            "binding:" + WebCatalog.String(n, "binding", "") : "literal:" + WebCatalog.String(n, "text", "");
}
