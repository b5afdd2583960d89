/*
 * Picks a widget's surface in priority order. NativeDiagnostic forces the native view.
 * Compatibility rendering uses a software view for snapshots or simplified mode, and a buffered
 * view otherwise. Otherwise a live request gets a WebWidgetView.
 */
using System.Windows;
using GlowDesktop.App.Services;
using GlowDesktop.Core;
using DrawingColor = System.Drawing.Color;

namespace GlowDesktop.App.Views;

/// <summary>Chooses the web canvas or the native widget surface for a widget.</summary>
public static class WidgetSurface
{
    /// <summary>Forces the native widget view instead of a web canvas.</summary>
    public static bool NativeDiagnostic { get; set; }

    /// <summary>Returns a live canvas surface, or a static native frame for a snapshot.</summary>
    public static FrameworkElement Create(WidgetSpec widget, ThemeManifest theme, TelemetryService telemetry, bool live = true)
    {
        if (NativeDiagnostic)
        {
            return new WidgetView(widget, theme, telemetry);
        }
        if (GraphicsCompatibility.Enabled)
        {
            if (!live || GraphicsCompatibility.Simplified)
            {
                return new SoftwareWebWidgetView(WebMigration.Ensure(widget), theme, telemetry, live);
            }
            return new BufferedWebWidgetView(widget, theme, telemetry);
        }
        if (live)
        {
            return new WebWidgetView(WebMigration.Ensure(widget), theme, telemetry);
        }

        // A snapshot of a widget with no web design is rendered natively.
        if (widget.Design?.Web is null)
        {
            return new WidgetView(widget, theme, telemetry);
        }

        // Any other snapshot gets a placeholder card that uses the design's colours, falling back
        // to the theme palette, with a prompt to open the live preview.
        return new System.Windows.Controls.Border
        {
            Background = WallpaperRenderer.Brush(widget.Design.Background ?? theme.Palette.Surface),
            CornerRadius = new CornerRadius(widget.Design.Radius),
            Padding = new Thickness(18),
            Child = new System.Windows.Controls.TextBlock
            {
                Text = widget.Title + "\nWeb canvas · open live preview",
                Foreground = WallpaperRenderer.Brush(widget.Design.Foreground ?? theme.Palette.Foreground),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
    }
}
