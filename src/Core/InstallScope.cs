/*
 * Lists the install scopes: portable, all users or current user only.
 */
namespace PdfCentral.Core;

public enum InstallScope
{
    Portable,
    AllUsers,
    CurrentUser,
}
