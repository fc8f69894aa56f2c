/*
 * Keeps the campaign's fixed data for each night and its saved progress. Nights 1 to 5 are story
 * nights; any other value takes the default branch of the switch lookups. Progress lives in three
 * PlayerPrefs integers: the highest night the player can pick, plus two bitmasks, one for finished
 * nights and one for found notes, where bit n stands for night n. Complete and MarkNote are the
 * only writers, and each calls PlayerPrefs.Save itself. Every other member is a pure lookup by
 * night number.
 */
using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// Hikâye: 1..5. geceler ve 0 = serbest sefer. Açılan geceler, bitirilen geceler ve bulunan
    /// notlar PlayerPrefs'te saklanır. Kemal Usta'nın notları 1..4. gecelerde; final masası 5. gecede.
    /// </summary>
    public static class Campaign
    {
        public const int Nights = 5;

        /// <summary>
        /// KDone and KNotes are bitmasks keyed by the night number itself, so bit 0 is never set.
        /// KUnlocked stores a plain night number.
        /// </summary>
        const string KUnlocked = "sd_night_unlocked", KDone = "sd_nights_done", KNotes = "sd_notes_found";

        /// <summary>Seçilebilen en yüksek gece (en az 1).</summary>
        public static int Unlocked => Mathf.Clamp(PlayerPrefs.GetInt(KUnlocked, 1), 1, Nights);

        /// <summary>Gece iyi sonla bitti: sonraki gece açılır. İlk kez bitirildiyse true.</summary>
        public static bool Complete(int night)
        {
            // The free run (0) and out-of-range nights return false and leave PlayerPrefs
            // untouched.
            if (night < 1 || night > Nights) return false;
            int done = PlayerPrefs.GetInt(KDone, 0);
            // first is true only if the night's bit was clear. For example, done = 2 (night 1
            // finished) and night = 2 gives 2 & 4 = 0, so first is true and the mask becomes 6.
            bool first = (done & (1 << night)) == 0;
            PlayerPrefs.SetInt(KDone, done | (1 << night));
            // The unlock value only ever rises and never passes Nights. Finishing night 5 unlocks
            // nothing, and finishing night 1 again while night 3 is open leaves it at 3.
            if (night < Nights && Unlocked < night + 1) PlayerPrefs.SetInt(KUnlocked, night + 1);
            PlayerPrefs.Save();
            // The bit and the unlock are rewritten on every good finish, but the return value
            // tells the caller whether this is the first one.
            return first;
        }

        /// <summary>
        /// Any night outside 1..5, including 0, gets the free-run title.
        /// </summary>
        public static string Name(int night)
        {
            switch (night)
            {
                case 1: return "Gece 1 · İlk Vardiya";
                case 2: return "Gece 2 · Yalancı Tabela";
                case 3: return "Gece 3 · Davetsiz";
                case 4: return "Gece 4 · Durak 13";
                case 5: return "Gece 5 · Son Durak";
                default: return "Serbest Sefer";
            }
        }

        /// <summary>
        /// One-line description per night. As with Name, unknown nights read as the free run.
        /// </summary>
        public static string Blurb(int night)
        {
            switch (night)
            {
                case 1: return "Kemal Usta'nın hattında ilk gece. Tabelalar doğru söylüyor.";
                case 2: return "Kıpırdamayan yolcular ve tersten yazılmış tabelalar.";
                case 3: return "Sayaçta olmayan biri arka koltukta oturuyor.";
                case 4: return "Haritada olmayan bir durak. Kapıyı açmayın.";
                case 5: return "Son sefer. Depo kapısı kilitli, masada bir telsiz bekliyor.";
                default: return "Hikâyesiz sefer: rastgele güzergâh, kota ve yönetmelik.";
            }
        }

        /// <summary>Sefer başındaki satırlar (GameUI.IntroLines gibi: önce saat ve yer, sonra merkez).</summary>
        public static string[] Intro(int night)
        {
            // Each call builds a new four-line array, so a caller can keep or change it without
            // affecting later calls.
            switch (night)
            {
                case 1: return new[]
                {
                    "03:13 — Hat 13, birinci gece.",
                    "Merkez: \"Kemal Usta bu hattı otuz yıl sürdü. Dün gece depoya dönmedi.\"",
                    "Merkez: \"Yönetmelik şoför koltuğunun yanında. Duraklarda durun, biletlere bakın.\"",
                    "Merkez: \"Kasayı depoya getirin. Otobüste bir şey bulursanız... okuyun.\""
                };
                case 2: return new[]
                {
                    "03:13 — Hat 13, ikinci gece.",
                    "Merkez: \"Kavşaklarda dikkat. Tabelalardan biri yalan söyleyebilir.\"",
                    "Merkez: \"Kıpırdamayan, nefes almayan yolcuyu otobüse almayın.\"",
                    "Merkez: \"Semti telsizden sorun. Başka hiçbir sese güvenmeyin.\""
                };
                case 3: return new[]
                {
                    "03:13 — Hat 13, üçüncü gece.",
                    "Merkez: \"Sayaç kaç diyorsa otobüste o kadar yolcu vardır.\"",
                    "Merkez: \"Fazlası varsa... o yolcu bizden değildir.\"",
                    "Merkez: \"Arka koltuklara sık sık bakın.\""
                };
                case 4: return new[]
                {
                    "03:13 — Hat 13, dördüncü gece.",
                    "Merkez: \"Güzergâhta on üç numaralı durak yoktur.\"",
                    "Merkez: \"Orada bekleyen görürseniz durmayın. Kapıyı asla açmayın.\"",
                    "Merkez: \"Kemal Usta o durakta kapıyı açmıştı.\""
                };
                case 5: return new[]
                {
                    "03:13 — Hat 13, son gece.",
                    "Merkez: \"Bu gece depo kapısı kilitli olabilir. Şalter kapının yanında.\"",
                    "Merkez: \"Kimseyi dışarıda bırakmayın. Karanlıktakiler bakınca durur.\"",
                    "Merkez: \"Depoda... biri sizi bekliyor.\""
                };
                default: return new[]
                {
                    "03:13 — Hat 13 garajı.",
                    "Merkez: \"Son sefer sizde. Duraklarda durun, biletleri kontrol edin.\"",
                    "Merkez: \"Yönetmeliğe uyun. Ne görürseniz görün... yönetmeliğe uyun.\"",
                    "Merkez: \"Kasayı depoya eksiksiz getirin. Ve birbirinizi bırakmayın.\""
                };
            }
        }

        /// <summary>Yönetmelik sayfasında "bu geceye özel" satırı; serbest seferde yok.</summary>
        public static string NightRule(int night)
        {
            // The free run and any night outside 1..5 get null, not an empty string, so a caller
            // that shows this line needs a null check.
            switch (night)
            {
                case 1: return "Tabelalar bu gece yalan söylemez: kavşakta telsizin dediği semte girin.";
                case 2: return "Kıpırdamayan, nefes almayan yolcuyu alma. Yazısı ters tabelaya inanma.";
                case 3: return "Sayaçta olmayan yolcu arka koltukta belirir: onu koltuğundan kaldır [G].";
                case 4: return "Durak 13'te (ilk duraktan önce) durma, kapıyı asla açma.";
                case 5: return "Depo kapısı kilitli: şalteri indirin, herkes otobüse binsin, sonra masadaki telsize gidin.";
                default: return null;
            }
        }

        /// <summary>
        /// Indexed by night number. Index 0 holds the free-run base, and nights 1 to 5 rise from 80
        /// to 160.
        /// </summary>
        static readonly float[] BaseQuota = { 120f, 80f, 100f, 120f, 140f, 160f };

        /// <summary>Gecenin kotası (₺), ekip büyüdükçe artar. Zorluk ve yuvarlama BusState.Quota'da.</summary>
        public static float Quota(int night, int crew)
        {
            // Crew size scales the base: one or fewer gives 0.7, two gives 0.85, three gives 0.95,
            // four or more gives 1. Night 3 with two players gives 100 × 0.85 = 85.
            float crewMul = crew <= 1 ? 0.7f : crew == 2 ? 0.85f : crew == 3 ? 0.95f : 1f;
            // The clamp keeps the index inside the array. Negative nights use the free-run base,
            // and nights above 5 use the night-5 base.
            return BaseQuota[Mathf.Clamp(night, 0, Nights)] * crewMul;
        }

        /// <summary>Bekleyen yolcunun anomali olma olasılığı: x ilk durakta, y 6. durakta.</summary>
        public static Vector2 AnomalyChance(int night)
        {
            // Both ends rise with the night. The free run sits between nights 2 and 3, at 0.2 and
            // 0.36.
            switch (night)
            {
                case 1: return new Vector2(0.12f, 0.28f);
                case 2: return new Vector2(0.18f, 0.34f);
                case 3: return new Vector2(0.22f, 0.4f);
                case 4: return new Vector2(0.26f, 0.45f);
                case 5: return new Vector2(0.3f, 0.5f);
                default: return new Vector2(0.2f, 0.36f);
            }
        }

        // ---- Kemal Usta'nın notları (1..4. geceler)

        /// <summary>Notun durduğu yer: bir durağın panosu ya da otobüsün içi.</summary>
        public enum NoteSpot
        {
            StopBoard,   // durak panosu (NoteStop)
            Dashboard,   // torpido üstü
            LineBoard,   // şoför bölmesindeki hat panosu
        }

        /// <summary>Durak kökünde (yol x = 6.8) panonun üstündeki not.</summary>
        public static readonly Vector3 NoteBoardLocal = new Vector3(0.92f, 1.0f, -1.2f);

        /// <summary>
        /// Only nights 1 and 3 put the note inside the bus. Every other value, 0 and 5 included,
        /// yields StopBoard, and NoteStop then decides whether a board note exists at all (-1 means
        /// none).
        /// </summary>
        public static NoteSpot NoteWhere(int night)
        {
            switch (night)
            {
                case 1: return NoteSpot.Dashboard;
                case 3: return NoteSpot.LineBoard;
                default: return NoteSpot.StopBoard;
            }
        }

        /// <summary>Pano gecelerinde notun durağı (indeks); başka gecelerde -1.</summary>
        public static int NoteStop(int night)
        {
            // Stop indices are zero-based: night 2 uses the third stop and night 4 the fifth.
            switch (night)
            {
                case 2: return 2;
                case 4: return 4;
                default: return -1;
            }
        }

        /// <summary>Otobüs içindeki notun otobüse göre konumu.</summary>
        public static Vector3 NoteBusPos(int night)
        {
            // Only nights 1 and 3 have a real position. Every other night gets the zero vector,
            // which matches NoteWhere not returning a bus spot for them.
            switch (night)
            {
                case 1: return new Vector3(1.1f, 1.04f, 5.9f);     // torpido, kapı tarafı
                case 3: return new Vector3(-0.6f, 1.0f, 4.39f);    // hat panosu, bölmenin arkası
                default: return Vector3.zero;
            }
        }

        /// <summary>Notu bulundu say. İlk kez bulunduysa true.</summary>
        public static bool MarkNote(int night)
        {
            // Only nights 1..4 carry notes. Night 5, the free run and other values return false
            // and save nothing.
            if (night < 1 || night > 4) return false;
            int found = PlayerPrefs.GetInt(KNotes, 0);
            // A note already found returns false early, so picking it up again neither rewrites
            // nor saves PlayerPrefs.
            if ((found & (1 << night)) != 0) return false;
            PlayerPrefs.SetInt(KNotes, found | (1 << night));
            PlayerPrefs.Save();
            return true;
        }

        public static string NotePlace(int night)
        {
            switch (night)
            {
                case 1: return "Torpido";
                case 3: return "Hat panosu";
                // Board nights turn the zero-based stop index into a one-based label: night 2
                // gives NoteStop 2, shown as "Durak 3 panosu". Nights without a note, 0 and 5
                // included, give an empty string.
                default: return NoteStop(night) >= 0 ? "Durak " + (NoteStop(night) + 1) + " panosu" : "";
            }
        }

        /// <summary>
        /// Empty for nights without a note, in line with NotePlace.
        /// </summary>
        public static string NoteText(int night)
        {
            switch (night)
            {
                case 1: return "Yeni şoföre. Bu hatta üç kural var: duraklarda dur, biletlere bak, kimseyi dışarıda bırakma. "
                    + "Yönetmelikte dördüncüsü yazmaz: sayaçtaki sayı koltuktakilerle tutmuyorsa biri sayılmamıştır. — K.";
                case 2: return "Tabelalar bazen yalan söyler. Yazısı ters olana inanma; telsiz ne diyorsa o. "
                    + "Ben bir kere yanlış yola girdim. O yolun sonunda da bir depo var, içinde eski otobüsler. — Kemal";
                case 3: return "Arka koltukta oturan birini sayaç saymıyorsa ona bilet sorma, sadece kaldır. "
                    + "Bakmadığın zaman yer değiştirirler. Ekrana da bak; kamera gözden kaçanı görür. — K.U.";
                case 4: return "Durak 13 haritada yok. 1987'de orada kapıyı açtım; biri bindi, ışıklar söndü. "
                    + "O günden beri bu hattan inemiyorum. Son gece depoya gel, telsiz masasında bekliyorum. — Kemal Usta";
                default: return "";
            }
        }

        // ---- Final (5. gece)

        /// <summary>Telsiz masasının depo bölgesindeki yeri (x yanal, z kapıdan ileri).</summary>
        public static readonly Vector3 DeskRoad = new Vector3(5.5f, 0f, 28f);

        /// <summary>Masadaki telsizden Kemal Usta'nın sözleri.</summary>
        public static readonly string[] KemalLines =
        {
            "Kemal Usta: \"Geldiniz demek. Ben ilk gecemde geç kalmıştım.\"",
            "Kemal Usta: \"Otuz yıl bu hatta şoförlük yaptım. 1987'de son seferimi bitiremedim.\"",
            "Kemal Usta: \"O gece bu kapı açılmadı. Ben de bir daha inemedim.\"",
            "Kemal Usta: \"Notlarımı buldunuz mu? Her gece birini bıraktım, belki biri okur diye.\"",
            "Kemal Usta: \"Hat 13 bir şoför ister. Hep birini ister.\"",
            "Kemal Usta: \"Telsizi alırsanız hat sizin olur. Ben de sonunda inerim.\"",
            "Kemal Usta: \"Fişini çekerseniz hat kapanır... ben de onunla giderim.\"",
            "Kemal Usta: \"Karar sizin. Acele edin; karanlıktakiler sabırsızdır.\""
        };
    }
}
