/*
 * Pairs a page's extracted text with its character boxes, and records search hits as page, start
 * offset and length into that text.
 */
using System.Runtime.CompilerServices;

namespace PdfCentral.Core;

/// <summary>Extracted text for one page plus a character-box table.</summary>
public sealed class PageText
{
    /// <summary>The page's visible text.</summary>
    public string Text = "";

    /// <summary>Character boxes for <see cref="Text"/>.</summary>
    public System.Windows.Rect[] Boxes = System.Array.Empty<System.Windows.Rect>();
}

/// <summary>A search hit: page index, char offset into <see cref="PageText.Text"/>, and length.</summary>
public readonly struct SearchMatch
{
    public readonly int Page;
    public readonly int Start;
    public readonly int Length;
    public SearchMatch(int page, int start, int length)
    {
        Page = page;
        // Start 4 with Length 3 covers characters 4, 5 and 6 of the page's text.
        Start = start;
        Length = length;
    }
}
