/*
 * One digital signature of the open file as PdfSignatureValidator fills it: what the signature
 * dictionary and its CMS container say, and the verdicts of the digest, chain, revocation,
 * timestamp and revision checks. The headline, the field label and the two bullet lists that the
 * Signature Properties dialog shows are derived from those fields on every read.
 */
using System.Security.Cryptography.X509Certificates;

namespace PdfCentral.Core;

/// <summary>A digital signature and the result of validating it.</summary>
public sealed class PdfSignature
{
    public int Index;
    public int FileLength;
    public string FieldName = "";
    public string Filter = "";
    public string? SubFilter;
    public string Reason = "";
    public string Location = "";
    public string ContactInfo = "";
    public string SignerName = "Unknown signer";
    public string IssuerName = "";
    public string ProducerApp = "";
    public DateTime? SignedTimeLocal;
    public uint DocMdpPermission;
    public bool IsCertification;
    public bool IsDocumentTimestamp;
    public int[] ByteRange = Array.Empty<int>();
    public byte[]? Pkcs7;
    /// <summary>Byte range and a hash of the CMS blob: the same signature serialized twice has the same key.</summary>
    public string DedupeKey = "";

    public SignatureStatus Status = SignatureStatus.Unknown;
    public string StatusSummary = "";
    public string Detail = "";

    // Document coverage
    public bool ContentIntact;
    public bool CoversWholeDocument;
    public int RevisionIndex;
    public int RevisionCount;
    public bool LaterRevisionsSigned;

    // Signer's certificate and its chain
    public X509Certificate2? Certificate;
    public X509Certificate2Collection EmbeddedCertificates = new();
    public PdfCertNode[] CertificatePath = Array.Empty<PdfCertNode>();
    public string[] ChainStatusMessages = Array.Empty<string>();
    public bool ChainBuilt;
    public bool SignerTrusted;
    public string TrustSource = "";
    public DateTime? CertNotBefore;
    public DateTime? CertNotAfter;
    public int KeySizeBits;
    public string[] IntendedUsages = Array.Empty<string>();
    public string DigestAlgorithm = "";
    public string SignatureAlgorithm = "";
    /// <summary>The time the chain is evaluated at: a verified timestamp's, else the time of the check.</summary>
    public DateTime? EffectiveValidationTime;

    // Revocation, checked on demand
    public bool RevocationChecked;
    public bool RevocationOk;
    public string RevocationDetail = "";

    // Timestamp
    public bool HasTimestamp;
    public bool TimestampVerified;
    public DateTime? TimestampTimeLocal;
    public string TimestampAuthority = "";
    public string TimestampPolicyOid = "";
    public string TimestampHashAlgorithm = "";
    public bool TimestampCertExpired;

    /// <summary>The field's name, or "Signature N" when the field has none.</summary>
    public string FieldLabel => string.IsNullOrWhiteSpace(FieldName) ? $"Signature {Index + 1}" : FieldName;

    /// <summary>The verdict in one sentence, followed by the status summary.</summary>
    public string HeadlineText => Status switch
    {
        SignatureStatus.Valid => $"Signature is VALID, signed by {SignerName}.",
        SignatureStatus.Invalid => "Signature is INVALID. " + StatusSummary,
        _ => "Signature validity is UNKNOWN. " + StatusSummary,
    };

    /// <summary>The document-side checks, each with whether it passed.</summary>
    public List<(bool Ok, string Text)> ValiditySummary()
    {
        var list = new List<(bool Ok, string Text)>
        {
            ContentIntact
                ? (true, "The document has not been modified since this signature was applied.")
                : (false, "The document has been altered or corrupted since this signature was applied."),
        };
        if (CoversWholeDocument)
            list.Add((true, "The signature covers the whole document."));
        else
            list.Add((LaterRevisionsSigned, LaterRevisionsSigned
                ? $"This is revision {RevisionIndex} of {RevisionCount}; the later revisions carry their own signatures."
                : $"The document was changed after it was signed (revision {RevisionIndex} of {RevisionCount})."));
        if (IsCertification)
            list.Add((true, "This is a certifying signature."));
        list.Add(SignerTrusted
            ? (true, "The signer's identity is valid.")
            : (false, "The signer's identity is unknown: " + (TrustSource.Length > 0 ? TrustSource : "it could not be verified.")));
        if (HasTimestamp)
            list.Add(TimestampVerified
                ? (true, $"The signature includes a verified timestamp{(TimestampAuthority.Length > 0 ? " from " + TimestampAuthority : "")}.")
                : (false, "The signature's timestamp could not be verified."));
        if (EffectiveValidationTime.HasValue)
            list.Add((true, $"Validated as of {EffectiveValidationTime:yyyy/MM/dd HH:mm:ss}."));
        return list;
    }

    /// <summary>The signer's certificate checks, each with whether it passed.</summary>
    public List<(bool Ok, string Text)> SignerInfoSummary()
    {
        var list = new List<(bool Ok, string Text)>
        {
            ChainBuilt
                ? (true, "The path from the signer's certificate to an issuer's certificate was built successfully.")
                : (false, "The path from the signer's certificate to an issuer's certificate could not be built."),
        };
        if (CertNotBefore.HasValue && CertNotAfter.HasValue)
        {
            var at = EffectiveValidationTime ?? DateTime.Now;
            list.Add(at >= CertNotBefore && at <= CertNotAfter
                ? (true, $"The signer's certificate was valid at that time ({CertNotBefore:yyyy/MM/dd} to {CertNotAfter:yyyy/MM/dd}).")
                : (false, $"The signer's certificate was not valid at that time ({CertNotBefore:yyyy/MM/dd} to {CertNotAfter:yyyy/MM/dd})."));
        }
        list.Add(RevocationChecked
            ? (RevocationOk, RevocationOk ? "The signer's certificate is not revoked." : RevocationDetail)
            : (false, "Revocation checking was not performed."));
        return list;
    }
}

/// <summary>One certificate of a signature's certification path, as the chain check found it.</summary>
public sealed class PdfCertNode
{
    public X509Certificate2? Certificate;
    public string DisplayName = "";
    public bool Ok;
    public string StatusText = "";
    public bool IsLeaf;
    public bool IsRoot;
}
