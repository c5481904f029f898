/*
 * Lists the annotation kinds, from text markup to shapes and free text.
 */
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
