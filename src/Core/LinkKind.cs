/*
 * Lists the two link kinds: a page destination or a URI.
 */
namespace PdfCentral.Core;

public enum LinkKind
{
    PageDest,
    Uri,
}
