/*
 * Stand-in for the game launcher TalraRixApp.exe (not in this repository): the bootstrap installs
 * and starts it; it only opens a window that says what it is.
 */
using System;
using System.Windows.Forms;

namespace StandIn
{
    internal static class LauncherApp
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Form window = new Form { Text = "TalraRixApp (stand-in)", ClientSize = new System.Drawing.Size(420, 120), StartPosition = FormStartPosition.CenterScreen };
            window.Controls.Add(new Label { Text = "Stand-in for the game launcher TalraRixApp.exe, started by the bootstrap.", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter });
            Application.Run(window);
        }
    }
}
