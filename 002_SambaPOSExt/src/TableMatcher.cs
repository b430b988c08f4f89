using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SambaPOSExt
{
    /// <summary>
    /// A remembered table request: the name an order gave (Input) and the POS table it was
    /// matched to (Entity).
    /// </summary>
    internal sealed class TableAlias
    {
        public string Input { get; set; }
        public string Entity { get; set; }
    }

    internal enum TableMatchKind
    {
        Exact,
        Ambiguous,
        NotFound
    }

    internal sealed class TableMatchResult
    {
        public TableMatchKind Kind { get; private set; }
        /// <summary>The live POS table name; set only for an exact match.</summary>
        public string Entity { get; private set; }
        public string Reason { get; private set; }

        internal static TableMatchResult Exact(string entity) { return new TableMatchResult { Kind = TableMatchKind.Exact, Entity = entity, Reason = string.Empty }; }
        internal static TableMatchResult Ambiguous(string reason) { return new TableMatchResult { Kind = TableMatchKind.Ambiguous, Reason = reason }; }
        internal static TableMatchResult NotFound(string reason) { return new TableMatchResult { Kind = TableMatchKind.NotFound, Reason = reason }; }
    }

    /// <summary>
    /// Matches the table an order asks for to one live POS table. Only a single table is ever
    /// accepted: a request that fits several is Ambiguous and one that fits none is NotFound.
    /// </summary>
    internal static class TableMatcher
    {
        /// <summary>
        /// The comparison key for table names: letters and digits only, lower case, so
        /// "Table 5", "table-5" and "TABLE5" are the same table. Null gives "".
        /// </summary>
        internal static string Normalize(string table)
        {
            var builder = new StringBuilder();
            foreach (char c in (table ?? string.Empty).Trim().ToLowerInvariant())
                if (char.IsLetterOrDigit(c)) builder.Append(c);
            return builder.ToString();
        }

        /// <summary>
        /// The group key of a label taken as it is, without normalising; it never equals a
        /// Normalize key, so such a label groups only with the very same label.
        /// </summary>
        internal static string ExactKey(string table)
        {
            return "exact:" + (table ?? string.Empty).Trim();
        }

        /// <summary>
        /// The live name written the same way wins first; then a remembered alias whose table is
        /// still live; then the live names with the same Normalize key.
        /// </summary>
        internal static TableMatchResult Resolve(string requested, IEnumerable<string> entities, IEnumerable<TableAlias> aliases)
        {
            var live = (entities ?? Enumerable.Empty<string>()).Where(entity => !string.IsNullOrWhiteSpace(entity)).Select(entity => entity.Trim()).Distinct(StringComparer.Ordinal).ToList();
            string key = Normalize(requested);
            if (key.Length == 0) return TableMatchResult.NotFound("The order names no table.");
            string text = requested.Trim();
            if (live.Contains(text, StringComparer.Ordinal)) return TableMatchResult.Exact(text);

            var remembered = (aliases ?? Enumerable.Empty<TableAlias>())
                .Where(alias => alias != null && Normalize(alias.Input) == key)
                .Select(alias => live.FirstOrDefault(entity => Normalize(entity) == Normalize(alias.Entity)))
                .Where(entity => entity != null).Distinct(StringComparer.Ordinal).ToList();
            if (remembered.Count == 1) return TableMatchResult.Exact(remembered[0]);

            var candidates = live.Where(entity => Normalize(entity) == key).ToList();
            if (candidates.Count == 1) return TableMatchResult.Exact(candidates[0]);
            if (candidates.Count > 1 || remembered.Count > 1)
                return TableMatchResult.Ambiguous("Table \"" + text + "\" matches more than one SambaPOS table: " + string.Join(", ", candidates.Concat(remembered).Distinct(StringComparer.Ordinal)) + ".");
            return TableMatchResult.NotFound("No SambaPOS table matches \"" + text + "\".");
        }

        /// <summary>
        /// Remembers that a request means a table, replacing what the same request meant before.
        /// </summary>
        internal static void RememberAlias(List<TableAlias> aliases, string input, string entity)
        {
            if (aliases == null || string.IsNullOrWhiteSpace(input) || string.IsNullOrWhiteSpace(entity)) return;
            string key = Normalize(input);
            aliases.RemoveAll(alias => alias == null || Normalize(alias.Input) == key);
            aliases.Add(new TableAlias { Input = input.Trim(), Entity = entity.Trim() });
        }
    }
}
