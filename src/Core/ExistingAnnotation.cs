/*
 * Plain record of an annotation found in the open file; Page and Index together locate it in that
 * page's annotation collection, while Modified and Color are nullable for values that may be
 * absent.
 */
using System.Windows;
using System.Windows.Media;

namespace PdfCentral.Core;

/// <summary>An annotation already present in the open file.</summary>
public sealed class ExistingAnnotation
{
    public int Page;        // 0-based
    public int Index;       // position inside the page's annotation collection
    public string Subtype = ""; // /Highlight, /Square, /Text, /FreeText, /Ink …
    public string Contents = "";
    public string Author = "";
    public System.DateTime? Modified;
    public Rect Bounds;
    public Color? Color;
}
