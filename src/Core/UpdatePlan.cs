/*
 * Lists the update plans: installed, portable in place, or manual download.
 */
namespace PdfCentral.Core;

public enum UpdatePlan
{
    Installed,
    PortableInPlace,
    ManualDownload,
}
