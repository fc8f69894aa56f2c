/*
 * Runs a level-crossing episode, with server logic driving a shared stage number and clients
 * rendering from it. ServerBegin picks one of two variants and sets stage 1. In the normal variant
 * the bus is held at a lowered barrier, a train passes, and then the barrier reopens through the
 * switch box or a timeout. In the stall variant the engine dies on the rails and a train
 * approaches (stage 6) until the bus clears or is hit. The server publishes the stage, the train
 * position (F1), the taken passenger's look (I1) and flag (I2) through D; ClientTick and
 * ClientEvent turn these into arms, lamps, bell, train motion and one-shot effects.
 */
using UnityEngine;
using Unity.Netcode;

namespace SonDurak
{
    /// <summary>
    /// Hemzemin geçit. Bariyer kapalı, kırmızılar yanıp sönüyor, çan çalıyor. Hat 13'te tren yolu YOKTU.
    /// Tren geçerken bir yolcu kaybolur ve trenin penceresinde görünür.
    /// Çıkış: şalter kutusu → bariyeri kaldır; açılmazsa süre dolunca bariyer kendiliğinden kalkar.
    /// Varyant: motor rayların üstünde durur, tren yaklaşır.
    /// </summary>
    public class EpCrossing : Episode
    {
        public override EpisodeType Type { get { return EpisodeType.Crossing; } }
        public override string Title { get { return "HEMZEMİN GEÇİT"; } }

        public const int ItemBox = 1;
        /// <summary>
        /// Absolute road distance of the rail line, 330 m past the segment start; every crossing
        /// test is measured against it.
        /// </summary>
        private float CrossAbs { get { return SegStartD + 330f; } }
        /// <summary>
        /// Switch box offset in crossing-zone space: x is lateral, z is along the road. BoxBus and
        /// ClientBegin both read it, so the server's reach check and the drawn box stay in one
        /// place.
        /// </summary>
        private static readonly Vector3 BoxLocal = new Vector3(7.3f, 0f, -6.2f);
        private const float TrainSpeed = 17f;
        private const float TrainLen = 180f;
        /// <summary>
        /// trainX is the server's authoritative train front, mirrored into D.F1 each tick while the
        /// train moves. trainSpeed is lowered only for the stall approach and is reset to
        /// TrainSpeed when stage 3 begins.
        /// </summary>
        private float trainSpeed = TrainSpeed, waitUntil, trainX, stage4Since;
        /// <summary>
        /// One-shot guards, so the figure event, blackout and crash each fire at most once per run;
        /// ServerBegin clears them.
        /// </summary>
        private bool figureDone, taken, blackoutDone, crashed;

        /// <summary>Motorun geçitte durduğu varyant. Mode=1.</summary>
        private bool Stall { get { return D.Mode.Value == 1; } }
        /// <summary>
        /// Set when the stall triggers, so the engine-failure block in stage 1 cannot run again.
        /// </summary>
        private bool stallDone;

        /// <summary>Otobüs gövdesi raylarla çakışıyor mu.</summary>
        private bool BusOnRails() { return Bus.Distance.Value + 6.2f > CrossAbs - 1.7f && Bus.Distance.Value - 6.2f < CrossAbs + 1.7f; }
        /// <summary>
        /// Network id of the passenger chosen by PickPassenger; DespawnTaken matches on it later.
        /// </summary>
        private ulong takenId;
        private Transform box, figure, takenRig;
        private AudioSource passSrc;
        /// <summary>
        /// Client clock time at which the figure from event 1 is removed.
        /// </summary>
        private float figureUntil;

        public override bool ShouldStart(float rel) { return rel >= 140f; }

        public override void ServerBegin()
        {
            D.Stage.Value = 1;
            D.F1.Value = -400f;                 // tren
            D.I1.Value = 0; D.I2.Value = 0;     // taken look, has taken
            trainX = -400f;
            trainSpeed = TrainSpeed; figureDone = taken = blackoutDone = crashed = stallDone = false;
            // Mode is a network value, so clients read the same variant in ClientTick.
            D.Mode.Value = Random.value < 0.45f ? 1 : 0;     // 1: motor geçitte durur
            if (!Stall)
            {
                // Places the stop point so the bus front halts 3.4 m before the rail band's
                // centre. The stall variant sets no barrier and lets the bus roll onto the tracks.
                Bus.ServerBarrierD = CrossAbs - 3.4f - 6.2f;
                D.ServerSetObjective("Hemzemin geçit. Kırmızı ışıklar yanıp sönüyor, çan susmuyor.");
            }
            else
            {
                D.ServerSetObjective("Hemzemin geçit. Bariyerler... kalkık mı kalmış?");
            }
            Bus.MessageRpc("Sisin içinden bir tren çanı... Hat 13'te tren yolu yoktu.");
        }

        /// <summary>
        /// -1 clears the barrier; Crash, OpenBarrier and stage 3's stall exit use the same value.
        /// </summary>
        public override void ServerEnd() { if (Bus != null) Bus.ServerBarrierD = -1f; }

        /// <summary>
        /// Server-side position of the switch box, used both for the reach check in ServerUse and
        /// as the position of the click sound.
        /// </summary>
        private Vector3 BoxBus() { return EpisodeUtil.RoadToBusServer(CrossAbs + BoxLocal.z, BoxLocal.x, 0.3f); }

        public override void ServerTick(float dt)
        {
            int st = D.Stage.Value;
            // Distance still to drive to the rails; stage 1 uses it to detect that the bus has
            // stopped near the crossing.
            float td = CrossAbs - Bus.Distance.Value;
            switch (st)
            {
                case 1:
                    if (Stall)
                    {
                        // Fires once the bus front is 0.5 m short of the rail centre, which is the
                        // moment the body first touches the rail band.
                        if (!stallDone && Bus.Distance.Value + 6.2f > CrossAbs - 0.5f)
                        {
                            stallDone = true;
                            // Motor raylarda durdu. Bariyer kalkmaz; tren yaklaşıyor.
                            Bus.EngineBroken.Value = true;
                            // Pins the barrier at the bus's current distance, so it cannot move
                            // until stage 6 sees EngineBroken cleared and releases it.
                            Bus.ServerBarrierD = Bus.Distance.Value;
                            Bus.BumpRpc(0.5f);
                            D.Stage.Value = 6;
                            trainX = -300f;
                            // The approach is slower for smaller crews: Crew 1 gives 12 × 0.65 =
                            // 7.8, Crew 2 gives 12 × 0.767 ≈ 9.2, and Crew 4 or more gives 12,
                            // since Lerp clamps t.
                            trainSpeed = 12f * Mathf.Lerp(0.65f, 1f, (BusState.Crew - 1) / 3f);
                            D.EventRpc((int)Type, 2, Vector3.zero, 0f);
                            PickPassenger();
                            Bus.MessageRpc("Motor RAYLARIN ÜSTÜNDE stop etti! Uzaktan bir düdük... yaklaşıyor.");
                            D.ServerSetObjective("Tren geliyor. Motorun sesi arkadan geliyordu...");
                        }
                        break;
                    }
                    // Progress in the normal variant needs both conditions: the bus within 75 m of
                    // the rails and nearly stopped. Driving slowly past does not start the wait.
                    if (td < 75f && Bus.Speed.Value < 0.6f)
                    {
                        D.Stage.Value = 2;
                        // The wait lasts 9–13 s. The figure appears 5 s before it ends, and the
                        // train starts when it expires.
                        waitUntil = ServerTime + Random.Range(9f, 13f);
                        D.ServerSetObjective("Bekleyin. Çan çalıyor ama tren yok...");
                    }
                    break;
                case 6:     // motor arızalı - tren yaklaşıyor
                    trainX += trainSpeed * dt;
                    D.F1.Value = trainX;
                    // Repairing the engine (EngineBroken reset elsewhere) lifts the pinned
                    // barrier, so the bus can drive off the rails before the train arrives.
                    if (!Bus.EngineBroken.Value) Bus.ServerBarrierD = -1f;
                    // Resolves the encounter when the train front is within 7 m of the bus's
                    // lateral position; after that, the run continues as an ordinary stage-3 pass
                    // at full speed.
                    if (trainX > Bus.BusX.Value - 7f)
                    {
                        // Otobüs hâlâ raylardaysa tren çarpar
                        if (BusOnRails()) Crash();
                        else Bus.MessageRpc("Kıl payı! Tren arkanızdan... içinde yüzler vardı.");
                        D.Stage.Value = 3; trainSpeed = TrainSpeed;
                    }
                    break;
                case 2:
                    if (!figureDone && ServerTime > waitUntil - 5f) { figureDone = true; D.EventRpc((int)Type, 1, Vector3.zero, 0f); }
                    if (ServerTime > waitUntil)
                    {
                        // The train starts at -230 instead of the stall's -300. At 17 m/s, the
                        // tail clears +160 (trainX > 340) after about 33.5 s.
                        D.Stage.Value = 3; trainX = -230f;
                        D.EventRpc((int)Type, 2, Vector3.zero, 0f);
                        PickPassenger();
                    }
                    break;
                case 3:     // tren geçiyor
                    trainX += trainSpeed * dt;
                    D.F1.Value = trainX;
                    float bx = Bus.BusX.Value;
                    // Blackout fires as the front reaches 6 m short of the bus. This is where the
                    // chosen passenger is removed, matching the face shown in the train window.
                    if (!blackoutDone && trainX > bx - 6f)
                    {
                        blackoutDone = true;
                        D.FlickerRpc(2.2f);
                        D.FearRpc(Vector3.zero, 30f, 0.8f);
                        if (taken) DespawnTaken();
                    }
                    // Dışarıdaki yolcu trenin önünde kalırsa yaralanır.
                    foreach (PlayerController p in EpisodeDirector.AliveOutside())
                    {
                        Vector3 fp = p.transform.position;
                        // dd is the player's offset from the rail line along the road, and sx is
                        // their lateral position in the train's frame. Only players within 2.2 m
                        // of the rails, between the train front (+1 m) and its tail, are hurt.
                        float dd = Bus.Distance.Value + fp.z - CrossAbs;
                        float sx = fp.x + bx;
                        if (Mathf.Abs(dd) < 2.2f && sx < trainX + 1f && sx > trainX - TrainLen)
                            D.ServerHurt(p, fp + Vector3.left * 3f, 3f, "{0} trenin önünde kaldı!");
                    }
                    // The pass ends when the tail (front minus TrainLen) is past 160. The stall
                    // variant goes straight to stage 5; the normal one waits at a still-closed
                    // barrier.
                    if (trainX - TrainLen > 160f)
                    {
                        if (Stall) { D.Stage.Value = 5; Bus.ServerBarrierD = -1f; if (taken) Bus.MessageRpc("Işıklar yandı... bir koltuk boş. Trenin penceresindeki yüzü tanıdınız mı?"); D.ServerSetObjective(""); break; }
                        D.Stage.Value = 4; stage4Since = ServerTime;
                        if (taken) Bus.MessageRpc("Işıklar yandı... bir koltuk boş. Trenin penceresindeki yüzü tanıdınız mı?");
                        D.ServerSetObjective("Tren geçti ama bariyer inik kaldı. Çan hâlâ çalıyor. Yol kenarında sarı bir kutu yanıp sönüyor...");
                    }
                    break;
                case 4:     // waiting at closed barrier; it opens by itself after the wait
                    // Solo: bekleme 45 sn, ekipte 90 sn.
                    if (ServerTime - stage4Since > (BusState.Solo ? 45f : 90f)) OpenBarrier(null);
                    break;
                // Finishes once the bus front is 30 m beyond the rails.
                case 5: if (Bus.Distance.Value + 6.2f > CrossAbs + 30f) { Bus.MessageRpc("Çan arkanızda hâlâ çalıyor... ama geçit sisin içinde kayboldu."); D.ServerFinish(true); } break;
            }
            // Runs after the switch on every tick. OpenBarrier does nothing when the stage is
            // already 5 or 6, but ServerFinish is still called.
            if (ServerTime > 300f) { OpenBarrier(null); D.ServerFinish(true); }   // safety
        }

        private void Crash()
        {
            // Guarded so that a repeated call cannot stack damage or teleports.
            if (crashed) return;
            crashed = true;
            D.EventRpc((int)Type, 4, Vector3.zero, 0f);
            Bus.Damage.Value += 35f;
            Bus.LightsOn.Value = false;
            foreach (PlayerController p in EpisodeDirector.AliveInside())
                D.ServerHurt(p, p.transform.position + Vector3.left * 2f, 2f, "");
            // Clears the engine failure and barrier before teleporting. The new Distance of
            // CrossAbs + 11.2 puts the rear at CrossAbs + 5, clear of the 1.7 m rail band.
            Bus.EngineBroken.Value = false;
            Bus.ServerBarrierD = -1f;
            Bus.ServerTeleport(CrossAbs + 6.2f + 5f, D.Segment.Value);
            Bus.MessageRpc("TREN ÇARPTI! Otobüs raylardan savruldu. Camlar paramparça...");
        }

        private void PickPassenger()
        {
            // Pick a random seated passenger
            Passenger pick = null;
            foreach (Passenger p in Passenger.All)
            {
                if (p == null || !p.IsSpawned || p.CurrentState != PassengerState.Seated) continue;
                // The first eligible passenger is always chosen, and each later one replaces it on
                // a coin flip. With three eligible, the last is kept half the time.
                if (pick == null || Random.value < 0.5f) pick = p;
            }
            // With no seated passenger, taken stays false, so later "empty seat" messages and
            // DespawnTaken are skipped.
            if (pick == null) return;
            taken = true;
            takenId = pick.NetworkObjectId;
            D.I1.Value = pick.Look.Value;
            // I1 and I2 tell clients which look to build in the train window and when to build it.
            D.I2.Value = 1;
        }

        private void DespawnTaken()
        {
            foreach (Passenger p in Passenger.All)
                if (p != null && p.IsSpawned && p.NetworkObjectId == takenId)
                {
                    // A mimic taken by the train still counts toward MimicsCaught before it is
                    // despawned.
                    if (p.IsMimic) Bus.MimicsCaught.Value++;
                    p.NetworkObject.Despawn(true);
                    return;
                }
        }

        private void OpenBarrier(PlayerController by)
        {
            // Stage 5 or above means the barrier is already open or the stall run is active; this
            // prevents a double open from the box and the timer.
            if (D.Stage.Value >= 5) return;
            D.Stage.Value = 5;
            Bus.ServerBarrierD = -1f;
            D.EventRpc((int)Type, 3, BoxBus(), 0f);
            if (by != null) Bus.MessageRpc(by.DisplayName + " bariyeri kaldırdı. Çan sustu.");
            D.ServerSetObjective("Bariyer kalktı. Çan sustu... şimdilik.");
        }

        public override void ServerUse(ulong sender, int item, int action)
        {
            // Works only during the post-train wait (stage 4), for a living player within 3.2 m of
            // the box.
            if (item != ItemBox || D.Stage.Value != 4) return;
            PlayerController p = PlayerController.Of(sender);
            if (p == null || p.IsDead) return;
            if (Vector3.Distance(p.transform.position, BoxBus()) > 3.2f) return;
            OpenBarrier(p);
        }

        // ---------------- client ----------------

        public override void ClientBegin()
        {
            RoadView rv = RoadView.Instance;
            Transform z = rv != null ? rv.ZoneRoot(RoadView.Zone.Crossing) : null;
            // Resets client smoothing so a new run starts with raised arms and the train parked at
            // -400.
            armUp = 1f; smoothTrain = -400f;
            if (z != null)
            {
                box = new GameObject("SalterKutusu").transform;
                box.SetParent(z, false);
                box.localPosition = new Vector3(BoxLocal.x, -0.75f, BoxLocal.z);
                MatLib.Visual(PrimitiveType.Cube, box, new Vector3(0f, 1.1f, 0f), new Vector3(0.6f, 0.8f, 0.4f), new Color(0.75f, 0.6f, 0.08f), 0.25f, "Kutu");
                MatLib.Visual(PrimitiveType.Cube, box, new Vector3(-0.32f, 1.15f, 0f), new Vector3(0.06f, 0.5f, 0.08f), new Color(0.1f, 0.1f, 0.1f), 0f, "Kol");
                MatLib.Visual(PrimitiveType.Cylinder, box, new Vector3(0f, 0.35f, 0f), new Vector3(0.1f, 0.35f, 0.1f), new Color(0.25f, 0.25f, 0.27f), 0f, "Ayak");
                // The interaction prompt and the 3 s hold time apply only in stage 4; otherwise
                // the box shows a plain label with zero hold time.
                WorldItem.Create(box, new Vector3(0f, 1.1f, 0f), new Vector3(1.2f, 1.4f, 1.2f), ItemBox,
                    delegate(PlayerController p) { return D.Stage.Value == 4 ? "[E basılı tut] BARİYERİ KALDIR" : "Geçit şalter kutusu"; },
                    delegate(PlayerController p) { return D.Stage.Value == 4 ? 3f : 0f; });
            }
            // Train pass sound source sits on CrossingTrain (follows movement)
            if (rv != null && rv.CrossingTrain != null)
            {
                passSrc = rv.CrossingTrain.gameObject.GetComponent<AudioSource>();
                // Reuses an existing AudioSource on the train object if there is one, so repeated
                // runs do not stack components.
                if (passSrc == null) passSrc = rv.CrossingTrain.gameObject.AddComponent<AudioSource>();
                passSrc.clip = GameAssets.Clip("train_pass");
                passSrc.loop = true;
                passSrc.spatialBlend = 0.6f;
                // Starts silent; ClientTick raises the volume by distance while the train is
                // moving.
                passSrc.volume = 0f;
                passSrc.dopplerLevel = 0f;
            }
        }

        public override void ClientEnd()
        {
            RoadView rv = RoadView.Instance;
            if (rv != null)
            {
                if (rv.CrossingBell != null) rv.CrossingBell.Stop();
                if (rv.CrossingTrain != null) rv.CrossingTrain.localPosition = new Vector3(-400f, 0f, 0f);
                SetLamps(rv, false, 0);
                if (rv.CrossingArms != null)
                    foreach (Transform a in rv.CrossingArms) if (a != null) a.localRotation = Quaternion.Euler(0f, 0f, (a.localPosition.x > 0 ? -1f : 1f) * 80f);
            }
            if (passSrc != null) passSrc.Stop();
            if (box != null) Destroy(box.gameObject);
            if (figure != null) Destroy(figure.gameObject);
            if (takenRig != null) Destroy(takenRig.gameObject);
            box = null; figure = null; takenRig = null;
        }

        private static void SetLamps(RoadView rv, bool on, int phase)
        {
            if (rv.CrossingLamps == null) return;
            // Lamps alternate by index parity: with phase 0 the even lamps are lit, with phase 1
            // the odd ones. The material is assigned only when it differs.
            Material on_m = MatLib.Get(new Color(1f, 0.08f, 0.05f), 4f), off_m = MatLib.Get(new Color(0.18f, 0.03f, 0.02f), 0f);
            for (int i = 0; i < rv.CrossingLamps.Length; i++)
            {
                Renderer r = rv.CrossingLamps[i];
                if (r == null) continue;
                Material m = on && (i % 2) == phase ? on_m : off_m;
                if (r.sharedMaterial != m) r.sharedMaterial = m;
            }
            if (rv.CrossingLights != null)
                foreach (Light l in rv.CrossingLights)
                    if (l != null) l.intensity = on ? (phase == 0 ? 2.6f : 1.2f) : 0f;
        }

        /// <summary>
        /// Client-only smoothing state: smoothTrain trails D.F1, and armUp runs from 0 (arm down)
        /// to 1 (arm raised).
        /// </summary>
        private float smoothTrain = -400f, armUp = 1f;

        public override void ClientTick(float dt)
        {
            RoadView rv = RoadView.Instance;
            if (rv == null) return;
            int st = D.Stage.Value;
            bool stall = D.Mode.Value == 1;
            // Arms come down through stages 1–4 only in the normal variant; warn also covers the
            // stall variant's approach and pass.
            bool shut = !stall && st >= 1 && st <= 4;                      // stall variant: barrier never comes down
            bool warn = shut || (stall && (st == 6 || st == 3));
            // At 0.5 per second, a full swing between raised and lowered takes 2 s.
            armUp = Mathf.MoveTowards(armUp, shut ? 0f : 1f, dt * 0.5f);
            if (rv.CrossingArms != null)
                foreach (Transform a in rv.CrossingArms)
                    if (a != null) a.localRotation = Quaternion.Euler(0f, 0f, (a.localPosition.x > 0 ? -1f : 1f) * 80f * armUp);
            // Beacons (red) and bell on during waits
            bool beacons = warn || (stall && st == 1);
            // Blink phase: the normal variant flips every 0.5 s on a 1 s cycle, while the stall
            // variant flips every 0.3 s on a faster 0.6 s cycle.
            int ph = (Mathf.Repeat(Time.time, stall ? 0.6f : 1f) < (stall ? 0.3f : 0.5f)) ? 0 : 1;
            SetLamps(rv, beacons, ph);
            if (rv.CrossingBell != null)
            {
                bool rings = warn || (stall && st == 1);
                if (rings && !rv.CrossingBell.isPlaying && rv.CrossingBell.clip != null) rv.CrossingBell.Play();
                rv.CrossingBell.volume = rings ? 0.9f * GameSettings.Sfx : 0f;
                rv.CrossingBell.pitch = st == 3 || st == 6 ? 1.18f : 1f;   // train mode → faster/higher
            }
            if (rv.CrossingTrain != null)
            {
                // Once the pass ends (stages 4–5), the train is parked far off at 800 instead of
                // being returned to the start.
                float target = st == 3 || st == 6 ? D.F1.Value : -400f;
                if (st == 4 || st == 5) target = 800f;
                // A jump of more than 30 m snaps instead of sliding. Otherwise the train is
                // advanced by the expected speed and eased toward the networked position, which
                // hides gaps between updates.
                if (Mathf.Abs(smoothTrain - target) > 30f) smoothTrain = target;
                else smoothTrain = Mathf.Lerp(smoothTrain + (st == 6 ? 12f * dt : st == 3 ? TrainSpeed * dt : 0f), target, 3f * dt);
                rv.CrossingTrain.localPosition = new Vector3(smoothTrain, 0f, 0f);
                if (passSrc != null && passSrc.clip != null)
                {
                    // Measures from 90 m behind the front, which is half of TrainLen. Volume is
                    // full within 90 m and fades to zero at 210 m; for example, d = 150 gives 1 −
                    // 60/120 = 0.5.
                    float d = Mathf.Abs(smoothTrain - 90f - (RoadView.Instance != null ? RoadView.Instance.SmoothBusX : 0f));
                    float a = (st == 3 || st == 6) ? Mathf.Clamp01(1f - (d - 90f) / 120f) : 0f;
                    if (a > 0.01f && !passSrc.isPlaying) passSrc.Play();
                    passSrc.volume = a * GameSettings.Sfx;
                    passSrc.transform.position = rv.CrossingTrain.position;
                }
                // Taken passenger shows up in a train window
                if (D.I2.Value == 1 && takenRig == null && rv.TrainWindowSpots != null && rv.TrainWindowSpots.Length > 0)
                {
                    takenRig = new GameObject("TrendekiYolcu").transform;
                    takenRig.SetParent(rv.TrainWindowSpots[0], false);
                    CharacterRig rig = CharacterRig.Spawn(CharacterLibrary.Passenger(D.I1.Value), takenRig, 1.72f);
                    if (rig != null)
                    {
                        rig.Recolor(new Color(0.75f, 0.78f, 0.85f), 0.45f);
                        rig.Anim.Play("idle", 0f, 0f, 0.3f); rig.Anim.Freeze();
                        rig.HeadExtra = Quaternion.Euler(8f, 0f, 14f);
                        rig.Glow(new Color(0.15f, 0.16f, 0.2f));
                    }
                }
            }
            if (figure != null)
            {
                // Keeps the figure on the rails each frame relative to the smoothed bus position.
                // When its 4.2 s run out, it vanishes under a brief lamp flicker.
                figure.position = EpisodeUtil.RoadToBus(CrossAbs + 0.2f, (RoadView.Instance != null ? RoadView.Instance.SmoothBusX : 0f) + 0.6f, -0.7f);
                if (Time.time > figureUntil)
                {
                    HorrorDirector.FlickerUntil = Mathf.Max(HorrorDirector.FlickerUntil, Time.time + 0.5f);
                    Destroy(figure.gameObject); figure = null;
                }
            }
        }

        public override void ClientEvent(int code, Vector3 pos, float f)
        {
            SoundFx sfx = SoundFx.Instance; RoadView rv = RoadView.Instance;
            switch (code)
            {
                case 1:     // figure on tracks
                    // Replaces any figure still showing, so a repeated event does not leave an
                    // orphaned object.
                    if (figure != null) Destroy(figure.gameObject);
                    figure = new GameObject("RaydakiFigur").transform;
                    figure.rotation = Quaternion.LookRotation(Vector3.back);
                    // The figure faces backward along the road and plays a random stinger from 1
                    // to 3, since Random.Range's integer upper bound is exclusive.
                    CharacterRig r = CharacterRig.Spawn(CharacterLibrary.Named("mon_mannequin", "mon_drake"), figure, 1.9f);
                    if (r != null)
                    {
                        r.Recolor(new Color(0.85f, 0.85f, 0.82f), 0.5f);
                        r.Anim.Play("idle", 0f, 0f, 0.6f); r.Anim.Freeze();
                        r.HeadExtra = Quaternion.Euler(10f, 0f, 48f); r.NeckStretch = 0.12f;
                    }
                    figureUntil = Time.time + 4.2f;
                    if (sfx != null) sfx.PlayUINamed("stinger_" + Random.Range(1, 4), 0.55f);
                    break;
                case 2:     // train horn
                    // Plays the horn 60 m ahead of the train front on its side, so it is heard
                    // before the train arrives.
                    if (sfx != null && rv != null && rv.CrossingTrain != null) sfx.PlayNamed("train_horn", rv.CrossingTrain.position + new Vector3(-60f, 3f, 0f), 1f, 0.92f, 300f);
                    if (PlayerController.Local != null) PlayerController.Local.Shake(0.2f);
                    break;
                case 3:     // shalter click
                    // pos is the server's BoxBus position, so the click sounds at the box.
                    if (sfx != null) sfx.PlayNamed("ratchet", pos, 1f, 0.7f, 20f);
                    break;
                case 4:     // crash
                    if (sfx != null) { sfx.PlayUINamed("crash", 1f); sfx.PlayUINamed("glass_break", 1f); sfx.PlayUINamed("train_horn", 0.9f); }
                    GameUI.Flash(new Color(1f, 1f, 1f, 0.9f));
                    if (PS1Screen.Instance != null) PS1Screen.Instance.Fear = 1f;
                    if (PlayerController.Local != null) PlayerController.Local.Shake(1f);
                    HorrorDirector.FlickerUntil = Mathf.Max(HorrorDirector.FlickerUntil, Time.time + 2f);
                    if (HorrorDirector.Instance != null) HorrorDirector.Instance.LocalRearWindowSmash();
                    break;
            }
        }

        /// <summary>
        /// Only the active pass (stage 3) and the wait before it (stage 2) count as danger, and
        /// players outside during the pass get the highest value.
        /// </summary>
        public override float LocalDanger(PlayerController me)
        {
            int st = D.Stage.Value;
            if (st == 3) return me.IsOutside ? 1.0f : 0.6f;
            if (st == 2) return 0.35f;
            return 0f;
        }
    }
}
