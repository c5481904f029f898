/*
 * Tests the viewing helpers: the page tone filter on 4-byte pixels, the lenient parsing of tone
 * and layout names, permission flags on encrypted files, and paper-size descriptions.
 */
using PdfCentral.Core;
using Xunit;

namespace PdfCentral.Tests;

public class ViewingTests
{
    [Fact]
    public void NightInvertsAndSepiaScalesColoursButNeverAlpha()
    {
        var night = new byte[] { 0, 200, 255, 77 };
        PageToneFilter.Apply(night, PageTone.Night);
        // Night inverts each colour byte as 255 minus the value: 0 becomes 255, 200 becomes 55,
        // 255 becomes 0. The fourth byte, 77, is left alone.
        Assert.Equal(new byte[] { 255, 55, 0, 77 }, night);

        var sepia = new byte[] { 200, 200, 200, 10 };
        PageToneFilter.Apply(sepia, PageTone.Sepia);
        // Sepia scales grey 200 differently per channel, giving 164, 187 and 200, and leaves the
        // fourth byte as is.
        Assert.Equal(new byte[] { 164, 187, 200, 10 }, sepia);

        var normal = new byte[] { 1, 2, 3, 4 };
        PageToneFilter.Apply(normal, PageTone.Normal);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, normal);
    }

    [Fact]
    public void ToneAndLayoutNamesFallBackToTheDefaults()
    {
        // Names are trimmed and matched without regard to case, with synonyms; an unknown name or
        // null gives the default.
        Assert.Equal(PageTone.Night, PageToneFilter.Parse("  Dark "));
        Assert.Equal(PageTone.Sepia, PageToneFilter.Parse("warm"));
        Assert.Equal(PageTone.Normal, PageToneFilter.Parse("light"));
        Assert.Equal(PageTone.Normal, PageToneFilter.Parse(null));

        Assert.Equal(PageLayout.Facing, PageLayoutParser.Parse("Spread"));
        Assert.Equal(PageLayout.FacingCover, PageLayoutParser.Parse(" book"));
        Assert.Equal(PageLayout.Single, PageLayoutParser.Parse("compact"));
        Assert.Equal(PageLayout.Single, PageLayoutParser.Parse(null));
    }

    [Fact]
    public void PermissionsApplyOnlyToEncryptedFiles()
    {
        var plain = new PdfDocumentInfo { Permissions = 0 };
        Assert.True(plain.AllowPrint && plain.AllowCopy);

        // Clearing the low four bits clears PDF permission bits 3 and 4 (print and modify), while
        // bit 5 (copy) stays set.
        var locked = new PdfDocumentInfo { Encrypted = true, SecurityRevision = 3, Permissions = 0xFFFFFFF0 };
        Assert.False(locked.AllowPrint);
        Assert.False(locked.AllowModify);
        Assert.True(locked.AllowCopy);
        Assert.Equal("Password security, revision 3", locked.SecuritySummary);

        // An encrypted file whose permissions were never set is still expected to allow printing.
        Assert.True(new PdfDocumentInfo { Encrypted = true }.AllowPrint);
    }

    [Fact]
    public void PaperNamesMatchEitherOrientation()
    {
        // At 72 points per inch, 595 x 842 points is 8.26 x 11.69 inches, or 210 x 297 mm, which
        // is A4.
        Assert.Equal("210 x 297 mm (8.26 x 11.69 in), A4", PdfDocumentInfo.DescribePageSize(595, 842));
        Assert.EndsWith(", Letter", PdfDocumentInfo.DescribePageSize(792, 612));
        // A size that matches no paper in either orientation gets no name, so no comma.
        Assert.DoesNotContain(",", PdfDocumentInfo.DescribePageSize(500, 500));
    }
}
