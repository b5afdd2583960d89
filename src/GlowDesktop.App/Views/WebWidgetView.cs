/*
 * Hosts a WebView2 composition control above a native WidgetView fallback, with a status strip on
 * top, and falls back to the native view whenever the page fails. The first Loaded event waits for
 * the shared runtime environment and creates the controller behind a shared gate. It then installs
 * the request guard and handlers and navigates to the local page. The page's "ready" message
 * enables Send, and "rendered" hides the fallback and completes Rendered. While the view is
 * visible, telemetry changes are coalesced into Background-priority sends; when it is hidden, it
 * unsubscribes and suspends the browser.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GlowDesktop.App.Services;
using GlowDesktop.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using DrawingColor = System.Drawing.Color;

namespace GlowDesktop.App.Views;

/// <summary>Embeds a validated local web page in the native widget frame.</summary>
public sealed class WebWidgetView : Grid, IWebWidgetView, IDisposable
{
    /// <summary>
    /// Takes no mouse input, and its transparent default background lets the fallback underneath
    /// show until the page paints.
    /// </summary>
    private readonly WebView2CompositionControl browser = new()
    {
        DefaultBackgroundColor = DrawingColor.Transparent,
        IsHitTestVisible = false,
        UseLayoutRounding = false
    };
    /// <summary>
    /// Sits last in Children so it overlays the rest; Fail replaces its text, and CaptureAsync
    /// throws that text as its error message.
    /// </summary>
    private readonly TextBlock hint = new()
    {
        Text = "Opening web canvas…",
        FontSize = 11,
        Foreground = Brushes.White,
        Background = WallpaperRenderer.Brush("#242424"),
        Padding = new Thickness(8),
        VerticalAlignment = VerticalAlignment.Bottom,
        TextWrapping = TextWrapping.Wrap
    };
    private WidgetSpec widget;
    private ThemeManifest theme;
    private readonly TelemetryService telemetry;
    /// <summary>
    /// Set once by OnLoaded so a repeated Loaded event cannot start a second browser.
    /// </summary>
    private bool started;
    private bool disposed;
    private bool ready;
    /// <summary>
    /// True exactly while Changed is attached to telemetry.PropertyChanged; Unsubscribe and
    /// VisibilityChanged keep the two in step.
    /// </summary>
    private bool subscribed;
    /// <summary>
    /// True while a coalesced Send is queued on the dispatcher.
    /// </summary>
    private bool pending;
    private bool failed;
    /// <summary>
    /// Both the deferred Fail path and Dispose call CloseBrowser, so this keeps browser.Dispose to
    /// a single call.
    /// </summary>
    private bool browserClosed;
    private Window? hostWindow;
    /// <summary>
    /// Passed by ref to WebReadings.Next, which can advance it; the count lives here across sends
    /// and widget updates.
    /// </summary>
    private long revision;
    private WebUpdateGate updates;

    /// <summary>Completes with true once the page reports a rendered frame, or false on failure.</summary>
    public TaskCompletionSource<bool> Rendered { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>WebView2 host used for lifecycle and capture verification.</summary>
    public CoreWebView2? Core => browser.CoreWebView2;
    /// <summary>Blocked web resource count for privacy verification.</summary>
    public int BlockedRequests { get; private set; }
    /// <summary>Last error detail for diagnostics.</summary>
    public string? LastError { get; private set; }
    /// <summary>Immutable id of the widget displayed here.</summary>
    public string WidgetId => widget.Id;

    /// <summary>Applies a transactional replacement without recreating the browser.</summary>
    public void Update(WidgetSpec updated, ThemeManifest theme)
    {
        // Unsubscribing before the widget is replaced makes the junk check in Unsubscribe read the
        // old widget, so its ObserveJunk(true) gets its matching false.
        if (subscribed)
        {
            Unsubscribe();
        }

        widget = updated;
        this.theme = theme;
        // A new gate is built for the replacement widget rather than reusing the old one's state.
        updates = new WebUpdateGate(widget);
        // Before "ready", nothing is sent; the page picks up the new spec when it reports ready.
        // Afterwards, VisibilityChanged re-subscribes, because subscribed is now false.
        if (ready)
        {
            VisibilityChanged();
            Send();
        }
    }

    public WebWidgetView(WidgetSpec widget, ThemeManifest theme, TelemetryService telemetry)
    {
        this.widget = widget;
        this.theme = theme;
        this.telemetry = telemetry;
        updates = new WebUpdateGate(widget);
        ClipToBounds = true;
        // Child order matters: index 0 is always the fallback, which MessageReceived hides and
        // Fail replaces by index.
        Children.Add(Fallback(widget, theme));
        Children.Add(browser);
        Children.Add(hint);
        Loaded += OnLoaded;
        // Unloading disposes the view for good; a later Loaded returns early on disposed.
        Unloaded += (_, _) => Dispose();
        IsVisibleChanged += (_, _) => VisibilityChanged();
        AutomationProperties.SetName(this, widget.Title + ", web canvas");
    }

    private WidgetView Fallback(WidgetSpec spec, ThemeManifest theme)
    {
        // A custom widget whose design is null or has no layers is shown natively as a utility
        // tiles preset resolved from DesignCatalog, with Web cleared.
        if (spec.Kind == "custom" && spec.Design?.Layers is not { Count: > 0 })
        {
            spec = spec with { Kind = "utility", Design = DesignCatalog.Resolve(spec) with { Variant = "tiles", Composition = "preset", Web = null } };
        }
        return new(spec, theme, telemetry);
    }

    /// <summary>
    /// Every exception except OutOfMemoryException is caught below, so this async void handler does
    /// not rethrow into the dispatcher.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (started || disposed)
        {
            return;
        }

        started = true;
        // In compatibility rendering this view fails at once; WidgetSurface normally sends that
        // mode to other views.
        if (GraphicsCompatibility.Enabled)
        {
            this.Fail("GPU composition is disabled. Reopen this widget in compatibility rendering.");
            return;
        }
        // Without a host window, only Unloaded leads to disposal.
        hostWindow = Window.GetWindow(this);
        if (hostWindow is not null)
        {
            hostWindow.Closing += HostClosing;
        }
        try
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "Web");
            if (!File.Exists(Path.Combine(folder, "app.js")))
            {
                throw new InvalidOperationException("Web renderer assets are missing.");
            }

            // A hang past 20 seconds throws TimeoutException, which the outer catch turns into
            // Fail.
            var environment = await WebRuntime.EnvironmentAsync().WaitAsync(TimeSpan.FromSeconds(20));
            if (disposed)
            {
                return;
            }

            // Only one view at a time creates its controller; the finally releases the gate on
            // success, timeout or early return.
            await WebRuntime.ControllerStartup.WaitAsync();
            try
            {
                if (disposed || failed)
                {
                    return;
                }

                try
                {
                    await browser.EnsureCoreWebView2Async(environment).WaitAsync(TimeSpan.FromSeconds(20));
                }
                catch
                {
                    // A partly created control is disposed before the error reaches the outer
                    // catch.
                    CloseBrowser();
                    throw;
                }
            }
            finally
            {
                WebRuntime.ControllerStartup.Release();
            }
            // Disposal or failure may have happened while the controller was being created.
            if (disposed || failed)
            {
                return;
            }

            var core = browser.CoreWebView2;
            // The callback counts each request the guard blocks into BlockedRequests.
            WebRuntime.Guard(core, folder, () => BlockedRequests++);
            core.ProcessFailed += (_, _) => Fail("Web canvas stopped. Native view shown; reopen the preview to retry.");
            core.WebMessageReceived += MessageReceived;
            core.NavigationCompleted += (_, args) =>
            {
                // A cancelled navigation is not treated as a load failure.
                if (!args.IsSuccess && args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                {
                    Fail("Web canvas could not load. Native view shown.");
                }
            };
            core.Navigate(WebRuntime.Page);
            // If Fail or Dispose has already completed Rendered with false, IsCompleted is true
            // and no timeout message replaces theirs.
            await Task.WhenAny(Rendered.Task, Task.Delay(20_000));
            if (!disposed && !Rendered.Task.IsCompleted)
            {
                Fail("Web canvas timed out. Native view shown.");
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Errors that arrive after disposal are ignored; otherwise LastError keeps the full
            // exception text.
            if (!disposed)
            {
                LastError = exception.ToString();
                Fail("Web canvas unavailable. Native view shown. Check WebView2 Runtime.");
            }
        }
    }

    private void MessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Drops messages from any source other than the local page, and any whose JSON is longer
        // than 2,048 characters.
        if (disposed || failed || !WebRuntime.IsPage(e.Source) || e.WebMessageAsJson.Length > 2_048)
        {
            return;
        }
        try
        {
            // Unknown kinds are ignored, and malformed JSON is swallowed by the empty catch.
            switch (WebProtocol.MessageKind(e.WebMessageAsJson))
            {
                case "ready":
                    ready = true;
                    VisibilityChanged();
                    Send();
                    break;
                case "rendered":
                    hint.Visibility = Visibility.Collapsed;
                    // Index 0 is the native fallback, which is no longer needed once the page has
                    // drawn a frame.
                    Children[0].Visibility = Visibility.Collapsed;
                    Rendered.TrySetResult(true);
                    break;
                case "error":
                    LastError = "The local page reported a rendering error.";
                    Fail("Web artwork could not be displayed. Native view shown.");
                    break;
            }
        }
        catch (JsonException)
        {
        }
    }

    private void VisibilityChanged()
    {
        if (disposed || !ready)
        {
            return;
        }
        // On show: subscribe, start junk observation for junk widgets, resume the page and push
        // current readings.
        if (IsVisible && !subscribed)
        {
            subscribed = true;
            telemetry.PropertyChanged += Changed;
            if (WidgetBehaviors.Resolve(widget).Type == "junk")
            {
                telemetry.ObserveJunk(true);
            }
            browser.CoreWebView2.Resume();
            Send();
        }
        else if (!IsVisible && subscribed)
        {
            Unsubscribe();
            // Stops script timers, canvas updates, repeated reads, and GPU presentation.
            _ = SuspendAsync();
        }
    }

    /// <summary>
    /// If the view becomes visible again while suspension is pending, the page is resumed. Errors
    /// from a browser that is closing or already closed are ignored.
    /// </summary>
    private async Task SuspendAsync()
    {
        try
        {
            await browser.CoreWebView2.TrySuspendAsync();
            if (!disposed && IsVisible)
            {
                browser.CoreWebView2.Resume();
            }
        }
        catch (InvalidOperationException)
        {
        }
        catch (System.Runtime.InteropServices.COMException)
        {
        }
    }

    /// <summary>
    /// Coalesces bursts. The first change queues one Background-priority Send, and later changes
    /// are dropped until it runs, so five property changes in one dispatcher pass post a single
    /// message.
    /// </summary>
    private void Changed(object? sender, PropertyChangedEventArgs e)
    {
        if (pending || disposed)
        {
            return;
        }

        pending = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            pending = false;
            if (!disposed && IsVisible)
            {
                Send();
            }
        }));
    }

    private void Send()
    {
        if (!ready || disposed)
        {
            return;
        }
        try
        {
            // Next returns null when there is nothing to post.
            var prepared = WebReadings.Next(widget, theme, telemetry, updates, ref revision);
            if (prepared is null)
            {
                return;
            }
            browser.CoreWebView2.PostWebMessageAsJson(prepared);
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            LastError = exception.Message;
            Fail("Web canvas stopped. Reopen the preview to retry.");
        }
    }

    /// <summary>
    /// Order: stop telemetry, hide the browser, restore a fallback, show the message and complete
    /// Rendered with false. Browser disposal is deferred to a later dispatcher pass instead of
    /// running inside the current call, which can be a WebView2 event handler.
    /// </summary>
    private void Fail(string text)
    {
        if (disposed || failed)
        {
            return;
        }

        failed = true;
        ready = false;
        Unsubscribe();
        browser.Visibility = Visibility.Collapsed;
        // A fresh fallback replaces the old one, which "rendered" may have collapsed.
        Children.RemoveAt(0);
        Children.Insert(0, Fallback(widget, theme));
        hint.Text = text;
        hint.Visibility = Visibility.Visible;
        Rendered.TrySetResult(false);
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(CloseBrowser));
    }

    private void Unsubscribe()
    {
        if (!subscribed)
        {
            return;
        }
        subscribed = false;
        telemetry.PropertyChanged -= Changed;
        if (WidgetBehaviors.Resolve(widget).Type == "junk")
        {
            telemetry.ObserveJunk(false);
        }
    }

    /// <summary>Waits for the page's final rendered frame, then captures WebView2 output.</summary>
    public async Task<BitmapSource> CaptureAsync()
    {
        // Waits up to 25 seconds. A false result throws with the failure message shown in the
        // hint, and a timeout throws TimeoutException.
        if (!await Rendered.Task.WaitAsync(TimeSpan.FromSeconds(25)))
        {
            throw new InvalidOperationException(hint.Text);
        }

        return await WebRuntime.CaptureAsync(browser.CoreWebView2).WaitAsync(TimeSpan.FromSeconds(15));
    }

    /// <summary>
    /// Shows the spec in this view, waits for the page to paint it and for its fonts, then returns
    /// the page's text overlap measurement (MainWindow's metrics script: overlap, outside, texts,
    /// backgroundOpacity, contentOpacity…).
    /// </summary>
    public async Task<JsonDocument> CollisionJsonAsync(WidgetSpec spec, ThemeManifest theme)
    {
        // A second handler listens for the next "rendered" while Update applies the spec; the
        // 10-second wait throws on timeout, and the handler is always removed.
        var painted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void Painted(object? sender, CoreWebView2WebMessageReceivedEventArgs e) { if (WebProtocol.MessageKind(e.WebMessageAsJson) == "rendered") painted.TrySetResult(); }
        browser.CoreWebView2.WebMessageReceived += Painted;
        try
        {
            Update(spec, theme);
            await painted.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally { browser.CoreWebView2.WebMessageReceived -= Painted; }
        await browser.CoreWebView2.ExecuteScriptAsync("document.fonts.ready.then(()=>true)");
        return JsonDocument.Parse(await browser.CoreWebView2.ExecuteScriptAsync(MainWindow.WebMetricsScript));
    }

    private void HostClosing(object? sender, CancelEventArgs args)
    {
        // Disposes only if no earlier Closing handler cancelled the close.
        if (!args.Cancel)
        {
            Dispose();
        }
    }

    private void CloseBrowser()
    {
        if (browserClosed)
        {
            return;
        }
        browserClosed = true;
        browser.Visibility = Visibility.Collapsed;
        browser.Dispose();
    }

    /// <summary>Releases the browser and its telemetry subscription.</summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        Unsubscribe();
        if (hostWindow is not null)
        {
            hostWindow.Closing -= HostClosing;
        }
        CloseBrowser();
        // Completing Rendered with false keeps CaptureAsync and OnLoaded from waiting on a view
        // that will never render.
        Rendered.TrySetResult(false);
    }
}
