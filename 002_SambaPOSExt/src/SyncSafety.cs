using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SambaPOSExt
{
    /// <summary>
    /// The local state that keeps order sync from creating a ticket twice: the sync history,
    /// retry counts, Needs Attention holds, ticket-intent and known-ticket markers, operation
    /// locks and saved product mappings, plus the small GraphQL helpers those paths share.
    /// Every file is passed in by path except the product mappings, which live beside the
    /// program.
    /// </summary>
    internal static class SyncSafety
    {
        /// <summary>Failed attempts after which an order is moved to Needs Attention.</summary>
        internal const int RetryLimit = 3;

        /// <summary>A lock file older than this is taken to be left by a crashed run.</summary>
        internal static readonly TimeSpan StaleLockAge = TimeSpan.FromMinutes(10);

        /// <summary>Online dish name to POS product name, as approved by the operator.</summary>
        internal static string ProductMappingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "product-mappings.json");

        /// <summary>
        /// Escapes a value for a double-quoted GraphQL string literal. Null gives "".
        /// </summary>
        internal static string EscapeGraphQlString(string value)
        {
            var builder = new StringBuilder();
            foreach (char c in value ?? string.Empty)
            {
                switch (c)
                {
                    case '\\': builder.Append("\\\\"); break;
                    case '"': builder.Append("\\\""); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (c < ' ') builder.Append("\\u").Append(((int)c).ToString("x4"));
                        else builder.Append(c);
                        break;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Sets the state of the ticket loaded on the terminal and returns its id. The ticket is
        /// the one loadTerminalTicket opened, so ticketId is not part of the command.
        /// </summary>
        internal static string BuildTerminalTicketCommand(string ticketId, string terminalId, string state)
        {
            return "mutation m{ticket:updateTerminalTicket(terminalId:\"" + EscapeGraphQlString(terminalId) +
                "\",states:[{stateName:\"Status\",state:\"" + EscapeGraphQlString(state) + "\"}]){id}}";
        }

        /// <summary>
        /// The whole calculations list, brackets included, for a merged dine-in ticket: the tip,
        /// and the fees as a service charge unless fees are stripped.
        /// </summary>
        internal static string DineInCalculations(bool stripFees, decimal tip, decimal fees)
        {
            string list = "{name:\"Tip\", amount: " + tip.ToString(CultureInfo.InvariantCulture) + "}";
            if (!stripFees) list += ",{name:\"Service Charge\", amount: " + fees.ToString(CultureInfo.InvariantCulture) + "}";
            return "[" + list + "]";
        }

        internal static bool IsClosedWorkPeriodRejection(string errorMessage)
        {
            return (errorMessage ?? string.Empty).IndexOf("Work Period Closed", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Accepts digits only (after trimming) with a value above zero; the result has no
        /// leading zeros.
        /// </summary>
        internal static bool TryNormalizePositiveIntegerId(string value, out string normalized)
        {
            long number;
            normalized = string.Empty;
            if (!long.TryParse((value ?? string.Empty).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out number) || number <= 0) return false;
            normalized = number.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>A non-null scalar (not an object or array) whose text is not blank.</summary>
        internal static bool TryGetNonEmptyScalarId(JToken value, out string id)
        {
            id = null;
            var scalar = value as JValue;
            if (scalar == null || scalar.Value == null) return false;
            string text = Convert.ToString(scalar.Value, CultureInfo.InvariantCulture).Trim();
            if (text.Length == 0) return false;
            id = text;
            return true;
        }

        /// <summary>The "id" of a mutation result object, or "" when there is none.</summary>
        internal static string TicketId(JToken data)
        {
            string id;
            var result = data as JObject;
            return result != null && TryGetNonEmptyScalarId(result["id"], out id) ? id : string.Empty;
        }

        internal static bool HasId(JToken data)
        {
            return TicketId(data).Length > 0;
        }

        /// <summary>A short form of an order id for the log.</summary>
        internal static string OrderReference(string orderId)
        {
            string id = (orderId ?? string.Empty).Trim();
            if (id.Length == 0) return "(no id)";
            return id.Length <= 8 ? id : "..." + id.Substring(id.Length - 8);
        }

        /// <summary>Every order line of a ticket to merge is an object with an id.</summary>
        internal static bool HasValidMergeOrder(JArray orders)
        {
            string id;
            return orders != null && orders.Count > 0 && orders.All(order => order is JObject && TryGetNonEmptyScalarId(order["id"], out id));
        }

        /// <summary>Trimmed, runs of white space made one space, lower case. Null gives "".</summary>
        internal static string NormalizeForComparison(string value)
        {
            return string.Join(" ", (value ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
        }

        /// <summary>
        /// Finds the POS product for an online dish. One product equal under
        /// NormalizeForComparison is used (exact). Several are narrowed to the one with the very
        /// same name, then the operator's saved mapping, then the one in the menu group; if none
        /// of these picks one, the match is ambiguous and "" comes back. No match at all returns
        /// the dish name to create. A blank dish name counts as ambiguous.
        /// </summary>
        internal static string ResolveProductName(JToken products, string onlineName, string menuName, out bool exact, out bool manual)
        {
            exact = false;
            manual = false;
            string name = (onlineName ?? string.Empty).Trim();
            string key = NormalizeForComparison(name);
            if (key.Length == 0) { manual = true; return string.Empty; }
            var candidates = Products(products).Where(product => NormalizeForComparison(product.Name) == key).ToList();
            if (candidates.Count == 0) return name;
            var names = candidates.Select(product => product.Name).Distinct(StringComparer.Ordinal).ToList();
            var sameGroup = candidates.Where(product => string.Equals(product.Group, (menuName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)).Select(product => product.Name).Distinct(StringComparer.Ordinal).ToList();
            string mapped;
            string chosen = names.Count == 1 ? names[0]
                : names.Contains(name) ? name
                : TryResolveSavedProductMapping(products, name, out mapped) ? mapped
                : sameGroup.Count == 1 ? sameGroup[0]
                : null;
            if (chosen == null) { manual = true; return string.Empty; }
            exact = true;
            return chosen;
        }

        /// <summary>Adds a product just created to the cached list so later dishes reuse it.</summary>
        internal static void RememberProductName(JToken products, string productName, string menuName)
        {
            var list = products as JArray;
            if (list == null || string.IsNullOrWhiteSpace(productName) || Products(list).Any(product => product.Name == productName.Trim())) return;
            list.Add(new JObject { ["name"] = productName.Trim(), ["groupCode"] = menuName ?? string.Empty });
        }

        /// <summary>
        /// The operator's saved mapping for a dish, only if its product is in the current list;
        /// the product's own spelling is returned.
        /// </summary>
        internal static bool TryResolveSavedProductMapping(JToken products, string onlineName, out string productName)
        {
            productName = null;
            string key = NormalizeForComparison(onlineName);
            if (key.Length == 0) return false;
            var mapping = ReadProductMappings().FirstOrDefault(pair => NormalizeForComparison(pair.Key) == key);
            if (mapping.Value == null) return false;
            string target = NormalizeForComparison(mapping.Value);
            productName = Products(products).Select(product => product.Name).OrderBy(name => name == mapping.Value ? 0 : 1).FirstOrDefault(name => NormalizeForComparison(name) == target);
            return productName != null;
        }

        /// <summary>
        /// True when an addProduct rejection says that this very product already exists.
        /// </summary>
        internal static bool TryConfirmExistingProductFromResolver(string errorMessage, string productName, out string existingName)
        {
            existingName = null;
            string name = (productName ?? string.Empty).Trim();
            string message = errorMessage ?? string.Empty;
            if (name.Length == 0 || message.IndexOf("already exist", StringComparison.OrdinalIgnoreCase) < 0 || message.IndexOf(name, StringComparison.Ordinal) < 0) return false;
            existingName = name;
            return true;
        }

        /// <summary>Saves online name → product name; an earlier mapping for the same dish is replaced.</summary>
        internal static bool RememberProductMapping(string onlineName, string productName)
        {
            if (string.IsNullOrWhiteSpace(onlineName) || string.IsNullOrWhiteSpace(productName)) return false;
            try
            {
                var mappings = WithoutMapping(ReadProductMappings(), onlineName);
                mappings[onlineName.Trim()] = productName.Trim();
                AtomicWriteText(ProductMappingsPath, JsonConvert.SerializeObject(mappings, Formatting.Indented));
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>True when a mapping was removed.</summary>
        internal static bool RemoveProductMapping(string onlineName)
        {
            try
            {
                var mappings = ReadProductMappings();
                var remaining = WithoutMapping(mappings, onlineName);
                if (remaining.Count == mappings.Count) return false;
                AtomicWriteText(ProductMappingsPath, JsonConvert.SerializeObject(remaining, Formatting.Indented));
                return true;
            }
            catch (Exception) { return false; }
        }

        internal static Dictionary<string, string> ProductMappingsForDiagnostics()
        {
            return ReadProductMappings();
        }

        private static Dictionary<string, string> ReadProductMappings()
        {
            if (!File.Exists(ProductMappingsPath)) return new Dictionary<string, string>();
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(ProductMappingsPath)) ?? new Dictionary<string, string>();
        }

        private static Dictionary<string, string> WithoutMapping(Dictionary<string, string> mappings, string onlineName)
        {
            string key = NormalizeForComparison(onlineName);
            return mappings.Where(pair => NormalizeForComparison(pair.Key) != key).ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        private struct ProductEntry
        {
            public string Name;
            public string Group;
        }

        /// <summary>The named entries of a getProducts result; anything else gives none.</summary>
        private static IEnumerable<ProductEntry> Products(JToken products)
        {
            var list = products as JArray;
            if (list == null) return Enumerable.Empty<ProductEntry>();
            return list.OfType<JObject>()
                .Select(item => new ProductEntry { Name = ((string)item["name"] ?? string.Empty).Trim(), Group = ((string)item["groupCode"] ?? string.Empty).Trim() })
                .Where(product => product.Name.Length > 0);
        }

        /// <summary>
        /// Commits an order to the sync history (one id a line), then drops its retry count.
        /// False when the history could not be written.
        /// </summary>
        internal static bool TryMarkProcessed(string historyFile, string pendingFile, string orderId)
        {
            try
            {
                var lines = ReadLines(historyFile);
                if (!lines.Contains(orderId, StringComparer.Ordinal))
                {
                    lines.Add(orderId);
                    AtomicWriteLines(historyFile, lines);
                }
            }
            catch (Exception) { return false; }
            // The history is the commit; a retry count left behind does no harm.
            try { RemoveAttempts(pendingFile, orderId); }
            catch (Exception) { }
            return true;
        }

        /// <summary>
        /// Counts one more failed attempt. At the retry limit the order is moved to Needs
        /// Attention ("retry-limit") and true is returned.
        /// </summary>
        internal static bool RecordAttempt(string pendingFile, string stateFile, string orderId)
        {
            var attempts = ReadAttempts(pendingFile);
            int count;
            attempts.TryGetValue(orderId, out count);
            if (count + 1 >= RetryLimit)
            {
                MarkNeedsAttention(pendingFile, stateFile, orderId, "retry-limit");
                return true;
            }
            attempts[orderId] = count + 1;
            AtomicWriteText(pendingFile, JsonConvert.SerializeObject(attempts, Formatting.Indented));
            return false;
        }

        /// <summary>Holds the order ("orderId|category" line) and drops its retry count.</summary>
        internal static void MarkNeedsAttention(string pendingFile, string stateFile, string orderId, string category)
        {
            var lines = ReadLines(stateFile).Where(line => LineId(line) != orderId).ToList();
            lines.Add(orderId + "|" + (category ?? string.Empty));
            AtomicWriteLines(stateFile, lines);
            RemoveAttempts(pendingFile, orderId);
        }

        internal static bool IsNeedsAttention(string stateFile, string orderId)
        {
            return HasEntry(stateFile, orderId);
        }

        /// <summary>The category of the order's hold, or "" when it is not held.</summary>
        internal static string NeedsAttentionCategory(string stateFile, string orderId)
        {
            string line = ReadLines(stateFile).LastOrDefault(candidate => LineId(candidate) == orderId);
            int separator = line == null ? -1 : line.IndexOf('|');
            return separator < 0 ? string.Empty : line.Substring(separator + 1).Trim();
        }

        /// <summary>True when a hold was removed.</summary>
        internal static bool ClearNeedsAttention(string stateFile, string orderId)
        {
            return RemoveEntry(stateFile, orderId);
        }

        /// <summary>
        /// Records, before addTicket is sent, that a ticket may be created for the order. False
        /// when it could not be saved.
        /// </summary>
        internal static bool RecordInflightMarker(string path, string orderId)
        {
            try
            {
                if (!HasEntry(path, orderId)) AtomicWriteLines(path, ReadLines(path).Concat(new[] { orderId }));
                return true;
            }
            catch (Exception) { return false; }
        }

        internal static bool IsInflightMarker(string path, string orderId)
        {
            return HasEntry(path, orderId);
        }

        /// <summary>True when the marker is gone (or was never there); false when it could not be removed.</summary>
        internal static bool ClearInflightMarker(string path, string orderId)
        {
            try
            {
                RemoveEntry(path, orderId);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Records "orderId|ticketId" for an order whose ticket exists; it throws on failure.</summary>
        internal static void RecordKnownTicketHold(string path, string orderId, string ticketId)
        {
            AtomicWriteLines(path, ReadLines(path).Where(line => LineId(line) != orderId).Concat(new[] { orderId + "|" + (ticketId ?? string.Empty) }));
        }

        internal static bool IsKnownTicketHold(string path, string orderId)
        {
            return HasEntry(path, orderId);
        }

        private static string LineId(string line)
        {
            return (line ?? string.Empty).Split('|')[0].Trim();
        }

        /// <summary>A file that cannot be read counts as holding the order, so nothing is sent twice.</summary>
        private static bool HasEntry(string path, string orderId)
        {
            try { return ReadLines(path).Any(line => LineId(line) == orderId); }
            catch (Exception) { return true; }
        }

        private static bool RemoveEntry(string path, string orderId)
        {
            var lines = ReadLines(path);
            var kept = lines.Where(line => LineId(line) != orderId).ToList();
            if (kept.Count == lines.Count) return false;
            AtomicWriteLines(path, kept);
            return true;
        }

        private static Dictionary<string, int> ReadAttempts(string pendingFile)
        {
            if (!File.Exists(pendingFile)) return new Dictionary<string, int>();
            return JsonConvert.DeserializeObject<Dictionary<string, int>>(File.ReadAllText(pendingFile)) ?? new Dictionary<string, int>();
        }

        private static void RemoveAttempts(string pendingFile, string orderId)
        {
            var attempts = ReadAttempts(pendingFile);
            if (attempts.Remove(orderId)) AtomicWriteText(pendingFile, JsonConvert.SerializeObject(attempts, Formatting.Indented));
        }

        /// <summary>
        /// Creates the lock file only if it does not exist. Its first line is the owner's token,
        /// which ReleaseLock must be given.
        /// </summary>
        internal static bool TryAcquireLock(string path, string purpose, out string token)
        {
            token = null;
            string owner = Guid.NewGuid().ToString("N");
            try
            {
                using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(owner + Environment.NewLine + purpose + Environment.NewLine + DateTime.Now.ToString("o", CultureInfo.InvariantCulture) + Environment.NewLine);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            token = owner;
            return true;
        }

        /// <summary>Deletes the lock only when the token owns it; a null token does nothing.</summary>
        internal static void ReleaseLock(string path, string token)
        {
            if (string.IsNullOrEmpty(token)) return;
            try
            {
                if (ReadLines(path).FirstOrDefault() == token) File.Delete(path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>Deletes a lock last written StaleLockAge or more before now; true when one was deleted.</summary>
        internal static bool ClearStaleLock(string path, DateTime now)
        {
            try
            {
                if (!File.Exists(path) || now - File.GetLastWriteTime(path) < StaleLockAge) return false;
                File.Delete(path);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>The lines of a file; a missing file gives an empty list.</summary>
        internal static List<string> ReadLines(string path)
        {
            return File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        }

        /// <summary>Writes the lines to a temporary file, then puts it in place of the old one.</summary>
        internal static void AtomicWriteLines(string path, IEnumerable<string> lines)
        {
            var builder = new StringBuilder();
            foreach (string line in lines) builder.Append(line).Append(Environment.NewLine);
            AtomicWriteText(path, builder.ToString());
        }

        private static void AtomicWriteText(string path, string text)
        {
            string temp = path + ".tmp";
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
    }
}
