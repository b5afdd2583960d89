/*
 * Edits a theme manifest on a 1600×900 preview canvas and exposes the edited copy as Result.
 * Sidebar controls build a changed WidgetSpec and pass it to Commit, which validates it, pushes
 * the old manifest onto the undo history and calls Draw. Mouse gestures go through BeginGesture,
 * MoveGesture and FinishDrag: they rewrite Result directly while dragging and record a single undo
 * entry when the drag ends. Clicking text runs a script in the widget's WebView2 view to find the
 * element under the pointer. The shared `loading` flag stops change handlers from committing while
 * code refills the controls.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using GlowDesktop.App.Services;
using GlowDesktop.Core;
using Microsoft.Web.WebView2.Core;

namespace GlowDesktop.App.Views;

/// <summary>
/// Result begins as the upgraded input theme and is replaced, never mutated, on each edit.
/// DialogResult becomes true only after SaveAsync has validated Result and made its fonts
/// available.
/// </summary>
public sealed class DesignEditorWindow : Window
{
    /// <summary>
    /// Keeps the upgraded starting manifest unchanged so "Reset this widget" can look up a widget's
    /// original spec by Id.
    /// </summary>
    private readonly ThemeManifest initial;
    private readonly TelemetryService telemetry;
    /// <summary>
    /// Fixed logical space for the preview. Widget X and Width are fractions multiplied by 1600,
    /// and Y and Height by 900. The Viewbox scales this canvas, so pointer positions read from it
    /// are always in these units.
    /// </summary>
    private readonly Canvas preview = new()
    {
        Width = 1600,
        Height = 900,
        ClipToBounds = true,
        Background = Brushes.Transparent
    };
    /// <summary>
    /// One visual per widget Id, created the first time Draw sees that Id and reused afterwards.
    /// Web views are updated in place rather than recreated.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> visuals = [];
    /// <summary>
    /// The spec last pushed to each visual. Draw compares against it with record equality and skips
    /// web updates when nothing changed.
    /// </summary>
    private readonly Dictionary<string, WidgetSpec> drawn = [];
    /// <summary>
    /// Holds the orange outline and the eight resize handles, so PositionSelection moves them as
    /// one unit.
    /// </summary>
    private readonly Canvas selection = new();
    private readonly Border outline = new()
    {
        BorderBrush = WallpaperRenderer.Brush("#FF922E"),
        BorderThickness = new(3),
        IsHitTestVisible = false
    };
    /// <summary>
    /// Stays hidden until PickText or RefreshTextOutline measures a text element. It is hidden
    /// again whenever the widget, the text target or a gesture changes.
    /// </summary>
    private readonly Border textOutline = new()
    {
        BorderBrush = WallpaperRenderer.Brush("#F5F2EA"),
        BorderThickness = new(2),
        IsHitTestVisible = false,
        Visibility = Visibility.Hidden
    };
    /// <summary>
    /// Keyed by compass code. The same code is the handle's Tag, so PointerDown can tell which
    /// handle was pressed. It is also passed as the edge to ManualCustomization.Transform.
    /// </summary>
    private readonly Dictionary<string, Border> handles = [];
    private readonly ComboBox widgetList = new();
    private readonly ComboBox textTarget = new();
    private readonly ComboBox font = new()
    {
        IsTextSearchEnabled = true,
        MaxDropDownHeight = 300
    };
    private readonly TextBox fontSearch = new()
    {
        MaxLength = 80,
        ToolTip = "Search 1,800+ font families"
    };
    private readonly TextBlock fontSample = new()
    {
        Text = "The quick brown fox · 012345",
        FontSize = 19,
        TextWrapping = TextWrapping.Wrap,
        Margin = new(0, 8, 0, 4)
    };
    /// <summary>
    /// Keyed by the label strings used throughout LoadWidget, LoadTextControls and ChangeColor.
    /// Renaming a label means changing every lookup that uses it.
    /// </summary>
    private readonly Dictionary<string, ColorPickerButton> colors = [];
    /// <summary>
    /// Keyed by label, like colors. ChangeAppearance maps each label to a design property, and any
    /// label it does not recognise lands on Padding.
    /// </summary>
    private readonly Dictionary<string, Slider> sliders = [];
    private readonly ComboBox surface = new();
    private readonly ComboBox motion = new();
    private readonly CheckBox transparent = new() { Content = "Transparent background" };
    private readonly CheckBox bold = new() { Content = "Bold selected text" };
    private readonly CheckBox showTitle = new() { Content = "Show widget title" };
    private readonly TextBox title = new() { MaxLength = 60 };
    private readonly TextBox copy = new() { MaxLength = 280, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 64 };
    private readonly TextBlock status = new() { Foreground = WallpaperRenderer.Brush("#FF922E"), TextWrapping = TextWrapping.Wrap, FontSize = 11 };
    private readonly Button undo = new() { Content = "↶ Undo" };
    private readonly Button redo = new() { Content = "↷ Redo" };
    /// <summary>
    /// Undo stack of whole manifests, newest last. Remember and FinishDrag cap it at 40 entries by
    /// dropping the oldest.
    /// </summary>
    private readonly List<ThemeManifest> past = [];
    /// <summary>
    /// Redo stack. Every new commit or completed drag clears it; UndoOrRedo only moves entries
    /// between the two stacks.
    /// </summary>
    private readonly List<ThemeManifest> future = [];
    /// <summary>
    /// Cancelled when the window closes, which ends pending font downloads and delays in
    /// PrepareFonts, SaveAsync and RefreshTextOutline.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// loading is true while code assigns control values, so their change handlers return without
    /// committing. closed stops async continuations from touching the UI after the window has
    /// closed.
    /// </summary>
    private bool loading, closed;
    /// <summary>
    /// Incremented by each PrepareFonts call. Only the call holding the latest revision may write
    /// status or redraw.
    /// </summary>
    private int fontRevision;
    /// <summary>
    /// An empty string targets the whole widget. Otherwise it holds a text target key such as
    /// "node:…", "layer:N" or "binding:…", used as the key into Design.TextStyles.
    /// </summary>
    private string selectedKey = "";
    private Point dragStart;
    /// <summary>
    /// Non-null only while a gesture is in progress. It holds the spec as it was at press time, and
    /// every MoveGesture transforms from it.
    /// </summary>
    private WidgetSpec? dragWidget;
    /// <summary>
    /// Manifest snapshot taken at press time. Esc restores it, and a completed drag pushes it onto
    /// past as the single undo entry.
    /// </summary>
    private ThemeManifest? dragTheme;
    private string dragEdge = "move";
    /// <summary>
    /// Becomes true once the pointer has travelled 5 canvas units. A release before that counts as
    /// a click, which selects text.
    /// </summary>
    private bool moved;

    public ThemeManifest Result { get; private set; }
    /// <summary>
    /// Only valid while widgetList.SelectedIndex is not negative. The widget list is built once from
    /// Result.Widgets, so indexes line up only while the widget count and order stay unchanged.
    /// </summary>
    private WidgetSpec Selected => Result.Widgets[widgetList.SelectedIndex];

    /// <summary>
    /// Builds the whole UI in code. If selectedId matches no widget, FindIndex returns -1 and the
    /// first widget is selected instead.
    /// </summary>
    public DesignEditorWindow(ThemeManifest theme, TelemetryService telemetry, string selectedId)
    {
        // Result and initial start as the same instance. Edits replace Result with new records
        // built by with-expressions, so initial keeps the starting state.
        initial = Result = WebMigration.Ensure(DesignCatalog.Upgrade(theme));
        this.telemetry = telemetry;
        Title = "Customize · Glow Desktop";
        Width = 1220;
        Height = 820;
        MinWidth = 1040;
        MinHeight = 700;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // An implicit style keyed by typeof(Window) does not apply to a derived window class, so
        // it is looked up and assigned explicitly.
        Style = (Style)Application.Current.FindResource(typeof(Window));
        // The left column takes the remaining width for the preview; the right column is a fixed
        // 310-unit sidebar.
        root = new Grid
        {
            Margin = new(24),
            Background = Background
        };
        root.ColumnDefinitions.Add(new());
        root.ColumnDefinitions.Add(new() { Width = new(310) });
        Content = root;

        var editor = new Grid { Margin = new(0, 0, 24, 0) };
        editor.RowDefinitions.Add(new() { Height = GridLength.Auto });
        editor.RowDefinitions.Add(new());
        editor.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.Children.Add(editor);
        var intro = new StackPanel();
        intro.Children.Add(new TextBlock
        {
            Text = "Make it yours.",
            Style = (Style)Application.Current.FindResource("Heading"),
            FontSize = 28
        });
        intro.Children.Add(new TextBlock
        {
            Text = "Drag to move. Pull an edge to resize. Click text to style it.",
            Foreground = WallpaperRenderer.Brush("#ADADAD"),
            Margin = new(0, 8, 0, 12),
            TextWrapping = TextWrapping.Wrap
        });
        var history = new WrapPanel { Margin = new(0, 0, 0, 12) };
        history.Children.Add(undo);
        history.Children.Add(redo);
        redo.Margin = new(8, 0, 0, 0);
        intro.Children.Add(history);
        editor.Children.Add(intro);
        // Uniform scaling keeps the 16:9 preview undistorted at any window size, while hit testing
        // and drawing stay in canvas units.
        var stage = new Viewbox { Child = preview, Stretch = Stretch.Uniform };
        Grid.SetRow(stage, 1);
        editor.Children.Add(stage);
        var bottom = new TextBlock
        {
            Text = "Preview only · Keep this design when you're happy. Esc cancels a drag.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Foreground = WallpaperRenderer.Brush("#ADADAD"),
            Margin = new(0, 16, 0, 0)
        };
        Grid.SetRow(bottom, 2);
        editor.Children.Add(bottom);

        // The static wallpaper sits under the widgets. Because it is not hit-testable,
        // e.OriginalSource in PointerDown is never this image.
        preview.Children.Add(new Image
        {
            Source = WallpaperRenderer.Preview(Result),
            Width = 1600,
            Height = 900,
            IsHitTestVisible = false
        });
        selection.Children.Add(outline);
        // Handle cursors follow the axis each handle resizes: vertical, horizontal or one of the
        // two diagonals.
        foreach (var key in new[] { "nw", "n", "ne", "e", "se", "s", "sw", "w" })
        {
            var handle = new Border
            {
                Tag = key,
                Width = 26,
                Height = 26,
                Background = WallpaperRenderer.Brush("#FF922E"),
                BorderBrush = WallpaperRenderer.Brush("#141414"),
                BorderThickness = new(3),
                CornerRadius = new(4),
                Cursor = key is "n" or "s" ? Cursors.SizeNS :
                    key is "e" or "w" ? Cursors.SizeWE :
                    key is "nw" or "se" ? Cursors.SizeNWSE : Cursors.SizeNESW
            };
            AutomationProperties.SetName(handle, $"Resize {key}");
            handles[key] = handle;
            selection.Children.Add(handle);
        }
        // Added after the wallpaper, with z-indexes 100 and 101 so they stay above the widget
        // visuals that Draw adds later at the default z-index.
        preview.Children.Add(selection);
        preview.Children.Add(textOutline);
        Panel.SetZIndex(selection, 100);
        Panel.SetZIndex(textOutline, 101);
        // Tunnelling events let the canvas see presses before any child. Widget visuals are not
        // hit-testable in any case.
        preview.PreviewMouseLeftButtonDown += PointerDown;
        preview.PreviewMouseMove += PointerMove;
        preview.PreviewMouseLeftButtonUp += PointerUp;
        // Losing capture ends the gesture and keeps whatever moved. FinishDrag releases capture
        // itself, which raises this event again; that second call returns at once because
        // dragWidget is already null.
        preview.LostMouseCapture += (_, _) => FinishDrag(false);
        PreviewKeyDown += EditorKey;

        var sidebar = new Grid();
        sidebar.RowDefinitions.Add(new());
        sidebar.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Grid.SetColumn(sidebar, 1);
        root.Children.Add(sidebar);
        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        sidebar.Children.Add(scroller);
        panel = new() { Margin = new(0, 0, 12, 0) };
        scroller.Content = panel;
        // Built once, so list indexes match Result.Widgets; the doc comment on Selected depends on
        // this.
        widgetList.ItemsSource = Result.Widgets.Select(w => $"{w.Title} · {w.Kind}").ToList();
        Field("SELECTED WIDGET", widgetList);
        Field("TEXT TO STYLE · OR CLICK IT ON THE CANVAS", textTarget);
        // Recycling virtualization keeps the font combo from creating a container for every family
        // in FontCatalog.Available.
        font.ItemsPanel = new(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
        VirtualizingPanel.SetIsVirtualizing(font, true);
        VirtualizingPanel.SetVirtualizationMode(font, VirtualizationMode.Recycling);
        AutomationProperties.SetName(fontSearch, "Search font library");
        AutomationProperties.SetName(font, "Font family");
        AutomationProperties.SetName(textTarget, "Text to style");
        Field("SEARCH FONTS", fontSearch);
        Field("FONT FAMILY", font);
        panel.Children.Add(fontSample);
        panel.Children.Add(bold);
        // Keeps "(Inherit font)" and the current choice at the top, so a filter that excludes the
        // current font does not drop the selection. Distinct removes the duplicate when the
        // current entry is the inherit entry or also matches the filter. The previous loading
        // value is restored because LoadTextControls' fontSearch.Clear() fires this handler while
        // loading is already true.
        fontSearch.TextChanged += (_, _) =>
        {
            var current = font.SelectedItem as string ?? "(Inherit font)";
            var wasLoading = loading;
            loading = true;
            font.ItemsSource = new[] { "(Inherit font)", current }
                .Concat(FontCatalog.Available.Where(f => f.Contains(fontSearch.Text.Trim(), StringComparison.OrdinalIgnoreCase)))
                .Distinct()
                .ToArray();
            font.SelectedItem = current;
            loading = wasLoading;
        };
        // In whole-widget mode this sets Design.Font and clears every per-text Font in TextStyles
        // and Layers, so the new family shows everywhere. With a text target, only that target's
        // style changes. PrepareFonts then obtains any family that is not yet available and
        // redraws.
        font.SelectionChanged += async (_, _) =>
        {
            if (loading || widgetList.SelectedIndex < 0) return;
            var value = font.SelectedItem as string;
            // The sentinel entry maps to null, meaning the font is inherited from the widget or
            // the theme.
            if (value == "(Inherit font)") value = null;
            var spec = Selected;
            var design = spec.Design;
            if (selectedKey.Length == 0)
                Commit(spec with
                {
                    Design = design with
                    {
                        Font = value,
                        TextStyles = design.TextStyles?.ToDictionary(p => p.Key, p => p.Value with { Font = null }),
                        Layers = design.Layers?.Select(l => l with { Font = null }).ToList()
                    }
                });
            else
                ChangeTextStyle((design.TextStyles?.GetValueOrDefault(selectedKey) ?? new()) with { Font = value });
            await PrepareFonts();
        };
        bold.Checked += (_, _) => ChangeBold(true);
        bold.Unchecked += (_, _) => ChangeBold(false);
        // Each row has a picker and a "↶" button. The button sets the picker to null, and a null
        // value reaching ChangeColor clears the widget's override for that color.
        foreach (var name in new[]
                 {
                     "Text color", "Background", "Foreground", "Muted", "Accent color",
                     "Border color"
                 })
        {
            var picker = new ColorPickerButton();
            colors[name] = picker;
            var row = new Grid();
            row.ColumnDefinitions.Add(new());
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.Children.Add(picker);
            var useTheme = new Button
            {
                Content = "↶",
                ToolTip = "Use theme color",
                Padding = new(10, 5, 10, 5),
                Margin = new(6, 0, 0, 0)
            };
            Grid.SetColumn(useTheme, 1);
            row.Children.Add(useTheme);
            useTheme.Click += (_, _) => picker.SetValue(null);
            Field(name.ToUpperInvariant(), row);
            picker.ColorChanged += () => ChangeColor(name);
        }
        panel.Children.Add(transparent);
        transparent.Checked += (_, _) => SetTransparency(true);
        transparent.Unchecked += (_, _) => SetTransparency(false);
        Field("TITLE", title);
        // A blank title keeps the existing title, so this path never stores an empty title.
        title.TextChanged += (_, _) =>
        {
            if (!loading)
                Commit(new WidgetUpdate(Selected.Id, string.IsNullOrWhiteSpace(title.Text) ? Selected.Title : title.Text, null, null, null, null, null, null, null, null).Apply(Selected));
        };
        Field("NOTE TEXT", copy);
        // Only note widgets store Text; LoadWidget also disables the box for every other kind.
        copy.TextChanged += (_, _) =>
        {
            if (!loading && Selected.Kind == "note") Commit(Selected with { Text = copy.Text });
        };
        var placement = new UniformGrid { Columns = 3 };
        foreach (var (label, position) in new[]
                 {
                     ("Left", "left"), ("Center", "center"), ("Right", "right"),
                     ("Top", "top"), ("Middle", "middle"), ("Bottom", "bottom")
                 })
        {
            var button = new Button
            {
                Content = label,
                Padding = new(6, 8, 6, 8),
                Margin = new(0, 0, 4, 4),
                FontSize = 10
            };
            button.Click += (_, _) => AlignWidget(position);
            placement.Children.Add(button);
        }
        Field("ALIGN ON WALLPAPER", placement);
        var advanced = new StackPanel();
        panel.Children.Add(new Expander
        {
            Header = "More appearance controls",
            Content = advanced,
            Margin = new(0, 16, 0, 0)
        });
        surface.ItemsSource = DesignCatalog.Surfaces;
        motion.ItemsSource = DesignCatalog.Motions;
        Field("SURFACE", surface, advanced);
        Field("ANIMATION", motion, advanced);
        surface.SelectionChanged += (_, _) =>
        {
            if (!loading && surface.SelectedItem is string value)
                Commit(Selected with { Design = Selected.Design with { Surface = value } });
        };
        motion.SelectionChanged += (_, _) =>
        {
            if (!loading && motion.SelectedItem is string value)
                Commit(Selected with { Design = Selected.Design with { Motion = value } });
        };
        // The mixed integer and double literals all become doubles in this tuple array. Each
        // ValueChanged commits on its own, so every step of a slider drag becomes a separate undo
        // entry.
        foreach (var (name, min, max) in new[]
                 {
                     ("Background opacity", 0, 1), ("Content opacity", 0, 1),
                     ("Type scale", .75, 1.25), ("Radius", 0, 100),
                     ("Border width", 0, 12), ("Padding", 0, 40)
                 })
        {
            var slider = new Slider { Minimum = min, Maximum = max, AutoToolTipPlacement = AutoToolTipPlacement.TopLeft };
            sliders[name] = slider;
            Field(name.ToUpperInvariant(), slider, advanced);
            slider.ValueChanged += (_, _) => ChangeAppearance(name, slider.Value);
        }
        advanced.Children.Add(showTitle);
        showTitle.Checked += (_, _) => { if (!loading) Commit(Selected with { Design = Selected.Design with { ShowTitle = true } }); };
        showTitle.Unchecked += (_, _) => { if (!loading) Commit(Selected with { Design = Selected.Design with { ShowTitle = false } }); };
        var reset = new Button
        {
            Content = "Reset this widget",
            Margin = new(0, 12, 0, 0)
        };
        // Commit replaces the spec but does not refresh the controls, so LoadWidget runs
        // afterwards to show the restored values.
        reset.Click += (_, _) =>
        {
            Commit(initial.Widgets.First(w => w.Id == Selected.Id));
            LoadWidget();
        };
        panel.Children.Add(reset);
        var side = new StackPanel { Margin = new(0, 12, 12, 0) };
        Grid.SetRow(side, 1);
        sidebar.Children.Add(side);
        side.Children.Add(status);
        keep = new Button
        {
            Content = "Keep this design",
            Style = (Style)Application.Current.FindResource("PrimaryButton"),
            Margin = new(0, 8, 0, 8)
        };
        keep.Click += async (_, _) => await SaveAsync();
        side.Children.Add(keep);
        var cancel = new Button
        {
            Content = "Cancel",
            IsCancel = true
        };
        // Setting DialogResult on a modal window closes it; Result is left as edited, but the
        // false result marks it as not kept.
        cancel.Click += (_, _) => DialogResult = false;
        side.Children.Add(cancel);

        // Switching widgets resets the text target to the whole widget and reloads every control
        // from the newly selected spec.
        widgetList.SelectionChanged += (_, _) => LoadWidget();
        // Skipped while LoadWidget or PickText repopulates the list under loading. A user choice
        // hides the measured outline, because it belongs to the previous target.
        textTarget.SelectionChanged += (_, _) =>
        {
            if (loading) return;
            selectedKey = (textTarget.SelectedItem as Target)?.Key ?? "";
            textOutline.Visibility = Visibility.Hidden;
            LoadTextControls();
        };
        undo.Click += (_, _) => UndoOrRedo(false);
        redo.Click += (_, _) => UndoOrRedo(true);
        // closed is set before cancelling, so continuations woken by the cancellation see it and
        // stop. Web views are disposed because they hold native WebView2 resources.
        Closed += (_, _) =>
        {
            closed = true;
            lifetime.Cancel();
            foreach (var view in visuals.Values.OfType<IWebWidgetView>()) view.Dispose();
        };
        // Setting the index raises SelectionChanged, which runs LoadWidget and then Draw; that
        // first Draw creates every widget visual.
        widgetList.SelectedIndex = Math.Max(0, Result.Widgets.FindIndex(w => w.Id == selectedId));
    }

    /// <summary>
    /// Refills every control from the selected spec under loading, then lets LoadTextControls and
    /// Draw run with loading cleared.
    /// </summary>
    private void LoadWidget()
    {
        if (widgetList.SelectedIndex < 0) return;
        loading = true;
        selectedKey = "";
        textOutline.Visibility = Visibility.Hidden;
        var spec = Selected;
        var design = spec.Design;
        // Targets come from three sources: Text elements of the web design, labelled by their
        // binding or else their text; text layers when a LegacyCanvas element exists; and per-kind
        // bindings when an instrument-style element exists.
        var targets = new List<Target> { new("", "Whole widget") };
        if (design.Web is not null)
            targets.AddRange(design.Web.Elements
                .Where(p => p.Value.Type == "Text")
                .Select(p => new Target($"node:{p.Key}",
                    WebCatalog.String(p.Value, "binding", WebCatalog.String(p.Value, "text"))))!);
        if (design.Web is not null && design.Web.Elements.Values.Any(n => n.Type == "LegacyCanvas"))
            targets.AddRange((design.Layers ?? []).Select((l, i) => (l, i))
                .Where(x => x.l.Type == "text")
                .Select(x => new Target($"layer:{x.i}", x.l.Binding == "none" ? x.l.Text : x.l.Binding))!);
        // For example, a "clock" widget containing a Clock element gains "binding:time" and
        // "binding:date" targets.
        if (design.Web is not null && design.Web.Elements.Values.Any(n =>
                n.Type is "Instrument" or "Clock" or "Metrics" or "Calendar"))
            foreach (var key in spec.Kind switch
                     {
                         "clock" => new[] { "time", "date" },
                         "performance" => new[] { "cpu", "memory", "disk" },
                         "network" => new[] { "download", "upload" },
                         _ => Array.Empty<string>()
                     })
                targets.Add(new($"binding:{key}", key));
        textTarget.ItemsSource = targets;
        textTarget.SelectedIndex = 0;
        title.Text = spec.Title;
        copy.Text = spec.Text;
        copy.IsEnabled = spec.Kind == "note";
        surface.SelectedItem = design.Surface;
        motion.SelectedItem = design.Motion;
        showTitle.IsChecked = design.ShowTitle;
        // The checkbox reflects BackgroundOpacity, or Opacity when that is null, being exactly 0.
        // Any other value, such as 0.05, leaves it unchecked.
        transparent.IsChecked = (design.BackgroundOpacity ?? design.Opacity) == 0;
        colors["Background"].SetColor(design.Background, Result.Palette.Background);
        colors["Foreground"].SetColor(design.Foreground, Result.Palette.Foreground);
        colors["Muted"].SetColor(design.Muted, Result.Palette.Muted);
        colors["Accent color"].SetColor(design.AccentColor, Result.Palette.Accent);
        // Border color has no palette entry of its own and shows the palette's Muted color as its
        // fallback.
        colors["Border color"].SetColor(design.BorderColor, Result.Palette.Muted);
        sliders["Background opacity"].Value = design.BackgroundOpacity ?? design.Opacity;
        sliders["Content opacity"].Value = design.ContentOpacity;
        sliders["Type scale"].Value = design.Scale;
        sliders["Radius"].Value = design.Radius;
        sliders["Border width"].Value = design.BorderWidth;
        sliders["Padding"].Value = design.Padding;
        loading = false;
        LoadTextControls();
        Draw();
    }

    /// <summary>
    /// Loads the font, bold and text-color controls for selectedKey. Bold and text color are
    /// enabled only when a specific text target is chosen.
    /// </summary>
    private void LoadTextControls()
    {
        loading = true;
        var design = Selected.Design;
        var style = design.TextStyles?.GetValueOrDefault(selectedKey);
        var value = selectedKey.Length == 0 ? design.Font : style?.Font;
        value ??= "(Inherit font)";
        // Clear fires the search handler, which rebuilds the list; the assignment below then
        // replaces it with the unfiltered list.
        fontSearch.Clear();
        font.ItemsSource = new[] { "(Inherit font)" }
            .Concat(FontCatalog.Available)
            .ToArray();
        font.SelectedItem = value;
        bold.IsEnabled = selectedKey.Length > 0;
        bold.IsChecked = style?.Bold ?? false;
        colors["Text color"].IsEnabled = selectedKey.Length > 0;
        colors["Text color"].SetColor(style?.Color, design.Foreground ?? Result.Palette.Foreground);
        // The sample resolves "(Inherit font)" to the widget's font, or the theme font when the
        // widget has none.
        fontSample.FontFamily = FontCatalog.Resolve(value == "(Inherit font)" ? design.Font ?? Result.Font : value);
        loading = false;
    }

    private void ChangeBold(bool value)
    {
        if (loading || selectedKey.Length == 0) return;
        var style = Selected.Design.TextStyles?.GetValueOrDefault(selectedKey) ?? new();
        ChangeTextStyle(style with { Bold = value });
    }

    /// <summary>
    /// Copies the dictionary rather than editing it, so manifests already in the undo history keep
    /// their own styles. The indexer adds or replaces the entry for selectedKey.
    /// </summary>
    private void ChangeTextStyle(TextStyle style)
    {
        var styles = new Dictionary<string, TextStyle>(Selected.Design.TextStyles ?? [])
        {
            [selectedKey] = style
        };
        Commit(Selected with { Design = Selected.Design with { TextStyles = styles } });
    }

    /// <summary>
    /// Maps a picker label to one design field and commits. Any label not listed falls through to
    /// BorderColor.
    /// </summary>
    private void ChangeColor(string name)
    {
        if (loading) return;
        var design = Selected.Design;
        var value = colors[name].Value;
        // Text color applies only to a specific text target; in whole-widget mode the change is
        // dropped.
        if (name == "Text color")
        {
            if (selectedKey.Length > 0)
            {
                var style = design.TextStyles?.GetValueOrDefault(selectedKey) ?? new();
                ChangeTextStyle(style with { Color = value });
            }
            return;
        }
        // Choosing a background color also switches Surface to "solid"; clearing it to null keeps
        // the current surface.
        design = name switch
        {
            "Background" => design with { Background = value, Surface = value is null ? design.Surface : "solid" },
            "Foreground" => design with { Foreground = value },
            "Muted" => design with { Muted = value },
            "Accent color" => design with { AccentColor = value },
            _ => design with { BorderColor = value }
        };
        Commit(Selected with { Design = design });
    }

    /// <summary>
    /// Checking sets BackgroundOpacity to 0 and unchecking sets it to 1. The slider is then synced
    /// under loading so its ValueChanged does not commit a second time.
    /// </summary>
    private void SetTransparency(bool value)
    {
        if (loading) return;
        Commit(Selected with
        {
            Design = Selected.Design with { BackgroundOpacity = value ? 0 : 1 }
        });
        loading = true;
        sliders["Background opacity"].Value = value ? 0 : 1;
        loading = false;
    }

    private void ChangeAppearance(string key, double value)
    {
        if (loading) return;
        var design = key switch
        {
            "Background opacity" => Selected.Design with { BackgroundOpacity = value },
            "Content opacity" => Selected.Design with { ContentOpacity = value },
            "Type scale" => Selected.Design with { Scale = value },
            "Radius" => Selected.Design with { Radius = value },
            "Border width" => Selected.Design with { BorderWidth = value },
            _ => Selected.Design with { Padding = value }
        };
        Commit(Selected with { Design = design });
    }

    /// <summary>
    /// Must run before Result is replaced, so past receives the manifest from before the change.
    /// </summary>
    private void Remember()
    {
        past.Add(Result);
        if (past.Count > 40) past.RemoveAt(0);
        future.Clear();
    }

    /// <summary>
    /// Replaces the spec whose Id matches, validates the whole manifest, and only then records
    /// history and redraws. On InvalidDataException, Result and the history stay as they were and
    /// the message appears in status.
    /// </summary>
    private void Commit(WidgetSpec changed)
    {
        if (loading || closed) return;
        var next = Result with
        {
            Widgets = Result.Widgets.Select(w => w.Id == changed.Id ? changed : w).ToList()
        };
        try
        {
            ThemeCodec.Validate(next);
            Remember();
            Result = next;
            status.Text = "";
            Draw();
        }
        catch (InvalidDataException error)
        {
            status.Text = error.Message;
        }
    }

    /// <summary>
    /// Ensures the fonts Result uses are present, then reloads the font controls, forces a web
    /// redraw and re-measures the text outline. The revision check discards stale calls. For
    /// example, if two fonts are picked quickly, the first call finishes with revision 1 while
    /// fontRevision is 2, so it changes nothing.
    /// </summary>
    private async Task PrepareFonts()
    {
        var revision = ++fontRevision;
        try
        {
            await FontCatalog.EnsureAvailableAsync(Result, lifetime.Token, s =>
            {
                if (!closed && revision == fontRevision) status.Text = s;
            });
            if (!closed && revision == fontRevision)
            {
                status.Text = "";
                LoadTextControls();
                // Forced because the spec has not changed since the last Draw; only the font files
                // have.
                Draw(true);
                await RefreshTextOutline();
            }
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or HttpRequestException or OperationCanceledException)
        {
            if (!closed && revision == fontRevision)
                status.Text = "Font download could not finish. Retry when connected.";
        }
    }

    /// <summary>
    /// Moves the current manifest to the opposite stack and restores the newest entry of the chosen
    /// stack. Unlike Remember, it leaves both stacks otherwise intact, so undo and redo can
    /// alternate.
    /// </summary>
    private void UndoOrRedo(bool forward)
    {
        var stack = forward ? future : past;
        var other = forward ? past : future;
        if (stack.Count == 0) return;
        other.Add(Result);
        Result = stack[^1];
        stack.RemoveAt(stack.Count - 1);
        LoadWidget();
    }

    /// <summary>
    /// Coordinates are fractions of the canvas. With Width 0.25, "center" gives X = (1 − 0.25) / 2
    /// = 0.375 and "right" gives X = 0.75.
    /// </summary>
    private void AlignWidget(string direction)
    {
        var spec = Selected;
        Commit(direction switch
        {
            "left" => spec with { X = 0 },
            "center" => spec with { X = (1 - spec.Width) / 2 },
            "right" => spec with { X = 1 - spec.Width },
            "top" => spec with { Y = 0 },
            "middle" => spec with { Y = (1 - spec.Height) / 2 },
            _ => spec with { Y = 1 - spec.Height }
        });
    }

    /// <summary>
    /// Drives the editor through a fixed sequence of edits, drags, resizes, Esc, undo/redo and text
    /// picking, using the same methods the UI uses. It throws on the first mismatch, calls capture
    /// at named stages, and returns flags when every step passed.
    /// </summary>
    internal async Task<object> CheckInteractions(Action<string> capture)
    {
        // Waits up to 35 seconds for each web view to report rendering, and throws with its last
        // error otherwise.
        foreach (var web in visuals.Values.OfType<IWebWidgetView>())
            if (!await web.Rendered.Task.WaitAsync(TimeSpan.FromSeconds(35)))
                throw new(web.LastError);
        await Task.Delay(600);
        capture("editor");
        var original = Selected;
        var sibling = Result.Widgets.Last();
        var visual = visuals[original.Id];
        // Setting a background color and then transparency must leave ContentOpacity untouched.
        colors["Background"].SetValue("#163B24");
        transparent.IsChecked = true;
        if (Selected.Design.Background != "#163B24" ||
            Selected.Design.BackgroundOpacity != 0 ||
            Selected.Design.ContentOpacity != original.Design.ContentOpacity)
            throw new("Background picker changed content transparency");
        var beforeDrag = Selected;
        // An offset of (50, 30) exceeds the 5-unit threshold, so the widget must move and produce
        // one undoable entry.
        BeginGesture(new(400, 400), "move");
        MoveGesture(new(450, 430));
        FinishDrag(false);
        if (Selected.X == beforeDrag.X && Selected.Y == beforeDrag.Y) throw new("Drag did not move widget");
        var afterDrag = Selected;
        UndoOrRedo(false);
        if (Selected != beforeDrag) throw new("Drag undo failed");
        UndoOrRedo(true);
        if (Selected != afterDrag) throw new("Drag redo failed");
        // A 20-unit pull on each edge must change geometry only, leaving Behavior and Design equal
        // and the manifest valid.
        foreach (var edge in new[] { "n", "s", "e", "w", "nw", "ne", "sw", "se" })
        {
            var before = Selected;
            BeginGesture(new(400, 400), edge);
            MoveGesture(new(420, 420));
            FinishDrag(false);
            ThemeCodec.Validate(Result);
            if (Selected.Behavior != before.Behavior || Selected.Design != before.Design)
                throw new($"Resize changed customization");
        }
        // Esc after a move must restore the manifest exactly; then the widget's visual must still
        // be the same instance.
        var beforeEscape = Result;
        BeginGesture(new(400, 400), "move");
        MoveGesture(new(450, 440));
        FinishDrag(true);
        if (Result != beforeEscape) throw new("Esc failed to restore geometry");
        if (!ReferenceEquals(visual, visuals[original.Id]))
            throw new("Editor recreated its web renderer during interaction");
        await Task.Delay(700);
        capture("editor-resized");
        var viewForText = (IWebWidgetView)visuals[Selected.Id];
        // The script returns the first "node:" text element's centre as fractions of the web view.
        // For example, with X 0.1, Width 0.3 and a centre x of 0.5, the click lands at (0.1 +
        // 0.15) × 1600 = 400.
        var text = await viewForText.Core!.ExecuteScriptAsync("""
            (()=>{const e=document.querySelector('[data-text-key^="node:"]');if(!e)return null;const r=e.getBoundingClientRect();return {key:e.dataset.textKey,x:(r.x+r.width/2)/innerWidth,y:(r.y+r.height/2)/innerHeight};})()
            """);
        using var doc = System.Text.Json.JsonDocument.Parse(text);
        if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) throw new("No editable text nodes in real renderer");
        var node = doc.RootElement;
        var spec = Selected;
        await PickText(new((spec.X + spec.Width * node.GetProperty("x").GetDouble()) * 1600,
            (spec.Y + spec.Height * node.GetProperty("y").GetDouble()) * 900));
        if (selectedKey != node.GetProperty("key").GetString()) throw new("Mouse text hit-test did not select the reading");
        colors["Text color"].SetValue("#F5F2EA");
        // Filtering first puts the family into the list, so the SelectedItem assignment can select
        // it and run the font handler.
        fontSearch.Text = "Space Grotesk";
        font.SelectedItem = "Space Grotesk";
        await PrepareFonts();
        await Task.Delay(1000);
        if (Selected.Design.TextStyles?.GetValueOrDefault(selectedKey)?.Font != "Space Grotesk" ||
            Selected.Design.Font != original.Design.Font)
            throw new("Individual font changed the whole widget");
        // Serializing produces a quoted, escaped JavaScript string literal for the comparison.
        var selected = System.Text.Json.JsonSerializer.Serialize(selectedKey);
        var fontResult = await viewForText.Core.ExecuteScriptAsync(
            "(()=>{const e=[...document.querySelectorAll('[data-text-key]')].find(e=>e.dataset.textKey===" +
            selected + ");return e?getComputedStyle(e).fontFamily:null})()");
        if (!fontResult.Contains("Space Grotesk"))
            throw new($"Selected font did not reach the real web renderer: {fontResult}");
        // Only checked when another widget exists, since otherwise Last() is the edited widget
        // itself.
        if (Result.Widgets.Count > 1 && Result.Widgets.Last() != sibling) throw new("Sibling customization changed");
        if (Selected.Kind != original.Kind || Selected.Behavior != original.Behavior || Selected.Text != original.Text)
            throw new("Manual edit changed function or content");
        capture("editor-text");
        return new
        {
            drag = true,
            undoRedo = true,
            commandResize = true,
            structureResize = true,
            fullRendererText = true,
            escape = true,
            textColor = true,
            mouseTextHit = true,
            individualFont = true,
            rendererFont = true,
            siblingsStable = true
        };
    }

    /// <summary>
    /// Assigned in the constructor, so they can be readonly despite being declared after it.
    /// </summary>
    private readonly StackPanel panel;
    private readonly Button keep;
    private readonly Grid root;

    /// <summary>
    /// Adds a small caption above the control, appending both to the sidebar panel unless a parent
    /// such as the expander's panel is given.
    /// </summary>
    private void Field(string label, UIElement control, Panel? parent = null)
    {
        (parent ?? panel).Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = WallpaperRenderer.Brush("#ADADAD"),
            Margin = new(0, 13, 0, 6)
        });
        (parent ?? panel).Children.Add(control);
    }

    /// <summary>
    /// Validates before disabling the UI, so a bad manifest only shows its message. Fonts are made
    /// available before the dialog closes with true. On failure the message goes to status and the
    /// controls are enabled again.
    /// </summary>
    private async Task SaveAsync()
    {
        try
        {
            ThemeCodec.Validate(Result);
            keep.IsEnabled = false;
            root.IsEnabled = false;
            await FontCatalog.EnsureAvailableAsync(Result, lifetime.Token, s =>
            {
                status.Text = s;
            });
            if (!closed) DialogResult = true;
        }
        catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException or HttpRequestException or OperationCanceledException)
        {
            if (!closed) status.Text = error.Message;
        }
        finally
        {
            if (!closed)
            {
                keep.IsEnabled = true;
                root.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Creates visuals for new Ids and pushes changed specs to web views, or every spec when force
    /// is true. It then sizes and places each visual from its fractions; for example, Width 0.25
    /// gives 400 units and X 0.5 gives a left edge of 800. Finally it repositions the selection and
    /// updates the undo/redo buttons.
    /// </summary>
    private void Draw(bool force = false)
    {
        foreach (var spec in Result.Widgets)
        {
            if (!visuals.TryGetValue(spec.Id, out var visual))
            {
                // Created non-hit-testable so clicks fall through to the canvas's own hit logic in
                // PointerDown.
                visual = WidgetSurface.Create(spec, Result, telemetry, true);
                visual.IsHitTestVisible = false;
                visuals[spec.Id] = visual;
                preview.Children.Add(visual);
            }
            else if (visual is IWebWidgetView web && (force || drawn.GetValueOrDefault(spec.Id) != spec))
                web.Update(spec, Result);
            // Recorded for every widget, including new ones, so the next Draw skips unchanged web
            // views.
            drawn[spec.Id] = spec;
            visual.Width = spec.Width * 1600;
            visual.Height = spec.Height * 900;
            Canvas.SetLeft(visual, spec.X * 1600);
            Canvas.SetTop(visual, spec.Y * 900);
        }
        PositionSelection();
        undo.IsEnabled = past.Count > 0;
        redo.IsEnabled = future.Count > 0;
    }

    /// <summary>
    /// Places the outline over the selected widget and each 26-unit handle centred on its edge or
    /// corner, clamped inside the box.
    /// </summary>
    private void PositionSelection()
    {
        var spec = Selected;
        double width = spec.Width * 1600, height = spec.Height * 900;
        Canvas.SetLeft(selection, spec.X * 1600);
        Canvas.SetTop(selection, spec.Y * 900);
        selection.Width = outline.Width = width;
        selection.Height = outline.Height = height;
        foreach (var pair in handles)
        {
            var key = pair.Key;
            double x = key.Contains('w') ? 0 : key.Contains('e') ? width : width / 2;
            double y = key.Contains('n') ? 0 : key.Contains('s') ? height : height / 2;
            // For example, with a width of 400, the "e" handle starts at 400 − 13 = 387 and is
            // clamped to 400 − 26 = 374.
            Canvas.SetLeft(pair.Value, Math.Clamp(x - 13, 0, width - 26));
            Canvas.SetTop(pair.Value, Math.Clamp(y - 13, 0, height - 26));
        }
    }

    /// <summary>
    /// A press on a handle resizes the selected widget. Any other press selects the topmost widget
    /// under the point and starts a move. A press on empty wallpaper is left unhandled.
    /// </summary>
    private void PointerDown(object sender, MouseButtonEventArgs e)
    {
        var point = e.GetPosition(preview);
        var edge = "move";
        // Walks up from the element actually hit, because the press may land on a child inside a
        // handle; the walk stops at the canvas.
        for (DependencyObject? source = e.OriginalSource as DependencyObject;
             source != null && source != preview; source = VisualTreeHelper.GetParent(source))
        {
            if (source is Border border && border.Tag is string value && handles.ContainsKey(value))
            {
                edge = value;
                break;
            }
        }

        if (edge == "move")
        {
            // LastOrDefault picks the widget drawn on top, because Draw adds visuals in list
            // order.
            var widget = Result.Widgets.LastOrDefault(w =>
                point.X >= w.X * 1600 && point.X <= (w.X + w.Width) * 1600 &&
                point.Y >= w.Y * 900 && point.Y <= (w.Y + w.Height) * 900);
            if (widget is null) return;
            // Changing the index runs LoadWidget before the gesture snapshot is taken, so Selected
            // already refers to the clicked widget.
            if (Selected.Id != widget.Id)
                widgetList.SelectedIndex = Result.Widgets.FindIndex(w => w.Id == widget.Id);
        }

        // Focusing the canvas moves keyboard focus off any sidebar TextBox, so Esc and Ctrl+Z/Y go
        // to EditorKey's drag and history handling.
        preview.Focusable = true;
        preview.Focus();
        BeginGesture(point, edge);
        preview.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Snapshots the widget and the whole manifest. Callers, including CheckInteractions, must call
    /// FinishDrag afterwards to clear the drag state.
    /// </summary>
    internal void BeginGesture(Point point, string edge)
    {
        dragStart = point;
        dragWidget = Selected;
        dragTheme = Result;
        dragEdge = edge;
        moved = false;
        textOutline.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// Transforms the press-time spec by the total offset rather than by increments, so repeated
    /// moves never accumulate error. Result changes without validation or history, and only
    /// geometry is updated; web content is redrawn by FinishDrag.
    /// </summary>
    internal void MoveGesture(Point point)
    {
        if (dragWidget is null) return;
        var delta = point - dragStart;
        // The threshold applies only until the first move passes it; after that, even a 1-unit
        // offset is applied.
        if (!moved && delta.Length < 5) return;
        moved = true;
        // Offsets become fractions; for example, (50, 30) becomes 50 / 1600 = 0.03125 and 30 / 900
        // ≈ 0.0333.
        var updated = ManualCustomization.Transform(
            dragWidget, delta.X / 1600, delta.Y / 900, dragEdge);
        Result = Result with
        {
            Widgets = Result.Widgets.Select(w =>
                w.Id == updated.Id ? updated : w).ToList()
        };
        var visual = visuals[updated.Id];
        visual.Width = updated.Width * 1600;
        visual.Height = updated.Height * 900;
        Canvas.SetLeft(visual, updated.X * 1600);
        Canvas.SetTop(visual, updated.Y * 900);
        PositionSelection();
    }

    private void PointerMove(object sender, MouseEventArgs e)
    {
        if (dragWidget is null) return;
        // A release the canvas did not see would otherwise leave the gesture running, so a move
        // with the button up ends it.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            FinishDrag(false);
            return;
        }
        MoveGesture(e.GetPosition(preview));
        e.Handled = true;
    }

    /// <summary>
    /// async void because it is an event handler. The drag state is captured before FinishDrag
    /// clears it.
    /// </summary>
    private async void PointerUp(object sender, MouseButtonEventArgs e)
    {
        if (dragWidget is null) return;
        // A click on a widget body without movement selects text; a press on a handle never does.
        var pickText = !moved && dragEdge == "move";
        var point = e.GetPosition(preview);
        FinishDrag(false);
        e.Handled = true;
        if (pickText) await PickText(point);
    }

    /// <summary>
    /// Ends the gesture: Esc restores the snapshot, and otherwise a moved drag pushes the snapshot
    /// as one undo entry. Draw then updates web content for the new geometry.
    /// </summary>
    internal void FinishDrag(bool cancel)
    {
        if (dragWidget is null) return;
        var before = dragTheme;
        var changed = moved;
        // State is cleared before releasing capture, because the release raises LostMouseCapture,
        // which calls this method again.
        dragWidget = null;
        dragTheme = null;
        moved = false;
        if (preview.IsMouseCaptured) preview.ReleaseMouseCapture();
        if (cancel)
        {
            Result = before!;
        }
        else if (changed)
        {
            past.Add(before!);
            if (past.Count > 40) past.RemoveAt(0);
            future.Clear();
        }
        Draw();
    }

    /// <summary>
    /// Esc is consumed only while a drag is active, and it restores the manifest from before the
    /// drag.
    /// </summary>
    private void EditorKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && dragWidget is not null)
        {
            FinishDrag(cancel: true);
            e.Handled = true;
            return;
        }
        // WPF's TextBox handles its own native undo/redo. Only intercept the
        // shortcut when the application (or widget preview) owns focus.
        if (Keyboard.Modifiers == ModifierKeys.Control &&
            e.Key is Key.Z or Key.Y &&
            Keyboard.FocusedElement is not System.Windows.Controls.TextBox)
        {
            // Ctrl+Y redoes and Ctrl+Z undoes.
            UndoOrRedo(e.Key == Key.Y);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Converts a canvas point to fractions of the selected widget, asks the web view which
    /// data-text-key element lies there, and selects that key as the text target. Points outside
    /// the widget, or in a widget without a web core, do nothing.
    /// </summary>
    internal async Task PickText(Point point)
    {
        var widget = Selected;
        if (visuals[widget.Id] is not IWebWidgetView { Core: { } core }) return;
        // For example, a widget with X 0.5 and Width 0.25 spans 800 to 1200, so a click at 1000
        // gives x = 0.5.
        double x = (point.X - widget.X * 1600) / (widget.Width * 1600);
        double y = (point.Y - widget.Y * 900) / (widget.Height * 900);
        if (x < 0 || x > 1 || y < 0 || y > 1) return;
        try
        {
            // The "R" format with the invariant culture keeps a dot as the decimal separator in
            // the script, whatever the user's culture.
            var text = await core.ExecuteScriptAsync($$"""
                (()=>{const x={{x.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}}*innerWidth,y={{y.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}}*innerHeight;const e=document.elementsFromPoint(x,y).map(n=>n.closest('[data-text-key]')).find(Boolean);if(!e)return null;const r=e.getBoundingClientRect();return {key:e.dataset.textKey,text:e.textContent.slice(0,80),x:r.x/innerWidth,y:r.y/innerHeight,width:r.width/innerWidth,height:r.height/innerHeight};})()
                """);
            // The await may outlive the window or a widget switch, so the result is dropped when
            // either happened.
            if (closed || Selected.Id != widget.Id) return;
            using var document = System.Text.Json.JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) return;
            var element = document.RootElement;
            var key = element.GetProperty("key").GetString()!;
            // Only keys that ManualCustomization accepts for the selected widget become targets.
            if (!ManualCustomization.IsTextTarget(Selected, key)) return;
            var targets = ((IEnumerable<Target>)textTarget.ItemsSource).ToList();
            var target = targets.FirstOrDefault(t => t.Key == key);
            // Keys missing from the list are added with up to 80 characters of their text as the
            // label.
            if (target is null)
            {
                target = new(key, element.GetProperty("text").GetString() ?? "Selected text");
                targets.Add(target);
                textTarget.ItemsSource = targets;
            }
            // This runs the text target handler, which hides the outline, so the outline is shown
            // only after this line.
            textTarget.SelectedItem = target;
            // Rect fractions are scaled back to canvas units. For example, x 0.2 in a widget with
            // X 0.5 and Width 0.25 gives a left edge of (0.5 + 0.05) × 1600 = 880.
            textOutline.Width = element.GetProperty("width").GetDouble() * widget.Width * 1600;
            textOutline.Height = element.GetProperty("height").GetDouble() * widget.Height * 900;
            Canvas.SetLeft(textOutline, (widget.X + element.GetProperty("x").GetDouble() * widget.Width) * 1600);
            Canvas.SetTop(textOutline, (widget.Y + element.GetProperty("y").GetDouble() * widget.Height) * 900);
            textOutline.Visibility = Visibility.Visible;
            status.Text = "Selected text · choose a font or color.";
        }
        catch (Exception error) when (error is System.Text.Json.JsonException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            status.Text = "Select the text from the list while its preview finishes loading.";
        }
    }

    /// <summary>
    /// Re-measures the current text target after a redraw and moves the outline to match, starting
    /// after a 160 ms delay. Errors and cancellation leave the outline as it was.
    /// </summary>
    private async Task RefreshTextOutline()
    {
        var key = selectedKey;
        var widget = Selected;
        if (key.Length == 0 || visuals[widget.Id] is not IWebWidgetView { Core: { } core }) return;
        try
        {
            await Task.Delay(160, lifetime.Token);
            var text = await core.ExecuteScriptAsync("(()=>{const e=[...document.querySelectorAll('[data-text-key]')].find(e=>e.dataset.textKey===" + System.Text.Json.JsonSerializer.Serialize(key) + ");if(!e)return null;const r=e.getBoundingClientRect();return {x:r.x/innerWidth,y:r.y/innerHeight,width:r.width/innerWidth,height:r.height/innerHeight}})()");
            // The selection may change during the delay or the script, so the result is applied
            // only if the same widget and key are still selected.
            if (closed || Selected.Id != widget.Id || selectedKey != key) return;
            using var document = System.Text.Json.JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) return;
            var element = document.RootElement;
            textOutline.Width = element.GetProperty("width").GetDouble() * widget.Width * 1600;
            textOutline.Height = element.GetProperty("height").GetDouble() * widget.Height * 900;
            Canvas.SetLeft(textOutline, (widget.X + element.GetProperty("x").GetDouble() * widget.Width) * 1600);
            Canvas.SetTop(textOutline, (widget.Y + element.GetProperty("y").GetDouble() * widget.Height) * 900);
            textOutline.Visibility = Visibility.Visible;
        }
        catch (Exception error) when (error is System.Text.Json.JsonException or InvalidOperationException or System.Runtime.InteropServices.COMException or OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// ComboBox shows Label through ToString, while Key drives selectedKey and the lookups into
    /// TextStyles.
    /// </summary>
    private sealed record Target(string Key, string Label)
    {
        public override string ToString() => Label;
    }
}
