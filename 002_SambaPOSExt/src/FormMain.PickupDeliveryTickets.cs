/*
 * Turns one downloaded online order into a SambaPOS ticket, and gives the operator a manual retry
 * that can map products first. GetExecuted runs a fixed series of checks against files in the
 * application folder: processed history, the operation lock, known-ticket holds, unfinished ticket
 * intents and Needs Attention entries. Only then does it take the lock and fill text command
 * templates for the customer, each product, its price, each order line and the ticket. An intent
 * marker is written before the ticket request, and the result decides whether the order is marked
 * processed, held for manual checking or left pending. button1_Click and
 * TryMapOnlineNeedsAttention run the same path for a selected order, after an optional mapping
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.ServiceProcess;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.IO.Compression;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using Microsoft.Win32;
using GraphQL;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.Newtonsoft;
using System.Security.Principal;
using System.Linq;

namespace SambaPOSExt
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Processes a single order ID with an already obtained SambaPOS token and returns nothing;
        /// results show up in the log, the marker files, the list view and the pending state. Any
        /// check that fails returns before the lock is taken. From the lock onward, every return
        /// passes through the finally block, which releases the lock and resets the cursor.
        /// </summary>
        private void GetExecuted(string orderid, string token)
        {
            var ticket_created = false;
            var ticket_id = string.Empty;
            bool request_may_have_been_accepted = false;
            // processed.json is read as one order ID per line, and an order counts as synced only
            // on an exact, case-sensitive match of a whole line.
            var sync_history_path = Application.StartupPath + @"\processed.json"; // It is where the ID of the ordered will save this process order for uniqueness and to be sure never redundant
            string[] ids = new string[0];
            if (File.Exists(sync_history_path))
            {
                // If the history file exists but cannot be read, processing stops and the order is
                // flagged. Treating it as an empty list would let an already synced order be
                // posted a second time.
                try { ids = File.ReadAllLines(sync_history_path); }
                catch (Exception exception)
                {
                    Logger("Sync history could not be read (" + exception.GetType().Name + "). Processing stopped to prevent duplicate tickets. Path: " + sync_history_path);
                    SetNeedsAttentionAppearance(orderid, true);
                    return;
                }
            }
            // syncHistorySourceLogged is shared state for the form, so the history path and its ID
            // count are logged once per process, on the first order handled.
            if (!syncHistorySourceLogged)
            {
                syncHistorySourceLogged = true;
                Logger("Sync history source: " + sync_history_path + " (" + ids.Length + " order IDs).");
            }
            var process_lock_path = Application.StartupPath + @"\locked.json";
            // A stale lock is cleared before the existence test. The existence test is only an
            // early exit; the lock is actually taken later through TryAcquireLock, after all the
            // cheaper checks have passed.
            if (SyncSafety.ClearStaleLock(process_lock_path, DateTime.Now)) Logger("A stale operation lock was cleared.");
            if (File.Exists(process_lock_path))
            {
                Logger("Another order or merge operation is still processing.");
                return;
            }
            if (ids.Any(id => string.Equals(id, orderid, StringComparison.Ordinal)))
            {
                Logger("Order " + SyncSafety.OrderReference(orderid) + " is already synced according to " + sync_history_path + ".");
                return; // Skip the process
            }
            var attention_path = Application.StartupPath + @"\needs-attention.txt";
            var known_hold_path = Application.StartupPath + @"\known-ticket-holds.txt";
            var inflight_path = Application.StartupPath + @"\ticket-inflight.txt";
            // The in-memory set and the hold file are both checked. A hold still blocks after a
            // restart, and within this process it still blocks even when the hold file could not
            // be written.
            if (knownTicketOrders.Contains(orderid) || SyncSafety.IsKnownTicketHold(known_hold_path, orderid))
            {
                Logger("Order has a known SambaPOS ticket but local commit is ambiguous. Verify it manually; no retry is allowed.");
                SetNeedsAttentionAppearance(orderid, true);
                return;
            }
            // An intent marker means a ticket request may already have reached SambaPOS. The order
            // is never retried automatically from this state, whether the marker is on disk or
            // only recorded in inflightWriteBlocked after a failed write.
            if (inflightWriteBlocked.Contains(orderid) || SyncSafety.IsInflightMarker(inflight_path, orderid))
            {
                Logger("Order has an unfinished addTicket intent. Verify SambaPOS before any retry.");
                SetNeedsAttentionAppearance(orderid, true);
                RecordOrderProblem(orderid, "unfinished ticket intent; verify first");
                return;
            }
            // Only the product-create-rejected category is cleared here, which allows one retry
            // after the product problem is addressed. Every other category stays and stops the
            // order at the next check.
            if (SyncSafety.NeedsAttentionCategory(attention_path, orderid) == "product-create-rejected")
            {
                SyncSafety.ClearNeedsAttention(attention_path, orderid);
                SetNeedsAttentionAppearance(orderid, false);
                Logger("Earlier product resolver hold cleared for one corrected retry.");
            }
            if (SyncSafety.IsNeedsAttention(attention_path, orderid))
            {
                SetNeedsAttentionAppearance(orderid, true);
                Logger("Order is held in Needs Attention. Select it and use manual Process to retry.");
                return;
            }
            // A null queue or a missing order leaves the order pending through CheckPending rather
            // than flagging it.
            if (CloudOrders == null)
            {
                Logger("Downloaded order queue is unavailable; the order remains pending.");
                CheckPending(orderid);
                return;
            }
            OrderClass order_obj = null; // Declare the variable
            // The loop does not break, so if the same ID appears twice, the last matching entry is
            // the one used.
            foreach (OrderClass kv in CloudOrders)
            {
                if (kv._id == orderid)
                {
                    order_obj = kv;
                }
            }
            if (order_obj == null)
            {
                Logger("Selected order is no longer available in the downloaded queue.");
                CheckPending(orderid);
                return;
            }
            // Dine-in orders never reach the ticket template path below. If their queued print
            // already has a ticket, the failed-print view is opened instead of creating another
            // ticket. Otherwise the queue is told to process this order at once.
            if (IsDineIn(order_obj))
            {
                var dinein = dineInQueue.SnapshotPending().FirstOrDefault(item => item.OrderId == orderid);
                if (dinein != null && dinein.Print != null && dinein.Print.HasTicket)
                {
                    OpenFailedPrints();
                    return;
                }
                dineInQueue.ProcessNow(orderid);
                ProcessDineInQueue(true, null, null);
                return;
            }
            // The batch product list is reused when one is already loaded. Otherwise all products
            // are queried with an empty filter, and a null result leaves the order pending.
            JToken curl_samba = batchSambaProducts ?? QueryProduct(token, ""); // This line processing getting all data
            if (curl_samba == null)
            {
                Logger("Product list could not be read; the order remains pending.");
                CheckPending(orderid);
                return;
            }
            // The wait cursor is set before the lock attempt, so the failed-lock branch has to
            // restore the cursor itself; after the try begins, the finally block does it.
            Cursor = System.Windows.Forms.Cursors.WaitCursor;
            string lockOwner;
            // lockOwner is passed back to ReleaseLock in the finally block, tying the release to
            // this acquisition.
            if (!SyncSafety.TryAcquireLock(process_lock_path, "order", out lockOwner))
            {
                Logger("Another order or merge operation is still processing.");
                Cursor = System.Windows.Forms.Cursors.Default;
                return;
            }
            try
            {
                string terminal = LoadRegitry("CloudSync", "1.0", "Terminal");
                string department = LoadRegitry("CloudSync", "1.0", "Department");
                string username = LoadRegitry("CloudSync", "1.0", "Username");
                string ticket_type = LoadRegitry("CloudSync", "1.0", "Ticket Type");
                // A null customer, config or bill throws inside the try. Since no ticket request
                // has started at that point, the catch only calls CheckPending.
                var customer_phone = order_obj.customer.phone.Replace("+", "");
                var curl_entity = commandEntity;
                // Values that come from the online order are escaped before they go into the
                // template. Values taken from the form text boxes and the registry are inserted as
                // they are.
                curl_entity = curl_entity.Replace("[PHONE]", SyncSafety.EscapeGraphQlString(customer_phone));
                curl_entity = curl_entity.Replace("[NAME]", SyncSafety.EscapeGraphQlString(order_obj.customer.name));
                // Pickup uses the customer's city as the address, delivery uses the destination,
                // and any other service leaves the address empty.
                if (order_obj.config.service == "pickup")
                {
                    curl_entity = curl_entity.Replace("[ADDRESS]", SyncSafety.EscapeGraphQlString(order_obj.customer.city));
                }
                else if (order_obj.config.service == "delivery")
                {
                    curl_entity = curl_entity.Replace("[ADDRESS]", SyncSafety.EscapeGraphQlString(order_obj.config.destination));
                }
                else
                {
                    curl_entity = curl_entity.Replace("[ADDRESS]", "");
                }
                var ticketT = "";
                // Both branches fill the same ticket template. The only difference is the ticket
                // type: the configured registry value for online services, and the fixed "Dinein"
                // otherwise. [DELIVERY] is always 45.
                if (order_obj.config.service != "dine_in")
                {
                    ticket_type = LoadRegitry("CloudSync", "1.0", "Ticket Type");
                     ticketT = commandTicket;
                    ticketT = ticketT.Replace("[QUANTITY]", textBoxQuantity.Text);
                    ticketT = ticketT.Replace("[TICKET]", ticket_type);
                    ticketT = ticketT.Replace("[TERMINAL]", terminal);
                    ticketT = ticketT.Replace("[PRODUCT]", textBoxItem.Text);
                    ticketT = ticketT.Replace("[DELIVERY]", "45");
                    ticketT = ticketT.Replace("[DEPARTMENT]", department);
                    ticketT = ticketT.Replace("[USER]", username);
                    ticketT = ticketT.Replace("[PRICE]", textBoxTotal.Text);
                    ticketT = ticketT.Replace("[DISCOUNT]", SyncSafety.EscapeGraphQlString(order_obj.bill.discount));
                }
                else {
                     ticketT = commandTicket;
                    ticketT = ticketT.Replace("[QUANTITY]", textBoxQuantity.Text);
                    ticketT = ticketT.Replace("[TICKET]", "Dinein");
                    ticketT = ticketT.Replace("[TERMINAL]", terminal);
                    ticketT = ticketT.Replace("[PRODUCT]", textBoxItem.Text);
                    ticketT = ticketT.Replace("[DELIVERY]", "45");
                    ticketT = ticketT.Replace("[DEPARTMENT]", department);
                    ticketT = ticketT.Replace("[USER]", username);
                    ticketT = ticketT.Replace("[PRICE]", textBoxTotal.Text);
                    ticketT = ticketT.Replace("[DISCOUNT]", SyncSafety.EscapeGraphQlString(order_obj.bill.discount));
                }
                // Online orders attach the ticket to a Customers entity named from
                // textBoxCustomer. Dine-in orders attach it to the Tables entity named by the
                // order's table.
                if (order_obj.config.service != "dine_in")
                {
                    ticketT = ticketT.Replace("[ENTITIES]", "Customers");
                    ticketT = ticketT.Replace("[CUSTOMER]", textBoxCustomer.Text);
                }
                else
                {
                    ticketT = ticketT.Replace("[ENTITIES]", "Tables");
                    ticketT = ticketT.Replace("[CUSTOMER]", SyncSafety.EscapeGraphQlString(order_obj.config.table));
                }
                var payment_status = "";
                // Only the status "pending" gives Unpaid. Any other status, including an empty
                // one, gives Paid, and this value also decides below which fees are charged.
                if (order_obj.payment.status == "pending")
                {
                    payment_status = "Unpaid";
                }
                else
                {
                    payment_status = "Paid";
                }

                // A service other than pickup, delivery or dine_in matches no case, so the
                // [ORDERTYPE] and [PAYMENT] placeholders are left in the ticket text as they are.
                switch (order_obj.config.service)
                {
                    case "pickup":
                        ticketT = ticketT.Replace("[ORDERTYPE]", "Pickup");
                        if (payment_status == "pending")
                        {
                            ticketT = ticketT.Replace("[PAYMENT]", payment_status);
                        }
                        else
                        {
                            ticketT = ticketT.Replace("[PAYMENT]", payment_status);
                        }
                        break;
                    case "delivery":
                        ticketT = ticketT.Replace("[ORDERTYPE]", "Delivery");
                        if (payment_status == "pending")
                        {
                            ticketT = ticketT.Replace("[PAYMENT]", payment_status);
                        }
                        else {
                             ticketT = ticketT.Replace("[PAYMENT]", payment_status);

                        }
                        break;
                    case "dine_in":
                        ticketT = ticketT.Replace("[ORDERTYPE]", "Dinein");
                        ticketT = ticketT.Replace("[PAYMENT]", payment_status);
                        break;
                }
                Logger("Getting SambaPOS Token");
                var orders = "";
                var requestKeywords = RequestLabelFormatter.LoadConfiguredKeywords();
                // portions.json is split on commas with no trimming, so "Small, Large" yields "
                // Large", which matches no trimmed option name. A missing file gives an empty
                // list, and then every option is treated as a plain note.
                List<string> portion_lists = File.Exists(Application.StartupPath + @"\portions.json") ? File.ReadAllText(Application.StartupPath + @"\portions.json").Split(',').ToList() : new List<string>();
                // The queue is walked again for the same ID. order_obj is set to the matching
                // entry, and each of its dishes becomes one order line appended to orders.
                foreach (OrderClass order_obj2 in CloudOrders)
                {
                    if (order_obj2._id == orderid)
                    {
                        order_obj = order_obj2;
                        foreach (DishClass dish_obj in order_obj2.dishes)
                        {
                            string PortionsT = "";
                            var map_it_manually = false;
                            var exact_product_found = false;
                            // The dish name is first resolved against the full product list. Only
                            // when that finds no exact match and does not ask for manual mapping
                            // is a product query filtered by the dish name tried.
                            var product_name = SyncSafety.ResolveProductName(curl_samba, dish_obj.name, textBoxMenuName.Text, out exact_product_found, out map_it_manually);
                            if (!exact_product_found && !map_it_manually)
                            {
                                var targeted_list = QueryProduct(token, dish_obj.name);
                                if (targeted_list == null)
                                {
                                    MarkNeedsAttention(orderid, "targeted-product-list-unavailable");
                                    return;
                                }
                                product_name = SyncSafety.ResolveProductName(targeted_list, dish_obj.name, textBoxMenuName.Text, out exact_product_found, out map_it_manually);
                            }
                            // A blank resolved name, or a manual-mapping result from either
                            // lookup, holds the whole order. Order lines already built for earlier
                            // dishes are discarded with it.
                            if (string.IsNullOrWhiteSpace(product_name) || map_it_manually)
                            {
                                MarkNeedsAttention(orderid, "menu-match-ambiguous");
                                return;
                            }
                            // When the resolved product differs from the online dish name
                            // (trimmed, case-insensitive), the online name is kept in
                            // unsync_food_name, unless one is already set. It is later added as an
                            // "Online - name" Food Note tag.
                            if (!string.Equals(product_name.Trim(), (dish_obj.name ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                                && string.IsNullOrWhiteSpace(dish_obj.unsync_food_name))
                            {
                                dish_obj.unsync_food_name = dish_obj.name;
                            }
                            var productNotFound = !exact_product_found;
                            // modifiers starts as the literal "" so the [PORTIONS] slot always
                            // holds a quoted string. Each portion option found overwrites it, so
                            // only the last portion option of the dish is sent.
                            var modifiers = "\"\"";
                            if (dish_obj.notes != "")
                            {
                                dish_obj.notes = dish_obj.notes.Replace("\"", "");
                            }
                            var modifiers_note = product_name + ": " + dish_obj.notes;
                            PortionsT = "";
                            var option_tags = "";
                            // Every option, portion or not, adds a Food Note tag built as "* "
                            // plus the request value, with " X" plus the quantity when one is
                            // given. For example, an option with quantity "2" gives "* value X2".
                            foreach (OptionSetClass option_set_obj in dish_obj.option_sets)
                            {
                                var nameOption = "";
                                foreach (OptionClass option_obj in option_set_obj.options)
                                {
                                    if (portion_lists.Contains(option_obj.name.Trim()))
                                    {
                                        PortionsT = PortionsT + "* \"" + option_obj.name.Trim() + " " + option_obj.quantity + "x\"\r\n";
                                        PortionsT = PortionsT + "* \"" + option_obj.price;
                                        nameOption = nameOption + option_obj.name.Trim();
                                        modifiers = "\"" + SyncSafety.EscapeGraphQlString(option_obj.name.Trim()) + "\"";
                                        var requestValue = RequestLabelFormatter.RequestValue(option_set_obj.name, option_obj.name, requestKeywords);
                                        option_tags = option_tags + "{tagName: \"Food Note\", tag: \"" + SyncSafety.EscapeGraphQlString("* " + requestValue + (string.IsNullOrWhiteSpace(option_obj.quantity) ? string.Empty : " X" + option_obj.quantity.Trim())) + "\"},";
                                    }
                                    else
                                    {
                                        var requestValue = RequestLabelFormatter.RequestValue(option_set_obj.name, option_obj.name, requestKeywords);
                                        option_tags = option_tags + "{tagName: \"Food Note\", tag: \"" + SyncSafety.EscapeGraphQlString("* " + requestValue + (string.IsNullOrWhiteSpace(option_obj.quantity) ? string.Empty : " X" + option_obj.quantity.Trim())) + "\"},";
                                        PortionsT = PortionsT + "* " + option_obj.name + " X" + option_obj.quantity + "\"";
                                        PortionsT = PortionsT + "* " + option_obj.price + " X" + option_obj.price + "\r\n";
                                    }
                                    modifiers_note = modifiers_note ?? "";
                                }
                            }
                            // An unparseable dish price holds the order. The validated price is
                            // then passed with the dish quantity through UnitPrice, and that
                            // result is what the price command and the order line receive.
                            var product_price = GraphQlNumber(dish_obj.price, out bool product_price_valid);
                            if (!product_price_valid)
                            {
                                MarkNeedsAttention(orderid, "product-price-invalid");
                                return;
                            }
                            product_price = UnitPrice(product_price, dish_obj.qty);
                            var online_portions = BuildOnlineProductPortions(dish_obj, portion_lists, product_price);
                            
                            Logger("Getting SambaPOS Token");
                            Thread.Sleep(100);
                            Logger("Processing product.");
                            var curl_product = commandProduct;
                            curl_product = curl_product.Replace("[NAME]", SyncSafety.EscapeGraphQlString(product_name));
                            curl_product = curl_product.Replace("[GROUP]", SyncSafety.EscapeGraphQlString(textBoxMenuName.Text));
                            curl_product = curl_product.Replace("[PORTION]", online_portions);
                            // A product that was not matched exactly is created under its online
                            // name. If the result is Unknown, the order is held, because the
                            // product may exist now. A structured rejection tries two fallbacks
                            // before holding: a resolver message that confirms an existing
                            // product, then a saved mapping for the dish. Any other failure holds
                            // the order with product-create-failed. Only product-create-rejected
                            // is released for one retry at the start of the method.
                            if (productNotFound)
                            {
                                var createOutcome = PostRequestDetailed(token, curl_product, true);
                                if (createOutcome.Outcome == SambaRequestOutcome.Unknown)
                                {
                                    MarkNeedsAttention(orderid, "product-result-unknown");
                                    return;
                                }
                                if (createOutcome.Outcome != SambaRequestOutcome.Success || !SyncSafety.HasId(createOutcome.Data))
                                {
                                    string resolverName;
                                    string savedProductName;
                                    if (createOutcome.Outcome == SambaRequestOutcome.StructuredRejected && SyncSafety.TryConfirmExistingProductFromResolver(createOutcome.ErrorMessage, product_name, out resolverName))
                                    {
                                        product_name = resolverName;
                                        Logger("SambaPOS confirmed the exact product already exists even though it was omitted from getProducts; using it without creating a duplicate.");
                                    }
                                    else if (createOutcome.Outcome == SambaRequestOutcome.StructuredRejected && SyncSafety.TryResolveSavedProductMapping(curl_samba, dish_obj.name, out savedProductName))
                                    {
                                        product_name = savedProductName;
                                        if (string.IsNullOrWhiteSpace(dish_obj.unsync_food_name)) dish_obj.unsync_food_name = dish_obj.name;
                                        Logger("Original online product creation was rejected; using the operator-approved mapping.");
                                    }
                                    else
                                    {
                                        MarkNeedsAttention(orderid, createOutcome.Outcome == SambaRequestOutcome.StructuredRejected ? "product-create-rejected" : "product-create-failed");
                                        Logger("Original online product could not be created. Map only after this confirmed failure.");
                                        return;
                                    }
                                }
                                else
                                {
                                    // After a successful create, the new name is recorded against
                                    // the loaded product list, so later dishes in the same batch
                                    // can match it without creating it again.
                                    SyncSafety.RememberProductName(curl_samba, product_name, textBoxMenuName.Text);
                                    Logger("Online product created with its original name.");
                                }
                            }
                            else
                            {
                                Logger("Matched one unique SambaPOS product.");
                            }
                            // The price command is sent for the resolved product name. Its failure
                            // is only logged, and the ticket still goes ahead with the price
                            // computed above.
                            var curl_product_price = commandPrice;
                            curl_product_price = curl_product_price.Replace("[NAME]", SyncSafety.EscapeGraphQlString(product_name));
                            curl_product_price = curl_product_price.Replace("[PRICE]", product_price);
                            try
                            {
                                var existingPrice = PostRequest(token, curl_product_price);
                                if (existingPrice != null) Logger("Product price checked.");
                            }
                            catch { Logger("Product price update did not complete."); }

                            // Quotes are removed again before the dish note becomes a Default tag.
                            // This runs after the modifiers note has already been built from the
                            // same text.
                            if (dish_obj.notes != "")
                            {
                                dish_obj.notes = dish_obj.notes.Replace("\"", "");
                                option_tags = option_tags + "{tagName: \"Default\", tag: \"" + SyncSafety.EscapeGraphQlString(dish_obj.notes) + "\"},";

                            }
                            if (!string.IsNullOrWhiteSpace(dish_obj.unsync_food_name))
                            {
                                option_tags = option_tags + "{tagName: \"Food Note\", tag: \"" + SyncSafety.EscapeGraphQlString("Online - " + dish_obj.unsync_food_name.Trim()) + "\"},";
                            }
                            // Tags are wrapped into a list literal with their trailing commas left
                            // inside. A dish with no options, no notes and no online name gets an
                            // empty list.
                            if (option_tags != "")
                            {
                                option_tags = "[" + option_tags + "]";
                            }
                            else
                                option_tags = "[]";
                            // Total Price Per Item: the unit price worked out above
                            var curl_order = commandOrder;
                            // Each filled order line is appended with a trailing comma, and the
                            // last comma is removed once all dishes are done. Online lines are
                            // sent in the Submitted state and dine-in lines in the New state.
                            curl_order = curl_order.Replace("[QUANTITY]", dish_obj.qty);
                            curl_order = curl_order.Replace("[PRODUCT]", SyncSafety.EscapeGraphQlString(product_name));
                            curl_order = curl_order.Replace("[PORTIONS]", modifiers);
                            curl_order = curl_order.Replace("[TAGS]", option_tags);
                            curl_order = curl_order.Replace("[MENU]", "");
                            curl_order = curl_order.Replace("[PRICE]", product_price);
                            curl_order = curl_order.Replace("[NOTE]", SyncSafety.EscapeGraphQlString("" + modifiers_note));
                            if (order_obj.config.service != "dine_in")
                            {
                                curl_order = curl_order.Replace("[SUBMITTED]", "Submitted");
                            }
                            else {
                                curl_order = curl_order.Replace("[SUBMITTED]", "New");


                            }
                            orders = orders + curl_order + ",";
                        }

                }}

                var ticket_parameters = new Dictionary<string, string>();
                DateTime dt = DateTime.Now;
                String dateInCertainFormat = "";
                var commonStreetAdddress = false;
                // For delivery, a "later" order must have its date and time in the exact form
                // yyyy-MM-dd HH:mm; anything else throws, and the catch leaves the order pending.
                // An order due now uses the current time plus the delivery preparation minutes
                // from the combo box, and non-numeric text there also throws.
                if (order_obj.config.service != "pickup")
                {
                    ticket_parameters.Add("Address", order_obj.config.destination);
                    if (order_obj.config.service == "delivery")
                    {
                        if (order_obj.config.due == "later")
                        {
                            DateTime dateTime = DateTime.ParseExact((order_obj.config.date + " " + order_obj.config.time), "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

                            dateInCertainFormat = "Delivery Time: " + dateTime.ToString("dd-MMM-yyyy HH:mm:ss");
                        }
                        else
                        {
                            DateTime newTime = dt.AddMinutes(Convert.ToDouble(comboBoxDeliveryPrepringTime.Text));
                            dateInCertainFormat = "Delivery Time: " + newTime.ToString("dd-MMM-yyyy HH:mm:ss");
                        }

                    }
                }
                else
                {
                    // For pickup, a missing or non-numeric readiness timestamp leaves the order
                    // pending before any customer or ticket request is sent. Products created or
                    // priced for earlier steps stay in SambaPOS.
                    DateTimeOffset dateTimeOffset;
                    try
                    {
                        if (order_obj.ready_in.timestamp == "")
                        {
                            Logger("Pickup readiness timestamp is missing; the order remains pending.");
                            CheckPending(orderid);
                            return;
                        }
                        dateTimeOffset = DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(order_obj.ready_in.timestamp));
                    }
                    catch (Exception exception_time)
                    {
                        Logger("Pickup readiness timestamp is invalid (" + exception_time.GetType().Name + ").");
                        CheckPending(orderid);
                        return;
                    }
                    if (order_obj.config.due == "later")
                    {
                        // A scheduled pickup uses the same exact date and time format as delivery.
                        // An immediate pickup adds the pickup preparation minutes to the current
                        // time. The result is shown as "Pickup Time: " with the time in
                        // dd-MMM-yyyy HH:mm:ss form.
                        DateTime dateTime = DateTime.ParseExact((order_obj.config.date + " " + order_obj.config.time), "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

                        string then = dateTime.ToString("dd-MMM-yyyy HH:mm:ss");

                        then = then.Replace("\"", "");
                        dateInCertainFormat = "Pickup Time: " + then;

                    }
                    else
                    {
                        DateTime newTime = dt.AddMinutes(Convert.ToDouble(comboBoxPickupPrepringTime.Text));
                        string newT = newTime.ToString("dd-MMM-yyyy HH:mm:ss");
                        newT = newT.Replace("\"", "");
                        dateInCertainFormat = "Pickup Time: " + newT;

                    }
                    ticket_parameters.Add("Address", order_obj.customer.city + " " + order_obj.customer.region + ", " + order_obj.customer.country);
                }
                // Two lists are built. ticketParameterLines fills the ticket's [NOTE] and includes
                // the delivery address. requestLabels holds only the time and the order note, and
                // becomes the summary passed to the printer.
                var ticketParameterLines = new List<string>();
                var requestLabels = new List<string>();
                if (!string.IsNullOrWhiteSpace(dateInCertainFormat))
                {
                    ticketParameterLines.Add(RequestLabelFormatter.Clean(dateInCertainFormat));
                    requestLabels.Add(RequestLabelFormatter.Clean(dateInCertainFormat));
                }
                if (string.Equals(order_obj.config.service, "delivery", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(order_obj.config.destination))
                {
                    ticketParameterLines.Add(RequestLabelFormatter.Labeled("Customer Address", order_obj.config.destination, "Address"));
                }
                if (!string.IsNullOrWhiteSpace(order_obj.notes))
                {
                    ticketParameterLines.Add(RequestLabelFormatter.Labeled("Note", order_obj.notes, "Notes"));
                    requestLabels.Add(RequestLabelFormatter.Clean(order_obj.notes));
                }
                var requestSummary = string.Join("\r\n", requestLabels);
                ticketT = ticketT.Replace("[NOTE]", SyncSafety.EscapeGraphQlString(string.Join("\r\n", ticketParameterLines)));
                // An order with no dishes produces no order lines and stays pending. Without this
                // check, removing the trailing comma would fail on an empty string.
                if (orders == "")
                {
                    Logger("No valid order lines were generated; the order remains pending.");
                    CheckPending(orderid);
                    return;
                }
                orders = orders.Substring(0, orders.Length - 1);
                ticketT = ticketT.Replace("[ORDERS]", orders);

                // Bill control
                var tip_total = order_obj.bill.tip != "" ? order_obj.bill.tip : "0";
                double charge_fee_total = 0;
                var delivery_fee_total = "";
                // A Stripe payment that is still pending defers the order without CheckPending.
                // The finally block releases the lock, and no customer or ticket request is sent.
                if (order_obj.payment.status == "pending" && order_obj.payment.method == "stripe")
                {
                    Logger("Order sync deferred while Stripe payment is pending.");
                    return;
                }
                var no_fee = false;
                foreach (FeeClass fee_obj in order_obj.bill.fees)
                {
                    if (fee_obj.name == "Credit Card Fee")
                    {
                        no_fee = true;
                    }
                }
                // Credit Card and Convenience fees count toward the charge only when the order is
                // Paid, while a Holiday Surcharge always counts. For example, a Paid order with a
                // 1.5 card fee and a 2 surcharge gives "3.50"; if Unpaid, it gives "2.00". A
                // Delivery Fee becomes its own calculation entry instead, and a later one replaces
                // an earlier one.
                foreach (FeeClass fee_obj in order_obj.bill.fees)
                {
                    switch (fee_obj.name)
                    {
                        case "Credit Card Fee":
                            if (payment_status == "Unpaid")
                            {
                                charge_fee_total = charge_fee_total + 0;

                            }
                            else
                            {
                                charge_fee_total = charge_fee_total + fee_obj.value;

                            }
                            break;
                        case "Convenience Fee":
                            if (payment_status == "Unpaid")
                            {
                                charge_fee_total = charge_fee_total + 0;
                                no_fee = true;

                            }
                            else
                            {
                                charge_fee_total = charge_fee_total + fee_obj.value;
                            }
                            break;
                        case "Delivery Fee":
                            delivery_fee_total = "{name:\"Delivery Service\", amount: " + fee_obj.value.ToString(CultureInfo.InvariantCulture) + "},";
                            break;
                        case "Holiday Surcharge":
                            charge_fee_total = charge_fee_total + fee_obj.value;
                            break;
                    }

                }

                ticketT = ticketT.Replace("[TIP]", tip_total);
                // The charge is written with invariant grouping and two decimals, so 1234.5
                // becomes "1,234.50" whatever the machine's culture.
                ticketT = ticketT.Replace("[CHARGE]", charge_fee_total.ToString("#,##0.00", CultureInfo.InvariantCulture));
                ticketT = ticketT.Replace("[DELIVERYFEE]", delivery_fee_total);
                // An empty token stops the order as pending before the customer and ticket
                // requests. Product and price requests for the dishes have already been sent by
                // this point.
                if (token == "")
                {
                    Logger("Invalid token of samba POS");
                    CheckPending(orderid);
                    return;
                }
                // Create the customer

                if (order_obj.config.service != "dine_in")
                {
                    Logger("Processing customer.");
                    try { PostRequest(token, curl_entity); Thread.Sleep(100); } catch { }
                }
                var host = LoadRegitry("CloudSync", "1.0", "Server");
                var port = LoadRegitry("CloudSync", "1.0", "Port");
               username = LoadRegitry("CloudSync", "1.0", "Username");
                var password = LoadRegitry("CloudSync", "1.0", "Password");
                var app_name = LoadRegitry("CloudSync", "1.0", "App Name");
                Thread.Sleep(100);
                Logger("Getting SambaPOS Token");
                foreach (OrderClass order_obj2 in CloudOrders)
                {
                    if (order_obj2._id == orderid)
                    {
                        foreach (DishClass dish_obj in order_obj2.dishes)
                        {
                            var num = Convert.ToDouble(dish_obj.price) / Convert.ToInt32(dish_obj.qty);
                            var curl_product = commandProduct;
                            curl_product = curl_product.Replace("[NAME]", dish_obj.name);
                            curl_product = curl_product.Replace("[GROUP]", textBoxMenuName.Text);
                            curl_product = curl_product.Replace("[PRICE]", num.ToString("#,##0.00"));
                        }
                    }
                }
                Logger("Processing order is initiating.");

                Logger("Getting SambaPOS Token");

                Thread.Sleep(100);// This will ensure your product is registered
                Logger("Processing order.");
                var ticket_response = (JToken)null;

                 // A dine-in ticket built from the online template has its type changed from
                 // Online to Dinein before it is sent.
                 if (ticketT.Contains("state:\"Dinein\"") && ticketT.Contains("type:\"Online\"")) ticketT = ticketT.Replace("type:\"Online\"", "type:\"Dinein\"");
                 // The intent marker must be on disk before the ticket request. If it cannot be
                 // written, SambaPOS is not called, and the order is kept in inflightWriteBlocked
                 // so the check near the top refuses it for the rest of this process.
                 if (!SyncSafety.RecordInflightMarker(inflight_path, orderid))
                 {
                     inflightWriteBlocked.Add(orderid);
                     Logger("Ticket intent could not be durably recorded; SambaPOS was not called.");
                     SetNeedsAttentionAppearance(orderid, true);
                     RecordOrderProblem(orderid, "ticket intent could not be saved; retry is held");
                     return;
                 }
                 // From here on, any exception sends the catch into the hold path, because the
                 // request may have reached SambaPOS even if no reply was read.
                 request_may_have_been_accepted = true;
                 inflightWriteBlocked.Remove(orderid);
                 var ticketOutcome = PostRequestDetailed(token, ticketT, true);
                 ticket_response = ticketOutcome.Data;
                 // A reply without a ticket ID is never accepted as success: a Success outcome
                 // with no ID is downgraded to a structured rejection. An Unknown outcome keeps
                 // the intent marker and holds the order.
                 var created_ticket_id = SyncSafety.TicketId(ticket_response);
                 if (created_ticket_id == "" && ticketOutcome.Outcome == SambaRequestOutcome.Success) ticketOutcome.Outcome = SambaRequestOutcome.StructuredRejected;
                 
                 if (created_ticket_id == "" && ticketOutcome.Outcome == SambaRequestOutcome.Unknown)
                 {
                     MarkNeedsAttention(orderid, "ticket-result-unknown");
                     return;
                 }
                 // A structured rejection means SambaPOS refused the ticket, so the intent marker
                 // is cleared. The hold category tells a closed work period apart from other
                 // rejections.
                 if (created_ticket_id == "" && ticketOutcome.Outcome == SambaRequestOutcome.StructuredRejected)
                 {
                     var inflightCleared = SyncSafety.ClearInflightMarker(inflight_path, orderid);
                     var closedNow = IsClosedWorkPeriodRejection(ticketOutcome);
                     MarkNeedsAttention(orderid, closedNow ? "work-period-closed" : "ticket-create-rejected");
                     if (!inflightCleared) Logger("Structured rejection was received, but the intent marker could not be cleared.");
                     Logger(closedNow
                         ? "Ticket creation was rejected because Work Period is closed; automatic retry runs every two minutes."
                         : "Ticket creation was rejected by SambaPOS; automatic retry stopped.");
                     return;
                 }
                     process_lock_path = Application.StartupPath + @"\locked.json";
                     // The order is added to knownTicketOrders before anything is written to disk,
                     // so even if the local commit fails, this process will not post it again. If
                     // the processed entry cannot be written, a known-ticket hold file entry and a
                     // Needs Attention hold take its place.
                     if (created_ticket_id != "")
                     {
                         ticket_created = true;
                         ticket_id = created_ticket_id;
                        knownTicketOrders.Add(orderid);
                        Logger("Ticket recorded.");
                        if (!SyncSafety.TryMarkProcessed(sync_history_path, Application.StartupPath + @"\pending.json", orderid))
                        {
                            try { SyncSafety.RecordKnownTicketHold(known_hold_path, orderid, created_ticket_id); }
                            catch (Exception markerException) { Logger("Known-ticket hold marker could not be saved (" + markerException.GetType().Name + "); process memory remains fail-closed."); }
                            MarkNeedsAttention(orderid, "known-ticket-local-commit-failed");
                            Logger("Ticket " + created_ticket_id + " exists, but local commit failed. Retry is permanently blocked until verified.");
                            return;
                        }
                        // Failing to clear the marker is only logged here, because the processed
                        // entry written just before already stops the order from being picked up
                        // again.
                        if (!SyncSafety.ClearInflightMarker(inflight_path, orderid)) Logger("Processed commit succeeded but ticket intent marker could not be cleared; verify before retry.");
                        process_lock_path = Application.StartupPath + @"\locked.json";
                        PrintSyncedTicket(order_obj, created_ticket_id, requestSummary);
                    }
                    else
                    {
                        // This branch is reached only when there is no ticket ID and the outcome
                        // is neither Unknown nor a structured rejection. The order is left pending
                        // and the form's Token is fetched again for the next attempt.
                        CheckPending(orderid); // Remove Pending ID that already process with no ticket was created in SambaPos Added ticket id
                        if (ticket_response == null) return; // Probably the SambaPOS does not running
                        Logger(ticket_response + " not recorded");

                        Logger("ticket is not recorded");

                        // Remove expired token and get a new token
                        Token = GetToken();
                        return;
                    }
                    
               // After a recorded ticket, if the selected row is the last in the list and a merge
               // is waiting, the merge runs with timer1 paused. poolMerge and countMergeDuration
               // are reset after it.
               if (listViewOrders.SelectedItems.Count > 0)
               {
                    if (listViewOrders.SelectedItems[0].Index == listViewOrders.Items.Count - 1 && poolMerge)
                    {
                        timer1.Enabled = false;
                        buttonManualMerge_Click(this, EventArgs.Empty);
                        poolMerge = false;
                        timer1.Enabled = true;
                        countMergeDuration = 0;
                    }
               }
                Cursor = System.Windows.Forms.Cursors.Default;
            }       
            catch (Exception exception_order)
            {
                // Once a ticket was received, a request may have started, or a marker exists, the
                // order goes to the in-memory and on-disk known holds and is never just made
                // pending. ticket_id is empty in the record when no ID came back.
                Logger("Order processing failed (" + exception_order.GetType().Name + ").");
                if (ticket_created || request_may_have_been_accepted || SyncSafety.IsInflightMarker(Application.StartupPath + @"\ticket-inflight.txt", orderid))
                {
                    knownTicketOrders.Add(orderid);
                    try { SyncSafety.RecordKnownTicketHold(Application.StartupPath + @"\known-ticket-holds.txt", orderid, ticket_id); }
                    catch (Exception markerException) { Logger("Known-ticket hold marker could not be saved (" + markerException.GetType().Name + "); process memory remains fail-closed."); }
                    Logger(ticket_created
                        ? "Ticket " + ticket_id + " was received; verify SambaPOS before any retry."
                        : "Ticket request began; verify SambaPOS before any retry.");
                    RecordOrderProblem(orderid, ticket_created ? "known ticket " + ticket_id + "; verify first" : "ticket request began; verify first");
                }
                else
                {
                    CheckPending(orderid); // Remove Pending ID that already processing
                }
            }
            finally
            {
                // This runs on every exit after the lock was taken, including the early returns
                // inside the try, so the lock file is released only by its owner.
                SyncSafety.ReleaseLock(process_lock_path, lockOwner);
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Manual Process for the selected order. Both timers are paused first. timer1 is turned
        /// back on by every path that gets past the selection check, while timer is turned back on
        /// only when the mapping step declines. An empty token skips the retry completely.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            if(listViewOrders.SelectedItems.Count == 0)
            {
                MessageBox.Show("No selected order found");
                return;
            }
            timer1.Enabled = false;
            Logger("Process a single order");

            timer.Enabled = false;
            var orderid = listViewOrders.SelectedItems[0].Text;
            var token = GetToken();
            if (token != "")
            {
                var attentionPath = Application.StartupPath + @"\needs-attention.txt";
                // A held order goes ahead only when TryMapOnlineNeedsAttention allows it.
                // PrepareManualRetry always runs before GetExecuted, which repeats all of its own
                // checks.
                if (SyncSafety.IsNeedsAttention(attentionPath, orderid) && !TryMapOnlineNeedsAttention(orderid, token))
                {
                    timer.Enabled = true;
                    timer1.Enabled = true;
                    return;
                }
                PrepareManualRetry(orderid);
                GetExecuted(orderid, token);
            }
            else
            {
                Logger("Manual retry was not started because the token is unavailable.");
            }
            timer1.Enabled = true;

        }

        /// <summary>
        /// Returns true to let the retry continue and false to keep the order held. Missing and
        /// dine-in orders pass straight through. Holds that are not about product mapping are
        /// refused with a warning to verify the ticket first. An unreadable product list or a
        /// cancelled dialog also keeps the hold.
        /// </summary>
        private bool TryMapOnlineNeedsAttention(string orderId, string token)
        {
            var order = CloudOrders == null ? null : CloudOrders.FirstOrDefault(item => item != null && item._id == orderId);
            if (order == null || IsDineIn(order))
            {
                return true;
            }
            var category = SyncSafety.NeedsAttentionCategory(Application.StartupPath + @"\needs-attention.txt", orderId);
            if (!IsProductMappingCategory(category))
            {
                MessageBox.Show(this, "This order is held for '" + category + "', not for an unmatched product.\r\n\r\nVerify whether SambaPOS already created the ticket before retrying.", "Manual verification required", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
            JToken products = QueryProduct(token, string.Empty);
            if (products == null)
            {
                MessageBox.Show(this, "SambaPOS products could not be read. The order remains held.", "Mapping unavailable", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
            // Only object entries with a non-blank name are offered in the mapping dialog, in the
            // order the query returned them.
            var productNames = products.Children()
                .OfType<JObject>()
                .Select(item => (string)item["name"])
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToList();
            using (var mappingForm = new OnlineProductMappingForm(order, productNames))
            {
                if (mappingForm.ShowDialog(this) != DialogResult.OK)
                {
                    return false;
                }
                // Each confirmed pair is saved with RememberProductMapping before true is
                // returned. If the dialog is not confirmed with OK, nothing is saved.
                foreach (var mapping in mappingForm.Mappings)
                {
                    SyncSafety.RememberProductMapping(mapping.Key, mapping.Value);
                }
            }
            return true;
        }

    }
}
