/*
 * Runs a geometry self-test over the open document and returns a plain-text report. The first pass
 * walks every page, unions its non-empty text boxes into one rectangle and checks that rectangle
 * against the page size. The second pass sets each of four view rotations in turn. At each
 * rotation it sends up to six glyph centres per page to the canvas and back, and counts how many
 * land on the same page and box. The view rotation is set back to 0 before the summary lines are
 * written.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PdfCentral.Core;

namespace PdfCentral.Controls;

public partial class DocumentView : UserControl, IDisposable
{
    enum SidebarPane { Pages, Bookmarks, Signatures, Comments }

    /// <summary>
    /// Checks that every page's text boxes lie inside that page, and that mapping a glyph's
    /// centre to the canvas and back lands on the same glyph at every view rotation.
    /// Returns a readable report.
    /// </summary>
    internal async Task<string> RunTextGeometrySelfTestAsync()
    {
        var log = new StringBuilder();
        int pagesOutside = 0;

        for (int page = 0; page < Model.PageCount; page++)
        {
            int rotation = await Model.GetPageRotationAsync(page);
            // Falls back to an estimated size when the point size is null, so the bounds check
            // always has a size to compare against.
            Size size = Model.GetPageSizePts(page) ?? Model.GetPageSizeEstimate(page);
            PageText text = await Model.GetPageTextAsync(page, true);

            // Rect.Empty seeds the union, so the first non-empty box replaces it. A page with no
            // boxes keeps it and counts as inside.
            Rect bounds = Rect.Empty;
            int chars = 0;
            foreach (Rect box in text.Boxes)
            {
                if (box.IsEmpty) continue;
                bounds = bounds.IsEmpty ? box : Rect.Union(bounds, box);
                chars++;
            }

            // The preview keeps at most the first 14 characters, with line breaks turned into
            // spaces so each page stays on one log line.
            string preview = text.Text.Length > 0
                ? text.Text.Substring(0, Math.Min(14, text.Text.Length)).Replace("\n", " ").Replace("\r", " ")
                : "";
            // Allows a one-point margin on every side: on a 612-wide page a right edge of 612.5
            // passes and 613.5 fails.
            bool inside = bounds.IsEmpty ||
                (bounds.Left >= -1 && bounds.Top >= -1 &&
                 bounds.Right <= size.Width + 1 && bounds.Bottom <= size.Height + 1);
            if (!inside) pagesOutside++;

            log.AppendLine($"page {page + 1}: rotate={rotation * 90} size={size.Width:0}x{size.Height:0} chars={chars} text=\"{preview}\"");
            log.AppendLine($"        text bbox = {bounds.Left:0},{bounds.Top:0} .. {bounds.Right:0},{bounds.Bottom:0}"
                + (inside ? "  (inside the page)" : "  <-- OUTSIDE THE PAGE"));
        }

        log.AppendLine();

        int totalTrips = 0;
        int totalHits = 0;
        foreach (int viewRotation in new[] { 0, 90, 180, 270 })
        {
            SetViewRotationForTest(viewRotation);
            int hits = 0;
            int trips = 0;

            for (int page = 0; page < Model.PageCount; page++)
            {
                PageText text = await Model.GetPageTextAsync(page, true);
                int sampled = 0;
                for (int glyph = 0; glyph < text.Boxes.Length; glyph++)
                {
                    Rect box = text.Boxes[glyph];
                    // Empty boxes and boxes under 2 units wide or high are skipped before the cap
                    // check, so they use none of the six samples.
                    if (box.IsEmpty || box.Width < 2 || box.Height < 2) continue;
                    if (sampled >= 6) break;

                    var centre = new Point(box.X + box.Width / 2, box.Y + box.Height / 2);
                    // Maps the centre from page points to the canvas, then back to a page index
                    // and point.
                    var (hitPage, hitPt) = CanvasToPage(PagePtsToCanvas(page, centre));
                    sampled++;
                    trips++;

                    // A hit needs both the same page and a returned point inside the original
                    // glyph box.
                    if (hitPage == page && box.Contains(hitPt))
                        hits++;
                    else
                        log.AppendLine($"      MISS page {page + 1} glyph {glyph}: expected page {page + 1} in {box.Left:0},{box.Top:0}..{box.Right:0},{box.Bottom:0}, got page {hitPage + 1} pt {hitPt.X:0},{hitPt.Y:0}");
                }
            }

            totalTrips += trips;
            totalHits += hits;
            log.AppendLine($"view rotation {viewRotation,3}: {hits}/{trips} character round-trips landed back on the same glyph");
        }

        // Restores the 0 view rotation after the four test rotations.
        SetViewRotationForTest(0);
        log.AppendLine(totalHits == totalTrips
            ? "PASS  clicking a glyph maps back to that glyph at every view rotation"
            : $"FAIL  {totalTrips - totalHits} of {totalTrips} round-trips missed");
        log.AppendLine();
        log.AppendLine(pagesOutside == 0
            ? "PASS  every page's text boxes lie inside that page"
            : $"FAIL  {pagesOutside} page(s) have text boxes outside the page box");
        return log.ToString();
    }
}
