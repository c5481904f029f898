/*
 * The pdfium library that the NuGet package Docnet.Core ships for Windows, Linux and macOS, and
 * the raw PDFium functions FormFillEmit calls. The app's other native layers (native_pdf,
 * NativeMethods, MuPdfSession) import the rest themselves from Lib, so that each function is
 * imported once. Docnet initialises the library (DocLib.Instance) before any of these may run.
 * PDFium's "unsigned long" is 32 bits on Windows and 64 bits elsewhere, hence CULong.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace PdfCentral.Native;

internal static class PdfiumNative
{
    public const string Lib = "pdfium";

    /// <summary>A rectangle in PDF points, y up, in PDFium's field order.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FS_RECTF { public float left, top, right, bottom; }

    [DllImport(Lib)] public static extern nint FPDF_LoadPage(nint doc, int index);
    [DllImport(Lib)] public static extern void FPDF_ClosePage(nint page);
    [DllImport(Lib)] public static extern float FPDF_GetPageHeightF(nint page);
    [DllImport(Lib)] public static extern int FPDFPage_GenerateContent(nint page);
    [DllImport(Lib)] public static extern void FORM_OnAfterLoadPage(nint page, nint form);
    [DllImport(Lib)] public static extern void FORM_OnBeforeClosePage(nint page, nint form);
    [DllImport(Lib)] public static extern nint FPDFPage_GetAnnot(nint page, int index);
    [DllImport(Lib)] public static extern void FPDFPage_CloseAnnot(nint annot);
    [DllImport(Lib)] public static extern int FPDFAnnot_SetStringValue(nint annot, string key, [MarshalAs(UnmanagedType.LPWStr)] string value);
    [DllImport(Lib)] public static extern int FPDFAnnot_GetRect(nint annot, out FS_RECTF rect);
    [DllImport(Lib)] public static extern int FPDFAnnot_GetObjectCount(nint annot);
    [DllImport(Lib)] public static extern int FPDFAnnot_RemoveObject(nint annot, int index);
    [DllImport(Lib)] public static extern int FPDFAnnot_AppendObject(nint annot, nint obj);
    [DllImport(Lib)] public static extern nint FPDFPageObj_NewTextObj(nint doc, string font, float size);
    [DllImport(Lib)] public static extern int FPDFText_SetText(nint textObj, [MarshalAs(UnmanagedType.LPWStr)] string text);
    [DllImport(Lib)] public static extern int FPDFPageObj_SetFillColor(nint obj, uint r, uint g, uint b, uint a);
    [DllImport(Lib)] public static extern void FPDFPageObj_Transform(nint obj, double a, double b, double c, double d, double e, double f);
    [DllImport(Lib)] public static extern void FPDFPageObj_Destroy(nint obj);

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
