/*
 * Lets the user fill in a document's form fields over the rendered pages, and picks the active
 * markup tool with its hint and cursor. DetectFormFields sets HasFormFields. SetFormMode asks
 * EnsureFormFields to fetch and cache each on-screen page's fields in _formFields, and
 * DrawFormFields lays an editor from BuildEditor over each field. Each editor reports changes to
 * RecordEdit, which keeps pending values in _formEdits keyed by page and annotation index.
 * SaveFormAsync writes those values, and ResetForm or ClearFormEdits discards them.
 * BuildFormReportAsync drives the whole path as a self-check, and SetTool updates the hint, cursor
 * and MarkupChanged listeners.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using PdfCentral.Core;

namespace PdfCentral.Controls
{
    public partial class DocumentView : UserControl, IDisposable
    {
        /// <summary>
        /// Produces a plain-text account of every form field in the open
        /// document - its name, kind, current value and catalogue options - plus
        /// the result of a throwaway fill-and-save round trip.
        /// </summary>
        public async Task<string> BuildFormReportAsync(string savePath)
        {
            // Every section appends to this builder, and each exit point returns its text as the
            // report.
            var sb = new System.Text.StringBuilder();

            // A failed check only adds a FAIL line and never stops the run, so later checks still
            // execute.
            void Check(bool ok, string what) => sb.AppendLine((ok ? "PASS  " : "FAIL  ") + what);

            var found = new List<PdfFormField>();
            // Pages are awaited one after another, so the list is in page order.
            for (int page = 0; page < Model.PageCount; page++)
                found.AddRange(await Model.GetFormFieldsAsync(page));

            sb.AppendLine($"fields found: {found.Count}");
            foreach (var f in found)
            {
                // The page is printed one-based, so page index 0 shows as "page 1". Rectangle
                // figures are rounded to whole numbers, and options and the export value appear
                // only when the field has them.
                sb.AppendLine($"  page {f.Page + 1} #{f.AnnotIndex} {f.Kind,-14} name=\"{f.Name}\" " +
                              $"value=\"{f.Value}\" readonly={f.ReadOnly} " +
                              $"rect={f.Rect.X:0},{f.Rect.Y:0} {f.Rect.Width:0}x{f.Rect.Height:0}" +
                              (f.Options.Length > 0 ? " options=[" + string.Join(", ", f.Options) + "]" : "") +
                              (string.IsNullOrEmpty(f.ExportValue) ? "" : " export=\"" + f.ExportValue + "\""));
            }

            // Without fields the report ends after the count: neither the save round trip nor the
            // fill-in section runs.
            if (found.Count == 0)
            {
                sb.AppendLine("SKIP  this document has no fillable fields");
                return sb.ToString();
            }

            Check(found.Any(f => f.Kind == FormFieldKind.Text), "at least one text field was recognised");
            Check(found.All(f => f.Rect.Width > 0 && f.Rect.Height > 0), "every field has a usable rectangle");
            Check(found.All(f => !string.IsNullOrWhiteSpace(f.Name)), "every field reports a name");

            // ----- fill every editable field with a distinctive value ------
            var edits = new List<FormFieldEdit>();
            // Keyed by field name, so when two fields share a name the later value overwrites the
            // earlier one and only that value is verified after reopening.
            var expected = new Dictionary<string, string>();
            foreach (var f in found)
            {
                if (!f.IsEditable) continue;
                // Text fields get "Fillcheck " plus the name, and toggles get their export value
                // or "Yes". Choice fields take the second option when there are two or more, so
                // options A, B, C give "B"; otherwise they take the first option, or "x" when
                // there are none. Any other kind yields an empty string and is skipped.
                string want = f.Kind switch
                {
                    FormFieldKind.Text or FormFieldKind.MultilineText => "Fillcheck " + f.Name,
                    FormFieldKind.CheckBox or FormFieldKind.RadioButton =>
                        string.IsNullOrEmpty(f.ExportValue) ? "Yes" : f.ExportValue,
                    FormFieldKind.ComboBox or FormFieldKind.ListBox =>
                        f.Options.Length > 1 ? f.Options[1] : (f.Options.FirstOrDefault() ?? "x"),
                    _ => "",
                };
                if (want.Length == 0) continue;

                edits.Add(new FormFieldEdit
                    { Page = f.Page, AnnotIndex = f.AnnotIndex, Name = f.Name, Kind = f.Kind, Value = want });
                expected[f.Name] = want;
            }

            sb.AppendLine($"filling {edits.Count} field(s)");

            // Unlike SaveFormAsync, this passes no markup and true as the third argument, and it
            // uses the hand-built edits rather than anything typed.
            await Model.SaveWithAnnotationsAsync(savePath, Array.Empty<PdfAnnotation>(), true, edits);
            // Only confirms that a file exists; its content is checked after reopening.
            Check(File.Exists(savePath), "the filled copy was written");

            sb.AppendLine("writer trace:");
            sb.Append(Native.FormFillEmit.EditResultLog);

            // ----- reopen and make sure every value is really in the file ---
            var reopened = await PdfDocumentModel.OpenAsync(savePath, _ => null);
            // A failed reopen records a FAIL and returns at once, so the fill-in mode section is
            // skipped.
            if (reopened == null) { Check(false, "the filled copy could be reopened"); return sb.ToString(); }

            // The finally block disposes the reopened document even if reading its fields throws.
            try
            {
                var after = new List<PdfFormField>();
                for (int page = 0; page < reopened.PageCount; page++)
                    after.AddRange(await reopened.GetFormFieldsAsync(page));

                int survived = 0;
                foreach (var kv in expected)
                {
                    // The first field with that name is compared, and the comparison is ordinal,
                    // so a difference in case counts as a mismatch.
                    var f = after.FirstOrDefault(x => x.Name == kv.Key);
                    if (f != null && string.Equals(f.Value, kv.Value, StringComparison.Ordinal))
                        survived++;
                    else
                        sb.AppendLine($"      MISMATCH {kv.Key}: expected \"{kv.Value}\", got \"{f?.Value}\"");
                }
                Check(survived == expected.Count, $"{survived}/{expected.Count} filled values survived the save and reopen");
            }
            finally
            {
                reopened.Dispose();
            }

            // ----- the fill-in mode itself: turn it on, type, save -----------
            // This exists to prove that the editors are reachable and that what
            // is typed into them is the value saved to the file - not merely that
            // the save path works when fed edits by hand.
            sb.AppendLine();
            sb.AppendLine("fill-in mode:");

            // HasFormFields is set only after DetectFormFields completes, so this fails if
            // detection has not run.
            Check(HasFormFields, "the document is reported as fillable");

            SetFormMode(true);
            // SetFormMode fetches fields asynchronously, and the pause gives EnsureFormFields time
            // to cache them and redraw before the editors are counted.
            await Task.Delay(400);
            Check(FormMode, "fill-in mode turned on");

            int editors = 0, textEditors = 0, checkEditors = 0, comboEditors = 0;
            // Text fields appear as TextBox children, toggles as a Border wrapping a CheckBox, and
            // choice fields as ComboBox. Only pages present in _active are counted.
            foreach (var pv in _active.Values)
            {
                foreach (UIElement child in pv.FormCanvas.Children)
                {
                    editors++;
                    if (child is TextBox) textEditors++;
                    else if (child is Border b && b.Child is CheckBox) checkEditors++;
                    else if (child is System.Windows.Controls.ComboBox) comboEditors++;
                }
            }

            sb.AppendLine($"      editors on screen: {editors} (text {textEditors}, check {checkEditors}, drop-down {comboEditors})");
            Check(editors > 0, "editors were laid over the fields");
            // DrawFormFields ties IsHitTestVisible to the mode, so this shows that the redraw ran
            // with the mode on.
            Check(_active.Values.All(pv => pv.FormCanvas.IsHitTestVisible),
                  "the editor layer accepts clicks while filling");

            // Type into every text box and tick every check box that will take
            // input. A read-only field is allowed to refuse.
            int keyed = 0;
            // Setting Text raises TextChanged, and setting IsChecked raises Checked, so both paths
            // go through RecordEdit just as typing or clicking would. Drop-downs are left
            // untouched.
            foreach (var pv in _active.Values)
            {
                foreach (UIElement child in pv.FormCanvas.Children)
                {
                    if (child is TextBox tb && !tb.IsReadOnly)
                    {
                        tb.Text = "typed by the UI check";
                        keyed++;
                    }
                    else if (child is Border b && b.Child is CheckBox cb && cb.IsEnabled)
                    {
                        cb.IsChecked = true;
                        keyed++;
                    }
                }
            }

            sb.AppendLine($"      typed into {keyed} control(s)");
            // When nothing took input, the check passes without needing a dirty form.
            Check(keyed == 0 || FormDirty, "typing marked the form as having unsaved values");
            // The counts match only if every control produced its own pending edit. A box that was
            // already checked raises no Checked event, and a value equal to the file's removes its
            // edit.
            Check(PendingFormEditCount == keyed, $"every edit was recorded ({PendingFormEditCount} of {keyed})");

            // Save through the form save path, then read it back.
            string uiPath = Path.Combine(Path.GetDirectoryName(savePath) ?? ".",
                Path.GetFileNameWithoutExtension(savePath) + "-ui.pdf");
            // The UI copy sits beside savePath with "-ui" added, so "out/report.pdf" gives
            // "out/report-ui.pdf". SaveFormAsync also writes the current markup.
            await SaveFormAsync(uiPath);
            Check(File.Exists(uiPath), "the UI-filled copy was written");

            // If this reopen fails, the read-back check is skipped without a FAIL line.
            var check = await PdfDocumentModel.OpenAsync(uiPath, _ => null);
            if (check != null)
            {
                try
                {
                    var fields = new List<PdfFormField>();
                    for (int p = 0; p < check.PageCount; p++)
                        fields.AddRange(await check.GetFormFieldsAsync(p));

                    // Fields that were already checked in the file also count, which is why the
                    // test is "at least keyed" rather than equality.
                    int filled = fields.Count(f => f.Value == "typed by the UI check" || f.IsChecked);
                    Check(filled >= keyed, $"{filled} field(s) came back filled from the UI path");
                }
                finally
                {
                    check.Dispose();
                }
            }

            // ----- reset and leave the mode -----------------------------------
            ResetForm();
            // ResetForm clears _formEdits and redraws every editor from the file values.
            Check(!FormDirty, "reset cleared the pending values");
            SetFormMode(false);
            // With the mode off, DrawFormFields clears each canvas and adds nothing.
            Check(_active.Values.All(pv => pv.FormCanvas.Children.Count == 0),
                  "leaving fill-in mode removed the editors");

            return sb.ToString();
        }

        internal void ScrollToPageOffset(int page, double offset)
        {
            // Without page tops there is no layout to scroll within, so the call does nothing.
            if (_tops == null) return;
            page = Math.Clamp(page, 0, Model.PageCount - 1);
            Model.RequestSizes(page);
            Scroll.UpdateLayout();
            // The offset is a fraction of the page's display height: page top 1000, height 800 and
            // offset 0.5 scroll to 1400. The result is never below 0.
            Scroll.ScrollToVerticalOffset(Math.Max(0, _tops[page] + offset * _dispH[page]));
            Scroll.UpdateLayout();
            // The viewport and current page are refreshed after the second layout pass, so they
            // see the new scroll position.
            UpdateViewport();
            UpdateCurrentPage(true);
        }

        // =================================================================
        // Fill-in forms
        // =================================================================

        /// <summary>Raised when whether the document has fillable fields is known,
        /// or when the amount of unsaved form data changes.</summary>
        public event Action FormChanged;

        /// <summary>True for a document that carries AcroForm fields.</summary>
        public bool HasFormFields { get; private set; }
        /// <summary>
        /// Reflects _formMode, which is set in SetFormMode.
        /// </summary>
        public bool FormMode => _formMode;
        /// <summary>True while there is something to save back into the file.</summary>
        public bool FormDirty => _formEdits.Count > 0;
        /// <summary>The edits currently waiting to be saved, for tests and diagnostics.</summary>
        public IReadOnlyCollection<FormFieldEdit> FormEdits => _formEdits.Values;

        /// <summary>
        /// Runs as async void, so callers cannot await it. Any exception from the model is treated
        /// as "no fields", and a control disposed during the await neither updates state nor raises
        /// FormChanged.
        /// </summary>
        public async void DetectFormFields()
        {
            bool has;
            try { has = await Model.HasFormFieldsAsync(); }
            catch { has = false; }

            if (_disposed) return;
            HasFormFields = has;
            FormChanged?.Invoke();
        }

        /// <summary>Puts the open document into, or takes it out of, fill-in mode.</summary>
        public void SetFormMode(bool on)
        {
            // Repeating the current mode is a no-op and raises no FormChanged.
            if (_formMode == on) return;
            _formMode = on;

            if (on)
            {
                // Make sure there is something for every page that is on screen:
                // the fields for a page are fetched asynchronously and may arrive
                // well after this call.
                foreach (var p in _active.Keys.ToList())
                    EnsureFormFields(p);
            }

            // Pages whose fields are already cached get editors now; the rest stay empty until
            // their fetch finishes and redraws them. Turning the mode off clears every page.
            foreach (var pv in _active.Values)
                DrawFormFields(pv);

            FormChanged?.Invoke();
        }

        /// <summary>Fetches the fields for one page the first time that page could
        /// be filled in, so the work is done once per page per document.</summary>
        private async void EnsureFormFields(int page)
        {
            // Returns when the page is cached, or when a fetch is already in flight; HashSet.Add
            // returns false for a page already present, so overlapping calls start one fetch.
            if (_formFields.ContainsKey(page) || !_formFieldsPending.Add(page)) return;
            try
            {
                var fields = await Model.GetFormFieldsAsync(page);
                // Checking after the await keeps a disposed control from caching results or
                // touching visuals.
                if (_disposed) return;

                // The result is cached even if the mode was turned off meanwhile; a later redraw
                // then just clears the layer.
                _formFields[page] = fields;

                // A page that has scrolled out of _active is not drawn now; its cached fields are
                // used when it is drawn again.
                if (_active.TryGetValue(page, out var pv))
                    DrawFormFields(pv);
            }
            catch { }
            finally { _formFieldsPending.Remove(page); }
        }

        /// <summary>Draws an editor over every field of a page and decides whether
        /// the page's editor layer takes part in hit testing.</summary>
        private void DrawFormFields(PageVisual pv)
        {
            // Clearing first keeps a redraw from stacking a second set of editors on the page.
            pv.FormCanvas.Children.Clear();
            // With the mode off, the layer ignores hit testing, so clicks pass through to the page
            // beneath.
            pv.FormCanvas.IsHitTestVisible = _formMode;

            // A page without cached fields keeps an empty layer; EnsureFormFields redraws it once
            // the fields arrive.
            if (!_formMode || !_formFields.TryGetValue(pv.Page, out var fields) || fields.Length == 0)
                return;

            foreach (var f in fields)
            {
                var editor = BuildEditor(f);
                if (editor == null) continue;

                // The field rectangle is multiplied by Scale and each side is held to at least 8.
                // A 100 by 5 field at Scale 1.5 becomes 150 by 8, since 7.5 is raised to 8.
                editor.Width = Math.Max(8, f.Rect.Width * Scale);
                editor.Height = Math.Max(8, f.Rect.Height * Scale);
                Canvas.SetLeft(editor, f.Rect.X * Scale);
                Canvas.SetTop(editor, f.Rect.Y * Scale);
                editor.ToolTip = BuildTip(f);

                pv.FormCanvas.Children.Add(editor);
            }
        }

        /// <summary>
        /// A required, read-only check box labelled "Agree" gets "Check box: Agree (required) -
        /// read only".
        /// </summary>
        private static string BuildTip(PdfFormField f)
        {
            string kind = f.Kind switch
            {
                FormFieldKind.Text or FormFieldKind.MultilineText => "Text field",
                FormFieldKind.CheckBox => "Check box",
                FormFieldKind.RadioButton => "Radio button",
                FormFieldKind.ComboBox => "Drop-down",
                FormFieldKind.ListBox => "List",
                _ => "Field",
            };

            string tip = kind + ": " + f.Label;
            if (f.Required) tip += " (required)";
            if (f.ReadOnly) tip += " - read only";
            return tip;
        }

        /// <summary>The value a field should currently show: an unsaved edit if
        /// one exists, otherwise what the file said when it was opened.</summary>
        private string CurrentValue(PdfFormField f)
        {
            // Edits are keyed by page and annotation index rather than name, so fields that share
            // a name keep separate values.
            return _formEdits.TryGetValue((f.Page, f.AnnotIndex), out var e) ? e.Value : f.Value;
        }

        private FrameworkElement BuildEditor(PdfFormField f)
        {
            // Both brushes use the same colour; the fill has a low alpha, so the page shows
            // through the editor.
            var fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x30, 0x2F, 0x7F, 0xD4));
            var edge = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2F, 0x7F, 0xD4));

            switch (f.Kind)
            {
                case FormFieldKind.Text:
                case FormFieldKind.MultilineText:
                {
                    // The font is 0.62 of the scaled field height, held between 8 and 18. A field
                    // 20 high at Scale 1 gets 12.4.
                    var box = new TextBox
                    {
                        Text = CurrentValue(f),
                        IsReadOnly = f.ReadOnly,
                        BorderBrush = edge,
                        BorderThickness = new System.Windows.Thickness(1),
                        Background = fill,
                        Padding = new System.Windows.Thickness(2, 0, 2, 0),
                        VerticalContentAlignment = f.Kind == FormFieldKind.MultilineText
                            ? System.Windows.VerticalAlignment.Top
                            : System.Windows.VerticalAlignment.Center,
                        AcceptsReturn = f.Kind == FormFieldKind.MultilineText,
                        TextWrapping = f.Kind == FormFieldKind.MultilineText
                            ? System.Windows.TextWrapping.Wrap
                            : System.Windows.TextWrapping.NoWrap,
                        FontSize = Math.Max(8, Math.Min(18, f.Rect.Height * Scale * 0.62)),
                    };

                    // Read-only boxes get no handler, so they never record. Every keystroke
                    // records, and RecordEdit drops the edit again once the text matches the file.
                    if (!f.ReadOnly)
                        box.TextChanged += (_, _) => RecordEdit(f, box.Text);

                    return box;
                }

                case FormFieldKind.CheckBox:
                case FormFieldKind.RadioButton:
                {
                    // The value written when ticked is the field's export value, or "Yes" when it
                    // has none.
                    var on = string.IsNullOrEmpty(f.ExportValue) ? "Yes" : f.ExportValue;

                    // Ticked when the current value is this widget's own on value: a radio group
                    // valued "blue" ticks only its "blue" widget.
                    var check = new CheckBox
                    {
                        IsChecked = CurrentValue(f) == on,
                        IsEnabled = !f.ReadOnly,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        Background = fill,
                        ToolTip = null,
                    };

                    if (!f.ReadOnly)
                    {
                        // The handlers are attached after IsChecked is first set, so building the
                        // editor records nothing. Ticking records the on value; unticking records
                        // "Off".
                        check.Checked += (_, _) => RecordEdit(f, on);
                        check.Unchecked += (_, _) => RecordEdit(f, "Off");
                    }

                    // Wrap the centred check box so the field still has a visible extent.
                    return new Border
                    {
                        BorderBrush = edge,
                        BorderThickness = new System.Windows.Thickness(1),
                        Background = fill,
                        Child = check,
                    };
                }

                // List fields are shown as a drop-down too.
                case FormFieldKind.ComboBox:
                case FormFieldKind.ListBox:
                {
                    var combo = new System.Windows.Controls.ComboBox
                    {
                        IsEnabled = !f.ReadOnly,
                        BorderBrush = edge,
                        BorderThickness = new System.Windows.Thickness(1),
                        Background = fill,
                        FontSize = Math.Max(8, Math.Min(18, f.Rect.Height * Scale * 0.58)),
                    };

                    foreach (var opt in f.Options)
                        combo.Items.Add(opt);

                    var cur = CurrentValue(f);
                    if (cur.Length > 0)
                    {
                        // A current value that is not among the options is added, so it can still
                        // be shown as selected.
                        if (!combo.Items.Contains(cur)) combo.Items.Add(cur);
                        combo.SelectedItem = cur;
                    }

                    // The handler is attached after the initial selection, so setting up the
                    // editor records no edit.
                    if (!f.ReadOnly)
                        combo.SelectionChanged += (_, _) =>
                        {
                            // Every item added here is a string, so each selection change reaches
                            // RecordEdit.
                            if (combo.SelectedItem is string s) RecordEdit(f, s);
                        };

                    return combo;
                }
            }

            // Kinds with no editor return null, and DrawFormFields skips them.
            return null;
        }

        /// <summary>Records one field's value, or drops the pending edit when the
        /// value matches the file again.</summary>
        private void RecordEdit(PdfFormField f, string value)
        {
            var key = (f.Page, f.AnnotIndex);

            // Compared ordinally with the value read from the file. If the file says "Jane",
            // typing "Janet" stores an edit, and going back to "Jane" removes it, so FormDirty
            // tracks real differences only.
            if (string.Equals(value, f.Value, StringComparison.Ordinal))
            {
                _formEdits.Remove(key);
            }
            else
            {
                _formEdits[key] = new FormFieldEdit
                {
                    Page = f.Page,
                    AnnotIndex = f.AnnotIndex,
                    Name = f.Name,
                    Kind = f.Kind,
                    Value = value,
                    FontSize = 11,
                };
            }

            // Raised on every call, even when the stored edits did not change.
            FormChanged?.Invoke();
        }

        /// <summary>Throws away everything typed in fill-in mode and shows the
        /// document as it was when it was opened.</summary>
        public void ResetForm()
        {
            // With nothing pending, this neither redraws nor raises FormChanged.
            if (_formEdits.Count == 0) return;

            _formEdits.Clear();

            // The redraw rebuilds editors through CurrentValue, which now falls back to the file's
            // values.
            foreach (var pv in _active.Values)
                DrawFormFields(pv);

            FormChanged?.Invoke();
        }

        /// <summary>Drops any unsaved values and the cached fields, then fetches
        /// the fields again for the pages on screen.</summary>
        public void ClearFormEdits()
        {
            // Unlike ResetForm, this also drops the field cache. Editors are redrawn as each
            // page's fetch completes, not here.
            _formEdits.Clear();
            _formFields.Clear();
            foreach (var p in _active.Keys.ToList())
                EnsureFormFields(p);
            FormChanged?.Invoke();
        }

        /// <summary>How many values hold a change ready to be written back.</summary>
        public int PendingFormEditCount => _formEdits.Count;

        /// <summary>Writes the typed values, together with the document's markup,
        /// to <paramref name="path"/>.</summary>
        public Task SaveFormAsync(string path)
        {
            // ToList passes a snapshot of the pending edits. They are not cleared after the save,
            // so FormDirty stays true.
            return Model.SaveWithAnnotationsAsync(path, Annotations, false, _formEdits.Values.ToList());
        }

        /// <summary>Puts the keyboard cursor into the first enabled field on the
        /// current page.</summary>
        public void FocusFirstField()
        {
            // Does nothing outside fill-in mode, or when the current page has no visual in
            // _active.
            if (!_formMode) return;
            if (!_active.TryGetValue(CurrentPage, out var pv)) return;

            // Children follow field order. Check boxes sit inside a Border, which is not a
            // Control, so only text boxes and drop-downs can take focus here.
            foreach (UIElement child in pv.FormCanvas.Children)
                if (child is Control c && c.IsEnabled)
                {
                    c.Focus();
                    return;
                }
        }


        public MarkupTool Tool => _tool;
        public bool MarkupDirty { get; private set; }
        public bool HasMarkup => _annots.Count > 0;
        public bool CanUndoMarkup => _undo.Count > 0;
        public bool CanRedoMarkup => _redo.Count > 0;
        public bool HasSelectedAnnot => _selectedAnnot != null;
        public IReadOnlyList<PdfAnnotation> Annotations => _annots;

        public event Action MarkupChanged;

        /// <summary>
        /// Choosing the current tool again does nothing. Otherwise any open note editor is
        /// committed first, and picking a real tool clears the selected annotation.
        /// </summary>
        public void SetTool(MarkupTool tool)
        {
            if (_tool == tool) return;
            _tool = tool;
            CloseNoteEditor(commit: true);
            if (tool != MarkupTool.None) SelectAnnot(null);

            bool on = tool != MarkupTool.None;
            // The hint bar shows whenever a tool other than None is active.
            MarkupHint.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (on)
            {
                // Each tool maps to a glyph and a short instruction; unknown tools fall back to a
                // generic "Markup" hint.
                var (icon, text) = tool switch
                {
                    MarkupTool.Highlight => ("\uE7E6", "Highlight — drag across text"),
                    MarkupTool.Underline => ("\uE8DC", "Underline — drag across text"),
                    MarkupTool.StrikeOut => ("\uEDE0", "Strikeout — drag across text"),
                    MarkupTool.Squiggly => ("\uE8DC", "Squiggly — drag across text"),
                    MarkupTool.Ink => ("\uE70F", "Pen — draw freehand"),
                    MarkupTool.Note => ("\uE70B", "Sticky note — click where it goes"),
                    MarkupTool.Square => ("\uE739", "Rectangle — drag to draw"),
                    MarkupTool.Circle => ("\uEA3A", "Ellipse — drag to draw"),
                    MarkupTool.Line => ("\uE738", "Line — drag to draw"),
                    MarkupTool.Arrow => ("\uE72A", "Arrow — drag from tail to head"),
                    MarkupTool.TextBox => ("\uE8D2", "Text box — drag a box, then type"),
                    MarkupTool.Eraser => ("\uE75C", "Eraser — click markup to delete it"),
                    _ => ("\uE70F", "Markup"),
                };
                MarkupHintIcon.Text = icon;
                MarkupHintText.Text = text;
            }

            // The cursor is updated before MarkupChanged, so listeners see the final state.
            UpdateSheetCursor();
            MarkupChanged?.Invoke();
        }

        /// <summary>
        /// The hint's done button returns to no tool, which also hides the hint and restores the
        /// arrow cursor.
        /// </summary>
        private void MarkupDone_Click(object sender, RoutedEventArgs e)
            => SetTool(MarkupTool.None);

        private void UpdateSheetCursor()
        {
            // Drag-to-draw tools get a cross, Note and Eraser a hand, and the text markup tools an
            // I-beam through the default arm.
            Sheet.Cursor = _tool switch
            {
                MarkupTool.None => Cursors.Arrow,
                MarkupTool.Ink or MarkupTool.Square or MarkupTool.Circle
                    or MarkupTool.Line or MarkupTool.Arrow or MarkupTool.TextBox => Cursors.Cross,
                MarkupTool.Note => Cursors.Hand,
                MarkupTool.Eraser => Cursors.Hand,
                _ => Cursors.IBeam,
            };
        }

        /// <summary>
        /// Exposes _scriptedInput within the assembly.
        /// </summary>
        internal bool ScriptedInput => _scriptedInput;
    }
}
