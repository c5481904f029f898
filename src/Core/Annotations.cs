using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;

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

public enum LinkKind
{
    PageDest,
    Uri,
}
