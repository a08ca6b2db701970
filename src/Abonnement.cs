/*
 * Keeps the subscribed speed as a number in the settings and offers a modal dialog to change it.
 * The getter reads the "Abonnement" key straight from Instellingen.Alles. It turns any text,
 * yes/no value, null or negative number into 0. Vraag fills a text box with the current value and,
 * after OK, parses the input. Empty input clears the value, and anything outside 0 to 100000 is
 * refused. The value is then rounded and stored through Instellingen.Zet, which also writes the
 * settings file, and a confirmation is shown.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Internettest
{
    // Wat je bij je provider betaalt, als verwachte doorvoer.
    static class Abonnement
    {
        // Nul (of onzin) betekent: onbekend.
        public static double Snelheid
        {
            get
            {
                object v;
                if (Instellingen.Alles.TryGetValue("Abonnement", out v))
                {
                    // Getallen.Lees already gives 0 for non-numbers, and Math.Max clamps a
                    // negative value that was edited into the file by hand, so -5 reads as 0.
                    return Math.Max(0, Getallen.Lees(v));
                }

                return 0;
            }
        }

        public static void Vraag(IWin32Window eigenaar)
        {
            using (var dlg = new Form())
            {
                dlg.Text = Teksten.T("SubTitle");
                dlg.Font = new Font("Segoe UI", 12F);
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.MinimizeBox = false;
                dlg.MaximizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.AutoSize = true;
                dlg.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                dlg.Padding = new Padding(16);

                // TopDown without wrapping keeps every control in one column, and because the form
                // is AutoSize with GrowAndShrink, the dialog takes the size of that column.
                var paneel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };

                var uitleg = new Label
                {
                    Text = Teksten.T("SubExplain"),
                    AutoSize = true,
                    MaximumSize = new Size(560, 0),
                    Margin = new Padding(0, 0, 0, 12),
                    TabIndex = 0
                };

                var naam = new Label { Text = Teksten.T("SubLabel"), AutoSize = true, TabIndex = 1 };

                double huidig = Snelheid;
                // A stored value is shown as a whole number in invariant culture, so 50 appears as
                // "50"; 0 leaves the box empty instead of showing a zero.
                var vak = new TextBox
                {
                    Width = 200,
                    Text = huidig > 0 ? huidig.ToString("0", CultureInfo.InvariantCulture) : string.Empty,
                    AccessibleName = Teksten.Kaal(Teksten.T("SubLabel")),
                    AccessibleDescription = Teksten.T("SubExplain"),
                    TabIndex = 2
                };

                var knoppen = new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.LeftToRight,
                    AutoSize = true,
                    Margin = new Padding(0, 12, 0, 0),
                    TabIndex = 3
                };

                var ok = new Button { Text = Teksten.T("SubOk"), AutoSize = true, DialogResult = DialogResult.OK, TabIndex = 0 };
                var afsluiten = new Button { Text = Teksten.T("SubCancel"), AutoSize = true, DialogResult = DialogResult.Cancel, TabIndex = 1 };
                knoppen.Controls.AddRange(new Control[] { ok, afsluiten });

                paneel.Controls.AddRange(new Control[] { uitleg, naam, vak, knoppen });
                dlg.Controls.Add(paneel);

                dlg.AcceptButton = ok;
                dlg.CancelButton = afsluiten;

                // Focus and selection are set once the dialog is visible, so the user starts in
                // the box and typing replaces the old value.
                dlg.Shown += delegate(object s, EventArgs e) { vak.Focus(); vak.SelectAll(); };

                if (dlg.ShowDialog(eigenaar) != DialogResult.OK)
                {
                    return;
                }

                // Replacing a comma by a dot lets "50,5" and "50.5" parse alike under the
                // invariant culture.
                string tekst = vak.Text.Trim().Replace(',', '.');
                double waarde = 0;
                // Empty input skips parsing and keeps waarde at 0, which is stored and reported as
                // cleared; otherwise the number must parse and lie between 0 and 100000 inclusive.
                if (tekst.Length > 0 &&
                    (!double.TryParse(tekst, NumberStyles.Float, CultureInfo.InvariantCulture, out waarde) || waarde < 0 || waarde > 100000))
                {
                    // On bad input nothing is stored, and the earlier value stays as it was.
                    Melding.Fout(eigenaar, Teksten.T("SubWrong"));
                    return;
                }

                // Stored rounded to whole units, e.g. 50.6 becomes 51, and the confirmation
                // below shows the stored 51.
                waarde = Math.Round(waarde);
                Instellingen.Zet("Abonnement", waarde);

                // A value that rounds to 0 reports as cleared, e.g. 0.4 and also 0.5, since
                // Math.Round rounds halves to even.
                Melding.Info(eigenaar, waarde > 0 ? Teksten.T("SubSaved", Uitleg.Getal(waarde)) : Teksten.T("SubCleared"));
            }
        }
    }
}
