/*
 * Runs a live-tuning session with an ECU. Start_Stop_Logging decides whether to start or stop from
 * the logging button's text. Starting checks that the ROM and the ECU checksums match, writes the
 * custom log RAM addresses into ECU memory, opens an optional wideband serial port and starts the
 * logging thread. Stopping undoes these steps and disconnects. The RAM/ROM compare reads each map
 * back from the ECU and checks it against the local ROM. Every ECU access goes through the
 * ECU_Communications lock. The key handlers add undo, redo and paste to the map grid and provide
 * the form's shortcuts, and the message filter keeps isKeyReleased in step so a held key acts only
 * once.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Linq;
using System.Threading;
using System.Timers;
using System.IO.Ports;
using System.Globalization;
using ZedGraph;

namespace QuavaRex
{
	public partial class Live_Tuner : Form, IMessageFilter
	{
		/// <summary>
		/// The button text is the only thing that picks the branch. In the start branch, any
		/// exception in the outer try aborts the start and shows a message box, leaving the text
		/// "Start Logging". Serial port errors are caught separately, so they don't stop logging
		/// from starting.
		/// </summary>
		private void Start_Stop_Logging()
		{
			if(b_Logging.Text.Equals("Start Logging"))
			{
				// These counters are cleared so the totals cover only this logging session.
				_j2534.total_mode23_count = 0;
				_j2534.total_retry_count = 0;

				try
				{
					//SYNC CHECK-------------------------------------
					byte[] rom = LocalROM_Query(0x0BFFF0, 4);
					byte[] ecu;
					// Taking the ECU_Communications lock means this query can't interleave with
					// any other _j2534 exchange that uses the same lock.
					lock(ECU_Communications) ecu = _j2534.ISO15765_Mode23_Query(0x0BFFF0, 4);

					// A null reply means the ECU read failed. A reply that doesn't match byte for
					// byte means the ECU is running a different ROM image, and the loop below
					// throws on the first differing byte.
					if(ecu == null)
						throw new System.ApplicationException("Error: Couldn't retrieve the ECU Checksum\nPlease try again with the OP20 actually connected to the vehicle...");
		
					for(int i = 0; i < 4; i++)
						if(rom[i] != ecu[i])
							throw new System.ApplicationException("Error: ECU Checksum doesn't match ROM checksum\nPlease try again with the actual ROM file you last flashed...");
					//SYNC CHECK-------------------------------------

					lock(ECU_Communications) Current_Alt_Map = _j2534.ISO15765_Mode23_Query(0x805018, 1)[0];
			
					// This runs after the one-byte read at 0x805018 has set Current_Alt_Map.
					Populate_MapSelector();

					// tally counts the 4-byte slots already used from 0x8050D0 upward, one slot
					// per logged byte. The next slot is at 0x8050D0 + 4 * tally. For example, a
					// two-byte log 1 gives tally 2, so log 2 starts at 0x8050D8.
					uint tally = 0;

					if(Custom_Log_1_Requested_Bytes == 1)
					{
						byte[] code = new byte[4];

						Write_Activity_Log_Entry("8050D0: 0x" + Custom_Log_1_RAM_Address.ToString("X"));

						// Splits the address big-endian, most significant byte first. Shifting
						// left and then right by 24 isolates one byte, and the byte cast keeps
						// only the low 8 bits. For example, 0x00FF1234 becomes 00 FF 12 34.
						code[0] = (byte)((Custom_Log_1_RAM_Address) >> 24);
						code[1] = (byte)((Custom_Log_1_RAM_Address << 8) >> 24);
						code[2] = (byte)((Custom_Log_1_RAM_Address << 16) >> 24);
						code[3] = (byte)((Custom_Log_1_RAM_Address << 24) >> 24);
						
						// A nonzero return from Write_and_Verify means the write didn't verify.
						// The throw aborts the start, and any slots already written stay as they
						// are.
						lock(ECU_Communications) if(_j2534.Write_and_Verify(0x8050D0, code, 4) != 0)
						    throw new System.ApplicationException("Error: Retry rewrite exceeded for 0x8050D0\nECU Memory inconsistant!!\nYou should immediatley stop tuning and power off the car to clear Live Tuning state");

						tally++;
					}

					// A two-byte request fills two consecutive slots: the address itself at
					// 0x8050D0 and address + 1 at 0x8050D4.
					if(Custom_Log_1_Requested_Bytes == 2)
					{
						byte[] code = new byte[4];

						Write_Activity_Log_Entry("8050D0: 0x" + (Custom_Log_1_RAM_Address).ToString("X"));

						code[0] = (byte)((Custom_Log_1_RAM_Address) >> 24);
						code[1] = (byte)((Custom_Log_1_RAM_Address << 8) >> 24);
						code[2] = (byte)((Custom_Log_1_RAM_Address << 16) >> 24);
						code[3] = (byte)((Custom_Log_1_RAM_Address << 24) >> 24);
						
						lock(ECU_Communications) if(_j2534.Write_and_Verify(0x8050D0, code, 4) != 0)
						    throw new System.ApplicationException("Error: Retry rewrite exceeded for 0x8050D0\nECU Memory inconsistant!!\nYou should immediatley stop tuning and power off the car to clear Live Tuning state");

						Write_Activity_Log_Entry("8050D4: 0x" + (Custom_Log_1_RAM_Address + 1).ToString("X"));

						code[0] = (byte)((Custom_Log_1_RAM_Address + 1) >> 24);
						// Addition binds tighter than the shift, so this shifts (address + 1) as a
						// whole.
						code[1] = (byte)((Custom_Log_1_RAM_Address + 1 << 8) >> 24);
						code[2] = (byte)((Custom_Log_1_RAM_Address + 1 << 16) >> 24);
						code[3] = (byte)((Custom_Log_1_RAM_Address + 1 << 24) >> 24);
					
						lock(ECU_Communications) if(_j2534.Write_and_Verify(0x8050D4, code, 4) != 0)
						    throw new System.ApplicationException("Error: Retry rewrite exceeded for 0x8050D4\nECU Memory inconsistant!!\nYou should immediatley stop tuning and power off the car to clear Live Tuning state");

						tally += 2;
					}

					if(Custom_Log_2_Requested_Bytes == 1)
					{
						byte[] code = new byte[4];

						// The slot follows whatever log 1 used. With tally 0 it is 0x8050D0, with
						// 1 it is 0x8050D4, and with 2 it is 0x8050D8.
						Write_Activity_Log_Entry((0x8050D0 + (4 * tally)).ToString("X") + ": 0x" + Custom_Log_2_RAM_Address.ToString("X"));

						code[0] = (byte)((Custom_Log_2_RAM_Address) >> 24);
						code[1] = (byte)((Custom_Log_2_RAM_Address << 8) >> 24);
						code[2] = (byte)((Custom_Log_2_RAM_Address << 16) >> 24);
						code[3] = (byte)((Custom_Log_2_RAM_Address << 24) >> 24);
						
						lock(ECU_Communications) if(_j2534.Write_and_Verify((uint)(0x8050D0 + (4 * tally)), code, 4) != 0)
						    throw new System.ApplicationException("Error: Retry rewrite exceeded for 0x8050D4\nECU Memory inconsistant!!\nYou should immediatley stop tuning and power off the car to clear Live Tuning state");

						tally++;
					}

					if(Custom_Log_2_Requested_Bytes == 2)
					{
						byte[] code = new byte[4];

						Write_Activity_Log_Entry((0x8050D0 + (4 * tally)).ToString("X") + ": 0x" + Custom_Log_2_RAM_Address.ToString("X"));

						code[0] = (byte)((Custom_Log_2_RAM_Address) >> 24);
						code[1] = (byte)((Custom_Log_2_RAM_Address << 8) >> 24);
						code[2] = (byte)((Custom_Log_2_RAM_Address << 16) >> 24);
						code[3] = (byte)((Custom_Log_2_RAM_Address << 24) >> 24);
						
						lock(ECU_Communications) if(_j2534.Write_and_Verify((uint)(0x8050D0 + (4 * tally)), code, 4) != 0)
						    throw new System.ApplicationException("Error: Retry rewrite exceeded for 0x8050D4\nECU Memory inconsistant!!\nYou should immediatley stop tuning and power off the car to clear Live Tuning state");

						// 0x8050D4 + 4 * tally is the slot right after the one written above,
						// because tally isn't advanced until the end of this block.
						Write_Activity_Log_Entry((0x8050D4 + (4 * tally)).ToString("X") + ": 0x" + (Custom_Log_2_RAM_Address + 1).ToString("X"));

						code[0] = (byte)((Custom_Log_2_RAM_Address + 1) >> 24);
						code[1] = (byte)((Custom_Log_2_RAM_Address + 1 << 8) >> 24);
						code[2] = (byte)((Custom_Log_2_RAM_Address + 1 << 16) >> 24);
						code[3] = (byte)((Custom_Log_2_RAM_Address + 1 << 24) >> 24);
						
						lock(ECU_Communications) if(_j2534.Write_and_Verify((uint)(0x8050D4 + (4 * tally)), code, 4) != 0)
						    throw new System.ApplicationException("Error: Retry rewrite exceeded for 0x8050D8\nECU Memory inconsistant!!\nYou should immediatley stop tuning and power off the car to clear Live Tuning state");

						tally += 2;
					}

					// Only a one-byte request is handled for the third log, and tally isn't
					// advanced after it.
					if(Custom_Log_3_Requested_Bytes == 1)
					{
						byte[] code = new byte[4];

						Write_Activity_Log_Entry((0x8050D0 + (4 * tally)).ToString("X") + ": 0x" + Custom_Log_3_RAM_Address.ToString("X"));

						code[0] = (byte)((Custom_Log_3_RAM_Address) >> 24);
						code[1] = (byte)((Custom_Log_3_RAM_Address << 8) >> 24);
						code[2] = (byte)((Custom_Log_3_RAM_Address << 16) >> 24);
						code[3] = (byte)((Custom_Log_3_RAM_Address << 24) >> 24);

						lock(ECU_Communications) if(_j2534.Write_and_Verify((uint)(0x8050D0 + (4 * tally)), code, 4) != 0)
						    throw new System.ApplicationException("Error: Retry rewrite exceeded for 0x8050D8\nECU Memory inconsistant!!\nYou should immediatley stop tuning and power off the car to clear Live Tuning state");
					}

					Write_Debug_Log_Entry(Environment.NewLine + "Serial info: " + WB02_COM_Port.ToString() + ", NULL ? " + (mySerialPort == null).ToString());

					// The setting is read as a port name, a space, then a device description.
					// Without a space, IndexOf returns -1 and Substring throws, which the catch
					// below reports as a serial failure.
					if(WB02_COM_Port.Contains("COM"))
					{
						
						try
						{
							// A port left open from an earlier start is closed before the new one
							// is created.
							if(mySerialPort != null && mySerialPort.IsOpen)
							{
								mySerialPort.Close();
								mySerialPort = null;
							}
							
							mySerialPort = new SerialPort(WB02_COM_Port.Substring(0, WB02_COM_Port.IndexOf(" ")));

							// "UEGO Inline" must be tested before plain "UEGO", because the
							// shorter test would also match it.
							if(WB02_COM_Port.Contains("UEGO Inline"))
							{
								mySerialPort.BaudRate = 19200;
								// ReceivedBytesThreshold sets how many bytes must arrive before
								// DataReceived fires, which differs between the device types.
								mySerialPort.ReceivedBytesThreshold = 20;
							}
							else if(WB02_COM_Port.Contains("UEGO"))
							{
								mySerialPort.BaudRate = 9600;
								mySerialPort.ReceivedBytesThreshold = 4;
							}
							else if(WB02_COM_Port.Contains("LC1/LM1"))
							{
								mySerialPort.BaudRate = 19200;
								mySerialPort.ReceivedBytesThreshold = 6;
							}
							else if(WB02_COM_Port.Contains("ZT2"))
							{
								mySerialPort.BaudRate = 9600;
								mySerialPort.ReceivedBytesThreshold = 14;
							}
							else
							{
								// Unknown devices get 9600 baud and the SerialPort default
								// threshold.
								mySerialPort.BaudRate = 9600;
							}
							
							mySerialPort.Parity = Parity.None;
							mySerialPort.StopBits = StopBits.One;
							mySerialPort.DataBits = 8;
							mySerialPort.Handshake = Handshake.None;

							// The handler is attached to the newly created port object, so each
							// start subscribes once on a fresh instance.
							mySerialPort.DataReceived += new SerialDataReceivedEventHandler(SerialPort_DataReceived);
							mySerialPort.Open();
							
							Write_Debug_Log_Entry(Environment.NewLine + "Serial OK: " + mySerialPort.IsOpen );
						}
						catch(Exception ex)
						{
							MessageBox.Show("Serial failure: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
							Write_Debug_Log_Entry(Environment.NewLine + "Serial failure: " + ex.Message);
						}
					}

					logging = true;
					enable_live_value_display_once = true;

					// A thread is created only when log_thread is null. The three visualisers are
					// flagged just before it starts.
					if(log_thread == null)
					{
						logVis1.graph_options_has_changed = true;
						logVis2.graph_options_has_changed = true;
						logVis3.graph_options_has_changed = true;

						log_thread = new Thread (log_thread_sub);
						log_thread.Priority = ThreadPriority.Highest;
						log_thread.Name = "Logging Thread";
						log_thread.Start();
					}

					// Connect and the RAM/ROM compare stay disabled while logging, and the stop
					// branch re-enables them.
					b_Connect.Enabled = false;
					b_RAM_ROM_Compare.Enabled = false;
			
					cb_Live_Map_Tracing.Enabled = true;
					cb_Live_Map_Tracing.Checked = false;

					b_Logging.Text = "Stop Logging";
				}
				catch(Exception ex)
				{
					MessageBox.Show("Start Logging Error: " + ex.Message);
				}
			}
			else if(b_Logging.Text.Equals("Stop Logging"))
			{
				// The stop branch clears logging, then blocks the UI thread for 100 ms before
				// clearing live_map_tracing, aborting the thread, closing the serial port and
				// disconnecting from the ECU.
				b_Logging.Text = "Start Logging";

				b_RAM_ROM_Compare.Enabled = true;
				b_Connect.Enabled = true;
				cb_Live_Map_Tracing.Enabled = false;
				cb_Live_Map_Tracing.Checked = false;
				logging = false;
				Thread.Sleep(100);
				live_map_tracing = false;

				if(log_thread != null)
					log_thread.Abort();

				if(mySerialPort != null && mySerialPort.IsOpen)
				{
					mySerialPort.Close();
				}

				_j2534.Disconnect();
			}
		}

		/// <summary>
		/// Marking the wheel event as handled stops the map selector from changing its selection
		/// when the wheel turns over it.
		/// </summary>
		private void MapSelector_MouseWheel(object sender, MouseEventArgs e)
		{
		    HandledMouseEventArgs hme = e as HandledMouseEventArgs;

			if(null != hme)
			{
				hme.Handled = true;
			}
			else
			{
				((HandledMouseEventArgs) e).Handled = true;
			}
		}
	
		/// <summary>
		/// Clears the grid's highlighted cells when focus leaves it. The two axis grids below do
		/// the same.
		/// </summary>
		private void dataGridView1_Leave(object sender, System.EventArgs e)
		{
			dataGridView1.ClearSelection();
		}

		private void dataGridView_Y_Axis_Leave(object sender, System.EventArgs e)
		{
			dataGridView_Y_Axis.ClearSelection();
		}

		private void dataGridView_X_Axis_Leave(object sender, System.EventArgs e)
		{
			dataGridView_X_Axis.ClearSelection();
		}

		/// <summary>
		/// The whole pass holds the ECU_Communications lock and runs on the UI thread behind a
		/// full-window panel with a progress bar. Any mismatch or bad map attribute throws, which
		/// stops at that map, hides the panel and shows the message.
		/// </summary>
		private void b_RAM_ROM_Compare_Click(object sender, System.EventArgs e)
		{
			lock(ECU_Communications)
			{
			try
			{
		    panel1.Dock = DockStyle.Fill;
		    panel1.Show();
		    panel1.BringToFront();
		    progressBar1.BringToFront();
		
			progressBar1.Maximum = MapSelector.Items.Count;
			progressBar1.Step = 1;
			progressBar1.Minimum = 0;
			progressBar1.Value = 0;

			foreach(string mapName in MapSelector.Items)
			{
				// The separator entry in the selector isn't a map, so it is skipped.
				if(mapName.Equals("---------------------- 'ALL' MAPS BELOW ----------------------")) continue;	//hack to skip this ....

				label1.Text = "... checking " + mapName;

		        Hashtable currentMap = (Hashtable)maps[mapName];
				
				if(currentMap["lt-memory-blk"] == null)
					throw new System.ApplicationException("Error: No lt-memory-blk attribute setup for map \"" + mapName + "\"");
					
				// lt-memory-blk holds the map's ECU RAM address as a hex string. A value that
				// isn't valid hex throws here.
				uint tcu_mem = uint.Parse(currentMap["lt-memory-blk"].ToString(), NumberStyles.HexNumber);

				// These unboxing casts need the hashtable to hold boxed uint values. Any other
				// stored type throws InvalidCastException.
				uint x_count = (uint)currentMap["x-axis-elements"];
				uint y_count = (uint)currentMap["y-axis-elements"];
				uint el_size = (uint)currentMap["element-size"];
					
				byte[] rom;
				byte[] ecu;

				// The header sits directly before "address" in the ROM and first in ECU RAM.
				// tcu_mem then moves past it, so the rows follow contiguously.
				if(currentMap["header"] != null)
				{
					uint header_size = (uint)((byte[])currentMap["header"]).Length;
					rom = LocalROM_Query(uint.Parse(currentMap["address"].ToString(), NumberStyles.HexNumber) - header_size, header_size);
					ecu = _j2534.ISO15765_Mode23_Fetch(tcu_mem, header_size);	
					
					for(int j = 0; j < ((byte[])currentMap["header"]).Length; j++)
					{			
						if(rom[j] != ecu[j])
							throw new System.ApplicationException("Error: ECU RAM doesn't match ROM for " + mapName + "\nPlease email support@tuner.example...");
					}
					
					tcu_mem += (uint)((byte[])currentMap["header"]).Length;
				}

				// Each pass compares one block of y_count * el_size bytes. For example, with a
				// 4-byte header, x 2, y 3 and element size 2, the ROM reads are at address - 4,
				// address and address + 6, and the ECU reads are at blk, blk + 4 and blk + 10.
				for(int x=0; x<(int)x_count; x++)
				{
					rom = LocalROM_Query(uint.Parse(currentMap["address"].ToString(), NumberStyles.HexNumber) + (uint)(x * y_count * el_size), el_size * y_count);
					ecu = _j2534.ISO15765_Mode23_Fetch(tcu_mem, el_size * y_count);	
					
					for(int i = 0; i < (el_size * y_count); i++)
					{			
						if(rom[i] != ecu[i])
							throw new System.ApplicationException("Error: ECU RAM doesn't match ROM for " + mapName + "\nPlease email support@tuner.example...");
					}		
					tcu_mem += (uint)(el_size * y_count);
				}
				
				progressBar1.PerformStep();
				// The short sleep and DoEvents let the label and progress bar repaint while this
				// loop holds the UI thread.
				System.Threading.Thread.Sleep(10);
			    Application.DoEvents();
			}
			
			// The success path hides the overlay the same way the catch does, so the panel is
			// never left covering the form.
			label1.Text = "";
		
		    panel1.SendToBack();
		    panel1.Hide();
		    panel1.Dock = DockStyle.None;
			MessageBox.Show("... It's all good so far ...");
			}
			catch(Exception ex)
			{
		    panel1.SendToBack();
		    panel1.Hide();
		    panel1.Dock = DockStyle.None;
				MessageBox.Show(ex.Message);
			}
			}
		}

		/// <summary>
		/// Ctrl+Z undoes every cell in the grid, not only the selected ones. Ctrl+Y redoes only the
		/// selected cells. Ctrl+V pastes tab-separated rows starting at the top-left selected cell.
		/// Each cell's Tag must hold a CellEntry.
		/// </summary>
		private void dataGridView1_KeyUp(object sender, KeyEventArgs e)
		{
			if(e.Modifiers.HasFlag(Keys.Control))
				dGV_Control_Down = true;
			else
				dGV_Control_Down = false;
			
			if(dGV_Control_Down)
			{
			    if(e.KeyCode == Keys.Z)
			    {
			        for(int col = 0; col < ((DataGridView)sender).Columns.Count; col++)
			        {
						for(int row = 0; row < ((DataGridView)sender).Rows.Count; row++)
						{
							CellEntry z = (CellEntry)dataGridView1[col, row].Tag;
						    z.Undo();
						}
					}
					
				    dataGridView1.Invalidate(); 
					e.Handled = true;
					return;
			    }
			    else if(e.KeyCode == Keys.Y)
			    {
			        foreach(DataGridViewCell cell in ((DataGridView)sender).SelectedCells)
			        {
			            int i = cell.ColumnIndex;
			            int j = cell.RowIndex;
					    CellEntry z = (CellEntry)dataGridView1[i, j].Tag;
				        z.Redo();
				        dataGridView1.InvalidateCell(i, j);
			        }
				    
					e.Handled = true;
					return;
			    }
			    else if(e.KeyCode == Keys.V)
			    {
			        DataGridViewSelectedCellCollection cells = ((DataGridView)sender).SelectedCells;
			        
			        // left and top start one past the last column and row, so any selected cell
			        // lowers them. With nothing selected, top stays at the row count and the range
			        // check below throws for any paste.
			        int left = dataGridView1.Columns.Count;
			        int top = dataGridView1.Rows.Count;
			        
			        foreach(DataGridViewCell cell in cells)
			        {
			            if(left > cell.ColumnIndex)
			                left = cell.ColumnIndex;
			            if(top > cell.RowIndex)
			                top = cell.RowIndex;
			        }
			            

			        try
			        {             
	                    String clip_text = Clipboard.GetText();
	                    
	                    // TrimEnd drops the final line break, so no empty last row is pasted. A
	                    // '\r' left at the end of a line is accepted by float.Parse as trailing
	                    // white space.
	                    string[] lines = clip_text.TrimEnd('\r', '\n').Split('\n');
	
		                // The whole block is checked before any cell is written. For example, 3
		                // lines pasted at row 14 of a 16-row grid give 17 > 16 and throw with
		                // nothing changed.
		                if(lines.Length + top > dataGridView1.Rows.Count)
		                    throw new ApplicationException("oops: doing this will exceed the pasteable region");
		                for (int i = 0; i <= lines.Length - 1; i++)
		                {
		                    string[] split_line = lines[i].Split('\t');
		                    if(split_line.Length + left > dataGridView1.Columns.Count)
		                        throw new ApplicationException("oops: doing this will exceed the pasteable region");
		                }
	                        
	                    for (int i = 0; i <= lines.Length - 1; i++)
		                {
	                        string[] vals = lines[i].Split('\t');
		                    
	                        for (int j = 0; j <= vals.Length - 1; j++)
	                        {
					            CellEntry z = (CellEntry)dataGridView1[left + j, top + i].Tag;

					            // The invariant culture means '.' is the decimal separator. A
					            // value that fails to parse throws after the earlier cells have
					            // already been written.
					            z.Value = float.Parse(vals[j], System.Globalization.CultureInfo.InvariantCulture);
					            dataGridView1[left  + j, top + i].Value = z.Value;
					            dataGridView1[left  + j, top + i].Tag = z;
					            // updateROM is called cell by cell, right after each value is
					            // stored.
					            z.updateROM();

				                this.dataGridView1.InvalidateCell(dataGridView1[left  + j, top + i]);
	                        }
	                    }
			        }
			        catch (Exception x)
			        {
			            MessageBox.Show(x.Message);
			        }
			    }
			}
		}

		/// <summary>
		/// Keeps dGV_Control_Down in step with Ctrl on key presses as well as releases.
		/// </summary>
		private void dataGridView1_KeyDown(object sender, KeyEventArgs e)
		{
			if(e.Modifiers.HasFlag(Keys.Control))
				dGV_Control_Down = true;
		    else
				dGV_Control_Down = false;
		}

		/// <summary>
		/// The whole switch runs only while isKeyReleased is true. Ctrl, Shift or Alt on their own
		/// leave it true so they can combine with the next key.
		/// </summary>
		private void Live_Tuner_KeyDown(object sender, KeyEventArgs e)
		{
			if (isKeyReleased)
			{
				isKeyReleased = (e.KeyCode == Keys.ControlKey) || (e.KeyCode == Keys.ShiftKey) || (e.KeyCode == Keys.Menu); // held until Live_Tuner_KeyUp, so a key's auto-repeat acts once; Ctrl, Shift or Alt alone leaves the next key free
				if (e.Control)
				{
					ControlDown = true;
				}
				else if (!e.Control)
				{
					ControlDown = false;
	
				}
				switch (e.KeyCode)
				{

					case (Keys.Escape):
						{
							// Escape closes the form only when Ctrl isn't held.
							if (!ControlDown)
							{
								Close();

							}
							e.Handled = true;
							break;
						}

					case (Keys.M):
						{
							cb_Live_Map_Tracing.Checked = cb_Live_Map_Tracing.Checked ? false : true;
							break;

						}
				
					// On tabs 1 to 3 these keys go to that tab's visualiser. On tab 0, Handled
					// stays false so the focused control receives them.
					case (Keys.Left):
					case (Keys.Right):
					case (Keys.F):
					case (Keys.T):
					case (Keys.W):
					case (Keys.F12):
					case (Keys.Oemplus):
					case (Keys.OemMinus):
					case (Keys.OemOpenBrackets):
					case (Keys.OemCloseBrackets):
						{
							switch (this.tabControl1.SelectedIndex)
							{

								case 0:
									{
										e.Handled = false;

									}
									break;
								case 1:
									{
										this.logVis1.process_keypress(e.KeyCode);
										e.Handled = true;
									}
									break;
								case 2:
									{
										this.logVis2.process_keypress(e.KeyCode);
										e.Handled = true;
									}
									break;
								case 3:
									{
										this.logVis3.process_keypress(e.KeyCode);
										e.Handled = true;
									}
									break;
								default:
									e.Handled = true;
									break;
							}

						}
						break;

					case (Keys.D):
						{
							// Ctrl+D toggles logging only while the button is enabled. A plain D
							// goes to the visualiser on the current tab.
							if (ControlDown)
							{
								if (b_Logging.Enabled == true)
								{
									Start_Stop_Logging();
								}

							}

							else
							{
								switch (this.tabControl1.SelectedIndex)
								{
									case 0:
										{
											break;

										}
									case 1:
										{
											this.logVis1.process_keypress(e.KeyCode);
										}
										break;
									case 2:
										{
											this.logVis2.process_keypress(e.KeyCode);
										}
										break;
									case 3:
										{
											this.logVis3.process_keypress(e.KeyCode);
										}
										break;
									default:
										break;
								}
							}
							e.Handled = true;
							break;
						}
					case (Keys.O):
						{
							Open_Close_ROM();
							e.Handled = true;
							break;
						}

					case (Keys.L):
						{
							Log_Visualiser();
							e.Handled = true;
							break;
						}

					// F1 to F4 select tabs 0 to 3, but only when that tab exists.
					case (Keys.F1):
						{
							if (this.tabControl1.TabCount > 0)
							{ this.tabControl1.SelectedIndex = 0; }
							e.Handled = true;
							break;
						}
					case (Keys.F2):
						{
							if (this.tabControl1.TabCount > 1)
							{ this.tabControl1.SelectedIndex = 1; }
							e.Handled = true;
							break;
						}
					case (Keys.F3):
						{
							if (this.tabControl1.TabCount > 2)
							{ this.tabControl1.SelectedIndex = 2; }
							e.Handled = true;
							break;
						}
					case (Keys.F4):
						{
							if (this.tabControl1.TabCount > 3)
							{ this.tabControl1.SelectedIndex = 3; }
							e.Handled = true;
							break;
						}
					// F5 to F9 do nothing and leave the event unhandled.
					case (Keys.F5):
						{ break; }
					case (Keys.F6):
						{ break; }
					case (Keys.F7):
						{ break; }
					case (Keys.F8):
						{ break; }
					case (Keys.F9):
						{ break; }

					case (Keys.F10):
						{
							// If the user agrees to stop, the serial port is closed and logging is
							// toggled through the button text. Form4 opens modally only when
							// logging is off afterwards, so answering No skips it.
							if (logging == true && MessageBox.Show("Your still logging, do you want to stop?", "still logging", MessageBoxButtons.YesNo, MessageBoxIcon.Hand) == DialogResult.Yes)
							{
								if (mySerialPort != null)
								{
									if (mySerialPort.IsOpen)
									{
										mySerialPort.Close();

									}

								}
								Start_Stop_Logging();

							}

							if (logging == false)
							{
								Form4 f4 = new Form4();
								f4.FormClosed += new FormClosedEventHandler(form4_FormClosed);
								f4.ShowDialog();
							}
							e.Handled = true;
							break;
						}
					case (Keys.F11):
						{
							// The help form opens without blocking, and this key isn't marked
							// handled.
							form_Help form = new form_Help();
							form.StartPosition = FormStartPosition.CenterScreen;
							form.Show();
							break;
						}
					// N does nothing and leaves the event unhandled.
					case (Keys.N):

						{ break; }
						
						
						
				}
								
			}
			
		}

		private void Live_Tuner_KeyUp(object sender, KeyEventArgs e)
		{
			// Allows Live_Tuner_KeyDown to act on the next key press.
			this.isKeyReleased = true;
			
		}

		public bool PreFilterMessage(ref Message m)
		{
			if (m.Msg == 0x0101) // WM_KEYUP anywhere in the program: a window or dialog that a key opens takes that key's release, and Mono raises no Deactivate for it
				this.isKeyReleased = true;
			// Returning false leaves every message to normal dispatch. The filter only observes
			// key releases.
			return false;
		}

		/// <summary>
		/// Shows the definition-load errors collected so far, clears them and hides the button
		/// until new errors arrive.
		/// </summary>
		private void toolStripSplitButton1_ButtonClick(object sender, EventArgs e)
		{
		    MessageBox.Show(errors_so_far, "Definition Load Problem", MessageBoxButtons.OK, MessageBoxIcon.Error);
		    errors_so_far = "";
		    toolStripSplitButton1.Visible = false;
		}
	}
}
