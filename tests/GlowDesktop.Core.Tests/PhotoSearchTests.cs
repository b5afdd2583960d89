/*
 * Exercises PhotoSearch against a fake HTTP handler that records every requested URI and answers
 * by host, so search filtering, credit building and download checks run without a network. The
 * canned Openverse and Wikimedia Commons payloads mix one expected survivor per source with
 * entries the search test expects to be dropped: the 1000×800 and 1920×1700 photos, the mature
 * one, the one hosted on example.com and the "All rights reserved" Commons page. The failure test
 * makes every request return 503. The download tests script redirects: a relative redirect to an
 * image must succeed, while a foreign host, a redirect to a private address and non-image content
 * must each throw InvalidDataException.
 */
using System.Net;
using System.Text;

namespace GlowDesktop.Core.Tests;

public class PhotoSearchTests
{
    /// <summary>
    /// Replays the supplied answer function for every request and records each URI. The lock keeps
    /// Asked consistent if requests arrive on several threads at once.
    /// </summary>
    sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<Uri> Asked = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) { lock (Asked) Asked.Add(request.RequestUri!); return Task.FromResult(answer(request)); }
    }

    /// <summary>
    /// Wraps a body in a 200 response with UTF-8 application/json content.
    /// </summary>
    static HttpResponseMessage Json(string body) => new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Builds one Openverse result object. The $$ raw string keeps single braces literal JSON and
    /// interpolates only inside double braces. The empty creator is what makes the search test
    /// expect "Unknown creator" for ov1.
    /// </summary>
    static string Openverse(string id, int width, int height, string url, bool mature = false) => $$"""
        {"id":"{{id}}","url":"{{url}}","width":{{width}},"height":{{height}},"mature":{{(mature ? "true" : "false")}},"title":"Lake {{id}}","creator":"","license":"by","license_version":"4.0",
         "license_url":"https://creativecommons.org/licenses/by/4.0/","foreign_landing_url":"https://www.flickr.com/photos/x/{{id}}","source":"flickr"}
        """;

    /// <summary>
    /// Builds one Commons page entry keyed by page id. The artist value is HTML with an escaped
    /// ampersand, which the search test expects to come back as plain "Ana &amp; Bo". Page 7's
    /// protocol-relative license URL is expected back with an https prefix.
    /// </summary>
    static string Commons(string page, string license, string licenseUrl) => $$"""
        "{{page}}":{"title":"File:Lake {{page}}.jpg","imageinfo":[{"url":"https://upload.wikimedia.org/c/{{page}}.jpg","thumburl":"https://upload.wikimedia.org/c/1920px-{{page}}.jpg",
         "descriptionurl":"https://commons.wikimedia.org/wiki/File:Lake_{{page}}.jpg","width":4000,"height":2500,
         "extmetadata":{"LicenseShortName":{"value":"{{license}}"},"LicenseUrl":{"value":"{{licenseUrl}}"},"Artist":{"value":"<a href=\"x\">Ana &amp; Bo</a>"} } }]}
        """;

    /// <summary>
    /// Routes requests by host. Any other host, en.wikipedia.org included, gets a 404.
    /// </summary>
    static HttpResponseMessage Answer(HttpRequestMessage r) => r.RequestUri!.Host switch
    {
        "api.openverse.org" => Json("{\"results\":[" + string.Join(",",
            Openverse("ov1", 1920, 1080, "https://live.staticflickr.com/1/ov1.jpg"), Openverse("small", 1000, 800, "https://live.staticflickr.com/1/s.jpg"),
            Openverse("tall", 1920, 1700, "https://live.staticflickr.com/1/t.jpg"), Openverse("adult", 1920, 1080, "https://live.staticflickr.com/1/a.jpg", true),
            Openverse("elsewhere", 1920, 1080, "https://example.com/e.jpg")) + "]}"),
        "commons.wikimedia.org" => Json("{\"query\":{\"pages\":{" + string.Join(",",
            Commons("7", "CC BY-SA 4.0", "//creativecommons.org/licenses/by-sa/4.0"), Commons("8", "All rights reserved", "https://example.com/l")) + "}}}"),
        _ => new(HttpStatusCode.NotFound)
    };

    [Fact]
    public async Task SearchKeepsLicensedLandscapesFromOpenverseAndCommons()
    {
        var handler = new Handler(Answer);
        // A random six-character suffix makes the query different on each run. The URI check
        // further down matches only the "alpine lake" prefix.
        var found = await new PhotoSearch(new HttpClient(handler)).SearchAsync("alpine lake " + Guid.NewGuid().ToString("N")[..6], default);
        // Sorting the ids keeps the assertion independent of which source answers first.
        Assert.Equal(["commons-7", "ov1"], found.Select(p => p.Id).Order());
        var commons = found.Single(p => p.Id == "commons-7").Credit;
        Assert.Equal(("Ana & Bo", "https://creativecommons.org/licenses/by-sa/4.0", "Wikimedia Commons"), (commons.Creator, commons.LicenseUrl, commons.Provider));
        Assert.Equal("Unknown creator", found.Single(p => p.Id == "ov1").Credit.Creator);
        // The query must encode the space as %20 and request license_type=commercial.
        Assert.Contains(handler.Asked, u => u.AbsoluteUri.StartsWith("https://api.openverse.org/v1/images/?q=alpine%20lake") && u.Query.Contains("license_type=commercial"));
        Assert.DoesNotContain(handler.Asked, u => u.Host == "en.wikipedia.org");
    }

    [Fact]
    public async Task SearchReportsUnreachableSources()
    {
        var failures = new List<string>();
        // The failure callback appends under a lock because reports may come from more than one
        // task.
        var search = new PhotoSearch(new HttpClient(new Handler(_ => new(HttpStatusCode.ServiceUnavailable)))) { InspectFailure = m => { lock (failures) failures.Add(m); } };
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => search.SearchAsync("storm " + Guid.NewGuid().ToString("N")[..6], default));
        Assert.Contains("could not be reached", error.Message);
        // One search with every source failing must produce exactly three failure reports, along
        // with the "could not be reached" exception.
        Assert.Equal(3, failures.Count);
        // A query containing a newline must also be refused with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => search.SearchAsync("a\nb", default));
    }

    /// <summary>
    /// A 1920×1080 candidate with a fixed CC0 credit. Only the URL differs between the download
    /// cases.
    /// </summary>
    static PhotoCandidate Photo(string url) => new("p", new Uri(url), 1920, 1080, new("t", "c", "CC0", "https://creativecommons.org/", "https://commons.wikimedia.org/", "x"));

    [Fact]
    public async Task DownloadFollowsCheckedRedirectsToAnImage()
    {
        // /a.jpg answers 302 with a relative Location. Every other path returns three JPEG bytes,
        // so success means the relative /b.jpg was resolved against upload.wikimedia.org and
        // followed.
        var handler = new Handler(r => r.RequestUri!.AbsolutePath == "/a.jpg"
            ? new(HttpStatusCode.Found) { Headers = { Location = new Uri("/b.jpg", UriKind.Relative) } }
            : new(HttpStatusCode.OK) { Content = new ByteArrayContent([1, 2, 3]) { Headers = { ContentType = new("image/jpeg") } } });
        Assert.Equal([1, 2, 3], await new PhotoSearch(new HttpClient(handler)).DownloadAsync(Photo("https://upload.wikimedia.org/a.jpg"), default));
    }

    [Fact]
    public async Task DownloadRefusesUnapprovedHostsRedirectsAndContent()
    {
        var search = new PhotoSearch(new HttpClient(new Handler(r => r.RequestUri!.AbsolutePath == "/a.jpg"
            ? new(HttpStatusCode.Found) { Headers = { Location = new Uri("https://10.0.0.1/x.jpg") } }
            : new(HttpStatusCode.OK) { Content = new StringContent("<html>") })));
        // The three cases are refused for different reasons: example.com as the starting host,
        // a.jpg for its redirect target, and b.jpg for its non-image body.
        foreach (var url in new[] { "https://example.com/b.jpg", "https://upload.wikimedia.org/a.jpg", "https://upload.wikimedia.org/b.jpg" })
            await Assert.ThrowsAsync<InvalidDataException>(() => search.DownloadAsync(Photo(url), default));
    }
}
