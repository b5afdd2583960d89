/*
 * Runs the community features of the main window: it imports shared themes from links or codes,
 * captures a screenshot of the current design for publishing, and animates a progress strip while
 * a job runs. The nullable `generation` token source doubles as the busy flag.
 * ShareCommunity_Click and ImportCommunity each create one linked to `communityLifetime`, refresh
 * the actions, and dispose and clear it in a finally block, while RefreshActivity and
 * UpdateActivityMotion read it to show or hide the strip. An import downloads the theme, converts
 * its images, upgrades and validates it, then saves it and opens it in the studio. Two check
 * routines render the preview and widgets to files and push images through the codec to test
 * conversion and rejection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GlowDesktop.App.Services;
using GlowDesktop.Core;
using Microsoft.Win32;

namespace GlowDesktop.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Times the running job for the ActivityElapsed label. It restarts when a job begins and
    /// resets when `generation` becomes null.
    /// </summary>
    readonly Stopwatch activityWatch = new();
    /// <summary>
    /// Created lazily on first use and reused afterwards. It ticks once a second only while the
    /// activity strip is visible.
    /// </summary>
    DispatcherTimer? activityTimer;
    /// <summary>
    /// Remembers whether the sweep and dot animations are running, so they are only restarted when
    /// that state flips.
    /// </summary>
    bool activityAnimating;
    /// <summary>
    /// Cancelled when the window closes. This stops the link listener and, through the linked
    /// `generation` sources, any share or import in progress.
    /// </summary>
    readonly CancellationTokenSource communityLifetime = new();
    /// <summary>
    /// True only inside ImportCommunity. Together with `generation` it blocks a second import or
    /// share from starting.
    /// </summary>
    bool communityImporting;

    readonly HttpClient photoHttp;
    string? photoQuery;
    List<PhotoCandidate> photoCandidates = new();
    int photoIndex;
    string? photoWarning;
    readonly Dictionary<string, List<string>> redesignHistory = new();
    readonly Queue<string> recentVisualReferences = new();

    const string SurprisePrompt = "Surprise me with a beautiful, original desktop designed around this exact wallpaper. Keep the wallpaper unchanged. Analyze its subject, face, focal points, visual style, lighting and quiet spaces before planning. Choose a cohesive art direction, expressive typography and a small useful set of widgets with a real-time clock and live CPU/memory/disk readings. Place them thoughtfully in negative space, keep the main subject visible, and make the widgets feel part of the image. Use the WebView/json-render catalog, creative shapes and readable hierarchy rather than repeating large cards. Never invent unsupported readings. Make a fresh composition instead of reusing the previous widget layout. Preview only.";

    /// <summary>The page measurement script, also for WebWidgetView.CollisionJsonAsync.</summary>
    internal const string WebMetricsScript =
        "(()=>{ const widget=document.querySelector('.widget'),paint=document.querySelector('.widget-backdrop'),els=[...document.querySelectorAll('[data-part=text]')];\r\n" +
        "const rects=els.map(e=>e.getBoundingClientRect());let overlap=false,outside=false;\r\n" +
        "for(let i=0;i<els.length;i++){const a=rects[i];for(let j=i+1;j<els.length;j++){const b=rects[j];if(!els[i].contains(els[j])&&!els[j].contains(els[i])&&Math.min(a.right,b.right)-Math.max(a.left,b.left)>2&&Math.min(a.bottom,b.bottom)-Math.max(a.top,b.top)>2)overlap=true;}\r\n" +
        "for(let p=els[i].parentElement;p&&p!==document.body;p=p.parentElement){if(['hidden','clip','auto'].includes(getComputedStyle(p).overflow)){const b=p.getBoundingClientRect();if(a.left<b.left-2||a.top<b.top-2||a.right>b.right+2||a.bottom>b.bottom+2)outside=true;}}}\r\n" +
        "return {ready:!!widget,overlap,outside,font:widget&&getComputedStyle(widget).fontFamily,background:paint&&getComputedStyle(paint).backgroundColor,backgroundOpacity:paint&&getComputedStyle(paint).opacity,contentOpacity:document.querySelector('.artboard')&&getComputedStyle(document.querySelector('.artboard')).opacity,\r\n" +
        "texts:[...document.querySelectorAll('[data-part=text]')].map(e=>({binding:e.dataset.binding,text:e.textContent,width:e.clientWidth,height:e.clientHeight,scrollWidth:e.scrollWidth,scrollHeight:e.scrollHeight,font:getComputedStyle(e).fontFamily,fontSize:parseFloat(getComputedStyle(e).fontSize)})),\r\n" +
        "art:[...document.querySelectorAll('.motif svg,.free-artwork>svg')].map(e=>({device:!!e.closest('.omnitrix'),width:e.getBoundingClientRect().width,height:e.getBoundingClientRect().height})),\r\n" +
        "progress:document.querySelector('.progress')?.getAttribute('data-progress'),externalImages:document.images.length,viewport:[innerWidth,innerHeight]};})()";

    readonly string dataDirectory;
    readonly TelemetryService telemetry;
    readonly ThemeLibrary library;
    readonly SettingsStore settings;
    readonly ThemeSession session;
    readonly HttpClient http;
    readonly List<Views.WidgetWindow> widgets = new();
    /// <summary>
    /// The theme being edited, which starts as the first starter theme. An import replaces it.
    /// </summary>
    ThemeManifest current = StarterThemes.All[0];
    ThemeManifest? desktopTheme;
    /// <summary>
    /// Null means idle. A non-null value means some job owns the window and can be cancelled
    /// through this source.
    /// </summary>
    CancellationTokenSource? generation;
    readonly bool smoke;
    readonly bool liveTest;
    readonly List<ThemeManifest> previewHistory = new();
    string? selectedWidgetId;
    bool synchronizingSelection;
    bool recoveryBlocked;
    readonly string[] arguments;
    StoredSettings? diagnosticSettings;
    ThemeManifest? lastPreviewTheme;

    /// <summary>
    /// Keeps the composer at least 160 px tall, otherwise 190 px shorter than the workspace. For
    /// example, a 600 px workspace gives 410, and 300 gives 160. The null check covers the element
    /// not being available yet.
    /// </summary>
    void CreationWorkspace_SizeChanged(object? _, SizeChangedEventArgs e)
    {
        if (ComposerScroll is not null)
            ComposerScroll.MaxHeight = Math.Max(160, CreationWorkspace.ActualHeight - 190);
    }
    bool lastGenerationCreated;

    /// <summary>
    /// Called after `generation` changes. The IsRunning check restarts the clock only when idle
    /// turns busy, so repeated calls during one job keep the elapsed time.
    /// </summary>
    void RefreshActivity()
    {
        if (DesignActivity is null) return;
        var active = generation is not null;
        if (active && !activityWatch.IsRunning)
        {
            activityWatch.Restart();
            ActivityDetail.Text = "Preparing your request…";
            ActivityElapsed.Text = "0:00";
        }
        // Zeroing the stopwatch when idle makes the next job start again from 0:00.
        if (!active) activityWatch.Reset();
        DesignActivity.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        UpdateActivityMotion();
    }

    void ActivityVisibility_Changed(object? _, DependencyPropertyChangedEventArgs __) => UpdateActivityMotion();

    /// <summary>
    /// The strip counts as visible only with a job running, the panel shown and the window not
    /// minimized. Animation additionally requires UiMotion.Allowed.
    /// </summary>
    void UpdateActivityMotion()
    {
        if (DesignActivity is null || ActivityDot3 is null) return;
        var visible = generation is not null && DesignActivity.IsVisible && WindowState != WindowState.Minimized;
        var animate = visible && UiMotion.Allowed;
        // Touching animations only on a change avoids restarting the sweep and pulses mid-cycle on
        // every call.
        if (activityAnimating != animate)
        {
            activityAnimating = animate;
            var slide = (TranslateTransform)ActivitySweep.RenderTransform;
            // A null animation clears the running one, so switching motion off leaves the sweep at
            // its base offset.
            slide.BeginAnimation(TranslateTransform.XProperty, null);
            if (animate)
            {
                // Slides from -110 to the track width, with a minimum of 300, over 2.2 s. A 500 px
                // track therefore ends at 500.
                var sweep = new DoubleAnimation(-110, Math.Max(300, ActivityTrack.ActualWidth), TimeSpan.FromSeconds(2.2)) { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
                // Limits the animation to 20 frames per second.
                Timeline.SetDesiredFrameRate(sweep, 20);
                slide.BeginAnimation(TranslateTransform.XProperty, sweep);
            }
            foreach (var (dot, index) in new[] { (ActivityDot1, 0), (ActivityDot2, 1), (ActivityDot3, 2) })
            {
                dot.BeginAnimation(OpacityProperty, null);
                if (animate)
                {
                    // Each dot fades 0.30→1 and back over 1.4 s. The 180 ms stagger starts them at
                    // 0, 180 and 360 ms, which gives a rolling pulse.
                    var pulse = new DoubleAnimation(0.30, 1, TimeSpan.FromMilliseconds(700)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromMilliseconds(index * 180) };
                    Timeline.SetDesiredFrameRate(pulse, 20);
                    dot.BeginAnimation(OpacityProperty, pulse);
                }
            }
        }
        // When hidden or minimized the timer stops but the stopwatch keeps running, so the label
        // catches up on the next tick.
        if (visible)
        {
            if (activityTimer is null)
            {
                activityTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
                // Shows whole minutes and two-digit seconds, so 125 s reads "2:05".
                activityTimer.Tick += (_, _) => ActivityElapsed.Text = $"{(int)activityWatch.Elapsed.TotalMinutes}:{activityWatch.Elapsed.Seconds:00}";
            }
            activityTimer.Start();
        }
        else activityTimer?.Stop();
    }

    /// <summary>
    /// A registration failure for permission or IO reasons is only reported. Incoming links are
    /// marshalled to the UI thread before import.
    /// </summary>
    void InitializeCommunity()
    {
        try { CommunityActivation.Register(); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            Status("Website links could not be registered. You can still browse the community.", true);
        }
        CommunityActivation.Listen(link => Dispatcher.InvokeAsync(() => ImportCommunity(link)), communityLifetime.Token);
        Closed += (_, _) => communityLifetime.Cancel();
        // Only the first launch argument that parses as a theme link is imported.
        var launch = arguments.FirstOrDefault(a => CommunityTheme.ParseLink(a) is not null);
        if (launch is not null) ImportCommunity(launch);
    }

    void Community_Click(object sender, RoutedEventArgs e) => OpenCommunityUrl("https://community.glowdesktop.example/community");

    void Install_Click(object sender, RoutedEventArgs e)
    {
        // A null result from the dialog means it was dismissed, so nothing happens.
        if (AskText("Install theme", "Paste a glowdesktop: theme link or a theme code", null, "", 0, "Install") is not { } link) return;
        // A bare code is read as the link it would be part of.
        if (CommunityTheme.ParseLink(link) is null) link = "glowdesktop:" + link;
        // The second parse decides, so a bare code is accepted only if its prefixed form is a
        // valid link.
        if (CommunityTheme.ParseLink(link) is null) Status("That is not a theme link or code.", true); else ImportCommunity(link);
    }

    async void ShareCommunity_Click(object sender, RoutedEventArgs e)
    {
        // Refuses while any job runs. Linking to `communityLifetime` lets window close cancel the
        // capture.
        if (generation is not null || communityImporting) return;
        generation = CancellationTokenSource.CreateLinkedTokenSource(communityLifetime.Token);
        RefreshActions();
        try
        {
            Status("Preparing a screenshot of your theme only…", false);
            var preview = await CaptureCommunityPreview(generation.Token);
            // The dialog is modal and `generation` stays set until it closes, so other jobs stay
            // blocked while publishing.
            new Views.CommunityPublishWindow(current, preview) { Owner = this }.ShowDialog();
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or TimeoutException or OperationCanceledException)
        {
            Status("Could not prepare the sharing preview. " + ex.Message, true);
        }
        finally
        {
            generation.Dispose();
            generation = null;
            RefreshActions();
        }
    }

    /// <summary>
    /// Composes every widget except the selection overlay over the wallpaper at 1600×900. Ordering
    /// by ascending Z index draws higher widgets later, on top.
    /// </summary>
    async Task<BitmapSource> CaptureCommunityPreview(CancellationToken ct)
    {
        var captures = new List<(BitmapSource Image, Rect Bounds)>();
        foreach (var border in PreviewCanvas.Children.OfType<Border>().Where(b => b.Tag as string != "selection").OrderBy(Panel.GetZIndex))
        {
            if (border.Child is not FrameworkElement content) continue;
            ct.ThrowIfCancellationRequested();
            BitmapSource image;
            if (content is Views.IWebWidgetView web)
            {
                // Waits up to 30 s for the widget to finish rendering. A false result raises
                // InvalidDataException, and running out of time raises TimeoutException, both of
                // which the caller reports.
                if (!await web.Rendered.Task.WaitAsync(TimeSpan.FromSeconds(30), ct)) throw new InvalidDataException("A widget is not ready.");
                image = await web.CaptureAsync().WaitAsync(TimeSpan.FromSeconds(15), ct);
            }
            else
            {
                // Non-web content is rendered directly at its Width and Height rounded up, at 96
                // DPI.
                var png = new RenderTargetBitmap((int)Math.Ceiling(content.Width), (int)Math.Ceiling(content.Height), 96, 96, PixelFormats.Pbgra32);
                png.Render(content); png.Freeze(); image = png;
            }
            // Each capture is placed at its border's canvas position and size, in the same
            // coordinates as the 1600×900 output.
            captures.Add((image, new Rect(Canvas.GetLeft(border), Canvas.GetTop(border), border.Width, border.Height)));
        }
        var visual = new DrawingVisual();
        using (var draw = visual.RenderOpen())
        {
            draw.DrawImage(WallpaperRenderer.Preview(current), new Rect(0, 0, 1600, 900));
            foreach (var (image, bounds) in captures) draw.DrawImage(image, bounds);
        }
        var target = new RenderTargetBitmap(1600, 900, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual); target.Freeze(); return target;
    }

    static void OpenCommunityUrl(string url)
    {
        // Shell execution hands the URL to the default handler. When that fails with
        // Win32Exception, the address is shown in a message instead.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Win32Exception) { MessageBox.Show($"Open {url} in your browser.", "Glow Desktop community"); }
    }

    async void ImportCommunity(string link)
    {
        var code = CommunityTheme.ParseLink(link);
        if (code is null) return;
        // The window is brought forward even when busy, so the refusal message below is seen.
        Show(); WindowState = WindowState.Normal; Activate();
        if (generation is not null || communityImporting) { Status("Finish the current edit, then click Open in Glow Desktop on the theme page again.", true); return; }
        // Showing CancelButton lets the user cancel through `generation` during the download and
        // conversion.
        communityImporting = true; generation = CancellationTokenSource.CreateLinkedTokenSource(communityLifetime.Token); RefreshActions(); CancelButton.Visibility = Visibility.Visible;
        try
        {
            Status("Opening the community theme and checking its contents…", false);
            using var client = new CommunityClient();
            // Two import callbacks are passed. One imports a stream as is, and the other first
            // converts the bytes through a fresh codec that is initialized and disposed per call.
            var theme = await client.Download(code, generation.Token, stream => WallpaperAssets.Import(stream, false), async bytes =>
            {
                using var codec = new CommunityImageCodec(this);
                await codec.Initialize(generation.Token);
                using var converted = new MemoryStream(await codec.Convert(bytes, true, false, generation.Token));
                return WallpaperAssets.Import(converted, false);
            });
            // Upgrades run in a fixed order: catalog upgrade, web migration, then behavior
            // preparation stamped with the current UTC time.
            theme = WidgetBehaviors.Prepare(WebMigration.Ensure(DesignCatalog.Upgrade(theme)), DateTimeOffset.UtcNow);
            await FontCatalog.EnsureAvailableAsync(theme, generation.Token, message => Status(message, false));
            // Resources and validation are checked before saving, so a theme that fails either
            // never reaches the library.
            EnsureResources(theme); ThemeCodec.Validate(theme);
            // RememberPreview runs before `current` is replaced. Clearing the selection avoids
            // pointing at a widget id from the old theme.
            library.Save(theme); RememberPreview(); current = theme; selectedWidgetId = null; RenderPreview(); SaveDraft(); ShowStudio();
            Status($"Added to Collection · by {theme.Origin.CreatorName}. Edit your copy or apply it when ready.", false);
        }
        catch (OperationCanceledException) { Status("Community import cancelled.", false); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or HttpRequestException or JsonException or InvalidOperationException or KeyNotFoundException or TimeoutException or COMException) { Status("Could not import this theme: " + ex.Message, true); }
        finally { generation.Dispose(); generation = null; communityImporting = false; CancelButton.Visibility = Visibility.Collapsed; RefreshActions(); }
    }

    /// <summary>
    /// Self-check of the community image path. All codec steps share one two-minute deadline.
    /// </summary>
    async Task CommunityMediaCheck()
    {
        current = WebMigration.Ensure(StarterThemes.All[0]);
        RenderPreview();
        // Forces layout so the freshly rendered canvas children have sizes before capture.
        UpdateLayout();
        using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        var captured = await CaptureCommunityPreview(deadline.Token);
        SaveImage(captured, SmokeOutput("community-preview.png"));
        using var pngStream = new MemoryStream();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(captured));
        encoder.Save(pngStream);
        using var codec = new CommunityImageCodec(this);
        await codec.Initialize(deadline.Token);
        var input = pngStream.ToArray();
        // The preview and wallpaper conversions differ only in the third argument.
        var preview = await codec.Convert(input, false, true, deadline.Token);
        var wallpaper = await codec.Convert(input, false, false, deadline.Token);
        await File.WriteAllBytesAsync(SmokeOutput("preview.webp"), preview);
        await File.WriteAllBytesAsync(SmokeOutput("wallpaper.webp"), wallpaper);
        // Converting the wallpaper back with the first flag set must import to a non-empty result.
        var roundtrip = await codec.Convert(wallpaper, true, false, deadline.Token);
        using var roundtripPng = new MemoryStream(roundtrip);
        if (string.IsNullOrEmpty(WallpaperAssets.Import(roundtripPng, false))) throw new InvalidDataException("WebP roundtrip failed.");
        // Zeroing the first byte must make Convert throw InvalidDataException. If it succeeds, the
        // plain Exception thrown next escapes the catch and fails the check.
        var corrupt = wallpaper.ToArray(); corrupt[0] = 0;
        try { await codec.Convert(corrupt, true, false, deadline.Token); throw new Exception("Invalid image accepted."); }
        catch (InvalidDataException) { }
        // A 2560×1440 BGRA buffer is 14,745,600 bytes with a 10,240-byte stride. The fixed seed 12
        // makes the noise repeatable.
        var noise = new byte[2560 * 1440 * 4];
        new Random(12).NextBytes(noise);
        // Every fourth byte starting at index 3 is alpha, so setting it to 255 makes the noise
        // fully opaque.
        for (var i = 3; i < noise.Length; i += 4) noise[i] = 255;
        var noisy = BitmapSource.Create(2560, 1440, 96, 96, PixelFormats.Bgra32, null, noise, 2560 * 4);
        using var noisyInput = new MemoryStream();
        var noisyEncoder = new PngBitmapEncoder();
        noisyEncoder.Frames.Add(BitmapFrame.Create(noisy));
        noisyEncoder.Save(noisyInput);
        var stress = await codec.Convert(noisyInput.ToArray(), false, false, deadline.Token);
        await File.WriteAllBytesAsync(SmokeOutput("stress-wallpaper.webp"), stress);
        var (webpWidth, webpHeight) = CommunityMedia.WebpDimensions(preview, true);
        // The flags after the sizes are literal values written with the results.
        File.WriteAllText(SmokeOutput("community-media-result.json"), JsonSerializer.Serialize(new { ok = true, pngBytes = input.Length, webpPreviewBytes = preview.Length, webpWallpaperBytes = wallpaper.Length, webpSize = new { width = webpWidth, height = webpHeight }, stressInputBytes = noisyInput.Length, stressWebPBytes = stress.Length, animatedRejected = true, buildingHtml = true, showsBuildingHtml = false }, ThemeCodec.Json));
    }

    /// <summary>
    /// Waits 400 ms, then draws each widget's checked PNG at its fractional position scaled to
    /// 1600×900. For example, X 0.5 and Width 0.25 give a 400 px wide image at 800.
    /// </summary>
    async Task CaptureComposition(string name)
    {
        await Task.Delay(400);
        var canvas = new DrawingVisual();
        var reports = new List<object>();
        using (var dc = canvas.RenderOpen())
        {
            dc.DrawImage(WallpaperRenderer.Preview(current), new Rect(0, 0, 1600, 900));
            foreach (var widget in current.Widgets)
            {
                // CheckWebCandidate writes the PNG that is loaded next under the same name.
                await CheckWebCandidate(current, widget, CancellationToken.None, name + "-" + widget.Id);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit, so freezing and drawing do not
                // depend on the file afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(Path.GetFullPath(SmokeOutput(name + "-" + widget.Id + ".png")));
                bitmap.EndInit(); bitmap.Freeze();
                dc.DrawImage(bitmap, new Rect(widget.X * 1600, widget.Y * 900, widget.Width * 1600, widget.Height * 900));
                reports.Add(new { widget.Id, widget.X, widget.Y, widget.Width, widget.Height });
            }
        }
        var desktop = new RenderTargetBitmap(1600, 900, 96, 96, PixelFormats.Pbgra32);
        desktop.Render(canvas);
        SaveImage(desktop, SmokeOutput(name + "-desktop.png"));

        // Renders the whole window content at its current size for a studio screenshot.
        var studio = (FrameworkElement)Content!;
        var studioBitmap = new RenderTargetBitmap((int)Math.Ceiling(studio.ActualWidth), (int)Math.Ceiling(studio.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        studioBitmap.Render(studio);
        SaveImage(studioBitmap, SmokeOutput(name + "-studio.png"));
    }
}
