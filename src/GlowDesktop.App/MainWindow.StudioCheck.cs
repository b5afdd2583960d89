/*
 * Smoke-test and diagnostic routines for the main window. Each one drives the real UI into a known
 * state, checks visibility, layout and animation flags by throwing on any mismatch, and writes PNG
 * captures and JSON summaries through SmokeOutput. ProfileRendering picks one check from the
 * command-line flags, or else samples processor and memory use. StudioUsabilityCheck has to run
 * its steps in order, because later steps reuse the theme, selection and window size left by
 * earlier ones. VerifyDesignEngine renders every catalog variant and confirms that animation
 * subscriptions end with their owners.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GlowDesktop.App.Services;
using GlowDesktop.App.Views;
using GlowDesktop.Core;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;
using Button = System.Windows.Controls.Button;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Point = System.Windows.Point;

namespace GlowDesktop.App;

public partial class MainWindow : Window
{
    private async Task StudioUsabilityCheck()
    {
        // Offscreen smoke launch has no wallpaper context; restore the onboarding draft 
        // only in this validation path to inspect its setup state deterministically.
        var directory = ProductData.DirectoryPath;
        var path = ProductData.DraftPath(directory);
        // Replaces the live theme with the parsed onboarding draft. Every later reference check
        // compares against this instance.
        current = ThemeCodec.Parse(AtomicFile.ReadBounded(path));
        var asset = current.Wallpaper.ImageAsset;
        if (asset is not null)
        {
            // Copies the draft's image into the wallpaper assets folder so the preview can resolve
            // it. The two-argument File.Copy fails if a file of that name is already there.
            Directory.CreateDirectory(WallpaperAssets.DirectoryPath);
            File.Copy(Path.Combine(directory, "images", asset + ".png"),
                Path.Combine(WallpaperAssets.DirectoryPath, asset + ".png"));
        }
        // Fonts are ensured before RenderPreview, so the first capture and the font check at the
        // end see resolved families.
        await FontCatalog.EnsureAvailableAsync(current);
        RenderPreview();
        // Only web views hosted as the direct child of a Border on the preview canvas are awaited;
        // other canvas children are ignored.
        var surfaces = PreviewCanvas.Children.OfType<Border>().
            Select(b => b.Child).OfType<IWebWidgetView>();
        foreach (var surface in surfaces)
            if (!await surface.Rendered.Task.WaitAsync(TimeSpan.FromSeconds(30)))
                throw new Exception("Preview did not render");
        await Task.Delay(500);
        CaptureStudio("onboarding");
        // The hint is hidden and the window resized before the "studio" capture, which therefore
        // shows the full-size layout without onboarding.
        SetupHint.Visibility = Visibility.Collapsed;
        Width = 1420;
        Height = 900;
        await Task.Delay(200);
        CaptureStudio("studio");
        CreateMode.IsChecked = true;
        // Checking Create must clear the other two modes, so the generation modes behave as one
        // exclusive group.
        if (AutoMode.IsChecked == true || RefineMode.IsChecked == true)
            throw new Exception("Generation modes are not mutually exclusive");
        AutoMode.IsChecked = true;

        // Keeps the exact instance, so navigating to the collection and back can be shown not to
        // replace the preview theme.
        var savedTheme = current;
        // Requires an empty library at this point. A previously saved theme would make the
        // empty-state assertion throw.
        Library_Click(this, new RoutedEventArgs());
        await Task.Delay(300);
        CaptureStudio("collection-empty");
        if (LibraryPanel.Visibility != Visibility.Visible ||
            LibraryEmpty.Visibility != Visibility.Visible)
            throw new Exception("Collection empty state failed");
        // After one save, reopening must show exactly one card and hide the empty placeholder.
        library.Save(current);
        Library_Click(this, new RoutedEventArgs());
        await Task.Delay(300);
        CaptureStudio("collection");
        if (LibraryCards.Children.Count != 1 ||
            LibraryEmpty.Visibility != Visibility.Collapsed)
            throw new Exception("Saved collection card failed");
        ShowStudio();
        // ReferenceEquals checks identity, not equal contents. A rebuilt copy of the same theme
        // would still fail.
        if (!ReferenceEquals(current, savedTheme))
            throw new Exception("Navigation changed the preview");
        StudioScroll.ScrollToBottom();
        await Task.Delay(250);
        CaptureStudio("starting-themes");
        StudioScroll.ScrollToTop();

        var settings = new SettingsWindow(new SettingsStore(dataDirectory)) { Owner = this };
        // The finally block closes the settings window even when the capture throws.
        try
        {
            settings.Show();
            await Task.Delay(200);
            CaptureSurface(settings, "settings");
        }
        finally { settings.Close(); }
        // TranslatePoint of the origin gives each control's top-left corner in window coordinates,
        // so the picker's top must be strictly above the prompt's top.
        if (WallpaperPicker.TranslatePoint(new Point(), this).Y >= PromptBox.TranslatePoint(new Point(), this).Y ||
            ImportImageButton.IsEnabled == false)
            throw new Exception("Wallpaper picker is not above composer");
        // Indexing Widgets[0] assumes the draft has at least one widget.
        SelectWidget(current.Widgets[0].Id);
        PromptBox.Text = "Make this clock feel cinematic. Keep the time clearly readable.";
        await Task.Delay(200);
        CaptureStudio("selected");
        // The sample prompt is cleared so later captures and busy-state checks start with an empty
        // composer.
        PromptBox.Clear();
        if (ClearSelectionButton.Visibility != Visibility.Visible)
            throw new Exception("Missing clear selection action");
        ClearSelection_Click(this, new RoutedEventArgs());
        if (selectedWidgetId is not null) throw new Exception("Clear selection failed");
        Width = 1120;
        Height = 760;
        await Task.Delay(300);
        CaptureStudio("compact");
        var buttonPosition = GenerateButton.TranslatePoint(new Point(), this);
        // At the compact size, the button's bottom edge must lie at least 32 px above the window's
        // bottom. For example, with ActualHeight 760 the bottom edge may reach 728 at most.
        if (buttonPosition.Y + GenerateButton.ActualHeight > ActualHeight - 32)
            throw new Exception("Generate action outside the compact window");
        Width = 1420;
        Height = 900;

        // Exercise the interruption path without requiring a model network response.
        var original = current;
        bool? originalMotion = MotionBox.IsChecked;
        // A fresh token source stands in for a running generation, with no network call. The
        // checks below expect Apply to be disabled while it is set.
        generation = new CancellationTokenSource();
        RefreshActions();
        CancelButton.Visibility = Visibility.Visible;
        Status("Reading your wallpaper and finding space for your widgets…", false);
        // The delay gives the activity timer and sweep animation time to start before the capture
        // and the assertions.
        await Task.Delay(1200);
        CaptureStudio("working");
        if (DesignActivity.Visibility != Visibility.Visible ||
            activityTimer?.IsEnabled != true || ApplyButton.IsEnabled)
            throw new Exception("Busy state controls failed");
        if (UiMotion.Allowed && !activityAnimating)
            throw new Exception("Busy animation did not start");
        // Turning motion off is checked with no delay, so the animation must stop synchronously
        // inside the checkbox handling.
        MotionBox.IsChecked = false;
        if (activityAnimating) throw new Exception("Reduced motion did not stop animation");
        if (((TranslateTransform)ActivitySweep.RenderTransform).HasAnimatedProperties)
            throw new Exception("Reduced motion retained sweep animation");
        MotionBox.IsChecked = true;
        // Minimizing must stop both the animation and the timer within 200 ms, and restoring the
        // window must restart the timer.
        WindowState = WindowState.Minimized;
        await Task.Delay(200);
        if (activityAnimating || activityTimer?.IsEnabled == true)
            throw new Exception("Hidden activity is consuming work");
        WindowState = WindowState.Normal;
        await Task.Delay(200);
        if (activityTimer?.IsEnabled != true)
            throw new Exception("Activity did not resume");
        Width = 1120;
        Height = 760;
        await Task.Delay(200);
        CaptureStudio("compact-working");
        // Cancel_Click must cancel this same token source. The check then disposes and clears it
        // itself, as a finished generation would be cleared.
        Cancel_Click(this, new RoutedEventArgs());
        if (!generation.IsCancellationRequested) throw new Exception("Cancel action failed");
        generation.Dispose();
        generation = null;
        RefreshActions();
        CancelButton.Visibility = Visibility.Collapsed;
        // Cleanup must hide the activity, stop all busy work and leave the preview on the instance
        // captured before the busy state.
        if (DesignActivity.Visibility != Visibility.Collapsed || activityAnimating ||
            activityTimer?.IsEnabled == true || !ReferenceEquals(current, original))
            throw new Exception("Busy cleanup changed preview or retained work");
        MotionBox.IsChecked = originalMotion;
        Width = 1420;
        Height = 900;
        // Each name goes through FontCatalog.Resolve. The resolved glyph typeface must list that
        // exact family name, or the throw expression inside the lambda aborts the check, and
        // ToArray forces every name to be evaluated here.
        var actual = new[] { "Sora", "Noto Sans" }.Select(name => {
            var typeface = new Typeface(FontCatalog.Resolve(name), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            return typeface.TryGetGlyphTypeface(out var glyph) && glyph.FamilyNames.Values.Contains(name)
                ? name : throw new Exception("Studio font fell back: " + name);
        }).ToArray();
        // The flags are constants because any failed step has already thrown, so this file is
        // written only after every check passes.
        File.WriteAllText(SmokeOutput("studio-check.json"),
            JsonSerializer.Serialize(new { ok = true, onboarding = true, starter = true, collection = true,
                collectionEmpty = true, mutualModes = true,
                generationClear = true, compactFit = true, settings = true, selected = true,
                selectionClear = true, fonts = actual }, ThemeCodec.Json));
    }

    private void CaptureStudio(string name)
    {
        // Layout is refreshed first so ActualWidth and ActualHeight reflect the most recent Width
        // and Height assignments.
        UpdateLayout();
        CaptureSurface((FrameworkElement)Content, name);
    }

    private void CaptureSurface(FrameworkElement surface, string name)
    {
        surface.UpdateLayout();
        // Ceiling rounds fractional sizes up, so a width of 1119.5 gives 1120 pixels. At 96 DPI,
        // one pixel equals one device-independent unit.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(surface.ActualWidth),
            (int)Math.Ceiling(surface.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(surface);
        SaveImage(bitmap, SmokeOutput(name + ".png"));
    }

    /// <summary>
    /// The async void handler only forwards to the Task-returning method, which code that needs to
    /// await the flow can call directly.
    /// </summary>
    private async void Surprise_Click(object sender, RoutedEventArgs e)
    {
        await SurprisePreview(sender, e);
    }

    private async Task SurprisePreview(object sender, RoutedEventArgs e)
    {
        // A non-null token source means a generation is already running, so the call does nothing.
        // Otherwise it clears the selection, forces Create mode and uses the fixed prompt.
        if (generation is not null) return;
        SelectWidget(null);
        CreateMode.IsChecked = true;
        PromptBox.Text = SurprisePrompt;
        await GenerateAsync(sender, e, true);
    }

    // Launch smoke mode gathers renderer data without entering the shell.
    private async Task ProfileRendering()
    {
        // Only the first matching flag in this order runs. With none of them present, the method
        // falls through to the CPU and memory profile.
        if (arguments.Contains("--community-media-check")) {
            await CommunityMediaCheck(); return;
        }
        if (arguments.Contains("--editor-check")) { await EditorCheck(); return; }
        if (arguments.Contains("--surprise-check")) { await SurpriseCheck(); return; }
        if (arguments.Contains("--reference-check")) { await VisualReferenceCheck(); return; }
        if (arguments.Contains("--font-check")) { await FontLibraryCheck(); return; }
        if (arguments.Contains("--web-efficiency")) { await ProfileWebEfficiency(); return; }
        if (arguments.Contains("--security-check")) { await SecurityCheck(); return; }
        if (arguments.Contains("--studio-check")) { await StudioUsabilityCheck(); return; }
        var results = new List<object>();
        using var process = Process.GetCurrentProcess();
        // A 30-second warm-up runs before the first sample.
        await Task.Delay(TimeSpan.FromSeconds(30));
        foreach (var state in new[] { "animated", "static", "minimized" })
        {
            // For each state, motion and window state are set, then 2 seconds of settling pass
            // before a 5-second measurement window.
            telemetry.MotionEnabled = state != "static";
            WindowState = state == "minimized" ? WindowState.Minimized : WindowState.Normal;
            await Task.Delay(TimeSpan.FromSeconds(2));
            process.Refresh();
            var before = process.TotalProcessorTime.TotalSeconds;
            var watch = Stopwatch.StartNew();
            await Task.Delay(TimeSpan.FromSeconds(5));
            process.Refresh();
            results.Add(new {
                state, seconds = watch.Elapsed.TotalSeconds,
                processorPercent = 100 * (process.TotalProcessorTime.TotalSeconds - before) /
                    watch.Elapsed.TotalSeconds / Environment.ProcessorCount,
                privateMegabytes = process.WorkingSet64 / 1048576.0,
                telemetry.AnimationSubscribers, telemetry.AnimationRunning
            });
        }
        File.WriteAllText(SmokeOutput("render-profile.json"),
            JsonSerializer.Serialize(new { tier = RenderCapability.Tier >> 16,
                processors = Environment.ProcessorCount, results }, ThemeCodec.Json));
    }

    // Every preset variant must render for each widget kind, and animated work must stop with its owner.
    private async Task VerifyDesignEngine()
    {
        // The baseline is the number of widgets whose resolved design has a motion other than
        // "none". Preview subscriptions must match it exactly.
        var baseline = current.Widgets.Count(w => DesignCatalog.Resolve(w).Motion != "none");
        // An empty action queued at ApplicationIdle completes only after higher-priority work is
        // processed, so subscription counts are read in a settled state.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        if (telemetry.AnimationSubscribers != baseline)
            throw new InvalidOperationException("Preview animation subscriptions leaked.");
        var editor = new DesignEditorWindow(current, telemetry, selectedWidgetId) { Owner = this };
        editor.Show();
        editor.UpdateLayout();
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        var surface = (FrameworkElement)editor.Content;
        // The editor content is painted through a VisualBrush into a DrawingVisual and then
        // rendered. Sizes are truncated here, unlike CaptureSurface, which rounds them up.
        var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen())
            drawing.DrawRectangle(new VisualBrush(surface), null,
                new Rect(0, 0, surface.ActualWidth, surface.ActualHeight));
        var customized = new RenderTargetBitmap((int)surface.ActualWidth,
            (int)surface.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        customized.Render(visual);
        SaveImage(customized, SmokeOutput("customizer.png"));
        editor.Close();
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        if (telemetry.AnimationSubscribers != baseline)
            throw new InvalidOperationException("Editor animation subscriptions leaked after close.");
        // Disabling motion must stop the shared animation timer at once. Motion is then re-enabled
        // for the frame comparison.
        telemetry.MotionEnabled = false;
        if (telemetry.AnimationRunning) throw new InvalidOperationException("Reduced motion failed to stop animation timer.");
        telemetry.MotionEnabled = true;
        var before = DesignImage(current, 640, 360);
        await Task.Delay(TimeSpan.FromMilliseconds(200));
        var after = DesignImage(current, 640, 360);
        // Two renders 200 ms apart must differ in some byte. This needs at least one animated
        // widget in the current theme, or identical frames throw.
        if (PixelBytes(before).AsSpan().SequenceEqual(PixelBytes(after))) throw new InvalidOperationException("Animated compositions did not advance.");
        SaveImage(before, SmokeOutput("motion-a.png"));
        SaveImage(after, SmokeOutput("motion-b.png"));
        // Flattens the catalog into (kind, variant) pairs, one sheet tile per pair.
        var variants = DesignCatalog.Variants.SelectMany(k => k.Value.Select(v => (k: k.Key, v))).ToList();
        var sheet = new DrawingVisual();
        using (var drawing = sheet.RenderOpen())
            for (var i = 0; i < variants.Count; i++)
            {
                var (kind, variant) = variants[i];
                // The sample widget uses a fixed layout and text. Radar and spectrum kinds get the
                // "flow" value, and all others get "none".
                var widget = new WidgetSpec("sample", kind, kind + " / " + variant,
                    0.23, 0.09, 0.54, 0.80, "Thoughtful details.\nA distinct composition.",
                    new WidgetDesign(variant, "none", "primary", kind is "radar" or "spectrum" ? "flow" : "none", 0.8),
                    null);
                if (kind == "custom")
                    widget = StudioScenes.Workshop.Widgets[0] with { X = .05, Y = .05, Width = .70, Height = .70 };
                var tile = current with { Widgets = [widget] };
                ThemeCodec.Validate(tile);
                // Tiles fill a 4-column grid of 400×225 cells. For example, i = 5 lands in column
                // 1, row 1, at (400, 225).
                drawing.DrawImage(DesignImage(tile, 400, 225), new Rect(i % 4 * 400, i / 4 * 225, 400, 225));
                // Each tile is also stress-rendered in a tiny and a large frame for every surface
                // preset, at scale 1.25 with 280 characters of text. These images are discarded,
                // so the only requirement is that they render without throwing.
                foreach (var frame in new (double w, double h)[] { (.1, .075), (.75, .80) })
                    foreach (var preset in DesignCatalog.Surfaces)
                    {
                        var probe = tile with { Widgets = [widget with { X = 0, Y = 0,
                            Width = frame.w, Height = frame.h,
                            Design = widget.Design with { Surface = preset, Scale = 1.25 },
                            Text = new string('W', 280) }] };
                        _ = DesignImage(probe, 320, 180);
                    }
            }
        // The sheet height rounds rows up. For example, 10 variants give Ceiling(2.5) = 3 rows,
        // which is 675 px.
        var target = new RenderTargetBitmap(1600, (int)Math.Ceiling(variants.Count / 4.0) * 225, 96, 96, PixelFormats.Pbgra32);
        target.Render(sheet);
        SaveImage(target, SmokeOutput("variant-catalog.png"));
        var renderDirectory = Array.IndexOf(arguments, "--render-directory");
        // With --render-directory and a following path, up to 12 generated theme files found
        // recursively are rendered to a PNG beside each file.
        if (renderDirectory >= 0 && renderDirectory + 1 < arguments.Length)
            foreach (var theme in Directory.EnumerateFiles(arguments[renderDirectory + 1], "generated.glowdesktop.json", SearchOption.AllDirectories).Take(12))
                SaveImage(DesignImage(ThemeCodec.Parse(AtomicFile.ReadBounded(theme)), 1600, 900),
                    Path.Combine(Path.GetDirectoryName(theme)!, "generated.png"));
        SaveImage(DesignImage(current, 1600, 900), SmokeOutput("desktop-live.png"));
        // Customization and feature checks run last, after the catalog and live captures are
        // written.
        VerifyCustomization();
        await VerifyFeatures();
    }

    private void SaveStudio(string filename)
    {
        // Layout is refreshed first; sizes are then truncated rather than rounded up, as
        // CaptureStudio does.
        UpdateLayout();
        var surface = (FrameworkElement)Content;
        var target = new RenderTargetBitmap((int)surface.ActualWidth,
            (int)surface.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        target.Render(surface);
        SaveImage(target, SmokeOutput(filename));
    }
}
