/*
 * Builds a city bus and its interior from primitives at runtime, under a child named Govde, in the
 * body's local axes. Static constants and position helpers describe the same layout, so other
 * scripts can place characters and test points against it without a built bus. Build runs once,
 * either from Awake or from an earlier direct call. It fills the public fields with references to
 * individual parts such as the door, lights, gauges, screens and camera. Interaction spots are
 * trigger boxes made by AddStation, and each passenger seat gets a trigger carrying a PlayerSeat
 * with its seat index.
 */
using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// Otobüsü ve iç dekorunu kodla kurar. Prefab yok; her şey Build() içinde
    /// gövdenin yerel ekseninde (x SAĞ, y YUKARI, z ÖN) oluşturulur.
    /// </summary>
    public class BusBuilder : MonoBehaviour
    {
        // Gövde ölçüleri
        public const float HalfWidth = 1.40f;
        /// <summary>
        /// Half of the body length along z. Build's local L is 12.4, twice this value, so walls and
        /// floor run from z -6.2 to 6.2.
        /// </summary>
        public const float HalfLength = 6.2f;
        /// <summary>
        /// Height of the ceiling slab's centre. The floor slab is centred at y -0.1 with height
        /// 0.2, so the walkable floor surface sits at y 0.
        /// </summary>
        public const float RoofY = 2.5f;
        /// <summary>
        /// Matches the top of the outer ground box built at the end of Build: centre -0.95 plus
        /// half of 0.5 gives -0.7. DoorOutside uses the same height.
        /// </summary>
        public const float GroundY = -0.7f;

        // Ön kapı
        public const float DoorBack = 3.8f;
        /// <summary>
        /// The door opening in the right wall runs from z 3.8 to 5.3. That gives a door width of
        /// 1.5 and a centre of 4.55, which the door panel, its blocker, the steps and the
        /// DoorInside/DoorStep/DoorOutside points all share.
        /// </summary>
        public const float DoorFront = 5.3f;
        /// <summary>
        /// Lateral offset of passenger seats. SeatPosition puts even indices at -SeatX (left) and
        /// odd indices at +SeatX (right).
        /// </summary>
        public const float SeatX = 0.85f;
        // Direksiyon eğimi
        public const float WheelTilt = 54f;

        /// <summary>
        /// Only the visual door group is referenced here. The collider that closes the opening is a
        /// separate object parented to the body, so moving or rotating this transform does not move
        /// doorCollider.
        /// </summary>
        [HideInInspector] public Transform doorPanel;
        /// <summary>
        /// The blocker spanning the door opening, returned by MatLib.Blocker in Build.
        /// </summary>
        [HideInInspector] public BoxCollider doorCollider;
        /// <summary>
        /// Pivot of the steering wheel at WheelCenter, already tilted by WheelTilt about x.
        /// Rotating it about its local z spins the rim, spokes and hub together.
        /// </summary>
        [HideInInspector] public Transform steeringWheel;
        /// <summary>
        /// Three ceiling point lights at z 4, 0 and -4. Each index matches the same index in
        /// lightBars.
        /// </summary>
        [HideInInspector] public Light[] interiorLights;
        [HideInInspector] public Light inspectLight;

        /// <summary>Koltuk sırası sayısı (SeatRowsZ) × iki taraf.</summary>
        public static int SeatCount => SeatRowsZ.Length * 2;
        /// <summary>
        /// Camera on the security-camera object at the front upper-left corner. It is created
        /// disabled with depth -10.
        /// </summary>
        [HideInInspector] public Camera cctvCamera;
        /// <summary>
        /// Renderer of the screen quad on the monitor. It starts with its own near-black material
        /// from MatLib.Unique.
        /// </summary>
        [HideInInspector] public Renderer cctvScreen;
        [HideInInspector] public Transform cctvMonitor;
        /// <summary>
        /// Renderer of the small record sphere on the camera. Its material is replaced by a
        /// separate MatLib.Unique instance.
        /// </summary>
        [HideInInspector] public Renderer cctvLed;
        /// <summary>
        /// Renderers of the three ceiling light bars, in the same order as interiorLights. The last
        /// one is assigned lampOffMat, the others lampMat.
        /// </summary>
        [HideInInspector] public Renderer[] lightBars;
        /// <summary>
        /// Renderer of the upper status sphere on the gauge panel. It carries its own material from
        /// MatLib.Unique.
        /// </summary>
        [HideInInspector] public Renderer engineWarning;
        /// <summary>
        /// Two spot lights at the front. Index 0 is the left one and is the only one casting
        /// shadows.
        /// </summary>
        [HideInInspector] public Light[] headLights;
        /// <summary>
        /// Two red point lights behind the rear. Index 0 is left (x -1.05) and index 1 is right (x
        /// 1.05).
        /// </summary>
        [HideInInspector] public Light[] tailLights;
        /// <summary>
        /// Empty anchor placed 0.5 above and 0.2 in front of the engine cover. Nothing is built
        /// under it here.
        /// </summary>
        [HideInInspector] public Transform smokeRoot;
        [HideInInspector] public Renderer radioDial;
        /// <summary>
        /// Two pivots at the centres of the gauge faces, left first. Each needle bar is offset
        /// upward from its pivot, so turning a pivot about its local z swings the bar around one
        /// end.
        /// </summary>
        [HideInInspector] public Transform[] gaugeNeedles;
        [HideInInspector] public Renderer doorLamp;
        [HideInInspector] public Transform driverHands;
        [HideInInspector] public Light doorLight;
        /// <summary>
        /// Wheel groups in creation order: front-left, front-right, rear-left, rear-right. The
        /// front axle is at z 2.4 and the rear axle at z -3.9.
        /// </summary>
        [HideInInspector] public Transform[] wheels;
        [HideInInspector] public TextMesh counterText;
        /// <summary>
        /// Group holding the rope, the rings and the crack. It is left inactive at the end of
        /// Build.
        /// </summary>
        [HideInInspector] public Transform nazar;
        /// <summary>
        /// Child of nazar and also inactive. It can only render while nazar itself is active.
        /// </summary>
        [HideInInspector] public GameObject nazarCrack;
        /// <summary>
        /// Two red point lights that start disabled. Each index matches the same index in
        /// emergencyLamps.
        /// </summary>
        [HideInInspector] public Light[] emergencyLights;
        [HideInInspector] public Renderer[] emergencyLamps;

        /// <summary>
        /// Guards Build so a second call (for example Awake after an external caller already built)
        /// creates no duplicate geometry.
        /// </summary>
        private bool built;

        /// <summary>
        /// Row z positions from front to back. Six rows times two sides gives SeatCount = 12.
        /// </summary>
        public static readonly float[] SeatRowsZ = { 2.9f, 1.6f, 0.3f, -1.0f, -2.3f, -3.6f };
        /// <summary>
        /// Floor-level point of the driver's seat. The seat block, backrest, DriverSeat station and
        /// the driver's eye height used to aim the monitor are all offsets from it.
        /// </summary>
        public static readonly Vector3 DriverSeatPos = new Vector3(-0.75f, 0f, 5.1f);
        /// <summary>
        /// Centre of the steering wheel. It is 0.68 in front of the driver seat and 1.16 above the
        /// floor.
        /// </summary>
        public static readonly Vector3 WheelCenter = new Vector3(-0.75f, 1.16f, 5.78f);
        /// <summary>
        /// The door path runs from inside to outside. DoorInside is in the aisle at the door centre
        /// z 4.55. DoorStep at x 1.85 sits on the first step. DoorOutside at x 3.4, y -0.7 is on
        /// the ground outside the body.
        /// </summary>
        public static readonly Vector3 DoorInside = new Vector3(0.9f, 0f, 4.55f);
        public static readonly Vector3 DoorStep = new Vector3(1.85f, 0f, 4.55f);
        public static readonly Vector3 DoorOutside = new Vector3(3.4f, -0.7f, 4.55f);
        /// <summary>
        /// Point in the aisle just behind the door opening (z 3.7, DoorBack is 3.8).
        /// </summary>
        public static readonly Vector3 AisleFront = new Vector3(0.1f, 0f, 3.7f);
        /// <summary>
        /// Centre of the engine cover against the rear wall. The Engine station and the smoke
        /// anchor are placed relative to it.
        /// </summary>
        public static readonly Vector3 EnginePos = new Vector3(0f, 0.5f, -5.95f);
        /// <summary>
        /// Centre of the radio block. The Radio station and the radio dial use it too.
        /// </summary>
        public static readonly Vector3 RadioPos = new Vector3(0.55f, 1.08f, 5.8f);
        /// <summary>
        /// Centre of the machine against the left wall. The Vending station is shifted 0.15 toward
        /// the aisle from this point.
        /// </summary>
        public static readonly Vector3 VendingPos = new Vector3(-1.27f, 0.78f, 4.12f);
        /// <summary>
        /// Window positions from back to front along z, used only by WindowOutside here.
        /// </summary>
        public static readonly float[] WindowZ = { -4.6f, -3f, -1.4f, 0.2f, 1.8f, 3.4f };

        /// <summary>
        /// Strict box test in body-local space. The x limit of 1.55 reaches the outer face of the
        /// side blockers (centre 1.45, thickness 0.2). The z limit of 6.35 lies just past the front
        /// and rear ends at 6.2. Anything below y -0.35 fails. Example: DoorInside (0.9, 0, 4.55)
        /// is inside. DoorStep fails because x is 1.85. DoorOutside fails on both x and y.
        /// </summary>
        public static bool IsInside(Vector3 p)
        {
            return Mathf.Abs(p.x) < 1.55f && Mathf.Abs(p.z) < 6.35f && p.y > -0.35f;
        }

        /// <summary>
        /// Any side below zero gives the left wall. Zero or above gives the right wall. The index
        /// is clamped into 0..5, so out-of-range values reuse the end windows. Example: (1, 9)
        /// gives (1.52, 1.45, 3.4).
        /// </summary>
        public static Vector3 WindowOutside(int side, int i)
        {
            return new Vector3(side < 0 ? -1.52f : 1.52f, 1.45f, WindowZ[Mathf.Clamp(i, 0, WindowZ.Length - 1)]);
        }

        /// <summary>
        /// Row is index / 2 and the side is chosen by parity. Example: index 5 gives row 2 and the
        /// odd side, so (0.85, 0, 0.3). Indices that fall outside 0..11 after the division make
        /// SeatRowsZ throw.
        /// </summary>
        public static Vector3 SeatPosition(int index)
        {
            int row = index / 2;
            return new Vector3(index % 2 == 0 ? -SeatX : SeatX, 0f, SeatRowsZ[row]);
        }

        /// <summary>
        /// A point on the centre line at floor height for any z. The value is not clamped to the
        /// body length.
        /// </summary>
        public static Vector3 AisleAt(float z)
        {
            return new Vector3(0f, 0f, z);
        }

        /// <summary>
        /// Building in Awake means the public references are filled before any Start runs. A script
        /// that needs them earlier can call Build itself, because the flag makes this call a no-op.
        /// </summary>
        void Awake()
        {
            Build();
        }

        /// <summary>
        /// Creates all parts in a fixed order under a new body transform, then adds the outer
        /// bounds directly under this object. Fields are assigned as their parts are made, so none
        /// of them is set if Build has not run.
        /// </summary>
        public void Build()
        {
            // The flag is set before any construction, so a re-entrant or repeated call returns
            // immediately.
            if (built) return;
            built = true;

            // All bus geometry hangs under this child, with worldPositionStays false. That way
            // every local position below is measured in this object's space.
            var body = new GameObject("Govde").transform;
            body.SetParent(transform, false);
            // L = 2 × HalfLength and W = 2 × HalfWidth. Slabs, walls and end panels are sized from
            // these.
            float L = 12.4f;
            float W = 2.8f;

            // Materials reused by many parts. The Vector2 argument differs per use, for example
            // wall uses 12 by 1 and wallShort uses 12 by 0.5 for the shorter upper strip.
            var wall = MatLib.Tex("wall_panel", new Vector2(12f, 1f));
            var wallShort = MatLib.Tex("wall_panel", new Vector2(12f, 0.5f), new Color(0.9f, 0.9f, 0.85f));
            var ext = MatLib.Tex("bus_exterior", new Vector2(4f, 1f));
            var extShort = MatLib.Tex("bus_exterior", new Vector2(4f, 0.35f));
            var metal = MatLib.Tex("metal", new Vector2(1f, 1f), new Color(0.75f, 0.75f, 0.78f));
            var metalDark = MatLib.Tex("metal", new Vector2(1f, 1f), new Color(0.25f, 0.25f, 0.27f));
            var handrail = MatLib.Tex("metal", new Vector2(1f, 3f), new Color(0.95f, 0.75f, 0.15f));
            var fabric = MatLib.Tex("seat_fabric", new Vector2(1f, 1f));
            var tire = MatLib.Get(new Color(0.06f, 0.06f, 0.07f));

            // ========= ZEMİN, TAVAN, ALT GÖVDE =========
            MatLib.SolidMat(PrimitiveType.Cube, body, new Vector3(0f, -0.1f, 0f), new Vector3(W, 0.2f, L),
                MatLib.Tex("floor_rubber", new Vector2(3f, 12f)), "Zemin");
            // Ceiling panel at RoofY. The outer roof skin sits slightly higher at 2.6 and is 0.12
            // wider and longer so it covers the wall tops.
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(0f, RoofY, 0f), new Vector3(W, 0.1f, L),
                MatLib.Tex("ceiling", new Vector2(3f, 12f)), "Tavan");
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(0f, 2.6f, 0f), new Vector3(W + 0.12f, 0.08f, L + 0.12f),
                MatLib.Tex("metal", new Vector2(3f, 12f), new Color(0.7f, 0.68f, 0.6f)), "DisTavan");
            // The roof blocker matches the outer skin's height but uses the inner W by L size.
            MatLib.Blocker(body, new Vector3(0f, 2.6f, 0f), new Vector3(W, 0.2f, L), "TavanBlok");
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(0f, -0.45f, 0f), new Vector3(W + 0.06f, 0.5f, L + 0.06f), metalDark, "AltGovde");
            // The lower body is drawn 0.06 larger than the blocker that stops movement under the
            // floor.
            MatLib.Blocker(body, new Vector3(0f, -0.45f, 0f), new Vector3(W, 0.5f, L), "AltBlok");

            // ========= TEKERLEKLER =========
            wheels = new Transform[4];
            // Running index into wheels. The nested loops fill it axle by axle, left before right.
            int wi = 0;
            // Two axle z positions times two sides gives exactly the four slots allocated above.
            foreach (float wz in new float[] { 2.4f, -3.9f })
            {
                foreach (float side in new float[] { -1f, 1f })
                {
                    var w = new GameObject("Teker").transform;
                    w.SetParent(body, false);
                    // Wheel groups sit at x ±1.35, almost flush with the walls, and 0.22 below the
                    // floor.
                    w.localPosition = new Vector3(side * 1.35f, -0.22f, wz);
                    var tyre = MatLib.VisualMat(PrimitiveType.Cylinder, w, Vector3.zero,
                        new Vector3(0.96f, 0.16f, 0.96f), tire, "Lastik");
                    // Rotating the cylinder 90° about z lays its axis along x, so the tyre faces
                    // sideways.
                    tyre.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                    var rim = MatLib.VisualMat(PrimitiveType.Cylinder, w, new Vector3(side * 0.12f, 0f, 0f),
                        new Vector3(0.5f, 0.05f, 0.5f), metal, "Jant");
                    rim.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                    MatLib.VisualMat(PrimitiveType.Cube, rim.transform, Vector3.zero,
                        new Vector3(0.9f, 1.2f, 0.15f), metalDark, "Bijon");
                    // The rim is offset 0.12 outward on each side (side times 0.12), so it stays
                    // on the visible face of the tyre.
                    wheels[wi++] = w;
                }
            }

            // ========= DIŞ KAPLAMA (blokajlı) =========
            // Sol
            float leftIcX = -1.37f, leftDisX = -1.43f;
            // Each side wall is a stack of strips: an inner and outer lower strip, and an inner
            // and outer upper strip. The window band between y 0.95 and 2.0 is left for the glass
            // quad and pillars.
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(leftIcX, 0.475f, 0f), new Vector3(0.06f, 0.95f, L), wall, "SolAltIc");
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(leftIcX, 2.25f, 0f), new Vector3(0.06f, 0.5f, L), wallShort, "SolUstIc");
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(leftDisX, 0.125f, 0f), new Vector3(0.06f, 1.65f, L), ext, "SolAltDis");
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(leftDisX, 2.3f, 0f), new Vector3(0.06f, 0.6f, L), extShort, "SolUstDis");
            // The variable is used as a z position. Pillars start 0.8 from the rear and step 1.6:
            // -5.4, -3.8, -2.2, -0.6, 1.0, 2.6, 4.2, 5.8. That is eight pillars, stopping before
            // HalfLength.
            for (float x = -HalfLength + 0.8f; x < HalfLength; x += 1.6f)
                MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(-HalfWidth, 1.475f, x), new Vector3(0.14f, 1.05f, 0.15f), metalDark, "Dikme");
            // A single glass quad covers the whole left window band at the wall's x.
            MatLib.Quad(body, new Vector3(-HalfWidth, 1.475f, 0f), new Vector2(L, 1.05f), MatLib.Glass(), 90f, "SolCam");
            // The left blocker spans x -1.55 to -1.35 and the full 2.6 height. It is one piece
            // because this side has no opening.
            MatLib.Blocker(body, new Vector3(-1.45f, 1.25f, 0f), new Vector3(0.2f, 2.6f, L), "SolDuvarBlok");

            // Sağ — kapı boşluğu 3.8 ile 5.3 arası açık
            float rightIcX = 1.37f, rightDisX = 1.43f;
            // Right-wall segment widths are chosen to leave the door gap. Width 10 centred at z
            // -1.2 spans -6.2 to 3.8 (DoorBack). Width 0.9 centred at 5.75 spans 5.3 (DoorFront)
            // to 6.2.
            float rCamWidth = 10f;
            // The two centres and the front width pair with rCamWidth to give the spans above.
            // Changing DoorBack or DoorFront requires recomputing all three.
            float rGap1Cz = -1.20f, rGap2Cz = 5.75f, rGap2Width = 0.9f;
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(rightIcX, 0.475f, rGap1Cz), new Vector3(0.06f, 0.95f, rCamWidth), wall, "SagAltIc");
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(rightIcX, 0.475f, rGap2Cz), new Vector3(0.06f, 0.95f, rGap2Width), wall, "SagAltIc2");
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(rightIcX, 2.25f, 0f), new Vector3(0.06f, 0.5f, L), wallShort, "SagUstIc");
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(rightDisX, 0.125f, rGap1Cz), new Vector3(0.06f, 1.65f, rCamWidth), ext, "SagAltDis");
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(rightDisX, 0.125f, rGap2Cz), new Vector3(0.06f, 1.65f, rGap2Width), ext, "SagAltDis2");
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(rightDisX, 2.3f, 0f), new Vector3(0.06f, 0.6f, L), extShort, "SagUstDis");
            // Same pillar spacing as the left side, but the loop stops below DoorBack. The pillars
            // at -5.4 through 2.6 are built, and the one at 4.2 is skipped because it would stand
            // in the opening.
            for (float x = -HalfLength + 0.8f; x < DoorBack; x += 1.6f)
                MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(HalfWidth, 1.475f, x), new Vector3(0.14f, 1.05f, 0.15f), metalDark, "Dikme");
            // Two thinner frame posts mark the door edges at exactly DoorBack and DoorFront.
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(HalfWidth, 1.475f, DoorBack), new Vector3(0.14f, 1.05f, 0.12f), metalDark, "KapiKasasi");
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(HalfWidth, 1.475f, DoorFront), new Vector3(0.14f, 1.05f, 0.12f), metalDark, "KapiKasasi");
            // The right glass is split into the same two spans as the wall strips, so the door gap
            // has no glass.
            MatLib.Quad(body, new Vector3(HalfWidth, 1.475f, rGap1Cz), new Vector2(rCamWidth, 1.05f), MatLib.Glass(), 90f, "SagCam");
            MatLib.Quad(body, new Vector3(HalfWidth, 1.475f, rGap2Cz), new Vector2(rGap2Width, 1.05f), MatLib.Glass(), 90f, "SagCam2");
            // The blockers repeat the two spans, so movement through the right side is only
            // possible in the door gap until doorCollider fills it.
            MatLib.Blocker(body, new Vector3(1.45f, 1.25f, rGap1Cz), new Vector3(0.2f, 2.6f, rCamWidth), "SagDuvarBlok1");
            MatLib.Blocker(body, new Vector3(1.45f, 1.25f, rGap2Cz), new Vector3(0.2f, 2.6f, rGap2Width), "SagDuvarBlok2");

            // Kapı paneli
            var panel = new GameObject("KapiPaneli").transform;
            panel.SetParent(body, false);
            // The panel sits 0.06 outside the wall line at the door centre z 4.55. Its child parts
            // use local y only.
            panel.localPosition = new Vector3(HalfWidth + 0.06f, 0f, 4.55f);
            // 5.3 - 3.8 = 1.5. The panel, glass, blocker and steps all take this width.
            float doorWidth = DoorFront - DoorBack;
            MatLib.VisualMat(PrimitiveType.Cube, panel, new Vector3(0f, 0.45f, 0f), new Vector3(0.06f, 0.9f, doorWidth), ext);
            MatLib.VisualMat(PrimitiveType.Cube, panel, new Vector3(0f, 2.05f, 0f), new Vector3(0.06f, 0.1f, doorWidth), metalDark);
            MatLib.VisualMat(PrimitiveType.Cube, panel, new Vector3(0f, 1.45f, 0f), new Vector3(0.07f, 1.1f, 0.06f), metalDark);
            MatLib.Quad(panel, new Vector3(0f, 1.45f, 0f), new Vector2(doorWidth, 1.10f), MatLib.Glass(), 90f, "KapiCami");
            doorPanel = panel;
            // The door blocker is 3.0 tall against 2.6 for the wall blockers, and it is parented
            // to body rather than to the panel.
            doorCollider = MatLib.Blocker(body, new Vector3(1.45f, 1.0f, 4.55f), new Vector3(0.2f, 3.0f, doorWidth), "KapiBlok");
            float doorZ = 4.55f;
            // The steps descend from the floor to the ground. The first step's top is at 0 (centre
            // -0.1, height 0.2) at x 1.85, the same as DoorStep. The second step's top is at
            // -0.525 + 0.175 = -0.35 at x 2.6. The ground is at -0.7.
            MatLib.SolidMat(PrimitiveType.Cube, body, new Vector3(1.85f, -0.1f, doorZ), new Vector3(0.9f, 0.2f, doorWidth),
                MatLib.Tex("floor_rubber", new Vector2(1f, 1.5f), new Color(0.8f, 0.8f, 0.8f)), "Basamak");
            // Second step, halfway between the first step and the outer ground.
            MatLib.SolidMat(PrimitiveType.Cube, body, new Vector3(2.6f, -0.525f, doorZ), new Vector3(0.6f, 0.35f, doorWidth), metal, "Basamak2");
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(2.28f, -0.18f, doorZ), new Vector3(0.04f, 0.04f, doorWidth),
                MatLib.Get(new Color(0.95f, 0.8f, 0.1f)), "SariSerit");

            // Ön/Arka — önde hat tabelası var
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(0f, 0.5f, HalfLength - 0.03f), new Vector3(W, 1.0f, 0.06f), metalDark, "OnIc");
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(0f, 0.15f, HalfLength + 0.03f), new Vector3(W, 1.7f, 0.06f), ext, "OnDis");
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(0f, 2.33f, HalfLength), new Vector3(W, 0.45f, 0.1f), extShort, "OnUst");
            // The windscreen glass fills the band between the inner front panel (up to y 1.0) and
            // the upper front strip.
            MatLib.Quad(body, new Vector3(0f, 1.55f, HalfLength), new Vector2(W, 1.1f), MatLib.Glass(), 0f, "OnCam");
            // The same material is used for both route signs. The inner copy faces 0° and the
            // outer copy faces 180°, so each reads from its own side.
            var destSign = MatLib.Tex("sign_dest", Vector2.one, Color.white, 2.2f, "sign_dest");
            MatLib.Quad(body, new Vector3(0f, 2.30f, HalfLength - 0.06f), new Vector2(1.5f, 0.25f), destSign, 0f, "HatTabelasiIc");
            // Placed 0.07 beyond HalfLength, just in front of the outer skin at 6.23, so it is not
            // hidden inside it.
            MatLib.Quad(body, new Vector3(0f, 2.30f, HalfLength + 0.07f), new Vector2(1.5f, 0.25f), destSign, 180f, "HatTabelasiDis");
            // The front and rear blockers sit 0.05 beyond the ends and are 0.2 deep, covering the
            // full body height.
            MatLib.Blocker(body, new Vector3(0f, 1.25f, HalfLength + 0.05f), new Vector3(W, 2.6f, 0.2f), "OnBlok");
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(0f, -0.45f, HalfLength + 0.12f), new Vector3(W + 0.1f, 0.25f, 0.15f), metalDark, "Tampon");

            // The rear has no gap, but the wall is split into lower and upper strips around the
            // rear window at y 1.4.
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(0f, 0.5f, -HalfLength + 0.03f), new Vector3(W, 1.0f, 0.06f), wall, "ArkaIc");
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(0f, 2.15f, -HalfLength + 0.03f), new Vector3(W, 0.7f, 0.06f), wallShort, "ArkaUstIc");
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(0f, 0.15f, -HalfLength - 0.03f), new Vector3(W, 1.7f, 0.06f), ext, "ArkaDis");
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(0f, 2.2f, -HalfLength - 0.03f), new Vector3(W, 0.8f, 0.06f), extShort, "ArkaUstDis");
            MatLib.Quad(body, new Vector3(0f, 1.4f, -HalfLength), new Vector2(W, 0.8f), MatLib.Glass(), 0f, "ArkaCam");
            // Rear blocker, mirroring the front one.
            MatLib.Blocker(body, new Vector3(0f, 1.25f, -HalfLength - 0.05f), new Vector3(W, 2.6f, 0.2f), "ArkaBlok");

            // Arka stop lambaları
            tailLights = new Light[2];
            // s = 0 is the left lamp. Each lamp gets a glowing block on the rear face and a point
            // light 0.4 behind the body.
            for (int s = 0; s < 2; s++)
            {
                float lx = s == 0 ? -1.05f : 1.05f;
                MatLib.Visual(PrimitiveType.Cube, body, new Vector3(lx, 0.2f, -HalfLength - 0.08f),
                    new Vector3(0.35f, 0.18f, 0.05f), new Color(0.9f, 0.05f, 0.05f), 2.5f, "StopLambasi");
                // Lights are created without shadows and with a 4 m range, so they only tint the
                // area right behind the bus.
                var tl = new GameObject("ArkaIsik").AddComponent<Light>();
                tl.transform.SetParent(body, false);
                tl.transform.localPosition = new Vector3(lx, 0.2f, -HalfLength - 0.4f);
                tl.type = LightType.Point; tl.color = new Color(1f, 0.1f, 0.05f);
                tl.range = 4f; tl.intensity = 1.2f; tl.shadows = LightShadows.None;
                tailLights[s] = tl;
            }

            // Ön gösterge paneli (camın altında)
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(0f, 0.9f, HalfLength - 0.25f), new Vector3(W - 0.1f, 0.25f, 0.45f), metalDark, "Gosterge");

            // ========= ŞOFÖR KOLTUĞU =========
            MatLib.VisualMat(PrimitiveType.Cube, body, DriverSeatPos + new Vector3(0f, 0.25f, 0f),
                new Vector3(0.7f, 0.5f, 0.6f), MatLib.Get(new Color(0.12f, 0.12f, 0.14f)), "SoforKoltugu");
            // Backrest, placed 0.3 behind the seat point and raised to 0.85.
            MatLib.VisualMat(PrimitiveType.Cube, body, DriverSeatPos + new Vector3(0f, 0.85f, -0.3f),
                new Vector3(0.7f, 0.8f, 0.12f), MatLib.Get(new Color(0.12f, 0.12f, 0.14f)));
            // The DriverSeat trigger is centred 0.7 above the seat and is 0.9 by 1.4 by 0.9, so it
            // encloses both the seat block and the backrest.
            AddStation(body, StationType.DriverSeat, DriverSeatPos + new Vector3(0f, 0.7f, 0f),
                new Vector3(0.9f, 1.4f, 0.9f));

            // Partition just behind the driver at z 4.45, between the driver seat (5.1) and the
            // aisle. The poster quad sits 0.04 behind it at 4.41.
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(-0.75f, 0.6f, 4.45f), new Vector3(0.9f, 1.2f, 0.06f), metal, "Bolme");
            MatLib.Quad(body, new Vector3(-0.75f, 0.75f, 4.41f), new Vector2(0.45f, 0.68f), MatLib.Tex("poster_hat", 1f, 1f), 0f, "HatPanosu");

            // ========= HIZ GÖSTERGE PANELİ (direksiyonun önünde) =========
            var metalPlastic = MatLib.Get(new Color(0.09f, 0.09f, 0.10f));
            // Gauge group in front of the wheel. All gauge parts are children, so the 28° tilt
            // applies to them together.
            var panelGrp = new GameObject("GostergePaneli").transform;
            panelGrp.SetParent(body, false);
            panelGrp.localPosition = new Vector3(-0.75f, 1.12f, 6.06f);
            panelGrp.localRotation = Quaternion.Euler(28f, 0f, 0f);
            MatLib.VisualMat(PrimitiveType.Cube, panelGrp, new Vector3(0f, 0f, 0.03f), new Vector3(0.62f, 0.2f, 0.08f), metalPlastic, "PanelGovde");
            MatLib.VisualMat(PrimitiveType.Cube, panelGrp, new Vector3(0f, 0.115f, -0.02f), new Vector3(0.64f, 0.03f, 0.16f), metalPlastic, "PanelSiperlik");
            // Two gauges at x -0.15 and +0.15 within the tilted group. Index 0 is the left one.
            gaugeNeedles = new Transform[2];
            for (int g = 0; g < 2; g++)
            {
                float gx = g == 0 ? -0.15f : 0.15f;
                // A cylinder rotated 90° about x faces its flat side along z, toward the driver.
                // It sits slightly in front of the panel body (z -0.012).
                var face = MatLib.Visual(PrimitiveType.Cylinder, panelGrp, new Vector3(gx, 0f, -0.012f),
                    new Vector3(0.15f, 0.004f, 0.15f), new Color(0.75f, 0.85f, 0.75f), 0.55f, "GostergeYuzu");
                face.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                // The pivot sits 0.006 closer to the driver than the face, so the needle is drawn
                // in front of it.
                var pivot = new GameObject("Ibre").transform;
                pivot.SetParent(panelGrp, false);
                pivot.localPosition = new Vector3(gx, 0f, -0.018f);
                // A bar 0.064 tall centred at y 0.032 spans from the pivot up to 0.064, so its
                // base stays fixed while the pivot rotates.
                MatLib.Visual(PrimitiveType.Cube, pivot, new Vector3(0f, 0.032f, 0f),
                    new Vector3(0.008f, 0.064f, 0.004f), new Color(1f, 0.35f, 0.15f), 1.6f, "IbreCubuk");
                gaugeNeedles[g] = pivot;
            }
            // Two status spheres sit between the gauges, one above and one below centre.
            var engStat = MatLib.Visual(PrimitiveType.Sphere, panelGrp, new Vector3(0f, 0.045f, -0.015f),
                new Vector3(0.035f, 0.035f, 0.02f), Color.red, 0f, "ArizaLambasi");
            // After Visual creates it, the renderer's material is swapped for a separate Unique
            // material with a dark red colour.
            engStat.GetComponent<Renderer>().sharedMaterial = MatLib.Unique(new Color(0.3f, 0f, 0f), 0.01f);
            engineWarning = engStat.GetComponent<Renderer>();
            var doorStat = MatLib.Visual(PrimitiveType.Sphere, panelGrp, new Vector3(0f, -0.04f, -0.015f),
                new Vector3(0.03f, 0.03f, 0.02f), Color.green, 0f, "KapiLambasi");
            doorStat.GetComponent<Renderer>().sharedMaterial = MatLib.Unique(new Color(0f, 0.2f, 0f), 0.01f);
            doorLamp = doorStat.GetComponent<Renderer>();
            // A small, weak point light 0.22 in front of the gauges. It has no shadows and only
            // reaches 0.9 m.
            var panLight = new GameObject("PanelIsigi").AddComponent<Light>();
            panLight.transform.SetParent(panelGrp, false);
            panLight.transform.localPosition = new Vector3(0f, 0.02f, -0.22f);
            panLight.type = LightType.Point; panLight.range = 0.9f; panLight.intensity = 0.6f;
            panLight.color = new Color(0.6f, 0.9f, 0.7f); panLight.shadows = LightShadows.None;

            // ========= DİREKSİYON =========
            var sw = new GameObject("DireksiyonPivot").transform;
            sw.SetParent(body, false);
            sw.localPosition = WheelCenter;
            // Tilt the whole wheel by 54° about x before adding parts. All rim, spoke and hub
            // positions below are in this tilted space.
            sw.localRotation = Quaternion.Euler(WheelTilt, 0f, 0f);
            var swBlack = MatLib.Get(new Color(0.16f, 0.15f, 0.15f));
            var swWood = MatLib.Get(new Color(0.28f, 0.2f, 0.14f));
            // The rim is approximated by 22 capsule segments around a circle of radius 0.24.
            for (int r = 0; r < 22; r++)
            {
                // The half-step offset places segment centres between the angular divisions. For r
                // = 0, a = 0.5/22 × 2π ≈ 0.143 rad ≈ 8.2°.
                float a = (r + 0.5f) / 22f * Mathf.PI * 2f;
                var seg = MatLib.VisualMat(PrimitiveType.Capsule, sw,
                    new Vector3(Mathf.Cos(a) * 0.24f, Mathf.Sin(a) * 0.24f, 0f),
                    new Vector3(0.034f, 0.037f, 0.034f), r % 11 < 3 ? swWood : swBlack, "Simit");
                // Rotating each capsule by its angle about z turns its long y axis to (-sin a, cos
                // a), the tangent of the circle at that point.
                seg.transform.localRotation = Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg);
            }
            // Three spokes, each at half the rim radius and almost a full radius long, so they
            // reach from the hub to the rim.
            for (int s = 0; s < 3; s++)
            {
                // Spoke angles are 90° + s·120° + 180°, which gives 270°, 30° and 150°: one
                // pointing down and two angled upward to either side.
                float a = (90f + s * 120f) * Mathf.Deg2Rad + Mathf.PI;
                var sp = MatLib.VisualMat(PrimitiveType.Cube, sw,
                    new Vector3(Mathf.Cos(a) * 0.24f * 0.5f, Mathf.Sin(a) * 0.24f * 0.5f, 0.01f),
                    new Vector3(0.24f * 0.95f, 0.032f, 0.014f), swBlack, "Kol");
                // Turning the cube by the spoke angle aligns its long x side with the radial
                // direction.
                sp.transform.localRotation = Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg);
            }
            // The hub, emblem and steering column are cylinders turned 90° about x so their axes
            // run along the column.
            var hub = MatLib.VisualMat(PrimitiveType.Cylinder, sw, new Vector3(0f, 0f, 0.015f),
                new Vector3(0.11f, 0.02f, 0.11f), swBlack, "Gobek");
            hub.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            var emblem = MatLib.Visual(PrimitiveType.Cylinder, sw, new Vector3(0f, 0f, -0.004f),
                new Vector3(0.06f, 0.004f, 0.06f), new Color(0.75f, 0.6f, 0.2f), 0.25f, "Amblem");
            emblem.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // The column sits 0.2 behind the wheel along local z and points into the dashboard.
            var stem = MatLib.VisualMat(PrimitiveType.Cylinder, sw, new Vector3(0f, 0f, 0.2f),
                new Vector3(0.06f, 0.2f, 0.06f), metalPlastic, "Mil");
            stem.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // Stored only after all parts are children, so anything rotating this transform moves
            // the complete wheel.
            steeringWheel = sw;

            // ========= RADYO + KAPI DÜĞMESİ (sürücü panosunda) =========
            MatLib.VisualMat(PrimitiveType.Cube, body, RadioPos,
                new Vector3(0.32f, 0.10f, 0.12f), MatLib.Get(new Color(0.08f, 0.07f, 0.06f)), "Radyo");
            // Dial face on the driver-facing side of the radio, 0.065 in front of its centre.
            var dial = MatLib.Visual(PrimitiveType.Cube, body, RadioPos + new Vector3(0f, 0f, -0.065f),
                new Vector3(0.2f, 0.04f, 0.01f), Color.black, 0f, "RadyoEkrani");
            // The renderer's material is swapped for its own Unique material, which is kept as
            // radioDial.
            dial.GetComponent<Renderer>().sharedMaterial = MatLib.Unique(new Color(0.1f, 0.05f, 0f), 0.01f);
            radioDial = dial.GetComponent<Renderer>();

            // Door button on the right wall just behind the opening (z 3.65).
            var dbtn = MatLib.Visual(PrimitiveType.Cube, body, new Vector3(1.30f, 1.3f, 3.65f),
                new Vector3(0.1f, 0.25f, 0.15f), new Color(0.1f, 0.6f, 0.2f), 1.2f, "KapiDugmesi");
            // The Door trigger takes the button's own local position, so moving the button moves
            // the trigger too.
            AddStation(body, StationType.Door, dbtn.transform.localPosition, new Vector3(0.4f, 0.5f, 0.4f));

            // ========= TALİMATLAR: kapıdan çıkış / kurallar =========
            MatLib.Quad(body, new Vector3(1.0f, 2.2f, 3.75f), new Vector2(0.5f, 0.125f),
                MatLib.Tex("sign_exit", Vector2.one, Color.white, 1.2f, "sign_exit"), 0f, "AcilCikis");
            // Rules poster on the short right-wall section in front of the door, at its centre z
            // 5.75, facing inward at 90°.
            MatLib.Quad(body, new Vector3(1.34f, 1.47f, 5.75f), new Vector2(0.48f, 0.8f),
                MatLib.Tex("rules_poster", 1f, 1f), 90f, "Yonetmelik");

            // ========= KAPI LAMBASI =========
            var dlight = new GameObject("KapiLambasiIsik").AddComponent<Light>();
            dlight.transform.SetParent(body, false);
            dlight.transform.localPosition = new Vector3(1.65f, 2.35f, 4.55f);
            // LookRotation aims the spot down and outward (+x). From above the door it lights the
            // steps and the ground outside.
            dlight.transform.localRotation = Quaternion.LookRotation(new Vector3(0.55f, -1f, 0f));
            dlight.type = LightType.Spot;
            dlight.range = 7.5f; dlight.spotAngle = 80f; dlight.innerSpotAngle = 40f;
            dlight.intensity = 3.2f; dlight.color = new Color(1f, 0.82f, 0.55f);
            dlight.shadows = LightShadows.Hard;
            // The door spot light starts disabled. Its shadows are Hard, unlike the interior point
            // lights.
            dlight.enabled = false;
            doorLight = dlight;

            // Glowing fixture matching the spot light's position above the door, just outside the
            // wall.
            MatLib.Visual(PrimitiveType.Cube, body, new Vector3(1.52f, 2.38f, 4.55f),
                new Vector3(0.12f, 0.06f, 0.3f), new Color(1f, 0.85f, 0.6f), 1.5f, "KapiLambasiAmpul");

            // ========= SİGORTA KUTUSU (şoför paneli) =========
            MatLib.VisualMat(PrimitiveType.Cube, body, new Vector3(-1.30f, 1.5f, 3.70f),
                new Vector3(0.12f, 0.5f, 0.4f), metalDark, "SigortaKutusu");
            // Small yellow switch offset 0.07 from the box toward the aisle.
            MatLib.Visual(PrimitiveType.Cube, body, new Vector3(-1.30f + 0.07f, 1.5f, 3.70f),
                new Vector3(0.02f, 0.12f, 0.06f), new Color(1f, 0.85f, 0f), 1.5f, "SigortaSalteri");
            // The Breaker trigger is centred 0.1 further into the bus than the box itself.
            AddStation(body, StationType.Breaker, new Vector3(-1.2f, 1.5f, 3.7f), new Vector3(0.4f, 0.7f, 0.6f));

            // ========= OTOMAT (şarj / ilk yardım) =========
            var vend = new GameObject("Otomat").transform;
            vend.SetParent(body, false);
            // The machine group is placed at VendingPos. The face parts at local x 0.125 point
            // toward the aisle.
            vend.localPosition = VendingPos;
            MatLib.Visual(PrimitiveType.Cube, vend, Vector3.zero, new Vector3(0.24f, 1.3f, 0.46f),
                new Color(0.32f, 0.05f, 0.04f), 0f, "OtomatGovde");
            MatLib.Visual(PrimitiveType.Cube, vend, new Vector3(0.125f, 0.28f, 0f),
                new Vector3(0.01f, 0.4f, 0.36f), new Color(0.75f, 0.85f, 0.7f), 0.9f, "OtomatEkran");
            // Şarj yuvası
            MatLib.Visual(PrimitiveType.Cube, vend, new Vector3(0.125f, -0.15f, -0.08f),
                new Vector3(0.02f, 0.12f, 0.12f), new Color(0.05f, 0.05f, 0.05f), 0f, "SarjYuvasi");
            MatLib.Visual(PrimitiveType.Sphere, vend, new Vector3(0.13f, -0.06f, -0.08f),
                new Vector3(0.025f, 0.025f, 0.025f), new Color(0.1f, 1f, 0.2f), 2.5f, "SarjIsigi");
            // İlk yardım kapağı
            MatLib.Visual(PrimitiveType.Cube, vend, new Vector3(0.125f, -0.15f, 0.1f),
                new Vector3(0.02f, 0.16f, 0.1f), new Color(0.85f, 0.85f, 0.85f), 0.3f, "IlkYardimKapagi");
            // Artı işareti
            MatLib.Visual(PrimitiveType.Cube, vend, new Vector3(0.137f, -0.15f, 0.1f), new Vector3(0.004f, 0.08f, 0.025f), new Color(0.9f, 0.05f, 0.05f), 0.6f, "Arti1");
            MatLib.Visual(PrimitiveType.Cube, vend, new Vector3(0.137f, -0.15f, 0.1f), new Vector3(0.004f, 0.025f, 0.08f), new Color(0.9f, 0.05f, 0.05f), 0.6f, "Arti2");

            // The label sits just in front of the screen (x 0.132 against 0.125), near the top of
            // the machine.
            var vendLbl = new GameObject("OtomatYazi");
            vendLbl.transform.SetParent(vend, false);
            vendLbl.transform.localPosition = new Vector3(0.132f, 0.42f, 0f);
            // Rotating -90° about y turns the text's forward axis to -x, so it reads from the
            // aisle side, like the screen face.
            vendLbl.transform.localRotation = Quaternion.Euler(0f, -90f, 0f);
            var vt = vendLbl.AddComponent<TextMesh>();
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            vt.font = font;
            // The TextMesh renderer is given the built-in font's own material so the glyphs draw
            // from that font's texture.
            vt.GetComponent<MeshRenderer>().sharedMaterial = font.material;
            vt.text = "OTOMAT\nşarj · ilk yardım";
            vt.fontSize = 40; vt.characterSize = 0.006f;
            vt.anchor = TextAnchor.MiddleCenter; vt.alignment = TextAlignment.Center;
            vt.color = new Color(0.1f, 0.25f, 0.1f);

            // The Vending trigger is shifted 0.15 toward the aisle from the machine's centre.
            AddStation(body, StationType.Vending, VendingPos + new Vector3(0.15f, 0f, 0f), new Vector3(0.5f, 1.4f, 0.6f));

            // ========= MOTOR =========
            MatLib.VisualMat(PrimitiveType.Cube, body, EnginePos, new Vector3(1.1f, 0.9f, 0.4f), metalDark, "MotorKapagi");
            MatLib.Visual(PrimitiveType.Cube, body, EnginePos + new Vector3(0f, 0.1f, 0.21f),
                new Vector3(0.9f, 0.08f, 0.02f), new Color(0.9f, 0.6f, 0.1f), 0.8f, "MotorSerit");
            // The Engine trigger is 1.3 by 1.1 by 0.8, larger than the 1.1 by 0.9 by 0.4 cover, so
            // it also covers the space just in front of it.
            AddStation(body, StationType.Engine, EnginePos, new Vector3(1.3f, 1.1f, 0.8f));
            // Empty anchor above the engine. It only receives a position here.
            smokeRoot = new GameObject("Duman").transform;
            smokeRoot.SetParent(body, false);
            smokeRoot.localPosition = EnginePos + new Vector3(0f, 0.5f, 0.2f);

            // ========= YOLCU KOLTUKLARI =========
            for (int i = 0; i < SeatCount; i++)
            {
                // Seat i comes from SeatPosition. Example: i = 0 gives (-0.85, 0, 2.9), the
                // front-left seat.
                Vector3 seat = SeatPosition(i);
                MatLib.SolidMat(PrimitiveType.Cube, body, seat + new Vector3(0f, 0.3f, 0f), new Vector3(0.8f, 0.14f, 0.55f), fabric, "Koltuk" + i);
                // Under each cushion a blocker fills the space from the floor up to 0.3.
                MatLib.Blocker(body, seat + new Vector3(0f, 0.15f, 0f), new Vector3(0.8f, 0.3f, 0.55f), "KoltukAlt");
                MatLib.VisualMat(PrimitiveType.Cube, body, seat + new Vector3(0f, 0.12f, 0f),
                    new Vector3(0.7f, 0.24f, 0.08f), metalDark, "KoltukAyak");
                MatLib.VisualMat(PrimitiveType.Cube, body, seat + new Vector3(0f, 0.8f, -0.27f),
                    new Vector3(0.8f, 0.85f, 0.1f), fabric, "KoltukSirt");
                MatLib.VisualMat(PrimitiveType.Cube, body, seat + new Vector3(0f, 1.24f, -0.27f), new Vector3(0.82f, 0.04f, 0.12f), handrail, "Tutamak");

                // The seat trigger sits 0.55 above the seat point and 0.02 forward. It is 0.7 by
                // 0.5 by 0.5 and slightly smaller than the cushion.
                var seatGo = new GameObject("OyuncuKoltugu" + i);
                seatGo.transform.SetParent(body, false);
                seatGo.transform.localPosition = seat + new Vector3(0f, 0.55f, 0.02f);
                var col = seatGo.AddComponent<BoxCollider>();
                col.isTrigger = true; col.size = new Vector3(0.7f, 0.5f, 0.5f);
                // PlayerSeat.index is the same i used for the position, so SeatPosition(index)
                // recovers its place.
                seatGo.AddComponent<PlayerSeat>().index = i;
            }

            // ========= RADYO + ARKA İZLEME =========
            AddStation(body, StationType.Radio, RadioPos, new Vector3(0.45f, 0.35f, 0.35f));
            // The RearWatch trigger covers the rear window area, 0.3 in front of the back wall and
            // 1.8 wide.
            AddStation(body, StationType.RearWatch, new Vector3(0f, 1.45f, -HalfLength + 0.3f),
                new Vector3(1.8f, 0.9f, 0.4f));

            // ========= ORTA KORKULUKLAR =========
            foreach (float z in new float[] { 4f, 1f, -2f })
            {
                // Vertical poles stand on both sides of the aisle at x ±0.42, at z 4, 1 and -2.
                MatLib.VisualMat(PrimitiveType.Capsule, body, new Vector3(0.42f, 1.25f, z),
                    new Vector3(0.05f, 1.25f, 0.05f), handrail);
                MatLib.VisualMat(PrimitiveType.Capsule, body, new Vector3(-0.42f, 1.25f, z),
                    new Vector3(0.05f, 1.25f, 0.05f), handrail);
            }
            // Two overhead rods run lengthwise along the ceiling above the poles.
            foreach (float x in new float[] { -0.42f, 0.42f })
            {
                var rod = MatLib.VisualMat(PrimitiveType.Capsule, body, new Vector3(x, 2.15f, -0.5f),
                    new Vector3(0.04f, HalfLength - 1.0f, 0.04f), handrail, "TavanBorusu");
                // Turning 90° about x lays each capsule along z. Its y scale of HalfLength - 1.0
                // (5.2) sets the rod length.
                rod.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            }

            // ========= DUVARLAR (ilanlar) =========
            string[] ads = { "poster_kola", "poster_kayip", "poster_hat", "poster_kola", "poster_kayip" };
            // The left-wall posters step 1.9 from z -4.6: -4.6, -2.7, -0.8, 1.1, 3.0.
            for (int i = 0; i < ads.Length; i++)
            {
                // Each right-wall poster, when built, sits 0.9 further forward and uses the entry
                // two places ahead, wrapping round. Example: i = 3 gives the left poster at 1.1
                // and the right one with ads[0] at 2.0.
                float z = -4.6f + i * 1.9f;
                var mat = MatLib.Tex(ads[i], 1f, 1f);
                MatLib.Quad(body, new Vector3(-HalfWidth + 0.07f, 2.24f, z), new Vector2(0.3f, 0.42f), mat, -90f, "Pano");
                // Only poster positions with z below 3.3 get a matching right-wall poster.
                if (z < 3.3f)
                    MatLib.Quad(body, new Vector3(HalfWidth - 0.07f, 2.24f, z + 0.9f), new Vector2(0.3f, 0.42f),
                        MatLib.Tex(ads[(i + 2) % ads.Length], 1f, 1f), 90f, "Pano");
            }

            // ========= TAVAN LAMBALARI =========
            float[] lz = { 4f, 0f, -4f };
            // Both arrays are sized from lz, so adding a z entry adds a bar and a light together.
            interiorLights = new Light[lz.Length];
            lightBars = new Renderer[lz.Length];
            // Two separate Unique materials are created. lampOffMat goes only to the last bar (z
            // -4), and the other bars share lampMat.
            var lampMat = MatLib.Unique(new Color(0.85f, 1f, 0.92f), 2f);
            var lampOffMat = MatLib.Unique(new Color(0.85f, 1f, 0.92f), 2f);
            for (int i = 0; i < lz.Length; i++)
            {
                var bar = MatLib.Visual(PrimitiveType.Cube, body,
                    new Vector3(0f, 2.42f, lz[i]), new Vector3(0.3f, 0.05f, 1.6f), Color.white, 0f, "IsikCubugu");
                // Assigning sharedMaterial directly keeps the bars on these two instances rather
                // than on per-renderer copies.
                bar.GetComponent<Renderer>().sharedMaterial = (i == lz.Length - 1) ? lampOffMat : lampMat;
                lightBars[i] = bar.GetComponent<Renderer>();
                var litGo = new GameObject("IcIsik");
                litGo.transform.SetParent(body, false);
                // Each light hangs 0.22 below its bar at the same z.
                litGo.transform.localPosition = new Vector3(0f, 2.2f, lz[i]);
                var lit = litGo.AddComponent<Light>();
                lit.type = LightType.Point;
                lit.range = 6f; lit.intensity = 1.5f; lit.color = new Color(0.85f, 1f, 0.9f);
                lit.shadows = LightShadows.None;
                interiorLights[i] = lit;
            }

            // ========= İZLEME KAMERASI + EKRANI (şoför paneli) =========
            var monitor = new GameObject("KameraEkrani").transform;
            // The field is set before the monitor is positioned. The monitor's location comes from
            // Cctv.MonitorPos.
            cctvMonitor = monitor;
            monitor.SetParent(body, false);
            monitor.localPosition = Cctv.MonitorPos;
            var driversEye = DriverSeatPos + new Vector3(0f, 1.5f, 0.05f); // oturmuş şoförün gözü
            // The forward axis points from the seated driver's eye (1.5 above DriverSeatPos, 0.05
            // forward) toward the monitor. The screen quad at local z -0.062 is therefore on the
            // side facing the driver.
            monitor.localRotation = Quaternion.LookRotation(Cctv.MonitorPos - driversEye, Vector3.up);
            // Uniform 1.25 scale. All monitor part sizes below are multiplied by it.
            monitor.localScale = Vector3.one * 1.25f;
            MatLib.Visual(PrimitiveType.Cube, monitor, new Vector3(0f, 0f, 0.06f), new Vector3(0.5f, 0.38f, 0.24f),
                new Color(0.08f, 0.08f, 0.09f), 0f, "EkranKasasi");
            MatLib.Visual(PrimitiveType.Cube, monitor, new Vector3(0f, 0.24f, 0.1f),
                new Vector3(0.06f, 0.12f, 0.06f), new Color(0.1f, 0.1f, 0.1f), 0f, "EkranAskisi");
            // The screen gets its own Unique material, kept through cctvScreen.
            var scr = MatLib.Quad(monitor, new Vector3(0f, 0f, -0.062f), new Vector2(0.42f, 0.31f),
                MatLib.Unique(new Color(0.01f, 0.012f, 0.012f), 0f), 0f, "EkranCami");
            cctvScreen = scr.GetComponent<Renderer>();

            // Ön üst köşede içeri bakan güvenlik kamerası
            var camGo = new GameObject("GuvenlikKamerasi");
            camGo.transform.SetParent(body, false);
            // The camera is mounted high in the front-left corner. A yaw of 172° turns it back
            // toward the rear, and a pitch of 16° tilts it down over the seats.
            camGo.transform.localPosition = new Vector3(-1.05f, 2.30f, 5.3f);
            // Housing parts are offset to negative z, behind the lens, so they stay out of the
            // camera's view.
            camGo.transform.localRotation = Quaternion.Euler(16f, 172f, 0f);
            MatLib.Visual(PrimitiveType.Cube, camGo.transform,
                new Vector3(0f, 0.01f, -0.11f), new Vector3(0.11f, 0.09f, 0.17f),
                new Color(0.82f, 0.82f, 0.80f), 0f, "KameraGovde");
            MatLib.Visual(PrimitiveType.Cube, camGo.transform, new Vector3(0f, 0.12f, -0.14f),
                new Vector3(0.03f, 0.16f, 0.03f), new Color(0.3f, 0.3f, 0.3f), 0f, "KameraAskisi");
            MatLib.Visual(PrimitiveType.Cube, camGo.transform, new Vector3(0f, 0.065f, -0.07f),
                new Vector3(0.14f, 0.012f, 0.22f), new Color(0.7f, 0.7f, 0.68f), 0f, "KameraSiperlik");
            var lensRecess = MatLib.Visual(PrimitiveType.Cylinder, camGo.transform,
                new Vector3(0f, 0.01f, -0.015f), new Vector3(0.075f, 0.025f, 0.075f), new Color(0.05f, 0.05f, 0.05f), 0f, "Lens");
            lensRecess.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            var lens = MatLib.Visual(PrimitiveType.Cylinder, camGo.transform,
                new Vector3(0f, 0.01f, 0.012f), new Vector3(0.05f, 0.004f, 0.05f), new Color(0.12f, 0.16f, 0.3f), 0.6f, "LensCami");
            lens.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            var rec = MatLib.Visual(PrimitiveType.Sphere, camGo.transform, new Vector3(0.045f, 0.04f, -0.02f),
                new Vector3(0.014f, 0.014f, 0.014f), Color.red, 0f, "KayitIsigi");
            rec.GetComponent<Renderer>().sharedMaterial = MatLib.Unique(new Color(0.3f, 0f, 0f), 0.01f);
            cctvLed = rec.GetComponent<Renderer>();
            // The Camera component is added to the same object as the housing, so its view matches
            // the modelled lens direction.
            cctvCamera = camGo.AddComponent<Camera>();
            cctvCamera.fieldOfView = 78f;
            cctvCamera.nearClipPlane = 0.05f;
            cctvCamera.farClipPlane = 25f;
            // A depth of -10 orders this camera before cameras with higher depth values whenever
            // it is enabled.
            cctvCamera.depth = -10;
            // The camera is created disabled, with a 78° field of view and clipping from 0.05 to
            // 25 m, enough to cover the bus length.
            cctvCamera.enabled = false;

            // Yolcu kontrol lambası
            MatLib.Visual(PrimitiveType.Cylinder, body, new Vector3(Passenger.InspectSpot.x, 2.46f, Passenger.InspectSpot.z),
                new Vector3(0.22f, 0.03f, 0.22f), new Color(0.15f, 0.15f, 0.15f), 0f, "KontrolLambasiGovde");
            // The fixture and the light share Passenger.InspectSpot's x and z, stacked just below
            // the ceiling.
            MatLib.Visual(PrimitiveType.Cylinder, body, new Vector3(Passenger.InspectSpot.x, 2.435f, Passenger.InspectSpot.z),
                new Vector3(0.16f, 0.01f, 0.16f), new Color(1f, 0.92f, 0.75f), 2.2f, "KontrolLambasi");
            var isik = new GameObject("KontrolIsigi");
            isik.transform.SetParent(body, false);
            // The light sits at y 2.40, below the fixture's glowing disc at 2.435.
            isik.transform.localPosition = new Vector3(Passenger.InspectSpot.x, 2.40f, Passenger.InspectSpot.z);
            // Euler(90, 0, 0) turns the spot's forward axis straight down onto the inspection
            // spot.
            isik.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            inspectLight = isik.AddComponent<Light>();
            inspectLight.type = LightType.Spot; inspectLight.spotAngle = 75f; inspectLight.innerSpotAngle = 40f;
            inspectLight.range = 3.6f; inspectLight.intensity = 2.4f;
            inspectLight.color = new Color(1f, 0.9f, 0.72f);
            inspectLight.shadows = LightShadows.Hard;

            // Farlar
            headLights = new Light[2];
            // The headlights are placed at z 6.45, ahead of the front face at 6.2, and pitched 6°
            // down. s = 0 is the left one.
            for (int s = 0; s < 2; s++)
            {
                var go = new GameObject("Far");
                go.transform.SetParent(body, false);
                go.transform.localPosition = new Vector3(s == 0 ? -0.9f : 0.9f, 0f, 6.45f);
                go.transform.localRotation = Quaternion.Euler(6f, 0f, 0f);
                var l = go.AddComponent<Light>();
                l.type = LightType.Spot; l.range = 50f; l.spotAngle = 60f; l.intensity = 4f;
                l.color = new Color(1f, 0.93f, 0.75f);
                // Only the left headlight casts hard shadows. The right one adds light only.
                l.shadows = (s == 0) ? LightShadows.Hard : LightShadows.None;
                headLights[s] = l;
                // The glowing lens is parented to body, not to the light, at the light's position
                // moved 0.08 back toward the body.
                MatLib.Visual(PrimitiveType.Sphere, body, go.transform.localPosition + new Vector3(0f, 0f, -0.08f),
                    new Vector3(0.28f, 0.28f, 0.1f), new Color(1f, 0.95f, 0.8f), 3f, "FarCam");
            }

            // Acil lambalar
            Vector3[] emgPos = { new Vector3(1.15f, 2.32f, 4.15f), new Vector3(0f, 2.36f, -5.55f) };
            // The first lamp is above the door area and the second is at the rear of the ceiling.
            // Both arrays follow emgPos order.
            emergencyLights = new Light[emgPos.Length];
            emergencyLamps = new Renderer[emgPos.Length];
            for (int i = 0; i < emgPos.Length; i++)
            {
                MatLib.Visual(PrimitiveType.Cube, body, emgPos[i] + new Vector3(0f, 0.06f, 0f),
                    new Vector3(0.22f, 0.06f, 0.12f), new Color(0.08f, 0.08f, 0.08f), 0f, "AcilLambaKasasi");
                var lamp = MatLib.Visual(PrimitiveType.Cube, body, emgPos[i],
                    new Vector3(0.18f, 0.05f, 0.1f), new Color(0.3f, 0.02f, 0.02f), 0f, "AcilLamba");
                emergencyLamps[i] = lamp.GetComponent<Renderer>();
                // Each lamp renderer gets its own Unique dark-red material, so each lamp's
                // material is kept in emergencyLamps.
                emergencyLamps[i].sharedMaterial = MatLib.Unique(new Color(0.3f, 0.02f, 0.02f), 0.01f);

                var el = new GameObject("AcilIsik").AddComponent<Light>();
                el.transform.SetParent(body, false);
                // Each light sits 0.15 below its lamp. Each starts disabled.
                el.transform.localPosition = emgPos[i] + new Vector3(0f, -0.15f, 0f);
                el.type = LightType.Point;
                el.range = 5f; el.intensity = 0.9f; el.color = new Color(1f, 0.08f, 0.04f);
                el.shadows = LightShadows.None;
                el.enabled = false;
                emergencyLights[i] = el;
            }

            // Yolcu sayacı
            var cnt = new GameObject("YolcuSayaci").transform;
            cnt.SetParent(body, false);
            // Counter group high in front near the windscreen. The text, screen and casing are
            // children offset along local z.
            cnt.localPosition = new Vector3(0.3f, 2.03f, 6f);
            MatLib.Visual(PrimitiveType.Cube, cnt, new Vector3(0f, 0f, 0.05f),
                new Vector3(0.52f, 0.17f, 0.09f), new Color(0.06f, 0.06f, 0.07f), 0f, "SayacKasasi");
            MatLib.Visual(PrimitiveType.Cube, cnt, new Vector3(0f, 0f, 0.003f),
                new Vector3(0.46f, 0.12f, 0.004f), new Color(0.12f, 0.02f, 0.01f), 0.4f, "SayacEkrani");
            // The text sits at z -0.004, in front of the screen face at 0.003 minus half its 0.004
            // depth, so it is not hidden by the screen.
            var ctxt = new GameObject("SayacYazi"); ctxt.transform.SetParent(cnt, false);
            ctxt.transform.localPosition = new Vector3(0f, 0f, -0.004f);
            counterText = ctxt.AddComponent<TextMesh>();
            var f2 = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            counterText.font = f2;
            counterText.GetComponent<MeshRenderer>().sharedMaterial = f2.material;
            counterText.fontSize = 48; counterText.characterSize = 0.0085f;
            counterText.anchor = TextAnchor.MiddleCenter; counterText.alignment = TextAlignment.Center;
            counterText.color = new Color(1f, 0.25f, 0.12f);
            // The initial text, shown until something else changes it.
            counterText.text = "YOLCU 00";

            // Nazarlık
            nazar = new GameObject("Nazarlik").transform;
            nazar.SetParent(body, false);
            nazar.localPosition = new Vector3(-0.2f, 2.12f, 5.86f);
            MatLib.Visual(PrimitiveType.Cube, nazar, new Vector3(0f, -0.08f, 0f),
                new Vector3(0.005f, 0.16f, 0.005f), new Color(0.8f, 0.7f, 0.3f), 0f, "Ip");
            // Ring colours and sizes are paired by index, from the largest outer ring (0.13) to
            // the smallest centre (0.03).
            var nColors = new Color[] { new Color(0.05f, 0.18f, 0.6f), new Color(0.92f, 0.92f, 0.95f), new Color(0.35f, 0.65f, 0.95f), new Color(0.02f, 0.02f, 0.03f) };
            float[] nSizes = { 0.13f, 0.085f, 0.06f, 0.03f };
            // Each ring is pushed 0.004 further toward -z than the previous one, so smaller rings
            // lie in front of larger ones instead of overlapping.
            for (int i = 0; i < nColors.Length; i++)
            {
                var rg = MatLib.Visual(PrimitiveType.Cylinder, nazar, new Vector3(0f, -0.23f, -0.004f * i),
                    new Vector3(nSizes[i], 0.006f, nSizes[i]), nColors[i], i == 0 ? 0.25f : 0.1f, "NazarHalka");
                rg.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                // Shadow casting is switched off for each ring.
                rg.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            // Çatlak
            nazarCrack = new GameObject("NazarCatlak");
            // The crack pieces are children of nazar, so they hang with it and share its active
            // state.
            nazarCrack.transform.SetParent(nazar, false);
            // Three thin black bars at x -0.02, 0 and 0.02, rotated -35°, -5° and 25°, lying in
            // front of the rings.
            for (int i = 0; i < 3; i++)
                MatLib.Visual(PrimitiveType.Cube, nazarCrack.transform, new Vector3(-0.02f + i * 0.02f, -0.23f, -0.02f),
                    new Vector3(0.006f, 0.12f, 0.003f), Color.black, 0f, "Catlak").transform.localRotation = Quaternion.Euler(0f, 0f, -35f + i * 30f);
            // Both the crack and the whole group start inactive. Activating only nazar shows it
            // intact.
            nazarCrack.SetActive(false);
            nazar.gameObject.SetActive(false);

            // Koltuk cebi
            MatLib.Visual(PrimitiveType.Cube, body, new Vector3(-0.39f, 0.4f, 5.0f),
                new Vector3(0.03f, 0.26f, 0.34f), new Color(0.08f, 0.08f, 0.09f), 0f, "KoltukCebi");

            // Kemal Usta'nın notları (otobüs içindeki yerler)
            for (int n = 1; n <= 4; n++)
                if (Campaign.NoteWhere(n) != Campaign.NoteSpot.StopBoard)
                    StoryNote.Create(body, Campaign.NoteBusPos(n), Campaign.NoteWhere(n), -1, 0f, Campaign.NoteWhere(n) == Campaign.NoteSpot.Dashboard);

            // ========= DIŞ ÇEVRE (çarpışma sınırları) =========
            var ground = new GameObject("DisZemin");
            // The outer bounds hang under this object, not under body, at y -0.95. The 0.5 thick
            // ground box then has its top at -0.7, level with GroundY and DoorOutside.
            ground.transform.SetParent(transform, false);
            ground.transform.localPosition = new Vector3(0f, -0.95f, 0f);
            var gcol = ground.AddComponent<BoxCollider>();
            // The ground is 60 by 120, which gives the room between the side bounds at x ±24 and
            // the front bound at z 50.
            gcol.size = new Vector3(60f, 0.5f, 120f);
            // The side and front bounds are 8 tall and centred at y 2, reaching from -2 to 6.
            MatLib.Blocker(transform, new Vector3(-24f, 2f, 0f), new Vector3(1f, 8f, 120f), "SinirSol");
            MatLib.Blocker(transform, new Vector3(24f, 2f, 0f), new Vector3(1f, 8f, 120f), "SinirSag");
            MatLib.Blocker(transform, new Vector3(0f, 2f, 50f), new Vector3(60f, 8f, 1f), "SinirOn");
        }

        /// <summary>
        /// Creates a named trigger box with a BusStation of the given type at a body-local
        /// position. The Door, Breaker, Vending, Engine, Radio, RearWatch and DriverSeat spots are
        /// all made this way.
        /// </summary>
        private static void AddStation(Transform root, StationType type, Vector3 localPos, Vector3 size)
        {
            var st = new GameObject("Istasyon_" + type);
            // The object is inactive while its components are added. BusStation's Awake and
            // OnEnable therefore run only after type has been assigned, when the object is
            // activated.
            st.SetActive(false);
            st.transform.SetParent(root, false);
            st.transform.localPosition = localPos;
            var col = st.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.size = size;
            st.AddComponent<BusStation>().type = type;
            // Activating last, after the parent, position, collider size and type are set, makes
            // the station appear fully configured.
            st.SetActive(true);
        }
    }
}
