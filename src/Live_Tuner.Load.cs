/*
 * Prepares the tuner window on load and decodes wideband serial readings. Load finds the external
 * tool's install, metadata and colormap folders from the registry, falling back to fixed install
 * paths, and fills the shared ColorMap table from a colormap file. It then reads each tuning
 * setting from the current user's LiveTuna key, writing a default back for any value that is
 * missing or won't parse. Next it starts the GUI refresh timer, a background version-check thread
 * and the graph refresh timer, and wires the three LogVis tabs to the shared logs array and
 * callbacks. SerialPort_DataReceived chooses one of four parsers from the text of WB02_COM_Port
 * and stores each reading in the static serial_afr, and XML_Load_XMLID follows include chains to
 * build a stack of definition documents.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using Microsoft.Win32;
using System.Threading;
using System.Linq;
using System.Xml;
using System.Timers;
using System.Globalization;
using ZedGraph;

namespace QuavaRex
{
	public partial class Live_Tuner : Form
    {
        /// <summary>
        /// Runs once when the form loads and relies on its order: _j2534 and every setting are in
        /// place before GUI_update_timer starts, because its first tick calls into _j2534 and reads
        /// TempScaling. Graph_Update_Period is read from the registry before it becomes the graph
        /// timer's interval. A missing folder or setting is reported or defaulted rather than
        /// stopping the load.
        /// </summary>
        private void Live_Tuner_Load(object sender, System.EventArgs e)
        {
            string appversion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
			this.Text += " (build " + appversion + ")";

			panel1.SendToBack();
			panel1.BackColor = System.Drawing.SystemColors.Control;

            controlFont = this.MapSelector.Font;
            MapSelector.Items.Clear();
            this.log_thread = null; //make sure this is here so we dont get any crashes when we ask for log_thread!=null

			// Created before GUI_update_timer starts, since every tick calls J2534_Detect_OP20,
			// reads its retry counters and may call Disconnect on this object.
			this._j2534 = new Live_Tuner.J2534();

            // DoubleBuffered is protected on Control, so SetDoubleBuffered sets it through
            // reflection; the map grid and panel then paint into an off-screen buffer, which cuts
            // flicker when live tracing invalidates the grid four times a second.
            SetDoubleBuffered(this.dataGridView1);
            SetDoubleBuffered(this.panel1);

            this.MapSelector.MouseWheel += new MouseEventHandler(this.MapSelector_MouseWheel);

            // Label 1 sits on the left for the connection text and label 2 on the right for the
            // samples-per-second and retry counters that each tick writes.
            toolStripStatusLabel1.Alignment = ToolStripItemAlignment.Left;
            toolStripStatusLabel1.TextAlign = ContentAlignment.MiddleLeft;
            toolStripStatusLabel2.Alignment = ToolStripItemAlignment.Right;
            #region EcuFlash paths
            // An empty path marks "not found in the registry" for the checks below.
            ecuflash_path = "";
            // A missing key leaves the key null and skips the read. A missing Path value makes
            // GetValue return null, so ToString throws and the empty catch leaves the path empty.
            RegistryKey REG_start_dir = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Ecuflash");
            if (REG_start_dir != null)
            {
                try
                {
                    ecuflash_path = REG_start_dir.GetValue("Path").ToString();
                }
                catch (Exception) { }
                REG_start_dir.Close();
            }
            // With no registry value, the two usual install folders are tried in order, the (x86)
            // Program Files one first. If neither exists, the last candidate stays in
            // ecuflash_path, so later Combine calls still build paths under it, and ROM opening is
            // disabled.
            if (ecuflash_path == "")
            {
                ecuflash_path = "C:\\Program Files (x86)\\OpenECU\\EcuFlash";
                DirectoryInfo di = new DirectoryInfo(ecuflash_path);
                if (!di.Exists)
                {
                    ecuflash_path = "C:\\Program Files\\OpenECU\\EcuFlash";
                    di = new DirectoryInfo(ecuflash_path);
                    if (!di.Exists)
                    {
                        MessageBox.Show("I cant find EcuFlash in the registry and the usual locations didn't have it...", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        b_Open_ROM_File.Enabled = false;
                    }
                }
            }
            else
            {
                // A registry path that points nowhere is reported and disables ROM opening, but
                // the path is kept for the Combine calls below.
                DirectoryInfo di = new DirectoryInfo(ecuflash_path);
                if (!di.Exists)
                {
                    MessageBox.Show("EcuFlash is installed, but the registry key (HKLM\\SOFTWARE\\Ecuflash\\Path) for path (" + ecuflash_path + ") refers to something that doesn't exist", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    b_Open_ROM_File.Enabled = false;
                }
            }

            // The metadata folder is chosen in three steps: the rommetadata folder under the
            // install path, or a fixed default when that is absent, and then any "metadata
            // directory" value under the current user's key, which overrides both. Existence is
            // checked only after the override.
            rommetadata_directory = Path.Combine(ecuflash_path, "rommetadata");
            DirectoryInfo rmdir = new DirectoryInfo(rommetadata_directory);
            if (!rmdir.Exists)
            {
                rommetadata_directory = "C:\\Program Files\\OpenECU\\EcuFlash\\rommetadata";
            }

            REG_start_dir = Registry.CurrentUser.OpenSubKey("SOFTWARE\\OpenECU\\EcuFlash\\files");
            if (REG_start_dir != null)
            {
                try
                {
                    rommetadata_directory = REG_start_dir.GetValue("metadata directory").ToString();
                }
                catch (Exception) { }
                REG_start_dir.Close();
            }
            // Registry values may be relative and are resolved against the install path, so a
            // value of "defs" becomes ecuflash_path\defs. Rooted values, including the fixed
            // default, pass through unchanged.
            if (!Path.IsPathRooted(rommetadata_directory))
            {
                rommetadata_directory = Path.Combine(ecuflash_path, rommetadata_directory);
            }

            rmdir = new DirectoryInfo(rommetadata_directory);
            if (!rmdir.Exists)
            {
                MessageBox.Show("EcuFlash's metadata directory (" + rommetadata_directory + ") doesn't exist", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                b_Open_ROM_File.Enabled = false;
            }

            // Same three-step choice as the metadata folder, here using the "colormap directory"
            // override.
            string colormapdirectory = Path.Combine(ecuflash_path, "colormaps");
            DirectoryInfo colormapdi = new DirectoryInfo(colormapdirectory);
            if (!colormapdi.Exists)
            {
                colormapdirectory = "C:\\Program Files\\OpenECU\\EcuFlash\\colormaps";
            }

            REG_start_dir = Registry.CurrentUser.OpenSubKey("SOFTWARE\\OpenECU\\EcuFlash\\files");
            if (REG_start_dir != null)
            {
                try
                {
                    colormapdirectory = REG_start_dir.GetValue("colormap directory").ToString();
                }
                catch (Exception) { }
                REG_start_dir.Close();
            }
            if (!Path.IsPathRooted(colormapdirectory))
            {
                colormapdirectory = Path.Combine(ecuflash_path, colormapdirectory);
            }

            colormapdi = new DirectoryInfo(colormapdirectory);
            if (!colormapdi.Exists)
            {
                MessageBox.Show("EcuFlash's colormap directory (" + colormapdirectory + ") doesn't exist", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                b_Open_ROM_File.Enabled = false;
            }
            else
            {
                // coldfire.map is used unless the user's appearance settings name another default
                // colormap.
                string colormapfilename = "coldfire.map";
                REG_start_dir = Registry.CurrentUser.OpenSubKey("SOFTWARE\\OpenECU\\EcuFlash\\appearance\\colormaps");
                if (REG_start_dir != null)
                {
                    try
                    {
                        colormapfilename = REG_start_dir.GetValue("default colormap").ToString();
                    }
                    catch (Exception) { }
                    REG_start_dir.Close();
                }

                try
                {
                    // Each line needs at least three space-separated integers, read as red, green
                    // and blue into the next ColorMap row; RemoveEmptyEntries lets several spaces
                    // separate them. A short or non-numeric line, or a file longer than the 4096
                    // rows ColorMap holds, throws into the catch below. That keeps the rows read
                    // so far and leaves ColorMap_count at the number of complete rows.
                    System.IO.StreamReader ColorMapFile = new System.IO.StreamReader(Path.Combine(colormapdirectory, colormapfilename));
                    ColorMap_count = 0;
                    while (ColorMapFile.Peek() >= 0)
                    {
                        string[] RGB = ColorMapFile.ReadLine().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        ColorMap[ColorMap_count, 0] = int.Parse(RGB[0]);
                        ColorMap[ColorMap_count, 1] = int.Parse(RGB[1]);
                        ColorMap[ColorMap_count, 2] = int.Parse(RGB[2]);
                        ColorMap_count++;
                    }
                    // After this decrement ColorMap_count is the index of the last row rather than
                    // a count: a 256-line file leaves 255, and an empty file leaves -1.
                    ColorMap_count--;
                    ColorMapFile.Close();
                }
                catch (Exception)
                {
                    MessageBox.Show("There is a problem loading the colormap file: " + colormapdirectory + "\\" + colormapfilename, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            #endregion

            #region settings
            // CreateSubKey opens the LiveTuna key or creates it, so a first run gets an empty key.
            // Every setting below reads its value and, on any exception, falls back to a default
            // and writes it back so the next launch finds it. An absent value makes GetValue
            // return null and ToString throw, which takes the same path as a value that won't
            // parse. Floats are parsed with the invariant culture, so a stored "0.5" reads as one
            // half.
            RegistryKey livetunakey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\LiveTuna");
            try
            {
                WOT_TPS_Threshold = float.Parse(livetunakey.GetValue("WOT_TPS_Threshold").ToString(), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                WOT_TPS_Threshold = DefaultConfigValues.WOT_TPS_Threshold;
                livetunakey.SetValue("WOT_TPS_Threshold", WOT_TPS_Threshold);
            }

            try
            {
                WOT_Time_Threshold = float.Parse(livetunakey.GetValue("WOT_Time_Threshold").ToString(), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                WOT_Time_Threshold = DefaultConfigValues.WOT_Time_Threshold;
                livetunakey.SetValue("WOT_Time_Threshold", WOT_Time_Threshold);
            }

            try
            {
                // bool.Parse accepts "True" or "False" in any letter case; anything else resets
                // the flag to false.
                Automatically_Start_Logging = bool.Parse(livetunakey.GetValue("Automatically_Start_Logging").ToString());
            }
            catch (Exception)
            {
                Automatically_Start_Logging = false;
                livetunakey.SetValue("Automatically_Start_Logging", Automatically_Start_Logging);
            }

            try
            {
                // Becomes the graph refresh timer's Interval in milliseconds at the end of Load,
                // so a stored value must be at least 1 for that assignment to succeed.
                Graph_Update_Period = int.Parse(livetunakey.GetValue("Graph_Update_Period").ToString());
            }
            catch (Exception)
            {
                Graph_Update_Period = DefaultConfigValues.Graph_Update_Period;
                livetunakey.SetValue("Graph_Update_Period", Graph_Update_Period);
            }

            try
            {
                // Each gear ratio defaults to 0.0 and is written back as 0 when missing.
                Gear_Ratio_1st = float.Parse(livetunakey.GetValue("Gear_Ratio_1st").ToString(), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                Gear_Ratio_1st = 0.0f;
                livetunakey.SetValue("Gear_Ratio_1st", Gear_Ratio_1st);
            }

            try
            {
                Gear_Ratio_2nd = float.Parse(livetunakey.GetValue("Gear_Ratio_2nd").ToString(), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                Gear_Ratio_2nd = 0.0f;
                livetunakey.SetValue("Gear_Ratio_2nd", Gear_Ratio_2nd);
            }
            try
            {
                Gear_Ratio_3rd = float.Parse(livetunakey.GetValue("Gear_Ratio_3rd").ToString(), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                Gear_Ratio_3rd = 0.0f;
                livetunakey.SetValue("Gear_Ratio_3rd", Gear_Ratio_3rd);
            }
            try
            {
                Gear_Ratio_4th = float.Parse(livetunakey.GetValue("Gear_Ratio_4th").ToString(), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                Gear_Ratio_4th = 0.0f;
                livetunakey.SetValue("Gear_Ratio_4th", Gear_Ratio_4th);
            }
            try
            {
                Gear_Ratio_5th = float.Parse(livetunakey.GetValue("Gear_Ratio_5th").ToString(), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                Gear_Ratio_5th = 0.0f;
                livetunakey.SetValue("Gear_Ratio_5th", Gear_Ratio_5th);
            }
            try
            {
                Gear_Ratio_6th = float.Parse(livetunakey.GetValue("Gear_Ratio_6th").ToString(), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                Gear_Ratio_6th = 0.0f;
                livetunakey.SetValue("Gear_Ratio_6th", Gear_Ratio_6th);
            }
            try
            {
                Omni4BAR = Boolean.Parse(livetunakey.GetValue("Omni4BAR").ToString());
            }
            catch (Exception)
            {
                Omni4BAR = false;
                livetunakey.SetValue("Omni4BAR", Omni4BAR);
            }
            try
            {
                AFR_Calc_Adder = float.Parse(livetunakey.GetValue("AFR_Calc_Adder").ToString(), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                // A missing adder becomes 10.0 and a missing multiplier 5.99; the field
                // initialisers hold only until these reads run.
                AFR_Calc_Adder = 10.0f;
                livetunakey.SetValue("AFR_Calc_Adder", AFR_Calc_Adder);
            }
            try
            {
                AFR_Calc_Multi = float.Parse(livetunakey.GetValue("AFR_Calc_Multi").ToString(), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                AFR_Calc_Multi = 5.99f;
                livetunakey.SetValue("AFR_Calc_Multi", AFR_Calc_Multi);
            }
            try
            {
                // Stored as text with a percent sign. TrimEnd strips trailing '%' and spaces
                // before parsing and the result is divided by 100, so "20 %" gives 0.20 and "5"
                // gives 0.05. The default is written back in that same text form.
                Range_Check = float.Parse(livetunakey.GetValue("Range_Check").ToString().TrimEnd('%',' '), CultureInfo.InvariantCulture) / 100;
            }
            catch (Exception)
            {
                Range_Check = 0.20f;
                livetunakey.SetValue("Range_Check", "20 %");
            }

            try
            {
                // RAM addresses are stored as bare hex digits: "1A2B" parses to 6699, while a "0x"
                // prefix fails the HexNumber parse and resets the address to 0.
                Custom_Log_1_RAM_Address = UInt32.Parse(livetunakey.GetValue("Custom_Log_1_RAM_Address").ToString(), System.Globalization.NumberStyles.HexNumber);
            }
            catch (Exception)
            {
                Custom_Log_1_RAM_Address = 0;
                livetunakey.SetValue("Custom_Log_1_RAM_Address", Custom_Log_1_RAM_Address.ToString());
            }
            try
            {
                Custom_Log_2_RAM_Address = UInt32.Parse(livetunakey.GetValue("Custom_Log_2_RAM_Address").ToString(), System.Globalization.NumberStyles.HexNumber);
            }
            catch (Exception)
            {
                Custom_Log_2_RAM_Address = 0;
                livetunakey.SetValue("Custom_Log_2_RAM_Address", Custom_Log_2_RAM_Address.ToString());
            }
            try
            {
                Custom_Log_3_RAM_Address = UInt32.Parse(livetunakey.GetValue("Custom_Log_3_RAM_Address").ToString(), System.Globalization.NumberStyles.HexNumber);
            }
            catch (Exception)
            {
                Custom_Log_3_RAM_Address = 0;
                livetunakey.SetValue("Custom_Log_3_RAM_Address", Custom_Log_3_RAM_Address.ToString());
            }
            try
            {
                // Requested byte counts are plain decimal, and a missing or bad count becomes 0.
                Custom_Log_1_Requested_Bytes = UInt32.Parse(livetunakey.GetValue("Custom_Log_1_Requested_Bytes").ToString());
            }
            catch (Exception)
            {
                Custom_Log_1_Requested_Bytes = 0;
                livetunakey.SetValue("Custom_Log_1_Requested_Bytes", Custom_Log_1_Requested_Bytes.ToString());
            }
            try
            {
                Custom_Log_1_Signed = Boolean.Parse(livetunakey.GetValue("Custom_Log_1_Signed").ToString());
            }
            catch (Exception)
            {
                Custom_Log_1_Signed = false;
                livetunakey.SetValue("Custom_Log_1_Signed", Custom_Log_1_Signed);
            }
            try
            {
                Custom_Log_2_Requested_Bytes = UInt32.Parse(livetunakey.GetValue("Custom_Log_2_Requested_Bytes").ToString());
            }
            catch (Exception)
            {
                Custom_Log_2_Requested_Bytes = 0;
                livetunakey.SetValue("Custom_Log_2_Requested_Bytes", Custom_Log_2_Requested_Bytes.ToString());
            }
            try
            {
                Custom_Log_2_Signed = Boolean.Parse(livetunakey.GetValue("Custom_Log_2_Signed").ToString());
            }
            catch (Exception)
            {
                Custom_Log_2_Signed = false;
                livetunakey.SetValue("Custom_Log_2_Signed", Custom_Log_2_Signed);
            }
            try
            {
                Custom_Log_3_Requested_Bytes = UInt32.Parse(livetunakey.GetValue("Custom_Log_3_Requested_Bytes").ToString());
            }
            catch (Exception)
            {
                Custom_Log_3_Requested_Bytes = 0;
                livetunakey.SetValue("Custom_Log_3_Requested_Bytes", Custom_Log_3_Requested_Bytes.ToString());
            }
            try
            {
                Custom_Log_3_Signed = Boolean.Parse(livetunakey.GetValue("Custom_Log_3_Signed").ToString());
            }
            catch (Exception)
            {
                Custom_Log_3_Signed = false;
                livetunakey.SetValue("Custom_Log_3_Signed", Custom_Log_3_Signed);
            }

            try
            {
                // SerialPort_DataReceived searches this text for "UEGO Inline", "UEGO", "LC1/LM1"
                // or "ZT2" to pick its parser. The empty default matches none of them, so received
                // data is not parsed.
                WB02_COM_Port = livetunakey.GetValue("WB02_COM_Port").ToString();
            }
            catch (Exception)
            {
                WB02_COM_Port = "";
                livetunakey.SetValue("WB02_COM_Port", WB02_COM_Port);
            }
            try
            {
                // Any text other than exactly "Celcius" makes the live labels show temperatures
                // converted with × 1.8 + 32.
                TempScaling = livetunakey.GetValue("TempScaling").ToString();
            }
            catch (Exception)
            {
                TempScaling = "Celcius";
                livetunakey.SetValue("TempScaling", TempScaling);
            }
            try
            {
                Log_Directory = livetunakey.GetValue("Log_Directory").ToString();
            }
            catch (Exception)
            {
                // Without a saved log folder, the folder holding the executable is used and
                // stored.
                Log_Directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                livetunakey.SetValue("Log_Directory", Log_Directory);
            }
            livetunakey.Close();
            #endregion
            // Ticks every 250 ms on the UI thread to refresh the live labels, poll the J2534
            // device and redraw live tracing.
            GUI_update_timer = new System.Windows.Forms.Timer();
            GUI_update_timer.Interval = 250;
            GUI_update_timer.Tick += new System.EventHandler(GUI_update_timer_Tick);
            GUI_update_timer.Start();

            // The version check runs on its own lowest-priority thread so a slow download doesn't
            // hold up the form; its failures are swallowed inside version_update_check.
            version_update_check_thread = new Thread(version_update_check);
            version_update_check_thread.Priority = System.Threading.ThreadPriority.Lowest;
            version_update_check_thread.Name = "Version Update Thread";
            version_update_check_thread.Start();

            // All three visualiser tabs share the same logs array object, so entries filled in
            // later are visible to them. number_of_logs is an int, so each tab gets only its value
            // at this moment. Each tab also gets the same three callbacks into this form.
            logVis1.parent = tabPage2;
            logVis1.logs = logs;
            logVis1.number_of_logs = number_of_logs;
            logVis1.main_window = this;
            logVis1.MapTracerCallback = MapTrace;
            logVis1.KnockHistogramCallback = KnockHistogram;
            logVis1.Syncronise_Log_TO_MainCallback = Syncronise_Log_TO_Main;			
			
			logVis2.parent = tabPage3;
            logVis2.logs = logs;
            logVis2.number_of_logs = number_of_logs;
            logVis2.main_window = this;
            logVis2.MapTracerCallback = MapTrace;
            logVis2.KnockHistogramCallback = KnockHistogram;
            logVis2.Syncronise_Log_TO_MainCallback = Syncronise_Log_TO_Main;
			
			logVis3.parent = tabPage4;
            logVis3.logs = logs;
            logVis3.number_of_logs = number_of_logs;
            logVis3.main_window = this;
            logVis3.MapTracerCallback = MapTrace;
            logVis3.KnockHistogramCallback = KnockHistogram;
            logVis3.Syncronise_Log_TO_MainCallback = Syncronise_Log_TO_Main;

            // An existing timer is reused, but the Tick handler is added again each time this
            // runs. The interval comes from the Graph_Update_Period setting read above.
            if (refresh_graphs_timer == null)
            {
                refresh_graphs_timer = new System.Windows.Forms.Timer();
            }

            refresh_graphs_timer.Interval = Graph_Update_Period;
            refresh_graphs_timer.Tick += new System.EventHandler(refresh_graphs_timer_Tick);
            refresh_graphs_timer.Start();
        }

		/// <summary>
		/// Because InvokeMember looks the property up on the Control type with NonPublic, Instance
		/// and SetProperty flags, it reaches the protected DoubleBuffered setter of any control
		/// passed in.
		/// </summary>
		public static void SetDoubleBuffered(System.Windows.Forms.Control control)
		{
			typeof(System.Windows.Forms.Control).InvokeMember("DoubleBuffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.SetProperty, null, control, new object[] { true });
		}

        /// <summary>
        /// SerialPort raises this on a worker thread rather than the UI thread, and it keeps its
        /// results in static fields: text fragments build up in indata between calls and each
        /// parsed reading replaces serial_afr. "UEGO Inline" must be tested before "UEGO" because
        /// the shorter text matches both port names.
        /// </summary>
        private static void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                SerialPort sp = (SerialPort)sender;
                Write_Debug_Log_Entry(Environment.NewLine + "serial event: " + WB02_COM_Port.ToString());
                if (!sp.IsOpen)
                {
                    Write_Debug_Log_Entry("serial bytes to read: is closed");
                }
                else
                {
                    Write_Debug_Log_Entry("serial bytes to read: " + sp.BytesToRead.ToString());
                    if (WB02_COM_Port.Contains("UEGO Inline"))
                    {
                        int indataposition;
                        string sp_data;
                        indataposition = 0;
                        // Polls every 10 ms, appending whatever text has arrived, until a
                        // tab-prefixed Ready marker appears at index 3 or later or the port
                        // closes. LastIndexOf finds the newest marker, so older complete messages
                        // left in the buffer are skipped.
                        do //wait for the "ready" data to come in so we can finish the message and know where it begins
                        {
                            Thread.Sleep(10);
                            if (sp.IsOpen)
                            {
                                indata = indata + sp.ReadExisting();
                                if (indata.Length > 0)
                                {
                                    Write_Debug_Log_Entry("UEGO Inline read string: " + indata);
                                    string bytestring = "";
                                    for (int indataindex = 0; indataindex < indata.Length; indataindex++)
                                        bytestring = bytestring + ((byte)indata[indataindex]).ToString("X2") + " ";
                                    Write_Debug_Log_Entry("UEGO Inline read bytes: " + bytestring);
                                }
                                indataposition = indata.LastIndexOf("\tReady", indata.Length);
                                Write_Debug_Log_Entry("UEGO Inline Ready index: " + indataposition.ToString());
                            }
                        } while (indataposition < 3 && sp.IsOpen);
                        if (sp.IsOpen)
                        {
                            // The reading is the text between the last line break before the
                            // marker and the marker itself. A newline is looked for first and a
                            // carriage return only when there is none. For a buffer "0.85\tReady"
                            // there is no break, so the whole prefix "0.85" is taken.
                            int previous_ready_cr_index = indata.LastIndexOf("\n", indataposition);
                            if (previous_ready_cr_index == -1) previous_ready_cr_index = indata.LastIndexOf("\r", indataposition);
                            Write_Debug_Log_Entry("UEGO Inline previous_ready_cr index: " + previous_ready_cr_index.ToString());
                            if (previous_ready_cr_index == -1)
                                sp_data = indata.Substring(0, indataposition);
                            else
                                sp_data = indata.Substring(previous_ready_cr_index + 1, indataposition - previous_ready_cr_index - 1);
                            Write_Debug_Log_Entry("UEGO Inline AFR: " + sp_data);
                            // Drops everything through the six-character marker so the next call
                            // starts at the following message.
                            indata = indata.Substring(indataposition + 6);
                            sp_data = sp_data.Trim(); //trim whitespace (mostly significant at the end)
                            float serial_afr_result;
                            // AllowDecimalPoint alone rejects signs and exponents, and the Trim
                            // above removes surrounding whitespace. A failed parse leaves
                            // serial_afr at its previous reading; a parsed 0.85 is stored as 0.85
                            // × 14.7 = 12.495.
                            if (float.TryParse(sp_data, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out serial_afr_result))
                            {
                                serial_afr = serial_afr_result * 14.7f;
                            }
                        }
                    }
                    else if (WB02_COM_Port.Contains("UEGO"))
                    {
                        string sp_data;
                        int indataposition = 0;
                        Write_Debug_Log_Entry("UEGO bytes to read: " + sp.BytesToRead.ToString());
                        // Same polling, but here a message ends at a newline found at index 3 or
                        // later, again the newest one.
                        do //wait for the data to come in
                        {
                            Thread.Sleep(10);
                            if (sp.IsOpen)
                            {
                                indata = indata + sp.ReadExisting();
                                indataposition = indata.LastIndexOf("\n", indata.Length);
                                if (indata.Length > 0)
                                {
                                    Write_Debug_Log_Entry("UEGO read string: " + indata);
                                    string bytestring = "";
                                    for (int indataindex = 0; indataindex < indata.Length; indataindex++)
                                        bytestring = bytestring + ((byte)indata[indataindex]).ToString("X2") + " ";
                                    Write_Debug_Log_Entry("UEGO read bytes: " + bytestring);
                                }
                            }
                        } while (indataposition < 3 && sp.IsOpen);
                        if (sp.IsOpen)
                        {
                            // The message runs from just after the previous newline through this
                            // one, and the Trim then strips the newline. For "13.2\n" no earlier
                            // newline exists, so Substring(0, 5) gives "13.2\n" and the Trim gives
                            // "13.2". Text after the newline stays in indata for the next call.
                            int previous_cr_index = indata.LastIndexOf("\n", indataposition - 1);
                            if (previous_cr_index == -1)
                                sp_data = indata.Substring(0, indataposition + 1);
                            else
                                sp_data = indata.Substring(previous_cr_index + 1, indataposition - previous_cr_index);
                            indata = indata.Substring(indataposition + 1); //indata is now every character following the current message
                            sp_data = sp_data.Trim(); //trim whitespace (mostly significant at the end)
                            Write_Debug_Log_Entry("UEGO read afr: " + sp_data);
                            float new_serial_afr;
                            if (float.TryParse(sp_data, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out new_serial_afr))
                            {
                                serial_afr = new_serial_afr;
                            }
                        }
                    }
                    else if (WB02_COM_Port.Contains("LC1/LM1"))
                    {
                        Write_Debug_Log_Entry("LM1 readbytes: " + sp.BytesToRead.ToString());
                        // When more than 18 bytes are waiting, the oldest ones are read into a
                        // scratch array and discarded so that only the newest 18 remain to scan.
                        if (sp.BytesToRead > 18)
                        {
                            char[] c = new char[sp.BytesToRead];
                            sp.Read(c, 0, sp.BytesToRead - 18);
                        }
                        Write_Debug_Log_Entry("LM1/LC1 readbytes: " + sp.BytesToRead.ToString());
                        for (int i = 0; i < sp.BytesToRead; i++)
                        {
                            byte b = (byte)sp.ReadByte();
                            Write_Debug_Log_Entry("LM1/LC1 byte: " + b.ToString("X2"));
                            // A byte that matches 0xA2 under the 0xA2 mask starts a two-byte
                            // header, and the second byte must have its top bit set. The payload
                            // length is bit 0 of the first byte times 128 plus the low seven bits
                            // of the second, read as two-byte words: header bytes B2 84 give 0 ×
                            // 128 + 4 = 4, so two words.
                            if ((b & 0xA2) == 0xA2) //2 byte ISP2
                            {
                                Write_Debug_Log_Entry("ISP2 possible");
                                byte b2 = (byte)sp.ReadByte();
                                Write_Debug_Log_Entry("ISP2 LM1/LC1 lb header: " + b2.ToString("X2"));
                                if ((b2 & 0x80) == 0x80) //it is ISP2
                                {
                                    Write_Debug_Log_Entry("ISP2 definite");
                                    int PDU_Len = (b & 0x01) * 128 + (b2 & 0x7F);
                                    Write_Debug_Log_Entry("ISP2 LM1/LC1 PDU_Len: " + PDU_Len.ToString());
                                    for (int j = 0; j < PDU_Len; j += 2)
                                    {
                                        byte hb = (byte)sp.ReadByte();
                                        byte lb = (byte)sp.ReadByte();
                                        Write_Debug_Log_Entry("ISP2 LM1/LC1 hb: " + hb.ToString("X2"));
                                        Write_Debug_Log_Entry("ISP2 LM1/LC1 lb: " + lb.ToString("X2"));
                                        // A word whose high byte matches either mask is a reading
                                        // header. Bits 2 to 4 of hb (mask 28) form Status, and the
                                        // multiplier is hb bit 0 times 128 plus the low seven bits
                                        // of lb. A nonzero Status sets serial_afr to 0. A zero
                                        // Status reads the next word as the reading, and j
                                        // advances two more to count it.
                                        if (((hb & 0xC2) == 0x42) || ((hb & 0xA2) == 0x80))
                                        {
                                            int Status = (hb & 28) >> 2;
                                            Write_Debug_Log_Entry("ISP2 LM1/LC1 Status: " + Status.ToString());
                                            int AFRmulti = (hb & 0x01) * 128 + (lb & 0x7F);
                                            Write_Debug_Log_Entry("ISP2 LM1/LC1 AFR multi: " + AFRmulti.ToString());
                                            if (Status != 0) //AFR Reserved values or sensor error (valid but useless data)
                                                serial_afr = 0;
                                            else
                                            {
                                                j += 2;
                                                byte hb_afr = (byte)sp.ReadByte(); //AFR High Byte
                                                byte lb_afr = (byte)sp.ReadByte(); //AFR Low Byte
                                                // The reading word is combined as ((hb_afr & 0x3E)
                                                // >> 1) × 256 + (hb_afr bit 0) × 128 + (lb_afr &
                                                // 0x7F). Then 500 is added and the sum is scaled by
                                                // the multiplier over 10000: bytes 02 00 with a
                                                // multiplier of 100 give (256 + 500) × 100 / 10000 =
                                                // 7.56.
                                                serial_afr = (((hb_afr & 0x3E) >> 1) * 256 + (hb_afr & 0x01) * 128 + (lb_afr & 0x7F) + 500) * AFRmulti / 10000.0f;
                                                Write_Debug_Log_Entry("ISP2 LM1/LC1 AFR: " + serial_afr.ToString());
                                            }
                                        }
                                    }

                                }
                            }
                            else if ((b & 0xA2) == 0x80) //1 byte ISP1/LM1
                            {
                                // A byte matching 0x80 under the 0xA2 mask, followed by a byte
                                // with its top bit clear, is the single-word form. Status and
                                // multiplier come from this header pair itself, and the next two
                                // bytes are the reading, combined with the same formula as above.
                                Write_Debug_Log_Entry("ISP1/LM1 possible");
                                byte b2 = (byte)sp.ReadByte();
                                Write_Debug_Log_Entry("ISP1/LM1 byte: " + b2.ToString("X2"));
                                if ((b2 & 0x80) == 0x00) //it is ISP1/LM1
                                {
                                    Write_Debug_Log_Entry("ISP1/LM1 definite");
                                    int Status = (b & 28) >> 2;
                                    Write_Debug_Log_Entry("ISP1/LM1 Status: " + Status.ToString());
                                    int AFRmulti = (b & 0x01) * 128 + (b2 & 0x7F);
                                    Write_Debug_Log_Entry("ISP1/LM1 AFR multi: " + AFRmulti.ToString());
                                    if (Status != 0) //AFR Reserved values or sensor error (valid but useless data)
                                        serial_afr = 0;
                                    else
                                    {
                                        byte hb_afr = (byte)sp.ReadByte(); //AFR High Byte
                                        byte lb_afr = (byte)sp.ReadByte(); //AFR Low Byte
                                        serial_afr = (((hb_afr & 0x3E) >> 1) * 256 + (hb_afr & 0x01) * 128 + (lb_afr & 0x7F) + 500) * AFRmulti / 10000.0f;
                                        Write_Debug_Log_Entry("ISP1/LM1 AFR: " + serial_afr.ToString());
                                    }
                                }
                            }
                        }
                        Write_Debug_Log_Entry("LC1/LM1 done");

                    }
                    else if (WB02_COM_Port.Contains("ZT2"))
                    {
                        Write_Debug_Log_Entry(Environment.NewLine + "ZT2 bytes to read: " + sp.BytesToRead.ToString());
                        // Keeps only the newest 17 waiting bytes, reading and discarding older
                        // ones.
                        if (sp.BytesToRead > 17)
                        {
                            char[] c = new char[sp.BytesToRead];
                            sp.Read(c, 0, sp.BytesToRead - 17);
                        }
                        Write_Debug_Log_Entry("ZT2 bytes to read: " + sp.BytesToRead.ToString());
                        for (int i = 0; i < sp.BytesToRead; i++)
                        {
                            byte b1 = (byte)sp.ReadByte();
                            Write_Debug_Log_Entry("ZT2 b1 byte: " + b1.ToString());
                            // A reading is the byte that follows the sequence 0, 1, 2, in tenths,
                            // so a byte of 125 stores 12.5. A byte that breaks the sequence is
                            // consumed and scanning continues after it.
                            if (b1 == 0)
                            {
                                byte b2 = (byte)sp.ReadByte();
                                Write_Debug_Log_Entry("ZT2 b2 byte: " + b2.ToString());
                                if (b2 == 1)
                                {
                                    byte b3 = (byte)sp.ReadByte();
                                    Write_Debug_Log_Entry("ZT2 b3 byte: " + b3.ToString());
                                    if (b3 == 2)
                                    {
                                        int AFR = sp.ReadByte();
                                        Write_Debug_Log_Entry("ZT2 afr: " + AFR.ToString());
                                        serial_afr = AFR / 10.0f;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Any exception from reading or parsing in the branches above ends up here and is
                // shown in a message box raised from the serial worker thread.
                MessageBox.Show("Serial receive error: " + exc.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Used for sourcing data from the local ROM (when replaying logs).
        /// Utilises the same methods we use to query the vehicle.
        /// </summary>
        public byte[] LocalROM_Query(UInt32 address, UInt32 length)
        {
            // Seeks to the absolute byte address in the open ROM file and reads length bytes, so
            // LocalROM must already be open. If the file ends early, Read returns fewer bytes and
            // the rest of the array stays zero.
            byte[] returndata = new byte[length];
            LocalROM.Seek(address, System.IO.SeekOrigin.Begin);
            LocalROM.Read(returndata, 0, (int)length);
            return returndata;
        }

        /// <summary>
        /// The file matching xmlid is pushed, then the first include it names is loaded the same
        /// way. For a chain where A includes B and B includes C, the stack holds A, B, C with C on
        /// top. If any id in the chain has no file, a message is shown and null comes back as the
        /// result.
        /// </summary>
        private Stack XML_Load_XMLID(Stack _xmlStack, string xmlid) //used for sourcing the xml from EcuFlash's metadata directory
        {
            //Let's look @ the xml files in the metadatadirectory...if we find the xmlid we want, push it to the stack...load it up, then keep going for any preceding xmlids...
            XmlDocument xml = null;
            // Definitions are looked up in a fixed vendor subfolder of the metadata folder, or in
            // the metadata folder itself when that subfolder is absent. GetFiles searches only the
            // top level of the chosen folder.
            DirectoryInfo metadatadirectory = new DirectoryInfo(Path.Combine(rommetadata_directory, "mitsubishi", "evo") + Path.DirectorySeparatorChar);
            if (!metadatadirectory.Exists)
            {
                metadatadirectory = new DirectoryInfo(rommetadata_directory + Path.DirectorySeparatorChar);
            }

            FileInfo[] metadata_xmlFiles = metadatadirectory.GetFiles("*.xml");
            foreach (FileInfo metadata_fileInfo in metadata_xmlFiles)
            {
                XmlDocument test_xml = new XmlDocument();
                // A file that fails to parse is recorded in errors_so_far and makes the error
                // button visible. Its document stays empty, has no xmlid element and is passed
                // over.
                try
                {
                	test_xml.Load(metadatadirectory.ToString() + metadata_fileInfo.Name);
                }
                catch (System.Xml.XmlException e)
                {
                	errors_so_far += metadatadirectory.ToString() + metadata_fileInfo.Name + ":" + e.Message + "\n";
                	toolStripSplitButton1.Visible = true;
                }
                XmlNodeList xmlid_nodes = test_xml.GetElementsByTagName("xmlid");
                if (xmlid_nodes.Count > 0)
                {
                    // Only the first xmlid element's first text child is compared,
                    // case-sensitively, and the first match in the order GetFiles returns wins.
                    if (xmlid_nodes[0].FirstChild.Value.Equals(xmlid))
                    {
                        xml = test_xml;
                        break;
                    }
                }
            }

            if (xml == null)
            {
                // With an empty stack the missing id is the one first asked for. Otherwise the top
                // of the stack is the file that included it, and its BaseURI is cut after the last
                // '/' to show just the file name.
                if (_xmlStack.Count == 0) MessageBox.Show("ERROR: No definition file exists for \"" + xmlid + "\"");
                else
                {
                    int last_slash = (((XmlDocument)_xmlStack.Peek()).BaseURI).LastIndexOf('/');
                    MessageBox.Show("ERROR: Definition file \"" + (((XmlDocument)_xmlStack.Peek()).BaseURI).Substring(last_slash + 1) + "\" includes \"" + xmlid +
                                    "\" which isn't represented by any of the xml files in your metadata directory");
                }
                return null;
            }
            // A clone is pushed, so each stack entry is a separate copy of the loaded document.
            _xmlStack.Push(xml.Clone());

            // Only the first include element is followed. The nested call's result replaces
            // _xmlStack, so a missing include deeper down makes this call return null as well. XML
            // and file-not-found exceptions from deeper loads are recorded in errors_so_far
            // instead of being thrown.
            XmlNodeList include_nodes = xml.GetElementsByTagName("include");
            if (include_nodes.Count > 0)
            {
                try
                {
                	_xmlStack = XML_Load_XMLID(_xmlStack, include_nodes[0].FirstChild.Value);
                }
                catch (System.Xml.XmlException e)
                {
                	errors_so_far += metadatadirectory.ToString() + include_nodes[0].FirstChild.Value + ":" + e.Message + "\n";
                	toolStripSplitButton1.Visible = true;
                }
                catch (System.IO.FileNotFoundException e)
                {
                	errors_so_far += metadatadirectory.ToString() + include_nodes[0].FirstChild.Value + ":" + e.Message + "\n";
                	toolStripSplitButton1.Visible = true;
                }
            }
            return _xmlStack;
        }
          
    }
}
