/*
 * Counts application runs in a JSON file under the settings directory and, no more than once every
 * seven days, posts the pending count with an install ID, version, OS and install scope to an
 * endpoint the caller supplies. CountRun and ReportAsync both return early unless the user allows
 * reporting and neither an environment variable nor machine registry policy switches it off. Every
 * read-modify-write of the file runs under one lock. The counter is reduced by the reported batch
 * only after a successful response. All failures are swallowed.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace PdfCentral.Core;

public static class UsageReporting
{
    public const string AppId = "pdfcentral";
    const int FlushAfterRuns = 20;
    static readonly object Sync = new();
    static int _sessionRuns;

    static string FilePath => Path.Combine(AppSettings.Dir, "usage.json");

    public static bool BlockedByPolicy
    {
        get
        {
            string? env = Environment.GetEnvironmentVariable("VALSAVAN_USAGE_REPORTING");
            // Matching is exact and case-sensitive, so "FALSE" or "no" fall through to the
            // registry check.
            if (env == "0" || env == "false" || env == "off") return true;
            // The app-specific key is checked first, then the vendor-wide key; either one
            // disabling is enough to block.
            return PolicyOff(@"SOFTWARE\ValsaVan\" + AppId) || PolicyOff(@"SOFTWARE\ValsaVan");
        }
    }

    static bool PolicyOff(string subKey)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(subKey);
            // Only an integer value of exactly 0 disables; a missing key, a string value or any
            // other number leaves reporting on.
            return key?.GetValue("UsageReporting") is int v && v == 0;
        }
        catch { return false; }
    }

    public static void CountRun(bool userAllows)
    {
        if (!userAllows || BlockedByPolicy) return;
        try
        {
            // Load returns an empty Store when the file is missing or unreadable, so a corrupt
            // file restarts the count at 1.
            lock (Sync) { var s = Load(); s.PendingRuns++; Save(s); }
        }
        catch { }
    }

    public static async Task ReportAsync(HttpClient http, string pingUrl, bool userAllows)
    {
        if (!userAllows || BlockedByPolicy) return;
        try
        {
            if (string.IsNullOrEmpty(pingUrl)) return;

            int batch;
            Uri uri;
            Store s;
            lock (Sync)
            {
                s = Load();
                if (s.PendingRuns <= 0) return; // nothing new in a batch that already reported
                // A never-reported store holds DateTime.MinValue, so the first report passes; a
                // report three days ago returns here and runs keep accumulating.
                if (DateTime.UtcNow - s.LastReportUtc < TimeSpan.FromDays(7)) return;
                // Saved at the Save call below before sending, so the same ID is reused by every
                // later report.
                if (string.IsNullOrEmpty(s.Id)) s.Id = Guid.NewGuid().ToString();
                // A relative or malformed URL throws here and is swallowed by the outer catch.
                uri = new Uri(pingUrl, UriKind.Absolute);
                // Only HTTPS, or plain HTTP to a loopback host, may receive the data.
                if (!IsAllowedReportingScheme(uri)) return;
                // Snapshot the count; runs counted while the request is in flight stay pending
                // after the later subtraction.
                batch = s.PendingRuns;
                Save(s);
            }

            string body = JsonSerializer.Serialize(new Payload {
                App = AppId, Id = s.Id, Ver = VersionInfo.Display,
                Os = Environment.OSVersion.Version.ToString(), Edition = InstallEdition(),
                Runs = batch,
            });
            using var req = new HttpRequestMessage(HttpMethod.Post, uri)
            { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            req.Headers.UserAgent.ParseAdd($"{AppId}/{VersionInfo.Display}");
            // On timeout SendAsync throws, the catch swallows it, and the counter and last-report
            // time stay unchanged.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var resp = await http.SendAsync(req, cts.Token);
            // Only clear the pending counter once the endpoint has actually accepted it — a
            // failed/404'd POST must not silently discard usage that was never recorded upstream.
            if (resp.IsSuccessStatusCode) lock (Sync) { s = Load(); s.PendingRuns = Math.Max(0, s.PendingRuns - batch); s.LastReportUtc = DateTime.UtcNow; Save(s); }
        }
        catch { /* swallowed — reporting never surfaces */ }
    }

    static bool IsAllowedReportingScheme(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps
        || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);

    static string InstallEdition()
    {
        try
        {
            // Any failure reading the install scope is reported as "unknown" instead of aborting
            // the report.
            return InstallInfo.Scope.ToString().ToLowerInvariant();
        }
        catch { return "unknown"; }
    }

    // --- Storage -----------------------------------------------------------

    sealed class Store
    {
        [JsonPropertyName("Id")]
        public string? Id { get; set; }
        [JsonPropertyName("PendingRuns")]
        public int PendingRuns { get; set; }
        [JsonPropertyName("LastReportUtc")]
        public DateTime LastReportUtc { get; set; }
    }

    /// <summary>
    /// Lowercase JSON keys form the wire format posted to the endpoint.
    /// </summary>
    sealed class Payload
    {
        [JsonPropertyName("app")]
        public string? App { get; set; }
        [JsonPropertyName("id")]
        public string? Id { get; set; }
        [JsonPropertyName("ver")]
        public string? Ver { get; set; }
        [JsonPropertyName("os")]
        public string? Os { get; set; }
        [JsonPropertyName("edition")]
        public string? Edition { get; set; }
        [JsonPropertyName("runs")]
        public int Runs { get; set; }
    }

    static Store Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) ?? new Store();
        }
        catch { }
        return new Store();
    }

    static void Save(Store s)
    {
        try
        {
            Directory.CreateDirectory(AppSettings.Dir);
            // A failed write is dropped silently, so that change to the count is lost.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
