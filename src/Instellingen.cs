/*
 * VeiligBestand writes a file by first writing pad plus ".nieuw" and then swapping it into place,
 * keeping the previous content as ".vorige". Reading falls back to ".vorige" when the main file
 * exists but cannot be parsed. JSON goes through JavaScriptSerializer, so objects come back as
 * Dictionary<string, object> and arrays as object[]. Instellingen holds every setting in one
 * shared dictionary that Laden replaces; each Zet writes the whole file. Its typed getters return
 * the caller's default when a key is missing or holds another type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Internettest
{
    static class VeiligBestand
    {
        // Altijd met een .nieuw-bestand ernaast, en pas op de plaats zetten als alles er is.
        public static void Schrijf(string pad, string tekst)
        {
            // Creating the folder first makes the very first save work.
            Directory.CreateDirectory(Path.GetDirectoryName(pad));

            string nieuw = pad + ".nieuw";
            using (var fs = new FileStream(nieuw, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // The BOM is written once here, and the body is encoded without one, so the file
                // starts with exactly one BOM.
                var bom = new UTF8Encoding(true).GetPreamble();
                fs.Write(bom, 0, bom.Length);
                byte[] data = new UTF8Encoding(false).GetBytes(tekst);
                fs.Write(data, 0, data.Length);
                // Flushing to disk before the swap below means the new content is written before
                // it replaces the old file.
                fs.Flush(true);
            }

            if (File.Exists(pad))
            {
                try
                {
                    // If File.Replace throws, the copy steps do the same work: old file to
                    // ".vorige", new content over the main file.
                    File.Replace(nieuw, pad, pad + ".vorige");
                }
                catch (Exception)
                {
                    File.Copy(pad, pad + ".vorige", true);
                    File.Copy(nieuw, pad, true);
                    File.Delete(nieuw);
                }
            }
            else
            {
                // On a first save there is no old file, so a plain rename is enough.
                File.Move(nieuw, pad);
            }
        }

        public static void SchrijfJson(string pad, object data)
        {
            // Lifting the serializer's default length limit lets a large history serialize.
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            Schrijf(pad, ser.Serialize(data));
        }

        // Ligt het hoofdbestand stuk? Dan de vorige versie proberen.
        public static object LeesJson(string pad)
        {
            object data;

            if (Probeer(pad, out data))
            {
                return data;
            }

            // A missing main file is the normal first-run case: no warning and no look at
            // ".vorige".
            if (File.Exists(pad))
            {
                Logboek.Waarschuwing("Lezen", "Beschadigd: " + pad);
                if (Probeer(pad + ".vorige", out data))
                {
                    return data;
                }
            }

            return null;
        }

        static bool Probeer(string pad, out object data)
        {
            data = null;
            try
            {
                if (!File.Exists(pad))
                {
                    return false;
                }

                // Reading as UTF-8 drops the BOM that Schrijf writes.
                string tekst = File.ReadAllText(pad, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(tekst))
                {
                    return false;
                }

                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                data = ser.DeserializeObject(tekst);
                // A file that holds only the JSON literal null counts as unreadable too.
                return data != null;
            }
            catch (Exception)
            {
                // Any read or parse error gives false, so LeesJson can try the backup.
                return false;
            }
        }
    }

    static class Instellingen
    {
        /// <summary>
        /// Public, so other code such as Abonnement reads it directly; Laden may replace the whole
        /// dictionary.
        /// </summary>
        public static Dictionary<string, object> Alles = new Dictionary<string, object>();

        static string Bestand
        {
            get { return Path.Combine(Mappen.Gegevens, "instellingen.json"); }
        }

        public static void Laden()
        {
            var d = VeiligBestand.LeesJson(Bestand) as Dictionary<string, object>;
            // A missing or damaged file, or one that is not a JSON object, keeps the current
            // dictionary.
            if (d != null)
            {
                Alles = d;
            }
        }

        public static string Tekst(string sleutel, string standaard)
        {
            object v;
            // A value of the wrong type gives the default, e.g. "Geluidjes": "ja" gives true when
            // the default is true.
            if (!Alles.TryGetValue(sleutel, out v) || !(v is string))
            {
                return standaard;
            }

            return (string)v;
        }

        public static bool JaNee(string sleutel, bool standaard)
        {
            object v;
            if (!Alles.TryGetValue(sleutel, out v) || !(v is bool))
            {
                return standaard;
            }

            return (bool)v;
        }

        public static void Zet(string sleutel, object waarde)
        {
            // Every Zet writes the whole file, so changing several settings writes it several
            // times.
            Alles[sleutel] = waarde;
            Bewaar();
        }

        public static void Bewaar()
        {
            try
            {
                VeiligBestand.SchrijfJson(Bestand, Alles);
            }
            catch (Exception ex)
            {
                Logboek.Fout("Instellingen opslaan", ex);
            }
        }
    }
}
