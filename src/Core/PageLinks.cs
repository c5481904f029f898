/*
 * Plain mutable records for what a page carries besides text: signature widgets, each a rectangle
 * with a field name, and clickable links; a link's target fields that are never filled keep their
 * defaults, null, -1 or NaN.
 */
namespace PdfCentral.Core;

/// <summary>A signature widget on a page.</summary>
public sealed class SigWidget
{
    public System.Windows.Rect Rect;
    public string FieldName = "";
}

/// <summary>A clickable annotation on a page. <see cref="Kind"/> is the link type; a URI
/// link's address sits in <see cref="Uri"/>, an internal target in
/// <see cref="TargetPage"/>/<see cref="TargetYUpPts"/>.</summary>
public sealed class PageLink
{
    public System.Windows.Rect RectPts;
    public LinkKind Kind;
    public string? Uri;
    public int TargetPage = -1;

    /// <summary>Destination position on <see cref="TargetPage"/>; NaN by default.</summary>
    public double TargetYUpPts = double.NaN;
}
