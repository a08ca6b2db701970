using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Automation;

namespace Internettest
{
    // Meldingen in een venster, met de naam van het programma als titel.
    static class Melding
    {
        public static void Fout(IWin32Window eigenaar, string tekst)
        {
            MessageBox.Show(eigenaar, tekst, Teksten.T("AppName"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void Info(IWin32Window eigenaar, string tekst)
        {
            MessageBox.Show(eigenaar, tekst, Teksten.T("AppName"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static bool JaNee(IWin32Window eigenaar, string tekst)
        {
            return MessageBox.Show(eigenaar, tekst, Teksten.T("AppName"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>
        /// A long text in a read-only box that has the focus, so a screen reader reads it line by
        /// line; Close or Esc ends it.
        /// </summary>
        public static void Tekst(IWin32Window eigenaar, string titel, string tekst)
        {
            using (var dlg = new Form())
            {
                dlg.Text = Teksten.Kaal(titel);
                dlg.Font = new Font("Segoe UI", 12F);
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.ClientSize = new Size(760, 520);
                dlg.MinimizeBox = false;
                dlg.ShowInTaskbar = false;

                var vak = new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    WordWrap = true,
                    ScrollBars = ScrollBars.Vertical,
                    Dock = DockStyle.Fill,
                    BackColor = SystemColors.Window,
                    AccessibleName = Teksten.Kaal(titel),
                    Text = tekst.Replace("\r\n", "\n").Replace("\n", "\r\n"),
                    TabIndex = 0
                };
                var sluiten = new Button { Text = Teksten.T("BtnClose"), AutoSize = true, Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel, TabIndex = 1 };

                dlg.Controls.Add(vak);
                dlg.Controls.Add(sluiten);
                dlg.CancelButton = sluiten;
                // Cursor bovenaan, niets geselecteerd.
                dlg.Shown += delegate(object s, EventArgs e) { vak.Focus(); vak.Select(0, 0); };
                dlg.ShowDialog(eigenaar);
            }
        }
    }

    // Zeggen: in de statusregel en via de schermlezer.
    static class Spraak
    {
        public static Control Venster;
        public static Action<string> Status;

        public static void Zeg(string tekst)
        {
            Action<string> status = Status;
            if (status != null)
                status(tekst);
            try
            {
                Meld(tekst);
            }
            catch (Exception ex)
            {
                Logboek.Fout("Spraak", ex);
            }
        }

        /// <summary>
        /// Kept apart, so that where the runtime lacks the notification call (Mono) the error
        /// arises in Zeg's try.
        /// </summary>
        static void Meld(string tekst)
        {
            Control venster = Venster;
            if (venster != null && venster.IsHandleCreated)
                venster.AccessibilityObject.RaiseAutomationNotification(AutomationNotificationKind.Other, AutomationNotificationProcessing.ImportantMostRecent, tekst);
        }
    }
}
