/*
 * Reports which program opens .pdf and offers this executable for it. The current handler comes
 * from the shell's association query, while this app's own ProgID command is read from the
 * registry under the per-user and machine hives. MakeDefault registers the ProgID, Applications
 * entry and Capabilities under the current user, but only when neither hive already points at this
 * executable. It then opens Settings for the matching scope, trying the app's page, the COM
 * association UI and the plain Default apps page in turn. Nothing here sets the default itself;
 * the user confirms it in Settings.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace PdfCentral.Core;

/// <summary>
/// Who owns this machine's .pdf default, and how to offer PDF Central for it.
///
/// Windows makes a program default by the user choosing it in Settings, so the app offers
/// a path rather than assuming it: it registers PDFCentral.Document per-user (classes plus
/// a Capabilities\FileAssociations entry) when it isn't registered yet, then opens Settings
/// at the app's own Default apps page, falling back to the older association page and
/// then the plain Default apps page. SHChangeNotify(ASSOCCHANGED) after registration
/// makes Settings list the app.
/// </summary>
public static class DefaultPdfApp
{
    /// <summary>
    /// These strings must stay in step with the registry paths below; RegisteredName is also the
    /// RegisteredApplications value name and the name passed to Settings and to the COM UI.
    /// </summary>
    public const string ProgId = "PDFCentral.Document";
    public const string Extension = ".pdf";
    public const string RegisteredName = "PDF Central";

    /// <summary>The running executable's own path.</summary>
    private static string ExePath => Environment.ProcessPath ?? "";

    /// <summary>
    /// Called twice in HandlerName, first with a null buffer to learn the length and then to fill
    /// it; a zero return means success.
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int AssocQueryString(uint flags, int str, string pszAssoc,
        string? pszExtra, StringBuilder? pszOut, ref uint pcchOut);

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

    /// <summary>True when .pdf currently opens with this executable.</summary>
    public static bool IsDefault
    {
        get
        {
            // Compares the executable the shell resolves for the .pdf open verb with this
            // process's path; an empty result, whether from no handler or a failed query, never
            // counts as default.
            var cmd = HandlerName(2 /* ASSOCSTR_EXECUTABLE */);
            return cmd.Length > 0 && string.Equals(cmd, ExePath, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Whichever program currently owns .pdf's "open" command, for the readout.</summary>
    public static string CurrentHandlerName => HandlerName(4 /* ASSOCSTR_FRIENDLYAPPNAME */);

    /// <summary>
    /// The install scope PDF Central's handler is registered under — checking both
    /// registrations, so a machine-wide install is recognised too — or null when it isn't
    /// registered (or its handler path points elsewhere).
    /// </summary>
    public static InstallScope? RegisteredScope()
    {
        // The per-user hive is checked first, so when both hives point at this executable the
        // result is CurrentUser.
        var hkcu = HandlerExecutable(RegistryHive.CurrentUser);
        if (HandlerMatches(hkcu, ExePath))
            return InstallScope.CurrentUser;
        var hklm = HandlerExecutable(RegistryHive.LocalMachine);
        if (HandlerMatches(hklm, ExePath))
            return InstallScope.AllUsers;
        return null;
    }

    /// <summary>
    /// Offers PDF Central for .pdf: registers it per-user as a candidate when it isn't
    /// registered under either scope, then opens Settings at PDF Central's page, where
    /// Windows asks the user to confirm.
    /// </summary>
    public static void MakeDefault()
    {
        // Registration happens only when neither hive matches, so an existing machine-wide
        // registration is not duplicated per user; the scope then picks which Settings page is
        // opened.
        var scope = RegisteredScope() ?? RegisterCurrentUser();
        OpenDefaultAppsSettings(scope);
    }

    /// <summary>Per-user registration: classes plus a FileAssociations capability entry.</summary>
    private static InstallScope RegisterCurrentUser()
    {
        var exe = ExePath;
        // Quoting both the executable and %1 keeps paths that contain spaces intact when the shell
        // builds the command line.
        var command = $"\"{exe}\" \"%1\"";
        // Index 0 selects the first icon resource in the executable.
        var iconRef = $"\"{exe}\",0";

        // Everything is written under the current user's hive, which needs no elevation;
        // CreateSubKey also opens existing keys, so running this again overwrites the same values.
        using (var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
        {
            using (var classes = root.CreateSubKey(@"Software\Classes")!)
            {
                using (var prog = classes.CreateSubKey(ProgId)!)
                {
                    // An empty value name sets the key's default value, which is where the type
                    // description and the command line are read from.
                    prog.SetValue("", "PDF Document");
                    prog.SetValue("FriendlyTypeName", "PDF Document");
                    using (var icon = prog.CreateSubKey("DefaultIcon")!) icon.SetValue("", iconRef);
                    using (var cmd = prog.CreateSubKey(@"shell\open\command")!) cmd.SetValue("", command);
                }
                // OpenWithProgids makes the app appear in .pdf's "Open with" list.
                using (var ext = classes.CreateSubKey(Extension)!)
                using (var withList = ext.CreateSubKey("OpenWithProgids")!)
                    withList.SetValue(ProgId, "", RegistryValueKind.String);
                // Keyed by the executable's file name alone, this gives the shell a friendly name,
                // icon and open command for this executable, with SupportedTypes listing .pdf.
                using (var app = classes.CreateSubKey(@"Applications\" + Path.GetFileName(exe))!)
                {
                    app.SetValue("FriendlyAppName", RegisteredName);
                    using (var icon = app.CreateSubKey("DefaultIcon")!) icon.SetValue("", iconRef);
                    using (var cmd = app.CreateSubKey(@"shell\open\command")!) cmd.SetValue("", command);
                    using (var types = app.CreateSubKey("SupportedTypes")!) types.SetValue(Extension, "");
                }
            }
            // RegisteredApplications + Capabilities list the app in Settings' Default apps,
            // so the user can hand .pdf to PDF Central there.
            using (var caps = root.CreateSubKey(@"Software\PDF Central\Capabilities")!)
            {
                caps.SetValue("ApplicationName", RegisteredName);
                caps.SetValue("ApplicationDescription", "A fast, free PDF reader from ValsaVan.");
                caps.SetValue("ApplicationIcon", iconRef);
                using (var fa = caps.CreateSubKey("FileAssociations")!) fa.SetValue(Extension, ProgId);
                using (var ma = caps.CreateSubKey("MIMEAssociations")!) ma.SetValue("application/pdf", ProgId);
            }
            // The value must be the path of the Capabilities key written just above; it is how the
            // registered-application entry finds that key.
            using (var reg = root.CreateSubKey(@"Software\RegisteredApplications")!)
                reg.SetValue(RegisteredName, @"Software\PDF Central\Capabilities");
            // Sent only after every key is written, so the refreshed associations include the new
            // entries.
            NotifyAssociationChanged();
            return InstallScope.CurrentUser;
        }
    }

    /// <summary>
    /// Opens Settings where the user can confirm PDF Central as the .pdf handler, in a
    /// fallback order: the app's own Default apps page, then the older association page,
    /// then the plain Default apps page.
    /// </summary>
    public static void OpenDefaultAppsSettings(InstallScope scope)
    {
        // The app's own Default apps page (Win11 22000+), reached by its registered
        // name, scoped to per-user or this-PC.
        if (Environment.OSVersion.Version.Build >= 22000)
        {
            // registeredAppMachine is used for a machine-wide registration and registeredAppUser
            // otherwise; the name is URI-escaped because it contains a space.
            var q = scope == InstallScope.AllUsers ? "registeredAppMachine" : "registeredAppUser";
            // TryStart only reports that the shell accepted the URI, not that the page showed the
            // app.
            if (TryStart($"ms-settings:defaultapps?{q}={Uri.EscapeDataString(RegisteredName)}"))
                return;
        }

        // The older per-application association page.
        try
        {
            // Creating the ComImport class instantiates the COM object and the cast queries it for
            // the interface; if either step throws, the catch logs it and moves on.
            var ui = (IApplicationAssociationRegistrationUI)new ApplicationAssociationRegistrationUI();
            // With PreserveSig the HRESULT is the return value; only zero stops here, and any
            // failure code moves on to the plain page.
            if (ui.LaunchAdvancedAssociationUI(RegisteredName) == 0) return;
        }
        catch (Exception ex) { App.LogCrash(ex); /* fall through to the plain page */ }

        // The plain Default apps page.
        TryStart("ms-settings:defaultapps");
    }

    private static bool TryStart(string target)
    {
        try
        {
            // UseShellExecute resolves the ms-settings: URI through the shell.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            // True only means Process.Start did not throw; failures are logged and become false so
            // the caller can try the next page.
            return true;
        }
        catch (Exception ex)
        {
            App.LogCrash(ex);
            return false;
        }
    }

    /// <summary>Shows the association page for a registered application.</summary>
    [ComImport]
    [Guid("1f76a169-f994-40ac-8fc8-0959e8874710")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IApplicationAssociationRegistrationUI
    {
        /// <summary>
        /// PreserveSig stops the runtime from turning a failure HRESULT into an exception.
        /// </summary>
        [PreserveSig]
        int LaunchAdvancedAssociationUI([MarshalAs(UnmanagedType.LPWStr)] string appRegistryName);
    }

    /// <summary>
    /// The class has no members; new on a ComImport class creates the COM object registered under
    /// this GUID.
    /// </summary>
    [ComImport]
    [Guid("1968106d-f3b5-44cf-890e-116fcb9ecef1")]
    private class ApplicationAssociationRegistrationUI
    {
    }

    /// <summary>
    /// PDF Central's registered handler executable under a hive, or "" when it is not
    /// registered or can't be read.
    /// </summary>
    private static string HandlerExecutable(RegistryHive hive)
    {
        try
        {
            // The machine hive is read through the 64-bit view, and the user hive through the
            // default view.
            using var root = RegistryKey.OpenBaseKey(hive, hive == RegistryHive.LocalMachine
                ? RegistryView.Registry64 : RegistryView.Default);
            using var cmd = root.OpenSubKey(@"Software\Classes\" + ProgId + @"\shell\open\command");
            // A missing key or a non-string default value becomes an empty string, which
            // CommandExecutable returns as empty.
            return CommandExecutable(cmd?.GetValue("") as string ?? "");
        }
        catch { return ""; }
    }

    /// <summary>The executable portion of a command line ("path\app.exe" "%1" or path\app.exe "%1").</summary>
    private static string CommandExecutable(string command)
    {
        // Example: for "C:\Apps\Reader.exe" "%1", the closing quote is at index 19, and
        // Substring(1, 18) gives C:\Apps\Reader.exe.
        if (command.StartsWith('"'))
        {
            var close = command.IndexOf('"', 1);
            // close > 1 turns an unclosed quote (IndexOf returns -1) or an empty pair of quotes
            // into an empty string.
            return close > 1 ? command.Substring(1, close - 1) : "";
        }
        var space = command.IndexOf(' ');
        // Unquoted, everything before the first space is taken, so C:\Apps\Reader.exe %1 gives
        // C:\Apps\Reader.exe; with no space, or a space at index 0, the whole string is returned.
        return space > 0 ? command.Substring(0, space) : command;
    }

    /// <summary>
    /// Both strings must be non-empty, so an unknown process path and an unregistered hive never
    /// match just because both read as empty.
    /// </summary>
    private static bool HandlerMatches(string registered, string exePath) =>
        registered.Length > 0 && exePath.Length > 0 &&
        string.Equals(registered, exePath, StringComparison.OrdinalIgnoreCase);

    /// <summary>Tells the shell associations changed, so Settings lists the app.</summary>
    private static void NotifyAssociationChanged()
    {
        try { SHChangeNotify(0x08000000 /* SHCNE_ASSOCCHANGED */, 0x1000 /* SHCNF_FLUSH */,
                  IntPtr.Zero, IntPtr.Zero); }
        catch { /* cosmetic refresh only */ }
    }

    private static string HandlerName(int assocStr)
    {
        try
        {
            // Size counts characters; the first call, with no buffer, reports the length needed,
            // and zero means no handler, which returns an empty string.
            uint size = 0;
            AssocQueryString(0, assocStr, Extension, "open", null, ref size);
            if (size == 0) return "";
            // One character of capacity is added on top of the reported length.
            var sb = new StringBuilder((int)size + 1);
            return AssocQueryString(0, assocStr, Extension, "open", sb, ref size) == 0 ? sb.ToString() : "";
        }
        catch { return ""; }
    }
}
