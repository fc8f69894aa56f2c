/*
 * Sorts the character prefabs listed on GameAssets.Instance into passenger, crew and creature
 * pools by name prefix, and hands them out by seed or index. Every public member calls Build
 * first, which fills the pools on first use only. If GameAssets is missing at that moment, the
 * pools stay empty and are not rebuilt later. A seed maps to a pool entry by its absolute value
 * modulo the pool size, so the same seed always picks the same model.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// Karakter modeli havuzu: "civ_*" yolcu, "crew_*" murettebat, "mon_*" yaratik
    /// modelleri adlarina gore ayrilir.
    /// </summary>
    public static class CharacterLibrary
    {
        private static List<GameObject> passengers, crew, creatures;
        private static Dictionary<string, GameObject> byName;
        /// <summary>
        /// The number of real crew_ models, recorded before the crew list is padded with passenger
        /// models.
        /// </summary>
        private static int crewOnly;

        private static void Build()
        {
            if (passengers != null) return;
            passengers = new List<GameObject>();
            crew = new List<GameObject>();
            creatures = new List<GameObject>();
            byName = new Dictionary<string, GameObject>();
            var all = GameAssets.Instance != null ? GameAssets.Instance.characterModels : null;
            if (all == null) return;
            foreach (var m in all)
            {
                if (m == null) continue;
                string n = m.name.ToLowerInvariant();
                // Keys are lowercased, so Named ignores case; a later model with the same
                // lowercased name replaces the earlier entry.
                byName[n] = m;
                if (n.StartsWith("mon_")) creatures.Add(m);
                else if (n.StartsWith("crew_")) crew.Add(m);
                else if (n.StartsWith("civ_")) passengers.Add(m);
            }
            passengers.Sort((a, b) => string.CompareOrdinal(a.name, b.name)); // deterministik sira
            creatures.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
            // Crew is not sorted and keeps the asset-list order; CrewCount reports this value, so
            // it stays 0 when crew falls back to passengers.
            crewOnly = crew.Count;
            // Murettebat modeli yoksa yolcu modelleri kullanilir.
            if (crew.Count == 0) crew.AddRange(passengers);
        }

        /// <summary>Tohuma gore deterministik yolcu modeli secimi.</summary>
        public static GameObject Passenger(int seed)
        {
            Build();
            if (passengers.Count == 0) return null;
            // Mathf.Abs lets negative seeds pick a valid index: seed -7 with 5 passengers gives
            // index 2.
            int idx = Mathf.Abs(seed) % passengers.Count;
            return passengers[idx];
        }

        public static int PassengerCount { get { Build(); return passengers.Count; } }
        public static int CrewCount { get { Build(); return crewOnly; } }
        public static GameObject Crew(int index)
        {
            Build(); if (crew.Count == 0) return null;
            return crew[Mathf.Abs(index) % crew.Count];
        }

        /// <summary>Mon_* varsa onu, yoksa normal passenger döner.</summary>
        public static GameObject Creature(int seed)
        {
            Build();
            if (creatures.Count > 0) return creatures[Mathf.Abs(seed) % creatures.Count];
            // Without any mon_ models, a creature falls back to the passenger chosen by the same
            // seed.
            return Passenger(seed);
        }

        public static GameObject Named(string name, string fallback = null)
        {
            Build();
            // Lookup order is the exact name, then the fallback name, then the first creature,
            // then the first passenger; the result is null only when both pools are empty.
            if (byName.TryGetValue(name.ToLowerInvariant(), out var m)) return m;
            if (fallback != null && byName.TryGetValue(fallback.ToLowerInvariant(), out m)) return m;
            if (creatures.Count > 0) return creatures[0];
            return passengers.Count > 0 ? passengers[0] : null;
        }

        public static bool IsFemale(GameObject model)
        {
            return model != null &&
                   model.name.ToLowerInvariant().StartsWith("civ_f_");
        }

        /// <summary>Yolcu havuzundan kadin karakter secer; yoksa normal yolcu doner.</summary>
        public static GameObject Female(int seed)
        {
            Build();
            // The female subset is rebuilt on every call from the sorted passenger list, so a
            // given seed picks the same model each time.
            var list = passengers.FindAll(IsFemale);
            if (list.Count == 0) return Passenger(seed);
            return list[Mathf.Abs(seed) % list.Count];
        }

        public static bool Available { get { Build(); return passengers.Count > 0; } }
    }
}
