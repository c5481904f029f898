/*
 * Lists print orientation choices: automatic, portrait or landscape.
 */
namespace PdfCentral.Printing;

public enum PrintOrientation
{
    Auto,
    Portrait,
    Landscape,
}
