/*
 * Builds the roadside scenery for three map regions: industrial, coast and village. Each Fill call
 * pairs a Scatter setting with a factory lambda that builds one object hierarchy under a new
 * GameObject and returns its Transform. The setting gives the map mask, road side, spacing, offset
 * range, chance, salt and height. Optional onPlace callbacks get the placed transform, an integer
 * h and a distance rel, and read bits of h to vary color, count or rotation per placement. Some
 * built objects are kept in the fields sea, seaGlint, lighthouseBeams, boats and scarecrowHeads.
 * InLoopZone and NearStop answer distance checks against the zone tables and the bus stop list.
 */
using UnityEngine;

namespace SonDurak
{
    public partial class RoadView : MonoBehaviour
    {
        private void BuildIndustry()
        {
            // A 64×64 RGBA pixel grid for the fence texture: opaque where there is wire, alpha 0
            // elsewhere, so the cutout material below drops the holes.
            const int size = 64;
            var c32 = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // d1 and d2 find the two diagonal line families: a pixel lies on a wire when
                    // x+y or x−y is a multiple of 16. Adding size keeps x−y non-negative before
                    // the modulo. Example: x=3, y=13 gives d1=0; x=20, y=4 gives d2=(16+64)%16=0.
                    int d1 = (x + y) % 16, d2 = (x - y + size) % 16;
                    // Rows 0–1 and 62–63 are solid, forming the top and bottom rails; because 64
                    // is a multiple of 16 the diagonals meet up across tile edges under Repeat
                    // wrap.
                    bool fence = d1 == 0 || d2 == 0 || y < 2 || y > size - 3;
                    c32[y * size + x] = fence ? new Color32(200, 200, 205, 255) : new Color32(0, 0, 0, 0);
                }
            // Point filtering keeps the one-pixel wires hard-edged, and Repeat wrap is needed
            // because the scale set below tiles the texture more than once.
            var fenceTex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat, name = "TelOrgu" };
            fenceTex.SetPixels32(c32);
            // SetPixels32 only changes the CPU copy; Apply uploads it, and without it the material
            // would not show the generated pattern.
            fenceTex.Apply();
            // new Material copies the material returned by MatLib.Cutout, so the texture and
            // tiling set below apply to this copy only.
            var fenceMat = new Material(MatLib.Cutout("__telorgu__", new Color(0.55f, 0.56f, 0.58f), 0, 0.30f));
            fenceMat.SetTexture("_BaseMap", fenceTex);
            // Tiling of 4 by 1.6 on the 6 by 2.5 quads makes each tile about 1.5 m wide and 1.56 m
            // tall.
            fenceMat.SetTextureScale("_BaseMap", new Vector2(4f, 1.6f));
            var postMat = MatLib.Tex("metal", new Vector2(1, 3), new Color(0.35f, 0.35f, 0.37f), 0f);

            // T-tel perdesi
            Fill(new Scatter {
                mapMask = MaskIndustry, side = 0, gap = 6f, offMin = 1.5f, offMax = 1.5f,
                chance = 0.93f, alongRoad = true, salt = 0x8181, y = -0.7f
            }, i => {
                // One fence segment is 6 m long along local z, the same as the gap of 6 given to
                // this Scatter.
                var g = new GameObject("TelCit").transform;
                // Two quads yawed 90° and 270° show the mesh from both sides of the road, since a
                // Unity quad renders only its front face by default.
                for (int k = 0; k < 2; k++)
                    MatLib.Quad(g, new Vector3(0, 1.25f, 0), new Vector2(6f, 2.5f), fenceMat, 90f + k * 180f, "Orgu")
                        .GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // A single post sits at z −3, one end of the 6 m span.
                MatLib.SolidMat(PrimitiveType.Cube, g, new Vector3(0, 1.3f, -3f),
                    new Vector3(0.08f, 2.6f, 0.08f), postMat, "Direk");
                MatLib.VisualMat(PrimitiveType.Cube, g, new Vector3(0, 2.55f, 0f), new Vector3(0.05f, 0.05f, 6f), postMat, "UstBoru");
                // The invisible blocker covers the whole 6 m segment to a height of 2.4.
                MatLib.Blocker(g, new Vector3(0, 1.2f, 0), new Vector3(0.1f, 2.4f, 6f), "CitBlok");
                return g;
            });

            // Konteyner istifi — hepsi 2.4×2.6×6.1, üstüste sıfır boşlukla
            var contColors = new Color[] {
                new Color(0.55f, 0.18f, 0.12f), new Color(0.12f, 0.25f, 0.45f),
                new Color(0.16f, 0.35f, 0.20f), new Color(0.45f, 0.45f, 0.42f), new Color(0.60f, 0.45f, 0.12f) };
            var contM = new Material[contColors.Length];
            for (int i = 0; i < contColors.Length; i++)
                contM[i] = MatLib.Tex("metal", new Vector2(6, 1), contColors[i], 0f);
            Fill(new Scatter {
                mapMask = MaskIndustry, side = 0, gap = 8.5f, offMin = 4.5f, offMax = 12f, jitterZ = 2f,
                chance = 0.72f, yawRange = 0f, salt = 0x9191, y = -0.7f,
                onPlace = (t, h, rel) => {
                    // h % 3 picks how many boxes stay active: h=7 gives 1+1=2, so only Kutu0 and
                    // Kutu1 show.
                    int n = 1 + (int)(h % 3);   // 1-3 kutu
                    // Relies on the children being the three boxes in the order the factory
                    // created them.
                    for (int k = 0; k < t.childCount; k++)
                    {
                        var ch = t.GetChild(k); ch.gameObject.SetActive(k < n);
                        var r = ch.GetComponent<Renderer>();
                        // Each box takes its own slice of h, three bits apart starting at bit 4,
                        // reduced modulo the 5 colors. Example h=80: k=0 reads 80>>4=5, and 5%5=0
                        // gives the first color; k=1 reads 80>>7=0, also the first color.
                        if (r) r.sharedMaterial = contM[(int)((h >> (k * 3 + 4)) % (uint)contM.Length)];
                    }
                    // Bit 6 (value 64) of h turns the whole stack a quarter turn or leaves it at
                    // 0°.
                    t.localRotation = Quaternion.Euler(0, (h & 64) != 0 ? 90f : 0f, 0);
                }
            }, i => {
                var c = new GameObject("Konteyner").transform;
                // Boxes 2.6 m tall centered at 1.3, 3.9 and 6.5 sit exactly on one another. The
                // small x shift on box 1 and z shift on box 2 make the stack look uneven. The
                // contM[k] given here is replaced in onPlace.
                for (int k = 0; k < 3; k++)
                    MatLib.SolidMat(PrimitiveType.Cube, c,
                        new Vector3(k == 1 ? 0.15f : 0f, 1.3f + k * 2.6f, k == 2 ? -0.3f : 0f),
                        new Vector3(2.4f, 2.6f, 6.1f), contM[k], "Kutu" + k);
                return c;
            });

            // Su kulesi
            var tankM = MatLib.Tex("metal", new Vector2(4, 2), new Color(0.5f, 0.5f, 0.48f), 0f);
            Fill(new Scatter {
                mapMask = MaskIndustry, side = 0, gap = 42f, offMin = 17f, offMax = 26f, jitterZ = 12f,
                chance = 0.65f, salt = 0xA1A1, y = RoadY, ahead = 150f
            }, i => {
                var c = new GameObject("Tank").transform;
                // The cylinder primitive is 2 units tall, so a y scale of 4.5 makes a 9 m tank
                // from the ground up. The x/z scale of 10 gives a 5 m radius, which the ladder at
                // x 4.6 hugs and the warning light at 9.2 sits just above.
                MatLib.SolidMat(PrimitiveType.Cylinder, c, new Vector3(0, 4.5f, 0), new Vector3(10f, 4.5f, 10f), tankM, "TankGovde");
                MatLib.Visual(PrimitiveType.Cube, c, new Vector3(4.6f, 4.5f, 2.4f), new Vector3(0.3f, 9f, 0.5f), new Color(0.25f, 0.24f, 0.22f), 0f, "Merdiven");
                MatLib.Visual(PrimitiveType.Sphere, c, new Vector3(0, 9.2f, 0), Vector3.one * 0.4f, new Color(1, 0.08f, 0.04f), 4f, "UyariIsigi");
                return c;
            });

            // Boru hattı köprüsü
            var pipeM = MatLib.Tex("metal", new Vector2(10, 1), new Color(0.45f, 0.38f, 0.3f), 0f);
            Fill(new Scatter {
                mapMask = MaskIndustry, side = 1, gap = 75f,
                chance = 0.75f, centered = true, alongRoad = true, salt = 0xB1B1, y = RoadY, ahead = 170f
            }, i => {
                var c = new GameObject("BoruKoprusu").transform;
                // The legs stand at ±(w+2.2) = ±7.2 m. Each pipe is a cylinder rotated 90° about z
                // so its long axis runs along x. Its length, 2×(w+3) = 16 m, reaches past both
                // legs.
                float w = 5f;
                foreach (float s in new[] { -1f, 1f })
                    MatLib.SolidMat(PrimitiveType.Cube, c, new Vector3(s * (w + 2.2f), 3.6f, 0f),
                        new Vector3(0.5f, 7.2f, 0.5f), pipeM, "Ayak");
                // The pipes climb from 6.4 m to 7.5 m, around the 7.2 m leg tops, and their
                // diameter shrinks by 0.08 each: 0.45, 0.37, 0.29.
                for (int k = 0; k < 3; k++)       // 3 paralel boru
                    MatLib.VisualMat(PrimitiveType.Cylinder, c, new Vector3(0, 6.4f + k * 0.55f, -0.6f + k * 0.6f),
                        new Vector3(0.45f - k * 0.08f, w + 3f, 0.45f - k * 0.08f), pipeM, "Boru").transform.localRotation =
                        Quaternion.Euler(0, 0, 90f);
                return c;
            });

            // Reflektör kulesi
            var mastM = MatLib.Tex("metal", new Vector2(1, 6), new Color(0.3f, 0.3f, 0.32f), 0f);
            Fill(new Scatter {
                mapMask = MaskIndustry, side = 0, gap = 36f, offMin = 3.2f, offMax = 3.6f, jitterZ = 6f,
                chance = 0.85f, yawRange = 0f, salt = 0xC1C1, y = RoadY, ahead = 120f,
                onPlace = (t, h, rel) => {
                    // Passing true also finds a Light on an inactive child.
                    var l = t.GetComponentInChildren<Light>(true);
                    if (l)
                        l.enabled = !IsDark(SmoothDistance + rel) && (h % 7 != 0);
                }
            }, i => {
                var c = new GameObject("Projektor").transform;
                // The mast is 14 m tall (cylinder height 2 × 7). The three lamp boxes sit on top
                // at 14.2 m, and the point light hangs just below at 13.5 m.
                MatLib.SolidMat(PrimitiveType.Cylinder, c, new Vector3(0, 7f, 0), new Vector3(0.3f, 7f, 0.3f), mastM, "Direk");
                for (int k = 0; k < 3; k++)
                    MatLib.Visual(PrimitiveType.Cube, c, new Vector3(-0.6f + k * 0.6f, 14.2f, 0),
                        new Vector3(0.5f, 0.3f, 0.4f), new Color(1, 0.55f, 0.2f), 3f, "Lamba");
                var lg = new GameObject("ProjektorIsigi");
                lg.transform.SetParent(c, false);
                lg.transform.localPosition = new Vector3(0, 13.5f, 0);
                var l = lg.AddComponent<Light>();
                l.type = LightType.Point; l.range = 24f; l.intensity = 2.2f; l.color = new Color(1, 0.55f, 0.2f);
                l.shadows = LightShadows.None;
                return c;
            });
        }
        private void BuildCoast(float rw)
        {
            var seaM = MatLib.Unique(new Color(0.02f, 0.04f, 0.06f), 0);
            // The HasProperty checks skip these settings on shaders that lack the property.
            if (seaM.HasProperty("_Smoothness")) seaM.SetFloat("_Smoothness", 0.96f);   // ayna gibi
            if (seaM.HasProperty("_SpecularHighlights")) seaM.SetFloat("_SpecularHighlights", 1f);
            // A flat 500×600 slab kept in the sea field and left inactive here, as is the glint
            // group below.
            sea = MatLib.VisualMat(PrimitiveType.Cube, world, Vector3.zero,
                                   new Vector3(500, 0.1f, 600), seaM, "Deniz").transform;
            sea.gameObject.SetActive(false);
            seaGlint = new GameObject("AyYansimasi").transform;
            seaGlint.SetParent(world, false);
            var glintM = MatLib.Get(new Color(0.75f, 0.80f, 0.90f), 1.2f);
            // 14 glint strips spaced 7 m apart along z. i%3 sets x to −1.5, 0 or 1.5, and i%4
            // narrows the width by 0.6 per step. Example i=5: x=(2−1)×1.5=1.5, z=35, width
            // 4−1×0.6=3.4.
            for (int i = 0; i < 14; i++)
                MatLib.VisualMat(PrimitiveType.Cube, seaGlint,
                    new Vector3(((i % 3) - 1) * 1.5f, 0.0f, i * 7f),
                    new Vector3(4f - i % 4 * 0.6f, 0.02f, 0.35f), glintM);
            seaGlint.gameObject.SetActive(false);

            // Korkuluk bariyeri — denize bakan kenar
            var railM = MatLib.Tex("metal", new Vector2(4, 1), new Color(0.6f, 0.6f, 0.62f), 0f);
            // side −1 is the sea-facing edge. Each 4.05 m rail is slightly longer than the 4 m
            // gap, and the post at z −2 marks one end.
            Fill(new Scatter {
                mapMask = MaskCoast, side = -1, gap = 4f,
                offMin = 1.3f, offMax = 1.3f, alongRoad = true, salt = 0xD1D1, y = RoadY
            }, i => {
                var c = new GameObject("Bariyer").transform;
                MatLib.SolidMat(PrimitiveType.Cube, c, new Vector3(0, 0.45f, -2f), new Vector3(0.12f, 0.9f, 0.12f), railM, "Dikme");
                MatLib.VisualMat(PrimitiveType.Cube, c, new Vector3(0, 0.75f, 0), new Vector3(0.06f, 0.32f, 4.05f), railM, "Ray");
                MatLib.Blocker(c, new Vector3(0, 0.6f, 0), new Vector3(0.15f, 1.2f, 4f), "BariyerBlok");
                return c;
            });

            // Kıyı kayaları
            var rockM = MatLib.Tex("facade_concrete", new Vector2(1, 1), new Color(0.32f, 0.31f, 0.3f), 0f);
            // y of −1.3 sinks the rocks partly below road height, and sMin/sMax widen their size
            // range.
            Fill(new Scatter {
                mapMask = MaskCoast, side = -1, gap = 5f, offMin = 2.5f, offMax = 6f, jitterZ = 2f,
                sMin = 0.8f, sMax = 1.8f, salt = 0xE1E1, y = -1.3f
            }, i => {
                var c = new GameObject("Kaya").transform;
                MatLib.VisualMat(PrimitiveType.Cube, c, Vector3.zero, new Vector3(2.4f, 1.6f, 2f), rockM).transform.localRotation = Quaternion.Euler(18, 30, 12);
                MatLib.VisualMat(PrimitiveType.Cube, c, new Vector3(-1.2f, -0.6f, 0.8f), new Vector3(1.6f, 1.2f, 1.5f), rockM).transform.localRotation = Quaternion.Euler(-10, 50, 25);
                return c;
            });

            // Yamaç — iç tarafta
            Fill(new Scatter {
                mapMask = MaskCoast, side = 1, gap = 6.5f, offMin = 3.5f, offMax = 9f,
                jitterZ = 3f, sMin = 1.2f, sMax = 2.6f, salt = 0xF1F1, y = RoadY
            }, i => {
                var c = new GameObject("Yamac").transform;
                MatLib.SolidMat(PrimitiveType.Cube, c, new Vector3(0, 2, 0), new Vector3(3, 4.5f, 3.2f), rockM, "Kaya").transform.localRotation = Quaternion.Euler(6, 20, -8);
                MatLib.VisualMat(PrimitiveType.Cube, c, new Vector3(1.4f, 4.6f, 0.5f), new Vector3(2.4f, 3, 2.6f), rockM).transform.localRotation = Quaternion.Euler(-12, 40, 10f);
                return c;
            });

            // Deniz feneri + tekneler
            var white = MatLib.Get(new Color(0.85f, 0.85f, 0.82f), 0f);
            var red = MatLib.Get(new Color(0.55f, 0.06f, 0.05f), 0f);
            Fill(new Scatter {
                mapMask = MaskCoast, side = -1, gap = 420f, offMin = 55f, offMax = 70f,
                chance = 1f, yawRange = 0f, salt = 0x1F1F, y = -1.05f, ahead = 600f, behind = 200f
            }, i => {
                var c = new GameObject("DenizFeneri").transform;
                // Six sections, each 3.2 m tall (scale 1.6 × 2), are stacked from 0 to 19.2 m and
                // alternate white and red. Their width drops 0.2 per step, from 3.2 to 2.2, and
                // the lamp sphere caps the tower at 20.2 m.
                for (int k = 0; k < 6; k++)   // silindirik gövde dereceli küçülür
                    MatLib.VisualMat(PrimitiveType.Cylinder, c, new Vector3(0, 1.6f + k * 3.2f, 0),
                        new Vector3(3.2f - k * 0.2f, 1.6f, 3.2f - k * 0.2f), (k % 2 == 0) ? white : red);
                MatLib.Visual(PrimitiveType.Sphere, c, new Vector3(0, 20.2f, 0), Vector3.one * 1.6f,
                              new Color(1, 0.95f, 0.7f), 5f, "Lamba");
                // The beam cube and the spot light share this pivot at lamp height. The cube,
                // offset 30 along z with a length of 60, reaches from the pivot out to 60 m, along
                // the spot light's forward axis. Turning the pivot sweeps both together.
                var pivot = new GameObject("DonenIsik").transform;
                pivot.SetParent(c, false);
                pivot.localPosition = new Vector3(0, 20.2f, 0);
                MatLib.Visual(PrimitiveType.Cube, pivot, new Vector3(0, 0, 30f), new Vector3(1.2f, 1.2f, 60f),
                              new Color(1, 0.95f, 0.7f), 0.35f, "Huzme").GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                var l = pivot.gameObject.AddComponent<Light>();
                l.type = LightType.Spot; l.spotAngle = 14f; l.range = 140f; l.intensity = 6f;
                l.color = new Color(1, 0.95f, 0.75f); l.shadows = LightShadows.None;
                // The pivot is stored in lighthouseBeams so other code can reach it after
                // placement.
                lighthouseBeams.Add(pivot);
                return c;
            });
            var hullM = MatLib.Get(new Color(0.12f, 0.1f, 0.09f), 0);
            Fill(new Scatter {
                mapMask = MaskCoast, side = -1, gap = 70f,
                offMin = 35f, offMax = 120f, jitterZ = 40f,
                chance = 0.6f, salt = 0x2F2F, y = -1.05f, ahead = 200f, behind = 60f
            }, i => {
                var c = new GameObject("Tekne").transform;
                // gövde + siluet + uyarı işığı
                MatLib.VisualMat(PrimitiveType.Cube, c, new Vector3(0, 0.3f, 0), new Vector3(2.2f, 0.8f, 6f), hullM);
                MatLib.VisualMat(PrimitiveType.Cube, c, new Vector3(0, 1.1f, -0.8f), new Vector3(1.6f, 1f, 2f), hullM);
                MatLib.Visual(PrimitiveType.Sphere, c, new Vector3(0, 2.2f, -0.8f), Vector3.one * 0.35f,
                              new Color(1, 0.75f, 0.4f), 5f, "TekneIsigi");
                // Each boat is added to boats when the factory runs.
                boats.Add(c);
                return c;
            });
        }
        private void BuildVillage()
        {
            // Tahta çit
            var woodM = MatLib.Tex("metal", new Vector2(1, 2), new Color(0.30f, 0.22f, 0.14f), 0f);
            Fill(new Scatter {
                mapMask = MaskVillage, side = 0, gap = 5f, offMin = 2.6f, offMax = 2.6f,
                chance = 0.8f, alongRoad = true, salt = 0x3F3F, y = RoadY
            }, i => {
                var c = new GameObject("TahtaCit").transform;
                // Rails are 5 m long to match the gap of 5, and the post at z −2.5 is at one end.
                MatLib.SolidMat(PrimitiveType.Cube, c, new Vector3(0, 0.6f, -2.5f), new Vector3(0.14f, 1.2f, 0.14f), woodM, "Kazik");
                MatLib.VisualMat(PrimitiveType.Cube, c, new Vector3(0, 0.95f, 0), new Vector3(0.06f, 0.12f, 5f), woodM);
                // The lower rail is tilted 4° about x so the two rails are not parallel.
                MatLib.VisualMat(PrimitiveType.Cube, c, new Vector3(0, 0.5f, 0), new Vector3(0.06f, 0.12f, 5f), woodM).transform.localRotation = Quaternion.Euler(4, 0, 0);
                return c;
            });

            // Tarla — düz kaplama
            var soil = MatLib.Tex("seat_fabric", new Vector2(8, 1), new Color(0.32f, 0.24f, 0.14f), 0f);
            var crop = MatLib.Tex("seat_fabric", new Vector2(10, 1), new Color(0.32f, 0.36f, 0.16f), 0f);
            Fill(new Scatter {
                mapMask = MaskVillage, side = 0, gap = 24f, offMin = 13f, offMax = 16f,
                yawRange = 0f, salt = 0x4F4F, y = -0.69f, ahead = 150f,
                onPlace = (t, h, rel) => {
                    // Bit 3 of h chooses crop or soil; the factory assigns soil, and this callback
                    // overrides it per placement.
                    var r = t.GetComponentInChildren<Renderer>();
                    if (r) r.sharedMaterial = (h & 8) != 0 ? crop : soil;
                }
            }, i => {
                var t = new GameObject("Tarla").transform;
                // A 23.5 m long field with a gap of 24 leaves about half a meter between
                // neighbours.
                MatLib.VisualMat(PrimitiveType.Cube, t, Vector3.zero,
                    new Vector3(20f, 0.05f, 23.5f), soil);   // düz dikdörtgen
                return t;
            });

            // Korkuluk
            var sack = MatLib.Get(new Color(0.55f, 0.48f, 0.33f), 0f);
            var coat = MatLib.Get(new Color(0.12f, 0.1f, 0.1f), 0f);
            Fill(new Scatter {
                mapMask = MaskVillage, side = 0, gap = 48f, offMin = 6f, offMax = 16f,
                jitterZ = 25f, chance = 0.7f, salt = 0x5F5F, y = RoadY,
                onPlace = (t, h, rel) => {
                    // Looks the head up by the name "Kafa" given in the factory and returns
                    // quietly if it is missing.
                    var head = t.Find("Kafa");
                    if (!head) return;
                    // -t.position with y zeroed points from the scarecrow toward the world origin
                    // on the ground plane.
                    var dir = -t.position;
                    dir.y = 0;
                    // The head turns toward the origin only while rel lies between −20 and 35;
                    // otherwise it eases back to the body's rotation.
                    bool near = rel < 35f && rel > -20f;
                    // The sqrMagnitude test keeps LookRotation from getting a near-zero direction.
                    var want = near && dir.sqrMagnitude > 0.01f
                        ? Quaternion.LookRotation(dir) : t.rotation;
                    // The Slerp factor scales with Time.deltaTime, so each call moves the head
                    // only part of the way. At 60 fps while near, that is 1.6/60 ≈ 0.027 of the
                    // remaining angle.
                    head.rotation = Quaternion.Slerp(head.rotation, want, Time.deltaTime * (near ? 1.6f : 0.5f));
                }
            }, i => {
                var c = new GameObject("Korkuluk").transform;
                MatLib.SolidMat(PrimitiveType.Cube, c, new Vector3(0, 1.1f, 0), new Vector3(0.1f, 2.2f, 0.1f), woodM, "Kazik");
                MatLib.VisualMat(PrimitiveType.Cube, c, new Vector3(0, 1.6f, 0), new Vector3(1.6f, 0.08f, 0.08f), woodM);
                MatLib.VisualMat(PrimitiveType.Cube, c, new Vector3(0, 1.35f, 0), new Vector3(0.6f, 0.75f, 0.28f), coat);
                var head = new GameObject("Kafa").transform;
                head.SetParent(c, false);
                head.localPosition = new Vector3(0, 2.05f, 0);
                MatLib.VisualMat(PrimitiveType.Sphere, head, Vector3.zero, new Vector3(0.38f, 0.42f, 0.36f), sack);
                MatLib.Visual(PrimitiveType.Cylinder, head, new Vector3(0, 0.22f, 0), new Vector3(0.6f, 0.02f, 0.6f), new Color(0.15f, 0.12f, 0.08f), 0f);   // şapka
                MatLib.Visual(PrimitiveType.Cylinder, head, new Vector3(0, 0.32f, 0), new Vector3(0.3f, 0.12f, 0.3f), new Color(0.15f, 0.12f, 0.08f), 0f);
                foreach (float s in new[] { -0.07f, 0.07f })
                    MatLib.Visual(PrimitiveType.Sphere, head, new Vector3(s, 0.03f, 0.17f), Vector3.one * 0.05f,
                                  new Color(0.02f, 0.02f, 0.02f), 0f);   // gözler
                // The head is stored in scarecrowHeads when the factory builds it.
                scarecrowHeads.Add(head);
                return c;
            });

            // Çiftlik evi — yolun 20-34m uzağında
            var wall = MatLib.Tex("facade_plaster", new Vector2(2, 1), new Color(0.60f, 0.58f, 0.52f), 0f);
            var roof = MatLib.Get(new Color(0.28f, 0.10f, 0.07f), 0);
            var winOn = MatLib.Get(new Color(1f, 0.75f, 0.4f), 2.2f);
            var winOff = MatLib.Get(new Color(0.05f, 0.05f, 0.06f), 0);
            Fill(new Scatter {
                mapMask = MaskVillage, side = 0, gap = 85f, offMin = 20f, offMax = 34f, jitterZ = 30f,
                chance = 0.75f, yawRange = 40f, salt = 0x6F6F, y = RoadY, ahead = 170f,
                onPlace = (t, h, rel) => {
                    var w = t.Find("Pencere");
                    // Finds the window by the name "Pencere" set in the factory. h%3 != 0 leaves
                    // two placements in three eligible for the lit material, and IsDark must also
                    // return false.
                    if (w) w.GetComponent<Renderer>().sharedMaterial = ((h % 3 != 0) && !IsDark(SmoothDistance + rel)) ? winOn : winOff;
                }
            }, i => {
                var c = new GameObject("CiftlikEvi").transform;
                MatLib.SolidMat(PrimitiveType.Cube, c, new Vector3(0, 2.2f, 0), new Vector3(7, 4.4f, 9), wall, "Ev");
                // The two roof slabs are tilted +35° and −35° about z and meet in a ridge above
                // the 4.4 m walls.
                MatLib.VisualMat(PrimitiveType.Cube, c, new Vector3(-1.9f, 5.2f, 0), new Vector3(4.6f, 0.25f, 9.6f), roof).transform.localRotation = Quaternion.Euler(0, 0, 35);
                MatLib.VisualMat(PrimitiveType.Cube, c, new Vector3(1.9f, 5.2f, 0), new Vector3(4.6f, 0.25f, 9.6f), roof).transform.localRotation = Quaternion.Euler(0, 0, -35);
                // The wall is 7 m wide, so its face is at x −3.5. The window at −3.52 sits just
                // outside it, so the two surfaces do not overlap.
                MatLib.VisualMat(PrimitiveType.Cube, c, new Vector3(-3.52f, 2.6f, 1.5f), new Vector3(0.05f, 1.1f, 0.9f), winOn, "Pencere").GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                return c;
            });

            // Tahta direk
            Fill(new Scatter {
                mapMask = MaskVillage, side = 1, gap = 32f, offMin = 2.2f, offMax = 2.2f,
                yawRange = 0f, salt = 0x7F7F, y = RoadY, ahead = 150f
            }, i => {
                var c = new GameObject("TahtaDirek").transform;
                MatLib.SolidMat(PrimitiveType.Cylinder, c, new Vector3(0, 4f, 0), new Vector3(0.22f, 4f, 0.22f), woodM, "Direk");
                MatLib.VisualMat(PrimitiveType.Cube, c, new Vector3(0, 7.4f, 0), new Vector3(1.6f, 0.12f, 0.12f), woodM);
                return c;
            });

            // Saman balyaları
            var hay = MatLib.Get(new Color(0.50f, 0.42f, 0.20f), 0f);
            Fill(new Scatter {
                mapMask = MaskVillage, side = 0, gap = 20f, offMin = 6f, offMax = 14f,
                jitterZ = 10f, chance = 0.5f, salt = 0x8F8F, y = RoadY + 0.6f
            }, i => {
                var c = new GameObject("Balya").transform;
                // The bale is rotated 90° about z to lie on its side. Its radius is 0.65 (scale
                // 1.3 × 0.5), close to the +0.6 height offset, so it rests about on the ground.
                MatLib.SolidMat(PrimitiveType.Cylinder, c, Vector3.zero, new Vector3(1.3f, 0.6f, 1.3f),
                                hay, "Saman").transform.localRotation = Quaternion.Euler(0, 0, 90);
                return c;
            });
        }

        /// <summary>
        /// True when the loop zone root exists and abs falls within 40 m either side of the zone's
        /// span. Example: start 1000 and length 200 accept 960 &lt; abs &lt; 1240.
        /// </summary>
        bool InLoopZone(float abs) => zoneRoots[(int)Zone.Loop] != null &&
            abs > zoneStart[(int)Zone.Loop] - 40f && abs < zoneStart[(int)Zone.Loop] + zoneLen[(int)Zone.Loop] + 40f;
        /// <summary>
        /// Scans every stop and returns on the first one strictly within margin of abs; with no
        /// stops it returns false.
        /// </summary>
        static bool NearStop(float abs, float margin)
        {
            for (int i = 0; i < BusState.StopCount; i++)
                if (Mathf.Abs(abs - BusState.StopDistance(i)) < margin) return true;
            return false;
        }
    }
}
