/*
 * Runs one scripted episode at a time for the bus trip and mirrors it on every peer. On the
 * server, Update drives ServerUpdate, which picks the planned episode for the bus's current route
 * segment, starts it once its ShouldStart check passes, ticks it, and ends it through
 * ServerFinish. Its state goes out through the network variables and the Mobs list. On every peer,
 * ClientUpdate watches Current and swaps the local episode's ClientBegin/ClientEnd calls whenever
 * the value changes. The shared helpers and RPCs let episodes find players, hurt them, and send
 * sounds, flickers, fear and events.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Collections;
using UnityEngine;

namespace SonDurak
{
    /// <summary>Bölüm yöneticisi. Sunucu: seferdeki konuma göre bölüm başlatır/sürdürür/bitirir,
    /// varlık durumunu ağa basar. İstemci: aktif bölümü yansıtır.</summary>
    public class EpisodeDirector : NetworkBehaviour
    {
        /// <summary>
        /// Set in both Awake and OnNetworkSpawn, so episodes and other scripts can reach the
        /// director before and after spawning.
        /// </summary>
        public static EpisodeDirector Instance { get; private set; }

        /// <summary>
        /// Holds the active EpisodeType as an int, and 0 when none is active; ClientUpdate on every
        /// peer reacts to changes of this value.
        /// </summary>
        public readonly NetworkVariable<int> Current = new NetworkVariable<int>(0);
        public readonly NetworkVariable<int> Segment = new NetworkVariable<int>(-1);   // sefer segmenti (-1 = yok)
        public readonly NetworkVariable<int> Stage = new NetworkVariable<int>();
        public readonly NetworkVariable<float> Progress = new NetworkVariable<float>();
        public readonly NetworkVariable<Vector3> P = new NetworkVariable<Vector3>();
        public readonly NetworkVariable<float> Yaw = new NetworkVariable<float>();
        public readonly NetworkVariable<int> Mode = new NetworkVariable<int>();
        public readonly NetworkVariable<int> I1 = new NetworkVariable<int>();
        public readonly NetworkVariable<int> I2 = new NetworkVariable<int>();
        public readonly NetworkVariable<float> F1 = new NetworkVariable<float>();
        public readonly NetworkVariable<float> F2 = new NetworkVariable<float>();
        /// <summary>
        /// ClearState resets this to ulong.MaxValue, not 0, so 0 stays a distinct value.
        /// </summary>
        public readonly NetworkVariable<ulong> Holder = new NetworkVariable<ulong>(ulong.MaxValue);
        public readonly NetworkVariable<bool> PowerOut = new NetworkVariable<bool>();
        public readonly NetworkVariable<bool> TireFlat = new NetworkVariable<bool>();
        public readonly NetworkVariable<bool> GateOpen = new NetworkVariable<bool>();
        public readonly NetworkVariable<float> SpeedCap = new NetworkVariable<float>(-1f);
        /// <summary>
        /// Built in Awake rather than at the field, so it exists before the object spawns;
        /// ClearState empties it at every episode start and finish.
        /// </summary>
        public NetworkList<Vector4> Mobs;

        public readonly NetworkVariable<FixedString128Bytes> Objective = new NetworkVariable<FixedString128Bytes>();

        /// <summary>
        /// Filled once in Awake, keyed by each episode's own Type; a second registration with the
        /// same Type would replace the first.
        /// </summary>
        readonly Dictionary<EpisodeType, Episode> episodes = new Dictionary<EpisodeType, Episode>();
        /// <summary>
        /// The server and client copies are tracked apart, because on a host both run in the same
        /// instance and may briefly differ by a frame.
        /// </summary>
        Episode serverEp, clientEp;
        float serverStart, clientStart;
        float quietUntil;
        /// <summary>
        /// One bit per EpisodeType value, so each type runs at most once per trip until
        /// ServerReset; a type whose value is 3 sets bit 1&lt;&lt;3 = 8.
        /// </summary>
        int doneMask;
        /// <summary>
        /// Starts at -1, which no Current value matches, so the first ClientUpdate always goes
        /// through the change branch.
        /// </summary>
        int clientType = -1;

        /// <summary>Sunucu-yerel test anahtarı. Oyun ağa basmaz — yalnız sunucuda okunur (ör. ölümsüzlük).</summary>
        public static bool GodMode;

        public EpisodeType CurrentType => (EpisodeType)Current.Value;
        public bool Active => IsSpawned && Current.Value != 0;
        /// <summary>
        /// Measured from the Time.time stamp taken in ServerStart; ClientElapsed uses the stamp
        /// taken when ClientUpdate began the local episode.
        /// </summary>
        public float ServerElapsed => Time.time - serverStart;
        public float ClientElapsed => Time.time - clientStart;

        public Episode Get(EpisodeType t) => episodes.TryGetValue(t, out var e) ? e : null;

        public Episode ClientEpisode => clientEp;

        void Awake()
        {
            Instance = this;
            Mobs = new NetworkList<Vector4>();
            Register(new EpTunnel()); Register(new EpInspector()); Register(new EpLoop());
            Register(new EpFork()); Register(new EpCrossing()); Register(new EpCamera());
            Register(new EpTwinBus());
            Register(new EpPursuit());
            Register(new EpBlackout());
            Register(new EpFinale());
        }

        /// <summary>
        /// Gives each episode a back-reference to this director before it is stored.
        /// </summary>
        void Register(Episode e) { e.D = this; episodes[e.Type] = e; }

        public override void OnNetworkSpawn() { Instance = this; }

        public override void OnNetworkDespawn()
        {
            // Ends the local episode on despawn; exceptions are logged so the reference is still
            // cleared.
            if (clientEp != null) { try { clientEp.ClientEnd(); } catch (Exception e) { Debug.LogException(e); } }
            clientEp = null;
        }

        /// <summary>Yeni sefer: plan baştan başlar.</summary>
        public void ServerReset()
        {
            // Ends any running episode, clears doneMask so every planned type can run again, and
            // resets the synced state.
            if (!IsServer) return;
            if (serverEp != null) { try { serverEp.ServerEnd(); } catch (Exception e) { Debug.LogException(e); } }
            serverEp = null;
            doneMask = 0;
            ClearState();
            Current.Value = (int)EpisodeType.None;
            Segment.Value = -1;
            quietUntil = Time.time + 20f;
        }

        void ClearState()
        {
            // Resets every synced episode value to its default, so the next episode or the idle
            // state never sees leftovers from the last one.
            Stage.Value = 0; Progress.Value = 0; P.Value = Vector3.zero; Yaw.Value = 0; Mode.Value = 0;
            I1.Value = 0; I2.Value = 0; F1.Value = 0; F2.Value = 0;
            Holder.Value = ulong.MaxValue;
            PowerOut.Value = false; TireFlat.Value = false; GateOpen.Value = false; SpeedCap.Value = -1f; Objective.Value = default;
            Mobs.Clear();
        }

        void Update()
        {
            // Server logic runs before client logic, so on a host a Current change made this frame
            // is picked up by ClientUpdate in the same frame.
            if (IsSpawned && IsServer) ServerUpdate(Time.deltaTime);
            ClientUpdate(Time.deltaTime);
        }

        void LateUpdate()
        {
            if (clientEp != null)
            {
                try { clientEp.ClientLate(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
        // ---- sunucu ----

        void ServerUpdate(float dt)
        {
            // Needs a spawned BusState; while the phase is not Driving, any running episode is
            // ended without a quiet period and nothing new starts.
            var bus = BusState.Instance;
            if (bus == null || !bus.IsSpawned) return;
            if (bus.CurrentPhase != GamePhase.Driving) { if (serverEp != null) ServerFinish(false); return; }

            if (serverEp == null)
            {
                // The segment index is clamped into the plan, so a distance past the last segment
                // still maps to the final entry. A type starts only if it is not None, not already
                // in doneMask, registered, and its ShouldStart accepts the distance travelled into
                // the segment.
                int seg = Route.SegmentAt(bus.Distance.Value);
                var plan = Route.Plan(bus.Seed.Value);
                var ty = plan[Mathf.Clamp(seg, 0, plan.Length - 1)];
                if (ty != EpisodeType.None && (doneMask & (1 << (int)ty)) == 0 && episodes.TryGetValue(ty, out var e))
                {
                    float into = bus.Distance.Value - Route.SegStart(seg);
                    if (e.ShouldStart(into)) ServerStart(ty, seg);
                }
                // Returns after a start, so the first ServerTick comes on the next frame after
                // ServerBegin.
                return;
            }
            try { serverEp.ServerTick(dt); }
            catch (Exception e) { Debug.LogException(e); ServerFinish(false); }
        }

        void ServerStart(EpisodeType type, int seg)
        {
            // State is cleared before Current is set, so clients that see the new type also see
            // fresh values. The done bit is set before ServerBegin, so an episode whose Begin
            // throws is not retried on this trip.
            ClearState();
            serverEp = episodes[type]; serverStart = Time.time;
            Segment.Value = seg;
            Current.Value = (int)type;
            doneMask |= 1 << (int)type;
            TestLog.Log($"BÖLÜM BAŞLADI {serverEp.Type} ekip={BusState.Crew}");
            try { serverEp.ServerBegin(); }
            catch (Exception e) { Debug.LogException(e); ServerFinish(false); }
        }

        /// <summary>quiet=true: 30 sn'lik sessiz süre işaretler.</summary>
        public void ServerFinish(bool quiet = true)
        {
            if (!IsServer || serverEp == null) return;
            // serverEp is nulled before ServerEnd runs, so a nested ServerFinish call from inside
            // ServerEnd returns at the guard.
            var done = serverEp; serverEp = null;
            TestLog.Log($"BÖLÜM BİTTİ {done.Type}");
            try { done.ServerEnd(); } catch (Exception e) { Debug.LogException(e); }
            ClearState();
            Current.Value = (int)EpisodeType.None;
            // Only quietUntil depends on the flag; the HorrorDirector quiet call below runs on
            // every finish.
            if (quiet) quietUntil = Time.time + 30f;
            if (HorrorDirector.Instance != null) HorrorDirector.Instance.ServerQuiet(30f);
        }

        /// <summary>(Test) O seferdeki sonraki planlanan bölüme atla — aynı seferde düzeni adım adım test etmek için.</summary>
        public void ServerDebugNextEpisode()
        {
            var bus = BusState.Instance;
            if (bus == null) return;
            // Searches forward from the current segment and wraps by modulo. With 6 segments and
            // cur = 4 it checks 4, 5, 0, 1, 2, 3 and takes the first entry that is not None and
            // not yet done. The finished episode is skipped because its bit is already set.
            if (serverEp != null) ServerFinish(false);
            var plan = Route.Plan(bus.Seed.Value);
            int cur = Route.SegmentAt(bus.Distance.Value);
            for (int i = 0; i < plan.Length; i++)
            {
                int seg = (cur + i) % plan.Length;
                var t = plan[seg];
                if (t == EpisodeType.None || (doneMask & (1 << (int)t)) != 0) continue;
                // This method only moves the bus to the segment start plus a per-type distance;
                // the episode itself is started by ServerUpdate once ShouldStart accepts that
                // position.
                float into = Route.SegStart(seg) + DebugStartOffset(t);
                bus.ServerTeleport(into, seg);
                return;
            }
            bus.MessageRpc("[Test] Planlanan tüm bölümler oynandı. (F9 ile sefer sıfırlanabilir)");
        }

        /// <summary>
        /// Distances into a segment for each type; any other type gets 30.
        /// </summary>
        static float DebugStartOffset(EpisodeType t)
        {
            switch (t)
            {
                case EpisodeType.Tunnel: return 80f;
                case EpisodeType.Inspector: return 40f;
                case EpisodeType.Loop: return 80f;
                case EpisodeType.Fork: return 120f;
                case EpisodeType.Crossing: return 130f;
                case EpisodeType.Camera: return 60f;
                case EpisodeType.TwinBus: return 80f;
                case EpisodeType.Pursuit: return 55f;
                case EpisodeType.Blackout: return 100f;
                case EpisodeType.Finale: return 110f;
                default: return 30f;
            }
        }

        /// <summary>Hata ayıklama: mevcut bölümü bitirir.</summary>
        public void ServerDebugEndEpisode()
        {
            if (serverEp != null) ServerFinish(false);
        }

        public string ServerRadioHint()
        {
            // The running episode's own hint wins, unless it is empty or throws.
            if (serverEp != null)
            {
                try
                {
                    var hint = serverEp.RadioHint();
                    if (!string.IsNullOrEmpty(hint)) return hint;
                }
                catch (Exception e) { Debug.LogException(e); }
            }
            var bus = BusState.Instance;
            if (bus == null) return Route.Brief(EpisodeType.None);
            var plan = Route.Plan(bus.Seed.Value);
            // Otherwise it briefs the next planned, unplayed type from the current segment to the
            // end of the plan, with no wrap-around; with none left it briefs None.
            for (int s = Route.SegmentAt(bus.Distance.Value); s < plan.Length; s++)
            {
                var t = plan[s];
                if (t != EpisodeType.None && (doneMask & (1 << (int)t)) == 0) return Route.Brief(t);
            }
            return Route.Brief(EpisodeType.None);
        }

        /// <summary>Fork: oyuncu seçimi (sunucu).</summary>
        public void ServerForkDecided(int seg, bool wrong)
        {
            // Ignored unless the running server episode is an EpFork.
            if (serverEp is EpFork f) f.ServerDecided(seg, wrong);
        }

        public void ServerSetObjective(string text)
        {
            // First caps the text at 120 chars, then drops trailing chars until the UTF-8 size
            // fits in 125 bytes. Example: 120 two-byte letters make 240 bytes, so the loop trims
            // to 62 letters, which is 124 bytes.
            if (text.Length > 120) text = text.Substring(0, 120);
            while (System.Text.Encoding.UTF8.GetByteCount(text) > 125) text = text.Substring(0, text.Length - 1);   // FixedString128Bytes: 125 bayt
            Objective.Value = new FixedString128Bytes(text);
        }

        // ---- ortak yardımcılar ----

        public static List<PlayerController> Alive()
        {
            var l = new List<PlayerController>();
            foreach (var p in PlayerController.All)
                if (p != null && p.IsSpawned && !p.IsDead) l.Add(p);
            return l;
        }

        public static List<PlayerController> AliveInside()
        {
            var l = new List<PlayerController>();
            foreach (var p in PlayerController.All)
                if (p != null && p.IsSpawned && !p.IsDead && BusBuilder.IsInside(p.transform.position)) l.Add(p);
            return l;
        }

        /// <summary>Dışarıdaki, sürücü olmayan canlı oyuncular.</summary>
        public static List<PlayerController> AliveOutside()
        {
            var l = new List<PlayerController>();
            foreach (var p in PlayerController.All)
                if (p != null && p.IsSpawned && !p.IsDead && !BusBuilder.IsInside(p.transform.position) && !p.IsDriving) l.Add(p);
            return l;
        }

        public static PlayerController Nearest(List<PlayerController> list, Vector3 pos, out float dist)
        {
            // Distance ignores height; an empty list returns null with dist left at
            // float.MaxValue, and on a tie the earlier player wins.
            PlayerController best = null; dist = float.MaxValue;
            foreach (var p in list)
            {
                var d = p.transform.position - pos; d.y = 0f;
                float m = d.magnitude;
                if (m < dist) { dist = m; best = p; }
            }
            return best;
        }

        /// <summary>Oyuncuyu vur, savur, direksiyonu ve eşyaları bıraktır. Yalnız sunucuda.</summary>
        public void ServerHurt(PlayerController p, Vector3 from, float stun, string msg)
        {
            if (p == null || p.IsDead) return;
            TestLog.Log($"YARALANDI {p.DisplayName} bölüm={Current.Value} mesaj={msg}");
            var bus = BusState.Instance;
            // Knockback is the horizontal direction away from the source, scaled to 4, plus 2 up.
            // A player standing on the source point gets only the 2-up push, because the zero
            // vector cannot be normalized.
            var away = p.transform.position - from; away.y = 0f;
            away = away.sqrMagnitude > 0.001f ? away.normalized * 4f + Vector3.up * 2f : Vector3.up * 2f;
            // The player's driver seat and items are released before the hurt is applied. GodMode
            // is passed to the player's own ServerHurt.
            if (bus != null) { bus.ServerReleaseDriver(p.OwnerClientId); bus.ServerDropItems(p.OwnerClientId); }
            p.ServerHurt(from, stun, away, GodMode);
            if (bus != null) bus.ScreamRpc(p.transform.position);
            if (!string.IsNullOrEmpty(msg) && bus != null) bus.MessageRpc(Tr.Fill(msg, p.DisplayName));
        }

        // ---- istemci ----

        void ClientUpdate(float dt)
        {
            // An unspawned director counts as type 0, so despawning also ends any local episode.
            int t = IsSpawned ? Current.Value : 0;
            if (t != clientType)
            {
                // The old episode ends before the new one begins. Exceptions in either call are
                // only logged, so the title card and sound still appear.
                if (clientEp != null) { try { clientEp.ClientEnd(); } catch (Exception ex) { Debug.LogException(ex); } }
                clientEp = null;
                clientType = t;
                if (t != 0 && episodes.TryGetValue((EpisodeType)t, out var e))
                {
                    clientEp = e; clientStart = Time.time;
                    try { e.ClientBegin(); } catch (Exception ex) { Debug.LogException(ex); }
                    GameUI.Chapter(e.Title);
                    if (SoundFx.Instance != null) SoundFx.Instance.PlayUINamed("reverse_scream", 0.5f);
                }
            }
            if (clientEp != null)
            {
                try { clientEp.ClientTick(dt); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>
        /// Returns 0 when there is no local episode or local player, and also when the episode
        /// throws; that exception is not logged.
        /// </summary>
        public float LocalDanger()
        {
            var lp = PlayerController.Local;
            if (clientEp == null || lp == null) return 0f;
            try { return clientEp.LocalDanger(lp); } catch { return 0f; }
        }

        /// <summary>Sunucu → belirli bölüm. type: EpisodeType; code ve açıklamalar bölüme göre.</summary>
        [Rpc(SendTo.Everyone)]
        public void EventRpc(int type, int code, Vector3 pos, float f)
        {
            // Looks the episode up by the given type, not through clientEp, so an event reaches
            // that episode even if it is not the active one here.
            if (episodes.TryGetValue((EpisodeType)type, out var e))
            {
                try { e.ClientEvent(code, pos, f); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        /// <summary>İstemci etkileşimi → sunucu aktif bölüme iletir.</summary>
        [Rpc(SendTo.Server)]
        public void UseItemRpc(int item, int action, RpcParams rpcParams = default)
        {
            // Requests that arrive while no server episode runs are dropped; the sender's client
            // id is passed on so the episode knows who acted.
            if (serverEp == null) return;
            try { serverEp.ServerUse(rpcParams.Receive.SenderClientId, item, action); }
            catch (Exception e) { Debug.LogException(e); }
        }

        [Rpc(SendTo.Everyone)]
        public void SoundRpc(string clip, Vector3 pos, float volume, float pitch, float maxDistance)
        {
            // Runs on every peer including the server; it does nothing where no SoundFx instance
            // exists.
            if (SoundFx.Instance != null) SoundFx.Instance.PlayNamed(clip, pos, volume, pitch, maxDistance);
        }

        /// <summary>Işıkları bir süre titretir ve vızıltı çalar.</summary>
        [Rpc(SendTo.Everyone)]
        public void FlickerRpc(float seconds)
        {
            // Only extends the flicker deadline and never shortens it. Example: with a deadline of
            // 12, at time 10 a 1-second call still leaves it at 12.
            HorrorDirector.FlickerUntil = Mathf.Max(HorrorDirector.FlickerUntil, Time.time + seconds);
            if (SoundFx.Instance != null)
                SoundFx.Instance.PlayNamed("light_buzz", new Vector3(0f, 2.3f, 0f), 0.5f, 1f, 30f);
        }

        /// <summary>Yarıçap içindeki yerel oyuncuya korku ve sarsıntı.</summary>
        [Rpc(SendTo.Everyone)]
        public void FearRpc(Vector3 pos, float radius, float amount)
        {
            // Each peer checks only its own local player against the radius.
            var lp = PlayerController.Local;
            if (lp == null) return;
            if (Vector3.Distance(lp.transform.position, pos) > radius) return;
            // Fear is raised to the larger value, never lowered, and the shake uses half the
            // amount.
            if (PS1Screen.Instance != null) PS1Screen.Instance.Fear = Mathf.Max(PS1Screen.Instance.Fear, amount);
            lp.Shake(amount * 0.5f);
        }

        // ---- hata ayıklama senkronu (sunucu) ----

        [Rpc(SendTo.Server)]
        public void DebugRpc(int cmd, RpcParams rpcParams = default)
        {
            // Only calls sent by the server's own client id are handled; calls from any other
            // client return here.
            if (rpcParams.Receive.SenderClientId != NetworkManager.ServerClientId) return;
            var bus = BusState.Instance;
            if (bus == null) return;
            switch (cmd)
            {
                case 0: ServerDebugNextEpisode(); break;
                case 1: if (HorrorDirector.Instance != null) HorrorDirector.Instance.ServerForceEvent(); break;
                case 2: bus.ServerDebugNextStop(); break;
                case 3:
                    GodMode = !GodMode;
                    bus.MessageRpc(GodMode ? "[Test] Ölümsüzlük AÇIK" : "[Test] Ölümsüzlük KAPALI");
                    break;
                case 4: ServerDebugEndEpisode(); bus.MessageRpc("[Test] Bölüm bitirildi."); break;
                case 5:
                {
                    var p = PlayerController.Of(rpcParams.Receive.SenderClientId);
                    // GodMode is switched off around the self-hurt so the hit always lands, then
                    // set back to its earlier value.
                    bool wasGod = GodMode; GodMode = false;
                    if (p != null) ServerHurt(p, p.transform.position + p.transform.forward, 1.5f,
                        "[Test] {0} kendine zarar verdi.");
                    GodMode = wasGod;
                    break;
                }
                case 6:
                    bus.DebugAutopilot = !bus.DebugAutopilot;
                    if (bus.DebugAutopilot) bus.DriverClientId.Value = 0;   // direksiyon serbest
                    bus.MessageRpc(bus.DebugAutopilot ? "[Test] Otomatik sürüş AÇIK" : "[Test] Otomatik sürüş KAPALI");
                    break;
            }
        }
    }
}
