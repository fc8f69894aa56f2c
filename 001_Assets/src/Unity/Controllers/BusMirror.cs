/*
 * Builds two rear-view mirrors on the bus at startup. Each one is a framed quad showing a
 * low-resolution RenderTexture from its own disabled camera. LateUpdate renders these cameras by
 * hand, and only for a local player who is driving or standing at z ≥ 1.5. Even frames draw the
 * inner mirror, and odd frames draw the side mirror, but only for the driver, so each mirror
 * updates at half rate at most. OnDestroy releases both textures and destroys the materials
 * created here.
 */
using UnityEngine;

namespace SonDurak
{
    /// <summary>Dikiz aynaları. İki asimetrik ayna: geniş ön-üst (direksiyon üstü) ve küçük yan ayna
    /// (sürücü tarafı). Her biri kendi düşük çözünürlüklü RenderTexture'ını kendi kamerasından
    /// besler; iki kamera frame dönüşümlü render edilir.</summary>
    public class BusMirror : MonoBehaviour
    {
        /// <summary>Ayna kameralarının culling maskesinden çıkarılan layer.</summary>
        public const int HiddenLayer = 30;
        Camera inner, side;
        RenderTexture innerRt, sideRt;
        /// <summary>
        /// Keeps each material made for a mirror so that OnDestroy can destroy it.
        /// </summary>
        readonly System.Collections.Generic.List<Material> mirrorMats = new System.Collections.Generic.List<Material>();
        /// <summary>
        /// Counts rendered frames, and its parity chooses which mirror to draw.
        /// </summary>
        int frame;

        void Start()
        {
            // The inner mirror is wide at 200×64 with a 62° field of view, and the side mirror is
            // tall at 72×112 with 34°. Both cameras are yawed about 180° to look back along the
            // bus.
            inner = MakeMirror("DikizAynasi", new Vector3(-0.35f, 2.02f, 6.02f), new Vector2(0.62f, 0.20f),
                new Vector3(0f, 1.9f, 5.9f), Quaternion.Euler(8f, 180f, 0f), 62f, 200, 64, out innerRt);
            side = MakeMirror("SolAyna", new Vector3(-1.62f, 1.75f, 6.25f), new Vector2(0.22f, 0.34f),
                new Vector3(-1.62f, 1.75f, 6.1f), Quaternion.Euler(2f, 183f, 0f), 34f, 72, 112, out sideRt);
        }

        Camera MakeMirror(string name, Vector3 glassPos, Vector2 size, Vector3 camPos, Quaternion camRot,
            float fov, int w, int h, out RenderTexture rt)
        {
            var holder = new GameObject(name).transform;
            holder.SetParent(transform, false);
            holder.localPosition = glassPos;
            holder.localRotation = Quaternion.identity;

            // Adds a dark frame 0.05 larger than the glass and set slightly behind it.
            var rim = MatLib.Visual(PrimitiveType.Cube, holder, new Vector3(0, 0, 0.012f),
                new Vector3(size.x + 0.05f, size.y + 0.05f, 0.025f), new Color(0.06f, 0.06f, 0.07f), 0f, "AynaCerceve");

            // Uses a 16-bit depth buffer; point filtering keeps the low-resolution pixels sharp.
            rt = new RenderTexture(w, h, 16) { filterMode = FilterMode.Point, name = name + "RT" };
            // Aynadaki dünya, gerçek dikiz aynası gibi yatayı ters çevirir.
            var mirrorMat = MatLib.Unique(Color.white);
            mirrorMats.Add(mirrorMat);
            mirrorMat.mainTexture = rt;
            // Sets the texture on both the legacy main texture and _BaseMap, so either kind of
            // shader shows it.
            if (mirrorMat.HasProperty("_BaseMap")) mirrorMat.SetTexture("_BaseMap", rt);
            // A scale of -1 with an offset of 1 maps u to 1 − u, so u 0.25 samples 0.75.
            mirrorMat.mainTextureScale = new Vector2(-1, 1);
            mirrorMat.mainTextureOffset = new Vector2(1, 0);
            if (mirrorMat.HasProperty("_BaseMap"))
            {
                mirrorMat.SetTextureScale("_BaseMap", new Vector2(-1, 1));
                mirrorMat.SetTextureOffset("_BaseMap", new Vector2(1, 0));
            }
            mirrorMat.EnableKeyword("_EMISSION");
            if (mirrorMat.HasProperty("_EmissionMap"))
            {
                // The render texture is also used as emission, so the image stays visible when the
                // cabin is dark.
                mirrorMat.SetTexture("_EmissionMap", rt);
                mirrorMat.SetColor("_EmissionColor", new Color(0.55f, 0.6f, 0.6f));
            }

            var screen = GameObject.CreatePrimitive(PrimitiveType.Quad);
            screen.name = name + "Cam";
            // Removes the collider so the glass quad does not block anything physically.
            Object.Destroy(screen.GetComponent<Collider>());
            screen.transform.SetParent(holder, false);
            screen.transform.localPosition = Vector3.zero;
            screen.transform.localRotation = Quaternion.identity;
            screen.transform.localScale = new Vector3(size.x, size.y, 1f);
            var sr = screen.GetComponent<Renderer>();
            sr.sharedMaterial = mirrorMat;
            sr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            var camGo = new GameObject(name + "Kamera");
            // The camera is parented to the bus rather than the holder, so camPos is in bus-local
            // space.
            camGo.transform.SetParent(transform, false);
            camGo.transform.localPosition = camPos;
            camGo.transform.localRotation = camRot;
            var cam = camGo.AddComponent<Camera>();
            cam.fieldOfView = fov;
            cam.nearClipPlane = 0.15f;
            cam.farClipPlane = 90f;
            cam.targetTexture = rt;
            cam.cullingMask = ~(1 << HiddenLayer); // HiddenLayer hariç her layer
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = RenderSettings.fogColor; // çizilmeyen parçalar sisin içinde erir, siyah koridor yok
            cam.enabled = false; // LateUpdate'ten biz öncelik ve frame sırasıyla render ediyoruz
            return cam;
        }

        void LateUpdate()
        {
            var local = PlayerController.Local;
            // Ayna yalnız oyuncu gerçekten içerideyken (sürücü veya gövdede) render edilir.
            if (local == null || (!local.IsDriving && local.transform.position.z < 1.5f)) return;
            // The counter advances only on frames that pass the check above.
            frame++;
            // İki ayna frame dönüşümlü render edilir; yan ayna yalnız sürücü içindir.
            if ((frame & 1) == 0)
            {
                // The background is reset every time, so the mirror follows changes in fog colour.
                if (inner != null) { inner.backgroundColor = RenderSettings.fogColor; inner.Render(); }
            }
            else if (side != null && local.IsDriving) { side.backgroundColor = RenderSettings.fogColor; side.Render(); }
        }

        void OnDestroy()
        {
            // Releases the GPU memory first, then destroys the texture object.
            if (innerRt != null) { innerRt.Release(); Destroy(innerRt); }
            if (sideRt != null) { sideRt.Release(); Destroy(sideRt); }
            foreach (var m in mirrorMats) Destroy(m);
        }
    }
}
