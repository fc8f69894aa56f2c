/*
 * Schedules weighted random scare events on the server while the bus is in the Driving phase and
 * plays them on clients. It also runs one pursuer that the server moves and every peer draws. On
 * the server, Update calls PickEvent, or ServerWhisper during an active episode, once nextEvent
 * has passed, and calls UpdateStalker every frame. PickEvent builds a pool from bus state, drops
 * the last four picks, rolls by weight, picks a target player, and sends a seed through EventRpc
 * (everyone) or LocalEventRpc (one client). PlayEvent then seeds a local System.Random with it and
 * starts coroutines that create, animate and destroy temporary objects. ClientTick and LateUpdate
 * run on every peer, showing and smoothing the pursuer from StalkerOn, StalkerPos and
 * StalkerFrozen.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace SonDurak
{
    public class HorrorDirector : NetworkBehaviour
    {
        /// <summary>
        /// Assigned in both Awake and OnNetworkSpawn, so the most recently woken or spawned
        /// instance is the one other code reaches.
        /// </summary>
        public static HorrorDirector Instance { get; private set; }
        /// <summary>
        /// Shared flicker deadline in Time.time seconds. Every writer in this class extends it with
        /// Mathf.Max, so a short flicker request never cuts a longer one short.
        /// </summary>
        public static float FlickerUntil;
        /// <summary>
        /// Server time after which the next event may fire. PickEvent, ServerQuiet, ServerReset and
        /// the non-Driving branch of Update all rewrite it.
        /// </summary>
        private float nextEvent;
        /// <summary>
        /// While Time.time is below this, the normal PickEvent branch of Update is skipped. The
        /// episode whisper branch does not check it.
        /// </summary>
        private float quietUntil;
        /// <summary>
        /// History of the last picks, capped at four entries. PickEvent removes these from the pool
        /// so the same event cannot repeat within that window.
        /// </summary>
        private readonly List<HorrorEvent> recent = new List<HorrorEvent>();
        /// <summary>
        /// Server-side generator for picks, targets and seeds. Clients reproduce their own details
        /// from the seed it hands out, not from this instance.
        /// </summary>
        private readonly System.Random rng = new System.Random();
        /// <summary>
        /// Every live handprint quad, across all running HandprintRoutine calls. Each routine
        /// removes only its own entries when it finishes.
        /// </summary>
        private readonly List<GameObject> handprints = new List<GameObject>();
        /// <summary>
        /// Created on the first RadioRoutine call and reused afterwards.
        /// </summary>
        private AudioSource radioSource;
        /// <summary>
        /// At most one crack quad exists at a time. LocalRearWindowSmash destroys the previous one
        /// before making a new one.
        /// </summary>
        private GameObject crack;

        /// <summary>
        /// Server-written flag that ClientTick mirrors into the visibility of the pursuer's visual
        /// on every peer.
        /// </summary>
        public readonly NetworkVariable<bool> StalkerOn = new NetworkVariable<bool>(false);
        /// <summary>
        /// Replicated copy of stalkerServerPos, refreshed at most about ten times a second except
        /// on spawn and on a hit.
        /// </summary>
        public readonly NetworkVariable<Vector3> StalkerPos = new NetworkVariable<Vector3>();
        /// <summary>
        /// True while a high beam or a player's gaze holds the pursuer still. Clients use it to
        /// pick the idle animation.
        /// </summary>
        public readonly NetworkVariable<bool> StalkerFrozen = new NetworkVariable<bool>(false);
        /// <summary>
        /// Authoritative pursuer position, moved every server frame. Its y is pinned to -0.7 after
        /// each step.
        /// </summary>
        private Vector3 stalkerServerPos;
        private float stalkerSendTimer;
        /// <summary>
        /// Counts down each frame. While it is above zero the pursuer neither moves nor hurts
        /// anyone; a hit sets it to 6.
        /// </summary>
        private float stalkerCooldown;
        /// <summary>
        /// Multiplier applied to both chase speeds, set by ServerSpawnStalker.
        /// </summary>
        private float stalkerSpeed = 1f;
        private Transform stalkerVis;
        private CharacterRig stalkerRig;
        private Transform[] stalkerEyes;
        /// <summary>
        /// stalkerSmooth is the client-side interpolated position. stalkerLast holds the previous
        /// frame's value, so ClientTick can estimate speed for animation choice.
        /// </summary>
        private Vector3 stalkerSmooth, stalkerLast;

        /// <summary>
        /// The server sends an index into this array as the event param, and the client clamps it
        /// before use.
        /// </summary>
        private static readonly string[] RadioLines =
        {
            "Radyo: \"...hat on üç... bu gece kimse inmeyecek...\"",
            "Radyo: \"...arkanıza bakmayın... arkanıza bakmayın...\"",
            "Radyo: \"...sayın kendinizi... biriniz fazla...\"",
            "Radyo: \"...son durak sizi bekliyor... hep bekledi...\"",
            "Radyo: \"...kapıyı açmayın... o dışarıda değil...\"",
            "Radyo: \"...şoför... şoför uyuyor mu...\"",
            "Radyo: \"...1987'de bu hatta kaybolan otobüs hâlâ bulunamadı...\"",
            "Radyo: \"...yolcular... yolcular gülümsemeyi unutmasın...\"",
        };

        /// <summary>
        /// FogWriteRoutine picks an entry as the absolute seed modulo the array length.
        /// </summary>
        private static readonly string[] WindowWords =
        {
            "ARKANA BAKMA", "BİRİNİZ FAZLA", "İNME", "ŞOFÖR DEĞİL", "SENİ GÖRÜYORUM", "SON DURAK SENSİN", "SAY",
        };

        /// <summary>
        /// Indexed the same way as RadioLines: the server sends an index, AnnounceRoutine clamps
        /// it.
        /// </summary>
        private static readonly string[] Announcements =
        {
            "Anons: \"Sayın yolcularımız... bir sonraki durak: sizin eviniz.\"",
            "Anons: \"Otobüsümüzde fazladan bir yolcu bulunmaktadır. Lütfen yanınızdakine bakmayınız.\"",
            "Anons: \"Hat 13 son seferindedir. Bu otobüsten bugüne kadar inen olmamıştır.\"",
            "Anons: \"Şoförümüz... şoförümüz sizi görüyor.\"",
            "Anons: \"Lütfen arka kapıdan inmeyiniz. Arka kapı yoktur.\"",
            "Anons: \"Kayıp eşya: bir çocuk ayakkabısı. Sahibi... arkanızda bekliyor.\"",
        };

        private void Awake() => Instance = this;
        public override void OnNetworkSpawn()
        {
            Instance = this;
            // The first event comes no sooner than 30 seconds after spawning.
            nextEvent = Time.time + 30f;
            // OnNetworkSpawn runs on server and clients alike, so every peer builds its own hidden
            // pursuer visual here.
            BuildStalker();
        }

        /// <summary>
        /// Clears the scheduling state for a new run. It does nothing on clients.
        /// </summary>
        public void ServerReset()
        {
            if (!IsServer) return;
            nextEvent = Time.time + 28f;
            quietUntil = 0f;
            recent.Clear();
            // Only turns StalkerOn off. The stored position and cooldown stay until the next
            // ServerSpawnStalker.
            ServerStopStalker();
        }

        /// <summary>Sessizlik: belirli süre olay tetiklenmez.</summary>
        public void ServerQuiet(float seconds)
        {
            // Mathf.Max keeps the later deadline. Example: quietUntil 50, Time.time 40, seconds 5
            // gives 45, so quietUntil stays 50.
            quietUntil = Mathf.Max(quietUntil, Time.time + seconds);
            // Guarantees a 4 to 12 second gap after the quiet window ends. A nextEvent already
            // further away is kept.
            nextEvent = Mathf.Max(nextEvent, quietUntil + Random.Range(4f, 12f));
        }

        /// <summary>Test/GM için: önce sessizliği sıfırla, sonra hemen olay al.</summary>
        public void ServerForceEvent()
        {
            BusState bus = BusState.Instance;
            if (bus == null) return;

            // The quiet window is dropped so later events are not held back. PickEvent also
            // overwrites nextEvent, which restarts the normal spacing from now.
            quietUntil = 0f;
            PickEvent(bus, true);
        }

        private void Update()
        {
            // Runs before the server check, so every peer keeps updating the pursuer visual.
            ClientTick();
            if (!IsSpawned || !IsServer) return;
            BusState bus = BusState.Instance;
            if (bus == null || !bus.IsSpawned) return;
            // Outside Driving the pursuer is switched off and nextEvent is pushed 25 seconds ahead
            // every frame. The first event after driving resumes therefore comes at least 25
            // seconds later.
            if (bus.CurrentPhase != GamePhase.Driving)
            {
                if (StalkerOn.Value) StalkerOn.Value = false;
                nextEvent = Time.time + 25f;
                return;
            }

            var ep = EpisodeDirector.Instance;
            bool epActive = ep != null && ep.Active;
            // During an active episode the normal pool is replaced by a whisper every 30 to 50
            // seconds, and Loop episodes get nothing at all. The else-branch runs only when no
            // episode is active or nextEvent has not passed.
            if (Time.time > nextEvent && epActive)
            {
                nextEvent = Time.time + Random.Range(30f, 50f);
                if (ep.CurrentType != EpisodeType.Loop) ServerWhisper();
            }
            else if (Time.time > nextEvent && Time.time > quietUntil)
                PickEvent(bus, false);

            // Runs on every Driving frame regardless of which branch above was taken.
            UpdateStalker(bus, Time.deltaTime);
        }

        private void ServerWhisper()
        {
            // Picks one random alive player. The whisper goes only to that client, within 1.5 m of
            // them and raised by 1 m.
            var alive = EpisodeDirector.Alive();
            if (alive.Count == 0) return;
            var p = alive[rng.Next(alive.Count)];
            LocalEventRpc((int)HorrorEvent.Whispers, rng.Next(), p.transform.position + Random.insideUnitSphere * 1.5f + Vector3.up, 0f, RpcTarget.Single(p.OwnerClientId, RpcTargetUse.Temp));
        }

        // ================= ZAMANLAYICI / SEÇİM ==================

        private void PickEvent(BusState bus, bool forced)
        {
            // t measures route progress as NextStop over 7, clamped to 0–1. The delay goes from 34
            // down to 17 seconds, times a factor of 0.8–1.25. At NextStop 0 the gap is 27.2–42.5
            // s; at 7 or more it is 13.6–21.25 s.
            float t = Mathf.Clamp01(bus.NextStop.Value / 7f);
            // nextEvent is set before the alive check, so an empty bus still waits a full interval
            // before trying again.
            nextEvent = Time.time + Mathf.Lerp(34f, 17f, t) * (0.8f + (float)rng.NextDouble() * 0.45f);

            List<PlayerController> alive = EpisodeDirector.Alive();
            if (alive.Count == 0) return;
            var outside = EpisodeDirector.AliveOutside();
            var inside = EpisodeDirector.AliveInside();

            // Speeds between 0.5 and 4 count as neither moving nor stopped, so they unlock neither
            // group of speed-gated events.
            bool moving = bus.Speed.Value > 4f;
            bool stopped = bus.Speed.Value < 0.5f;
            int seated = 0;
            // Counts seated passengers, because PassengerStare needs at least two.
            foreach (var p in Passenger.All)
                if (p != null && p.IsSpawned && p.CurrentState == PassengerState.Seated) seated++;

            // These four events are always eligible; the other entries need the bus or player
            // conditions below.
            var pool = new List<(HorrorEvent ev, float w)>
            {
                (HorrorEvent.Flicker, 2.0f),
                (HorrorEvent.Whispers, 2.0f), (HorrorEvent.Radio, 1.3f),
                (HorrorEvent.PhoneRing, 1.0f),
            };
            // Events that need someone inside the bus. They are only added when at least one
            // living player is inside.
            if (inside.Count > 0)
            {
                pool.Add((HorrorEvent.FaceInWindow, 2.5f));
                pool.Add((HorrorEvent.BehindYou, 3.0f));
                pool.Add((HorrorEvent.SeatGhost, 2.2f));
                pool.Add((HorrorEvent.Handprints, 1.2f));
                pool.Add((HorrorEvent.FoggedWindow, 2.2f));
                pool.Add((HorrorEvent.Footsteps, 2.4f));
            }
            pool.Add((HorrorEvent.Announcement, 1.3f));
            if (moving)
            {
                pool.Add((HorrorEvent.FigureOnRoad, 2.5f));
                pool.Add((HorrorEvent.RoofBangs, 2.0f));
            }
            // The door can burst open only while moving, while closed, and without the Door
            // upgrade. Solo play gets a lower weight.
            if (moving && !bus.DoorOpen.Value && !bus.HasUpgrade(Upgrade.Door))  // pnömatik kapı olayla açılmaz
                pool.Add((HorrorEvent.DoorOpens, BusState.Solo ? 0.4f : 1.0f));
            if (stopped && !bus.DoorOpen.Value)
                pool.Add((HorrorEvent.Knock, 2.5f));
            if (outside.Count > 0)
                pool.Add((HorrorEvent.DistantScream, 2.5f));
            if (seated >= 2)
                pool.Add((HorrorEvent.PassengerStare, 2.2f));
            // LightsOut needs the lights on, t above 0.3 and the light lock expired. With
            // whole-number stops, NextStop 2 gives t 0.29 and is excluded, while 3 gives 0.43.
            if (bus.LightsOn.Value && t > 0.3f && Time.time > bus.LightsLockUntil)
                pool.Add((HorrorEvent.LightsOut, BusState.Solo ? 0.45f : 1.1f));

            // If every candidate is in recent, the history is wiped and this round is skipped. The
            // next try still waits for the nextEvent already set.
            pool.RemoveAll(o => recent.Contains(o.ev));
            if (pool.Count == 0) { recent.Clear(); return; }

            // Weighted roll over the remaining pool. Example: weights 2, 2, 1.3, 1 sum to 6.3. A
            // roll of 4.5 drops to 2.5, then 0.5, then -0.8, so the third entry is chosen. pool[0]
            // is the fallback if rounding leaves the roll positive.
            float sum = 0;
            foreach (var p in pool) sum += p.w;
            float roll = (float)rng.NextDouble() * sum;
            HorrorEvent chosen = pool[0].ev;
            foreach (var p in pool) { roll -= p.w; if (roll <= 0) { chosen = p.ev; break; } }

            // Keeps only the four most recent picks, dropping the oldest first.
            recent.Add(chosen);
            if (recent.Count > 4) recent.RemoveAt(0);

            // Events go to players inside when there are any. DistantScream always draws from all
            // alive players.
            List<PlayerController> targets = (inside.Count > 0 && chosen != HorrorEvent.DistantScream) ? inside : alive;
            PlayerController target = targets[rng.Next(targets.Count)];
            // Chooses the target whose nearest other living player is farthest away. best starts
            // at -1, so the first candidate always replaces the random pick from the line above. A
            // lone player scores 99.
            float best = -1f;
            foreach (var o in targets)
            {
                float dMin = 99f;
                foreach (var p in alive) if (p != o) dMin = Mathf.Min(dMin, Vector3.Distance(o.transform.position, p.transform.position));
                if (dMin > best) { best = dMin; target = o; }
            }
            // 35% of the time the most isolated choice is replaced by a uniformly random
            // candidate.
            if (rng.NextDouble() < 0.35) target = targets[rng.Next(targets.Count)];
            Vector3 pos = target.transform.position;
            int seed = rng.Next();
            // A one-shot target for the single chosen client, used by the LocalEventRpc cases
            // below.
            var targetRpc = RpcTarget.Single(target.OwnerClientId, RpcTargetUse.Temp);

            switch (chosen)
            {
                // Finds the window whose z is nearest the target and picks the side from the
                // target's x. Within 0.2 m of the centre the side is random. Right-side windows
                // beyond z 3.2 are moved to the left side.
                case HorrorEvent.FaceInWindow:
                {
                    int wi = 0;
                    float best2 = 999f;
                    for (int i = 0; i < BusBuilder.WindowZ.Length; i++)
                    {
                        float d = Mathf.Abs(BusBuilder.WindowZ[i] - pos.z);
                        if (d < best2) { best2 = d; wi = i; }
                    }

                    int side = pos.x > 0.2f ? 1 : pos.x < -0.2f ? -1 : (rng.NextDouble() < 0.5 ? -1 : 1);
                    if (side > 0 && BusBuilder.WindowZ[wi] > 3.2f) side = -1;
                    LocalEventRpc((int)chosen, seed, BusBuilder.WindowOutside(side, wi), side, targetRpc);
                    break;
                }
                // Sent only to the target client. These routines place themselves from that
                // client's own local player, so pos is not used for placement.
                case HorrorEvent.BehindYou:
                case HorrorEvent.SeatGhost:
                case HorrorEvent.Footsteps:
                    LocalEventRpc((int)chosen, seed, pos, 0f, targetRpc);
                    break;
                // Same nearest-window search as FaceInWindow, but a target near the centre always
                // gets the left side (-1).
                case HorrorEvent.FoggedWindow:
                {
                    int wi = 0;
                    float best2 = 999f;
                    for (int i = 0; i < BusBuilder.WindowZ.Length; i++)
                    {
                        float d = Mathf.Abs(BusBuilder.WindowZ[i] - pos.z);
                        if (d < best2) { best2 = d; wi = i; }
                    }
                    int side = pos.x > 0.2f ? 1 : -1;
                    if (side > 0 && BusBuilder.WindowZ[wi] > 3.2f) side = -1;
                    LocalEventRpc((int)chosen, seed, BusBuilder.WindowOutside(side, wi), side, targetRpc);
                    break;
                }
                // Broadcast to everyone. The param carries the announcement index.
                case HorrorEvent.Announcement:
                    EventRpc((int)chosen, seed, new Vector3(0f, 2.3f, 0f), rng.Next(Announcements.Length));
                    break;
                case HorrorEvent.Whispers:
                    LocalEventRpc((int)chosen, seed, pos + Random.insideUnitSphere * 1.5f + Vector3.up, 0f, targetRpc);
                    break;
                // The param is an absolute road distance 65–95 m beyond the bus's current
                // Distance. Each client converts it to bus space every frame in FigureRoutine.
                case HorrorEvent.FigureOnRoad:
                    EventRpc((int)chosen, seed, Vector3.zero, bus.Distance.Value + 65f + (float)rng.NextDouble() * 30f);
                    break;
                // Centred on a random outside player, offset by up to ±25 m in both x and z.
                case HorrorEvent.DistantScream:
                    Vector3 sp = (outside.Count > 0 ? outside[rng.Next(outside.Count)] : target).transform.position
                        + new Vector3((float)rng.NextDouble() * 50f - 25f, 0, (float)rng.NextDouble() * 50f - 25f);
                    EventRpc((int)chosen, seed, sp, 0f);
                    break;
                // The right side is limited to slots 0–2, while the left side may use any window
                // index.
                case HorrorEvent.Handprints:
                {
                    int side = rng.NextDouble() < 0.5 ? -1 : 1;
                    int slot = rng.Next(side > 0 ? 3 : BusBuilder.WindowZ.Length);
                    EventRpc((int)chosen, seed, BusBuilder.WindowOutside(side, slot), side);
                    break;
                }
                case HorrorEvent.Radio:
                    EventRpc((int)chosen, seed, BusBuilder.RadioPos, rng.Next(RadioLines.Length));
                    break;
                // Passengers turn toward a point 1.6 m above the target's feet; the broadcast adds
                // a creak on clients.
                case HorrorEvent.PassengerStare:
                    Passenger.ServerStareAll(pos + Vector3.up * 1.6f, 4f);
                    EventRpc((int)chosen, seed, pos, 0f);
                    break;
                // Opening the door through the network variable changes it for everyone. The event
                // itself only adds the wind sound at the doorway.
                case HorrorEvent.DoorOpens:
                    bus.DoorOpen.Value = true;
                    EventRpc((int)chosen, seed, BusBuilder.DoorInside, 0f);
                    bus.MessageRpc("Kapı... kendiliğinden açıldı.");
                    break;
                // Turns the lights off on the server, then broadcasts a Flicker event instead of
                // LightsOut. Its param sets a 1.2-second flicker in place of the 2.2-second
                // default.
                case HorrorEvent.LightsOut:
                    bus.LightsOn.Value = false;
                    EventRpc((int)HorrorEvent.Flicker, seed, Vector3.zero, 1.2f); // flicker saniyesi
                    bus.MessageRpc("Bir şak sesi... ışıklar söndü. Ön tarafta sarı bir şalter parlıyor.");
                    break;
                case HorrorEvent.PhoneRing:
                    // The ring comes from x = ±0.9, y 0.4, with z drawn from -4.5 to 3.5.
                    EventRpc((int)chosen, seed, new Vector3(rng.NextDouble() < 0.5 ? -0.9f : 0.9f, 0.4f,
                        (float)rng.NextDouble() * 8f - 4.5f), 0f);
                    break;
                // Covers Flicker, RoofBangs and Knock, which need no position or param. Flicker
                // with param 0 falls back to 2.2 seconds on clients.
                default:
                    EventRpc((int)chosen, seed, Vector3.zero, 0f);
                    break;
            }
        }

        // ================= GOM HAYALET ==================

        public void ServerSpawnStalker(Vector3 pos, float speedMul)
        {
            // Writes StalkerPos at once so clients show the pursuer at the spawn point, not at a
            // stale position. Clearing the cooldown lets it chase immediately.
            if (!IsServer) return;
            stalkerServerPos = pos;
            stalkerSpeed = speedMul;
            StalkerPos.Value = pos;
            StalkerOn.Value = true;
            stalkerCooldown = 0f;
        }

        public void ServerStopStalker()
        {
            if (!IsServer) return;
            StalkerOn.Value = false;
        }

        private void UpdateStalker(BusState bus, float dt)
        {
            // The whole chase runs on the server only while StalkerOn is set.
            if (!StalkerOn.Value) return;
            // otobüsle birlikte arkaya doğru akar
            stalkerServerPos.z -= bus.Speed.Value * dt;
            if (stalkerServerPos.z < -80f) { StalkerOn.Value = false; return; }
            stalkerCooldown -= dt;

            var outside = EpisodeDirector.AliveOutside();
            // Salted players are dropped from the chase targets but still count below as watchers
            // who can freeze it.
            outside.RemoveAll(x => x.IsSalted);
            var alive = EpisodeDirector.Alive();

            // Frozen if a high beam hits it, or if any living player within 32 m (70 m when
            // zoomed) sees a point 2.3 m above it. The loop stops checking once frozen is set.
            bool frozen = EpisodeUtil.HighBeamHits(stalkerServerPos);
            var gomVis = stalkerServerPos + Vector3.up * 2.3f;
            foreach (var p in alive)
            {
                if (frozen) break;
                if (Vector3.Distance(p.transform.position, stalkerServerPos) < (p.Zoom.Value ? 70f : 32f)
                    && EpisodeUtil.Sees(p, gomVis, 48f, 32f))
                    frozen = true;
            }

            // Chases the nearest unsalted outside player. With none, it heads for the fixed point
            // (0, -0.7, -9.2).
            var target = EpisodeDirector.Nearest(outside, stalkerServerPos, out float dist);
            Vector3 goal = target != null
                ? target.transform.position : new Vector3(0f, -0.7f, -9.2f);
            if (!frozen && stalkerCooldown <= 0f)
            {
                Vector3 to = goal - stalkerServerPos;
                to.y = 0f;
                // Moves at 5.5 m/s beyond 12 m and 3.4 m/s closer, both times stalkerSpeed. The
                // step is capped at the remaining distance so it never overshoots, and it stops
                // within 0.5 m.
                float sp = (dist > 12f ? 5.5f : 3.4f) * stalkerSpeed;
                if (to.magnitude > 0.5f) stalkerServerPos += to.normalized * Mathf.Min(sp * dt, to.magnitude);
                // Keeps x within ±22. Any point in the box |x| < 2, |z| < 6.8 is pushed to x = ±2.
                // Example: x 0.5, z 3 becomes x 2.
                stalkerServerPos.x = Mathf.Clamp(stalkerServerPos.x, -22f, 22f);
                if (Mathf.Abs(stalkerServerPos.x) < 2.0f && Mathf.Abs(stalkerServerPos.z) < 6.8f)
                    stalkerServerPos.x = Mathf.Sign(stalkerServerPos.x == 0 ? 1 : stalkerServerPos.x) * 2.0f;
            }
            stalkerServerPos.y = -0.7f;
            // Writes only on change, so the variable is not marked dirty every frame.
            if (StalkerFrozen.Value != frozen) StalkerFrozen.Value = frozen;
            stalkerSendTimer -= dt;
            // Sends the position at most every 0.1 seconds; clients smooth between updates.
            if (stalkerSendTimer <= 0f) { stalkerSendTimer = 0.10f; StalkerPos.Value = stalkerServerPos; }

            // Within 1.6 m and off cooldown it deals 3 damage through EpisodeDirector. It then
            // sets a 6-second cooldown and jumps 24 m directly away from the victim, or toward -z
            // if they overlap. The new position is sent immediately.
            if (target != null && dist < 1.6f && stalkerCooldown <= 0f)
            {
                var ep = EpisodeDirector.Instance;
                if (ep != null) ep.ServerHurt(target, stalkerServerPos, 3f, "Sisin içindeki dev {0}'i yakaladı!");
                stalkerCooldown = 6f;
                Vector3 away = stalkerServerPos - target.transform.position; away.y = 0;
                stalkerServerPos += (away.sqrMagnitude > 0.01f ? away.normalized : -Vector3.forward) * 24f;
                StalkerPos.Value = stalkerServerPos;
            }
        }

        private void BuildStalker()
        {
            // Builds once per instance. Without the character library only an empty object exists,
            // which ClientTick still toggles and LateUpdate ignores.
            if (stalkerVis != null) return;
            stalkerVis = new GameObject("Gozcu").transform;
            if (CharacterLibrary.Available)
            {
                stalkerRig = CharacterRig.Spawn(CharacterLibrary.Named("mon_drake", "mon_parasite"), stalkerVis, 2.6f);
                if (stalkerRig != null)
                {
                    stalkerRig.Recolor(new Color(0.04f, 0.035f, 0.04f), 0.75f);
                    stalkerRig.Model.localScale = Vector3.Scale(stalkerRig.Model.localScale, new Vector3(0.82f, 1f, 0.82f));
                    stalkerRig.NeckStretch = 0.28f;
                    // Two small emissive spheres, parented to the visual but positioned every
                    // frame in LateUpdate.
                    stalkerEyes = new Transform[2];
                    for (int i = 0; i < 2; i++)
                        stalkerEyes[i] = MatLib.Visual(PrimitiveType.Sphere, stalkerVis, Vector3.zero, new Vector3(0.05f, 0.03f, 0.03f),
                            new Color(1f, 0.95f, 0.85f), 4f, "Goz").transform;
                    stalkerRig.Anim.Play("z_idle", 0f, 1f, -1f);
                }
            }
            // Hidden until ClientTick sees StalkerOn become true.
            stalkerVis.gameObject.SetActive(false);
        }

        private void ClientTick()
        {
            if (!IsSpawned || stalkerVis == null) return;
            bool on = StalkerOn.Value;
            // When visibility flips, the smoothed position snaps to the current network value, so
            // the visual appears in place and does not slide from its last spot.
            if (stalkerVis.gameObject.activeSelf != on)
            {
                stalkerVis.gameObject.SetActive(on);
                stalkerSmooth = StalkerPos.Value;
            }
            if (!on) return;
            // Exponential smoothing at rate 10 per second toward the throttled network position.
            stalkerSmooth = Vector3.Lerp(stalkerSmooth, StalkerPos.Value, 10f * Time.deltaTime);
            stalkerVis.position = stalkerSmooth;
            PlayerController me = PlayerController.Local;
            if (me != null)
            {
                // Turns only around the vertical axis to face the local player, easing in at 4 per
                // second.
                Vector3 look = me.transform.position - stalkerVis.position;
                look.y = 0f;
                if (look.sqrMagnitude > 0.01f)
                    stalkerVis.rotation = Quaternion.Slerp(stalkerVis.rotation, Quaternion.LookRotation(look), 4f * Time.deltaTime);
            }
            if (stalkerRig != null)
            {
                // Speed is estimated from smoothed movement per frame, with a guard against a zero
                // deltaTime.
                float speed = (stalkerSmooth - stalkerLast).magnitude / Mathf.Max(Time.deltaTime, 0.0001f);
                stalkerLast = stalkerSmooth;
                // When frozen or slower than 0.3 m/s it idles, and its head is given a fresh
                // random tilt every frame.
                if (StalkerFrozen.Value || speed < 0.3f)
                {
                    stalkerRig.Anim.Play("z_idle", 0.08f, 0f, -1f);
                    stalkerRig.HeadExtra = Quaternion.Euler(Random.Range(-8f, 8f), Random.Range(-20f, 20f), 30f + Random.Range(-15f, 15f));
                    return;
                }
                // Runs above 4 m/s, otherwise walks, each with its own playback rate.
                stalkerRig.Anim.Play(speed > 4f ? "z_run" : "mutant_walk", 0.2f, speed > 4f ? 1.1f : 1.3f, -1f);
                stalkerRig.HeadExtra = Quaternion.Euler(15f, 0f, -20f);
            }
        }

        private void LateUpdate()
        {
            // LateUpdate runs after animation, so the eyes follow the posed head rather than last
            // frame's pose.
            if (stalkerRig == null || stalkerVis == null || !stalkerVis.gameObject.activeSelf) return;
            if (stalkerRig.Head != null && stalkerEyes != null)
            {
                Vector3 eye = stalkerRig.EyeCenter;
                // Eye spacing scales with rig height relative to 1.75. Example: height 2.6 gives a
                // scale of about 1.49, so each eye sits about 0.059 m from centre.
                float scale = stalkerRig.Height / 1.75f;
                stalkerEyes[0].position = eye - stalkerVis.right * 0.04f * scale;
                stalkerEyes[1].position = eye + stalkerVis.right * 0.04f * scale;
            }
        }

        public float StalkerDistanceToLocal()
        {
            // Returns 999 as a far-away value when there is nothing to measure. It uses the
            // smoothed client position, not the server one.
            if (!IsSpawned || !StalkerOn.Value || PlayerController.Local == null) return 999f;
            return Vector3.Distance(PlayerController.Local.transform.position, stalkerSmooth);
        }

        // ================= CLIENT SUNUM ==================

        [Rpc(SendTo.ClientsAndHost)]
        private void EventRpc(int type, int seed, Vector3 pos, float param)
        {
            PlayEvent(type, seed, pos, param);
        }

        /// <summary>
        /// Delivered only to the client or clients named in rpcParams, such as the temporary single
        /// target from PickEvent.
        /// </summary>
        [Rpc(SendTo.SpecifiedInParams)]
        private void LocalEventRpc(int type, int seed, Vector3 pos, float param, RpcParams rpcParams)
        {
            PlayEvent(type, seed, pos, param);
        }

        private void PlayEvent(int type, int seed, Vector3 pos, float param)
        {
            var sfx = SoundFx.Instance;
            // Seeding from the server-sent number gives every receiver of a broadcast identical
            // draws, such as the road figure's x offset and the roof bang pattern.
            var r = new System.Random(seed);
            var me = PlayerController.Local;

            switch ((HorrorEvent)type)
            {
                case HorrorEvent.FaceInWindow:
                    StartCoroutine(FaceRoutine(pos, (int)param));
                    break;
                case HorrorEvent.FigureOnRoad:
                    StartCoroutine(FigureRoutine(param, (float)(r.NextDouble() * 4.0 - 2.0), r.Next()));
                    break;
                case HorrorEvent.RoofBangs:
                    StartCoroutine(RoofRoutine(r));
                    break;
                case HorrorEvent.Radio:
                    StartCoroutine(RadioRoutine((int)param));
                    break;
                case HorrorEvent.Flicker:
                    // A positive param sets the flicker length in seconds; zero falls back to 2.2.
                    FlickerUntil = Mathf.Max(FlickerUntil, Time.time + (param > 0 ? param : 2.2f));
                    if (sfx != null) sfx.PlayNamed("light_buzz", new Vector3(0f, 2.3f, 0f), .5f, 1f, 30f);
                    break;
                case HorrorEvent.Handprints:
                    // Draws 3 to 6 prints from the seeded generator.
                    LocalHandprints(pos, (int)param, 3 + r.Next(4));
                    break;
                case HorrorEvent.Whispers:
                    if (sfx != null) sfx.PlayNamed("whispers", pos, 1f, 0.9f + (float)r.NextDouble() * 0.2f, 9f);
                    // Half the time, shows the local player's lower-cased name as a toast.
                    if (me != null && r.NextDouble() < 0.5)
                        GameUI.Toast("..." + me.DisplayName.ToLowerInvariant() + "...");
                    if (PS1Screen.Instance != null) PS1Screen.Instance.Fear = Mathf.Max(PS1Screen.Instance.Fear, 0.35f);
                    break;
                case HorrorEvent.Knock:
                    if (sfx != null)
                        sfx.PlayNamed("knock", BusBuilder.DoorStep + new Vector3(0.3f, 1.2f, 0f), 1f, 1f, 30f);
                    break;
                case HorrorEvent.DistantScream:
                    if (sfx != null) sfx.PlayNamed("scream", pos, .7f, .75f, 70f);
                    break;
                case HorrorEvent.BehindYou:
                    StartCoroutine(BehindYouRoutine(r.Next()));
                    break;
                case HorrorEvent.SeatGhost:
                    StartCoroutine(SeatGhostRoutine(r.Next()));
                    break;
                case HorrorEvent.PassengerStare:
                    if (sfx != null) sfx.PlayNamed("creak", new Vector3(0, 0.6f, 0), .5f, .7f, 15f);
                    break;
                case HorrorEvent.DoorOpens:
                    if (sfx != null) sfx.PlayNamed("wind", pos + Vector3.up, .7f, 1.2f, 12f);
                    break;
                case HorrorEvent.PhoneRing:
                    if (sfx != null) sfx.PlayNamed("phone_ring", pos, 0.9f, 1f, 16f);
                    break;
                case HorrorEvent.FoggedWindow:
                    StartCoroutine(FogWriteRoutine(pos, (int)param, r.Next()));
                    break;
                case HorrorEvent.Announcement:
                    StartCoroutine(AnnounceRoutine((int)param));
                    break;
                case HorrorEvent.Footsteps:
                {
                    StartCoroutine(FootstepsRoutine());
                    break;
                }
            }
        }

        /// <summary>Cama buğuyla bir kelime yazar, birkaç sn sonra erir.</summary>
        private IEnumerator FogWriteRoutine(Vector3 windowOutside, int side, int seed)
        {
            // Abs keeps the index non-negative for any seed before the modulo.
            string word = WindowWords[Mathf.Abs(seed) % WindowWords.Length];
            var go = new GameObject("CamdakiYazi");
            // Placed at x = side × 1.33 and 1.55 m high, at the window's z, and rotated to face
            // across the bus from that side.
            go.transform.position = new Vector3(side * 1.33f, 1.55f, windowOutside.z);
            go.transform.rotation = Quaternion.Euler(0f, side < 0 ? -90f : 90f, 0f);
            var tm = go.AddComponent<TextMesh>();
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            tm.font = font;
            go.GetComponent<MeshRenderer>().sharedMaterial = font.material;
            tm.fontSize = 60;
            tm.characterSize = 0.012f;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.color = new Color(0.82f, 0.86f, 0.9f, 0.75f);
            tm.text = "";
            // Writes one character every 0.12–0.22 seconds, with a creak on every even index that
            // is not a space.
            yield return new WaitForSeconds(0.4f);
            for (int i = 0; i < word.Length; i++)
            {
                tm.text = word.Substring(0, i + 1);
                if (word[i] != ' ' && SoundFx.Instance != null && i % 2 == 0)
                    SoundFx.Instance.PlayNamed("creak", go.transform.position, 0.25f, 2.6f + Random.Range(-0.2f, 0.2f), 5f);
                yield return new WaitForSeconds(Random.Range(0.12f, 0.22f));
            }
            // Holds at alpha 0.75 until 18 seconds, fades to zero over the next 4, then is
            // destroyed at 22 seconds.
            float t = 0f;
            while (t < 22f)
            {
                t += Time.deltaTime;
                float a = t < 18f ? 0.75f : Mathf.Lerp(0.75f, 0f, (t - 18f) / 4f);
                tm.color = new Color(0.82f, 0.86f, 0.9f, a);
                yield return null;
            }
            Destroy(go);
        }

        /// <summary>Otobüs anonsu: hoparlörden jingle + robotik ses + metin; kısa bir flicker.</summary>
        private IEnumerator AnnounceRoutine(int line)
        {
            SoundFx fx = SoundFx.Instance;
            Vector3 spk = new Vector3(0f, 2.3f, 2f);
            if (fx != null) fx.PlayNamed("pa_chime", spk, 0.8f, 1f, 20f);
            // The chime plays 1.6 seconds before the voice and text.
            yield return new WaitForSeconds(1.6f);
            if (fx != null) fx.PlayNamed("radio_voice", spk, 0.75f, 0.78f, 20f);
            GameUI.Toast(Announcements[Mathf.Clamp(line, 0, Announcements.Length - 1)]);
            FlickerUntil = Mathf.Max(FlickerUntil, Time.time + 0.3f);
        }

        private IEnumerator FootstepsRoutine()
        {
            PlayerController me = PlayerController.Local;
            // Plays only for a living local player with a camera. The routine runs on whichever
            // client received the event.
            if (me == null || me.Cam == null || me.IsDead) yield break;
            SoundFx fx = SoundFx.Instance;
            int n = 7;
            for (int i = 0; i < n; i++)
            {
                if (me == null) yield break;
                Vector3 back = -me.transform.forward; back.y = 0;
                // Seven steps close in from 6 m to 0.7 m behind the player, on a shrinking
                // interval from 0.62 to 0.44 seconds. Example: step 3 lands at 3.35 m.
                float d = Mathf.Lerp(6f, 0.7f, i / (float)(n - 1));
                Vector3 p = me.transform.position + back.normalized * d;
                // Inside the bus the point is clamped to the floor area, and three clips are
                // cycled by step index.
                if (!me.IsOutside)
                {
                    p.x = Mathf.Clamp(p.x, -1.1f, 1.1f);
                    p.z = Mathf.Clamp(p.z, -5.8f, 5.6f);
                    p.y = 0.05f;
                }
                if (fx != null)
                    fx.PlayNamed(me.IsOutside ? "step_asphalt_" + (i % 3) : "step_metal_" + (i % 3), p, 0.8f, 0.82f, 12f);
                yield return new WaitForSeconds(0.62f - i * 0.03f);
            }
            if (me == null || me.Cam == null) yield break;
            Vector3 b = -me.transform.forward; b.y = 0;
            Vector3 breathPos = me.transform.position + b.normalized * 0.6f + Vector3.up * 1.6f;
            if (fx != null) fx.PlayNamed("breath", breathPos, 1f, .75f, 4f);
            float t = 0f;
            // If the camera turns within 60 degrees of the breath point within 4 seconds, a short
            // flicker and a fear spike follow. Otherwise nothing else happens.
            while (t < 4f && me != null && me.Cam != null)
            {
                t += Time.deltaTime;
                if (Vector3.Angle(me.Cam.transform.forward, breathPos - me.Cam.transform.position) < 60f)
                {
                    FlickerUntil = Mathf.Max(FlickerUntil, Time.time + 0.25f);
                    if (PS1Screen.Instance != null) PS1Screen.Instance.Fear = 0.6f;
                    break;
                }
                yield return null;
            }
        }

        private IEnumerator FaceRoutine(Vector3 pos, int side)
        {
            PlayerController me = PlayerController.Local;
            var go = MatLib.Quad(null, pos + Vector3.down * 0.9f, new Vector2(0.55f, 0.85f),
                MatLib.Cutout("face_scare", Color.white, 0.55f, 0.4f), side < 0 ? 90f : -90f, "PencereYuzu");
            if (SoundFx.Instance != null) SoundFx.Instance.PlayNamed("stinger_" + Random.Range(1, 4), pos, 1f, 1f, 20f);
            // Fear and shake apply only when the local player is within 7 m of the window.
            bool near = me != null && me.Cam != null && Vector3.Distance(me.transform.position, pos) < 7f;
            if (near && PS1Screen.Instance != null) PS1Screen.Instance.Fear = 0.9f;
            if (near) me.Shake(0.25f);
            // Rises 0.9 m over 0.08 s, trembles slightly, then sinks 1.2 m during the last 0.2 s
            // of its 1.3-second life. Two handprints follow.
            float t = 0f;
            while (t < 1.3f)
            {
                t += Time.deltaTime;
                // 0.08s yukarı çıkış + 0.20s çekilme
                float y = t < 0.08f ? Mathf.Lerp(-0.9f, 0f, t / 0.08f)
                        : t > 1.1f ? Mathf.Lerp(0f, -1.2f, (t - 1.1f) / 0.2f) : Mathf.Sin(t * 30f) * 0.01f;
                go.transform.position = pos + Vector3.up * y;
                yield return null;
            }
            Destroy(go);
            LocalHandprints(pos, side, 2);
        }

        private IEnumerator FigureRoutine(float absDistance, float x, int seed)
        {
            var holder = new GameObject("YoldakiFigur").transform;
            var rig = CharacterRig.Spawn(CharacterLibrary.Passenger(seed), holder, 1.82f);
            if (rig != null)
            {
                rig.Recolor(Color.black, .88f);
                rig.Anim.Play("idle", 0f, 0f, 0.4f);
                rig.Anim.Freeze();
                rig.HeadExtra = Quaternion.Euler(15f, 0f, 22f);
            }
            // Lives at most 30 seconds. Each frame the fixed road distance is converted to a
            // bus-space position, so the figure approaches as the bus drives.
            float until = Time.time + 30f;
            while (Time.time < until)
            {
                Vector3 p = EpisodeUtil.RoadToBus(absDistance, x, -0.7f);
                holder.position = p;
                holder.rotation = Quaternion.LookRotation(-Vector3.forward);
                // Removed with a brief flicker once it comes within z 16 of the bus.
                if (p.z < 16f) { FlickerUntil = Mathf.Max(FlickerUntil, Time.time + .35f); break; }
                yield return null;
            }
            Destroy(holder.gameObject);
        }

        private IEnumerator RoofRoutine(System.Random r)
        {
            // Plays 3 to 5 bangs starting at z 5.2, each 2–3.5 m further back and 0.45–0.95 s
            // apart. All draws come from the shared seeded generator.
            int n = 3 + r.Next(3);
            float z = 5.2f;
            PlayerController me = PlayerController.Local;
            for (int i = 0; i < n; i++)
            {
                Vector3 p = new Vector3((float)r.NextDouble() * 1.6f - 0.8f, 2.8f, z);
                if (SoundFx.Instance != null) SoundFx.Instance.PlayNamed("roof_bang", p, 1f, .9f + (float)r.NextDouble() * .2f, 25f);
                if (me != null && !me.IsOutside) me.Shake(.3f);
                FlickerUntil = Mathf.Max(FlickerUntil, Time.time + .25f);
                z -= 2f + (float)r.NextDouble() * 1.5f;
                yield return new WaitForSeconds(.45f + (float)r.NextDouble() * .5f);
            }
        }

        private IEnumerator RadioRoutine(int line)
        {
            // A 3D source with linear falloff from 1 to 14 m is created once and reused by later
            // broadcasts.
            if (radioSource == null)
            {
                var go = new GameObject("RadyoSesi");
                go.transform.position = BusBuilder.RadioPos;
                radioSource = go.AddComponent<AudioSource>();
                radioSource.spatialBlend = 1f;
                radioSource.rolloffMode = AudioRolloffMode.Linear;
                radioSource.maxDistance = 14f; radioSource.minDistance = 1f;
            }
            var bus = Object.FindAnyObjectByType<BusBuilder>();
            // If a bus with a radio dial exists, the dial glows while the static plays and returns
            // to black afterwards.
            Material dial = bus != null && bus.radioDial != null ? bus.radioDial.material : null;
            if (dial != null) { dial.EnableKeyword("_EMISSION"); dial.SetColor("_EmissionColor", new Color(2.5f, 1.2f, 0.2f)); }
            radioSource.clip = GameAssets.Clip("radio_static");
            radioSource.loop = true;
            // Volume is read from the settings only when the static starts.
            radioSource.volume = 0.5f * GameSettings.Sfx;
            radioSource.Play();
            yield return new WaitForSeconds(1.2f);
            if (SoundFx.Instance != null) SoundFx.Instance.PlayNamed("radio_voice", BusBuilder.RadioPos, .9f, .85f, 14f);
            GameUI.Toast(RadioLines[Mathf.Clamp(line, 0, RadioLines.Length - 1)]);
            yield return new WaitForSeconds(5.5f);
            radioSource.Stop();
            if (dial != null) dial.SetColor("_EmissionColor", Color.black);
        }

        private IEnumerator BehindYouRoutine(int seed)
        {
            PlayerController me = PlayerController.Local;
            if (me == null || me.Cam == null || me.IsDead) yield break;
            Vector3 back = -me.transform.forward; back.y = 0;
            // Placed 1.15 m behind the player. Inside the bus it is clamped to the floor area and
            // faces the player.
            Vector3 p = me.transform.position + back.normalized * 1.15f;
            if (!me.IsOutside)
            {
                p.x = Mathf.Clamp(p.x, -1.05f, 1.05f);
                p.z = Mathf.Clamp(p.z, -5.6f, 5f);
                p.y = 0f;
            }
            var holder = new GameObject("Arkanda").transform;
            holder.position = p;
            holder.rotation = Quaternion.LookRotation(me.transform.position - p);
            // Seeds divisible by three use a named model; the rest use a passenger model derived
            // from the seed.
            var rig = CharacterRig.Spawn(seed % 3 == 0 ? CharacterLibrary.Named("mon_mannequin", "mon_drake") : CharacterLibrary.Passenger(seed), holder, 1.8f);
            if (rig != null)
            {
                rig.Recolor(new Color(0.05f, 0.05f, 0.05f), 0.7f);
                rig.Anim.Play("idle", 0f, 0f, 0.5f);
                rig.Anim.Freeze();
                rig.HeadExtra = Quaternion.Euler(20f, 0f, 35f);
            }
            if (SoundFx.Instance != null) SoundFx.Instance.PlayNamed("breath", p + Vector3.up * 1.6f, .9f, .7f, 4f);
            float t = 0f;
            // Waits up to 8 seconds for the camera to turn within 55 degrees of a point 1.5 m
            // above the figure. It then scares the player for 0.18 seconds and is removed either
            // way.
            while (t < 8f && me != null && me.Cam != null)
            {
                t += Time.deltaTime;
                Vector3 toFigure = holder.position + Vector3.up * 1.5f - me.Cam.transform.position;
                if (Vector3.Angle(me.Cam.transform.forward, toFigure) < 55f)
                {
                    if (SoundFx.Instance != null) SoundFx.Instance.PlayUINamed("stinger_" + Random.Range(1, 4), 1f);
                    if (PS1Screen.Instance != null) PS1Screen.Instance.Fear = 1f;
                    me.Shake(0.5f);
                    FlickerUntil = Mathf.Max(FlickerUntil, Time.time + 0.3f);
                    yield return new WaitForSeconds(0.18f);
                    break;
                }
                yield return null;
            }
            Destroy(holder.gameObject);
        }

        private IEnumerator SeatGhostRoutine(int seed)
        {
            PlayerController me = PlayerController.Local;
            if (me == null || me.Cam == null || me.IsDead || me.IsOutside) yield break;
            // A seat counts as occupied if any spawned passenger stands within about 0.55 m of it,
            // since the squared limit is 0.3.
            var occupied = new HashSet<int>();
            foreach (var p in Passenger.All)
            {
                if (p == null || !p.IsSpawned) continue;
                for (int i = 0; i < BusBuilder.SeatCount; i++)
                    if ((BusBuilder.SeatPosition(i) - p.transform.position).sqrMagnitude < 0.3f) occupied.Add(i);
            }
            int seat = -1;
            float best = 999f;
            for (int i = 0; i < BusBuilder.SeatCount; i++)
            {
                if (occupied.Contains(i)) continue;
                float d = Vector3.Distance(BusBuilder.SeatPosition(i), me.transform.position);
                // Picks the nearest free seat more than 2.5 m away, and gives up if there is none.
                if (d > 2.5f && d < best) { best = d; seat = i; }
            }
            if (seat < 0) yield break;

            var holder = new GameObject("KoltuktakiHayalet").transform;
            holder.position = BusBuilder.SeatPosition(seat);
            var rig = CharacterRig.Spawn(CharacterLibrary.Passenger(seed), holder, 1.7f);
            if (rig != null)
            {
                rig.Recolor(new Color(0.6f, 0.62f, 0.7f), 0.55f);
                rig.Anim.Play("sit_lean", 0f, 1f, -1f);
                rig.HeadExtra = Quaternion.Euler(45f, 0f, 0f);
            }
            float gaze = 0f;
            float t = 0f;
            while (t < 25f && me != null && me.Cam != null)
            {
                t += Time.deltaTime;
                // Hips are realigned to the seat every frame so the sitting pose stays in place.
                if (rig != null) rig.AlignHips(rig.Root.transform, holder, new Vector3(0f, 0.47f, -0.02f), true, Time.deltaTime);
                Vector3 toGhost = holder.position + Vector3.up * 1.1f - me.Cam.transform.position;
                // Gaze time accumulates whenever the camera is within 12 degrees. It need not be
                // continuous; a total of 0.45 s triggers the reaction.
                if (Vector3.Angle(me.Cam.transform.forward, toGhost) < 12f) gaze += Time.deltaTime;
                if (gaze > 0.45f)
                {
                    if (rig != null) rig.HeadExtra = Quaternion.Euler(-10f, 0f, 0f);
                    if (SoundFx.Instance != null) SoundFx.Instance.PlayNamed("whispers", holder.position + Vector3.up, 0.8f, 1.3f, 6f);
                    yield return new WaitForSeconds(0.25f);
                    break;
                }
                yield return null;
            }
            Destroy(holder.gameObject);
        }

        /// <summary>
        /// Public entry so other code, and FaceRoutine, can start prints without touching the
        /// coroutine directly.
        /// </summary>
        public void LocalHandprints(Vector3 pos, int side, int n)
        {
            StartCoroutine(HandprintRoutine(pos, side, n));
        }

        private IEnumerator HandprintRoutine(Vector3 pos, int side, int n)
        {
            Material mat = MatLib.Cutout("handprint", Color.white, 0.15f, 0.5f);
            var mine = new List<GameObject>();
            for (int i = 0; i < n; i++)
            {
                // Each print is shifted 0.06 m in x against the side sign, jittered ±0.35 m
                // vertically and ±0.6 m along z, and tilted up to 25 degrees.
                Vector3 p = pos + new Vector3(side * -0.06f, Random.Range(-0.35f, 0.35f), Random.Range(-0.6f, 0.6f));
                var go = MatLib.Quad(null, p, new Vector2(0.22f, 0.22f), mat, side < 0 ? 90f : -90f, "ElIzi");
                go.transform.Rotate(0f, 0f, Random.Range(-25f, 25f), Space.Self);
                handprints.Add(go); mine.Add(go);
                if (SoundFx.Instance != null) SoundFx.Instance.PlayNamed("knock", p, 0.35f, 0.6f, 10f);
                yield return new WaitForSeconds(Random.Range(0.25f, 0.55f));
            }
            // Prints stay 25 seconds. Only this call's prints are destroyed and removed from the
            // shared list, so overlapping routines keep theirs.
            yield return new WaitForSeconds(25f);
            foreach (var go in mine)
                if (go != null) Destroy(go);
            handprints.RemoveAll(mine.Contains);   // yalnız bu rutinin izleri
        }

        public void LocalRearWindowSmash()
        {
            // Replaces any existing crack. The new one is scheduled for destruction after 90
            // seconds.
            if (crack != null) Destroy(crack);
            crack = MatLib.Quad(null, new Vector3(0f, 1.4f, -6.15f), new Vector2(2.4f, 0.8f),
                MatLib.Cutout("glass_crack", Color.white, 0.1f, 0.7f), 180f, "CatlakCam");
            Destroy(crack, 90f);
            if (PlayerController.Local != null) PlayerController.Local.Shake(0.6f);
        }

        public void LocalFaceFlash()
        {
            // A full-screen flash for 0.22 seconds, with fear set to maximum.
            GameUI.Scare(GameAssets.Tex("face_scare"), 0.22f);
            if (PS1Screen.Instance != null) PS1Screen.Instance.Fear = 1f;
        }
    }
}
