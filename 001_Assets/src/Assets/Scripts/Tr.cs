using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// Türkçe isim çekimi: ilgi, yönelme ve belirtme hâli ekleri ismin son ünlüsüne göre
    /// uyumlanır; ünlüyle biten isimlerde araya kaynaştırma ünsüzü (n/y) girer.
    /// </summary>
    public static class Tr
    {
        private const string Vowels = "aeıioöuüAEIİOÖUÜ";
        private static readonly string[] Ones = { "sıfır", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz" };
        private static readonly string[] Tens = { "", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan" };

        /// <summary>
        /// Sondaki RAKAM seslendirilir — "Yolcu 7" için ek "yedi"ye göre seçilir. Sıfırla bitiyorsa
        /// önceki rakamla onlar okunur ("10" → "on", "00" → "yüz"), tek sıfır "sıfır".
        /// </summary>
        private static string Spoken(string name)
        {
            // A null or empty name is read as "a". That gives back-vowel suffixes with a buffer
            // consonant, for example "'nın".
            if (string.IsNullOrEmpty(name)) return "a";
            char c = name[name.Length - 1];
            if (!char.IsDigit(c)) return name;
            int d = c - '0';
            // A nonzero last digit is read as its word. "Yolcu 7" reads "yedi", so Dat gives
            // "Yolcu 7'ye".
            if (d != 0) return Ones[d];
            if (name.Length >= 2 && char.IsDigit(name[name.Length - 2]))
            {
                int t = name[name.Length - 2] - '0';
                // "20" reads "yirmi", so Gen gives "20'nin". "100" ends in "00" and reads "yüz".
                return t == 0 ? "yüz" : Tens[t];
            }
            return "sıfır";
        }

        private static char LastVowel(string s)
        {
            for (int i = s.Length - 1; i >= 0; i--)
            {
                if (Vowels.IndexOf(s[i]) >= 0)
                    return s[i] == 'I' ? 'ı' : char.ToLowerInvariant(s[i]);
            }
            // With no vowel at all, front vowels are used.
            return 'e';
        }

        private static bool EndsVowel(string s) => s.Length > 0 && Vowels.IndexOf(s[s.Length - 1]) >= 0;
        /// <summary>Dar ünlü: a/ı→ı, o/u→u, e/i→i, ö/ü→ü.</summary>
        private static char Narrow(char v) => v switch { 'a' or 'ı' => 'ı', 'o' or 'u' => 'u', 'e' or 'i' => 'i', _ => 'ü' };
        private static char Wide(char v) => v switch { 'a' or 'ı' or 'o' or 'u' => 'a', _ => 'e' };

        /// <summary>
        /// "Ahmet" gives "Ahmet'in". "Ali" ends in a vowel, so n is inserted: "Ali'nin".
        /// </summary>
        public static string Gen(string name) { string s = Spoken(name); return name + "'" + (EndsVowel(s) ? "n" : "") + Narrow(LastVowel(s)) + "n"; }
        public static string Dat(string name) { string s = Spoken(name); return name + "'" + (EndsVowel(s) ? "y" : "") + Wide(LastVowel(s)); }
        public static string Acc(string name) { string s = Spoken(name); return name + "'" + (EndsVowel(s) ? "y" : "") + Narrow(LastVowel(s)); }

        /// <summary>"{0}'in"/"{0}'e"/"{0}'i" kalıplarını isimle doldur; kalan "{0}" yalın isim olur.</summary>
        public static string Fill(string template, string name) =>
            template.Replace("{0}'in", Gen(name)).Replace("{0}'e", Dat(name)).Replace("{0}'i", Acc(name)).Replace("{0}", name);
    }
}
