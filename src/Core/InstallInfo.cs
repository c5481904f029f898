/*
 * Works out whether this copy is installed for all users, for the current user, or runs portable,
 * and lets machine installs check for and start the scheduled update task. Scope is computed once,
 * on first read, by comparing the executable's folder with the install location recorded under the
 * uninstall registry key. When no record matches, it falls back to where that folder sits.
 * UpdateTaskAvailable depends on that scope and then looks for the task in Task Scheduler's
 * registry cache. RunUpdateTask starts the task through schtasks.exe.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace PdfCentral.Core;

/// <summary>How this copy is installed, and the scheduled update task (per-machine installs only).</summary>
public static class InstallInfo
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PDFCentral";
    public const string UpdateTaskName = "PDF Central Update";

    /// <summary>
    /// Under the common application data folder, so it is shared by all users; this only builds the
    /// path and does not create the folder.
    /// </summary>
    public static string StagingDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PDF Central", "Updates");

    /// <summary>
    /// Null until Scope is first read and never reset, so a registry or location change during the
    /// run is not picked up.
    /// </summary>
    private static InstallScope? _scope;

    public static InstallScope Scope
    {
        get => _scope ??= DetectScope();
    }

    public static string InstallDirectory
    {
        get
        {
            // The process path is used only when there is no entry assembly; a null directory
            // becomes an empty string, which PathEquals never matches.
            string? loc = Assembly.GetEntryAssembly()?.Location ?? Environment.ProcessPath;
            return Path.GetDirectoryName(loc) ?? "";
        }
    }

    private static InstallScope DetectScope()
    {
        string dir = InstallDirectory;
        // Prefer the machine record, then the user record.
        if (ReadScopeValue(RegistryHive.LocalMachine) == "machine" &&
            PathEquals(ReadInstallLocation(RegistryHive.LocalMachine), dir))
            return InstallScope.AllUsers;
        if (ReadScopeValue(RegistryHive.CurrentUser) == "user" &&
            PathEquals(ReadInstallLocation(RegistryHive.CurrentUser), dir))
            return InstallScope.CurrentUser;
        // Without a matching registry record, location decides: under either Program Files folder
        // counts as machine-wide, under local app data as per-user, anything else as portable.
        if (IsUnder(dir, Environment.SpecialFolder.ProgramFiles) ||
            IsUnder(dir, Environment.SpecialFolder.ProgramFilesX86))
            return InstallScope.AllUsers;
        if (IsUnder(dir, Environment.SpecialFolder.LocalApplicationData))
            return InstallScope.CurrentUser;
        return InstallScope.Portable;
    }

    private static bool IsUnder(string path, Environment.SpecialFolder folder)
    {
        try
        {
            string root = Environment.GetFolderPath(folder);
            // Case-insensitive prefix test; an empty root, as returned when the folder is
            // unavailable, never matches.
            return root.Length > 0 && path.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// An empty value on either side never matches, so a missing registry value cannot equal an
    /// empty directory; trailing backslashes are ignored, so C:\App\ equals C:\App.
    /// </summary>
    private static bool PathEquals(string a, string b) =>
        a.Length > 0 && b.Length > 0 && string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    private static string ReadScopeValue(RegistryHive hive) => ReadString(hive, "InstallScope");
    private static string ReadInstallLocation(RegistryHive hive) => ReadString(hive, "InstallLocation");

    private static string ReadString(RegistryHive hive, string name)
    {
        try
        {
            // The machine hive is read through the 64-bit view so a 32-bit process sees the same
            // key; a missing key, a non-string value or any error gives an empty string.
            using var baseKey = RegistryKey.OpenBaseKey(hive, hive == RegistryHive.LocalMachine ? RegistryView.Registry64 : RegistryView.Default);
            using var key = baseKey.OpenSubKey(UninstallKey);
            return key?.GetValue(name) as string ?? "";
        }
        catch { return ""; }
    }

    /// <summary>Whether the update task is registered (machine installs only).</summary>
    public static bool UpdateTaskAvailable()
    {
        // Only machine installs have the task, so other scopes report false without touching the
        // registry.
        if (Scope != InstallScope.AllUsers) return false;
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // A registered task has a key under this Task Scheduler cache path, so the key's
            // presence is taken as the task existing; registry errors count as absent.
            using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache\Tree\" + UpdateTaskName);
            return key != null;
        }
        catch { return false; }
    }

    /// <summary>Asks Task Scheduler to run the update task now (machine installs only).</summary>
    public static bool RunUpdateTask()
    {
        try
        {
            // The task name is quoted because it contains spaces.
            var psi = new ProcessStartInfo("schtasks.exe", $"/Run /TN \"{UpdateTaskName}\"")
            {
                CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using var p = Process.Start(psi);
            if (p == null) return false;
            // Waits at most 20 seconds; if the process has not exited by then, reading ExitCode
            // throws and the catch returns false.
            p.WaitForExit(20000);
            return p.ExitCode == 0;
        }
        catch { return false; }
    }
}
