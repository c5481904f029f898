/*
 * Turns mouse gestures on the page sheet into markup edits and keeps the markup list, the undo and
 * redo stacks and the drawing in step. The mouse handlers return true when they consume an event
 * and false to let the base text selection handle it. A gesture runs through shared fields:
 * `_draft` for a markup being drawn, `_dragBefore` and the related drag fields for a move or
 * resize, and `_selectedAnnot` for the selection. Every committed change goes through `AddAnnot`,
 * `RemoveAnnot`, `EndDrag` or `ApplyStyleToSelection`, which push a `MarkupEdit` snapshot, clear
 * redo and redraw. `DrawAnnots` paints committed markups in list order, then the draft, then the
 * selection handles, so later markups sit on top and `AnnotAt` finds them first.
 */
using PdfCentral.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PdfCentral.Controls;

public partial class DocumentView
{
    // =======================================================================
    // Mouse routing from Sheet events
    // =======================================================================

    private bool MarkupMouseDown(Point canvasPt)
    {
        // Every path below works in page coordinates, so a tool's geometry does not depend on zoom
        // or where the page sits on the sheet.
        var (pageNum, pagePt) = CanvasToPage(canvasPt);

        // handle hit (resize) takes priority over body hit-test
        if (_tool == MarkupTool.None)
        {
            if (_selectedAnnot != null && _selectedAnnot.Page == pageNum)
            {
                // The handle test runs before the body test because handles sit on the markup's
                // edge, where a body hit would otherwise start a move instead of a resize.
                int handle = HandleHitTest(_selectedAnnot, pagePt);
                if (handle >= 0)
                {
                    BeginDrag(_selectedAnnot, pagePt, handle);
                    Sheet.CaptureMouse();
                    return true;
                }
            }
            var hit = AnnotAt(pageNum, pagePt);
            if (hit != null)
            {
                SelectAnnot(hit);
                // Handle -1 tells `BeginDrag` this is a move rather than a resize.
                BeginDrag(hit, pagePt, -1);
                Sheet.CaptureMouse();
                return true;
            }
            // Clicking empty space clears the selection but returns false, so the same press can
            // still start a text selection.
            if (_selectedAnnot != null) SelectAnnot(null);
            return false;              // empty area → let text select
        }

        if (_tool == MarkupTool.Eraser)
        {
            var hit = AnnotAt(pageNum, pagePt);
            // The eraser removes only the topmost markup under the point and consumes the click
            // even when nothing was hit.
            if (hit != null) RemoveAnnot(hit);
            return true;
        }

        if (_tool == MarkupTool.Note)
        {
            // A note is a 20×20 box centred on the click. The tool is reset to None afterwards so
            // the next click selects rather than drops another note.
            var note = new PdfAnnotation
            {
                Page = pageNum, Kind = AnnotKind.Note,
                Color = MarkupColor, Author = Environment.UserName,
                Bounds = new Rect(pagePt.X - 10, pagePt.Y - 10, 20, 20)
            };
            AddAnnot(note);
            SetTool(MarkupTool.None);
            SelectAnnot(note);
            OpenNoteEditor(note);
            return true;
        }

        if (IsTextMarkupTool(_tool))
            return false;              // drag-selection of words handled by base

        if (_tool == MarkupTool.Ink)
        {
            // The draft is not yet in `_annots`. `DrawAnnots` paints it separately until mouse-up
            // commits or drops it.
            _draft = new PdfAnnotation
            {
                Page = pageNum, Kind = AnnotKind.Ink,
                Color = MarkupColor, Thickness = MarkupThickness,
                Opacity = 1, Author = Environment.UserName
            };
            _draft.Strokes.Add(new[] { pagePt });
            _draftPage = pageNum;
            _drawingInk = true;
            Sheet.CaptureMouse();
            return true;
        }

        // shapes (rubber band)
        var kind = _tool switch
        {
            MarkupTool.Square => AnnotKind.Square,
            MarkupTool.Circle => AnnotKind.Circle,
            MarkupTool.Line => AnnotKind.Line,
            MarkupTool.Arrow => AnnotKind.Arrow,
            _ => AnnotKind.FreeText
        };
        // The bounds start as a zero-size rectangle at the press point and grow as
        // `MarkupMouseMove` tracks the drag; a line or arrow also keeps its two ends as its one
        // stroke, from the press to the pointer.
        _draft = new PdfAnnotation
        {
            Page = pageNum, Kind = kind,
            Color = MarkupColor, Thickness = MarkupThickness,
            Opacity = 1, Author = Environment.UserName,
            Bounds = new Rect(pagePt, pagePt)
        };
        if (kind is AnnotKind.Line or AnnotKind.Arrow) _draft.Strokes.Add(new[] { pagePt, pagePt });
        _dragStartPagePt = pagePt;
        _draftPage = pageNum;
        _rubberBanding = true;
        Sheet.CaptureMouse();
        return true;
    }

    private bool MarkupMouseMove(Point canvasPt)
    {
        // Ink points are clamped to the sheet, and points that fall on a different page from the
        // one the stroke began on are ignored. The move is still consumed.
        if (_drawingInk && _draft != null)
        {
            var (pn, pt) = CanvasToPage(ClampToSheet(canvasPt));
            if (pn == _draftPage)
            {
                var stroke = _draft.Strokes[^1];
                var last = stroke[^1];
                // Points closer than 0.4 page units on both axes to the last one are skipped. This
                // keeps the stroke from filling with near-duplicates while the mouse jitters.
                if (Math.Abs(pt.X - last.X) > 0.4 || Math.Abs(pt.Y - last.Y) > 0.4)
                {
                    // Stroke arrays are fixed size, so each new point copies the last stroke into
                    // an array one longer and swaps it into the list.
                    var extended = new Point[stroke.Length + 1];
                    Array.Copy(stroke, extended, stroke.Length);
                    extended[^1] = pt;
                    _draft.Strokes[^1] = extended;
                    RedrawPage(_draftPage);
                }
            }
            return true;
        }
        if (_rubberBanding && _draft != null)
        {
            var (pn, pt) = CanvasToPage(ClampToSheet(canvasPt));
            // The rectangle is rebuilt from the fixed start point and the current point each time,
            // so the drag can cross back over its start in any direction. A line's stroke keeps
            // the direction of the drag; its Bounds are the extent.
            _draft.Bounds = NormalizedRect(_dragStartPagePt, pt);
            if (_draft.Kind is AnnotKind.Line or AnnotKind.Arrow)
                _draft.Strokes[0] = new[] { _dragStartPagePt, pt };
            RedrawPage(_draftPage);
            return true;
        }
        if ((_movingAnnot || _resizeHandle >= 0) && _selectedAnnot != null)
        {
            var (_, pt) = CanvasToPage(ClampToSheet(canvasPt));
            var delta = new Vector(pt.X - _dragStartPagePt.X, pt.Y - _dragStartPagePt.Y);
            // Nothing moves until the pointer has travelled 3 screen pixels. For example, at Scale
            // 2 a 1-unit page offset is 2 px and is ignored, so a plain click to select does not
            // nudge the markup.
            if (!_dragPassedThreshold)
            {
                if (delta.Length * Scale < 3) return true;
                _dragPassedThreshold = true;
            }
            // `MoveAnnot` applies the total offset from the press to the `_dragBefore` snapshot.
            // Errors therefore never build up from one move event to the next.
            if (_movingAnnot) MoveAnnot(_selectedAnnot, delta);
            else ResizeAnnot(_selectedAnnot, _resizeHandle, pt);
            RedrawPage(_selectedAnnot.Page);
            return true;
        }
        // While a drawing tool is active, moves only update the cursor and are consumed, so no
        // text selection starts.
        if (_tool != MarkupTool.None && !IsTextMarkupTool(_tool))
        {
            UpdateSheetCursor();
            return true;
        }
        if (_tool == MarkupTool.None && _selectedAnnot != null)
        {
            var (pn, pt) = CanvasToPage(canvasPt);
            if (pn == _selectedAnnot.Page)
            {
                int h = HandleHitTest(_selectedAnnot, pt);
                if (h >= 0)
                {
                    // Handles 0 and 4 are top-left and bottom-right, 2 and 6 are top-right and
                    // bottom-left, 1 and 5 are top and bottom middle, and 3 and 7 are the right and
                    // left middle.
                    Sheet.Cursor = h is 0 or 4 ? Cursors.SizeNWSE
                        : h is 2 or 6 ? Cursors.SizeNESW
                        : h is 1 or 5 ? Cursors.SizeNS
                        : Cursors.SizeWE;
                    return true;
                }
                if (AnnotAt(pn, pt) != null)
                {
                    Sheet.Cursor = Cursors.SizeAll;
                    return true;
                }
            }
        }
        else if (_tool == MarkupTool.None)
        {
            var (pn, pt) = CanvasToPage(canvasPt);
            // With no selection, hovering any markup shows a hand to signal that it can be
            // clicked.
            if (AnnotAt(pn, pt) != null) { Sheet.Cursor = Cursors.Hand; return true; }
        }
        return false;
    }

    private bool MarkupMouseUp()
    {
        if (_drawingInk && _draft != null)
        {
            _drawingInk = false;
            Sheet.ReleaseMouseCapture();
            // `_draft` is cleared before committing or redrawing, so `DrawAnnots` does not paint
            // the same markup twice, once as the draft and once from the list.
            var done = _draft; _draft = null;
            // An ink stroke is kept only if its first stroke has at least two points. A bare click
            // leaves just the press point and is dropped by the redraw.
            if (done.Strokes.Count > 0 && done.Strokes[0].Length > 1)
                AddAnnot(done);
            else
                RedrawPage(done.Page);
            return true;
        }
        if (_rubberBanding && _draft != null)
        {
            _rubberBanding = false;
            Sheet.ReleaseMouseCapture();
            var done = _draft; _draft = null;
            var b = done.Bounds;
            // Lines and arrows are judged by width plus height, so a thin horizontal line is kept.
            // Other shapes need more than 4 page units on both sides.
            bool tooSmall = done.Kind is AnnotKind.Line or AnnotKind.Arrow
                ? Math.Abs(b.Width) + Math.Abs(b.Height) <= 6
                : b.Width <= 4 || b.Height <= 4;
            if (tooSmall)
            {
                RedrawPage(done.Page);               // discard click
                return true;
            }
            if (done.Kind == AnnotKind.FreeText)
            {
                // Font size comes from five times the thickness, kept between 9 and 28. For
                // example, a thickness of 2 gives 10, and a thickness of 1 gives 5, which is
                // raised to 9.
                done.FontSize = Math.Clamp(MarkupThickness * 5, 9, 28);
                AddAnnot(done);
                SetTool(MarkupTool.None);
                SelectAnnot(done);
                OpenNoteEditor(done);
            }
            else AddAnnot(done);
            return true;
        }
        if (_movingAnnot || _resizeHandle >= 0)
        {
            Sheet.ReleaseMouseCapture();
            // `ReleaseMouseCapture` comes first, then `EndDrag` records the undo step only if the
            // geometry changed.
            EndDrag();
            return true;
        }
        return false;
    }

    // ----- Text-markup from selection ---------------------------------------

    private static string SafeSubstring(string? s, int start, int length)
    {
        // Start and length are clamped rather than trusted. For example, with a 10-character
        // string, start 8 and length 5 takes only 2 characters. Line breaks become spaces, and the
        // result is cut to 160 characters plus an ellipsis.
        if (string.IsNullOrEmpty(s)) return "";
        start = Math.Clamp(start, 0, s.Length);
        length = Math.Clamp(length, 0, s.Length - start);
        var text = s.Substring(start, length).Replace("\r", " ").Replace("\n", " ").Trim();
        return text.Length <= 160 ? text : text[..160] + "…";
    }

    private static bool IsTextMarkupTool(MarkupTool t) =>
        t is MarkupTool.Highlight or MarkupTool.Underline or MarkupTool.StrikeOut or MarkupTool.Squiggly;

    // ----- geometry helpers --------------------------------------------------

    private Point ClampToSheet(Point p) => new(
        Math.Clamp(p.X, 0, Math.Max(0, Sheet.Width)),
        Math.Clamp(p.Y, 0, Math.Max(0, Sheet.Height)));

    /// <summary>
    /// Turns two corners given in any order into a rectangle with its top-left at the smaller
    /// coordinates and a non-negative size.
    /// </summary>
    private static Rect NormalizedRect(Point a, Point b) => new(
        Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
        Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    // =======================================================================
    // Model maintenance
    // =======================================================================

    private void AddAnnot(PdfAnnotation a, bool coalesce = false)
    {
        _annots.Add(a);
        // The undo record stores a clone of the markup, so later edits to the live object do not
        // change what redo restores.
        _undo.Add(new MarkupEdit { Annot = a, Before = null, After = a.Clone() });
        // Any new edit empties the redo stack, so redo never replays onto a state it was not
        // recorded from.
        _redo.Clear();
        AfterMarkupChange(a.Page);
    }

    private void RemoveAnnot(PdfAnnotation a)
    {
        if (!_annots.Remove(a)) return;
        // Selection and any open note editor are let go of before the undo record is pushed. The
        // editor closes without committing.
        if (ReferenceEquals(_selectedAnnot, a)) _selectedAnnot = null;
        if (ReferenceEquals(_editing, a)) CloseNoteEditor(commit: false);
        _undo.Add(new MarkupEdit { Annot = a, Before = a.Clone(), After = null });
        _redo.Clear();
        AfterMarkupChange(a.Page);
    }

    public void DeleteSelectedAnnot()
    {
        if (_selectedAnnot != null) RemoveAnnot(_selectedAnnot);
    }

    public void UndoMarkup()
    {
        if (_undo.Count == 0) return;
        // `Before == null` marks an add and `After == null` marks a delete. When both are set it
        // is a change, which is restored in place, so references to the same object stay valid.
        var e = _undo[^1]; _undo.RemoveAt(_undo.Count - 1);
        if (e.Before == null) _annots.Remove(e.Annot!);          // undo an add
        else if (e.After == null) _annots.Add(e.Annot!);          // undo a delete
        else e.Annot!.CopyStateFrom(e.Before);                   // undo a change
        _redo.Add(e);
        // The selection is dropped only when the undone step removed the selected markup from the
        // list.
        if (ReferenceEquals(_selectedAnnot, e.Annot) && !_annots.Contains(e.Annot!)) _selectedAnnot = null;
        AfterMarkupChange(e.Annot!.Page);
    }

    public void RedoMarkup()
    {
        if (_redo.Count == 0) return;
        var e = _redo[^1]; _redo.RemoveAt(_redo.Count - 1);
        // Mirrors `UndoMarkup`, applying the After side of the same record and moving it back onto
        // the undo stack.
        if (e.Before == null) _annots.Add(e.Annot!);
        else if (e.After == null) _annots.Remove(e.Annot!);
        else e.Annot!.CopyStateFrom(e.After);
        _undo.Add(e);
        if (ReferenceEquals(_selectedAnnot, e.Annot) && !_annots.Contains(e.Annot!)) _selectedAnnot = null;
        AfterMarkupChange(e.Annot!.Page);
    }

    public void ApplyStyleToSelection()
    {
        if (_selectedAnnot == null) return;
        // The before snapshot is taken before any property changes, so one undo brings back the
        // colour, thickness and opacity together.
        var before = _selectedAnnot.Clone();
        _selectedAnnot.Color = MarkupColor;
        _selectedAnnot.Thickness = MarkupThickness;
        if (_selectedAnnot.Kind == AnnotKind.Highlight)
            _selectedAnnot.Opacity = Math.Clamp(MarkupOpacity, 0.15, 1);
        _undo.Add(new MarkupEdit { Annot = _selectedAnnot, Before = before, After = _selectedAnnot.Clone() });
        _redo.Clear();
        AfterMarkupChange(_selectedAnnot.Page);
    }

    private void AfterMarkupChange(int page)
    {
        // Sets the dirty flag, repaints and raises `MarkupChanged`, which every model change
        // needs. Skipping it would leave the comment list and listeners out of date.
        MarkupDirty = true;
        RedrawPage(page);
        foreach (var pv in _active.Values) DrawAnnots(pv);
        RefreshComments();
        MarkupChanged?.Invoke();
    }

    private void RedrawPage(int page)
    {
        // Pages with no entry in `_active` are skipped.
        if (_active.TryGetValue(page, out var pv)) DrawAnnots(pv);
    }

    public void SelectAnnotPublic(PdfAnnotation a) => SelectAnnot(a);

    private void SelectAnnot(PdfAnnotation? a)
    {
        // Selecting the same object again does nothing and raises no event. Otherwise both the old
        // and the new page are repainted so the handles move.
        if (ReferenceEquals(_selectedAnnot, a)) return;
        int oldPage = _selectedAnnot?.Page ?? -1;
        _selectedAnnot = a;
        if (oldPage >= 0) RedrawPage(oldPage);
        if (a != null) RedrawPage(a.Page);
        MarkupChanged?.Invoke();
    }

    // ----- move / resize ------------------------------------------------------

    private void BeginDrag(PdfAnnotation a, Point pt, int handle)
    {
        // Captures the state before the gesture: `_dragBefore` is used for the undo record and as
        // the base for `MoveAnnot`, and `_dragStartBounds` is the base rectangle for
        // `ResizeAnnot`.
        _dragBefore = a.Clone();
        _dragStartPagePt = pt;
        _dragStartBounds = a.Extent();
        _resizeHandle = handle;
        _movingAnnot = handle < 0;
        _dragPassedThreshold = false;
    }

    private void EndDrag()
    {
        if (_selectedAnnot != null && _dragBefore != null)
        {
            var after = _selectedAnnot.Clone();
            // An undo step is recorded only when bounds, quads or the extent differ (a moved
            // drawing has no bounds, only strokes), so a click that never passed the drag
            // threshold adds nothing.
            if (after.Bounds != _dragBefore.Bounds
                || !QuadsEqual(after.Quads, _dragBefore.Quads)
                || after.Extent() != _dragBefore.Extent())
            {
                _undo.Add(new MarkupEdit { Annot = _selectedAnnot, Before = _dragBefore, After = after });
                _redo.Clear();
                MarkupDirty = true;
                RefreshComments();
                MarkupChanged?.Invoke();
            }
        }
        // These fields are reset even when nothing was recorded, so the next mouse move is not
        // taken as a continued drag.
        _dragBefore = null;
        _movingAnnot = false;
        _resizeHandle = -1;
    }

    private static bool QuadsEqual(Rect[] a, Rect[] b)
    {
        if (a.Length != b.Length) return false;
        // Compares the rectangles in order, so the same rectangles in a different order count as
        // different.
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    private void MoveAnnot(PdfAnnotation a, Vector delta)
    {
        var src = _dragBefore;
        if (src == null) return;
        // Ink, lines and arrows move every stroke point, text markups move every quad, and every
        // kind but ink and text markups moves its bounds. Each is rebuilt from the snapshot plus
        // the offset.
        if (a.Kind is AnnotKind.Ink or AnnotKind.Line or AnnotKind.Arrow)
            a.Strokes = src.Strokes.Select(s => s.Select(p => new Point(p.X + delta.X, p.Y + delta.Y)).ToArray()).ToList();
        if (a.IsTextMarkup)
            a.Quads = src.Quads.Select(r => new Rect(r.X + delta.X, r.Y + delta.Y, r.Width, r.Height)).ToArray();
        else if (a.Kind != AnnotKind.Ink)
        {
            var b = src.Bounds;
            a.Bounds = new Rect(b.X + delta.X, b.Y + delta.Y, b.Width, b.Height);
        }
    }

    private void ResizeAnnot(PdfAnnotation a, int handle, Point pt)
    {
        // Text markups, ink and notes are never resized. `HandleHitTest` reports no handles for
        // them either.
        if (a.IsTextMarkup || a.Kind == AnnotKind.Ink || a.Kind == AnnotKind.Note) return;
        var b = _dragStartBounds;
        double l, t, r, btm;
        if (a.Kind is AnnotKind.Line or AnnotKind.Arrow)
        {
            var from = _dragBefore!.Strokes[0][0];
            var to = _dragBefore!.Strokes[0][1];
            // A line or arrow has two handles: 0 moves the start point and any other moves the end
            // point.
            if (handle == 0) from = pt; else to = pt;
            a.Strokes = new() { new[] { from, to } };
            a.Bounds = NormalizedRect(from, to);
            return;
        }
        l = b.Left; t = b.Top; r = b.Right; btm = b.Bottom;
        switch (handle)
        {
            // Each handle replaces only the edges it touches. For example, handle 0 changes left
            // and top, while handle 3 changes only the right edge.
            case 0: l = pt.X; t = pt.Y; break;
            case 1: t = pt.Y; break;
            case 2: r = pt.X; t = pt.Y; break;
            case 3: r = pt.X; break;
            case 4: r = pt.X; btm = pt.Y; break;
            case 5: btm = pt.Y; break;
            case 6: l = pt.X; btm = pt.Y; break;
            case 7: l = pt.X; break;
        }
        // Taking the min and absolute size lets a drag flip the box. For example, dragging handle
        // 0 of (10,10,40,20) to (60,15) gives (50,15,10,15). Width and height never drop below 2.
        a.Bounds = new Rect(Math.Min(l, r), Math.Min(t, btm),
                            Math.Max(2, Math.Abs(r - l)), Math.Max(2, Math.Abs(btm - t)));
    }

    // ----- hit testing --------------------------------------------------------

    private PdfAnnotation? AnnotAt(int page, Point pt)
    {
        // Searches from the end of the list, which is the last drawn and topmost, so overlapping
        // markups resolve to the one the user sees.
        for (int i = _annots.Count - 1; i >= 0; i--)
        {
            var a = _annots[i];
            if (a.Page != page) continue;
            // The tolerance grows with stroke thickness but is at least 3 page units. Segment
            // tests add 2 more.
            double pad = Math.Max(3, a.Thickness) ;
            switch (a.Kind)
            {
                case AnnotKind.Ink:
                    foreach (var stroke in a.Strokes)
                        for (int k = 1; k < stroke.Length; k++)
                            if (DistanceToSegment(pt, stroke[k - 1], stroke[k]) <= pad + 2)
                                return a;
                    break;
                case AnnotKind.Line:
                case AnnotKind.Arrow:
                    if (DistanceToSegment(pt, a.Strokes[0][0], a.Strokes[0][1]) <= pad + 2)
                        return a;
                    break;
                case AnnotKind.Circle:
                    var e = a.Bounds;
                    if (e.Width < 1 || e.Height < 1) break;
                    // Scales the point so the ellipse becomes a unit circle. A value up to 1.1
                    // counts as a hit, which gives a small margin just outside the edge. For
                    // example, with bounds (0,0,20,10), the point (20.4,5) gives 1.08 and hits,
                    // while (21,5) gives 1.21 and misses.
                    double dx = (pt.X - (e.Left + e.Width / 2)) / (e.Width / 2);
                    double dy = (pt.Y - (e.Top + e.Height / 2)) / (e.Height / 2);
                    if (dx * dx + dy * dy <= 1.1) return a;
                    break;
                default:
                    if (a.IsTextMarkup)
                    {
                        foreach (var q in a.Quads)
                        {
                            // Rect is a value type, so inflating the copy leaves the stored quad
                            // unchanged.
                            var inflated = q; inflated.Inflate(1, 1);
                            if (inflated.Contains(pt)) return a;
                        }
                    }
                    else
                    {
                        var inflated = a.Bounds; inflated.Inflate(pad, pad);
                        if (inflated.Contains(pt)) return a;
                    }
                    break;
            }
        }
        return null;
    }

    private static double DistanceToSegment(Point p, Point a, Point b)
    {
        var ab = b - a;
        double len2 = ab.X * ab.X + ab.Y * ab.Y;
        // A segment of near-zero length is treated as a single point.
        if (len2 < 1e-6) return (p - a).Length;
        // `t` is the projection of p onto ab, clamped to the segment. For example, with a=(0,0),
        // b=(10,0) and p=(15,3), t is 1.5, clamped to 1, so the distance is measured to (10,0):
        // about 5.83.
        double t = Math.Clamp(((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / len2, 0, 1);
        var proj = new Point(a.X + t * ab.X, a.Y + t * ab.Y);
        return (p - proj).Length;
    }

    /// <summary>0 TL,1 T,2 TR,3 R,4 BR,5 B,6 BL,7 L — or -1. Handles scale an on-screen
    /// diameter of ~10 px so they stay usable at any zoom.</summary>
    private int HandleHitTest(PdfAnnotation a, Point pt)
    {
        if (a.IsTextMarkup || a.Kind is AnnotKind.Ink or AnnotKind.Note) return -1;
        // The hit area is a square 5 screen pixels either side of each handle. The first handle in
        // array order that matches wins.
        double r = 5 / Scale;
        var pts = HandlePoints(a);
        for (int i = 0; i < pts.Length; i++)
            if (Math.Abs(pt.X - pts[i].X) <= r && Math.Abs(pt.Y - pts[i].Y) <= r) return i;
        return -1;
    }

    /// <summary>
    /// The array order must match the handle numbers that `ResizeAnnot` and the cursor mapping use.
    /// Lines and arrows return only their two endpoints, start then end.
    /// </summary>
    private static Point[] HandlePoints(PdfAnnotation a)
    {
        if (a.Kind is AnnotKind.Line or AnnotKind.Arrow)
            return new[] { a.Strokes[0][0], a.Strokes[0][1] };
        var b = a.Bounds;
        return new[]
        {
            new Point(b.Left, b.Top), new Point(b.Left + b.Width / 2, b.Top), new Point(b.Right, b.Top),
            new Point(b.Right, b.Top + b.Height / 2), new Point(b.Right, b.Bottom),
            new Point(b.Left + b.Width / 2, b.Bottom), new Point(b.Left, b.Bottom),
            new Point(b.Left, b.Top + b.Height / 2)
        };
    }

    // =======================================================================
    // Drawing
    // =======================================================================

    private void DrawAnnots(PageVisual pv)
    {
        // The canvas is rebuilt from scratch each time, so markups that were removed disappear
        // without being tracked on their own.
        pv.AnnotCanvas.Children.Clear();
        foreach (var a in _annots)
            if (a.Page == pv.Page) DrawOne(pv, a);
        if (_draft != null && _draft.Page == pv.Page)
            DrawOne(pv, _draft);
        // Handles are drawn last, so they stay above every markup, including the draft.
        if (_selectedAnnot != null && _selectedAnnot.Page == pv.Page)
            DrawHandles(pv, _selectedAnnot);
    }
}
