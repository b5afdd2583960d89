/*
 * Measures four web-rendered widgets while the window is visible, minimized and then restored. It
 * swaps in a four-widget scene, renders the preview and waits for every renderer to finish. For
 * each scenario it samples the per-widget frame, message and byte counters, plus per-process CPU
 * and memory, before and after a timed wait. Results and a capture of each widget go to smoke
 * output files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Wpf;
using GlowDesktop.Core;

namespace GlowDesktop.App;

public partial class MainWindow : Window
{
    public async Task ProfileWebEfficiency()
    {
        // The with-expression keeps the rest of the Studio scene and replaces only its widget
        // list. The performance widget uses a three-node tree whose Layout root lists "stats" and
        // "chart".
        current = WebScenes.Studio with
        {
            Widgets = new List<WidgetSpec>
            {
                new("clock", "clock", "Clock", .04, .08, .35, .25, "", new("auto", "none", "primary", "none", .8, 1, null, null, null, null, null, null, 18, 1, 20, false, "preset", null, SingleNodeSpec("Text", new { binding = "time", size = "display" }))),
                new("note", "note", "Note", .04, .47, .35, .25, "Keep your focus.", new("auto", "none", "primary", "none", .8, 1, null, null, null, null, null, null, 18, 1, 20, false, "preset", null, SingleNodeSpec("Text", new { binding = "userText", size = "heading" }))),
                new("calendar", "calendar", "Calendar", .55, .05, .35, .36, "", new("auto", "none", "primary", "none", .8, 1, null, null, null, null, null, null, 18, 1, 20, false, "preset", null, SingleNodeSpec("Calendar", new { appearance = "month" }))),
                new("performance", "performance", "System", .55, .5, .35, .36, "", new("auto", "none", "primary", "none", .8, 1, null, null, null, null, null, null, 18, 1, 20, false, "preset", null,
                new("root", new()
                {
                    ["root"] = WebMigration.Node("Layout", null, new[] { "stats", "chart" }),
                    ["stats"] = WebMigration.Node("Metrics", new { appearance = "rows" }),
                    ["chart"] = WebMigration.Node("Chart", new { source = "cpu" })
                })))
            }
        };
        RenderPreview();
        // Only renderers that are the direct child of a Border on the preview canvas are found.
        var views = PreviewCanvas.Children.OfType<Border>().Select(b => b.Child).OfType<Views.BufferedWebWidgetView>().ToArray();
        if (views.Length != 4) throw new Exception("Expected four full web renderers.");
        // A renderer whose Rendered task completes with false aborts the run with its LastError.
        // One that takes over 30 seconds makes WaitAsync throw a TimeoutException.
        foreach (var view in views) if (!await view.Rendered.Task.WaitAsync(TimeSpan.FromSeconds(30))) throw new Exception(view.LastError);
        await Task.Delay(5000);
        var efficiency = new List<object>();
        foreach (var scenario in new[] { "visible", "minimized", "resumed" })
        {
            // Scenarios run in order, so "resumed" restores Normal straight after the minimized
            // run.
            WindowState = scenario == "minimized" ? WindowState.Minimized : WindowState.Normal;
            await Task.Delay(1500);
            // Counter tuples are stored in view order and later matched to each view by index.
            var before = views.Select(v => (v.FramesCaptured, v.MessagesSent, v.MessageBytes)).ToArray();
            var beforeProcesses = ProcessSnapshot(ref views);
            var timer = Stopwatch.StartNew();
            // The "seconds" field records the actual elapsed time, so rates stay comparable across
            // the 20 s and 5 s windows.
            await Task.Delay(scenario == "visible" ? 20000 : 5000);
            var processes = ProcessSnapshot(ref views);
            // A process missing from the earlier snapshot contributes all of its CPU time. For
            // example, a new process at 2.0 s adds 2.0. Memory is summed after the wait and
            // divided by 1048576, so 209715200 bytes gives 200.
            efficiency.Add(new
            {
                scenario,
                seconds = timer.Elapsed.TotalSeconds,
                cpuSeconds = processes.Sum(p => p.Value.CpuSeconds - (beforeProcesses.TryGetValue(p.Key, out var old) ? old.CpuSeconds : 0)),
                workingSetMb = processes.Sum(p => p.Value.PrivateMemory) / 1048576.0,
                processes = processes.Count,
                widgets = views.Select((view, index) => new
                {
                    view.WidgetId,
                    frames = view.FramesCaptured - before[index].FramesCaptured,
                    messages = view.MessagesSent - before[index].MessagesSent,
                    bytes = view.MessageBytes - before[index].MessageBytes,
                    error = view.LastError
                }).ToArray()
            });
        }
        // Captures are taken after the loop, with the window back in the Normal state.
        foreach (var view in views) SaveImage(await view.CaptureAsync(), SmokeOutput($"{view.WidgetId}.png"));
        File.WriteAllText(SmokeOutput("efficiency.json"), JsonSerializer.Serialize(new { effectsSuppressed = true, processors = Environment.ProcessorCount, scenarios = efficiency }, ThemeCodec.Json));
    }
}
