/*
 * Names the three page arrangements and turns user-entered layout names into one of them, ignoring
 * case and surrounding spaces.
 */
namespace PdfCentral.Core;

/// <summary>How pages sit side by side in the continuous document view.</summary>
public enum PageLayout
{
    /// <summary>One page per row.</summary>
    Single,
    /// <summary>Two pages per row.</summary>
    Facing,
    /// <summary>Two pages per row, with the first page standing alone as a cover.</summary>
    FacingCover
}

/// <summary>Parses user-facing layout names.</summary>
public static class PageLayoutParser
{
    /// <summary>
    /// Any unrecognised, empty or null name gives Single.
    /// </summary>
    public static PageLayout Parse(string? s) => (s ?? "").Trim().ToLowerInvariant() switch
    {
        "facing" or "spread" or "two" or "twopage" => PageLayout.Facing,
        "cover" or "book" or "facingcover" => PageLayout.FacingCover,
        _ => PageLayout.Single
    };
}
