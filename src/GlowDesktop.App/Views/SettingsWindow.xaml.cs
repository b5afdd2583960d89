/*
 * Loads saved AI settings into the form, or falls back to a default endpoint with JSON mode on and
 * an error message when loading throws. Tracking the endpoint's host clears the key whenever the
 * host changes, so a key never stays paired with another provider's endpoint. Saving trims the
 * text fields and passes the key to the store separately from the other settings.
 */
using System.Windows;
using System.Windows.Controls;
using GlowDesktop.App.Services;

namespace GlowDesktop.App.Views;

public partial class SettingsWindow : Window
{
    private readonly SettingsStore store;
    /// <summary>
    /// Host the key in KeyBox was entered for, or null when the endpoint text is not an absolute
    /// URI.
    /// </summary>
    private string? keyHost;

    public SettingsWindow(SettingsStore store)
    {
        InitializeComponent();
        this.store = store;
        try
        {
            var saved = store.Load();
            EndpointBox.Text = saved.Ai.Endpoint;
            ModelBox.Text = saved.Ai.Model;
            JsonModeBox.IsChecked = saved.Ai.JsonMode;
            StudioQualityBox.IsChecked = saved.Ai.StudioQuality;
            WallpaperVisionBox.IsChecked = saved.Ai.WallpaperVision;
            AutoRepairBox.IsChecked = saved.Ai.AutoRepair;
            VisualInspirationBox.IsChecked = saved.Ai.VisualInspiration;
            KeyBox.Password = SettingsStore.ReadKey(saved);
        }
        catch (Exception)
        {
            EndpointBox.Text = "https://api.openai.com/v1";
            JsonModeBox.IsChecked = true;
            ErrorText.Text = "Saved settings could not be read. Enter your provider details again.";
        }

        // The handler is attached only after the fields are filled, so loading saved values never
        // clears the saved key. Hosts are compared ignoring case, and two unparseable endpoints
        // both give null, which counts as no change.
        keyHost = Uri.TryCreate(EndpointBox.Text, UriKind.Absolute, out var uri) ? uri.Host : null;
        EndpointBox.TextChanged += (_, _) =>
        {
            var host = Uri.TryCreate(EndpointBox.Text, UriKind.Absolute, out var next) ? next.Host : null;
            if (!string.Equals(host, keyHost, StringComparison.OrdinalIgnoreCase))
            {
                KeyBox.Clear();
                keyHost = host;
                ErrorText.Text = "Enter the API key issued by this provider, then save.";
            }
        };
    }

    private void ProviderPreset_Click(object sender, RoutedEventArgs e)
    {
        // Any other tag, including a missing Tag or a sender that is not a Button, falls through
        // to the last preset. Setting EndpointBox.Text raises TextChanged, so switching to a
        // different host clears the key.
        var tag = (sender as Button)?.Tag as string;
        (EndpointBox.Text, ModelBox.Text) = tag switch
        {
            "gemini" => ("https://generativelanguage.googleapis.com/v1beta/openai", "gemini-3.8-flash"),
            "deepseek" => ("https://api.deepseek.com", "deepseek-flash"),
            _ => ("https://api.groq.com/openai/v1", "openai/gpt-oss-120b"),
        };
        JsonModeBox.IsChecked = true;
        StudioQualityBox.IsChecked = true;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            store.Save(new(
                EndpointBox.Text.Trim(),
                ModelBox.Text.Trim(),
                JsonModeBox.IsChecked == true,
                StudioQualityBox.IsChecked == true,
                WallpaperVisionBox.IsChecked == true,
                AutoRepairBox.IsChecked == true,
                VisualInspirationBox.IsChecked == true),
                KeyBox.Password.Trim());
            // Reached only when Save succeeds; on an exception the message is shown and the dialog
            // stays open with the key still entered.
            KeyBox.Clear();
            DialogResult = true;
        }
        catch (Exception ex) { ErrorText.Text = ex.Message; }
    }
}
