/*
 * Shows one row per distinct dish name of an order, each with an editable combo box listing the
 * cleaned SambaPOS product names. Save checks every non-blank entry against that list and maps the
 * dish to the product's own spelling. Only when at least one dish is mapped does it publish the
 * result in Mappings and set DialogResult.OK. A caller reads Mappings after ShowDialog returns OK;
 * on Cancel it is still the empty dictionary it started as.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SambaPOSExt
{
    /// <summary>
    /// Lets the operator pick an existing SambaPOS product for the dishes of a held online order.
    /// Only names from the product list are accepted; dishes left blank get no mapping.
    /// </summary>
    internal sealed class OnlineProductMappingForm : Form
    {
        /// <summary>
        /// Products are trimmed, blank names are dropped, case-insensitive duplicates keep their
        /// first spelling, and the list is sorted. Example: [" Cola", "cola", "Burger", ""] becomes
        /// ["Burger", "Cola"].
        /// </summary>
        private readonly List<string> products;
        /// <summary>
        /// Each dish is paired with its picker in display order, and Save walks the pairs in that
        /// order.
        /// </summary>
        private readonly List<KeyValuePair<string, ComboBox>> rows = new List<KeyValuePair<string, ComboBox>>();

        /// <summary>
        /// Online dish name → SambaPOS product name, filled when the operator saves.
        /// </summary>
        internal Dictionary<string, string> Mappings { get; private set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal OnlineProductMappingForm(OrderClass order, List<string> productNames)
        {
            // A null list becomes an empty one. Every typed name is then rejected in Save and only
            // Cancel can close the form.
            products = (productNames ?? new List<string>()).Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
            Text = "Map problem food";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(620, 300);
            ClientSize = new Size(760, 440);
            MaximizeBox = false;
            MinimizeBox = false;
            var help = new Label
            {
                Dock = DockStyle.Top,
                Height = 84,
                Padding = new Padding(8),
                Text = "Order " + (order == null ? string.Empty : order._id) + " is held because a dish did not match a SambaPOS product.\r\n" +
                    "Choose the existing SambaPOS product for each dish that needs one and leave the others blank. The mapping is saved and the order is retried."
            };
            // Row 0 holds the column headings, so dish rows start at index 1.
            var grid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, RowCount = 1, Padding = new Padding(8, 0, 8, 0) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            grid.Controls.Add(new Label { Text = "Online dish", AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold) }, 0, 0);
            grid.Controls.Add(new Label { Text = "SambaPOS product", AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold) }, 1, 0);
            // One row per distinct dish name; the same dish twice in an order needs one mapping.
            var dishes = order == null || order.dishes == null ? new List<string>() : order.dishes.Where(dish => dish != null && !string.IsNullOrWhiteSpace(dish.name))
                .Select(dish => dish.name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var dish in dishes)
            {
                // DropDown style lets the operator type a name with suggestions from the list.
                // Save does the real check, because typed text need not be a listed item.
                var picker = new ComboBox
                {
                    Dock = DockStyle.Fill,
                    DropDownStyle = ComboBoxStyle.DropDown,
                    AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                    AutoCompleteSource = AutoCompleteSource.ListItems
                };
                picker.Items.AddRange(products.Cast<object>().ToArray());
                int row = grid.RowCount;
                // Each dish grows the table by one row before its label and picker are placed
                // there.
                grid.RowCount = row + 1;
                grid.Controls.Add(new Label { Text = dish, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 3, 0) }, 0, row);
                grid.Controls.Add(picker, 1, row);
                rows.Add(new KeyValuePair<string, ComboBox>(dish, picker));
            }
            // The auto-sized grid sits inside a scrolling panel, so a long dish list scrolls
            // instead of pushing the buttons off the form.
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            scroll.Controls.Add(grid);
            var save = new Button { Text = "Save && Retry", Width = 110, Height = 30 };
            save.Click += (_, __) => Save();
            var cancel = new Button { Text = "Cancel", Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 6, 8, 4) };
            actions.Controls.Add(cancel);
            actions.Controls.Add(save);
            // As in the settings window, the Fill panel is added first, so the help text and
            // buttons take their space and the list gets the rest.
            Controls.Add(scroll);
            Controls.Add(actions);
            Controls.Add(help);
            // The Save button has no DialogResult of its own, so the form stays open until Save
            // sets one.
            AcceptButton = save;
            CancelButton = cancel;
            UiStyle.Apply(this);
        }

        /// <summary>
        /// A blank picker is skipped. The first unknown name stops the whole save and focuses its
        /// picker, leaving Mappings unchanged. Example: typing "burger" when the list holds
        /// "Burger" stores "Burger" for that dish.
        /// </summary>
        private void Save()
        {
            var chosen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                string text = (row.Value.Text ?? string.Empty).Trim();
                if (text.Length == 0) continue;
                // The product's own spelling is saved, so a typed name in other case still maps
                // to the exact SambaPOS name.
                string product = products.FirstOrDefault(name => string.Equals(name, text, StringComparison.OrdinalIgnoreCase));
                if (product == null)
                {
                    MessageBox.Show(this, "\"" + text + "\" is not a current SambaPOS product. Choose a name from the list.", "Map problem food", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    row.Value.Focus();
                    return;
                }
                chosen[row.Key] = product;
            }
            // If every picker was left blank, the form stays open, so OK always comes with at
            // least one mapping.
            if (chosen.Count == 0)
            {
                MessageBox.Show(this, "Choose a SambaPOS product for at least one dish, or press Cancel to keep the order held.", "Map problem food", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Mappings is replaced only here, after every entry has passed. Setting DialogResult
            // then closes the modal form.
            Mappings = chosen;
            DialogResult = DialogResult.OK;
        }
    }
}
