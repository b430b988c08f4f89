/*
 * Runs the table-ticket merge against the POS GraphQL endpoint, switches timers and buttons on and
 * off from the merge and licence settings, lays out the embedded form in DPI-scaled logical units,
 * and keeps the daily print report. MergeTicket, timerMerge_Tick and ProcessSync share the file
 * locked.json beside the executable, so a merge and order processing exclude each other.
 * RefreshMergeTimerState ends every merge and settings path and always leaves timerMerge disabled.
 * InitializeEmbeddedLayout must set embeddedLayoutReady before LayoutEmbeddedForm can place
 * anything, and LayoutEmbeddedForm passes the card sizes on to LayoutOrderCard and
 * LayoutToolsCard. ReviewedSubmission routes each print status message through ReportPrintEvent,
 * which refuses to work without a dailyPrintReport.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Threading;
using Microsoft.Win32;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using RestSharp;
using System.Linq;
using System.Windows.Forms.VisualStyles;
using System.ServiceProcess;
using Microsoft.VisualBasic.FileIO;
using Newtonsoft.Json;
using System.ComponentModel.Design;
namespace SambaPOSExt
{
    public partial class FormMain : Form
    {
       
        /// <summary>
        /// Merges all open table tickets that share one table name into a single ticket, with one
        /// mergeTickets mutation per table, and prints each merged result. It works only while
        /// holding the shared lock. The try/finally releases that lock and clears poolMerge and
        /// mergeInProgress on every exit, including the early returns inside the try.
        /// </summary>
        private void MergeTicket()
        {
            // These four gates return before poolMerge is set or the lock is taken, so they have
            // nothing to undo.
            if (hideMergeFunction)
            {
                Logger("Merge is disabled by Hide Merge Function.");
                return;
            }
            if (mergeInProgress)
            {
                Logger("Merge skipped because a merge is already running.");
                return;
            }
            if (CheckPayment())
            {
                return;
            }

            if (checkBoxDisableMerge.Checked)
            {
                return;
            }

            // poolMerge is raised before the lock attempt. It must be lowered again by hand when
            // the lock is refused, because that return comes before the try.
            poolMerge = true;
            string merge_lock = Application.StartupPath + "\\locked.json";
            string merge_lock_id;
            // The lock ID returned here is the one handed back to ReleaseLock in the finally
            // block.
            if (!SyncSafety.TryAcquireLock(merge_lock, "merge", out merge_lock_id))
            {
                Logger("Merge deferred because another operation is active.");
                poolMerge = false;
                return;
            }
            // This flag makes a second call return at the gate above while this one is still
            // running. It is set only once the lock is held.
            mergeInProgress = true;
            try
            {
            Logger("Initiate the ticket merging process");
            string u, t, d;
            // Terminal, department and user come from the CloudSync 1.0 registry values and are
            // escaped each time they go into a mutation string.
            u = LoadRegitry("CloudSync", "1.0", "Username");
            t = LoadRegitry("CloudSync", "1.0", "Terminal");
            d = LoadRegitry("CloudSync", "1.0", "Department");

            string tickettype = "Dinein";
            // The marker file holds a JSON object whose first non-null property value is a ticket
            // ID. That ticket is left out of grouping. For example, {"id":"123"} excludes ticket
            // 123.
            string mergedMarkerFile = @"C:\SmartPay App\merge-opened.json";
            string mergedTicketId = "";
            if (File.Exists(mergedMarkerFile)) {
                try {
                    var json = JObject.Parse(File.ReadAllText(mergedMarkerFile));
                    JProperty first = null;
                    foreach (var property in json.Properties()) {
                        if (property != null) {
                            first = property;
                            break;
                        }
                    }
                    var idToken = first == null ? null : first.Value;
                    // Null, undefined, blank and container values (objects or arrays) are
                    // rejected, so only a scalar value can become the excluded ID.
                    if (idToken == null || idToken.Type == JTokenType.Null ||
                        idToken.Type == JTokenType.Undefined || idToken is JContainer ||
                        string.IsNullOrWhiteSpace(idToken.ToString())) {
                        Logger("Merge opened-ticket marker is malformed; ignoring marker.");
                    }
                    else {
                        mergedTicketId = idToken.ToString();
                    }
                }
                catch (Exception) {
                    Logger("Merge opened-ticket marker is malformed; ignoring marker.");
                }
            }

            Logger("Getting token");
            // A cached Token is reused. Only an empty one triggers GetToken, and the result is
            // cached for later calls.
            string tok = Token != "" ? Token : GetToken();
            Token = tok;
            // The payment check is repeated because the token fetch may have taken time.
            if (CheckPayment()) {
                return;
            }
            if(tok == "")
            {
                RefreshMergeTimerState();
                return;
            }

            Logger("Registering terminal");
            string query_1 = "mutation m{registerTerminal( ticketType:\"" +
                SyncSafety.EscapeGraphQlString(tickettype) + "\", terminal: \"" +
                SyncSafety.EscapeGraphQlString(t) + "\", department: \"" +
                SyncSafety.EscapeGraphQlString(d) + "\", user: \"" +
                SyncSafety.EscapeGraphQlString(u) + "\")}";
            string query = File.ReadAllText(Application.StartupPath + "\\get-ticket.txt");
            string terminalId;
            // When registration yields no valid ID, the cached Token is replaced with a fresh one
            // so the next run does not reuse it. The merge then stops for this run.
            if (!SyncSafety.TryGetNonEmptyScalarId(PostRequest(tok, query_1, "terminal.txt"), out terminalId)) {
                Logger("Merge terminal registration returned an invalid ID; merge deferred.");
                Token = GetToken();
                tok = Token;
                RefreshMergeTimerState();
                return;
            }
            Logger("Merge terminal registration returned a valid ID.");

            Logger("Collecting opened tickets");
            // Any reply that is not a JSON array counts as "no list" and defers the merge. An
            // empty array simply ends the run.
            var tickets = PostRequest(tok, query, "opened-tickets.txt") as JArray;
            if (tickets == null) {
                Logger("Merge opened tickets returned no ticket list; merge deferred.");
                RefreshMergeTimerState();
                return;
            }
            if (tickets.Count == 0)
            {
                Logger("No opened tickets.");
                return;
            }
            Logger("Opened tickets retrieved.");

            // Maps each table entity name to a comma-joined list of its ticket IDs. For example,
            // two open tickets 11 and 14 on "Table 5" give "Table 5" → "11, 14".
            var dict = new Dictionary<string, string>();
            foreach (var ticket in tickets)
            {
                // Only the first entity of each ticket is examined. A ticket is skipped when it is
                // not an object, has no entities, lacks an entity type or name, is not of type
                // "Tables", or has no orders array.
                if (ticket == null || ticket.Type != JTokenType.Object) {
                    continue;
                }
                var entities = ticket.SelectToken("entities") as JArray;
                if (entities == null || entities.Count == 0) {
                    continue;
                }
                var entity = entities[0];
                if (entity == null || entity.Type != JTokenType.Object) {
                    continue;
                }
                var entityType = entity.SelectToken("type");
                var entityName = entity.SelectToken("name");
                if (entityType == null || entityType.Type == JTokenType.Null ||
                    entityType.Type == JTokenType.Undefined ||
                    entityName == null || entityName.Type == JTokenType.Null ||
                    entityName.Type == JTokenType.Undefined) {
                    continue;
                }
                string entityTypeText = entityType.ToString();
                string entityNameText = entityName.ToString();
                if (entityTypeText != "Tables") {
                    continue;
                }
                var ticket_orders = ticket["orders"] as JArray;
                if(ticket_orders == null) {
                    continue;
                }
                // The prefix tests are case-insensitive because the name is lower-cased first; a
                // "TA" prefix marks take-away, which a "Table" name is not. Tickets with invalid
                // orders, no usable ID, or the marker's ID are left out.
                string lower = entityNameText.ToLower();
                string ticketId;
                // Traced cases: "Table 3" lower-cases to "table 3", which starts with "ta" but
                // also with "table", so it is kept. "TA7" is dropped. "Takeaway 2" is dropped by
                // both tests, and "Lunch 1" is dropped as well.
                if((!lower.StartsWith("ta") || lower.StartsWith("table")) &&
                    !lower.StartsWith("takeaway") &&
                    !lower.StartsWith("lunch") &&
                    SyncSafety.HasValidMergeOrder(ticket_orders) &&
                    SyncSafety.TryGetNonEmptyScalarId(ticket["id"], out ticketId) &&
                    ticketId != mergedTicketId)
                {
                    if (!dict.ContainsKey(entityNameText)) {
                        dict.Add(entityNameText, ticketId);
                    } else {
                        // A repeated table name appends the ID, so IDs follow the order in which
                        // the server listed the tickets.
                        dict[entityNameText] = dict[entityNameText] + ", " + ticketId;
                    }
                }
            }
            Logger("Opened tickets grouped");
            // Writes a plain key=value snapshot of the grouping, for example {Table 5=11, 14,Table
            // 7=20}, overwriting the previous file.
            string json_ = "{" + string.Join(",", dict.Select(kv => kv.Key + "=" + kv.Value).ToArray()) + "}";
            File.WriteAllText(Application.StartupPath + "\\dict-tickets.txt", json_);
            if(CheckPayment())
            {
                return;
            }
            // Every grouped table gets a mutation, including a table with only one ticket. The ID
            // list is inserted unquoted, exactly as collected from TryGetNonEmptyScalarId.
            foreach (string key in dict.Keys)
            {
                string s = "mutation m {ticketId:mergeTickets(terminal:\"" +
                    SyncSafety.EscapeGraphQlString(t) + "\",department:\"" +
                    SyncSafety.EscapeGraphQlString(d) + "\",ticketType: \"" +
                    SyncSafety.EscapeGraphQlString(tickettype) + "\",user: \"" +
                    SyncSafety.EscapeGraphQlString(u) + "\",ticketIds:[" + dict[key] + "])}";
                // cmd-merge.txt is overwritten on each pass, so it ends up holding only the last
                // mutation sent.
                File.WriteAllText(Application.StartupPath + "\\cmd-merge.txt", s);
                Logger("Merging ticket ids: " + dict[key] + " on Table #" + key + " initiated");
                string mergedTicket;
                // A table whose merge returns no valid ID is logged and skipped, and the remaining
                // tables are still tried.
                if (SyncSafety.TryGetNonEmptyScalarId(PostRequest(tok, s), out mergedTicket)) {
                    Logger("Merging ticket ids: " + dict[key] + " DONE (valid merge ID returned).");
                    PrintMergedTicket(tok, mergedTicket);
                } else {
                    Logger("Merging ticket ids: " + dict[key] + " deferred because merge ID was invalid.");
                }
            }
            Logger("Merge ticket done");
            poolMerge = false;
            Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged. The finally block still releases the
                // lock.
                Logger("Merge failed (" + ex.GetType().Name + ").");
            }
            finally
            {
                // The lock is released before the flags are cleared, and the timer refresh runs
                // last.
                SyncSafety.ReleaseLock(merge_lock, merge_lock_id);
                poolMerge = false;
                mergeInProgress = false;
                RefreshMergeTimerState();
            }
        }
        /// <summary>
        /// Called from other threads: BeginInvoke queues the same call on the UI thread and returns
        /// at once, before any merge runs. On the UI thread it merges only when the given checkbox
        /// is checked.
        /// </summary>
        public void ActiveMerge(CheckBox checkbox_)
        {
            if (InvokeRequired)
            {

                delegateActiveMerge d = new delegateActiveMerge(ActiveMerge);
                this.BeginInvoke(d, new object[] { checkbox_ });
                return;
            }
            if (checkbox_.Checked)
            {
                MergeTicket();
                return;
            }
        }
        /// <summary>
        /// Registers a fixed terminal, loads the ticket, appends "-" to its note, writes the note
        /// back and closes the ticket. It returns true when the close mutation's first result is
        /// non-empty text. Each call changes the note, for example "VIP" becomes "VIP-".
        /// </summary>
        bool GetTicketIsOpen(string id)
        {
            string tok = GetToken();

            string terminal = "Server";
            string department = "D I N E I N";
            string user = "admin";
            string tickettype = "Dinein";
            // These four values are constants, so this mutation is built without escaping.
            string query_1 = "mutation m{registerTerminal( ticketType: \"" + tickettype + "\", terminal: \"" + terminal + "\", department: \"" + department + "\", user: \"" + user + "\")}";
            var result_1 = PostRequest(tok, query_1);
            string terminalid = result_1.First.ToString();
            string query_2 = "mutation m{loadTerminalTicket( terminalId:\"" + SyncSafety.EscapeGraphQlString(terminalid) + "\", ticketId: \"" + SyncSafety.EscapeGraphQlString(id ?? "") + "\") { id, note, orders {id, name} } }";
            var result_2 = PostRequest(tok, query_2);
            string note = result_2.First.SelectToken("note").ToString() + "-";
            string query_3 = "mutation m {updateTerminalTicket(terminalId: \"" + SyncSafety.EscapeGraphQlString(terminalid) + "\",note: \"" + SyncSafety.EscapeGraphQlString(note) + "\")}";
            PostRequest(tok, query_3);
            Thread.Sleep(100);
            string query_4 = "mutation m {closeTerminalTicket(terminalId:\"" + SyncSafety.EscapeGraphQlString(terminalid) + "\")}";
            if (PostRequest(tok, query_4).First.ToString() == "")
            {
                return false;
            }
            else
            {
                return true;
            }
            
        }
        /// <summary>
        /// Counts ticks and merges once the count reaches intMergeDuration. With the interval set
        /// to 60000 ms and a duration of 10, the merge runs on the tenth minute.
        /// </summary>
        private void timerMerge_Tick(object sender, EventArgs e) {
            // This return comes before the timer is disabled and before the finally block, so the
            // timer's state is left exactly as it was.
            if (failedOrderRetryActive || operatorMappingActive) { return; }
            timerMerge.Enabled = false;
            try {
                if (hideMergeFunction) { return; }
                if (checkBoxDisableMerge.Checked) {
                    countMergeDuration = 0;
                    return;
                }
                countMergeDuration += 1;
                // A duration of zero or less falls back to 10 ticks.
                if(intMergeDuration < 1)
                {
                    intMergeDuration = 10;
                }
                if (countMergeDuration < intMergeDuration) { return; }

                // While a cloud download or order run is active, the tick returns without
                // resetting the counter, so the next tick tries again.
                if (BWCloudDownload.IsBusy || File.Exists(running_))
                {
                    Logger("Merge deferred while order sync is active.");
                    return;
                }
                string mergeLock = Application.StartupPath + "\\locked.json";
                // A stale lock is cleared first, so a merge can still start in this same tick if
                // nothing else holds the lock.
                if (SyncSafety.ClearStaleLock(mergeLock, DateTime.Now)) {
                    Logger("A stale operation lock was cleared.");
                }
                if (File.Exists(mergeLock))
                {
                    Logger("Merge deferred because another operation is active.");
                    return;
                }

                MergeTicket();
                // The counter restarts after MergeTicket returns, whether or not anything was
                // merged.
                countMergeDuration = 0;
            } finally {
                RefreshMergeTimerState();
            }
        }
        private void comboBoxMergeDuration_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateMergeDuration();
        }

        private void checkBoxMergeActivate_Click(object sender, EventArgs e)
        {
            if (hideMergeFunction) { return; }
            countMergeDuration = 0;
            // The activate box always shows the opposite of the disable box, whatever the user
            // clicked.
            checkBoxMergeActivate.Checked = !checkBoxDisableMerge.Checked;
            RefreshMergeTimerState();
        }
        private void buttonManualMerge_Click(object sender, EventArgs e)
        {
            // The manual merge button only logs. It never calls MergeTicket.
            Logger("Legacy merge is disabled while v7.38 dine-in batch mode is active.");
        }

        private void comboBoxMergeDuration_TextChanged(object sender, EventArgs e)
        {
            UpdateMergeDuration();
        }

        /// <summary>
        /// Parses the combo text, stores it in the registry and restarts the count. For example,
        /// "abc" or "0" becomes 10.
        /// </summary>
        void UpdateMergeDuration()
        {

            if(hideMergeFunction)
            {
                timerMerge.Enabled = false;
                return;
            }
            int value;
            if (!int.TryParse(comboBoxMergeDuration.Text, out value) || value < 1) {
                value = 10;
            }
            intMergeDuration = value;
            SaveRegitry("CloudSync", "1.0", "Merge Duration", value.ToString());
            countMergeDuration = 0;
            timerMerge.Enabled = false;
            // Ticks are one minute apart, so the duration is counted in minutes.
            timerMerge.Interval = 60000;
            RefreshMergeTimerState();
        }

        /// <summary>
        /// Called at the end of MergeTicket, timerMerge_Tick, the settings handlers and the licence
        /// handlers, so each of them leaves timerMerge off.
        /// </summary>
        void RefreshMergeTimerState()
        {
            // Legacy merge must never run while the normal dine-in
            // batch is active, so its timer stays off.
            timerMerge.Enabled = false;
        }

        /// <summary>
        /// Hides the legacy merge controls and keeps the dine-in batch timer
        /// in step with the merge settings box.
        /// </summary>
        void ApplyMergeFunctionGate()
        {
            // The merge settings group, print settings button and pending tables button all follow
            // hideMergeFunction.
            bool showMergeSettings = !hideMergeFunction;
            groupBox2.Visible = showMergeSettings;
            groupBox2.Enabled = showMergeSettings;
            // Smart merging is disabled permanently, so the manual merge
            // controls are never shown.
            bool showManualMergeSettings = false && showMergeSettings;
            // The group's caption is blanked, and dineInTitleLabel carries the heading instead.
            groupBox2.Text = string.Empty;
            if(dineInTitleLabel != null)
            {
                dineInTitleLabel.Text = "Dine-in Order Batching";
            }
            buttonManualMerge.Visible = showManualMergeSettings;
            // Needs both visibility and a licence. With visibility fixed at false, the button is
            // never enabled.
            buttonManualMerge.Enabled = showManualMergeSettings && Licensed;
            checkBoxDisableMerge.Visible = showManualMergeSettings;
            checkBoxDisableMerge.Enabled = showManualMergeSettings;
            checkBoxMergeActivate.Visible = false;
            checkBoxMergeActivate.Enabled = false;
            comboBoxMergeDuration.Visible = showManualMergeSettings;
            comboBoxMergeDuration.Enabled = showManualMergeSettings;
            label27.Visible = showManualMergeSettings;
            label28.Visible = showManualMergeSettings;
            if(mergePrintSettingsButton != null)
            {
                mergePrintSettingsButton.Visible = showMergeSettings;
                mergePrintSettingsButton.Enabled = showMergeSettings;
            }
            if(pendingTablesButton != null)
            {
                pendingTablesButton.Visible = showMergeSettings;
                pendingTablesButton.Enabled = showMergeSettings;
            }
            // Hiding the group stops all three timers. When it is shown, the batch timer is
            // started only when licensed, and an unlicensed state leaves it as it was.
            if (!showMergeSettings)
            {
                timerMerge.Enabled = false;
                timerHelper.Enabled = false;
                if(timerDineInBatch != null) { timerDineInBatch.Enabled = false; }
            }
            else if(Licensed && timerDineInBatch != null)
            {
                timerDineInBatch.Enabled = true;
            }
        }
        /// <summary>
        /// Runs on the UI thread. If the shared lock is still present after stale-lock cleanup, it
        /// waits 200 ms and gives up. Otherwise it downloads orders and then sends each listed
        /// order by selecting it and calling button2_Click.
        /// </summary>
        private void ProcessSync()
        {
            if (InvokeRequired)
            {

                DeleProcessSync d = new DeleProcessSync(ProcessSync);
                this.BeginInvoke(d);
                return;
            }
            String lock_ = Application.StartupPath + "\\locked.json";
            if (SyncSafety.ClearStaleLock(lock_, DateTime.Now)) {
                Logger("A stale operation lock was cleared.");
            }
            if (File.Exists(lock_))
            {
                Logger("Another order or merge operation is still processing.");
                // This sleep blocks the UI thread, because the method always runs there.
                Thread.Sleep(200);
                return;
            }
            else
            {
                ReviewService();
                downloadOrdersToolStripMenuItem_Click(this, new EventArgs());
                foreach (ListViewItem item in listViewOrders.Items)
                {
                    item.Selected = true;
                    button2_Click(this, new EventArgs());
                    Thread.Sleep(100);
                    // DoEvents lets the form repaint and handle messages between orders. Without
                    // it, the whole loop would run with the UI frozen.
                    Application.DoEvents();
                    item.Selected = false;
                }
               }
        
        }
        /// <summary>
        /// Marshals to the UI thread before calling GetExecuted, because it is reached from the
        /// BWProcess worker thread.
        /// </summary>
        private void SyncOrder(String orderid, String token)
        {
            if (InvokeRequired)
            {
                DeleSync d = new DeleSync(SyncOrder);
                this.BeginInvoke(d, new object[] { orderid, token });
                return;
            }
            GetExecuted(orderid, token);
        }
        /// <summary>
        /// Expects the argument "orderId|token", for example "A17|abc", which becomes
        /// SyncOrder("A17", "abc"). Any value that does not split into exactly two parts is logged
        /// and dropped.
        /// </summary>
        private void BWProcess_DoWork(object sender, DoWorkEventArgs e)
        {
            string workItem = e.Argument as string;
            if (string.IsNullOrWhiteSpace(workItem)) {
                Logger("Selected-order worker received no valid work item.");
                return;
            }
            string[] args = workItem.Split(new[] { '|' });
            if (args.Length != 2) {
                Logger("Selected-order worker received no valid work item.");
                return;
            }
            SyncOrder(args[0], args[1]);
        }

        /// <summary>
        /// A successful activation turns on the sync timers and buttons. The manual merge button
        /// stays disabled.
        /// </summary>
        private void toolStripMenuItem3_Click(object sender, EventArgs e)
        {
            if (OfflineActivation.EnsureActivated(this))
            {
                Licensed = true;
                RefreshMergeTimerState();
                timerDineInBatch.Enabled = !hideMergeFunction;
                timer1.Enabled = true;
                buttonSyncThis.Enabled = true;
                buttonSyncSelected.Enabled = buttonSyncProduct.Enabled = button1.Enabled = true;
                buttonManualMerge.Enabled = false;
            }
        }

        /// <summary>
        /// Every sync control and timer follows the activation state read from OfflineActivation.
        /// The batch timer also requires the merge function not to be hidden.
        /// </summary>
        private void buttonRefreshLicense_Click(object sender, EventArgs e)
        {
            Licensed = OfflineActivation.IsActivated();
            timer1.Enabled = Licensed;
            RefreshMergeTimerState();
            timerDineInBatch.Enabled = Licensed && !hideMergeFunction;
            buttonSyncThis.Enabled = Licensed;
            buttonSyncSelected.Enabled = buttonSyncProduct.Enabled = button1.Enabled = Licensed;
            buttonManualMerge.Enabled = false;
        }
        private void timerLicense_Tick(object sender, EventArgs e)
        {
            // This tick only switches its own timer off, so it acts once at most.
            timerLicense.Enabled = false;
        }

        private void BWCloudDownload_DoWork(object sender, DoWorkEventArgs e)
        {
            string url = e.Argument as string;
            // The snapshot becomes e.Result, which the worker's completion handler receives.
            e.Result = DownloadCloudSnapshot(url);
        }

        private void toolStripMenuItem4_Click(object sender, EventArgs e)
        {
            MessageBox.Show(
                this,
                OfflineActivation.IsActivated()
                    ? "Offline Activation status: Active"
                    : "Offline Activation status: Not activated",
                "Offline Activation",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        /// <summary>
        /// Both registry keys are written together, so they always disagree. For example, a checked
        /// box stores "True" for disabled and "False" for enabled.
        /// </summary>
        private void checkBoxDisableMerge_Click(object sender, EventArgs e)
        {
            if (hideMergeFunction) { return; }
            string value = checkBoxDisableMerge.Checked.ToString();
            // The older "Merge Enabled" key keeps its own meaning, the negation of "Merge Disabled".
            SaveRegitry("CloudSync", "1.0", "Merge Disabled", value);
            SaveRegitry("CloudSync", "1.0", "Merge Enabled", (!checkBoxDisableMerge.Checked).ToString());
            checkBoxMergeActivate.Checked = !checkBoxDisableMerge.Checked;
            RefreshMergeTimerState();
        }

        private void timerHelper_Tick(object sender, EventArgs e)
        {
            // This tick also only disables its own timer.
            timerHelper.Enabled = false;
        }

        private void FormMain_Shown(object sender, EventArgs e)
        {
            // Safe test mode returns before the startup delay timer starts, so no automatic sync
            // begins.
            if (IsSafeTestMode)
            {
                Logger("SAFE TEST MODE: use manual actions only.");
                return;
            }
            timer1.Enabled = false;
            Logger("First sync will start in 10 seconds. Settings can be changed now.");
            timerStartupSyncDelay.Start();
            // BELVOZA embeds this WinForms surface into its host. Do not collapse
            // the embedded surface to the taskbar; doing so produces a blank
            // panel in BELVOZA even though the bridge process remains running.
            if (!Program.IsEmbeddedMode)
            {
                // BeginInvoke defers minimising until after the Shown handler has finished.
                BeginInvoke(new Action(MinimizeToTray));
            }
        }

        /// <summary>
        /// Sets the orders group title in every mode. In embedded mode it also strips the window
        /// frame and exit controls, moves several controls into groupBox2, applies fonts, adds the
        /// settings button, then marks the layout ready and lays it out.
        /// </summary>
        private void InitializeEmbeddedLayout()
        {
            groupBox1.Text = "BrideZa Orders";
            if (!Program.IsEmbeddedMode) { return; }
            FormBorderStyle = FormBorderStyle.None;
            ControlBox = false;
            groupBox2.Controls.Add(label4);
            groupBox2.Controls.Add(textBoxAddress);
            label4.Visible = false;
            textBoxAddress.Visible = false;
            // Keep exit controls out of the embedded surface.
            buttonExit.Visible = false;
            exitToolStripMenuItem.Visible = false;
            groupBox2.Controls.Add(brandLogo);
            groupBox2.Controls.Add(printStatusLabel);
            groupBox2.Controls.Add(printReviewButton);
            // One Font instance is shared by every control that SetEmbeddedFonts updates.
            var uiFont = new Font("Segoe UI", 12F, FontStyle.Regular, GraphicsUnit.Point);
            SetEmbeddedFonts(groupBox1, uiFont);
            SetEmbeddedFonts(groupBox2, uiFont);
            groupBox1.Font = new Font("Segoe UI", 13F, FontStyle.Bold, GraphicsUnit.Point);
            groupBox2.Font = new Font("Segoe UI", 13F, FontStyle.Bold, GraphicsUnit.Point);
            groupBox1.BackColor = Color.FromArgb(231, 234, 232);
            groupBox2.BackColor = Color.FromArgb(231, 234, 232);
            dineInTitleLabel.Font = new Font("Segoe UI", 13F, FontStyle.Bold, GraphicsUnit.Point);
            // Created in code and added to groupBox1, so LayoutOrderCard places it next to
            // buttonSyncThis.
            embeddedSambaSettingsButton = new Button
            {
                Text = "BELVOZA Settings", Font = uiFont, UseVisualStyleBackColor = true,
            };
            // Reuse the existing upload handler without making callers know
            // about the button object.
            embeddedSambaSettingsButton.Click += (sender, args) => uploadToSambaPOSToolStripMenuItem_Click(sender, args);
            groupBox1.Controls.Add(embeddedSambaSettingsButton);
            menuStrip1.AutoSize = false;
            // Sizes are given in 96-DPI logical units. For example, at 144 DPI the 46-unit height
            // becomes 69 pixels.
            menuStrip1.Height = EmbeddedPixels(46);
            menuStrip1.Padding = new Padding(EmbeddedPixels(14), EmbeddedPixels(4), EmbeddedPixels(4), EmbeddedPixels(4));
            menuStrip1.BackColor = Color.FromArgb(244, 247, 246);
            menuStrip1.RenderMode = ToolStripRenderMode.Professional;
            menuStrip1.Font = new Font("Segoe UI", 12F, FontStyle.Bold, GraphicsUnit.Point);
            fileToolStripMenuItem.Text = "BELVOZA actions";
            fileToolStripMenuItem.ForeColor = Color.FromArgb(31, 45, 48);
            // Must be set before LayoutEmbeddedForm, which returns at once while this flag is
            // false.
            embeddedLayoutReady = true;
            LayoutEmbeddedForm();
        }

        /// <summary>
        /// Walks the whole control tree recursively. Only buttons, labels, text boxes, list views,
        /// checkboxes and combo boxes get the font, but their containers are still visited.
        /// </summary>
        private static void SetEmbeddedFonts(Control parent, Font font)
        {
            foreach (Control child in parent.Controls)
            {
                if (child is Button || child is Label || child is TextBox || child is ListView || child is CheckBox || child is ComboBox)
                {
                    child.Font = font;
                }
                SetEmbeddedFonts(child, font);
            }
        }

        /// <summary>
        /// Scales a 96-DPI logical value to device pixels with Math.Round. For example, 14 at 120
        /// DPI gives 17.5, which rounds to the even value 18.
        /// </summary>
        private int EmbeddedPixels(int logical)
        {
            return (int)Math.Round(logical * EmbeddedDpi() / 96d);
        }

        private int EmbeddedDpi()
        {
            // Mono's WinForms has no Control.DeviceDpi, and a method that names it fails when it
            // is compiled; so it is named only in ReadDeviceDpi, which is called where it exists.
            return typeof(Control).GetProperty("DeviceDpi") != null ? ReadDeviceDpi() : 96;
        }

        /// <summary>
        /// NoInlining keeps this body out of EmbeddedDpi, so DeviceDpi is bound only when
        /// ReadDeviceDpi itself runs.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private int ReadDeviceDpi() { return DeviceDpi; }

        /// <summary>
        /// Converts logical bounds to pixels and clamps width and height to at least one pixel.
        /// </summary>
        private void Place(Control control, int x, int y, int width, int height)
        {
            control.SetBounds(EmbeddedPixels(x), EmbeddedPixels(y), Math.Max(1, EmbeddedPixels(width)), Math.Max(1, EmbeddedPixels(height)));
        }

        /// <summary>
        /// Runs only in embedded mode once the layout is ready. The busy flag stops a nested call
        /// from starting while one is running. Layout is suspended on the form and both groups,
        /// then resumed in reverse order in the finally block.
        /// </summary>
        private void LayoutEmbeddedForm()
        {
            if (!embeddedLayoutReady || embeddedLayoutBusy || !Program.IsEmbeddedMode) { return; }
            embeddedLayoutBusy = true;
            SuspendLayout();
            groupBox1.SuspendLayout();
            groupBox2.SuspendLayout();
            try
            {
            // Client pixels are converted back to logical units, rounded down, with a minimum of
            // 1.
            int logicalWidth = Math.Max(1, (int)Math.Floor(ClientSize.Width * 96d / EmbeddedDpi()));
            int logicalHeight = Math.Max(1, (int)Math.Floor(ClientSize.Height * 96d / EmbeddedDpi()));
            // Worked example: a logical width of 1200 is not stacked. The left width is max(540,
            // 1146*55/100 = 630) = 630, and the right width is 1200 − 630 − 54 = 516.
            bool stacked = logicalWidth < 1100;
            int leftWidth = stacked ? Math.Max(500, logicalWidth - 36) : Math.Max(540, ((logicalWidth - 54) * 55) / 100);
            int rightWidth = stacked ? leftWidth : logicalWidth - leftWidth - 54;
            int leftHeight = Math.Max(520, logicalHeight - 58 - 18);
            // A tools card narrower than 700 uses the two-column grid, which is 88 units taller,
            // so it gets the larger minimum of 772.
            int rightHeight = Math.Max(rightWidth < 700 ? 772 : 682, leftHeight);
            Place(groupBox1, 18, 58, leftWidth, leftHeight);
            Place(groupBox2, stacked ? 18 : leftWidth + 36, stacked ? 58 + leftHeight + 18 : 58, rightWidth, rightHeight);
            // contentBottom is the lowest card edge plus the margin. Scroll sizes are set only
            // when content overruns the client area, and a zero leaves that axis unscrolled.
            // Stacked mode always sets the vertical size.
            int contentBottom = Math.Max(58 + leftHeight, (stacked ? 58 + leftHeight + 18 : 58) + rightHeight) + 18;
            AutoScrollMinSize = new Size(leftWidth + 36 > logicalWidth ? EmbeddedPixels(leftWidth + 36) : 0, stacked || contentBottom > logicalHeight ? EmbeddedPixels(contentBottom) : 0);
            LayoutOrderCard(leftWidth, leftHeight);
            LayoutToolsCard(rightWidth);
            }
            finally
            {
                groupBox2.ResumeLayout(false);
                groupBox1.ResumeLayout(false);
                ResumeLayout(false);
                embeddedLayoutBusy = false;
            }
        }

        /// <summary>
        /// Lays out the orders card top to bottom: order list, detail labels and boxes, dish list,
        /// then buttons. Each row's top is derived from the previous row's bottom.
        /// </summary>
        private void LayoutOrderCard(int width, int height)
        {
            int innerWidth = width - 40;
            // For a card height of 700, (700 − 240) / 3 = 153, which lies within the 120 to 205
            // clamp.
            int orderHeight = Math.Min(205, Math.Max(120, (height - 240) / 3));
            Place(listViewOrders, 20, 48, innerWidth, orderHeight);
            int ticketWidth = (innerWidth * 23) / 100;
            int tableWidth = (innerWidth * 30) / 100;
            // Column 0 is left at its current width. For an inner width of 590, the columns get
            // 135, 177 and 590 − 135 − 177 − 5 = 273.
            listViewOrders.Columns[1].Width = EmbeddedPixels(ticketWidth);
            listViewOrders.Columns[2].Width = EmbeddedPixels(tableWidth);
            listViewOrders.Columns[3].Width = EmbeddedPixels(innerWidth - ticketWidth - tableWidth - 5);
            int detailLabelY = 48 + orderHeight + 14;
            int detailY = detailLabelY + 29;
            int gap = 12;
            int dateWidth = (innerWidth * 25) / 100;
            int customerWidth = (innerWidth * 37) / 100;
            // The phone field takes whatever width is left after the date, the customer and two
            // gaps.
            int phoneWidth = innerWidth - dateWidth - customerWidth - gap * 2;
            Place(label1, 20, detailLabelY, dateWidth, 26);
            Place(label2, 20 + dateWidth + gap, detailLabelY, customerWidth, 26);
            Place(label3, 20 + dateWidth + customerWidth + gap * 2, detailLabelY, phoneWidth, 26);
            Place(textBoxDate, 20, detailY, dateWidth, 34);
            Place(textBoxCustomer, 20 + dateWidth + gap, detailY, customerWidth, 34);
            Place(textBoxPhone, 20 + dateWidth + customerWidth + gap * 2, detailY, phoneWidth, 34);
            int itemTop = detailY + 50;
            int itemHeight = Math.Min(190, Math.Max(110, height - itemTop - 100));
            Place(listViewDish, 20, itemTop, innerWidth, itemHeight);
            int itemWidth = (innerWidth * 45) / 100;
            int quantityWidth = (innerWidth * 12) / 100;
            int priceWidth = (innerWidth * 15) / 100;
            listViewDish.Columns[0].Width = EmbeddedPixels(itemWidth);
            listViewDish.Columns[1].Width = EmbeddedPixels(quantityWidth);
            listViewDish.Columns[2].Width = EmbeddedPixels(priceWidth);
            listViewDish.Columns[3].Width = EmbeddedPixels(innerWidth - itemWidth - quantityWidth - priceWidth - 5);
            int buttonTop = itemTop + itemHeight + 14;
            // Cards narrower than 630 units get narrower buttons, so all three still fit in one
            // row.
            if (width < 630)
            {
                Place(buttonSyncThis, 20, buttonTop, 150, 42);
                Place(embeddedSambaSettingsButton, 182, buttonTop, 170, 42);
                Place(buttonExit, width - 20 - 150, buttonTop, 150, 42);
            }
            else
            {
                Place(buttonSyncThis, 20, buttonTop, 175, 42);
                Place(embeddedSambaSettingsButton, 207, buttonTop, 210, 42);
                Place(buttonExit, width - 20 - 175, buttonTop, 175, 42);
            }
        }

        /// <summary>
        /// Places the tools card's buttons on a grid. Below 700 units the first row has two columns
        /// and the third button gets its own row, so every later row moves down by 88.
        /// </summary>
        private void LayoutToolsCard(int width)
        {
            int innerWidth = width - 40;
            Place(dineInTitleLabel, 20, 16, innerWidth, 32);
            // Found by name, so it can be absent. It is placed only when present.
            var reportButton = groupBox2.Controls["buttonDailyPrintReport"];
            // For a width of 516, the inner width is 476 and each half column is 232.
            int halfWidth = (innerWidth - 12) / 2;
            int extraGridOffset = 0;
            if (width < 700)
            {
                // Two equal columns are clear at laptop DPI and prevent the
                // third enlarged button from spilling past the dark card.
                Place(pendingTablesButton, 20, 58, halfWidth, 78);
                Place(pickupDeliveryPrintSettingsButton, 20 + halfWidth + 12, 58, innerWidth - halfWidth - 12, 78);
                Place(mergePrintSettingsButton, 20, 148, innerWidth, 78);
                extraGridOffset = 88;
            }
            else
            {
                int threeWidth = (innerWidth - 24) / 3;
                Place(pendingTablesButton, 20, 58, threeWidth, 78);
                Place(pickupDeliveryPrintSettingsButton, 20 + threeWidth + 12, 58, threeWidth, 78);
                Place(mergePrintSettingsButton, 20 + (threeWidth + 12) * 2, 58, innerWidth - (threeWidth + 12) * 2, 78);
            }
            Place(reprintButton, 20, 150 + extraGridOffset, innerWidth, 44);
            Place(exportDiagnosticsButton, 20, 206 + extraGridOffset, halfWidth, 44);
            if(reportButton != null)
            {
                Place(reportButton, 20 + halfWidth + 12, 206 + extraGridOffset, innerWidth - halfWidth - 12, 44);
            }
            Place(mapProblemFoodButton, 20, 262 + extraGridOffset, halfWidth, 48);
            Place(savedMappingsButton, 20 + halfWidth + 12, 262 + extraGridOffset, innerWidth - halfWidth - 12, 48);
            Place(retryFailedOrdersButton, 20, 318 + extraGridOffset, halfWidth, 44);
            Place(orderProblemsButton, 20 + halfWidth + 12, 318 + extraGridOffset, innerWidth - halfWidth - 12, 44);
            Place(printStatusLabel, 20, 374 + extraGridOffset, innerWidth - 175, 46);
            Place(printReviewButton, width - 20 - 165, 374 + extraGridOffset, 165, 44);
            int logoSize = 220;
            // Centres the 220-unit logo. When the inner width is smaller than the logo, it sits at
            // the left margin instead.
            var logoX = 20 + Math.Max(0, (innerWidth - logoSize) / 2);
            Place(brandLogo, logoX, 450 + extraGridOffset, logoSize, 214);
        }
        /// <summary>
        /// Creates the report on first use, trims the report and the runtime error log, and clears
        /// the on-screen log once the date changes. A failure is recorded only when its message
        /// differs from the last recorded one. A successful run resets that memory.
        /// </summary>
        private void MaintainPrintReport()
        {
            try
            {
                if (dailyPrintReport == null) { dailyPrintReport = new DailyPrintReport(Application.StartupPath, null); }
                dailyPrintReport.Maintain();
                DailyPrintReport.MaintainBoundedLog(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrideZa", "SambaPOSExt", "runtime-errors.log"), DateTime.Now);
                if (printLogDay != DateTime.Now.Date)
                {
                    // Main Log is an operator dashboard: keep only today.
                    textBoxLog.Clear();
                    printLogDay = DateTime.Now.Date;
                }
                reportMaintenanceError = null;
            }
            catch (Exception ex)
            {
                if (reportMaintenanceError != ex.Message)
                {
                    reportMaintenanceError = ex.Message;
                    RecordOrderProblem("log-cleanup", "Daily print report/error retention failed: " + ex.Message);
                }
            }
        }

        private void OpenPrintReport()
        {
            MaintainPrintReport();
            if (dailyPrintReport == null) { return; }
            // A modeless window owned by this form. It stays above the form but does not block it.
            var window = new Form { Text = "TODAY'S PRINT REPORT — local date; submission is not paper confirmation", Width = 1150, Height = 650, StartPosition = FormStartPosition.CenterParent };
            var text = new TextBox { Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
            var refresh = new Button { Text = "REFRESH TODAY'S REPORT", Dock = DockStyle.Top, Height = 38 };
            // Rereads the report on each call and shows a read error as the text instead of
            // throwing it.
            Action load = () => { try { text.Text = dailyPrintReport.Read(); } catch (Exception ex) { text.Text = "Cannot read print report: " + ex.Message; } };
            refresh.Click += (_, __) => load();
            // The fill box is added before the top-docked button, so the button takes the top
            // strip first and the box fills the rest.
            window.Controls.Add(text); window.Controls.Add(refresh); load();
            // Keep this evidence window above the POS form.
            window.Show(this);
        }

        private void ReportPrintEvent(PrintFailureRecord record, string message)
        {
            // Throwing here stops any send that could not be recorded in the report.
            if (dailyPrintReport == null) { throw new InvalidOperationException("Daily print report is unavailable; no new send permitted."); }
            // A "Network" mode is recorded as "Direct IP". Any other mode is written as it is.
            dailyPrintReport.Write(record.Id, record.Scope, record.TicketId, record.OrderIds, record.Mode == "Network" ? "Direct IP" : record.Mode, record.Destination, message);
        }

        /// <summary>
        /// Wraps a queued submission so that every status message is written to the report and
        /// shown on the dispatch queue. Each send also logs a start line first.
        /// </summary>
        private PrintDispatchDestination ReviewedSubmission(PrintTarget target, ThermalReceiptModel model, bool retry, PrintFailureRecord record)
        {
            Action<string> report = message => ReportPrintEvent(record, message);
            var dispatch = target.QueuedSubmission(model, retry, message =>
            {
                report(message);
                printDispatchQueue.SetStatus(message);
            });
            dispatch.Report = report;
            // The original delegate is captured before SendOne is replaced, so the wrapper calls
            // the real send rather than itself.
            Func<WindowsPrintResult> originalSend = dispatch.SendOne;
            dispatch.SendOne = () =>
            {
                report("Starting current copy; Windows invalid-handle retry=" + retry);
                return originalSend();
            };
            return dispatch;
        }

    }
}
