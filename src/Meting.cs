/*
 * Measures one connection against the server from the "Server" setting. Meet runs Meten, which
 * reads /meta for the server's place and provider, times ten empty downloads for ping and jitter,
 * and then calls Doorvoer for download and then upload. Every request is created through Verzoek,
 * which records it in lopend under slot. That lets Stop, called from another thread, set Gestopt
 * and abort the running request. Meld checks Gestopt between steps and passes progress to
 * Voortgang. Once Gestopt is set, Meet turns any exception into an OperationCanceledException, and
 * Antwoord turns a 429 or 503 answer into TeDrukFout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Internettest
{
    /// <summary>One measured result, as kept in the history.</summary>
    sealed class Uitkomst
    {
        public DateTime Tijd;
        /// <summary>
        /// Download and Upload are in Mbit/s as Mbit computes them, while Ping and Jitter are in
        /// milliseconds.
        /// </summary>
        public double Download;
        public double Upload;
        public double Ping;
        public double Jitter;
        /// <summary>
        /// Server is built as "city colo" and trimmed, so a missing part leaves no stray space.
        /// Server and Aanbieder stay null when /meta does not parse to a JSON object.
        /// </summary>
        public string Server;
        public string Aanbieder;
    }

    enum Fase { Verbinden, Ping, Download, Upload }

    /// <summary>The test server answers that it is too busy; the message is shown as it stands.</summary>
    sealed class TeDrukFout : Exception
    {
        public TeDrukFout() : base(Teksten.T("ErrBusy")) { }
    }

    // Eén meting tegen de testserver uit de instelling "Server".
    sealed class Meting
    {
        /// <summary>
        /// The loop in Doorvoer checks this only before each request, so the last request can run
        /// past it.
        /// </summary>
        const double Duur = 10;             // seconden per richting
        /// <summary>
        /// Request sizes in bytes. Doubling from 100000 gives 200000, 400000, and so on up to
        /// 12800000; the next doubling, 25600000, is capped to 25000000.
        /// </summary>
        const long Kleinst = 100000, Grootst = 25000000;

        /// <summary>
        /// Called on the measuring thread with the phase, a fraction from 0 to 1 and the speed so
        /// far in Mbit/s (0 while connecting and pinging).
        /// </summary>
        public Action<Fase, double, double> Voortgang;
        /// <summary>
        /// Volatile, so that Meld and Meet see Stop's write without taking the lock.
        /// </summary>
        public volatile bool Gestopt;

        readonly string basis = Instellingen.Tekst("Server", "https://speed.cloudflare.com").TrimEnd('/');
        readonly object slot = new object();
        /// <summary>
        /// Every read in Haal and every write in Stuur reuse this buffer, so one Meting carries one
        /// request at a time.
        /// </summary>
        readonly byte[] buffer = new byte[65536];
        HttpWebRequest lopend;

        /// <summary>
        /// Runs on the measuring thread. A stop, at any point, ends it with an
        /// OperationCanceledException.
        /// </summary>
        public Uitkomst Meet()
        {
            try
            {
                // The filter below applies only after a stop. Errors such as TeDrukFout or a
                // WebException reach the caller unchanged when no stop was asked.
                return Meten();
            }
            catch (Exception) when (Gestopt)
            {
                throw new OperationCanceledException();
            }
        }

        public void Stop()
        {
            HttpWebRequest r;
            // This pairs with the lock in Verzoek: either Verzoek sees Gestopt and throws, or Stop
            // sees the new request and aborts it. The abort itself happens outside the lock.
            lock (slot)
            {
                Gestopt = true;
                r = lopend;
            }
            if (r != null)
                r.Abort();
        }

        Uitkomst Meten()
        {
            var u = new Uitkomst { Tijd = DateTime.Now };

            Meld(Fase.Verbinden, 0, 0);
            // If the body is anything other than a JSON object, meta is null and the place and
            // provider fields stay null.
            var meta = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(Haal("/meta"))) as Dictionary<string, object>;
            if (meta != null)
            {
                u.Server = (Veld(meta, "city") + " " + Veld(meta, "colo")).Trim();
                u.Aanbieder = Veld(meta, "asOrganization");
            }

            // Tien lege verzoeken; de middelste tijd is de ping.
            var tijden = new List<double>();
            for (int i = 0; i < 10; i++)
            {
                Meld(Fase.Ping, i / 10.0, 0);
                Stopwatch klok = Stopwatch.StartNew();
                Haal("/__down?bytes=0");
                tijden.Add(klok.Elapsed.TotalMilliseconds);
            }
            // Jitter is the mean absolute step between consecutive times, taken before sorting.
            // For example, times of 20, 24 and 22 ms give (4 + 2) / 2 = 3 ms.
            for (int i = 1; i < tijden.Count; i++)
                u.Jitter += Math.Abs(tijden[i] - tijden[i - 1]) / (tijden.Count - 1);
            tijden.Sort();
            // After sorting, the median of ten values is the mean of the fifth and sixth values.
            u.Ping = (tijden[4] + tijden[5]) / 2;

            u.Download = Doorvoer(Fase.Download);
            u.Upload = Doorvoer(Fase.Upload);
            return u;
        }

        /// <summary>
        /// Requests one after another for Duur seconds, doubling the size while a request takes
        /// under a second; the speed is all bits of the finished requests over all the time taken.
        /// </summary>
        double Doorvoer(Fase f)
        {
            Meld(f, 0, 0);
            Stopwatch klok = Stopwatch.StartNew();
            double gemeld = 0;
            long klaar = 0, grootte = Kleinst;
            // Gets the bytes of the current request so far. It reports at most every half second,
            // and it counts finished bytes plus this partial count.
            Action<long> onderweg = n =>
            {
                double nu = klok.Elapsed.TotalSeconds;
                if (nu - gemeld >= 0.5)
                {
                    gemeld = nu;
                    Meld(f, nu / Duur, Mbit(klaar + n, nu));
                }
            };
            while (klok.Elapsed.TotalSeconds < Duur)
            {
                double begin = klok.Elapsed.TotalSeconds;
                if (f == Fase.Download)
                    Haal("/__down?bytes=" + grootte, onderweg);
                else
                    Stuur(grootte, onderweg);
                // The full size is counted only after Haal or Stuur returns, which happens once
                // the whole request has finished.
                klaar += grootte;
                // For example, 100000 bytes done in 0.3 s makes the next request 200000 bytes. A
                // request of one second or more keeps the size unchanged.
                if (klok.Elapsed.TotalSeconds - begin < 1 && grootte < Grootst)
                    grootte = Math.Min(Grootst, grootte * 2);
            }
            // The elapsed time includes any overrun past Duur, so the speed stays bytes over the
            // time they actually took.
            double snelheid = Mbit(klaar, klok.Elapsed.TotalSeconds);
            Meld(f, 1, snelheid);
            return snelheid;
        }

        static double Mbit(long bytes, double seconden)
        {
            // For example, 50000000 bytes in 10 s gives 400000000 bits, which is 40 Mbit/s. A time
            // of zero gives 0 instead of a division.
            return seconden > 0 ? bytes * 8 / seconden / 1000000 : 0;
        }

        void Meld(Fase f, double deel, double waarde)
        {
            // Each progress report doubles as a check point for a stop, even in the middle of a
            // transfer, because onderweg calls it.
            if (Gestopt)
                throw new OperationCanceledException();
            Action<Fase, double, double> v = Voortgang;
            if (v != null)
                v(f, Math.Min(1, deel), waarde);
        }

        static string Veld(Dictionary<string, object> d, string naam)
        {
            object v;
            return d.TryGetValue(naam, out v) && v != null ? v.ToString() : "";
        }

        HttpWebRequest Verzoek(string pad)
        {
            // basis has had its trailing slashes removed, so each pad starts with the one slash it
            // needs.
            var r = (HttpWebRequest)WebRequest.Create(basis + pad);
            r.Timeout = 15000;
            r.ReadWriteTimeout = 15000;
            // The check and the recording happen together under slot, so a stop can never miss a
            // request that starts at the same moment.
            lock (slot)
            {
                if (Gestopt)
                    throw new OperationCanceledException();
                lopend = r;
            }
            return r;
        }

        // GET; de bytes van het antwoord, of alleen geteld als er een teller is.
        byte[] Haal(string pad, Action<long> teller = null)
        {
            using (HttpWebResponse a = Antwoord(Verzoek(pad)))
            using (Stream s = a.GetResponseStream())
            using (var kopie = new MemoryStream())
            {
                long n = 0;
                int gelezen;
                while ((gelezen = s.Read(buffer, 0, buffer.Length)) > 0)
                {
                    n += gelezen;
                    // With a counter the body is only counted and an empty array is returned.
                    // Without one, the whole body is kept and returned.
                    if (teller != null)
                        teller(n);
                    else
                        kopie.Write(buffer, 0, gelezen);
                }
                return kopie.ToArray();
            }
        }

        // POST van grootte bytes, die de server weggooit.
        void Stuur(long grootte, Action<long> teller)
        {
            HttpWebRequest r = Verzoek("/__up");
            r.Method = "POST";
            r.ContentType = "application/octet-stream";
            r.ContentLength = grootte;
            // With ContentLength set and buffering off, each write goes out as it happens, so the
            // counter follows the bytes handed to the stream.
            r.AllowWriteStreamBuffering = false;
            using (Stream s = r.GetRequestStream())
            {
                for (long n = 0; n < grootte;)
                {
                    int stuk = (int)Math.Min(buffer.Length, grootte - n);
                    s.Write(buffer, 0, stuk);
                    n += stuk;
                    teller(n);
                }
            }
            // The response is fetched only to complete the exchange and to turn an error status
            // into an exception.
            Antwoord(r).Close();
        }

        static HttpWebResponse Antwoord(HttpWebRequest r)
        {
            try
            {
                return (HttpWebResponse)r.GetResponse();
            }
            catch (WebException e)
            {
                var a = e.Response as HttpWebResponse;
                // 429 (too many requests) and 503 (service unavailable) mean the server is busy.
                // Any other failure is rethrown with its original stack.
                if (a != null && ((int)a.StatusCode == 429 || a.StatusCode == HttpStatusCode.ServiceUnavailable))
                    throw new TeDrukFout();
                throw;
            }
        }
    }
}
