/*
 * Lists the print scaling modes: none, fit, reduce to margins, or custom.
 */
namespace PdfCentral.Printing;

public enum PrintScaleMode
{
    None,
    FitToMargins,
    ReduceToMargins,
    Custom,
}
