/*
 * Entry point that allows only one running copy, sets up Windows Forms with a fallback icon, and
 * runs the main form on an STA thread until it closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace MiriTec
{
    static class Program
    {
        // application icon, taken from the executable
        public static Icon AppIcon;

        [STAThread]
        static void Main()
        {
            // only one running copy is allowed
            bool createdNew;
            // The named mutex is requested as initially owned; createdNew comes back false when
            // another copy already holds the name, and the using block keeps it held for the whole
            // message loop.
            using (Mutex singleInstance = new Mutex(true, "MiriTec_V2_SingleInstance", out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show(
                        Lang.T("FENVONIX AntiCheat ruleaza deja (langa ceas).",
                               "FENVONIX AntiCheat is already running (next to the clock)."),
                        "FENVONIX AntiCheat", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                // a bug in an event handler must never kill the background monitor
                Application.ThreadException += delegate { };
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Falls back to the stock shield icon when the executable's own icon cannot be
                // read.
                try { AppIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                catch { AppIcon = SystemIcons.Shield; }

                Application.Run(new MainForm());
            }
        }
    }
}
