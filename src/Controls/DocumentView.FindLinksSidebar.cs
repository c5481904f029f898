/*
 * Provides the document view's find bar, link hover and activation, bookmark and signature
 * loading, and sidebar pane switching. A search runs page chunk by page chunk. Each hit goes into
 * the ordered list _matches and into _matchesByPage, which maps a page to its indices in that
 * list, and the highlights are redrawn on every page currently in _active. Links and signature
 * widgets are fetched per page when first needed, with a pending set so the same page is not
 * requested twice at once. The async loaders check _disposed after their await before storing
 * results. Pane changes all go through SetSidebarPane, which raises _syncingPane so the tab
 * Checked events it triggers do not re-enter it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using PdfCentral.Core;

namespace PdfCentral.Controls
{
    public partial class DocumentView
    {
        // ---------------- search highlight ----------------
        private void AddRect(Canvas canvas, System.Windows.Rect pageRect, Brush fill, Brush stroke, double strokeWidth)
        {
            // Page rectangles are in page points and are multiplied by Scale for the canvas; width
            // and height never drop below 1 px, so a 0.4 pt wide rect at Scale 1.5 (0.6 px) still
            // draws 1 px wide.
            var r = new Rectangle
            {
                Width  = Math.Max(1, pageRect.Width * Scale),
                Height = Math.Max(1, pageRect.Height * Scale),
                Fill = fill, Stroke = stroke, StrokeThickness = strokeWidth,
                RadiusX = 1.5, RadiusY = 1.5,
            };
            // Left and top are relative to the target canvas, so that canvas must share the page's
            // origin for the box to land on the right text.
            Canvas.SetLeft(r, pageRect.X * Scale);
            Canvas.SetTop(r, pageRect.Y * Scale);
            canvas.Children.Add(r);
        }

        // ===================== find / search =====================

        /// <summary>Open the find bar (Ctrl+F from the main window).</summary>
        public void ShowFind()
        {
            FindBar.Visibility = Visibility.Visible;
            // Selecting all after focusing lets new typing replace the previous query at once.
            FindBox.Focus();
            FindBox.SelectAll();
        }

        /// <summary>Put <paramref name="text"/> into the find box and run the search.</summary>
        public void SetFindText(string text)
        {
            FindBar.Visibility = Visibility.Visible;
            FindBox.Text = text ?? "";
            FindBox.CaretIndex = FindBox.Text.Length;
            // The same text as before raises no TextChanged, so the search starts here unless it
            // is the last query.
            _findDebounce.Stop();
            // Comparing with _query rather than with the box's previous text means a query that
            // has already run is not restarted, so its results and current match are kept.
            if (_query != FindBox.Text) StartSearch(FindBox.Text);
        }

        public void HideFind()
        {
            FindBar.Visibility = Visibility.Collapsed;
            // Cancelling first makes the running search loop return after its next await instead
            // of appending to the lists cleared below.
            _searchCts?.Cancel();
            _query = "";
            _matches.Clear();
            _matchesByPage.Clear();
            _currentMatch = -1;
            // With _query now empty, DrawFind clears each active page's highlight canvas and draws
            // nothing.
            RefreshFindAll();
            Scroll.Focus();
        }

        public bool IsFindOpen => FindBar.Visibility == Visibility.Visible;

        private void FindBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Restarting the timer on every keystroke pushes its tick back until typing pauses.
            _findDebounce.Stop();
            _findDebounce.Start();
        }

        private void FindBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Stopping the timer keeps a pending tick from firing again for text that Enter
                // handles here.
                _findDebounce.Stop();
                // New text starts a search; unchanged text steps through matches, backwards when
                // Shift is held.
                if (_query != FindBox.Text)
                    StartSearch(FindBox.Text);
                else if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                    FindPrevious();
                else
                    FindNext();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                HideFind();
                e.Handled = true;
            }
        }

        private void FindOptionChanged(object sender, RoutedEventArgs e)
        {
            // Only re-runs when a search is active, and uses the box text, which may differ from
            // _query if the timer has not fired yet.
            if (_query.Length > 0) StartSearch(FindBox.Text);
        }

        private void FindNext_Click(object sender, RoutedEventArgs e) => FindNext();
        private void FindPrev_Click(object sender, RoutedEventArgs e) => FindPrevious();
        private void FindClose_Click(object sender, RoutedEventArgs e) => HideFind();

        private async void StartSearch(string query)
        {
            // The previous search checks its token after every await, so cancelling it here stops
            // it before it can add stale matches to the lists reset below.
            _searchCts?.Cancel();
            _matches.Clear();
            _matchesByPage.Clear();
            _currentMatch = -1;
            _searchDone = false;
            _query = query ?? "";
            RefreshFindAll();

            // An empty query leaves everything cleared and creates no token source.
            if (_query.Length == 0) { FindStatus.Text = ""; return; }
            FindStatus.Text = "Searching…";

            // The field lets a later StartSearch or HideFind cancel this run; the local copy keeps
            // this loop tied to its own token after the field is replaced.
            var cts = (_searchCts = new CancellationTokenSource());
            var ct = cts.Token;
            // Case sensitivity is read once per run; a later option change restarts the search
            // through FindOptionChanged.
            bool caseSensitive = FindCase.IsChecked == true;
            try
            {
                int total = Model.PageCount;
                // Pages are searched eight at a time so results appear progressively; with 20
                // pages the calls start at 0, 8 and 16, and the last still passes a count of 8.
                const int chunk = 8;
                for (int from = 0; from < total; from += chunk)
                {
                    if (ct.IsCancellationRequested) return;
                    var found = await Model.SearchChunkAsync(_query, from, chunk, caseSensitive, ct);
                    if (ct.IsCancellationRequested) return;
                    if (found.Count > 0)
                    {
                        foreach (var m in found)
                        {
                            // Each match's global index is _matches.Count before it is added, so
                            // the per-page lists hold indices in arrival order.
                            if (!_matchesByPage.TryGetValue(m.Page, out var list))
                                _matchesByPage[m.Page] = list = new List<int>();
                            list.Add(_matches.Count);
                            _matches.Add(m);
                        }
                        RefreshFindAll();
                        // The view jumps only when the first results arrive; later chunks leave
                        // the current match alone.
                        if (_currentMatch < 0) GoToMatch(0);
                    }
                    // Status is refreshed after every chunk, so the count grows with a trailing
                    // plus sign while pages remain.
                    UpdateFindStatus();
                }
                // _searchDone is set only when every chunk finished without cancellation, which
                // drops the plus sign or shows "No matches".
                _searchDone = true;
                UpdateFindStatus();
            }
            catch (OperationCanceledException) { }
        }

        public void FindNext()
        {
            // Text left in the box from before the bar was closed is searched first.
            if (_query != FindBox.Text) { SetFindText(FindBox.Text); return; }
            if (_matches.Count == 0) return;
            // The modulo wraps from the last match to the first: with 5 matches, index 4 goes to
            // 0, and -1 (nothing selected) also goes to 0.
            GoToMatch((_currentMatch + 1) % _matches.Count);
        }

        public void FindPrevious()
        {
            if (_query != FindBox.Text) { SetFindText(FindBox.Text); return; }
            if (_matches.Count == 0) return;
            // Adding the count keeps the dividend non-negative: with 5 matches, index 0 goes to (0
            // - 1 + 5) % 5 = 4.
            GoToMatch((_currentMatch - 1 + _matches.Count) % _matches.Count);
        }

        private async void GoToMatch(int index)
        {
            if (index < 0 || index >= _matches.Count) return;
            // The index is set before the page text is awaited, so a failed text fetch leaves it
            // selected but skips the scrolling and redraw below.
            _currentMatch = index;
            var m = _matches[index];

            // Make sure word text is available to compute precise rects.
            var txt = TextFor(m.Page, false);
            if (txt == null)
            {
                // Fetched text is cached in _texts so DrawFind and later navigation can reuse it.
                try { txt = await Model.GetPageTextAsync(m.Page, true); } catch { return; }
                if (_disposed) return;
                _texts[m.Page] = txt;
            }

            var rects = LineRects(txt, m.Start, m.Start + m.Length);
            if (rects.Count > 0 && _tops != null)
            {
                var first = PageRectToDisplay(m.Page, rects[0]);
                // The match's first line is placed 35% down the viewport; with a page top of 2000,
                // first.Y of 100 at Scale 1.5 and a 600 px viewport, the offset is 2000 + 150 -
                // 210 = 1940.
                double offsetY = _tops[m.Page] + first.Y * Scale - Scroll.ViewportHeight * 0.35;
                Scroll.ScrollToVerticalOffset(Math.Max(0, offsetY));

                double pageX = _lefts![m.Page] + 1 + first.X * Scale;   // the page's own left edge, in its row
                // Horizontal scrolling happens only when the match lies left of the margin or
                // within 40 px of the right edge, and then it centres the match.
                if (pageX < Scroll.HorizontalOffset + MarginH || pageX > Scroll.HorizontalOffset + Scroll.ViewportWidth - 40)
                    Scroll.ScrollToHorizontalOffset(Math.Max(0, pageX - Scroll.ViewportWidth / 2));
            }

            RefreshFindAll();
            UpdateFindStatus();
        }

        private void UpdateFindStatus()
        {
            if (_query.Length == 0) { FindStatus.Text = ""; return; }
            if (_matches.Count == 0)
            {
                FindStatus.Text = _searchDone ? "No matches" : "Searching…";
            }
            else
            {
                // The plus sign marks a count that may still grow, as in "3 of 12+".
                string more = _searchDone ? "" : "+";
                FindStatus.Text = $"{_currentMatch + 1} of {_matches.Count}{more}";
            }
        }

        private void RefreshFindAll()
        {
            // Only pages in _active are redrawn here.
            foreach (var pv in _active.Values)
                DrawFind(pv);
        }

        private void DrawFind(PageVisual pv)
        {
            pv.FindCanvas.Children.Clear();
            // Clearing comes before the checks, so a page loses stale highlights even when it has
            // no matches or no text yet.
            if (_query.Length == 0) return;
            if (!_matchesByPage.TryGetValue(pv.Page, out var list)) return;
            // When the page's text is not available, no highlights are drawn for it here.
            var txt = TextFor(pv.Page, true);
            if (txt == null) return;

            foreach (var idx in list)
            {
                var m = _matches[idx];
                bool isCurrent = idx == _currentMatch;
                foreach (var r in LineRects(txt, m.Start, m.Start + m.Length))
                {
                    // pad slightly so highlight boxes are visible
                    var padded = new Rect(r.X - 1, r.Y - 1, r.Width + 2, r.Height + 2);
                    if (isCurrent)
                        AddRect(pv.FindCanvas, padded, CurrentMatchBrush, CurrentMatchStroke, 1.4);
                    else
                        AddRect(pv.FindCanvas, padded, MatchBrush, null, 0);
                }
            }
        }

        // ===================== links =====================

        private async void EnsurePageLinks(int page)
        {
            // HashSet.Add returns false for a page already pending, so overlapping calls for one
            // page make only one request; cached pages are skipped.
            if (_links.ContainsKey(page) || !_linkPending.Add(page)) return;
            try
            {
                var links = await Model.GetPageLinksAsync(page);
                // A failed fetch stores nothing, and the finally block clears the pending mark, so
                // a later call tries again.
                if (!_disposed) _links[page] = links;
            }
            catch { }
            finally { _linkPending.Remove(page); }
        }

        private int LinkHitTest(int page, System.Windows.Point ptPts)
        {
            if (!_links.TryGetValue(page, out var arr) || arr == null) return -1;
            // Overlapping links resolve to the earliest one in the array; the point must already
            // be in page points.
            for (int i = 0; i < arr.Length; i++)
                if (arr[i].RectPts.Contains(ptPts)) return i;
            return -1;
        }

        private void SetHoverLink(int page, int index)
        {
            // Hovering the same link again is a no-op, so mouse moves inside one link do not
            // redraw it.
            if (_hoverLink is (var hp, var hi) && hp == page && hi == index) return;
            ClearHoverLink();
            if (_active.TryGetValue(page, out var pv) && _links.TryGetValue(page, out var arr) &&
                index >= 0 && index < arr.Length)
            {
                // LinkCanvas holds only the hover box, because ClearHoverLink empties the whole
                // canvas.
                AddRect(pv.LinkCanvas, arr[index].RectPts, LinkHoverBrush, null, 0);
                _hoverLink = (page, index);
            }
        }

        private void ClearHoverLink()
        {
            if (_hoverLink is (var page, _))
            {
                // A page that has left _active has no canvas to clear, so only the hover state is
                // dropped.
                if (_active.TryGetValue(page, out var pv)) pv.LinkCanvas.Children.Clear();
            }
            _hoverLink = null;
        }

        private void ActivateLink(PageLink link)
        {
            // Internal destinations scroll the view; every other link kind is handled as a URI.
            if (link.Kind == LinkKind.PageDest)
            {
                NavigateToDest(link.TargetPage, link.TargetYUpPts);
                return;
            }

            // URI link — let the user decide whether to leave the app.
            string raw = link.Uri?.Trim();
            if (string.IsNullOrEmpty(raw)) return;

            var win = Window.GetWindow(this);

            if (raw.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                raw = "https://" + raw;     // treat a bare www.* address as a web link

            bool isWeb = raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                      || raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                      || raw.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase);

            // Anything other than http, https or mailto is only shown in a message, never started.
            if (!isWeb)
            {
                // Don't launch file://, tel:, custom schemes, or UNC shares from a clickable PDF link.
                MessageBox.Show(win, "This link type is not supported:\n\n" + raw,
                    "PDF Central", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (MessageBox.Show(win, "Open this link in your browser?\n\n" + raw,
                    "PDF Central", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Shell execution hands the URI to the system's default handler; a failure is reported
            // to the user instead of thrown.
            try { Process.Start(new ProcessStartInfo(raw) { UseShellExecute = true }); }
            catch (Exception ex)
            {
                MessageBox.Show(win, "Could not open the link.\n\n" + ex.Message,
                    "PDF Central", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void NavigateToDest(int page, double yUpPts)
        {
            if (_tops == null || Model.PageCount == 0) return;
            // Out-of-range targets are clamped to the first or last page.
            page = Math.Clamp(page, 0, Model.PageCount - 1);
            Model.RequestSizes(page);  // ensure this page's real size is in the cache
            var pageSize = PagePts(page);

            // PDF y-up → display y-down; a destination without a vertical position maps to 0.
            double rasterYDown = double.IsNaN(yUpPts) ? 0 : Math.Clamp(pageSize.Height - yUpPts, 0, pageSize.Height);
            // Only rotations 0 and 180 keep a position; at 180 the same example gives 792 - 92 - 1
            // = 699, and other rotations go to the page top.
            double y = _rotation switch
            {
                0   => rasterYDown,
                180 => Math.Max(0, pageSize.Height - rasterYDown - 1),
                _   => 0
            };
            // Subtracting 8 px leaves a small gap above the destination.
            Scroll.ScrollToVerticalOffset(Math.Max(0, _tops[page] + y * Scale - 8));
        }

        // ===================== bookmarks =====================

        private async void LoadBookmarks()
        {
            BookmarkNode[] nodes;
            // A failed load is treated as a document with no bookmarks.
            try { nodes = await Model.GetBookmarksAsync(); }
            catch { nodes = Array.Empty<BookmarkNode>(); }
            if (_disposed) return;
            HasBookmarks = nodes.Length > 0;
            BookmarkTree.ItemsSource = nodes;
            NoBookmarks.Visibility = HasBookmarks ? Visibility.Collapsed : Visibility.Visible;
            // A document with bookmarks opens on the Bookmarks pane; without them the current pane
            // is kept.
            if (HasBookmarks) SetSidebarPane(SidebarPane.Bookmarks);
        }

        // ===================== sidebar pane switcher =====================

        private void PaneTab_Checked(object sender, RoutedEventArgs e)
        {
            // _syncingPane blocks the Checked events SetSidebarPane itself raises; the null test
            // skips events raised before the named elements are connected.
            if (_syncingPane || BookmarkHost == null) return;
            if (sender == PaneTabBookmarks) SetSidebarPane(SidebarPane.Bookmarks);
            else if (sender == PaneTabSignatures) SetSidebarPane(SidebarPane.Signatures);
            else if (sender == PaneTabComments) SetSidebarPane(SidebarPane.Comments);
            else SetSidebarPane(SidebarPane.Pages);
        }

        private void SetSidebarPane(SidebarPane pane)
        {
            // Exactly one tab ends up checked; the flag is cleared in finally so an exception
            // cannot leave the tabs unresponsive.
            _syncingPane = true;
            try
            {
                PaneTabPages.IsChecked = pane == SidebarPane.Pages;
                PaneTabBookmarks.IsChecked = pane == SidebarPane.Bookmarks;
                PaneTabSignatures.IsChecked = pane == SidebarPane.Signatures;
                PaneTabComments.IsChecked = pane == SidebarPane.Comments;
            }
            finally { _syncingPane = false; }
            ThumbList.Visibility = pane == SidebarPane.Pages ? Visibility.Visible : Visibility.Collapsed;
            BookmarkHost.Visibility = pane == SidebarPane.Bookmarks ? Visibility.Visible : Visibility.Collapsed;
            SignatureHost.Visibility = pane == SidebarPane.Signatures ? Visibility.Visible : Visibility.Collapsed;
            CommentHost.Visibility = pane == SidebarPane.Comments ? Visibility.Visible : Visibility.Collapsed;
        }

        // ===================== signatures =====================

        /// <summary>True when the open document carries at least one digital signature.</summary>
        public bool HasSignatures { get; private set; }

        private async void LoadSignatures()
        {
            PdfSignature[] sigs;
            // A failed load is treated as an unsigned document, which hides the tab and the
            // banner.
            try { sigs = await Model.GetSignaturesAsync(); }
            catch { sigs = Array.Empty<PdfSignature>(); }
            if (_disposed) return;

            HasSignatures = sigs.Length > 0;
            PaneTabSignatures.Visibility = HasSignatures ? Visibility.Visible : Visibility.Collapsed;
            if (!HasSignatures)
            {
                SignatureBanner.Visibility = Visibility.Collapsed;
                return;
            }

            // _sigs is replaced only when signatures exist, since SignatureForField and the
            // properties dialog read it.
            _sigs = sigs;
            SignatureList.ItemsSource = sigs.Select(s => new SignatureVM(s)).ToList();
            ApplySignatureBanner(sigs);

            // Signature widgets are extracted lazily per rendered page — refresh any that are
            // already on screen, then pull the rest in as they get rendered.
            foreach (var page in _active.Keys.ToList())
            {
                // Pages already on screen with loaded widgets are redrawn now; the rest are
                // fetched, and EnsureSigWidgets draws them when they arrive.
                if (_sigWidgets.ContainsKey(page)) DrawSigBadges(_active[page]);
                else EnsureSigWidgets(page);
            }
        }

        private static int Bad(PdfSignature[] sigs)
            => sigs.Count(x => x.Status == SignatureStatus.Invalid);

        private void ApplySignatureBanner(PdfSignature[] sigs)
        {
            if (sigs == null || sigs.Length == 0)
                return;

            // The overall status picks both the banner colours and its text below; anything
            // neither Valid nor Invalid gets the warning look.
            var overall = PdfCentral.Core.PdfSignatureValidator.Overall(sigs);
            var (bg, border, fg, icon) = overall switch
            {
                SignatureStatus.Valid => ("#EAF7EE", "#A6DCB4", "#1B7A3D", "\uE930"),
                SignatureStatus.Invalid => ("#FCEBEC", "#F0B4B7", "#C0392B", "\uEA39"),
                _ => ("#FFF7E6", "#F0D48A", "#C77700", "\uE7BA"),
            };
            SignatureBanner.Background = (Brush)new BrushConverter().ConvertFromString(bg);
            SignatureBanner.BorderBrush = (Brush)new BrushConverter().ConvertFromString(border);
            SignatureBannerIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(fg);
            SignatureBannerIcon.Text = icon;

            // Distinct signers are counted case-insensitively, with a missing name counted as
            // empty; three signatures by two names give "2 signers".
            int signers = sigs.Select(s => s.SignerName ?? "").Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // One signature, or several from one signer, names that signer; otherwise the count is
            // used.
            var whose = sigs.Length == 1 ? sigs[0].SignerName
                      : signers == 1 ? sigs[0].SignerName : $"{signers} signers";

            // Several signatures with some invalid give text such as "1 of 3 signatures is
            // invalid", with the verb following the invalid count.
            SignatureBannerText.Text = overall switch
            {
                SignatureStatus.Valid when sigs.Length == 1
                    => "Digitally signed by " + whose + " — signature valid.",
                SignatureStatus.Valid
                    => $"Digitally signed by {whose} — all {sigs.Length} signatures are valid.",
                SignatureStatus.Invalid when sigs.Length == 1
                    => "This document has been modified after it was signed.",
                SignatureStatus.Invalid
                    => $"{Bad(sigs)} of {sigs.Length} signatures {(Bad(sigs) == 1 ? "is" : "are")} invalid — the document changed after signing.",
                _ when sigs.Length == 1
                    => "Digitally signed by " + whose + " — " + LowerFirst(sigs[0].StatusSummary),
                _
                    => "This document is digitally signed — some signatures need attention.",
            };
            SignatureBanner.Visibility = Visibility.Visible;
            // The stored overall status colours widget badges whose field matches no single
            // signature.
            _sigOverall = overall;
        }

        private async void EnsureSigWidgets(int page)
        {
            // Same pending-set pattern as EnsurePageLinks, so one request per page and a retry
            // after failure.
            if (_sigWidgets.ContainsKey(page) || !_sigWidgetPending.Add(page)) return;
            try
            {
                var widgets = await Model.GetSignatureWidgetsAsync(page);
                if (_disposed) return;
                _sigWidgets[page] = widgets;
                // Badges are drawn at once only if the page is still on screen.
                if (_active.TryGetValue(page, out var pv)) DrawSigBadges(pv);
            }
            catch { }
            finally { _sigWidgetPending.Remove(page); }
        }

        private void DrawSigBadges(PageVisual pv)
        {
            pv.SigCanvas.Children.Clear();
            if (!HasSignatures || !_sigWidgets.TryGetValue(pv.Page, out var widgets) || widgets.Length == 0)
                return;

            foreach (var w in widgets)
            {
                var sig = SignatureForField(w.FieldName);
                // A widget with no matching signature shows the document's overall status.
                var status = sig?.Status ?? _sigOverall;

                var (fill, icon, tip) = status switch
                {
                    SignatureStatus.Valid   => (Color.FromRgb(0x1B, 0x7A, 0x3D), "✓", "Signature valid"),
                    SignatureStatus.Invalid => (Color.FromRgb(0xC0, 0x39, 0x2B), "✕", "Document modified after signing"),
                    _                       => (Color.FromRgb(0xE0, 0x9B, 0x00), "?", "Signature validity unknown"),
                };
                var name = sig != null && !string.IsNullOrWhiteSpace(sig.SignerName) ? "\u2003—\u2003" + sig.SignerName : "";

                var r = w.Rect;

                // Faint box over the signature field; clicking it opens the properties.
                var hit = new Border
                {
                    Width = Math.Max(1, r.Width * Scale), Height = Math.Max(1, r.Height * Scale),
                    Background = new SolidColorBrush(Color.FromArgb(0x14, fill.R, fill.G, fill.B)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, fill.R, fill.G, fill.B)),
                    BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(3),
                    Cursor = Cursors.Hand,
                    ToolTip = tip + name + "\u2003—\u2003click for signature properties",
                };
                // Hover raises the tint and border opacity; MouseLeave restores the resting
                // values.
                hit.MouseEnter += (_, _) =>
                {
                    hit.BorderBrush = new SolidColorBrush(Color.FromArgb(0xC0, fill.R, fill.G, fill.B));
                    hit.Background = new SolidColorBrush(Color.FromArgb(0x28, fill.R, fill.G, fill.B));
                };
                hit.MouseLeave += (_, _) =>
                {
                    hit.BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, fill.R, fill.G, fill.B));
                    hit.Background = new SolidColorBrush(Color.FromArgb(0x14, fill.R, fill.G, fill.B));
                };
                // Handling the press and release keeps the click from reaching the page's own
                // mouse handlers.
                hit.MouseLeftButtonDown += (_, e) => e.Handled = true;
                hit.MouseLeftButtonUp += (_, e) => { e.Handled = true; ShowSignatureProperties(sig); };
                Canvas.SetLeft(hit, r.X * Scale);
                Canvas.SetTop(hit, r.Y * Scale);
                pv.SigCanvas.Children.Add(hit);

                // Small corner badge on top of it.
                var badge = new Border
                {
                    Width = 26, Height = 26,
                    CornerRadius = new CornerRadius(13),
                    Background = new SolidColorBrush(fill),
                    BorderBrush = Brushes.White, BorderThickness = new Thickness(2),
                    Cursor = Cursors.Hand,
                    ToolTip = tip + name + "\u2003—\u2003click for signature properties",
                    Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 1, Opacity = 0.35 },
                    Child = new TextBlock
                    {
                        Text = icon, Foreground = Brushes.White,
                        FontWeight = FontWeights.Bold, FontSize = Gap,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                };
                badge.MouseLeftButtonDown += (_, e) => e.Handled = true;
                badge.MouseLeftButtonUp += (_, e) => { e.Handled = true; ShowSignatureProperties(sig); };
                // The badge sits on the field's top-right corner, overhanging by 4 px and never
                // above or left of the canvas; a field at x 100, width 200, Scale 1 puts it at 100
                // + 200 - 26 + 4 = 278.
                Canvas.SetLeft(badge, Math.Max(0, (r.X + r.Width) * Scale - 26 + 4));
                Canvas.SetTop(badge, Math.Max(0, r.Y * Scale - 4));
                pv.SigCanvas.Children.Add(badge);
            }
        }

        private PdfSignature SignatureForField(string fieldName)
        {
            // Widgets are matched to signatures by field name, ignoring case.
            if (_sigs.Length == 0) return null;
            if (!string.IsNullOrWhiteSpace(fieldName))
            {
                var match = _sigs.FirstOrDefault(s =>
                    string.Equals(s.FieldName, fieldName, StringComparison.OrdinalIgnoreCase));
                if (match != null) return match;
            }
            // With a single signature any unmatched widget belongs to it; with several, null makes
            // the caller fall back to the overall status.
            return _sigs.Length == 1 ? _sigs[0] : null;
        }

        public void ShowSignatureProperties(PdfSignature sig = null, string page = null, string certTab = null)
        {
            if (_sigs.Length == 0) return;
            try
            {
                // Without a given signature the dialog opens on the first one.
                var dlg = new PdfCentral.Dialogs.SignaturePropertiesDialog(_sigs, sig ?? _sigs[0], Model.FileName)
                {
                    Owner = Window.GetWindow(this),
                };
                dlg.SelectPage(page, certTab);
                dlg.ShowDialog();
                // The dialog may have revalidated a signature in place — refresh the
                // banner and badges rather than keep showing the startup result.
                if (dlg.RevalidatedSignature != null) RefreshSignatureStatus();
            }
            catch (Exception ex) { App.LogCrash(ex); }
        }

        private void RefreshSignatureStatus()
        {
            // Rebuilds the banner, the list and every on-screen badge from the current _sigs.
            ApplySignatureBanner(_sigs);
            SignatureList.ItemsSource = _sigs.Select(s => new SignatureVM(s)).ToList();
            foreach (var pv in _active.Values) DrawSigBadges(pv);
        }

        private static string LowerFirst(string s)
            => string.IsNullOrEmpty(s) ? s : char.ToLowerInvariant(s[0]) + s[1..];

        // ===================== external / programmatic control =====================

        /// <summary>
        /// Reveal the sidebar and switch it to one of its panes — used by the
        /// Bookmarks / Signatures / Comments menu items. Names are case-insensitive;
        /// anything unrecognised falls back to the page thumbnails.
        /// </summary>
        public void ShowPane(string name)
        {
            // The sidebar is made visible before the pane is chosen, so the menu item always shows
            // something.
            if (!SidebarVisible) SetSidebarVisible(true);
            // Input is trimmed and lowercased, so " Signatures " selects the Signatures pane.
            var pane = (name ?? "").Trim().ToLowerInvariant() switch
            {
                "bookmarks"  => SidebarPane.Bookmarks,
                "signatures" => SidebarPane.Signatures,
                "comments"   => SidebarPane.Comments,
                _            => SidebarPane.Pages,
            };
            SetSidebarPane(pane);
        }
    }
}
