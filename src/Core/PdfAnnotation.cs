/*
 * Holds one markup the user made on a page, in page points with a top-left origin, ready to be
 * drawn, listed or written into the file. Which fields matter depends on Kind: text markups use
 * Quads, drawings use Strokes, lines and arrows their one stroke from start to end with Bounds
 * as its extent, and shapes, notes and text boxes use Bounds. Extent picks the
 * matching source for a bounding box. Clone makes an independent copy with a new Id, while
 * CopyStateFrom overwrites an existing object's editable fields so its Id stays the same.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace PdfCentral.Core;

public sealed class PdfAnnotation
{
    // Unique per instance: CopyStateFrom leaves it unchanged, Clone gives the copy a new one.
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public int Page;                // 0-based
    public AnnotKind Kind;
    public Color Color = Color.FromRgb(0xFF, 0xD2, 0x3F);
    /// <summary>
    /// Transparent means no fill, because the writer only sets an interior colour when alpha is
    /// above zero.
    /// </summary>
    public Color FillColor = Colors.Transparent;
    public double Opacity = 1.0;
    public double Thickness = 2.0;

    // Text markup: one rect per covered line, in page points, top-left origin.
    public Rect[] Quads = Array.Empty<Rect>();
    // Drawing: strokes as point lists. Line and arrow: one stroke, start then end.
    public List<Point[]> Strokes = new();
    // Sticky note popup text / FreeText body:
    public string Contents = "";
    public string Author = "";
    /// <summary>
    /// Local time; the writer turns it into a PDF date carrying the local UTC offset.
    /// </summary>
    public DateTime Created = DateTime.Now;

    // The words covered by a text markup.
    public string CoveredText = "";
    // FreeText: text size in points.
    public double FontSize = 12;

    /// <summary>The area the annotation occupies on the page, in page points.</summary>
    public Rect Bounds;

    public bool IsTextMarkup => Kind is AnnotKind.Highlight or AnnotKind.Underline or AnnotKind.StrikeOut or AnnotKind.Squiggly;
    public bool IsShape => Kind is AnnotKind.Square or AnnotKind.Circle or AnnotKind.Line or AnnotKind.Arrow;

    /// <summary>Bounding box of the annotation on the page, for clamping and containment.</summary>
    public Rect Extent()
    {
        // A text markup with no quads falls through to Bounds rather than returning an empty rect.
        if (IsTextMarkup && Quads.Length > 0)
        {
            Rect r = Quads[0];
            for (int i = 1; i < Quads.Length; i++)
                r.Union(Quads[i]);
            return r;
        }
        if (Kind == AnnotKind.Ink && Strokes.Count > 0)
        {
            // Starts empty so the first union simply takes the first point's square. Each point is
            // padded by Thickness on every side: a point at (10, 10) with thickness 2 adds the
            // rect spanning 8 to 12 on both axes.
            Rect r = Rect.Empty;
            foreach (var stroke in Strokes)
                foreach (var p in stroke)
                    r.Union(new Rect(p.X - Thickness, p.Y - Thickness, Thickness * 2, Thickness * 2));
            return r;
        }
        // Shapes, notes and text boxes end here, as do markups without quads and drawings without
        // strokes.
        return Bounds;
    }

    /// <summary>Human label for the list panel.</summary>
    public string KindLabel => Kind switch
    {
        AnnotKind.Highlight => "Highlight",
        AnnotKind.Underline => "Underline",
        AnnotKind.StrikeOut => "Strikeout",
        AnnotKind.Squiggly => "Squiggly",
        AnnotKind.Ink => "Drawing",
        AnnotKind.Note => "Sticky note",
        AnnotKind.Square => "Rectangle",
        AnnotKind.Circle => "Ellipse",
        AnnotKind.Line => "Line",
        AnnotKind.Arrow => "Arrow",
        AnnotKind.FreeText => "Text box",
        _ => "Markup"
    };

    /// <summary>
    /// Id is not set, so the copy gets a fresh one from its initialiser; the quad array and each
    /// stroke array are copied, so editing one object never changes the other.
    /// </summary>
    public PdfAnnotation Clone() => new()
    {
        Page = Page,
        Kind = Kind,
        Color = Color,
        FillColor = FillColor,
        Opacity = Opacity,
        Thickness = Thickness,
        Quads = (Rect[])Quads.Clone(),
        Strokes = Strokes.Select(s => (Point[])s.Clone()).ToList(),
        Bounds = Bounds,
        Contents = Contents,
        Author = Author,
        Created = Created,
        CoveredText = CoveredText,
        FontSize = FontSize
    };

    /// <summary>Copies the editable state (geometry, look, text) from <paramref name="other"/> into this one,
    /// so an existing annotation object keeps its identity while being edited.</summary>
    public void CopyStateFrom(PdfAnnotation other)
    {
        // Kind, Author, Created, CoveredText and Id are left as they were.
        Color = other.Color;
        FillColor = other.FillColor;
        Opacity = other.Opacity;
        Thickness = other.Thickness;
        // Copied rather than shared, so later changes to other's geometry cannot reach this
        // annotation.
        Quads = (Rect[])other.Quads.Clone();
        Strokes = other.Strokes.Select(s => (Point[])s.Clone()).ToList();
        Bounds = other.Bounds;
        Contents = other.Contents;
        FontSize = other.FontSize;
        Page = other.Page;
    }
}
