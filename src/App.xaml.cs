/*
 * Starts the app by registering crash logging, loading settings and applying the base theme, then
 * reading every command-line argument into the static properties below, which the main window and
 * other code read after startup. Arguments that match no switch are collected as files to open.
 * Two switches write a file and exit before any window exists. All other runs first go through the
 * one-window-per-user check, which may forward the files to a running copy and exit. Otherwise
 * interactive runs are counted for usage reporting, the main window opens, and later launches are
 * delivered to it as tabs.
 */
using System.Globalization;
using System.Windows;

namespace PdfCentral;

public partial class App : Application
{
    /// <summary>
    /// Assigned from AppSettings.Load near the top of OnStartup, before argument parsing, so it is
    /// null until OnStartup runs.
    /// </summary>
    public static Core.AppSettings Settings { get; private set; } = null!;

    /// <summary>When set, window is captured to this PNG after load and the app exits.</summary>
    public static string? ScreenshotPath { get; private set; }
    /// <summary>
    /// Stays 2.8 unless --delay is followed by a number that parses; no range check is applied, so
    /// zero or negative values are stored as given.
    /// </summary>
    public static double ScreenshotDelaySeconds { get; private set; } = 2.8;
    /// <summary>Optional DPI scale (e.g. 1.25, 1.5, 2.0) to upscale the
    /// captured window before writing the PNG — gives screenshots a
    /// HiDPI-monitor look without requiring actual high-DPI hardware.
    /// Accepted when above 0 and at most 4.0.</summary>
    public static double ScreenshotScale { get; private set; }

    /// <summary>1-based startup page (e.g. --page 6).</summary>
    public static int? StartupPage { get; private set; }
    /// <summary>Fit / FitWidth / FitHeight / Actual / 25..400 (e.g. --zoom 150).</summary>
    public static string? StartupZoom { get; private set; }
    /// <summary>none / bookmarks / pages / search / comments (e.g. --pane comments).</summary>
    public static string? StartupPane { get; private set; }
    /// <summary>--tone light|dark|system, for screenshots of either mode.</summary>
    public static string? StartupTone { get; private set; }
    /// <summary>--layout comfortable|compact, for screenshots at the denser preset.</summary>
    public static string? StartupLayout { get; private set; }
    /// <summary>--present: open and immediately enter Present Mode (e.g. a
    /// detection-test presentation straight from the command line).
    /// --present-exit also exits the process when the presentation ends, so
    /// the run can be scripted end-to-end.</summary>
    public static bool StartupPresent { get; private set; }
    /// <summary>
    /// Set by its own switch and independent of StartupPresent; parsing does not require --present
    /// to be given as well.
    /// </summary>
    public static bool StartupPresentExit { get; private set; }
    /// <summary>--reading-report: a static-layout/DOM log for open-time
    /// reading-order detection runs (a hidden DOM dump paired with a CLI
    /// detection report is the only way to tell the cases apart).</summary>
    public static string? ReadingReportPath { get; private set; }
    /// <summary>--geom-report: a raw geometry-decision log (the `[geom]`
    /// lines stripped of their `[geom] ` prefix) for the native text-edit
    /// geometry test battery.</summary>
    public static string? GeomReportPath { get; private set; }
    /// <summary>--props-report: a text-edit properties-inheritance trace
    /// (the `[props]` lines, prefix stripped) for the paragraph-properties
    /// regression battery.</summary>
    public static string? PropsReportPath { get; private set; }
    /// <summary>--form-report REPORT SAVE: a form-retrofit
    /// diagnostic report (which fields linked and why, which didn't and
    /// why, audit → serializer → re-read gate). The save path runs one
    /// real save→reload on a copy. Used to generate and debug the
    /// retrofit regression battery against real retrofitted fixtures.</summary>
    public static string? FormReportPath { get; private set; }
    /// <summary>
    /// Set only together with FormReportPath, because --form-report consumes exactly two following
    /// arguments or neither.
    /// </summary>
    public static string? FormReportSavePath { get; private set; }
    /// <summary>--print-dialog: a print-driver/settings diagnostic (the driver catalog on this
    /// machine with each driver's capabilities; for one printer, its paper/tray/orientation
    /// attribute blocks and a snapshot of the pager's DEVMODE/PrintTicket — names and defaults
    /// only, no job is submitted). The printer is the optional argument after the report path
    /// ('any' = all installed printers).</summary>
    public static string? PrintDialogReportPath { get; private set; }
    /// <summary>
    /// Null when the argument after the report path is missing or starts with "--"; in that case
    /// the next argument is parsed as a switch of its own.
    /// </summary>
    public static string? PrintDialogPrinter { get; private set; }
    /// <summary>--print-report REPORT XPS: a headless print
    /// diagnostic (native pager + XPS seam page counts and dimensions,
    /// vector-route coverage with per-page reasons), and the native-print
    /// path the XPS seam report refers to.</summary>
    public static string? PrintReportPath { get; private set; }
    /// <summary>
    /// Always assigned in the same step as PrintReportPath, from the second of the two values
    /// --print-report requires.
    /// </summary>
    public static string? PrintReportXpsPath { get; private set; }
    /// <summary>--install-report: records whether this run is the installed
    /// copy (argv[0] inside the program directory), and flags the argument
    /// if it escapes it — the installed-not-portable regression gate.</summary>
    public static string? InstallReportPath { get; private set; }
    /// <summary>--instance-report: the one-window-per-user regression gate —
    /// general launches hand off to (or become) the running instance and
    /// write what happened, pid range included.</summary>
    public static string? InstanceReportPath { get; private set; }
    /// <summary>--make-default: run the shipped "Make default PDF viewer" action
    /// (current-user HKCU registration) as part of startup — the installer's
    /// offer step, and the hook for scripted verification.</summary>
    public static bool TestMakeDefault { get; private set; }
    /// <summary>--reading: open straight into Reading Mode (scripted checks).
    /// Per-document activation is remembered in the recent-files record.</summary>
    public static bool StartupReading { get; private set; }
    /// <summary>--update-feed URL: point the update check at a different manifest,
    /// so a kill-switch or switch can be tested against a local file.</summary>
    public static string? UpdateFeedOverride { get; private set; }
    /// <summary>--find "text": run a real find (Ctrl+F engine) at startup, for scripted checks.</summary>
    public static string? TestFindText { get; private set; }
    /// <summary>--sig-props "overview"/"Signature field": open Signature Properties on the
    /// first signed field and select the named tab, for scripted checks.</summary>
    public static string? TestSigProps { get; private set; }
    /// <summary>--cert-tab "Certificate Details": with --sig-props, also select the named
    /// certificate-viewer tab (General / Details / Trust / Legal Notice), so the real
    /// tab + pane layout can be screenshotted and checked.</summary>
    public static string? TestCertTab { get; private set; }
    /// <summary>--sig-validate: when opening a signed document, run the real async
    /// signature validation immediately, as if Properties had been opened.</summary>
    public static bool TestSigValidate { get; private set; }
    /// <summary>--annot-selftest PATH: at startup, write the annotation-
    /// properties geometry-contract self test (overview never clips; tabs
    /// scroll the whole dialog; narrow preset; a real overflow scroll;
    /// panel switch + scroll reset, a real hidden panel included) to PATH
    /// and exit. --annot-full extends it with every generated skim-pack
    /// annotation × panel open with the window screenshotted, and, with
    /// PDFCENTRAL_GOLDEN_ROOT set, the real fixture + real installed bytes
    /// open-edit-save-discard-reopen contract (file hashes asserted
    /// unchanged). Evidence, not a gate — the caller reads both files.</summary>
    public static string? AnnotSelfTestPath { get; private set; }
    /// <summary>
    /// A bare flag; parsing does not check that --annot-selftest was also given.
    /// </summary>
    public static bool AnnotSelfTestFull { get; private set; }
    /// <summary>--markup-demo (with --markup-save PATH): at startup, place one ink / highlight /
    /// sticky-note annotation through the real AddInkAnnotation /
    /// AddTextMarkupAnnotation / AddTextAnnotation paths, write the internal
    /// audit to PATH, save the result (in place; the document's basename is
    /// kept, so point it at a copy), and exit — the same scripted style as
    /// --annot-selftest. Evidence, not a gate: the caller reads both files.</summary>
    public static string? MarkupDemoSave { get; private set; }
    /// <summary>
    /// Set by --markup-demo alone; MarkupDemoSave comes from the separate --markup-save switch and
    /// may be null.
    /// </summary>
    public static bool MarkupDemo { get; private set; }
    /// <summary>--markup-edit-report base: after --markup-demo saves, reopen
    /// the saved file and write the real Comments-panel annotation list
    /// (tag/type/change-symbol per row) to base.comments.txt, with markup
    /// selected, a Square+line group selected together, and a flattened
    /// (locked) highlight re-selected to prove its refusal evidence.</summary>
    public static string? MarkupEditReport { get; private set; }
    /// <summary>--markup-save-inplace: save the demo result over the
    /// document it was opened from (no AutoScreenshot save — the explicit
    /// regression evidence). The caller passes a copy, never a golden.</summary>
    public static bool MarkupSaveInPlace { get; private set; }
    /// <summary>
    /// Set by --update-auto-accept, a bare flag that takes no value.
    /// </summary>
    public static bool TestAutoAcceptUpdate { get; private set; }

    /// <summary>--portable-helper PATH: write the portable zip-update swap script
    /// (the same embedded script UpdateService stages) to PATH, then exit — for testing.</summary>
    public static string? PortableHelperOut { get; private set; }

    /// <summary>--plan-selftest PATH: run the update-plan truth table (fixed vs
    /// derived install, "can update without elevation") and write the results.</summary>
    public static string? PlanSelfTestOut { get; private set; }

    /// <summary>--viewstate-report PATH: open the given files and write the final view state
    /// (extended lines from ViewStateStore.Summarize) — for scripted verification.</summary>
    public static string? ViewStateReportPath { get; private set; }

    /// <summary>--contextmenu-report PATH: build the right-click menu on the page and every
    /// key control, print a copy-ready index of items, and exit. Scripted verification only.</summary>
    public static string? ContextMenuReportPath { get; private set; }

    /// <summary>Whether the per-document view-state memory is allowed to read and write.
    /// False for any command-line launch with a switch, so tooling always starts from known defaults.</summary>
    public static bool RememberViewStates { get; private set; }

    /// <summary>True for any self-check / tooling launch: a `--`-prefixed command-line
    /// argument. Such runs are non-interactive, so the single-instance handoff must
    /// not forward their arguments to a running app and exit.</summary>
    public static bool IsSelfCheck { get; private set; }

    /// <summary>
    /// The order matters: handlers and Settings come first, so failures during parsing and the
    /// early exits are logged; the exits come before the single-instance check, so tooling runs
    /// never touch the handoff endpoint.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // ExceptionObject is not guaranteed to be an Exception; the cast then gives null, which
        // LogCrash ignores.
        AppDomain.CurrentDomain.UnhandledException +=
            (_, a) => LogCrash(a.ExceptionObject as Exception);
        // UI-thread exceptions are logged, shown in a message box, and then marked handled, so the
        // app keeps running instead of terminating.
        DispatcherUnhandledException += (_, a) =>
        {
            LogCrash(a.Exception);
            MessageBox.Show(a.Exception.Message, "PDF Central — unexpected error",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // Without this line the dispatcher would rethrow after the dialog, and the process
            // would end.
            a.Handled = true;
        };

        // Loaded before the switches are read; later code such as the usage count reads values
        // from it.
        Settings = Core.AppSettings.Load();
        // Base theme applied at startup.
        try { ControlzEx.Theming.ThemeManager.Current.ChangeTheme(this, "Light.Orange", false); }
        catch { /* theme resolution failed — keep whatever the resource files provide */ }

        // Receives every argument that matches no case below, including unknown "--" words, and is
        // passed unchanged to MainWindow or to the handoff.
        var files = new List<string>();
        for (int i = 0; i < e.Args.Length; i++)
        {
            // A value-taking switch's when-guard fails when no value follows it. The switch then
            // falls to default and is treated as a file; for example, "a.pdf --page" yields files
            // = ["a.pdf", "--page"].
            switch (e.Args[i])
            {
                case "--screenshot" when i + 1 < e.Args.Length:
                    // Pre-increment consumes the value so the loop does not read it again as a
                    // switch or a file.
                    ScreenshotPath = e.Args[++i];
                    break;
                case "--delay" when i + 1 < e.Args.Length:
                    // A value that does not parse is still consumed but leaves the default;
                    // parsing uses the invariant culture, so "2.5" is two and a half everywhere.
                    if (double.TryParse(e.Args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) ScreenshotDelaySeconds = d;
                    break;
                case "--screenshot-scale" when i + 1 < e.Args.Length:
                    // Values outside (0, 4.0] are silently ignored: 1.5 is kept, while 0 and 5
                    // leave ScreenshotScale at 0.
                    if (double.TryParse(e.Args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s > 0.0 && s <= 4.0)
                        ScreenshotScale = s;
                    break;
                // ---- visual/compliance regression harness ----
                case "--update-feed" when i + 1 < e.Args.Length:
                    UpdateFeedOverride = e.Args[++i];
                    break;
                case "--find" when i + 1 < e.Args.Length:
                    TestFindText = e.Args[++i];
                    break;
                case "--update-auto-accept":
                    TestAutoAcceptUpdate = true;
                    break;
                case "--update-without-task":
                    // Sets a static on UpdateService immediately during parsing, unlike the other
                    // switches, which only record a property here.
                    Core.UpdateService.SimulateMissingUpdateTask = true;
                    break;
                case "--portable-helper" when i + 1 < e.Args.Length:
                    PortableHelperOut = e.Args[++i];
                    break;
                case "--plan-selftest" when i + 1 < e.Args.Length:
                    PlanSelfTestOut = e.Args[++i];
                    break;
                case "--viewstate-report" when i + 1 < e.Args.Length:
                    ViewStateReportPath = e.Args[++i];
                    break;
                case "--contextmenu-report" when i + 1 < e.Args.Length:
                    ContextMenuReportPath = e.Args[++i];
                    break;
                case "--sig-props":
                    // The value is optional and has no when-guard: if the next argument is missing
                    // or starts with "--", the tab defaults to "overview". So "--sig-props
                    // --sig-validate" gives "overview", and --sig-validate is still parsed on the
                    // next pass.
                    TestSigProps = (i + 1 < e.Args.Length && !e.Args[i + 1].StartsWith("--"))
                        ? e.Args[++i] : "overview";
                    break;
                case "--cert-tab" when i + 1 < e.Args.Length:
                    TestCertTab = e.Args[++i];
                    break;
                case "--sig-validate":
                    TestSigValidate = true;
                    break;
                case "--annot-selftest" when i + 1 < e.Args.Length:
                    AnnotSelfTestPath = e.Args[++i];
                    break;
                case "--annot-full":
                    AnnotSelfTestFull = true;
                    break;
                case "--markup-demo":
                    MarkupDemo = true;
                    break;
                case "--markup-save-inplace":
                    MarkupSaveInPlace = true;
                    break;
                case "--markup-edit-report" when i + 1 < e.Args.Length:
                    MarkupEditReport = e.Args[++i];
                    break;
                case "--markup-save" when i + 1 < e.Args.Length:
                    MarkupDemoSave = e.Args[++i];
                    break;
                case "--tone" when i + 1 < e.Args.Length:
                    // Scripted tone selection — --tone light|dark|system (screenshots of both modes).
                    StartupTone = e.Args[++i];
                    break;
                case "--layout" when i + 1 < e.Args.Length:
                    // Scripted layout preset — --layout comfortable|compact.
                    StartupLayout = e.Args[++i];
                    break;
                case "--install-report" when i + 1 < e.Args.Length:
                    InstallReportPath = e.Args[++i];
                    break;
                case "--instance-report" when i + 1 < e.Args.Length:
                    InstanceReportPath = e.Args[++i];
                    break;
                case "--make-default":
                    TestMakeDefault = true;
                    break;
                case "--print-dialog" when i + 1 < e.Args.Length:
                    PrintDialogReportPath = e.Args[++i];
                    // Same optional-value rule as --sig-props: the printer name is taken only when
                    // it doesn't look like a switch.
                    if (i + 1 < e.Args.Length && !e.Args[i + 1].StartsWith("--"))
                        PrintDialogPrinter = e.Args[++i];
                    break;
                // Requires two following values (i + 2); with only one, the switch falls to
                // default and becomes a file, and the lone value is parsed next.
                case "--print-report" when i + 2 < e.Args.Length:
                    PrintReportPath = e.Args[++i];
                    PrintReportXpsPath = e.Args[++i];
                    break;
                // Same two-value rule as --print-report: the report path and the save path are
                // consumed together or not at all.
                case "--form-report" when i + 2 < e.Args.Length:
                    FormReportPath = e.Args[++i];
                    FormReportSavePath = e.Args[++i];
                    break;
                case "--props-report" when i + 1 < e.Args.Length:
                    PropsReportPath = e.Args[++i];
                    break;
                case "--geom-report" when i + 1 < e.Args.Length:
                    GeomReportPath = e.Args[++i];
                    break;
                case "--reading-report" when i + 1 < e.Args.Length:
                    ReadingReportPath = e.Args[++i];
                    break;
                case "--present":
                    StartupPresent = true;
                    break;
                case "--present-exit":
                    StartupPresentExit = true;
                    break;
                case "--reading":
                    StartupReading = true;
                    break;
                case "--page" when i + 1 < e.Args.Length:
                    // Any integer that parses is stored, including 0 or negative numbers; no
                    // 1-based range check happens here.
                    if (int.TryParse(e.Args[++i], out var pg)) StartupPage = pg;
                    break;
                case "--zoom" when i + 1 < e.Args.Length:
                    StartupZoom = e.Args[++i];
                    break;
                case "--pane" when i + 1 < e.Args.Length:
                    StartupPane = e.Args[++i];
                    break;
                // Plain arguments and unrecognized switches both end up here, in command-line
                // order.
                default:
                    files.Add(e.Args[i]);
                    break;
            }
        }

        // ---- Portable self-swap helper: write the embedded PowerShell script and exit ----
        if (PortableHelperOut != null)
        {
            // A write failure is only logged; the app still shuts down without opening a window.
            try { File.WriteAllText(PortableHelperOut, Core.UpdateService.SwapScriptText); }
            catch (Exception ex) { LogCrash(ex); }
            // Shutdown does not end this method, so the return is needed to skip the window and
            // single-instance code below.
            Shutdown();
            return;
        }

        // ---- Update-plan truth-table self test: write results and exit ----
        if (PlanSelfTestOut != null)
        {
            // Checked after the portable helper, so when both switches are given only the helper
            // script is written.
            try { File.WriteAllText(PlanSelfTestOut, BuildPlanSelfTest()); }
            catch (Exception ex) { LogCrash(ex); }
            Shutdown();
            return;
        }

        // Per-document view-state memory is reserved for real, interactive launches:
        // any self-check / tooling run opens the file(s) it is handed and must see
        // the same defaults every time. (A `--`-prefixed argument is always a switch
        // — app switches are matched exactly above — so it marks a scripted launch.)
        IsSelfCheck = e.Args.Any(a => a.StartsWith("--", StringComparison.Ordinal));
        // IsSelfCheck scans the raw arguments, so any "--" word counts, including unknown ones and
        // switch values that begin with "--". A file named like "--x.pdf" would therefore make the
        // run a self-check.
        RememberViewStates = !IsSelfCheck;

        // One window per user: a general launch hands its files to the already-running
        // instance and exits, rather than stacking a duplicate window. TryBecomePrimary
        // also creates this instance's own handoff endpoint, which forwarded files go
        // through (plain startup always still listens on it).
        if ((InstanceReportPath != null || !IsSelfCheck)
            && !Core.SingleInstance.TryBecomePrimary())
        {
            // Reached only when another instance is already primary and this run is interactive or
            // writes an instance report. If HandOff returns false, startup falls through and this
            // run opens its own window.
            if (Core.SingleInstance.HandOff(files))
            {
                // The files now belong to the running copy; this process exits before counting a
                // usage run or creating a window.
                if (InstanceReportPath != null) WriteInstanceReport("handed off to the running instance", files);
                Shutdown();
                return;
            }
        }

        // A real, interactive launch counts one run for the anonymous Usage reporting.
        // Scripted / screenshot launches and a hand-off that just forwarded to the
        // running copy (exit above) never reach here.
        if (!IsSelfCheck)
            Core.UsageReporting.CountRun(Settings.UsageReporting);

        // Receives the unmatched arguments collected during parsing, including any stray switch
        // words that fell to default.
        var window = new MainWindow(files);
        // The window is shown before the Listen call below is registered, so forwarded files
        // always arrive at a window that already exists.
        window.Show();
        // One window per user: launches that arrive while this instance runs are
        // handed over and opened as tabs here, rather than spawning a second copy.
        Core.SingleInstance.Listen(files => window.AcceptFilesFromOtherInstance(files));
    }

    // ----- Update-plan truth table -----
    // Check UpdateService.ChoosePlan over a fixed set of inputs and
    // produce a verdict table, so the portable / installed / manual paths can
    // be verified on real hardware without network access. Output is plain
    // text: one line per case, PASS/FAIL.
    private static string BuildPlanSelfTest()
    {
        // Each row gives an install scope, whether an update URL is present, whether the install
        // folder is writable, and the plan ChoosePlan should return. Only Portable rows vary with
        // the two flags; PortableInPlace is expected only when both are true.
        var cases = new (Core.InstallScope scope, bool url, bool writable, Core.UpdatePlan expect)[]
        {
            // Portable: launch folder decides, never probes HKLM.
            (Core.InstallScope.Portable,    true,  true,  Core.UpdatePlan.PortableInPlace),
            (Core.InstallScope.Portable,    true,  false, Core.UpdatePlan.ManualDownload),
            (Core.InstallScope.Portable,    false, true,  Core.UpdatePlan.ManualDownload),
            (Core.InstallScope.Portable,    false, false, Core.UpdatePlan.ManualDownload),
            // Installed AllUsers: VMAN route, writability is irrelevant.
            (Core.InstallScope.AllUsers, true,  true,  Core.UpdatePlan.Installed),
            (Core.InstallScope.AllUsers, false, false, Core.UpdatePlan.Installed),
            // Installed CurrentUser: user-scope VMAN route.
            (Core.InstallScope.CurrentUser, true,  true,  Core.UpdatePlan.Installed),
            (Core.InstallScope.CurrentUser, false, false, Core.UpdatePlan.Installed),
        };
        // One line per case. The scope is left-padded to 11 characters and each bool to 5, so
        // columns align; for example, "PASS  Portable    url=True  writable=True  ->
        // PortableInPlace (want PortableInPlace)".
        var sb = new System.Text.StringBuilder();
        foreach (var (scope, url, writable, expect) in cases)
        {
            // Called directly with the fixed inputs, so the table exercises only the decision
            // logic, with no network access or real install detection.
            var got = Core.UpdateService.ChoosePlan(scope, url, writable);
            sb.AppendLine(
                $"{(got == expect ? "PASS" : "FAIL")}  {scope,-11} url={url,-5} writable={writable,-5} -> {got} (want {expect})");
        }
        // The whole table is returned as one string; the caller writes it to the --plan-selftest
        // path in a single call.
        return sb.ToString();
    }

    /// <summary>Writes the --instance-report: what this launch did, its process id and its files.</summary>
    internal static void WriteInstanceReport(string role, IEnumerable<string> files)
    {
        try
        {
            File.WriteAllText(InstanceReportPath!,
                $"role: {role}{Environment.NewLine}pid: {Environment.ProcessId}{Environment.NewLine}" +
                $"primary: {Core.SingleInstance.IsPrimary}{Environment.NewLine}files: {string.Join(" | ", files)}{Environment.NewLine}");
        }
        catch (Exception ex) { LogCrash(ex); }
    }

    /// <summary>
    /// Appends one timestamped entry per exception to error.log under AppSettings.Dir. The entry is
    /// the exception's ToString, so the type, message and stack trace are included.
    /// </summary>
    public static void LogCrash(Exception? ex)
    {
        // Null comes from a non-Exception ExceptionObject, or from any other caller passing null;
        // nothing is written for it.
        if (ex == null) return;
        try
        {
            // Created on every call, so logging works even before the settings folder has ever
            // been written.
            Directory.CreateDirectory(Core.AppSettings.Dir);
            File.AppendAllText(Path.Combine(Core.AppSettings.Dir, "error.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}{Environment.NewLine}");
        }
        catch { /* logging must never throw */ }
    }
}
