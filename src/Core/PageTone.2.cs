/*
 * Lists the page display tones: normal, night or sepia.
 */
namespace PdfCentral.Core;

public enum PageTone
{
    Normal,
    Night,
    Sepia,
}
