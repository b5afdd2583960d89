/*
 * Drives the studio side of the main window. It draws the current theme into a preview canvas
 * scaled to 1600 by 900 and puts that theme on the real desktop as a wallpaper image plus one
 * window per widget. It keeps the preview, the widget windows and the session in step as widgets
 * are moved, removed, undone or reset. Three theme references are shared: current is what the
 * preview shows, desktopTheme is what the desktop shows, and lastPreviewTheme is what the canvas
 * was last built from. Whether a generation is running decides the state of nearly every command.
 */
using GlowDesktop.App.Services;
using GlowDesktop.App.Views;
using GlowDesktop.Core;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GlowDesktop.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// Rebuilds the preview from current. If current is the same instance the canvas was last
        /// built from, only the selection outline, badge and feature controls are refreshed.
        /// Otherwise stale children are removed, but each web widget border whose widget still
        /// exists is kept and updated in place rather than recreated.
        /// </summary>
        private void RenderPreview()
        {
            if (!WidgetSurface.NativeDiagnostic)
            {
                // Themes with any widget that lacks a web design are first passed through
                // WebMigration.Ensure, and its result replaces current before anything is drawn.
                if (current.Widgets.Any(w => w.Design?.Web is null)) current = WebMigration.Ensure(current);
            }
            // A selection whose widget no longer exists is dropped, so the combo index below falls
            // back to the whole-desktop entry.
            if (!current.Widgets.Any(w => w.Id == selectedWidgetId)) selectedWidgetId = null;
            // The flag is raised only while EditTarget is refilled and reselected, so code
            // watching that combo box can tell these programmatic changes from user choices.
            synchronizingSelection = true;
            EditTarget.Items.Clear();
            // Entry 0 stands for the whole desktop and has an empty tag. Widgets follow in list
            // order, so widget i sits at combo index i + 1.
            EditTarget.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Whole desktop", Tag = "" });
            foreach (var widget in current.Widgets) EditTarget.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = widget.Title + " · " + widget.Kind, Tag = widget.Id });
            // FindIndex is zero-based, so adding one skips the whole-desktop entry; a selected
            // third widget gives 2 + 1 = 3.
            EditTarget.SelectedIndex = selectedWidgetId is null ? 0 : current.Widgets.FindIndex(w => w.Id == selectedWidgetId) + 1;
            synchronizingSelection = false;
            // This is a reference check, not a value check. Any edit made with a with-expression
            // yields a new instance and forces the full rebuild below.
            if (ReferenceEquals(lastPreviewTheme, current))
            {
                // ToList takes a snapshot of the outlines, because Children cannot be modified
                // while it is being enumerated.
                foreach (var selection in PreviewCanvas.Children.OfType<Border>().Where(b => b.Tag as string == "selection").ToList()) PreviewCanvas.Children.Remove(selection);
                var selected = current.Widgets.FirstOrDefault(w => w.Id == selectedWidgetId);
                if (selected is not null) AddSelectionOutline(selected);
                PreviewBadge.Text = desktopTheme == current ? "Applied to desktop" : "Preview only";
                RefreshFeatureControls();
                return;
            }
            lastPreviewTheme = current;
            // Maps each existing web widget border by widget id so it can be reused. ToDictionary
            // throws if two borders report the same id.
            var existingWebBorders = PreviewCanvas.Children.OfType<Border>().Where(b => b.Child is IWebWidgetView).ToDictionary(b => ((IWebWidgetView)b.Child!).WidgetId);
            foreach (UIElement child in PreviewCanvas.Children.Cast<UIElement>().Where(c => !ReferenceEquals(c, WallpaperImage)).ToList())
            {
                // Keeps a web border only while a widget with that id still has a web design;
                // every other child except the wallpaper image is removed.
                if (child is Border border && border.Child is IWebWidgetView web && current.Widgets.Any(w => w.Id == web.WidgetId && w.Design?.Web is not null)) continue;
                PreviewCanvas.Children.Remove(child);
            }
            WallpaperImage.Source = WallpaperRenderer.Preview(current);
            foreach (var spec in current.Widgets)
            {
                FrameworkElement surface; Border border;
                // A reused border keeps the click and key handlers it got when it was created.
                // Only its view is given the new spec and theme.
                if (spec.Design?.Web is not null && existingWebBorders.TryGetValue(spec.Id, out Border? reusable))
                {
                    border = reusable;
                    ((IWebWidgetView)reusable.Child!).Update(spec, current);
                    surface = reusable.Child as FrameworkElement ?? throw new InvalidOperationException("Missing widget surface.");
                }
                else
                {
                    surface = WidgetSurface.Create(spec, current, telemetry, true);
                    // The transparent, focusable border makes the whole widget area clickable and
                    // lets it take keyboard focus.
                    border = new Border { Child = surface, Background = System.Windows.Media.Brushes.Transparent, Focusable = true, Cursor = Cursors.Hand, ToolTip = spec.Title + " · Click to select for AI · Double-click to customize" };
                    // Clicks are ignored while a generation runs. A double-click opens the
                    // customizer and a single click selects the widget; marking the event handled
                    // stops it from reaching the canvas.
                    border.MouseLeftButtonDown += (_, e) => { if (generation is not null) return; e.Handled = true; if (e.ClickCount == 2) OpenCustomizer(spec.Id); else SelectWidget(spec.Id); };
                    border.KeyDown += (_, e) => { if (e.Key == Key.Enter) SelectWidget(spec.Id); };
                    PreviewCanvas.Children.Add(border);
                }
                // Widget geometry is stored as fractions of the screen and mapped onto the 1600 by
                // 900 canvas; a width of 0.25 becomes 400 and an X of 0.5 puts the left edge at
                // 800.
                surface.Width = border.Width = spec.Width * 1600;
                surface.Height = border.Height = spec.Height * 900;
                // The tooltip and automation name are set again on every pass so that reused
                // borders follow a renamed widget.
                border.ToolTip = spec.Title + " · Click to select for AI · Double-click to customize";
                System.Windows.Automation.AutomationProperties.SetName(border, "Select " + spec.Title + " for AI editing");
                Canvas.SetLeft(border, spec.X * 1600);
                Canvas.SetTop(border, spec.Y * 900);
                // Z order follows list position starting at 1, which places widgets above children
                // left at the default 0, such as the wallpaper image.
                Canvas.SetZIndex(border, current.Widgets.IndexOf(spec) + 1);
                if (spec.Id == selectedWidgetId) AddSelectionOutline(spec);
            }
            ThemeName.Text = current.Name;
            ThemeMeta.Text = $"{current.Widgets.Count} instruments  ·  {current.Mode}  ·  {current.Wallpaper.Pattern} scene";
            // A theme with an Origin gets a credit line with the creator name and theme id added
            // to its description.
            ThemeDescription.Text = current.Description + (current.Origin is null ? "" : "\nCommunity original by " + current.Origin.CreatorName + " · https://themes.example/themes/" + current.Origin.ThemeId);
            PaletteChips.Children.Clear();
            foreach (var swatch in new[] { current.Palette.Accent, current.Palette.Secondary, current.Palette.Surface, current.Palette.Background })
            {
                PaletteChips.Children.Add(new Border { Width = 20, Height = 20, CornerRadius = new CornerRadius(10), Background = WallpaperRenderer.Brush(swatch), BorderBrush = WallpaperRenderer.Brush("#858585"), BorderThickness = new Thickness(1), Margin = new Thickness(5, 0, 0, 0), ToolTip = swatch });
            }
            PreviewBadge.Text = desktopTheme == current ? "Applied to desktop" : "Preview only";
            PreviewUndoButton.IsEnabled = previewHistory.Count > 0 && generation is null;
            RefreshFeatureControls();
        }

        /// <summary>
        /// Draws the orange selection frame with the same 1600 by 900 mapping as the widget
        /// borders, so it sits exactly over the widget. Z index 100 keeps it above widget borders,
        /// which get list index + 1. It is excluded from hit testing so clicks reach the widget
        /// underneath, and its "selection" tag is how RenderPreview finds and removes it.
        /// </summary>
        private void AddSelectionOutline(WidgetSpec spec)
        {
            var outline = new Border
            {
                Tag = "selection", Width = spec.Width * 1600, Height = spec.Height * 900, BorderBrush = WallpaperRenderer.Brush("#FF922E"), BorderThickness = new Thickness(3), CornerRadius = new CornerRadius(8), IsHitTestVisible = false
            };
            Canvas.SetLeft(outline, spec.X * 1600); Canvas.SetTop(outline, spec.Y * 900); Canvas.SetZIndex(outline, 100); PreviewCanvas.Children.Add(outline);
        }

        /// <summary>
        /// Saves the wallpaper image under the data directory, hands it to the session and then
        /// opens the widget windows. If opening the windows fails, the session is undone and the
        /// previous theme's windows are reopened before the error is rethrown to the outer catch.
        /// desktopTheme changes only after every step has succeeded.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            var previousTheme = desktopTheme;
            try
            {
                Status("Saving a recovery snapshot and preparing your desktop…");
                var wallpaper = WallpaperRenderer.Save(current, Path.Combine(dataDirectory, "wallpapers"));
                session.Apply(current, wallpaper);
                try { ShowWidgets(current); }
                catch { session.Undo(); ShowWidgets(previousTheme); throw; }
                desktopTheme = current;
                PreviewBadge.Text = "Applied to desktop";
                Status("Applied. Minimize the studio to see your desktop. Undo is ready.");
            }
            catch (Exception ex) { Status(ex.Message, true); }
            // Runs after both success and failure, so button states always match the outcome.
            RefreshActions();
        }

        /// <summary>
        /// Closes every existing widget window and opens one per widget of the given theme; a null
        /// theme just leaves the desktop with no widgets. Each window's events are routed back into
        /// this class. The lock is applied after Show, and windows stay locked unless UnlockBox is
        /// checked.
        /// </summary>
        private void ShowWidgets(ThemeManifest? theme)
        {
            CloseWidgets();
            if (theme is null) return;
            foreach (WidgetSpec spec in theme.Widgets)
            {
                var window = new WidgetWindow(spec, theme, telemetry);
                window.LayoutEdited += WidgetEdited;
                window.Removed += RemoveWidget;
                window.Selected += DesktopWidgetSelected;
                // Selects the widget before calling Redesign_Click, so the redesign targets that
                // widget.
                window.RedesignRequested += w => { DesktopWidgetSelected(w); Redesign_Click(this, new RoutedEventArgs()); };
                window.ActionRequested += (w, action) => ActOnWidget(w.WidgetId, action, true);
                widgets.Add(window);
                window.Show();
                window.SetLocked(UnlockBox.IsChecked != true);
            }
        }

        private void CloseWidgets()
        {
            foreach (WidgetWindow widget in widgets) widget.Close();
            widgets.Clear();
        }

        /// <summary>
        /// Turns the moved or resized window's pixel bounds back into fractions of the work area
        /// and normalizes the result. With a work area at left 0 and 1920 wide, a window at left
        /// 960 and 480 wide gives X 0.5 and Width 0.25. The session, the window and the preview are
        /// then brought in line, and a draft is saved.
        /// </summary>
        private void WidgetEdited(WidgetWindow window)
        {
            if (desktopTheme is null) return;
            var area = System.Windows.SystemParameters.WorkArea;
            desktopTheme = desktopTheme with
            {
                Widgets = desktopTheme.Widgets.Select(w => w.Id != window.WidgetId ? w : WidgetFactory.Normalize(w with
                {
                    X = (window.Left - area.Left) / area.Width,
                    Y = (window.Top - area.Top) / area.Height,
                    Width = window.Width / area.Width,
                    Height = window.Height / area.Height
                })).ToList()
            };
            session.UpdateActiveTheme(desktopTheme);
            window.UpdateComposition(desktopTheme, telemetry);
            // The preview now shows the desktop theme. Because it is a new instance, RenderPreview
            // does a full rebuild.
            current = desktopTheme;
            RenderPreview();
            SaveDraft();
            Status("Layout updated. Save theme to keep this arrangement.");
        }

        private void RemoveWidget(WidgetWindow window)
        {
            if (desktopTheme is null) return;
            // A theme must keep at least one widget, so removing the last one is refused with a
            // message.
            if (desktopTheme.Widgets.Count <= 1) { Status("Keep at least one widget in a theme."); return; }
            desktopTheme = desktopTheme with { Widgets = desktopTheme.Widgets.Where(w => w.Id != window.WidgetId).ToList() };
            session.UpdateActiveTheme(desktopTheme);
            widgets.Remove(window);
            window.Close();
            current = desktopTheme;
            RenderPreview();
            Status("Widget removed. Save theme to keep this layout.");
        }

        /// <summary>
        /// The session returns the earlier theme, or null when there is none. Null closes all
        /// widget windows and leaves current, and so the preview, as it was.
        /// </summary>
        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var restored = session.Undo();
                desktopTheme = restored;
                ShowWidgets(restored);
                if (restored is not null) current = restored;
                RenderPreview();
                Status("Restored the previous desktop.");
            }
            catch (Exception ex) { Status(ex.Message, true); }
            RefreshActions();
        }

        /// <summary>
        /// Restores the desktop from before the session, closes all widget windows and clears
        /// recoveryBlocked so that RefreshActions can enable Apply again. current is untouched, so
        /// the preview keeps showing the working theme.
        /// </summary>
        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                session.Reset();
                CloseWidgets();
                desktopTheme = null;
                recoveryBlocked = false;
                RenderPreview();
                Status("Restored the desktop from before this Glow Desktop session.");
            }
            catch (Exception ex) { Status(ex.Message, true); }
            RefreshActions();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Saves current, the previewed theme, which may differ from the one on the desktop.
            try { library.Save(current); Status("Saved “" + current.Name + "” to your local collection."); }
            catch (Exception ex) { Status(ex.Message, true); }
        }

        /// <summary>
        /// Keyboard shortcuts: Ctrl+Shift+U shares, and the others need Ctrl alone. Ctrl+Enter
        /// generates, Ctrl+R redesigns the selected widget, and Ctrl+0 to Ctrl+8 pick an edit
        /// target. The handler is async so that it can await the generation.
        /// </summary>
        private async void Studio_KeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.U)
            {
                e.Handled = true;
                ShareCommunity_Click(this, new RoutedEventArgs());
                return;
            }
            if (Keyboard.Modifiers != ModifierKeys.Control) return;
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                await GenerateAsync(sender, new RoutedEventArgs(), false);
            }
            else if (e.Key == Key.R && selectedWidgetId is not null && generation is null)
            {
                e.Handled = true;
                Redesign_Click(sender, new RoutedEventArgs());
            }
            else if (e.Key >= Key.D0 && e.Key <= Key.D8 && generation is null)
            {
                // D0 through D8 are consecutive in the Key enum. Ctrl+0 gives 0, the whole
                // desktop; Ctrl+3 gives 3, the third widget, and only when at least three exist.
                // Otherwise the key is left unhandled.
                int index = (int)e.Key - (int)Key.D0;
                if (index <= current.Widgets.Count)
                {
                    e.Handled = true;
                    SelectWidget(index == 0 ? null : current.Widgets[index - 1].Id);
                    PromptBox.Focus();
                }
            }
        }

        private async void Generate_Click(object sender, RoutedEventArgs e) => await GenerateAsync(sender, e, false);

        private void ReportDesignFailure(Exception error, string title)
        {
            // Validation and JSON errors count as recoverable. They get a fixed message, with the
            // raw message kept under technical details. Any other error shows its own message and
            // no details. Under --composition-test, the full exception text is also written to a
            // smoke output file.
            bool recoverable = error is InvalidDataException or JsonException;
            string friendly = recoverable ? "The AI's design could not pass validation. Your desktop and request are unchanged. You can retry the same request." : error.Message;
            Status(friendly, true);
            AddMessage(title, friendly, false, recoverable ? error.Message : null);
            if (arguments.Contains("--composition-test")) File.WriteAllText(SmokeOutput("generation-error.txt"), error.ToString());
        }

        /// <summary>
        /// Appends a chat card. Once a 21st card is added the oldest is dropped, so at most 20
        /// remain, and the view scrolls to the newest.
        /// </summary>
        private void AddMessage(string role, string message, bool assistant, string? details = null)
        {
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = role, FontSize = 9, Foreground = assistant ? WallpaperRenderer.Brush("#FF922E") : WallpaperRenderer.Brush("#ADADAD"), Margin = new Thickness(0, 0, 0, 8) });
            stack.Children.Add(new TextBlock { Text = message, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = WallpaperRenderer.Brush("#ADADAD"), LineHeight = 19 });
            if (details is not null) stack.Children.Add(new Expander { Header = "Technical details", FontSize = 11, Margin = new Thickness(0, 10, 0, 0), Content = new TextBox { Text = details, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 120, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 8, 0, 0) } });
            Conversation.Children.Add(new Border { Child = stack, Background = WallpaperRenderer.Brush("#282828"), CornerRadius = new CornerRadius(8), Padding = new Thickness(13), Margin = new Thickness(0, 0, 0, 10) });
            if (Conversation.Children.Count > 20) Conversation.Children.RemoveAt(0);
            ConversationScroll.ScrollToEnd();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => generation?.Cancel();
        /// <summary>
        /// A suggestion button carries its prompt text in Tag. Selection is cleared so that the
        /// prompt applies to the whole desktop.
        /// </summary>
        private void Suggestion_Click(object sender, RoutedEventArgs e) { SelectWidget(null); PromptBox.Text = (string)((Button)sender).Tag; AutoMode.IsChecked = true; PromptBox.Focus(); }
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // Provider settings cannot change while a request is running. The dialog is modal, so
            // the provider status is refreshed only after it closes.
            if (generation is not null) { Status("Wait for the current request or cancel it before changing providers."); return; }
            new SettingsWindow(settings) { Owner = this }.ShowDialog();
            RefreshProvider();
        }
        /// <summary>
        /// Settings count as incomplete when there is no protected key or the model name is blank;
        /// complete settings show the endpoint host. Any failure, such as unreadable settings or an
        /// invalid endpoint URI, falls back to the setup-needed state.
        /// </summary>
        private void RefreshProvider()
        {
            try
            {
                var values = settings.Load();
                bool incomplete = string.IsNullOrEmpty(values.ProtectedKey) || string.IsNullOrWhiteSpace(values.Ai.Model);
                ProviderStatus.Text = incomplete ? "Set up AI to create" : "API · " + new Uri(values.Ai.Endpoint).Host;
                SetupHint.Visibility = incomplete ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception) { ProviderStatus.Text = "Provider setup needed"; SetupHint.Visibility = Visibility.Visible; }
        }
        private void Studio_Click(object sender, RoutedEventArgs e) => ShowStudio();
        private void ShowStudio()
        {
            StudioPanel.Visibility = Visibility.Visible; LibraryPanel.Visibility = Visibility.Collapsed; PageTitle.Text = "Design studio";
            StudioNav.Background = WallpaperRenderer.Brush("#3C3C3C"); StudioNav.Foreground = WallpaperRenderer.Brush("#FF922E"); LibraryNav.Background = System.Windows.Media.Brushes.Transparent; LibraryNav.Foreground = WallpaperRenderer.Brush("#F5F2EA");
            UiMotion.Reveal(StudioPanel);
        }
        /// <summary>
        /// Reloads the collection on each visit and builds one card per theme. The panel switch
        /// sits inside the try, so a failed load leaves the studio showing and reports the error.
        /// </summary>
        private void Library_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                LibraryCards.Children.Clear(); var saved = library.Load();
                foreach (ThemeManifest theme in saved.Themes) LibraryCards.Children.Add(ThemeCard(theme, 260));
                LibraryEmpty.Visibility = saved.Themes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                StudioPanel.Visibility = Visibility.Collapsed; LibraryPanel.Visibility = Visibility.Visible; PageTitle.Text = "My collection";
                LibraryNav.Background = WallpaperRenderer.Brush("#3C3C3C"); LibraryNav.Foreground = WallpaperRenderer.Brush("#FF922E"); StudioNav.Background = System.Windows.Media.Brushes.Transparent; StudioNav.Foreground = WallpaperRenderer.Brush("#F5F2EA");
                UiMotion.Reveal(LibraryPanel);
                if (saved.Skipped > 0) Status($"Skipped {saved.Skipped} invalid theme file(s).", true);
            }
            catch (Exception ex) { Status(ex.Message, true); }
        }

        private void Lock_Changed(object sender, RoutedEventArgs e)
        {
            // Widget windows are locked unless the unlock box is checked.
            foreach (WidgetWindow widget in widgets) widget.SetLocked(UnlockBox.IsChecked != true);
        }

        private void Colors_Click(object sender, RoutedEventArgs e)
        {
            // Opens the Windows color settings page through the shell. If that fails, the user is
            // told where to find it.
            try { Process.Start(new ProcessStartInfo("ms-settings:colors") { UseShellExecute = true }); }
            catch (Exception) { Status("Open Windows Settings → Personalization → Colors.", true); }
        }

        /// <summary>
        /// Recomputes every command's enabled state from the generation, recoveryBlocked, session
        /// undo and the selection. While a generation runs, nearly every command is disabled and
        /// widget windows are forced locked whatever UnlockBox says. The generation mode picker is
        /// hidden while a widget is selected.
        /// </summary>
        private void RefreshActions()
        {
            RefreshActivity();
            ApplyButton.IsEnabled = !recoveryBlocked && generation is null;
            GenerateButton.IsEnabled = generation is null;
            SaveButton.IsEnabled = generation is null;
            ShareCommunityButton.IsEnabled = generation is null;
            UndoButton.IsEnabled = session.CanUndo && generation is null;
            UnlockBox.IsEnabled = widgets.Count > 0 && generation is null;
            ResetButton.IsEnabled = generation is null;
            CustomizeButton.IsEnabled = ImportImageButton.IsEnabled = EditTarget.IsEnabled = generation is null;
            GenerationMode.IsEnabled = generation is null && selectedWidgetId is null;
            GenerationMode.Visibility = selectedWidgetId is null ? Visibility.Visible : Visibility.Collapsed;
            PreviewUndoButton.IsEnabled = previewHistory.Count > 0 && generation is null;
            FindPhotoButton.IsEnabled = NextPhotoButton.IsEnabled = AddWidgetButton.IsEnabled = generation is null;
            SurpriseButton.IsEnabled = generation is null;
            RefreshFeatureControls();
            foreach (WidgetWindow widget in widgets) widget.SetLocked(generation is not null || UnlockBox.IsChecked != true);
        }
    }
}
