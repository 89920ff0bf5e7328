/*
 * Enables visual styles, then runs MainForm on an STA thread until it closes.
 */
using System;
using System.Windows.Forms;

namespace Topaz_Flasher
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
