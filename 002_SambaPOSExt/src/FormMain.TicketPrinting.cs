/*
 * Turns queued cloud dine-in orders into one table ticket mutation and sends receipts to up to two
 * printers through a review-tracked dispatch queue. BuildDineInBatchTicket walks every order and
 * dish, resolving or creating each product and posting its price, then fills an addTicket template
 * twice: once with Food Note tags and once with empty tag lists. Dine-in and pickup/delivery
 * printing both choose destinations from registry settings or form controls, build a receipt
 * model, and hand it to QueueReviewedPrint, which saves every destination in the review store
 * before enqueuing. Results return through OnPrintQueueCompleted on the UI thread, where
 * FinishReviewedPrint updates the store before the scope-specific completion logs and reports
 * failures. A timer drives the dine-in queue, and a separate routine opens a terminal ticket
 * context to change a table's state.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GraphQL;
using GraphQL.Client;
using GraphQL.Client.Http;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
#pragma warning disable CA5359, DF0000
using System.Globalization;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Management;
using GraphQLClient = GraphQL.Client.Http.GraphQLHttpClient;
using GraphQL.Client.Serializer.Newtonsoft;

#pragma warning restore CA5359, DF0000
namespace SambaPOSExt
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Builds both addTicket mutations for one table window, or returns false with a short
        /// failure code at the first problem. Work is done in place as it goes: products created
        /// and prices posted for earlier dishes are not undone by a later failure. On success the
        /// two outputs are identical except that graphTicket carries Food Note tags on each order
        /// while compatibilityTicket has "[]" for every tag list.
        /// </summary>
        private bool BuildDineInBatchTicket(string token, DineInQueueGroup group, JToken sambaProducts, out string graphTicket, out string compatibilityTicket, out string failure)
        {
            // C# requires out parameters to be assigned on every return path, so these blanks are
            // what a caller sees after any early false return.
            graphTicket = string.Empty;
            compatibilityTicket = string.Empty;
            failure = string.Empty;
            // A null group, a null item list or an empty list fails before any file read or
            // network call.
            if (group == null || group.Items == null || group.Items.Count == 0) { failure = "empty-table-window"; return false; }

            var ticketOrders = new List<string>();
            var compatibilityOrders = new List<string>();
            var orderIds = new List<string>();
            // portions.json in the application folder is read as comma-separated text, not parsed
            // as JSON: "Large, small ,," gives {"Large","small"}, and the set matches
            // case-insensitively, so an option named "LARGE" counts. A missing file gives an empty
            // set, so no option can change the order portion from "Normal".
            var portions = new HashSet<string>(File.Exists(Path.Combine(Application.StartupPath, "portions.json")) ? File.ReadAllText(Path.Combine(Application.StartupPath, "portions.json")).Split(',').Select(value => value.Trim()).Where(value => value.Length > 0) : Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // Loaded once per batch and passed to RequestLabelFormatter.RequestValue for every
            // option label below.
            var configuredLabelKeywords = RequestLabelFormatter.LoadConfiguredKeywords();
            // Tip and fee totals span all orders in the group; they are turned into the ticket's
            // calculations once, at the end.
            decimal totalTip = 0;
            decimal totalFees = 0;

            foreach (DineInQueueItem queueItem in group.Items)
            {
                OrderClass order;
                try
                {
                    // A null payload yields a null order, caught by the check below; a payload
                    // that cannot convert to OrderClass throws and is reported with the
                    // exception's type name.
                    order = queueItem.OrderPayload == null ? null : queueItem.OrderPayload.ToObject<OrderClass>();
                }
                catch (Exception exception)
                {
                    failure = "order-payload-invalid-" + exception.GetType().Name;
                    return false;
                }
                // One order with no dishes fails the whole batch rather than being skipped.
                if (order == null || order.dishes == null || order.dishes.Count == 0) { failure = "order-has-no-safe-dish-lines"; return false; }

                // The order's own _id wins; the queue item's OrderId is the fallback when _id is
                // null.
                orderIds.Add(order._id ?? queueItem.OrderId);
                decimal tip;
                // The tip is parsed with the invariant culture, so "2.50" adds 2.50; a missing
                // bill or an unparseable tip adds nothing rather than failing the batch.
                if (order.bill != null && decimal.TryParse(order.bill.tip, NumberStyles.Number, CultureInfo.InvariantCulture, out tip)) totalTip += tip;
                if (order.bill != null && order.bill.fees != null)
                    foreach (FeeClass fee in order.bill.fees)
                    {
                        // Null fee entries and fees named exactly "Delivery Fee" (case-sensitive)
                        // are left out of the fee total; every other fee value is summed.
                        if (fee == null || fee.name == "Delivery Fee") continue;
                        totalFees += Convert.ToDecimal(fee.value);
                    }

                foreach (DishClass dish in order.dishes)
                {
                    // Every dish must have a non-blank name, since the name drives product lookup,
                    // creation and the note.
                    if (dish == null || string.IsNullOrWhiteSpace(dish.name)) { failure = "dish-name-missing"; return false; }
                    bool productExists;
                    bool ambiguousMatch;
                    // First resolution runs against the product list the caller passed in; it
                    // returns the name to use plus flags for whether it exists and whether the
                    // match was ambiguous.
                    string productName = SyncSafety.ResolveProductName(sambaProducts, dish.name, textBoxMenuName.Text, out productExists, out ambiguousMatch);
                    // Only a clean miss triggers a server query for this dish name; an ambiguous
                    // match skips the query and fails just below.
                    if (!productExists && !ambiguousMatch)
                    {
                        JToken fresh = QueryProduct(token, dish.name);
                        // A null query result fails the batch instead of falling through to
                        // creating a product that may already exist.
                        if (fresh == null) { failure = "targeted-product-list-unavailable:" + dish.name; return false; }
                        productName = SyncSafety.ResolveProductName(fresh, dish.name, textBoxMenuName.Text, out productExists, out ambiguousMatch);
                    }
                    // After resolution a blank name or an ambiguous match stops the batch; a
                    // non-ambiguous miss continues and the product is created below.
                    if (string.IsNullOrWhiteSpace(productName) || ambiguousMatch) { failure = "menu-match-ambiguous:" + dish.name; return false; }
                    // When the resolved product name differs from the dish name, ignoring case and
                    // outer spaces, the original dish name is kept in unsync_food_name so the note
                    // shows it: dish "Chkn Wrap" resolved to "Chicken Wrap" gives a note starting
                    // "Online - Chkn Wrap". An existing value is never overwritten.
                    if (!string.Equals(productName.Trim(), (dish.name ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(dish.unsync_food_name))
                        dish.unsync_food_name = dish.name;

                    bool priceIsValid;
                    // Both numbers must be valid text for GraphQL and parse as invariant decimals,
                    // and quantity must be above zero, which also guards the division below.
                    string price = GraphQlNumber(dish.price, out priceIsValid);
                    bool quantityIsValid;
                    string quantity = GraphQlNumber(dish.qty, out quantityIsValid);
                    decimal numericPrice, numericQuantity;
                    if (!priceIsValid || !quantityIsValid || !decimal.TryParse(price, NumberStyles.Number, CultureInfo.InvariantCulture, out numericPrice) || !decimal.TryParse(quantity, NumberStyles.Number, CultureInfo.InvariantCulture, out numericQuantity) || numericQuantity <= 0) { failure = "dish-price-or-quantity-invalid:" + dish.name; return false; }

                    // dish.price is divided by quantity to get the per-unit price used for the
                    // product, the price update and the order line: price 12 with quantity 3 gives
                    // "4". Decimal division keeps full precision, so 10 over 3 gives a long
                    // repeating fraction, and the invariant culture keeps a dot separator.
                    string unitPrice = (numericPrice / numericQuantity).ToString(CultureInfo.InvariantCulture);
                    if (!productExists)
                    {
                        // Product creation fills commandProduct with the escaped name, the menu
                        // name from textBoxMenuName as the group, and portion text from
                        // BuildOnlineProductPortions.
                        string productPortion = BuildOnlineProductPortions(dish, portions, unitPrice);
                        string createProduct = commandProduct.Replace("[NAME]", SyncSafety.EscapeGraphQlString(productName)).Replace("[GROUP]", SyncSafety.EscapeGraphQlString(textBoxMenuName.Text)).Replace("[PORTION]", productPortion);
                        SambaRequestResult create = PostRequestDetailed(token, createProduct, true);
                        // An Unknown outcome stops the batch immediately, without trying either
                        // fallback below.
                        if (create.Outcome == SambaRequestOutcome.Unknown) { failure = "product-result-unknown:" + productName; return false; }
                        // Any reply that is not Success or has no id reaches the fallbacks; both
                        // require StructuredRejected, so any other outcome fails with
                        // product-create-outcome-unknown.
                        if (create.Outcome != SambaRequestOutcome.Success || !SyncSafety.HasId(create.Data))
                        {
                            string adoptedName;
                            string mappedName;
                            // First fallback: the rejection message confirms an existing product,
                            // and its exact name is adopted instead of creating a second one.
                            if (create.Outcome == SambaRequestOutcome.StructuredRejected && SyncSafety.TryConfirmExistingProductFromResolver(create.ErrorMessage, productName, out adoptedName))
                            {
                                productName = adoptedName;
                                Logger("Dine-in: SambaPOS confirmed the exact product already exists even though it was omitted from getProducts; using it without creating a duplicate.");
                            }
                            else if (create.Outcome == SambaRequestOutcome.StructuredRejected && SyncSafety.TryResolveSavedProductMapping(sambaProducts, dish.name, out mappedName))
                            {
                                // Second fallback: a saved mapping for the dish name is used, and
                                // the original name is recorded for the note, as in the
                                // resolved-name case above.
                                productName = mappedName;
                                if (string.IsNullOrWhiteSpace(dish.unsync_food_name)) dish.unsync_food_name = dish.name;
                                Logger("Dine-in original product creation was rejected; using the operator-approved mapping.");
                            }
                            else { failure = create.Outcome == SambaRequestOutcome.StructuredRejected ? "product-create-rejected:" + productName : "product-create-outcome-unknown:" + productName; return false; }
                        }
                        else SyncSafety.RememberProductName(sambaProducts, productName, textBoxMenuName.Text);
                    }
                    // The price mutation is sent for every dish, whether its product was found or
                    // just created.
                    string priceCommand = commandPrice.Replace("[NAME]", SyncSafety.EscapeGraphQlString(productName)).Replace("[PRICE]", unitPrice);
                    // A failed or throwing price update is only logged and never fails the batch;
                    // the order line still carries unitPrice through [PRICE].
                    try { if (PostRequest(token, priceCommand) != null) Logger("Dine-in product price checked."); } catch { Logger("Dine-in product price update did not complete."); }

                    // The portion is inserted into the template unquoted, so the default carries
                    // its own quotes; JsonConvert.ToString below likewise yields a quoted, escaped
                    // string.
                    string orderPortion = "\"Normal\"";
                    var tags = new List<string>();
                    var nameParts = new List<string>();
                    // Note parts keep this order: original online name, dish notes, then each
                    // option label, joined with "; ". Unsync "Chkn Wrap", notes "no onion" and
                    // option "Spicy" with quantity "2" give "Online - Chkn Wrap; no onion; Spicy
                    // x2".
                    if (!string.IsNullOrWhiteSpace(dish.unsync_food_name)) nameParts.Add("Online - " + dish.unsync_food_name.Trim());
                    if (!string.IsNullOrWhiteSpace(dish.notes)) nameParts.Add(dish.notes.Trim());
                    if (dish.option_sets != null)
                        foreach (OptionSetClass optionSet in dish.option_sets)
                        {
                            // Null option sets and option sets without options are skipped, as are
                            // null or unnamed options below.
                            if (optionSet == null || optionSet.options == null) continue;
                            foreach (OptionClass option in optionSet.options)
                            {
                                if (option == null || string.IsNullOrWhiteSpace(option.name)) continue;
                                string optionName = option.name.Trim();
                                // An option found in the portion set becomes the order portion,
                                // and the last such option wins; it is still added as a tag and
                                // note part like any other option.
                                if (portions.Contains(optionName)) orderPortion = JsonConvert.ToString(optionName);
                                string optionLabel = RequestLabelFormatter.RequestValue(optionSet.name, optionName, configuredLabelKeywords);
                                // Each option becomes a Food Note tag written as a GraphQL input
                                // object with unquoted keys, its label escaped for a string
                                // literal.
                                tags.Add("{tagName:\"Food Note\",tag:\"" + SyncSafety.EscapeGraphQlString(optionLabel) + "\"}");
                                nameParts.Add(optionLabel + (string.IsNullOrWhiteSpace(option.quantity) ? string.Empty : " x" + option.quantity));
                            }
                        }
                    // "[]" for no tags keeps the template's [TAGS] slot a valid list literal.
                    string tagsValue = tags.Count == 0 ? "[]" : "[" + string.Join(",", tags) + "]";
                    string displayName = string.Join("; ", nameParts);
                    // Quantity and unit price go in raw as numbers, [MENU] is emptied, and the
                    // order is marked "Submitted"; text values are escaped first.
                    string orderCommand = commandOrder.Replace("[QUANTITY]", quantity).Replace("[PRODUCT]", SyncSafety.EscapeGraphQlString(productName)).Replace("[PORTIONS]", orderPortion).Replace("[TAGS]", tagsValue).Replace("[MENU]", "").Replace("[PRICE]", unitPrice).Replace("[NOTE]", SyncSafety.EscapeGraphQlString(displayName)).Replace("[SUBMITTED]", "Submitted");
                    ticketOrders.Add(orderCommand);
                    // Same order line as above with "[]" tags, which is the only difference
                    // between the two tickets.
                    compatibilityOrders.Add(commandOrder.Replace("[QUANTITY]", quantity).Replace("[PRODUCT]", SyncSafety.EscapeGraphQlString(productName)).Replace("[PORTIONS]", orderPortion).Replace("[TAGS]", "[]").Replace("[MENU]", "").Replace("[PRICE]", unitPrice).Replace("[NOTE]", SyncSafety.EscapeGraphQlString(displayName)).Replace("[SUBMITTED]", "Submitted"));
                }
            }

            if (ticketOrders.Count == 0) { failure = "no-safe-order-lines"; return false; }
            string table = group.TableName;
            // A blank table name fails the batch; the name becomes the ticket's single Tables
            // entity.
            if (string.IsNullOrWhiteSpace(table)) { failure = "table-assignment-required"; return false; }
            // Blank registry values fall back to fixed department and ticket type text; the same
            // fallbacks are used by ExecuteDineInTableColorCommand.
            string department = LoadRegitry("CloudSync", "1.0", "Merge Department");
            if (string.IsNullOrWhiteSpace(department)) department = "D I N E I N";
            string ticketType = LoadRegitry("CloudSync", "1.0", "Merge Ticket Type");
            if (string.IsNullOrWhiteSpace(ticketType)) ticketType = "Dinein";
            // The ticket opens with Status "Unpaid". [ORDERS] sits inside its own brackets so the
            // comma-joined order objects form a list literal, and [CALCULATIONS] is replaced with
            // raw GraphQL text.
            string addTicketGraphQl = "mutation m{addTicket(ticket:{type:\"[TICKET]\",department:\"[DEPARTMENT]\",user:\"[USER]\",terminal:\"[TERMINAL]\",entities:[{entityType:\"Tables\",name:\"[TABLE]\"}],states:[{stateName:\"Status\",state:\"Unpaid\"}],calculations:[CALCULATIONS],orders:[[ORDERS]]}){id}}";
            // Both tickets get the same calculations, built from dineInStripFees together with the
            // tip and fee totals gathered across every order.
            graphTicket = addTicketGraphQl.Replace("[TICKET]", SyncSafety.EscapeGraphQlString(ticketType)).Replace("[DEPARTMENT]", SyncSafety.EscapeGraphQlString(department)).Replace("[USER]", SyncSafety.EscapeGraphQlString(LoadRegitry("CloudSync", "1.0", "Username"))).Replace("[TERMINAL]", SyncSafety.EscapeGraphQlString(LoadRegitry("CloudSync", "1.0", "Terminal"))).Replace("[TABLE]", SyncSafety.EscapeGraphQlString(table)).Replace("[ORDERS]", string.Join(",", ticketOrders)).Replace("[CALCULATIONS]", SyncSafety.DineInCalculations(dineInStripFees, totalTip, totalFees));
            compatibilityTicket = addTicketGraphQl.Replace("[TICKET]", SyncSafety.EscapeGraphQlString(ticketType)).Replace("[DEPARTMENT]", SyncSafety.EscapeGraphQlString(department)).Replace("[USER]", SyncSafety.EscapeGraphQlString(LoadRegitry("CloudSync", "1.0", "Username"))).Replace("[TERMINAL]", SyncSafety.EscapeGraphQlString(LoadRegitry("CloudSync", "1.0", "Terminal"))).Replace("[TABLE]", SyncSafety.EscapeGraphQlString(table)).Replace("[ORDERS]", string.Join(",", compatibilityOrders)).Replace("[CALCULATIONS]", SyncSafety.DineInCalculations(dineInStripFees, totalTip, totalFees));
            return true;
        }

        /// <summary>
        /// Runs when the print queue reports a batch, and marshals the handler onto the UI thread.
        /// pendingPrintCallbacks is raised first so it covers the whole window, then lowered
        /// exactly once on each path: form gone or without a handle, BeginInvoke throwing
        /// InvalidOperationException, or after the posted action finishes, even if onUiThread
        /// throws. When the form is gone the handler is dropped.
        /// </summary>
        private void OnPrintQueueCompleted(Action onUiThread)
        {
            Interlocked.Increment(ref pendingPrintCallbacks);
            try
            {
                if (IsDisposed || Disposing || !IsHandleCreated)
                {
                    Interlocked.Decrement(ref pendingPrintCallbacks);
                    return;
                }
                BeginInvoke(new Action(() =>
                {
                    try { onUiThread(); }
                    finally { Interlocked.Decrement(ref pendingPrintCallbacks); }
                }));
            }
            catch (InvalidOperationException)
            {
                Interlocked.Decrement(ref pendingPrintCallbacks);
            }
        }

        /// <summary>
        /// Queues one reviewed batch. Every destination is first saved in the print review store
        /// as "Queued", so a crash leaves an interrupted record to verify instead of nothing. The
        /// results are written back on the UI thread before completed runs there, with one result
        /// a destination, in order. False means nothing was queued and completed never runs.
        /// </summary>
        private bool QueueReviewedPrint(string scope, string ticketId, string[] orderIds, string table, ThermalReceiptModel model, List<PrintTarget> destinations, bool retryInvalidHandle, Action<List<WindowsPrintResult>> completed)
        {
            // With no store or a store that is not operational, nothing is written and false is
            // returned, so completed never runs.
            if (pickupPrintReview == null || !pickupPrintReview.IsOperational) return false;
            // The "N" format gives 32 hex digits without hyphens; record ids become batchId-1,
            // batchId-2 and so on, in destination order.
            string batchId = Guid.NewGuid().ToString("N");
            var records = new List<PrintFailureRecord>();
            var submissions = new List<PrintDispatchDestination>();
            bool queued = false;
            try
            {
                for (int index = 0; index < destinations.Count; index++)
                {
                    PrintTarget target = destinations[index];
                    var record = new PrintFailureRecord
                    {
                        Id = batchId + "-" + (index + 1).ToString(),
                        BatchId = batchId,
                        Scope = scope,
                        TicketId = ticketId,
                        OrderIds = orderIds,
                        Table = table,
                        // Printer 1 prints the receipt (Service) slip and printer 2 the kitchen
                        // slip, so the kind names the slot.
                        Destination = target.Kind == ThermalTemplateKind.Kitchen ? "Printer 2 (Kitchen)" : "Printer 1 (Receipt)",
                        Mode = target.Mode,
                        WindowsName = target.WindowsName,
                        Address = target.Address,
                        Port = target.Port,
                        TemplateKind = (int)target.Kind,
                        Requested = target.Copies,
                        Reason = "Queued for printing.",
                        TimestampUtc = DateTime.UtcNow,
                        Status = "Queued"
                    };
                    // If Put throws part-way, queued stays false and the finally block withdraws
                    // the records saved so far.
                    pickupPrintReview.Put(record);
                    records.Add(record);
                    // Submissions are built in the same order as records, so the queue's results
                    // line up with records by index in FinishReviewedPrint.
                    submissions.Add(ReviewedSubmission(target, model, retryInvalidHandle, record));
                }
                // Every record is begun before enqueuing; End is called for each either in the
                // finally block when nothing was queued or in FinishReviewedPrint after results
                // arrive.
                foreach (PrintFailureRecord record in records) pickupPrintReview.TryBegin(record.Id);
                // The queue may refuse the batch and return false; an accepted batch reports back
                // through OnPrintQueueCompleted, so FinishReviewedPrint and completed run on the
                // UI thread.
                queued = printDispatchQueue.EnqueueBatch(submissions, results => OnPrintQueueCompleted(() => FinishReviewedPrint(batchId, records, model, results, completed)));
            }
            catch (Exception exception)
            {
                // Exceptions are logged and swallowed here; the method then returns false.
                Logger("Print for " + scope + " " + ticketId + " was not queued (" + exception.GetType().Name + ": " + exception.Message + ").");
            }
            finally
            {
                // This covers both a refused batch and an exception while saving or enqueuing.
                if (!queued)
                    foreach (PrintFailureRecord record in records)
                    {
                        pickupPrintReview.End(record.Id);
                        // Nothing was sent, so the record is withdrawn. If that save fails, the
                        // record stays and shows as interrupted after a restart.
                        try { pickupPrintReview.Delete(record.Id); }
                        catch (Exception) { }
                    }
            }
            return queued;
        }

        /// <summary>
        /// Writes one batch's results to the review store, then runs the caller's completion. A
        /// fully printed batch leaves no record. Otherwise the batch is marked incomplete and all
        /// its records stay for review, the unfinished ones with their receipt kept for Reprint.
        /// </summary>
        private void FinishReviewedPrint(string batchId, List<PrintFailureRecord> records, ThermalReceiptModel model, List<WindowsPrintResult> results, Action<List<WindowsPrintResult>> completed)
        {
            // Starts true and turns false when any destination did not succeed or still has copies
            // remaining.
            bool printed = true;
            var updated = new List<PrintFailureRecord>();
            for (int index = 0; index < records.Count; index++)
            {
                // Results are read by index, pairing each record with the result for the
                // destination at the same position.
                WindowsPrintResult result = results[index];
                bool success = result.Outcome == WindowsPrintOutcome.Success;
                // RecordSubmission gets the completed copy count, success and uncertain flags, and
                // a reason of "Submitted.", or the outcome name followed by ": " and the error
                // text when there is one.
                PrintFailureRecord record = records[index].Copy();
                record.RecordSubmission(result.CompletedCopies, success, result.Outcome == WindowsPrintOutcome.Uncertain,
                    success ? "Submitted." : result.Outcome.ToString() + (string.IsNullOrWhiteSpace(result.Error) ? string.Empty : ": " + result.Error));
                // A Success outcome with copies still remaining also counts as not printed.
                if (!success || record.Remaining > 0) printed = false;
                // Every record is ended whatever its outcome, matching the TryBegin in
                // QueueReviewedPrint.
                pickupPrintReview.End(record.Id);
                updated.Add(record);
            }
            if (!printed)
            {
                // A failure to mark the batch is only logged; the records are still saved below.
                try { pickupPrintReview.MarkBatchIncomplete(batchId); }
                catch (Exception exception) { Logger("Print review could not mark batch " + batchId + " incomplete (" + exception.GetType().Name + ")."); }
            }
            foreach (PrintFailureRecord record in updated)
            {
                try
                {
                    // Even a fully printed batch keeps its records when CanCompleteBatch says the
                    // batch cannot complete yet.
                    if (printed && pickupPrintReview.CanCompleteBatch(batchId)) pickupPrintReview.Delete(record.Id);
                    else
                    {
                        pickupPrintReview.Put(record);
                        if (record.Remaining > 0) liveReviewModels[record.Id] = model;
                    }
                }
                catch (Exception exception)
                {
                    // A failed save is logged and the loop moves on, so one bad record does not
                    // stop the others.
                    Logger("Print review record " + record.Id + " could not be updated (" + exception.GetType().Name + "); it shows as interrupted after a restart.");
                }
            }
            // completed always runs after the store updates, whether or not every destination
            // printed.
            completed(results);
        }

        /// <summary>
        /// Registry keys are built from scope and slot: scope "Dine-in", index 2 reads "Dine-in
        /// Print Mode 2", "Dine-in Network Port 2" and "Dine-in Network IP 2". A blank mode means
        /// "Windows". A blank port gives 9100 and non-numeric text gives 0, so "abc" becomes 0.
        /// Copies are clamped to 1 through 20: 0 becomes 1 and 35 becomes 20.
        /// </summary>
        private PrintTarget PrinterTarget(string scope, int index, string windowsName, int copies, ThermalTemplateKind kind)
        {
            string number = index.ToString();
            string mode = LoadRegitry("CloudSync", "1.0", scope + " Print Mode " + number);
            if (string.IsNullOrWhiteSpace(mode)) mode = "Windows";
            string portText = LoadRegitry("CloudSync", "1.0", scope + " Network Port " + number);
            int port;
            if (string.IsNullOrWhiteSpace(portText)) port = 9100;
            else if (!int.TryParse(portText, out port)) port = 0;
            return new PrintTarget
            {
                Mode = mode,
                WindowsName = windowsName,
                Address = LoadRegitry("CloudSync", "1.0", scope + " Network IP " + number),
                Port = port,
                Copies = Math.Max(1, Math.Min(20, copies)),
                Kind = kind
            };
        }

        /// <summary>
        /// Builds the dine-in destinations, from separate table printer settings in the registry
        /// when dineInSeparateTablePrinter is set, otherwise from the form's printer controls. Slot
        /// 1 always uses the Service template and slot 2 the Kitchen template.
        /// </summary>
        private List<PrintTarget> DineInPrinterJobs()
        {
            var jobs = new List<PrintTarget>();
            if (dineInSeparateTablePrinter)
            {
                for (int index = 1; index <= 2; index++)
                {
                    bool enabled;
                    // A missing or unparseable auto-print setting enables slot 1 and disables slot
                    // 2.
                    if (!bool.TryParse(LoadRegitry("CloudSync", "1.0", "Table Auto Print " + index.ToString()), out enabled)) enabled = index == 1;
                    string name = LoadRegitry("CloudSync", "1.0", "Table Printer Job " + index.ToString());
                    // A blank configured name falls back to the matching form combo box before
                    // WindowsPrinterOrDefault is applied.
                    if (string.IsNullOrWhiteSpace(name)) name = index == 1 ? comboBoxPrinter1.Text : comboBoxPrinter2.Text;
                    name = WindowsPrinterOrDefault(name, DefaultWindowsPrinter(index));
                    int copies;
                    // Missing or unparseable copy counts default to 1; PrinterTarget clamps the
                    // value again.
                    if (!int.TryParse(LoadRegitry("CloudSync", "1.0", "Table Copy Print " + index.ToString()), out copies)) copies = 1;
                    if (enabled)
                    {
                        PrintTarget destination = PrinterTarget("Dine-in", index, name.Trim(), Math.Max(1, Math.Min(20, copies)), index == 1 ? ThermalTemplateKind.Service : ThermalTemplateKind.Kitchen);
                        // A destination is kept when it has a Windows printer name or is a network
                        // target, which needs no Windows name.
                        if (!string.IsNullOrWhiteSpace(name) || destination.IsNetwork)
                            jobs.Add(destination);
                    }
                }
                return jobs;
            }

            // These are the same checkboxes, combo boxes and copy boxes PrintSyncedTicket uses,
            // but mode, address and port are read under the "Dine-in" registry scope.
            for (int index = 1; index <= 2; index++)
            {
                CheckBox enabled = index == 1 ? checkBoxAutoPrint1 : checkBoxAutoPrint2;
                ComboBox name = index == 1 ? comboBoxPrinter1 : comboBoxPrinter2;
                int copies;
                if (!int.TryParse((index == 1 ? textBoxPrint1 : textBoxPrint2).Text, out copies))
                    copies = 1;
                if (enabled.Checked)
                {
                    PrintTarget destination = PrinterTarget("Dine-in", index, name.Text.Trim(), Math.Max(1, Math.Min(20, copies)), index == 1 ? ThermalTemplateKind.Service : ThermalTemplateKind.Kitchen);
                    if (!string.IsNullOrWhiteSpace(name.Text) || destination.IsNetwork)
                        jobs.Add(destination);
                }
            }
            return jobs;
        }

        /// <summary>
        /// Only an explicit "false" (any case) disables the retry; a missing or unparseable setting
        /// counts as enabled.
        /// </summary>
        private bool InvalidHandleRetryEnabled(string settingName)
        {
            bool enabled;
            return !bool.TryParse(LoadRegitry("CloudSync", "1.0", settingName), out enabled) || enabled;
        }

        /// <summary>
        /// Queues printing for a ticket that already exists. Returns false with a failure code when
        /// no printer is active, a payload does not convert, the receipt model fails, or
        /// QueueReviewedPrint refuses. Print results are handled later by
        /// CompleteDineInQueuedPrint.
        /// </summary>
        private bool QueueDineInBatchTicket(DineInQueueGroup group, string ticketId, string[] orderIds, out string failure)
        {
            failure = string.Empty;
            List<PrintTarget> jobs = DineInPrinterJobs();
            if (jobs.Count == 0)
            {
                failure = "no-active-dinein-printer";
                Logger("Dine-in ticket " + ticketId + " was not printed because no Dine-in printer is active. Configure a destination, enable Print, and press Save.");
                return false;
            }

            var orders = new List<OrderClass>();
            try
            {
                // Null items and null payloads are skipped here, whereas BuildDineInBatchTicket
                // fails on a null payload; a payload that throws during conversion fails the whole
                // print.
                if (group != null && group.Items != null)
                    foreach (DineInQueueItem item in group.Items)
                        if (item != null && item.OrderPayload != null) orders.Add(item.OrderPayload.ToObject<OrderClass>());
            }
            catch (Exception exception)
            {
                failure = "cloud-order-payload-invalid:" + exception.GetType().Name;
                return false;
            }
            if (orders.Count == 0) { failure = "empty-cloud-order-payload"; return false; }
            ThermalReceiptModel model;
            try { model = WindowsPrintRenderer.BuildDineInModel(orders, group == null ? string.Empty : group.TableName, ticketId); }
            catch (Exception exception) { failure = "receipt-model-invalid:" + exception.GetType().Name; return false; }
            bool retryEnabled = InvalidHandleRetryEnabled("Dine-in Invalid Handle Retry");
            // The completion captures jobs, the same list and order passed as destinations, so
            // CompleteDineInQueuedPrint pairs jobs with results by index.
            if (!QueueReviewedPrint("Dine-in", ticketId, orderIds, group.TableName, model, jobs, retryEnabled, results => CompleteDineInQueuedPrint(group, ticketId, orderIds, jobs, results)))
            {
                // Every false from QueueReviewedPrint maps to this one code, including an
                // unavailable review store.
                failure = "print-queue-full-or-stopping";
                return false;
            }
            // The sheet count sums copies over destinations: 2 copies on slot 1 and 1 on slot 2
            // logs "3 sheet(s)".
            Logger("Dine-in ticket " + ticketId + " queued for gradual printing (" + jobs.Sum(job => job.Copies) + " sheet(s)).");
            RefreshPrintQueueStatus();
            return true;
        }

        /// <summary>
        /// Runs on the UI thread after FinishReviewedPrint. Every destination's outcome is logged,
        /// but only non-Success outcomes are collected, and they are reported together in one
        /// notice flagged as a new failed submission for this ticket.
        /// </summary>
        private void CompleteDineInQueuedPrint(DineInQueueGroup group, string ticketId, string[] orderIds, List<PrintTarget> jobs, List<WindowsPrintResult> results)
        {
            var failedPrinters = new List<string>();
            for (int index = 0; index < jobs.Count; index++)
            {
                PrintTarget job = jobs[index];
                WindowsPrintResult result = results[index];
                Logger("Dine-in ticket " + ticketId + " Printer " + job.Name + " outcome is " + job.OutcomeText(result) + (result.InvalidHandleRetries > 0 ? " (invalid handle retry attempts: " + result.InvalidHandleRetries.ToString() + ")" : string.Empty) + (string.IsNullOrWhiteSpace(result.Error) ? string.Empty : ": " + result.Error));
                if (result.Outcome != WindowsPrintOutcome.Success)
                    failedPrinters.Add(job.Name + " (" + result.Outcome.ToString() + ": " + result.Error + ")");
            }
            if (failedPrinters.Count > 0)
                ReportPrintFailure("Dine-in ticket " + ticketId, "Ticket " + ticketId + " exists, but print submission failed at:\r\n" + string.Join("\r\n", failedPrinters) + "\r\nThe merged ticket is complete. Verify output before manual reprint.", ticketId, true);
            RefreshPrintQueueStatus();
        }

        /// <summary>
        /// Prints a synced pickup/delivery ticket through the form's two printer slots under the
        /// "Pickup Delivery" registry scope. A pending marker in the review store keyed by reviewId
        /// must be set before anything is queued; CompletePickupDeliveryQueuedPrint clears it only
        /// when every destination succeeds.
        /// </summary>
        private void PrintSyncedTicket(OrderClass order, string ticketId, string printedNote)
        {
            string logTicketId = string.IsNullOrWhiteSpace(ticketId) ? "(unknown)" : ticketId;
            if (order == null)
            {
                Logger("Synced ticket " + logTicketId + " printing skipped because its cloud order is missing.");
                return;
            }

            var destinations = new List<PrintTarget>();
            for (int index = 1; index <= 2; index++)
            {
                CheckBox enabled = index == 1 ? checkBoxAutoPrint1 : checkBoxAutoPrint2;
                ComboBox selected = index == 1 ? comboBoxPrinter1 : comboBoxPrinter2;
                TextBox copyText = index == 1 ? textBoxPrint1 : textBoxPrint2;
                if (!enabled.Checked) continue;
                // A null combo text counts as blank.
                string name = selected.Text == null ? string.Empty : selected.Text.Trim();
                int copies;
                if (!int.TryParse(copyText.Text, out copies)) copies = 1;
                PrintTarget destination = PrinterTarget("Pickup Delivery", index, name, Math.Max(1, Math.Min(20, copies)), index == 1 ? ThermalTemplateKind.Service : ThermalTemplateKind.Kitchen);
                // A slot with no Windows printer and no network target is skipped with a log
                // entry; the other slot still prints.
                if (string.IsNullOrWhiteSpace(name) && !destination.IsNetwork)
                    Logger("Synced ticket " + logTicketId + " print " + index.ToString() + " skipped because no Windows Printer is selected.");
                else
                    destinations.Add(destination);
            }
            if (destinations.Count == 0)
            {
                Logger("Synced ticket " + logTicketId + " was not printed because no main printer destination is active.");
                return;
            }

            // When the ticket id is blank the order _id becomes the review key, and the same key
            // is used for MarkPending here and MarkPrinted on completion.
            string reviewId = string.IsNullOrWhiteSpace(ticketId) ? order._id : ticketId;
            try
            {
                // A false return means a marker already exists or the store cannot take one, so
                // nothing is queued; the failure is reported without a ticket id.
                if (pickupPrintReview == null || !pickupPrintReview.MarkPending(reviewId))
                {
                    ReportPrintFailure("Pickup / Delivery ticket " + logTicketId,
                        "A print review marker already exists or is unavailable. Verify prior output before any manual reprint; no new print was queued.");
                    return;
                }
            }
            catch (Exception exception)
            {
                ReportPrintFailure("Pickup / Delivery ticket " + logTicketId,
                    "Cannot save print review marker; no receipt was queued: " + exception.Message);
                return;
            }
            ThermalReceiptModel model;
            // If the model cannot be built, the pending marker set above stays in place and the
            // review button is shown.
            try { model = WindowsPrintRenderer.BuildOrderModel(order, ticketId, printedNote); }
            catch (Exception exception)
            {
                printReviewButton.Visible = true;
                ReportPrintFailure("Pickup / Delivery ticket " + logTicketId,
                    "Receipt model could not be created (" + exception.GetType().Name + "). No receipt was queued; verify the archived order before reprinting.");
                return;
            }
            bool retryEnabled = InvalidHandleRetryEnabled("Pickup Delivery Invalid Handle Retry");
            // Pickup/delivery prints carry no table, and the single order id comes from the order
            // itself.
            if (!QueueReviewedPrint("Pickup / Delivery", ticketId, new[] { order._id }, null, model, destinations, retryEnabled, results => CompletePickupDeliveryQueuedPrint(logTicketId, reviewId, destinations, results)))
            {
                printReviewButton.Visible = true;
                ReportPrintFailure("Pickup / Delivery ticket " + logTicketId,
                    "Print queue is full or stopping. No receipt was sent for ticket " + logTicketId + "; verify before using manual reprint.", null, false);
                return;
            }
            Logger("Synced ticket " + logTicketId + " queued for gradual printing (" + destinations.Sum(destination => destination.Copies) + " sheet(s)).");
            RefreshPrintQueueStatus();
        }

        /// <summary>
        /// Runs on the UI thread with results in destination order. Any non-Success outcome leaves
        /// the pending marker set and shows the review button; only a run where every destination
        /// succeeds calls MarkPrinted.
        /// </summary>
        private void CompletePickupDeliveryQueuedPrint(string logTicketId, string reviewId, List<PrintTarget> destinations, List<WindowsPrintResult> results)
        {
            var failedPrinters = new List<string>();
            for (int index = 0; index < destinations.Count; index++)
            {
                PrintTarget destination = destinations[index];
                WindowsPrintResult result = results[index];
                Logger("Synced ticket " + logTicketId + " Printer " + destination.Name + " outcome: " + destination.OutcomeText(result) + (result.InvalidHandleRetries > 0 ? " (invalid handle retry attempts: " + result.InvalidHandleRetries.ToString() + ")" : string.Empty) + (string.IsNullOrWhiteSpace(result.Error) ? string.Empty : " (" + result.Error + ")"));
                if (result.Outcome != WindowsPrintOutcome.Success)
                    failedPrinters.Add(destination.Name + " (" + result.Outcome.ToString() + ": " + result.Error + ")");
            }
            if (failedPrinters.Count > 0)
            {
                printReviewButton.Visible = true;
                ReportPickupDeliveryPrintFailure(logTicketId, failedPrinters);
            }
            else
            {
                // If clearing the marker throws, the prints already went out but the ticket still
                // shows as pending, so this is reported as a print problem.
                try { pickupPrintReview.MarkPrinted(reviewId); }
                catch (Exception exception)
                {
                    printReviewButton.Visible = true;
                    ReportPrintFailure("Pickup / Delivery ticket " + logTicketId, "Printing finished but print review state could not be cleared: " + exception.Message);
                }
            }
            RefreshPrintQueueStatus();
        }

        private void ReportPickupDeliveryPrintFailure(string ticketId, List<string> failedPrinters)
        {
            string details = "Ticket " + ticketId + " synced to SambaPOS, but printing did not complete at:\r\n" + string.Join("\r\n", failedPrinters) + "\r\nCheck for a printed copy before using Reprint Today's Order. Uncertain prints require manual verification.";
            // The ticket id is passed as the affected ticket and flagged as a new failed
            // submission.
            ReportPrintFailure("Pickup / Delivery ticket " + ticketId, details, ticketId, true);
        }

        /// <summary>
        /// Logs the details at once on the calling thread, then updates the form on the UI thread,
        /// via BeginInvoke when called from elsewhere. The update shows a red label with the full
        /// details in its tooltip, reveals the review button, records an order problem and switches
        /// the tray icon to the error icon; a review notice is added only for a ticket id that
        /// PrintReviewStore.IsValidAffectedTicketId accepts.
        /// </summary>
        private void ReportPrintFailure(string reference, string details, string affectedTicketId = null, bool newFailedSubmission = false)
        {
            Logger("Print needs check: " + details);
            Action update = () =>
            {
                // The form may be disposed before a posted update runs, so the update is dropped
                // in that case.
                if (IsDisposed || printStatusLabel == null) return;
                if (PrintReviewStore.IsValidAffectedTicketId(affectedTicketId))
                    RecordReviewNotice(reference, details, affectedTicketId, newFailedSubmission);
                printStatusLabel.Text = "PRINT NEEDS CHECK — " + reference + "\r\nVerify the printer before reprinting. See diagnostics for details.";
                printStatusLabel.BackColor = Color.Firebrick;
                printStatusLabel.ForeColor = Color.White;
                printStatusToolTip.SetToolTip(printStatusLabel, details);
                printStatusLabel.Visible = true;
                printStatusLabel.BringToFront();
                printReviewButton.Visible = true;
                printReviewButton.BringToFront();
                RecordOrderProblem(reference, details);
                if (trayIcon != null)
                {
                    trayIcon.Icon = SystemIcons.Error;
                    trayIcon.Text = "Online Order Me - Print needs check";
                }
            };
            if (InvokeRequired) BeginInvoke(update);
            else update();
        }

        /// <summary>
        /// Keeps a review notice for the ticket, or for the reference when no ticket is named,
        /// unless the review list already holds a record for it. The failure popup opens only when
        /// the caller reports a new failed submission for a valid ticket.
        /// </summary>
        private void RecordReviewNotice(string reference, string details, string affectedTicketId, bool newFailedSubmission = false)
        {
            // Without a store there is neither a notice nor a popup.
            if (pickupPrintReview == null) return;
            // With no ticket id the reference text stands in, for example "Dine-in ticket 42".
            string ticketId = string.IsNullOrWhiteSpace(affectedTicketId) ? reference : affectedTicketId;
            // The notice is written only when no existing failure record has the same TicketId, so
            // repeated reports for one ticket add no further notices; its id is "notice-" plus the
            // ticket id.
            if (pickupPrintReview.IsOperational && !pickupPrintReview.Failures.Any(item => item.TicketId == ticketId))
            {
                try
                {
                    pickupPrintReview.Put(new PrintFailureRecord
                    {
                        Id = "notice-" + ticketId,
                        Scope = "Review",
                        TicketId = ticketId,
                        OrderIds = new string[0],
                        Destination = reference,
                        Reason = details,
                        TimestampUtc = DateTime.UtcNow,
                        Uncertain = true,
                        Status = "Manual verification required"
                    });
                }
                catch (Exception exception) { Logger("Print review notice could not be saved (" + exception.GetType().Name + ")."); }
            }
            // The decision whether to show the popup comes from PrintReviewStore, based on the
            // new-submission flag and the ticket id.
            if (!PrintReviewStore.ShouldShowFailurePopup(newFailedSubmission, affectedTicketId)) return;
            // One popup at a time; a later failure only replaces its text.
            if (printFailurePopup == null || printFailurePopup.IsDisposed)
            {
                var popup = new PrintFailurePopup(OpenFailedPrints);
                // The field is cleared only if it still refers to this popup, so a closing old
                // popup cannot clear a newer one.
                popup.FormClosed += (_, __) => { if (printFailurePopup == popup) printFailurePopup = null; };
                printFailurePopup = popup;
            }
            printFailurePopup.UpdateMessage(reference + "\r\n\r\n" + details);
            if (printFailurePopup.Visible) printFailurePopup.Activate();
            else printFailurePopup.Show(this);
        }

        /// <summary>
        /// Redraws the status area from the queue's outstanding batch count and the store's failure
        /// count. The review button shows when there are failures or pending ticket markers. With
        /// active batches the label shows the queue status in teal; with none active but failures
        /// it shows only the review count, for example "2 print destination(s) need review.", and
        /// leaves colours unchanged, so a red label from ReportPrintFailure stays red. With
        /// neither, the label is hidden.
        /// </summary>
        private void RefreshPrintQueueStatus()
        {
            if (printStatusLabel == null) return;
            int activeCount = printDispatchQueue.OutstandingCount;
            int failureCount = pickupPrintReview == null ? 0 : pickupPrintReview.Failures.Length;
            printReviewButton.Visible = failureCount > 0 || (pickupPrintReview != null && pickupPrintReview.PendingTicketIds.Length != 0);
            printStatusLabel.Visible = activeCount > 0 || failureCount > 0;
            if (activeCount == 0 && failureCount > 0)
            {
                printStatusLabel.Text = failureCount.ToString() + " print destination(s) need review.\r\nOpen FAILED PRINTS.";
                return;
            }
            if (activeCount == 0) return;
            printStatusLabel.Text = "PRINT QUEUE — " + activeCount.ToString() + " batch(es)\r\n" + printDispatchQueue.Status;
            printStatusLabel.BackColor = Color.FromArgb(224, 241, 237);
            printStatusLabel.ForeColor = Color.FromArgb(0, 93, 89);
            printStatusLabel.BringToFront();
        }

        /// <summary>
        /// Changes a dine-in ticket's table state through a terminal context: register a terminal,
        /// load the ticket into it, run the command built by BuildTerminalTicketCommand with "Cloud
        /// Dine-in New Orders", then post a refresh message. Any failed step returns false; once
        /// the update is confirmed it returns true even if the refresh fails.
        /// </summary>
        private bool ExecuteDineInTableColorCommand(string token, string ticketId)
        {
            string normalizedTicketId;
            // The id must normalize as a positive integer; ids returned by the server are
            // normalized the same way and compared ordinally against it.
            if (!SyncSafety.TryNormalizePositiveIntegerId(ticketId, out normalizedTicketId)) return false;
            string username = LoadRegitry("CloudSync", "1.0", "Username");
            // Blank registry values fall back to "Administrator", "Server" and the same ticket
            // type and department defaults as BuildDineInBatchTicket.
            if (string.IsNullOrWhiteSpace(username)) username = "Administrator";
            string terminal = LoadRegitry("CloudSync", "1.0", "Terminal");
            if (string.IsNullOrWhiteSpace(terminal)) terminal = "Server";
            string ticketType = LoadRegitry("CloudSync", "1.0", "Merge Ticket Type");
            if (string.IsNullOrWhiteSpace(ticketType)) ticketType = "Dinein";
            string department = LoadRegitry("CloudSync", "1.0", "Merge Department");
            if (string.IsNullOrWhiteSpace(department)) department = "D I N E I N";
            string registerCommand = "mutation m{terminalId:registerTerminal(terminal:\"" + SyncSafety.EscapeGraphQlString(terminal) + "\",department:\"" + SyncSafety.EscapeGraphQlString(department) + "\",user:\"" + SyncSafety.EscapeGraphQlString(username) + "\",ticketType:\"" + SyncSafety.EscapeGraphQlString(ticketType) + "\")}";
            SambaRequestResult register = PostRequestDetailed(token, registerCommand, true);
            // The register call must return a non-empty string, which becomes the terminal id for
            // every later call.
            if (register.Outcome != SambaRequestOutcome.Success || register.Data == null || register.Data.Type != JTokenType.String || string.IsNullOrWhiteSpace(register.Data.Value<string>()))
                return false;
            string terminalId = register.Data.Value<string>();
            string escapedTerminalId = SyncSafety.EscapeGraphQlString(terminalId);
            bool contextOpen = false;
            try
            {
                SambaRequestResult load = PostRequestDetailed(token, "mutation m{ticket:loadTerminalTicket(terminalId:\"" + escapedTerminalId + "\",ticketId:\"" + normalizedTicketId + "\"){id}}", true);
                string loadedId = SyncSafety.TicketId(load.Data);
                string numericLoadedId;
                if (load.Outcome != SambaRequestOutcome.Success || !SyncSafety.TryNormalizePositiveIntegerId(loadedId, out numericLoadedId) || !string.Equals(numericLoadedId, normalizedTicketId, StringComparison.Ordinal))
                    return false;
                // The context counts as open only after the loaded id matches, and only then is it
                // closed in the finally block.
                contextOpen = true;
                string updateCommand = SyncSafety.BuildTerminalTicketCommand(normalizedTicketId, terminalId, "Cloud Dine-in New Orders");
                SambaRequestResult update = PostRequestDetailed(token, updateCommand, true);
                string updatedId = SyncSafety.TicketId(update.Data);
                string numericUpdatedId;
                if (update.Outcome != SambaRequestOutcome.Success || !SyncSafety.TryNormalizePositiveIntegerId(updatedId, out numericUpdatedId) || !string.Equals(numericUpdatedId, normalizedTicketId, StringComparison.Ordinal))
                    return false;
                // The refresh message is posted with id 0, and its outcome only changes the log
                // text.
                SambaRequestResult refresh = PostRequestDetailed(token, "mutation m{refresh:postTicketRefreshMessage(id:0){id}}", true);
                if (refresh.Outcome == SambaRequestOutcome.Success)
                    Logger("SambaPOS table screens were notified to refresh after Dine-in ticket " + normalizedTicketId + ".");
                else
                    Logger("Dine-in table state changed for ticket " + normalizedTicketId + ", but the table-screen refresh notification failed.");
                return true;
            }
            finally
            {
                // The close runs on both the success and false paths while the context is open;
                // its failure is only logged and does not change the return value.
                if (contextOpen && PostRequestDetailed(token, "mutation m{errorMessage:closeTerminalTicket(terminalId:\"" + escapedTerminalId + "\")}", false).Outcome != SambaRequestOutcome.Success)
                    Logger("Dine-in table-color terminal context could not be closed cleanly.");
            }
        }
        /// <summary>
        /// Each tick processes the dine-in queue, except while operatorMappingActive or
        /// hideMergeFunction is set.
        /// </summary>
        private void timerDineInBatch_Tick(object sender, EventArgs e)
        {
            if (operatorMappingActive) return;
            if (hideMergeFunction) return;
            ProcessDineInQueue(false, null, null);
        }
    }
}
