/*
 * Chooses where data and logs live. A portable.txt next to the program puts them in subfolders of
 * the program folder; otherwise they go under the user's roaming and local application data.
 * Logboek appends one timestamped line per message to a log file per day. It serialises writes
 * with a lock and swallows every error.
 */
using System;
using System.IO;
using System.Text;

namespace Internettest
{
    static class Mappen
    {
        public static readonly string Programma = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly bool Portable = File.Exists(Path.Combine(Programma, "portable.txt"));
        public static readonly string Gegevens = Portable
            ? Path.Combine(Programma, "Gegevens")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Internettest");
        public static readonly string Logboek = Portable
            ? Path.Combine(Programma, "Logs")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Internettest", "Logs");
    }

    static class Logboek
    {
        static readonly object Slot = new object();

        public static string Bestand
        {
            // The name uses today's date, so lines written after midnight go to a new file.
            get { return Path.Combine(Mappen.Logboek, "Internettest-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log"); }
        }

        public static void Info(string onderdeel, string tekst) { Schrijf("INFO", onderdeel, tekst); }
        public static void Waarschuwing(string onderdeel, string tekst) { Schrijf("WARN", onderdeel, tekst); }
        /// <summary>
        /// The exception text is folded onto one line, so each log entry stays a single line.
        /// </summary>
        public static void Fout(string onderdeel, Exception ex) { Schrijf("ERROR", onderdeel, ex == null ? string.Empty : ex.ToString().Replace(Environment.NewLine, " / ")); }

        static void Schrijf(string soort, string onderdeel, string tekst)
        {
            try
            {
                // The lock keeps lines from different threads from mixing within the file.
                lock (Slot)
                {
                    Directory.CreateDirectory(Mappen.Logboek);
                    string regel = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + soort + "] " + onderdeel + ": " + tekst + Environment.NewLine;
                    File.AppendAllText(Bestand, regel, new UTF8Encoding(false));
                }
            }
            catch (Exception)
            {
                // Loggen mag nooit zelf een probleem maken.
            }
        }
    }
}
