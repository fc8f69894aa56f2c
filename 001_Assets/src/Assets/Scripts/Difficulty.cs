/*
 * Maps the three difficulty indices to gameplay multipliers and revive counts, derives a per-day
 * seed from the local calendar date, and keeps the best score for each day in PlayerPrefs. Any
 * index other than Easy or Hard gets the Normal values.
 */
using System;
using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// Zorluk seviyesi katsayilari + 'bugunun rotasi' (gunluk tohum) ve gunluk
    /// en iyi skor kaydi (PlayerPrefs).
    /// </summary>
    public static class Difficulty
    {
        /// <summary>
        /// These indices also select the entries in Names and Blurbs.
        /// </summary>
        public const int Easy = 0, Normal = 1, Hard = 2;
        public static readonly string[] Names = { "KOLAY", "NORMAL", "KABUS" };
        public static readonly string[] Blurbs =
        {
            "Daha az anomali, daha az hasar, düşük kota. Hikâyeyi görmek için.",
            "Oyunun dengelendiği zorluk.",
            "Daha çok anomali, sert hasar, yüksek kota, tek can hakkı. Daha çok coin.",
        };

        // Oyuncu ceza/olay sayisi katsayilari
        public static float EaseMul(int d) { return d == Hard ? 1.25f : d == Easy ? 0.72f : 1f; }
        public static float AnomalyMul(int d) { return d == Hard ? 1.25f : d == Easy ? 0.75f : 1f; }
        public static float QuotaMul(int d) { return d == Hard ? 1.20f : d == Easy ? 0.80f : 1f; }
        public static float DamageMul(int d) { return d == Hard ? 1.30f : d == Easy ? 0.70f : 1f; }
        public static float CoinMul(int d) { return d == Hard ? 1.35f : d == Easy ? 0.80f : 1f; }
        public static int Revives(int d) { return d == Hard ? 1 : d == Easy ? 3 : 2; }

        /// <summary>Bugunun gunu (donum tohumu — deterministik, herkes ayni seti goerur).</summary>
        public static int Today
        {
            get
            {
                // Formatting the date as yyyyMMdd and parsing it gives each calendar day a
                // distinct, increasing integer.
                string s = DateTime.Now.ToString("yyyyMMdd");
                return int.Parse(s);
            }
        }

        /// <summary>Gun → tohum (multiplikatif hash, her gun farklı ama tek "rota").</summary>
        public static int DailySeed(int day)
        {
            // The product is computed in 64 bits, truncated to 32, then reduced so the seed falls
            // in 1..2000000000 and is never zero.
            uint u = (uint)(day * 2654435761L);
            return (int)(u % 2000000000u) + 1;
        }

        public static int DailyBest(int day)
        {
            return PlayerPrefs.GetInt("sd_daily_" + day, -1); // -1 daha oynanmadi
        }

        public static void SaveDaily(int day, int score)
        {
            // Only a strictly higher score is written; a first score of 0 still beats the -1 "not
            // played" default.
            int best = DailyBest(day);
            if (score > best)
            {
                PlayerPrefs.SetInt("sd_daily_" + day, score);
                PlayerPrefs.Save();
            }
        }
    }
}
