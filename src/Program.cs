using System;
using System.Windows.Forms;

namespace Windows7Shortcuts
{
    public static class Program
    {
        /// <summary>
        /// Runs the main form until it is closed; the hotkeys live as long as that form.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
