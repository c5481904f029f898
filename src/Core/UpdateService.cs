/*
 * Checks for updates and carries one out. The check reads the update manifest from the settings'
 * feed, or from an override (an http(s) URL or a local file), takes this platform's release and
 * compares its version with the running one, honouring a skipped version unless the running one is
 * below the release's minimum supported version. An update is planned from the install scope: a
 * portable copy swaps its exe in place when a portable build is listed and its folder is writable,
 * an installed copy runs the installer (or, machine-wide, the scheduled update task), and anything
 * else is left to a manual download. Downloads are refused unless their size and SHA-256 match the
 * manifest.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace PdfCentral.Core;

/// <summary>Checks the update manifest, downloads a release and hands it over to be installed.</summary>
public sealed class UpdateService
{
    /// <summary>Set by --update-without-task: act as if the scheduled update task were missing.</summary>
    public static bool SimulateMissingUpdateTask { get; set; }

    /// <summary>
    /// The portable swap script (PowerShell): waits for the process to end, moves the running exe
    /// aside, moves the downloaded one in, relaunches it, and only then deletes the old one. If the
    /// swap fails the old exe is put back and relaunched.
    /// </summary>
    public const string SwapScriptText = """
        param([int]$ProcessId, [string]$Target, [string]$Source)
        # PDF Central portable update: swap the downloaded exe in over the old one, then relaunch.
        $ErrorActionPreference = 'Stop'
        try { Wait-Process -Id $ProcessId -Timeout 60 } catch { }
        $old = "$Target.old"
        Remove-Item -LiteralPath $old -Force -ErrorAction SilentlyContinue
        $moved = $false
        for ($i = 0; $i -lt 20 -and -not $moved; $i++) {
            try { Move-Item -LiteralPath $Target -Destination $old; $moved = $true }
            catch { Start-Sleep -Milliseconds 500 }
        }
        if (-not $moved) { Start-Process -FilePath $Target; exit 1 }
        try {
            Move-Item -LiteralPath $Source -Destination $Target
        } catch {
            Move-Item -LiteralPath $old -Destination $Target -Force
            Start-Process -FilePath $Target
            exit 1
        }
        Start-Process -FilePath $Target
        Remove-Item -LiteralPath $old -Force -ErrorAction SilentlyContinue

        """;

    /// <summary>This platform's key in the manifest's "platforms": "win-" and the process
    /// architecture in lower case, e.g. "win-x64", "win-arm64" or "win-x86".</summary>
    internal static readonly string PlatformKey = "win-" + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();

    private readonly AppSettings _settings;
    private readonly string? _feedOverride;

    /// <param name="feedOverride">Read instead of the settings' feed when given (--update-feed).</param>
    public UpdateService(AppSettings settings, string? feedOverride)
    {
        _settings = settings;
        _feedOverride = feedOverride;
    }

    /// <summary>Used for the manifest and the downloads; callers may reuse it for the usage ping.</summary>
    public HttpClient Http { get; } = new();

    /// <summary>The manifest's pingUrl, once a check has read the manifest.</summary>
    public string? PingUrl { get; private set; }

    /// <summary>Reads the manifest and tells whether this platform's release should be offered.</summary>
    public async Task<UpdateCheckResult> CheckAsync()
    {
        Version current = VersionInfo.Current;
        UpdateManifest? manifest;
        try
        {
            string feed = _feedOverride ?? _settings.UpdateFeedUrl;
            bool web = Uri.TryCreate(feed, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
            string json = web ? await Http.GetStringAsync(uri)
                : await File.ReadAllTextAsync(uri is { IsFile: true } ? uri.LocalPath : feed);
            manifest = JsonSerializer.Deserialize<UpdateManifest>(json);
        }
        catch (Exception ex)
        {
            return UpdateCheckResult.Failed("The update information could not be read: " + ex.Message);
        }

        PingUrl = manifest?.PingUrl;
        PlatformRelease? release = null;
        if (manifest?.Platforms?.TryGetValue(PlatformKey, out release) != true || release == null)
            return UpdateCheckResult.Failed($"The update information lists no release for {PlatformKey}.");
        if (!Version.TryParse(release.Version ?? manifest.Latest, out var latest))
            return UpdateCheckResult.Failed("The update information gives no valid version.");
        if (latest.Build < 0) latest = new Version(latest.Major, latest.Minor, 0); // shown with three parts

        bool unsupported = Version.TryParse(release.MinSupportedVersion, out var min) && current < min;
        bool skipped = Version.TryParse(_settings.SkippedUpdateVersion, out var skip) && latest <= skip;
        if (latest <= current || (skipped && !unsupported))
            return UpdateCheckResult.UpToDate(current);
        return new UpdateCheckResult
        {
            UpdateAvailable = true, NewVersion = latest, CurrentVersion = current, Release = release,
            Notes = manifest.Notes, NotesUrl = manifest.NotesUrl,
        };
    }

    /// <summary>Only a portable copy with a portable build listed and a writable folder updates in
    /// place; a portable copy otherwise downloads by hand, and an installed one uses the installer.</summary>
    public static UpdatePlan ChoosePlan(InstallScope scope, bool updateUrl, bool writable) =>
        scope != InstallScope.Portable ? UpdatePlan.Installed
        : updateUrl && writable ? UpdatePlan.PortableInPlace
        : UpdatePlan.ManualDownload;

    public UpdatePlan PlanUpdate(PlatformRelease release) =>
        ChoosePlan(InstallInfo.Scope, !string.IsNullOrEmpty(release.PortableUrl), ProgramFolderWritable());

    private static bool ProgramFolderWritable()
    {
        try
        {
            string probe = Path.Combine(InstallInfo.InstallDirectory, $".write-probe-{Guid.NewGuid():N}");
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    public Task<string> DownloadPortableAsync(PlatformRelease release, IProgress<double>? progress, CancellationToken ct) =>
        DownloadAsync(release.PortableUrl, release.PortableSize, release.PortableSha256, progress, ct);

    public Task<string> DownloadInstallerAsync(PlatformRelease release, IProgress<double>? progress, CancellationToken ct) =>
        DownloadAsync(release.Url, release.Size, release.Sha256, progress, ct);

    /// <summary>
    /// Downloads into the staging folder, reporting progress from 0 to 1, and returns the file's
    /// path. A file whose size (when the manifest gives one) or SHA-256 differs is deleted and
    /// refused with an InvalidDataException.
    /// </summary>
    private async Task<string> DownloadAsync(string? url, long size, string? sha256, IProgress<double>? progress, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(url))
            throw new InvalidDataException("The update information lists no download for this copy.");
        var uri = new Uri(url);
        // A machine-wide install stages in InstallInfo.StagingDir, shared by all users; any other
        // copy uses the user's temp folder.
        string dir = InstallInfo.Scope == InstallScope.AllUsers
            ? InstallInfo.StagingDir : Path.Combine(Path.GetTempPath(), "PdfCentral", "Updates");
        Directory.CreateDirectory(dir);
        string name = Path.GetFileName(uri.LocalPath);
        string path = Path.Combine(dir, name.Length > 0 ? name : "PdfCentral-update.exe");

        long length = 0;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using (var resp = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();
            long total = size > 0 ? size : resp.Content.Headers.ContentLength ?? 0;
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(path);
            var buffer = new byte[81920];
            int n;
            while ((n = await src.ReadAsync(buffer, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                hash.AppendData(buffer, 0, n);
                length += n;
                if (total > 0) progress?.Report(Math.Min(1, (double)length / total));
            }
        }

        string? problem = size > 0 && length != size ? $"is {length} bytes, not the {size} listed"
            : !string.Equals(Convert.ToHexString(hash.GetHashAndReset()), sha256, StringComparison.OrdinalIgnoreCase)
                ? "does not match the SHA-256 listed" : null;
        if (problem == null) return path;
        File.Delete(path);
        throw new InvalidDataException($"The downloaded update {problem} in the update information, so it was not used.");
    }

    /// <summary>Stages the swap script next to the download, starts it, and shuts the app down so
    /// the script can replace the running exe.</summary>
    public void ApplyPortableUpdateAndExit(string downloadedExe, Action shutdown)
    {
        string script = Path.Combine(Path.GetDirectoryName(downloadedExe)!, "PdfCentral-swap.ps1");
        File.WriteAllText(script, SwapScriptText);
        var psi = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", script,
                     "-ProcessId", Environment.ProcessId.ToString(), "-Target", Environment.ProcessPath!, "-Source", downloadedExe })
            psi.ArgumentList.Add(arg);
        Process.Start(psi);
        shutdown();
    }

    /// <summary>
    /// A machine-wide install runs the scheduled update task when it is there; otherwise the
    /// installer is started, elevated for a machine-wide install. Refused elevation raises
    /// UpdateNotApprovedException and leaves the app running.
    /// </summary>
    public void LaunchInstallerAndExit(string installerPath, string? arguments, Action shutdown)
    {
        bool machine = InstallInfo.Scope == InstallScope.AllUsers;
        if (machine && !SimulateMissingUpdateTask && InstallInfo.UpdateTaskAvailable() && InstallInfo.RunUpdateTask())
        {
            shutdown();
            return;
        }
        var psi = new ProcessStartInfo(installerPath, arguments ?? "") { UseShellExecute = true };
        if (machine) psi.Verb = "runas";
        try { Process.Start(psi); }
        // 1223 is ERROR_CANCELLED: the elevation prompt was declined.
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { throw new UpdateNotApprovedException(); }
        shutdown();
    }
}
