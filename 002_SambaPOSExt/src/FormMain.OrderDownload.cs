/*
 * Fetches the restaurant's newest online orders by POSTing a JSON query with an Authorization
 * header, saves the raw reply to cloud.txt, and lists each order's id, creation time, customer and
 * first dish in listViewOrders, colouring ids held in needs-attention.txt. The timer tick takes a
 * sync marker and hands the queue limit to BWCloudDownload; DownloadCloudSnapshot fetches without
 * touching controls, and ApplyCloudOrders puts a list on screen and in CloudOrders.
 * ProcessDownloadedOrders then sends each non-dine-in listed order through GetExecuted with one
 * token and one product list, while QueueDineInOrders matches dine-in orders to table entities and
 * queues them. The operatorMappingActive flag makes the tick, apply and process steps return at
 * once. Static helpers turn prices into GraphQL number text and portion lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using Microsoft.VisualBasic;
using RestSharp;
using System.Resources;
using System.Timers;
using System.Media;
using System.Drawing.Printing;
using System.Runtime.Serialization.Json;
using System.Security.Policy;
using System.IO.Ports;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.Newtonsoft;
using GraphQL;

namespace SambaPOSExt
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Returns true when the category contains "product" anywhere, ignoring case, or is exactly
        /// "menu-match-ambiguous"; for example "Product-Missing" gives true and "customer" gives
        /// false.
        /// </summary>
        static bool IsProductMappingCategory(string category)
        {
            // Null, empty or whitespace categories are never product mapping categories.
            if (string.IsNullOrWhiteSpace(category))
            {
                return false;
            }

            return category.IndexOf("product", StringComparison.OrdinalIgnoreCase) >= 0
                   || string.Equals(category, "menu-match-ambiguous", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Manual run over the orders the operator selected, using one token for all of them.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            Logger("Process selected orders.");

            string tokenn = GetToken();
            // Without a token nothing is processed, so no selected order is partly handled.
            if (string.IsNullOrWhiteSpace(tokenn))
            {
                Logger("Selected orders were not started because the token is unavailable.");
                return;
            }
            // ToList copies the selected ids first, so the loop keeps a fixed set even if DoEvents
            // below lets the selection change.
            foreach (string item in listViewOrders.SelectedItems.Cast<ListViewItem>().Select(item => item.Text).ToList())
            {
                // An id listed in needs-attention.txt is left out of a multi-order run; the log
                // tells the operator how to retry it on its own.
                if (SyncSafety.IsNeedsAttention(Application.StartupPath + "\\needs-attention.txt", item))
                {
                    Logger("A held order was skipped. Select it alone and use Map & Retry.");
                    continue;
                }
                // For each id the retry preparation, the selection step and the execution run in
                // that order, all with the token fetched above.
                PrepareManualRetry(item);
                GetSelected(item);
                GetExecuted(item, tokenn);
                // Lets the form repaint and handle input between orders, so other UI events can
                // run in the middle of the loop.
                Application.DoEvents();
            }
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Both exit paths go through StopSyncAndClose.
            StopSyncAndClose();
        }

        private void buttonExit_Click(object sender, EventArgs e)
        {
            StopSyncAndClose();
        }

        /// <summary>
        /// Asks for at most 20 orders and returns the reply's items array as a list; a WebException
        /// makes the result null instead of throwing.
        /// </summary>
        private List<OrderClass> GetCloudProducts()
        {
            try
            {
                using (var w = new WebClient())
                {
                    var httpWebRequest = (HttpWebRequest)WebRequest.Create(OrdersUrl());
                    httpWebRequest.ContentType = "application/json";
                    // The "Restaurant API" registry value is sent as the Authorization header
                    // exactly as stored, with no scheme added.
                    String RestaurantApi = LoadRegitry("CloudSync", "1.0", "Restaurant API");
                    httpWebRequest.Headers.Add("Authorization", RestaurantApi);
                    httpWebRequest.Method = "POST";
                    using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                    {
                        String RestaurantId = LoadRegitry("CloudSync", "1.0", "Restaurant ID");
                        // Requests page 1 of at most 20 orders sorted by created descending, so
                        // the newest orders come first.
                        string json = @"{""restaurant_id"": """ + RestaurantId + @""",""limit"": 20,""page"": 1,""sort"": { ""created"": -1 }}";
                        streamWriter.Write(json);
                    }

                    using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        var result = streamReader.ReadToEnd();

                        // Each call overwrites cloud.txt with the raw reply.
                        System.IO.File.WriteAllText(System.Windows.Forms.Application.StartupPath + "\\cloud.txt", result);

                        JObject jOrder = JObject.Parse(result);
                        var Order = jOrder.SelectToken("items");
                        return Order.ToObject<OrderClass[]>().ToList();
                    }


                }
            }
            catch (WebException e)
            {
                return null;
            }
        }

        /// <summary>
        /// Fetches orders with the limit from comboBoxMaxQueue and fills the list; a call from
        /// another thread is re-run on the UI thread through Invoke, which waits for it to finish.
        /// </summary>
        private void DownloadCloud()
        {
            if (InvokeRequired)
            {
                var del = new DeleDownloadCloud(DownloadCloud);
                Invoke(del);
                return;
            }


            // The timer is disabled before the request, and no path in this method enables it
            // again.
            timer.Enabled = false;
            	Logger("Downloading orders on cloud");
            String RestaurantId = LoadRegitry("CloudSync", "1.0", "Restaurant ID");
            // The combo text is pasted as a JSON number, so it has to be plain digits for the body
            // to parse on the server.
            var cmd = @"{""restaurant_id"": """ + RestaurantId + @""",""limit"": " + comboBoxMaxQueue.Text + @",""page"": 1,""sort"": { ""created"": -1 }}";
            String RestaurantApi = LoadRegitry("CloudSync", "1.0", "Restaurant API");
            try
            {
                using (var w = new WebClient())
                {
                    var httpWebRequest = (HttpWebRequest)WebRequest.Create(OrdersUrl());
                    httpWebRequest.ContentType = "application/json";
                    httpWebRequest.Headers.Add("Authorization", RestaurantApi);
                    httpWebRequest.Method = "POST";

                    // Set the read/write timeout to 10 seconds (in milliseconds)
                    httpWebRequest.ReadWriteTimeout = 10000;
                    using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                    {

                        // The exact body is written to api.json before it is sent.
                        System.IO.File.WriteAllText(System.Windows.Forms.Application.StartupPath + "\\api.json", cmd);

                        

                        streamWriter.Write(cmd);
                    }
                    



                    using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        var result = streamReader.ReadToEnd();
                        // Only the exact text "prices":{} or "prices":"" with no space after the
                        // colon is rewritten to the string "0"; for example "prices": {} with a
                        // space stays as it is.
                        result = result.Replace("\"prices\":{}", "\"prices\": \"0\"");
                        result = result.Replace("\"prices\":\"\"", "\"prices\": \"0\"");
                       

                        // The normalised reply replaces cloud.txt, which DownloadCloud(true) reads
                        // back on its fast path.
                        System.IO.File.WriteAllText(System.Windows.Forms.Application.StartupPath + "\\cloud.txt", result);
                        try
                        {
                            JObject jOrder = JObject.Parse(result);

                            if (result == "")
                                return;

                            if (jOrder == null)
                                return;

                            var Order = jOrder.SelectToken("items");
                            if (Order == null)
                                return;

                            var Order1 = Order.ToObject<OrderClass[]>();
                            if (Order1 == null)
                                return;
                            CloudOrders = Order1.ToList();

                            if (CloudOrders == null)
                                return;
                            // The list is cleared only after the items array has deserialised, so
                            // a failed parse leaves the previous rows on screen.
                            listViewOrders.Items.Clear();
                            int iONum = 0;
                            foreach (OrderClass Cloud in CloudOrders)
                            {
                                ListViewItem li = new ListViewItem(Cloud._id);
                                // created is Unix time in milliseconds; DateTime of the offset
                                // gives the UTC clock time, so 0 shows as 01-01-1970 00:00
                                // whatever the local time zone.
                                DateTime Cloudd = DateTimeOffset.FromUnixTimeMilliseconds(Cloud.created).DateTime;
                                li.SubItems.Add(Cloudd.ToString("dd-MM-yyyy HH:mm"));
                                // An order with no customer or no dishes shows those columns blank.
                                li.SubItems.Add(Cloud.customer == null ? string.Empty : Cloud.customer.name);
                                li.SubItems.Add(Cloud.dishes == null || Cloud.dishes.Count == 0 ? string.Empty : Cloud.dishes[0].name);
                                listViewOrders.Items.Add(li);
                                if (SyncSafety.IsNeedsAttention(Application.StartupPath + "\\needs-attention.txt", Cloud._id))
                                {
                                    SetNeedsAttentionAppearance(Cloud._id, true);
                                }

                                iONum++;

                                // The limit is read on every row; with "20" at most 20 rows are
                                // added, and text that is not a number throws FormatException into
                                // the catch below after the first row.
                                if (iONum >= Convert.ToInt32(comboBoxMaxQueue.Text))
                                    break;

                                Application.DoEvents();


                            }
                        }
                        catch (Exception ex)
                        {
                            // Rows added before the failure stay in the list; only the exception
                            // type name is logged.
                            Logger("Order list was only partly filled (" + ex.GetType().Name + ").");
                        }
                    }
                }
                Logger("Downloading orders DONE");
            }
            catch (WebException e)
            {
                // Network failures, timeouts included, are logged with their WebException status
                // and do not reach the caller.
                Logger("Downloading orders failed (" + e.Status + ").");
            }

        }

        /// <summary>
        /// Same download as DownloadCloud(), but a call from another thread is posted with
        /// BeginInvoke and returns without waiting; with loaded true the list is first filled from
        /// the saved cloud.txt before the network request runs.
        /// </summary>
        private void DownloadCloud(bool loaded)
        {
            if (InvokeRequired)
            {
                this.BeginInvoke(new Action(() => DownloadCloud(loaded)));
                return;
            }
            if (loaded == true)
            {
                int iONum = 0;

                // Reads the previous reply so the list has rows before the new request answers;
                // this first pass does not mark held orders.
                var result = File.ReadAllText(System.Windows.Forms.Application.StartupPath + "\\cloud.txt");
                result = result.Replace("\"prices\":{}", "\"prices\": \"0\"");
                result = result.Replace("\"prices\":\"\"", "\"prices\": \"0\"");

                // The file is written back with the same prices rewriting applied to the network
                // reply.
                System.IO.File.WriteAllText(System.Windows.Forms.Application.StartupPath + "\\cloud.txt", result);
                try
                {
                    JObject jOrder = JObject.Parse(result);

                    if (result == "")
                        return;

                    if (jOrder == null)
                        return;

                    var Order = jOrder.SelectToken("items");
                    if (Order == null)
                        return;

                    var Order1 = Order.ToObject<OrderClass[]>();
                    if (Order1 == null)
                        return;
                    CloudOrders = Order1.ToList();

                    if (CloudOrders == null)
                        return;
                    listViewOrders.Items.Clear();
                    foreach (OrderClass Cloud in CloudOrders)
                    {
                        ListViewItem li = new ListViewItem(Cloud._id);
                        DateTime Cloudd = DateTimeOffset.FromUnixTimeMilliseconds(Cloud.created).DateTime;
                        li.SubItems.Add(Cloudd.ToString("dd-MM-yyyy HH:mm"));
                        li.SubItems.Add(Cloud.customer == null ? string.Empty : Cloud.customer.name);
                        li.SubItems.Add(Cloud.dishes == null || Cloud.dishes.Count == 0 ? string.Empty : Cloud.dishes[0].name);
                        listViewOrders.Items.Add(li);

                        iONum++;

                        // The cached pass obeys the same row limit from comboBoxMaxQueue as the
                        // live pass.
                        if (iONum >= Convert.ToInt32(comboBoxMaxQueue.Text))
                            break;

                        Application.DoEvents();


                    }
                }
                catch (Exception ex)
                {
                    Logger("Order list was only partly filled (" + ex.GetType().Name + ").");
                }

                // Lets the cached rows paint before the blocking network call below.
                Application.DoEvents();
            }

            // From here the method repeats the live download, and its rows replace the cached ones
            // on success.
            timer.Enabled = false;
            	Logger("Downloading orders on cloud");
            String RestaurantId = LoadRegitry("CloudSync", "1.0", "Restaurant ID");
            var cmd = @"{""restaurant_id"": """ + RestaurantId + @""",""limit"": " + comboBoxMaxQueue.Text + @",""page"": 1,""sort"": { ""created"": -1 }}";
            String RestaurantApi = LoadRegitry("CloudSync", "1.0", "Restaurant API");
            try
            {
                using (var w = new WebClient())
                {
                    var httpWebRequest = (HttpWebRequest)WebRequest.Create(OrdersUrl());
                    httpWebRequest.ContentType = "application/json";
                    httpWebRequest.Headers.Add("Authorization", RestaurantApi);
                    httpWebRequest.Method = "POST";

                    // Set the read/write timeout to 10 seconds (in milliseconds)
                    httpWebRequest.ReadWriteTimeout = 10000;
                    using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                    {

                       System.IO.File.WriteAllText(System.Windows.Forms.Application.StartupPath + "\\api.json", cmd);

                        streamWriter.Write(cmd);
                    }




                    using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        var result = streamReader.ReadToEnd();
                        result = result.Replace("\"prices\":{}", "\"prices\": \"0\"");
                        result = result.Replace("\"prices\":\"\"", "\"prices\": \"0\"");

                       

                        // The fresh reply replaces the cached one in cloud.txt.
                        System.IO.File.WriteAllText(System.Windows.Forms.Application.StartupPath + "\\cloud.txt", result);
                        try
                        {
                            JObject jOrder = JObject.Parse(result);

                            if (result == "")
                                return;

                            if (jOrder == null)
                                return;

                            var Order = jOrder.SelectToken("items");
                            if (Order == null)
                                return;

                            var Order1 = Order.ToObject<OrderClass[]>();
                            if (Order1 == null)
                                return;
                            CloudOrders = Order1.ToList();

                            if (CloudOrders == null)
                                return;
                            listViewOrders.Items.Clear();
                            int iONum = 0;
                            foreach (OrderClass Cloud in CloudOrders)
                            {
                                ListViewItem li = new ListViewItem(Cloud._id);
                                DateTime Cloudd = DateTimeOffset.FromUnixTimeMilliseconds(Cloud.created).DateTime;
                                li.SubItems.Add(Cloudd.ToString("dd-MM-yyyy HH:mm"));
                                li.SubItems.Add(Cloud.customer == null ? string.Empty : Cloud.customer.name);
                                li.SubItems.Add(Cloud.dishes == null || Cloud.dishes.Count == 0 ? string.Empty : Cloud.dishes[0].name);
                                listViewOrders.Items.Add(li);
                                if (SyncSafety.IsNeedsAttention(Application.StartupPath + "\\needs-attention.txt", Cloud._id))
                                {
                                    SetNeedsAttentionAppearance(Cloud._id, true);
                                }

                                iONum++;

                                if (iONum >= Convert.ToInt32(comboBoxMaxQueue.Text))
                                    break;

                                Application.DoEvents();


                            }
                        }
                        catch (Exception ex)
                        {
                            Logger("Order list was only partly filled (" + ex.GetType().Name + ").");
                        }
                        Application.DoEvents();
                    }
                }
                Logger("Downloading orders DONE");
            }
            catch (WebException e)
            {
                Logger("Downloading orders failed (" + e.Status + ").");
            }

        }

        /// <summary>
        /// Token cached across sync cycles; ProcessDownloadedOrders calls GetToken only when it
        /// holds an empty string.
        /// </summary>
        public string Token { get; set; }

        private void downloadOrdersToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The menu runs the same tick as the timer, and only when Licensed.
            if (Licensed) timer1_Tick(sender, e);
        }
 
        private void uploadToSambaPOSToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // In embedded mode with a suite session, settings open in the host instead of the
            // local dialog.
            if (Program.IsEmbeddedMode && OfflineActivation.HasSuitSession())
            {
                OpenUnifiedSettingsFromHost();
                return;
            }

            // The timer state is saved before sync is stopped, so a refused or invalid edit can
            // restore it.
            bool syncWasEnabled = timer1.Enabled;
            // CancelAsync only asks BWProcess to stop; it does not wait for the worker to finish.
            BWProcess.CancelAsync();
            timer1.Enabled = false;
            timerMerge.Enabled = false;
            // When settings access is refused, timer1 goes back to its previous state and the
            // merge timer is recomputed, with no settings dialog shown.
            if (!OfflineActivation.EnsureSettingsAccess(this))
            {
                timer1.Enabled = syncWasEnabled;
                RefreshMergeTimerState();
                return;
            }
            using (FormSetting fSetting = new FormSetting())
            {
                fSetting.ShowDialog(this);
            }
            // Settings take effect after the dialog closes, whatever button closed it.
            ApplySettingsAfterEdit(syncWasEnabled);
        }

        private void ApplySettingsAfterEdit(bool syncWasEnabled)
        {
            // Saved times may have been filtered by the combo-box DropDownList; normalize text back to that list.
            String pickupPrepringTime = LoadRegitry("CloudSync", "1.0", "Pickup Preparing Time");
            // A saved value missing from the combo items falls back to "20"; for example a stored
            // "25" not in the list shows "20".
            comboBoxPickupPrepringTime.Text = comboBoxPickupPrepringTime.Items.Contains(pickupPrepringTime) ? pickupPrepringTime : "20";
            String deliveryPrepringTime = LoadRegitry("CloudSync", "1.0", "Delivery Preparing Time");
            comboBoxDeliveryPrepringTime.Text = comboBoxDeliveryPrepringTime.Items.Contains(deliveryPrepringTime) ? deliveryPrepringTime : "20";
            String maxProcessingItem = LoadRegitry("CloudSync", "1.0", "Max Processing Item");
            comboBoxMaxQueue.Text = comboBoxMaxQueue.Items.Contains(maxProcessingItem) ? maxProcessingItem : "20";

            // Accepts 20 to 2147483 seconds; the upper bound keeps the millisecond value inside
            // int, since 2147483 * 1000 = 2147483000 is below 2147483647.
            if (int.TryParse(LoadRegitry("CloudSync", "1.0", "Sync Duration"), out int syncInterval)
                && syncInterval >= 20 && syncInterval <= 2147483)
            {
                // For example "60" gives an interval of 60000 ms.
                timer1.Interval = syncInterval * 1000;
                // A valid interval turns the timer on whenever Licensed, even if it was off before
                // the edit.
                timer1.Enabled = Licensed;
                return;
            }

            // An invalid value keeps the previous interval.
            timer1.Enabled = syncWasEnabled;
            MessageBox.Show(this, "Sync Duration is invalid. Enter a whole number of at least 20 seconds in SambaPOS Settings. The previous sync interval remains in use.", "Invalid sync duration", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private bool ReviewService()
        {
            // Returns true on every call.
            return true;
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // While the operator is mapping, the tick does nothing and leaves timer1 as it is.
            if (operatorMappingActive)
            {
                return;
            }

            intServiceChek++;
            // timer1 is switched off first so no new tick starts while this one works; every early
            // exit below enables it again only if Licensed.
            timer1.Enabled = false;

            if (BWCloudDownload.IsBusy)
            {
                Logger("Cloud download is already running.");
                timer1.Enabled = Licensed;
                return;
            }

            // A marker that ClearStaleLock judges stale against the current time is removed first,
            // so it cannot make TryAcquireLock below fail.
            if (SyncSafety.ClearStaleLock(running_, DateTime.Now))
            {
                Logger("A stale sync marker was cleared.");
            }

            // syncMarkerToken keeps the token of the acquired marker so that the same marker can
            // be released later.
            if (!SyncSafety.TryAcquireLock(running_, "sync", out syncMarkerToken))
            {
                Logger("Order sync is already running.");
                timer1.Enabled = Licensed;
                return;
            }

            try
            {
                // The queue limit is passed as the worker argument, so the background thread does
                // not read the combo box.
                BWCloudDownload.RunWorkerAsync(comboBoxMaxQueue.Text);
            }
            catch (Exception ex)
            {
                Logger("Cloud download could not start (" + ex.GetType().Name + ").");
                // If the worker cannot start, the marker is released and the token cleared so the
                // next tick can take the marker again.
                SyncSafety.ReleaseLock(running_, syncMarkerToken);
                syncMarkerToken = null;
                timer1.Enabled = Licensed;
            }
        }

        internal const string DefaultOrdersUrl = @"https://api.cloudwaitress.com/v1/orders";

        /// <summary>
        /// The ordering website's orders address, from the "Orders URL" setting; blank means the
        /// website's own address.
        /// </summary>
        private string OrdersUrl()
        {
            // The setting is trimmed, so a value of only spaces also falls back to the default
            // address.
            var url = LoadRegitry("CloudSync", "1.0", "Orders URL").Trim();
            return url == "" ? DefaultOrdersUrl : url;
        }

        /// <summary>
        /// Performs the same POST as DownloadCloud without touching any control and without
        /// catching errors, so network and JSON exceptions reach the caller; a reply without items
        /// returns null.
        /// </summary>
        private List<OrderClass> DownloadCloudSnapshot(string maximumQueue)
        {
            string restaurantId = LoadRegitry("CloudSync", "1.0", "Restaurant ID");
            // maximumQueue is placed as the JSON limit number exactly as given.
            string command = @"{""restaurant_id"": """ + restaurantId + @""",""limit"": " + maximumQueue + @",""page"": 1,""sort"": { ""created"": -1 }}";
            string restaurantApi = LoadRegitry("CloudSync", "1.0", "Restaurant API");

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(OrdersUrl());
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Headers.Add("Authorization", restaurantApi);
            httpWebRequest.Method = "POST";
            httpWebRequest.ReadWriteTimeout = 10000;
            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                streamWriter.Write(command);
            }
            using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                string result = streamReader.ReadToEnd();
                result = result.Replace("\"prices\":{}", "\"prices\": \"0\"");
                result = result.Replace("\"prices\":\"\"", "\"prices\": \"0\"");
                // cloud.txt is refreshed here too, but api.json is not written.
                System.IO.File.WriteAllText(Application.StartupPath + "\\cloud.txt", result);
                var itemsToken = JObject.Parse(result).SelectToken("items");
                // The null-conditional calls turn a missing items token into a null list instead
                // of an exception.
                var items = itemsToken?.ToObject<OrderClass[]>();
                return items?.ToList();
            }
        }

        /// <summary>
        /// Shows a downloaded list: it stores it as CloudOrders, archives it, and rebuilds the
        /// rows; it does nothing while operator mapping is active.
        /// </summary>
        private void ApplyCloudOrders(List<OrderClass> orders)
        {
            if (operatorMappingActive)
            {
                return;
            }

            // CloudOrders is replaced even when orders is null, and the archive step runs before
            // the null check.
            CloudOrders = orders;
            if (dailyOrderArchive != null && !dailyOrderArchive.Archive(orders, DateTime.Now, out string archiveFailure))
            {
                // A failed archive is only logged; the list is still shown.
                Logger("Daily order archive was not updated: " + archiveFailure);
            }
            // The list is cleared before the null check, so a null download leaves it empty.
            listViewOrders.Items.Clear();
            if (orders == null)
            {
                return;
            }

            int displayLimit;
            // A limit that does not parse or is below 1 shows every order; for example "0" with 35
            // orders shows all 35, while "20" shows the first 20 in download order.
            if (!int.TryParse(comboBoxMaxQueue.Text, out displayLimit) || displayLimit < 1)
            {
                displayLimit = orders.Count;
            }

            foreach (OrderClass order in orders.Take(displayLimit))
            {
                ListViewItem item = new ListViewItem(order._id);
                DateTime createdAt = DateTimeOffset.FromUnixTimeMilliseconds(order.created).DateTime;
                item.SubItems.Add(createdAt.ToString("dd-MM-yyyy HH:mm"));
                item.SubItems.Add(order.customer == null ? string.Empty : order.customer.name);
                item.SubItems.Add(order.dishes == null || order.dishes.Count == 0 ? string.Empty : order.dishes[0].name);
                listViewOrders.Items.Add(item);
                if (SyncSafety.IsNeedsAttention(Application.StartupPath + "\\needs-attention.txt", order._id))
                {
                    SetNeedsAttentionAppearance(order._id, true);
                }
            }
        }

        /// <summary>
        /// True only for a non-null order whose config service is "dine_in" in any letter case,
        /// such as "DINE_IN"; a null order or config counts as not dine-in.
        /// </summary>
        private bool IsDineIn(OrderClass order)
        {
            return order != null
                   && order.config != null
                   && string.Equals(order.config.service, "dine_in", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Converts created milliseconds to a UTC DateTime; a value outside the range
        /// DateTimeOffset supports, or a null order, falls back to the current UTC time.
        /// </summary>
        private DateTime OrderCreatedUtc(OrderClass order)
        {
            try
            {
                DateTimeOffset created = DateTimeOffset.FromUnixTimeMilliseconds(order.created);
                return created.UtcDateTime;
            }
            catch
            {
                return DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Returns the POS table entity names, or an empty list when there is no token or the query
        /// has already been found unavailable.
        /// </summary>
        private List<string> QueryTableEntities(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return new List<string>();
            }
            if (tableEntityQueryUnavailable)
            {
                return new List<string>();
            }

            try
            {
                SambaRequestResult result = PostRequestDetailed(token, "query m{getEntities(entityType:\"Tables\"){name}}", false);
                // Any outcome other than success is treated like a reply with no data.
                JToken data = result.Outcome == SambaRequestOutcome.Success ? result.Data : null;
                if (data == null)
                {
                    // This flag stops later calls from querying again; nothing in this method
                    // clears it.
                    tableEntityQueryUnavailable = true;
                    Logger("SambaPOS does not expose getEntities(Tables); manual assignment is required.");
                    return new List<string>();
                }

                // Accepts three reply shapes: getEntities holding an array, getEntities holding an
                // items array, or a bare array; for example getEntities [{name:" T1
                // "},{name:"t1"}] gives just "T1", because names are trimmed and duplicates
                // removed ignoring case.
                JToken body = data.Type == JTokenType.Object ? (data["getEntities"] ?? data) : data;
                JToken entities = body.Type == JTokenType.Object && body["items"] != null ? body["items"] : body;
                return entities.Children().OfType<JObject>()
                    .Select(entity => (string)entity["name"])
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Select(name => name.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(2000)
                    .ToList();
            }
            catch (Exception ex)
            {
                // An exception does not set the unavailable flag, so the next call tries the query
                // again.
                Logger("SambaPOS table entity query is unsupported (" + ex.GetType().Name + "); manual assignment is required.");
                return new List<string>();
            }
        }

        private void QueueDineInOrders(List<OrderClass> orders, string token)
        {
            // Nothing is queued when there are no orders, no queue, the merge function is hidden,
            // or the queue reports it cannot operate.
            if (orders == null || dineInQueue == null || hideMergeFunction || !dineInQueue.IsOperational)
            {
                return;
            }

            // At most MaxPending dine-in orders are taken from one download, in download order.
            List<OrderClass> dineInOrders = orders.Where(IsDineIn).Take(DineInQueueState.MaxPending).ToList();
            if (dineInOrders.Count == 0)
            {
                return;
            }

            // Table names are queried once for the whole batch, and all orders in it share one
            // creation time.
            List<string> tableEntities = QueryTableEntities(token);
            DateTime createdUtc = DateTime.UtcNow;

            foreach (OrderClass order in dineInOrders)
            {
                // Orders without an id are skipped because the queue entry is keyed by it.
                if (string.IsNullOrWhiteSpace(order._id))
                {
                    continue;
                }

                JObject orderPayload = JObject.FromObject(order);
                // Size is measured as compact UTF-8 JSON; an oversized order is queued as needing
                // attention with only its _id kept as payload.
                if (Encoding.UTF8.GetByteCount(orderPayload.ToString(Newtonsoft.Json.Formatting.None)) > MaxDineInOrderPayloadBytes)
                {
                    dineInQueue.Enqueue(new DineInQueueItem
                    {
                        OrderId = order._id.Trim(),
                        RequestedTable = order.config == null ? string.Empty : order.config.table,
                        CreatedUtc = createdUtc,
                        Status = DineInQueueStatus.NeedsAttention,
                        FailureReason = "Order payload exceeds the 128 KB safety limit.",
                        OrderPayload = new JObject { ["_id"] = order._id }
                    });
                    Logger("Dine-in order " + order._id + " requires attention because its payload is unusually large.");
                    continue;
                }

                DineInQueueItem queued = new DineInQueueItem
                {
                    OrderId = order._id.Trim(),
                    RequestedTable = order.config == null ? string.Empty : order.config.table,
                    CreatedUtc = createdUtc,
                    Status = DineInQueueStatus.Pending,
                    OrderPayload = orderPayload
                };

                // The requested table is matched against the POS names and the aliases already
                // remembered by the queue.
                TableMatchResult match = TableMatcher.Resolve(
                    queued.RequestedTable,
                    tableEntities,
                    dineInQueue.SnapshotState().Aliases);
                // An exact match assigns the entity, groups by its normalised name, and remembers
                // the requested text as an alias for that entity.
                if (match.Kind == TableMatchKind.Exact)
                {
                    queued.AssignedTable = match.Entity;
                    queued.GroupKey = TableMatcher.Normalize(match.Entity);
                    TableMatcher.RememberAlias(
                        dineInQueue.SnapshotState().Aliases,
                        queued.RequestedTable,
                        match.Entity);
                }
                else if (tableEntityQueryUnavailable && !string.IsNullOrWhiteSpace(queued.RequestedTable))
                {
                    queued.AssignedTable = queued.RequestedTable.Trim();
                    queued.GroupKey = TableMatcher.ExactKey(queued.AssignedTable);
                    queued.Status = DineInQueueStatus.Pending;
                    queued.FailureReason = string.Empty;
                }
                else
                {
                    // Otherwise the order waits with the matcher's reason, as Ambiguous for an
                    // ambiguous match and as NeedsAttention for any other result.
                    queued.Status = match.Kind == TableMatchKind.Ambiguous
                        ? DineInQueueStatus.Ambiguous
                        : DineInQueueStatus.NeedsAttention;
                    queued.FailureReason = match.Reason;
                }

                // The alias is recorded and the log written only when Enqueue accepts the item.
                if (dineInQueue.Enqueue(queued))
                {
                    if (match.Kind == TableMatchKind.Exact)
                    {
                        dineInQueue.RememberTableAlias(queued.OrderId);
                    }
                    Logger("Dine-in order " + queued.OrderId + " entered the durable pending table queue.");
                }
            }
            // The pending table button is refreshed once after the whole batch.
            RefreshPendingTableButton();
        }

        /// <summary>
        /// Runs one sync pass over CloudOrders: dine-in orders go to the table queue, the rest are
        /// executed row by row from the list, and the dine-in queue is processed last.
        /// </summary>
        private void ProcessDownloadedOrders()
        {
            if (operatorMappingActive)
            {
                return;
            }

            Logger("Refreshing token");
            // The cached token is reused unless it is an empty string.
            string tokenn = Token != "" ? Token : GetToken();
            Token = tokenn;
            if (string.IsNullOrWhiteSpace(tokenn))
            {
                Logger("Order sync deferred because the token is unavailable.");
                return;
            }

            QueueDineInOrders(CloudOrders, tokenn);
            // A null CloudOrders counts as empty; with no non-dine-in orders the product query is
            // skipped and only the dine-in queue is processed.
            if ((CloudOrders == null ? new List<OrderClass>() : CloudOrders.Where(order => !IsDineIn(order)).ToList()).Count == 0)
            {
                ProcessDineInQueue(false, null, null);
                return;
            }

            // One product list serves every order in the batch; a null result defers the whole
            // cycle before any order is sent.
            batchSambaProducts = QueryProduct(tokenn, "");
            if (batchSambaProducts == null)
            {
                Logger("Product list could not be read; this sync cycle was deferred.");
                return;
            }
            try
            {
                // Works on a copy of the rows; each row is looked up in CloudOrders by id, and a
                // row with no matching order gives IsDineIn(null) false, so it is processed.
                foreach (ListViewItem listView in listViewOrders.Items.Cast<ListViewItem>().ToList())
                {
                    var cloudOrder = CloudOrders.FirstOrDefault(order => order._id == listView.Text);
                    if (!IsDineIn(cloudOrder))
                    {
                        // The row stays selected while GetExecuted runs, with DoEvents letting the
                        // highlight paint before and after.
                        listView.Selected = true;
                        Application.DoEvents();
                        GetExecuted(listView.Text, tokenn);
                        listView.Selected = false;
                        Application.DoEvents();
                    }
                }

                Logger("Order sync done.");
            }
            finally
            {
                // The finally clears the product list, refreshes the button and processes the
                // dine-in queue even if GetExecuted throws.
                batchSambaProducts = null;
                RefreshPendingTableButton();
                ProcessDineInQueue(false, null, null);
            }
        }

        /// <summary>
        /// Turns text into invariant-culture decimal text for a GraphQL literal; null counts as
        /// empty, and unparseable text gives "0" with valid false.
        /// </summary>
        static string GraphQlNumber(string value, out bool valid)
        {
            decimal decimalValue;
            valid = decimal.TryParse(value ?? string.Empty, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out decimalValue);
            // For example "1,234.5" gives "1234.5" because NumberStyles.Any allows group
            // separators, "12.50" keeps its scale as "12.50", and "abc" gives "0".
            return valid ? decimalValue.ToString(System.Globalization.CultureInfo.InvariantCulture) : "0";
        }

        /// <summary>
        /// dish.price is the line total; a POS product takes the price of one (12 for 3 gives 4).
        /// The line price is kept where the quantity is not a number above zero.
        /// </summary>
        static string UnitPrice(string linePrice, string quantity)
        {
            decimal price, count;
            // Both values parse with the invariant culture; "10" for quantity "3" gives
            // 3.3333333333333333333333333333 from decimal division, and an unparseable line price
            // is returned unchanged.
            return decimal.TryParse(linePrice, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out price)
                && decimal.TryParse(quantity, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out count) && count > 0
                ? (price / count).ToString(System.Globalization.CultureInfo.InvariantCulture) : linePrice;
        }

        /// <summary>
        /// Builds a GraphQL list literal of portions: Normal at unitPrice first, then each option
        /// whose trimmed name is among the configured portions, ignoring case.
        /// </summary>
        static string BuildOnlineProductPortions(DishClass dish, IEnumerable<string> configuredPortions, string unitPrice)
        {
            // mappedPortions limits which options are added, and addedPortions, which starts with
            // "Normal", drops repeats of an added name.
            HashSet<string> mappedPortions = new HashSet<string>(configuredPortions ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            HashSet<string> addedPortions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Normal" };
            // unitPrice is inserted without checks, so callers pass number text such as UnitPrice
            // output; field names are unquoted as GraphQL input objects allow.
            string portions = "[{name:\"Normal\",price:" + unitPrice + "}";
            if (dish != null && dish.option_sets != null)
            {
                foreach (OptionSetClass optionSet in dish.option_sets)
                {
                    if (optionSet == null || optionSet.options == null)
                    {
                        continue;
                    }

                    foreach (OptionClass option in optionSet.options)
                    {
                        if (option == null || string.IsNullOrWhiteSpace(option.name))
                        {
                            continue;
                        }

                        string portion = option.name.Trim();
                        // With configured {"Large"} and options Large 2.5, large 3 and Small 1,
                        // the result is [{name:"Normal",price:4},{name:"Large",price:2.5}] for
                        // unitPrice 4.
                        if (!mappedPortions.Contains(portion) || !addedPortions.Add(portion))
                        {
                            continue;
                        }

                        bool validPrice;
                        // An option price that does not parse is written as 0, so the literal
                        // always stays numeric.
                        string portionPrice = GraphQlNumber(option.price, out validPrice);
                        // The portion name is escaped before it goes inside the quoted GraphQL
                        // string.
                        portions += ",{name:\"" + SyncSafety.EscapeGraphQlString(portion)
                            + "\",price:" + (validPrice ? portionPrice : "0") + "}";
                    }
                }
            }

            return portions + "]";
        }
    }
}
