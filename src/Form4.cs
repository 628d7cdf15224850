/*
 * Builds a two-column settings dialog with one labelled row for each name in setting_names, filled
 * from the value of the same name under HKCU\SOFTWARE\LiveTuna. OK writes every row back as a
 * string value and closes with DialogResult.OK, while Cancel closes without writing anything. The
 * settings table links the two steps: the constructor stores each row's control under its setting
 * name, and b_OK_Click looks each control up again by that name. A name added to setting_names
 * therefore gets both a row and a write.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;
using Microsoft.Win32;

namespace QuavaRex
{
    // Settings (F10): shows and edits the values that Live_Tuner_Load and form4_FormClosed read from HKCU\SOFTWARE\LiveTuna, as they are stored.
    public class Form4 : Form
    {
        /// <summary>
        /// The order sets both the row order and the write order. Each entry is the registry value
        /// name and the control's Name, which tests find with Controls.Find. With underscores
        /// turned to spaces, it is also the row's caption.
        /// </summary>
        private static string[] setting_names = { "WOT_TPS_Threshold", "WOT_Time_Threshold", "Automatically_Start_Logging", "Graph_Update_Period",
                                                  "Gear_Ratio_1st", "Gear_Ratio_2nd", "Gear_Ratio_3rd", "Gear_Ratio_4th", "Gear_Ratio_5th", "Gear_Ratio_6th",
                                                  "Omni4BAR", "AFR_Calc_Adder", "AFR_Calc_Multi", "Range_Check",
                                                  "Custom_Log_1_RAM_Address", "Custom_Log_2_RAM_Address", "Custom_Log_3_RAM_Address",
                                                  "Custom_Log_1_Requested_Bytes", "Custom_Log_2_Requested_Bytes", "Custom_Log_3_Requested_Bytes",
                                                  "Custom_Log_1_Signed", "Custom_Log_2_Signed", "Custom_Log_3_Signed",
                                                  "WB02_COM_Port", "TempScaling", "Log_Directory" };
        /// <summary>
        /// Maps each setting name to its editing control. It is filled once in the constructor and
        /// read again in b_OK_Click.
        /// </summary>
        private Hashtable settings = new Hashtable();

        public Form4()
        {
            TableLayoutPanel table = new TableLayoutPanel();
            table.ColumnCount = 2;
            table.AutoSize = true;
            table.Location = new Point(8, 8);

            // CreateSubKey opens the key, or creates it when absent, so a first run shows every
            // row empty or unchecked.
            RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\LiveTuna");
            foreach (string name in setting_names)
            {
                object stored = key.GetValue(name);
                // A missing value becomes an empty string, which each control type below treats as
                // unset.
                string text = (stored == null) ? "" : stored.ToString();
                Control control;
                if (name.Equals("Automatically_Start_Logging") || name.Equals("Omni4BAR") || name.EndsWith("_Signed"))
                {
                    bool is_set = false;
                    // Text other than True or False in any letter case, including empty, fails to
                    // parse and leaves the box unchecked.
                    bool.TryParse(text, out is_set);
                    control = new CheckBox { Checked = is_set };
                }
                else if (name.EndsWith("_Requested_Bytes") || name.Equals("TempScaling") || name.Equals("WB02_COM_Port"))
                {
                    // DropDownList accepts only listed items, so Requested_Bytes is limited to 0,
                    // 1 or 2 and TempScaling to the two spellings given here.
                    ComboBox list = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                    if (name.Equals("TempScaling"))
                    {
                        list.Items.AddRange(new object[] { "Celcius", "Fahrenheit" });
                    }
                    else if (name.Equals("WB02_COM_Port"))
                    {
                        // Only this box is editable, so a stored port that is not among the ports
                        // found now can still be shown and kept.
                        list.DropDownStyle = ComboBoxStyle.DropDown;
                        list.Items.AddRange(new object[] { "", "Rear02" });
                        foreach (string port in SerialPort.GetPortNames())
                        {
                            // Adds four entries for each port found on this machine: COM3 gives
                            // "COM3 UEGO Inline", "COM3 UEGO", "COM3 LC1/LM1" and "COM3 ZT2".
                            list.Items.AddRange(new object[] { port + " UEGO Inline", port + " UEGO", port + " LC1/LM1", port + " ZT2" });
                        }
                    }
                    else
                    {
                        list.Items.AddRange(new object[] { "0", "1", "2" });
                    }
                    // Selects the stored text only when it equals a listed item. Otherwise a
                    // DropDownList box has nothing selected, and its Text, which OK writes, is
                    // empty.
                    list.SelectedItem = text;
                    if (list.DropDownStyle == ComboBoxStyle.DropDown)
                    {
                        // For the editable box the stored text is set directly, because the
                        // selection above leaves the box blank when the text is not in the list.
                        list.Text = text;
                    }
                    control = list;
                }
                else
                {
                    control = new TextBox { Text = text };
                }
                control.Name = name;
                control.Width = 200;
                settings[name] = control;
                // The caption and then the control fill the two columns in turn, giving one row
                // per setting.
                table.Controls.Add(new Label { Text = name.Replace('_', ' '), AutoSize = true, Anchor = AnchorStyles.Left });
                table.Controls.Add(control);
            }
            key.Close();

            Button b_OK = new Button { Text = "OK", Anchor = AnchorStyles.Right };
            b_OK.Click += new EventHandler(this.b_OK_Click);
            // Its DialogResult closes the modal dialog when clicked, with no handler, so nothing
            // is written.
            Button b_Cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            table.Controls.Add(b_OK);
            table.Controls.Add(b_Cancel);

            this.Text = "Settings";
            this.AutoScroll = true;
            this.ClientSize = new Size(440, 560);
            this.Controls.Add(table);
            // Enter presses OK and Esc presses Cancel.
            this.AcceptButton = b_OK;
            this.CancelButton = b_Cancel;
            this.StartPosition = FormStartPosition.CenterParent;
        }

        private void b_OK_Click(object sender, EventArgs e)
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\LiveTuna");
            foreach (string name in setting_names)
            {
                Control control = (Control)settings[name];
                // A check box is stored as bool.ToString, "True" or "False", which the
                // constructor's TryParse reads back.
                if (control is CheckBox)
                {
                    key.SetValue(name, ((CheckBox)control).Checked.ToString());
                }
                else
                {
                    // Every other control is stored as its text, unchanged and unchecked, so a
                    // text box may save anything.
                    key.SetValue(name, control.Text);
                }
            }
            key.Close();
            // Set only after all the writes, so the caller sees OK once the key holds the new
            // values; setting it also closes the modal dialog.
            this.DialogResult = DialogResult.OK;
        }
    }
}
