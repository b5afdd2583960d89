/*
 * Checks the rules applied to model replies before they change a theme: refinement edits, layered
 * and web redesigns, composition plans and the precise-edit shortcut. Every test starts from the
 * first starter theme T and feeds JSON literals to static entry points, with no network involved.
 * Each refusal is expected as an InvalidDataException.
 */
namespace GlowDesktop.Core.Tests;

public class AiValidationTests
{
    static readonly ThemeManifest T = StarterThemes.All[0]; // widgets "clock" and "calendar"
    /// <summary>
    /// With an id, the refinement is scoped to that one widget; with null it may touch the whole
    /// theme.
    /// </summary>
    static ThemeManifest Refine(string json, string? id = null) => ThemeRefinement.ParseAndApply(json, T, id);

    [Fact]
    public void RefinementAppliesAnEditAndKeepsSingleWidgetModeInScope()
    {
        var next = Refine("""{"description":"Warmer","palette":{"accent":"#FF8800"},"widgetUpdates":[{"id":"clock","title":"TIME"}]}""");
        // Only the given palette entry changes; unnamed entries such as the background keep their
        // values.
        Assert.Equal(("#FF8800", T.Palette.Background, "TIME"), (next.Palette.Accent, next.Palette.Background, next.Widgets[0].Title));
        var single = Refine("""{"description":"d","widgetUpdates":[{"id":"clock","text":"hi"}]}""", "clock");
        Assert.Equal(("hi", T.Palette, T.Widgets[1]), (single.Widgets[0].Text, single.Palette, single.Widgets[1]));
        // In single-widget scope, a palette change or an update to another widget is refused
        // rather than ignored.
        Assert.Throws<InvalidDataException>(() => Refine("""{"description":"d","palette":{"accent":"#FF8800"}}""", "clock"));
        Assert.Throws<InvalidDataException>(() => Refine("""{"description":"d","widgetUpdates":[{"id":"calendar","title":"x"}]}""", "clock"));
        // Sets the font both on the clock's design and on its layer, so the reset below must clear
        // it at both levels.
        var layered = T with { Widgets = [T.Widgets[0] with { Design = DesignCatalog.Resolve(T.Widgets[0]) with { Font = "Georgia", Layers = [new("text", 0, 0, 1, 1, Font: "Georgia")] } }, T.Widgets[1]] };
        var reset = ThemeRefinement.ParseAndApply("""{"description":"d","widgetUpdates":[{"id":"clock","design":{"reset":["font"]}}]}""", layered);
        Assert.Equal((null, null), (reset.Widgets[0].Design!.Font, reset.Widgets[0].Design!.Layers![0].Font));
    }

    [Fact]
    public void RefinementRefusesANoOpAndAnEditThatAlsoRemoves()
    {
        // A reply that only rewrites the description counts as a no-op and is refused.
        Assert.Throws<InvalidDataException>(() => Refine("""{"description":"Only new words"}"""));
        Assert.Throws<InvalidDataException>(() => Refine("""{"description":"d","widgetUpdates":[{"id":"clock","title":"a"}],"removeWidgetIds":["clock"]}"""));
    }

    /// <summary>
    /// Builds four-layer artwork; line appends extra JSON to the line layer and binding replaces
    /// the main text binding. Art(",\"fill\":\"#123456\"") adds a literal hex fill, which the next
    /// test expects refused because the other layers use palette role names.
    /// </summary>
    static string Art(string line = "", string binding = "time") => $$"""
        {"description":"Big type on a quiet card","layers":[
        {"type":"rect","x":0,"y":0,"width":1,"height":1,"fill":"surface"},
        {"type":"text","x":0.1,"y":0.15,"width":0.8,"height":0.45,"binding":"{{binding}}","fontSize":72,"fill":"foreground"},
        {"type":"line","x":0.1,"y":0.65,"width":0.8,"height":0{{line}}},
        {"type":"text","x":0.1,"y":0.72,"width":0.6,"height":0.12,"binding":"date","fill":"muted"}]}
        """;

    [Fact]
    public void RedesignReplacesTheWidgetArtwork()
    {
        var next = AiRedesign.Apply(Art(), T, "clock");
        var clock = next.Widgets[0];
        // The layer count is 4, matching Art, and the revision goes from 0 to 1.
        Assert.Equal(("custom", 4, 1), (clock.Design!.Composition, clock.Design.Layers!.Count, clock.RedesignRevision));
        Assert.Same(T.Widgets[1], next.Widgets[1]);
        // Applying the same artwork again to the result is refused as a repeat, and so is artwork
        // whose fingerprint is in the list of earlier fingerprints passed in.
        Assert.Throws<InvalidDataException>(() => AiRedesign.Apply(Art(), next, "clock"));
        Assert.Throws<InvalidDataException>(() => AiRedesign.Apply(Art(), T, "clock", [AiRedesign.Fingerprint(clock.Design.Layers)]));
    }

    [Fact]
    public void RedesignRefusesNewColoursAndALostClock()
    {
        Assert.Throws<InvalidDataException>(() => AiRedesign.Apply(Art(",\"fill\":\"#123456\""), T, "clock"));
        // Binding the text to weekday drops the time binding, so the clock no longer shows the
        // time.
        Assert.Throws<InvalidDataException>(() => AiRedesign.Apply(Art(binding: "weekday"), T, "clock"));
    }

    /// <summary>
    /// The caption text "NOW" matches the clock widget's title in T.
    /// </summary>
    const string Web = """
        {"description":"Digital clock with its label","spec":{"root":"r","elements":{
        "r":{"type":"Layout","props":{"direction":"row"},"children":["c","t"]},
        "c":{"type":"Clock","props":{"appearance":"digital"},"children":[]},
        "t":{"type":"Text","props":{"text":"NOW","size":"caption"},"children":[]}}}}
        """;

    [Fact]
    public void WebArtworkIsAppliedToTheWidget()
    {
        var clock = WebCatalog.Apply(Web, T, "clock").Widgets[0];
        // Variant stays "hero", the variant the starter clock already had.
        Assert.Equal(("c", "hero", 1), (clock.Design!.Web!.Elements["r"].Children[0], clock.Design.Variant, clock.RedesignRevision));
    }

    [Fact]
    public void WebArtworkRefusesARepeatALostClockAndALostLabel()
    {
        var applied = WebCatalog.Apply(Web, T, "clock");
        Assert.Throws<InvalidDataException>(() => WebCatalog.Apply(Web, applied, "clock"));
        // Replacing the Clock element with a Rule leaves no live clock.
        Assert.Throws<InvalidDataException>(() => WebCatalog.Apply(Web.Replace("\"Clock\",\"props\":{\"appearance\":\"digital\"}", "\"Rule\",\"props\":{}"), T, "clock"));
        // Runs against the applied theme, so what is refused is the lost "NOW" label.
        Assert.Throws<InvalidDataException>(() => WebCatalog.Apply(Web.Replace("\"text\":\"NOW\"", "\"binding\":\"date\""), applied, "clock"));
    }

    /// <summary>
    /// coverageBudget asks for 0.9, and the calendar's bounds coincide exactly with the protected
    /// region.
    /// </summary>
    const string Plan = """
        {"action":"recompose","observation":"Open sky on the left","direction":"Float the clock over the sky","coverageBudget":0.9,
        "protectedRegions":[{"x":0.5,"y":0.3,"width":0.2,"height":0.2}],"widgets":[
        {"id":"clock","kind":"clock","bounds":{"x":0.06,"y":0.1,"width":0.42,"height":0.3},"role":"anchor","treatment":"Large type","framing":"floating","reason":"Sky"},
        {"id":"calendar","kind":"calendar","bounds":{"x":0.55,"y":0.3,"width":0.2,"height":0.2},"role":"support","treatment":"Small","framing":"soft","reason":"Beside"}]}
        """;

    [Fact]
    public void CompositionPlanIsFittedClearOfTheSubjectAndApplied()
    {
        var plan = CompositionRules.ParseModelPlan(Plan);
        // The parsed budget is 0.32, not the 0.9 requested.
        Assert.Equal(0.32, plan.CoverageBudget);
        // With the flag true, the clock keeps its planned bounds, and the calendar keeps its
        // 0.2×0.2 size while being moved out of the subject's clearance area.
        var fitted = CompositionRules.Fit(plan, T, true, null);
        var calendar = fitted.Widgets[1].Bounds;
        Assert.Equal(plan.Widgets[0], fitted.Widgets[0]);
        Assert.Equal((0.2, 0.2), (calendar.Width, calendar.Height));
        Assert.True(SceneAnalysis.Intersection(CompositionRules.SubjectClearance(plan.ProtectedRegions[0]), calendar) <= 0.00001);
        var result = CompositionRules.Apply(fitted, T, T, false);
        var (clock, cal) = (result.Widgets[0], result.Widgets[1]);
        // Floating framing gives the clock no surface and a background opacity of 0, while soft
        // framing gives the calendar glass at 0.18.
        Assert.Equal((0.06, 0.1, 0.3, "none", 0d), (clock.X, clock.Y, clock.Height, clock.Design!.Surface, clock.Design.BackgroundOpacity));
        Assert.Equal((calendar.X, calendar.Y, "glass", 0.18), (cal.X, cal.Y, cal.Design!.Surface, cal.Design.BackgroundOpacity));
    }

    [Fact]
    public void CompositionRefusesWrongScopeInventedSubjectsAndNoClearSpace()
    {
        var plan = CompositionRules.ParseModelPlan(Plan);
        // The Apply call with its final flag set to true is refused for this plan.
        Assert.Throws<InvalidDataException>(() => CompositionRules.Apply(plan, T, T, true));
        Assert.Throws<InvalidDataException>(() => CompositionRules.Fit(plan, T, false, null));
        // A protected region covering the whole screen leaves no clear space.
        Assert.Throws<InvalidDataException>(() => CompositionRules.Fit(plan with { ProtectedRegions = [new(0, 0, 1, 1)] }, T, true, null));
        // A plan listing only the clock does not cover both widgets of T.
        Assert.Throws<InvalidDataException>(() => CompositionRules.Fit(plan with { Widgets = plan.Widgets[..1] }, T, true, null));
    }

    [Fact]
    public void PreciseEditClearsOnlyTheSelectedBackground()
    {
        Assert.True(PreciseEdits.TryApply("make the background transparent", T, "clock", out var result));
        // Only the background becomes transparent; the content stays fully opaque.
        Assert.Equal((0d, 1d), (result.Widgets[0].Design!.BackgroundOpacity, result.Widgets[0].Design!.ContentOpacity));
        Assert.Equal(T.Widgets[1], result.Widgets[1]);
        // A request that mentions the wallpaper, or has no selected widget, is not handled, and
        // the out value is then the same theme instance.
        Assert.False(PreciseEdits.TryApply("make the wallpaper background transparent", T, "clock", out result));
        Assert.False(PreciseEdits.TryApply("make the background transparent", T, null, out result));
        Assert.Same(T, result);
    }
}
