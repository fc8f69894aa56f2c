/*
 * Draws rain and windshield effects from the synchronized weather value, and declares the shared
 * enums, interface and struct used across the game. Weather builds one dynamic mesh of 420 quads
 * in Start. Each LateUpdate fades amount toward 1 while the bus state reports Rain during Driving,
 * and that amount scales how many quads are live, both loop volumes and how often windshield drops
 * appear. Rain quads fall and move toward negative z at bus speed, then respawn near the top.
 * Windshield drops are pooled spheres that slide and age out, and a periodic wiper sweep clears
 * them. LateUpdate relies on the renderer, pools and wipers made in Start.
 */
using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// Hava. BusState.Weather zaten senkron; her makine yağmuru kendi görüntüsünde çiziyor.
    ///
    /// Damlalar mesh'e el ile yazılan tek bir dörtgen ağdan geliyor — tek çizim çağrısı.
    /// Ön camda ayrıca damlalar birikiyor ve silecekler bunları siliyor.
    /// </summary>
    public class Weather : MonoBehaviour
    {
        /// <summary>
        /// These are the values read from bs.Weather.Value; Names is indexed by them in the same
        /// order.
        /// </summary>
        public const int Clear = 0, Rain = 1, Fog = 2;
        public static readonly string[] Names = { "AÇIK", "YAĞMUR", "SİS" };
        /// <summary>
        /// Each drop is one quad: four entries in verts and six triangle indices.
        /// </summary>
        const int Drops = 420;

        /// <summary>
        /// Each entry is the bottom point of a streak in this object's local space; fall holds that
        /// drop's own downward speed in units per second.
        /// </summary>
        Vector3[] pos = new Vector3[Drops];
        float[] fall = new float[Drops];
        Vector3[] verts = new Vector3[Drops * 4];
        Mesh mesh;
        MeshRenderer mr;
        Transform rainRoot;

        // ==== Ön cam ====
        const int GlassDrops = 46;
        /// <summary>
        /// Half extents of the windshield rectangle around GlassCenter. Its bottom edge is at y
        /// 1.55 − 0.55 = 1.0, where drops are cleared and the wipers pivot.
        /// </summary>
        const float GlassHalfW = 1.25f, GlassHalfH = 0.55f;
        static readonly Vector3 GlassCenter = new Vector3(0f, 1.55f, 6.12f);
        Transform[] glass = new Transform[GlassDrops];
        float[] glassAge = new float[GlassDrops];
        Transform wiperL, wiperR;
        /// <summary>
        /// A negative value means idle; during a sweep it runs from 0 to 1.
        /// </summary>
        float wiperT = -1f;

        AudioSource rainSound, roofSound;
        /// <summary>
        /// Rain intensity from 0 to 1, eased rather than switched so the rain and its sounds fade
        /// in and out.
        /// </summary>
        float amount;

        void Start()
        {
            rainRoot = new GameObject("Yagmur").transform;
            rainRoot.SetParent(transform, false);
            mesh = new Mesh { name = "YagmurAgi" };
            // Marked dynamic because UpdateRain rewrites every vertex each frame while raining.
            mesh.MarkDynamic();
            var tris = new int[Drops * 6];
            for (int i = 0; i < Drops; i++)
            {
                int v = i * 4, t = i * 6;
                // Two triangles per quad, (v, v+1, v+2) and (v, v+2, v+3); for example, drop 2
                // uses vertices 8–11 and indices 12–17.
                tris[t] = v; tris[t + 1] = v + 1; tris[t + 2] = v + 2;
                tris[t + 3] = v; tris[t + 4] = v + 2; tris[t + 5] = v + 3;
                Respawn(i, true);
            }
            // Respawn only fills pos, so every vertex is still zero here and all quads stay
            // degenerate until the first UpdateRain.
            mesh.vertices = verts;
            mesh.triangles = tris;
            // Fixed 200-unit bounds, set after the triangles, keep the moving streaks from being
            // culled; bounds taken from the all-zero vertices would be a single point.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 200f);
            rainRoot.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            mr = rainRoot.gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = MatLib.Get(new Color(0.55f, 0.6f, 0.68f), 0.35f);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // Stays off until LateUpdate finds amount above 0.02.
            mr.enabled = false;

            var dropMat = MatLib.Get(new Color(0.7f, 0.75f, 0.8f), 0.25f);
            for (int i = 0; i < GlassDrops; i++)
            {
                var g = MatLib.VisualMat(PrimitiveType.Sphere, transform, Vector3.zero, Vector3.one * 0.02f, dropMat, "CamDamlasi").transform;
                g.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Drops start inactive, and an age of −1 marks a slot as free in the pool.
                g.gameObject.SetActive(false);
                glass[i] = g;
                glassAge[i] = -1f;
            }
            // Pivots sit on the glass bottom edge, 0.03 in front of the glass centre plane.
            wiperL = MakeWiper(new Vector3(-0.65f, GlassCenter.y - GlassHalfH, GlassCenter.z + 0.03f));
            wiperR = MakeWiper(new Vector3(0.55f, GlassCenter.y - GlassHalfH, GlassCenter.z + 0.03f));
            rainSound = MakeLoop("rain_loop", 0f);
            roofSound = MakeLoop("rain_roof", 0f);
        }

        Transform MakeWiper(Vector3 pivot)
        {
            var w = new GameObject("Silecek").transform;
            w.SetParent(transform, false);
            w.localPosition = pivot;
            MatLib.Visual(PrimitiveType.Cube, w, new Vector3(0f, 0.38f, 0f), new Vector3(0.025f, 0.76f, 0.02f),
                new Color(0.05f, 0.05f, 0.05f), 0f, "SilecekKolu");
            // 78° is the resting angle; a sweep swings the arm to −10° and back.
            w.localRotation = Quaternion.Euler(0f, 0f, 78f); // dinlenme konumu
            return w;
        }

        AudioSource MakeLoop(string clip, float vol)
        {
            var c = GameAssets.Clip(clip);
            // A missing clip yields no source, so LateUpdate null-checks both sounds.
            if (c == null) return null;
            var src = gameObject.AddComponent<AudioSource>();
            src.clip = c;
            src.loop = true;
            src.spatialBlend = 0f;
            // Plays silently from the start; LateUpdate sets the volume each frame.
            src.volume = vol;
            src.Play();
            return src;
        }

        /// <param name="anywhere">Açılışta tüm yüksekliğe dağıt; sonra damlalar tepeden başlar.</param>
        void Respawn(int i, bool anywhere)
        {
            float x, z;
            do
            {
                // Rejection sampling over x in [−16, 16] and z in [−26, 40], retrying any point
                // inside the box |x| < 1.65, |z| < 6.6.
                x = Random.Range(-16f, 16f);
                z = Random.Range(-26f, 40f);
            } while (Mathf.Abs(x) < 1.65f && Mathf.Abs(z) < 6.6f); // otobüsün içine yağmasın
            // Initial heights span −0.7 to 10 so rain fills the air at once; later respawns start
            // between 8 and 11.
            pos[i] = new Vector3(x, anywhere ? Random.Range(-0.7f, 10f) : Random.Range(8f, 11f), z);
            fall[i] = Random.Range(11f, 15f);
        }

        void LateUpdate()
        {
            var bs = BusState.Instance;
            if (bs == null || !bs.IsSpawned) return;
            float dt = Time.deltaTime;
            // Outside Driving the weather counts as Clear, so rain fades out in the garage and at
            // the finish.
            int w = bs.CurrentPhase == GamePhase.Driving ? bs.Weather.Value : Clear;
            // Moves 0.25 per second, so a full fade between 0 and 1 takes 4 seconds.
            amount = Mathf.MoveTowards(amount, w == Rain ? 1f : 0f, dt * 0.25f);
            bool raining = amount > 0.02f;
            mr.enabled = raining;

            var lp = PlayerController.Local;
            // With no local player the inside volumes apply. At amount 1, outside gives rain 0.55
            // and roof 0.1, and inside gives 0.22 and 0.35, each times GameSettings.Sfx.
            bool outside = lp != null && !BusBuilder.IsInside(lp.transform.position);
            if (rainSound != null) rainSound.volume = amount * (outside ? 0.55f : 0.22f) * GameSettings.Sfx;
            if (roofSound != null) roofSound.volume = amount * (outside ? 0.1f : 0.35f) * GameSettings.Sfx;

            if (raining) UpdateRain(dt, bs.Speed.Value);
            // Runs even when not raining, so existing glass drops keep sliding or expiring and a
            // started sweep finishes.
            UpdateGlass(dt, raining, bs.Speed.Value);
        }

        void UpdateRain(float dt, float speed)
        {
            // Damla şeritleri kameraya dönük: yan eksen kameranın sağından.
            var cam = Camera.main;
            // The side axis comes from the camera's right, flattened to horizontal so streaks face
            // the viewer. It falls back to local right when that is near vertical, and each streak
            // is 0.024 wide.
            Vector3 side = cam != null ? transform.InverseTransformDirection(cam.transform.right) : Vector3.right;
            side.y = 0f;
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            side = side.normalized * 0.012f;

            // For example, amount 0.5 gives 210 live quads, and the rest collapse to the origin.
            int active = Mathf.RoundToInt(Drops * amount);
            // Hız arttıkça damlalar geriye yatıyor ve uzuyor.
            Vector3 dir = new Vector3(0f, 1f, speed * 0.045f).normalized;
            float len = 0.45f + speed * 0.02f;

            for (int i = 0; i < Drops; i++)
            {
                int v = i * 4;
                if (i >= active)
                {
                    verts[v] = verts[v + 1] = verts[v + 2] = verts[v + 3] = Vector3.zero;
                    continue;
                }
                Vector3 p = pos[i];
                p.y -= fall[i] * dt;
                p.z -= speed * dt;
                // A drop respawns at the top once it drops below −0.7 or passes z −28.
                if (p.y < -0.7f || p.z < -28f)
                {
                    Respawn(i, false);
                    p = pos[i];
                    if (p.z < -28f) p.z += 66f;
                }
                pos[i] = p;
                Vector3 top = p + dir * len;
                verts[v] = p - side;
                verts[v + 1] = top - side;
                verts[v + 2] = top + side;
                verts[v + 3] = p + side;
            }
            // Uploads the new vertices, including collapsed ones, in one assignment.
            mesh.vertices = verts;
        }

        void UpdateGlass(float dt, bool raining, float speed)
        {
            // At most one drop per frame, with chance amount·dt·22, which is about 22 drops a
            // second at full rain; if no slot is free, none appears.
            if (raining && Random.value < amount * dt * 22f)
            {
                for (int i = 0; i < GlassDrops; i++)
                {
                    if (glassAge[i] >= 0f) continue;
                    glassAge[i] = 0f;
                    glass[i].localPosition = GlassCenter + new Vector3(Random.Range(-GlassHalfW, GlassHalfW), Random.Range(-GlassHalfH, GlassHalfH), 0.02f);
                    float s = Random.Range(0.012f, 0.03f);
                    // Widths run from 0.012 to 0.03, and heights are up to 1.8 times the width,
                    // for slightly elongated drops.
                    glass[i].localScale = new Vector3(s, s * Random.Range(1f, 1.8f), 0.004f);
                    glass[i].gameObject.SetActive(true);
                    break;
                }
            }

            for (int i = 0; i < GlassDrops; i++)
            {
                if (glassAge[i] < 0f) continue;
                glassAge[i] += dt;
                Vector3 p = glass[i].localPosition;
                // Drops slide down at 0.03 units per second while x drifts outward in proportion
                // to speed; the +0.001 makes a drop at exactly x = 0 drift right.
                p.y -= dt * 0.03f;
                p.x += dt * speed * 0.006f * Mathf.Sign(p.x + 0.001f); // rüzgâr yanlara iter
                glass[i].localPosition = p;
                // A drop frees its slot after 14 seconds or when it passes the glass bottom edge.
                if (glassAge[i] > 14f || p.y < GlassCenter.y - GlassHalfH) Clear1(i);
            }

            // Silecek: yağarken her 2.4 sn'de bir gidip gelir.
            if (raining && wiperT < 0f && Time.time % 2.4f < dt) wiperT = 0f;
            // A sweep starts in the frame where Time.time % 2.4 falls below dt, which is about
            // once per 2.4-second window, and only while idle and raining.
            if (wiperT >= 0f)
            {
                // One full sweep takes 0.9 seconds.
                wiperT += dt / 0.9f;
                // k follows sin(πt), rising 0→1→0; at wiperT 0.5, k is 1 and the arms reach −10°.
                float k = Mathf.Sin(Mathf.Clamp01(wiperT) * Mathf.PI);
                float ang = Mathf.Lerp(78f, -10f, k);
                wiperL.localRotation = Quaternion.Euler(0f, 0f, ang);
                wiperR.localRotation = Quaternion.Euler(0f, 0f, ang);
                // While k > 0.5, meaning wiperT is between 1/6 and 5/6, each live drop has a 25%
                // chance per frame to be wiped.
                if (k > 0.5f)
                {
                    for (int i = 0; i < GlassDrops; i++)
                        if (glassAge[i] >= 0f && Random.value < 0.25f) Clear1(i);
                }
                // Returns to idle; the next sweep waits for the next 2.4-second boundary.
                if (wiperT >= 1f) wiperT = -1f;
            }
        }

        /// <summary>
        /// Returns a drop to the pool: a negative age makes it free for UpdateGlass to reuse.
        /// </summary>
        void Clear1(int i)
        {
            glassAge[i] = -1f;
            glass[i].gameObject.SetActive(false);
        }
    }
}

namespace SonDurak
{
    public enum EpisodeType
    {
        None = 0,
        Tunnel = 1,
        Inspector = 2,
        Hitchhiker = 3,
        Loop = 4,
        Cemetery = 5,
        Darkness = 6,
        Finale = 7,
        Crossing = 8,
        Camera = 9,
        TwinBus = 10,
        Giant = 11,
        Blackout = 12,
        Pursuit = 13,
        Fork = 14,
        /// <summary>
        /// Lineside shares value 0 with None, so the two compare equal and casts of 0 cannot tell
        /// them apart.
        /// </summary>
        Lineside = None,   // bölüm yok: arada yalnız yol kenarı olayları
    }

    public enum GamePhase
    {
        Garage = 0,
        Driving = 1,
        Finished = 2,
    }

    public enum HorrorEvent
    {
        FaceInWindow = 0,
        FigureOnRoad = 1,
        RoofBangs = 2,
        Radio = 3,
        Flicker = 4,
        Handprints = 5,
        Whispers = 6,
        Knock = 7,
        DistantScream = 8,
        BehindYou = 9,
        SeatGhost = 10,
        PassengerStare = 11,
        DoorOpens = 12,
        PhoneRing = 13,
        LightsOut = 14,
        FoggedWindow = 15,
        Announcement = 16,
        Footsteps = 17,
    }

    /// <summary>
    /// StoryNote implements this; its Prompt returns an empty string when there is nothing to
    /// offer, and RequestUse acts only on action 0.
    /// </summary>
    public interface IInteractable
    {
        string Prompt(PlayerController p);
        float HoldDuration(PlayerController p);
        void RequestUse(PlayerController p, int action);
    }

    public enum ItemType
    {
        Battery = 0,
        Fuse = 1,
        RepairKit = 2,
        Crate = 3,
        Salt = 4,
        UvLamp = 5,
    }

    public struct Obstacle
    {
        public float d;
        public float x;
        public int type;
        public float halfWidth;
    }

    public enum PassengerState
    {
        Boarding = 0,
        Seated = 1,
        Leaving = 2,
        Waiting = 3,
        Approaching = 4,
        AtDoor = 5,
        Refused = 6,
        Fleeing = 7,
        Returning = 8,
        Hunting = 9,
    }

    public enum StationType
    {
        DriverSeat = 0,
        Door = 1,
        Engine = 2,
        Breaker = 3,
        Vending = 4,
        Radio = 5,
        RearWatch = 6,
    }

    /// <summary>
    /// Every member is a distinct power of two, so traits combine with | and are tested with &amp;.
    /// The declaration order does not follow value order.
    /// </summary>
    [System.Flags]
    public enum Trait
    {
        None = 0,
        BadTicket = 1,
        BadDest = 2,
        GlowEyes = 4,
        NoShadow = 8,
        Frozen = 16,
        Floating = 32,
        Twin = 64,
        KnowsName = 128,
        NameMismatch = 65536,
        Backwards = 131072,
        LongNeck = 262144,
        Flicker = 524288,
        Wet = 1048576,
        ReverseSpeech = 2097152,
        Coins = 4194304,
        Uninvited = 8388608,
        NoReflection = 16777216,
        Returned = 33554432,
        Shifter = 67108864,
        Crying = 1024,
        Drunk = 2048,
        Nervous = 4096,
        Phone = 8192,
        Tired = 16384,
        Old = 32768,
    }

    public enum Upgrade
    {
        Headlights = 0,
        Door = 1,
        Cctv = 2,
        Radiator = 3,
        Armor = 4,
        Nazar = 5,
    }
}
