/*
 * The PDFium calls PdfAnnotationWriter makes to add annotations to an open document: pages,
 * annotation creation and properties, quads and ink strokes, and text objects drawn into an
 * annotation's appearance. The structs match PDFium's FS_POINTF, FS_QUADPOINTSF and FS_RECTF.
 * Functions that other layers share are reached through PdfiumNative.
 */
using System.Runtime.InteropServices;
using static PdfCentral.Native.PdfiumNative;

namespace PdfCentral.MuPdf;

internal static class MuPdfSession
{
    [StructLayout(LayoutKind.Sequential)]
    public struct PdfPoint { public float x, y; }

    /// <summary>Upper-left, upper-right, lower-left and lower-right corners, y up.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PdfQuad { public float ul_x, ul_y, ur_x, ur_y, ll_x, ll_y, lr_x, lr_y; }

    /// <summary>Left (x0), top (y0), right (x1) and bottom (y1), y up.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PdfRect { public float x0, y0, x1, y1; }

    private const int RenderAnnotations = 0x01; // FPDF_ANNOT

    [DllImport(Lib)] private static extern nint FPDFBitmap_Create(int width, int height, int alpha);
    [DllImport(Lib)] private static extern void FPDFBitmap_Destroy(nint bitmap);
    [DllImport(Lib)] private static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int x, int y, int width, int height, int rotate, int flags);
    [DllImport(Lib, EntryPoint = "FPDFPage_CreateAnnot")] public static extern nint CreateAnnotation(nint page, int subtype);
    [DllImport(Lib, EntryPoint = "FPDFAnnot_SetColor")] public static extern int SetAnnotationColor(nint annot, int type, uint r, uint g, uint b, uint a);
    [DllImport(Lib, EntryPoint = "FPDFAnnot_SetBorder")] public static extern int SetBorder(nint annot, float horizontalRadius, float verticalRadius, float width);
    [DllImport(Lib, EntryPoint = "FPDFAnnot_SetFlags")] public static extern int SetFlags(nint annot, int flags);
    [DllImport(Lib, EntryPoint = "FPDFAnnot_SetRect")] public static extern int SetRect(nint annot, ref PdfRect rect);
    [DllImport(Lib, EntryPoint = "FPDFAnnot_AppendAttachmentPoints")] public static extern int AppendQuad(nint annot, ref PdfQuad quad);
    [DllImport(Lib, EntryPoint = "FPDFAnnot_AddInkStroke")] public static extern int AddInkStroke(nint annot, PdfPoint[] points, nuint count);

    [DllImport(Lib, EntryPoint = "FPDFPageObj_NewTextObj")] public static extern nint NewTextObject(nint doc, string font, float size);
    [DllImport(Lib, EntryPoint = "FPDFText_SetText")] public static extern int SetText(nint textObject, [MarshalAs(UnmanagedType.LPWStr)] string text);
    [DllImport(Lib, EntryPoint = "FPDFPageObj_SetFillColor")] public static extern int SetFillColor(nint obj, uint r, uint g, uint b, uint a);
    [DllImport(Lib, EntryPoint = "FPDFPageObj_Transform")] public static extern void Transform(nint obj, double a, double b, double c, double d, double e, double f);
    [DllImport(Lib, EntryPoint = "FPDFAnnot_AppendObject")] public static extern int AppendObject(nint annot, nint obj);
    [DllImport(Lib, EntryPoint = "FPDFPageObj_Destroy")] public static extern void DestroyObject(nint obj);

    public static nint LoadPage(nint doc, int index) => FPDF_LoadPage(doc, index);
    public static void ClosePage(nint page) => FPDF_ClosePage(page);
    public static void CloseAnnotation(nint annot) => FPDFPage_CloseAnnot(annot);
    public static int SetAnnotationString(nint annot, string key, string value) => FPDFAnnot_SetStringValue(annot, key, value);

    /// <summary>Writes the page's changed objects back into its content stream.</summary>
    public static void CommitPage(nint page) => FPDFPage_GenerateContent(page);

    /// <summary>
    /// Draws the page once, annotations included, into a 1 x 1 bitmap: PDFium then builds the
    /// page's annotation list and gives each new annotation that has none its appearance stream,
    /// which is saved with the file so other readers show the markup as drawn here.
    /// </summary>
    public static void RefreshPage(nint page)
    {
        nint bitmap = FPDFBitmap_Create(1, 1, 1);
        if (bitmap == IntPtr.Zero) return;
        try { FPDF_RenderPageBitmap(bitmap, page, 0, 0, 1, 1, 0, RenderAnnotations); }
        finally { FPDFBitmap_Destroy(bitmap); }
    }
}
