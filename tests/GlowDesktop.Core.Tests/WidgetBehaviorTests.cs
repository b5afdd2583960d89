/*
 * Tests the WidgetBehaviors.Act transitions for timer, checklist, progress and counter widgets
 * against a fixed clock. Unknown or out-of-range actions must return the very same instance.
 */
namespace GlowDesktop.Core.Tests;

public class WidgetBehaviorTests
{
    static readonly DateTimeOffset Now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Wraps a behavior in a minimal 0.2×0.2 utility widget.
    /// </summary>
    static WidgetSpec With(WidgetBehavior b) => new("w", "utility", "W", 0, 0, .2, .2, Behavior: b);

    [Fact]
    public void TimerStartsAndPausesKeepingItsRemainingTime()
    {
        // A 600-second timer toggled at Now starts running. Ten seconds later 590 remain.
        var running = WidgetBehaviors.Act(With(new("timer", DurationSeconds: 600, RemainingSeconds: 600)), "toggle", Now);
        Assert.True(running.Behavior!.Running);
        Assert.Equal(590, WidgetBehaviors.Remaining(running.Behavior, Now.AddSeconds(10)));
        // Toggling at Now+100 pauses with 500 left and clears the target, and a paused timer still
        // reports 500 an hour later.
        var paused = WidgetBehaviors.Act(running, "toggle", Now.AddSeconds(100)).Behavior!;
        Assert.Equal((false, 500d, null), (paused.Running, paused.RemainingSeconds, paused.TargetUtc));
        Assert.Equal(500, WidgetBehaviors.Remaining(paused, Now.AddHours(1)));
        // Toggling a timer with zero remaining restarts it from its full 600 seconds, so the
        // target is Now+600.
        Assert.Equal(Now.AddSeconds(600), DateTimeOffset.Parse(WidgetBehaviors.Act(With(paused with { RemainingSeconds = 0 }), "toggle", Now).Behavior!.TargetUtc!));
    }

    [Fact]
    public void ChecklistTicksOneItemAndProgressStopsAtItsGoal()
    {
        var list = With(new("checklist", Items: [new("tea"), new("mail")]));
        // "item:1" is a zero-based index, so only "mail" gets ticked.
        Assert.Equal([false, true], WidgetBehaviors.Act(list, "item:1", Now).Behavior!.Items!.Select(i => i.Done));
        // Progress already at its goal of 3 stays at 3, and a counter at 0 doesn't go below 0.
        Assert.Equal(3, WidgetBehaviors.Act(With(new("progress", Value: 3, Goal: 3)), "increment", Now).Behavior!.Value);
        Assert.Equal(0, WidgetBehaviors.Act(With(new("counter")), "decrement", Now).Behavior!.Value);
    }

    [Fact]
    public void AnUnknownOrOutOfRangeActionChangesNothing()
    {
        var list = With(new("checklist", Items: [new("tea")]));
        // The single-item list has no index 1, so Act returns the same instance unchanged.
        Assert.Same(list, WidgetBehaviors.Act(list, "item:1", Now));
        var timer = With(new("timer"));
        Assert.Same(timer, WidgetBehaviors.Act(timer, "scan", Now));
    }
}
