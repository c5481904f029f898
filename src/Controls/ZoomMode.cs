/*
 * Lists the zoom modes: a custom level, or fit to width or page.
 */
namespace PdfCentral.Controls;

public enum ZoomMode
{
    Custom,
    FitWidth,
    FitPage,
}
