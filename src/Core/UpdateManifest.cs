/*
 * Holds the update manifest as read from JSON. Each property maps to a fixed camel-case JSON key
 * through its attribute. The top-level manifest carries the latest version string, release notes
 * and an optional ping URL, plus a dictionary of platform releases keyed by platform name, each
 * listing installer and portable downloads with sizes and hashes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PdfCentral.Core;

/// <summary>
/// One platform's installable build, as listed in the update manifest.
/// </summary>
public sealed class PlatformRelease
{
    /// <summary>
    /// Version and MinSupportedVersion stay strings here, and nothing in these classes parses or
    /// compares them.
    /// </summary>
    [JsonPropertyName("version")] public string? Version { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
    /// <summary>
    /// Size and PortableSize are plain longs, so a manifest that leaves them out deserializes them
    /// as 0 rather than null.
    /// </summary>
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    [JsonPropertyName("installerArguments")] public string? InstallerArguments { get; set; }
    [JsonPropertyName("minSupportedVersion")] public string? MinSupportedVersion { get; set; }
    [JsonPropertyName("portableUrl")] public string? PortableUrl { get; set; }
    [JsonPropertyName("portableSize")] public long PortableSize { get; set; }
    [JsonPropertyName("portableSha256")] public string? PortableSha256 { get; set; }
}

public sealed class UpdateManifest
{
    [JsonPropertyName("product")] public string? Product { get; set; }
    [JsonPropertyName("latest")] public string? Latest { get; set; }
    [JsonPropertyName("releaseDate")] public string? ReleaseDate { get; set; }
    [JsonPropertyName("notes")] public string? Notes { get; set; }
    [JsonPropertyName("notesUrl")] public string? NotesUrl { get; set; }

    /// <summary>Releases keyed by platform.</summary>
    [JsonPropertyName("platforms")] public Dictionary<string, PlatformRelease>? Platforms { get; set; }

    /// <summary>Optional update-ping URL.</summary>
    [JsonPropertyName("pingUrl")] public string? PingUrl { get; set; }
}
