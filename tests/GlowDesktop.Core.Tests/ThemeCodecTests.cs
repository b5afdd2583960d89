/*
 * Checks that theme manifests survive a serialize-parse-serialize round trip, that Validate and
 * Parse reject manifests breaking a rule, and that AtomicFile.ReadBounded enforces its byte limit.
 */
using GlowDesktop.Core;

public class ThemeCodecTests
{
    [Fact]
    public void BuiltInScenesRoundTripAndValidate()
    {
        // The preview migrates every widget to a web bridge before it is applied or saved.
        foreach (var scene in StarterThemes.All.Concat([FunctionalScenes.Hearth, CraftScenes.Atelier]))
        foreach (var theme in new[] { scene, WebMigration.Ensure(scene) })
        {
            // Comparing JSON text instead of records shows that parsing loses and reorders
            // nothing.
            var json = ThemeCodec.Serialize(theme);
            Assert.Equal(json, ThemeCodec.Serialize(ThemeCodec.Parse(json)));
        }
        Assert.Contains(StarterThemes.All[0].Widgets, w => w.Kind == "clock");
    }

    [Fact]
    public void ManifestBreakingARuleIsRejected()
    {
        var t = StarterThemes.All[0];
        var clock = t.Widgets[0];
        var json = ThemeCodec.Serialize(t);
        // The three broken manifests are a named-colour accent, the clock moved to X = .7, and the
        // same widget listed twice.
        foreach (var bad in new[] { t with { Palette = t.Palette with { Accent = "orange" } }, t with { Widgets = [clock with { X = .7 }] }, t with { Widgets = [clock, clock] } })
            Assert.Throws<InvalidDataException>(() => ThemeCodec.Validate(bad));
        // Prepending an extra "NAME" key to otherwise valid JSON must make Parse fail.
        Assert.Throws<InvalidDataException>(() => ThemeCodec.Parse("{\"NAME\":\"x\"," + json[1..]));
        // Dropping the last two characters leaves truncated JSON, which must be refused rather
        // than partly read.
        Assert.Throws<InvalidDataException>(() => ThemeCodec.Parse(json[..^2]));
    }

    [Fact]
    public void ReadBoundedRefusesAFileOverItsLimit()
    {
        var path = Path.GetTempFileName();
        try
        {
            // "héllo" is five characters but six UTF-8 bytes, so a limit of 6 passes and 5 throws.
            // This shows the limit counts bytes.
            AtomicFile.Write(path, "héllo");
            Assert.Equal("héllo", AtomicFile.ReadBounded(path, 6));
            Assert.Throws<InvalidDataException>(() => AtomicFile.ReadBounded(path, 5));
        }
        finally { File.Delete(path); }
    }
}
