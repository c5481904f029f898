using System.Windows;

namespace PdfCentral.Core;

public enum AnnotKind
{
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
    FreeText,
}
