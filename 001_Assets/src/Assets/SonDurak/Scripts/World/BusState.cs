/*
 * Keeps the authoritative state of one networked bus run and simulates it on the server:
 * NetworkVariables carry speed, distance, lateral position, money, damage, stop progress and round
 * flags to every client, and the server writes them. Each server frame of the Driving phase runs a
 * fixed chain in Update: input timeout, armor, driving physics (lateral motion, prop collisions,
 * engine heat, scripted obstacles, traffic, barriers), fork decisions, random events, stops,
 * passenger requests, night rules and damage scaling, then the death check. Clients act through
 * server RPCs for input, stations, buying and notes. The server answers with ClientsAndHost RPCs
 * for toasts, bumps, sounds and traffic updates. Traffic cars are linear keyframes evaluated on
 * both sides with the shared server clock, so a car is only resent when its motion changes. A
 * round starts in ServerStartRound, which reseeds and resets everything, and ends once through
 * EndRound.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// Oyunun beyni (sahnede tek bir BusState objesi olur, ağdaki herkes aynı değerleri görür).
    /// Sürüş fiziği, trafik, duraklar ve olaylar sunucuda işlenir.
    /// </summary>
    public class BusState : NetworkBehaviour
    {
        // === Sürüş fiziği (tamamen sunucuda) ===
        public const float CurbX = 6f;
        /// <summary>
        /// Both limits are absolute lateral offsets from the road center. ServerLateral compares
        /// the bus edge (center plus half width 1.4) with CurbX to detect the curb, and with
        /// SidewalkOuter to stop the bus past the sidewalk. On the road the center is therefore
        /// held within ±4.6, and on the sidewalk within ±7.9.
        /// </summary>
        public const float SidewalkOuter = 9.3f;
        /// <summary>
        /// Lateral velocity in units per second, kept only on the server. ServerLateral eases it
        /// toward the steering target. The curb, prop, obstacle and traffic collision code
        /// overwrites it to push the bus back toward the road.
        /// </summary>
        private float latVel;
        /// <summary>
        /// ServerLateral sets this when the bus mounts a curb and clears it once the bus edge is
        /// back inside CurbX.
        /// </summary>
        private int onSidewalk;          // 0 = yolda, +1/-1 = o kenardaki kaldırımda
        /// <summary>
        /// Time.time deadline; curb and sidewalk toasts share it, so at most one goes out every 5
        /// seconds.
        /// </summary>
        private float scrapeMsgAt;       // sürtünme mesajı spam koruması
        /// <summary>
        /// Time.time deadline that spaces curb damage (0.7 s) and stop-shelter crashes (1 s), so
        /// continuous contact is not charged every frame.
        /// </summary>
        private float curbHitAt;
        /// <summary>
        /// Time.time deadline that limits prop toasts to one per 4 seconds, whatever prop was hit.
        /// </summary>
        private float propMsgAt;

        // Yoldaki sabit çarpışma nesneleri — istemcilerle aynı isimler.
        private static readonly Collider[] overlapBuf = new Collider[32];
        /// <summary>
        /// Matched exactly against GameObject names. A collider whose name is in neither set is
        /// ignored by ServerPropCollisions. A name found here is treated as blocking even if
        /// BreakableProps also lists it.
        /// </summary>
        private static readonly HashSet<string> BlockingProps = new HashSet<string>
        {
            "Govde", "Cam", "DurakArka", "Bina", "TunelDuvar", "TunelAgzi", "KopruAyak", "KapiAyagi",
            "Cit", "CitKose", "Kutu0", "Kutu1", "Kutu2", "TankGovde", "Ayak", "Kaya", "Ev", "TrafoBinasi", "DepoBinasi"
        };
        /// <summary>
        /// Props that are knocked over instead of stopping the bus. Each carries a damage weight in
        /// BreakWeight.
        /// </summary>
        private static readonly HashSet<string> BreakableProps = new HashSet<string>
        {
            "Direk", "Kazik", "Dikme", "Saman", "KutukGovde", "Koni", "Kulube"
        };
        /// <summary>
        /// Created lazily by BusProbe and reused. It only supplies a box shape for penetration
        /// tests.
        /// </summary>
        private BoxCollider busProbe;
        /// <summary>
        /// Collider instance id → Time.time until which further contact with that prop adds no
        /// damage or messages. The hold is 3 s for breakables, 1.2 s for frontal hits on blocking
        /// props and 0.8 s for side scrapes.
        /// </summary>
        private readonly Dictionary<int, float> propHitUntil = new Dictionary<int, float>();

        /// <summary>
        /// When true, AutopilotTick writes throttle and steer every frame, and DriveInputRpc
        /// ignores the driver's input.
        /// </summary>
        [NonSerialized] public bool DebugAutopilot;
        /// <summary>
        /// autoStopUntil is when the autopilot's 5-second dwell ends, and autoLane is its preferred
        /// lateral target. autoStoppedFor is the stop index it has already dwelt at; -1 means none.
        /// </summary>
        private float autoStopUntil;
        private float autoLane;
        private int autoStoppedFor = -1;

        // === Trafik ===
        public const int TrafficMax = 6;
        /// <summary>
        /// The low nibble of a car's kind holds one of these types. CarHitFlag is OR-ed on top, so
        /// the code compares types through kind &amp; 0xf.
        /// </summary>
        public const byte CarSame = 0;      // önden, aynı yönde, daha yavaş
        public const byte CarOncoming = 1;  // karşıdan geliyor
        public const byte CarGhost = 2;
        public const byte CarHitFlag = 0x10;
        /// <summary>
        /// Half extents of a traffic car, used by the bus-car overlap tests and the follow gaps.
        /// </summary>
        const float CarHalfW = 0.95f;
        const float CarHalfL = 2.1f;
        /// <summary>
        /// Lateral center of the oncoming lane. Spawns jitter it by ±0.25.
        /// </summary>
        public const float OncomingLaneX = -2.7f;
        /// <summary>
        /// Same-direction lane centers. A spawn picks lane 0 with 60% chance and lane 3.2
        /// otherwise.
        /// </summary>
        static readonly float[] SameLanes = { 0f, 3.2f };
        /// <summary>
        /// An array of structs, so a modified copy must be written back with cars[i] = c. Otherwise
        /// the change is lost.
        /// </summary>
        readonly Car[] cars = new Car[TrafficMax];
        /// <summary>
        /// Time.time of the next spawn attempt for each traffic direction. ServerTrafficClear and
        /// ServerTraffic reschedule them.
        /// </summary>
        float nextOncoming;
        float nextSame;
        /// <summary>
        /// Stop index of the segment that has already had a passenger request; one request per
        /// segment at most.
        /// </summary>
        int reqSegDone = -1;
        /// <summary>
        /// Stop where a friend is awaited (-1 means none). friendAskedFor keeps the friend question
        /// to once per stop.
        /// </summary>
        int friendStop = -1;
        int friendAskedFor = -1;

        /// <summary>
        /// Money paid when a legitimate requester is let off between stops.
        /// </summary>
        public const int RequestTip = 10;
        /// <summary>
        /// Seated passenger with a pending request, or null. reqUntil is its 26-second deadline and
        /// reqNextCheck the time of the next roll. reqTrap marks a mimic asker, and friendAt is
        /// when the awaited friend arrives.
        /// </summary>
        Passenger reqPassenger;
        float reqUntil;
        float reqNextCheck;
        bool reqTrap;
        float friendAt;

        // === Kavşak sistemi ===
        public const float ForkAt = 380f; // segment başından kavşağa mesafe

        /// <summary>
        /// Added to Fare by FareNow while the bus is on a wrong-fork stretch. With the value 0,
        /// FareNow equals Fare.
        /// </summary>
        public const int FareDarkBonus = 0;
        public const int ForkReward = 15;
        public const int ForkPenalty = 20;
        public const int OldLineNeeded = 1;

        /// <summary>
        /// Stop i lies at FirstStop + i·StopGap, so stop 0 is at 300 and stop 7, the last one, at
        /// 5200. StopZone is the ± window around a stop's distance used both for halting and for
        /// passing.
        /// </summary>
        public const int StopCount = 8;
        public const float FirstStop = 300f;
        public const float StopGap = 700f;
        public const float RoadHalfWidth = 5f;
        public const float MaxSpeed = 15f;
        public const float StopZone = 14f;
        public const int Fare = 15;
        public const int MimicReward = 50;
        public const int InnocentPenalty = 40;
        public const int MimicEscapePenalty = 60;
        public const float MimicChance = 0.28f;
        /// <summary>
        /// Indexed by map id; ForkInfo draws fork destinations from this length and daily runs take
        /// day mod length.
        /// </summary>
        public static readonly string[] MapNames = { "ŞEHİR", "ORMAN YOLU", "SANAYİ", "SAHİL YOLU", "KÖY YOLU" };

        /// <summary>
        /// Driving input in [-1, 1], written by DriveInputRpc or AutopilotTick. Update zeroes it
        /// when no fresh input has arrived for 0.6 s.
        /// </summary>
        float throttle;
        float steer;
        float lastInputTime;
        /// <summary>
        /// Y coordinate of the Perlin noise that makes the bus drift sideways. It is randomized per
        /// round so each run wanders differently.
        /// </summary>
        float wanderSeed;
        /// <summary>
        /// Time.time deadlines of the next engine-trouble event and the next blackout, both spread
        /// out by Ease.
        /// </summary>
        float nextBreakdown;
        float nextBlackout;
        float stopActionTimer;
        float gateBumpTime;
        /// <summary>
        /// Index into the distance-sorted obstacles list; entries before it have already been
        /// passed.
        /// </summary>
        int obstacleCursor;
        /// <summary>
        /// Count of anomalies spawned this round. SpawnQueue forces one when none has appeared yet
        /// from stop 1 on.
        /// </summary>
        int mimicsSpawned;

        /// <summary>
        /// Bit s stands for segment s (1..6). RouteDone records that a fork choice was made there,
        /// and RouteDark that the choice was wrong.
        /// </summary>
        public readonly NetworkVariable<int> RouteDark = new NetworkVariable<int>(0);  // bit = yanlış yola sapılan segment
        public readonly NetworkVariable<int> RouteDone = new NetworkVariable<int>(0);  // bit = bu segmentteki kavşak kararı verildi
        public readonly NetworkVariable<int> Weather = new NetworkVariable<int>(SonDurak.Weather.Clear);
        public readonly NetworkVariable<int> Phase = new NetworkVariable<int>(0);
        public readonly NetworkVariable<float> Speed = new NetworkVariable<float>(0f);
        public readonly NetworkVariable<float> Distance = new NetworkVariable<float>(0f);
        public readonly NetworkVariable<float> BusX = new NetworkVariable<float>(0f);
        public readonly NetworkVariable<float> SteerInput = new NetworkVariable<float>(0f);
        public readonly NetworkVariable<float> EngineHeat = new NetworkVariable<float>(20f);
        public readonly NetworkVariable<float> Damage = new NetworkVariable<float>(0f);
        public readonly NetworkVariable<int> Money = new NetworkVariable<int>(0);
        public readonly NetworkVariable<int> NextStop = new NetworkVariable<int>(0);
        /// <summary>
        /// Outside a spawned session this reports false instead of reading the variable.
        /// </summary>
        public bool Raining => IsSpawned && Weather.Value == SonDurak.Weather.Rain;

        /// <summary>
        /// Server-side roll of the next weather, with different odds at a fork. Off a fork: 35%
        /// rain, 15% fog, 50% clear. After a wrong fork: 45% fog, 30% rain, 25% keep. After a right
        /// fork: 55% keep, 25% clear, 20% rain.
        /// </summary>
        void RollWeather(bool atFork, bool dark)
        {
            var prev = Weather.Value;
            float r = (float)rng.NextDouble();
            int next;
            if (!atFork) next = r < 0.35f ? SonDurak.Weather.Rain : r < 0.5f ? SonDurak.Weather.Fog : SonDurak.Weather.Clear;
            else if (dark) next = r < 0.45f ? SonDurak.Weather.Fog : (r < 0.75f ? SonDurak.Weather.Rain : prev);
            else next = r < 0.55f ? prev : r < 0.8f ? SonDurak.Weather.Clear : SonDurak.Weather.Rain;
            Weather.Value = next;
            // At a fork, a toast appears only when the weather changes. At round start (atFork
            // false) rain and fog are always announced, while clear stays silent because the third
            // branch needs atFork.
            if (next != prev || !atFork)
            {
                if (next == SonDurak.Weather.Rain) MessageRpc("Yağmur başladı. Yol kaygan, fren mesafesi uzadı.");
                else if (next == SonDurak.Weather.Fog) MessageRpc("Sis çöktü. Önünü zor görüyorsun.");
                else if (atFork) MessageRpc("Hava açtı.");
            }
            TestLog.Log("HAVA " + SonDurak.Weather.Names[next]);
        }

        public readonly NetworkVariable<int> Map = new NetworkVariable<int>(0);
        public readonly NetworkVariable<int> Night = new NetworkVariable<int>(0);
        public enum NightId { Finale = 5 }

        /// <summary>
        /// Absolute distance of a segment's fork point: its start plus ForkAt.
        /// </summary>
        public static float ForkD(int seg) => Route.SegStart(seg) + ForkAt;
        public static bool HasFork(int seg, int night = 0)
        {
            // Only segments 1..6 can hold a fork. The plan is rebuilt from the synced Seed, so
            // every peer gets the same answer without sending it.
            if (seg < 1 || seg > 6 || Instance == null || !Instance.IsSpawned) return false;
            var plan = Route.Plan(Instance.Seed.Value);
            return seg < plan.Length && plan[seg] == EpisodeType.Fork;
        }

        public static void ForkMaps(int seed, int seg, out int darkMap, out int safeMap)
        {
            // Note the order: ForkInfo's target goes to safeMap and its wrong map to darkMap.
            ForkInfo(seed, seg, out safeMap, out darkMap, out _, out _);
        }

        /// <summary>Kavşağın gerçek içeriği. Tabela yalan söyleyebilir.</summary>
        public static void ForkInfo(int seed, int seg, out int target, out int wrong,
                                    out bool correctLeft, out bool fake)
        {
            // Seeded from the round seed and the segment alone, so server and clients derive the
            // same fork content independently.
            var rg = new System.Random(seed ^ (seg * 7919) ^ 0x41F7);
            int n = MapNames.Length;
            target = rg.Next(n);                           // hedef: doğru rotada varmak istediğin yer
            // The offset 1 + Next(n − 1) ranges over 1..n−1, so wrong never equals target. Example
            // with n = 5, target 3 and Next returning 3: (3 + 1 + 3) % 5 = 2.
            wrong = (target + 1 + rg.Next(n - 1)) % n;     // yanlış rota: geleceği yer
            correctLeft = rg.NextDouble() < 0.5;
            int night = Instance != null && Instance.IsSpawned ? Instance.Night.Value : 0;
            // Chance that the sign lies: 0.4 on night 0 and 0 on night 1. From night 2 on it is
            // 0.25 + 0.08·night, e.g. 0.41 on night 2 and 0.57 on night 4.
            fake = rg.NextDouble() < (night == 0 ? 0.4 : night >= 2 ? 0.25 + night * 0.08 : 0.0);
        }

        public static string Mirror(string s)
        {
            // Reverses the string character by character.
            var ch = s.ToCharArray(); Array.Reverse(ch); return new string(ch);
        }

        public int DarkCount
        {
            // Counts set bits among the low 16 bits of RouteDark, i.e. the wrong forks taken this
            // round.
            get { int m = RouteDark.Value, c = 0; for (int i = 0; i < 16; i++) if ((m & (1 << i)) != 0) c++; return c; }
        }

        /// <summary>Verilen mesafe şu an yanlış yola sapılmış bir segmentin içinde mi.</summary>
        public bool DarkAt(float d)
        {
            // Checks segments from last to first. A distance counts as dark when its segment's
            // fork was decided wrongly and the distance lies from the fork point up to 20 before
            // the segment end.
            if (!IsSpawned) return false;
            int done = RouteDone.Value, dark = RouteDark.Value;
            if (dark == 0) return false;
            for (int s = 6; s >= 1; s--)
                if ((done & (1 << s)) != 0 && (dark & (1 << s)) != 0 && d >= ForkD(s) && d < Route.SegEnd(s) - 20f) return true;
            return false;
        }

        /// <summary>Henüz karar verilmemiş ilk kavşak.</summary>
        public int NextFork()
        {
            // Returns the first undecided fork whose point is no more than 5 behind the bus, or -1
            // when none is left or the object is not spawned.
            if (!IsSpawned) return -1;
            for (int s = 1; s <= 6; s++)
                if (HasFork(s) && (RouteDone.Value & (1 << s)) == 0 && ForkD(s) > Distance.Value - 5f) return s;
            return -1;
        }

        /// <summary>
        /// The fare paid at this moment, depending on whether the bus is on a dark stretch.
        /// </summary>
        public int FareNow => Fare + (DarkAt(Distance.Value) ? FareDarkBonus : 0);
        public readonly NetworkVariable<int> Seed = new NetworkVariable<int>(1);
        /// <summary>
        /// Clears both fork bitmasks; ServerStartRound calls it before the new seed's forks are
        /// used.
        /// </summary>
        void ResetRoute() { RouteDark.Value = 0; RouteDone.Value = 0; }

        /// <summary>
        /// Decides each fork once, on the first server frame the bus has reached it. The side is
        /// read from BusX: left means BusX &lt; 0, and a choice is wrong when that side differs
        /// from the correct side. Example: the correct side is left and BusX = -1, so (true !=
        /// true) is false and the choice is right.
        /// </summary>
        void UpdateForks()
        {
            for (int s = 1; s <= 6; s++)
            {
                if (!HasFork(s) || (RouteDone.Value & (1 << s)) != 0) continue;
                // Stops at the first undecided fork still ahead, so forks are decided in order. A
                // jump past several forks decides them all in one frame from the same BusX.
                if (Distance.Value < ForkD(s)) break;
                // The out names follow ForkMaps' order: target → safeMap, wrong → darkMap,
                // correctLeft → leftFromSafe.
                ForkInfo(Seed.Value, s, out int safeMap, out int darkMap, out bool leftFromSafe, out bool fake);
                bool wrong = (BusX.Value < 0f) != leftFromSafe;
                // The done bit is set before any side effects, so this segment is skipped from the
                // next frame on.
                RouteDone.Value |= (1 << s);
                // Map switches to the destination actually reached.
                if (wrong) { RouteDark.Value |= (1 << s); Map.Value = darkMap; }
                else Map.Value = safeMap;
                // Client effects go out first; then the weather is rolled with the dark odds for a
                // wrong turn.
                ForkRpc(s, wrong);
                RollWeather(true, wrong);
                if (wrong)
                {
                    Money.Value -= ForkPenalty;
                    MessageRpc(fake ? $"YANLIŞ YOL. O tabela sahteydi... Sis yuttu. Burası haritada yok. (-{ForkPenalty}₺)"
                                    : $"YANLIŞ YOL. {MapNames[darkMap]}... merkez bunu söylememişti. Lambalar yanmıyor. (-{ForkPenalty}₺)");
                }
                else
                {
                    Money.Value += ForkReward;
                    MessageRpc($"DOĞRU YOL. {MapNames[safeMap]} tabelası sisin içinden çıktı. Merkez: \"Aferin 13.\" (+{ForkReward}₺)");
                }
                var epCtrl = EpisodeDirector.Instance;
                // Lets the episode director react to the outcome of this segment's fork.
                if (epCtrl != null && epCtrl.IsSpawned) epCtrl.ServerForkDecided(s, wrong);
                // Debug trace of the fork outcome.
                TestLog.Log($"KAVŞAK ara={s} yanlış={wrong} solDoğru={leftFromSafe} sahte={fake} semt={MapNames[wrong ? darkMap : safeMap]}");
            }
        }

        /// <summary>
        /// Runs on every client and the host. Boosts fog for 2.6 s, raises the screen fear level
        /// (0.8 for a wrong turn, 0.35 otherwise, never lowering it) and plays the transition
        /// sounds, adding a distant howl for a wrong turn.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        public void ForkRpc(int seg, bool dark)
        {
            RoadView.FogBoostUntil = Time.time + 2.6f;
            if (PS1Screen.Instance != null) PS1Screen.Instance.Fear = Mathf.Max(PS1Screen.Instance.Fear, dark ? 0.8f : 0.35f);
            var fx = SoundFx.Instance;
            if (fx != null) { fx.PlayUINamed("loop_whoosh", 0.6f);
                if (dark) fx.PlayNamed("distant_howl", new Vector3(-30, 3, 40), 0.7f, 0.85f, 120); }
        }

        /// <summary>
        /// Set in Awake and again on spawn. The static helpers check IsSpawned before reading its
        /// network values.
        /// </summary>
        public static BusState Instance { get; private set; }

        /// <summary>Bu oturumdaki kota — gece, ekip ve zorluğa göre, 5'in katına yuvarlanmış.</summary>
        public static int Quota => Mathf.RoundToInt(Campaign.Quota(
            Instance != null && Instance.IsSpawned ? Instance.Night.Value : 0, Crew) * Difficulty.QuotaMul(DiffNow) / 5f) * 5;
        /// <summary>
        /// Falls back to Normal outside a session. Quota rounds its product to a multiple of 5: a
        /// base of 100 with multiplier 1.12 gives 112 / 5 = 22.4 → 22 → 110.
        /// </summary>
        public static int DiffNow => Instance != null && Instance.IsSpawned ? Instance.Diff.Value : Difficulty.Normal;

        /// <summary>Günlük seferin puanı.</summary>
        public int DailyScore => Money.Value + MimicsCaught.Value * 25 - DarkCount * 15
                               - InnocentsThrown.Value * 30 - Mathf.RoundToInt(Damage.Value);

        /// <summary>
        /// Scales only the damage added since the last call by the difficulty multiplier, capped at
        /// 100. Example: seen 20, now 30, multiplier 1.5 → 20 + 10·1.5 = 35.
        /// </summary>
        void ApplyDiffDamage()
        {
            float mul = Difficulty.DamageMul(Diff.Value);
            if (Damage.Value > diffDamageSeen + 0.001f && mul != 1f)
                Damage.Value = Mathf.Min(100f, diffDamageSeen + (Damage.Value - diffDamageSeen) * mul);
            // Writing lastDamage as well stops ApplyArmor's next call from treating this scaled
            // rise as new damage.
            diffDamageSeen = lastDamage = Damage.Value;   // zırh bu artışı bir daha azaltmasın
        }

        /// <summary>
        /// Runs on each client. The stored best is read before the new score is saved, so a new
        /// record is reported when no best exists (negative) or the score beats it.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        void DailyResultRpc(int day, int score)
        {
            int best = Difficulty.DailyBest(day);
            Difficulty.SaveDaily(day, score);
            GameUI.Toast(best >= 0 && score <= best
                ? $"GÜNLÜK SEFER puanı: {score} (en iyin: {best})"
                : $"GÜNLÜK SEFER puanı: {score} — YENİ REKOR!");
        }

        /// <summary>
        /// Stop index whose waiting queue has already been spawned. ServerTeleport resets it to -1
        /// so the queue can be spawned again.
        /// </summary>
        int queueSpawnedFor = -1;
        /// <summary>
        /// Per-client Time.time at which the mechanic tool can be used again.
        /// </summary>
        readonly Dictionary<ulong, float> mechanicReady = new Dictionary<ulong, float>();

        /// <summary>
        /// Per-client counters indexed by Stat and allocated on first use. driveTime holds the
        /// seconds each client drove at over 1 m/s.
        /// </summary>
        readonly Dictionary<ulong, int[]> stats = new Dictionary<ulong, int[]>();
        readonly Dictionary<ulong, float> driveTime = new Dictionary<ulong, float>();
        /// <summary>
        /// Sorted by distance so UpdateDriving can sweep it with obstacleCursor.
        /// </summary>
        List<Obstacle> obstacles = new List<Obstacle>();
        /// <summary>
        /// Reseeded from Seed at round start, so passenger, request, fork-weather and revive rolls
        /// repeat for the same seed when the calls come in the same order. Traffic and event timers
        /// use UnityEngine.Random instead.
        /// </summary>
        System.Random rng = new System.Random(1);

        /// <summary>
        /// When positive, UpdateDriving never lets the distance pass it and charges a bump when the
        /// bus runs into it.
        /// </summary>
        [NonSerialized] public float ServerBarrierD = -1f;

        /// <summary>
        /// Look values of passengers who got off this round, offered back through the Returned
        /// trait. ServerRememberLeft adds to it without duplicates.
        /// </summary>
        readonly List<int> leftLooks = new List<int>();   // bu geceden inip gidenlerin Look'ları → "geri dönenler"
        public readonly NetworkVariable<int> Diff = new NetworkVariable<int>(Difficulty.Normal);
        public readonly NetworkVariable<int> DailyDay = new NetworkVariable<int>(0);

        /// <summary>
        /// Set once the final stop is finished, either by unloading everyone or by driving past.
        /// </summary>
        [NonSerialized] public bool FinalStopDone;

        /// <summary>
        /// LightsLockUntil keeps random blackouts away until that time. HornScareUntil marks a
        /// short window after a horn blast, with hornCooldownUntil allowing one window per 12 s.
        /// </summary>
        [NonSerialized] public float LightsLockUntil;
        [NonSerialized] public float HornScareUntil;
        float hornCooldownUntil;

        /// <summary>
        /// Damage value seen by ApplyArmor's last call; only increases above it are reduced.
        /// </summary>
        float lastDamage;
        /// <summary>
        /// Night-rule flags. uninvitedCheckAt spaces the night-3 seat search. uninvitedDone and
        /// ghostDone keep each scripted event to once per round, and ghostKnocked keeps the knock
        /// to once.
        /// </summary>
        float uninvitedCheckAt;
        bool uninvitedDone;
        bool ghostDone;
        bool ghostKnocked;

        /// <summary>
        /// Must equal the number of Stat entries, which run 0..9; report and stat arrays are sized
        /// by it.
        /// </summary>
        const int StatCount = 10;
        public const int SoloRevives = 2;
        /// <summary>
        /// Solo revives used this round; soloReviveAt is the pending revive time, or 0 when none is
        /// pending.
        /// </summary>
        int soloRevives;
        float soloReviveAt;
        public const int MedkitPrice = 20;
        /// <summary>
        /// Counts every horn blast the server receives.
        /// </summary>
        [NonSerialized] public int ServerHornCount;
        /// <summary>
        /// Time.time before which the radio only gives static.
        /// </summary>
        float radioReadyAt;
        /// <summary>
        /// Damage level already scaled by ApplyDiffDamage.
        /// </summary>
        float diffDamageSeen;

        /// <summary>
        /// Clears lateral state, curb and prop cooldowns and all traffic. ServerTrafficClear also
        /// reschedules both spawn timers.
        /// </summary>
        void ResetDrivingPhysics()
        {
            latVel = 0f; onSidewalk = 0; scrapeMsgAt = curbHitAt = propMsgAt = 0f;
            propHitUntil.Clear();
            ServerTrafficClear();
        }

        /// <summary>
        /// True within 9.4 of any stop. On night 4 the area at 205 counts as well, so ServerLateral
        /// treats that spot as a shelter too.
        /// </summary>
        static bool StopAreaAt(float d, int night)
        {
            const float stopHalfZ = 9.4f;
            for (int i = 0; i < StopCount; i++) if (Mathf.Abs(d - StopDistance(i)) < stopHalfZ) return true;
            return night == 4 && Mathf.Abs(d - 205f) < stopHalfZ;
        }

        /// <summary>
        /// Returns the next lateral position and may change sp, latVel, onSidewalk and Damage. grip
        /// scales the steering target from 0 when stopped to full at 6 m/s, so a standing bus
        /// cannot slide sideways.
        /// </summary>
        float ServerLateral(float dt, ref float sp, bool flat)
        {
            float grip = Mathf.Clamp01(sp / 6f);
            // Perlin output in 0..1 is shifted and scaled to ±0.8, giving a slow random drift.
            float wander = (Mathf.PerlinNoise(Time.time * 0.3f, wanderSeed) - 0.5f) * 1.6f;
            // A flat tire adds a steady 1.8 pull toward positive x. Example: full steer 1 at speed
            // 12 with no wander gives a target of 2.6.
            float desired = (steer * 2.6f + wander + (flat ? 1.8f : 0f)) * grip;
            // Large differences (over 1.2) are approached at 5/s and small ones at 12/s, so
            // swerves build up gradually while fine corrections stay crisp.
            float rate = Mathf.Abs(latVel - desired) > 1.2f ? 5f : 12f;
            latVel = Mathf.MoveTowards(latVel, desired, rate * dt);
            float x = BusX.Value + latVel * dt;
            const float hw = 1.4f;

            // On the road, the bus edge crossing the curb either mounts the sidewalk or bounces
            // off the curb.
            if (onSidewalk == 0)
            {
                int side = x >= 0 ? 1 : -1;
                if (Mathf.Abs(x) + hw > CurbX)
                {
                    float outward = latVel * side;
                    // Near a stop on the right side the sidewalk cannot be mounted; the bus gets a
                    // curb hit instead.
                    bool brakeArea = side > 0 && StopAreaAt(Distance.Value, Night.Value);
                    // Mounting needs outward lateral speed above 2 and forward speed above 5;
                    // anything gentler is a curb contact.
                    if (!brakeArea && outward > 2f && sp > 5f)
                    {
                        onSidewalk = side;                 // şerit kenarını gerçekten aştı → kaldırıma çıktı
                        TestLog.Log($"KALDIRIMA ÇIKTI yan={side} dışa={outward:F1}");
                        Damage.Value += 2f; BumpRpc(0.55f);
                        latVel *= 0.55f;
                        if (Time.time > scrapeMsgAt) { scrapeMsgAt = Time.time + 5f; MessageRpc("Kaldırıma çıktınız! Direklere, ağaçlara dikkat."); }
                    }
                    else
                    {
                        // The bus is clamped to its edge on the curb line (±4.6) before the
                        // contact is scored.
                        x = side * (CurbX - hw);
                        CurbHit(side, outward, ref sp, brakeArea ? "Durağa az kalsın dalıyordunuz! Bordüre çarptınız."
                                                                 : "Bordüre sürttünüz!");
                    }
                }
            }
            else
            {
                int side = onSidewalk;
                // Distance of the outer bus edge from the center on the occupied side. Dropping
                // below 5.95 counts as stepping back down onto the road.
                float norm = x * side + hw;
                if (norm < CurbX - 0.05f) { onSidewalk = 0; BumpRpc(0.35f); }   // yoldan geri indi
                else
                {
                    // The sidewalk drags speed down by 1.1 per second.
                    sp = Mathf.Max(0f, sp - 1.1f * dt);
                    if (norm > SidewalkOuter)
                    {
                        // At the sidewalk's far edge (±7.9) the bus is held and the contact is
                        // scored like a curb hit.
                        x = side * (SidewalkOuter - hw);
                        CurbHit(side, latVel * side, ref sp, "Yoldan çıkıyorsunuz! Otobüsü yola alın.");
                    }
                    // Running into a stop shelter on the right sidewalk (bus edge past 6.15)
                    // throws the bus back inward at -3/s. Damage is 4 plus half the speed, and
                    // speed is halved, at most once a second. Example: speed 10 → 9 damage, speed
                    // 5.
                    if (side > 0 && StopAreaAt(Distance.Value, Night.Value) && norm > 6.15f)
                    {
                        x = 6.15f - hw; latVel = -3f;
                        if (Time.time > curbHitAt)
                        {
                            curbHitAt = Time.time + 1f;
                            Damage.Value += 4f + sp * 0.5f; sp *= 0.5f;
                            BumpRpc(0.9f); MessageRpc("DURAĞA ÇARPTINIZ! Yolcular çığlık atarak kaçıştı.");
                            TestLog.Log("DURAK ÇARPMASI");
                        }
                    }
                }
            }

            return x;
        }

        /// <summary>
        /// Scores a curb or edge contact once the outward speed exceeds a threshold of 1.8 below
        /// speed 4 and 1.0 otherwise. Example: outward 2.0 at speed 10 gives scrape 1.0, damage 0.5
        /// + 1.3 + 0.5 = 2.3, speed × 0.93, bump 0.52 and a bounce of 0.8 inward.
        /// </summary>
        void CurbHit(int side, float outward, ref float sp, string msg)
        {
            float want = sp < 4f ? 1.8f : 1.0f;
            if (outward > want && Time.time > curbHitAt)
            {
                curbHitAt = Time.time + 0.7f;
                TestLog.Log($"BORDÜR yan={side} dışa={outward:F1} ({msg})");
                float scrape = outward - want;
                Damage.Value += 0.5f + scrape * 1.3f + sp * 0.05f;
                sp *= Mathf.Clamp(1f - scrape * 0.07f, 0.8f, 1f);
                BumpRpc(Mathf.Clamp(0.3f + scrape * 0.22f, 0.3f, 0.85f));
                latVel = -side * Mathf.Clamp(outward * 0.4f, 0.6f, 2.4f);
                if (Time.time > scrapeMsgAt) { scrapeMsgAt = Time.time + 5f; MessageRpc(msg); }
            }
            else if (latVel * side > 0f) latVel = 0f;
        }

        /// <summary>
        /// The probe is a trigger parked far below the scene on layer 2, Unity's Ignore Raycast
        /// layer. Only its size is used, handed to OverlapBox and ComputePenetration with an
        /// explicit pose.
        /// </summary>
        BoxCollider BusProbe()
        {
            if (busProbe != null) return busProbe;
            var go = new GameObject("OtobusCarpismaKutusu");
            go.transform.position = new Vector3(0f, -5000f, 0f);
            go.layer = 2;
            busProbe = go.AddComponent<BoxCollider>();
            busProbe.isTrigger = true;
            busProbe.size = new Vector3(2.72f, 2.7f, 12.3f);
            return busProbe;
        }

        /// <summary>Otobüs kutusunu istemcilerle aynı isimli yol prop'larına karşı sunucu tarafında tarar;
        /// kırılabilenleri kırar, sert engellerde otobüsü durdurur. Önden sert çarpışmada true döner.</summary>
        bool ServerPropCollisions(ref float x, ref float sp)
        {
            // Prop collisions are only evaluated where a RoadView world exists and is active;
            // otherwise no prop collides.
            var rv = RoadView.Instance;
            if (rv == null || rv.World == null || !rv.World.gameObject.activeInHierarchy) return false;
            var world = rv.World;
            // Flushes transform changes so props spawned or moved this frame are found by the
            // overlap query.
            Physics.SyncTransforms();                               // aynı karede yeni spawn edilmiş/hareket etmiş propları gör
            // The road world is moved by RoadView's smoothed distance, so the bus sits at this
            // local z inside it.
            float local = Distance.Value - rv.SmoothDistance;
            Vector3 busCenter = world.TransformPoint(new Vector3(x, 1.05f, local));
            var probe = BusProbe();
            // Queries every layer and skips triggers, which also excludes the probe itself.
            int n = Physics.OverlapBoxNonAlloc(busCenter, probe.size * 0.5f, overlapBuf, world.rotation, ~0,
                                              QueryTriggerInteraction.Ignore);
            bool hardFrontal = false;
            for (int i = 0; i < n; i++)
            {
                var c = overlapBuf[i];
                if (c == null || !c.enabled || c == probe) continue;
                string nm = c.gameObject.name;
                bool blocking = BlockingProps.Contains(nm), breakable = !blocking && BreakableProps.Contains(nm);
                if (!blocking && !breakable) continue;
                Vector3 push;
                float depth;
                // Only colliders under the road world count.
                if (!c.transform.IsChildOf(world)) continue;
                if (!Physics.ComputePenetration(probe, busCenter, world.rotation,
                        c, c.transform.position, c.transform.rotation, out push, out depth)) continue;
                if (depth < 0.005f) continue;
                // The push vector is the direction that moves the bus out of the prop. In road
                // space, a mostly backward push (negative z) is a frontal hit and a mostly forward
                // one is a rear contact.
                Vector3 loc = world.InverseTransformDirection(push);
                bool frontal = Mathf.Abs(loc.z) > Mathf.Abs(loc.x) && loc.z < 0f;
                bool rear = Mathf.Abs(loc.z) > Mathf.Abs(loc.x) && loc.z > 0f;
                // A push toward negative x means the prop is on the right (+1).
                int sd = loc.x < 0 ? 1 : -1;   // engelin bulunduğu yan
                Vector3 lb = world.InverseTransformPoint(c.bounds.center);
                float ox = lb.x;
                int id = c.GetInstanceID();
                // A contact is fresh when the prop has no hold entry or its hold has expired.
                bool fresh = !propHitUntil.TryGetValue(id, out float until) || Time.time > until;
                if (breakable)
                {
                    if (fresh)
                    {
                        propHitUntil[id] = Time.time + 3f;
                        // Impact speed is the forward speed for a frontal hit; otherwise the
                        // larger of the lateral speed and 40% of the forward speed.
                        float closing = frontal ? sp : Mathf.Max(Mathf.Abs(latVel), sp * 0.4f);
                        float weight = BreakWeight(nm);
                        // Example: a frontal cone at speed 10 has weight 0.08, giving (3 +
                        // 4.5)·0.08 = 0.6 damage, and speed × Lerp(1, 0.7, 0.08) ≈ ×0.976.
                        Damage.Value += ((frontal ? 3f : 1.5f) + closing * (frontal ? 0.45f : 0.2f)) * weight;
                        sp *= Mathf.Lerp(1f, frontal ? 0.7f : 0.92f, weight);
                        latVel -= sd * (frontal ? 1.6f : 2.2f) * Mathf.Lerp(0.25f, 1f, weight);
                        BumpRpc(Mathf.Lerp(0.2f, frontal ? Mathf.Clamp(0.45f + sp * 0.03f, 0.45f, 0.85f) : 0.45f, weight));
                        // Tells clients to knock the prop down: kind 0 for Direk, 1 for the rest.
                        // The distance is sent as an absolute road distance so each client can
                        // place it.
                        PropHitRpc(nm == "Direk" ? 0 : 1, ox, lb.z + rv.SmoothDistance, (sbyte)(ox >= 0 ? 1 : -1));
                        PropMessage(nm, frontal);
                        TestLog.Log($"KIRILDI {nm} ön={frontal} ox={ox:F2} giriş={depth:F2}");
                    }
                }
                else if (frontal)
                {
                    // A blocking prop ahead stops the bus every frame it overlaps. UpdateDriving
                    // then keeps the distance still, and the bus is nudged toward the center at
                    // 2.6/s.
                    hardFrontal = true;
                    if (fresh)
                    {
                        propHitUntil[id] = Time.time + 1.2f;
                        Damage.Value += 5f + sp * 1.2f; BumpRpc(sp > 4f ? 1f : 0.6f);
                        PropMessage(nm, true); TestLog.Log($"ÖNDEN {nm} ox={ox:F2} giriş={depth:F2}");
                    }
                    sp = 0f;
                    latVel = (x >= 0 ? -1f : 1f) * 2.6f;
                }
                else
                {
                    // Contacts behind the bus are ignored. Side contacts push the bus out by the
                    // penetration depth plus a 0.02 margin.
                    if (rear) continue;
                    x += push.x * (depth + 0.02f);
                    float inward = latVel * sd;
                    // Motion into the prop is reflected at 40%, with a magnitude between 0.8 and
                    // 2.4.
                    if (inward > 0) latVel = -sd * Mathf.Clamp(inward * 0.4f, 0.8f, 2.4f);
                    if (fresh)
                    {
                        // Light grazes (inward 0.8 or less at speed 6 or less) cost nothing and
                        // start no hold.
                        if (inward > 0.8f || sp > 6f)
                        {
                            propHitUntil[id] = Time.time + 0.8f;
                            Damage.Value += 0.8f + Mathf.Max(0f, inward) * 1.4f + sp * 0.08f;
                            sp *= 0.9f;
                            BumpRpc(Mathf.Clamp(0.3f + inward * 0.2f, 0.3f, 0.8f));
                            PropMessage(nm, false); TestLog.Log($"YANDAN {nm} ox={ox:F2} giriş={depth:F2}");
                        }
                    }
                }
            }
            return hardFrontal;
        }

        /// <summary>Kırılabilen nesnelerin ağırlığı: küçük değer = hafif darbe, 1 = tam darbe.</summary>
        static float BreakWeight(string nm) => nm switch
        {
            "Koni" => 0.08f, "Saman" => 0.3f, "Kazik" or "Dikme" => 0.45f,
            "KutukGovde" => 0.8f, "Kulube" => 0.9f, _ => 1.0f   // Direk
        };

        /// <summary>
        /// Builds the toast for a prop hit, at most once per 4 s; "sürttü" for scrapes and "KAZA"
        /// for frontal hits.
        /// </summary>
        void PropMessage(string nm, bool frontal)
        {
            if (Time.time < propMsgAt) return;
            propMsgAt = Time.time + 4f;
            // Maps prop names to the word used in the message. Blocking names not listed fall to
            // the default.
            string what = nm switch
            {
                "Direk" => "direğe",
                "Govde" or "Cam" => "ağaca",
                "Kazik" or "Dikme" or "Cit" or "CitKose" => "çite",
                "Saman" => "saman balyasına",
                "KutukGovde" => "kütüğe",
                "Koni" => "konilere",
                "Kulube" => "telefon kulübesine",
                "DurakArka" => "durağa",
                "Kutu0" or "Kutu1" or "Kutu2" => "konteynere",
                "Kaya" => "kayaya",
                "TunelDuvar" or "TunelAgzi" or "KopruAyak" or "KapiAyagi" or "Ayak" => "beton ayağa",
                _ => "duvara"
            };
            MessageRpc(frontal ? $"KAZA! Otobüs {what} çarptı!" : $"Otobüs {what} sürttü!");
        }

        [Rpc(SendTo.ClientsAndHost)]
        public void PropHitRpc(int kind, float roadX, float absD, sbyte side)
        {
            // Clients forward the hit to RoadView, which shows it.
            if (RoadView.Instance != null) RoadView.Instance.PropHit(kind, roadX, absD, side);
        }

        /// <summary>
        /// Debug driver. Cruises at 11. Inside 90 before a stop until 14 past it, it moves to lane
        /// 3.5 and ramps its target down as dist·0.3 + 1 (20 away → 7). Within 3 of the stop it
        /// halts, dwells 5 s once slower than 0.4, then resumes at 11.
        /// </summary>
        void AutopilotTick()
        {
            float sp = Speed.Value, bx = BusX.Value, now = NowT;
            float tSpeed = 11f, tLane = autoLane;
            int ns = NextStop.Value;
            if (ns < StopCount)
            {
                // tLane already holds the value autoLane had before this frame's traffic scan, so
                // a lane change chosen below takes effect next frame.
                float dist = StopDistance(ns) - Distance.Value;
                if (dist < 90f && dist > -14f) { tLane = 3.5f; tSpeed = Mathf.Clamp(dist * 0.3f + 1f, 0f, 11f); }
                if (autoStoppedFor != ns && Mathf.Abs(dist) < 3f)
                {
                    tSpeed = 0f;
                    if (sp < 0.4f) { autoStoppedFor = ns; autoStopUntil = Time.time + 5f; }
                }
                if (autoStoppedFor == ns && Time.time < autoStopUntil) tSpeed = 0f;
                else if (autoStoppedFor == ns) tSpeed = 11f;
            }
            bool follow = false;
            // A slower same-direction car within 40 ahead and 2.6 sideways switches the preferred
            // lane between 0 and 3.4. With no such car between 10 behind and 60 ahead, the lane
            // returns to 0.
            foreach (var c in cars)
            {
                if (!c.on || (c.kind & 0xf) != CarSame) continue;
                float rel = CarD(in c, now) - Distance.Value;
                if (rel > -10f && rel < 60f) follow = true;
                if (rel > 0f && rel < 40f && Mathf.Abs(CarX(in c, now) - bx) < 2.6f)
                    autoLane = CarX(in c, now) > 1.6f ? 0f : 3.4f;
            }
            if (!follow) autoLane = 0f;
            // Throttle on below target − 0.5, brake above target + 0.6, coast in between.
            throttle = sp < tSpeed - 0.5f ? 1f : sp > tSpeed + 0.6f ? -1f : 0f;
            // Proportional steering toward the target lane: 1 unit off gives 0.6.
            steer = Mathf.Clamp((tLane - bx) * 0.6f, -1f, 1f);
            lastInputTime = Time.time;
            // Only changes over 0.02 are written to the replicated value.
            if (Mathf.Abs(SteerInput.Value - steer) > 0.02f) SteerInput.Value = steer;   // normalde istemci yönetiyor (bkz. DriveInputRpc)
        }

        /// <summary>
        /// Shared network server time, so server and clients evaluate car keyframes with the same
        /// clock; Time.time when no NetworkManager exists.
        /// </summary>
        float NowT => NetworkManager != null ? (float)NetworkManager.ServerTime.Time : Time.time;

        /// <summary>
        /// Distance changes linearly from the keyframe: d0 100, v -10 and 2 s later → 80.
        /// </summary>
        static float CarD(in Car c, float t) => c.d0 + c.v * (t - c.t0);
        /// <summary>
        /// Moves from x0 toward xT at xRate without passing it; times before t0 return x0.
        /// </summary>
        static float CarX(in Car c, float t) => Mathf.MoveTowards(c.x0, c.xT, c.xRate * Mathf.Max(0f, t - c.t0));

        /// <summary>Aracın o anki konumunu başlangıç alıp yeni hız/şerit parametreleriyle yeniden kurar ve istemcilere yollar.</summary>
        void Rebase(int i, float v, float xT, float xRate, bool hit = false)
        {
            // Folds the car's current position into a new keyframe so its path stays continuous
            // when speed or lane target change. The hit flag is then set or cleared.
            float now = NowT;
            var c = cars[i];
            c.d0 = CarD(in c, now); c.x0 = CarX(in c, now); c.t0 = now;
            c.v = v; c.xT = xT; c.xRate = xRate;
            if (hit) c.kind |= CarHitFlag; else c.kind = (byte)(c.kind & ~CarHitFlag);
            cars[i] = c;
            SendCar(i);
        }

        void SendCar(int i)
        {
            // Sends the full keyframe; clients rebuild motion from it instead of receiving
            // positions every frame.
            var c = cars[i];
            TrafficRpc(i, c.on, c.d0, c.t0, c.v, c.x0, c.xT, c.xRate, c.kind);
        }

        [Rpc(SendTo.ClientsAndHost)]
        public void TrafficRpc(int i, bool on, float d0, float t0, float v, float x0, float xT, float xRate, byte kind)
        {
            // Clients hand the keyframe to RoadView, which draws the car.
            if (RoadView.Instance != null) RoadView.Instance.SetTraffic(i, on, d0, t0, v, x0, xT, xRate, kind);
        }

        [Rpc(SendTo.ClientsAndHost)]
        public void CarHornRpc(int i)
        {
            if (RoadView.Instance != null) RoadView.Instance.TrafficHorn(i);
        }

        /// <summary>
        /// Only cars that were active send an off update. The next spawns are delayed 6–14 s
        /// (oncoming) and 4–10 s (same direction).
        /// </summary>
        void ServerTrafficClear()
        {
            for (int i = 0; i < cars.Length; i++) if (cars[i].on) { cars[i].on = false; SendCar(i); }
            nextOncoming = Time.time + UnityEngine.Random.Range(6f, 14f);
            nextSame = Time.time + UnityEngine.Random.Range(4f, 10f);
        }

        /// <summary>
        /// New traffic may appear only outside no-obstacle zones, more than 110 from every fork
        /// point of segments 1..6, and more than 150 before the gate.
        /// </summary>
        bool TrafficAllowedAt(float d)
        {
            if (Route.NoObstacles(Seed.Value, d)) return false;
            for (int s = 1; s <= 6; s++)
                if (Mathf.Abs(d - ForkD(s)) < 110f) return false;
            return d < Route.GateDistance - 150f;
        }

        /// <summary>
        /// First inactive slot, or -1 when all six are in use.
        /// </summary>
        int FreeCar()
        {
            for (int i = 0; i < cars.Length; i++) if (!cars[i].on) return i;
            return -1;
        }

        /// <summary>
        /// Spawns traffic, steers it around the bus and resolves collisions, possibly changing the
        /// bus's lateral position and speed. No new cars appear while an episode is active.
        /// </summary>
        void ServerTraffic(float dt, float busD, ref float x, ref float sp)
        {
            float now = NowT;
            var trafEp = EpisodeDirector.Instance;
            bool allowNew = !(trafEp != null && trafEp.Active) && TrafficAllowedAt(busD);
            if (allowNew && Time.time > nextOncoming)
            {
                // The timer is reset even when the spawn is refused, so a refused spawn waits for
                // the next interval.
                nextOncoming = Time.time + UnityEngine.Random.Range(8f, 20f);
                float spawnD = busD + 185f;
                int idx = FreeCar();
                bool plannedStop = false;
                // A spawn 185 ahead is skipped when an undecided fork lies between 20 behind the
                // bus and 60 past the spawn point.
                for (int q = 1; q <= 6; q++)
                    if (HasFork(q, Night.Value) && (RouteDone.Value & (1 << q)) == 0
                        && ForkD(q) > busD - 20f && ForkD(q) < spawnD + 60f) plannedStop = true;
                if (idx >= 0 && !plannedStop && TrafficAllowedAt(spawnD))
                {
                    float lane = OncomingLaneX + UnityEngine.Random.Range(-0.25f, 0.25f);
                    float v = -UnityEngine.Random.Range(8f, 13f);
                    // Velocity is negative for oncoming cars; 22% of them are ghost cars. cruise
                    // and laneX keep the car's original speed and lane for later.
                    cars[idx] = new Car { on = true, d0 = spawnD, t0 = now, v = v, x0 = lane, xT = lane, xRate = 0f,
                                          kind = UnityEngine.Random.value < 0.22f ? CarGhost : CarOncoming, cruise = v, laneX = lane };
                    SendCar(idx); TestLog.Log($"TRAFİK karşıdan hız={-v:F1}");
                }
            }

            if (allowNew && Time.time > nextSame)
            {
                nextSame = Time.time + UnityEngine.Random.Range(10f, 22f);
                float spawnD = busD + 175f;
                float lane = SameLanes[UnityEngine.Random.value < 0.6f ? 0 : 1];
                bool roomy = true;
                // A same-direction spawn needs its lane free: no forward-moving car within 1
                // sideways and 45 along the road of the spawn point.
                for (int i = 0; i < cars.Length; i++)
                    if (cars[i].on && cars[i].v >= 0 && Mathf.Abs(cars[i].laneX - lane) < 1f && Mathf.Abs(CarD(in cars[i], now) - spawnD) < 45f) roomy = false;
                int idx = FreeCar();
                if (idx >= 0 && roomy && TrafficAllowedAt(spawnD))
                {
                    float v = UnityEngine.Random.Range(5.5f, 9.5f);
                    cars[idx] = new Car { on = true, d0 = spawnD, t0 = now, v = v, x0 = lane, xT = lane, xRate = 0f, kind = CarSame, cruise = v, laneX = lane };
                    SendCar(idx); TestLog.Log($"TRAFİK aynı yön şerit={lane} hız={v:F1}");
                }
            }

            const float hw = 1.4f, busLen = 6.2f;
            for (int i = 0; i < cars.Length; i++)
            {
                if (!cars[i].on) continue;
                var c = cars[i]; float d = CarD(in c, now), cx = CarX(in c, now);
                float rel = d - busD;
                // Cars are retired when more than 95 behind or 240 ahead, more than 40 ahead while
                // spawning is off, or when oncoming cars pass distance 0.
                if (rel < -95f || rel > 240f || (!allowNew && rel > 40f) || (c.v < 0 && d < 0))
                    { cars[i].on = false; SendCar(i); continue; }

                bool oncoming = (c.kind & 0xf) != CarSame;

                if (oncoming)
                {
                    // An oncoming car gives way once, when it is within 55 ahead and the bus's
                    // left edge reaches its right edge plus 0.4. It keeps 60% of its speed but at
                    // least 4, e.g. -10 → -6 and -5 → -4, moves to -3.95 and honks.
                    if (!c.swerved && rel > 0 && rel < 55f && x - hw < cx + CarHalfW + 0.4f)
                    {
                        cars[i].swerved = true;
                        Rebase(i, Mathf.Min(-4f, c.v * 0.6f), -3.95f, 2.4f);
                        CarHornRpc(i);
                    }
                }
                else
                {
                    // Same-direction states: 0 cruising, 1 held behind the bus, 2 overtaking.
                    bool behind = rel < 0;
                    float gap = busD - busLen - (d + CarHalfL);
                    bool lap = Mathf.Abs(cx - x) < hw + CarHalfW + 0.3f;
                    if (c.state == 2)
                    {
                        // An overtaking car returns to its lane and cruise speed once it is clear
                        // ahead of the bus by both half-lengths plus 4 and its cooldown has
                        // passed.
                        if (rel > busLen + CarHalfL + 4f && Time.time > c.nextChange)
                        {
                            cars[i].state = 0; cars[i].nextChange = Time.time + 1f;
                            Rebase(i, c.cruise, c.laneX, 1.6f);
                        }
                    }
                    else if (behind && lap && gap < 12f)
                    {
                        if (c.state == 0) { cars[i].state = 1; cars[i].stuckSince = Time.time; }
                        // Within a gap of 3 the car matches the bus speed minus 0.6; otherwise it
                        // closes at bus speed + 0.5, capped by its cruise speed.
                        float want = gap < 3f ? Mathf.Max(0f, sp - 0.6f) : Mathf.Min(c.cruise, sp + 0.5f);
                        // Speed changes under 0.5, or within the 0.4 s cooldown, are not sent.
                        if (Mathf.Abs(want - c.v) > 0.5f && Time.time > c.nextChange)
                        {
                            cars[i].nextChange = Time.time + 0.4f;
                            Rebase(i, want, c.xT, c.xRate);
                        }
                        // Honks once after being held more than 2 s behind a bus slower than 1.
                        if (!c.honked && sp < 1f && Time.time - cars[i].stuckSince > 2f)
                        {
                            cars[i].honked = true; CarHornRpc(i);
                        }
                        // Lateral target that passes left of the bus: bus x − 1.4 − 0.95 − 0.5.
                        // For the bus at 0 this is -2.85, inside the -4.05 limit. After 3.5 s
                        // held, with the oncoming lane clear, the car overtakes at cruise + 2.
                        float ovLat = x - hw - CarHalfW - 0.5f;
                        if (Time.time - cars[i].stuckSince > 3.5f && ovLat > -4.05f
                            && OncomingClear(now, d, busD + busLen + 30f) && Time.time > c.nextChange)
                        {
                            cars[i].state = 2; cars[i].nextChange = Time.time + 2f;
                            Rebase(i, c.cruise + 2f, ovLat, 2.2f);
                        }
                    }
                    else if (c.state == 1)
                    {
                        // The car is no longer held: it goes back to cruising and, if slowed,
                        // restores its cruise speed.
                        cars[i].state = 0;
                        if (Mathf.Abs(c.v - c.cruise) > 0.3f) Rebase(i, c.cruise, c.xT, c.xRate);
                    }
                }

                // Re-read after the Rebase calls above so the overlap test uses the updated path.
                c = cars[i]; d = CarD(in c, now); cx = CarX(in c, now); rel = d - busD;
                // Overlap depths of the two boxes, sideways and along the road; either at or below
                // zero means no contact.
                float ovX = hw + CarHalfW - Mathf.Abs(cx - x);
                float ovZ = busLen + CarHalfL - Mathf.Abs(rel);
                if (ovX <= 0 || ovZ <= 0) continue;
                int sd = cx >= x ? 1 : -1;
                bool fresh = Time.time > c.hitCd;
                if (fresh) TestLog.Log($"ARABA ÇARPIŞMASI tür={c.kind & 0xf} rel={rel:F1} cx={cx:F2} ox={ovX:F2} oz={ovZ:F2}");
                // Every overlapping frame pushes the cooldown forward, so a lasting contact
                // charges damage and money only on its first frame.
                cars[i].hitCd = Time.time + 1.2f;

                // Mostly sideways contact counts as a scrape: ovX 0.5 against ovZ 3 passes because
                // 0.5 < 1.35.
                if (ovX < ovZ * 0.45f)                          // hafif yan sürtme
                {
                    x -= sd * (ovX * 0.6f + 0.02f);
                    latVel = -sd * 2.4f;
                    float nx = Mathf.Clamp(cx + sd * (ovX * 0.5f + 0.6f), -4.05f, 4.05f);
                    Rebase(i, fresh ? c.v * 0.85f : c.v, nx, 3f, hit: true);
                    if (fresh) { Damage.Value += 3f + sp * 0.2f; Money.Value -= 5; BumpRpc(0.6f);
                                 MessageRpc("Arabaya yandan sürttünüz! (-5₺)"); }
                }
                else if (rel > 0)                               // önündeki araca çarptın
                {
                    // Closing speed. For oncoming cars v is negative, so it adds to the bus speed.
                    float lx = sp - c.v;
                    float nx = Mathf.Clamp(cx + sd * 2.6f, -4.05f, 4.05f);
                    // The car is placed just ahead of the bus front before the Rebase, so it does
                    // not overlap again next frame.
                    Car cc = cars[i]; cc.d0 = busD + busLen + CarHalfL + 0.15f; cc.x0 = cx; cc.t0 = now; cars[i] = cc;
                    if (oncoming)
                    {
                        // Head-on: the car stops and slides 2.6 aside, and the bus keeps 20% of
                        // its speed. Damage is min(35, 8 + closing): at 10 against -10 that is 28.
                        Rebase(i, 0f, nx, 6f, hit: true);
                        sp *= 0.2f; latVel = -sd * 2.2f;
                        if (fresh) { Damage.Value += Mathf.Min(35f, 8f + lx * 1.0f); Money.Value -= 25; BumpRpc(1f);
                                     MessageRpc("KAFA KAFAYA ÇARPIŞTINIZ! (-25₺)"); }
                    }
                    else
                    {
                        // Rear-end: the car is shoved ahead by at least 2 and the bus speed moves
                        // 55% of the way toward the car's. Example: bus 12, car 6 → car 10.2, bus
                        // about 8.7, damage 10.4.
                        Rebase(i, c.v + Mathf.Max(2f, lx * 0.7f), Mathf.Clamp(cx + sd * 0.8f, -4.05f, 4.05f), 1.5f, hit: true);
                        // Raising cruise keeps the car from slowing back into the bus.
                        cars[i].cruise = Mathf.Max(c.cruise, c.v + 2f);
                        sp = Mathf.Lerp(sp, Mathf.Max(0f, c.v), 0.55f);
                        latVel += -sd * 1.2f;
                        if (fresh) { Damage.Value += Mathf.Min(25f, 5f + Mathf.Max(0f, lx) * 0.9f); Money.Value -= 10; BumpRpc(lx > 6f ? 1f : 0.7f);
                                     MessageRpc("KAZA! Öndeki arabaya arkadan çarptınız (-10₺)"); }
                    }
                }
                else                                            // arkadaki araç sana çarptı
                {
                    // A car that hit from behind is placed just behind the bus and set to the bus
                    // speed minus 1, so it stops pressing forward.
                    Car cc = cars[i]; cc.d0 = busD - busLen - CarHalfL - 0.2f; cc.x0 = cx; cc.t0 = now; cars[i] = cc;
                    Rebase(i, Mathf.Max(0f, sp - 1f), cx, 0f, hit: true);
                    if (fresh) { Damage.Value += 3f; BumpRpc(0.7f); MessageRpc("Arkadan bir araba çarptı!"); }
                }
            }
        }

        /// <summary>
        /// False when any oncoming car lies between 10 before from and 60 past to; same-direction
        /// cars are ignored.
        /// </summary>
        bool OncomingClear(float t, float from, float to)
        {
            for (int j = 0; j < cars.Length; j++)
            {
                if (!cars[j].on || (cars[j].kind & 0xf) == CarSame) continue;
                float o = CarD(in cars[j], t);
                if (o > from - 10f && o < to + 60f) return false;
            }
            return true;
        }

        /// <summary>
        /// Clears any pending request; the first new roll comes 20 s later.
        /// </summary>
        void ResetRequests()
        {
            reqPassenger = null;
            reqSegDone = -1;
            reqNextCheck = Time.time + 20f;
            friendStop = -1; friendAt = 0f;
        }

        /// <summary>
        /// A pending request is resolved when the door opens while the bus is crawling below 0.6
        /// away from a stop. Otherwise it lapses after 26 s.
        /// </summary>
        void UpdateRequests(float dt)
        {
            int ns = NextStop.Value;
            if (reqPassenger != null)
            {
                // The request is dropped if the asker despawned or left its seat.
                if (!reqPassenger.IsSpawned || reqPassenger.CurrentState != PassengerState.Seated) reqPassenger = null;
                else if (DoorOpen.Value && Speed.Value < 0.6f && !AtStop.Value)
                {
                    // The field is cleared first, so a request resolves once even if the calls
                    // below spawn or remove passengers.
                    var p = reqPassenger; reqPassenger = null;
                    if (reqTrap) ServerRequestTrap(p);
                    else
                    {
                        p.ServerStartLeaving();
                        Money.Value += RequestTip;
                        MessageRpc($"{p.DisplayName}: \"Allah razı olsun şoför bey.\" (Bahşiş +{RequestTip}₺)");
                        TestLog.Log("ISTEK indi");
                    }
                }
                else if (Time.time > reqUntil)
                {
                    MessageRpc(reqTrap ? $"{reqPassenger.DisplayName} sessizce yerine oturdu. Gülümsüyor."
                                       : $"{reqPassenger.DisplayName} iç çekti: \"Neyse, durakta inerim.\"");
                    reqPassenger = null;
                }
            }
            else if (Time.time > reqNextCheck && ns >= 1 && ns < 7 && reqSegDone != ns && Speed.Value > 4f)
            {
                // New requests come only in segments 1..6, at most one per segment, above speed 4,
                // outside episodes and off dark stretches. Rolls happen every 6 s.
                var rqEp = EpisodeDirector.Instance;
                if ((rqEp == null || !rqEp.Active) && !DarkAt(Distance.Value))
                {
                    reqNextCheck = Time.time + 6f;
                    float pd = StopDistance(ns) - Distance.Value;
                    // 18% per roll, only while the next stop is between 120 and 380 ahead.
                    if (pd > 120f && pd < ForkAt && rng.NextDouble() < 0.18)
                        ServerStartRequest(ns);
                }
            }

            if (friendStop >= 0)
            {
                // The awaited friend is cancelled as soon as the bus leaves the stop or the stop
                // index changes.
                if (NextStop.Value != friendStop || !AtStop.Value) { friendStop = -1; return; }
                if (Time.time > friendAt) { int st = friendStop; friendStop = -1; ServerSpawnFriend(st); }
            }
        }

        void ServerStartRequest(int ns)
        {
            // Marked before a passenger is chosen, so a segment with no eligible asker gets no
            // second try.
            reqSegDone = ns;   // bu segmentte bir daha sorma
            Passenger legit = null, mimic = null;
            foreach (var p in Passenger.All)
            {
                if (p == null || !p.IsSpawned || p.CurrentState != PassengerState.Seated) continue;
                // Picks the first seated mimic and the first seated regular passenger bound for
                // this stop.
                if (p.IsMimic) { if (mimic == null) mimic = p; }
                else if (p.Dest == ns && legit == null) legit = p;
            }
            // The request is a trap when a mimic exists and either no regular passenger qualifies
            // or a 30% roll hits.
            bool trap = mimic != null && (legit == null || rng.NextDouble() < 0.30);
            var asker = trap ? mimic : legit;
            if (asker == null) return;
            reqPassenger = asker; reqTrap = trap; reqUntil = Time.time + 26f;
            string[] normAsks = { "\"Şoför bey, şurada inebilir miyim? Evim hemen şu ara sokakta.\"",
                                  "\"Kusura bakmayın, burada bırakır mısınız? Durağa kadar yürüyemem.\"",
                                  "\"Şurada bir durun n'olur, annem bekliyor.\"" };
            string[] trapAsks = { "\"Burada ineceğim. Kapıyı aç. Burada. Burada.\"",
                                  "\"Şoför bey... dışarıda biri beni bekliyor. Kapıyı açar mısınız? Sadece bir saniye.\"",
                                  "\"Durun. Burası benim durağım. Hep buydu. Kapıyı aç.\"" };
            var lines = trap ? trapAsks : normAsks;
            MessageRpc($"{asker.DisplayName}: {lines[rng.Next(lines.Length)]} (Dur ve kapıyı aç)");
            TestLog.Log($"ISTEK tuzak={trap}");
        }

        /// <summary>
        /// A hostile passenger enters at the door, the lights flicker, a screech plays and the
        /// asker stays seated.
        /// </summary>
        void ServerRequestTrap(Passenger asker)
        {
            var prefab = GameBootstrap.Instance != null ? GameBootstrap.Instance.passengerPrefab : null;
            if (prefab != null)
            {
                var h = Instantiate(prefab, BusBuilder.DoorInside, Quaternion.Euler(0, -90, 0));
                h.GetComponent<Passenger>().ServerSetupHunter((int)(Trait.Uninvited | Trait.GlowEyes), rng.Next(1, 1000000));
                h.GetComponent<NetworkObject>().Spawn(true);
            }
            var epCtrl = EpisodeDirector.Instance;
            if (epCtrl != null && epCtrl.IsSpawned) { epCtrl.FlickerRpc(1.2f);
                epCtrl.SoundRpc("monster_screech", BusBuilder.DoorInside + Vector3.up * 1.5f, 1f, 0.8f, 25f); }
            MessageRpc($"{asker.DisplayName} inmedi. Kapıdan karanlık bir şey içeri girdi... O yolcu değildi.");
            TestLog.Log("ISTEK tuzak tetiklendi");
        }

        void MaybeAskWaitFriend(int ns)
        {
            // Only stops 1..6, and only once per stop; the stop is marked before the 22% roll, so
            // a failed roll is final.
            if (friendStop >= 0 || ns < 1 || ns >= 7) return;
            if (friendAskedFor == ns) return;                 // bu durakta tekrar sorma
            friendAskedFor = ns;
            if (rng.NextDouble() > 0.22) return;
            friendStop = ns; friendAt = Time.time + 7f;
            MessageRpc("Son binen yolcu: \"Bekleyin! Arkadaşım da geliyor, koşuyor!\" (Kapıyı kapatmadan bekle)");
            TestLog.Log("ISTEK arkadas bekle");
        }

        /// <summary>
        /// Spawns the awaited friend into the waiting queue; 40% of friends are anomalies.
        /// </summary>
        void ServerSpawnFriend(int stop)
        {
            var prefab = GameBootstrap.Instance != null ? GameBootstrap.Instance.passengerPrefab : null;
            if (prefab == null) return;
            bool mimic = rng.NextDouble() < 0.4;
            if (mimic) mimicsSpawned++;
            int traits = Traits.Roll(rng, stop, mimic, true, Night.Value, leftLooks.Count > 0);
            // If the first roll gives Returned or Twin, the traits are rolled again with both
            // boolean arguments false.
            if (Traits.Has(traits, Trait.Returned) || Traits.Has(traits, Trait.Twin))
                traits = Traits.Roll(rng, stop, mimic, false, Night.Value, false);
            // Anomalies travel to the last stop (7); regular passengers to a random later stop.
            int actual = mimic ? 7 : rng.Next(stop + 1, StopCount);
            // The friend joins the end of the queue slot order, and the count grows by one.
            int wIdx = Mathf.Max(0, WaitingCount.Value); WaitingCount.Value = wIdx + 1;
            var obj = Instantiate(prefab, new Vector3(0, -0.7f, 80), Quaternion.Euler(0, -90, 0));
            obj.GetComponent<Passenger>().ServerSetupWaiting(stop, wIdx, actual, traits, rng.Next(1, 1000000));
            obj.GetComponent<NetworkObject>().Spawn(true);
            MessageRpc("Arkadaşı nefes nefese geldi. Kontrol etmeyi unutma.");
            TestLog.Log($"ISTEK arkadas geldi anomali={mimic}");
        }

        /// <summary>
        /// Players counted at round start, clamped to 1..4; 1 outside a session.
        /// </summary>
        public static int Crew => Instance != null && Instance.IsSpawned
            ? Mathf.Clamp(Instance.CrewSize.Value, 1, 4) : 1;
        /// <summary>
        /// Crew factor 0.6, 0.8, 0.92 or 1 for 1–4 players, times the difficulty factor. Event
        /// intervals are divided by it, so smaller crews wait longer: with 0.6 a 90-second roll
        /// becomes 150 s.
        /// </summary>
        public static float Ease => (Crew <= 1 ? 0.6f : Crew == 2 ? 0.8f : Crew == 3 ? 0.92f : 1f)
                                    * Difficulty.EaseMul(DiffNow);
        public static bool Solo => Crew <= 1;

        /// <summary>
        /// Stop 3, for example, lies at 300 + 3·700 = 2400.
        /// </summary>
        public static float StopDistance(int i) => FirstStop + i * StopGap;

        /// <summary>
        /// Size of the current stop's queue; slots are handed out from it.
        /// </summary>
        public readonly NetworkVariable<int> WaitingCount = new NetworkVariable<int>(0);

        public readonly NetworkVariable<int> FaresCollected = new NetworkVariable<int>(0);
        public readonly NetworkVariable<int> MimicsCaught = new NetworkVariable<int>(0);
        public readonly NetworkVariable<int> MimicsEscaped = new NetworkVariable<int>(0);
        public readonly NetworkVariable<int> InnocentsThrown = new NetworkVariable<int>(0);
        public readonly NetworkVariable<int> Deaths = new NetworkVariable<int>(0);
        public readonly NetworkVariable<bool> DoorOpen = new NetworkVariable<bool>(false);
        public readonly NetworkVariable<bool> LightsOn = new NetworkVariable<bool>(true);
        public readonly NetworkVariable<bool> EngineBroken = new NetworkVariable<bool>(false);
        public readonly NetworkVariable<bool> AtStop = new NetworkVariable<bool>(false);
        /// <summary>
        /// ulong.MaxValue means the driver seat is empty.
        /// </summary>
        public readonly NetworkVariable<ulong> DriverClientId = new NetworkVariable<ulong>(ulong.MaxValue);
        /// <summary>
        /// Set by EndRound and cut to 60 characters.
        /// </summary>
        public readonly NetworkVariable<FixedString128Bytes> EndReason = new NetworkVariable<FixedString128Bytes>(default);

        /// <summary>
        /// Bit i set when seat i is taken; refreshed each frame by UpdateSeatMask.
        /// </summary>
        public readonly NetworkVariable<int> SeatsTaken = new NetworkVariable<int>(0);

        /// <summary>
        /// Ending id passed to EndRound.
        /// </summary>
        public readonly NetworkVariable<int> Ending = new NetworkVariable<int>(0);

        public readonly NetworkVariable<bool> NoteTaken = new NetworkVariable<bool>(false);

        public readonly NetworkVariable<int> Boarded = new NetworkVariable<int>(0);

        /// <summary>
        /// Bitmask indexed by Upgrade, copied from the shop at spawn and at round start.
        /// </summary>
        public readonly NetworkVariable<int> Upgrades = new NetworkVariable<int>(0);
        public readonly NetworkVariable<bool> NazarBroken = new NetworkVariable<bool>(false);

        public readonly NetworkVariable<bool> HighBeam = new NetworkVariable<bool>(false);

        // === Vardiya sonu raporu ===
        public readonly NetworkVariable<FixedString512Bytes> Report = new NetworkVariable<FixedString512Bytes>(default);

        /// <summary>
        /// Player count fixed when the round starts; Crew and Ease derive from it.
        /// </summary>
        public readonly NetworkVariable<int> CrewSize = new NetworkVariable<int>(1);

        /// <summary>
        /// Builds the seed's scripted obstacles. It steps from 70 by 28–73 until 30 before the last
        /// stop (5170), skipping points within 45 of a stop or in no-obstacle zones. Half of the
        /// points become debris (type 1, half width 0.6) at lateral 0 or 3.
        /// </summary>
        public static List<Obstacle> Generate(int seed)
        {
            var rng = new System.Random(seed);
            var list = new List<Obstacle>();
            var xs = new float[] { 0f, 3f };
            float routeEnd = StopDistance(7) - 30f;
            float d = 70f;
            while (d < routeEnd)
            {
                d += 28f + (float)rng.NextDouble() * 45f;
                bool nearStop = false;
                for (int i = 0; i < StopCount; i++) if (Mathf.Abs(d - StopDistance(i)) < 45f) nearStop = true;
                if (nearStop || Route.NoObstacles(seed, d)) continue;
                // Both rolls are taken before the 50% check, so the random sequence is the same
                // whether or not an obstacle is added.
                int r = rng.Next(0, 10);
                float x = xs[rng.Next(0, xs.Length)];
                if (r >= 5) list.Add(new Obstacle { d = d, x = x, type = 1, halfWidth = 0.6f });
            }

            // A tunnel segment adds four abandoned cars (type 0) at fixed offsets past its start,
            // alternating between +2.6 and -2.6.
            if (Route.Has(seed, EpisodeType.Tunnel, out float tUS))
            {
                var offsets = new float[] { 110f, 215f, 300f, 390f };
                for (int k = 0; k < offsets.Length; k++)
                    list.Add(new Obstacle { d = tUS + 150f + offsets[k], x = k % 2 == 0 ? 2.6f : -2.6f, type = 0, halfWidth = 1.0f });
            }
            // Sorting is required by the forward cursor sweep in UpdateDriving.
            list.Sort((a, b) => a.d.CompareTo(b.d));
            return list;
        }

        public bool HasUpgrade(Upgrade u)
        {
            // Tests the bit numbered by the upgrade's enum value.
            return (Upgrades.Value & (1 << (int)u)) != 0;
        }

        public GamePhase CurrentPhase => (GamePhase)Phase.Value;

        /// <summary>
        /// Server-only. Allocates a client's counter array on first use.
        /// </summary>
        public void ServerStat(ulong clientId, Stat s, int amount = 1)
        {
            if (!IsServer) return;
            if (!stats.TryGetValue(clientId, out var st)) { st = new int[StatCount]; stats[clientId] = st; }
            st[(int)s] += amount;
        }

        /// <summary>
        /// Packs up to four players as name|role|ten stats, joined by ';'. Separators are stripped
        /// from names, which are cut to 10 characters. Drive seconds come from driveTime, each
        /// value is clamped to 0..99999 and the whole string is cut to 240 characters.
        /// </summary>
        void BuildReport()
        {
            var sb = new System.Text.StringBuilder();
            int n = 0;
            foreach (var p in PlayerController.All)
            {
                if (p == null || !p.IsSpawned || n >= 4) continue;
                ulong id = p.OwnerClientId;
                if (!stats.TryGetValue(id, out var st)) st = new int[StatCount];
                driveTime.TryGetValue(id, out float dt);
                string nm = p.DisplayName.Replace("|", " ").Replace(";", " ");
                if (nm.Length > 10) nm = nm.Substring(0, 10);
                if (sb.Length > 0) sb.Append(';');
                sb.Append(nm).Append('|').Append(Mathf.Clamp(p.Role.Value, 0, 3));
                for (int i = 0; i < StatCount; i++)
                {
                    int v = i == (int)Stat.DriveSec ? Mathf.RoundToInt(dt) : st[i];
                    sb.Append('|').Append(Mathf.Clamp(v, 0, 99999));
                }
                n++;
            }
            var str = sb.ToString();
            if (str.Length > 240) str = str.Substring(0, 240);
            Report.Value = str;
        }

        void Awake()
        {
            // Assigned before spawn so static helpers can find the component early; they still
            // check IsSpawned.
            Instance = this;
        }

        /// <summary>
        /// The server subscribes to disconnects and seeds the run; clients only register the
        /// instance.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            Instance = this;
            if (IsServer)
            {
                NetworkManager.OnClientDisconnectCallback += OnClientLeft;
                Seed.Value = UnityEngine.Random.Range(1, int.MaxValue);
                if (GameBootstrap.Instance != null)
                {
                    Map.Value = GameBootstrap.Instance.MapChoice;
                    Night.Value = GameBootstrap.Instance.NightChoice;
                }
                Upgrades.Value = Shop.ActiveUpgradeMask;
            }
        }

        public override void OnNetworkDespawn()
        {
            // Removes the handler added on spawn.
            if (IsServer && NetworkManager != null) NetworkManager.OnClientDisconnectCallback -= OnClientLeft;
        }

        void OnClientLeft(ulong clientId)
        {
            // Frees the driver seat if the leaving client held it.
            if (DriverClientId.Value == clientId) DriverClientId.Value = ulong.MaxValue;
            ServerDropItems(clientId);
        }

        /// <summary>
        /// Order matters here. The seed, including the daily override, is fixed before rng is
        /// rebuilt and obstacles are generated. The crew is counted before Ease times the first
        /// events, and weather is rolled only after rng is reseeded.
        /// </summary>
        public void ServerStartRound()
        {
            if (!IsServer) return;

            // Iterates over a copy so the passenger collection can change while each one is
            // despawned.
            foreach (var npc in new List<Passenger>(Passenger.All))
                if (npc != null && npc.IsSpawned) npc.NetworkObject.Despawn(true);

            Seed.Value = UnityEngine.Random.Range(1, int.MaxValue);
            ResetRoute();
            if (GameBootstrap.Instance != null)
            {
                Map.Value = GameBootstrap.Instance.MapChoice;
                Night.Value = GameBootstrap.Instance.NightChoice;
                Diff.Value = GameBootstrap.Instance.DiffChoice;
            }
            DailyDay.Value = 0;
            if (GameBootstrap.Instance != null && GameBootstrap.Instance.DailyRun)
            {
                int dd = Difficulty.Today;
                DailyDay.Value = dd;
                Seed.Value = Difficulty.DailySeed(dd);
                // The uint cast keeps the index non-negative for any day value, e.g. day 12 → map
                // 2 of 5.
                Map.Value = (int)((uint)dd % (uint)MapNames.Length);
                Night.Value = 0;
                Diff.Value = Difficulty.Normal;
            }

            rng = new System.Random(Seed.Value);
            int c = 0;
            foreach (var p in PlayerController.All)
                if (p != null && p.IsSpawned) c++;
            CrewSize.Value = Mathf.Clamp(c, 1, 4);
            obstacles = Generate(Seed.Value);
            obstacleCursor = 0;

            RollWeather(false, false);
            ResetRequests();
            friendAskedFor = -1;
            wanderSeed = UnityEngine.Random.Range(0f, 100f);
            ResetDrivingPhysics();

            Speed.Value = 0f;
            Distance.Value = 0f;
            BusX.Value = 0f;
            SteerInput.Value = 0f;
            EngineHeat.Value = 20f;
            EngineBroken.Value = false;
            Damage.Value = 0f;
            Money.Value = 0;
            NextStop.Value = 0;
            WaitingCount.Value = 0;
            FaresCollected.Value = 0;
            MimicsCaught.Value = 0;
            MimicsEscaped.Value = 0;
            InnocentsThrown.Value = 0;
            Deaths.Value = 0;
            DoorOpen.Value = false;
            LightsOn.Value = true;
            AtStop.Value = false;
            EndReason.Value = default;
            Ending.Value = 0;
            NoteTaken.Value = false;
            Boarded.Value = 0;
            NazarBroken.Value = false;
            HighBeam.Value = false;
            Report.Value = default;
            Upgrades.Value = Shop.ActiveUpgradeMask;
            stats.Clear(); driveTime.Clear(); mechanicReady.Clear();
            LightsLockUntil = 0f; HornScareUntil = 0f; hornCooldownUntil = 0f;
            lastDamage = 0f;
            uninvitedDone = ghostDone = ghostKnocked = false;
            uninvitedCheckAt = 0f;
            mimicsSpawned = 0;
            stopActionTimer = 0f;
            queueSpawnedFor = -1;
            FinalStopDone = false;
            soloRevives = 0;
            leftLooks.Clear();
            soloReviveAt = 0f;
            diffDamageSeen = 0f;

            // Every player is respawned fresh for the new round.
            foreach (var p in PlayerController.All)
                if (p != null && p.IsSpawned) p.ServerRespawn(true);

            // The episode and horror directors reset after the bus state, so they see the new seed
            // and values.
            if (EpisodeDirector.Instance != null) EpisodeDirector.Instance.ServerReset();
            if (HorrorDirector.Instance != null) HorrorDirector.Instance.ServerReset();

            // First engine trouble and blackout; a smaller Ease pushes them later.
            nextBreakdown = Time.time + UnityEngine.Random.Range(70f, 110f) / Ease;
            nextBlackout = Time.time + UnityEngine.Random.Range(60f, 100f) / Ease;
            Phase.Value = (int)GamePhase.Driving;
            MessageRpc(Night.Value > 0
                ? $"{Campaign.Name(Night.Value)} başladı. Kota: {Quota}₺. İlk durak {Mathf.RoundToInt(StopDistance(0))} m ileride."
                : $"{(DailyDay.Value != 0 ? "GÜNLÜK SEFER" : "Sefer")} başladı! İlk durak {Mathf.RoundToInt(StopDistance(0))} m ileride.");
            if (Diff.Value != Difficulty.Normal) MessageRpc("Zorluk: " + Difficulty.Names[Diff.Value]);
        }

        public void ServerEndRound(string reason, int ending = 0) { EndRound(reason, ending); }

        /// <summary>
        /// Runs only during Driving, so the first ending wins and later calls are ignored.
        /// </summary>
        void EndRound(string reason, int ending = 0)
        {
            if (CurrentPhase != GamePhase.Driving) return;
            // Guarded so a failure while building the report still lets the round end.
            try { BuildReport(); } catch (Exception e) { Debug.LogException(e); }
            Ending.Value = ending;
            // The daily score is computed before the phase change and the traffic clear.
            if (DailyDay.Value != 0) DailyResultRpc(DailyDay.Value, DailyScore);
            HighBeam.Value = false;
            ServerTrafficClear();
            if (reason.Length > 60) reason = reason.Substring(0, 60);
            Phase.Value = (int)GamePhase.Finished;
            EndReason.Value = reason;
            DoorOpen.Value = false;
            AtStop.Value = false;
            MessageRpc(reason);
        }

        /// <summary>
        /// Server only. Outside Driving, the bus coasts to a stop at 8/s and steering is zeroed.
        /// </summary>
        void Update()
        {
            if (!IsSpawned || !IsServer) return;
            float dt = Time.deltaTime;

            if (CurrentPhase != GamePhase.Driving)
            {
                if (Speed.Value > 0f) Speed.Value = Mathf.MoveTowards(Speed.Value, 0f, 8f * dt);
                if (SteerInput.Value != 0f) SteerInput.Value = 0f;
                return;
            }

            bool hasDriver = DriverClientId.Value != ulong.MaxValue;
            // Input arrives by unreliable RPC. Without a driver, or after 0.6 s without input,
            // throttle and steer drop to zero.
            if (!hasDriver || Time.time - lastInputTime > 0.6f)
            {
                throttle = 0f; steer = 0f;
                if (SteerInput.Value != 0f) SteerInput.Value = 0f;
            }
            // The autopilot counts as a driver for coasting and drive-time purposes.
            if (DebugAutopilot) { AutopilotTick(); hasDriver = true; }

            // Armor runs both before and after the updates: the first call catches damage added
            // outside this loop since last frame, the second this frame's.
            ApplyArmor();
            if (hasDriver && Speed.Value > 1f)
            {
                driveTime.TryGetValue(DriverClientId.Value, out float dtt);
                driveTime[DriverClientId.Value] = dtt + dt;
            }
            UpdateSeatMask();
            UpdateDriving(dt, hasDriver);
            UpdateForks();
            UpdateRandomEvents();
            UpdateStops(dt);
            UpdateRequests(dt);
            UpdateNightRules();
            ApplyArmor();
            ApplyDiffDamage();
            // Reaching 100 damage ends the round with the wreck ending.
            if (Damage.Value >= 100f) EndRound("Otobüs hurdaya döndü!", Endings.Wreck);
            CheckAllDead();
        }

        void ApplyArmor()
        {
            // With Armor, each rise is cut by a quarter: last 40, now 48 → 46.
            if (Damage.Value > lastDamage + 0.001f && HasUpgrade(Upgrade.Armor))
                Damage.Value = lastDamage + (Damage.Value - lastDamage) * 0.75f;
            lastDamage = Damage.Value;
        }

        /// <summary>
        /// Speed is capped at 15, at 4 with a broken engine and at 2.5 with the door open, and by
        /// the episode's cap when one is set. Power loss, a flat tire or a cap of 0 force a stop.
        /// </summary>
        void UpdateDriving(float dt, bool hasDriver)
        {
            float sp = Speed.Value;
            float cap = EngineBroken.Value ? 4f : MaxSpeed;
            if (DoorOpen.Value) cap = Mathf.Min(cap, 2.5f);               // kapı açıkken yavaş

            var epc = EpisodeDirector.Instance;
            bool powerOut = epc != null && epc.IsSpawned && epc.PowerOut.Value;
            bool tireFlat = epc != null && epc.IsSpawned && epc.TireFlat.Value;
            float extCap = epc != null && epc.IsSpawned ? epc.SpeedCap.Value : -1f;
            if (extCap >= 0f) cap = Mathf.Min(cap, extCap);
            bool mustStop = powerOut || tireFlat || extCap == 0f;
            if (mustStop) cap = 0f;

            // Acceleration table: full throttle 3.2. Full brake -8, or -5.2 in rain. Coasting -0.5
            // with a driver and -0.25 without. A flat tire pulls -4.5 unless braking harder.
            float accel;
            if (tireFlat)
                accel = throttle < -0.05f ? throttle * 9f - 3f : -4.5f;
            else if (mustStop)
                accel = throttle < -0.05f ? throttle * 8f : -2f;
            else if (throttle > 0.05f)
                accel = throttle * 3.2f;
            else if (throttle < -0.05f)
                accel = throttle * (Raining ? 5.2f : 8f);
            else accel = hasDriver ? -0.5f : -0.25f;

            sp += accel * dt;
            // Speed above the cap is eased down at 7/s instead of being cut at once.
            if (sp > cap)
                sp = Mathf.MoveTowards(sp, cap, 7f * dt);
            sp = Mathf.Max(0f, sp);
            float newX = ServerLateral(dt, ref sp, tireFlat);
            bool hardFrontal = ServerPropCollisions(ref newX, ref sp);

            // Heat rises by throttle·(0.4 + speed/15) per second, ×0.7 with the radiator, and
            // cools by 1.5/s otherwise. At full throttle and speed 15 it gains 1.4/s, reaching 100
            // from 20 in about 57 s.
            if (!EngineBroken.Value && !mustStop && !powerOut)
            {
                float h = EngineHeat.Value;
                h += (throttle > 0.05f
                        ? throttle * (0.4f + sp / MaxSpeed) * (HasUpgrade(Upgrade.Radiator) ? 0.7f : 1f)
                        : -1.5f) * dt;
                h = Mathf.Clamp(h, 0f, 100f);
                if (h >= 100f) { EngineBroken.Value = true; MessageRpc("MOTOR ARIZALANDI! Arkadan duman ve yanık kokusu geliyor..."); }
                EngineHeat.Value = h;
            }

            const float busLen = 6.2f, hw = 1.4f;
            // The bus front is taken as Distance plus 6.2. A hard frontal prop hit freezes the
            // distance for this frame.
            float front = Distance.Value + busLen;
            float newD = Distance.Value + (hardFrontal ? 0f : sp * dt);
            float newFront = newD + busLen;

            // Every obstacle whose point the front reaches this frame is tested once: it is hit
            // when it lies ahead of the old front and within half widths sideways. The cursor
            // passes it whether hit or not.
            while (obstacleCursor < obstacles.Count && obstacles[obstacleCursor].d <= newFront)
            {
                var o = obstacles[obstacleCursor];
                if (o.d > front - 0.01f && Mathf.Abs(o.x - newX) < (o.halfWidth + hw))
                    HitObstacle(obstacleCursor, o, ref sp, newX);
                obstacleCursor++;
            }

            // Traffic sees the new distance and may still shift the bus sideways or slow it before
            // BusX is published.
            ServerTraffic(dt, newD, ref newX, ref sp);
            BusX.Value = newX;

            // The barrier holds the bus; above speed 2, a bump costs 3 damage, at most once a
            // second.
            if (ServerBarrierD > 0f && newD > ServerBarrierD)
            {
                newD = ServerBarrierD;
                if (sp > 2f && Time.time > gateBumpTime) { gateBumpTime = Time.time + 1f;
                    Damage.Value += 3f; BumpRpc(Mathf.Clamp01(sp / 10f)); MessageRpc("Bariyere dayandınız! Geçit kapalı."); }
                sp = 0f;
            }
            // Unless the episode director reports the gate open, the bus is held 1.5 before the
            // gate, and a bump costs 4 damage.
            float gateBrakeTo = Route.GateDistance - busLen - 1.5f;
            if (!(epc != null && epc.IsSpawned && epc.GateOpen.Value) && newD > gateBrakeTo)
            {
                newD = gateBrakeTo;
                if (sp > 2f && Time.time > gateBumpTime)
                {
                    gateBumpTime = Time.time + 1f;
                    Damage.Value += 4f;
                    BumpRpc(Mathf.Clamp01(sp / 10f));
                    MessageRpc("Depo kapısına çarptınız! Kapı kilitli.");
                }
                sp = 0f;
            }

            Distance.Value = newD;
            Speed.Value = sp;
        }

        void HitObstacle(int index, Obstacle o, ref float sp, float busX)
        {
            // Clients mark the obstacle at this list index as hit; the index matches theirs
            // because both build the list from the same seed.
            ObstacleHitRpc(index);
            switch (o.type)
            {
                case 0:                                       // terk edilmiş araba
                    Damage.Value += 8f + sp * 0.6f; Money.Value -= 10;
                    EngineHeat.Value = Mathf.Min(100f, EngineHeat.Value + 10f);
                    // The bus is thrown away from the wreck at 3/s and keeps 60% of its speed; the
                    // engine gains 10 heat.
                    sp *= 0.6f; latVel = (o.x >= busX ? -1 : 1) * 3f;
                    BumpRpc(1f); MessageRpc("KAZA! Terk edilmiş arabaya çarptınız (-10₺)");
                    break;
                case 1:                                       // çöp
                    Damage.Value += 3f; BumpRpc(0.6f);
                    break;
                default:
                    Damage.Value += 1f; BumpRpc(0.25f);
                    break;
            }
        }

        /// <summary>
        /// During an episode both timers are pushed to at least 25 s ahead, so no random event
        /// lands right after it.
        /// </summary>
        void UpdateRandomEvents()
        {
            var epRnd = EpisodeDirector.Instance;
            if (epRnd != null && epRnd.Active)
            {
                nextBreakdown = Mathf.Max(nextBreakdown, Time.time + 25f);
                nextBlackout = Mathf.Max(nextBlackout, Time.time + 25f);
                return;
            }

            if (Time.time > nextBreakdown)
            {
                // Rescheduled even when the engine is already broken, in which case no heat is
                // added.
                nextBreakdown = Time.time + UnityEngine.Random.Range(70f, 120f) / Ease;
                if (!EngineBroken.Value)
                {
                    // Adds 45 heat, or 30 with the radiator, times 0.7 for a solo crew.
                    EngineHeat.Value = Mathf.Min(100f, EngineHeat.Value
                        + (HasUpgrade(Upgrade.Radiator) ? 30f : 45f) * (Solo ? 0.7f : 1f));
                    MessageRpc("Motordan garip sesler geliyor... (ısı arttı)");
                }
            }

            if (Time.time > nextBlackout)
            {
                nextBlackout = Time.time + UnityEngine.Random.Range(60f, 110f) / Ease;
                // A blackout is skipped while the lights are already out or locked.
                if (LightsOn.Value && Time.time > LightsLockUntil)
                {
                    LightsOn.Value = false;
                    MessageRpc("Bir şak sesi... ışıklar söndü. Ön tarafta sarı bir şalter parlıyor.");
                }
            }
        }

        // === İSTASYONLAR ===

        public void ServerDropItems(ulong clientId)
        {
            if (!IsServer) return;
        }

        [Rpc(SendTo.Server)]
        public void LeftBehindRpc(RpcParams rpcParams = default)
        {
            // Any client may report itself left behind; the run pays 20.
            var id = rpcParams.Receive.SenderClientId;
            ServerDropItems(id);
            Money.Value -= 20;
            MessageRpc(PlayerController.NameOf(id) + " karanlıkta geride kaldı... Bir şekilde otobüse geri döndü. (-20₺)");
        }

        /// <summary>
        /// Spawns each stop's queue once when the stop comes within 210, except the last stop (7).
        /// The bus counts as at a stop within 14 at a speed below 0.7.
        /// </summary>
        void UpdateStops(float dt)
        {
            int ns = NextStop.Value;
            if (ns >= StopCount) return;
            if (ns != queueSpawnedFor && ns < 7 && StopDistance(ns) - Distance.Value < 210f)
            {
                queueSpawnedFor = ns;
                SpawnQueue(ns);
            }

            bool final = ns == 7;
            float rel = StopDistance(ns) - Distance.Value;
            bool atStop = Mathf.Abs(rel) < StopZone && Speed.Value < 0.7f;
            if (AtStop.Value != atStop) AtStop.Value = atStop;

            // With the bus stopped and the door open, dead players rejoin each frame, and a
            // 1.1-second timer runs one boarding action per tick.
            if (atStop && DoorOpen.Value)
            {
                foreach (var p in PlayerController.All)
                    if (p != null && p.IsSpawned && p.IsDead)
                    {
                        p.ServerRespawn(false);
                        MessageRpc(p.DisplayName + " durakta otobüse bindi. Yüzü bembeyaz.");
                    }
                stopActionTimer -= dt;
                if (stopActionTimer <= 0f)
                {
                    stopActionTimer = 1.1f;
                    if (final) { FinalStopStep(); return; }
                    // Drops off one seated passenger for this stop per tick before anyone boards.
                    foreach (var p in new List<Passenger>(Passenger.All))
                        if (p.IsSpawned && p.Dest == ns && p.CurrentState == PassengerState.Seated)
                        { p.ServerStartLeaving(); return; }

                    bool busy = false;
                    Passenger nextW = null;
                    // The queue waits while someone is approaching or at the door, or while
                    // someone leaving, refused or fleeing is still inside the bus.
                    foreach (var p in Passenger.All)
                    {
                        if (p == null || !p.IsSpawned) continue;
                        var s = p.CurrentState;
                        if (s == PassengerState.Approaching || s == PassengerState.AtDoor) busy = true;
                        // The lowest slot waiting at this stop is called next.
                        if (s == PassengerState.Waiting && p.StopIndex.Value == ns
                            && (nextW == null || p.Slot.Value < nextW.Slot.Value)) nextW = p;
                        // otobüsün içinden çıkmakta olan varken sıradakini çağırma
                        if ((s == PassengerState.Leaving || s == PassengerState.Refused || s == PassengerState.Fleeing)
                            && BusBuilder.IsInside(p.transform.position)) busy = true;
                    }
                    // With nobody busy and nobody left waiting, a friend may be announced.
                    if (!busy && nextW != null) nextW.ServerCallToDoor();
                    else if (!busy) MaybeAskWaitFriend(ns);
                }
            }
            else stopActionTimer = 0.6f;

            // Durağı geçmek: bekleyenler geride kalır, inemeyenler söylenir
            if (rel < -StopZone)
            {
                // Driving past the last stop despawns every passenger, charging each remaining
                // anomaly as an escape, and sets NextStop past the end.
                if (final)
                {
                    if (!FinalStopDone)
                    {
                        foreach (var p in new List<Passenger>(Passenger.All))
                            if (p != null && p.IsSpawned)
                            { if (p.IsMimic) { Money.Value -= MimicEscapePenalty; MimicsEscaped.Value++; }
                              p.NetworkObject.Despawn(true); }
                        FinalStopDone = true;
                        MessageRpc("Son durağı geçtiniz! Yolcular karanlığa karıştı.");
                    }
                    NextStop.Value = StopCount;
                    return;
                }
                int left = 0;
                // Each regular passenger still outside in the queue costs 5; anomalies left
                // outside cost nothing.
                foreach (var p in new List<Passenger>(Passenger.All))
                    if (p != null && p.IsSpawned && p.IsOutsideQueue)
                    { if (!p.IsMimic) left++; p.ServerLeftBehind(); }
                if (left > 0) { Money.Value -= 5 * left; MessageRpc($"{left} yolcuyu durakta karanlıkta bıraktınız. (-{5 * left}₺)"); }

                // Seated passengers who missed this stop move to the next one at 5 each. Example:
                // 2 left behind and 1 carried → -10 and -5.
                int stuck = 0;
                foreach (var p in Passenger.All)
                    if (p.IsSpawned && p.Dest == ns && p.CurrentState == PassengerState.Seated)
                    { p.Dest = ns + 1; stuck++; }
                if (stuck > 0) { Money.Value -= 5 * stuck; MessageRpc($"{stuck} yolcu inemedi ve söyleniyor! (-{5 * stuck}₺)"); }

                NextStop.Value = ns + 1;
                WaitingCount.Value = 0;
            }
        }

        /// <summary>
        /// One final-stop step per tick: the first passenger not in the outside queue and not
        /// already exiting either escapes (anomaly, with penalty) or starts leaving.
        /// </summary>
        void FinalStopStep()
        {
            Passenger first = null;
            bool anyInside = false;
            foreach (var p in Passenger.All)
            {
                if (!p.IsSpawned) continue;
                var s = p.CurrentState;
                if (s == PassengerState.Leaving || s == PassengerState.Refused || s == PassengerState.Fleeing)
                { anyInside = true; continue; }
                if (p.IsOutsideQueue) continue;
                if (first == null) first = p;
            }

            if (first != null)
            {
                if (first.IsMimic)
                {
                    Money.Value -= MimicEscapePenalty; MimicsEscaped.Value++;
                    ScreamRpc(first.transform.position);
                    MessageRpc($"Bir TAKLİTÇİ son durağa ulaştı ve karanlığa karıştı! (-{MimicEscapePenalty}₺)");
                    first.NetworkObject.Despawn(true);
                }
                else first.ServerStartLeaving();
                return;
            }

            // Once nobody is left and nobody is still exiting, the stop is marked finished.
            if (!anyInside && !FinalStopDone)
            {
                FinalStopDone = true;
                MessageRpc("Bütün yolcular indi. Durak boş... ama depo kapısı kapalı.");
            }
        }

        // === Oturma maskesi ===

        void UpdateSeatMask()
        {
            // Seat indices 0..30 fit the int mask; others are left out. b counts passengers that
            // report themselves as boarded.
            int m = 0, b = 0;
            foreach (var p in Passenger.All)
                if (p != null && p.IsSpawned)
                {
                    if (p.SeatIndex >= 0 && p.SeatIndex < 31) m |= 1 << p.SeatIndex;
                    if (p.CountedIn) b++;
                }
            // Written only on change, so replicated values are not resent every frame.
            if (SeatsTaken.Value != m) SeatsTaken.Value = m;
            if (Boarded.Value != b) Boarded.Value = b;
        }

        // === Gece kuralları ===

        void UpdateNightRules()
        {
            int night = Night.Value;
            var ep = EpisodeDirector.Instance;
            bool epActive = ep != null && ep.Active;
            // Night 3: once the bus is 110 past stop 1 and faster than 5, outside episodes, a back
            // seat is searched for every 2 s until one is found.
            if (night == 3 && !uninvitedDone && NextStop.Value >= 2 && Distance.Value > StopDistance(1) + 110f
                && Speed.Value > 5f && !epActive && Time.time > uninvitedCheckAt)
            {
                uninvitedCheckAt = Time.time + 2f;
                int seat = ServerFindBackSeat();
                if (seat >= 0)
                {
                    uninvitedDone = true;
                    var prefab = GameBootstrap.Instance != null ? GameBootstrap.Instance.passengerPrefab : null;
                    if (prefab != null)
                    {
                        var obj = Instantiate(prefab, BusBuilder.SeatPosition(seat), Quaternion.identity);
                        var pass = obj.GetComponent<Passenger>();
                        int traits = (int)Trait.Uninvited | (rng.NextDouble() < 0.5 ? (int)Trait.Tired : 0);
                        // The uninvited passenger sits bound for the last stop, tired in half of
                        // the cases.
                        pass.ServerSetupSeated(seat, 7, traits, rng.Next(1, 1000000));
                        obj.GetComponent<NetworkObject>().Spawn(true);
                        if (ep != null && ep.IsSpawned) ep.FlickerRpc(0.6f);
                    }
                }
            }

            // Night 4 uses a phantom stop at 205. Opening the door within 26 of it lets the ghost
            // board. Halting there below 0.8 triggers a single knock, and driving 26 past it ends
            // the event.
            if (night == 4 && !ghostDone)
            {
                float rel = Distance.Value - 205f;
                bool near = Mathf.Abs(rel) < 26f;
                if (near && DoorOpen.Value)
                {
                    ghostDone = true;
                    ServerGhostBoards();
                    return;
                }
                if (near && !ghostKnocked && Speed.Value < 0.8f && ep != null && ep.IsSpawned)
                {
                    ghostKnocked = true;
                    ep.SoundRpc("knock", BusBuilder.DoorStep + new Vector3(0.3f, 1.2f, 0f), 1f, 0.8f, 18f);
                    MessageRpc("Durak 13'teki gölgeler kapıyı tıklatıyor... Açmayın.");
                    return;
                }
                if (rel > 26f) ghostDone = true;
            }
        }

        /// <summary>Arkadan başlayarak, yakınında oyuncu olmayan ilk boş koltuk.</summary>
        int ServerFindBackSeat()
        {
            // Seats held by passengers or players count as occupied. The scan runs from the last
            // seat down, and a living player within 2.2 of a seat also blocks it.
            var occupied = new bool[BusBuilder.SeatCount];
            foreach (var p in Passenger.All)
                if (p != null && p.IsSpawned && p.SeatIndex >= 0 && p.SeatIndex < occupied.Length) occupied[p.SeatIndex] = true;
            foreach (var p in PlayerController.All)
                if (p != null && p.IsSpawned && p.Seat.Value >= 0 && p.Seat.Value < occupied.Length) occupied[p.Seat.Value] = true;
            for (int s = occupied.Length - 1; s >= 0; s--)
            {
                if (occupied[s]) continue;
                var pos = BusBuilder.SeatPosition(s);
                bool taken = false;
                foreach (var p in PlayerController.All)
                    if (p != null && p.IsSpawned && !p.IsDead && Vector3.Distance(p.transform.position, pos) < 2.2f) taken = true;
                if (!taken) return s;
            }
            return -1;
        }

        /// <summary>
        /// The hostile passenger enters at the door. Lights go out and the lock is cleared, so
        /// random blackouts can follow.
        /// </summary>
        void ServerGhostBoards()
        {
            var prefab = GameBootstrap.Instance != null ? GameBootstrap.Instance.passengerPrefab : null;
            if (prefab != null)
            {
                var h = Instantiate(prefab, BusBuilder.DoorInside, Quaternion.Euler(0, -90, 0));
                h.GetComponent<Passenger>().ServerSetupHunter((int)(Trait.Uninvited | Trait.GlowEyes), rng.Next(1, 1000000));
                h.GetComponent<NetworkObject>().Spawn(true);
            }
            LightsOn.Value = false; LightsLockUntil = 0f;
            var epCtrl = EpisodeDirector.Instance;
            if (epCtrl != null && epCtrl.IsSpawned) { epCtrl.FlickerRpc(1.5f);
                epCtrl.SoundRpc("monster_screech", BusBuilder.DoorInside + Vector3.up * 1.5f, 1f, 0.8f, 25f); }
            MessageRpc("Kapıyı Durak 13'te açtınız... Biri bindi. Işıklar söndü.");
        }

        // === Not ===
        public Vector3 ServerNotePos(int night)
        {
            // A note on a stop board is placed from the stop's distance plus the board offset, 6.8
            // to the side of the road; other notes sit at a fixed spot in the bus.
            if (Campaign.NoteWhere(night) == Campaign.NoteSpot.StopBoard)
            {
                int st = Campaign.NoteStop(night);
                var b = Campaign.NoteBoardLocal;
                return EpisodeUtil.RoadToBusServer(StopDistance(st) + b.z, 6.8f + b.x, -0.7f);
            }
            return Campaign.NoteBusPos(night);
        }

        [Rpc(SendTo.Server)]
        public void TakeNoteRpc(RpcParams rpcParams = default)
        {
            var sender = rpcParams.Receive.SenderClientId;
            int night = Night.Value;
            // A note can be taken on nights 1–4 only, once per round, while driving, by a living
            // player within 3.4 horizontally.
            if (night < 1 || night > 4 || NoteTaken.Value || CurrentPhase != GamePhase.Driving) return;
            var p = PlayerController.Of(sender);
            if (p == null || p.IsDead) return;
            var d = p.transform.position - ServerNotePos(night); d.y = 0f;
            if (d.magnitude > 3.4f) return;
            NoteTaken.Value = true;
            ServerStat(sender, Stat.Notes);
            NoteRpc(night, p.DisplayName);
        }

        [Rpc(SendTo.ClientsAndHost)]
        void NoteRpc(int night, string who)
        {
            // Runs on each client. MarkNote's result is passed on to the note display.
            bool home = Campaign.MarkNote(night);
            GameUI.ShowNote("KEMAL USTA'NIN NOTU · " + Campaign.NotePlace(night), Campaign.NoteText(night), home);
            GameUI.Toast($"{who} bir not buldu. Kemal Usta'nın el yazısı.");
            if (SoundFx.Instance != null) SoundFx.Instance.PlayUINamed("pickup", 0.8f);
        }

        public bool ServerNazarAbsorb(PlayerController p)
        {
            // One-time shield: with the upgrade and while driving, the first call cracks it and
            // returns true so the caller can cancel the harm; later calls return false.
            if (!IsServer || p == null || NazarBroken.Value || !HasUpgrade(Upgrade.Nazar)
                || CurrentPhase != GamePhase.Driving) return false;
            NazarBroken.Value = true;
            MessageRpc("Ön camdaki nazarlık ÇATLADI! " + Tr.Dat(p.DisplayName) + " gelen darbeyi o aldı.");
            NazarCrackRpc();
            return true;
        }

        [Rpc(SendTo.ClientsAndHost)]
        void NazarCrackRpc()
        {
            // Crack sound near the windshield, and fear raised to at least 0.5.
            if (SoundFx.Instance != null) SoundFx.Instance.PlayNamed("glass_crack", new Vector3(0.6f, 1.9f, 5.9f), 1f, 1.4f, 15f);
            if (PS1Screen.Instance != null) PS1Screen.Instance.Fear = Mathf.Max(PS1Screen.Instance.Fear, 0.5f);
        }

        // === Uzun far
        [Rpc(SendTo.Server)]
        public void HighBeamRpc(bool on, RpcParams rpcParams = default)
        {
            // Only the current driver can switch the high beam.
            if (rpcParams.Receive.SenderClientId != DriverClientId.Value) return;
            if (HighBeam.Value != on) HighBeam.Value = on;
        }

        // === Tamirci aleti
        [Rpc(SendTo.Server)]
        public void MechanicToolRpc(RpcParams rpcParams = default)
        {
            var id = rpcParams.Receive.SenderClientId;
            var p = PlayerController.Of(id);
            // Mechanics only, during driving, within 4.1 of the engine station (2.6 plus
            // SenderNear's 1.5).
            if (p == null || p.IsDead || p.Role.Value != (int)RoleType.Mechanic) return;
            if (CurrentPhase != GamePhase.Driving) return;
            if (!SenderNear(id, StationType.Engine, 2.6f))
            {
                ServerTellPlayer(id, "Alet çantası: motor kapağının (arka) yanına git."); return;
            }
            if (mechanicReady.TryGetValue(id, out float ready) && Time.time < ready)
            {
                ServerTellPlayer(id, $"Su bidonu boş. {Mathf.CeilToInt(ready - Time.time)} sn sonra yeniden dolar."); return;
            }
            // 45-second cooldown per mechanic. A use clears a breakdown, zeroes heat and removes 6
            // damage.
            mechanicReady[id] = Time.time + 45f;
            EngineBroken.Value = false; EngineHeat.Value = 0f;
            // lastDamage follows the repaired value so armor measures later rises from it.
            Damage.Value = Mathf.Max(0f, Damage.Value - 6f); lastDamage = Damage.Value;
            ServerStat(id, Stat.Repairs);
            MessageRpc(p.DisplayName + " radyatöre su döktü, contayı sıktı: motor buz gibi.");
            PickupSoundRpc(BusBuilder.EnginePos);
        }

        // === Oturma yeri (sunucu) ===

        public int ServerFindFreeSeat()
        {
            // Same occupancy as ServerFindBackSeat, without the proximity rule; picks a random
            // free seat with the round rng, or -1.
            var taken = new bool[BusBuilder.SeatCount];
            foreach (var p in Passenger.All)
                if (p != null && p.IsSpawned && p.SeatIndex >= 0 && p.SeatIndex < taken.Length) taken[p.SeatIndex] = true;
            foreach (var p in PlayerController.All)
                if (p != null && p.IsSpawned && p.Seat.Value >= 0 && p.Seat.Value < taken.Length) taken[p.Seat.Value] = true;
            var list = new List<int>();
            for (int i = 0; i < taken.Length; i++) if (!taken[i]) list.Add(i);
            if (list.Count == 0) return -1;
            return list[rng.Next(0, list.Count)];
        }

        void SpawnQueue(int stop)
        {
            var prefab = GameBootstrap.Instance != null ? GameBootstrap.Instance.passengerPrefab : null;
            if (prefab == null) { Debug.LogError("[SonDurak] Yolcu prefab'ı atanmamış (GameBootstrap > passengerPrefab)."); return; }

            // Queue size: 2 at the first stop, otherwise 2–3.
            int want = stop == 0 ? 2 : rng.Next(2, 4);
            var survivors = new List<Passenger>();
            foreach (var p in Passenger.All)
                if (p != null && p.IsSpawned && (p.CurrentState == PassengerState.Seated || p.CurrentState == PassengerState.Waiting)) survivors.Add(p);
            int occupied = 0;
            foreach (var pc in PlayerController.All)
                if (pc != null && pc.IsSpawned && pc.Seat.Value >= 0) occupied++;
            // Free seats are the bus seats minus seated or waiting passengers and seated players.
            int freeSeats = BusBuilder.SeatCount - survivors.Count - occupied;
            int standing = 0;
            foreach (var p in survivors) if (p.Dest == stop) standing++;
            // Passengers leaving here plus free seats, minus one, bound the queue, which is then
            // clamped to 1..3. Example: 1 free seat and nobody leaving gives min(want, 0), raised
            // to 1.
            want = Mathf.Clamp(Mathf.Min(want, standing + freeSeats - 1), 1, 3);
            WaitingCount.Value = want;

            var taken = new HashSet<int>();
            // Looks are compared mod 997 to keep the queue visually distinct.
            foreach (var p in survivors) taken.Add(p.Look.Value % 997);

            for (int i = 0; i < want; i++)
            {
                var chance = Campaign.AnomalyChance(Night.Value);
                // Anomaly odds are interpolated from the night's pair by stop/6 and scaled by
                // difficulty.
                double mc = Mathf.Lerp(chance.x, chance.y, stop / 6f) * Difficulty.AnomalyMul(Diff.Value);
                // From stop 1 on, the last queue member becomes an anomaly if none has spawned yet
                // this round.
                bool mimic = rng.NextDouble() < mc || (stop >= 1 && mimicsSpawned == 0 && i == want - 1);
                if (mimic) mimicsSpawned++;
                int traits = Traits.Roll(rng, stop, mimic, survivors.Count > 0, Night.Value, leftLooks.Count > 0);
                int look;
                // Twin copies a current passenger's look and Returned reuses a departed one.
                // Otherwise a fresh look is drawn, with up to six retries to avoid a clash.
                if (Traits.Has(traits, Trait.Twin) && survivors.Count > 0)
                    look = survivors[rng.Next(survivors.Count)].Look.Value;
                else if (Traits.Has(traits, Trait.Returned) && leftLooks.Count > 0)
                    look = leftLooks[rng.Next(leftLooks.Count)];
                else
                {
                    look = rng.Next(1, 1000000);
                    for (int tr = 0; tr < 6 && taken.Contains(look % 997); tr++) look = rng.Next(1, 1000000);
                }
                taken.Add(look % 997);
                // Anomalies ride to the last stop (7), regular passengers to a random later stop.
                int actual = mimic ? 7 : rng.Next(stop + 1, StopCount);
                var obj = Instantiate(prefab, new Vector3(0, -0.7f, 80), Quaternion.Euler(0, -90, 0));
                obj.GetComponent<Passenger>().ServerSetupWaiting(stop, i, actual, traits, look);
                obj.GetComponent<NetworkObject>().Spawn(true);
            }
        }

        public void ServerRememberLeft(int look)
        {
            // Duplicates are ignored.
            if (!leftLooks.Contains(look)) leftLooks.Add(look);
        }

        public void ServerLosePassenger(Passenger p)
        {
            if (p == null || !p.IsSpawned) return;
            // Clients hear a scream at the passenger's position before it is removed.
            ScreamRpc(p.transform.position);
            p.NetworkObject.Despawn(true);
        }

        /// <summary>Tek oyunculu seferde ölünce kısa bir süre sonra arka koltukta uyanma.</summary>
        void SoloReviveTick()
        {
            // Fires once the revive time passes: all dead players respawn, 15 is deducted and the
            // remaining revives are reported.
            if (soloReviveAt <= 0f || Time.time < soloReviveAt) return;
            soloReviveAt = 0f;
            soloRevives++;
            foreach (var p in PlayerController.All)
                if (p != null && p.IsSpawned && p.IsDead) p.ServerRespawn(false);
            Money.Value -= 15;
            int left = Difficulty.Revives(Diff.Value) - soloRevives;
            MessageRpc(left > 0 ? $"Arka koltukta uyandın. Başın zonkluyor... (-15₺, {left} şansın kaldı)"
                                : "Arka koltukta uyandın... Bir daha olursa uyanamayacaksın. (-15₺)");
        }

        void CheckAllDead()
        {
            SoloReviveTick();
            // A pending solo revive postpones the all-dead check.
            if (soloReviveAt > 0f) return;
            int total = 0, dead = 0;
            foreach (var p in PlayerController.All)
            {
                if (p == null || !p.IsSpawned) continue;
                total++;
                if (p.IsDead) dead++;
            }
            if (total > 0 && dead == total)
            {
                // A lone player gets a 3.5-second revive while the difficulty's allowance lasts;
                // otherwise a total wipe ends the round.
                if (total == 1 && soloRevives < Difficulty.Revives(Diff.Value)) { if (soloReviveAt <= 0f) { soloReviveAt = Time.time + 3.5f; TestLog.Log("TEK KİŞİ: uyanma bekleniyor"); } return; }
                EndRound("Hepiniz öldünüz.", Endings.Nobody);
            }
        }

        public void ServerTeleport(float distance, int segment)
        {
            if (!IsServer) return;
            Distance.Value = distance;
            ServerTrafficClear();
            // The cursor is moved past obstacles already under the bus front, so the jump does not
            // hit them.
            obstacleCursor = 0;
            while (obstacleCursor < obstacles.Count && obstacles[obstacleCursor].d <= distance + 6.2f) obstacleCursor++;
            // Changing the target stop clears the outside queue and allows the new stop's queue to
            // spawn.
            int seg = Mathf.Clamp(segment, 0, StopCount - 1);
            if (NextStop.Value != seg)
            {
                NextStop.Value = seg;
                WaitingCount.Value = 0;
                foreach (var p in new List<Passenger>(Passenger.All))
                    if (p != null && p.IsSpawned && p.IsOutsideQueue) p.NetworkObject.Despawn(true);
                queueSpawnedFor = -1;
            }
        }

        /// <summary>Test: bir sonraki durağın 45 m önüne ışınlar.</summary>
        public void ServerDebugNextStop()
        {
            int seg = Mathf.Clamp(NextStop.Value, 0, StopCount - 1);
            float dest = StopDistance(seg) - 45f;
            // If the bus is already past that point, it goes to the next stop instead, up to the
            // last one.
            if (dest < Distance.Value) { seg = Mathf.Min(seg + 1, StopCount - 1); dest = StopDistance(seg) - 45f; }
            Speed.Value = 0f;
            ServerTeleport(dest, seg);
            MessageRpc($"[Test] Durak {seg + 1} önüne ışınlandınız.");
        }

        [Rpc(SendTo.Server, Delivery = RpcDelivery.Unreliable)]
        public void DriveInputRpc(float t, float s, RpcParams rpcParams = default)
        {
            // Input from anyone but the driver is ignored, and so is all input while the autopilot
            // runs.
            if (rpcParams.Receive.SenderClientId != DriverClientId.Value) return;
            if (DebugAutopilot) return;
            throttle = Mathf.Clamp(t, -1f, 1f);
            steer = Mathf.Clamp(s, -1f, 1f);
            lastInputTime = Time.time;
            // Steering is replicated only when it moves by more than 0.02.
            if (Mathf.Abs(SteerInput.Value - steer) > 0.02f) SteerInput.Value = steer;
        }

        [Rpc(SendTo.Server)]
        public void BuyRpc(int item, RpcParams rpcParams = default)
        {
            ulong sender = rpcParams.Receive.SenderClientId;
            // Buying requires standing within 4 of the vending station and being alive; it fails
            // during a power cut.
            if (!SenderNear(sender, StationType.Vending, 2.5f)) return;
            var who = PlayerController.Of(sender);
            if (who == null || who.IsDead) return;
            var epAtm = EpisodeDirector.Instance;
            if (epAtm != null && epAtm.IsSpawned && epAtm.PowerOut.Value)
            { ServerTellPlayer(sender, "Otomatın ekranı karanlık (akım yok)."); return; }

            // Item 0 is a medkit for a wounded player, paid from the shared money.
            if (item == 0)
            {
                if (!who.IsWounded) { ServerTellPlayer(sender, "Yaralı değilsin."); return; }
                if (Money.Value < MedkitPrice) { ServerTellPlayer(sender, $"Kasada yeterli para yok ({MedkitPrice}₺ lazım)."); return; }
                Money.Value -= MedkitPrice;
                who.ServerHeal();
                MessageRpc($"{who.DisplayName} otomattan ilk yardım kiti aldı (-{MedkitPrice}₺).");
                return;
            }

            // Items 10–15 map to bag slots 0–5, each up to the shop's per-item limit; other ids do
            // nothing.
            if (item >= 10 && item < 16)
            {
                int slot = item - 10;
                int bag = who.Bag.Value;
                int have = Shop.BagCount(bag, slot);
                if (have >= Shop.MaxPerItem) { ServerTellPlayer(sender, $"Çantanda zaten {have} {Shop.ItemNames[slot]} var."); return; }
                int cost = Shop.ItemCash[slot];
                if (Money.Value < cost) { ServerTellPlayer(sender, $"Kasada yeterli para yok ({cost}₺ lazım)."); return; }
                Money.Value -= cost;
                who.Bag.Value = Shop.BagSet(bag, slot, have + 1);
                MessageRpc($"{who.DisplayName} otomattan {Shop.ItemNames[slot]} aldı (-{cost}₺).");
                PickupSoundRpc(BusBuilder.VendingPos);
            }
        }

        [Rpc(SendTo.Server)]
        public void UseStationRpc(int stationType, RpcParams rpcParams = default)
        {
            var sender = rpcParams.Receive.SenderClientId;
            var type = (StationType)stationType;
            bool isDriver = DriverClientId.Value == sender;
            // The driver can work the door from the seat; every other use needs the player within
            // 5 of the station.
            if (!((type == StationType.Door && isDriver) || SenderNear(sender, type, 3.5f))) return;

            string who = PlayerController.NameOf(sender);
            var who2 = PlayerController.Of(sender);
            if (who2 != null && who2.IsDead) return;
            var epSt = EpisodeDirector.Instance;
            if (type == StationType.Breaker && epSt != null && epSt.IsSpawned && epSt.PowerOut.Value)
            { ServerTellPlayer(sender, "Akım yok! Sigorta şimdi kalkmıyor..."); return; }
            switch (type)
            {
                case StationType.DriverSeat:
                    // Takes a free seat, or releases it if the caller already drives; occupied by
                    // someone else, nothing happens.
                    if (DriverClientId.Value == ulong.MaxValue) DriverClientId.Value = sender;
                    else if (isDriver) DriverClientId.Value = ulong.MaxValue;
                    break;
                case StationType.Door:
                    DoorOpen.Value = !DoorOpen.Value;
                    break;
                // Repairing a breakdown sets heat to 30. Otherwise 35 heat is removed, counted as
                // a repair only when heat was above 45.
                case StationType.Engine:
                    if (EngineBroken.Value)
                    {
                        EngineBroken.Value = false;
                        EngineHeat.Value = 30f;
                        MessageRpc($"{who} motoru tamir etti!");
                        ServerStat(sender, Stat.Repairs);
                    }
                    else
                    {
                        if (EngineHeat.Value > 45f) ServerStat(sender, Stat.Repairs);
                        EngineHeat.Value = Mathf.Max(0f, EngineHeat.Value - 35f);
                    }
                    break;
                case StationType.Radio:
                    // The radio gives a hint from the episode director at most every 35 s; earlier
                    // tries only get static.
                    if (Time.time < radioReadyAt)
                    {
                        ServerTellPlayer(sender, "Telsizde sadece cızırtı... Merkez meşgul, biraz sonra tekrar dene.");
                        if (epSt != null && epSt.IsSpawned) epSt.SoundRpc("radio_static", BusBuilder.RadioPos, 0.5f, 1f, 8f);
                    }
                    else
                    {
                        radioReadyAt = Time.time + 35f;
                        if (epSt != null && epSt.IsSpawned)
                        {
                            MessageRpc("TELSİZ · Merkez: " + epSt.ServerRadioHint());
                            epSt.SoundRpc("radio_voice", BusBuilder.RadioPos, 0.75f, 1.05f, 12f);
                        }
                    }
                    break;
                case StationType.Breaker:
                    // The breaker toggles the lights. Turning them back on counts as a repair.
                    if (!LightsOn.Value)
                    {
                        LightsOn.Value = true;
                        MessageRpc($"{who} sigortayı kaldırdı, ışıklar geldi.");
                        ServerStat(sender, Stat.Repairs);
                    }
                    else
                    {
                        LightsOn.Value = false;
                        MessageRpc($"{who} iç ışıkları kapattı.");
                    }
                    break;
            }
        }

        bool SenderNear(ulong sender, StationType type, float maxDist)
        {
            if (!BusStation.ByType.TryGetValue(type, out var s)) return false;
            var obj = PlayerObjectOf(sender);
            if (obj == null) return false;
            // Adds 1.5 of slack to every station radius; false when the station or player object
            // is missing.
            return Vector3.Distance(obj.transform.position, s.transform.position) < maxDist + 1.5f;
        }

        /// <summary>
        /// The connected client's player object, or null when the id is unknown.
        /// </summary>
        public NetworkObject PlayerObjectOf(ulong clientId)
        {
            return NetworkManager.ConnectedClients.TryGetValue(clientId, out var c) ? c.PlayerObject : null;
        }

        /// <summary>
        /// Releases the driver seat only when this client holds it.
        /// </summary>
        public void ServerReleaseDriver(ulong clientId)
        {
            if (IsServer && DriverClientId.Value == clientId) DriverClientId.Value = ulong.MaxValue;
        }

        /// <summary>
        /// Broadcast toast, shown on every client and the host.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        public void MessageRpc(string msg)
        {
            GameUI.Toast(msg);
        }

        [Rpc(SendTo.SpecifiedInParams)]
        public void PrivateMessageRpc(string msg, RpcParams rpcParams)
        {
            GameUI.Toast(msg);
        }

        /// <summary>
        /// Sends the toast to that client alone through a temporary single-target list.
        /// </summary>
        public void ServerTellPlayer(ulong clientId, string msg)
        {
            PrivateMessageRpc(msg, RpcTarget.Single(clientId, RpcTargetUse.Temp));
        }

        /// <summary>
        /// Each peer shakes its local player and plays the bump sound at the given strength.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        public void BumpRpc(float strength)
        {
            if (PlayerController.Local != null) PlayerController.Local.OnBump(strength);
            if (SoundFx.Instance != null) SoundFx.Instance.Bump(strength);
        }

        [Rpc(SendTo.ClientsAndHost)]
        public void ObstacleHitRpc(int index)
        {
            if (RoadView.Instance != null) RoadView.Instance.MarkHit(index);
        }

        /// <summary>
        /// Plays the scream clip at the given world position.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        public void ScreamRpc(Vector3 pos)
        {
            if (SoundFx.Instance != null) SoundFx.Instance.Play(SoundFx.Instance.scream, pos, 1f, 1f, 30f);
        }

        [Rpc(SendTo.ClientsAndHost)]
        public void EngineFailRpc()
        {
            if (SoundFx.Instance != null) SoundFx.Instance.PlayNamed("engine_fail", BusBuilder.EnginePos, 1f, 1f, 30f);
        }

        [Rpc(SendTo.ClientsAndHost)]
        public void PickupSoundRpc(Vector3 pos)
        {
            if (SoundFx.Instance != null) SoundFx.Instance.PlayNamed("pickup", pos, 0.9f, 1f, 30f);
        }

        /// <summary>
        /// Also runs on the server. It counts every blast and opens a 0.6-second scare window at
        /// most once every 12 s.
        /// </summary>
        [Rpc(SendTo.Everyone)]
        public void HornRpc()
        {
            if (IsServer) { ServerHornCount++; if (Time.time > hornCooldownUntil) { HornScareUntil = Time.time + 0.6f; hornCooldownUntil = Time.time + 12f; } }
            if (SoundFx.Instance != null) SoundFx.Instance.Play(SoundFx.Instance.horn, new Vector3(0f, 1f, 6f), 0.9f, 1f, 30f);
        }

        /// <summary>
        /// Traffic car keyframe. on/d0/t0/v give distance over time, and x0/xT/xRate lateral
        /// motion; kind is type plus hit flag. cruise and laneX keep the original speed and lane.
        /// state, stuckSince, nextChange, hitCd, swerved and honked exist only on the server;
        /// SendCar does not send them.
        /// </summary>
        private struct Car
        {
            public bool on;
            public float d0;
            public float t0;
            public float v;
            public float x0;
            public float xT;
            public float xRate;
            public byte kind;
            public float cruise;
            public float laneX;
            public int state;
            public float stuckSince;
            public float nextChange;
            public float hitCd;
            public bool swerved;
            public bool honked;
        }

        /// <summary>
        /// Indices into the per-client stat arrays; DriveSec is replaced with measured drive time
        /// when the report is built.
        /// </summary>
        public enum Stat
        {
            Tickets = 0,
            GoodCall = 1,
            BadCall = 2,
            Deaths = 3,
            Heals = 4,
            Repairs = 5,
            Scares = 6,
            DriveSec = 7,
            Notes = 8,
            Items = 9,
        }
    }
}
