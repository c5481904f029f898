/*
 * Holds the user's preferences and reading history and round-trips them through a JSON file in the
 * local application data folder. Load first copies a legacy settings file into place when no
 * current one exists, then deserializes. Any failure yields defaults, and properties missing from
 * the file keep their initializers. Two most-recent-first lists are kept in memory: recent file
 * paths capped at 12, and per-document view states capped at 100 and keyed by full path. Save
 * writes the whole object back and ignores failures.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PdfCentral.Core;

/// <summary>
/// User preferences, persisted as JSON in %LocalAppData%\PdfCentral\settings.json.
/// It remembers your recent files, window placement, reading position and interface
/// state between launches.
/// </summary>
public sealed class AppSettings
{
    public List<string> RecentFiles { get; set; } = new();

    public double WindowWidth { get; set; } = 1280;
    public double WindowHeight { get; set; } = 820;
    /// <summary>
    /// NaN marks a position that was never saved; it survives the JSON round trip only because the
    /// serializer options allow named floating-point literals.
    /// </summary>
    public double WindowLeft { get; set; } = double.NaN;
    public double WindowTop { get; set; } = double.NaN;
    public bool WindowMaximized { get; set; }

    /// <summary>Whether the page sidebar is currently shown.</summary>
    public bool SidebarVisible { get; set; } = true;

    public string? LastOpenFolder { get; set; }

    /// <summary>
    /// How the reading surface is toned: "normal", "white" or "dark".
    /// </summary>
    public string PageTone { get; set; } = "normal";

    /// <summary>Page arrangement: "single", "continuous" or "two".</summary>
    public string PageLayout { get; set; } = "single";

    /// <summary>Check for app updates on launch. On by default.</summary>
    public bool AutoCheckUpdates { get; set; } = true;

    /// <summary>
    /// The version manifest to check — a small JSON file (version.json).
    /// </summary>
    public string UpdateFeedUrl { get; set; } = "https://valsavan.com/downloads/version.json";

    /// <summary>When the updater last checked for a new version.</summary>
    public DateTime LastUpdateCheckUtc { get; set; } = DateTime.MinValue;

    /// <summary>A version the user chose to skip; not offered again until a newer one ships.</summary>
    public string? SkippedUpdateVersion { get; set; }

    /// <summary>The version the running copy was when the last automatic check happened.</summary>
    public string? LastUpdateCheckVersion { get; set; }

    /// <summary>Usage reporting consent (changelog 0.5.1): on by default, with an opt-out.</summary>
    public bool UsageReporting { get; set; } = true;

    /// <summary>How far the user had read, per document, so reopening resumes there. Most
    /// recent first, capped at 100 (changelog 0.5.1).</summary>
    public List<DocumentViewState> DocumentStates { get; set; } = new();

    /// <summary>The saved view state for a PDF, or null if it hasn't been opened before.</summary>
    public DocumentViewState? GetViewState(string? path)
    {
        // Lookup is by full path, case-insensitively, so a relative name and its absolute form hit
        // the same entry; a blank or unresolvable path returns null.
        var full = ViewStateKey(path);
        if (full is null || DocumentStates is null) return null;
        return DocumentStates.FirstOrDefault(d => d is not null &&
            string.Equals(d.FilePath, full, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Stores the state for its file, most recent first, capped at 100 entries.</summary>
    public void RememberViewState(DocumentViewState state)
    {
        // The key is written back into the passed state, so the stored entry and the caller's
        // object both carry the full path.
        var full = ViewStateKey(state?.FilePath);
        if (full is null) return;
        state!.FilePath = full;

        // A settings file containing "DocumentStates": null leaves the list null after
        // deserialization, so it is recreated here.
        DocumentStates ??= new List<DocumentViewState>();
        // Removing any existing entry for the same path, and any null entries, before inserting
        // keeps exactly one entry per file.
        DocumentStates.RemoveAll(d => d is null || string.Equals(d.FilePath, full, StringComparison.OrdinalIgnoreCase));
        DocumentStates.Insert(0, state);
        // Example: 100 stored entries plus this one make 101, and RemoveRange(100, 1) drops the
        // oldest one at the end.
        if (DocumentStates.Count > 100) DocumentStates.RemoveRange(100, DocumentStates.Count - 100);
    }

    // A document's resumable state is keyed by its full canonical path, so files with the
    // same name in different folders don't share one state.
    private static string? ViewStateKey(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // GetFullPath resolves a relative path against the current directory; a path it rejects
        // yields null, which both callers treat as nothing to find or store.
        try { return Path.GetFullPath(path); } catch { return null; }
    }

    // ── Persistence ─────────────────────────────────────────────────────────────

    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PdfCentral");

    private static string SettingsPath => Path.Combine(Dir, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            // Runs before the existence check, so a freshly copied legacy file is the one that
            // gets read.
            MigrateLegacy();
            if (File.Exists(SettingsPath))
                return FromJson(File.ReadAllText(SettingsPath));
        }
        catch { /* corrupt settings must never block startup */ }
        // Reached when there is no settings file or reading it threw.
        return new AppSettings();
    }

    // The app was renamed (PDF Viewer → PDF Central); one copy of the settings carries
    // every preference and the recent-files list across.
    private static void MigrateLegacy()
    {
        // An existing current settings file always wins; the legacy file is copied, not moved, and
        // stays where it was.
        if (File.Exists(SettingsPath)) return;
        var legacy = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PdfViewer", "settings.json");
        if (!File.Exists(legacy)) return;
        Directory.CreateDirectory(Dir);
        File.Copy(legacy, SettingsPath);
    }

    public void Save()
    {
        try
        {
            // Creating the folder first lets the very first save succeed; errors such as a locked
            // file are swallowed, so unsaved changes are lost without notice.
            Directory.CreateDirectory(Dir);
            File.WriteAllText(SettingsPath, ToJson());
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Shared by ToJson and FromJson so both directions agree; without named floating-point
    /// literals, serializing the NaN window positions would throw.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// A JSON literal null deserializes to null and falls back to defaults; malformed JSON throws
    /// to the caller, which Load catches.
    /// </summary>
    public static AppSettings FromJson(string json) =>
        JsonSerializer.Deserialize<AppSettings>(json, Json) ?? new AppSettings();

    public void TouchRecent(string path)
    {
        // Paths are compared as given, case-insensitively, so reopening a file moves it to the
        // front instead of adding a duplicate; only the 12 newest are kept.
        RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentFiles.Insert(0, path);
        if (RecentFiles.Count > 12) RecentFiles.RemoveRange(12, RecentFiles.Count - 12);
    }
}
