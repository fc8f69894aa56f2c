/*
 * Drives a gas-masked figure inside the bus. The server moves it and publishes its state through
 * D's networked fields: P for position, Yaw, Mode for what clients animate, Stage for the server's
 * own phase, I2 for the frozen pose and Holder for the grabbed client. While hunting, it freezes
 * whenever an alive player inside can see it, or, with the lights on, is looking at the camera
 * monitor; it also stays frozen during its cooldown. Otherwise it walks along the aisle to the
 * nearest eligible player and grabs them on contact. An open door at a stop makes it walk out and
 * finish. Clients build the rig, breathing audio and label in ClientBegin, smooth P every tick,
 * and destroy them in ClientEnd.
 */
using Unity.Netcode;
using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// KONTROLÖR. Arka kapının önünde gaz maskeli biri belirir. Biri ona
    /// bakarken (ya da ışıklar açıkken şoförün kamera ekranı izlenirken)
    /// kıpırdamaz ve başka bir poza geçer; bakılmayınca en yakın yolcuya
    /// yürür ve yakalarsa boğazına yapışır. Durakta kapı açılınca iner.
    /// </summary>
    public class EpInspector : Episode
    {
        /// <summary>
        /// Values are shared by Stage and Mode: Frozen 0, Hunt 1, Grab 2, Leaving 3, so the Stage
        /// of 1 set in ServerBegin means Hunt.
        /// </summary>
        enum Mode { Frozen, Hunt, Grab, Leaving }
        static readonly Vector3 RearSpot = new Vector3(0f, 0f, -5.55f);
        /// <summary>
        /// I2 indexes this array modulo its six entries.
        /// </summary>
        static readonly string[] Poses = { "point", "z_idle", "strangling", "idle_look", "clown_walk", "z_attack" };
        Vector3 pos;
        float cooldown;
        float grabTimer, nextFlicker, speedBonus;
        /// <summary>
        /// ulong.MaxValue marks that nobody is held.
        /// </summary>
        ulong grabbed = ulong.MaxValue;
        bool blackoutDone;
        int players;
        bool solo;

        CharacterRig rig;
        Transform holder;
        AudioSource breath;
        Vector3 smooth;
        /// <summary>
        /// Starting at -1 forces the first client tick to apply a pose.
        /// </summary>
        int lastMode = -1, lastPose = -1;
        float stepDist;

        public override EpisodeType Type => EpisodeType.Inspector;
        public override string Title => "KONTROLÖR";
        public override bool ShouldStart(float rel) => rel >= 55f;

        public override void ServerBegin()
        {
            // The player count is taken once at the start and sets solo and the speed and grab
            // scaling for the whole episode.
            players = EpisodeDirector.Alive().Count;
            solo = players <= 1;
            pos = RearSpot;
            D.P.Value = pos;
            D.Yaw.Value = 0f;
            D.Mode.Value = (int)Mode.Frozen;
            D.Stage.Value = 1;
            // Integer Random.Range excludes the upper bound, giving a pose from 0 to 5.
            D.I2.Value = Random.Range(0, 6);
            // For the first six seconds it stays frozen whether or not anyone is looking.
            cooldown = 6f;
            nextFlicker = ServerTime + 10f;
            blackoutDone = false;
            speedBonus = 0f;
            // Event code 0 triggers the start stinger and radio toast in ClientEvent.
            D.EventRpc((int)Type, 0, pos + Vector3.up * 1.6f, 0f);
            Bus.MessageRpc("Arka kapının önünde biri duruyor... Az önce orada kimse yoktu. Şoförün üstündeki kamera ekranı titreyerek açıldı.");
            D.ServerSetObjective("Gaz maskeli bir kontrolör. Bakarken kıpırdamıyor... Kamera ekranı da bir göz mü?");
        }

        public override void ServerTick(float dt)
        {
            cooldown -= dt;
            // Speed bonus grows 0.006 per second and caps at 1.2 after 200 seconds.
            speedBonus = Mathf.Min(1.2f, speedBonus + dt * 0.006f);
            var stage = (Mode)D.Stage.Value;
            if (stage == Mode.Hunt)
            {
                if (ServerTime > nextFlicker)
                {
                    nextFlicker = ServerTime + Random.Range(8f, 14f);
                    D.FlickerRpc(Random.Range(0.8f, 1.8f));
                }
                // Only with more than one player; blackoutDone limits the lights-out to a single
                // time.
                if (!blackoutDone && !solo && ServerTime > 38f)            // bir kez
                {
                    blackoutDone = true;
                    Bus.LightsOn.Value = false;
                    Bus.MessageRpc("Işıklar söndü. Gaz maskesinin nefesi... yaklaşıyor.");
                }
                // Leaving can start only from Hunt; stage is updated locally as well, so the
                // switch below walks out on this same tick.
                if (Bus.AtStop.Value && Bus.DoorOpen.Value)
                {
                    D.Stage.Value = (int)Mode.Leaving;
                    D.Mode.Value = (int)Mode.Leaving;
                    stage = Mode.Leaving;
                }
            }
            switch (stage)
            {
                case Mode.Grab:
                    grabTimer -= dt;
                    // When the grab ends, the figure snaps back to the rear door frozen and gets a
                    // cooldown of 8 seconds solo or 4 otherwise, while Stage stays Hunt.
                    if (grabTimer <= 0f)   // süre doldu, arka kapıya döner
                    {
                        pos = RearSpot; D.P.Value = pos; D.Yaw.Value = 0f;
                        D.Stage.Value = (int)Mode.Hunt; D.Mode.Value = (int)Mode.Frozen;
                        cooldown = solo ? 8f : 4f;
                        grabbed = ulong.MaxValue;
                    }
                    break;
                case Mode.Leaving:
                    // It first walks to the door line at x 0.3 if it is more than 0.3 behind it,
                    // then to a point 1.2 right of the door step at 1.6 per second. It finishes
                    // once within about 0.22, since the squared distance must be under 0.05.
                    var step = BusBuilder.DoorStep + Vector3.right * 1.2f;
                    var target = pos.z < BusBuilder.DoorInside.z - 0.3f ? new Vector3(0.3f, 0f, BusBuilder.DoorInside.z) : step;
                    var l = target - pos; l.y = 0f;
                    pos += l.normalized * Mathf.Min(1.6f * dt, l.magnitude);
                    if (l.sqrMagnitude > 0.001f) D.Yaw.Value = Quaternion.LookRotation(l).eulerAngles.y;
                    D.P.Value = pos;
                    if ((pos - step).sqrMagnitude < 0.05f)
                    {
                        D.EventRpc((int)Type, 2, pos + Vector3.up, 0f);
                        Bus.MessageRpc("Kontrolör indi. Koltuğun üstünde zımbalanmış bir bilet: \"GEÇERSİZ\"");
                        D.ServerFinish(true);
                    }
                    break;
                default:
                    // Default handles Hunt; past a ServerTime of 260 the episode ends as a
                    // success.
                    if (ServerTime > 260f) { D.ServerFinish(true); return; }
                    var group = EpisodeDirector.AliveInside();
                    if (group.Count == 0) { SetFrozen(); break; }
                    bool seen = false;
                    Vector3 h = pos + Vector3.up * 1.6f;
                    bool lit = EpisodeUtil.BusLit();
                    foreach (var p in group)
                    {
                        float dist = Vector3.Distance(p.transform.position, pos);
                        // A player counts as seeing it if the bus is lit, they are within 2.2, or
                        // their light reaches its head, and EpisodeUtil.Sees also passes.
                        if ((lit || dist < 2.2f || EpisodeUtil.Lights(p, h, 24f, 14f)) && EpisodeUtil.Sees(p, h, 42f, 16f))
                        { seen = true; break; }
                        // With the lights on, a player looking at the camera monitor also freezes
                        // it, with a wider check when solo.
                        if (lit)   // kamera ekranından bakan da onu görmüş sayılır
                            if (EpisodeUtil.Sees(p, Cctv.MonitorPos, solo ? 22f : 14f, 6f))
                            { seen = true; break; }
                    }
                    if (seen || cooldown > 0f) { SetFrozen(); break; }
                    // Non-driving unsalted players are preferred, then any unsalted player
                    // including the driver; salted players are never targeted.
                    var targets = group.FindAll(p => !p.IsDriving && !p.IsSalted);
                    if (targets.Count == 0) targets = group.FindAll(p => !p.IsSalted);
                    var victim = EpisodeDirector.Nearest(targets, pos, out float d);
                    if (victim == null) { SetFrozen(); break; }
                    // Any salted player within 2.4 holds it frozen.
                    if (EpisodeUtil.SaltedNear(pos, 2.4f)) { SetFrozen(); break; }
                    var tp = victim.transform.position;
                    Vector3 desired;
                    // Pathing: if more than 0.8 away in z and off the aisle centre (|x| above
                    // 0.25), it first steps to x 0; on the aisle it walks along z to the victim's
                    // row, and only then heads straight at the victim.
                    if (Mathf.Abs(pos.z - tp.z) > 0.8f && Mathf.Abs(pos.x) > 0.25f) desired = new Vector3(0f, 0f, pos.z);
                    else if (Mathf.Abs(pos.z - tp.z) > 0.8f) desired = new Vector3(0f, 0f, tp.z);
                    else desired = new Vector3(tp.x, 0f, tp.z);
                    var dir = desired - pos; dir.y = 0f;
                    // Example: in the dark with bonus 0.3 and two players, (2.1 + 0.3) × 0.85 =
                    // 2.04 per second.
                    float sp = (lit ? 1.5f : 2.1f) + speedBonus;
                    if (solo) sp *= 0.6f;
                    else if (players == 2) sp *= 0.85f;
                    if (dir.sqrMagnitude > 0.0001f)
                    {
                        pos += dir.normalized * Mathf.Min(sp * dt, dir.magnitude);
                        D.Yaw.Value = Quaternion.LookRotation(dir).eulerAngles.y;
                    }
                    // Clamping keeps it inside the bus interior bounds and on the floor.
                    pos.x = Mathf.Clamp(pos.x, -1.1f, 1.1f); pos.z = Mathf.Clamp(pos.z, -5.7f, 5.4f); pos.y = 0f;
                    D.P.Value = pos;
                    D.Mode.Value = (int)Mode.Hunt;
                    // d comes from Nearest, measured before this tick's move.
                    if (d < 0.95f)            // yakaladı
                    {
                        D.Stage.Value = (int)Mode.Grab;
                        D.Mode.Value = (int)Mode.Grab;
                        // The grab lasts 3.5 seconds solo and 2.6 otherwise; Holder tells clients
                        // who is held.
                        grabTimer = solo ? 3.5f : 2.6f;
                        grabbed = victim.OwnerClientId;
                        D.Holder.Value = grabbed;
                        var look = tp - pos; look.y = 0f;
                        if (look.sqrMagnitude > 0.001f) D.Yaw.Value = Quaternion.LookRotation(look).eulerAngles.y;
                        D.EventRpc((int)Type, 1, pos + Vector3.up * 1.5f, 0f);
                        D.ServerHurt(victim, pos, 2.6f, "Kontrolör {0}'in boğazına yapıştı!");
                    }
                    break;
            }
        }

        /// <summary>
        /// The pose changes only when entering Frozen. Adding 1 to 4 modulo 6 always yields a
        /// different pose: for example, 5 + 3 = 8 gives 2.
        /// </summary>
        void SetFrozen()
        {
            if (D.Mode.Value != (int)Mode.Frozen)
            {
                D.Mode.Value = (int)Mode.Frozen;
                D.I2.Value = (D.I2.Value + Random.Range(1, 5)) % 6;   // başka bir poza geç
            }
        }

        public override void ClientBegin()
        {
            // The camera monitor stays on for the episode; ClientTick ticks it and ClientEnd turns
            // it off.
            Cctv.On();
            holder = new GameObject("Kontrolor").transform;
            rig = CharacterRig.Spawn(CharacterLibrary.Named("mon_gasmask", "mon_drake"), holder, 2.05f);
            if (rig != null) rig.Recolor(new Color(0.15f, 0.15f, 0.17f), 0.3f);
            breath = holder.gameObject.AddComponent<AudioSource>();
            breath.clip = GameAssets.Clip("gasmask_breath"); breath.loop = true;
            breath.spatialBlend = 1f; breath.rolloffMode = AudioRolloffMode.Linear;
            breath.minDistance = 0.5f; breath.maxDistance = 9f; breath.volume = 0.9f * GameSettings.Sfx;
            if (breath.clip) breath.Play();
            WorldItem.Create(holder, new Vector3(0f, 1.1f, 0f), new Vector3(0.7f, 2f, 0.7f), 0,
                _ => "KONTROLÖR\n<size=18>Gözünü ondan ayırma.</size>").name = "KontrolorDokunma";
            // Starting smooth at the networked position avoids a glide from the origin on the
            // first tick.
            smooth = D.P.Value; lastMode = -1; lastPose = -1;
        }

        public override void ClientEnd()
        {
            Cctv.Off();
            if (holder) Object.Destroy(holder.gameObject);
            holder = null; rig = null;
        }

        public override void ClientTick(float dt)
        {
            Cctv.Tick();
            if (holder == null) return;
            Vector3 tp = D.P.Value; int m = D.Mode.Value;
            Vector3 prevSmooth = smooth;
            // More than 3 units away (squared 9) snaps to the new position; otherwise it eases in
            // at 14 × dt.
            smooth = (tp - smooth).sqrMagnitude > 9f ? tp : Vector3.Lerp(smooth, tp, 14f * dt);
            holder.position = smooth;   // pos zemin seviyesinde
            // Frozen turns instantly to the published yaw; other modes slerp.
            holder.rotation = Quaternion.Slerp(holder.rotation, Quaternion.Euler(0f, D.Yaw.Value, 0f), m == (int)Mode.Frozen ? 1f : 10f * dt);
            if (rig != null)
            {
                if (m == (int)Mode.Frozen)
                {
                    // poz başına bir kez: rastgele bir anda durdurulmuş poz ve eğik bir kafa
                    if (lastMode != (int)Mode.Frozen || D.I2.Value != lastPose)
                    {
                        // Abs and modulo keep the index in range. The animation starts at a random
                        // point between 0.25 and 0.75 and is then frozen, and it is reapplied only
                        // on entering Frozen or when I2 changes.
                        rig.Anim.Play(Poses[Mathf.Abs(D.I2.Value) % Poses.Length], 0f, 0f, Random.Range(0.25f, 0.75f));
                        rig.Anim.Freeze();
                        rig.HeadExtra = Quaternion.Euler(Random.Range(-15f, 25f), Random.Range(-35f, 35f), Random.Range(-40f, 40f));
                        lastPose = D.I2.Value;
                        // yakından bakan oyuncunun korkusu artar
                        var lp = PlayerController.Local;
                        // A local player within 2.2 when a new pose appears gets fear raised to at
                        // least 0.6.
                        if (lp != null && Vector3.Distance(lp.transform.position, smooth) < 2.2f && PS1Screen.Instance != null)
                            PS1Screen.Instance.Fear = Mathf.Max(PS1Screen.Instance.Fear, 0.6f);
                    }
                }
                else if (m == (int)Mode.Hunt) { rig.Anim.Play("clown_walk", 0.05f, 1.5f); rig.HeadExtra = Quaternion.Euler(10f, 0f, 25f); }
                else if (m == (int)Mode.Grab)
                {
                    // The strangle plays once, on entering Grab.
                    if (lastMode != (int)Mode.Grab) rig.Anim.PlayOnce("strangling", 0.1f, 1.4f);
                    rig.HeadExtra = Quaternion.identity;
                }
                else { rig.Anim.Play("walk", 0.3f, 0.8f); rig.HeadExtra = Quaternion.Euler(0f, 0f, 20f); }
            }
            // metal ayak sesi: hareket ettikçe
            var step = smooth - prevSmooth; step.y = 0f;
            // A metal step sound, one of three variants, plays every 0.75 units of smoothed
            // horizontal travel.
            stepDist += step.magnitude;
            if (stepDist > 0.75f)
            {
                stepDist = 0f;
                if (SoundFx.Instance != null)
                    SoundFx.Instance.PlayVariant("step_metal", 3, smooth, 0.9f, 14f);
            }
            // nefes hacmini ana ses ayarından takip ettir
            if (breath != null) breath.volume = 0.9f * GameSettings.Sfx;
            // Saved last so the branches above compare against the previous tick's mode.
            lastMode = m;
        }

        /// <summary>
        /// Codes match the server's EventRpc calls: 0 at the start, 1 on a grab, 2 on leaving.
        /// </summary>
        public override void ClientEvent(int code, Vector3 pos, float f)
        {
            var fx = SoundFx.Instance;
            switch (code)
            {
                case 0:   // başlangıç: telsiz + kamera
                    if (fx != null) { fx.PlayNamed("stinger_2", pos, 1f, 0.8f, 25f); fx.PlayNamed("ticket_punch", pos, 1f, 1f, 15f); }
                    // Extends the flicker to at least 1.2 seconds from now without shortening a
                    // longer one.
                    HorrorDirector.FlickerUntil = Mathf.Max(HorrorDirector.FlickerUntil, Time.time + 1.2f);
                    GameUI.Toast("Radyo: \"...bilet kontrolü... biletler lütfen...\"");
                    break;
                case 1:   // yakalandı
                    if (fx != null) { fx.PlayNamed("stinger_3", pos, 1f, 1f, 25f); fx.PlayNamed("choke", pos, 1f, 1f, 15f); }
                    break;
                case 2:   // indi
                    if (fx != null) fx.PlayNamed("ticket_punch", pos, 1f, 0.7f, 15f);
                    break;
            }
        }

        public override float LocalDanger(PlayerController me)
        {
            float d = Vector3.Distance(me.transform.position, smooth);
            // Uses the client-side smoothed position: distance 0 clamps to 1, 3.5 gives 0.6, and
            // 7.7 or more gives 0.
            return Mathf.Clamp01(1.1f - d / 7f);
        }
    }
}
