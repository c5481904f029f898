/*
 * Chooses whether printing includes only the document or also its markup.
 */
namespace PdfCentral.Printing;

public enum PrintContent
{
    DocumentOnly,
    DocumentAndMarkup,
}
