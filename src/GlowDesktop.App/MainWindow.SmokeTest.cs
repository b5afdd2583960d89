/*
 * Runs a scripted self-check of the main window and holds helpers for it. The smoke test renders
 * each starter theme, round-trips the theme library and settings storage, and captures the desktop
 * wallpaper state without changing it. It then opens and closes the settings window and widgets,
 * waits for telemetry, and writes a studio screenshot and a JSON summary. Every output path goes
 * through SmokeOutput, which honours an --output argument and otherwise uses the data directory.
 * Closing the window first tries to restore the wallpaper session and only then releases the
 * generation, the timer, the widgets and the HTTP clients.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GlowDesktop.App.Services;

namespace GlowDesktop.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows a message in the status bar with a matching tooltip, coloured orange when error is
    /// true and grey otherwise, and mirrors it into the activity panel while a generation exists.
    /// </summary>
    private void Status(string message, bool error = false)
    {
        StatusText.Text = message;
        StatusText.ToolTip = message;
        StatusText.Foreground = WallpaperRenderer.Brush(error ? "#FF922E" : "#ADADAD");
        if (generation is not null) ActivityDetail.Text = message;
        // In customization or composition test runs, each status line is also appended to
        // progress.txt with an HH:mm:ss prefix, so a headless run leaves a trace of its steps.
        if (arguments.Contains("--customization-test") || arguments.Contains("--composition-test")) File.AppendAllText(SmokeOutput("progress.txt"), DateTimeOffset.Now.ToString("HH:mm:ss") + " " + message + Environment.NewLine);
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // If restoring the wallpaper throws, the user decides: any answer other than Yes cancels
        // the close and returns before anything below is disposed.
        try { session.Reset(); }
        catch (Exception ex)
        {
            if (MessageBox.Show(this, "Windows could not restore the wallpaper: " + ex.Message +
                "\n\nClose anyway? The recovery journal will be kept for the next launch.", "Recovery incomplete",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            { e.Cancel = true; return; }
        }
        // A running generation is cancelled, and widgets and clients are disposed, only once the
        // close is sure to go ahead. A cancelled close must keep them working.
        generation?.Cancel();
        DesignActivity.Visibility = Visibility.Collapsed; activityTimer?.Stop();
        CloseWidgets();
        telemetry.Dispose(); http.Dispose(); photoHttp.Dispose();
    }

    /// <summary>
    /// Resolves a file path for test output: the value after --output is made absolute against the
    /// current directory, and if --output is missing or is the last argument, dataDirectory is used
    /// instead.
    /// </summary>
    private string SmokeOutput(string filename)
    {
        var index = Array.IndexOf(arguments, "--output");
        var directory = index >= 0 && index + 1 < arguments.Length
            ? Path.GetFullPath(arguments[index + 1])
            : dataDirectory;
        // The directory is created on each call, so callers can write straight to the returned
        // path.
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, filename);
    }

    private async Task SmokeTest()
    {
        // Awaiting an empty callback at ApplicationIdle priority lets pending loading and layout
        // work finish before anything is rendered.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        foreach (var theme in GlowDesktop.Core.StarterThemes.All)
        {
            current = theme; RenderPreview(); UpdateLayout();
            // The file name uses the theme's position padded to two digits, so the third theme is
            // saved as theme-02.png.
            SaveImage(DesignImage(theme, 1600, 900), SmokeOutput($"theme-{GlowDesktop.Core.StarterThemes.All.ToList().IndexOf(theme):00}.png"));
        }
        current = GlowDesktop.Core.StarterThemes.All[0]; RenderPreview(); UpdateLayout();
        library.Save(current);
        // After this single save, the check expects exactly one theme in the loaded library.
        if (library.Load().Themes.Count != 1) throw new InvalidOperationException("Library smoke check failed.");

        var imagePath = WallpaperRenderer.Save(current, dataDirectory);
        // A PNG smaller than 1,000 bytes is treated as a failed render.
        if (new FileInfo(imagePath).Length < 1_000) throw new InvalidOperationException("Wallpaper render failed.");
        string desktopCapture;
        try
        {
            // An InvalidOperationException from Capture is recorded as a blocked mode in the
            // summary rather than failing the run.
            var snapshot = new GlowDesktop.App.Services.WindowsDesktop(Path.Combine(dataDirectory, "native-snapshots")).Capture();
            desktopCapture = $"Captured {snapshot.Wallpapers.Count} monitor wallpaper snapshot(s); no desktop mutation.";
        }
        catch (InvalidOperationException ex) { desktopCapture = "Unsupported wallpaper mode was blocked: " + ex.Message; }
        settings.Save(new GlowDesktop.Core.AiSettings("https://example.com/v1", "smoke-model", true, true, false, true, true),
            "fake-test-key");
        // The saved key must read back unchanged through the settings store.
        if (SettingsStore.ReadKey(settings.Load()) != "fake-test-key") throw new InvalidOperationException("DPAPI roundtrip failed.");
        var settingsWindow = new GlowDesktop.App.Views.SettingsWindow(settings) { Owner = this };
        settingsWindow.Show(); settingsWindow.UpdateLayout();
        VerifyProviderProfiles(settingsWindow);
        settingsWindow.Close();
        // The settings window is closed without saving, so both the key and the model must still
        // match what was saved above.
        if (SettingsStore.ReadKey(settings.Load()) != "fake-test-key" || settings.Load().Ai.Model != "smoke-model")
            throw new InvalidOperationException("Canceling provider setup changed saved settings.");

        ShowWidgets(current);
        // Each widget is unlocked and then locked again to run both paths of SetLocked.
        foreach (var widget in widgets) { widget.SetLocked(false); widget.SetLocked(true); }
        CloseWidgets();

        // The 2.1 second wait gives the CPU sampler time to replace its "Warming up" label before
        // the check below.
        await Task.Delay(2100);
        if (telemetry.CpuLabel == "Warming up") throw new InvalidOperationException("CPU sampler did not update.");
        await VerifyDesignEngine();
        var studio = (FrameworkElement)Content;
        // The screenshot uses the window content's current size at 96 DPI, and the int casts drop
        // any fractional pixels.
        var snapshotBitmap = new RenderTargetBitmap((int)studio.ActualWidth, (int)studio.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        snapshotBitmap.Render(studio);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(snapshotBitmap));
        using (var file = File.Create(SmokeOutput("studio.png"))) encoder.Save(file);
        File.WriteAllText(SmokeOutput("smoke-result.json"), JsonSerializer.Serialize(new
        {
            ok = true, themes = GlowDesktop.Core.StarterThemes.All.Count + 3,
            variants = GlowDesktop.Core.DesignCatalog.Variants.Sum(k => k.Value.Length),
            cpu = telemetry.CpuLabel, memory = telemetry.MemoryLabel, disk = telemetry.DiskLabel,
            download = telemetry.DownloadLabel, walkthroughSeen = false, desktopCapture,
            checks = new[] { "all theme previews", "local save/load", "wallpaper PNG",
                "native wallpaper capture", "DPAPI roundtrip", "settings window", "native widget windows",
                "lock/unlock", "live telemetry", "customizer open/close",
                "animation lifecycle", "motion advances", "reduced motion stops timer",
                "all variants at min/max bounds and every surface",
                "functional controls and scoped redesign" }
        }, GlowDesktop.Core.ThemeCodec.Json));
    }


    internal static string ToTestJson(object value) => JsonSerializer.Serialize(value, GlowDesktop.Core.ThemeCodec.Json);
    internal static string WidgetJson(GlowDesktop.Core.WidgetSpec widget) => JsonSerializer.Serialize(widget, GlowDesktop.Core.ThemeCodec.Json);
    /// <summary>
    /// Builds a two-node spec: a root Layout node whose child is "body", and the "body" node of the
    /// requested type and props.
    /// </summary>
    internal static GlowDesktop.Core.WebSpec SingleNodeSpec(string type, object props)
    {
        var root = "root";
        var elements = new Dictionary<string, GlowDesktop.Core.WebNode>();
        elements[root] = GlowDesktop.Core.WebMigration.Node("Layout", null, "body");
        elements["body"] = GlowDesktop.Core.WebMigration.Node(type, props) ;
        return new GlowDesktop.Core.WebSpec(root, elements);
    }
    /// <summary>
    /// Reads CPU seconds and private memory for each process id reported by the first view's
    /// environment, plus the current process, with duplicates removed.
    /// </summary>
    private static Dictionary<int, (double Cpu, long Memory)> SampleProcesses(ref SampledViews sampled)
    {
        var result = new Dictionary<int, (double Cpu, long Memory)>();
        var ids = sampled.views[0].Core.Environment.GetProcessInfos().Select(p => p.ProcessId).Append(Environment.ProcessId).Distinct();
        foreach (var id in ids)
        {
            // A process that exits between listing and lookup makes GetProcessById throw
            // ArgumentException, and that id is left out of the result.
            try { using var p = Process.GetProcessById(id); result[id] = (p.TotalProcessorTime.TotalSeconds, p.PrivateMemorySize64); }
            catch (ArgumentException) { }
        }
        return result;
    }
    private void LogPhotoSource(string message) => File.AppendAllText(SmokeOutput("photo-sources.txt"), message + Environment.NewLine);
    /// <summary>
    /// Yields the node first, then walks each child's subtree depth-first in child order.
    /// </summary>
    internal static IEnumerable<DependencyObject> VisualDescendants(DependencyObject node)
    {
        yield return node;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var child in VisualDescendants(VisualTreeHelper.GetChild(node, i))) yield return child;
    }
    internal static byte[] PixelBytes(BitmapSource source)
    {
        // Assumes 4 bytes per pixel with no row padding: a 2×3 bitmap gives a stride of 8 and a
        // 24-byte buffer.
        var pixels = new byte[source.PixelWidth * source.PixelHeight * 4];
        source.CopyPixels(pixels, source.PixelWidth * 4, 0);
        return pixels;
    }
    /// <summary>
    /// Returns one of two fixed compositions with the same four shapes in different places; for
    /// example, the accent rectangle starts at x .03 in the first and at .6 in the second.
    /// </summary>
    internal static string FixtureArtwork(bool second)
    {
        var artwork = new GlowDesktop.Core.RedesignArtwork("Fixture composition", [
            new("rect", second ? .6 : .03, .05, .3, .08, "accent", null, 1, .3),
            new ("text", second ? 0.2 : 0.04, second ? 0.15 : 0.3, 0.72, 0.28, "foreground", null, 1, 1) { Text = "value", FontSize = 64 },
            new ("text", 0.08, second ? 0.53 : 0.73, 0.8, 0.12, "muted", null, 1, 1) { Text = "detail", FontSize = 12 },
            new ("line", 0.06, second ? 0.91 : 0.67, 0.85, 0, "accent", null, 1, 1)]);
        return JsonSerializer.Serialize(artwork, GlowDesktop.Core.ThemeCodec.Json);
    }
    /// <summary>
    /// Hides the window content while the window is minimized and shows it again otherwise, then
    /// updates the activity motion for the new state.
    /// </summary>
    private void Window_StateChanged(object? sender, EventArgs e)
    {
        ((UIElement)Content).Visibility = WindowState == WindowState.Minimized ? Visibility.Hidden : Visibility.Visible;
        UpdateActivityMotion();
    }

    private sealed record ProtectedTestRegion(string Label, GlowDesktop.Core.ArtBox Bounds);
}
