/*
 * Collects what the properties view shows for one file and formats it for display. ForFile fills
 * only the name, size and modification time from the file system; the other fields keep their
 * defaults until other code fills them. The Allow properties each read a single bit of the
 * permission value, counted from 1. An unencrypted document or an all-ones value allows
 * everything. DescribePageSize converts points to millimetres and inches and names common papers
 * within 2 mm.
 */
using System;
using System.IO;

namespace PdfCentral.Core;

/// <summary>The properties shown for an open file: what it is, when it was made, and what its security settings allow.</summary>
public sealed class PdfDocumentInfo
{
    public string FilePath = "";
    public string FileName = "";

    // Document information dictionary
    public string Title = "";
    public string Author = "";
    public string Subject = "";
    public string Keywords = "";
    public string Creator = "";
    public string Producer = "";
    public string PdfVersion = "";

    // File system
    public long FileSizeBytes;
    public DateTime? FileModified;

    // First page
    public string PageSizeSummary = "";

    public DateTime? Created;
    public DateTime? Modified;
    public int PageCount;
    public bool Tagged;

    // Security
    public int SecurityRevision = -1;
    public bool Encrypted;
    /// <summary>
    /// All bits set by default, which Has reads as full permission.
    /// </summary>
    public uint Permissions = 0xFFFFFFFF;

    public bool AllowPrint => Has(3);
    public bool AllowModify => Has(4);
    public bool AllowCopy => Has(5);
    public bool AllowAnnotate => Has(6);
    public bool AllowFillForms => Has(9);
    public bool AllowAccessibility => Has(10);
    public bool AllowAssemble => Has(11);
    public bool AllowPrintHighQuality => Has(12);

    private bool Has(int bit)
    {
        // Unencrypted documents always allow everything, regardless of the P value.
        if (!Encrypted || Permissions == 0xFFFFFFFF) return true;
        // Bit numbers are 1-based: for an encrypted file with Permissions 0xFFFFFFF0, bit 3 (mask
        // 4) is clear so printing is denied, while bit 5 (mask 16) is set so copying is allowed.
        return (Permissions & (1u << (bit - 1))) != 0;
    }

    /// <summary>Based on <see cref="Encrypted"/> rather than the -1 sentinel, so an unencrypted file never
    /// shows a revision number.</summary>
    public string SecuritySummary => Encrypted
        ? $"Password security, revision {SecurityRevision}"
        : "None (the document is not encrypted)";

    public string SizeSummary
    {
        get
        {
            double b = FileSizeBytes;
            // Below 1024 bytes the exact count is shown; above that, KB with one decimal, then MB
            // with two, each followed by the full byte count. For example, 1536 bytes shows as 1.5
            // KB.
            if (b < 1024) return $"{FileSizeBytes} bytes";
            if (b < 1024.0 * 1024) return $"{b / 1024:0.#} KB ({FileSizeBytes:N0} bytes)";
            return $"{b / (1024.0 * 1024):0.##} MB ({FileSizeBytes:N0} bytes)";
        }
    }

    /// <summary>Page size given in PDF points, shown in millimetres and inches, with the paper name added when the
    /// size matches a known paper in either orientation.</summary>
    public static string DescribePageSize(double widthPts, double heightPts)
    {
        // One point is 1/72 inch and an inch is 25.4 mm, so 595 x 842 points comes to about 210 x
        // 297 mm.
        double wMillimetres = widthPts * 25.4 / 72.0;
        double hMillimetres = heightPts * 25.4 / 72.0;
        double wInches = widthPts / 72.0;
        double hInches = heightPts / 72.0;

        // Tried as given and then swapped, so a landscape page still gets its paper name.
        string? paper = PaperName(wMillimetres, hMillimetres) ?? PaperName(hMillimetres, wMillimetres);

        var basic = $"{wMillimetres:0} x {hMillimetres:0} mm ({wInches:0.##} x {hInches:0.##} in)";
        return paper != null ? basic + ", " + paper : basic;
    }

    private static string? PaperName(double w, double h)
    {
        var sizes = new (string name, double w, double h)[]
        {
            ("A0", 841, 1189), ("A1", 594, 841), ("A2", 420, 594), ("A3", 297, 420),
            ("A4", 210, 297), ("A5", 148, 210), ("A6", 105, 148),
            ("Letter", 216, 279), ("Legal", 216, 356), ("Tabloid", 279, 432)
        };
        // The first entry within 2 mm on both sides wins.
        foreach (var s in sizes)
            if (Math.Abs(w - s.w) <= 2 && Math.Abs(h - s.h) <= 2)
                return s.name;
        return null;
    }

    public static PdfDocumentInfo ForFile(string path)
    {
        var info = new PdfDocumentInfo { FilePath = path, FileName = Path.GetFileName(path) };
        // A missing or unreadable file leaves size 0 and no modification time instead of throwing.
        try
        {
            var fi = new FileInfo(path);
            if (fi.Exists)
            {
                info.FileSizeBytes = fi.Length;
                info.FileModified = fi.LastWriteTime;
            }
        }
        catch { }
        return info;
    }
}
