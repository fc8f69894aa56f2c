/*
 * Looks up animation clips by case-insensitive name from the GameAssets clip array. It keeps a
 * cache keyed by lowercase name, and when two clips share a lowercase name the first one wins.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SonDurak
{
    /// <summary>Animasyon klipleri adlarıyla (büyük/küçük harf fark etmez): GameAssets.animClips.</summary>
    public static class AnimLib
    {
        static AnimationClip[] source;
        static readonly Dictionary<string, AnimationClip> byName = new Dictionary<string, AnimationClip>();

        /// <summary>O adda klip; yoksa null (AnimPlayer ve çağıranlar null'a hazır).</summary>
        public static AnimationClip Get(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            var clips = GameAssets.Instance != null ? GameAssets.Instance.animClips : null;
            if (clips == null) return null;
            // This compares references, so the cache is rebuilt only when a different array is
            // assigned. Changes inside the same array are not picked up.
            if (clips != source)
            {
                source = clips;
                byName.Clear();
                foreach (var c in clips)
                    if (c != null && !byName.ContainsKey(c.name.ToLowerInvariant())) byName[c.name.ToLowerInvariant()] = c;
            }
            return byName.TryGetValue(key.ToLowerInvariant(), out var clip) && clip != null ? clip : null;
        }
    }
}
