using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace Belvoza.PosControl;

/// <summary>
/// The program's files in the machine-wide data folder, as JSON through Policy.Json. The folder is
/// limited to administrators and the service (LocalSystem).
/// </summary>
static class Storage
{
    static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BELVOZA", "PosControl");
    static readonly object logGate = new();

    internal static void Protect()
    {
        var security = new DirectorySecurity();
        // Inherited rules are dropped so ordinary users get no access at all.
        security.SetAccessRuleProtection(true, false);
        foreach (var sid in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(Folder).Create(security);
        new DirectoryInfo(Folder).SetAccessControl(security);
    }

    internal static T? Read<T>(string name) where T : class
    {
        string path = Path.Combine(Folder, name);
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Policy.Json) : null;
    }

    internal static void Save(string name, object value)
    {
        string path = Path.Combine(Folder, name), temporary = path + ".tmp";
        // Written beside the target and moved over it, so a crash never leaves half a file.
        File.WriteAllText(temporary, JsonSerializer.Serialize(value, value.GetType(), Policy.Json));
        File.Move(temporary, path, true);
    }

    internal static void Log(object record)
    {
        lock (logGate) File.AppendAllText(Path.Combine(Folder, "events.log"), JsonSerializer.Serialize(record, record.GetType(), Policy.Json) + Environment.NewLine);
    }

    /// <summary>Windows' own machine id, which stays the same across restarts and reinstalls of this program.</summary>
    internal static string DeviceId()
    {
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string ?? throw new InvalidOperationException("Machine id unavailable.");
    }
}
