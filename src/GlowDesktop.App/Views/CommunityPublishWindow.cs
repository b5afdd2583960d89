/*
 * Builds, entirely in code, a WPF dialog that publishes a theme to the community service. The
 * constructor lays out a screenshot preview, account credentials, title, description, category and
 * a permission checkbox, with status and buttons docked below. Publishing runs inside the Publish
 * click handler. It compresses the screenshot and, when present, the local wallpaper through
 * CommunityImageCodec, then passes everything to CommunityClient.Publish. One
 * CancellationTokenSource, cancelled when the window closes, is shared by all awaited work so that
 * an abandoned upload stops and leaves the closed window's controls untouched.
 */
using GlowDesktop.App.Services;
using GlowDesktop.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;

namespace GlowDesktop.App.Views;

public sealed class CommunityPublishWindow : Window
{
    /// <summary>
    /// Cancelled by the Closed handler. Its token flows into every codec and client call, and its
    /// flag is rechecked after awaits before any control is updated.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    public CommunityPublishWindow(ThemeManifest theme, BitmapSource screenshot)
    {
        Title = "Share to community · Glow Desktop"; Width = 570; Height = 780; MinWidth = 480; MinHeight = 650; WindowStartupLocation = WindowStartupLocation.CenterOwner; Style = (Style)Application.Current.FindResource(typeof(Window));
        var root = new DockPanel { Margin = new Thickness(28) }; Content = root;
        // The actions panel is added before the scroll viewer so that, as the DockPanel's last
        // child, the scroll viewer fills the space left above the bottom-docked buttons.
        var actions = new StackPanel { Margin = new Thickness(0, 18, 0, 0) }; DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; root.Children.Add(scroll);
        var panel = new StackPanel { Margin = new Thickness(0, 0, 14, 0) }; scroll.Content = panel;
        panel.Children.Add(new TextBlock { Text = "Share your space.", Style = (Style)Application.Current.FindResource("Heading"), FontSize = 28 });
        panel.Children.Add(new TextBlock { Text = "Publish an editable copy. Review notes and personal text before sharing. Your AI API key is never included.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkGray, Margin = new Thickness(0,12,0,18) });
        panel.Children.Add(new Image { Source = screenshot, Height = 180, Stretch = Stretch.Uniform });
        panel.Children.Add(new TextBlock { Text = "This screenshot will be public. Only your theme is captured; other apps are excluded.", TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = Brushes.DarkGray });
        var email = new TextBox { MaxLength = 254 };
        var password = new PasswordBox();
        var name = new TextBox { Text = theme.Name, MaxLength = 64 };
        var description = new TextBox { Text = theme.Description, MaxLength = 500, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 85 };
        var category = new ComboBox { ItemsSource = new[] { "Minimal", "Cozy", "Nature", "Gaming", "Productivity", "Abstract" }, SelectedIndex = 0 };
        // Adds a small grey label and then the control, so the order of calls below is the
        // on-screen order.
        void field(string label, UIElement c) { panel.Children.Add(new TextBlock { Text = label, FontSize = 11, Margin = new Thickness(0,12,0,5), Foreground = Brushes.DarkGray }); panel.Children.Add(c); }
        field("Verified account email", email); field("Password · used for this upload only", password);
        var account = new Button { Content = "Create account / edit profile ↗", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0,10,0,0) };
        account.Click += (_, _) => Process.Start(new ProcessStartInfo("https://community-hub.example/account") { UseShellExecute = true });
        panel.Children.Add(account);
        field("Theme title", name); field("Description", description); field("Category", category);
        var rights = new CheckBox { Content = new TextBlock { Text = "I have permission to share this content and allow users to customize their own copies. I have removed private information.", TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0,18,0,0) };
        panel.Children.Add(rights);
        // The remix credit line is added only when the theme carries an Origin.
        if (theme.Origin is { } origin) panel.Children.Add(new TextBlock { Text = "Remix credit: " + origin.CreatorName, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkGray, Margin = new Thickness(0,12,0,0) });
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = GlowDesktop.App.Services.WallpaperRenderer.Brush("#FF922E", 1), FontSize = 12 }; actions.Children.Add(status);
        var publish = new Button { Content = "Publish theme", Style = (Style)Application.Current.FindResource("PrimaryButton"), Margin = new Thickness(0,10,0,8) };
        actions.Children.Add(publish);
        // IsCancel lets Escape trigger Cancel, and closing the window by any route cancels pending
        // publish work.
        var cancel = new Button { Content = "Cancel", IsCancel = true }; cancel.Click += (_, _) => Close(); actions.Children.Add(cancel); Closed += (_, _) => lifetime.Cancel();
        // IsChecked is a nullable bool, so an indeterminate state also blocks publishing.
        // Disabling the whole form keeps its fields from changing mid-upload.
        publish.Click += async (_, _) => { if (rights.IsChecked != true) { status.Text = "Confirm sharing permission before publishing."; return; } publish.IsEnabled = false; panel.IsEnabled = false; status.Text = "Signing in and publishing your theme…";
            // Only the listed exception types are caught. If the window is still open, they show a
            // message and re-enable the form, and both cancellation and timeout map to the same
            // timeout text. A failure after the window closes is silent.
            try {
                status.Text = "Compressing the screenshot and wallpaper locally…";
                // The codec is created with this window and is disposed when the try block exits,
                // whether it succeeds or fails.
                using var codec = new CommunityImageCodec(this); await codec.Initialize(lifetime.Token);
                // The in-memory screenshot is encoded to PNG bytes first, because Convert takes a
                // byte array.
                var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(screenshot)); using var png = new MemoryStream(); encoder.Save(png);
                var preview = await codec.Convert(png.ToArray(), false, true, lifetime.Token);
                // A wallpaper is sent only when its asset identifier parses in the 32-hex-digit
                // "N" Guid format. The resulting file name then holds only hex digits inside
                // WallpaperAssets.DirectoryPath, and any other identifier means no wallpaper is
                // uploaded.
                byte[]? background = null; var identifier = theme.Wallpaper.ImageAsset; if (identifier is not null && Guid.TryParseExact(identifier, "N", out _)) {
                    var local = Path.Combine(WallpaperAssets.DirectoryPath, identifier + ".png");
                    // The limit is checked before the whole file is read into memory.
                    if (new FileInfo(local).Length > ImageBudget.MaxBytes) throw new InvalidDataException("Local image exceeds the sharing budget.");
                    // A missing file surfaces as a FileNotFoundException from the length check,
                    // which the IOException filter catches.
                    background = await codec.Convert(await File.ReadAllBytesAsync(local, lifetime.Token), false, false, lifetime.Token);
                }
                // Sizes use integer division, so a 150,000-byte preview is shown as 146 KB.
                status.Text = $"Uploading compressed images · preview {preview.Length / 1024} KB" + (background is null ? "" : $" · wallpaper {background.Length / 1024} KB");
                using var client = new CommunityClient();
                // Only the email is trimmed. The title and description go out exactly as typed.
                var id = await client.Publish(theme, email.Text.Trim(), password.Password, name.Text, description.Text, (string)category.SelectedItem, lifetime.Token, preview, background);
                // If the window closed while Publish was running, the handler returns before
                // touching any other control.
                password.Clear(); if (lifetime.IsCancellationRequested) return;
                status.Text = "Published. Your theme is now in the community."; publish.Content = "Published"; publish.IsEnabled = false;
                // Inserting at index 1 places the view button between the status text at index 0
                // and the publish button.
                var view = new Button { Content = "View published theme ↗", Margin = new Thickness(0,8,0,8) }; view.Click += (_,_) => Process.Start(new ProcessStartInfo("https://community-hub.example/themes/" + id) { UseShellExecute = true }); actions.Children.Insert(1, view);
                // The relabelled button keeps its existing Click handler, so it still closes the
                // window.
                cancel.Content = "Close";
            } catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or JsonException or OperationCanceledException or KeyNotFoundException or InvalidOperationException or TimeoutException or COMException) { if (!lifetime.IsCancellationRequested) { status.Text = exception is OperationCanceledException or TimeoutException ? "The upload timed out. Check your connection and try again." : exception.Message; publish.IsEnabled = true; panel.IsEnabled = true; } } };
    }
}
