/*
 * Keeps a column of pooled page visuals supplied with bitmaps, maps zoom, rotation and scroll onto
 * the per-page layout arrays, and turns mouse input on the sheet into link activation, text
 * selection and clipboard copies. Bitmaps come from an LRU cache keyed by page and a rounded pixel
 * scale; a page's last render at any scale stands in while a sharper one renders asynchronously.
 * The layout arrays _tops, _dispH and _lefts must exist before any coordinate mapping, so SetZoom
 * builds them on its first call. Selection is two (page, caret index) endpoints, and _selStartPage
 * below zero means no selection. Page text loads in the background, and a page's overlays are
 * repainted once its text arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfCentral.Core;

namespace PdfCentral.Controls;

/// <summary>
/// Document view: the PDF "book" centered on a desk, with a thumbnail strip.
/// Every page is rendered to a raster sized from the PDF's own defined point
/// dimensions (never a ratio). Virtualization lives in the render layer: a
/// mostly-reused pool of page visuals is assigned to whatever pages are near
/// the viewport, so only a screenful + a small buffer of bitmaps live in memory.
/// </summary>
public partial class DocumentView : UserControl, IDisposable
{
    // ---------------------------------------------------------------- pages
    /// <summary>Build a fresh page visual (card border + image + overlay canvases).</summary>
    private PageVisual CreatePageVisual()
    {
        // Of the overlay canvases, only SigCanvas takes hit tests; the others let presses fall
        // through to the image and on to the sheet's handlers.
        var pv = new PageVisual
        {
            Img = new Image { Stretch = Stretch.Fill },
            Label = new TextBlock
            {
                Foreground = PageLabelBrush, FontSize = 26,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
            SelCanvas = new Canvas { IsHitTestVisible = false },
            FindCanvas = new Canvas { IsHitTestVisible = false },
            LinkCanvas = new Canvas { IsHitTestVisible = false },
            SigCanvas = new Canvas(),
            FormCanvas = new Canvas { IsHitTestVisible = false },
            AnnotCanvas = new Canvas { IsHitTestVisible = false },
            Content = new Grid(),
        };
        // Grid children are added bottom to top, so the label sits under the image and only shows
        // through when the image has no source, and FormCanvas draws over every other layer.
        // Stretch.Fill stretches a bitmap of any scale to the page's laid-out size.
        RenderOptions.SetBitmapScalingMode(pv.Img, BitmapScalingMode.HighQuality);
        pv.Content.Children.Add(pv.Label);
        pv.Content.Children.Add(pv.Img);
        pv.Content.Children.Add(pv.LinkCanvas);
        pv.Content.Children.Add(pv.AnnotCanvas);
        pv.Content.Children.Add(pv.FindCanvas);
        pv.Content.Children.Add(pv.SelCanvas);
        pv.Content.Children.Add(pv.SigCanvas);
        pv.Content.Children.Add(pv.FormCanvas);
        // The white card with a 1-dip border; snapping and layout rounding keep that border on
        // whole device pixels.
        pv.Root = new Border
        {
            Background = Brushes.White,
            BorderBrush = PageBorderBrush,
            BorderThickness = new Thickness(1),
            Child = pv.Content,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true,
        };
        return pv;
    }

    /// <summary>
    /// Effective render scale (dip→px): the requested scale times device DPI,
    /// capped so the raster area stays within MaxRenderPixels.
    /// Rounded to 0.01 so the cache key is stable while you zoom.
    /// </summary>
    private double EffPixelScale(int page)
    {
        // Example: Scale 1.5 on a 125% display gives wanted 1.875, which rounds to 1.88 unless the
        // area cap is lower.
        double wanted = Scale * _dpiScale;
        var pts = PagePts(page);
        // Solving w·s × h·s = MaxRenderPixels for s gives this cap; Math.Max(1, …) keeps a
        // zero-sized page from dividing by zero.
        double areaCap = Math.Sqrt(MaxRenderPixels / Math.Max(1, pts.Width * pts.Height));
        // Two decimals means small zoom changes often land on the same key and reuse the cached
        // bitmap.
        return Math.Round(Math.Min(wanted, areaCap), 2);
    }

    /// <summary>
    /// Shows the best bitmap available for the visual's page right away, then starts at most one
    /// crisp render per (page, scale) key and installs it only if the visual still needs that scale
    /// when it finishes.
    /// </summary>
    private async void EnsureBitmap(PageVisual pv)
    {
        int page = pv.Page;
        double scale = EffPixelScale(page);
        var key = (page, scale);
        // A cache hit also moves the key to the newest end of the LRU list.
        if (_bmpCache.TryGetValue(key, out var bmp))
        {
            TouchCache(key);
            pv.Img.Source = bmp;
            pv.Label.Visibility = Visibility.Collapsed;
            return;
        }
        // stale placeholder: the page's last rendered frame, at any scale
        pv.Img.Source = _lastAny.TryGetValue(page, out var stale) ? stale : null;
        // The "page number" label is visible only when there is no stale frame to show.
        pv.Label.Visibility = pv.Img.Source is null ? Visibility.Visible : Visibility.Collapsed;
        // _pendingRenders blocks a second render of the same key, but the same page at a different
        // scale can still render concurrently.
        if (_zoomSettling || _pendingRenders.Contains(key)) return;   // deferred while gesturing, or already rendering
        _pendingRenders.Add(key);
        var tone = _tone;
        BitmapSource? full = null;
        try
        {
            // render at exactly the needed scale — crisp text
            full = await Model.RenderPageAsync(page, scale,
                () => _wantedPages.ContainsKey(page), highPriority: true, tone: tone);
        }
        catch { _pendingRenders.Remove(key); return; /* render failed — stale image stays */ }
        // The key leaves the pending set before the disposed check, so a render that ends this way
        // never stays marked as pending.
        _pendingRenders.Remove(key);
        if (_disposed) return;     // viewer closed mid-render
        // A successful render in the view's tone is cached and also becomes the page's stale
        // placeholder; a null result, or one in a tone the view has left since, for a page still
        // wanted and on screen calls EnsureBitmap again on its current visual, which then uses
        // the scale and tone current at that moment.
        if (full is not null && tone == _tone)
        {
            AddToCache(key, full);
            _lastAny[page] = full;
            // only assign if the page still wants this exact scale (zoom may have moved on)
            if (_active.TryGetValue(page, out var slot) &&
                Math.Abs(EffPixelScale(page) - scale) < 0.005)
            {
                // Scales are rounded to 0.01, so the 0.005 tolerance above means "the same rounded
                // step".
                slot.Img.Source = full;
                slot.Label.Visibility = Visibility.Collapsed;
            }
        }
        else if (_wantedPages.ContainsKey(page) && _active.ContainsKey(page))
            EnsureBitmap(_active[page]);     // no bitmap but still wanted — try again
    }

    /// <summary>
    /// LinkedList.Remove(value) searches from the front, so a touch costs time linear in the number
    /// of cached bitmaps.
    /// </summary>
    private void TouchCache((int, double) key)
    {
        _bmpLru.Remove(key);
        _bmpLru.AddLast(key);
    }

    /// <summary>LRU cache, evicting by bytes — but never a page still wanted.</summary>
    private void AddToCache((int, double) key, BitmapSource bmp)
    {
        // A duplicate key returns before anything is counted, so _bmpBytes never counts the same
        // bitmap twice.
        if (_bmpCache.ContainsKey(key)) return;
        // Four bytes per pixel; a 1000×1300 raster counts as 5,200,000 bytes.
        long bytes = (long)bmp.PixelWidth * bmp.PixelHeight * 4;
        _bmpCache[key] = bmp;
        _bmpLru.AddLast(key);
        _bmpBytes += bytes;
        // Eviction walks from the oldest key and skips wanted pages, so the total may stay above
        // BmpCacheCap when every remaining entry is wanted. The walk can reach the entry just
        // added, which stays only if its page is wanted.
        var node = _bmpLru.First;
        while (_bmpBytes > BmpCacheCap && node is not null)
        {
            var next = node.Next;
            var k = node.Value;
            if (!_wantedPages.ContainsKey(k.Item1))
            {
                if (_bmpCache.TryGetValue(k, out var b))
                {
                    _bmpBytes -= (long)b.PixelWidth * b.PixelHeight * 4;
                    _bmpCache.Remove(k);
                }
                _bmpLru.Remove(node);
            }
            node = next;
        }
    }

    /// <summary>
    /// Called with a range of pages whose sizes have been resolved; it updates their thumbnails,
    /// relays out the column and re-fits the zoom if a fit mode is active.
    /// </summary>
    private void OnPageSizesUpdated(int start, int count)
    {
        if (_disposed || !_initialized || _tops is null) return;
        // Clamped so a range running past the thumbnail list is cut short.
        int end = Math.Min(start + count, Thumbs.Count);
        for (int i = start; i < end; i++)
            Thumbs[i].UpdateEstimate(Model.GetPageSizeEstimate(i));
        // reflow but keep the reading position anchored on the current page
        int anchorPage = Math.Min(CurrentPage, _tops.Length - 1);
        // Example: offset 5200 with the anchor page's top at 5000 keeps off = 200; if relayout
        // moves that top to 5600, the view scrolls to 5800.
        double off = Scroll.VerticalOffset - _tops[anchorPage];
        Relayout();
        Scroll.ScrollToVerticalOffset(Math.Max(0, _tops[anchorPage] + off));
        if (_mode == ZoomMode.FitWidth)
        {
            // re-fit to the updated page widths
            double z = ComputeFitWidthZoom();
            // The 0.004 threshold keeps tiny estimate corrections from causing a re-zoom on every
            // update.
            if (Math.Abs(z - _zoom) > 0.004) SetZoom(z, anchorInViewport: null, mode: ZoomMode.FitWidth);
        }
        else if (_mode == ZoomMode.FitPage)
        {
            // the current page's size may have been an estimate; re-fit to it
            double z = ComputeFitPageZoom();
            if (Math.Abs(z - _zoom) > 0.004) SetZoom(z, anchorInViewport: null, mode: ZoomMode.FitPage);
        }
        // Runs in every mode so newly exposed or moved pages get visuals and bitmaps.
        UpdateViewport();
    }

    // ------------------------------------------------------------ zoom/nav
    /// <summary>Set the zoom (a factor of 100%), anchoring the point under the cursor.</summary>
    public void SetZoom(double z, Point? anchorInViewport = null, ZoomMode mode = ZoomMode.Custom)
    {
        // With no pages there is no layout to anchor against, so zoom is left untouched.
        if (Model.PageCount == 0) return;
        // On the first call there is no layout yet; Relayout is called here because the anchor
        // math below reads _tops and _dispH.
        bool first = _tops is null;
        if (first) Relayout();
        z = Math.Clamp(z, MinZoom, MaxZoom);
        // The clamp comes first, so a request beyond MinZoom or MaxZoom while already at the limit
        // also returns here.
        if (!first && mode == _mode && Math.Abs(z - _zoom) < 0.0005) return;

        _zoomSettling = true;                  // crisp renders deferred while gesturing
        // Stopping and then starting again restarts _zoomSettle from the beginning on every zoom
        // step.
        _zoomSettle.Stop();
        _zoomSettle.Start();

        // Without an explicit anchor, the viewport centre stays fixed.
        var anchor = anchorInViewport ?? new Point(Scroll.ViewportWidth / 2, Scroll.ViewportHeight / 2);
        int page = PageIndexAtY(Scroll.VerticalOffset + anchor.Y);
        // Vertical anchor as a fraction of the page under it. Example: offset 1000 plus anchor 300
        // is 1300, and with the page's top at 1100 and height 800, frac = 0.25.
        double frac = _dispH[page] > 0 ? (Scroll.VerticalOffset + anchor.Y - _tops[page]) / _dispH[page] : 0;
        double docX = Scroll.HorizontalOffset + anchor.X - _extentW / 2;  // sheet is centered

        double oldZ = _zoom;
        _zoom = z;
        _mode = mode;
        Relayout();
        // Continuing the example: after doubling, the top is 2200 and the height 1600, so newY =
        // 2200 + 400 − 300 = 2300 and the same page point stays under the anchor.
        double newY = _tops[page] + frac * _dispH[page] - anchor.Y;
        // Horizontal anchor scales with zoom around the centre. Example: extent 1000, offset 0,
        // anchor x 700 gives docX = 200; at 2× with an extent of 1800, newX = 900 + 400 − 700 =
        // 600.
        double newX = _extentW / 2 + docX * (z / oldZ) - anchor.X;
        // Negative offsets are clamped to zero near the top-left edges, so the anchor can drift
        // there.
        Scroll.ScrollToVerticalOffset(Math.Max(0, newY));
        Scroll.ScrollToHorizontalOffset(Math.Max(0, newX));
        UpdateViewport();
        RaiseStateChanged();
    }

    public void ZoomIn()
    {
        // Takes the first step above the current zoom, so ZoomSteps must be ascending. The 0.001
        // margin makes 1.0 move on to the next step instead of staying at 1.0; past the last step
        // it goes to MaxZoom.
        foreach (double step in ZoomSteps)
            if (step > _zoom + 0.001) { SetZoom(step); return; }
        SetZoom(MaxZoom);
    }

    public void ZoomOut()
    {
        // Mirror of ZoomIn: takes the largest step below the current zoom, falling back to
        // MinZoom.
        for (int i = ZoomSteps.Length - 1; i >= 0; i--)
            if (ZoomSteps[i] < _zoom - 0.001) { SetZoom(ZoomSteps[i]); return; }
        SetZoom(MinZoom);
    }

    /// <summary>
    /// Custom mode, so later size updates will not re-fit it.
    /// </summary>
    public void ActualSize() => SetZoom(1.0);

    private double ComputeFitWidthZoom()
    {
        // Before the scroll viewer is measured, width is estimated from the control minus the
        // sidebar column and MarginH, with at least 100.
        double avail = Scroll.ViewportWidth > 0
            ? Scroll.ViewportWidth : Math.Max(100, ActualWidth - SidebarCol.Width.Value - MarginH);
        // Starting at 1 keeps an empty document from dividing by zero.
        double maxW = 1;
        // Steps by RowLength so each row is measured once, from its first page.
        for (int i = 0; i < Model.PageCount; i += RowLength(i))
            maxW = Math.Max(maxW, RowPts(i).Width);
        // 48 + 6 is reserved for page margins and border. Example: with a 1000-dip viewport and a
        // 612-pt widest row, z = 946 / (612 × PtToDip).
        double z = (avail - 48 - 6) / (maxW * PtToDip);   // page margins + border
        return Math.Clamp(z, MinZoom, MaxZoom);
    }

    /// <summary>Zoom so the current page's row fits the viewport, by both its
    /// width and its height.</summary>
    private double ComputeFitPageZoom()
    {
        double availW = Scroll.ViewportWidth > 0 ? Scroll.ViewportWidth
            : Math.Max(100, ActualWidth);
        double availH = Scroll.ViewportHeight > 0 ? Scroll.ViewportHeight
            : Math.Max(100, ActualHeight);
        // Math.Max(0, …) keeps the clamp range valid when PageCount is 0.
        int page = Math.Clamp(CurrentPage, 0, Math.Max(0, Model.PageCount - 1));
        var pts = RowPts(page);
        double byW = (availW - 48 - 6) / (pts.Width * PtToDip);
        double byH = (availH - 40 - 6) / (pts.Height * PtToDip);  // beneath the page-number pill
        // The smaller of the width and height fits wins, so the whole row is visible.
        return Math.Clamp(Math.Min(byW, byH), MinZoom, MaxZoom);
    }

    /// <summary>Zoom so the widest row of pages spans the viewport.</summary>
    public void FitWidth() => SetZoom(ComputeFitWidthZoom(), mode: ZoomMode.FitWidth);

    /// <summary>Zoom so the whole current page fits in the viewport.</summary>
    public void FitPage() => SetZoom(ComputeFitPageZoom(), mode: ZoomMode.FitPage);

    /// <summary>
    /// Custom zoom is left untouched.
    /// </summary>
    private void ReapplyFit()
    {
        if (_mode == ZoomMode.FitWidth) FitWidth();
        else if (_mode == ZoomMode.FitPage) FitPage();
    }

    private void Scroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;   // plain wheel scrolls
        e.Handled = true;
        // Each notch multiplies or divides by 1.10, so ten notches in zoom about 2.59×, anchored
        // at the cursor.
        double factor = e.Delta > 0 ? 1.10 : 1.0 / 1.10;   // ~10% per notch
        SetZoom(_zoom * factor, e.GetPosition(Scroll), ZoomMode.Custom);
    }

    public void GoToPage(int page)
    {
        if (_tops is null || Model.PageCount == 0) return;
        // Out-of-range requests, such as NextPage on the last page, clamp to the ends.
        page = Math.Clamp(page, 0, Model.PageCount - 1);
        Model.RequestSizes(page);   // resolve the target row's real size first
        // Leaves an 8-dip gap above the page top.
        Scroll.ScrollToVerticalOffset(Math.Max(0, _tops[page] - 8));
    }

    public void NextPage() => GoToPage(CurrentPage + 1);
    // In a facing row the current page is the right one, so the previous row starts before the row's first page.
    public void PrevPage() => GoToPage(RowStart(CurrentPage) - 1);

    /// <summary>Rotate the whole document view by the given degrees (display only).</summary>
    public void RotateView(int deltaDegrees)
    {
        // Normalises negatives: 0 + (−90) gives −90 % 360 = −90, then +360 and % 360 give 270.
        _rotation = ((_rotation + deltaDegrees) % 360 + 360) % 360;
        int page = CurrentPage;
        if (_mode != ZoomMode.Custom)   // fit modes re-pick for the new dimensions
        {
            // Re-fitting relays out the pages at the new zoom; GoToPage then brings back the page
            // that was current.
            ReapplyFit();
            Relayout();   // the fitted zoom may be unchanged, and SetZoom then lays nothing out
            GoToPage(page);
        }
        else
        {
            // Custom zoom keeps its value, but the rotated sizes need a fresh layout before _tops
            // is read.
            Relayout();
            Scroll.ScrollToVerticalOffset(Math.Max(0, _tops[page] - 8));
            UpdateViewport();
        }
        RaiseStateChanged();
    }

    private void UpdateCurrentPage(bool force)
    {
        if (_tops is null || Model.PageCount == 0) return;
        // The current page is whichever one lies 40% of the way down the viewport; at the top of
        // the scroll it is the first row, and at the bottom the last.
        int page = PageIndexAtY(Scroll.VerticalOffset <= 0 ? _tops[0]
            : Scroll.VerticalOffset >= Scroll.ScrollableHeight ? _extentH
            : Scroll.VerticalOffset + Math.Min(Scroll.ViewportHeight * 0.4, Scroll.ViewportHeight));
        if (page != CurrentPage || force)
        {
            CurrentPage = page;
            // Raised while the thumbnail list is driven from here, and reset in finally even if
            // selecting or scrolling throws.
            _syncingThumbSel = true;
            try
            {
                ThumbList.SelectedIndex = page;
                if (page >= 0 && page < Thumbs.Count) ThumbList.ScrollIntoView(Thumbs[page]);
            }
            finally { _syncingThumbSel = false; }
            RaiseStateChanged();
        }
    }

    private void RaiseStateChanged() => StateChanged?.Invoke();

    // --------------------------------------------------- display coordinates
    /// <summary>Map a point in displayed page coordinates (pts, after rotation) back to
    /// the page's own unrotated point space (origin at its MediaBox/CropBox top-left).</summary>
    private Point DisplayToPagePts(int page, Point disp)
    {
        // Example at 90° on a 612×792 page: displayed (100, 50) maps to page (50, 792 − 100 =
        // 692).
        var pts = PagePts(page);
        return _rotation switch
        {
            90 => new Point(disp.Y, pts.Height - disp.X),
            180 => new Point(pts.Width - disp.X, pts.Height - disp.Y),
            270 => new Point(pts.Width - disp.Y, disp.X),
            _ => disp,
        };
    }

    /// <summary>Map a page-pts rectangle into displayed (rotated) pts coordinates.</summary>
    private Rect PageRectToDisplay(int page, Rect r)
    {
        // Inverse of DisplayToPagePts: at 90°, the zero-size page rect at (50, 692) maps back to
        // displayed (100, 50); width and height swap at 90° and 270°.
        var pts = PagePts(page);
        return _rotation switch
        {
            90 => new Rect(pts.Height - r.Bottom, r.Left, r.Height, r.Width),
            180 => new Rect(pts.Width - r.Right, pts.Height - r.Bottom, r.Width, r.Height),
            270 => new Rect(r.Top, pts.Width - r.Right, r.Height, r.Width),
            _ => r,
        };
    }

    /// <summary>Map a canvas point to (page, point-within-page) for text hit testing.</summary>
    private (int page, Point pagePt) CanvasToPage(Point canvasPt)
    {
        int p = PageIndexAtY(canvasPt.Y);
        // Example: a page ending at 2000 with the next starting at 2030; a point at 2020 is 20
        // below and 10 above, so it goes to the next page.
        if (canvasPt.Y > _tops[p] + _dispH[p])   // in the gap below a page → snap to the nearer page
        {
            if (p + 1 < Model.PageCount)
            {
                double gap = canvasPt.Y - (_tops[p] + _dispH[p]);
                double gapToNext = _tops[p + 1] - canvasPt.Y;
                if (gapToNext < gap) p++;
            }
        }
        int start = RowStart(p);
        int len = RowLength(start);
        // within the row, take the last page whose left edge (less a small
        // tolerance) lies at or before x
        p = start;
        // The 5-dip tolerance gives a click just left of a page in the row to that page rather
        // than its left neighbour.
        for (int i = 1; i < len && start + i < Model.PageCount; i++)
        {
            int cand = start + i;
            if (canvasPt.X >= _lefts[cand] - 5) p = cand;
        }
        var size = DispPts(p);
        double l = _lefts is not null && p < _lefts.Length ? _lefts[p] : MarginH;
        // The 1 taken off matches the card's 1-dip border, and the clamp keeps points outside the
        // page on its edge.
        double x = Math.Clamp(canvasPt.X - l - 1, 0, size.Width * Scale);
        double y = Math.Clamp(canvasPt.Y - _tops[p] - 1, 0, size.Height * Scale);
        // Dividing by Scale turns dips into displayed points, before rotation is undone.
        var disp = new Point(x / Scale, y / Scale);
        return (p, DisplayToPagePts(p, disp));
    }

    /// <summary>Page text, or null if not loaded yet (triggering a background load
    /// that repaints the page's overlays once it arrives).</summary>
    private PageText? TextFor(int page, bool fetch = true)
    {
        // Text is cached for good once loaded, so a page is extracted at most once while it
        // succeeds.
        if (_texts.TryGetValue(page, out var t)) return t;
        if (fetch) EnsurePageText(page);
        return null;
    }

    private async void EnsurePageText(int page)
    {
        // HashSet.Add returns false if a load for this page is already running, so concurrent
        // requests share it.
        if (_texts.ContainsKey(page) || !_textPending.Add(page)) return;
        try
        {
            var t = await Model.GetPageTextAsync(page, false);
            if (_disposed) return;   // viewer closed mid-extraction
            _texts[page] = t;
            // Only a page that currently has a visual is repainted; others draw their overlays
            // from _texts when next shown.
            if (_active.TryGetValue(page, out var slot)) RefreshOverlays(slot);
        }
        catch { /* extraction failed — selection unavailable */ }
        finally { _textPending.Remove(page); }
    }

    /// <summary>Caret index (0..Length) for a press: the nearest caret boundary.</summary>
    private static int CaretHit(PageText t, Point pt)
    {
        // Returns −1 only when every box is empty; otherwise a caret index from 0 to Boxes.Length.
        int best = -1;
        double bestDist = double.MaxValue;
        bool after = false;
        for (int i = 0; i < t.Boxes.Length; i++)
        {
            var b = t.Boxes[i];
            if (b.IsEmpty) continue;
            // Inside a glyph, the caret goes after it when the point is past its midline. Example:
            // box x 100, width 10, click at 107 returns i + 1.
            if (b.Contains(pt))
                return i + (pt.X > b.X + b.Width / 2 ? 1 : 0);
            double dy = pt.Y < b.Top ? b.Top - pt.Y : pt.Y > b.Bottom ? pt.Y - b.Bottom : 0;
            double dx = pt.X < b.Left ? b.Left - pt.X : pt.X > b.Right ? pt.X - b.Right : 0;
            // Squared distance with the vertical part weighted by MarginV; with a strict < below,
            // ties keep the earliest box.
            double d = dx * dx + dy * dy * MarginV;      // line distance dominates
            if (d < bestDist)
            {
                bestDist = d; best = i;
                after = pt.X > b.X + b.Width / 2;
            }
        }
        return best < 0 ? -1 : best + (after ? 1 : 0);
    }

    /// <summary>Character index at a point, else -1.</summary>
    private static int CharIndexAt(PageText t, Point pt)
    {
        // Returns the first non-empty box containing the point, so overlapping glyphs resolve to
        // the lower index.
        for (int i = 0; i < t.Boxes.Length; i++)
            if (!t.Boxes[i].IsEmpty && t.Boxes[i].Contains(pt)) return i;
        return -1;
    }

    private void Sheet_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        Scroll.Focus();    // clicking the page lets PageDown reach the scroller
        if (ScriptedInput) return;
        // Markup tools get the press first; when they take it, no link or text handling runs.
        if (MarkupMouseDown(e.GetPosition(Sheet))) { e.Handled = true; return; }

        var pos = e.GetPosition(Sheet);
        var (page, pt) = CanvasToPage(pos);
        // A link press captures the mouse without touching the selection.
        int li = LinkHitTest(page, pt);
        if (li >= 0)
        {
            // defer to mouse-up unless dragged (drag → text selection)
            _pressedLink = (page, li, pos);
            Sheet.CaptureMouse();
            e.Handled = true;
            return;
        }

        // On a page whose text is not loaded yet this starts the load, so the first click there
        // clears the selection.
        var text = TextFor(page);
        if (e.ClickCount == 2)
        {
            // on an existing note/freetext → open its editor instead of selecting a word
            var existing = AnnotAt(page, pt);
            // A double-click opens an existing note or free-text annotation for editing; elsewhere
            // it selects a word, and with no text yet it does nothing more.
            if (existing is not null and { Kind: AnnotKind.Note or AnnotKind.FreeText })
            {
                SelectAnnotPublic(existing);
                EditSelectedAnnotText();
                e.Handled = true; return;
            }
            if (text != null) SelectWord(page, text, pt);
            e.Handled = true; return;
        }

        // A press far from any text still snaps to the nearest glyph; only a page with no
        // non-empty boxes clears.
        int idx = text == null ? -1 : CaretHit(text, pt);
        if (idx < 0) { ClearSelection(); return; }

        // Shift keeps the old anchor only if a selection exists; otherwise it starts fresh.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && _selStartPage >= 0)
        {
            // extend from the existing anchor
            _selEndPage = page; _selEndIdx = idx;
        }
        else
        {
            _selStartPage = page; _selStartIdx = idx;
            _selEndPage = page; _selEndIdx = idx;
        }
        // Capture keeps move events coming while dragging outside the sheet.
        _dragging = true;
        Sheet.CaptureMouse();
        RefreshSelectionAll();
    }

    private void Sheet_MouseMove(object sender, MouseEventArgs e)
    {
        if (ScriptedInput) return;
        if (MarkupMouseMove(e.GetPosition(Sheet))) return;

        var pos = e.GetPosition(Sheet);
        // Moving more than 5 dips from a link press drops the press and releases capture, so
        // mouse-up will not activate the link.
        if (_pressedLink is { } pl)
        {
            if (Math.Abs(pos.X - pl.start.X) > 5 || Math.Abs(pos.Y - pl.start.Y) > 5)
            {
                _pressedLink = null;       // became a text drag
                Sheet.ReleaseMouseCapture();
            }
            return;
        }
        if (!_dragging) { UpdateCursor(pos); return; }

        // Clamped to the sheet so a drag outside it still maps to the nearest page edge.
        pos.X = Math.Clamp(pos.X, 0, Math.Max(0, Sheet.Width));
        pos.Y = Math.Clamp(pos.Y, 0, Math.Max(0, Sheet.Height));
        var (page, pt) = CanvasToPage(pos);
        var text = TextFor(page);
        if (text != null)
        {
            int idx = CaretHit(text, pt);
            // Redraws only when the end caret actually moves, since RefreshSelectionAll repaints
            // every active page.
            if (idx >= 0 && (page != _selEndPage || idx != _selEndIdx))
            {
                _selEndPage = page; _selEndIdx = idx;
                RefreshSelectionAll();
            }
        }

        // auto-scroll while dragging past the viewport edges
        var posScroll = e.GetPosition(Scroll);
        // Within 12 dips of the top or bottom edge, each move event scrolls by 26 dips.
        if (posScroll.Y < 12) Scroll.ScrollToVerticalOffset(Scroll.VerticalOffset - 26);
        else if (posScroll.Y > Scroll.ViewportHeight - 12)
            Scroll.ScrollToVerticalOffset(Scroll.VerticalOffset + 26);
    }

    private void Sheet_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (ScriptedInput) return;
        if (MarkupMouseUp()) { e.Handled = true; return; }
        // The link opens only if released over the same link on the same page; the length check
        // guards against the page's link list having changed since the press.
        if (_pressedLink is { } pl)
        {
            _pressedLink = null;
            Sheet.ReleaseMouseCapture();
            var (page, pt) = CanvasToPage(e.GetPosition(Sheet));
            if (page == pl.page && LinkHitTest(page, pt) == pl.idx
                && _links.TryGetValue(page, out var ls) && pl.idx < ls.Length)
                ActivateLink(ls[pl.idx]);
            return;
        }
        if (!_dragging) return;
        _dragging = false;
        Sheet.ReleaseMouseCapture();
        // Equal endpoints mean an empty range, so no markup is applied.
        if (_selStartPage == _selEndPage && _selStartIdx == _selEndIdx)
        {
            ClearSelection();   // a single click leaves nothing selected
            return;
        }
        // a drag across text applies the text-markup tool, if one is armed
        ApplyTextMarkupFromSelection();
    }

    private void Sheet_MouseLeave(object sender, MouseEventArgs e)
    {
        ClearHoverLink();
        Sheet.Cursor = Cursors.Arrow;
    }

    private void UpdateCursor(Point canvasPt)
    {
        // Hit tests run at most once per 40 ms, about 25 per second.
        var now = DateTime.UtcNow;    // throttle hit tests (they can test every
        if ((now - _lastCursorCheck).TotalMilliseconds < 40) return; // char of the page)
        _lastCursorCheck = now;
        var (page, pt) = CanvasToPage(canvasPt);
        int li = LinkHitTest(page, pt);
        if (li >= 0)
        {
            Sheet.Cursor = Cursors.Hand;
            SetHoverLink(page, li);
            return;
        }
        ClearHoverLink();
        // Hovering never starts a text load.
        var text = TextFor(page, false);
        Sheet.Cursor = text != null && CharIndexAt(text, pt) >= 0 ? Cursors.IBeam : Cursors.Arrow;
    }

    /// <summary>Select the word under a double-clicked point.</summary>
    private void SelectWord(int page, PageText text, Point pt)
    {
        // Word characters are letters, digits and underscore.
        static bool IsWord(char c) => char.IsLetterOrDigit(c) || c == '_';
        int ci = CharIndexAt(text, pt);
        if (ci < 0) return;
        string s = text.Text;
        if (!IsWord(s[ci])) return;
        // End is exclusive. Example: in "foo_bar2 baz", a click on the "b" of "bar" selects 0..8.
        int start = ci, end = ci + 1;
        while (start > 0 && IsWord(s[start - 1])) start--;
        while (end < s.Length && IsWord(s[end])) end++;
        _selStartPage = page; _selStartIdx = start;
        _selEndPage = page; _selEndIdx = end;
        RefreshSelectionAll();
    }

    public void SelectAllOnCurrentPage() => SelectAllOnPage(CurrentPage);

    private void SelectAllOnPage(int page)
    {
        var text = TextFor(page);
        if (text is null || text.Text.Length == 0) return;
        _selStartPage = page; _selStartIdx = 0;
        // End equals Length, the caret after the last character.
        _selEndPage = page; _selEndIdx = text.Text.Length;
        RefreshSelectionAll();
    }

    public void ClearSelection()
    {
        if (_selStartPage < 0) return;
        // Only the start page is reset; every reader treats a start page below zero as no
        // selection.
        _selStartPage = -1;
        RefreshSelectionAll();
    }

    /// <summary>
    /// An anchor with equal endpoints exists after a plain press but does not count as a selection.
    /// </summary>
    public bool HasSelection => _selStartPage >= 0 && (_selStartPage != _selEndPage || _selStartIdx != _selEndIdx);

    /// <summary>Ordered (start to end) selection endpoints.</summary>
    private (int p1, int i1, int p2, int i2) OrderedSelection()
    {
        // Orders by page, then by index.
        if (_selStartPage < _selEndPage || (_selStartPage == _selEndPage && _selStartIdx <= _selEndIdx))
            return (_selStartPage, _selStartIdx, _selEndPage, _selEndIdx);
        return (_selEndPage, _selEndIdx, _selStartPage, _selStartIdx);
    }

    public async void CopySelection()
    {
        if (!HasSelection) return;
        var (pa, ia, pb, ib) = OrderedSelection();
        var sb = new StringBuilder();
        // Middle pages are copied whole; the first and last are cut at the caret indices, clamped
        // to their text length.
        for (int p = pa; p <= pb; p++)
        {
            PageText t;
            // A page whose text fails to load is skipped along with its page break.
            try { t = await Model.GetPageTextAsync(p, true); } catch { continue; }
            int from = p == pa ? Math.Clamp(ia, 0, t.Text.Length) : 0;
            int to = p == pb ? Math.Clamp(ib, 0, t.Text.Length) : t.Text.Length;
            if (to > from) sb.Append(t.Text, from, to - from);
            // One newline between pages, none after the last.
            if (p < pb) sb.AppendLine();
        }
        string result = sb.ToString();
        if (result.Length == 0) return;
        // A failed clipboard write is retried once after 120 ms; a second failure is dropped
        // silently.
        try { Clipboard.SetDataObject(result, true); }
        catch
        {
            // clipboard may be held open by another app — retry shortly
            await Task.Delay(120);
            try { Clipboard.SetDataObject(result, true); } catch { }
        }
    }


    private void RefreshSelectionAll()
    {
        // Repaints only the active visuals; others draw the selection when they next get overlays.
        foreach (var pv in _active.Values) DrawSelection(pv);
    }

    /// <summary>Redraw every overlay on a visual (after text load / find change).</summary>
    private void RefreshOverlays(PageVisual pv)
    {
        DrawSelection(pv);
        DrawFind(pv);
        DrawAnnots(pv);
        DrawSigBadges(pv);
        DrawFormFields(pv);
        // Hover highlights live on LinkCanvas, so clearing it also forgets a hover on this page.
        pv.LinkCanvas.Children.Clear();
        if (_hoverLink is { } h && h.page == pv.Page) _hoverLink = null;
    }

    private void DrawSelection(PageVisual pv)
    {
        pv.SelCanvas.Children.Clear();
        if (_selStartPage < 0) return;
        var (pa, ia, pb, ib) = OrderedSelection();
        int page = pv.Page;
        if (page < pa || page > pb) return;
        var text = TextFor(page, false);
        if (text is null) return;
        // Full pages pass Boxes.Length as the end; LineRects clamps both ends to the box range.
        int from = page == pa ? ia : 0;
        int to = page == pb ? ib : text.Boxes.Length;
        foreach (var r in LineRects(text, from, to))
            AddRect(pv.SelCanvas, r, SelectionBrush, null, 0);
    }

    /// <summary>Merge per-character boxes into per-line rectangles.</summary>
    private static List<Rect> LineRects(PageText text, int from, int to)
    {
        var result = new List<Rect>();
        from = Math.Max(0, from);
        to = Math.Min(text.Boxes.Length, to);
        // cur grows as glyphs join the line, so each overlap test compares a glyph with the union
        // so far.
        Rect cur = Rect.Empty;
        for (int i = from; i < to; i++)
        {
            var b = text.Boxes[i];
            if (b.IsEmpty) continue;
            if (cur.IsEmpty) { cur = b; continue; }
            // same line when the glyph overlaps the running line rect vertically
            // by at least half the smaller of the two heights
            double overlap = Math.Min(cur.Bottom, b.Bottom) - Math.Max(cur.Top, b.Top);
            // Example: a line rect spanning 100 to 110 and a glyph spanning 103 to 115 overlap by
            // 7, which is at least 5, so they merge; a glyph starting at 112 has overlap −2 and
            // starts a new line.
            if (overlap >= 0.5 * Math.Min(cur.Height, b.Height)) cur.Union(b);
            else { result.Add(cur); cur = b; }
        }
        if (!cur.IsEmpty) result.Add(cur);
        return result;
    }
}
