using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PdfCentral.Core;

namespace PdfCentral.Controls
{
    /// <summary>
    /// The viewer for one open document: the page stack, the sidebar (thumbnails / bookmarks /
    /// signatures / comments), find, and markup.
    /// </summary>
    public partial class DocumentView : UserControl, IDisposable
    {
        #region Self-test helpers

        private static void LogResult(bool ok, string what, StringBuilder sb)
        {
            sb.AppendLine((ok ? "PASS  " : "FAIL  ") + what);
        }

        private void DragMarkup(Point a, Point b, int steps = 6)
        {
            MarkupMouseDown(a);
            for (int i = 1; i <= steps; i++)
                MarkupMouseMove(new Point(a.X + (b.X - a.X) * i / steps, a.Y + (b.Y - a.Y) * i / steps));
            MarkupMouseUp();
        }

        private void LogCheck(string what, bool ok, StringBuilder log)
        {
            log.AppendLine((ok ? "PASS  " : "FAIL  ") + what);
        }

        private void LogDetail(string what, StringBuilder log)
        {
            log.AppendLine("      " + what);
        }

        /// <summary>Converts a point on the first page, in page points, to a position on the sheet.</summary>
        private Point PagePointToSheet(double x, double y)
        {
            double left = 0, top = 0;
            if (_active.TryGetValue(0, out var v))
            {
                left = Canvas.GetLeft(v.Root);
                top = Canvas.GetTop(v.Root);
            }
            return new Point(left + 1 + x * Scale, top + 1 + y * Scale);
        }

        /// <summary>A press-drag-release through the markup mouse handlers.</summary>
        private void DragGesture(Point a, Point b, int steps = 5)
        {
            MarkupMouseDown(a);
            for (int i = 1; i <= steps; i++)
                MarkupMouseMove(new Point(a.X + (b.X - a.X) * i / steps, a.Y + (b.Y - a.Y) * i / steps));
            MarkupMouseUp();
        }

        #endregion
    }
}
