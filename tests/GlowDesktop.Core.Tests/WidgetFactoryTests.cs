/*
 * Tests that WidgetFactory.Add numbers and places new widgets without overlap and starts their
 * countdowns, that Normalize pulls an overhanging widget back inside the unit desktop, and that
 * WebUpdateGate sends a full render first, nothing when the relevant readings are unchanged, then
 * only a diff.
 */
using System.Text.Json.Nodes;
using GlowDesktop.Core;

public class WidgetFactoryTests
{
    [Fact]
    public void AddPlacesAUniqueLiveWidgetInFreeSpace()
    {
        var now = DateTimeOffset.UtcNow;
        // Adding a countdown twice must give the ids countdown-1 and countdown-2.
        var theme = WidgetFactory.Add(WidgetFactory.Add(StarterThemes.All[0], "countdown", now), "countdown", now);
        var (first, added) = (theme.Widgets[^2], theme.Widgets[^1]);
        Assert.Equal(["countdown-1", "countdown-2"], [first.Id, added.Id]);
        // Each clause says the new rectangle lies entirely to one side of w. Shared edges count as
        // not overlapping.
        Assert.All(theme.Widgets.SkipLast(1), w => Assert.True(added.X >= w.X + w.Width || added.X + added.Width <= w.X || added.Y >= w.Y + w.Height || added.Y + added.Height <= w.Y));
        // The target must be the creation time plus the duration, within one second.
        Assert.Equal(now.AddSeconds(added.Behavior!.DurationSeconds), DateTimeOffset.Parse(added.Behavior.TargetUtc!), TimeSpan.FromSeconds(1));
        Assert.Throws<InvalidDataException>(() => WidgetFactory.Add(theme, "none", now));
    }

    [Fact]
    public void NormalizeMovesAnOverhangingWidgetOntoTheDesktop()
    {
        // With X = .9 and width .3 the widget overhangs by .2, so X moves to .7. Height 1.4
        // shrinks to 1, which forces Y from −.1 to 0.
        var widget = WidgetFactory.Normalize(new WidgetSpec("w", "clock", "Clock", .9, -.1, .3, 1.4));
        Assert.Equal((.7, 0, .3, 1), (widget.X, widget.Y, widget.Width, widget.Height));
    }

    [Fact]
    public void UpdateGateSendsFirstWholeThenOnlyChangedReadings()
    {
        // The widget's web design has a single root text node bound to "cpu".
        var widget = new WidgetSpec("w", "performance", "CPU", 0, 0, .3, .3, Design: new(Web: new("root", new() { ["root"] = WebMigration.Node("Text", new { binding = "cpu" }) })));
        var gate = new WebUpdateGate(widget);
        // The shape WebReadings sends: readings, fractions, series, calendar, items, progress, motion.
        JsonObject Message(long revision, string cpu, string time) => new()
        {
            ["type"] = "render", ["revision"] = revision,
            ["readings"] = new JsonObject { ["cpu"] = cpu, ["time"] = time },
            ["fractions"] = new JsonObject { ["cpu"] = .05 }, ["series"] = new JsonObject { ["cpu"] = new JsonArray(5.0) },
            ["calendar"] = new JsonObject { ["day"] = 1 }, ["items"] = new JsonArray(), ["progress"] = 0, ["motion"] = true
        };
        var whole = Message(1, "5%", "10:00");
        // The first message goes out whole, exactly as given.
        Assert.Equal(whole.ToJsonString(), gate.Prepare(whole));
        // Only the revision and the time reading change here, so Prepare returns null and nothing
        // is sent.
        Assert.Null(gate.Prepare(Message(2, "5%", "10:01")));
        // Once cpu changes, the update carries only that reading plus motion, type "update" and
        // the new revision. The unchanged fractions, series and calendar are omitted.
        Assert.Equal("""{"readings":{"cpu":"7%"},"motion":true,"type":"update","revision":3}""", gate.Prepare(Message(3, "7%", "10:01")));
    }
}
