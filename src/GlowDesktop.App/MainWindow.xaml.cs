/*
 * Code-behind for the main window: the constructor picks a data directory, builds the stores and
 * HTTP clients, and fills the theme cards, and OnLoaded either runs one test routine and closes or
 * recovers the previous wallpaper session. When a test flag is given, the data directory is a
 * fresh temp folder, so test runs never touch saved user data. WebSmokeTest drives web widget
 * views through rendering, text-clipping checks, an in-place style edit, blocked navigation, a
 * desktop widget window, preview reuse and an origin allowlist, then writes a results file. Each
 * theme card starts a cancellable preview, and the shared `generation` token source keeps a second
 * preview from starting while one is running.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using GlowDesktop.App.Services;
using GlowDesktop.App.Views;
using GlowDesktop.Core;
using Microsoft.Web.WebView2.Core;

namespace GlowDesktop.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Every check throws InvalidOperationException on failure, and OnLoaded then writes the
    /// exception to smoke-error.txt, so web-result.json at the end is only written when every step
    /// before it has passed.
    /// </summary>
    private async Task WebSmokeTest()
    {
        // Motion is switched off before any widget view below is created, and the results file
        // later records motionOverride as true.
        telemetry.MotionEnabled = false;
        await UnifiedEngineSmoke();
        // Validate runs on the prepared composition before any test window is opened.
        var source = WidgetBehaviors.Prepare(WebScenes.Studio, DateTimeOffset.UtcNow);
        ThemeCodec.Validate(source);
        var reports = new List<object>();
        foreach (var original in source.Widgets)
        {
            // Each widget is forced to the same fractional size; against the 1600×900 reference
            // below, this gives a window of 0.44×1600+16 = 720 by 0.40×900+39 = 399.
            var widget = original with { Width = 0.44, Height = 0.40 };
            using var view = new WebWidgetView(widget, source, telemetry);
            var window = new Window { Owner = this, Title = "Glow Desktop web verification", Width = widget.Width * 1600 + 16, Height = widget.Height * 900 + 39, Content = view, ShowInTaskbar = false, ShowActivated = false, Topmost = true, ResizeMode = ResizeMode.NoResize };
            try
            {
                window.Show();
                // A false result throws with the view's last error, or a fixed message if there is
                // none; if the task has not finished after 25 seconds, WaitAsync throws
                // TimeoutException instead.
                if (!await view.Rendered.Task.WaitAsync(TimeSpan.FromSeconds(25))) throw new InvalidOperationException(view.LastError ?? "Web view did not render.");
                // Wait up to about three seconds for web fonts before measuring, since text sizes
                // change when a fallback font is swapped out.
                for (int fontWait = 0; fontWait < 30 && await view.Core.ExecuteScriptAsync("document.fonts.status === 'loaded'") != "true"; fontWait++) await Task.Delay(100);
                // A further pause after fonts report loaded, before the metrics script is run.
                await Task.Delay(400);
                // ExecuteScriptAsync returns the script result as JSON text, which is why the font
                // loop compares against the string "true" and why this result is parsed with
                // JsonDocument.
                var first = await view.Core.ExecuteScriptAsync(WebMetricsScript);
                SaveImage(await view.CaptureAsync(), SmokeOutput($"{widget.Id}.png"));
                using (var measured = JsonDocument.Parse(first))
                {
                    // A text counts as clipped when its box is under 10 px wide, or when its
                    // scroll size exceeds the box by more than 2 px; for example, width 120 with
                    // scrollWidth 123 fails.
                    if (measured.RootElement.GetProperty("ready").GetBoolean() == false) throw new InvalidOperationException("Missing web DOM.");
                    foreach (var text in measured.RootElement.GetProperty("texts").EnumerateArray())
                        if (text.GetProperty("width").GetDouble() < 10 || text.GetProperty("scrollWidth").GetDouble() > text.GetProperty("width").GetDouble() + 2 || text.GetProperty("scrollHeight").GetDouble() > text.GetProperty("height").GetDouble() + 2)
                            throw new InvalidOperationException("Clipped web text: " + first);
                }

                // A color/font-only edit should restyle in place.
                var updated = ThemeRefinement.ParseAndApply($$$"""{"description":"Red Doppio","widgetUpdates":[{"id":"{{{widget.Id}}}","design":{"background":"#FF0000","font":"Doppio One"}}]}""", source, widget.Id);
                // Single throws unless exactly one widget has this id, and the test size is put
                // back so that only the styling differs from the view's current widget.
                var edited = updated.Widgets.Single(w => w.Id == widget.Id) with { Width = widget.Width, Height = widget.Height };
                // Record equality on Behavior and the web tree confirms that the refinement
                // touched only the design colours and font.
                if (edited.Behavior != original.Behavior || edited.Design.Web != original.Design.Web)
                    throw new InvalidOperationException("Style edit changed the function or tree.");
                view.Update(edited, updated);
                // Gives the view time to restyle before it is measured again.
                await Task.Delay(1200);
                // The computed style of #FF0000 is reported as "rgb(255, 0, 0)", which is the
                // exact string compared below.
                var second = await view.Core.ExecuteScriptAsync(WebMetricsScript);
                using (var measured = JsonDocument.Parse(second))
                    if (measured.RootElement.GetProperty("background").GetString() != "rgb(255, 0, 0)" || !measured.RootElement.GetProperty("font").GetString()!.Contains("Doppio One"))
                        throw new InvalidOperationException("Style not displayed: " + second);
                SaveImage(await view.CaptureAsync(), SmokeOutput($"{widget.Id}-red.png"));

                // The view's current address is kept so that an attempted navigation to an outside
                // site can be detected.
                var uri = view.Core.Source;
                view.Core.Navigate("https://example.com"); await Task.Delay(150);
                // After 150 ms the source must still be the original page; any change means the
                // navigation was allowed.
                if (view.Core.Source != uri) throw new InvalidOperationException("External navigation escaped the renderer.");
                // Host objects and dev tools must both be off in the view's settings.
                if (view.Core.Settings.AreHostObjectsAllowed || view.Core.Settings.AreDevToolsEnabled) throw new InvalidOperationException("Host capabilities were enabled.");
                // The metrics strings are parsed again here because the earlier JsonDocument
                // instances were disposed; each element is deserialized on its own, so no pooled
                // document is left undisposed.
                reports.Add(new { id = widget.Id, initial = JsonSerializer.Deserialize<JsonElement>(first), changed = JsonSerializer.Deserialize<JsonElement>(second), blockedRequests = view.BlockedRequests });
            }
            finally { window.Close(); }
        }

        // Desktop integration smoke: transparent top-level browser, live resize, and swapping a widget's
        // function without recreating its persistent browser instance.
        var desktopWidget = new WidgetWindow(source.Widgets[0], source, telemetry) { Width = 704, Height = 360, Left = 50, Top = 50 };
        // Any failure still closes the desktop widget window in the finally block.
        try
        {
            // Unlocking the widget is exercised while the live resize below runs, and the widget
            // is locked again at the end.
            desktopWidget.Show(); desktopWidget.SetLocked(false);
            // This assumes the window content is a Grid whose first child is the web view;
            // otherwise the cast throws and the test fails.
            var view = (WebWidgetView)((Grid)desktopWidget.Content).Children[0];
            if (!await view.Rendered.Task.WaitAsync(TimeSpan.FromSeconds(25))) throw new InvalidOperationException("Transparent desktop web window failed: " + view.LastError);
            SaveImage(await view.CaptureAsync(), SmokeOutput("desktop-transparent.png"));
            // Shrinks the window from 704×360 to 480×280, then captures again after 350 ms to
            // record the live resize.
            desktopWidget.Width = 480; desktopWidget.Height = 280; await Task.Delay(350);
            SaveImage(await view.CaptureAsync(), SmokeOutput("desktop-resized.png"));
            var timer = source.Widgets[0] with { Behavior = new WidgetBehavior("timer", null, 1500) };
            // The composition is replaced with one holding only the first widget, now with a timer
            // behaviour.
            desktopWidget.UpdateComposition(source with { Widgets = [timer] }, telemetry);
            await Task.Delay(200);
            // Reference comparison: a function change must keep the same WebWidgetView object in
            // the grid.
            if (view != ((Grid)desktopWidget.Content).Children[0]) throw new InvalidOperationException("Function update restarted the browser.");
            // The timer's state text must appear in the metrics output.
            if (!(await view.Core.ExecuteScriptAsync(WebMetricsScript)).Contains("READY WHEN YOU ARE")) throw new InvalidOperationException("Timer state did not reach the web view.");
            desktopWidget.Hide(); await Task.Delay(200); desktopWidget.Show(); await Task.Delay(200);
            // Hiding and reshowing the window must leave the browser core not suspended.
            if (view.Core.IsSuspended) throw new InvalidOperationException("Web view did not resume after being hidden.");
            desktopWidget.SetLocked(true);
        }
        finally { desktopWidget.Close(); }

        // Reused web views must survive a function selection or control without recreating
        // the browser instances.
        current = source; RenderPreview(); await Task.Delay(200);
        // Collects the web views hosted inside the preview canvas borders, so they can be compared
        // by reference after selection and after a control action.
        var viewsBeforeSelect = PreviewCanvas.Children.OfType<Border>().Select(b => b.Child).OfType<WebWidgetView>().ToArray();
        SelectWidget(source.Widgets[0].Id);
        var viewsAfterSelect = PreviewCanvas.Children.OfType<Border>().Select(b => b.Child).OfType<WebWidgetView>().ToArray();
        // SequenceEqual compares views in order by reference, so any recreated or reordered view
        // fails the check.
        if (!viewsBeforeSelect.SequenceEqual(viewsAfterSelect)) throw new InvalidOperationException("Selection restarted web canvases.");
        // Sends the "reset" control to the first widget; the views must remain the same instances
        // afterwards.
        ActOnWidget(source.Widgets[0].Id, "reset", false);
        if (!viewsBeforeSelect.SequenceEqual(PreviewCanvas.Children.OfType<Border>().Select(b => b.Child).OfType<WebWidgetView>())) throw new InvalidOperationException("A function control restarted web canvases.");

        // Each of these addresses must be rejected: a user-info prefix on the host, an unlisted
        // script path on the same host, and a file page.
        if (WebRuntime.IsAsset("https://user@glowdesktop.local/app.js") || WebRuntime.IsAsset("https://glowdesktop.local/other.js") || WebRuntime.IsPage("file:///index.html")) throw new InvalidOperationException("Origin allowlist failed.");
        // The result records the installed WebView2 runtime version together with the per-widget
        // reports.
        File.WriteAllText(SmokeOutput("web-result.json"), JsonSerializer.Serialize(new { passed = true, runtime = CoreWebView2Environment.GetAvailableBrowserVersionString(), widgets = reports, tokenAssets = true, motionOverride = true, composition = false }, ThemeCodec.Json));
    }

    /// <summary>
    /// Static data paths are assigned before InitializeComponent and before any font is resolved,
    /// so everything created later uses the chosen directory.
    /// </summary>
    public MainWindow(string[] args)
    {
        arguments = args;
        // smoke and liveTest select an isolated data directory; which routine actually runs is
        // decided later in OnLoaded.
        smoke = args.Contains("--smoke-test") || args.Contains("--web-smoke-test") || args.Contains("--profile-rendering"); liveTest = args.Contains("--live-design-test") || args.Contains("--customization-test") || args.Contains("--composition-test");
        // A "N"-format GUID gives 32 hex digits with no dashes, so each test run gets its own
        // empty folder.
        dataDirectory = smoke || liveTest ? Path.Combine(Path.GetTempPath(), "GlowDesktop-smoke-" + Guid.NewGuid().ToString("N")) : ProductData.DirectoryPath;
        Directory.CreateDirectory(dataDirectory);
        WallpaperAssets.DirectoryPath = Path.Combine(dataDirectory, "images");
        FontCatalog.CacheDirectory = Path.Combine(dataDirectory, "fonts");
        settings = new SettingsStore(dataDirectory);
        // AI generation can take minutes; photos use the search client's own limits.
        http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) }; photoHttp = PhotoSearch.CreateClient();
        library = new ThemeLibrary(Path.Combine(dataDirectory, "themes"));
        session = new ThemeSession(new WindowsDesktop(Path.Combine(dataDirectory, "snapshots")), Path.Combine(dataDirectory, "recovery.json"));
        WebRuntime.DataDirectory = dataDirectory;
        // The native diagnostic is enabled only for --smoke-test, not for the web or profiling
        // runs.
        WidgetSurface.NativeDiagnostic = args.Contains("--smoke-test");
        App.Current.Resources["DisplayFont"] = FontCatalog.Resolve("Sora");
        App.Current.Resources["BodyFont"] = FontCatalog.Resolve("Noto Sans");
        InitializeComponent();
        CompatibilityBadge.Visibility = GraphicsCompatibility.Enabled ? Visibility.Visible : Visibility.Collapsed;
        // Three badge states: simplified recovery, GPU acceleration, or CPU frames.
        CompatibilityBadge.Text = GraphicsCompatibility.Simplified
            ? "Basic recovery rendering"
            : GraphicsCompatibility.AccelerationEnabled ? "GPU web · buffered display" : "Full web · CPU rendering";
        CompatibilityBadge.ToolTip = GraphicsCompatibility.Simplified ? "Minimal recovery view. Full web rendering is disabled by the local recovery marker." : GraphicsCompatibility.AccelerationEnabled ? "GPU-accelerated web content with buffered frames, up to 30 FPS depending on capture cost. Shared GPU texture capture remains disabled." : "Full web styling and animation through CPU frames. GPU texture capture is disabled on this device.";
        // The telemetry service is created after InitializeComponent so that MotionBox can be set
        // from its stored motion setting.
        telemetry = new TelemetryService();
        MotionBox.IsChecked = telemetry.MotionEnabled;
        var draft = ProductData.DraftPath(dataDirectory);
        // The saved draft is read with a size bound, upgraded and prepared. Read, data or JSON
        // errors leave current unchanged and are shown as a status, while other exceptions
        // propagate out of the constructor.
        if (File.Exists(draft))
            try { var recovered = WidgetBehaviors.Prepare(DesignCatalog.Upgrade(ThemeCodec.Parse(AtomicFile.ReadBounded(draft))), DateTimeOffset.UtcNow); EnsureResources(recovered); current = recovered; }
            catch (Exception ex) when (ex is IOException or InvalidDataException or System.Text.Json.JsonException) { Status("The last preview could not be loaded: " + ex.Message, true); }
        // Each insert at index 0 pushes the earlier one right, so the cards end up ordered Studio,
        // Atelier, Hearth, and then the starter themes.
        foreach (var theme in StarterThemes.All) StarterCards.Children.Add(ThemeCard(theme, 190));
        StarterCards.Children.Insert(0, ThemeCard(FunctionalScenes.Hearth, 190));
        StarterCards.Children.Insert(0, ThemeCard(CraftScenes.Atelier, 190));
        StarterCards.Children.Insert(0, ThemeCard(WebScenes.Studio, 190));
        // The selector lists the same themes in card order, so an index picks its card.
        ThemeSelector.ItemsSource = new[] { WebScenes.Studio, CraftScenes.Atelier, FunctionalScenes.Hearth }.Concat(StarterThemes.All).ToList();
        // RenderPreview runs here with whatever draft was recovered, before the window has loaded.
        RenderPreview(); RefreshProvider(); RefreshActions(); Loaded += OnLoaded;
    }

    /// <summary>
    /// Choosing an item clicks the card at the same index; a cleared selection gives -1 and does
    /// nothing.
    /// </summary>
    void ThemeSelector_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ThemeSelector.SelectedIndex >= 0) StarterCards.Children[ThemeSelector.SelectedIndex].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>
    /// In test mode the routine runs on load, then the window closes unless --keep-open is given.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (smoke || liveTest)
        {
            // Flags are checked in this order. --composition-test and --customization-test also
            // set liveTest, so they must be tested before the general live-design case, and a
            // plain --smoke-test is the fallback.
            try { if (arguments.Contains("--composition-test")) await CompositionTest(); else if (arguments.Contains("--customization-test")) await CustomizationTest(); else if (liveTest) await LiveDesignTest(); else if (arguments.Contains("--web-smoke-test")) await WebSmokeTest(); else if (arguments.Contains("--profile-rendering")) await ProfileRendering(); else await SmokeTest(); }
            catch (Exception ex) { File.WriteAllText(SmokeOutput("smoke-error.txt"), ex.ToString()); Environment.ExitCode = 1; }
            if (!arguments.Contains("--keep-open")) Close();
            return;
        }
        // Recover returns true when it restored an earlier wallpaper; if it throws,
        // recoveryBlocked is set and the error is shown.
        try { if (session.Recover()) Status("Recovered your original wallpaper from the previous session.", false); }
        catch (Exception ex) { recoveryBlocked = true; Status("Recovery needs attention: " + ex.Message, true); }
        RefreshActions();
        if (GraphicsCompatibility.Enabled) Status(GraphicsCompatibility.Simplified ? "Basic recovery rendering is active." : GraphicsCompatibility.AccelerationEnabled ? "GPU web rendering · adaptive animation, with automatic CPU recovery on next launch after a failure." : "Full web design · CPU rendering with adaptive animation frame rate.", false);
        // The graphics check runs only when its flag is given, and it finishes before community
        // features start.
        if (arguments.Contains("--graphics-check")) await CaptureGraphicsCheck();
        InitializeCommunity();
    }

    /// <summary>
    /// Runs the customization test without showing the window, then always disposes the telemetry
    /// service and both HTTP clients and shuts down with the resulting exit code, which is 1 on
    /// failure.
    /// </summary>
    internal async void RunWithoutDisplay()
    {
        try { await CustomizationTest(); }
        catch (Exception ex) { File.WriteAllText(SmokeOutput("smoke-error.txt"), ex.ToString()); Environment.ExitCode = 1; }
        finally { telemetry.Dispose(); http.Dispose(); photoHttp.Dispose(); Application.Current.Shutdown(Environment.ExitCode); }
    }

    /// <summary>
    /// Builds a clickable card showing a 16:9 preview, the theme name, three palette dots and the
    /// widget count; clicking it prepares the theme as the current preview.
    /// </summary>
    private Button ThemeCard(ThemeManifest theme, double width)
    {
        var panel = new StackPanel();
        // The preview is rendered at 480×270, and its height follows the card width, so 190 gives
        // 190×9/16 = 106.875.
        panel.Children.Add(new Image { Source = DesignImage(theme, 480, 270), Height = width * 9 / 16, Stretch = Stretch.UniformToFill });
        panel.Children.Add(new TextBlock { Text = theme.Name, FontFamily = FontCatalog.Resolve("Sora"), FontWeight = FontWeights.Bold, FontSize = 12, Margin = new Thickness(12, 13, 10, 6), Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis });
        var chip = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 0, 10, 12) };
        foreach (var color in new[] { theme.Palette.Accent, theme.Palette.Secondary, theme.Palette.Foreground })
            chip.Children.Add(new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = WallpaperRenderer.Brush(color, 1), Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });
        chip.Children.Add(new TextBlock { Text = theme.Widgets.Count + " widgets", FontSize = 10, Foreground = WallpaperRenderer.Brush("#ADADAD", 1), Margin = new Thickness(5, 0, 0, 0) });
        panel.Children.Add(chip);
        var card = new Button { Content = panel, Width = width, Padding = new Thickness(0), Margin = new Thickness(0, 0, 14, 14), ToolTip = theme.Description, Background = WallpaperRenderer.Brush("#282828", 1), BorderBrush = WallpaperRenderer.Brush("#3C3C3C", 1) }; AutomationProperties.SetName(card, "Preview " + theme.Name);
        card.Click += async (_, _) =>
        {
            // A non-null generation means a preview or generation is already running, so the click
            // is ignored.
            if (generation is not null) return;
            generation = new CancellationTokenSource(); RefreshActions(); CancelButton.Visibility = Visibility.Visible;
            try
            {
                var candidate = WidgetBehaviors.Prepare(DesignCatalog.Upgrade(theme), DateTimeOffset.UtcNow);
                // Missing fonts are fetched under the cancellable token and report progress to the
                // status line, and resources are checked before the candidate replaces current.
                await FontCatalog.EnsureAvailableAsync(candidate, generation.Token, s => Status(s, false)); EnsureResources(candidate);
                // The previous preview is remembered and the widget selection cleared before
                // current is swapped.
                RememberPreview(); selectedWidgetId = null; current = candidate;
                RenderPreview(); SaveDraft(); ShowStudio(); Status("Previewing " + theme.Name + ". Click Apply when you're ready.", false);
            }
            catch (OperationCanceledException) { Status("Preview cancelled.", false); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or HttpRequestException) { Status("Could not prepare this theme: " + ex.Message, true); }
            finally { generation.Dispose(); generation = null; CancelButton.Visibility = Visibility.Collapsed; RefreshActions(); }
        };
        return card;
    }
}
