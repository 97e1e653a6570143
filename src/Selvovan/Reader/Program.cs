using System;
using System.Windows.Forms;

namespace FensaRix.Selvovan.Reader
{
    /// <summary>
    /// Starts the program: the main window, hidden in the tray when /hidden is on the command
    /// line (as the autostart entry starts it).
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            bool startHidden = Array.Exists(args, arg => arg.Equals("/hidden", StringComparison.OrdinalIgnoreCase));

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(startHidden));
        }
    }
}
