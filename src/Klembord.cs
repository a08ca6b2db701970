using System;
using System.Windows.Forms;

namespace Internettest
{
    static class Klembord
    {
        // Soms houdt een ander programma het klembord even vast; opnieuw proberen.
        public static bool Zet(string tekst)
        {
            // Five tries 100 ms apart, about half a second, before the user is told by speech.
            for (int p = 0; p < 5; p++)
            {
                try
                {
                    // Every line ending becomes \r\n for Windows programs, also where the text
                    // already has \r\n.
                    Clipboard.SetText(tekst.Replace("\r\n", "\n").Replace("\n", "\r\n"));
                    return true;
                }
                catch (Exception)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }

            Spraak.Zeg(Teksten.T("ErrClipboard"));
            return false;
        }
    }
}
