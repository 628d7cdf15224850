/*
 * Collects one text value from the user for a cell operation, in a small fixed-size dialog. The
 * caller sets mode and value before showing it. On Load the form chooses its title and prompt from
 * mode and prefills the box with value. OK copies the box text into value and closes with
 * DialogResult.OK. Cancel or Esc closes with Cancel and leaves value as the caller set it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuavaRex
{
    // Asks for the value that dataGridView1_KeyPress multiplies the selected cells by (mode "*") or sets them to (mode "=").
    public class Form3 : Form
    {
        /// <summary>
        /// Any mode other than "*" gets the "Set" wording in Form3_Load.
        /// </summary>
        public string mode = "=";
        /// <summary>
        /// Read at Load to prefill the box and overwritten only by OK, so after Cancel it still
        /// holds the caller's value.
        /// </summary>
        public string value = "";

        private Label l_Prompt;
        private TextBox tb_Value;
        private Button b_OK;
        private Button b_Cancel;

        public Form3()
        {
            this.l_Prompt = new Label();
            this.tb_Value = new TextBox();
            this.b_OK = new Button();
            this.b_Cancel = new Button();

            this.l_Prompt.Location = new Point(12, 12);
            this.l_Prompt.Size = new Size(260, 20);
            this.tb_Value.Location = new Point(12, 36);
            this.tb_Value.Size = new Size(260, 20);
            this.b_OK.Location = new Point(116, 66);
            this.b_OK.Size = new Size(75, 24);
            this.b_OK.Text = "OK";
            this.b_OK.Click += new EventHandler(this.b_OK_Click);
            this.b_Cancel.Location = new Point(197, 66);
            this.b_Cancel.Size = new Size(75, 24);
            this.b_Cancel.Text = "Cancel";
            // A button's DialogResult closes a modal form on its own; OK instead has a handler so
            // it can copy the text before closing.
            this.b_Cancel.DialogResult = DialogResult.Cancel;

            this.ClientSize = new Size(284, 100);
            this.Controls.Add(this.l_Prompt);
            this.Controls.Add(this.tb_Value);
            this.Controls.Add(this.b_OK);
            this.Controls.Add(this.b_Cancel);
            // Enter clicks b_OK and Esc clicks b_Cancel.
            this.AcceptButton = this.b_OK;
            this.CancelButton = this.b_Cancel;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Load += new EventHandler(this.Form3_Load);
        }

        /// <summary>
        /// Runs at Load, not in the constructor, so mode and value set after construction are seen.
        /// </summary>
        private void Form3_Load(object sender, EventArgs e)
        {
            if (mode.Equals("*"))
            {
                this.Text = "Multiply cells";
                this.l_Prompt.Text = "Multiply the selected cells by:";
            }
            else
            {
                this.Text = "Set cells";
                this.l_Prompt.Text = "Set the selected cells to:";
            }
            this.tb_Value.Text = value;
        }

        private void b_OK_Click(object sender, EventArgs e)
        {
            value = this.tb_Value.Text;
            // Setting DialogResult on a modal form closes it, and ShowDialog returns OK.
            this.DialogResult = DialogResult.OK;
        }
    }
}
