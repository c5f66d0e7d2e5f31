/*
 * Runs the scrubber form on an STA thread until that form closes.
 */
using System;
using System.Windows.Forms;

namespace FaxManScrubber
{
    static class Program
    {
        /// <summary>
        /// Application main entry
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // This must come before any window is created, so it stays ahead of Run.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmFaxManScrubber());
        }
    }
}
