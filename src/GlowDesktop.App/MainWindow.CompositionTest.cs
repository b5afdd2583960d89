/*
 * Runs an end-to-end composition check driven by command-line flags. It loads a theme, optionally
 * imports a replacement image, saves the starting state, and renders and captures the preview. It
 * then either replays saved output or calls the generator with a prompt. The result is checked
 * against annotated regions, surviving charts and a single-widget restyle, and any failed check
 * throws. The fields current, before and result hold immutable theme records, so reference and
 * value comparisons show what each step replaced. Fonts are ensured before each RenderPreview, and
 * captures follow rendering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GlowDesktop.App.Services;
using GlowDesktop.App.Views;
using GlowDesktop.Core;

namespace GlowDesktop.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the token after the first occurrence of a flag, or null when the flag is absent or
    /// is the last token; for ["--image","a.png"], Argument("--image") gives "a.png".
    /// </summary>
    string? Argument(string name)
    {
        int index = Array.IndexOf(arguments, name);
        return index >= 0 && index + 1 < arguments.Length ? arguments[index + 1] : null;
    }

    private async Task CompositionTest()
    {
        string productDirectory = ProductData.DirectoryPath;
        // Kept in a field so the final report can say whether the wallpaper may be sent.
        diagnosticSettings = new SettingsStore(productDirectory).Load();
        current = ThemeCodec.Parse(
            AtomicFile.ReadBounded(Argument("--source") ?? ProductData.DraftPath(productDirectory), 65536)
        );
        string? oldAsset = current.Wallpaper.ImageAsset;
        // Without a replacement image, the existing asset is copied from the product's images
        // folder into the wallpaper asset folder, overwriting, so the copy from that folder
        // further down finds it.
        if (oldAsset != null && Argument("--image") == null)
        {
            Directory.CreateDirectory(WallpaperAssets.DirectoryPath);
            File.Copy(
                Path.Combine(productDirectory, "images", oldAsset + ".png"),
                Path.Combine(WallpaperAssets.DirectoryPath, oldAsset + ".png"),
                overwrite: true
            );
        }
        string? image = Argument("--image");
        if (image != null)
        {
            // The with-expressions build new records, leaving earlier snapshots unchanged.
            current = current with
            {
                Wallpaper = current.Wallpaper with
                {
                    Pattern = "image",
                    ImageAsset = WallpaperAssets.Import(image)
                }
            };
        }
        // Re-read because --image may have replaced the asset.
        string? asset = current.Wallpaper.ImageAsset;
        if (asset != null)
        {
            File.Copy(
                Path.Combine(WallpaperAssets.DirectoryPath, asset + ".png"),
                SmokeOutput("wallpaper.png"),
                overwrite: true
            );
        }
        // before keeps this exact reference; the ReferenceEquals check later relies on replay or
        // generation assigning a new object to current.
        ThemeManifest before = current;
        AtomicFile.Write(SmokeOutput("before.glowdesktop.json"), ThemeCodec.Serialize(before));
        AtomicFile.Write(
            SmokeOutput("scene-map.json"),
            JsonSerializer.Serialize(Services.WallpaperAnalysis.Read(before, false), ThemeCodec.Json)
        );
        await FontCatalog.EnsureAvailableAsync(current, CancellationToken.None, null);
        RenderPreview();

        IEnumerable<Border> borders = PreviewCanvas.Children.OfType<Border>();
        // Waits up to 45 seconds per web widget hosted in a Border; a false result throws with the
        // view's last error, and a timeout surfaces as the TimeoutException from WaitAsync.
        foreach (IWebWidgetView view in borders.Select(b => b.Child).OfType<IWebWidgetView>())
        {
            if (!await view.Rendered.Task.WaitAsync(TimeSpan.FromSeconds(45)))
            {
                throw new InvalidOperationException(view.LastError ?? "Preview failed to start.");
            }
        }
        await CaptureComposition("before");

        // --fresh picks create mode and its default prompt, otherwise auto mode; the selection is
        // cleared first.
        bool fresh = arguments.Contains("--fresh");
        SelectWidget(null);
        if (fresh)
        {
            CreateMode.IsChecked = true;
        }
        else
        {
            AutoMode.IsChecked = true;
        }
        PromptBox.Text = Argument("--prompt") ?? (fresh
            ? "Create a NEW beautiful Rainmeter-style desktop around THIS wallpaper. Exactly two widgets: a large airy typographic clock with weekday/date, and compact real CPU/memory/disk readings with CPU history. Use Segoe UI Light and scene-matching colors. Inspect the image, protect its dune ridge and make the widgets feel part of the scenery. No enclosing cards or rings. Keep this wallpaper; do not search for another image."
            : "Recompose this desktop to fit THIS wallpaper beautifully. Keep all four functions and my saved text, colors and font. Analyze the actual image first, protect the main dunes and choose quiet space. Make a cohesive Rainmeter-style composition with floating typography and compact supporting readings, no big cards. You may move and resize widgets. Do not change the wallpaper.");

        // Replay path: parses saved web output instead of calling the generator.
        string? replayTheme = Argument("--replay-theme");
        if (replayTheme != null)
        {
            current = ThemeCodec.Parse(AiThemeClient.NormalizeWebOutput(AtomicFile.ReadBounded(replayTheme, 65536)));
            // With --image, the imported wallpaper from before replaces whatever the replayed
            // theme carried.
            if (Argument("--image") != null)
            {
                current = current with { Wallpaper = before.Wallpaper };
            }
            string? replayPlan = Argument("--replay-plan");
            if (replayPlan != null)
            {
                // The plan is applied against before, with fresh passed to CompositionRules.Apply.
                current = CompositionRules.Apply(
                    JsonSerializer.Deserialize<DesktopComposition>(File.ReadAllText(replayPlan), ThemeCodec.Json)!,
                    current,
                    before,
                    fresh
                );
            }
            await FontCatalog.EnsureAvailableAsync(current, CancellationToken.None, null);
            RenderPreview();
        }
        else
        {
            await GenerateAsync(this, new RoutedEventArgs(), false);
        }

        // Same reference means nothing replaced the theme, so the status text is reported as the
        // failure.
        if (ReferenceEquals(before, current))
        {
            throw new InvalidOperationException("Composition request failed: " + StatusText.Text);
        }
        AtomicFile.Write(SmokeOutput("generated.glowdesktop.json"), ThemeCodec.Serialize(current));
        await CaptureComposition("after");

        string? expectedRegions = Argument("--expected-regions");
        if (expectedRegions != null)
        {
            // Each region lists widgets whose rectangles overlap it strictly; region X 100 width
            // 50 spans 100–150, and a widget at X 150 gives 150 < 150 false, so touching edges are
            // no hit.
            var regions = JsonSerializer.Deserialize<List<ProtectedTestRegion>>(File.ReadAllText(expectedRegions), ThemeCodec.Json)!
                .Select(region => new
                {
                    name = region.Label,
                    hits = current.Widgets
                        .Where(w => w.X < region.Bounds.X + region.Bounds.Width
                            && region.Bounds.X < w.X + w.Width
                            && w.Y < region.Bounds.Y + region.Bounds.Height
                            && region.Bounds.Y < w.Y + w.Height)
                        .Select(w => w.Id)
                        .ToArray()
                })
                .ToArray();
            // The audit is written before throwing so a failing run still leaves the file.
            AtomicFile.Write(
                SmokeOutput("subject-audit.json"),
                JsonSerializer.Serialize(new { passed = regions.All(r => r.hits.Length == 0), regions }, ThemeCodec.Json)
            );
            if (regions.Any(r => r.hits.Length != 0))
            {
                throw new InvalidDataException("A widget covers an independently annotated subject area.");
            }
        }

        ThemeManifest result = current;
        // First throws when no clock widget exists.
        WidgetSpec selected = current.Widgets.First(w => w.Kind == "clock");
        // Generated runs use what the generator reported; replays use the --fresh flag.
        bool created = Argument("--replay-theme") == null ? lastGenerationCreated : fresh;
        // For kept widgets, each old Chart must still have a Chart with the same source in the
        // widget of the same Id; Single throws if that widget is missing or duplicated. Created
        // layouts skip this.
        foreach (WidgetSpec old in created ? new List<WidgetSpec>() : before.Widgets)
        {
            foreach (WebNode chart in old.Design?.Web?.Elements.Values.Where(n => n.Type == "Chart") ?? Array.Empty<WebNode>())
            {
                if (!result.Widgets.Single(w => w.Id == old.Id).Design.Web.Elements.Values.Any(n =>
                        n.Type == "Chart" && WebCatalog.String(n, "source", "") == WebCatalog.String(chart, "source", "")))
                {
                    throw new Exception("A live chart was removed.");
                }
            }
        }

        // Restyles the clock alone using a fixed prompt.
        SelectWidget(selected.Id);
        PromptBox.Text = "is widget ka bg transparent kardo texts visible rahay";
        await GenerateAsync(this, new RoutedEventArgs(), false);

        WidgetSpec restyled = current.Widgets.Single(w => w.Id == selected.Id);
        // Requires background opacity 0, content opacity 1 and an unchanged Behavior by value.
        if (restyled.Design.BackgroundOpacity != 0 || restyled.Design.ContentOpacity != 1 || restyled.Behavior != selected.Behavior)
        {
            throw new Exception("Transparency changed content/function.");
        }
        // Every other widget must equal its counterpart in result by value; Single throws if a
        // sibling vanished.
        if (current.Widgets
            .Where(w => w.Id != selected.Id)
            .Where(w => w != result.Widgets.Single(o => o.Id == w.Id))
            .Any())
        {
            throw new Exception("Selected style changed a sibling.");
        }

        string resultPath = SmokeOutput("result.json");
        // Areas sum Width × Height; widgetsKept is null for created layouts.
        var report = new
        {
            smoke = true,
            generated = Argument("--replay-theme") == null,
            created,
            wallpaperSent = AiThemeClient.CanSendWallpaper(diagnosticSettings.Ai),
            renderer = GraphicsCompatibility.AccelerationEnabled ? "gpu-buffered-web" : "cpu-buffered-web",
            areaBefore = before.Widgets.Sum(w => w.Width * w.Height),
            areaAfter = current.Widgets.Sum(w => w.Width * w.Height),
            widgetsKept = !created ? before.Widgets.All(w => result.Widgets.Any(n => n.Id == w.Id)) : (bool?)null,
            wallpaperKept = current.Wallpaper == before.Wallpaper,
            completed = true
        };
        AtomicFile.Write(resultPath, JsonSerializer.Serialize(report, ThemeCodec.Json));
    }
}
