namespace SambaPOSExt
{
    partial class FormMain
    {
        /// <summary>
        /// Releases the components container, which also owns the timers, tooltip, tray icon and
        /// tray menu created in code.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Creates the controls of the main window. Handlers that the FormMain pieces wire in code
        /// (RunWorkerCompleted, FormClosing, the tray Resize handler, the buttons and timers built
        /// in code) are not wired here.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.downloadOrdersToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.uploadToSambaPOSToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem4 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.listViewOrders = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.label1 = new System.Windows.Forms.Label();
            this.textBoxDate = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.textBoxCustomer = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.textBoxPhone = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.textBoxAddress = new System.Windows.Forms.TextBox();
            this.listViewDish = new System.Windows.Forms.ListView();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader7 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader8 = new System.Windows.Forms.ColumnHeader();
            this.buttonSyncThis = new System.Windows.Forms.Button();
            this.buttonSyncSelected = new System.Windows.Forms.Button();
            this.buttonExit = new System.Windows.Forms.Button();
            this.label5 = new System.Windows.Forms.Label();
            this.textBoxItem = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.textBoxQuantity = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.textBoxTotal = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.textBoxNote = new System.Windows.Forms.TextBox();
            this.label9 = new System.Windows.Forms.Label();
            this.textBoxOrderType = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.textBoxPayment = new System.Windows.Forms.TextBox();
            this.label11 = new System.Windows.Forms.Label();
            this.textBoxDiscount = new System.Windows.Forms.TextBox();
            this.label12 = new System.Windows.Forms.Label();
            this.textBoxDelivery = new System.Windows.Forms.TextBox();
            this.label13 = new System.Windows.Forms.Label();
            this.textBoxMenuName = new System.Windows.Forms.TextBox();
            this.buttonSyncProduct = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.label14 = new System.Windows.Forms.Label();
            this.textBoxLog = new System.Windows.Forms.TextBox();
            this.listView1 = new System.Windows.Forms.ListView();
            this.columnHeader9 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader10 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader11 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader12 = new System.Windows.Forms.ColumnHeader();
            this.label15 = new System.Windows.Forms.Label();
            this.checkBoxAutoPrint1 = new System.Windows.Forms.CheckBox();
            this.label17 = new System.Windows.Forms.Label();
            this.comboBoxPrinter1 = new System.Windows.Forms.ComboBox();
            this.label16 = new System.Windows.Forms.Label();
            this.textBoxPrint1 = new System.Windows.Forms.TextBox();
            this.checkBoxAutoPrint2 = new System.Windows.Forms.CheckBox();
            this.label18 = new System.Windows.Forms.Label();
            this.comboBoxPrinter2 = new System.Windows.Forms.ComboBox();
            this.textBoxPrint2 = new System.Windows.Forms.TextBox();
            this.checkBoxAutoPrint3 = new System.Windows.Forms.CheckBox();
            this.label19 = new System.Windows.Forms.Label();
            this.comboBoxPrinter3 = new System.Windows.Forms.ComboBox();
            this.label20 = new System.Windows.Forms.Label();
            this.textBoxPrint3 = new System.Windows.Forms.TextBox();
            this.checkBoxPrinntTable = new System.Windows.Forms.CheckBox();
            this.label21 = new System.Windows.Forms.Label();
            this.label23 = new System.Windows.Forms.Label();
            this.comboBoxPickupPrepringTime = new System.Windows.Forms.ComboBox();
            this.label22 = new System.Windows.Forms.Label();
            this.label24 = new System.Windows.Forms.Label();
            this.comboBoxDeliveryPrepringTime = new System.Windows.Forms.ComboBox();
            this.label25 = new System.Windows.Forms.Label();
            this.label26 = new System.Windows.Forms.Label();
            this.comboBoxMaxQueue = new System.Windows.Forms.ComboBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.label28 = new System.Windows.Forms.Label();
            this.comboBoxMergeDuration = new System.Windows.Forms.ComboBox();
            this.label27 = new System.Windows.Forms.Label();
            this.checkBoxMergeActivate = new System.Windows.Forms.CheckBox();
            this.checkBoxDisableMerge = new System.Windows.Forms.CheckBox();
            this.buttonManualMerge = new System.Windows.Forms.Button();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.timerMerge = new System.Windows.Forms.Timer(this.components);
            this.timerLicense = new System.Windows.Forms.Timer(this.components);
            this.timerHelper = new System.Windows.Forms.Timer(this.components);
            this.BWProcess = new System.ComponentModel.BackgroundWorker();
            this.BWCloudDownload = new System.ComponentModel.BackgroundWorker();
            this.menuStrip1.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            //
            // menuStrip1
            //
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(1020, 24);
            this.menuStrip1.TabIndex = 0;
            this.menuStrip1.Text = "menuStrip1";
            //
            // fileToolStripMenuItem
            //
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.downloadOrdersToolStripMenuItem,
            this.toolStripMenuItem1,
            this.uploadToSambaPOSToolStripMenuItem,
            this.toolStripMenuItem2,
            this.toolStripMenuItem3,
            this.toolStripMenuItem4,
            this.toolStripSeparator1,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "&File";
            this.fileToolStripMenuItem.Click += new System.EventHandler(this.fileToolStripMenuItem_Click);
            //
            // downloadOrdersToolStripMenuItem
            //
            this.downloadOrdersToolStripMenuItem.Name = "downloadOrdersToolStripMenuItem";
            this.downloadOrdersToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.downloadOrdersToolStripMenuItem.Text = "&Download Orders";
            this.downloadOrdersToolStripMenuItem.Click += new System.EventHandler(this.downloadOrdersToolStripMenuItem_Click);
            //
            // toolStripMenuItem1
            //
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(177, 6);
            //
            // uploadToSambaPOSToolStripMenuItem
            //
            this.uploadToSambaPOSToolStripMenuItem.Name = "uploadToSambaPOSToolStripMenuItem";
            this.uploadToSambaPOSToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.uploadToSambaPOSToolStripMenuItem.Text = "&Settings";
            this.uploadToSambaPOSToolStripMenuItem.Click += new System.EventHandler(this.uploadToSambaPOSToolStripMenuItem_Click);
            //
            // toolStripMenuItem2
            //
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(177, 6);
            //
            // toolStripMenuItem3
            //
            this.toolStripMenuItem3.Name = "toolStripMenuItem3";
            this.toolStripMenuItem3.Size = new System.Drawing.Size(180, 22);
            this.toolStripMenuItem3.Text = "&Activate...";
            this.toolStripMenuItem3.Click += new System.EventHandler(this.toolStripMenuItem3_Click);
            //
            // toolStripMenuItem4
            //
            this.toolStripMenuItem4.Name = "toolStripMenuItem4";
            this.toolStripMenuItem4.Size = new System.Drawing.Size(180, 22);
            this.toolStripMenuItem4.Text = "Activation S&tatus";
            this.toolStripMenuItem4.Click += new System.EventHandler(this.toolStripMenuItem4_Click);
            //
            // toolStripSeparator1
            //
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(177, 6);
            //
            // exitToolStripMenuItem
            //
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.exitToolStripMenuItem.Text = "E&xit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            //
            // groupBox1
            //
            // The visible part is what ApplyReadableMainLayout and LayoutOrderCard arrange: the
            // orders list, date/customer/phone/address, the dish list, and the process and exit
            // buttons. The older detail, printer, time and auto-sync controls stay created but
            // hidden; printer setup and the times live in the setup windows.
            this.groupBox1.Controls.Add(this.listViewOrders);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.textBoxDate);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.textBoxCustomer);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.textBoxPhone);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.textBoxAddress);
            this.groupBox1.Controls.Add(this.listViewDish);
            this.groupBox1.Controls.Add(this.buttonSyncThis);
            this.groupBox1.Controls.Add(this.buttonSyncSelected);
            this.groupBox1.Controls.Add(this.buttonExit);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Controls.Add(this.textBoxItem);
            this.groupBox1.Controls.Add(this.label8);
            this.groupBox1.Controls.Add(this.textBoxQuantity);
            this.groupBox1.Controls.Add(this.label7);
            this.groupBox1.Controls.Add(this.textBoxTotal);
            this.groupBox1.Controls.Add(this.label6);
            this.groupBox1.Controls.Add(this.textBoxNote);
            this.groupBox1.Controls.Add(this.label9);
            this.groupBox1.Controls.Add(this.textBoxOrderType);
            this.groupBox1.Controls.Add(this.label10);
            this.groupBox1.Controls.Add(this.textBoxPayment);
            this.groupBox1.Controls.Add(this.label11);
            this.groupBox1.Controls.Add(this.textBoxDiscount);
            this.groupBox1.Controls.Add(this.label12);
            this.groupBox1.Controls.Add(this.textBoxDelivery);
            this.groupBox1.Controls.Add(this.label14);
            this.groupBox1.Controls.Add(this.textBoxLog);
            this.groupBox1.Controls.Add(this.listView1);
            this.groupBox1.Controls.Add(this.label15);
            this.groupBox1.Controls.Add(this.checkBoxAutoPrint1);
            this.groupBox1.Controls.Add(this.label17);
            this.groupBox1.Controls.Add(this.comboBoxPrinter1);
            this.groupBox1.Controls.Add(this.label16);
            this.groupBox1.Controls.Add(this.textBoxPrint1);
            this.groupBox1.Controls.Add(this.checkBoxAutoPrint2);
            this.groupBox1.Controls.Add(this.label18);
            this.groupBox1.Controls.Add(this.comboBoxPrinter2);
            this.groupBox1.Controls.Add(this.textBoxPrint2);
            this.groupBox1.Controls.Add(this.checkBoxAutoPrint3);
            this.groupBox1.Controls.Add(this.label19);
            this.groupBox1.Controls.Add(this.comboBoxPrinter3);
            this.groupBox1.Controls.Add(this.label20);
            this.groupBox1.Controls.Add(this.textBoxPrint3);
            this.groupBox1.Controls.Add(this.checkBoxPrinntTable);
            this.groupBox1.Controls.Add(this.label21);
            this.groupBox1.Controls.Add(this.label23);
            this.groupBox1.Controls.Add(this.comboBoxPickupPrepringTime);
            this.groupBox1.Controls.Add(this.label22);
            this.groupBox1.Controls.Add(this.label24);
            this.groupBox1.Controls.Add(this.comboBoxDeliveryPrepringTime);
            this.groupBox1.Controls.Add(this.label25);
            this.groupBox1.Controls.Add(this.label26);
            this.groupBox1.Controls.Add(this.comboBoxMaxQueue);
            this.groupBox1.Location = new System.Drawing.Point(12, 32);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(510, 648);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "BrideZa Orders";
            this.groupBox1.Enter += new System.EventHandler(this.groupBox1_Enter);
            //
            // listViewOrders
            //
            this.listViewOrders.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4});
            this.listViewOrders.FullRowSelect = true;
            this.listViewOrders.GridLines = true;
            this.listViewOrders.HideSelection = false;
            this.listViewOrders.Location = new System.Drawing.Point(15, 25);
            this.listViewOrders.Name = "listViewOrders";
            this.listViewOrders.Size = new System.Drawing.Size(480, 170);
            this.listViewOrders.TabIndex = 0;
            this.listViewOrders.UseCompatibleStateImageBehavior = false;
            this.listViewOrders.View = System.Windows.Forms.View.Details;
            this.listViewOrders.SelectedIndexChanged += new System.EventHandler(this.listView1_SelectedIndexChanged);
            //
            // columnHeader1
            //
            this.columnHeader1.Text = "Order ID";
            this.columnHeader1.Width = 110;
            //
            // columnHeader2
            //
            this.columnHeader2.Text = "Date";
            this.columnHeader2.Width = 115;
            //
            // columnHeader3
            //
            this.columnHeader3.Text = "Customer";
            this.columnHeader3.Width = 120;
            //
            // columnHeader4
            //
            this.columnHeader4.Text = "Item / Status";
            this.columnHeader4.Width = 130;
            //
            // label1
            //
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(15, 203);
            this.label1.Name = "label1";
            this.label1.Text = "Date";
            this.label1.Click += new System.EventHandler(this.label1_Click);
            //
            // textBoxDate
            //
            this.textBoxDate.Location = new System.Drawing.Point(15, 222);
            this.textBoxDate.Name = "textBoxDate";
            this.textBoxDate.ReadOnly = true;
            this.textBoxDate.Size = new System.Drawing.Size(150, 20);
            this.textBoxDate.TabIndex = 1;
            //
            // label2
            //
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(175, 203);
            this.label2.Name = "label2";
            this.label2.Text = "Customer";
            this.label2.Click += new System.EventHandler(this.label2_Click);
            //
            // textBoxCustomer
            //
            this.textBoxCustomer.Location = new System.Drawing.Point(175, 222);
            this.textBoxCustomer.Name = "textBoxCustomer";
            this.textBoxCustomer.ReadOnly = true;
            this.textBoxCustomer.Size = new System.Drawing.Size(150, 20);
            this.textBoxCustomer.TabIndex = 2;
            //
            // label3
            //
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(335, 203);
            this.label3.Name = "label3";
            this.label3.Text = "Phone";
            this.label3.Click += new System.EventHandler(this.label3_Click);
            //
            // textBoxPhone
            //
            this.textBoxPhone.Location = new System.Drawing.Point(335, 222);
            this.textBoxPhone.Name = "textBoxPhone";
            this.textBoxPhone.ReadOnly = true;
            this.textBoxPhone.Size = new System.Drawing.Size(160, 20);
            this.textBoxPhone.TabIndex = 3;
            //
            // label4
            //
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(15, 256);
            this.label4.Name = "label4";
            this.label4.Text = "Address";
            this.label4.Click += new System.EventHandler(this.label4_Click);
            //
            // textBoxAddress
            //
            this.textBoxAddress.Location = new System.Drawing.Point(75, 253);
            this.textBoxAddress.Name = "textBoxAddress";
            this.textBoxAddress.ReadOnly = true;
            this.textBoxAddress.Size = new System.Drawing.Size(420, 20);
            this.textBoxAddress.TabIndex = 4;
            //
            // listViewDish
            //
            this.listViewDish.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader5,
            this.columnHeader6,
            this.columnHeader7,
            this.columnHeader8});
            this.listViewDish.FullRowSelect = true;
            this.listViewDish.GridLines = true;
            this.listViewDish.HideSelection = false;
            this.listViewDish.Location = new System.Drawing.Point(15, 285);
            this.listViewDish.Name = "listViewDish";
            this.listViewDish.Size = new System.Drawing.Size(480, 270);
            this.listViewDish.TabIndex = 5;
            this.listViewDish.UseCompatibleStateImageBehavior = false;
            this.listViewDish.View = System.Windows.Forms.View.Details;
            //
            // columnHeader5
            //
            this.columnHeader5.Text = "Item";
            this.columnHeader5.Width = 200;
            //
            // columnHeader6
            //
            this.columnHeader6.Text = "Qty";
            this.columnHeader6.Width = 50;
            //
            // columnHeader7
            //
            this.columnHeader7.Text = "Price";
            this.columnHeader7.Width = 70;
            //
            // columnHeader8
            //
            this.columnHeader8.Text = "Options";
            this.columnHeader8.Width = 155;
            //
            // buttonSyncThis
            //
            this.buttonSyncThis.Location = new System.Drawing.Point(15, 585);
            this.buttonSyncThis.Name = "buttonSyncThis";
            this.buttonSyncThis.Size = new System.Drawing.Size(160, 40);
            this.buttonSyncThis.TabIndex = 6;
            this.buttonSyncThis.Text = "Process This Order";
            this.buttonSyncThis.UseVisualStyleBackColor = true;
            this.buttonSyncThis.Click += new System.EventHandler(this.button1_Click);
            //
            // buttonSyncSelected
            //
            this.buttonSyncSelected.Location = new System.Drawing.Point(180, 585);
            this.buttonSyncSelected.Name = "buttonSyncSelected";
            this.buttonSyncSelected.Size = new System.Drawing.Size(150, 40);
            this.buttonSyncSelected.TabIndex = 7;
            this.buttonSyncSelected.Text = "Process Selected";
            this.buttonSyncSelected.UseVisualStyleBackColor = true;
            this.buttonSyncSelected.Enabled = false;
            this.buttonSyncSelected.Click += new System.EventHandler(this.button2_Click);
            //
            // buttonExit
            //
            this.buttonExit.Location = new System.Drawing.Point(335, 585);
            this.buttonExit.Name = "buttonExit";
            this.buttonExit.Size = new System.Drawing.Size(160, 40);
            this.buttonExit.TabIndex = 8;
            this.buttonExit.Text = "Exit";
            this.buttonExit.UseVisualStyleBackColor = true;
            this.buttonExit.Click += new System.EventHandler(this.buttonExit_Click);
            //
            // label5 / textBoxItem (first dish; hidden)
            //
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(15, 562);
            this.label5.Name = "label5";
            this.label5.Text = "Item";
            this.label5.Click += new System.EventHandler(this.label5_Click);
            this.textBoxItem.Location = new System.Drawing.Point(55, 559);
            this.textBoxItem.Name = "textBoxItem";
            this.textBoxItem.ReadOnly = true;
            this.textBoxItem.Size = new System.Drawing.Size(120, 20);
            //
            // label8 / textBoxQuantity (hidden)
            //
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(180, 562);
            this.label8.Name = "label8";
            this.label8.Text = "Qty";
            this.textBoxQuantity.Location = new System.Drawing.Point(210, 559);
            this.textBoxQuantity.Name = "textBoxQuantity";
            this.textBoxQuantity.ReadOnly = true;
            this.textBoxQuantity.Size = new System.Drawing.Size(40, 20);
            //
            // label7 / textBoxTotal (hidden)
            //
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(255, 562);
            this.label7.Name = "label7";
            this.label7.Text = "Total";
            this.textBoxTotal.Location = new System.Drawing.Point(295, 559);
            this.textBoxTotal.Name = "textBoxTotal";
            this.textBoxTotal.ReadOnly = true;
            this.textBoxTotal.Size = new System.Drawing.Size(60, 20);
            //
            // label6 / textBoxNote (hidden)
            //
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(360, 562);
            this.label6.Name = "label6";
            this.label6.Text = "Note";
            this.label6.Click += new System.EventHandler(this.label6_Click);
            this.textBoxNote.Location = new System.Drawing.Point(395, 559);
            this.textBoxNote.Name = "textBoxNote";
            this.textBoxNote.ReadOnly = true;
            this.textBoxNote.Size = new System.Drawing.Size(100, 20);
            //
            // label9 / textBoxOrderType (hidden)
            //
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(15, 633);
            this.label9.Name = "label9";
            this.label9.Text = "Order Type";
            this.textBoxOrderType.Location = new System.Drawing.Point(85, 630);
            this.textBoxOrderType.Name = "textBoxOrderType";
            this.textBoxOrderType.ReadOnly = true;
            this.textBoxOrderType.Size = new System.Drawing.Size(90, 20);
            //
            // label10 / textBoxPayment (hidden)
            //
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(15, 283);
            this.label10.Name = "label10";
            this.label10.Text = "Payment";
            this.label10.Visible = false;
            this.textBoxPayment.Location = new System.Drawing.Point(75, 280);
            this.textBoxPayment.Name = "textBoxPayment";
            this.textBoxPayment.ReadOnly = true;
            this.textBoxPayment.Size = new System.Drawing.Size(90, 20);
            this.textBoxPayment.Visible = false;
            //
            // label11 / textBoxDiscount (hidden)
            //
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(175, 283);
            this.label11.Name = "label11";
            this.label11.Text = "Discount";
            this.label11.Visible = false;
            this.textBoxDiscount.Location = new System.Drawing.Point(235, 280);
            this.textBoxDiscount.Name = "textBoxDiscount";
            this.textBoxDiscount.ReadOnly = true;
            this.textBoxDiscount.Size = new System.Drawing.Size(90, 20);
            this.textBoxDiscount.Visible = false;
            //
            // label12 / textBoxDelivery (hidden)
            //
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(335, 283);
            this.label12.Name = "label12";
            this.label12.Text = "Delivery";
            this.label12.Visible = false;
            this.textBoxDelivery.Location = new System.Drawing.Point(395, 280);
            this.textBoxDelivery.Name = "textBoxDelivery";
            this.textBoxDelivery.ReadOnly = true;
            this.textBoxDelivery.Size = new System.Drawing.Size(100, 20);
            this.textBoxDelivery.Visible = false;
            //
            // label13 / textBoxMenuName: group code for products created from website dishes;
            // with Sync Products and the auto-sync toggle beside the logo. The licence enables the
            // order buttons (Form1_Load).
            //
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(880, 420);
            this.label13.Name = "label13";
            this.label13.Text = "Menu Group";
            this.textBoxMenuName.Location = new System.Drawing.Point(880, 440);
            this.textBoxMenuName.Name = "textBoxMenuName";
            this.textBoxMenuName.Size = new System.Drawing.Size(120, 20);
            this.buttonSyncProduct.Location = new System.Drawing.Point(880, 470);
            this.buttonSyncProduct.Name = "buttonSyncProduct";
            this.buttonSyncProduct.Size = new System.Drawing.Size(120, 32);
            this.buttonSyncProduct.Text = "Sync Products";
            this.buttonSyncProduct.UseVisualStyleBackColor = true;
            this.buttonSyncProduct.Enabled = false;
            this.buttonSyncProduct.Click += new System.EventHandler(this.buttonSyncProduct_Click);
            this.button1.Location = new System.Drawing.Point(880, 510);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(120, 44);
            this.button1.Text = "Disable AutoSync";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Enabled = false;
            this.button1.Click += new System.EventHandler(this.button1_Click_1);
            //
            // label14 / textBoxLog (the code hides both)
            //
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(15, 357);
            this.label14.Name = "label14";
            this.label14.Text = "Log";
            this.textBoxLog.Location = new System.Drawing.Point(15, 375);
            this.textBoxLog.Multiline = true;
            this.textBoxLog.Name = "textBoxLog";
            this.textBoxLog.ReadOnly = true;
            this.textBoxLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxLog.Size = new System.Drawing.Size(480, 280);
            this.textBoxLog.TextChanged += new System.EventHandler(this.textBoxLog_TextChanged);
            //
            // listView1 (unused; hidden)
            //
            this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader9,
            this.columnHeader10,
            this.columnHeader11,
            this.columnHeader12});
            this.listView1.HideSelection = false;
            this.listView1.Location = new System.Drawing.Point(15, 375);
            this.listView1.Name = "listView1";
            this.listView1.Size = new System.Drawing.Size(480, 100);
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = System.Windows.Forms.View.Details;
            this.listView1.Visible = false;
            this.columnHeader9.Text = "Order";
            this.columnHeader10.Text = "Date";
            this.columnHeader11.Text = "Customer";
            this.columnHeader12.Text = "Status";
            //
            // Printer slots (printer setup is done in the PRINTER SETUP windows; hidden)
            //
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(15, 480);
            this.label15.Name = "label15";
            this.label15.Text = "Printers";
            this.label15.Visible = false;
            this.checkBoxAutoPrint1.AutoSize = true;
            this.checkBoxAutoPrint1.Location = new System.Drawing.Point(15, 500);
            this.checkBoxAutoPrint1.Name = "checkBoxAutoPrint1";
            this.checkBoxAutoPrint1.Text = "Auto Print";
            this.checkBoxAutoPrint1.UseVisualStyleBackColor = true;
            this.checkBoxAutoPrint1.Click += new System.EventHandler(this.checkBoxAutoPrint_Click);
            this.label17.AutoSize = true;
            this.label17.Location = new System.Drawing.Point(100, 502);
            this.label17.Name = "label17";
            this.label17.Text = "Printer 1";
            this.label17.Click += new System.EventHandler(this.label17_Click);
            this.comboBoxPrinter1.FormattingEnabled = true;
            this.comboBoxPrinter1.Location = new System.Drawing.Point(160, 499);
            this.comboBoxPrinter1.Name = "comboBoxPrinter1";
            this.comboBoxPrinter1.Size = new System.Drawing.Size(220, 21);
            this.comboBoxPrinter1.SelectedIndexChanged += new System.EventHandler(this.comboBoxPrinter_SelectedIndexChanged);
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(390, 502);
            this.label16.Name = "label16";
            this.label16.Text = "Copies";
            this.label16.Click += new System.EventHandler(this.label16_Click);
            this.textBoxPrint1.Location = new System.Drawing.Point(440, 499);
            this.textBoxPrint1.Name = "textBoxPrint1";
            this.textBoxPrint1.Size = new System.Drawing.Size(55, 20);
            this.textBoxPrint1.TextChanged += new System.EventHandler(this.textBoxPrint_TextChanged);
            this.checkBoxAutoPrint2.AutoSize = true;
            this.checkBoxAutoPrint2.Location = new System.Drawing.Point(15, 526);
            this.checkBoxAutoPrint2.Name = "checkBoxAutoPrint2";
            this.checkBoxAutoPrint2.Text = "Auto Print";
            this.checkBoxAutoPrint2.UseVisualStyleBackColor = true;
            this.checkBoxAutoPrint2.Click += new System.EventHandler(this.checkBoxAutoPrint2_Click);
            this.label18.AutoSize = true;
            this.label18.Location = new System.Drawing.Point(100, 528);
            this.label18.Name = "label18";
            this.label18.Text = "Printer 2";
            this.comboBoxPrinter2.FormattingEnabled = true;
            this.comboBoxPrinter2.Location = new System.Drawing.Point(160, 525);
            this.comboBoxPrinter2.Name = "comboBoxPrinter2";
            this.comboBoxPrinter2.Size = new System.Drawing.Size(220, 21);
            this.comboBoxPrinter2.SelectedIndexChanged += new System.EventHandler(this.comboBoxPrinter2_SelectedIndexChanged);
            this.textBoxPrint2.Location = new System.Drawing.Point(440, 525);
            this.textBoxPrint2.Name = "textBoxPrint2";
            this.textBoxPrint2.Size = new System.Drawing.Size(55, 20);
            this.textBoxPrint2.TextChanged += new System.EventHandler(this.textBoxPrint2_TextChanged);
            this.checkBoxAutoPrint3.AutoSize = true;
            this.checkBoxAutoPrint3.Location = new System.Drawing.Point(15, 552);
            this.checkBoxAutoPrint3.Name = "checkBoxAutoPrint3";
            this.checkBoxAutoPrint3.Text = "Auto Print";
            this.checkBoxAutoPrint3.UseVisualStyleBackColor = true;
            this.checkBoxAutoPrint3.Visible = false;
            this.checkBoxAutoPrint3.Click += new System.EventHandler(this.checkBoxAutoPrint3_Click);
            this.checkBoxAutoPrint3.CheckedChanged += new System.EventHandler(this.checkBoxAutoPrint3_CheckedChanged);
            this.label19.AutoSize = true;
            this.label19.Location = new System.Drawing.Point(100, 554);
            this.label19.Name = "label19";
            this.label19.Text = "Printer 3";
            this.label19.Visible = false;
            this.comboBoxPrinter3.FormattingEnabled = true;
            this.comboBoxPrinter3.Location = new System.Drawing.Point(160, 551);
            this.comboBoxPrinter3.Name = "comboBoxPrinter3";
            this.comboBoxPrinter3.Size = new System.Drawing.Size(220, 21);
            this.comboBoxPrinter3.Visible = false;
            this.comboBoxPrinter3.SelectedIndexChanged += new System.EventHandler(this.comboBoxPrinter3_SelectedIndexChanged);
            this.label20.AutoSize = true;
            this.label20.Location = new System.Drawing.Point(390, 554);
            this.label20.Name = "label20";
            this.label20.Text = "Copies";
            this.label20.Visible = false;
            this.textBoxPrint3.Location = new System.Drawing.Point(440, 551);
            this.textBoxPrint3.Name = "textBoxPrint3";
            this.textBoxPrint3.Size = new System.Drawing.Size(55, 20);
            this.textBoxPrint3.Visible = false;
            this.textBoxPrint3.TextChanged += new System.EventHandler(this.textBoxPrint3_TextChanged);
            this.checkBoxPrinntTable.AutoSize = true;
            this.checkBoxPrinntTable.Location = new System.Drawing.Point(15, 578);
            this.checkBoxPrinntTable.Name = "checkBoxPrinntTable";
            this.checkBoxPrinntTable.Text = "Disable Print on Table";
            this.checkBoxPrinntTable.UseVisualStyleBackColor = true;
            this.checkBoxPrinntTable.Visible = false;
            this.checkBoxPrinntTable.Click += new System.EventHandler(this.checkBoxPrinntTable_Click);
            //
            // Preparing times and download size (edited in Settings; hidden)
            //
            this.label21.AutoSize = true;
            this.label21.Location = new System.Drawing.Point(15, 600);
            this.label21.Name = "label21";
            this.label21.Text = "Preparing time";
            this.label21.Visible = false;
            this.label23.AutoSize = true;
            this.label23.Location = new System.Drawing.Point(15, 612);
            this.label23.Name = "label23";
            this.label23.Text = "Pickup";
            this.comboBoxPickupPrepringTime.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxPickupPrepringTime.Items.AddRange(FormSetting.PreparingTimeItems);
            this.comboBoxPickupPrepringTime.Location = new System.Drawing.Point(65, 609);
            this.comboBoxPickupPrepringTime.Name = "comboBoxPickupPrepringTime";
            this.comboBoxPickupPrepringTime.Size = new System.Drawing.Size(50, 21);
            this.comboBoxPickupPrepringTime.SelectedIndexChanged += new System.EventHandler(this.comboBoxPrepringTime_SelectedIndexChanged);
            this.label22.AutoSize = true;
            this.label22.Location = new System.Drawing.Point(120, 612);
            this.label22.Name = "label22";
            this.label22.Text = "min";
            this.label24.AutoSize = true;
            this.label24.Location = new System.Drawing.Point(160, 612);
            this.label24.Name = "label24";
            this.label24.Text = "Delivery";
            this.comboBoxDeliveryPrepringTime.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxDeliveryPrepringTime.Items.AddRange(FormSetting.PreparingTimeItems);
            this.comboBoxDeliveryPrepringTime.Location = new System.Drawing.Point(215, 609);
            this.comboBoxDeliveryPrepringTime.Name = "comboBoxDeliveryPrepringTime";
            this.comboBoxDeliveryPrepringTime.Size = new System.Drawing.Size(50, 21);
            this.comboBoxDeliveryPrepringTime.SelectedIndexChanged += new System.EventHandler(this.comboBoxDeliveryPrepringTime_SelectedIndexChanged);
            this.label25.AutoSize = true;
            this.label25.Location = new System.Drawing.Point(270, 612);
            this.label25.Name = "label25";
            this.label25.Text = "min";
            this.label26.AutoSize = true;
            this.label26.Location = new System.Drawing.Point(310, 612);
            this.label26.Name = "label26";
            this.label26.Text = "Max orders";
            this.comboBoxMaxQueue.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxMaxQueue.Items.AddRange(FormSetting.MaxProcessingItems);
            this.comboBoxMaxQueue.Location = new System.Drawing.Point(380, 609);
            this.comboBoxMaxQueue.Name = "comboBoxMaxQueue";
            this.comboBoxMaxQueue.Size = new System.Drawing.Size(55, 21);
            this.comboBoxMaxQueue.SelectedIndexChanged += new System.EventHandler(this.comboBoxMaxQueue_SelectedIndexChanged);
            //
            // groupBox2: the dine-in and tools card; its buttons are created in code. The older
            // merge controls below are kept hidden (ApplyMergeFunctionGate).
            //
            this.groupBox2.Controls.Add(this.label28);
            this.groupBox2.Controls.Add(this.comboBoxMergeDuration);
            this.groupBox2.Controls.Add(this.label27);
            this.groupBox2.Controls.Add(this.checkBoxMergeActivate);
            this.groupBox2.Controls.Add(this.checkBoxDisableMerge);
            this.groupBox2.Controls.Add(this.buttonManualMerge);
            this.groupBox2.Location = new System.Drawing.Point(536, 32);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(472, 372);
            this.groupBox2.TabIndex = 2;
            this.groupBox2.TabStop = false;
            //
            // label28 / comboBoxMergeDuration / label27
            //
            this.label28.AutoSize = true;
            this.label28.Location = new System.Drawing.Point(20, 365);
            this.label28.Name = "label28";
            this.label28.Text = "Merge every";
            this.label28.Visible = false;
            this.comboBoxMergeDuration.FormattingEnabled = true;
            this.comboBoxMergeDuration.Items.AddRange(new object[] {
            "5",
            "10",
            "15",
            "20",
            "30",
            "60"});
            this.comboBoxMergeDuration.Location = new System.Drawing.Point(100, 362);
            this.comboBoxMergeDuration.Name = "comboBoxMergeDuration";
            this.comboBoxMergeDuration.Size = new System.Drawing.Size(50, 21);
            this.comboBoxMergeDuration.Visible = false;
            this.comboBoxMergeDuration.Click += new System.EventHandler(this.comboBoxMergeDuration_Click);
            this.comboBoxMergeDuration.SelectedIndexChanged += new System.EventHandler(this.comboBoxMergeDuration_SelectedIndexChanged);
            this.comboBoxMergeDuration.TextChanged += new System.EventHandler(this.comboBoxMergeDuration_TextChanged);
            this.label27.AutoSize = true;
            this.label27.Location = new System.Drawing.Point(155, 365);
            this.label27.Name = "label27";
            this.label27.Text = "minutes";
            this.label27.Visible = false;
            //
            // checkBoxMergeActivate / checkBoxDisableMerge / buttonManualMerge
            //
            this.checkBoxMergeActivate.AutoSize = true;
            this.checkBoxMergeActivate.Location = new System.Drawing.Point(210, 364);
            this.checkBoxMergeActivate.Name = "checkBoxMergeActivate";
            this.checkBoxMergeActivate.Text = "Merge active";
            this.checkBoxMergeActivate.UseVisualStyleBackColor = true;
            this.checkBoxMergeActivate.Visible = false;
            this.checkBoxMergeActivate.Click += new System.EventHandler(this.checkBoxMergeActivate_Click);
            this.checkBoxDisableMerge.AutoSize = true;
            this.checkBoxDisableMerge.Location = new System.Drawing.Point(210, 364);
            this.checkBoxDisableMerge.Name = "checkBoxDisableMerge";
            this.checkBoxDisableMerge.Text = "Disable merge";
            this.checkBoxDisableMerge.UseVisualStyleBackColor = true;
            this.checkBoxDisableMerge.Visible = false;
            this.checkBoxDisableMerge.Click += new System.EventHandler(this.checkBoxDisableMerge_Click);
            this.buttonManualMerge.Enabled = false;
            this.buttonManualMerge.Location = new System.Drawing.Point(332, 360);
            this.buttonManualMerge.Name = "buttonManualMerge";
            this.buttonManualMerge.Size = new System.Drawing.Size(120, 26);
            this.buttonManualMerge.Text = "Merge Now";
            this.buttonManualMerge.UseVisualStyleBackColor = true;
            this.buttonManualMerge.Visible = false;
            this.buttonManualMerge.Click += new System.EventHandler(this.buttonManualMerge_Click);
            //
            // timer1 (the sync interval is set from Sync Duration at Load)
            //
            this.timer1.Interval = 30000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            //
            // timerMerge
            //
            this.timerMerge.Interval = 60000;
            this.timerMerge.Tick += new System.EventHandler(this.timerMerge_Tick);
            //
            // timerLicense
            //
            this.timerLicense.Interval = 60000;
            this.timerLicense.Tick += new System.EventHandler(this.timerLicense_Tick);
            //
            // timerHelper
            //
            this.timerHelper.Interval = 1000;
            this.timerHelper.Tick += new System.EventHandler(this.timerHelper_Tick);
            //
            // BWProcess
            //
            this.BWProcess.WorkerSupportsCancellation = true;
            this.BWProcess.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BWProcess_DoWork);
            //
            // BWCloudDownload (RunWorkerCompleted is wired in the constructor)
            //
            this.BWCloudDownload.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BWCloudDownload_DoWork);
            //
            // FormMain
            //
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(1020, 700);
            this.Controls.Add(this.label13);
            this.Controls.Add(this.textBoxMenuName);
            this.Controls.Add(this.buttonSyncProduct);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "FormMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Online Order Me";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.Shown += new System.EventHandler(this.FormMain_Shown);
            this.Resize += new System.EventHandler(this.FormMain_Resize);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
