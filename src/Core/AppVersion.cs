namespace PdfCentral.Core;

public enum InstallScope
{
    Portable,
    AllUsers,
    CurrentUser,
}

public enum UpdatePlan
{
    Installed,
    PortableInPlace,
    ManualDownload,
}
