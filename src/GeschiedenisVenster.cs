/*
 * Shows the saved results in a list with date, download, upload and ping. Buttons and keys let the
 * user view, copy or delete the selected result, or clear the whole history. Each row carries its
 * Uitkomst in Tag, so every action works from the selected row. Deleting and clearing change
 * Geschiedenis.Lijst, save it, play a sound and update the rows. Spoken feedback through Spraak
 * tells the user the outcome, including when there is nothing to act on.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Internettest
{
    sealed class GeschiedenisVenster : Form
    {
        readonly ListView lijst;

        public GeschiedenisVenster()
        {
            Text = Teksten.Kaal(Teksten.T("HistTitle"));
            Font = new Font("Segoe UI", 12F);
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 520);
            MinimizeBox = false;
            ShowInTaskbar = false;
            KeyPreview = true;

            lijst = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                Dock = DockStyle.Fill,
                AccessibleName = Teksten.Kaal(Teksten.T("HistTitle")),
                TabIndex = 0
            };
            // The columns match the subitems that Vul adds, in the same order: date, download,
            // upload, ping.
            lijst.Columns.Add(Teksten.T("ColDate"), 260);
            lijst.Columns.Add(Teksten.T("ColDown"), 200);
            lijst.Columns.Add(Teksten.T("ColUp"), 200);
            lijst.Columns.Add(Teksten.T("ColPing"), 200);
            // Enter of dubbelklik: de gekozen rij bekijken.
            lijst.ItemActivate += delegate(object s, EventArgs e) { Bekijk(); };

            var knoppen = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                Padding = new Padding(6),
                TabIndex = 1
            };
            knoppen.Controls.Add(Knop("BtnShow", Bekijk));
            knoppen.Controls.Add(Knop("BtnCopyItem", Kopieer));
            knoppen.Controls.Add(Knop("BtnDelete", Verwijder));
            knoppen.Controls.Add(Knop("BtnClearAll", WisAlles));
            // Close fits Action directly; as CancelButton it also closes the window on Escape.
            Button sluiten = Knop("BtnClose", Close);
            knoppen.Controls.Add(sluiten);
            CancelButton = sluiten;

            // The fill list is added before the bottom panel, so docking gives the panel its strip
            // first and the list takes the rest.
            Controls.Add(lijst);
            Controls.Add(knoppen);

            // Rows are filled once here; later changes refill or patch them directly.
            Vul();

            // When the window is shown, focus goes to the list, and an empty history is announced
            // at once.
            Shown += delegate(object s, EventArgs e)
            {
                lijst.Focus();
                if (Geschiedenis.Lijst.Count == 0)
                {
                    Spraak.Zeg(Teksten.T("HistEmpty"));
                }
            };
        }

        Button Knop(string sleutel, Action actie)
        {
            var knop = new Button
            {
                Text = Teksten.T(sleutel),
                AutoSize = true,
                Padding = new Padding(10, 4, 10, 4),
                Margin = new Padding(6)
            };
            // Every button runs its action without arguments, the same method the keyboard
            // shortcuts call.
            knop.Click += delegate(object s, EventArgs e) { actie(); };
            return knop;
        }

        // Lijst opnieuw vullen en de bovenste rij kiezen.
        void Vul()
        {
            // BeginUpdate and EndUpdate avoid a redraw for every added row.
            lijst.BeginUpdate();
            lijst.Items.Clear();
            foreach (Uitkomst u in Geschiedenis.Lijst)
            {
                // Tag links the row to the very object in Geschiedenis.Lijst, which Verwijder
                // needs in order to remove it by reference.
                var rij = new ListViewItem(Uitleg.Datum(u)) { Tag = u };
                rij.SubItems.Add(Uitleg.Getal(u.Download));
                rij.SubItems.Add(Uitleg.Getal(u.Upload));
                rij.SubItems.Add(Uitleg.Ms(u.Ping));
                lijst.Items.Add(rij);
            }
            lijst.EndUpdate();
            // Selecting and focusing row 0 puts keyboard users on the newest result.
            if (lijst.Items.Count > 0)
            {
                lijst.Items[0].Selected = true;
                lijst.Items[0].Focused = true;
            }
        }

        Uitkomst Gekozen
        {
            // Gives null when nothing is selected; with MultiSelect off there is at most one
            // selected row.
            get { return lijst.SelectedItems.Count > 0 ? lijst.SelectedItems[0].Tag as Uitkomst : null; }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Delete en Control+C werken alleen op de lijst, niet wereldwijd.
            if (lijst.Focused)
            {
                // Returning true marks the key as handled, so it goes no further.
                if (keyData == Keys.Delete)
                {
                    Verwijder();
                    return true;
                }
                if (keyData == (Keys.Control | Keys.C))
                {
                    Kopieer();
                    return true;
                }
            }

            // Every other key, and Delete or Control+C while focus is elsewhere, takes the normal
            // route.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        void Bekijk()
        {
            // Bekijk, Kopieer and Verwijder all start by announcing an empty history when no row
            // is selected.
            Uitkomst u = Gekozen;
            if (u == null)
            {
                Spraak.Zeg(Teksten.T("HistEmpty"));
                return;
            }
            Melding.Tekst(this, Teksten.T("LblResult"), Uitleg.Volledig(u));
        }

        void Kopieer()
        {
            Uitkomst u = Gekozen;
            if (u == null)
            {
                Spraak.Zeg(Teksten.T("HistEmpty"));
                return;
            }

            // Success is only announced when Klembord.Zet reports it; on failure Klembord has
            // already spoken its own error.
            if (Klembord.Zet(Uitleg.Volledig(u)))
                Spraak.Zeg(Teksten.T("SayCopied"));
        }

        void Verwijder()
        {
            Uitkomst u = Gekozen;
            if (u == null)
            {
                Spraak.Zeg(Teksten.T("HistEmpty"));
                return;
            }

            // De rij onthouden voor we hem weggooien.
            int waar = lijst.SelectedIndices[0];

            // Rows and list share the same order, so removing u from the list and the row at waar
            // keep the two in step.
            Geschiedenis.Lijst.Remove(u);
            Geschiedenis.Bewaar();
            Geluidjes.Speel(Geluid.Weg);

            lijst.Items.RemoveAt(waar);
            if (lijst.Items.Count > 0)
            {
                // After removing index 4 of 5 rows, 4 remain and selection moves to index 3; after
                // removing index 1 the next row, now at index 1, is chosen.
                waar = Math.Min(waar, lijst.Items.Count - 1);
                lijst.Items[waar].Selected = true;
                lijst.Items[waar].Focused = true;
                Spraak.Zeg(Teksten.T("SayDeleted"));
            }
            else
            {
                Spraak.Zeg(Teksten.T("SayDeleted") + " " + Teksten.T("HistEmpty"));
            }
            lijst.Focus();
        }

        void WisAlles()
        {
            if (Geschiedenis.Lijst.Count == 0)
            {
                Spraak.Zeg(Teksten.T("HistEmpty"));
                return;
            }

            // Clearing everything needs a confirmation first; declining changes nothing.
            if (!Melding.JaNee(this, Teksten.T("AskClear")))
            {
                return;
            }

            Geschiedenis.Lijst.Clear();
            Geschiedenis.Bewaar();
            Geluidjes.Speel(Geluid.Weg);
            // Vul refills from the now empty list, which leaves no rows and nothing selected.
            Vul();
            Spraak.Zeg(Teksten.T("SayCleared"));
            lijst.Focus();
        }
    }
}
