using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using GlowDesktop.App.Services;
using GlowDesktop.Core;

namespace GlowDesktop.App.Views;

/// <summary>
/// One desktop widget: a borderless, transparent tool window on the desktop layer. Locked it lets
/// every click through; unlocked it shows an outline, moves by dragging and resizes from its grip,
/// and offers the widget's controls in a context menu.
/// </summary>
public sealed class WidgetWindow : Window
{
    readonly Grid root = new();
    /// <summary>Sits over the view while unlocked, so drags and menus reach the window rather than the page.</summary>
    readonly Border handle = new()
    {
        Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)),
        BorderBrush = new SolidColorBrush(Color.FromArgb(160, 255, 255, 255)),
        BorderThickness = new Thickness(1),
        Visibility = Visibility.Collapsed,
        ContextMenu = new ContextMenu()
    };
    WidgetSpec widget;
    bool locked = true;

    public string WidgetId => widget.Id;
    public event Action<WidgetWindow>? LayoutEdited, Removed, Selected, RedesignRequested;
    public event Action<WidgetWindow, string>? ActionRequested;

    public WidgetWindow(WidgetSpec widget, ThemeManifest theme, TelemetryService telemetry)
    {
        this.widget = widget;
        // The widget's fractions are of the work area, the desktop minus the taskbar.
        var area = SystemParameters.WorkArea;
        Left = area.Left + widget.X * area.Width;
        Top = area.Top + widget.Y * area.Height;
        Width = widget.Width * area.Width;
        Height = widget.Height * area.Height;
        Title = widget.Title;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        root.Children.Add(WidgetSurface.Create(widget, theme, telemetry));
        root.Children.Add(handle);
        Content = root;
        SourceInitialized += (_, _) =>
        {
            DesktopWindow.Prepare(this);
            // A finished move or resize (WM_EXITSIZEMOVE) reports the new layout once.
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook((IntPtr h, int message, IntPtr w, IntPtr l, ref bool handled) =>
            {
                if (message == 0x0232 && !locked) LayoutEdited?.Invoke(this);
                return IntPtr.Zero;
            });
        };
        handle.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2) Selected?.Invoke(this);
            else DragMove();
        };
        handle.ContextMenuOpening += (_, _) => Menu();
    }

    void Menu()
    {
        var menu = handle.ContextMenu;
        menu.Items.Clear();
        void Add(string header, Action click)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => click();
            menu.Items.Add(item);
        }
        Add("Edit in studio", () => Selected?.Invoke(this));
        Add("Redesign with AI", () => RedesignRequested?.Invoke(this));
        foreach (var (label, action) in WidgetBehaviors.Actions(widget)) Add(label, () => ActionRequested?.Invoke(this, action));
        menu.Items.Add(new Separator());
        Add("Remove widget", () => Removed?.Invoke(this));
    }

    public void SetLocked(bool locked)
    {
        this.locked = locked;
        handle.Visibility = locked ? Visibility.Collapsed : Visibility.Visible;
        ResizeMode = locked ? ResizeMode.NoResize : ResizeMode.CanResizeWithGrip;
        if (locked) MakePassThrough(this);
        else DesktopWindow.Style(this, 0, DesktopWindow.Transparent);
    }

    /// <summary>Shows the widget's new spec; a web view keeps its browser and only receives the update.</summary>
    public void UpdateComposition(ThemeManifest theme, TelemetryService telemetry)
    {
        if (theme.Widgets.FirstOrDefault(w => w.Id == WidgetId) is not { } spec) return;
        widget = spec;
        if (root.Children[0] is IWebWidgetView web) web.Update(WebMigration.Ensure(spec), theme);
        else
        {
            root.Children.RemoveAt(0);
            root.Children.Insert(0, WidgetSurface.Create(spec, theme, telemetry));
        }
    }

    /// <summary>Makes a window ignore the mouse and never take focus or a taskbar button.</summary>
    public static void MakePassThrough(Window window) =>
        DesktopWindow.Style(window, DesktopWindow.Transparent | DesktopWindow.Layered | DesktopWindow.ToolWindow | DesktopWindow.NoActivate, 0);
}
