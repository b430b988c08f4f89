/*
 * Lists the saved mappings in two columns and deletes the selected one. Reload reads all mappings
 * through the load callback, sorts them by online name ignoring case and stores each online name
 * in its row's Tag. After a Yes, DeleteSelected passes that name to the remove callback and then
 * reloads whatever the outcome. Failures to read or remove are shown in the status label or in a
 * message box rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SambaPOSExt
{
    /// <summary>
    /// Lists the saved online dish → SambaPOS product mappings and deletes one after the operator
    /// confirms. The mappings are read and removed only through the callbacks.
    /// </summary>
    internal sealed class SavedProductMappingsForm : Form
    {
        /// <summary>
        /// May return null, which Reload treats as an empty set; if it throws, the message is shown
        /// in the status label.
        /// </summary>
        private readonly Func<IReadOnlyDictionary<string, string>> loadMappings;
        /// <summary>
        /// Takes the online dish name and returns false when nothing was removed.
        /// </summary>
        private readonly Func<string, bool> removeMapping;
        private readonly ListView list = new ListView();
        private readonly Label status = new Label();
        private readonly Button deleteButton = new Button();

        internal SavedProductMappingsForm(Func<IReadOnlyDictionary<string, string>> loadMappings, Func<string, bool> removeMapping)
        {
            this.loadMappings = loadMappings;
            this.removeMapping = removeMapping;
            Text = "Saved food mappings";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(520, 320);
            ClientSize = new Size(680, 440);
            MaximizeBox = false;
            MinimizeBox = false;
            list.View = View.Details;
            list.FullRowSelect = true;
            list.MultiSelect = false;
            list.HideSelection = false;
            list.Dock = DockStyle.Fill;
            list.Columns.Add("Online dish name", 300);
            list.Columns.Add("SambaPOS product", 300);
            // The delete button is enabled only while a row is selected; Reload works it out again
            // after each rebuild.
            list.SelectedIndexChanged += (_, __) => deleteButton.Enabled = list.SelectedItems.Count > 0;
            status.Dock = DockStyle.Top;
            status.Height = 60;
            status.Padding = new Padding(8);
            deleteButton.Text = "Delete mapping";
            deleteButton.Width = 130;
            deleteButton.Height = 30;
            deleteButton.Enabled = false;
            deleteButton.Click += (_, __) => DeleteSelected();
            var close = new Button { Text = "Close", Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
            // The right-to-left flow puts Close, which is added first, at the right edge, with
            // Delete mapping to its left.
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 6, 8, 4) };
            actions.Controls.Add(close);
            actions.Controls.Add(deleteButton);
            // Added first so that the filled list is docked last and takes the space that the
            // status label and the action bar leave.
            Controls.Add(list);
            Controls.Add(actions);
            Controls.Add(status);
            CancelButton = close;
            Reload();
            UiStyle.Apply(this);
        }

        private void Reload()
        {
            list.BeginUpdate();
            // Cleared before the read, so a failed read leaves an empty list under the error text.
            list.Items.Clear();
            try
            {
                var mappings = loadMappings() ?? new Dictionary<string, string>();
                // Sorted by online name ignoring case; the Tag keeps the exact key for deletion.
                foreach (var mapping in mappings.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
                    list.Items.Add(new ListViewItem(new[] { mapping.Key, mapping.Value }) { Tag = mapping.Key });
                status.Text = mappings.Count == 0
                    ? "No food mapping is saved."
                    : mappings.Count.ToString() + " saved mapping(s). An online dish with a mapping is sent to SambaPOS as the product beside it. Deleting a mapping changes no order or product.";
            }
            catch (Exception exception)
            {
                status.Text = "Saved mappings could not be read: " + exception.Message;
            }
            finally { list.EndUpdate(); }
            // Clearing the rows drops any selection, so after a reload this turns the button off.
            deleteButton.Enabled = list.SelectedItems.Count > 0;
        }

        private void DeleteSelected()
        {
            if (list.SelectedItems.Count == 0) return;
            var onlineName = (string)list.SelectedItems[0].Tag;
            // No is the default button, so pressing Enter alone does not delete.
            if (MessageBox.Show(this, "Delete the mapping for \"" + onlineName + "\"?\r\n\r\nThe next order with this dish is matched to SambaPOS products again, and may need mapping.",
                "Delete food mapping", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            try
            {
                if (!removeMapping(onlineName))
                    MessageBox.Show(this, "The mapping was not removed. It may already have been deleted.", "Delete food mapping", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, "The mapping could not be removed.\r\n\r\n" + exception.Message, "Delete food mapping", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Reloads after a success, a refusal or a failure, so the list shows what is saved
            // now.
            Reload();
        }
    }
}
