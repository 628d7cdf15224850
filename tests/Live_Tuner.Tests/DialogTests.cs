/*
 * Drives the main window through Harness to check its dialogs: the value box behind the grid's =
 * and * keys, the F10 settings dialog and the help window. Each test passes the dialog's reply to
 * h.Answer before the key that opens that dialog. It then checks cells, window fields, the
 * registry and the message boxes collected in h.Boxes.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace QuavaRex.Tests
{
    // Form3 for * and =, Form4 for the settings (F10), form_Help.
    public class DialogTests
    {
        [Fact]
        public void Equals_sets_the_selected_cells_to_the_value_typed_and_a_value_that_is_not_a_number_leaves_them()
        {
            using (Harness h = new Harness())
            {
                h.Open_Rom();
                h.Select(0, 0, 0, 1);
                h.Answer(Harness.Type("12.5"));
                h.Grid_Key('=');
                Assert.Equal(12.5f, h.Cell(0, 0), 3);
                Assert.Equal(12.5f, h.Cell(0, 1), 3);

                // A reply that doesn't parse as a number shows exactly one message box and leaves
                // the cell at 12.5.
                h.Answer(Harness.Type("abc"));
                h.Grid_Key('=');
                Assert.StartsWith("Cell =Set Error", h.Boxes.Single());
                Assert.Equal(12.5f, h.Cell(0, 0), 3);

                // After a second Open ROM File click, both bytes at 0x60200 must read 125,
                // matching the two cells set to 12.5.
                h.Click("b_Open_ROM_File");
                Assert.Equal(new byte[] { 125, 125 }, h.Rom_Bytes(0x60200, 2));
            }
        }

        [Fact]
        public void Star_multiplies_the_selected_cells_and_Cancel_changes_nothing()
        {
            using (Harness h = new Harness())
            {
                h.Open_Rom();
                h.Select(0, 0, 1, 0);
                h.Answer(Harness.Type("1.1"));
                h.Grid_Key('*');
                // Each selected cell is multiplied by 1.1 on its own, so two cells can end at
                // different values.
                Assert.Equal(16.2f, h.Cell(0, 0), 3);
                Assert.Equal(15.7f, h.Cell(1, 0), 3);

                // A cancelled box must change no cell and show no message.
                h.Answer(Harness.Reply(DialogResult.Cancel));
                h.Grid_Key('*');
                Assert.Equal(16.2f, h.Cell(0, 0), 3);
                Assert.Empty(h.Boxes);
            }
        }

        /// <summary>
        /// Builds a reply for the settings dialog. It first checks that Range_Check shows
        /// stored_range_check, which proves what the previous round left in the registry. It then
        /// sets one control's text and presses OK or Cancel.
        /// </summary>
        private static Action<Form> Settings(string name, string value, bool ok, string stored_range_check)
        {
            return f =>
            {
                Assert.IsType<Form4>(f);
                Assert.Equal(stored_range_check, f.Controls.Find("Range_Check", true).Single().Text);
                f.Controls.Find(name, true).Single().Text = value;
                ((Button)(ok ? f.AcceptButton : f.CancelButton)).PerformClick();
            };
        }

        [Fact]
        public void F10_shows_the_stored_settings_and_OK_changes_what_the_main_window_uses()
        {
            using (Harness h = new Harness())
            {
                h.Answer(Settings("Range_Check", "5 %", true, "20 %"));
                h.Key(Keys.F10);
                // The main window turns the stored "5 %" into the fraction 0.05.
                Assert.Equal(0.05f, h.Get<float>("Range_Check"), 3);

                // With Cancel, Graph_Update_Period stays at its default of 40, both in the refresh
                // timer and in the registry.
                h.Answer(Settings("Graph_Update_Period", "100", false, "5 %"));
                h.Key(Keys.F10);
                Assert.Equal(40, h.Get<Timer>("refresh_graphs_timer").Interval);
                Assert.Equal("40", Registry.CurrentUser.OpenSubKey(@"SOFTWARE\LiveTuna").GetValue("Graph_Update_Period"));

                h.Answer(f =>
                {
                    f.Controls.Find("Graph_Update_Period", true).Single().Text = "100";
                    // Text that is not a percentage makes the main window fall back to 0.2 and
                    // write "20 %" back, with no message box.
                    f.Controls.Find("Range_Check", true).Single().Text = "twenty";
                    ((CheckBox)f.Controls.Find("Omni4BAR", true).Single()).Checked = true;
                    ((Button)f.AcceptButton).PerformClick();
                });
                h.Key(Keys.F10);
                Assert.Equal(100, h.Get<Timer>("refresh_graphs_timer").Interval);
                Assert.True(h.Get<bool>("Omni4BAR"));
                Assert.Equal(0.2f, h.Get<float>("Range_Check"), 3);
                Assert.Equal("20 %", Registry.CurrentUser.OpenSubKey(@"SOFTWARE\LiveTuna").GetValue("Range_Check"));
                Assert.Empty(h.Boxes);
            }
        }

        [Fact]
        public void Help_shows_at_the_first_start_not_after_its_box_is_ticked_and_F11_shows_it()
        {
            // Deleting Dont_Show_Help before start counts as a first start, so the help form opens
            // by itself.
            using (Harness h = new Harness(key => key.DeleteValue("Dont_Show_Help")))
            {
                form_Help help = Application.OpenForms.OfType<form_Help>().Single();
                Assert.Contains("Ctrl+V", help.Controls.OfType<TextBox>().Single().Text);
                Assert.Contains("F12", help.Controls.OfType<TextBox>().Single().Text);
                // Ticking the box and then closing the form stores Dont_Show_Help for the next
                // start.
                help.Controls.OfType<CheckBox>().Single().Checked = true;
                help.Close();
            }
            // Writes back the value the first run left, or an empty string if there is none, so
            // the second start reads the ticked state.
            using (Harness h = new Harness(key => key.SetValue("Dont_Show_Help", Registry.CurrentUser.OpenSubKey(@"SOFTWARE\LiveTuna").GetValue("Dont_Show_Help") ?? "")))
            {
                Assert.Empty(Application.OpenForms.OfType<form_Help>());
                h.Key(Keys.F11);
                Assert.Single(Application.OpenForms.OfType<form_Help>());
            }
        }
    }
}
