/*
 * Tests the main window with one harness per test: start-up settings, opening the sample ROM
 * through its definition, switching maps, editing cells with the grid's key handlers, range and
 * max warnings, undo, redo and paste, discarding changes on close, a malformed definition file and
 * tab keys. Edits act on the selected cells and are read back from each cell's Tag, compared to
 * three decimals. Boxes and dialogs are answered from the harness queue, filled before the key or
 * click that raises them, and their texts are checked through h.Boxes.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace QuavaRex.Tests
{
    // Start, open a ROM, show and edit its maps, save or discard, definition errors, tab keys.
    public class MainWindowTests
    {
        [Fact]
        public void Start_reads_the_settings_and_the_colormap_without_an_error_box()
        {
            // The setting "5 %" is read as the fraction 0.05.
            using (Harness h = new Harness(key => key.SetValue("Range_Check", "5 %")))
            {
                Assert.Empty(h.Boxes);
                Assert.Equal(0.05f, h.Get<float>("Range_Check"), 3);
                Assert.Equal(31, h.Get<int>("ColorMap_count"));
                Assert.True(h.Get<Button>("b_Open_ROM_File").Enabled);
                // The fresh key has no Graph_Update_Period, so the "40" found here was written by
                // start-up.
                Assert.Equal("40", Registry.CurrentUser.OpenSubKey(@"SOFTWARE\LiveTuna").GetValue("Graph_Update_Period").ToString());
            }
        }

        [Fact]
        public void Open_ROM_File_finds_the_definition_through_its_include_and_shows_the_first_map()
        {
            using (Harness h = new Harness())
            {
                h.Open_Rom();
                Assert.Empty(h.Boxes);
                ComboBox selector = h.Get<ComboBox>("MapSelector");
                // The separator line sits between the first two maps and the full list and is
                // itself an item.
                Assert.Equal(new[] { "High Octane Fuel Map", "High Octane Timing Map", "---------------------- 'ALL' MAPS BELOW ----------------------", "Boost Target", "Rev Limit" },
                             selector.Items.Cast<string>().ToArray());
                Assert.Equal("High Octane Fuel Map", selector.Text);
                // The fuel map is 9 columns by 10 rows; (0,0) and (8,9) are its opposite corners.
                Assert.Equal(9, h.Grid.Columns.Count);
                Assert.Equal(10, h.Grid.Rows.Count);
                Assert.Equal(14.7f, h.Cell(0, 0), 3);
                Assert.Equal(10.6f, h.Cell(8, 9), 3);
                Assert.Equal("20", h.Get<DataGridView>("dataGridView_X_Axis")[0, 0].Value);
                Assert.Equal("5000", h.Get<DataGridView>("dataGridView_Y_Axis")[0, 9].Value);
                Assert.Equal("Save & Close ROM", h.Get<Button>("b_Open_ROM_File").Text);
            }
        }

        [Fact]
        public void Choosing_another_map_shows_its_grid_and_axes()
        {
            using (Harness h = new Harness())
            {
                h.Open_Rom();
                // Setting SelectedItem redraws the grid: Boost Target is one column of 8 rows.
                h.Get<ComboBox>("MapSelector").SelectedItem = "Boost Target";
                Assert.Equal(1, h.Grid.Columns.Count);
                Assert.Equal(8, h.Grid.Rows.Count);
                Assert.Equal(6f, h.Cell(0, 0), 3);
                Assert.Equal("1500", h.Get<DataGridView>("dataGridView_Y_Axis")[0, 0].Value);

                h.Get<ComboBox>("MapSelector").SelectedItem = "Rev Limit";
                Assert.Equal(7000f, h.Cell(0, 0), 3);
                Assert.Empty(h.Boxes);
            }
        }

        [Fact]
        public void Edit_keys_change_the_selected_cells_and_Save_and_Close_keeps_them_in_the_ROM_file()
        {
            using (Harness h = new Harness())
            {
                h.Open_Rom();
                // '+' raises each selected cell one step, 14.7 to 14.8 and 14.3 to 14.4; the
                // unselected (2,0) stays unchanged.
                h.Select(0, 0, 1, 0);
                h.Grid_Key('+');
                Assert.Equal(14.8f, h.Cell(0, 0), 3);
                Assert.Equal(14.4f, h.Cell(1, 0), 3);
                Assert.True(Harness.Get<bool>(h.Grid[0, 0].Tag, "hasChanged"));
                Assert.False(Harness.Get<bool>(h.Grid[2, 0].Tag, "hasChanged"));
                // ']' raises 14.8 by the same step to 14.9; two '-' then give 14.7 and '[' gives
                // 14.6.
                h.Grid_Key(']');
                Assert.Equal(14.9f, h.Cell(0, 0), 3);
                h.Select(0, 0);
                h.Grid_Key('-');
                h.Grid_Key('-');
                Assert.Equal(14.7f, h.Cell(0, 0), 3);
                h.Grid_Key('[');
                Assert.Equal(14.6f, h.Cell(0, 0), 3);
                Assert.Empty(h.Boxes);

                // Save & Close writes the edits into the ROM file and sets the button back to Open
                // ROM File.
                h.Click("b_Open_ROM_File");
                Assert.Equal("Open ROM File", h.Get<Button>("b_Open_ROM_File").Text);
                Assert.Equal(new byte[] { 146, 145, 139 }, h.Rom_Bytes(0x60200, 1).Concat(h.Rom_Bytes(0x60200 + 10, 1)).Concat(h.Rom_Bytes(0x60200 + 20, 1)).ToArray());
            }
        }

        [Fact]
        public void h_and_v_interpolate_the_selected_strips()
        {
            using (Harness h = new Harness())
            {
                h.Open_Rom();
                // (2,0) is raised twice so that 'h' must overwrite it: from 14.7 to 13.1 in four
                // equal steps of 0.4, putting 13.9 in the middle.
                h.Select(2, 0);
                h.Grid_Key('+');
                h.Grid_Key('+');
                h.Select(0, 0, 1, 0, 2, 0, 3, 0, 4, 0);
                h.Grid_Key('h');
                Assert.Equal(new[] { 14.7f, 14.3f, 13.9f, 13.5f, 13.1f }, Enumerable.Range(0, 5).Select(x => (float)Math.Round(h.Cell(x, 0), 2)).ToArray());

                // (0,5) is raised a step, then 'v' over rows 4 to 6 sets it from its neighbours,
                // giving 14.2.
                h.Select(0, 5);
                h.Grid_Key(']');
                h.Select(0, 4, 0, 5, 0, 6);
                h.Grid_Key('v');
                Assert.Equal(14.2f, h.Cell(0, 5), 3);
            }
        }

        [Fact]
        public void Range_and_max_warnings_ask_before_a_large_change()
        {
            using (Harness h = new Harness(key => key.SetValue("Range_Check", "1 %")))
            {
                h.Open_Rom();
                h.Get<ComboBox>("MapSelector").SelectedItem = "Boost Target";
                h.Select(0, 0);
                // 6 to 6.25 is about 4 %, over the 1 % limit, so a box asks; No keeps 6 and Yes on
                // the next try keeps 6.25.
                h.Answer(Harness.Reply(DialogResult.No));
                h.Grid_Key('+');
                Assert.Equal(6f, h.Cell(0, 0), 3);
                Assert.StartsWith("New value (6.25) is more than 1% different", h.Boxes.Single());
                h.Answer(Harness.Reply(DialogResult.Yes));
                h.Grid_Key('+');
                Assert.Equal(6.25f, h.Cell(0, 0), 3);

                // '=' opens the input box, typed 45; Yes answers the range box and No the max box,
                // so 6.25 stays.
                h.Answer(Harness.Type("45"), Harness.Reply(DialogResult.Yes), Harness.Reply(DialogResult.No));
                h.Grid_Key('=');
                Assert.Equal(6.25f, h.Cell(0, 0), 3);
                Assert.StartsWith("New value (45) is higher than max allowed for \"Boost\"", h.Boxes.Last());

                // a negative value changes by as much of its size as a positive one
                h.Get<ComboBox>("MapSelector").SelectedItem = "High Octane Timing Map";
                h.Select(0, 0);
                // The timing cell is set to -5; '+' would make -4, a change of 1 in 5 or 20 %, and
                // with no reply queued the box gets No, so -5 stays.
                h.Answer(Harness.Type("-5"), Harness.Reply(DialogResult.Yes));
                h.Grid_Key('=');
                h.Grid_Key('+');
                Assert.Equal(-5f, h.Cell(0, 0), 3);
                Assert.StartsWith("New value (-4) is more than 1% different", h.Boxes.Last());
            }
        }

        [Fact]
        public void Ctrl_Z_undoes_Ctrl_Y_redoes_and_Ctrl_V_pastes_the_clipboard()
        {
            using (Harness h = new Harness())
            {
                h.Open_Rom();
                h.Select(0, 0);
                h.Grid_Key('+');
                h.Grid_Key('+');
                // Two '+' gave 14.9; Z gives 14.8, two more Z give 14.7, and Y redoes one step to
                // 14.8.
                h.Grid_Ctrl(Keys.Z);
                Assert.Equal(14.8f, h.Cell(0, 0), 3);
                h.Grid_Ctrl(Keys.Z);
                h.Grid_Ctrl(Keys.Z);
                Assert.Equal(14.7f, h.Cell(0, 0), 3);
                h.Grid_Ctrl(Keys.Y);
                Assert.Equal(14.8f, h.Cell(0, 0), 3);

                // Tab separates columns and a newline rows; the block is pasted with its top left
                // at the selected cell (3,2).
                Clipboard.SetText("12.5\t12\n11.5\t11");
                h.Select(3, 2);
                h.Grid_Ctrl(Keys.V);
                Assert.Equal(new[] { 12.5f, 12f, 11.5f, 11f }, new[] { h.Cell(3, 2), h.Cell(4, 2), h.Cell(3, 3), h.Cell(4, 3) });

                // as a spreadsheet copies them: CR LF after each row, into the last rows
                Clipboard.SetText("13\t12.5\r\n12\t11.5\r\n");
                // Rows 8 and 9 are the grid's last; the trailing CR LF adds no row and raises no
                // box.
                h.Select(3, 8);
                h.Grid_Ctrl(Keys.V);
                Assert.Equal(new[] { 13f, 12.5f, 12f, 11.5f }, new[] { h.Cell(3, 8), h.Cell(4, 8), h.Cell(3, 9), h.Cell(4, 9) });
                Assert.Empty(h.Boxes);
            }
        }

        [Fact]
        public void Closing_the_window_with_a_ROM_open_and_answering_Yes_restores_it_from_its_orig_copy()
        {
            using (Harness h = new Harness())
            {
                // Read before opening so that after Yes the file can be compared with it and the
                // .orig copy seen to be gone.
                byte[] original = File.ReadAllBytes(h.Rom);
                h.Open_Rom();
                h.Select(0, 0);
                h.Grid_Key('+');
                h.Answer(Harness.Reply(DialogResult.Yes));
                h.Form.Close();
                Assert.Equal("ROM still loaded, do you want to discard changes?", h.Boxes.Single());
                Assert.Equal(original, File.ReadAllBytes(h.Rom));
                Assert.False(File.Exists(h.Rom + ".orig"));
            }
        }

        [Fact]
        public void A_definition_that_is_not_well_formed_shows_the_status_button_whose_click_lists_the_error()
        {
            // The definition folder is copied to a temp folder so that the malformed file is added
            // only to the copy.
            string ecuflash = Path.Combine(Path.GetTempPath(), "live_tuner_ecuflash_" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(Path.Combine(Harness.Repo, "stubs", "EcuFlash"), "*", SearchOption.AllDirectories))
            {
                // Each file keeps its path relative to the copied folder.
                string copy = ecuflash + file.Substring(Path.Combine(Harness.Repo, "stubs", "EcuFlash").Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // The unclosed xmlid makes this file not well formed XML.
            File.WriteAllText(Path.Combine(ecuflash, "rommetadata", "mitsubishi", "evo", "broken.xml"), "<rom><xmlid>broken</rom>");
            using (Harness h = new Harness(ecuflash: ecuflash))
            {
                h.Open_Rom();
                // All 5 items still load, so the bad file does not stop the others.
                Assert.Equal(5, h.Get<ComboBox>("MapSelector").Items.Count);
                ToolStripSplitButton button = h.Get<ToolStripSplitButton>("toolStripSplitButton1");
                Assert.True(button.Available);
                // A click shows one box naming the bad file and then hides the status button.
                h.Call("toolStripSplitButton1_ButtonClick", button, EventArgs.Empty);
                Assert.Contains("broken.xml:", h.Boxes.Single());
                Assert.False(button.Available);
            }
        }

        [Fact]
        public void F1_to_F4_switch_tabs_and_Esc_closes_the_window()
        {
            using (Harness h = new Harness())
            {
                TabControl tabs = h.Get<TabControl>("tabControl1");
                h.Key(Keys.F3);
                Assert.Equal(2, tabs.SelectedIndex);
                h.Key(Keys.F4);
                Assert.Equal(3, tabs.SelectedIndex);
                h.Key(Keys.F2);
                Assert.Equal(1, tabs.SelectedIndex);
                h.Key(Keys.F1);
                Assert.Equal(0, tabs.SelectedIndex);

                // a key that opens a dialog: the dialog takes its release, and the next key acts on its first press
                h.Answer(f => { Harness.Key_Up(f, Keys.L); f.DialogResult = DialogResult.Cancel; });
                h.Key_Down(Keys.L);
                h.Key(Keys.F2);
                Assert.Equal(1, tabs.SelectedIndex);
                // Escape hides the form; Dispose still closes and disposes it.
                h.Key(Keys.Escape);
                Assert.False(h.Form.Visible);
            }
        }
    }
}
