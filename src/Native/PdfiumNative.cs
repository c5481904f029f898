/*
 * The pdfium library that the NuGet package Docnet.Core ships for Windows, Linux and macOS, and
 * the raw PDFium functions FormFillEmit calls, which the app's other native layers (native_pdf,
 * NativeMethods, MuPdfSession) share. Those layers import the rest themselves from Lib, so that
 * each function is imported once. Here too is the one mapping between PDF user space and the page
 * as shown, which the model and the annotation writer share. Docnet initialises the library
 * (DocLib.Instance) before any of these may run.
 * PDFium's "unsigned long" is 32 bits on Windows and 64 bits elsewhere, hence CULong.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace PdfCentral.Native;

internal static class PdfiumNative
{
    public const string Lib = "pdfium";

    [DllImport(Lib)] public static extern nint FPDF_LoadPage(nint doc, int index);
    [DllImport(Lib)] public static extern void FPDF_ClosePage(nint page);
    [DllImport(Lib)] public static extern int FPDFPage_GenerateContent(nint page);
    [DllImport(Lib)] public static extern void FORM_OnAfterLoadPage(nint page, nint form);
    [DllImport(Lib)] public static extern void FORM_OnBeforeClosePage(nint page, nint form);
    [DllImport(Lib)] public static extern nint FPDFPage_GetAnnot(nint page, int index);
    [DllImport(Lib)] public static extern void FPDFPage_CloseAnnot(nint annot);
    [DllImport(Lib)] public static extern int FPDFAnnot_SetStringValue(nint annot, string key, [MarshalAs(UnmanagedType.LPWStr)] string value);
    [DllImport(Lib)] public static extern int FPDFAnnot_IsChecked(nint form, nint annot);
    [DllImport(Lib)] public static extern int FORM_OnLButtonDown(nint form, nint page, int modifiers, double x, double y);
    [DllImport(Lib)] public static extern int FORM_OnLButtonUp(nint form, nint page, int modifiers, double x, double y);
    [DllImport(Lib)] public static extern int FORM_ForceToKillFocus(nint form);
    [DllImport(Lib)] public static extern int FORM_SetFocusedAnnot(nint form, nint annot);
    [DllImport(Lib)] public static extern int FORM_SelectAllText(nint form, nint page);
    [DllImport(Lib)] public static extern void FORM_ReplaceSelection(nint form, nint page, [MarshalAs(UnmanagedType.LPWStr)] string text);
    [DllImport(Lib)] public static extern int FORM_SetIndexSelected(nint form, nint page, int index, int selected);
    /// <summary>Sets the appearance stream of a mode (0: normal); a null value removes it.</summary>
    [DllImport(Lib)] public static extern int FPDFAnnot_SetAP(nint annot, int mode, [MarshalAs(UnmanagedType.LPWStr)] string? value);

    [DllImport(Lib)] private static extern float FPDF_GetPageWidthF(nint page);
    [DllImport(Lib)] private static extern float FPDF_GetPageHeightF(nint page);
    [DllImport(Lib)] private static extern int FPDF_PageToDevice(nint page, int startX, int startY, int sizeX, int sizeY, int rotate, double pageX, double pageY, out int deviceX, out int deviceY);
    [DllImport(Lib)] private static extern int FPDF_DeviceToPage(nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int deviceX, int deviceY, out double pageX, out double pageY);

    /// <summary>Device units per point in the mapping, so that PDFium's whole device units keep fractions of a point.</summary>
    private const int DevicePerPoint = 100;

    /// <summary>
    /// A point in PDF user space (y up) as the page is shown, the space Docnet gives text in:
    /// /Rotate applied, in points from the top-left corner of the crop box, y down.
    /// </summary>
    public static (double X, double Y) ToShown(nint page, double x, double y)
    {
        FPDF_PageToDevice(page, 0, 0, Device(FPDF_GetPageWidthF(page)), Device(FPDF_GetPageHeightF(page)), 0, x, y, out int dx, out int dy);
        return (dx / (double)DevicePerPoint, dy / (double)DevicePerPoint);
    }

    /// <summary>A point on the page as shown, back in PDF user space.</summary>
    public static (double X, double Y) ToUser(nint page, double x, double y)
    {
        FPDF_DeviceToPage(page, 0, 0, Device(FPDF_GetPageWidthF(page)), Device(FPDF_GetPageHeightF(page)), 0,
                          Device(x), Device(y), out double ux, out double uy);
        return (ux, uy);
    }

    /// <summary>The height of the page as shown, in points.</summary>
    public static double ShownHeight(nint page) => FPDF_GetPageHeightF(page);

    private static int Device(double pts) => (int)Math.Round(pts * DevicePerPoint);

    /// <summary>
    /// Reads a string through one of PDFium's getters that are called once with no buffer for the
    /// size in bytes, then again to fill it: Encoding.Unicode for UTF-16 values, Encoding.UTF8 for
    /// byte strings. A missing value gives "".
    /// </summary>
    public static string Text(Func<byte[]?, CULong, CULong> get, Encoding encoding)
    {
        int size = (int)get(null, default).Value;
        if (size <= 0) return "";
        var buffer = new byte[size];
        size = Math.Min(size, (int)get(buffer, new CULong((uint)size)).Value);
        return encoding.GetString(buffer, 0, size).TrimEnd('\0');
    }
}
