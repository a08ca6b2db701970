/*
 * Runs an internet measurement on a background thread and reports on it through a progress bar, a
 * phase label, sounds and speech, then shows the result. Start creates a Meting, hooks its
 * progress callback and starts a thread that calls Meet; progress and the final outcome come back
 * through BeginInvoke into Voortgang and Klaar. The meting field is both the "running" flag and an
 * identity token: callbacks whose Meting is not the current one are ignored. The last result,
 * laatste, feeds reading aloud, copying and saving, and the constructor fills it from the first
 * history entry.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Internettest
{
    /// <summary>Het hoofdvenster: een knop die alles doet, een voortgang die klinkt, en de uitkomst.</summary>
    internal sealed class HoofdVenster : Form
    {
        private readonly Button startKnop;
        private readonly ProgressBar voortgang;
        private readonly Label fase;
        private readonly TextBox uitkomstVak;
        private readonly ToolStripStatusLabel status;
        private readonly ToolStripMenuItem miStart, miStop, miGeluid, miTussendoor;

        /// <summary>
        /// Non-null exactly while a measurement runs: set in Start, cleared in Klaar or
        /// OnFormClosing.
        /// </summary>
        private Meting meting;
        /// <summary>
        /// Result used by read, copy and save; stays null until a measurement succeeds or history
        /// has an entry.
        /// </summary>
        private Uitkomst laatste;
        /// <summary>
        /// Phase seen in the previous progress call, used to detect a phase change.
        /// </summary>
        private Fase vorigeFase;
        /// <summary>
        /// Time of the last spoken update; interim values are spoken at most once per 3 seconds
        /// after it.
        /// </summary>
        private DateTime laatstVoorgelezen;

        public HoofdVenster()
        {
            Text = Teksten.T("AppName");
            Font = new Font("Segoe UI", 12);
            ClientSize = new Size(900, 640);
            MinimumSize = new Size(600, 480);
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;

            // Menu's
            MenuStrip menu = new MenuStrip { AccessibleName = Teksten.T("LblMenu") };

            var bestand = new ToolStripMenuItem(Teksten.T("MenuFile"));
            // Start and Stop are kept in fields so Start and Klaar can enable and disable them in
            // turn.
            miStart = Item(bestand, "MiStart", Keys.F5, Start);
            miStop = Item(bestand, "MiStop", Keys.None, Stop);
            // Only the displayed text; Esc itself is handled in ProcessCmdKey because no shortcut
            // key is set here.
            miStop.ShortcutKeyDisplayString = "Esc";
            miStop.Enabled = false;
            bestand.DropDownItems.Add(new ToolStripSeparator());
            Item(bestand, "MiSay", Keys.Control | Keys.R, Voorlezen);
            Item(bestand, "MiCopy", Keys.Control | Keys.Shift | Keys.C, Kopieer);
            Item(bestand, "MiSave", Keys.Control | Keys.S, Opslaan);
            bestand.DropDownItems.Add(new ToolStripSeparator());
            Item(bestand, "MiExit", Keys.None, Close).ShortcutKeyDisplayString = "Alt+F4";

            var historie = new ToolStripMenuItem(Teksten.T("MenuHistory"));
            Item(historie, "MiHistoryShow", Keys.Control | Keys.H, ToonGeschiedenis);

            var inst = new ToolStripMenuItem(Teksten.T("MenuSettings"));
            // The lambda reads miGeluid when clicked, after this assignment, so the field is
            // filled by then; the check state starts from the stored setting, default on.
            miGeluid = Item(inst, "MiSounds", Keys.None, () => Wissel("Geluidjes", miGeluid));
            miGeluid.Checked = Instellingen.JaNee("Geluidjes", true);
            miTussendoor = Item(inst, "MiInterim", Keys.None, () => Wissel("Tussendoor", miTussendoor));
            miTussendoor.Checked = Instellingen.JaNee("Tussendoor", true);
            Item(inst, "MiSubscription", Keys.None, () => Abonnement.Vraag(this));

            var taal = new ToolStripMenuItem(Teksten.T("MiLanguage"));
            // Checks the item of the current language; picking the other one restarts the
            // application.
            Item(taal, "MiDutch", Keys.None, () => KiesTaal("nl")).Checked = Teksten.Taal == "nl";
            Item(taal, "MiEnglish", Keys.None, () => KiesTaal("en")).Checked = Teksten.Taal == "en";
            inst.DropDownItems.Add(taal);

            var hulp = new ToolStripMenuItem(Teksten.T("MenuHelp"));
            Item(hulp, "MiManual", Keys.F1, () => Melding.Tekst(this, Teksten.T("MiManual"), Teksten.InTaal("handleiding")));
            Item(hulp, "MiShortcuts", Keys.None, () => Melding.Tekst(this, Teksten.T("MiShortcuts"), Teksten.T("ShortcutList")));
            Item(hulp, "MiChanges", Keys.None, () => Melding.Tekst(this, Teksten.T("MiChanges"), Teksten.Resource("wijzigingen.txt")));
            Item(hulp, "MiAbout", Keys.None, () => Melding.Info(this, Teksten.T("AboutText", Versie.Tekst)));

            menu.Items.AddRange(new ToolStripItem[] { bestand, historie, inst, hulp });
            MainMenuStrip = menu;

            // Hoofdblok
            TableLayoutPanel blok = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(16)
            };
            // The first three rows size to their content and the last takes all remaining height,
            // so the result box grows with the window.
            blok.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            blok.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            blok.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            blok.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            FlowLayoutPanel rij = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, TabIndex = 0 };
            startKnop = new Button
            {
                Text = Teksten.T("BtnStart"),
                AutoSize = true,
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                Padding = new Padding(24, 10, 24, 10),
                Margin = new Padding(0, 0, 12, 0),
                TabIndex = 0,
                AccessibleDescription = Teksten.T("DescStart")
            };
            // One button toggles: it starts when nothing runs and stops otherwise; Start and Klaar
            // swap its text.
            startKnop.Click += (s, e) => { if (meting == null) Start(); else Stop(); };
            Button kopieerKnop = Knop("BtnCopy", Kopieer, 1);
            Button historieKnop = Knop("BtnHistory", ToonGeschiedenis, 2);
            rij.Controls.AddRange(new Control[] { startKnop, kopieerKnop, historieKnop });

            // Stays empty until the first progress call names a phase.
            fase = new Label { AutoSize = true, Text = "", Margin = new Padding(0, 16, 0, 4), TabIndex = 1 };

            voortgang = new ProgressBar
            {
                Dock = DockStyle.Fill,
                Height = 28,
                Minimum = 0,
                Maximum = 100,
                TabIndex = 2,
                TabStop = false,
                AccessibleName = Teksten.T("LblProgress")
            };

            Label uitkomstLabel = new Label { Text = Teksten.T("LblResultField"), AutoSize = true, Margin = new Padding(0, 16, 0, 4) };
            // Read-only but still in the tab order, so the result can be reached and read with the
            // keyboard.
            uitkomstVak = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                WordWrap = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                AccessibleName = Teksten.Kaal(Teksten.T("LblResult")),
                TabIndex = 3,
                BackColor = SystemColors.Window,
                Text = Teksten.T("ResultEmpty")
            };
            TableLayoutPanel uitkomstBlok = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                TabIndex = 3
            };
            uitkomstBlok.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            uitkomstBlok.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            uitkomstBlok.Controls.Add(uitkomstLabel, 0, 0);
            uitkomstBlok.Controls.Add(uitkomstVak, 0, 1);

            blok.Controls.Add(rij, 0, 0);
            blok.Controls.Add(fase, 0, 1);
            blok.Controls.Add(voortgang, 0, 2);
            blok.Controls.Add(uitkomstBlok, 0, 3);

            // Statusregel
            StatusStrip balk = new StatusStrip { AccessibleName = Teksten.T("LblStatus") };
            // Spring lets the label take the whole width of the status strip.
            status = new ToolStripStatusLabel(Teksten.T("StatusReady")) { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            balk.Items.Add(status);

            // WinForms docks controls from the end of the collection backwards, so the menu (top)
            // and status strip (bottom) are placed first and the Fill block gets the space between
            // them.
            Controls.Add(blok);
            Controls.Add(balk);
            Controls.Add(menu);

            // Het venster is nu gemaakt: hier koppelen we de spraak aan het venster en de statusregel.
            Spraak.Venster = this;
            // Status text can arrive from another thread, so it is posted to the window thread,
            // and dropped before the handle exists or after disposal.
            Spraak.Status = t => { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => status.Text = t)); };

            // Bij het tonen krijgt de startknop de focus.
            Shown += (s, e) => { startKnop.Focus(); };

            // De vorige uitkomst tonen we meteen.
            if (Geschiedenis.Lijst.Count > 0)
            {
                laatste = Geschiedenis.Lijst[0];
                // A multiline TextBox only breaks lines on CRLF, so bare LF is converted.
                uitkomstVak.Text = Teksten.T("LblLast") + "\r\n" + Uitleg.Volledig(laatste).Replace("\n", "\r\n");
            }
        }

        /// <summary>
        /// Creates a menu item with translated text, sets the shortcut only when one is given,
        /// forwards clicks to the action and returns the item so callers can set Checked or a
        /// display string.
        /// </summary>
        private ToolStripMenuItem Item(ToolStripMenuItem menu, string sleutel, Keys toets, Action actie)
        {
            var item = new ToolStripMenuItem(Teksten.T(sleutel));
            if (toets != Keys.None)
                item.ShortcutKeys = toets;
            item.Click += (s, e) => actie();
            menu.DropDownItems.Add(item);
            return item;
        }

        /// <summary>
        /// Same pattern as Item for the buttons in the top row; tab gives their tab order.
        /// </summary>
        private static Button Knop(string sleutel, Action actie, int tab)
        {
            Button knop = new Button
            {
                Text = Teksten.T(sleutel),
                AutoSize = true,
                Padding = new Padding(14, 8, 14, 8),
                Margin = new Padding(0, 0, 12, 0),
                TabIndex = tab
            };
            knop.Click += (s, e) => actie();
            return knop;
        }

        /// <summary>
        /// Runs before the focused control sees the key; Esc is consumed only while a measurement
        /// runs and otherwise passes on as usual.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Esc stopt een lopende meting.
            if (keyData == Keys.Escape && meting != null)
            {
                Stop();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void Start()
        {
            // A second start while one runs is ignored.
            if (meting != null)
                return;

            meting = new Meting();
            // The lambdas capture this local, not the field, so their calls still name this
            // measurement after meting is cleared or replaced.
            Meting deze = meting;
            // De voortgang komt uit de meetdraad en wordt op de draad van het venster afgehandeld.
            deze.Voortgang = (f, deel, waarde) =>
            { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => Voortgang(deze, f, deel, waarde))); };
            // Resets the remembered phase so the first progress call is treated as a phase change.
            vorigeFase = (Fase)(-1);
            // Starting the clock here means the first interim value is spoken no sooner than 3
            // seconds after the start.
            laatstVoorgelezen = DateTime.Now;
            voortgang.Value = 0;
            fase.Text = "";

            startKnop.Text = Teksten.T("BtnStop");
            miStart.Enabled = false;
            miStop.Enabled = true;

            Geluidjes.Speel(Geluid.Start);
            Spraak.Zeg(Teksten.T("SayStart"));
            Logboek.Info("Meting", "Begin");

            // A background thread does not keep the process alive after the window closes;
            // exceptions from Meet are caught and passed to Klaar instead of ending the process.
            new Thread(
                () =>
                {
                    Uitkomst resultaat = null;
                    Exception fout = null;
                    try
                    {
                        resultaat = deze.Meet();
                    }
                    catch (Exception e)
                    {
                        fout = e;
                    }
                    if (IsHandleCreated && !IsDisposed)
                    {
                        try
                        {
                            // The window can close between the check and this call, in which case
                            // BeginInvoke throws and the result is dropped.
                            BeginInvoke(new Action(() => Klaar(deze, resultaat, fout)));
                        }
                        catch (InvalidOperationException)
                        {
                            // Het venster is tussendoor gesloten; het resultaat is daarmee vervallen.
                        }
                    }
                })
            { IsBackground = true, Name = "Meting" }.Start();
        }

        /// <summary>
        /// Only signals the measurement; the thread finishes by itself and Klaar then restores the
        /// buttons.
        /// </summary>
        private void Stop()
        {
            if (meting == null)
                return;
            meting.Stop();
        }

        /// <summary>
        /// Maps a phase and its fraction onto 0–100: connect and ping use 0 plus 10 per whole,
        /// download 10 plus 45, upload 55 plus 45. Example: download at deel 0.5 gives 10 + 22.5 =
        /// 32; upload at 1 gives 100. The result is clamped to the bar's range.
        /// </summary>
        private void Voortgang(Meting m, Fase f, double deel, double waarde)
        {
            if (!ReferenceEquals(m, meting))
                return;      // Van een vorige meting.

            double basis;
            switch (f)
            {
                case Fase.Ping: basis = 0; break;
                case Fase.Download: basis = 10; break;
                case Fase.Upload: basis = 55; break;
                default: basis = 0; break;      // Verbinden
            }
            double span = (f == Fase.Download || f == Fase.Upload) ? 45 : 10;
            voortgang.Value = Math.Max(0, Math.Min(100, (int)(basis + deel * span)));

            // On a new phase the label changes, and except for connecting a step sound plays and
            // the phase is spoken; the speech timer restarts.
            if (f != vorigeFase)
            {
                vorigeFase = f;
                string naam;
                switch (f)
                {
                    case Fase.Verbinden: naam = "SayConnect"; break;
                    case Fase.Ping: naam = "SayPing"; break;
                    case Fase.Download: naam = "SayDownload"; break;
                    default: naam = "SayUpload"; break;
                }
                string tekst = Teksten.T(naam);
                fase.Text = tekst;
                if (f != Fase.Verbinden)
                {
                    Geluidjes.Speel(Geluid.Stap);
                    Spraak.Zeg(tekst);
                }
                laatstVoorgelezen = DateTime.Now;
            }
            else if ((f == Fase.Download || f == Fase.Upload) && waarde > 0)
            {
                string tekst = Teksten.T(f == Fase.Download ? "SayDownload" : "SayUpload") + " " + Teksten.T("SayInterim", Uitleg.Getal(waarde));
                fase.Text = tekst;
                if (Instellingen.JaNee("Tussendoor", true) && (DateTime.Now - laatstVoorgelezen).TotalSeconds >= 3)
                {
                    laatstVoorgelezen = DateTime.Now;
                    Spraak.Zeg(Teksten.T("SayInterim", Uitleg.Getal(waarde)));
                }
            }
        }

        /// <summary>
        /// Ignores results from a measurement that is no longer current, such as one dropped when
        /// the window closed; otherwise resets the controls and handles success, stop or error.
        /// </summary>
        private void Klaar(Meting m, Uitkomst u, Exception fout)
        {
            if (!ReferenceEquals(m, meting))
                return;

            meting = null;
            startKnop.Text = Teksten.T("BtnStart");
            miStart.Enabled = true;
            miStop.Enabled = false;

            if (u != null)
            {
                laatste = u;
                // Only a successful result enters the history and becomes the one for read, copy
                // and save.
                Geschiedenis.Voegtoe(u);
                voortgang.Value = 100;
                fase.Text = Teksten.T("SayDone");
                uitkomstVak.Text = Uitleg.Volledig(u).Replace("\n", "\r\n");
                Geluidjes.Speel(Geluid.Klaar);
                Spraak.Zeg(Teksten.T("SayDone") + "\n" + Uitleg.Kort(u));
                Logboek.Info("Meting", "Klaar");
                return;
            }

            voortgang.Value = 0;
            // A user stop, or a cancellation exception, ends quietly with no error dialog.
            if (m.Gestopt || fout is OperationCanceledException)
            {
                fase.Text = Teksten.T("SayStopped");
                Geluidjes.Speel(Geluid.Stop);
                Spraak.Zeg(Teksten.T("SayStopped"));
                Logboek.Info("Meting", "Gestopt");
                return;
            }

            // Any other outcome, including a null result without exception, is logged and shown as
            // an error.
            Logboek.Fout("Meting", fout);
            fase.Text = "";
            Geluidjes.Speel(Geluid.Fout);
            Melding.Fout(this, Foutmelding(fout));
        }

        /// <summary>
        /// TeDrukFout messages are shown as they are; web errors with a status listed below mean no
        /// connection; anything else gets the generic text with the exception message, or an empty
        /// one when fout is null.
        /// </summary>
        private static string Foutmelding(Exception fout)
        {
            if (fout is TeDrukFout)
                return fout.Message;
            WebException web = fout as WebException;
            if (web != null)
            {
                if (web.Status == WebExceptionStatus.NameResolutionFailure
                    || web.Status == WebExceptionStatus.ConnectFailure
                    || web.Status == WebExceptionStatus.Timeout
                    || web.Status == WebExceptionStatus.ProxyNameResolutionFailure
                    || web.Status == WebExceptionStatus.SendFailure
                    || web.Status == WebExceptionStatus.ConnectionClosed)
                    return Teksten.T("ErrNoInternet");
            }
            return Teksten.T("ErrTest", fout == null ? "" : fout.Message);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (meting != null)
            {
                // We wachten niet op een draad die op een zwakke verbinding nog even wil afmaken.
                meting.Stop();
                // Clearing the field makes a late Klaar from this measurement return at once.
                meting = null;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Speaks the "no result" message itself, so callers just return when this is false.
        /// </summary>
        private bool HeeftUitkomst()
        {
            if (laatste != null)
                return true;
            Spraak.Zeg(Teksten.T("SayNoResult"));
            return false;
        }

        private void Voorlezen()
        {
            if (HeeftUitkomst())
                Spraak.Zeg(Uitleg.Volledig(laatste));
        }

        private void Kopieer()
        {
            // The confirmation is spoken only when Klembord.Zet reports success.
            if (HeeftUitkomst() && Klembord.Zet(Uitleg.Volledig(laatste)))
                Spraak.Zeg(Teksten.T("SayCopied"));
        }

        private void Opslaan()
        {
            if (!HeeftUitkomst())
                return;
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = Teksten.T("SaveFilter");
                // The time is formatted with hyphens because a colon is not allowed in Windows
                // file names.
                dlg.FileName = Teksten.T("SaveName", laatste.Tijd.ToString("yyyy-MM-dd HH-mm"));
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                try
                {
                    // UTF8Encoding(true) writes a byte order mark; CRLF line ends match the result
                    // box.
                    File.WriteAllText(dlg.FileName, Uitleg.Volledig(laatste).Replace("\n", "\r\n"), new UTF8Encoding(true));
                    Spraak.Zeg(Teksten.T("SaySaved"));
                }
                catch (Exception e)
                {
                    Logboek.Fout("Opslaan", e);
                    // Write errors are logged and shown instead of being thrown.
                    Melding.Fout(this, Teksten.T("ErrSave", e.Message));
                }
            }
        }

        private void ToonGeschiedenis()
        {
            // Modal; the window is disposed once it closes.
            using (GeschiedenisVenster venster = new GeschiedenisVenster())
                venster.ShowDialog(this);
        }

        private static void Wissel(string sleutel, ToolStripMenuItem item)
        {
            // Flips the check mark, stores it under the given key and speaks the new state.
            item.Checked = !item.Checked;
            Instellingen.Zet(sleutel, item.Checked);
            Spraak.Zeg(Teksten.Kaal(item.Text) + ": " + Teksten.T(item.Checked ? "On" : "Off"));
        }

        private void KiesTaal(string taal)
        {
            // Choosing the current language does nothing; otherwise the choice is stored and the
            // application restarts, because every text is set once in the constructor.
            if (taal == Teksten.Taal)
                return;
            Instellingen.Zet("Taal", taal);
            Application.Restart();
        }
    }
}
