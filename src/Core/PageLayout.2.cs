/*
 * Lists page layouts: single pages, facing pages, or facing with cover.
 */
namespace PdfCentral.Core;

public enum PageLayout
{
    Single,
    Facing,
    FacingCover,
}
