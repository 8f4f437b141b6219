/*
 * Tests for rules that need no running server. Manifest.Cozumle must refuse broken JSON and
 * unsigned or wrongly signed manifests, and Guvenilir must accept only channel URLs and
 * well-formed digests. KurulumMotoru.ListeCozumle must refuse a wrong version, unsafe paths or a
 * missing required entry. ZipCikar and KlasoruDogrula must keep only listed files and throw on a
 * content mismatch. Fixtures come from MotorTesti's static helpers, and the disk tests use a fresh
 * temp folder that is deleted in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace LanbeVex.Tests
{
    public class KuralTests
    {
        private const string OnEk = "http://127.0.0.1:8080/";

        private static Manifest Yerel()
        {
            // Sixty-four lowercase characters pass the digest-format check; the Guvenilir test
            // swaps in uppercase to show that case matters.
            string sha = new string('a', 64);
            return new Manifest
            {
                LatestVersion = "1.0",
                DownloadUrl = OnEk + "1.0/launcher.zip",
                Sha256 = sha,
                Size = 10,
                ListeUrl = OnEk + "1.0/liste.json",
                ListeSha256 = sha,
                ListeSize = 10,
                TabanUrl = OnEk + "1.0/dosyalar/",
            };
        }

        [Fact]
        public void Cozumle_ImzasiTutmayaniReddeder()
        {
            Manifest m = Yerel();
            // metin is the text Cozumle rebuilds for a manifest that has a list, so the signature
            // made below covers the right bytes and can fail only because of the key.
            string metin = GuncellemeImzasi.Metin2(m.LatestVersion, m.MinVersion, m.DownloadUrl, m.Sha256, m.Size,
                m.InstallerUrl, m.InstallerSha256, m.InstallerSize, m.Mandatory,
                m.ListeUrl, m.ListeSha256, m.ListeSize, m.TabanUrl);
            JavaScriptSerializer js = new JavaScriptSerializer();

            // An unfinished object makes the serializer throw, which Cozumle turns into null. The
            // next assert sends a valid manifest with no Signature at all.
            Assert.Null(Manifest.Cozumle("{"));
            Assert.Null(Manifest.Cozumle(js.Serialize(m)));
            // A freshly generated key is not the channel's, so even a correctly formed PKCS#1
            // SHA-256 signature from it must be refused.
            using (RSA baska = RSA.Create())
            {
                baska.KeySize = 2048;
                m.Signature = Convert.ToBase64String(baska.SignData(
                    Encoding.UTF8.GetBytes(metin), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
            Assert.Null(Manifest.Cozumle(js.Serialize(m)));
        }

        [Fact]
        public void Guvenilir_YalnizKanaldakiBicimliAdresleriKabulEder()
        {
            // The fixture uses plain http, so the same manifest passes with httpsZorunlu false and
            // fails with it true.
            Assert.True(Yerel().Guvenilir(OnEk, false));
            Assert.False(Yerel().Guvenilir(OnEk, true));
            // Each mutation breaks one rule on its own: a different port leaves the prefix, a
            // dot-dot segment appears in TabanUrl, and an uppercase digest fails the format check.
            foreach (Action<Manifest> boz in new Action<Manifest>[]
            {
                m => m.DownloadUrl = "http://127.0.0.1:9090/launcher.zip",
                m => m.TabanUrl = OnEk + "1.0/../2.0/",
                m => m.ListeSha256 = new string('A', 64),
            })
            {
                Manifest m = Yerel();
                boz(m);
                Assert.False(m.Guvenilir(OnEk, false));
            }
        }

        [Fact]
        public void ListeCozumle_GuvensizListeyiReddeder()
        {
            Func<string[], string> liste = ekler =>
            {
                Dictionary<string, byte[]> d = MotorTesti.Dosyalar("1");
                foreach (string yol in ekler)
                {
                    d[yol] = new byte[1];
                }
                return MotorTesti.ListeJson("1.0", d);
            };

            // The unmodified three-file list is accepted for 1.0 but refused when the caller
            // expects 2.0.
            Assert.Equal(3, KurulumMotoru.ListeCozumle(liste(new string[0]), "1.0").Dosyalar.Count);
            Assert.Null(KurulumMotoru.ListeCozumle(liste(new string[0]), "2.0"));
            // Each added path is refused: a parent segment, a backslash, a path seven segments
            // deep, and a name matching the required dll apart from letter case.
            Assert.Null(KurulumMotoru.ListeCozumle(liste(new[] { "a/../b" }), "1.0"));
            Assert.Null(KurulumMotoru.ListeCozumle(liste(new[] { "a\\b" }), "1.0"));
            Assert.Null(KurulumMotoru.ListeCozumle(liste(new[] { "a/b/c/d/e/f/g" }), "1.0"));
            Assert.Null(KurulumMotoru.ListeCozumle(liste(new[] { "weltanialauncher.DLL" }), "1.0"));
            string ayarSha = KurulumMotoru.Sha256(Encoding.UTF8.GetBytes("ayar"));
            // Upper-casing one entry's digest inside the JSON is enough to reject the whole list.
            Assert.Null(KurulumMotoru.ListeCozumle(liste(new string[0]).Replace(ayarSha, ayarSha.ToUpperInvariant()), "1.0"));

            // Dropping either the exe or the dll from an otherwise valid list makes the list
            // invalid.
            foreach (string zorunlu in new[] { KurulumMotoru.ExeAdi, "WeltaniaLauncher.dll" })
            {
                Dictionary<string, byte[]> d = MotorTesti.Dosyalar("1");
                d.Remove(zorunlu);
                Assert.Null(KurulumMotoru.ListeCozumle(MotorTesti.ListeJson("1.0", d), "1.0"));
            }
        }

        [Fact]
        public void ZipCikar_YalnizListedekileriCikarirBoyutTutmazsaAtar()
        {
            string klasor = MotorTesti.Gecici();
            try
            {
                KurulumMotoru.Liste l = KurulumMotoru.ListeCozumle(MotorTesti.ListeJson("1.0", MotorTesti.Dosyalar("1")), "1.0");
                Dictionary<string, byte[]> paket = MotorTesti.Dosyalar("1");
                paket["fazla.txt"] = new byte[1];
                MotorTesti.Paketle(Path.Combine(klasor, "a.zip"), paket);

                // The zip also carries fazla.txt, which is not in the list; only the three listed
                // files end up on disk.
                KurulumMotoru.ZipCikar(Path.Combine(klasor, "a.zip"), Path.Combine(klasor, "a"), l);
                Assert.Equal("ayar", File.ReadAllText(Path.Combine(klasor, "a", "veri", "ayar.txt")));
                Assert.Equal(3, Directory.GetFiles(Path.Combine(klasor, "a"), "*", SearchOption.AllDirectories).Length);

                paket = MotorTesti.Dosyalar("1");
                // Changing the dll's bytes inside the zip makes extraction throw, because those
                // bytes no longer match the list.
                paket["WeltaniaLauncher.dll"] = Encoding.UTF8.GetBytes("dll2");
                MotorTesti.Paketle(Path.Combine(klasor, "b.zip"), paket);
                Assert.Throws<InvalidOperationException>(() => KurulumMotoru.ZipCikar(Path.Combine(klasor, "b.zip"), Path.Combine(klasor, "b"), l));
            }
            finally
            {
                Directory.Delete(klasor, true);
            }
        }

        [Fact]
        public void KlasoruDogrula_FazlayiSilerDijestTutmazsaAtar()
        {
            string klasor = MotorTesti.Gecici();
            try
            {
                KurulumMotoru.Liste l = KurulumMotoru.ListeCozumle(MotorTesti.ListeJson("1.0", MotorTesti.Dosyalar("1")), "1.0");
                MotorTesti.Yaz(klasor, MotorTesti.Dosyalar("1"));
                File.WriteAllText(Path.Combine(klasor, "fazla.txt"), "x");

                // An unlisted file is deleted rather than treated as an error. A listed file with
                // wrong content throws, and its path appears in the message.
                KurulumMotoru.KlasoruDogrula(klasor, l);
                Assert.False(File.Exists(Path.Combine(klasor, "fazla.txt")));

                File.WriteAllText(Path.Combine(klasor, "WeltaniaLauncher.dll"), "DLL");
                InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => KurulumMotoru.KlasoruDogrula(klasor, l));
                Assert.Equal("Kurulum doğrulanamadı: WeltaniaLauncher.dll", e.Message);
            }
            finally
            {
                Directory.Delete(klasor, true);
            }
        }
    }
}
