/*
 * A WinForms dialog edits settings for up to three receipt printers, each sent either to a Windows
 * printer or to a raw TCP ESC/POS printer, plus one shared count of blank lines printed before
 * each receipt. Its properties are published only when Save passes validation, so the caller reads
 * them after the dialog returns OK. A test print runs on a background thread, and the
 * testInProgress flag locks the inputs, blocks closing and ignores repeated clicks until the
 * result is marshalled back to the UI thread. NetworkEscPosPrinter renders a receipt to a bitmap,
 * converts it into an ESC/POS raster byte stream and sends each copy over its own TCP connection.
 * Only the connect phase is retried; a failed write is reported as uncertain and is never resent.
 */
using System;
using System.IO;
using System.Management;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics;
using System.Windows.Forms;
using Newtonsoft.Json;
using RestSharp;
using GraphQL.Client;
using GraphQL.Client.Abstractions;
using GraphQL.Client.Serializer.Newtonsoft;
using GraphQL;
using System.Threading;
using System.ServiceProcess;
using System.Xml.XPath;
using System.Security.Principal;
using System.Security.Cryptography;

namespace SambaPOSExt {
    internal sealed class MergePrintSettingsForm : Form {
        /// <summary>
        /// Each control array below holds one control per printer row, and all of them use the same
        /// row index.
        /// </summary>
        private readonly CheckBox[] enabledBoxes;
        private readonly ComboBox[] printerBoxes;
        private readonly NumericUpDown[] copyBoxes;
        private readonly ComboBox[] modeBoxes;
        private readonly TextBox[] addressBoxes;
        private readonly NumericUpDown[] portBoxes;
        private readonly Button[] testButtons;
        private readonly NumericUpDown blankLinesBox;
        private Button saveButton;
        private Button cancelButton;
        /// <summary>
        /// Set only through SetTestInProgress. It is true from the start of a test until FinishTest
        /// runs on the UI thread.
        /// </summary>
        private bool testInProgress;
        /// <summary>
        /// The published arrays stay null until Save_Click builds them. Each one has one entry per
        /// row.
        /// </summary>
        internal bool[] EnabledPrinters { get; private set; }
        internal string[] PrinterJobs { get; private set; }
        internal int[] Copies { get; private set; }
        internal string[] Modes { get; private set; }
        internal string[] NetworkAddresses { get; private set; }
        internal int[] NetworkPorts { get; private set; }
        internal int LeadingBlankLines { get; private set; }

        /// <summary>
        /// The enabled, jobs and copies arrays are indexed for every row, so each needs at least as
        /// many entries as there are rows. The modes, addresses and ports arrays may be null or
        /// shorter; missing entries fall back to Windows mode, an empty address and port 9100.
        /// </summary>
        internal MergePrintSettingsForm(
            string[] printers,
            bool[] enabled,
            string[] jobs,
            int[] copies,
            string title = "Dine-in / Merge Printer Setup",
            string[] modes = null,
            string[] addresses = null,
            int[] ports = null,
            int leadingBlankLines = 0) {
            // The row count follows enabled but is clamped to between one and three. For example,
            // five flags give 3 rows, two flags give 2 rows and an empty array gives 1.
            int rows = Math.Max(1, Math.Min(3, enabled == null ? 0 : enabled.Length));
            enabledBoxes = new CheckBox[rows];
            printerBoxes = new ComboBox[rows];
            copyBoxes = new NumericUpDown[rows];
            modeBoxes = new ComboBox[rows];
            addressBoxes = new TextBox[rows];
            portBoxes = new NumericUpDown[rows];
            testButtons = new Button[rows];
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // Each printer row pair adds 80 pixels of height, so three rows give a client height
            // of 158 + 240 = 398.
            ClientSize = new Size(730, 158 + rows * 80);
            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.Padding = new Padding(16);
            layout.ColumnCount = 4;
            // The grid has a header row, two grid rows per printer (controls, then the network
            // panel), a blank-lines row and a footer row.
            layout.RowCount = rows * 2 + 3;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            layout.Controls.Add(new Label { Text = "Enable", AutoSize = true }, 0, 0);
            layout.Controls.Add(new Label { Text = "Windows Printer (when selected)", AutoSize = true }, 1, 0);
            layout.Controls.Add(new Label { Text = "Copies", AutoSize = true }, 2, 0);
            layout.Controls.Add(new Label { Text = "Test Print", AutoSize = true }, 3, 0);

            for (int index = 0; index < rows; index++) {
                // The loop variable is copied because a C# for-loop variable is shared by every
                // iteration. Without the copy, the Click and SelectedIndexChanged lambdas would
                // all see the final value of index.
                int slot = index;
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
                enabledBoxes[index] = new CheckBox {
                    Text = "Printer " + (index + 1),
                    AutoSize = true,
                    Checked = enabled[index],
                    Anchor = AnchorStyles.Left
                };
                printerBoxes[index] = new ComboBox {
                    DropDownStyle = ComboBoxStyle.DropDown,
                    Dock = DockStyle.Fill,
                    Text = jobs[index]
                };
                printerBoxes[index].Items.AddRange(printers);
                copyBoxes[index] = new NumericUpDown {
                    Minimum = 1, Maximum = 20,
                    Value = Math.Max(1, Math.Min(20, copies[index])),
                    Width = 58, Anchor = AnchorStyles.Left
                };
                testButtons[index] = new Button {
                    Text = "Test Print", Width = 84, Height = 28,
                    Anchor = AnchorStyles.Left
                };
                testButtons[index].Click += (sender, args) =>
                    TestPrint(slot);
                modeBoxes[index] = new ComboBox {
                    DropDownStyle = ComboBoxStyle.DropDownList, Width = 146
                };
                modeBoxes[index].Items.AddRange(new object[] { "Windows", "Network (ESC/POS)" });
                // Only the exact word "Network", in any letter case, selects network mode (index
                // 1). Any other string, or a missing entry, selects Windows mode (index 0).
                modeBoxes[index].SelectedIndex = modes != null && index < modes.Length &&
                    String.Equals(modes[index], "Network", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                addressBoxes[index] = new TextBox {
                    Width = 152, Text = addresses != null && index < addresses.Length
                        ? addresses[index] : String.Empty
                };
                portBoxes[index] = new NumericUpDown {
                    Minimum = 1, Maximum = 65535,
                    Value = ports != null && index < ports.Length && ports[index] > 0 && ports[index] <= 65535
                        ? ports[index] : 9100,
                    Width = 67
                };
                FlowLayoutPanel networkPanel = new FlowLayoutPanel {
                    Dock = DockStyle.Fill, WrapContents = false
                };
                networkPanel.Controls.Add(new Label { Text = "Mode", AutoSize = true, Margin = new Padding(3, 8, 3, 0) });
                networkPanel.Controls.Add(modeBoxes[index]);
                networkPanel.Controls.Add(new Label { Text = "IP", AutoSize = true, Margin = new Padding(8, 8, 3, 0) });
                networkPanel.Controls.Add(addressBoxes[index]);
                networkPanel.Controls.Add(new Label { Text = "Port", AutoSize = true, Margin = new Padding(8, 8, 3, 0) });
                networkPanel.Controls.Add(portBoxes[index]);
                modeBoxes[index].SelectedIndexChanged += (sender, args) => UpdateMode(slot);
                // Called once here so the first enabled or disabled state of the printer, address
                // and port fields matches the mode that was loaded.
                UpdateMode(index);
                layout.Controls.Add(enabledBoxes[index], 0, index * 2 + 1);
                layout.Controls.Add(printerBoxes[index], 1, index * 2 + 1);
                layout.Controls.Add(copyBoxes[index], 2, index * 2 + 1);
                layout.Controls.Add(testButtons[index], 3, index * 2 + 1);
                // The network panel sits on the second grid row of the pair and spans the printer,
                // copies and test columns.
                layout.Controls.Add(networkPanel, 1, index * 2 + 2);
                layout.SetColumnSpan(networkPanel, 3);
            }

            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            layout.Controls.Add(new Label {
                Text = "Blank lines before print (0-20):", AutoSize = true,
                Anchor = AnchorStyles.Left
            }, 1, rows * 2 + 1);
            blankLinesBox = new NumericUpDown {
                Minimum = 0, Maximum = 20, Value = Math.Max(0, Math.Min(20, leadingBlankLines)),
                Width = 72, Anchor = AnchorStyles.Left
            };
            layout.Controls.Add(blankLinesBox, 2, rows * 2 + 1);

            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            saveButton = new Button {
                Text = "Save", Width = 90, Height = 32, Anchor = AnchorStyles.Right
            };
            cancelButton = new Button {
                Text = "Cancel", Width = 90, Height = 32,
                DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Right
            };
            FlowLayoutPanel footer = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft
            };
            footer.Controls.Add(cancelButton);
            footer.Controls.Add(saveButton);
            layout.Controls.Add(footer, 1, rows * 2 + 2);
            layout.SetColumnSpan(footer, 3);
            Controls.Add(layout);
            saveButton.Click += Save_Click;
            AcceptButton = saveButton;
            CancelButton = cancelButton;
            // Closing is refused while a test runs. The worker thread will still post FinishTest
            // back to this form, and the dialog should not close under it.
            FormClosing += (sender, args) => {
                if (!testInProgress) return;
                args.Cancel = true;
                MessageBox.Show(this, "Wait for the test print to finish before closing.", "Test Print",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            UiStyle.Apply(this);
        }

        /// <summary>
        /// Windows mode enables only the printer combo box; network mode enables only the address
        /// and port fields. All three are disabled during a test whatever the mode.
        /// </summary>
        private void UpdateMode(int index) {
            bool network = modeBoxes[index].SelectedIndex == 1;
            printerBoxes[index].Enabled = !testInProgress && !network;
            addressBoxes[index].Enabled = !testInProgress && network;
            portBoxes[index].Enabled = !testInProgress && network;
        }

        /// <summary>
        /// Locks every input and button while a test runs. The per-row printer, address and port
        /// fields are set through UpdateMode, so clearing the flag restores the state that matches
        /// each row's mode instead of enabling all of them.
        /// </summary>
        private void SetTestInProgress(bool active) {
            testInProgress = active;
            saveButton.Enabled = !active;
            cancelButton.Enabled = !active;
            blankLinesBox.Enabled = !active;
            for (int index = 0; index < testButtons.Length; index++) {
                testButtons[index].Enabled = !active;
                enabledBoxes[index].Enabled = !active;
                modeBoxes[index].Enabled = !active;
                copyBoxes[index].Enabled = !active;
                UpdateMode(index);
            }
        }

        /// <summary>
        /// Builds a sample receipt that is clearly marked as a test. It includes a Thai-script line
        /// so the operator can check Thai text on paper, as the success message in FinishTest asks.
        /// </summary>
        internal static ThermalReceiptModel TestReceipt() {
            ThermalReceiptModel model = new ThermalReceiptModel {
                Header = "TEST PRINT - NOT AN ORDER",
                OrderType = "TEST PRINT",
                Table = "TEST ONLY",
                DateTimeText = DateTime.Now.ToString("dd-MM-yyyy HH:mm"),
                OverallNote = "Printer test only. No order or ticket was created."
            };
            model.Lines.Add(new ThermalReceiptLine {
                Quantity = "1", Name = "ทดสอบภาษาไทย / TEST PRINT"
            });
            return model;
        }

        private void TestPrint(int index) {
            // Guards against a second click arriving before the buttons are disabled. While the
            // flag is set, only one test can be running.
            if (testInProgress) return;
            bool network = modeBoxes[index].SelectedIndex == 1;
            string printer = printerBoxes[index].Text.Trim();
            string address = addressBoxes[index].Text.Trim();
            int port = Decimal.ToInt32(portBoxes[index].Value);
            if (network) {
                IPAddress parsed;
                if (!IPAddress.TryParse(address, out parsed)
                    || parsed.AddressFamily != AddressFamily.InterNetwork
                    || parsed.Equals(IPAddress.Any)
                    || parsed.Equals(IPAddress.Broadcast)) {
                    MessageBox.Show(this, "Enter a valid printer IPv4 address before testing.", "Test Print",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            if (!network && printer.Length == 0) {
                MessageBox.Show(this, "Select a Windows printer before testing.", "Test Print",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!network && !IsAvailableWindowsPrinter(index, printer)) {
                MessageBox.Show(this, "That Windows printer is not installed. Select one from the list or enter a UNC printer path.", "Test Print",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The first row prints with the kitchen template and every other row uses the
            // production label template. A test always prints one copy, whatever the copies box
            // says.
            ThermalTemplateKind kind = index == 0 ? ThermalTemplateKind.Kitchen : ThermalTemplateKind.ProductionLabel;
            ThermalReceiptModel model = TestReceipt();
            // Uses the blank-lines value currently shown, even if it has not been saved, so the
            // test shows what the new setting will look like.
            model.LeadingBlankLinesOverride = Decimal.ToInt32(blankLinesBox.Value);
            SetTestInProgress(true);
            try {
                // Printing runs off the UI thread so the dialog stays responsive while a network
                // connect may retry for up to 30 seconds.
                Thread worker = new Thread(() => {
                    WindowsPrintResult result;
                    // Any exception from either printer path is turned into an Uncertain result,
                    // because paper may already have come out before the failure.
                    try {
                        result = network
                            ? NetworkEscPosPrinter.Print(model, address, port, 1, kind)
                            : WindowsPrintRenderer.Print(model,
                                new[] { new WindowsPrinterCopy(printer, 1, kind) }, false);
                    } catch (Exception ex) {
                        result = new WindowsPrintResult {
                            Outcome = WindowsPrintOutcome.Uncertain,
                            Error = ex.GetType().Name + ": " + ex.Message
                        };
                    }
                    // BeginInvoke hands the result back to the UI thread. It is skipped if the
                    // form has been disposed, and an InvalidOperationException is ignored in case
                    // the handle goes away between the check and the call.
                    try {
                        if (!IsDisposed && IsHandleCreated)
                            BeginInvoke(new Action(() => FinishTest(index, result)));
                    } catch (InvalidOperationException) {
                    }
                });
                // As a background thread, the worker does not keep the process alive if the
                // application exits during a test.
                worker.IsBackground = true;
                worker.Name = "Printer setup test";
                worker.SetApartmentState(ApartmentState.STA);
                worker.Start();
            } catch (Exception ex) {
                SetTestInProgress(false);
                MessageBox.Show(this, "Test print could not start: " + ex.Message, "Test Print",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs on the UI thread. It unlocks the form first and then maps the three outcomes to
        /// messages: Printed (sent), ConfigurationRejected (nothing was sent) and anything else
        /// (uncertain, paper may have printed).
        /// </summary>
        private void FinishTest(int index, WindowsPrintResult result) {
            SetTestInProgress(false);
            string message;
            MessageBoxIcon icon;
            if (result.Outcome == WindowsPrintOutcome.Printed) {
                message = "Test for Printer " + (index + 1) +
                    " was sent. Check the actual paper, Thai text and cutter before saving.";
                icon = MessageBoxIcon.Information;
            } else if (result.Outcome == WindowsPrintOutcome.ConfigurationRejected) {
                message = "Test for Printer " + (index + 1) + " was not sent: " + result.Error;
                icon = MessageBoxIcon.Warning;
            } else {
                message = "Test for Printer " + (index + 1) +
                    " has an uncertain result. Paper may already have printed. Check the printer before testing again.\r\n\r\n" +
                    result.Error;
                icon = MessageBoxIcon.Warning;
            }
            MessageBox.Show(this, message, "Test Print", MessageBoxButtons.OK, icon);
        }

        /// <summary>
        /// Rows whose box is unchecked are saved without validation, so a disabled row keeps
        /// whatever it holds. The first failed check shows a message and returns without setting
        /// DialogResult, which leaves the dialog open.
        /// </summary>
        private void Save_Click(object sender, EventArgs e) {
            LeadingBlankLines = Decimal.ToInt32(blankLinesBox.Value);
            EnabledPrinters = new bool[enabledBoxes.Length];
            PrinterJobs = new string[enabledBoxes.Length];
            Copies = new int[enabledBoxes.Length];
            Modes = new string[enabledBoxes.Length];
            NetworkAddresses = new string[enabledBoxes.Length];
            NetworkPorts = new int[enabledBoxes.Length];
            for (int index = 0; index < enabledBoxes.Length; index++) {
                string selectedPrinter = printerBoxes[index].Text.Trim();
                bool network = modeBoxes[index].SelectedIndex == 1;
                if (enabledBoxes[index].Checked && network) {
                    IPAddress parsed;
                    if (!IPAddress.TryParse(addressBoxes[index].Text.Trim(), out parsed)
                        || parsed.AddressFamily != AddressFamily.InterNetwork
                        || parsed.Equals(IPAddress.Any)
                        || parsed.Equals(IPAddress.Broadcast)) {
                        MessageBox.Show(this, "Enter a valid IPv4 address for Printer " + (index + 1) + ".",
                            "Printer Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }
                if (enabledBoxes[index].Checked && !network && selectedPrinter.Length == 0) {
                    MessageBox.Show("Select a Windows Printer for Printer " + (index + 1) + ".",
                        "Merge Print Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (enabledBoxes[index].Checked && !network && !IsAvailableWindowsPrinter(index, selectedPrinter)) {
                    MessageBox.Show(this, "Printer " + (index + 1) + " is not installed. Select one from the list or enter a UNC printer path.",
                        "Printer Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The printer name, address and port are stored for every row whatever the mode,
                // so switching a row's mode later does not lose the other mode's values.
                EnabledPrinters[index] = enabledBoxes[index].Checked;
                PrinterJobs[index] = selectedPrinter;
                Copies[index] = Decimal.ToInt32(copyBoxes[index].Value);
                Modes[index] = network ? "Network" : "Windows";
                NetworkAddresses[index] = addressBoxes[index].Text.Trim();
                NetworkPorts[index] = Decimal.ToInt32(portBoxes[index].Value);
            }
            // Setting DialogResult is what tells the caller to read the published properties.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// A name starting with two backslashes is accepted as a UNC path without further checks.
        /// Any other name must match an entry in the row's printer list, ignoring case. For
        /// example, "kitchen" matches a listed "Kitchen".
        /// </summary>
        private bool IsAvailableWindowsPrinter(int index, string name) {
            return name.StartsWith(@"\\", StringComparison.Ordinal) || printerBoxes[index].Items
                .Cast<string>()
                .Any(item => String.Equals(item, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Sends receipts straight to ESC/POS printers over TCP, without a Windows driver. It returns
    /// the same WindowsPrintResult type that the Windows path uses.
    /// </summary>
    internal static class NetworkEscPosPrinter {
        /// <summary>
        /// Every check that fails before rendering or connecting returns ConfigurationRejected,
        /// because no bytes have reached the printer yet.
        /// </summary>
        internal static WindowsPrintResult Print(
            ThermalReceiptModel model,
            string address,
            int port,
            int copies,
            ThermalTemplateKind templateKind,
            Action<string> progress = null) {
            IPAddress ip;
            if (!IPAddress.TryParse(address, out ip)
                || ip.AddressFamily != AddressFamily.InterNetwork
                || ip.Equals(IPAddress.Any)
                || ip.Equals(IPAddress.Broadcast)
                || port < 1 || port > 65535)
                return Rejected("Enter a valid printer IPv4 address and port.");
            if (model == null) return Rejected("Receipt model is missing.");
            if (copies < 1 || copies > 20) return Rejected("Copies must be between 1 and 20.");
            byte[] payload;
            try {
                // Renders at 576 pixels wide, which is the widest image RasterPayload accepts. A
                // rendering or conversion error is returned as rejected, not thrown.
                using (Bitmap bitmap = WindowsPrintRenderer.RenderNetworkBitmap(model, templateKind, 576)) {
                    payload = RasterPayload(bitmap);
                }
            } catch (Exception ex) {
                return Rejected("Network receipt could not be rendered: " + ex.Message);
            }
            // Passes the real TCP connect, a millisecond clock built from Stopwatch ticks, and
            // Thread.Sleep into SendPayload. Because they are passed as delegates, other callers
            // can supply their own.
            return SendPayload(payload, copies,
                timeout => Connect(ip, port, timeout),
                progress,
                () => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency,
                Thread.Sleep);
        }

        /// <summary>
        /// Connects with a timeout: it waits on the asynchronous connect and throws
        /// TimeoutException if the wait expires, which SendPayload treats as retryable. On any
        /// failure the TcpClient is closed before the exception is rethrown.
        /// </summary>
        private static Stream Connect(IPAddress ip, int port, int timeout) {
            TcpClient client = new TcpClient();
            try {
                IAsyncResult pending = client.BeginConnect(ip, port, null, null);
                try {
                    if (!pending.AsyncWaitHandle.WaitOne(timeout)) throw new System.TimeoutException("Printer connection timed out.");
                    client.EndConnect(pending);
                } finally { pending.AsyncWaitHandle.Close(); }
                client.SendTimeout = 7000;
                // The stream owns the socket, so disposing it in SendPayload also closes the
                // connection. Writes time out after 7 seconds.
                return new NetworkStream(client.Client, true) { WriteTimeout = 7000 };
            } catch { client.Close(); throw; }
        }

        /// <summary>
        /// Each copy gets its own connection and its own 30-second connect window. Only connect
        /// failures of type SocketException or TimeoutException are retried; any other error stops
        /// at once. Once a connection is open, the payload is written exactly once and a write
        /// failure is never retried. Printed means every copy was accepted by TCP, not that paper
        /// came out.
        /// </summary>
        internal static WindowsPrintResult SendPayload(
            byte[] payload,
            int copies,
            Func<int, Stream> connect,
            Action<string> progress,
            Func<long> milliseconds,
            Action<int> wait) {
            if (progress == null) progress = message => { };
            int completed = 0;
            for (int copy = 0; copy < copies; copy++) {
                long stop = milliseconds() + 30000;
                int attempts = 0;
                Stream stream = null;
                while (stream == null) {
                    attempts++;
                    progress("Direct IP connection attempt " + attempts + "; no print bytes sent");
                    try {
                        // Each attempt may wait at most 3 seconds, or whatever remains of the
                        // window if that is shorter, and never less than 1 ms.
                        stream = connect(
                            (int)Math.Max(1, Math.Min(3000, stop - milliseconds())));
                    } catch (Exception ex) {
                        string message = "Printer connection rejected before send: " + ex.GetType().Name + ": " + ex.Message;
                        progress(message);
                        if (!(ex is SocketException || ex is System.TimeoutException))
                            return RejectedOrUncertain(completed, message + " Non-connection error; no automatic retry.");
                        long remaining = stop - milliseconds();
                        // Failures that return immediately are retried after 3-second waits. For
                        // example, attempt 10 fails at about 27,000 ms, the wait runs to 30,000
                        // ms, and the check after the wait gives up. Slower timeouts end sooner by
                        // time, and 11 attempts is a hard cap either way.
                        if (remaining <= 0 || attempts >= 11)
                            return RejectedOrUncertain(completed, message + " Retry window exhausted (30s); needs review.");
                        int delay = (int)Math.Min(3000, remaining);
                        progress("Waiting " + delay + "ms before connection retry; no print bytes sent");
                        wait(delay);
                        if (milliseconds() >= stop)
                            return RejectedOrUncertain(completed, message + " Retry window exhausted (30s); needs review.");
                    }
                }
                // The stream is disposed after each copy, so the next copy opens a new connection.
                using (stream) {
                    progress("Connected; sending on this same connection. Any send error requires verification, no automatic resend.");
                    try {
                        stream.Write(payload, 0, payload.Length);
                    } catch (Exception ex) {
                        string message = "Network send outcome uncertain; needs verification; automatic resend prohibited: " +
                            ex.GetType().Name + ": " + ex.Message;
                        progress(message);
                        // Passing connected=true makes the result Uncertain even for the first
                        // copy, because part of the payload may already have been printed.
                        return RejectedOrUncertain(completed, message, true);
                    }
                }
                completed++;
                progress("Sent to TCP (paper not confirmed); connection attempts=" + attempts);
            }
            return new WindowsPrintResult {
                Outcome = WindowsPrintOutcome.Printed, CompletedCopies = completed, Error = String.Empty
            };
        }

        /// <summary>
        /// The result is ConfigurationRejected only when no copy finished and no write was
        /// attempted. For example, completed=1 with a later connect failure gives Uncertain,
        /// because one copy may already be on paper.
        /// </summary>
        private static WindowsPrintResult RejectedOrUncertain(int completed, string error, bool connected = false) {
            return new WindowsPrintResult {
                Outcome = connected || completed > 0
                    ? WindowsPrintOutcome.Uncertain : WindowsPrintOutcome.ConfigurationRejected,
                CompletedCopies = completed, Error = error
            };
        }

        private static WindowsPrintResult Rejected(string error) {
            return RejectedOrUncertain(0, error);
        }

        /// <summary>
        /// Converts the bitmap into ESC/POS bytes: an ESC @ initialise, then GS v 0 raster bands of
        /// up to 128 rows each, then ESC d 4 to feed four lines and GS V 0 to cut. Images wider
        /// than 576 pixels, taller than 24000 pixels or empty are refused.
        /// </summary>
        internal static byte[] RasterPayload(Bitmap bitmap) {
            if (bitmap == null || bitmap.Width < 1 || bitmap.Width > 576
                || bitmap.Height < 1 || bitmap.Height > 24000)
                throw new ArgumentException("Unsupported 80mm printer image.", "bitmap");
            // Each raster row is packed eight pixels per byte and rounded up. For example, a width
            // of 576 gives 72 bytes and a width of 570 also gives 72.
            int rowBytes = (bitmap.Width + 7) / 8;
            using (MemoryStream output = new MemoryStream()) {
                output.WriteByte(0x1B); output.WriteByte(0x40);
                // Locking in 32bpp ARGB format means each pixel is four bytes in memory in the
                // order blue, green, red, alpha, whatever the bitmap's own format.
                System.Drawing.Imaging.BitmapData data = bitmap.LockBits(
                    new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try {
                    byte[] pixels = new byte[bitmap.Width * 4];
                    // The image is sent in bands of 128 rows. For example, a height of 300 gives
                    // three bands of 128, 128 and 44 rows, each with its own header.
                    for (int y0 = 0; y0 < bitmap.Height; y0 += 128) {
                        int n = Math.Min(128, bitmap.Height - y0);
                        output.WriteByte(0x1D); output.WriteByte(0x76); output.WriteByte(0x30); output.WriteByte(0);
                        // The band header gives the width in bytes and the height in rows, each as
                        // a low byte followed by a high byte. For example, 72 is written as 72, 0.
                        output.WriteByte((byte)(rowBytes & 0xFF)); output.WriteByte((byte)(rowBytes >> 8));
                        output.WriteByte((byte)(n & 0xFF)); output.WriteByte((byte)(n >> 8));
                        byte[] band = new byte[rowBytes * n];
                        for (int yy = 0; yy < n; yy++) {
                            // Rows are found through the stride, not through Width*4, because
                            // locked bitmap rows can be padded. Only the pixel bytes of each row
                            // are copied.
                            System.Runtime.InteropServices.Marshal.Copy(
                                IntPtr.Add(data.Scan0, (y0 + yy) * data.Stride), pixels, 0, pixels.Length);
                            for (int x = 0; x < bitmap.Width; x++) {
                                int p = x * 4;
                                // A pixel is printed as black when blue + green + red is below
                                // 600; alpha is ignored. For example, 199,199,199 (sum 597) prints
                                // and 200,200,200 (sum 600) stays blank. Bits fill from the high
                                // bit down, so x=9 sets 0x40 in the row's second byte.
                                if (pixels[p] + pixels[p + 1] + pixels[p + 2] < 600)
                                    band[yy * rowBytes + x / 8] |= (byte)(0x80 >> (x % 8));
                            }
                        }
                        output.Write(band, 0, band.Length);
                    }
                } finally { bitmap.UnlockBits(data); }
                output.WriteByte(0x1B); output.WriteByte(0x64); output.WriteByte(4);
                output.WriteByte(0x1D); output.WriteByte(0x56); output.WriteByte(0);
                return output.ToArray();
            }
        }
    }
}
