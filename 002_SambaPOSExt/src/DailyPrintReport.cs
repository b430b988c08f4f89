using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SambaPOSExt
{
    /// <summary>
    /// The day's print events as plain text beside the program, one file a local day
    /// ("print-report-yyyy-MM-dd.txt"). Only today's file is kept.
    /// </summary>
    internal sealed class DailyPrintReport
    {
        private const string FilePrefix = "print-report-";
        /// <summary>
        /// Over this size a bounded log keeps only its newest half.
        /// </summary>
        private const int MaxLogBytes = 1024 * 1024;
        private readonly string folder;
        private readonly Func<DateTime> clock;
        private readonly object sync = new object();

        /// <summary>
        /// A null clock reads the local time.
        /// </summary>
        internal DailyPrintReport(string folder, Func<DateTime> clock)
        {
            this.folder = folder;
            this.clock = clock ?? (() => DateTime.Now);
        }

        /// <summary>
        /// Deletes the reports of every other day, so the report never outlives its day.
        /// </summary>
        internal void Maintain()
        {
            string today = Path.GetFileName(PathFor(clock()));
            lock (sync)
                foreach (string file in Directory.GetFiles(folder, FilePrefix + "*.txt"))
                    if (!string.Equals(Path.GetFileName(file), today, StringComparison.OrdinalIgnoreCase)) File.Delete(file);
        }

        internal string Read()
        {
            DateTime now = clock();
            string file = PathFor(now);
            lock (sync)
                return File.Exists(file) ? File.ReadAllText(file, Encoding.UTF8)
                    : "No print events recorded on " + now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "." + Environment.NewLine;
        }

        /// <summary>
        /// Appends one line to today's report. Called from the print worker thread; a failure
        /// throws, so the caller can refuse a send that was not recorded.
        /// </summary>
        internal void Write(string id, string scope, string ticketId, string[] orderIds, string mode, string destination, string message)
        {
            DateTime now = clock();
            string line = string.Join(" | ", new[] { now.ToString("HH:mm:ss", CultureInfo.InvariantCulture), id, scope, "ticket " + ticketId,
                "orders " + string.Join(",", orderIds ?? new string[0]), mode, destination, message }.Select(OneLine)) + Environment.NewLine;
            lock (sync) File.AppendAllText(PathFor(now), line, new UTF8Encoding(false));
        }

        /// <summary>
        /// Keeps a log bounded each time it runs: a file from an earlier day is deleted, and one
        /// over 1 MB keeps its newest half, cut at a line start. A missing file is left alone.
        /// </summary>
        internal static void MaintainBoundedLog(string path, DateTime now)
        {
            DeleteOldError(path, now);
            var info = new FileInfo(path);
            if (!info.Exists || info.Length <= MaxLogBytes) return;
            byte[] bytes = File.ReadAllBytes(path);
            int start = bytes.Length - MaxLogBytes / 2;
            while (start < bytes.Length && bytes[start - 1] != (byte)'\n') start++;
            File.WriteAllBytes(path, bytes.Skip(start).ToArray());
        }

        /// <summary>
        /// Deletes a daily file last written before today's local date; a missing file is left
        /// alone.
        /// </summary>
        internal static void DeleteOldError(string path, DateTime now)
        {
            if (File.Exists(path) && File.GetLastWriteTime(path).Date < now.Date) File.Delete(path);
        }

        private string PathFor(DateTime day)
        {
            return Path.Combine(folder, FilePrefix + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".txt");
        }

        private static string OneLine(string value)
        {
            return (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
        }
    }
}
