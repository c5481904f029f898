using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace PdfCentral.Core;

/// <summary>
/// Makes sure there is one PdfCentral per logon session.
/// A second launch hands its file list to the instance that is already running, which
/// opens the files in its window and replies with that window's handle; the second
/// process brings that window to the front and exits. If the running instance cannot
/// be reached in time the caller just starts normally.
/// </summary>
public static class SingleInstance
{
    // Scoped to the logon session, so each Windows session has its own instance.
    private static readonly string PipeName = "PdfCentral.Instance." + System.Diagnostics.Process.GetCurrentProcess().SessionId;
    private const string Terminator = "\u0004";

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(nint hWnd);

    /// <summary>True once this process owns the single-instance mutex.</summary>
    public static bool IsPrimary { get; private set; }

    /// <summary>Hold the named mutex for the life of the process.</summary>
    private static Mutex? SessionMutex;

    /// <summary>Tries to become the single instance. When this returns false another
    /// instance is already running and the caller should hand its files over with
    /// <see cref="HandOff"/>. If the check itself fails, true is returned (running alone
    /// is better than refusing to start at all).</summary>
    public static bool TryBecomePrimary()
    {
        try
        {
            // "Local\" is the per-session namespace.
            SessionMutex = new Mutex(true, @"Local\PdfCentral.Instance", out var created);
            if (!created)
            {
                // An abandoned mutex is treated as free.
                try { created = SessionMutex.WaitOne(0); }
                catch (AbandonedMutexException) { created = true; }
            }
            IsPrimary = created;
            if (!created) { SessionMutex.Dispose(); SessionMutex = null; }
            return created;
        }
        catch (Exception ex)
        {
            App.LogCrash(ex);
            IsPrimary = false;
            return true;
        }
    }

    /// <summary>
    /// Hand <paramref name="files"/> to the running instance: they become new tabs in
    /// its window. The instance replies with its window handle, which is then brought
    /// to the foreground. Returns false when no instance could be reached (the caller
    /// should then start normally); true when the hand-off worked, in which case the
    /// calling process should exit. The connection wait is capped at 3 s.
    /// </summary>
    public static bool HandOff(IEnumerable<string> files)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
            client.Connect(3000);
            using (var writer = new StreamWriter(client, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true })
            {
                foreach (var f in files)
                {
                    string full;
                    try { full = Path.GetFullPath(f); } catch { continue; /* skip odd paths */ }
                    writer.WriteLine(full);
                }
                writer.WriteLine(Terminator);
                using (var reader = new StreamReader(client, Encoding.UTF8, false, 4096, leaveOpen: true))
                    if (long.TryParse(reader.ReadLine(), out var handle) && handle != 0)
                        SetForegroundWindow((nint)handle);
            }
            return true;
        }
        catch (TimeoutException) { return false; }
        catch (Exception ex)
        {
            App.LogCrash(ex);
            return false;
        }
    }

    /// <summary>
    /// Serves second launches: <paramref name="deliver"/> is called on the UI thread with
    /// the file paths sent by each second launch and returns the handle of the window the
    /// sender should bring to the foreground. Does nothing unless this process is the
    /// primary instance.
    /// </summary>
    public static void Listen(Func<IReadOnlyList<string>, nint> deliver)
    {
        if (!IsPrimary) return;
        var acl = CreatePipeSecurity();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    // Owner-only ACL: no other Windows user can connect and enqueue
                    // main-thread work at the single instance endpoint.
                    using var server = NamedPipeServerStreamAcl.Create(
                        PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous, 0, 0, acl);
                    await server.WaitForConnectionAsync();
                    var paths = new List<string>();
                    using (var reader = new StreamReader(server, Encoding.UTF8, false, 4096, leaveOpen: true))
                    {
                        string? line;
                        while ((line = await reader.ReadLineAsync()) != null && line != Terminator)
                            paths.Add(line);
                    }
                    // Deliver on the UI thread; the returned window is the one the
                    // sender brings to the foreground before it exits.
                    var target = await Application.Current.Dispatcher.InvokeAsync(() => deliver(paths));
                    var reply = new StreamWriter(server, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
                    using (reply)
                        await reply.WriteLineAsync(target.ToInt64().ToString());
                    // WaitForPipeDrain lets the client read the reply before
                    // the pipe is torn down.
                    server.WaitForPipeDrain();
                    server.Disconnect();
                }
                catch (Exception ex)
                {
                    App.LogCrash(ex);
                    await Task.Delay(500); // never spin hot if the pipe is unhealthy
                }
            }
        });
    }

    /// <summary>Owner-only security descriptor for the single-instance pipe, built from
    /// the caller's own user identity. Returns null when it cannot be built.</summary>
    private static PipeSecurity? CreatePipeSecurity()
    {
        try
        {
            using var user = WindowsIdentity.GetCurrent();
            if (user.User is null) return null;
            var ps = new PipeSecurity();
            ps.AddAccessRule(new PipeAccessRule(user.User, PipeAccessRights.FullControl, AccessControlType.Allow));
            return ps;
        }
        catch
        {
            return null;
        }
    }
}
