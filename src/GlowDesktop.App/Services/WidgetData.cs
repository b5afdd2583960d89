/*
 * Turns a widget's behavior, or live telemetry, into a value text, a detail line and a progress
 * between 0 and 1. Read resolves the behavior and its remaining seconds, then switches on the
 * behavior type. A null widget or an unknown type gives a placeholder reading.
 */
using GlowDesktop.Core;
using Microsoft.Win32;
namespace GlowDesktop.App.Services;

/// <summary>
/// Progress is a fraction; callers format or scale it themselves.
/// </summary>
public sealed record WidgetReading(string Value, string Detail, double Progress);

public static class WidgetData
{
    public static WidgetReading Read(WidgetSpec widget, TelemetryService t)
    {
        if (widget is null) return new("—", "Choose a data source", 0);
        var behavior = WidgetBehaviors.Resolve(widget);
        var remaining = WidgetBehaviors.Remaining(behavior, DateTimeOffset.UtcNow);
        // Countdown and timer progress is 1 − remaining / duration, clamped, so 300 s left of 1200
        // gives 0.75. Counter and progress use value / goal, clamped, so 3 of 4 gives 0.75. The
        // checklist divides by at least 1, so an empty list reads "0 / 0" with progress 0. Uptime
        // converts TickCount64 milliseconds to seconds.
        return behavior.Type switch
        {
            "countdown" => new(WidgetBehaviors.Duration(remaining), remaining == 0 ? "IT'S TIME" : behavior.TargetUtc is not null ? "Until " + DateTimeOffset.Parse(behavior.TargetUtc).ToLocalTime().ToString("dd MMM · HH:mm") : "Countdown", Math.Clamp(1 - remaining / behavior.DurationSeconds, 0, 1)),
            "timer" => new(WidgetBehaviors.Duration(remaining), behavior.Running ? (remaining == 0 ? "SESSION COMPLETE" : "FOCUS IN PROGRESS") : "READY WHEN YOU ARE", Math.Clamp(1 - remaining / behavior.DurationSeconds, 0, 1)),
            "counter" => new(behavior.Value.ToString("0.##"), behavior.Unit.Length > 0 ? behavior.Unit : "YOUR COUNT", Math.Clamp(behavior.Value / behavior.Goal, 0, 1)),
            "progress" => new($"{behavior.Value:0.##} / {behavior.Goal:0.##}", behavior.Unit.Length > 0 ? behavior.Unit : $"{Math.Clamp(behavior.Value / behavior.Goal, 0, 1):P0} complete", Math.Clamp(behavior.Value / behavior.Goal, 0, 1)),
            "checklist" => new($"{behavior.Items?.Count(i => i.Done) ?? 0} / {behavior.Items?.Count ?? 0}", "LITTLE STEPS, REAL PROGRESS", (double)(behavior.Items?.Count(i => i.Done) ?? 0) / Math.Max(1, behavior.Items?.Count ?? 0)),
            "junk" => new(t?.JunkLabel ?? "Not scanned", t?.JunkDetail ?? "Temp (7+ days) + Recycle Bin · estimate", 0),
            "battery" => new(t?.BatteryLabel ?? "Unavailable", t?.BatteryDetail ?? "Battery status", (t?.BatteryPercent ?? 0) / 100.0),
            "uptime" => new(WidgetBehaviors.Duration(Environment.TickCount64 / 1000.0), "SINCE WINDOWS STARTED", 0),
            _ => new("—", "Choose a function in Widget settings", 0)
        };
    }
}
