using System.Text;
using PdfCentral.Core;

namespace PdfCentral.Native;

/// <summary>
/// Writes form-field values onto a document through PDFium's annotation APIs.
/// <para>
/// - Text / combo / list: <c>FPDFAnnot_SetStringValue("V")</c>, then the widget's appearance is redrawn.
/// - CheckBox / RadioButton: <c>FPDFAnnot_SetStringValue("V")</c> and
///   <c>FPDFAnnot_SetStringValue("AS", v)</c>.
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
                float pageH = PdfiumNative.FPDF_GetPageHeightF(page);

                foreach (FormFieldEdit e in group)
                {
                    nint annot = PdfiumNative.FPDFPage_GetAnnot(page, e.AnnotIndex);
                    if (annot == nint.Zero)
                        continue;
                    try
                    {
                        bool ok = ApplyOne(formDoc, annot, pageH, e, log);
                        if (ok) applied++;
                    }
                    finally
                    {
                        PdfiumNative.FPDFPage_CloseAnnot(annot);
                    }
                }
                PdfiumNative.FPDFPage_GenerateContent(page);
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

    /// <summary>Dispatches by field kind: text-like ? SetStringValue(/V); check/radio ? toggling.</summary>
    private static bool ApplyOne(nint doc, nint annot, float pageH, FormFieldEdit e, StringBuilder log)
    {
        switch (e.Kind)
        {
            case FormFieldKind.CheckBox:
            case FormFieldKind.RadioButton:
                // Check/radio on/off lives in the /AS appearance-state key.
                string want = string.IsNullOrEmpty(e.Value) ? "Off" : e.Value;  // "Off" = unchecked
                int rVal = PdfiumNative.FPDFAnnot_SetStringValue(annot, "V", want);
                int rAs = PdfiumNative.FPDFAnnot_SetStringValue(annot, "AS", want);
                log.AppendLine($"      {e.Name}: SetStringValue V={rVal} AS={rAs}");
                return rVal != 0;

            case FormFieldKind.Text:
            case FormFieldKind.MultilineText:
            case FormFieldKind.ComboBox:
            case FormFieldKind.ListBox:
                int r = PdfiumNative.FPDFAnnot_SetStringValue(annot, "V", e.Value ?? "");
                log.AppendLine($"      {e.Name}: SetStringValue V={r}");
                RegenerateAppearance(doc, annot, pageH, e);
                return r != 0;

            default:
                return false;
        }
    }

    /// <summary>Diagnostic: the result of the last <see cref="EditInto"/> call (per-field SetStringValue).</summary>
    public static string EditResultLog = "";

    #region Generate appearance
    /// <summary>
    /// Redraws the widget's appearance: removes its current objects, then adds one Helvetica
    /// text object per value line, black, 2 pt in from the left edge of the widget rect.
    /// Single-line values are centered vertically; multiline values start at the top and
    /// move down one leading per line.
    /// </summary>
    private static void RegenerateAppearance(nint doc, nint annot, float pageH, FormFieldEdit e)
    {
        string text = e.Value ?? "";
        if (PdfiumNative.FPDFAnnot_GetRect(annot, out PdfiumNative.FS_RECTF r) == 0)
            return;

        float left = Math.Min(r.left, r.right);
        float right = Math.Max(r.left, r.right);
        float bottom = Math.Min(r.bottom, r.top);
        float top = Math.Max(r.bottom, r.top);
        double w = right - left;
        double h = top - bottom;
        if (w < 2 || h < 2)
            return;

        for (int i = PdfiumNative.FPDFAnnot_GetObjectCount(annot) - 1; i >= 0; i--)
            PdfiumNative.FPDFAnnot_RemoveObject(annot, i);

        double fontSize = e.FontSize > 0 ? e.FontSize : 11.0;
        if (fontSize > h - 3) fontSize = Math.Max(6, h - 3); // keep the text inside narrow widget rects
        bool multiline = e.Kind == FormFieldKind.MultilineText;
        List<string> lines;
        if (!multiline)
        {
            lines = new List<string> { text };
        }
        else
        {
            lines = WrapText(text, w - 4, fontSize);
        }

        double leading = fontSize * 1.2;
        double baseY = multiline
            ? (top - fontSize - 2)
            : (bottom + (h - fontSize) / 2.0 + fontSize * 0.18);

        foreach (string line in lines)
        {
            if (baseY < bottom - 1) break;
            nint font = PdfiumNative.FPDFPageObj_NewTextObj(doc, "Helvetica", (float)fontSize);
            if (font == nint.Zero) return;
            if (PdfiumNative.FPDFText_SetText(font, line) == 0) { PdfiumNative.FPDFPageObj_Destroy(font); return; }
            PdfiumNative.FPDFPageObj_SetFillColor(font, 0, 0, 0, 255);
            // baseline at x=2
            PdfiumNative.FPDFPageObj_Transform(font, 1, 0, 0, 1, left + 2, baseY);
            int ins = PdfiumNative.FPDFAnnot_AppendObject(annot, font);
            if (ins == 0) { PdfiumNative.FPDFPageObj_Destroy(font); return; }
            baseY -= leading;
        }
    }
    #endregion

    #region Font
    /// <summary>Greedy word-wrap for multiline values, using an approximate character width
    /// of half the font size.</summary>
    private static List<string> WrapText(string text, double maxWidth, double fontSize)
    {
        var result = new List<string>();
        double approxCharWidth = fontSize * 0.5;
        int maxChars = Math.Max(1, (int)(maxWidth / Math.Max(0.1, approxCharWidth)));

        foreach (string para in (text ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            if (para.Length == 0)
            {
                result.Add("");
                continue;
            }
            string[] words = para.Split(' ');
            string current = "";
            foreach (string word in words)
            {
                string trial = current.Length == 0 ? word : current + " " + word;
                if (trial.Length <= maxChars)
                {
                    current = trial;
                }
                else
                {
                    if (current.Length > 0) result.Add(current);
                    current = word;
                }
            }
            if (current.Length > 0) result.Add(current);
        }
        return result;
    }
    #endregion
}
