/*
 * Handles shutdown, settings saving and the dine-in batching panel of the main form. In embedded
 * mode it finds a host window of class "OnlineOrderDesktopNative" in the same process and
 * exchanges close-authorization messages with it through SendMessageTimeoutW. The exit paths first
 * check that printing, callbacks, retries, the background workers and the dine-in gate are all
 * idle. They then stop the print queue and disable the timers before closing or restarting.
 * Operator mapping actions pause the automatic timers, run a modal step and restore the earlier
 * timer state in a finally block; the Pending Tables dialog receives callbacks that change the
 * dine-in queue.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GraphQL;
using GraphQL.Client;
using System.Management;
using RestSharp;

namespace SambaPOSExt
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Returns the host handle only in embedded mode and only when the window belongs to the
        /// current process; otherwise it returns IntPtr.Zero, which every caller here treats as "no
        /// host". The direct parent is used when its class name matches; otherwise a top-level
        /// search by the same class name is made.
        /// </summary>
        private IntPtr FindEmbeddedHost()
        {
            if (!Program.IsEmbeddedMode)
                return IntPtr.Zero;
            IntPtr host = GetParent(Handle);
            // A 64-character buffer; a longer class name is cut short by GetClassNameW, fails the
            // comparison and sends the lookup to the FindWindowW fallback.
            var className = new System.Text.StringBuilder(64);
            if (host == IntPtr.Zero ||
                GetClassNameW(host, className, className.Capacity) == 0 ||
                className.ToString() != "OnlineOrderDesktopNative")
                host = FindWindowW("OnlineOrderDesktopNative", null);
            uint owner;
            // The process-id check rejects a window with the right class that belongs to another
            // process, so properties and messages only go to a host inside this process.
            if (host == IntPtr.Zero ||
                GetWindowThreadProcessId(host, out owner) == 0 ||
                owner != GetCurrentProcessId())
                return IntPtr.Zero;
            return host;
        }

        /// <summary>
        /// Stores the approved request id as a window property on the host. If no host is found or
        /// SetPropW fails, the problem is logged rather than thrown, so the close sequence
        /// continues.
        /// </summary>
        private void MarkEmbeddedHostCloseApproved(IntPtr requestId)
        {
            IntPtr host = FindEmbeddedHost();
            if (host == IntPtr.Zero ||
                !SetPropW(host, "BELVOZA.Samba.Close.Approved", requestId))
                RuntimeErrorLogger.Write("Combined host close marker",
                    new InvalidOperationException("Could not mark completed print/sync shutdown on the host."));
        }

        /// <summary>
        /// Asks the host for the id of its pending close request, using the abort-if-hung flag
        /// (0x0002) and a 1000 ms timeout. A zero return from SendMessageTimeoutW (failure or
        /// timeout), or no host, gives IntPtr.Zero, which means there is no host request.
        /// </summary>
        private IntPtr GetHostCloseRequest()
        {
            IntPtr host = FindEmbeddedHost();
            IntPtr requestId;
            if (host == IntPtr.Zero ||
                SendMessageTimeoutW(host, EmbeddedCloseAuthorizationQuery,
                    Handle, IntPtr.Zero, 0x0002, 1000, out requestId) == IntPtr.Zero)
                return IntPtr.Zero;
            return requestId;
        }

        /// <summary>
        /// Tells the host to drop a close that was not tied to a request id. The reply is ignored,
        /// and without a host nothing is sent.
        /// </summary>
        private void CancelUnconfirmedHostClose()
        {
            IntPtr host = FindEmbeddedHost();
            if (host == IntPtr.Zero)
                return;
            IntPtr ignoredResult;
            SendMessageTimeoutW(host, EmbeddedCloseUnboundCancel, Handle,
                IntPtr.Zero, 0x0002, 1000, out ignoredResult);
        }

        /// <summary>
        /// Returns true at once when hostRequest is Zero, so callers with no host request go ahead.
        /// Otherwise it sends the approved or cancelled message with the request id. Success
        /// requires both a nonzero send result and a nonzero acknowledgement from the host; any
        /// other outcome is logged and returns false.
        /// </summary>
        private bool NotifyEmbeddedHostCloseResult(bool approved, IntPtr hostRequest)
        {
            if (hostRequest == IntPtr.Zero)
                return true;
            IntPtr host = FindEmbeddedHost();
            IntPtr acknowledged;
            if (host == IntPtr.Zero ||
                SendMessageTimeoutW(host,
                    approved ? EmbeddedCloseApprovedMessage : EmbeddedCloseCancelledMessage,
                    Handle, hostRequest, 0x0002, 1000, out acknowledged) == IntPtr.Zero ||
                acknowledged == IntPtr.Zero)
            {
                RuntimeErrorLogger.Write("Combined host close notification",
                    new InvalidOperationException("Could not report the protected close result."));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks six conditions, and all must hold for an exit: nothing queued or in flight for
        /// printing, no pending print callbacks, no failed-order retry, both background workers
        /// idle and the dine-in gate inactive. Volatile.Read gets a fresh value of a counter that
        /// other threads change. When anything is busy it only shows a message and returns false;
        /// nothing is stopped.
        /// </summary>
        internal bool EnsurePrintIdleForExit()
        {
            if (printDispatchQueue.OutstandingCount == 0 &&
                Volatile.Read(ref pendingPrintCallbacks) == 0 &&
                !failedOrderRetryActive &&
                !BWCloudDownload.IsBusy &&
                !BWProcess.IsBusy &&
                !dineInOperationGate.IsActive)
                return true;
            MessageBox.Show(this,
                "Order syncing or printing is still active. Wait for all jobs and their results before closing or restarting.",
                "Orders or printing are busy",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        private bool StopSyncForExit(bool forced = false)
        {
            // The count is taken before stopping, so the log reports what the stop abandoned. For
            // example, a forced stop with 2 batches outstanding logs "Stopped with 2 print
            // batch(es)...".
            int outstandingBeforeStop = printDispatchQueue.OutstandingCount;
            // A forced stop ends the queue without condition. Otherwise TryStopWhenIdle can still
            // refuse if a job arrived after EnsurePrintIdleForExit returned, and the method
            // returns false before any timer is touched.
            if (forced)
                printDispatchQueue.Stop();
            else if (!printDispatchQueue.TryStopWhenIdle())
            {
                MessageBox.Show(this,
                    "A print job started during shutdown. Wait for it to finish and try again.",
                    "Print queue is busy",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            if (outstandingBeforeStop > 0)
                Logger("Stopped with " + outstandingBeforeStop +
                    " print batch(es) pending or in flight. The in-memory queue will not resume.");
            // Timers and workers are shut down only after the queue has stopped. The null checks
            // cover timers that exist only after InitializeDineInQueue and related setup.
            // BWProcess is asked to cancel and is then disposed.
            timer.Enabled = false;
            BWProcess.CancelAsync();
            timer1.Enabled = false;
            timerMerge.Enabled = false;
            if (timerDineInBatch != null)
                timerDineInBatch.Enabled = false;
            if (timerStartupSyncDelay != null)
                timerStartupSyncDelay.Enabled = false;
            if (timerClosedPeriodRetry != null)
                timerClosedPeriodRetry.Enabled = false;
            if (trayIcon != null)
                trayIcon.Visible = false;
            BWProcess.Dispose();
            return true;
        }

        /// <summary>
        /// Order matters: the idle check, then the sync stop, and only then allowProtectedExit is
        /// set. If either step refuses, the method returns with the flag unchanged. In embedded
        /// mode the form only closes; standalone, the application restarts.
        /// </summary>
        internal void RestartAfterHistoryClear()
        {
            if (!EnsurePrintIdleForExit())
                return;
            if (!StopSyncForExit())
                return;
            allowProtectedExit = true;
            if (Program.IsEmbeddedMode)
            {
                Close();
                return;
            }
            Application.Restart();
        }

        private void StopSyncAndClose()
        {
            Close();
        }

        /// <summary>
        /// Blank input gives the fallback. Names containing "print job", "re-print orders" or
        /// "cloud print" in any letter case are not treated as Windows printers and are also
        /// replaced by the fallback. For example, " Cloud Print 2 " gives the fallback, while "
        /// Kitchen " gives "Kitchen".
        /// </summary>
        private string WindowsPrinterOrDefault(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
                return fallback;
            string printer = value.Trim();
            if (printer.IndexOf("print job", StringComparison.OrdinalIgnoreCase) >= 0 ||
                printer.IndexOf("re-print orders", StringComparison.OrdinalIgnoreCase) >= 0 ||
                printer.IndexOf("cloud print", StringComparison.OrdinalIgnoreCase) >= 0)
                return fallback;
            return printer;
        }

        /// <summary>
        /// Returns an empty string for every index, so callers of WindowsPrinterOrDefault here fall
        /// back to an empty printer name.
        /// </summary>
        private string DefaultWindowsPrinter(int index)
        {
            return string.Empty;
        }

        /// <summary>
        /// Keeps the trimmed name only if it starts with \\ (a UNC network path, accepted without
        /// checking the list) or matches an installed printer, ignoring case. Otherwise it returns
        /// empty. For example, "\\srv\kitchen" is kept even when it is not installed, and "kitchen"
        /// is kept only if "Kitchen" is in the list.
        /// </summary>
        private static string AvailableWindowsPrinter(string value, System.Collections.Generic.IEnumerable<string> installed)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;
            string printer = value.Trim();
            if (!printer.StartsWith(@"\\", StringComparison.Ordinal) &&
                !installed.Any(item => string.Equals(item, printer, StringComparison.OrdinalIgnoreCase)))
                return string.Empty;
            return printer;
        }

        /// <summary>
        /// Saves three printer slots, each with a printer, a copy count and an auto-print flag,
        /// then the table-print flag and the timing and queue settings, all under CloudSync 1.0. An
        /// exception from any save skips the rest, so earlier keys may already be written while
        /// later ones are not, and the error is logged and shown.
        /// </summary>
        private void SaveMainSettings_Click(object sender, EventArgs e)
        {
            try
            {
                SaveRegitry("CloudSync", "1.0", "Printer Job", WindowsPrinterOrDefault(comboBoxPrinter1.Text, DefaultWindowsPrinter(1)));
                // The copy count falls back to "1". The preparing times and maximum processing
                // items fall back to "20" below, and the merge duration to "10".
                SaveRegitry("CloudSync", "1.0", "Copy Print", MainSettingOrDefault(textBoxPrint1.Text, "1"));
                SaveRegitry("CloudSync", "1.0", "Auto Print", checkBoxAutoPrint1.Checked.ToString());

                SaveRegitry("CloudSync", "1.0", "Printer Job 2", WindowsPrinterOrDefault(comboBoxPrinter2.Text, DefaultWindowsPrinter(2)));
                SaveRegitry("CloudSync", "1.0", "Copy Print 2", MainSettingOrDefault(textBoxPrint2.Text, "1"));
                SaveRegitry("CloudSync", "1.0", "Auto Print 2", checkBoxAutoPrint2.Checked.ToString());

                SaveRegitry("CloudSync", "1.0", "Printer Job 3", WindowsPrinterOrDefault(comboBoxPrinter3.Text, DefaultWindowsPrinter(3)));
                SaveRegitry("CloudSync", "1.0", "Copy Print 3", MainSettingOrDefault(textBoxPrint3.Text, "1"));
                SaveRegitry("CloudSync", "1.0", "Auto Print 3", checkBoxAutoPrint3.Checked.ToString());
                SaveRegitry("CloudSync", "1.0", "Disable Print on Table", checkBoxPrinntTable.Checked.ToString());

                SaveRegitry("CloudSync", "1.0", "Pickup Preparing Time", MainSettingOrDefault(comboBoxPickupPrepringTime.Text, "20"));
                SaveRegitry("CloudSync", "1.0", "Delivery Preparing Time", MainSettingOrDefault(comboBoxDeliveryPrepringTime.Text, "20"));
                SaveRegitry("CloudSync", "1.0", "Max Processing Item", MainSettingOrDefault(comboBoxMaxQueue.Text, "20"));
                SaveRegitry("CloudSync", "1.0", "Merge Duration", MainSettingOrDefault(comboBoxMergeDuration.Text, "10"));

                Logger("Main settings saved.");
                MessageBox.Show(this, "Settings saved successfully.", "Save", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Logger("Main settings could not be saved: " + ex.Message);
                MessageBox.Show(this, "Settings could not be saved.\r\n\r\n" + ex.Message, "Save failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Hides the older item and printer controls and places the remaining ones for a 1020x700
        /// client area. In embedded mode the minimum size is removed and auto-scroll is turned on,
        /// so the form can be made smaller than 900x700 and scrolled.
        /// </summary>
        private void ApplyReadableMainLayout()
        {
            foreach (var control in new Control[] {
                textBoxItem, textBoxQuantity, textBoxTotal, textBoxNote,
                label5, label6, label7, label8, label17, label16, label18,
                comboBoxPrinter1, comboBoxPrinter2, textBoxPrint1, textBoxPrint2,
                checkBoxAutoPrint1, checkBoxAutoPrint2,
                label9, label22, label23, label24, label25, label26,
                textBoxOrderType, comboBoxPickupPrepringTime, comboBoxDeliveryPrepringTime,
                comboBoxMaxQueue })
                control.Visible = false;

            ClientSize = new System.Drawing.Size(1020, 700);
            MinimumSize = new System.Drawing.Size(900, 700);
            if (Program.IsEmbeddedMode)
            {
                MinimumSize = System.Drawing.Size.Empty;
                AutoScroll = true;
                AutoScrollMinSize = System.Drawing.Size.Empty;
            }
            groupBox1.Height = 648;
            listViewDish.Top = 285;
            listViewDish.Height = 270;
            buttonSyncThis.Top = 585;
            buttonExit.Top = 585;
            textBoxLog.Top = 375;
            textBoxLog.Height = 280;
        }

        private void InitializeDineInQueue()
        {
            // The queue file sits next to the executable. The cross-table repair runs right after
            // loading, before any batch timer exists, so unsafe assignments are removed before
            // processing can use them.
            var path = Path.Combine(Application.StartupPath, "dinein-queue.json");
            dineInQueue = new DineInQueueStore(path);
            int repaired = dineInQueue.RepairUnsafeCrossTableAssignments();
            if (repaired > 0)
            {
                Logger("Safety repair removed " + repaired + " cross-table assignment(s). Those orders require Manual Assign.");
            }
            // Both timers are added to components, so they are disposed with the form. The
            // 30-second batch timer is not started here, but the two-minute closed-period retry
            // timer starts at once.
            timerDineInBatch = new System.Windows.Forms.Timer(components);
            timerDineInBatch.Interval = 30000;
            timerDineInBatch.Tick += new EventHandler(timerDineInBatch_Tick);

            timerClosedPeriodRetry = new System.Windows.Forms.Timer(components);
            timerClosedPeriodRetry.Interval = 120000; // two minutes
            // Exceptions from the retry are logged by type name only and swallowed, so the timer
            // keeps running and the next tick tries again.
            timerClosedPeriodRetry.Tick += delegate
            {
                try { RetryFailedOrders(true); }
                catch (Exception ex)
                { Logger("Closed-period retry deferred (" + ex.GetType().Name + ")."); }
            };
            timerClosedPeriodRetry.Start();

            // The panel buttons are built by hand at fixed coordinates inside groupBox2, in a
            // column starting at x=20 and 432 pixels wide, with rows at y=45, 150, 203, 256 and
            // 309; paired buttons share a row.
            pendingTablesButton = new System.Windows.Forms.Button();
            pendingTablesButton.Name = "buttonPendingTables";
            pendingTablesButton.Text = "OPEN PENDING TABLES";
            pendingTablesButton.Location = new System.Drawing.Point(20, 45);
            pendingTablesButton.Size = new System.Drawing.Size(182, 100);
            pendingTablesButton.UseVisualStyleBackColor = false;
            pendingTablesButton.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

            dineInTitleLabel = new System.Windows.Forms.Label();
            dineInTitleLabel.Name = "labelDineInBatching";
            dineInTitleLabel.Text = "Dine-in Order Batching";
            dineInTitleLabel.AutoSize = false;
            dineInTitleLabel.Location = new System.Drawing.Point(10, 10);
            dineInTitleLabel.Size = new System.Drawing.Size(452, 30);
            dineInTitleLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            dineInTitleLabel.BackColor = System.Drawing.Color.Transparent;

            pendingTablesButton.Click += new EventHandler(pendingTablesButton_Click);

            reprintButton = new System.Windows.Forms.Button();
            reprintButton.Name = "buttonReprint";
            reprintButton.Text = "REPRINT TODAY'S ORDER";
            reprintButton.Location = new System.Drawing.Point(20, 150);
            reprintButton.Size = new System.Drawing.Size(432, 48);
            reprintButton.UseVisualStyleBackColor = true;
            reprintButton.Click += new EventHandler(reprintButton_Click);
            exportDiagnosticsButton = new System.Windows.Forms.Button();
            exportDiagnosticsButton.Name = "buttonExportDiagnostics";
            exportDiagnosticsButton.Text = "EXPORT DIAGNOSTICS"; exportDiagnosticsButton.Location = new System.Drawing.Point(20, 203); exportDiagnosticsButton.Size = new System.Drawing.Size(282, 48);
            exportDiagnosticsButton.UseVisualStyleBackColor = true; exportDiagnosticsButton.Click += new EventHandler(exportDiagnosticsButton_Click);
            var printReportButton = new System.Windows.Forms.Button();
            printReportButton.Name = "buttonDailyPrintReport";
            printReportButton.Text = "PRINT REPORT";
            printReportButton.Location = new System.Drawing.Point(307, 203);
            printReportButton.Size = new System.Drawing.Size(145, 48);
            printReportButton.UseVisualStyleBackColor = true;
            // The print-report button is only a local variable, so it can be reached later only
            // through groupBox2.Controls or its Name.
            printReportButton.Click += delegate { OpenPrintReport(); };

            mapProblemFoodButton = new System.Windows.Forms.Button();
            mapProblemFoodButton.Name = "buttonMapProblemFood";
            mapProblemFoodButton.Text = "MAP PROBLEM FOOD && RETRY";
            mapProblemFoodButton.Location = new System.Drawing.Point(20, 256);
            mapProblemFoodButton.Size = new System.Drawing.Size(282, 48);
            mapProblemFoodButton.UseVisualStyleBackColor = false;
            mapProblemFoodButton.BackColor = System.Drawing.Color.Firebrick;
            mapProblemFoodButton.ForeColor = System.Drawing.Color.White;
            mapProblemFoodButton.Font = new System.Drawing.Font(
                System.Drawing.SystemFonts.MessageBoxFont.FontFamily, 10F, System.Drawing.FontStyle.Bold);
            mapProblemFoodButton.Click += new EventHandler(mapProblemFoodButton_Click);
            savedMappingsButton = new System.Windows.Forms.Button();
            savedMappingsButton.Name = "buttonSavedMappings";
            savedMappingsButton.Text = "SAVED MAPPINGS"; savedMappingsButton.Location = new System.Drawing.Point(307, 256);
            savedMappingsButton.Size = new System.Drawing.Size(145, 48); savedMappingsButton.UseVisualStyleBackColor = true;
            savedMappingsButton.Click += new EventHandler(savedMappingsButton_Click);
            retryFailedOrdersButton = new System.Windows.Forms.Button();
            retryFailedOrdersButton.Name = "buttonRetryFailedOrders";
            retryFailedOrdersButton.Text = "RETRY FAILED ORDERS";
            retryFailedOrdersButton.Location = new System.Drawing.Point(20, 309);
            retryFailedOrdersButton.Size = new System.Drawing.Size(217, 48);
            retryFailedOrdersButton.UseVisualStyleBackColor = true;
            retryFailedOrdersButton.Click += new EventHandler(retryFailedOrdersButton_Click);
            orderProblemsButton = new System.Windows.Forms.Button();
            orderProblemsButton.Name = "buttonOrderProblems";
            orderProblemsButton.Text = "ดูปัญหา / ERRORS";
            orderProblemsButton.Location = new System.Drawing.Point(242, 309);
            orderProblemsButton.Size = new System.Drawing.Size(210, 48);
            orderProblemsButton.UseVisualStyleBackColor = true;
            orderProblemsButton.Click += delegate { OpenOrderProblems(); };

            groupBox2.Text = string.Empty;
            groupBox2.Controls.Add(dineInTitleLabel);
            groupBox2.Controls.Add(pendingTablesButton);
            groupBox2.Controls.Add(reprintButton);
            groupBox2.Controls.Add(exportDiagnosticsButton);
            groupBox2.Controls.Add(printReportButton);
            groupBox2.Controls.Add(mapProblemFoodButton);
            groupBox2.Controls.Add(savedMappingsButton);
            groupBox2.Controls.Add(retryFailedOrdersButton);
            groupBox2.Controls.Add(orderProblemsButton);
            // The height of 372 fits the last button row, which runs from y=309 to 357.
            groupBox2.Height = 372;
            pendingTablesButton.BringToFront();
            reprintButton.BringToFront();
            exportDiagnosticsButton.BringToFront();
            printReportButton.BringToFront();
            mapProblemFoodButton.BringToFront();
            savedMappingsButton.BringToFront();
            retryFailedOrdersButton.BringToFront();
            // Two print-settings buttons are also brought forward. ApplyReadableMainLayout runs
            // last, after the panel has been filled.
            pickupDeliveryPrintSettingsButton.BringToFront(); mergePrintSettingsButton.BringToFront(); ApplyReadableMainLayout();
        }

        private void InitializeDailyOrderArchive()
        {
            // The archive file sits next to the executable, in the same folder as the dine-in
            // queue file.
            dailyOrderArchive = new DailyOrderArchive(Path.Combine(Application.StartupPath, "daily-orders.json"));
        }
        /// <summary>
        /// Needs a selected order row. The enabled state of the four timers is saved and the timers
        /// are stopped while operatorMappingActive is set; the finally block restores each timer,
        /// and timer1 resumes only if it was on and Licensed is still true. Dine-in orders go to
        /// the Pending Tables dialog instead. Other orders must be in the needs-attention file and
        /// need a token. Mapping, PrepareManualRetry and GetExecuted then run in that order.
        /// </summary>
        private void mapProblemFoodButton_Click(object sender, EventArgs e)
        {
            if (listViewOrders.SelectedItems.Count == 0)
            {
                MessageBox.Show(this, "Select the red Needs Attention order first.", "Select problem order", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            bool wasEnabled = timer1.Enabled;
            bool downloadWasEnabled = timer != null && timer.Enabled;
            bool dineInWasEnabled = timerDineInBatch != null && timerDineInBatch.Enabled;
            bool mergeWasEnabled = timerMerge.Enabled;
            operatorMappingActive = true;
            timer1.Enabled = false;
            if (timer != null) timer.Enabled = false;
            if (timerDineInBatch != null) timerDineInBatch.Enabled = false;
            timerMerge.Enabled = false;
            mapProblemFoodButton.Enabled = false;
            Logger("Automatic processing paused for problem-food mapping.");
            try
            {
                // The text of the row's first column is used as the order id for the lookup and
                // the later calls.
                string orderId = listViewOrders.SelectedItems[0].Text;
                OrderClass order = CloudOrders == null ? null :
                    CloudOrders.FirstOrDefault(item => item != null && item._id == orderId);
                if (order != null && IsDineIn(order))
                {
                    MessageBox.Show(this, "The problem order is Dine-in. Select its table in Pending Tables, then choose Edit Food.",
                        "Dine-in food mapping", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Opens Pending Tables inside the try, so the timers stay paused for that
                    // whole dialog and are restored by the finally block after it closes.
                    pendingTablesButton_Click(sender, e); return;
                }
                string stateFile = Application.StartupPath + "\\needs-attention.txt";
                if (!SyncSafety.IsNeedsAttention(stateFile, orderId))
                {
                    MessageBox.Show(this, "The selected order is not in Needs Attention.", "No mapping required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                string token = GetToken();
                if (string.IsNullOrWhiteSpace(token))
                {
                    MessageBox.Show(this, "SambaPOS token is unavailable. The order remains held.",
                        "Mapping unavailable", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // When mapping returns false, no retry is prepared or run, and the order stays
                // held.
                if (!TryMapOnlineNeedsAttention(orderId, token)) return;
                PrepareManualRetry(orderId);
                GetExecuted(orderId, token);
            }
            finally
            {
                operatorMappingActive = false;
                mapProblemFoodButton.Enabled = true;
                if (timer != null) timer.Enabled = downloadWasEnabled;
                if (timerDineInBatch != null) timerDineInBatch.Enabled = dineInWasEnabled;
                timerMerge.Enabled = mergeWasEnabled;
                timer1.Enabled = wasEnabled && Licensed;
                Logger("Automatic processing resumed after problem-food mapping.");
            }
        }

        /// <summary>
        /// Uses the same pause and restore of the four timers around the modal dialog. The dialog
        /// gets one delegate to list saved product mappings and one to remove a mapping by online
        /// name.
        /// </summary>
        private void savedMappingsButton_Click(object sender, EventArgs e)
        {
            bool wasEnabled = timer1.Enabled;
            bool downloadWasEnabled = timer != null && timer.Enabled;
            bool dineInWasEnabled = timerDineInBatch != null && timerDineInBatch.Enabled;
            bool mergeWasEnabled = timerMerge.Enabled;
            operatorMappingActive = true;
            timer1.Enabled = false;
            if (timer != null) timer.Enabled = false;
            if (timerDineInBatch != null) timerDineInBatch.Enabled = false;
            timerMerge.Enabled = false;
            savedMappingsButton.Enabled = false;
            try
            {
                using (var form = new SavedProductMappingsForm(
                    () => SyncSafety.ProductMappingsForDiagnostics(),
                    onlineName => SyncSafety.RemoveProductMapping(onlineName)))
                    form.ShowDialog(this);
            }
            finally
            {
                operatorMappingActive = false;
                savedMappingsButton.Enabled = true;
                if (timer != null) timer.Enabled = downloadWasEnabled;
                if (timerDineInBatch != null) timerDineInBatch.Enabled = dineInWasEnabled;
                timerMerge.Enabled = mergeWasEnabled;
                timer1.Enabled = wasEnabled && Licensed;
            }
        }

        /// <summary>
        /// Does nothing when the merge function is hidden or the queue was never initialized. The
        /// dialog gets callbacks for hold, cancel, process-now, table assignment, dish replacement,
        /// product listing, the batch window, diagnostics export and marking a ticket merged. The
        /// button state is refreshed after the dialog closes.
        /// </summary>
        private void pendingTablesButton_Click(object sender, EventArgs e)
        {
            if (hideMergeFunction || dineInQueue == null)
                return;
            using (var form = new PendingTablesForm(dineInQueue, RefreshPendingTableButton, orderId =>
                dineInQueue.Hold(orderId, "Held by operator."), orderId =>
                dineInQueue.Cancel(orderId, "Cancelled by operator."), orderId =>
            {
                // Process-now returns true when the order is no longer pending. If it already has
                // ticket print data, the failed-prints view opens and false is returned, so the
                // order is not processed again.
                var item = dineInQueue.SnapshotPending().FirstOrDefault(candidate => string.Equals(candidate.OrderId, orderId, StringComparison.Ordinal));
                if (item == null) return true;
                if (item.Print != null && item.Print.HasTicket)
                {
                    OpenFailedPrints();
                    return false;
                }
                // The batch window is clamped to 30–86400 seconds; for example, a setting of 10
                // gives 30 and 100000 gives 86400.
                int windowSeconds = Math.Max(30, Math.Min(86400, dineInBatchWindowSeconds));
                var group = dineInQueue.Groups(windowSeconds, DateTime.UtcNow, null)
                    .FirstOrDefault(candidate => candidate.Items.Any(x => string.Equals(x.OrderId, orderId, StringComparison.Ordinal)));
                // All order ids in the group are taken before processing, so success means the
                // whole group left the pending list, not just the selected order.
                string[] groupIds = group == null ? new[] { orderId } : group.Items.Select(x => x.OrderId).ToArray();
                dineInQueue.ProcessNow(orderId);
                ProcessDineInQueue(true, orderId);
                var after = new HashSet<string>(
                    dineInQueue.SnapshotPending().Select(candidate => candidate.OrderId),
                    StringComparer.Ordinal);
                return groupIds.All(id => !after.Contains(id));
            }, (orderId, table) =>
            {
                // When the table query returns nothing, the operator must confirm the typed name,
                // with No as the default button, and the trimmed name is assigned as typed. When
                // tables are returned, only an exact, unique match from TableMatcher (with no
                // aliases) is accepted.
                var tables = QueryTableEntities(Token);
                if (tables.Count == 0)
                {
                    var choice = MessageBox.Show(this,
                        "This SambaPOS version cannot provide its table list through GraphQL.\r\n\r\n" +
                        "Assign the exact table name \"" + table + "\" entered by the operator?",
                        "Confirm manual table", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                    if (choice != DialogResult.Yes) return;
                    // AssignTable returns false when the table conflicts with another requested
                    // table, and nothing is processed in that case.
                    if (!dineInQueue.AssignTable(orderId, table.Trim()))
                    {
                        MessageBox.Show(this, "This table assignment conflicts with another requested table and was blocked.",
                            "Unsafe table assignment blocked", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    Logger("Assigned only the selected order to table " + table.Trim() + "; it will remain queued until its batch window is due.");
                    // Processing with false and this order id follows the log text: the order
                    // stays queued until its batch window is due.
                    ProcessDineInQueue(false, orderId);
                    return;
                }
                IEnumerable<TableAlias> aliases =
                    Enumerable.Empty<TableAlias>();
                TableMatchResult result = TableMatcher.Resolve(
                    table, tables, aliases);
                if (result.Kind != TableMatchKind.Exact)
                {
                    Logger("Manual table assignment rejected because it did not uniquely match a live SambaPOS table.");
                    MessageBox.Show(this, "The table name did not uniquely match a current SambaPOS table. No assignment was saved.",
                        "Table not assigned", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (!dineInQueue.AssignTable(orderId, result.Entity))
                {
                    MessageBox.Show(this, "This table assignment conflicts with another requested table and was blocked.",
                        "Unsafe table assignment blocked", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                Logger("Assigned only the selected order to verified table " + result.Entity + "; it will remain queued until its batch window is due.");
                ProcessDineInQueue(false, orderId);
            }, (orderId, dishIndex, replacement) =>
            {
                // The original dish name comes from the payload's "dishes" array at dishIndex and
                // is empty when the index is out of range. The replacement must equal a current
                // product name after NormalizeForComparison, ignoring case; otherwise the callback
                // returns 0 and nothing changes.
                var pending = dineInQueue.SnapshotPending()
                    .FirstOrDefault(item => string.Equals(item.OrderId, orderId, StringComparison.Ordinal));
                JArray oldDishes = pending == null || pending.OrderPayload == null ? null :
                    pending.OrderPayload["dishes"] as JArray;
                string originalName = oldDishes != null && dishIndex >= 0 &&
                    dishIndex < oldDishes.Count ?
                    Convert.ToString(oldDishes[dishIndex]["name"]).Trim() : string.Empty;
                var products = QueryProduct(Token, string.Empty);
                bool valid = products != null && products.Children().Any(product =>
                    string.Equals(SyncSafety.NormalizeForComparison(
                            Convert.ToString(product["name"])),
                        SyncSafety.NormalizeForComparison(replacement),
                        StringComparison.OrdinalIgnoreCase));
                if (!valid)
                {
                    Logger("Rejected food mapping because the replacement is not a current SambaPOS product.");
                    return 0;
                }
                int replaced = dineInQueue.ReplaceDishNameForCurrentErrorBatch(
                    orderId, dishIndex, replacement);
                // The mapping is saved only when at least one line was actually replaced, so a
                // rejected or empty replacement leaves no saved mapping.
                if (replaced > 0)
                {
                    SyncSafety.RememberProductMapping(originalName, replacement);
                    Logger("Operator temporarily changed " + replaced +
                        " food line(s) in one failed Dine-in table batch and saved the product mapping.");
                }
                return replaced;
            }, () =>
            {
                // Reuses the current Token or fetches a new one and stores it back. No token or a
                // null query result gives an empty list. Names are trimmed, de-duplicated ignoring
                // case and sorted, so "Soup" and " soup " become one entry.
                string activeToken = string.IsNullOrWhiteSpace(Token)
                    ? GetToken() : Token;
                Token = activeToken;
                if (string.IsNullOrWhiteSpace(activeToken))
                    return new List<string>();
                var products = QueryProduct(activeToken, string.Empty);
                if (products == null)
                    return new List<string>();
                return products.Children()
                    .Select(product => Convert.ToString(product["name"]))
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Select(name => name.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }, () => dineInBatchWindowSeconds, owner => ExportDiagnostics(owner),
                orderId => MarkExistingDineInTicketMerged(orderId)))
            {
                form.ShowDialog(this);
            }
            RefreshPendingTableButton();
        }
    }
}
