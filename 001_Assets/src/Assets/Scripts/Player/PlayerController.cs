/*
 * Runs one networked player's body on the bus. The owning client reads keyboard and mouse each
 * frame to walk, drive, sit, keep rear watch, interact and use bag items. Every peer draws the
 * body, flashlight, salt ring and animation from replicated variables. Only the server changes
 * health, role, bag contents and salt. Update calls the owner or remote tick, then the shared
 * visual tick, then the server tick on the host. Owner-written variables such as Seat, Watching,
 * FlashOn and HeadPitch carry local choices to other peers, while server decisions reach the owner
 * through Owner-targeted RPCs that set local-only state such as the stun timer, battery and
 * camera.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SonDurak
{
    /// <summary>
    /// Otobüsteki oyuncunun birinci şahıs kontrolcüsü: yürüme, şoförlük, koltuk ve arka gözcü noktası, etkileşim,
    /// fener, çanta eşyaları, yaralanma/ölüm ve ölüyken izleme.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public class PlayerController : NetworkBehaviour, IInteractable
    {
        /// <summary>
        /// Set in OnNetworkSpawn for the object this client owns, and cleared on despawn or
        /// destroy, so it is null between sessions.
        /// </summary>
        public static PlayerController Local { get; private set; }
        /// <summary>
        /// Every spawned player on this peer, added on spawn and removed on despawn and destroy;
        /// NameOf, Of, SeatTaken and SpectateTick all search it linearly and skip null entries.
        /// </summary>
        public static readonly List<PlayerController> All = new List<PlayerController>();

        public const float SaltRadius = 2.4f;

        /// <summary>
        /// Owner-writable, so each client names itself; the spawn code trims the string so its
        /// UTF-8 form fits the fixed 32-byte buffer.
        /// </summary>
        public readonly NetworkVariable<FixedString32Bytes> PlayerName = new NetworkVariable<FixedString32Bytes>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<float> HeadPitch = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<bool> FlashOn = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        /// <summary>Rol: 0 Şoför, 1 Biletçi, 2 Gözcü, 3 Tamirci.</summary>
        public readonly NetworkVariable<int> Role = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// 0 means no action, 1 means a hold-interaction is in progress, and 2 means carrying; the
        /// owner writes it at the end of OwnerTick and AnimTick reads it on every peer.
        /// </summary>
        public readonly NetworkVariable<byte> ActionAnim = new NetworkVariable<byte>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Two-step health: 2 is healthy, 1 is wounded (IsWounded) and 0 or less is dead (IsDead);
        /// only the server writes it.
        /// </summary>
        public readonly NetworkVariable<int> Health = new NetworkVariable<int>(
            2, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Index of the bus seat this player occupies, or -1 when standing; owner-written, and
        /// checked against the bus's reserved-seat bitmask in SeatTaken.
        /// </summary>
        public readonly NetworkVariable<int> Seat = new NetworkVariable<int>(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<bool> Watching = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Packed item counts for all bag slots in one int, read and written only through
        /// Shop.BagCount and Shop.BagSet; the server owns it so clients cannot grant themselves
        /// items.
        /// </summary>
        public readonly NetworkVariable<int> Bag = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<bool> UvOn = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<bool> Zoom = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<int> Outfit = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Server-written and switched off by ServerTick once saltUntil passes or the player dies.
        /// </summary>
        public readonly NetworkVariable<bool> SaltOn = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        public bool IsSalted => SaltOn.Value && !IsDead;
        public bool UvActive => UvOn.Value && !IsDead;

        /// <summary>
        /// Local to the owner and not replicated: 1 is a full UV lamp charge, and ToolTick drains
        /// and refills it.
        /// </summary>
        public float UvCharge { get; private set; }
        /// <summary>
        /// Bag slot index in the range 0 to Shop.ItemCount-1, chosen with number keys or the scroll
        /// wheel in ToolTick.
        /// </summary>
        public int SelectedItem { get; private set; }
        public bool IsSeated => Seat.Value >= 0;
        public bool IsDead => Health.Value <= 0;
        public bool IsWounded => Health.Value == 1;

        /// <summary>
        /// Falls back to a client-id label when the replicated name is empty or whitespace, for
        /// example before the owner has written it.
        /// </summary>
        public string DisplayName
        {
            get
            {
                string n = PlayerName.Value.ToString();
                if (!string.IsNullOrWhiteSpace(n)) return n;
                return "Oyuncu " + OwnerClientId;
            }
        }

        /// <summary>
        /// Unlike Of, this also matches players that are no longer spawned, and returns a generic
        /// word when no entry has the id.
        /// </summary>
        public static string NameOf(ulong clientId)
        {
            foreach (var p in All)
                if (p != null && p.OwnerClientId == clientId) return p.DisplayName;
            return "Biri";
        }

        /// <summary>
        /// Returns only spawned players, so RPC handlers that use it never act on a despawning
        /// object.
        /// </summary>
        public static PlayerController Of(ulong clientId)
        {
            foreach (var p in All)
                if (p != null && p.IsSpawned && p.OwnerClientId == clientId) return p;
            return null;
        }

        /// <summary>
        /// Fraction from 0 to 1 of the current hold-to-use interaction, advanced in Interact and
        /// reset to 0 by seating, driving, death and stun.
        /// </summary>
        public float HoldProgress { get; private set; }
        public bool IsStunned => stunTimer > 0f;
        public bool Exhausted => exhausted;
        public bool IsOutside { get; private set; }
        public Camera Cam => cam;
        public Transform Head => head;

        /// <summary>
        /// Derived from the bus's replicated driver id rather than stored here, so every peer
        /// agrees on who drives without a separate variable.
        /// </summary>
        public bool IsDriving
        {
            get
            {
                var bus = BusState.Instance;
                return bus != null && bus.IsSpawned && bus.DriverClientId.Value == OwnerClientId;
            }
        }

        public string CurrentPrompt { get; private set; } = "";
        /// <summary>
        /// Owner-only flashlight charge from 0 to 1; remote copies keep 1, which is why SharedTick
        /// uses full charge for players it does not own.
        /// </summary>
        public float Battery { get; private set; } = 1f;
        public float Stamina { get; private set; } = 1f;
        public string SpectateName { get; private set; } = "";

        public static readonly string[] RoleNames = { "Şoför", "Biletçi", "Gözcü", "Tamirci" };
        public static readonly string[] RoleHints =
        {
            "Otobüsü sür, duraklarda dur, kapıyı aç (şoförken F).",
            "Kontrol noktasındaki yolcunun biletini incele (E); yönetmeliğe göre koltuğa gönder (R) ya da geri indir (G). Yönetmelik: Y",
            "Fenerini hazır tut, arka camdan gözetle (E): karanlıkta avlanan şeyi fenerle (F) üstüne tutarak kovala.",
            "Motoru soğut / tamir et (arka kapak), sigortayı kaldır (sol ön duvar), yaralıları sar (E basılı).",
        };
        /// <summary>
        /// Picked by OwnerClientId modulo 4 in BuildBody, for example client 6 gets index 2.
        /// </summary>
        static readonly Color[] PlayerColors =
        {
            new Color(0.75f, 0.5f, 0.1f), new Color(0.2f, 0.45f, 0.75f),
            new Color(0.35f, 0.6f, 0.25f), new Color(0.7f, 0.25f, 0.5f),
        };
        /// <summary>Arka camdan gözetleme noktası.</summary>
        public static readonly Vector3 RearWatchSpot = new Vector3(0f, 0.05f, -5.25f);

        /// <summary>
        /// CharacterController is enabled only while the owner walks freely; it is switched off
        /// while driving, seated, watching, dead and on every remote copy, and turned off around
        /// each direct position change.
        /// </summary>
        CharacterController cc;
        Transform head;
        Transform visualRoot;
        Transform handTire;
        Camera cam;
        Light flashlight;
        /// <summary>
        /// Owner look angles in degrees; pitch is kept between -85 and 85 and copied to HeadPitch
        /// when it differs by more than one degree.
        /// </summary>
        float yaw, pitch;
        /// <summary>
        /// Vertical speed: set by jumps and pushes, reduced by gravity in Move and zeroed on
        /// teleports.
        /// </summary>
        float vy;
        /// <summary>
        /// Extra horizontal velocity from hits and bumps, faded toward zero in Move at 3 per
        /// second.
        /// </summary>
        Vector3 external;
        /// <summary>
        /// Seconds left of knockdown; while above zero, look and movement input is ignored and the
        /// camera drops to the floor.
        /// </summary>
        float stunTimer;
        float shake;
        float sendTimer;
        float lastBusSpeed;
        float smoothedAccel;
        float lastBusX;
        float bobPhase;
        float stepDist;
        float leftBehindTimer;
        bool wasDriving;
        bool holdNeedsRelease;
        bool wasDead;
        bool exhausted;
        bool sprinting;
        bool batteryWarned;
        float breathTimer;
        float woundedTime;
        Vector3 lastRemotePos;
        /// <summary>
        /// Last health value seen by AnimTick, used to detect the frames when the player dies or
        /// gets up so the one-shot animation plays only once.
        /// </summary>
        int lastHealthAnim = 2;
        Vector3 lastAnimPos;
        float animSpeed;
        int spectateIndex;
        float spectateYaw;
        CharacterRig rig;
        GameObject flashBody;
        /// <summary>
        /// Interactable whose hold progress is accumulating; switching to another target restarts
        /// progress from zero.
        /// </summary>
        IInteractable holdTarget;
        /// <summary>
        /// Last bag value written to Shop.SavedBag, so the save runs only when the bag changes.
        /// </summary>
        int lastSavedBag = -1;
        float saltUntil;
        /// <summary>
        /// Time before which the local bag is not saved; this leaves room for RestoreBagRpc to come
        /// back, so the empty starting bag does not overwrite the saved one.
        /// </summary>
        float bagSyncFrom;
        int appliedOutfit = -1;
        /// <summary>
        /// Original base colors of the rig materials, captured once so each outfit tint is blended
        /// from the originals and does not stack on earlier tints.
        /// </summary>
        Dictionary<Material, Color> outfitBase;
        Transform saltRing;
        static Texture2D flashCookie;
        bool tlOut;
        bool tlDrive;
        PlayerController spectateTarget;

        /// <summary>
        /// Sizes the capsule for a 1.8 m body standing on the transform origin, with its center
        /// half the height up so the feet sit at local y 0.
        /// </summary>
        void Awake()
        {
            cc = GetComponent<CharacterController>();
            cc.height = 1.8f;
            cc.radius = 0.3f;
            cc.center = new Vector3(0, 0.9f, 0);
            cc.stepOffset = 0.4f;
            cc.slopeLimit = 50f;
        }

        /// <summary>
        /// Runs on every peer when the object spawns. The body is built first, because the owner
        /// branch below parents the camera to the head that BuildBody creates.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            if (!All.Contains(this)) All.Add(this);
            BuildBody();
            // Roles go round-robin by join order on the server: when the third player spawns,
            // All.Count is 3, so the role is (3-1) % 4 = 2.
            if (IsServer)
                Role.Value = Mathf.Max(0, All.Count - 1) % RoleNames.Length;

            if (IsOwner)
            {
                Local = this;
                string n = GameBootstrap.Instance != null ? GameBootstrap.Instance.PlayerName : "Oyuncu";
                // Cut to 12 characters, then one character at a time until the UTF-8 size fits;
                // for example, 12 three-byte characters are 36 bytes and are trimmed to 9
                // characters, which is 27 bytes.
                if (n.Length > 12) n = n.Substring(0, 12);
                while (System.Text.Encoding.UTF8.GetByteCount(n) > 29) n = n.Substring(0, n.Length - 1);   // FixedString32Bytes: 29 bayt
                PlayerName.Value = n;
                // Only the owner gets a camera, audio listener and post effect; the lobby camera
                // is turned off so only one main camera renders.
                var camGo = new GameObject("OyuncuKamera");
                camGo.tag = "MainCamera";
                camGo.transform.SetParent(head, false);
                camGo.transform.localPosition = new Vector3(0f, 0.05f, 0.12f);
                cam = camGo.AddComponent<Camera>();
                cam.nearClipPlane = 0.05f;
                cam.farClipPlane = 220f;
                cam.fieldOfView = 72f;
                camGo.AddComponent<AudioListener>();
                camGo.AddComponent<PS1Camera>();
                if (GameBootstrap.Instance != null && GameBootstrap.Instance.lobbyCamera != null)
                    GameBootstrap.Instance.lobbyCamera.gameObject.SetActive(false);

                // The controller is disabled around the move so the new position is not overridden
                // by its internal state; players are spread along z by id, so client 3 stands at z
                // = 1.2.
                cc.enabled = false;
                transform.position = new Vector3(0f, 0.05f, -1.5f + (OwnerClientId % 4) * 0.9f);
                cc.enabled = true;
                // Shadows-only rendering hides the owner's own body from their camera but keeps
                // its shadow.
                SetOwnBodyHidden(true);
                if (flashlight != null) flashlight.shadows = LightShadows.Hard;   // gölgeyi yalnızca kendi fenerimiz atıyor
                Outfit.Value = Shop.Outfit;
                UvCharge = 1f;
                // Bag saving waits 2.5 seconds so the saved bag sent to the server can come back
                // first.
                bagSyncFrom = Time.time + 2.5f;
                int savedBag = Shop.SavedBag;
                // Only a non-empty saved bag is sent; the server rebuilds it slot by slot in
                // RestoreBagRpc.
                if (savedBag != 0) RestoreBagRpc(savedBag);
            }
            else
            {
                // Uzak karakter: konumu ağdan geliyor, yerel fizik kapalı
                cc.enabled = false;
                lastRemotePos = transform.position;
            }
        }

        /// <summary>
        /// Removes the player from the static list. For the local player it also saves the bag, but
        /// only after the startup delay so the empty starting bag is never saved, then brings back
        /// the lobby camera.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            All.Remove(this);
            if (Local == this)
            {
                if (Time.time > bagSyncFrom) Shop.SavedBag = Bag.Value;
                Local = null;
                if (GameBootstrap.Instance != null && GameBootstrap.Instance.lobbyCamera != null)
                    GameBootstrap.Instance.lobbyCamera.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Repeats the cleanup in case the object is destroyed without a network despawn, so All
        /// and Local never keep a destroyed player.
        /// </summary>
        public override void OnDestroy()
        {
            All.Remove(this);
            if (Local == this) Local = null;
            base.OnDestroy();
        }

        /// <summary>
        /// Switches every renderer under the visual root between shadows-only and normal. The owner
        /// hides its body while alive and shows it while dead, so the spectating camera can see the
        /// corpse.
        /// </summary>
        void SetOwnBodyHidden(bool hidden)
        {
            if (visualRoot == null) return;
            // Kendi gövden görünmesin ama gölgesi kalsın
            var mode = hidden ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly : UnityEngine.Rendering.ShadowCastingMode.On;
            foreach (var r in visualRoot.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = mode;
        }

        /// <summary>
        /// Builds the visible body, an interaction trigger capsule, the head pivot, the flashlight
        /// and a spare-tire prop, all in code. The early return keeps spawn from building it twice.
        /// </summary>
        void BuildBody()
        {
            if (visualRoot != null) return;
            Color suit = PlayerColors[OwnerClientId % (ulong)PlayerColors.Length];
            visualRoot = new GameObject("Gorsel").transform;
            visualRoot.SetParent(transform, false);
            lastAnimPos = transform.position;
            // A trigger capsule the size of the body, so other players' raycasts in Interact can
            // hit this player and read its IInteractable prompt.
            var interactBall = new GameObject("EtkilesimAlani");
            interactBall.transform.SetParent(transform, false);
            var ballCol = interactBall.AddComponent<CapsuleCollider>();
            ballCol.isTrigger = true;
            ballCol.center = new Vector3(0f, 0.9f, 0f);
            ballCol.height = 1.8f;
            ballCol.radius = 0.35f;

            if (CharacterLibrary.Available)
            {
                // The crew model comes from OwnerClientId modulo 8 and its scale from that index
                // modulo 3; index 5 gives 1.76 + 2 × 0.03 = 1.82 m.
                int crewIdx = (int)(OwnerClientId % 8);
                // Her oyuncu biraz farklı boyda (1,76-1,82)
                rig = CharacterRig.Spawn(CharacterLibrary.Crew(crewIdx), visualRoot, 1.76f + (crewIdx % 3) * 0.03f);
                if (rig != null)
                {
                    // When the index is past the number of real crew models, the rig is recolored
                    // with the player's suit color.
                    if (crewIdx >= CharacterLibrary.CrewCount) rig.Recolor(suit, 0.28f);
                    rig.Anim.Play("idle", 0f);
                }
            }
            // Primitive capsule body and stripe, used when no character rig could be made.
            if (rig == null)
            {
                var suitMat = MatLib.Tex("metal", Vector2.one, suit * 1.3f, 0f, null);
                MatLib.VisualMat(PrimitiveType.Capsule, visualRoot, new Vector3(0f, 0.85f, 0f), new Vector3(0.6f, 0.85f, 0.5f), suitMat, "Govde");
                MatLib.Visual(PrimitiveType.Cube, visualRoot, new Vector3(0f, 1.05f, 0f), new Vector3(0.62f, 0.08f, 0.52f), new Color(1f, 0.9f, 0.2f), 0.6f, "Serit");
            }
            // The head is a separate pivot at eye height; OwnerTick and RemoteTick pitch and lower
            // it, and the camera and flashlight ride on it.
            head = new GameObject("Kafa").transform;
            head.SetParent(transform, false);
            head.localPosition = new Vector3(0f, 1.6f, 0f);
            if (rig == null)
            {
                MatLib.Visual(PrimitiveType.Sphere, head, Vector3.zero, new Vector3(0.38f, 0.42f, 0.38f), new Color(0.85f, 0.7f, 0.58f), 0f, "KafaKure");
            }

            // The spotlight starts without shadows and disabled; the owner turns on its own
            // light's shadows at spawn, and SharedTick turns the light on from FlashOn or UvOn.
            var fenerGo = new GameObject("Fener");
            fenerGo.transform.SetParent(head, false);
            fenerGo.transform.localPosition = new Vector3(0.18f, -0.12f, 0.25f);
            flashlight = fenerGo.AddComponent<Light>();
            flashlight.type = LightType.Spot;
            flashlight.range = 24f;
            flashlight.spotAngle = 48f;
            flashlight.innerSpotAngle = 22f;
            flashlight.intensity = 3.2f;
            flashlight.color = new Color(1f, 0.95f, 0.82f);
            flashlight.shadows = LightShadows.None;
            flashlight.cookie = FlashCookie();
            flashlight.enabled = false;
            // Fener gövdesi sağ elde; karakter modeli yoksa kafaya bağlı
            var torchHand = rig != null ? rig.RightHand : null;
            var flashBodyGo = MatLib.Visual(PrimitiveType.Cylinder, torchHand != null ? torchHand : head, Vector3.zero,
                new Vector3(0.05f, 0.07f, 0.05f), new Color(0.15f, 0.15f, 0.15f), 0f, "FenerGovde");
            if (torchHand != null)
            {
                // Elin ölçeğini dengele
                float s = Mathf.Max(0.0001f, torchHand.lossyScale.x);
                flashBodyGo.transform.localScale = new Vector3(0.05f, 0.07f, 0.05f) / s;
                flashBodyGo.transform.localPosition = new Vector3(0f, 0.08f, 0.03f) / s;
            }
            else { flashBodyGo.transform.localPosition = new Vector3(0.18f, -0.12f, 0.2f); flashBodyGo.transform.localRotation = Quaternion.Euler(90f, 0, 0); }
            // Starts hidden; SharedTick shows it whenever the light is lit.
            flashBodyGo.SetActive(false);
            flashBody = flashBodyGo;
            if (IsOwner) flashBodyGo.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;

            // Spare-tire prop held in front of the head, built hidden; SharedTick keeps it hidden.
            handTire = new GameObject("ElStepne").transform;
            handTire.SetParent(head, false);
            handTire.localPosition = new Vector3(0.0f, -0.65f, 0.55f);
            var rubber = MatLib.Visual(PrimitiveType.Cylinder, handTire, Vector3.zero, new Vector3(0.75f, 0.12f, 0.75f), new Color(0.05f, 0.05f, 0.05f), 0f, "Lastik");
            rubber.transform.localRotation = Quaternion.Euler(0, 0, 90);
            var rim = MatLib.Visual(PrimitiveType.Cylinder, handTire, Vector3.zero, new Vector3(0.42f, 0.13f, 0.42f), new Color(0.55f, 0.55f, 0.58f), 0f, "Jant");
            rim.transform.localRotation = Quaternion.Euler(0, 0, 90);
            handTire.gameObject.SetActive(false);
        }

        /// <summary>El feneri deseni: kodla üretilen yumuşak kenarlı daire, içinde hafif halka ve doku.</summary>
        static Texture2D FlashCookie()
        {
            // Built once and kept in a static field, so all players' flashlights share one
            // texture.
            if (flashCookie != null) return flashCookie;
            flashCookie = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = "FenerDeseni" };
            flashCookie.wrapMode = TextureWrapMode.Clamp;
            flashCookie.filterMode = FilterMode.Bilinear;
            var px = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // Pixel centers are mapped into the range -1 to 1, and r is the distance from
                    // the center, where 1 is the edge of the cookie.
                    float dx = (x + 0.5f) / 128f * 2f - 1f, dy = (y + 0.5f) / 128f * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Full brightness inside r 0.82, fading smoothly to 0 at r 1.
                    float holo = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.82f, 1f, r));
                    // Gives a brighter center that eases down to 55% by r 0.62. At r 0.42, the
                    // InverseLerp is 0.574, SmoothStep gives 0.610, and the factor is 0.55 + 0.45
                    // × 0.39, about 0.726.
                    holo *= 0.55f + 0.45f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 0.62f, r)));
                    // Adds a thin bright ring at r 0.42; at that radius, the 0.726 above becomes
                    // about 0.946, which is a byte value of 241.
                    holo += 0.22f * Mathf.Exp(-Mathf.Pow((r - 0.42f) / 0.05f, 2f));
                    // Darkens a narrow band at r 0.7 by up to 35%.
                    holo *= 1f - 0.35f * Mathf.Exp(-Mathf.Pow((r - 0.7f) / 0.04f, 2f));
                    // Perlin noise above 0.68 dims the pixel to 72%, giving blotchy patches; the
                    // offsets pick a fixed region of the noise so the pattern is the same every
                    // run.
                    if (Mathf.PerlinNoise(dx * 4.3f + 11f, dy * 4.3f + 3f) > 0.68f) holo *= 0.72f;
                    holo = Mathf.Clamp01(holo);
                    byte c = (byte)Mathf.RoundToInt(holo * 255f);
                    // Gray and alpha use the same value, so the cookie works whichever channel the
                    // light reads.
                    px[y * 128 + x] = new Color32(c, c, c, c);
                }
            flashCookie.SetPixels32(px);
            flashCookie.Apply(false, false);
            return flashCookie;
        }

        /// <summary>
        /// The owner tick runs before SharedTick so the same frame's input changes to FlashOn and
        /// UvOn are drawn at once; the server tick runs last on the host.
        /// </summary>
        void Update()
        {
            if (!IsSpawned) return;

            if (IsOwner) OwnerTick(Time.deltaTime);
            else RemoteTick(Time.deltaTime);

            SharedTick();
            if (IsServer) ServerTick(Time.deltaTime);
        }

        /// <summary>
        /// Runs on every peer to drive the visuals that follow replicated state: animation, the
        /// flashlight and torch from FlashOn and UvOn, the outfit and the salt ring.
        /// </summary>
        void SharedTick()
        {
            AnimTick(Time.deltaTime);
            bool uv = UvOn.Value && !IsDead;
            bool lit = (FlashOn.Value || uv) && !IsDead;
            if (flashlight != null && flashlight.enabled != lit) flashlight.enabled = lit;
            if (flashBody != null && flashBody.activeSelf != lit) flashBody.SetActive(lit);
            // The outfit is reapplied only when the replicated value changes, and it is clamped so
            // an out-of-range value cannot index past the color table.
            if (rig != null && Outfit.Value != appliedOutfit)
                ApplyOutfit(Mathf.Clamp(Outfit.Value, 0, Shop.OutfitNames.Length - 1));
            SaltVisualTick();
            // UV mode overrides the normal beam with a narrower, purple, steady light and skips
            // the battery flicker below.
            if (uv && flashlight != null)
            {
                flashlight.color = new Color(0.55f, 0.22f, 1f);
                flashlight.spotAngle = 36f;
                flashlight.innerSpotAngle = 14f;
                flashlight.intensity = 2.6f;
            }
            else if (lit && flashlight != null)
            {
                flashlight.color = new Color(1f, 0.95f, 0.82f);
                flashlight.spotAngle = 48f;
                flashlight.innerSpotAngle = 22f;
                // Remote players always use full charge because Battery exists only on the owner;
                // only your own torch dims as its battery runs down.
                float charge = IsOwner ? Battery : 1f;
                float flickerAt = charge < 0.2f ? 0.35f : 0.08f;
                // Brightness drops from 3.2 at 35% charge or more to 1.4 at empty. At 10% charge,
                // that is 1.4 + 1.8 × 0.286, about 1.91, and each flicker dips to 30% of that.
                float full = Mathf.Lerp(1.4f, 3.2f, Mathf.Clamp01(charge / 0.35f));
                // Pil azaldıkça fener daha sık titriyor
                flashlight.intensity = Mathf.PerlinNoise(Time.time * (charge < 0.2f ? 9f : 3f), OwnerClientId) > flickerAt ? full : full * 0.3f;
            }
            if (handTire != null && handTire.gameObject.activeSelf) handTire.gameObject.SetActive(false);
        }

        /// <summary>Sunucu: tuz süresi ve yaralının kendiliğinden iyileşmesi (otururken dört kat hızlı).</summary>
        void ServerTick(float dt)
        {
            if (SaltOn.Value)
            {
                // Salt ends when its timer passes or its holder dies, whichever comes first.
                if (Time.time > saltUntil || IsDead) SaltOn.Value = false;
            }
            if (IsWounded)
            {
                // Standing heals in 120 seconds of wound time, and sitting in 30 seconds, because
                // seated time counts four times as fast.
                woundedTime += dt * (IsSeated ? 4f : 1f);
                if (woundedTime > 120f)
                {
                    Health.Value = 2;
                    woundedTime = 0f;
                    if (BusState.Instance != null) BusState.Instance.ServerTellPlayer(OwnerClientId, IsSeated ? "Oturup soluklandın. Kanama durdu." : "Kanama durdu. Kendine geldin.");
                }
            }
            else woundedTime = 0f;
        }

        /// <summary>
        /// Kills outright whatever the health, and counts the death once both globally and in the
        /// player's stats; DeathRpc then plays the death effects on the owner.
        /// </summary>
        public void ServerKill()
        {
            if (!IsServer || IsDead) return;
            Health.Value = 0;
            if (BusState.Instance != null)
            {
                BusState.Instance.Deaths.Value++;
                BusState.Instance.ServerStat(OwnerClientId, BusState.Stat.Deaths, 1);
            }
            DeathRpc();
        }

        /// <summary>Sunucu: hasar. Can iki katmanlı: ilk isabet yaralar, ikincisi öldürür.</summary>
        public void ServerHurt(Vector3 from, float stun, Vector3 push, bool god)
        {
            // Damage is ignored on clients and on players already dead, so one death is not
            // counted twice.
            if (!IsServer || IsDead) return;
            // If the bus absorbs the hit, the player takes no damage and only gets 40% of the stun
            // and push.
            if (!god && BusState.Instance != null && BusState.Instance.ServerNazarAbsorb(this))
            {
                StunRpc(stun * 0.4f, push * 0.4f);
                return;
            }
            // A god hit costs no health. Because of the IsDead check at the top, such a hit always
            // takes the stun branch below.
            if (!god)
            {
                Health.Value--;
            }
            woundedTime = 0f;
            // From health 2, one hit leaves the player wounded and stunned; from health 1, the hit
            // kills, and a dead player gets no stun.
            if (IsDead)
            {
                DeathRpc();
                if (BusState.Instance != null)
                {
                    BusState.Instance.ServerStat(OwnerClientId, BusState.Stat.Deaths, 1);
                    BusState.Instance.Deaths.Value++;
                    BusState.Instance.MessageRpc(DisplayName + " ÖLDÜ. (Bir sonraki durakta yeniden binebilir)");
                }
            }
            else StunRpc(stun, push);
        }

        /// <summary>Sunucu: canı doldur; ölüyse ya da tur başlıyorsa sahibinde yeniden doğur.</summary>
        public void ServerRespawn(bool roundStart)
        {
            // Health is always refilled, but the owner is only told to respawn for a death or a
            // round start; only a dead player is moved back into the bus.
            if (!IsServer) return;
            bool wasDead = IsDead;
            Health.Value = 2;
            woundedTime = 0f;
            if (wasDead || roundStart) RespawnRpc(wasDead);
        }

        [Rpc(SendTo.Owner)]
        void DeathRpc()
        {
            stunTimer = 0f;
            FlashOn.Value = false;
            GameUI.Flash(new Color(0.5f, 0f, 0f, 0.9f));
            if (PS1Screen.Instance != null) PS1Screen.Instance.Fear = 1f;
            if (SoundFx.Instance != null) SoundFx.Instance.PlayUINamed("death_sting", 1f);
        }

        [Rpc(SendTo.Owner)]
        void RespawnRpc(bool teleport)
        {
            stunTimer = 0f;
            Battery = Mathf.Max(Battery, 0.6f);

            if (Seat.Value != -1) { Seat.Value = -1; }
            if (Watching.Value) { Watching.Value = false; }
            if (teleport)
            {
                cc.enabled = false;
                // Respawn point: a fixed offset from the inside of the door, facing 180 degrees.
                transform.position = BusBuilder.DoorInside + new Vector3(-0.5f, 0.05f, -0.6f);
                cc.enabled = true;
                vy = 0f; external = Vector3.zero;
                yaw = 180f;
            }
            if (cam != null && cam.transform.parent != head)   // izleme kamerasını kafaya geri bağla
            {
                cam.transform.SetParent(head, false);
                cam.transform.localPosition = new Vector3(0f, 0.05f, 0.12f);
                cam.transform.localRotation = Quaternion.identity;
            }
            // The body goes back to shadows-only for first person after being fully visible while
            // spectating.
            SetOwnBodyHidden(true);
            if (PS1Screen.Instance != null) PS1Screen.Instance.Fade = 0f;
        }

        public void ServerHeal()
        {
            if (!IsServer || IsDead) return;
            Health.Value = 2;
            woundedTime = 0f;
        }

        /// <summary>
        /// Runs on the owner, either from the battery item effect or when called by other code; the
        /// conductor's UV lamp refills with it.
        /// </summary>
        public void RechargeBattery()
        {
            Battery = 1f;
            batteryWarned = false;
            if (Role.Value == (int)RoleType.Conductor) UvCharge = 1f;
        }

        [Rpc(SendTo.Server)]
        void RestoreBagRpc(int bag, RpcParams rpcParams = default)
        {
            if (rpcParams.Receive.SenderClientId != OwnerClientId) return;
            int clean = 0;
            for (int i = 0; i < Shop.ItemCount; i++)
                clean = Shop.BagSet(clean, i, Shop.BagCount(bag, i));
            Bag.Value = clean;
        }

        [Rpc(SendTo.Server)]
        public void AddItemRpc(int item, RpcParams rpcParams = default)
        {
            // Requests from clients other than the owner, and item indexes outside the shop's
            // range, are dropped.
            if (rpcParams.Receive.SenderClientId != OwnerClientId || item < 0 || item >= Shop.ItemCount) return;
            int count = Shop.BagCount(Bag.Value, item);
            // A slot already at Shop.MaxPerItem stays full and nothing is added.
            if (count >= Shop.MaxPerItem) return;
            Bag.Value = Shop.BagSet(Bag.Value, item, count + 1);
        }

        [Rpc(SendTo.Server)]
        void UseItemRpc(int item, RpcParams rpcParams = default)
        {
            if (rpcParams.Receive.SenderClientId != OwnerClientId || IsDead || item < 0 || item >= Shop.ItemCount) return;
            var bus = BusState.Instance;
            if (bus == null || !bus.IsSpawned) return;
            int count = Shop.BagCount(Bag.Value, item);
            if (count <= 0) return;
            if (!ServerApplyItem((ItemType)item, bus)) return;
            Bag.Value = Shop.BagSet(Bag.Value, item, count - 1);
            bus.ServerStat(OwnerClientId, BusState.Stat.Items, 1);
        }

        /// <summary>
        /// Applies one item's effect on the server and returns whether it took effect; each false
        /// case tells the player why and keeps the item.
        /// </summary>
        bool ServerApplyItem(ItemType it, BusState bus)
        {
            var director = EpisodeDirector.Instance;
            bool hasDirector = director != null && director.IsSpawned;
            switch (it)
            {
                case ItemType.Battery:
                    ItemEffectRpc((int)it);
                    bus.ServerTellPlayer(OwnerClientId, "Fenere yeni pil taktın.");
                    return true;
                case ItemType.Fuse:
                    // A fuse cannot help during a full outage and is only usable while the bus is
                    // in the Driving phase.
                    if (hasDirector && director.PowerOut.Value)
                    {
                        bus.ServerTellPlayer(OwnerClientId, "Akım hiç yok; sigorta burada işe yaramaz.");
                        return false;
                    }
                    if (bus.CurrentPhase != GamePhase.Driving)
                    {
                        bus.ServerTellPlayer(OwnerClientId, "Sigortayı seferde kullan.");
                        return false;
                    }
                    bus.LightsOn.Value = true;
                    // Keeps the lights on for 25 seconds from now through the bus's
                    // LightsLockUntil time.
                    bus.LightsLockUntil = Time.time + 25f;
                    bus.MessageRpc(DisplayName + " yedek sigortayı taktı: ışıklar 25 sn kimseye sönmez.");
                    return true;
                case ItemType.RepairKit:
                    // The kit is refused unless the engine is broken, damage is at least 1, or
                    // heat is at least 40; for example, damage 0.5 with heat 35 counts as nothing
                    // to repair.
                    if (!bus.EngineBroken.Value && bus.Damage.Value < 1f && bus.EngineHeat.Value < 40f)
                    {
                        bus.ServerTellPlayer(OwnerClientId, "Tamir edilecek bir şey yok.");
                        return false;
                    }
                    bus.EngineBroken.Value = false;
                    bus.EngineHeat.Value = Mathf.Min(bus.EngineHeat.Value, 25f);
                    // Takes 20 off damage without going below zero, and caps heat at 25.
                    bus.Damage.Value = Mathf.Max(0f, bus.Damage.Value - 20f);
                    bus.ServerStat(OwnerClientId, BusState.Stat.Repairs, 1);
                    bus.MessageRpc(DisplayName + " tamir kitini açtı: motor çalışıyor, gövde biraz toparlandı.");
                    return true;
                case ItemType.Crate:
                    // A crate only counts during a Pursuit episode whose stage is not 4; the
                    // director's counter rises by one and stops at 8.
                    if (hasDirector && director.CurrentType == EpisodeType.Pursuit && director.Stage.Value != 4)
                    {
                        director.I2.Value = Mathf.Min(director.I2.Value + 1, 8);
                        bus.MessageRpc(string.Format("{0} arka koltuğa bir kargo sandığı daha sürükledi. ({1} sandık)", DisplayName, director.I2.Value));
                        return true;
                    }
                    bus.ServerTellPlayer(OwnerClientId, "Sandık kovalamada işe yarar: o zaman arka koltuğa koyarsın.");
                    return false;
                case ItemType.Salt:
                    // Sets the expiry that ServerTick checks; the ring itself appears on every
                    // peer through SaltOn.
                    saltUntil = Time.time + 25f;
                    SaltOn.Value = true;
                    bus.MessageRpc(DisplayName + " etrafına tuz serpti. 25 sn hiçbir şey yaklaşamaz.");
                    return true;
                case ItemType.UvLamp:
                    ItemEffectRpc((int)it);
                    bus.ServerTellPlayer(OwnerClientId, "Fenerine mor ışık taktın (30 sn). Anomalilerin izleri parlar.");
                    return true;
                default:
                    return false;
            }
        }

        [Rpc(SendTo.Owner)]
        void ItemEffectRpc(int item)
        {
            if (item == (int)ItemType.Battery) RechargeBattery();
            else if (item == (int)ItemType.UvLamp)
            {
                UvCharge = 1f;
                // The UV lamp replaces the white beam, so normal flashlight mode is switched off.
                if (!UvOn.Value) UvOn.Value = true;
                if (FlashOn.Value) FlashOn.Value = false;
            }
            if (SoundFx.Instance != null) SoundFx.Instance.PlayUINamed("pickup", 0.6f);
        }

        /// <summary>
        /// Handles the owner's role tool keys, UV lamp charge, bag selection and use, and saving
        /// the bag. It is called every live frame with ok false while stunned or in a menu, so
        /// charge still changes when input is blocked.
        /// </summary>
        void ToolTick(float dt, Keyboard kb, Mouse mouse, bool ok, bool driving, BusState bus)
        {
            int role = Role.Value;
            // Gözcü: T ya da sağ tık ile yakınlaştırma
            bool zoom = ok && role == (int)RoleType.Lookout && !driving
                            && (kb.tKey.isPressed || (mouse != null && mouse.rightButton.isPressed));
            if (Zoom.Value != zoom) Zoom.Value = zoom;
            // T does something different for each role: high beam for the driver in the seat, a
            // hint for the driver elsewhere, the UV lamp toggle for the Conductor, and the bus
            // tool for the Mechanic.
            if (ok && kb.tKey.wasPressedThisFrame)
            {
                if (role == (int)RoleType.Driver && driving && bus != null && bus.IsSpawned) bus.HighBeamRpc(!bus.HighBeam.Value);
                else if (role == (int)RoleType.Driver)
                    GameUI.Toast("Uzun far: şoför koltuğundayken [T]. Korna (Boşluk) yakındaki ölüleri ürkütür.");
                else if (role == (int)RoleType.Conductor)
                {
                    if (UvOn.Value) UvOn.Value = false;
                    else if (UvCharge > 0.05f) { UvOn.Value = true; if (FlashOn.Value) FlashOn.Value = false; }
                    else GameUI.Toast("UV lambanın pili bitmiş. Biraz bekle ya da otomatta şarj et.");
                }
                else if (role == (int)RoleType.Mechanic && bus != null && bus.IsSpawned) bus.MechanicToolRpc();
                if (SoundFx.Instance != null) SoundFx.Instance.PlayUI(SoundFx.Instance.click, 0.3f);
            }
            // UV lamba yanarken tükeniyor, biletçide kendiliğinden yavaşça doluyor
            if (UvOn.Value)
            {
                // A full UV charge lasts 16 seconds for the Conductor and 30 seconds for anyone
                // else using an item lamp.
                UvCharge = Mathf.Max(0f, UvCharge - dt / (role == (int)RoleType.Conductor ? 16f : 30f));
                if (UvCharge <= 0f) { UvOn.Value = false; GameUI.Toast("UV lamba söndü."); }
            }
            else if (role == (int)RoleType.Conductor) UvCharge = Mathf.Min(1f, UvCharge + dt / 70f);
            else if (UvCharge > 0f && role != (int)RoleType.Conductor) UvCharge = Mathf.Max(0f, UvCharge);

            int bag = Bag.Value;
            if (ok)
            {
                // Number keys pick bag slots unless the vending menu is open and using them.
                if (!GameUI.VendingOpen)
                {
                    for (int i = 0; i < Shop.ItemCount; i++)
                        if (DigitPressed(kb, i)) SelectedItem = i;
                }
                if (mouse != null && !Zoom.Value)
                {
                    float scroll = mouse.scroll.ReadValue().y;
                    // Scrolling up steps to the previous slot and scrolling down to the next,
                    // wrapping around. From slot 0 with 6 slots, up gives (0 - 1 + 6) % 6 = 5.
                    int dir = scroll > 0.1f ? -1 : scroll < -0.1f ? 1 : 0;
                    if (dir != 0)
                    {
                        int next = SelectedItem;
                        for (int tries = 0; tries < Shop.ItemCount; tries++)
                        {
                            next = (next + dir + Shop.ItemCount) % Shop.ItemCount;
                            // Empty slots are skipped; with a completely empty bag the first step
                            // is accepted, so the selection still moves.
                            if (Shop.BagCount(bag, next) > 0 || Shop.BagTotal(bag) == 0) break;
                        }
                        SelectedItem = next;
                    }
                }
                if (kb.qKey.wasPressedThisFrame)
                {
                    // Q only sends a request; the server checks the count again and does the
                    // decrement.
                    if (Shop.BagCount(bag, SelectedItem) > 0) UseItemRpc(SelectedItem);
                    else GameUI.Toast(Shop.BagTotal(bag) > 0 ? "Çantanda " + Shop.ItemNames[SelectedItem] + " yok. [1-6] ile başka eşya seç."
                                                              : "Çantan boş. Garajda [B] depo dükkânı, seferde otomat [G].");
                }
            }
            // After the startup delay, every change in the replicated bag is written to the local
            // save.
            if (Time.time > bagSyncFrom && bag != lastSavedBag)
            {
                lastSavedBag = bag;
                Shop.SavedBag = bag;
            }
        }

        /// <summary>Kıyafet: karakter malzemelerinin temel rengini seçilen renge doğru kaydırır.</summary>
        void ApplyOutfit(int o)
        {
            // Recorded even when there is no rig, so SharedTick does not retry every frame.
            appliedOutfit = o;
            if (rig == null) return;
            if (outfitBase == null)
            {
                outfitBase = new Dictionary<Material, Color>();
                foreach (var r in rig.Renderers)
                {
                    if (r == null) continue;
                    foreach (var m in r.materials)
                        if (m != null && m.HasProperty("_BaseColor") && !outfitBase.ContainsKey(m)) outfitBase[m] = m.GetColor("_BaseColor");
                }
            }
            Color c = Shop.OutfitColors[o];
            float strength = o == 0 ? 0f : 0.38f;
            foreach (var kv in outfitBase)
                if (kv.Key != null) kv.Key.SetColor("_BaseColor", Color.Lerp(kv.Value, c, strength));
        }

        /// <summary>Tuz açıkken oyuncunun çevresinde herkese görünen, yavaşça dönen tuz halkası.</summary>
        void SaltVisualTick()
        {
            if (!SaltOn.Value || IsDead)
            {
                if (saltRing != null && saltRing.gameObject.activeSelf) saltRing.gameObject.SetActive(false);
                return;
            }
            if (saltRing == null)
            {
                saltRing = new GameObject("TuzHalkasi").transform;
                saltRing.SetParent(transform, false);
                var saltMat = MatLib.Get(new Color(0.92f, 0.92f, 0.88f), 0.35f);
                // Twenty thin slabs on a 0.95 m circle, each turned to lie along the circle; slab
                // 5 sits at a quarter turn, (0, 0.02, 0.95), with a -90 degree yaw.
                for (int i = 0; i < 20; i++)
                {
                    float a = i / 20f * Mathf.PI * 2f;
                    var s = MatLib.VisualMat(PrimitiveType.Cube, saltRing, new Vector3(Mathf.Cos(a) * 0.95f, 0.02f, Mathf.Sin(a) * 0.95f),
                        new Vector3(0.22f, 0.02f, 0.06f), saltMat, "Tuz");
                    s.transform.localRotation = Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f);
                    s.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
            if (!saltRing.gameObject.activeSelf) saltRing.gameObject.SetActive(true);
            // Oyuncu dönerken halka onunla dönmesin: dünyaya hizala
            saltRing.rotation = Quaternion.identity;
            // The ring turns 8 degrees per second of game time, measured from world identity.
            saltRing.Rotate(0f, Time.time * 8f, 0f);
        }

        [Rpc(SendTo.Server)]
        void HealRpc(RpcParams rpcParams = default)
        {
            var from = Of(rpcParams.Receive.SenderClientId);
            if (from == null || from == this || from.IsDead || !IsWounded) return;
            if (Vector3.Distance(from.transform.position, transform.position) > 3f) return;
            Health.Value = 2;
            woundedTime = 0f;
            if (BusState.Instance != null)
            {
                // The heal is credited to the healer's stats, not the patient's.
                BusState.Instance.ServerStat(from.OwnerClientId, BusState.Stat.Heals, 1);
                BusState.Instance.MessageRpc(from.DisplayName + ", " + Tr.Gen(DisplayName) + " yarasını sardı.");
            }
        }

        // --- IInteractable

        public string Prompt(PlayerController p)
        {
            if (p == this) return "";
            if (IsDead) return DisplayName + " (ölü)";
            if (IsWounded) return DisplayName + " YARALI\n[E basılı tut] Yarasını sar";
            return "";
        }

        /// <summary>
        /// Returning 0 makes Interact treat the press as instant. The heal hold takes 1.5 seconds
        /// for a Mechanic and 3.5 seconds for any other role.
        /// </summary>
        public float HoldDuration(PlayerController p)
        {
            if (!IsWounded || p == this) return 0f;
            return p.Role.Value != (int)RoleType.Mechanic ? 3.5f : 1.5f;
        }

        public void RequestUse(PlayerController p, int action)
        {
            // Only action 0 does anything; the RPC goes out on this wounded player's object, and
            // the server identifies the healer by the sender id.
            if (action == 0 && IsWounded && p != this) HealRpc();
        }

        // --- Animasyon

        void AnimTick(float dt)
        {
            if (rig == null) return;
            var pos = transform.position;
            var d = pos - lastAnimPos;
            lastAnimPos = pos;
            d.y = 0f;
            // Horizontal speed comes from how far the transform moved this frame, for example 0.06
            // m in 0.02 s is 3 m/s.
            float speed = d.magnitude / Mathf.Max(dt, 0.0001f);
            if (speed > 20f) speed = 0f;   // teleport anı
            // Dışarıdaki oyuncu otobüsle birlikte kayıyor: otobüs hızını çıkar
            var bus = BusState.Instance;
            if (IsOutside && bus != null && bus.IsSpawned) speed = Mathf.Max(0f, speed - bus.Speed.Value);
            // Speed is smoothed so a single jittery frame does not switch the animation.
            animSpeed = Mathf.Lerp(animSpeed, speed, 10f * dt);

            int hp = Health.Value;
            if (hp <= 0)
            {
                // The death clip plays once, on the frame health first drops; after it finishes
                // the body loops the lying pose.
                if (lastHealthAnim > 0) rig.Anim.PlayOnce("death", 0.1f, 1f);
                else if (rig.Anim.Done) rig.Anim.Play("laying", 0.4f);
                rig.HeadExtra = Quaternion.identity;
                lastHealthAnim = hp;
                visualRoot.localPosition = Vector3.Lerp(visualRoot.localPosition, Vector3.zero, 6f * dt);
                return;
            }
            // Dirilişte kalkma animasyonu bitene kadar başka animasyona geçme
            if (lastHealthAnim <= 0) rig.Anim.PlayOnce("getup", 0.1f, 1.6f);
            lastHealthAnim = hp;
            if (rig.Anim.CurrentName == "getup" && !rig.Anim.Done) return;

            byte act = ActionAnim.Value;
            bool driving = IsDriving, seated = IsSeated;
            // If the drive or seated clip is missing, Play returns false and a fallback pose is
            // used.
            if (driving) { if (!rig.Anim.Play("drive", 0.3f)) rig.Anim.Play("idle", 0.3f); }
            else if (seated) { if (!rig.Anim.Play(FlashOn.Value ? "sit_breath" : "sit_wait", 0.3f)) rig.Anim.Play("sit", 0.3f); }
            else if (stunTimer > 0 && IsOwner) rig.Anim.Play("knockdown", 0.1f);
            else if (act == 1 && animSpeed < 0.5f) rig.Anim.Play(IsOutside ? "kneel_work" : "work", 0.25f);
            else if (act == 2 && animSpeed > 0.4f) rig.Anim.Play("hold_walk", 0.2f, Mathf.Clamp(animSpeed / 1.4f, 0.7f, 1.6f));
            else if (hp == 1 && animSpeed > 0.3f) rig.Anim.Play("walk_injured", 0.2f, Mathf.Clamp(animSpeed / 1.1f, 0.7f, 1.5f));
            else if (animSpeed > 4.4f) rig.Anim.Play("sprint", 0.2f, Mathf.Clamp(animSpeed / 6f, 0.8f, 1.3f));
            else if (animSpeed > 2.6f) rig.Anim.Play("jog", 0.2f, Mathf.Clamp(animSpeed / 3.4f, 0.8f, 1.4f));
            else if (animSpeed > 0.4f) rig.Anim.Play(FlashOn.Value ? "torch_walk" : "walk", 0.2f, Mathf.Clamp(animSpeed / 1.4f, 0.7f, 1.7f));
            else if (act == 2) rig.Anim.Play("hold_idle", 0.3f);
            else if (FlashOn.Value) rig.Anim.Play("torch_idle", 0.3f);
            else rig.Anim.Play(hp == 1 ? "sad" : "idle", 0.3f);

            // The replicated look pitch is clamped to ±60 degrees and scaled by 0.6, so the
            // model's head tilts at most 36 degrees.
            rig.HeadExtra = Quaternion.Euler(Mathf.Clamp(HeadPitch.Value, -60f, 60f) * 0.6f, 0f, 0f);
            if (driving)
            {
                // While driving or seated, the rig's hips are pulled to the seat height instead of
                // the visual root sliding back to the origin.
                rig.AlignHips(visualRoot, transform, new Vector3(0f, 0.62f, -0.08f), true, dt);
                return;
            }
            if (seated)
            {
                rig.AlignHips(visualRoot, transform, new Vector3(0f, 0.47f, -0.02f), true, dt);
                return;
            }
            visualRoot.localPosition = Vector3.Lerp(visualRoot.localPosition, Vector3.zero, 8f * dt);
        }

        /// <summary>
        /// Remote copies have no physics; they smooth the head toward the replicated pitch, lower
        /// it to 0.3 m when dead, and play footsteps from how far the synced transform moves.
        /// </summary>
        void RemoteTick(float dt)
        {
            if (head != null)
                head.localRotation = Quaternion.Slerp(head.localRotation, Quaternion.Euler(HeadPitch.Value, 0, 0), 10f * dt);
            if (head != null)
                head.localPosition = Vector3.Lerp(head.localPosition, new Vector3(0, IsDead ? 0.3f : 1.6f, 0), 10f * dt);
            var pos = transform.position;
            var d = pos - lastRemotePos;
            lastRemotePos = pos;
            d.y = 0f;
            float speed = d.magnitude;
            // Here speed is distance per frame, not per second, so a jump of 1.5 m or more in one
            // frame counts as a teleport and adds no steps; a step sound plays every 1.6 m walked.
            if (speed < 1.5f && !IsDriving && !IsDead)
            {
                stepDist += speed;
                if (stepDist > 1.6f) { stepDist = 0f; PlayStep(pos, 0.5f); }
            }
        }

        void PlayStep(Vector3 pos, float vol)
        {
            if (SoundFx.Instance == null) return;
            // İçeride metal, dışarıda asfalt adım sesi
            bool inside = BusBuilder.IsInside(pos);
            SoundFx.Instance.PlayVariant(inside ? "step_metal" : "step_asphalt", 3, pos, vol, 14f);
        }

        // --- Yerel oyuncu

        static bool DigitPressed(Keyboard kb, int i)
        {
            switch (i)
            {
                case 0: return kb.digit1Key.wasPressedThisFrame;
                case 1: return kb.digit2Key.wasPressedThisFrame;
                case 2: return kb.digit3Key.wasPressedThisFrame;
                case 3: return kb.digit4Key.wasPressedThisFrame;
                case 4: return kb.digit5Key.wasPressedThisFrame;
                case 5: return kb.digit6Key.wasPressedThisFrame;
            }
            return false;
        }

        /// <summary>
        /// Owner-only frame. It goes in order: debug keys, then the dead and spectating branch,
        /// stun countdown, tools, mouse look, then driving, seated or watching, or free movement,
        /// and last battery, stamina, head pose, camera and the replicated look and action values.
        /// </summary>
        void OwnerTick(float dt)
        {
            var kb = Keyboard.current;
            var mouse = Mouse.current;
            // İmleç serbestken (menü açıkken) girdi işlenmesin
            bool ok = !GameUI.CursorFree && kb != null;
            var bus = BusState.Instance;
            DebugKeys(kb);
            if (TestLog.On && (IsOutside != tlOut || IsDriving != tlDrive))
            {
                tlOut = IsOutside;
                tlDrive = IsDriving;
                TestLog.Log(string.Format("OYUNCU dışarıda={0} şoför={1} konum={2}", tlOut, tlDrive, transform.position));
            }

            // On the first dead frame the owner leaves any seat or watch post, turns off physics
            // and the torch, shows its body for spectating, and starts the orbit from its current
            // yaw; nothing below runs while dead.
            if (IsDead)
            {
                if (!wasDead) { wasDead = true; if (Seat.Value != -1) Seat.Value = -1; if (Watching.Value) Watching.Value = false; if (cc.enabled) cc.enabled = false; if (FlashOn.Value) FlashOn.Value = false; SetOwnBodyHidden(false); spectateYaw = yaw; }
                SpectateTick(dt, ok, mouse);
                GhostTick(ok, kb);
                CurrentPrompt = "";
                HoldProgress = 0f;
                if (ActionAnim.Value != 0) ActionAnim.Value = 0;
                return;
            }
            // On the first living frame after death, the body is hidden again; RespawnRpc has
            // already moved the camera back to the head.
            if (wasDead) { wasDead = false; SetOwnBodyHidden(true); SpectateName = ""; }

            bool driving = IsDriving;
            if (stunTimer > 0) stunTimer -= dt;
            bool stunned = stunTimer > 0;
            // The stun clock runs before ToolTick, so a stun that ends this frame no longer blocks
            // input.
            ToolTick(dt, kb, mouse, ok && !stunned, driving, bus);

            if (ok && mouse != null && !stunned)
            {
                // Zoom cuts mouse sensitivity to 30%, so aiming at 20 degrees field of view is not
                // jumpy.
                Vector2 md = mouse.delta.ReadValue() * GameUI.MouseSensitivity * (Zoom.Value ? 0.3f : 1f);
                yaw += md.x;
                pitch = Mathf.Clamp(pitch - md.y * (GameSettings.InvertY ? -1f : 1f), -85, 85);
            }

            if (driving)
            {
                // The driver has no physics and is pinned to the driver seat every frame. Yaw is
                // folded into ±180 and clamped to ±120; for example, 300 becomes -60.
                if (cc.enabled) cc.enabled = false;
                transform.position = BusBuilder.DriverSeatPos;
                yaw = Mathf.Clamp(Mathf.DeltaAngle(0f, yaw), -120f, 120f);
                float steer = 0f, throttle = 0f;
                if (ok && !stunned)
                {
                    if (kb.wKey.isPressed || kb.upArrowKey.isPressed) throttle += 1f;
                    if (kb.sKey.isPressed || kb.downArrowKey.isPressed) throttle -= 1f;
                    if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) steer += 1f;
                    if (kb.aKey.isPressed || kb.leftArrowKey.isPressed) steer -= 1f;
                    if (kb.fKey.wasPressedThisFrame) bus.UseStationRpc(1);
                    if (kb.spaceKey.wasPressedThisFrame) bus.HornRpc();
                }

                Passenger target = null;
                if (cam != null)
                {
                    // Looks up to 6 m ahead for a passenger at the door, so the driver can deal
                    // with boarding from the seat; the hits are not sorted, and the first
                    // passenger in the array wins.
                    var hits = Physics.RaycastAll(new Ray(cam.transform.position, cam.transform.forward), 6f, ~0, QueryTriggerInteraction.Collide);
                    foreach (var h in hits)
                    {
                        var pa = h.collider.GetComponentInParent<Passenger>();
                        if (pa != null && pa.CurrentState == PassengerState.AtDoor) { target = pa; break; }
                    }
                }
                if (ok && !stunned)
                {
                    // Şoför koltuğundan kapıdaki yolcuyla etkileşim; yolcu yoksa E istasyonu kullanır
                    if (kb.eKey.wasPressedThisFrame)
                    {
                        if (target != null) target.RequestUse(this, 0);
                        else bus.UseStationRpc(0);
                    }
                    if (target != null && kb.rKey.wasPressedThisFrame) target.RequestUse(this, 2);
                    if (target != null && kb.gKey.wasPressedThisFrame) target.RequestUse(this, 1);
                }

                sendTimer -= dt;
                // Steering and throttle go to the server 20 times a second, including zeros, so
                // letting go of the keys also reaches the bus.
                if (sendTimer <= 0f) { sendTimer = 0.05f; bus.DriveInputRpc(throttle, steer); }
                CurrentPrompt = target != null ? target.Prompt(this) : "";
                HoldProgress = 0f;
                wasDriving = true;
                IsOutside = false;
            }
            else
            {
                if (wasDriving)
                {
                    wasDriving = false;
                    // When the driver leaves the seat, they are placed 0.9 m to the side and 0.5 m
                    // back of it, with physics enabled again on the next free-move frame.
                    transform.position = BusBuilder.DriverSeatPos + new Vector3(0.9f, 0.05f, -0.5f);
                    vy = 0f; external = Vector3.zero;
                }
                if (ok && kb.fKey.wasPressedThisFrame)
                {
                    // The light can always be turned off, but it only turns on with more than 2%
                    // battery.
                    if (FlashOn.Value || Battery > 0.02f)
                        FlashOn.Value = !FlashOn.Value;
                    else GameUI.Toast("Fenerin pili bitti. Otobüsteki otomatın şarj yuvasında doldurabilirsin.");
                    if (SoundFx.Instance != null) SoundFx.Instance.PlayUI(SoundFx.Instance.click, 0.35f);
                }

                if (IsSeated || Watching.Value)
                {
                    // While seated or watching, movement and interaction are skipped; any of the
                    // keys that SeatOrWatchTick watches gets the player up.
                    SeatOrWatchTick(ok && !stunned, kb, bus);
                }
                else
                {
                    if (!cc.enabled) cc.enabled = true;
                    Move(dt, ok && !stunned, kb, bus);
                    Interact(dt, ok && !stunned, kb, mouse);
                    CheckLeftBehind(dt);
                }
            }

            transform.rotation = Quaternion.Euler(0, yaw, 0);
            BatteryTick(dt, driving);
            StaminaTick(dt);
            shake = Mathf.MoveTowards(shake, 0f, 2.5f * dt);

            float roadLean = 0f;
            // Inside, the view rolls against the steering by up to 3 degrees at full speed and
            // steer; turning off head bob cuts this to 30%.
            if (bus != null && bus.IsSpawned && !IsOutside)
            {
                float drive = Mathf.Clamp01(bus.Speed.Value / BusState.MaxSpeed);
                roadLean = -bus.SteerInput.Value * drive * 3f;
            }
            float eye = driving ? 1.58f : (IsSeated ? 1.15f : 1.6f);
            if (!GameSettings.HeadBob) roadLean *= 0.3f;
            // When knocked down, the eye drops to 0.35 m and the view rolls 70 degrees, as if
            // lying on the floor.
            if (stunned) { eye = 0.35f; roadLean = 70f; }                                  // yere düştü
            else if (IsWounded) roadLean += Mathf.Sin(Time.time * 1.3f) * 2.5f;            // yaralıyken sallanıyor

            head.localPosition = Vector3.Lerp(head.localPosition, new Vector3(0, eye, 0), 8f * dt);
            head.localRotation = Quaternion.Euler(pitch, 0, roadLean);
            if (cam != null)
            {
                float bobF = GameSettings.HeadBob ? 1f : 0f;
                float shakeF = GameSettings.HeadBob ? 1f : 0.35f;
                // Bob comes from bobPhase, which only Move advances, so standing, driving and
                // sitting add no bob. The vertical part uses the absolute sine, so it only lifts
                // the camera.
                Vector3 bob = new Vector3(Mathf.Cos(bobPhase) * 0.035f, Mathf.Abs(Mathf.Sin(bobPhase)) * 0.05f, 0f) * bobF;
                cam.transform.localPosition = new Vector3(0f, 0.05f, driving ? 0.2f : 0.12f) + bob + Random.insideUnitSphere * shake * 0.06f * shakeF;
                // Zoom wins outright at 20 degrees; otherwise driving adds 6 degrees and sprinting
                // adds 5 degrees to the user's field of view.
                float targetFov = Zoom.Value ? 20f : GameSettings.Fov + (driving ? 6f : 0f) + (sprinting ? 5f : 0f);
                cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, targetFov, (Zoom.Value ? 12f : 6f) * dt);
            }

            // The replicated pitch is only written after a change of more than one degree, to
            // limit network writes.
            if (Mathf.Abs(HeadPitch.Value - pitch) > 1f) HeadPitch.Value = pitch;

            byte ua = 0;
            if (HoldProgress > 0f) ua = 1;
            else if (handTire != null && handTire.gameObject.activeSelf) ua = 2;
            if (ActionAnim.Value != ua) ActionAnim.Value = ua;
        }

        // --- Koltuk ve arka gözcü

        public static bool SeatTaken(int seat, PlayerController except = null)
        {
            var bus = BusState.Instance;
            if (bus != null && bus.IsSpawned && (bus.SeatsTaken.Value & (1 << seat)) != 0) return true;
            foreach (var p in All)
                if (p != null && p != except && p.IsSpawned && p.Seat.Value == seat) return true;
            return false;
        }

        /// <summary>
        /// Owner-only. Living players who are not driving can sit in a valid, free seat; this
        /// cancels watching, turns off physics and snaps the player to the seat facing forward.
        /// </summary>
        public void TrySit(int seat)
        {
            if (!IsOwner || IsDead || IsDriving || seat < 0 || seat >= BusBuilder.SeatCount) return;
            if (SeatTaken(seat, this)) { GameUI.Toast("Koltuk dolu."); return; }
            if (Watching.Value) Watching.Value = false;
            Seat.Value = seat;
            cc.enabled = false;
            transform.position = BusBuilder.SeatPosition(seat);
            yaw = 0f;
            HoldProgress = 0f;
        }

        /// <summary>
        /// Gives up any seat, then pins the player at the rear window facing backwards, with the
        /// pitch reset.
        /// </summary>
        public void StartWatching()
        {
            if (!IsOwner || IsDead || IsDriving) return;
            if (Seat.Value != -1) Seat.Value = -1;
            Watching.Value = true;
            cc.enabled = false;
            transform.position = RearWatchSpot;
            yaw = 180f;          // arka cama dönük
            pitch = 0f;
            HoldProgress = 0f;
        }

        void StandUp()
        {
            int seat = Seat.Value;
            Seat.Value = -1;
            Vector3 at = seat >= 0 ? BusBuilder.SeatPosition(seat) : transform.position;
            // The player stands up into the aisle at the seat's z position, just above the floor,
            // with velocity and pushes cleared.
            transform.position = BusBuilder.AisleAt(at.z) + new Vector3(0, 0.05f, 0);
            cc.enabled = true;
            vy = 0f; external = Vector3.zero;
        }

        void StopWatching()
        {
            Watching.Value = false;
            // The player comes back 0.8 m forward of the watch post, so they are not left standing
            // in it.
            transform.position = RearWatchSpot + new Vector3(0f, 0f, 0.8f);
            cc.enabled = true;
            vy = 0f; external = Vector3.zero;
        }

        /// <summary>
        /// While seated or watching, this keeps physics off and the position pinned every frame,
        /// and ends the pose on E, Space or any movement key.
        /// </summary>
        void SeatOrWatchTick(bool ok, Keyboard kb, BusState bus)
        {
            if (cc.enabled) cc.enabled = false;
            IsOutside = false;
            HoldProgress = 0f;
            bool any = ok && (kb.eKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame
                || kb.wKey.wasPressedThisFrame || kb.sKey.wasPressedThisFrame || kb.aKey.wasPressedThisFrame || kb.dKey.wasPressedThisFrame);
            // A missing bus or a finished round forces everyone up.
            if (bus == null || !bus.IsSpawned || bus.CurrentPhase == GamePhase.Finished) any = true;

            if (IsSeated)
            {
                int seat = Seat.Value;
                // If the seat index is out of range, or a passenger now reserves that seat's bit,
                // the player stands at once.
                if (seat >= BusBuilder.SeatCount || (bus != null && bus.IsSpawned && (bus.SeatsTaken.Value & (1 << seat)) != 0)) any = true;   // koltuk bir yolcuya ayrıldıysa kalk
                if (any) { StandUp(); return; }
                transform.position = BusBuilder.SeatPosition(seat);
                CurrentPrompt = IsWounded ? "Oturuyorsun: yaran daha çabuk kapanıyor.   [E] Kalk"
                                          : "Oturuyorsun: dinleniyorsun, fenerin şarj oluyor.   [E] Kalk";
            }
            else
            {
                if (any) { StopWatching(); return; }
                transform.position = RearWatchSpot;
                // At the rear window, look is held within 55 degrees of straight back; for
                // example, yaw 260 is 80 degrees off and becomes 235.
                yaw = 180f + Mathf.Clamp(Mathf.DeltaAngle(180f, yaw), -55f, 55f);
                pitch = Mathf.Clamp(pitch, -25f, 30f);
                CurrentPrompt = "Arka camdan gözetliyorsun.   [F] fener   [E] bırak";
            }
        }

        /// <summary>Ölüyken canlı oyuncuları üçüncü şahıs kamerayla izleme; sol tık sıradakine geçer.</summary>
        void SpectateTick(float dt, bool inputOk, Mouse mouse)
        {
            if (cam == null) return;
            var alive = new List<PlayerController>();
            foreach (var p in All) if (p != null && p.IsSpawned && !p.IsDead && p != this) alive.Add(p);
            if (inputOk && mouse != null && mouse.leftButton.wasPressedThisFrame) spectateIndex++;
            if (inputOk && mouse != null) spectateYaw += mouse.delta.ReadValue().x * GameUI.MouseSensitivity;
            Transform focus;
            if (alive.Count > 0)
            {
                var targ = alive[Mathf.Abs(spectateIndex) % alive.Count];
                focus = targ.transform;
                SpectateName = targ.DisplayName;
                spectateTarget = targ;
            }
            else
            {
                focus = transform;
                SpectateName = "";
                spectateTarget = null;
            }
            // The camera is unparented from the head, keeping its world position, so it can orbit
            // freely; RespawnRpc puts it back.
            if (cam.transform.parent != null) cam.transform.SetParent(null, true);
            // İçerideyken kamera otobüsün duvarlarının dışına çıkmasın
            var focusPoint = focus.position + Vector3.up * 1.5f;
            // The camera sits 2.6 m behind the target's head at 18 degrees down, turned by mouse
            // yaw.
            var dir = Quaternion.Euler(18f, spectateYaw, 0f) * Vector3.back;
            var target = focusPoint + dir * 2.6f;
            if (BusBuilder.IsInside(focus.position))
            {
                // When the target is inside, the camera is kept within a box around the bus
                // interior so walls do not block the view.
                target.x = Mathf.Clamp(target.x, -1.2f, 1.2f);
                target.y = Mathf.Clamp(target.y, 0.4f, 2.3f);
                target.z = Mathf.Clamp(target.z, -6f, 6f);
            }
            cam.transform.position = Vector3.Lerp(cam.transform.position, target, 6f * dt);
            cam.transform.rotation = Quaternion.Slerp(cam.transform.rotation, Quaternion.LookRotation(focusPoint - cam.transform.position), 8f * dt);
            cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, GameSettings.Fov, 4f * dt);
        }

        /// <summary>
        /// Seconds until the dead player may use another ghost action, read from the local
        /// cooldown.
        /// </summary>
        public float GhostCooldown => Mathf.Max(0f, ghostReady - Time.time);

        float ghostReady;
        float serverGhostReady;

        /// <summary>Ölü oyuncu: E ile cama vurma, F ile ışık titretme.</summary>
        void GhostTick(bool ok, Keyboard kb)
        {
            // Client-side cooldowns are 5 seconds for knocking and 9 seconds for flicker; the
            // target is the player being spectated, or MaxValue when none.
            if (!ok || kb == null || Time.time < ghostReady) return;
            ulong targetId = spectateTarget != null ? spectateTarget.OwnerClientId : ulong.MaxValue;
            if (kb.eKey.wasPressedThisFrame) { GhostRpc(0, targetId); ghostReady = Time.time + 5f; }
            else if (kb.fKey.wasPressedThisFrame) { GhostRpc(1, targetId); ghostReady = Time.time + 9f; }
        }

        /// <summary>Sunucu: hedef yoksa ya da ölüyse rastgele canlı bir oyuncu seçilir.
        /// kind 0 = hedefe en yakın pencereye vuruş, 1 = hedefin üstünde ışık titremesi.</summary>
        [Rpc(SendTo.Server)]
        void GhostRpc(int kind, ulong targetId, RpcParams rpcParams = default)
        {
            // The server also checks that the sender owns this dead player, with cooldowns half a
            // second shorter than the client's, so timing gaps do not drop a press the client
            // allowed.
            if (rpcParams.Receive.SenderClientId != OwnerClientId || !IsDead || Time.time < serverGhostReady) return;
            serverGhostReady = Time.time + (kind == 0 ? 4.5f : 8.5f);
            var target = Of(targetId);
            if (target == null || target.IsDead)
            {
                // A target that is missing or dead is replaced by a random living player; with
                // nobody alive, nothing happens.
                List<PlayerController> alive = EpisodeDirector.Alive();
                if (alive.Count == 0) return;
                target = alive[Random.Range(0, alive.Count)];
            }
            var tp = target.transform.position;
            if (kind == 0)
            {
                // Picks the window whose z is nearest the target, and the side from the sign of
                // the target's x.
                int wi = 0; float best = 999f;
                for (int i = 0; i < BusBuilder.WindowZ.Length; i++)
                {
                    float az = Mathf.Abs(BusBuilder.WindowZ[i] - tp.z);
                    if (az < best) { best = az; wi = i; }
                }
                int side = tp.x >= 0f ? 1 : -1;
                // On the positive-x side, windows beyond z 3.2 are moved to the other side.
                if (side > 0 && BusBuilder.WindowZ[wi] > 3.2f) side = -1;
                GhostFxRpc(0, BusBuilder.WindowOutside(side, wi), side);
            }
            else GhostFxRpc(1, tp + Vector3.up * 2f, 0);
        }

        [Rpc(SendTo.ClientsAndHost)]
        void GhostFxRpc(int kind, Vector3 pos, int side)
        {
            var sfx = SoundFx.Instance;
            if (kind == 0)
            {
                if (sfx != null) sfx.PlayNamed("knock", pos, 0.9f, 1.15f, 14f);
                if (HorrorDirector.Instance != null) HorrorDirector.Instance.LocalHandprints(pos, side, 1);
            }
            else
            {
                HorrorDirector.FlickerUntil = Mathf.Max(HorrorDirector.FlickerUntil, Time.time + 0.9f);
                if (sfx != null) sfx.PlayNamed("light_buzz", new Vector3(0f, 2.3f, pos.z), 0.5f, 0.8f, 14f);
            }
        }

        /// <summary>Hata ayıklama tuşları (yalnızca editörde ya da geliştirici sürümünde, sunucuda).</summary>
        void DebugKeys(Keyboard kb)
        {
            // Only the host's own player reads these keys, with menus closed, a spawned director,
            // and an editor or debug build.
            if (kb == null || !IsServer || MenuUI.Open) return;
            var director = EpisodeDirector.Instance;
            if (director == null || !director.IsSpawned) return;
            if (!Application.isEditor && !Debug.isDebugBuild) return;
            if (kb.f5Key.wasPressedThisFrame) director.DebugRpc(0);
            if (kb.f6Key.wasPressedThisFrame) director.DebugRpc(1);
            if (kb.f7Key.wasPressedThisFrame) director.DebugRpc(2);
            if (kb.f8Key.wasPressedThisFrame) director.DebugRpc(3);
            if (kb.f9Key.wasPressedThisFrame) director.DebugRpc(4);
            if (kb.f10Key.wasPressedThisFrame) director.DebugRpc(5);
            if (kb.f11Key.wasPressedThisFrame || kb.homeKey.wasPressedThisFrame) director.DebugRpc(6);
            // End, Page Up and Page Down send the same codes as F5, F7 and F9.
            if (kb.endKey.wasPressedThisFrame) director.DebugRpc(0);
            if (kb.pageUpKey.wasPressedThisFrame) director.DebugRpc(2);
            if (kb.pageDownKey.wasPressedThisFrame) director.DebugRpc(4);
        }

        // --- Hareket ve fizik

        void Move(float dt, bool ok, Keyboard kb, BusState bus)
        {
            Vector3 input = Vector3.zero;
            if (ok)
            {
                if (kb.wKey.isPressed) input.z += 1f;
                if (kb.sKey.isPressed) input.z -= 1f;
                if (kb.dKey.isPressed) input.x += 1f;
                if (kb.aKey.isPressed) input.x -= 1f;
            }
            input = Vector3.ClampMagnitude(input, 1f);
            bool wounded = IsWounded;
            // Sprint needs Shift with forward input and enough stamina, and cannot start while
            // exhausted.
            bool sprint = ok && kb.leftShiftKey.isPressed && input.z > 0.1f && !exhausted && Stamina > 0f;
            sprinting = sprint;
            // Speeds in m/s: sprint 5.2 (wounded 3.8), walk 3, exhausted 2.4, wounded 2.2;
            // exhaustion takes priority over the wound when not sprinting.
            float speed = sprint ? (wounded ? 3.8f : 5.2f) : (exhausted ? 2.4f : (wounded ? 2.2f : 3f));
            Vector3 horiz = Quaternion.Euler(0, yaw, 0) * input * speed;

            IsOutside = !BusBuilder.IsInside(transform.position);
            Vector3 frame = Vector3.zero;
            if (bus != null && bus.IsSpawned)
            {
                float busSpeed = bus.Speed.Value;
                // Bus acceleration is measured from speed changes between frames and smoothed at a
                // rate of 3 per second, so one frame's jump does not shove the player.
                float acc = (busSpeed - lastBusSpeed) / Mathf.Max(dt, 0.0001f);
                lastBusSpeed = busSpeed;
                smoothedAccel = Mathf.Lerp(smoothedAccel, acc, 3f * dt);
                float curvedX = RoadView.Instance != null ? RoadView.Instance.SmoothBusX : 0f;
                float dx = curvedX - lastBusX;
                lastBusX = curvedX;
                // Dışarıda yol geriye akıyor; içeride dönüş ve ivme oyuncuyu itiyor
                if (IsOutside)
                    frame = new Vector3(-dx / Mathf.Max(dt, 0.0001f), 0f, -busSpeed);
                else
                {
                    float sf = Mathf.Clamp01(busSpeed / BusState.MaxSpeed);
                    // Inside, steering pushes sideways by up to 1.4 m/s at top speed, and
                    // acceleration pushes backwards at 18% of its value; for example, full steer
                    // at half speed is a 0.7 m/s sideways push.
                    frame = new Vector3(-bus.SteerInput.Value * sf * 1.4f, 0f, -smoothedAccel * 0.18f);
                }
            }
            external = Vector3.Lerp(external, Vector3.zero, 3f * dt);

            if (cc.isGrounded)
            {
                // While grounded, a small downward speed keeps the controller on the ground;
                // wounded players cannot jump.
                if (vy < 0f) vy = -1f;
                if (ok && kb.spaceKey.wasPressedThisFrame && !wounded) vy = 4.5f;
            }
            else vy -= 15f * dt;

            Vector3 vel = horiz + frame + external;
            vel.y = vy;
            cc.Move(vel * dt);

            float planar = new Vector2(horiz.x, horiz.z).magnitude * dt;
            if (cc.isGrounded && planar > 0.0001f)
            {
                // Bob and footsteps only advance from the player's own walking, not from the frame
                // or push motion; steps play every 1.5 m, or every 1.9 m when sprinting.
                bobPhase += planar * (sprint ? 2.6f : (wounded ? 2.2f : 3.2f));
                stepDist += planar;
                if (stepDist > (sprint ? 1.9f : 1.5f))
                {
                    stepDist = 0f;
                    PlayStep(transform.position, sprint ? 0.7f : 0.5f);
                }
            }
            else bobPhase = Mathf.Lerp(bobPhase, Mathf.Round(bobPhase / Mathf.PI) * Mathf.PI, 6f * dt);

            if (transform.position.y < -4f)   // zeminden düştüyse geri koy
            {
                cc.enabled = false;
                transform.position = new Vector3(0, 0.1f, 0);
                cc.enabled = true;
                vy = 0f;
            }
        }

        /// <summary>
        /// Owner battery: a lit torch drains a full charge in 150 seconds, or 85 seconds during an
        /// outage. An unlit torch recharges inside under working bus lights, or while driving
        /// without an outage, in 120 seconds, or 30 seconds when seated.
        /// </summary>
        void BatteryTick(float dt, bool driving)
        {
            var bus = BusState.Instance;
            var epDirector = EpisodeDirector.Instance;
            bool powerOut = epDirector != null && epDirector.IsSpawned && epDirector.PowerOut.Value;
            bool charge = !IsOutside && bus != null && bus.IsSpawned && bus.LightsOn.Value && !powerOut;
            if (FlashOn.Value)
            {
                Battery = Mathf.Max(0f, Battery - dt / (powerOut ? 85f : 150f));   // kesintide hızlı harcanıyor
                // The low-battery warning shows once below 20%, and can only show again after
                // charging above 40%.
                if (Battery < 0.2f && !batteryWarned) { batteryWarned = true; GameUI.Toast("Fenerin pili azalıyor..."); }
                if (Battery <= 0f)
                {
                    FlashOn.Value = false;
                    GameUI.Toast("Fenerin söndü!");
                    if (SoundFx.Instance != null) SoundFx.Instance.PlayUI(SoundFx.Instance.click, 0.35f);
                }
            }
            else if (charge || (driving && !powerOut))
            {
                Battery = Mathf.Min(1f, Battery + dt / (IsSeated ? 30f : 120f));   // koltukta daha hızlı doluyor
                if (Battery > 0.4f) batteryWarned = false;
            }
        }

        /// <summary>
        /// Sprinting empties stamina in 6 seconds, or 3.5 when wounded. Running out makes the
        /// player exhausted until stamina climbs back above 40%; at the 7-second exhausted rate
        /// that takes 2.8 seconds.
        /// </summary>
        void StaminaTick(float dt)
        {
            if (sprinting)
            {
                Stamina = Mathf.Max(0f, Stamina - dt / (IsWounded ? 3.5f : 6f));
                if (Stamina <= 0f) { exhausted = true; breathTimer = 0f; }
            }
            else
            {
                Stamina = Mathf.Min(1f, Stamina + dt / (IsSeated ? 1.5f : (exhausted ? 7f : 4f)));
                if (exhausted && Stamina > 0.4f) exhausted = false;
            }

            // Yorgunken nefes nefese
            if (exhausted && SoundFx.Instance != null)
            {
                breathTimer -= dt;
                if (breathTimer <= 0f)
                {
                    // While exhausted, a breathing sound plays at head height every 3 seconds.
                    breathTimer = 3f;
                    SoundFx.Instance.PlayNamed("breath", transform.position + Vector3.up * 1.5f,
                        0.35f, Random.Range(0.95f, 1.1f), 6f);
                }
            }
        }

        /// <summary>Otobüsten çok uzaklaşan oyuncu ekran kararınca kapının önüne geri alınır.</summary>
        void CheckLeftBehind(float dt)
        {
            var ps = PS1Screen.Instance;
            if (IsOutside && (transform.position.z < -40f || transform.position.z > 48f))
            {
                leftBehindTimer += dt;
                if (ps != null) ps.Fade = Mathf.Clamp01(leftBehindTimer / 1.5f);
                if (leftBehindTimer > 1.6f)
                {
                    leftBehindTimer = 1.5f;   // otobüse dönünce ekran yeniden açılsın
                    cc.enabled = false;
                    transform.position = new Vector3(0f, 0.05f, -4.6f);
                    cc.enabled = true;
                    vy = 0f; external = Vector3.zero;
                    stunTimer = 1.5f;
                    if (BusState.Instance != null) BusState.Instance.LeftBehindRpc();
                }
            }
            else if (leftBehindTimer > 0f)
            {
                // The timer winds down at double speed, so after a return from 1.5 the screen
                // clears in 0.75 seconds.
                leftBehindTimer = Mathf.Max(0f, leftBehindTimer - dt * 2f);
                if (ps != null) ps.Fade = Mathf.Clamp01(leftBehindTimer / 1.5f);
            }
        }

        /// <summary>
        /// Finds the nearest interactable in front of the camera, shows its prompt, and turns E
        /// into either an instant use or a timed hold, and G and R into actions 1 and 2.
        /// </summary>
        void Interact(float dt, bool ok, Keyboard kb, Mouse mouse)
        {
            IInteractable target = null;
            if (cam != null)
            {
                float range = IsDriving ? 5.5f : 2.6f;
                var hits = Physics.RaycastAll(new Ray(cam.transform.position, cam.transform.forward), range, ~0, QueryTriggerInteraction.Collide);
                // RaycastAll returns hits in no set order, so they are sorted by distance so the
                // nearest wins.
                System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (var h in hits)
                {
                    // The player's own colliders, including its interaction capsule, are skipped.
                    if (h.collider.transform.IsChildOf(transform)) continue;
                    var it = h.collider.GetComponentInParent<IInteractable>();
                    if (it != null && !string.IsNullOrEmpty(it.Prompt(this)))
                    {
                        // Uzak menzil yalnızca yolcular için
                        if (h.distance > 2.6f && !(it is Passenger)) continue;
                        target = it;
                        break;
                    }
                    // A solid collider farther than 0.4 m stops the search, so nothing behind a
                    // wall can be used; triggers do not stop it.
                    if (!h.collider.isTrigger && h.distance > 0.4f) break;   // duvarın arkasındakine uzanma
                }
            }
            CurrentPrompt = target != null ? target.Prompt(this) : "";

            if (holdNeedsRelease)
            {
                // After a finished hold, E must be released before another hold can start, so
                // holding the key does not repeat the action.
                if (kb == null || !kb.eKey.isPressed) holdNeedsRelease = false;
            }
            if (target == null || !ok) { HoldProgress = 0f; holdTarget = null; }
            else
            {
                float dur = target.HoldDuration(this);
                if (dur <= 0f)
                {
                    HoldProgress = 0f;
                    if (kb.eKey.wasPressedThisFrame) target.RequestUse(this, 0);
                }
                else if (kb.eKey.isPressed && !holdNeedsRelease)
                {
                    // Changing target restarts the hold. A 3.5 second hold adds dt / 3.5 each
                    // frame and fires when it reaches 1.
                    if (holdTarget != target) { holdTarget = target; HoldProgress = 0f; }
                    HoldProgress += dt / dur;
                    if (HoldProgress >= 1f)
                    {
                        target.RequestUse(this, 0);
                        HoldProgress = 0f;
                        holdTarget = null;
                        holdNeedsRelease = true;
                    }
                }
                else { HoldProgress = 0f; holdTarget = null; }

                if (kb.gKey.wasPressedThisFrame) target.RequestUse(this, 1);
                if (kb.rKey.wasPressedThisFrame) target.RequestUse(this, 2);
            }
        }

        // --- Sunucu girdileri

        [Rpc(SendTo.Owner)]
        public void StunRpc(float seconds, Vector3 push)
        {
            stunTimer = Mathf.Max(stunTimer, seconds);
            external += new Vector3(push.x, 0f, push.z);
            vy = push.y;
            shake = 1f;
            if (PS1Screen.Instance != null)
            {
                PS1Screen.Instance.Fear = Mathf.Max(PS1Screen.Instance.Fear, 0.6f);
                PS1Screen.Instance.Hit = 1f;
            }
            if (SoundFx.Instance != null) SoundFx.Instance.PlayUINamed("hurt", 0.9f);
        }

        public void Shake(float amount)
        {
            // Keeps the stronger shake; it fades at 2.5 per second in OwnerTick.
            shake = Mathf.Max(shake, amount);
        }

        /// <summary>Otobüs sarsıntısı: ayaktaki oyuncuyu iter, sert darbede yere düşürür.</summary>
        public void OnBump(float strength)
        {
            shake = Mathf.Max(shake, strength);
            // The shake applies to everyone, but only a standing, living owner inside the bus gets
            // pushed.
            if (IsDriving || !IsOwner || IsOutside || IsDead || IsSeated || Watching.Value) return;
            // The push is random, mostly forward, and scaled by strength × 2.5; at strength 0.5 it
            // reaches 1.25 m/s, with the same 1.25 upward kick when grounded.
            external += new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-0.5f, 1f)) * strength * 2.5f;
            if (cc.enabled && cc.isGrounded) vy = strength * 2.5f;
            // A bump of 0.9 or more also knocks the player down for at least 1.2 seconds.
            if (strength >= 0.9f)
            {
                stunTimer = Mathf.Max(stunTimer, 1.2f);
                GameUI.Toast("Yere kapaklandın!");
            }
        }
    }
}
