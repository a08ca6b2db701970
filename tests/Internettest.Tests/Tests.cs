/*
 * Window tests for the main window, the history window and the file helpers, all built on Basis.
 * They click menus and buttons by their localized text and answer dialogs through Dialogen. They
 * check what was said through Spraak.Status and what ends up in text boxes, the clipboard, files,
 * Geschiedenis and Instellingen. The measuring tests start the local test server paced to 40
 * Mbit/s, with every answer delayed by 30 ms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace Internettest.Tests
{
    public class Hoofdvenster : Basis
    {
        /// <summary>
        /// Text boxes show line breaks as "\r\n", while Uitleg joins its lines with a bare "\n".
        /// </summary>
        static string Crlf(string tekst)
        {
            return tekst.Replace("\n", "\r\n");
        }

        static string Interim(string tekst)
        {
            // An interim message ends with the SayInterim text formatted with an empty argument.
            // Anything else gives null.
            return tekst.EndsWith(T("SayInterim", "")) ? tekst : null;
        }

        [Fact]
        public void StartToontMenusEnDeLaatsteUitkomst()
        {
            Geschiedenis.Voegtoe(Voorbeeld(40));
            // Reloading from disk makes the window show the saved version of the result.
            Geschiedenis.Laden();
            Open();

            Assert.Equal(new[] { T("MenuFile"), T("MenuHistory"), T("MenuSettings"), T("MenuHelp") }, venster.MainMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
            // The single text box shows the LblLast heading above the full earlier result.
            Assert.Equal(T("LblLast") + "\r\n" + Crlf(Uitleg.Volledig(Geschiedenis.Lijst[0])), Alle<TextBox>(venster).Single().Text);
        }

        [Fact]
        public void TestMeetElkeFaseEnBewaartDeUitkomst()
        {
            Server("--mbit 40 --ms 30");
            Open();
            Klik("BtnStart");

            Assert.True(Wacht(() => Geschiedenis.Lijst.Count == 1, 60));
            Uitkomst u = Geschiedenis.Lijst[0];
            // The server paces to 40 Mbit/s; the range leaves room for request overhead and timing
            // slack.
            Assert.InRange(u.Download, 30, 42);
            Assert.InRange(u.Upload, 30, 42);
            // Each answer is delayed by 30 ms, so the ping cannot be much below that. The lower
            // bound of 28 allows for timer slack.
            Assert.InRange(u.Ping, 28, 80);
            // The first three spoken texts are start, ping and download, in that order.
            Assert.Equal(new[] { T("SayStart"), T("SayPing"), T("SayDownload") }, gezegd.Take(3));
            Assert.Contains(T("SayUpload"), gezegd);
            Assert.Contains(gezegd, t => Interim(t) != null);
            // The final announcement is SayDone and the short summary, separated by a bare "\n".
            Assert.Equal(T("SayDone") + "\n" + Uitleg.Kort(u), gezegd.Last());
            Assert.Equal(Crlf(Uitleg.Volledig(u)), Alle<TextBox>(venster).Single().Text);
            Assert.Equal(100, Alle<ProgressBar>(venster).Single().Value);

            Geschiedenis.Laden();
            // After a reload, the download equals the measured value rounded to two decimals,
            // which shows what the saved file keeps.
            Assert.Equal(Math.Round(u.Download, 2), Geschiedenis.Lijst.Single().Download);
        }

        [Fact]
        public void StopBreektEenLopendeTestAf()
        {
            Server("--mbit 40 --ms 30");
            Open();
            Klik("BtnStart");
            Assert.True(Wacht(() => gezegd.Contains(T("SayDownload")), 20));

            Klik("BtnStop");
            // The stop is announced within three seconds, nothing is saved, and the first button
            // reads BtnStart again.
            Assert.True(Wacht(() => gezegd.Contains(T("SayStopped")), 3));
            Assert.Empty(Geschiedenis.Lijst);
            Assert.Equal(T("BtnStart"), Alle<Button>(venster).First().Text);
        }

        [Fact]
        public void FoutenGevenDeMeldingVoorDeGebruiker()
        {
            var meldingen = new List<string>();
            // With --druk every answer is 429, which must give the ErrBusy message.
            Server("--druk");
            Open();
            Dialogen(Bericht(meldingen));
            Klik("BtnStart");
            Assert.True(Wacht(() => meldingen.Count == 1, 20));

            // A freshly freed port has nothing listening on it, so the connection fails and
            // ErrNoInternet is expected.
            Instellingen.Zet("Server", "http://127.0.0.1:" + VrijePoort());
            Dialogen(Bericht(meldingen));
            Klik("BtnStart");
            Assert.True(Wacht(() => meldingen.Count == 2, 20));

            Assert.Equal(new[] { T("ErrBusy"), T("ErrNoInternet") }, meldingen);
            Assert.Empty(Geschiedenis.Lijst);
        }

        [Fact]
        public void VoorlezenZegtDeLaatsteUitkomst()
        {
            Open();
            Klik("MiSay");
            // With an empty history, reading aloud says SayNoResult.
            Assert.Equal(T("SayNoResult"), gezegd.Last());

            Geschiedenis.Voegtoe(Voorbeeld(40));
            // The window is reopened so that it picks up the newly added result.
            venster.Dispose();
            Open();
            Klik("MiSay");
            Assert.Equal(Uitleg.Volledig(Geschiedenis.Lijst[0]), gezegd.Last());
        }

        [Fact]
        public void KopierenZetDeUitkomstOpHetKlembord()
        {
            Geschiedenis.Voegtoe(Voorbeeld(40));
            Open();
            Klik("BtnCopy");

            Assert.Equal(Crlf(Uitleg.Volledig(Geschiedenis.Lijst[0])), Clipboard.GetText());
            Assert.Equal(T("SayCopied"), gezegd.Last());
        }

        [Fact]
        public void OpslaanSchrijftEenTekstbestand()
        {
            Geschiedenis.Voegtoe(Voorbeeld(40));
            string pad = Path.Combine(Mappen.Gegevens, "uitkomst.txt");
            File.Delete(pad);
            Open();
            Dialogen(f =>
            {
                // The save dialog's name box starts with SaveName formatted with the sample's time
                // as year-month-day hour-minute. The test replaces it with a full path.
                Alle<ComboBox>(f).Single(c => c.Text == T("SaveName", "2026-12-01 20-30")).Text = pad;
                Knop(f, "Save");
            });
            Klik("MiSave");

            Assert.True(Wacht(() => gezegd.Contains(T("SaySaved")), 5));
            Assert.Equal(Crlf(Uitleg.Volledig(Geschiedenis.Lijst[0])), File.ReadAllText(pad));
        }

        [Fact]
        public void GeluidjesAanEnUitBlijftBewaard()
        {
            Open();
            Klik("MiSounds");
            // The first click turns the default "on" setting off. It announces the item's name
            // without its access-key mark, followed by the Off text.
            Assert.Equal(Teksten.Kaal(T("MiSounds")) + ": " + T("Off"), gezegd.Last());
            Instellingen.Laden();
            // Settings are reloaded from disk, and the default passed to JaNee is the opposite of
            // the expected value, so a pass shows the value was saved.
            Assert.False(Instellingen.JaNee("Geluidjes", true));

            Klik("MiSounds");
            Instellingen.Laden();
            Assert.True(Instellingen.JaNee("Geluidjes", false));
        }

        [Fact]
        public void TussenstandenUitZwijgtTijdensDeTest()
        {
            Server("--mbit 40 --ms 30");
            Open();
            Klik("MiInterim");
            Assert.Equal(Teksten.Kaal(T("MiInterim")) + ": " + T("Off"), gezegd.Last());
            Assert.False(Instellingen.JaNee("Tussendoor", true));

            Klik("BtnStart");
            Assert.True(Wacht(() => gezegd.Contains(T("SayDownload")), 20));
            // Waits four seconds so that several half-second progress reports happen. If interim
            // reports were on, these would be spoken.
            Wacht(() => false, 4);
            Klik("BtnStop");
            Assert.True(Wacht(() => gezegd.Contains(T("SayStopped")), 3));
            Assert.DoesNotContain(gezegd, t => Interim(t) != null);
        }

        [Fact]
        public void AbonnementWordtGecontroleerdEnVergeleken()
        {
            var meldingen = new List<string>();
            // Fills the dialog's single text box and presses SubOk. The message box that follows
            // is answered by Bericht.
            Func<string, Action<Form>> vul = waarde => f =>
            {
                Alle<TextBox>(f).Single().Text = waarde;
                Knop(f, T("SubOk"));
            };
            Open();
            // "abc" is not a number, and "200000" is rejected as well. "50,6" is accepted and
            // stored as 51.
            foreach (string waarde in new[] { "abc", "200000", "50,6" })
            {
                Dialogen(vul(waarde), Bericht(meldingen));
                Klik("MiSubscription");
            }
            Assert.Equal(new[] { T("SubWrong"), T("SubWrong"), T("SubSaved", "51") }, meldingen);
            Assert.Equal(51, Abonnement.Snelheid);
            // 40.8 / 51 × 100 = 80, so the last line reports 80%.
            Assert.Equal(new[]
            {
                "Date: 01/12/2026 20:30", "Download: 40.8 Mbit/s", "Upload: 10 Mbit/s", "Ping: 12 ms", "Jitter: 2 ms",
                "Server: AMS", "Provider: Net", "The download is 80% of your subscription of 51 Mbit/s."
            }, Uitleg.Volledig(Voorbeeld(40.8)).Split('\n'));

            Dialogen(vul(""), Bericht(meldingen));
            Klik("MiSubscription");
            Assert.Equal(T("SubCleared"), meldingen.Last());
            // Clearing the subscription drops the comparison line, which leaves the seven basic
            // lines.
            Assert.Equal(7, Uitleg.Volledig(Voorbeeld(40.8)).Split('\n').Length);
        }

        [Fact]
        public void TaalHeeftElkeSleutelInBeideTalen()
        {
            Dictionary<string, string> nl = Teksten.Lees("nl"), en = Teksten.Lees("en");
            // Both language tables must contain the same keys.
            Assert.Equal(nl.Keys.OrderBy(k => k), en.Keys.OrderBy(k => k));
            // Goes five folders up from the test output folder to reach the program's src folder.
            string src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "src");
            foreach (string bestand in Directory.GetFiles(src, "*.cs"))
                foreach (Match m in Regex.Matches(File.ReadAllText(bestand), "\"([A-Z][a-z]+[A-Z][A-Za-z]*|On|Off)\""))
                    Assert.True(nl.ContainsKey(m.Groups[1].Value), m.Value + " in " + bestand);
            Assert.NotEmpty(Teksten.Resource("handleiding.nl.txt"));

            // De taal die al geldt kiezen start niets opnieuw.
            Open();
            // Choosing English while English is already in use leaves the window open.
            Klik("MiEnglish");
            Assert.False(venster.IsDisposed);
        }

        [Fact]
        public void HelpToontHandleidingSneltoetsenWijzigingenEnVersie()
        {
            var teksten = new List<string>();
            Action<Form> lees = f =>
            {
                teksten.Add(Alle<TextBox>(f).Single().Text);
                Knop(f, T("BtnClose"));
            };
            Open();
            foreach (string item in new[] { "MiManual", "MiShortcuts", "MiChanges" })
            {
                Dialogen(lees);
                Klik(item);
            }
            // The manual in the current language, the shortcut list and the changes file are each
            // shown in the read-only text box with "\r\n" line breaks.
            Assert.Equal(new[] { Teksten.InTaal("handleiding"), T("ShortcutList"), Teksten.Resource("wijzigingen.txt") }.Select(Crlf), teksten);

            // Elke sneltoets van het menu staat in de lijst.
            foreach (ToolStripMenuItem item in Alle<MenuStrip>(venster).Single().Items.Cast<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>()))
                if (item.ShortcutKeys != Keys.None)
                    Assert.Contains(item.ShortcutKeys.ToString().Replace("Control", "Ctrl").Split(new[] { ", " }, 0).Reverse().Aggregate((a, b) => a + "+" + b) + ":", T("ShortcutList"));

            var meldingen = new List<string>();
            Dialogen(Bericht(meldingen));
            Klik("MiAbout");
            // The about message is AboutText formatted with the version string the test expects.
            Assert.Equal(T("AboutText", "1.0.0"), meldingen.Single());
        }

        [Fact]
        public void AfsluitenSluitHetVenster()
        {
            Open();
            Klik("MiExit");
            // Exiting disposes the main window.
            Assert.True(venster.IsDisposed);
        }
    }

    public class Geschiedenisvenster : Basis
    {
        [Fact]
        public void BekijkenKopierenVerwijderenEnWissen()
        {
            Geschiedenis.Voegtoe(Voorbeeld(30));
            Geschiedenis.Voegtoe(Voorbeeld(40));
            Open();
            using (var h = new GeschiedenisVenster())
            {
                h.Show();
                Application.DoEvents();
                ListView lijst = Alle<ListView>(h).Single();
                // The newest result comes first, so the second one added (download 40) is row 0;
                // column 1 holds the download.
                Assert.Equal("40", lijst.Items[0].SubItems[1].Text);
                string volledig = Uitleg.Volledig(Geschiedenis.Lijst[0]).Replace("\n", "\r\n");

                var teksten = new List<string>();
                Dialogen(f => { teksten.Add(Alle<TextBox>(f).Single().Text); Knop(f, T("BtnClose")); });
                Knop(h, T("BtnShow"));
                Knop(h, T("BtnCopyItem"));
                // Showing and copying the selected row both give the full result text with "\r\n"
                // line breaks.
                Assert.Equal(new[] { volledig, volledig }, teksten.Concat(new[] { Clipboard.GetText() }));

                // Deletes the selected newest row, which leaves only the result with download 30.
                Knop(h, T("BtnDelete"));
                Assert.Equal(30, Geschiedenis.Lijst.Single().Download);
                Assert.Single(lijst.Items);
                Assert.Equal(T("SayDeleted"), gezegd.Last());

                var meldingen = new List<string>();
                // Answering No keeps the history; the later Yes clears it. Both times the question
                // is AskClear.
                Dialogen(Bericht(meldingen, "No"));
                Knop(h, T("BtnClearAll"));
                Assert.Single(Geschiedenis.Lijst);
                Dialogen(Bericht(meldingen, "Yes"));
                Knop(h, T("BtnClearAll"));
                Assert.Equal(new[] { T("AskClear"), T("AskClear") }, meldingen);
                // Reloading from disk shows that the clear was saved.
                Geschiedenis.Laden();
                Assert.Empty(Geschiedenis.Lijst);
                Assert.Equal(T("SayCleared"), gezegd.Last());

                Knop(h, T("BtnShow"));
                // Showing a result with the list empty says HistEmpty.
                Assert.Equal(T("HistEmpty"), gezegd.Last());
                Knop(h, T("BtnClose"));
                Assert.True(h.IsDisposed);
            }
        }
    }

    public class Bestanden : Basis
    {
        [Fact]
        public void VorigeKopieRedtEenKapotBestandEnHetLogboekSchrijft()
        {
            // Data files go into a Gegevens folder next to the program.
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Gegevens"), Mappen.Gegevens);
            string pad = Path.Combine(Mappen.Gegevens, "proef.json");
            VeiligBestand.SchrijfJson(pad, new Dictionary<string, object> { { "a", 1 } });
            VeiligBestand.SchrijfJson(pad, new Dictionary<string, object> { { "a", 2 } });
            File.WriteAllText(pad, "{kapot");
            // The second write keeps the first value as the previous copy. When the current file
            // is damaged, LeesJson falls back to that copy and returns 1.
            Assert.Equal(1, ((Dictionary<string, object>)VeiligBestand.LeesJson(pad))["a"]);

            Logboek.Info("Proef", "een regel");
            // The log file lies inside a Logs folder next to the program, and each line carries
            // the level, the source and the text.
            Assert.StartsWith(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs"), Logboek.Bestand);
            Assert.Contains("[INFO] Proef: een regel", File.ReadAllText(Logboek.Bestand));
        }
    }
}
