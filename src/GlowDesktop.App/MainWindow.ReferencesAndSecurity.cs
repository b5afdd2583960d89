/*
 * Handles widget actions on the previewed or live desktop theme, connects the AI theme client's
 * reference-board callback to the conversation panel, and runs self-checks for the font picker,
 * reference boards and the web widget view. ActOnWidget builds a new immutable theme. When that
 * theme is the live one, it goes to the session and the desktop widget windows first, and then to
 * the preview and draft. ConfigureReferences shares the recentVisualReferences queue with the
 * client, so later requests see the references used recently. The check methods write PNG and JSON
 * results through SmokeOutput and throw when any expectation fails.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GlowDesktop.App.Services;
using GlowDesktop.App.Views;
using GlowDesktop.Core;

namespace GlowDesktop.App;
public partial class MainWindow : Window
{
    /// <summary>
    /// Does nothing while a generation is running, when there is no target theme, or when no widget
    /// has the id. The "scan" action only asks telemetry for a junk scan and leaves the theme
    /// unchanged.
    /// </summary>
    void ActOnWidget(string id, string action, bool desktop = false)
    {
        if (generation is not null) return;
        var target = desktop ? desktopTheme : current;
        if (target is null) return;
        var widget = target.Widgets.SingleOrDefault(w => w.Id == id);
        if (widget is null) return;
        if (action == "scan") { telemetry.RequestJunkScan(explicitDemand: true); return; }
        // Replaces only the matching widget, using the result of WidgetBehaviors.Act stamped with
        // the current UTC time.
        var theme = target with
        {
            Widgets = [.. target.Widgets.Select(w => w.Id == id
                ? WidgetBehaviors.Act(w, action, DateTimeOffset.UtcNow) : w)]
        };
        // This is record equality, so an action on the editor copy also reaches the live desktop
        // when the preview holds a theme equal to it.
        if (target == desktopTheme)
        {
            // The session is updated before desktopTheme is reassigned. If that call throws, the
            // status shows the message and neither the desktop nor the preview changes.
            try
            {
                session.UpdateActiveTheme(theme);
                desktopTheme = theme;
                foreach (var window in widgets) window.UpdateComposition(theme, telemetry);
            }
            catch (Exception ex) { Status(ex.Message, true); return; }
        }
        // The preview and draft follow editor actions. They follow desktop actions only when the
        // preview showed the same theme.
        if (!desktop || current == target)
        {
            current = theme;
            RenderPreview();
            SaveDraft();
        }
    }
    /// <summary>
    /// Opens the design editor on the first starter theme's clock widget and drives its controls by
    /// automation name. Searching "Fraunces" must narrow the list to at most four fonts that
    /// include it, without changing the design. Keeping the selection must then close the dialog
    /// with only the font changed.
    /// </summary>
    async Task CheckFontPicker()
    {
        var original = WebMigration.Ensure(StarterThemes.All[0]);
        var source = original.Widgets.First(w => w.Kind == "clock");
        var editor = new DesignEditorWindow(original, telemetry, source.Id) { Owner = this };
        try
        {
            // ShowDialog is queued on the dispatcher so this method can keep awaiting while the
            // modal loop runs. The 500 ms delay gives the editor time to build its visual tree
            // before controls are looked up.
            var dialog = Dispatcher.InvokeAsync(editor.ShowDialog);
            await Task.Delay(500);
            var controls = VisualDescendants(editor).ToArray();
            var search = controls.OfType<TextBox>().Single(c => AutomationProperties.GetName(c) == "Search font library");
            var picker = controls.OfType<ComboBox>().Single(c => AutomationProperties.GetName(c) == "Font family");
            search.Text = "Fraunces";
            if (picker.Items.Count > 4 || !picker.Items.Contains("Fraunces")
                || editor.Result.Widgets.First(w => w.Id == source.Id).Design?.Font != source.Design?.Font)
                throw new Exception("Font search changed the design or failed to filter.");
            picker.SelectedItem = "Fraunces";
            var button = controls.OfType<Button>().Single(b => b.Content as string == "Keep this design");
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Polls up to 50 times at 100 ms, which gives the dialog about five seconds to close
            // after the click.
            for (var i = 0; i < 50 && editor.IsVisible; i++) await Task.Delay(100);
            var chosen = editor.Result.Widgets.First(w => w.Id == source.Id);
            if (editor.IsVisible || chosen.Design?.Font != "Fraunces"
                || chosen.Kind != source.Kind || chosen.Behavior != source.Behavior)
                throw new Exception("Font selection did not apply while preserving function.");
            await dialog.Task;
        }
        finally { if (editor.IsVisible) editor.Close(); }
    }
    /// <summary>
    /// Gives the client the recent reference ids and a callback. The callback renders the board,
    /// records its references, and appends a card with a caption and an expandable, clickable
    /// preview to the conversation.
    /// </summary>
    void ConfigureReferences(AiThemeClient client)
    {
        client.RecentReferenceIds = [.. recentVisualReferences];
        client.BuildReferenceBoard = (references, ct) =>
        {
            ct.ThrowIfCancellationRequested();
            var (board, image) = ReferenceBoardRenderer.Build(references, ct);
            // Only the six most recently enqueued ids are kept. For example, after boards of three
            // and then five references, the first two of the eight ids are dropped.
            foreach (var reference in references) recentVisualReferences.Enqueue(reference.Id);
            while (recentVisualReferences.Count > 6) recentVisualReferences.Dequeue();
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "Visual inspiration · " + string.Join(" / ", references.Select(r => r.Title)),
                TextWrapping = TextWrapping.Wrap, Foreground = WallpaperRenderer.Brush("#DCD4CE"), FontSize = 12
            });
            var preview = new Image
            {
                Source = image, Stretch = Stretch.Uniform, MaxHeight = 300, Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Click to enlarge the design studies. Your wallpaper and saved choices guide the result."
            };
            preview.MouseLeftButtonUp += (_, _) =>
            {
                // The window is at most 1320 by 520 but stays 40 pixels inside the work area, and
                // it closes on Escape.
                var zoom = new Window
                {
                    Owner = this, Title = "Design studies · inspiration for this request",
                    Width = Math.Min(1320, SystemParameters.WorkArea.Width - 40),
                    Height = Math.Min(520, SystemParameters.WorkArea.Height - 40),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Background = WallpaperRenderer.Brush("#151719"),
                    Content = new Image { Source = image, Stretch = Stretch.Uniform, Margin = new(16) }
                };
                zoom.PreviewKeyDown += (_, key) => { if (key.Key == System.Windows.Input.Key.Escape) zoom.Close(); };
                zoom.Show();
            };
            panel.Children.Add(new Expander { Header = "View design studies", Content = preview, Margin = new(0, 8, 0, 0) });
            Conversation.Children.Add(new Border { Child = panel, Background = WallpaperRenderer.Brush("#2D2D2D"), CornerRadius = new(8), Padding = new(13), Margin = new(0, 0, 0, 10) });
            // Once the conversation holds more than 20 children, the oldest one is removed, one
            // for each card added.
            if (Conversation.Children.Count > 20) Conversation.Children.RemoveAt(0);
            ConversationScroll.ScrollToEnd();
            // Under the composition or customization test arguments, the board image and the
            // reference list are also written to the smoke output.
            if (arguments.Contains("--composition-test") || arguments.Contains("--customization-test"))
            {
                SaveImage(image, SmokeOutput("reference-board.png"));
                GlowDesktop.Core.AtomicFile.Write(SmokeOutput("references.json"), JsonSerializer.Serialize(references, ThemeCodec.Json));
            }
            // The board is built synchronously and returned as an already completed task.
            return Task.FromResult(board);
        };
    }
    async Task VisualReferenceCheck()
    {
        // Renders every reference in groups of three. Each board is saved under the name of its
        // first reference, and its ids and decoded PNG size are recorded.
        var chunks = VisualReferences.All.Chunk(3).ToArray();
        var reports = new List<object>();
        foreach (var chunk in chunks)
        {
            var (board, image) = ReferenceBoardRenderer.Build(chunk, CancellationToken.None);
            SaveImage(image, SmokeOutput($"{chunk[0].Id}-board.png"));
            // Drops a fixed 23-character prefix from the data URL and Base64-decodes the rest to
            // count the image bytes.
            reports.Add(new { board.ReferenceIds, PngBytes = Convert.FromBase64String(board.DataUrl[23..]).Length });
        }
        await Task.CompletedTask;
        GlowDesktop.Core.AtomicFile.Write(SmokeOutput("reference-result.json"), JsonSerializer.Serialize(new { Passed = true, Sources = VisualReferences.All.Count, Boards = reports }, ThemeCodec.Json));
    }
    /// <summary>
    /// Renders a note widget whose text contains image and script markup, then checks a series of
    /// conditions in order. The text must show literally, with no script run and no image loaded. A
    /// fetch must be blocked. Navigating to https, file and data URIs must leave Source unchanged.
    /// Host objects and dev tools must be off. Imported images must not be upscaled. The provider
    /// key must stay out of provider.json yet still read back.
    /// </summary>
    async Task SecurityCheck()
    {
        var web = new WebSpec("root", new Dictionary<string, WebNode>
        {
            ["root"] = WebMigration.Node("Layout", null, "text"),
            ["text"] = WebMigration.Node("Text", new { binding = "userText", size = "body" })
        });
        var widget = new WidgetSpec("security-note", "note", "Untrusted text", .10, .10, .65, .60,
            "<img src=https://example.invalid/secret onerror=window.pwned=true><script>window.pwned=true</script>",
            new WidgetDesign("auto", "none", "primary", "none", .80, 1, null,
                null, null, null, null, null, 18, 1, 20, true, "preset", null, web, null, 1, null),
            null, "", 0);
        current = WebScenes.Studio with { Widgets = [widget] };
        RenderPreview();
        // Exactly one buffered web widget view is expected in the preview.
        var view = PreviewCanvas.Children.OfType<Border>().Select(b => b.Child).OfType<BufferedWebWidgetView>().Single();
        if (!await view.Rendered.Task.WaitAsync(TimeSpan.FromSeconds(30))) throw new Exception(view.LastError);
        // Posts empty, array, null, numeric and wrongly typed messages to the host. The later
        // check requires LastError to still be null after them.
        await view.Core.ExecuteScriptAsync("[{},[],null,42,{type:42},{type:[]},{type:'runCommand'}].forEach(v=>window.chrome.webview.postMessage(v))");
        await Task.Delay(300);
        using (var dom = JsonDocument.Parse(await view.Core.ExecuteScriptAsync("({literal:document.body.innerText.includes('<script>'),executed:window.pwned===true,images:document.images.length})")))
            if (!dom.RootElement.GetProperty("literal").GetBoolean() || dom.RootElement.GetProperty("executed").GetBoolean()
                || dom.RootElement.GetProperty("images").GetInt32() != 0) throw new Exception("Literal markup was executed");
        await view.Core.ExecuteScriptAsync("window.networkProbe='pending';fetch('https://example.invalid/glowdesktop-security-probe').then(()=>window.networkProbe='escaped',()=>window.networkProbe='blocked')");
        await Task.Delay(300);
        // ExecuteScriptAsync returns JSON, so the string result includes its quotes.
        if (await view.Core.ExecuteScriptAsync("window.networkProbe") != "\"blocked\"") throw new Exception("CSP network escape");
        var original = view.Core.Source;
        foreach (var uri in new[] { "https://example.invalid/glowdesktop-security-probe", "file:///C:/GlowDesktop-nonexistent-security-probe.txt", "data:text/html,<script>window.pwned=true</script>" })
        {
            view.Core.Navigate(uri);
            await Task.Delay(150);
            if (view.Core.Source != original) throw new Exception("Navigation escape");
        }
        if (view.LastError != null || view.Core.Settings.AreHostObjectsAllowed || view.Core.Settings.AreDevToolsEnabled)
            throw new Exception("Browser protocol/isolation failed");
        var sizes = new List<object>();
        // One tall and one wide transparent PNG check that import never enlarges either extreme
        // aspect ratio.
        foreach (var (w, h) in new[] { (16, 2048), (2048, 16) })
        {
            var image = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, new byte[w * h * 4], w * 4);
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(image));
            using var stream = new MemoryStream(); encoder.Save(stream); stream.Position = 0;
            var imported = WallpaperAssets.Load(WallpaperAssets.Import(stream, false));
            if (imported.PixelWidth > w || imported.PixelHeight > h) throw new Exception("Image was upscaled");
            sizes.Add(new { ImportedW = w, ImportedH = h, StoredW = imported.PixelWidth, StoredH = imported.PixelHeight });
        }
        var settings = new SettingsStore(dataDirectory);
        settings.Save(new AiSettings("https://example.com/v1", "test", true, true, false, true, true), "test-only-not-a-real-api-secret");
        // Passes only when the key text is absent from provider.json and SettingsStore.ReadKey
        // returns it from the loaded settings.
        if (File.ReadAllText(Path.Combine(dataDirectory, "provider.json")).Contains("test-only-not-a-real-api-secret")
            || SettingsStore.ReadKey(settings.Load()) != "test-only-not-a-real-api-secret")
            throw new Exception("Credential protection failed");
        SaveImage(await view.CaptureAsync(), SmokeOutput("literal-text.png"));
        File.WriteAllText(SmokeOutput("security.json"), JsonSerializer.Serialize(new
        { Passed = true, LiteralTextRendered = true, DomAndJsObjectSeparated = true, NetworkEscapeBlocked = true,
            NavigationEscapeBlocked = true, HostObjectsDisabled = true, DevToolsDisabled = true, ImageSizes = sizes }, ThemeCodec.Json));
    }
}
