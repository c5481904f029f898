/*
 * Supplies the right-click menus for the PDF page strip and a self-check that drives them end to
 * end. A right-button press first clears any selection that the click misses. Then, when the menu
 * opens, BuildContextMenu refills a single shared ContextMenu with the selection, markup or page
 * items, depending on what is under the pointer. Each item runs an existing command through a
 * closure. RunContextMenuCheckAsync sets the selection fields directly, builds menus at computed
 * canvas points, invokes items by header and logs PASS or FAIL for each step.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using PdfCentral.Core;
using Shape = System.Windows.Shapes.Shape;

namespace PdfCentral.Controls;

/// <summary>
/// A continuous, zoomable, rotatable PDF document view.
///
/// Pages are laid out in a vertical strip (optionally facing-spread pairs), each
/// page a <see cref="Grid"/> holding a bitmap of the page rendered with pdfium at
/// the current zoom and any user rotation, plus a <see cref="Canvas"/> of markup
/// annotations and the selection highlight above it.
/// </summary>
public partial class DocumentView : UserControl, IDisposable
{
    private bool _formMode;
    private MarkupTool _tool;
    private PdfAnnotation? _selectedAnnot;
    /// <summary>
    /// While this is non-null, BuildContextMenu refuses to show a menu, as it also does while
    /// _drawingInk is set.
    /// </summary>
    private PdfAnnotation? _draft;
    private PdfAnnotation? _editing;
    private bool _drawingInk;
    private bool _rubberBanding;
    private bool _movingAnnot;
    private Point _dragStartPagePt;
    private Rect _dragStartBounds;
    private PdfAnnotation? _dragBefore;
    private bool _dragPassedThreshold;
    /// <summary>
    /// When set, right-button presses neither clear the selection nor open a menu; the self-check
    /// toggles it to prove that guard.
    /// </summary>
    private bool _scriptedInput;

    private const double MarginV = 20;
    private const double MarginH = 24;
    private const double Gap = 14;
    private const double SpreadGap = 10;
    /// <summary>
    /// Converts PDF points (1/72 inch) to WPF device-independent pixels (1/96 inch): a 612 pt page
    /// width becomes 612 × 4/3 = 816 DIP.
    /// </summary>
    private const double PtToDip = 96.0 / 72.0;
    private const double MinZoom = 0.1;
    private const double MaxZoom = 6.4;
    private const double MaxRenderPixels = 24_000_000;
    private const int ThumbDisplayWidth = 126;

    private int _rotation;
    private double[]? _tops;
    private double[]? _dispH;
    private double[]? _lefts;
    private PageLayout _layout;
    private PageTone _tone;
    private double _extentW;
    private double _extentH;
    private bool _initialized;
    private long _bmpBytes;
    /// <summary>
    /// 320 × 1024 × 1024 = 335,544,320 bytes, computed in long arithmetic.
    /// </summary>
    private const long BmpCacheCap = 320L * 1024 * 1024;
    /// <summary>
    /// Together with _selStartPage, these mark the selection ends as page and character index; the
    /// self-check sets the end index to last + 1, so the end index is exclusive.
    /// </summary>
    private int _selStartIdx;
    private int _selEndPage;
    private int _selEndIdx;
    /// <summary>
    /// True during a selection drag; BuildContextMenu shows nothing while it is set.
    /// </summary>
    private bool _dragging;
    private (int page, int idx, Point start)? _pressedLink;
    private (int page, int idx)? _hoverLink;
    private bool _syncingPane;
    private System.Threading.CancellationTokenSource? _searchCts;
    private bool _searchDone;
    private readonly System.Windows.Threading.DispatcherTimer _findDebounce;
    private readonly System.Windows.Threading.DispatcherTimer _zoomSettle;
    private bool _zoomSettling;
    private const int ThumbCacheCap = 300;
    private bool _syncingThumbSel;
    private bool _disposed;
    private DocumentViewState? _restoreOnLoad;

    private void InitContextMenu()
    {
        // The menu starts empty; its items are filled in anew on every opening by
        // Sheet_ContextMenuOpening.
        Sheet.ContextMenu = new ContextMenu();
        Sheet.ContextMenuOpening += Sheet_ContextMenuOpening;
    }

    private void Sheet_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        Scroll.Focus();
        if (ScriptedInput) { return; }
        // A press outside the painted selection drops it before the menu opens, so the menu that
        // follows is the markup or page menu for that spot rather than the selection menu.
        var (p, pt) = CanvasToPage(e.GetPosition(Sheet));
        if (HasSelection && !SelectionHit(p, pt))
        {
            ClearSelection();
            return;
        }
    }

    private void Sheet_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Marking the event handled stops WPF from opening a menu that has no items or was refused
        // by a guard.
        if (!BuildContextMenu(Mouse.GetPosition(Sheet))) { e.Handled = true; }
    }

    /// <summary>What was on offer when the menu last opened -- for the self-check.</summary>
    internal ContextMenu? LastContextMenu { get; private set; }

    /// <summary>
    /// What right-click offers at a canvas point, chosen by what is under it: a
    /// selection, a markup, or the page. Returns false when no menu should show, which
    /// is what the handler reports back as Handled.
    /// </summary>
    internal bool BuildContextMenu(Point canvasPt)
    {
        // A right-click during a drag, an ink stroke, a draft markup or scripted input must not
        // interrupt that gesture with a menu.
        if (ScriptedInput || _dragging || _drawingInk || _draft != null) { return false; }
        var menu = Sheet.ContextMenu ?? (Sheet.ContextMenu = new ContextMenu());
        // One ContextMenu is reused, so the old items are removed first or they would pile up
        // across openings.
        menu.Items.Clear();
        var (page, pt) = CanvasToPage(canvasPt);
        // Any live selection wins over a markup under the pointer, because the press handler has
        // already cleared selections that the click missed.
        if (HasSelection) { BuildSelectionMenu(menu, page); }
        else
        {
            var a = AnnotAt(page, pt);
            if (a != null) { BuildMarkupMenu(menu, a); } else { BuildPageMenu(menu, page); }
        }
        LastContextMenu = menu;
        // An empty menu reports false, and the caller then suppresses it.
        return menu.Items.Count > 0;
    }

    /// <summary>The same routing the click does, without needing a UIElement.</summary>
    internal void ContextClickSelectionForTest(Point canvasPt)
    {
        // Mirrors Sheet_MouseRightButtonDown without the focus change or the scripted-input guard,
        // so the self-check can route a click at any canvas point.
        var (page, pt) = CanvasToPage(canvasPt);
        if (HasSelection && !SelectionHit(page, pt)) { ClearSelection(); }
    }

    internal bool InvokeContextItemForTest(string header)
    {
        // Returns false when no menu has been built. Separators are skipped because they are not
        // MenuItems.
        System.Collections.IEnumerable? items = LastContextMenu?.Items;
        foreach (var o in items ?? System.Array.Empty<object>())
        {
            // The first header that starts with the text wins, ignoring case, so "Find" matches a
            // label such as Find “alpha”.
            if (o is MenuItem m && m.Header is string h &&
                h.StartsWith(header, StringComparison.OrdinalIgnoreCase))
            {
                // Raising ClickEvent runs the handler attached in Add, as a real click would.
                m.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                return true;
            }
        }
        return false;
    }

    internal string[] ContextMenuItemsForTest()
    {
        System.Collections.IEnumerable? items = LastContextMenu?.Items;
        // Separators appear as "-", and items without a string header appear as empty strings.
        return (items ?? System.Array.Empty<object>()).Cast<object>()
            .Select(o => o is MenuItem m ? m.Header as string ?? "" : "-").ToArray();
    }

    private void BuildSelectionMenu(ContextMenu menu, int page)
    {
        Add(menu, "Copy", "Ctrl+C", CopySelection);
        menu.Items.Add(new Separator());
        Add(menu, "Highlight", null, () => ApplyMarkupToSelection(MarkupTool.Highlight));
        Add(menu, "Underline", null, () => ApplyMarkupToSelection(MarkupTool.Underline));
        Add(menu, "Strike out", null, () => ApplyMarkupToSelection(MarkupTool.StrikeOut));
        menu.Items.Add(new Separator());
        // The label quotes at most 32 characters of the selection, or falls back to a plain label
        // when the selection has no visible text.
        var text = SelectedTextPreview();
        Add(menu, text == null ? "Find selected text" : $"Find “{text}”", "Ctrl+F",
            FindSelectedText);
        menu.Items.Add(new Separator());
        Add(menu, "Select all on this page", "Ctrl+A", () => SelectAllOnPage(page));
    }

    private void BuildMarkupMenu(ContextMenu menu, PdfAnnotation annot)
    {
        // Right-clicking a markup acts on *it*, not on whatever was selected before.
        SelectAnnotPublic(annot);
        // Only notes and free text carry editable text, so other kinds get Delete alone.
        if (annot.Kind is AnnotKind.Note or AnnotKind.FreeText)
        {
            Add(menu, "Edit text…", null, EditSelectedAnnotText);
            menu.Items.Add(new Separator());
        }
        Add(menu, "Delete", "Del", DeleteSelectedAnnot);
    }

    private void BuildPageMenu(ContextMenu menu, int page)
    {
        Add(menu, "Select all on this page", "Ctrl+A", () => SelectAllOnPage(page));
        menu.Items.Add(new Separator());
        Add(menu, "Fit page", "Ctrl+0", FitPage);
        Add(menu, "Fit width", "Ctrl+2", FitWidth);
        Add(menu, "Actual size", "Ctrl+1", ActualSize);
        menu.Items.Add(new Separator());
        Add(menu, "Rotate right", "Ctrl+R", () => RotateView(90));
        Add(menu, "Rotate left", "Ctrl+Shift+R", () => RotateView(-90));
    }

    // What a menu shows as its input gesture, so the keyboard teaches itself.
    private static void Add(ContextMenu menu, string header, string? gesture, Action run)
    {
        // InputGestureText is only display text; it does not bind the key.
        var item = new MenuItem { Header = header, InputGestureText = gesture };
        item.Click += (_, _) => run();
        menu.Items.Add(item);
    }

    // Reuses the markup a person gets by selecting text and reaching for the tool bar.
    private void ApplyMarkupToSelection(MarkupTool tool)
    {
        if (!HasSelection) { return; }
        // The current tool is swapped in only for the duration of the call. If the person already
        // held that tool, the pointer returns to None: Highlight held, Highlight applied, None
        // after. With Underline held and Highlight applied, Underline is restored.
        var before = _tool;
        SetTool(tool);
        ApplyTextMarkupFromSelection();
        SetTool(before == tool ? MarkupTool.None : before);
    }

    private void FindSelectedText()
    {
        var text = SelectedTextRaw()?.Trim();
        // With no usable text, the Find box opens without pre-filled text.
        if (string.IsNullOrWhiteSpace(text)) { ShowFind(); return; }
        // Only the first line is searched: "alpha\nbeta" becomes "alpha".
        var lineBreak = text.IndexOfAny(new[] { '\r', '\n' });
        if (lineBreak >= 0) { text = text[..lineBreak]; }   // one search box, one line
        SetFindText(text.Trim());
    }

    /// <summary>
    /// The selected text, pages joined by a space. Used by Find.
    /// </summary>
    private string? SelectedTextRaw()
    {
        if (!HasSelection) { return null; }
        // The loop below runs from ap up to bp, so the start must not come after the end.
        var (ap, ai, bp, bi) = OrderedSelection();
        var sb = new System.Text.StringBuilder();
        for (int p = ap; p <= bp; p++)
        {
            var text = TextFor(p, false);
            // A page with no text is skipped entirely, including the space that would follow it.
            if (text == null) { continue; }
            // Indices are clamped to the page text and only the end pages are cut. A selection
            // from page 2 index 10 to page 4 index 5 takes page 2 from index 10 on, all of page 3,
            // and page 4 up to index 5, joined by spaces.
            int i0 = p == ap ? Math.Clamp(ai, 0, text.Text.Length) : 0;
            int i1 = p == bp ? Math.Clamp(bi, 0, text.Text.Length) : text.Text.Length;
            if (i1 > i0) { sb.Append(text.Text, i0, i1 - i0); }
            if (p < bp) { sb.Append(' '); }
        }
        // An empty result becomes null, so callers test one case.
        return sb.Length == 0 ? null : sb.ToString();
    }

    // What the Find item quotes: folded down to one line, and cut at 32 characters.
    private string? SelectedTextPreview()
    {
        var text = SelectedTextRaw();
        if (string.IsNullOrWhiteSpace(text)) { return null; }
        // Splitting on null splits on any whitespace, and empty entries are dropped, so "a\n  b"
        // becomes "a b".
        text = string.Join(" ", text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries));
        // A 40-character text keeps its first 31 characters, trimmed of trailing spaces, plus an
        // ellipsis, so the label never exceeds 32 characters.
        return text.Length > 32 ? text[..31].TrimEnd() + "…" : text;
    }

    /// <summary>
    /// Drives the right-click path end to end -- a real selection, the menu it puts up
    /// over that selection, and Copy put to work from it -- and reports each step.
    /// </summary>
    public async Task<string> RunContextMenuCheckAsync()
    {
        var log = new System.Text.StringBuilder();
        int fails = 0;
        // Every check appends a PASS or FAIL line and counts failures for the closing total.
        void ok(string what, bool pass) { log.AppendLine($"{(pass ? "PASS" : "FAIL")}  {what}"); if (!pass) { fails++; } }
        void note(string what) => log.AppendLine($"      {what}");
        // Turns a point on page 1, in page points, into the canvas point over it.
        Point whereCanvas(double x, double y) => PagePtsToCanvas(0, new Point(x, y));

        // -- Right-click on a real selection ------------------------------------
        var pageText = await Model.GetPageTextAsync(0, true);
        // The check needs some text on page 1; without any, it stops with a single failure line.
        int first = System.Array.FindIndex(pageText.Boxes, r => !r.IsEmpty);
        if (first < 0) { return "FAIL  page 1 has no text to select\n"; }
        int last = first;
        var firstBox = pageText.Boxes[first];
        // The selection grows from the first non-empty box over at most 23 more boxes on the same
        // line. A box whose top differs from the first by more than 60% of its height ends the
        // run: with height 10, a difference of 7 exceeds 6.
        for (int i = first + 1; i < pageText.Boxes.Length && i < first + 24; i++)
        {
            var r = pageText.Boxes[i];
            if (r.IsEmpty) { continue; }
            if (Math.Abs(r.Top - firstBox.Top) > firstBox.Height * 0.6) { break; }
            last = i;
        }
        _selStartPage = 0; _selStartIdx = first;
        _selEndPage = 0; _selEndIdx = last + 1;
        RefreshSelectionAll();
        var selected = SelectedTextRaw();
        note($"selected characters {first}..{last} on page 1: “{selected}”");
        ok("the selection is live", HasSelection);

        // Inside what the user sees highlighted, where the pointer actually lands.
        var inside = whereCanvas(firstBox.X + firstBox.Width / 2, firstBox.Y + firstBox.Height / 2);
        // Tests the box centre directly in page space, before comparing it with the canvas-to-page
        // route a real click takes.
        ok("right-click inside the selection keeps it", SelectionHit(0, new Point(
            firstBox.X + firstBox.Width / 2, firstBox.Y + firstBox.Height / 2)));
        var (hitPage, hitPt) = CanvasToPage(inside);
        note($"canvas {inside.X:0.0},{inside.Y:0.0} -> page {hitPage + 1} at {hitPt.X:0.0},{hitPt.Y:0.0}; "
          + $"first line rect {LineRects(pageText, first, last + 1).FirstOrDefault()}");
        ok("the click path lands on the same page", hitPage == 0);
        ok("and inside the painted selection", SelectionHit(hitPage, hitPt));
        ContextClickSelectionForTest(inside);
        ok("so a right-click there keeps the selection", HasSelection);

        // By the time the menu is built the routed ClearSelection has already run,
        // which is exactly what empties the menu in a live right-click.
        if (!HasSelection) { _selStartPage = 0; _selStartIdx = first; _selEndPage = 0; _selEndIdx = last + 1; RefreshSelectionAll(); }
        ok("a menu opens over the selection", BuildContextMenu(inside));
        var items = ContextMenuItemsForTest();
        note($"menu: {string.Join(" | ", items)}");
        foreach (var want in new[] { "Copy", "Highlight", "Underline", "Strike out", "Select all on this page" })
        {
            ok($"the selection menu offers {want}", items.Any(i => i.StartsWith(want, StringComparison.Ordinal)));
        }
        var find = items.FirstOrDefault(i => i.StartsWith("Find", StringComparison.Ordinal));
        // Passes when the first word of the selection appears in the Find label.
        ok("and Find, quoting the selected text", find != null && selected != null
            && find.Contains(selected.Split(' ')[0], StringComparison.Ordinal));
        note($"find item: {find}");

        // Copy, through the menu, onto the real clipboard.
        try { System.Windows.Clipboard.Clear(); } catch { }
        ok("Copy can be picked from the menu", InvokeContextItemForTest("Copy"));
        string? onClipboard = null;
        // Polls up to 20 times at 100 ms, about two seconds, and stops at the first non-empty
        // text.
        for (int i = 0; i < 20 && string.IsNullOrEmpty(onClipboard); i++)
        {
            await Task.Delay(100);   // a few of the attempts can lose a race against another clipboard owner
            try { onClipboard = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : null; }
            catch { /* held by another process, try again */ }
        }
        ok($"Copy put the selected text on the clipboard (“{onClipboard}”)",
            onClipboard != null && selected != null && onClipboard.Trim() == selected.Trim());

        // Highlight, through the menu, marking the selection up.
        int before = _annots.Count;
        // Rebuilt so the Highlight item comes from a menu built against the current selection.
        BuildContextMenu(inside);
        ok("Highlight can be picked from the menu", InvokeContextItemForTest("Highlight"));
        await Task.Delay(200);
        ok($"it marked the selection up ({before} -> {_annots.Count} markup)", _annots.Count == before + 1);
        // Confirms that ApplyMarkupToSelection restored the tool rather than leaving Highlight
        // active.
        ok("and the pointer is a pointer again, not a highlighter", Tool == MarkupTool.None);
        var annot = _annots.LastOrDefault();
        ok("the markup is a highlight on page 1", annot != null && annot.Kind == AnnotKind.Highlight
            && annot.Page == 0);

        // -- Right-click away from it, and the page's own menu ------------------
        var away = whereCanvas(firstBox.X + firstBox.Width / 2, firstBox.Y + firstBox.Height * 12);
        ClearSelection();                                    // what a right-click away from it does, routed first
        _selStartPage = 0; _selStartIdx = first; _selEndPage = 0; _selEndIdx = last + 1;
        RefreshSelectionAll();                               // put one back, so the clearing below is what the check sees
        ContextClickSelectionForTest(away);
        ok("right-click away from the selection clears it", !HasSelection);
        ok("a menu opens over bare page", BuildContextMenu(away));
        items = ContextMenuItemsForTest();
        note($"menu: {string.Join(" | ", items)}");
        foreach (var want in new[] { "Select all on this page", "Fit page", "Fit width", "Actual size",
                                     "Rotate right", "Rotate left" })
        {
            ok($"the page menu offers {want}", items.Any(i => i.StartsWith(want, StringComparison.Ordinal)));
        }
        ok("and nothing that needs a selection", !items.Any(i => i.StartsWith("Copy", StringComparison.Ordinal)));

        // -- Right-click on a markup deletes that markup, whatever is selected --
        if (annot != null)
        {
            // The selection is gone by now, so the menu at the selection's old spot routes to the
            // markup under it.
            var onMark = whereCanvas(firstBox.X + firstBox.Width / 2, firstBox.Y + firstBox.Height / 2);
            ok("a menu opens over the markup", BuildContextMenu(onMark));
            items = ContextMenuItemsForTest();
            note($"menu: {string.Join(" | ", items)}");
            ok("the markup menu offers Delete", items.Any(i => i.StartsWith("Delete", StringComparison.Ordinal)));
            before = _annots.Count;
            ok("Delete can be picked", InvokeContextItemForTest("Delete"));
            await Task.Delay(150);
            ok($"it removed that markup ({before} -> {_annots.Count})", _annots.Count == before - 1);
        }

        // -- Guards: nothing that is not a click eats the press -----------------
        _dragging = true;
        ok("no menu while a selection drag is under way", !BuildContextMenu(away));
        _dragging = false;
        _scriptedInput = true;
        ok("no menu during a self-check launch", !BuildContextMenu(away));
        _scriptedInput = false;
        ok("and it opens again afterwards", BuildContextMenu(away));

        // The log ends with the failure count, where 0 means every step passed.
        log.AppendLine($"TOTAL FAILURES: {fails}");
        return log.ToString();
    }

    // Whether a point landed on what is actually painted: the highlight rectangles.
    private bool SelectionHit(int page, Point pt)
    {
        if (!HasSelection) { return false; }
        var (ap, ai, bp, bi) = OrderedSelection();
        if (page < ap || page > bp) { return false; }
        var text = TextFor(page, false);
        if (text == null) { return false; }
        int i0 = page == ap ? ai : 0;
        int i1 = page == bp ? bi : text.Boxes.Length;
        foreach (var r in LineRects(text, i0, i1))
        {
            if (r.Contains(pt)) { return true; }
        }
        return false;
    }
}
