/*
 * Shows the status and properties of one PDF signature, chosen from a list, as a window with
 * overview, certificate and advanced pages. The constructor copies the signatures, picks the
 * current one into _sig and fills the picker when there is more than one; Populate then builds the
 * header, overview rows, certificate path and advanced rows from _sig. The certificate page's rows
 * are rebuilt by PopulateCertTab whenever the page, the tab, the path selection, the picked
 * signature or a revalidation changes. Revalidation runs on a worker thread and then refreshes the
 * pages; Copy_Click reads back the row lists Populate last built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdfCentral.Core;
using Microsoft.Win32;

namespace PdfCentral.Dialogs;

/// <summary>
/// A signature's status and properties, laid out the way Adobe Acrobat's
/// signature panel is: one screen gives you who signed, when, why, and a
/// verdict, and the others give you the certificate path and the raw
/// cryptographic detail a support desk actually asks for. Everything goes to a
/// single clipboard block too, which is the part that makes this useful for
/// triage rather than just for show.
/// </summary>
public partial class SignaturePropertiesDialog : Window
{
    /// <summary>
    /// One label/value row bound to the detail lists; values reach it through Add, which runs them
    /// through Clean.
    /// </summary>
    public sealed class InfoRow
    {
        public string Label { get; init; } = "";
        public string Value { get; init; } = "";
    }

    /// <summary>
    /// One line in the validity or signer lists: a glyph, the brush it is drawn in, and its text.
    /// </summary>
    public sealed class Bullet
    {
        // Colours for the tick, cross and warning glyphs.
        public static readonly Brush Ok = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1B, 0x7A, 0x3D));
        public static readonly Brush Bad = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC0, 0x39, 0x2B));
        public static readonly Brush Warn = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC7, 0x77, 0x00));

        public string Glyph { get; init; } = "\uE73E";
        public Brush Color { get; init; } = Brushes.Green;
        public string Text { get; init; } = "";

        /// <summary>
        /// A pass gets the Ok brush and the first glyph, a fail the Bad brush and the second; Warn
        /// is never chosen here and is used by the certificate path rows.
        /// </summary>
        public static Bullet Make(bool ok, string text) => new()
        {
            Glyph = ok ? "\uE73E" : "\uE711",
            Color = ok ? Ok : Bad,
            Text = text,
        };
    }

    /// <summary>
    /// One entry in the certificate path list; it keeps its node so that a selection can reach the
    /// node's certificate and status, and Indent moves each entry further right.
    /// </summary>
    public sealed class ChainItem
    {
        public PdfCertNode? Node { get; init; }
        public string Name { get; init; } = "";
        public string Tip { get; init; } = "";
        public string Glyph { get; init; } = "\uE73E";
        public Brush Color { get; init; } = Brushes.Gray;
        public Thickness Indent { get; init; }
    }

    /// <summary>
    /// Copied into a list so that a picker index is also an index here; _sig is the signature every
    /// page is built from, and _loading is set only while the constructor fills the picker.
    /// </summary>
    private readonly List<PdfSignature> _signatures;
    private PdfSignature _sig;
    private readonly string _documentName;
    private bool _loading;

    public SignaturePropertiesDialog(IEnumerable<PdfSignature> signatures,
                                     PdfSignature? selected, string documentName)
    {
        InitializeComponent();
        // A null sequence becomes an empty list, so the indexing and Count checks below never see
        // null.
        _signatures = signatures != null ? signatures.ToList() : new List<PdfSignature>();
        _documentName = documentName ?? "";
        // With no selection and an empty list, _sig ends up null despite the !, and Populate's
        // null check leaves every page as built in markup.
        _sig = selected ?? _signatures.FirstOrDefault()!;

        // The picker is only shown when there are at least two signatures to choose between.
        if (_signatures.Count > 1)
        {
            // Setting ItemsSource and SelectedIndex raises SelectionChanged; the flag makes that
            // handler return so it does not swap _sig and repopulate before the Populate call
            // below.
            _loading = true;
            SignaturePicker.ItemsSource = _signatures
                .Select(s => s.FieldLabel + " — " + s.SignerName).ToList();
            // IndexOf gives -1 when the chosen signature is not in the list, and Math.Max turns
            // that into 0, the first entry.
            SignaturePicker.SelectedIndex = Math.Max(0, _signatures.IndexOf(_sig));
            SignaturePicker.Visibility = Visibility.Visible;
            _loading = false;
        }
        Populate();

        // Hook for screenshots and automated checks: open this dialog with its
        // validation already performed.
        if (App.TestSigValidate)
            ContentRendered += (_, _) => Validate_Click(this, new RoutedEventArgs());
    }

    // ------------------------------------------------------------------
    //  Population
    // ------------------------------------------------------------------

    private void Populate()
    {
        // Header, overview, path and advanced rows are all rebuilt from _sig; setting the path
        // selection inside PopulateChain can itself lead to the certificate tab being rebuilt.
        if (_sig == null) return;
        Title = _sig.FieldLabel + " — signature properties";
        PopulateHeader();
        PopulateOverview();
        PopulateChain();
        PopulateAdvanced();
    }

    /// <summary>
    /// Valid and Invalid get their own green or red palette and glyph; any other status falls
    /// through to the amber one.
    /// </summary>
    private void PopulateHeader()
    {
        (string bg, string ring, string fg, string glyph) = _sig.Status switch
        {
            SignatureStatus.Valid => ("#EAF7EE", "#A6DCB4", "#1B7A3D", "\uE73E"),
            SignatureStatus.Invalid => ("#FCEBEC", "#F0B4B7", "#C0392B", "\uE711"),
            _ => ("#FFF7E6", "#F0D48A", "#C77700", "\uE897"),
        };
        HeaderBand.Background = Brush(bg);
        HeaderBand.BorderBrush = Brush(ring);
        HeaderIconRing.Background = Brush(fg);
        HeaderIcon.Text = glyph;
        HeadlineText.Text = _sig.HeadlineText;

        // The line under the headline joins whichever of the signing time and trust source are
        // present, so it is empty when both are missing.
        var sub = new List<string>();
        if (_sig.SignedTimeLocal.HasValue)
            sub.Add($"Signing time: {_sig.SignedTimeLocal:yyyy/MM/dd HH:mm:ss}");
        if (!string.IsNullOrWhiteSpace(_sig.TrustSource))
            sub.Add(_sig.TrustSource.TrimEnd('.'));
        HeadlineSub.Text = string.Join("   ·   ", sub);
    }

    private void PopulateOverview()
    {
        var rows = new List<InfoRow>();
        Add(rows, "Signed by", _sig.SignerName);
        Add(rows, "Issued by", _sig.IssuerName);
        Add(rows, "Reason", Or(_sig.Reason, "Not available"));
        // The local offset is appended to the time; an offset of +5:30 gives "+05'30'".
        Add(rows, "Date", _sig.SignedTimeLocal.HasValue
            ? _sig.SignedTimeLocal.Value.ToString("yyyy/MM/dd HH:mm:ss ") + LocalOffset(_sig.SignedTimeLocal.Value)
            : "Not available");
        Add(rows, "Location", Or(_sig.Location, "Not available"));
        Add(rows, "Contact", Or(_sig.ContactInfo, "Not available"));
        Add(rows, "Signature field", _sig.FieldLabel);
        // Certification is tested first, so a signature flagged as both certifying and a document
        // timestamp is shown as certifying.
        if (_sig.IsCertification) Add(rows, "Signature type", "Certifying (author) signature");
        else if (_sig.IsDocumentTimestamp) Add(rows, "Signature type", "Document timestamp");
        else Add(rows, "Signature type", "Approval signature");
        DetailRows.ItemsSource = rows;

        // Both bullet lists come from the signature's own summaries, each pass or fail mapped
        // through Bullet.Make.
        ValidityBullets.ItemsSource = _sig.ValiditySummary()
            .Select(b => Bullet.Make(b.Ok, b.Text)).ToList();
        SignerBullets.ItemsSource = _sig.SignerInfoSummary()
            .Select(b => Bullet.Make(b.Ok, b.Text)).ToList();
    }

    /// <summary>
    /// The certification path, leaf at the bottom, drawn as an indented list
    /// like Acrobat's "Signer's certificate chain" panel.
    /// </summary>
    private void PopulateChain()
    {
        // Entries are added in path order and each is indented 14 more than the one before, so the
        // third sits at 28 and the last one, the signer, sits deepest.
        var items = new List<ChainItem>();
        for (int i = 0; i < _sig.CertificatePath.Length; i++)
        {
            var node = _sig.CertificatePath[i];
            items.Add(new ChainItem
            {
                Node = node,
                Name = node.DisplayName,
                Tip = node.Ok ? node.Certificate?.Subject : node.StatusText,
                Glyph = node.Ok ? "\uE73E" : "\uE7BA",
                Color = node.Ok ? Bullet.Ok : Bullet.Warn,
                Indent = new Thickness(i * 14, 0, 0, 0),
            });
        }
        // When no path was built but the signer certificate is known, one warning entry is made
        // for it alone, marked as the leaf so the trust tab names its role.
        if (items.Count == 0 && _sig.Certificate != null)
            items.Add(new ChainItem
            {
                Node = new PdfCertNode { Certificate = _sig.Certificate, DisplayName = _sig.SignerName, IsLeaf = true },
                Name = _sig.SignerName,
                Tip = _sig.Certificate.Subject,
                Glyph = "\uE7BA",
                Color = Bullet.Warn,
            });

        ChainList.ItemsSource = items;
        // With an empty list this sets -1, which means no selection, and SelectedCert then falls
        // back to the signer certificate.
        ChainList.SelectedIndex = items.Count - 1; // leaf, which is the signer
        // Three outcomes: trusted, a path that completes without a trusted root, or no complete
        // path at all.
        PathStatus.Text = _sig.SignerTrusted
            ? "The selected certificate path is valid."
            : _sig.ChainBuilt
                ? "The path was built but its root is not trusted by this PC."
                : "A complete certificate path could not be built.";
        PathStatus.Foreground = _sig.SignerTrusted ? Bullet.Ok : Bullet.Warn;
    }

    /// <summary>
    /// Falls back to the signer certificate when nothing is selected or the selected node has no
    /// certificate.
    /// </summary>
    private X509Certificate2? SelectedCert
        => (ChainList.SelectedItem as ChainItem)?.Node?.Certificate ?? _sig?.Certificate;

    /// <summary>Fills the rows for whichever certificate tab is checked, for
    /// the certificate selected in the path.</summary>
    private void PopulateCertTab()
    {
        // The note and the revocation button are hidden first, so each tab starts clean and only a
        // tab that needs them shows them again.
        var cert = SelectedCert;
        var rows = new List<InfoRow>();
        CertNote.Visibility = Visibility.Collapsed;
        CheckRevocationButton.Visibility = Visibility.Collapsed;
        ExportCertButton.IsEnabled = cert != null;

        if (cert == null)
        {
            CertNote.Text = "No certificate is available for this signature.";
            CertNote.Visibility = Visibility.Visible;
            CertRows.ItemsSource = rows;
            return;
        }

        // The tab buttons are tested in order, and when none of the first four is checked the
        // policies rows are shown.
        if (CertTabSummary.IsChecked == true)
        {
            Add(rows, "Subject", NameOf(cert, false));
            Add(rows, "Organization", Or(Rdn(cert.Subject, "O"), "—"));
            Add(rows, "Issued by", NameOf(cert, true));
            Add(rows, "Valid from", cert.NotBefore.ToString("yyyy/MM/dd HH:mm:ss"));
            Add(rows, "Valid to", cert.NotAfter.ToString("yyyy/MM/dd HH:mm:ss"));
            // The signature's own usage list is used only when the selected certificate is the
            // very same object as the signer certificate; any other certificate has its usages
            // read from its extensions.
            Add(rows, "Intended usage", _sig.IntendedUsages.Length > 0 && ReferenceEquals(cert, _sig.Certificate)
                ? string.Join(", ", _sig.IntendedUsages)
                : string.Join(", ", UsagesOf(cert)));
            Add(rows, "Serial number", Spaced(cert.SerialNumber));
            Add(rows, "Key", KeyDescription(cert));
            var node = (ChainList.SelectedItem as ChainItem)?.Node;
            if (node != null && !node.Ok && !string.IsNullOrWhiteSpace(node.StatusText))
            {
                CertNote.Text = node.StatusText;
                CertNote.Foreground = Bullet.Warn;
                CertNote.Visibility = Visibility.Visible;
            }
        }
        else if (CertTabDetails.IsChecked == true)
        {
            Add(rows, "Version", "V" + cert.Version);
            Add(rows, "Serial number", Spaced(cert.SerialNumber));
            Add(rows, "Signature algorithm", FriendlyOid(cert.SignatureAlgorithm));
            Add(rows, "Issuer", cert.Issuer);
            Add(rows, "Valid from", cert.NotBefore.ToString("yyyy/MM/dd HH:mm:ss"));
            Add(rows, "Valid to", cert.NotAfter.ToString("yyyy/MM/dd HH:mm:ss"));
            Add(rows, "Subject", cert.Subject);
            Add(rows, "Public key", KeyDescription(cert));
            Add(rows, "SHA-1 thumbprint", Spaced(cert.Thumbprint));
            // The SHA-1 thumbprint comes with the certificate, while the SHA-256 one is computed
            // here over the certificate's DER bytes.
            Add(rows, "SHA-256 thumbprint", Spaced(Convert.ToHexString(SHA256.HashData(cert.RawData))));
            foreach (var ext in cert.Extensions)
            {
                // An extension with no friendly name is listed under its dotted OID.
                string name = string.IsNullOrWhiteSpace(ext.Oid?.FriendlyName) ? ext.Oid?.Value ?? "" : ext.Oid!.FriendlyName!;
                string value;
                // A malformed extension can throw while formatting; catching it keeps the
                // remaining extensions listed.
                try { value = ext.Format(false); }
                catch { value = "(unreadable)"; }
                // Some extensions format to very long text; the rows show
                // only the start of it.
                if (value.Length > 400) value = value[..400] + "…";
                Add(rows, name, value);
            }
        }
        else if (CertTabTrust.IsChecked == true)
        {
            var node = (ChainList.SelectedItem as ChainItem)?.Node;
            // A certificate counts as a trusted root when it is found in either root store, for
            // the current user or for the machine.
            bool inRootStore = IsInStore(cert, StoreName.Root) || IsInStore(cert, StoreName.AuthRoot);
            Add(rows, "Role in the path", node == null ? "Certificate"
                : node.IsRoot ? "Root certificate authority"
                : node.IsLeaf ? "Signer's certificate" : "Intermediate certificate authority");
            // Yes when found; No only for the root of the path; for any other certificate the
            // question does not apply.
            Add(rows, "In trusted-root store", inRootStore ? "Yes"
                : node is { IsRoot: true } ? "No"
                : "Not applicable — only the root of the path anchors trust");
            if (IsInStore(cert, StoreName.CertificateAuthority))
                Add(rows, "Intermediate store", "Present in the Windows intermediate-CA store");
            // The anchor is the first node flagged as root, or else the first node of the path.
            var root = _sig.CertificatePath.FirstOrDefault(n => n.IsRoot)
                       ?? _sig.CertificatePath.FirstOrDefault();
            if (root?.Certificate != null)
            {
                bool rootTrusted = IsInStore(root.Certificate, StoreName.Root) || IsInStore(root.Certificate, StoreName.AuthRoot);
                Add(rows, "Trust anchor", root.DisplayName + (rootTrusted ? " — in the Windows trusted-root store" : " — NOT in the Windows trusted-root store"));
            }
            Add(rows, "Chain result", _sig.SignerTrusted
                ? "Trusted: the path is valid up to a trusted root."
                : _sig.ChainBuilt ? "Not trusted: the path completes but its root is not trusted."
                : "Not trusted: no complete path could be built.");
            Add(rows, "Trusted for", string.Join(", ", UsagesOf(cert)));
            if (_sig.ChainStatusMessages.Length > 0)
                Add(rows, "Chain messages", string.Join("; ", _sig.ChainStatusMessages));
            CertNote.Text = "PDF Central evaluates trust against the Windows certificate store. Certificate "
                          + "authorities installed by your DSC token software are included, which is why a "
                          + "signature can be trusted here while another reader that keeps its own trust list "
                          + "reports it as unknown.";
            CertNote.Foreground = Brush("#5C6169");
            CertNote.Visibility = Visibility.Visible;
        }
        else if (CertTabRevocation.IsChecked == true)
        {
            // Three states: not checked, checked and fine, or checked and revoked.
            Add(rows, "Status", _sig.RevocationChecked ? (_sig.RevocationOk ? "Not revoked" : "REVOKED") : "Not checked");
            if (!string.IsNullOrWhiteSpace(_sig.RevocationDetail)) Add(rows, "Detail", _sig.RevocationDetail);
            // The two extensions that say where revocation can be checked.
            string crl = ExtensionText(cert, "2.5.29.31");
            string aia = ExtensionText(cert, "1.3.6.1.5.5.7.1.1");
            Add(rows, "CRL distribution", Or(crl, "None published in the certificate"));
            Add(rows, "Authority info access", Or(aia, "None published in the certificate"));
            CertNote.Text = _sig.RevocationChecked
                ? "Revocation was checked against the issuing authority over the network."
                : "Revocation is not checked automatically, because it needs a network request to the issuing "
                + "authority. Check it on demand below.";
            CertNote.Foreground = Brush("#5C6169");
            CertNote.Visibility = Visibility.Visible;
            CheckRevocationButton.Content = _sig.RevocationChecked ? "Check revocation again" : "Check revocation now";
            CheckRevocationButton.Visibility = Visibility.Visible;
        }
        else // policies
        {
            // Each extension is looked up by the OID beside its label, and an absent one shows as
            // "None".
            Add(rows, "Certificate policies", Or(ExtensionText(cert, "2.5.29.32"), "None"));
            Add(rows, "Policy mappings", Or(ExtensionText(cert, "2.5.29.33"), "None"));
            Add(rows, "Key usage", Or(ExtensionText(cert, "2.5.29.15"), "None"));
            Add(rows, "Extended key usage", Or(ExtensionText(cert, "2.5.29.37"), "None"));
            Add(rows, "Basic constraints", Or(ExtensionText(cert, "2.5.29.19"), "None"));
        }
        CertRows.ItemsSource = rows;
    }

    /// <summary>
    /// Fills the signature details, timestamp and coverage lists, which are also what Copy_Click
    /// reads back.
    /// </summary>
    private void PopulateAdvanced()
    {
        var adv = new List<InfoRow>();
        Add(adv, "Created using", Or(_sig.ProducerApp, "Not available"));
        Add(adv, "Handler (/Filter)", Or(_sig.Filter, "Not available"));
        Add(adv, "Encoding (/SubFilter)", Or(_sig.SubFilter, "Not available"));
        Add(adv, "Hash algorithm", Or(_sig.DigestAlgorithm, "Not available"));
        Add(adv, "Signature algorithm", Or(_sig.SignatureAlgorithm, "Not available"));
        if (_sig.KeySizeBits > 0) Add(adv, "Key size", $"{_sig.KeySizeBits} bits");
        // The size shown is the length of the stored PKCS#7 blob.
        Add(adv, "Signature size", _sig.Pkcs7 != null ? $"{_sig.Pkcs7.Length:N0} bytes" : "—");
        Add(adv, "Certificates supplied", _sig.EmbeddedCertificates.Count.ToString());
        AdvancedRows.ItemsSource = adv;

        var ts = new List<InfoRow>();
        // With no timestamp a single row says so, and the intro text explains that the stated time
        // cannot be proved.
        if (_sig.HasTimestamp)
        {
            Add(ts, "Timestamp authority", Or(_sig.TimestampAuthority, "Not available"));
            Add(ts, "Timestamp time", _sig.TimestampTimeLocal.HasValue
                ? _sig.TimestampTimeLocal.Value.ToString("yyyy/MM/dd HH:mm:ss") : "Not available");
            Add(ts, "Verified", _sig.TimestampVerified ? "Yes" : "No");
            Add(ts, "Authority certificate", _sig.TimestampCertExpired ? "Expired" : "Within its validity period");
            Add(ts, "Hash algorithm", Or(_sig.TimestampHashAlgorithm, "Not available"));
            Add(ts, "Policy OID", Or(_sig.TimestampPolicyOid, "Not stated"));
            TimestampIntro.Text = "Timestamps are signed just as documents are. For a timestamp to be valid, the "
                                + "timestamp authority that signed it must itself be trusted. The policy OID "
                                + "identifies how reliable the authority's time source is.";
        }
        else
        {
            Add(ts, "Embedded timestamp", "None — the signing time comes from the signer's own computer clock.");
            TimestampIntro.Text = "This signature carries no trusted timestamp, so the signing time it states "
                                + "cannot be proved independently.";
        }
        TimestampRows.ItemsSource = ts;

        var cov = new List<InfoRow>();
        Add(cov, "Covers whole document", _sig.CoversWholeDocument ? "Yes" : "No — there are later changes");
        Add(cov, "Revision", _sig.RevisionCount > 0 ? $"{_sig.RevisionIndex} of {_sig.RevisionCount}" : "—");
        if (_sig.ByteRange.Length > 0)
        {
            Add(cov, "Byte range", "[" + string.Join(" ", _sig.ByteRange) + "]");
            // A byte range lists offset and length pairs, so the lengths sit at odd indexes; [0
            // 1000 5000 200] gives 1,200 signed bytes.
            long signed = 0;
            for (int i = 1; i < _sig.ByteRange.Length; i += 2) signed += _sig.ByteRange[i];
            Add(cov, "Signed bytes", $"{signed:N0} of {_sig.FileLength:N0}");
        }
        if (_sig.IsCertification)
        {
            // The certifying signature's permission level 1, 2 or 3 gets its own wording; any
            // other value reads "Restricted".
            string perm = _sig.DocMdpPermission switch
            {
                1 => "No changes permitted",
                2 => "Form fill-in and signing permitted",
                3 => "Form fill-in, signing and commenting permitted",
                _ => "Restricted",
            };
            Add(cov, "Certification level", perm);
        }
        CoverageRows.ItemsSource = cov;
    }

    /// <summary>Shows one page, from wherever the caller asked: "overview",
    /// "certificate" or "advanced", and optionally one certificate tab. Any
    /// other value leaves the current selection as it is.</summary>
    public void SelectPage(string page, string? certTab = null)
    {
        // The page is set before the certificate tab, and an unknown or null value leaves that
        // choice as it was.
        switch ((page ?? "").Trim().ToLowerInvariant())
        {
            case "certificate": NavCertificate.IsChecked = true; break;
            case "advanced": NavAdvanced.IsChecked = true; break;
            case "overview": NavOverview.IsChecked = true; break;
        }
        switch ((certTab ?? "").Trim().ToLowerInvariant())
        {
            case "details": CertTabDetails.IsChecked = true; break;
            case "trust": CertTabTrust.IsChecked = true; break;
            case "revocation": CertTabRevocation.IsChecked = true; break;
            case "policies": CertTabPolicies.IsChecked = true; break;
            case "summary": CertTabSummary.IsChecked = true; break;
        }
    }

    // ------------------------------------------------------------------
    //  Interaction
    // ------------------------------------------------------------------

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the window is being built, before the pages exist; the null check
        // skips that.
        if (PageOverview == null) return;
        PageOverview.Visibility = NavOverview.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageCertificate.Visibility = NavCertificate.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageAdvanced.Visibility = NavAdvanced.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // The certificate rows are only rebuilt when the certificate page is the one shown.
        if (NavCertificate.IsChecked == true) PopulateCertTab();
    }

    private void CertTab_Checked(object sender, RoutedEventArgs e)
    {
        if (CertRows == null) return; // fires while the tab is being built
        PopulateCertTab();
    }

    private void ChainList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CertRows == null) return;
        PopulateCertTab();
    }

    /// <summary>
    /// Switches _sig to the picked signature and rebuilds everything for it.
    /// </summary>
    private void SignaturePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        int i = SignaturePicker.SelectedIndex;
        // SelectedIndex is -1 when the picker is cleared, and an out-of-range index is ignored the
        // same way.
        if (i < 0 || i >= _signatures.Count) return;
        _sig = _signatures[i];
        Populate();
        // Populate may leave the path selection unchanged and so not rebuild the certificate rows;
        // this call makes sure they match the new signature.
        if (NavCertificate.IsChecked == true) PopulateCertTab();
    }

    private void ShowCertificate_Click(object sender, RoutedEventArgs e)
        => NavCertificate.IsChecked = true;

    /// <summary>
    /// Revalidates the current signature, revocation included, and then redraws the pages.
    /// </summary>
    private async void Validate_Click(object sender, RoutedEventArgs e)
    {
        // Nothing can be validated without a signer certificate.
        if (_sig?.Certificate == null) return;
        // Both buttons stay disabled until the run ends, so a second run cannot start while one is
        // in progress.
        ValidateButton.IsEnabled = false;
        CheckRevocationButton.IsEnabled = false;
        BusyText.Visibility = Visibility.Visible;
        // The local copy pins the signature being checked, so picking another one during the await
        // does not change which signature is reported.
        var sig = _sig;
        // Validation runs on a worker thread to keep the window responsive; an exception is logged
        // and swallowed, so the refresh below still happens.
        try { await Task.Run(() => PdfSignatureValidator.Revalidate(sig, checkRevocation: true)); }
        catch (Exception ex) { App.LogCrash(ex); }
        BusyText.Visibility = Visibility.Collapsed;
        ValidateButton.IsEnabled = true;
        CheckRevocationButton.IsEnabled = true;
        Populate();
        if (NavCertificate.IsChecked == true) PopulateCertTab();
        // Set after every run, even one that threw, and always to the signature that was checked.
        RevalidatedSignature = sig;
    }

    /// <summary>
    /// The last signature revalidated in this window, or null if none was.
    /// </summary>
    public PdfSignature? RevalidatedSignature { get; private set; }

    /// <summary>
    /// Saves the selected certificate as a DER .cer file named after its simple name.
    /// </summary>
    private void ExportCertificate_Click(object sender, RoutedEventArgs e)
    {
        var cert = SelectedCert;
        if (cert == null) return;
        var dlg = new SaveFileDialog
        {
            Title = "Export certificate",
            Filter = "Certificate (*.cer)|*.cer|All files (*.*)|*.*",
            FileName = SafeName(cert.GetNameInfo(X509NameType.SimpleName, false)) + ".cer",
        };
        if (dlg.ShowDialog(this) != true) return;
        // A write failure is shown in a message box instead of being thrown.
        try { File.WriteAllBytes(dlg.FileName, cert.Export(X509ContentType.Cert)); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Export failed", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Saves the signature's raw PKCS#7 bytes as a .p7s file named after the document, or
    /// "signature" when there is no document name.
    /// </summary>
    private void ExportPkcs7_Click(object sender, RoutedEventArgs e)
    {
        if (_sig?.Pkcs7 == null) return;
        var dlg = new SaveFileDialog
        {
            Title = "Export signature",
            Filter = "PKCS#7 signature (*.p7s)|*.p7s|All files (*.*)|*.*",
            FileName = SafeName(_documentName.Length > 0 ? Path.GetFileNameWithoutExtension(_documentName) : "signature") + ".p7s",
        };
        if (dlg.ShowDialog(this) != true) return;
        try { File.WriteAllBytes(dlg.FileName, _sig.Pkcs7); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Export failed", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// The detail, signature, timestamp and coverage rows are taken from the lists as last
    /// populated, while the bullets and path are re-read from _sig with [ok] and [!] in place of
    /// glyphs; the certificate tab's rows are left out.
    /// </summary>
    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (_sig == null) return;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(_sig.HeadlineText);
        if (!string.IsNullOrWhiteSpace(_documentName)) sb.AppendLine($"Document: {_documentName}");
        sb.AppendLine();
        AppendRows(sb, "Details", DetailRows.ItemsSource as IEnumerable<InfoRow>);
        sb.AppendLine("Validity summary");
        foreach (var b in _sig.ValiditySummary()) sb.AppendLine($"  {(b.Ok ? "[ok]" : "[!]")} {b.Text}");
        sb.AppendLine();
        sb.AppendLine("Signer info");
        foreach (var b in _sig.SignerInfoSummary()) sb.AppendLine($"  {(b.Ok ? "[ok]" : "[!]")} {b.Text}");
        sb.AppendLine();
        sb.AppendLine("Certification path");
        foreach (var n in _sig.CertificatePath)
            sb.AppendLine($"  {n.DisplayName}{(n.Ok ? "" : "  (" + n.StatusText + ")")}");
        sb.AppendLine();
        AppendRows(sb, "Signature details", AdvancedRows.ItemsSource as IEnumerable<InfoRow>);
        AppendRows(sb, "Timestamp", TimestampRows.ItemsSource as IEnumerable<InfoRow>);
        AppendRows(sb, "Document coverage", CoverageRows.ItemsSource as IEnumerable<InfoRow>);
        // Setting the clipboard can fail, for example when another process holds it open, so the
        // error is shown instead of thrown.
        try { Clipboard.SetText(sb.ToString()); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Copy failed", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// A list that is not an InfoRow sequence, or null, leaves its whole section out, title
    /// included.
    /// </summary>
    private static void AppendRows(System.Text.StringBuilder sb, string title, IEnumerable<InfoRow>? rows)
    {
        if (rows == null) return;
        sb.AppendLine(title);
        foreach (var r in rows) sb.AppendLine($"  {r.Label}: {r.Value}");
        sb.AppendLine();
    }

    // ------------------------------------------------------------------
    //  Formatting helpers
    // ------------------------------------------------------------------

    private static void Add(List<InfoRow> rows, string label, string? value)
    {
        // A row with a blank label is dropped, while a blank value is kept as an empty string.
        if (string.IsNullOrWhiteSpace(label)) return;
        rows.Add(new InfoRow { Label = label, Value = Clean(value) });
    }

    /// <summary>
    /// Turns runs of spaces and control characters into single spaces and
    /// drops them at the start and end. A certificate's subject and a signer's
    /// reason come straight from the signature, so they can carry tabs, stray
    /// CR/LF pairs and other junk.
    /// </summary>
    private static string Clean(string? value)
    {
        // A pending space is only written before a following character, so leading and trailing
        // runs vanish: "  a\t\r\nb  " becomes "a b".
        if (string.IsNullOrEmpty(value)) return "";
        var sb = new System.Text.StringBuilder(value.Length);
        bool pendingSpace = false;
        foreach (char c in value)
        {
            if (char.IsControl(c) || c == ' ') { if (sb.Length > 0) pendingSpace = true; continue; }
            if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Whitespace-only counts as missing, and a value that is kept is trimmed.
    /// </summary>
    private static string Or(string? value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>
    /// Parses a "#RRGGBB" string into a brush.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
        => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;

    /// <summary>
    /// Uses the simple name of the subject or issuer, and falls back to the full distinguished name
    /// when that is blank or cannot be read.
    /// </summary>
    private static string NameOf(X509Certificate2 cert, bool issuer)
    {
        try
        {
            string s = cert.GetNameInfo(X509NameType.SimpleName, issuer);
            return string.IsNullOrWhiteSpace(s) ? (issuer ? cert.Issuer : cert.Subject) : s;
        }
        catch { return issuer ? cert.Issuer : cert.Subject; }
    }

    /// <summary>Pulls one value out of a distinguished name: <c>Rdn(dn, "O")</c>.</summary>
    private static string? Rdn(string dn, string key)
    {
        // Splits on commas, matches the key case-insensitively and returns the first hit with
        // surrounding quotes removed; "CN=Signer, O=Org One" with key "O" gives "Org One", and no
        // match gives null.
        if (string.IsNullOrEmpty(dn)) return null;
        foreach (string part in dn.Split(','))
        {
            string t = part.Trim();
            if (t.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                return t[(key.Length + 1)..].Trim().Trim('"');
        }
        return null;
    }

    /// <summary>Serial numbers and thumbprints come as one continuous hex
    /// string; this pairs the digits up, in lower case.</summary>
    private static string Spaced(string hex)
    {
        // An odd digit count leaves a single digit at the end: "0A1B2" becomes "0a 1b 2".
        if (string.IsNullOrEmpty(hex)) return "";
        var sb = new System.Text.StringBuilder(hex.Length + hex.Length / 2);
        for (int i = 0; i < hex.Length; i += 2)
        {
            if (i > 0) sb.Append(' ');
            sb.Append(hex, i, Math.Min(2, hex.Length - i));
        }
        return sb.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Tries an RSA key, then an ECDSA key, giving for example "RSA 2048 bits"; other key types, or
    /// a failure to read the key, fall back to the algorithm's friendly name.
    /// </summary>
    private static string KeyDescription(X509Certificate2 cert)
    {
        try
        {
            using var rsa = cert.GetRSAPublicKey();
            if (rsa != null) return $"RSA {rsa.KeySize} bits";
            using var ec = cert.GetECDsaPublicKey();
            if (ec != null) return $"ECDSA {ec.KeySize} bits";
        }
        catch { }
        return cert.PublicKey?.Oid?.FriendlyName ?? "Unknown";
    }

    /// <summary>
    /// Gives "name (dotted OID)" when a friendly name exists, the dotted OID alone otherwise, and
    /// an empty string for null.
    /// </summary>
    private static string FriendlyOid(Oid? oid)
        => oid == null ? "" : string.IsNullOrWhiteSpace(oid.FriendlyName) ? oid.Value! : $"{oid.FriendlyName} ({oid.Value})";

    /// <summary>
    /// Five key usage flags are named, enhanced key usages are added without duplicates, and an
    /// empty result reads "Not restricted"; an exception keeps whatever was collected up to that
    /// point.
    /// </summary>
    private static string[] UsagesOf(X509Certificate2 cert)
    {
        var result = new List<string>();
        try
        {
            foreach (var ext in cert.Extensions)
            {
                if (ext is X509KeyUsageExtension ku)
                {
                    var f = ku.KeyUsages;
                    if (f.HasFlag(X509KeyUsageFlags.DigitalSignature)) result.Add("Digital Signature");
                    if (f.HasFlag(X509KeyUsageFlags.NonRepudiation)) result.Add("Non-Repudiation");
                    if (f.HasFlag(X509KeyUsageFlags.KeyEncipherment)) result.Add("Key Encipherment");
                    if (f.HasFlag(X509KeyUsageFlags.KeyCertSign)) result.Add("Certificate Signing");
                    if (f.HasFlag(X509KeyUsageFlags.CrlSign)) result.Add("CRL Signing");
                }
                else if (ext is X509EnhancedKeyUsageExtension eku)
                {
                    foreach (var o in eku.EnhancedKeyUsages)
                    {
                        // This one OID is given the label "Document Signing"; the others use their
                        // friendly name or dotted value.
                        string name = o.Value == "1.2.840.113583.1.1.5" ? "Document Signing"
                                    : string.IsNullOrWhiteSpace(o.FriendlyName) ? o.Value! : o.FriendlyName!;
                        if (!result.Contains(name)) result.Add(name);
                    }
                }
            }
        }
        catch { }
        if (result.Count == 0) result.Add("Not restricted");
        return result.ToArray();
    }

    /// <summary>An X.509v3 extension's own formatted value, by OID, cut
    /// short when it runs long.</summary>
    private static string ExtensionText(X509Certificate2 cert, string oid)
    {
        // The first extension with a matching OID is formatted, trimmed and cut at 600 characters;
        // an absent extension or a formatting error gives "", which callers replace through Or.
        try
        {
            foreach (var ext in cert.Extensions)
                if (ext.Oid?.Value == oid)
                {
                    string t = ext.Format(false).Trim();
                    return t.Length > 600 ? t[..600] + "…" : t;
                }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Matches by thumbprint; OpenExistingOnly keeps a store that does not exist from being
    /// created, and the open fails instead.
    /// </summary>
    private static bool IsInStore(X509Certificate2 cert, StoreName name)
    {
        // Checks the current user and the machine independently, so a store
        // that cannot be opened does not stop the other from being read.
        foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
        {
            try
            {
                using var store = new X509Store(name, location);
                store.Open(OpenFlags.OpenExistingOnly);
                if (store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Count > 0)
                    return true;
            }
            catch { }
        }
        return false;
    }

    /// <summary>
    /// The offset is taken for that moment, so daylight saving applies; hours and minutes are made
    /// positive separately because both are negative for a negative offset, so -3:30 gives
    /// "-03'30'".
    /// </summary>
    private static string LocalOffset(DateTime t)
    {
        var off = TimeZoneInfo.Local.GetUtcOffset(t);
        return $"{(off < TimeSpan.Zero ? "-" : "+")}{Math.Abs(off.Hours):00}'{Math.Abs(off.Minutes):00}'";
    }

    /// <summary>Makes a filename out of a certificate subject, which is full of
    /// characters Windows refuses in paths.</summary>
    private static string SafeName(string? s)
    {
        // Each character Windows forbids in a file name becomes an underscore, so "A/B" gives
        // "A_B", and a blank name gives "certificate".
        if (string.IsNullOrWhiteSpace(s)) return "certificate";
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s.Trim();
    }
}
