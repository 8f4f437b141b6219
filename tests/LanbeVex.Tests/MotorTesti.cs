/*
 * Base class for the end-to-end tests. The constructor picks a free loopback port, starts an
 * HttpListener on it and serves files from Kanal in a background loop, logging each requested path
 * in Istekler. Yayinla lays out a version as loose files, a zip and a list. Kur clears the log and
 * then runs a KurulumMotoru rooted at Kok. Dispose closes the listener, which ends the loop, and
 * deletes both temp folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace LanbeVex.Tests
{
    // Kanalı 127.0.0.1 üzerindeki bir HttpListener'dan sunar; her test kendi kökünde kurar.
    public abstract class MotorTesti : IDisposable
    {
        private readonly HttpListener _dinleyici = new HttpListener();
        protected readonly string Kanal = Gecici();
        protected readonly string Kok = Gecici();
        protected readonly string OnEk;
        protected readonly List<string> Istekler = new List<string>();

        protected MotorTesti()
        {
            // Binding a TcpListener to port 0 lets the OS choose a free port. The port is read
            // back and released before HttpListener registers it as its prefix.
            TcpListener t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            int port = ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            OnEk = "http://127.0.0.1:" + port + "/";
            _dinleyici.Prefixes.Add(OnEk);
            _dinleyici.Start();
            Task.Run(Dinle);
        }

        private async Task Dinle()
        {
            while (true)
            {
                HttpListenerContext c;
                try
                {
                    // Closing the listener in Dispose makes the pending GetContextAsync fail, and
                    // that failure is the loop's only exit.
                    c = await _dinleyici.GetContextAsync();
                }
                catch
                {
                    return;
                }
                // The path is unescaped and stripped of its leading slash, so it matches both the
                // asserted strings such as 1.1/liste.json and the file layout under Kanal.
                string yol = Uri.UnescapeDataString(c.Request.Url.AbsolutePath.TrimStart('/'));
                // The log is locked because this loop runs on a pool thread while Kur clears the
                // same list.
                lock (Istekler)
                {
                    Istekler.Add(yol);
                }
                string dosya = Path.Combine(Kanal, yol);
                if (File.Exists(dosya))
                {
                    byte[] b = File.ReadAllBytes(dosya);
                    c.Response.ContentLength64 = b.Length;
                    c.Response.OutputStream.Write(b, 0, b.Length);
                }
                else
                {
                    // A request for a file that is not under Kanal, such as one from an
                    // unpublished version, gets a 404 with an empty body.
                    c.Response.StatusCode = 404;
                }
                c.Response.Close();
            }
        }

        internal static string Gecici()
        {
            string yol = Path.Combine(Path.GetTempPath(), "lanbevex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(yol);
            return yol;
        }

        internal static Dictionary<string, byte[]> Dosyalar(string ek)
        {
            // Only the exe's content depends on ek, so two versions built from different ek values
            // differ in exactly one file.
            return new Dictionary<string, byte[]>
            {
                { KurulumMotoru.ExeAdi, System.Text.Encoding.UTF8.GetBytes("exe " + ek) },
                { "WeltaniaLauncher.dll", System.Text.Encoding.UTF8.GetBytes("dll") },
                { "veri/ayar.txt", System.Text.Encoding.UTF8.GetBytes("ayar") },
            };
        }

        // Sürümü kanala koyar: dosyaları tek tek, paketini ve listesini; imzasız Manifest'i döner.
        protected Manifest Yayinla(string surum, Dictionary<string, byte[]> dosyalar)
        {
            string klasor = Path.Combine(Kanal, surum);
            Yaz(Path.Combine(klasor, "dosyalar"), dosyalar);
            string zip = Path.Combine(klasor, "launcher.zip");
            Paketle(zip, dosyalar);
            string liste = Path.Combine(klasor, "liste.json");
            // The list, the zip and the loose files all come from the same dictionary. The
            // manifest's digests and sizes are read from the files as written, so the manifest
            // matches the channel exactly.
            File.WriteAllText(liste, ListeJson(surum, dosyalar));
            return new Manifest
            {
                LatestVersion = surum,
                DownloadUrl = OnEk + surum + "/launcher.zip",
                Sha256 = KurulumMotoru.Sha256Dosya(zip),
                Size = new FileInfo(zip).Length,
                ListeUrl = OnEk + surum + "/liste.json",
                ListeSha256 = KurulumMotoru.Sha256Dosya(liste),
                ListeSize = new FileInfo(liste).Length,
                TabanUrl = OnEk + surum + "/dosyalar/",
            };
        }

        internal static void Yaz(string klasor, Dictionary<string, byte[]> dosyalar)
        {
            foreach (KeyValuePair<string, byte[]> d in dosyalar)
            {
                // Keys go through KurulumMotoru.YerelYol, so veri/ayar.txt becomes a nested
                // folder, resolved the same way Kurulu reads it back.
                string hedef = KurulumMotoru.YerelYol(klasor, d.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(hedef));
                File.WriteAllBytes(hedef, d.Value);
            }
        }

        internal static void Paketle(string zip, Dictionary<string, byte[]> dosyalar)
        {
            using (ZipArchive arsiv = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                foreach (KeyValuePair<string, byte[]> d in dosyalar)
                {
                    using (Stream s = arsiv.CreateEntry(d.Key).Open())
                    {
                        s.Write(d.Value, 0, d.Value.Length);
                    }
                }
            }
        }

        internal static string ListeJson(string surum, Dictionary<string, byte[]> dosyalar)
        {
            return new JavaScriptSerializer().Serialize(new
            {
                surum,
                dosyalar = dosyalar.Select(d => new { yol = d.Key, sha256 = KurulumMotoru.Sha256(d.Value), boyut = d.Value.Length }),
            });
        }

        protected KurulumMotoru Motor(bool tamDogrulama = false)
        {
            return new KurulumMotoru(new KurulumMotoru.Ayarlar
            {
                Kok = Kok,
                KanalOnEki = OnEk,
                HttpsZorunlu = false,
                TamDogrulama = tamDogrulama,
            });
        }

        protected Task<KurulumMotoru.Sonuc> Kur(Manifest m, bool tamDogrulama = false)
        {
            // Clearing the log first makes Istekler hold only the requests from this one run.
            lock (Istekler)
            {
                Istekler.Clear();
            }
            return Motor(tamDogrulama).KurAsync(m, CancellationToken.None);
        }

        protected string Kurulu(string yol)
        {
            return File.ReadAllText(KurulumMotoru.YerelYol(Path.Combine(Kok, KurulumMotoru.KlasorAdi), yol));
        }

        public void Dispose()
        {
            _dinleyici.Close();
            Directory.Delete(Kanal, true);
            Directory.Delete(Kok, true);
        }
    }
}
