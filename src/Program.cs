/*
 * Runs a ToolboxForm made with "Mocha" as the application's main window.
 */
using System;
using System.Windows.Forms;

namespace WorkgroupSpeedMonitor
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.Run(new ToolboxForm("Mocha"));
        }
    }
}
