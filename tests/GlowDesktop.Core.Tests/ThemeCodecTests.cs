using GlowDesktop.Core;

public class ThemeCodecTests
{
    [Fact]
    public void BuiltInScenesRoundTripAndValidate()
    {
        foreach (var theme in StarterThemes.All.Concat([FunctionalScenes.Hearth, CraftScenes.Atelier]))
        {
            var json = ThemeCodec.Serialize(theme);
            Assert.Equal(json, ThemeCodec.Serialize(ThemeCodec.Parse(json)));
        }
        Assert.Contains(StarterThemes.All[0].Widgets, w => w.Kind == "clock");
    }
}
