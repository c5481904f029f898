using System.Collections.Generic;
using System.Windows;

namespace PdfCentral.Core;

/// <summary>Text of a page, plus a rect (page-space, origin TOP-left) for each glyph so hits can be highlighted.</summary>
public sealed class PageText
{
    public string Text      = "";
    public Rect[] Boxes     = System.Array.Empty<Rect>();
}

/// <summary>A find-in-document result: the page and the character range within that page's text.</summary>
public readonly struct SearchMatch
{
    public readonly int Page, Start, Length;
    public SearchMatch(int page, int start, int length) { Page = page; Start = start; Length = length; }
}

/// <summary>One node of the document outline.</summary>
public sealed class BookmarkNode
{
    public string                 Title     { get; set; } = "";
    public int                    PageIndex { get; set; } = -1;          // -1 = no in-document destination
    public double                 YUpPts    { get; set; } = double.NaN;  // target y in PDF units (origin bottom-left); NaN = top of page
    public List<BookmarkNode>     Children  { get; } = new();
    public bool                   IsExpanded { get; set; }
}

/// <summary>An existing signature widget on a page (page-space, origin TOP-left points).</summary>
public sealed class SigWidget
{
    public Rect Rect;               // page-space, origin top-left
    public string FieldName = "";   // /T of the widget
}

/// <summary>One link rectangle on a page, in page-space (origin TOP-left) like the viewer/overlay model.</summary>
public sealed class PageLink
{
    public Rect RectPts;            // link area, page-space origin top-left
    public LinkKind Kind;
    public string Uri;              // valid for Kind == Uri: the raw /URI value
    public int TargetPage = -1;     // valid for Kind == GoTo
    public double TargetYUpPts = double.NaN;   // destination y in PDF/PDFium units (origin bottom-left); NaN = not specified
}
