/*
 * Builds the scenery for the route's optional episodes and for the depot gate, parenting every
 * piece under a zone transform returned by NewZone. The tunnel, level crossing and loop blocks
 * each run only when Route.Has reports that episode for the seed, and each is placed at the
 * returned position plus a fixed offset. The depot block runs for every seed at
 * Route.GateDistance. Along the way it fills class fields with the pieces it creates: tunnel
 * fixture renderers with their z positions and lights, crossing lamps, lights, barrier pivots,
 * bell and ghost train, train window anchors, the gate panel and gate lights.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SonDurak
{
    public partial class RoadView : MonoBehaviour
    {
        void BuildZones(int seed)
        {
            // Runs before anything is created, so every object below is built after ClearZones has
            // run.
            ClearZones();
            // The built-in legacy font is loaded only when no font is assigned yet, so a font set
            // earlier is kept.
            if (font == null) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // Half-width used for all lateral placement below, for example tunnel walls at side =
            // w + 1.3 = 6.3 and crossing posts at w + 1.1 = 6.1.
            float w = 5f;
            // XOR-ing the seed with a constant gives a generator that depends on the seed, so the
            // same seed reproduces the same puddle positions.
            var rng = new System.Random(seed ^ 28963);

            // ---------------- Tünel
            if (Route.Has(seed, EpisodeType.Tunnel, out var tunnelQ))
            {
                var len = 460f;
                // The zone starts 150 units past the reported episode position and is given the
                // 460-unit length that the loops below fill.
                var z = NewZone(Zone.Tunnel, tunnelQ + 150f, len);
                var concrete = MatLib.Tex("facade_concrete", new Vector2(6f, 1.2f), new Color(0.42f, 0.42f, 0.4f));
                var concreteDark = MatLib.Tex("facade_concrete", new Vector2(4f, 6f), new Color(0.25f, 0.25f, 0.25f));
                var side = w + 1.3f;
                // Works in 30-unit segments; with len 460 this gives s = 0, 30 … 450, and the last
                // segment is clipped by Mathf.Min to 460 - 450 = 10.
                for (float s = 0; s < len; s += 30f)
                {
                    var seg = Mathf.Min(30f, len - s);
                    foreach (float ex in new float[] { -1, 1 })
                        MatLib.SolidMat(PrimitiveType.Cube, z, new Vector3(ex * (side + 0.3f), 2.25f, s + seg * 0.5f), new Vector3(0.6f, 6.4f, seg), concrete, "TunelDuvar");
                    // The ceiling width side * 2 + 1.2 = 13.8 spans x from -6.9 to 6.9, which
                    // reaches the outer faces of the 0.6-thick walls centred at ±6.6, so the roof
                    // closes over both walls.
                    MatLib.VisualMat(PrimitiveType.Cube, z, new Vector3(0, 5.55f, s + seg * 0.5f), new Vector3(side * 2 + 1.2f, 0.5f, seg), concreteDark, "TunelTavan");
                    // birikinti
                    MatLib.Visual(PrimitiveType.Cube, z, new Vector3(((float)rng.NextDouble()) * 6 - 3, RoadY + 0.06f, s + 12f), new Vector3(1.5f, 0.01f, 3), new Color(0.02f, 0.02f, 0.025f), 0, "Birikinti");
                }
                // Ağızlarda portal duvarı
                foreach (float ez in new float[] { 0, len })
                {
                    // Portal pieces sit at both ends (z 0 and z len), with a header above the
                    // opening and a block on each side.
                    MatLib.SolidMat(PrimitiveType.Cube, z, new Vector3(0, 6.85f, ez), new Vector3(side * 2 + 8, 2.6f, 1.2f), concrete, "TunelAgzi");
                    foreach (float ex in new float[] { -1, 1 })
                        MatLib.SolidMat(PrimitiveType.Cube, z, new Vector3(ex * (side + 3.2f), 2.45f, ez), new Vector3(5f, 7f, 1.2f), concrete, "TunelAgzi");
                }
                Label(z, "TunelTabela", "TÜNEL\n450 m", new Vector3(0, 6.65f, -0.65f), 0.12f, new Color(0.9f, 0.75f, 0.2f));
                // Emissive and dark materials are stored in fields; the fixtures below are created
                // plain white.
                fixtureOn = MatLib.Get(new Color(1f, 0.55f, 0.15f), 3.5f);
                fixtureOff = MatLib.Get(new Color(0.12f, 0.08f, 0.05f), 0);
                int fix = 0;
                // Fixtures run every 15 units from 8 (8, 23 … 458), which gives 31 fixtures for
                // len 460.
                for (float s = 8f; s < len; s += 15f)
                {
                    // Even fixtures go on the left (-1) and odd ones on the right (+1), so
                    // fixtures alternate sides.
                    float ex = fix % 2 == 0 ? -1f : 1f;
                    var fx = MatLib.Visual(PrimitiveType.Cube, z, new Vector3(ex * (side - 0.4f), 4.85f, s), new Vector3(0.4f, 0.15f, 1.6f), Color.white, 0f, "TunelLambasi");
                    // tunnelFixtures and tunnelFixtureZ are appended together, so the same index
                    // in both lists refers to one fixture and its z.
                    tunnelFixtures.Add(fx.GetComponent<Renderer>());
                    tunnelFixtureZ.Add(s);
                    // Only even fixtures get a point light, so lights sit on the left wall every
                    // 30 units: 16 of the 31 fixtures.
                    if (fix % 2 == 0)
                    {
                        var il = new GameObject("TunelIsigi").AddComponent<Light>();
                        il.transform.SetParent(z, false);
                        il.transform.localPosition = new Vector3(ex * (side - 0.8f), 4.25f, s);
                        il.type = LightType.Point; il.range = 11f; il.intensity = 2.2f;
                        il.color = new Color(1f, 0.55f, 0.18f); il.shadows = LightShadows.None;
                        tunnelLights.Add(il);
                    }
                    fix++;
                }
            }

            // ---------------- Hemzemin Geçit
            if (Route.Has(seed, EpisodeType.Crossing, out var crossQ))
            {
                // The crossing is a point feature, so the zone gets length 0 and the track is laid
                // across the road at the zone origin.
                var z = NewZone(Zone.Crossing, crossQ + 330f, 0);
                var rail = MatLib.Get(new Color(0.35f, 0.33f, 0.32f));
                var tie = MatLib.Get(new Color(0.16f, 0.11f, 0.08f));
                var asphaltWide = MatLib.Tex("ground", new Vector2(30f, 1f), new Color(0.45f, 0.43f, 0.42f));
                var post = MatLib.Get(new Color(0.85f, 0.85f, 0.85f));
                // Ray yatağı + travers
                MatLib.VisualMat(PrimitiveType.Cube, z, new Vector3(0, -0.71f, 0), new Vector3(140f, 0.1f, 4.4f), asphaltWide, "RayYatagi");
                // The track runs along x, across the road; the two rails sit at z ±0.75 on a
                // 140-unit bed.
                foreach (float rx in new float[] { -0.75f, 0.75f })
                    MatLib.VisualMat(PrimitiveType.Cube, z, new Vector3(0, -0.59f, rx), new Vector3(140f, 0.12f, 0.1f), rail, "Ray");
                // Ties from x -60 to 60 in steps of 1.25; 1.25 is exact in binary floating point,
                // so the loop reaches 60 and builds 97 ties.
                for (float x = -60; x <= 60; x += 1.25f)
                    MatLib.VisualMat(PrimitiveType.Cube, z, new Vector3(x, -0.65f, 0), new Vector3(0.28f, 0.06f, 2.5f), tie, "Travers");

                lampRedOn = MatLib.Get(new Color(1f, 0.08f, 0.05f), 4f);
                lampRedOff = MatLib.Get(new Color(0.18f, 0.03f, 0.02f), 0);
                // Array sizes match the nested loops below: 4 post assemblies, each with 2 lamps,
                // 1 light and 1 barrier arm.
                CrossingLamps = new Renderer[8];
                CrossingLights = new Light[4];
                CrossingArms = new Transform[4];
                {
                    // gate indexes lamps and lights; id indexes arms; both go 0..3 in the same
                    // order.
                    int gate = 0, id = 0;
                    foreach (float side in new float[] { -1, 1 })
                        foreach (float row in new float[] { -1, 1 })
                        {
                            // side picks the approach (z -3.4 or 3.4) and row picks the road edge
                            // (x ±6.1), so the four assemblies cover both edges on both sides of
                            // the track.
                            float x = row * (w + 1.1f), approach = side * 3.4f;
                            var assembly = new GameObject("GecitDiregi").transform;
                            assembly.SetParent(z, false);
                            assembly.localPosition = new Vector3(x, RoadY, approach);
                            // Assemblies on the +z side are turned 180°, so the parts placed at
                            // negative local z (lamps, crossbuck, panel) face away from the track
                            // on both sides.
                            assembly.localRotation = Quaternion.Euler(0, side < 0 ? 0 : 180, 0);
                            MatLib.SolidMat(PrimitiveType.Cylinder, assembly, new Vector3(0, 1.8f, 0), new Vector3(0.14f, 1.8f, 0.14f), post, "Direk");
                            // Two white bars rotated +40° and -40° about z form the crossbuck.
                            foreach (float twist in new float[] { 40f, -40f })
                                MatLib.Visual(PrimitiveType.Cube, assembly, new Vector3(0, 3.35f, -0.1f), new Vector3(1.25f, 0.2f, 0.04f), Color.white, 0.15f, "CarpiTabela").transform.localRotation = Quaternion.Euler(0, 0, twist);
                            MatLib.Visual(PrimitiveType.Cube, assembly, new Vector3(0, 2.55f, -0.08f), new Vector3(0.95f, 0.36f, 0.06f), new Color(0.05f, 0.05f, 0.05f), 0f, "LambaPano");
                            for (int l = 0; l < 2; l++)
                            {
                                var lampBody = MatLib.VisualMat(PrimitiveType.Sphere, assembly, new Vector3(l == 0 ? -0.28f : 0.28f, 2.55f, -0.14f), new Vector3(0.22f, 0.22f, 0.1f), lampRedOff, "KirmiziLamba");
                                // Lamp slots are gate * 2 + l, so assembly 0 fills slots 0 and 1
                                // and assembly 3 fills slots 6 and 7; every lamp starts with the
                                // off material.
                                CrossingLamps[gate * 2 + l] = lampBody.GetComponent<Renderer>();
                            }
                            var light = new GameObject("GecitIsigi").AddComponent<Light>();
                            light.transform.SetParent(assembly, false);
                            light.transform.localPosition = new Vector3(0, 2.55f, -0.6f);
                            // Intensity starts at 0, so the crossing lights are dark when built.
                            light.type = LightType.Point; light.range = 9f; light.intensity = 0f;
                            light.color = new Color(1f, 0.1f, 0.05f); light.shadows = LightShadows.None;
                            CrossingLights[gate] = light;
                            gate++;

                            var barrierPivot = new GameObject("BariyerPivot").transform;
                            barrierPivot.SetParent(z, false);
                            // The barrier pivot sits slightly inboard of the post (x ±5.75) and
                            // 2.7 units from the track, parented to the zone rather than to the
                            // rotated assembly.
                            barrierPivot.localPosition = new Vector3(row * (w + 0.75f), 0.25f, side * 2.7f);
                            // With w = 5 the arm is 5.4 long and each of the six sections is 0.9.
                            float armLen = w + 0.4f, secLen = armLen / 6f;
                            // Section centres are at -row * 0.9 * (sec + 0.5), so the arm extends
                            // from the pivot toward the road centre whichever edge it is on.
                            // Scaling each section by 1.01 overlaps neighbours slightly so no gaps
                            // appear. Even sections are red and odd ones white.
                            for (int sec = 0; sec < 6; sec++)
                                MatLib.Visual(PrimitiveType.Cube, barrierPivot, new Vector3(-row * (secLen * (sec + .5f)), 0, 0),
                                    new Vector3(secLen * 1.01f, 0.12f, 0.08f), sec % 2 == 0 ? new Color(.85f, .08f, .06f) : Color.white, .25f, "BariyerKolu");
                            MatLib.Visual(PrimitiveType.Cube, barrierPivot, new Vector3(0, -0.5f, 0), new Vector3(0.3f, 1f, 0.3f), new Color(0.2f, 0.2f, 0.22f), 0f, "BariyerKutusu");
                            // Storing the pivot, not the sections, lets the whole arm be turned by
                            // one transform.
                            CrossingArms[id++] = barrierPivot;
                        }
                }
                var bell = new GameObject("GecitCani");
                bell.transform.SetParent(z, false);
                bell.transform.localPosition = new Vector3(w + 1.1f, 2.25f, -3.4f);
                // The bell loops, is fully 3D with linear falloff from 4 to 140 units and no
                // Doppler, and starts at volume 0.
                CrossingBell = bell.AddComponent<AudioSource>();
                CrossingBell.clip = GameAssets.Clip("crossing_bell");
                CrossingBell.loop = true; CrossingBell.spatialBlend = 1f;
                CrossingBell.rolloffMode = AudioRolloffMode.Linear;
                CrossingBell.minDistance = 4f; CrossingBell.maxDistance = 140f;
                CrossingBell.dopplerLevel = 0f; CrossingBell.volume = 0f;
                Label(z, "GecitYazi", "DİKKAT\nTREN", new Vector3(w + 1.1f, 3.45f, -3.52f), 0.05f, new Color(0.9f, 0.2f, 0.1f));

                CrossingTrain = new GameObject("HayaletTren").transform;
                CrossingTrain.SetParent(z, false);
                // The train is built far off to the -x side of the crossing, at local x -400.
                CrossingTrain.localPosition = new Vector3(-400f, 0, 0);
                var trainSkin = MatLib.Tex("metal", new Vector2(4, 1), new Color(0.22f, 0.24f, 0.23f));
                var windowGlass = MatLib.Get(new Color(.7f, .68f, .45f), .8f);
                var face = MatLib.Cutout("face_scare", new Color(.85f, .85f, .8f), .25f, .5f);
                var windowSpots = new List<Transform>();
                // Twelve cars, each 14 long, are placed 15 apart toward -x, leaving 1-unit gaps.
                // Car 0, at the front, is the locomotive.
                for (int v = 0; v < 12; v++)
                {
                    float cx = -v * 15f;
                    var car = new GameObject(v == 0 ? "Lokomotif" : "Vagon").transform;
                    car.SetParent(CrossingTrain, false);
                    car.localPosition = new Vector3(cx, 0, 0);
                    // Every car except car 3 gets a solid body. Car 3 is built from separate walls
                    // so that it is hollow and has an opening.
                    if (v != 3)
                        MatLib.VisualMat(PrimitiveType.Cube, car, new Vector3(0, 1.55f, 0), new Vector3(14f, 3.3f, 3f), trainSkin, "Govde");
                    else
                    {
                        float frontZ = -1.2f;
                        MatLib.VisualMat(PrimitiveType.Cube, car, new Vector3(0, 1.55f, 1.45f), new Vector3(14f, 3.3f, 0.1f), trainSkin, "ArkaDuvar");
                        MatLib.VisualMat(PrimitiveType.Cube, car, new Vector3(0, 3.15f, 0), new Vector3(14f, 0.1f, 3f), trainSkin, "Tavan");
                        MatLib.VisualMat(PrimitiveType.Cube, car, new Vector3(0, -0.05f, 0), new Vector3(14f, 0.1f, 3f), trainSkin, "Taban");
                        foreach (float dx in new float[] { -7f, 7f })
                            MatLib.VisualMat(PrimitiveType.Cube, car, new Vector3(dx, 1.55f, 0), new Vector3(0.1f, 3.3f, 3f), trainSkin, "UcDuvar");
                        // The front wall is split around a gap: left = -1.2 - 0.65 + 7 = 5.15 and
                        // right = 7 - (-0.55) = 7.55 leave a 1.3-wide opening centred at x -1.2.
                        float left = frontZ - .65f - -7f, right = 7f - (frontZ + 0.65f);
                        MatLib.VisualMat(PrimitiveType.Cube, car, new Vector3(-7f + left * 0.5f, 1.55f, frontZ - 0.25f), new Vector3(left, 3.3f, 0.1f), trainSkin, "OnDuvar");
                        MatLib.VisualMat(PrimitiveType.Cube, car, new Vector3(7f - right * 0.5f, 1.55f, frontZ - 0.25f), new Vector3(right, 3.3f, 0.1f), trainSkin, "OnDuvar");
                        // Lower and upper pieces fill the opening below y 1.6 and above y 2.5,
                        // leaving a 0.9-high hole. It lines up with window d = 2, whose px is -5.6
                        // + 2 * 2.2 = -1.2.
                        MatLib.VisualMat(PrimitiveType.Cube, car, new Vector3(frontZ, 0.75f, frontZ - 0.25f), new Vector3(1.3f, 1.7f, 0.1f), trainSkin, "OnDuvarAlt");
                        MatLib.VisualMat(PrimitiveType.Cube, car, new Vector3(frontZ, 2.85f, frontZ - 0.25f), new Vector3(1.3f, 0.7f, 0.1f), trainSkin, "OnDuvarUst");
                    }
                    MatLib.Visual(PrimitiveType.Cube, car, new Vector3(0, -0.2f, 0), new Vector3(13f, 0.5f, 2.4f), new Color(0.04f, 0.04f, 0.04f), 0f, "Sasi");
                    // Wheel x positions are -5.6, -4.4, 4.4 and 5.6. The 90° x rotation turns each
                    // cylinder's axis across the track.
                    for (int t = 0; t < 4; t++)
                        MatLib.Visual(PrimitiveType.Cylinder, car, new Vector3((t < 2 ? -1f : 1f) * 5f + (t % 2 == 0 ? -0.6f : 0.6f), -0.3f, -1.3f),
                            new Vector3(0.85f, 0.1f, 0.85f), new Color(0.06f, 0.06f, 0.06f), 0f, "Teker").transform.localRotation = Quaternion.Euler(90, 0, 0);
                    if (v == 0)
                    {
                        MatLib.Visual(PrimitiveType.Cylinder, car, new Vector3(7.02f, 2.15f, 0), new Vector3(0.5f, 0.05f, 0.5f), new Color(1f, 0.95f, 0.8f), 5f, "TrenFari").transform.localRotation = Quaternion.Euler(0, 0, 90);
                        var headLight = new GameObject("TrenFarIsigi").AddComponent<Light>();
                        headLight.transform.SetParent(car, false);
                        headLight.transform.localPosition = new Vector3(7.4f, 2.15f, 0);
                        // Yawing 90° points the spotlight along +x, the direction the locomotive
                        // faces.
                        headLight.transform.localRotation = Quaternion.Euler(0, 90, 0);
                        headLight.type = LightType.Spot; headLight.spotAngle = 55; headLight.range = 45; headLight.intensity = 6f;
                        headLight.color = new Color(1f, 0.95f, 0.85f); headLight.shadows = LightShadows.None;
                    }
                    else
                    {
                        for (int d = 0; d < 6; d++)
                        {
                            // Six windows per car at px -5.6, -3.4 … 5.4.
                            float px = -5.6f + d * 2.2f;
                            uint seatHash = Hash((uint)(v * 31 + d * 7 + seed));
                            // The only operator pane is car 3, window 2, which is the one behind
                            // the hollow car's front opening.
                            bool operatorPane = v == 3 && d == 2;
                            // Glass sits at z -1.52, just outside the body face at -1.5, and faces
                            // at -1.535 sit outside the glass, so each layer is in front of the
                            // one it covers.
                            MatLib.Quad(car, new Vector3(px, 2f, -1.52f), new Vector2(1.3f, 0.9f), operatorPane ? MatLib.Glass() : windowGlass,
                                0f, "TrenPenceresi");
                            // A face is placed when seatHash % 10 is 0 to 5. (seatHash >> 4) % 3 -
                            // 1 yields -1, 0 or 1, which shifts the face by -0.15, 0 or 0.15 in x.
                            if (!operatorPane && ((seatHash % 10) < 6))
                                MatLib.Quad(car, new Vector3(px + ((seatHash >> 4) % 3 - 1f) * 0.15f, 1.95f, -1.535f), new Vector2(0.62f, 0.8f), face, 0, "Yuz");
                            if (operatorPane)
                            {
                                // The anchor sits inside the hollow car behind the operator pane
                                // and is turned 180° toward it. It is collected into
                                // TrainWindowSpots.
                                var hook = new GameObject("PencereYeri").transform;
                                hook.SetParent(car, false);
                                hook.localPosition = new Vector3(px, 0.45f, -0.9f);
                                hook.localRotation = Quaternion.Euler(0, 180, 0);
                                windowSpots.Add(hook);
                            }
                        }
                        var carLight = new GameObject("VagonIsigi").AddComponent<Light>();
                        carLight.transform.SetParent(car, false);
                        carLight.transform.localPosition = new Vector3(0, 2.55f, -0.5f);
                        carLight.type = LightType.Point; carLight.range = 7f; carLight.intensity = 0.8f;
                        carLight.color = new Color(1f, 0.85f, 0.5f); carLight.shadows = LightShadows.None;
                    }
                }
                if (windowSpots.Count == 0)
                {
                    var fallback = new GameObject("PencereYeri").transform;
                    fallback.SetParent(CrossingTrain, false);
                    fallback.localPosition = new Vector3(-45f, 0.45f, -0.9f);
                    fallback.localRotation = Quaternion.Euler(0, 180, 0);
                    windowSpots.Add(fallback);
                }
                TrainWindowSpots = windowSpots.ToArray();
            }

            // ---------------- Döngü
            if (Route.Has(seed, EpisodeType.Loop, out var loopQ))
            {
                // The loop zone starts 170 units past the reported episode position and is 160
                // long. Positions below are relative to it: rule sign at -45, stop at 60 and exit
                // bridge at 138.
                var z = NewZone(Zone.Loop, loopQ + 170f, 160f);
                var steel = MatLib.Tex("metal", new Vector2(1, 4), new Color(.3f, 0.3f, 0.32f));
                MatLib.Visual(PrimitiveType.Cube, z, new Vector3(w + 2.4f, 1.85f, -45f), new Vector3(0.1f, 2.2f, 3.4f), new Color(.9f, 0.75f, 0.1f), 0.35f, "KuralTabelasi");
                MatLib.VisualMat(PrimitiveType.Cylinder, z, new Vector3(w + 2.5f, 0.05f, -45f), new Vector3(0.12f, 0.8f, 0.12f), steel);
                // The label is turned -90° so it faces the road from the sign on the right side.
                Label(z, "KuralYazisi", "DİKKAT\nANORMALLİK GÖRÜRSEN:\nSOL ŞERİT - GERİ DÖN\nGÖRMEZSEN:\nSAĞ ŞERİT - DEVAM ET", new Vector3(w + 2.33f, 1.85f, -45f), 0.035f, Color.black, -90f);

                var loopStop = new GameObject("DongüDuragi").transform;
                loopStop.SetParent(z, false);
                loopStop.localPosition = new Vector3(w + 1.8f, 0f, 60f);
                MatLib.VisualMat(PrimitiveType.Cube, loopStop, new Vector3(0, 1.85f, 0), new Vector3(2.2f, 0.12f, 5), MatLib.Tex("metal", Vector2.one, new Color(.24f, 0.44f, 0.8f)));
                MatLib.SolidMat(PrimitiveType.Cube, loopStop, new Vector3(1f, 0.65f, 0f), new Vector3(0.1f, 2.4f, 5f), steel, "DurakArka");
                MatLib.Visual(PrimitiveType.Cube, loopStop, new Vector3(.6f, 0, 0), new Vector3(.5f, .1f, 3f), new Color(.3f, .18f, .08f));
                MatLib.Visual(PrimitiveType.Cube, loopStop, new Vector3(-1.2f, 2.65f, 2.4f), new Vector3(1.4f, 0.9f, 0.1f), Color.white, .25f, "Tabela");
                Label(loopStop, "LoopStopLabel", "HAT 13\nDURAK", new Vector3(-1.2f, 2.65f, 2.33f), 0.08f, new Color(.1f, .2f, .5f));
                var loopLight = new GameObject("DurakIsigi").AddComponent<Light>();
                loopLight.transform.SetParent(loopStop, false);
                loopLight.transform.localPosition = new Vector3(0, 1.55f, 0);
                loopLight.type = LightType.Point; loopLight.range = 8; loopLight.intensity = 2f;
                loopLight.color = new Color(0.6f, 0.8f, 1f);
                var seated = new GameObject("BanktakiAdam").transform;
                seated.SetParent(loopStop, false);
                seated.localPosition = new Vector3(0.55f, -0.7f, -0.6f);
                seated.localRotation = Quaternion.Euler(0f, -90f, 0f);
                // A seated passenger is spawned only when CharacterLibrary.Available is true. The
                // animation call is guarded because man stays null otherwise.
                var man = CharacterLibrary.Available ? CharacterRig.Spawn(CharacterLibrary.Passenger(5), seated, 1.75f) : null;
                if (man != null) man.Anim.Play("sit_wait", 0f, 1f, 0.2f);

                float bridgeZ = 138f;
                // Bridge legs at x ±5.9 carry a beam 12.2 wide at height 5.35, with a red sign on
                // the left half of the road and a green sign on the right.
                foreach (float ex in new float[] { -1, 1 })
                    MatLib.SolidMat(PrimitiveType.Cube, z, new Vector3(ex * (w + 0.9f), 2.25f, bridgeZ), new Vector3(0.35f, 6f, 0.35f), steel, "KopruAyak");
                MatLib.VisualMat(PrimitiveType.Cube, z, new Vector3(0, 5.35f, bridgeZ), new Vector3(w * 2 + 2.2f, 0.4f, 0.4f), steel, "KopruKiris");
                MatLib.Visual(PrimitiveType.Cube, z, new Vector3(-2.5f, 4.45f, bridgeZ), new Vector3(4.2f, 1.3f, 0.12f), new Color(.65f, .05f, .04f), 0.5f, "GeriTabela");
                MatLib.Visual(PrimitiveType.Cube, z, new Vector3(2.5f, 4.45f, bridgeZ), new Vector3(4.2f, 1.3f, 0.12f), new Color(.05f, .4f, .12f), 0.5f, "DevamTabela");
                Label(z, "GeriYazi", "<< GERİ DÖN", new Vector3(-2.5f, 4.45f, bridgeZ - 0.08f), 0.1f, Color.white);
                Label(z, "DevamYazi", "DEVAM ET >>", new Vector3(2.5f, 4.45f, bridgeZ - 0.08f), 0.1f, Color.white);
                Label(z, "LoopCounter", "ÇIKIŞ", new Vector3(0f, 5.85f, bridgeZ - 0.25f), 0.07f, new Color(1f, 0.85f, 0.3f));
                // The divider line is centred 30 units before the bridge and is 60 long, so it
                // runs from z 78 up to the bridge at 138.
                MatLib.Visual(PrimitiveType.Cube, z, new Vector3(0, RoadY + 0.06f, bridgeZ - 30f), new Vector3(0.25f, 0.02f, 60f), new Color(.95f, .9f, .7f), .25f, "AyiriciCizgi");
            }

            // ---------------- Depo
            {
                // This block has no Route.Has check, so the depot is built for every seed.
                float gx = Route.GateDistance;
                var z = NewZone(Zone.Depot, gx, 60);
                var red = MatLib.Tex("metal", new Vector2(4f, 1), new Color(.4f, .12f, .1f));
                var steel = MatLib.Tex("metal", new Vector2(1f, 3), new Color(.25f, .25f, .27f));
                var dark = MatLib.Get(new Color(.08f, .08f, .09f));
                foreach (float ex in new float[] { -1, 1 })
                {
                    MatLib.SolidMat(PrimitiveType.Cube, z, new Vector3(ex * (w + 0.9f), 1.85f, 0), new Vector3(0.9f, 5.2f, 0.9f), steel, "KapiAyagi");
                    // Fences run 60 units back from the gate (z -60 to 0) at x ±8.5. Corner pieces
                    // 2.6 wide at ±7.2 span 5.9 to 8.5 and join the fences to the gate posts.
                    MatLib.SolidMat(PrimitiveType.Cube, z, new Vector3(ex * (w + 3.5f), RoadY + 3.2f * 0.5f, -30f), new Vector3(0.12f, 3.2f, 60), dark, "Cit");
                    MatLib.SolidMat(PrimitiveType.Cube, z, new Vector3(ex * (w + 2.2f), RoadY + 3.2f * 0.5f, 0), new Vector3(2.6f, 3.2f, 0.12f), dark, "CitKose");
                }
                // The panel and its bars are children of gatePanel, so moving that one transform
                // moves the whole gate.
                gatePanel = new GameObject("DepoKapisi").transform;
                gatePanel.SetParent(z, false);
                gatePanel.localPosition = new Vector3(0, RoadY + 1.7f, 0);
                // Panel width 2w + 0.9 = 10.9 spans ±5.45, which meets the inner faces of the
                // 0.9-wide posts centred at ±5.9.
                MatLib.SolidMat(PrimitiveType.Cube, gatePanel, Vector3.zero, new Vector3(w * 2 + 0.9f, 3.4f, 0.2f), red, "KapiPanel");
                // Nine bars from b = -4 to 4, 1.1 apart (x -4.4 … 4.4), sit on the panel's -z
                // face.
                for (int b = -4; b <= 4; b++)
                    MatLib.Visual(PrimitiveType.Cube, gatePanel, new Vector3(b * 1.1f, 0, -0.12f), new Vector3(0.08f, 3.3f, 0.06f), new Color(.1f, .1f, .1f), 0f, "KapiCubugu");
                MatLib.Visual(PrimitiveType.Cube, z, new Vector3(0, 4.85f, 0), new Vector3(w * 2 + 2.6f, 1.2f, 0.3f), new Color(.12f, .12f, .13f), 0f, "DepoTabela");
                Label(z, "DepoYazi", "HAT 13 — DEPO", new Vector3(0, 4.85f, -0.2f), 0.1f, new Color(.85f, .1f, .06f));
                // The switch box is placed at EpFinale.SwitchRoad. Its lever is parented to the
                // box, and a post is placed 0.85 below the same point.
                var sw = MatLib.Visual(PrimitiveType.Cube, z, EpFinale.SwitchRoad, new Vector3(0.45f, 0.65f, 0.3f), new Color(.75f, .6f, .05f), .3f, "SalterKutusu");
                MatLib.Visual(PrimitiveType.Cube, sw.transform, new Vector3(0, 0.2f, -0.6f), new Vector3(0.2f, 0.6f, 0.4f), new Color(.1f, .1f, .1f), 0f, "SalterKolu");
                MatLib.VisualMat(PrimitiveType.Cylinder, z, EpFinale.SwitchRoad + new Vector3(0, -0.85f, 0), new Vector3(0.1f, 0.6f, 0.1f), steel);
                // Two red point lights sit above the gate posts at x ±5.9, slightly in front of
                // the gate, and are kept in gateLights.
                gateLights = new Light[2];
                for (int l = 0; l < 2; l++)
                {
                    var il = new GameObject("KapiIsigi").AddComponent<Light>();
                    il.transform.SetParent(z, false);
                    il.transform.localPosition = new Vector3((l == 0 ? -1f : 1f) * (w + 0.9f), 4.85f, -0.8f);
                    il.type = LightType.Point; il.range = 12f; il.intensity = 2.5f;
                    il.color = new Color(1f, 0.1f, 0.05f); il.shadows = LightShadows.None;
                    gateLights[l] = il;
                }
                // The depot building sits 40 units past the gate, behind it relative to the fenced
                // approach.
                MatLib.SolidMat(PrimitiveType.Cube, z, new Vector3(0, 3.25f, 40), new Vector3(22f, 8f, 14f),
                    MatLib.Tex("facade_concrete", new Vector2(4, 2), new Color(.3f, .3f, .32f)), "DepoBinasi");
            }
        }
    }
}
