/*
 * Two small helpers: read a JSON value as a number with 0 as the fallback, and give the assembly
 * version as major.minor.build.
 */
using System;
using System.Globalization;

namespace Internettest
{
    static class Getallen
    {
        // Alleen echte getallen; tekst, ja/nee en null worden 0.
        public static double Lees(object v)
        {
            if (v == null || v is bool || v is string) return 0;
            // Values that cannot convert, such as arrays, also give 0.
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch (Exception) { return 0; }
        }
    }

    static class Versie
    {
        public static string Tekst
        {
            get
            {
                Version v = typeof(Versie).Assembly.GetName().Version;
                return v.Major + "." + v.Minor + "." + v.Build;
            }
        }
    }
}
