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
        private static readonly Brush HandleFill = Frozen(new SolidColorBrush(Colors.White));
        private static readonly Brush HandleStroke = Frozen(new SolidColorBrush(Color.FromRgb(0x1a, 0x73, 0xe8)));
        private static readonly Brush BackdropNormal = Frozen(new SolidColorBrush(Color.FromRgb(0xdd, 0xe0, 0xe4)));
        private static readonly Brush BackdropNight = Frozen(new SolidColorBrush(Color.FromRgb(0x1c, 0x1d, 0x1f)));
        private static readonly Brush BackdropSepia = Frozen(new SolidColorBrush(Color.FromRgb(0xe4, 0xd9, 0xc3)));
        private static readonly Brush BackdropPresent = Frozen(new SolidColorBrush(Color.FromRgb(0x0a, 0x0a, 0x0b)));
        private static readonly Brush PageBorderNight = Frozen(new SolidColorBrush(Color.FromRgb(0x3a, 0x3d, 0x42)));

        /// <summary>The fixed zoom levels.</summary>
        private static readonly double[] ZoomSteps =
        {
            0.125, 0.25, 0.33, 0.5, 0.67, 0.75, 0.9, 1.0, 1.1, 1.25, 1.5, 1.75, 2.0, 2.5, 3.0, 4.0, 5.0, 6.4,
        };

        private static readonly Brush SelectionBrush = Frozen(new SolidColorBrush(Color.FromArgb(0x55, 0x2f, 0x7f, 0xd4)));
        private static readonly Brush MatchBrush = Frozen(new SolidColorBrush(Color.FromArgb(0x64, 0xff, 0xd5, 0x4a)));
        private static readonly Brush CurrentMatchBrush = Frozen(new SolidColorBrush(Color.FromArgb(0x7d, 0xff, 0x98, 0x00)));
        private static readonly Brush CurrentMatchStroke = Frozen(new SolidColorBrush(Color.FromRgb(0xe6, 0x51, 0x00)));
        private static readonly Brush PageBorderBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xa9, 0xae, 0xb5)));
        private static readonly Brush PageLabelBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xb3, 0xb7, 0xbd)));
        private static readonly Brush LinkHoverBrush = Frozen(new SolidColorBrush(Color.FromArgb(0x2a, 0x2f, 0x7f, 0xd4)));

        /// <summary>
        /// One reversible markup edit: whole-annotation snapshots before and after the change.
        /// </summary>
        private sealed class MarkupEdit
        {
            public PdfAnnotation Annot;
            public PdfAnnotation Before;    // state before — null for an add
            public PdfAnnotation After;     // state after — null for a delete
        }

        /// <summary>
        /// One row of the Comments sidebar pane: either a markup annotation made in this session or an
        /// annotation already present in the document.
        /// </summary>
        public sealed class CommentVM
        {
            public PdfAnnotation? Annot { get; }
            public int Page { get; }
            public string KindLabel { get; }
            public string Preview { get; }
            public string Meta { get; }
            public Brush Swatch { get; }
            public string PageLabel => $"page {Page + 1}";
            public Visibility PreviewVisibility =>
                string.IsNullOrWhiteSpace(Preview) ? Visibility.Collapsed : Visibility.Visible;

            public CommentVM(PdfAnnotation a)
            {
                Annot = a;
                Page = a.Page;
                KindLabel = a.KindLabel;
                Preview = !string.IsNullOrWhiteSpace(a.Contents)
                    ? a.Contents
                    : !string.IsNullOrWhiteSpace(a.CoveredText) ? "“" + a.CoveredText + "”" : "";
                Meta = $"{(string.IsNullOrWhiteSpace(a.Author) ? "You" : a.Author)} · {a.Created:dd MMM yyyy, HH:mm}";
                Swatch = new SolidColorBrush(a.Color);
            }

            public CommentVM(ExistingAnnotation e)
            {
                Page = e.Page;
                KindLabel = e.Subtype;
                Preview = e.Contents ?? "";
                string who = string.IsNullOrWhiteSpace(e.Author) ? "In this document" : e.Author;
                Meta = e.Modified.HasValue ? $"{who} · {e.Modified:dd MMM yyyy, HH:mm}" : who;
                Swatch = new SolidColorBrush(e.Color ?? Color.FromRgb(0xb0, 0xb6, 0xbd));
            }
        }

        /// <summary>
        /// The live visuals for one currently-virtualized page: its root border, the grid that holds the
        /// rasterized bitmap plus the per-page overlay canvases, and those canvases themselves.
        /// </summary>
        private sealed class PageVisual
        {
            public int Page;
            public Border Root;
            public Grid Content;
            public Image Img;
            public TextBlock Label;
            public Canvas SelCanvas, FindCanvas, LinkCanvas, SigCanvas, FormCanvas, AnnotCanvas;
        }

        /// <summary>One signature in the Signatures sidebar pane. A thin wrapper over the reader's
        /// <see cref="PdfSignature"/> that exposes display-ready strings for binding.</summary>
        public sealed class SignatureVM
        {
            public PdfSignature Model { get; }
            public SignatureVM(PdfSignature model) => Model = model;

            public string SignerName => Model.SignerName;
            public string StatusSummary => Model.StatusSummary;
            public Brush StatusColor => Model.Status switch
            {
                SignatureStatus.Valid => new SolidColorBrush(Color.FromRgb(0x1b, 0x7a, 0x3d)),
                SignatureStatus.Invalid => new SolidColorBrush(Color.FromRgb(0xc0, 0x39, 0x2b)),
                _ => new SolidColorBrush(Color.FromRgb(0xe0, 0x9b, 0x00)),  // warning
            };
            public string SignedLine => Model.SignedTimeLocal is { } t
                ? $"Signed {t:dd MMM yyyy, HH:mm}"
                : "Signing time not stated";
            public string ReasonLine => string.IsNullOrWhiteSpace(Model.Reason) ? "" : "Reason: " + Model.Reason;
            public Visibility ReasonVisibility =>
                string.IsNullOrWhiteSpace(Model.Reason) ? Visibility.Collapsed : Visibility.Visible;
            public string IssuerLine => string.IsNullOrWhiteSpace(Model.IssuerName)
                ? ""
                : "Issued by " + Model.IssuerName;
        }

        /// <summary>One thumbnail cell. Implements INotifyPropertyChanged instead of being a record so the bitmap
        /// can fill in later without rebuilding the whole list — the ListBox just re-binds this one cell.</summary>
        public sealed class ThumbItem : System.ComponentModel.INotifyPropertyChanged
        {
            private readonly DocumentView _owner;
            private BitmapSource? _bmp;
            private double _imgW, _imgH;

            public int Index { get; }
            public string Label => (Index + 1).ToString();

            public ThumbItem(DocumentView owner, int index, Size estimatePts)
            {
                _owner = owner;
                Index = index;
                _imgW = 126;
                _imgH = Math.Max(40, 126 * estimatePts.Height / Math.Max(1, estimatePts.Width));
            }

            /// <summary>Getter has the side effect of scheduling a render when the cell is first bound — see
            /// <see cref="DocumentView.RequestThumb"/>. A null bitmap shows a plain placeholder.</summary>
            public BitmapSource? Bitmap
            {
                get
                {
                    if (_bmp is null)
                        _owner.RequestThumb(this);
                    return _bmp;
                }
            }

            public double ImgWidth => _imgW;
            public double ImgHeight => _imgH;

            public void SetBitmap(BitmapSource bmp, double dpiScale)
            {
                _bmp = bmp;
                _imgW = bmp.PixelWidth / dpiScale;
                _imgH = bmp.PixelHeight / dpiScale;
                Raise(nameof(ImgWidth)); Raise(nameof(ImgHeight)); Raise(nameof(Bitmap));
            }

            /// <summary>Called by the view when its own LRU eviction pushes this page out of the window, so the
            /// bitmap can be collected even though this row object is still in the list.</summary>
            public void DropBitmap()
            {
                if (_bmp is null) return;
                _bmp = null;
                Raise(nameof(Bitmap));    // estimate size stays
            }

            public void UpdateEstimate(Size pts)
            {
                if (_bmp is not null) return;      // a real render already landed for this page; keep its size
                double h = Math.Max(40, 126 * pts.Height / Math.Max(1, pts.Width));
                if (Math.Abs(h - _imgH) > 0.5)
                {
                    _imgH = h;
                    Raise(nameof(ImgHeight));
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
            private void Raise(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        // ---- Signature banner ----------------------------------------------------------------------------

        private void SignatureBanner_Click(object sender, RoutedEventArgs e)
        {
            if (!SidebarVisible) SetSidebarVisible(true);
            SetSidebarPane(SidebarPane.Signatures);
        }

        private void SignatureDetails_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is SignatureVM vm)
                ShowSignatureProperties(vm.Model);
            else
                ShowSignatureProperties(null);
        }

        private void SignatureProperties_Click(object sender, RoutedEventArgs e) =>
            ShowSignatureProperties(null);

        // ---- Bookmarks -----------------------------------------------------------------------------------

        private void BookmarkTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is BookmarkNode node && node.PageIndex >= 0)
                NavigateToDest(node.PageIndex, node.YUpPts);
        }

        /// <summary>
        /// Navigates when a bookmark's text is clicked, even if it was already selected, and hands keyboard
        /// focus back to the page view.
        /// </summary>
        private void BookmarkTree_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not TextBlock tb) return;
            if (tb.DataContext is BookmarkNode node && node.PageIndex >= 0)
            {
                NavigateToDest(node.PageIndex, node.YUpPts);
                Scroll.Focus();      // so clicking a bookmark switches over to browsing without a second click
            }
        }

        /// <summary>
        /// Shows or hides the sidebar column, remembering its width while hidden.
        /// </summary>
        public void SetSidebarVisible(bool visible)
        {
            if (visible == SidebarVisible) return;
            if (visible)
            {
                SidebarCol.Width = new GridLength(Math.Max(120, _lastSidebarWidth));
                SidebarSplitter.IsEnabled = true;
            }
            else
            {
                _lastSidebarWidth = SidebarCol.Width.Value;
                SidebarCol.Width = new GridLength(0);
                SidebarSplitter.IsEnabled = false;
            }
        }

        /// <summary>Puts keyboard focus back on the scrolling page view.</summary>
        public void FocusViewer() => Scroll.Focus();

        // ---- Thumbnail lazy-load -------------------------------------------------------------------------

        internal void RequestThumb(ThumbItem item)
        {
            if (_disposed) return;
            if (!_thumbPending.Add(item.Index)) return;
            Dispatcher.BeginInvoke(new Func<Task>(async () =>
                {
                    try
                    {
                        var src = await Model.RenderThumbAsync(item.Index, (int)Math.Round(126 * _dpiScale));
                        if (_disposed || src is null) return;
                        item.SetBitmap(src, _dpiScale);
                        _thumbLru.Remove(item.Index);
                        _thumbLru.AddLast(item.Index);
                        while (_thumbLru.Count > ThumbCacheCap)
                        {
                            int drop = _thumbLru.First!.Value;
                            _thumbLru.RemoveFirst();
                            if (drop >= 0 && drop < Thumbs.Count) Thumbs[drop].DropBitmap();
                        }
                    }
                    catch { /* best effort */ }
                    finally { _thumbPending.Remove(item.Index); }
                }), DispatcherPriority.Background);
        }

        private void ThumbList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingThumbSel || ThumbList.SelectedIndex < 0) return;
            GoToPage(ThumbList.SelectedIndex);
        }

        private void ThumbList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) =>
            // Without this, keyboard focus would stay on the ListBox after a thumbnail click.
            Scroll.Focus();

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
