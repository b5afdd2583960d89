/*
 * Hosts a web widget's page in an off-screen WebView2 and shows its frames in an Image, with a
 * hint strip for status. OnLoaded creates the browser under a message-only window, navigates to
 * the local page and waits for its "ready" and "rendered" messages. Pace then starts telemetry
 * updates and either a DevTools screencast, whose frames arrive in StreamFrame, or the poll timer
 * that calls Grab. Visibility, window state and Update all pass through Pace, which keeps the
 * browser, subscription, screencast and timer in step. Fail swaps in the software renderer, and
 * Dispose tears everything down, resolving Rendered with false.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GlowDesktop.App.Services;
using GlowDesktop.Core;
using Microsoft.Web.WebView2.Core;
using DrawingColor = System.Drawing.Color;

namespace GlowDesktop.App.Views;

/// <summary>
/// The web widget for compatibility rendering: the same local page and messages as WebWidgetView,
/// but drawn by an off-screen browser whose frames are copied into a WPF image. Frames stream
/// from the page's screencast; when that cannot start, the view polls CapturePreviewAsync.
/// </summary>
public sealed class BufferedWebWidgetView : Grid, IWebWidgetView
{
    /// <summary>
    /// Fill maps each frame over the view; Resize sizes the browser's frames to the view in device
    /// pixels.
    /// </summary>
    readonly Image image = new() { Stretch = Stretch.Fill };
    readonly TextBlock hint = new()
    {
        Text = "Opening web canvas…", FontSize = 11, Foreground = Brushes.White, Background = WallpaperRenderer.Brush("#242424"),
        Padding = new Thickness(8), VerticalAlignment = VerticalAlignment.Bottom, TextWrapping = TextWrapping.Wrap
    };
    /// <summary>
    /// Background priority lets ticks wait behind input, layout and rendering.
    /// </summary>
    readonly DispatcherTimer poll = new(DispatcherPriority.Background);
    readonly TelemetryService telemetry;
    WidgetSpec widget;
    ThemeManifest theme;
    /// <summary>
    /// Built from the current spec and replaced on each Update. Its animation flags set the poll
    /// rate, and it is passed to WebReadings.Next.
    /// </summary>
    WebUpdateGate updates;
    HwndSource? host;
    CoreWebView2Controller? controller;
    Window? hostWindow;
    /// <summary>
    /// Passed by reference to WebReadings.Next on each send, so its value carries over from one
    /// message to the next.
    /// </summary>
    long revision;
    /// <summary>
    /// started guards against a second Loaded, and ready means the page has announced itself.
    /// subscribed tracks the telemetry handler, pending coalesces changes, and capturing guards
    /// Grab. active is the on/off state Pace last applied to streaming and polling.
    /// </summary>
    bool started, disposed, ready, failed, subscribed, pending, capturing, active;

    /// <summary>
    /// Resolved true on "rendered" and false on Fail or Dispose. Asynchronous continuations keep
    /// awaiters from running inline inside TrySetResult.
    /// </summary>
    public TaskCompletionSource<bool> Rendered { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public CoreWebView2? Core => controller?.CoreWebView2;
    public string? LastError { get; private set; }
    public string WidgetId => widget.Id;
    public int FramesCaptured { get; private set; }
    public long MessagesSent { get; private set; }
    public long MessageBytes { get; private set; }
    public double LastCaptureMilliseconds { get; private set; }
    public string? StreamFallbackReason { get; private set; }
    public int StreamFrameCount { get; private set; }
    public bool Streaming { get; private set; }

    public BufferedWebWidgetView(WidgetSpec widget, ThemeManifest theme, TelemetryService telemetry)
    {
        this.widget = WebMigration.Ensure(widget);
        this.theme = theme;
        this.telemetry = telemetry;
        updates = new(this.widget);
        ClipToBounds = true;
        Children.Add(image);
        Children.Add(hint);
        // Polling runs at about 30 frames a second while an animated design may move, and twice a
        // second otherwise.
        poll.Tick += async (_, _) =>
        {
            // The interval is reset on every tick, so a change in motion or design takes effect
            // after one more tick at the old rate.
            poll.Interval = TimeSpan.FromMilliseconds(telemetry.MotionEnabled && (updates.HasAnimation || updates.HasTransition) ? 33 : 500);
            await Grab();
        };
        Loaded += OnLoaded;
        // Unloading disposes for good. Because started stays true, a later Loaded does not rebuild
        // the browser.
        Unloaded += (_, _) => Dispose();
        IsVisibleChanged += (_, _) => Pace();
        SizeChanged += (_, _) => Resize();
        System.Windows.Automation.AutomationProperties.SetName(this, widget.Title + ", web canvas");
    }

    public void Update(WidgetSpec updated, ThemeManifest theme)
    {
        // Unsubscribe runs before the widget is swapped so it undoes the old widget's junk
        // observation. Pace then resubscribes and sends under the new spec if the view is on.
        Unsubscribe();
        widget = WebMigration.Ensure(updated);
        this.theme = theme;
        updates = new(widget);
        Pace();
    }

    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // started is set before the first await, so a repeated Loaded during startup does nothing.
        if (started || disposed) return;
        started = true;
        hostWindow = Window.GetWindow(this);
        if (hostWindow is not null) hostWindow.StateChanged += HostStateChanged;
        try
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "Web");
            // A missing app.js lands in the catch below, like a runtime or timeout failure.
            if (!File.Exists(Path.Combine(folder, "app.js"))) throw new InvalidOperationException("Web renderer assets are missing.");
            // WaitAsync throws TimeoutException after 20 seconds, which is handled by the catch.
            var environment = await WebRuntime.BufferedEnvironmentAsync().WaitAsync(TimeSpan.FromSeconds(20));
            if (disposed) return;
            // The browser lives under a message-only window (HWND_MESSAGE), so it never shows on
            // screen; only its captured frames do.
            host = new HwndSource(0, 0, 0, 0, 0, "Glow Desktop buffered widget", new IntPtr(-3));
            // Waits its turn on WebRuntime.ControllerStartup. The finally releases it even when
            // creation throws or times out.
            await WebRuntime.ControllerStartup.WaitAsync();
            try
            {
                if (disposed) return;
                controller = await environment.CreateCoreWebView2ControllerAsync(host.Handle).WaitAsync(TimeSpan.FromSeconds(20));
            }
            finally { WebRuntime.ControllerStartup.Release(); }
            // Dispose may have run during creation; Close releases the controller created after
            // it.
            if (disposed) { Close(); return; }
            controller.DefaultBackgroundColor = DrawingColor.Transparent;
            // Applies the size now, because earlier SizeChanged calls returned without a
            // controller.
            Resize();
            var core = controller.CoreWebView2;
            WebRuntime.Guard(core, folder, () => { });
            core.ProcessFailed += (_, _) => Fail("Web canvas stopped. Reopen the preview to retry.");
            core.WebMessageReceived += MessageReceived;
            core.NavigationCompleted += (_, args) =>
            {
                // A cancelled navigation is not treated as a failure.
                if (!args.IsSuccess && args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) Fail("Web canvas could not load.");
            };
            // Subscribed before navigation, so frames are handled as soon as Pace starts the
            // screencast.
            core.GetDevToolsProtocolEventReceiver("Page.screencastFrame").DevToolsProtocolEventReceived += StreamFrame;
            core.Navigate(WebRuntime.Page);
            // Waits for whichever comes first: "rendered", Fail or Dispose resolving Rendered, or
            // 20 seconds.
            await Task.WhenAny(Rendered.Task, Task.Delay(20_000));
            if (!disposed && !Rendered.Task.IsCompleted) Fail("Web canvas timed out.");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (disposed) return;
            LastError = exception.ToString();
            Fail("Web canvas unavailable. Check WebView2 Runtime.");
        }
    }

    void MessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Drops messages from other sources, JSON over 2,048 characters, and anything after
        // failure or disposal.
        if (disposed || failed || !WebRuntime.IsPage(e.Source) || e.WebMessageAsJson.Length > 2_048) return;
        try
        {
            // Unknown kinds fall through, and malformed JSON is ignored by the catch below.
            switch (WebProtocol.MessageKind(e.WebMessageAsJson))
            {
                case "ready": ready = true; Pace(); break;
                case "rendered":
                    hint.Visibility = Visibility.Collapsed;
                    Rendered.TrySetResult(true);
                    // Fetches a first frame at once instead of waiting for the stream or the next
                    // tick.
                    _ = Grab();
                    break;
                case "error":
                    LastError = "The local page reported a rendering error.";
                    Fail("Web artwork could not be displayed.");
                    break;
            }
        }
        catch (JsonException) { }
    }

    /// <summary>
    /// Frames and telemetry flow only while the view is visible and its window is not minimized;
    /// otherwise the browser is hidden, so it stops painting.
    /// </summary>
    async void Pace()
    {
        if (disposed || failed || controller is null) return;
        // With no host window the comparison is null against Minimized, so only IsVisible decides.
        var on = IsVisible && hostWindow?.WindowState != WindowState.Minimized;
        // Visibility is applied even before the page is ready, so a hidden view does not paint
        // while loading.
        controller.IsVisible = on;
        if (!ready) return;
        if (on && !subscribed)
        {
            subscribed = true;
            telemetry.PropertyChanged += Changed;
            if (WidgetBehaviors.Resolve(widget).Type == "junk") telemetry.ObserveJunk(true);
        }
        else if (!on) Unsubscribe();
        // Sends on every call while on, so an Update pushes the new spec even when nothing else
        // changes.
        if (on) Send();
        // Streaming and polling change only when on flips. active is set before the awaits below.
        if (on == active) return;
        active = on;
        if (!on) { poll.Stop(); if (Streaming) await Stream("Page.stopScreencast"); return; }
        // Once any DevTools call has failed, StreamFallbackReason stays set and later activations
        // go straight to polling.
        Streaming = StreamFallbackReason is null && await Stream("Page.startScreencast", "{\"format\":\"png\",\"everyNthFrame\":1}");
        if (!Streaming) poll.Start();
        await Grab();
    }

    async Task<bool> Stream(string method, string parameters = "{}")
    {
        if (controller is null) return false;
        // Returns true on success. The three listed exception types record the reason and return
        // false; others propagate.
        try { await controller.CoreWebView2.CallDevToolsProtocolMethodAsync(method, parameters); return true; }
        catch (Exception exception) when (exception is InvalidOperationException or System.Runtime.InteropServices.COMException or ArgumentException)
        {
            StreamFallbackReason = exception.Message;
            Streaming = false;
            return false;
        }
    }

    async void StreamFrame(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        // Frames arriving after deactivation or disposal are dropped.
        if (disposed || !active) return;
        var watch = Stopwatch.StartNew();
        using var frame = JsonDocument.Parse(e.ParameterObjectAsJson);
        // The stopwatch times decoding and display of the base64 PNG in "data".
        using (var png = new MemoryStream(frame.RootElement.GetProperty("data").GetBytesFromBase64())) Show(WebRuntime.Decode(png), watch);
        StreamFrameCount++;
        // A refused acknowledgement ends the stream, so polling takes over.
        if (!await Stream("Page.screencastFrameAck", $"{{\"sessionId\":{frame.RootElement.GetProperty("sessionId").GetInt32()}}}") && !disposed) poll.Start();
    }

    /// <summary>One polled frame; a capture still in flight makes the next tick wait.</summary>
    async Task Grab()
    {
        // A capture in flight makes any overlapping tick or call return at once.
        if (capturing || disposed || failed || controller is null) return;
        capturing = true;
        try
        {
            var watch = Stopwatch.StartNew();
            var frame = await WebRuntime.CaptureAsync(controller.CoreWebView2);
            // A frame that completes after disposal is discarded.
            if (!disposed) Show(frame, watch);
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.Runtime.InteropServices.COMException) { LastError = exception.Message; }
        finally { capturing = false; }
    }

    void Show(BitmapSource frame, Stopwatch watch)
    {
        // Shared by the stream and poll paths. FramesCaptured counts both, while StreamFrameCount
        // counts only streamed frames.
        image.Source = frame;
        FramesCaptured++;
        LastCaptureMilliseconds = watch.Elapsed.TotalMilliseconds;
    }

    void HostStateChanged(object? sender, EventArgs e) => Pace();

    /// <summary>The browser draws at the view's size in device pixels, so frames stay sharp.</summary>
    void Resize()
    {
        if (controller is null) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        // Example: a 300×200 view at 150% gives 450×300. Ceiling and the minimum of 1 keep bounds
        // non-empty for a zero-size view.
        controller.Bounds = new(0, 0, Math.Max(1, (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX)), Math.Max(1, (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY)));
    }

    void Changed(object? sender, PropertyChangedEventArgs e)
    {
        // pending coalesces a burst of telemetry changes into one queued Send.
        if (pending || disposed) return;
        pending = true;
        // subscribed is checked again because Unsubscribe may have run while the send was queued.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { pending = false; if (!disposed && subscribed) Send(); }));
    }

    void Send()
    {
        if (!ready || disposed || failed) return;
        try
        {
            var prepared = WebReadings.Next(widget, theme, telemetry, updates, ref revision);
            // A null from Next sends nothing.
            if (prepared is null) return;
            controller!.CoreWebView2.PostWebMessageAsJson(prepared);
            MessagesSent++;
            // Adds the JSON string's length in characters.
            MessageBytes += prepared.Length;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            LastError = exception.Message;
            Fail("Web canvas stopped. Reopen the preview to retry.");
        }
    }

    /// <summary>The software renderer of the same design takes the image's place.</summary>
    void Fail(string text)
    {
        if (disposed || failed) return;
        // The flags are set first, so later messages, sends, grabs and repeat calls stop.
        failed = true;
        ready = false;
        Unsubscribe();
        poll.Stop();
        image.Visibility = Visibility.Collapsed;
        // Inserted at index 0 so it sits beneath the hint, which shows the failure text.
        Children.Insert(0, new SoftwareWebWidgetView(widget, theme, telemetry));
        hint.Text = text;
        hint.Visibility = Visibility.Visible;
        // CaptureAsync callers receive false and throw with the hint text.
        Rendered.TrySetResult(false);
        // Close runs later from the dispatcher, outside the browser event handler that may have
        // called Fail.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(Close));
    }

    void Unsubscribe()
    {
        if (!subscribed) return;
        subscribed = false;
        telemetry.PropertyChanged -= Changed;
        // Mirrors the junk observation that Pace starts on subscribing.
        if (WidgetBehaviors.Resolve(widget).Type == "junk") telemetry.ObserveJunk(false);
    }

    public async Task<BitmapSource> CaptureAsync()
    {
        // Throws TimeoutException if Rendered is still unresolved after 25 seconds, and
        // InvalidOperationException with the hint text when it resolved false.
        if (!await Rendered.Task.WaitAsync(TimeSpan.FromSeconds(25))) throw new InvalidOperationException(hint.Text);
        var watch = Stopwatch.StartNew();
        // Captures a fresh frame rather than returning the displayed one, with a limit of 15
        // seconds.
        var frame = await WebRuntime.CaptureAsync(controller!.CoreWebView2).WaitAsync(TimeSpan.FromSeconds(15));
        LastCaptureMilliseconds = watch.Elapsed.TotalMilliseconds;
        return frame;
    }

    void Close()
    {
        // Null-conditional calls let Close run twice, as after Fail followed by Dispose.
        controller?.Close();
        controller = null;
        host?.Dispose();
        host = null;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Unsubscribe();
        poll.Stop();
        if (hostWindow is not null) hostWindow.StateChanged -= HostStateChanged;
        Close();
        // Releases anyone awaiting Rendered, including OnLoaded's 20-second wait.
        Rendered.TrySetResult(false);
    }
}
