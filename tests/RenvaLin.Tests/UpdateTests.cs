/*
 * Stands up a small HTTP release feed on a free loopback port, points an App at it through
 * UpdateFeedUrl, and swaps the served release document between requests to the update check
 * endpoint. A background loop reads the shared document string on each request, so each
 * reassignment changes what the next check sees. The test covers a newer release, an older
 * release, a different product, a refused redirect and a missing feed setting.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RenvaLin.Tests;

public sealed class UpdateTests
{
    /// <summary>
    /// Builds a release document in which only product and version vary; the other fields are fixed
    /// filler that the check must accept.
    /// </summary>
    static string Release(string product, string version) => System.Text.Json.JsonSerializer.Serialize(new
    {
        schemaVersion = 1, product, version, channel = "stable", platform = "win-x64", publishedAt = "2026-12-01T12:00:00Z", releaseNotes = "Fixes.",
        downloads = new { installer = new { filename = "setup.exe", size = 1, sha256 = "00", url = "http://127.0.0.1/setup.exe" }, zip = new { filename = "app.zip", size = 1, sha256 = "00", url = "http://127.0.0.1/app.zip" } }
    });

    [Fact]
    public async Task ChecksThePublishedReleaseAgainstThisVersion()
    {
        // Binding to port 0 lets the OS choose a free port; the probe is stopped so HttpListener
        // can claim that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var feed = $"http://127.0.0.1:{port}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(feed);
        listener.Start();
        var document = "";
        // Fire-and-forget loop that answers one request at a time until the listener stops.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // The /moved path answers 302 towards the real document, so the App configured
                // with it meets a redirect.
                if (context.Request.Url!.AbsolutePath == "/moved") { context.Response.StatusCode = 302; context.Response.RedirectLocation = feed + "release.json"; }
                else await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(document));
                context.Response.Close();
            }
        });

        using var app = new App(("UpdateFeedUrl", feed + "release.json"));
        var client = app.CreateClient();
        // The running version is read from the app itself, so the assertion needs no fixed
        // version.
        var version = (await client.GetAsync("/api/updates/version").Json200()).GetProperty("version").GetString()!;
        document = Release("renvalin", "99.0.0");
        var check = await client.GetAsync("/api/updates/check").Json200();
        // With 99.0.0 published, the check is expected to report it as newer than the current
        // version.
        Assert.Equal((version, "99.0.0", true), (check.GetProperty("currentVersion").GetString(), check.GetProperty("publishedVersion").GetString(), check.GetProperty("updateAvailable").GetBoolean()));
        document = Release("renvalin", "0.0.1");
        // A published 0.0.1 is expected not to count as an update.
        Assert.False((await client.GetAsync("/api/updates/check").Json200()).GetProperty("updateAvailable").GetBoolean());
        document = Release("other", "99.0.0");
        Assert.Equal("The release feed is for a different product.", await client.GetAsync("/api/updates/check").Error());

        using var moved = new App(("UpdateFeedUrl", feed + "moved"));
        Assert.Equal("The release feed redirected; redirects are refused.", await moved.CreateClient().GetAsync("/api/updates/check").Error());
        using var unset = new App();
        // An App built with no settings has no feed URL and reports this configuration message.
        Assert.Equal("Update checks are not configured. Set UpdateFeedUrl to the published release document.", await unset.CreateClient().GetAsync("/api/updates/check").Error());
        listener.Stop();
    }
}
