/*
 * Provides the shared base for the window tests. Every test starts with saved settings that hold
 * only the English language, and with an empty saved history. A test can open the main window,
 * start the local test server, click menu items or buttons by their text, wait while pumping
 * messages, and answer modal dialogs ahead of time. Tests run one at a time, because they share
 * static state such as Instellingen, Geschiedenis and Spraak.Status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Internettest.Tests
{
    // Elke test begint met lege instellingen en geschiedenis, in het Engels.
    public abstract class Basis : IDisposable
    {
        private protected HoofdVenster venster;
        /// <summary>
        /// Every text passed to Spraak.Status after Open, in order.
        /// </summary>
        protected readonly List<string> gezegd = new List<string>();
        Process server;

        protected Basis()
        {
            // Replacing Alles and then saving leaves the settings file holding nothing but Taal,
            // so no earlier test's choices carry over.
            Instellingen.Alles = new Dictionary<string, object> { { "Taal", "en" } };
            Instellingen.Bewaar();
            Geschiedenis.Lijst.Clear();
            Geschiedenis.Bewaar();
        }

        public void Dispose()
        {
            if (venster != null)
                venster.Dispose();
            if (server != null)
            {
                // Kills the server process, because the test server only stops when it is killed.
                server.Kill();
                server.Dispose();
            }
        }

        protected static string T(string sleutel, params object[] args)
        {
            return Teksten.T(sleutel, args);
        }

        // Het hoofdvenster zoals Program.Main het start, met wat het zegt in 'gezegd'.
        protected void Open()
        {
            venster = new HoofdVenster();
            Action<string> status = Spraak.Status;
            // Records each text and then passes it on to the handler that was already set.
            Spraak.Status = t => { gezegd.Add(t); status(t); };
            venster.Show();
            // Lets the new window handle its pending messages before the test continues.
            Application.DoEvents();
        }

        // De testserver uit stubs/, gestart zoals de README het zegt.
        protected void Server(string opties)
        {
            int poort = VrijePoort();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Testserver.exe");
            server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + poort + " " + opties) { UseShellExecute = false, RedirectStandardOutput = true });
            // Waits for the server's first output line, which it writes after it starts listening,
            // so the first request does not race its start.
            server.StandardOutput.ReadLine();
            Instellingen.Zet("Server", "http://127.0.0.1:" + poort);
        }

        protected static int VrijePoort()
        {
            // Port 0 makes the system pick a free port. The listener is then stopped so the server
            // or the test can use that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int poort = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return poort;
        }

        private protected static Uitkomst Voorbeeld(double download)
        {
            return new Uitkomst { Tijd = new DateTime(2026, 12, 1, 20, 30, 0), Download = download, Upload = 10, Ping = 12, Jitter = 2, Server = "AMS", Aanbieder = "Net" };
        }

        protected void Klik(string sleutel)
        {
            // Searches menu items at every depth by their exact text, access-key marks included.
            // If no item matches, it clicks a button whose text matches with the marks ignored.
            ToolStripMenuItem item = Items(venster.MainMenuStrip.Items).FirstOrDefault(i => i.Text == T(sleutel));
            if (item != null)
                item.PerformClick();
            else
                Knop(venster, T(sleutel));
            Application.DoEvents();
        }

        static IEnumerable<ToolStripMenuItem> Items(ToolStripItemCollection items)
        {
            foreach (ToolStripMenuItem i in items.OfType<ToolStripMenuItem>())
            {
                yield return i;
                foreach (ToolStripMenuItem j in Items(i.DropDownItems))
                    yield return j;
            }
        }

        /// <summary>
        /// Goes depth first through all nested controls, so buttons inside panels are found too.
        /// </summary>
        protected static IEnumerable<T> Alle<T>(Control c) where T : Control
        {
            foreach (Control k in c.Controls)
            {
                if (k is T)
                    yield return (T)k;
                foreach (T d in Alle<T>(k))
                    yield return d;
            }
        }

        protected static void Knop(Control c, string tekst)
        {
            // First throws if no button matches.
            Alle<Button>(c).First(b => Teksten.Kaal(b.Text) == Teksten.Kaal(tekst)).PerformClick();
        }

        protected static bool Wacht(Func<bool> klaar, double seconden)
        {
            // Pumps messages every 20 ms until the condition holds or the time runs out. It
            // returns the final check, so a late success still counts.
            DateTime tot = DateTime.Now.AddSeconds(seconden);
            while (!klaar() && DateTime.Now < tot)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return klaar();
        }

        /// <summary>Answers the modal windows that open one after another, each with the next step.</summary>
        protected static void Dialogen(params Action<Form>[] stappen)
        {
            // This must be called before the click that opens the first dialog, because ShowDialog
            // blocks the test. The timer's ticks are then handled by the modal dialog's own
            // message loop.
            var rij = new Queue<Action<Form>>(stappen);
            var gehad = new HashSet<Form>();
            var klok = new System.Windows.Forms.Timer { Interval = 50 };
            klok.Tick += delegate
            {
                // gehad keeps a dialog that is still closing from being answered twice.
                Form dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible && !gehad.Contains(f));
                if (dlg == null)
                    return;
                gehad.Add(dlg);
                // The timer stops before the last step runs, so it does not touch any dialogs
                // opened later in the test.
                if (rij.Count == 1)
                    klok.Stop();
                rij.Dequeue()(dlg);
            };
            klok.Start();
        }

        // Mono's berichtvenster houdt zijn tekst in een eigen veld.
        protected static Action<Form> Bericht(List<string> teksten, string knop = "OK")
        {
            return f =>
            {
                // The message box keeps its text in the private field msgbox_text, read here
                // through reflection before the named button is pressed.
                teksten.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                Knop(f, knop);
            };
        }
    }
}
