// Stand-in for the CAD host program: starts the host, loads the plug-ins given as arguments (as
// NETLOAD does), shows the main window and ends the plug-ins on exit.
using System;
using System.Windows.Forms;

namespace GscadHost
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            var okno = new OknoGlowne();
            okno.Show();
            Host.Start();
            foreach (string a in args) Host.Netload(a);
            Application.Run(okno);
            Host.Zakoncz();
        }
    }
}
