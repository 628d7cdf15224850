/*
 * Runs the main window's ECU jobs through Harness and checks their effects by reading and writing
 * ECU memory with a separate Live_Tuner.J2534 instance. Connect, live cell edits, RAM/ROM Compare,
 * logging, Erase Code and RAM Map are driven by clicks and keys. Their results are then checked
 * through ECU bytes, control texts, window fields and h.Boxes. Pointing OP20_ECU_ROM at
 * unplugged.bin makes the cable read as not connected, and OP20_ECU_IGNITION=off makes writes fail
 * after their retries; these two variables are how the failure paths are reached.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace QuavaRex.Tests
{
    // The jobs that talk to the car through J2534, the OpenPort 2.0 stand-in and its ECU.
    public class EcuTests
    {
        // the ECU's memory as the project's own J2534 reads and writes it
        private static readonly Live_Tuner.J2534 ecu = new Live_Tuner.J2534();

        /// <summary>
        /// Returns the text of the first status label, which shows the cable state.
        /// </summary>
        private static string Status(Harness h)
        {
            return h.Get<StatusStrip>("statusStrip1").Items["toolStripStatusLabel1"].Text;
        }

        /// <summary>
        /// Sets up the shared start for the live-tuning tests: a ROM open and the Connect button
        /// turned into Disconnect.
        /// </summary>
        private static void Connect(Harness h)
        {
            h.Open_Rom();
            h.Click("b_Connect");
            Assert.Equal("Disconnect", h.Get<Button>("b_Connect").Text);
        }

        [Fact]
        public void The_status_bar_shows_the_cable_and_a_ROM_open_enables_Connect_and_Start_Logging()
        {
            using (Harness h = new Harness())
            {
                Assert.Equal("OpenPort 2.0 Connected", Status(h));
                Assert.False(h.Get<Button>("b_Connect").Enabled);
                h.Open_Rom();
                // Connect becomes enabled only after the ROM opens, so the test polls with
                // Pump_Until rather than checking once.
                Assert.True(Harness.Pump_Until(() => h.Get<Button>("b_Connect").Enabled));
                Assert.True(h.Get<Button>("b_Logging").Enabled);

                // Pointing the ECU at unplugged.bin makes the status read Not Connected and
                // disables both buttons again.
                Environment.SetEnvironmentVariable("OP20_ECU_ROM", Path.Combine(h.Dir, "unplugged.bin"));
                Assert.True(Harness.Pump_Until(() => Status(h) == "OpenPort 2.0 Not Connected"));
                Assert.False(h.Get<Button>("b_Connect").Enabled);
                Assert.False(h.Get<Button>("b_Logging").Enabled);
            }
        }

        [Fact]
        public void Connect_uploads_each_map_and_its_pointer_Disconnect_clears_the_flag_and_another_ROM_is_refused()
        {
            using (Harness h = new Harness())
            {
                Connect(h);
                Assert.Empty(h.Boxes);
                // Connect sets the byte at 0x80501A to 0x45; a successful Disconnect later sets it
                // back to 0.
                Assert.Equal(0x45, ecu.ISO15765_Mode23_Fetch(0x80501A, 1)[0]);
                // Each map's RAM copy starts before its ROM data. The first two blocks begin 7
                // bytes early: ROM 0x601F9 to 0x60259, 97 bytes, lands at 0x80A000. The block at
                // 0x80A200 begins 4 bytes early, and 0x80A300 begins at the data itself.
                Assert.Equal(h.Rom_Bytes(0x60200 - 7, 7 + 90), ecu.ISO15765_Mode23_Fetch(0x80A000, 7 + 90));
                Assert.Equal(h.Rom_Bytes(0x61200 - 7, 7 + 90), ecu.ISO15765_Mode23_Fetch(0x80A100, 7 + 90));
                Assert.Equal(h.Rom_Bytes(0x62100 - 4, 4 + 8), ecu.ISO15765_Mode23_Fetch(0x80A200, 4 + 8));
                Assert.Equal(h.Rom_Bytes(0x63000, 2), ecu.ISO15765_Mode23_Fetch(0x80A300, 2));
                // The pointer area at 0x805200 is compared as twelve fixed bytes, four for each of
                // the first three blocks.
                Assert.Equal(new byte[] { 0, 0x80, 0xA0, 0, 0, 0x80, 0xA1, 0, 0, 0x80, 0xA2, 0 }, ecu.ISO15765_Mode23_Fetch(0x805200, 12));

                // a Disconnect that the ECU doesn't take says so and stays connected
                Environment.SetEnvironmentVariable("OP20_ECU_IGNITION", "off");
                h.Click("b_Connect");
                // The failed Disconnect names the flag address it couldn't rewrite and leaves the
                // button reading Disconnect.
                Assert.StartsWith("Disconnect error: Error: Retry rewrite exceeded for 0x80501A", h.Boxes.Single());
                Assert.Equal("Disconnect", h.Get<Button>("b_Connect").Text);
                Environment.SetEnvironmentVariable("OP20_ECU_IGNITION", null);
                h.Boxes.Clear();

                h.Click("b_Connect");
                Assert.Equal("Connect and Live Tune", h.Get<Button>("b_Connect").Text);
                Assert.Equal(0, ecu.ISO15765_Mode23_Fetch(0x80501A, 1)[0]);

                FileStream rom = h.Get<FileStream>("LocalROM");
                // Changing one byte of the open ROM file at 0x0BFF10 is enough for the next
                // Connect to refuse with a checksum mismatch and stay disconnected.
                rom.Seek(0x0BFF10, SeekOrigin.Begin);
                rom.WriteByte(0x13);
                h.Click("b_Connect");
                Assert.Equal("Connect and Live Tune", h.Get<Button>("b_Connect").Text);
                Assert.Equal("Connect error: Error: ECU Checksum doesn't match ROM checksum\nPlease try again with the actual ROM file you last flashed...", h.Boxes.Single());
            }
        }

        [Fact]
        public void Live_tuning_writes_an_edited_cell_to_its_address_in_ECU_RAM()
        {
            using (Harness h = new Harness())
            {
                Connect(h);
                h.Select(0, 0, 0, 1);
                h.Grid_Key('+');
                // Pressing '+' on cells (0,0) and (0,1) rewrites their bytes in the RAM copy,
                // starting 7 bytes past the block start at 0x80A000.
                Assert.Equal(new byte[] { 148, 147 }, ecu.ISO15765_Mode23_Fetch(0x80A000 + 7, 2));
                // Rev Limit is two bytes at 0x80A300, so one '+' changes both of its bytes.
                h.Get<ComboBox>("MapSelector").SelectedItem = "Rev Limit";
                h.Select(0, 0);
                h.Grid_Key('+');
                Assert.Equal(new byte[] { 0x1B, 0x8A }, ecu.ISO15765_Mode23_Fetch(0x80A300, 2));
                Assert.Empty(h.Boxes);

                // an ECU that answers nothing: the write is given up after its retries and reported
                Environment.SetEnvironmentVariable("OP20_ECU_IGNITION", "off");
                h.Grid_Key('+');
                // With no answer from the ECU, the write is retried and then reported in one box
                // that names the address.
                Assert.StartsWith("Cell KeyPress Error: Error: Retry rewrite exceeded for 0x80A300", h.Boxes.Single());
            }

            // a 16-bit map of 46 x 46 cells, more than 2048: its last cell too
            using (Harness h = new Harness())
            {
                h.Open_Rom();
                // The definition is edited in place before Connect, so this map becomes a 16-bit
                // 46 x 46 map whose RAM block is at 0x80B000.
                Hashtable fuel = (Hashtable)h.Get<Hashtable>("maps")["High Octane Fuel Map"];
                fuel["scaling"] = "RevLimit";
                fuel["x-axis-elements-configured"] = fuel["y-axis-elements-configured"] = "46";
                fuel["lt-memory-blk"] = "80b000";
                FileStream rom = h.Get<FileStream>("LocalROM");
                // The two-byte value 46 is also written into the ROM just before 0x60000 and
                // 0x60100, matching the definition.
                foreach (long address in new long[] { 0x60000 - 2, 0x60100 - 2 })
                {
                    rom.Seek(address, SeekOrigin.Begin);
                    rom.Write(new byte[] { 0, 46 }, 0, 2);
                }
                // 46 x 46 = 2116 cells, so the last cell is index 2115, at byte offset 2 * 2115 =
                // 4230 from 0x60200.
                rom.Seek(0x60200 + 2 * 2115, SeekOrigin.Begin);
                rom.Write(new byte[] { 0x1B, 0x58 }, 0, 2);
                h.Click("b_Connect");
                h.Get<ComboBox>("MapSelector").SelectedItem = "High Octane Fuel Map";
                h.Select(45, 45);
                h.Grid_Key('+');
                Assert.Empty(h.Boxes);
                // The edit lands 10 bytes past the block start plus the same offset of 4230, at
                // 0x80B000 + 10 + 4230.
                Assert.Equal(new byte[] { 0x1B, 0x8A }, ecu.ISO15765_Mode23_Fetch(0x80B000 + 10 + 2 * 2115, 2));
            }
        }

        [Fact]
        public void RAM_ROM_Compare_finds_all_good_after_Connect_and_names_a_map_whose_RAM_changed()
        {
            using (Harness h = new Harness())
            {
                Connect(h);
                h.Click("b_RAM_ROM_Compare");
                Assert.Equal("... It's all good so far ...", h.Boxes.Last());
                // Changing a single RAM byte 12 bytes into the second block makes Compare name
                // that block's map.
                ecu.Write_and_Verify(0x80A100 + 7 + 5, new byte[] { 0 }, 1);
                h.Click("b_RAM_ROM_Compare");
                Assert.Equal("Error: ECU RAM doesn't match ROM for High Octane Timing Map\nPlease email support@tuner.example...", h.Boxes.Last());
            }
        }

        // an ECU whose log block at 0x805100 holds load 110, rpm 3250, AFR byte 128, timing 15, knocksum 2, ECT 85 and custom log byte 255
        private static Harness Logging_Harness()
        {
            // A 64 KB image of ECU RAM; the block copied to offset 0x5100 is what the ECU serves
            // at 0x805100.
            byte[] ram = new byte[0x10000];
            byte[] block = { 0x01, 0x60, 0x03, 0x40, 0x00, 0x50, 0x0F, 0x00, 0x0F, 0x00, 0x0A, 0x00, 128, 60, 35, 2, 0, 100, 125, 70, 65, 128, 128, 100, 0x40, 0x00, 0x40, 0x00, 3, 40, 255 };
            Array.Copy(block, 0, ram, 0x5100, block.Length);
            // Rear02 and one custom log byte at 805083 are stored before start, so logging reads
            // both.
            Harness h = new Harness(key =>
            {
                key.SetValue("WB02_COM_Port", "Rear02");
                key.SetValue("Custom_Log_1_RAM_Address", "805083");
                key.SetValue("Custom_Log_1_Requested_Bytes", "1");
            }, ram: ram);
            h.Open_Rom();
            h.Click("b_Logging");
            Assert.Equal("Stop Logging", h.Get<Button>("b_Logging").Text);
            // Lets logging run so that rows and live values exist before the tests inspect them.
            Harness.Pump(600);
            return h;
        }

        [Fact]
        public void Logging_writes_the_decoded_ECU_log_to_a_CSV_file_and_shows_the_live_values()
        {
            using (Harness h = Logging_Harness())
            {
                // Starting logging writes the custom log address 805083 to 0x8050D0 as four bytes.
                Assert.Equal(new byte[] { 0x00, 0x80, 0x50, 0x83 }, ecu.ISO15765_Mode23_Fetch(0x8050D0, 4));
                Assert.Equal("3250", h.Get<Label>("l_RPM").Text);
                Assert.Equal("110", h.Get<Label>("l_Load").Text);
                Assert.Equal("13.0", h.Get<Label>("l_AFR").Text);
                Assert.Equal("15", h.Get<Label>("l_Timing").Text);
                Assert.Equal("85", h.Get<Label>("l_ECT").Text);
                Assert.True(h.Get<Label>("l_RPM").Visible);

                h.Click("b_Logging");
                // The test waits until log_thread is null before reading the file and the button
                // text.
                Assert.True(Harness.Pump_Until(() => h.Get<System.Threading.Thread>("log_thread") == null));
                Assert.Equal("Start Logging", h.Get<Button>("b_Logging").Text);
                // Each logging run writes one CSV named after the ROM file; unconfigured custom
                // logs appear as Custom_Log_0 columns.
                string log = Directory.GetFiles(h.Dir, "LiveTuna-90550001.bin-*.csv").Single();
                string[] lines = File.ReadAllLines(log);
                Assert.StartsWith("LogID,ET,Load,RPM,PSIG,AFR,", lines[0]);
                Assert.EndsWith(",Custom_Log_805083,Custom_Log_0,Custom_Log_0", lines[0]);
                string[] entry = lines[1].Split(',');
                Assert.Equal(new[] { "0", "110", "3250" }, new[] { entry[0], entry[2], entry[3] });
                Assert.Equal("100", entry[24]);
                Assert.True(lines.Length > 10);
                // Every logged row is in the file: the line count is number_of_logs plus the
                // header line.
                Assert.Equal(lines.Length - 1, h.Get<int>("number_of_logs"));
                Assert.Empty(h.Boxes);

                // the cable pulled while logging: the rows logged until then are all in the file
                h.Click("b_Logging");
                Harness.Pump(300);
                // Pulling the cable while logging must still leave a file that holds every row
                // counted so far.
                Environment.SetEnvironmentVariable("OP20_ECU_ROM", Path.Combine(h.Dir, "unplugged.bin"));
                Assert.True(Harness.Pump_Until(() => h.Boxes.Count > 0));
                Harness.Pump(300);
                // Picks the newest CSV, the one written by the second run.
                log = Directory.GetFiles(h.Dir, "LiveTuna-90550001.bin-*.csv").OrderBy(File.GetLastWriteTime).Last();
                Assert.Equal(h.Get<int>("number_of_logs") + 1, File.ReadAllLines(log).Length);
            }
        }

        [Fact]
        public void Live_Map_Tracing_while_logging_follows_the_current_cell()
        {
            using (Harness h = Logging_Harness())
            {
                // M ticks Live Map Tracing, and the traced percentages and map value then follow
                // the logged block.
                h.Key(Keys.M);
                Assert.True(h.Get<CheckBox>("cb_Live_Map_Tracing").Checked);
                Assert.True(Harness.Pump_Until(() => h.Get<float>("current_x_axis_percentage") > 0));
                Assert.Equal(4.5f, h.Get<float>("current_x_axis_percentage"), 3);
                Assert.Equal(5.5f, h.Get<float>("current_y_axis_percentage"), 3);
                Assert.Equal(13.007f, h.Get<float>("current_map_ecu_value"), 2);
                // Forces a repaint so the grid is painted while tracing is on.
                h.Grid.Refresh();

                // Ctrl+D held: its auto-repeat stops logging once and doesn't start it again
                h.Key_Down(Keys.Control | Keys.ControlKey);
                // Two Ctrl+D key-downs mimic auto-repeat: the first stops logging, and the second
                // must not start it again.
                h.Key_Down(Keys.Control | Keys.D);
                h.Key_Down(Keys.Control | Keys.D);
                Assert.Equal("Start Logging", h.Get<Button>("b_Logging").Text);
                Assert.False(h.Get<bool>("live_map_tracing"));
            }
        }

        [Fact]
        public void Erase_Code_writes_and_verifies_the_pattern_from_0x80C000_to_0x80D450()
        {
            using (Harness h = new Harness())
            {
                h.Click("b_Erase_Code");
                // 32 copies of 0xDE, 0xAD make 64 bytes, checked at 0x80C000 and again at
                // 0x80D440.
                byte[] pattern = Enumerable.Range(0, 32).SelectMany(i => new byte[] { 0xDE, 0xAD }).ToArray();
                Assert.Equal(pattern, ecu.ISO15765_Mode23_Fetch(0x80C000, 64));
                Assert.Equal(pattern, ecu.ISO15765_Mode23_Fetch(0x80D440, 64));
                ProgressBar progress = h.Get<ProgressBar>("progressBar1");
                // A finished erase leaves the progress bar full and the progress panel hidden.
                Assert.Equal(progress.Maximum, progress.Value);
                Assert.False(h.Get<Panel>("panel1").Visible);

                Environment.SetEnvironmentVariable("OP20_ECU_IGNITION", "off");
                h.Click("b_Erase_Code");
                // The write at the first address is already refused, and the message names that
                // address.
                Assert.Equal("Erase Code error: Error: Retry rewrite exceeded for memory address 0x80C000", h.Boxes.Single());
                Assert.False(h.Get<Panel>("panel1").Visible);
                // After the failure the progress panel is hidden and undocked, as it was before
                // the job.
                Assert.Equal(DockStyle.None, h.Get<Panel>("panel1").Dock);
            }
        }

        [Fact]
        public void Write_and_Verify_fails_for_a_write_that_never_reads_back()
        {
            using (Harness h = new Harness())
            {
                // the ECU's flash answers a write and keeps its bytes
                Task<int> write = Task.Run(() => ecu.Write_and_Verify(0x60200, new byte[] { 0 }, 1));
                Assert.True(write.Wait(30000));
                // The read-back at 0x60200 never matches the written byte, so -1 is returned and
                // the ROM byte stays unchanged.
                Assert.Equal(-1, write.Result);
                Assert.Equal(h.Rom_Bytes(0x60200, 1), ecu.ISO15765_Mode23_Fetch(0x60200, 1));
            }
        }

        [Fact]
        public void RAM_Map_reads_the_selected_maps_RAM_block()
        {
            using (Harness h = new Harness())
            {
                h.Open_Rom();
                h.Click("b_RAM_Map");
                // A second click, with the separator entry selected, must also show no message
                // box.
                h.Get<ComboBox>("MapSelector").SelectedItem = "---------------------- 'ALL' MAPS BELOW ----------------------";
                h.Click("b_RAM_Map");
                Assert.Empty(h.Boxes);
            }
        }
    }
}
