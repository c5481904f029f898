/*
 * Backs a document viewer's sidebar and the items it lists. The sidebar is hidden and shown by
 * resizing its grid column, and its last width is remembered. Thumbnail items ask their owner to
 * render a bitmap the first time a binding reads it; renders are queued at background priority,
 * de-duplicated by a pending set and capped by an LRU list that releases the oldest bitmaps.
 * Handlers for thumbnail, bookmark and signature clicks turn sidebar actions into navigation,
 * focus changes or signature dialogs. Signature and comment rows are view models that pre-format
 * model data for binding.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PdfCentral.Core;

namespace PdfCentral.Controls;

/// <summary>
/// The document display: a left sidebar (page thumbnails) plus a vertically scrolling stack of
/// pages, one view per <see cref="PdfDocumentModel"/>.
/// </summary>
public partial class DocumentView : UserControl, IDisposable
{
    /// <summary>
    /// Hides the sidebar by collapsing its column to zero width rather than removing it, so the
    /// layout keeps its shape.
    /// </summary>
    public void SetSidebarVisible(bool visible)
    {
        // Without this guard, hiding twice would store the already-zero width and the next show
        // would fall back to the 120 minimum.
        if (visible == SidebarVisible) return;
        if (visible)
        {
            // A remembered width below 120 reopens at 120; for example, a stored 80 gives a
            // 120-wide column.
            SidebarCol.Width = new GridLength(Math.Max(120, _lastSidebarWidth));
            SidebarSplitter.IsEnabled = true;
        }
        else
        {
            // The width is read before it is zeroed on the next line, so the order of these two
            // steps matters.
            _lastSidebarWidth = SidebarCol.Width.Value;
            SidebarCol.Width = new GridLength(0);
            // The splitter is disabled so the collapsed column cannot be dragged open while the
            // sidebar counts as hidden.
            SidebarSplitter.IsEnabled = false;
        }
    }

    public void FocusViewer() => Scroll.Focus();

    // ---------------------------------------------------------------- state

    private static readonly Brush HandleFill = Frozen(new SolidColorBrush(Colors.White));
    private static readonly Brush HandleStroke = Frozen(new SolidColorBrush(Color.FromRgb(0x1A, 0x73, 0xE8)));
    private static readonly Brush BackdropNormal = Frozen(new SolidColorBrush(Color.FromRgb(0xDD, 0xE0, 0xE4)));
    private static readonly Brush BackdropNight = Frozen(new SolidColorBrush(Color.FromRgb(0x1C, 0x1D, 0x1F)));
    private static readonly Brush BackdropSepia = Frozen(new SolidColorBrush(Color.FromRgb(0xE4, 0xD9, 0xC3)));
    private static readonly Brush BackdropPresent = Frozen(new SolidColorBrush(Color.FromRgb(0x0A, 0x0A, 0x0B)));
    private static readonly Brush PageBorderNight = Frozen(new SolidColorBrush(Color.FromRgb(0x3A, 0x3D, 0x42)));
    // Clean zoom ladder.
    private static readonly double[] ZoomSteps = { 0.125, 0.25, 0.33, 0.50, 0.67, 0.75, 0.90, 1.0, 1.1, 1.25, 1.5, 1.75, 2.0, 2.5, 3.0, 4.0, 5.0, 6.4 };
    private static readonly Brush SelectionBrush = Frozen(new SolidColorBrush(Color.FromArgb(0x55, 0x2F, 0x7F, 0xD4)));
    private static readonly Brush MatchBrush = Frozen(new SolidColorBrush(Color.FromArgb(0x64, 0xFF, 0xD5, 0x4A)));
    private static readonly Brush CurrentMatchBrush = Frozen(new SolidColorBrush(Color.FromArgb(0x7D, 0xFF, 0x98, 0x00)));
    private static readonly Brush CurrentMatchStroke = Frozen(new SolidColorBrush(Color.FromRgb(0xE6, 0x51, 0x00)));
    private static readonly Brush PageBorderBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xA9, 0xAE, 0xB5)));
    private static readonly Brush PageLabelBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xB3, 0xB7, 0xBD)));
    private static readonly Brush LinkHoverBrush = Frozen(new SolidColorBrush(Color.FromArgb(0x2A, 0x2F, 0x7F, 0xD4)));

    /// <summary>The live visual tree of one page near the viewport.</summary>
    private sealed class PageVisual
    {
        public int Page;
        public Border Root = null!;
        public Grid Content = null!;
        public Image Img = null!;
        public TextBlock Label = null!;
        public Canvas SelCanvas = null!;
        public Canvas FindCanvas = null!;
        public Canvas LinkCanvas = null!;
        public Canvas SigCanvas = null!;
        public Canvas FormCanvas = null!;
        public Canvas AnnotCanvas = null!;
    }

    // ---------------------------------------------------------------- thumbnails

    /// <summary>
    /// One sidebar slot: a lightweight item that lazily supplies its thumbnail bitmap, and frees
    /// it again when it falls out of the thumbnail cache.
    /// </summary>
    public sealed class ThumbItem : INotifyPropertyChanged
    {
        /// <summary>
        /// The owner performs the rendering and keeps the shared pending set and LRU list.
        /// </summary>
        private readonly DocumentView _owner;
        private BitmapSource? _bmp;
        private double _imgW, _imgH;     // display size = pixel size / dpi scale

        public int Index { get; }
        public string Label => (Index + 1).ToString();

        public ThumbItem(DocumentView owner, int index, Size estimatePts)
        {
            _owner = owner;
            Index = index;
            // Until a bitmap arrives, the slot is 126 wide and its height follows the page's
            // aspect ratio. A 612 by 792 point page gives 126 × 792 / 612 ≈ 163. The height is
            // floored at 40, and the width is floored at 1 so a zero width cannot divide by zero.
            _imgW = ThumbDisplayWidth;
            _imgH = Math.Max(40, ThumbDisplayWidth * estimatePts.Height / Math.Max(1, estimatePts.Width));
        }

        public BitmapSource? Bitmap
        {
            // Reading this property has a side effect: it queues a render and returns null for
            // now. Repeated reads while a render is pending are absorbed by the pending set in
            // RequestThumb.
            get { if (_bmp is null) _owner.RequestThumb(this); return _bmp; }
        }
        public double ImgWidth => _imgW;
        public double ImgHeight => _imgH;

        public void SetBitmap(BitmapSource bmp, double dpiScale)
        {
            _bmp = bmp;
            // The display size is the pixel size divided by the DPI scale. At a scale of 1.5, a
            // bitmap 189 pixels wide shows 126 units wide.
            _imgW = bmp.PixelWidth / dpiScale;
            _imgH = bmp.PixelHeight / dpiScale;
            Raise(nameof(ImgWidth));
            Raise(nameof(ImgHeight));
            Raise(nameof(Bitmap));
        }

        public void DropBitmap()
        {
            // Dropping leaves the rendered size in place, so the slot keeps its height. The next
            // read of Bitmap requests a fresh render.
            if (_bmp is null) return;
            _bmp = null;
            Raise(nameof(Bitmap));
        }

        public void UpdateEstimate(Size pts)
        {
            // Once a real bitmap exists, its measured size wins over any estimate. Changes of 0.5
            // or less raise no notification.
            if (_bmp is not null) return;
            double h = Math.Max(40, ThumbDisplayWidth * pts.Height / Math.Max(1, pts.Width));
            if (Math.Abs(h - _imgH) > 0.5) { _imgH = h; Raise(nameof(ImgHeight)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    internal void RequestThumb(ThumbItem item)
    {
        // Add returns false when the index is already pending, so each page has at most one render
        // in flight. Nothing is queued after disposal.
        if (_disposed || !_thumbPending.Add(item.Index)) return;
        // The async lambda runs as a fire-and-forget delegate at Background priority, so all
        // failures must be caught inside it.
        _ = Dispatcher.BeginInvoke(new Action(async () =>
        {
            try
            {
                // Render at the thumbnail's 126 px width in device pixels.
                var bmp = await Model.RenderThumbAsync(item.Index, (int)Math.Round(ThumbDisplayWidth * _dpiScale));
                // The await can finish after the view is disposed, so that is checked again. A
                // null result leaves the placeholder estimate in place.
                if (_disposed || bmp is null) return;
                item.SetBitmap(bmp, _dpiScale);
                // The least recently rendered thumbnails give their bitmaps back once the cache is full.
                _thumbLru.Remove(item.Index);
                _thumbLru.AddLast(item.Index);
                // Indices are evicted from the front, the least recently rendered, until the list
                // is back at ThumbCacheCap.
                while (_thumbLru.Count > ThumbCacheCap)
                {
                    int oldest = _thumbLru.First!.Value;
                    _thumbLru.RemoveFirst();
                    // A stale index outside the current Thumbs list is dropped from the LRU
                    // without touching any item.
                    if (oldest >= 0 && oldest < Thumbs.Count)
                        Thumbs[oldest].DropBitmap();
                }
            }
            catch { /* slow pages keep their placeholder size */ }
            finally { _thumbPending.Remove(item.Index); }
        }), DispatcherPriority.Background);
    }

    // Selecting a thumbnail jumps to that page; our own programmatic selection sync is ignored.
    private void ThumbList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A SelectedIndex of -1 means the selection was cleared, and that does not navigate.
        if (_syncingThumbSel || ThumbList.SelectedIndex < 0) return;
        GoToPage(ThumbList.SelectedIndex);
    }

    // Hand the keyboard back to the document.
    private void ThumbList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) => Scroll.Focus();

    /// <summary>
    /// Bookmarks pane: the outline tree. Selecting or clicking a bookmark jumps to its destination;
    /// a click also hands keyboard focus back to the viewer.
    /// </summary>
    private void BookmarkTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object?> e)
    {
        // A negative PageIndex marks a bookmark without a destination, and selecting it does
        // nothing.
        if (e.NewValue is BookmarkNode node && node.PageIndex >= 0)
            NavigateToDest(node.PageIndex, node.YUpPts);
    }

    private void BookmarkTree_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A bookmark title is rarely given hit-test-visible chrome, so resolve from the raw source.
        if (e.OriginalSource is not TextBlock tb) return;
        // The DataContext of the clicked text carries the bookmark node, and a node with a
        // negative PageIndex is ignored.
        if (tb.DataContext is not BookmarkNode node || node.PageIndex < 0) return;
        NavigateToDest(node.PageIndex, node.YUpPts);
        Scroll.Focus();
    }

    // ---------------------------------------------------------------- signatures

    /// <summary>One row of the signatures pane, pre-formatted for display. The trust colour mirrors
    /// the chip: green = signed and intact, amber = we cannot vouch for the signer, red = the
    /// document has been altered or the signature does not check out.</summary>
    public sealed class SignatureVM
    {
        public PdfSignature Model { get; }
        public SignatureVM(PdfSignature model) { Model = model; }

        public string SignerName => Model.SignerName;
        public string StatusSummary => Model.StatusSummary;
        /// <summary>
        /// A new brush is built on every read. Valid shows green, Invalid shows red, and every
        /// other status falls through to amber.
        /// </summary>
        public Brush StatusColor => Model.Status switch
        {
            SignatureStatus.Valid => new SolidColorBrush(Color.FromRgb(0x1B, 0x7A, 0x3D)),
            SignatureStatus.Invalid => new SolidColorBrush(Color.FromRgb(0xC0, 0x39, 0x2B)),
            _ => new SolidColorBrush(Color.FromRgb(0xE0, 0x9B, 0x00)),
        };
        /// <summary>
        /// A missing signing time shows fixed wording instead of a formatted date.
        /// </summary>
        public string SignedLine => Model.SignedTimeLocal.HasValue
            ? $"Signed {Model.SignedTimeLocal:dd MMM yyyy, HH:mm}"
            : "Signing time not stated";
        /// <summary>
        /// A blank reason yields an empty line, and ReasonVisibility collapses it. The issuer line
        /// has no matching visibility property and is simply empty when unknown.
        /// </summary>
        public string ReasonLine => string.IsNullOrWhiteSpace(Model.Reason) ? "" : "Reason: " + Model.Reason;
        public Visibility ReasonVisibility => string.IsNullOrWhiteSpace(Model.Reason) ? Visibility.Collapsed : Visibility.Visible;
        public string IssuerLine => string.IsNullOrWhiteSpace(Model.IssuerName) ? "" : "Issued by " + Model.IssuerName;
    }

    private void SignatureBanner_Click(object sender, RoutedEventArgs e)
    {
        // The sidebar is opened before switching panes so the signatures pane is actually on
        // screen.
        if (!SidebarVisible) SetSidebarVisible(true);
        SetSidebarPane(SidebarPane.Signatures);
    }

    private void SignatureDetails_Click(object sender, RoutedEventArgs e)
    {
        // A button inside a signature row carries its view model in Tag and opens that signature.
        // Any other sender falls back to the parameterless overload.
        if ((sender as FrameworkElement)?.Tag is SignatureVM vm)
            ShowSignatureProperties(vm.Model);
        else
            ShowSignatureProperties();
    }

    private void SignatureProperties_Click(object sender, RoutedEventArgs e) => ShowSignatureProperties();

    // ================================================================ Comments

    /// <summary>
    /// One comment, normalised for display. Written annotations (the <c>PdfAnnotation</c> constructor)
    /// and the <c>/Annots</c> entry of a document we did not write (the <c>ExistingAnnotation</c>
    /// constructor) both land here, so a row is one shape however it originated.
    /// </summary>
    public sealed class CommentVM
    {
        public PdfAnnotation? Annot { get; }      // null for annotations already in the document
        public int Page { get; }
        public string KindLabel { get; }
        public string Preview { get; }
        public string Meta { get; }
        public Brush Swatch { get; }

        public CommentVM(PdfAnnotation a)
        {
            Annot = a;
            Page = a.Page;
            KindLabel = a.KindLabel;
            // Contents wins; otherwise the covered text is shown in quotes; otherwise Preview is
            // empty, and PreviewVisibility then collapses it.
            Preview = !string.IsNullOrWhiteSpace(a.Contents) ? a.Contents :
                      !string.IsNullOrWhiteSpace(a.CoveredText) ? "“" + a.CoveredText + "”" : "";
            // A blank author is shown as "You".
            Meta = $"{(string.IsNullOrWhiteSpace(a.Author) ? "You" : a.Author)} · {a.Created:dd MMM yyyy, HH:mm}";
            Swatch = new SolidColorBrush(a.Color);
        }
        /// <summary>
        /// Annot is left null here, which is how rows for annotations already in the document are
        /// told apart.
        /// </summary>
        public CommentVM(ExistingAnnotation e)
        {
            Page = e.Page;
            KindLabel = e.Subtype;
            Preview = e.Contents ?? "";
            string who = string.IsNullOrWhiteSpace(e.Author) ? "In this document" : e.Author;
            // The timestamp is appended only when Modified has a value; otherwise just the author
            // text is shown.
            Meta = e.Modified is { } m ? $"{who} · {m:dd MMM yyyy, HH:mm}" : who;
            // A grey swatch stands in when the annotation states no colour.
            Swatch = new SolidColorBrush(e.Color is { } c ? c : Color.FromRgb(0xB0, 0xB6, 0xBD));
        }

        /// <summary>
        /// Page is shown plus one, so page 0 reads as "page 1".
        /// </summary>
        public string PageLabel => $"page {Page + 1}";
        public Visibility PreviewVisibility =>
            string.IsNullOrWhiteSpace(Preview) ? Visibility.Collapsed : Visibility.Visible;
    }

    // Choosing a comment goes to its page and selects it there when it is markup made here.
    private void CommentHost_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CommentHost.SelectedItem is not CommentVM c) return;
        GoToPage(c.Page);
        if (c.Annot != null) SelectAnnotPublic(c.Annot);
    }

    /// <summary>
    /// Snapshots of one markup editing session. Before and After are kept apart from Annot so the
    /// session can be recorded as a single step however many intermediate states were applied.
    /// </summary>
    private sealed class MarkupEdit
    {
        public PdfAnnotation? Annot;    // the instance currently applied (latest intermediate state)
        public PdfAnnotation? Before;   // the committed state when this session began — the undo baseline
        public PdfAnnotation? After;    // the state we last applied
    }
}
