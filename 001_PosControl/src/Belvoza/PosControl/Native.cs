/*
 * Wraps Win32 calls the agent needs: resolving an executable's final path, showing a message in a
 * user session, and running or querying the agent as a Windows service. Service hands a
 * ServiceMain to the control dispatcher. That main registers a control handler, reports running
 * and blocks on Agent.Run until a stop or shutdown control cancels it. It then reports stopped
 * with an exit code.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Belvoza.PosControl;

static class Native
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern uint GetFinalPathNameByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle, StringBuilder path, uint size, uint flags);
    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool WTSSendMessage(IntPtr server, int session, string title, int titleLength, string message, int messageLength, uint style, int timeout, out uint response, bool wait);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool StartServiceCtrlDispatcher(Entry[] table);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr RegisterServiceCtrlHandlerEx(string name, Handler handler, IntPtr context);
    [DllImport("advapi32.dll")]
    static extern bool SetServiceStatus(IntPtr handle, ref Status status);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr OpenSCManager(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr OpenService(IntPtr manager, string name, uint access);
    [DllImport("advapi32.dll")]
    static extern bool QueryServiceStatus(IntPtr service, out Status status);
    [DllImport("advapi32.dll")]
    static extern bool CloseServiceHandle(IntPtr handle);
    /// <summary>
    /// Kept in static fields so the garbage collector cannot collect delegates that native code
    /// still calls.
    /// </summary>
    static ServiceMain? main;
    static Handler? handler;

    internal static string Canonical(string path)
    {
        // Wide sharing lets the file open while the process runs or the file is being replaced.
        using var handle = File.OpenHandle(Path.GetFullPath(path), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        var builder = new StringBuilder(32768);
        uint n = GetFinalPathNameByHandle(handle, builder, (uint)builder.Capacity, 0);
        // n is the count of characters written; a value at or above capacity means the buffer was
        // too small.
        if (n == 0 || n >= builder.Capacity) throw new IOException("Cannot resolve POS executable.");
        string value = builder.ToString();
        // Example: a UNC result with the extended prefix becomes a plain double-backslash UNC
        // path; a local extended path loses only its four-character prefix.
        return value.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase) ? @"\\" + value[8..] : value.StartsWith(@"\\?\") ? value[4..] : value;
    }

    internal static void Notify(int session, string reason, string contact)
    {
        string text = reason == "suspended"
            ? "BELVOZA service access is suspended. This new SambaPOS launch has been closed. Existing POS sessions are not closed.\r\nสิทธิ์บริการ BELVOZA ถูกระงับ ไม่กระทบหน้าขายเดิมที่เปิดอยู่."
            : "Cannot verify BELVOZA subscription. Check internet access and Windows time or request recovery. This is NOT a non-payment notice.\r\nไม่สามารถตรวจสอบสิทธิ์ได้ โปรดตรวจอินเทอร์เน็ตและเวลา Windows หรือติดต่อผู้ดูแล.";
        text += "\r\nSELRIMEX: " + (string.IsNullOrWhiteSpace(contact) ? "Contact your SELRIMEX administrator." : contact);
        // Lengths are in bytes, two per UTF-16 character. With wait false the call returns without
        // waiting for the user, and the box closes after 60 s. Failure is logged, not thrown.
        if (!WTSSendMessage(IntPtr.Zero, session, "BELVOZA Access Control", "BELVOZA Access Control".Length * 2, text, text.Length * 2, 0x30, 60, out _, false))
            Storage.Log(new { at = DateTimeOffset.UtcNow, code = 0, ev = "notification_failed", session });
    }

    internal static void Service()
    {
        main = (_, _) =>
        {
            IntPtr handle = IntPtr.Zero;
            using var stop = new CancellationTokenSource();
            handler = (control, _, _, _) => {
                // Controls 1 and 5 are stop and shutdown: the handler reports stop pending (state
                // 3), then cancels Run's token.
                if (control is 1 or 5) { Set(3, 0); stop.Cancel(); }
                return 0;
            };
            // Assigned after the handler exists; Set reads this captured variable.
            handle = RegisterServiceCtrlHandlerEx("BELVOZAPosControl", handler, IntPtr.Zero);
            if (handle == IntPtr.Zero) return;
            // State 4 is running.
            Set(4, 0);
            uint error = 0;
            // Run blocks here on the dispatcher's thread. Cancellation ends normally, other
            // exceptions are logged with exit code 1, and stopped is reported in every case.
            try { new Agent().Run(stop.Token).GetAwaiter().GetResult(); }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch (Exception ex) { error = 1; try { Storage.Log(new { at = DateTimeOffset.UtcNow, ev = "service_failed", error = ex.GetType().Name }); } catch { } }
            finally { Set(1, error); }

            void Set(uint state, uint error = 0)
            {
                // Only the running state accepts controls (5 covers stop and shutdown); stop
                // pending asks for a 20 s wait hint.
                var status = new Status { Type = 0x10, State = state, Controls = state == 4 ? 5u : 0u, Win32Exit = error, WaitHint = state == 3 ? 20000u : 0 };
                SetServiceStatus(handle, ref status);
            }
        };
        // The second entry stays default and serves as the null terminator the dispatcher table
        // needs.
        var table = new Entry[2];
        table[0] = new Entry { Name = "BELVOZAPosControl", Main = main };
        // Blocks until the service stops; it fails when the process was not started by the service
        // manager.
        if (!StartServiceCtrlDispatcher(table)) throw new InvalidOperationException("Start this module through Windows Services.");
    }
    /// <summary>
    /// Returns the service's current state, throwing if the manager, service or query cannot be
    /// reached; both handles are closed in finally.
    /// </summary>
    internal static uint ServiceState()
    {
        var manager = OpenSCManager(null, null, 1);
        if (manager == IntPtr.Zero) throw new InvalidOperationException("Cannot inspect service.");
        try
        {
            var service = OpenService(manager, "BELVOZAPosControl", 4);
            if (service == IntPtr.Zero) throw new InvalidOperationException("Install Suit v54 first.");
            try { return QueryServiceStatus(service, out var status) ? status.State : throw new InvalidOperationException("Cannot query service."); }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    /// <summary>
    /// Field order and marshalling match the native service table entry, with the main delegate
    /// passed as a function pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Entry { [MarshalAs(UnmanagedType.LPWStr)] public string Name; [MarshalAs(UnmanagedType.FunctionPtr)] public ServiceMain Main; }
    delegate uint Handler(uint control, uint type, IntPtr data, IntPtr context);
    delegate void ServiceMain(uint count, IntPtr arguments);
    /// <summary>
    /// Field order matches the native SERVICE_STATUS structure.
    /// </summary>
    struct Status { public uint Type, State, Controls, Win32Exit, SpecificExit, Checkpoint, WaitHint; }
}
