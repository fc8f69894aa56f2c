/*
 * Persists the player's coins, upgrades, outfits, item bag and nazar toggle in PlayerPrefs. Every
 * setter saves immediately. Upgrades and outfits are bit masks, and the bag packs a 4-bit count
 * per item into one int. AwardRound turns a finished round's BusState into coins and pays a seed
 * at most once while it remains the last seed awarded.
 */
using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// Mağaza: coin, eşya, geliştirme ve kıyafet; hepsi PlayerPrefs'te tutulur.
    /// </summary>
    public static class Shop
    {
        public static int Coins
        {
            // A missing key gives 40 coins, and a stored negative reads as 0; the setter also
            // never stores below 0.
            get { return Mathf.Max(0, PlayerPrefs.GetInt(KCoins, 40)); }
            set { PlayerPrefs.SetInt(KCoins, Mathf.Max(0, value)); PlayerPrefs.Save(); }
        }

        /// <summary>Sefer sonu coin ödülü; aynı tohum için bir kez verilir.</summary>
        public static int AwardRound(BusState bus, int ending)
        {
            if (bus == null) return 0;
            int seed = bus.Seed.Value;
            // Only the most recent seed is remembered; a repeat call returns the cached amount
            // without paying again.
            if (seed == lastAwardSeed) return lastAward;
            int c = 10;
            c += bus.MimicsCaught.Value * 4;
            // Integer division of money over quota, capped to 0..60. For example, quota + 20 adds
            // 5.
            c += Mathf.Clamp((bus.Money.Value - BusState.Quota) / 4, 0, 60);
            if (Endings.Good(ending)) c += 25;
            if (bus.Night.Value > 0 && Endings.Good(ending)) c += 10 * bus.Night.Value;
            // One coin step per completed route bit, minus DarkCount, floored at zero. For
            // example, 3 bits with DarkCount 1 gives 10.
            c += Mathf.Max(0, CountBits(bus.RouteDone.Value) - bus.DarkCount) * 5;
            c -= bus.InnocentsThrown.Value * 3;
            // The difficulty multiplier scales everything summed so far; the daily bonus and the
            // minimum of 5 are applied after it.
            c = Mathf.RoundToInt(c * Difficulty.CoinMul(bus.Diff.Value));
            if (bus.DailyDay.Value != 0) c += 15; // günlük görev bonusu
            // A worked case: 2 mimics, quota + 20, a good ending on night 1, 3 routes with 1 dark
            // and no innocents gives 10 + 8 + 5 + 25 + 10 + 10 = 68 before the multiplier.
            c = Mathf.Max(5, c);
            lastAwardSeed = seed;
            lastAward = c;
            Coins += c;
            return c;
        }

        private static int CountBits(int m)
        {
            int n = 0;
            // Only the low 16 bits of the mask are counted.
            for (int i = 0; i < 16; i++) if ((m & (1 << i)) != 0) n++;
            return n;
        }

        /// <summary>
        /// Outfit 0 is always owned; any other outfit o is owned when bit o of the stored mask is
        /// set.
        /// </summary>
        public static bool OutfitOwned(int o) => o == 0 || (PlayerPrefs.GetInt(KOutfits, 0) & (1 << o)) != 0;

        public static int Outfit
        {
            get
            {
                // A stored index is clamped into the name range, and it falls back to 0 if that
                // outfit is not owned.
                int o = Mathf.Clamp(PlayerPrefs.GetInt(KOutfit, 0), 0, OutfitNames.Length - 1);
                return OutfitOwned(o) ? o : 0;
            }
            // The setter stores any value; validation happens on read.
            set { PlayerPrefs.SetInt(KOutfit, value); PlayerPrefs.Save(); }
        }

        public static bool BuyOutfit(int o)
        {
            // Rejects the free default, out-of-range indexes, owned outfits and unaffordable ones
            // before anything is spent.
            if (o <= 0 || o >= OutfitNames.Length || OutfitOwned(o) || Coins < OutfitPrice[o]) return false;
            Coins -= OutfitPrice[o];
            PlayerPrefs.SetInt(KOutfits, PlayerPrefs.GetInt(KOutfits, 0) | (1 << o));
            PlayerPrefs.Save();
            return true;
        }

        private const string KCoins = "sd_coins", KUp = "sd_upgrades", KOutfits = "sd_outfits", KOutfit = "sd_outfit", KBag = "sd_bag", KNazar = "sd_nazar_on";
        private static int lastAward;
        private static int lastAwardSeed = int.MinValue;

        /// <summary>Nazarlık takılı mı.</summary>
        public static bool NazarEquipped
        {
            // A missing key reads as 1, so the nazar counts as equipped by default.
            get { return PlayerPrefs.GetInt(KNazar, 1) == 1; }
            set { PlayerPrefs.SetInt(KNazar, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        /// <summary>Sahip olunan geliştirmeler; nazarlık takılı değilse onun biti düşer.</summary>
        public static int ActiveUpgradeMask
        {
            get
            {
                int m = UpgradesOwned;
                // Unequipping hides the bit from the active mask only; ownership in UpgradesOwned
                // is unchanged.
                if (!NazarEquipped) m &= ~(1 << (int)Upgrade.Nazar);
                return m;
            }
        }

        public static int UpgradesOwned { get { return PlayerPrefs.GetInt(KUp, 0); } }
        public static bool HasUpgrade(Upgrade u) { return (UpgradesOwned & (1 << (int)u)) != 0; }

        public static bool BuyUpgrade(Upgrade u)
        {
            int i = (int)u;
            // The enum value is both the bit position and the index into UpgradePrice.
            if (HasUpgrade(u) || Coins < UpgradePrice[i]) return false;
            Coins -= UpgradePrice[i];
            PlayerPrefs.SetInt(KUp, UpgradesOwned | (1 << i));
            PlayerPrefs.Save();
            return true;
        }

        // Eşya çantası: her eşya için 4 bitlik sayaç (en çok MaxPerItem).
        public static int BagCount(int bag, int item) { return (bag >> (item * 4)) & 15; }
        public static int BagSet(int bag, int item, int count)
        {
            // Clamping to MaxPerItem keeps the count inside its 4-bit field, so it cannot spill
            // into the next item.
            count = Mathf.Clamp(count, 0, MaxPerItem);
            // The old field is cleared before the new count is ORed in.
            bag &= ~(15 << (item * 4));
            return bag | (count << (item * 4));
        }
        public static int BagTotal(int bag)
        {
            int n = 0;
            for (int i = 0; i < ItemCount; i++) n += BagCount(bag, i);
            return n;
        }

        public static int SavedBag
        {
            get { return PlayerPrefs.GetInt(KBag, 0); }
            set { PlayerPrefs.SetInt(KBag, value); PlayerPrefs.Save(); }
        }

        public static readonly string[] ItemNames = { "Pil", "Sigorta", "Tamir kiti", "Sandık", "Tuz", "UV lamba" };
        public static readonly string[] ItemDesc =
        {
            "Fenerini anında doldurur. Otobüsten uzaktayken hayat kurtarır.",
            "Söndürülen ışıkları her yerden geri getirir; 25 sn kimse söndüremez. (Elektrik kesikken işe yaramaz)",
            "Motoru anında onarır, otobüsün hasarını 20 azaltır.",
            "Kovalamada arka koltuğa bir kargo sandığı daha koyar.",
            "Etrafına tuz dökersin: 25 sn hiçbir şey sana yaklaşamaz.",
            "Fenerine mor ışık takar (30 sn): anomalilerin üstündeki izler parlar. [T] ile aç/kapa.",
        };
        /// <summary>
        /// These arrays line up by index with ItemNames and ItemDesc.
        /// </summary>
        public static readonly int[] ItemCoin = { 15, 20, 30, 20, 35, 40 };
        public static readonly int[] ItemCash = { 10, 15, 25, 15, 20, 30 };

        public const int ItemCount = 6, MaxPerItem = 3, UpgradeCount = 6;
        public static readonly string[] UpgradeNames =
            { "Güçlü farlar", "Sağlam kapı", "Büyük kamera ekranı", "Yeni radyatör", "Zırhlı gövde", "Nazarlık" };
        public static readonly string[] UpgradeDesc =
        {
            "Farlar daha uzağa vurur; uzun far daha geniş alanı dondurur.",
            "Kapı bir daha kendiliğinden açılmaz.",
            "Şoförün üstündeki kamera ekranı büyür ve sefer boyunca kabini gösterir.",
            "Motor %30 daha yavaş ısınır.",
            "Otobüs çarpmalardan ve pençelerden %25 daha az hasar alır.",
            "Ön camda mavi nazarlık: her seferde birinize gelecek darbeyi bir kez üstüne alır, çatlar.",
        };
        public static readonly int[] UpgradePrice = { 150, 120, 180, 140, 220, 120 };
        public static readonly string[] OutfitNames = { "Standart", "Lacivert", "Bordo", "Haki", "Gece siyahı", "Kemal Usta yeşili" };
        public static readonly Color[] OutfitColors =
        {
            Color.white,
            new Color(0.12f, 0.17f, 0.35f),
            new Color(0.42f, 0.08f, 0.10f),
            new Color(0.32f, 0.33f, 0.20f),
            new Color(0.05f, 0.05f, 0.06f),
            new Color(0.20f, 0.32f, 0.24f),
        };
        /// <summary>
        /// Index 0 costs nothing, which matches OutfitOwned treating outfit 0 as always owned.
        /// </summary>
        public static readonly int[] OutfitPrice = { 0, 60, 60, 60, 90, 150 };
    }
}
