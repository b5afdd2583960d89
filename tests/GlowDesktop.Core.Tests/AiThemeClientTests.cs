/*
 * Drives the AI theme client against an in-memory HttpMessageHandler that records each request and
 * replies with a scripted chat answer picked by call count. The tests cover four paths: a planned
 * generation that must come back valid, a redesign of one widget, a rejected reply that is retried
 * and then reported, and cancellation. Each test builds its own Provider and client, so Seen only
 * ever holds that test's requests.
 */
using System.Net;
using System.Text.Json;
using GlowDesktop.Core;

public class AiThemeClientTests
{
    /// <summary>
    /// The answer delegate gets the 1-based number of the current request, because Seen.Add runs
    /// before answer is called, so n == 1 means the first request.
    /// </summary>
    sealed class Provider(Func<int, CancellationToken, Task<string>> answer) : HttpMessageHandler
    {
        public readonly List<(HttpRequestMessage Request, string Body)> Seen = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The body is read before replying so a test can later inspect the exact JSON sent,
            // such as the response format or image parts.
            Seen.Add((request, await request.Content!.ReadAsStringAsync(ct)));
            return new(HttpStatusCode.OK) { Content = new StringContent(await answer(Seen.Count, ct)) };
        }
    }

    /// <summary>
    /// Positional order is JsonMode true, StudioQuality false, WallpaperVision false, AutoRepair
    /// true, VisualInspiration false; the image_url check below depends on WallpaperVision being
    /// false.
    /// </summary>
    static readonly AiSettings Ai = new("https://ai.test/v1", "m", true, false, false, true, false);
    static readonly ThemeManifest Glow = StarterThemes.All[0];
    /// <summary>
    /// Analysis runs on a blank 16×12 buffer of 16*12*4 bytes, four bytes per pixel.
    /// </summary>
    static readonly WallpaperContext Dark = new("night", ["#101010"], [], "data:image/png;base64,AA==",
        SceneAnalysis.Analyze(new byte[16 * 12 * 4], 16, 12));
    /// <summary>
    /// A minimal web spec: a row layout root with one text element bound to the time.
    /// </summary>
    const string Web = """{"root":"r","elements":{"r":{"type":"Layout","props":{"direction":"row"},"children":["t"]},"t":{"type":"Text","props":{"binding":"time"},"children":[]}}}""";

    /// <summary>
    /// Wraps content in the choices[0].message.content shape of a chat-completions reply.
    /// </summary>
    static string Chat(string content) => JsonSerializer.Serialize(new { choices = new[] { new { message = new { content } } } });

    [Fact]
    public async Task GeneratedThemeIsPlannedPlacedAndValid()
    {
        // The plan puts the clock at 0.6, 0.1, while the theme reply below puts it at 0, 0; the
        // assertion expects the plan's position to win.
        var plan = """{"action":"new","observation":"dark","direction":"float","protectedRegions":[],"widgets":[{"id":"time","kind":"clock","bounds":{"x":0.6,"y":0.1,"width":0.3,"height":0.2},"role":"anchor","treatment":"type","framing":"floating","reason":"quiet"}]}""";
        var theme = $$$"""{"schemaVersion":4,"name":"Night","description":"A clock","mode":"dark","font":"Doppio One","palette":{"background":"#101010","surface":"#202020","foreground":"#F5F5F5","muted":"#BBBBBB","accent":"#F0B36A","secondary":"#8EC5C0"},"wallpaper":{"pattern":"solid","seed":1},"widgets":[{"id":"time","kind":"clock","title":"Time","x":0,"y":0,"width":0.2,"height":0.2,"design":{"web":{{{Web}}}}}]}""";
        // The first reply wraps the plan in a markdown json fence, so the client is expected to
        // accept fenced JSON; every later request gets the theme.
        var provider = new Provider((n, _) => Task.FromResult(Chat(n == 1 ? "```json\n" + plan + "\n```" : theme)));
        var client = new AiThemeClient(new HttpClient(provider));
        var result = await client.GenerateWebThemeAsync(Ai, "k", "a clock", Glow, default, null, "new", Dark, ["Doppio One"]);

        ThemeCodec.Validate(result);
        var widget = Assert.Single(result.Widgets);
        Assert.Equal((0.6, 0.1, "none"), (widget.X, widget.Y, widget.Design!.Surface));
        Assert.True(client.LastGeneratedWasNew);
        // The reply asked for a solid wallpaper, yet the starter theme's wallpaper is expected to
        // be kept.
        Assert.Equal(Glow.Wallpaper, result.Wallpaper);
        var (request, body) = provider.Seen[0];
        // The URL is the endpoint with /chat/completions appended, and the key goes in a Bearer
        // header.
        Assert.Equal(("https://ai.test/v1/chat/completions", "Bearer k"), (request.RequestUri!.ToString(), request.Headers.Authorization!.ToString()));
        Assert.Contains("\"json_object\"", body);
        Assert.DoesNotContain("image_url", body); // WallpaperVision is off
    }

    [Fact]
    public async Task RedesignFromTheFixtureShapeChangesOnlyTheSelectedWidget()
    {
        var artwork = $$"""{"description":"Row clock","spec":{{Web}}}""";
        // This reply uses an actions/stop/detail.text shape rather than chat choices, and the
        // client is expected to read the artwork from it.
        var fixture = JsonSerializer.Serialize(new { actions = new[] { new { type = "stop", detail = new { text = artwork } } } });
        var client = new AiThemeClient(new HttpClient(new Provider((_, _) => Task.FromResult(fixture))));
        var result = await client.RedesignWebAsync(Ai, "k", Glow, "clock");

        Assert.Equal("time", result.Widgets[0].Design!.Web!.Elements["t"].Props["binding"].GetString());
        // Assert.Same shows the unselected widget is the very same instance, not a rebuilt copy.
        Assert.Same(Glow.Widgets[1], result.Widgets[1]);
        // Apart from Design and RedesignRevision, the redesigned widget must equal the original.
        Assert.Equal(Glow.Widgets[0] with { Design = null }, result.Widgets[0] with { Design = null, RedesignRevision = 0 });
        Assert.Equal((Glow.Palette, Glow.Wallpaper), (result.Palette, result.Wallpaper));
    }

    [Fact]
    public async Task RejectedReplyIsRepairedThenReported()
    {
        // Every reply is the same empty artwork, so each attempt is rejected.
        var provider = new Provider((_, _) => Task.FromResult(Chat("""{"description":"","layers":[]}""")));
        var client = new AiThemeClient(new HttpClient(provider));
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => client.RedesignAsync(Ai, "k", Glow, "clock"));

        // Three requests are expected: the first try plus two repair requests, and the final
        // request's body carries the rejection message that is then thrown.
        Assert.Equal(3, provider.Seen.Count);
        Assert.Contains(error.Message, provider.Seen[2].Body);
    }

    [Fact]
    public async Task CancellationStopsTheRequestAndChangesNothing()
    {
        var before = ThemeCodec.Serialize(Glow);
        // The handler waits until the token cancels, which the source does after 50 ms.
        var client = new AiThemeClient(new HttpClient(new Provider(async (_, ct) => { await Task.Delay(Timeout.Infinite, ct); return ""; })));
        using var cancel = new CancellationTokenSource(50);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.GenerateWebThemeAsync(Ai, "k", "x", Glow, cancel.Token, null, "auto", Dark, []));

        // Comparing serialized text shows the shared starter theme was not changed, and no
        // composition was recorded.
        Assert.Equal(before, ThemeCodec.Serialize(Glow));
        Assert.Null(client.LastComposition);
    }
}
