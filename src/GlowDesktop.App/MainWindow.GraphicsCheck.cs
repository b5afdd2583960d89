/*
 * Runs a graphics check on the widgets shown in the preview canvas and writes its evidence as
 * files into one output folder. It waits for every web widget to render and, when acceleration is
 * on, checks that the GPU report says hardware. It then saves per-widget snapshots, a window
 * composite and report.json. After a one-minute wait it saves second snapshots and
 * after-minute.json with average frame rates. Any failure ends the run with error.txt in the same
 * folder.
 */
using GlowDesktop.App.Services;
using GlowDesktop.App.Views;
using GlowDesktop.Core;
using System.IO;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Interop;

namespace GlowDesktop.App;

public partial class MainWindow : Window
{
    private async Task CaptureGraphicsCheck()
    {
        // The folder is SmokeOutput's: the value after "--output", or the data directory when the
        // flag is missing or has no value after it; SmokeOutput also creates it.
        var output = Path.GetDirectoryName(SmokeOutput("report.json"))!;
        try
        {
            var views = PreviewCanvas.Children.OfType<Border>().Select(b => b.Child).OfType<BufferedWebWidgetView>().ToArray();
            // Widgets that are not hosted as BufferedWebWidgetView inside a Border make the counts
            // differ, so partial web rendering fails the check.
            if (views.Length != current.Widgets.Count)
                throw new InvalidOperationException("Not every widget uses full web rendering.");
            foreach (var view in views)
                if (!await view.Rendered.Task.WaitAsync(TimeSpan.FromSeconds(30)))
                    throw new InvalidOperationException(view.LastError ?? "No rendered frame");
            var acceleration = GraphicsCompatibility.AccelerationEnabled;
            // GPU evidence is read from the first view only and stays null when acceleration is
            // off, so the null-forgiving access below runs only when it was read.
            var evidence = acceleration ? await GpuEvidence.ReadAsync(views[0].Core) : default(JsonElement?);
            if (acceleration && !evidence!.Value.GetProperty("hardware").GetBoolean())
                throw new InvalidOperationException("GPU acceleration was not confirmed: " + evidence);
            var metrics = new List<object>();
            foreach (var view in views)
            {
                SaveImage(await view.CaptureAsync(), Path.Combine(output, view.WidgetId + ".png"));
                metrics.Add(new
                {
                    widget = view.WidgetId,
                    content = await view.Core.ExecuteScriptAsync(WebMetricsScript),
                    frames = view.FramesCaptured,
                    streamFrames = view.StreamFrameCount,
                    streaming = view.Streaming,
                    streamFallback = view.StreamFallbackReason,
                    captureMs = view.LastCaptureMilliseconds
                });
            }
            var container = (FrameworkElement)Content;
            // Sizes are rounded up so fractional layout sizes still fit, e.g. 1280.4 by 720
            // becomes a 1281 by 720 bitmap at 96 DPI.
            var composite = new RenderTargetBitmap((int)Math.Ceiling(container.ActualWidth), (int)Math.Ceiling(container.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            composite.Render(container);
            SaveImage(composite, Path.Combine(output, "studio.png"));
            File.WriteAllText(Path.Combine(output, "report.json"), JsonSerializer.Serialize(new { compositing = true, renderer = "buffered-web", acceleration, gpu = evidence, wpfRenderMode = RenderOptions.ProcessRenderMode.ToString(), widgets = metrics, theme = current.Name }, ThemeCodec.Json));
            // Frame counts are snapshotted before the wait so each widget's rate covers only the
            // following minute.
            var before = views.Select(v => v.FramesCaptured).ToArray();
            var watch = Stopwatch.StartNew();
            await Task.Delay(60_000);
            // If the window closed during the wait, no second report is written.
            if (IsLoaded)
            {
                var afterMetrics = new List<object>();
                foreach (var view in views)
                {
                    // An error recorded by any widget during the minute aborts the whole second
                    // report.
                    if (view.LastError is not null)
                        throw new InvalidOperationException(view.LastError);
                    var content = await view.Core.ExecuteScriptAsync(WebMetricsScript);
                    SaveImage(await view.CaptureAsync(), Path.Combine(output, view.WidgetId + "-after.png"));
                    afterMetrics.Add(new
                    {
                        widget = view.WidgetId,
                        content,
                        frames = view.FramesCaptured,
                        streamFrames = view.StreamFrameCount,
                        streaming = view.Streaming,
                        streamFallback = view.StreamFallbackReason,
                        captureMs = view.LastCaptureMilliseconds,
                        averageFps = (view.FramesCaptured - before[Array.IndexOf(views, view)]) / watch.Elapsed.TotalSeconds
                    });
                }
                File.WriteAllText(Path.Combine(output, "after-minute.json"), JsonSerializer.Serialize(new { stable = true, framesBefore = before, widgets = afterMetrics }, ThemeCodec.Json));
            }
        }
        catch (Exception error) { File.WriteAllText(Path.Combine(output, "error.txt"), error.ToString()); }
    }
}
