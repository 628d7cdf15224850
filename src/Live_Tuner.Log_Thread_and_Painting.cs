/*
 * Runs the background loop that polls the ECU for live data, turns each reply into a LogEntry and
 * a CSV row, and paints the map grid with the logged points. log_thread_sub fills the shared logs
 * array and number_of_logs while the grid paint handler reads them under logs_locker. Axis_Lookup
 * turns a logged value into a fractional cell index that dataGridView1_Paint uses for trace dots,
 * knock dots and the live cursor. The three CellPainting handlers replace default cell drawing so
 * that each cell's background comes from ColorMap through its CellEntry tag.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace QuavaRex
{
    public partial class Live_Tuner : Form
    {
        /// <summary>
        /// Logging thread body: it loops until logging goes false or one million entries are
        /// written, and each pass does one ECU query and stores and writes one row. Any exception
        /// ends the loop, closes the file and shows the error on the UI thread. The last two lines
        /// always run, so log_thread and the rate readout are cleared even after an error.
        /// </summary>
        private void log_thread_sub()
        {
            TextWriter tw = null;
            try
            {
                // Resetting the count under logs_locker keeps the paint handler, which reads logs
                // under the same lock, from seeing a half-updated count.
                lock (logs_locker)
                {
                    number_of_logs = 0;
                }
                // Clears the trace range so old points aren't drawn over the new log.
                maptracer_log_end_index = 0;
                // ECU_Communications serializes every ECU query with other code that locks the
                // same object.
                lock (ECU_Communications)
                {
                    _j2534.ISO15765_Mode23_Query(0x804086, 0x8); //STARTCOMM
                }
                // Counts queries in the current one-second window; it is published to
                // log_per_sec_count when the window closes.
                int current_log_per_sec = 0;

                // The tick rate from QueryPerformanceFrequency turns counter differences into
                // seconds for ET and the per-second rate.
                QueryPerformanceFrequency(out long Frequency);

                // The timestamp in the name gives each session its own CSV file.
                log_filename = "LiveTuna-" + rom_filename + "-" + DateTime.Now.ToString("yyyyMMdd-HH.mm.ss") + ".csv";
                // A viewer gets the new filename only if it has no logs yet or already shows this
                // same logs array; viewers showing another log keep their name.
                if ((logVis1.logs == null) || logs.Equals(logVis1.logs))
                    logVis1.log_filename = log_filename;
                if ((logVis2.logs == null) || logs.Equals(logVis2.logs))
                    logVis2.log_filename = log_filename;
                if ((logVis3.logs == null) || logs.Equals(logVis3.logs))
                    logVis3.log_filename = log_filename;

                // The writer stays open for the whole session and is closed after the loop or in
                // the catch.
                tw = new StreamWriter(Path.Combine(Log_Directory, log_filename));
                // Custom columns are headed by their RAM address in lowercase hex, so the CSV
                // tells which location each one holds.
                string Log_1_RAM_Address_String = Custom_Log_1_RAM_Address.ToString("x");
                string Log_2_RAM_Address_String = Custom_Log_2_RAM_Address.ToString("x");
                string Log_3_RAM_Address_String = Custom_Log_3_RAM_Address.ToString("x");
                // The header has 27 columns, matching the 27 values written per valid row below;
                // PSIG is the column for the boost field.
                tw.WriteLine("LogID,ET,Load,RPM,PSIG,AFR,Mivec_Intake,Mivec_Exhaust,IPW,Speed,Timing,KnockSum,TPS,ActiveWGDC,ECT,MAT,MAFIAT,STFT,LTFT_InUse,MAFVolts,MAPCalcs,MAFCalcs,Knock_Base,Knock_Filter_ADC,Custom_Log_"
                                         + Log_1_RAM_Address_String + ",Custom_Log_"
                                         + Log_2_RAM_Address_String + ",Custom_Log_"
                                         + Log_3_RAM_Address_String);

                // Start_StackTime is the zero point for every ET value; Last_StackTime marks the
                // start of the current rate window.
                QueryPerformanceCounter(out long Start_StackTime);
                long Stop_StackTime = Start_StackTime;
                long Last_StackTime = Start_StackTime;
                // The count limit ends the session after one million entries even if logging is
                // still true.
                while (logging && (number_of_logs < 1000000))
                {
                    byte[] Response_Buffer=null;
                    // The timestamp and query share one lock, so ET is taken just before the
                    // request goes out.
                    lock (ECU_Communications)
                    {
                        QueryPerformanceCounter(out Stop_StackTime);
                        current_log_per_sec++;
                        // When more than one second has passed since the last mark, the count so
                        // far is published and the window restarts at this tick.
                        if (((float)(Stop_StackTime - Last_StackTime) / Frequency) > 1)
                        {
                            Last_StackTime = Stop_StackTime;
                            log_per_sec_count = current_log_per_sec;
                            current_log_per_sec = 0;
                        }
                        try
                        {
                            // Requests 30 fixed bytes plus the byte count of each custom channel;
                            // the custom bytes follow the fixed block in channel order.
                            Response_Buffer = _j2534.ISO15765_Mode23_Query(0x805100, 30 + Custom_Log_1_Requested_Bytes + Custom_Log_2_Requested_Bytes + Custom_Log_3_Requested_Bytes);
                        }
                        catch (ThreadAbortException)
                        {
                            // ResetAbort cancels the pending abort so this method can finish;
                            // logging=false makes this the last pass, recorded as a timeout row.
                            Thread.ResetAbort();
                            Response_Buffer = null;
                            logging = false;
                        }
                    }
                    // A null buffer means no reply or an abort; that pass writes a timeout row
                    // instead of values.
                    if (Response_Buffer != null)
                    {
                        // LogEntry objects are created on first use and reused on later sessions,
                        // so every field that matters is overwritten below.
                        if (logs[number_of_logs] == null)
                            logs[number_of_logs] = new LogEntry();
                        // ET is elapsed seconds rounded to 4 places; e.g. 2500000 ticks at a
                        // 10000000 Hz frequency gives 0.25.
                        logs[number_of_logs].et = (float)Math.Round((float)(Stop_StackTime - Start_StackTime) / Frequency, 4);
                        // Bytes 0–1 form a big-endian word scaled by 10/32; e.g. 0x01,0x00 = 256
                        // gives load 80.
                        logs[number_of_logs].load = (float)((uint)((Response_Buffer[0] * 256) + Response_Buffer[1]) * 10) / 32f;
                        // Bytes 2–3 form a word scaled by 1000/256; e.g. 0x03,0x00 = 768 gives
                        // 3000 rpm.
                        logs[number_of_logs].rpm = (float)((uint)((Response_Buffer[2] * 256) + Response_Buffer[3]) * 1000) / 256f;
                        // Omni4BAR picks which slope and offset turn the word in bytes 4–5 into
                        // boost; e.g. raw 300 without it gives 75 × 0.19347 − 14.50 ≈ 0.01.
                        if (Omni4BAR)
                            logs[number_of_logs].boost = (((float)((uint)((Response_Buffer[4] * 256) + Response_Buffer[5])) / 4f * 0.2343f) - 14.196f);
                        else
                            logs[number_of_logs].boost = (((float)((uint)((Response_Buffer[4] * 256) + Response_Buffer[5])) / 4f * 0.19347f) - 14.50f);
                        // The intake value is (4096 − word) × 1/51.2, so raw 3584 gives 10; it is
                        // also kept in current_mivec_intake for other readers.
                        logs[number_of_logs].mivec_intake = current_mivec_intake = ((4096 - ((Response_Buffer[6] * 256) + Response_Buffer[7])) * 0.01953125f);
                        logs[number_of_logs].mivec_exhaust = current_mivec_exhaust = ((4096 - ((Response_Buffer[8] * 256) + Response_Buffer[9])) * 0.01953125f);
                        // Bytes 10–11 as a word divided by 1000; e.g. 2500 gives 2.5.
                        logs[number_of_logs].ipw = (float)((uint)((Response_Buffer[10] * 256) + Response_Buffer[11])) / 1000f;
                        // With a port name containing "Rear02", AFR comes from byte 12 as a 0–1
                        // fraction times AFR_Calc_Multi plus AFR_Calc_Adder; otherwise it copies
                        // serial_afr, which other code keeps current.
                        if (WB02_COM_Port.Contains("Rear02"))
                            logs[number_of_logs].afr = ((float)Response_Buffer[12] / 255f * AFR_Calc_Multi) + AFR_Calc_Adder;
                        else
                            logs[number_of_logs].afr = serial_afr;

                        logs[number_of_logs].speed = Response_Buffer[13];
                        // Timing is byte 14 minus 20, so the range runs from −20 to 235.
                        logs[number_of_logs].timing = Response_Buffer[14] - 20;
                        logs[number_of_logs].knocksum = Response_Buffer[15];
                        // TPS is stored as 0 and byte 16 of the reply is not read.
                        logs[number_of_logs].tps = 0;
                        logs[number_of_logs].active_wgdc = Response_Buffer[17] / 2f;
                        // Temperatures use an offset of 40: raw 0 is −40 and raw 255 is 215.
                        logs[number_of_logs].ect = Response_Buffer[18] - 40;
                        logs[number_of_logs].mat = Response_Buffer[19] - 40;
                        logs[number_of_logs].maf_iat = Response_Buffer[20] - 40;
                        // Trims map a byte to ±25 in steps of 0.1953125; raw 128 gives exactly 0.
                        logs[number_of_logs].stft = (float)(0.1953125 * Response_Buffer[21]) - 25;
                        logs[number_of_logs].ltft_inuse = (float)(0.1953125 * Response_Buffer[22]) - 25;
                        // The byte is read as a fraction of 5 volts, so 255 gives 5.0.
                        logs[number_of_logs].maf_volts = 5 * Response_Buffer[23] / 255f;
                        // Bytes 24–25 as a word where 16384 equals 100; e.g. 8192 gives 50.
                        logs[number_of_logs].map_calcs = (float)((uint)((Response_Buffer[24] * 256) + Response_Buffer[25])) * 100f / 16384f;
                        logs[number_of_logs].maf_calcs = (float)((uint)((Response_Buffer[26] * 256) + Response_Buffer[27])) * 100f / 16384f;
                        logs[number_of_logs].knock_base = Response_Buffer[28];
                        logs[number_of_logs].knock_filter_adc = Response_Buffer[29];
                        // Offset walks the custom bytes after index 30 so that each channel starts
                        // where the one before it ended.
                        int Offset = 0;
                        // A channel with 0 requested bytes is skipped and adds nothing to Offset.
                        if (Custom_Log_1_Requested_Bytes == 1)
                        {
                            if (Custom_Log_1_Signed)
                            {
                                logs[number_of_logs].custom_log_1 = Response_Buffer[30 + Offset];
                                // Two's-complement fix for one byte: raw 200 becomes −56.
                                if (logs[number_of_logs].custom_log_1 >= 128)
                                    logs[number_of_logs].custom_log_1 -= 256;
                            }
                            else if (Custom_Log_1_RAM_Address == 0x805083) //HP TPS
                                logs[number_of_logs].custom_log_1 = Response_Buffer[30 + Offset] * 100f / 255f;
                            else
                                logs[number_of_logs].custom_log_1 = Response_Buffer[30 + Offset];
                            // A one-byte channel moves the next channel's start by one.
                            Offset++;
                        }
                        else if (Custom_Log_1_Requested_Bytes == 2)
                        {
                            if (Custom_Log_1_Signed)
                            {
                                // Two bytes are read big-endian; with the signed flag, raw 40000
                                // becomes 40000 − 65536 = −25536.
                                logs[number_of_logs].custom_log_1 = (Response_Buffer[30 + Offset] * 256) + Response_Buffer[31 + Offset];
                                if (logs[number_of_logs].custom_log_1 >= 32768)
                                    logs[number_of_logs].custom_log_1 -= 65536;
                            }
                            else
                                logs[number_of_logs].custom_log_1 = (Response_Buffer[30 + Offset] * 256) + Response_Buffer[31 + Offset];
                            // After a two-byte first channel, the second channel starts at index
                            // 32.
                            Offset += 2;
                        }
                        // Channel 2 reads from 30 + Offset, so its position depends on channel 1's
                        // size.
                        if (Custom_Log_2_Requested_Bytes == 1)
                        {
                            if (Custom_Log_2_Signed)
                            {
                                logs[number_of_logs].custom_log_2 = Response_Buffer[30 + Offset];
                                if (logs[number_of_logs].custom_log_2 >= 128)
                                    logs[number_of_logs].custom_log_2 -= 256;
                            }
                            else
                                logs[number_of_logs].custom_log_2 = Response_Buffer[30 + Offset];
                            Offset++;
                        }
                        else if (Custom_Log_2_Requested_Bytes == 2)
                        {
                            if (Custom_Log_2_Signed)
                            {
                                logs[number_of_logs].custom_log_2 = (Response_Buffer[30 + Offset] * 256) + Response_Buffer[31 + Offset];
                                if (logs[number_of_logs].custom_log_2 >= 32768)
                                    logs[number_of_logs].custom_log_2 -= 65536;
                            }
                            else
                                logs[number_of_logs].custom_log_2 = (Response_Buffer[30 + Offset] * 256) + Response_Buffer[31 + Offset];
                            Offset += 2;
                        }
                        // Channel 3 is decoded only when one byte was requested for it.
                        if (Custom_Log_3_Requested_Bytes == 1)
                        {
                            if (Custom_Log_3_Signed)
                            {
                                logs[number_of_logs].custom_log_3 = Response_Buffer[30 + Offset];
                                if (logs[number_of_logs].custom_log_3 >= 128)
                                    logs[number_of_logs].custom_log_3 -= 256;
                            }
                            else
                                logs[number_of_logs].custom_log_3 = Response_Buffer[30 + Offset];
                        }
                        // last_valid_log_entry tracks the newest entry that holds real data, as
                        // opposed to a timeout.
                        logs[number_of_logs].valid = true;
                        last_valid_log_entry = number_of_logs;

                        // A failed write is ignored, so the in-memory log keeps filling even if
                        // the file stops.
                        try
                        {
                            // InvariantCulture writes '.' as the decimal mark, so commas in the
                            // numbers can't break the CSV columns.
                            tw.WriteLine(number_of_logs.ToString() + "," + 
                                         logs[number_of_logs].et.ToString(CultureInfo.InvariantCulture) + "," + 
                                         logs[number_of_logs].load.ToString(CultureInfo.InvariantCulture) + "," + 
                                         logs[number_of_logs].rpm.ToString(CultureInfo.InvariantCulture) + "," + 
                                         logs[number_of_logs].boost.ToString(CultureInfo.InvariantCulture) + "," + 
                                         logs[number_of_logs].afr.ToString(CultureInfo.InvariantCulture) + "," + 
                                         logs[number_of_logs].mivec_intake.ToString(CultureInfo.InvariantCulture) + "," + 
                                         logs[number_of_logs].mivec_exhaust.ToString(CultureInfo.InvariantCulture) + "," + 
                                         logs[number_of_logs].ipw.ToString(CultureInfo.InvariantCulture) + "," + 
                                         logs[number_of_logs].speed.ToString(CultureInfo.InvariantCulture) + "," + 
                                         logs[number_of_logs].timing.ToString(CultureInfo.InvariantCulture) + "," + 
                                         logs[number_of_logs].knocksum.ToString(CultureInfo.InvariantCulture) + "," + 
                                         logs[number_of_logs].tps.ToString(CultureInfo.InvariantCulture) + "," + 
                                         logs[number_of_logs].active_wgdc.ToString(CultureInfo.InvariantCulture) + "," + 
                                         logs[number_of_logs].ect.ToString(CultureInfo.InvariantCulture) + "," + 
                                         logs[number_of_logs].mat.ToString(CultureInfo.InvariantCulture) + "," + 
                                         logs[number_of_logs].maf_iat.ToString(CultureInfo.InvariantCulture) + "," + 
                                         logs[number_of_logs].stft.ToString(CultureInfo.InvariantCulture) + "," + 
                                         logs[number_of_logs].ltft_inuse.ToString(CultureInfo.InvariantCulture) + "," + 
                                         logs[number_of_logs].maf_volts.ToString(CultureInfo.InvariantCulture) + "," + 
                                         logs[number_of_logs].map_calcs.ToString(CultureInfo.InvariantCulture) + "," + 
                                         logs[number_of_logs].maf_calcs.ToString(CultureInfo.InvariantCulture) + "," + 
                                         logs[number_of_logs].knock_base.ToString(CultureInfo.InvariantCulture) + "," + 
                                         logs[number_of_logs].knock_filter_adc.ToString(CultureInfo.InvariantCulture) + "," + 
                                         logs[number_of_logs].custom_log_1.ToString(CultureInfo.InvariantCulture) + "," + 
                                         logs[number_of_logs].custom_log_2.ToString(CultureInfo.InvariantCulture) + ","  +
                                         logs[number_of_logs].custom_log_3.ToString(CultureInfo.InvariantCulture));
                        }
                        catch { }
                    }
                    else
                    {
                        // Timeout entries still get an ET so the time axis stays continuous.
                        if (logs[number_of_logs] == null)
                            logs[number_of_logs] = new LogEntry();
                        logs[number_of_logs].et = (float)Math.Round((float)(Stop_StackTime - Start_StackTime) / Frequency, 4);
                        // valid=false marks the entry as holding no data; its other fields are not
                        // overwritten.
                        logs[number_of_logs].valid = false;
                        try
                        {
                            // A timeout row has only LogID, ET and the word timeout, not 27
                            // columns.
                            tw.WriteLine(number_of_logs.ToString() + "," + logs[number_of_logs].et.ToString(CultureInfo.InvariantCulture) + ",timeout");
                        }
                        catch { }
                    }
                    // The count grows on every pass, valid or not, so LogID and the array index
                    // stay in step.
                    number_of_logs++;
                    // Only viewers showing this same logs array get the new count; others keep
                    // their own.
                    if ((logVis1.logs != null) && logs.Equals(logVis1.logs))
                        logVis1.number_of_logs = number_of_logs;
                    if ((logVis2.logs != null) && logs.Equals(logVis2.logs))
                        logVis2.number_of_logs = number_of_logs;
                    if ((logVis3.logs != null) && logs.Equals(logVis3.logs))
                        logVis3.number_of_logs = number_of_logs;
                }
                // Normal end: closing flushes the writer's remaining buffered rows to the file.
                tw.Close();
            }
            catch (Exception error)
            {
                // tw is still null if the failure came before the file was opened.
                if (tw != null)
                    tw.Close();
                // MessageBox runs through Invoke because this method runs on the logging thread,
                // not the UI thread.
                this.Invoke(new Action(() => {
                        MessageBox.Show("Error: " + error.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    })
                );
            }
            // Runs on both normal and error exits.
            log_thread = null;
            log_per_sec_count = 0;
        }

        /// <summary>
        /// Turns a value into a fractional index into a sorted axis: the integer part is the lower
        /// breakpoint and the fraction is the linear position toward the next. E.g. Axis {0,50,100}
        /// and 75: the scan stops at index 2, steps back to 1, fraction (75−50)/50 = 0.5, result
        /// 1.5. Values at or below Axis[0] give 0; values above the last give the last index with
        /// no fraction.
        /// </summary>
        private float Axis_Lookup(float[] Axis, float lookup)
        {
            int x_index = 0;
            float percent = 0;
            // Finds the first breakpoint not below the lookup value, or Axis.Length if every
            // breakpoint is below it.
            while ((x_index < Axis.Length) && (Axis[x_index] < lookup))
                x_index++;
            // Index 0 means the value is at or below the first breakpoint, so 0 is returned with
            // no fraction.
            if (x_index > 0)
            {
                x_index--;
                // The last breakpoint has no neighbor to its right, so values past the end clamp
                // there.
                if (x_index < (Axis.Length - 1))
                {
                    float x1 = Axis[x_index];
                    float x2 = Axis[x_index + 1];
                    percent = (lookup - x1) / (x2 - x1);
                }
            }
            // An exact hit on a breakpoint lands on the lower index with fraction 1; e.g. 50 in
            // {0,50,100} gives 0 + 1.0.
            return x_index + percent;
        }

        /// <summary>
        /// Draws each table cell itself: its background comes from ColorMap through the cell's
        /// CellEntry tag, selected cells are light steel blue, and edited cells get blue text. Grid
        /// lines are drawn by hand because e.Handled=true stops the default painting.
        /// </summary>
        private void dataGridView1_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            StringFormat formatter = new StringFormat();
            formatter.Alignment = StringAlignment.Center;
            formatter.LineAlignment = StringAlignment.Center;
            // The selection fill uses one pixel less width so the right grid line drawn below
            // stays visible.
            Rectangle r1 = new Rectangle(e.CellBounds.X, e.CellBounds.Y, e.CellBounds.Width - 1, e.CellBounds.Height);

            Brush gridBrush = new SolidBrush(this.dataGridView1.GridColor);
            Brush colorbackBrush;
            if (e.Value != null)
            {
                // Cells with a value are expected to carry a CellEntry in Tag; its colormap_index
                // scaled by ColorMap_count picks the ColorMap row, and columns 0–2 of that row are
                // red, green and blue.
                CellEntry cell = (CellEntry)dataGridView1[e.ColumnIndex, e.RowIndex].Tag;
                colorbackBrush = new SolidBrush(Color.FromArgb(ColorMap[(int)(cell.colormap_index * ColorMap_count), 0], ColorMap[(int)(cell.colormap_index * ColorMap_count), 1], ColorMap[(int)(cell.colormap_index * ColorMap_count), 2]));
            }
            else
                colorbackBrush = new SolidBrush(e.CellStyle.BackColor);
            Pen gridLinePen = new Pen(gridBrush);

            // Selection overrides the color map fill.
            if ((e.State & DataGridViewElementStates.Selected) == DataGridViewElementStates.Selected)
                e.Graphics.FillRectangle(new SolidBrush(Color.LightSteelBlue), r1);
            else
                e.Graphics.FillRectangle(colorbackBrush, e.CellBounds);

            // Only the bottom and right edges are drawn; the cells above and to the left supply
            // the other two lines.
            e.Graphics.DrawLine(gridLinePen, e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right - 1, e.CellBounds.Bottom - 1);
            e.Graphics.DrawLine(gridLinePen, e.CellBounds.Right - 1, e.CellBounds.Top, e.CellBounds.Right - 1, e.CellBounds.Bottom);

            if (e.Value != null)
            {
                // The text box is moved up one pixel from the fill box to center it vertically.
                r1 = new Rectangle(e.CellBounds.X, e.CellBounds.Y - 1, e.CellBounds.Width - 1, e.CellBounds.Height);
                CellEntry cell = (CellEntry)dataGridView1[e.ColumnIndex, e.RowIndex].Tag;
                // hasChanged switches the text to blue so edited values stand out; the text comes
                // from the CellEntry, not from e.Value.
                if (cell.hasChanged)
                    e.Graphics.DrawString(cell.formattedValue, e.CellStyle.Font, new SolidBrush(Color.Blue), r1, formatter);
                else
                    e.Graphics.DrawString(cell.formattedValue, e.CellStyle.Font, new SolidBrush(dataGridView1.ColumnHeadersDefaultCellStyle.ForeColor), r1, formatter);
            }
            formatter.Dispose(); gridBrush.Dispose(); colorbackBrush.Dispose(); gridLinePen.Dispose();
            e.CellStyle.ForeColor = Color.White;
            // Without Handled=true the grid would paint the default cell over this drawing.
            e.Handled = true;
        }

        /// <summary>
        /// Same drawing as the main table for the X axis header row, but the text is e.Value as a
        /// string, and edited values are not shown in blue.
        /// </summary>
        private void dataGridView_X_Axis_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            StringFormat formatter = new StringFormat();
            formatter.Alignment = StringAlignment.Center;
            formatter.LineAlignment = StringAlignment.Center;
            Rectangle r1 = new Rectangle(e.CellBounds.X, e.CellBounds.Y, e.CellBounds.Width - 1, e.CellBounds.Height);

            Brush gridBrush = new SolidBrush(this.dataGridView1.GridColor);
            Brush colorbackBrush;
            if (e.Value != null)
            {
                CellEntry cell = (CellEntry)dataGridView_X_Axis[e.ColumnIndex, e.RowIndex].Tag;
                colorbackBrush = new SolidBrush(Color.FromArgb(ColorMap[(int)(cell.colormap_index * ColorMap_count), 0], ColorMap[(int)(cell.colormap_index * ColorMap_count), 1], ColorMap[(int)(cell.colormap_index * ColorMap_count), 2]));
            }
            else
                colorbackBrush = new SolidBrush(e.CellStyle.BackColor);
            Pen gridLinePen = new Pen(gridBrush);

            // r2 gives the same one-pixel-narrower fill as in the main table handler.
            if ((e.State & DataGridViewElementStates.Selected) == DataGridViewElementStates.Selected)
            {
                Rectangle r2 = new Rectangle(e.CellBounds.X, e.CellBounds.Y, e.CellBounds.Width - 1, e.CellBounds.Height);
                e.Graphics.FillRectangle(new SolidBrush(Color.LightSteelBlue), r2);
            }
            else
                e.Graphics.FillRectangle(colorbackBrush, e.CellBounds);

            e.Graphics.DrawLine(gridLinePen, e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right - 1, e.CellBounds.Bottom - 1);
            e.Graphics.DrawLine(gridLinePen, e.CellBounds.Right - 1, e.CellBounds.Top, e.CellBounds.Right - 1, e.CellBounds.Bottom);

            // Text uses the unshifted r1, so the X axis is not moved up one pixel as the Y axis
            // is.
            if (e.Value != null)
                e.Graphics.DrawString(e.Value.ToString(), e.CellStyle.Font, new SolidBrush(dataGridView1.ColumnHeadersDefaultCellStyle.ForeColor), r1, formatter);
            formatter.Dispose(); gridBrush.Dispose(); colorbackBrush.Dispose(); gridLinePen.Dispose();
            e.CellStyle.ForeColor = Color.White;
            e.Handled = true;
        }

        /// <summary>
        /// Y axis counterpart of the X axis handler; the only change is that its text box is moved
        /// up one pixel.
        /// </summary>
        private void dataGridView_Y_Axis_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            StringFormat formatter = new StringFormat();
            formatter.Alignment = StringAlignment.Center;
            formatter.LineAlignment = StringAlignment.Center;
            Rectangle r1 = new Rectangle(e.CellBounds.X, e.CellBounds.Y, e.CellBounds.Width - 1, e.CellBounds.Height);

            Brush gridBrush = new SolidBrush(this.dataGridView1.GridColor);
            Brush colorbackBrush;
            if (e.Value != null)
            {
                CellEntry cell = (CellEntry)dataGridView_Y_Axis[e.ColumnIndex, e.RowIndex].Tag;
                colorbackBrush = new SolidBrush(Color.FromArgb(ColorMap[(int)(cell.colormap_index * ColorMap_count), 0], ColorMap[(int)(cell.colormap_index * ColorMap_count), 1], ColorMap[(int)(cell.colormap_index * ColorMap_count), 2]));
            }
            else
                colorbackBrush = new SolidBrush(e.CellStyle.BackColor);
            Pen gridLinePen = new Pen(gridBrush);

            if ((e.State & DataGridViewElementStates.Selected) == DataGridViewElementStates.Selected)
            {
                Rectangle r2 = new Rectangle(e.CellBounds.X, e.CellBounds.Y, e.CellBounds.Width - 1, e.CellBounds.Height);
                e.Graphics.FillRectangle(new SolidBrush(Color.LightSteelBlue), r2);
            }
            else
                e.Graphics.FillRectangle(colorbackBrush, e.CellBounds);

            e.Graphics.DrawLine(gridLinePen, e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right - 1, e.CellBounds.Bottom - 1);
            e.Graphics.DrawLine(gridLinePen, e.CellBounds.Right - 1, e.CellBounds.Top, e.CellBounds.Right - 1, e.CellBounds.Bottom);

            if (e.Value != null)
            {
                // Same one-pixel upward shift as in the main table.
                r1 = new Rectangle(e.CellBounds.X, e.CellBounds.Y - 1, e.CellBounds.Width - 1, e.CellBounds.Height);
                e.Graphics.DrawString(e.Value.ToString(), e.CellStyle.Font, new SolidBrush(dataGridView1.ColumnHeadersDefaultCellStyle.ForeColor), r1, formatter);
            }
            formatter.Dispose(); gridBrush.Dispose(); colorbackBrush.Dispose(); gridLinePen.Dispose();
            e.CellStyle.ForeColor = Color.White;
            e.Handled = true;
        }

        /// <summary>
        /// Draws over the finished grid: trace dots for a chosen range of log entries, knock dots
        /// where knock sum rose, and the live cursor. Holding logs_locker keeps number_of_logs from
        /// being reset during drawing.
        /// </summary>
        private void dataGridView1_Paint(object sender, PaintEventArgs e)
        {
            //Paint the other values on the grid.
            lock (logs_locker)
            {
                // A positive end index means a trace range has been set; entries from start to
                // end−1 are drawn.
                if ((maps != null) && (maptracer_log_end_index > 0))
                {
                    StringFormat formatter = new StringFormat();
                    formatter.Alignment = StringAlignment.Center;
                    formatter.LineAlignment = StringAlignment.Center;
                    // Every entry in the range gets a dot, and every 20th also gets a value label.
                    for (int i = maptracer_log_start_index; i < maptracer_log_end_index; i++)
                    {
                        if (Currently_Selected_Map != null)
                        {
                            Hashtable map = (Hashtable)maps[Currently_Selected_Map];
                            // 1D maps have no cell grid to place points on, so they are skipped.
                            if (!((string)map["type"]).Equals("1D"))
                            {
                                float x = 0f;
                                float y = 0f;
                                // For 3D maps the column comes from the value named by x-axis-name
                                // and the row from RPM; an axis name not listed leaves that
                                // coordinate at 0.
                                if (((string)map["type"]).Equals("3D"))
                                {
                                    if (((string)map["x-axis-name"]).Equals("Load", StringComparison.OrdinalIgnoreCase))
                                        x = Axis_Lookup(X_Axis, logs[i].load);
                                    if (((string)map["x-axis-name"]).Equals("MAP", StringComparison.OrdinalIgnoreCase))
                                        x = Axis_Lookup(X_Axis, logs[i].boost);
                                    if (((string)map["x-axis-name"]).Equals("TPS", StringComparison.OrdinalIgnoreCase))
                                        x = Axis_Lookup(X_Axis, logs[i].tps);
                                    if (((string)map["x-axis-name"]).Equals("Throttle", StringComparison.OrdinalIgnoreCase))
                                        x = Axis_Lookup(X_Axis, logs[i].tps);
                                    if (((string)map["y-axis-name"]).Equals("RPM", StringComparison.OrdinalIgnoreCase))
                                        y = Axis_Lookup(Y_Axis, logs[i].rpm);
                                }
                                else if (((string)map["type"]).Equals("2D"))
                                {
                                    // A 2D map is laid out as one row or one column: more than one
                                    // X element uses load on X, otherwise more than one Y element
                                    // uses RPM on Y.
                                    if (uint.Parse(map["x-axis-elements"].ToString()) > 1)
                                    {
                                        x = Axis_Lookup(X_Axis, logs[i].load);
                                        y = 0;
                                    }
                                    else if (uint.Parse(map["y-axis-elements"].ToString()) > 1)
                                    {
                                        y = Axis_Lookup(Y_Axis, logs[i].rpm);
                                        x = 0;
                                    }
                                }

                                

                                // The integer parts of x and y pick the cell, and the fractions
                                // move the point inside it.
                                Rectangle r1 = dataGridView1.GetCellDisplayRectangle((int)x, (int)y, true);
                                //datagridview insists on keeping the X in the same place.  We're fudging by +23.
                                r1.X += (int)(CellWidth * (x - (int)x)) + 23 - 3;
                                r1.Y += (int)(CellHeight * (y - (int)y)) + 6 - 3;
                                
                                // The dot color is the inverse of the cell's ColorMap color, so it
                                // contrasts with the background it sits on.
                                CellEntry c1 = (CellEntry)dataGridView1[(int)x, (int)y].Tag;
                                Brush bleed_brush = new SolidBrush(Color.FromArgb(255 - ColorMap[(int)(c1.colormap_index * ColorMap_count), 0], 255 - ColorMap[(int)(c1.colormap_index * ColorMap_count), 1], 255 - ColorMap[(int)(c1.colormap_index * ColorMap_count), 2]));
                                // A 5×5 pixel filled circle marks the logged point.
                                e.Graphics.FillPie(bleed_brush, r1.X, r1.Y, 5, 5, 0, 360);

                                // The label box is moved one cell to the left and up one pixel
                                // from the dot.
                                r1.X -= CellWidth;
                                r1.Y -= 1;

                                if (Currently_Selected_Map.Contains("Fuel"))
                                {
                                    // Labels only on entries whose index is a multiple of 20, so
                                    // dense traces don't become unreadable; the shown value is
                                    // also kept in current_map_ecu_value.
                                    if ((i % 20) == 0)
                                    {
                                        current_map_ecu_value = logs[i].afr;
                                        e.Graphics.DrawString(current_map_ecu_value.ToString("F1"), new Font("Microsoft Sans Serif", 7.5f, FontStyle.Regular), bleed_brush, r1, formatter);
                                    }
                                }
                                if (Currently_Selected_Map.Contains("Timing"))
                                {
                                    if ((i % 20) == 0)
                                    {
                                        current_map_ecu_value = logs[i].knocksum;
                                        e.Graphics.DrawString(current_map_ecu_value.ToString(), new Font("Microsoft Sans Serif", 7.5f, FontStyle.Bold), bleed_brush, r1, formatter);
                                    }
                                }
                                if (Currently_Selected_Map.Contains("Reactive"))
                                {
                                    if ((i % 20) == 0)
                                    {
                                        current_map_ecu_value = logs[i].boost;
                                        e.Graphics.DrawString(current_map_ecu_value.ToString("F1"), new Font("Microsoft Sans Serif", 7.5f, FontStyle.Bold), bleed_brush, r1, formatter);
                                    }
                                }
                            }
                        }
                    }
                }

                // Knock dots are drawn only for 3D maps, so they use the same axis lookup as the
                // trace.
                if ((knockhistogram_log_end_index > 0) && (Currently_Selected_Map != null))
                {
                    Hashtable map = (Hashtable)maps[Currently_Selected_Map];
                    if (((string)map["type"]).Equals("3D"))
                    {
                        // Starts one past the range start because each entry is compared with the
                        // entry before it.
                        for (int i = knockhistogram_log_start_index + 1; i < knockhistogram_log_end_index; i++)
                        {
                            // Only entries where knock sum rose from the previous sample get a
                            // dot.
                            if (logs[i].knocksum > logs[i - 1].knocksum)
                            {
                                float x = 0f;
                                float y = 0f;
                                if (((string)map["type"]).Equals("3D"))
                                {
                                    if (((string)map["x-axis-name"]).Equals("Load", StringComparison.OrdinalIgnoreCase))
                                        x = Axis_Lookup(X_Axis, logs[i].load);
                                    if (((string)map["x-axis-name"]).Equals("MAP", StringComparison.OrdinalIgnoreCase))
                                        x = Axis_Lookup(X_Axis, logs[i].boost);
                                    if (((string)map["x-axis-name"]).Equals("TPS", StringComparison.OrdinalIgnoreCase))
                                        x = Axis_Lookup(X_Axis, logs[i].tps);
                                    if (((string)map["x-axis-name"]).Equals("Throttle", StringComparison.OrdinalIgnoreCase))
                                        x = Axis_Lookup(X_Axis, logs[i].tps);
                                    if (((string)map["y-axis-name"]).Equals("RPM", StringComparison.OrdinalIgnoreCase))
                                        y = Axis_Lookup(Y_Axis, logs[i].rpm);
                                }

                                // Unlike the trace, no pixel offset is added, so the dot's corner
                                // sits at the interpolated point.
                                Rectangle r1 = dataGridView1.GetCellDisplayRectangle((int)x, (int)y, true);
                                r1.X += (int)(CellWidth * (x - (int)x));
                                r1.Y += (int)(CellHeight * (y - (int)y));

                                // Color bands: above 4 red, above 2 yellow, above 0 green; the
                                // white brush is used only if none of these match.
                                Brush bleed_brush = new SolidBrush(Color.FromArgb(255, 255, 255));
                                if (logs[i].knocksum > 4)
                                    bleed_brush = new SolidBrush(Color.FromArgb(255, 0, 0));
                                else if (logs[i].knocksum > 2)
                                    bleed_brush = new SolidBrush(Color.FromArgb(255, 255, 0));
                                else if (logs[i].knocksum > 0)
                                    bleed_brush = new SolidBrush(Color.FromArgb(0, 255, 0));
                                // The dot's width and height equal the knock sum, so larger knock
                                // draws a larger circle.
                                e.Graphics.FillPie(bleed_brush, r1.X, r1.Y, logs[i].knocksum, logs[i].knocksum, 0, 360);
                            }
                        }
                    }
                }
                // The live cursor is placed at current_x_axis_percentage and
                // current_y_axis_percentage, which are fractional cell indexes in the form
                // Axis_Lookup returns.
                if (live_map_tracing)
                {
                    StringFormat formatter = new StringFormat();
                    formatter.Alignment = StringAlignment.Center;
                    formatter.LineAlignment = StringAlignment.Center;
                    formatter.FormatFlags = StringFormatFlags.NoWrap;
                    // With no columns there is no cell to measure, so nothing is drawn.
                    if (dataGridView1.Columns.Count > 0)
                    {
                        // The box is the cell's size, moved by the fractions so it sits at the
                        // exact live point, and grown one pixel each way.
                        Rectangle r1 = dataGridView1.GetCellDisplayRectangle((int)current_x_axis_percentage, (int)current_y_axis_percentage, true);
                        r1.X += (int)(CellWidth * (current_x_axis_percentage - (int)current_x_axis_percentage)) - 1;
                        r1.Y += (int)(CellHeight * (current_y_axis_percentage - (int)current_y_axis_percentage)) - 1;
                        r1.Width += 1;
                        r1.Height += 1;

                        //HighLight point on map
                        Brush bleed_brush;
                        CellEntry c1 = (CellEntry)dataGridView1[(int)current_x_axis_percentage, (int)current_y_axis_percentage].Tag;
                        bleed_brush = new SolidBrush(Color.FromArgb(255 - ColorMap[(int)(c1.colormap_index * ColorMap_count), 0], 255 - ColorMap[(int)(c1.colormap_index * ColorMap_count), 1], 255 - ColorMap[(int)(c1.colormap_index * ColorMap_count), 2]));
                        // A 2-pixel outline in the inverse of the cell's color makes the cursor
                        // visible on any background.
                        e.Graphics.DrawRectangle(new Pen(bleed_brush, 2.0F), r1);

                        // The value is drawn in the right third of the box; e.g. width 60 becomes
                        // 20, and X moves 40 to the right.
                        r1.Width = r1.Width / 3;
                        r1.X += r1.Width * 2;
                        e.Graphics.DrawString(current_map_ecu_value.ToString(), new Font("Microsoft Sans Serif", 7.0F, FontStyle.Bold), bleed_brush, r1, formatter);
                    }
                }
            }
        }

        /// <summary>
        /// The button hands off to Open_Close_ROM, which does all the work of opening or closing
        /// the ROM.
        /// </summary>
        private void b_Open_ROM_File_Click(object sender, EventArgs e)
        {
            Open_Close_ROM();
        }
    }
}
