/*
 * Renders the game at a low pixel height and shows the result full-screen through a post material.
 * PS1Camera points its Camera at a RenderTexture sized from PixelHeight and the screen aspect, and
 * publishes itself as Current. PS1Screen reads Current.Texture every LateUpdate and shows it on a
 * stretched RawImage behind other UI. It also pushes fear, fade, hit, hurt and GameSettings values
 * into its own copy of screenMaterial. PixelHeight and PixelEffect are static, and changes to them
 * at runtime are picked up in PS1Camera.LateUpdate.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;

namespace SonDurak
{
    /// <summary>
    /// PS1 ekran kamerası. targetTexture boyutu yükseklik + en-boy oranından
    /// türetilir.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public class PS1Camera : MonoBehaviour
    {
        public static int PixelHeight = 270;
        public static bool PixelEffect = true;

        /// <summary>
        /// Set in OnEnable and reclaimed in LateUpdate; cleared in OnDisable only if it still
        /// points at this instance.
        /// </summary>
        public static PS1Camera Current { get; private set; }
        public RenderTexture Texture { get; private set; }
        public Camera Cam { get; private set; }
        int lastW, lastH;

        void Awake()
        {
            Cam = GetComponent<Camera>();
            Cam.allowMSAA = false;
            Cam.allowHDR = true;
            try {
                var d = Cam.GetUniversalAdditionalCameraData();
                // Any exception from the URP extension is swallowed, so Awake still finishes;
                // otherwise post-processing is on and URP anti-aliasing is off.
                if (d != null) { d.renderPostProcessing = true; d.antialiasing = AntialiasingMode.None; }
            } catch (System.Exception) { }
        }
        void OnEnable() { Current = this; Rebuild(); }
        void OnDisable()
        {
            if (Current == this) Current = null;
            if (Cam != null) Cam.targetTexture = null;
            // Releases the GPU memory and destroys the texture object, so a later OnEnable builds
            // a fresh one.
            if (Texture != null) { Texture.Release(); Destroy(Texture); Texture = null; }
        }

        void Rebuild()
        {
            int scrW = Mathf.Max(1, Screen.width), scrH = Mathf.Max(1, Screen.height);
            int h = PixelEffect ? Mathf.Min(PixelHeight, scrH) : scrH;
            // Example: a 1920x1080 screen with PixelHeight 270 gives h = 270 and w = round(270 *
            // 1.778) = 480. With PixelEffect off it gives 1920x1080. A 200-pixel-high window caps
            // h at 200.
            int w = Mathf.Max(1, Mathf.RoundToInt(h * ((float)scrW / scrH)));
            if (Texture != null && Texture.width == w && Texture.height == h) return;
            // The camera is detached before the release so it never keeps a released target.
            if (Texture != null) { Cam.targetTexture = null; Texture.Release(); Destroy(Texture); }
            var rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            rt.filterMode = WantedFilter; rt.antiAliasing = 1; rt.useMipMap = false;
            rt.name = "PS1_" + name;
            Texture = rt;
            Texture.Create();
            Cam.targetTexture = Texture;
            // These are the screen sizes that LateUpdate compares against to detect a resize.
            lastW = scrW; lastH = scrH;
        }

        void LateUpdate()
        {
            if (Current != this && isActiveAndEnabled) Current = this;
            int h = PixelEffect ? Mathf.Min(PixelHeight, Screen.height) : Screen.height;
            // A rebuild is triggered by a window resize, or by a PixelHeight or PixelEffect change
            // that alters the wanted height.
            if (Screen.width != lastW || Screen.height != lastH || (Texture != null && Texture.height != h)) Rebuild();
            if (Texture != null && Texture.filterMode != WantedFilter) Texture.filterMode = WantedFilter;
        }

        /// <summary>
        /// Point filtering keeps hard pixel edges at low heights. For example, PixelEffect with
        /// PixelHeight 480 switches to bilinear.
        /// </summary>
        static FilterMode WantedFilter => PixelEffect && PixelHeight <= 400 ? FilterMode.Point : FilterMode.Bilinear;

        public static Vector3 WorldToScreen(Camera cam, Vector3 world)
        {
            var v = cam.WorldToViewportPoint(world);
            // The viewport fraction is scaled by the window size, so the result is in window
            // pixels regardless of the render texture's size.
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }
    }

    /// <summary>
    /// PS1 kamerasının render texture'ını tam ekran bir görüntü üzerinden ekran
    /// materyaliyle basar; korku, yara ve darbe efektlerini materyale iletir.
    /// </summary>
    public class PS1Screen : MonoBehaviour
    {
        public static PS1Screen Instance { get; private set; }

        public Material screenMaterial;

        float hurtSmooth;
        RawImage image;
        Material mat;
        float fearSmooth;

        /// <summary>Geçici korku darbesi; kaynaklar atar, sistem sönümler.</summary>
        public float Fear { get; set; }
        /// <summary>Sürekli korku tabanı; efekt bunun altına inmez.</summary>
        public float FearBase { get; set; }
        public float Fade { get; set; }
        public float Hit { get; set; }

        void Awake()
        {
            Instance = this;
            // Kendi kamerası: sahnesiz, yalnız siyah arka planı temizler.
            var camGo = new GameObject("PS1EkranKamerasi");
            camGo.transform.SetParent(transform, false);
            var cam = camGo.AddComponent<Camera>();
            // Culling mask 0 draws no objects; the camera only clears to black. Depth 100 orders
            // it after cameras of lower depth.
            cam.cullingMask = 0; cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Color.black; cam.depth = 100;
            cam.allowHDR = false; cam.allowMSAA = false;

            var c = new GameObject("PS1Canvas");
            c.transform.SetParent(transform, false);
            var canvas = c.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order -100 puts this canvas under overlay canvases with a higher order, so
            // other UI stays on top. Raycasts are off below so clicks pass through.
            canvas.sortingOrder = -100;

            var iGo = new GameObject("PS1Goruntu");
            iGo.transform.SetParent(c.transform, false);
            image = iGo.AddComponent<RawImage>();
            image.raycastTarget = false;
            var rt = image.rectTransform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;

            // A copy is made so SetFloat never edits the shared asset. Without screenMaterial, no
            // effect values are sent.
            if (screenMaterial != null) { mat = new Material(screenMaterial); image.material = mat; }
        }

        /// <summary>
        /// Destroys the per-instance copy made in Awake.
        /// </summary>
        void OnDestroy() { if (mat != null) Destroy(mat); }

        void LateUpdate()
        {
            var ps1 = PS1Camera.Current;
            var tex = ps1 != null ? ps1.Texture : null;
            image.texture = tex;
            // The image is hidden while no PS1Camera is current.
            image.enabled = tex != null;

            if (mat != null)
            {
                // Fear ANİ tepki, FearBase sürekli/biriken baskı: iki ayrı mantık.
                Fear = Mathf.MoveTowards(Fear, 0f, Time.deltaTime * 0.45f);
                // The pulse decays at 0.45 per second, so 0.9 reaches zero after 2 s. The effect
                // level is the larger of pulse and base, clamped to 0..1.
                float fearLevel = Mathf.Clamp01(Mathf.Max(Fear, FearBase));
                // Following the level at 2 per second, a jump from 0 to 1 takes 0.5 s to show
                // fully.
                fearSmooth = Mathf.MoveTowards(fearSmooth, fearLevel, Time.deltaTime * 2f);
                mat.SetFloat("_Fear", fearSmooth);
                // Fade is not decayed here; it is only clamped.
                mat.SetFloat("_Fade", Mathf.Clamp01(Fade));
                // A hit of 1 fades out in about 0.71 s.
                Hit = Mathf.MoveTowards(Hit, 0f, Time.deltaTime * 1.4f);

                var local = PlayerController.Local;
                // The wound overlay ramps up or down at 0.8 per second, about 1.25 s from none to
                // full, and drops to zero once the player is dead.
                hurtSmooth = Mathf.MoveTowards(hurtSmooth,
                    local != null && local.IsWounded && !local.IsDead ? 1f : 0f,
                    Time.deltaTime * 0.8f);
                mat.SetFloat("_Hurt", hurtSmooth);
                mat.SetFloat("_Hit", Hit);

                mat.SetFloat("_ColorLevels", GameSettings.ColorLevels);
                mat.SetFloat("_DitherStrength", GameSettings.Dither);
                mat.SetFloat("_Grain", GameSettings.Grain);
                mat.SetFloat("_Aberration", GameSettings.Aberration);
                mat.SetFloat("_Gamma", GameSettings.ShaderGamma);
                // _Smooth is 1 when the texture is bilinear, that is when the pixel effect is off
                // or the height is above 400.
                mat.SetFloat("_Smooth", tex != null && tex.filterMode != FilterMode.Point ? 1f : 0f);
            }
        }
    }
}
