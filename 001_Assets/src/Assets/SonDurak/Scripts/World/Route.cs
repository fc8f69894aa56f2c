using System.Collections.Generic;
using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// Seferin güzergâhı. Duraklar BusState.StopDistance(i) noktalarında (8 durak); ara (segment) s,
    /// s. durakta biten yoldur. Plan(seed) her araya bir bölüm koyar; sunucu ve istemciler aynı tohumdan
    /// aynı planı üretir: 0. arada bölüm yok, 7. arada final, 1..6 arasında kayıtlı bölümlerin her biri
    /// en çok bir kez (yol ayrımı da yalnız burada), kalan aralarda yalnız yol kenarı olayları.
    /// </summary>
    public static class Route
    {
        public const int Segments = BusState.StopCount;

        /// <summary>1..6 arasında bölüm alan ara sayısı; kalanlar yol kenarı.</summary>
        const int EpisodeSlots = 4;

        /// <summary>EpisodeDirector'ün kaydettiği bölümler (final hariç), sabit sırada.</summary>
        static readonly EpisodeType[] Pool =
        {
            EpisodeType.Tunnel, EpisodeType.Inspector, EpisodeType.Loop, EpisodeType.Fork, EpisodeType.Crossing,
            EpisodeType.Camera, EpisodeType.TwinBus, EpisodeType.Pursuit, EpisodeType.Blackout
        };

        static int cachedSeed;
        static EpisodeType[] cachedPlan;

        /// <summary>Depo kapısı: son duraktan sonra. Otobüs kapıya varmadan son durağın alanını geçebilmeli.</summary>
        public static float GateDistance => BusState.StopDistance(Segments - 1) + 90f;

        public static float SegStart(int s) => s <= 0 ? 0f : BusState.StopDistance(Mathf.Min(s, Segments) - 1);

        public static float SegEnd(int s) => BusState.StopDistance(Mathf.Clamp(s, 0, Segments - 1));

        /// <summary>Mesafenin düştüğü ara; son duraktan sonrası da son ara sayılır.</summary>
        public static int SegmentAt(float d)
        {
            for (int s = 0; s < Segments; s++)
                if (d < BusState.StopDistance(s)) return s;
            return Segments - 1;
        }

        /// <summary>Tohumun planı (ara başına bir bölüm). Dönen dizi paylaşılır; değiştirmeyin.</summary>
        public static EpisodeType[] Plan(int seed)
        {
            if (cachedPlan != null && cachedSeed == seed) return cachedPlan;
            var plan = new EpisodeType[Segments];
            for (int i = 0; i < plan.Length; i++) plan[i] = EpisodeType.Lineside;
            plan[0] = EpisodeType.None;
            plan[Segments - 1] = EpisodeType.Finale;

            var rng = new System.Random(seed ^ 0x13A7E5);
            var pool = new List<EpisodeType>(Pool);
            var slots = new List<int> { 1, 2, 3, 4, 5, 6 };
            Shuffle(pool, rng);
            Shuffle(slots, rng);
            for (int k = 0; k < EpisodeSlots; k++) plan[slots[k]] = pool[k];

            cachedSeed = seed;
            cachedPlan = plan;
            return plan;
        }

        static void Shuffle<T>(List<T> list, System.Random rng)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                T t = list[i]; list[i] = list[j]; list[j] = t;
            }
        }

        /// <summary>Bu tohumda o bölüm var mı; varsa arasının başlangıç mesafesi.</summary>
        public static bool Has(int seed, EpisodeType type, out float segStart)
        {
            var plan = Plan(seed);
            for (int s = 0; s < plan.Length; s++)
                if (plan[s] == type) { segStart = SegStart(s); return true; }
            segStart = -1f;
            return false;
        }

        /// <summary>Kendi bölgesini kuran bir bölümün (tünel, geçit, döngü, kovalama) alanı içinde mi:
        /// oralarda trafik, çukur ve yol kenarı olayı olmaz.</summary>
        public static bool NoObstacles(int seed, float d)
        {
            int s = SegmentAt(d);
            float rel = d - SegStart(s);
            switch (Plan(seed)[s])
            {
                case EpisodeType.Tunnel: return rel > 130f && rel < 630f;     // tünel: +150, 460 m
                case EpisodeType.Crossing: return rel > 180f && rel < 380f;   // geçit: +330
                case EpisodeType.Loop: return rel > 140f && rel < 360f;       // döngü: +170, 160 m
                case EpisodeType.Pursuit: return rel > 60f && rel < 670f;     // kovalama: +80'den köprüye (+600)
                default: return false;
            }
        }

        /// <summary>Merkezin telsizden o bölüm için uyarısı. None: sakin yol.</summary>
        public static string Brief(EpisodeType type)
        {
            switch (type)
            {
                case EpisodeType.Tunnel: return "İleride tünel var. İçeride ne duyarsanız duyun, yavaşlamayın.";
                case EpisodeType.Inspector: return "Bu gece hatta kontrolör yok. Biri bilet sorarsa gözünüzü ondan ayırmayın; kamera ekranı da sayılır.";
                case EpisodeType.Loop: return "İleride aynı sokak tekrar edebilir. İlk turu aklınızda tutun: bir şey değiştiyse sol şerit, değişmediyse sağ.";
                case EpisodeType.Fork: return "İleride kavşak var. Hangi semte gireceğinizi telsizden sorun, tabelalara körü körüne güvenmeyin.";
                case EpisodeType.Crossing: return "Güzergâhta hemzemin geçit yok. Çan duyarsanız bekleyin, rayların üstünde durmayın.";
                case EpisodeType.Camera: return "Kabin kamerasında parazit bildirildi. Ekranda bir şey görürseniz ekranı boş bırakmayın.";
                case EpisodeType.TwinBus: return "Bu saatte hatta başka otobüs yok. Arkanızda far görürseniz hızınızı düşürmeyin.";
                case EpisodeType.Pursuit: return "İleride köprüye kadar durmayın. Arka camı boş bırakmayın, fenerler hazır olsun.";
                case EpisodeType.Blackout: return "Bölgede trafo arızası var. Elektrik giderse yol kenarındaki trafoyu bulun, şalteri kaldırın.";
                case EpisodeType.Finale: return "Son durak. Yolcuları indirin, depoya girin. Kapı kilitliyse şalter kapının yanında.";
                default: return "Hat 13, önünüzdeki yol sakin görünüyor. Yol kenarında ne görürseniz görün, durmayın.";
            }
        }
    }
}
