/*
 * Keeps a client-side road world in step with the networked bus state, re-placing pooled scenery
 * around the bus every frame. LateUpdate reads distance, lateral position, speed, seed, night, map
 * and route-dark values from BusState and smooths the distance and lateral position into D and
 * SmoothBusX. When the seed, night or dark flags change, it rebuilds the deterministic content
 * first. It then moves tiles, lamps, buildings, trees, chimneys, obstacles, stops and traffic
 * relative to D while the world root shifts sideways, so the bus itself stays put. ApplyMap,
 * SetTraffic and PropHit feed state into this loop, and ApplyMap clears caches so the next pass
 * re-applies materials.
 */
using Unity.Netcode;
using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// Replicates the server's procedural road world around the synced bus state.
    /// </summary>
    public partial class RoadView : MonoBehaviour
    {
        /// <summary>
        /// Sets fog and ambient for a map index, with any unlisted index taking the default case.
        /// appliedMap is stored first so LateUpdate's Map != appliedMap check stops firing after
        /// this call.
        /// </summary>
        void ApplyMap(int map)
        {
            appliedMap = map;
            switch (map)
            {
                case 1: RenderSettings.fogDensity = 0.045f; RenderSettings.fogColor = new Color(0.02f, 0.035f, 0.030f); RenderSettings.ambientLight = new Color(0.035f, 0.05f, 0.045f); break;   // Sulak
                case 2: RenderSettings.fogDensity = 0.038f; RenderSettings.fogColor = new Color(0.05f, 0.040f, 0.030f); RenderSettings.ambientLight = new Color(0.070f, 0.06f, 0.05f); break;   // Fabrika
                case 3: RenderSettings.fogDensity = 0.030f; RenderSettings.fogColor = new Color(0.03f, 0.045f, 0.060f); RenderSettings.ambientLight = new Color(0.070f, 0.08f, 0.110f); break;   // Tren Yolu
                case 4: RenderSettings.fogDensity = 0.032f; RenderSettings.fogColor = new Color(0.035f, 0.033f, 0.030f); RenderSettings.ambientLight = new Color(0.05f,  0.05f,  0.055f); break;   // Karakol
                default: RenderSettings.fogDensity = 0.034f; RenderSettings.fogColor = new Color(0.025f, 0.035f, 0.045f); RenderSettings.ambientLight = new Color(0.06f, 0.07f, 0.10f); break;   // Köy
            }
            // Ambient is scaled before baseAmbient is stored, so the dark-route lerp at the end of
            // LateUpdate works from this darker value; for example, the default 0.06 red becomes
            // 0.0468.
            RenderSettings.ambientLight *= 0.78f;
            baseAmbient = RenderSettings.ambientLight;
            // Cameras clear to the fog colour, so distant geometry fades into the background with
            // no visible edge.
            foreach (var c in Camera.allCameras) c.backgroundColor = RenderSettings.fogColor;
            // Chimneys are switched on as a group only for map 2; LateUpdate then toggles each one
            // by MapAt at its own distance.
            foreach (var ch in chimneys) ch.gameObject.SetActive(map == 2);
            tileMapApplied.Clear();                          // yol şeridi öbekleri yeni türe
            // A blank key can never equal a key built in LateUpdate, since those always contain
            // underscores, so every building renderer gets its material reassigned on the next
            // frame.
            for (int i = 0; i < buildingMatKeys.Count; i++) buildingMatKeys[i] = ""; // binalar bir sonraki görüntüde
            BaseFog = RenderSettings.fogDensity;
        }

        // ---------------- Atmosphere ----------------

        void SetupAtmosphere()
        {
            // These start values match the default case of ApplyMap, except that the ambient has
            // not yet been scaled by 0.78.
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogDensity = 0.034f;
            RenderSettings.fogColor = new Color(0.025f, 0.035f, 0.045f);
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.06f, 0.07f, 0.10f);
            foreach (var c in Camera.allCameras)
            {
                c.clearFlags = CameraClearFlags.SolidColor;       // skybox kapalı
                c.backgroundColor = RenderSettings.fogColor;
            }
        }

        /// <summary>
        /// Records when an obstacle index was struck; LateUpdate turns the elapsed time into a 0.6
        /// s knock-away. Indices point into the current obstacles list, which is why the re-seed
        /// branch clears this table.
        /// </summary>
        public void MarkHit(int index) { hitTimes[index] = Time.time; }

        /// <summary>
        /// Returns a cached lit facade material keyed by variant, floor count and width flag.
        /// Tiling is 1 across for narrow fronts and 1.5 for wide ones, matching widths of 7 and
        /// 10.5, and floors/8 vertically, so 4 floors on a wide front gives (1.5, 0.5). The extra
        /// null test rebuilds an entry whose material has been destroyed.
        /// </summary>
        Material FacadeMat(int variant, int floors, int wq)
        {
            string key = variant + "_" + floors + "_" + wq;
            if (facadeMats.TryGetValue(key, out var cached) && cached != null) return cached;
            string path = Facades[variant];
            cached = MatLib.Tex(path, new Vector2(wq == 0 ? 1f : 1.5f, floors / 8f),
                                Color.white, 1.4f, path + "_emit");
            facadeMats[key] = cached;
            return cached;
        }

        /// <summary>
        /// Same key and tiling as FacadeMat but in a separate cache, with a grey-blue tint and no
        /// emission texture, for buildings whose lights are off.
        /// </summary>
        Material DarkFacadeMat(int variant, int floors, int wq)
        {
            string key = variant + "_" + floors + "_" + wq;
            if (darkFacadeMats.TryGetValue(key, out var cached) && cached != null) return cached;
            cached = MatLib.Tex(Facades[variant], new Vector2(wq == 0 ? 1f : 1.5f, floors / 8f),
                                new Color(0.45f, 0.45f, 0.5f));
            darkFacadeMats[key] = cached;
            return cached;
        }

        /// <summary>
        /// Does nothing until both a BusState instance and the world root exist.
        /// </summary>
        void LateUpdate()
        {
            var st = BusState.Instance;
            if (st == null || world == null) return;
            var rigCam = Camera.main;
            // Re-applies solid-colour clearing to the main camera if anything switched it back to
            // another mode.
            if (rigCam != null && rigCam.clearFlags != CameraClearFlags.SolidColor)
            {
                rigCam.clearFlags = CameraClearFlags.SolidColor;
                rigCam.backgroundColor = RenderSettings.fogColor;
            }

            // Before the state is spawned, every value reads as zero, so the scene sits at the
            // start of the road.
            bool spawned = st.IsSpawned;
            var serverD = spawned ? st.Distance.Value : 0f;
            var serverX = spawned ? st.BusX.Value : 0f;
            var speed = spawned ? st.Speed.Value : 0f;

            // Distance is advanced locally by speed and then pulled toward the server. A gap over
            // 8 m snaps instead: with the local value at 100 and the server at 110 it jumps, while
            // at 103 it closes by a 4·deltaTime fraction.
            SmoothDistance += speed * Time.deltaTime;
            if (Mathf.Abs(SmoothDistance - serverD) > 8f) SmoothDistance = serverD;  // tele-port/respawn: kayarak değil ışınlanarak
            else SmoothDistance = Mathf.Lerp(SmoothDistance, serverD, 4f * Time.deltaTime);

            // Lateral position has no dead reckoning, only a lerp at twice the distance rate.
            SmoothBusX = Mathf.Lerp(SmoothBusX, serverX, 8f * Time.deltaTime);

            int seed = spawned ? st.Seed.Value : 1;
            int night = spawned ? st.Night.Value : 0;

            // Initialise / re-seed
            if (seed != builtSeed || night != builtNight)
            {
                // Obstacles are regenerated from the seed, so old hit indices, bent lamps and
                // debris no longer match and are discarded.
                builtSeed = seed; builtNight = night;
                obstacles = BusState.Generate(seed);
                hitTimes.Clear(); bentLamps.Clear();
                foreach (var d in debris) if (d.t != null) Destroy(d.t.gameObject);
                debris.Clear();
                // The ghost stop exists only when the night value is 4.
                BuildZones(seed); BuildGhostStop(night == 4);
                BuildRoadEvents(seed);
                BuildForks(seed, night);
                // Recording the current dark value here keeps the check below from running a
                // second rebuild in the same frame.
                builtDark = spawned ? st.RouteDark.Value : 0;
            }
            // A change in RouteDark alone rebuilds zones and road events but keeps obstacles, hits
            // and debris.
            int dark = spawned ? st.RouteDark.Value : 0;
            if (dark != builtDark)
            {
                builtDark = dark;
                BuildZones(seed);
                BuildRoadEvents(seed);
            }

            float D = SmoothDistance;
            // The world moves opposite to the bus, so a bus at x = 2 shifts the world to -2.
            float x = -SmoothBusX;           // bus moves right → world shifts left

            world.localPosition = new Vector3(x, 0f, 0f);

            // The map index is clamped into the range of MapNames.
            Map = spawned ? Mathf.Clamp(st.Map.Value, 0, BusState.MapNames.Length - 1) : 0;
            int curSeed = spawned ? st.Seed.Value : 0;
            // A new seed discards any pending map transition so the next map change is not blended
            // from the old route.
            if (curSeed != lastSeed)                     // yeni tohum: rota sıfırlandı
            {
                lastSeed = curSeed;
                prevMap = -1; mapSwitchD = -1e9f;
            }
            // While driving past 5 m, the switch point is the furthest completed fork (bits 1 to 6
            // of RouteDone) at or before D+1, plus 28 m. With forks at 300 and 600 done and D =
            // 620 it is 628, and with none done it is D+28. Otherwise the transition is cancelled.
            if (Map != appliedMap)
            {
                if (spawned && appliedMap >= 0 && st.CurrentPhase == GamePhase.Driving && D > 5f)
                {
                    // geçildiyse en son çatal, değilse şimdiki konum
                    float forkD = -1e9f;
                    int fdone = st.RouteDone.Value;
                    for (int k = 1; k <= 6; k++)
                        if ((fdone & (1 << k)) != 0 && BusState.ForkD(k) <= D + 1f)
                            forkD = Mathf.Max(forkD, BusState.ForkD(k));
                    prevMap = appliedMap;
                    mapSwitchD = (forkD > -1e8f ? forkD : D) + 28f;
                }
                else { prevMap = -1; mapSwitchD = -1e9f; }
                ApplyMap(Map);
            }

            // Snap each tile to the tile grid.
            float loopedD = Mathf.Floor((D - Behind) / TileLen) * TileLen;
            for (int i = 0; i < roadTiles.Count; i++)
            {
                float abs0 = loopedD + i * TileLen + 5f;
                roadTiles[i].localPosition = new Vector3(0f, 0f, abs0 - D);
                ApplyTileMap(i, MapAt(abs0));
            }
            // Lamps stand every 25 m. Any lamp within 6 m of a stop is moved to 9 m past it, so a
            // lamp at 400 beside a stop at 400 goes to 409, and one near the ghost stop at 205
            // goes to 196.
            int firstLamp = Mathf.FloorToInt((D - Behind) / 25f);
            for (int i = 0; i < lamps.Count; i++)
            {
                int idx = firstLamp + i;
                float worldLampAbs = idx * 25f;
                for (int z = 0; z < BusState.StopCount; z++)                     // never on a landmark stop
                    if (Mathf.Abs(worldLampAbs - BusState.StopDistance(z)) < 6f)
                    { worldLampAbs = BusState.StopDistance(z) + 9f; break; }
                if (ghostStop != null && Mathf.Abs(worldLampAbs - 205f) < 6f) worldLampAbs = 196f;
                lamps[i].localPosition = new Vector3(6.6f, 0f, worldLampAbs - D);
                bool bent = IsBentLamp(worldLampAbs);
                lamps[i].localRotation = bent ? Quaternion.Euler(20f, 0f, -24f) : Quaternion.identity;
                bool suppressed = Suppressed(worldLampAbs, 1);
                if (lamps[i].gameObject.activeSelf == suppressed) lamps[i].gameObject.SetActive(!suppressed);
                // Hashing the lamp index rather than the pool slot keeps each lamp's flicker and
                // off state tied to its place on the road.
                uint lh = Hash((uint)(idx * 7 + 3));
                var light = lampLights[i];
                bool neonFlick = lh % 5 == 0;         // flickering neon
                // A lamp is dark if it is bent, if its hash is divisible by 11, or if it lies in a
                // dark area. On a dark route every fifth lamp stays lit, map 1 keeps every fourth
                // and map 4 every third.
                bool lampOff = bent || lh % 11 == 0 || IsDark(worldLampAbs)
                           || (spawned && st.DarkAt(worldLampAbs) && idx % 5 != 0)
                           || (MapAt(worldLampAbs) == 1 && idx % 4 != 0)
                           || (MapAt(worldLampAbs) == 4 && idx % 3 != 0);
                // Only even pool slots carry a light unless the lamp flickers or an override
                // colour is set, which halves the number of active lights.
                light.enabled = !lampOff && (i % 2 == 0 || neonFlick || LampOverride != null);
                if (neonFlick)
                    light.intensity = Mathf.PerlinNoise(Time.time * 9f, i) > 0.45f ? 2.4f : 0.1f;
                else light.intensity = 2.4f;
                light.color = LampOverride ?? new Color(1f, 0.55f, 0.18f);
                if (i < lampBulbs.Count)
                {
                    // The bulb material follows the light's off state, or an emissive material in
                    // the override colour.
                    var want = lampOff ? bulbOff : LampOverride != null ? MatLib.Get(LampOverride.Value, 3f) : bulbOn;
                    if (lampBulbs[i].sharedMaterial != want) lampBulbs[i].sharedMaterial = want;
                }
            }

            // Buildings: instantiate / move / regenerate (half left, half right)
            int side = buildings.Count / 2;
            int firstB = Mathf.FloorToInt((D - Behind) / 14f);
            for (int i = 0; i < buildings.Count; i++)
            {
                int sgn = i < side ? 1 : -1;
                int idx = firstB + (i % side);
                // The hash depends on slot and side and gives 2 to 6 floors, a width flag, three
                // facade variants and a depth from 8 to just under 12 m.
                uint h = Hash((uint)(idx * 2 + (sgn > 0 ? 1 : 0)));
                int floors = 2 + (int)(h % 5);
                int wq = (int)((h >> 8) % 2);
                int variant = (int)((h >> 12) % 3);
                float fh = floors * FloorH;
                float width = wq == 0 ? 7f : 10.5f;
                float depth = 8f + ((h >> 17) % 100) / 100f * 4f;

                var T = buildings[i];
                float absB = idx * 14f;
                bool inLoop = InLoopZone(absB);
                int bMap = MapAt(absB);
                // Buildings appear only on map 0 or inside the loop zone, and only where the spot
                // is not suppressed.
                bool buildingOff = Suppressed(absB, sgn) || !(bMap == 0 || inLoop);
                // These overrides also change the material key, since floors, variant and width
                // flag all feed it.
                if (bMap == 2 && !inLoop)
                {
                    // Fabrika: daha alçak, geniş ve derin
                    floors = 1 + (int)(h % 2);
                    // With 1 or 2 floors at 1.5 times the floor height, these buildings are squat,
                    // 12.5 wide and 16 to 24 deep.
                    fh = floors * FloorH * 1.5f;
                    width = 12.5f;
                    depth = 16f + ((h >> 17) % 100) / 100f * 8f;
                    variant = 1;
                    wq = 0;
                }
                if (T.gameObject.activeSelf == buildingOff) T.gameObject.SetActive(!buildingOff);
                // With TallBuildings set, heights near the loop zone (30 m either side) are
                // stretched by 2.8.
                if (TallBuildings && zoneRoots[(int)Zone.Loop] != null && absB > zoneStart[(int)Zone.Loop] - 30f && absB < zoneStart[(int)Zone.Loop] + zoneLen[(int)Zone.Loop] + 30f) fh *= 2.8f;
                T.localScale = new Vector3(depth, fh, width);
                float gap = bMap == 2 && !inLoop ? 18f : 7f;
                // The inner face sits 5+gap from the centre and the base at RoadY; depth 10 with
                // gap 7 gives |x| = 17.
                T.localPosition = new Vector3(sgn * (5f + gap + depth * 0.5f), RoadY + fh * 0.5f, absB - D);
                // Besides dark areas, two out of three map-2 buildings outside the loop use the
                // unlit facade.
                bool darkB = IsDark(absB) || (bMap == 2 && !inLoop && ((h >> 3) % 3) != 0);
                string key = variant + "_" + floors + "_" + wq + (darkB ? "_d" : "");
                // The material is swapped only when the key changes, which avoids per-frame
                // assignments.
                if (buildingMatKeys[i] != key)
                {
                    buildingMatKeys[i] = key;
                    buildingRenderers[i].sharedMaterial = darkB ? DarkFacadeMat(variant, floors, wq) : FacadeMat(variant, floors, wq);
                }
            }

            // Trees
            int firstT = Mathf.FloorToInt((D - Behind) / 9f);
            int tSide = trees.Count / 2;
            for (int i = 0; i < trees.Count; i++)
            {
                int sgn = i < tSide ? 1 : -1;
                int idx = firstT + (i % tSide);
                uint h = Hash((uint)(idx * 13 + (sgn > 0 ? 5 : 9)));
                int tMap = MapAt(idx * 9f);
                bool active = ((tMap == 0 && h % 3 != 0) ||          // Köy
                               (tMap == 1 && h % 2 == 0) ||          // Sulak
                               (tMap == 4 && h % 4 == 0))            // Karakol
                              && !Suppressed(idx * 9f, sgn, true)
                              && (tMap == 0 || !InLoopZone(idx * 9f));
                var T = trees[i];
                if (T.gameObject.activeSelf != active) T.gameObject.SetActive(active);
                if (active)
                {
                    // The hash also gives up to 2.2 m extra offset, a scale from 0.8 to about
                    // 1.39, up to 4 m of forward jitter and a yaw of 0 to 89 degrees.
                    float ox = ((h >> 4) % 100) / 100f * 2.2f;
                    float sc = 0.8f + ((h >> 11) % 100) / 100f * 0.6f;
                    T.localPosition = new Vector3(sgn * (9.6f + ox), -0.7f, idx * 9f + ((h >> 20) % 5) - D);
                    T.localScale = new Vector3(sc, sc, sc);
                    T.localRotation = Quaternion.Euler(0f, (h % 90), 0f);
                }
            }

            // Fabrika bacaları
            if (Map == 2 || prevMap == 2)            // Fabrika->Köy geçişinde de güncellenir
            {
                int firstC = Mathf.FloorToInt((D - Behind) / 70f);
                for (int i = 0; i < chimneys.Count; i++)
                {
                    int idx = firstC + i;
                    uint h = Hash((uint)(idx * 17 + 1));
                    float cSide = (h % 2 == 0) ? 1f : -1f;
                    chimneys[i].localPosition = new Vector3(cSide * (35f + (h >> 5) % 10), 0f, idx * 70f - D);
                    bool cMap = MapAt(idx * 70f) == 2;
                    if (chimneys[i].gameObject.activeSelf != cMap) chimneys[i].gameObject.SetActive(cMap);
                }
            }

            UpdateMapDecor(D);

            // Obstacles: pooled pull from the pre-baked list
            int cIdx = 0, pIdx = 0, cnIdx = 0;
            for (int i = 0; i < obstacles.Count; i++)
            {
                var o = obstacles[i];
                float localZ = o.d - D;
                if (localZ < -Behind || localZ > Ahead) continue;
                Vector3 pos = new Vector3(o.x, 0f, localZ);
                Quaternion rot = Quaternion.identity;
                // Struck obstacles other than type 1 slide up to 5 m away from the bus side and
                // turn up to 70° yaw and 25° roll over 0.6 s; 0.3 s after a hit, k = 0.5 gives 2.5
                // m.
                if (hitTimes.TryGetValue(i, out float hitTime) && o.type != 1)
                {
                    float k = Mathf.Clamp01((Time.time - hitTime) / 0.6f);
                    float away = o.x >= SmoothBusX ? 1f : -1f;
                    pos.x += away * k * 5f;
                    rot = Quaternion.Euler(0f, away * k * 70f, away * k * 25f);
                }
                Transform t = null;
                if (o.type == 0) { if (cIdx < carPool.Count) t = carPool[cIdx++]; }
                else if (o.type == 1) { if (pIdx < potholePool.Count) t = potholePool[pIdx++]; pos.y = -0.7f; }
                else if (o.type == 2) { if (cnIdx < conePool.Count) t = conePool[cnIdx++]; }
                if (t == null) continue;
                t.gameObject.SetActive(true);
                t.localPosition = pos;
                t.localRotation = rot;
            }
            for (int i = cIdx; i < carPool.Count; i++) carPool[i].gameObject.SetActive(false);
            for (int i = pIdx; i < potholePool.Count; i++) potholePool[i].gameObject.SetActive(false);
            for (int i = cnIdx; i < conePool.Count; i++) conePool[i].gameObject.SetActive(false);

            // Durak tabelaları
            int nextStop = spawned ? st.NextStop.Value : 0;
            for (int i = 0; i < stops.Count; i++)
            {
                float localZ2 = BusState.StopDistance(i) - D;
                bool show = localZ2 > -70f && localZ2 < 250f;
                stops[i].gameObject.SetActive(show);
                stops[i].localPosition = new Vector3(6.8f, 0f, localZ2);
                if (show)
                {
                    var l = stops[i].GetComponentInChildren<Light>();
                    if (l != null) l.enabled = !IsDark(BusState.StopDistance(i));
                }
            }

            // Waiting silhouettes around the next stop
            int people = 0;
            // When every stop has been passed, 9999 puts the target far beyond Ahead, so no
            // silhouettes can show.
            float stopAhead = nextStop < BusState.StopCount ? (BusState.StopDistance(nextStop) - D) : 9999f;
            for (int i = 0; i < waitingDummies.Count; i++)
            {
                bool show = i < people && stopAhead < Ahead && stopAhead > -Behind;
                waitingDummies[i].gameObject.SetActive(show);
                // Figures line up 1.2 m apart, starting 1.8 m before the stop.
                if (show) waitingDummies[i].localPosition = new Vector3(6.4f, 0.1f, stopAhead - 1.8f + i * 1.2f);
            }

            UpdateZones(D, spawned ? st : null);
            UpdateTrafficCars(D);
            UpdateForkVis(D, spawned ? st : null);

            // Ambient follows RouteDark (synced, deterministic)
            bool darkPhase = spawned && st.DarkAt(D);
            RenderSettings.ambientLight = Color.Lerp(RenderSettings.ambientLight,
                baseAmbient * (darkPhase ? 0.55f : 1f), Time.deltaTime * 1.5f);
            UpdateRoadEvents(D);
            UpdateDebris(D);
            UpdateGhostStop(D);
        }

        /// <summary>
        /// Destroys any previous ghost stop and clears its references, then rebuilds it only when
        /// on is true. It makes a shelter with roof, back wall, poster, bench and sign, a green
        /// point light and up to three dark figures; UpdateGhostStop places it at 205 m.
        /// </summary>
        void BuildGhostStop(bool on)
        {
            if (ghostStop != null) Destroy(ghostStop.gameObject);
            ghostStop = null;
            ghostLight = null;
            ghostFigures.Clear();
            if (!on) return;
            // The font is loaded only on first use, for the sign label.
            if (font == null) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

            var metal = MatLib.Tex("metal", new Vector2(1f, 4f), new Color(0.18f, 0.18f, 0.2f));
            var root = new GameObject("Durak13").transform;
            root.SetParent(world, false);
            ghostStop = root;
            MatLib.VisualMat(PrimitiveType.Cube, root, new Vector3(0f, 1.85f, 0f), new Vector3(2.2f, 0.12f, 5f),
                             MatLib.Tex("metal", Vector2.one, new Color(0.12f, 0.12f, 0.12f)), null);
            MatLib.SolidMat(PrimitiveType.Cube, root, new Vector3(1f, 0.65f, 0f), new Vector3(0.1f, 2.4f, 5f), metal, "DurakArka");
            MatLib.Quad(root, new Vector3(0.94f, 0.75f, 1.2f), new Vector2(0.9f, 1.3f), MatLib.Tex("poster_kayip", 1f, 1f), 90f, "DurakPanosu");
            MatLib.Visual(PrimitiveType.Cube, root, new Vector3(0.6f, 0f, 0f), new Vector3(0.5f, 0.1f, 3f), new Color(0.15f, 0.1f, 0.06f), 0f, null);
            MatLib.Visual(PrimitiveType.Cube, root, new Vector3(-1.2f, 2.65f, 2.4f), new Vector3(1.4f, 0.9f, 0.1f), new Color(0.75f, 0.72f, 0.65f), 0.1f, "Tabela");
            Label(root, "Yazi", "DURAK\n13", new Vector3(-1.2f, 2.65f, 2.33f), 0.08f, new Color(0.45f, 0.03f, 0.02f), 0f);

            var lamp = new GameObject("DurakIsigi").AddComponent<Light>();
            lamp.transform.SetParent(root, false);
            lamp.transform.localPosition = new Vector3(0f, 1.55f, 0f);
            lamp.type = LightType.Point;
            lamp.range = 8f;
            lamp.intensity = 1.6f;
            lamp.color = new Color(0.55f, 1f, 0.6f);
            lamp.shadows = LightShadows.None;
            ghostLight = lamp;

            for (int i = 0; i < 3; i++)
            {
                var slot = new GameObject("Golge" + i).transform;
                slot.SetParent(root, false);
                // Figures alternate between x of -0.2 and -0.7 and are spaced at z -1.6, -0.3 and
                // 1.0.
                slot.localPosition = new Vector3(-0.2f - i % 2 * 0.5f, -0.72f, -1.6f + i * 1.3f);
                slot.localRotation = Quaternion.Euler(0f, -90f, 0f);
                // Without the character library no rig is spawned, so ghostFigures can hold fewer
                // than three entries.
                var rig = CharacterLibrary.Available ? CharacterRig.Spawn(CharacterLibrary.Passenger(i * 11 + 4), slot, 1.7f + i * 0.08f) : null;
                if (rig != null)
                {
                    rig.Recolor(new Color(0.01f, 0.01f, 0.012f), 0.92f);
                    rig.Anim.Play("idle", 0f, 0f, 0.3f + i * 0.2f);
                    rig.Anim.Freeze();
                    // These head angles are the same resting tilts that UpdateGhostStop blends
                    // away from.
                    rig.HeadExtra = Quaternion.Euler(18f, 0f, i == 1 ? -30f : 26f);
                    ghostFigures.Add(rig);
                }
            }
        }

        /// <summary>
        /// Keeps the ghost stop at a fixed 205 m, shown from 70 m behind to 230 m ahead, with a
        /// flickering light. look rises from 0 at 30 m to 1 at the stop, so at 15 m (look 0.5)
        /// figure 0 has pitch 9, yaw -37.5 and roll 18.2.
        /// </summary>
        void UpdateGhostStop(float D)
        {
            if (ghostStop == null) return;
            float localZ = 205f - D;
            bool show = localZ > -70f && localZ < 230f;
            if (ghostStop.gameObject.activeSelf != show) ghostStop.gameObject.SetActive(show);
            if (!show) return;
            ghostStop.localPosition = new Vector3(6.8f, 0f, localZ);
            if (ghostLight != null)
                ghostLight.intensity = Mathf.PerlinNoise(Time.time * 6f, 3.3f) > 0.4f ? 1.6f : 0.15f;
            // yaklaştıkça başlar otobüse döner
            float look = Mathf.Clamp01(1f - Mathf.Abs(localZ) / 30f);
            for (int i = 0; i < ghostFigures.Count; i++)
            {
                var rig = ghostFigures[i];
                if (rig == null) continue;
                float tilt = i == 1 ? -30f : 26f;
                rig.HeadExtra = Quaternion.Euler(18f * (1f - look), -75f * look, tilt * (1f - look * 0.6f));
            }
        }

        /// <summary>
        /// Uses server time while the network is listening and local time otherwise; traffic
        /// extrapolates from it, so peers sharing a t0 work out the same positions.
        /// </summary>
        static float NetT
        {
            get
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsListening) return Time.time;
                return (float)nm.ServerTime.Time;
            }
        }

        /// <summary>
        /// Stores one car's motion parameters: start distance and time, speed, lateral start,
        /// target and rate, and kind. Out-of-range or empty slots are ignored, and switching a car
        /// off hides it at once.
        /// </summary>
        public void SetTraffic(int i, bool on, float d0, float t0, float v, float x0, float xT, float xRate, byte kind)
        {
            if (i < 0 || i >= tcars.Length || tcars[i] == null) return;
            var c = tcars[i];
            c.on = on;
            c.d0 = d0;
            c.t0 = t0;
            c.v = v;
            c.x0 = x0;
            c.xT = xT;
            c.xRate = xRate;
            c.kind = kind;
            if (!on && c.t.gameObject.activeSelf) c.t.gameObject.SetActive(false);
        }

        /// <summary>
        /// Plays a horn just above the car with a random pitch from 1.2 to 1.45.
        /// </summary>
        public void TrafficHorn(int i)
        {
            if (i < 0 || i >= tcars.Length || tcars[i] == null || SoundFx.Instance == null) return;
            SoundFx.Instance.PlayNamed("horn", tcars[i].t.position + Vector3.up, 0.8f, Random.Range(1.2f, 1.45f), 60f);
        }

        /// <summary>
        /// Each active car is placed from its parameters, not from frame-by-frame updates. With age
        /// = now − t0 clamped at zero, distance is d0 + v·age and x moves toward xT at xRate per
        /// second. Given d0 500, v 10 and age 2 the car is at 520; x0 -2, xT 2 and rate 1 give x =
        /// 0.
        /// </summary>
        void UpdateTrafficCars(float D)
        {
            float now = NetT;
            for (int i = 0; i < tcars.Length; i++)
            {
                var c = tcars[i];
                if (c == null) continue;
                if (!c.on)
                {
                    if (c.t.gameObject.activeSelf) c.t.gameObject.SetActive(false);
                    continue;
                }
                float age = Mathf.Max(0f, now - c.t0);
                float absD = c.d0 + c.v * age;
                float cx = Mathf.MoveTowards(c.x0, c.xT, c.xRate * age);
                float localZ = absD - D;
                bool show = localZ > -90f && localZ < 240f;
                if (c.t.gameObject.activeSelf != show) c.t.gameObject.SetActive(show);
                if (!show) continue;

                // The low four bits hold the car type and CarHitFlag marks a struck car. A struck
                // car that has almost stopped is treated as parked.
                int type = c.kind & 15;
                bool oncoming = type != BusState.CarSame;
                bool hit = (c.kind & BusState.CarHitFlag) != 0;
                bool parked = hit && Mathf.Abs(c.v) < 0.05f;
                float yaw = oncoming ? 180f : 0f;
                float dx = c.xT - cx;
                // Lane changes add up to 10° of yaw toward the target, mirrored for oncoming cars.
                if (Mathf.Abs(dx) > 0.05f && c.xRate > 0f)
                    yaw += Mathf.Clamp(dx, -1f, 1f) * 10f * (oncoming ? -1f : 1f);
                // A hit car wobbles with a swing that dies out over 1.3 s, while a parked one
                // rests at 28° yaw and 6° roll.
                if (hit)
                    yaw += parked ? 28f : Mathf.Sin(age * 10f) * 22f * Mathf.Clamp01(1f - age / 1.3f);
                c.t.localPosition = new Vector3(cx, 0f, localZ);
                c.t.localRotation = Quaternion.Euler(0f, yaw, parked ? 6f : 0f);

                // Headlights are off when parked or in a dark area, and the ghost car type
                // flickers them with noise.
                bool lit = !parked && !IsDark(absD);
                if (type == BusState.CarGhost) lit &= Mathf.PerlinNoise(Time.time * 9f, i * 3.1f) > 0.35f;
                c.beam.enabled = lit;
                var head = lit ? headOn : headOff;
                foreach (var r in c.heads)
                    if (r.sharedMaterial != head) r.sharedMaterial = head;
                // Tail lights are bright for same-direction cars moving slower than 4.
                var tail = !oncoming && c.v < 4f ? tailBright : tailDim;
                foreach (var r in c.tails)
                    if (r.sharedMaterial != tail) r.sharedMaterial = tail;
            }
        }

        /// <summary>
        /// Linear scan; a lamp counts as bent if a recorded hit's x component, which holds the road
        /// distance, lies within 2.5 m.
        /// </summary>
        bool IsBentLamp(float lampAbs)
        {
            for (int i = 0; i < bentLamps.Count; i++)
                if (Mathf.Abs(bentLamps[i].x - lampAbs) < 2.5f) return true;
            return false;
        }

        /// <summary>
        /// A kind-0 hit within 1 m of the lamp line at 6.6 counts as a lamp and is recorded for
        /// IsBentLamp. Up to 8 debris pieces are spawned, capped at 60 in total, and a negative
        /// count spawns none. Every third piece is grey, and the side value pushes pieces sideways.
        /// A glass or bump sound is played at the matching bus-space position.
        /// </summary>
        public void PropHit(int kind, float roadX, float absD, sbyte side)
        {
            bool lamp = kind == 0 && Mathf.Abs(roadX - 6.6f) < 1f;
            if (lamp) bentLamps.Add(new Vector2(absD, side));
            Color tint = lamp ? new Color(0.3f, 0.3f, 0.32f) : new Color(0.35f, 0.27f, 0.18f);
            int count = Mathf.Min(8, 60 - debris.Count);
            for (int i = 0; i < count; i++)
            {
                float s = Random.Range(0.08f, 0.22f);
                var piece = MatLib.Visual(PrimitiveType.Cube, world, Vector3.zero,
                                          new Vector3(s, s * Random.Range(0.4f, 1.6f), s),
                                          i % 3 == 0 ? new Color(0.6f, 0.6f, 0.58f) : tint, 0f, "Parca");
                debris.Add(new Debris
                {
                    t = piece.transform,
                    x = roadX,
                    y = 0.05f + Random.value,
                    abs = absD,
                    life = Random.Range(2.5f, 4f),
                    v = new Vector3(Random.Range(-1.5f, 1.5f) + side * 2f, Random.Range(2f, 5f), Random.Range(1f, 6f)),
                    spin = new Vector3(Random.Range(-400f, 400f), Random.Range(-400f, 400f), Random.Range(-400f, 400f))
                });
            }
            if (SoundFx.Instance != null)
                SoundFx.Instance.PlayNamed(lamp ? "glass_hit" : "bump", EpisodeUtil.RoadToBus(absD, roadX, 1f), 0.9f, 1f, 30f);
        }
    }
}
