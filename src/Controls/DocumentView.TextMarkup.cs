/*
 * Turns the current text selection into text-markup annotations when a text-markup tool is active.
 * It puts the selection in start-to-end order and walks every page it covers. For each page it
 * collects the line rectangles of the selected characters and builds one annotation from them. The
 * annotations are added through AddAnnot with coalescing, and then the selection is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using WpfImage = System.Windows.Controls.Image;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using PdfCentral.Core;

namespace PdfCentral.Controls
{
    public partial class DocumentView : UserControl, System.IDisposable
    {
        private void ApplyTextMarkupFromSelection()
        {
            // A negative _selStartPage means nothing is selected.
            if (!IsTextMarkupTool(_tool) || _selStartPage < 0) return;
            var (selStartPage, selStartChar, selEndPage, selEndChar) = OrderedSelection();
            // A zero-length selection, where start and end fall on the same page and character,
            // creates nothing.
            if (selStartPage == selEndPage && selStartChar == selEndChar) return;

            // Any text-markup tool other than these three falls through to Highlight.
            var kind = _tool switch
            {
                MarkupTool.Underline => AnnotKind.Underline,
                MarkupTool.StrikeOut => AnnotKind.StrikeOut,
                MarkupTool.Squiggly => AnnotKind.Squiggly,
                _ => AnnotKind.Highlight,
            };

            // One annotation per page it spans, each holding that page's slice of quads.
            var made = new List<PdfAnnotation>();
            for (int p = selStartPage; p <= selEndPage; p++)
            {
                var text = TextFor(p);
                if (text is null) continue;
                // For a selection from page 2 char 40 to page 4 char 10, page 2 covers 40 to the
                // end, page 3 covers 0 to Boxes.Length, and page 4 covers 0 to 10.
                int from = p == selStartPage ? selStartChar : 0;
                int to = p == selEndPage ? selEndChar : text.Boxes.Length;
                // Rectangles half a unit or less in width or height are dropped, and a page left
                // with none is skipped.
                var quads = LineRects(text, from, to).Where(r => r.Width > 0.5 && r.Height > 0.5).ToArray();
                if (quads.Length == 0) continue;
                // A highlight carries its own translucency; line-style marks
                // conventionally stay opaque.
                double opacity = kind == AnnotKind.Highlight ? Math.Clamp(MarkupOpacity, 0.15, 1.0) : 1.0;
                made.Add(new PdfAnnotation
                {
                    Page = p,
                    Kind = kind,
                    Color = MarkupColor,
                    Opacity = opacity,
                    Thickness = MarkupThickness,
                    Author = Environment.UserName,
                    Quads = quads,
                    CoveredText = SafeSubstring(text.Text, from, to - from),
                });
            }
            // If no page produced quads, the selection is kept.
            if (made.Count == 0) return;
            foreach (var a in made) AddAnnot(a, coalesce: true);
            ClearSelection();
        }
    }
}
