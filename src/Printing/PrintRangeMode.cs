/*
 * Lists the print page ranges: all pages, the current page, or a custom range.
 */
namespace PdfCentral.Printing;

public enum PrintRangeMode
{
    AllPages,
    CurrentPage,
    CustomRange,
}
