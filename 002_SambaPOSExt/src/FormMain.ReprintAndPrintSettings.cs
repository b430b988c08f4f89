/*
 * Handles operator actions around printing. It resolves a dine-in ticket group stuck in Needs
 * Attention as merged without printing it, queues manual reprints through the reviewed print
 * queue, exports a diagnostics ZIP with sensitive values removed, and edits two printer slots each
 * for Dine-in and Pickup / Delivery. The code shares the dine-in queue, the print dispatch queue,
 * the pending print callback counter, the print review store and the dine-in operation gate.
 * Printer settings are read from and written to registry values under "CloudSync" / "1.0", with
 * each key name ending in slot suffix 1 or 2. A password-grant request obtains an access token.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using GraphQL.Client.Http;
using System.Net.Http;
using System.Management;
using System.Net;
using System.Windows.Forms;
using System.Data;
using GraphQL.Client.Serializer.Newtonsoft;
using System.IO.Compression;
using System.ServiceProcess;
using System.Threading;

namespace SambaPOSExt
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Returns true only after the whole ticket group has been resolved. Every refusal shows a
        /// message and returns false, and all refusals before the save step change no state.
        /// </summary>
        private bool MarkExistingDineInTicketMerged(string orderId)
        {
        IDisposable operationLease;
        // The lease is held for the whole method and released in the finally block. TryEnter fails
        // at once instead of waiting while dine-in processing holds the gate.
        if (!dineInOperationGate.TryEnter(out operationLease)) { MessageBox.Show(this, "Dine-in processing is active. Wait for it to finish, then try again.", "Dine-in is busy", MessageBoxButtons.OK, MessageBoxIcon.Information); return false; }
        try
        {
        // Both outstanding dispatch work and callbacks that have not yet run are checked, because
        // either could still change the state of queued items.
        if (printDispatchQueue.OutstandingCount != 0 || Volatile.Read(ref pendingPrintCallbacks) != 0)
        { MessageBox.Show(this, "Printer work or a completion callback is still pending. Wait until the print queue is idle.", "Print queue is busy", MessageBoxButtons.OK, MessageBoxIcon.Information); return false; }

        // A single snapshot feeds both the selection and the group lookup, so the two agree with
        // each other.
        var queueSnapshot = dineInQueue.SnapshotPending();
        var selected = queueSnapshot.FirstOrDefault(item => string.Equals(item.OrderId, orderId, StringComparison.Ordinal));
        // Only an item whose ticket already exists in SambaPOS (HasTicket) can be resolved here.
        // Items in any other status are refused.
        if (selected == null || selected.Status != DineInQueueStatus.NeedsAttention || selected.Print == null || !selected.Print.HasTicket)
        {
        MessageBox.Show(this, "Only an existing SambaPOS ticket in Needs Attention can be marked merged.", "Ticket cannot be resolved", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
        }

        var ticketId = selected.Print.TicketId;
        // The group is every snapshot item carrying the same TicketId. The selected item matches
        // its own id, so the group has at least one member.
        var ticketOrders = queueSnapshot.Where(item => item.Print != null && string.Equals(item.Print.TicketId, ticketId, StringComparison.Ordinal)).ToArray();
        // The whole group must be in Needs Attention at the same table. For example, a three-order
        // group with one order back in processing is refused, and nothing is changed.
        if (ticketOrders.Length == 0 || ticketOrders.Any(item => item.Status != DineInQueueStatus.NeedsAttention || !string.Equals(item.AssignedTable, selected.AssignedTable, StringComparison.Ordinal)))
        { MessageBox.Show(this, "The complete ticket group is not in a safe manual-review state. No items were changed.", "Ticket group is active", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }

        // The default button is No (Button2), so pressing Enter cancels instead of confirming.
        if (MessageBox.Show(this, "Ticket " + ticketId + " already exists in SambaPOS. Its paper output is unknown.\r\n\r\nThis will mark the complete group as merged and remove it from the merge queue. It will NOT print, recreate, or resend the ticket. Resolve printing separately from FAILED PRINTS. Continue?", "Mark existing ticket merged", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return false;
        // The print queue is checked again because printing can start while the modal confirmation
        // is open.
        if (printDispatchQueue.OutstandingCount != 0 || Volatile.Read(ref pendingPrintCallbacks) != 0)
        { MessageBox.Show(this, "Printer work started while you were confirming. No merge state was changed; wait for the print queue to become idle.", "Print queue is busy", MessageBoxButtons.OK, MessageBoxIcon.Information); return false; }
        var orderIds = ticketOrders.Select(item => item.OrderId).ToArray();
        // The review record must be written before the queue changes, so unavailable storage stops
        // the method before any change.
        if (pickupPrintReview == null || !pickupPrintReview.IsOperational) { MessageBox.Show(this, "Print review storage is unavailable. No queue state was changed.", "Cannot preserve print review", MessageBoxButtons.OK, MessageBoxIcon.Error); return false; }
        try
        {
        // The review record is written first and the queue is resolved second. If resolution fails
        // or throws, a review record can exist while the orders stay queued, as the error message
        // says.
        pickupPrintReview.EnsureLegacyDineInReview(ticketId, orderIds, selected.AssignedTable);
        // False means the group changed between the snapshot and the resolve call. The queue is
        // left as it was.
        if (!dineInQueue.ResolveExistingMergedBatch(orderIds, ticketId))
        { MessageBox.Show(this, "The ticket group changed before it could be resolved. No print was submitted.", "Ticket group changed", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
        }
        catch (Exception reviewEx) { Logger("Existing Dine-in ticket " + ticketId + " could not be locally resolved; no print was submitted: " + reviewEx.Message); MessageBox.Show(this, "Could not safely save the merge-state change. The ticket may have a print-review record, but remains in the merge queue. It was not printed or recreated.\r\n\r\n" + reviewEx.Message, "Ticket remains in merge queue", MessageBoxButtons.OK, MessageBoxIcon.Error); return false; }
          Logger("Operator marked existing Dine-in ticket " + ticketId + " merged; print status remains a separate review. No print or new ticket was submitted.");
        // Both refreshes run after the orders leave the queue, so the pending count and print
        // status reflect the removal.
        RefreshPendingTableButton();
        RefreshPrintQueueStatus();
         return true;
        }
        finally { operationLease.Dispose(); }
         }

        /// <summary>
        /// Lets the operator pick one of today's archived orders. It resolves the table and ticket,
        /// builds the destination list, renders a model and submits it to QueueReviewedPrint. Its
        /// completion callback logs and reports each destination's outcome.
        /// </summary>
        private void reprintButton_Click(object sender, EventArgs e)
        {
        // Without an archive the click does nothing and shows no message.
        if (dailyOrderArchive == null) return;

        using (var picker = new ReprintForm(dailyOrderArchive.Today(DateTime.Now)))
        {
        if (picker.ShowDialog(this) != DialogResult.OK || picker.SelectedOrder == null) return;
        var reprintOrderId = picker.SelectedOrder._id;
        // An order that already has a print-review failure opens the Failed Prints view instead,
        // and nothing is queued. A failure with null OrderIds is treated as empty.
        if (pickupPrintReview != null && pickupPrintReview.Failures.Any(item => (item.OrderIds ?? new string[0]).Contains(reprintOrderId))) { OpenFailedPrints(); return; }
        var dineIn = IsDineIn(picker.SelectedOrder);
        string reprintTable = null;
        var reprintTicketId = reprintOrderId;
        if (dineIn)
        {
        var state = dineInQueue == null ? null : dineInQueue.SnapshotState();
        // History is searched before current items, so a history entry wins when the order appears
        // in both.
        var queued = state == null ? null : state.History.Concat(state.Items).FirstOrDefault(item => string.Equals(item.OrderId, reprintOrderId, StringComparison.Ordinal));
        // A dine-in reprint needs a confirmed table and an existing ticket from local state.
        // Otherwise it is refused, and the ticket is not rebuilt from the cloud order.
        if (queued == null || queued.Print == null || !queued.Print.HasTicket || string.IsNullOrWhiteSpace(queued.AssignedTable))
        { MessageBox.Show(this, "This Dine-in order has no confirmed table and ticket in local history. No reprint was queued; check the original ticket before printing.", "Dine-in reprint unavailable", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        reprintTable = queued.AssignedTable;
        reprintTicketId = queued.Print.TicketId;
        }
        var destinations = new List<PrintTarget>();
        // Choosing Both sets both flags, which yields a receipt destination and a kitchen
        // destination.
        bool wantsReceipt = picker.SelectedDestination == ReprintDestination.Receipt || picker.SelectedDestination == ReprintDestination.Both;
        bool wantsKitchen = picker.SelectedDestination == ReprintDestination.Kitchen || picker.SelectedDestination == ReprintDestination.Both;
        if (dineIn)
        {
        // Each matching dine-in job is copied into a new PrintTarget whose Copies is the picker's
        // count. The configured jobs themselves are not modified.
        foreach (PrintTarget target in DineInPrinterJobs().Where(job => (wantsReceipt && job.Kind == ThermalTemplateKind.Receipt) || (wantsKitchen && job.Kind == ThermalTemplateKind.Kitchen)))
        destinations.Add(new PrintTarget { Mode = target.Mode, WindowsName = target.WindowsName, Address = target.Address, Port = target.Port, Kind = target.Kind, Copies = picker.SelectedCopies });
        if (destinations.Count == 0)
        { MessageBox.Show(this, "No active Dine-in printer matches the selected destination. Configure and enable the Dine-in printer before reprinting.", "Dine-in reprint unavailable", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        }
        else
        {
        // Pickup / Delivery uses slot 1 for the receipt and slot 2 for the kitchen. Each uses the
        // on-screen printer name or falls back to that slot's default Windows printer.
        if (wantsReceipt) destinations.Add(PrinterTarget("Pickup Delivery", 1, WindowsPrinterOrDefault(comboBoxPrinter1.Text, DefaultWindowsPrinter(1)), picker.SelectedCopies, ThermalTemplateKind.Receipt));
        if (wantsKitchen) destinations.Add(PrinterTarget("Pickup Delivery", 2, WindowsPrinterOrDefault(comboBoxPrinter2.Text, DefaultWindowsPrinter(2)), picker.SelectedCopies, ThermalTemplateKind.Kitchen));
        }
        Logger("Manual Reprint started for cloud order " + reprintOrderId + " (destination " + picker.SelectedDestination + ", copies " + picker.SelectedCopies + ").");
        ThermalReceiptModel model;
        try
        {
        // Dine-in renders the single order with its stored table and ticket id. Pickup / Delivery
        // uses the cloud order id as the ticket id. A rendering exception is reported, and nothing
        // is queued.
        model = dineIn ? WindowsPrintRenderer.BuildDineInModel(new[] { picker.SelectedOrder }, reprintTable, reprintTicketId) : WindowsPrintRenderer.BuildOrderModel(picker.SelectedOrder, reprintOrderId, null);
        }
        catch (Exception ex) { ReportPrintFailure("Manual reprint " + reprintOrderId, "Receipt model could not be created; no print was queued: " + ex.Message, null, false); return; }
 
        // The invalid-handle retry setting is read separately for the Dine-in and Pickup Delivery
        // scopes.
        var reprintRecoveryEnabled = InvalidHandleRetryEnabled(dineIn ? "Dine-in Invalid Handle Retry" : "Pickup Delivery Invalid Handle Retry");
        // QueueReviewedPrint returns false when the job is not accepted. The callback reads
        // results by the same index as destinations, so results[i] is the outcome for
        // destinations[i].
        if (!QueueReviewedPrint(dineIn ? "Dine-in" : "Manual", reprintTicketId, new[] { reprintOrderId }, reprintTable, model, destinations, reprintRecoveryEnabled, results =>
        {
        for (var index = 0; index < destinations.Count; index++)
        {
        var target = destinations[index]; var result = results[index];
        Logger("Manual Reprint " + target.Name + " outcome for cloud order " + reprintOrderId + ": " + target.OutcomeText(result) + (string.IsNullOrWhiteSpace(result.Error) ? string.Empty : " (" + result.Error + ")"));
        // Each failed destination is reported separately, and the message asks the operator to
        // check for a printed copy so duplicates are avoided.
        if (result.Outcome != WindowsPrintOutcome.Success) ReportPrintFailure("Manual reprint " + reprintOrderId, target.Name + ": " + result.Error + ". Check for a printed copy before reprinting.", null, false);
        }
        RefreshPrintQueueStatus();
        }))
        {
        // Nothing was submitted, so this failure report is the only record of the attempt.
        ReportPrintFailure("Manual reprint " + reprintOrderId, "Print queue is full or stopping. No manual reprint was submitted.", null, false);
        return;
        }
        Logger("Manual Reprint queued for " + reprintOrderId + ".");
        RefreshPrintQueueStatus();
         }
        }

        private void exportDiagnosticsButton_Click(object sender, EventArgs e)
        {
              // Uses this form as the owner for the save dialog and all message boxes.
              ExportDiagnostics(this);
        }

        /// <summary>
        /// Asks for a ZIP path, refreshes the SambaPOS product query, then passes the log, stored
        /// errors, queue state, product query results, values to scrub and the daily print report
        /// to DiagnosticsExporter. Any exception is logged and shown, and the method returns
        /// normally.
        /// </summary>
        private void ExportDiagnostics(IWin32Window owner)
        {
        // A null owner falls back to this form.
        var ownerWindow = owner ?? (IWin32Window)this;
        try
        {
        // The suggested file name embeds the local time in yyyyMMdd-HHmmss format, so repeated
        // exports get distinct default names.
        using (var dialog = new SaveFileDialog { Title = "Export Diagnostics", Filter = "ZIP archive (*.zip)|*.zip", DefaultExt = "zip", AddExtension = true, FileName = "SambaPOSExt-Diagnostics-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip" })
         {
         if (dialog.ShowDialog(ownerWindow) != DialogResult.OK) return;
         var waitCursor = Cursor.Current;
         try
         {
         Cursor.Current = Cursors.WaitCursor;
         // Queries products with the current token just before export, so the lastSambaProduct*
         // fields passed below are current. The cursor is restored even if the query throws, and a
         // throw skips the export.
         QueryProduct(Token, string.Empty);
         }
         finally { Cursor.Current = waitCursor; }
         // The queue snapshot and print report are optional, and a placeholder string replaces the
         // report when none exists.
         var path = DiagnosticsExporter.Export(dialog.FileName, textBoxLog.Text, ReadStoredErrors(), dineInQueue == null ? null : dineInQueue.SnapshotState(), lastSambaProductNames, lastSambaProductQuerySucceeded, lastSambaProductQueryUtc, DiagnosticSensitiveValues(), dailyPrintReport == null ? "Print report unavailable." : dailyPrintReport.Read());
          Logger("Diagnostics exported with sensitive values removed.");
          MessageBox.Show(ownerWindow, "Diagnostics ZIP created successfully:\r\n\r\n" + path + "\r\n\r\nYou can attach this ZIP for investigation.", "Export Diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        }
        catch (Exception ex)
        {
        // Only the exception type is logged, while the dialog shows the full message to the
        // operator.
        Logger("Diagnostics export failed (" + ex.GetType().Name + ").");
        MessageBox.Show(ownerWindow, "Diagnostics ZIP could not be created.\r\n\r\n" + ex.Message, "Export Diagnostics failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

        /// <summary>
        /// Collects the strings to be removed from the export: the token, stored credentials and
        /// restaurant identifiers, the on-screen customer fields, and each cloud order's id and
        /// customer details. Null orders are skipped, but null field values can still be added to
        /// the list.
        /// </summary>
        private IEnumerable<string> DiagnosticSensitiveValues()
        {
        var values = new List<string> { Token, LoadRegitry("CloudSync", "1.0", "Password"), LoadRegitry("CloudSync", "1.0", "Username"), LoadRegitry("CloudSync", "1.0", "Restaurant API"), LoadRegitry("CloudSync", "1.0", "Restaurant ID"), textBoxCustomer.Text, textBoxPhone.Text, textBoxAddress.Text };
        // A null CloudOrders list is treated as empty.
        foreach (var currentOrder in CloudOrders ?? new List<OrderClass>())
        {
         if (currentOrder == null) continue;
            values.Add(currentOrder._id);
        if (currentOrder.customer != null) { values.Add(currentOrder.customer.name); values.Add(currentOrder.customer.phone); values.Add(currentOrder.customer.email); values.Add(currentOrder.customer.zip); values.Add(currentOrder.customer.region); values.Add(currentOrder.customer.country); values.Add(currentOrder.customer.city); }
        }
        return values;
        }

        /// <summary>
        /// Shows the pending dine-in count in the button label, such as "Pending Tables (3)", and
        /// plain "Pending Tables" at zero. hideMergeFunction hides and disables the button whatever
        /// the count is.
        /// </summary>
        private void RefreshPendingTableButton()
        {
        if (pendingTablesButton == null || dineInQueue == null) return;
        var pending = dineInQueue.SnapshotPending().Count;
        pendingTablesButton.Text = pending > 0 ? "Pending Tables (" + pending + ")" : "Pending Tables";
        pendingTablesButton.Enabled = !hideMergeFunction;
        pendingTablesButton.Visible = !hideMergeFunction;
        }

        /// <summary>
        /// Loads both Dine-in slots from the registry, opens MergePrintSettingsForm, and on OK
        /// saves blank lines, slot values and network settings.
        /// </summary>
        private void ShowMergePrintSettings(object sender, EventArgs e)
        {
        string[] modes; string[] addresses; int[] ports;
        // Installed printer names are deduplicated case-insensitively, and blank names are
        // dropped.
        var available = PrinterSettings.InstalledPrinters.Cast<string>().Where(name => !String.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var fallback = DefaultWindowsPrinter(1);
        var enabled = new bool[2];
        var jobs = new string[2];
        var copies = new int[2];
        for (var i = 0; i < 2; i++)
        {
        var suffix = (i + 1).ToString();
        bool parsed;
        var autoPrint = LoadRegitry("CloudSync", "1.0", "Table Auto Print " + suffix);
        // A missing or unparsable auto-print value means enabled for slot 1 and disabled for slot
        // 2.
        enabled[i] = bool.TryParse(autoPrint, out parsed) ? parsed : i == 0;
        // The saved name, or that slot's default, is then matched against the installed printers.
        // The warning below treats a blank result for a non-blank saved name as a printer that is
        // not installed.
        jobs[i] = AvailableWindowsPrinter(WindowsPrinterOrDefault(LoadRegitry("CloudSync", "1.0", "Table Printer Job " + suffix), i == 0 ? fallback : DefaultWindowsPrinter(2)), available);
        int parsedCopies;
        // Copies are clamped to 1..20, so 0 becomes 1 and 35 becomes 20. An unparsable value gives
        // 1.
        copies[i] = int.TryParse(LoadRegitry("CloudSync", "1.0", "Table Copy Print " + suffix), out parsedCopies) ? Math.Max(1, Math.Min(20, parsedCopies)) : 1;
        }
        ReadNetworkPrinterSettings("Dine-in", out modes, out addresses, out ports);
        // This warning is advisory only, and the settings dialog still opens afterwards.
        if (Enumerable.Range(0, 2).Any(i => enabled[i] && modes[i] == "Windows" && !string.IsNullOrWhiteSpace(LoadRegitry("CloudSync", "1.0", "Table Printer Job " + (i + 1))) && String.IsNullOrWhiteSpace(jobs[i]))) MessageBox.Show(this, "A saved Dine-in Windows printer is not installed. Select an available printer before saving or printing.", "Printer Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        int blankLines;
        // If the blank lines cannot be read, the method returns before the dialog is shown.
        try { blankLines = WindowsPrintRenderer.LoadLeadingBlankLines("Dine-in"); }
        catch (Exception ex) { MessageBox.Show(this, "Could not read Dine-in blank lines: " + ex.Message, "Printer Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        using (var settingsForm = new MergePrintSettingsForm(available, enabled, jobs, copies, "Dine-in / Merge Printer Setup", modes, addresses, ports, blankLines))
        {
        if (settingsForm.ShowDialog(this) != DialogResult.OK) return;
        // Blank lines are saved first. If that save fails, the method returns before any slot or
        // network value is written.
        try { WindowsPrintRenderer.SaveLeadingBlankLines("Dine-in", settingsForm.LeadingBlankLines); }
        catch (Exception ex) { MessageBox.Show(this, "Could not save Dine-in blank lines: " + ex.Message, "Printer Setup", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
        for (var i = 0; i < 2; i++)
         {
         var suffix = (i + 1).ToString();
         SaveRegitry("CloudSync", "1.0", "Table Auto Print " + suffix, settingsForm.EnabledPrinters[i].ToString());
        SaveRegitry("CloudSync", "1.0", "Table Printer Job " + suffix, settingsForm.PrinterJobs[i]);
        SaveRegitry("CloudSync", "1.0", "Table Copy Print " + suffix, settingsForm.Copies[i].ToString());
         }
         SaveNetworkPrinterSettings("Dine-in", settingsForm);
        Logger("Dine-in / Merge printer settings saved from the main screen.");
        }
        }

        /// <summary>
        /// Unlike the Dine-in setup, this reads its starting values from the on-screen controls
        /// instead of the registry. On OK it updates those controls and the registry together.
        /// </summary>
        private void ShowPickupDeliveryPrintSettings(object sender, EventArgs e)
        {
        var available = PrinterSettings.InstalledPrinters.Cast<string>().Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        string[] modes; string[] addresses; int[] ports;
        var enabled = new[] { checkBoxAutoPrint1.Checked, checkBoxAutoPrint2.Checked };
        var jobs = new[]
        {
        AvailableWindowsPrinter(WindowsPrinterOrDefault(comboBoxPrinter1.Text, string.Empty), available),
        AvailableWindowsPrinter(WindowsPrinterOrDefault(comboBoxPrinter2.Text, string.Empty), available)
        };
        int printOne; int printTwo;
        // A failed parse leaves 0, which the clamp below turns into 1.
        int.TryParse(textBoxPrint1.Text, out printOne); int.TryParse(textBoxPrint2.Text, out printTwo);
        var copies = new[] { Math.Max(1, Math.Min(20, printOne)), Math.Max(1, Math.Min(20, printTwo)) };
        ReadNetworkPrinterSettings("Pickup Delivery", out modes, out addresses, out ports);
        // The saved Pickup / Delivery printer names use the keys "Printer Job" and "Printer Job
        // 2", not suffix-numbered keys.
        if (Enumerable.Range(0, 2).Any(i => enabled[i] && modes[i] == "Windows" && !string.IsNullOrWhiteSpace(LoadRegitry("CloudSync", "1.0", i == 0 ? "Printer Job" : "Printer Job 2")) && string.IsNullOrWhiteSpace(jobs[i]))) MessageBox.Show(this, "A saved Pickup / Delivery Windows printer is not installed. Select an available printer before saving or printing.", "Printer Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        int blankLines;
        try { blankLines = WindowsPrintRenderer.LoadLeadingBlankLines("Pickup Delivery"); }
        catch (Exception ex) { MessageBox.Show(this, "Could not read Pickup / Delivery blank lines: " + ex.Message, "Printer Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        using (var settingsForm = new MergePrintSettingsForm(available, enabled, jobs, copies, "Pickup / Delivery Printer Setup", modes, addresses, ports, blankLines))
        {
        if (settingsForm.ShowDialog(this) != DialogResult.OK) return;
        try { WindowsPrintRenderer.SaveLeadingBlankLines("Pickup Delivery", settingsForm.LeadingBlankLines); }
        catch (Exception ex) { MessageBox.Show(this, "Could not save Pickup / Delivery blank lines: " + ex.Message, "Printer Setup", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
        // The controls are updated before the registry, so the screen matches what the registry
        // writes save.
        checkBoxAutoPrint1.Checked = settingsForm.EnabledPrinters[0]; checkBoxAutoPrint2.Checked = settingsForm.EnabledPrinters[1];
        comboBoxPrinter1.Text = settingsForm.PrinterJobs[0]; comboBoxPrinter2.Text = settingsForm.PrinterJobs[1];
        textBoxPrint1.Text = settingsForm.Copies[0].ToString(); textBoxPrint2.Text = settingsForm.Copies[1].ToString();
        SaveRegitry("CloudSync", "1.0", "Auto Print", settingsForm.EnabledPrinters[0].ToString()); SaveRegitry("CloudSync", "1.0", "Printer Job", settingsForm.PrinterJobs[0]); SaveRegitry("CloudSync", "1.0", "Copy Print", settingsForm.Copies[0].ToString());
        SaveRegitry("CloudSync", "1.0", "Auto Print 2", settingsForm.EnabledPrinters[1].ToString()); SaveRegitry("CloudSync", "1.0", "Printer Job 2", settingsForm.PrinterJobs[1]); SaveRegitry("CloudSync", "1.0", "Copy Print 2", settingsForm.Copies[1].ToString());
        SaveNetworkPrinterSettings("Pickup Delivery", settingsForm);
        Logger("Pickup / Delivery printer settings saved from the main screen.");
        }
        }


        /// <summary>
        /// Reads mode, address and port for slots 1 and 2 of the given scope. Mode and address are
        /// returned as stored, and a missing or unparsable port becomes 9100.
        /// </summary>
        private void ReadNetworkPrinterSettings(string scope, out string[] modes, out string[] addresses, out int[] ports)
        {
        modes = new string[2]; addresses = new string[2]; ports = new int[2];
        for (var i = 0; i < 2; i++)
        {
        var suffix = (i + 1).ToString();
        modes[i] = LoadRegitry("CloudSync", "1.0", scope + " Print Mode " + suffix);
        addresses[i] = LoadRegitry("CloudSync", "1.0", scope + " Network IP " + suffix);
        int parsedPort;
        ports[i] = int.TryParse(LoadRegitry("CloudSync", "1.0", scope + " Network Port " + suffix), out parsedPort) ? parsedPort : 9100;
        }
        }
        /// <summary>
        /// Writes the same keys that ReadNetworkPrinterSettings reads, using the form's values for
        /// both slots.
        /// </summary>
        private void SaveNetworkPrinterSettings(string scope, MergePrintSettingsForm settings)
        {
        for (var i = 0; i < 2; i++)
        {
        var suffix = (i + 1).ToString();
        SaveRegitry("CloudSync", "1.0", scope + " Print Mode " + suffix, settings.Modes[i]);
        SaveRegitry("CloudSync", "1.0", scope + " Network IP " + suffix, settings.NetworkAddresses[i]);
        SaveRegitry("CloudSync", "1.0", scope + " Network Port " + suffix, settings.NetworkPorts[i].ToString());
        }
        }

        private void PrintMergedTicket(string token, string mergeTicketId)
        {
        // Both parameters are ignored, and the only effect is this log line.
        Logger("Legacy merged-ticket printing is disabled; merge remains completed.");
        }

        /// <summary>
        /// Builds the base URL from the stored Server and Port values and posts a password grant to
        /// "Token". It returns access_token, or an empty string on a non-200 response or any
        /// exception.
        /// </summary>
        private string GetToken()
        {
            try
            {
                var myLink = LoadRegitry("CloudSync", "1.0", "Server") + ":" + LoadRegitry("CloudSync", "1.0", "Port") + "/ ";
                // Removes every space, including the one after the trailing slash, so "host" and
                // "8080" become "host:8080/".
                myLink = myLink.Replace(" ", "");

                if (myLink == "")
                    return "";

                var Client = new RestClient(myLink);
                var request = new RestRequest("Token", Method.Post);

                request.AddParameter("grant_type", "password");
                request.AddParameter("client_id", LoadRegitry("CloudSync", "1.0", "App Name"));
                request.AddParameter("username", LoadRegitry("CloudSync", "1.0", "Username"));
                request.AddParameter("password", LoadRegitry("CloudSync", "1.0", "Password"));
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");

                var response = Client.Execute(request);

                // Any status other than 200 OK returns an empty string instead of throwing.
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    return "";

                // A body that is not valid JSON throws here, and the catch below turns that into
                // an empty string.
                dynamic token = JObject.Parse(response.Content);

                return token.access_token;
            }
            catch (Exception E)
            {
                return "";
            }
        }
    }
}
