using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using ValneNo.DorbevikScaleDataSetTableAdapters;

namespace ValneNo
{
    partial class MainForm
    {
        private IContainer components;

        private DorbevikScaleDataSet dorbevikScaleDataSet;
        private BindingSource dorbeVik_ViewPluBindingSource;
        private BindingSource dorbeVik_ViewKeyBindingSource;
        private BindingSource dorbeVik_LogsBindingSource1;
        private DORBEVIK_ViewPluTableAdapter dorbeVik_ViewPluTableAdapter;
        private DORBEVIK_ViewKeyTableAdapter dorbeVik_ViewKeyTableAdapter;
        private DORBEVIK_LogsTableAdapter dorbeVik_LogsTableAdapter1;
        private Timer CheckSQLConnection;
        private PrintDocument MyPrintDocument;

        private TabControl MainTabControl;
        private TabPage ScalesPage, ItemsPage, KeysPage, GroupsPage, ParametersPage, LogsPage;
        private TabPage KeyPage1, KeyPage2, KeyPage3;
        private Panel MessagesPanel;
        private ListView lstMessages;
        private ProgressBar TaskProgressBar;

        private DataGridView ScaleGridView, KeyItemGridView, ItemClassGridView, StoreGridView, SpecGridView, TextGridView;
        private DataGridViewTextBoxColumn IP, Status, Model, Port, PlusID, Store, DeviceNo, DeviceName, StorName, Mac;
        private DataGridViewCheckBoxColumn AutoSendItems, AutoGetInvoice;
        private DataGridViewTextBoxColumn KeyClassCode, KeyPluNo, KeyNo, PageNo;
        private DataGridViewTextBoxColumn KeyItemClassCode, KeyItemPluNo, KeyItemCode, KeyItemPluName;
        private DataGridViewTextBoxColumn ClassCode, ClassName, Descriptions, StoreCode, StoreName, StoreDes;
        private DataGridViewTextBoxColumn SpecName, SpecValue, SpecIP, SpecNo, TextCaption, TextValue, TextIP;
        private DataGridViewTextBoxColumn LogID, LogDateTime, LogIdentify, LogDeviceNo, LogPLUName, LogUnitPrice,
            LogAmount, LogTotalPrice, LogSID, LogTax, LogUnit;

        private Button btnChangeScale, btnSendFile, btnUserPlus, btnGetPLUScale, btnSavelPlu, btnEditPlu, btnAddPLu;
        private Button GetHotkeys, btnSaveKeyAssign, btnExportExcelKey, btnSaveGroup, btnSaveStore, GetSpec, GetText;
        private Button btnRefreshLog, btnRefreshLogFilter, LogsFilter, btnPrintLogs, btnExportInvoiceToExcel;
        private Label LabelPLUCount, ShowTotalCount, ShowTotalQuantity, ShowTotalWeight, ShowTotalPrice, DetailOfLogFilter;
        private TextBox txtBarcode;
        private ComboBox GroupList;

        /// <summary>
        /// Builds the window: one tab per task (scales, products, hot keys, groups and stores,
        /// parameters and texts, sales log), the message list and the progress bar below.
        /// ScaleGridView is unbound: its rows are added with the column values in the declared order.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();

            // Data
            dorbevikScaleDataSet = new DorbevikScaleDataSet();
            dorbeVik_ViewPluBindingSource = new BindingSource(components) { DataSource = dorbevikScaleDataSet, DataMember = "DORBEVIK_ViewPlu" };
            dorbeVik_ViewKeyBindingSource = new BindingSource(components) { DataSource = dorbevikScaleDataSet, DataMember = "DORBEVIK_ViewKey" };
            dorbeVik_LogsBindingSource1 = new BindingSource(components) { DataSource = dorbevikScaleDataSet, DataMember = "DORBEVIK_Logs" };
            dorbeVik_ViewPluTableAdapter = new DORBEVIK_ViewPluTableAdapter();
            dorbeVik_ViewKeyTableAdapter = new DORBEVIK_ViewKeyTableAdapter();
            dorbeVik_LogsTableAdapter1 = new DORBEVIK_LogsTableAdapter();
            CheckSQLConnection = new Timer(components) { Interval = 60000 };
            CheckSQLConnection.Tick += CheckSQLConnection_Tick;
            MyPrintDocument = new PrintDocument();

            // Scales
            IP = Column<DataGridViewTextBoxColumn>("IP", "آی پی");
            Status = Column<DataGridViewTextBoxColumn>("Status", "وضعیت");
            Model = Column<DataGridViewTextBoxColumn>("Model", "مدل");
            Port = Column<DataGridViewTextBoxColumn>("Port", "پورت");
            Port.ValueType = typeof(int);
            Group = Column<DataGridViewTextBoxColumn>("Group", "گروه");
            PlusID = Column<DataGridViewTextBoxColumn>("PlusID", "شناسه PLUS");
            AutoSendItems = Column<DataGridViewCheckBoxColumn>("AutoSendItems", "ارسال خودکار کالا");
            AutoGetInvoice = Column<DataGridViewCheckBoxColumn>("AutoGetInvoice", "دریافت خودکار فاکتور");
            Store = Column<DataGridViewTextBoxColumn>("Store", "شعبه");
            DeviceNo = Column<DataGridViewTextBoxColumn>("DeviceNo", "شماره ترازو");
            DeviceNo.ValueType = typeof(int);
            DeviceName = Column<DataGridViewTextBoxColumn>("DeviceName", "نام دستگاه");
            StorName = Column<DataGridViewTextBoxColumn>("StorName", "نام فروشگاه");
            Mac = Column<DataGridViewTextBoxColumn>("Mac", "مک");
            // Every loop over ScaleGridView reads every row, so it has no new-row placeholder.
            ScaleGridView = Grid("ScaleGridView", false, IP, Status, Model, Port, Group, PlusID, AutoSendItems,
                AutoGetInvoice, Store, DeviceNo, DeviceName, StorName, Mac);
            ScaleGridView.ReadOnly = true;
            ScaleGridView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            ScaleGridView.MultiSelect = false;
            ScaleGridView.CellMouseClick += ScaleGridView_CellMouseClick;
            btnChangeScale = NewButton("btnChangeScale", "ویرایش ترازو", btnChangeScale_Click);
            btnSendFile = NewButton("btnSendFile", "ارسال فایل به ترازو", btnSendFile_Click);
            btnUserPlus = NewButton("btnUserPlus", "کاربر ترازو", btnUserPlus_Click);
            ScalesPage = Page("ScalesPage", "ترازوها", ScaleGridView, Bar(btnChangeScale, btnSendFile, btnUserPlus));

            // Products: the columns keep MainForm.SaveAndExport.cs's order, which ItemGridView_ColumnHeaderMouseClick reads by index.
            ItemClassCode = Column<DataGridViewTextBoxColumn>("ItemClassCode", "گروه", "ItemClassCode");
            DeleteFlag = FlagColumn("DeleteFlag", "حذف");
            PluNo = Column<DataGridViewTextBoxColumn>("PluNo", "شماره کالا", "PluNo");
            ItemCode = Column<DataGridViewTextBoxColumn>("ItemCode", "کد کالا", "ItemCode");
            IndexBarcode = Column<DataGridViewTextBoxColumn>("IndexBarcode", "بارکد", "IndexBarcode");
            PluName = Column<DataGridViewTextBoxColumn>("PluName", "نام کالا", "PluName");
            PluUnit = Column<DataGridViewTextBoxColumn>("PluUnit", "واحد", "PluUnit");
            UnitPrice = Column<DataGridViewTextBoxColumn>("UnitPrice", "قیمت واحد", "UnitPrice");
            PrintFormat = Column<DataGridViewTextBoxColumn>("PrintFormat", "فرمت چاپ", "PrintFormat");
            BarFormat = Column<DataGridViewTextBoxColumn>("BarFormat", "فرمت بارکد", "BarFormat");
            BarFlags = Column<DataGridViewTextBoxColumn>("BarFlags", "فلگ بارکد", "BarFlags");
            PluCost = Column<DataGridViewTextBoxColumn>("PluCost", "قیمت تمام شده", "PluCost");
            ShelfDate = Column<DataGridViewTextBoxColumn>("ShelfDate", "مدت اعتبار", "ShelfDate");
            ShelfDatePrint = FlagColumn("ShelfDatePrint", "چاپ تاریخ اعتبار");
            SaleDatePrint = FlagColumn("SaleDatePrint", "چاپ تاریخ فروش");
            SaleTimePrint = FlagColumn("SaleTimePrint", "چاپ ساعت فروش");
            OnlyTare = FlagColumn("OnlyTare", "فقط تار");
            Tare = Column<DataGridViewTextBoxColumn>("Tare", "تار", "Tare");
            TaxRate = Column<DataGridViewTextBoxColumn>("TaxRate", "مالیات", "TaxRate");
            Text1 = Column<DataGridViewTextBoxColumn>("Text1", "متن 1", "Text1");
            Text2 = Column<DataGridViewTextBoxColumn>("Text2", "متن 2", "Text2");
            Text3 = Column<DataGridViewTextBoxColumn>("Text3", "متن 3", "Text3");
            Text4 = Column<DataGridViewTextBoxColumn>("Text4", "متن 4", "Text4");
            Text5 = Column<DataGridViewTextBoxColumn>("Text5", "متن 5", "Text5");
            Text6 = Column<DataGridViewTextBoxColumn>("Text6", "متن 6", "Text6");
            Text7 = Column<DataGridViewTextBoxColumn>("Text7", "متن 7", "Text7");
            // SavePlus and SavePlusHyper read every row: no placeholder row (btnAddPLu adds products).
            ItemGridView = Grid("ItemGridView", false, ItemClassCode, DeleteFlag, PluNo, ItemCode, IndexBarcode, PluName,
                PluUnit, UnitPrice, PrintFormat, BarFormat, BarFlags, PluCost, ShelfDate, ShelfDatePrint, SaleDatePrint,
                SaleTimePrint, OnlyTare, Tare, TaxRate, Text1, Text2, Text3, Text4, Text5, Text6, Text7);
            ItemGridView.DataSource = dorbeVik_ViewPluBindingSource;
            ItemGridView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            ItemGridView.MultiSelect = false;
            ItemGridView.ColumnHeaderMouseClick += ItemGridView_ColumnHeaderMouseClick;
            btnGetPLUScale = NewButton("btnGetPLUScale", "دریافت کالا از ترازو", btnGetPLUScale_Click);
            btnSavelPlu = NewButton("btnSavelPlu", "ذخیره کالاها", btnSavelPlu_Click);
            btnEditPlu = NewButton("btnEditPlu", "ویرایش کالا", btnEditPlu_Click);
            btnAddPLu = NewButton("btnAddPLu", "افزودن کالا", btnAddPLu_Click);
            LabelPLUCount = NewLabel("LabelPLUCount", "تعداد کالا: 0");
            ItemsPage = Page("ItemsPage", "کالاها", ItemGridView, Bar(btnGetPLUScale, btnSavelPlu, btnEditPlu, btnAddPLu, LabelPLUCount));

            // Hot keys: the three pages share the key binding source; KeyTabControl_Selected filters it by page.
            KeyClassCode = Column<DataGridViewTextBoxColumn>("KeyClassCode", "گروه", "ItemClassCode");
            KeyPluNo = Column<DataGridViewTextBoxColumn>("KeyPluNo", "شماره کالا", "PluNo");
            KeyNo = Column<DataGridViewTextBoxColumn>("KeyNo", "شماره کلید", "KeyNo");
            PageNo = Column<DataGridViewTextBoxColumn>("PageNo", "شماره صفحه", "PageNo");
            // SaveHotKey skips KeyGridView1's last row, the placeholder for new key assignments.
            KeyGridView1 = Grid("KeyGridView1", true, KeyClassCode, KeyPluNo, KeyNo, PageNo);
            KeyGridView2 = Grid("KeyGridView2", false, KeyColumns());
            KeyGridView3 = Grid("KeyGridView3", false, KeyColumns());
            KeyGridView1.DataSource = dorbeVik_ViewKeyBindingSource;
            KeyGridView2.DataSource = dorbeVik_ViewKeyBindingSource;
            KeyGridView3.DataSource = dorbeVik_ViewKeyBindingSource;
            KeyPage1 = Page("KeyPage1", "صفحه 1", KeyGridView1);
            KeyPage2 = Page("KeyPage2", "صفحه 2", KeyGridView2);
            KeyPage3 = Page("KeyPage3", "صفحه 3", KeyGridView3);
            KeyTabControl = new TabControl { Name = "KeyTabControl", Dock = DockStyle.Fill, RightToLeftLayout = true };
            KeyTabControl.TabPages.AddRange(new[] { KeyPage1, KeyPage2, KeyPage3 });
            KeyTabControl.Selected += KeyTabControl_Selected;
            KeyItemClassCode = Column<DataGridViewTextBoxColumn>("KeyItemClassCode", "گروه", "ItemClassCode");
            KeyItemPluNo = Column<DataGridViewTextBoxColumn>("KeyItemPluNo", "شماره کالا", "PluNo");
            KeyItemCode = Column<DataGridViewTextBoxColumn>("KeyItemCode", "کد کالا", "ItemCode");
            KeyItemPluName = Column<DataGridViewTextBoxColumn>("KeyItemPluName", "نام کالا", "PluName");
            KeyItemGridView = Grid("KeyItemGridView", false, KeyItemClassCode, KeyItemPluNo, KeyItemCode, KeyItemPluName);
            KeyItemGridView.DataSource = dorbeVik_ViewPluBindingSource;
            KeyItemGridView.ReadOnly = true;
            KeyItemGridView.Dock = DockStyle.Left;
            KeyItemGridView.Width = 430;
            KeyItemGridView.ColumnHeaderMouseClick += KeyItemGridView_ColumnHeaderMouseClick;
            // Entry 0 stands for all groups; the start adds the group codes after it.
            GroupList = new ComboBox { Name = "GroupList", DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
            GroupList.Items.Add("همه");
            GroupList.SelectedIndex = 0;
            GroupList.SelectedIndexChanged += GroupList_SelectedIndexChanged;
            GetHotkeys = NewButton("GetHotkeys", "دریافت کلید سریع از ترازو", GetHotkeys_Click);
            btnSaveKeyAssign = NewButton("btnSaveKeyAssign", "ذخیره کلیدهای سریع", btnSaveKeyAssign_Click);
            btnExportExcelKey = NewButton("btnExportExcelKey", "خروجی اکسل", btnExportExcelKey_Click);
            KeysPage = Page("KeysPage", "کلیدهای سریع", KeyTabControl, KeyItemGridView,
                Bar(GetHotkeys, btnSaveKeyAssign, btnExportExcelKey, NewLabel("GroupListLabel", "گروه:"), GroupList));

            // Groups and stores: SaveGroup and SaveStore skip the last row, the placeholder for new entries.
            ClassCode = Column<DataGridViewTextBoxColumn>("ClassCode", "شماره گروه");
            ClassName = Column<DataGridViewTextBoxColumn>("ClassName", "نام گروه");
            Descriptions = Column<DataGridViewTextBoxColumn>("Descriptions", "توضیحات");
            ItemClassGridView = Grid("ItemClassGridView", true, ClassCode, ClassName, Descriptions);
            StoreCode = Column<DataGridViewTextBoxColumn>("StoreCode", "شماره شعبه");
            StoreName = Column<DataGridViewTextBoxColumn>("StoreName", "نام شعبه");
            StoreDes = Column<DataGridViewTextBoxColumn>("StoreDes", "توضیحات");
            StoreGridView = Grid("StoreGridView", true, StoreCode, StoreName, StoreDes);
            StoreGridView.Dock = DockStyle.Bottom;
            StoreGridView.Height = 220;
            btnSaveGroup = NewButton("btnSaveGroup", "ذخیره گروه ها", btnSaveGroup_Click);
            btnSaveStore = NewButton("btnSaveStore", "ذخیره شعب", btnSaveStore_Click);
            GroupsPage = Page("GroupsPage", "گروه ها و شعب", ItemClassGridView, StoreGridView, Bar(btnSaveGroup, btnSaveStore));

            // Parameters and texts, filled by the Get* handlers with Rows.Add.
            SpecName = Column<DataGridViewTextBoxColumn>("SpecName", "پارامتر");
            SpecValue = Column<DataGridViewTextBoxColumn>("SpecValue", "مقدار");
            SpecIP = Column<DataGridViewTextBoxColumn>("SpecIP", "آی پی");
            SpecNo = Column<DataGridViewTextBoxColumn>("SpecNo", "شماره");
            SpecGridView = Grid("SpecGridView", false, SpecName, SpecValue, SpecIP, SpecNo);
            TextCaption = Column<DataGridViewTextBoxColumn>("TextCaption", "عنوان");
            TextValue = Column<DataGridViewTextBoxColumn>("TextValue", "مقدار");
            TextIP = Column<DataGridViewTextBoxColumn>("TextIP", "آی پی");
            TextGridView = Grid("TextGridView", false, TextCaption, TextValue, TextIP);
            TextGridView.Dock = DockStyle.Left;
            TextGridView.Width = 520;
            GetSpec = NewButton("GetSpec", "دریافت پارامترها", GetSpec_Click);
            GetText = NewButton("GetText", "دریافت متن ها", GetText_Click);
            ParametersPage = Page("ParametersPage", "پارامترها و متن ها", SpecGridView, TextGridView, Bar(GetSpec, GetText));

            // Sales log: the totals read every row, so the grid has no placeholder row.
            LogID = Column<DataGridViewTextBoxColumn>("LogID", "ردیف", "ID");
            LogDateTime = Column<DataGridViewTextBoxColumn>("LogDateTime", "زمان", "DateTime");
            LogIdentify = Column<DataGridViewTextBoxColumn>("LogIdentify", "آی پی", "Identify");
            LogDeviceNo = Column<DataGridViewTextBoxColumn>("LogDeviceNo", "شماره ترازو", "DeviceNo");
            LogPLUName = Column<DataGridViewTextBoxColumn>("LogPLUName", "نام کالا", "PLUName");
            LogUnitPrice = Column<DataGridViewTextBoxColumn>("LogUnitPrice", "قیمت واحد", "UnitPrice");
            LogAmount = Column<DataGridViewTextBoxColumn>("LogAmount", "مقدار", "Amount");
            LogTotalPrice = Column<DataGridViewTextBoxColumn>("LogTotalPrice", "قیمت کل", "TotalPrice");
            LogSID = Column<DataGridViewTextBoxColumn>("LogSID", "شماره فاکتور", "SID");
            LogTax = Column<DataGridViewTextBoxColumn>("LogTax", "مالیات", "Tax");
            LogUnit = Column<DataGridViewTextBoxColumn>("LogUnit", "واحد", "Unit");
            LogsGridView = Grid("LogsGridView", false, LogID, LogDateTime, LogIdentify, LogDeviceNo, LogPLUName,
                LogUnitPrice, LogAmount, LogTotalPrice, LogSID, LogTax, LogUnit);
            LogsGridView.DataSource = dorbeVik_LogsBindingSource1;
            LogsGridView.ReadOnly = true;
            LogDateTime.DefaultCellStyle.Format = "yyyy-MM-dd HH:mm:ss";
            btnRefreshLog = NewButton("btnRefreshLog", "نمایش همه", btnRefreshLog_Click);
            btnRefreshLogFilter = NewButton("btnRefreshLogFilter", "بروزرسانی با فیلتر", btnRefreshLogFilter_Click);
            LogsFilter = NewButton("LogsFilter", "فیلتر", LogsFilter_Click);
            btnPrintLogs = NewButton("btnPrintLogs", "چاپ", btnPrintLogs_Click);
            btnExportInvoiceToExcel = NewButton("btnExportInvoiceToExcel", "خروجی اکسل", btnExportInvoiceToExcel_Click);
            txtBarcode = new TextBox { Name = "txtBarcode", Width = 160, MaxLength = 14 };
            txtBarcode.KeyDown += txtBarcode_KeyDown;
            txtBarcode.KeyPress += txtBarcode_KeyPress;
            ShowTotalCount = NewLabel("ShowTotalCount", "0");
            ShowTotalQuantity = NewLabel("ShowTotalQuantity", "0");
            ShowTotalWeight = NewLabel("ShowTotalWeight", "0");
            ShowTotalPrice = NewLabel("ShowTotalPrice", "0");
            DetailOfLogFilter = NewLabel("DetailOfLogFilter", "نمایش همه");
            FlowLayoutPanel totals = Bar(NewLabel("ShowTotalCountLabel", "تعداد ردیف:"), ShowTotalCount,
                NewLabel("ShowTotalQuantityLabel", "تعداد:"), ShowTotalQuantity,
                NewLabel("ShowTotalWeightLabel", "وزن:"), ShowTotalWeight,
                NewLabel("ShowTotalPriceLabel", "مبلغ کل:"), ShowTotalPrice, DetailOfLogFilter);
            totals.Dock = DockStyle.Bottom;
            LogsPage = Page("LogsPage", "گزارش فروش", LogsGridView, totals, Bar(btnRefreshLog, btnRefreshLogFilter,
                LogsFilter, btnPrintLogs, btnExportInvoiceToExcel, NewLabel("txtBarcodeLabel", "بارکد فاکتور:"), txtBarcode));

            MainTabControl = new TabControl { Name = "MainTabControl", Dock = DockStyle.Fill, RightToLeftLayout = true };
            MainTabControl.TabPages.AddRange(new[] { ScalesPage, ItemsPage, KeysPage, GroupsPage, ParametersPage, LogsPage });

            // Messages written by CreateLog, and the firmware progress bar (shown while a PLUS update runs).
            lstMessages = new ListView { Name = "lstMessages", Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
            lstMessages.Columns.Add("زمان", 140);
            lstMessages.Columns.Add("منبع", 140);
            lstMessages.Columns.Add("عملیات", 420);
            lstMessages.Columns.Add("نتیجه", 320);
            TaskProgressBar = new ProgressBar { Name = "TaskProgressBar", Dock = DockStyle.Bottom, Visible = false };
            MessagesPanel = new Panel { Name = "MessagesPanel", Dock = DockStyle.Bottom, Height = 170 };
            MessagesPanel.Controls.Add(lstMessages);
            MessagesPanel.Controls.Add(TaskProgressBar);

            Name = "MainForm";
            Text = "مدیریت ترازوها";
            ClientSize = new Size(1200, 760);
            StartPosition = FormStartPosition.CenterScreen;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            Controls.Add(MainTabControl);
            Controls.Add(MessagesPanel);
        }

        static T Column<T>(string name, string header, string property = "") where T : DataGridViewColumn, new()
        {
            return new T { Name = name, HeaderText = header, DataPropertyName = property };
        }

        /// <summary>A check box over an int column of DORBEVIK_ViewPlu (1 = set).</summary>
        static DataGridViewCheckBoxColumn FlagColumn(string name, string header)
        {
            DataGridViewCheckBoxColumn column = Column<DataGridViewCheckBoxColumn>(name, header, name);
            column.TrueValue = 1;
            column.FalseValue = 0;
            return column;
        }

        static DataGridViewColumn[] KeyColumns()
        {
            return new DataGridViewColumn[]
            {
                Column<DataGridViewTextBoxColumn>("KeyClassCode", "گروه", "ItemClassCode"),
                Column<DataGridViewTextBoxColumn>("KeyPluNo", "شماره کالا", "PluNo"),
                Column<DataGridViewTextBoxColumn>("KeyNo", "شماره کلید", "KeyNo"),
                Column<DataGridViewTextBoxColumn>("PageNo", "شماره صفحه", "PageNo")
            };
        }

        static DataGridView Grid(string name, bool allowAddRows, params DataGridViewColumn[] columns)
        {
            DataGridView grid = new DataGridView
            {
                Name = name,
                Dock = DockStyle.Fill,
                AutoGenerateColumns = false,
                AllowUserToAddRows = allowAddRows,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize
            };
            grid.Columns.AddRange(columns);
            return grid;
        }

        static Button NewButton(string name, string text, System.EventHandler click)
        {
            Button button = new Button { Name = name, Text = text, AutoSize = true };
            button.Click += click;
            return button;
        }

        static Label NewLabel(string name, string text)
        {
            return new Label { Name = name, Text = text, AutoSize = true, Margin = new Padding(3, 9, 3, 3) };
        }

        static FlowLayoutPanel Bar(params Control[] controls)
        {
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            bar.Controls.AddRange(controls);
            return bar;
        }

        /// <summary>The first control fills the page; the others dock to its edges, the last one outermost.</summary>
        static TabPage Page(string name, string text, params Control[] controls)
        {
            TabPage page = new TabPage { Name = name, Text = text };
            page.Controls.AddRange(controls);
            return page;
        }
    }
}
