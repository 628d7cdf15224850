/*
 * Edits the currently shown map table from the keyboard and pushes edited values to a connected
 * ECU. The other handlers here load logs into the visualisers, reload settings from the registry,
 * test-write a memory range and handle form closing. Each grid cell's Tag holds a CellEntry; every
 * edit updates that entry, copies the value into the grid cell for display and calls updateROM.
 * When live_tuner_connected is set, the raw values of the selected cells are packed into
 * contiguous byte runs and written through _j2534.Write_and_Verify while ECU_Communications is
 * locked. Range_Check, reloaded in form4_FormClosed, sets how large a relative change can be
 * before the edit keys ask for confirmation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.IO.Ports;
using System.Drawing.Drawing2D;
using System.Data;
using System.Globalization;
using System.Windows.Forms;
using ZedGraph;
using Microsoft.Win32;
using System.IO.Compression;
using System.Linq;

namespace QuavaRex
{
    public partial class Live_Tuner: Form
    {
        /// <summary>
        /// Handles a character typed while the table grid has focus. Keys other than the eight edit
        /// characters change nothing. Any exception, including a failed ECU write, is caught at the
        /// bottom and reported in a single "Cell KeyPress Error" box.
        /// </summary>
        private void dataGridView1_KeyPress(object sender, KeyPressEventArgs e)
        {
            #region Performance Timer Initialization
            long freq;
            QueryPerformanceFrequency(out freq);
            long start_count;
            QueryPerformanceCounter(out start_count);
            #endregion Performance Timer Initialization

            long stop;
            bool check_bounds = true;
            // The selection is read once here, and that same collection drives the edits, the
            // interpolation strip search and the ECU packing below.
            DataGridViewSelectedCellCollection selected_cells = ((DataGridView)sender).SelectedCells;

            try
            {
                #region Addition
                // '+' adds the increment of the current map's scaling to each selected cell. A
                // cell can prompt for an oversized relative change and then for exceeding
                // max_value; only the upper limit is tested in this branch.
                if (e.KeyChar == '+')
                {
                    foreach(DataGridViewCell c in selected_cells)
                    {
                        int x = c.ColumnIndex;
                        int y = c.RowIndex;

                        // A selected cell whose Tag is not a CellEntry makes this cast or the next
                        // line throw, which ends the whole key press in the outer catch.
                        CellEntry cell = (CellEntry)(dataGridView1[x,y].Tag);
                        float old_value = cell.Value;

                        // The increment comes from two lookups: the selected map's "scaling" entry
                        // names a scalings Hashtable, and that table's "inc" text is parsed with
                        // the invariant culture, so "0.5" reads the same under any system locale.
                        // A missing entry or unparsable text throws.
                        float new_value = old_value + float.Parse(((Hashtable)scalings[((Hashtable)maps[Currently_Selected_Map])["scaling"]])["inc"].ToString(), CultureInfo.InvariantCulture);

                        bool cell_ok = true;
                        if (check_bounds)
                        {
                            // Relative change test. With old 20, increment 5 and Range_Check 0.2,
                            // |20-25|/20 = 0.25 > 0.2, so the user is asked. When old_value is 0,
                            // any real change gives positive infinity, so that case always
                            // prompts.
                            if (Math.Abs(old_value - new_value) / Math.Abs(old_value) > Range_Check)
                            {
                                if (MessageBox.Show("New value (" + new_value.ToString() + ") is more than " +
                                                    (Range_Check * 100).ToString() +
                                                    "% different from current value (" + old_value.ToString() + "), proceed?",
                                                    "Update warning", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
                                {
                                    // Declining affects only this cell; the loop continues with
                                    // the rest of the selection.
                                    cell_ok = false;
                                }
                            }
                        }
                        // The limit prompt is reached only if the range test passed or was
                        // approved, so one cell can raise two questions in a row.
                        if (cell_ok)
                        {
                            if (new_value > cell.max_value)
                            {
                                if (MessageBox.Show("New value (" + new_value.ToString() + ") is higher than max allowed for \"" +
                                                        ((Hashtable)maps[Currently_Selected_Map])["scaling"] + "\" scaling, proceed?", "Update warning",
                                                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
                                {
                                    cell_ok = false;
                                }
                            }
                        }
                        if (cell_ok)
                        {
                            // The CellEntry is updated first and the grid value is taken from it,
                            // so the display shows the stored float. The entry is stored back into
                            // the Tag before updateROM and the repaint.
                            cell.Value = new_value;
                            dataGridView1[x, y].Value = cell.Value;
                            dataGridView1[x, y].Tag = cell;
                            cell.updateROM();
                            dataGridView1.InvalidateCell(c);
                        }
                    }
                }
                #endregion Addition
                #region Subtraction
                else if (e.KeyChar == '-')
                {
                    // '-' mirrors '+' with subtraction, using the same scaling increment and the
                    // same relative range prompt.
                    foreach(DataGridViewCell c in selected_cells)
                    {
                        int x = c.ColumnIndex;
                        int y = c.RowIndex;

                        CellEntry cell = (CellEntry)(dataGridView1[x, y].Tag);						
                        float old_value = cell.Value;

                        float new_value = old_value - float.Parse(((Hashtable)scalings[((Hashtable)maps[Currently_Selected_Map])["scaling"]])["inc"].ToString(), CultureInfo.InvariantCulture);
                        bool cell_ok = true;
                        if (check_bounds)
                        {
                            if (Math.Abs(old_value - new_value) / Math.Abs(old_value) > Range_Check)
                            {
                                if (MessageBox.Show("New value (" + new_value.ToString() + ") is more than " +
                                                    (Range_Check * 100).ToString() +
                                                    "% different from current value (" + old_value.ToString() + "), proceed?",
                                                    "Update warning", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
                                {
                                    cell_ok = false;
                                }
                            }
                        }
                        if (cell_ok)
                        {
                            // Only min_value is tested when subtracting; max_value is not
                            // consulted in this branch.
                            if (new_value < cell.min_value)
                            {
                                if (MessageBox.Show("New value (" + new_value.ToString() + ") is lower than min allowed for \"" +
                                                        ((Hashtable)maps[Currently_Selected_Map])["scaling"] + "\" scaling, proceed?", "Update warning",
                                                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
                                {
                                    cell_ok = false;
                                }
                            }
                        }
                        if (cell_ok)
                        {							
                            cell.Value = new_value;
                            dataGridView1[x,y].Value = cell.Value;
                            dataGridView1[x, y].Tag = cell;
                            cell.updateROM();
                            dataGridView1.InvalidateCell(c);
                        }
                    }
                }
                #endregion Subtraction
                #region Dec
                else if (e.KeyChar == '[')
                {
                    // '[' multiplies each selected cell by 0.99 with no range or limit prompts,
                    // e.g. 50 becomes 49.5 and -50 becomes -49.5, moving toward zero either way.
                    foreach(DataGridViewCell c in selected_cells)
                    {
                        int x = c.ColumnIndex;
                        int y = c.RowIndex;

                        CellEntry cell = (CellEntry)(dataGridView1[x, y].Tag);
                        float old_value = cell.Value;

                        // Repeated presses compound: two presses on 100 give 100 × 0.99 × 0.99 =
                        // 98.01, not 98.
                        float new_value = old_value * 0.99f;

                        cell.Value = new_value;
                        dataGridView1[x, y].Value = cell.Value;
                        dataGridView1[x, y].Tag = cell;
                        cell.updateROM();
                        dataGridView1.InvalidateCell(c);
                    }
                }
                #endregion Dec
                #region Inc
                else if (e.KeyChar == ']')
                {
                    // ']' multiplies each selected cell by 1.01 with no prompts, e.g. 50 becomes
                    // 50.5 and -50 becomes -50.5, moving away from zero.
                    foreach(DataGridViewCell c in selected_cells)
                    {
                        int x = c.ColumnIndex;
                        int y = c.RowIndex;

                        CellEntry cell = (CellEntry)(dataGridView1[x, y].Tag);
                        float old_value = cell.Value;

                        // Like '[', this step compounds: two presses on 100 give 102.01.
                        float new_value = old_value * 1.01f;

                        cell.Value = new_value;
                        dataGridView1[x, y].Value = cell.Value;
                        dataGridView1[x, y].Tag = cell;
                        cell.updateROM();
                        dataGridView1.InvalidateCell(c);
                    }
                }
                #endregion Inc
                #region Scale
                else if (e.KeyChar == '*')
                {
                    // '*' asks Form3, in "*" mode, for a factor and scales every selected cell by
                    // it. Nothing happens unless the dialog returns OK.
                    Form3 f3 = new Form3();
                    f3.mode = "*";
                    f3.BringToFront();
                    if (f3.ShowDialog() == DialogResult.OK)
                    {
                        // This inner try reports its own failures as "Cell *Set Error" and
                        // swallows them, so execution still reaches the ECU write below for the
                        // same selection.
                        try
                        {
                            foreach (DataGridViewCell c in selected_cells)
                            {
                                int x = c.ColumnIndex;
                                int y = c.RowIndex;

                                CellEntry cell = (CellEntry)(dataGridView1[x, y].Tag);
                                float old_value = cell.Value;

                                // The factor text is parsed inside the loop, so bad text throws on
                                // the first cell before any cell has changed. For example, old 12
                                // with factor "1.5" gives 18, a relative change of 6/12 = 0.5.
                                float new_value = old_value * float.Parse(f3.value, CultureInfo.InvariantCulture);

                                bool cell_ok = true;
                                if (check_bounds)
                                {
                                    if (Math.Abs(old_value - new_value) / Math.Abs(old_value) > Range_Check)
                                    {
                                        if (MessageBox.Show("New value (" + new_value.ToString() + ") is more than "+
                                                            (Range_Check * 100).ToString() + 
                                                            "% different from current value (" + old_value.ToString() + "), proceed?",
                                                            "Update warning", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
                                        {
                                            cell_ok = false;
                                        }
                                    }
                                }
                                // Multiplying can move a value up or down (a factor below 1, or a
                                // negative factor), so both min_value and max_value are checked.
                                // Each check runs only if the previous one was accepted.
                                if (cell_ok)
                                {
                                    if(new_value < cell.min_value)
                                    {
                                        if (MessageBox.Show("New value (" + new_value.ToString() + ") is lower than min allowed for \"" +
                                                                ((Hashtable)maps[Currently_Selected_Map])["scaling"] + "\" scaling, proceed?", "Update warning",
                                                                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
                                        {
                                            cell_ok = false;
                                        }
                                    }
                                }
                                if (cell_ok)
                                {
                                    if(new_value > cell.max_value)
                                    {
                                        if (MessageBox.Show("New value (" + new_value.ToString() + ") is higher than max allowed for \"" + 
                                                                ((Hashtable)maps[Currently_Selected_Map])["scaling"] + "\" scaling, proceed?", "Update warning", 
                                                                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
                                        {
                                            cell_ok = false;
                                        }
                                    }
                                }
                                if (cell_ok)
                                {
                                    cell.Value = new_value;
                                    dataGridView1[x, y].Value = cell.Value;
                                    dataGridView1[x, y].Tag = cell;
                                    cell.updateROM();
                                    dataGridView1.InvalidateCell(c);
                                }
                            }
                        }
                        catch(Exception err)
                        {
                            MessageBox.Show("Cell *Set Error: " + err.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
                #endregion Scale
                #region Set
                else if (e.KeyChar == '=')
                {
                    // '=' asks Form3, in "=" mode, for one value and writes it to every selected
                    // cell, subject to the same three prompts as '*'.
                    Form3 f3 = new Form3();
                    f3.mode = "=";
                    f3.BringToFront();
                    if (f3.ShowDialog() == DialogResult.OK)
                    {
                        try
                        {
                            // Parsed once before the loop, so invalid text fails before any cell
                            // is touched and is reported as "Cell =Set Error".
                            float value = float.Parse(f3.value, CultureInfo.InvariantCulture);
                            foreach (DataGridViewCell c in selected_cells)
                            {
                                int x = c.ColumnIndex;
                                int y = c.RowIndex;

                                CellEntry cell = (CellEntry)(dataGridView1[x, y].Tag);
                                float old_value = cell.Value;

                                float new_value = value;

                                bool cell_ok = true;
                                if (check_bounds)
                                {
                                    // The ratio uses each cell's own old value. Setting 10 across
                                    // cells holding 9 and 20 with Range_Check 0.2 prompts only for
                                    // the second: 1/9 ≈ 0.11, while 10/20 = 0.5.
                                    if (Math.Abs(old_value - new_value) / Math.Abs(old_value) > Range_Check)
                                    {
                                        if (MessageBox.Show("New value (" + new_value.ToString() + ") is more than " + 
                                                            (Range_Check * 100).ToString() +
                                                            "% different from current value (" + old_value.ToString() + "), proceed?",
                                                            "Update warning", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
                                        {
                                            cell_ok = false;
                                        }
                                    }
                                }
                                if (cell_ok)
                                {
                                    if(new_value < cell.min_value)
                                    {
                                        if (MessageBox.Show("New value (" + new_value.ToString() + ") is lower than min allowed for \"" +
                                                                ((Hashtable)maps[Currently_Selected_Map])["scaling"] + "\" scaling, proceed?", "Update warning",
                                                                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
                                        {
                                            cell_ok = false;
                                        }
                                    }
                                }
                                if (cell_ok)
                                {
                                    if(new_value > cell.max_value)
                                    {
                                        if (MessageBox.Show("New value (" + new_value.ToString() + ") is higher than max allowed for \"" +
                                                                ((Hashtable)maps[Currently_Selected_Map])["scaling"] + "\" scaling, proceed?", "Update warning",
                                                                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
                                        {
                                            cell_ok = false;
                                        }
                                    }
                                }
                                if (cell_ok)
                                {
                                    cell.Value = new_value;
                                    dataGridView1[x, y].Value = cell.Value;
                                    dataGridView1[x, y].Tag = cell;
                                    cell.updateROM();
                                    dataGridView1.InvalidateCell(c);
                                }
                            }
                        }
                        catch(Exception err)
                        {
                            MessageBox.Show("Cell =Set Error: " + err.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
                #endregion Set
                #region Interpolate Horizontally
                else if (e.KeyChar == 'h')
                {
                    // Find the beginning and end in each row
                    for (int y = 0; y < dataGridView1.Rows.Count; y++)
                    {
                        // start stays -1 until a selected cell is seen in this row. end defaults
                        // to the last column, so a strip that runs to the right edge needs no
                        // unselected cell after it.
                        int start = -1;
                        int end = dataGridView1.Columns.Count - 1;

                        #region Find endpoints
                        for (int x = 0; x < dataGridView1.Columns.Count; x++)
                        {
                            if (selected_cells.Contains(dataGridView1[x, y]))
                            {
                                // Found a selected cell

                                // Check to see if this is a new strip
                                if (start == -1)
                                {
                                    start = x;
                                }                             
                            }
                            else // This cell is not selected
                            {
                                // Check to see if this is right after a selected strip
                                if ((start != -1) && (end == (dataGridView1.Columns.Count - 1)))
                                {
                                    // end is set only once, at the first unselected cell after the
                                    // strip begins. Only the first contiguous run of selected
                                    // cells in a row is used; later runs in the same row are
                                    // ignored.
                                    end = x - 1;
                                }

                            }
                        }
                        #endregion Find endpoints
                        if (start != -1) // This is a selected strip
                        {
                            #region Update Values
                            // The two endpoint cells keep their values and only the cells strictly
                            // between them are rewritten, without range or limit prompts. With
                            // start 2 = 10 and end 6 = 18, the increment is 8/4 = 2, giving 12, 14
                            // and 16 at columns 3 to 5. Strips of one or two cells change nothing.
                            for (int x = start + 1; x < end; x++)
                            {
                                // Recomputed on each pass, but the endpoints are never written
                                // inside this loop, so the increment is the same for every cell.
                                float increment = (((CellEntry)dataGridView1[end, y].Tag).Value - ((CellEntry)dataGridView1[start, y].Tag).Value) / (end - start);

                                CellEntry cell = (CellEntry)dataGridView1[x, y].Tag;
                                cell.Value = ((CellEntry)dataGridView1[start, y].Tag).Value + (increment * (x - start));
                                dataGridView1[x, y].Value = cell.Value;
                                dataGridView1[x, y].Tag = cell;
                                cell.updateROM();
                                dataGridView1.InvalidateCell(dataGridView1[x, y]);
                            }
                            #endregion Update Values
                        }
                    }
                }
                #endregion Interpolate Horizontally	
                #region Interpolate Vertically
                else if (e.KeyChar == 'v')
                {
                    // Find the beginning and end in each column
                    for (int x = 0; x < dataGridView1.Columns.Count; x++)
                    {
                        // This is the column-wise counterpart of 'h'. start is the first selected
                        // row, and end defaults to the last row so a strip touching the bottom
                        // edge needs no terminator.
                        int start = -1;
                        int end = dataGridView1.Rows.Count - 1;

                        #region Find endpoints
                        for (int y = 0; y < dataGridView1.Rows.Count; y++)
                        {
                            if (selected_cells.Contains(dataGridView1[x, y]))
                            {
                                // Found a selected cell

                                // Check to see if this is a new strip
                                if (start == -1)
                                {
                                    start = y;
                                }
                            }
                            else // This cell is not selected
                            {
                                // Check to see if this is right after a selected strip
                                if ((start != -1) && (end == (dataGridView1.Rows.Count - 1)))
                                {
                                    // As in 'h', only the first contiguous run of selected rows in
                                    // a column is used.
                                    end = y - 1;
                                }

                            }
                        }
                        #endregion Find endpoints
                        if (start != -1) // This is a selected strip
                        {
                            #region Update Values
                            // For example, with row 0 = 100 and row 3 = 40, the increment is -60/3
                            // = -20, so rows 1 and 2 become 80 and 60.
                            for (int y = start + 1; y < end; y++)
                            {
                                float increment = (((CellEntry)dataGridView1[x, end].Tag).Value - ((CellEntry)dataGridView1[x, start].Tag).Value) / (end - start);

                                CellEntry cell = (CellEntry)dataGridView1[x, y].Tag;
                                cell.Value = ((CellEntry)dataGridView1[x, start].Tag).Value + (increment * (y - start));
                                dataGridView1[x, y].Value = cell.Value;
                                dataGridView1[x, y].Tag = cell;
                                cell.updateROM();
                                dataGridView1.InvalidateCell(dataGridView1[x, y]);
                            }
                            #endregion Update Values
                        }
                    }
                }

                #endregion Interpolate Vertically
			
            // The push to the ECU runs for any of the eight edit keys, even if every prompt was
            // declined or the dialog was cancelled. Selected cells whose values did not change are
            // sent again with their current raw values.
            if (live_tuner_connected)
            {
                if ((e.KeyChar == '+') || (e.KeyChar == '-') || (e.KeyChar == '[') || (e.KeyChar == ']') || (e.KeyChar == '*') || (e.KeyChar == '=') || (e.KeyChar == 'h') || (e.KeyChar == 'v'))
                {
                    // The lock is held across packing and all writes, so other code locking
                    // ECU_Communications cannot interleave with these runs.
                    lock (ECU_Communications)
                    {

                        // Bucket for CDL message: two bytes a cell at most, and one more that is never valid, so that the last run ends
                        int sub_Data_size = (2 * dataGridView1.Columns.Count * dataGridView1.Rows.Count) + 1;
                        // These three arrays are indexed by slot: the byte to send, whether that
                        // slot holds one, and the ECU address for that byte.
                        byte[] sub_Data = new byte[sub_Data_size];
                        bool[] valid_elements = new bool[sub_Data_size];
                        uint[] element_addresses = new uint[sub_Data_size];

                        #region Build sub_Data (for the subroutine)
                        for (int x = 0; x < dataGridView1.Columns.Count; x++)
                        {
                            for (int y = 0; y < dataGridView1.Rows.Count; y++)
                            {
                                // Slots are numbered column by column: an 8-bit cell uses slot
                                // x*Rows+y, and a 16-bit cell uses twice that index and the next
                                // slot. With 3 rows, int16 cell (1,0) fills slots 6 and 7.
                                if (selected_cells.Contains(dataGridView1[x,y]))
                                {
                                    CellEntry cell = (CellEntry)(dataGridView1[x,y].Tag);
                                                
                                    // Update the values being written to the ECU
                                    if (cell.storagetype.Equals("int8") || cell.storagetype.Equals("uint8"))
                                    {
                                        // An 8-bit cell contributes only the low byte of rawValue.
                                        sub_Data[(x * dataGridView1.Rows.Count) + y] = (byte)cell.rawValue;
                                        element_addresses[(x * dataGridView1.Rows.Count) + y] = cell.memory_address;
                                        valid_elements[(x * dataGridView1.Rows.Count) + y] = true;
                                    }
                                    else if (cell.storagetype.Equals("int16") || cell.storagetype.Equals("uint16"))
                                                        // Note: IDC uses int16, but ignores signedness.
                                                        // Therefore store as uint16 to properly represent bit values.
                                    {
                                        // 16-bit values go high byte first: the high byte at
                                        // memory_address and the low byte at memory_address+1. For
                                        // example, rawValue 0x1234 becomes 0x12 then 0x34.
                                        sub_Data[2 * ((x * dataGridView1.Rows.Count) + y)] = (byte)(cell.rawValue >> 8);
                                        element_addresses[2*((x * dataGridView1.Rows.Count) + y)] = cell.memory_address;
                                        valid_elements[2*((x * dataGridView1.Rows.Count) + y)] = true;
                                        sub_Data[2 * ((x * dataGridView1.Rows.Count) + y) + 1] = (byte)cell.rawValue;
                                        element_addresses[2*((x * dataGridView1.Rows.Count) + y)+1] = (cell.memory_address+1);
                                        valid_elements[2*((x * dataGridView1.Rows.Count) + y)+1] = true;
                                    }
                                } // If highlighted...
                            } // For y...
                        } // For x...
                                    
                        // cur_address 0 means no run is open. cur_start is the slot of the open
                        // run's first byte.
                        uint cur_address = 0;
                        uint cur_start = 0;
                        uint cur_len = 0;

                        // This scan merges consecutive valid slots into one write. With 3 rows of
                        // int16, selecting (0,0) and (0,1) fills slots 0 to 3 and gives one 4-byte
                        // write. Selecting (0,0) and (1,0) fills slots 0-1 and 6-7 and gives two
                        // 2-byte writes.
                        for (uint i = 0; i < sub_Data.Length; i++)
                        {
                            if (valid_elements[i])
                            {
                                if (cur_address == 0)
                                {
                                    // Only the run's first address is kept. The rest of the run
                                    // goes to the following addresses, so each run depends on its
                                    // cells lying next to each other in ECU memory in slot order.
                                    cur_address = element_addresses[i];
                                    cur_start = i;
                                }
                            }

                            if ((cur_address != 0) && (valid_elements[i] == false))
                            {
                                // A run ends at the first invalid slot, and its length is the
                                // number of slots since it started. A run over slots 0 to 3,
                                // closed at i = 4, has length 4.
                                cur_len = i - cur_start;
                                byte[] temp = new byte[cur_len];
                                for (int in_i = 0; in_i < cur_len; in_i++)
                                {
                                    temp[in_i] = sub_Data[cur_start + in_i];
                                }

                                // Each run is logged with its slot range, the map name, the hex
                                // start address and the bytes sent.
                                Write_Activity_Log_Entry("... sub_Data is Data[" + (cur_start).ToString() + "] - Data[" + (cur_start + cur_len).ToString() + "]");
                                Write_Activity_Log_Entry("... modifying " + ((Hashtable)maps[Currently_Selected_Map])["name"]);
                                Write_Activity_Log_Entry(cur_address.ToString("X") + ": " + BitConverter.ToString(temp));

                                // A nonzero result is treated as failure. The exception skips any
                                // remaining runs, while runs already written stay written, and it
                                // reaches the user through the outer catch.
                                if (_j2534.Write_and_Verify(cur_address, temp, cur_len) != 0)
                                    throw new ApplicationException("Error: Retry rewrite exceeded for 0x" + cur_address.ToString("X") + "\nECU Memory inconsistant!!\nYou should immediatley stop tuning and power off the car to clear Live Tuning state");
                                // Reset to no valid addresses
                                cur_address = 0;
                            }


                        }
                        #endregion Build sub_Data (for the subroutine)

                    } // lock ECU_Communications
                }// If changed cell(s)... 
            }
			
            QueryPerformanceCounter(out stop);
            }
            catch (Exception err)
            {
                MessageBox.Show("Cell KeyPress Error: " + err.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Set for every key and even after an error, so the grid never processes the typed
            // character itself.
            e.Handled = true;
        }
        /// <summary>
        /// Converts the four printf-style fixed-point formats it recognises into .NET "F" formats.
        /// For example, 3.14159 with "%.2f" gives "3.14".
        /// </summary>
        private static string sprintf(string format, float input)
        {
            string temp = "";
            if (format.Equals("%.0f"))
            {
                temp = input.ToString("F0");
            }
            else if (format.Equals("%.1f"))
            {
                temp = input.ToString("F1");
            }
            else if (format.Equals("%.2f"))
            {
                temp = input.ToString("F2");
            }
            else if (format.Equals("%.3f"))
            {
                temp = input.ToString("F3");
            }
            // Any other format string yields an empty string. The number is formatted with the
            // current culture, so the decimal separator follows the system locale.
            return temp;
        }
        /// <summary>
        /// Forwards the button click to Log_Visualiser.
        /// </summary>
        private void b_Log_Visualiser_Click(object sender, EventArgs e)
        {
            Log_Visualiser();
        }

        /// <summary>
        /// Shows an open-file dialog for CSV logs, then passes the form's loaded logs to the three
        /// log visualiser tabs.
        /// </summary>
        private void Log_Visualiser()
        {
            openLogFileDialog.Title = "Open Log File";
            openLogFileDialog.Filter = "CSV Files|*.csv";
            // CreateSubKey opens the key, creating it if absent. "Last LOG" holds a file path
            // whose directory becomes the dialog's starting folder; if the value is missing, the
            // dialog keeps its default folder.
            RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\LiveTuna");
            object location = key.GetValue("Last LOG");
            if (location != null)
            {
                openLogFileDialog.InitialDirectory = Path.GetDirectoryName(location.ToString());
            }
            key.Close();

            openLogFileDialog.CheckFileExists = true;
            openLogFileDialog.CheckPathExists = true;
            // Cancelling the dialog leaves every visualiser untouched.
            if (openLogFileDialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            // Only runs when logs are loaded. A visualiser is updated only if it has no logs yet
            // or logs.Equals its current logs, so a tab showing a different log keeps it. Each
            // updated tab gets newlog set and its title renamed.
            if (number_of_logs > 0)
            {
                if (logVis1.logs == null || logs.Equals(logVis1.logs))
                {
                    logVis1.logs = logs;
                    logVis1.number_of_logs = number_of_logs;
                    logVis1.newlog = true;
                    logVis1.log_filename = log_filename;
                    tabPage2.Text = "Log Window (" + log_filename + ")";
                }
                if (logVis2.logs == null || logs.Equals(logVis2.logs))
                {
                    logVis2.logs = logs;
                    logVis2.number_of_logs = number_of_logs;
                    logVis2.newlog = true;
                    logVis2.log_filename = log_filename;
                    tabPage3.Text = "Log Window (" + log_filename + ")";
                }
                if (logVis3.logs == null || logs.Equals(logVis3.logs))
                {
                    logVis3.logs = logs;
                    logVis3.number_of_logs = number_of_logs;
                    logVis3.newlog = true;
                    logVis3.log_filename = log_filename;
                    tabPage4.Text = "Log Window (" + log_filename + ")";
                }
                // Switches to the second tab.
                tabControl1.SelectedIndex = 1;
            }
        }
		
        /// <summary>
        /// Reloads every setting from the registry when the settings form closes, so new values
        /// take effect without a restart.
        /// </summary>
        private void form4_FormClosed(object sender, EventArgs e)
        {
            // Each setting follows the same pattern. A missing value makes GetValue return null,
            // so ToString throws, and unparsable text also throws. In either case the default is
            // used and written back, so the next read succeeds.
            RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\LiveTuna");
            #region Read Reg Settings2
            try
            {
                WOT_TPS_Threshold = Convert.ToSingle(key.GetValue("WOT_TPS_Threshold").ToString(), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                WOT_TPS_Threshold = DefaultConfigValues.WOT_TPS_Threshold;
                key.SetValue("WOT_TPS_Threshold", WOT_TPS_Threshold);
            }
            try
            {
                WOT_Time_Threshold = Convert.ToSingle(key.GetValue("WOT_Time_Threshold").ToString(), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                WOT_Time_Threshold = DefaultConfigValues.WOT_Time_Threshold;
                key.SetValue("WOT_Time_Threshold", WOT_Time_Threshold);
            }
            try
            {
                Automatically_Start_Logging = Convert.ToBoolean(key.GetValue("Automatically_Start_Logging").ToString());
            }
            catch (Exception)
            {
                Automatically_Start_Logging = false;
                key.SetValue("Automatically_Start_Logging", Automatically_Start_Logging);
            }
            try
            {
                Graph_Update_Period = Convert.ToInt32(key.GetValue("Graph_Update_Period").ToString());
            }
            catch (Exception)
            {
                Graph_Update_Period = DefaultConfigValues.Graph_Update_Period;
                key.SetValue("Graph_Update_Period", Graph_Update_Period);
            }
            // Applied right after reading, so the graph refresh timer picks up the new period at
            // once.
            refresh_graphs_timer.Interval = Graph_Update_Period;
            try
            {
                Gear_Ratio_1st = Convert.ToSingle(key.GetValue("Gear_Ratio_1st").ToString(), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                // A missing or bad gear ratio falls back to 0, and each of the six ratios is
                // handled independently.
                Gear_Ratio_1st = 0;
                key.SetValue("Gear_Ratio_1st", Gear_Ratio_1st);
            }
            try
            {
                Gear_Ratio_2nd = Convert.ToSingle(key.GetValue("Gear_Ratio_2nd").ToString(), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                Gear_Ratio_2nd = 0;
                key.SetValue("Gear_Ratio_2nd", Gear_Ratio_2nd);
            }
            try
            {
                Gear_Ratio_3rd = Convert.ToSingle(key.GetValue("Gear_Ratio_3rd").ToString(), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                Gear_Ratio_3rd = 0;
                key.SetValue("Gear_Ratio_3rd", Gear_Ratio_3rd);
            }
            try
            {
                Gear_Ratio_4th = Convert.ToSingle(key.GetValue("Gear_Ratio_4th").ToString(), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                Gear_Ratio_4th = 0;
                key.SetValue("Gear_Ratio_4th", Gear_Ratio_4th);
            }
            try
            {
                Gear_Ratio_5th = Convert.ToSingle(key.GetValue("Gear_Ratio_5th").ToString(), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                Gear_Ratio_5th = 0;
                key.SetValue("Gear_Ratio_5th", Gear_Ratio_5th);
            }
            try
            {
                Gear_Ratio_6th = Convert.ToSingle(key.GetValue("Gear_Ratio_6th").ToString(), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                Gear_Ratio_6th = 0;
                key.SetValue("Gear_Ratio_6th", Gear_Ratio_6th);
            }
            try
            {
                Omni4BAR = Convert.ToBoolean(key.GetValue("Omni4BAR").ToString());
            }
            catch (Exception)
            {
                Omni4BAR = false;
                key.SetValue("Omni4BAR", Omni4BAR);
            }
            try
            {
                AFR_Calc_Adder = Convert.ToSingle(key.GetValue("AFR_Calc_Adder").ToString(), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                AFR_Calc_Adder = 10;
                key.SetValue("AFR_Calc_Adder", AFR_Calc_Adder);
            }
            try
            {
                AFR_Calc_Multi = Convert.ToSingle(key.GetValue("AFR_Calc_Multi").ToString(), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                AFR_Calc_Multi = 5.99f;
                key.SetValue("AFR_Calc_Multi", AFR_Calc_Multi);
            }
            try
            {
                // Range_Check is stored as percent text. "15 %" is trimmed of '%' and spaces to
                // 15, then divided by 100 to 0.15, the fraction the edit prompts compare against.
                Range_Check = Convert.ToSingle(key.GetValue("Range_Check").ToString().TrimEnd(new char[] { '%', ' ' }), CultureInfo.InvariantCulture)/100.0f;
            }
            catch (Exception)
            {
                Range_Check = 0.2f;
                // The default is written back in the same percent-text form, so the parse above
                // accepts it next time.
                key.SetValue("Range_Check","20 %");
            }
            try
            {
                // The three RAM addresses are hex digits without a prefix, e.g. "1A2B" reads as
                // 6699. The default 0 is written as "0", which reads back as 0.
                Custom_Log_1_RAM_Address = UInt32.Parse(key.GetValue("Custom_Log_1_RAM_Address").ToString(),System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                Custom_Log_1_RAM_Address = 0;
                key.SetValue("Custom_Log_1_RAM_Address", Custom_Log_1_RAM_Address.ToString());
            }
            try
            {
                Custom_Log_2_RAM_Address = UInt32.Parse(key.GetValue("Custom_Log_2_RAM_Address").ToString(), System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                Custom_Log_2_RAM_Address = 0;
                key.SetValue("Custom_Log_2_RAM_Address", Custom_Log_2_RAM_Address.ToString());
            }
            try
            {
                Custom_Log_3_RAM_Address = UInt32.Parse(key.GetValue("Custom_Log_3_RAM_Address").ToString(), System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                Custom_Log_3_RAM_Address = 0;
                key.SetValue("Custom_Log_3_RAM_Address", Custom_Log_3_RAM_Address.ToString());
            }
            try
            {
                // Requested byte counts are parsed as decimal, unlike the hex addresses above.
                Custom_Log_1_Requested_Bytes = UInt32.Parse(key.GetValue("Custom_Log_1_Requested_Bytes").ToString(), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                Custom_Log_1_Requested_Bytes = 0;
                key.SetValue("Custom_Log_1_Requested_Bytes", Custom_Log_1_Requested_Bytes.ToString());
            }
            try
            {
                Custom_Log_2_Requested_Bytes = UInt32.Parse(key.GetValue("Custom_Log_2_Requested_Bytes").ToString(), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                Custom_Log_2_Requested_Bytes = 0;
                key.SetValue("Custom_Log_2_Requested_Bytes", Custom_Log_2_Requested_Bytes.ToString());
            }
            try
            {
                Custom_Log_3_Requested_Bytes = UInt32.Parse(key.GetValue("Custom_Log_3_Requested_Bytes").ToString(), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                Custom_Log_3_Requested_Bytes = 0;
                key.SetValue("Custom_Log_3_Requested_Bytes", Custom_Log_3_Requested_Bytes.ToString());
            }
            try
            {
                // The COM port is kept as text. On failure, the field's current value is written
                // back instead of a fixed default.
                WB02_COM_Port = key.GetValue("WB02_COM_Port").ToString();
            }
            catch (Exception)
            {
                key.SetValue("WB02_COM_Port", WB02_COM_Port.ToString());
            }
            #endregion Read Reg Settings2
            key.Close();
        }


        #region Erase Code
        /// <summary>
        /// Writes a fixed pattern block by block across one ECU address range, verifying each
        /// block, while a full-window progress panel is shown.
        /// </summary>
        private void b_Erase_Code_Click(object sender, EventArgs e)
        {
            // Each write covers 0x40 (64) bytes, and the progress bar advances by the same amount
            // per block.
            uint TESTING_BLOCK_SIZE = 0x40;

            try
            {
                // The _j2534 connection is disconnected before any write is attempted.
                _j2534.Disconnect();

                panel1.Dock = DockStyle.Fill;
                panel1.Show();
                panel1.BringToFront();
                progressBar1.BringToFront();
                progressBar1.Minimum = 0;
                // The maximum 0x1450 is the span from 0x80C000 up to 0x80D450, so the bar tracks
                // bytes covered.
                progressBar1.Maximum = 0x1450;
                progressBar1.Step = Convert.ToInt32(TESTING_BLOCK_SIZE);
                progressBar1.Value = 0;

                // The buffer holds 0x80 bytes, but the loop stops at i = 62, so only bytes 0 to
                // 0x3F get the 0xDE, 0xAD pairs. Only those first 0x40 bytes are passed to each
                // write.
                byte[] write_me = new byte[TESTING_BLOCK_SIZE * 2];
                int i;
                for (i = 0; i < (TESTING_BLOCK_SIZE - 1); i += 2)
                {
                    write_me[i] = 0xDE;
                    write_me[i + 1] = 0xAD;
                }

                uint after_end_address = 0x0080D450;

                uint testing_address = 0x0080C000;
                // Blocks start at 0x80C000, 0x80C040 and so on, up to 0x80D440, the last start
                // below the end address, for 82 writes in total.
                while (testing_address < after_end_address)
                {
                    label1.Text = "... testing 0x" + testing_address.ToString("X");

                    // A failed verify throws, so the loop stops at that block and the catch hides
                    // the panel.
                    if (_j2534.Write_and_Verify(testing_address, write_me, TESTING_BLOCK_SIZE) != 0)
                        throw new ApplicationException("Error: Retry rewrite exceeded for memory address 0x" + testing_address.ToString("X"));

                    progressBar1.PerformStep();
                    // The loop runs on the UI thread, so the short sleep and DoEvents let the
                    // label and progress bar repaint between blocks.
                    System.Threading.Thread.Sleep(5);
                    Application.DoEvents();
                    testing_address += TESTING_BLOCK_SIZE;
                }


                panel1.SendToBack();
                panel1.Hide();
                panel1.Dock = DockStyle.None;
            }
            catch (Exception err)
            {
                // The error path restores the panel exactly as the success path does, so the form
                // is usable again after a failure.
                panel1.SendToBack();
                panel1.Hide();
                panel1.Dock = DockStyle.None;
                MessageBox.Show("Erase Code error: " + err.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #endregion Erase Code
        /// <summary>
        /// Asks before closing while logging is active or a ROM file is open. Declining either
        /// question cancels the close; otherwise timers and the background thread are shut down.
        /// </summary>
        private void Live_Tuner_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (logging)
            {
                // On Yes, the serial port is closed if open before Start_Stop_Logging is called.
                // On No, closing is cancelled.
                if (MessageBox.Show("Your still logging, do you want to stop?", "still logging", MessageBoxButtons.YesNo, MessageBoxIcon.Hand) == DialogResult.Yes)
                {
                    if (mySerialPort != null && mySerialPort.IsOpen)
                        mySerialPort.Close();
                    Start_Stop_Logging();
                }
                else
                {
                    e.Cancel = true;
                }
            }
            // This runs only if logging is false at this point, so after declining to stop logging
            // the ROM question is skipped. It also needs LocalROM to be open and readable.
            if (!logging && LocalROM != null && LocalROM.CanRead)
            {
                if (MessageBox.Show("ROM still loaded, do you want to discard changes?", "ROM still loaded", MessageBoxButtons.YesNo, MessageBoxIcon.Hand) == DialogResult.Yes)
                {
                    try
                    {
                        LocalROM.Close();
                        // The stream is closed first so the file is not held open. The ".orig"
                        // backup is then copied over the working file and deleted, e.g.
                        // "map.bin.orig" restores "map.bin". Any I/O error is only shown, and the
                        // close still proceeds.
                        File.Copy(LocalROM.Name + ".orig", LocalROM.Name, true);
                        File.Delete(LocalROM.Name + ".orig");
                    }
                    catch (Exception ee)
                    {
                        MessageBox.Show(ee.Message);
                    }
                }
                else
                {
                    // Answering No keeps the form open with the working ROM file as it is.
                    e.Cancel = true;
                }
            }

            // Shutdown steps run only when no prompt cancelled the close.
            if (!e.Cancel)
            {
                // The form was registered as a message filter, which implies it implements
                // IMessageFilter; removing it stops routing application messages to the closing
                // form.
                Application.RemoveMessageFilter(this);
                if (refresh_graphs_timer != null)
                {
                    refresh_graphs_timer.Stop();
                    refresh_graphs_timer = null;
                }
                // The update-check thread is aborted only if it is still running.
                if (version_update_check_thread.IsAlive)
                {
                    version_update_check_thread.Abort();
                }

                // The last shutdown steps clear the logging and live_map_tracing flags and stop
                // GUI_update_timer.
                logging = false;
                live_map_tracing = false;
                GUI_update_timer.Stop();
            }
        }

        /// <summary>
        /// Forwards the button click to Start_Stop_Logging.
        /// </summary>
        private void b_Logging_Click(object sender, EventArgs e)
        {
            Start_Stop_Logging();
        }
    }
}
