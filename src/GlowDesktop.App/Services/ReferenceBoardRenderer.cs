using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GlowDesktop.Core;

namespace GlowDesktop.App.Services;

/// <summary>Draws the selected design studies side by side on one JPEG contact sheet.</summary>
public static class ReferenceBoardRenderer
{
    const int Panel = 420;

    /// <summary>
    /// Lays out one 420-pixel square panel per reference, left to right, and returns the encoded
    /// board with the bitmap it came from.
    /// </summary>
    public static (ReferenceBoard Board, BitmapSource Image) Build(IReadOnlyList<VisualDesignReference> references, CancellationToken ct)
    {
        var visual = new DrawingVisual();
        using (var draw = visual.RenderOpen())
            for (int i = 0; i < references.Count; i++)
            {
                // Cancellation is checked once per panel; the using block still closes the drawing
                // context when it throws.
                ct.ThrowIfCancellationRequested();
                var r = references[i];
                var box = new Rect(i * Panel, 0, Panel, Panel);
                var ink = Color.FromRgb(0xF2, 0xEE, 0xE6);
                // Each channel stays inside its own band for a non-negative Style. For example,
                // Style 3 gives red 120 + 33 = 153, green 150 + 111 % 90 = 171 and blue 110 + 159
                // % 130 = 139.
                var accent = Color.FromRgb((byte)(120 + r.Style * 11 % 120), (byte)(150 + r.Style * 37 % 90), (byte)(110 + r.Style * 53 % 130));
                draw.DrawRectangle(new LinearGradientBrush(Color.FromRgb((byte)(18 + r.Style * 3), 22, (byte)(30 + r.Style * 4)), Color.FromRgb(40, 44, 52), 60), null, box);
                FormattedText Text(string text, string font, double size, Color color, double width) =>
                    new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(FontCatalog.Resolve(font), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), size, new SolidColorBrush(color), 1) { MaxTextWidth = width };
                // The quiet side holds the type group, so each study shows its own relationship to negative space.
                var x = box.X + (r.QuietSide == "right" ? Panel * .46 : 28);
                var y = r.QuietSide == "top" ? 40 : 120;
                var width = r.QuietSide == "top" ? Panel - 56 : Panel * .5;
                // Fonts needs at least one entry. With a single font, the hero and the small lines
                // share it.
                var hero = Text("10:24", r.Fonts[0], r.QuietSide == "top" ? 84 : 64, ink, width);
                draw.DrawText(hero, new Point(x, y));
                draw.DrawRectangle(new SolidColorBrush(accent), null, new Rect(x, y + hero.Height + 6, width * .6, 2));
                draw.DrawText(Text("WEDNESDAY · 14 MAY", r.Fonts[^1], 15, accent, width), new Point(x, y + hero.Height + 16));
                draw.DrawText(Text("CPU 18%   MEM 42%", r.Fonts[^1], 12, ink, width), new Point(x, y + hero.Height + 42));
                draw.DrawText(Text(r.Title.ToUpperInvariant(), "Segoe UI", 14, ink, Panel - 40), new Point(box.X + 20, Panel - 62));
                draw.DrawText(Text(r.Layout, "Segoe UI", 12, Color.FromRgb(0xA3, 0xA7, 0xB3), Panel - 40), new Point(box.X + 20, Panel - 40));
                draw.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb(90, 255, 255, 255)), 1), box);
            }
        // At least one panel wide, so an empty list still gives a valid bitmap.
        var image = new RenderTargetBitmap(Math.Max(1, references.Count) * Panel, Panel, 96, 96, PixelFormats.Pbgra32);
        image.Render(visual);
        // Frozen so the bitmap can be handed to other threads.
        image.Freeze();
        return (new ReferenceBoard(WallpaperAnalysis.JpegDataUrl(image, 80), [.. references.Select(r => r.Id)]), image);
    }
}
