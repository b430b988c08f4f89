using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace SambaPOSExt
{
    /// <summary>
    /// Records unexpected errors from any thread in
    /// %LOCALAPPDATA%\BrideZa\SambaPOSExt\runtime-errors.log, which MaintainPrintReport keeps
    /// bounded. It shows nothing and never throws.
    /// </summary>
    internal static class RuntimeErrorLogger
    {
        private static readonly object sync = new object();

        internal static void Write(string context, Exception error)
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrideZa", "SambaPOSExt", "runtime-errors.log");
                // Invariant culture keeps the timestamp in one fixed format whatever the machine's
                // regional settings.
                string entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + (context ?? string.Empty) + ": "
                    + (error == null ? "(no exception)" : error.ToString()) + Environment.NewLine;
                // The lock keeps appends from different threads in this process from interleaving
                // inside one entry.
                lock (sync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // A UTF-8 encoding without a byte-order mark, so each append adds only the
                    // entry's text.
                    File.AppendAllText(path, entry, new UTF8Encoding(false));
                }
            }
            catch (Exception) { /* Logging must never stop the caller. */ }
        }
    }
}
