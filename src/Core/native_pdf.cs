/*
 * PdfDocumentModel's view of PDFium: documents, pages, annotations, form fields, the outline,
 * links, metadata and signatures, under the short names the model calls. Functions that
 * FormFillEmit also calls are reached through PdfiumNative; the rest are imported here. Strings
 * come back as "" when missing. Every call must run on the PdfWorkQueue thread.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using static PdfCentral.Native.PdfiumNative;

namespace PdfCentral.Core;

/// <summary>
/// Binds PDFium's C functions to the short lowercase names the model calls, either as DllImport
/// declarations with an EntryPoint alias or as one-line wrappers over functions that PdfiumNative
/// already imports. A document handle from load feeds the page, form, outline, link, metadata and
/// signature calls, and the handles those return feed the rest. Every string getter passes Text a
/// lambda over its native getter, plus the encoding that getter writes: UTF-16LE for most, UTF-8
/// for action URIs. save gathers the blocks PDFium writes through a callback into memory, and
/// form_info_new builds the unmanaged struct that form_init needs.
/// </summary>
internal static class native_pdf
{
    /// <summary>PDFium's FS_RECTF (left, top, right, bottom, y up) as two corners (x0, y0) and (x1, y1).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Corners { public float X0, Y0, X1, Y1; }

    /// <summary>
    /// Mirrors FPDF_FILEWRITE: PDFium reads Version, which must be 1, and calls WriteBlock once for
    /// each chunk of output.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileWrite { public int Version; public nint WriteBlock; }

    /// <summary>
    /// size is C unsigned long, so CULong keeps it 32-bit on Windows and 64-bit on 64-bit Unix. A
    /// nonzero return tells PDFium the block was written.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int WriteBlock(nint self, nint data, CULong size);

    // Documents
    [DllImport(Lib, EntryPoint = "FPDF_LoadMemDocument")] public static extern nint load(nint data, int size, string? password);
    /// <summary>
    /// FPDF_LoadMemDocument reads the caller's buffer without copying it, so the memory passed to
    /// load must stay valid until close.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDF_CloseDocument")] public static extern void close(nint doc);
    [DllImport(Lib)] private static extern int FPDF_SaveAsCopy(nint doc, ref FileWrite writer, CULong flags);
    /// <summary>
    /// Returns the byte length of the UTF-16LE value including its terminator; a null buffer only
    /// asks for that length.
    /// </summary>
    [DllImport(Lib)] private static extern CULong FPDF_GetMetaText(nint doc, string tag, byte[]? buffer, CULong length);
    /// <summary>
    /// Gives the version as a number, e.g. 17 for PDF 1.7, and false when it cannot be determined.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDF_GetFileVersion")] public static extern bool file_version(nint doc, out int version);
    /// <summary>
    /// Returns -1 when the document is not encrypted.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDF_GetSecurityHandlerRevision")] public static extern int security_revision(nint doc);
    [DllImport(Lib, EntryPoint = "FPDF_GetDocPermissions")] public static extern uint permissions(nint doc);
    [DllImport(Lib, EntryPoint = "FPDF_GetSignatureCount")] public static extern int sig_count(nint doc);
    /// <summary>
    /// index runs from 0 to sig_count - 1; the returned handle belongs to the document and is never
    /// freed on its own.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDF_GetSignatureObject")] public static extern nint sig_at(nint doc, int index);

    /// <summary>
    /// tag is an Info dictionary key such as "Title", "Author" or "Producer".
    /// </summary>
    public static string meta(nint doc, string tag) => Text((b, n) => FPDF_GetMetaText(doc, tag, b, n), Encoding.Unicode);

    /// <summary>The document as PDFium writes it: flags 1 saves incrementally, 2 rewrites the whole file; null on failure.</summary>
    public static byte[]? save(nint doc, uint flags)
    {
        using var output = new MemoryStream();
        // Each call appends one block to output, so the blocks join up into the file in the order
        // PDFium writes them.
        WriteBlock write = (_, data, size) =>
        {
            // data points into PDFium's memory, so the block is copied out before the callback
            // returns.
            var block = new byte[(int)size.Value];
            Marshal.Copy(data, block, 0, block.Length);
            output.Write(block);
            return 1;
        };
        // A function pointer does not keep its delegate reachable.
        var writer = new FileWrite { Version = 1, WriteBlock = Marshal.GetFunctionPointerForDelegate(write) };
        bool ok = FPDF_SaveAsCopy(doc, ref writer, new CULong(flags)) != 0;
        // Keeps write from being collected while FPDF_SaveAsCopy may still call through the
        // pointer.
        GC.KeepAlive(write);
        return ok ? output.ToArray() : null;
    }

    // Pages and annotations
    public static nint load_page(nint doc, int index) => FPDF_LoadPage(doc, index);
    /// <summary>
    /// With a form environment open, call form_close_page on the page before freeing it.
    /// </summary>
    public static void page_free(nint page) => FPDF_ClosePage(page);
    [DllImport(Lib, EntryPoint = "FPDFPage_GetRotation")] public static extern int page_rotation(nint page);
    [DllImport(Lib, EntryPoint = "FPDFPage_GetAnnotCount")] public static extern int page_annot_count(nint page);
    public static nint page_annot_at(nint page, int index) => FPDFPage_GetAnnot(page, index);
    /// <summary>
    /// Each handle from page_annot_at is closed here once it is no longer used.
    /// </summary>
    public static void page_annot_free(nint annot) => FPDFPage_CloseAnnot(annot);
    [DllImport(Lib, EntryPoint = "FPDFAnnot_GetSubtype")] public static extern int annot_subtype(nint annot);
    /// <summary>
    /// key is an annotation dictionary key such as "Contents" or "T".
    /// </summary>
    [DllImport(Lib)] private static extern CULong FPDFAnnot_GetStringValue(nint annot, string key, byte[]? buffer, CULong length);
    public static string annot_string(nint annot, string key) => Text((b, n) => FPDFAnnot_GetStringValue(annot, key, b, n), Encoding.Unicode);
    /// <summary>
    /// type 0 asks for the colour and 1 for the interior colour; the result is nonzero when a
    /// colour was found.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDFAnnot_GetColor")] public static extern int annot_color(nint annot, int type, out uint r, out uint g, out uint b, out uint a);

    [DllImport(Lib, EntryPoint = "FPDFAnnot_GetRect")] public static extern int annot_rect(nint annot, out Corners rect);

    // Forms
    /// <summary>
    /// A zeroed FPDF_FORMFILLINFO (version 1, no callbacks) in unmanaged memory; the caller frees
    /// it with Marshal.FreeHGlobal after the form environment made from it has exited.
    /// </summary>
    public static nint form_info_new()
    {
        const int size = 256; // larger than the version-1 struct on any platform
        nint info = Marshal.AllocHGlobal(size);
        // Zero-filling leaves every callback pointer null, so PDFium calls none of them.
        Marshal.Copy(new byte[size], 0, info, size);
        // The first field of FPDF_FORMFILLINFO is its version.
        Marshal.WriteInt32(info, 1);
        return info;
    }

    /// <summary>
    /// The struct at formInfo must stay allocated until form_exit has run on the handle returned
    /// here.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDFDOC_InitFormFillEnvironment")] public static extern nint form_init(nint doc, nint formInfo);
    [DllImport(Lib, EntryPoint = "FPDFDOC_ExitFormFillEnvironment")] public static extern void form_exit(nint form);
    /// <summary>
    /// Call after load_page so the page's form widgets are set up before any field is read.
    /// </summary>
    public static void form_prepare(nint page, nint form) => FORM_OnAfterLoadPage(page, form);
    public static void form_close_page(nint page, nint form) => FORM_OnBeforeClosePage(page, form);
    [DllImport(Lib, EntryPoint = "FPDFAnnot_GetFormFieldType")] public static extern int field_type(nint form, nint annot);
    [DllImport(Lib, EntryPoint = "FPDFAnnot_GetFormFieldFlags")] public static extern int field_flags(nint form, nint annot);
    [DllImport(Lib, EntryPoint = "FPDFAnnot_GetFormControlIndex")] public static extern int field_control(nint form, nint annot);
    [DllImport(Lib, EntryPoint = "FPDFAnnot_GetOptionCount")] public static extern int field_option_count(nint form, nint annot);
    [DllImport(Lib)] private static extern CULong FPDFAnnot_GetFormFieldName(nint form, nint annot, byte[]? buffer, CULong length);
    [DllImport(Lib)] private static extern CULong FPDFAnnot_GetFormFieldValue(nint form, nint annot, byte[]? buffer, CULong length);
    [DllImport(Lib)] private static extern CULong FPDFAnnot_GetFormFieldExportValue(nint form, nint annot, byte[]? buffer, CULong length);
    /// <summary>
    /// index runs from 0 to field_option_count - 1.
    /// </summary>
    [DllImport(Lib)] private static extern CULong FPDFAnnot_GetOptionLabel(nint form, nint annot, int index, byte[]? buffer, CULong length);
    public static string field_name(nint form, nint annot) => Text((b, n) => FPDFAnnot_GetFormFieldName(form, annot, b, n), Encoding.Unicode);
    public static string field_value(nint form, nint annot) => Text((b, n) => FPDFAnnot_GetFormFieldValue(form, annot, b, n), Encoding.Unicode);
    public static string field_export(nint form, nint annot) => Text((b, n) => FPDFAnnot_GetFormFieldExportValue(form, annot, b, n), Encoding.Unicode);
    public static string field_option(nint form, nint annot, int index) => Text((b, n) => FPDFAnnot_GetOptionLabel(form, annot, index, b, n), Encoding.Unicode);

    // Outline, links and actions
    [DllImport(Lib, EntryPoint = "FPDFBookmark_GetFirstChild")] public static extern nint outline_child(nint doc, nint bookmark);
    /// <summary>
    /// Passing 0 as bookmark to outline_child gives the first top-level entry; both functions
    /// return 0 when there are no more entries.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDFBookmark_GetNextSibling")] public static extern nint outline_next(nint doc, nint bookmark);
    [DllImport(Lib)] private static extern CULong FPDFBookmark_GetTitle(nint bookmark, byte[]? buffer, CULong length);
    public static string outline_title(nint bookmark) => Text((b, n) => FPDFBookmark_GetTitle(bookmark, b, n), Encoding.Unicode);
    [DllImport(Lib, EntryPoint = "FPDFBookmark_GetDest")] public static extern nint outline_dest(nint doc, nint bookmark);
    [DllImport(Lib, EntryPoint = "FPDFBookmark_GetAction")] public static extern nint outline_action(nint bookmark);
    /// <summary>
    /// 1 is go-to, 2 remote go-to, 3 URI, 4 launch, and 0 an unsupported action.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDFAction_GetType")] public static extern uint act_type(nint action);
    [DllImport(Lib, EntryPoint = "FPDFAction_GetDest")] public static extern nint act_dest(nint doc, nint action);
    [DllImport(Lib)] private static extern CULong FPDFAction_GetURIPath(nint doc, nint action, byte[]? buffer, CULong length);
    public static string act_uri(nint doc, nint action) => Text((b, n) => FPDFAction_GetURIPath(doc, action, b, n), Encoding.UTF8);
    /// <summary>
    /// Zero-based page index, or -1 when the destination names no page.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDFDest_GetDestPageIndex")] public static extern int dest_index(nint doc, nint dest);
    [DllImport(Lib, EntryPoint = "FPDFDest_GetLocationInPage")]
    public static extern int dest_location(nint dest, out int hasX, out int hasY, out int hasZoom, out float x, out float y, out float zoom);
    /// <summary>
    /// position starts at 0 and each call advances it; a zero return means there are no more links.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDFLink_Enumerate")] public static extern int link_enum(nint page, ref int position, out nint link);
    [DllImport(Lib, EntryPoint = "FPDFLink_GetAnnotRect")] public static extern int link_rect(nint link, out Corners rect);
    [DllImport(Lib, EntryPoint = "FPDFLink_GetDest")] public static extern nint link_dest(nint doc, nint link);
    [DllImport(Lib, EntryPoint = "FPDFLink_GetAction")] public static extern nint link_action(nint link);
}
