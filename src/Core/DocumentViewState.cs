/*
 * Holds one document's saved reading position as a plain record for System.Text.Json; each
 * property carries an explicit JSON name, so renaming a C# property leaves the stored key
 * unchanged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PdfCentral.Core;

namespace PdfCentral.Core;

/// <summary>Where a document was last being read: page, offset within it, zoom and viewport size, and when
/// this was saved. Restoring it is what makes a file feel like it "remembered" you.</summary>
public sealed class DocumentViewState
{
    [JsonPropertyName("FilePath")] public string FilePath { get; set; }
    [JsonPropertyName("Page")] public int Page { get; set; }
    [JsonPropertyName("OffsetInPage")] public double OffsetInPage { get; set; }
    [JsonPropertyName("ZoomMode")] public string? ZoomMode { get; set; }
    [JsonPropertyName("Zoom")] public double Zoom { get; set; }
    [JsonPropertyName("ViewportWidth")] public double ViewportWidth { get; set; }
    [JsonPropertyName("ViewportHeight")] public double ViewportHeight { get; set; }
    /// <summary>
    /// Nothing here sets or converts this value, so whoever fills it must supply UTC for the name
    /// to hold.
    /// </summary>
    [JsonPropertyName("SavedUtc")] public DateTime SavedUtc { get; set; }
}
