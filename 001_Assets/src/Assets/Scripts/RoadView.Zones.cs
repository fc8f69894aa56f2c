/*
 * Places and animates the fixed road zones each frame relative to a road position D, and holds the
 * state the rest of the partial class shares. UpdateZones shows only zones near D and shifts each
 * zone's root by its start minus D. It also sets InTunnel while D lies within two units of the
 * tunnel zone. It drives the tunnel fixtures and their lights, and slides the barricade gate
 * toward the state read from EpisodeDirector. zoneRoots, zoneStart and zoneLen are parallel arrays
 * indexed by casting a Zone value to int.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SonDurak
{
    /// <summary>
    /// Yolu, bozuk lambaları, binaları ve engelleri çizer.
    /// </summary>
    public partial class RoadView : MonoBehaviour
    {
        public static float BaseFog = 0.034f;

        /// <summary>
        /// Call once per frame; every visual here is recomputed from D, the clock and
        /// EpisodeDirector rather than from stored progress.
        /// </summary>
        private void UpdateZones(float D, BusState bus)
        {
            // Cleared first so that InTunnel is true only in frames where the loop below finds D
            // inside the tunnel span.
            InTunnel = false;
            for (int z = 0; z < zoneRoots.Length; z++)
            {
                Transform root = zoneRoots[z];
                if (root == null) continue;
                // lz is how far ahead of D the zone starts. For example, zoneStart 500 and D 300
                // give lz 200, which is under 270, so the zone is shown.
                float lz = zoneStart[z] - D;
                // Visible from 270 units ahead until its far end is 110 units behind. With lz -300
                // and length 150, -300 + 150 = -150 is below -110, so the zone is hidden.
                bool on = lz < 270f && lz + zoneLen[z] > -110f; // görüş mesafesi
                // SetActive is called only when the state actually changes, not every frame.
                if (root.gameObject.activeSelf != on) root.gameObject.SetActive(on);
                // Hidden zones keep their last position; only active ones are moved so that their
                // start sits lz along local z.
                if (on) root.localPosition = new Vector3(0f, 0f, lz);
                // The two-unit margin on each side sets InTunnel slightly before the entrance and
                // keeps it set slightly past the exit.
                if (z == (int)Zone.Tunnel && D > zoneStart[z] - 2f && D < zoneStart[z] + zoneLen[z] + 2f)
                    InTunnel = true;
            }
            // Tünel floresanları: girişe yakın olanlar yanar, ortadakiler titrer; ışıklar yalnız
            // otobüse yakınken açık.
            if (zoneRoots[(int)Zone.Tunnel] != null && zoneRoots[(int)Zone.Tunnel].gameObject.activeSelf)
            {
                // Each fixture's z is divided by the tunnel length, so the lit, flicker and dark
                // bands scale with the tunnel.
                float L = zoneLen[(int)Zone.Tunnel];
                // Tünel gizemi modunda bütün floresanlar söner.
                bool gizm = EpisodeDirector.Instance != null && EpisodeDirector.Instance.IsSpawned
                    && EpisodeDirector.Instance.CurrentType == EpisodeType.Tunnel
                    && EpisodeDirector.Instance.Mode.Value == PuzzleMode.GizemTunel;
                // Only fixtures 0, 2, 4 and so on get a light, taken in order from tunnelLights
                // until that list runs out.
                int li = 0;
                for (int f = 0; f < tunnelFixtures.Count; f++)
                {
                    // For example, L 200 and a fixture at 100 give p = 0.5, which falls in the
                    // flicker band.
                    float p = tunnelFixtureZ[f] / L;
                    // Fixtures below 35% of the length stay lit. Those from 35% to 62% flicker by
                    // Perlin noise sampled at a fast time rate with a per-fixture offset, so
                    // neighbours flicker independently. Fixtures past 62% stay dark.
                    bool on = p < 0.35f || (p < 0.62f && Mathf.PerlinNoise(Time.time * 7f, f * 1.3f) > 0.5f);
                    if (gizm) on = false;
                    Material want = on ? fixtureOn : fixtureOff;
                    // sharedMaterial is swapped only when it differs, and the two shared materials
                    // are reused rather than creating a material per renderer.
                    if (tunnelFixtures[f].sharedMaterial != want) tunnelFixtures[f].sharedMaterial = want;
                    if (f % 2 == 0 && li < tunnelLights.Count)
                    {
                        Light L2 = tunnelLights[li++];
                        // lzw is the fixture's distance ahead of D. A light is on only while its
                        // fixture is lit and between 40 units behind and 90 units ahead. A fixture
                        // 100 ahead stays unlit until D closes to within 90.
                        float lzw = zoneStart[(int)Zone.Tunnel] + tunnelFixtureZ[f] - D;
                        L2.enabled = on && lzw > -40f && lzw < 90f;
                    }
                }
            }
            // Barikat kapısı: açılınca yukarı kalkar, kapanınca iner.
            if (gatePanel != null)
            {
                var dir = EpisodeDirector.Instance;
                bool open = dir != null && dir.IsSpawned && dir.GateOpen.Value;
                // Heights for the raised and lowered panel, in the panel's local space.
                float targetY = open ? 5.05f : 0.95f;
                Vector3 gp = gatePanel.localPosition;
                // The panel moves at 1.2 units per second, so the 4.1-unit travel between the two
                // heights takes about 3.4 seconds instead of snapping.
                gp.y = Mathf.MoveTowards(gp.y, targetY, 1.2f * Time.deltaTime);
                gatePanel.localPosition = gp;
                // Kapalıyken kırmızı yanıp söner, açıkken yeşil yanar.
                if (gateLights != null)
                {
                    // While closed, the lights are on for the first 0.6 seconds of every
                    // 1.2-second cycle.
                    bool pulse = !open && Mathf.Repeat(Time.time, 1.2f) < 0.6f;
                    foreach (var li in gateLights)
                        if (li != null)
                        {
                            li.enabled = pulse || open;
                            // Colour is set every frame, so it follows the gate state in the same
                            // frame that state changes.
                            li.color = open ? new Color(0.3f, 1f, 0.3f) : new Color(1f, 0.1f, 0.05f);
                        }
                }
            }
        }
        private List<Obstacle> obstacles = new List<Obstacle>();
        private readonly List<RoadEvent> roadEvents = new List<RoadEvent>();
        private readonly List<ForkVis> forkVis = new List<ForkVis>();
        private int forkNight = -1;
        private readonly List<Scatter> scatters = new List<Scatter>();
        private readonly List<Transform> scarecrowHeads = new List<Transform>();
        private readonly List<Transform> lighthouseBeams = new List<Transform>();
        private readonly List<Transform> boats = new List<Transform>();
        private readonly List<int> tileMapApplied = new List<int>();
        private int appliedMap = -1;
        private int prevMap = -1;
        private float mapSwitchD = -1e9f;
        private readonly List<Transform> chimneys = new List<Transform>();
        /// <summary>
        /// Fixed pool of six entries; the array itself never grows.
        /// </summary>
        private readonly TCar[] tcars = new TCar[6];
        private readonly List<Vector2> bentLamps = new List<Vector2>();
        private readonly List<Debris> debris = new List<Debris>();
        private readonly Dictionary<string, Material> facadeMats = new Dictionary<string, Material>();
        private readonly Dictionary<string, Material> darkFacadeMats = new Dictionary<string, Material>();
        private static readonly string[] Facades = { "facade_brick", "facade_concrete", "facade_plaster" };
        /// <summary>
        /// These three arrays have seven slots, one per Zone member, and are read by (int)Zone
        /// index.
        /// </summary>
        private readonly Transform[] zoneRoots = new Transform[7];
        private readonly float[] zoneStart = new float[7];
        private readonly float[] zoneLen = new float[7];
        private readonly List<Light> tunnelLights = new List<Light>();
        private readonly List<Renderer> tunnelFixtures = new List<Renderer>();
        private readonly List<float> tunnelFixtureZ = new List<float>();
        /// <summary>
        /// The defaults start with DarkFrom above DarkUntil, so the range they bound is empty until
        /// both are assigned.
        /// </summary>
        public static float DarkFrom = float.MaxValue, DarkUntil = float.MinValue;
        private readonly List<Transform> roadTiles = new List<Transform>();
        private readonly List<Transform> lamps = new List<Transform>();
        private readonly List<Renderer> lampBulbs = new List<Renderer>();
        private readonly List<Light> lampLights = new List<Light>();
        private readonly List<Transform> buildings = new List<Transform>();
        private readonly List<Renderer> buildingRenderers = new List<Renderer>();
        private readonly List<string> buildingMatKeys = new List<string>();
        private readonly List<Transform> trees = new List<Transform>();
        private readonly List<Transform> waitingDummies = new List<Transform>(); // bekleyen yolcular
        private readonly List<Transform> carPool = new List<Transform>();
        private readonly List<Transform> potholePool = new List<Transform>();
        private readonly List<Transform> conePool = new List<Transform>();
        private readonly List<Transform> stops = new List<Transform>();
        private readonly Dictionary<int, float> hitTimes = new Dictionary<int, float>();
        private int builtSeed = int.MinValue;
        private int builtNight = -1;
        private Color baseAmbient = new Color(0.05f, 0.055f, 0.08f);
        private readonly List<CharacterRig> ghostFigures = new List<CharacterRig>();

        private class RoadEvent
        {
            public int type;
            public int side;
            public float abs;
            public Transform root;
            public AudioSource loop;
            public readonly List<Transform> parts = new List<Transform>();
            public readonly List<CharacterRig> rigs = new List<CharacterRig>();
            public readonly List<Light> lights = new List<Light>();
            public readonly List<Renderer> blinks = new List<Renderer>();
            public int stage;
            public float t;
        }
        private class ForkVis
        {
            public int seg;
            public Transform root;
            public Transform exit;
            public bool exitLeft;
        }
        private class Scatter
        {
            public float offMin, offMax, jitterZ, y; public int side; public int mapMask; public uint salt;
            public bool alongRoad, centered;
            public System.Action<Transform, uint, float> onPlace;
            public readonly List<Transform> items = new List<Transform>();
            public float gap = 10f, chance = 1f, yawRange = 360f, sMin = 1f, sMax = 1f, behind = 45f, ahead = 130f;
        }
        /// <summary>
        /// Integer mixing by alternating xor-shifts and multiplications; the same input always
        /// returns the same output, so results derived from it repeat for a given input.
        /// </summary>
        public static uint Hash(uint x) { x ^= x >> 16; x *= 0x7feb352d; x ^= x >> 15; x *= 0x846ca68b; x ^= x >> 16; return x; }
        private class Debris
        {
            public Transform t;
            public Vector3 v, spin;
            public float x, y, abs, life;
        }

        private class TCar { public Transform t; public Light beam; public Renderer[] tails; public Renderer[] heads; public byte kind;
            public bool on; public float d0, t0, v, x0, xT, xRate; }

        /// <summary>
        /// The member order fixes each zone's array index, so reordering members changes which slot
        /// each zone reads.
        /// </summary>
        public enum Zone
        {
            Tunnel, Crossing, Loop, Depot, Arc, Gap, Trees
        }
    }
}
