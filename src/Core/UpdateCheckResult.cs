using System;

namespace PdfCentral.Core;

/// <summary>
/// Outcome of a manifest check.
/// </summary>
public sealed class UpdateCheckResult
{
    public bool UpdateAvailable { get; init; }
    public Version? NewVersion { get; init; }
    public Version? CurrentVersion { get; init; }
    public PlatformRelease? Release { get; init; }
    public string? Notes { get; init; }
    public string? NotesUrl { get; init; }
    public string? Error { get; init; }

    public static UpdateCheckResult Failed(string error) => new() { Error = error };

    /// <summary>The local install is already up to date.</summary>
    public static UpdateCheckResult UpToDate(Version current) => new() { CurrentVersion = current, UpdateAvailable = false };
}
