using System.Windows;

namespace PdfCentral.Core;

/// <summary>A widget (form control) on a page.
/// One entry per widget annotation; several widgets may share a field name
/// (a form control may occupy several widgets).
/// </summary>
public sealed class PdfFormField
{
    public int Page;
    public int AnnotIndex; // index of the widget annotation on its page
    public string Name = "";
    public string Value = "";
    public string[] Options = Array.Empty<string>();
    public string ExportValue = "";   // on-state for checkbox/radio widgets
    public int ControlIndex = -1;    // radio/checkbox radio-group index, -1 = unique
    public FormFieldKind Kind;
    public Rect Rect;
    public bool ReadOnly, Required;

    public bool IsChecked
        => (Kind is FormFieldKind.CheckBox or FormFieldKind.RadioButton)
           && !string.IsNullOrEmpty(Value) && !Value.Equals("Off", StringComparison.OrdinalIgnoreCase);

    public bool IsEditable => !ReadOnly && Kind != FormFieldKind.Unsupported;

    public string Label => string.IsNullOrWhiteSpace(Name) ? $"Field {AnnotIndex + 1}" : Name;

    public static FormFieldKind KindFor(int pdfiumType, int flags)
        => pdfiumType switch
        {
            6 => (flags & 4096) != 0 ? FormFieldKind.MultilineText : FormFieldKind.Text, // TEXTFIELD
            2 => FormFieldKind.CheckBox,                                                // CHECKBOX
            3 => FormFieldKind.RadioButton,                                             // RADIOBUTTON
            4 => FormFieldKind.ComboBox,                                                // COMBOBOX
            5 => FormFieldKind.ListBox,                                                 // LISTBOX
            _ => FormFieldKind.Unsupported,
        };
}

/// <summary>
/// A value to write onto one widget, consumed by <see cref="Native.FormFillEmit"/>.
/// Text widgets include combo/list boxes; CheckBox/RadioButton is on/off via the export state.
/// </summary>
public sealed class FormFieldEdit
{
    public int Page;
    public int AnnotIndex;
    public FormFieldKind Kind;
    public string Name = "";
    public string Value = "";   // text/selection value; "" or "Off" toggles the widget off
    // For text/combo/list widgets: the font size used to draw the value over the widget
    // rect when regenerating its appearance; 0 or less falls back to 11.
    public double FontSize = 11d;
}
