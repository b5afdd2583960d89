/*
 * A dialog for editing a widget's function settings. The constructor resolves the widget's current
 * behavior and builds a scrolling panel of labeled fields prefilled from it. Changing the function
 * type enables only the fields that type uses. Saving parses the fields into a new WidgetBehavior,
 * stores the widget with that behavior and Kind "utility" in Result, and sets DialogResult to
 * true.
 */
namespace GlowDesktop.App.Views;

using GlowDesktop.App.Services;
using GlowDesktop.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

public sealed partial class BehaviorEditorWindow : Window
{
    /// <summary>
    /// Holds the input widget until a save succeeds, so a caller reading it after cancelling gets
    /// the widget unchanged.
    /// </summary>
    public WidgetSpec Result { get; private set; }
    public BehaviorEditorWindow(WidgetSpec widget)
    {
        Result = widget;
        // Resolved once; the prefilled values and the Done flags carried over on save both come
        // from this behavior.
        var original = WidgetBehaviors.Resolve(widget);
        Title = $"{widget.Title} · Function settings";
        Width = 490; Height = 650;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = WallpaperRenderer.Brush("#181818");
        Foreground = WallpaperRenderer.Brush("#F2F2F2");
        var panel = new StackPanel { Margin = new Thickness(24) };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        void Label(string label, UIElement control) { panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 13, 0, 6), TextWrapping = TextWrapping.Wrap }); panel.Children.Add(control); }
        var type = new ComboBox { ItemsSource = WidgetBehaviors.Types, SelectedItem = original.Type };
        Label("Function", type);
        // The deadline is kept as a UTC string and shown in local time with its offset. It is
        // empty when there is no target, which means the duration applies.
        var target = new TextBox { Text = original.TargetUtc is null ? "" : DateTimeOffset.Parse(original.TargetUtc).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz") };
        Label("Countdown deadline · local date/time with offset (empty = duration)", target);
        var duration = new TextBox { Text = original.DurationSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture) };
        Label("Duration in seconds · countdown or timer", duration);
        var value = new TextBox { Text = original.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) };
        Label("Current value · counter or progress", value);
        var goal = new TextBox { Text = original.Goal.ToString(System.Globalization.CultureInfo.InvariantCulture) };
        Label("Goal", goal);
        var unit = new TextBox { Text = original.Unit, MaxLength = 24 };
        Label("Unit / label", unit);
        var items = new TextBox { Text = string.Join(Environment.NewLine, original.Items?.Select(i => i.Text) ?? Array.Empty<string>()), AcceptsReturn = true, Height = 100, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxLength = 1212 };
        Label("Checklist · one item per line, up to 12", items);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 10) };
        panel.Children.Add(status);
        void EnableFields(object? _, SelectionChangedEventArgs __)
        {
            var kind = (string)type.SelectedItem;
            target.IsEnabled = kind == "countdown";
            duration.IsEnabled = kind is "countdown" or "timer";
            value.IsEnabled = goal.IsEnabled = unit.IsEnabled = kind is "counter" or "progress";
            items.IsEnabled = kind == "checklist";
            status.Text = kind == "junk" ? "Read-only estimate: temp files older than 7 days plus Recycle Bin. Inaccessible folders are skipped. No files are deleted." : "";
        }
        // Called once by hand with placeholder arguments so the enabled fields and status text
        // match the initial selection before any change.
        type.SelectionChanged += EnableFields; EnableFields(null, null!);
        var save = new Button { Content = "Keep function settings", IsDefault = true };
        panel.Children.Add(save);
        // A blank or unparsable number (or deadline) is shown in the status text, and the dialog
        // stays open.
        double number(string text) => double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed
            : throw new FormatException(text.Trim().Length == 0 ? "Fill in every number field." : $"\"{text.Trim()}\" is not a number.");
        save.Click += (_, _) => { try { Save(); } catch (FormatException error) { status.Text = error.Message; } };
        void Save()
        {
            var kind = (string)type.SelectedItem;
            var deadline = target.Text.Trim() is { Length: > 0 } raw ? DateTimeOffset.Parse(raw).ToUniversalTime().ToString("O") : null;
            // Strips carriage returns, splits on line feeds, drops blank lines and keeps at most
            // MaxChecklist items. An item stays done only if a done item with exactly the same
            // text existed; for example, a done "Milk" with text "Milk\nEggs" gives Milk done and
            // Eggs open.
            var checks = items.Text.Replace("\r", "").Split('\n').Select(i => i.Trim()).Where(i => i.Length > 0).Take(WidgetBehaviors.MaxChecklist)
                .Select(i => new ChecklistItem(i, original.Items?.Any(prev => prev.Text == i && prev.Done) == true)).ToList();
            // The duration is parsed twice, once truncated to an int and once as a double, and the
            // goal is clamped at zero. Complete is true only for a non-empty checklist whose items
            // are all done.
            Result = widget with { Kind = "utility", Behavior = new WidgetBehavior(kind, deadline, (int)number(duration.Text), number(value.Text), Math.Max(0, number(goal.Text)), unit.Text, checks, false, number(duration.Text)) { Complete = kind == "checklist" && checks.Count > 0 && checks.All(i => i.Done) } };
            DialogResult = true;
        };
    }
}
