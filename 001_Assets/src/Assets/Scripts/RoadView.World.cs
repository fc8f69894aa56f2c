/*
 * Builds and drives the procedurally generated scrolling world for RoadView. Start creates every
 * pooled object once under a single "AkanDunya" child transform: road tiles, lamps, buildings,
 * trees, chimneys, parked cars, potholes, cones, traffic cars, stops and waiting figures. It keeps
 * them in lists and arrays that other parts of the partial class reposition. UpdateMapDecor places
 * the map-specific scatter decor on each call by hashing slot numbers derived from the distance D,
 * so a given distance always reproduces the same layout without storing positions. ApplyTileMap
 * and ApplyMapTiles reskin tile sidewalks, shoulders and ground per map, caching the map already
 * applied to each tile.
 */
using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// Akan dünya: mesafeye göre kayan yol parçaları, lambalar, yanından geçen arabalar,
    /// çukurlar, duraklar (kayıp ilanlı) ve haritaya göre değişen dekor. Her şey prosedürel üretilir.
    ///
    /// Koordinatlar: X = yanal, Y = yukarı, Z = ilerleme yönü (uzak = +Z).
    /// </summary>
    public partial class RoadView : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so the most recently awakened RoadView is the one other code reaches.
        /// </summary>
        public static RoadView Instance { get; private set; }

        public float SmoothDistance { get; private set; }

        /// <summary>Otobüsün yumuşatılmış şerit konumu.</summary>
        public float SmoothBusX { get; private set; }

        public Transform World => world;
        public int Map { get; private set; }
        /// <summary>Verilen mesafedeki harita; geçiş noktasından önceyse önceki harita.</summary>
        public int MapAt(float abs) => prevMap >= 0 && abs < mapSwitchD ? prevMap : Map;
        /// <summary>
        /// With the defaults from Awake (DarkFrom at MaxValue, DarkUntil at MinValue) neither test
        /// can hold for a finite distance, so nothing is dark until those bounds are set. With
        /// DarkFrom = 900, a distance of 950 is dark.
        /// </summary>
        static bool IsDark(float abs) => abs > DarkFrom || abs < DarkUntil;
        public bool InTunnel { get; private set; }

        void Awake()
        {
            Instance = this;
            // Statik durum önceki oturumdan kalmasın.
            LampOverride = null;
            TallBuildings = false;
            // This MaxValue/MinValue pair is what makes IsDark false everywhere by default.
            DarkFrom = float.MaxValue;
            DarkUntil = float.MinValue;
            HorrorDirector.FlickerUntil = 0f;
            BusVisuals.InteriorTint = null;
            BusVisuals.DoorLightFlickerUntil = 0f;
            EpLoop.ActiveAnomaly = 0;
            FogBoostUntil = 0f;
        }

        void Start()
        {
            SetupAtmosphere();
            // Every scrolling object is parented here rather than to RoadView itself, and the
            // World property exposes this transform.
            world = new GameObject("AkanDunya").transform;
            world.SetParent(transform, false);

            // Çok uzakta ufuk zemini.
            MatLib.Visual(PrimitiveType.Cube, transform, new Vector3(0, -1.15f, 50f), new Vector3(400, 0.2f, 600f),
                new Color(0.03f, 0.035f, 0.03f), 0f, "UzakZemin");

            // These materials are created once and shared by all tiles. The churned asphalt is the
            // default shoulder texture, which ApplyMapTiles may swap per map.
            var asphalt = MatLib.Tex("asphalt", new Vector2(3f, 2.5f), new Color(0.85f, 0.85f, 0.88f));
            var sidewalk = MatLib.Tex("sidewalk", new Vector2(1f, 3f), new Color(0.8f, 0.8f, 0.8f));
            var ground = MatLib.Tex("ground", new Vector2(8f, 2.5f), Color.white);
            var railMat = MatLib.Get(new Color(0.8f, 0.78f, 0.6f), 0.15f);
            var curbMat = MatLib.Get(new Color(0.45f, 0.45f, 0.42f), 0f);
            var churned = MatLib.Tex("asphalt", new Vector2(1f, 2.5f), new Color(0.45f, 0.42f, 0.38f));

            // One tile more than the covered span needs. For example, if Behind + Ahead were 100
            // and TileLen were 10, this gives 10 + 1 = 11 tiles.
            int tileCount = Mathf.CeilToInt((Behind + Ahead) / TileLen) + 1;
            // Must match the halfRoad in UpdateMapDecor, because decor offsets are measured from
            // this edge.
            float halfRoad = 5f;
            for (int i = 0; i < tileCount; i++)
            {
                var t = new GameObject("YolParcasi").transform;
                t.SetParent(world, false);
                // The asphalt is halfRoad * 2 + 2 = 12 units wide, one unit beyond each curb line.
                MatLib.VisualMat(PrimitiveType.Cube, t, new Vector3(0f, RoadY, 0), new Vector3(halfRoad * 2f + 2f, 0.1f, TileLen), asphalt, null);
                MatLib.VisualMat(PrimitiveType.Cube, t, new Vector3(-1.5f, -0.695f, -2f), new Vector3(0.15f, 0.01f, 4.5f), railMat);
                MatLib.VisualMat(PrimitiveType.Cube, t, new Vector3(1.5f, -0.695f, -2f), new Vector3(0.15f, 0.01f, 4.5f), railMat);
                foreach (float side in new[] { -1f, 1f })
                {
                    string n = side < 0 ? "Sol" : "Sag";
                    // The sidewalk is centred at x = ±7.5 and spans 6 to 9. ApplyMapTiles finds
                    // these children by their "Kaldirim", "Bordur", "Banket" and "Zemin" name
                    // prefixes, so renaming them breaks the reskinning.
                    MatLib.VisualMat(PrimitiveType.Cube, t, new Vector3(side * (halfRoad + 2.5f), -0.68f, 0f), new Vector3(3f, 0.12f, TileLen), sidewalk, "Kaldirim" + n);
                    MatLib.VisualMat(PrimitiveType.Cube, t, new Vector3(side * (halfRoad + 1f), -0.65f, 0f), new Vector3(0.2f, 0.2f, TileLen), curbMat, "Bordur" + n);
                    // The shoulder occupies the sidewalk's place and starts hidden. ApplyMapTiles
                    // shows it only on unpaved maps.
                    MatLib.VisualMat(PrimitiveType.Cube, t, new Vector3(side * (halfRoad + 2.5f), -0.72f, 0f), new Vector3(3f, 0.06f, TileLen), churned, "Banket" + n).SetActive(false);
                    // Kaldırımın hemen dışından uzağa uzanan zemin.
                    MatLib.VisualMat(PrimitiveType.Cube, t, new Vector3(side * (halfRoad + 4f + 17.5f), -0.73f, 0f),
                        new Vector3(35f, 0.1f, TileLen), ground, "Zemin" + n);
                }
                // Tile order matters, because ApplyTileMap addresses tiles by their index in this
                // list.
                roadTiles.Add(t);
            }

            var poleMat = MatLib.Tex("metal", new Vector2(1f, 4f), new Color(0.3f, 0.3f, 0.32f));
            // Each lamp adds one entry to lampBulbs, lampLights and lamps, so the three lists
            // share indexes.
            for (int i = 0; i < 9; i++)
            {
                var lamp = new GameObject("Lamba").transform;
                lamp.SetParent(world, false);
                MatLib.SolidMat(PrimitiveType.Cylinder, lamp, new Vector3(0, 1.75f, 0), new Vector3(0.14f, 2.5f, 0.14f), poleMat, "Direk");
                MatLib.VisualMat(PrimitiveType.Cube, lamp, new Vector3(-0.8f, 4.25f, 0), new Vector3(1.8f, 0.1f, 0.15f), poleMat);
                var bulb = MatLib.Visual(PrimitiveType.Sphere, lamp, new Vector3(-1.6f, 4.15f, 0), new Vector3(0.4f, 0.18f, 0.35f),
                    new Color(1f, 0.6f, 0.2f), 3f, "Ampul");
                lampBulbs.Add(bulb.GetComponent<Renderer>());
                var glow = new GameObject("LambaIsigi");
                glow.transform.SetParent(lamp, false);
                glow.transform.localPosition = new Vector3(-1.6f, 3.85f, 0);
                var l = glow.AddComponent<Light>();
                l.type = LightType.Point; l.range = 13f; l.intensity = 2.4f;
                l.color = new Color(1f, 0.55f, 0.18f);
                l.shadows = LightShadows.None;
                // Only even indexes start with their point light on (0, 2, 4, 6, 8, so 5 of 9).
                // The bulb spheres of the others still show their emissive colour.
                l.enabled = i % 2 == 0;
                lampLights.Add(l);
                lamps.Add(lamp);
            }

            // Each building is a placeholder unit cube. buildingRenderers and buildingMatKeys get
            // one entry per building so all three lists stay index-aligned.
            for (int i = 0; i < 36; i++)
            {
                var b = MatLib.SolidMat(PrimitiveType.Cube, world, Vector3.zero, Vector3.one, MatLib.Get(Color.gray, 0f), "Bina");
                buildings.Add(b.transform);
                buildingRenderers.Add(b.GetComponent<Renderer>());
                buildingMatKeys.Add("");
            }

            // Çıplak ağaçlar: iki çapraz düzlem ve gövde çarpıştırıcısı.
            var treeMat = MatLib.Cutout("dead_tree", new Color(0.55f, 0.55f, 0.6f), 0f, 0.6f);
            // Each tree is two crossed cutout quads for looks plus an invisible capsule trunk that
            // is 3 high with radius 0.2 for collisions.
            for (int i = 0; i < 40; i++)
            {
                var t = new GameObject("Agac").transform;
                t.SetParent(world, false);
                for (int q = 0; q < 2; q++)
                    MatLib.Quad(t, new Vector3(0f, 3f, 0f), new Vector2(3f, 6f), treeMat, q * 90f, "Dal").GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                var trunk = new GameObject("Govde").AddComponent<CapsuleCollider>();
                trunk.transform.SetParent(t, false);
                trunk.center = new Vector3(0f, 1.5f, 0f);
                trunk.height = 3f;
                trunk.radius = 0.2f;
                trees.Add(t);
            }

            // Bacalar: tepesinde kırmızı ışık; başlangıçta kapalı.
            var chimneyMat = MatLib.Tex("facade_concrete", new Vector2(1f, 6f), new Color(0.4f, 0.37f, 0.35f));
            // A cylinder primitive is 2 units tall, so a y scale of 14 makes the shaft 28 high.
            // Centred at 13.25, its top sits at 27.25, just under the red sphere at 27.55.
            // Chimneys stay inactive until enabled elsewhere.
            for (int i = 0; i < 4; i++)
            {
                var c = new GameObject("Baca").transform;
                c.SetParent(world, false);
                MatLib.VisualMat(PrimitiveType.Cylinder, c, new Vector3(0, 13.25f, 0), new Vector3(2.2f, 14f, 2.2f), chimneyMat, "BacaGovde");
                MatLib.Visual(PrimitiveType.Sphere, c, new Vector3(0, 27.55f, 0), new Vector3(0.6f, 0.6f, 0.6f), new Color(1f, 0.08f, 0.04f), 4f, "BacaIsigi");
                c.gameObject.SetActive(false);
                chimneys.Add(c);
            }

            BuildMapDecor();

            var window = MatLib.Get(new Color(0.03f, 0.04f, 0.05f), 0f);
            // Each pass adds one parked car, one pothole and one cone, so all three pools hold 8
            // items.
            for (int i = 0; i < 8; i++)
            {
                var car = new GameObject("Araba").transform;
                car.SetParent(world, false);
                // A random hue with fixed saturation and value is used, then multiplied by 1.4 in
                // the material to brighten it.
                var body = Color.HSVToRGB(Random.value, 0.35f, 0.45f);
                var bodyMat = MatLib.Tex("metal", Vector2.one, body * 1.4f);
                MatLib.SolidMat(PrimitiveType.Cube, car, new Vector3(0, -0.2f, 0), new Vector3(1.9f, 0.8f, 4.2f), bodyMat);
                MatLib.VisualMat(PrimitiveType.Cube, car, new Vector3(0, 0.4f, -0.3f), new Vector3(1.7f, 0.6f, 2.2f), bodyMat);
                MatLib.VisualMat(PrimitiveType.Cube, car, new Vector3(0, 0.4f, -0.3f), new Vector3(1.72f, 0.45f, 2f), window);
                MatLib.Visual(PrimitiveType.Cube, car, new Vector3(-0.7f, -0.05f, -2.11f), new Vector3(0.35f, 0.15f, 0.05f), Color.red, 4f, "StopLambasi");
                MatLib.Visual(PrimitiveType.Cube, car, new Vector3(0.7f, -0.05f, -2.11f), new Vector3(0.35f, 0.15f, 0.05f), Color.red, 4f, "StopLambasi");
                // w < 2 puts a wheel on the left and even w puts it at the front. The Z rotation
                // of 90 lays each cylinder on its side.
                for (int w = 0; w < 4; w++)
                    MatLib.Visual(PrimitiveType.Cylinder, car, new Vector3(w < 2 ? -0.9f : 0.9f, -0.4f, w % 2 == 0 ? 1.3f : -1.3f),
                        new Vector3(0.7f, 0.12f, 0.7f), new Color(0.05f, 0.05f, 0.05f)).transform.localRotation = Quaternion.Euler(0, 0, 90);
                car.gameObject.SetActive(false);
                carPool.Add(car);

                var pit = MatLib.Visual(PrimitiveType.Cylinder, world, Vector3.zero, new Vector3(1.2f, 0.02f, 0.9f), new Color(0.02f, 0.02f, 0.02f), 0f, "Cukur").transform;
                pit.gameObject.SetActive(false);
                potholePool.Add(pit);

                var cone = new GameObject("Koni").transform;
                cone.SetParent(world, false);
                MatLib.Visual(PrimitiveType.Cylinder, cone, new Vector3(0, -0.4f, 0), new Vector3(0.35f, 0.35f, 0.35f), new Color(1f, 0.45f, 0.05f), 0.5f);
                MatLib.Visual(PrimitiveType.Cylinder, cone, new Vector3(0, -0.3f, 0), new Vector3(0.37f, 0.05f, 0.37f), Color.white, 0.8f);
                cone.gameObject.SetActive(false);
                conePool.Add(cone);
            }
            // These four materials are created once and shared. The traffic cars' light renderers
            // start on headOn and tailDim and can be swapped between these pairs.
            tailDim = MatLib.Get(new Color(0.9f, 0.05f, 0.03f), 2f);
            tailBright = MatLib.Get(new Color(1f, 0.08f, 0.05f), 7f);
            headOn = MatLib.Get(new Color(1f, 0.95f, 0.8f), 4f);
            headOff = MatLib.Get(new Color(0.2f, 0.19f, 0.16f), 0f);
            for (int i = 0; i < tcars.Length; i++)
            {
                var t = new GameObject("TrafikArabasi").transform;
                t.SetParent(world, false);
                var tb = Color.HSVToRGB(Random.value, 0.25f + Random.value * 0.2f, 0.3f + Random.value * 0.2f);
                var bodyMat = MatLib.Tex("metal", Vector2.one, tb * 1.4f);
                // Her üçüncü araç daha yüksek kasalı.
                bool truck = i % 3 == 2;
                float bodyLen = truck ? 1.3f : 0.8f;
                float cabHigh = truck ? 0.75f : 0.6f;
                float cabLen = truck ? 3.2f : 2.2f;
                // The body's bottom is fixed at -0.6. For a truck, bodyLen 1.3 puts the body
                // centre at 0.05 and its top at 0.7, and the cab centre at 0.7 + 0.375 = 1.075.
                MatLib.VisualMat(PrimitiveType.Cube, t, new Vector3(0, -0.6f + bodyLen * 0.5f, 0), new Vector3(1.9f, bodyLen, 4.2f), bodyMat, "Kasa");
                MatLib.VisualMat(PrimitiveType.Cube, t, new Vector3(0, -0.6f + bodyLen + cabHigh * 0.5f, truck ? -0.4f : -0.3f), new Vector3(1.7f, cabHigh, cabLen), bodyMat);
                MatLib.VisualMat(PrimitiveType.Cube, t, new Vector3(0, -0.6f + bodyLen + cabHigh * 0.5f, truck ? -0.4f : -0.3f), new Vector3(1.72f, cabHigh * 0.75f, cabLen - 0.2f), window);
                // The light renderers are kept per car so their materials can be changed without
                // searching children.
                var heads = new Renderer[2];
                var tails = new Renderer[2];
                for (int s = 0; s < 2; s++)
                {
                    float x = s == 0 ? -0.65f : 0.65f;
                    var h = MatLib.VisualMat(PrimitiveType.Cube, t, new Vector3(x, -0.07f, 2.11f), new Vector3(0.38f, 0.16f, 0.05f), headOn, "Far");
                    var tg = MatLib.VisualMat(PrimitiveType.Cube, t, new Vector3(x, -0.05f, -2.11f), new Vector3(0.35f, 0.15f, 0.05f), tailDim, "StopLambasi");
                    heads[s] = h.GetComponent<Renderer>();
                    tails[s] = tg.GetComponent<Renderer>();
                }
                // The spotlight sits just ahead of the front face at z 2.4 and is tilted 5 degrees
                // down toward the road.
                var beam = new GameObject("FarIsigi").AddComponent<Light>();
                beam.transform.SetParent(t, false);
                beam.transform.localPosition = new Vector3(0, -0.05f, 2.4f);
                beam.transform.localRotation = Quaternion.Euler(5, 0, 0);
                beam.type = LightType.Spot; beam.spotAngle = 70f; beam.range = 30f; beam.intensity = 3.2f;
                beam.color = new Color(1f, 0.93f, 0.8f);
                beam.shadows = LightShadows.None;
                for (int w = 0; w < 4; w++)
                    MatLib.Visual(PrimitiveType.Cylinder, t, new Vector3(w < 2 ? -0.9f : 0.9f, -0.4f, w % 2 == 0 ? 1.3f : -1.3f),
                        new Vector3(0.7f, 0.12f, 0.7f), new Color(0.05f, 0.05f, 0.05f)).transform.localRotation = Quaternion.Euler(0, 0, 90);
                t.gameObject.SetActive(false);
                tcars[i] = new TCar { t = t, beam = beam, heads = heads, tails = tails };
            }

            // Duraklar: çatı, arka duvar, panolar (son durakta kayıp ilanı), cam, bank, tabela ve ışık.
            font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            bulbOn = MatLib.Get(new Color(1f, 0.6f, 0.2f), 3f);
            bulbOff = MatLib.Get(new Color(0.15f, 0.1f, 0.06f), 0f);
            var glass = MatLib.Glass();
            // One stop is built per BusState.StopCount. Index 7 is marked final, with red accents,
            // a red light, "SON\nDURAK" text and a poster_kayip front panel.
            for (int i = 0; i < BusState.StopCount; i++)
            {
                bool isFinal = i == 7;
                var s = new GameObject("Durak" + (i + 1)).transform;
                s.SetParent(world, false);
                var accent = isFinal ? new Color(0.5f, 0.04f, 0.04f) : new Color(0.12f, 0.22f, 0.4f);
                MatLib.VisualMat(PrimitiveType.Cube, s, new Vector3(0, 1.85f, 0), new Vector3(2.2f, 0.12f, 5f), MatLib.Tex("metal", Vector2.one, accent * 2f));
                MatLib.SolidMat(PrimitiveType.Cube, s, new Vector3(1f, 0.65f, 0), new Vector3(0.1f, 2.4f, 5f), poleMat, "DurakArka");
                // The front panel depends on isFinal, while the rear panel at z -1.2 uses
                // poster_kayip on every stop.
                MatLib.Quad(s, new Vector3(0.94f, 0.75f, 1.2f), new Vector2(0.9f, 1.3f), MatLib.Tex(isFinal ? "poster_kayip" : "poster_hat", 1f, 1f), 90f, "DurakPanosu");
                MatLib.Quad(s, new Vector3(0.94f, 0.75f, -1.2f), new Vector2(0.9f, 1.3f), MatLib.Tex("poster_kayip", 1f, 1f), 90f, "DurakPanosu");
                MatLib.Quad(s, new Vector3(-0.2f, 0.75f, 2.5f), new Vector2(2.2f, 2f), glass, 0f, "DurakCami");
                MatLib.Visual(PrimitiveType.Cube, s, new Vector3(0.6f, 0f, 0), new Vector3(0.5f, 0.1f, 3f), new Color(0.3f, 0.18f, 0.08f));
                MatLib.Visual(PrimitiveType.Cube, s, new Vector3(-1.2f, 2.65f, 2.4f), new Vector3(1.4f, 0.9f, 0.1f), Color.white, isFinal ? 0.4f : 0.2f, "Tabela");
                var text = new GameObject("Yazi");
                text.transform.SetParent(s, false);
                text.transform.localPosition = new Vector3(-1.2f, 2.65f, 2.33f);
                var tm = text.AddComponent<TextMesh>();
                tm.font = font;
                // The renderer must use the font's own material, or the TextMesh glyphs will not
                // draw with that font.
                tm.GetComponent<MeshRenderer>().sharedMaterial = font.material;
                // For example, i = 2 gives "DURAK\n3", so the numbering shown starts at 1.
                tm.text = isFinal ? "SON\nDURAK" : $"DURAK\n{i + 1}";
                tm.anchor = TextAnchor.MiddleCenter; tm.alignment = TextAlignment.Center;
                tm.characterSize = 0.08f; tm.fontSize = 48;
                tm.color = isFinal ? Color.red : new Color(0.1f, 0.2f, 0.5f);
                var sign = new GameObject("DurakIsigi");
                sign.transform.SetParent(s, false);
                sign.transform.localPosition = new Vector3(0f, 1.55f, 0f);
                var lamp = sign.AddComponent<Light>();
                lamp.type = LightType.Point; lamp.range = 8f; lamp.intensity = 2f;
                lamp.color = isFinal ? new Color(1f, 0.25f, 0.2f) : new Color(0.6f, 0.8f, 1f);
                // One StoryNote is attached per stop on its board, keyed by the stop index i.
                StoryNote.Create(s, Campaign.NoteBoardLocal, Campaign.NoteSpot.StopBoard, i, 90f, false);
                stops.Add(s);
            }

            // Duraklarda bekleyenler.
            for (int i = 0; i < 4; i++)
            {
                var w = new GameObject("Bekleyen").transform;
                w.SetParent(world, false);
                // Passenger indexes come out as 3, 10, 17 and 24, and heights as 1.65 to 1.80 in
                // steps of 0.05. When no character library is available, who stays null and the
                // fallback branch runs.
                var who = CharacterLibrary.Available ? CharacterRig.Spawn(CharacterLibrary.Passenger(i * 7 + 3), w, 1.65f + i * 0.05f) : null;
                if (who != null)
                {
                    who.Root.transform.localPosition = new Vector3(0f, -0.72f, 0f);
                    // The yaw spreads as -120, -100, -80 and -60 degrees, so the four figures face
                    // slightly different ways.
                    who.Root.transform.localRotation = Quaternion.Euler(0f, -90f + (i - 1.5f) * 20f, 0f);
                    string[] waitAnims = { "texting", "idle_look", "idle", "phone" };
                    // If the chosen animation cannot play, the figure falls back to "idle".
                    if (!who.Anim.Play(waitAnims[i % waitAnims.Length], 0f)) who.Anim.Play("idle", 0f);
                }
                else
                {
                    // Karakter yoksa kapsül gövde ve küre baş.
                    var body = Color.HSVToRGB(Random.value, 0.3f, 0.3f);
                    MatLib.Visual(PrimitiveType.Capsule, w, new Vector3(0f, 0.25f, 0f), new Vector3(0.5f, 0.75f, 0.45f), body);
                    MatLib.Visual(PrimitiveType.Sphere, w, new Vector3(0f, 1.1f, 0f), new Vector3(0.35f, 0.4f, 0.35f), new Color(0.75f, 0.65f, 0.55f));
                }
                // The waiting figures start hidden and are placed and shown elsewhere.
                w.gameObject.SetActive(false);
                waitingDummies.Add(w);
            }
        }

        /// <summary>Haritaya bağlı yan dekoru mesafeye göre yerleştirir; kıyı haritasında deniz, fener ve tekneleri oynatır.</summary>
        void UpdateMapDecor(float D)
        {
            // Must equal the halfRoad used to build the tiles in Start.
            float halfRoad = 5f;
            // Each map owns one bit; for example map 3 gives mask 8.
            int mask = 1 << Map;
            // Blending lasts until D reaches mapSwitchD + 120. With mapSwitchD = 500 it covers D
            // below 620, so both maps' decor can show and each item is then checked against MapAt
            // at its own distance.
            bool blending = prevMap >= 0 && mapSwitchD > D - 120f;
            if (blending) mask |= 1 << prevMap;
            foreach (var sc in scatters)
            {
                bool active = (sc.mapMask & mask) != 0;
                // Side 0 means both sides. The first half of the items go right (+1) and the rest
                // go left. For example, 10 items give perSide = 5.
                int sides = sc.side == 0 ? 2 : 1;
                int perSide = sc.items.Count / sides;
                if (!active)
                {
                    foreach (var it in sc.items)
                        if (it.gameObject.activeSelf) it.gameObject.SetActive(false);
                    continue;
                }
                // For example, D = 230, behind = 30 and gap = 20 give baseSlot 10. Item n then
                // takes slot 10 + n % perSide, so the slots roll forward as D grows.
                int baseSlot = Mathf.FloorToInt((D - sc.behind) / sc.gap);
                for (int n = 0; n < sc.items.Count; n++)
                {
                    var item = sc.items[n];
                    int side = sc.side == 0 ? (n < perSide ? 1 : -1) : sc.side;
                    int slot = baseSlot + n % perSide;
                    // The hash depends only on slot, salt and side, so a slot keeps the same
                    // placement every frame and both sides of the road differ.
                    uint r = Hash((uint)(slot * -1640531535 ^ (int)sc.salt ^ (side > 0 ? 40503 : 20973)));
                    // abs is the slot's fixed distance along the route plus hashed jitter; z turns
                    // it into a position relative to the current distance.
                    float abs = slot * sc.gap + Frac(r >> 3) * sc.jitterZ;
                    float z = abs - D;
                    // An item shows only if its map fits, its hash passes the chance roll, it lies
                    // within the behind/ahead window, it is not suppressed or in a loop zone, and
                    // on the right side it keeps clear of stops unless it is centred or sits at
                    // least 14 out.
                    bool show = (!blending || (sc.mapMask & 1 << MapAt(abs)) != 0)
                        && Frac(r) < sc.chance && z > -sc.behind && z < sc.ahead
                        && !Suppressed(abs, side, true) && !InLoopZone(abs)
                        && (side <= 0 || sc.centered || sc.offMin >= 14f || !NearStop(abs, 11f));
                    // SetActive is called only on a change, avoiding redundant activation calls
                    // each frame.
                    if (item.gameObject.activeSelf != show) item.gameObject.SetActive(show);
                    if (!show) continue;
                    // Different bit shifts of r give separate values for jitter, offset, size and
                    // yaw from one hash.
                    float off = Mathf.Lerp(sc.offMin, sc.offMax, Frac(r >> 7));
                    float x = sc.centered ? 0f : side * (halfRoad + off);
                    item.localPosition = new Vector3(x, sc.y, z);
                    float sz = Mathf.Lerp(sc.sMin, sc.sMax, Frac(r >> 13));
                    item.localScale = new Vector3(sz, sz, sz);
                    item.localRotation = sc.alongRoad ? Quaternion.identity : Quaternion.Euler(0f, Frac(r >> 11) * sc.yawRange, 0f);
                    // The optional per-scatter callback receives the item, its hash and its
                    // relative z for extra setup.
                    sc.onPlace?.Invoke(item, r, z);
                }
            }

            // Map 3 is the coast map, which alone shows the sea, glint, lighthouse beams and
            // bobbing boats.
            bool coast = Map == 3;
            if (sea != null)
            {
                if (sea.gameObject.activeSelf != coast) sea.gameObject.SetActive(coast);
                if (seaGlint.gameObject.activeSelf != coast) seaGlint.gameObject.SetActive(coast);
                if (coast)
                {
                    // The sea is centred at x = -(5 + 6) - 250 = -261, entirely on the left side,
                    // where ApplyMapTiles hides the left ground.
                    sea.localPosition = new Vector3(-(halfRoad + 6f) - 250f, -1.05f, 100f);
                    seaGlint.localPosition = new Vector3(-150f, -0.99f, 120f);
                }
            }
            if (coast)
            {
                foreach (var beam in lighthouseBeams)
                    if (beam != null) beam.localRotation = Quaternion.Euler(4f, Time.time * 40f, 0f);
                for (int i = 0; i < boats.Count; i++)
                {
                    var boat = boats[i];
                    if (boat == null || !boat.gameObject.activeSelf) continue;
                    var p = boat.localPosition;
                    // Boats bob ±0.18 around y -1.05. Adding i to the phase keeps the boats out of
                    // step with each other.
                    p.y = -1.05f + Mathf.Sin(Time.time * 0.9f + i) * 0.18f;
                    boat.localPosition = p;
                    // The boat keeps its current yaw and rocks up to ±4 degrees on X and ±5 on Z.
                    boat.localRotation = Quaternion.Euler(Mathf.Sin(Time.time * 0.7f + i) * 4f, boat.localEulerAngles.y, Mathf.Cos(Time.time * 0.8f + i) * 5f);
                }
            }
        }

        /// <summary>
        /// Caches the map applied to each tile. The list is padded with -1 so a new index always
        /// triggers its first apply, and a repeat call with the same map returns before any
        /// material lookups.
        /// </summary>
        void ApplyTileMap(int i, int map)
        {
            while (tileMapApplied.Count <= i) tileMapApplied.Add(-1);
            if (tileMapApplied[i] == map) return;
            tileMapApplied[i] = map;
            ApplyMapTiles(map, roadTiles[i]);
        }

        /// <summary>Haritaya göre kaldırım/banket ve zemin dokularını ayarlar; only boş değilse yalnız o parçaya.</summary>
        void ApplyMapTiles(int map, Transform only)
        {
            // Only maps 0 and 2 show the sidewalk and curb; every other map shows the shoulder
            // instead.
            bool paved = map == 0 || map == 2;
            // Maps 4 and 1 get tinted ground shoulders, and any other map gets the churned asphalt
            // look.
            System.Func<int, Material> shoulderMat = m =>
            {
                switch (m)
                {
                    case 4: return MatLib.Tex("ground", new Vector2(1f, 2.5f), new Color(0.42f, 0.33f, 0.2f));
                    case 1: return MatLib.Tex("ground", new Vector2(1f, 2.5f), new Color(0.3f, 0.22f, 0.13f));
                    default: return MatLib.Tex("asphalt", new Vector2(1f, 2.5f), new Color(0.45f, 0.42f, 0.38f));
                }
            };
            Material groundMat;
            switch (map)
            {
                case 1: groundMat = MatLib.Tex("ground", new Vector2(8f, 2.5f), new Color(0.2f, 0.3f, 0.14f)); break;
                case 2: groundMat = MatLib.Tex("sidewalk", new Vector2(10f, 3f), new Color(0.48f, 0.47f, 0.45f)); break;
                case 3: groundMat = MatLib.Tex("ground", new Vector2(8f, 2.5f), new Color(0.45f, 0.44f, 0.4f)); break;
                case 4: groundMat = MatLib.Tex("ground", new Vector2(8f, 2.5f), new Color(0.52f, 0.45f, 0.3f)); break;
                default: groundMat = MatLib.Tex("ground", new Vector2(8f, 2.5f), Color.white); break;
            }
            foreach (var tile in roadTiles)
            {
                // A null only reskins every tile; otherwise just the matching tile is changed.
                if (only != null && tile != only) continue;
                for (int c = 0; c < tile.childCount; c++)
                {
                    var child = tile.GetChild(c);
                    string n = child.name;
                    if (n.StartsWith("Kaldirim") || n.StartsWith("Bordur"))
                    {
                        child.gameObject.SetActive(paved);
                    }
                    else if (n.StartsWith("Banket"))
                    {
                        child.gameObject.SetActive(!paved);
                        var r = child.GetComponent<Renderer>();
                        // The shoulder material is replaced only when unpaved, since a paved tile
                        // keeps it hidden.
                        if (r != null && !paved) r.sharedMaterial = shoulderMat(map);
                    }
                    else if (n.StartsWith("Zemin"))
                    {
                        // Kıyı haritasında sol zemin denize yer açar.
                        bool hidden = map == 3 && n == "ZeminSol";
                        // Only the left ground on the coast map is hidden. The right ground stays,
                        // and both still receive groundMat below.
                        child.gameObject.SetActive(!hidden);
                        var r = child.GetComponent<Renderer>();
                        if (r != null) r.sharedMaterial = groundMat;
                    }
                }
            }
        }
    }
}
