/*
 * Handles widget and wallpaper-photo editing in the main window, plus two scripted checks that
 * drive the same UI. Each user edit builds a new `current` manifest with `with` expressions, calls
 * RememberPreview before assigning it, then calls RenderPreview and SaveDraft. The `generation`
 * CancellationTokenSource doubles as a busy flag. Most handlers return early while it is non-null,
 * and the photo search and AI redesign paths create it, show CancelButton, and dispose and null it
 * in `finally`. EditorCheck and SurpriseCheck load the saved draft, copy its image asset into the
 * wallpaper folder, drive the UI, and write their results through SmokeOutput.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Linq;
using System.Collections.Generic;
using GlowDesktop.Core;
using GlowDesktop.App.Services;
using GlowDesktop.App.Views;

namespace GlowDesktop.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loads the draft into `current`, renders and captures the studio, then opens the design
    /// editor on the draft's first clock widget and records the result of its interaction checks.
    /// </summary>
    private async Task EditorCheck()
    {
        var directory = ProductData.DirectoryPath;
        // The draft is read with a 65536 limit passed to ReadBounded. The parsed manifest replaces
        // whatever `current` held.
        current = ThemeCodec.Parse(AtomicFile.ReadBounded(ProductData.DraftPath(directory), 65536));
        if (current.Wallpaper.ImageAsset is { } image)
        {
            Directory.CreateDirectory(WallpaperAssets.DirectoryPath);
            // File.Copy without an overwrite argument throws IOException when a file of that name
            // already exists in the wallpaper folder.
            File.Copy(Path.Combine(directory, "images", image + ".png"), Path.Combine(WallpaperAssets.DirectoryPath, image + ".png"));
        }
        await FontCatalog.EnsureAvailableAsync(current);
        RenderPreview();
        await Task.Delay(1000);
        CaptureStudio("studio");
        // First throws InvalidOperationException when the draft has no widget of kind "clock", so
        // the check needs one in the draft.
        var editor = new DesignEditorWindow(current, telemetry, current.Widgets.First(w => w.Kind == "clock").Id) { Owner = this };
        try
        {
            // ShowDialog blocks until the dialog closes, so it is queued on the dispatcher and
            // this method keeps running. The 500 ms delay gives the dialog time to appear before
            // its interactions are checked.
            var dialog = Dispatcher.InvokeAsync(() => editor.ShowDialog());
            await Task.Delay(500);
            var result = await editor.CheckInteractions(name => CaptureSurface(editor, name));
            File.WriteAllText(SmokeOutput("editor-check.json"), JsonSerializer.Serialize(result, ThemeCodec.Json));
            // Setting DialogResult closes the modal dialog, which lets the queued ShowDialog
            // finish so `dialog` can be awaited.
            editor.DialogResult = false;
            await dialog;
        }
        finally
        {
            // Closes the editor when an exception left it open; after a normal run it is already
            // hidden.
            if (editor.IsVisible) editor.Close();
        }
    }

    /// <summary>
    /// Runs "Surprise me" on the draft, or loads a replayed manifest, then shows the studio, waits
    /// for the web widgets to render, captures the screen and writes the resulting manifest.
    /// </summary>
    private async Task SurpriseCheck()
    {
        var directory = ProductData.DirectoryPath;
        current = ThemeCodec.Parse(AtomicFile.ReadBounded(ProductData.DraftPath(directory), 65536));
        if (current.Wallpaper.ImageAsset is { } image)
        {
            Directory.CreateDirectory(WallpaperAssets.DirectoryPath);
            File.Copy(Path.Combine(directory, "images", image + ".png"), Path.Combine(WallpaperAssets.DirectoryPath, image + ".png"));
        }
        // "--replay" must be followed by a path; if it is the last argument,
        // `arguments[replayIndex + 1]` throws IndexOutOfRangeException.
        var replayIndex = Array.IndexOf(arguments, "--replay");
        if (replayIndex >= 0) current = ThemeCodec.Parse(AtomicFile.ReadBounded(arguments[replayIndex + 1], 65536));
        else
        {
            diagnosticSettings = new SettingsStore(directory).Load();
            await FontCatalog.EnsureAvailableAsync(current);
            RenderPreview();
            var wallpaper = current.Wallpaper;
            var original = current;
            // Selects the first widget so the check can confirm that the surprise clears the
            // selection.
            SelectWidget(current.Widgets[0].Id);
            await SurprisePreview(SurpriseButton, new RoutedEventArgs());
            // A successful surprise assigns a new manifest instance, so an unchanged reference
            // means no preview was made; the status text is included to show why.
            if (ReferenceEquals(current, original)) throw new Exception("Surprise me did not produce a preview: " + StatusText.Text);
            // The wallpaper must compare equal to the one saved before the surprise, no widget may
            // stay selected, and CreateMode must end up checked.
            if (current.Wallpaper != wallpaper || selectedWidgetId is not null || CreateMode.IsChecked != true) throw new Exception("Surprise me failed wallpaper/scope preservation");
        }
        await FontCatalog.EnsureAvailableAsync(current);
        WindowState = WindowState.Normal;
        ((UIElement)Content).Visibility = Visibility.Visible;
        ShowStudio();
        RenderPreview();
        foreach (var view in PreviewCanvas.Children.OfType<Border>().Select(b => b.Child).OfType<IWebWidgetView>())
        {
            // WaitAsync throws TimeoutException after 30 seconds. A completed result of false
            // throws with the view's LastError.
            if (!await view.Rendered.Task.WaitAsync(TimeSpan.FromSeconds(30))) throw new Exception(view.LastError);
        }
        await Task.Delay(800);
        CaptureStudio("surprise");
        File.WriteAllText(SmokeOutput("surprise-result.json"), ThemeCodec.Serialize(current));
    }

    private void AddWidget_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        foreach (var type in WidgetBehaviors.Types.Where(t => t != "none"))
        {
            // "junk" gets a fixed label; other types are capitalised, so "clock" becomes "Clock".
            var item = new MenuItem { Header = type == "junk" ? "Junk estimate (read-only)" : char.ToUpperInvariant(type[0]) + type[1..] };
            item.Click += (_, _) =>
            {
                // Checked at click time, because a generation may have started after the menu
                // opened.
                if (generation is not null) return;
                try
                {
                    // The add runs before RememberPreview, so an add rejected with
                    // InvalidDataException leaves both `current` and the remembered preview
                    // untouched.
                    var updated = WidgetFactory.Add(current, type, DateTimeOffset.UtcNow);
                    RememberPreview();
                    current = updated;
                    // Selects the last widget in the updated list as the new one.
                    selectedWidgetId = current.Widgets[^1].Id;
                    RenderPreview(); SaveDraft(); RefreshActions();
                    Status("Widget added. Open Function settings to choose your target, duration or values.", false);
                }
                catch (InvalidDataException ex) { Status(ex.Message, true); }
            };
            menu.Items.Add(item);
        }
        menu.PlacementTarget = AddWidgetButton;
        menu.IsOpen = true;
    }

    private void FunctionSettings_Click(object sender, RoutedEventArgs e)
    {
        if (generation is not null || selectedWidgetId is null) return;
        // Single throws if the selected id is missing from the widgets or appears more than once.
        var widget = current.Widgets.Single(w => w.Id == selectedWidgetId);
        var dialog = new BehaviorEditorWindow(widget) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            RememberPreview();
            // Swaps in the edited widget by id and keeps the list order.
            current = current with { Widgets = current.Widgets.Select(w => w.Id == widget.Id ? dialog.Result : w).ToList() };
            RenderPreview(); SaveDraft();
            Status("Widget function updated in preview. Apply when ready.", false);
        }
    }

    private void RefreshFeatureControls()
    {
        var selected = current.Widgets.SingleOrDefault(w => w.Id == selectedWidgetId);
        ClearSelectionButton.Visibility = selected is null ? Visibility.Collapsed : Visibility.Visible;
        ClearSelectionButton.IsEnabled = generation is null;
        WallpaperThumb.Source = WallpaperImage.Source;
        // An image with no credit shows "Your image is selected", an image with a credit shows
        // "Photo selected", and any other pattern shows "Choose your own image".
        WallpaperStatus.Text = current.Wallpaper.Pattern == "image" ? current.Wallpaper.Credit is null ? "Your image is selected" : "Photo selected" : "Choose your own image";
        SelectedActions.Visibility = selected is null ? Visibility.Collapsed : Visibility.Visible;
        RedesignButton.IsEnabled = generation is null;
        // Enabled only when idle and a widget is selected, and either its resolved behavior type
        // is not "none" or its kind is countdown, junk or utility.
        FunctionSettingsButton.IsEnabled = generation is null && selected is not null && (WidgetBehaviors.Resolve(selected).Type != "none" || selected.Kind is "countdown" or "junk" or "utility");
        WidgetActions.Children.Clear();
        if (selected is not null)
            foreach (var (label, action) in WidgetBehaviors.Actions(selected))
            {
                var button = new Button { Content = label, FontSize = 11, Padding = new Thickness(9, 6, 9, 6), Margin = new Thickness(0, 5, 7, 0), IsEnabled = generation is null };
                // Each button captures the widget id and its action and runs it against the
                // preview, not the desktop.
                button.Click += (_, _) => ActOnWidget(selected.Id, action, desktop: false);
                WidgetActions.Children.Add(button);
            }
        PhotoCreditPanel.Visibility = current.Wallpaper.Credit is null ? Visibility.Collapsed : Visibility.Visible;
        PhotoAdjustments.Visibility = current.Wallpaper.Pattern == "image" ? Visibility.Visible : Visibility.Collapsed;
        // One chained assignment applies the same idle-only enabled state to both panels.
        SelectedActions.IsEnabled = PhotoAdjustments.IsEnabled = generation is null;
        // Joins title, creator and upper-cased license with middle dots, for example "Lake · Ann ·
        // CC-BY · cropped/dimmed for desktop".
        PhotoCreditText.Text = current.Wallpaper.Credit is { } c ? $"{c.Title} · {c.Creator} · {c.License.ToUpperInvariant()} · cropped/dimmed for desktop" : "";
        NextPhotoButton.Visibility = current.Wallpaper.SearchQuery is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ClearSelection_Click(object sender, RoutedEventArgs e) { if (generation is null) SelectWidget(null); }

    private async void FindPhoto_Click(object sender, RoutedEventArgs e)
    {
        if (generation is not null) return;
        // The prompt is prefilled with the last search, or with a default phrase. A null answer
        // (dialog closed without text) starts no search.
        if (AskText("Find a photo", "Search real landscape photography", "Search words go to Openverse, Wikimedia Commons and Wikipedia. Photos download from their listed hosts; credit stays with your theme.",
            current.Wallpaper.SearchQuery ?? "misty pine forest", 160, "Find a wallpaper") is { } query) await SearchPhotoPreview(query, false);
    }

    /// <summary>A small dialog asking for one line of text; null when closed without a non-blank answer.</summary>
    private string? AskText(string title, string heading, string? note, string text, int maxLength, string action)
    {
        var panel = new StackPanel { Margin = new Thickness(24) };
        var input = new TextBox { Text = text, MaxLength = maxLength, Margin = new Thickness(0, 12, 0, 12) };
        panel.Children.Add(new TextBlock { Text = heading, FontSize = 18 });
        panel.Children.Add(input);
        if (note is not null) panel.Children.Add(new TextBlock { Text = note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) });
        var button = new Button { Content = action, IsDefault = true };
        panel.Children.Add(button);
        var dialog = new Window { Owner = this, Title = title, Width = 470, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel, Background = WallpaperRenderer.Brush("#181818"), Foreground = WallpaperRenderer.Brush("#F2F2F2") };
        // Blank input leaves the dialog open. IsDefault makes Enter trigger the same click.
        button.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(input.Text)) dialog.DialogResult = true; };
        return dialog.ShowDialog() == true ? input.Text.Trim() : null;
    }

    private async void NextPhoto_Click(object sender, RoutedEventArgs e)
    {
        // Shown only when a search query exists; `next` asks ResolvePhoto for a different result
        // of the same query.
        if (current.Wallpaper.SearchQuery is { } query) await SearchPhotoPreview(query, true);
    }

    private async Task SearchPhotoPreview(string query, bool next)
    {
        if (generation is not null) return;
        try
        {
            generation = new CancellationTokenSource(); RefreshActions(); CancelButton.Visibility = Visibility.Visible;
            // ImageDim is kept when the wallpaper is already an image. Otherwise it is .25 in dark
            // mode and 0 in any other mode, so a light theme switching from a pattern gets 0.
            var candidate = current with { Wallpaper = current.Wallpaper with { Pattern = "photo", SearchQuery = query, ImageDim = current.Wallpaper.Pattern == "image" ? current.Wallpaper.ImageDim : current.Mode == "dark" ? .25 : 0 } };
            var resolved = await ResolvePhoto(candidate, generation.Token, next);
            // Cancellation is checked again after the await, so a cancel that arrives as the photo
            // resolves still leaves the preview unchanged.
            generation.Token.ThrowIfCancellationRequested();
            // Resources are ensured before the preview is remembered and replaced, so a failure
            // here changes nothing.
            EnsureResources(resolved);
            RememberPreview();
            current = resolved;
            RenderPreview();
            SaveDraft();
            // A fallback sets photoWarning, and the status is then shown as an error.
            Status(photoWarning ?? "Photo ready. Preview it, choose another, or apply to your desktop.", photoWarning is not null);
        }
        catch (OperationCanceledException) { Status("Photo request canceled or timed out. Your preview is unchanged.", false); }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or JsonException or InvalidOperationException or KeyNotFoundException) { Status(ex.Message, true); }
        finally { generation?.Dispose(); generation = null; CancelButton.Visibility = Visibility.Collapsed; RefreshActions(); }
    }

    /// <summary>
    /// On listed network, IO or data errors, returns the candidate with the current wallpaper in
    /// place of the searched one, keeping only the search query. Cancellation through `ct` still
    /// propagates to the caller.
    /// </summary>
    private async Task<ThemeManifest> ResolvePhoto(ThemeManifest candidate, CancellationToken ct, bool next = false)
    {
        // Reset on each call, so a warning from an earlier search does not leak into this one.
        photoWarning = null;
        try { return await ResolvePhotoCore(candidate, ct, next); }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or JsonException or OperationCanceledException)
        {
            // Rethrows when the caller canceled. An OperationCanceledException from another token,
            // such as an HTTP timeout, falls through to the fallback.
            ct.ThrowIfCancellationRequested();
            if (liveTest) File.WriteAllText(SmokeOutput("photo-error.txt"), ex.ToString());
            photoWarning = "Wallpaper search/download was unavailable. Your previous wallpaper was kept; the widget edits are still available.";
            Status(photoWarning, true);
            // The candidate's query wins, falling back to the current query, so "Next photo" stays
            // available after a failed search.
            return candidate with { Wallpaper = current.Wallpaper with { SearchQuery = candidate.Wallpaper.SearchQuery ?? current.Wallpaper.SearchQuery } };
        }
    }

    private void PhotoSource_Click(object sender, RoutedEventArgs e) => OpenCredit(current.Wallpaper.Credit?.SourceUrl);
    private void PhotoLicense_Click(object sender, RoutedEventArgs e) => OpenCredit(current.Wallpaper.Credit?.LicenseUrl);

    private void PhotoDim_Click(object sender, RoutedEventArgs e)
    {
        if (generation is not null || current.Wallpaper.Pattern != "image") return;
        // A button tagged "lighter" lowers the dim by .10, and any other sender raises it. The
        // clamp keeps it within 0 to .9, so .85 raised becomes .9.
        var delta = (sender as Button)?.Tag as string == "lighter" ? -.10 : .10;
        RememberPreview();
        current = current with { Wallpaper = current.Wallpaper with { ImageDim = Math.Clamp(current.Wallpaper.ImageDim + delta, 0, .9) } };
        RenderPreview(); SaveDraft();
    }

    private void RemoveSelected_Click(object sender, RoutedEventArgs e)
    {
        if (generation is not null || selectedWidgetId is null) return;
        // A theme must always keep at least one widget.
        if (current.Widgets.Count <= 1) { Status("Keep at least one widget in a theme.", false); return; }
        RememberPreview();
        current = current with { Widgets = current.Widgets.Where(w => w.Id != selectedWidgetId).ToList() };
        // The selection is cleared because the selected widget no longer exists.
        selectedWidgetId = null; RenderPreview(); SaveDraft(); RefreshActions();
        Status("Removed from preview. Apply when ready.", false);
    }

    private void OpenCredit(string? url)
    {
        if (url is null) return;
        // Opens the URI returned by PhotoSearch.PublicUrl through the shell. The listed failures
        // become an error status.
        try { Process.Start(new ProcessStartInfo(PhotoSearch.PublicUrl(url).AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or InvalidDataException) { Status(ex.Message, true); }
    }

    private async void Redesign_Click(object sender, RoutedEventArgs e)
    {
        if (generation is not null || selectedWidgetId is null) return;
        try
        {
            // With no key or a blank model, the settings dialog opens instead of starting a
            // redesign.
            var stored = settings.Load();
            var key = SettingsStore.ReadKey(stored);
            if (string.IsNullOrEmpty(key) || string.IsNullOrWhiteSpace(stored.Ai.Model))
            {
                Settings_Click(sender, e);
                Status("Add your API model and key to redesign with AI.", false);
                return;
            }
            await RedesignSelectedAsync(new AiThemeClient(http), stored.Ai, key);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or System.Security.Cryptography.CryptographicException) { Status(ex.Message, true); }
    }

    /// <summary>
    /// Replaces the selected widget's design using the AI client, optionally verifying a web
    /// design, and records a layout fingerprint per widget so later requests can use the history.
    /// </summary>
    private async Task RedesignSelectedAsync(AiThemeClient client, AiSettings config, string key, bool preferWeb = true)
    {
        if (generation is not null || selectedWidgetId is null) return;
        var id = selectedWidgetId;
        var before = current;
        // Creates the widget's history list on its first redesign. The list is shared across calls
        // through redesignHistory.
        if (!redesignHistory.TryGetValue(id, out var history)) redesignHistory[id] = history = [];
        try
        {
            generation = new CancellationTokenSource(); RefreshActions();
            RedesignButton.Content = "Designing…";
            CancelButton.Visibility = Visibility.Visible;
            Status($"AI is composing a new design for “{before.Widgets.Single(w => w.Id == id).Title}”…", false);
            // The web path is used only when preferred and the catalog supports the widget.
            var useWeb = preferWeb && WebCatalog.Supports(before.Widgets.Single(w => w.Id == id));
            // A phase text starting with "Planning" sets the button to "Planning…"; any other
            // phase sets "Crafting…".
            Action<string> report = phase => { Status(phase, false); RedesignButton.Content = phase.StartsWith("Planning") ? "Planning…" : "Crafting…"; };
            ConfigureReferences(client);
            var redesigned = useWeb
                ? await client.RedesignWebAsync(config, key, before, id, generation.Token, history, report,
                    WallpaperAnalysis.Read(before, AiThemeClient.CanSendWallpaper(config)))
                : await client.RedesignAsync(config, key, before, id, generation.Token, history, report);
            // Only under "--customization-test", records which reference images and ids the client
            // last sent.
            if (arguments.Contains("--customization-test")) AtomicFile.Write(SmokeOutput("reference-delivery.json"), JsonSerializer.Serialize(new { sent = client.LastReferenceImagesSent, ids = client.LastVisualReferences.Select(r => r.Id) }, ThemeCodec.Json));
            generation.Token.ThrowIfCancellationRequested();
            EnsureResources(redesigned);
            if (useWeb)
            {
                report("Checking the rendered composition");
                // The web design is checked against its rendered result and may be replaced by a
                // repaired version before it is committed.
                redesigned = await VerifyOrRepairWeb(redesigned, before, config, key, generation.Token);
            }
            generation.Token.ThrowIfCancellationRequested();
            RememberPreview();
            current = redesigned;
            var replacement = redesigned.Widgets.Single(w => w.Id == id).Design;
            history.Add(replacement.Web is { } web ? WebCatalog.LayoutFingerprint(web) : AiRedesign.Fingerprint(replacement.Layers));
            // Keeps the 12 most recent fingerprints by dropping the oldest.
            if (history.Count > 12) history.RemoveAt(0);
            RenderPreview(); SaveDraft();
            UiMotion.Reveal(PreviewCanvas);
            AddMessage("AI REDESIGN", "New composition ready. Your function, content, colors and font are preserved. Use Previous design to undo.", true);
            Status("AI redesign ready. Preview it, redesign again, or apply to desktop.", false);
        }
        catch (OperationCanceledException) { Status("Redesign canceled or timed out. Your widget is unchanged.", false); }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or JsonException or InvalidOperationException or FormatException) { ReportDesignFailure(ex, "REDESIGN PAUSED"); }
        finally { generation?.Dispose(); generation = null; RedesignButton.Content = "✧  Redesign with AI"; CancelButton.Visibility = Visibility.Collapsed; RefreshActions(); }
    }
}
