/*
 * Starts the Windows Forms message loop with a Live_Tuner window.
 */
using System;
using System.Windows.Forms;

namespace QuavaRex
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Live_Tuner());
        }
    }
}
