/*
 * Draws part of a LogEntry array as six stacked strips plotted against et, with a vertical cursor
 * and value readouts. The shown range runs from view_start up to, but not including, view_end.
 * show_range is where that range is clamped to the log and the cursor is pulled inside it. The
 * owner sets logs, number_of_logs and the flags, calls refresh_graphs to reset or follow a growing
 * log, and forwards keys to process_keypress. The W and D keys and painting hold
 * main_window.logs_locker while they walk the array.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuavaRex
{
    // A log window: the shown range of a log drawn as graphs against et, with a cursor, moved and zoomed by the keys that the main window hands on.
    public class LogVis : UserControl
    {
        /// <summary>
        /// Gets the shown start and exclusive end, or 0 and 0 to turn the map display off, from
        /// Show_On_Map.
        /// </summary>
        public delegate void LogRangeCallback(int start, int end);
        /// <summary>
        /// The array is passed by ref, so the callee can replace the array this window uses.
        /// </summary>
        public delegate void Syncronise_Log_Callback(LogVis sender, ref LogEntry[] l, int n, String f);

        public TabPage parent;
        /// <summary>
        /// Only the first number_of_logs entries are read; the array may be longer.
        /// </summary>
        public LogEntry[] logs;
        public int number_of_logs;
        public Live_Tuner main_window;
        public string log_filename = "";
        /// <summary>
        /// Set by the owner to force a repaint on the next refresh_graphs, which clears it.
        /// </summary>
        public bool graph_options_has_changed = false;
        /// <summary>
        /// When set, the next refresh_graphs shows the whole log with the cursor at entry 0.
        /// </summary>
        public bool newlog = false;

        public LogRangeCallback MapTracerCallback;
        public LogRangeCallback KnockHistogramCallback;
        public Syncronise_Log_Callback Syncronise_Log_TO_MainCallback;

        private int view_start = 0;
        private int view_end = 0;
        private int cursor = 0;
        /// <summary>
        /// number_of_logs as seen at the previous refresh_graphs, used to detect a log that grew or
        /// shrank.
        /// </summary>
        private int shown_number_of_logs = 0;
        private bool map_tracing = false;
        private bool knock_histogram = false;

        private static string[] graph_names = { "RPM", "Load", "Boost", "AFR", "Timing", "Knocksum" };
        private static Color[] graph_colours = { Color.Yellow, Color.LightGreen, Color.Orange, Color.Cyan, Color.Violet, Color.Red };

        public LogVis()
        {
            this.DoubleBuffered = true;
            this.ResizeRedraw = true;
            this.BackColor = Color.Black;
            this.ForeColor = Color.White;
        }

        public void refresh_graphs()
        {
            // Read and then clear the flag, so one request gives one repaint.
            bool changed = graph_options_has_changed;
            graph_options_has_changed = false;

            if (newlog)
            {
                newlog = false;
                view_start = 0;
                view_end = number_of_logs;
                cursor = 0;
                changed = true;
            }
            else if (number_of_logs != shown_number_of_logs)
            {
                // follow the end of a log that grows (logging, Simulate Log) while the shown range ends at it
                if (number_of_logs > shown_number_of_logs && view_end == shown_number_of_logs)
                {
                    // Only a range not starting at 0 slides. For example, a view of 100..200 in a
                    // log grown from 200 to 250 becomes 150..250 and keeps its width of 100; a
                    // range 0..200 widens to 0..250.
                    if (view_start > 0)
                    {
                        view_start += number_of_logs - view_end;
                    }
                    view_end = number_of_logs;
                }
                // Also re-clamps when the log shrank, or grew while the view ended earlier.
                show_range(view_start, view_end - view_start);
                changed = true;
            }
            shown_number_of_logs = number_of_logs;

            if (parent != null && !String.IsNullOrEmpty(log_filename))
            {
                parent.Text = "Log Window (" + log_filename + ")";
            }

            // Repaint only when the range or the options changed.
            if (changed)
            {
                Invalidate();
            }
        }

        public void process_keypress(Keys key)
        {
            if (logs == null)
            {
                return;
            }

            // Width is taken before any key changes the range.
            int width = view_end - view_start;
            switch (key)
            {
                case Keys.Left:
                    cursor--;
                    break;
                case Keys.Right:
                    cursor++;
                    break;
                case Keys.OemOpenBrackets:
                    // Moving by at least 1 lets a width of 0 or 1 still move; show_range stops the
                    // range at the log's ends.
                    show_range(view_start - Math.Max(1, width / 2), width);
                    break;
                case Keys.OemCloseBrackets:
                    show_range(view_start + Math.Max(1, width / 2), width);
                    break;
                case Keys.Oemplus:
                    // Example: width 100 with cursor 500 gives width 50 shown from 475. The floor
                    // of 2 stops zooming in from reaching an empty range.
                    width = Math.Max(2, width / 2);
                    show_range(cursor - width / 2, width);
                    break;
                case Keys.OemMinus:
                    // show_range caps the doubled width at number_of_logs.
                    width = Math.Max(2, width * 2);
                    show_range(cursor - width / 2, width);
                    break;
                case Keys.F:
                    show_range(0, number_of_logs);
                    break;
                case Keys.W:
                    lock (main_window.logs_locker)
                    {
                        show_next_wot_run();
                    }
                    break;
                case Keys.T:
                    map_tracing = !map_tracing;
                    Show_On_Map(MapTracerCallback, map_tracing);
                    break;
                case Keys.F12:
                    knock_histogram = !knock_histogram;
                    Show_On_Map(KnockHistogramCallback, knock_histogram);
                    break;
                case Keys.D:
                    // keep a copy of our own, so that a log opened or recorded later in the main window leaves this one alone
                    lock (main_window.logs_locker)
                    {
                        // Equals on arrays compares references, so a copy is made only while this
                        // window still shares the main window's array.
                        if (logs.Equals(main_window.logs))
                        {
                            // Copies the first number_of_logs entries; null slots and later slots
                            // stay null.
                            LogEntry[] copy = new LogEntry[logs.Length];
                            for (int i = 0; i < number_of_logs; i++)
                            {
                                if (logs[i] != null)
                                    copy[i] = logs[i].Copy();
                            }
                            logs = copy;
                        }
                    }
                    break;
                default:
                    // Unhandled keys return without clamping or repainting.
                    return;
            }
            // Re-clamping after each key keeps Left and Right inside the range. Right on the last
            // shown entry leaves the cursor there, and the view does not scroll.
            show_range(view_start, view_end - view_start);
            Invalidate();
        }

        // the map reads the main window's log: a detached window hands its own over first
        private void Show_On_Map(LogRangeCallback callback, bool on)
        {
            if (!logs.Equals(main_window.logs))
            {
                Syncronise_Log_TO_MainCallback(this, ref logs, number_of_logs, log_filename);
            }
            // The sent end is the exclusive view_end.
            if (on)
                callback(view_start, view_end);
            else
                callback(0, 0);
        }

        // shows width entries from start, kept inside the log, and keeps the cursor inside what is shown
        private void show_range(int start, int width)
        {
            width = Math.Max(0, Math.Min(width, number_of_logs));
            // Example: with 1000 entries, width 200 and start 900, start becomes 800, giving
            // 800..1000; a negative start becomes 0.
            view_start = Math.Max(0, Math.Min(start, number_of_logs - width));
            view_end = view_start + width;
            // On an empty log view_end - 1 is -1, so the cursor settles at view_start, which is 0.
            cursor = Math.Max(view_start, Math.Min(cursor, view_end - 1));
        }

        private bool is_valid(int i)
        {
            return logs[i] != null && logs[i].valid;
        }

        private bool is_wot(int i)
        {
            return is_valid(i) && logs[i].tps >= main_window.WOT_TPS_Threshold;
        }

        // the next run after the cursor with tps at or above WOT_TPS_Threshold for at least WOT_Time_Threshold seconds
        private void show_next_wot_run()
        {
            // First skip the run the cursor is already in, so repeated W presses reach the next
            // run.
            int i = cursor;
            while (i < number_of_logs && is_wot(i))
                i++;
            for (; i < number_of_logs; i++)
            {
                if (!is_wot(i))
                    continue;
                int j = i;
                // j stops at the last entry of this unbroken run; an invalid entry ends the run.
                while (j + 1 < number_of_logs && is_wot(j + 1))
                    j++;
                // The run's length is measured from the et of its first entry to the et of its
                // last.
                if (logs[j].et - logs[i].et >= main_window.WOT_Time_Threshold)
                {
                    cursor = i;
                    show_range(i, j - i + 1);
                    return;
                }
                // A run that is too short is skipped, and the loop's i++ steps past it; if no run
                // qualifies, cursor and range stay as they were.
                i = j;
            }
        }

        /// <summary>
        /// The index follows graph_names order, and any index past 4 gives knocksum.
        /// </summary>
        private static float graph_value(LogEntry l, int graph)
        {
            switch (graph)
            {
                case 0: return l.rpm;
                case 1: return l.load;
                case 2: return l.boost;
                case 3: return l.afr;
                case 4: return l.timing;
                default: return l.knocksum;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (logs == null || main_window == null)
                return;

            lock (main_window.logs_locker)
            {
                int start = view_start;
                int end = Math.Min(view_end, number_of_logs);
                // An empty range, or a null first or last entry, shows a message instead of
                // graphs.
                if (end <= start || logs[start] == null || logs[end - 1] == null)
                {
                    e.Graphics.DrawString("No log: press L to open one", Font, Brushes.White, 4, 4);
                    return;
                }

                float et_start = logs[start].et;
                // The floor keeps the x division finite when every shown entry has the same et.
                float et_span = Math.Max(logs[end - 1].et - et_start, 0.001f);
                // The strips share the height minus 16 pixels kept for the status line at the
                // bottom.
                int strip_height = Math.Max(1, (Height - 16) / graph_names.Length);
                // Plots at most about one entry per pixel: 10000 entries in 500 pixels give a step
                // of 20.
                int step = Math.Max(1, (end - start) / Math.Max(1, Width));
                int cursor_entry = Math.Max(start, Math.Min(cursor, end - 1));

                for (int graph = 0; graph < graph_names.Length; graph++)
                {
                    Rectangle strip = new Rectangle(0, graph * strip_height, Width - 1, strip_height - 1);

                    // scale each strip to its range in view
                    float min = float.MaxValue;
                    float max = float.MinValue;
                    for (int i = start; i < end; i += step)
                    {
                        if (is_valid(i))
                        {
                            min = Math.Min(min, graph_value(logs[i], graph));
                            max = Math.Max(max, graph_value(logs[i], graph));
                        }
                    }
                    // With no valid entry in view min stays above max, so 0..1 is used and the
                    // strip still draws.
                    if (min > max)
                    {
                        min = 0;
                        max = 1;
                    }
                    float span = Math.Max(max - min, 0.001f);

                    e.Graphics.DrawRectangle(Pens.DimGray, strip);
                    using (Pen pen = new Pen(graph_colours[graph]))
                    {
                        bool have_last = false;
                        PointF last = PointF.Empty;
                        for (int i = start; i < end; i += step)
                        {
                            if (!is_valid(i))
                            {
                                // a timeout is a gap in the graph
                                have_last = false;
                                continue;
                            }
                            // x is the entry's share of the et span; y is measured up from the
                            // strip's bottom, so larger values sit higher.
                            PointF p = new PointF(strip.X + (logs[i].et - et_start) / et_span * strip.Width,
                                                  strip.Bottom - (graph_value(logs[i], graph) - min) / span * strip.Height);
                            if (have_last)
                                e.Graphics.DrawLine(pen, last, p);
                            last = p;
                            have_last = true;
                        }
                    }

                    // The readout uses the cursor entry itself, even when the step skips it while
                    // plotting.
                    string at_cursor = is_valid(cursor_entry) ? graph_value(logs[cursor_entry], graph).ToString("F1") : "timeout";
                    using (Brush brush = new SolidBrush(graph_colours[graph]))
                    {
                        e.Graphics.DrawString(graph_names[graph] + ": " + at_cursor + "   (" + min.ToString("F1") + " to " + max.ToString("F1") + ")", Font, brush, strip.X + 4, strip.Y + 2);
                    }
                }

                // The cursor line spans the whole width, with the same et scaling as the strips.
                float cursor_x = (logs[cursor_entry].et - et_start) / et_span * (Width - 1);
                e.Graphics.DrawLine(Pens.White, cursor_x, 0, cursor_x, Height);
                e.Graphics.DrawString("et " + logs[cursor_entry].et.ToString("F2") + " s   entry " + cursor_entry + " of " + number_of_logs, Font, Brushes.White, 4, Height - 15);
            }
        }
    }
}
