/*
 * Runs the final episode as a server-driven stage machine and rebuilds its depot scene on each
 * client. On the server, D.Stage moves from 1 (riding to the last stop) to 2 (gate locked, shadows
 * spawning) to 3 (switch thrown, gate open). From there it either ends the round or opens the
 * depot scene at 5, then 6 (radio lines play once someone reaches the desk) and 7 (choice made,
 * ending pending). Clients read the same stage in prompts, lamp colour and head turning, and react
 * to EventRpc codes 0, 5, 60+, 70, 71 and 90 in ClientEvent. The desk position comes from
 * DeskServer on the server and from Campaign.DeskRoad inside the depot zone in BuildDesk, so the
 * two must stay in step.
 */
using UnityEngine;
using Unity.Netcode;

namespace SonDurak
{
    /// <summary>
    /// GECE 5 — SON DURAK.
    /// Bütün yolcular bir anda durup ŞOFÖRE bakar.
    /// Son istasyondan sonra kapı KİLİTLİ. Şalteri indirin (o sırada karanlıktakiler arkanızdan gelir),
    /// sonra Kemal Usta'nın telsizine gidin: telsizi alın ya da fişini çekin.
    /// </summary>
    public class EpFinale : Episode
    {
        public override EpisodeType Type { get { return EpisodeType.Finale; } }
        public override string Title { get { return "SON DURAK"; } }
        /// <summary>
        /// The episode becomes eligible once the relative clock passes 140; the stare in stage 1
        /// waits until 370 on the same clock.
        /// </summary>
        public override bool ShouldStart(float rel) { return rel >= 140f; }

        /// <summary>
        /// Item ids passed to WorldItem.Create on the client and compared in ServerUse; both sides
        /// must use the same values.
        /// </summary>
        public const int ItemSwitch = 1;
        public const int ItemDesk = 2;

        /// <summary>
        /// Switch position in depot-local road coordinates; ServerUse converts it with
        /// Route.GateDistance added to z, so the client marker and the server range check agree.
        /// </summary>
        public static Vector3 SwitchRoad { get { return new Vector3(7.2f, 0.3f, -4f); } }

        private readonly MobBrain mobs = new MobBrain();
        /// <summary>Telsiz masasının sunucu konumu.</summary>
        static Vector3 DeskServer()
        {
            // The height of -0.7 matches the ground value in BuildDesk, so range checks against
            // this point compare players to the desk foot.
            return EpisodeUtil.RoadToBusServer(Route.GateDistance + Campaign.DeskRoad.z,
                Campaign.DeskRoad.x, -0.7f);
        }

        /// <summary>
        /// One-shot guard so the stare, flicker and whisper in stage 1 fire once rather than every
        /// tick after Rel reaches 370.
        /// </summary>
        bool stared;
        float nextSpawn;
        float sceneStart;
        float nextLine;
        float endAt;
        int spawned;
        int lineIdx;
        /// <summary>
        /// Reason and ending picked in ServerUse and held until stage 7 times out at endAt, when
        /// they are passed to ServerEndRound.
        /// </summary>
        string chosenReason = "";
        int chosenEnding;

        // ---- Client ----
        MobView view;
        WorldItem sw;
        WorldItem deskItem;
        GameObject bloodText;
        Transform deskRoot;
        Transform kemalHolder;
        Transform dustRoot;
        CharacterRig kemal;
        Light deskLamp;
        Renderer radioLed;
        float dustT;
        /// <summary>
        /// Set when the radio is unplugged so ClientTick stops flickering the desk lamp and it
        /// stays off.
        /// </summary>
        bool lampDead;

        // =====================================================================
        public override void ServerBegin()
        {
            // Resets every per-run counter, because one Episode instance may run more than once.
            D.Stage.Value = 1;
            stared = false;
            spawned = 0;
            lineIdx = 0;
            chosenEnding = 0;
            mobs.Clear(D);
            // Mob speed scales with crew size: Crew 1 gives Lerp(0.72, 1, 0) = 0.72, so 1.2 × 0.72
            // = 0.864; Crew 4 gives the full 1.2, and Mathf.Lerp clamps so larger crews stay at
            // 1.2.
            mobs.Speed = 1.2f * Mathf.Lerp(0.72f, 1f, (BusState.Crew - 1) / 3f);
            D.EventRpc((int)Type, 0, new Vector3(0f, 1.8f, 5.7f), 0f);
            D.ServerSetObjective("SON DURAK. Yolcuların hepsi... size bakıyor.");
        }

        public override void ServerEnd()
        {
            // Stops the stalker spawned in stage 2 as well as the local mobs, so nothing chases
            // players into the next episode.
            if (HorrorDirector.Instance != null) HorrorDirector.Instance.ServerStopStalker();
            mobs.Clear(D);
        }

        public override void ServerTick(float dt)
        {
            int st = D.Stage.Value;

            if (st == 1)
            {
                if (!stared && Rel >= 370f)
                {
                    stared = true;
                    // Turns every passenger toward a point 1.5 above the driver seat for 5
                    // seconds.
                    Passenger.ServerStareAll(BusBuilder.DriverSeatPos + Vector3.up * 1.5f, 5f);
                    D.FlickerRpc(1.6f);
                    D.SoundRpc("whispers", new Vector3(0f, 1.6f, 0f), 1f, 0.75f, 20f);
                    Bus.MessageRpc("Bütün yolcular aynı anda şoföre döndü...");
                }
                // Stage 1 waits only for the bus to finish its final stop; the early return keeps
                // spawning and end checks from running before then.
                if (Bus.FinalStopDone)
                {
                    D.Stage.Value = 2;
                    nextSpawn = ServerTime + 6f;
                    Bus.MessageRpc("Depo kapısı KİLİTLİ! Kapının yanında bir kutu kırmızı yanıp sönüyor.");
                    D.ServerSetObjective("Kapı kilitli. Karanlıkta bir şeyler kıpırdıyor... bakınca duruyorlar mı?");
                    if (HorrorDirector.Instance != null)
                        HorrorDirector.Instance.ServerSpawnStalker(new Vector3(-4f, -0.7f, BusState.Solo ? -60f : -48f),
                            1.15f * Mathf.Lerp(0.72f, 1f, (BusState.Crew - 1) / 3f));
                    D.SoundRpc("monster_growl", new Vector3(0f, 1f, -30f), 1f, 0.6f, 80f);
                }
                return;
            }

            if (st == 2 || st == 3)
            {
                // Spawn cap by crew: 2 when solo, 3 for two players, 5 for three or more; the cap
                // stays in force after the gate opens in stage 3.
                int max = BusState.Crew <= 1 ? 2 : BusState.Crew == 2 ? 3 : 5;
                if (spawned < max && ServerTime > nextSpawn)
                {
                    nextSpawn = ServerTime + (BusState.Solo ? 14f : 9f);
                    // Doğum noktası otobüsün konumuna göre belirlenir.
                    float dx = ((spawned % 2 == 0) ? 1f : -1f) * (5f + Random.Range(5f, 11f)) - Bus.BusX.Value;
                    float dz = Random.Range(-30f, 10f);
                    mobs.Spawn(D, new Vector3(dx, -0.7f, dz), false);
                    spawned++;
                }
                // Mobs keep moving in both stages; their movement depends on the bus's current
                // speed.
                mobs.Tick(D, dt, Bus.Speed.Value);
            }

            // The round resolves once the bus is 7 units past the gate; anyone outside the bus who
            // is not driving is killed and counted as left behind.
            if (st == 3 && Bus.Distance.Value > Route.GateDistance + 7f)
            {
                int lost = 0, inside = 0;
                foreach (PlayerController p in PlayerController.All)
                {
                    if (p == null || !p.IsSpawned || p.IsDead) continue;
                    if (!BusBuilder.IsInside(p.transform.position) && !p.IsDriving)
                    {
                        p.ServerKill();
                        lost++;
                    }
                    else inside++;
                }

                int ending;
                // Endings are checked in priority order: nobody inside, two or more mimics
                // escaped, money under quota, someone left outside, then the clean Perfect run,
                // then Dawn, then Shift.
                if (inside == 0) ending = Endings.Nobody;
                else if (Bus.MimicsEscaped.Value >= 2) ending = Endings.Passengers;
                else if (Bus.Money.Value < BusState.Quota) ending = Endings.Debt;
                else if (lost > 0) ending = Endings.Left;
                else if (Bus.MimicsEscaped.Value == 0 && Bus.InnocentsThrown.Value == 0 && Bus.Deaths.Value == 0
                         && Bus.Money.Value >= 200) ending = Endings.Perfect;
                else if (Bus.MimicsEscaped.Value == 0 && Bus.InnocentsThrown.Value <= 1) ending = Endings.Dawn;
                else ending = Endings.Shift;

                // On the finale night a good ending becomes OldLine when Bus.DarkCount is at least
                // 1. Example: three inside, no mimics escaped, one innocent thrown gives Dawn, and
                // one dark count turns it into OldLine.
                bool goodEnd = ending == Endings.Dawn || ending == Endings.Shift || ending == Endings.Perfect;
                if (goodEnd && Bus.DarkCount >= 1 && Bus.Night.Value == (int)BusState.NightId.Finale) ending = Endings.OldLine;
                // The depot scene only opens on the finale night with a survivor, quota met, and
                // an ending other than Passengers or OldLine; every other case ends the round
                // right away below.
                if (Bus.Night.Value == (int)BusState.NightId.Finale && inside > 0 && Bus.Money.Value >= BusState.Quota && ending != Endings.Passengers && ending != Endings.OldLine)
                {
                    D.Stage.Value = 5;
                    mobs.Clear(D);
                    if (HorrorDirector.Instance != null) HorrorDirector.Instance.ServerStopStalker();
                    // SpeedCap 0 holds the bus in the depot while players get off and walk to the
                    // desk.
                    D.SpeedCap.Value = 0f;
                    sceneStart = ServerTime;
                    lineIdx = 0;
                    D.EventRpc((int)Type, 5, new Vector3(0f, 1f, -4f), 0f);
                    Bus.MessageRpc(lost > 0
                        ? "Kapı arkanızdan kapandı. " + lost + " kişi dışarıda kaldı... Depo zifiri karanlık."
                        : "Kapı arkanızdan kapandı. Depo zifiri karanlık.");
                    D.ServerSetObjective("Depoda bir masa lambası yanıyor, telsiz cızırdıyor. Otobüsten inin, masaya gidin.");
                    return;
                }

                string reason = lost > 0 ? "Depoya ulaştınız. " + lost + " kişi dışarıda kaldı." : "Depoya ulaştınız.";
                Bus.ServerEndRound(reason, ending);
                return;
            }

            if (st >= 5)
            {
                // Any speed the bus still has 21 units past the gate is zeroed, so it cannot roll
                // further into the depot.
                if (Bus.Distance.Value > Route.GateDistance + 21f && Bus.Speed.Value > 0f) Bus.Speed.Value = 0f;
                Vector3 deskSrv = DeskServer();

                if (st == 5)
                {
                    // Any living player within 5.5 units of the desk, measured flat, starts the
                    // radio lines; y is dropped so standing on the bus floor does not matter.
                    foreach (PlayerController p in EpisodeDirector.Alive())
                    {
                        Vector3 d = p.transform.position - deskSrv;
                        d.y = 0f;
                        if (d.magnitude < 5.5f)
                        {
                            D.Stage.Value = 6;
                            nextLine = ServerTime + 1.2f;
                            D.ServerSetObjective("KEMAL USTA. Telsizi al [E basılı] ya da fişini çek [G].");
                            break;
                        }
                    }
                }
                else if (st == 6)
                {
                    if (lineIdx < Campaign.KemalLines.Length && ServerTime > nextLine)
                    {
                        // Each line is sent as event 60 + index and plays every 4.6 seconds until
                        // the line list runs out; the client turns the code back into the array
                        // index.
                        D.EventRpc((int)Type, 60 + lineIdx, deskSrv + Vector3.up * 1.3f, 0f);
                        lineIdx++;
                        nextLine = ServerTime + 4.6f;
                    }
                }
                else if (st == 7)
                {
                    // The return skips the 210-second timeout below, so a chosen ending cannot be
                    // replaced by Shift.
                    if (ServerTime > endAt) Bus.ServerEndRound(chosenReason, chosenEnding);
                    return;
                }

                // Timeout for stages 5 and 6: if nobody uses the radio within 210 seconds of the
                // depot opening, the round ends as Shift.
                if (ServerTime - sceneStart > 210f)
                    Bus.ServerEndRound("Kimse telsize dokunmadı. Kemal Usta vardiyasına döndü.", Endings.Shift);
            }
        }

        public override string RadioHint()
        {
            // From the depot scene on, the usual radio hint is replaced by a pointer to the desk
            // radio.
            if (D.Stage.Value >= 5) return "...Merkez yok. Sadece masadaki telsiz cızırdıyor. Git ve kendin konuş.";
            return base.RadioHint();
        }

        public override void ServerUse(ulong sender, int item, int action)
        {
            PlayerController me = PlayerController.Of(sender);
            if (me == null || me.IsDead) return;

            if (item == ItemDesk)
            {
                int st = D.Stage.Value;
                // The desk only responds in stages 5 and 6, so a second press after the choice
                // (stage 7) is ignored.
                if (st != 5 && st != 6) return;
                Vector3 deskSrv = DeskServer();
                Vector3 d = me.transform.position - deskSrv;
                d.y = 0f;
                // Horizontal reach of 3.6 units around the desk position from DeskServer.
                if (d.magnitude > 3.6f) return;
                bool pull = action == 1;
                // Only action 0 (hold E, take the radio, Handover) and action 1 (G, pull the plug,
                // LineClosed) are accepted; other values return before any state changes.
                if (action != 0 && action != 1) return;
                chosenEnding = pull ? Endings.LineClosed : Endings.Handover;
                chosenReason = pull ? me.DisplayName + " telsizin fişini çekti." : me.DisplayName + " telsizi aldı.";
                D.Stage.Value = 7;
                // The short delay lets the client event 70 or 71 play its sound and visual before
                // ServerEndRound.
                endAt = ServerTime + (pull ? 5f : 4.5f);
                D.EventRpc((int)Type, pull ? 71 : 70, deskSrv + Vector3.up * 1.2f, 0f);
                D.ServerSetObjective(pull ? "Cızırtı sustu." : "Telsiz senin sesinle konuşuyor.");
                return;
            }

            // The switch only works in stage 2, so it cannot re-trigger once the gate is open.
            if (item != ItemSwitch || D.Stage.Value != 2) return;
            Vector3 ssrv = EpisodeUtil.RoadToBusServer(Route.GateDistance + SwitchRoad.z, SwitchRoad.x, SwitchRoad.y);
            // Unlike the desk check, this range of 3.2 units is a full 3D distance.
            if (Vector3.Distance(me.transform.position, ssrv) > 3.2f) return;

            D.Stage.Value = 3;
            D.GateOpen.Value = true;
            // Once the gate opens, mobs speed up: solo gives 1.6 × 0.7 = 1.12, four or more crew
            // the full 1.6.
            mobs.Speed = 1.6f * Mathf.Lerp(0.7f, 1f, (BusState.Crew - 1) / 3f);
            D.SoundRpc("gate_open", ssrv, 1f, 1f, 60f);
            Bus.MessageRpc(me.DisplayName + " şalteri indirdi. KAPI AÇILIYOR! HERKES OTOBÜSE!");
            D.ServerSetObjective("Kapı açılıyor! Arkanızdakiler de koşmaya başladı...");
        }

        // ---- Client ----
        public override void ClientBegin()
        {
            view = new MobView("DepoGolgeleri", new[] { "mon_mannequin", "mon_drake", "mon_mannequin" })
            {
                Tint = new Color(0.012f, 0.012f, 0.015f), HeightScale = 1.1f
            };
            RoadView rv = RoadView.Instance;
            Transform depot = rv != null ? rv.ZoneRoot(RoadView.Zone.Depot) : null;
            if (depot != null)
            {
                sw = WorldItem.Create(depot, SwitchRoad, new Vector3(0.8f, 1.2f, 0.8f), ItemSwitch,
                    delegate(PlayerController p) { return D.Stage.Value == 2 ? "[E basılı tut] ŞALTERİ İNDİR" : (D.Stage.Value >= 3 ? "Kapı açık" : "Depo kapısı şalteri"); },
                    delegate(PlayerController p) { return D.Stage.Value == 2 ? (p.Role.Value == (int)RoleType.Mechanic ? 2.5f : (BusState.Solo ? 2.5f : 5f)) : 0f; });
                BusState bs = BusState.Instance;
                // The desk scene is built only when the replicated night is the finale, matching
                // the server condition that opens stage 5.
                if (bs != null && bs.IsSpawned && bs.Night.Value == (int)BusState.NightId.Finale)
                    BuildDesk(depot);
            }

            // The red road-lamp tint holds until stage 5, when ClientTick switches it to a darker
            // red, and ClientEnd clears it.
            RoadView.LampOverride = new Color(1f, 0.12f, 0.05f);
            lampDead = false;
        }

        void BuildDesk(Transform depot)
        {
            float ground = -0.7f;
            // Campaign.DeskRoad gives x and z in depot-local space; ground -0.7 matches the height
            // DeskServer uses.
            Vector3 loc = new Vector3(Campaign.DeskRoad.x, ground, Campaign.DeskRoad.z);
            Material wood = MatLib.Tex("seat_fabric", Vector2.one, new Color(0.3f, 0.2f, 0.12f), 0f, null);
            Material metal = MatLib.Get(new Color(0.07f, 0.07f, 0.08f), 0f);

            deskRoot = new GameObject("TelsizMasasi").transform;
            deskRoot.SetParent(depot, false);
            deskRoot.localPosition = loc;

            MatLib.VisualMat(PrimitiveType.Cube, deskRoot, new Vector3(0f, 0.78f, 0.35f), new Vector3(1.5f, 0.07f, 0.75f), wood, "Masa");
            foreach (float lx in new[] { -0.68f, 0.68f })
                foreach (float lz in new[] { 0.05f, 0.65f })
                    MatLib.VisualMat(PrimitiveType.Cube, deskRoot, new Vector3(lx, 0.39f, lz), new Vector3(0.06f, 0.78f, 0.06f), metal, "MasaAyagi");

            // Telsiz + kırmızı LED
            MatLib.VisualMat(PrimitiveType.Cube, deskRoot, new Vector3(0.25f, 0.92f, 0.45f), new Vector3(0.42f, 0.2f, 0.28f), metal, "Telsiz");
            MatLib.Visual(PrimitiveType.Cube, deskRoot, new Vector3(0.25f, 0.95f, 0.305f), new Vector3(0.24f, 0.07f, 0.01f), new Color(0.6f, 0.45f, 0.1f), 0.8f, "TelsizEkrani");
            MatLib.Visual(PrimitiveType.Cylinder, deskRoot, new Vector3(0.4f, 1.18f, 0.5f), new Vector3(0.012f, 0.18f, 0.012f), new Color(0.2f, 0.2f, 0.2f), 0f, "Anten");
            GameObject led = MatLib.VisualMat(PrimitiveType.Sphere, deskRoot, new Vector3(0.08f, 0.98f, 0.3f), new Vector3(0.025f, 0.025f, 0.025f),
                MatLib.Unique(new Color(1f, 0.1f, 0.05f), 3f), "Led");
            // The LED renderer is kept so ClientEvent can change its emission colour for codes 70
            // and 71.
            radioLed = led.GetComponent<Renderer>();

            MatLib.Visual(PrimitiveType.Cube, deskRoot, new Vector3(0.05f, 0.83f, 0.2f), new Vector3(0.08f, 0.04f, 0.12f), new Color(0.1f, 0.1f, 0.1f), 0f, "Mikrofon");

            // Masa lambası: eski abajur, sıcak ışık
            MatLib.Visual(PrimitiveType.Cylinder, deskRoot, new Vector3(-0.5f, 0.98f, 0.5f), new Vector3(0.02f, 0.18f, 0.02f), new Color(0.15f, 0.15f, 0.15f), 0f, "LambaGovde");
            MatLib.Visual(PrimitiveType.Sphere, deskRoot, new Vector3(-0.45f, 1.17f, 0.42f), new Vector3(0.14f, 0.09f, 0.14f), new Color(1f, 0.8f, 0.5f), 2.5f, "LambaBasi");
            Light ll = new GameObject("MasaLambasi").AddComponent<Light>();
            ll.transform.SetParent(deskRoot, false);
            ll.transform.localPosition = new Vector3(-0.4f, 1.1f, 0.3f);
            ll.type = LightType.Spot;
            ll.range = 6.5f;
            ll.intensity = 2.2f;
            ll.color = new Color(1f, 0.75f, 0.45f);
            ll.shadows = LightShadows.Hard;
            // Kept so ClientTick can flicker it and code 71 can turn it off.
            deskLamp = ll;

            // Sandalye + Kemal Usta
            MatLib.VisualMat(PrimitiveType.Cube, deskRoot, new Vector3(0f, 0.45f, -0.35f), new Vector3(0.5f, 0.06f, 0.5f), metal, "Sandalye");
            MatLib.VisualMat(PrimitiveType.Cube, deskRoot, new Vector3(0f, 0.8f, -0.58f), new Vector3(0.5f, 0.7f, 0.05f), metal, "SandalyeSirt");
            kemalHolder = new GameObject("KemalUsta").transform;
            kemalHolder.SetParent(deskRoot, false);
            kemalHolder.localPosition = new Vector3(0f, 0f, -0.33f);
            // The seated figure is optional: without a character library, or if Spawn fails, kemal
            // stays null and every later use checks for that.
            if (CharacterLibrary.Available)
            {
                kemal = CharacterRig.Spawn(CharacterLibrary.Named("civ_m_leonard", "civ_m_joe"), kemalHolder, 1.74f);
                if (kemal != null)
                {
                    kemal.Recolor(new Color(0.5f, 0.55f, 0.6f), 0.5f);
                    // Falls back to a plain sit animation when sit_wait does not play.
                    if (!kemal.Anim.Play("sit_wait", 0f, 1f, -1f)) kemal.Anim.Play("sit", 0f, 1f, -1f);
                }
            }

            deskItem = WorldItem.Create(deskRoot, new Vector3(0f, 0.95f, 0.1f), new Vector3(1.8f, 1.4f, 1.6f), ItemDesk,
                delegate(PlayerController p)
                {
                    int st = D.Stage.Value;
                    if (st == 6) return "TELSİZ · Kemal Usta bekliyor\n[E basılı tut] Telsizi al (Merkez ol)     [G] Fişini çek (hattı kapat)";
                    if (st == 5) return "Masada cızırdayan bir telsiz. Sandalyede biri oturuyor...\n[E basılı tut] Telsizi al     [G] Fişini çek";
                    return "";
                },
                delegate(PlayerController p) { return (D.Stage.Value == 5 || D.Stage.Value == 6) ? 3f : 0f; });
        }

        public override void ClientEnd()
        {
            // Each field is set to null whether or not its object existed, so a later ClientBegin
            // starts fresh.
            if (view != null) view.Destroy(); view = null;
            if (sw != null) Object.Destroy(sw.gameObject); sw = null;
            if (deskRoot != null) Object.Destroy(deskRoot.gameObject); deskRoot = null;
            // deskItem and kemal sit under deskRoot and are destroyed with it, so only their
            // references are cleared.
            deskItem = null;
            kemal = null;
            if (dustRoot != null) Object.Destroy(dustRoot.gameObject); dustRoot = null;
            if (bloodText != null) Object.Destroy(bloodText);
            RoadView.LampOverride = null;
        }

        public override void ClientTick(float dt)
        {
            if (view != null) view.Tick(D.Mobs, dt);

            int st = D.Stage.Value;
            // Reapplied every tick from stage 5 on, so the depot's dark red overrides the red set
            // in ClientBegin.
            if (st >= 5) RoadView.LampOverride = new Color(0.25f, 0.03f, 0.02f);

            if (deskLamp != null && !lampDead)
            {
                // Hafif titreyen masa lambası
                deskLamp.intensity = Mathf.PerlinNoise(Time.time * 5f, 7.7f) > 0.25f ? 2.2f : 0.6f;
            }

            if (kemal != null && kemal.Root != null && kemal.Root.activeSelf)
            {
                // Keeps the character's hips on the chair holder each frame.
                kemal.AlignHips(kemal.Root.transform, kemalHolder, new Vector3(0f, 0.5f, 0f), true, dt);
                // In stage 6 the head turns back toward the players (yaw 165) at a slow 0.6 rate;
                // in other stages it drifts down toward the desk (pitch 22) at rate 2.
                Quaternion sight = st == 6 ? Quaternion.Euler(8f, 165f, 0f) : Quaternion.Euler(22f, 0f, 0f);
                kemal.HeadExtra = Quaternion.Slerp(kemal.HeadExtra, sight, (st == 6 ? 0.6f : 2f) * dt);
            }

            if (dustRoot != null)
            {
                dustT += dt;
                for (int i = 0; i < dustRoot.childCount; i++)
                {
                    Transform t = dustRoot.GetChild(i);
                    // Each dust cube drifts sideways and falls at 0.25 + (i % 5) × 0.06 per
                    // second; cube 3 falls at 0.43.
                    t.localPosition += new Vector3(Mathf.Sin(i * 3.1f + dustT) * 0.05f, -0.25f - (i % 5) * 0.06f,
                        Mathf.Cos(i * 1.7f) * 0.04f) * dt;
                    // Falling stops at local height 0.02, so the dust settles on the floor rather
                    // than sinking through it.
                    if (t.localPosition.y < 0.02f) t.localPosition = new Vector3(t.localPosition.x, 0.02f, t.localPosition.z);
                }
            }
        }

        public override void ClientEvent(int code, Vector3 pos, float f)
        {
            SoundFx fx = SoundFx.Instance;
            if (code == 0)
            {
                // The text quad is created once; a repeated event 0 reuses it.
                if (bloodText == null)
                    bloodText = MatLib.Quad(null, new Vector3(0f, 1.85f, 6.16f), new Vector2(1.6f, 0.4f),
                        MatLib.Cutout("blood_text", Color.white, 0.2f, 0.6f), 0f, "KanliYazi");
                if (fx != null) fx.PlayNamed("stinger_3", pos, 1f, 0.9f, 30f);
                GameUI.Toast("Radyo: \"...son durak... herkes iner... HERKES...\"");
                // Mathf.Max keeps any longer flicker already scheduled instead of cutting it
                // short.
                HorrorDirector.FlickerUntil = Mathf.Max(HorrorDirector.FlickerUntil, Time.time + 2.5f);
            }
            else if (code == 5)
            {
                if (fx != null) { fx.PlayNamed("gate_open", pos, 0.9f, 0.7f, 60f); fx.PlayNamed("power_down", pos, 0.7f, 0.8f, 40f); }
                GameUI.Chapter("DEPO");
            }
            else if (code == 70 || code == 71)
            {
                if (fx != null)
                {
                    if (code == 70) { fx.PlayNamed("radio_static", pos, 1f, 1f, 20f); fx.PlayNamed("radio_voice", pos, 0.9f, 1.05f, 20f); }
                    else { fx.PlayNamed("power_down", pos, 1f, 0.9f, 30f); fx.PlayNamed("wind", pos, 0.8f, 0.7f, 30f); }
                }
                if (code == 70)
                {
                    // Taking the radio turns the LED green and hides the seated figure.
                    if (radioLed != null) radioLed.sharedMaterial.SetColor("_EmissionColor", new Color(0.1f, 3f, 0.3f));
                    if (kemal != null && kemal.Root != null) kemal.Root.SetActive(false);
                    GameUI.Toast("Kemal Usta: \"Teşekkürler. Artık ben inebilirim.\"");
                    if (PS1Screen.Instance != null) PS1Screen.Instance.Fear = 0.6f;
                }
                else
                {
                    // Pulling the plug darkens the desk for good (lampDead stops the flicker) and
                    // replaces the figure with dust.
                    lampDead = true;
                    if (deskLamp != null) deskLamp.enabled = false;
                    if (radioLed != null) radioLed.sharedMaterial.SetColor("_EmissionColor", Color.black);
                    TurnToDust();
                    GameUI.Toast("Cızırtı sustu. Sandalyedeki adam... dağılıyor.");
                }
            }
            else if (code >= 60 && code < 60 + Campaign.KemalLines.Length)
            {
                GameUI.Toast(Campaign.KemalLines[code - 60]);
                if (fx != null) fx.PlayNamed("radio_voice", pos, 0.85f, 0.78f, 18f);
            }
            else if (code == 90)
            {
                if (fx != null) fx.PlayNamed("knock", pos, 0.8f, 0.7f, 18f);
                if (HorrorDirector.Instance != null)
                    HorrorDirector.Instance.LocalHandprints(pos, pos.x < 0f ? -1 : 1, 2);
            }
        }

        /// <summary>Sandalyedeki adam toza dönüşüyor.</summary>
        void TurnToDust()
        {
            // Without a holder (the desk was not built, as on non-finale nights) there is nowhere
            // to put the dust, so nothing happens.
            if (kemalHolder == null) return;
            if (kemal != null && kemal.Root != null) kemal.Root.SetActive(false);
            dustRoot = new GameObject("Toz").transform;
            dustRoot.SetParent(kemalHolder, false);
            Material m = MatLib.Get(new Color(0.35f, 0.35f, 0.36f), 0f);
            for (int i = 0; i < 40; i++)
            {
                GameObject d = MatLib.Visual(PrimitiveType.Cube, dustRoot,
                    new Vector3(Random.Range(-0.2f, 0.2f), Random.Range(0.5f, 1.4f), Random.Range(-0.15f, 0.15f)),
                    Vector3.one * Random.Range(0.02f, 0.06f), new Color(0.35f, 0.35f, 0.36f), 0f, "TozParca");
                // All 40 cubes share one material, and shadows are off to keep the effect light.
                d.GetComponent<Renderer>().sharedMaterial = m;
                d.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // Resetting dustT restarts the sideways sway phase used in ClientTick.
            dustT = 0f;
        }

        public override float LocalDanger(PlayerController me)
        {
            // In the depot scene danger is a flat 0.15, whatever the mobs are doing.
            if (D.Stage.Value >= 5) return 0.15f;
            float best = 99f;
            // Only mobs with weight w of 0.5 or more count, and only indexes present in both the
            // view and D.Mobs.
            if (view != null)
                for (int i = 0; i < view.Count; i++)
                    if (i < D.Mobs.Count && D.Mobs[i].w >= 0.5f)
                        best = Mathf.Min(best, Vector3.Distance(view.PositionOf(i), me.transform.position));
            // Danger rises linearly as the nearest active mob comes within 12 units, plus 0.2 from
            // stage 2 on. With none nearby, best stays 99 and the first term clamps to 0; a mob 6
            // units away gives 0.5 + 0.2 = 0.7.
            return Mathf.Clamp01(1f - best / 12f) + (D.Stage.Value >= 2 ? 0.2f : 0f);
        }
    }
}
