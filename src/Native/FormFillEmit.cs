using System.Text;
using PdfCentral.Core;

namespace PdfCentral.Native;

/// <summary>
/// Writes form-field values onto a document through PDFium's annotation APIs.
/// <para>
/// - Text / combo / list: typed, or picked from the options, through the form environment, which
///   writes the field's value and redraws its widgets when focus ends; without one,
///   <c>FPDFAnnot_SetStringValue("V")</c>, then the widget's old appearance is dropped.
/// - CheckBox / RadioButton: a click through the form environment when the state differs, which
///   writes /V and /AS as names, and focus ended so the click stands before the next; without
///   one, <c>FPDFAnnot_SetStringValue("V")</c> and <c>FPDFAnnot_SetStringValue("AS", v)</c>.
/// </para>
/// </summary>
internal static class FormFillEmit
{
    /// <summary>
    /// Writes each edit onto <paramref name="formDoc"/>'s matching widget and returns how many
    /// were applied. <paramref name="formEnv"/> is the form handle or <see cref="IntPtr.Zero"/>;
    /// widgets that cannot be loaded are skipped.
    /// </summary>
    public static int EditInto(nint formDoc, nint formEnv, IEnumerable<FormFieldEdit> edits)
    {
        StringBuilder log = new();   // diagnostic: per-field result
        if (formDoc == nint.Zero || edits is null)
            return 0;

        int applied = 0;

        // Group by page so each page is loaded once.
        foreach (IGrouping<int, FormFieldEdit> group in edits.GroupBy(e => e.Page).OrderBy(g => g.Key))
        {
            nint page = PdfiumNative.FPDF_LoadPage(formDoc, group.Key);
            if (page == nint.Zero)
                continue;

            try
            {
                if (formEnv != nint.Zero) PdfiumNative.FORM_OnAfterLoadPage(page, formEnv);

                foreach (FormFieldEdit e in group)
                {
                    nint annot = PdfiumNative.FPDFPage_GetAnnot(page, e.AnnotIndex);
                    if (annot == nint.Zero)
                        continue;
                    try
                    {
                        if (ApplyOne(formEnv, page, annot, e, log)) applied++;
                    }
                    finally
                    {
                        PdfiumNative.FPDFPage_CloseAnnot(annot);
                    }
                }
                PdfiumNative.FPDFPage_GenerateContent(page);
                // Loaded again, the page's widgets that lost their appearance get one drawn from /V.
                if (formEnv != nint.Zero)
                {
                    PdfiumNative.FORM_OnBeforeClosePage(page, formEnv);
                    PdfiumNative.FORM_OnAfterLoadPage(page, formEnv);
                }
            }
            finally
            {
                if (formEnv != nint.Zero) PdfiumNative.FORM_OnBeforeClosePage(page, formEnv);
                PdfiumNative.FPDF_ClosePage(page);
            }
        }
        EditResultLog = log.ToString();
        return applied;
    }

    /// <summary>Dispatches by field kind: text-like: typed or picked; check/radio: toggling.</summary>
    private static bool ApplyOne(nint formEnv, nint page, nint annot, FormFieldEdit e, StringBuilder log)
    {
        switch (e.Kind)
        {
            case FormFieldKind.CheckBox:
            case FormFieldKind.RadioButton:
                // Check/radio on/off lives in the /AS appearance-state key, a name like /V. PDFium
                // writes names only through the form environment, where a click toggles the widget.
                string want = string.IsNullOrEmpty(e.Value) ? "Off" : e.Value;  // "Off" = unchecked
                if (formEnv != nint.Zero)
                {
                    bool on = want != "Off";
                    if ((PdfiumNative.FPDFAnnot_IsChecked(formEnv, annot) != 0) != on && native_pdf.annot_rect(annot, out var b) != 0)
                    {
                        double x = (b.X0 + b.X1) / 2, y = (b.Y0 + b.Y1) / 2;
                        PdfiumNative.FORM_OnLButtonDown(formEnv, page, 0, x, y);
                        PdfiumNative.FORM_OnLButtonUp(formEnv, page, 0, x, y);
                        PdfiumNative.FORM_ForceToKillFocus(formEnv);
                    }
                    bool done = (PdfiumNative.FPDFAnnot_IsChecked(formEnv, annot) != 0) == on;
                    log.AppendLine($"      {e.Name}: clicked to {want}: {(done ? "ok" : "refused")}");
                    return done;
                }
                int rVal = PdfiumNative.FPDFAnnot_SetStringValue(annot, "V", want);
                int rAs = PdfiumNative.FPDFAnnot_SetStringValue(annot, "AS", want);
                log.AppendLine($"      {e.Name}: SetStringValue V={rVal} AS={rAs}");
                return rVal != 0;

            case FormFieldKind.Text:
            case FormFieldKind.MultilineText:
            case FormFieldKind.ComboBox:
            case FormFieldKind.ListBox:
                // Through the form environment the value goes to the field, which may be the
                // widget's parent, and every widget of the field is redrawn when focus ends: a
                // listed option is picked by its index, anything else typed over the old text.
                if (formEnv != nint.Zero && PdfiumNative.FORM_SetFocusedAnnot(formEnv, annot) != 0)
                {
                    int pick = -1;
                    if (e.Kind is FormFieldKind.ComboBox or FormFieldKind.ListBox)
                        for (int i = native_pdf.field_option_count(formEnv, annot) - 1; i >= 0 && pick < 0; i--)
                            if (native_pdf.field_option(formEnv, annot, i) == e.Value) pick = i;
                    if (pick >= 0)
                        PdfiumNative.FORM_SetIndexSelected(formEnv, page, pick, 1);
                    else
                    {
                        PdfiumNative.FORM_SelectAllText(formEnv, page);
                        PdfiumNative.FORM_ReplaceSelection(formEnv, page, e.Value ?? "");
                    }
                    PdfiumNative.FORM_ForceToKillFocus(formEnv);
                    log.AppendLine($"      {e.Name}: {(pick >= 0 ? "picked" : "typed")} '{e.Value}'");
                    return true;
                }
                int r = PdfiumNative.FPDFAnnot_SetStringValue(annot, "V", e.Value ?? "");
                log.AppendLine($"      {e.Name}: SetStringValue V={r}");
                DropAppearance(annot);
                return r != 0;

            default:
                return false;
        }
    }

    /// <summary>Diagnostic: the result of the last <see cref="EditInto"/> call (per-field SetStringValue).</summary>
    public static string EditResultLog = "";

    #region Drop appearance
    /// <summary>
    /// Drops the widget's appearance, which still shows the old value. PDFium draws page objects
    /// into ink and stamp appearances only, so the widget's new appearance is drawn from /V by the
    /// form environment when EditInto loads the page again.
    /// </summary>
    private static void DropAppearance(nint annot) => PdfiumNative.FPDFAnnot_SetAP(annot, 0, null);
    #endregion
}
