// Stand-in for the speed-test server, which is outside code that can't be had here. It answers
// the three calls that Meting makes, for real, on 127.0.0.1:
//   GET /meta            this machine as server, the caller's address as provider
//   GET /__down?bytes=N  N bytes
//   POST /__up           reads the whole body and throws it away
// Usage: mono Testserver.exe PORT [--mbit N] [--ms N] [--druk]
//   --mbit N  paces both directions to N Mbit/s
//   --ms N    delays each answer by N ms
//   --druk    answers 429 (too busy) to everything
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Internettest.Stubs
{
    static class Testserver
    {
        static double mbit;
        static int ms;
        static bool druk;

        static void Main(string[] args)
        {
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--mbit") mbit = double.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--ms") ms = int.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--druk") druk = true;
            }
            var luisteraar = new HttpListener();
            luisteraar.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0], CultureInfo.InvariantCulture) + "/");
            luisteraar.Start();
            Console.WriteLine("Testserver op http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                HttpListenerContext c = luisteraar.GetContext();
                ThreadPool.QueueUserWorkItem(delegate { Beantwoord(c); });
            }
        }

        static void Beantwoord(HttpListenerContext c)
        {
            HttpListenerResponse a = c.Response;
            try
            {
                if (ms > 0)
                    Thread.Sleep(ms);
                if (druk)
                    a.StatusCode = 429;
                else if (c.Request.Url.AbsolutePath == "/meta")
                {
                    byte[] json = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                    {
                        { "colo", "LOCAL" },
                        { "city", Dns.GetHostName() },
                        { "asOrganization", c.Request.RemoteEndPoint.Address.ToString() }
                    }));
                    a.ContentType = "application/json";
                    a.ContentLength64 = json.Length;
                    a.OutputStream.Write(json, 0, json.Length);
                }
                else if (c.Request.Url.AbsolutePath == "/__down")
                {
                    long n = long.Parse(c.Request.QueryString["bytes"] ?? "0", CultureInfo.InvariantCulture);
                    a.ContentType = "application/octet-stream";
                    a.ContentLength64 = n;
                    Verplaats(n, (b, stuk) => { a.OutputStream.Write(b, 0, stuk); return stuk; });
                }
                else if (c.Request.Url.AbsolutePath == "/__up" && c.Request.HttpMethod == "POST")
                {
                    Stream invoer = c.Request.InputStream;
                    Verplaats(long.MaxValue, (b, stuk) => invoer.Read(b, 0, stuk));
                }
                else
                    a.StatusCode = 404;
                a.Close();
            }
            catch (Exception)
            {
                // De beller brak het verzoek af.
                a.Abort();
            }
        }

        // Moves up to n bytes in pieces, each piece waiting until the pace allows it; a read that
        // returns 0 ends it.
        static void Verplaats(long n, Func<byte[], int, int> stap)
        {
            var b = new byte[16384];
            Stopwatch klok = Stopwatch.StartNew();
            long gedaan = 0;
            while (gedaan < n)
            {
                int stuk = stap(b, (int)Math.Min(b.Length, n - gedaan));
                if (stuk <= 0)
                    return;
                gedaan += stuk;
                if (mbit > 0)
                {
                    double wacht = gedaan * 8 / (mbit * 1000) - klok.Elapsed.TotalMilliseconds;
                    if (wacht > 0)
                        Thread.Sleep((int)wacht);
                }
            }
        }
    }
}
