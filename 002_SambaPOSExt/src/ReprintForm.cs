/*
 * Lets the operator pick one archived order, a printer destination and a copy count, and exposes
 * the choices as properties once the dialog closes with OK. The constructor fills a details list
 * newest first, keeps each order in its row's Tag, and builds the destination and copies controls
 * under the list. Accept runs from the Reprint button or a double-click. It reads the selected
 * row, the combo index and the copies value into the three properties, then sets DialogResult to
 * OK. OrderTime, Who and Items only build the row text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SambaPOSExt
{
    /// <summary>
    /// Where a manual reprint goes: printer 1's receipt, printer 2's kitchen slip, or both.
    /// </summary>
    internal enum ReprintDestination { Receipt, Kitchen, Both }

    /// <summary>
    /// Picks one of today's archived orders, the destination and the copy count for a manual
    /// reprint. Nothing is printed here; the caller queues the print after OK.
    /// </summary>
    internal sealed class ReprintForm : Form
    {
        private readonly ListView list = new ListView();
        private readonly ComboBox destination = new ComboBox();
        private readonly NumericUpDown copies = new NumericUpDown();
        private readonly Button okButton = new Button();

        /// <summary>
        /// Null until Accept runs, so read it only after the dialog has returned OK.
        /// </summary>
        internal OrderClass SelectedOrder { get; private set; }
        internal ReprintDestination SelectedDestination { get; private set; }
        /// <summary>
        /// Always 1 to 20, the range the print queue accepts.
        /// </summary>
        internal int SelectedCopies { get; private set; } = 1;

        internal ReprintForm(IEnumerable<OrderClass> orders)
        {
            Text = "Reprint today's order";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(640, 360);
            ClientSize = new Size(820, 480);
            MaximizeBox = false;
            MinimizeBox = false;
            list.View = View.Details;
            list.FullRowSelect = true;
            list.MultiSelect = false;
            list.HideSelection = false;
            list.Dock = DockStyle.Fill;
            list.Columns.Add("Time", 70);
            list.Columns.Add("Order", 190);
            list.Columns.Add("Type", 80);
            list.Columns.Add("Customer / table", 160);
            list.Columns.Add("Items", 290);
            // Newest first, so the order just served is at the top.
            foreach (OrderClass order in (orders ?? Enumerable.Empty<OrderClass>()).Where(item => item != null).OrderByDescending(item => item.created))
            {
                // A null id or a missing config leaves that cell blank instead of throwing, so
                // incomplete archive entries still appear in the list.
                var row = new ListViewItem(new[] { OrderTime(order), order._id ?? string.Empty, order.config == null ? string.Empty : order.config.service ?? string.Empty, Who(order), Items(order) });
                // Accept reads the order back from the Tag, so the row text never has to be
                // matched to an order.
                row.Tag = order;
                list.Items.Add(row);
            }
            // The button follows the selection, but Accept still checks the selection itself
            // because a double-click bypasses the button.
            list.SelectedIndexChanged += (_, __) => okButton.Enabled = list.SelectedItems.Count > 0;
            list.DoubleClick += (_, __) => Accept();

            var help = new Label
            {
                Dock = DockStyle.Top,
                Height = 40,
                Padding = new Padding(8),
                Text = list.Items.Count == 0 ? "No order has been archived today." : "Select one of today's orders, then choose the printer and the number of copies."
            };

            // The list order must match ReprintDestination, because the selected index is cast
            // straight to it.
            destination.DropDownStyle = ComboBoxStyle.DropDownList;
            destination.Width = 170;
            destination.Items.AddRange(new object[] { "Receipt (printer 1)", "Kitchen (printer 2)", "Both printers" });
            // Index 0 maps to ReprintDestination.Receipt, which makes Receipt the default.
            destination.SelectedIndex = 0;
            copies.Minimum = 1;
            copies.Maximum = 20;
            copies.Value = 1;
            copies.Width = 58;
            okButton.Text = "Reprint";
            okButton.Width = 90;
            okButton.Height = 30;
            okButton.Enabled = false;
            okButton.Click += (_, __) => Accept();
            // Its DialogResult closes the form as Cancel without calling Accept, so the Selected
            // properties keep their defaults.
            var cancel = new Button { Text = "Cancel", Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, Padding = new Padding(8, 6, 8, 4), WrapContents = false };
            actions.Controls.Add(new Label { Text = "Destination", AutoSize = true, Margin = new Padding(3, 8, 3, 0) });
            actions.Controls.Add(destination);
            actions.Controls.Add(new Label { Text = "Copies", AutoSize = true, Margin = new Padding(12, 8, 3, 0) });
            actions.Controls.Add(copies);
            actions.Controls.Add(new Label { Width = 150 });
            actions.Controls.Add(okButton);
            actions.Controls.Add(cancel);
            // Docked controls are laid out in reverse order of adding, so the Fill list goes
            // first.
            Controls.Add(list);
            Controls.Add(actions);
            Controls.Add(help);
            AcceptButton = okButton;
            CancelButton = cancel;
            UiStyle.Apply(this);
        }

        private void Accept()
        {
            // With no row selected, nothing is set and the dialog stays open.
            if (list.SelectedItems.Count == 0) return;
            SelectedOrder = (OrderClass)list.SelectedItems[0].Tag;
            // A combo with no selection (-1) falls back to Receipt, and index 2 casts to Both.
            SelectedDestination = (ReprintDestination)Math.Max(0, destination.SelectedIndex);
            // The value is clamped again to 1–20, so SelectedCopies keeps its documented range
            // whatever the control returns.
            SelectedCopies = Math.Max(1, Math.Min(20, (int)copies.Value));
            // For a form shown with ShowDialog, setting DialogResult closes it and returns OK to
            // the caller.
            DialogResult = DialogResult.OK;
        }

        private static string OrderTime(OrderClass order)
        {
            // created is read as Unix milliseconds, and zero or negative values show as blank.
            if (order.created <= 0) return string.Empty;
            // A value outside the range DateTimeOffset supports throws and is shown blank; for
            // example, 3,600,000 is 01:00 UTC, shown converted to local time.
            try { return DateTimeOffset.FromUnixTimeMilliseconds(order.created).ToLocalTime().ToString("HH:mm"); }
            catch (ArgumentOutOfRangeException) { return string.Empty; }
        }

        /// <summary>
        /// Dine-in orders show their table; the others show the customer name.
        /// </summary>
        private static string Who(OrderClass order)
        {
            // A table of " 5 " shows as "Table 5", and a blank table falls through to the customer
            // name.
            if (order.config != null && !string.IsNullOrWhiteSpace(order.config.table)) return "Table " + order.config.table.Trim();
            return order.customer == null ? string.Empty : order.customer.name ?? string.Empty;
        }

        private static string Items(OrderClass order)
        {
            if (order.dishes == null) return string.Empty;
            // Null dishes are skipped. A qty of "2" with the name "Soup" gives "2x Soup", and a
            // blank qty gives the name alone.
            return string.Join(", ", order.dishes.Where(dish => dish != null).Select(dish => (string.IsNullOrWhiteSpace(dish.qty) ? string.Empty : dish.qty.Trim() + "x ") + dish.name));
        }
    }
}
