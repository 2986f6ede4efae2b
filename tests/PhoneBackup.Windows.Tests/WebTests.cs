/*
 * Checks the server outside the JSON API. The plain-HTTP listener on Port+1 serves only the setup
 * page and the CA certificate it links to; the HTTPS listener serves the web uploader page and its
 * script.
 */
using System.Net;
using System.Text.RegularExpressions;
using static PhoneBackup.Windows.Tests.Harness;

namespace PhoneBackup.Windows.Tests;

/// <summary>The iPhone's setup page on plain HTTP (Port+1) and the web uploader on HTTPS.</summary>
public sealed class WebTests
{
    [Fact]
    public async Task Setup_page_over_http_shows_the_ca_and_nothing_else()
    {
        await using var h = await StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{h.Config.Port + 1}/") };
        var page = await http.GetStringAsync("setup/");
        Assert.Contains(h.Identity.CaFingerprint, page);
        // The certificate link is read from the page's href ending in ".cer".
        var link = Regex.Match(page, "href=\"([^\"]+\\.cer)\"").Groups[1].Value;
        var cert = await http.GetAsync(link);
        Assert.Equal("application/x-x509-ca-cert", cert.Content.Headers.ContentType!.MediaType);
        Assert.Equal(h.Identity.CertificateAuthority.RawData, await cert.Content.ReadAsByteArrayAsync());
        // Neither the API nor the uploader can be reached over plain HTTP.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("api/v1/health")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("web/")).StatusCode);
    }

    [Fact]
    public async Task Web_uploader_is_served_over_https_with_its_script()
    {
        await using var h = await StartAsync();
        using var c = h.Client();
        // The leading slash leaves the /api/v1/ base address and goes to the site root.
        var page = await c.GetAsync("/web/");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        // The policy limits the page to its own origin, and no-store keeps it out of caches.
        Assert.Contains("default-src 'self'", page.Headers.GetValues("Content-Security-Policy").Single());
        Assert.Equal("no-store", page.Headers.CacheControl!.ToString());
        var html = await page.Content.ReadAsStringAsync();
        Assert.Contains("type=\"file\"", html);
        var script = await c.GetAsync(Regex.Match(html, "<script src=\"([^\"]+)\"").Groups[1].Value);
        Assert.Equal(HttpStatusCode.OK, script.StatusCode);
        // The script posts to /pair/confirm, so the web uploader pairs through the same API as a
        // phone.
        Assert.Contains("/pair/confirm", await script.Content.ReadAsStringAsync());
    }
}
