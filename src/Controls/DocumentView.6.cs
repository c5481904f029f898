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
        /// <summary>Switches the active markup tool and shows its hint.</summary>
        public void SetTool(MarkupTool tool)
        {
            if (_tool == tool) return;
            _tool = tool;
            CloseNoteEditor(save: true);
            if (tool != MarkupTool.None) SelectAnnot(null);

            bool marking = tool != MarkupTool.None;
            MarkupHint.Visibility = marking ? Visibility.Visible : Visibility.Collapsed;
            if (marking)
            {
                var (icon, text) = tool switch
                {
                    MarkupTool.Highlight => ("\uE7E6", "Highlight — drag across text"),
                    MarkupTool.Underline => ("\uE8DC", "Underline — drag across text"),
                    MarkupTool.StrikeOut => ("\uEDE0", "Strikeout — drag across text"),
                    MarkupTool.Squiggly => ("\uE8DC", "Squiggly — drag across text"),
                    MarkupTool.Ink => ("\uE70F", "Pen — draw freehand"),
                    MarkupTool.Note => ("\uE70B", "Sticky note — click where it goes"),
                    MarkupTool.Square => ("\uE739", "Rectangle — drag to draw"),
                    MarkupTool.Circle => ("\uEA3A", "Ellipse — drag to draw"),
                    MarkupTool.Line => ("\uE738", "Line — drag to draw"),
                    MarkupTool.Arrow => ("\uE72A", "Arrow — drag from tail to head"),
                    MarkupTool.TextBox => ("\uE8D2", "Text box — drag a box, then type"),
                    MarkupTool.Eraser => ("\uE75C", "Eraser — click markup to delete it"),
                    _ => ("\uE70F", "Markup"),
                };
                MarkupHintIcon.Text = icon;
                MarkupHintText.Text = text;
            }
            UpdateSheetCursor();
            MarkupChanged?.Invoke();
        }

        private void MarkupDone_Click(object sender, System.Windows.RoutedEventArgs e) => SetTool(MarkupTool.None);

        /// <summary>The markup cursor for the current tool.</summary>
        private void UpdateSheetCursor()
        {
            Sheet.Cursor = _tool switch
            {
                MarkupTool.None => Cursors.Arrow,
                MarkupTool.Ink or MarkupTool.Square or MarkupTool.Circle or MarkupTool.Line or MarkupTool.Arrow
                                 or MarkupTool.TextBox => Cursors.Cross,
                MarkupTool.Note => Cursors.Hand,
                MarkupTool.Eraser => Cursors.Hand,
                _ => Cursors.IBeam,
            };
        }

        internal bool ScriptedInput => _scriptedInput;

        /// <summary>Returns true if this worked as markup and the selection drag gesture should not start.</summary>
        private bool MarkupMouseDown(WpfPoint canvasPt)
        {
            var (pageIdx, pagePt) = CanvasToPage(canvasPt);

            if (_tool == MarkupTool.None)
            {
                // Selection tool — but if something is already selected
                // this is probably a move or resize rather than starting
                // a fresh drag.
                if (_selectedAnnot is not null && _selectedAnnot.Page == pageIdx)
                {
                    var handleIdx = HandleHitTest(_selectedAnnot, pagePt);
                    if (handleIdx >= 0) { BeginDrag(_selectedAnnot, pagePt, handleIdx); Sheet.CaptureMouse(); return true; }
                }
                var hit = AnnotAt(pageIdx, pagePt);
                if (hit is not null)
                {
                    SelectAnnot(hit);
                    BeginDrag(hit, pagePt, handle: -1);
                    Sheet.CaptureMouse();
                    return true;
                }
                if (_selectedAnnot is not null) SelectAnnot(null);
                return false;
            }

            if (_tool == MarkupTool.Eraser)
            {
                var hit = AnnotAt(pageIdx, pagePt);
                if (hit is not null) RemoveAnnot(hit);
                return true;
            }

            if (_tool == MarkupTool.Note)
            {
                var note = new PdfAnnotation
                {
                    Page = pageIdx,
                    Kind = AnnotKind.Note,
                    Color = MarkupColor,
                    Author = Environment.UserName,
                    Bounds = new WpfRect(pagePt.X - 10, pagePt.Y - 10, 20, 20),
                };
                AddAnnot(note);
                SetTool(MarkupTool.None);
                SelectAnnot(note);
                OpenNoteEditor(note);
                return true;
            }

            // Text highlight tools work from the text selection rather than
            // dragging out a shape — fall through so the normal character
            // selection drag still happens.
            if (IsTextMarkupTool(_tool)) return false;

            // Dragging shapes.
            if (_tool == MarkupTool.Ink)
            {
                _draft = new PdfAnnotation
                {
                    Page = pageIdx,
                    Kind = AnnotKind.Ink,
                    Color = MarkupColor,
                    Thickness = MarkupThickness,
                    Opacity = 1.0,
                    Author = Environment.UserName,
                    Strokes = { new[] { pagePt } },
                };
                _draftPage = pageIdx;
                _drawingInk = true;
                Sheet.CaptureMouse();
                return true;
            }

            var kind = _tool switch
            {
                MarkupTool.Square => AnnotKind.Square,
                MarkupTool.Circle => AnnotKind.Circle,
                MarkupTool.Line => AnnotKind.Line,
                MarkupTool.Arrow => AnnotKind.Arrow,
                _ => AnnotKind.FreeText,
            };
            _draft = new PdfAnnotation
            {
                Page = pageIdx,
                Kind = kind,
                Color = MarkupColor,
                Thickness = MarkupThickness,
                Opacity = 1.0,
                Author = Environment.UserName,
                Bounds = new WpfRect(pagePt, pagePt),
            };
            _dragStartPagePt = pagePt;
            _draftPage = pageIdx;
            _rubberBanding = true;
            Sheet.CaptureMouse();
            return true;
        }

        private bool MarkupMouseMove(WpfPoint canvasPt)
        {
            if (_drawingInk && _draft is not null)
            {
                var (pageIdx, pagePt) = CanvasToPage(ClampToSheet(canvasPt));
                if (pageIdx != _draftPage) return true;
                var strokes = _draft.Strokes;
                var current = strokes[^1];
                var last = current[^1];
                // Skip points too close together to bother recording.
                if (Math.Abs(pagePt.X - last.X) > 0.4 || Math.Abs(pagePt.Y - last.Y) > 0.4)
                {
                    var next = new WpfPoint[current.Length + 1];
                    System.Array.Copy(current, next, current.Length);
                    next[^1] = pagePt;
                    strokes[^1] = next;
                    RedrawPage(_draftPage);
                }
                return true;
            }

            if (_rubberBanding && _draft is not null)
            {
                var (_, pagePt) = CanvasToPage(ClampToSheet(canvasPt));
                if (_draft.Kind is AnnotKind.Line or AnnotKind.Arrow)
                    _draft.Bounds = new WpfRect(_dragStartPagePt, pagePt);
                else
                    _draft.Bounds = NormalizedRect(_dragStartPagePt, pagePt);
                RedrawPage(_draftPage);
                return true;
            }

            if ((_movingAnnot || _resizeHandle >= 0) && _selectedAnnot is not null)
            {
                var (_, pagePt) = CanvasToPage(ClampToSheet(canvasPt));
                var delta = new Vector(pagePt.X - _dragStartPagePt.X, pagePt.Y - _dragStartPagePt.Y);
                // A plain click must not move anything — only genuine drags do.
                if (!_dragPassedThreshold && delta.Length * Scale < 3) { return true; }
                _dragPassedThreshold = true;
                if (_movingAnnot) MoveAnnot(_selectedAnnot, delta);
                else ResizeAnnot(_selectedAnnot, _resizeHandle, pagePt);
                RedrawPage(_selectedAnnot.Page);
                return true;
            }

            if (_tool != MarkupTool.None && !IsTextMarkupTool(_tool))
            {
                // Marking up: show the tool cursor over the whole page.
                UpdateSheetCursor();
                return true;
            }

            if (_tool == MarkupTool.None && _selectedAnnot is not null)
            {
                // Show move/resize cursors only while the pointer is genuinely
                // over the selected markup (its bounds) — otherwise the
                // selection drag has to win, and an invisible move handle
                // covering the whole screen breaks it.
                var (pageIdx, pagePt) = CanvasToPage(canvasPt);
                if (pageIdx == _selectedAnnot.Page)
                {
                    var handle = HandleHitTest(_selectedAnnot, pagePt);
                    if (handle >= 0)
                    {
                        Sheet.Cursor = handle switch
                        {
                            0 or 4 => Cursors.SizeNWSE,
                            2 or 6 => Cursors.SizeNESW,
                            1 or 5 => Cursors.SizeNS,
                            _ => Cursors.SizeWE,
                        };
                        return true;
                    }
                    if (AnnotAt(pageIdx, pagePt) is not null)
                    {
                        Sheet.Cursor = Cursors.SizeAll;
                        return true;
                    }
                }
            }
            else if (_tool == MarkupTool.None)
            {
                var (pageIdx, pagePt) = CanvasToPage(canvasPt);
                if (AnnotAt(pageIdx, pagePt) is not null)
                {
                    Sheet.Cursor = Cursors.Hand;
                    return true;
                }
            }

            return false;
        }

        private bool MarkupMouseUp()
        {
            if (_drawingInk && _draft is not null)
            {
                _drawingInk = false;
                Sheet.ReleaseMouseCapture();
                var done = _draft;
                _draft = null;
                // A tap with no movement shouldn't leave a dot — or an
                // invisible undo step that does nothing on screen.
                if (done.Strokes.Count > 0 && done.Strokes[0].Length > 1) AddAnnot(done);
                else RedrawPage(done.Page);
                return true;
            }

            if (_rubberBanding && _draft is not null)
            {
                _rubberBanding = false;
                Sheet.ReleaseMouseCapture();
                var done = _draft;
                _draft = null;
                var b = done.Bounds;
                var tiny = done.Kind is AnnotKind.Line or AnnotKind.Arrow
                    ? Math.Abs(b.Width) + Math.Abs(b.Height) <= 6
                    : b.Width <= 4 || b.Height <= 4;
                if (tiny) { RedrawPage(done.Page); return true; }

                if (done.Kind == AnnotKind.FreeText)
                {
                    done.FontSize = Math.Clamp(MarkupThickness * 5, 9, 28);
                    AddAnnot(done);
                    SetTool(MarkupTool.None);
                    SelectAnnot(done);
                    OpenNoteEditor(done);
                }
                else
                {
                    AddAnnot(done);
                }
                return true;
            }

            if (_movingAnnot || _resizeHandle >= 0)
            {
                Sheet.ReleaseMouseCapture();
                EndDrag();
                return true;
            }

            return false;
        }

        private void ApplyTextMarkupFromSelection()
        {
            if (!IsTextMarkupTool(_tool) || _selStartPage < 0) return;
            var (selStartPage, selStartChar, selEndPage, selEndChar) = OrderedSelection();
            if (selStartPage == selEndPage && selStartChar == selEndChar) return;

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
                int from = p == selStartPage ? selStartChar : 0;
                int to = p == selEndPage ? selEndChar : text.Boxes.Length;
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
            if (made.Count == 0) return;
            foreach (var a in made) AddAnnot(a, coalesce: true);
            ClearSelection();
        }

        /// <summary>Substring taking whatever is actually available, clamped to length, defensive (no exception for out-of-range).</summary>
        private static string SafeSubstring(string? s, int start, int length)
        {
            if (string.IsNullOrEmpty(s)) return "";
            start = Math.Clamp(start, 0, s.Length);
            length = Math.Clamp(length, 0, s.Length - start);
            var piece = s.Substring(start, length).Replace('\r', ' ').Replace('\n', ' ').Trim();
            return piece.Length <= 160 ? piece : piece.Substring(0, 160) + "…";
        }

        private static bool IsTextMarkupTool(MarkupTool t) => t is MarkupTool.Highlight
                                                               or MarkupTool.Underline
                                                               or MarkupTool.StrikeOut
                                                               or MarkupTool.Squiggly;

        private WpfPoint ClampToSheet(WpfPoint p) => new(
            Math.Clamp(p.X, 0, Math.Max(0, Sheet.Width)),
            Math.Clamp(p.Y, 0, Math.Max(0, Sheet.Height)));

        private static WpfRect NormalizedRect(WpfPoint a, WpfPoint b)
            => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

        // --- Model edits, all undoable ------------------------------------------------------

        private void AddAnnot(PdfAnnotation a, bool coalesce = false)
        {
            _annots.Add(a);
            _undo.Add(new MarkupEdit { Annot = a, Before = null, After = a.Clone() });
            _redo.Clear();
            AfterMarkupChange(a.Page);
        }

        private void RemoveAnnot(PdfAnnotation a)
        {
            if (!_annots.Remove(a)) return;
            if (ReferenceEquals(_selectedAnnot, a)) _selectedAnnot = null;
            if (ReferenceEquals(_editing, a)) CloseNoteEditor(save: false);
            _undo.Add(new MarkupEdit { Annot = a, Before = a.Clone(), After = null });
            _redo.Clear();
            AfterMarkupChange(a.Page);
        }

        /// <summary>Deletes the selected annotation if there is one.</summary>
        public void DeleteSelectedAnnot()
        {
            if (_selectedAnnot is not null) RemoveAnnot(_selectedAnnot);
        }

        public void UndoMarkup()
        {
            if (_undo.Count == 0) return;
            var e = _undo[^1];
            _undo.RemoveAt(_undo.Count - 1);
            if (e.Before is null) _annots.Remove(e.Annot);      // undo an add
            else if (e.After is null) _annots.Add(e.Annot);     // undo a delete
            else e.Annot.CopyStateFrom(e.Before);               // undo a change
            _redo.Add(e);
            if (ReferenceEquals(_selectedAnnot, e.Annot) && !_annots.Contains(e.Annot)) _selectedAnnot = null;
            AfterMarkupChange(e.Annot.Page);
        }

        public void RedoMarkup()
        {
            if (_redo.Count == 0) return;
            var e = _redo[^1];
            _redo.RemoveAt(_redo.Count - 1);
            if (e.Before is null) _annots.Add(e.Annot);
            else if (e.After is null) _annots.Remove(e.Annot);
            else e.Annot.CopyStateFrom(e.After);
            _undo.Add(e);
            if (ReferenceEquals(_selectedAnnot, e.Annot) && !_annots.Contains(e.Annot)) _selectedAnnot = null;
            AfterMarkupChange(e.Annot.Page);
        }

        /// <summary>Applies the current color + thickness to the selected annotation (and keeps everything else).</summary>
        public void ApplyStyleToSelection()
        {
            if (_selectedAnnot is null) return;
            var before = _selectedAnnot.Clone();
            _selectedAnnot.Color = MarkupColor;
            _selectedAnnot.Thickness = MarkupThickness;
            if (_selectedAnnot.Kind == AnnotKind.Highlight)
                _selectedAnnot.Opacity = Math.Clamp(MarkupOpacity, 0.15, 1.0);
            _undo.Add(new MarkupEdit { Annot = _selectedAnnot, Before = before, After = _selectedAnnot.Clone() });
            _redo.Clear();
            AfterMarkupChange(_selectedAnnot.Page);
        }

        private void AfterMarkupChange(int page)
        {
            MarkupDirty = true;
            RedrawPage(page);
            foreach (var pv in _active.Values) DrawAnnots(pv);
            RefreshComments();
            MarkupChanged?.Invoke();
        }

        private void RedrawPage(int page)
        {
            if (_active.TryGetValue(page, out var pv)) DrawAnnots(pv);
        }

        // --- Selection and direct manipulation ----------------------------------------------

        /// <summary>Selects an annotation from outside the view (the Comments list).</summary>
        public void SelectAnnotPublic(PdfAnnotation a) => SelectAnnot(a);

        private void SelectAnnot(PdfAnnotation? a)
        {
            if (ReferenceEquals(_selectedAnnot, a)) return;
            var old = _selectedAnnot?.Page ?? -1;
            _selectedAnnot = a;
            if (old >= 0) RedrawPage(old);
            if (a is not null) RedrawPage(a.Page);
            MarkupChanged?.Invoke();
        }

        private void BeginDrag(PdfAnnotation a, WpfPoint pt, int handle)
        {
            _dragBefore = a.Clone();
            _dragStartPagePt = pt;
            _dragStartBounds = a.Extent();
            _resizeHandle = handle;
            _movingAnnot = handle < 0;
            _dragPassedThreshold = false;
        }

        private void EndDrag()
        {
            if (_selectedAnnot is not null && _dragBefore is not null)
            {
                var after = _selectedAnnot.Clone();
                if (after.Bounds != _dragBefore.Bounds || !QuadsEqual(after.Quads, _dragBefore.Quads)
                    || after.Strokes.Count != _dragBefore.Strokes.Count)
                {
                    _undo.Add(new MarkupEdit { Annot = _selectedAnnot, Before = _dragBefore, After = after });
                    _redo.Clear();
                    MarkupDirty = true;
                    RefreshComments();
                    MarkupChanged?.Invoke();
                }
            }
            _dragBefore = null;
            _movingAnnot = false;
            _resizeHandle = -1;
        }

        private static bool QuadsEqual(WpfRect[] a, WpfRect[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        private void MoveAnnot(PdfAnnotation a, Vector delta)
        {
            var before = _dragBefore;
            if (before is null) return;
            if (a.Kind == AnnotKind.Ink)
            {
                a.Strokes = before.Strokes.Select(s => s.Select(p => new WpfPoint(p.X + delta.X, p.Y + delta.Y)).ToArray()).ToList();
            }
            else if (a.IsTextMarkup)
            {
                a.Quads = before.Quads.Select(r => new WpfRect(r.X + delta.X, r.Y + delta.Y, r.Width, r.Height)).ToArray();
            }
            else
            {
                var b = before.Bounds;
                a.Bounds = new WpfRect(b.X + delta.X, b.Y + delta.Y, b.Width, b.Height);
            }
        }

        /// <summary>Resize by handle: 0-7, the 8 corners and midpoints.</summary>
        private void ResizeAnnot(PdfAnnotation a, int handle, WpfPoint pt)
        {
            if (a.IsTextMarkup || a.Kind == AnnotKind.Ink || a.Kind == AnnotKind.Note) return;
            var b = _dragStartBounds;
            double x = b.Left, y = b.Top, r = b.Right, s = b.Bottom;
            if (a.Kind == AnnotKind.Line || a.Kind == AnnotKind.Arrow)
            {
                // Only the endpoints resize — there's no "whole shape" box.
                var start = _dragBefore!.Bounds.TopLeft;
                var end = _dragBefore.Bounds.BottomRight;
                if (handle == 0) start = pt; else end = pt;
                a.Bounds = new WpfRect(start, end);
                return;
            }
            switch (handle)
            {
                case 0: x = pt.X; y = pt.Y; break;
                case 1: y = pt.Y; break;
                case 2: r = pt.X; y = pt.Y; break;
                case 3: r = pt.X; break;
                case 4: r = pt.X; s = pt.Y; break;
                case 5: s = pt.Y; break;
                case 6: x = pt.X; s = pt.Y; break;
                case 7: x = pt.X; break;
            }
            a.Bounds = new WpfRect(Math.Min(x, r), Math.Min(y, s), Math.Max(2, Math.Abs(r - x)), Math.Max(2, Math.Abs(s - y)));
        }

        /// <summary>Topmost annotation whose drawable footprint contains the page point.</summary>
        private PdfAnnotation? AnnotAt(int page, WpfPoint pt)
        {
            for (int i = _annots.Count - 1; i >= 0; i--)
            {
                var a = _annots[i];
                if (a.Page != page) continue;
                double tolerance = Math.Max(3, a.Thickness);
                switch (a.Kind)
                {
                    case AnnotKind.Ink:
                        foreach (var stroke in a.Strokes)
                            for (int j = 1; j < stroke.Length; j++)
                                if (DistanceToSegment(pt, stroke[j - 1], stroke[j]) <= tolerance + 2) return a;
                        break;
                    case AnnotKind.Line:
                    case AnnotKind.Arrow:
                        if (DistanceToSegment(pt, a.Bounds.TopLeft, a.Bounds.BottomRight) <= tolerance + 2) return a;
                        break;
                    case AnnotKind.Circle:
                        {
                            var rect = a.Bounds;
                            if (rect.Width < 1 || rect.Height < 1) break;
                            double nx = (pt.X - (rect.Left + rect.Width / 2)) / (rect.Width / 2);
                            double ny = (pt.Y - (rect.Top + rect.Height / 2)) / (rect.Height / 2);
                            if (nx * nx + ny * ny <= 1.10) return a;
                            break;
                        }
                    default:
                        if (a.IsTextMarkup)
                        {
                            foreach (var q in a.Quads) { var e = q; e.Inflate(1, 1); if (e.Contains(pt)) return a; }
                        }
                        else
                        {
                            var rect = a.Bounds;
                            rect.Inflate(tolerance, tolerance);
                            if (rect.Contains(pt)) return a;
                        }
                        break;
                }
            }
            return null;
        }

        private static double DistanceToSegment(WpfPoint p, WpfPoint a, WpfPoint b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
            if (len2 < 1e-6) return (p - a).Length;
            double t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0, 1);
            return (p - new WpfPoint(a.X + t * dx, a.Y + t * dy)).Length;
        }

        /// <summary>Which resize handle (0-7) `pt` is on, or -1. Handle sizes compensate for zoom so they stay clickable.</summary>
        private int HandleHitTest(PdfAnnotation a, WpfPoint pt)
        {
            if (a.IsTextMarkup || a.Kind is AnnotKind.Ink or AnnotKind.Note) return -1;
            double slop = 5 / Scale;
            var points = HandlePoints(a);
            for (int i = 0; i < points.Length; i++)
                if (Math.Abs(pt.X - points[i].X) <= slop && Math.Abs(pt.Y - points[i].Y) <= slop) return i;
            return -1;
        }

        private static WpfPoint[] HandlePoints(PdfAnnotation a)
        {
            if (a.Kind is AnnotKind.Line or AnnotKind.Arrow) return new[] { a.Bounds.TopLeft, a.Bounds.BottomRight };
            var r = a.Bounds;
            return new[]
            {
                new WpfPoint(r.Left, r.Top), new WpfPoint(r.Left + r.Width / 2, r.Top), new WpfPoint(r.Right, r.Top),
                new WpfPoint(r.Right, r.Top + r.Height / 2), new WpfPoint(r.Right, r.Bottom), new WpfPoint(r.Left + r.Width / 2, r.Bottom),
                new WpfPoint(r.Left, r.Bottom), new WpfPoint(r.Left, r.Top + r.Height / 2),
            };
        }

        private void DrawAnnots(PageVisual pv)
        {
            pv.AnnotCanvas.Children.Clear();
            foreach (var a in _annots)
                if (a.Page == pv.Page) DrawOne(pv, a);
            if (_draft is not null && _draft.Page == pv.Page) DrawOne(pv, _draft);
            if (_selectedAnnot is not null && _selectedAnnot.Page == pv.Page)
                DrawHandles(pv, _selectedAnnot);
        }
    }
}
