/*
 * Creates and caches the game's materials and builds primitive objects that use them. Get, Tex,
 * Cutout and Glass share one dictionary keyed by their parameters, so equal requests return the
 * same Material instance, and changing a returned material changes every object that uses it.
 * Unique and UniqueTex build a fresh material on each call for objects that must be tinted on
 * their own. New materials are cloned from the public template fields when those are assigned, and
 * otherwise from a shader found by name. Visual, VisualMat, SolidMat, Quad and Blocker parent new
 * objects under a given transform in local space.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// Malzeme kütüphanesi: mat PBR materyaller, dokular, emission, alfa-kesim, cam.
    /// Mat (flat PBR) + doku = gerçeğe yakın.
    /// </summary>
    public static class MatLib
    {
        /// <summary>
        /// Entries are checked against null on lookup because a destroyed Unity material compares
        /// equal to null, so a destroyed entry is rebuilt and overwritten.
        /// </summary>
        static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();

        /// <summary>
        /// Optional templates: when one is set, materials are copied from it and take its shader
        /// and settings; when it is null, a shader is looked up by name.
        /// </summary>
        public static Material BaseMaterial, EmissiveMaterial, CutoutMaterial, GlassMaterial;

        /// <summary>
        /// Uses the emissive template only if emission is requested and that template is set, then
        /// the base template, then URP Lit, then Standard.
        /// </summary>
        static Material NewMaterial(bool emissive = false)
        {
            if (emissive && EmissiveMaterial != null) return new Material(EmissiveMaterial);
            if (BaseMaterial != null) return new Material(BaseMaterial);
            Shader sh = Shader.Find("Universal Render Pipeline/Lit");
            if (sh == null) sh = Shader.Find("Standard");
            return new Material(sh);
        }

        static void SetEmission(Material m, Color c, float emission, Texture2D emitMap = null)
        {
            // Zero or negative emission leaves the material without emission.
            if (emission <= 0f) return;
            m.EnableKeyword("_EMISSION");
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            // With an emission map the color is white, so the map gives the hue; for example,
            // emission 2 gives Color.white * 2 = (2,2,2,2).
            m.SetColor("_EmissionColor",
                (emitMap != null ? Color.white : c) * emission);
            if (emitMap != null && m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", emitMap);
        }

        static void Matte(Material m)
        {
            // Each property is set only if the shader has it, so non-URP shaders are left as they
            // are.
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.08f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_SpecularHighlights")) m.SetFloat("_SpecularHighlights", 0f);
        }

        public static Material Get(Color c, float emission = 0f)
        {
            // For example, emission 1.5 gives the suffix "_150". Colors that round to the same
            // Color32 share one entry.
            string key = "c" + ((Color32)c).GetHashCode() + "_" + Mathf.RoundToInt(emission * 100f);
            if (cache.TryGetValue(key, out Material m) && m != null) return m;
            m = NewMaterial(emission > 0f);
            m.color = c;
            Matte(m);
            SetEmission(m, c, emission);
            cache[key] = m;
            return m;
        }

        // Dokulu materyal: keçe koltuk, deri, halı vb.
        public static Material Tex(string texName, Vector2 tiling, Color tint,
                                   float emission = 0f, string emitName = null)
        {
            Texture2D tex = GameAssets.Tex(texName);
            // A missing texture falls back to a flat cached color darkened by 20%, alpha included,
            // so white becomes (0.8,0.8,0.8,0.8).
            if (tex == null) return Get(tint * 0.8f, emission);
            // Tiling and emission are formatted with "0.##", so 2.5 gives "2.5" and values that
            // agree to two decimals share an entry.
            string key = "t" + texName + "_" + tiling.x.ToString("0.##") + "_" + tiling.y.ToString("0.##")
                         + "_" + ((Color32)tint).GetHashCode() + "_" + emission.ToString("0.##") + "_" + emitName;
            if (cache.TryGetValue(key, out Material m) && m != null) return m;
            Texture2D emit = emitName != null ? GameAssets.Tex(emitName) : null;
            m = NewMaterial(emission > 0f);
            m.mainTexture = tex;
            m.mainTextureScale = tiling;
            m.color = tint;
            Matte(m);
            SetEmission(m, tint, emission, emit);
            // The emission map is tiled like the main texture so that glow lines up with it.
            if (emit != null) m.SetTextureScale("_EmissionMap", tiling);
            cache[key] = m;
            return m;
        }

        public static Material Tex(string texName, Vector2 tiling) => Tex(texName, tiling, Color.white);

        public static Material Tex(string texName, float tx = 1f, float ty = 1f)
            => Tex(texName, new Vector2(tx, ty), Color.white);

        // Alfa-kesimli materyal: tint + glow + ambient
        public static Material Cutout(string texName, Color tint, float glow = 0f, float ambient = 0.35f)
        {
            string key = "k" + texName + "_" + ((Color32)tint).GetHashCode() + "_" + glow.ToString("0.##")
                         + "_" + ambient.ToString("0.##");
            if (cache.TryGetValue(key, out Material m) && m != null) return m;
            // Without a template the shader named SonDurak/Cutout is used.
            m = CutoutMaterial != null ? new Material(CutoutMaterial) : new Material(Shader.Find("SonDurak/Cutout"));
            Texture2D tex = GameAssets.Tex(texName);
            // A missing texture keeps whatever base map the template already has.
            if (tex != null) m.SetTexture("_BaseMap", tex);
            m.SetColor("_BaseColor", tint);
            m.SetFloat("_Glow", glow);
            m.SetFloat("_Ambient", ambient);
            cache[key] = m;
            return m;
        }

        // Cam: tek paylaşılan materyal
        public static Material Glass()
        {
            // One instance is returned for every caller under the fixed key "glass".
            if (cache.TryGetValue("glass", out Material m) && m != null) return m;
            m = GlassMaterial != null ? new Material(GlassMaterial) : new Material(Shader.Find("SonDurak/Glass"));
            cache["glass"] = m;
            return m;
        }

        /// <summary>
        /// Not cached: each call returns a new material that the caller can change without
        /// affecting others.
        /// </summary>
        public static Material Unique(Color c, float emission = 0f)
        {
            Material m = NewMaterial(emission > 0f);
            m.color = c; Matte(m); SetEmission(m, c, emission);
            return m;
        }

        /// <summary>
        /// Not cached. With emission on, the main texture also acts as the emission map, and the
        /// global illumination flag is left unset.
        /// </summary>
        public static Material UniqueTex(string texName, Color tint, float emission = 0f)
        {
            Material m = NewMaterial(emission > 0f);
            Texture2D tex = GameAssets.Tex(texName);
            if (tex != null) m.mainTexture = tex;
            m.color = tint; Matte(m);
            if (emission > 0f)
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", Color.white * emission);
                if (tex != null && m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", tex);
            }
            return m;
        }

        /// <summary>
        /// Uses the cached material from Get, so objects with equal color and emission share it.
        /// </summary>
        public static GameObject Visual(PrimitiveType type, Transform parent,
                                        Vector3 localPos, Vector3 scale, Color color,
                                        float emission = 0f, string name = null)
            => VisualMat(type, parent, localPos, scale, Get(color, emission), name);

        public static GameObject VisualMat(PrimitiveType type, Transform parent,
                                           Vector3 localPos, Vector3 scale, Material mat,
                                           string name = null)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            if (name != null) go.name = name;
            Collider col = go.GetComponent<Collider>();
            // CreatePrimitive adds a collider; removing it makes the object visual only. Destroy
            // takes effect at the end of the frame.
            if (col != null) Object.Destroy(col);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = scale;
            // sharedMaterial assigns the given material without creating a copy for each renderer.
            go.GetComponent<Renderer>().sharedMaterial = mat;
            return go;
        }

        // Collider'lı üretim
        public static GameObject SolidMat(PrimitiveType type, Transform parent,
                                          Vector3 localPos, Vector3 scale, Material mat,
                                          string name = null)
        {
            // The same as VisualMat except that the primitive's collider is kept.
            GameObject go = GameObject.CreatePrimitive(type);
            if (name != null) go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = scale;
            go.GetComponent<Renderer>().sharedMaterial = mat;
            return go;
        }

        public static GameObject Quad(Transform parent, Vector3 localPos, Vector2 size,
                                      Material mat, float yRot = 0f, string name = null)
        {
            GameObject go = VisualMat(PrimitiveType.Quad, parent, localPos,
                                      new Vector3(size.x, size.y, 1f), mat, name);
            go.transform.localRotation = Quaternion.Euler(0f, yRot, 0f);
            // Flat quads cast no shadows.
            go.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        public static BoxCollider Blocker(Transform parent, Vector3 localPos,
                                          Vector3 size, string name = "Blok")
        {
            // Has only a BoxCollider and no renderer, so it blocks movement without being seen.
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            BoxCollider b = go.AddComponent<BoxCollider>();
            b.size = size;
            return b;
        }
    }
}
