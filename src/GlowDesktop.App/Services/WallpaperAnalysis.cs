using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GlowDesktop.Core;

namespace GlowDesktop.App.Services;

/// <summary>What the AI is told about the theme's wallpaper: local pixel analysis, and the image only when allowed.</summary>
public static class WallpaperAnalysis
{
    public static WallpaperContext Read(ThemeManifest theme, bool includeImage)
    {
        var preview = WallpaperRenderer.Preview(theme);
        const int width = 320, height = 180;
        var pixels = new byte[width * height * 4];
        new FormatConvertedBitmap(new TransformedBitmap(preview, new ScaleTransform((double)width / preview.PixelWidth, (double)height / preview.PixelHeight)),
            PixelFormats.Bgra32, null, 0).CopyPixels(pixels, width * 4, 0);
        var scene = SceneAnalysis.Analyze(pixels, width, height);
        static string Hex(double r, double g, double b) => $"#{(int)r:X2}{(int)g:X2}{(int)b:X2}";
        // Twelve zones of a 4 × 3 grid, each with its mean colour, brightness and brightness spread.
        var zones = new List<BackdropZone>();
        for (int row = 0; row < 3; row++)
            for (int column = 0; column < 4; column++)
            {
                double r = 0, g = 0, b = 0, sum = 0, squares = 0; int n = 0;
                for (int y = row * height / 3; y < (row + 1) * height / 3; y++)
                    for (int x = column * width / 4; x < (column + 1) * width / 4; x++, n++)
                    {
                        int i = (y * width + x) * 4; b += pixels[i]; g += pixels[i + 1]; r += pixels[i + 2];
                        var light = (pixels[i + 2] * .2126 + pixels[i + 1] * .7152 + pixels[i] * .0722) / 255; sum += light; squares += light * light;
                    }
                zones.Add(new(column / 4.0, row / 3.0, Hex(r / n, g / n, b / n), Math.Round(sum / n, 3), Math.Round(Math.Sqrt(Math.Max(0, squares / n - Math.Pow(sum / n, 2))), 3)));
            }
        // Dominant colours: the five fullest buckets of 3 bits per channel, each given its mean colour.
        var colors = Enumerable.Range(0, width * height).Select(p => p * 4)
            .GroupBy(i => pixels[i + 2] >> 5 << 6 | pixels[i + 1] >> 5 << 3 | pixels[i] >> 5)
            .OrderByDescending(g => g.Count()).Take(5)
            .Select(g => Hex(g.Average(i => pixels[i + 2]), g.Average(i => pixels[i + 1]), g.Average(i => pixels[i]))).ToList();
        var w = theme.Wallpaper;
        var brightness = scene.Cells.Average(c => c.Brightness);
        var subject = string.Join(", ", new[] { w.Credit?.Title, w.SearchQuery, w.Pattern + " wallpaper", brightness < .35 ? "mostly dark" : brightness > .65 ? "mostly light" : "mid-toned" }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var scale = Math.Min(1, 1280.0 / preview.PixelWidth);
        return new(subject, colors, zones, includeImage ? JpegDataUrl(scale < 1 ? new TransformedBitmap(preview, new ScaleTransform(scale, scale)) : preview, 82) : null, scene);
    }

    /// <summary>An image as a JPEG data URL, the form image parts are sent in.</summary>
    internal static string JpegDataUrl(BitmapSource image, int quality)
    {
        var encoder = new JpegBitmapEncoder { QualityLevel = quality };
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return "data:image/jpeg;base64," + Convert.ToBase64String(stream.ToArray());
    }
}
