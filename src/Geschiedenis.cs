/*
 * Keeps the saved test results in memory, newest first and at most 1000 of them, and mirrors them
 * to a JSON file in the data folder. Laden rebuilds the list from the file, reading field by field
 * so that damaged entries or fields are skipped. Voegtoe puts a new result in front, trims the
 * list and saves it. Code that changes Lijst directly has to call Bewaar itself, as the history
 * window does after deleting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Internettest
{
    static class Geschiedenis
    {
        /// <summary>
        /// Index 0 always holds the newest result, because Voegtoe inserts at the front.
        /// </summary>
        public static readonly List<Uitkomst> Lijst = new List<Uitkomst>();

        static string Bestand
        {
            get { return Path.Combine(Mappen.Gegevens, "geschiedenis.json"); }
        }

        // Uit het bestand terughalen; Alles wat niet te lezen is slaan we onderweg over.
        public static void Laden()
        {
            Lijst.Clear();

            // LeesJson gives null for a missing or unreadable file; a top level that is not a JSON
            // array also leaves the list empty.
            var rijen = VeiligBestand.LeesJson(Bestand) as object[];
            if (rijen == null)
            {
                return;
            }

            foreach (object ding in rijen)
            {
                var d = ding as Dictionary<string, object>;
                // Entries that are not JSON objects are skipped without a message.
                if (d == null) continue;

                object v;
                var u = new Uitkomst();

                DateTime tijd;
                // RoundtripKind reads back the "o" format written by Bewaar with its DateTimeKind
                // kept; an unreadable time leaves Tijd as a new Uitkomst has it.
                if (d.TryGetValue("Tijd", out v) && v != null && DateTime.TryParse(v.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out tijd))
                {
                    u.Tijd = tijd;
                }

                // Fields that are missing keep the value of a new Uitkomst; text values become 0
                // through Getallen.Lees.
                if (d.TryGetValue("Download", out v)) u.Download = Getallen.Lees(v);
                if (d.TryGetValue("Upload", out v)) u.Upload = Getallen.Lees(v);
                if (d.TryGetValue("Ping", out v)) u.Ping = Getallen.Lees(v);
                if (d.TryGetValue("Jitter", out v)) u.Jitter = Getallen.Lees(v);
                if (d.TryGetValue("Server", out v) && v != null) u.Server = v.ToString();
                if (d.TryGetValue("Aanbieder", out v) && v != null) u.Aanbieder = v.ToString();

                Lijst.Add(u);
            }
        }

        public static void Voegtoe(Uitkomst u)
        {
            Lijst.Insert(0, u);
            // With 1000 entries, inserting makes 1001 and the oldest one, at the end, is dropped.
            while (Lijst.Count > 1000)
            {
                Lijst.RemoveAt(Lijst.Count - 1);
            }

            Bewaar();
        }

        public static void Bewaar()
        {
            var rijen = new List<Dictionary<string, object>>();
            foreach (Uitkomst u in Lijst)
            {
                // Speeds are rounded to 2 decimals and ping and jitter to 1 to keep the file
                // small; the values in memory stay unrounded.
                rijen.Add(new Dictionary<string, object>
                {
                    { "Tijd", u.Tijd.ToString("o", CultureInfo.InvariantCulture) },
                    { "Download", Math.Round(u.Download, 2) },
                    { "Upload", Math.Round(u.Upload, 2) },
                    { "Ping", Math.Round(u.Ping, 1) },
                    { "Jitter", Math.Round(u.Jitter, 1) },
                    { "Server", u.Server },
                    { "Aanbieder", u.Aanbieder }
                });
            }

            // A failed save is only logged, and the list in memory keeps its changes.
            try
            {
                VeiligBestand.SchrijfJson(Bestand, rijen);
            }
            catch (Exception ex)
            {
                Logboek.Fout("Geschiedenis opslaan", ex);
            }
        }
    }
}
