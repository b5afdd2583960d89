/*
 * Drives the main window through its feature flows as a self-check, saving screenshots and a JSON
 * summary through SmokeOutput. VerifyFeatures renders a craft scene and then swaps in a functional
 * scene. It runs AI redesigns of the selected countdown widget through HttpClient instances backed
 * by RedesignFixtureHandler, checking busy state, freshness, scope, cancel, repeated artwork and
 * undo. It then applies a hand-built checklist artwork, drives checklist and timer actions, and
 * renders the behavior editor to an image. Every failed expectation throws
 * InvalidOperationException and stops the remaining steps.
 */
namespace GlowDesktop.App;

using Microsoft.Web.WebView2.Core;
using GlowDesktop.App.Services;
using GlowDesktop.App.Views;
using GlowDesktop.Core;
using Microsoft.Win32;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
public partial class MainWindow : Window
{
    /// <summary>
    /// The method changes current, selectedWidgetId and the window size as it goes. Only the final
    /// lines put the saved scene back, so a throw part way leaves the window showing the test
    /// scene.
    /// </summary>
    public async Task VerifyFeatures()
    {
        VerifyCraftKit();
        var atelier = WidgetBehaviors.Prepare(CraftScenes.Atelier, DateTimeOffset.UtcNow);
        ThemeCodec.Validate(atelier);
        SaveImage(DesignImage(atelier, 1600, 900), SmokeOutput("atelier.png"));
        // Kept so the last step can return the window to the scene shown before the check.
        var before = current;
        current = WidgetBehaviors.Prepare(FunctionalScenes.Hearth, DateTimeOffset.UtcNow);
        RenderPreview();
        UpdateLayout();
        telemetry.RequestJunkScan(false);
        // Waits 1.5 seconds so the junk scan requested just above and the layout pass have time to
        // run before the hearth capture.
        await Task.Delay(1500);
        SaveImage(DesignImage(current, 1600, 900), SmokeOutput("hearth.png"));
        // Single throws unless the hearth scene has exactly one countdown widget, which the
        // redesign and timer steps below rely on.
        var countdown = current.Widgets.Single(w => w.Kind == "countdown");
        SelectWidget(countdown.Id);
        if (SelectedActions.Visibility != Visibility.Visible || !RedesignButton.IsEnabled || WidgetActions.Children.Count == 0)
            throw new InvalidOperationException("Selected widget actions are unavailable.");
        using var fixture = new HttpClient(new RedesignFixtureHandler(FixtureArtwork(false)));
        var beforeFirst = current;
        // Started without awaiting, so the next check sees the controls as the call leaves them at
        // its first await point.
        var first = RedesignSelectedAsync(new AiThemeClient(fixture), new AiSettings("https://example.com/v1", "fixture", true, false, false, true, true), "fixture-key", false);
        if (RedesignButton.IsEnabled || GenerateButton.IsEnabled || CancelButton.Visibility != Visibility.Visible)
            throw new InvalidOperationException("AI busy state is not protected.");
        await first;
        SaveImage(DesignImage(current, 1600, 900), SmokeOutput("redesign-a.png"));
        // FixtureArtwork(true) yields artwork that differs from the first response, so the second
        // redesign can be compared with the first.
        using var fixture2 = new HttpClient(new RedesignFixtureHandler(FixtureArtwork(true)));
        var afterFirst = current;
        await RedesignSelectedAsync(new AiThemeClient(fixture2), new AiSettings("https://example.com/v1", "fixture", true, false, false, true, true), "fixture-key", false);
        SaveImage(DesignImage(current, 1600, 900), SmokeOutput("redesign-b.png"));
        // Passes only if the countdown's design changed between the two redesigns and every other
        // widget still matches, in order, the list from before the first redesign.
        if (afterFirst.Widgets.Single(w => w.Id == countdown.Id).Design == current.Widgets.Single(w => w.Id == countdown.Id).Design || !current.Widgets.Where(w => w.Id != countdown.Id).SequenceEqual(beforeFirst.Widgets.Where(w => w.Id != countdown.Id))) throw new InvalidOperationException("Redesign didn't remain fresh and scoped.");
        var beforeCancel = current;
        using var slow = new HttpClient(new RedesignFixtureHandler(FixtureArtwork(false)));
        var pending = RedesignSelectedAsync(new AiThemeClient(slow), new AiSettings("https://example.com/v1", "fixture", true, false, false, true, true), "fixture-key", false);
        // Cancel is fired right after starting the request; the check below expects the scene
        // untouched and the controls back to idle.
        Cancel_Click(this, new RoutedEventArgs());
        await pending;
        if (current != beforeCancel || !RedesignButton.IsEnabled || CancelButton.Visibility != Visibility.Collapsed)
            throw new InvalidOperationException("Cancel changed the design or left controls busy.");
        // Reuses the first fixture, which sends the same artwork as the first redesign, so the
        // scene must stay unchanged.
        await RedesignSelectedAsync(new AiThemeClient(fixture), new AiSettings("https://example.com/v1", "fixture", true, false, false, true, true), "fixture-key", false);
        if (current != beforeCancel) throw new InvalidOperationException("Repeated AI artwork was accepted.");
        // Undo is expected to step back exactly to afterFirst, the scene after the first redesign.
        PreviewUndo_Click(this, new RoutedEventArgs());
        if (current != afterFirst) throw new InvalidOperationException("AI redesign undo failed.");

        var targetId = current.Widgets.Single(w => w.Behavior?.Type == "checklist").Id;
        var preview = new RedesignArtwork("A live checklist frame", new List<VisualLayer>
        {
            new("content", .1, .12, .8, .76, "accent", Radius: 24),
            new("line", .04, .04, .9, 0, "accent", StrokeWidth: 1),
            new("rect", .02, .1, .015, .7, "accent"),
            new("ellipse", .89, .92, .05, .05, "accent", StrokeWidth: 1)
        });
        // Serialized with ThemeCodec.Json and fed through AiRedesign.Apply, the same path a model
        // reply takes, targeted only at the checklist widget.
        current = AiRedesign.Apply(JsonSerializer.Serialize(preview, ThemeCodec.Json), current, targetId);
        RenderPreview();
        SaveStudio("studio-selected.png");
        // The size is saved so that, after the 1120×760 compact capture, the window returns to its
        // size before the capture.
        double width = Width, height = Height;
        Width = 1120; Height = 760; UpdateLayout(); SaveStudio("studio-compact.png");
        Width = width; Height = height; UpdateLayout();

        var check = current.Widgets.Single(w => w.Behavior?.Type == "checklist");
        // The "item:0" action should mark the first checklist item done, which the next line
        // checks.
        ActOnWidget(check.Id, "item:0");
        if (!current.Widgets.Single(w => w.Id == check.Id).Behavior!.Items![0].Done) throw new InvalidOperationException("Checklist action didn't update the value.");
        // Reuses the countdown's Id for a 60-second timer, so later actions and lookups by
        // countdown.Id reach the timer.
        var timerSpec = countdown with { Kind = "utility", Behavior = new WidgetBehavior("timer", DurationSeconds: 60, RemainingSeconds: 60), Design = new WidgetDesign("dial") };
        current = current with { Widgets = current.Widgets.Select(w => w.Id == countdown.Id ? timerSpec! : w).ToList() };
        ActOnWidget(countdown.Id, "toggle");
        var running = current.Widgets.Single(w => w.Behavior?.Type == "timer");
        if (!running.Behavior!.Running) throw new InvalidOperationException("Timer didn't start.");
        await Task.Delay(1200);
        // After 1.2 seconds of running, the displayed value must no longer read 01:00.
        if (WidgetData.Read(running, telemetry).Value == "01:00") throw new InvalidOperationException("Timer did not advance.");
        ActOnWidget(countdown.Id, "toggle");
        var paused = current.Widgets.Single(w => w.Id == countdown.Id);
        // A paused timer must keep elapsed time: Running false and RemainingSeconds below the
        // starting 60.
        if (paused.Behavior!.Running || paused.Behavior.RemainingSeconds >= 60) throw new InvalidOperationException("Timer pause lost elapsed time.");
        SaveImage(DesignImage(current, 1600, 900), SmokeOutput("functional-controls.png"));
        var editor = new BehaviorEditorWindow(paused) { Owner = this };
        editor.Show(); editor.UpdateLayout();
        var root = (FrameworkElement)editor.Content;
        // Draws the editor's content through a VisualBrush at its actual size, then renders it at
        // 96 DPI into a bitmap for saving.
        var drawing = new DrawingVisual(); using (var draw = drawing.RenderOpen()) draw.DrawRectangle(new VisualBrush(root), null, new Rect(0, 0, root.ActualWidth, root.ActualHeight));
        var image = new RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight, 96, 96, PixelFormats.Pbgra32); image.Render(drawing);
        SaveImage(image, SmokeOutput("function-settings.png"));
        editor.Close();
        // Records the junk and battery labels from the shared telemetry together with the list of
        // flows this run covered.
        File.WriteAllText(SmokeOutput("features-result.json"), JsonSerializer.Serialize(new { ok = true, junk = telemetry.JunkLabel, detail = telemetry.JunkDetail, battery = telemetry.BatteryLabel, coverage = new[] { "selected redesign controls", "fresh scoped redesigns", "live countdown", "timer start/pause", "checklist interaction", "function editor render", "shared asynchronous junk estimate" } }, ThemeCodec.Json));
        current = before; selectedWidgetId = null; RenderPreview();
        return;
    }

}
