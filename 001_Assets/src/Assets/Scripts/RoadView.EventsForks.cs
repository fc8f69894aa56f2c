/*
 * Builds and animates the roadside scenery that moves past the bus: the ambient road events, the
 * junctions ("forks") and the forest scatter pools. Everything hangs under `world` and is placed
 * along local z at its absolute road distance minus the bus distance `D`, so the bus stays at the
 * origin. `UpdateRoadEvents` and `UpdateForkVis` take `D`, show each object only inside a window
 * around the bus and position it there. `UpdateRoadEvents` also advances each event's `stage`
 * field, which only moves forward, so every one-off reaction fires once. `BuildForks` makes hidden
 * junction hierarchies per route segment, and `ForkBlocks` reports road spots those junctions
 * occupy. `Fill` pre-creates inactive pooled items for a `Scatter`, and `BuildForest` uses it with
 * pines from `MakePineMesh`, bushes, logs and eyes.
 */
using UnityEngine;

namespace SonDurak
{
    public partial class RoadView : MonoBehaviour
    {
        /// <summary>
        /// Drives every road event from the bus distance `D`: `rel` is how far ahead of the bus the
        /// event stands, negative once passed. Each case reads the `blinks`, `lights`, `rigs` and
        /// `parts` lists by the positions `CreateRoadEvent` filled them in, so the two must change
        /// together.
        /// </summary>
        void UpdateRoadEvents(float D)
        {
            float T = Time.time;
            // Shared amber blink with a 0.9 s period, on for the first half: at T = 1.0 the repeat
            // value is 0.1 and the blink is on; at T = 1.4 it is 0.5 and off.
            bool blink = Mathf.Repeat(T, 0.9f) < 0.45f;
            for (int ei = 0; ei < roadEvents.Count; ei++)
            {
                var e = roadEvents[ei];
                if (e.root == null) continue;
                float rel = e.abs - D;
                // Type 8 is seen 40 m beyond the usual ahead edge instead of 20 m. Type 3 stays
                // active 330 m longer behind because its figures stand 160 m apart down the road.
                // For type 3 the window is rel from -400 to 210.
                float aheadLimit = e.type == 8 ? 40f : 20f;
                float extraBehind = e.type == 3 ? 330f : 0f;
                // Where `IsDark` holds for the event's position, every type except 4 and 6 is
                // hidden.
                bool show = rel > -Behind - extraBehind && rel < Ahead + aheadLimit && (!IsDark(e.abs) || e.type == 4 || e.type == 6);
                // Visibility is toggled only on change. The loop is started again on becoming
                // visible because an AudioSource stops when its GameObject is deactivated.
                if (e.root.gameObject.activeSelf != show)
                {
                    e.root.gameObject.SetActive(show);
                    if (show && e.loop != null) e.loop.Play();
                }
                if (!show) continue;
                e.root.localPosition = new Vector3(0f, 0f, rel);
                // The loop volume eases toward 0.8 × the sfx setting, moving at most 1 per second.
                // For stage 9, which only type 5 sets, it eases toward 0 instead.
                if (e.loop != null)
                    e.loop.volume = Mathf.MoveTowards(e.loop.volume, (e.stage == 9 ? 0f : 0.8f) * GameSettings.Sfx, Time.deltaTime);
                switch (e.type)
                {
                    // Type 0 is the parked car with a figure beside it. At stage 0 the figure
                    // idles. Within 32 m it switches to idle and starts turning its head, with
                    // weight 0 at 32 m and 1 at 22 m (rel 27 gives 0.5), plus a 25° tilt under 10
                    // m. Under 3 m it vanishes with whispers, and stage 2 keeps this from
                    // repeating.
                    case 0:
                        foreach (var b in e.blinks) if (b != null) b.sharedMaterial = blink ? amberOn : amberOff;
                        foreach (var l in e.lights) if (l != null) l.enabled = blink;
                        if (e.rigs.Count > 0 && e.rigs[0] != null)
                        {
                            var ch = e.rigs[0];
                            if (rel < 32f && e.stage == 0)
                            {
                                e.stage = 1;
                                ch.Anim.Play("idle", 0.4f, 1f);
                            }
                            if (e.stage == 1)
                                LookAtBus(ch, Mathf.Clamp01((32f - rel) / 10f), rel < 10f ? 25f : 0f);
                            if (rel < 3f && e.stage == 1)
                            {
                                e.stage = 2;
                                ch.Root.SetActive(false);
                                if (SoundFx.Instance != null) SoundFx.Instance.PlayNamed("whispers", new Vector3(1.8f, 1.5f, 0f), 0.6f, 0.8f, 10f);
                            }
                        }
                        break;
                    // Type 1 pulses the lights between 2 and 0.2. Head weight is full while rel
                    // lies within 30 m of 18 (-12 to 48) and falls to 0 at 60 m from 18: at rel =
                    // 63, (60 − 45) / 30 = 0.5. The point animation plays once when rel drops
                    // under 25.
                    case 1:
                        foreach (var b in e.blinks) if (b != null) b.sharedMaterial = blink ? amberOn : amberOff;
                        foreach (var l in e.lights) if (l != null) l.intensity = blink ? 2f : 0.2f;
                        if (e.rigs.Count > 0 && e.rigs[0] != null)
                        {
                            var ch = e.rigs[0];
                            LookAtBus(ch, Mathf.Clamp01((60f - Mathf.Abs(rel - 18f)) / 30f));
                            if (rel < 25f && e.stage == 0)
                            {
                                e.stage = 1;
                                ch.Anim.PlayOnce("point", 0.2f);
                            }
                        }
                        break;
                    case 2: // yanıp-sönen ışık
                        // The three fluorescent strips: index 0 always lit, index 1 flickers on
                        // Perlin noise, index 2 always dark.
                        for (int i = 0; i < e.blinks.Count; i++)
                            if (e.blinks[i] != null)
                                e.blinks[i].enabled = i == 1 ? Mathf.PerlinNoise(T * 8f, i) > 0.4f : i != 2;
                        // This samples the same noise as strip 1 (row 1 at T × 8), so the light
                        // brightens and dims together with that strip.
                        if (e.lights.Count > 0) e.lights[0].intensity = Mathf.PerlinNoise(T * 8f, 1f) > 0.4f ? 2.2f : 0.6f;
                        // The frozen attendant follows the bus at full weight and adds a 30° tilt
                        // once the bus has passed it.
                        if (e.rigs.Count > 0 && e.rigs[0] != null) LookAtBus(e.rigs[0], 1f, rel < 0f ? 30f : 0f);
                        break;
                    // Figures were built 160 m apart, so `lr` is figure i's own distance ahead.
                    // The `activeSelf` check makes each hide, and the scare of figure 2, happen
                    // once.
                    case 3:
                        for (int i = 0; i < e.rigs.Count; i++)
                        {
                            var ch = e.rigs[i];
                            if (ch == null || !ch.Root.activeSelf) continue;
                            float lr = rel + i * 160f;
                            // Figures 0 and 1 turn toward the bus from 40 m, reaching full weight
                            // at 20 m; figure 1 also tilts 20°. Figure 2 keeps a fixed crooked
                            // head pose instead.
                            if (i < 2) LookAtBus(ch, Mathf.Clamp01((40f - lr) / 20f), i == 1 ? 20f : 0f);
                            else ch.HeadExtra = Quaternion.Euler(10f, 0f, 35f);
                            if (i == 2 && lr < 9f)
                            {
                                ch.Root.SetActive(false);
                                // The flicker end time is pushed to at least 1.2 s from now. `Max`
                                // keeps a later end time already set elsewhere.
                                HorrorDirector.FlickerUntil = Mathf.Max(HorrorDirector.FlickerUntil, T + 1.2f);
                                if (PS1Screen.Instance != null) PS1Screen.Instance.Fear = Mathf.Max(PS1Screen.Instance.Fear, 0.9f);
                                if (SoundFx.Instance != null)
                                {
                                    SoundFx.Instance.PlayUINamed("sub_boom", 0.8f);
                                    SoundFx.Instance.PlayNamed("whispers", new Vector3(0f, 1.6f, 1f), 0.8f, 0.7f, 10f);
                                }
                            }
                            else if (i < 2 && lr < -6f) ch.Root.SetActive(false);
                        }
                        break;
                    case 4:
                    {
                        // The beacons use their own faster cycle of 0.5 s. The two lights and two
                        // lamps swap every 0.25 s, and this only happens when each list holds
                        // exactly two entries.
                        bool on = Mathf.Repeat(T, 0.5f) < 0.25f;
                        if (e.lights.Count == 2) { e.lights[0].enabled = on; e.lights[1].enabled = !on; }
                        if (e.blinks.Count == 2) { e.blinks[0].enabled = on; e.blinks[1].enabled = !on; }
                        break;
                    }
                    case 5:
                        // The booth light flickers on noise. Within 4 m the ring stops and a
                        // static burst plays once. Stage 9 also holds the loop's target volume at
                        // 0 from then on.
                        if (e.lights.Count > 0) e.lights[0].enabled = Mathf.PerlinNoise(T * 6f, 3f) > 0.3f;
                        if (rel < 4f && e.stage == 0)
                        {
                            e.stage = 9;
                            if (e.loop != null) e.loop.Stop();
                            if (SoundFx.Instance != null) SoundFx.Instance.PlayNamed("static_burst", new Vector3(1.4f, 1.4f, 0f), 0.6f, 1f, 15f);
                        }
                        break;
                    case 6:
                    {
                        // Each flame quad's height scale wanders between 0.8 and 1.3. The instance
                        // ID offsets the noise row, so the quads flicker out of step with one
                        // another.
                        foreach (var p in e.parts)
                            if (p != null) p.localScale = new Vector3(0.6f,
                                0.8f + (Mathf.PerlinNoise(T * 7f, p.GetInstanceID() * 0.01f) * 0.5f), 1f);
                        // The fire light's intensity ranges from 1.8 to 3.0.
                        if (e.lights.Count > 0) e.lights[0].intensity = 1.8f + Mathf.PerlinNoise(T * 9f, 2f) * 1.2f;
                        // The figures' head weight `e.t` rises toward 1 while the bus is from 35 m
                        // ahead to 25 m past, and falls back otherwise, at 1.4 per second (about
                        // 0.7 s for a full turn).
                        float wantT = (rel < 35f && rel > -25f) ? 1f : 0f;
                        e.t = Mathf.MoveTowards(e.t, wantT, Time.deltaTime * 1.4f);
                        foreach (var ch in e.rigs) LookAtBus(ch, e.t);
                        break;
                    }
                    case 7:
                        // Type 7 triggers once, when the bus is between 15 and 48 m away. The
                        // silhouette starts at local x = 7 and slides toward the road's far side
                        // at 6.5 m/s. It is hidden at x < −11, after 18 m, or about 2.8 s.
                        if (e.parts.Count > 0 && e.parts[0] != null)
                        {
                            var silhouette = e.parts[0];
                            CharacterRig creature = e.rigs.Count > 0 ? e.rigs[0] : null;
                            if (e.stage == 0 && rel < 48f && rel > 15f)
                            {
                                e.stage = 1;
                                if (creature != null) creature.Anim.SetSpeed(1.4f);
                                if (SoundFx.Instance != null) SoundFx.Instance.PlayNamed("skitter", silhouette.position, 1f, 0.8f, 60f);
                            }
                            if (e.stage == 1)
                            {
                                var lp = silhouette.localPosition;
                                lp.x -= 6.5f * Time.deltaTime;
                                silhouette.localPosition = lp;
                                if (lp.x < -11f) { e.stage = 2; silhouette.gameObject.SetActive(false); }
                            }
                        }
                        break;
                    case 8:
                        if (e.rigs.Count > 0 && e.rigs[0] != null)
                        {
                            // The giant's gaze weight is 1 at rel 0 and 0 at 40 m either way. At
                            // rel = 20 the weight is 0.5, giving 6° pitch and −35° yaw.
                            float gz = Mathf.Clamp01((40f - Mathf.Abs(rel)) / 40f);
                            e.rigs[0].HeadExtra = Quaternion.Euler(12f * gz, -70f * gz, 0f);
                            // Plays one boom, 8 m above the figure's root, the first time the bus
                            // comes within 10 m.
                            if (rel < 10f && e.stage == 0)
                            {
                                e.stage = 1;
                                if (SoundFx.Instance != null) SoundFx.Instance.PlayNamed("sub_boom", e.rigs[0].Root.transform.position + Vector3.up * 8f, 1f, 0.7f, 150f);
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Tells whether road position `abs` on `side` (positive = right) falls on fork structures.
        /// A negative `forkNight` turns the check off. Per fork at distance F, three stretches
        /// count. The gantry sits at F − 40 ± 5 on either side: with F = 1000, abs 962 is blocked.
        /// The warning pylon at F − 160 ± 4 counts only on the right. The exit branch counts from F
        /// − 10 to F + 96 on its own side. These offsets mirror the local z values used in
        /// `BuildForks`.
        /// </summary>
        bool ForkBlocks(float abs, int side)
        {
            if (forkNight < 0) return false;
            for (int seg = 1; seg <= 6; seg++)
            {
                if (!BusState.HasFork(seg, 0)) continue;
                float D = BusState.ForkD(seg);
                if (abs < D - 170f || abs > D + 100f) continue;
                if (Mathf.Abs(abs - (D - 40f)) < 5f) return true;
                if (side > 0 && Mathf.Abs(abs - (D - 160f)) < 4f) return true;
                if (side == ExitSide(seg) && abs > D - 10f && abs < D + 96f) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns −1 for a left exit and 1 for a right one. When no fork visual exists for the
        /// segment it also returns −1.
        /// </summary>
        int ExitSide(int seg)
        {
            foreach (var v in forkVis) if (v.seg == seg) return v.exitLeft ? -1 : 1;
            return -1;
        }

        void ClearForks()
        {
            // Destroying each root takes the exit branch and all labels with it, since they are
            // its children.
            foreach (var v in forkVis) if (v.root != null) Destroy(v.root.gameObject);
            forkVis.Clear();
        }

        /// <summary>
        /// Rebuilds one junction hierarchy for each of segments 1–6 that has a fork. `forkNight` is
        /// stored before the `world` check, so `ForkBlocks` follows it even when nothing is built.
        /// Each root is left inactive for `UpdateForkVis` to show and position.
        /// </summary>
        void BuildForks(int seed, int night)
        {
            ClearForks();
            forkNight = night;
            if (world == null) return;
            // Falls back to the built-in legacy font for labels.
            if (font == null) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            float halfW = 5f;
            var topChrome = MatLib.Tex("metal", new Vector2(1f, 4f), new Color(0.32f, 0.32f, 0.34f));
            var asphalt2 = MatLib.Tex("asphalt", new Vector2(2f, 8f), new Color(0.35f, 0.35f, 0.38f));

            for (int seg = 1; seg <= 6; seg++)
            {
                if (!BusState.HasFork(seg, 0)) continue;
                // Gives two map-name indices and two mirror flags for this segment.
                BusState.ForkInfo(seed, seg, out int sa, out int sb, out bool mirE, out bool mirIns);
                var root = new GameObject("Kavsak" + seg).transform;
                root.SetParent(world, false);
                // The warning pylon stands on the right verge, 160 m before the fork point. This
                // matches `ForkBlocks`' F − 160 check.
                Vector3 pylon0 = new Vector3(halfW + 1.7f, 0.35f, -160f);
                MatLib.VisualMat(PrimitiveType.Cylinder, root, pylon0, new Vector3(0.1f, 1.1f, 0.1f), topChrome);
                MatLib.Visual(PrimitiveType.Cube, root, pylon0 + Vector3.up * 1.5f, new Vector3(0.08f, 1.1f, 1.6f), new Color(0.95f, 0.75f, 0.1f), 0.5f, "KavsakUyari");
                Label(root, "UyariYazi", "KAVŞAK\n150 m", pylon0 + new Vector3(-0.08f, 1.5f, 0), 0.05f, Color.black, -90);
                // The median strip runs from z = −70 to 0, with six posts every 13 m along it.
                MatLib.Visual(PrimitiveType.Cube, root, new Vector3(-0.25f, -0.63f, -35f), new Vector3(0.45f, 0.18f, 70f), new Color(0.85f, 0.7f, 0.1f), 0.25f, "Ada");
                for (int i = 0; i < 6; i++)
                    MatLib.Visual(PrimitiveType.Cube, root, new Vector3(-0.25f, -0.25f, -66f + i * 13f), new Vector3(0.12f, 0.6f, 0.12f), Color.white, 0.6f, "AdaDikme");
                // The gantry's two legs and cross beam stand 40 m before the fork point, which is
                // the F − 40 stretch in `ForkBlocks`.
                foreach (float xs in new[] { -1f, 1f })
                    MatLib.SolidMat(PrimitiveType.Cube, root, new Vector3(xs * (halfW + 1.6f), 2.55f, -40f), new Vector3(0.35f, 6.6f, 0.35f), topChrome, "KopruAyak");
                MatLib.VisualMat(PrimitiveType.Cube, root, new Vector3(0f, 5.55f, -40f),
                    new Vector3(halfW * 2 + 3.6f, 0.35f, 0.35f), topChrome);
                Color boardC = new Color(0.04f, 0.3f, 0.1f);
                for (int board = 0; board < 2; board++)
                {
                    // Board 0 is the left board. `mirE` swaps which board counts as the city side.
                    bool sideCity = (board == 0) == mirE;
                    bool sideLeft = board == 0;
                    float xb = sideLeft ? -2.6f : 2.6f;
                    // With `mirIns` both boards show map `sa`.
                    string name = BusState.MapNames[sideCity || mirIns ? sa : sb];
                    string txt = sideLeft ? "<< " + name : name + " >>";
                    Color bg = boardC; Color fg = Color.white;
                    // The non-city board under `mirIns` gets mirrored text, a darker green,
                    // pinkish letters and five dark red strips across it.
                    if (!sideCity && mirIns)
                    {
                        txt = BusState.Mirror(txt);
                        bg = new Color(0.06f, 0.24f, 0.09f);
                        fg = new Color(1f, 0.82f, 0.8f);
                        for (int i = 0; i < 5; i++)
                            MatLib.Visual(PrimitiveType.Cube, root, new Vector3(xb - 1.8f + i * 0.85f, 3.4f - i % 3 * 0.12f, -40.05f),
                                new Vector3(0.07f, 0.45f + i % 3 * 0.2f, 0.02f), new Color(0.45f, 0.02f, 0.01f), 0.2f, "Kan");
                    }
                    MatLib.Visual(PrimitiveType.Cube, root, new Vector3(xb, 4.45f, -40f),
                        new Vector3(4.6f, 1.7f, 0.12f), bg, 0.35f, board == 0 ? "SolTabela" : "SagTabela");
                    Label(root, board == 0 ? "SolYazi" : "SagYazi", txt, new Vector3(xb, 4.45f, -40.08f), 0.075f, fg);
                }
                // The exit side comes from the low bit of `seed` XOR `seg × 31`. For seed 5 and
                // seg 1, 5 ^ 31 = 26, which is even, so the exit goes left.
                bool goLeft = ((seed ^ (seg * 31)) & 1) == 0;
                float sx = goLeft ? 1f : -1f;
                var exit = new GameObject("AyrilanYol").transform;
                exit.SetParent(root, false);
                // The branch starts 4 m off centre toward its side, 6 m before the fork point, and
                // turns 17° away from the road. A negative yaw turns it left, since `sx` is 1 for
                // a left exit.
                exit.localPosition = new Vector3(sx * (-halfW + 1f), 0, -6f);
                exit.localRotation = Quaternion.Euler(0f, sx * -17f, 0f);
                // The exit asphalt and its centre line run 95 m along the branch, centred 45 m in.
                MatLib.VisualMat(PrimitiveType.Cube, exit, new Vector3(sx * -3f, -0.69f, 45f), new Vector3(7f, 0.1f, 95f), asphalt2, "AyrilanAsfalt");
                MatLib.Visual(PrimitiveType.Cube, exit, new Vector3(sx * -3f, -0.63f, 45f), new Vector3(0.15f, 0.01f, 95f), new Color(0.55f, 0.5f, 0.35f), 0.05f, "AyrilanCizgi");
                for (int i = 0; i < 4; i++)
                {
                    float az = 15f + i * 22f;
                    MatLib.VisualMat(PrimitiveType.Cylinder, exit, new Vector3(sx * -7.2f, 1.75f, az), new Vector3(0.14f, 2.5f, 0.14f), topChrome, "OluLamba");
                    // kararmış ampul
                    MatLib.Visual(PrimitiveType.Sphere, exit, new Vector3(sx * -6.4f, 4.15f, az), new Vector3(0.35f, 0.16f, 0.3f),
                        new Color(0.15f, 0.1f, 0.06f), 0f, "OluAmpul");
                }
                root.gameObject.SetActive(false);
                forkVis.Add(new ForkVis { seg = seg, root = root, exit = exit, exitLeft = goLeft });
            }
        }

        /// <summary>
        /// `taken` holds one bit per segment from the bus's `RouteDone`. It is 0 when there is no
        /// bus or the bus is not spawned.
        /// </summary>
        void UpdateForkVis(float D, BusState bus)
        {
            int taken = bus != null && bus.IsSpawned ? bus.RouteDone.Value : 0;
            foreach (var v in forkVis)
            {
                if (v.root == null) continue;
                float rel = BusState.ForkD(v.seg) - D;
                // The show window extends 170 m past `Ahead` so the pylon, 160 m before the fork
                // point, appears together with the rest.
                bool show = rel > -Behind && rel < Ahead + 170f;
                if (v.root.gameObject.activeSelf != show) v.root.gameObject.SetActive(show);
                if (!show) continue;
                v.root.localPosition = new Vector3(0f, 0f, rel);
                bool yours = (taken & (1 << v.seg)) != 0;
                // SetActive is called only when the state must change. The branch should be hidden
                // just when the segment's bit is set and the bus is more than 2 m past the fork
                // point. For example, with the bit set, rel −5 and the branch active, it is
                // switched off.
                if (v.exit != null && v.exit.gameObject.activeSelf == (yours && rel < -2f))
                    v.exit.gameObject.SetActive(!yours || !(rel < -2f));
            }
        }

        /// <summary>
        /// Maps a hash into [0, 1) in 10007 steps. For h = 20015: 20015 % 10007 = 1, giving about
        /// 0.0001.
        /// </summary>
        static float Frac(uint h) { return (h % 10007u) / 10007f; }

        /// <summary>
        /// Pre-creates the pool for one scatter: ceil((behind + ahead) / gap) + 1 items, doubled
        /// when `side` is 0. For `scp2` that is ceil(145 / 5.2) + 1 = 29, doubled to 58. The
        /// factory gets the item index. Every item is parented to `world` and starts inactive.
        /// </summary>
        void Fill(Scatter sc, System.Func<int, Transform> make)
        {
            int mul = sc.side == 0 ? 2 : 1;
            int count = Mathf.CeilToInt((sc.behind + sc.ahead) / sc.gap) + 1;
            for (int i = 0; i < count * mul; i++)
            {
                var t = make(i);
                t.SetParent(world, false);
                t.gameObject.SetActive(false);
                sc.items.Add(t);
            }
            scatters.Add(sc);
        }

        /// <summary>
        /// `halfW` is passed only to the coast builder.
        /// </summary>
        void BuildMapDecor()
        {
            float halfW = 5f;
            BuildForest();
            BuildIndustry();
            BuildCoast(halfW);
            BuildVillage();
        }

        void BuildForest()
        {
            // Çam
            pineMesh = MakePineMesh();
            Material trunkM = MatLib.Get(new Color(0.22f, 0.13f, 0.07f));
            Material leafA = MatLib.Get(new Color(0.05f, 0.2f, 0.07f));
            Material leafB = MatLib.Get(new Color(0.035f, 0.15f, 0.06f));
            // The factory is built once per collide flag. With collide on, items cast shadows and
            // get a 2.4 m capsule. Every third index uses the darker leaf material. The material
            // order has to match the mesh's submeshes: trunk first, then leaves.
            System.Func<bool, System.Func<int, Transform>> pine = collide => i =>
            {
                var go = new GameObject("Cam");
                var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = pineMesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = new[] { trunkM, i % 3 == 0 ? leafB : leafA };
                mr.shadowCastingMode = collide ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
                if (collide)
                {
                    var cc = go.AddComponent<CapsuleCollider>();
                    cc.center = new Vector3(0, 1.2f, 0); cc.height = 2.4f; cc.radius = 0.25f;
                }
                return go.transform;
            };
            // The two near rows collide and cast shadows. The two far rows skip both and use
            // shorter ahead/behind windows. Each scatter has its own `salt`.
            var scp0 = new Scatter { mapMask = MaskForest, side = 0, gap = 3.4f, offMin = 1.7f, offMax = 3.6f, jitterZ = 1.8f, chance = 0.88f, sMin = 0.85f, sMax = 1.35f, salt = 0x1111, y = -0.7f };
            Fill(scp0, pine(true));
            var scp1 = new Scatter { mapMask = MaskForest, side = 0, gap = 4.2f, offMin = 4f, offMax = 9.5f, jitterZ = 3f, chance = 0.95f, sMin = 1f, sMax = 1.6f, salt = 0x2222, y = -0.7f };
            Fill(scp1, pine(true));
            var scp2 = new Scatter { mapMask = MaskForest, side = 0, gap = 5.2f, offMin = 9.5f, offMax = 19f, jitterZ = 4f, chance = 1f, sMin = 1.2f, sMax = 1.9f, salt = 0x3333, y = -0.7f, ahead = 110f, behind = 35f };
            Fill(scp2, pine(false));
            var scp3 = new Scatter { mapMask = MaskForest, side = 0, gap = 6.5f, offMin = 19f, offMax = 34f, jitterZ = 5f, chance = 1f, sMin = 1.4f, sMax = 2.2f, salt = 0x4444, y = -0.7f, ahead = 100f, behind = 30f };
            Fill(scp3, pine(false));
            // Çalı
            Material bushA = MatLib.Get(new Color(0.04f, 0.16f, 0.05f));
            Material bushB = MatLib.Get(new Color(0.06f, 0.13f, 0.04f));
            var sc1 = new Scatter { mapMask = MaskForest | MaskVillage, side = 0, gap = 3.2f, offMin = 2.2f, offMax = 4.5f, jitterZ = 1.5f, chance = 0.5f, sMin = 0.5f, sMax = 0.95f, salt = 0x5555, y = -0.7f };
            Fill(sc1, i =>
            {
                var t = new GameObject("Cali").transform;
                var m = i % 2 == 0 ? bushA : bushB;
                for (int k = 0; k < 5; k++)
                {
                    // The five cubes sit around a ring 1.256 rad (about 2π/5) apart. The `i × 0.7`
                    // phase and `i × 13°` yaw make each bush differ.
                    float a = k * 1.256f + i * 0.7f;
                    var b = MatLib.VisualMat(PrimitiveType.Cube, t, new Vector3(Mathf.Cos(a) * 0.32f, 0.22f + (k % 3) * 0.14f, Mathf.Sin(a) * 0.28f),
                        new Vector3(0.55f, 0.42f, 0.5f), m);
                    b.transform.localRotation = Quaternion.Euler(k * 23f, k * 47f + i * 13f, k * 31f);
                    b.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                return t;
            });
            // Kütük
            var logM = MatLib.Tex("metal", new Vector2(1, 3), new Color(0.32f, 0.22f, 0.14f));
            var scl = new Scatter { mapMask = MaskForest, side = 0, gap = 38f, offMin = 1.8f, offMax = 4f, jitterZ = 20f, chance = 0.45f, yawRange = 12f, salt = 0x6666, y = -0.5f };
            Fill(scl, i =>
            {
                var t = new GameObject("Kutuk").transform;
                var body = MatLib.SolidMat(PrimitiveType.Cylinder, t, Vector3.zero, new Vector3(0.45f, 2.2f, 0.45f), logM, "KutukGovde");
                // Tipping the cylinder 90° about x lays the log along the road.
                body.transform.localRotation = Quaternion.Euler(90f, 0, 0);
                return t;
            });
            var eyeM = MatLib.Get(new Color(1f, 0.85f, 0.5f), 4f);
            var scg = new Scatter { mapMask = MaskForest | MaskVillage, side = 0, gap = 70f, offMin = 7f, offMax = 15f,
                jitterZ = 40f, chance = 0.4f, salt = 0x7777, y = 0.85f, yawRange = 0 };
            // The eyes are shown only while `rel` exceeds 28. Noise on time and `h % 97` then
            // blinks them, out of step from one pair to the next.
            scg.onPlace = (t, h, rel) =>
            {
                bool on = rel > 28f && Mathf.PerlinNoise(Time.time * 0.7f, h % 97) > 0.3f;
                for (int i = 0; i < t.childCount; i++) t.GetChild(i).gameObject.SetActive(on);
            };
            Fill(scg, i =>
            {
                var t = new GameObject("Gozler").transform;
                for (int k = 0; k < 2; k++)
                    MatLib.VisualMat(PrimitiveType.Sphere, t, new Vector3(k == 0 ? -0.09f : 0.09f, 0, 0),
                        Vector3.one * 0.06f, eyeM).GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                return t;
            });
        }

        /// <summary>
        /// Builds a pine mesh. Each triangle gets its own three vertices, so `RecalculateNormals`
        /// yields flat faceted shading. The trunk is a seven-sided frustum 1.8 m tall, narrowing
        /// from radius 0.2 to 0.13. The total is 42 trunk vertices and 168 tier vertices.
        /// </summary>
        static Mesh MakePineMesh()
        {
            var verts = new System.Collections.Generic.List<Vector3>();
            void Tri(System.Collections.Generic.List<int> tris, Vector3 a, Vector3 b, Vector3 c)
            {
                int start = verts.Count;
                verts.Add(a); verts.Add(b); verts.Add(c);
                tris.Add(start); tris.Add(start + 1); tris.Add(start + 2);
            }
            var tI = new System.Collections.Generic.List<int>(); // gövde
            var tL = new System.Collections.Generic.List<int>(); // tepe
            for (int s = 0; s < 7; s++)
            {
                float a0 = s * Mathf.PI * 2f / 7f, a1 = (s + 1) * Mathf.PI * 2f / 7f;
                var p0 = new Vector3(Mathf.Cos(a0) * 0.2f, 0, Mathf.Sin(a0) * 0.2f);
                var p1 = new Vector3(Mathf.Cos(a1) * 0.2f, 0, Mathf.Sin(a1) * 0.2f);
                var q0 = new Vector3(Mathf.Cos(a0) * 0.13f, 1.8f, Mathf.Sin(a0) * 0.13f);
                var q1 = new Vector3(Mathf.Cos(a1) * 0.13f, 1.8f, Mathf.Sin(a1) * 0.13f);
                Tri(tI, p0, q0, q1); Tri(tI, p0, q1, p1);
            }
            // Each tier row holds base height, apex height and radius. That gives four stacked
            // cones, each narrower and higher than the one below.
            float[,] tiers = { { 0.9f, 3.6f, 1.9f }, { 2.3f, 5.1f, 1.45f }, { 3.7f, 6.6f, 1f }, { 5f, 7.6f, 0.55f } };
            for (int t = 0; t < tiers.GetLength(0); t++)
            {
                float baseY = tiers[t, 0], topY = tiers[t, 1], rad = tiers[t, 2];
                var top = new Vector3(0, topY, 0);
                var bot = new Vector3(0, baseY, 0);
                for (int s = 0; s < 7; s++)
                {
                    // Each tier is turned 0.37 of a slice further. Alternate rim points are pulled
                    // in to 0.86 of the radius, while the others drop 0.15 m, giving a ragged
                    // skirt.
                    float a0 = (s + t * 0.37f) * Mathf.PI * 2f / 7f, a1 = (s + 1 + t * 0.37f) * Mathf.PI * 2f / 7f;
                    float r0 = rad * (s % 2 == 0 ? 1f : 0.86f), r1 = rad * ((s + 1) % 2 == 0 ? 1f : 0.86f);
                    var p0 = new Vector3(Mathf.Cos(a0) * r0, baseY - (s % 2 == 0 ? 0.15f : 0f), Mathf.Sin(a0) * r0);
                    var p1 = new Vector3(Mathf.Cos(a1) * r1, baseY - ((s + 1) % 2 == 0 ? 0.15f : 0f), Mathf.Sin(a1) * r1);
                    // Each slice gets an outer face up to the apex and an underside face to the
                    // centre at base height.
                    Tri(tL, p0, top, p1);
                    Tri(tL, p1, bot, p0);
                }
            }
            var mesh = new Mesh { name = "Cam" };
            mesh.SetVertices(verts);
            // gövde (material 0), tepe (material 1)
            mesh.subMeshCount = 2;
            mesh.SetTriangles(tI, 0);
            mesh.SetTriangles(tL, 1);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
