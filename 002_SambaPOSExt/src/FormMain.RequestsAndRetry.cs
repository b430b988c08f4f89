/*
 * Shows downloaded cloud orders on the main form, loads its settings from the registry, and sends
 * GraphQL mutations to the SambaPOS server while sorting each result into success, structured
 * rejection or unknown. PostRequestDetailed builds a fresh client per call; its capture handler
 * keeps the raw reply so ReadGraphQlResolverDetail can pull nested error text, and PostRequest
 * reduces the result to data or null. Failed orders are tracked through SyncSafety files beside
 * the executable (pending.json and needs-attention.txt), and each list row's look follows its hold
 * state. RetryFailedOrders clears retryable holds and sends pickup/delivery orders through
 * GetSelected and GetExecuted, then releases dine-in table groups to the dine-in queue.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;
using RestSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using System.Linq;
using System.Drawing;
using System.Drawing.Printing;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GraphQL;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.Newtonsoft;

namespace SambaPOSExt
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Success means the server returned usable data or an object with an id.
        /// StructuredRejected means the server answered with errors, or no token was given. Unknown
        /// means no reply or no usable reply, so whether anything was saved cannot be told.
        /// </summary>
        private enum SambaRequestOutcome { Success, StructuredRejected, Unknown }
        /// <summary>
        /// ErrorMessage is set only for StructuredRejected results that carry GraphQL errors. Data
        /// may still hold a partial object on a rejection.
        /// </summary>
        private sealed class SambaRequestResult
        {
            public SambaRequestOutcome Outcome { get; set; }
            public JToken Data { get; set; }
            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// Each request gets a new instance, so ResponseBody always belongs to the one reply that
        /// passed through it.
        /// </summary>
        private sealed class GraphQlResponseCaptureHandler : DelegatingHandler
        {
            public GraphQlResponseCaptureHandler()
                : base(new HttpClientHandler())
            {
            }

            public string ResponseBody { get; private set; } = string.Empty;

            protected override async Task<HttpResponseMessage> SendAsync(
                HttpRequestMessage request,
                CancellationToken cancellationToken)
            {
                HttpResponseMessage response = await base.SendAsync(request, cancellationToken)
                    .ConfigureAwait(false);

                // Reading the content uses up its stream, so the text is put back as a new
                // StringContent for the GraphQL client to read. The new content is marked UTF-8
                // and keeps the original media type, or uses application/json when none was given.
                if (response.Content != null)
                {
                    // Keep the exact response body for failure diagnostics only.
                    ResponseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    response.Content = new StringContent(
                        ResponseBody,
                        Encoding.UTF8,
                        response.Content.Headers.ContentType?.MediaType ?? "application/json");
                }

                return response;
            }
        }

        private SambaRequestResult PostRequestDetailed(string token, string command, bool logGraphQlErrors = true)
        {
            // A blank token returns a rejection before any network call is made.
            if (string.IsNullOrWhiteSpace(token))
            {
                return new SambaRequestResult { Outcome = SambaRequestOutcome.StructuredRejected };
            }

            try
            {
                var server = LoadRegitry("CloudSync", "1.0", "Server") + ":" + LoadRegitry("CloudSync", "1.0", "Port") + "/ api/graphql";
                server = server.Replace(" ", "");
                var httpClientOptions = new GraphQLHttpClientOptions
                {
                    EndPoint = new Uri(server),
                };
                using (var captureHandler = new GraphQlResponseCaptureHandler())
                using (var http = new System.Net.Http.HttpClient(captureHandler))
                using (var graphQLClient = new GraphQLHttpClient(httpClientOptions, new NewtonsoftJsonSerializer(), http))
                {
                    // A reply slower than 20 seconds makes HttpClient throw, which the catch below
                    // turns into Unknown.
                    http.Timeout = TimeSpan.FromSeconds(20);
                    http.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
                    var request = new GraphQLRequest
                    {
                        Query = command
                    };
                    // The async call runs on a pool thread and is waited on there, so the caller
                    // blocks without its awaits needing the UI thread.
                    var graphQLResponse = Task.Run(() => graphQLClient.SendMutationAsync<object>(request)).GetAwaiter().GetResult();
                    if(graphQLResponse == null)
                    {
                        Logger("SambaPOS request returned no response.");
                        return new SambaRequestResult { Outcome = SambaRequestOutcome.Unknown };
                    }
                    // The first property of the data object is the mutation's own result, e.g.
                    // {"addTicket":{"id":5}} gives {"id":5}. An empty or missing data object
                    // leaves response null.
                    var rawData = graphQLResponse.Data == null ? null : JObject.FromObject(graphQLResponse.Data);
                    var response = rawData != null && rawData.Properties().Any() ? rawData.Properties().First().Value : null;
                    bool hasErrors = graphQLResponse.Errors != null && graphQLResponse.Errors.Length > 0;

                    if (hasErrors)
                    {
                        // A response that carries an id is treated as saved even when
                        // errors were returned alongside it.
                        if (SyncSafety.HasId(response))
                        {
                            return new SambaRequestResult { Outcome = SambaRequestOutcome.Success, Data = response };
                        }

                        // Messages are joined with " | ", skipping null errors and blank messages,
                        // so errorText may be empty.
                        var errorText = string.Join(" | ", graphQLResponse.Errors
                            .Select(item => item == null ? string.Empty : item.Message)
                            .Where(message => !string.IsNullOrWhiteSpace(message)));
                        // The raw body can hold resolver or inner-exception text that the parsed
                        // errors drop. It is appended only when errorText does not already contain
                        // it, ignoring case.
                        var resolverDetail = ReadGraphQlResolverDetail(captureHandler.ResponseBody);
                        if (!string.IsNullOrWhiteSpace(resolverDetail) &&
                            errorText.IndexOf(resolverDetail, StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            errorText = string.IsNullOrWhiteSpace(errorText)
                                ? resolverDetail
                                : errorText + " | Resolver detail: " + resolverDetail;
                        }

                        // Line breaks are flattened so the text fits one log line, and it is cut
                        // to its first 1500 characters.
                        errorText = (errorText ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
                        if (errorText.Length > 1500) errorText = errorText.Substring(0, 1500);

                        if (logGraphQlErrors)
                        {
                            Logger("SambaPOS rejected GraphQL: " + (errorText.Length == 0 ? "No error detail returned." : errorText));
                        }
                        return new SambaRequestResult
                        {
                            Outcome = SambaRequestOutcome.StructuredRejected,
                            Data = response,
                            ErrorMessage = errorText
                        };
                    }

                    // With no errors, an absent or JSON-null result is still reported as Unknown
                    // rather than success.
                    if (response == null || response.Type == JTokenType.Null)
                    {
                        Logger("SambaPOS request returned no structured result.");
                        return new SambaRequestResult { Outcome = SambaRequestOutcome.Unknown };
                    }

                    return new SambaRequestResult
                    {
                        Outcome = SambaRequestOutcome.Success,
                        Data = response
                    };
                }
            }
            catch (Exception ex)
            {
                // Only the exception's type name is logged, e.g. TaskCanceledException for a
                // timeout or UriFormatException for a bad address.
                Logger("SambaPOS request result is unknown (" + ex.GetType().Name + ").");
                return new SambaRequestResult { Outcome = SambaRequestOutcome.Unknown };
            }
        }

        /// <summary>
        /// Collects extra error text from a raw GraphQL reply. Returns "" for a blank body, a body
        /// that is not a JSON object, or one without an "errors" array.
        /// </summary>
        private static string ReadGraphQlResolverDetail(string responseBody)
        {
            if (string.IsNullOrWhiteSpace(responseBody)) return string.Empty;
            try
            {
                var root = JObject.Parse(responseBody);
                var errors = root["errors"] as JArray;
                if (errors == null) return string.Empty;

                var details = new List<string>();
                foreach (var error in errors.OfType<JObject>())
                {
                    var inner = error.GetValue("innerException", StringComparison.OrdinalIgnoreCase);
                    int depth = 0;
                    // Follows the innerException chain case-insensitively. depth++ < 4 lets depths
                    // 0 to 3 through, so at most four nested messages are taken per error.
                    while (inner is JObject innerObject && depth++ < 4)
                    {
                        var message = Convert.ToString(innerObject.GetValue("Message", StringComparison.OrdinalIgnoreCase));
                        if (!string.IsNullOrWhiteSpace(message)) details.Add(message.Trim());
                        inner = innerObject.GetValue("InnerException", StringComparison.OrdinalIgnoreCase);
                    }

                    var extensions = error.GetValue("extensions", StringComparison.OrdinalIgnoreCase) as JObject;
                    if (extensions != null)
                    {
                        // A string extension is used as it is. An object extension contributes its
                        // message or Message property, and anything else contributes nothing.
                        foreach (var name in new[] { "message", "detail", "exception" })
                        {
                            var extension = extensions.GetValue(name, StringComparison.OrdinalIgnoreCase);
                            var text = extension == null
                                ? string.Empty
                                : extension.Type == JTokenType.String
                                    ? Convert.ToString(extension)
                                    : Convert.ToString(extension["message"] ?? extension["Message"]);
                            if (!string.IsNullOrWhiteSpace(text)) details.Add(text.Trim());
                        }
                    }
                }

                // Texts are flattened and blanks dropped. Duplicates are removed ignoring case,
                // keeping the first one seen, so repeated inner messages appear once.
                return string.Join(" | ", details
                    .Select(value => value.Replace("\r", " ").Replace("\n", " ").Trim())
                    .Where(value => value.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase));
            }
            catch (JsonException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Both StructuredRejected and Unknown become null, so callers of this and of PostRequest
        /// cannot tell a rejection from an unknown outcome.
        /// </summary>
        private JToken PostRequestCore(string token, string command)
        {
            var result = PostRequestDetailed(token, command);
            return result.Outcome == SambaRequestOutcome.Success ? result.Data : null;
        }

        private JToken PostRequest(string token, string command)
        {
            return PostRequestCore(token, command);
        }

        private JToken PostRequest(string token, string command, string logfile)
        {
            return PostRequestCore(token, command);
        }

        /// <summary>
        /// Fills the detail boxes and the dish list from every downloaded order whose _id equals
        /// id. The single-field boxes use the first dish only. Each box has its own try/catch, so a
        /// missing customer, dish or bill leaves just that box unchanged.
        /// </summary>
        private void GetSelected(string id)
        {
            try
            {
                foreach (var item in CloudOrders)
                {
                    if (id == item._id)
                    {
                        // created is in Unix milliseconds. DateTimeOffset.DateTime gives the UTC
                        // clock time, e.g. 0 shows as 01-01-1970 00:00.
                        DateTime createdTime = DateTimeOffset.FromUnixTimeMilliseconds(item.created).DateTime;
                        try { textBoxCustomer.Text = item.customer.name; } catch { }
                        try { textBoxPhone.Text = item.customer.phone; } catch { }
                        try { textBoxAddress.Text = item.customer.region + " " + item.customer.country; } catch { }
                        try { textBoxNote.Text = item.dishes[0].notes; } catch { }
                        try { textBoxItem.Text = item.dishes[0].name; } catch { }
                        try { textBoxDate.Text = createdTime.ToString("dd-MM-yyyy HH:mm"); } catch { }
                        try { textBoxTotal.Text = item.dishes[0].price; } catch { }
                        try { textBoxQuantity.Text = item.dishes[0].qty.ToString(); } catch { }
                        try { textBoxOrderType.Text = item.config.service; } catch { }
                        try { textBoxPayment.Text = item.payment.status; } catch { }
                        try { textBoxDiscount.Text = item.bill.discount; } catch { }
                        // Shows the first fee's value, or "0" when the bill, its fee list or the
                        // list's first entry is missing.
                        textBoxDelivery.Text = item.bill?.fees != null ? item.bill.fees.Count > 0 ? item.bill.fees[0].value.ToString() : "0" : "0";
                        listViewDish.Items.Clear();
                        string existpor = string.Empty;
                        // portions.json is read as plain text. If it cannot be read, existpor
                        // stays empty and every option is shown with its set name.
                        try { existpor = File.ReadAllText(Application.StartupPath + "\\portions.json"); } catch { }
                        // An exception anywhere in this loop reaches the outer catch and ends the
                        // fill, leaving listViewDish with the dishes added so far.
                        foreach (var dsh in item.dishes)
                        {
                            if(dsh != null)
                            {
                                ListViewItem lv = new ListViewItem(dsh.name);
                                lv.SubItems.Add(dsh.qty);
                                // The price is parsed with the invariant culture ("12.5") but
                                // shown in the current culture's format, e.g. "12.50".
                                var dishPrice = Convert.ToDouble(dsh.price, System.Globalization.CultureInfo.InvariantCulture);
                                lv.SubItems.Add(dishPrice.ToString("#,##0.00"));
                                var option = "";
                                if (dsh.option_sets != null && dsh.option_sets.Count > 0)
                                {
                                    // Null option prices are replaced with "0" in the order object
                                    // itself, so this change stays in CloudOrders after the
                                    // display.
                                    foreach (var optset in dsh.option_sets)
                                    {
                                        if (optset.options.Count > 0)
                                        {
                                            string price = "";
                                            int i1 = 0;
                                            foreach (var opts in optset.options)
                                            {
                                                price = opts.price == null ? "0" : opts.price;
                                                optset.options[i1].price = price;
                                                i1++;
                                            }
                                        }
                                    }
                                    foreach (var optset in dsh.option_sets)
                                    {
                                        var opset = "";
                                        try
                                        {
                                            foreach(var opts in optset.options)
                                            {
                                                // The check is a substring search over the whole
                                                // file text. A name found there is shown alone
                                                // ("Large, "), and any other is prefixed with its
                                                // set name ("Size - Large, ").
                                                if (existpor.Contains(opts.name) == false)
                                                {
                                                    opset += optset.name + " - " + opts.name + ", ";
                                                }
                                                else
                                                {
                                                    opset += opts.name + ", ";
                                                }
                                            }
                                            if (opset == "")
                                                continue;
                                            option += opset;
                                        }
                                        catch { }
                                    }
                                }
                                // Trim removes the trailing space and TrimEnd the last comma, e.g.
                                // "Size - Large, Extra, " becomes "Size - Large, Extra".
                                var cleanOption = option.Trim().TrimEnd(',');
                                if (!string.IsNullOrWhiteSpace(dsh.notes))
                                {
                                    // The " | Note: " separator is used only when there is option
                                    // text; otherwise the note stands alone.
                                    cleanOption += (cleanOption.Length == 0 ? "" : " | Note: ") + dsh.notes.Trim();
                                }
                                lv.SubItems.Add(cleanOption);
                                lv.ToolTipText = (dsh.name ?? string.Empty) + " | Qty: " + dsh.qty + " | Price: " + dishPrice.ToString("#,##0.00") + (cleanOption.Length == 0 ? string.Empty : " | " + cleanOption);
                                listViewDish.Items.Add(lv);
                            }
                        }
                    }
                }
            }
            catch { }
        }
        private void listView1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (listViewOrders.SelectedItems.Count == 0)
                return;
            // The first column of an order row holds the order id that GetSelected looks up.
            var id = listViewOrders.SelectedItems[0].Text;
            GetSelected(id);
        }
        private void Form1_Load(object sender, EventArgs e)
        {
            if (File.Exists(running_))
                File.Delete(running_);
            // user32 exists only on Windows; under Mono the call throws DllNotFoundException or
            // EntryPointNotFoundException (both TypeLoadException) and the system menu is left as it is.
            try { s_SystemMenuHandle = GetSystemMenu(Handle, false); DeleteMenu(s_SystemMenuHandle, 6, 0x0400); } catch (TypeLoadException) { }
            timer = new System.Timers.Timer();
            var duration = "";
            duration = LoadRegitry("CloudSync", "1.0", "Sync Duration");
            timer1.Enabled = false;
            // Sync Duration is in seconds, with a blank value meaning 30, e.g. "45" gives 45000
            // ms.
            timer1.Interval = Convert.ToInt32(duration == "" ? "30" : duration) * 1000;
            var printers = PrinterSettings.InstalledPrinters.Cast<string>().Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var autoPrint_ = LoadRegitry("CloudSync", "1.0", "Auto Print");
            var copyPrint_ = LoadRegitry("CloudSync", "1.0", "Copy Print");           
            textBoxPrint1.Text = copyPrint_ != "" ? copyPrint_ : "1";
            checkBoxAutoPrint1.Checked = Convert.ToBoolean(autoPrint_ == "" ? "false" : autoPrint_);
            var printerJob_ = LoadRegitry("CloudSync", "1.0", "Printer Job");
            // The stored printer name is checked against the installed list before it is shown.
            // The list's items are added further down.
            comboBoxPrinter1.Text = AvailableWindowsPrinter(WindowsPrinterOrDefault(printerJob_, string.Empty), printers);
            var autoPrint2_ = LoadRegitry("CloudSync", "1.0", "Auto Print 2");
            var copyPrint2_ = LoadRegitry("CloudSync", "1.0", "Copy Print 2");
            textBoxPrint2.Text = copyPrint2_ != "" ? copyPrint2_ : "1";
            checkBoxAutoPrint2.Checked = Convert.ToBoolean(autoPrint2_ == "" ? "false" : autoPrint2_);
            var printerJob2_ = LoadRegitry("CloudSync", "1.0", "Printer Job 2");
            comboBoxPrinter2.Text = AvailableWindowsPrinter(WindowsPrinterOrDefault(printerJob2_, string.Empty), printers);
            // A stored "Merge Disabled" value takes precedence. Only when it is blank is the older
            // "Merge Enabled" key consulted, negated, and blank in both cases leaves merging
            // disabled.
            bool disableMerge = LoadRegitry("CloudSync", "1.0", "Merge Disabled") == "" ? (LoadRegitry("CloudSync", "1.0", "Merge Enabled") == "" || !Convert.ToBoolean(LoadRegitry("CloudSync", "1.0", "Merge Enabled"))) : Convert.ToBoolean(LoadRegitry("CloudSync", "1.0", "Merge Disabled"));
            checkBoxDisableMerge.Checked = disableMerge;
            hideMergeFunction = string.Equals(LoadRegitry("CloudSync", "1.0", "Hide Merge Function"), "true", StringComparison.OrdinalIgnoreCase);
            ApplyMergeFunctionGate();
            var autoPrint3_ = LoadRegitry("CloudSync", "1.0", "Auto Print 3");
            var copyPrint3_ = LoadRegitry("CloudSync", "1.0", "Copy Print 3");
            textBoxPrint3.Text = copyPrint3_ != "" ? copyPrint3_ : "1";
            checkBoxAutoPrint3.Checked = Convert.ToBoolean(autoPrint3_ == "" ? "false" : autoPrint3_);
            var printerJob3_ = LoadRegitry("CloudSync", "1.0", "Printer Job 3");
            comboBoxPrinter3.Text = AvailableWindowsPrinter(WindowsPrinterOrDefault(printerJob3_, string.Empty), printers);
            var disablePrintOnTable_ = LoadRegitry("CloudSync", "1.0", "Disable Print on Table");
            // A blank value leaves printing on table disabled (checked).
            checkBoxPrinntTable.Checked = Convert.ToBoolean(disablePrintOnTable_ == "" ? "true" : disablePrintOnTable_);
            comboBoxPrinter1.Items.AddRange(printers);
            comboBoxPrinter2.Items.AddRange(printers);
            comboBoxPrinter3.Items.AddRange(printers);
            foreach (var printerCombo in new[] { comboBoxPrinter1, comboBoxPrinter2, comboBoxPrinter3 }) printerCombo.DropDownStyle = ComboBoxStyle.DropDown;
            var pickup_ = LoadRegitry("CloudSync", "1.0", "Pickup Preparing Time");
            // A stored preparing time is used only when it matches one of the combo's items;
            // otherwise "20" is shown.
            comboBoxPickupPrepringTime.Text = comboBoxPickupPrepringTime.Items.Contains(pickup_) ? pickup_ : "20";
            var delivery_ = LoadRegitry("CloudSync", "1.0", "Delivery Preparing Time");
            comboBoxDeliveryPrepringTime.Text = comboBoxDeliveryPrepringTime.Items.Contains(delivery_) ? delivery_ : "20";
            var maxQueue_ = LoadRegitry("CloudSync", "1.0", "Max Processing Item");
            comboBoxMaxQueue.Text = comboBoxMaxQueue.Items.Contains(maxQueue_) ? maxQueue_ : "20";
            var mergeDuration_ = LoadRegitry("CloudSync", "1.0", "Merge Duration");
            comboBoxMergeDuration.Text = (mergeDuration_ != "" ? mergeDuration_ : "10");
            var dineInBatchSeconds_ = LoadRegitry("CloudSync", "1.0", "Dine-in Batch Window Seconds");
            // TryParse sets the field to 0 on failure. The older key is then read as minutes, e.g.
            // "5" gives 300 seconds.
            if (!int.TryParse(dineInBatchSeconds_, out dineInBatchWindowSeconds))
            {
                var legacyDineInBatchMinutes_ = LoadRegitry("CloudSync", "1.0", "Dine-in Batch Window");
                int legacyDineInBatchMinutes; if (int.TryParse(legacyDineInBatchMinutes_, out legacyDineInBatchMinutes)) dineInBatchWindowSeconds = legacyDineInBatchMinutes * 60;
            }
            // Values below 30 seconds, including a missing setting, become 10 minutes (600).
            // Values above a day are capped at 86400.
            if (dineInBatchWindowSeconds < 30) dineInBatchWindowSeconds = 10 * 60;
            if (dineInBatchWindowSeconds > 86400) dineInBatchWindowSeconds = 24 * 60 * 60;
            dineInSeparateTablePrinter = true;
            var dineInStripFees_ = LoadRegitry("CloudSync", "1.0", "Dine-in Strip Fees");
            // Fees are stripped when the setting is blank or "true"; any other value turns
            // stripping off.
            dineInStripFees = string.IsNullOrWhiteSpace(dineInStripFees_) || string.Equals(dineInStripFees_, "true", StringComparison.OrdinalIgnoreCase);
            timerDineInBatch.Interval = 5000;
            // The dine-in batch timer runs only when licensed and the merge function is not
            // hidden. The SAFE TEST MODE block below can still turn it off.
            timerDineInBatch.Enabled = Licensed && !hideMergeFunction;
            RefreshPendingTableButton();
            if (dineInQueue.RecoveredFromCorruption) Logger("Dine-in queue recovered from a corrupt primary file using its backup.");
            checkBoxMergeActivate.Checked = !checkBoxDisableMerge.Checked;
            timerHelper.Enabled = false;
            timer1.Enabled = Licensed;
            RefreshMergeTimerState();
            timerMerge.Enabled = false;
            buttonManualMerge.Enabled = false && Licensed;
            buttonSyncThis.Enabled = Licensed;
            buttonSyncSelected.Enabled = buttonSyncProduct.Enabled = button1.Enabled = Licensed;
            // This block runs last, so SAFE TEST MODE overrides every timer enabled above.
            if (IsSafeTestMode)
            {
                timer1.Enabled = false;
                timerMerge.Enabled = false;
                if (timerDineInBatch != null) timerDineInBatch.Enabled = false;
                Logger("SAFE TEST MODE: Auto Sync and Auto Merge are disabled.");
            }
        }
        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            timer.Enabled = false;
            timer.Enabled = true;
        }
        private void groupBox1_Enter(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Reads a value from HKLM\Software\appName\version in the 32-bit registry view. A missing
        /// key or value, or any exception, gives "". The keys are opened writable, so a process
        /// without write access also reads "".
        /// </summary>
        internal static string LoadRegitry(string appName, string version, string key_)
        {
            try
            {
                // Every key opened on the way is disposed, so repeated reads leak no handles.
                using (RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
                using (RegistryKey software = baseKey.OpenSubKey("Software", true))
                using (RegistryKey app = software.OpenSubKey(appName, true))
                {
                    if (app == null) return "";
                    using (RegistryKey aKey = app.OpenSubKey(version, true))
                    {
                        if (aKey == null) return "";
                        // DWORD values come back as their decimal text, e.g. 30 gives "30".
                        return Convert.ToString(aKey.GetValue(key_, ""));
                    }
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>
        /// Whitespace-only values count as missing, and stored values are returned trimmed.
        /// </summary>
        private string LoadMergeSetting(string key, string defaultValue)
        {
            var settingValue = LoadRegitry("CloudSync", "1.0", key);
            if (!string.IsNullOrWhiteSpace(settingValue)) return settingValue.Trim();

            return defaultValue;
        }        
       
        private void label3_Click(object sender, EventArgs e)
        {

        }

        private void textBox5_TextChanged(object sender, EventArgs e)
        {

        }

        private void label5_Click(object sender, EventArgs e)
        {

        }

        private void textBox1_TextChanged(object sender, EventArgs e)
        {

        }

        private void label1_Click(object sender, EventArgs e)
        {

        }

        private void textBox2_TextChanged(object sender, EventArgs e)
        {

        }

        private void label2_Click(object sender, EventArgs e)
        {

        }

        private void textBox3_TextChanged(object sender, EventArgs e)
        {

        }

        private void textBox4_TextChanged(object sender, EventArgs e)
        {

        }

        private void label4_Click(object sender, EventArgs e)
        {

        }

        private void textBox6_TextChanged(object sender, EventArgs e)
        {

        }

        private void label6_Click(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Writes every entry except those exactly equal to filter (case-sensitive) to destination.
        /// </summary>
        private void ListToFile(string[] lists, string destination, string filter)
        {
            SyncSafety.AtomicWriteLines(destination, lists.Where(item => item != filter));
        }

        /// <summary>
        /// Records one more failed attempt for the order. Returns true when SyncSafety has moved it
        /// to Needs Attention, in which case its row is marked and the problem is recorded.
        /// </summary>
        private bool CheckPending(string orderid)
        {
            var baseDirectory = Application.StartupPath;
            var held = SyncSafety.RecordAttempt(
                baseDirectory + "\\pending.json",
                baseDirectory + "\\needs-attention.txt",
                orderid);

            Logger(held
                ? "Order moved to Needs Attention after the retry limit. Select it and use manual Process to retry."
                : "Order retry recorded.");

            if (held)
            {
                SetNeedsAttentionAppearance(orderid, true);
                ShowNeedsAttentionAlert(orderid, "retry-limit");
            }
            return held;
        }

        private void MarkNeedsAttention(string orderid, string category)
        {
            var baseDirectory = Application.StartupPath;
            SyncSafety.MarkNeedsAttention(
                baseDirectory + "\\pending.json",
                baseDirectory + "\\needs-attention.txt",
                orderid,
                category);
            SetNeedsAttentionAppearance(orderid, true);
            Logger("Order moved to Needs Attention. Select it and use manual Process to retry.");
            // The alert is skipped only for a closed Work Period hold set during the automatic
            // closed-period retry. Every other case records the problem.
            if (!(automaticClosedPeriodRetry && category == "work-period-closed")) ShowNeedsAttentionAlert(orderid, category);
        }

        private void ShowNeedsAttentionAlert(string orderid, string category)
        {
            RecordOrderProblem(orderid, category);
        }

        /// <summary>
        /// Rows are matched by first-column text, case-sensitively. held true paints the row white
        /// on red in bold, and false restores the window colours and regular font.
        /// </summary>
        private void SetNeedsAttentionAppearance(string orderid, bool held)
        {
            if (listViewOrders == null) return;
            listViewOrders.ShowItemToolTips = true;
            foreach (ListViewItem item in listViewOrders.Items)
            {
                if (string.Equals(item.Text, orderid, StringComparison.Ordinal))
                {
                    item.UseItemStyleForSubItems = true;
                    item.BackColor = held ? Color.Firebrick : SystemColors.Window;
                    item.ForeColor = held ? Color.White : SystemColors.WindowText;
                    item.Font = new Font(listViewOrders.Font, held ? FontStyle.Bold : FontStyle.Regular);
                    // Prefix the existing status column text instead of adding a new SubItem,
                    // so the other columns stay in place.
                    if (item.SubItems.Count > 3)
                    {
                        var status = item.SubItems[3].Text ?? string.Empty;
                        if (held && !status.StartsWith("NEEDS ATTENTION - ", StringComparison.OrdinalIgnoreCase))
                            item.SubItems[3].Text = "NEEDS ATTENTION - " + status;
                        else if (!held && status.StartsWith("NEEDS ATTENTION - ", StringComparison.OrdinalIgnoreCase))
                            item.SubItems[3].Text = status.Substring("NEEDS ATTENTION - ".Length);
                    }
                    item.ToolTipText = held
                        ? "Needs Attention - select this order and use manual Process to retry."
                        : string.Empty;
                }
            }
        }

        private void PrepareManualRetry(string orderid)
        {
            var path = Application.StartupPath + "\\needs-attention.txt";
            // The row's look is restored only when a hold was actually cleared.
            if (SyncSafety.ClearNeedsAttention(path, orderid))
            {
                SetNeedsAttentionAppearance(orderid, false);
                Logger("Needs Attention hold cleared for an operator-requested retry.");
            }
        }

        /// <summary>
        /// A response carrying an id counts as saved, so only id-less rejections whose error text
        /// SyncSafety matches as a closed Work Period qualify.
        /// </summary>
        private static bool IsClosedWorkPeriodRejection(SambaRequestResult result)
        {
            return result != null &&
                   result.Outcome == SambaRequestOutcome.StructuredRejected &&
                   !SyncSafety.HasId(result.Data) &&
                   SyncSafety.IsClosedWorkPeriodRejection(result.ErrorMessage);
        }

        /// <summary>
        /// Only these six categories are retried automatically; any other category stays held until
        /// an operator acts.
        /// </summary>
        private static bool IsRetryablePickupFailure(string category)
        {
            return category == "ticket-create-rejected" || category == "work-period-closed" ||
                   category == "product-create-rejected" || category == "targeted-product-list-unavailable" ||
                   category == "menu-match-ambiguous" || category == "product-price-invalid";
        }

        private void retryFailedOrdersButton_Click(object sender, EventArgs e)
        {
            RetryFailedOrders(false);
        }

        /// <summary>
        /// Retries held orders whose failure created nothing in SambaPOS: pickup/delivery holds
        /// with a retryable category, and dine-in table groups with a retryable failure. The
        /// two-minute timer passes true, and then only closed Work Period holds are retried.
        /// </summary>
        private void RetryFailedOrders(bool closedPeriodOnly)
        {
            // A modal dialog during a retry still lets the timer tick, so a running retry is
            // never entered a second time.
            if (failedOrderRetryActive || operatorMappingActive || IsSafeTestMode || !Licensed)
            {
                if (!closedPeriodOnly) Logger("Retry Failed Orders did not run: a retry or problem-food mapping is active, SAFE TEST MODE is on, or the licence is missing.");
                return;
            }
            // The flags are reset in finally, so an exception in either retry pass cannot leave
            // further retries blocked.
            failedOrderRetryActive = true;
            automaticClosedPeriodRetry = closedPeriodOnly;
            try
            {
                // Pickup/delivery orders are retried before dine-in groups, and the log totals
                // both counts.
                int orders = RetryFailedPickupOrders(closedPeriodOnly);
                int groups = RetryFailedDineInGroups(closedPeriodOnly);
                if (orders + groups > 0)
                    Logger((closedPeriodOnly ? "Closed Work Period retry" : "Retry Failed Orders") + " retried " + orders + " pickup/delivery order(s) and " + groups + " Dine-in table group(s).");
                else if (!closedPeriodOnly)
                    Logger("Retry Failed Orders found no failed order that is safe to retry.");
            }
            finally
            {
                failedOrderRetryActive = false;
                automaticClosedPeriodRetry = false;
            }
        }

        /// <summary>
        /// Clears each retryable pickup/delivery hold and syncs the order again. Only orders still
        /// in the downloaded list can be rebuilt; dine-in orders are retried by table group.
        /// </summary>
        private int RetryFailedPickupOrders(bool closedPeriodOnly)
        {
            string attentionPath = Application.StartupPath + "\\needs-attention.txt";
            var candidates = new List<KeyValuePair<string, string>>();
            foreach (string line in SyncSafety.ReadLines(attentionPath))
            {
                // Only the order id before the first '|' is taken here; the hold and its
                // category are read through SyncSafety.
                string orderId = (line ?? string.Empty).Split('|')[0].Trim();
                if (orderId.Length == 0 || candidates.Any(item => item.Key == orderId)) continue;
                if (!SyncSafety.IsNeedsAttention(attentionPath, orderId)) continue;
                string category = SyncSafety.NeedsAttentionCategory(attentionPath, orderId);
                if (!IsRetryablePickupFailure(category) || (closedPeriodOnly && category != "work-period-closed")) continue;
                OrderClass order = CloudOrders == null ? null : CloudOrders.FirstOrDefault(item => item != null && item._id == orderId);
                // Orders no longer in CloudOrders cannot be rebuilt and stay held. Dine-in orders
                // are left to RetryFailedDineInGroups.
                if (order == null || IsDineIn(order)) continue;
                candidates.Add(new KeyValuePair<string, string>(orderId, category));
            }
            if (candidates.Count == 0) return 0;
            // One token is fetched for the whole pass. Without it nothing is cleared, so every
            // candidate stays held.
            string token = GetToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                Logger("Failed pickup/delivery orders were not retried because the SambaPOS token is unavailable; they remain held.");
                return 0;
            }
            foreach (var candidate in candidates)
            {
                Logger("Retrying held order " + SyncSafety.OrderReference(candidate.Key) + " (" + candidate.Value + ").");
                // The hold is cleared first. GetSelected then loads the order into the form before
                // GetExecuted runs with the shared token.
                PrepareManualRetry(candidate.Key);
                GetSelected(candidate.Key);
                GetExecuted(candidate.Key, token);
            }
            // The count is orders attempted, not orders that succeeded.
            return candidates.Count;
        }

        /// <summary>
        /// Releases every table group holding a retryable failure (only closed Work Period failures
        /// when asked) and runs the dine-in pass for those orders. The store refuses a group that
        /// is not wholly safe to release.
        /// </summary>
        private int RetryFailedDineInGroups(bool closedPeriodOnly)
        {
            // Nothing is retried while merging is hidden or the dine-in queue is missing or not
            // operational.
            if (hideMergeFunction || dineInQueue == null || !dineInQueue.IsOperational) return 0;
            // In closed-period mode only closed Work Period failures count; otherwise any
            // retryable failure does.
            Func<DineInQueueItem, bool> failed = closedPeriodOnly ? (Func<DineInQueueItem, bool>)DineInQueueStore.IsClosedPeriodFailure : DineInQueueStore.IsRetryableFailure;
            var released = new List<string>();
            int groups = 0;
            foreach (DineInQueueGroup group in dineInQueue.Groups(dineInBatchWindowSeconds, DateTime.UtcNow))
            {
                // One failed item is enough to select the group, and then all of its order ids are
                // passed to the store, which may refuse the release.
                if (!group.Items.Any(failed)) continue;
                string[] orderIds = group.Items.Select(item => item.OrderId).ToArray();
                if (!dineInQueue.RetryFailedGroup(orderIds, closedPeriodOnly)) continue;
                Logger("Retrying Dine-in table " + group.TableName + " (" + orderIds.Length + " order(s)).");
                released.AddRange(orderIds);
                groups++;
            }
            // Released groups are sent once their batch window has passed; a group not yet due
            // waits for the batch timer.
            if (released.Count > 0) ProcessDineInQueue(false, null, released.ToArray());
            return groups;
        }
    }
}
