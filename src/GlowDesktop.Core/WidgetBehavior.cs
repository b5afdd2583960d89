/*
 * Records for a widget's behaviour settings: the countdown target, timer length and state, value,
 * goal and unit, and checklist entries.
 */
using System.Text.Json.Serialization;

namespace GlowDesktop.Core;

public sealed record ChecklistItem(
    string Text,
    bool Done = false);

/// <summary>
/// Both timer defaults are 25 * 60 = 1500 seconds, which is a 25-minute timer that starts stopped.
/// </summary>
public sealed record WidgetBehavior(
    string Type = "none",
    string? TargetUtc = null,
    int DurationSeconds = 25 * 60,
    double Value = 0,
    double Goal = 100,
    string Unit = "",
    List<ChecklistItem>? Items = null,
    bool Running = false,
    double RemainingSeconds = 25 * 60)
{
    /// <summary>A checklist with items, every one done.</summary>
    public bool Complete { get; init; }
}
