using System;
using System.Collections.Generic;
using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// IMGUI stil önbelleği: her stil kimliğiyle bir kez kurulur, temel stil değişince yeniden kurulur.
    /// </summary>
    public static class UiStyle
    {
        private struct Entry { public GUIStyle basis, style; }
        private static readonly Dictionary<int, Entry> cache = new();

        /// <param name="basis">GUI.skin.label gibi temel stil — başka bir nesneye dönerse stil yeniden kuruluyor.</param>
        public static GUIStyle C(int id, GUIStyle basis, Func<GUIStyle> make)
        {
            // A cached style is reused only if the basis is the same object. make runs only on a
            // miss, and each id must stand for one style.
            if (cache.TryGetValue(id, out var e) && ReferenceEquals(e.basis, basis) && e.style != null)
                return e.style;
            var s = make();
            cache[id] = new Entry { basis = basis, style = s };
            return s;
        }
    }
}
