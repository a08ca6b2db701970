/*
 * Plays short beeps that are computed at runtime for program events, unless the bool setting
 * "Geluidjes" is false (it defaults to on). Speel maps each Geluid value to a list of frequencies,
 * a length in seconds per tone and a volume. Tonen turns these into 16-bit mono samples at 22050
 * Hz, and Wav puts a RIFF/WAVE header in front of them. SpeelWav keeps a single player and its
 * stream in static fields, so each new sound stops and releases the one before it.
 */
using System;
using System.IO;
using System.Media;

namespace Internettest
{
    enum Geluid { Start, Stap, Klaar, Stop, Weg, Fout }

    // Korte toontjes die we zelf uitrekenen, zodat we geen geluidsbestanden hoeven mee te leveren.
    static class Geluidjes
    {
        /// <summary>
        /// Holding the player and its stream here lets the next call stop and dispose them before
        /// starting a new sound.
        /// </summary>
        static SoundPlayer speler;
        static MemoryStream stroom;

        public static void Speel(Geluid g)
        {
            if (!Instellingen.JaNee("Geluidjes", true))
            {
                return;
            }

            switch (g)
            {
                case Geluid.Start:
                    SpeelWav(Tonen(new double[] { 660, 990 }, 0.07, 0.35));
                    break;
                case Geluid.Stap:
                    SpeelWav(Tonen(new double[] { 1500 }, 0.03, 0.20));
                    break;
                case Geluid.Klaar:
                    SpeelWav(Tonen(new double[] { 523, 659, 784 }, 0.08, 0.30));
                    break;
                case Geluid.Stop:
                    SpeelWav(Tonen(new double[] { 990, 660 }, 0.07, 0.35));
                    break;
                case Geluid.Weg:
                    SpeelWav(Tonen(new double[] { 784, 587, 392 }, 0.05, 0.30));
                    break;
                case Geluid.Fout:
                // Fout and any value outside the listed cases play one long low tone.
                default:
                    SpeelWav(Tonen(new double[] { 300 }, 0.25, 0.35));
                    break;
            }
        }

        // Vorige geluidje even stopzetten en vorige geheugenplekje loslaten.
        static void SpeelWav(byte[] wav)
        {
            try
            {
                if (speler != null)
                {
                    speler.Stop();
                    speler.Dispose();
                }
                if (stroom != null)
                {
                    stroom.Dispose();
                }

                stroom = new MemoryStream(wav);
                speler = new SoundPlayer(stroom);
                speler.Play();
            }
            catch (Exception ex)
            {
                Logboek.Fout("Geluid", ex);
            }
        }

        // Een of meer tonen achter elkaar, als WAV-bytes.
        static byte[] Tonen(double[] frequenties, double duur, double volume)
        {
            const int rate = 22050;
            // Samples per tone, truncated: 0.07 s gives 22050 * 0.07 = 1543.5, so 1543 samples;
            // the buffer holds 2 bytes per sample for every tone.
            int n = (int)(rate * duur);
            var pcm = new byte[frequenties.Length * n * 2];
            int plek = 0;
            for (int k = 0; k < frequenties.Length; k++)
            {
                for (int i = 0; i < n; i++)
                {
                    double v = 0;
                    // A frequency of 0 or below writes silence for that tone's length.
                    if (frequenties[k] > 0)
                    {
                        // The ramp is rate * 0.008 = 176.4 samples long. klein rises from 0 to 1
                        // over the first 176.4 samples and falls back to 0 toward the end, so each
                        // tone fades in and out instead of starting and stopping abruptly.
                        double klein = Math.Min(1.0, Math.Min(i, n - i) / (rate * 0.008));
                        v = Math.Sin(2 * Math.PI * frequenties[k] * i / rate) * volume * klein;
                    }
                    // v stays within plus or minus volume, which is at most 0.35 here, so scaling
                    // by 32767 always fits in a short.
                    short s = (short)(v * 32767);
                    // The low byte goes first because WAV stores samples little-endian.
                    pcm[plek++] = (byte)(s & 0xFF);
                    pcm[plek++] = (byte)((s >> 8) & 0xFF);
                }
            }
            return Wav(pcm, rate);
        }

        static byte[] Wav(byte[] pcm, int rate)
        {
            using (var uit = new MemoryStream())
            using (var w = new BinaryWriter(uit))
            {
                // These ASCII chars are written as one byte each under BinaryWriter's default
                // UTF-8 encoding.
                w.Write(new char[] { 'R', 'I', 'F', 'F' });
                // The RIFF size counts everything after this field: 4 bytes for "WAVE", 24 for the
                // fmt chunk and 8 for the data header make 36, plus the samples.
                w.Write(36 + pcm.Length);
                w.Write(new char[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' });
                w.Write(16);
                w.Write((short)1);      // PCM
                w.Write((short)1);      // kanalen
                w.Write(rate);
                // Byte rate and block align follow from one channel of 2-byte samples: rate * 2
                // bytes per second and 2 bytes per frame.
                w.Write(rate * 2);
                w.Write((short)2);
                w.Write((short)16);     // bits per monster
                w.Write(new char[] { 'd', 'a', 't', 'a' });
                w.Write(pcm.Length);
                w.Write(pcm);
                return uit.ToArray();
            }
        }
    }
}
