/*
 * Loads the settings and the history, then runs the main window until it closes.
 */
using System;
using System.Windows.Forms;

namespace Internettest
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Instellingen.Laden();
            Geschiedenis.Laden();
            Application.EnableVisualStyles();
            Application.Run(new HoofdVenster());
        }
    }
}
