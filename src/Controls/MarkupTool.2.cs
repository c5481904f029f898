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
    Eraser
}
