/*
 * Builds a visible character from a model prefab and exposes its bones and renderers for game code
 * to drive. Spawn places an instance under a new root object, removes its colliders, and clears
 * any animator controller so that AnimPlayer's graph drives the pose. It then scales the model to
 * the requested height, rests it on the root and locates key bones. The RigDriver added to the
 * instance calls ApplyLate every LateUpdate. That call layers the procedural offsets that game
 * code sets on the public fields (spine and head rotation, neck stretch, head jitter) over the
 * animated pose.
 */
using UnityEngine;
using UnityEngine.Animations;

namespace SonDurak
{
    /// <summary>
    /// Kemiklene sahip bir karakter govdesi: iskelet + Animator + Playable oynatici +
    /// kafa/govde uzerinden prosedurel bakis. Oyun mantigi (transform + anim sinyalleri)
    /// ile ayni nesne uzerinden calisir.
    /// </summary>
    public class CharacterRig
    {
        /// <summary>Gorunur govde kok objesi.</summary>
        public GameObject Root;
        public Transform Model; // modelin kendisi, kok uzerinde calisir
        public Animator Animator;
        public AnimPlayer Anim;
        public Transform Head, Neck, Hips, LeftHand, RightHand, Chest, Spine;
        public Renderer[] Renderers;
        public float Height;
        public string ModelName;

        // Prosedurel katmanlar
        public Quaternion HeadExtra = Quaternion.identity;
        /// <summary>
        /// HeadExtra and SpineExtra are rotations in the root's frame; ApplyLate converts them to
        /// world space before applying them, and identity leaves the bone untouched.
        /// </summary>
        public Quaternion SpineExtra = Quaternion.identity;
        public float NeckStretch; // 0..1, boyun uzaraken
        /// <summary>
        /// Each frame the head gets a random Euler rotation whose vector length is at most Jitter
        /// degrees.
        /// </summary>
        public float Jitter;      // titreme siddeti

        /// <summary>Goz hizasi noktasi — boyun uzadigi icin kemigi takip eder.</summary>
        public Vector3 EyeCenter
        {
            get
            {
                // Without a head bone, the eye point is estimated at 93% of the character's height
                // above the root.
                if (Head == null) return Root.transform.position + Vector3.up * Height * 0.93f;
                // Goz konumu modele nispi (referans boya normalize)
                float k = Height / 1.75f;
                // The offsets are tuned for a 1.75-unit figure and scaled by height/1.75. A
                // 1.4-unit character gets k = 0.8, so the eye sits 0.06 up and 0.068 forward from
                // the head bone.
                return Head.position + Root.transform.up * 0.075f * k + Root.transform.forward * 0.085f * k;
            }
        }

        public static CharacterRig Spawn(GameObject modelPrefab, Transform parent, float height)
        {
            if (modelPrefab == null) return null;
            var root = new GameObject("Karakter");
            root.transform.SetParent(parent, false);
            var inst = Object.Instantiate(modelPrefab, root.transform, false);
            inst.name = modelPrefab.name;
            inst.transform.localPosition = Vector3.zero;
            inst.transform.localRotation = Quaternion.identity;
            // Colliders that came with the model are removed, so the visual body has none of its
            // own.
            foreach (var c in inst.GetComponentsInChildren<Collider>())
                Object.Destroy(c);

            var rig = new CharacterRig { Root = root, Model = inst.transform, ModelName = modelPrefab.name };
            rig.Animator = inst.GetComponentInChildren<Animator>();
            if (rig.Animator == null) rig.Animator = inst.AddComponent<Animator>();
            rig.Animator.applyRootMotion = false;
            // AlwaysAnimate keeps the pose updating while off screen, together with
            // updateWhenOffscreen below.
            rig.Animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            rig.Animator.runtimeAnimatorController = null; // AnimPlayer kendi graph'ini kullanir

            rig.Renderers = inst.GetComponentsInChildren<Renderer>();
            foreach (var r in rig.Renderers)
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                // Ekran disindaki karakterin de sinirlari guncel kalsin.
                if (r is SkinnedMeshRenderer smr) smr.updateWhenOffscreen = true;
            }

            var b = rig.Bounds();
            // Scaling needs measurable bounds, so a model under 0.01 tall keeps its scale.
            // Otherwise, bounds 2.0 tall with height 1.75 give a scale factor of 0.875.
            if (b.size.y > 0.01f)
            {
                float s = height / b.size.y;
                inst.transform.localScale *= s;
                // Olceklenen modeli zemine oturt
                b = rig.Bounds();
                // After scaling, the lowest renderer point is moved to the root's height so the
                // model stands on it.
                inst.transform.position += Vector3.up * (root.transform.position.y - b.min.y);
            }
            rig.Height = height;
            // Humanoid avatars give bones directly; Head, Neck and Hips also get the name search
            // below if the avatar left them null.
            if (rig.Animator.isHuman)
            {
                rig.Head = rig.Animator.GetBoneTransform(HumanBodyBones.Head);
                rig.Neck = rig.Animator.GetBoneTransform(HumanBodyBones.Neck);
                rig.Hips = rig.Animator.GetBoneTransform(HumanBodyBones.Hips);
                rig.Chest = rig.Animator.GetBoneTransform(HumanBodyBones.Chest);
                rig.Spine = rig.Animator.GetBoneTransform(HumanBodyBones.Spine);
                rig.LeftHand = rig.Animator.GetBoneTransform(HumanBodyBones.LeftHand);
                rig.RightHand = rig.Animator.GetBoneTransform(HumanBodyBones.RightHand);
            }
            // Humanoid olmayan modellerde kemikleri adindan bul
            if (rig.Head == null) rig.Head = FindDeep(inst.transform, "head");
            if (rig.Neck == null) rig.Neck = FindDeep(inst.transform, "neck");
            if (rig.Hips == null) rig.Hips = FindDeep(inst.transform, "hips");

            // The player is initialised after the controller was cleared above, and RigDriver
            // receives this rig so its LateUpdate can call ApplyLate.
            rig.Anim = inst.AddComponent<AnimPlayer>();
            rig.Anim.Init(rig.Animator);
            inst.AddComponent<RigDriver>().Rig = rig;
            return rig;
        }

        public Bounds Bounds()
        {
            // The first renderer replaces the placeholder box at the root position; with no
            // renderers that zero-size box is returned, and Spawn then skips scaling.
            bool first = false;
            Bounds b = new Bounds(Root.transform.position, Vector3.zero);
            foreach (var r in Model.GetComponentsInChildren<Renderer>())
            {
                if (!first) { b = r.bounds; first = true; } else b.Encapsulate(r.bounds);
            }
            return b;
        }

        public void SetShadowOnly(bool shadowOnly)
        {
            // ShadowsOnly hides the body from cameras while it still casts shadows.
            foreach (var r in Renderers)
                if (r != null)
                    r.shadowCastingMode = shadowOnly
                        ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly
                        : UnityEngine.Rendering.ShadowCastingMode.On;
        }

        private bool visible = true;
        public bool Visible => visible;

        /// <summary>Govde renderer'larini acar/kapatir.</summary>
        public void SetVisible(bool v)
        {
            // The cached flag makes a repeated call with the same value do nothing.
            if (visible == v) return;
            visible = v;
            foreach (var r in Renderers)
                if (r != null) r.enabled = v;
        }

        /// <summary>Malzeme rengini verilen renge karistir.</summary>
        public void Recolor(Color c, float mix)
        {
            // Renderer.materials gives per-renderer material instances, so the tint affects only
            // this character. Each call blends from the current colour, so two calls with mix 0.5
            // leave a quarter of the original colour.
            foreach (var r in Renderers)
            foreach (var m in r.materials)
            {
                // _BaseColor is tried first and _Color only when it is absent.
                if (m.HasProperty("_BaseColor"))
                    m.SetColor("_BaseColor", Color.Lerp(m.GetColor("_BaseColor"), c, mix));
                else if (m.HasProperty("_Color"))
                    m.color = Color.Lerp(m.color, c, mix);
            }
        }

        /// <summary>Govde emissive parlar.</summary>
        public void Glow(Color c)
        {
            foreach (var r in Renderers)
            foreach (var m in r.materials)
            {
                // The emission keyword is enabled even on materials that lack _EmissionColor; only
                // the colour write is guarded.
                m.EnableKeyword("_EMISSION");
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", c);
            }
        }

        /// <summary>Hips kemigini istenen noktaya yaklastirmak icin gorsel koku kaydirir.
        /// visualRoot: kaydirilan gorsel kok, space: hedefin tanimlandigi local uzay.</summary>
        public void AlignHips(Transform visualRoot, Transform space, Vector3 desiredLocal, bool alignY, float dt)
        {
            if (Hips == null || visualRoot == null || space == null) return;
            // The hips position is measured in space's local coordinates, the same frame as
            // desiredLocal.
            Vector3 cur = space.InverseTransformPoint(Hips.position);
            Vector3 rootPos = visualRoot.localPosition;
            Vector3 want = rootPos;
            // Each axis adds the remaining hips error to the current root offset, then clamps it:
            // x to ±0.40, z to ±0.50, and y to -0.50..0.40 only when alignY is set.
            want.x = Mathf.Clamp(rootPos.x + (desiredLocal.x - cur.x), -0.40f, 0.40f);
            want.z = Mathf.Clamp(rootPos.z + (desiredLocal.z - cur.z), -0.50f, 0.50f);
            if (alignY) want.y = Mathf.Clamp(rootPos.y + (desiredLocal.y - cur.y), -0.50f, 0.40f);
            // The root moves toward the target by 6*dt per call, capped at 1: at dt 0.02 it covers
            // 12% of the gap each frame.
            visualRoot.localPosition = Vector3.Lerp(rootPos, want, Mathf.Clamp01(6f * dt));
        }

        /// <summary>LateUpdate'te (animasyondan sonra) kemik tabanli prosedurel ofsetler.</summary>
        public void ApplyLate()
        {
            // Govde egimi: govde kemigine rotasyon ekle
            if (SpineExtra != Quaternion.identity && Spine != null)
            {
                // Conjugating by the root rotation turns SpineExtra from the root's frame into a
                // world rotation, which is applied on top of the animated pose.
                Quaternion sp = Root.transform.rotation;
                Spine.rotation = sp * SpineExtra * Quaternion.Inverse(sp) * Spine.rotation;
            }
            if (Head == null) return; // kafa kemigi yoksa geri kalani atlanir
            if (NeckStretch > 0.001f)
            {
                // Bas uzar: boyun + kafa kemigi yukari kayar (local up boyunca)
                Vector3 up = Root.transform.up;
                // The neck rises by 0.40 of NeckStretch and the head by a further 0.6. If the head
                // is the neck's child, it also carries the neck's move.
                if (Neck != null) Neck.position += up * NeckStretch * 0.40f;
                Head.position += up * NeckStretch * (Neck != null ? 0.6f : 1f);
            }
            if (HeadExtra != Quaternion.identity)
            {
                Quaternion hr = Root.transform.rotation;
                Head.rotation = hr * HeadExtra * Quaternion.Inverse(hr) * Head.rotation;
            }
            if (Jitter > 0.001f)
                Head.rotation = Quaternion.Euler(Random.insideUnitSphere * Jitter) * Head.rotation;
        }

        private static Transform FindDeep(Transform t, string part)
        {
            // Depth-first search that returns the first transform whose lowercased name contains
            // the word, checking the given transform itself first.
            if (t.name.ToLowerInvariant().Contains(part)) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var f = FindDeep(t.GetChild(i), part);
                if (f != null) return f;
            }
            return null;
        }
    }

    /// <summary>Late-update filtresi: prosedurel pozu, animasyonlardan en sonra uygular.</summary>
    [DefaultExecutionOrder(-50)]
    public class RigDriver : MonoBehaviour
    {
        /// <summary>
        /// Assigned by Spawn after AddComponent; until then LateUpdate does nothing.
        /// </summary>
        [System.NonSerialized] public CharacterRig Rig;
        /// <summary>
        /// Runs after animation has posed the bones for this frame; execution order -50 puts it
        /// ahead of default-order scripts, so their LateUpdate sees the procedural pose.
        /// </summary>
        private void LateUpdate() { if (Rig != null) Rig.ApplyLate(); }
    }
}
