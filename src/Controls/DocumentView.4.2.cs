using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PdfCentral.Core;

namespace PdfCentral.Controls;

public partial class DocumentView : UserControl, IDisposable
{
    public async Task<string> LayoutTestAsync()
    {
        var sb = new StringBuilder();
        int off = 0;
        for (int p = 0; p < Model.PageCount; p++)
        {
            int rot = await Model.GetPageRotationAsync(p);
            var size = Model.GetPageSizePts(p) ?? Model.GetPageSizeEstimate(p);
            var pt = await Model.GetPageTextAsync(p, true);
            Rect bbox = Rect.Empty;
            int chars = 0;
            foreach (var r in pt.Boxes) if (!r.IsEmpty) { bbox = bbox.IsEmpty ? r : Rect.Union(bbox, r); chars++; }
            string text = pt.Text.Length > 0 ? pt.Text.Substring(0, Math.Min(14, pt.Text.Length)).Replace("\n", " ").Replace("\r", " ") : "";
            bool inside = bbox.IsEmpty || (bbox.Left >= -1 && bbox.Top >= -1 && bbox.Right <= size.Width + 1 && bbox.Bottom <= size.Height + 1);
            if (!inside) off++;
            sb.AppendLine($"page {p + 1}: rotate={rot * 90} size={size.Width:0}x{size.Height:0} " +
                          $"chars={chars} text=\"{text}\"");
            sb.AppendLine($"        text bbox = {bbox.Left:0},{bbox.Top:0} .. {bbox.Right:0},{bbox.Bottom:0}" +
                          (inside ? "  (inside the page)" : "  <-- OUTSIDE THE PAGE"));
        }

        // The element under a point on the page must be found again from that
        // point. Draw a point at the middle of every glyph box and map it
        // back. The round trip is checked at every view rotation, since that
        // is where a stale bit of rotation state shows up.
        sb.AppendLine();
        int probed = 0, hit = 0;
        int[] rotations = { 0, 90, 180, 270 };
        for (int r = 0; r < rotations.Length; r++)
        {
            int rot = rotations[r];
            SetViewRotationForTest(rot);
            int probedNow = 0, hitNow = 0;
            for (int p = 0; p < Model.PageCount; p++)
            {
                var pt = await Model.GetPageTextAsync(p, true);
                int counted = 0;
                for (int i = 0; i < pt.Boxes.Length; i++)
                {
                    var rect = pt.Boxes[i];
                    if (rect.IsEmpty || rect.Width < 2 || rect.Height < 2) continue;
                    if (counted >= 6) break;
                    var centre = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
                    var cp = PagePtsToCanvas(p, centre);
                    var (gotPage, gotPt) = CanvasToPage(cp);
                    counted++; probedNow++;
                    if (gotPage == p && rect.Contains(gotPt)) hitNow++;
                    else
                    {
                        sb.AppendLine($"      MISS page {p + 1} glyph {i}: " +
                                      $"expected page {p + 1} in {rect.Left:0},{rect.Top:0}..{rect.Right:0},{rect.Bottom:0}, " +
                                      $"got page {gotPage + 1} pt {gotPt.X:0},{gotPt.Y:0}");
                    }
                }
            }
            probed += probedNow;
            hit += hitNow;
            sb.AppendLine($"view rotation {rot,3}: {hitNow}/{probedNow} character round-trips " +
                          "landed back on the same glyph");
        }
        SetViewRotationForTest(0);
        sb.AppendLine(hit == probed
            ? $"PASS  clicking a glyph maps back to that glyph at every view rotation"
            : $"FAIL  {probed - hit} of {probed} round-trips missed");

        sb.AppendLine();
        sb.AppendLine(off == 0
            ? "PASS  every page's text boxes lie inside that page"
            : $"FAIL  {off} page(s) have text boxes outside the page box");
        return sb.ToString();
    }
}
