namespace PdfCentral.Core;

public enum SignatureStatus
{
    Valid,
    Warning,
    Invalid,
    Unknown,
}
