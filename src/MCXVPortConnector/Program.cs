/*
 * Runs frmMain as the main window; every form shares the one bridge object mcx.
 */
using System;
using System.Windows.Forms;

namespace MCXVPortConnector
{
    static class Program
    {
        public static MCXVCOMAccess mcx = new MCXVCOMAccess();

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new frmMain());
        }
    }
}
