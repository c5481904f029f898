/*
 * Lists the print subsets: all pages, odd pages only or even pages only.
 */
namespace PdfCentral.Printing;

public enum PrintSubset
{
    All,
    OddOnly,
    EvenOnly,
}
