/*
 * Holds the Live_Tuner form's shared state and the periodic work that runs alongside logging. That
 * state is the preallocated logs array guarded by logs_locker, the settings loaded at startup, and
 * the controls. GUI_update_timer_Tick runs every 250 ms: it shows help once, copies the newest log
 * entry into labels, and tears down logging when the J2534 device is lost. For live map tracing it
 * turns the newest entry into axis positions through Axis_Lookup and repaints the map grid.
 * Write_Activity_Log_Entry appends timestamped lines to a text file, and version_update_check
 * compares the running version with one fetched from a web address.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using Timer = System.Windows.Forms.Timer;

namespace QuavaRex
{
	public partial class Live_Tuner : Form
	{
		/// <summary>
		/// AddMessageFilter registers the form as an application-wide message filter, so it sees
		/// messages for every control before they are dispatched.
		/// </summary>
		public Live_Tuner()
		{
			InitializeComponent();
			Application.AddMessageFilter(this);
		}
		
		public static void Write_Debug_Log_Entry(string entry)
		{
		}

		public int number_of_logs = 0;
		/// <summary>
		/// Preallocated to one million slots; number_of_logs counts the filled ones, and slots past
		/// it may be null, which live tracing checks before reading the newest entry.
		/// </summary>
		public LogEntry[] logs = new LogEntry[1000000];
		/// <summary>
		/// Index of the entry whose values the tick copies into the live labels.
		/// </summary>
		public int last_valid_log_entry = 0;
		private Thread log_thread;
		private Thread version_update_check_thread;
		private SerialPort mySerialPort;
		private bool enable_op20_buttons = false;
		private bool enable_live_value_display_once = false;
		int maptracer_log_start_index, maptracer_log_end_index;
		int knockhistogram_log_start_index, knockhistogram_log_end_index;
		int ColorMap_count = 0;
		/// <summary>
		/// 4096 rows of red, green, blue filled from the colormap file at load, after which
		/// ColorMap_count holds the index of the last filled row.
		/// </summary>
		private int[,] ColorMap = new int[4096,3];
		/// <summary>
		/// The tick holds this lock while reading logs[number_of_logs - 1] for live tracing.
		/// </summary>
		public Object logs_locker = new Object();
		/// <summary>
		/// Lets the help-window check run only on the first tick.
		/// </summary>
		bool done_once = false;
		/// <summary>
		/// Set after the first failed write so the error box appears once and later entries are
		/// dropped.
		/// </summary>
		bool displayed_activity_log_error = false;
		private static Timer GUI_update_timer;
		bool live_map_tracing = false;
		/// <summary>
		/// Collects one "path:message" line per definition file that failed to load.
		/// </summary>
		String errors_so_far = "";
		public float WOT_TPS_Threshold  = DefaultConfigValues.WOT_TPS_Threshold;
		public float WOT_Time_Threshold = DefaultConfigValues.WOT_Time_Threshold;
		bool Automatically_Start_Logging = false;
		public int Graph_Update_Period = DefaultConfigValues.Graph_Update_Period;
		float Gear_Ratio_1st = 0.0f;
		float Gear_Ratio_2nd = 0.0f;
		float Gear_Ratio_3rd = 0.0f;
		float Gear_Ratio_4th = 0.0f;
		float Gear_Ratio_5th = 0.0f;
		float Gear_Ratio_6th = 0.0f;
		bool Omni4BAR = false;
		float AFR_Calc_Adder = 0;
		float AFR_Calc_Multi = 1;
		/// <summary>
		/// Holds only until Load reads the setting, which replaces it with the stored fraction or
		/// 0.20.
		/// </summary>
		float Range_Check = 0.04f;
		uint Custom_Log_1_RAM_Address = 0;
		uint Custom_Log_2_RAM_Address = 0;
		uint Custom_Log_3_RAM_Address = 0;
		uint Custom_Log_1_Requested_Bytes = 0;
		uint Custom_Log_2_Requested_Bytes = 0;
		uint Custom_Log_3_Requested_Bytes = 0;
		bool Custom_Log_1_Signed = false;
		bool Custom_Log_2_Signed = false;
		bool Custom_Log_3_Signed = false;
		/// <summary>
		/// Static so the static serial handler can read it.
		/// </summary>
		static string WB02_COM_Port = "";
		private string TempScaling = "Celcius";
		private string Log_Directory = "";
		private string ecuflash_path = "";
		private string rommetadata_directory = "";
		
		/// <summary>
		/// Newest wideband reading, written by the serial handler on its worker thread; a sensor
		/// status error sets it to 0.
		/// </summary>
		static float serial_afr = 0;
		
		private bool live_tuner_connected = false; // Use serial port or op20 port to talk to J3 daemon
		private bool logging = false;
		private string Currently_Selected_Map = null;
		private uint Current_Alt_Map = 0;
		private Hashtable maps;
		private static Hashtable scalings = new Hashtable{ {"A", 0.0000152590218967f}, // 1/ (2^16) bit
		                                                        {"B", 0.00048828125f}, // ECU V850  - not known
		                                                        {"C", 0.0078125f} }; // 1/(2^7) http://www.hondalogger.com/wiki/?page_id=35
		
		/// <summary>
		/// Stays null until a ROM file is opened, and LocalROM_Query needs it open.
		/// </summary>
		private FileStream LocalROM = null;
		
		private Font controlFont;
		/// <summary>
		/// Axis breakpoints of the selected map, passed to Axis_Lookup during live tracing.
		/// </summary>
		private float[] X_Axis = null, Y_Axis = null;
		Stack xmlStack = new Stack();
		
		/// <summary>
		/// Written by the live-tracing tick before it invalidates the grid. The x and y values are
		/// reset to 0 on each pass and stay 0 when an axis name isn't recognised.
		/// </summary>
		private static float current_x_axis_percentage = 0;
		private static float current_y_axis_percentage = 0;
		private static float current_mivec_intake = 0;
		private static float current_mivec_exhaust = 0;
		private static float current_map_ecu_value = 0;
		
		public int log_per_sec_count = 0;
		private string rom_filename;
		
		bool dGV_Control_Down = false;
		bool ControlDown = false;
		private J2534 _j2534;
		
		private Timer refresh_graphs_timer;
		
		private const int CellHeight = 13;
		private const int CellWidth = 45;
		
		private int real_max_number_of_logs = 0;
		public string log_filename = "";
		
		bool isKeyReleased = true;
		static Timer Simulate_Logging_timer;
		private IContainer components;
		private Button b_Logging;
		private ComboBox MapSelector;
		private Button b_Open_ROM_File;
		private Panel panel1;
		private ProgressBar progressBar1;
		private Button b_Erase_Code;
		private Label label1;
		private StatusStrip statusStrip1;
		private ToolStripStatusLabel toolStripStatusLabel1;
		private Button b_Connect;
		private ToolStripStatusLabel toolStripStatusLabel2;
		private Button b_RAM_ROM_Compare;
		private ToolStripSplitButton toolStripSplitButton1;
		private OpenFileDialog openROMFileDialog;
		private OpenFileDialog openLogFileDialog;
		private Button b_RAM_Map;
		private CheckBox cb_Live_Map_Tracing;
		private Panel panel3;
		private Label label5;
		private Label label4;
		private Label label3;
		private Label label2;
		private TabControl tabControl1;
		private TabPage tabPage1;
		private CustomPanel panel2;
		private DataGridView dataGridView_X_Axis;
		private DataGridView dataGridView_Y_Axis;
		private DataGridView dataGridView1;
		private TabPage tabPage2;
		private TabPage tabPage3;
		private TabPage tabPage4;
		private LogVis logVis1;
		private LogVis logVis2;
		private LogVis logVis3;
		private ImageList imageList1;
		private TableLayoutPanel tableLayoutPanel1;
		private Label label13;
		private Label l_RPM;
		private Label label15;
		private Label l_Load;
		private Label label6;
		private Label l_AFR;
		private Label label7;
		private Label l_Boost;
		private Label label9;
		private Label l_Timing;
		private Label label12;
		private Label l_Knocksum;
		private Label l_STFT;
		private Label label10;
		private Label label8;
		private Label l_LTFT;
		private Label label11;
		private Label l_MAFV;
		private Label label14;
		private Label label16;
		private Label label17;
		private Label l_IAT;
		private Label l_MAT;
		private Label l_ECT;
		private Label l_IPW;
		private Label label18;
		private Label l_IDC;
		private Label label19;
		private Label l_MAFCalcs;
		private Label label20;
		private Label l_MAPCalcs;
		private Label label21;
		private Button b_Log_Visualiser;
		private Button Simulate_Log;
		
		/// <summary>
		/// QueryPerformanceCounter gives a high-resolution count and QueryPerformanceFrequency its
		/// counts per second, so a difference of counts divided by the frequency is elapsed
		/// seconds.
		/// </summary>
		[DllImport("Kernel32.dll")]
		private static extern bool QueryPerformanceCounter(out long lpPerformanceCount);
		
		[DllImport("Kernel32.dll")]
		private static extern bool QueryPerformanceFrequency(out long lpFrequency);

		protected override Point ScrollToControl(Control activeControl)
		{
			// Prevent controls on a panel or tabpage etc from scrolling it into view when manually focus is set by tab order
			return this.DisplayRectangle.Location;
		}
		
		/// <summary>
		/// Each call opens activity.log in append mode, relative to the current working folder,
		/// writes one line prefixed with the local time, and closes it. After the first failure the
		/// error box is shown once and every later call returns without writing.
		/// </summary>
		public void Write_Activity_Log_Entry(string entry)
		{
			if (!displayed_activity_log_error) {
				try {
					StreamWriter f = new StreamWriter("activity.log", true);
					f.Write(DateTime.Now.ToString() + " " + entry + Environment.NewLine);
					f.Close();
				} catch (Exception ) {
					MessageBox.Show("I cant write to 'activity.log'... ", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
					displayed_activity_log_error = true;
				}
			}
		}
		
		private void version_update_check()
		{
			try {
				using (WebClient client = new WebClient ()) {
					string version_str = client.DownloadString ("http://www.livetuner.example/livetuner/version?" + Assembly.GetExecutingAssembly().GetName().Version?.ToString());

					if (Assembly.GetExecutingAssembly().GetName().Version.CompareTo(Version.Parse(version_str)) < 0) {
						if (MessageBox.Show("Updated version available" + Environment.NewLine + "http://www.livetuner.example/livetuner/Live_Tuner.exe", "Update available", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) {
							Process.Start("http://www.livetuner.example/livetuner/Live_Tuner.exe");
						}
					}
				}
			} catch (Exception ) {
			}
		}
		
		/// <summary>
		/// The first tick reads Dont_Show_Help from the LiveTuna key. A missing or unparsable value
		/// counts as false, so the help window keeps appearing until the flag is stored as true.
		/// </summary>
		void GUI_update_timer_Tick(Object sender, EventArgs e)
		{
			if (!done_once)
			{
				done_once = true;
				
				RegistryKey reg_key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\LiveTuna");

				bool Dont_Show_Help = false;
				
				try {
					Dont_Show_Help = bool.Parse(reg_key.GetValue ("Dont_Show_Help").ToString());
				} catch (Exception ) {}
				reg_key.Close();
				
				if (!Dont_Show_Help) {
					form_Help help = new form_Help();
					help.StartPosition = FormStartPosition.CenterScreen;
					help.Show();
				}
			}
			
			// Labels refresh only while logging with at least one entry. l_IDC is rpm × ipw /
			// 1200, so 6000 rpm and 10 ms show 50.0%.
			if (number_of_logs > 0 && logging) {
				// Update labels on GUI using latest log data
				l_RPM.Text = logs[last_valid_log_entry].rpm.ToString("F0");
				l_Load.Text = logs[last_valid_log_entry].load.ToString("F0");
				l_AFR.Text = logs[last_valid_log_entry].afr.ToString("F1");
				l_Boost.Text = logs[last_valid_log_entry].boost.ToString("F1");
				l_Timing.Text = logs[last_valid_log_entry].timing.ToString("F0");
				l_Knocksum.Text = logs[last_valid_log_entry].knocksum.ToString("F0");
				l_STFT.Text = logs[last_valid_log_entry].stft.ToString("F0") + "%";
				l_LTFT.Text = logs[last_valid_log_entry].ltft_inuse.ToString("F0") + "%";
				l_MAFV.Text = logs[last_valid_log_entry].maf_volts.ToString("F2") + "V";
				l_IPW.Text = logs[last_valid_log_entry].ipw.ToString("F2") + "ms";
				l_IDC.Text = (((logs[last_valid_log_entry].rpm * logs[last_valid_log_entry].ipw) / 1200)).ToString("F1") + "%";
				l_MAFCalcs.Text = logs[last_valid_log_entry].maf_calcs.ToString("F0");
				l_MAPCalcs.Text = logs[last_valid_log_entry].map_calcs.ToString("F0");
				
				// Any TempScaling other than exactly "Celcius" converts with × 1.8 + 32, so 20
				// shows as 68.
				if (TempScaling.Equals("Celcius")) {
					l_IAT.Text = logs[last_valid_log_entry].maf_iat.ToString("F0");
				} else {
					// Metric to Imperial
					l_IAT.Text = ((logs[last_valid_log_entry].maf_iat * 1.8f) + 32).ToString("F0");
				}
				
				if (TempScaling.Equals("Celcius")) {
					l_MAT.Text = logs[last_valid_log_entry].mat.ToString("F0");
				} else {
					// Metric to Imperial
					l_MAT.Text = ((logs[last_valid_log_entry].mat * 1.8f) + 32).ToString("F0");
				}
				
				if (TempScaling.Equals("Celcius")) {
					l_ECT.Text = logs[last_valid_log_entry].ect.ToString("F0");
				} else {
					// Metric to Imperial
					l_ECT.Text = ((logs[last_valid_log_entry].ect) * 1.8f + 32).ToString("F0");
				}
			}
			
			// One-shot flag, cleared here once the live labels have been made visible.
			if (enable_live_value_display_once) {
				enable_live_value_display_once = false;
				
				// Display live values once rom detection is completed
				l_RPM.Visible = true;
				l_Load.Visible = true;
				l_AFR.Visible = true;
				
				l_Boost.Visible = true;
				l_Timing.Visible = true;
				l_Knocksum.Visible = true;
				
				l_STFT.Visible = true;
				l_LTFT.Visible = true;
				
				l_MAFV.Visible = true;
				l_IAT.Visible = true;
				
				l_MAT.Visible = true;
				l_ECT.Visible = true;
				
				l_IPW.Visible = true;
				l_IDC.Visible = true;
				
				l_MAFCalcs.Visible = true;
				l_MAPCalcs.Visible = true;
			}
			
			// Check OP20 is still connected
			string op20_device = "";
			
			// A detection exception is swallowed and leaves the name empty, which the branch below
			// treats as disconnected.
			try {
				op20_device = _j2534.J2534_Detect_OP20();
			} catch (Exception ) {}
			
			if (op20_device.Length > 0) {
				statusStrip1.Items["toolStripStatusLabel1"].Text = "OpenPort 2.0 Connected";
				
				// Even with the device present, the connect and logging buttons stay disabled
				// until enable_op20_buttons is set.
				if (enable_op20_buttons) {
					b_Connect.Enabled = true;
					b_Logging.Enabled = true;
				} else {
					b_Connect.Enabled = false;
					b_Logging.Enabled = false;
				}
			// OP20 has been dis/reconnected
			} else {
				// While no device is found, each tick stops logging, aborts the log thread if one
				// exists, resets the logging button and live tracing, and disconnects _j2534.
				statusStrip1.Items["toolStripStatusLabel1"].Text = "OpenPort 2.0 Not Connected";
				
				logging = false;
				
				if(log_thread != null)
				{
					log_thread.Abort ();
					
					Invoke(new Action(() =>
					                  {
					                  	MessageBox.Show("Oops... it looks like the OP20 was disconnected whilst logging...", "Oops", MessageBoxButtons.OK, MessageBoxIcon.Error);
					                  }));
				}
					  
				b_Logging.Text = "Start Logging";
				
				b_Connect.Enabled = false;
				b_Logging.Enabled = false;
				
				cb_Live_Map_Tracing.Enabled = false;
				cb_Live_Map_Tracing.Checked = false;
				live_map_tracing = false;
				
				_j2534.Disconnect();
			}
			
			// Update status bar
			toolStripStatusLabel2.Text = log_per_sec_count.ToString() + " samples/sec,   " + _j2534.total_mode23_count.ToString() + " Mode23 Retries,   " + _j2534.total_retry_count.ToString() + " Write and Verify Retries";
			
			// Live tracing reads the newest entry under logs_locker. The map's own value is taken
			// from the first word its name contains, checked in the order Intake, Exhaust, Timing,
			// Fuel, Load, so a map named "Fuel Load" uses afr; other maps get 0.
			if (live_map_tracing) {
				

				lock(logs_locker) {
					if(number_of_logs > 0 && logs[number_of_logs - 1] != null && Currently_Selected_Map != null) {
						
						current_y_axis_percentage = 0;
						current_x_axis_percentage = 0;
						
						Hashtable map = (Hashtable) maps[Currently_Selected_Map];
						
						if (Currently_Selected_Map.Contains("Intake")) {
							current_map_ecu_value = logs[number_of_logs - 1].mivec_intake;
						} else if (Currently_Selected_Map.Contains("Exhaust")) {
							current_map_ecu_value = logs[number_of_logs - 1].mivec_exhaust;
						} else if (Currently_Selected_Map.Contains("Timing")) {
							current_map_ecu_value = logs[number_of_logs - 1].timing;
						} else if (Currently_Selected_Map.Contains("Fuel")) {
							current_map_ecu_value = logs[number_of_logs - 1].afr;
						} else if (Currently_Selected_Map.Contains("Load")) {
							current_map_ecu_value = logs[number_of_logs - 1].load;
						} else {
							current_map_ecu_value = 0;
						}
						
						// Axis names are matched after ToLower. "throttle" and "tps" both use tps,
						// "volts" applies only to maps whose name contains MAF, and an unknown
						// name leaves the position at 0.
						if (map["x-axis-name"] != null) {
							switch(map["x-axis-name"].ToString().ToLower()) {
								case "load":
									current_x_axis_percentage = Axis_Lookup(X_Axis, logs[number_of_logs - 1].load);
									break;
								case "rpm":
									current_x_axis_percentage = Axis_Lookup(X_Axis, logs[number_of_logs - 1].rpm);
									break;
								case "map":
									current_x_axis_percentage = Axis_Lookup(X_Axis, logs[number_of_logs - 1].boost);
									break;
								case "throttle":
									current_x_axis_percentage = Axis_Lookup(X_Axis, logs[number_of_logs - 1].tps);
									break;
								case "tps":
									current_x_axis_percentage = Axis_Lookup(X_Axis, logs[number_of_logs - 1].tps);
									break;
								case "volts":
									if (Currently_Selected_Map.Contains("MAF")) {
										current_x_axis_percentage = Axis_Lookup(X_Axis, logs[number_of_logs - 1].maf_volts);
									}
									break;
							}
						}

						if (map["y-axis-name"] != null) {
							switch(map["y-axis-name"].ToString().ToLower()) {
								case "load":
									current_y_axis_percentage = Axis_Lookup(Y_Axis, logs[number_of_logs - 1].load);
									break;
								case "rpm":
									current_y_axis_percentage = Axis_Lookup(Y_Axis, logs[number_of_logs - 1].rpm);
									break;
								case "map":
									current_y_axis_percentage = Axis_Lookup(Y_Axis, logs[number_of_logs - 1].boost);
									break;
								case "throttle":
									current_y_axis_percentage = Axis_Lookup(Y_Axis, logs[number_of_logs - 1].tps);
									break;
								case "tps":
									current_y_axis_percentage = Axis_Lookup(Y_Axis, logs[number_of_logs - 1].tps);
									break;
								case "volts":
									if (Currently_Selected_Map.Contains("MAF")) {
										current_y_axis_percentage = Axis_Lookup(Y_Axis, logs[number_of_logs - 1].maf_volts);
									}
									break;
							}
						}

						// Invalidate only queues a paint event, which is raised after this tick
						// returns and the lock is released.
						dataGridView1.Invalidate(); // Request a paint event
					}
				}
			}
		}
	}
}
