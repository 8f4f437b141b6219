/*
 * End-to-end tests that publish versions through MotorTesti's local server and run
 * KurulumMotoru.KurAsync against a fresh root. Each test then inspects the installed files, the
 * Sonuc counters and the recorded request paths. The cases cover a first install from the zip, a
 * list update that fetches only the changed exe, the up-to-date path with and without full
 * verification, and reuse of a leftover staging folder. They also cover the single-file layout and
 * rejections that must leave no folders behind.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace LanbeVex.Tests
{
    public class KurulumTests : MotorTesti
    {
        /// <summary>
        /// Launcher is the installed folder and Yeni the staging folder, both under Kok; Hata
        /// checks that neither exists after a failed run.
        /// </summary>
        private string Launcher { get { return Path.Combine(Kok, KurulumMotoru.KlasorAdi); } }
        private string Yeni { get { return Path.Combine(Kok, KurulumMotoru.YeniAdi); } }

        [Fact]
        public async Task IlkKurulum_PaketIleKurarVeSurumuKaydeder()
        {
            Manifest m = Yayinla("1.0", Dosyalar("1"));

            KurulumMotoru.Sonuc s = await Kur(m);

            // With nothing installed yet, the zip is used, and after the install the staging
            // folder no longer exists.
            Assert.True(s.ZipKullanildi);
            Assert.Equal("exe 1", Kurulu(KurulumMotoru.ExeAdi));
            Assert.Equal("dll", Kurulu("WeltaniaLauncher.dll"));
            Assert.Equal("ayar", Kurulu("veri/ayar.txt"));
            Assert.False(Directory.Exists(Yeni));
            Assert.Equal("1.0", Motor().KuruluSurum());
        }

        [Fact]
        public async Task ParcaliGuncelleme_YalnizDegisenDosyayiIndirir()
        {
            await Kur(Yayinla("1.0", Dosyalar("1")));
            Manifest m = Yayinla("1.1", Dosyalar("2"));

            KurulumMotoru.Sonuc s = await Kur(m);

            Assert.False(s.ZipKullanildi);
            // Dosyalar("2") differs from version 1 only in the exe text, so the only requests are
            // the list and that one file. The old exe is kept under YedekAdi.
            Assert.Equal(new[] { "1.1/liste.json", "1.1/dosyalar/" + KurulumMotoru.ExeAdi }, Istekler);
            Assert.Equal(2, s.Baglandi);
            Assert.Equal("exe 2", Kurulu(KurulumMotoru.ExeAdi));
            Assert.Equal("exe 1", File.ReadAllText(Path.Combine(Kok, KurulumMotoru.YedekAdi, KurulumMotoru.ExeAdi)));
            Assert.Equal("1.1", Motor().KuruluSurum());
        }

        [Fact]
        public async Task ZatenGuncel_HizliKabulTamDogrulamaVeFazlalik()
        {
            Manifest m = Yayinla("1.0", Dosyalar("1"));
            await Kur(m);

            KurulumMotoru.Sonuc s = await Kur(m);
            Assert.True(s.ZatenGuncel);
            // A repeat run fetches only the list, and all three files pass the quick check.
            // Passing tamDogrulama turns that check off, so HizliKabul drops to 0.
            Assert.Equal(3, s.HizliKabul);
            Assert.Equal(new[] { "1.0/liste.json" }, Istekler);

            s = await Kur(m, tamDogrulama: true);
            Assert.True(s.ZatenGuncel);
            Assert.Equal(0, s.HizliKabul);

            string fazla = Path.Combine(Launcher, "fazla.txt");
            File.WriteAllText(fazla, "x");
            // An unlisted file makes the folder count as not up to date; the run removes it and
            // leaves the listed files intact.
            s = await Kur(m);
            Assert.False(s.ZatenGuncel);
            Assert.False(File.Exists(fazla));
            Assert.Equal("exe 1", Kurulu(KurulumMotoru.ExeAdi));
        }

        [Fact]
        public async Task YarimKalan_TamYeniKullanilirBozukSilinir()
        {
            Manifest m = Yayinla("1.0", Dosyalar("1"));
            Yaz(Yeni, Dosyalar("1"));

            KurulumMotoru.Sonuc s = await Kur(m);
            // A complete staging folder is reused file by file, so the zip is never requested.
            // When one staging file is corrupt, the zip is used again and the correct dll is
            // installed.
            Assert.Equal(3, s.YenidenKullanilan);
            Assert.DoesNotContain("1.0/launcher.zip", Istekler);
            Assert.Equal("exe 1", Kurulu(KurulumMotoru.ExeAdi));

            Directory.Delete(Launcher, true);
            Yaz(Yeni, Dosyalar("1"));
            File.WriteAllText(Path.Combine(Yeni, "WeltaniaLauncher.dll"), "DLL");
            s = await Kur(m);
            Assert.True(s.ZipKullanildi);
            Assert.Equal("dll", Kurulu("WeltaniaLauncher.dll"));
        }

        [Fact]
        public async Task TekDosya_YerlestirirAyniysaGuncelYenideYedekler()
        {
            Manifest m = TekDosya("1.0", "1");

            KurulumMotoru.Sonuc s = await Kur(m);
            Assert.True(s.TekDosya);
            Assert.Equal("exe 1", Kurulu(KurulumMotoru.ExeAdi));

            Assert.True((await Kur(m)).ZatenGuncel);

            // In the single-file layout, the previous exe is kept beside the new one with a .bak
            // suffix.
            await Kur(TekDosya("1.1", "2"));
            Assert.Equal("exe 2", Kurulu(KurulumMotoru.ExeAdi));
            Assert.Equal("exe 1", Kurulu(KurulumMotoru.ExeAdi + ".bak"));
        }

        [Fact]
        public async Task Reddedilenler_IletiVerirYarimKurulumBirakmaz()
        {
            Manifest m = Yayinla("1.0", Dosyalar("1"));
            string listeSha = m.ListeSha256;
            m.ListeSha256 = new string('0', 64);
            Hata(await Assert.ThrowsAsync<InvalidOperationException>(() => Kur(m)), "Dosya listesi doğrulanamadı.");

            m.ListeSha256 = listeSha;
            // Each case breaks one thing in turn: a wrong list digest, a declared size one byte
            // smaller than the zip, a wrong zip digest, and a new version whose list lacks the
            // dll. Each case must throw its own message.
            m.Size--;
            Hata(await Assert.ThrowsAsync<InvalidOperationException>(() => Kur(m)), "Dosya beklenenden büyük.");

            m.Size++;
            m.Sha256 = new string('0', 64);
            Hata(await Assert.ThrowsAsync<InvalidOperationException>(() => Kur(m)), "İndirilen paket doğrulanamadı.");

            var dllsiz = Dosyalar("1");
            dllsiz.Remove("WeltaniaLauncher.dll");
            Hata(await Assert.ThrowsAsync<InvalidOperationException>(() => Kur(Yayinla("1.1", dllsiz))), "Dosya listesi geçersiz.");
        }

        private void Hata(InvalidOperationException e, string ileti)
        {
            Assert.Equal(ileti, e.Message);
            Assert.False(Directory.Exists(Launcher));
            Assert.False(Directory.Exists(Yeni));
        }

        // Dosya listesi olmayan sürüm: yalnız WeltaniaLauncher.exe.
        private Manifest TekDosya(string surum, string ek)
        {
            // Publishing the full version still places the exe under dosyalar, so DownloadUrl can
            // point straight at that file, with its digest and size read from disk.
            Yayinla(surum, Dosyalar(ek));
            string exe = Path.Combine(Kanal, surum, "dosyalar", KurulumMotoru.ExeAdi);
            return new Manifest
            {
                LatestVersion = surum,
                DownloadUrl = OnEk + surum + "/dosyalar/" + KurulumMotoru.ExeAdi,
                Sha256 = KurulumMotoru.Sha256Dosya(exe),
                Size = new FileInfo(exe).Length,
            };
        }
    }
}
