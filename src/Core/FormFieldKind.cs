/*
 * Lists the form field kinds, with Unsupported for every other kind.
 */
namespace PdfCentral.Core;

public enum FormFieldKind
{
    Unsupported,
    Text,
    MultilineText,
    CheckBox,
    RadioButton,
    ComboBox,
    ListBox,
}
