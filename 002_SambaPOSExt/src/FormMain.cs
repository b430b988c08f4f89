/*
 * Runs the main order-sync window, either standalone with a tray icon or embedded in a host window
 * that talks to it through custom window messages. The constructors build the extra controls,
 * stores and timers in a fixed order on top of the designer layout. The licensed constructor also
 * sets which timers and buttons are on and fetches a token. WndProc answers the host's requests to
 * open, close and resize the settings form, to move the form, and to report whether the form is
 * idle. Closing goes through one guarded path: printing must be idle and sync must stop. The close
 * must also be confirmed, either by the host's request or by an authorization dialog, and
 * allowProtectedExit then lets later close events through.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO.Compression;
using Timer = System.Windows.Forms.Timer;

namespace SambaPOSExt
{
    public partial class FormMain : Form
    {
        JToken batchSambaProducts = null;
        /// <summary>
        /// Read by the embedded idle query in WndProc; while true the host is told the form is
        /// busy.
        /// </summary>
        bool mergeInProgress = false;
        private bool hideMergeFunction = false;
        Button mergePrintSettingsButton;
        Button pickupDeliveryPrintSettingsButton;
        Button mainSaveButton;
        Button pendingTablesButton;
        Button reprintButton;
        Button exportDiagnosticsButton;
        Button mapProblemFoodButton;
        Button savedMappingsButton;
        Button retryFailedOrdersButton;
        PictureBox brandLogo;
        Label printStatusLabel;
        ToolTip printStatusToolTip;
        Button printReviewButton;
        /// <summary>
        /// The idle query reads this with Volatile.Read, and any non-zero count makes the form
        /// report busy.
        /// </summary>
        int pendingPrintCallbacks;
        Label dineInTitleLabel;
        const bool DineInBatchMode = true;
        Timer timerDineInBatch;
        Timer timerStartupSyncDelay;
        Timer timerClosedPeriodRetry;
        bool automaticClosedPeriodRetry;
        DineInQueueStore dineInQueue;
        DailyOrderArchive dailyOrderArchive;
        PrintReviewStore pickupPrintReview;
        bool tableEntityQueryUnavailable;
        bool dineInSeparateTablePrinter;
        bool allowProtectedExit;
        bool closeAuthorizationVisible;
        NotifyIcon trayIcon;
        ContextMenuStrip trayMenu;
        /// <summary>
        /// 128 * 1024 is 131,072 bytes.
        /// </summary>
        const int MaxDineInOrderPayloadBytes = 128 * 1024;
        const int MaxLogCharacters = 4000;
        /// <summary>
        /// 2 * 1024 * 1024 is 2,097,152 bytes.
        /// </summary>
        const long MaxErrorLogBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Message ids at 0x8000 and above, the range Win32 reserves for application-defined
        /// messages. These are uint to match the send and post calls, while the resize id is int
        /// because WndProc compares it with Message.Msg.
        /// </summary>
        const uint EmbeddedCloseApprovedMessage = 0x8007;
        const uint EmbeddedCloseCancelledMessage = 0x8009;
        const uint EmbeddedCloseAuthorizationQuery = 0x800A;
        const uint EmbeddedCloseUnboundCancel = 0x800B;
        const int EmbeddedResizeMessage = 0x8008;
        /// <summary>
        /// Its IsActive flag is one of the conditions the embedded idle query checks.
        /// </summary>
        readonly DineInOperationGate dineInOperationGate = new DineInOperationGate();
        /// <summary>
        /// Built with a 1,500 ms interval. Exceptions from its completions are written to the
        /// runtime error log with the label "Print queue completion", and OutstandingCount must be
        /// zero for the form to report idle.
        /// </summary>
        readonly PrintDispatchQueue printDispatchQueue = new PrintDispatchQueue(TimeSpan.FromMilliseconds(1500), ex => RuntimeErrorLogger.Write("Print queue completion", ex));
        /// <summary>
        /// 600 seconds is a ten-minute batch window.
        /// </summary>
        int dineInBatchWindowSeconds = 600;
        bool dineInStripFees = true;
        bool operatorMappingActive;
        bool failedOrderRetryActive;
        bool lastSambaProductQuerySucceeded;
        DateTime? lastSambaProductQueryUtc;
        readonly List<string> lastSambaProductNames = new List<string>();
        bool syncHistorySourceLogged;
        /// <summary>
        /// Ordinal comparison, so entries match only on exact, case-sensitive text.
        /// </summary>
        readonly HashSet<string> needsAttentionAlerts = new HashSet<string>(StringComparer.Ordinal);
        System.Timers.Timer timer;
        readonly HashSet<string> knownTicketOrders = new HashSet<string>(StringComparer.Ordinal);
        readonly HashSet<string> inflightWriteBlocked = new HashSet<string>(StringComparer.Ordinal);
        bool poolMerge = false;
        List<OrderClass> CloudOrders;
        string syncMarkerToken;
        bool dineInFailureAlertsClosing;
        const string SAMBASERVICE = "SambaPOS-MessagingServer";
        int intServiceChek = 0;
        int countMergeDuration = 0;
        /// <summary>
        /// FindWindowW is bound explicitly to the Unicode entry point, and both strings are
        /// marshalled as UTF-16 to match.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern IntPtr FindWindowW([MarshalAs(UnmanagedType.LPWStr)] string className, [MarshalAs(UnmanagedType.LPWStr)] string windowName);
        [DllImport("user32.dll", ExactSpelling = true)]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
        [DllImport("kernel32.dll", ExactSpelling = true)]
        static extern uint GetCurrentProcessId();
        [DllImport("user32.dll", ExactSpelling = true)]
        static extern IntPtr GetParent(IntPtr hWnd);
        [DllImport("user32.dll", ExactSpelling = true)]
        static extern int GetClassNameW(IntPtr hWnd, StringBuilder className, int maxCount);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
        static extern bool SetPropW(IntPtr hWnd, string name, IntPtr data);
        /// <summary>
        /// SendMessageTimeoutW returns once the timeout expires, so a hung target window cannot
        /// block the caller forever.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, ExactSpelling = true)]
        static extern IntPtr SendMessageTimeoutW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);
        [DllImport("user32")]
        static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("user32")]
        static extern bool DeleteMenu(IntPtr hMenu, int uPosition, int uFlags);
        /// <summary>
        /// The Suit-prefixed declarations bind the same user32 functions under other names through
        /// EntryPoint, so SuitFindHost and FindWindowW call the same function.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode)]
        static extern IntPtr SuitFindHost(string className, string title);
        [DllImport("user32.dll", EntryPoint = "PostMessageW")]
        static extern bool SuitPost(IntPtr window, uint message, IntPtr wp, IntPtr lp);
        [DllImport("user32.dll", EntryPoint = "SetParent")]
        static extern IntPtr SuitSetParent(IntPtr child, IntPtr parent);
        [DllImport("user32.dll", EntryPoint = "GetParent")]
        static extern IntPtr SuitGetParent(IntPtr child);
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        static extern uint SuitWindowProcess(IntPtr window, out uint pid);
        [DllImport("user32.dll", EntryPoint = "GetClientRect")]
        static extern bool SuitClientRect(IntPtr window, out SuitRect rect);
        /// <summary>
        /// GraphQL mutation template. Bracketed tokens such as [NAME] and [GROUP] are placeholders
        /// in the text, and inside these verbatim strings a doubled quote stands for one quote
        /// character.
        /// </summary>
        string commandProduct = @"mutation m{addProduct(name:""[NAME]"",groupCode:""[GROUP]"",portions:[PORTION]){id}}";
        /// <summary>
        /// Price updates always target the "Normal" portion with an empty price tag, and set
        /// notifyClients to true.
        /// </summary>
        string commandPrice = @"mutation m {updateProductPrice(name: ""[NAME]"", portion: ""Normal"", price: [PRICE], priceTag: """", notifyClients: true){id}} ";
        string commandEntity = @"mutation m{     addEntity(entity:{     entityType: ""Customers"", name: ""[NAME]"",customData:[ { name: ""Phone"",value: ""[PHONE]""}, { name: ""Address"",value: ""[ADDRESS]""}, { name: ""EMail"",value: """"}]}){ name}    }";
        /// <summary>
        /// Order fragment rather than a full mutation; its [TAGS] and [PORTIONS] slots sit outside
        /// quotes, so whatever fills them is inserted as raw GraphQL.
        /// </summary>
        string commandOrder = @"{        name:""[PRODUCT]"",        menuItemName:""[MENU]"",        quantity:[QUANTITY],        tags: [TAGS],        note: ""[NOTE]"",        price:[PRICE],        portion:[PORTIONS],        states:[ {stateName:""Status"", state:""[SUBMITTED]""}]    }";
        /// <summary>
        /// Ticket mutation whose Source state is fixed to "Website"; payment, order type and note
        /// are placeholders.
        /// </summary>
        string commandTicket = @"mutation m{addTicket(    ticket:{type:""[TICKET]"",    department:""[DEPARTMENT]"",    user:""[USER]"",    terminal:""[TERMINAL]"",    entities:[{entityType:""[ENTITIES]"",name:""[CUSTOMER]""}],            states:[                {stateName:""Status"",state:""[PAYMENT]""},                {stateName:""Source"",state:""Website""},                {stateName:""Delivery"",state:""[ORDERTYPE]""},                {stateName:""Note"",state:""[NOTE]""}            ],    calculations:[[DELIVERYFEE]{name:""Discount"", amount: [DISCOUNT]},{name:""Tip"", amount: [TIP]},{name:""Service Charge"", amount: [CHARGE]}, ],    orders:[[ORDERS]]}){id}}";
        IntPtr s_SystemMenuHandle = IntPtr.Zero;
        /// <summary>
        /// Path of a lock file next to the executable. While it exists the idle query reports busy.
        /// </summary>
        string running_ = Application.StartupPath + "\\running-lock.txt";
        int intMergeDuration = 10;
        /// <summary>
        /// Captured as the local date when the form is constructed.
        /// </summary>
        DateTime printLogDay = DateTime.Now.Date;
        readonly Dictionary<string, ThermalReceiptModel> liveReviewModels = new Dictionary<string, ThermalReceiptModel>();
        readonly object orderProblemLock = new object();
        readonly Queue<string> recentOrderProblems = new Queue<string>();
        Form orderProblemsWindow;
        bool embeddedLayoutReady;
        bool embeddedLayoutBusy;
        Button embeddedSambaSettingsButton;
        FailedPrintsForm failedPrintsForm;
        PrintFailurePopup printFailurePopup;
        DailyPrintReport dailyPrintReport;
        string reportMaintenanceError;
        System.ComponentModel.IContainer components;
        GroupBox groupBox1;
        ListView listViewOrders;
        TextBox textBoxDate;
        Label label1;
        ColumnHeader columnHeader4;
        ColumnHeader columnHeader1;
        ColumnHeader columnHeader2;
        ColumnHeader columnHeader3;
        TextBox textBoxCustomer;
        Label label2;
        TextBox textBoxPhone;
        Label label3;
        TextBox textBoxItem;
        Label label5;
        TextBox textBoxAddress;
        Label label4;
        Button buttonSyncThis;
        TextBox textBoxNote;
        Label label6;
        Button buttonSyncSelected;
        MenuStrip menuStrip1;
        ToolStripMenuItem fileToolStripMenuItem;
        ToolStripMenuItem downloadOrdersToolStripMenuItem;
        ToolStripSeparator toolStripMenuItem1;
        ToolStripMenuItem uploadToSambaPOSToolStripMenuItem;
        ToolStripSeparator toolStripMenuItem2;
        ToolStripMenuItem exitToolStripMenuItem;
        Button buttonExit;
        TextBox textBoxTotal;
        Label label7;
        Timer timer1;
        TextBox textBoxLog;
        TextBox textBoxQuantity;
        Label label8;
        TextBox textBoxOrderType;
        Label label9;
        ListView listViewDish;
        ColumnHeader columnHeader5;
        ColumnHeader columnHeader6;
        ColumnHeader columnHeader7;
        ColumnHeader columnHeader8;
        TextBox textBoxPayment;
        Label label10;
        TextBox textBoxDiscount;
        Label label11;
        TextBox textBoxDelivery;
        Label label12;
        TextBox textBoxMenuName;
        Label label13;
        Button button1;
        Label label14;
        Button buttonSyncProduct;
        ListView listView1;
        ColumnHeader columnHeader9;
        ColumnHeader columnHeader10;
        ColumnHeader columnHeader11;
        ColumnHeader columnHeader12;
        Label label15;
        CheckBox checkBoxAutoPrint1;
        TextBox textBoxPrint1;
        Label label16;
        ComboBox comboBoxPrinter1;
        Label label17;
        ComboBox comboBoxPrinter2;
        TextBox textBoxPrint2;
        CheckBox checkBoxAutoPrint2;
        Label label18;
        CheckBox checkBoxPrinntTable;
        CheckBox checkBoxAutoPrint3;
        Label label19;
        ComboBox comboBoxPrinter3;
        TextBox textBoxPrint3;
        Label label20;
        Label label21;
        Label label23;
        ComboBox comboBoxPickupPrepringTime;
        Label label22;
        Label label24;
        ComboBox comboBoxDeliveryPrepringTime;
        Label label25;
        ComboBox comboBoxMaxQueue;
        Label label26;
        GroupBox groupBox2;
        Button buttonManualMerge;
        Label label28;
        ComboBox comboBoxMergeDuration;
        Label label27;
        Timer timerMerge;
        CheckBox checkBoxMergeActivate;
        System.ComponentModel.BackgroundWorker BWProcess;
        ToolStripMenuItem toolStripMenuItem3;
        ToolStripSeparator toolStripSeparator1;
        Timer timerLicense;
        System.ComponentModel.BackgroundWorker BWCloudDownload;
        ToolStripMenuItem toolStripMenuItem4;
        CheckBox checkBoxDisableMerge;
        Timer timerHelper;
        FormSetting suitSettings;
        Button orderProblemsButton;
        /// <summary>
        /// Checks the disk on every read, with no caching, so creating or deleting the marker file
        /// takes effect on the next access.
        /// </summary>
        private bool IsSafeTestMode { get { return File.Exists(Path.Combine(Application.StartupPath, "SAFE-TEST-MODE.txt")); } }
        /// <summary>
        /// Runs the same setup sequence as the licensed constructor but leaves timers and buttons
        /// as the designer set them and fetches no token. The order matters: InitializeBrandPanel
        /// creates printReviewButton, which InitializePrintReview can then make visible.
        /// </summary>
        public FormMain()
        {
            InitializeComponent();
            InitializeProtectedLifecycle();
            InitializeMergePrintButton();
            InitializePickupDeliveryPrintButton();
            InitializeDineInQueue();
            InitializeDailyOrderArchive();
            InitializeMainSaveButton();
            InitializeBrandPanel();
            InitializeStartupSyncDelay();
            UiStyle.Apply(this);
            InitializePrintReview();
            InitializeEmbeddedLayout();
            // Subscribed after all other setup, so completion of the cloud download worker is
            // handled only once the form is fully built.
            BWCloudDownload.RunWorkerCompleted += BWCloudDownload_RunWorkerCompleted;
        }
        /// <summary>
        /// Read by the startup-delay tick, which skips the first sync when this is false.
        /// </summary>
        public bool Licensed { get; set; }
        public FormMain(bool licensed)
        {
            InitializeComponent();
            InitializeProtectedLifecycle();
            InitializeMergePrintButton();
            InitializePickupDeliveryPrintButton();
            InitializeDineInQueue();
            InitializeDailyOrderArchive();
            InitializeMainSaveButton();
            InitializeBrandPanel();
            InitializeStartupSyncDelay();
            UiStyle.Apply(this);
            InitializePrintReview();
            InitializeEmbeddedLayout();
            BWCloudDownload.RunWorkerCompleted += BWCloudDownload_RunWorkerCompleted;
            Licensed = licensed;
            // The dine-in batch timer runs only for a licensed instance.
            timerDineInBatch.Enabled = licensed;
            // The periodic sync timer starts off.
            timer1.Enabled = false;
            buttonSyncThis.Enabled = licensed;
            timerMerge.Enabled = false;
            buttonManualMerge.Enabled = licensed && false;
            Logger("Getting Token at first time");
            // The token is fetched synchronously, so construction waits for this call to finish.
            Token = GetToken();
        }

        /// <summary>
        /// Custom messages are handled only in embedded mode; in standalone mode every message
        /// falls through to the base handler.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (Program.IsEmbeddedMode && m.Msg == 0x8028) { OpenSuitSettings(m.WParam); return; }
            if (Program.IsEmbeddedMode && m.Msg == 0x8029)
            {
                // WParam is a window handle sent by the host. The request is ignored unless that
                // window belongs to this process.
                uint exitOwner;
                SuitWindowProcess(m.WParam, out exitOwner);
                using (Process current = Process.GetCurrentProcess()) { if ((int)exitOwner != current.Id) { return; } }
                // Closes the settings form if it is open, then posts 0x8037 back to the requesting
                // window. WParam is 1 when the form is now null or disposed, otherwise 0.
                if (suitSettings != null && !suitSettings.IsDisposed) { suitSettings.Close(); }
                SuitPost(m.WParam, 0x8037, suitSettings == null || suitSettings.IsDisposed ? new IntPtr(1) : IntPtr.Zero, IntPtr.Zero); return;
            }
            if (Program.IsEmbeddedMode && m.Msg == 0x802A)
            {
                if (suitSettings != null && !suitSettings.IsDisposed)
                {
                    // Width is the low 16 bits and height the next 16. For example, 0x01E00320
                    // gives width 800 and height 480, and both are clamped to at least 1.
                    long geometry = m.WParam.ToInt64();
                    suitSettings.SetBounds(0, 0, Math.Max(1, (int)(geometry & 0xffff)), Math.Max(1, (int)((geometry >> 16) & 0xffff)));
                }
                return;
            }
            if (Program.IsEmbeddedMode && m.Msg == 0x800C)
            {
                // Idle only when no worker, merge, mapping, retry or dine-in operation is running,
                // no print work is queued or awaiting a callback, and neither lock file exists.
                // The answer goes back to the sender through m.Result as 1 or 0.
                bool idle = !BWCloudDownload.IsBusy && !BWProcess.IsBusy && !mergeInProgress && !poolMerge
                    && !operatorMappingActive && !failedOrderRetryActive && !dineInOperationGate.IsActive
                    && printDispatchQueue.OutstandingCount == 0 && Volatile.Read(ref pendingPrintCallbacks) == 0
                    && !File.Exists(running_) && !File.Exists(Application.StartupPath + "\\locked.json");
                m.Result = idle ? new IntPtr(1) : IntPtr.Zero; return;
            }
            if (Program.IsEmbeddedMode && m.Msg == EmbeddedResizeMessage)
            {
                // Width and height are packed as in the settings resize, and LParam carries the
                // top offset. The form is placed at x 0, so WParam 0x02580400 with LParam 40 gives
                // a 1024 by 600 form at y 40.
                long geometry = m.WParam.ToInt64();
                int width = (int)(geometry & 0xffff);
                int height = (int)((geometry >> 16) & 0xffff);
                int y = m.LParam.ToInt32();
                SetBounds(0, y, Math.Max(1, width), Math.Max(1, height));
                return;
            }
            base.WndProc(ref m);
        }
        private void InitializeMergePrintButton()
        {
            mergePrintSettingsButton = new Button();
            mergePrintSettingsButton.Name = "buttonMergePrintSettings";
            mergePrintSettingsButton.Text = "DINE-IN / MERGE\nPRINTER SETUP";
            // At x 332 with the pickup button at x 207 and width 120, the two buttons sit side by
            // side with a 5-pixel gap.
            mergePrintSettingsButton.Location = new Point(332, 45);
            mergePrintSettingsButton.Size = new Size(120, 100);
            mergePrintSettingsButton.UseVisualStyleBackColor = true;
            mergePrintSettingsButton.Click += ShowMergePrintSettings;
            groupBox2.Controls.Add(mergePrintSettingsButton);
        }
        private void InitializePickupDeliveryPrintButton()
        {
            pickupDeliveryPrintSettingsButton = new Button()
            {
                Name = "buttonPickupDeliveryPrintSettings",
                Text = "PICKUP / DELIVERY\nPRINTER SETUP",
                Location = new Point(207, 45),
                Size = new Size(120, 100),
                UseVisualStyleBackColor = true
            };
            pickupDeliveryPrintSettingsButton.Click += ShowPickupDeliveryPrintSettings;
            groupBox2.Controls.Add(pickupDeliveryPrintSettingsButton);
        }
        private void InitializeMainSaveButton()
        {
            mainSaveButton = new Button();
            mainSaveButton.Name = "buttonSaveMainSettings";
            mainSaveButton.Text = "Save";
            mainSaveButton.Location = new Point(180, 755);
            mainSaveButton.Size = new Size(145, 35);
            mainSaveButton.UseVisualStyleBackColor = true;
            // Starts hidden. BringToFront keeps it above any designer controls that overlap the
            // same spot in groupBox1.
            mainSaveButton.Visible = false;
            mainSaveButton.Click += SaveMainSettings_Click;
            groupBox1.Controls.Add(mainSaveButton);
            mainSaveButton.BringToFront();
        }
        private void InitializeBrandPanel()
        {
            // The log box and its label are hidden, and the brand logo takes the space 12 pixels
            // below groupBox2.
            textBoxLog.Visible = false;
            label14.Visible = false;
            int top = groupBox2.Bottom + 12;
            brandLogo = new PictureBox()
            {
                Name = "pictureBoxBELVOZALogo",
                Location = new Point(655, top),
                Size = new Size(210, 210),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            using (var logoStream = typeof(FormMain).Assembly.GetManifestResourceStream("SambaPOSExt.BELVOZALogo.png"))
            {
                // A missing resource throws, which makes the constructor itself fail.
                if (logoStream == null) { throw new InvalidOperationException("BELVOZA logo resource is missing."); }
                // The image is copied into a new Bitmap so it no longer depends on the resource
                // stream, which is disposed when the using block ends.
                using (var source = new Bitmap(logoStream)) { brandLogo.Image = new Bitmap(source); }
            }
            // Placed 8 pixels below the logo; the failed-prints button is aligned with its top
            // edge.
            printStatusLabel = new Label()
            {
                Name = "labelPrintStatus",
                Location = new Point(528, brandLogo.Bottom + 8),
                Size = new Size(306, 50),
                TextAlign = ContentAlignment.MiddleCenter,
                Visible = false
            };
            printStatusToolTip = new ToolTip(components);
            printReviewButton = new Button()
            {
                Name = "buttonPrintReviewed",
                Text = "FAILED PRINTS",
                Location = new Point(842, printStatusLabel.Top),
                Size = new Size(159, 44),
                Visible = false
            };
            printReviewButton.Click += delegate { OpenFailedPrints(); };
            Controls.Add(brandLogo);
            Controls.Add(printStatusLabel);
            Controls.Add(printReviewButton);
            brandLogo.BringToFront();
            printStatusLabel.BringToFront();
            printReviewButton.BringToFront();
            // Owned by components, so it is disposed with the form. It refreshes the print status
            // every 500 ms.
            Timer statusTimer = new Timer(components) { Interval = 500 };
            statusTimer.Tick += delegate { RefreshPrintQueueStatus(); };
            statusTimer.Start();
        }
        private void InitializePrintReview()
        {
            // The report is maintained once right away, then every 10 seconds.
            MaintainPrintReport();
            Timer maintenanceTimer = new Timer(components) { Interval = 10000 };
            maintenanceTimer.Tick += delegate { MaintainPrintReport(); };
            maintenanceTimer.Start();
            pickupPrintReview = new PrintReviewStore(Path.Combine(Application.StartupPath, "pickup-print-review.json"));
            // If the review record cannot be read, a failure is reported and pending reviews are
            // not shown.
            if (!pickupPrintReview.IsOperational)
            {
                ReportPrintFailure("Pickup / Delivery", "The print review record cannot be read. No new Pickup / Delivery printing will be queued until the record is repaired; check diagnostics.", null, false);
                return;
            }
            ShowPendingPickupPrintReview();
        }
        private void ShowPendingPickupPrintReview()
        {
            if (pickupPrintReview == null) { return; }
            string[] pending = pickupPrintReview.PendingTicketIds;
            foreach (string id in pending)
            {
                // Pending ids with no failure entry get a generic notice, because nothing records
                // their destination or copy counts.
                if (!pickupPrintReview.Failures.Any(item => item.TicketId == id))
                {
                    RecordReviewNotice(id, "Legacy interrupted print: destination and copy counts are unknown. Verify the existing ticket and printer output; use the ordinary manual reprint only after verification.", null);
                }
            }
            // This only shows the button; nothing here hides it when the lists are empty.
            if (pending.Length > 0 || pickupPrintReview.Failures.Length > 0) { printReviewButton.Visible = true; }
        }
        private string MainSettingOrDefault(string value, string fallback)
        {
            // Whitespace-only or null input returns the fallback; otherwise the value is trimmed,
            // so "  COM3 " becomes "COM3".
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }
        private void InitializeStartupSyncDelay()
        {
            // A one-shot 10-second delay. The first tick stops the timer and then runs one sync
            // pass by calling timer1_Tick directly. Nothing here starts it.
            timerStartupSyncDelay = new Timer(components);
            timerStartupSyncDelay.Interval = 10000;
            timerStartupSyncDelay.Tick += delegate
            {
                timerStartupSyncDelay.Stop();
                if (!Licensed) { return; }
                Logger("Startup delay completed; first sync is starting.");
                timer1_Tick(null, EventArgs.Empty);
            };
        }
        private void InitializeProtectedLifecycle()
        {
            // The form stays off the taskbar when embedded, because the host window shows it.
            ShowInTaskbar = !Program.IsEmbeddedMode;
            FormClosing += FormMain_ProtectedClosing;
            // Handlers run in subscription order, so this runs after the protected-closing handler
            // and sets the flag only when that handler did not cancel the close.
            FormClosing += delegate (object sender, FormClosingEventArgs args)
            {
                if (args.Cancel) { return; }
                dineInFailureAlertsClosing = true;
            };
            // The tray icon, and the minimize-to-tray behaviour tied to it, exist only in
            // standalone mode.
            if (!Program.IsEmbeddedMode) { InitializeSystemTray(); }
        }
        private void InitializeSystemTray()
        {
            trayMenu = new ContextMenuStrip(components);
            ToolStripMenuItem open = new ToolStripMenuItem("Open Online Order Me");
            open.Click += delegate { RestoreFromTray(); };
            ToolStripMenuItem exit = new ToolStripMenuItem("Exit");
            // Exit from the tray goes through StopSyncAndClose rather than closing the form
            // directly.
            exit.Click += delegate { StopSyncAndClose(); };
            trayMenu.Items.Add(open);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(exit);
            trayIcon = new NotifyIcon(components);
            trayIcon.Icon = SystemIcons.Application;
            trayIcon.Text = "Online Order Me - Syncing";
            trayIcon.ContextMenuStrip = trayMenu;
            trayIcon.Visible = true;
            trayIcon.DoubleClick += delegate { RestoreFromTray(); };
            Resize += FormMain_TrayResize;
        }
        private void FormMain_TrayResize(object sender, EventArgs e)
        {
            // Minimizing hides the window to the tray instead of leaving a taskbar entry.
            if (WindowState == FormWindowState.Minimized) { MinimizeToTray(); }
        }
        private void MinimizeToTray()
        {
            ShowInTaskbar = false;
            Hide();
            if (trayIcon != null)
            {
                trayIcon.Visible = true;
                // The balloon is requested for 3,000 ms.
                trayIcon.ShowBalloonTip(3000, "Online Order Me", "Order sync is running in the system tray.", ToolTipIcon.Info);
            }
        }
        private void RestoreFromTray()
        {
            ShowInTaskbar = true;
            Show();
            // The window is shown first and then set back to Normal, because a form restored while
            // hidden would stay invisible.
            WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }
        private bool ConfirmProtectedExit()
        {
            // Once exit has been approved, later close attempts pass without asking again.
            if (allowProtectedExit) { return true; }
            // While the dialog is already open, a second close attempt is refused instead of
            // opening another dialog.
            if (closeAuthorizationVisible) { return false; }
            closeAuthorizationVisible = true;
            try
            {
                using (CloseAuthorizationForm authorization = new CloseAuthorizationForm())
                {
                    return authorization.ShowDialog(this) == DialogResult.OK;
                }
            }
            finally
            {
                // The flag is cleared in finally, so an exception from the dialog does not block
                // every later close attempt.
                closeAuthorizationVisible = false;
            }
        }
        private void FormMain_ProtectedClosing(object sender, FormClosingEventArgs e)
        {
            // Windows shutdown, and Task Manager in standalone mode, skip every check. Sync is
            // stopped with the forced flag, and the close goes ahead.
            if (e.CloseReason == CloseReason.WindowsShutDown ||
                (e.CloseReason == CloseReason.TaskManagerClosing && !Program.IsEmbeddedMode))
            {
                StopSyncForExit(true);
                return;
            }
            // The host's close request is read once here. A zero handle means the host did not ask
            // for the close.
            IntPtr hostRequest = GetHostCloseRequest();
            // In embedded mode a close the host did not request is cancelled, the host's pending
            // close is cancelled, and the user is told to close from the host.
            if (Program.IsEmbeddedMode && hostRequest == IntPtr.Zero && !allowProtectedExit)
            {
                e.Cancel = true;
                CancelUnconfirmedHostClose();
                MessageBox.Show(this,
                    "Close both programs with Close App in BELVOZA Suit. SambaPOS cannot confirm a close request from the host right now.",
                    "Close not confirmed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (allowProtectedExit)
            {
                // After approval the close is allowed, and the host is told it succeeded if it
                // asked.
                if (hostRequest != IntPtr.Zero) { NotifyEmbeddedHostCloseResult(true, hostRequest); }
                return;
            }
            // Printing must be idle before the user or the host is asked to confirm.
            if (!EnsurePrintIdleForExit())
            {
                e.Cancel = true;
                NotifyEmbeddedHostCloseResult(false, hostRequest);
                return;
            }
            // The authorization dialog is shown only for closes the host did not request.
            if (hostRequest == IntPtr.Zero && !ConfirmProtectedExit())
            {
                e.Cancel = true;
                NotifyEmbeddedHostCloseResult(false, hostRequest);
                return;
            }
            // The host request is read again. If it changed while the checks ran, this close is
            // refused.
            if (hostRequest != IntPtr.Zero && GetHostCloseRequest() != hostRequest)
            {
                e.Cancel = true;
                NotifyEmbeddedHostCloseResult(false, hostRequest);
                return;
            }
            // Idle is checked again because timers keep running while the dialog is open and may
            // queue new print work. Sync must stop cleanly before the close is allowed.
            if (!EnsurePrintIdleForExit() || !StopSyncForExit(false))
            {
                e.Cancel = true;
                NotifyEmbeddedHostCloseResult(false, hostRequest);
                return;
            }
            if (hostRequest != IntPtr.Zero) { MarkEmbeddedHostCloseApproved(hostRequest); }
            NotifyEmbeddedHostCloseResult(true, hostRequest);
            // Set last, so only a close that passed every check lets later closing events through
            // without checks.
            allowProtectedExit = true;
        }
    }
}
