/*
 * Mirrors a list of Vector4 records as client-side characters, one view per list index. Tick is
 * meant to run each frame with the current list. It creates views lazily as the list grows and
 * never removes them. It hides any view whose record has state 0 or lies past the end of the list,
 * smooths positions, and switches animation only when an index's state changes. Destroy removes
 * the root object, after which Tick returns at once.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// EpisodeDirector.Mobs listesinin istemci görüntüsü. Her kayıt (x, y, z = otobüse göre konum,
    /// w = MobBrain durumu) bir karakter olur; konum yumuşatılır, duruma göre animasyon oynar.
    /// Durumlar: 0 yok, 1 yerden kalkıyor, 2 dolaşıyor, 3 saldırıyor, 4 ışıktan/kornadan ürkmüş,
    /// 5 otobüsün yanında bekliyor, 6 kovalıyor, 7 bakılıyor (donmuş).
    /// </summary>
    public class MobView
    {
        /// <summary>
        /// state holds the last state applied. Both -1 (never shown) and 0 (hidden) make the next
        /// visible record snap into place, and -1 also guarantees that Animate runs.
        /// </summary>
        class Mob
        {
            public Transform holder;
            public CharacterRig rig;
            public Vector3 pos;
            public int state = -1;
        }

        /// <summary>
        /// Tint and HeightScale are read only when a view is built, so changing them later affects
        /// new indices only.
        /// </summary>
        public Color Tint = new Color(0.02f, 0.02f, 0.025f);
        public float HeightScale = 1f;

        Transform root;
        readonly string[] models;
        readonly List<Mob> mobs = new List<Mob>();

        public MobView(string rootName, string[] modelNames)
        {
            root = new GameObject(rootName).transform;
            models = modelNames != null && modelNames.Length > 0 ? modelNames : new[] { "mon_mannequin" };
        }

        /// <summary>Bu sıradaki yaratık emekleyerek mi gelir. Yalnız sıraya bağlı: sunucu da sorar.</summary>
        public static bool IsCrawler(int i) => i % 3 == 1;

        /// <summary>Kurulmuş görüntü sayısı.</summary>
        public int Count => mobs.Count;

        public Vector3 PositionOf(int i) => i >= 0 && i < mobs.Count ? mobs[i].pos : Vector3.zero;

        public void Tick(NetworkList<Vector4> list, float dt)
        {
            if (root == null) return;
            int n = list != null ? list.Count : 0;
            while (mobs.Count < n) mobs.Add(Make(mobs.Count));
            for (int i = 0; i < mobs.Count; i++)
            {
                var m = mobs[i];
                Vector4 v = i < n ? list[i] : Vector4.zero;
                int state = Mathf.RoundToInt(v.w);
                bool show = state != 0;
                if (m.holder.gameObject.activeSelf != show) m.holder.gameObject.SetActive(show);
                if (!show) { m.state = 0; continue; }

                var target = new Vector3(v.x, v.y, v.z);
                Vector3 prev = m.pos;
                // The view snaps if it was hidden or the target jumped more than 4 m (16 is 4
                // squared). Otherwise it lerps with factor 8·dt: about 13% of the gap per frame at
                // 60 fps, and a full snap once dt reaches 0.125, because Lerp clamps the factor.
                m.pos = m.state <= 0 || (target - m.pos).sqrMagnitude > 16f ? target : Vector3.Lerp(m.pos, target, 8f * dt);
                m.holder.position = m.pos;

                Vector3 dir = m.pos - prev; dir.y = 0f;
                if (dir.sqrMagnitude < 1e-6f) { dir = -m.pos; dir.y = 0f; }   // duruyorsa otobüse bakar
                // Frozen views (state 7) keep their current facing.
                if (state != 7 && dir.sqrMagnitude > 1e-6f)
                    m.holder.rotation = Quaternion.Slerp(m.holder.rotation, Quaternion.LookRotation(dir), 6f * dt);

                // Animate runs before m.state is updated so it can still see the previous state,
                // which it uses to leave the frozen pose.
                if (state != m.state) Animate(m, i, state);
                m.state = state;
            }
        }

        Mob Make(int i)
        {
            var m = new Mob();
            m.holder = new GameObject("Golge" + i).transform;
            m.holder.SetParent(root, false);
            float h = 1.8f * HeightScale;
            // Models cycle by index, so index i and index i + models.Length share a model.
            m.rig = CharacterRig.Spawn(CharacterLibrary.Named(models[i % models.Length], "mon_drake"), m.holder, h);
            if (m.rig != null) m.rig.Recolor(Tint, 0.9f);
            else
            {
                // Karakter yoksa koyu bir gövde ve baş.
                float k = IsCrawler(i) ? 0.45f : 1f;
                // Crawler fallback bodies are 0.45 as tall. With h = 1.8, the capsule centre sits
                // at 0.405 and the head at 0.81.
                MatLib.Visual(PrimitiveType.Capsule, m.holder, new Vector3(0f, 0.5f * h * k, 0f), new Vector3(0.5f, 0.5f * h * k, 0.45f), Tint);
                MatLib.Visual(PrimitiveType.Sphere, m.holder, new Vector3(0f, h * k, 0.1f), new Vector3(0.3f, 0.34f, 0.3f), Tint);
            }
            // Views start hidden, and Tick shows them once their state is non-zero.
            m.holder.gameObject.SetActive(false);
            return m;
        }

        static void Animate(Mob m, int i, int state)
        {
            // Primitive fallbacks have no rig and stay unanimated.
            if (m.rig == null) return;
            bool crawler = IsCrawler(i);
            var a = m.rig.Anim;
            m.rig.Jitter = state == 4 ? 4f : 0f;
            m.rig.HeadExtra = state == 7 ? Quaternion.Euler(15f, 0f, 35f) : Quaternion.identity;
            if (m.state == 7) a.SetSpeed(1f);   // donmuşluktan çıkış
            switch (state)
            {
                // Falls back to the z_idle loop when PlayOnce returns false.
                case 1: if (!a.PlayOnce("getup", 0.1f, 0.8f)) a.Play("z_idle", 0.2f); break;
                case 2: a.Play(crawler ? "z_crawl" : "walk", 0.25f, 0.8f); break;
                case 3: a.PlayOnce("z_attack", 0.05f, 1.3f); break;
                case 4: a.Play("z_agony", 0.1f); break;
                case 5: a.Play("z_idle", 0.3f); break;
                case 6: a.Play(crawler ? "crawl_fast" : "z_run", 0.2f); break;
                case 7: a.Freeze(); break;
            }
        }

        public void Destroy()
        {
            if (root != null) Object.Destroy(root.gameObject);
            root = null;
            mobs.Clear();
        }
    }
}
