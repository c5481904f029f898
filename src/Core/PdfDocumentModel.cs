/*
 * Wraps one opened PDF held as an in-memory byte array and serves rendering, page sizes, text,
 * search, outline, links, form fields, signatures, metadata, existing annotations and saving from
 * it. Rendering and text use Docnet readers: a main reader at scale 1.0 for sizes and text, a
 * two-entry cache of readers for other pixel scales, and one thumbnail reader. Outline, links,
 * forms, signatures, metadata and rotation use a separate native document handle, opened on first
 * use over the same pinned bytes. Each public async method submits its work to PdfWorkQueue, so
 * the private helpers run there and share the reader fields and per-page caches. OpenAsync must
 * succeed before anything else, Dispose sets _disposed at once and posts the native teardown to
 * the queue, and saving reloads the original bytes into a throwaway native session so edits never
 * reach the display readers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Docnet.Core;
using Docnet.Core.Exceptions;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace PdfCentral.Core;

/// <summary>
/// One opened PDF document. Holds the immutable original bytes; every PDFium session is made
/// from those bytes so annotation edits and form saves never feed back into rendering.
/// All PDFium work (reads and saves) must be submitted through PdfWorkQueue — the loader is
/// not thread-safe. Dispose() posts its teardown to the same queue.
/// </summary>
public sealed class PdfDocumentModel : IDisposable
{
    public string FilePath { get; }
    public string FileName => System.IO.Path.GetFileName(FilePath);
    /// <summary>
    /// Set by OpenReader from the main reader; the per-page arrays are sized to it once the open
    /// succeeds.
    /// </summary>
    public int PageCount { get; private set; }

    /// <summary>A batch of page sizes arrived (offset/count).</summary>
    public event Action<int, int>? PageSizesUpdated;

    private const int ThumbMaxHeight = 4000;
    private const int CacheSize = 2;                 // number of cached readers at other render scales
    /// <summary>
    /// The file's bytes as read at open. Every reader, the native handle and each save session are
    /// built from this array, and SaveCopyAsync writes it out unchanged.
    /// </summary>
    private readonly byte[] _bytes;
    /// <summary>
    /// Assigned only after a reader opened with it, so it holds the password that worked, or null,
    /// and is reused for every later reader and native session.
    /// </summary>
    private string? _password;
    /// <summary>
    /// Volatile because Dispose sets it on the caller's thread while queued work reads it on the
    /// work-queue thread.
    /// </summary>
    private volatile bool _disposed;

    // --- main reader at the current scale ---------------------------------------------
    private IDocReader? _mainReader;

    // --- thumbnail reader, sized to the first box width asked for -----------------------
    private IDocReader? _thumbReader;
    /// <summary>
    /// Handle returned by DocnetFormFix.Attach for the thumbnail reader, released in DisposeNative.
    /// </summary>
    private nint _thumbPin;
    /// <summary>
    /// Replaced by the width passed to the first RenderThumbAsync call, clamped to at least 48.
    /// </summary>
    private int _thumbBoxWidth = 132;

    // --- small cache of recently used readers, one per render scale -------------------
    // scale, reader, pin — see DocnetFormFix
    private readonly LinkedList<Tuple<double, IDocReader, nint>> _auxCache = new();

    // --- lazy page-size index ----------------------------------------------------------
    private double[] _pageWidthsPts = Array.Empty<double>();
    private double[] _pageHeightsPts = Array.Empty<double>();
    /// <summary>
    /// Marks which entries of the width and height arrays hold a measured size or the fallback
    /// size; an entry that is not yet known reads as zero.
    /// </summary>
    private bool[] _pageSizeKnown = Array.Empty<bool>();
    /// <summary>
    /// Number of pages measured so far, used as the divisor for the running sums below.
    /// </summary>
    private int _pagesSized;
    /// <summary>
    /// Despite the names, these hold sums of all measured widths and heights; GetPageSizeEstimate
    /// divides them by _pagesSized.
    /// </summary>
    private double _averageWidthPts, _averageHeightPts;

    /// <summary>
    /// Private: instances come only from OpenAsync, which opens the reader and sizes the caches
    /// before returning the model.
    /// </summary>
    private PdfDocumentModel(string path, byte[] bytes)
    {
        FilePath = path;
        _bytes = bytes;
    }

    /// <summary>
    /// Returns null when the prompt gives no password, and load errors other than the password
    /// error propagate. The prompt's argument is false on the first ask and true after a wrong
    /// password.
    /// </summary>
    public static async Task<PdfDocumentModel?> OpenAsync(string path, Func<bool, string?> passwordPrompt)
    {
        // The file is read off the calling thread, and everything after this works from this one
        // copy.
        var bytes = await Task.Run(() => File.ReadAllBytes(path));
        var doc = new PdfDocumentModel(path, bytes);
        string? pwd = null;
        int attempts = 0;
        while (true)
        {
            try
            {
                // The first try passes a null password; later tries pass the prompt's answer.
                await PdfWorkQueue.Instance.Run(() =>
                {
                    doc.OpenReader(pwd);
                    return true;
                }, true);
                break;
            }
            catch (DocnetLoadDocumentException e) when (e.ErrorCode == FpdfErrPassword)
            {
                // encrypted or wrong password — prompt again, at most three times; any other load
                // error (not a PDF, damaged) goes to the caller
                if (attempts >= 3) throw;
                // Trace: the open without a password fails, prompt(false) supplies one, each wrong
                // answer prompts again with true, and the failure after the third answer is
                // rethrown.
                pwd = passwordPrompt?.Invoke(attempts > 0);
                attempts++;
                if (pwd == null) return null;
            }
        }

        // The per-page arrays are sized here, after the open loop has set PageCount; each entry
        // starts out unmeasured or uncached.
        doc._pageWidthsPts = new double[doc.PageCount];
        doc._pageHeightsPts = new double[doc.PageCount];
        doc._pageSizeKnown = new bool[doc.PageCount];
        doc._pageTextCache = new PageText?[doc.PageCount];
        doc._pageLinksCache = new PageLink[]?[doc.PageCount];

        // The sizes of the first pages are measured before the document is returned;
        // the rest are learned in the background.
        int visible = Math.Min(64, doc.PageCount);
        // With 200 pages, the first 64 are measured and awaited here. Batches at 64 and 192 are
        // then posted below, and the second covers only 8 pages because EnsureSizes clips to
        // PageCount.
        if (visible > 0)
            await PdfWorkQueue.Instance.Run(() =>
            {
                doc.EnsureSizes(0, visible);
                return true;
            }, true);

        for (int s = visible; s < doc.PageCount; s += 128)
        {
            // Copies the loop variable so each posted closure keeps its own offset instead of
            // sharing the loop's final value.
            var offset = s;
            PdfWorkQueue.Instance.Post(() =>
            {
                // Background batches are posted at low priority and check _disposed, because the
                // document may be closed before they run.
                if (!doc._disposed) doc.EnsureSizes(offset, 128);
            }, false);
        }

        return doc;
    }

    /// <summary>
    /// A load failure escapes to OpenAsync, whose catch retries only the password error.
    /// </summary>
    private void OpenReader(string? password)
    {
        // Each retry replaces the reader from the previous attempt.
        _mainReader?.Dispose();
        _mainReader = password == null
            ? DocLib.Instance.GetDocReader(_bytes, new PageDimensions(1.0))
            : DocLib.Instance.GetDocReader(_bytes, password, new PageDimensions(1.0));
        // Set only after GetDocReader returned, so a rejected password is never stored.
        _password = password;
        // At scale 1.0, this reader's page widths and heights are the point sizes that EnsureSizes
        // stores.
        PageCount = _mainReader.GetPageCount();
    }

    /// <summary>Reads page sizes in a batch, then tells the UI. Cheap per page.</summary>
    private void EnsureSizes(int start, int count)
    {
        // Returns early after Dispose or before the main reader exists; callers run this on the
        // work queue.
        if (_disposed || _mainReader == null) return;
        // The range is clipped to the document: start 192 with count 128 in a 200-page file stops
        // at 200.
        int end = Math.Min(PageCount, start + count);
        bool batch = false;
        for (int i = Math.Max(0, start); i < end; i++)
        {
            // Pages already known are skipped, so overlapping batches cost only this check.
            // Checking _disposed on each page lets a long batch stop early.
            if (_pageSizeKnown[i] || _disposed) continue;
            try
            {
                using var r = _mainReader!.GetPageReader(i);
                // Sizes are floored at one point so a page reporting zero never reaches the layout
                // as zero.
                _pageWidthsPts[i] = Math.Max(1, r.GetPageWidth());
                _pageHeightsPts[i] = Math.Max(1, r.GetPageHeight());
            }
            catch { _pageWidthsPts[i] = 612; _pageHeightsPts[i] = 792; }
            // A page that could not be read was given US Letter points (612 by 792) in the catch
            // above, and it still counts toward the sums.
            _averageWidthPts += _pageWidthsPts[i];
            _averageHeightPts += _pageHeightsPts[i];
            _pagesSized++;
            _pageSizeKnown[i] = true;
            batch = true;
        }
        // Only a batch that measured something raises PageSizesUpdated, and it does so on the UI
        // dispatcher so handlers can touch WPF objects. It reports start and the clipped count,
        // which may include pages that were already known.
        if (batch && !_disposed)
            Application.Current?.Dispatcher.BeginInvoke(() =>
                PageSizesUpdated?.Invoke(start, end - start));
    }

    /// <summary>'null' if not yet measured — caller should request via <see cref="RequestSizes"/>.</summary>
    public Size? GetPageSizePts(int page)
    {
        // Range-checked so callers can ask about any index; an unmeasured page gives null, not
        // zero.
        if (page < 0 || page >= PageCount || !_pageSizeKnown[page]) return null;
        return new Size(_pageWidthsPts[page], _pageHeightsPts[page]);
    }

    /// <summary>Best available, cheap: cached per-page if measured, otherwise the document average.</summary>
    public Size GetPageSizeEstimate(int page)
    {
        if (GetPageSizePts(page) is Size known) return known;
        // Otherwise the mean of all measured pages is returned, so widths 612 and 842 give 727.
        // With nothing measured, US Letter is assumed.
        return _pagesSized > 0
            ? new Size(_averageWidthPts / _pagesSized, _averageHeightPts / _pagesSized)
            : new Size(612, 792);
    }

    /// <summary>Ask for a batch of sizes around a page (fire-and-forget). Measures up to 48 pages starting 8 before it.</summary>
    public void RequestSizes(int aroundPage)
    {
        // Page 3 gives start 0 and measures pages 0 to 47; page 100 measures pages 92 to 139.
        int start = Math.Max(0, aroundPage - 8);
        PdfWorkQueue.Instance.Post(() =>
                                   {
                                       if (!_disposed) EnsureSizes(start, 48);
                                   }, true);
    }

    /// <summary>Awaitable size batch (used while building a thumbnail list or printer range).</summary>
    public Task EnsureSizesAsync(int start, int count)
        => PdfWorkQueue.Instance.Run(() =>
                                     {
                                         // The task completes once the batch has been measured, or
                                         // skipped after Dispose.
                                         if (!_disposed) EnsureSizes(start, count);
                                         return true;
                                     }, true);

    /// <summary>Gets (or creates) a second reader at [pixelScale] without disturbing the main reader.</summary>
    private IDocReader GetAuxReader(double pixelScale)
    {
        // Runs only on the work queue, and the list is ordered most recently used first. Scales
        // within 0.001 count as equal, which after RenderPageAsync rounds to 0.01 means exact
        // matches.
        foreach (var t in _auxCache)
            if (Math.Abs(t.Item1 - pixelScale) < 0.001)   // reuse existing; move to MRU
            {
                // The list is changed inside the foreach, which works because the return leaves
                // the loop before it advances again.
                _auxCache.Remove(t);
                _auxCache.AddFirst(t);
                return t.Item2;
            }

        // A new reader at this scale, built from the original bytes with the password that worked
        // for the main reader.
        var r = _password == null
            ? DocLib.Instance.GetDocReader(_bytes, new PageDimensions(pixelScale))
            : DocLib.Instance.GetDocReader(_bytes, _password, new PageDimensions(pixelScale));
        // The Attach handle travels with its reader in the tuple, so both are released together on
        // eviction.
        _auxCache.AddFirst(Tuple.Create(pixelScale, r, DocnetFormFix.Attach(r)));

        // With CacheSize 2, asking for scales 1.0, 1.5 and then 2.0 evicts the 1.0 reader,
        // disposing it and releasing its handle. The main reader is never in this cache.
        while (_auxCache.Count > CacheSize)
        {
            var victim = _auxCache.Last!.Value;
            _auxCache.RemoveLast();
            victim.Item2.Dispose();
            DocnetFormFix.Release(victim.Item3);
        }
        return r;
    }

    /// <summary>
    /// Renders a page offscreen on the work queue at the given pixel scale.
    /// </summary>
    /// <param name="stillNeeded">
    /// Checked on the work queue just before rendering; when it returns false the
    /// render is skipped and null is returned.
    /// </param>
    public Task<BitmapSource?> RenderPageAsync(
        int page, double pixelScale,
        Func<bool>? stillNeeded = null,
        bool highPriority = true, PageTone tone = PageTone.Normal)
    {
        // Round the scale so that each distinct value maps to its own reader in the LRU.
        double tileScale = Math.Round(Math.Max(0.02, pixelScale), 2);
        // Rendering runs on the work queue at the given priority; a null result means the document
        // was disposed, never opened, or the render was no longer wanted.
        return PdfWorkQueue.Instance.Run(() =>
                                         {
                                             if (_disposed || _mainReader == null) return null;
                                             // Checked after the work has waited in the queue, so
                                             // a render queued earlier can be dropped without
                                             // touching PDFium.
                                             if (stillNeeded != null && !stillNeeded()) return null;
                                             // The page reader is disposed after rendering, while
                                             // the document reader stays in the cache.
                                             using var reader = GetAuxReader(tileScale).GetPageReader(page);
                                             return RenderPageBitmap(reader, tone);
                                         }, highPriority);
    }

    /// <summary>Renders a thumbnail with a dedicated reader, at low priority.</summary>
    public Task<BitmapSource?> RenderThumbAsync(int page, int boxWidth)
        => PdfWorkQueue.Instance.Run(() =>
                                     {
                                         // Runs at low priority. The thumbnail reader is made on
                                         // first use, sized from the box width and ThumbMaxHeight,
                                         // and kept until teardown.
                                         if (_disposed || _mainReader == null) return null;
                                         if (_thumbReader == null)
                                         {
                                             // Only the first call's box width counts: later calls
                                             // with another width reuse this reader at the first
                                             // size.
                                             _thumbBoxWidth = Math.Max(48, boxWidth);
                                             _thumbReader = _password == null
                                                 ? DocLib.Instance.GetDocReader(_bytes, new PageDimensions(_thumbBoxWidth, ThumbMaxHeight))
                                                 : DocLib.Instance.GetDocReader(_bytes, _password, new PageDimensions(_thumbBoxWidth, ThumbMaxHeight));
                                             _thumbPin = DocnetFormFix.Attach(_thumbReader);
                                         }
                                         using var reader = _thumbReader.GetPageReader(page);
                                         return RenderPageBitmap(reader, PageTone.Normal);
                                     }, false);

    /// <summary>Everything required to rasterize one page. Run on the worker thread.</summary>
    private static BitmapSource RenderPageBitmap(IPageReader reader, PageTone tone = PageTone.Normal)
    {
        // Width and height are the reader's pixel size at its scale, and GetImage returns w*h BGRA
        // pixels, which gives the stride of w * 4 below.
        int w = reader.GetPageWidth();
        int h = reader.GetPageHeight();
        // Pages come back with transparency; composite them over white.
        var pixels = reader.GetImage(RenderFlags.RenderAnnotations);
        // Flatten runs before the tone filter, so the filter sees opaque colours.
        Flatten(pixels);
        PageToneFilter.Apply(pixels, tone);
        // At 96 DPI, one bitmap pixel equals one WPF device-independent unit.
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, w * 4);
        // Frozen so the bitmap built on the work-queue thread can be used on the UI thread.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>Composites BGRA pixels over white and makes them opaque.</summary>
    private static void Flatten(byte[] pixels)
    {
        // Steps four bytes at a time over B, G, R and A, so the length must be a multiple of four.
        for (int i = 0; i < pixels.Length; i += 4)
        {
            int alpha = pixels[i + 3];
            // Opaque pixels are left alone, and fully transparent ones become white without any
            // arithmetic.
            if (alpha == 255) continue;
            if (alpha == 0)
            {
                pixels[i] = 255;
                pixels[i + 1] = 255;
                pixels[i + 2] = 255;
            }
            else
            {
                // Each colour channel becomes (c*a + 255*(255-a) + 127) / 255, where the +127
                // rounds. With blue 0 and alpha 128, this gives (0 + 32385 + 127) / 255 = 127.
                int rest = 255 - alpha;
                pixels[i] = (byte)((pixels[i] * alpha + 255 * rest + 127) / 255);
                pixels[i + 1] = (byte)((pixels[i + 1] * alpha + 255 * rest + 127) / 255);
                pixels[i + 2] = (byte)((pixels[i + 2] * alpha + 255 * rest + 127) / 255);
            }
            // Every pixel ends up opaque, including the ones set to white.
            pixels[i + 3] = 255;
        }
    }

    // ------------------------------------------------------------------------
    // Page text and search
    // ------------------------------------------------------------------------
    private PageText?[] _pageTextCache = Array.Empty<PageText?>();

    /// <summary>
    /// Text for one page, served from the per-page cache after the first extraction.
    /// </summary>
    public Task<PageText> GetPageTextAsync(int page, bool highPriority)
        => PdfWorkQueue.Instance.Run(() => ExtractPageText(page), highPriority);

    /// <summary>
    /// Out-of-range pages and a disposed document get a fresh empty PageText, which is not cached.
    /// </summary>
    private PageText ExtractPageText(int page)
    {
        if (_disposed || _mainReader == null || page < 0 || page >= PageCount)
            return new PageText();
        // The cache is filled once per page, including the empty result of a failed extraction, so
        // a broken page is not retried.
        var cached = _pageTextCache[page];
        if (cached != null) return cached;

        var result = new PageText();
        try
        {
            using var reader = _mainReader.GetPageReader(page);
            // A null text is treated as empty, so the box array and the search see a zero-length
            // string.
            var text = reader.GetText() ?? "";
            var boxes = new Rect[text.Length];
            int i = 0;
            foreach (var c in reader.GetCharacters())
            {
                // Characters beyond the text's length are dropped, keeping exactly one box per
                // string index.
                if (i >= boxes.Length) break;
                var bb = c.Box;
                // The corners are normalised with min and max because top and bottom, or left and
                // right, may come in either order.
                double l = Math.Min(bb.Left, bb.Right), r = Math.Max(bb.Left, bb.Right);
                double t = Math.Min(bb.Top, bb.Bottom), b = Math.Max(bb.Top, bb.Bottom);

                // Zero-area boxes are left in as Rect.Empty, rather than removed, so the
                // boxes stay index-aligned with the string.
                boxes[i] = (r - l < .01 || b - t < .01) ? Rect.Empty : new Rect(l, t, r - l, b - t);
                i++;
            }
            while (i < boxes.Length) boxes[i++] = Rect.Empty;
            // Text and Boxes are set together only after every box is built, so a failure partway
            // leaves the result as a fresh PageText.
            result.Text = text;
            result.Boxes = boxes;
        }
        catch { /* report no text for this page */ }

        _pageTextCache[page] = result;
        return result;
    }

    /// <summary>
    /// Searches a contiguous run of pages at low priority, so a whole-document scan
    /// can be split into chunks that neither freeze the application nor hold the queue.
    /// Returns the matches found in this chunk; cancellation is checked before each page.
    /// </summary>
    public Task<List<SearchMatch>> SearchChunkAsync(
        string query, int startPage, int pageCount, bool caseSensitive,
        CancellationToken ct)
        => PdfWorkQueue.Instance.Run(() =>
        {
            // Cancellation is checked before each page and throws OperationCanceledException,
            // ending the chunk by exception rather than by returning the hits found so far.
            var hits = new List<SearchMatch>();
            var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            // The chunk is clipped to the document, so a start past the end yields an empty list.
            int end = Math.Min(PageCount, startPage + pageCount);
            for (int p = startPage; p < end; p++)
            {
                ct.ThrowIfCancellationRequested();
                if (_disposed) break;
                // Page text comes through the same cache as GetPageTextAsync, so later text
                // requests for searched pages are cache hits.
                var text = ExtractPageText(p).Text;
                int from = 0;
                // The loop stops once fewer characters remain than the query holds. Searching "aa"
                // in "aaa" finds index 0, moves to 2, and then stops because 2 > 3 - 2.
                while (from <= text.Length - query.Length)
                {
                    int at = text.IndexOf(query, from, comparison);
                    if (at < 0) break;
                    // Each match records the page, the string index and the length; the index
                    // lines up with PageText.Boxes.
                    hits.Add(new SearchMatch(p, at, query.Length));
                    from = at + query.Length;   // continue from the end of the match so overlaps are not double-counted
                }
            }
            return hits;
        }, false, ct);

    /// <summary>A rectangle in PDF user space, given by two corners, as the loaded page is shown.</summary>
    private static Rect Shown(nint page, native_pdf.Corners c)
    {
        // Both corners are mapped through the loaded page's display transform. Building a Rect
        // from two points orders them, so the size is non-negative whatever the rotation.
        var (x0, y0) = Native.PdfiumNative.ToShown(page, c.X0, c.Y0);
        var (x1, y1) = Native.PdfiumNative.ToShown(page, c.X1, c.Y1);
        return new Rect(new Point(x0, y0), new Point(x1, y1));
    }

    /// <summary>
    /// A destination's position as NavigateToDest reads it: up from the bottom of the page as
    /// shown. On a rotated page that height comes from the destination's x.
    /// </summary>
    private static double ShownYUp(nint doc, int page, double x, double y)
    {
        // Loads the page only to read its display transform and height; if loading fails, the raw
        // y is returned unchanged.
        var pg = native_pdf.load_page(doc, page);
        if (pg == IntPtr.Zero) return y;
        try { return Native.PdfiumNative.ShownHeight(pg) - Native.PdfiumNative.ToShown(pg, x, y).Y; }
        finally { native_pdf.page_free(pg); }
    }

    /// <summary>
    /// Opens a second, native handle over the same bytes on first use and returns it after that.
    /// Returns zero after Dispose or when loading fails.
    /// </summary>
    private nint EnsureNative()
    {
        // After a failed load _nativeDoc stays zero, so each later call tries the load again.
        if (_nativeDoc != IntPtr.Zero || _disposed) return _nativeDoc;
        _ = DocLib.Instance;                               // loads the PDFium library
        // Pinned once so the bytes keep a fixed address while the native handle exists.
        // DisposeNative frees the pin only after it closes the handle.
        if (!_nativeBytesPinned.IsAllocated)
            _nativeBytesPinned = GCHandle.Alloc(_bytes, GCHandleType.Pinned);
        _nativeDoc = native_pdf.load(_nativeBytesPinned.AddrOfPinnedObject(),
                                     _bytes.Length, _password);
        return _nativeDoc;
    }

    public Task<BookmarkNode[]> GetBookmarksAsync()
        => PdfWorkQueue.Instance.Run(Bookmarks, false);

    /// <summary>
    /// Reads the outline once and caches it. After a failure midway, the top-level nodes completed
    /// before it are kept.
    /// </summary>
    private BookmarkNode[] Bookmarks()
    {
        if (_bookmarks != null) return _bookmarks;
        var roots = new List<BookmarkNode>();
        try
        {
            var d = EnsureNative();
            if (d != IntPtr.Zero)
            {
                // One budget, passed by ref through the whole recursion, caps the tree at 8000
                // nodes.
                int budget = 0;
                Walk(d, IntPtr.Zero, roots, 0, ref budget);
            }
        }
        catch { /* a broken outline shows whatever was read */ }

        // Only the top level starts expanded.
        foreach (var b in roots) b.IsExpanded = true;
        return _bookmarks = roots.ToArray();
    }

    private static void Walk(nint doc, nint parent, List<BookmarkNode> into, int depth, ref int budget)
    {
        if (depth > 48) return;                            // cheap guard against cyclic outlines
        // Children are reached with outline_child and then outline_next; the loop also stops once
        // the shared budget is spent.
        for (nint it = native_pdf.outline_child(doc, parent);
             it != IntPtr.Zero && budget < 8000;
             it = native_pdf.outline_next(doc, it))
        {
            budget++;
            var node = new BookmarkNode { Title = native_pdf.outline_title(it) };
            if (node.Title.Length == 0) node.Title = "(untitled)";

            // A direct destination is preferred, and only when there is none is a GoTo action's
            // destination used.
            nint dest = native_pdf.outline_dest(doc, it);
            if (dest == IntPtr.Zero)
            {
                nint action = native_pdf.outline_action(it);
                // a GoTo action carries the destination
                if (action != IntPtr.Zero && native_pdf.act_type(action) == ActionGoTo)
                    dest = native_pdf.act_dest(doc, action);
            }
            if (dest != IntPtr.Zero)
            {
                // YUpPts is set only when the destination carries a y; otherwise the node has only
                // a page index.
                node.PageIndex = native_pdf.dest_index(doc, dest);
                if (native_pdf.dest_location(dest, out _, out int hasY, out _, out float x, out float y, out _) != 0
                    && hasY != 0)
                    node.YUpPts = ShownYUp(doc, node.PageIndex, x, y);
            }

            // Children are filled before the node is added, so each list keeps the outline's
            // order.
            Walk(doc, it, node.Children, depth + 1, ref budget);
            into.Add(node);
        }
    }

    public Task<PageLink[]> GetPageLinksAsync(int page)
        => PdfWorkQueue.Instance.Run(() => Links(page), false);

    /// <summary>
    /// Results are cached per page, including the empty array left by a failure.
    /// </summary>
    private PageLink[] Links(int page)
    {
        if (_disposed || page < 0 || page >= PageCount) return Array.Empty<PageLink>();
        var cached = _pageLinksCache[page];
        if (cached != null) return cached;

        var found = new List<PageLink>();
        try
        {
            var doc = EnsureNative();
            if (doc != IntPtr.Zero)
            {
                // The page is loaded on the native handle and freed in the finally below.
                var pg = native_pdf.load_page(doc, page);
                if (pg != IntPtr.Zero)
                {
                    try
                    {
                        int pos = 0;
                        while (true)
                        {
                            // Stops at 512 links, when enumeration reports no more, or on a null
                            // link; link_enum advances pos itself.
                            if (found.Count >= 512
                                || native_pdf.link_enum(pg, ref pos, out nint link) == 0
                                || link == IntPtr.Zero)
                                break;
                            // Links without a readable rectangle are skipped.
                            if (native_pdf.link_rect(link, out var rc) == 0) continue;
                            double left = Math.Min(rc.X0, rc.X1), right = Math.Max(rc.X0, rc.X1);
                            // Top is the larger y because PDF user space grows upward.
                            double top = Math.Max(rc.Y0, rc.Y1), bot = Math.Min(rc.Y0, rc.Y1);
                            // Links less than half a point wide or tall are dropped.
                            if (right - left < 0.5 || top - bot < 0.5) continue;

                            var item = new PageLink { RectPts = Shown(pg, rc) };
                            // The destination is found the same way as for outline nodes, direct
                            // first and then through a GoTo action. A URI action supplies the uri
                            // instead.
                            nint dest = native_pdf.link_dest(doc, link);
                            string? uri = null;
                            if (dest == IntPtr.Zero)
                            {
                                nint action = native_pdf.link_action(link);
                                if (action != IntPtr.Zero)
                                {
                                    uint type = native_pdf.act_type(action);
                                    if (type == ActionGoTo)
                                        dest = native_pdf.act_dest(doc, action);
                                    else if (type == ActionUri)
                                        uri = native_pdf.act_uri(doc, action);
                                }
                            }
                            if (dest != IntPtr.Zero)
                            {
                                item.Kind = LinkKind.PageDest;
                                item.TargetPage = native_pdf.dest_index(doc, dest);
                                if (native_pdf.dest_location(dest, out _, out int hasY, out _, out float x, out float y, out _) != 0
                                    && hasY != 0)
                                    item.TargetYUpPts = ShownYUp(doc, item.TargetPage, x, y);
                                // A destination that resolves to a negative page index is dropped.
                                if (item.TargetPage < 0) continue;
                            }
                            else
                            {
                                // Links with neither a page nor a non-blank URI are dropped, and
                                // kept URIs are trimmed.
                                if (string.IsNullOrWhiteSpace(uri)) continue;
                                item.Kind = LinkKind.Uri;
                                item.Uri = uri.Trim();
                            }
                            found.Add(item);
                        }
                    }
                    finally { native_pdf.page_free(pg); }
                }
            }
        }
        catch { /* links that cannot be read are simply not offered */ }

        // Stored even when empty, so the page is not scanned again.
        return _pageLinksCache[page] = found.ToArray();
    }

    public Task<PdfSignature[]> GetSignaturesAsync()
        => PdfWorkQueue.Instance.Run(Signatures, false);

    public Task<PdfFormField[]> GetFormFieldsAsync(int page)
        => PdfWorkQueue.Instance.Run(() => FormFields(page), false);

    /// <summary>
    /// Lists fillable widgets on one page and caches them per page; the cache array is created on
    /// first use with PageCount entries.
    /// </summary>
    private PdfFormField[] FormFields(int page)
    {
        if (_disposed || page < 0 || page >= PageCount) return Array.Empty<PdfFormField>();
        _formCache ??= new PdfFormField[PageCount][];
        var cached = _formCache[page];
        if (cached != null) return cached;

        var found = new List<PdfFormField>();
        try
        {
            var doc = EnsureNative();
            if (doc != IntPtr.Zero)
            {
                // The shared form environment from EnsureForm. Without it no fields are read, and
                // the page is just freed.
                var form = EnsureForm(doc);
                var pg = native_pdf.load_page(doc, page);
                if (pg != IntPtr.Zero && form != IntPtr.Zero)
                {
                    try
                    {
                        // form_prepare is paired with form_close_page in the finally, around every
                        // read of the page's widgets.
                        native_pdf.form_prepare(pg, form);
                        int annots = native_pdf.page_annot_count(pg);
                        for (int i = 0; i < annots; i++)
                        {
                            var a = native_pdf.page_annot_at(pg, i);
                            if (a == IntPtr.Zero) continue;
                            try
                            {
                                // Only widget annotations can be fields. Each annotation handle is
                                // freed in its own finally, including the skipped ones.
                                if (native_pdf.annot_subtype(a) != AnnotWidget) continue;
                                int raw = native_pdf.field_type(form, a);
                                // Unknown, signature and push-button fields are never offered for
                                // editing.
                                switch (raw)
                                {
                                    case FieldTypeUnknown:
                                    case FieldTypeSignature: // signature: left alone
                                    case FieldTypePushButton:
                                        continue;
                                }
                                // The raw type and the flags together choose the kind, and KindFor
                                // can still reject a field as Unsupported.
                                int flags = native_pdf.field_flags(form, a);
                                var kind = PdfFormField.KindFor(raw, flags);
                                if (kind == FormFieldKind.Unsupported) continue;
                                if (native_pdf.annot_rect(a, out var b) == 0) continue;
                                double left = Math.Min(b.X0, b.X1), right = Math.Max(b.X0, b.X1);
                                double top = Math.Max(b.Y0, b.Y1), bot = Math.Min(b.Y0, b.Y1);
                                // Widgets smaller than one point in either direction are skipped.
                                if (right - left < 1 || top - bot < 1) continue;

                                var field = new PdfFormField
                                {
                                    Page = page, AnnotIndex = i, Kind = kind,
                                    Name = native_pdf.field_name(form, a),
                                    Value = native_pdf.field_value(form, a),
                                    ReadOnly = (flags & FfReadOnly) != 0,
                                    Required = (flags & FfRequired) != 0,
                                    ExportValue = native_pdf.field_export(form, a),
                                    ControlIndex = native_pdf.field_control(form, a),
                                    Rect = Shown(pg, b)
                                };
                                // Choice fields carry their option list; with zero options,
                                // Options keeps the class default.
                                if (kind == FormFieldKind.ComboBox || kind == FormFieldKind.ListBox)
                                {
                                    int n = native_pdf.field_option_count(form, a);
                                    if (n > 0)
                                    {
                                        var opts = new string[n];
                                        for (int k = 0; k < n; k++)
                                            opts[k] = native_pdf.field_option(form, a, k);
                                        field.Options = opts;
                                    }
                                }
                                found.Add(field);
                            }
                            finally { native_pdf.page_annot_free(a); }
                        }
                    }
                    finally
                    {
                        // The page is closed from the form before it is freed.
                        native_pdf.form_close_page(pg, form);
                        native_pdf.page_free(pg);
                    }
                }
                else if (pg != IntPtr.Zero) native_pdf.page_free(pg);
            }
        }
        catch { /* an AcroForm that cannot be read is treated as having no fields */ }

        return _formCache[page] = found.ToArray();
    }

    public Task<bool> HasFormFieldsAsync()
        => PdfWorkQueue.Instance.Run(ProbeForms, false);

    public Task<PdfDocumentInfo> GetDocumentInfoAsync()
        => PdfWorkQueue.Instance.Run(GatherInfo, false);

    /// <summary>
    /// Builds the document info on the work queue; each of the two blocks keeps what it read if the
    /// other fails.
    /// </summary>
    private PdfDocumentInfo GatherInfo()
    {
        // File-level fields come from the path, and the page count comes from the open reader.
        var info = PdfDocumentInfo.ForFile(FilePath);
        info.PageCount = PageCount;
        try
        {
            var doc = EnsureNative();
            if (doc != IntPtr.Zero)
            {
                info.Title = native_pdf.meta(doc, "Title");
                info.Author = native_pdf.meta(doc, "Author");
                info.Subject = native_pdf.meta(doc, "Subject");
                info.Keywords = native_pdf.meta(doc, "Keywords");
                info.Creator = native_pdf.meta(doc, "Creator");
                info.Producer = native_pdf.meta(doc, "Producer");
                info.Created = ParsePdfDate(native_pdf.meta(doc, "CreationDate"));
                info.Modified = ParsePdfDate(native_pdf.meta(doc, "ModDate"));
                // The version number is split into its tens and units, so 17 becomes "1.7"; a zero
                // value or a failed read leaves PdfVersion unset.
                if (native_pdf.file_version(doc, out int raw) && raw > 0)
                    info.PdfVersion = $"{raw / 10}.{raw % 10}";

                int revision = native_pdf.security_revision(doc);
                info.SecurityRevision = revision;
                // A revision of zero or above marks the file as encrypted, and a negative one does
                // not.
                info.Encrypted = revision >= 0;
                info.Permissions = native_pdf.permissions(doc);
            }
        }
        catch { /* keep whatever was read */ }

        try
        {
            if (PageCount > 0)
            {
                // The first page's size stands for the document; pages already measured
                // are compared against it to flag mixed sizes.
                if (!_pageSizeKnown[0]) EnsureSizes(0, 1);
                // If page 0 could not be read, it holds the 612 by 792 fallback, and that is
                // described as the document's size.
                double w = _pageWidthsPts[0], h = _pageHeightsPts[0];

                bool mixed = false;
                // Only pages already measured among the first 512 are compared, and sizes within
                // one point of page 0 count as equal.
                for (int i = 1; i < PageCount && i < 512; i++)
                    if (_pageSizeKnown[i] && (Math.Abs(_pageWidthsPts[i] - w) > 1
                                              || Math.Abs(_pageHeightsPts[i] - h) > 1))
                    { mixed = true; break; }

                info.PageSizeSummary = PdfDocumentInfo.DescribePageSize(w, h)
                                       + (mixed ? "  (first page; sizes vary)" : "");
            }
        }
        catch { info.PageSizeSummary = ""; }

        return info;
    }

    public Task<int> GetPageRotationAsync(int page)
        => PdfWorkQueue.Instance.Run(() =>
        {
            // Returns 0 for a bad page, after Dispose, or on any native failure, so callers always
            // get a number.
            if (_disposed || page < 0 || page >= PageCount) return 0;
            try
            {
                var doc = EnsureNative();
                if (doc == IntPtr.Zero) return 0;
                var pg = native_pdf.load_page(doc, page);
                if (pg == IntPtr.Zero) return 0;
                // The page is freed even though the return happens inside the try.
                try { return native_pdf.page_rotation(pg); }
                finally { native_pdf.page_free(pg); }
            }
            catch { return 0; }
        }, false);

    /// <summary>Creates the form environment once per document; zero if it cannot be made.</summary>
    private nint EnsureForm(nint doc)
    {
        // Once created, the environment lives until DisposeNative, which exits it before closing
        // the document.
        if (_nativeForm != IntPtr.Zero) return _nativeForm;
        try
        {
            // The info block is allocated once and reused if form_init has to be tried again after
            // a failure.
            if (_nativeFormInfo == IntPtr.Zero) _nativeFormInfo = native_pdf.form_info_new();
            _nativeForm = native_pdf.form_init(doc, _nativeFormInfo);
        }
        catch { _nativeForm = IntPtr.Zero; }
        return _nativeForm;
    }

    public Task<SigWidget[]> GetSignatureWidgetsAsync(int page)
        => PdfWorkQueue.Instance.Run(() => SignatureWidgets(page), false);

    /// <summary>
    /// Finds signature widgets on one page, cached per page like links and form fields, and still
    /// works when no form environment could be made.
    /// </summary>
    private SigWidget[] SignatureWidgets(int page)
    {
        if (_disposed || page < 0 || page >= PageCount) return Array.Empty<SigWidget>();
        _sigWidgetCache ??= new SigWidget[PageCount][];
        var cached = _sigWidgetCache[page];
        if (cached != null) return cached;

        var found = new List<SigWidget>();
        try
        {
            var doc = EnsureNative();
            if (doc != IntPtr.Zero)
            {
                var form = EnsureForm(doc);
                var pg = native_pdf.load_page(doc, page);
                if (pg != IntPtr.Zero)
                {
                    try
                    {
                        if (form != IntPtr.Zero) native_pdf.form_prepare(pg, form);
                        int annots = native_pdf.page_annot_count(pg);
                        for (int i = 0; i < annots; i++)
                        {
                            var a = native_pdf.page_annot_at(pg, i);
                            if (a == IntPtr.Zero) continue;
                            try
                            {
                                if (native_pdf.annot_subtype(a) != AnnotWidget) continue;
                                // The widget's own FT entry is checked first; the form API is
                                // asked only when that entry is not "Sig" and an environment
                                // exists.
                                bool isSignature = native_pdf.annot_string(a, "FT") == "Sig";
                                if (!isSignature && form != IntPtr.Zero)
                                    isSignature = native_pdf.field_type(form, a) == FieldTypeSignature;
                                if (!isSignature) continue;
                                if (native_pdf.annot_rect(a, out var b) == 0) continue;
                                double left = Math.Min(b.X0, b.X1), right = Math.Max(b.X0, b.X1);
                                double top = Math.Max(b.Y0, b.Y1), bot = Math.Min(b.Y0, b.Y1);
                                // Widgets smaller than one point in either direction are dropped.
                                if (right - left < 1 || top - bot < 1) continue;

                                // The field name falls back to the widget's T entry and then to an
                                // empty string.
                                string? name = native_pdf.field_name(form, a);
                                if (string.IsNullOrEmpty(name)) name = native_pdf.annot_string(a, "T");
                                found.Add(new SigWidget
                                {
                                    Rect = Shown(pg, b),
                                    FieldName = name ?? ""
                                });
                            }
                            finally { native_pdf.page_annot_free(a); }
                        }
                    }
                    finally
                    {
                        if (form != IntPtr.Zero) native_pdf.form_close_page(pg, form);
                        native_pdf.page_free(pg);
                    }
                }
            }
        }
        catch { /* widgets that cannot be read are simply not shown */ }

        return _sigWidgetCache[page] = found.ToArray();
    }

    /// <summary>
    /// _nativeDoc is the handle opened by EnsureNative, and _nativeBytesPinned pins _bytes for it.
    /// </summary>
    private IntPtr _nativeDoc;
    private GCHandle _nativeBytesPinned;

    /// <summary>Display name for an annotation subtype, or null for subtypes that are not listed.</summary>
    private static string? TypeName(int subtype)
    {
        // Only the listed subtype numbers get a name; any other, such as 2 or 14, returns null and
        // is left out of the annotation list.
        switch (subtype)
        {
            case 1: return "Sticky note";
            case 3: return "Text box";
            case 4: return "Line";
            case 5: return "Rectangle";
            case 6: return "Ellipse";
            case 7: return "Polygon";
            case 8: return "Polyline";
            case 9: return "Highlight";
            case 10: return "Underline";
            case 11: return "Squiggly";
            case 12: return "Strikeout";
            case 13: return "Stamp";
            case 15: return "Drawing";
            default: return null;
        }
    }

    /// <summary>The PDF date format is D:YYYYMMDDHHmmSS with an optional offset.</summary>
    private static DateTime? ParsePdfDate(string? raw)
    {
        // Returns null for empty input, for fewer than eight characters after an optional D:
        // prefix, or for any part that fails to parse or is out of range.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        raw = raw.Trim();
        if (raw.StartsWith("D:")) raw = raw[2..];
        if (raw.Length < 8) return null;
        try
        {
            // Year, month and day are required, while hour, minute and second default to 0 when
            // the string stops early. Characters after the fourteenth, such as an offset, are
            // ignored, so the time is taken as written.
            return new DateTime(
                int.Parse(raw.Substring(0, 4)),
                raw.Length >= 6 ? int.Parse(raw.Substring(4, 2)) : 1,
                raw.Length >= 8 ? int.Parse(raw.Substring(6, 2)) : 1,
                raw.Length >= 10 ? int.Parse(raw.Substring(8, 2)) : 0,
                raw.Length >= 12 ? int.Parse(raw.Substring(10, 2)) : 0,
                raw.Length >= 14 ? int.Parse(raw.Substring(12, 2)) : 0);
        }
        catch { return null; }
    }

    /// <summary>
    /// Writes the bytes as opened, without annotation or form edits, on the thread pool rather than
    /// on the work queue.
    /// </summary>
    public Task SaveCopyAsync(string destination)
    {
        var bytes = _bytes;
        return Task.Run(() => File.WriteAllBytes(destination, bytes));
    }

    /// <summary>
    /// A second call does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        // Set before posting, so work still waiting in the queue sees it and returns early instead
        // of using readers that are about to be freed.
        _disposed = true;
        // The native teardown runs on the work queue like all other PDFium work, and Dispose
        // returns without waiting for it.
        PdfWorkQueue.Instance.Post(DisposeNative, true);
    }

    /// <summary>
    /// Caches filled on first use, one per document or one entry per page, read and written only
    /// from work-queue code.
    /// </summary>
    private BookmarkNode[]? _bookmarks;
    private PageLink[]?[] _pageLinksCache = Array.Empty<PageLink[]?>();
    private PdfSignature[]? _signatures;
    private SigWidget[]?[]? _sigWidgetCache;
    private nint _nativeForm;
    private ExistingAnnotation[]? _existing;
    private nint _nativeFormInfo;
    private PdfFormField[]?[]? _formCache;

    /// <summary>
    /// Bit masks tested against field_flags results.
    /// </summary>
    private const int FfReadOnly = 1 << 0;
    private const int FfRequired = 1 << 1;

    /// <summary>
    /// The load error code that OpenAsync treats as a request for a password.
    /// </summary>
    private const uint FpdfErrPassword = 4;
    private const int AnnotWidget = 20;
    private const int FieldTypeUnknown = 0;
    private const int FieldTypePushButton = 1;
    private const int FieldTypeSignature = 7;
    private const uint ActionGoTo = 1;
    private const uint ActionUri = 3;
    /// <summary>
    /// The save flags, of which SaveWithAnnotationsAsync picks one.
    /// </summary>
    private const uint SaveIncremental = 1;
    private const uint SaveFullRewrite = 2;

    /// <summary>
    /// Lists the signatures once and caches them; revisions are resolved over whatever was read,
    /// even after a failure.
    /// </summary>
    private PdfSignature[] Signatures()
    {
        if (_signatures != null) return _signatures;
        var found = new List<PdfSignature>();
        try
        {
            var doc = EnsureNative();
            if (doc != IntPtr.Zero)
            {
                int n = native_pdf.sig_count(doc);
                var seen = new HashSet<string>();
                for (int i = 0; i < n; i++)
                {
                    var sig = native_pdf.sig_at(doc, i);
                    if (sig == IntPtr.Zero) continue;
                    // Each signature is validated against the original bytes, with the count of
                    // signatures kept so far passed as its index.
                    var model = PdfSignatureValidator.Validate(sig, _bytes, found.Count);
                    // A repeated /Contents (the same signature serialized twice by a
                    // converting printer) is one signature, not two lines in the panel.
                    if (model.DedupeKey.Length > 0 && !seen.Add(model.DedupeKey)) continue;
                    // A signature with an empty DedupeKey is always kept, because the check above
                    // applies only to non-empty keys.
                    found.Add(model);
                }
            }
        }
        catch { /* a signature that cannot be read is simply not listed */ }
        PdfSignatureValidator.ResolveRevisions(found);
        return _signatures = found.ToArray();
    }

    /// <summary>True when one of the first eight pages holds a form field.</summary>
    private bool ProbeForms()
    {
        // Checks at most the first eight pages, filling the form-field cache for them as it goes;
        // the first page with a field ends the scan.
        try
        {
            if (EnsureNative() == IntPtr.Zero) return false;
            int probe = Math.Min(PageCount, 8);
            for (int p = 0; p < probe; p++)
                if (FormFields(p).Length > 0) return true;
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Scans existing annotations once and caches the list; each page handle and annotation handle
    /// is freed in its finally.
    /// </summary>
    private ExistingAnnotation[] ExistingAnnotations()
    {
        if (_existing != null) return _existing;
        var found = new List<ExistingAnnotation>();
        try
        {
            var doc = EnsureNative();
            if (doc != IntPtr.Zero)
            {
                int pages = Math.Min(PageCount, 500);     // a bounded scan of someone else's file
                for (int p = 0; p < pages; p++)
                {
                    var pg = native_pdf.load_page(doc, p);
                    if (pg == IntPtr.Zero) continue;
                    try
                    {
                        int n = native_pdf.page_annot_count(pg);
                        for (int i = 0; i < n; i++)
                        {
                            var a = native_pdf.page_annot_at(pg, i);
                            if (a == IntPtr.Zero) continue;
                            try
                            {
                                // Subtypes that TypeName does not name are skipped.
                                int sub = native_pdf.annot_subtype(a);
                                string? name = TypeName(sub);
                                if (name == null) continue;
                                var item = new ExistingAnnotation
                                {
                                    Page = p, Index = i, Subtype = name,
                                    Contents = native_pdf.annot_string(a, "Contents"),
                                    Author = native_pdf.annot_string(a, "T"),
                                    Modified = ParsePdfDate(native_pdf.annot_string(a, "M")),
                                };
                                // Colour is optional, and the fourth channel from annot_color is
                                // discarded.
                                if (native_pdf.annot_color(a, 0, out uint r, out uint gr, out uint b, out _) != 0)
                                    item.Color = Color.FromRgb((byte)r, (byte)gr, (byte)b);
                                // Bounds is left unset when the annotation has no readable
                                // rectangle.
                                if (native_pdf.annot_rect(a, out var rc) != 0)
                                    item.Bounds = Shown(pg, rc);
                                found.Add(item);
                            }
                            finally { native_pdf.page_annot_free(a); }
                        }
                    }
                    finally { native_pdf.page_free(pg); }
                }
            }
        }
        catch { /* a file whose annotations cannot be read is simply shown with none */ }
        return _existing = found.ToArray();
    }

    // ------------------------------------------------------------------------
    // Saving — annotations and form edits are written by a fresh PDFium session
    // over the original bytes. The file is saved incrementally unless a full
    // rewrite is asked for or form fields were edited.
    // ------------------------------------------------------------------------

    public Task SaveWithAnnotationsAsync(string destination,
                                         IReadOnlyList<PdfAnnotation> annotations,
                                         bool incremental = true,
                                         IReadOnlyList<FormFieldEdit>? formEdits = null)
    {
        // The bytes, the password and copies of both lists are taken now, so the queued save uses
        // the state at the time of the call even if the caller's lists change later.
        var bytes = _bytes;
        string? password = _password;
        var list = annotations?.ToArray() ?? Array.Empty<PdfAnnotation>();
        var edits = formEdits?.ToArray() ?? Array.Empty<FormFieldEdit>();
        // Throws IOException if the document cannot be reopened or the save yields no bytes, and
        // the destination is written only after a non-empty save.
        return PdfWorkQueue.Instance.Run(() =>
        {
            // A fresh session from the original bytes, independent of the open document.
            var pinned = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            IntPtr doc = IntPtr.Zero;
            try
            {
                // This session is separate from _nativeDoc and the Docnet readers, so adding
                // annotations here leaves the displayed document untouched.
                doc = native_pdf.load(pinned.AddrOfPinnedObject(), bytes.Length, password);
                if (doc == IntPtr.Zero)
                    throw new IOException("The document could not be reopened for saving.");

                // Annotations are added before the form edits.
                if (list.Length > 0)
                    MuPdf.PdfAnnotationWriter.Seed(doc, list);

                if (edits.Length > 0)
                {
                    // The form environment here belongs to this save alone; it is exited and its
                    // info block freed before the document is closed.
                    var info = native_pdf.form_info_new();
                    IntPtr formEnv = IntPtr.Zero;
                    try
                    {
                        formEnv = native_pdf.form_init(doc, info);
                        Native.FormFillEmit.EditInto(doc, formEnv, edits);
                    }
                    finally
                    {
                        if (formEnv != IntPtr.Zero) native_pdf.form_exit(formEnv);
                        Marshal.FreeHGlobal(info);
                    }
                }

                // Any form edit forces a full rewrite even when incremental is true, so
                // incremental saving happens only with no edits and incremental left true.
                uint flags = (!incremental || edits.Length > 0) ? SaveFullRewrite
                                                                : SaveIncremental;
                var output = native_pdf.save(doc, flags);
                if (output == null || output.Length == 0)
                    throw new IOException("PDFium could not write the document.");
                File.WriteAllBytes(destination, output);
                return true;
            }
            finally
            {
                // The document is closed before its bytes are unpinned.
                if (doc != IntPtr.Zero) native_pdf.close(doc);
                if (pinned.IsAllocated) pinned.Free();
            }
        }, true);
    }

    /// <summary>
    /// Runs at low priority, and the scan covers at most the first 500 pages.
    /// </summary>
    public Task<ExistingAnnotation[]> GetExistingAnnotationsAsync()
        => PdfWorkQueue.Instance.Run(ExistingAnnotations, false);

    // ------------------------------------------------------------------------
    // Teardown, run on the work queue
    // ------------------------------------------------------------------------
    private void DisposeNative()
    {
        // Runs on the work queue after Dispose and releases in order: the readers, then the form
        // environment, then the native document, and last the pin on the bytes that document
        // reads.
        foreach (var entry in _auxCache)
        {
            // Each cached reader is disposed and its Attach handle released.
            entry.Item2.Dispose();
            DocnetFormFix.Release(entry.Item3);
        }
        _auxCache.Clear();
        _thumbReader?.Dispose();
        _thumbReader = null;
        DocnetFormFix.Release(_thumbPin);
        _thumbPin = IntPtr.Zero;
        _mainReader?.Dispose();
        _mainReader = null;

        // form_exit runs before the document it was made for is closed, and a failure there is
        // ignored so the rest of the teardown still runs.
        if (_nativeForm != IntPtr.Zero)
        {
            try { native_pdf.form_exit(_nativeForm); } catch { }
            _nativeForm = IntPtr.Zero;
        }
        if (_nativeFormInfo != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_nativeFormInfo);
            _nativeFormInfo = IntPtr.Zero;
        }
        // The pin is freed only after the native handle is closed.
        if (_nativeDoc != IntPtr.Zero) { native_pdf.close(_nativeDoc); _nativeDoc = IntPtr.Zero; }
        if (_nativeBytesPinned.IsAllocated) _nativeBytesPinned.Free();
    }
}
