/*
 * Manages a ROM tuning session from the form: opening or closing a ROM file, connecting to the ECU
 * for live tuning, reacting to map selection, and evaluating small arithmetic expressions. The
 * text of b_Open_ROM_File and b_Connect serves as each button's state, so each handler branches on
 * the exact caption and then sets the next one. Connecting compares a checksum between LocalROM
 * and the ECU, sets a flag in ECU memory, and copies every listed map into its RAM block. It then
 * points each non-1D map at that block. Every ECU transaction runs under a lock on
 * ECU_Communications, and closing the ROM nulls maps and scalings, which the connect path reads
 * through MapSelector.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using Microsoft.Win32;
using ZedGraph;

namespace QuavaRex
{
    #region "..:: Live_Tuner ::.."
    public partial class Live_Tuner : System.Windows.Forms.Form
    {
        /// <summary>
        /// Acts on the caption: "Open ROM File" prepares and shows the file dialog, and "Save &amp;
        /// Close ROM" tears the session down. This method does not read the dialog's result.
        /// </summary>
        private void Open_Close_ROM()
        {
            // Stays false unless the user declines to stop logging, and is the only thing that can
            // block the teardown below.
            bool cancel_close = false;
            if (b_Open_ROM_File.Text.Equals("Open ROM File"))
            {
                openROMFileDialog.Title = "Open ROM File";
                openROMFileDialog.Filter = "ROMFiles|*.hex;*.bin";
                // CreateSubKey opens the key or creates it, so on first use GetValue returns null
                // rather than throwing.
                RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\LiveTuna");
                Object val = key.GetValue("Last ROM");
                key.Close();
                if (val != null)
                {
                    // Splits the saved path at its last separator, so "C:\roms\car.bin" gives
                    // InitialDirectory "C:\roms" and FileName "car.bin". A value with no separator
                    // leaves the dialog's defaults.
                    int idx = val.ToString().LastIndexOf(Path.DirectorySeparatorChar);
                    if (idx != -1)
                    {
                        openROMFileDialog.InitialDirectory = val.ToString().Remove(idx);
                        openROMFileDialog.FileName = val.ToString().Substring(idx + 1);
                    }
                }
                // Makes the dialog reject names of files or folders that do not exist.
                openROMFileDialog.CheckFileExists = true;
                openROMFileDialog.CheckPathExists = true;
                openROMFileDialog.ShowDialog();
            }
            else if (b_Open_ROM_File.Text.Equals("Save & Close ROM"))
            {
                if (logging)
                {
                    // Yes closes the serial port before Start_Stop_Logging runs. No sets
                    // cancel_close, so the ROM stays open and nothing below changes.
                    if (MessageBox.Show("Your still logging, do you want to stop?", "still logging", MessageBoxButtons.YesNo, MessageBoxIcon.Hand) == DialogResult.Yes)
                    {
                        // The null and IsOpen checks keep Close from being called on a missing or
                        // already closed port.
                        if (mySerialPort != null) { if (mySerialPort.IsOpen) { mySerialPort.Close(); } }
                        Start_Stop_Logging();
                    }
                    else { cancel_close = true; }
                }


                // Resets the captions and title, closes LocalROM, then disables and empties all
                // three grids.
                if(!cancel_close)
                {
                    b_Open_ROM_File.Text = "Open ROM File";
                    String ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    this.Text = "Live Tuner (build " + ver + ")";
                    LocalROM.Close();
                    enable_op20_buttons = false;
                    MapSelector.Enabled = false;
                    dataGridView1.Enabled = false;
                    dataGridView1.Rows.Clear();
                    dataGridView1.Columns.Clear();
                    dataGridView_X_Axis.Rows.Clear();
                    dataGridView_X_Axis.Columns.Clear();
                    dataGridView_Y_Axis.Rows.Clear();
                    dataGridView_Y_Axis.Columns.Clear();
                    // From here maps and scalings are null, so code that indexes maps needs them
                    // rebuilt before it runs again.
                    maps = null;
                    scalings = null;
                }
            }
        }

        /// <summary>
        /// Connect checks the checksum, reads the current alt map, fills MapSelector, uploads each
        /// map's rows, and then writes the pointer overrides. Disconnect clears the live tuner
        /// flag. Captions change only after every step has succeeded.
        /// </summary>
        private void b_Connect_Click(object sender, System.EventArgs e)
        {
            Write_Debug_Log_Entry(System.Environment.NewLine + "Connect & Live Tune start");
            if (b_Connect.Text.Equals("Connect and Live Tune"))
            {
                try
                {
                    // Reads the 4 bytes at 0x0BFF10 from the local ROM. They are compared byte by
                    // byte with the same 4 bytes read from the ECU, and any mismatch throws before
                    // anything is written to the ECU.
                    byte[] local = LocalROM_Query(0x0BFF10, 4);
                    Write_Debug_Log_Entry(System.Environment.NewLine + ".. local rom checksum: " + BitConverter.ToString(local));
                    byte[] ecu;
                    // The lock keeps other users of ECU_Communications from interleaving their
                    // traffic with this query.
                    lock (ECU_Communications) { ecu = _j2534.ISO15765_Mode23_Query(0x0BFF10, 4); }
                    Write_Debug_Log_Entry(System.Environment.NewLine + ".. ECU checksum: " + (ecu == null ? "none" : BitConverter.ToString(ecu)));
                    if (ecu == null) { throw new System.ApplicationException("Error: Couldn't retrieve the ECU Checksum\nPlease try again with the OP20 actually connected to the vehicle..."); }
                    for (int i = 0; i < 4; i++) { if (local[i] != ecu[i]) { throw new System.ApplicationException("Error: ECU Checksum doesn't match ROM checksum\nPlease try again with the actual ROM file you last flashed..."); } }
                    // Only the first byte returned from 0x808950 is kept. It is read before
                    // Populate_MapSelector runs.
                    lock (ECU_Communications) { Current_Alt_Map = _j2534.ISO15765_Mode23_Query(0x808950, 1)[0]; }
                    Write_Debug_Log_Entry(System.Environment.NewLine + ".. current alt map: " + Current_Alt_Map.ToString());
                    Populate_MapSelector();
                    Write_Debug_Log_Entry(System.Environment.NewLine + ".. poplate_mapselector");
                    // Sums x-axis-elements over every real map, which is one progress step per row
                    // written below. Two maps with 16 and 8 rows give a maximum of 24.
                    uint upload_size = 0;
                    foreach (string key in MapSelector.Items)
                    {
                        // The divider entry in the ComboBox is not a key in maps, so it is skipped
                        // here and in both loops below.
                        if (!key.Equals("---------------------- 'ALL' MAPS BELOW ----------------------"))
                        {
                            Hashtable map = (Hashtable)maps[key];
                            // Here the count is parsed from its string form.
                            upload_size += uint.Parse(map["x-axis-elements"].ToString());
                        }
                    }
                    // Panel1 is docked to fill the form so it covers the controls while the upload
                    // runs.
                    panel1.Dock = DockStyle.Fill;
                    panel1.Show();
                    panel1.BringToFront();
                    progressBar1.BringToFront();
                    progressBar1.Maximum = (int)(upload_size);
                    progressBar1.Step = 1;
                    progressBar1.Minimum = 0;
                    progressBar1.Value = 0;

                    // protect the ecu communications so the transactions cannot be split....
                    lock (ECU_Communications)
                    {
                        // we are connected, so let the ECU know that our live tuner is active...
                        Write_Activity_Log_Entry("80501A: 69");
                        Write_Debug_Log_Entry(Environment.NewLine + ".. writing live tuner flag");
                        // Writes 0x45 to 0x80501A; the activity log records it as 69, its decimal
                        // value. A nonzero result from Write_and_Verify means its retries ran out,
                        // and the message tells the user to power off.
                        if (_j2534.Write_and_Verify(0x80501A, new byte[] { 0x45 }, 1) != 0) { throw new System.ApplicationException("Error: Retry rewrite exceeded for 0x80501A\nECU Memory inconsistant!!\nYou should immediatley stop tuning and power off the car to clear Live Tuning state"); }
                        Write_Debug_Log_Entry(Environment.NewLine + ".. wrote live tuner flag");

                        // The upload sits inside the same lock as the flag write, so the whole
                        // upload runs as one uninterrupted sequence.
                        foreach (string key in MapSelector.Items)
                        {
                            // disallow uploading of multiple maps from a single selection point in the ComboBox
                            if (!key.Equals("---------------------- 'ALL' MAPS BELOW ----------------------"))
                            {
                                Write_Debug_Log_Entry("... uploading " + key);
                                Write_Activity_Log_Entry("... uploading " + key);
                                label1.Text = "... uploading " + key;
                                Hashtable map = (Hashtable)maps[key];
                                // Throwing here leaves the flag and any maps already uploaded in
                                // ECU memory. The catch below only hides the overlay.
                                if (map["lt-memory-blk"] == null) { throw new System.ApplicationException("Error: No lt-memory-blk attribute setup for map \"" + key + "\""); }
                                // The attribute is read as hex text, so "FFA000" gives 0xFFA000.
                                uint memblock = uint.Parse(map["lt-memory-blk"].ToString(), System.Globalization.NumberStyles.HexNumber);
                                byte[] data;
                                // These are direct unboxing casts, so the hashtable must hold
                                // boxed uint values. A boxed int would throw InvalidCastException.
                                uint x_elements = (uint)(map["x-axis-elements"]);
                                uint y_elements = (uint)(map["y-axis-elements"]);
                                uint elementsize = (uint)(map["element-size"]);

                                // if this map has a table header (sometimes it exists)
                                if (map["header"] != null)
                                {
                                    // The header is the bytes just before the map address. With a
                                    // 4-byte header at 0x1000, bytes 0x0FFC to 0x0FFF are written
                                    // at memblock, and the table data then starts at memblock + 4.
                                    uint map_table_header_length = (uint)(((byte[])map["header"]).Length);
                                    data = LocalROM_Query(uint.Parse(map["address"].ToString(), System.Globalization.NumberStyles.HexNumber) - map_table_header_length, map_table_header_length);
                                    Write_Activity_Log_Entry(memblock.ToString("X") + ": " + BitConverter.ToString(data));
                                    if (_j2534.Write_and_Verify(memblock, data, map_table_header_length) != 0) { throw new System.ApplicationException("Error: Retry rewrite exceeded for 0x" + memblock.ToString("X") + "\nECU Memory inconsistant!!\nYou should immediatley stop tuning and power off the car to clear Live Tuning state"); }
                                    memblock += map_table_header_length;
                                }

                                // Each row is y_elements * elementsize bytes, and row i starts at
                                // address + i * that size. With 16 columns of 2 bytes, a row is 32
                                // bytes and row 3 starts at address + 96.
                                for (int i = 0; i < x_elements; i++)
                                {
                                    data = LocalROM_Query(uint.Parse(map["address"].ToString(), System.Globalization.NumberStyles.HexNumber) + ((uint)(i) * y_elements * elementsize), y_elements * elementsize);
                                    Write_Activity_Log_Entry(memblock.ToString("X") + ": " + BitConverter.ToString(data));
                                    if (_j2534.Write_and_Verify(memblock, data, y_elements * elementsize) != 0) { throw new System.ApplicationException("Error: Retry rewrite exceeded for 0x" + memblock.ToString("X") + "\nECU Memory inconsistant!!\nYou should immediatley stop tuning and power off the car to clear Live Tuning state"); }
                                    memblock += y_elements * elementsize;

                                    // Sleep and DoEvents let the progress bar repaint. This all
                                    // runs on the UI thread while the lock is still held.
                                    progressBar1.PerformStep();
                                    System.Threading.Thread.Sleep(1);
                                    System.Windows.Forms.Application.DoEvents();
                                }
                            }
                        }// upload maps
                        // Hides the overlay once the last row of every map has been written,
                        // before the pointers are changed.
                        label1.Text = "";
                        panel1.SendToBack();
                        panel1.Hide();
                        panel1.Dock = DockStyle.None;

                        Write_Activity_Log_Entry("... writing memory pointer overrides");
                        Write_Debug_Log_Entry("... writing memory pointer overrides");
                        // A second pass that runs only after all data is in RAM. For each non-1D
                        // map it stores the block address at lt-memory-ptr, so no pointer is
                        // redirected to a block that is still being filled.
                        foreach (string key in MapSelector.Items)
                        {
                            if (!key.Equals("---------------------- 'ALL' MAPS BELOW ----------------------"))
                            {
                                Hashtable map = (Hashtable)maps[key];
                                if (!map["type"].ToString().Equals("1D"))
                                {
                                    if (map["lt-memory-ptr"] == null) { throw new System.ApplicationException("Error: No lt-memory-ptr attribute setup for map \"" + key + "\""); }
                                    uint memptr = uint.Parse(map["lt-memory-ptr"].ToString(), System.Globalization.NumberStyles.HexNumber);
                                    // Re-parsing gives the block's start address, not the value
                                    // advanced in the upload loop, so the pointer targets the
                                    // header when there is one.
                                    uint memblock = uint.Parse(map["lt-memory-blk"].ToString(), System.Globalization.NumberStyles.HexNumber);
                                    // Splits the address into 4 big-endian bytes, and each
                                    // subtraction strips the higher bytes. For example, 0x00FFA0C0
                                    // becomes 00 FF A0 C0.
                                    byte[] data = new byte[4] { (byte)(memblock >> 24), (byte)((memblock - ((memblock >> 24) << 24)) >> 16), (byte)((memblock - ((memblock >> 16) << 16)) >> 8), (byte)(memblock - ((memblock >> 8) << 8)) };
                                    Write_Activity_Log_Entry(memptr.ToString("X") + " (" + key + "): " + BitConverter.ToString(data));
                                    if (_j2534.Write_and_Verify(memptr, data, 4) != 0) { throw new System.ApplicationException("Error: Retry rewrite exceeded for 0x" + memptr.ToString("X") + "\nECU Memory inconsistant!!\nYou should immediatley stop tuning and power off the car to clear Live Tuning state"); }
                                }
                            }
                        }
                    }
                    // The connected state is set only when no step threw. Opening another ROM is
                    // then blocked until disconnect.
                    b_Connect.Text = "Disconnect";
                    b_Open_ROM_File.Enabled = false;
                    b_RAM_ROM_Compare.Enabled = true;
                    live_tuner_connected = true;
                    b_Erase_Code.Enabled = false;
                }
                catch (System.Exception err)
                {
                    // Any exception from parsing, casting, reading or writing ends up here. The
                    // button keeps its connect caption, so the user can retry, and ECU memory
                    // keeps whatever was already written.
                    panel1.SendToBack();
                    panel1.Hide();
                    panel1.Dock = DockStyle.None;
                    MessageBox.Show("Connect error: " + err.Message);
                }
            }
            // DISCONNECT
            else if (b_Connect.Text.Equals("Disconnect"))
            {
                try
                {
                    // Writing 0 clears the flag set by connect, under the same lock. On failure
                    // the caption stays "Disconnect" and live_tuner_connected stays true.
                    byte[] data = new byte[] { 0x00 };
                    lock (ECU_Communications) // protect the ecu communications so the transactions cannot be split....
                    {
                        Write_Activity_Log_Entry("80501A: " + BitConverter.ToString(data));
                        if (_j2534.Write_and_Verify(0x80501A, data, 1) != 0) { throw new System.ApplicationException("Error: Retry rewrite exceeded for 0x80501A\nECU Memory inconsistant!!\nYou should immediatley stop tuning and power off the car to clear Live Tuning state"); }
                    }
                    b_Connect.Text = "Connect and Live Tune";
                    b_RAM_ROM_Compare.Enabled = false;
                    b_Open_ROM_File.Enabled = true;
                    live_tuner_connected = false;
                    b_Erase_Code.Enabled = true;
                }
                catch (System.Exception err)
                {
                    MessageBox.Show("Disconnect error: " + err.Message);
                }
            }
        }

        private void MapSelector_SelectedValueChanged(object sender, System.EventArgs e)
        {
            // Choosing the divider entry changes nothing, so the last map stays shown.
            if (!MapSelector.Text.Equals("---------------------- 'ALL' MAPS BELOW ----------------------"))
            {
                // Currently_Selected_Map is set before Create_Axis and Fill_Table run, in that
                // order, and then the grid is scrolled back to its top-left corner.
                Currently_Selected_Map = MapSelector.Text;
                Create_Axis();
                Fill_Table();
                dataGridView1.ClearSelection();
                dataGridView1.Focus();
                panel2.VerticalScroll.Value = panel2.VerticalScroll.Minimum;
                panel2.HorizontalScroll.Value = panel2.HorizontalScroll.Minimum;
            }
        }

        /// <summary>
        /// Returns the first token of expr. That is a single character for + - * / ( ) or x, and
        /// otherwise the text before the first + - * / or ). "2.5*x" gives "2.5" and "10" gives
        /// "10". A '(', 'x' or space after a number is not a split point, so it stays in the token.
        /// An empty string throws, because expr[0] is read first.
        /// </summary>
        private static String nextToken(String expr)
        {
            int i = 0;
            String token;
            if (expr[i] == '+') { token = "+"; }
            else if (expr[i] == '-') { token = "-"; }
            else if (expr[i] == '*') { token = "*"; }
            else if (expr[i] == '/') { token = "/"; }
            else if (expr[i] == '(') { token = "("; }
            else if (expr[i] == ')') { token = ")"; }
            else if (expr[i] == 'x') { token = "x"; }
            else
            {
                // find the closest op, starting left to right
                int splitAt = expr.IndexOf('+');
                // If there is no '+', the split starts at the end, and each later operator found
                // can only move it earlier.
                if (splitAt < 0) { splitAt = expr.Length; }
                int nextOp = expr.IndexOf('-');
                if (nextOp >= 0 && nextOp < splitAt) { splitAt = nextOp; }
                nextOp = expr.IndexOf('*');
                if (nextOp >= 0 && nextOp < splitAt) { splitAt = nextOp; }
                nextOp = expr.IndexOf('/');
                if (nextOp >= 0 && nextOp < splitAt) { splitAt = nextOp; }
                nextOp = expr.IndexOf(')');
                if (nextOp >= 0 && nextOp < splitAt) { splitAt = nextOp; }
                // take the string up to our operator and call that our token
                if (splitAt >= 0) { token = expr.Substring(0, splitAt); }
                else { token = expr; }
            }
            return token;
        }

        /// <summary>
        /// Evaluates left to right with result as the accumulator. A number replaces result, and
        /// each operator evaluates its right operand recursively and combines it. '+' takes the
        /// whole rest as its operand, '-' stops at the next top-level + or -, '*' stops at + or -
        /// or after a bracketed group, and '/' also stops at a later * or /. "2*3+4" gives 2, then
        /// 2*3 = 6, then 6 + 4 = 10.
        /// </summary>
        private static float doMath(string expr)
        {
            float result = 0;
            int i = 0;
            String token;
            while (i < expr.Length)
            {
                token = nextToken(expr.Substring(i));
                if (token[0] == '(')
                {
                    int endparam = expr.IndexOf(')');
                    result = doMath(expr.Substring(i + 1, endparam));
                    i = i + expr.Substring(i + 1, endparam - 1).Length;
                }
                else if (token[0] == ')') { }
                else if (token[0] == '+') { result = result + doMath(expr.Substring(i + 1)); i = i + expr.Substring(i + 1).Length; }
                else if (token[0] == '-') { int term_end = i + 1; int parens_count = 0; while ((term_end < expr.Length) && ((parens_count > 0) || ((expr[term_end] != '+') && (expr[term_end] != '-')))) { if (expr[term_end] == '(') { parens_count++; } if (expr[term_end] == ')') { parens_count--; } term_end++; } result = result - doMath(expr.Substring(i + 1, term_end - i - 1)); i = i + expr.Substring(i + 1, term_end - i - 1).Length; }
                else if (token[0] == '*') { int term_end = i; bool done = false; while (!done) { if (expr[term_end] == '(') { int parens_count = 0; for (; term_end < expr.Length; term_end++) { if (expr[term_end] == '(') { parens_count++; } if (expr[term_end] == ')') { parens_count--; } if (parens_count == 0) { break; } } done = true; } else if (expr[term_end] == '-') { done = true; term_end--; } else if (expr[term_end] == '+') { done = true; term_end--; } term_end++; if (term_end >= expr.Length) { done = true; } } result = result * doMath(expr.Substring(i + 1, term_end - i - 1)); i = i + expr.Substring(i + 1, term_end - i - 1).Length; }
                else if (token[0] == '/') { int term_end = i; bool done = false; while (!done) { if (expr[term_end] == '(') { int parens_count = 0; for (; term_end < expr.Length; term_end++) { if (expr[term_end] == '(') { parens_count++; } if (expr[term_end] == ')') { parens_count--; } if (parens_count == 0) { break; } } done = true; } else if ((expr[term_end] == '-') || ((term_end > i) && ((expr[term_end] == '*') || (expr[term_end] == '/')))) { done = true; term_end--; } else if (expr[term_end] == '+') { done = true; term_end--; } term_end++; if (term_end >= expr.Length) { done = true; } } result = result / doMath(expr.Substring(i + 1, term_end - i - 1)); i = i + expr.Substring(i + 1, term_end - i - 1).Length; }
                else { result = Single.Parse(token, System.Globalization.CultureInfo.InvariantCulture); }
                // Each operator branch has already moved i past its operand. This adds the length
                // of the operator or number itself, as in "2*3+4", where i goes 0, 1, 3, 5.
                i = i + token.Length;
            }
            return result;
        }
        /// <summary>
        /// The same evaluator with a variable. result starts at x, so an empty or all-space
        /// expression returns x. Spaces before a token are skipped, and a token 'x' sets result to
        /// x. With x = 10, "x*2-1" gives 10, then 20, then 19.
        /// </summary>
        private static float doMath(string expr, float x)
        {
            float result = x;
            int i = 0;
            String token;
            while (i < expr.Length)
            {
                // Skips only the spaces before a token. Spaces inside the rest are handled by
                // nextToken and the operand scans.
                while ((i < expr.Length) && (expr[i] == ' ')) { i++; }
                if (i == expr.Length) { break; }
                token = nextToken(expr.Substring(i));
                if (token[0] == '(')
                {
                    // Counts nesting to find the matching ')', and endparam becomes the length of
                    // the inner text. For "(x+1)*2", the inner text is "x+1". If there is no
                    // match, endparam stays 0, the inner text is empty, and the group evaluates to
                    // x.
                    int parens_count = 1;
                    int endparam = 0;
                    for (int j = i + 1; j < expr.Length; j++)
                    {
                        if (expr[j] == '(') { parens_count++; }
                        if (expr[j] == ')') { parens_count--; }
                        if (parens_count == 0) { endparam = j - i - 1; break; }
                    }
                    result = doMath(expr.Substring(i + 1, endparam), x);
                    i = i + expr.Substring(i + 1, endparam).Length;
                }
                else if (token[0] == ')') { }
                else if (token[0] == '+') { result = result + doMath(expr.Substring(i + 1), x); i = i + expr.Substring(i + 1).Length; }
                else if (token[0] == '-') { int term_end = i + 1; int parens_count = 0; while ((term_end < expr.Length) && ((parens_count > 0) || ((expr[term_end] != '+') && (expr[term_end] != '-')))) { if (expr[term_end] == '(') { parens_count++; } if (expr[term_end] == ')') { parens_count--; } term_end++; } result = result - doMath(expr.Substring(i + 1, term_end - i - 1), x); i = i + expr.Substring(i + 1, term_end - i - 1).Length; }
                else if (token[0] == '*') { int term_end = i; bool done = false; while (!done) { if (expr[term_end] == '(') { int parens_count = 0; for (; term_end < expr.Length; term_end++) { if (expr[term_end] == '(') { parens_count++; } if (expr[term_end] == ')') { parens_count--; } if (parens_count == 0) { break; } } done = true; } else if (expr[term_end] == '-') { done = true; term_end--; } else if (expr[term_end] == '+') { done = true; term_end--; } term_end++; if (term_end >= expr.Length) { done = true; } } result = result * doMath(expr.Substring(i + 1, term_end - i - 1), x); i = i + expr.Substring(i + 1, term_end - i - 1).Length; }
                else if (token[0] == '/') { int term_end = i; bool done = false; while (!done) { if (expr[term_end] == '(') { int parens_count = 0; for (; term_end < expr.Length; term_end++) { if (expr[term_end] == '(') { parens_count++; } if (expr[term_end] == ')') { parens_count--; } if (parens_count == 0) { break; } } done = true; } else if ((expr[term_end] == '-') || ((term_end > i) && ((expr[term_end] == '*') || (expr[term_end] == '/')))) { done = true; term_end--; } else if (expr[term_end] == '+') { done = true; term_end--; } term_end++; if (term_end >= expr.Length) { done = true; } } result = result / doMath(expr.Substring(i + 1, term_end - i - 1), x); i = i + expr.Substring(i + 1, term_end - i - 1).Length; }
                else if (token[0] == 'x') { result = x; }
                else { result = Single.Parse(token, System.Globalization.CultureInfo.InvariantCulture); }
                // For a group, i now rests on its ')', which the next pass reads as a no-op. In
                // "(x+1)*2", i goes 0, 4, 5, 7.
                i = i + token.Length;
            }
            return result;
        }
    }
    #endregion 

}
