/*
 * Runs the window's preview and self-check tasks: it builds 1600×900 design canvases from a
 * theme's wallpaper and widgets, renders them to bitmaps and PNG files, and edits the `current`
 * theme through undo, import, widget selection and the customizer dialog. Each change to `current`
 * first pushes the old value with RememberPreview, then re-renders the preview and saves the
 * draft. Every user action returns at once while `generation` is set. The Verify and Check methods
 * drive real controls and renderers, throw on the first mismatch, and write their images and JSON
 * through SmokeOutput.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using GlowDesktop.App.Services;
using GlowDesktop.App.Views;
using GlowDesktop.Core;

namespace GlowDesktop.App;

public partial class MainWindow
{
    /// <summary>
    /// Lays every material out as a tile with its name as a text label, puts every icon in a row,
    /// and adds one curve and one segment bar. It validates the layer list, then renders it over
    /// the scene background into a 1000×460 PNG.
    /// </summary>
    private void VerifyCraftKit()
    {
        var layers = new List<VisualLayer>();
        for (var i = 0; i < VisualLayer.Materials.Length; i++)
        {
            // Each column is 0.245 wide, so tile i starts at 0.02 + i·0.245. Tile 1 starts at
            // 0.265, and its label sits 0.02 further right at 0.285.
            layers.Add(new("material", 0.02 + i * 0.245, 0.04, 0.225, 0.32,
                "surface", "muted", 1, 1, 16, Material: VisualLayer.Materials[i]));
            layers.Add(new("text", 0.04 + i * 0.245, 0.12, 0.185, 0.10,
                "foreground", Text: VisualLayer.Materials[i]));
        }
        for (var i = 0; i < VisualLayer.Icons.Length; i++)
            layers.Add(new("icon", 0.02 + i * 0.108, 0.45, 0.09, 0.2, "none", "accent", 2, Icon: VisualLayer.Icons[i]));
        layers.Add(new("bezier", 0.05, 0.76, 0.35, 0.17, "accent", "secondary", 2,
            Points: new() { new(0, 1), new(.1, 0), new(.7, 0), new(1, 1) }));
        layers.Add(new("segments", 0.50, 0.80, 0.44, 0.05, "accent",
            Binding: "progress", Count: 24));
        VisualLayer.Validate(layers, 32, true);
        // Copies the second scene widget with a progress behavior whose value equals its goal, and
        // passes it to LayerRenderer, presumably to feed the layer bound to "progress".
        var widget = CraftScenes.Atelier.Widgets[1] with
        {
            Behavior = new("progress", Goal: 1500, Unit: "%", Value: 1500)
        };
        var visual = new System.Windows.Media.DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(WallpaperRenderer.Brush(
                CraftScenes.Atelier.Palette.Background), null,
                new Rect(0, 0, 1000, 460));
            LayerRenderer.Draw(context, layers, 1000, 460,
                CraftScenes.Atelier, telemetry: telemetry, widget: widget);
        }
        var image = new System.Windows.Media.Imaging.RenderTargetBitmap(
            1000, 460, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        image.Render(visual);
        SaveImage(image, SmokeOutput("craft-kit.png"));
    }

    /// <summary>
    /// Clicks each preset button in turn. After each click the key box must be empty and the model
    /// box must hold that preset's model. A key typed before the second click must not survive the
    /// switch.
    /// </summary>
    private void VerifyProviderProfiles(SettingsWindow window)
    {
        var keyBox = (PasswordBox)window.FindName("KeyBox");
        ((Button)window.FindName("GeminiPreset")).RaiseEvent(new(Button.ClickEvent));
        if (keyBox.Password.Length > 0 || ((TextBox)window.FindName("ModelBox")).Text != "gemini-3.8-flash")
            throw new InvalidOperationException("Provider profile did not clear the previous provider key.");
        keyBox.Password = "fake-gemini-key";
        ((Button)window.FindName("DeepSeekPreset")).RaiseEvent(new(Button.ClickEvent));
        if (keyBox.Password.Length > 0 ||
            ((TextBox)window.FindName("ModelBox")).Text != "deepseek-flash")
            throw new InvalidOperationException("Switching profiles retained a different provider's key.");
        // Forces a layout pass so ActualWidth and ActualHeight hold real sizes before they set the
        // bitmap size.
        window.UpdateLayout();
        var content = (FrameworkElement)window.Content;
        var image = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)content.ActualWidth, (int)content.ActualHeight, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        image.Render(content);
        SaveImage(image, SmokeOutput("provider-setup.png"));
    }

    /// <summary>
    /// Walks every design kind and variant in the catalog, then every Studio widget and every
    /// migrated Atelier widget. Each one goes through CheckWebCandidate, and a JSON summary is
    /// written at the end. It only runs with compatibility rendering enabled.
    /// </summary>
    private async Task SoftwareCatalogSuite()
    {
        if (!GraphicsCompatibility.Enabled)
            throw new Exception("This suite requires CPU compatibility rendering.");
        var reports = new List<object>();
        var studio = WebScenes.Studio;
        foreach (var (kind, variants) in DesignCatalog.Variants)
        {
            foreach (var variant in variants)
            {
                // Builds a test widget at 5%/5% with 40% width and height. Only the "note" kind
                // gets body text, and the variant and font go into its design.
                var widget = WebMigration.Ensure(new WidgetSpec("instrument", kind,
                    "Live instrument", 0.05, 0.05, 0.4, 0.4,
                    kind == "note" ? "A quiet moment, shaped around your day." : "",
                    new WidgetDesign(variant, Font: "Doppio One")));
                ThemeCodec.Validate(studio with { Widgets = new() { widget } });
                // Only the first variant of each kind gets a capture label, such as "family-note".
                // The other variants are checked with a null label.
                await CheckWebCandidate(studio, widget, CancellationToken.None,
                    variant == variants[0] ? "family-" + kind : null);
                // With compatibility rendering on, a non-live surface must be the software web
                // view. Any other view type fails the suite.
                if (WidgetSurface.Create(widget, studio, telemetry, false) is not SoftwareWebWidgetView)
                    throw new Exception("Unexpected GPU surface.");
                reports.Add(new { kind, variant });
            }
        }
        foreach (var widget in WebScenes.Studio.Widgets)
            await CheckWebCandidate(WebScenes.Studio, widget, CancellationToken.None,
                "catalog-" + widget.Id);
        foreach (var widget in CraftScenes.Atelier.Widgets)
        {
            var migrated = WebMigration.Ensure(widget);
            await CheckWebCandidate(CraftScenes.Atelier, migrated, CancellationToken.None,
                "legacy-" + widget.Id);
        }
        // The renderer label reflects whether Simplified is set; `Enabled` alone was already
        // required above.
        File.WriteAllText(SmokeOutput("customization-result.json"), JsonSerializer.Serialize(
            new { proof = true, target = "suite", renderer = GraphicsCompatibility.
                Simplified ? "software-catalog" : "buffered-web", reports, failed = false,
                busyAfter = false }, ThemeCodec.Json));
    }

    /// <summary>
    /// Checks that artwork animates when motion is on and stops when it is off. The telemetry
    /// motion flag is always restored in `finally`.
    /// </summary>
    private async Task CheckAnimatedArtwork(WidgetSpec widget, ThemeManifest theme)
    {
        if (GraphicsCompatibility.Simplified)
        {
            var original = telemetry.MotionEnabled;
            telemetry.MotionEnabled = true;
            try
            {
                // Frames 0 and 1 are taken with motion on and must differ. Frames 2 and 3 are
                // taken with motion off and must be identical.
                var first = SoftwareFrame(widget, theme, 0);
                var moved = SoftwareFrame(widget, theme, 1);
                if (first.SequenceEqual(moved))
                    throw new Exception("Requested artwork did not animate.");
                telemetry.MotionEnabled = false;
                var frozen = SoftwareFrame(widget, theme, 2);
                var steady = SoftwareFrame(widget, theme, 3);
                if (!frozen.SequenceEqual(steady))
                    throw new Exception("Motion toggle did not stop the artwork.");
                File.WriteAllText(SmokeOutput("motion-result.json"), JsonSerializer.Serialize(
                    new { renderer = "software-catalog", animated = true, toggled = true,
                        timersRunning = false }));
            }
            finally { telemetry.MotionEnabled = original; }
            return;
        }
        // The browser-based path hosts the view in a tiny, almost transparent, topmost window. The
        // view needs a real window to render and run its animations.
        var previousMotion = telemetry.MotionEnabled;
        telemetry.MotionEnabled = true;
        using IWebWidgetView view = GraphicsCompatibility.Enabled
            ? new BufferedWebWidgetView(widget, theme, telemetry)
            : new WebWidgetView(widget, theme, telemetry);
        var surface = (FrameworkElement)view;
        // Widget sizes are fractions of the canvas, so a width of 0.4 becomes 640 px and a height
        // of 0.4 becomes 360 px.
        surface.Width = widget.Width * 1600;
        surface.Height = widget.Height * 900;
        var window = new Window
        {
            Owner = this, Content = view, SizeToContent = SizeToContent.WidthAndHeight,
            WindowStyle = WindowStyle.None, ShowInTaskbar = false, ShowActivated = false,
            Topmost = true, Opacity = 0.01
        };
        window.SourceInitialized += (_, _) => DesktopWindow.Prepare(window);
        try
        {
            window.Show();
            // A false Rendered result throws the animation exception. If 25 seconds pass first,
            // WaitAsync throws a TimeoutException instead.
            if (!await view.Rendered.Task.WaitAsync(TimeSpan.FromSeconds(25)))
                throw new Exception("Animation renderer failed.");
            var first = await view.Core.ExecuteScriptAsync(
                "JSON.stringify(document.getAnimations().map(a=>({time:a.currentTime,state:a.playState,name:a.animationName})))");
            SaveImage(await view.CaptureAsync(), SmokeOutput("motion-a.png"));
            // Waits 550 ms so running animations advance. The second snapshot must then differ
            // from the first and include a "running" play state.
            await Task.Delay(550);
            var second = await view.Core.ExecuteScriptAsync(
                "JSON.stringify(document.getAnimations().map(a=>({time:a.currentTime,state:a.playState,name:a.animationName})))");
            SaveImage(await view.CaptureAsync(), SmokeOutput("motion-b.png"));
            if (first == second || !second.Contains("running"))
                throw new Exception("Requested animation is static or disabled.");
            // Turns motion off and pushes the same widget back to the view. After 150 ms the page
            // must report zero animations.
            telemetry.MotionEnabled = false;
            view.Update(widget, theme);
            await Task.Delay(150);
            var after = await view.Core.ExecuteScriptAsync("document.getAnimations().length");
            if (after != "0")
                throw new Exception("Motion toggle did not stop artwork.");
            File.WriteAllText(SmokeOutput("motion-result.json"),
                JsonSerializer.Serialize(new { first, second, after }, ThemeCodec.Json));
        }
        finally
        {
            view.Dispose();
            window.Close();
            telemetry.MotionEnabled = previousMotion;
        }
    }

    /// <summary>
    /// Keeps at most 12 undo entries. A 13th push drops the oldest entry at index 0.
    /// </summary>
    private void RememberPreview()
    {
        previewHistory.Add(current);
        if (previewHistory.Count > 12) previewHistory.RemoveAt(0);
    }

    /// <summary>
    /// Writes `current` to the draft file in the data directory. IO and access errors become a
    /// message for the user; any other exception propagates to the caller.
    /// </summary>
    private void SaveDraft()
    {
        try
        {
            AtomicFile.Write(Path.Combine(dataDirectory, "draft.glowdesktop.json"),
                ThemeCodec.Serialize(current));
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            AddMessage("PREVIEW NOT SAVED",
                "The design is ready, but the local preview could not be saved: " +
                exception.Message, false);
        }
    }

    private void PreviewUndo_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while history is empty or a generation is running.
        if (previewHistory.Count == 0 || generation is not null) return;
        // Pops the newest entry. The theme is re-rendered and saved as the draft, but the desktop
        // itself is not changed.
        current = previewHistory[^1];
        previewHistory.RemoveAt(previewHistory.Count - 1);
        RenderPreview();
        SaveDraft();
        Status("Previous preview restored. Apply to put it on your desktop.");
    }

    private void Motion_Changed(object sender, RoutedEventArgs e)
    {
        UiMotion.Enabled = MotionBox.IsChecked == true;
        // `telemetry` may still be null here. In that case only the UI motion flag changes.
        if (telemetry is not null) telemetry.MotionEnabled = UiMotion.Enabled;
        UpdateActivityMotion();
    }

    /// <summary>
    /// Builds a 1600×900 canvas with the wallpaper first and each widget placed at its fractional
    /// position. When `select` is given, each widget is wrapped so a click reports its id.
    /// </summary>
    private Canvas DesignCanvas(ThemeManifest theme,
        Action<string>? select = null, bool live = true)
    {
        var canvas = new Canvas { Width = 1600, Height = 900, ClipToBounds = true };
        canvas.Children.Add(new Image
        {
            Source = WallpaperRenderer.Preview(theme), Width = 1600, Height = 900
        });
        foreach (var spec in theme.Widgets)
        {
            FrameworkElement surface = WidgetSurface.Create(spec, theme, telemetry, live);
            surface.Width = spec.Width * 1600;
            surface.Height = spec.Height * 900;
            FrameworkElement placed = surface;
            if (select is not null)
            {
                // A transparent background makes the whole border hit-testable, so clicks anywhere
                // over the widget reach this handler.
                placed = new Border
                {
                    Child = surface, Background = Brushes.Transparent,
                    Width = surface.Width, Height = surface.Height, Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = "Edit " + spec.Title + " with AI"
                };
                placed.MouseLeftButtonDown += (_, e) =>
                {
                    // Marking the event handled stops it bubbling past the widget wrapper.
                    e.Handled = true;
                    select(spec.Id);
                };
            }
            // A widget at X 0.05 and Y 0.1 is placed at 80 px left and 90 px top.
            Canvas.SetLeft(placed, spec.X * 1600);
            Canvas.SetTop(placed, spec.Y * 900);
            canvas.Children.Add(placed);
        }
        return canvas;
    }

    /// <summary>
    /// Renders a non-live copy of the design into a frozen bitmap. The 1600×900 layout is scaled by
    /// the brush to the requested size, for example 800×450 for a half-size thumbnail.
    /// </summary>
    private BitmapSource DesignImage(ThemeManifest theme, int width = 1600, int height = 900)
    {
        var layout = DesignCanvas(theme, live: false);
        // The canvas is never attached to a window, so measure and arrange must run by hand before
        // it can be drawn.
        layout.Measure(new Size(1600, 900));
        layout.Arrange(new Rect(0, 0, 1600, 900));
        layout.UpdateLayout();
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
            context.DrawRectangle(new VisualBrush(layout), null, new Rect(0, 0, width, height));
        var image = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        image.Render(visual);
        // Freezing makes the bitmap immutable so it can be shared, including across threads.
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Encodes the image as a single-frame PNG and overwrites any file already at `path`.
    /// </summary>
    private static void SaveImage(BitmapSource image, string path)
    {
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
        using var file = System.IO.File.Create(path);
        encoder.Save(file);
    }

    /// <summary>
    /// Shows the current design full screen as a modal dialog. The button and Esc both close it.
    /// </summary>
    private void FullPreview_Click(object sender, RoutedEventArgs e)
    {
        var background = new Grid { Background = Brushes.Black };
        var viewport = new Window
        {
            Owner = this, Title = current.Name + " — Full preview",
            WindowStyle = WindowStyle.None, WindowState = WindowState.Maximized,
            Background = Brushes.Black, Content = background
        };
        var content = new Viewbox
        {
            Child = DesignCanvas(current, id =>
            {
                viewport.Close();
                SelectWidget(id);
            }), Stretch = Stretch.Uniform
        };
        background.Children.Add(content);
        var editHint = new Button
        {
            Content = "Click a widget to edit  ·  Close / Esc",
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(24),
            Opacity = 0.8
        };
        editHint.Click += (_, _) => viewport.Close();
        background.Children.Add(editHint);
        viewport.PreviewKeyDown += (_, key) => { if (key.Key == System.Windows.Input.Key.Escape) viewport.Close(); };
        viewport.ShowDialog();
    }

    private void Customize_Click(object sender, RoutedEventArgs e) => OpenCustomizer(selectedWidgetId);

    /// <summary>
    /// Makes the theme's fonts available, then checks the wallpaper. An unresolved "photo" pattern
    /// throws, while an "image" pattern loads its stored asset.
    /// </summary>
    private static void EnsureResources(ThemeManifest theme)
    {
        FontCatalog.EnsureAvailable(theme);
        if (theme.Wallpaper.Pattern == "photo")
            throw new System.IO.InvalidDataException(
                "This photo search hasn't been downloaded yet. Use Find real photo to resolve it.");
        if (theme.Wallpaper.Pattern == "image")
            WallpaperAssets.Load(theme.Wallpaper.ImageAsset);
    }

    private void EditTarget_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skips changes made while the selection is being synchronized, so they do not loop back
        // into SelectWidget.
        if (synchronizingSelection ||
            EditTarget.SelectedItem is not ComboBoxItem item) return;
        // A null or empty tag means the whole desktop, and SelectWidget gets null.
        SelectWidget((string?)item.Tag is { Length: > 0 } id ? id : null);
    }

    /// <summary>
    /// Sets the edit target and switches the mode to auto when the id is null, or to refine for a
    /// widget. The id must belong to `current`, because Single throws if no widget or more than one
    /// widget matches.
    /// </summary>
    private void SelectWidget(string? id)
    {
        if (generation is not null) return;
        selectedWidgetId = id;
        if (id is null) AutoMode.IsChecked = true; else RefineMode.IsChecked = true;
        RenderPreview();
        RefreshActions();
        PromptBox.Focus();
        Status(id is null ? "AI edits target the whole desktop." : "Selected " +
            current.Widgets.Single(w => w.Id == id).Title + ". Your next AI request will edit only this widget.");
    }

    /// <summary>
    /// Handles a click on a widget that is live on the desktop. If the preview differs from the
    /// applied theme, the preview is saved to history and the applied theme becomes the preview
    /// before the widget is selected.
    /// </summary>
    private void DesktopWidgetSelected(WidgetWindow window)
    {
        if (generation is not null || desktopTheme is null) return;
        if (current != desktopTheme) { RememberPreview(); current = desktopTheme; SaveDraft(); }
        WindowState = WindowState.Normal;
        ShowStudio();
        Activate();
        SelectWidget(window.WidgetId);
    }

    private void ImportImage_Click(object sender, RoutedEventArgs e)
    {
        if (generation is not null) return;
        // Only existing PNG, JPEG or BMP files can be chosen.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a wallpaper image",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Imports the file first, so a failed import leaves the history and the design
            // unchanged.
            var assetName = WallpaperAssets.Import(dialog.FileName);
            RememberPreview();
            selectedWidgetId = null;
            // Switches the wallpaper to the imported image with cover fit and no dimming. It
            // clears layers, credit and search query left from any earlier pattern.
            current = current with
            {
                Wallpaper = current.Wallpaper with
                {
                    Pattern = "image", ImageAsset = assetName, ImageFit = "cover",
                    ImageDim = 0, Layers = null, Credit = null, SearchQuery = null
                },
                Description = "Your imported wallpaper with the current widgets."
            };
            // Selects the "new desktop" mode, as the status text explains.
            CreateMode.IsChecked = true;
            RenderPreview();
            SaveDraft();
            RefreshActions();
            Status("Wallpaper selected · New desktop creates a fresh look. Choose Edit current to preserve this design.");
            PromptBox.Focus();
        }
        catch (Exception exception) when (exception is IOException or
            InvalidDataException or NotSupportedException or ArgumentException or
            System.Runtime.InteropServices.COMException)
        {
            Status("Could not import this image: " + exception.Message, true);
        }
    }

    /// <summary>
    /// Opens the customizer modally on a chosen widget, or on the whole design when id is null. The
    /// preview only changes when the dialog returns true.
    /// </summary>
    private void OpenCustomizer(string? id)
    {
        if (generation is not null) return;
        var editor = new DesignEditorWindow(current, telemetry, id) { Owner = this };
        if (editor.ShowDialog() != true) return;
        RememberPreview();
        current = editor.Result;
        RenderPreview();
        SaveDraft();
        Status("Design updated in preview. Apply when you're ready.");
    }
}
