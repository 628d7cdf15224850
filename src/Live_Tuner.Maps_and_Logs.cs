/*
 * Reads map definitions out of an opened ROM image into two-dimensional arrays of CellEntry
 * objects, reads comma-separated log files into the shared logs array, and keeps three LogVis
 * viewers in step with that data. Choosing a ROM first backs the file up and opens it as LocalROM.
 * It then calls Load_XML, and if maps is still set, Populate_MapSelector lists the maps and builds
 * each one's cells, giving every cell a ROM address and a consecutive address inside the map's
 * lt-memory-blk. Opening a log refills logs and number_of_logs, and any viewer holding the same
 * array gets the new count. Syncronise_Log_TO_Main spreads a log loaded in one viewer to the
 * others. Simulate_Log_Click replays the loaded log by resetting the count to zero and letting a
 * 10 ms timer raise it by 5 per tick.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Globalization;


using System.Drawing.Drawing2D;
using System.Threading;
using System.Linq;


namespace QuavaRex
{
    public partial class Live_Tuner : System.Windows.Forms.Form
    {
        /// <summary>
        /// Lists the maps whose lt-group matches Current_Alt_Map, then a separator, then the maps
        /// in group 0x0a, each only if it has an lt-memory-blk. It then builds a memory-map for
        /// every listed name. A missing attribute, an axis-length mismatch or an overlapping block
        /// throws ApplicationException out of this method, leaving the list filled but the maps
        /// after the failing one without cells.
        /// </summary>
        private void Populate_MapSelector()
        {
            MapSelector.Enabled = true;

            MapSelector.Items.Clear();

            // The query is deferred, so each foreach below sorts the keys again, and both sections
            // of the list come out alphabetical.
            IOrderedEnumerable<String> sorted_keys = from x in maps.Keys.Cast<String>()//Sort Map Names
                                               orderby x
                                               select x;

            foreach (String Key in sorted_keys)
            {
                // lt-group is parsed as hex, so "0A" gives 10; maps without lt-group are skipped,
                // and a value that is not hex throws FormatException.
                if (((Hashtable)maps[Key])["lt-group"] != null && ushort.Parse(((Hashtable)maps[Key])["lt-group"].ToString(), NumberStyles.HexNumber) == Current_Alt_Map) //Populate /RAM maps
                {
                    if (((Hashtable)maps[Key])["lt-memory-blk"] != null)
                    {
                        MapSelector.Items.Add(((Hashtable)maps[Key])["name"]);
                    }
                }
            }
            // This exact text is compared again in the loading loop and in the overlap check to
            // skip the separator, so all three strings must stay identical.
            MapSelector.Items.Add("---------------------- 'ALL' MAPS BELOW ----------------------");


            foreach (String Key in sorted_keys)
            {
                // If Current_Alt_Map is itself 0x0a, the same names are listed in both sections
                // and each map is loaded twice.
                if (((Hashtable)maps[Key])["lt-group"] != null && ushort.Parse(((Hashtable)maps[Key])["lt-group"].ToString(), NumberStyles.HexNumber) == 0x0a) //Populate /RAM maps
                {
                    if (((Hashtable)maps[Key])["lt-memory-blk"] != null)
                    {
                        MapSelector.Items.Add(((Hashtable)maps[Key])["name"]);
                    }
                }
            }

            //Load Maps
            foreach (String Key in MapSelector.Items)
            {
                // Items are cast to String by the foreach, so every name added above must be a
                // string.
                if (!Key.Equals("---------------------- 'ALL' MAPS BELOW ----------------------"))
                {
                    label1.Text = "... loading " + Key;
                    // The lookup uses the listed name as the key, so each map's name attribute has
                    // to equal its key in maps.
                    Hashtable h = (Hashtable)maps[Key];

                    uint h_memory_block = 0;
                    if (h["lt-memory-blk"] == null)
                    {
                        throw new ApplicationException("Error: No lt-memory-blk attribute setup for map \"" + Key + "\"");
                    }
                    else
                    {
                        // h_memory_block starts at the hex-parsed block address and is advanced
                        // past the header and then by one element per cell, so it ends up holding
                        // each cell's RAM address in turn.
                        h_memory_block = uint.Parse(h["lt-memory-blk"].ToString(), NumberStyles.HexNumber);
                    }

                    if (h["lt-group"] == null)
                    {
                        throw new ApplicationException("Error: No lt-group attribute setup for map \"" + Key + "\"");
                    }

                    if (h["scaling"] == null)
                    {
                        throw new ApplicationException("Error: No scaling attribute setup for map \"" + Key + "\"");
                    }

                    if (h["address"] == null)
                    {
                        throw new ApplicationException("Error: No address attribute setup for map \"" + Key + "\"");
                    }

                    if (scalings[h["scaling"]] == null)
                    {
                        throw new ApplicationException("... scaling missing for map '" + Key + "'");
                    }

                    if (((Hashtable)scalings[h["scaling"].ToString()])["min"] == null)
                    {
                        throw new ApplicationException("... min attribute for scaling '" + h["scaling"] + "' not set");
                    }

                    if (((Hashtable)scalings[h["scaling"].ToString()])["max"] == null)
                    {
                        throw new ApplicationException("... max attribute for scaling '" + h["scaling"] + "' not set");
                    }

                    if (((Hashtable)scalings[h["scaling"].ToString()])["inc"] == null)
                    {
                        throw new ApplicationException("... inc attribute for scaling '" + h["scaling"] + "' not set");
                    }


                    //Read Map Header Length from XML which is different for each map
                    uint header_size = 0;
                    // If storagetype is none of uint8, int8, uint16 or int16, both sizes stay 0,
                    // so the cells are built with no raw value read and all share one memory
                    // address; a missing storagetype throws NullReferenceException at ToString.
                    uint element_size = 0;
                    uint y_axis_size = 0;
                    uint x_axis_size = 0;

                    if (h["type"] == null)
                    {
                        throw new ApplicationException("Error: No type attribute setup for map \"" + Key + "\"");
                    }

                    string h_type = h["type"].ToString();

                    // A 1D map is one cell with no header before its address; both axis sizes are
                    // 1.
                    if (h_type.Equals("1D"))  //h_type = "1D"
                    {
                        if (((Hashtable)scalings[h["scaling"]])["storagetype"].ToString().Equals("uint8") || ((Hashtable)scalings[h["scaling"]])["storagetype"].ToString().Equals("int8"))
                        {
                            header_size = 0;
                            element_size = 1;

                        }
                        else if (((Hashtable)scalings[h["scaling"]])["storagetype"].ToString().Equals("uint16") || ((Hashtable)scalings[h["scaling"]])["storagetype"].ToString().Equals("int16"))
                        {
                            header_size = 0;
                            element_size = 2;
                        }

                        x_axis_size = 1;   // element size for 1D
                        h["y-axis-elements"] = x_axis_size;
                        y_axis_size = 1;  // element size for 1D
                        h["x-axis-elements"] = y_axis_size;
                        h["element-size"] = element_size;
                    }
                    else if (h_type.Equals("2D")) //h_type = "2D";
                    {
                        if (((Hashtable)scalings[h["scaling"]])["storagetype"].ToString().Equals("uint8") || ((Hashtable)scalings[h["scaling"]])["storagetype"].ToString().Equals("int8"))
                        {
                            // The header sits directly before the map's address, and its length
                            // depends on the element width: 4 bytes for 8-bit and 6 for 16-bit 2D
                            // maps.
                            header_size = 4;
                            element_size = 1;

                        }
                        else if (((Hashtable)scalings[h["scaling"]])["storagetype"].ToString().Equals("uint16") || ((Hashtable)scalings[h["scaling"]])["storagetype"].ToString().Equals("int16"))
                        {
                            header_size = 6;
                            element_size = 2;
                        }

                        // For names containing MAF Scaling no header is read or stored and the
                        // block is not advanced, so the cells start right at lt-memory-blk,
                        // although header_size still counts in the overlap check below.
                        if (!Key.Contains("MAF Scaling"))
                        {
                            // For example, address 0x1000 with a 6-byte header reads 0xFFA to
                            // 0xFFF; the block is then moved past a header-sized gap so that the
                            // cells follow it.
                            byte[] temp_header = LocalROM_Query(uint.Parse(h["address"].ToString(), NumberStyles.HexNumber) - header_size, header_size);
                            h["header"] = temp_header;
                            h_memory_block = h_memory_block + header_size;
                        }

                        //Load X-Axis Data
                        if (h["x-axis-scaling"] != null)
                        {

                            if (h["x-axis-address"] == null)
                            {
                                throw new ApplicationException("Error: No x-axis address attribute setup for map \"" + Key + "\"");
                            }

                            // The axis length is the big-endian 16-bit count in the two bytes
                            // before the axis address: bytes 0x00, 0x10 give 16.
                            byte[] axis_header = LocalROM_Query(uint.Parse(h["x-axis-address"].ToString(), NumberStyles.HexNumber) - 2, 2);
                            x_axis_size = (uint)(axis_header[0] * 256 + axis_header[1]);

                            // The configured count is parsed as decimal, not hex, and a missing
                            // x-axis-elements-configured throws NullReferenceException rather than
                            // an ApplicationException.
                            if (x_axis_size != uint.Parse(h["x-axis-elements-configured"].ToString()))
                            {
                                throw new ApplicationException("Error: The X Axis for map \"" + Key + "\" doesn't match the ROM, check the map & axis definition in EcuFlash!");
                            }

                            // This check is reached only when the ROM and the configuration both
                            // say 0, because any other mismatch has already thrown.
                            if (x_axis_size == 0)
                            {
                                throw new ApplicationException("Error: x-axis for map \"" + Key + "\" has zero length, do you have the correct definitions?");
                            }

                            h["x-axis-elements"] = x_axis_size;
                            // A 2D map with an x axis becomes x_axis_size rows of one cell, since
                            // the memory-map's first index is the outer loop below.
                            y_axis_size = 1;  // one element for this scaling
                            h["y-axis-elements"] = y_axis_size;


                        }
                        else if (h["y-axis-scaling"] != null)
                        {
                            if (h["y-axis-address"] == null)
                            {
                                throw new ApplicationException("Error: No x-axis address attribute setup for map \"" + Key + "\"");
                            }

                            byte[] axis_header = LocalROM_Query(uint.Parse(h["y-axis-address"].ToString(), NumberStyles.HexNumber) - 2, 2);
                            y_axis_size = (uint)(axis_header[0] * 256 + axis_header[1]);
                            if (y_axis_size != uint.Parse(h["y-axis-elements-configured"].ToString()))
                            {
                                throw new ApplicationException("Error: The Y Axis for map \"" + Key + "\" doesn't match the ROM, check the map & axis definition in EcuFlash!");
                            }

                            if (y_axis_size == 0)
                            {
                                throw new ApplicationException("Error: y-axis for map \"" + Key + "\" has zero length, do you have the correct definitions?");
                            }

                            // With a y axis instead, the map is one row of y_axis_size cells.
                            h["y-axis-elements"] = y_axis_size;
                            x_axis_size = 1;  // one element for this scaling
                            h["x-axis-elements"] = x_axis_size;

                        }

                        // If neither axis scaling is set, both sizes stay 0, so the memory-map
                        // built below has no cells.
                        h["element-size"] = element_size;

                    }
                    else if (h_type.Equals("3D")) //h_type = "3D";
                    {
                        if (((Hashtable)scalings[h["scaling"]])["storagetype"].ToString().Equals("uint8") || ((Hashtable)scalings[h["scaling"]])["storagetype"].ToString().Equals("int8"))
                        {
                            // 3D maps use longer headers, 7 bytes for 8-bit and 10 for 16-bit
                            // elements, read the same way from just before the address.
                            header_size = 7;
                            element_size = 1;

                        }
                        else if (((Hashtable)scalings[h["scaling"]])["storagetype"].ToString().Equals("uint16") || ((Hashtable)scalings[h["scaling"]])["storagetype"].ToString().Equals("int16"))
                        {
                            header_size = 10;
                            element_size = 2;
                        }

                        byte[] temp_header = LocalROM_Query(uint.Parse(h["address"].ToString(), NumberStyles.HexNumber) - header_size, header_size);
                        h["header"] = temp_header;
                        h_memory_block = h_memory_block + header_size;

                        //Load X-Axis Block
                        if (h["x-axis-address"] == null)
                        {
                            throw new ApplicationException("Error: No x-axis address attribute setup for map \"" + Key + "\"");
                        }

                        byte[] axis_header = LocalROM_Query(uint.Parse(h["x-axis-address"].ToString(), NumberStyles.HexNumber) - 2, 2);
                        x_axis_size = (uint)(axis_header[0] * 256 + axis_header[1]);

                        if (x_axis_size != uint.Parse(h["x-axis-elements-configured"].ToString()))
                        {
                            throw new ApplicationException("Error: The X Axis for map \"" + Key + "\" doesn't match the ROM, check the map & axis definition in EcuFlash!");
                        }

                        if (x_axis_size == 0)
                        {
                            throw new ApplicationException("Error: x-axis for map \"" + Key + "\" has zero length, do you have the correct definitions?");
                        }
                        h["x-axis-elements"] = x_axis_size;


                        //Load Y-Axis Data
                        if (h["y-axis-address"] == null)
                        {
                            throw new ApplicationException("Error: No x-axis address attribute setup for map \"" + Key + "\"");
                        }

                        // axis_header is reused for the y axis, which is read and validated
                        // exactly like the x axis.
                        axis_header = LocalROM_Query(uint.Parse(h["y-axis-address"].ToString(), NumberStyles.HexNumber) - 2, 2);
                        y_axis_size = (uint)(axis_header[0] * 256 + axis_header[1]);
                        if (y_axis_size != uint.Parse(h["y-axis-elements-configured"].ToString()))
                        {
                            throw new ApplicationException("Error: The Y Axis for map \"" + Key + "\" doesn't match the ROM, check the map & axis definition in EcuFlash!");
                        }

                        if (y_axis_size == 0)
                        {
                            throw new ApplicationException("Error: y-axis for map \"" + Key + "\" has zero length, do you have the correct definitions?");
                        }

                        h["y-axis-elements"] = y_axis_size;
                        h["element-size"] = element_size;
                    }



                    //Check if the Table is going to fit into the allocated Memory Location
                    uint h_memory_block_end = uint.Parse(h["lt-memory-blk"].ToString(), NumberStyles.HexNumber);


                    // h_memory_block_end holds this map's block start. The test throws only when
                    // another listed map's block starts at or after it and before the end, which
                    // is the start plus cells times element size plus header. Example: a start of
                    // 0x100 and a 4x4 16-bit 3D map give 4*4*2+10 = 42 bytes, ending at 0x12A, so
                    // a block at 0x120 throws while one at 0x12A or 0xF0 does not. Blocks starting
                    // earlier are tested when that other map is loaded.
                    foreach (string Key2 in MapSelector.Items)
                    {

                        if (!Key2.Equals("---------------------- 'ALL' MAPS BELOW ----------------------"))
                        {
                            if (!Key.Equals(Key2))
                            {
                                uint compare_memory_block_start = uint.Parse(((Hashtable)maps[Key2])["lt-memory-blk"].ToString(), NumberStyles.HexNumber);
                                if (h_memory_block_end <= compare_memory_block_start && h_memory_block_end + (x_axis_size * y_axis_size * element_size + header_size) > compare_memory_block_start)
                                {
                                    throw new ApplicationException("Error: Memory Block for " + Key + " conflicts with " + Key2 + "...");
                                }
                            }
                        }
                    }

                    // Cells are indexed [x, y] and laid out row by row: the x index advances in
                    // the outer loop, so one ROM read covers a whole row.
                    h["memory-map"] = new CellEntry[x_axis_size, y_axis_size];
                    for (int x_cx = 0; x_cx < x_axis_size; x_cx++)
                    {
                        // Row x_cx starts y_axis_size*element_size bytes further on per row: with
                        // 8 cells of 2 bytes, row 3 starts at address+48 and is 16 bytes long.
                        byte[] bf_temp = LocalROM_Query((uint)(uint.Parse(h["address"].ToString(), NumberStyles.HexNumber) + (x_cx * y_axis_size * element_size)), (element_size * y_axis_size));
                        //Populate Rows
                        for (int y_cx = 0; y_cx < y_axis_size; y_cx++)
                        {
                            // Every cell holds the shared LocalROM stream and its own copies of
                            // the scaling's format, expressions and storage type, so changing the
                            // scaling afterwards does not reach cells that are already built.
                            CellEntry ce = new CellEntry();
                            ce.LocalROM = LocalROM;
                            ce.format = ((Hashtable)scalings[h["scaling"]])["format"].ToString();
                            ce.toexpr = ((Hashtable)scalings[h["scaling"]])["toexpr"].ToString();
                            ce.frexpr = ((Hashtable)scalings[h["scaling"]])["frexpr"].ToString();
                            ce.storagetype = ((Hashtable)scalings[h["scaling"]])["storagetype"].ToString();

                            // The RAM and ROM addresses advance in step, so cell (x, y) sits at
                            // block + header + (x*y_axis_size + y)*element_size in RAM and at
                            // address + the same offset in the ROM.
                            ce.memory_address = h_memory_block;
                            ce.rom_address = (uint)(uint.Parse(h["address"].ToString(), NumberStyles.HexNumber) + (x_cx * y_axis_size * element_size) + (y_cx * element_size));

                            // min and max are parsed with the invariant culture, so the
                            // definitions must use '.' as the decimal separator whatever the
                            // system locale is.
                            ce.min_value = float.Parse(((Hashtable)scalings[h["scaling"].ToString()])["min"].ToString(), CultureInfo.InvariantCulture);
                            ce.max_value = float.Parse(((Hashtable)scalings[h["scaling"].ToString()])["max"].ToString(), CultureInfo.InvariantCulture);

                            if (element_size == 2)
                            {
                                // Sixteen-bit values are big-endian: bytes 0x12, 0x34 give 0x1234
                                // = 4660. They are combined unsigned whatever the storagetype's
                                // sign.
                                ce.rawValue = bf_temp[y_cx * element_size] * 256 + bf_temp[(y_cx * element_size) + 1];

                                h_memory_block = h_memory_block + 2;
                            }
                            else if (element_size == 1)
                            {
                                ce.rawValue = bf_temp[y_cx * element_size];
                                h_memory_block = h_memory_block + 1;
                            }

                            ((CellEntry[,])h["memory-map"])[x_cx, y_cx] = ce;
                        }
                    }
                }



            }
            // The label is cleared only when every map has loaded; after an exception it still
            // names the map that failed.
            label1.Text = "";
            return;

        }

        /// <summary>
        /// Records the chosen path for the current user, writes a ".orig" backup beside the ROM,
        /// opens the ROM, loads the definitions and fills the map list. Any exception, including
        /// one from Populate_MapSelector, is caught by the outer handler, which resets the UI to
        /// the no-ROM state.
        /// </summary>
        private void openROMFileDialog_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                RegistryKey RegKey;
                // CreateSubKey opens the key if it already exists, so each open just overwrites
                // the stored last-ROM path.
                RegKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\LiveTuna");
                RegKey.SetValue("Last ROM", ((OpenFileDialog)sender).FileName);
                RegKey.Close();

                b_Open_ROM_File.Text = "Save & Close ROM";

                // make a backup copy of the opened file
                File.Copy(((OpenFileDialog)sender).FileName.ToString(), (((OpenFileDialog)sender).FileName.ToString() + ".orig"), true); //overwrite

                // The backup is copied before the stream is opened, and passing true overwrites
                // any older backup. FileMode.Open with no access given opens the file for reading
                // and writing, and LocalROM stays open after this method returns; it is closed
                // here only on failure.
                LocalROM = new FileStream(((OpenFileDialog)sender).FileName.ToString(), FileMode.Open);

                try
                {
                    Load_XML();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Load XML: " + ex.Message, "Error: ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Setting maps to null is the flag that skips populating and takes the branch
                    // below that closes the ROM again.
                    maps = null; // to stop processings
                }

                if (maps != null)
                {
                    //Enable the panel with the Map Selector
                    Populate_MapSelector();

                    enable_op20_buttons = true; //enable op20 buttons

                    //Add To Title
                    rom_filename = Path.GetFileName(((OpenFileDialog)sender).FileName);
                    // Each successful open appends another file name to the window title.
                    this.Text = this.Text + " (" + rom_filename + ")";

                    if (MapSelector.Items.Count > 0)
                    {
                        // Index 0 is the first map of the current group or, if none matched, the
                        // separator line.
                        MapSelector.SelectedIndex = 0;
                    }
                }
                else
                {
                    b_Open_ROM_File.Text = "Open ROM File";
                    LocalROM.Close();
                }
                // The grid is enabled even when the definitions failed to load.
                dataGridView1.Enabled = true;
            }
            catch (Exception ex)
            {
                panel1.SendToBack();
                panel1.Hide();
                panel1.Dock = System.Windows.Forms.DockStyle.None;
                b_Open_ROM_File.Text = "Open ROM File";
                // LocalROM is closed only if it was set, since the failure may have happened
                // before the stream was opened.
                if (LocalROM != null)
                {
                    LocalROM.Close();
                }
                MessageBox.Show("Process XML: :" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

            }
        }

        /// <summary>
        /// Records the path and reads the file line by line, discarding the first line as a header.
        /// Each later line fills logs at index number_of_logs, which then rises by one. Any
        /// exception, including a file with more lines than logs can hold or a field that does not
        /// parse, resets the count to 0 and shows the message.
        /// </summary>
        private void openLogFileDialog_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            RegistryKey RegKey;
            RegKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\LiveTuna");
            RegKey.SetValue("Last LOG", ((OpenFileDialog)sender).FileName);
            RegKey.Close();

            log_filename = Path.GetFileName(((OpenFileDialog)sender).FileName);


            try
            {
                using (System.IO.StreamReader sr = new System.IO.StreamReader(((OpenFileDialog)sender).FileName.ToString()))
                {
                    // The count is cleared under logs_locker, the same lock the failure path uses;
                    // clearing maptracer_log_end_index drops the traced range of the previous log.
                    lock (logs_locker){ 
                        number_of_logs = 0;
                    }
                    maptracer_log_end_index = 0;
                    //Header
                    String header = sr.ReadLine();
                    String[] header_arr = header.Split(',');

                    while ((header = sr.ReadLine()) != null)
                    {

                        String[] line_arr = header.Split(',');
                        // Existing entries are reused and only their parsed fields are
                        // overwritten, so a valid row with exactly 22 columns keeps knock_base,
                        // knock_filter_adc and the custom fields from whatever that entry held
                        // before.
                        if (logs[number_of_logs] == null)
                        {
                            logs[number_of_logs] = new LogEntry();
                        }

                        // A row whose third field is "timeout" becomes a fresh invalid entry that
                        // keeps only the elapsed time from column 1.
                        if (line_arr.Length > 2 && line_arr[2].Equals("timeout"))
                        {
                            logs[number_of_logs] = new LogEntry();
                            logs[number_of_logs].et = float.Parse(line_arr[1], CultureInfo.InvariantCulture);
                            logs[number_of_logs].valid = false;
                        }
                        else if (line_arr.Length < 22) //wrong number of parameters, Incomplete logs!
                        {

                            // Rows shorter than 22 fields become invalid entries; a blank line
                            // splits into a single field, so not even the elapsed time is set.
                            logs[number_of_logs] = new LogEntry();
                            if (line_arr.Length > 1)
                            {
                                logs[number_of_logs].et = float.Parse(line_arr[1], CultureInfo.InvariantCulture);
                            }
                            logs[number_of_logs].valid = false;

                        }
                        else
                        {
                            // Column 0 is not used. timing, ect, mat and maf_iat go through
                            // int.Parse, so a decimal value such as "12.5" throws and aborts the
                            // whole load.
                            logs[number_of_logs].et = float.Parse(line_arr[1], CultureInfo.InvariantCulture);
                            logs[number_of_logs].load = float.Parse(line_arr[2], CultureInfo.InvariantCulture);
                            logs[number_of_logs].rpm = float.Parse(line_arr[3], CultureInfo.InvariantCulture);
                            logs[number_of_logs].boost = float.Parse(line_arr[4], CultureInfo.InvariantCulture);
                            logs[number_of_logs].afr = float.Parse(line_arr[5], CultureInfo.InvariantCulture);
                            logs[number_of_logs].mivec_intake = float.Parse(line_arr[6], CultureInfo.InvariantCulture);
                            logs[number_of_logs].mivec_exhaust = float.Parse(line_arr[7], CultureInfo.InvariantCulture);
                            logs[number_of_logs].ipw = float.Parse(line_arr[8], CultureInfo.InvariantCulture);
                            logs[number_of_logs].speed = float.Parse(line_arr[9], CultureInfo.InvariantCulture);
                            logs[number_of_logs].timing = int.Parse(line_arr[10], CultureInfo.InvariantCulture);
                            logs[number_of_logs].knocksum = uint.Parse(line_arr[11], CultureInfo.InvariantCulture);
                            logs[number_of_logs].tps = float.Parse(line_arr[12], CultureInfo.InvariantCulture);
                            logs[number_of_logs].active_wgdc = float.Parse(line_arr[13], CultureInfo.InvariantCulture);
                            logs[number_of_logs].ect = int.Parse(line_arr[14], CultureInfo.InvariantCulture);
                            logs[number_of_logs].mat = int.Parse(line_arr[15], CultureInfo.InvariantCulture);
                            logs[number_of_logs].maf_iat = int.Parse(line_arr[16], CultureInfo.InvariantCulture);
                            logs[number_of_logs].stft = float.Parse(line_arr[17], CultureInfo.InvariantCulture);
                            logs[number_of_logs].ltft_inuse = float.Parse(line_arr[18], CultureInfo.InvariantCulture);
                            logs[number_of_logs].maf_volts = float.Parse(line_arr[19], CultureInfo.InvariantCulture);
                            logs[number_of_logs].map_calcs = float.Parse(line_arr[20], CultureInfo.InvariantCulture);
                            logs[number_of_logs].maf_calcs = float.Parse(line_arr[21], CultureInfo.InvariantCulture);
                            // The optional columns fall back to 0 instead of throwing. The knock
                            // counters allow no sign, so "-3" gives 0, and the custom values allow
                            // a sign and decimal point but no exponent, so "1e3" gives 0.
                            if (line_arr.Length > 22 && !UInt32.TryParse(line_arr[22], NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out logs[number_of_logs].knock_base))
                            {
                                logs[number_of_logs].knock_base = 0;
                            }
                            if (line_arr.Length > 23 && !UInt32.TryParse(line_arr[23], NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out logs[number_of_logs].knock_filter_adc))
                            {
                                logs[number_of_logs].knock_filter_adc = 0;
                            }
                            if (line_arr.Length > 24 && !Single.TryParse(line_arr[24], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out logs[number_of_logs].custom_log_1))
                            {
                                logs[number_of_logs].custom_log_1 = 0;
                            }
                            if (line_arr.Length > 25 && !Single.TryParse(line_arr[25], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out logs[number_of_logs].custom_log_2))
                            {
                                logs[number_of_logs].custom_log_2 = 0;
                            }
                            if (line_arr.Length > 26 && !Single.TryParse(line_arr[26], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out logs[number_of_logs].custom_log_3))
                            {
                                logs[number_of_logs].custom_log_3 = 0;
                            }
                            logs[number_of_logs].valid = true;

                        }
                        number_of_logs++;
                    }


                    // Equals on an array compares references, so only viewers showing this very
                    // array get the new count and a redraw flag.
                    if (logs.Equals(logVis1.logs))
                    {
                        logVis1.number_of_logs = number_of_logs;
                        logVis1.graph_options_has_changed = true;
                    }

                    if (logs.Equals(logVis2.logs))
                    {
                        logVis2.number_of_logs = number_of_logs;
                        logVis2.graph_options_has_changed = true;
                    }

                    if (logs.Equals(logVis3.logs))
                    {
                        logVis3.number_of_logs = number_of_logs;
                        logVis3.graph_options_has_changed = true;
                    }
                }
            }
            catch (Exception ex)
            {
                lock (logs_locker)
                {
                    // Entries parsed before the failure stay in the array; resetting the count is
                    // what stops them from being shown.
                    number_of_logs = 0;
                    maptracer_log_end_index = 0;
                }
                MessageBox.Show(ex.Message);


            }
        }

        private void Live_Tuner_Deactivate(object sender, EventArgs e)
        {
            // Key-up events stop reaching the form once it loses activation, so the key state is
            // reset here rather than left pressed.
            isKeyReleased = true;
        }

        private void b_RAM_Map_Click(object sender, EventArgs e)
        {

            // The map is found by the combo box text, which matches a key only because the list
            // holds map names.
            Hashtable h = (Hashtable)maps[MapSelector.Text];
            if (h == null) // the separator line, or no map chosen
            {
                return;
            }

            uint memory_block = 0;
            if (h["lt-memory-blk"] == null)
            {
                throw new ApplicationException("Error: No lt-memory-blk attribute setup for map \"" + MapSelector.SelectedText + "\"");
            }
            else
            {
                memory_block = uint.Parse(h["lt-memory-blk"].ToString(), NumberStyles.HexNumber);
                uint ram_memory_block = uint.Parse(h["lt-memory-blk"].ToString(), NumberStyles.HexNumber);
                // These unboxing casts work only because Populate_MapSelector stores the sizes as
                // boxed uint; any other numeric type stored there would throw
                // InvalidCastException.
                uint x_axis_size = (uint)h["x-axis-elements"];
                uint y_axis_size = (uint)h["y-axis-elements"];
                uint element_size = (uint)h["element-size"];
                int Header_Size = ((byte[])h["header"]).Length;

                // The block start parsed from lt-memory-blk is the same value the map's first cell
                // or header gap begins at.
                _j2534.ISO15765_Mode23_Query(ram_memory_block, 50);

            }
        }


        /// <summary>
        /// Called with the log that viewer sender has just loaded. Each of the other two viewers
        /// that has no log, or still shows the main window's array, is switched to l, n and f along
        /// with the main fields, and its tab title is updated. A viewer holding a separate array of
        /// its own is left alone, and a sender that is not one of the three viewers changes
        /// nothing.
        /// </summary>
        private void Syncronise_Log_TO_Main(LogVis sender, ref LogEntry[] l, int n, String f)
        {
            if (sender.Equals(this.logVis1))
            {
                if (logVis2.logs == null || logs.Equals(logVis2.logs))
                {
                    this.logs = l;
                    this.number_of_logs = n;
                    this.log_filename = f;
                    logVis2.logs = this.logs;
                    logVis2.number_of_logs = this.number_of_logs;
                    logVis2.log_filename = this.log_filename;
                    tabPage3.Text = "Log Window (" + log_filename + ")";
                }
                if (logVis3.logs == null || logs.Equals(logVis3.logs))
                {
                    this.logs = l;
                    this.number_of_logs = n;
                    this.log_filename = f;
                    logVis3.logs = this.logs;
                    logVis3.number_of_logs = this.number_of_logs;
                    logVis3.log_filename = this.log_filename;
                    tabPage4.Text = "Log Window (" + log_filename + ")";
                }
            }
            else if (sender.Equals(this.logVis2))
            {
                if (logVis1.logs == null || logs.Equals(logVis1.logs))
                {
                    this.logs = l;
                    this.number_of_logs = n;
                    this.log_filename = f;
                    logVis1.logs = this.logs;
                    logVis1.number_of_logs = this.number_of_logs;
                    logVis1.log_filename = this.log_filename;
                    tabPage2.Text = "Log Window (" + log_filename + ")";
                }
                if (logVis3.logs == null || logs.Equals(logVis3.logs))
                {
                    this.logs = l;
                    this.number_of_logs = n;
                    this.log_filename = f;
                    logVis3.logs = this.logs;
                    logVis3.number_of_logs = this.number_of_logs;
                    logVis3.log_filename = this.log_filename;
                    tabPage4.Text = "Log Window (" + log_filename + ")";
                }
            }
            else if (sender.Equals(this.logVis3))
            {
                if (logVis1.logs == null || logs.Equals(logVis1.logs))
                {
                    this.logs = l;
                    this.number_of_logs = n;
                    this.log_filename = f;
                    logVis1.logs = this.logs;
                    logVis1.number_of_logs = this.number_of_logs;
                    logVis1.log_filename = this.log_filename;
                    tabPage2.Text = "Log Window (" + log_filename + ")";
                }
                if (logVis2.logs == null || logs.Equals(logVis2.logs))
                {
                    this.logs = l;
                    this.number_of_logs = n;
                    this.log_filename = f;
                    logVis2.logs = this.logs;
                    logVis2.number_of_logs = this.number_of_logs;
                    logVis2.log_filename = this.log_filename;
                    tabPage3.Text = "Log Window (" + log_filename + ")";
                }
            }

        }

        private void MapTrace(int _log_start_index, int _log_end_index)
        {

            if (maps != null)
            {
                // Stores the log range to trace and invalidates dataGridView1 so the grid repaints
                // with it; without loaded maps the range is reset to 0 to 0 instead.
                maptracer_log_start_index = _log_start_index;
                maptracer_log_end_index = _log_end_index;
                dataGridView1.Invalidate();
            }
            else
            {
                maptracer_log_start_index = 0;
                maptracer_log_end_index = 0;
            }
        }

        private void KnockHistogram(int _log_start_index, int _log_end_index)
        {

            if (maps != null)
            {
                // Same pattern as MapTrace but for the knock histogram range, and it invalidates
                // the same grid.
                knockhistogram_log_start_index = _log_start_index;
                knockhistogram_log_end_index = _log_end_index;
                dataGridView1.Invalidate();
            }
            else
            {
                knockhistogram_log_start_index = 0;
                knockhistogram_log_end_index = 0;
            }
        }

        private void cb_Live_Map_Tracing_CheckedChanged(object sender, EventArgs e)
        {
            if (((CheckBox)sender).Checked)
            {
                live_map_tracing = true;
            }
            else
            {
                live_map_tracing = false;
                // Only switching tracing off forces a repaint, so the grid drops the traced cells
                // at once.
                dataGridView1.Invalidate();
            }
        }


        private void refresh_graphs_timer_Tick(object sender, EventArgs e)
        {
            // Only the viewer on the selected tab is refreshed: tabs 1 to 3 map to logVis1 to
            // logVis3, and any other tab refreshes nothing.
            switch (tabControl1.SelectedIndex)
            {
                case 1:
                    logVis1.refresh_graphs();
                    break;
                case 2:
                    logVis2.refresh_graphs();
                    break;
                case 3:
                    logVis3.refresh_graphs();
                    break;
                default:
                    break;
            }

        }

        private void Simulate_Logging_timer_Tick(object sender, System.EventArgs e)
        {
            // Each tick reveals 5 more entries while at least 6 remain hidden. With 103 entries
            // the count climbs 0, 5, and so on to 100, and the tick after that stops the timer at
            // 100. Updating last_valid_log_entry and every viewer sharing logs makes the replay
            // look like live logging.
            if (number_of_logs < real_max_number_of_logs - 5)
            {
                number_of_logs = number_of_logs + 5;
                last_valid_log_entry = number_of_logs;
                if (logs.Equals(logVis1.logs))
                {
                    logVis1.number_of_logs = number_of_logs;
                }
                if (logs.Equals(logVis2.logs))
                {
                    logVis2.number_of_logs = number_of_logs;
                }
                if (logs.Equals(logVis3.logs))
                {
                    logVis3.number_of_logs = number_of_logs;
                }
            }
            else
            {
                Simulate_Logging_timer.Stop();
            }

        }

        private void Simulate_Log_Click(object sender, System.EventArgs e)
        {
            if (Live_Tuner.Simulate_Logging_timer != null)
            {
                // A replay still running has lowered number_of_logs, so it is put back to the full
                // length before that length is saved again below.
                if (Live_Tuner.Simulate_Logging_timer.Enabled)
                {
                    number_of_logs = real_max_number_of_logs; // a replay still running starts again over the whole log
                }
                Live_Tuner.Simulate_Logging_timer.Dispose(); // one replay at a time
            }
            // The full length is saved before the count drops to 0. With no log loaded it stays 0,
            // so the first tick finds 0 < -5 false and stops the timer.
            real_max_number_of_logs = number_of_logs;
            number_of_logs = 0;
            // newlog is set on all three viewers, whichever of them share the replayed array.
            logVis1.newlog = true;
            logVis2.newlog = true;
            logVis3.newlog = true;
            Live_Tuner.Simulate_Logging_timer = new System.Windows.Forms.Timer();
            Live_Tuner.Simulate_Logging_timer.Interval = 10; //10 ms sample time
            Live_Tuner.Simulate_Logging_timer.Tick += new System.EventHandler(Simulate_Logging_timer_Tick);
            Live_Tuner.Simulate_Logging_timer.Start();

        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components is disposed only on an explicit Dispose call, not from a finalizer, and
            // always before the base form's own cleanup.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }



    }
}
