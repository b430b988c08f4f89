using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;

namespace SambaPOSExt
{
    /// <summary>
    /// Writes the diagnostics ZIP: the UI log, the stored errors, the dine-in queue state, the
    /// product names with the last query status, and today's print report. Every sensitive value
    /// is replaced in every file before it is written.
    /// </summary>
    internal static class DiagnosticsExporter
    {
        private const string Redacted = "[REDACTED]";

        /// <summary>
        /// Returns the full path of the ZIP written. Null or blank sensitive values are ignored.
        /// </summary>
        internal static string Export(string zipPath, string uiLog, string storedErrors, DineInQueueState state, List<string> productNames, bool productQuerySucceeded,
            DateTime? productQueryUtc, IEnumerable<string> sensitiveValues, string printReport)
        {
            if (string.IsNullOrWhiteSpace(zipPath)) throw new ArgumentException("A ZIP path is required.", "zipPath");
            var values = new List<string>(sensitiveValues ?? Enumerable.Empty<string>());
            string queue = "Dine-in queue unavailable.";
            if (state != null)
            {
                // Statuses are written by name so the file reads without the enum at hand.
                JObject json = JObject.FromObject(state, JsonSerializer.Create(new JsonSerializerSettings { Converters = { new StringEnumConverter() } }));
                // The queued payloads are whole online orders: their ids, customer details and
                // delivery address are removed like those of the downloaded orders.
                foreach (var payload in json.SelectTokens("$.Items[*].OrderPayload").Concat(json.SelectTokens("$.History[*].OrderPayload")).OfType<JObject>())
                {
                    values.Add(Convert.ToString(payload["_id"]));
                    values.Add(Convert.ToString(payload.SelectToken("config.destination")));
                    var customer = payload["customer"] as JObject;
                    if (customer != null) values.AddRange(customer.Properties().Where(property => property.Value.Type == JTokenType.String).Select(property => (string)property.Value));
                }
                // Processed order ids are listed for older orders too, so each is removed
                // outright; the count stays visible.
                var processed = json["ProcessedOrderIds"] as JArray;
                if (processed != null) foreach (var id in processed.ToList()) id.Replace(new JValue(Redacted));
                queue = json.ToString(Formatting.Indented);
            }
            Regex secrets = SecretPattern(values);

            var products = new StringBuilder();
            products.AppendLine("Last SambaPOS product query succeeded: " + (productQuerySucceeded ? "yes" : "no"));
            products.AppendLine("Last SambaPOS product query (UTC): " + (productQueryUtc.HasValue ? productQueryUtc.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "never"));
            var names = productNames ?? new List<string>();
            products.AppendLine("Product names: " + names.Count.ToString(CultureInfo.InvariantCulture));
            products.AppendLine();
            foreach (var name in names) products.AppendLine(name);

            string path = Path.GetFullPath(zipPath);
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                Add(archive, "ui-log.txt", uiLog, secrets);
                Add(archive, "stored-errors.txt", storedErrors, secrets);
                Add(archive, "dinein-queue.json", queue, secrets);
                Add(archive, "sambapos-products.txt", products.ToString(), secrets);
                Add(archive, "print-report.txt", printReport, secrets);
            }
            return path;
        }

        /// <summary>
        /// One pattern for all values, longest first, so a value inside a longer one never leaves
        /// part of the longer one behind. Each value also matches in its JSON-escaped form and
        /// regardless of case. Null when there is nothing to remove.
        /// </summary>
        private static Regex SecretPattern(IEnumerable<string> values)
        {
            var forms = new List<string>();
            foreach (var value in values.Where(item => !string.IsNullOrWhiteSpace(item)).Select(item => item.Trim()))
            {
                forms.Add(value);
                string escaped = JsonConvert.ToString(value);
                forms.Add(escaped.Substring(1, escaped.Length - 2));
            }
            var distinct = forms.Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(form => form.Length).ToList();
            if (distinct.Count == 0) return null;
            return new Regex(string.Join("|", distinct.Select(Regex.Escape)), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        private static void Add(ZipArchive archive, string name, string text, Regex secrets)
        {
            string content = text ?? string.Empty;
            if (secrets != null) content = secrets.Replace(content, Redacted);
            var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
            using (var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
                writer.Write(content);
        }
    }
}
