namespace GlowDesktop.Core;

/// <summary>
/// The live functions a widget can carry. A running timer keeps its end time in TargetUtc, so
/// the remaining time is read from the clock; pausing stores it back in RemainingSeconds.
/// </summary>
public static class WidgetBehaviors
{
    public static readonly string[] Types = ["none", "countdown", "timer", "counter", "progress", "checklist", "junk", "battery", "uptime"];
    public const int MaxChecklist = 12;

    /// <summary>A widget without a behaviour takes the one its kind implies.</summary>
    public static WidgetBehavior Resolve(WidgetSpec widget) => widget.Behavior ?? new(widget.Kind is "countdown" or "junk" ? widget.Kind : "none");

    /// <summary>Gives every duration countdown an end time from now, so it runs live.</summary>
    public static ThemeManifest Prepare(ThemeManifest theme, DateTimeOffset now) => theme with
    {
        Widgets = [.. theme.Widgets.Select(w => Resolve(w) is { Type: "countdown", TargetUtc: null } b ? w with { Behavior = b with { TargetUtc = End(now, b.DurationSeconds) } } : w)]
    };

    public static double Remaining(WidgetBehavior behavior, DateTimeOffset now) => behavior.Type switch
    {
        "countdown" => behavior.TargetUtc is null ? behavior.DurationSeconds : Until(behavior.TargetUtc, now),
        "timer" => behavior.Running && behavior.TargetUtc is not null ? Until(behavior.TargetUtc, now) : behavior.RemainingSeconds,
        _ => 0
    };

    /// <summary>Seconds as m:ss, h:mm:ss, or days and hours past a day.</summary>
    public static string Duration(double seconds)
    {
        var time = TimeSpan.FromSeconds(Math.Max(0, Math.Ceiling(seconds)));
        return time.TotalDays >= 1 ? $"{(int)time.TotalDays}d {time.Hours}h" : time.TotalHours >= 1 ? $"{(int)time.TotalHours}:{time:mm\\:ss}" : time.ToString("mm\\:ss");
    }

    public static IEnumerable<(string Label, string Action)> Actions(WidgetSpec widget)
    {
        var behavior = Resolve(widget);
        return behavior.Type switch
        {
            "timer" => [(behavior.Running ? "Pause" : "Start", "toggle"), ("Reset", "reset")],
            "countdown" => [("Restart", "reset")],
            "counter" or "progress" => [("+1", "increment"), ("−1", "decrement")],
            "checklist" => (behavior.Items ?? []).Select((item, i) => ((item.Done ? "✓ " : "○ ") + item.Text, "item:" + i)),
            "junk" => [("Scan now", "scan")],
            _ => []
        };
    }

    /// <summary>Applies one widget control; an action the behaviour does not have changes nothing.</summary>
    public static WidgetSpec Act(WidgetSpec widget, string action, DateTimeOffset now)
    {
        var b = Resolve(widget);
        WidgetBehavior? next = (b.Type, action) switch
        {
            ("timer", "toggle") when b.Running => b with { Running = false, RemainingSeconds = Remaining(b, now), TargetUtc = null },
            ("timer", "toggle") => b with { Running = true, TargetUtc = End(now, b.RemainingSeconds > 0 ? b.RemainingSeconds : b.DurationSeconds) },
            ("timer", "reset") => b with { Running = false, RemainingSeconds = b.DurationSeconds, TargetUtc = null },
            ("countdown", "reset") => b with { TargetUtc = End(now, b.DurationSeconds) },
            ("counter" or "progress", "increment") => b with { Value = b.Type == "progress" ? Math.Min(b.Goal, b.Value + 1) : b.Value + 1 },
            ("counter" or "progress", "decrement") => b with { Value = Math.Max(0, b.Value - 1) },
            ("checklist", _) when action.StartsWith("item:", StringComparison.Ordinal) && int.TryParse(action[5..], out var i) && b.Items is { } items && i >= 0 && i < items.Count
                => b with { Items = [.. items.Select((item, n) => n == i ? item with { Done = !item.Done } : item)] },
            _ => null
        };
        return next is null ? widget : widget with { Behavior = next };
    }

    static string End(DateTimeOffset now, double seconds) => now.AddSeconds(seconds).UtcDateTime.ToString("O");
    static double Until(string targetUtc, DateTimeOffset now) => Math.Max(0, (DateTimeOffset.Parse(targetUtc) - now).TotalSeconds);
}
