using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SambaPOSExt
{
    /// <summary>
    /// The licence check. A copy is activated only by an activation record signed by the
    /// activation authority. That authority, and anything that could verify its records, is not
    /// part of this program, so no record can be verified here and every machine stays not
    /// activated. No start switch, setting, date or file changes that.
    /// </summary>
    static class OfflineActivation
    {
        [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode)]
        static extern IntPtr FindHostWindow(string className, string title);
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        static extern uint HostWindowProcess(IntPtr window, out uint processId);

        /// <summary>
        /// True only when a verified activation record exists. None can be verified without the
        /// activation authority, so this is false.
        /// </summary>
        internal static bool IsActivated()
        {
            return false;
        }

        /// <summary>
        /// Shows the activation dialog unless the copy is already activated. Returns true only
        /// when the copy is activated.
        /// </summary>
        internal static bool EnsureActivated(IWin32Window owner)
        {
            if (IsActivated()) { return true; }
            using (ActivationForm form = new ActivationForm())
            {
                form.ShowDialog(owner);
            }
            return IsActivated();
        }

        /// <summary>
        /// Settings are machine settings (HKLM\Software\CloudSync\1.0, 32-bit view), so they may
        /// be opened by whoever can write them, activated or not. Anyone else is told to run the
        /// program as administrator.
        /// </summary>
        internal static bool EnsureSettingsAccess(IWin32Window owner)
        {
            try
            {
                using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey software = machine.OpenSubKey("Software", true))
                {
                    if (software != null) { return true; }
                }
            }
            catch (SecurityException) { }
            catch (UnauthorizedAccessException) { }
            MessageBox.Show(owner, "The settings are stored for the whole machine, and this Windows account cannot change them. Close the program and start it again as administrator to change the settings.",
                "Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// True only in embedded mode while the host window that embeds this program exists in
        /// this process; the host then owns the settings.
        /// </summary>
        internal static bool HasSuitSession()
        {
            if (!Program.IsEmbeddedMode) { return false; }
            try
            {
                IntPtr host = FindHostWindow("OnlineOrderDesktopNative", null);
                uint owner;
                if (host == IntPtr.Zero || HostWindowProcess(host, out owner) == 0) { return false; }
                using (Process current = Process.GetCurrentProcess()) { return owner == (uint)current.Id; }
            }
            // Without user32 (Mono) there is no host window.
            catch (TypeLoadException) { return false; }
        }

        private sealed class ActivationForm : Form
        {
            private readonly TextBox codeBox;

            internal ActivationForm()
            {
                Text = "Offline Activation";
                StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                ClientSize = new Size(520, 210);
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 4 };
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.Controls.Add(new Label { Text = "Status: Not activated. Automatic order sync stays off until this copy is activated.", Dock = DockStyle.Fill }, 0, 0);
                layout.Controls.Add(new Label { Text = "Activation code:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
                codeBox = new TextBox { Dock = DockStyle.Fill };
                layout.Controls.Add(codeBox, 0, 2);
                Button activate = new Button { Text = "Activate", Width = 90, Height = 32 };
                Button close = new Button { Text = "Close", Width = 90, Height = 32, DialogResult = DialogResult.Cancel };
                FlowLayoutPanel footer = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                footer.Controls.Add(close);
                footer.Controls.Add(activate);
                layout.Controls.Add(footer, 0, 3);
                Controls.Add(layout);
                activate.Click += Activate_Click;
                AcceptButton = activate;
                CancelButton = close;
                UiStyle.Apply(this);
            }

            private void Activate_Click(object sender, EventArgs e)
            {
                if (codeBox.Text.Trim().Length == 0)
                {
                    MessageBox.Show(this, "Enter the activation code first.", "Offline Activation", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // No code can be verified here: the activation authority is not part of this
                // program, so the answer is the same for every code.
                MessageBox.Show(this, "This copy cannot be activated on this machine. Activation codes are verified by the activation authority, which is not available to this program, so the code was not accepted. The program stays not activated.",
                    "Offline Activation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
