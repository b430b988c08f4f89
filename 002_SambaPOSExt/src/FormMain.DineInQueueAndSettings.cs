/*
 * Turns queued dine-in orders into SambaPOS tickets, one per table batch, and also holds the
 * cloud-download completion handler, a product query, Windows service helpers, an on-screen log
 * backed by an error file, and registry-backed settings handlers. ProcessDineInQueue snapshots the
 * queue, resolves tables, groups items by table and time window, then builds and posts one ticket
 * per group. It commits the created ticket ID to the queue before marking the batch merged,
 * running the table-color command and queuing print work. Each failure branch moves the group's
 * items to a queue state (deferred, needs attention, unmatched or creation uncertain), records an
 * order problem and moves on to the next group. Logger writes to the text box and passes entries
 * to StoreError, which keeps only error-like messages in a two-file rotation that ReadStoredErrors
 * reads back oldest first.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;

namespace SambaPOSExt
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Builds one order-problem record for a failed group, keyed by table and its order IDs
        /// sorted ordinally. For example, table "5" with orders "B" and "A" gives "Table 5 | A, B".
        /// When the outcome is uncertain, the reason gets a "VERIFY FIRST | " prefix so the
        /// operator checks SambaPOS before retrying. A null group gives an empty table name and no
        /// IDs.
        /// </summary>
        private void ShowDineInFailureAlert(DineInQueueGroup group, string reason, bool outcomeUncertain)
        {
            // Records nothing once the form is closing or disposed, or while
            // dineInFailureAlertsClosing is set.
            if (dineInFailureAlertsClosing || IsDisposed || Disposing) return;
            string table = group == null ? string.Empty : group.TableName ?? string.Empty;
            string alertReason = reason ?? string.Empty;
            string[] orderIds = group == null
                ? new string[0]
                : group.Items.Select(item => item.OrderId ?? string.Empty).OrderBy(id => id, StringComparer.Ordinal).ToArray();
            RecordOrderProblem("Table " + table + " | " + string.Join(", ", orderIds),
                (outcomeUncertain ? "VERIFY FIRST | " : string.Empty) + alertReason);
        }

        /// <summary>
        /// With force set, groups are sent without waiting for the batch window to pass.
        /// targetOrderId keeps only groups that contain that order, and onlyOrderIds limits both
        /// the pending snapshot and the grouping. Nothing runs while merging is hidden or the queue
        /// is missing or not operational.
        /// </summary>
        private void ProcessDineInQueue(bool force, string targetOrderId = null, string[] onlyOrderIds = null)
        {
            if (hideMergeFunction || dineInQueue == null || !dineInQueue.IsOperational) return;
            IDisposable operation;
            // A second caller returns at once instead of waiting. The finally block disposes the
            // operation handle, which frees the gate even on early returns.
            if (!dineInOperationGate.TryEnter(out operation)) return;
            try
            {
                List<DineInQueueItem> pendingSnapshot = dineInQueue.SnapshotPending();
                if (onlyOrderIds != null) pendingSnapshot = pendingSnapshot.Where(item => onlyOrderIds.Contains(item.OrderId)).ToList();
                if (pendingSnapshot.Count == 0) return;
                // Reuses the cached token and calls GetToken only when it is blank. The result is
                // cached back even when blank, so the next pass asks again.
                string token = string.IsNullOrWhiteSpace(Token) ? GetToken() : Token;
                Token = token;
                if (string.IsNullOrWhiteSpace(token))
                {
                    Logger("Dine-in batch is waiting because the SambaPOS token is unavailable.");
                    return;
                }

                // Only items with no assigned table and in Pending, Unmatched or Ambiguous state
                // are re-resolved, at most 1000 per pass. Table entities are queried only when at
                // least one such item exists.
                List<DineInQueueItem> resolutionItems = pendingSnapshot
                    .Where(candidate => (candidate.Status == DineInQueueStatus.Pending ||
                        candidate.Status == DineInQueueStatus.Unmatched ||
                        candidate.Status == DineInQueueStatus.Ambiguous) &&
                        string.IsNullOrWhiteSpace(candidate.AssignedTable))
                    .Take(1000).ToList();
                List<string> tableEntities = resolutionItems.Count == 0
                    ? new List<string>() : QueryTableEntities(token);
                foreach (DineInQueueItem item in resolutionItems)
                {
                    // When the table entity query is flagged unavailable, an item's requested
                    // table is taken as given, trimmed. Otherwise, and also when no table was
                    // requested, ResolveTable matches the item against the queried list.
                    if (tableEntityQueryUnavailable && !string.IsNullOrWhiteSpace(item.RequestedTable))
                        dineInQueue.AssignTable(item.OrderId, item.RequestedTable.Trim());
                    else dineInQueue.ResolveTable(item.OrderId, tableEntities);
                }
                // Grouping runs after resolution, so tables assigned just above are already part
                // of the groups.
                List<DineInQueueGroup> batches = dineInQueue.Groups(
                    dineInBatchWindowSeconds, DateTime.UtcNow, onlyOrderIds);
                if (!string.IsNullOrWhiteSpace(targetOrderId))
                    batches = batches.Where(group => group.Items.Any(item =>
                        string.Equals(item.OrderId, targetOrderId, StringComparison.Ordinal))).ToList();
                // At most 100 groups are handled per pass; the rest are left for a later call.
                foreach (DineInQueueGroup group in batches.Take(100))
                {
                    // A group is skipped if any item already has a print ticket, or if any item is
                    // outside Pending and Processing, so a group with one held item is never sent
                    // in part.
                    if (group.Items.Any(item => item.Print != null && item.Print.HasTicket)) continue;
                    if (group.Items.Any(item => item.Status != DineInQueueStatus.Pending
                        && item.Status != DineInQueueStatus.Processing)) continue;
                    // Without force, a group waits until its newest item is a full window old. For
                    // example, with a 10-second window and a newest item created at 12:00:05 UTC,
                    // the group is skipped until after 12:00:15.
                    if (!force && group.LastCreatedUtc.AddSeconds(dineInBatchWindowSeconds) > DateTime.UtcNow) continue;

                    // The whole group is marked Processing before the first SambaPOS call; each
                    // branch below then moves the items to their outcome state.
                    foreach (DineInQueueItem item in group.Items)
                        dineInQueue.MarkProcessing(item.OrderId);

                    // The product list is fetched again for each group. A null result means the
                    // query failed, and the group is gated as product-list-unavailable.
                    JToken products = QueryProduct(token, "");
                    string posTicket;
                    string compatibilityTicket;
                    string ticketGate = string.Empty;
                    // On success BuildDineInBatchTicket returns two ticket texts, the full one and
                    // a compatibility fallback. On failure, ticketGate names the blocker.
                    if (products == null || !BuildDineInBatchTicket(token, group, products,
                        out posTicket, out compatibilityTicket, out ticketGate))
                    {
                        string blocker = products == null ? "product-list-unavailable" : ticketGate;
                        if (string.Equals(blocker, "products-created-wait-for-sambapos", StringComparison.Ordinal))
                        {
                            // Recovery: a previous cycle created the missing menu products and then
                            // timed out, so immediately re-querying the product list still misses
                            // them. Defer every order back to pending so the next sync re-reads the
                            // product list once SambaPOS has had time to publish them, then rebuild
                            // this same ticket.
                            foreach (DineInQueueItem item in group.Items)
                                dineInQueue.DeferPending(item.OrderId,
                                    "Waiting for SambaPOS to publish newly created products.");
                            Logger("Dine-in batch deferred briefly so SambaPOS can publish newly created products.");
                            continue;
                        }
                        // Any other blocker holds every item for operator attention with a reason
                        // such as "combined-ticket-gated:product-list-unavailable".
                        foreach (DineInQueueItem item in group.Items)
                            dineInQueue.MarkNeedsAttention(item.OrderId, "combined-ticket-gated:" + blocker);
                        ShowDineInFailureAlert(group, "combined-ticket-gated:" + blocker, false);
                        continue;
                    }
                    // Posts the full ticket first; the ID taken from the response is validated
                    // further down.
                    SambaRequestResult createResult = PostRequestDetailed(token, posTicket, true);
                    string createdTicketId = SyncSafety.TicketId(createResult.Data);
                    // The closed-work-period check comes before the rejection retry, so a closed
                    // period never triggers the compatibility resend. The alert is left out when
                    // automaticClosedPeriodRetry is set, because the log line already says a retry
                    // is scheduled.
                    if (IsClosedWorkPeriodRejection(createResult))
                    {
                        foreach (DineInQueueItem item in group.Items)
                            dineInQueue.MarkNeedsAttention(item.OrderId,
                                "work-period-closed: Work Period Closed. Changes not saved.");
                        Logger("Dine-in ticket rejected because Work Period is closed; automatic retry runs every two minutes.");
                        if (!automaticClosedPeriodRetry)
                            ShowDineInFailureAlert(group,
                                "Work Period Closed. Changes not saved. Waiting for the next automatic retry after the Work Period is opened.",
                                false);
                        continue;
                    }
                    // Only an explicit structured rejection gets a second post, using the
                    // compatibility ticket. Any other failed outcome is never resent here, because
                    // a ticket may already exist.
                    if (createResult.Outcome == SambaRequestOutcome.StructuredRejected)
                    {
                        Logger("Full Dine-in ticket was explicitly rejected; retrying once with Normal portions and options preserved in notes.");
                        createResult = PostRequestDetailed(token, compatibilityTicket, true);
                        createdTicketId = SyncSafety.TicketId(createResult.Data);
                    }
                    if (createResult.Outcome == SambaRequestOutcome.StructuredRejected)
                    {
                        string residualDetail = string.IsNullOrWhiteSpace(createResult.ErrorMessage)
                            ? "SambaPOS explicitly rejected ticket creation." : createResult.ErrorMessage;
                        // If the rejection text mentions "table" or "entity" (case-insensitive),
                        // the items go to Unmatched, one of the states selected for table
                        // resolution above. Any other rejection goes to needs attention.
                        bool residualTableFailure = residualDetail.IndexOf("table", StringComparison.OrdinalIgnoreCase) >= 0
                            || residualDetail.IndexOf("entity", StringComparison.OrdinalIgnoreCase) >= 0;
                        foreach (DineInQueueItem item in group.Items)
                        {
                            if (residualTableFailure) dineInQueue.MarkUnmatched(
                                item.OrderId, "SambaPOS rejected table \"" + group.TableName +
                                "\": " + residualDetail);
                            else dineInQueue.MarkNeedsAttention(item.OrderId,
                                "SambaPOS rejected ticket creation: " + residualDetail);
                        }
                        Logger("Both full and compatibility Dine-in tickets were explicitly rejected; no print was attempted.");
                        ShowDineInFailureAlert(group, residualDetail, false);
                        continue;
                    }
                    // A non-success outcome, or a success without a positive integer ticket ID, is
                    // treated as a possible creation. Items are held in memory first, then a
                    // durable marker is written per order, so one failed write does not stop the
                    // others. Write failures are only logged, and the in-memory hold stays.
                    if (createResult.Outcome != SambaRequestOutcome.Success ||
                        !SyncSafety.TryNormalizePositiveIntegerId(createdTicketId, out createdTicketId))
                    {
                        foreach (DineInQueueItem item in group.Items)
                        {
                            dineInQueue.MarkCreationUncertainInMemory(item.OrderId,
                                "Ticket creation outcome is unknown. Verify SambaPOS before any retry.");
                            try { dineInQueue.RecordCreationUncertainDurably(new[] { item.OrderId }, createdTicketId); }
                            catch (Exception markerException) { Logger("Dine-in uncertain-ticket marker could not be saved (" + markerException.GetType().Name + "); memory remains fail-closed."); }
                        }
                        ShowDineInFailureAlert(group,
                            "Ticket creation outcome is unknown. Verify SambaPOS before any retry.", true);
                        continue;
                    }

                    string[] batchOrderIds = group.Items.Select(item => item.OrderId).ToArray();
                    bool mergeStateSaved = false;
                    string mergeStateError = null;
                    try
                    {
                        // Persist the already-created ticket first and keep the ID until all items
                        // advance. This closes the create-vs-crash duplicate window by making later
                        // saves resume from the existing ticket instead of build and create again.
                        if (!dineInQueue.SetCreatedTicketBatch(batchOrderIds, createdTicketId))
                            throw new IOException("Queue batch state did not accept the created ticket.");
                    }
                    catch (Exception stateSaveException)
                    {
                        // If the created ticket ID cannot be committed, a durable uncertain marker
                        // is attempted for the whole batch first. Each item is then marked
                        // uncertain in the queue; a failure there is only logged, and the durable
                        // marker decides.
                        try { dineInQueue.RecordCreationUncertainDurably(batchOrderIds, createdTicketId); }
                        catch (Exception markerException) { Logger("Dine-in uncertain-ticket marker could not be saved (" + markerException.GetType().Name + "); memory remains fail-closed."); }
                        Logger("Dine-in ticket " + createdTicketId + " was created, but its batch state could not be committed: " + stateSaveException.GetType().Name);
                        foreach (DineInQueueItem item in group.Items)
                        {
                            try { dineInQueue.MarkCreationUncertain(item.OrderId, "ticket-state-commit-failed:" + createdTicketId); }
                            catch (Exception memoryQueueException) { Logger("Dine-in uncertain-state memory update failed (" + memoryQueueException.GetType().Name + "); durable hold marker remains authoritative."); }
                        }
                        ShowDineInFailureAlert(group,
                            "Ticket " + createdTicketId + " may exist, but the local batch state could not be saved.", true);
                        continue;
                    }
                    try
                    {
                        // A false return and an exception both count as unsaved; the exception
                        // message is kept for the log line below.
                        mergeStateSaved = dineInQueue.CompleteMergedBatch(batchOrderIds, createdTicketId);
                    }
                    catch (Exception stateException)
                    {
                        mergeStateError = stateException.Message;
                    }
                    if (!mergeStateSaved)
                    {
                        // Each item falls back to needs attention, with the ticket ID in the
                        // reason. If that write throws too, its message is appended and the item
                        // is marked in memory only, so no branch leaves it in Processing.
                        foreach (DineInQueueItem item in group.Items)
                        {
                            try { dineInQueue.MarkNeedsAttention(item.OrderId, "created-ticket-merge-state-commit-failed:" + createdTicketId); }
                            catch (Exception queueException)
                            {
                                mergeStateError = string.IsNullOrWhiteSpace(mergeStateError) ? queueException.Message : mergeStateError + "; " + queueException.Message;
                                dineInQueue.MarkNeedsAttentionInMemory(item.OrderId, "created-ticket-merge-state-commit-failed:" + createdTicketId);
                            }
                        }
                        Logger("Dine-in ticket " + createdTicketId + " exists, but the local merge-complete state could not be saved. The existing ticket ID is retained and no new ticket will be created." + (string.IsNullOrWhiteSpace(mergeStateError) ? string.Empty : " " + mergeStateError));
                        ShowDineInFailureAlert(group, "Ticket " + createdTicketId + " exists, but local merge completion needs operator review. No ticket was recreated.", true);
                        continue;
                    }
                    // The table-color result only affects logging; nothing after this point posts
                    // the ticket again.
                    if (ExecuteDineInTableColorCommand(token, createdTicketId))
                        Logger("Dine-in ticket " + createdTicketId + " executed Cloud Dine-in New Orders.");
                    else Logger("Dine-in ticket " + createdTicketId + " exists, but the table-color command was not acknowledged. No addTicket retry will occur.");
                    // Do not queue a local Windows spooler job unless a printer job is enabled.
                    if (DineInPrinterJobs().Count == 0)
                    {
                        Logger("Dine-in merge completed for ticket " + createdTicketId + "; no print destination is enabled. No print was queued and paper output is not implied.");
                        continue;
                    }
                    string receiptStatus;
                    // A queuing failure is reported with the ticket ID attached. The merge stays
                    // complete, so any reprint has to start from the existing ticket.
                    if (!QueueDineInBatchTicket(group, createdTicketId, batchOrderIds, out receiptStatus))
                    {
                        Logger("Dine-in merge remains complete for existing ticket " + createdTicketId + "; print work was not queued: " + receiptStatus);
                        ReportPrintFailure("Dine-in ticket " + createdTicketId,
                            "Ticket " + createdTicketId + " exists and remains merged, but a printer job could not be queued: " +
                            receiptStatus + ". Verify the existing ticket before manual reprint.", createdTicketId, false);
                    }
                }
                // Runs once after all groups. Early returns for an empty snapshot or a missing
                // token skip it.
                RefreshPendingTableButton();
            }
            finally
            {
                operation.Dispose();
            }
        }

        /// <summary>
        /// Orders are applied only when the worker finished without error, returned a
        /// List&lt;OrderClass&gt;, and problem-food mapping is closed. The finally block releases
        /// the sync lock and clears the marker token on every path. It resets the timer to the
        /// license state only while the form is alive and mapping is closed; otherwise the timer is
        /// left unchanged.
        /// </summary>
        private void BWCloudDownload_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null) { Logger("Cloud download failed (" + e.Error.GetType().Name + ")."); return; }
                List<OrderClass> orderlist = e.Result as List<OrderClass>;
                if (orderlist == null)
                {
                    Logger("Cloud download returned no usable order list; existing orders were not processed.");
                    return;
                }
                // The downloaded list is discarded here, not stored, while mapping is open.
                if (operatorMappingActive) { Logger("Downloaded orders were deferred while problem-food mapping is open."); return; }
                ApplyCloudOrders(orderlist);
                Logger("Downloading orders DONE");
                // Orders are applied to local state before ProcessDownloadedOrders runs on them.
                ProcessDownloadedOrders();
            }
            catch (Exception exception) { Logger("Order sync failed (" + exception.GetType().Name + ")."); }
            finally
            {
                SyncSafety.ReleaseLock(running_, syncMarkerToken);
                syncMarkerToken = null;
                if (!IsDisposed && !operatorMappingActive) timer1.Enabled = Licensed;
            }
        }

        /// <summary>
        /// Resets the last-query fields before the request, so a failed request leaves the success
        /// flag false and the name list empty. On success, names are trimmed, blanks are dropped
        /// and duplicates are removed case-insensitively, keeping the first. For example, " Pho "
        /// and "pho" give one entry, "Pho".
        /// </summary>
        private JToken QueryProduct(string token, string product)
        {
            lastSambaProductQueryUtc = DateTime.UtcNow;
            lastSambaProductQuerySucceeded = false;
            lastSambaProductNames.Clear();
            // The name filter is escaped before it goes into the GraphQL string literal; null is
            // sent as an empty filter.
            string mutation = "query m{getProducts(name: \"" + SyncSafety.EscapeGraphQlString(product ?? string.Empty) + "\") {id name groupCode}}";
            JToken res = PostRequest(token, mutation, "products.xt");
            if (res == null) return null;
            lastSambaProductNames.AddRange(res.Children()
                .Select(item => (string)item["name"]).Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase));
            lastSambaProductQuerySucceeded = true;
            return res;
        }

        /// <summary>
        /// Starts the service only from Stopped, then waits up to 10 seconds for Running. Any other
        /// starting state just reports whether it is Running now. A missing service, a failed start
        /// or a timeout all return false.
        /// </summary>
        public bool startService(string ServiceName)
        {
            try
            {
                using (ServiceController service = new ServiceController(ServiceName))
                {
                    if (service.Status == ServiceControllerStatus.Stopped)
                    {
                        service.Start();
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                    }
                    return service.Status == ServiceControllerStatus.Running;
                }
            }
            catch (InvalidOperationException) { return false; }
            catch (System.ServiceProcess.TimeoutException) { return false; }
        }

        /// <summary>
        /// Returns false when the service cannot be found or queried (InvalidOperationException).
        /// </summary>
        public bool ServiceIsRunning(string ServiceName)
        {
            try
			{
                using (ServiceController service = new ServiceController(ServiceName))
                {
                    return service.Status == ServiceControllerStatus.Running;
                }
            }
            catch (InvalidOperationException) { return false; }
        }

        /// <summary>
        /// Matches service names case-insensitively. The finally block disposes every controller,
        /// even when a match returns early.
        /// </summary>
        public bool ServiceExists(string ServiceName)
        {
            ServiceController[] controllers = ServiceController.GetServices();
            try { return controllers.Any(serviceController => serviceController.ServiceName.Equals(ServiceName, StringComparison.OrdinalIgnoreCase)); }
            finally { foreach (ServiceController controller in controllers) controller.Dispose(); }
        }

        /// <summary>
        /// Prepends the new entry so the newest line stays on top, and clears the box when the
        /// local date changes. Old text is cut from its end so the total fits MaxLogCharacters. For
        /// example, with a 1000-character limit and a 40-character entry, the first 960 characters
        /// of old text remain. An entry longer than the limit drops all old text but is kept whole.
        /// </summary>
        private void Logger(string message)
        {
            if (printLogDay != DateTime.Now.Date) { textBoxLog.Clear(); printLogDay = DateTime.Now.Date; }
            string entry = DateTime.Now.ToLongTimeString() + "\t: " + message + "\r\n";
            int remaining = Math.Max(0, MaxLogCharacters - entry.Length);
            string trimmed = textBoxLog.Text;
            if (trimmed.Length > remaining) trimmed = trimmed.Substring(0, remaining);
            textBoxLog.Text = entry + trimmed;
            StoreError(entry, message);
        }

        /// <summary>
        /// Case-insensitive substring test. For example, "Manual product sync could not create: X"
        /// matches "could not", while "Downloading orders DONE" matches nothing and is not stored.
        /// </summary>
        private static bool IsErrorMessage(string message)
        {
            string m = (message ?? string.Empty).ToLowerInvariant();
            return m.Contains("error") || m.Contains("failed") || m.Contains("failure") ||
                m.Contains("rejected") || m.Contains("unknown") || m.Contains("could not") ||
                m.Contains("cannot") || m.Contains("unavailable") || m.Contains("invalid") ||
                m.Contains("missing") || m.Contains("blocked") || m.Contains("needs attention") ||
                m.Contains("requires attention") || m.Contains("corrupt") || m.Contains("conflict") ||
                m.Contains("unsupported");
        }

        // Only actionable failures are retained locally for service diagnostics.  This
        // deliberately does not store the full UI log, full SambaPOS/cloud payloads, or a
        // second order database.  Two daily files bound the plain-text sensitive data period.
        private static string ErrorLogPath
        {
            // The rotated copy uses this same path with ".previous" appended.
            get { return Path.Combine(Application.StartupPath, "sync-errors.log"); }
        }

        /// <summary>
        /// Runs DeleteOldError on both files before each write. When the current file has reached
        /// MaxErrorLogBytes, the old ".previous" file is deleted, the current file is renamed to
        /// take its place, and writing starts a new file. Entries are written as UTF-8 without a
        /// byte-order mark. I/O and access errors are swallowed.
        /// </summary>
        private static void StoreError(string entry, string message)
        {
            if (!IsErrorMessage(message)) return;
            try
            {
                string path = ErrorLogPath;
                DailyPrintReport.DeleteOldError(path, DateTime.Now);
                DailyPrintReport.DeleteOldError(path + ".previous", DateTime.Now);
                // Simple two-file rotation strictly bounds the number of sensitive
                // plain-text files on disk.
                if (File.Exists(path) && new FileInfo(path).Length >= MaxErrorLogBytes)
                {
                    string previous = path + ".previous";
                    if (File.Exists(previous)) File.Delete(previous);
                    File.Move(path, previous);
                }
                File.AppendAllText(path, entry, new UTF8Encoding(false));
            }
            catch (IOException) { /* Diagnostics cannot affect the sync application. */ }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Reads ".previous" before the current file so the output runs from oldest to newest.
        /// Unreadable files are skipped, and a placeholder line is returned when nothing was read.
        /// </summary>
        private static string ReadStoredErrors()
        {
            StringBuilder output = new StringBuilder();
            foreach (string path in new[] { ErrorLogPath + ".previous", ErrorLogPath })
            {
                try { if (File.Exists(path)) output.Append(File.ReadAllText(path)); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return output.Length == 0 ? "No stored Pickup, Delivery, or Dine-in errors." + Environment.NewLine : output.ToString();
        }

        /// <summary>
        /// Cutting from the end keeps the start of the text, which holds the newest entries because
        /// Logger prepends.
        /// </summary>
        private void textBoxLog_TextChanged(object sender, EventArgs e) { if (textBoxLog.Text.Length > MaxLogCharacters) textBoxLog.Text = textBoxLog.Text.Substring(0, MaxLogCharacters); }

        private void fileToolStripMenuItem_Click(object sender, EventArgs e)
        {

		}

        /// <summary>
        /// The toggle is decided by the button caption: any text other than "Disable AutoSync"
        /// counts as sync off, so a click turns it on. "Sync Active" is stored as the string "True"
        /// or "False".
        /// </summary>
        private void button1_Click_1(object sender, EventArgs e)
        {
            if (button1.Text != "Disable AutoSync")
            {
                button1.Text = "Disable AutoSync";
                timer1.Enabled = true;
                SaveRegitry("CloudSync", "1.0", "Sync Active", "True");
            }
            else
            {
                SaveRegitry("CloudSync", "1.0", "Sync Active", "False");
                timer1.Enabled = false;
                button1.Text = "Enable Auto Sync";
            }
        }

        private string GetTerminal(string token, string terminal, string ticket, string department, string user)
        {
            string mutation = "mutation m{registerTerminal( " +
            "ticketType: \"" + ticket + "\", " +
            "terminal: \"" + terminal + "\", " +
            "department: \"" + department + "\", " +
            "user: \"" + user + "\")" +
            "}";

            return "";
        }

        internal static void SaveRegitry(string appName, string version, string key_, string value_)
        {
            // Settings go to the 32-bit view of HKLM\Software\CloudSync\<version>. Writing under
            // LocalMachine needs enough rights on that key. Every key opened here is disposed.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey root = baseKey.OpenSubKey("Software", true))
            {
                // CreateSubKey opens the key if it exists or creates it. The returned handle is
                // disposed at once, and the key is reopened writable on the next line.
                root.CreateSubKey(appName).Dispose();
                using (RegistryKey app = root.OpenSubKey(appName, true))
                {
                    app.CreateSubKey(version).Dispose();
                    using (RegistryKey ver = app.OpenSubKey(version, true))
                        ver.SetValue(key_, value_);
                }
            }
        }

        /// <summary>
        /// Creates SambaPOS products for cloud dishes that have no exact match in the menu group
        /// from textBoxMenuName, and only runs when both the product list and the cloud orders are
        /// available. Only a success that carries an ID counts as created. The new name is then
        /// passed to RememberProductName with the product list.
        /// </summary>
        private void buttonSyncProduct_Click(object sender, EventArgs e)
        {
            string token = GetToken();
            JToken product = QueryProduct(token, "");
            if (product == null) { Logger("Manual product sync deferred because the Samba product list is unavailable."); return; }

            List<SambaPOSExt.OrderClass> pickupOrder = GetCloudProducts();
            if (pickupOrder == null) { Logger("Manual product sync deferred because the website orders are unavailable."); return; }
            foreach (var order in pickupOrder)
            {
                foreach (var dish in order.dishes)
                {
                    bool exactMatch;
                    bool invalidName;
                    string productName = SyncSafety.ResolveProductName(product, dish.name, textBoxMenuName.Text, out exactMatch, out invalidName);
                    if (string.IsNullOrWhiteSpace(productName) || invalidName) { Logger("Manual product sync skipped an invalid product name."); continue; }
                    if (exactMatch) { Logger("Manual product sync reused: " + productName); continue; }
                    // New products get a single "Normal" portion priced by UnitPrice from the
                    // dish's price and quantity.
                    var NewPortion = "[{name: \"Normal\", price: " + UnitPrice(dish.price, dish.qty) + "}]";
                    var createProduct = commandProduct.Replace("[NAME]", SyncSafety.EscapeGraphQlString(productName)).Replace("[GROUP]", SyncSafety.EscapeGraphQlString(textBoxMenuName.Text)).Replace("[PORTION]", NewPortion);
                    var result = PostRequestDetailed(token, createProduct, true);
                    if (result.Outcome == SambaRequestOutcome.Success && SyncSafety.HasId(result.Data)) { SyncSafety.RememberProductName(product, productName, textBoxMenuName.Text); Logger("Manual product sync created: " + productName); }
                    else Logger("Manual product sync could not create: " + productName);
                }
            }
        }

        /// <summary>
        /// Returns true when any process's main window title contains "SmartPay Payment",
        /// case-insensitively. Processes whose title cannot be read are skipped, and the finally
        /// block disposes every process object.
        /// </summary>
        private bool CheckPayment()
        {
            Process[] processlist = Process.GetProcesses();
            try
            {
                foreach (Process process in processlist)
                {
                    try
                    {
                        if (process.MainWindowTitle.IndexOf("SmartPay Payment",
                                StringComparison.OrdinalIgnoreCase) >= 0)
                            return true;
                    }
                    catch (InvalidOperationException) { }
                    catch (Win32Exception) { }
                }
            }
            finally
            {
                foreach (Process process in processlist) process.Dispose();
            }
            return false;
        }

        private void checkBoxAutoPrint_Click(object sender, EventArgs e)
        {
            // The checkbox state is stored as "True" or "False".
            SaveRegitry("CloudSync", "1.0", "Auto Print", checkBoxAutoPrint1.Checked.ToString());
        }

        private void textBoxPrint_TextChanged(object sender, EventArgs e)
        {
            // An empty copy count is saved as "1".
            if (textBoxPrint1.Text != "")
                SaveRegitry("CloudSync", "1.0", "Copy Print", textBoxPrint1.Text);
            else
                SaveRegitry("CloudSync", "1.0", "Copy Print", "1");
        }

        private void comboBoxPrinter_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The chosen name passes through WindowsPrinterOrDefault with the slot-1 default as
            // its fallback; an empty selection stores that default directly.
            if (comboBoxPrinter1.Text != "")
            {
                SaveRegitry("CloudSync", "1.0", "Printer Job",
                    WindowsPrinterOrDefault(comboBoxPrinter1.Text, DefaultWindowsPrinter(1)));
            }
            else
            {
                SaveRegitry("CloudSync", "1.0", "Printer Job", DefaultWindowsPrinter(1));
            }
        }

        private void label17_Click(object sender, EventArgs e)
        {

        }

        private void label16_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Re-lays out the embedded form whenever the main window is resized.
        /// </summary>
        private void FormMain_Resize(object sender, EventArgs e)
        {
            LayoutEmbeddedForm();
        }

        private void comboBoxPrinter2_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Same pattern as the first printer slot, with the slot-2 default as fallback.
            if (comboBoxPrinter2.Text != "")
                SaveRegitry("CloudSync", "1.0", "Printer Job 2",
                    WindowsPrinterOrDefault(comboBoxPrinter2.Text, DefaultWindowsPrinter(2)));
            else
                SaveRegitry("CloudSync", "1.0", "Printer Job 2", DefaultWindowsPrinter(2));
        }

        private void textBoxPrint2_TextChanged(object sender, EventArgs e)
        {
            // An empty copy count for the second printer is saved as "1".
            if (textBoxPrint2.Text != "")
                SaveRegitry("CloudSync", "1.0", "Copy Print 2", textBoxPrint2.Text);
            else
                SaveRegitry("CloudSync", "1.0", "Copy Print 2", "1");
        }

        private void checkBoxAutoPrint2_Click(object sender, EventArgs e)
        {
            // The checkbox state is stored as "True" or "False".
            SaveRegitry("CloudSync", "1.0", "Auto Print 2", checkBoxAutoPrint2.Checked.ToString());
        }

        private void checkBoxPrinntTable_Click(object sender, EventArgs e)
        {
            // Stored as "True" or "False" under "Disable Print on Table".
            SaveRegitry("CloudSync", "1.0", "Disable Print on Table", checkBoxPrinntTable.Checked.ToString());
        }

        private void checkBoxAutoPrint3_Click(object sender, EventArgs e)
        {
            // The checkbox state is stored as "True" or "False".
            SaveRegitry("CloudSync", "1.0", "Auto Print 3", checkBoxAutoPrint3.Checked.ToString());
        }

        private void textBoxPrint3_TextChanged(object sender, EventArgs e)
        {
            // An empty copy count for the third printer is saved as "1".
            if (textBoxPrint3.Text != "")
                SaveRegitry("CloudSync", "1.0", "Copy Print 3", textBoxPrint3.Text);
            else
                SaveRegitry("CloudSync", "1.0", "Copy Print 3", "1");
        }

        private void comboBoxPrinter3_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Same pattern as the first printer slot, with the slot-3 default as fallback.
            if (comboBoxPrinter3.Text != "")
                SaveRegitry("CloudSync", "1.0", "Printer Job 3",
                    WindowsPrinterOrDefault(comboBoxPrinter3.Text, DefaultWindowsPrinter(3)));
            else
                SaveRegitry("CloudSync", "1.0", "Printer Job 3", DefaultWindowsPrinter(3));
        }

        private void comboBoxPrepringTime_SelectedIndexChanged(object sender, EventArgs e)
        {
            // An empty pickup preparing time is saved as "20".
            if (comboBoxPickupPrepringTime.Text != "")
                SaveRegitry("CloudSync", "1.0", "Pickup Preparing Time", comboBoxPickupPrepringTime.Text);
            else
                SaveRegitry("CloudSync", "1.0", "Pickup Preparing Time", "20");
        }

        private void comboBoxDeliveryPrepringTime_SelectedIndexChanged(object sender, EventArgs e)
        {
            // An empty delivery preparing time is saved as "20".
            if (comboBoxDeliveryPrepringTime.Text != "")
                SaveRegitry("CloudSync", "1.0", "Delivery Preparing Time", comboBoxDeliveryPrepringTime.Text);
            else
                SaveRegitry("CloudSync", "1.0", "Delivery Preparing Time", "20");
        }

        private void checkBoxAutoPrint3_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void comboBoxMaxQueue_SelectedIndexChanged(object sender, EventArgs e)
        {
            // An empty value is saved as "20".
            if (comboBoxMaxQueue.Text != "")
                SaveRegitry("CloudSync", "1.0", "Max Processing Item", comboBoxMaxQueue.Text);
            else
                SaveRegitry("CloudSync", "1.0", "Max Processing Item", "20");
        }

        private void comboBoxMergeDuration_Click(object sender, EventArgs e)
        {
            // Saved on Click rather than on selection change; an empty value is saved as "10".
            if (comboBoxMergeDuration.Text != "")
                SaveRegitry("CloudSync", "1.0", "Merge Duration", comboBoxMergeDuration.Text);
            else
                SaveRegitry("CloudSync", "1.0", "Merge Duration", "10");
        }
    }
}
