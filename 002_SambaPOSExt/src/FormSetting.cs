/*
 * Builds a two-column settings form of captions and editors grouped under headings, fills every
 * editor from the CloudSync 1.0 registry values through FormMain's helpers, and writes them all
 * back when Save is pressed. The constructor adds the rows in display order and fills the combo
 * lists, then calls LoadValues. LoadValues turns missing or out-of-range stored strings into
 * values the editors accept. Save_Click writes each value in turn and closes with DialogResult.OK
 * only if no write threw. Cancel closes with DialogResult.Cancel and writes nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SambaPOSExt
{
    /// <summary>
    /// The settings window. It edits the values the program reads from
    /// HKLM\Software\CloudSync\1.0 (32-bit view), stored as strings the same way FormMain's
    /// LoadRegitry/SaveRegitry read and write them. Save writes every value and closes; it works
    /// as a modal dialog and embedded in the host (TopLevel=false, no border).
    /// </summary>
    internal sealed class FormSetting : Form
    {
        /// <summary>Preparing-time choices in minutes, shared with the main window's combo boxes.</summary>
        internal static readonly object[] PreparingTimeItems = { "5", "10", "15", "20", "25", "30", "35", "40", "45", "50", "55", "60" };
        /// <summary>Orders fetched per download, shared with the main window's combo box.</summary>
        internal static readonly object[] MaxProcessingItems = { "5", "10", "15", "20", "25", "30", "40", "50" };

        /// <summary>
        /// Read and Write pass this name and Version with every call, so all values share one key
        /// with the main window's.
        /// </summary>
        const string AppName = "CloudSync";
        const string Version = "1.0";

        private readonly TableLayoutPanel layout;
        private readonly TextBox server = new TextBox();
        private readonly TextBox port = new TextBox();
        private readonly TextBox appName = new TextBox();
        private readonly TextBox username = new TextBox();
        private readonly TextBox password = new TextBox { UseSystemPasswordChar = true };
        private readonly TextBox terminal = new TextBox();
        private readonly TextBox department = new TextBox();
        private readonly TextBox ticketType = new TextBox();
        private readonly TextBox mergeTicketType = new TextBox();
        private readonly TextBox mergeDepartment = new TextBox();
        private readonly TextBox restaurantId = new TextBox();
        private readonly TextBox restaurantApi = new TextBox();
        private readonly TextBox ordersUrl = new TextBox();
        /// <summary>
        /// LoadValues clamps the stored number to these same bounds, because a NumericUpDown throws
        /// when Value is set outside Minimum..Maximum.
        /// </summary>
        private readonly NumericUpDown syncDuration = new NumericUpDown { Minimum = 20, Maximum = 2147483, Width = 100 };
        private readonly ComboBox pickupTime = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
        private readonly ComboBox deliveryTime = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
        private readonly ComboBox maxProcessing = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
        private readonly CheckBox hideMerge = new CheckBox { Text = "Hide dine-in batching and the tools card", AutoSize = true };
        /// <summary>
        /// LoadValues maps anything under 30 to 600 and caps at 86400 to stay inside these bounds.
        /// </summary>
        private readonly NumericUpDown batchWindow = new NumericUpDown { Minimum = 30, Maximum = 86400, Width = 100 };
        private readonly CheckBox stripFees = new CheckBox { Text = "Strip fees from dine-in tickets", AutoSize = true };
        /// <summary>
        /// Multiline with AcceptsReturn lets Enter start a new keyword line inside the box.
        /// </summary>
        private readonly TextBox skipKeywords = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 110, AcceptsReturn = true };

        public FormSetting()
        {
            Text = "SambaPOS Settings";
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(640, 720);
            MinimumSize = new Size(560, 480);
            // Column 0 holds captions and headings, and column 1 holds editors and their hints.
            // AutoScroll lets the rows scroll when the window is smaller than the content.
            layout = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(16, 12, 24, 12), ColumnCount = 2 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The lists must be filled before LoadValues runs, since ListedOr20 checks Items and
            // SelectedItem can only pick a listed item.
            pickupTime.Items.AddRange(PreparingTimeItems);
            deliveryTime.Items.AddRange(PreparingTimeItems);
            maxProcessing.Items.AddRange(MaxProcessingItems);

            // Rows appear in the order these calls are made; each call appends one row to the
            // table.
            AddHeading("SambaPOS connection");
            AddRow("Server", server, "For example http://127.0.0.1");
            AddRow("Port", port, null);
            AddRow("App Name", appName, null);
            AddRow("Username", username, null);
            AddRow("Password", password, null);
            AddRow("Terminal", terminal, null);
            AddRow("Department", department, null);
            AddRow("Ticket Type", ticketType, null);
            AddRow("Merge Ticket Type", mergeTicketType, "Ticket type of dine-in table tickets");
            AddRow("Merge Department", mergeDepartment, "Department of dine-in table tickets");
            AddHeading("Ordering website");
            AddRow("Restaurant ID", restaurantId, null);
            AddRow("Restaurant API", restaurantApi, null);
            AddRow("Orders URL", ordersUrl, "Blank uses " + FormMain.DefaultOrdersUrl);
            AddHeading("Sync and orders");
            AddRow("Sync Duration (seconds)", syncDuration, "Whole seconds, at least 20");
            AddRow("Pickup Preparing Time (min)", pickupTime, null);
            AddRow("Delivery Preparing Time (min)", deliveryTime, null);
            AddRow("Max Processing Item", maxProcessing, "Orders fetched per download");
            AddHeading("Dine-in (applied at the next start)");
            AddRow("Hide Merge Function", hideMerge, null);
            AddRow("Dine-in Batch Window (seconds)", batchWindow, "30 to 86400");
            AddRow("Dine-in Strip Fees", stripFees, null);
            AddHeading("Receipts");
            AddRow("Request Label Skip Keywords", skipKeywords, "One per line; these labels are left off option lines");
            Button templates = new Button { Text = "Receipt Templates...", Width = 160, Height = 30 };
            templates.Click += Templates_Click;
            AddRow("Windows receipt templates", templates, null);

            Button save = new Button { Text = "Save", Width = 90, Height = 32 };
            Button cancel = new Button { Text = "Cancel", Width = 90, Height = 32 };
            save.Click += Save_Click;
            // Close is called directly so Cancel also closes the form when it is embedded.
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            actions.Controls.Add(cancel);
            actions.Controls.Add(save);
            // Docked controls are laid out in reverse order of adding, so the Fill panel comes
            // first.
            Controls.Add(layout);
            Controls.Add(actions);
            // Escape clicks Cancel. No AcceptButton is set, so Enter never saves the form.
            CancelButton = cancel;
            LoadValues();
            UiStyle.Apply(this);
        }

        private void AddHeading(string text)
        {
            // The post-increment returns the old count as the new row's index; RowCount starts at
            // 0, so the first heading lands in row 0.
            int row = layout.RowCount++;
            Label heading = new Label { Text = text, AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 12, 0, 4) };
            layout.Controls.Add(heading, 0, row);
            // Spanning both columns lets the heading run over the caption column.
            layout.SetColumnSpan(heading, 2);
        }

        private void AddRow(string caption, Control editor, string hint)
        {
            int row = layout.RowCount++;
            layout.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 6, 0) }, 0, row);
            // Every TextBox gets the same width, including the multiline keyword box. Other
            // editors keep the widths set in their initializers.
            if (editor is TextBox) { editor.Width = 360; }
            if (hint == null)
            {
                layout.Controls.Add(editor, 1, row);
                return;
            }
            // With a hint, the editor and a grey hint label are stacked top-down in one cell;
            // without one, the editor goes straight into column 1.
            FlowLayoutPanel cell = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0) };
            cell.Controls.Add(editor);
            cell.Controls.Add(new Label { Text = hint, AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(3, 0, 3, 4) });
            layout.Controls.Add(cell, 1, row);
        }

        private void LoadValues()
        {
            server.Text = Read("Server");
            port.Text = Read("Port");
            appName.Text = Read("App Name");
            username.Text = Read("Username");
            password.Text = Read("Password");
            terminal.Text = Read("Terminal");
            department.Text = Read("Department");
            ticketType.Text = Read("Ticket Type");
            mergeTicketType.Text = Read("Merge Ticket Type");
            mergeDepartment.Text = Read("Merge Department");
            restaurantId.Text = Read("Restaurant ID");
            restaurantApi.Text = Read("Restaurant API");
            ordersUrl.Text = Read("Orders URL");
            // A missing Sync Duration means 30 seconds at start; a value below 20 is shown as 20,
            // the least that ApplySettingsAfterEdit accepts.
            int seconds;
            // Examples: "15" shows 20, "45" shows 45, and an unparsable or missing value shows 30.
            // The upper clamp keeps the value inside the control's Maximum.
            syncDuration.Value = int.TryParse(Read("Sync Duration"), out seconds) ? Math.Max(20, Math.Min(2147483, seconds)) : 30;
            // Stored values not in the lists show as "20", as in the main window.
            pickupTime.SelectedItem = ListedOr20(pickupTime, Read("Pickup Preparing Time"));
            deliveryTime.SelectedItem = ListedOr20(deliveryTime, Read("Delivery Preparing Time"));
            maxProcessing.SelectedItem = ListedOr20(maxProcessing, Read("Max Processing Item"));
            // Only "true" in any case checks the box, so a blank or missing value leaves merging
            // shown. Save writes bool.ToString(), which gives "True" or "False" and reads back the
            // same way.
            hideMerge.Checked = string.Equals(Read("Hide Merge Function"), "true", StringComparison.OrdinalIgnoreCase);
            // The batch window is read as Form1_Load reads it: seconds, else the older minutes
            // value, with anything under 30 seconds meaning 10 minutes.
            int window;
            // Save writes only the seconds name, so once it has been saved, the older minutes
            // value is no longer consulted.
            if (!int.TryParse(Read("Dine-in Batch Window Seconds"), out window))
            {
                int minutes;
                window = int.TryParse(Read("Dine-in Batch Window"), out minutes) ? minutes * 60 : 0;
            }
            // Examples: seconds "20" shows 600; no seconds value and minutes "15" gives 900;
            // neither value parsing gives 0, which shows 600; 100000 shows 86400.
            batchWindow.Value = window < 30 ? 600 : Math.Min(86400, window);
            string strip = Read("Dine-in Strip Fees");
            // Unlike Hide Merge, a blank value counts as on; any non-blank text other than "true"
            // turns it off.
            stripFees.Checked = string.IsNullOrWhiteSpace(strip) || string.Equals(strip, "true", StringComparison.OrdinalIgnoreCase);
            // A blank value means the built-in keywords, so those are shown.
            string keywords = Read(RequestLabelFormatter.RegistryValueName);
            skipKeywords.Text = string.IsNullOrWhiteSpace(keywords) ? RequestLabelFormatter.DefaultKeywordText : keywords;
        }

        private static string ListedOr20(ComboBox box, string value)
        {
            // "20" appears in both lists, so the returned value is always one the combo box holds.
            // The match is exact, so "20 " or "020" falls back to "20".
            return box.Items.Contains(value) ? value : "20";
        }

        private void Save_Click(object sender, EventArgs e)
        {
            try
            {
                // The values are written one at a time in this order; the catch below stops at the
                // first failure.
                Write("Server", server.Text.Trim());
                Write("Port", port.Text.Trim());
                Write("App Name", appName.Text.Trim());
                Write("Username", username.Text.Trim());
                // The password is the only text not trimmed, so leading and trailing spaces are
                // kept.
                Write("Password", password.Text);
                Write("Terminal", terminal.Text.Trim());
                Write("Department", department.Text.Trim());
                Write("Ticket Type", ticketType.Text.Trim());
                Write("Merge Ticket Type", mergeTicketType.Text.Trim());
                Write("Merge Department", mergeDepartment.Text.Trim());
                Write("Restaurant ID", restaurantId.Text.Trim());
                Write("Restaurant API", restaurantApi.Text.Trim());
                Write("Orders URL", ordersUrl.Text.Trim());
                // DecimalPlaces is left at 0, so the cast only drops a zero fraction.
                Write("Sync Duration", ((int)syncDuration.Value).ToString());
                // The selection is the one LoadValues made or a pick from the drop-down list,
                // since DropDownList style blocks typed text.
                Write("Pickup Preparing Time", (string)pickupTime.SelectedItem);
                Write("Delivery Preparing Time", (string)deliveryTime.SelectedItem);
                Write("Max Processing Item", (string)maxProcessing.SelectedItem);
                Write("Hide Merge Function", hideMerge.Checked.ToString());
                Write("Dine-in Batch Window Seconds", ((int)batchWindow.Value).ToString());
                Write("Dine-in Strip Fees", stripFees.Checked.ToString());
                // If the box is cleared, a blank value is stored, and the next load shows the
                // built-in keywords again.
                Write(RequestLabelFormatter.RegistryValueName, skipKeywords.Text.Trim());
            }
            catch (Exception ex)
            {
                // Values written before the failure stay saved; the window stays open.
                MessageBox.Show(this, "Settings could not be saved.\r\n\r\n" + ex.Message, "Save failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The caller can test for DialogResult.OK to know that every value was written.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void Templates_Click(object sender, EventArgs e)
        {
            // The template editor opens modally over this window and is disposed when it closes.
            // None of this window's values are saved by opening it.
            using (TemplateEditorForm editor = new TemplateEditorForm(Application.StartupPath))
            {
                editor.ShowDialog(this);
            }
        }

        /// <summary>
        /// What a missing value returns depends on FormMain.LoadRegitry. Each caller here parses or
        /// compares the result rather than assuming it is set.
        /// </summary>
        private static string Read(string name) { return FormMain.LoadRegitry(AppName, Version, name); }

        private static void Write(string name, string value) { FormMain.SaveRegitry(AppName, Version, name, value); }
    }
}
