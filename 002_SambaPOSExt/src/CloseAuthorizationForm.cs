/*
 * A modal confirmation for closing the program. The caller gets OK only when the operator clicks
 * Close program, and gets Cancel from Enter, Escape, Keep running or the title-bar close.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SambaPOSExt
{
    /// <summary>
    /// Asks the operator to confirm closing the program. OK means the close is authorised.
    /// </summary>
    internal sealed class CloseAuthorizationForm : Form
    {
        public CloseAuthorizationForm()
        {
            Text = "Close Online Order Me";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(500, 180);
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 2 };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The message row takes whatever height the fixed 44-pixel button row leaves.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            layout.Controls.Add(new Label
            {
                Text = "Closing stops order sync and printing. New website orders are not sent to SambaPOS and no slips are printed until the program is started again.\r\n\r\nClose the program?",
                Dock = DockStyle.Fill
            }, 0, 0);
            // These DialogResult values close the dialog on click without any handler and become
            // the value ShowDialog returns.
            Button close = new Button { Text = "Close program", Width = 120, Height = 32, DialogResult = DialogResult.OK };
            Button keep = new Button { Text = "Keep running", Width = 120, Height = 32, DialogResult = DialogResult.Cancel };
            FlowLayoutPanel footer = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            // With right-to-left flow, Keep running is added first and sits at the far right, with
            // Close program to its left.
            footer.Controls.Add(keep);
            footer.Controls.Add(close);
            layout.Controls.Add(footer, 0, 1);
            Controls.Add(layout);
            // Enter and Escape both keep the program running; closing needs the button.
            AcceptButton = keep;
            CancelButton = keep;
            UiStyle.Apply(this);
        }
    }
}
