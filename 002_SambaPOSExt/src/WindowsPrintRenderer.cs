/*
 * Turns cloud orders into a thermal receipt model and prints it, either on Windows printers or as
 * a 203-dpi bitmap for network printers. BuildOrderModel or BuildDineInModel fill the model.
 * ExpandTemplate then turns a template's operations into concrete lines, using {{name}}
 * placeholders and a block of item operations that repeats for each dish. LayoutReceipt runs that
 * expansion once to measure and once to draw. A per-scope count of leading blank lines, kept in
 * the current user's registry, pushes the top margin down before any content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using RestSharp;
using System.Text;
using Newtonsoft.Json;
using System.Drawing.Printing;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Management;
using System.ServiceProcess;

namespace SambaPOSExt
{
    public static class WindowsPrintRenderer
    {
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER that holds both the scoped blank-line counts and the
        /// unscoped "LeadingBlankLines" fallback read by LoadLeadingBlankLines.
        /// </summary>
        private const string BlankSettingsPath = @"Software\Online Order Desktop Native";
        /// <summary>
        /// 315 hundredths of an inch is about 80 mm, the width given to the custom "Receipt 80mm"
        /// paper size.
        /// </summary>
        private const int PaperWidthHundredthsInch = 315;
        /// <summary>
        /// Taken off the drawable width on both paths; in the bitmap path it becomes 16 * 203 / 100
        /// = 32.48, rounded to 32 dots.
        /// </summary>
        private const int RightEdgeSafetyHundredthsInch = 16;

        /// <summary>
        /// Only the exact scope "Dine-in" reads the dine-in value; any other scope reads the
        /// pickup/delivery value. A missing scoped value falls back to "LeadingBlankLines", and a
        /// missing key or value yields 0. A stored value that is not an int, or lies outside 0..20,
        /// throws instead of being clamped.
        /// </summary>
        internal static int LoadLeadingBlankLines(string scope)
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(BlankSettingsPath))
            {
                if (key == null) return 0;
                var name = scope == "Dine-in" ? "BelvozaDineInLeadingBlankLines" : "BelvozaPickupDeliveryLeadingBlankLines";
                var value = key.GetValue(name, null) ?? key.GetValue("LeadingBlankLines", null);
                if (value == null) return 0;
                if (!(value is int) || (int)value < 0 || (int)value > 20) throw new InvalidDataException("Blank header lines must be between 0 and 20.");
                return (int)value;
            }
        }

        /// <summary>
        /// Validates before touching the registry and writes only the scoped DWORD, never the
        /// shared fallback name. CreateSubKey opens the key if it exists or creates it if not.
        /// </summary>
        internal static void SaveLeadingBlankLines(string scope, int lines)
        {
            if (lines < 0 || lines > 20) throw new ArgumentOutOfRangeException("lines");
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(BlankSettingsPath))
            {
                if (key == null) throw new InvalidOperationException("Could not open printer settings.");
                key.SetValue(scope == "Dine-in" ? "BelvozaDineInLeadingBlankLines" : "BelvozaPickupDeliveryLeadingBlankLines", lines, Microsoft.Win32.RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Each blank line counts as 30 dots at 203 dpi, so 3 lines give 90 * 25.4 / 203 ≈ 11.26
        /// mm. A model override skips the registry but is still range-checked. The order type is
        /// compared case-insensitively to "DINE-IN" to pick the scope.
        /// </summary>
        private static float LeadingBlankMillimeters(ThermalReceiptModel model)
        {
            var lines = model.LeadingBlankLinesOverride ?? LoadLeadingBlankLines(string.Equals(model.OrderType, "DINE-IN", StringComparison.OrdinalIgnoreCase) ? "Dine-in" : "Pickup Delivery");
            if (lines < 0 || lines > 20) throw new InvalidDataException("Blank header lines must be between 0 and 20.");

            return lines * 30.0f * 25.4f / 203.0f;
        }

        /// <summary>
        /// The service decides the order type, not the header, which BuildModel always sets to
        /// "ONLINE ORDER". "delivery" and "pickup" map to fixed words, blank gives "ORDER", and
        /// anything else is upper-cased, so "catering" becomes "CATERING".
        /// </summary>
        public static ThermalReceiptModel BuildOrderModel(OrderClass order, string ticketId, string printedNote = null)
        {
            if (order == null) throw new ArgumentNullException("order");

            var service = order.config == null ? string.Empty : order.config.service;
            var header = string.Equals(service, "delivery", StringComparison.OrdinalIgnoreCase)
                ? "DELIVERY"
                : string.Equals(service, "pickup", StringComparison.OrdinalIgnoreCase)
                    ? "PICKUP"
                    : string.IsNullOrWhiteSpace(service) ? "ORDER" : service.ToUpperInvariant();
            return BuildModel(new[] { order }, header, string.Empty, ticketId, printedNote);
        }

        /// <summary>
        /// Name and phone are blanked after building, but the customer address from the first order
        /// stays in the model.
        /// </summary>
        public static ThermalReceiptModel BuildDineInModel(IEnumerable<OrderClass> orders, string table, string ticketId)
        {
            var model = BuildModel(orders, "DINE-IN", table, ticketId, null);
            model.CustomerName = string.Empty;
            model.CustomerPhone = string.Empty;
            return model;
        }

        /// <summary>
        /// Null orders are dropped, and an empty result throws. The first remaining order alone
        /// supplies the time, customer and address. Notes and dishes are gathered from every order.
        /// </summary>
        private static ThermalReceiptModel BuildModel(IEnumerable<OrderClass> source, string type, string table, string ticketId, string printedNote)
        {
            var orders = (source ?? Enumerable.Empty<OrderClass>()).Where(order => order != null).ToList();
            if (orders.Count == 0) throw new ArgumentException("At least one cloud order is required.", "source");
            var primary = orders[0];
            var now = DateTime.UtcNow;
            // created is read as Unix milliseconds and converted to local time. If the conversion
            // throws, the UTC current time set above is kept.
            try { now = DateTimeOffset.FromUnixTimeMilliseconds(primary.created).ToLocalTime().DateTime; } catch { }
            // Joins config date and time with a space and skips blank parts, so a missing date
            // gives just the time.
            var timeText = primary.config == null ? string.Empty : string.Join(" ", new[] { primary.config.date, primary.config.time }.Where(value => !string.IsNullOrWhiteSpace(value)));
            // TableOrTime puts two spaces only when both parts exist, for example "Table: 5
            // 12:30". A non-null printedNote, even an empty one, replaces the joined notes of all
            // orders.
            var model = new ThermalReceiptModel
            {
                Header = "ONLINE ORDER",
                OrderType = type,
                Table = RequestLabelFormatter.Labeled("Table", table, "TABLE"),
                TimeText = RequestLabelFormatter.Clean(timeText),
                TableOrTime = (string.IsNullOrWhiteSpace(table) ? string.Empty : "Table: " + table) + (string.IsNullOrWhiteSpace(table) || string.IsNullOrWhiteSpace(timeText) ? string.Empty : "  ") + timeText,
                DateTimeText = now.ToString("dd-MM-yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                OrderNumber = string.Empty,
                CustomerName = RequestLabelFormatter.Labeled("Customer Name", primary.customer == null ? string.Empty : primary.customer.name, "Customer"),
                CustomerPhone = RequestLabelFormatter.Labeled("Customer Phone", primary.customer == null ? string.Empty : primary.customer.phone, "Phone"),
                CustomerAddress = RequestLabelFormatter.Labeled("Customer Address", CustomerAddress(primary), "Address"),
                // A passed note is already merged and authoritative, including an
                // empty string. Do not append the backend order note a second time.
                OverallNote = RequestLabelFormatter.Labeled("Note", printedNote ?? string.Join(" | ", orders.Select(order => RequestLabelFormatter.Clean(order.notes)).Where(note => !string.IsNullOrWhiteSpace(note))), "Notes")
            };

            // Keywords are loaded once and shared by every option line of every dish.
            var skipKeywords = RequestLabelFormatter.LoadConfiguredKeywords();
            foreach (var order in orders)
            {
            foreach (var dish in order.dishes ?? Enumerable.Empty<DishClass>())
            {
                // Dishes without a name produce no receipt line, along with their options and
                // notes.
                if (dish == null || string.IsNullOrWhiteSpace(dish.name)) continue;
                var options = new List<string>();
                foreach (var set in dish.option_sets ?? Enumerable.Empty<OptionSetClass>())
                {
                    if (set == null || set.options == null) continue;
                    // Each option becomes one line built from its set name, option name and
                    // quantity. Sets or options that are null, and nameless options, are skipped.
                    options.AddRange(set.options.Where(option => option != null && !string.IsNullOrWhiteSpace(option.name)).Select(option => RequestLabelFormatter.RequestLine(set.name, option.name, option.quantity, skipKeywords)));
                }

                var notes = string.IsNullOrWhiteSpace(dish.notes) ? string.Empty : dish.notes.Trim();
                // Quantity defaults to "1". Options drops blank entries and joins with newlines.
                // Detail joins every option plus a "Note:" entry with " | ": options "Large" and
                // "No ice" with note "hot" give "Large | No ice | Note: hot".
                model.Lines.Add(new ThermalReceiptLine
                {
                    Quantity = string.IsNullOrWhiteSpace(dish.qty) ? "1" : dish.qty.Trim(),
                    Name = dish.name.Trim(),
                    Options = string.Join(Environment.NewLine, options.Where(option => !string.IsNullOrWhiteSpace(option))),
                    Notes = notes,
                    Detail = string.Join(" | ", options.Concat(string.IsNullOrWhiteSpace(notes) ? Enumerable.Empty<string>() : new[] { "Note: " + notes }))
                });
            }
            }
            return model;
        }

        /// <summary>
        /// A non-blank config destination wins; otherwise the customer's city is used, and a
        /// missing customer gives an empty string.
        /// </summary>
        private static string CustomerAddress(OrderClass order)
        {
            if (order == null) return string.Empty;
            if (order.config != null && !string.IsNullOrWhiteSpace(order.config.destination)) return order.config.destination;
            return order.customer == null ? string.Empty : order.customer.city;
        }

        /// <summary>
        /// Loads the template from startupPath, or from the application base directory if none is
        /// given, and throws with the store's error if loading fails. Whitespace-only expanded
        /// lines are left out, while others keep their text untrimmed.
        /// </summary>
        public static string RenderText(ThermalReceiptModel model, ThermalTemplateKind templateKind = ThermalTemplateKind.Receipt, string startupPath = null)
        {
            if (model == null) throw new ArgumentNullException("model");
            ReceiptTemplateDefinition template;
            string error;
            if (!ReceiptTemplateStore.TryLoad(startupPath ?? AppDomain.CurrentDomain.BaseDirectory, templateKind, out template, out error))
                throw new InvalidDataException(error);
            var builder = new StringBuilder();
            foreach (var line in ExpandTemplate(model, template)) if (!string.IsNullOrWhiteSpace(line.Text)) builder.AppendLine(line.Text);
            return builder.ToString();
        }

        private static void AppendIfPresent(StringBuilder text, string value)
        {
            if (!string.IsNullOrWhiteSpace(value)) text.AppendLine(value.Trim());
        }

        /// <summary>
        /// All checks run before any page is sent: the model, the destinations, each template, the
        /// blank-line setting, and every printer's name and validity. A failure in any of them
        /// returns ConfigurationRejected with zero copies. After that, copies go out one
        /// destination at a time, in order.
        /// </summary>
        public static WindowsPrintResult Print(ThermalReceiptModel model, IEnumerable<WindowsPrinterCopy> destinations, bool retryInvalidHandle = false, Action<string> progress = null)
        {
            if (model == null) return Rejected("Receipt model is missing.");
            var jobs = (destinations ?? Enumerable.Empty<WindowsPrinterCopy>()).Where(job => job != null).ToList();
            if (jobs.Count == 0) return Rejected("No Windows Printer is enabled.");
            var templates = new Dictionary<ThermalTemplateKind, ReceiptTemplateDefinition>();
            // Destinations that share a template kind count as duplicates here, so each template
            // is loaded only once.
            foreach (var job in jobs.Distinct(new PrinterKindComparer()))
            {
                ReceiptTemplateDefinition definition;
                string error;
                if (!ReceiptTemplateStore.TryLoad(AppDomain.CurrentDomain.BaseDirectory, job.TemplateKind, out definition, out error))
                    return Rejected("Invalid " + job.TemplateKind + " template: " + error);
                templates[job.TemplateKind] = definition;
            }
            float leadingBlankMillimeters;
            try { leadingBlankMillimeters = LeadingBlankMillimeters(model); }
            catch (Exception error) { return Rejected("Invalid blank header setting: " + error.Message); }
            foreach (var destination in jobs)
            {
                if (string.IsNullOrWhiteSpace(destination.PrinterName)) return Rejected("A Windows Printer name is empty.");
                // This document only checks that the printer name resolves; it is disposed without
                // printing.
                using (var probe = new PrintDocument())
                {
                    probe.PrinterSettings.PrinterName = destination.PrinterName;
                    if (!probe.PrinterSettings.IsValid) return Rejected("Windows Printer is not installed or reachable: " + destination.PrinterName);
                }
            }
            // Counts successful copies across all destinations and is reported in every result
            // after this point.
            var completed = 0;
            var invalidHandleRetries = 0;
            foreach (var destination in jobs)
                for (var copy = 1; copy <= destination.Copies; copy++)
                    for (var attempt = 0; attempt < 2; attempt++)
                    {
                        // Set just before Print, so failures during setup (template lookup,
                        // margins, paper size) are never retried.
                        bool controllerStarted = false;
                        try
                        {
                            using (var document = new PrintDocument())
                            {
                                document.PrinterSettings.PrinterName = destination.PrinterName;
                                // Printer validity is checked again for each copy. The outcome is
                                // NotDelivered if nothing has printed yet, otherwise
                                // BlockedBeforeCompletedCopy.
                                if (!document.PrinterSettings.IsValid)
                                    return new WindowsPrintResult { Outcome = completed == 0 ? WindowsPrintOutcome.NotDelivered : WindowsPrintOutcome.BlockedBeforeCompletedCopy, Error = "Windows Printer became invalid: " + destination.PrinterName, CompletedCopies = completed, InvalidHandleRetries = invalidHandleRetries };
                                document.PrintController = new StandardPrintController();
                                var template = templates[destination.TemplateKind];
                                // The top margin includes the leading blank space: a 2 mm template
                                // top plus 11.26 mm is 13.26 mm, which becomes 52 hundredths of an
                                // inch.
                                var margins = new Margins(MillimetersToHundredthsInch(template.LeftMarginMm), MillimetersToHundredthsInch(template.RightMarginMm), MillimetersToHundredthsInch(template.TopMarginMm + leadingBlankMillimeters), MillimetersToHundredthsInch(template.BottomMarginMm));
                                // With OriginAtMargins, drawing at (0,0) lands at the top-left
                                // margin corner, which is why LayoutReceipt starts at y = 0.
                                document.OriginAtMargins = true;
                                document.DefaultPageSettings.Margins = margins;
                                // The page height comes from EstimateHeight, not from a measured
                                // layout, so it is an estimate in hundredths of an inch.
                                document.DefaultPageSettings.PaperSize = new PaperSize("Receipt 80mm", PaperWidthHundredthsInch, EstimateHeight(model, template, margins));
                                document.PrintPage += delegate(object sender, PrintPageEventArgs args)
                                {
                                    // The margin width less the safety strip, never below 100
                                    // units.
                                    DrawReceipt(args.Graphics, model, template, Math.Max(100, args.MarginBounds.Width - RightEdgeSafetyHundredthsInch));
                                };
                                controllerStarted = true;
                                if (attempt > 0 && progress != null) progress("Sending one invalid-handle retry (current copy only)");
                                document.Print();
                            }
                            // A copy counts only after Print returns without throwing.
                            completed++;
                            break;
                        }
                        catch (Exception error)
                        {
                            // Retry only an unambiguous invalid-handle send after a short pause.
                            if (retryInvalidHandle && attempt == 0 && controllerStarted && IsInvalidHandlePrintError(error))
                            {
                                invalidHandleRetries++;
                                // The message names the exception type before the 2-second sleep,
                                // which blocks the calling thread.
                                if (progress != null) progress("Windows error " + error.GetType().Name + ": " + error.Message + "; invalid handle — one retry in 2s (current copy only)");
                                System.Threading.Thread.Sleep(2000);
                                continue;
                            }
                            // Any other failure, or a second failure, ends the whole run as
                            // Uncertain. Remaining copies and destinations are not attempted.
                            return new WindowsPrintResult { Outcome = WindowsPrintOutcome.Uncertain, Error = error.GetType().Name + ": " + error.Message, CompletedCopies = completed, InvalidHandleRetries = invalidHandleRetries };
                        }
                    }
            // Reached only when every copy of every destination has returned from Print.
            return new WindowsPrintResult { Outcome = WindowsPrintOutcome.Printed, Error = string.Empty, CompletedCopies = completed, InvalidHandleRetries = invalidHandleRetries };
        }

        /// <summary>
        /// Only a Win32Exception qualifies: native code 6, or a message containing "The handle is
        /// invalid". Every other exception type returns false.
        /// </summary>
        internal static bool IsInvalidHandlePrintError(Exception error)
        {
            var win32 = error as System.ComponentModel.Win32Exception;
            return win32 != null && (win32.NativeErrorCode == 6 || win32.Message.IndexOf("The handle is invalid", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Works in dots at 203 dpi: 4 mm becomes round(4 * 203 / 25.4) = 32 dots. With 576 dots of
        /// width, 32-dot side margins and the 32-dot safety strip, printable is 576 - 32 - 32 - 32
        /// = 480. The caller owns the returned bitmap.
        /// </summary>
        internal static Bitmap RenderNetworkBitmap(ThermalReceiptModel model, ThermalTemplateKind kind, int widthDots)
        {
            ReceiptTemplateDefinition template;
            string error;
            if (!ReceiptTemplateStore.TryLoad(AppDomain.CurrentDomain.BaseDirectory, kind, out template, out error))
                throw new InvalidDataException("Invalid " + kind + " template: " + error);
            var leftMargin = (int)Math.Round(template.LeftMarginMm * 203.0 / 25.4);
            var rightMargin = (int)Math.Round(template.RightMarginMm * 203.0 / 25.4);
            // The leading blank space is rounded separately: 3 lines give 11.26 mm and then
            // exactly 90 dots.
            var topMargin = (int)Math.Round(template.TopMarginMm * 203.0 / 25.4) + (int)Math.Round(LeadingBlankMillimeters(model) * 203.0 / 25.4);
            var bottomMargin = (int)Math.Round(template.BottomMarginMm * 203.0 / 25.4);
            var rightSafety = (int)Math.Round(RightEdgeSafetyHundredthsInch * 203.0 / 100.0);
            var printable = widthDots - leftMargin - rightMargin - rightSafety;
            if (printable < 100) throw new InvalidDataException("Receipt margins leave no printable area.");
            float measuredHeight;
            // A 1x1 bitmap at the same resolution measures the layout, so the paper length fits
            // the real content.
            using (var measure = new Bitmap(1, 1))
            {
                measure.SetResolution(203.0f, 203.0f);
                using (var measureGraphics = Graphics.FromImage(measure)) measuredHeight = LayoutReceipt(measureGraphics, model, template, printable, false);
            }
            var paperDots = topMargin + (int)Math.Ceiling(measuredHeight) + bottomMargin;
            // Lengths outside 1..24000 dots throw before a bitmap is allocated.
            if (paperDots < 1 || paperDots > 24000) throw new InvalidDataException("Network receipt exceeds the supported paper length.");
            var bitmap = new Bitmap(widthDots, paperDots);
            bitmap.SetResolution(203.0f, 203.0f);
            try
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    // Moves the origin to the margin corner so LayoutReceipt can draw from (0,0).
                    graphics.TranslateTransform(leftMargin, topMargin);
                    LayoutReceipt(graphics, model, template, printable, true);
                }
                return bitmap;
            }
            catch { bitmap.Dispose(); throw; }
        }

        /// <summary>
        /// InvalidHandleRetries stays at its default because nothing has been sent at this point.
        /// </summary>
        private static WindowsPrintResult Rejected(string error)
        {
            return new WindowsPrintResult { Outcome = WindowsPrintOutcome.ConfigurationRejected, Error = error, CompletedCopies = 0 };
        }

        /// <summary>
        /// A rough height in hundredths of an inch. It starts at 2 lines and assumes 25 characters
        /// per wrapped line for each newline-separated part. With body 9 pt and type 12 pt the line
        /// height is ceil(1200 / 72) + 3 = 20; ten lines plus a 16 pt header (23) give 223. Margins
        /// are then added and the result is clamped to 180..12000.
        /// </summary>
        private static int EstimateHeight(ThermalReceiptModel model, ReceiptTemplateDefinition template, Margins margins)
        {
            var lines = 2.0;
            foreach (var line in ExpandTemplate(model, template)) if (!string.IsNullOrWhiteSpace(line.Text)) lines += line.Text.Replace("\r", string.Empty).Split('\n').Sum(part => Math.Max(1, (int)Math.Ceiling((part ?? string.Empty).Length / 25.0)));
            var lineHeight = Math.Max(14, (int)Math.Ceiling(Math.Max(template.BodySize, template.TypeSize) * 100.0 / 72.0) + 3);
            var height = (int)Math.Ceiling(lines * lineHeight) + (int)Math.Ceiling(template.HeaderSize * 100.0 / 72.0);
            return Math.Max(180, Math.Min(12000, height + margins.Top + margins.Bottom));
        }

        /// <summary>
        /// Negative millimetres clamp to 0; for example 5 mm becomes round(19.69) = 20.
        /// </summary>
        private static int MillimetersToHundredthsInch(float millimeters) { return Math.Max(0, (int)Math.Round(millimeters * 100.0 / 25.4)); }
        private static void DrawReceipt(Graphics graphics, ThermalReceiptModel model, ReceiptTemplateDefinition template, int width) { LayoutReceipt(graphics, model, template, width, true); }
        /// <summary>
        /// Draws when draw is true, otherwise only measures, and returns the total height used. The
        /// font is chosen in the order header, type, bold, normal, and Right wins over Center for
        /// alignment.
        /// </summary>
        private static float LayoutReceipt(Graphics graphics, ThermalReceiptModel model, ReceiptTemplateDefinition template, int width, bool draw)
        {
            // Only a drawing pass clears; a measuring pass leaves the surface untouched.
            if (draw) graphics.Clear(Color.White);
            // Body and Type inherit the selected template type sizes.
            using (var normal = new Font("Tahoma", template.BodySize, FontStyle.Regular))
            using (var bold = new Font("Tahoma", template.BodySize, FontStyle.Bold))
            using (var header = new Font("Tahoma", template.HeaderSize, FontStyle.Bold))
            using (var type = new Font("Tahoma", template.TypeSize, template.TypeBold ? FontStyle.Bold : FontStyle.Regular))
            {
                // y is in the Graphics page units: hundredths of an inch on the printer path, and
                // whatever the 203-dpi bitmap graphics uses on the network path.
                var y = 0f;
                foreach (var line in ExpandTemplate(model, template))
                    DrawWrapped(graphics, line.Text, line.Header ? header : line.Type ? type : line.Bold ? bold : normal, width, ref y, line.Right ? StringAlignment.Far : line.Center ? StringAlignment.Center : StringAlignment.Near, draw);
                return y;
            }
        }

        /// <summary>
        /// One expanded line with its alignment and font flags; Header and Type pick fonts ahead of
        /// Bold.
        /// </summary>
        private sealed class RenderedReceiptLine { internal string Text; internal bool Center; internal bool Right; internal bool Bold; internal bool Header; internal bool Type; }

        /// <summary>
        /// A run of consecutive "item"/"detail" operations forms one block that repeats for each
        /// model line. Operations [header, item, detail, separator] with two dishes expand to
        /// header, item1, detail1, item2, detail2, separator. With no dishes the block yields
        /// nothing.
        /// </summary>
        private static IEnumerable<RenderedReceiptLine> ExpandTemplate(ThermalReceiptModel model, ReceiptTemplateDefinition template)
        {
            // Checked once over the whole template so Replace knows whether to add the address to
            // the phone.
            var templatePrintsAddress = template.Operations.Any(operation => (operation.Text ?? string.Empty).Contains("{{address}}"));
            for (var index = 0; index < template.Operations.Count; index++)
            {
                var operation = template.Operations[index];
                if (operation.Tag == "item" || operation.Tag == "detail")
                {
                    var itemOperations = new List<ReceiptTemplateOperation>();
                    while (index < template.Operations.Count && (template.Operations[index].Tag == "item" || template.Operations[index].Tag == "detail")) itemOperations.Add(template.Operations[index++]);
                    // The while loop stopped one past the block; stepping back stops the for
                    // loop's increment from skipping the next operation.
                    index--;
                    // Only "item" operations are bold; "detail" lines use the normal font unless
                    // another flag applies.
                    foreach (var item in model.Lines) foreach (var itemOperation in itemOperations) yield return new RenderedReceiptLine { Text = Replace(itemOperation.Text, model, item, templatePrintsAddress), Center = itemOperation.Center, Right = itemOperation.Right, Bold = itemOperation.Tag == "item" };
                    continue;
                }
                // A separator repeats the first character of its text 32 times. Any operation
                // containing {{type}} uses the type font, and "header" sets both Header and Bold.
                yield return new RenderedReceiptLine { Text = operation.Tag == "separator" ? new string(operation.Text[0], 32) : Replace(operation.Text, model, null, templatePrintsAddress), Center = operation.Center, Right = operation.Right, Bold = operation.Tag == "header", Type = (operation.Text ?? string.Empty).Contains("{{type}}"), Header = operation.Tag == "header" };
            }
        }

        /// <summary>
        /// Dish placeholders ({{quantity}}, {{name}}, {{options}}, {{notes}}) only get values
        /// inside an item block; elsewhere they become empty.
        /// </summary>
        private static string Replace(string text, ThermalReceiptModel model, ThermalReceiptLine item, bool templatePrintsAddress)
        {
            // A shared printer template may omit {{address}}; the address then
            // follows the phone line.
            var phone = model.CustomerPhone;
            // The phone value becomes the phone, a newline, then the address.
            if (!templatePrintsAddress && !string.IsNullOrWhiteSpace(model.CustomerAddress)) phone = (phone ?? string.Empty) + Environment.NewLine + model.CustomerAddress;
            var values = new Dictionary<string, string>(StringComparer.Ordinal) { { "header", model.Header }, { "type", model.OrderType }, { "table", model.Table }, { "time", model.TimeText }, { "date", model.DateTimeText }, { "order_number", model.OrderNumber }, { "customer", model.CustomerName }, { "phone", phone }, { "address", model.CustomerAddress }, { "overall_note", model.OverallNote } };
            if (item != null) { values["quantity"] = item.Quantity; values["name"] = item.Name; values["options"] = item.Options; values["notes"] = item.Notes; }
            return RegexReplace(text, values);
        }
        /// <summary>
        /// Matches only lowercase letters and underscores, so {{Name}} or {{line2}} stay as
        /// written. Unknown names and null values become empty.
        /// </summary>
        private static string RegexReplace(string text, Dictionary<string, string> values) { return System.Text.RegularExpressions.Regex.Replace(text ?? string.Empty, "\\{\\{([a-z_]+)\\}\\}", delegate(System.Text.RegularExpressions.Match match) { return values.ContainsKey(match.Groups[1].Value) ? (values[match.Groups[1].Value] ?? string.Empty) : string.Empty; }); }
        /// <summary>
        /// The text is drawn into a rectangle whose height is effectively unbounded, so it wraps at
        /// width and is never cut off. y then moves down by the larger of the font height and the
        /// measured wrapped height, plus a 2-unit gap.
        /// </summary>
        private static void DrawWrapped(Graphics graphics, string value, Font font, int width, ref float y, StringAlignment alignment, bool draw)
        {
            if (string.IsNullOrWhiteSpace(value)) return;

            // Wrap long lines at width. Blank lines are skipped entirely.
            var wrappedRect = new RectangleF(0, y, width, 100000);
            var wrappedFormat = new StringFormat { Alignment = alignment, LineAlignment = StringAlignment.Near, Trimming = StringTrimming.None };
            if (draw) graphics.DrawString(value.Trim(), font, Brushes.Black, wrappedRect, wrappedFormat);
            var wrappedSize = graphics.MeasureString(value.Trim(), font, width, wrappedFormat);
            y += Math.Max(font.GetHeight(graphics), wrappedSize.Height) + 2f;
            wrappedFormat.Dispose();
            return;
        }
        /// <summary>
        /// Two copies are equal when their template kinds match, and a null is never equal to
        /// anything. This lets Distinct keep one destination per kind.
        /// </summary>
        private sealed class PrinterKindComparer : IEqualityComparer<WindowsPrinterCopy> { public bool Equals(WindowsPrinterCopy left, WindowsPrinterCopy right) { return left != null && right != null && left.TemplateKind == right.TemplateKind; } public int GetHashCode(WindowsPrinterCopy value) { return value == null ? 0 : value.TemplateKind.GetHashCode(); } }
    }

    /// <summary>
    /// One template step: Tag picks the handling ("item", "detail", "separator", "header" or
    /// plain), and Text holds the placeholders or the separator character.
    /// </summary>
    public sealed class ReceiptTemplateOperation { public string Tag { get; internal set; } public string Text { get; internal set; } public bool Center { get; internal set; } public bool Right { get; internal set; } }
    /// <summary>
    /// Sizes are font points passed to the Font constructor, and margins are millimetres converted
    /// per output path.
    /// </summary>
    public sealed class ReceiptTemplateDefinition
    {
        public float HeaderSize{get;internal set;} public float BodySize{get;internal set;} public float TypeSize{get;internal set;} public bool TypeBold{get;internal set;}
        public float TopMarginMm{get;internal set;} public float BottomMarginMm{get;internal set;} public float LeftMarginMm{get;internal set;} public float RightMarginMm{get;internal set;}
        public string Separator{get;internal set;} public bool BodyCenter{get;internal set;}
        /// <summary>
        /// The constructor creates Operations and its setter is private, so the expansion code can
        /// read it without a null check.
        /// </summary>
        public List<ReceiptTemplateOperation> Operations{get;private set;} public ReceiptTemplateDefinition() { Operations=new List<ReceiptTemplateOperation>(); }
    }
}
