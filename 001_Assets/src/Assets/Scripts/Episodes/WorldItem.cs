using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// Bölümlerin dünyaya koyduğu etkileşim alanı (şalter, sandık, telsiz...). Yalnız yerel:
    /// kullanılınca aktif bölüme EpisodeDirector.UseItemRpc(item, action) gider.
    /// </summary>
    public class WorldItem : MonoBehaviour, IInteractable
    {
        int item;
        System.Func<PlayerController, string> prompt;
        System.Func<PlayerController, float> hold;

        /// <summary>localPos'ta size boyunda bir tetik kutusu kurar. hold boşsa tek basış.</summary>
        public static WorldItem Create(Transform parent, Vector3 localPos, Vector3 size, int item,
            System.Func<PlayerController, string> prompt, System.Func<PlayerController, float> hold = null)
        {
            var go = new GameObject("DunyaEsyasi");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            var col = go.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.size = size;
            var w = go.AddComponent<WorldItem>();
            w.item = item;
            w.prompt = prompt;
            w.hold = hold;
            return w;
        }

        public string Prompt(PlayerController p) => prompt != null ? prompt(p) ?? "" : "";

        public float HoldDuration(PlayerController p) => hold != null ? hold(p) : 0f;

        public void RequestUse(PlayerController p, int action)
        {
            var d = EpisodeDirector.Instance;
            if (d != null && d.IsSpawned) d.UseItemRpc(item, action);
        }
    }
}
