/*
 * What PdfSignatureValidator reads from a PDFium signature object: its /SubFilter, /Reason, /M
 * time, /DocMDP permission, the raw /Contents bytes and the /ByteRange numbers. Missing values come
 * back as "", 0 or empty arrays.
 */
using System.Runtime.InteropServices;
using System.Text;
using static PdfCentral.Native.PdfiumNative;

namespace PdfCentral.Core;

/// <summary>
/// Wraps PDFium signature-object exports as managed strings, byte arrays and numbers for signature
/// validation.
/// </summary>
internal static class NativeMethods
{
    [DllImport(Lib)] private static extern CULong FPDFSignatureObj_GetSubFilter(nint signature, byte[]? buffer, CULong length);
    [DllImport(Lib)] private static extern CULong FPDFSignatureObj_GetReason(nint signature, byte[]? buffer, CULong length);
    [DllImport(Lib)] private static extern CULong FPDFSignatureObj_GetTime(nint signature, byte[]? buffer, CULong length);
    [DllImport(Lib)] private static extern CULong FPDFSignatureObj_GetContents(nint signature, byte[]? buffer, CULong length);
    [DllImport(Lib)] private static extern CULong FPDFSignatureObj_GetByteRange(nint signature, int[]? buffer, CULong length);
    [DllImport(Lib, EntryPoint = "FPDFSignatureObj_GetDocMDPPermission")] public static extern uint Sig_GetDocMdpPermission(nint signature);

    /// <summary>
    /// SubFilter and time are decoded as ASCII, while the reason is decoded as UTF-16
    /// (Encoding.Unicode).
    /// </summary>
    public static string Sig_GetSubFilter(nint signature) => Text((b, n) => FPDFSignatureObj_GetSubFilter(signature, b, n), Encoding.ASCII);
    public static string Sig_GetReason(nint signature) => Text((b, n) => FPDFSignatureObj_GetReason(signature, b, n), Encoding.Unicode);
    public static string Sig_GetSignTime(nint signature) => Text((b, n) => FPDFSignatureObj_GetTime(signature, b, n), Encoding.ASCII);

    public static byte[] Sig_GetContents(nint signature)
    {
        // The first call passes a null buffer and zero length to get the required size, and the
        // second call fills the array allocated from it. A zero size yields an empty array.
        var bytes = new byte[(int)FPDFSignatureObj_GetContents(signature, null, default).Value];
        FPDFSignatureObj_GetContents(signature, bytes, new CULong((uint)bytes.Length));
        return bytes;
    }

    public static int[] Sig_GetByteRange(nint signature)
    {
        // The returned value is used as the count of ints, so a usual ByteRange of two
        // offset/length pairs gives four elements. The array is then filled by a second call.
        var range = new int[(int)FPDFSignatureObj_GetByteRange(signature, null, default).Value];
        FPDFSignatureObj_GetByteRange(signature, range, new CULong((uint)range.Length));
        return range;
    }
}
