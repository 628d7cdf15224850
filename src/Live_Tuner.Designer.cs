using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuavaRex
{
    public partial class Live_Tuner : Form
    {
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.b_Open_ROM_File = new Button();
            this.b_Connect = new Button();
            this.b_Logging = new Button();
            this.b_RAM_ROM_Compare = new Button();
            this.b_RAM_Map = new Button();
            this.b_Erase_Code = new Button();
            this.b_Log_Visualiser = new Button();
            this.Simulate_Log = new Button();
            this.MapSelector = new ComboBox();
            this.cb_Live_Map_Tracing = new CheckBox();
            this.tabControl1 = new TabControl();
            this.tabPage1 = new TabPage();
            this.tabPage2 = new TabPage();
            this.tabPage3 = new TabPage();
            this.tabPage4 = new TabPage();
            this.panel2 = new CustomPanel();
            this.dataGridView_X_Axis = new DataGridView();
            this.dataGridView_Y_Axis = new DataGridView();
            this.dataGridView1 = new DataGridView();
            this.logVis1 = new LogVis();
            this.logVis2 = new LogVis();
            this.logVis3 = new LogVis();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.statusStrip1 = new StatusStrip();
            this.toolStripStatusLabel1 = new ToolStripStatusLabel();
            this.toolStripStatusLabel2 = new ToolStripStatusLabel();
            this.toolStripSplitButton1 = new ToolStripSplitButton();
            this.panel1 = new Panel();
            this.progressBar1 = new ProgressBar();
            this.label1 = new Label();
            this.openROMFileDialog = new OpenFileDialog();
            this.openLogFileDialog = new OpenFileDialog();
            this.SuspendLayout();
            //
            // buttons, map selector and tracing box
            //
            this.b_Open_ROM_File.Location = new Point(8, 8);
            this.b_Open_ROM_File.Size = new Size(130, 24);
            this.b_Open_ROM_File.Text = "Open ROM File";
            this.b_Open_ROM_File.UseMnemonic = false;
            this.b_Open_ROM_File.Click += new EventHandler(this.b_Open_ROM_File_Click);
            this.b_Connect.Location = new Point(144, 8);
            this.b_Connect.Size = new Size(140, 24);
            this.b_Connect.Text = "Connect and Live Tune";
            this.b_Connect.Enabled = false;
            this.b_Connect.Click += new EventHandler(this.b_Connect_Click);
            this.b_Logging.Location = new Point(290, 8);
            this.b_Logging.Size = new Size(100, 24);
            this.b_Logging.Text = "Start Logging";
            this.b_Logging.Enabled = false;
            this.b_Logging.Click += new EventHandler(this.b_Logging_Click);
            this.b_RAM_ROM_Compare.Location = new Point(396, 8);
            this.b_RAM_ROM_Compare.Size = new Size(110, 24);
            this.b_RAM_ROM_Compare.Text = "RAM/ROM Compare";
            this.b_RAM_ROM_Compare.Enabled = false;
            this.b_RAM_ROM_Compare.Click += new EventHandler(this.b_RAM_ROM_Compare_Click);
            this.b_RAM_Map.Location = new Point(512, 8);
            this.b_RAM_Map.Size = new Size(80, 24);
            this.b_RAM_Map.Text = "RAM Map";
            this.b_RAM_Map.Click += new EventHandler(this.b_RAM_Map_Click);
            this.b_Erase_Code.Location = new Point(598, 8);
            this.b_Erase_Code.Size = new Size(80, 24);
            this.b_Erase_Code.Text = "Erase Code";
            this.b_Erase_Code.Click += new EventHandler(this.b_Erase_Code_Click);
            this.b_Log_Visualiser.Location = new Point(684, 8);
            this.b_Log_Visualiser.Size = new Size(100, 24);
            this.b_Log_Visualiser.Text = "Log Visualiser";
            this.b_Log_Visualiser.Click += new EventHandler(this.b_Log_Visualiser_Click);
            this.Simulate_Log.Location = new Point(790, 8);
            this.Simulate_Log.Size = new Size(90, 24);
            this.Simulate_Log.Text = "Simulate Log";
            this.Simulate_Log.Click += new EventHandler(this.Simulate_Log_Click);
            this.MapSelector.Location = new Point(8, 38);
            this.MapSelector.Size = new Size(400, 21);
            this.MapSelector.DropDownStyle = ComboBoxStyle.DropDownList;
            this.MapSelector.Enabled = false;
            this.MapSelector.SelectedValueChanged += new EventHandler(this.MapSelector_SelectedValueChanged);
            this.cb_Live_Map_Tracing.Location = new Point(420, 38);
            this.cb_Live_Map_Tracing.Size = new Size(130, 21);
            this.cb_Live_Map_Tracing.Text = "Live Map Tracing";
            this.cb_Live_Map_Tracing.Enabled = false;
            this.cb_Live_Map_Tracing.CheckedChanged += new EventHandler(this.cb_Live_Map_Tracing_CheckedChanged);
            //
            // the map grid and its axes
            //
            foreach (DataGridView grid in new DataGridView[] { this.dataGridView_X_Axis, this.dataGridView_Y_Axis, this.dataGridView1 })
            {
                grid.ColumnHeadersVisible = false;
                grid.RowHeadersVisible = false;
                grid.AllowUserToAddRows = false;
                grid.AllowUserToDeleteRows = false;
                grid.AllowUserToResizeColumns = false;
                grid.AllowUserToResizeRows = false;
                grid.ReadOnly = true;
                grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
                grid.MultiSelect = false;
                grid.ScrollBars = ScrollBars.None;
                grid.BorderStyle = BorderStyle.None;
                grid.BackgroundColor = SystemColors.Control;
            }
            this.dataGridView1.MultiSelect = true;
            this.dataGridView_X_Axis.Location = new Point(CellWidth, 0);
            this.dataGridView_X_Axis.Size = new Size(CellWidth, CellHeight + 1);
            this.dataGridView_X_Axis.CellPainting += new DataGridViewCellPaintingEventHandler(this.dataGridView_X_Axis_CellPainting);
            this.dataGridView_X_Axis.Leave += new EventHandler(this.dataGridView_X_Axis_Leave);
            this.dataGridView_Y_Axis.Location = new Point(0, CellHeight + 1);
            this.dataGridView_Y_Axis.Size = new Size(CellWidth, CellHeight);
            this.dataGridView_Y_Axis.CellPainting += new DataGridViewCellPaintingEventHandler(this.dataGridView_Y_Axis_CellPainting);
            this.dataGridView_Y_Axis.Leave += new EventHandler(this.dataGridView_Y_Axis_Leave);
            this.dataGridView1.Location = new Point(CellWidth, CellHeight + 1);
            this.dataGridView1.Size = new Size(CellWidth, CellHeight);
            this.dataGridView1.CellPainting += new DataGridViewCellPaintingEventHandler(this.dataGridView1_CellPainting);
            this.dataGridView1.Paint += new PaintEventHandler(this.dataGridView1_Paint);
            this.dataGridView1.KeyPress += new KeyPressEventHandler(this.dataGridView1_KeyPress);
            this.dataGridView1.KeyDown += new KeyEventHandler(this.dataGridView1_KeyDown);
            this.dataGridView1.KeyUp += new KeyEventHandler(this.dataGridView1_KeyUp);
            this.dataGridView1.Leave += new EventHandler(this.dataGridView1_Leave);
            this.panel2.AutoScroll = true;
            this.panel2.Dock = DockStyle.Fill;
            this.panel2.Controls.Add(this.dataGridView_X_Axis);
            this.panel2.Controls.Add(this.dataGridView_Y_Axis);
            this.panel2.Controls.Add(this.dataGridView1);
            //
            // tabs: the map and the three log windows
            //
            this.tabPage1.Text = "Map";
            this.tabPage1.Controls.Add(this.panel2);
            this.tabPage2.Text = "Log Window";
            this.tabPage3.Text = "Log Window";
            this.tabPage4.Text = "Log Window";
            this.logVis1.Dock = DockStyle.Fill;
            this.logVis2.Dock = DockStyle.Fill;
            this.logVis3.Dock = DockStyle.Fill;
            this.tabPage2.Controls.Add(this.logVis1);
            this.tabPage3.Controls.Add(this.logVis2);
            this.tabPage4.Controls.Add(this.logVis3);
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Controls.Add(this.tabPage3);
            this.tabControl1.Controls.Add(this.tabPage4);
            this.tabControl1.Location = new Point(8, 66);
            this.tabControl1.Size = new Size(760, 470);
            this.tabControl1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            //
            // live values: a caption and a value, hidden until logging starts
            //
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.Location = new Point(776, 66);
            this.tableLayoutPanel1.Size = new Size(150, 470);
            this.tableLayoutPanel1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            void Add_Live_Value(ref Label caption, ref Label value, string text)
            {
                caption = new Label();
                caption.Text = text;
                caption.AutoSize = true;
                value = new Label();
                value.AutoSize = true;
                value.Visible = false;
                this.tableLayoutPanel1.Controls.Add(caption);
                this.tableLayoutPanel1.Controls.Add(value);
            }
            Add_Live_Value(ref this.label6, ref this.l_RPM, "RPM");
            Add_Live_Value(ref this.label7, ref this.l_Load, "Load");
            Add_Live_Value(ref this.label8, ref this.l_AFR, "AFR");
            Add_Live_Value(ref this.label9, ref this.l_Boost, "Boost");
            Add_Live_Value(ref this.label10, ref this.l_Timing, "Timing");
            Add_Live_Value(ref this.label11, ref this.l_Knocksum, "Knocksum");
            Add_Live_Value(ref this.label12, ref this.l_STFT, "STFT");
            Add_Live_Value(ref this.label13, ref this.l_LTFT, "LTFT");
            Add_Live_Value(ref this.label14, ref this.l_MAFV, "MAF V");
            Add_Live_Value(ref this.label15, ref this.l_IAT, "IAT");
            Add_Live_Value(ref this.label16, ref this.l_MAT, "MAT");
            Add_Live_Value(ref this.label17, ref this.l_ECT, "ECT");
            Add_Live_Value(ref this.label18, ref this.l_IPW, "IPW");
            Add_Live_Value(ref this.label19, ref this.l_IDC, "IDC");
            Add_Live_Value(ref this.label20, ref this.l_MAFCalcs, "MAF Calcs");
            Add_Live_Value(ref this.label21, ref this.l_MAPCalcs, "MAP Calcs");
            //
            // status bar
            //
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Spring = true;
            this.toolStripStatusLabel2.Name = "toolStripStatusLabel2";
            this.toolStripSplitButton1.Name = "toolStripSplitButton1";
            this.toolStripSplitButton1.Text = "Definition Load Problem";
            this.toolStripSplitButton1.Visible = false;
            this.toolStripSplitButton1.ButtonClick += new EventHandler(this.toolStripSplitButton1_ButtonClick);
            this.statusStrip1.Items.AddRange(new ToolStripItem[] { this.toolStripStatusLabel1, this.toolStripSplitButton1, this.toolStripStatusLabel2 });
            //
            // progress panel, shown while maps are uploaded or checked
            //
            this.label1.Location = new Point(20, 20);
            this.label1.Size = new Size(400, 20);
            this.progressBar1.Location = new Point(20, 46);
            this.progressBar1.Size = new Size(400, 20);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.progressBar1);
            this.panel1.Visible = false;
            //
            // file dialogs
            //
            this.openROMFileDialog.FileOk += new System.ComponentModel.CancelEventHandler(this.openROMFileDialog_FileOk);
            this.openLogFileDialog.FileOk += new System.ComponentModel.CancelEventHandler(this.openLogFileDialog_FileOk);
            //
            // Live_Tuner
            //
            this.ClientSize = new Size(934, 566);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.b_Open_ROM_File);
            this.Controls.Add(this.b_Connect);
            this.Controls.Add(this.b_Logging);
            this.Controls.Add(this.b_RAM_ROM_Compare);
            this.Controls.Add(this.b_RAM_Map);
            this.Controls.Add(this.b_Erase_Code);
            this.Controls.Add(this.b_Log_Visualiser);
            this.Controls.Add(this.Simulate_Log);
            this.Controls.Add(this.MapSelector);
            this.Controls.Add(this.cb_Live_Map_Tracing);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Controls.Add(this.statusStrip1);
            this.KeyPreview = true;
            this.Text = "Live Tuner";
            this.Load += new EventHandler(this.Live_Tuner_Load);
            this.FormClosing += new FormClosingEventHandler(this.Live_Tuner_FormClosing);
            this.KeyDown += new KeyEventHandler(this.Live_Tuner_KeyDown);
            this.KeyUp += new KeyEventHandler(this.Live_Tuner_KeyUp);
            this.Deactivate += new EventHandler(this.Live_Tuner_Deactivate);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
