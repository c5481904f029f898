/*
 * Builds small signed PDFs in memory and checks what the signature validator reports for them. The
 * cases are an intact single signature, a timestamp from an unknown authority, a flipped byte
 * inside the signed range, and a second signature appended as an incremental update. Sign writes
 * the objects, the xref and the trailer, patches /ByteRange in place, and signs every byte outside
 * the /Contents hex string as detached CMS with a fresh self-signed RSA key. Validate pins the
 * bytes and opens them through native_pdf. It validates each signature in turn and only then
 * resolves revisions across the whole list. A separate test feeds hand-written PDF text to the
 * dictionary scanner.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Docnet.Core;
using PdfCentral.Core;
using Xunit;

namespace PdfCentral.Tests;

public class SignatureTests
{
    /// <summary>
    /// A fixed local time stored as the CMS signing-time attribute, so SignedTimeLocal can be
    /// compared exactly.
    /// </summary>
    private static readonly DateTime SignedAt = new(2026, 3, 4, 5, 6, 7, DateTimeKind.Local);

    [Fact]
    public void ASignedFileIsFoundIntactWithItsSignerReasonAndTime()
    {
        var sig = Validate(SignedPdf()).Single();

        Assert.True(sig.ContentIntact);
        Assert.True(sig.CoversWholeDocument);
        Assert.Equal("Test Signer", sig.SignerName);
        Assert.Equal("Approval", sig.FieldName);
        Assert.Equal("Checked by test", sig.Reason);
        Assert.Equal("Lab", sig.Location);
        Assert.Equal("Adobe.PPKLite", sig.Filter);
        Assert.Equal(SignedAt, sig.SignedTimeLocal);
        // A self-signed certificate is no trusted identity.
        Assert.Equal(SignatureStatus.Warning, sig.Status);
    }

    [Fact]
    public void ATimestampFromAnUntrustedAuthorityDoesNotMoveTheValidationTime()
    {
        // The signer's certificate expired two years ago; the token claims a time within its validity.
        var sig = Validate(SignedPdf(stampedAt: DateTimeOffset.Now.AddYears(-3))).Single();

        Assert.True(sig.HasTimestamp);
        Assert.Equal("Test TSA", sig.TimestampAuthority);
        Assert.False(sig.TimestampVerified);
        // With the timestamp unverified, the signer check is expected to judge the certificate at
        // the current time, after it has expired, so this summary row is not Ok.
        Assert.False(sig.SignerInfoSummary()[1].Ok);
    }

    [Fact]
    public void OneChangedByteInsideTheSignedRangeMakesItInvalid()
    {
        var pdf = SignedPdf();
        // IndexOf starts at offset 1 to skip the '%' of "%PDF", so it finds the second line's '%'.
        // The byte after it lies in the first signed range, which starts at 0.
        pdf[Array.IndexOf(pdf, (byte)'%', 1) + 1] ^= 1; // the binary-marker comment on line 2

        var sig = Validate(pdf).Single();

        Assert.False(sig.ContentIntact);
        Assert.Equal(SignatureStatus.Invalid, sig.Status);
    }

    [Fact]
    public void ALaterSignedRevisionIsMarkedOnTheEarlierSignature()
    {
        var first = SignedPdf();
        // The appended revision ends after the first signature's byte range. The older signature
        // therefore stays intact but no longer covers the whole file.
        var sigs = Validate(AppendSignedRevision(first));

        Assert.Equal(2, sigs.Length);
        var (older, newer) = (sigs.Single(s => s.FieldName == "Approval"), sigs.Single(s => s.FieldName == "Second"));
        Assert.True(older.ContentIntact);
        Assert.False(older.CoversWholeDocument);
        // Revisions are expected to be counted from 1, so the first signature is revision 1 of 2.
        Assert.Equal((1, 2), (older.RevisionIndex, older.RevisionCount));
        Assert.True(older.LaterRevisionsSigned);
        Assert.True(newer.CoversWholeDocument);
        Assert.False(newer.LaterRevisionsSigned);
    }

    [Fact]
    public void TheDictionaryScannerReadsNestedEscapedAndUnicodeEntries()
    {
        string text = "%PDF-1.7\n3 0 obj\n<< /FT /Sig /T (Field A) /V 7 0 R >>\nendobj\n" +
            "7 0 obj\n<< /Type /Sig /Name <FEFF004A00F6> /Reason (a \\(b\\) c\\101) /Location (Lab#1)\n" +
            "/Prop_Build << /Filter << /Name /Adobe.PPKLite >> /App << /Name /Signer#20App /REx (2.1) >> >>\n" +
            "/Reference [ << /TransformMethod /DocMDP >> ] /ByteRange [0 0 0 0] /Contents <0000> >>\nendobj\n";
        // gap is the offset of the '<' opening "<0000>", and gap + 6 is just past its '>'. The
        // four ints mimic a /ByteRange that lets the scanner locate the dictionary by its Contents
        // position.
        int gap = text.IndexOf("/Contents <", StringComparison.Ordinal) + "/Contents ".Length;

        var found = SignatureDictScanner.FindByContents(Encoding.Latin1.GetBytes(text), new[] { 0, gap, gap + 6, text.Length - gap - 6 });

        // The hex /Name begins with the UTF-16BE byte order mark. In /Reason, the escaped
        // parentheses and the octal escape \101 become literal characters. In the literal
        // /Location string, "#1" is kept as written.
        Assert.Equal(("Field A", "Jö", "a (b) cA", "Lab#1"), (found.FieldName, found.Name, found.Reason, found.Location));
        // The only /Filter sits inside /Prop_Build, so the signature's own Filter is expected to
        // be empty. In the name /Signer#20App, the #20 escape becomes a space.
        Assert.Equal(("", "Signer App", "2.1"), (found.Filter, found.Producer, found.ProducerVersion));
        Assert.True(found.HasDocMdp);
        // A range that does not point at any /Contents is expected to find nothing and give empty
        // strings, not null.
        Assert.Equal("", SignatureDictScanner.FindByContents(Encoding.Latin1.GetBytes(text), new[] { 0, 5, 9, 1 }).Name);
    }

    /// <summary>Opens the file through the PDFium layer and validates each signature as the document model does.</summary>
    private static PdfSignature[] Validate(byte[] pdf)
    {
        // Reading DocLib.Instance makes Docnet initialise pdfium before native_pdf is called.
        _ = DocLib.Instance;
        // The array is pinned so the address handed to native code stays valid until the document
        // is closed. The handle is freed only after close, in the finally block.
        var pin = GCHandle.Alloc(pdf, GCHandleType.Pinned);
        nint doc = native_pdf.load(pin.AddrOfPinnedObject(), pdf.Length, null);
        try
        {
            Assert.NotEqual(0, doc);
            var found = new List<PdfSignature>();
            for (int i = 0; i < native_pdf.sig_count(doc); i++)
                found.Add(PdfSignatureValidator.Validate(native_pdf.sig_at(doc, i), pdf, found.Count));
            // Revisions are resolved only after all signatures are validated, because marking
            // later signed revisions needs the whole list.
            PdfSignatureValidator.ResolveRevisions(found);
            return found.ToArray();
        }
        finally
        {
            native_pdf.close(doc);
            pin.Free();
        }
    }

    private static byte[] SignedPdf(DateTimeOffset? stampedAt = null)
    {
        // These become objects 1 to 5. The signature dictionary comes last because Sign patches
        // the last "/Contents <" in the text.
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [4 0 R] /SigFlags 3 >> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Annots [4 0 R] >>",
            "<< /Type /Annot /Subtype /Widget /FT /Sig /T (Approval) /Rect [10 10 90 40] /V 5 0 R /P 3 0 R /F 4 >>",
            SigDict("Test Signer", "Checked by test"),
        };
        // previousXref is null, so this is a first xref section; the header's second line is the
        // binary-marker comment.
        return Sign(Encoding.Latin1.GetBytes("%PDF-1.7\n%\xE2\xE3\xCF\xD3\n"), objects, 1, null, stampedAt);
    }

    private static byte[] AppendSignedRevision(byte[] pdf)
    {
        // Null entries keep objects 2, 4 and 5 from the first revision. The catalog and page are
        // rewritten to list the new widget 6, whose value is the new signature dictionary 7.
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [4 0 R 6 0 R] /SigFlags 3 >> >>",
            null,
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Annots [4 0 R 6 0 R] >>",
            null, null,
            "<< /Type /Annot /Subtype /Widget /FT /Sig /T (Second) /Rect [10 50 90 80] /V 7 0 R /P 3 0 R /F 4 >>",
            SigDict("Second Signer", "Later"),
        };
        // The previous startxref offset becomes the trailer's /Prev, which chains the new xref
        // section to the old one.
        return Sign(pdf, objects, 1, LastStartXref(pdf));
    }

    /// <summary>
    /// The ten-digit zeros let the real /ByteRange values be written over them at the same length.
    /// The 8192 hex zeros reserve 4096 bytes for the DER-encoded CMS.
    /// </summary>
    private static string SigDict(string name, string reason) =>
        $"<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /adbe.pkcs7.detached /Name ({name}) /Reason ({reason}) " +
        $"/Location (Lab) /ByteRange [0 0000000000 0000000000 0000000000] /Contents <{new string('0', 8192)}> >>";

    /// <summary>
    /// Appends the given objects (numbered from <paramref name="firstNumber"/>, null entries skipped)
    /// with their xref section and trailer, then fills the last object's /ByteRange and /Contents
    /// with a detached CMS signature over everything but the /Contents string. With
    /// <paramref name="stampedAt"/>, the signer's certificate is valid for a year either side of
    /// it and the signature carries a timestamp token for it from a self-made authority.
    /// </summary>
    private static byte[] Sign(byte[] before, string?[] objects, int firstNumber, int? previousXref, DateTimeOffset? stampedAt = null)
    {
        var body = new StringBuilder(Encoding.Latin1.GetString(before));
        var offsets = new List<(int number, int offset)>();
        for (int k = 0; k < objects.Length; k++)
        {
            if (objects[k] == null) continue;
            // Latin-1 is one byte per character, so a character offset in the builder equals the
            // byte offset in the file.
            offsets.Add((firstNumber + k, body.Length));
            body.Append($"{firstNumber + k} 0 obj\n{objects[k]}\nendobj\n");
        }
        int xref = body.Length;
        body.Append("xref\n");
        // Only a first xref section carries the head of the free list, object 0 with generation
        // 65535.
        if (previousXref == null) body.Append("0 1\n0000000000 65535 f \n");
        foreach (var (number, offset) in offsets)
            body.Append($"{number} 1\n{offset:D10} 00000 n \n");
        // /Size is one past the highest object number; five objects from 1 give /Size 6.
        body.Append($"trailer\n<< /Size {firstNumber + objects.Length} /Root 1 0 R{(previousXref is int p ? $" /Prev {p}" : "")} >>\n");
        body.Append($"startxref\n{xref}\n%%EOF\n");

        var pdf = Encoding.Latin1.GetBytes(body.ToString());
        string text = body.ToString();
        // contents is the offset of '<', and after is one past the matching '>'. The signed ranges
        // are therefore [0, contents) and [after, end), which leaves out the hex string together
        // with its delimiters.
        int contents = text.LastIndexOf("/Contents <", StringComparison.Ordinal) + "/Contents ".Length;
        int after = text.IndexOf('>', contents) + 1;
        var range = $"[0 {contents:D10} {after:D10} {pdf.Length - after:D10}]";
        // The patched array has the same length as the placeholder, so no offset in the xref
        // moves.
        Encoding.Latin1.GetBytes(range).CopyTo(pdf, text.LastIndexOf("[0 0000000000", StringComparison.Ordinal));

        // These are exactly the bytes the /ByteRange describes, so a validator that reads them
        // should get the same digest.
        var signedBytes = pdf[..contents].Concat(pdf[after..]).ToArray();
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Test Signer, O=Tests", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var at = stampedAt ?? DateTimeOffset.Now;
        // The certificate is valid from one year before to one year after the stamped time, or now
        // when there is no stamp.
        using var cert = request.CreateSelfSigned(at.AddYears(-1), at.AddYears(1));
        var cms = new SignedCms(new ContentInfo(signedBytes), detached: true);
        var signer = new CmsSigner(cert);
        signer.SignedAttributes.Add(new Pkcs9SigningTime(SignedAt));
        cms.ComputeSignature(signer);
        if (stampedAt != null)
            cms.SignerInfos[0].AddUnsignedAttribute(new AsnEncodedData("1.2.840.113549.1.9.16.2.14",
                TimestampToken(SHA256.HashData(cms.SignerInfos[0].GetSignature()), at)));
        // The hex is written just after '<'. A shorter encoding leaves the rest of the reserved
        // zeros as padding.
        Encoding.Latin1.GetBytes(Convert.ToHexString(cms.Encode())).CopyTo(pdf, contents + 1);
        return pdf;
    }

    /// <summary>An RFC 3161 token over <paramref name="hash"/> at <paramref name="at"/>, signed by a self-made authority.</summary>
    private static byte[] TimestampToken(byte[] hash, DateTimeOffset at)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Test TSA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // RFC 3161 requires a timestamping authority's certificate to carry a critical extended
        // key usage for time stamping, which this OID names.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.8") }, true));
        using var tsa = request.CreateSelfSigned(at.AddYears(-5), at.AddYears(5));
        // The token info holds a policy OID, SHA-256 as the hash algorithm, serial number 1, and
        // the claimed time.
        var info = new Rfc3161TimestampTokenInfo(new Oid("1.2.3.4"), new Oid("2.16.840.1.101.3.4.2.1"), hash, new byte[] { 1 }, at);
        // The content type marks the content as RFC 3161 TSTInfo.
        var token = new SignedCms(new ContentInfo(new Oid("1.2.840.113549.1.9.16.1.4"), info.Encode()));
        var signer = new CmsSigner(tsa);
        var certId = new System.Formats.Asn1.AsnWriter(System.Formats.Asn1.AsnEncodingRules.DER);
        // Three nested sequences form the signing-certificate-v2 attribute: the attribute value,
        // the list of certificate IDs, and one ID. The ID holds only the hash of the certificate,
        // since SHA-256 is the default there.
        using (certId.PushSequence()) using (certId.PushSequence()) using (certId.PushSequence())
            certId.WriteOctetString(SHA256.HashData(tsa.RawData));
        signer.SignedAttributes.Add(new AsnEncodedData("1.2.840.113549.1.9.16.2.47", certId.Encode()));
        token.ComputeSignature(signer);
        return token.Encode();
    }

    private static int LastStartXref(byte[] pdf)
    {
        string text = Encoding.Latin1.GetString(pdf);
        int at = text.LastIndexOf("startxref", StringComparison.Ordinal) + "startxref".Length;
        // Reads the number on the line after the last "startxref", which is the offset of the
        // newest xref section.
        return int.Parse(text[at..].Trim().Split('\n')[0]);
    }
}
