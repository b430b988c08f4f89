/*
 * Parses, validates and stores the XML layouts for thermal receipt and kitchen printouts, formats
 * option and request lines for printing, and provides a form for editing the layouts.
 * ReceiptTemplateStore turns template text into a ReceiptTemplateDefinition: size, margin and
 * alignment settings plus an ordered list of operations. When no template file exists, it uses a
 * built-in default. The editor form loads a template file into a text box and writes the
 * order-type size and bold controls into the root element on save. It writes the file only after
 * TryParse accepts the result. RequestLabelFormatter works apart from the templates and reads its
 * skip keywords from the registry unless a list is passed in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace SambaPOSExt
{
    /// <summary>
    /// Each Try method reports problems through its error out value and a false result instead of
    /// throwing. Inside TryParse, validation failures are raised as InvalidDataException and their
    /// message becomes that error.
    /// </summary>
    public static class ReceiptTemplateStore
    {
        /// <summary>
        /// Limits the UTF-8 byte count of the source, not its character count. 32 × 1024 = 32768
        /// bytes, so text with multi-byte characters reaches the limit with fewer characters.
        /// </summary>
        private const int MaxTemplateBytes = 32 * 1024;
        /// <summary>
        /// Matches only double-braced names made of lowercase ASCII letters and underscores. The
        /// captured name is then checked against one of the two sets below.
        /// </summary>
        private static readonly Regex Placeholder = new Regex(@"\{\{([a-z_]+)\}\}", RegexOptions.CultureInvariant);
        /// <summary>
        /// Ordinal set of names allowed in header and line text. Any other matched name there is
        /// rejected.
        /// </summary>
        private static readonly HashSet<string> ScalarNames = new HashSet<string>(new[] { "header","type","table","time","date","order_number","customer","phone","address","overall_note" }, StringComparer.Ordinal);
        /// <summary>
        /// Names allowed only inside item and detail elements of the items block. Using one in a
        /// line, or a scalar name in an item, fails validation.
        /// </summary>
        private static readonly HashSet<string> ItemNames = new HashSet<string>(new[] { "quantity","name","options","notes" }, StringComparer.Ordinal);

        /// <summary>
        /// Built-in layout, used when no template file exists and by the editor's Reset. Kitchen
        /// printouts get body-size 12 and every other kind gets 11; all other settings are the
        /// same.
        /// </summary>
        public static string DefaultTemplate(ThermalTemplateKind kind)
        {
            return @"<thermal-template header-size=""16"" body-size=""" + (kind == ThermalTemplateKind.Kitchen ? "12" : "11") + @""" type-size=""14"" type-bold=""true"" top-margin-mm=""10"" bottom-margin-mm=""10"" left-margin-mm=""5"" right-margin-mm=""5"" header-align=""center"" body-align=""left"" separator=""-""><header>{{header}}</header><line>{{type}}</line><line>{{table}} {{time}}</line><line>{{date}}</line><line>{{customer}}</line><line>{{phone}}</line><line>{{address}}</line><separator/><items><item>{{quantity}} x {{name}}</item><detail>{{options}}</detail><detail>{{notes}}</detail></items><separator/><line>{{overall_note}}</line></thermal-template>";
        }

        /// <summary>
        /// Receipt maps to receipt-template.html and any other kind to kitchen-template.html, both
        /// in the startup folder. The content is the XML template language despite the extension.
        /// </summary>
        public static string PathFor(string startupPath, ThermalTemplateKind kind)
        {
            return Path.Combine(startupPath, kind == ThermalTemplateKind.Receipt ? "receipt-template.html" : "kitchen-template.html");
        }

        public static bool TryLoad(string startupPath, ThermalTemplateKind kind, out ReceiptTemplateDefinition definition, out string error)
        {
            var path = PathFor(startupPath, kind);
            string source;
            // A missing file is not an error: the default for the kind is parsed instead. Only
            // read failures are reported here; all other errors come from TryParse.
            try { source = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : DefaultTemplate(kind); }
            catch (Exception ex) { definition = null; error = "Template could not be read: " + ex.Message; return false; }
            return TryParse(source, out definition, out error);
        }

        /// <summary>
        /// Validation runs top-down and stops at the first problem, whose message becomes error. On
        /// success, definition holds the root settings and one operation per printable element in
        /// document order. On failure, definition stays null.
        /// </summary>
        public static bool TryParse(string source, out ReceiptTemplateDefinition definition, out string error)
        {
            definition = null; error = string.Empty;
            // The size is checked before any XML parsing, so an oversized source is rejected
            // without being loaded.
            if (string.IsNullOrWhiteSpace(source) || Encoding.UTF8.GetByteCount(source) > MaxTemplateBytes) { error = "Template is empty or exceeds 32 KB."; return false; }
            try
            {
                // A null resolver keeps the parser from fetching external DTDs or entities that
                // the source references.
                var document = new XmlDocument { XmlResolver = null };
                document.LoadXml(source);
                var root = document.DocumentElement;
                if (root == null || root.Name != "thermal-template") throw new InvalidDataException("Root must be <thermal-template>.");
                // Each attribute helper uses the fallback when the attribute is absent. When the
                // attribute is present and out of range, the helper throws. For example,
                // header-size="30" fails rather than being clamped.
                var result = new ReceiptTemplateDefinition
                {
                    HeaderSize = AttributeSize(root, "header-size", 13),
                    BodySize = AttributeSize(root, "body-size", 9),
                    TypeSize = AttributeSize(root, "type-size", 14),
                    TypeBold = AttributeBoolean(root, "type-bold", true),
                    TopMarginMm = AttributeMillimeters(root, "top-margin-mm", 10),
                    BottomMarginMm = AttributeMillimeters(root, "bottom-margin-mm", 10),
                    LeftMarginMm = AttributeMillimeters(root, "left-margin-mm", 5),
                    RightMarginMm = AttributeMillimeters(root, "right-margin-mm", 5),
                    Separator = AttributeText(root, "separator", "-"),
                    BodyCenter = Alignment(AttributeText(root, "body-align", "left"))
                };
                // For example, "-" or "=*" pass, while "", "- -" or "-----" (five characters) are
                // rejected.
                if (string.IsNullOrWhiteSpace(result.Separator) || result.Separator.Length > 4 || result.Separator.Any(character => char.IsWhiteSpace(character))) throw new InvalidDataException("separator must be one to four non-space characters.");
                var headerAlign = AttributeText(root, "header-align", "center");
                // header-align accepts right, unlike body-align, which Alignment limits to left or
                // center.
                if (!string.Equals(headerAlign, "left", StringComparison.OrdinalIgnoreCase) && !string.Equals(headerAlign, "center", StringComparison.OrdinalIgnoreCase) && !string.Equals(headerAlign, "right", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("header-align must be left, center, or right.");
                // Unknown root settings are rejected, not ignored. A misspelled attribute such as
                // body_size therefore shows up as an error instead of silently using the default.
                foreach (XmlAttribute attribute in root.Attributes)
                    if (attribute.Name != "header-size" && attribute.Name != "body-size" && attribute.Name != "type-size" && attribute.Name != "type-bold" && attribute.Name != "header-align" && attribute.Name != "body-align" && attribute.Name != "separator" && attribute.Name != "top-margin-mm" && attribute.Name != "bottom-margin-mm" && attribute.Name != "left-margin-mm" && attribute.Name != "right-margin-mm") throw new InvalidDataException("Unsupported template setting: " + attribute.Name);
                foreach (XmlNode node in root.ChildNodes)
                {
                    // Comments and whitespace are skipped at both levels. Any other non-element
                    // node, such as bare text between elements, is rejected by the next check.
                    if (node.NodeType == XmlNodeType.Whitespace || node.NodeType == XmlNodeType.Comment) continue;
                    var element = node as XmlElement;
                    if (element == null) throw new InvalidDataException("Only template elements are allowed.");
                    // Children of items are flattened into the same operation list. They keep
                    // their item or detail tag, which sets them apart from header and line
                    // operations.
                    if (element.Name == "items")
                    {
                        foreach (XmlNode itemNode in element.ChildNodes)
                        {
                            if (itemNode.NodeType == XmlNodeType.Whitespace || itemNode.NodeType == XmlNodeType.Comment) continue;
                            var itemElement = itemNode as XmlElement;
                            if (itemElement == null || (itemElement.Name != "item" && itemElement.Name != "detail")) throw new InvalidDataException("items only permits item and detail.");
                            EnsureNoAttributes(itemElement); EnsureTextOnly(itemElement);
                            var itemText = itemElement.InnerText;
                            ValidatePlaceholders(itemText, ItemNames);
                            // Item rows take no align setting. They follow body-align, so they can
                            // be left-aligned or centered but never right-aligned.
                            result.Operations.Add(new ReceiptTemplateOperation { Tag = itemElement.Name, Text = itemText, Center = result.BodyCenter });
                        }
                        continue;
                    }
                    if (element.Name != "header" && element.Name != "line" && element.Name != "separator") throw new InvalidDataException("Unsupported template element: " + element.Name);
                    // A separator element carries no text of its own. Its operation text is the
                    // root separator string, and it is never centered.
                    if (element.Name == "separator") { EnsureNoAttributes(element); EnsureTextOnly(element); if (!string.IsNullOrEmpty(element.InnerText)) throw new InvalidDataException("separator cannot contain text."); result.Operations.Add(new ReceiptTemplateOperation { Tag = "separator", Text = result.Separator, Center = false }); continue; }
                    foreach (XmlAttribute attribute in element.Attributes) if (attribute.Name != "align") throw new InvalidDataException("Unsupported element setting: " + attribute.Name);
                    // Header elements inherit header-align and line elements inherit body-align.
                    // An explicit align attribute overrides either.
                    var align = AttributeText(element, "align", element.Name == "header" ? headerAlign : result.BodyCenter ? "center" : "left");
                    if (!string.Equals(align, "left", StringComparison.OrdinalIgnoreCase) && !string.Equals(align, "center", StringComparison.OrdinalIgnoreCase) && !string.Equals(align, "right", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("align must be left, center, or right.");
                    EnsureTextOnly(element); ValidatePlaceholders(element.InnerText, ScalarNames);
                    // Center and Right are each set only for their own alignment value, so they
                    // are never both true.
                    result.Operations.Add(new ReceiptTemplateOperation { Tag = element.Name, Text = element.InnerText, Center = string.Equals(align, "center", StringComparison.OrdinalIgnoreCase), Right = string.Equals(align, "right", StringComparison.OrdinalIgnoreCase) });
                }
                // A template made only of comments or an empty items block is rejected here, so an
                // accepted definition has at least one operation.
                if (result.Operations.Count == 0) throw new InvalidDataException("Template contains no printable operations.");
                definition = result; return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>
        /// The source is validated first, so rejected text never reaches disk. The new content is
        /// fully written beside the target before it is swapped in, so a failure while writing
        /// leaves the existing file untouched.
        /// </summary>
        public static bool TrySaveAtomic(string path, string source, out string error)
        {
            ReceiptTemplateDefinition ignored;
            if (!TryParse(source, out ignored, out error)) return false;
            // The random suffix keeps concurrent saves from sharing a temporary file. Keeping the
            // file in the target's directory keeps the final replace or move on one volume.
            var directory = Path.GetDirectoryName(path); var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                // Written as UTF-8 without a byte order mark; TryLoad reads it back as UTF-8.
                Directory.CreateDirectory(directory); File.WriteAllText(temporary, source, new UTF8Encoding(false));
                // Reopening the file and calling Flush(true) asks the OS to push the temporary
                // file's data to disk before it replaces the target.
                using (var stream = File.Open(temporary, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)) stream.Flush(true);
                // File.Replace puts the new content in place and moves the old file to a .previous
                // backup, which is then deleted, so one template file remains. A first save with
                // no existing target uses a plain move instead.
                if (File.Exists(path)) { var backup = path + ".previous"; File.Replace(temporary, path, backup, true); if (File.Exists(backup)) File.Delete(backup); }
                else File.Move(temporary, path);
                return true;
            }
            catch (Exception ex) { error = "Template was not saved: " + ex.Message; try { if (File.Exists(temporary)) File.Delete(temporary); } catch { } return false; }
        }

        /// <summary>
        /// Runs two passes. First, every well-formed placeholder must be in the allowed set. Then,
        /// after those are removed, no stray double braces may remain. For example, {{name}} in a
        /// line fails the first pass. {{Name}} does not match the pattern, so its braces survive
        /// and it fails as malformed.
        /// </summary>
        private static void ValidatePlaceholders(string text, HashSet<string> allowed)
        {
            foreach (Match match in Placeholder.Matches(text ?? string.Empty)) if (!allowed.Contains(match.Groups[1].Value)) throw new InvalidDataException("Unsupported placeholder: " + match.Groups[1].Value);
            var withoutValid = Placeholder.Replace(text ?? string.Empty, string.Empty); if (withoutValid.Contains("{{") || withoutValid.Contains("}}")) throw new InvalidDataException("Malformed placeholder.");
        }

        /// <summary>
        /// Font sizes in points. The fallback is formatted with the invariant culture so it parses
        /// under the same rules as a supplied value. The range is 6 to 24 inclusive: "9.5" passes,
        /// while "9,5" fails to parse.
        /// </summary>
        private static float AttributeSize(XmlElement element, string name, float fallback)
        {
            float size; if (!float.TryParse(AttributeText(element, name, fallback.ToString(CultureInfo.InvariantCulture)), NumberStyles.Float, CultureInfo.InvariantCulture, out size) || size < 6 || size > 24) throw new InvalidDataException(name + " must be between 6 and 24."); return size;
        }

        /// <summary>
        /// Margins in millimetres, 0 to 20 inclusive. Negative values and decimal commas are
        /// rejected.
        /// </summary>
        private static float AttributeMillimeters(XmlElement element, string name, float fallback)
        {
            float value;
            if (!float.TryParse(AttributeText(element, name, fallback.ToString(CultureInfo.InvariantCulture)), NumberStyles.Float, CultureInfo.InvariantCulture, out value) || value < 0 || value > 20)
                throw new InvalidDataException(name + " must be between 0 and 20.");
            return value;
        }

        /// <summary>
        /// bool.TryParse ignores case and surrounding whitespace, so True or FALSE are accepted,
        /// but yes or 1 are not.
        /// </summary>
        private static bool AttributeBoolean(XmlElement element, string name, bool fallback)
        {
            bool value; if (!bool.TryParse(AttributeText(element, name, fallback ? "true" : "false"), out value)) throw new InvalidDataException(name + " must be true or false."); return value;
        }

        /// <summary>
        /// Present values are trimmed, and an absent attribute yields the fallback unchanged. An
        /// attribute set to an empty string returns empty, which the numeric, alignment and
        /// separator checks then reject.
        /// </summary>
        private static string AttributeText(XmlElement element, string name, string fallback) { var attribute = element.Attributes[name]; return attribute == null ? fallback : attribute.Value.Trim(); }
        /// <summary>
        /// Returns true for center and false for left, ignoring case. Right or any other value
        /// throws.
        /// </summary>
        private static bool Alignment(string value) { if (string.Equals(value, "center", StringComparison.OrdinalIgnoreCase)) return true; if (string.Equals(value, "left", StringComparison.OrdinalIgnoreCase)) return false; throw new InvalidDataException("body-align must be left or center."); }
        private static void EnsureNoAttributes(XmlElement element) { if (element.Attributes.Count > 0) throw new InvalidDataException(element.Name + " does not accept settings."); }

        /// <summary>
        /// CDATA is allowed alongside plain text, so markup-like content can be written literally.
        /// Nested elements, including a br element, are rejected.
        /// </summary>
        private static void EnsureTextOnly(XmlElement element)
        {
            foreach (XmlNode node in element.ChildNodes) if (node.NodeType != XmlNodeType.Text && node.NodeType != XmlNodeType.CDATA && node.NodeType != XmlNodeType.Whitespace) throw new InvalidDataException(element.Name + " may contain text only.");
        }
    }

    /// <summary>
    /// Formats option and request text for printouts. It drops selection labels such as Spice Level
    /// so that only the chosen value is printed.
    /// </summary>
    public static class RequestLabelFormatter
    {
        public const string RegistryValueName = "Request Label Skip Keywords";
        /// <summary>
        /// Built-in skip list, one keyword per line. It is used whenever the registry value is
        /// absent, empty or unreadable.
        /// </summary>
        public const string DefaultKeywordText = "Choice of Meat\r\nChoice of Meats\r\nChose of\r\nSpicy Level\r\nSpice Level\r\nHot Level\r\nExtra\r\nExtras\r\nExta\r\nNo";

        /// <summary>
        /// Reads the registry on every call. Callers formatting many lines can load the list once
        /// and pass it to RequestValue or RequestLine.
        /// </summary>
        public static IReadOnlyList<string> LoadConfiguredKeywords()
        {
            var configured = string.Empty;
            try
            {
                // Opens the 32-bit registry view explicitly, so the same key is read whether the
                // process runs as 32-bit or 64-bit. Any absent subkey leaves configured empty.
                using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (var software = machine.OpenSubKey("Software"))
                using (var cloudSync = software == null ? null : software.OpenSubKey("CloudSync"))
                using (var values = cloudSync == null ? null : cloudSync.OpenSubKey("1.0"))
                    configured = values == null ? string.Empty : Convert.ToString(values.GetValue(RegistryValueName, string.Empty));
            }
            catch
            {
                // Registry access failures fall back to the built-in defaults.
            }
            return ParseKeywords(string.IsNullOrWhiteSpace(configured) ? DefaultKeywordText : configured);
        }

        /// <summary>
        /// Keywords may be separated by line breaks, commas or semicolons, and trailing colons or
        /// dashes are stripped. Duplicates are removed ignoring case, with the first spelling kept,
        /// and the rest are sorted longest first. For example, "No;Extra:,extra" gives Extra, No.
        /// </summary>
        public static IReadOnlyList<string> ParseKeywords(string text)
        {
            return (text ?? string.Empty).Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(value => value.Trim().TrimEnd(':', '-', '–', '—')).Where(value => value.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(value => value.Length).ToList();
        }

        /// <summary>
        /// The label is cleaned and stripped of a trailing colon or dash before matching. For
        /// example, label "Spicy Level:" with option "Hot" gives "Hot", while label "Sauce" gives
        /// "Sauce: Hot". An empty label also yields just the option.
        /// </summary>
        public static string RequestValue(string label, string option, IEnumerable<string> keywords = null)
        {
            string normalizedOption = Clean(option), normalizedLabel = Clean(label).TrimEnd(':', '-', '–', '—').Trim();
            // Null keywords fall back to the registry list, while an empty list passed in skips
            // nothing.
            if (normalizedLabel.Length == 0 || ShouldSkipLabel(normalizedLabel, keywords ?? LoadConfiguredKeywords())) return normalizedOption;
            return normalizedLabel + ": " + normalizedOption;
        }

        /// <summary>
        /// Builds a dash-prefixed line with an optional quantity suffix. For example, label Sauce,
        /// option Hot and quantity 2 give "- Sauce: Hot x2". Quantity is only cleaned, not parsed,
        /// so any text is appended after x.
        /// </summary>
        public static string RequestLine(string label, string option, string quantity, IEnumerable<string> keywords = null)
        {
            var value = RequestValue(label, option, keywords);
            // Only an entirely blank value suppresses the line. A kept label with an empty option
            // still yields text such as "Sauce: ".
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var quantityText = Clean(quantity);
            return "- " + value + (quantityText.Length == 0 ? string.Empty : " x" + quantityText);
        }

        /// <summary>
        /// Turns HTML line breaks (br, br/ or br /, any case) into spaces, then collapses every
        /// whitespace run to one space and trims. For example, "Extra&lt;br/&gt;  cheese" gives
        /// "Extra cheese". Null or blank input gives an empty string.
        /// </summary>
        public static string Clean(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var lineBreaks = Regex.Replace(value, @"<br\s*/?>", " ", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            return Regex.Replace(lineBreaks, @"\s+", " ", RegexOptions.CultureInvariant).Trim();
        }

        /// <summary>
        /// Prefixes the value with label after removing label or any accepted alias already at its
        /// start. Candidates are tried longest first: Labeled("Note", "notes: no ice", "Notes")
        /// strips "notes:" and returns "Note: no ice", whereas trying Note first would leave "s: no
        /// ice".
        /// </summary>
        public static string Labeled(string label, string value, params string[] acceptedLabels)
        {
            var text = Clean(value);
            if (text.Length == 0) return string.Empty;
            var candidates = new[] { label }.Concat(acceptedLabels ?? new string[0]).Where(item => !string.IsNullOrWhiteSpace(item)).OrderByDescending(item => item.Length);
            foreach (var candidate in candidates)
            {
                // The candidate is escaped so regex characters in a label match literally. The
                // match ignores case and consumes an optional colon and surrounding spaces.
                var match = Regex.Match(text, "^" + Regex.Escape(candidate.Trim()) + @"\s*:?\s*", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                if (match.Success) { text = text.Substring(match.Length).Trim(); break; }
            }
            // A value that held only a label, such as "Notes:", ends up empty and returns an empty
            // string rather than a bare label.
            return text.Length == 0 ? string.Empty : label + ": " + text;
        }

        /// <summary>
        /// A label is skipped when it equals a keyword, or begins with one followed by whitespace,
        /// a colon or a dash, ignoring case. With keyword No, "No onion" is skipped but "Notes" is
        /// not, because the character after No is t.
        /// </summary>
        private static bool ShouldSkipLabel(string label, IEnumerable<string> keywords)
        {
            foreach (var value in keywords ?? Enumerable.Empty<string>())
            {
                var keyword = Clean(value).TrimEnd(':', '-', '–', '—').Trim();
                if (keyword.Length == 0) continue;
                if (string.Equals(label, keyword, StringComparison.OrdinalIgnoreCase)) return true;
                if (label.Length > keyword.Length && label.StartsWith(keyword, StringComparison.OrdinalIgnoreCase))
                {
                    var next = label[keyword.Length];
                    if (char.IsWhiteSpace(next) || next == ':' || next == '-' || next == '–' || next == '—') return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Edits the XML source of the receipt and kitchen templates. The size and bold controls mirror
    /// type-size and type-bold and replace them on save.
    /// </summary>
    internal sealed class TemplateEditorForm : Form
    {
        private readonly string startupPath;
        private readonly ComboBox selector;
        private readonly TextBox sourceBox;
        private readonly CheckBox typeBold;
        private readonly NumericUpDown typeSize;
        /// <summary>
        /// Text last loaded from disk or saved. It is shown again when a later load fails.
        /// </summary>
        private string originalSource;
        /// <summary>
        /// Template kind currently in the editor; Reset and Save both act on it.
        /// </summary>
        private ThermalTemplateKind kind;

        internal TemplateEditorForm(string startupPath)
        {
            this.startupPath = startupPath;
            Text = "Windows Receipt Templates"; StartPosition = FormStartPosition.CenterParent; MinimumSize = new Size(760, 560); ClientSize = new Size(820, 620);
            var help = new Label { Dock = DockStyle.Top, Height = 92, Text = "Order type controls apply to DINE-IN, PICKUP and DELIVERY. Set header-size/body-size in points. Set top-margin-mm and bottom-margin-mm to 10; left-margin-mm/right-margin-mm compensate for printer clipping. Safe template language: <thermal-template> with header, line, separator and items. Placeholders are {{header}}, {{type}}, {{table}}, {{time}}, {{date}}, {{order_number}}, {{customer}}, {{phone}}, {{quantity}}, {{name}}, {{options}}, {{notes}}, {{overall_note}}. Item placeholders belong inside <item>/<detail>. Only constrained XML/settings are accepted; HTML and scripts are never executed.", Padding = new Padding(8) };
            selector = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, Height = 30 };
            selector.Items.Add("Receipt template"); selector.Items.Add("Kitchen template");
            // The selected index is cast straight to ThermalTemplateKind, so the item order above
            // must follow that enum's numbering.
            selector.SelectedIndexChanged += delegate(object sender, EventArgs args) { if (selector.SelectedIndex >= 0) LoadSelected((ThermalTemplateKind)selector.SelectedIndex); };
            var typeControls = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, Padding = new Padding(8, 5, 8, 3), FlowDirection = FlowDirection.LeftToRight };
            typeControls.Controls.Add(new Label { Text = "Order type size:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) });
            typeSize = new NumericUpDown { Minimum = 6, Maximum = 24, DecimalPlaces = 1, Increment = .5M, Value = 14, Width = 65 }; typeBold = new CheckBox { Text = "Bold", Checked = true, AutoSize = true, Margin = new Padding(15, 4, 0, 0) };
            typeControls.Controls.Add(typeSize); typeControls.Controls.Add(typeBold);
            sourceBox = new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, AcceptsTab = true, WordWrap = false, Dock = DockStyle.Fill, Font = new System.Drawing.Font("Consolas", 10F) };
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            var save = new Button { Text = "Save", Width = 90, DialogResult = DialogResult.None }; var cancel = new Button { Text = "Cancel", Width = 90, DialogResult = DialogResult.Cancel }; var reset = new Button { Text = "Reset", Width = 90 };
            // Reset only replaces the editor text and type controls with the default. Nothing is
            // written until Save.
            save.Click += Save_Click; reset.Click += delegate(object sender, EventArgs args) { sourceBox.Text = ReceiptTemplateStore.DefaultTemplate(kind); LoadTypeControls(sourceBox.Text); };
            actions.Controls.Add(cancel); actions.Controls.Add(save); actions.Controls.Add(reset);
            // The Fill text box is added first and the Top bars last. WinForms docking therefore
            // lets the bars claim their edges, puts the help label topmost and lets the editor
            // fill the rest.
            Controls.Add(sourceBox); Controls.Add(actions); Controls.Add(typeControls); Controls.Add(selector); Controls.Add(help); CancelButton = cancel;
            // Setting the index fires SelectedIndexChanged, which loads the receipt template. This
            // must come after every control above exists, because LoadSelected uses them.
            selector.SelectedIndex = 0; UiStyle.Apply(this);
        }

        private void LoadSelected(ThermalTemplateKind selected)
        {
            kind = selected; var path = ReceiptTemplateStore.PathFor(startupPath, kind);
            try { originalSource = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : ReceiptTemplateStore.DefaultTemplate(kind); sourceBox.Text = originalSource; LoadTypeControls(originalSource); }
            catch (Exception ex) { MessageBox.Show(this, "Template could not be loaded: " + ex.Message, "Template load failed", MessageBoxButtons.OK, MessageBoxIcon.Error); sourceBox.Text = originalSource ?? ReceiptTemplateStore.DefaultTemplate(kind); }
        }

        /// <summary>
        /// Runs three stages, each stopping with a message on failure. It merges the type controls
        /// into the root element, validates the result, then writes it through TrySaveAtomic.
        /// </summary>
        private void Save_Click(object sender, EventArgs e)
        {
            string source;
            try
            {
                var document = new XmlDocument { XmlResolver = null };
                document.LoadXml(sourceBox.Text);
                // The control values replace whatever type-size and type-bold the text contained,
                // so typed edits to those two attributes are overwritten. Decimal formatting keeps
                // the scale, so 14.5 is written as "14.5".
                document.DocumentElement.SetAttribute("type-size", typeSize.Value.ToString(CultureInfo.InvariantCulture));
                document.DocumentElement.SetAttribute("type-bold", typeBold.Checked ? "true" : "false");
                // OuterXml re-serializes the document, so the indentation and line breaks typed in
                // the text box are not kept in the saved file.
                source = document.OuterXml;
            }
            catch (Exception ex) { MessageBox.Show(this, "The template could not be updated.\r\n\r\n" + ex.Message, "Invalid template", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            ReceiptTemplateDefinition ignored; string error;
            if (!ReceiptTemplateStore.TryParse(source, out ignored, out error)) { MessageBox.Show(this, "The template was rejected and the last valid file was kept.\r\n\r\n" + error, "Invalid template", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (!ReceiptTemplateStore.TrySaveAtomic(ReceiptTemplateStore.PathFor(startupPath, kind), source, out error)) { MessageBox.Show(this, error, "Template not saved", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            // The editor then shows the serialized text that was written, so the screen matches
            // the file.
            sourceBox.Text = source; originalSource = source;
            MessageBox.Show(this, "Template saved safely.", "Templates", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Leaves the controls unchanged when the source does not parse. The size is clamped to the
        /// control's 6 to 24 range because assigning a value outside Minimum and Maximum throws.
        /// </summary>
        private void LoadTypeControls(string source)
        {
            ReceiptTemplateDefinition definition; string error;
            if (!ReceiptTemplateStore.TryParse(source, out definition, out error)) return;
            decimal size = (decimal)definition.TypeSize;
            typeSize.Value = Math.Max(typeSize.Minimum, Math.Min(typeSize.Maximum, size)); typeBold.Checked = definition.TypeBold;
        }
    }
}
