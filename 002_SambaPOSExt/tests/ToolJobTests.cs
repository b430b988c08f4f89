/*
 * Drives the main window's tools through their private handlers, using reflection and a
 * JobHarness. The harness supplies the FormMain and a printer on a local port whose received jobs
 * appear as .bin files. Answering runs an action while a 100 ms WinForms timer polls the open
 * forms. Forms with a msgbox_text field are read and closed, and other modal dialogs are handed to
 * a test callback. Tests then check the message texts, printed files and saved settings. The jobs
 * collection makes these tests run one at a time with the other tests in that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Hosts;
using Newtonsoft.Json.Linq;
using SambaPOSExt;
using Xunit;

/// <summary>The main window's tools, each run the way its button or menu item runs it.</summary>
[Collection("jobs")]
public class ToolJobTests
{
    /// <summary>
    /// Private and static members are reached alike, since the tests call handlers and read fields
    /// the forms do not expose.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

    /// <summary>Runs the action; a timer reads and closes its message boxes (returned) and hands other dialogs to dialog.</summary>
    static List<string> Answering(Action action, Action<Form> dialog = null)
    {
        var said = new List<string>();
        // The WinForms timer ticks only while the UI thread pumps messages, so the action must
        // show its dialogs modally or call DoEvents for the polling to run.
        using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
        {
            timer.Tick += delegate
            {
                // The open forms are copied to a list first because closing one changes
                // Application.OpenForms during the loop.
                foreach (var open in Application.OpenForms.Cast<Form>().ToList())
                {
                    var text = open.GetType().GetField("msgbox_text", Any);
                    if (text != null) { said.Add((string)text.GetValue(open)); open.Close(); }
                    else if (open.Modal && dialog != null) dialog(open);
                }
            };
            timer.Start();
            action();
        }
        return said;
    }

    static object Invoke(object target, string method, params object[] args)
    {
        // Unwrapping TargetInvocationException lets assertions and failure messages see the
        // handler's own exception.
        try { return target.GetType().GetMethod(method, Any).Invoke(target, args); }
        catch (TargetInvocationException ex) { throw ex.InnerException; }
    }

    static T Field<T>(object target, string name) { return (T)target.GetType().GetField(name, Any).GetValue(target); }

    /// <summary>
    /// Walks the control tree depth first, with each control followed by all of its descendants.
    /// </summary>
    static IEnumerable<Control> Controls(Control parent) { return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Controls(child))); }

    static string[] Prints(PrinterStandIn printer) { return Directory.GetFiles(printer.Folder, "*.bin"); }

    static OrderClass DineIn(string id, string table) { return JobHarness.Order(id, "dine_in", "Dana Guest", table, "Lemonade").ToObject<OrderClass>(); }

    [Fact]
    public void PrinterSetup_TestPrintsToTheNetworkPrinter_RefusesABlankAddress_SavedValuesReadBack()
    {
        using (var jobs = new JobHarness(new JArray()))
        {
            jobs.Open();
            using (var setup = new MergePrintSettingsForm(new string[0], new[] { true, true }, new[] { "", "" }, new[] { 1, 3 }, "Dine-in / Merge Printer Setup",
                new[] { "Network", "Network" }, new[] { "127.0.0.1", "" }, new[] { jobs.Printer.Port, 9100 }, 2))
            {
                var handle = setup.Handle;
                var said = Answering(() =>
                {
                    // Index 1 is the second printer, whose address is blank, so it is refused at
                    // once. Index 0 is printer 1, at the harness printer's port.
                    Invoke(setup, "TestPrint", 1);
                    Invoke(setup, "TestPrint", 0);
                    // The test print finishes in the background. The loop pumps messages for up to
                    // 200 × 50 ms (10 s), until a .bin file exists and testInProgress is cleared.
                    for (var wait = 0; wait < 200 && (Prints(jobs.Printer).Length == 0 || Field<bool>(setup, "testInProgress")); wait++) { Application.DoEvents(); Thread.Sleep(50); }
                });
                Assert.Equal("Enter a valid printer IPv4 address before testing.", said[0]);
                Assert.StartsWith("Test for Printer 1 was sent.", said[1]);
                Assert.Single(Prints(jobs.Printer));

                // Saving with printer 2 still blank shows one message and leaves DialogResult
                // unset. Filling the address in lets the second Save_Click succeed without a
                // message.
                said = Answering(() => Invoke(setup, "Save_Click", null, EventArgs.Empty));
                Assert.Equal("Enter a valid IPv4 address for Printer 2.", Assert.Single(said));
                Assert.NotEqual(DialogResult.OK, setup.DialogResult);
                Field<TextBox[]>(setup, "addressBoxes")[1].Text = "127.0.0.1";
                Invoke(setup, "Save_Click", null, EventArgs.Empty);
                jobs.Call("SaveNetworkPrinterSettings", "Dine-in", setup);
            }
            var read = new object[] { "Dine-in", null, null, null };
            // The three null slots act as out arguments, which reflection writes back into read.
            jobs.Call("ReadNetworkPrinterSettings", read);
            // Both printers' modes, addresses and ports come back as saved.
            Assert.Equal(new object[] { new[] { "Network", "Network" }, new[] { "127.0.0.1", "127.0.0.1" }, new[] { jobs.Printer.Port, 9100 } }, read.Skip(1));
        }
    }

    [Fact]
    public void Errors_ShowAHeldOrderLineAndADineInItemNeedingAttention()
    {
        using (var jobs = new JobHarness(new JArray(), "Lemonade"))
        {
            var form = jobs.Open();
            // One pickup order is held with a category, and one dine-in order names a table the
            // harness does not have. Both must show in the problem text: the held order as
            // id|category and in its own row, the dine-in order as NeedsAttention with the
            // unmatched-table message.
            jobs.Call("MarkNeedsAttention", "pickup-7", "product-price-invalid");
            jobs.Call("QueueDineInOrders", new List<OrderClass> { DineIn("dinein-9", "Patio 9") }, form.Token);
            var text = (string)jobs.Call("ReadOrderProblems");
            Assert.Contains("pickup-7|product-price-invalid", text);
            Assert.Contains("dinein-9 | Table  | NeedsAttention | No SambaPOS table matches \"Patio 9\".", text);
            Assert.Contains("| pickup-7 | product-price-invalid", text);
        }
    }

    [Fact]
    public void ExportDiagnostics_HoldsLogErrorsQueueProductsReport_NoSensitiveValue()
    {
        using (var jobs = new JobHarness(new JArray(), "Lemonade"))
        using (var folder = new TempFolder())
        {
            var form = jobs.Open();
            var order = DineIn("dinein-9", "Patio 9");
            // CloudOrders is set directly so the export includes an order carrying customer
            // details.
            typeof(FormMain).GetField("CloudOrders", Any).SetValue(form, new List<OrderClass> { order });
            jobs.Call("QueueDineInOrders", new List<OrderClass> { order }, form.Token);
            // The log line checks redaction: the text after Signed in as must be replaced.
            jobs.Call("Logger", "Signed in as admin with secret for shop-1.");
            var path = folder.File("d.zip");
            // The save dialog is given the file's full name and saved.
            var said = Answering(() => jobs.Call("exportDiagnosticsButton_Click", null, EventArgs.Empty), dialog =>
            {
                // The file-name box is the ComboBox whose text ends in .zip. Any modal form
                // without one is left alone.
                var name = Controls(dialog).OfType<ComboBox>().FirstOrDefault(box => box.Text.EndsWith(".zip"));
                if (name == null) return;
                name.Text = path;
                Controls(dialog).OfType<Button>().Single(button => button.Text == "Save").PerformClick();
            });
            Assert.StartsWith("Diagnostics ZIP created successfully:\r\n\r\n" + path, Assert.Single(said));
            using (var zip = new ZipArchive(File.OpenRead(path)))
            {
                var files = zip.Entries.ToDictionary(entry => entry.Name, entry => new StreamReader(entry.Open()).ReadToEnd());
                // Exactly these five entries are expected in the archive.
                Assert.Equal(new[] { "dinein-queue.json", "print-report.txt", "sambapos-products.txt", "stored-errors.txt", "ui-log.txt" }, files.Keys.OrderBy(name => name));
                Assert.Contains("NeedsAttention", files["dinein-queue.json"]);
                Assert.Contains("Lemonade", files["sambapos-products.txt"]);
                Assert.Contains("Signed in as [REDACTED]", files["ui-log.txt"]);
                // No listed value, including the order id and the form's token, may appear in any
                // exported file, compared ignoring case.
                foreach (var secret in new[] { "secret", "key-1", "shop-1", "0800000000", "Dana Guest", "dinein-9", form.Token })
                    Assert.DoesNotContain(files.Values, text => text.IndexOf(secret, StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }
    }

    [Fact]
    public void Settings_AreReadBackByTheMainWindow_TemplateEditorRefusesAnInvalidTemplate()
    {
        using (var jobs = new JobHarness(new JArray()))
        using (var folder = new TempFolder())
        {
            jobs.Open();
            using (var settings = new FormSetting())
            {
                Field<TextBox>(settings, "department").Text = "Takeaway";
                Field<NumericUpDown>(settings, "syncDuration").Value = 45;
                Field<ComboBox>(settings, "pickupTime").SelectedItem = "30";
                // Save_Click on FormSetting stores the values, and a fresh FormSetting reads the
                // department back.
                Invoke(settings, "Save_Click", null, EventArgs.Empty);
            }
            jobs.Call("ApplySettingsAfterEdit", false);
            Assert.Equal("30", jobs.Field<ComboBox>("comboBoxPickupPrepringTime").Text);
            // ApplySettingsAfterEdit applies the pickup time to the main window and turns a sync
            // duration of 45 into a timer interval of 45 × 1000 = 45000 ms.
            Assert.Equal(45000, jobs.Field<System.Windows.Forms.Timer>("timer1").Interval);
            using (var again = new FormSetting()) Assert.Equal("Takeaway", Field<TextBox>(again, "department").Text);

            using (var editor = new TemplateEditorForm(folder.Path))
            {
                var source = Field<TextBox>(editor, "sourceBox");
                source.Text = "<thermal-template><header>{{Header}}</header></thermal-template>";
                var said = Answering(() => Invoke(editor, "Save_Click", null, EventArgs.Empty));
                source.Text = ReceiptTemplateStore.DefaultTemplate(ThermalTemplateKind.Receipt).Replace("</thermal-template>", "<line>THANK YOU</line></thermal-template>");
                said.AddRange(Answering(() => Invoke(editor, "Save_Click", null, EventArgs.Empty)));
                // The first save is refused with the parser's message and keeps the last valid
                // file. The default receipt with one extra line then saves and is found at
                // PathFor's receipt path.
                Assert.Equal(new[] { "The template was rejected and the last valid file was kept.\r\n\r\nMalformed placeholder.", "Template saved safely." }, said);
                Assert.Contains("THANK YOU", File.ReadAllText(ReceiptTemplateStore.PathFor(folder.Path, ThermalTemplateKind.Receipt)));
            }
        }
    }

    [Fact]
    public void Activate_IsRefusedAndTheWindowStaysUnlicensed()
    {
        using (var jobs = new JobHarness(new JArray()))
        {
            jobs.Form = new FormMain(false);
            // The window is built directly rather than through Open. CreateControl gives it a
            // handle, so the menu handler can show dialogs.
            jobs.Form.CreateControl();
            // step tracks the activation dialog. On first sight a code is typed and the accept
            // button is clicked through BeginInvoke, so the click runs from the dialog's own
            // message loop after this tick. At step 2, a dialog still open is closed.
            var step = 0;
            var said = Answering(() => jobs.Call("toolStripMenuItem3_Click", null, EventArgs.Empty), dialog =>
            {
                if (step == 2) dialog.Close();
                if (step != 0) return;
                step = 1;
                Field<TextBox>(dialog, "codeBox").Text = "ABCD-1234";
                dialog.BeginInvoke(new Action(() => { dialog.AcceptButton.PerformClick(); step = 2; }));
            });
            // The refusal is the only message box. The window stays unlicensed, with its sync
            // button disabled.
            Assert.StartsWith("This copy cannot be activated on this machine.", Assert.Single(said));
            Assert.False(jobs.Form.Licensed);
            Assert.False(jobs.Field<Button>("buttonSyncThis").Enabled);
        }
    }

    [Fact]
    public void ProtectedClose_IsRefusedWhilePrinting_KeepRunningKeepsTheWindow()
    {
        using (var jobs = new JobHarness(new JArray()))
        using (var release = new ManualResetEventSlim())
        {
            jobs.Open();
            var asked = 0;
            // close calls the protected closing handler directly with fresh UserClosing args and
            // returns them, so Cancel can be read.
            Func<FormClosingEventArgs> close = () =>
            {
                var args = new FormClosingEventArgs(CloseReason.UserClosing, false);
                jobs.Call("FormMain_ProtectedClosing", jobs.Form, args);
                return args;
            };
            var queue = jobs.Field<PrintDispatchQueue>("printDispatchQueue");
            // SendOne blocks on release, keeping one job outstanding in the main window's queue
            // while closing is tried.
            Assert.True(queue.EnqueueBatch(new[] { new PrintDispatchDestination { Copies = 1, SendOne = () => { release.Wait(); return new WindowsPrintResult(); } } }, results => { }));
            FormClosingEventArgs closing = null;
            var said = Answering(() => closing = close(), dialog => { if (dialog.DialogResult == DialogResult.None) asked++; });
            Assert.True(closing.Cancel);
            Assert.StartsWith("Order syncing or printing is still active.", Assert.Single(said));
            // With work outstanding, closing is cancelled with a message box, and no dialog
            // waiting for an answer is shown.
            Assert.Equal(0, asked);

            release.Set();
            // This waits up to 100 × 50 ms for the queue to drain after the job is released.
            for (var wait = 0; wait < 100 && queue.OutstandingCount > 0; wait++) Thread.Sleep(50);
            // Once idle, closing asks through a dialog. Its cancel button keeps the window: Cancel
            // is set, no message box appears and the form is not disposed.
            said = Answering(() => closing = close(), dialog => { if (dialog.DialogResult != DialogResult.None) return; asked++; dialog.CancelButton.PerformClick(); });
            Assert.True(closing.Cancel);
            Assert.Empty(said);
            Assert.Equal(1, asked);
            Assert.False(jobs.Form.IsDisposed);
        }
    }

    [Fact]
    public void PrintTestCommand_PrintsToTheNetworkPrinter_RejectsWrongArguments()
    {
        using (var folder = new TempFolder())
        using (var printer = new PrinterStandIn(new PrinterOptions { Folder = folder.File("prints") }))
        {
            printer.Start();
            string result = folder.File("result.txt"), port = printer.Port.ToString();
            // Run writes its outcome to the result file: the outcome name, a newline, and any
            // detail.
            PrinterTestCommand.Run(new[] { "--print-test", result, "Network", "127.0.0.1", port });
            Assert.Equal("Printed\n", File.ReadAllText(result));
            for (var wait = 0; wait < 100 && Prints(printer).Length == 0; wait++) Thread.Sleep(50);
            // The job must reach the printer, and its saved file is checked for the expected first
            // two bytes.
            Assert.Equal(new byte[] { 0x1B, 0x40 }, File.ReadAllBytes(Prints(printer).Single()).Take(2));

            // A sixth argument of 25 is refused as a blank-line count outside 0 to 20.
            PrinterTestCommand.Run(new[] { "--print-test", result, "Network", "127.0.0.1", port, "25" });
            Assert.Equal("ConfigurationRejected\nBlank lines must be between 0 and 20.", File.ReadAllText(result));
            File.Delete(result);
            // With the port argument missing, no result file is written at all.
            PrinterTestCommand.Run(new[] { "--print-test", result, "Network", "127.0.0.1" });
            Assert.False(File.Exists(result));
        }
    }
}
