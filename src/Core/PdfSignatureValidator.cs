using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace PdfCentral.Core;

/// <summary>
/// Validates PDF digital signatures (PKCS#7 / RFC 3161 timestamps): the CMS
/// container, message digest and X.509 chain are all checked in managed code.
/// </summary>
public static class PdfSignatureValidator
{
    /// <summary>
    /// Inspects one signature object and verifies its CMS blob against the
    /// bytes of the file it was signed over.
    /// </summary>
    public static PdfSignature Validate(IntPtr sigObj, byte[] fileBytes, int index)
    {
        var sig = new PdfSignature { Index = index, FileLength = fileBytes?.Length ?? 0 };

        try
        {
            sig.SubFilter = NativeMethods.Sig_GetSubFilter(sigObj);
            sig.Reason = NativeMethods.Sig_GetReason(sigObj);
            sig.SignedTimeLocal = ParsePdfDate(NativeMethods.Sig_GetSignTime(sigObj));

            // Document permission (/DocMDP) — present on certification signatures.
            try { sig.DocMdpPermission = NativeMethods.Sig_GetDocMdpPermission(sigObj); }
            catch { /* optional */ }

            byte[] cms = NativeMethods.Sig_GetContents(sigObj);
            int[] byteRange = NativeMethods.Sig_GetByteRange(sigObj);
            sig.ByteRange = byteRange ?? Array.Empty<int>();

            if (cms.Length == 0 || byteRange.Length < 2)
            {
                sig.Status = SignatureStatus.Unknown;
                sig.StatusSummary = "The signature could not be read.";
                return sig;
            }

            // Descriptive metadata from the signature dictionary.
            var d = SignatureDictScanner.FindByContents(fileBytes, byteRange);
            sig.FieldName = d.FieldName;
            sig.Filter = d.Filter;
            sig.Location = d.Location;
            sig.ContactInfo = d.ContactInfo;
            if (string.IsNullOrWhiteSpace(sig.Reason))
                sig.Reason = d.Reason;
            if (!string.IsNullOrWhiteSpace(d.Name))
                sig.SignerName = d.Name;
            if (!string.IsNullOrWhiteSpace(d.Producer))
                sig.ProducerApp = string.IsNullOrWhiteSpace(d.ProducerVersion) ? d.Producer : d.Producer + " " + d.ProducerVersion;
            // A /DocMDP permission marks a certification signature; so does a
            // DocMDP reference in the dictionary of the first signature.
            sig.IsCertification = sig.DocMdpPermission > 0 || d.HasDocMdp && index == 0;

            byte[] cmsBlob = trimAsn1(cms);
            sig.Pkcs7 = cmsBlob;
            sig.DedupeKey = string.Join(",", byteRange) + "|"
                            + Convert.ToHexString(SHA256.HashData(cmsBlob));

            // The signed data is the file with the /Contents hex string cut out:
            // bytes [0, Contents.Start) ++ [Contents.End, EOF).
            byte[] signed = buildSignedData(fileBytes, byteRange);
            sig.CoversWholeDocument = coversEnd(byteRange, fileBytes.Length);

            readRevisionInfo(fileBytes, byteRange, sig);

            // When PDFium reports no /SubFilter, fall back to the one read from
            // the signature dictionary.
            string subFilter = (sig.SubFilter ?? "").Trim();
            if (subFilter.Length == 0)
                subFilter = (d.SubFilter ?? "").Trim();

            bool signedCms = subFilter.Equals("adbe.pkcs7.detached", StringComparison.OrdinalIgnoreCase)
                             || subFilter.Equals("ETSI.CAdES.detached", StringComparison.OrdinalIgnoreCase)
                             || subFilter.Length == 0;
            bool rawSha1  = subFilter.Equals("adbe.pkcs7.sha1", StringComparison.OrdinalIgnoreCase);
            bool timestamp = subFilter.Equals("ETSI.RFC3161", StringComparison.OrdinalIgnoreCase);

            if (!signedCms && !rawSha1 && !timestamp)
            {
                sig.Status = SignatureStatus.Unknown;
                sig.StatusSummary = $"Signature format \"{subFilter}\" is not supported for verification.";
                return sig;
            }

            SignedCms? cmsDoc;
            SignerInfo? si;

            if (rawSha1)
            {
                // adbe.pkcs7.sha1: the CMS envelope carries the SHA-1 digest of
                // the signed bytes as its content, so verify the signature and
                // compare the embedded SHA-1.
                cmsDoc = new SignedCms();
                cmsDoc.Decode(cmsBlob);
                bool signatureOk;
                try { cmsDoc.CheckSignature(verifySignatureOnly: true); signatureOk = true; }
                catch { signatureOk = false; }

                byte[] embedded = unwrapOctet(cmsDoc.ContentInfo?.Content) ?? Array.Empty<byte>();
                byte[] computed = SHA1.HashData(signed);
                bool digestOk = embedded.Length == computed.Length
                                && CryptographicOperations.FixedTimeEquals(embedded, computed);
                sig.ContentIntact = signatureOk && digestOk;
            }
            else if (timestamp)
            {
                // An RFC 3161 document timestamp: the Contents hold a timestamp
                // token over the signed bytes.
                sig.IsDocumentTimestamp = true;
                cmsDoc = verifyRfc3161Container(cmsBlob, signed, sig);
            }
            else
            {
                cmsDoc = new SignedCms(new ContentInfo(signed), detached: true);
                cmsDoc.Decode(cmsBlob);
                bool ok;
                try { cmsDoc.CheckSignature(verifySignatureOnly: true); ok = true; }
                catch { ok = false; }
                sig.ContentIntact = ok;
            }

            si = cmsDoc != null && cmsDoc.SignerInfos.Count > 0 ? cmsDoc.SignerInfos[0] : null;

            // Intermediate certificates embedded in the container.
            if (cmsDoc != null)
                foreach (var cert in cmsDoc.Certificates)
                    sig.EmbeddedCertificates.Add(cert);

            if (si != null)
            {
                sig.Certificate = si.Certificate;
                sig.DigestAlgorithm = algoName(si.DigestAlgorithm);
                sig.SignatureAlgorithm = sigAlgoName(si);

                // Document timestamps carry no timestamp attribute of their own.
                if (!sig.IsDocumentTimestamp)
                    readTimestampInfo(si, sig);
            }

            if (sig.Certificate != null)
            {
                string? name = cnOf(sig.Certificate, X509NameType.SimpleName);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    if (sig.SignerName == "Unknown signer" || string.IsNullOrWhiteSpace(sig.SignerName))
                        sig.SignerName = name;
                }
                sig.IssuerName = cnOf(sig.Certificate, X509NameType.SimpleName, issuer: true)
                                 ?? sig.Certificate.Issuer;
                if (string.IsNullOrWhiteSpace(sig.Location))
                    sig.Location = attrOf(sig.Certificate.Subject, "L")
                                   ?? attrOf(sig.Certificate.Subject, "ST")
                                   ?? "";
                sig.CertNotBefore = sig.Certificate.NotBefore;
                sig.CertNotAfter = sig.Certificate.NotAfter;
                sig.KeySizeBits = keySizeBits(sig.Certificate);
                sig.IntendedUsages = intendedUsages(sig.Certificate);

                var claimed = signingTimeOf(si);
                if (claimed != null)
                    sig.SignedTimeLocal = claimed.Value.ToLocalTime();
            }

            // Timestamped documents keep the signature valid after the
            // certificate expires — the trustworthy time is the token time.
            // The signing time claimed by the signer is not proof of when the
            // signature was made, so without a verified token the chain is
            // evaluated at the current time.
            sig.EffectiveValidationTime = sig.TimestampVerified && sig.TimestampTimeLocal.HasValue
                ? sig.TimestampTimeLocal
                : DateTime.Now;

            validateChain(sig);
            Summarize(sig);
        }
        catch (Exception ex)
        {
            sig.Status = SignatureStatus.Unknown;
            sig.StatusSummary = "The signature could not be verified.";
            sig.Detail = ex.Message;
        }

        return sig;
    }

    /// <summary>
    /// Re-checks the certificate chain. When <paramref name="checkRevocation"/>
    /// is true the chain engine contacts the issuer's CRL / OCSP responder over
    /// the network; otherwise the check is offline.
    /// </summary>
    public static void Revalidate(PdfSignature sig, bool checkRevocation)
    {
        if (sig?.Certificate == null)
            return;
        validateChain(sig, checkRevocation);
        Summarize(sig);
    }

    private static void validateChain(PdfSignature sig, bool online = false)
    {
        sig.RevocationChecked = false;
        sig.RevocationOk = false;
        sig.RevocationDetail = "";

        if (sig.Certificate == null)
        {
            sig.ChainBuilt = false;
            sig.SignerTrusted = false;
            sig.TrustSource = "";
            return;
        }

        try
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = online
                ? X509RevocationMode.Online     // fetch CRL / OCSP from the issuer
                : X509RevocationMode.NoCheck;   // crypto-trust only, no network
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(12);
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
            chain.ChainPolicy.ExtraStore.AddRange(sig.EmbeddedCertificates);

            // Evaluate trust and validity at the time of a verified timestamp
            // when there is one; otherwise at the current time.
            if (sig.EffectiveValidationTime.HasValue)
                chain.ChainPolicy.VerificationTime = sig.EffectiveValidationTime.Value;

            bool built = chain.Build(sig.Certificate);

            var nodes = new List<PdfCertNode>();
            var messages = new List<string>();
            bool anyRevoked = false;
            bool anyUnknown = false;

            for (int i = 0; i < chain.ChainElements.Count; i++)
            {
                var element = chain.ChainElements[i];
                var statuses = element.ChainElementStatus
                    .Where(s => s.Status != X509ChainStatusFlags.NoError).ToArray();

                foreach (var st in statuses)
                {
                    if (st.Status == X509ChainStatusFlags.Revoked)
                        anyRevoked = true;
                    if (st.Status is X509ChainStatusFlags.RevocationStatusUnknown
                        or X509ChainStatusFlags.OfflineRevocation)
                        anyUnknown = true;
                    string msg = st.StatusInformation?.Trim();
                    if (!string.IsNullOrEmpty(msg) && !messages.Contains(msg))
                        messages.Add(msg);
                }

                nodes.Add(new PdfCertNode
                {
                    Certificate = element.Certificate,
                    DisplayName = cnOf(element.Certificate, X509NameType.SimpleName)
                                  ?? element.Certificate.Subject,
                    Ok = statuses.Length == 0,
                    StatusText = string.Join("; ", statuses.Select(s => s.StatusInformation?.Trim())
                                                          .Where(s => !string.IsNullOrEmpty(s))),
                    IsLeaf = i == 0,
                    IsRoot = i == chain.ChainElements.Count - 1,
                });
            }

            nodes.Reverse(); // root first, leaf last — natural reading order
            sig.CertificatePath = nodes.ToArray();
            sig.ChainStatusMessages = messages.ToArray();

            bool untrustedRoot = chain.ChainStatus.Any(s =>
                s.Status is X509ChainStatusFlags.UntrustedRoot or X509ChainStatusFlags.PartialChain);
            sig.ChainBuilt = chain.ChainElements.Count > 1
                             || (chain.ChainElements.Count == 1 && built);
            if (chain.ChainStatus.Any(s => s.Status == X509ChainStatusFlags.PartialChain))
                sig.ChainBuilt = false;

            if (online)
            {
                sig.RevocationChecked = !anyUnknown;
                sig.RevocationOk = !anyRevoked && !anyUnknown;
                sig.RevocationDetail = anyRevoked
                    ? "The certificate was reported as revoked by its issuer."
                    : anyUnknown
                        ? "The revocation status could not be determined (the responder was unreachable or none is published)."
                        : "Checked against the issuer's revocation service.";
            }

            sig.SignerTrusted = built || (!untrustedRoot && !anyRevoked
                                          && chain.ChainStatus.All(s =>
                                              s.Status is X509ChainStatusFlags.NoError
                                                  or X509ChainStatusFlags.RevocationStatusUnknown
                                                  or X509ChainStatusFlags.OfflineRevocation));

            sig.TrustSource = sig.SignerTrusted
                ? "Source of trust obtained from the Windows certificate store."
                : untrustedRoot
                    ? "The root certificate is not in the Windows trusted-root store."
                    : "The certificate chain could not be validated.";
        }
        catch (Exception ex)
        {
            sig.ChainBuilt = false;
            sig.SignerTrusted = false;
            sig.Detail = ex.Message;
        }
    }

    private static void Summarize(PdfSignature sig)
    {
        if (sig.IsDocumentTimestamp)
        {
            sig.Status = sig.ContentIntact
                ? (sig.SignerTrusted ? SignatureStatus.Valid : SignatureStatus.Warning)
                : SignatureStatus.Invalid;
            sig.StatusSummary = sig.ContentIntact
                ? "Document timestamp — the content is unchanged since it was timestamped."
                : "The document has been modified since it was timestamped.";
            return;
        }

        if (!sig.ContentIntact)
        {
            sig.Status = SignatureStatus.Invalid;
            sig.StatusSummary = "The document has been modified since it was signed.";
            return;
        }
        if (sig.RevocationChecked && !sig.RevocationOk)
        {
            sig.Status = SignatureStatus.Invalid;
            sig.StatusSummary = "The signer's certificate has been revoked.";
            return;
        }
        if (!sig.SignerTrusted)
        {
            sig.Status = SignatureStatus.Warning;
            sig.StatusSummary = "Signed and unchanged, but the signer's identity is not trusted.";
            if (string.IsNullOrEmpty(sig.Detail))
                sig.Detail = "The signer's certificate does not chain to a certificate authority trusted by this PC.";
            return;
        }
        if (!sig.CoversWholeDocument && !sig.LaterRevisionsSigned)
        {
            sig.Status = SignatureStatus.Warning;
            sig.StatusSummary = "Signed by a trusted identity, with changes made after signing.";
            return;
        }
        if (!sig.CoversWholeDocument)
        {
            // A later signed revision does not invalidate this one; the file
            // merely continued.
            sig.Status = SignatureStatus.Valid;
            sig.StatusSummary = $"Signed and unchanged; revision {sig.RevisionIndex} of {sig.RevisionCount}, "
                + "and the later revisions carry their own signatures.";
            return;
        }
        sig.Status = SignatureStatus.Valid;
        sig.StatusSummary = "Signed and all checks passed.";
    }

    /// <summary>
    /// Flags each signature that is followed by a later, intact signed
    /// revision reaching further into the file, then recomputes its status.
    /// </summary>
    public static void ResolveRevisions(IReadOnlyList<PdfSignature> sigs)
    {
        if (sigs == null || sigs.Count < 2) return;

        foreach (var s in sigs)
        {
            long reach = coveredExtent(s);
            s.LaterRevisionsSigned = sigs.Any(b =>
                !ReferenceEquals(b, s) && b.ContentIntact && coveredExtent(b) > reach);

            if (s.Certificate != null || s.ContentIntact)
                Summarize(s); // recompute status now boundaries are known
        }
    }

    /// <summary>
    /// A single worst-case status for the whole document.
    /// </summary>
    public static SignatureStatus Overall(IReadOnlyList<PdfSignature> sigs)
    {
        if (sigs == null || sigs.Count == 0)
            return SignatureStatus.Unknown;
        if (sigs.Any(s => s.Status == SignatureStatus.Invalid))
            return SignatureStatus.Invalid;
        if (sigs.Any(s => s.Status == SignatureStatus.Warning
                          || s.Status == SignatureStatus.Unknown))
            return SignatureStatus.Warning;
        return SignatureStatus.Valid;
    }

    /// <summary>
    /// Verifies an ETSI.RFC3161 document timestamp: the token's message
    /// imprint must equal the digest of the signed bytes and the token's own
    /// signature must verify.
    /// </summary>
    private static SignedCms verifyRfc3161Container(byte[] tokenBlob, byte[] signed, PdfSignature sig)
    {
        var cms = new SignedCms();
        cms.Decode(tokenBlob);
        sig.HasTimestamp = true;

        try
        {
            if (Rfc3161TimestampToken.TryDecode(tokenBlob, out var tst, out _))
            {
                var info = tst.TokenInfo;
                sig.TimestampTimeLocal = info.Timestamp.ToLocalTime().DateTime;
                sig.TimestampPolicyOid = info.PolicyId?.Value ?? "";
                sig.TimestampHashAlgorithm = algoName(info.HashAlgorithmId);

                // MessageImprint holds the digest the TSA was asked to sign.
                // A mismatch here is a real finding (someone changed the file
                // after timestamping), not a crash.
                byte[] imprint = info.GetMessageHash().ToArray();
                byte[]? docHash = digestOf(info.HashAlgorithmId?.Value, signed);
                bool digestOk = docHash != null && imprint.Length == docHash.Length
                                && CryptographicOperations.FixedTimeEquals(imprint, docHash);

                bool signatureOk;
                try { cms.CheckSignature(verifySignatureOnly: true); signatureOk = true; }
                catch { signatureOk = false; }

                sig.ContentIntact = digestOk && signatureOk;
                var tsaCert = cms.SignerInfos.Count > 0 ? cms.SignerInfos[0].Certificate : null;
                sig.TimestampVerified = sig.ContentIntact && tsaTrusted(tsaCert, tst);

                if (tsaCert != null)
                {
                    sig.TimestampAuthority = cnOf(tsaCert, X509NameType.SimpleName, issuer: false)
                                             ?? tsaCert.Subject;
                    sig.TimestampCertExpired = tsaCert.NotAfter < DateTime.Now;
                }

                if (sig.TimestampTimeLocal.HasValue)
                    sig.SignedTimeLocal = sig.TimestampTimeLocal;
            }
        }
        catch
        {
            sig.ContentIntact = false;
        }

        return cms;
    }

    /// <summary>
    /// Reads the RFC 3161 timestamp attribute (OID 1.2.840.113549.1.9.16.2.14)
    /// carried in the signature's unsigned attributes, and records its time,
    /// policy OID, TSA certificate and whether it verifies against this
    /// signature. A verified timestamp supplies the trustworthy signing time.
    /// </summary>
    private static void readTimestampInfo(SignerInfo si, PdfSignature sig)
    {
        try
        {
            foreach (CryptographicAttributeObject attr in si.UnsignedAttributes)
            {
                if (attr.Oid?.Value != "1.2.840.113549.1.9.16.2.14")
                    continue;

                foreach (var value in attr.Values)
                {
                    if (value?.RawData == null
                        || !Rfc3161TimestampToken.TryDecode(value.RawData, out var tst, out _))
                        continue;

                    sig.HasTimestamp = true;
                    var info = tst.TokenInfo;
                    sig.TimestampTimeLocal = info.Timestamp.ToLocalTime().DateTime;
                    sig.TimestampPolicyOid = info.PolicyId?.Value ?? "";
                    sig.TimestampHashAlgorithm = algoName(info.HashAlgorithmId);

                    try
                    {
                        // VerifySignatureForSignerInfo checks the token signature AND that
                        // the MessageImprint equals the digest of this signature's bytes; the
                        // authority's certificate must also chain to a trusted root.
                        sig.TimestampVerified = tst.VerifySignatureForSignerInfo(si, out var tsaCert)
                                                && tsaTrusted(tsaCert, tst);
                        if (tsaCert != null)
                        {
                            sig.TimestampAuthority = cnOf(tsaCert, X509NameType.SimpleName, issuer: false)
                                                     ?? tsaCert.Subject;
                            sig.TimestampCertExpired = tsaCert.NotAfter < DateTime.Now;
                        }
                    }
                    catch
                    {
                        sig.TimestampVerified = false;
                    }

                    if (string.IsNullOrWhiteSpace(sig.TimestampAuthority))
                    {
                        var tsaSigners = tst.AsSignedCms().SignerInfos;
                        if (tsaSigners.Count > 0 && tsaSigners[0].Certificate != null)
                        {
                            sig.TimestampAuthority = cnOf(tsaSigners[0].Certificate!, X509NameType.SimpleName, issuer: false)
                                                     ?? tsaSigners[0].Certificate!.Subject;
                            sig.TimestampCertExpired = tsaSigners[0].Certificate!.NotAfter < DateTime.Now;
                        }
                    }
                    return;
                }
            }
        }
        catch
        {
            // Timestamp data is optional; never fail the whole verification.
        }
    }

    /// <summary>Whether a timestamp authority's certificate chains to a trusted root at the token's time (offline).</summary>
    private static bool tsaTrusted(X509Certificate2? tsaCert, Rfc3161TimestampToken tst)
    {
        if (tsaCert == null) return false;
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationTime = tst.TokenInfo.Timestamp.LocalDateTime;
        chain.ChainPolicy.ExtraStore.AddRange(tst.AsSignedCms().Certificates);
        return chain.Build(tsaCert);
    }

    /// <summary>Digest the signed bytes the way an RFC 3161 TSA would for a PDF.</summary>
    private static byte[]? digestOf(string? oid, byte[] data)
    {
        return oid switch
        {
            "1.3.14.3.2.26"        => SHA1.HashData(data),   // id-sha1
            "2.16.840.1.101.3.4.2.1" => SHA256.HashData(data),
            "2.16.840.1.101.3.4.2.2" => SHA384.HashData(data),
            "2.16.840.1.101.3.4.2.3" => SHA512.HashData(data),
            _ => null // other OIDs are not compared.
        };
    }

    /// <summary>
    /// Counts %%EOF markers to learn how many revisions the file holds, and
    /// which revision this signature belongs to.
    /// </summary>
    private static void readRevisionInfo(byte[] fileBytes, int[] byteRange, PdfSignature sig)
    {
        try
        {
            int signedEnd = byteRange.Length >= 4 ? byteRange[2] + byteRange[3] : fileBytes.Length;

            int revisions = 0, belongsTo = 0;
            var eofMarker = "%%EOF"u8.ToArray();
            for (int i = 0; i <= fileBytes.Length - eofMarker.Length; i++)
            {
                if (fileBytes[i] != (byte)'%') continue;
                bool match = true;
                for (int k = 1; k < eofMarker.Length; k++)
                    if (fileBytes[i + k] != eofMarker[k]) { match = false; break; }
                if (!match) continue;

                revisions++;
                if (i < signedEnd) belongsTo = revisions;
                i += eofMarker.Length - 1;
            }

            sig.RevisionCount = Math.Max(1, revisions);
            sig.RevisionIndex = Math.Max(1, belongsTo);
        }
        catch
        {
            sig.RevisionCount = 1;
            sig.RevisionIndex = 1;
        }
    }

    // ---------------------------------------------------------------- helpers

    private static string algoName(Oid? oid)
    {
        if (oid == null) return "";
        return oid.Value switch
        {
            "1.3.14.3.2.26"          => "SHA-1",
            "2.16.840.1.101.3.4.2.1" => "SHA-256",
            "2.16.840.1.101.3.4.2.2" => "SHA-384",
            "2.16.840.1.101.3.4.2.3" => "SHA-512",
            "1.2.840.113549.2.5"     => "MD5",
            _ => !string.IsNullOrWhiteSpace(oid.FriendlyName) ? oid.FriendlyName! : oid.Value!,
        };
    }

    private static string sigAlgoName(SignerInfo si)
    {
        string? v = null;
        try { v = si.SignatureAlgorithm?.Value; } catch { }
        return v switch
        {
            "1.2.840.113549.1.1.1"  => "RSA with PKCS#1 v1.5",
            "1.2.840.113549.1.1.5"  => "RSA with PKCS#1 v1.5 (SHA-1)",
            "1.2.840.113549.1.1.11" => "RSA with PKCS#1 v1.5 (SHA-256)",
            "1.2.840.113549.1.1.12" => "RSA with PKCS#1 v1.5 (SHA-384)",
            "1.2.840.113549.1.1.13" => "RSA with PKCS#1 v1.5 (SHA-512)",
            "1.2.840.113549.1.1.10" => "RSASSA-PSS",
            "1.2.840.10045.2.1"     => "ECDSA with " + algoName(si.DigestAlgorithm),
            "1.2.840.10045.4.3.2"   => "ECDSA with SHA-256",
            "1.2.840.10045.4.3.3"   => "ECDSA with SHA-384",
            "1.2.840.10045.4.3.4"   => "ECDSA with SHA-512",
            null or ""              => "",
            _                       => v!,
        };
    }

    /// <summary>Public-key size in bits for RSA and ECDSA certificates.</summary>
    private static int keySizeBits(X509Certificate2 cert)
    {
        try
        {
            using RSA? rsa = cert.GetRSAPublicKey();
            if (rsa != null)
                return rsa.KeySize;

            using ECDsa? ecdsa = cert.GetECDsaPublicKey();
            if (ecdsa != null)
                return ecdsa.KeySize;
        }
        catch
        {
        }
        return 0;
    }

    /// <summary>Plain-language list of the certificate's key usages and purposes.</summary>
    private static string[] intendedUsages(X509Certificate2 cert)
    {
        var usages = new List<string>();

        try
        {
            foreach (X509Extension ext in cert.Extensions)
            {
                if (ext is X509KeyUsageExtension keyUsage)
                {
                    X509KeyUsageFlags flags = keyUsage.KeyUsages;
                    if (flags.HasFlag(X509KeyUsageFlags.DigitalSignature))
                        usages.Add("Digital Signature");
                    if (flags.HasFlag(X509KeyUsageFlags.NonRepudiation))
                        usages.Add("Non-Repudiation");
                    if (flags.HasFlag(X509KeyUsageFlags.KeyEncipherment))
                        usages.Add("Key Encipherment");
                    if (flags.HasFlag(X509KeyUsageFlags.DataEncipherment))
                        usages.Add("Data Encipherment");
                    if (flags.HasFlag(X509KeyUsageFlags.KeyAgreement))
                        usages.Add("Key Agreement");
                    if (flags.HasFlag(X509KeyUsageFlags.KeyCertSign))
                        usages.Add("Certificate Signing");
                    if (flags.HasFlag(X509KeyUsageFlags.CrlSign))
                        usages.Add("CRL Signing");
                }
                else if (ext is X509EnhancedKeyUsageExtension enhanced)
                {
                    foreach (Oid oid in enhanced.EnhancedKeyUsages)
                    {
                        string name = oid.Value switch
                        {
                            "1.2.840.113583.1.1.5" => "Document Signing",     // Adobe PDF signing
                            "1.3.6.1.5.5.7.3.4"    => "Secure Email",
                            "1.3.6.1.5.5.7.3.2"    => "Client Authentication",
                            "1.3.6.1.5.5.7.3.3"    => "Code Signing",
                            "1.3.6.1.5.5.7.3.8"    => "Time Stamping",
                            _ => !string.IsNullOrWhiteSpace(oid.FriendlyName)
                                ? oid.FriendlyName!
                                : oid.Value!,
                        };

                        if (!usages.Contains(name))
                            usages.Add(name);
                    }
                }
            }
        }
        catch
        {
        }

        return usages.ToArray();
    }

    /// <summary>
    /// The /Contents value is usually padded with trailing zero bytes after
    /// the CMS DER; cut at the real end of the top-level ASN.1 value.
    /// </summary>
    private static byte[] trimAsn1(byte[] b)
    {
        // Trim using the ASN.1 length, else strip trailing 00.
        try
        {
            AsnDecoder.ReadEncodedValue(b, AsnEncodingRules.BER, out _, out _, out int consumed);
            if (consumed > 0 && consumed <= b.Length)
            {
                if (consumed == b.Length) return b;
                var exact = new byte[consumed];
                Array.Copy(b, exact, consumed);
                return exact;
            }
        }
        catch
        {
        }
        return stripTrailingZeros(b);
    }

    /// <summary>
    /// Strips a short-form OCTET STRING header (04 len) from the encapsulated
    /// content, leaving the raw digest.
    /// </summary>
    private static byte[] unwrapOctet(byte[]? data)
    {
        if (data == null) return null!;
        if (data.Length >= 2 && data[0] == 0x04 && data[1] == data.Length - 2)
        {
            var inner = new byte[data.Length - 2];
            Array.Copy(data, 2, inner, 0, inner.Length);
            return inner;
        }
        return data;
    }

    /// <summary>
    /// Joins the ByteRange segments into one array, which is what the CMS /
    /// RFC 3161 digest is computed over.
    /// </summary>
    private static byte[] buildSignedData(byte[] fileBytes, int[] byteRange)
    {
        using var ms = new MemoryStream();
        for (int i = 0; i + 1 < byteRange.Length; i += 2)
        {
            long start = byteRange[i];
            long length = byteRange[i + 1];
            if (start < 0 || length < 0 || start > fileBytes.Length)
                continue;
            length = Math.Min(length, fileBytes.Length - start);
            ms.Write(fileBytes, (int)start, (int)length);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// True when the final ByteRange segment reaches the end of the file
    /// (allowing up to two trailing bytes).
    /// </summary>
    private static bool coversEnd(int[] byteRange, int fileLength)
    {
        if (byteRange.Length < 4)
            return false;
        int end = byteRange[^2] + byteRange[^1];
        return end >= fileLength - 2;
    }

    /// <summary>Drops trailing zero bytes.</summary>
    private static byte[] stripTrailingZeros(byte[] b)
    {
        int length = b.Length;
        while (length > 0 && b[length - 1] == 0)
            length--;
        if (length == b.Length) return b;
        var trimmed = new byte[length];
        Array.Copy(b, trimmed, length);
        return trimmed;
    }

    /// <summary>The PKCS#9 signing-time signed attribute (1.2.840.113549.1.9.5), if any.</summary>
    private static DateTime? signingTimeOf(SignerInfo? si)
    {
        if (si == null) return null;
        foreach (CryptographicAttributeObject attr in si.SignedAttributes)
        {
            if (attr.Oid?.Value != "1.2.840.113549.1.9.5")
                continue;
            foreach (var value in attr.Values)
                if (value is Pkcs9SigningTime time)
                    return time.SigningTime;
        }
        return null;
    }

    private static string? cnOf(X509Certificate2 cert, X509NameType type, bool issuer = false)
    {
        try
        {
            string name = cert.GetNameInfo(type, issuer);
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Value of one attribute (e.g. "L", "ST") in a distinguished name.</summary>
    private static string? attrOf(string? dn, string key)
    {
        if (string.IsNullOrEmpty(dn))
            return null;
        foreach (string part in dn.Split(','))
        {
            string item = part.Trim();
            if (item.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                string value = item.Substring(key.Length + 1).Trim().Trim('"');
                return value.Length > 0 ? value : null;
            }
        }
        return null;
    }

    /// <summary>Parses a PDF date (D:YYYYMMDDHHmmSS…) as local time; any offset is ignored.</summary>
    private static DateTime? ParsePdfDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;
        s = s.Trim();
        if (s.StartsWith("D:"))
            s = s.Substring(2);
        if (s.Length < 8)
            return null;

        try
        {
            int year = int.Parse(s.Substring(0, 4));
            int month = s.Length >= 6 ? int.Parse(s.Substring(4, 2)) : 1;
            int day = s.Length >= 8 ? int.Parse(s.Substring(6, 2)) : 1;
            int hour = s.Length >= 10 ? int.Parse(s.Substring(8, 2)) : 0;
            int minute = s.Length >= 12 ? int.Parse(s.Substring(10, 2)) : 0;
            int second = s.Length >= 14 ? int.Parse(s.Substring(12, 2)) : 0;
            return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Local);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// End of the signed byte range: how far into the file the signature reaches.
    /// </summary>
    internal static long coveredExtent(PdfSignature s)
    {
        if (s.ByteRange.Length < 4) return 0;
        return (long)s.ByteRange[s.ByteRange.Length - 2] + s.ByteRange[s.ByteRange.Length - 1];
    }
}
