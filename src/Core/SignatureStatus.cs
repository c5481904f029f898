/*
 * Lists signature check results: valid, warning, invalid or not known.
 */
namespace PdfCentral.Core;

public enum SignatureStatus
{
    Valid,
    Warning,
    Invalid,
    Unknown,
}
