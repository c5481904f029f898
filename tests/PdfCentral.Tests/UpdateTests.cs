/*
 * Tests the update service and usage reporting. The update plan is chosen from install scope,
 * whether a download URL exists and whether the folder is writable. The update check reads a
 * manifest from a local feed file, and downloads come from a loopback HTTP server that answers
 * with a chosen status and body. The class shares the "AppData" collection because it sets
 * XDG_DATA_HOME and reads files under AppSettings.Dir.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using PdfCentral.Core;
using Xunit;

namespace PdfCentral.Tests;

[Collection("AppData")]
public class UpdateTests
{
    [Theory]
    [InlineData(InstallScope.Portable, true, true, UpdatePlan.PortableInPlace)]
    [InlineData(InstallScope.Portable, true, false, UpdatePlan.ManualDownload)]
    [InlineData(InstallScope.Portable, false, true, UpdatePlan.ManualDownload)]
    [InlineData(InstallScope.AllUsers, false, false, UpdatePlan.Installed)]
    [InlineData(InstallScope.CurrentUser, false, false, UpdatePlan.Installed)]
    public void PlanFollowsTheTruthTable(InstallScope scope, bool url, bool writable, UpdatePlan expected) =>
        Assert.Equal(expected, UpdateService.ChoosePlan(scope, url, writable));

    [Fact]
    public async Task CheckOffersANewerReleaseUnlessSkippedOrUnreadable()
    {
        var current = VersionInfo.Current;
        // Raising the minor version gives a release that is surely newer than the running one.
        string newer = $"{current.Major}.{current.Minor + 1}.0";

        var offered = await Check(Manifest(newer, null), skipped: null);
        Assert.True(offered.UpdateAvailable);
        Assert.Equal(Version.Parse(newer), offered.NewVersion);
        Assert.Equal("https://example.invalid/setup.exe", offered.Release!.Url);
        Assert.Equal(("Fixes", "https://example.invalid/notes"), (offered.Notes, offered.NotesUrl));

        var same = await Check(Manifest(current.ToString(), null), skipped: null);
        Assert.False(same.UpdateAvailable);
        Assert.Null(same.Error);
        // A skipped version is expected to stay hidden.
        Assert.False((await Check(Manifest(newer, null), skipped: newer)).UpdateAvailable);
        // It is offered again when the manifest names it as the minimum supported version.
        Assert.True((await Check(Manifest(newer, min: newer), skipped: newer)).UpdateAvailable);
        // A cut-off manifest is expected to come back as an Error in the result rather than as an
        // exception.
        Assert.NotNull((await Check("{ \"latest\": ", skipped: null)).Error);
    }

    [Fact]
    public async Task DownloadIsKeptOnlyWhenItsSha256Matches()
    {
        byte[] body = RandomNumberGenerator.GetBytes(100_000);
        using var server = new Loopback();
        server.Body = body;
        var release = new PlatformRelease
        {
            Url = server.Url + "setup.exe", Size = body.Length,
            Sha256 = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant(),
            PortableUrl = server.Url + "portable.exe", PortableSha256 = new string('0', 64),
        };
        var service = new UpdateService(new AppSettings(), null);

        string kept = await service.DownloadInstallerAsync(release, null, default);
        Assert.Equal(body, File.ReadAllBytes(kept));
        File.Delete(kept);
        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadPortableAsync(release, null, default));
        // A rejected download is expected to leave no file next to the kept installer.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(kept)!, "portable.exe")));
    }

    [Fact]
    public async Task UsagePingSendsCountedRunsOnceAndKeepsThemOnAnError()
    {
        // A fresh data folder makes the run count start at zero and gives usage.json a private
        // place.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        using var server = new Loopback { Status = 500 };
        using var http = new HttpClient();
        UsageReporting.CountRun(true);
        UsageReporting.CountRun(true);

        // The first report gets a 500 answer, so both runs are expected to stay pending. The
        // second report resends them and gets 200, which clears them. The third has nothing to
        // send, so there are two posts, each with runs equal to 2.
        await UsageReporting.ReportAsync(http, server.Url, true);
        server.Status = 200;
        await UsageReporting.ReportAsync(http, server.Url, true);
        await UsageReporting.ReportAsync(http, server.Url, true);

        Assert.Equal(2, server.Posts.Count);
        Assert.All(server.Posts, p => Assert.Equal(2, JsonDocument.Parse(p).RootElement.GetProperty("runs").GetInt32()));
        var store = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppSettings.Dir, "usage.json")));
        Assert.Equal(0, store.RootElement.GetProperty("PendingRuns").GetInt32());
    }

    private static string Manifest(string version, string? min) => JsonSerializer.Serialize(new UpdateManifest
    {
        Latest = version, Notes = "Fixes", NotesUrl = "https://example.invalid/notes",
        Platforms = new() { [UpdateService.PlatformKey] = new PlatformRelease
            { Version = version, Url = "https://example.invalid/setup.exe", MinSupportedVersion = min } },
    });

    private static Task<UpdateCheckResult> Check(string json, string? skipped)
    {
        string feed = Path.Combine(Directory.CreateTempSubdirectory().FullName, "version.json");
        File.WriteAllText(feed, json);
        // Each check gets its own feed file and settings, with the skipped version under test.
        return new UpdateService(new AppSettings { SkippedUpdateVersion = skipped }, feed).CheckAsync();
    }

    /// <summary>A loopback HTTP server that records POST bodies and answers Status with Body.</summary>
    private sealed class Loopback : IDisposable
    {
        private readonly HttpListener _listener = new();
        public string Url { get; }
        public int Status { get; set; } = 200;
        public byte[] Body { get; set; } = [];
        public List<string> Posts { get; } = new();

        /// <summary>
        /// Binds a TcpListener to port 0 to get a free port, then stops it so HttpListener can take
        /// that port.
        /// </summary>
        public Loopback()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The request loop runs in the background until Dispose closes the listener.
            // GetContextAsync then throws, and the catch ends the loop.
            _ = Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        var ctx = await _listener.GetContextAsync();
                        if (ctx.Request.HttpMethod == "POST")
                            Posts.Add(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync());
                        // Every request gets the current Status and Body, so a test can change
                        // Status between calls.
                        ctx.Response.StatusCode = Status;
                        await ctx.Response.OutputStream.WriteAsync(Body);
                        ctx.Response.Close();
                    }
                }
                catch { /* listener closed */ }
            });
        }

        public void Dispose() => _listener.Close();
    }
}
