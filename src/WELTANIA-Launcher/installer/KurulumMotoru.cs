/*
 * Downloads a launcher release and installs it into a folder under a root directory, checking
 * every file against SHA-256 digests. KurAsync first checks the manifest, then takes one of two
 * routes: a single-executable route, or a list-based route that fetches and validates a file list.
 * On the list route it reuses installed files whose size and digest match, and builds a staging
 * folder either by extracting the full zip or by hard-linking or copying reused files and
 * downloading only the missing ones. The staging folder is verified, the launcher is closed, and
 * the folders are swapped through a backup. Finally a JSON record of paths, digests, sizes and
 * write times is written so the next run can accept unchanged files quickly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace LanbeVex
{
    // Gerçek indirme ve kurulum mantığı; ağır iş iş parçacığı havuzunda koşar.
    public sealed class KurulumMotoru
    {
        /// <summary>
        /// The installed folder, its backup, the staging folder and the install record all sit side
        /// by side under the root, so Degistir can swap folders with Directory.Move.
        /// </summary>
        public const string KlasorAdi = "Launcher";
        public const string YedekAdi = "Launcher.bak";
        public const string YeniAdi = "Launcher.yeni";
        public const string KurulumDosyasi = "Launcher.kurulum.json";
        public const string ExeAdi = "WeltaniaLauncher.exe";

        /// <summary>
        /// Limits enforced by ListeCozumle: at most 5000 entries and a combined declared size of 2
        /// GiB (2147483648 bytes).
        /// </summary>
        public const int EnCokDosya = 5000;
        public const long EnCokToplam = 2147483648L;
        /// <summary>
        /// Limits used by YolGecerli: a relative path may have at most 6 slash-separated parts and
        /// 200 characters in total.
        /// </summary>
        private const int YolEnCokParca = 6;
        private const int YolEnCokUzunluk = 200;

        public sealed class Ayarlar
        {
            /// <summary>
            /// Every folder and record path in the engine is derived from this root, which defaults
            /// to a WELTANIA folder in local application data.
            /// </summary>
            public string Kok { get; set; } = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WELTANIA");
            /// <summary>
            /// Passed to the manifest trust check and to AdresDenetle for each download URL.
            /// </summary>
            public string KanalOnEki { get; set; } = GuncellemeImzasi.KanalOnEki;
            public bool HttpsZorunlu { get; set; } = true;
            // Açıkken kayıtlı zaman damgasıyla hızlı kabul atlanır; her kurulu dosya baştan okunur.
            public bool TamDogrulama { get; set; }
            /// <summary>
            /// Invoked just before the folder swap or executable replacement; the default does
            /// nothing.
            /// </summary>
            public Action KapatLauncher { get; set; } = () => { };
            /// <summary>
            /// Progress callback that receives a status text, a percentage and an optional detail
            /// line such as megabytes done and speed; the default ignores everything.
            /// </summary>
            public Action<string, int, string> Durum { get; set; } = (_, _, _) => { };
            /// <summary>
            /// Used as the HttpClient timeout for every client that Http creates.
            /// </summary>
            public TimeSpan IndirmeZamanAsimi { get; set; } = TimeSpan.FromMinutes(10);
        }

        /// <summary>
        /// Outcome counters filled by KurAsync and its helpers; they only report what happened and
        /// are not read back to make decisions.
        /// </summary>
        public sealed class Sonuc
        {
            public bool ZatenGuncel;
            public bool ZipKullanildi;
            public bool TekDosya;
            /// <summary>
            /// The whole list on the zip route, only the missing files on the per-file route, and 1
            /// on the single-executable route.
            /// </summary>
            public int Indirilen;
            public int YenidenKullanilan;
            /// <summary>
            /// The package size on the zip route, the sum of the missing file sizes on the per-file
            /// route.
            /// </summary>
            public long IndirilenBayt;
            public int ListeDosya;
            // Üç aşamanın ayrı sayıları.
            public int HizliKabul;
            /// <summary>
            /// Incremented when CreateHardLink succeeds; Kopyalandi counts the files that fell back
            /// to File.Copy.
            /// </summary>
            public int Baglandi;
            public int Kopyalandi;
        }

        /// <summary>
        /// One list entry: a relative forward-slash path, a digest that is compared as a string
        /// with the lowercase hex from Sha256Dosya, and the declared size in bytes.
        /// </summary>
        public sealed class ListeDosyasi
        {
            public string Yol = "";
            public string Sha256 = "";
            public long Boyut;
        }

        public sealed class Liste
        {
            public string Surum = "";
            public List<ListeDosyasi> Dosyalar = new List<ListeDosyasi>();
        }

        /// <summary>
        /// Held for the engine's lifetime; the path properties below read Kok on each access, so
        /// every location follows the current root.
        /// </summary>
        private readonly Ayarlar _a;
        public KurulumMotoru(Ayarlar ayarlar) { _a = ayarlar; }

        public string KuruluKlasor { get { return Path.Combine(_a.Kok, KlasorAdi); } }
        public string YedekKlasor { get { return Path.Combine(_a.Kok, YedekAdi); } }
        public string YeniKlasor { get { return Path.Combine(_a.Kok, YeniAdi); } }
        public string KurulumYolu { get { return Path.Combine(_a.Kok, KurulumDosyasi); } }
        public string HedefExe { get { return Path.Combine(KuruluKlasor, ExeAdi); } }

        /// <summary>
        /// Each path part must start with an ASCII letter or digit and continue with up to 99
        /// letters, digits, dots, underscores or hyphens; \A and \z anchor the whole part, so a
        /// trailing newline is not accepted.
        /// </summary>
        private static readonly Regex YolParca = new Regex(@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,99}\z");

        /// <summary>
        /// Accepts only relative forward-slash paths. A backslash is rejected outright, an empty
        /// part from a leading, trailing or doubled slash fails the regex, and ':' is not allowed,
        /// so drive letters cannot appear. For example "Data/app.dll" passes, while "a//b" yields
        /// an empty part and fails.
        /// </summary>
        public static bool YolGecerli(string yol)
        {
            if (string.IsNullOrEmpty(yol) || yol.Length > YolEnCokUzunluk || yol.Contains('\\'))
            {
                return false;
            }
            string[] parca = yol.Split('/');
            // For example "a/b/c/d/e/f/g" splits into 7 parts and is rejected.
            if (parca.Length < 1 || parca.Length > YolEnCokParca)
            {
                return false;
            }
            foreach (string p in parca)
            {
                // Dot segments are refused, so no listed path can climb out of the folder it is
                // combined with.
                if (!YolParca.IsMatch(p) || p == "." || p == "..")
                {
                    return false;
                }
            }
            return true;
        }

        // Dosya listesini çözümler ve güvensizse null döner.
        public static Liste ListeCozumle(string json, string beklenenSurum)
        {
            // Any parse error or unexpected type ends in the catch and yields null, so callers see
            // a single "invalid" outcome.
            try
            {
                // MaxJsonLength is raised to 64 MiB so large lists can be parsed.
                Dictionary<string, object> v = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 }
                    .Deserialize<Dictionary<string, object>>(json);
                // surum must equal the manifest's version string exactly, which ties the list to
                // that release. dosyalar must be a non-empty JSON array of at most EnCokDosya
                // entries.
                if (v == null || !v.TryGetValue("surum", out object s) || s?.ToString() != beklenenSurum
                    || !v.TryGetValue("dosyalar", out object o) || !(o is ArrayList d) || d.Count == 0 || d.Count > EnCokDosya)
                {
                    return null;
                }
                Liste l = new Liste { Surum = beklenenSurum };
                // The set ignores case, so paths that differ only in letter case count as
                // duplicates and cannot map onto the same file on a case-insensitive file system.
                HashSet<string> yollar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                long toplam = 0;
                foreach (object y in d)
                {
                    if (!(y is Dictionary<string, object> f))
                    {
                        return null;
                    }
                    string yol = f.TryGetValue("yol", out object yDeger) ? yDeger?.ToString() : null;
                    string sha = f.TryGetValue("sha256", out object sDeger) ? sDeger?.ToString() : null;
                    if (!YolGecerli(yol) || !GuncellemeImzasi.Sha256Bicimi(sha))
                    {
                        return null;
                    }
                    // boyut is read through ToString and parsed with the invariant culture, so
                    // both JSON numbers and numeric strings are accepted; negative sizes are
                    // rejected.
                    if (!f.TryGetValue("boyut", out object bDeger) ||
                        !long.TryParse(bDeger?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long b) || b < 0)
                    {
                        return null;
                    }
                    if (!yollar.Add(yol))
                    {
                        return null; // yinelenen yol
                    }
                    toplam += b;
                    l.Dosyalar.Add(new ListeDosyasi { Yol = yol, Sha256 = sha, Boyut = b });
                }
                // The list must name both the executable and WeltaniaLauncher.dll at the top level
                // (any case), and the summed sizes must stay within EnCokToplam.
                if (toplam > EnCokToplam || !yollar.Contains(ExeAdi) || !yollar.Contains("WeltaniaLauncher.dll"))
                {
                    return null;
                }
                return l;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Turns a forward-slash path into a local path under kok. It relies on YolGecerli having
        /// rejected rooted paths, because Path.Combine returns a rooted second argument unchanged
        /// and drops kok.
        /// </summary>
        public static string YerelYol(string kok, string yol)
        {
            return Path.Combine(kok, yol.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Steps run in this order: trust check, root creation, moving the working directory out of
        /// the root, then the single-file or list-based route. Both routes close the launcher only
        /// after every download and digest check has passed.
        /// </summary>
        public async Task<Sonuc> KurAsync(Manifest m, CancellationToken ct)
        {
            if (!m.Guvenilir(_a.KanalOnEki, _a.HttpsZorunlu))
            {
                throw new InvalidOperationException("Sürüm dosyası doğrulanamadı.");
            }
            Directory.CreateDirectory(_a.Kok);
            // Çalışma dizini kurulum kökünün içindeyse sonradaki klasör taşıması engellenebilir.
            CalismaDizininiKoru();

            if (!m.Parcali)
            {
                // Tek dosyalı sürümler: tam indirip yerleştir.
                return await TekDosyaKurAsync(m, ct);
            }

            // 1) Dosya listesi indirilip doğrulanır.
            _a.Durum("Dosya listesi alınıyor...", 8, null);
            // The list download is capped at the manifest's declared list size and checked by
            // digest before parsing, so an altered list never reaches ListeCozumle.
            byte[] ham = await IndirBellegeAsync(m.ListeUrl, m.ListeSize, ct);
            if (Sha256(ham) != m.ListeSha256)
            {
                throw new InvalidOperationException("Dosya listesi doğrulanamadı.");
            }
            Liste liste = ListeCozumle(Encoding.UTF8.GetString(ham), m.LatestVersion)
                ?? throw new InvalidOperationException("Dosya listesi geçersiz.");

            var sonuc = new Sonuc { ListeDosya = liste.Dosyalar.Count };

            // 2) Kurulu sürümdeki aynı yollu ve aynı dijestli dosyalar korunur.
            _a.Durum("Kurulu dosyalar denetleniyor...", 10, null);
            // Collects the listed paths whose installed copy can be reused; it is shared with
            // ParcaIleKurAsync later.
            var kullanilabilir = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool kuruluVar = Directory.Exists(KuruluKlasor);
            if (kuruluVar)
            {
                // Kayıttaki dijest, boyut ve zaman tutarsa dosya okunmadan kabul edilir; tutmazsa dijest hesaplanır.
                Dictionary<string, (string d, long b, long z)> kayit = _a.TamDogrulama ? new Dictionary<string, (string, long, long)>() : KuruluKayit();
                // Hashing runs on the thread pool with a cancellation check per file. A file whose
                // length differs from the list is skipped without being hashed, since it cannot
                // match.
                await Task.Run(() =>
                {
                    foreach (ListeDosyasi f in liste.Dosyalar)
                    {
                        ct.ThrowIfCancellationRequested();
                        FileInfo kurulu = new FileInfo(YerelYol(KuruluKlasor, f.Yol));
                        if (kurulu.Exists && kurulu.Length == f.Boyut)
                        {
                            // The fast branch needs the recorded digest and size to equal the list
                            // entry, and the recorded ticks to equal the file's current
                            // LastWriteTimeUtc. A file rewritten since the last record has
                            // different ticks and falls through to hashing.
                            if (kayit.TryGetValue(f.Yol, out var k) && k.d == f.Sha256 && k.b == f.Boyut && k.z == kurulu.LastWriteTimeUtc.Ticks)
                            {
                                kullanilabilir.Add(f.Yol);
                                sonuc.HizliKabul++;
                            }
                            else if (Sha256Dosya(kurulu.FullName) == f.Sha256)
                            {
                                kullanilabilir.Add(f.Yol);
                            }
                        }
                    }
                }, ct);
            }
            List<ListeDosyasi> eksik = new List<ListeDosyasi>();
            foreach (ListeDosyasi f in liste.Dosyalar)
            {
                if (!kullanilabilir.Contains(f.Yol))
                {
                    eksik.Add(f);
                }
            }

            // Kurulu klasörde listede olmayan fazlalık dosya varsa kurulum güncel sayılmaz.
            bool fazlalikVar = kuruluVar && FazlalikVar(KuruluKlasor, liste);
            // Up to date requires three things: nothing missing, no extra files, and a recorded
            // version equal to the manifest version. The record is then rewritten, which refreshes
            // the stored write times.
            if (eksik.Count == 0 && !fazlalikVar && KuruluSurum() == m.LatestVersion)
            {
                sonuc.ZatenGuncel = true;
                sonuc.YenidenKullanilan = liste.Dosyalar.Count;
                KurulumDurumunuYaz(liste);
                return sonuc;
            }

            // 3) Önceki yarım kurulum staging verisi kullanılacaksa yeniden aynı manifest dijestleriyle doğrulanır.
            bool hazir = false;
            // Leftover staging from an interrupted run is reused only if every listed file passes
            // a full digest check, which also deletes unlisted files there. Only
            // InvalidOperationException is caught here; I/O errors propagate.
            if (Directory.Exists(YeniKlasor))
            {
                _a.Durum("Önceki indirme denetleniyor...", 11, null);
                try
                {
                    await Task.Run(() => KlasoruDogrula(YeniKlasor, liste), ct);
                    hazir = true;
                    sonuc.YenidenKullanilan = liste.Dosyalar.Count;
                }
                catch (InvalidOperationException)
                {
                    KlasorSil(YeniKlasor);
                }
            }
            if (!hazir)
            {
                // The free-space check runs before staging is created, so a full disk fails early
                // without leaving a folder behind.
                DiskKontrol(liste);
                Directory.CreateDirectory(YeniKlasor);
                long eksikBayt = 0;
                foreach (ListeDosyasi f in eksik) { eksikBayt += f.Boyut; }
                try
                {
                    // The full zip is chosen when nothing is installed, nothing can be reused, or
                    // the missing bytes exceed the package size. For example, 300 MB missing
                    // against a 250 MB package takes the zip route.
                    if (!kuruluVar || kullanilabilir.Count == 0 || eksikBayt > m.Size)
                    {
                        sonuc.ZipKullanildi = true;
                        sonuc.IndirilenBayt = await ZipIleKurAsync(m, liste, ct);
                        sonuc.Indirilen = liste.Dosyalar.Count;
                    }
                    else
                    {
                        sonuc.IndirilenBayt = await ParcaIleKurAsync(m, liste, eksik, kullanilabilir, sonuc, ct);
                        sonuc.Indirilen = eksik.Count;
                        sonuc.YenidenKullanilan = kullanilabilir.Count;
                    }

                    _a.Durum("Dosya bütünlüğü doğrulanıyor...", 90, null);
                    // Parçalı geçişte dosyalar staging'e girmeden dijestle denetlendi; burada yalnız boyut denetlenir.
                    // Zip yolunda her dosya baştan sona okunur.
                    HashSet<string> dogrulanmis = sonuc.ZipKullanildi ? null : new HashSet<string>(
                        liste.Dosyalar.Select(f => f.Yol), StringComparer.OrdinalIgnoreCase);
                    // Besides checking the files, this pass deletes anything in staging that is
                    // not on the list.
                    await Task.Run(() => KlasoruDogrula(YeniKlasor, liste, dogrulanmis), ct);
                }
                catch
                {
                    // Yarım staging sonraki kurulumda kullanılmasın diye silinir.
                    KlasorSil(YeniKlasor);
                    // The original exception is rethrown after cleanup, so the caller sees the
                    // real cause.
                    throw;
                }
            }

            // 4) Launcher kapanır, kurulum klasörü değiştirilir ve yeni kurulum doğrulanır.
            _a.Durum("Önceki sürüm kapatılıyor...", 93, null);
            // Degistir runs as soon as this callback returns; the retries inside Dene cover files
            // that stay locked briefly afterwards.
            _a.KapatLauncher();
            _a.Durum("Dosyalar yerleştiriliyor...", 95, null);
            try
            {
                Degistir();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // Kilitli dosyalarda kullanıcıya anlaşılır bir ileti verilir.
                throw new InvalidOperationException("Kurulum klasörü değiştirilemedi; bir program dosyaları kullanıyor olabilir. Launcher'ı ve açık pencerelerini kapatıp tekrar deneyin.", e);
            }
            // The record is written after the swap, so its write times come from the files now in
            // the installed folder.
            KurulumDurumunuYaz(liste);
            return sonuc;
        }

        /// <summary>
        /// Downloads the whole package to a temporary file under the root and checks its length and
        /// digest against the manifest. It then extracts the package into staging and returns
        /// m.Size as the bytes downloaded. The finally block deletes the temporary file whether or
        /// not the install succeeded.
        /// </summary>
        private async Task<long> ZipIleKurAsync(Manifest m, Liste liste, CancellationToken ct)
        {
            string zip = Path.Combine(_a.Kok, "Launcher-" + m.LatestVersion + ".zip.indiriliyor");
            try
            {
                // Download progress is mapped onto the 12–80 percent band.
                await IndirDosyayaAsync(m.DownloadUrl, zip, m.Size, ct, "Uygulama indiriliyor...", 12, 80);
                FileInfo zf = new FileInfo(zip);
                if (zf.Length != m.Size || Sha256Dosya(zip) != m.Sha256)
                {
                    throw new InvalidOperationException("İndirilen paket doğrulanamadı.");
                }
                _a.Durum("Dosyalar açılıyor...", 82, null);
                await Task.Run(() => ZipCikar(zip, YeniKlasor, liste), ct);
                return m.Size;
            }
            finally
            {
                try { File.Delete(zip); } catch { }
            }
        }

        // Paketten yalnız listedeki dosyalar çıkarılır; her girişin boyutu listeyle tutmalıdır.
        public static void ZipCikar(string zipYolu, string hedefKlasor, Liste liste)
        {
            // Lookup is case-sensitive here, so an archive entry whose name differs from the
            // listed path only by letter case is skipped.
            Dictionary<string, ListeDosyasi> beklenen = new Dictionary<string, ListeDosyasi>(StringComparer.Ordinal);
            foreach (ListeDosyasi f in liste.Dosyalar)
            {
                beklenen[f.Yol] = f;
            }
            using (ZipArchive arsiv = ZipFile.OpenRead(zipYolu))
            {
                foreach (ZipArchiveEntry e in arsiv.Entries)
                {
                    if (!beklenen.TryGetValue(e.FullName, out ListeDosyasi f))
                    {
                        continue; // "/" ile biten dizin girişleri dahil: listede yoksa atlanır
                    }
                    if (!YolGecerli(e.FullName))
                    {
                        continue; // geçersiz yol atlanır
                    }
                    // Compares the uncompressed size recorded in the archive with the list before
                    // extracting; digests are checked afterwards by KlasoruDogrula.
                    if (e.Length != f.Boyut)
                    {
                        throw new InvalidOperationException("Paket içeriği listeyle tutmuyor: " + e.FullName);
                    }
                    string hedef = YerelYol(hedefKlasor, e.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(hedef));
                    // Overwrite is enabled so any file already at the target is replaced.
                    e.ExtractToFile(hedef, true);
                }
            }
        }

        // Kullanılabilir kurulu dosyalar staging'e bağlanır ya da kopyalanır; yalnız eksik dosyalar tek tek indirilir.
        private async Task<long> ParcaIleKurAsync(Manifest m, Liste liste, List<ListeDosyasi> eksik, HashSet<string> kullanilabilir, Sonuc sonuc, CancellationToken ct)
        {
            // Reused files are placed first, on the thread pool; the downloads below then fill in
            // only what is missing.
            _a.Durum("Mevcut dosyalar bağlanıyor...", 12, null);
            await Task.Run(() =>
            {
                foreach (ListeDosyasi f in liste.Dosyalar)
                {
                    if (!kullanilabilir.Contains(f.Yol))
                    {
                        continue;
                    }
                    ct.ThrowIfCancellationRequested();
                    string kaynak = YerelYol(KuruluKlasor, f.Yol);
                    string hedef = YerelYol(YeniKlasor, f.Yol);
                    Directory.CreateDirectory(Path.GetDirectoryName(hedef));
                    // CreateHardLink fails when the new name already exists, so any stale staging
                    // file is removed first.
                    if (File.Exists(hedef))
                    {
                        File.Delete(hedef);
                    }
                    // Aynı NTFS biriminde sabit bağlantı kurulur; bağlantı kurulamazsa dosya kopyalanır.
                    if (CreateHardLink(hedef, kaynak, IntPtr.Zero))
                    {
                        sonuc.Baglandi++;
                    }
                    else
                    {
                        File.Copy(kaynak, hedef, true);
                        sonuc.Kopyalandi++;
                    }
                }
            }, ct);
            // The total is clamped to 1 so the percentage below cannot divide by zero when every
            // missing file is empty.
            long toplam = eksik.Sum(f => f.Boyut);
            if (toplam <= 0)
            {
                toplam = 1;
            }
            long inen = 0;
            DateTime basla = DateTime.UtcNow;
            foreach (ListeDosyasi f in eksik)
            {
                ct.ThrowIfCancellationRequested();
                string hedef = YerelYol(YeniKlasor, f.Yol);
                Directory.CreateDirectory(Path.GetDirectoryName(hedef));
                // Each segment is escaped on its own and the segments are rejoined with '/', so
                // the slashes stay path separators. For example "Data/app.dll" is appended to
                // TabanUrl as "Data/app.dll".
                string url = m.TabanUrl + string.Join("/", f.Yol.Split('/').Select(Uri.EscapeDataString));
                // Geçici dosyaya indirilir; boyut ve dijest tutmadan staging'e girmez.
                string gecici = hedef + ".indiriliyor";
                // A null label turns off per-file progress; the loop reports overall progress
                // instead.
                await IndirDosyayaAsync(url, gecici, f.Boyut, ct, null, 0, 0);
                if (new FileInfo(gecici).Length != f.Boyut || Sha256Dosya(gecici) != f.Sha256)
                {
                    try { File.Delete(gecici); } catch { }
                    throw new InvalidOperationException("İndirilen dosya doğrulanamadı: " + f.Yol);
                }
                File.Move(gecici, hedef);
                inen += f.Boyut;
                double gecenSn = (DateTime.UtcNow - basla).TotalSeconds;
                double inenMB = inen / 1048576.0;
                // The percentage runs from 15 to 85. For example, 30 MB done out of 120 MB missing
                // gives 15 + 30·70/120 = 15 + 17 = 32 after truncation.
                _a.Durum("Değişen dosyalar indiriliyor...",
                         15 + (int)(inen * 70 / toplam),
                         string.Format("{0:F1} MB / {1:F1} MB", inenMB, toplam / 1048576.0) +
                             (gecenSn > 0.5 ? string.Format(" · {0:F1} MB/sn", inenMB / gecenSn) : ""));
            }
            return inen;
        }

        // Listedeki her dosya denetlenir; listede olmayan dosyalar silinir, staging birebir listedekilerden oluşur.
        public static void KlasoruDogrula(string klasor, Liste liste)
        {
            KlasoruDogrula(klasor, liste, null);
        }

        /// <summary>
        /// For the files named in dogrulanmis, only existence and length are compared; all other
        /// files are also hashed. The first failure throws InvalidOperationException, before
        /// anything is deleted.
        /// </summary>
        public static void KlasoruDogrula(string klasor, Liste liste, HashSet<string> dogrulanmis)
        {
            HashSet<string> yollar = new HashSet<string>(liste.Dosyalar.Select(f => f.Yol), StringComparer.OrdinalIgnoreCase);
            foreach (ListeDosyasi f in liste.Dosyalar)
            {
                string yol = YerelYol(klasor, f.Yol);
                FileInfo bilgi = new FileInfo(yol);
                if (!bilgi.Exists || bilgi.Length != f.Boyut || (!(dogrulanmis != null && dogrulanmis.Contains(f.Yol)) && Sha256Dosya(yol) != f.Sha256))
                {
                    throw new InvalidOperationException("Kurulum doğrulanamadı: " + f.Yol);
                }
            }
            // Second pass: deletes every file whose relative path is not listed, compared without
            // regard to case. Empty directories are left in place.
            foreach (string dosya in Directory.EnumerateFiles(klasor, "*", SearchOption.AllDirectories))
            {
                // For example, the folder "C:\R\Launcher.yeni" and the file
                // "C:\R\Launcher.yeni\Data\a.dll" give "Data/a.dll".
                string goreli = dosya.Substring(klasor.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace('\\', '/');
                if (!yollar.Contains(goreli))
                {
                    File.Delete(dosya);
                }
            }
        }

        // Klasörde listede olmayan bir dosya kalmış mı?
        public static bool FazlalikVar(string klasor, Liste liste)
        {
            // Uses the same relative-path mapping as KlasoruDogrula, but stops at the first
            // unlisted file instead of deleting it.
            HashSet<string> yollar = new HashSet<string>(liste.Dosyalar.Select(f => f.Yol), StringComparer.OrdinalIgnoreCase);
            foreach (string dosya in Directory.EnumerateFiles(klasor, "*", SearchOption.AllDirectories))
            {
                string goreli = dosya.Substring(klasor.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace('\\', '/');
                if (!yollar.Contains(goreli))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Deletes the old backup, moves the installed folder to the backup, then moves staging
        /// into place. If the last move fails and the installed folder is gone, the backup is moved
        /// back and the error is rethrown. After a successful swap the backup is kept.
        /// </summary>
        private void Degistir()
        {
            Dene(() => KlasorSil(YedekKlasor));
            bool eskiVar = Directory.Exists(KuruluKlasor);
            if (eskiVar)
            {
                Dene(() => Directory.Move(KuruluKlasor, YedekKlasor));
            }
            try
            {
                Dene(() => Directory.Move(YeniKlasor, KuruluKlasor));
            }
            catch
            {
                // Eski kurulumu geri almaya çalış; başarısız olursa atma.
                if (eskiVar && !Directory.Exists(KuruluKlasor))
                {
                    try { Directory.Move(YedekKlasor, KuruluKlasor); } catch { }
                }
                throw;
            }
        }

        // Çalışma dizini kurulum kökündeyse klasör taşınamaz; geçici klasöre çıkılır.
        private void CalismaDizininiKoru()
        {
            // Any failure while checking or changing the directory is swallowed, and the install
            // continues.
            try
            {
                // Both paths are normalised and trailing separators trimmed so that "root" and
                // "root\" compare equal. The prefix test appends a separator, so a sibling folder
                // such as "rootOld" does not match.
                string gecerli = Path.GetFullPath(Directory.GetCurrentDirectory()).TrimEnd(Path.DirectorySeparatorChar);
                string kok = Path.GetFullPath(_a.Kok).TrimEnd(Path.DirectorySeparatorChar);
                if (gecerli.Equals(kok, StringComparison.OrdinalIgnoreCase)
                    || gecerli.StartsWith(kok + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    Directory.SetCurrentDirectory(Path.GetTempPath());
                }
            }
            catch { }
        }

        // Dosya kilitleri için kısa aralıklarla tekrar dener.
        private static void Dene(Action a)
        {
            // Allows up to eight attempts. After each of the first seven failures with IOException
            // or UnauthorizedAccessException it sleeps 500, 1000, … 3500 ms (14 s in total); the
            // eighth failure propagates. Any other exception propagates at once.
            for (int deneme = 0; ; deneme++)
            {
                try { a(); break; }
                catch (IOException) when (deneme < 7) { Thread.Sleep(500 * (deneme + 1)); }
                catch (UnauthorizedAccessException) when (deneme < 7) { Thread.Sleep(500 * (deneme + 1)); }
            }
        }

        private static void KlasorSil(string klasor)
        {
            if (!Directory.Exists(klasor))
            {
                return;
            }
            foreach (string dosya in Directory.EnumerateFiles(klasor, "*", SearchOption.AllDirectories))
            {
                // Attributes are reset to Normal first so read-only files do not block the
                // recursive delete.
                File.SetAttributes(dosya, FileAttributes.Normal);
            }
            Directory.Delete(klasor, true);
        }

        private void DiskKontrol(Liste liste)
        {
            // Requires twice the total listed size plus 200 MB. For example, a 500 MB list needs
            // 1200 MB free on the root's drive.
            long gerekli = liste.Dosyalar.Sum(f => f.Boyut) * 2 + 200L * 1048576;
            try
            {
                DriveInfo surucu = new DriveInfo(Path.GetPathRoot(_a.Kok));
                if (surucu.AvailableFreeSpace < gerekli)
                {
                    throw new InvalidOperationException("Diskte yeterli yer yok (gereken " + (gerekli / 1048576) + " MB).");
                }
            }
            catch (ArgumentException) { }
        }

        /// <summary>
        /// Builds the JSON by hand. YolGecerli leaves paths with no quotes or backslashes, so they
        /// are written without escaping.
        /// </summary>
        private void KurulumDurumunuYaz(Liste liste)
        {
            var dosyalarla = new StringBuilder();
            dosyalarla.Append("{\"surum\":\"").Append(liste.Surum).Append("\",\"dosyalar\":[");
            bool ilk = true;
            foreach (ListeDosyasi f in liste.Dosyalar)
            {
                // Zaman damgası yalnızca aynı kurulum dizininde hızlı sınama kararı için kaydedilir; kanalın hash'ine girmez.
                FileInfo bilgi = new FileInfo(YerelYol(KuruluKlasor, f.Yol));
                if (!ilk)
                {
                    dosyalarla.Append(',');
                }
                ilk = false;
                // A file that does not exist is recorded with zaman 0; the fast check only
                // considers files that exist.
                dosyalarla.Append("{\"yol\":\"").Append(f.Yol)
                    .Append("\",\"sha256\":\"").Append(f.Sha256)
                    .Append("\",\"boyut\":").Append(f.Boyut)
                    .Append(",\"zaman\":").Append(bilgi.Exists ? bilgi.LastWriteTimeUtc.Ticks : 0)
                    .Append('}');
            }
            dosyalarla.Append("]}");
            // The text goes to a side file first and then replaces the record by delete and
            // rename, so the record itself is never half-written.
            string gecici = KurulumYolu + ".yeni";
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(gecici, dosyalarla.ToString(), new UTF8Encoding(false));
            if (File.Exists(KurulumYolu))
            {
                File.Delete(KurulumYolu);
            }
            File.Move(gecici, KurulumYolu);
        }

        /// <summary>
        /// Reads the previous record into a map from path to (digest, size, ticks). Entries that
        /// lack a field or have unparsable numbers are skipped. Any error empties the whole map, so
        /// every file falls back to hashing.
        /// </summary>
        private Dictionary<string, (string d, long b, long z)> KuruluKayit()
        {
            var k = new Dictionary<string, (string, long, long)>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(KurulumYolu))
                {
                    return k;
                }
                var v = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(File.ReadAllText(KurulumYolu));
                if (v == null || !(v.TryGetValue("dosyalar", out object o) && o is ArrayList d))
                {
                    return k;
                }
                foreach (object y in d)
                {
                    var f = y as Dictionary<string, object>;
                    if (f == null)
                    {
                        continue;
                    }
                    var yol = f.TryGetValue("yol", out object yDeger) ? yDeger?.ToString() : null;
                    var sha = f.TryGetValue("sha256", out object sDeger) ? sDeger?.ToString() : null;
                    if (yol != null && sha != null && f.TryGetValue("boyut", out object bDeger) && f.TryGetValue("zaman", out object zDeger)
                        && long.TryParse(bDeger?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long b)
                        && long.TryParse(zDeger?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long z))
                    {
                        // A later duplicate path overwrites an earlier one.
                        k[yol] = (sha, b, z);
                    }
                }
            }
            catch
            {
                k.Clear();
            }
            return k;
        }

        /// <summary>
        /// Returns null when the record is absent or unreadable, or has no surum value.
        /// </summary>
        public string KuruluSurum()
        {
            try
            {
                if (!File.Exists(KurulumYolu))
                {
                    return null;
                }
                var v = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(File.ReadAllText(KurulumYolu));
                return v != null && v.TryGetValue("surum", out object s) ? s?.ToString() : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Single-executable route. The existing exe counts as current when its digest matches the
        /// manifest. Otherwise the new exe is downloaded to a temporary file and verified, the
        /// launcher is closed, the old exe is renamed to .bak, and the new one is moved in. The
        /// install record is then deleted, so a later list-based run neither reports up to date nor
        /// uses fast acceptance.
        /// </summary>
        private async Task<Sonuc> TekDosyaKurAsync(Manifest m, CancellationToken ct)
        {
            Sonuc sonuc = new Sonuc { TekDosya = true, ListeDosya = 1 };
            Directory.CreateDirectory(KuruluKlasor);
            if (File.Exists(HedefExe) && Sha256Dosya(HedefExe) == m.Sha256)
            {
                sonuc.ZatenGuncel = true;
                return sonuc;
            }
            string gecici = Path.Combine(_a.Kok, "Launcher-" + m.LatestVersion + ".exe.indiriliyor");
            await IndirDosyayaAsync(m.DownloadUrl, gecici, m.Size, ct, "Uygulama indiriliyor...", 10, 90);
            FileInfo gf = new FileInfo(gecici);
            if (gf.Length != m.Size || Sha256Dosya(gecici) != m.Sha256)
            {
                try { File.Delete(gecici); } catch { }
                throw new InvalidOperationException("İndirilen dosya bütünlük doğrulamasından geçemedi.");
            }
            _a.Durum("Önceki sürüm kapatılıyor...", 93, null);
            _a.KapatLauncher();
            _a.Durum("Dosyalar yerleştiriliyor...", 95, null);
            if (File.Exists(HedefExe))
            {
                string eski = HedefExe + ".bak";
                try { if (File.Exists(eski)) { File.Delete(eski); } } catch { }
                // Failures while renaming are ignored here; if the old exe is still in place, the
                // File.Move below throws because the target exists.
                try { File.Move(HedefExe, eski); } catch { }
            }
            File.Move(gecici, HedefExe);
            try { File.Delete(KurulumYolu); } catch { }
            sonuc.Indirilen = 1;
            sonuc.IndirilenBayt = m.Size;
            return sonuc;
        }

        /// <summary>
        /// Sets the process-wide ServicePointManager protocols to TLS 1.2 or 1.3 on every call and
        /// returns a new client, which the caller disposes.
        /// </summary>
        private HttpClient Http()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            return new HttpClient { Timeout = _a.IndirmeZamanAsimi };
        }

        /// <summary>
        /// Reads the body in 80 KiB chunks and throws once the total would exceed enCok. A shorter
        /// body is returned as is and left to the caller's digest check.
        /// </summary>
        private async Task<byte[]> IndirBellegeAsync(string adres, long enCok, CancellationToken ct)
        {
            AdresDenetle(adres);
            using (HttpClient http = Http())
            using (HttpResponseMessage yanit = await http.GetAsync(adres, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                // A non-success status throws HttpRequestException before any body is read.
                yanit.EnsureSuccessStatusCode();
                using (Stream giris = await yanit.Content.ReadAsStreamAsync())
                using (MemoryStream cikis = new MemoryStream())
                {
                    byte[] tampon = new byte[81920];
                    int okunan;
                    while ((okunan = await giris.ReadAsync(tampon, 0, tampon.Length, ct)) > 0)
                    {
                        if (cikis.Length + okunan > enCok)
                        {
                            throw new InvalidOperationException("Dosya beklenenden büyük.");
                        }
                        cikis.Write(tampon, 0, okunan);
                    }
                    return cikis.ToArray();
                }
            }
        }

        /// <summary>
        /// Streams into hedef, creating or truncating it, and aborts as soon as the running count
        /// passes beklenen, before that chunk is written. Progress is reported at most about every
        /// 100 ms, mapped linearly onto bandBas..bandSon. For example, band 12–80 with half the
        /// bytes received gives 12 + 34 = 46.
        /// </summary>
        private async Task IndirDosyayaAsync(string adres, string hedef, long beklenen, CancellationToken ct, string etiket, int bandBas, int bandSon)
        {
            AdresDenetle(adres);
            using (HttpClient http = Http())
            using (HttpResponseMessage yanit = await http.GetAsync(adres, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                yanit.EnsureSuccessStatusCode();
                using (Stream giris = await yanit.Content.ReadAsStreamAsync())
                using (FileStream cikis = new FileStream(hedef, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] tampon = new byte[81920];
                    long inen = 0;
                    int okunan;
                    DateTime basla = DateTime.UtcNow;
                    DateTime son = basla;
                    while ((okunan = await giris.ReadAsync(tampon, 0, tampon.Length, ct)) > 0)
                    {
                        inen += okunan;
                        if (inen > beklenen)
                        {
                            throw new InvalidOperationException("Dosya beklenenden büyük.");
                        }
                        await cikis.WriteAsync(tampon, 0, okunan, ct);
                        if (etiket != null && (DateTime.UtcNow - son).TotalMilliseconds > 100)
                        {
                            double inenMB = inen / 1048576.0;
                            double gecenSn = (DateTime.UtcNow - basla).TotalSeconds;
                            _a.Durum(etiket,
                                     bandBas + (int)(inen * (bandSon - bandBas) / Math.Max(1, beklenen)),
                                     string.Format("{0:F1} MB / {1:F1} MB", inenMB, beklenen / 1048576.0) +
                                         (gecenSn > 0.5 ? string.Format(" · {0:F1} MB/sn", inenMB / gecenSn) : ""));
                            son = DateTime.UtcNow;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every download URL passes through the channel check with the configured prefix and HTTPS
        /// setting before any request is made.
        /// </summary>
        private void AdresDenetle(string adres)
        {
            if (!GuncellemeImzasi.KanalAdresi(adres, _a.KanalOnEki, _a.HttpsZorunlu))
            {
                throw new InvalidOperationException("Kanal dışı adres.");
            }
        }

        /// <summary>
        /// Produces lowercase hex with no separators (64 characters), the form compared against
        /// list and manifest digests.
        /// </summary>
        public static string Sha256(byte[] veri)
        {
            using (SHA256 s = SHA256.Create())
            {
                return BitConverter.ToString(s.ComputeHash(veri)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Streams the file with a 1 MiB buffer and FileShare.Read, so other readers are allowed
        /// while it is hashed.
        /// </summary>
        public static string Sha256Dosya(string yol)
        {
            using (SHA256 s = SHA256.Create())
            using (FileStream akis = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576))
            {
                return BitConverter.ToString(s.ComputeHash(akis)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Win32 CreateHardLink takes the new name first and the existing file second, and returns
        /// false on failure, for example across volumes; the caller then copies the file instead.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);
    }
}
