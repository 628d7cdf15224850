/*
 * Builds a resizable help window that lists the key bindings as read-only monospaced text, with a
 * checkbox below. The checkbox starts from the Dont_Show_Help value under
 * HKEY_CURRENT_USER\SOFTWARE\LiveTuna. Each time it changes, it writes True or False back to that
 * value.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace QuavaRex
{
    // The keys that Live Tuner handles; shown at the first start unless Dont_Show_Help is True, and by F11.
    public class form_Help : Form
    {
        private TextBox tb_Keys;
        private CheckBox cb_Dont_Show_Help;

        public form_Help()
        {
            this.tb_Keys = new TextBox();
            this.cb_Dont_Show_Help = new CheckBox();

            // Read-only and docked to fill the window, so the list resizes with the window and
            // can't be edited; TabStop false keeps focus off it.
            this.tb_Keys.Multiline = true;
            this.tb_Keys.ReadOnly = true;
            this.tb_Keys.TabStop = false;
            this.tb_Keys.ScrollBars = ScrollBars.Vertical;
            this.tb_Keys.Font = new Font(FontFamily.GenericMonospace, 9f);
            this.tb_Keys.Dock = DockStyle.Fill;
            // The lines are joined with Environment.NewLine because a multiline TextBox breaks
            // lines only at a CR LF pair, which is the newline on Windows.
            this.tb_Keys.Text = String.Join(Environment.NewLine, new string[] {
                "Main window",
                "  O           Open ROM File / Save & Close ROM",
                "  L           Log Visualiser: open a log",
                "  Ctrl+D      Start / Stop Logging",
                "  M           Live Map Tracing on / off",
                "  F1          Map tab",
                "  F2 to F4    Log Window tabs",
                "  F10         Settings",
                "  F11         This help",
                "  Esc         Close Live Tuner",
                "",
                "Map grid (the selected cells)",
                "  + -         Add / subtract the scaling's increment",
                "  [ ]         Decrease / increase by 1 %",
                "  *           Multiply by a value",
                "  =           Set to a value",
                "  h v         Interpolate horizontally / vertically",
                "  Ctrl+Z      Undo",
                "  Ctrl+Y      Redo",
                "  Ctrl+V      Paste tab-separated values",
                "",
                "Log windows",
                "  Left Right  Move the cursor one entry",
                "  [ ]         Move the shown range back / forward by half its width",
                "  + -         Halve / double the shown range around the cursor",
                "  F           Show the whole log",
                "  W           Show the next wide-open-throttle run",
                "  T           Trace the shown range on the map (again: off)",
                "  F12         Knock histogram of the shown range on the map (again: off)",
                "  D           Detach: keep this log when another is opened" });

            this.cb_Dont_Show_Help.Text = "Don't show at start";
            this.cb_Dont_Show_Help.Dock = DockStyle.Bottom;
            // CreateSubKey creates the key if it is absent, so the read below also works on a
            // first run.
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\LiveTuna");
            bool dont_show_help = false;
            // A missing value converts to an empty string, so TryParse fails and dont_show_help
            // stays false, which leaves the help shown.
            bool.TryParse(Convert.ToString(key.GetValue("Dont_Show_Help")), out dont_show_help);
            key.Close();
            this.cb_Dont_Show_Help.Checked = dont_show_help;
            // The handler is attached after Checked is set, so loading the stored value doesn't
            // write it back.
            this.cb_Dont_Show_Help.CheckedChanged += new EventHandler(this.cb_Dont_Show_Help_CheckedChanged);

            this.Text = "Live Tuner Help";
            this.ClientSize = new Size(580, 520);
            this.Controls.Add(this.tb_Keys);
            this.Controls.Add(this.cb_Dont_Show_Help);
        }

        private void cb_Dont_Show_Help_CheckedChanged(object sender, EventArgs e)
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\LiveTuna");
            // Stored as the text True or False, which bool.TryParse in the constructor reads back.
            key.SetValue("Dont_Show_Help", this.cb_Dont_Show_Help.Checked.ToString());
            key.Close();
        }
    }
}
