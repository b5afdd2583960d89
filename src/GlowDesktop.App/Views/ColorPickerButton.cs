using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GlowDesktop.App.Services;

namespace GlowDesktop.App.Views;

/// <summary>
/// Shows the chosen #RRGGBB colour, or the theme's fallback when none is chosen (Value null). A
/// click opens the palette's colours and a hex box; a choice sets Value and raises ColorChanged.
/// </summary>
public sealed class ColorPickerButton : Button
{
    static readonly string[] Palette = ["#FFFFFF", "#F5F2EA", "#ADADAD", "#5A5A5A", "#181818", "#000000",
        "#B91C1C", "#FF922E", "#FFD166", "#163B24", "#2E9E5B", "#1E88E5", "#0F2A4A", "#7E57C2", "#FF5FA2"];
    readonly Border chip = new() { Width = 18, Height = 18, CornerRadius = new(3), Margin = new(0, 0, 8, 0) };
    readonly TextBlock label = new() { VerticalAlignment = VerticalAlignment.Center };
    readonly TextBox hex = new() { Width = 96, MaxLength = 7 };
    readonly Popup popup;
    string fallback = "#000000";
    public event Action? ColorChanged;
    public string? Value { get; private set; }

    public ColorPickerButton()
    {
        HorizontalContentAlignment = HorizontalAlignment.Left;
        Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { chip, label } };
        var swatches = new WrapPanel { Width = 6 * 26 };
        foreach (var color in Palette)
        {
            var swatch = new Button { Width = 22, Height = 22, Margin = new(2), Background = WallpaperRenderer.Brush(color), ToolTip = color };
            swatch.Click += (_, _) => SetValue(color);
            swatches.Children.Add(swatch);
        }
        var ok = new Button { Content = "Use", Margin = new(6, 0, 0, 0), Padding = new(10, 2, 10, 2) };
        // Only a complete #RRGGBB is taken; anything else leaves the box open for correction.
        void Enter() { if (Regex.IsMatch(hex.Text.Trim(), "^#[0-9A-Fa-f]{6}$")) SetValue(hex.Text.Trim().ToUpperInvariant()); }
        ok.Click += (_, _) => Enter();
        hex.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Enter(); };
        popup = new Popup
        {
            PlacementTarget = this, StaysOpen = false,
            Child = new Border
            {
                Background = WallpaperRenderer.Brush("#242424"), Padding = new(8),
                Child = new StackPanel { Children = { swatches, new StackPanel { Orientation = Orientation.Horizontal, Margin = new(2, 8, 0, 0), Children = { hex, ok } } } }
            }
        };
        Show();
    }

    protected override void OnClick()
    {
        hex.Text = Value ?? fallback;
        popup.IsOpen = true;
    }

    /// <summary>Shows a stored colour (null: the theme's fallback) without raising ColorChanged.</summary>
    public void SetColor(string? value, string fallback)
    {
        this.fallback = fallback;
        Value = value;
        Show();
    }

    /// <summary>Sets the colour as a user choice; null returns to the theme colour.</summary>
    public void SetValue(string? value)
    {
        Value = value;
        popup.IsOpen = false;
        Show();
        ColorChanged?.Invoke();
    }

    void Show()
    {
        chip.Background = WallpaperRenderer.Brush(Value ?? fallback);
        label.Text = Value ?? "Theme · " + fallback;
    }
}
