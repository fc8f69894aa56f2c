/*
 * Runs the tunnel episode as a server-side state machine. ServerTick writes the mode, position and
 * wall side into D, and the client methods read them back to show, animate and sound the creature.
 * ServerTick holds in stage 0 until the bus enters the tunnel. The creature then chases from
 * behind (mode 1), runs alongside with window lunges (modes 2 and 4), moves to the ceiling for
 * bangs and a blackout (mode 3), and stops in mode 6. Driving too slowly in modes 2 or 3 triggers
 * an in-bus chase (mode 5), and past the tunnel's end one seated passenger may be lost before the
 * episode finishes.
 */
using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// Tünel. Bir şey tünel duvarında otobüsün peşinden koşar, yanınıza gelip pencerelerden atılır,
    /// sonra tavana çıkar ve ışıklar söner. Fazla yavaşlarsanız arka camı kırıp içeri girer.
    /// Tünelden çıkınca bir yolcu kaybolabilir.
    /// </summary>
    public class EpTunnel : Episode
    {
        float tStart, tEnd;
        /// <summary>
        /// Server-side timers: slowTimer adds up seconds spent too slow, modeTimer counts down the
        /// current mode's length, nextLunge and nextBang hold ServerTime deadlines, and
        /// attackCooldown blocks a new breach after a chase ends.
        /// </summary>
        float slowTimer, nextLunge, modeTimer, nextBang, attackCooldown;
        bool blackoutDone, vanishDone;
        /// <summary>
        /// Either -1 or 1, the tunnel wall the creature uses; it is copied to D.I1 so the client
        /// can turn the window pose toward the bus.
        /// </summary>
        int side;
        Vector3 pos;

        CharacterRig rig;
        Transform holder;
        /// <summary>
        /// Client-side smoothed copy of D.P; LocalDanger also measures distance from it.
        /// </summary>
        Vector3 smooth;
        AudioSource skitter;

        public override EpisodeType Type => EpisodeType.Tunnel;
        public override string Title => "TÜNEL";

        /// <summary>
        /// Negative before the tunnel. With Len 460, the fractions used in ServerTick fall at 253
        /// (ceiling), about 285 (blackout) and about 396 (end of the run), and the episode finishes
        /// past 480.
        /// </summary>
        float TunnelRel => Bus.Distance.Value - (SegStartD + 150f);
        float Len => 460f;

        /// <summary>
        /// Begins once rel reaches 105; ServerTick then holds in stage 0 until TunnelRel is
        /// non-negative.
        /// </summary>
        public override bool ShouldStart(float rel) => rel >= 105f;

        public override void ServerBegin()
        {
            side = Random.value < 0.5f ? -1 : 1;
            D.I1.Value = side;
            D.Mode.Value = 0; D.Stage.Value = 0;
            blackoutDone = vanishDone = false;
            slowTimer = 0f; attackCooldown = 0f;
            D.ServerSetObjective("Tünel. Arkada, duvarlarda bir şey... Hız kesmek iyi bir fikir mi?");
        }

        /// <summary>
        /// D.Mode is what ClientTick reads to choose visibility, animation and sound volume.
        /// </summary>
        void SetMode(int m, float timer = 0f) { D.Mode.Value = m; modeTimer = timer; }

        public override void ServerTick(float dt)
        {
            float r = TunnelRel;
            float f = r / Len;
            float v = Bus.Speed.Value;
            int mode = D.Mode.Value;
            // Both timers count down on every tick in every mode; modeTimer is only checked in
            // modes 4 and 5, and attackCooldown only by the breach check.
            modeTimer -= dt;
            attackCooldown -= dt;
            if (D.Stage.Value == 0)
            {
                if (r >= 0f)
                {
                    D.Stage.Value = 1;
                    D.FlickerRpc(1.2f);
                    D.SoundRpc("tunnel_rumble", new Vector3(0, 1, 8), 1f, 1f, 60f);
                    // The creature starts 42 behind on its wall; subtracting BusX keeps x relative
                    // to the bus, the same way sideX does below.
                    pos = new Vector3(side * 5.4f - Bus.BusX.Value, -0.7f, -42f);
                    SetMode(1, 0f);
                    // The first lunge cannot come before 9 seconds; mode 1 itself lasts about 10.9
                    // seconds, going from z -42 to -7 at 3.2 per second.
                    nextLunge = ServerTime + 9f;
                    Bus.MessageRpc("Arkada... tünel duvarında bir şey koşuyor.");
                }
                // Returning here means no movement, slow-down check or D.P write happens before
                // the tunnel.
                return;
            }
            float sideX = side * 5.4f - Bus.BusX.Value;
            switch (mode)
            {
                case 1: // try to catch up from behind
                    pos.x = Mathf.Lerp(pos.x, sideX, 2f * dt);
                    pos.z += 3.2f * dt;
                    if (pos.z > -7f)
                    {
                        SetMode(2, 0f);
                        D.ServerSetObjective("Yanınızda koşuyor. Pencerelere yaklaşıyor...");
                    }
                    break;
                case 2: // alongside, window peeking
                    var alive = EpisodeDirector.AliveInside();
                    // Idle drift along the side between z -5 and 3. With a player nearby, the
                    // target is pulled 60% toward that player's z clamped to -5..4; for example,
                    // sine 0 and a player at z 4 give -1 + 0.6*5 = 2.
                    float wantZ = Mathf.Sin(ServerTime * 0.45f) * 4f - 1f;
                    PlayerController nearP = EpisodeDirector.Nearest(alive, new Vector3(sideX, 0, pos.z), out _);
                    if (nearP != null) wantZ = Mathf.Lerp(wantZ, Mathf.Clamp(nearP.transform.position.z, -5f, 4f), 0.6f);
                    pos.x = Mathf.Lerp(pos.x, side * 3f, 2f * dt);
                    pos.z = Mathf.MoveTowards(pos.z, wantZ, 2.2f * dt);
                    // Lunges only happen in the first 55% of the tunnel; past that, the branch
                    // below sends the creature to the ceiling.
                    if (ServerTime > nextLunge && f < 0.55f)
                    {
                        nextLunge = ServerTime + Random.Range(7f, 11f);
                        // prefer a pose that looks THROUGH a window
                        int pick = 0; float best = 99f;
                        // Chooses the window whose z is nearest the creature, skipping windows
                        // beyond z 3.2 on the positive side; if every window is skipped, pick
                        // stays 0.
                        for (int i = 0; i < BusBuilder.WindowZ.Length; i++)
                        {
                            if (side > 0 && BusBuilder.WindowZ[i] > 3.2f) continue;
                            float d = Mathf.Abs(BusBuilder.WindowZ[i] - pos.z);
                            if (d < best) { best = d; pick = i; }
                        }
                        // Places the pose just below and slightly outside the window. The event
                        // sends the window point itself and passes side as f.
                        pos = BusBuilder.WindowOutside(side, pick) + Vector3.down * 1.2f + Vector3.right * side * 0.15f;
                        // Mode 4 lasts 1.6 seconds, then case 4 drops the creature back to x
                        // side*3 at its current z.
                        SetMode(4, 1.6f);
                        D.EventRpc((int)Type, 4, BusBuilder.WindowOutside(side, pick), side);
                        D.FearRpc(pos, 5f, 0.9f);
                    }
                    if (f >= 0.55f)
                    {
                        pos = new Vector3(0f, 2.65f, 5.7f);   // jump to ceiling
                        SetMode(3, 0f);
                        // Zero makes the first bang fire on the next tick.
                        nextBang = 0f;
                        Bus.MessageRpc("Tavanda! Üstümüzde bir şey var...");
                    }
                    break;
                case 4: // in-window lunge ends: back to position
                    if (modeTimer <= 0f) { pos = new Vector3(side * 3f, -0.7f, pos.z); SetMode(2, 0f); }
                    break;
                case 3: // above: bangs, then blackout
                    // Creeps backward along the roof toward z -5.7 at 1.1 per second, sending a
                    // bang every 0.45 to 0.9 seconds.
                    pos.z = Mathf.MoveTowards(pos.z, -5.7f, 1.1f * dt);
                    if (ServerTime > nextBang)
                    {
                        nextBang = ServerTime + Random.Range(0.45f, 0.9f);
                        D.EventRpc((int)Type, 1, new Vector3(Random.Range(-0.6f, 0.6f), 2.7f, pos.z), 0f);
                    }
                    // blackoutDone keeps the lights-off step and its messages to a single time,
                    // even if the creature returns to the ceiling after a chase.
                    if (!blackoutDone && f >= 0.62f)
                    {
                        blackoutDone = true;
                        Bus.LightsOn.Value = false;
                        Bus.MessageRpc("Işıklar söndü! Tavandan tırnak sesleri...");
                        D.ServerSetObjective("Zifiri karanlık. Ön taraftaki şalter... ve çıkış ışığı ileride.");
                    }
                    if (f >= 0.86f)
                    {
                        // Mode 6 has no case in this switch and lies outside the client's visible
                        // range of 1..5, so the creature stops moving and is hidden.
                        SetMode(6, 0f);
                        D.EventRpc((int)Type, 2, pos, 0f);
                    }
                    break;
                case 5: // chase inside the bus (after a "slow-down" reaction)
                    var a2 = EpisodeDirector.AliveInside();
                    PlayerController c = EpisodeDirector.Nearest(a2, pos, out float dC);
                    if (c != null && modeTimer > 0f)
                    {
                        Vector3 dir = (c.transform.position - pos); dir.y = 0;
                        // Moves up to 5.5 per second but never farther than the remaining
                        // distance, so it cannot overshoot; x is held within -1..1 and y is kept
                        // at the floor.
                        pos += dir.normalized * Mathf.Min(5.5f * dt, dir.magnitude);
                        pos.x = Mathf.Clamp(pos.x, -1f, 1f);
                        pos.y = 0f;
                        // A hit zeroes modeTimer, so the block below ends the chase in this same
                        // tick, allowing one hit per breach.
                        if (dC < 1f) { D.ServerHurt(c, pos, 2.5f, "Tüneldeki şey içeri girdi ve {0}'e saldırdı!"); modeTimer = 0f; }
                    }
                    // Ends the chase after 4 seconds, on a hit, or when no live player is inside.
                    // Event 3 with f 0 plays the drop sound, and the 18-second cooldown prevents
                    // an immediate second breach.
                    if (modeTimer <= 0f || c == null)
                    {
                        D.EventRpc((int)Type, 3, new Vector3(0f, 1.4f, -6.2f), 0f);
                        pos = new Vector3(side * 3f, -0.7f, -6f);
                        SetMode(2, 0f);   // yanımıza döner; f >= 0.55 ise oradan yine tavana çıkar
                        attackCooldown = 18f;
                    }
                    break;
            }
            // reaction-based slow-down attack (only while not in another mode)
            if ((mode == 2 || mode == 3) && v < 3f && r > 0f && f < 0.9f)
            {
                // Uses mode as read at the start of the tick, so a chase that just ended cannot
                // re-trigger here. The breach needs more than 7 seconds below speed 3 solo, or 4
                // seconds with a crew, plus an expired cooldown. Driving faster drains slowTimer
                // at one second per second instead of resetting it.
                slowTimer += dt;
                if (slowTimer > (BusState.Solo ? 7f : 4f) && attackCooldown <= 0f)
                {
                    slowTimer = 0f;
                    pos = new Vector3(0f, 0f, -5.8f);
                    SetMode(5, 4f);
                    D.EventRpc((int)Type, 3, new Vector3(0f, 1.4f, -6.2f), 1f);   // breach!
                    D.FearRpc(pos, 14f, 1f);
                    Bus.MessageRpc("Arka cam patladı! İÇERİDE!");
                }
            }
            else slowTimer = Mathf.Max(0f, slowTimer - dt);
            // Published on every tick after stage 0; ClientTick smooths toward this value.
            D.P.Value = pos;

            // tunnel out
            if (r > Len + 20f)
            {
                // vanishDone keeps the passenger loss and exit message to one time, while
                // ServerFinish is reached on every tick past Len + 20.
                if (!vanishDone)
                {
                    vanishDone = true;
                    Passenger vic = null;
                    // Takes the first spawned, non-mimic, seated passenger in Passenger.All. That
                    // passenger is lost 70% of the time; otherwise only a message is sent.
                    foreach (var p in Passenger.All)
                        if (p != null && p.IsSpawned && !p.IsMimic && p.CurrentState == PassengerState.Seated) { vic = p; break; }
                    if (vic != null && Random.value < 0.7f)
                    {
                        Bus.MessageRpc("Tünelden çıktınız. " + Tr.Gen(vic.DisplayName) + " koltuğu boş... sadece ayakkabıları kalmış.");
                        Bus.ServerLosePassenger(vic);
                    }
                    else Bus.MessageRpc("Tünelden çıktınız. Arka camda uzun tırnak izleri var.");
                }
                D.ServerFinish(true);
            }
        }

        // ------------------------------------------------------------------ client

        public override void ClientBegin()
        {
            // Builds the creature hidden under one holder, so ClientEnd can destroy everything
            // together. The looping skitter sound starts silent, and ClientTick sets its volume by
            // mode.
            holder = new GameObject("TuneldekiSey").transform;
            rig = CharacterRig.Spawn(CharacterLibrary.Named("mon_parasite", "mon_maynard"), holder, 1.85f);
            if (rig != null) rig.Recolor(new Color(0.12f, 0.1f, 0.1f), 0.55f);
            holder.gameObject.SetActive(false);
            skitter = holder.gameObject.AddComponent<AudioSource>();
            skitter.clip = GameAssets.Clip("skitter"); skitter.loop = true; skitter.spatialBlend = 1f;
            skitter.rolloffMode = AudioRolloffMode.Linear; skitter.maxDistance = 22f; skitter.volume = 0f;
            if (skitter.clip != null) skitter.Play();
            // Setting -1 makes ClientTick snap to the first shown position instead of sliding
            // there.
            lastMode = -1;
        }

        public override void ClientEnd() { if (holder != null) Object.Destroy(holder.gameObject); holder = null; rig = null; }

        int lastMode = -1;

        public override void ClientTick(float dt)
        {
            if (holder == null) return;
            int mode = D.Mode.Value;
            bool show = mode >= 1 && mode <= 5;
            if (holder.gameObject.activeSelf != show) holder.gameObject.SetActive(show);
            if (!show) { lastMode = mode; return; }

            Vector3 target = D.P.Value;
            // Snaps on a mode change or when the target is more than 5 away (squared 25), such as
            // a window lunge or a ceiling jump; otherwise it eases toward the target.
            if (mode != lastMode || (smooth - target).sqrMagnitude > 25f) smooth = target;
            Vector3 prev = smooth;
            smooth = Vector3.Lerp(smooth, target, 10f * dt);
            holder.position = smooth;
            int side = D.I1.Value;

            if (rig != null)
            {
                switch (mode)
                {
                    case 1: case 2:
                        holder.rotation = Quaternion.LookRotation(Vector3.forward);
                        // Crawl speed is bus speed divided by 7, clamped to 0.8..2.2; speed 14
                        // gives 2, and with no BusState the fallback 8 gives about 1.14.
                        rig.Anim.Play("crawl_fast", 0.2f, Mathf.Clamp((BusState.Instance != null ? BusState.Instance.Speed.Value : 8f) / 7f, 0.8f, 2.2f), -1f);
                        break;
                    case 3:
                        holder.rotation = Quaternion.LookRotation(Vector3.back);
                        rig.Anim.Play("low_crawl", 0.2f, 1.2f, -1f);
                        break;
                    case 4:
                        holder.rotation = Quaternion.LookRotation(new Vector3(-side, 0, 0)); // facing THROUGH the window (inward)
                        // The scream plays once on entering mode 4, not on every tick.
                        if (lastMode != 4) rig.Anim.PlayOnce("z_scream", 0.05f, 1.3f);
                        break;
                    case 5:
                        // Turns to face its movement only when it moved more than about 0.003 this
                        // frame, so a still creature keeps its last heading.
                        Vector3 d = smooth - prev; d.y = 0; if (d.sqrMagnitude > 1e-5f) holder.rotation = Quaternion.LookRotation(d);
                        rig.Anim.Play("crawl_fast", 0.1f, 1.6f, -1f);
                        break;
                }
                rig.Jitter = mode == 4 ? 6f : 0f;
            }
            if (skitter != null)
                skitter.volume = (mode == 1 || mode == 2 || mode == 5 ? 0.9f : mode == 3 ? 0.5f : 0f) * GameSettings.Sfx;
            lastMode = mode;
        }

        public override void ClientEvent(int code, Vector3 pos, float f)
        {
            var snd = SoundFx.Instance;
            var me = PlayerController.Local;
            // Codes match ServerTick's EventRpc calls: 1 is a roof bang, 2 the end of the ceiling
            // run, 3 a drop back or breach, and 4 a window lunge.
            switch (code)
            {
                case 1: // ceiling bang (roof creak planks)
                    if (snd != null) snd.PlayNamed("roof_bang", pos, 1f, Random.Range(0.85f, 1.1f), 25f);
                    // Only players inside the bus are shaken.
                    if (me != null && !me.IsOutside) me.Shake(0.25f);
                    HorrorDirector.FlickerUntil = Mathf.Max(HorrorDirector.FlickerUntil, Time.time + 0.2f);
                    break;
                case 2: if (snd != null) snd.PlayNamed("monster_screech", pos, 0.8f, 0.8f, 60f); break;
                case 3: // drop / breach
                    // f is 1 for the breach and 0 for the return drop, so 0.5 separates them.
                    if (snd != null) snd.PlayNamed(f > 0.5f ? "glass_break" : "monster_screech", pos, 1f, 1f, 30f);
                    if (f > 0.5f && HorrorDirector.Instance != null) HorrorDirector.Instance.LocalRearWindowSmash();
                    break;
                case 4: // in-window peek
                    if (snd != null) { snd.PlayNamed("stinger_" + Random.Range(1, 4), pos, 1f, 1f, 20f); snd.PlayNamed("glass_hit", pos, 1f, 1f, 15f); }
                    // f carries the wall side, and its sign picks the handprint side.
                    if (HorrorDirector.Instance != null) HorrorDirector.Instance.LocalHandprints(pos, f < 0 ? -1 : 1, 5);
                    break;
            }
        }

        public override float LocalDanger(PlayerController me)
        {
            int mode = D.Mode.Value;
            // Returns zero while hidden. Otherwise danger falls off linearly over 12 from the
            // smoothed position, times 1.2 in the chase and 0.8 otherwise; 3 away in mode 5 gives
            // 0.75 * 1.2 = 0.9.
            if (mode < 1 || mode > 5) return 0f;
            float d = Vector3.Distance(me.transform.position, smooth);
            return Mathf.Clamp01(1f - d / 12f) * (mode == 5 ? 1.2f : 0.8f);
        }
    }
}
