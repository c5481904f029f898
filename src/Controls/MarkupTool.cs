/*
 * Lists the markup tools a user can pick, plus None and Eraser.
 */
namespace PdfCentral.Controls;

public enum MarkupTool
{
    None,
    Highlight,
    Underline,
    StrikeOut,
    Squiggly,
    Ink,
    Note,
    Square,
    Circle,
    Line,
    Arrow,
    TextBox,
    Eraser,
}
