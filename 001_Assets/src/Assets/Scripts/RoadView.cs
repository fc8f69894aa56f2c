/*
 * Declares the shared state of the road view and builds the ambient road events. Constants fix the
 * visible window around the bus, the map ids and their scatter masks. `BuildRoadEvents` uses the
 * night's seed to shuffle a deck of the nine event types and deal them into the route's Lineside
 * segments. `CreateRoadEvent` builds each event's inactive hierarchy and fills its `blinks`,
 * `lights`, `rigs`, `parts` and `loop` in the order `UpdateRoadEvents` reads them. `Figure`,
 * `SimpleCar`, `PointLight` and `LoopSound` build the parts. `LookAtBus` turns a figure's head
 * toward the bus at the world origin.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SonDurak
{
    /// <summary>
    /// The endless road beside the bus, set in one of five environments picked per night
    /// (city, forest, industrial, coast, village). World origin tracks the bus.
    /// </summary>
    public partial class RoadView : MonoBehaviour
    {
        const float RoadY = -0.75f; // road surface under the bus wheels
        const float Behind = 70f;   // GROUND geometry behind the bus
        const float Ahead = 190f;   // GROUND geometry ahead
        const float TileLen = 10f;  // ~one street block per tile
        const float FloorH = 3.2f;  // height of one building storey

        public const int MapCity = 0;
        public const int MapForest = 1;
        public const int MapIndustry = 2;
        public const int MapCoast = 3;
        public const int MapVillage = 4;
        /// <summary>
        /// Each mask is 1 shifted by the map id: forest 1 → 2, industry 2 → 4, coast 3 → 8, village
        /// 4 → 16. This lets a scatter's `mapMask` combine maps with `|`.
        /// </summary>
        const int MaskForest = 2;
        const int MaskIndustry = 4;
        const int MaskCoast = 8;
        const int MaskVillage = 16;

        Transform sea;
        Transform seaGlint;
        Mesh pineMesh;

        [NonSerialized] public Transform CrossingTrain;
        [NonSerialized] public Transform[] CrossingArms;
        [NonSerialized] public Renderer[] CrossingLamps;
        [NonSerialized] public Light[] CrossingLights;
        [NonSerialized] public AudioSource CrossingBell;
        [NonSerialized] public Transform[] TrainWindowSpots;

        Material lampRedOn, lampRedOff;
        int lastSeed;
        Material tailDim, tailBright, headOn, headOff;
        public static Color? LampOverride;
        public static bool TallBuildings;
        Material bulbOn, bulbOff, fixtureOn, fixtureOff;
        Transform gatePanel;
        Light[] gateLights;
        Font font;

        // ================= Ambient road events =================
        public const int RoadEventTypes = 9;

        Material amberOn, amberOff, redOn, blueOn, darkGlass; // shared light materials
        public static float FogBoostUntil;

        /// <summary>
        /// The parent for all built road geometry. `BuildForks` and `BuildRoadEvents` build nothing
        /// while it is null.
        /// </summary>
        Transform world;
        int builtDark = -1;
        Transform ghostStop;
        Light ghostLight;

        /// <summary>
        /// Only the station (type 2) and the fire (type 6) reserve road. They block positions on
        /// the same side within 20 m: an event at 500 on side 1 blocks 515 but not 521.
        /// </summary>
        bool RoadEventBlocks(float abs, int side)
        {
            for (var i = 0; i < roadEvents.Count; i++)
            {
                var reo = roadEvents[i];
                if (reo.type != 2 && reo.type != 6) continue;
                if (reo.side == side && Mathf.Abs(abs - reo.abs) < 20f) return true;
            }
            return false;
        }

        void ClearRoadEvents()
        {
            // Unity's bool test on `ev.root` skips roots that are already destroyed.
            foreach (var ev in roadEvents) if (ev.root) Destroy(ev.root.gameObject);
            roadEvents.Clear();
        }

        /// <summary>
        /// Rebuilds the road events for a night. The same seed gives the same types, positions and
        /// looks, because every random draw comes from `rr` in a fixed order.
        /// </summary>
        void BuildRoadEvents(int seed)
        {
            ClearRoadEvents();
            if (world == null) return;
            amberOn = MatLib.Get(new Color(1f, 0.55f, 0.08f), 5f);
            amberOff = MatLib.Get(new Color(0.25f, 0.15f, 0.05f), 0f);
            redOn = MatLib.Get(new Color(1f, 0.08f, 0.05f), 6f);
            blueOn = MatLib.Get(new Color(0.15f, 0.3f, 1f), 6f);
            darkGlass = MatLib.Get(new Color(0.02f, 0.025f, 0.03f), 0f);

            // Deterministic per seed.
            var plan = Route.Plan(seed);
            // XORing with a constant gives a random stream separate from one seeded with the plain
            // seed.
            var rr = new System.Random(seed ^ 0x2E7E11);
            var bag = new List<int>();
            for (int k = 0; k < RoadEventTypes; k++) bag.Add(k);
            // Shuffle once, then deal in order, cycling the deck.
            for (int i = bag.Count - 1; i > 0; i--)
            {
                // A Fisher–Yates step: j is drawn from 0..i, so every order of the nine types is
                // equally likely.
                int j = rr.Next(i + 1);
                int sw = bag[i]; bag[i] = bag[j]; bag[j] = sw;
            }
            int deck = 0;
            // Goes through route segments 0–6 and places events only in Lineside ones.
            for (int i = 0; i < 7; i++)
            {
                if (plan[i] != EpisodeType.Lineside) continue;
                // The usable span begins 70 m (`Behind`) into the first segment and 80 m into the
                // others, and ends 210 m before the segment end. Spans shorter than 60 m get no
                // event.
                float startAhead = Route.SegStart(i) + (i == 0 ? Behind : 80f);
                float endAhead = Route.SegEnd(i) - 210f;
                if (endAhead - startAhead < 60f) continue;
                float span = endAhead - startAhead;
                // A span over 420 m gets two events, otherwise one.
                int count = span > 420f ? 2 : 1;
                for (var q = 0; q < count; q++)
                {
                    // Each event sits at the centre of its equal share of the span, shifted by up
                    // to ±0.09 of the span. With span 500 and two events, the first lands 80–170 m
                    // past the start.
                    float abs = Mathf.Lerp(startAhead, endAhead, (q + 0.5f) / count + ((float)rr.NextDouble() - 0.5f) * 0.18f);
                    // A skipped spot does not advance `deck`, so the next event placed takes that
                    // type.
                    if (Route.NoObstacles(seed, abs)) continue;
                    // Dealing wraps around with the modulo, so types repeat only after all nine
                    // are used.
                    int type = bag[deck++ % bag.Count];
                    // The figures of type 3 stretch 330 m down the road; swap when they would overrun the segment.
                    if (type == 3 && abs + 330f > endAhead + 60f) type = 4;
                    TestLog.Log($"YOL OLAYI tür={type} m={abs:F0} ara={i}");
                    // If building one event throws, the exception is logged, that event is left
                    // out of `roadEvents`, and the rest are still built.
                    try { roadEvents.Add(CreateRoadEvent(type, abs, rr)); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
            }
        }

        // ---------------------- rigs ----------------------
        /// <summary>A passenger figure playing the given animation; null when the character library is unavailable.</summary>
        CharacterRig Figure(Transform parent, Vector3 local, float yaw, int look, float height, string anim,
            Color? tint = null, float mix = 0.85f)
        {
            // The holder carries the position and yaw, so the rig is spawned in the holder's
            // frame. If the requested animation fails to play, the figure idles instead.
            if (!CharacterLibrary.Available) return null;
            var holder = new GameObject("Kisi").transform;
            holder.SetParent(parent, false);
            holder.localPosition = local;
            holder.localRotation = Quaternion.Euler(0f, yaw, 0f);
            var rig = CharacterRig.Spawn(CharacterLibrary.Passenger(look), holder, height);
            if (rig == null) return null;
            if (tint.HasValue) rig.Recolor(tint.Value, mix);
            if (!rig.Anim.Play(anim, 0f, 1f, -1f)) rig.Anim.Play("idle", 0f, 1f, -1f);
            return rig;
        }

        /// <summary>Blocky saloon car with flashers at the corners; returns them for blinking.</summary>
        Transform SimpleCar(Transform parent, Vector3 local, float yaw, Color paint, out Renderer[] corners)
        {
            // The dark glass box is slightly wider than the cabin and overlaps it, so it shows as
            // windows on the sides.
            var car = new GameObject("YolArabasi").transform;
            car.SetParent(parent, false);
            car.localPosition = local;
            car.localRotation = Quaternion.Euler(0f, yaw, 0f);
            var paintMat = MatLib.Tex("metal", Vector2.one, paint);
            MatLib.VisualMat(PrimitiveType.Cube, car, new Vector3(0f, -0.2f, 0f), new Vector3(1.9f, 0.8f, 4.2f), paintMat);
            MatLib.VisualMat(PrimitiveType.Cube, car, new Vector3(0f, 0.4f, -0.3f), new Vector3(1.7f, 0.6f, 2.2f), paintMat);
            MatLib.VisualMat(PrimitiveType.Cube, car, new Vector3(0f, 0.4f, -0.3f), new Vector3(1.72f, 0.45f, 2f), darkGlass);
            // Wheels are cylinders rolled 90° about z so their axis runs across the car.
            for (int i = 0; i < 4; i++)
                MatLib.Visual(PrimitiveType.Cylinder, car,
                        new Vector3(i < 2 ? -0.9f : 0.9f, -0.4f, i % 2 == 0 ? 1.3f : -1.3f),
                        new Vector3(0.7f, 0.12f, 0.7f), new Color(0.05f, 0.05f, 0.05f), 0f)
                    .transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            // Corner flashers: indices 0 and 1 are at the front (z +2.12), 2 and 3 at the back,
            // with even indices on the left. They start with `amberOff`; `UpdateRoadEvents` swaps
            // their shared material.
            corners = new Renderer[4];
            for (int i = 0; i < 4; i++)
                corners[i] = MatLib.VisualMat(PrimitiveType.Cube, car,
                    new Vector3(i % 2 == 0 ? -0.8f : 0.8f, -0.05f, i < 2 ? 2.12f : -2.12f),
                    new Vector3(0.22f, 0.14f, 0.05f), amberOff, "Dortlu").GetComponent<Renderer>();
            return car;
        }

        Light PointLight(Transform parent, Vector3 local, Color c, float range, float intensity)
        {
            var go = new GameObject("OlayIsigi");
            var l = go.AddComponent<Light>();
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            l.type = LightType.Point;
            l.color = c;
            l.range = range;
            l.intensity = intensity;
            l.shadows = LightShadows.None;
            return l;
        }

        /// <summary>
        /// Returns null when the clip cannot be found. The event then has no `loop`, which
        /// `UpdateRoadEvents` checks for.
        /// </summary>
        AudioSource LoopSound(Transform parent, string clip, float vol, float maxDist)
        {
            var c = GameAssets.Clip(clip);
            // Playback is not started here. `UpdateRoadEvents` plays the source when the event
            // root first becomes visible and then sets its volume every frame.
            if (c == null) return null;
            var go = new GameObject("OlaySesi_" + clip);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 1f, 0f);
            var src = go.AddComponent<AudioSource>();
            src.clip = c;
            src.loop = true;
            // The sound is fully 3D and fades linearly from 2 m out to `maxDist`.
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 2f;
            src.maxDistance = maxDist;
            src.dopplerLevel = 0f; // the fire, the ring, the static: they do not move toward you
            src.volume = vol * GameSettings.Sfx;
            return src;
        }

        /// <summary>
        /// Builds one event under `world` with its root inactive. `x` = 5 is the road's half width,
        /// the same as `halfW` in the fork and decor builders. Side 1 is the right verge (+x);
        /// types 4, 6 and 8 switch to side −1 and mirror their x. `look` picks the figures'
        /// appearance.
        /// </summary>
        RoadEvent CreateRoadEvent(int type, float abs, System.Random r)
        {
            float x = 5f;
            var ev = new RoadEvent { type = type, abs = abs, side = 1 };
            ev.root = new GameObject("YolOlayi_" + type).transform;
            ev.root.SetParent(world, false);
            int look = r.Next(0, 1000);

            switch (type)
            {
                case 0: // Park Memuru — waves on the verge beside a parked car with its flashers on
                    {
                        // The car's hue is random. Its four corner flashers become the blinks, and
                        // the figure is `rigs[0]`, which the type 0 update animates.
                        var car = SimpleCar(ev.root, new Vector3(x + 0.7f, 0.08f, 0f),
                            4f, Color.HSVToRGB((float)r.NextDouble(), 0.3f, 0.45f), out var corners);
                        // Bonnet propped open.
                        MatLib.Visual(PrimitiveType.Cube, car, new Vector3(0f, 0.6f, 1.6f),
                            new Vector3(1.6f, 0.05f, 1.1f), new Color(0.2f, 0.2f, 0.22f)).transform.localRotation = Quaternion.Euler(-55f, 0f, 0f);
                        ev.blinks.AddRange(corners);
                        ev.lights.Add(PointLight(ev.root, new Vector3(x + 0.7f, 0.05f, 2.6f), new Color(1f, 0.55f, 0.1f), 7f, 1.6f));
                        var rig = Figure(ev.root, new Vector3(x + 2.3f, -0.63f, 3.5f), -90f, look, 1.75f, "waving");
                        if (rig != null) ev.rigs.Add(rig);
                        break;
                    }
                case 1: // Pazarcı — cones among the roadworks, drifting from the verge toward the
                        // lane line, and a dark figure beside them with a torch.
                    {
                        // Nine cones stand 4 m apart from z = −14 to 18. They drift inward from x
                        // − 0.4 to x − 1.7 over the first four and then stay put. The second cone
                        // sits at about 4.17.
                        for (int c2 = 0; c2 < 9; c2++)
                        {
                            float z = -14f + c2 * 4f;
                            float cx = Mathf.Lerp(x - 0.4f, x - 1.7f, Mathf.Clamp01(c2 / 3f));
                            var cone = new GameObject("Koni").transform;
                            cone.SetParent(ev.root, false);
                            cone.localPosition = new Vector3(cx, 0f, z);
                            var coneGo = MatLib.SolidMat(PrimitiveType.Cylinder, cone, new Vector3(0f, -0.4f, 0f),
                                new Vector3(0.38f, 0.35f, 0.38f), MatLib.Get(new Color(1f, 0.45f, 0.05f), 0.5f), "Koni");
                            MatLib.Visual(PrimitiveType.Cylinder, cone, new Vector3(0f, -0.3f, 0f),
                                new Vector3(0.4f, 0.05f, 0.4f), Color.white, 0.8f);
                            ev.parts.Add(coneGo.transform);
                        }
                        // barrier strip across the lane
                        var strip = MatLib.Visual(PrimitiveType.Cube, ev.root, new Vector3(x - 1.2f, 0.15f, 20f),
                            new Vector3(2.2f, 0.35f, 0.12f), new Color(0.9f, 0.9f, 0.9f), 0.2f).transform;
                        for (int s = 0; s < 2; s++)
                            ev.blinks.Add(MatLib.VisualMat(PrimitiveType.Sphere, strip,
                                new Vector3(s == 0 ? -0.4f : 0.4f, 1.3f, 0f), new Vector3(0.12f, 0.6f, 1.6f), amberOff, "Lamba").GetComponent<Renderer>());
                        ev.lights.Add(PointLight(ev.root, new Vector3(x - 1.2f, 0.85f, 19.5f), new Color(1f, 0.55f, 0.1f), 9f, 1.8f));
                        // A dark worker holding a torch.
                        var lrig = Figure(ev.root, new Vector3(x + 1.4f, -0.63f, -18f),
                            -90f, look, 1.8f, "torch_idle", new Color(0.02f, 0.02f, 0.025f), 0.7f);
                        if (lrig != null)
                        {
                            ev.rigs.Add(lrig);
                            // Hi-vis vest drawn over it: dim but legible against the dark suit.
                            MatLib.Visual(PrimitiveType.Cube, lrig.Root.transform, new Vector3(0f, 1.25f, 0.02f),
                                new Vector3(0.42f, 0.45f, 0.26f), new Color(1f, 0.5f, 0.05f), 0.6f, "Yelek")
                                .GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
                        }
                        break;
                    }
                case 2: // Gizli Personel — petrol station off the road: fluorescent strips, pumps,
                    // lit shop, and an attendant standing statue-still.
                    {
                        var station = new GameObject("BenzinIstasyonu").transform;
                        station.SetParent(ev.root, false);
                        // The station stands 9 m further out than the verge.
                        station.localPosition = new Vector3(x + 9f, 0f, 0f);
                        var canopy = MatLib.Tex("facade_concrete", new Vector2(2f, 1f), new Color(0.55f, 0.55f, 0.55f));
                        MatLib.VisualMat(PrimitiveType.Cube, station, new Vector3(0f, 3.65f, 0f), new Vector3(8f, 0.5f, 12f), canopy, "Saçak");
                        foreach (float pz in new[] { -4.5f, 4.5f })
                            MatLib.SolidMat(PrimitiveType.Cube, station, new Vector3(0f, 1.45f, pz),
                                new Vector3(0.4f, 4.4f, 0.4f), canopy, "Ayak");
                        // The order of the three strips matters: the update keeps the first lit,
                        // flickers the second and darkens the third.
                        for (int f = 0; f < 3; f++)
                            ev.blinks.Add(MatLib.Visual(PrimitiveType.Cube, station,
                                new Vector3(-1.5f + f * 1.5f, 3.35f, 0f), new Vector3(0.18f, 0.06f, 9f),
                                new Color(0.85f, 1f, 0.9f), 3f, "Floresan").GetComponent<Renderer>()); // fluorescent strip
                        foreach (float pz in new[] { -2f, 2f })
                            MatLib.Visual(PrimitiveType.Cube, station, new Vector3(0f, 0.05f, pz),
                                new Vector3(0.6f, 1.6f, 0.9f), new Color(0.5f, 0.08f, 0.06f), 0.15f, "Pompa");
                        MatLib.VisualMat(PrimitiveType.Cube, station, new Vector3(7f, 0.95f, 0f), new Vector3(5f, 3.4f, 9f), canopy, "Dukkan");
                        MatLib.Visual(PrimitiveType.Cube, station, new Vector3(4.47f, 0.85f, 0f), new Vector3(0.05f, 1.6f, 4f),
                            new Color(1f, 0.85f, 0.45f), 1.6f, "Vitrin"); // the lit shop window
                        var pGo = MatLib.Visual(PrimitiveType.Cube, station, new Vector3(-3.2f, 5.75f, -7f),
                            new Vector3(0.2f, 1.6f, 2.8f), new Color(0.75f, 0.1f, 0.06f), 0.8f, "Tabela");
                        // The label goes on the station, just in front of the sign's face, and is
                        // turned −90° so it faces the road.
                        Label(pGo.transform.parent, "PetrolYazi", "PETROL\n24 SAAT", new Vector3(-3.32f, 5.75f, -7f), 0.07f, Color.white, -90f);
                        ev.lights.Add(PointLight(station, new Vector3(0f, 2.85f, 0f), new Color(0.85f, 1f, 0.9f), 13f, 2.2f));
                        var att = Figure(station, new Vector3(4.85f, -0.7f, 0.6f), -90f, look, 1.72f, "idle",
                            new Color(0.03f, 0.03f, 0.03f), 0.75f);
                        // The attendant's body stays frozen, but the update still turns its head
                        // through `HeadExtra`.
                        if (att != null) { att.Anim.Freeze(); ev.rigs.Add(att); } // statue-still
                        ev.loop = LoopSound(station, "light_buzz", 0.6f, 25f);
                        break;
                    }
                case 3: // Yol Kardeşliği — three figures along the verge: one raising a hand as the bus
                        // passes, one still, one dark and frozen with its back turned.
                    {
                        // The figures stand at z = 0, 160 and 320. The type 3 update relies on
                        // this spacing and on the list order to know each figure's own distance.
                        for (int p = 0; p < 3; p++)
                        {
                            float px = p == 2 ? x + 1.2f : (p == 1 ? x + 0.3f : x + 1.4f);
                            var rigp = Figure(ev.root, new Vector3(px, p < 2 ? -0.63f : -0.73f, p * 160f),
                                -90f + (p == 2 ? -90f : 0f), look, 1.76f, p == 0 ? "waving" : "idle");
                            if (rigp != null)
                            {
                                if (p == 2) { rigp.Recolor(new Color(0.02f, 0.02f, 0.02f), 0.55f); rigp.Anim.Freeze(); }
                                ev.rigs.Add(rigp);
                            }
                        }
                        break;
                    }
                case 4: // Maske Takmış Mahalleli — a police saloon parked on the opposite verge, beacons
                        // flashing, door open, radio static.
                    {
                        // The yaw of 172° faces the car nearly against the bus's travel.
                        ev.side = -1;
                        var car = SimpleCar(ev.root, new Vector3(-(x + 0.6f), 0.08f, 0f), 172f,
                            new Color(0.85f, 0.85f, 0.88f), out var corners);
                        // A dark band is layered over the lower body, and a thin panel is swung
                        // 50° out as an open door.
                        MatLib.Visual(PrimitiveType.Cube, car, new Vector3(0f, -0.2f, 0f), new Vector3(1.92f, 0.25f, 4.22f), new Color(0.05f, 0.08f, 0.3f));
                        MatLib.Visual(PrimitiveType.Cube, car, new Vector3(1.4f, 0f, 0.7f), new Vector3(0.05f, 0.7f, 1.1f), new Color(0.85f, 0.85f, 0.88f)).transform.localRotation = Quaternion.Euler(0f, -50f, 0f);
                        // Lightbar on the roof — red left, blue right.
                        ev.blinks.Add(MatLib.VisualMat(PrimitiveType.Cube, car, new Vector3(-0.35f, 0.77f, -0.3f), new Vector3(0.5f, 0.15f, 0.25f), redOn, "Tepe").GetComponent<Renderer>());
                        ev.blinks.Add(MatLib.VisualMat(PrimitiveType.Cube, car, new Vector3(0.35f, 0.77f, -0.3f), new Vector3(0.5f, 0.15f, 0.25f), blueOn, "Tepe").GetComponent<Renderer>());
                        ev.lights.Add(PointLight(car, new Vector3(-0.4f, 1.15f, -0.3f), new Color(1f, 0.1f, 0.08f), 12f, 2.5f));
                        ev.lights.Add(PointLight(car, new Vector3(0.4f, 1.15f, -0.3f), new Color(0.15f, 0.3f, 1f), 12f, 2.5f));
                        ev.loop = LoopSound(car, "radio_static", 0.7f, 30f);
                        break;
                    }
                case 5: // Ölü Telefon — a lit phone booth on the verge, ringing.
                    {
                        var booth = new GameObject("TelefonKulubesi").transform;
                        booth.SetParent(ev.root, false);
                        booth.localPosition = new Vector3(x + 2.4f, 0f, 0f);
                        var metal = MatLib.Get(new Color(0.55f, 0.08f, 0.06f), 0.2f);
                        foreach (var p in new[] { new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, 0.5f) })
                            MatLib.SolidMat(PrimitiveType.Cube, booth, p + new Vector3(0f, 0.5f, 0f), new Vector3(0.08f, 2.5f, 0.08f), metal, "Kulube");
                        MatLib.VisualMat(PrimitiveType.Cube, booth, new Vector3(0f, 1.8f, 0f), new Vector3(1.1f, 0.12f, 1.1f), metal);
                        // Glass covers three sides. The side facing the road (−x) is left open,
                        // and the x-side pane is yawed 90°.
                        foreach (var pos in new[] { new Vector3(0.5f, 0f, 0f), new Vector3(0f, 0f, 0.5f), new Vector3(0f, 0f, -0.5f) })
                            MatLib.Quad(booth, pos + new Vector3(0f, 0.65f, 0f), new Vector2(1f, 2f), MatLib.Glass(), pos.x != 0f ? 90f : 0f);
                        MatLib.Visual(PrimitiveType.Cube, booth, new Vector3(0.42f, 0.65f, 0f), new Vector3(0.1f, 0.35f, 0.22f),
                            new Color(0.1f, 0.1f, 0.1f), 0f, "Telefon"); // the phone
                        ev.lights.Add(PointLight(booth, new Vector3(0f, 1.55f, 0f), new Color(0.9f, 0.95f, 0.8f), 5f, 1.6f));
                        ev.loop = LoopSound(booth, "phone_ring", 0.9f, 45f);
                        break;
                    }
                case 6: // Gazete Fenerleri — a fire on the opposite verge with three dark figures around it.
                    {
                        ev.side = -1;
                        var fire = new GameObject("Varil").transform;
                        fire.SetParent(ev.root, false);
                        // The fire burns 10 m out on the left verge.
                        fire.localPosition = new Vector3(-(x + 5f), 0f, 0f);
                        MatLib.SolidMat(PrimitiveType.Cylinder, fire, new Vector3(0f, -0.3f, 0f), new Vector3(0.6f, 0.45f, 0.6f),
                            MatLib.Get(new Color(0.18f, 0.12f, 0.08f), 0f), "Saman");
                        // Crossed flame quads.
                        for (int f = 0; f < 3; f++)
                        {
                            // Three quads 60° apart form the flame. They are stored in `parts`,
                            // whose heights the type 6 update scales.
                            var flicker = MatLib.Visual(PrimitiveType.Quad, fire, new Vector3(0f, 0.4f, 0f),
                                new Vector3(0.6f, 0.8f, 1f), new Color(1f, 0.45f, 0.08f), 6f, "Alev").transform;
                            flicker.localRotation = Quaternion.Euler(0f, f * 60f, 0f);
                            flicker.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
                            ev.parts.Add(flicker);
                        }
                        ev.lights.Add(PointLight(fire, new Vector3(0f, 0.65f, 0f), new Color(1f, 0.5f, 0.15f), 9f, 2.4f));
                        for (int p = 0; p < 3; p++)
                        {
                            // The figures stand on a 1.4 m ring at 30°, 150° and 270°, each turned
                            // 180° to face the fire. `look + p × 7` varies their appearance.
                            float ang = p * 120f + 30f;
                            var pos = Quaternion.Euler(0f, ang, 0f) * Vector3.forward * 1.4f;
                            var rigp = Figure(fire, pos + new Vector3(0f, -0.72f, 0f), ang + 180f,
                                look + p * 7, 1.7f + p * 0.05f, "idle", new Color(0.04f, 0.035f, 0.03f), 0.6f);
                            if (rigp != null) ev.rigs.Add(rigp);
                        }
                        ev.loop = LoopSound(fire, "fire_crackle", 0.8f, 22f);
                        break;
                    }
                case 7: // Hareketli Silüet — a dark crawling creature frozen on the verge.
                    {
                        var silhouette = new GameObject("Gecen").transform;
                        silhouette.SetParent(ev.root, false);
                        // The silhouette starts at local x = 7 and faces −x, the way the type 7
                        // update moves it. It must stay as `parts[0]`.
                        silhouette.localPosition = new Vector3(x + 2f, -0.73f, 0f);
                        silhouette.localRotation = Quaternion.Euler(0f, -90f, 0f);
                        var creature = CharacterLibrary.Available ? CharacterRig.Spawn(CharacterLibrary.Creature(look), silhouette, 1.9f) : null;
                        if (creature != null)
                        {
                            creature.Recolor(new Color(0.03f, 0.03f, 0.035f), 0.8f);
                            if (!creature.Anim.Play("crawl_fast", 0f, 1f, -1f)) creature.Anim.Play("z_crawl", 0f, 1f, -1f);
                            creature.Anim.Freeze();
                            ev.rigs.Add(creature);
                        }
                        ev.parts.Add(silhouette);
                        break;
                    }
                case 8: // Yol Kenarındaki Kürdan — a giant dark figure standing far off the opposite verge.
                    {
                        ev.side = -1;
                        // The figure is 17 m tall and stands at road level, 39 m left of centre.
                        // Its shadows are turned off.
                        var kurdan = Figure(ev.root, new Vector3(-(x + 34f), RoadY, 0f),
                            90f, look, 17f, "idle", new Color(0.01f, 0.01f, 0.012f), 0.95f);
                        if (kurdan != null)
                        {
                            kurdan.Anim.Freeze();
                            foreach (var body in kurdan.Renderers)
                                if (body != null) body.shadowCastingMode = ShadowCastingMode.Off;
                            kurdan.NeckStretch = 0.08f;
                            ev.rigs.Add(kurdan);
                        }
                        break;
                    }
            }
            ev.root.gameObject.SetActive(false);
            return ev;
        }

        /// <summary>Turns a figure's head toward the bus at the world origin.</summary>
        static void LookAtBus(CharacterRig rig, float weight, float extraTilt = 0f)
        {
            // The bus sits at the world origin, so the vector to it is the figure's position
            // negated and flattened. Within 0.1 m nothing changes. The yaw is clamped to ±85° and
            // scaled by `weight`, with the head also pitched down 8° × `weight`. For a root at (5,
            // 0, 20) facing −x, the yaw is about −76°, or −38° at weight 0.5. This replaces any
            // earlier `HeadExtra`.
            if (rig == null || rig.Root == null) return;
            var t = rig.Root.transform;
            var toBus = -t.position;
            toBus.y = 0f;
            if (toBus.sqrMagnitude < 0.01f) return;
            float yaw = Vector3.SignedAngle(t.forward, toBus.normalized, Vector3.up);
            yaw = Mathf.Clamp(yaw, -85f, 85f) * weight;
            rig.HeadExtra = Quaternion.Euler(-8f * weight, yaw, extraTilt);
        }
    }
}
