using System.IO;
using System.Windows;
using GlowDesktop.App.Views;
using GlowDesktop.Core;

namespace GlowDesktop.App;

public partial class MainWindow : Window
{
    int aiDiagnostics;

    /// <summary>The views whose WebView2 processes SampleProcesses reads.</summary>
    private sealed class SampledViews { public IWebWidgetView[] views = []; }

    /// <summary>
    /// Pixels of the widget drawn by the software renderer at animation phase frame × 0.55 s, the
    /// gap the web check waits between its two animation snapshots.
    /// </summary>
    private byte[] SoftwareFrame(WidgetSpec widget, ThemeManifest theme, int frame) =>
        PixelBytes(RenderSoftware(new SoftwareWebWidgetView(widget, theme, telemetry, false) { PhaseOverride = frame * .55 }, widget));

    /// <summary>Keeps each design text the AI client reports as ai-diagnostic-N.json under --output.</summary>
    private void WriteAiDiagnostic(string text) => File.WriteAllText(SmokeOutput($"ai-diagnostic-{++aiDiagnostics}.json"), text);

    /// <summary>CPU seconds and memory of the views' WebView2 processes and this process.</summary>
    private static Dictionary<int, (double CpuSeconds, long PrivateMemory)> ProcessSnapshot(ref BufferedWebWidgetView[] views)
    {
        var sampled = new SampledViews { views = views };
        return SampleProcesses(ref sampled);
    }
}
