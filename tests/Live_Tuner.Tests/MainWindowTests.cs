using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace QuavaRex.Tests
{
    // Issue 2: start, open a ROM, show and edit its maps, save or discard, definition errors, tab keys.
    public class MainWindowTests
    {
        [Fact]
        public void Start_reads_the_settings_and_the_colormap_without_an_error_box()
        {
            using (Harness h = new Harness(key => key.SetValue("Range_Check", "5 %")))
            {
                Assert.Empty(h.Boxes);
                Assert.Equal(0.05f, h.Get<float>("Range_Check"), 3);
                Assert.Equal(31, h.Get<int>("ColorMap_count"));
                Assert.True(h.Get<Button>("b_Open_ROM_File").Enabled);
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
                Assert.Equal(new[] { "High Octane Fuel Map", "High Octane Timing Map", "---------------------- 'ALL' MAPS BELOW ----------------------", "Boost Target", "Rev Limit" },
                             selector.Items.Cast<string>().ToArray());
                Assert.Equal("High Octane Fuel Map", selector.Text);
                Assert.Equal(9, h.Grid.Columns.Count);
                Assert.Equal(10, h.Grid.Rows.Count);
                Assert.Equal(14.7f, h.Cell(0, 0), 3);
                Assert.Equal(10.6f, h.Cell(8, 9), 3);
                Assert.Equal("20", h.Get<DataGridView>("dataGridView_X_Axis")[0, 0].Value);
                Assert.Equal("5000", h.Get<DataGridView>("dataGridView_Y_Axis")[0, 9].Value);
                Assert.Equal("Save & Close ROM", h.Get<Button>("b_Open_ROM_File").Text);
            }
        }
    }
}
