/*
 * Turns the app's annotations into native PDF annotations through MuPdfSession, one page at a
 * time. Seed groups annotations by page and loads each page once. Add picks a writer by kind for
 * every annotation, and the page is then committed, refreshed and closed. Each writer creates an
 * annotation, sets the shared fields in ApplyCommon, sets colour and border, adds geometry mapped
 * from the page as shown to PDF user space, sizes its rectangle through Refit, and always closes the
 * handle. Lines and arrows are stored as ink strokes, and text boxes as stamps whose text is drawn
 * as objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using PdfCentral.Core;
using PdfCentral.Native;

namespace PdfCentral.MuPdf;

/// <summary>
/// Writes our annotations into the pages of an open document as standard PDF annotations.
/// Coordinates arrive in points on the page as shown (rotation applied, top-left origin) and are
/// mapped to PDF user space here.
/// </summary>
internal static class PdfAnnotationWriter
{
    // Annotation subtypes as the native layer numbers them.
    private const int SubtypeText = 1;
    private const int SubtypeSquare = 5;
    private const int SubtypeCircle = 6;
    private const int SubtypeHighlight = 9;
    private const int SubtypeUnderline = 10;
    private const int SubtypeSquiggly = 11;
    private const int SubtypeStrikeOut = 12;
    private const int SubtypeStamp = 13;
    private const int SubtypeInk = 15;

    /// <summary>Writes every supplied annotation into the open document. Per-annotation failures are skipped.</summary>
    public static void Seed(nint doc, IEnumerable<PdfAnnotation> annotations)
    {
        // Grouping means each page is loaded and committed once however many annotations it has,
        // in ascending page order; a page that fails to load is skipped together with all its
        // annotations.
        foreach (var pageGroup in annotations.GroupBy(a => a.Page).OrderBy(g => g.Key))
        {
            nint page = MuPdfSession.LoadPage(doc, pageGroup.Key);
            if (page == IntPtr.Zero) continue;
            try
            {
                foreach (var annotation in pageGroup)
                {
                    // A failing annotation does not stop the rest of the page, and the page is
                    // still committed.
                    try { Add(doc, page, annotation); } catch { /* skip a bad one */ }
                }
                // Commit and refresh run once, after all the page's annotations are added; the
                // finally closes the page even if they throw.
                MuPdfSession.CommitPage(page);
                MuPdfSession.RefreshPage(page);
            }
            finally
            {
                MuPdfSession.ClosePage(page);
            }
        }
    }

    /// <summary>
    /// Kinds not listed write nothing.
    /// </summary>
    private static void Add(nint doc, nint page, PdfAnnotation a)
    {
        switch (a.Kind)
        {
            case AnnotKind.Highlight:
                AddTextMarkup(page, a, SubtypeHighlight);
                break;
            case AnnotKind.Underline:
                AddTextMarkup(page, a, SubtypeUnderline);
                break;
            case AnnotKind.StrikeOut:
                AddTextMarkup(page, a, SubtypeStrikeOut);
                break;
            case AnnotKind.Squiggly:
                AddTextMarkup(page, a, SubtypeSquiggly);
                break;
            case AnnotKind.Ink:
                AddInk(page, a, a.Strokes);
                break;
            case AnnotKind.Line:
                AddInk(page, a, LineStrokes(a));
                break;
            case AnnotKind.Arrow:
                AddInk(page, a, ArrowStrokes(a));
                break;
            case AnnotKind.Square:
                AddShape(page, a, SubtypeSquare);
                break;
            case AnnotKind.Circle:
                AddShape(page, a, SubtypeCircle);
                break;
            case AnnotKind.Note:
                AddNote(page, a);
                break;
            case AnnotKind.FreeText:
                AddFreeText(doc, page, a);
                break;
        }
    }

    private static void AddTextMarkup(nint page, PdfAnnotation a, int subtype)
    {
        // A markup without quads writes nothing at all.
        if (a.Quads.Length == 0) return;
        nint annot = MuPdfSession.CreateAnnotation(page, subtype);
        if (annot == IntPtr.Zero) return;
        try
        {
            ApplyCommon(annot, a);
            // Opacity becomes the colour's alpha: 0.5 gives round(127.5) = 128, and values outside
            // 0 to 1 are clamped to 0 or 255.
            byte alpha = (byte)Math.Clamp((int)Math.Round(a.Opacity * 255), 0, 255);
            // Channel 0 is the stroke colour; AddShape uses channel 1 for the fill.
            MuPdfSession.SetAnnotationColor(annot, 0, a.Color.R, a.Color.G, a.Color.B, alpha);
            Rect bounds = Rect.Empty;
            foreach (var q in a.Quads)
            {
                var (l, r, top, bottom) = ToBottomUp(q, page);
                // For a line rect with top 100 and bottom 112 on an unrotated 792-point page, the
                // upper corners get y 692 and the lower ones y 680.
                var quad = new MuPdfSession.PdfQuad
                {
                    ul_x = (float)l, ul_y = (float)top, ur_x = (float)r, ur_y = (float)top,
                    ll_x = (float)l, ll_y = (float)bottom, lr_x = (float)r, lr_y = (float)bottom
                };
                MuPdfSession.AppendQuad(annot, ref quad);
                // Bounds are collected in shown space because Refit does the mapping itself.
                bounds.Union(q);
            }
            // The rectangle encloses all quads with 1 point to spare on each side.
            Refit(annot, page, bounds, 1);
        }
        finally { MuPdfSession.CloseAnnotation(annot); }
    }

    private static void AddInk(nint page, PdfAnnotation a, List<Point[]> strokes)
    {
        if (strokes == null || strokes.Count == 0) return;
        nint annot = MuPdfSession.CreateAnnotation(page, SubtypeInk);
        if (annot == IntPtr.Zero) return;
        try
        {
            ApplyCommon(annot, a);
            byte alpha = (byte)Math.Clamp((int)Math.Round(a.Opacity * 255), 0, 255);
            MuPdfSession.SetAnnotationColor(annot, 0, a.Color.R, a.Color.G, a.Color.B, alpha);
            MuPdfSession.SetBorder(annot, 0f, 0f, (float)a.Thickness);
            Rect bounds = Rect.Empty;
            foreach (var stroke in strokes)
            {
                // Empty strokes are skipped but the annotation still exists; if every stroke is
                // empty, bounds stay empty and Refit leaves the rectangle unset.
                if (stroke.Length == 0) continue;
                var pts = new MuPdfSession.PdfPoint[stroke.Length];
                for (int i = 0; i < stroke.Length; i++)
                {
                    // Mapped to user space: (50, 100) on an unrotated 792-point page becomes (50, 692).
                    var (x, y) = PdfiumNative.ToUser(page, stroke[i].X, stroke[i].Y);
                    pts[i] = new MuPdfSession.PdfPoint { x = (float)x, y = (float)y };
                    // A tiny rect per point lets Union grow the bounds from bare points.
                    bounds.Union(new Rect(stroke[i].X, stroke[i].Y, 0.01, 0.01));
                }
                MuPdfSession.AddInkStroke(annot, pts, (UIntPtr)pts.Length);
            }
            // Padding of thickness + 2 keeps a wide stroke inside the rectangle; thickness 2 pads
            // 4 points each side.
            Refit(annot, page, bounds, a.Thickness + 2);
        }
        finally { MuPdfSession.CloseAnnotation(annot); }
    }

    private static void AddShape(nint page, PdfAnnotation a, int subtype)
    {
        nint annot = MuPdfSession.CreateAnnotation(page, subtype);
        if (annot == IntPtr.Zero) return;
        try
        {
            ApplyCommon(annot, a);
            byte alpha = (byte)Math.Clamp((int)Math.Round(a.Opacity * 255), 0, 255);
            MuPdfSession.SetAnnotationColor(annot, 0, a.Color.R, a.Color.G, a.Color.B, alpha);
            // The fill is only set when it is visible, and it uses its own alpha rather than
            // Opacity.
            if (a.FillColor.A > 0)
                MuPdfSession.SetAnnotationColor(annot, 1, a.FillColor.R, a.FillColor.G, a.FillColor.B, a.FillColor.A);
            MuPdfSession.SetBorder(annot, 0f, 0f, (float)a.Thickness);
            // Half the border width plus one point, so a border centred on the edge stays inside;
            // thickness 4 pads by 3.
            Refit(annot, page, a.Bounds, a.Thickness / 2 + 1);
        }
        finally { MuPdfSession.CloseAnnotation(annot); }
    }

    private static void AddNote(nint page, PdfAnnotation a)
    {
        nint annot = MuPdfSession.CreateAnnotation(page, SubtypeText);
        if (annot == IntPtr.Zero) return;
        try
        {
            ApplyCommon(annot, a);
            MuPdfSession.SetAnnotationColor(annot, 0, a.Color.R, a.Color.G, a.Color.B, 255);
            // The icon shown for the note; the contents are its popup text.
            MuPdfSession.SetAnnotationString(annot, "Name", "Comment");
            // The note is a fixed 20 by 20 point square at the top-left of Bounds, whatever size
            // Bounds has.
            var rect = new Rect(a.Bounds.X, a.Bounds.Y, 20, 20);
            Refit(annot, page, rect, 0);
        }
        finally { MuPdfSession.CloseAnnotation(annot); }
    }

    private static void AddFreeText(nint doc, nint page, PdfAnnotation a)
    {
        // Null or empty text writes no annotation.
        string text = a.Contents ?? "";
        if (text.Length == 0) return;
        // The subtype is the stamp constant, so the visible text comes only from the text objects
        // appended below.
        nint annot = MuPdfSession.CreateAnnotation(page, SubtypeStamp);
        if (annot == IntPtr.Zero) return;
        try
        {
            // The text is drawn as one text object per wrapped line inside the annotation.
            ApplyCommon(annot, a);
            // The box gets exactly Bounds, with no padding.
            Refit(annot, page, a.Bounds, 0);
            double lineHeight = a.FontSize * 1.25;
            var lines = WrapLines(text, a.Bounds.Width, a.FontSize);
            // With Bounds top 100 and font 12, the first baseline is 100 + 12 = 112 down the shown
            // page, and each later line drops 12 * 1.25 = 15 points.
            double lineY = a.Bounds.Top + a.FontSize; // baseline of the first line, as shown
            foreach (var line in lines)
            {
                // With Bounds bottom 160, the limit is 160 + 1 = 161, so baselines 112, 127, 142
                // and 157 are drawn and 172 stops the loop.
                if (lineY > a.Bounds.Bottom + 1) break; // lines below the box are dropped
                nint textObject = MuPdfSession.NewTextObject(doc, "Helvetica", (float)a.FontSize);
                // On any failure the remaining lines are abandoned; lines already appended stay,
                // and the finally still closes the annotation.
                if (textObject == IntPtr.Zero) return;
                if (MuPdfSession.SetText(textObject, line) == 0)
                {
                    MuPdfSession.DestroyObject(textObject);
                    return;
                }
                MuPdfSession.SetFillColor(textObject, a.Color.R, a.Color.G, a.Color.B, 255);
                // 2 points in from the box's left edge at the current baseline, upright as the page
                // is shown: the text's x and y axes are mapped 100 points along each.
                var o = PdfiumNative.ToUser(page, a.Bounds.Left + 2, lineY);
                var x = PdfiumNative.ToUser(page, a.Bounds.Left + 102, lineY);
                var y = PdfiumNative.ToUser(page, a.Bounds.Left + 2, lineY - 100);
                MuPdfSession.Transform(textObject, (x.X - o.X) / 100, (x.Y - o.Y) / 100,
                                       (y.X - o.X) / 100, (y.Y - o.Y) / 100, o.X, o.Y);
                if (MuPdfSession.AppendObject(annot, textObject) == 0)
                {
                    MuPdfSession.DestroyObject(textObject);
                    return;
                }
                lineY += lineHeight;
            }
        }
        finally { MuPdfSession.CloseAnnotation(annot); }
    }

    /// <summary>Wraps at word boundaries, breaking an over-long word so no line exceeds the width. The widths are
    /// an estimate from the font size, not measured glyphs.</summary>
    private static List<string> WrapLines(string text, double widthPts, double fontSizePts)
    {
        var lines = new List<string>();
        // The average glyph width is taken as half the font size, and never less than 1 point.
        double avg = Math.Max(1, fontSizePts * 0.5);
        // Characters per line come from the width less 4 points of margin: width 100 at 12 points
        // gives 96 / 6 = 16, and never fewer than 1.
        int capacity = Math.Max(1, (int)((widthPts - 4) / avg));
        foreach (var paragraph in text.Replace("\r\n", "\n").Split('\n'))
        {
            // Blank input lines are kept as empty lines so paragraph breaks survive.
            if (paragraph.Length == 0) { lines.Add(""); continue; }
            var current = new System.Text.StringBuilder();
            void Flush() { lines.Add(current.ToString()); current.Clear(); }
            foreach (var word in paragraph.Split(' '))
            {
                // A new line starts when the word plus its joining space would overflow.
                if (current.Length > 0 && current.Length + 1 + word.Length > capacity)
                    Flush();
                if (current.Length > 0) current.Append(' ');
                current.Append(word);
                // A word longer than the capacity is cut into capacity-sized pieces: with capacity
                // 16, a 20-letter word gives one 16-character line and leaves 4 characters in
                // current.
                while (current.Length > capacity)
                {
                    lines.Add(current.ToString(0, capacity));
                    current.Remove(0, capacity);
                }
            }
            if (current.Length > 0) Flush();
        }
        return lines;
    }

    /// <summary>Flags, contents, author and date shared by every kind. A text box draws its contents itself,
    /// so they are not stored again as popup text.</summary>
    private static void ApplyCommon(nint annot, PdfAnnotation a)
    {
        MuPdfSession.SetFlags(annot, 4); // print
        if (!string.IsNullOrEmpty(a.Contents) && a.Kind != AnnotKind.FreeText)
            MuPdfSession.SetAnnotationString(annot, "Contents", a.Contents);
        if (!string.IsNullOrEmpty(a.Author))
            MuPdfSession.SetAnnotationString(annot, "T", a.Author);
        // M is written for every annotation, taken from Created rather than the current time.
        MuPdfSession.SetAnnotationString(annot, "M", PdfDate(a.Created));
    }

    private static void Refit(nint annot, nint page, Rect rect, double inflate)
    {
        // An empty rect leaves the annotation's rectangle unset.
        if (rect.IsEmpty) return;
        var r = rect;
        // Inflating a 10 x 10 rect by 2 gives 14 x 14 around the same centre.
        r.Inflate(inflate, inflate);
        var (l, rr, top, bottom) = ToBottomUp(r, page);
        var pdfRect = new MuPdfSession.PdfRect { x0 = (float)l, y0 = (float)top, x1 = (float)rr, y1 = (float)bottom };
        MuPdfSession.SetRect(annot, ref pdfRect);
    }

    /// <summary>Shown page-point rect (top-left origin) ⇒ left, right, top and bottom in PDF user space.</summary>
    private static (double l, double r, double top, double bottom) ToBottomUp(Rect rect, nint page)
    {
        var (x0, y0) = PdfiumNative.ToUser(page, rect.Left, rect.Top);
        var (x1, y1) = PdfiumNative.ToUser(page, rect.Right, rect.Bottom);
        return (Math.Min(x0, x1), Math.Max(x0, x1), Math.Max(y0, y1), Math.Min(y0, y1));
    }

    /// <summary>A line as its single two-point stroke, from where it was started to where it ends.</summary>
    internal static List<Point[]> LineStrokes(PdfAnnotation a) =>
        new() { a.Strokes[0] };

    /// <summary>Line plus two barbs back from the head at 0.45 rad either side, so the annotation renders as an arrow in any viewer.</summary>
    internal static List<Point[]> ArrowStrokes(PdfAnnotation a)
    {
        // The tail is at the start of the arrow's stroke and the head at its end, as drawn.
        var start = a.Strokes[0][0];
        var end = a.Strokes[0][1];
        double dx = end.X - start.X, dy = end.Y - start.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        var line = new List<Point[]>();
        line.Add(new[] { start, end });
        // Below half a point the direction is meaningless, so only the bare line is kept.
        if (length < 0.5) return line;

        // Barb length is a quarter of the line, held between 6 and 18 points, plus the thickness:
        // a 100-point line of thickness 2 gets 18 + 2 = 20.
        double head = Math.Clamp(length * 0.25, 6, 18) + a.Thickness;
        double ux = dx / length, uy = dy / length;
        const double spread = 0.45;
        double cos = Math.Cos(spread), sin = Math.Sin(spread);
        // The unit direction is rotated by +0.45 and -0.45 rad and stepped back from the tip; for
        // a line along +x, each barb ends about head * 0.90 back and head * 0.43 to either side.
        var r1 = new Point(end.X - head * (ux * cos - uy * sin), end.Y - head * (uy * cos + ux * sin));
        var r2 = new Point(end.X - head * (ux * cos + uy * sin), end.Y - head * (uy * cos - ux * sin));
        // Both barbs form one three-point stroke through the tip, so they render as a single V.
        line.Add(new[] { r1, end, r2 });
        return line;
    }

    /// <summary>PDF date string, e.g. <c>D:20260710120049+01'00'</c>, built by hand.</summary>
    private static string PdfDate(DateTime local)
    {
        // The offset is taken for that moment, so daylight saving at the creation time is
        // respected.
        var offset = TimeZoneInfo.Local.GetUtcOffset(local);
        char sign = offset < TimeSpan.Zero ? '-' : '+';
        // Hours and minutes are printed as absolute values after the sign, so an offset of -3:30
        // gives -03'30'.
        return $"D:{local:yyyyMMddHHmmss}{sign}{Math.Abs(offset.Hours):00}'{Math.Abs(offset.Minutes):00}'";
    }
}
