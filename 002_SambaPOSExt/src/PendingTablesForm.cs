/*
 * Shows every queued dine-in order in one list, grouped under headers for the table windows that
 * the store computes, and lets the operator act on the selected order. Each order button goes
 * through RunOnSelected. It reads that order again from the store, runs an action that may confirm
 * or ask for input before calling the matching callback, then rebuilds the list with Reload and
 * calls refresh. Reload keeps the selection across rebuilds by order id. UpdateButtons enables the
 * order actions only while a row is selected. AskTable and AskFood are modal dialogs that only
 * collect input and hand it back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace SambaPOSExt
{
    /// <summary>
    /// The dine-in merge queue, grouped by table window. Every change goes through the callbacks
    /// handed over by the main window, after the operator confirms or gives the input it needs,
    /// and the list is read again after each action.
    /// </summary>
    internal sealed class PendingTablesForm : Form
    {
        /// <summary>
        /// Read directly only for snapshots and table groups; every change to the queue goes
        /// through the callbacks below.
        /// </summary>
        private readonly DineInQueueStore store;
        private readonly Action refresh;
        /// <summary>
        /// Each order callback takes the order id; the bool ones return false when the order was
        /// left unchanged, and the handlers turn that into an explanation.
        /// </summary>
        private readonly Func<string, bool> hold;
        private readonly Func<string, bool> cancel;
        private readonly Func<string, bool> processNow;
        private readonly Action<string, string> assignTable;
        /// <summary>
        /// Takes the order id, the dish index in the order payload and the replacement product
        /// name, and returns how many food lines changed; zero is reported as nothing changed.
        /// </summary>
        private readonly Func<string, int, string, int> editFood;
        private readonly Func<List<string>> productNames;
        /// <summary>
        /// Read again on every Reload, so a changed setting shows at the next rebuild.
        /// </summary>
        private readonly Func<int> batchWindowSeconds;
        private readonly Action<IWin32Window> exportDiagnostics;
        private readonly Func<string, bool> markExistingMerged;
        /// <summary>
        /// Each row's Tag holds its order id; the selection and every action go by that id, not by
        /// row position.
        /// </summary>
        private readonly ListView list = new ListView();
        private readonly Label summary = new Label();
        private readonly Button holdButton = new Button();
        private readonly Button cancelOrderButton = new Button();
        private readonly Button processButton = new Button();
        private readonly Button assignButton = new Button();
        private readonly Button editFoodButton = new Button();
        private readonly Button mergedButton = new Button();

        internal PendingTablesForm(DineInQueueStore store, Action refresh, Func<string, bool> hold, Func<string, bool> cancel, Func<string, bool> processNow,
            Action<string, string> assignTable, Func<string, int, string, int> editFood, Func<List<string>> productNames, Func<int> batchWindowSeconds,
            Action<IWin32Window> exportDiagnostics, Func<string, bool> markExistingMerged)
        {
            this.store = store;
            this.refresh = refresh;
            this.hold = hold;
            this.cancel = cancel;
            this.processNow = processNow;
            this.assignTable = assignTable;
            this.editFood = editFood;
            this.productNames = productNames;
            this.batchWindowSeconds = batchWindowSeconds;
            this.exportDiagnostics = exportDiagnostics;
            this.markExistingMerged = markExistingMerged;
            Text = "Pending Tables — Dine-in merge queue";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(900, 440);
            ClientSize = new Size(1000, 600);
            list.View = View.Details;
            list.FullRowSelect = true;
            list.MultiSelect = false;
            list.HideSelection = false;
            list.ShowGroups = true;
            list.ShowItemToolTips = true;
            list.Dock = DockStyle.Fill;
            list.Columns.Add("Order", 170);
            list.Columns.Add("Requested table", 120);
            list.Columns.Add("Assigned table", 120);
            list.Columns.Add("Status", 200);
            list.Columns.Add("Reason", 300);
            list.Columns.Add("Age", 80);
            // A selection change only toggles the buttons; only Reload rebuilds the list.
            list.SelectedIndexChanged += (_, __) => UpdateButtons();
            summary.Dock = DockStyle.Top;
            summary.Height = 60;
            summary.Padding = new Padding(8);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 92, Padding = new Padding(8, 6, 8, 4) };
            var refreshButton = new Button();
            var exportButton = new Button();
            var closeButton = new Button { DialogResult = DialogResult.Cancel };
            AddAction(actions, refreshButton, "Refresh", 100, Reload);
            AddAction(actions, holdButton, "Hold", 100, HoldSelected);
            AddAction(actions, cancelOrderButton, "Cancel order", 120, CancelSelected);
            AddAction(actions, processButton, "Process now", 120, ProcessSelected);
            AddAction(actions, assignButton, "Assign table…", 130, AssignSelected);
            AddAction(actions, editFoodButton, "Edit food…", 120, EditFoodSelected);
            AddAction(actions, mergedButton, "Mark existing ticket merged", 220, MarkMergedSelected);
            // Breaks the flow after this button so Export diagnostics and Close start a second
            // row; the panel's 92-pixel height fits two 34-pixel rows.
            actions.SetFlowBreak(mergedButton, true);
            AddAction(actions, exportButton, "Export diagnostics", 160, () => exportDiagnostics(this));
            // Close gets no click handler: its DialogResult of Cancel closes the form when it is
            // shown modally, and CancelButton below maps Escape to it.
            AddAction(actions, closeButton, "Close", 100, null);
            // The list is added first because docking is laid out in reverse order of addition, so
            // the summary and the action bar take their edges and the filled list gets the rest.
            Controls.Add(list);
            Controls.Add(actions);
            Controls.Add(summary);
            CancelButton = closeButton;
            // Fills the list before styling, so the first view already has its rows, its summary
            // and its button states.
            Reload();
            UiStyle.Apply(this);
        }

        private static void AddAction(FlowLayoutPanel panel, Button button, string text, int width, Action click)
        {
            button.Text = text;
            button.Width = width;
            button.Height = 34;
            // A null action leaves the button without a handler, which Close relies on.
            if (click != null) button.Click += (_, __) => click();
            panel.Controls.Add(button);
        }

        /// <summary>
        /// Reads the queue again and keeps the selected order selected. Rows are grouped by the
        /// table windows the batch pass would build; orders with no table yet share one group.
        /// </summary>
        private void Reload()
        {
            // Captured before the rows are cleared, since clearing them drops the selection.
            string selected = SelectedOrderId();
            // Clamped to the range 30 s to 86400 s, so a setting of 10 gives 30 and a setting of
            // 100000 gives 86400. The same value feeds the store's grouping, the header times and
            // the summary, so all three agree.
            int window = Math.Max(30, Math.Min(86400, batchWindowSeconds()));
            DateTime now = DateTime.UtcNow;
            // Taken once, so the rows, the count in the summary and the ages all come from the
            // same read.
            List<DineInQueueItem> items = store.SnapshotPending();
            var groupOf = new Dictionary<string, ListViewGroup>(StringComparer.Ordinal);
            list.BeginUpdate();
            try
            {
                list.Items.Clear();
                list.Groups.Clear();
                ListViewGroup unassigned = null;
                foreach (DineInQueueGroup group in store.Groups(window, now))
                {
                    ListViewGroup header;
                    // Every unassigned group shares one header. It is created the first time it is
                    // needed and added after all table headers, so it shows last.
                    if (group.TableKey != null && group.TableKey.StartsWith("unassigned:", StringComparison.Ordinal))
                    {
                        if (unassigned == null) unassigned = new ListViewGroup("No table assigned");
                        header = unassigned;
                    }
                    else
                    {
                        // The window closes one batch window after the group's newest order.
                        header = new ListViewGroup("Table: " + group.TableName + " — " + group.Items.Count.ToString() + " order(s), first " +
                            group.FirstCreatedUtc.ToLocalTime().ToString("HH:mm") + ", window closes " + group.LastCreatedUtc.AddSeconds(window).ToLocalTime().ToString("HH:mm"));
                        list.Groups.Add(header);
                    }
                    // Rows later find their header by order id; an order that appears in no group
                    // leaves its row without a header.
                    foreach (DineInQueueItem item in group.Items) groupOf[item.OrderId] = header;
                }
                if (unassigned != null) list.Groups.Add(unassigned);
                // Rows are added oldest first, whatever the group order; each row joins the header
                // recorded for its order id.
                foreach (DineInQueueItem item in items.OrderBy(candidate => candidate.CreatedUtc))
                {
                    var row = new ListViewItem(new[] { item.OrderId, item.RequestedTable ?? string.Empty, item.AssignedTable ?? string.Empty, StatusText(item), item.FailureReason ?? string.Empty, Age(now - item.CreatedUtc) });
                    row.Tag = item.OrderId;
                    row.ToolTipText = item.FailureReason ?? string.Empty;
                    ListViewGroup header;
                    if (groupOf.TryGetValue(item.OrderId, out header)) row.Group = header;
                    // Orders that wait for the operator stand out from those still moving.
                    if (item.Status == DineInQueueStatus.NeedsAttention || item.Status == DineInQueueStatus.CreationUncertain) row.BackColor = Color.MistyRose;
                    else if (item.Status != DineInQueueStatus.Pending && item.Status != DineInQueueStatus.Processing) row.BackColor = Color.LightYellow;
                    list.Items.Add(row);
                    // Restores the selection captured at the start; if that order has left the
                    // queue, nothing is selected and the order buttons turn off.
                    if (item.OrderId == selected) row.Selected = true;
                }
            }
            finally { list.EndUpdate(); }
            // With no items, the summary leaves out the window explanation and only says that the
            // queue is empty.
            summary.Text = items.Count == 0
                ? "No dine-in order is queued."
                : items.Count.ToString() + " queued order(s). Orders for one table that arrive within " + window.ToString() + " s of each other are merged into one SambaPOS ticket.\r\nSelect an order, then choose an action.";
            UpdateButtons();
        }

        private static string StatusText(DineInQueueItem item)
        {
            // For an order that already has a SambaPOS ticket, the ticket id follows the status
            // name in parentheses.
            return item.Print != null && item.Print.HasTicket ? item.Status.ToString() + " (ticket " + item.Print.TicketId + ")" : item.Status.ToString();
        }

        private static string Age(TimeSpan age)
        {
            // A creation time later than now would give a negative age; it is shown as 0m 00s.
            if (age < TimeSpan.Zero) age = TimeSpan.Zero;
            // Shows whole hours and padded minutes from one hour up, otherwise minutes and padded
            // seconds: 125 minutes gives "2h 05m" and 90 seconds gives "1m 30s".
            return age.TotalHours >= 1 ? ((int)age.TotalHours).ToString() + "h " + age.Minutes.ToString("00") + "m" : age.Minutes.ToString() + "m " + age.Seconds.ToString("00") + "s";
        }

        private string SelectedOrderId()
        {
            // Returns null when nothing is selected; the cast relies on each row's Tag being the
            // order id string set in Reload.
            return list.SelectedItems.Count == 0 ? null : (string)list.SelectedItems[0].Tag;
        }

        private DineInQueueItem SelectedItem()
        {
            string orderId = SelectedOrderId();
            // Looks the order up in a fresh snapshot rather than trusting the row, so the action
            // sees the current status and ticket. Returns null when the order left the queue after
            // the last reload.
            return orderId == null ? null : store.SnapshotPending().FirstOrDefault(item => string.Equals(item.OrderId, orderId, StringComparison.Ordinal));
        }

        private void UpdateButtons()
        {
            // All six order actions need a selection, while Refresh, Export diagnostics and Close
            // stay enabled.
            bool any = list.SelectedItems.Count > 0;
            holdButton.Enabled = any;
            cancelOrderButton.Enabled = any;
            processButton.Enabled = any;
            assignButton.Enabled = any;
            editFoodButton.Enabled = any;
            mergedButton.Enabled = any;
        }

        /// <summary>
        /// Runs one operator action on the selected order, then reloads the list and the main
        /// window's pending count whatever the outcome. An order that left the queue meanwhile is
        /// reported instead.
        /// </summary>
        private void RunOnSelected(Action<DineInQueueItem> action)
        {
            DineInQueueItem item = SelectedItem();
            if (item == null)
            {
                MessageBox.Show(this, "The selected order is no longer in the queue.", "Pending Tables", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Rebuilds the list so the vanished row disappears; refresh is not called on this
                // path.
                Reload();
                return;
            }
            // The actions set the wait cursor themselves; the cursor captured here is restored in
            // finally, even when an action throws or returns early.
            var previousCursor = Cursor.Current;
            try { action(item); }
            catch (Exception exception)
            {
                // Any exception from a callback or a dialog ends up here as a warning, and the
                // reload in finally still runs.
                MessageBox.Show(this, "The action could not complete. The queue was read again.\r\n\r\n" + exception.Message, "Pending Tables", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Cursor.Current = previousCursor;
                // Runs after a declined confirmation too, so even a dismissed dialog leaves the
                // list and the main window current.
                Reload();
                refresh();
            }
        }

        private bool Confirm(string text, string title)
        {
            // The second button, No, is the default, so pressing Enter alone never confirms.
            return MessageBox.Show(this, text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        private void HoldSelected()
        {
            RunOnSelected(item =>
            {
                if (!Confirm("Hold order " + item.OrderId + "? It stays in the queue and is not sent to SambaPOS until you choose Process now.", "Hold order")) return;
                // A false result means the store left the order as it was; the message gives the
                // ticket case as the reason.
                if (!hold(item.OrderId))
                    MessageBox.Show(this, "Order " + item.OrderId + " was not changed. An order that already has a SambaPOS ticket cannot be held.", "Hold order", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
        }

        private void CancelSelected()
        {
            RunOnSelected(item =>
            {
                // Asks its own question rather than calling Confirm so that it can show the
                // warning icon, but it also makes No the default.
                if (MessageBox.Show(this, "Cancel order " + item.OrderId + "?\r\n\r\nIt is removed from the merge queue and will never be sent to SambaPOS or printed from here.",
                    "Cancel order", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                if (!cancel(item.OrderId))
                    MessageBox.Show(this, "Order " + item.OrderId + " was not cancelled. An order that already has a SambaPOS ticket cannot be cancelled.", "Cancel order", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
        }

        private void ProcessSelected()
        {
            RunOnSelected(item =>
            {
                // Read from the fresh snapshot, so a ticket created after the last reload is
                // already taken into account.
                bool hasTicket = item.Print != null && item.Print.HasTicket;
                // Only orders without a ticket ask for confirmation, since only they are sent; an
                // order with a ticket goes straight to the callback.
                if (!hasTicket && !Confirm("Send the table group of order " + item.OrderId + " to SambaPOS now, without waiting for its batch window?", "Process now")) return;
                Cursor.Current = Cursors.WaitCursor;
                bool done = processNow(item.OrderId);
                // Reset here so the result message shows a normal cursor; RunOnSelected then
                // restores the cursor it captured.
                Cursor.Current = Cursors.Default;
                // An order with a ticket is never sent again; the failed-print list was opened
                // for it instead.
                if (hasTicket) return;
                // done is the callback's answer for the whole table group, not only for the
                // selected order.
                MessageBox.Show(this, done ? "The table group left the queue." : "The table group is still queued. Check its Status and Reason.",
                    "Process now", MessageBoxButtons.OK, done ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            });
        }

        private void AssignSelected()
        {
            RunOnSelected(item =>
            {
                // Suggests the assigned table if there is one, otherwise the requested table; both
                // may be empty.
                string suggestion = string.IsNullOrWhiteSpace(item.AssignedTable) ? item.RequestedTable : item.AssignedTable;
                string table = AskTable(item.OrderId, item.RequestedTable, suggestion);
                // Cancel returns null and blank input is ignored as well, so neither one reaches
                // the callback.
                if (string.IsNullOrWhiteSpace(table)) return;
                Cursor.Current = Cursors.WaitCursor;
                // Leaves the wait cursor on; RunOnSelected restores the captured cursor and then
                // reloads.
                assignTable(item.OrderId, table.Trim());
            });
        }

        private void EditFoodSelected()
        {
            RunOnSelected(item =>
            {
                // Checked against the fresh snapshot before any product read: the order must be in
                // NeedsAttention and must carry no ticket.
                if (item.Status != DineInQueueStatus.NeedsAttention || (item.Print != null && item.Print.HasTicket))
                {
                    MessageBox.Show(this, "Edit food applies only to an order in NeedsAttention that has no SambaPOS ticket.", "Edit food", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // A payload with no "dishes" key, or one whose value is not a JSON array, gives
                // null and gets the same message as an empty array.
                JArray dishes = item.OrderPayload == null ? null : item.OrderPayload["dishes"] as JArray;
                if (dishes == null || dishes.Count == 0)
                {
                    MessageBox.Show(this, "This order has no food lines to edit.", "Edit food", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Cursor.Current = Cursors.WaitCursor;
                // A null product list counts as empty, and an empty list stops the action before
                // any dialog opens.
                List<string> products = productNames() ?? new List<string>();
                Cursor.Current = Cursors.Default;
                if (products.Count == 0)
                {
                    MessageBox.Show(this, "SambaPOS products could not be read. Nothing was changed.", "Edit food", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                int dishIndex;
                string replacement;
                // Cancel in the dialog returns false, and nothing is changed.
                if (!AskFood(item.OrderId, dishes, products, out dishIndex, out replacement)) return;
                Cursor.Current = Cursors.WaitCursor;
                // dishIndex is the dish's position in the payload's dishes array, which matches
                // the picker's index.
                int changed = editFood(item.OrderId, dishIndex, replacement);
                Cursor.Current = Cursors.Default;
                // The count comes from the callback and can be more than one, because the same
                // dish is changed across this table's failed batch.
                if (changed > 0)
                    MessageBox.Show(this, "Changed " + changed.ToString() + " food line(s) in this table's failed batch to \"" + replacement + "\". Choose Process now to retry.", "Edit food", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    MessageBox.Show(this, "No food line was changed. The replacement must be a current SambaPOS product with a different name, and the order must still be in NeedsAttention.", "Edit food", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            });
        }

        private void MarkMergedSelected()
        {
            // The callback asks its own confirmation and explains any refusal.
            RunOnSelected(item => markExistingMerged(item.OrderId));
        }

        /// <summary>
        /// Asks for a table name, suggesting the current or requested one. Returns null on Cancel.
        /// </summary>
        private string AskTable(string orderId, string requested, string suggestion)
        {
            // The using block disposes of the dialog; input.Text is read before it ends.
            using (var dialog = new Form { Text = "Assign table", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ClientSize = new Size(460, 150) })
            {
                var prompt = new Label { Dock = DockStyle.Top, Height = 58, Padding = new Padding(8), Text = "Table for order " + orderId + (string.IsNullOrWhiteSpace(requested) ? string.Empty : " (requested: " + requested + ")") + ".\r\nIt must match a SambaPOS table name." };
                var input = new TextBox { Left = 12, Top = 64, Width = 436, Text = suggestion ?? string.Empty };
                var ok = new Button { Text = "Assign", Left = 262, Top = 104, Width = 90, Height = 30, DialogResult = DialogResult.OK };
                var no = new Button { Text = "Cancel", Left = 358, Top = 104, Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
                dialog.Controls.Add(input);
                dialog.Controls.Add(ok);
                dialog.Controls.Add(no);
                dialog.Controls.Add(prompt);
                // Enter accepts and Escape cancels.
                dialog.AcceptButton = ok;
                dialog.CancelButton = no;
                UiStyle.Apply(dialog);
                // Returns the text untrimmed; the caller trims it and ignores blank input.
                return dialog.ShowDialog(this) == DialogResult.OK ? input.Text : null;
            }
        }

        /// <summary>
        /// Asks which food line to change and which SambaPOS product replaces it. The product must
        /// be one of the listed names; its own spelling is returned.
        /// </summary>
        private bool AskFood(string orderId, JArray dishes, List<string> products, out int dishIndex, out string replacement)
        {
            // Assigned first because out parameters must be set on every path, including Cancel.
            dishIndex = -1;
            replacement = null;
            using (var dialog = new Form { Text = "Edit food", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ClientSize = new Size(520, 236) })
            {
                var prompt = new Label { Dock = DockStyle.Top, Height = 74, Padding = new Padding(8), Text = "Order " + orderId + ": choose the food line SambaPOS rejected and the current SambaPOS product to use for it. The same dish is changed in this table's failed batch only." };
                var dishLabel = new Label { Text = "Food line", Left = 12, Top = 86, AutoSize = true };
                var dishPicker = new ComboBox { Left = 130, Top = 82, Width = 378, DropDownStyle = ComboBoxStyle.DropDownList };
                // The list index is the dish's index in the order payload.
                for (int index = 0; index < dishes.Count; index++)
                    dishPicker.Items.Add((index + 1).ToString() + ". " + Convert.ToString(dishes[index]["name"]) + (dishes[index]["qty"] == null ? string.Empty : " ×" + Convert.ToString(dishes[index]["qty"])));
                // The caller only opens this dialog with at least one dish, so index 0 always
                // exists.
                dishPicker.SelectedIndex = 0;
                var productLabel = new Label { Text = "SambaPOS product", Left = 12, Top = 126, AutoSize = true };
                // The DropDown style allows free typing with suggestions, so the typed text is
                // checked against the list only when Change is pressed.
                var productPicker = new ComboBox { Left = 130, Top = 122, Width = 378, DropDownStyle = ComboBoxStyle.DropDown, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems };
                productPicker.Items.AddRange(products.Cast<object>().ToArray());
                // Change has no DialogResult, so an entry that matches nothing keeps the dialog
                // open; only a match sets dialog.DialogResult to OK, which closes it.
                var ok = new Button { Text = "Change", Left = 322, Top = 190, Width = 90, Height = 30 };
                var no = new Button { Text = "Cancel", Left = 418, Top = 190, Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
                string chosen = null;
                ok.Click += (_, __) =>
                {
                    string text = (productPicker.Text ?? string.Empty).Trim();
                    // The match ignores case and surrounding spaces on both sides, so typing "
                    // chicken curry " picks "Chicken Curry" from the list.
                    chosen = products.FirstOrDefault(name => string.Equals(name.Trim(), text, StringComparison.OrdinalIgnoreCase));
                    if (chosen == null)
                    {
                        MessageBox.Show(dialog, "Choose a current SambaPOS product from the list.", "Edit food", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    dialog.DialogResult = DialogResult.OK;
                };
                dialog.Controls.Add(dishLabel);
                dialog.Controls.Add(dishPicker);
                dialog.Controls.Add(productLabel);
                dialog.Controls.Add(productPicker);
                dialog.Controls.Add(ok);
                dialog.Controls.Add(no);
                dialog.Controls.Add(prompt);
                dialog.AcceptButton = ok;
                dialog.CancelButton = no;
                UiStyle.Apply(dialog);
                // Cancel, Escape or the close box returns false and leaves both out values at
                // their defaults.
                if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                dishIndex = dishPicker.SelectedIndex;
                // chosen is non-null here because OK is set only after a match; the list's own
                // spelling is returned, trimmed.
                replacement = chosen.Trim();
                return true;
            }
        }
    }
}
