/*
 * Stores passenger traits as bit flags in an int and rolls them at random. AnomalyMask splits
 * rule-breaking flags from decoys; IsAnomaly and CountAnomalies test against it. Roll draws from
 * the Anomalies table until a target count is reached, then may add one decoy. RulesTitle and
 * Rules hold the rule text shown to the player.
 */
using System;

namespace SonDurak
{
    public static class Traits
    {
        /// <summary>Bunlardan birinin bile olması = kural ihlali. Gerisi dekor.</summary>
        public const int AnomalyMask = 134152447;

        /// <summary>
        /// Any shared bit makes it an anomaly; t = 0 gives false.
        /// </summary>
        public static bool IsAnomaly(int t) => (t & AnomalyMask) != 0;
        public static bool Has(int t, Trait x) => (t & (int)x) != 0;

        public static int Roll(Random r, int stop, bool anomaly, bool twinOk, int night = 0,
            bool returnedOk = false)
        {
            int t = 0;
            if (anomaly)
            {
                // On night 2, Frozen may be set before the loop, so when the mask covers it the
                // loop adds one fewer pick.
                if (night == 2 && r.NextDouble() < 0.45) t |= (int)Trait.Frozen;
                // At stop 0 or 1 the target is one anomaly; otherwise one or two, with equal odds.
                int n = stop <= 1 ? 1 : (r.NextDouble() < 0.5 ? 2 : 1);
                int guard = 0;
                // The guard counts rejected and repeated draws too. After 30 draws the loop stops,
                // even if fewer than n anomalies were set.
                while (CountAnomalies(t) < n && guard++ < 30)
                {
                    var a = Anomalies[r.Next(Anomalies.Length)];
                    if (a == Trait.Twin && !twinOk) continue;
                    if (a == Trait.Returned && !returnedOk) continue;
                    // Returned and Shifter are allowed only from stop 2 on.
                    if (a == Trait.Returned || a == Trait.Shifter) { if (stop < 2) continue; }
                    t |= (int)a;
                }
            }
            // The decoy chance is 35% with anomalies and 60% without; at most one decoy is added.
            if (r.NextDouble() < (anomaly ? 0.35 : 0.6))
                t |= (int)Decoys[r.Next(Decoys.Length)];
            return t;
        }

        public static int CountAnomalies(int t)
        {
            int n = 0;
            // Only bits 0 to 30 are checked, so the sign bit never counts.
            for (int i = 0; i < 31; i++)
                if ((AnomalyMask & (1 << i)) != 0 && (t & (1 << i)) != 0) n++;
            return n;
        }

        static readonly Trait[] Anomalies =
        {
            Trait.BadTicket, Trait.BadDest, Trait.GlowEyes, Trait.NoShadow,
            Trait.Frozen, Trait.Floating, Trait.Twin, Trait.KnowsName,
            Trait.NameMismatch, Trait.Backwards, Trait.LongNeck, Trait.Flicker,
            Trait.Wet, Trait.ReverseSpeech, Trait.NoReflection,
            Trait.Returned, Trait.Shifter
        };
        static readonly Trait[] Decoys =
        {
            Trait.Crying, Trait.Drunk, Trait.Nervous, Trait.Phone, Trait.Tired, Trait.Old
        };

        public const string RulesTitle = "HAT 13 GECE SEFERİ YÖNETMELİĞİ\n"
                                       + "Aşağıdakilerden BİRİ bile varsa yolcu otobüse ALINMAZ, kapıdan geri indirilir:";

        public static readonly string[] Rules =
        {
            "Bileti geçersiz (tarih, mühür, hat)",
            "Güzergâhta olmayan yere gidiyor",
            "Biletteki adı ile söylediği ad farklı",
            "Adınızı biliyor",
            "Tersten konuşuyor",
            "Gözleri karanlıkta parlıyor (fener)",
            "Gölgesi yok (kontrol lambası altında)",
            "Hiç kıpırdamıyor, nefes almıyor",
            "Ayakları yere değmiyor",
            "Geri geri yürüyor, sırtı dönük",
            "Boynu normalden uzun",
            "Yanındayken ışıklar titriyor",
            "Sırılsıklam, su damlıyor (yağmur yok)",
            "İçeride oturan biriyle AYNI kişi",
            "Dikiz aynasında / kamerada görünmüyor",
            "Daha önce inmiş biri, eski biletle yeniden biniyor",
            "Kimse bakmazken koltuk değiştiriyor (oturanı indirin [G])"
        };
    }
}
