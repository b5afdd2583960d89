/*
 * Renders a theme's wallpaper into a frozen bitmap, either at a fixed 1600×900 for previews or at
 * the primary screen's pixel size for saving as a PNG. Render opens a DrawingVisual clipped to the
 * target size and has Draw paint the base pattern, handing jungle and forest to JungleRenderer.
 * LayerRenderer then adds any layers on top before the visual is rasterized at 96 DPI. Silk and
 * dunes come from a Random seeded by the theme, so the same theme gives the same ribbons and
 * ridges each time.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GlowDesktop.Core;
using static GlowDesktop.App.Services.JungleRenderer;
using MediaColor = System.Windows.Media.Color;

namespace GlowDesktop.App.Services;

/// <summary>Draws a theme's wallpaper alone: its pattern, image or photo, then its layers.</summary>
public static class WallpaperRenderer
{
    /// <summary>
    /// An unparseable colour string makes ColorConverter throw. The opacity goes on the brush's
    /// Opacity, not on the colour's alpha.
    /// </summary>
    public static Brush Brush(string color, double opacity = 1) => new SolidColorBrush(Color(color)) { Opacity = opacity };
    public static MediaColor Color(string hex) => (MediaColor)ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// Previews match the 1600×900 design space, so silk and dunes draw at scale 1.
    /// </summary>
    public static BitmapSource Preview(ThemeManifest theme) => Render(theme, 1600, 900);

    /// <summary>Writes the wallpaper at the primary screen's pixel size under a fresh name, so the desktop sees a new file.</summary>
    public static string Save(ThemeManifest theme, string directory)
    {
        var encoder = new PngBitmapEncoder();
        // GetSystemMetrics indices 0 and 1 are the primary screen's width and height. With 96 DPI
        // in Render, one drawing unit becomes one bitmap pixel.
        encoder.Frames.Add(BitmapFrame.Create(Render(theme, GetSystemMetrics(0), GetSystemMetrics(1))));
        Directory.CreateDirectory(directory);
        // The millisecond timestamp gives saves within the same second distinct names. Earlier
        // wallpaper files are left in the folder.
        var path = Path.Combine(directory, $"wallpaper-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
        // FileMode.Create overwrites a file that already has this name.
        using (var file = new FileStream(path, FileMode.Create)) encoder.Save(file);
        return path;
    }

    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);

    static BitmapSource Render(ThemeManifest theme, int width, int height)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Ribbons and dunes reach past the canvas (x from -100 to 1700, y down to 950), and a
            // cover-fit image can overflow it; the clip bounds all drawing to the target
            // rectangle.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, width, height)));
            Draw(dc, theme, width, height);
            // Layers are drawn after the base pattern so they paint over it. They use target
            // pixels, because Draw pops its silk and dunes scale before returning.
            if (theme.Wallpaper.Layers is { } layers) LayerRenderer.Draw(dc, layers, width, height, theme);
            dc.Pop();
        }
        // Pbgra32 keeps alpha, and 96 DPI maps one device-independent unit to one pixel.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing makes the bitmap read-only and usable from other threads.
        bitmap.Freeze();
        return bitmap;
    }

    static void Draw(DrawingContext dc, ThemeManifest theme, double width, double height)
    {
        var s = theme.Wallpaper; var p = theme.Palette;
        var full = new Rect(0, 0, width, height);
        // A photo is only a search until it is resolved: it shows its image if it has one, else the plain background.
        var pattern = s.Pattern == "photo" ? s.ImageAsset is null ? "solid" : "image" : s.Pattern;
        // Jungle and forest go wholly to JungleRenderer and skip the sky rectangle below.
        if (pattern is "jungle" or "forest") { JungleRenderer.Draw(dc, s, width, height); return; }
        // Sky overrides the palette background. This fill is all that a solid wallpaper draws.
        dc.DrawRectangle(Brush(s.Sky ?? p.Background), null, full);
        if (pattern == "image")
        {
            var image = WallpaperAssets.Load(s.ImageAsset!);
            // "contain" takes the smaller ratio, so the whole image fits with bars; any other fit
            // takes the larger ratio and covers the target. Example: a 1000×1000 image on 1600×900
            // gives contain 0.9 (900×900 at x 350), and cover 1.6 (1600×1600 at y -350).
            var scale = s.ImageFit == "contain" ? Math.Min(width / image.PixelWidth, height / image.PixelHeight) : Math.Max(width / image.PixelWidth, height / image.PixelHeight);
            double w = image.PixelWidth * scale, h = image.PixelHeight * scale;
            dc.DrawImage(image, new Rect((width - w) / 2, (height - h) / 2, w, h));
            // ImageDim is the opacity of a black overlay; zero or less skips the overlay.
            if (s.ImageDim > 0) dc.DrawRectangle(Brush("#000000", s.ImageDim), null, full);
            return;
        }
        if (pattern == "solid") return;
        // Silk and dunes are drawn in a 1600×900 design space stretched to the target, like the jungle.
        dc.PushTransform(new ScaleTransform(width / 1600, height / 900));
        // A fixed Seed repeats the same sequence of Next calls, so the order of calls below is
        // part of the layout.
        var rnd = new Random(s.Seed);
        MediaColor sky = Color(s.Sky ?? p.Background), accent = Color(p.Accent), second = Color(s.Foliage ?? p.Secondary), mist = Color(s.Mist ?? p.Surface);
        dc.DrawRectangle(new LinearGradientBrush(sky, Mix(sky, mist, .6), 90), null, new(0, 0, 1600, 900));
        // Glow sets the alpha at the halo's centre: 0 gives 40 and 0.5 gives 85. The centre x
        // falls between 400 and 1199.
        dc.DrawEllipse(new RadialGradientBrush(accent with { A = (byte)(40 + 90 * s.Glow) }, accent with { A = 0 }), null, new(400 + rnd.Next(800), pattern == "dunes" ? 330 : 260), 700, 420);
        if (pattern == "silk")
        {
            // Overlapping translucent ribbons; more of them with more detail.
            int count = 4 + (int)(s.Detail * 8);
            // count is 4 + Detail×8, truncated. Detail 0.5 gives 8 ribbons whose bands are 82.5
            // units apart, starting near y 120.
            for (int i = 0; i < count; i++)
            {
                // Each band gets jitter of -40 to 39, and the ribbon is 40 to 129 units thick.
                double y = 120 + i * 660.0 / count + rnd.Next(-40, 40), thick = 40 + rnd.Next(90);
                var ribbon = new StreamGeometry();
                using (var g = ribbon.Open())
                {
                    // The closed, filled figure runs a curved top edge to x 1700, down the right
                    // side, and a curved bottom edge back to x -100.
                    g.BeginFigure(new(-100, y), true, true);
                    g.BezierTo(new(400, y - 180 + rnd.Next(360)), new(1100, y - 180 + rnd.Next(360)), new(1700, y + rnd.Next(-120, 120)), true, false);
                    g.LineTo(new(1700, y + thick + 60), true, false);
                    g.BezierTo(new(1100, y + thick + rnd.Next(-150, 150)), new(500, y + thick + rnd.Next(-150, 150)), new(-100, y + thick), true, false);
                }
                // Even ribbons take accent and odd ribbons take second, each mixed toward mist by
                // a random amount up to .5.
                var tint = Mix(i % 2 == 0 ? accent : second, mist, rnd.NextDouble() * .5);
                // Angle 0 runs the gradient left to right, so each ribbon fades in from
                // transparent at its left end. Glow raises the far end's alpha from 30 to 90.
                dc.DrawGeometry(new LinearGradientBrush(tint with { A = 0 }, tint with { A = (byte)(30 + 60 * s.Glow) }, 0), null, ribbon);
            }
        }
        else
        {
            // Dune ridges from the horizon forward, each nearer one darker, with a lit crest.
            for (int i = 0; i < 5; i++)
            {
                // The five ridges sit near y 470, 565, 660, 755 and 850, each with ±30 of jitter.
                double y = 470 + i * 95 + rnd.Next(-30, 30);
                var dune = new StreamGeometry();
                using (var g = dune.Open())
                {
                    g.BeginFigure(new(-50, y + rnd.Next(-60, 60)), true, true);
                    // Detail lifts the first control point: at Detail 1 it is 140 units above the
                    // ridge line.
                    g.BezierTo(new(300 + rnd.Next(300), y - 140 * s.Detail), new(900 + rnd.Next(300), y + 80), new(1650, y - rnd.Next(120)), true, false);
                    // The sides drop to y 950, below the canvas, so each dune is filled past the
                    // bottom edge.
                    g.LineTo(new(1650, 950), true, false); g.LineTo(new(-50, 950), true, false);
                }
                // As i rises, the sky weight falls from .55 to .15 and the black weight rises from
                // 0 to .32.
                var tone = Mix(Mix(second, sky, .55 - i * .1), Colors.Black, i * .08);
                // The vertical gradient runs from an accent-mixed crest down to the plain tone.
                // The 1.5-unit outline uses accent at .15 + .25·Glow.
                dc.DrawGeometry(new LinearGradientBrush(Mix(tone, accent, .25 * s.Glow), tone, 90), new Pen(JungleRenderer.Brush(accent, .15 + .25 * s.Glow), 1.5), dune);
            }
        }
        // Removes the design-space scale before Render draws the layers.
        dc.Pop();
    }
}
