using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PdfCentral.Core;

using Clipboard = System.Windows.Clipboard;

namespace PdfCentral.Controls;

/// <summary>
/// Hosts a PDF inside a tab.
/// </summary>
public partial class DocumentView : UserControl, IDisposable
{
    /// <summary>
    /// Fills every editable field with a sample value, saves a copy, reopens it and reports what the
    /// engine read back. The final fill-in mode check drives the actual editor controls through
    /// SetFormMode, so it verifies that editors are laid over the fields, that the editor layer
    /// receives clicks, and that typing into a control is recorded.
    /// </summary>
    public async Task<string> BuildFormReportAsync(string savePath)
    {
        var field = new List<PdfFormField>();
        for (int page = 0; page < Model.PageCount; page++)
            field.AddRange(await Model.GetFormFieldsAsync(page));

        var sb = new StringBuilder();
        sb.AppendLine($"fields found: {field.Count}");
        foreach (var f in field)
            sb.AppendLine($"  page {f.Page + 1} #{f.AnnotIndex} {f.Kind,-14} name=\"{f.Name}\" " +
                          $"value=\"{f.Value}\" readonly={f.ReadOnly} " +
                          $"rect={f.Rect.X:0},{f.Rect.Y:0} {f.Rect.Width:0}x{f.Rect.Height:0}" +
                          (f.Options.Length > 0 ? " options=[" + string.Join(", ", f.Options) + "]" : "") +
                          (string.IsNullOrEmpty(f.ExportValue) ? "" : $" export=\"{f.ExportValue}\""));

        if (field.Count == 0) { sb.AppendLine("SKIP  this document has no fillable fields"); return sb.ToString(); }

        Check(field.Any(f => f.Kind == FormFieldKind.Text), "at least one text field was recognised", sb);
        Check(field.All(f => f.Rect.Width > 0 && f.Rect.Height > 0), "every field has a usable rectangle", sb);
        Check(field.All(f => !string.IsNullOrWhiteSpace(f.Name)), "every field reports a name", sb);
        var edits = new List<FormFieldEdit>();
        var expected = new Dictionary<string, string>();   // name -> value we asked for, to read back
        foreach (var f in field.Where(f => f.IsEditable))
        {
            var sample = f.Kind switch
            {
                FormFieldKind.Text or FormFieldKind.MultilineText => "Eltavik " + f.Name,
                FormFieldKind.CheckBox or FormFieldKind.RadioButton => string.IsNullOrEmpty(f.ExportValue) ? "Yes" : f.ExportValue,
                FormFieldKind.ComboBox or FormFieldKind.ListBox => f.Options.Length > 1 ? f.Options[1] : (f.Options.FirstOrDefault() ?? "x"),
                _ => ""
            };
            if (sample.Length == 0) continue;
            edits.Add(new FormFieldEdit { Page = f.Page, AnnotIndex = f.AnnotIndex, Name = f.Name, Kind = f.Kind, Value = sample });
            expected[f.Name] = sample;
        }

        sb.AppendLine($"filling {edits.Count} field(s)");
        await Model.SaveWithAnnotationsAsync(savePath, Array.Empty<PdfAnnotation>(), tool: true, formEdits: edits);
        Check(File.Exists(savePath), "the filled copy was written", sb);

        sb.AppendLine("writer trace:");
        sb.Append(Logger.RecentLog);

        var reopened = await PdfDocumentModel.OpenAsync(savePath, _ => null);
        if (reopened == null) { Check(false, "the filled copy could be reopened", sb); return sb.ToString(); }

        using (reopened)
        {
            var after = new List<PdfFormField>();
            for (int page = 0; page < reopened.PageCount; page++)
                after.AddRange(await reopened.GetFormFieldsAsync(page));

            int matched = 0;
            foreach (var kv in expected)
            {
                var got = after.FirstOrDefault(x => x.Name == kv.Key);
                if (got != null && string.Equals(got.Value, kv.Value, StringComparison.Ordinal)) { matched++; continue; }
                sb.AppendLine($"      MISMATCH {kv.Key}: expected \"{kv.Value}\", got \"{got?.Value}\"");
            }
            Check(matched == expected.Count, $"{matched}/{expected.Count} filled values survived the save and reopen", sb);
        }

        sb.AppendLine();
        sb.AppendLine("fill-in mode:");
        Check(HasFormFields, "the document is reported as fillable", sb);

        SetFormMode(true);                 // render fills _formFields asynchronously
        await Task.Delay(400);
        Check(FormMode, "fill-in mode turned on", sb);

        int editors = 0, texts = 0, checks = 0, combos = 0;
        foreach (var pv in _active.Values)
            foreach (UIElement c in pv.FormCanvas.Children)
            {
                editors++;
                if (c is TextBox) texts++;
                else if (c is Border { Child: CheckBox }) checks++;
                else if (c is ComboBox) combos++;
            }
        sb.AppendLine($"      editors on screen: {editors} (text {texts}, check {checks}, drop-down {combos})");
        Check(editors > 0, "editors were laid over the fields", sb);
        Check(_active.Values.All(pv => pv.FormCanvas.IsHitTestVisible), "the editor layer accepts clicks while filling", sb);

        //  Type into a control so the same path a person uses runs here
        int typed = 0;
        foreach (var pv in _active.Values)
            foreach (UIElement c in pv.FormCanvas.Children)
            {
                if (c is TextBox tb && !tb.IsReadOnly) { tb.Text = "typed by the UI check"; typed++; }
                else if (c is Border b && b.Child is CheckBox cb && cb.IsEnabled) { cb.IsChecked = true; typed++; }
            }
        sb.AppendLine($"      typed into {typed} control(s)");
        Check(typed == 0 || FormDirty, "typing marked the form as having unsaved values", sb);

        // Save through the same call the form toolbar uses
        Check(PendingFormEditCount == typed, $"every edit was recorded ({PendingFormEditCount} of {typed})", sb);
        var uiPath = Path.Combine(Path.GetDirectoryName(savePath) ?? ".", Path.GetFileNameWithoutExtension(savePath) + "-ui.pdf");
        await SaveFormAsync(uiPath);
        Check(File.Exists(uiPath), "the UI-filled copy was written", sb);

        using (var back = await PdfDocumentModel.OpenAsync(uiPath, _ => null))
        {
            if (back != null)
            {
                var f = new List<PdfFormField>();
                for (int page = 0; page < back.PageCount; page++)
                    f.AddRange(await back.GetFormFieldsAsync(page));
                int carried = f.Count(x => x.Value == "typed by the UI check" || x.IsChecked);
                Check(carried >= typed, $"{carried} field(s) came back filled from the UI path", sb);
            }
        }

        ResetForm();
        Check(!FormDirty, "reset cleared the pending values", sb);
        SetFormMode(false);
        Check(_active.Values.All(pv => pv.FormCanvas.Children.Count == 0), "leaving fill-in mode removed the editors", sb);

        return sb.ToString();
    }

    static void Check(bool ok, string what, StringBuilder sb)
    {
        sb.AppendLine((ok ? "PASS  " : "FAIL  ") + what);
        if (!ok) Debug.WriteLine("  " + what);
    }

    /// <summary>Scrolls so the given fraction of a page lands at the top of the viewport.</summary>
    internal void ScrollToForTest(int page, double offset)
    {
        if (_tops == null) return;
        page = Math.Clamp(page, 0, Model.PageCount - 1);
        Model.RequestSizes(page);
        Scroll.UpdateLayout();
        Scroll.ScrollToVerticalOffset(Math.Max(0, _tops[page] + offset * _dispH[page]));
        Scroll.UpdateLayout();
        UpdateViewport();
        UpdateCurrentPage(forceSync: true);
    }

    // ---------------- form filling ----------------

    // A document is fillable only when it carries form fields, which is
    // what decides whether fill-in mode (and the Form Data ribbon tab) apply at all.
    public bool HasFormFields { get; private set; }
 
    /// <summary>True while fields are drawn as editable controls above the page.</summary>
    public bool FormMode => _formMode;
 
    /// <summary>True while the user has typed values that have not been saved yet.</summary>
    public bool FormDirty => _formEdits.Count > 0;
 
    /// <summary>The values queued for the next save, with where each one belongs.</summary>
    public IReadOnlyCollection<FormFieldEdit> FormEdits => _formEdits.Values;
 
    /// <summary>Raised when fill-in mode, the form contents, or HasFormFields changes.</summary>
    public event Action FormChanged;
 
    // -------------------------------------------------------------- detection

    /// <summary>
    /// Checks once whether the file declares form fields at all, so the ribbon can show or hide the
    /// Form Data tab without each page parsing the document again. Does not read field contents; 
    /// that is deferred to render time.
    /// </summary>
    public async void DetectFormFields()
    {
        bool found;
        try { found = await Model.HasFormFieldsAsync(); }
        catch { found = false; }
        if (_disposed) return;
 
        HasFormFields = found;
        FormChanged?.Invoke();
    }
 
    /// <summary>
    /// Turns fill-in mode on or off and redraws every page that has been rendered. It never
    /// changes the markup tool, so the two states can be on at the same time.
    /// </summary>
    public void SetFormMode(bool on)
    {
        if (_formMode == on) return;
        _formMode = on;
 
        //fetch the layout of only those pages that are currently rendered. The rest
        // stay loaded on demand, which matters for form heavy 100+ page PDFs
        if (on)
            foreach (var page in _active.Keys.ToList())
                EnsureFormFields(page);
 
        foreach (var pv in _active.Values)
            DrawFormFields(pv);
 
        FormChanged?.Invoke();
    }

    async void EnsureFormFields(int page)
    {
        if (_formFields.ContainsKey(page) || !_formFieldsPending.Add(page)) return;
        try
        {
            var fields = await Model.GetFormFieldsAsync(page);
            if (_disposed) return;
            _formFields[page] = fields;
 
            if (_active.TryGetValue(page, out var pv)) DrawFormFields(pv);
        }
        catch { /* the page renders without editors; nothing else about it is affected */ }
        finally { _formFieldsPending.Remove(page); }
    }

    /// <summary>
    /// Covers the rendered page with one editor per field. The editors are ordinary
    /// WPF controls held above the page's canvas - the markup layer beneath them is
    /// separate, so form filling and annotation coexist rather than fighting over the
    /// same pointer events.
    /// </summary>
    void DrawFormFields(PageVisual pv)
    {
        pv.FormCanvas.Children.Clear();
        pv.FormCanvas.IsHitTestVisible = _formMode;
        if (!_formMode || !_formFields.TryGetValue(pv.Page, out var fields) || fields.Length == 0)
            return;
 
        foreach (var f in fields)
        {
            var editor = BuildEditor(f);
            if (editor == null) continue;                  // a field we draw nothing for keeps its own appearance
 
            editor.Width = Math.Max(8, f.Rect.Width * Scale);
            editor.Height = Math.Max(8, f.Rect.Height * Scale);
            Canvas.SetLeft(editor, f.Rect.X * Scale);
            Canvas.SetTop(editor, f.Rect.Y * Scale);
            editor.ToolTip = BuildTip(f);
            pv.FormCanvas.Children.Add(editor);
        }
    }

    static string BuildTip(PdfFormField f)
    {
        string kind = f.Kind switch
        {
            FormFieldKind.Text or FormFieldKind.MultilineText => "Text field",
            FormFieldKind.CheckBox => "Check box",
            FormFieldKind.RadioButton => "Radio button",
            FormFieldKind.ComboBox => "Drop-down",
            FormFieldKind.ListBox => "List",
            _ => "Field"
        };
        string label = kind + ": " + f.Label;
        if (f.Required) label += " (required)";
        if (f.ReadOnly) label += " - read only";
        return label;
    }
 
    /// <summary>The value to display for a field: the user's pending value if there is one, otherwise what was already in the file.</summary>
    string CurrentValue(PdfFormField f) =>
        _formEdits.TryGetValue((f.Page, f.AnnotIndex), out var edit) ? edit.Value : f.Value;

 
    FrameworkElement BuildEditor(PdfFormField f)
    {
        var fill = new SolidColorBrush(Color.FromArgb(48, 0x2F, 0x7F, 0xD4));
        var ring = new SolidColorBrush(Color.FromRgb(0x2F, 0x7F, 0xD4));
 
        switch (f.Kind)
        {
            case FormFieldKind.Text:
            case FormFieldKind.MultilineText:
            {
                var box = new TextBox
                {
                    Text = CurrentValue(f),
                    IsReadOnly = f.ReadOnly,
                    BorderBrush = ring, BorderThickness = new Thickness(1),
                    Background = fill,
                    Padding = new Thickness(2, 0, 2, 0),
                    VerticalContentAlignment = f.Kind == FormFieldKind.MultilineText
                        ? VerticalAlignment.Top : VerticalAlignment.Center,
                    AcceptsReturn = f.Kind == FormFieldKind.MultilineText,
                    TextWrapping = f.Kind == FormFieldKind.MultilineText ? TextWrapping.Wrap : TextWrapping.NoWrap,
                    FontSize = Math.Max(8, Math.Min(18, f.Rect.Height * Scale * 0.62)),
                };
                if (!f.ReadOnly) box.TextChanged += (_, _) => RecordEdit(f, box.Text);
                return box;
            }
 
            case FormFieldKind.CheckBox:
            case FormFieldKind.RadioButton:
            {
                var on = string.IsNullOrEmpty(f.ExportValue) ? "Yes" : f.ExportValue;
                var box = new CheckBox
                {
                    IsChecked = !CurrentValue(f).Equals("Off", StringComparison.OrdinalIgnoreCase)
                                && CurrentValue(f).Length > 0,
                    IsEnabled = !f.ReadOnly,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = fill,
                    ToolTip = null,
                };
                if (!f.ReadOnly)
                {
                    box.Checked += (_, _) => RecordEdit(f, on);
                    box.Unchecked += (_, _) => RecordEdit(f, "Off");
                }
                var wrap = new Border
                {
                    BorderBrush = ring, BorderThickness = new Thickness(1), Background = fill,
                    Child = box,
                };
                return wrap;
            }
 
            case FormFieldKind.ComboBox:
            case FormFieldKind.ListBox:
            {
                var combo = new ComboBox
                {
                    IsEnabled = !f.ReadOnly,
                    BorderBrush = ring, BorderThickness = new Thickness(1),
                    Background = fill,
                    FontSize = Math.Max(8, Math.Min(18, f.Rect.Height * Scale * 0.58)),
                };
                foreach (var o in f.Options) combo.Items.Add(o);
                var cur = CurrentValue(f);
                if (cur.Length > 0)
                {
                    if (!combo.Items.Contains(cur)) combo.Items.Add(cur);
                    combo.SelectedItem = cur;
                }
                if (!f.ReadOnly)
                    combo.SelectionChanged += (_, _) => { if (combo.SelectedItem is string s) RecordEdit(f, s); };
                return combo;
            }
 
            default:
                return null;          // signature and button fields stay exactly as the file drew them
        }
    }
 
    // -------------------------------------------------------------- edits

    /// <summary>
    /// Records a value typed into an editor. A value back to what the field already
    /// held is removed from the pending set rather than stored, so an open field with
    /// nothing wrong with it never marks the document as modified.
    /// </summary>
    void RecordEdit(PdfFormField f, string value)
    {
        var key = (f.Page, f.AnnotIndex);
        if (string.Equals(value, f.Value, StringComparison.Ordinal))
            _formEdits.Remove(key);
        else
            _formEdits[key] = new FormFieldEdit
            {
                Page = f.Page, AnnotIndex = f.AnnotIndex, Name = f.Name,
                Kind = f.Kind, Value = value, FontSize = 11
            };
 
        FormChanged?.Invoke();
    }
 
    /// <summary>Drops every unsaved value, restoring what was loaded from the file.</summary>
    public void ResetForm()
    {
        if (_formEdits.Count == 0) return;
        _formEdits.Clear();
        foreach (var pv in _active.Values) DrawFormFields(pv);
        FormChanged?.Invoke();
    }

    /// <summary>
    /// Clears every pending value AND the per-page field cache, so the next render re-reads the
    /// layout from the engine.
    /// </summary>
    public void ClearFormEdits()
    {
        _formEdits.Clear();
        _formFields.Clear();
        foreach (int p in _active.Keys.ToList()) EnsureFormFields(p);
        FormChanged?.Invoke();
    }
 
    /// <summary>The number of values waiting to be saved.</summary>
    public int PendingFormEditCount => _formEdits.Count;
 
    /// <summary>
    /// Writes the current markup and the pending values into the document at the given path.
    /// </summary>
    public Task SaveFormAsync(string path) =>
        Model.SaveWithAnnotationsAsync(path, Annotations, tool: false, formEdits: _formEdits.Values.ToList());
 
    /// <summary>
    /// Moves keyboard focus to the first editable field on the visible page, so tab
    /// order can continue from there with the keyboard alone.
    /// </summary>
    public void FocusFirstField()
    {
        if (!_formMode) return;
        if (!_active.TryGetValue(CurrentPage, out var pv)) return;
        foreach (UIElement c in pv.FormCanvas.Children)
            if (c is Control ctrl && ctrl.IsEnabled)
            {
                ctrl.Focus();
                return;
            }
    }

    // -- markup state --

    public MarkupTool Tool => _tool;
    public bool MarkupDirty { get; private set; }
    public bool HasMarkup => _annots.Count > 0;
    public bool CanUndoMarkup => _undo.Count > 0;
    public bool CanRedoMarkup => _redo.Count > 0;
    public bool HasSelectedAnnot => _selectedAnnot != null;

    // Read-only list of current annotations (for saving)
    public IReadOnlyList<PdfAnnotation> Annotations => _annots;

    public event Action MarkupChanged;
}
