/*
 * Builds and checks signed update manifests. Metin and Metin2 join the manifest fields into
 * newline-separated text under a version header, and Dogrula verifies an RSA SHA-256 PKCS#1 v1.5
 * signature over that text's UTF-8 bytes using the embedded public key. KanalAdresi limits URLs to
 * a prefix and a scheme, and Sha256Bicimi checks the shape of a digest. The caller must rebuild
 * the text from the same fields in the same order that was signed, or verification fails.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace LanbeVex
{
    public partial class App : Application
    {
    }

    internal static class GuncellemeImzasi
    {
        public const string KanalOnEki = "https://updates.example/launcher/";

        /// <summary>
        /// The RSA public key's modulus and exponent, each base64, which Dogrula decodes into
        /// RSAParameters.
        /// </summary>
        private const string AcikAnahtarModulus = "t75Qrt6mWLr82YGj1tImkIB/U8VCxEUK008sUM0cx1obiwj12U0VdTtV87WLFsAmW8TDF8EmPmY1t5HpiLhzlpQN1ZZ1a9k2udDJ8BMgwviBI7ZDn30zjrvVfUI+Lr/zl0nOtDknirHHVzhmMTQCJ9Je7hJdgAogckd7/nJqWwUDER/Pev3bg4+JyGWU3/8YXV07RemUB+Qc94Mhuf96+CgCg/m402GaeThM03Pnze6fI6Xp3PN55OfJSCGwX6z08xlxP2akefBQ9GUbKRyqT0cbGUx3vnbtQbpBKjrUFQcyugeWv0xfeJlV8RoWtXuKPVQNN7KqO/oxXaLpRuLOTOx9Ga37XwJtZWujUNjdKB5A9KjTzFss6TOSGDj86c8Dn8j7IIimGinijoHMOPU/pqAYyfhxXVdIgo6oZDl2JcV+7Xwfn1e1nnfz4ydf0IIB0bxNdo61i6CEHGQAA6G7GToLJ5DH/+kwoOPDzUtMy66eyBBzhOSZVgkI1M5ygUMD";
        private const string AcikAnahtarUs = "AQAB";

        public static string Metin(
            string surum,
            string enDusukSurum,
            string indirmeAdresi,
            string sha256,
            long boyut,
            string kurulumAdresi,
            string kurulumSha256,
            long kurulumBoyutu,
            bool zorunlu)
        {
            // The field order and number formatting are part of the signed text. With the
            // invariant culture a size of 1048576 always renders as "1048576", never with group
            // separators, and zorunlu renders as "1" or "0".
            return string.Join("\n", new string[]
            {
                "WELTANIA-LAUNCHER-MANIFEST-1",
                surum,
                enDusukSurum,
                indirmeAdresi,
                sha256,
                boyut.ToString(CultureInfo.InvariantCulture),
                kurulumAdresi,
                kurulumSha256,
                kurulumBoyutu.ToString(CultureInfo.InvariantCulture),
                zorunlu ? "1" : "0",
            });
        }

        /// <summary>
        /// Keeps the first nine fields of Metin and adds the list address, hash and size plus a
        /// base address. Because the header line differs, a signature over one layout never matches
        /// text built by the other.
        /// </summary>
        public static string Metin2(
            string surum,
            string enDusukSurum,
            string indirmeAdresi,
            string sha256,
            long boyut,
            string kurulumAdresi,
            string kurulumSha256,
            long kurulumBoyutu,
            bool zorunlu,
            string listeAdresi,
            string listeSha256,
            long listeBoyutu,
            string tabanAdresi)
        {
            return string.Join("\n", new string[]
            {
                "WELTANIA-LAUNCHER-MANIFEST-2",
                surum,
                enDusukSurum,
                indirmeAdresi,
                sha256,
                boyut.ToString(CultureInfo.InvariantCulture),
                kurulumAdresi,
                kurulumSha256,
                kurulumBoyutu.ToString(CultureInfo.InvariantCulture),
                zorunlu ? "1" : "0",
                listeAdresi,
                listeSha256,
                listeBoyutu.ToString(CultureInfo.InvariantCulture),
                tabanAdresi,
            });
        }

        public static bool Dogrula(string metin, string imzaBase64)
        {
            // A null or empty signature is rejected before any key import or hashing.
            if (string.IsNullOrEmpty(imzaBase64))
            {
                return false;
            }

            try
            {
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Convert.FromBase64String(AcikAnahtarModulus),
                        Exponent = Convert.FromBase64String(AcikAnahtarUs),
                    });

                    // A null metin or a malformed base64 signature throws here; the catch below
                    // turns that into false.
                    return rsa.VerifyData(
                        Encoding.UTF8.GetBytes(metin),
                        Convert.FromBase64String(imzaBase64),
                        HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1);
                }
            }
            catch
            {
                // Any exception, including one from key import, counts as a failed check, so true
                // means only a verified signature.
                return false;
            }
        }

        public static bool KanalAdresi(string adres)
        {
            // The default path always requires HTTPS and the KanalOnEki prefix.
            return KanalAdresi(adres, KanalOnEki, true);
        }

        public static bool KanalAdresi(string adres, string onek, bool httpsZorunlu)
        {
            return adres != null
                && adres.StartsWith(onek, StringComparison.Ordinal)
                && !adres.Contains("..")
                && Uri.TryCreate(adres, UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttps
                    || (!httpsZorunlu && uri.Scheme == Uri.UriSchemeHttp
                        && uri.Host == "127.0.0.1"));
        }

        public static bool Sha256Bicimi(string deger)
        {
            // Requires exactly 64 lowercase hex characters. A digest containing "A" fails, so
            // compare against lowercase hex output.
            return deger != null
                && deger.Length == 64
                && deger.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        }
    }
}
