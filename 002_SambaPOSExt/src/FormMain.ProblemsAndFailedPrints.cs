/*
 * Embeds a settings form inside a panel owned by this process, keeps an in-memory history of order
 * problems, and offers two read-only or confirm-first review windows: one for order holds and one
 * for failed prints. The problems window merges three hold files, held dine-in queue items and the
 * recent history, and refreshes every five seconds. The failed-prints window acts only through
 * callbacks from the main form, so reprint, printer change and delete all go through the print
 * review store and the in-memory receipt cache that must stay keyed by the same record id. The
 * plain classes at the end carry order, product and ticket data with no logic of their own, and
 * the popup only points the operator at the failed-print list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Diagnostics;
using GraphQL;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.Newtonsoft;
using GraphQL.Client.Abstractions;

namespace SambaPOSExt
{
    public partial class FormMain : Form
    {
        delegate void DeleDownloadCloud();
        delegate void DeleProcessSync();
        delegate void DeleSync(string orderid, string token);

        /// <summary>
        /// Sequential layout keeps the four ints in declared order, so the struct can be filled as
        /// a native rectangle by SuitClientRect.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct SuitRect { public int Left, Top, Right, Bottom; }

        private void OpenUnifiedSettingsFromHost()
        {
            // The window found by SuitFindHost is passed to SuitPost with the fixed values 273 and
            // 1010; the return value is not checked, so nothing here reports a missing host.
            SuitPost(SuitFindHost("OnlineOrderDesktopNative", null), 273u, new IntPtr(1010), IntPtr.Zero);
        }

        /// <summary>
        /// Hosts a borderless FormSetting inside a panel. It only proceeds when the panel belongs
        /// to this process and a session exists, and only one embedded instance is allowed at a
        /// time. Background processing is paused while it is open and handed back to
        /// ApplySettingsAfterEdit on every exit path.
        /// </summary>
        private void OpenSuitSettings(IntPtr panel)
        {
            uint owner; SuitWindowProcess(panel, out owner);
            // A panel owned by another process is refused, as is any call without an active
            // session.
            using (var current = Process.GetCurrentProcess()) if ((int)owner != current.Id || !OfflineActivation.HasSuitSession()) return;
            if (suitSettings != null && !suitSettings.IsDisposed) return;
            // Remembers whether timer1 was running so ApplySettingsAfterEdit can restart only what
            // was running before.
            bool resume = timer1.Enabled;
            // CancelAsync only requests cancellation; the worker stops at its next cancellation
            // check, not here.
            BWProcess.CancelAsync();
            timer1.Stop();
            timerMerge.Stop();
            // TopLevel must be false before the form can become a child window, and an empty
            // MinimumSize lets it shrink to a small panel.
            suitSettings = new FormSetting
            {
                TopLevel = false,
                FormBorderStyle = FormBorderStyle.None,
                AutoScroll = true,
                MinimumSize = Size.Empty
            };
            var form = suitSettings;
            SuitSetParent(form.Handle, panel);
            // Reparenting is verified rather than assumed; if it did not take, the form is
            // discarded and paused work is resumed before the warning is shown.
            if (SuitGetParent(form.Handle) != panel)
            {
                form.Dispose();
                suitSettings = null;
                ApplySettingsAfterEdit(resume);
                MessageBox.Show(this, "Could not attach SambaPOS settings. Close Settings and retry.", "Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Clearing suitSettings first lets a later OpenSuitSettings call create a new
            // instance, and paused timers resume whichever way the form closes.
            form.FormClosed += (_, __) =>
            {
                suitSettings = null;
                ApplySettingsAfterEdit(resume);
                form.Dispose();
            };
            // Sizing waits for Shown so the handle is attached; Right and Bottom serve as width
            // and height, and Math.Max keeps each at least 1, so a zero-sized panel gives a 1 by 1
            // form.
            form.Shown += (_, __) =>
            {
                SuitRect rect;
                if (SuitClientRect(panel, out rect)) form.SetBounds(0, 0, Math.Max(1, rect.Right), Math.Max(1, rect.Bottom));
            };
            form.Show();
        }

        /// <summary>
        /// Keeps a bounded, thread-safe rolling history for the problems window. The while loop
        /// drops oldest entries until fewer than 200 remain, so the queue never exceeds 200; with
        /// 200 stored, one entry is removed and the new one added. Each line is timestamped and cut
        /// to 2048 characters.
        /// </summary>
        private void RecordOrderProblem(string reference, string reason)
        {
            lock (orderProblemLock)
            {
                while (recentOrderProblems.Count >= 200) recentOrderProblems.Dequeue();
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + reference + " | " + reason;
                recentOrderProblems.Enqueue(line.Length > 2048 ? line.Substring(0, 2048) : line);
            }
        }

        /// <summary>
        /// Builds the problems window text from fixed bilingual notes, three hold files, the held
        /// dine-in items and the recent history, in that order.
        /// </summary>
        private string ReadOrderProblems()
        {
            var builder = new StringBuilder();
            builder.AppendLine("สถานะปัจจุบัน / CURRENT HOLDS");
            builder.AppendLine("work-period-closed: ระบบลองส่งใหม่ทุก 2 นาที ไม่ต้องกด Retry");
            builder.AppendLine("unknown / inflight / known ticket: พักไว้กันบิลซ้ำ ต้องตรวจสอบก่อนส่งใหม่");
            builder.AppendLine("หน้าต่างนี้ใช้ดูข้อมูลเท่านั้น ไม่สั่งส่งหรือพิมพ์");
            builder.AppendLine();
            var folder = Application.StartupPath;
            // Each file is read on its own, so a read failure in one shows only that exception's
            // type name under its header and the other files are still listed.
            foreach (var file in new[] { "needs-attention.txt", "ticket-inflight.txt", "known-ticket-holds.txt" })
            {
                builder.AppendLine("[" + file + "]");
                try
                {
                    var lines = SyncSafety.ReadLines(Path.Combine(folder, file));
                    // At most 1000 lines per file are shown; a file with 1500 lines shows 1000
                    // plus the notice below.
                    foreach (var line in lines.Take(1000)) builder.AppendLine(line);
                    if (lines.Count == 0) builder.AppendLine("ไม่มีรายการ / None");
                    if (lines.Count > 1000) builder.AppendLine("แสดง 1,000 รายการแรก / Showing first 1,000");
                }
                catch (Exception exception) { builder.AppendLine("อ่านสถานะไม่ได้ / Read failed: " + exception.GetType().Name); }
                builder.AppendLine();
            }
            builder.AppendLine("[DINE-IN]");
            // A missing or non-operational dine-in queue is reported instead of being read.
            if (dineInQueue == null || !dineInQueue.IsOperational) builder.AppendLine("คิวไม่พร้อมใช้งาน / Queue unavailable");
            else
            {
                // Pending and Processing items are still moving through the queue, so only the
                // remaining statuses are listed as held.
                var visible = dineInQueue.SnapshotPending().Where(item => item.Status != DineInQueueStatus.Pending && item.Status != DineInQueueStatus.Processing).ToList();
                foreach (var item in visible) builder.AppendLine(item.OrderId + " | Table " + item.AssignedTable + " | " + item.Status + " | " + item.FailureReason);
                if (visible.Count == 0) builder.AppendLine("ไม่มีรายการพัก / No held items");
            }
            builder.AppendLine();
            builder.AppendLine("ประวัติล่าสุดในรอบเปิดโปรแกรมนี้ / RECENT HISTORY (may already be resolved)");
            // Reverse lists newest first; the lock keeps RecordOrderProblem from changing the
            // queue while it is enumerated.
            lock (orderProblemLock) foreach (var item in recentOrderProblems.Reverse()) builder.AppendLine(item);
            return builder.ToString();
        }

        /// <summary>
        /// Opens a single, non-modal problems viewer, or restores and focuses the existing one.
        /// </summary>
        private void OpenOrderProblems()
        {
            if (orderProblemsWindow != null && !orderProblemsWindow.IsDisposed)
            {
                orderProblemsWindow.WindowState = FormWindowState.Normal;
                orderProblemsWindow.Activate();
                return;
            }
            var window = new Form { Text = "BELVOZA — ดูปัญหา / Problems", Size = new Size(900, 620), MinimumSize = new Size(500, 350), StartPosition = FormStartPosition.CenterParent };
            var details = new TextBox { Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 10F) };
            var refresh = new Button { Text = "รีเฟรช / Refresh", Dock = DockStyle.Top, Height = 36 };
            // The text is replaced only when it changed, and the caret is clamped to the new
            // length; this keeps the reading position across the five-second refreshes. Any read
            // error replaces the whole text with the exception type name.
            Action update = () =>
            {
                try
                {
                    string text = ReadOrderProblems();
                    if (details.Text != text) { int selection = details.SelectionStart; details.Text = text; details.SelectionStart = Math.Min(selection, text.Length); }
                }
                catch (Exception exception) { details.Text = "อ่านปัญหาไม่สำเร็จ / Read failed: " + exception.GetType().Name; }
            };
            var refreshTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            refreshTimer.Tick += (_, __) => update();
            refresh.Click += (_, __) => update();
            // The Fill text box is added before the Top button so the button takes its strip and
            // the text box fills the rest.
            window.Controls.Add(details);
            window.Controls.Add(refresh);
            // The timer and the font created for the text box belong to this window, so both are
            // released on close and the field is cleared for the next open.
            window.FormClosed += (_, __) => { refreshTimer.Stop(); refreshTimer.Dispose(); details.Font.Dispose(); orderProblemsWindow = null; window.Dispose(); };
            orderProblemsWindow = window;
            // The first fill happens before showing, so the window never opens empty, and the
            // timer starts only after it is visible.
            update();
            window.Show(this);
            refreshTimer.Start();
        }

        /// <summary>
        /// Only one failed-prints window exists at a time; opening it again brings the existing
        /// one forward. Reprint, printer change and delete act on the print review store.
        /// </summary>
        private void OpenFailedPrints()
        {
            // Without a print review store there is nothing to list, so the call does nothing.
            if (pickupPrintReview == null) return;
            if (failedPrintsForm != null && !failedPrintsForm.IsDisposed)
            {
                failedPrintsForm.WindowState = FormWindowState.Normal;
                failedPrintsForm.Activate();
                return;
            }
            // The four callbacks are reprint, the saved destination name for a row, a printer
            // change that updates only that record, and delete.
            var window = new FailedPrintsForm(pickupPrintReview, ReprintFailedPrint,
                record => FailedPrintSlotTarget(record).Name,
                record =>
                {
                    PrintTarget target = FailedPrintSlotTarget(record);
                    pickupPrintReview.ChangePrinter(record, target.Mode, target.WindowsName, target.Address, target.Port);
                    Logger("Failed print " + record.Id + " now goes to " + target.Name + "; nothing was printed.");
                },
                record =>
                {
                    // Delete also drops the cached receipt and may clear the ticket's print
                    // marker, so the record leaves no trace that raises the notice again.
                    pickupPrintReview.Delete(record.Id);
                    liveReviewModels.Remove(record.Id);
                    ClearResolvedPrintMarker(record);
                    RefreshPrintQueueStatus();
                });
            // The field is cleared only if it still refers to this window, so a newer window is
            // not forgotten.
            window.FormClosed += (_, __) => { if (failedPrintsForm == window) failedPrintsForm = null; };
            failedPrintsForm = window;
            window.Show(this);
        }

        /// <summary>
        /// The saved Pickup / Delivery printer for the record's slot: printer 2 for the kitchen
        /// slip, printer 1 otherwise. Throws when that slot has no printer set.
        /// </summary>
        private PrintTarget FailedPrintSlotTarget(PrintFailureRecord record)
        {
            // Kitchen slips use slot 2 and every other template uses slot 1; for example, a
            // receipt template reads comboBoxPrinter1.
            int slot = record.TemplateKind == (int)ThermalTemplateKind.Kitchen ? 2 : 1;
            ComboBox printer = slot == 1 ? comboBoxPrinter1 : comboBoxPrinter2;
            // Builds a one-copy target from the slot's combo box text, falling back to the slot's
            // default Windows printer.
            PrintTarget target = PrinterTarget("Pickup Delivery", slot, WindowsPrinterOrDefault(printer.Text, DefaultWindowsPrinter(slot)), 1, (ThermalTemplateKind)record.TemplateKind);
            // A network target needs an address and a Windows target needs a printer name;
            // throwing here stops ChangePrinter from running, so the record is left unchanged.
            if (target.IsNetwork ? string.IsNullOrWhiteSpace(target.Address) : string.IsNullOrWhiteSpace(target.WindowsName))
                throw new InvalidOperationException("Pickup / Delivery printer " + slot.ToString() + " has no printer set. Set it up first; nothing was changed.");
            return target;
        }

        /// <summary>
        /// Queues the record's remaining copies again to its destination, with the receipt kept
        /// for it. The old record is dropped once the new batch holds those copies. A record whose
        /// receipt is not kept (the program restarted since) cannot be reprinted here.
        /// </summary>
        private void ReprintFailedPrint(PrintFailureRecord record)
        {
            ThermalReceiptModel model;
            // The receipt model exists only in memory under the record id, so a record that
            // survived a restart cannot be rebuilt here.
            if (!liveReviewModels.TryGetValue(record.Id, out model))
                throw new InvalidOperationException("The receipt of this print is no longer kept (the program restarted since it failed). Verify the ticket and printer, then use REPRINT TODAY'S ORDER. No reprint was submitted.");
            // The new target reuses the record's saved destination and sends only the Remaining
            // copies, not the full original count.
            var target = new PrintTarget { Mode = record.Mode, WindowsName = record.WindowsName, Address = record.Address, Port = record.Port, Copies = record.Remaining, Kind = (ThermalTemplateKind)record.TemplateKind };
            // The log reference prefers the ticket id and falls back to the comma-joined order
            // ids.
            string reference = record.Scope + " " + (string.IsNullOrWhiteSpace(record.TicketId) ? string.Join(", ", record.OrderIds ?? new string[0]) : record.TicketId);
            // Dine-in and pickup records each follow their own invalid-handle retry setting.
            bool retry = InvalidHandleRetryEnabled(record.Scope == "Dine-in" ? "Dine-in Invalid Handle Retry" : "Pickup Delivery Invalid Handle Retry");
            if (!QueueReviewedPrint(record.Scope, record.TicketId, record.OrderIds, record.Table, model, new List<PrintTarget> { target }, retry, results =>
            {
                // Only one target is queued, so the single result is at index 0.
                WindowsPrintResult result = results[0];
                Logger("Failed-print reprint " + target.Name + " outcome for " + reference + ": " + target.OutcomeText(result) + (string.IsNullOrWhiteSpace(result.Error) ? string.Empty : " (" + result.Error + ")"));
                // A failed reprint is reported again with a warning to check for paper; only
                // success clears the ticket's print marker.
                if (result.Outcome != WindowsPrintOutcome.Success)
                    ReportPrintFailure("Reprint " + reference, target.Name + ": " + result.Error + ". Check for a printed copy before reprinting.", record.TicketId, true);
                else ClearResolvedPrintMarker(record);
                RefreshPrintQueueStatus();
            }))
                throw new InvalidOperationException("Print queue is full or stopping, or print review storage is unavailable. No reprint was submitted.");
            // The old record is removed only after the queue accepted the copies, so they are
            // tracked in exactly one place.
            pickupPrintReview.Delete(record.Id);
            liveReviewModels.Remove(record.Id);
            Logger("Failed-print reprint queued for " + reference + " (" + target.Copies.ToString() + " copy/copies to " + target.Name + ").");
            RefreshPrintQueueStatus();
        }

        /// <summary>
        /// Once nothing but submitted prints is left for a ticket, its pickup print marker is
        /// cleared, as a fully printed ticket's is; otherwise every start would raise its
        /// interrupted-print notice again.
        /// </summary>
        private void ClearResolvedPrintMarker(PrintFailureRecord record)
        {
            // The marker key is the ticket id, or the first order id when no ticket id is set;
            // with neither, nothing is cleared.
            string key = string.IsNullOrWhiteSpace(record.TicketId) ? (record.OrderIds ?? new string[0]).FirstOrDefault() : record.TicketId;
            // Any other record for the same ticket that is not Submitted keeps the marker in
            // place.
            if (key != null && !pickupPrintReview.Failures.Any(item => item.TicketId == record.TicketId && item.Status != "Submitted")) pickupPrintReview.MarkPrinted(key);
        }

        public delegate void delegateActiveMerge(CheckBox checkbox_);

        /// <summary>
        /// One print destination with its transport mode, address or Windows name, copy count and
        /// template kind.
        /// </summary>
        private sealed class PrintTarget
        {
            internal string Mode;
            internal string WindowsName;
            internal string Address;
            internal int Port;
            internal int Copies;
            internal ThermalTemplateKind Kind;

            /// <summary>
            /// Only the exact mode "Network" counts as network; every other value is handled as a
            /// Windows or unknown transport.
            /// </summary>
            internal bool IsNetwork { get { return Mode == "Network"; } }

            internal string Name
            {
                get
                {
                    if (!IsNetwork) return WindowsName;
                    return "IP " + (string.IsNullOrWhiteSpace(Address) ? "(not configured)" : Address) + ":" + Port.ToString();
                }
            }

            internal string OutcomeText(WindowsPrintResult result)
            {
                // For network printing, Submitted means the bytes went out over TCP, so the text
                // says paper was not confirmed.
                if (IsNetwork && result.Outcome == WindowsPrintOutcome.Submitted) return "Sent to TCP (paper not confirmed)";
                return result.Outcome.ToString();
            }

            /// <summary>
            /// Copies travels with the destination while each SendOne call prints exactly one copy
            /// with the given model, template kind and progress callback.
            /// </summary>
            internal PrintDispatchDestination QueuedSubmission(ThermalReceiptModel model, bool retryInvalidHandle, Action<string> progress = null)
            {
                return new PrintDispatchDestination
                {
                    Copies = Copies,
                    SendOne = () =>
                    {
                        if (IsNetwork) return NetworkEscPosPrinter.Print(model, Address, Port, 1, Kind, progress);
                        if (Mode == "Windows") return WindowsPrintRenderer.Print(model, new[] { new WindowsPrinterCopy(WindowsName, 1, Kind) }, retryInvalidHandle, progress);
                        // An unrecognised mode returns a ConfigurationRejected result instead of
                        // throwing, so the caller handles it like any other failed send.
                        return new WindowsPrintResult { Outcome = WindowsPrintOutcome.ConfigurationRejected, Error = "Unknown printer transport: " + Mode };
                    }
                };
            }
        }
    }

    /// <summary>
    /// The classes below are plain property bags with no logic.
    /// </summary>
    public class CustomerClass
    {
        public string name { get; set; }
        public string phone { get; set; }
        public string email { get; set; }
        public string zip { get; set; }
        public string country { get; set; }
        public string region { get; set; }
        public string city { get; set; }
    }

    public class BillClass
    {
        public string currency { get; set; }
        public string total { get; set; }
        public string total_cents { get; set; }
        public string cart { get; set; }
        public string discount { get; set; }
        public string tip { get; set; }
        public List<FeeClass> fees { get; set; }
    }

    public class ReadyClass
    {
        public string timestamp { get; set; }
    }

    public class ConfigClass
    {
        public string service { get; set; }
        public string destination { get; set; }
        public string table { get; set; }
        public string due { get; set; }
        public string date { get; set; }
        public string time { get; set; }
    }

    public class PaymentClass
    {
        public string status { get; set; }
        public string method { get; set; }
    }

    public class FeeClass
    {
        public string name { get; set; }
        public double value { get; set; }
    }

    /// <summary>
    /// One order with its dishes, customer, bill, configuration, payment and ready time. Amounts
    /// are strings here, while created is a long.
    /// </summary>
    public class OrderClass
    {
        public string _id { get; set; }
        public string notes { get; set; }
        public List<DishClass> dishes { get; set; }
        public CustomerClass customer { get; set; }
        public BillClass bill { get; set; }
        public long created { get; set; }
        public ConfigClass config { get; set; }
        public PaymentClass payment { get; set; }
        public ReadyClass ready_in { get; set; }
    }

    public class OptionClass
    {
        public string name { get; set; }
        public string price { get; set; }
        public string quantity { get; set; }
    }

    public class OptionSetClass
    {
        public string name { get; set; }
        public List<OptionClass> options { get; set; }
    }

    /// <summary>
    /// A dish with its price, quantity and notes, all kept as strings, plus its option sets.
    /// </summary>
    public class DishClass
    {
        public string name { get; set; }
        public string unsync_food_name { get; set; }
        public string price { get; set; }
        public string price_type { get; set; }
        public string qty { get; set; }
        public string notes { get; set; }
        public List<OptionSetClass> option_sets { get; set; }
    }

    public class CloudOrder
    {
        public string ID { get; set; }
        public string Date { get; set; }
        public string Customer { get; set; }
        public string Phone { get; set; }
        public string Note { get; set; }
        public string Item { get; set; }
        public int Quantity { get; set; }
        public double Price { get; set; }
    }

    public class CloudProductClass
    {
        public string Name { get; set; }
        public string Price { get; set; }
    }

    public class PortionClass
    {
        public string name { get; set; }
        public double price { get; set; }
    }

    public class SambaProductClass
    {
        public string name { get; set; }
        public List<PortionClass> portions { get; set; }
        public string groupCode { get; set; }
        public string barcode { get; set; }
    }

    /// <summary>
    /// A ticket with its entities, orders and states held as arrays.
    /// </summary>
    class TicketClass
    {
        public string id { get; set; }
        public string number { get; set; }
        public string states { get; set; }
        public EntityClass[] entities { get; set; }
        public OrdersClass[] orders { get; set; }
        public StateClass[] state { get; set; }
    }

    public class StateClass
    {
        public string stateName { get; set; }
        public string state { get; set; }
    }

    public class OrdersClass
    {
        public string name { get; set; }
        public string portion { get; set; }
        public double quantity { get; set; }
    }

    public class EntityClass
    {
        public string type { get; set; }
        public string name { get; set; }
    }

    public class ProductClass
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// Review window for failed prints. Rows are rebuilt from the store every 750 ms, each row
    /// keeps its record id in Tag, and the three button columns run their callbacks only after a
    /// confirmation.
    /// </summary>
    sealed class FailedPrintsForm : Form
    {
        private readonly PrintReviewStore store;
        private readonly Action<PrintFailureRecord> reprint;
        private readonly Func<PrintFailureRecord, string> currentDestination;
        private readonly Action<PrintFailureRecord> changeDestination;
        private readonly Action<PrintFailureRecord> delete;
        private readonly DataGridView grid = new DataGridView();
        private readonly System.Windows.Forms.Timer refresh = new System.Windows.Forms.Timer { Interval = 750 };

        internal FailedPrintsForm(PrintReviewStore store, Action<PrintFailureRecord> reprint,
            Func<PrintFailureRecord, string> currentDestination,
            Action<PrintFailureRecord> changeDestination,
            Action<PrintFailureRecord> delete)
        {
            this.store = store; this.reprint = reprint;
            this.currentDestination = currentDestination;
            this.changeDestination = changeDestination;
            this.delete = delete;
            Text = "Failed prints — explicit operator review";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1000, 510);
            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.RowHeadersVisible = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // Columns 0 to 6 hold data and columns 7, 8 and 9 are Reprint, Change printer and
            // Delete; ClickRow and Reload depend on these indices.
            string[] headers = { "Ticket / order", "Destination", "Submitted", "Remaining", "Reason", "Time", "Status" };
            foreach (var header in headers) grid.Columns.Add(header, header);
            grid.Columns[0].Width = 160;
            grid.Columns[1].Width = 160;
            grid.Columns[4].Width = 240;
            grid.Columns.Add(new DataGridViewButtonColumn { HeaderText = "Reprint", Text = "Reprint", UseColumnTextForButtonValue = true });
            grid.Columns.Add(new DataGridViewButtonColumn { HeaderText = "Change printer", Text = "Change printer", UseColumnTextForButtonValue = true });
            grid.Columns.Add(new DataGridViewButtonColumn { HeaderText = "Delete", Text = "Delete", UseColumnTextForButtonValue = true });
            // In Fill mode the columns share the width by these relative weights.
            grid.Columns[0].FillWeight = 140; grid.Columns[1].FillWeight = 130;
            grid.Columns[2].FillWeight = 65; grid.Columns[3].FillWeight = 65;
            grid.Columns[4].FillWeight = 200; grid.Columns[7].FillWeight = 65;
            grid.Columns[8].FillWeight = 105; grid.Columns[9].FillWeight = 65;
            grid.CellContentClick += ClickRow;
            Controls.Add(grid);
            // The label text is chosen once, when the form is built, from whether the store is
            // operational.
            Controls.Add(new Label
            {
                Dock = DockStyle.Top,
                Height = 48,
                Text = store.IsOperational
                    ? "Submitted means accepted by Windows / TCP, not confirmed on paper. Remaining includes unattempted copies.\r\nChange printer uses saved Pickup / Delivery settings for this row only. It does NOT print. Check paper before Reprint."
                    : "Print review file is unreadable. Repair or restore pickup-print-review.json and its backup after verifying printer output. New printing is blocked for safety."
            });
            refresh.Tick += (_, __) => Reload();
            refresh.Start();
            // The timer is disposed on close so it stops calling Reload on a closed grid.
            FormClosed += (_, __) => refresh.Dispose();
            Reload();
        }

        /// <summary>
        /// Rebuilds every row from the store, keeping the selected record by id rather than by row
        /// index, because rows can appear or disappear between reloads.
        /// </summary>
        private void Reload()
        {
            var selected = grid.CurrentRow == null ? null : (string)grid.CurrentRow.Tag;
            grid.Rows.Clear();
            foreach (var item in store.Failures)
            {
                string printer = item.Mode == "Network" ? "IP " + item.Address + ":" + item.Port.ToString() :
                    item.Mode == "Windows" ? item.WindowsName : "(unknown)";
                int row = grid.Rows.Add(item.Scope + " " + item.TicketId + " / " + string.Join(", ", item.OrderIds ?? new string[0]),
                    item.Destination + " → " + printer,
                    item.Submitted.ToString() + "/" + item.Requested.ToString(),
                    item.Remaining, item.Reason, item.TimestampUtc.ToLocalTime().ToString("g"),
                    store.IsActive(item.Id) ? "Queued / sending" : item.Status);
                grid.Rows[row].Tag = item.Id;
                grid.Rows[row].Cells[1].ToolTipText = item.Destination + " → " + printer;
                grid.Rows[row].Cells[4].ToolTipText = item.Reason;
                // A cell shows its own text only once it stops using the column's button text.
                if (!CanReprint(item))
                {
                    ((DataGridViewButtonCell)grid.Rows[row].Cells[7]).UseColumnTextForButtonValue = false;
                    grid.Rows[row].Cells[7].Value = "Review only";
                    grid.Rows[row].Cells[7].ReadOnly = true;
                    grid.Rows[row].Cells[7].Style.ForeColor = SystemColors.GrayText;
                }
                // Change printer needs a reprintable record in the Pickup / Delivery scope,
                // because only that scope has saved slot settings.
                if (!CanReprint(item) || item.Scope != "Pickup / Delivery")
                {
                    ((DataGridViewButtonCell)grid.Rows[row].Cells[8]).UseColumnTextForButtonValue = false;
                    grid.Rows[row].Cells[8].Value = "Unavailable";
                    grid.Rows[row].Cells[8].ReadOnly = true;
                    grid.Rows[row].Cells[8].Style.ForeColor = SystemColors.GrayText;
                }
                // The current cell moves too, so the next reload reads this record's id again.
                if (item.Id == selected) { grid.CurrentCell = grid.Rows[row].Cells[0]; grid.Rows[row].Selected = true; }
            }
        }

        private void ClickRow(object sender, DataGridViewCellEventArgs e)
        {
            // Only clicks on button cells (columns 7 to 9) act; header clicks have row index -1.
            if (e.RowIndex < 0 || e.ColumnIndex < 7 || e.ColumnIndex > 9) return;
            string id = (string)grid.Rows[e.RowIndex].Tag;
            // The record is looked up again by id because the store may have changed since the row
            // was drawn; a record that is gone is ignored.
            var item = store.Failures.FirstOrDefault(record => record.Id == id);
            if (item == null) return;
            // Delete is still allowed for records that cannot be reprinted.
            if (e.ColumnIndex != 9 && !CanReprint(item))
            {
                MessageBox.Show(this, "This record has no safe destination/copy metadata. Verify the existing BELVOZA ticket and printer manually; no reprint was submitted.");
                return;
            }
            // An active record blocks every action, including delete, until its send finishes.
            if (store.IsActive(id))
            {
                MessageBox.Show(this, "This destination is already queued or sending. Wait for its final result.");
                return;
            }
            bool delete = e.ColumnIndex == 9;
            bool changeDestination = e.ColumnIndex == 8;
            if (changeDestination && item.Scope != "Pickup / Delivery") return;
            string message;
            if (changeDestination)
            {
                try
                {
                    // currentDestination can throw when the slot has no printer, and that message
                    // is shown instead of the question; the second button (No) is the default.
                    string current = this.currentDestination(item);
                    if (MessageBox.Show(this, "Change ONLY this failed " + item.Destination + " print to " + current +
                        " from the saved Pickup / Delivery setup?\r\n\r\nNo paper will be sent now. Reprint requires a separate confirmation. Future orders keep using the saved setup.",
                        "Change failed print destination", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2) == DialogResult.Yes) this.changeDestination(item);
                }
                catch (Exception exception)
                {
                    MessageBox.Show(this, exception.Message, "Current printer setup unavailable", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                Reload();
                return;
            }
            // Uncertain records get an extra warning at the front of the message, because a copy
            // may already be on paper.
            message = delete ? "Delete only this failure record? No order or BELVOZA ticket will be deleted. This does not confirm printing." :
                (item.Uncertain ? "WARNING: A copy may already have printed. Check the printer first; reprinting may duplicate output.\r\n\r\n" : "") +
                "Submit " + item.Remaining.ToString() + " remaining copy/copies of " + item.Destination +
                " to " + (item.Mode == "Network" ? "IP " + item.Address + ":" + item.Port.ToString() : "Windows printer " + item.WindowsName) + "?";
            if (MessageBox.Show(this, message, delete ? "Delete failure record" : "Confirm manual reprint", MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // Callback errors are shown to the operator, and the grid is reloaded whether or not
            // the action worked.
            try { if (delete) this.delete(item); else reprint(item); }
            catch (Exception exception) { MessageBox.Show(this, exception.Message, "Print review could not complete"); }
            Reload();
        }

        /// <summary>
        /// A record can be reprinted only when its scope is not Review, copies remain, the mode is
        /// Windows or Network, and a destination is named.
        /// </summary>
        private static bool CanReprint(PrintFailureRecord record)
        {
            return record != null && record.Scope != "Review" && record.Remaining > 0 &&
                (record.Mode == "Windows" || record.Mode == "Network") && !string.IsNullOrWhiteSpace(record.Destination);
        }
    }

    sealed class PrintFailurePopup : Form
    {
        private readonly Label message = new Label
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16)
        };

        internal PrintFailurePopup(Action open)
        {
            Text = "Printing needs attention";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(520, 245);
            Button button = new Button { Text = "Open failed print list", Dock = DockStyle.Bottom, Height = 44 };
            // The button opens the failed-print list and then closes this popup.
            button.Click += (_, __) => { open(); Close(); };
            Controls.Add(message);
            Controls.Add(button);
        }

        internal void UpdateMessage(string text)
        {
            message.Text = text;
        }

        /// <summary>
        /// CenterParent is applied only by ShowDialog, so the popup centers itself over Owner; an
        /// owner at left 100 that is 1000 wide places this 520-wide popup at left 340.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (Owner != null)
            {
                Location = new Point(Owner.Left + (Owner.Width - Width) / 2,
                    Owner.Top + (Owner.Height - Height) / 2);
            }
        }
    }
}
