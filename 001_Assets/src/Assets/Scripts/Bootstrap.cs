/*
 * Starts and ends multiplayer play in one of two ways: through Unity Multiplayer Services sessions
 * over Relay, or through a direct host and client connection on LocalPort. The menu calls the
 * public host, join and refresh methods. The online paths first pass through EnsureServices and
 * keep the resulting session in Session, while the local paths set up UnityTransport and start
 * NetworkManager directly. Update runs LanTick every frame to send and parse UDP room
 * announcements, and for an online host it periodically pushes a status property. Disconnects and
 * transport failures both end in Leave, which tears everything down and reloads the active scene.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SonDurak
{
    /// <summary>
    /// Unity Multiplayer Services (Session + Relay) ya da yerel ağ
    /// üzerinden çok oyunculu başlatır.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class GameBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake by whichever instance woke last, with no check for duplicates.
        /// </summary>
        public static GameBootstrap Instance { get; private set; }
        /// <summary>
        /// Static, so a disconnect message written just before Leave reloads the scene can still be
        /// read after the reload. Each host or join clears it at the start.
        /// </summary>
        public static string LastMessage = "";

        [Tooltip("Yolcu prefab'ı (NetworkObject + Passenger)")]
        public GameObject passengerPrefab;
        [Tooltip("Menüdeyken görünen kamera")]
        public Camera lobbyCamera;
        [Tooltip("Kodla oluşturulan tüm malzemeler bundan kopyalanır")]
        public Material baseMaterial;
        [Tooltip("Parlayan (emission) malzemeler bundan kopyalanır")]
        public Material emissiveMaterial;

        /// <summary>
        /// Used as the session capacity and as the max field of every LAN announcement.
        /// </summary>
        public const int MaxPlayers = 4;
        /// <summary>
        /// Used on both sides of a local game: the host listens on it and JoinLocal connects to it.
        /// </summary>
        public const ushort LocalPort = 7777;
        /// <summary>
        /// Published as the "ver" session property and as the second LAN message field, and
        /// RoomInfo.Compatible compares against it.
        /// </summary>
        public const string NetVersion = "1.0";

        // --------------------------- çok oyunculu ---------------------------
        public ISession Session { get; private set; }
        /// <summary>
        /// Set only while an online host or join is in progress. Those methods and RefreshRooms
        /// return early while it is set, but HostLocal and JoinLocal ignore it.
        /// </summary>
        [NonSerialized] public bool Busy;
        [NonSerialized] public string PlayerName = "";
        [NonSerialized] public string Status = "";
        [NonSerialized] public string JoinCode = "";
        [NonSerialized] public string RoomName = "";
        [NonSerialized] public int MapChoice;
        [NonSerialized] public int NightChoice;
        /// <summary>
        /// Kept in the range 0 to 2 by Awake, and 1 when nothing is saved.
        /// </summary>
        [NonSerialized] public int DiffChoice = 1;
        [NonSerialized] public bool RoomPrivate;
        [NonSerialized] public bool DailyRun;
        /// <summary>Genel oda listesi (Unity Session Browser'dan).</summary>
        public readonly List<RoomInfo> Rooms = new List<RoomInfo>();
        [NonSerialized] public bool Refreshing;
        /// <summary>
        /// Starts at -999 and is reset to -999 after a failed JoinRoom, so any elapsed-time
        /// comparison against Time.unscaledTime sees the list as stale.
        /// </summary>
        [NonSerialized] public float LastRefresh = -999f;
        /// <summary>
        /// Becomes true after the first query that succeeds and never goes back to false.
        /// </summary>
        [NonSerialized] public bool RoomsLoadedOnce;
        [NonSerialized] public string RoomsInfo = "";

        // --------------------------- yerel (LAN) odalar ---------------------------
        /// <summary>Genel ağ gecikirse de arkadaşın bulabilsin diye ayrı bir yol:
        /// host, aynı ağda bu porta oda bilgisi yayınlar; isteyen buluyor.</summary>
        public const int DiscoveryPort = 47777;
        UdpClient lanListen;   // herkes bunu karşı tarafta dinler
        UdpClient lanSend;     // sadece host bununla yayın yapar
        /// <summary>
        /// Counts down in unscaled seconds between LAN announcements.
        /// </summary>
        float lanSendTimer;
        /// <summary>
        /// Holds one entry per sender IP address, filled and expired by LanTick.
        /// </summary>
        public readonly List<RoomInfo> LanRooms = new List<RoomInfo>();
        [NonSerialized] public bool LanListening;

        /// <summary>
        /// Describes an online session or a LAN host. The Lan flag decides which join path JoinRoom
        /// takes.
        /// </summary>
        public class RoomInfo
        {
            public string Id, Name, Host, Status, Version;
            public int Players, Max;
            public bool Locked, Password, Lan;
            public string Address;
            /// <summary>
            /// Unscaled time of the last announcement heard, used only for LAN entries.
            /// </summary>
            public float SeenAt;
            /// <summary>
            /// An empty Version counts as compatible, so a session missing the "ver" property (Prop
            /// returns "") stays joinable; "1.0" matches, while "1.1" does not.
            /// </summary>
            public bool Compatible => string.IsNullOrEmpty(Version) || Version == NetVersion;
        }

        /// <summary>
        /// Countdown to the next status check, first set to 5 seconds after a session is created
        /// and to 6 seconds after each check.
        /// </summary>
        float statusTimer;
        /// <summary>
        /// Only a status that differs from this value is pushed, so an unchanged status costs no
        /// service call.
        /// </summary>
        string lastStatusSent = "";
        /// <summary>
        /// pushingStatus stops overlapping property saves. leaving stops both Update's pushes and
        /// any second Leave call.
        /// </summary>
        bool pushingStatus, leaving;

        /// <summary>
        /// Loads saved menu choices and clamps each one into its valid range before any UI reads
        /// them.
        /// </summary>
        void Awake()
        {
            Instance = this;
            if (baseMaterial != null) MatLib.BaseMaterial = baseMaterial;
            if (emissiveMaterial != null) MatLib.EmissiveMaterial = emissiveMaterial;

            // Random.Range with int arguments excludes the upper bound, so generated names run
            // from Yolcu100 to Yolcu998.
            PlayerName = PlayerPrefs.GetString("sd_name", "Yolcu" + UnityEngine.Random.Range(100, 999));
            RoomName = PlayerPrefs.GetString("sd_room", "");
            // A stale saved index, for example after the map list shrinks, is pulled back to the
            // last valid map.
            MapChoice = Mathf.Clamp(PlayerPrefs.GetInt("sd_map", 0), 0, BusState.MapNames.Length - 1);
            // gece haritasi: en fazla o ana kadar acilan; onceki secim korunsun
            NightChoice = Mathf.Clamp(PlayerPrefs.GetInt("sd_night_choice", Campaign.Unlocked), 0, Campaign.Unlocked);
            DiffChoice = Mathf.Clamp(PlayerPrefs.GetInt("sd_diff", 1), 0, 2);
            GameSettings.Load();
        }

        /// <summary>
        /// Registers the passenger prefab if it is missing and hooks the disconnect events. If
        /// there is no NetworkManager it returns before subscribing, so no disconnect ever reaches
        /// Leave.
        /// </summary>
        void Start()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null)
            {
                Status = "Sahnede NetworkManager yok! Menüden 'Son Durak > Sahneyi Kur'u çalıştır.";
                return;
            }
            if (passengerPrefab != null && !IsInPrefabLists(nm, passengerPrefab))
            {
                // A registration failure is only logged, so startup continues and the event
                // subscriptions below still happen.
                try { nm.AddNetworkPrefab(passengerPrefab); }
                catch (Exception e) { Debug.LogWarning("[SonDurak] Yolcu prefab kaydı: " + e.Message); }
            }
            nm.OnClientDisconnectCallback += OnClientDisconnect;
            nm.OnTransportFailure += OnTransportFailure;
        }

        /// <summary>
        /// Checks both the directly registered prefabs and every entry of each NetworkPrefabsList,
        /// skipping null lists and entries.
        /// </summary>
        static bool IsInPrefabLists(NetworkManager nm, GameObject prefab)
        {
            var p = nm.NetworkConfig.Prefabs;
            if (p.Contains(prefab)) return true;
            foreach (var l in p.NetworkPrefabsLists)
            {
                if (l == null) continue;
                foreach (var e in l.PrefabList)
                    if (e != null && e.Prefab == prefab) return true;
            }
            return false;
        }

        /// <summary>
        /// Closes both UDP sockets and removes the handlers, so the NetworkManager no longer calls
        /// into a destroyed component.
        /// </summary>
        void OnDestroy()
        {
            StopLanListen();
            StopLanBroadcast();
            var nm = NetworkManager.Singleton;
            if (nm != null)
            {
                nm.OnClientDisconnectCallback -= OnClientDisconnect;
                nm.OnTransportFailure -= OnTransportFailure;
            }
        }

        // ================================================================
        //  ODA OLUŞTUR / BUL   (Unity bedava odalama + Relay)
        // ================================================================
        void SaveName()
        {
            // A blank name is replaced with a generated one before trimming. The name, the room
            // name (null becomes "") and MapChoice are then persisted.
            if (string.IsNullOrWhiteSpace(PlayerName))
                PlayerName = "Yolcu" + UnityEngine.Random.Range(100, 999);   // serbest isim
            PlayerName = PlayerName.Trim();
            PlayerPrefs.SetString("sd_name", PlayerName);
            RoomName = (RoomName ?? "").Trim();
            PlayerPrefs.SetString("sd_room", RoomName);
            PlayerPrefs.SetInt("sd_map", MapChoice);
        }

        /// <summary>
        /// Initializes Unity Services only once per process and signs in anonymously only when
        /// needed. With quiet set, Status and LastMessage stay untouched, but RoomsInfo is still
        /// written.
        /// </summary>
        async Task<bool> EnsureServices(bool quiet = false)
        {
            try
            {
                if (UnityServices.State != ServicesInitializationState.Initialized)
                {
                    var opt = new InitializationOptions();
                    // Each initialization uses a random profile name, so anonymous sign-in gets a
                    // separate cached identity per profile and two instances on one computer
                    // appear as different players.
                    opt.SetProfile("p" + UnityEngine.Random.Range(0, 99999999));
                    await UnityServices.InitializeAsync(opt);
                }
                if (!AuthenticationService.Instance.IsSignedIn)
                    await AuthenticationService.Instance.SignInAnonymouslyAsync();
                return true;
            }
            catch (Exception e)
            {
                if (!quiet)
                {
                    Status = "Unity servislerine bağlanılamadı. Proje Unity Cloud'a bağlı mı? (rehber: adım 4)";
                    LastMessage = e.Message;
                }
                RoomsInfo = "Unity servislerine bağlanılamadı (internet / Unity Cloud bağlantısı?).";
                Debug.LogException(e);
                return false;
            }
        }

        public async void HostOnline()
        {
            if (Busy) return;
            Busy = true; SaveName(); LastMessage = ""; Status = "Oda kuruluyor...";
            // If services fail, EnsureServices has already filled Status, and Busy is still
            // cleared below.
            if (await EnsureServices())
            {
                try
                {
                    // With no room name set, the room is named after the player. A 35-character
                    // name is cut to its first 30 characters.
                    string roomName = string.IsNullOrWhiteSpace(RoomName)
                        ? PlayerName + " otobüsü" : RoomName.Trim();
                    if (roomName.Length > 30) roomName = roomName.Substring(0, 30);

                    var options = new SessionOptions
                    {
                        MaxPlayers = MaxPlayers,
                        Name = roomName,
                        IsPrivate = RoomPrivate,          // gizli odalar listede/aramada görünmez
                        IsLocked = false
                    }.WithRelayNetwork();

                    // Arayanın görebildiği bilgiler (oda listesi)
                    lastStatusSent = StatusText();
                    // The properties are public so that session queries return host, status and
                    // version, which RefreshRooms reads back through Prop.
                    options.SessionProperties = new Dictionary<string, SessionProperty>
                    {
                        { "host",   new SessionProperty(PlayerName, VisibilityPropertyOptions.Public) },
                        { "status", new SessionProperty(lastStatusSent, VisibilityPropertyOptions.Public) },
                        { "ver",    new SessionProperty(NetVersion, VisibilityPropertyOptions.Public) },
                    };

                    Session = await MultiplayerService.Instance.CreateSessionAsync(options);
                    JoinCode = Session.Code;
                    // The first status comparison happens 5 seconds after the session is created.
                    statusTimer = 5f;
                    Status = "";
                    // Keying the voice channel on the session id puts all members of one session
                    // in the same channel.
                    if (ProximityVoice.Instance != null) ProximityVoice.Instance.JoinChannel(Session.Id);
                }
                catch (Exception e)
                {
                    Status = "Oda kurulamadı."; LastMessage = e.Message;
                    Debug.LogException(e);
                }
            }
            Busy = false;
        }

        public async void JoinOnline(string code)
        {
            if (Busy) return;
            // Codes are trimmed and upper-cased, so " ab12cd " is sent as "AB12CD". An empty code
            // returns before Busy is set.
            code = (code ?? "").Trim().ToUpperInvariant();
            if (code.Length == 0) { Status = "Önce oda kodunu yaz."; return; }
            Busy = true; SaveName(); LastMessage = ""; Status = "Odaya katılınıyor...";
            if (await EnsureServices())
            {
                try
                {
                    Session = await MultiplayerService.Instance.JoinSessionByCodeAsync(code);
                    JoinCode = Session.Code;
                    Status = "";
                    if (ProximityVoice.Instance != null) ProximityVoice.Instance.JoinChannel(Session.Id);
                }
                catch (Exception e)
                {
                    Status = "Odaya katılınamadı. Kod doğru mu?"; LastMessage = e.Message;
                    Debug.LogException(e);
                }
            }
            Busy = false;
        }

        // ---------------- genel oda listesi ----------------
        public async void JoinRoom(RoomInfo room)
        {
            // Ignores the call while busy or when no id is present. LAN rooms always have an id
            // because LanTick sets it to "lan:" plus the address.
            if (Busy || room == null || string.IsNullOrEmpty(room.Id)) return;
            if (!room.Compatible)
            {
                Status = "Bu oda farklı bir oyun sürümünde (v" + room.Version + "). Arkadaşınla aynı sürümü kullanın.";
                return;
            }
            if (room.Lan)
            {                                 // yerel oda: doğrudan IP ile
                // Stopping the listener before a LAN join closes the discovery socket and empties
                // LanRooms. The room passed in stays usable because the caller still holds it.
                StopLanListen();
                JoinLocal(room.Address);
                return;
            }
            Busy = true; SaveName(); LastMessage = ""; Status = "\"" + room.Name + "\" odasına katılınıyor...";
            if (await EnsureServices())
            {
                try
                {
                    Session = await MultiplayerService.Instance.JoinSessionByIdAsync(room.Id);
                    JoinCode = Session.Code;
                    Status = "";
                    if (ProximityVoice.Instance != null) ProximityVoice.Instance.JoinChannel(Session.Id);
                }
                catch (Exception e)
                {
                    Status = "Odaya katılınamadı (dolmuş ya da kapanmış olabilir)."; LastMessage = e.Message;
                    Debug.LogException(e);
                    // The room has probably filled or closed, so the list is marked stale.
                    LastRefresh = -999f;          // listeyi yeniden çek
                }
            }
            Busy = false;
        }

        /// <summary>
        /// Fetches public sessions into Rooms. It does nothing while a refresh, a host or join, or
        /// a running network session is active.
        /// </summary>
        public async void RefreshRooms()
        {
            if (Refreshing || Busy) return;
            var nm = NetworkManager.Singleton;
            if (nm != null && nm.IsListening) return;   // oynarken listeye gerek yok
            Refreshing = true;
            // LastRefresh is stamped at the start and again at the end, so slow or failed queries
            // are not retried at once.
            LastRefresh = Time.unscaledTime;

            if (await EnsureServices(true))
            {
                try
                {
                    // Asks for at most 30 sessions with at least one free slot, newest first.
                    var q = new QuerySessionsOptions
                    {
                        Count = 30,
                        FilterOptions = new List<FilterOption>
                        {
                            new FilterOption(FilterField.AvailableSlots, "1", FilterOperation.GreaterOrEqual)
                        },
                        SortOptions = new List<SortOption>
                        {
                            new SortOption(SortOrder.Desc, SortField.CreationTime)
                        }
                    };
                    var res = await MultiplayerService.Instance.QuerySessionsAsync(q);
                    // The list is cleared only after the query returns, so a failed query leaves
                    // the previous rooms visible.
                    Rooms.Clear();
                    if (res != null && res.Sessions != null)
                    {
                        foreach (var s in res.Sessions)
                        {
                            if (s == null) continue;
                            Rooms.Add(new RoomInfo
                            {
                                Id = s.Id,
                                Name = string.IsNullOrEmpty(s.Name) ? "İsimsiz oda" : s.Name,
                                Players = Mathf.Max(0, s.MaxPlayers - s.AvailableSlots),
                                Max = s.MaxPlayers,
                                Locked = s.IsLocked,
                                Password = s.HasPassword,
                                Host = Prop(s, "host"),
                                Status = Prop(s, "status"),
                                Version = Prop(s, "ver")
                            });
                        }
                    }
                    RoomsInfo = Rooms.Count == 0 ? "Şu an açık oda yok. İlk odayı sen kur!" : "";
                    RoomsLoadedOnce = true;
                }
                catch (Exception e)
                {
                    RoomsInfo = "Oda listesi alınamadı. Birazdan yeniden denenecek.";
                    Debug.LogWarning("[SonDurak] Oda listesi: " + e.Message);
                }
            }
            LastRefresh = Time.unscaledTime;
            Refreshing = false;
        }

        /// <summary>
        /// Returns "" for a missing key, a null property or a null value, and turns any exception
        /// into "".
        /// </summary>
        static string Prop(ISessionInfo s, string key)
        {
            try
            {
                if (s.Properties != null && s.Properties.TryGetValue(key, out var p) && p != null)
                    return p.Value ?? "";
            }
            catch (Exception) { }
            return "";
        }

        /// <summary>
        /// Builds the short status line used both in the session property and in LAN announcements.
        /// </summary>
        static string StatusText()
        {
            var b = BusState.Instance;
            if (b == null || !b.IsSpawned) return "Garajda · katılabilirsin";
            switch ((GamePhase)b.Phase.Value)
            {
                case GamePhase.Driving:
                    // The next stop is shown 1-based and capped at StopCount. NextStop 2 shows
                    // "Durak 3/N", and NextStop equal to StopCount still shows StopCount.
                    return "Yolda · Durak " + Mathf.Min(b.NextStop.Value + 1, BusState.StopCount) + "/" + BusState.StopCount;
                case GamePhase.Finished:
                    return "Sefer bitti · yeni sefer bekleniyor";
                default:
                    return "Garajda · katılabilirsin";
            }
        }

        /// <summary>
        /// LanTick runs every frame on every peer. The rest applies only to the host of an online
        /// session that is not leaving.
        /// </summary>
        void Update()
        {
            LanTick();
            if (Session == null || !Session.IsHost || pushingStatus || leaving) return;
            statusTimer -= Time.unscaledDeltaTime;
            if (statusTimer > 0f) return;
            // The timer restarts before the push, so a failed push is retried about 6 seconds
            // later.
            statusTimer = 6f;
            string s = StatusText();
            if (s != lastStatusSent) PushStatus(s);
        }

        /// <summary>
        /// lastStatusSent changes only when the save succeeds, so a failed value is compared again
        /// on the next check and resent.
        /// </summary>
        async void PushStatus(string st)
        {
            pushingStatus = true;
            try
            {
                var host = Session.AsHost();
                host.SetProperty("status", new SessionProperty(st, VisibilityPropertyOptions.Public));
                await host.SavePropertiesAsync();
                lastStatusSent = st;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SonDurak] Oda durumu güncellenemedi: " + e.Message);
            }
            pushingStatus = false;
        }

        /// <summary>
        /// The host listens on all interfaces. Its own client side uses 127.0.0.1.
        /// </summary>
        public void HostLocal()
        {
            SaveName(); LastMessage = "";
            var nm = NetworkManager.Singleton;
            nm.GetComponent<UnityTransport>().SetConnectionData("127.0.0.1", LocalPort, "0.0.0.0");
            JoinCode = "";
            // A failed StartHost returns before any broadcasting starts.
            if (!nm.StartHost()) { Status = "Yerel oda kurulamadı (port 7777 kullanımda olabilir)."; return; }
            StopLanListen();
            // LanTick sends the announcements; this only opens the socket.
            StartLanBroadcast();                 // aynı ağdakiler bulabilsin
        }

        // ---------------- aynı ağda yerel oda bulma ----------------
        /// <summary>Ana menüde, LAN fiziksel ağdan (Wi‑Fi) yayınını dinle — İnternet olmasa da çalışır.</summary>
        public void StartLanListen()
        {
            // Repeated calls are no-ops while a listener exists.
            if (lanListen != null) return;
            try
            {
                lanListen = new UdpClient();
                // Address reuse is set before Bind so that more than one process on the same
                // computer can bind the discovery port.
                lanListen.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                lanListen.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
                lanListen.EnableBroadcast = true;
                LanListening = true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SonDurak] Yerel oda dinleme açılamadı: " + e.Message);
                // On failure the half-made socket is closed and the fields reset, so a later call
                // can try again.
                try { lanListen?.Close(); } catch (Exception) { }
                lanListen = null; LanListening = false;
            }
        }

        public void StopLanListen()
        {
            if (lanListen == null) return;
            try { lanListen.Close(); } catch (Exception) { }
            lanListen = null; LanListening = false;
            // The list is emptied because no further announcements will refresh or expire it.
            LanRooms.Clear();
        }

        /// <summary>
        /// Opens an unbound broadcast-capable socket. Sending is timed in LanTick, and the zeroed
        /// timer makes the first announcement go out on the next frame.
        /// </summary>
        void StartLanBroadcast()
        {
            if (lanSend != null) return;
            try
            {
                lanSend = new UdpClient();
                lanSend.EnableBroadcast = true;
                lanSendTimer = 0f;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SonDurak] Yerel oda yayını açılamadı: " + e.Message);
                lanSend = null;
            }
        }

        void StopLanBroadcast()
        {
            if (lanSend == null) return;
            try { lanSend.Close(); } catch (Exception) { }
            lanSend = null;
        }

        void LanTick()
        {
            var nm = NetworkManager.Singleton;
            // host: her saniye "buradayız" yayını
            if (lanSend != null)
            {
                // Broadcasting ends once this peer is no longer a listening server, or once an
                // online session exists.
                if (nm == null || !nm.IsServer || !nm.IsListening || Session != null)
                    StopLanBroadcast();
                else
                {
                    lanSendTimer -= Time.unscaledDeltaTime;
                    if (lanSendTimer <= 0f)
                    {
                        lanSendTimer = 1f;
                        string roomName = string.IsNullOrWhiteSpace(RoomName)
                            ? PlayerName + " otobüsü" : RoomName.Trim();
                        int n = nm.ConnectedClientsIds.Count;
                        // Builds the announcement as tag|version|room|host|players|max|status.
                        // Pipes inside free text become spaces, so the message splits into exactly
                        // seven fields, for example "SONDURAK|1.0|Yolcu123
                        // otobüsü|Yolcu123|2|4|Garajda · katılabilirsin".
                        string msg = "SONDURAK|" + NetVersion + "|" + roomName.Replace("|", " ") + "|"
                            + PlayerName.Replace("|", " ") + "|" + n + "|" + MaxPlayers + "|"
                            + StatusText().Replace("|", " ");
                        byte[] b = Encoding.UTF8.GetBytes(msg);
                        // If the environment variable holds a parseable IP address, announcements
                        // go there. Otherwise they go to the limited broadcast address
                        // 255.255.255.255.
                        var lanAddr = IPAddress.TryParse(Environment.GetEnvironmentVariable("SONDURAK_LAN_ADDRESS"), out var a) ? a : IPAddress.Broadcast;
                        try { lanSend.Send(b, b.Length, new IPEndPoint(lanAddr, DiscoveryPort)); }
                        catch (Exception) { }
                        // The loopback copy reaches listeners on the same computer. Send errors
                        // are ignored on both sends.
                        try { lanSend.Send(b, b.Length, new IPEndPoint(IPAddress.Loopback, DiscoveryPort)); }
                        catch (Exception) { }     // aynı bilgisayardakiler de görür
                    }
                }
            }
            // herkes: duyurular gelsin
            if (lanListen != null)
            {
                try
                {
                    // Reads at most 32 datagrams per frame, so a burst of packets cannot hold up
                    // one frame. The rest are read on the next frame.
                    int guard = 0;
                    while (lanListen.Available > 0 && guard++ < 32)
                    {
                        var ep = new IPEndPoint(IPAddress.Any, 0);
                        byte[] data = lanListen.Receive(ref ep);
                        var p = Encoding.UTF8.GetString(data).Split('|');
                        // Messages with fewer than seven fields or another tag are skipped. Extra
                        // fields are ignored.
                        if (p.Length < 7 || p[0] != "SONDURAK") continue;
                        string addr = ep.Address.ToString();
                        // Rooms are keyed by sender address, so repeated announcements from one
                        // host update a single entry.
                        var room = LanRooms.Find(x => x.Address == addr);
                        if (room == null) { room = new RoomInfo { Lan = true, Address = addr, Id = "lan:" + addr }; LanRooms.Add(room); }
                        room.Version = p[1];
                        room.Name = p[2];
                        room.Host = p[3];
                        // A field that does not parse leaves the count at 0.
                        int.TryParse(p[4], out room.Players);
                        int.TryParse(p[5], out room.Max);
                        room.Status = p[6] + "  ·  yerel ağ";
                        room.SeenAt = Time.unscaledTime;
                    }
                }
                catch (Exception) { }
                // Announcements come every second, so an entry disappears after about four missed
                // ones.
                LanRooms.RemoveAll(x => Time.unscaledTime - x.SeenAt > 4f);   // 4 sn duymadıysa düştü
            }
        }

        public void JoinLocal(string ip)
        {
            SaveName(); LastMessage = "";
            ip = string.IsNullOrWhiteSpace(ip) ? "127.0.0.1" : ip.Trim();
            var nm = NetworkManager.Singleton;
            nm.GetComponent<UnityTransport>().SetConnectionData(ip, LocalPort);
            JoinCode = "";
            Status = ip + " adresine bağlanılıyor...";
            if (!nm.StartClient()) Status = "Bağlanılamadı.";
        }

        // ---------------- bağlantı kopunca ----------------
        void OnClientDisconnect(ulong clientId)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || leaving) return;
            // Only a client acts here, and only when its own id or the server id disconnects. On
            // the host, other players leaving never triggers Leave.
            if (!nm.IsServer && (clientId == nm.LocalClientId || clientId == NetworkManager.ServerClientId))
            {
                string reason = nm.DisconnectReason;
                LastMessage = string.IsNullOrEmpty(reason) ? "Bağlantı koptu (host oyunu kapatmış olabilir)." : "Bağlantı koptu: " + reason;
                Leave();
            }
        }

        void OnTransportFailure()
        {
            LastMessage = "Ağ hatası oluştu.";
            Leave();
        }

        /// <summary>
        /// Runs the teardown in order: stop broadcasting, leave voice, leave the session, shut down
        /// and destroy the NetworkManager object, then reload the active scene. leaving is never
        /// cleared because the reload replaces this component with a fresh one.
        /// </summary>
        public async void Leave()
        {
            if (leaving) return;
            leaving = true;
            StopLanBroadcast();
            if (ProximityVoice.Instance != null) ProximityVoice.Instance.LeaveChannel();
            // A failed session leave is only logged, so the network shutdown and the scene reload
            // still happen.
            try { if (Session != null) await Session.LeaveAsync(); }
            catch (Exception e) { Debug.LogWarning(e); }
            Session = null; JoinCode = "";
            var nm = NetworkManager.Singleton;
            if (nm != null) { nm.Shutdown(); Destroy(nm.gameObject); }
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }
    }
}
