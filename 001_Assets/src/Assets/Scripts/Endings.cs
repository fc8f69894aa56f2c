/*
 * Supplies the title, story text and unlock hint for each of the 13 ending ids, and marks which
 * endings count as good. Seen endings are recorded as bits in a single PlayerPrefs integer. Ids
 * run from 1 to 13; any other id gets the generic fallback title and empty text and hint.
 */
using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// 13 son: baslik, metin, ipucu ve hangi sonlarin gorulduguna dair
    /// PlayerPrefs'te saklanan bayraklar.
    /// </summary>
    public static class Endings
    {
        /// <summary>
        /// Ids start at 1 because each id is also its bit position in the seen mask; bit 0 is never
        /// used.
        /// </summary>
        public const int Dawn = 1, Shift = 2, Debt = 3, Passengers = 4, Nobody = 5,
                         Wreck = 6, Left = 7, Perfect = 8, Loop = 9,
                         Swallowed = 10, Handover = 11, LineClosed = 12, OldLine = 13;
        public const int Count = 13;

        public static string Title(int e)
        {
            switch (e)
            {
                case Dawn: return "ŞAFAK";
                case Shift: return "VARDİYA BİTTİ";
                case Debt: return "BORÇ";
                case Passengers: return "YOLCU OLDUNUZ";
                case Nobody: return "BOŞ OTOBÜS";
                case Wreck: return "HURDA";
                case Left: return "KARANLIKTA KALANLAR";
                case Perfect: return "KUSURSUZ SEFER";
                case Loop: return "SONSUZ DÖNGÜ";
                case Swallowed: return "YUTULDUNUZ";
                case Handover: return "DEVİR TESLİM";
                case LineClosed: return "HAT KAPANDI";
                case OldLine: return "ESKİ HAT";
                // Unknown ids, including 0, fall back to a generic title.
                default: return "SEFER BİTTİ";
            }
        }

        /// <summary>
        /// The story paragraph shown for an ending, split across concatenated literals; unknown ids
        /// return an empty string.
        /// </summary>
        public static string Text(int e)
        {
            switch (e)
            {
                case Dawn: return "Depo kapısı arkanızdan kapandı. Doğu tarafı ilk kez aydınlanıyor. "
                    + "Hat 13 bu gece sizi bıraktı... herkesi.";
                case Shift: return "Depoya girdiniz. Kasa tamam, defter imzalandı. Ama aynada "
                    + "otobüsün arka koltukları hâlâ dolu görünüyor.";
                case Debt: return "Kasa eksik çıktı. Müdür kapıda bekliyordu: \"Eksiği siz "
                    + "tamamlayacaksınız.\" Yarın gece 03:13'te yine Hat 13'tesiniz.";
                case Passengers: return "O şeyler son durağa ulaştı. Depoya girdiniz ama "
                    + "koltuklarda oturanlar artık sizin yüzlerinizi taşıyor.";
                case Nobody: return "Otobüs depoya kendi kendine girdi. İçinde kimse yoktu. "
                    + "Biletler hâlâ sıcaktı.";
                case Wreck: return "Hat 13'ün otobüsü yol kenarında hurdaya döndü. Farları "
                    + "sabaha kadar yanıp söndü.";
                case Left: return "Kapı kapandığında bazılarınız dışarıdaydı. Sisin içinden hâlâ "
                    + "camı tıklatıyorlar.";
                case Perfect: return "Kimse ölmedi, hiçbir şey son durağa ulaşmadı, kasa taşıyor. "
                    + "Müdür defteri kapattı: \"Hat 13 artık sizin hattınız.\" Bu iyi bir şey mi, bilmiyorsunuz.";
                case Loop: return "Aynı sokaktan onuncu kez geçtiniz. On birincide tabelalarda sizin "
                    + "adınız yazıyordu. Hâlâ oradasınız; her tur biraz daha az hatırlıyorsunuz.";
                case Swallowed: return "Arkadan gelen şey üçüncü kez yetişti ve bu sefer bırakmadı. "
                    + "Hat 13'ün güzergâhında artık bir durak eksik.";
                case Handover: return "Telsizi aldınız. Kemal Usta gülümsedi: 'Teşekkürler. Artık ben "
                    + "inebilirim.' Sandalyesi bir anda boşaldı. Telsiz cızırdadı, sonra sizin sesinizle "
                    + "açıldı: 'Hat 13, beni duyuyor musun? Yeni şoför... hoş geldin.'";
                case LineClosed: return "Telsizin fişini çektiniz. Cızırtı sustu; masadaki adam yavaşça "
                    + "toza dönüştü. Dışarı çıktığınızda gün ağarıyordu ve arkanızda otobüs yoktu. "
                    + "Ertesi gün Hat 13'ün durakları sökülmüştü. Bazen gece 03:13'te uzaklardan "
                    + "hâlâ bir motor sesi geliyor.";
                case OldLine: return "Yanlış yoldan geldiniz. Depo bildiğiniz depo değildi: kapının "
                    + "üstünde 1987'den kalma bir tabela, içeride sıra sıra eski otobüsler. Hepsinin "
                    + "ön camında aynı kâğıt: 'HAT 13 — SON SEFER'. Kasaya baktınız; paralar eski, "
                    + "biletler sizin el yazınızla. Sabah olduğunda yol yine tek şeritti. Ama "
                    + "haritada artık bir kavşak daha var.";
                default: return "";
            }
        }

        /// <summary>
        /// Each hint states in player terms how the matching ending is reached; this class only
        /// stores the text.
        /// </summary>
        public static string Hint(int e)
        {
            switch (e)
            {
                case Dawn: return "Depoya herkesle varın, hiçbir anomaliyi kaçırmayın.";
                case Shift: return "Depoya kasayı doldurarak varın.";
                case Debt: return "Depoya kasa eksikken varın.";
                case Passengers: return "İki anomali son durağa ulaşsın.";
                case Nobody: return "Kimse sağ kalmasın.";
                case Wreck: return "Otobüs hurdaya dönsün.";
                case Left: return "Depo kapısı kapanırken biri dışarıda kalsın.";
                case Perfect: return "Kimse ölmesin, masum indirilmesin, kasa 200₺'yi geçsin.";
                case Loop: return "Döngüden on turda çıkamayın.";
                case Swallowed: return "Kovalayan şey üç kez yetişsin.";
                case Handover: return "Beşinci gecenin sonunda depodaki telsizi alın.";
                case LineClosed: return "Beşinci gecenin sonunda telsizin fişini çekin.";
                case OldLine: return "Son gecede DOĞRU YOL görevinde yanlış yola sapın "
                    + "ve yine de kotayla depoya varın.";
                default: return "";
            }
        }

        /// <summary>İyi (kahraman) sonlar vs kötü — tablette/kartta renk için.</summary>
        public static bool Good(int e)
        {
            // Six ids count as good; every other value, including unknown ids, returns false.
            return e == Dawn || e == Shift || e == Perfect || e == Handover || e == LineClosed || e == OldLine;
        }

        // --- Görülen sonlar (PlayerPrefs bit maskesi) ---
        private const string PrefKey = "sd_endings";
        /// <summary>
        /// A missing key reads as 0, meaning no ending has been seen yet.
        /// </summary>
        public static int SeenMask => PlayerPrefs.GetInt(PrefKey, 0);
        public static bool Seen(int e)
        {
            // Ending 4 tests bit value 1 << 4 = 16; id 0 and negative ids always read as unseen.
            return e > 0 && (SeenMask & (1 << e)) != 0;
        }
        public static int SeenCount
        {
            get
            {
                int m = SeenMask;
                int c = 0;
                // Only bits 1..Count are counted, so bits outside the valid range do not change
                // the total.
                for (int i = 1; i <= Count; i++)
                    if ((m & (1 << i)) != 0) c++;
                return c;
            }
        }
        /// <summary>Yeni keşifse true (toast için).</summary>
        public static bool MarkSeen(int e)
        {
            // Rejects ids outside 1..Count and ids already set, so true is returned only once per
            // ending.
            if (e <= 0 || e > Count || Seen(e)) return false;
            // The new bit is ORed into the stored mask and saved immediately, so the unlock
            // persists right away.
            PlayerPrefs.SetInt(PrefKey, SeenMask | (1 << e));
            PlayerPrefs.Save();
            return true;
        }
    }
}
