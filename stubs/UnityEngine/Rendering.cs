// Stand-in for Unity's rendering types (materials, meshes, textures, cameras, lights, text meshes) and the
// Rendering / Universal render pipeline namespaces. They hold their data; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default = 0 }
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard }
    public enum FogMode { ExponentialSquared = 3 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center }
    public enum FontStyle { Normal = 0, Italic = 2 }
    public enum WindZoneMode { Directional }

    /// <summary>A shader is only a name here; Find gives a placeholder for any name.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            // Unity returns null for a shader it cannot find, but here every name gets one Shader
            // object, made on its first request and returned again on later calls.
            if (!shaders.TryGetValue(name, out var shader)) shaders[name] = shader = new Shader { name = name };
            return shader;
        }

        public static int PropertyToID(string name)
        {
            // IDs here are given out as 1, 2, 3 and so on, in the order that names are first seen
            // in this run, so they are not the numbers Unity would give.
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    /// <summary>Keeps the property values set on it; a property "exists" once it has a value.</summary>
    public class Material : Object
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            globalIlluminationFlags = source.globalIlluminationFlags;
            values = new Dictionary<int, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        /// <summary>
        /// Until SetColor is called, color reads white while GetColor of the same name reads
        /// (0,0,0,0), because each passes its own fallback to Get. A Unity material reads the
        /// shader's default value instead.
        /// </summary>
        public Color color { get => Get("_BaseColor", Color.white); set => SetColor("_BaseColor", value); }
        public Texture mainTexture { get => Get<Texture>("_BaseMap", null); set => SetTexture("_BaseMap", value); }
        public Vector2 mainTextureScale { get => Get("_BaseMap_Scale", Vector2.one); set => SetTextureScale("_BaseMap", value); }
        public Vector2 mainTextureOffset { get => Get("_BaseMap_Offset", Vector2.zero); set => SetTextureOffset("_BaseMap", value); }

        public bool HasProperty(string name) => values.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => values.ContainsKey(nameID);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public Color GetColor(string name) => Get(name, default(Color));
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
        public void SetTextureScale(string name, Vector2 value) => values[Shader.PropertyToID(name + "_Scale")] = value;
        public void SetTextureOffset(string name, Vector2 value) => values[Shader.PropertyToID(name + "_Offset")] = value;

        internal T Get<T>(string name, T fallback) => values.TryGetValue(Shader.PropertyToID(name), out var v) && v is T t ? t : fallback;
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public float GetFloat(int nameID) => values.TryGetValue(nameID, out var v) && v is float f ? f : 0f;
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public Vector4 GetVector(int nameID) => values.TryGetValue(nameID, out var v) && v is Vector4 f ? f : default;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>Keeps real pixels (row by row from the bottom, as Unity does).</summary>
    public class Texture2D : Texture
    {
        private static Texture2D white;
        private readonly Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    Array.Fill(white.pixels, Color.white);
                }
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }
        /// <summary>
        /// Both Apply overloads do nothing, because the pixels already sit in the array that the
        /// setters write. In Unity, Apply is what uploads them to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// depth, format and readWrite are ignored; Create always reports success and Release frees
        /// nothing, unlike Unity, where these allocate and free GPU memory.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : this(width, height, depth) { }

        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool Create() => true;
        public void Release() { }
    }

    /// <summary>Keeps vertices and triangles; bounds and normals are computed from them.</summary>
    public sealed class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0];
        private List<int[]> submeshes = new List<int[]> { new int[0] };
        private readonly Dictionary<int, object> uvs = new Dictionary<int, object>();

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public Vector3[] normals { get; private set; } = new Vector3[0];
        public Color32[] colors32 { get; private set; } = new Color32[0];
        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set => vertexArray = (Vector3[])value.Clone(); }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in submeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                submeshes = new List<int[]> { (int[])value.Clone() };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count < value) submeshes.Add(new int[0]);
                if (submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value);
            }
        }

        public void MarkDynamic() { }

        /// <summary>
        /// keepVertexLayout is ignored; all data, uvs and bounds are reset either way.
        /// </summary>
        public void Clear(bool keepVertexLayout = true)
        {
            vertexArray = new Vector3[0];
            normals = new Vector3[0];
            colors32 = new Color32[0];
            uvs.Clear();
            submeshes = new List<int[]> { new int[0] };
            bounds = default;
        }

        public void SetVertices(List<Vector3> inVertices) => vertexArray = inVertices.ToArray();
        public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();
        public void SetUVs(int channel, List<Vector2> uv) => uvs[channel] = uv.ToArray();
        public void SetUVs(int channel, List<Vector4> uv) => uvs[channel] = uv.ToArray();

        public void SetTriangles(List<int> inTriangles, int submesh, bool calculateBounds = true)
        {
            submeshes[submesh] = inTriangles.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertexArray[0], Vector3.zero);
            foreach (var v in vertexArray) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[vertexArray.Length];
            foreach (var s in submeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 a = vertexArray[s[i]], b = vertexArray[s[i + 1]], c = vertexArray[s[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    n[s[i]] += face; n[s[i + 1]] += face; n[s[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        private bool instanced;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        internal MaterialPropertyBlock propertyBlock;

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set { shared = (Material[])value.Clone(); instanced = false; }
        }

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set
            {
                var copy = shared.Length > 1 ? (Material[])shared.Clone() : new Material[1];
                copy[0] = value;
                shared = copy;
                instanced = false;
            }
        }

        /// <summary>Like Unity, the first read gives this renderer its own copies of the shared materials.</summary>
        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    shared = Array.ConvertAll(shared, m => m == null ? null : new Material(m) { name = m.name + " (Instance)" });
                    instanced = true;
                }
                return (Material[])shared.Clone();
            }
            set => sharedMaterials = value;
        }

        public Material material
        {
            get { var all = materials; return all.Length > 0 ? all[0] : null; }
            set => sharedMaterial = value;
        }

        /// <summary>World-space box around the mesh of this object's MeshFilter.</summary>
        public Bounds bounds
        {
            get
            {
                // Only a MeshFilter's mesh is read, so a SkinnedMeshRenderer, which Unity bounds
                // by its own mesh, gets a zero-size box at the transform's position here unless a
                // MeshFilter sits on the same object.
                var filter = GetComponent<MeshFilter>();
                Bounds local = filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : default;
                Vector3 e = local.extents;
                var world = new Bounds(transform.TransformPoint(local.center - e), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(local.center + new Vector3(
                        (i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return world;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => propertyBlock = properties;

        internal override void AfterClone() => instanced = false;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen { get; set; }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0.02f);
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;

        /// <summary>The first enabled camera whose GameObject is tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c.isActiveAndEnabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        public static Camera[] allCameras => Array.FindAll(FindObjectsByType<Camera>(FindObjectsSortMode.None), c => c.isActiveAndEnabled);

        /// <summary>
        /// Render draws nothing and leaves targetTexture untouched.
        /// </summary>
        public void Render() { }

        /// <summary>Perspective projection: (0,0) bottom-left to (1,1) top-right; z is the distance along the view.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            // The aspect comes from targetTexture, or else from Screen with a height of at least
            // 1, and fieldOfView is taken as vertical, so a point straight ahead at distance d
            // gives (0.5, 0.5, d). Unlike Unity, the camera's rect and any custom projection
            // matrix play no part.
            Vector3 view = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float aspect = targetTexture != null ? (float)targetTexture.width / targetTexture.height
                : (float)Screen.width / Math.Max(1, Screen.height);
            float tanHalf = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(view.x / (view.z * tanHalf * aspect) * 0.5f + 0.5f,
                view.y / (view.z * tanHalf) * 0.5f + 0.5f, view.z);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
        public Texture cookie { get; set; }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
    }

    /// <summary>The project's quality levels are not in the repository; these are the URP template's.</summary>
    public static class QualitySettings
    {
        private static int level = 2;
        public static string[] names => new[] { "Performant", "Balanced", "High Fidelity" };
        public static int vSyncCount { get; set; } = 1;
        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => level = Math.Clamp(index, 0, names.Length - 1);
    }

    public sealed class Font : Object
    {
        private Material fontMaterial;
        public Material material => fontMaterial ??= new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" };
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class WindZone : Component
    {
        public WindZoneMode mode { get; set; }
        public float windMain { get; set; } = 1f;
    }

    /// <summary>Built-in resources are blank placeholders (a primitive's mesh has the primitive's bounds).</summary>
    public static class Resources
    {
        private static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            string key = typeof(T).Name + ":" + path;
            if (!builtin.TryGetValue(key, out var found))
            {
                // Unity gives null for a built-in resource it does not know, but here any path
                // yields a new blank instance, cached under the type name and path so that the
                // same pair returns the same object.
                found = (Object)Activator.CreateInstance(typeof(T));
                found.name = Path.GetFileNameWithoutExtension(path);
                if (found is Mesh mesh) mesh.bounds = PrimitiveBounds(found.name);
                builtin[key] = found;
            }
            return (T)found;
        }

        private static Bounds PrimitiveBounds(string primitive) => primitive switch
        {
            "Cube" or "Sphere" => new Bounds(Vector3.zero, Vector3.one),
            "Capsule" or "Cylinder" => new Bounds(Vector3.zero, new Vector3(1f, 2f, 1f)),
            "Plane" => new Bounds(Vector3.zero, new Vector3(10f, 0f, 10f)),
            "Quad" => new Bounds(Vector3.zero, new Vector3(1f, 1f, 0f)),
            _ => default,
        };
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, ShadowsOnly = 3 }
    public enum AmbientMode { Skybox = 0, Flat = 3 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum IndexFormat { UInt16 }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
            => camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}
