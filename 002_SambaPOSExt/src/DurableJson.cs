using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace SambaPOSExt
{
    /// <summary>
    /// Saves a state file so that a power loss never leaves it half written, and keeps the
    /// previous good file as "&lt;path&gt;.backup", which the stores read when the main file is
    /// corrupt.
    /// </summary>
    internal static class DurableJson
    {
        /// <summary>
        /// Dates inside stored order payloads stay the text they were; typed DateTime properties
        /// still read as dates.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        /// <summary>
        /// Writes a flushed temporary file and swaps it in. The file it replaces becomes the
        /// backup only if it still reads as a T, so a corrupt main file never overwrites a good
        /// backup. Throws on failure; the main file then holds the old content.
        /// </summary>
        internal static void Write<T>(string path, T value)
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(value, Formatting.Indented, Settings));
            string temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                T current;
                if (TryRead(path, out current)) File.Replace(temporary, path, DineInQueueStore.BackupPath(path), true);
                else
                {
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(temporary, path);
                }
            }
            catch
            {
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
                throw;
            }
        }

        /// <summary>
        /// False for a missing, unreadable or empty file; true only with a non-null value.
        /// </summary>
        internal static bool TryRead<T>(string path, out T value)
        {
            value = default(T);
            try
            {
                if (!File.Exists(path)) return false;
                value = JsonConvert.DeserializeObject<T>(File.ReadAllText(path, Encoding.UTF8), Settings);
                return value != null;
            }
            catch (Exception)
            {
                value = default(T);
                return false;
            }
        }
    }
}
