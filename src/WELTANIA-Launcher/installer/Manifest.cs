/*
 * Manifest holds the fields of the channel's version.json. Cozumle deserializes the JSON and
 * accepts the result only if Signature verifies against a text rebuilt from those fields.
 * Guvenilir then checks that each URL the chosen layout downloads lies under the channel prefix,
 * that each digest is well formed and that each size is positive. A non-empty ListeUrl switches
 * both the signed text and the checks to the list layout.
 */
using System.Web.Script.Serialization;

namespace LanbeVex
{
    // Kanaldaki imzalı sürüm dosyası (version.json).
    public sealed class Manifest
    {
        public string LatestVersion { get; set; }
        public string MinVersion { get; set; }
        public string DownloadUrl { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
        public string InstallerUrl { get; set; }
        public string InstallerSha256 { get; set; }
        public long InstallerSize { get; set; }
        public bool Mandatory { get; set; }
        public string ListeUrl { get; set; }
        public string ListeSha256 { get; set; }
        public long ListeSize { get; set; }
        public string TabanUrl { get; set; }
        public string Signature { get; set; }

        // Dosya listesi olan sürümler parça parça kurulabilir.
        public bool Parcali { get { return !string.IsNullOrEmpty(ListeUrl); } }

        // Sürüm dosyasını okur; okunamazsa ya da imza tutmazsa null döner.
        public static Manifest Cozumle(string json)
        {
            Manifest m;
            try
            {
                m = new JavaScriptSerializer().Deserialize<Manifest>(json);
            }
            catch
            {
                return null;
            }
            if (m == null)
            {
                return null;
            }
            // Which fields are signed depends on Parcali: with a ListeUrl, the list and base
            // fields go through Metin2 as well; otherwise Metin covers only the package and
            // installer fields.
            string metin = m.Parcali
                ? GuncellemeImzasi.Metin2(m.LatestVersion, m.MinVersion, m.DownloadUrl, m.Sha256, m.Size,
                    m.InstallerUrl, m.InstallerSha256, m.InstallerSize, m.Mandatory,
                    m.ListeUrl, m.ListeSha256, m.ListeSize, m.TabanUrl)
                : GuncellemeImzasi.Metin(m.LatestVersion, m.MinVersion, m.DownloadUrl, m.Sha256, m.Size,
                    m.InstallerUrl, m.InstallerSha256, m.InstallerSize, m.Mandatory);
            return GuncellemeImzasi.Dogrula(metin, m.Signature) ? m : null;
        }

        // İndirilecek her adres kanalda, her dijest biçimli, her boyut sıfırdan büyük olmalıdır.
        public bool Guvenilir(string kanalOnEki, bool httpsZorunlu)
        {
            bool tek = GuncellemeImzasi.KanalAdresi(DownloadUrl, kanalOnEki, httpsZorunlu)
                && GuncellemeImzasi.Sha256Bicimi(Sha256)
                && Size > 0;
            // Without a list, only the package URL, digest and size are checked. With a list, a
            // failed package check still returns false before ListeUrl and TabanUrl are examined.
            if (!tek || !Parcali)
            {
                return tek;
            }
            return GuncellemeImzasi.KanalAdresi(ListeUrl, kanalOnEki, httpsZorunlu)
                && GuncellemeImzasi.KanalAdresi(TabanUrl, kanalOnEki, httpsZorunlu)
                && GuncellemeImzasi.Sha256Bicimi(ListeSha256)
                && ListeSize > 0;
        }
    }
}
