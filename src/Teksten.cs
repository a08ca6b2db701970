using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Internettest
{
    // Alle teksten in de gekozen taal, uit teksten.nl.txt en teksten.en.txt.
    static class Teksten
    {
        /// <summary>"nl" or "en"; read once at start, a change takes a restart.</summary>
        public static readonly string Taal;
        static readonly Dictionary<string, string> tabel;

        static Teksten()
        {
            Taal = Instellingen.Tekst("Taal", CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "nl" ? "nl" : "en");
            tabel = Lees(Taal);
        }

        /// <summary>The table of one language: a Key=Text line each, \n for a line break.</summary>
        internal static Dictionary<string, string> Lees(string taal)
        {
            var d = new Dictionary<string, string>();
            foreach (string regel in Resource("teksten." + taal + ".txt").Split('\n'))
            {
                int waar = regel.IndexOf('=');
                if (waar > 0)
                    d[regel.Substring(0, waar).Trim()] = regel.Substring(waar + 1).TrimEnd('\r').Replace("\\n", "\n");
            }
            return d;
        }

        // Een ontbrekende sleutel laat zichzelf zien in plaats van niets.
        public static string T(string sleutel)
        {
            string t;
            return tabel.TryGetValue(sleutel, out t) ? t : sleutel;
        }

        public static string T(string sleutel, params object[] args)
        {
            return string.Format(T(sleutel), args);
        }

        /// <summary>The text without its access-key marks; "&amp;&amp;" stays a single "&amp;".</summary>
        public static string Kaal(string tekst)
        {
            return tekst.Replace("&&", "\0").Replace("&", "").Replace("\0", "&");
        }

        public static string Resource(string naam)
        {
            using (Stream s = typeof(Teksten).Assembly.GetManifestResourceStream(naam))
            using (var r = new StreamReader(s, Encoding.UTF8))
                return r.ReadToEnd();
        }

        public static string InTaal(string naam)
        {
            return Resource(naam + "." + Taal + ".txt");
        }
    }

    // De uitkomst in woorden.
    static class Uitleg
    {
        static readonly CultureInfo cultuur = new CultureInfo(Teksten.Taal == "nl" ? "nl-NL" : "en-GB");

        public static string Getal(double x)
        {
            return x.ToString("0.#", cultuur);
        }

        public static string Ms(double x)
        {
            return x.ToString("0", cultuur) + " ms";
        }

        public static string Datum(Uitkomst u)
        {
            return u.Tijd.ToString("g", cultuur);
        }

        /// <summary>Every item of a result, one a line, separated by a bare "\n".</summary>
        public static string Volledig(Uitkomst u)
        {
            var sb = new StringBuilder();
            sb.Append(Teksten.T("ResDate", Datum(u))).Append('\n');
            sb.Append(Teksten.T("ResDown", Getal(u.Download))).Append('\n');
            sb.Append(Teksten.T("ResUp", Getal(u.Upload))).Append('\n');
            sb.Append(Teksten.T("ResPing", Ms(u.Ping))).Append('\n');
            sb.Append(Teksten.T("ResJitter", Ms(u.Jitter))).Append('\n');
            sb.Append(Teksten.T("ResServer", u.Server)).Append('\n');
            sb.Append(Teksten.T("ResProvider", u.Aanbieder));
            double abonnement = Abonnement.Snelheid;
            if (abonnement > 0)
                sb.Append('\n').Append(Teksten.T("ResSub", (u.Download / abonnement * 100).ToString("0", cultuur), Getal(abonnement)));
            return sb.ToString();
        }

        public static string Kort(Uitkomst u)
        {
            return Teksten.T("SayShort", Getal(u.Download), Getal(u.Upload), Ms(u.Ping));
        }
    }
}
