/*
 * Tests the log windows by writing a synthetic CSV log into the harness folder, opening it through
 * the Log Visualiser button with the harness answering the file dialog, and checking the parsed
 * LogEntry array and the LogVis view range and cursor. Keys go to the main window's key handlers,
 * which act on the log window in front. Write_Log's fixed pattern gives the expected numbers:
 * invalid lines at 10, 11 and 13, rpm rising by 20 per entry, knock at entries 30, 80, 130 and
 * 180, and one long full-throttle span.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace QuavaRex.Tests
{
    // The log windows: Log Visualiser, their keys, map trace and knock histogram, detach, Simulate Log.
    public class LogWindowTests
    {
        // a log as log_thread_sub writes it, with a timeout at entry 10, short lines at 11 and 13 and a signed custom log;
        // tps is 90 from entry 100 to 139 (2 s) and 80 from 20 to 24 (0.2 s, shorter than WOT_Time_Threshold)
        internal static string Write_Log(Harness h, string name, int entries, float rpm_base)
        {
            // Column order matches the values written below; the three Custom_Log_0 columns take
            // -1.5, 0 and 0.
            List<string> lines = new List<string> { "LogID,ET,Load,RPM,PSIG,AFR,Mivec_Intake,Mivec_Exhaust,IPW,Speed,Timing,KnockSum,TPS,ActiveWGDC,ECT,MAT,MAFIAT,STFT,LTFT_InUse,MAFVolts,MAPCalcs,MAFCalcs,Knock_Base,Knock_Filter_ADC,Custom_Log_0,Custom_Log_0,Custom_Log_0" };
            for (int i = 0; i < entries; i++)
            {
                // ET rises by 0.05 s per entry, so 40 entries at tps 90 last 2 s and 5 entries at
                // tps 80 last 0.25 s.
                string et = (i * 0.05f).ToString(CultureInfo.InvariantCulture);
                if (i == 10)
                    lines.Add(i + "," + et + ",timeout");
                else if (i == 11)
                    lines.Add(i + "," + et + ",50,2000,1.5");
                else if (i == 13)
                    lines.Add(i + "," + et);
                else
                {
                    float tps = (i >= 100 && i < 140) ? 90 : (i >= 20 && i < 25) ? 80 : 5;
                    // Knock of 3 at i = 30, 80, 130 and 180, where i % 50 is 30.
                    int knocksum = (i % 50 == 30) ? 3 : 0;
                    // rpm is rpm_base + 20 × i: entry 12 with base 1000 gives 1240, as the tests
                    // check.
                    lines.Add(string.Join(",", new object[] { i, et, 40 + i, rpm_base + i * 20, 1.5f, 12.5f, 10, 5, 2.5f, 60, 12, knocksum, tps, 50, 85, 30, 25, 1.5f, -2, 2.2f, 100, 98, 3, 40, -1.5f, 0, 0 }
                                                .Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))));
                }
            }
            string file = Path.Combine(h.Dir, name);
            File.WriteAllLines(file, lines);
            return file;
        }

        private static void Visualise(Harness h, string file)
        {
            // The answer is queued before the click because the file dialog is modal; the pause
            // lets loading and the tab switch finish.
            h.Answer(h.Choose_File("openLogFileDialog", file));
            h.Click("b_Log_Visualiser");
            Harness.Pump(100);
        }

        private static int[] View(LogVis window)
        {
            // Returned as {view_start, view_end, cursor}, the form the assertions compare with.
            return new[] { Harness.Get<int>(window, "view_start"), Harness.Get<int>(window, "view_end"), Harness.Get<int>(window, "cursor") };
        }

        [Fact]
        public void Log_Visualiser_reads_a_log_into_the_log_windows_and_a_file_that_is_not_a_log_leaves_no_entries()
        {
            using (Harness h = new Harness())
            {
                Visualise(h, Write_Log(h, "drive.csv", 200, 1000));
                LogEntry[] logs = h.Get<LogEntry[]>("logs");
                // All 200 rows are counted, the invalid ones included.
                Assert.Equal(200, h.Get<int>("number_of_logs"));
                Assert.False(logs[10].valid);
                Assert.False(logs[11].valid);
                Assert.True(logs[12].valid);
                Assert.False(logs[13].valid);
                Assert.Equal(1240f, logs[12].rpm);
                Assert.Equal(-1.5f, logs[12].custom_log_1);
                Assert.Equal(3u, logs[30].knocksum);
                LogVis window = h.Get<LogVis>("logVis1");
                Assert.Same(logs, window.logs);
                Assert.Equal(1, h.Get<TabControl>("tabControl1").SelectedIndex);
                Assert.Equal("Log Window (drive.csv)", h.Get<TabPage>("tabPage2").Text);
                // The whole log is shown with the cursor on the first entry.
                Assert.Equal(new[] { 0, 200, 0 }, View(window));
                window.Refresh();

                // Cancel opens no log and leaves the tab shown
                h.Key(Keys.F1);
                h.Answer(Harness.Reply(DialogResult.Cancel));
                h.Click("b_Log_Visualiser");
                Assert.Equal(0, h.Get<TabControl>("tabControl1").SelectedIndex);

                // Two text columns make parsing fail: one error box, and number_of_logs drops to
                // 0.
                File.WriteAllText(Path.Combine(h.Dir, "notes.csv"), "a,b\nc,d\n");
                Visualise(h, Path.Combine(h.Dir, "notes.csv"));
                Assert.Equal(0, h.Get<int>("number_of_logs"));
                Assert.Equal("Input string was not in a correct format.", h.Boxes.Single());
            }
        }

        [Fact]
        public void Log_window_keys_move_the_cursor_and_the_shown_range()
        {
            using (Harness h = new Harness())
            {
                Visualise(h, Write_Log(h, "drive.csv", 200, 1000));
                LogVis window = h.Get<LogVis>("logVis1");
                // Right twice and Left once leave the cursor at entry 1.
                h.Key(Keys.Right);
                h.Key(Keys.Right);
                h.Key(Keys.Left);
                Assert.Equal(new[] { 0, 200, 1 }, View(window));
                // Zoom in halves the range to 100 entries; with the cursor at 1 the range stays at
                // the log's start, 0 to 100.
                h.Key(Keys.Oemplus);
                Assert.Equal(new[] { 0, 100, 1 }, View(window));
                // ']' moves by half the shown range, 50 entries, and puts the cursor at the new
                // start.
                h.Key(Keys.OemCloseBrackets);
                Assert.Equal(new[] { 50, 150, 50 }, View(window));
                h.Key(Keys.OemOpenBrackets);
                Assert.Equal(new[] { 0, 100, 50 }, View(window));
                // With the cursor at 50, zooming 0..100 in gives 25..75, centred on the cursor.
                h.Key(Keys.Oemplus);
                Assert.Equal(new[] { 25, 75, 50 }, View(window));
                h.Key(Keys.OemMinus);
                Assert.Equal(new[] { 0, 100, 50 }, View(window));
                // F shows the whole log again and keeps the cursor.
                h.Key(Keys.F);
                Assert.Equal(new[] { 0, 200, 50 }, View(window));
                // W jumps to the 2 s full-throttle span at 100..140 and moves the cursor there; a
                // second W finds no later span and leaves it.
                h.Key(Keys.W);
                Assert.Equal(new[] { 100, 140, 100 }, View(window));
                h.Key(Keys.W);
                Assert.Equal(new[] { 100, 140, 100 }, View(window));
                window.Refresh();
                Assert.Empty(h.Boxes);
            }
        }

        [Fact]
        public void T_traces_the_shown_range_on_3D_and_2D_maps_and_F12_shows_the_knock_histogram()
        {
            using (Harness h = new Harness())
            {
                h.Open_Rom();
                Visualise(h, Write_Log(h, "drive.csv", 200, 1000));
                // Zooming to 0..100 first shows that T traces the shown range, not the whole log.
                h.Key(Keys.Oemplus);
                h.Key(Keys.T);
                Assert.Equal(0, h.Get<int>("maptracer_log_start_index"));
                Assert.Equal(100, h.Get<int>("maptracer_log_end_index"));
                h.Key(Keys.F12);
                Assert.Equal(100, h.Get<int>("knockhistogram_log_end_index"));

                // Paint handlers are run on a bitmap, once for the 3D fuel map and once for the 2D
                // Boost Target map, so trace drawing runs without a screen.
                using (Bitmap bitmap = new Bitmap(600, 300))
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    h.Call("dataGridView1_Paint", h.Grid, new PaintEventArgs(g, new Rectangle(0, 0, 600, 300)));
                    h.Get<ComboBox>("MapSelector").SelectedItem = "Boost Target";
                    h.Call("dataGridView1_Paint", h.Grid, new PaintEventArgs(g, new Rectangle(0, 0, 600, 300)));
                }

                // A second T switches the trace off, setting its end index to 0; F12 does the same
                // for the histogram.
                h.Key(Keys.T);
                Assert.Equal(0, h.Get<int>("maptracer_log_end_index"));
                h.Key(Keys.F12);
                Assert.Equal(0, h.Get<int>("knockhistogram_log_end_index"));
                Assert.Empty(h.Boxes);
            }
        }

        [Fact]
        public void D_detaches_a_log_window_from_a_log_opened_later_and_T_there_gives_its_log_back_to_the_main_window()
        {
            using (Harness h = new Harness())
            {
                Visualise(h, Write_Log(h, "first.csv", 200, 1000));
                LogVis first = h.Get<LogVis>("logVis1");
                // D detaches the log window in front; the next log goes to logVis2 on tabPage3
                // while the first keeps its own array, count and file name.
                h.Key(Keys.D);
                Visualise(h, Write_Log(h, "second.csv", 50, 3000));
                Assert.Equal(200, first.number_of_logs);
                Assert.Equal(1240f, first.logs[12].rpm);
                Assert.Equal("first.csv", first.log_filename);
                Assert.Same(h.Get<LogEntry[]>("logs"), h.Get<LogVis>("logVis2").logs);
                Assert.Equal(50, h.Get<LogVis>("logVis2").number_of_logs);
                Assert.Equal("Log Window (second.csv)", h.Get<TabPage>("tabPage3").Text);

                // F2 and T there hand the detached window's log back: the main window's logs
                // become the same array and the tab title names first.csv.
                h.Key(Keys.F2);
                h.Key(Keys.T);
                Assert.Same(first.logs, h.Get<LogEntry[]>("logs"));
                Assert.Equal(200, h.Get<int>("number_of_logs"));
                Assert.Equal("Log Window (first.csv)", h.Get<TabPage>("tabPage3").Text);
            }
        }

        [Fact]
        public void Simulate_Log_replays_the_open_log_into_the_log_windows_and_the_graphs_follow_it()
        {
            using (Harness h = new Harness())
            {
                Visualise(h, Write_Log(h, "drive.csv", 200, 1000));
                LogVis window = h.Get<LogVis>("logVis1");
                // A second click starts the replay again; the timer read between the clicks must
                // be stopped, so only one timer feeds the window.
                h.Click("Simulate_Log");
                Timer first = h.Get<Timer>("Simulate_Logging_timer");
                h.Click("Simulate_Log");
                Assert.False(first.Enabled);
                // Pumping runs the replay timer; Pump_Until gives up after its default 10 s.
                Assert.True(Harness.Pump_Until(() => window.number_of_logs >= 50));
                Harness.Pump(100);
                // After a pause the count is a multiple of 5, so entries arrive five at a time.
                Assert.Equal(window.number_of_logs % 5, 0);
                // Replay of the 200-entry log ends at 195 entries, and the view then spans 0..195
                // with the cursor at 0.
                Assert.True(Harness.Pump_Until(() => window.number_of_logs == 195));
                Harness.Pump(100);
                Assert.Equal(new[] { 0, 195, 0 }, View(window));
            }
        }
    }
}
