/*
 * Runs a chase in which the server moves a gap between the bus tail and a pursuing creature, and
 * every client draws that creature, a crate stack and a bridge from replicated values. ServerBegin
 * seeds the gap, pursuer speed and counters. ServerTick then sets the pursuer speed from a time
 * ramp, crew size, flashlight pinning and stuns, and integrates the gap. It counts catches, ending
 * the round on the third, and switches to a closing stage once the bus reaches the bridge.
 * ServerUse spends crates to stun the pursuer. State is shared through D: F1 gap, F2 speed, Stage,
 * Mode bits, I1 catches and I2 crates. ClientTick smooths and animates from those values, and
 * ClientEvent reacts to the event codes 1 to 4 that the server sends with EventRpc.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// Arkadan kovalayan yaratık. Fener içeriden gözlerine tutulursa yavaşlar.
    /// Yakındayken fırlatılan sandık onu sendeletir.
    /// Üç kez yetişirse tur biter. Köprüye varılınca bölüm kapanır.
    /// </summary>
    public class EpPursuit : Episode
    {
        /// <summary>
        /// Item id checked by ServerUse and registered on the crate stack's WorldItem, so a throw
        /// only reaches the server if both use the same value.
        /// </summary>
        public const int CrateItem = 1;
        public const int MaxCrates = 4;
        /// <summary>
        /// Catches are counted in D.I1; the catch that reaches this count ends the round instead of
        /// resetting the gap.
        /// </summary>
        public const int MaxCatches = 3;

        /// <summary>Kovalayanın boyu.</summary>
        public const float Height = 8.5f;

        /// <summary>
        /// Gap for a multi-player start, since solo starts at 48. It is also the client's smoothGap
        /// default before any replicated gap arrives.
        /// </summary>
        private const float StartGap = 62f;

        private float gap;                       // otobüsün kuyruğu ile kovalayan arasındaki mesafe
        /// <summary>
        /// Pursuer speed in metres per second. Each tick moves it toward a target chase speed, and
        /// Sync mirrors it to D.F2.
        /// </summary>
        private float cSpeed;
        /// <summary>
        /// The pursuer counts as stunned while ServerTime is below this. Crate hits and catches
        /// both set it.
        /// </summary>
        private float stunUntil;
        /// <summary>
        /// Keeps Stage at 3 for 1.3 s after a catch before the tick lets it fall back to 1.
        /// </summary>
        private float attackUntil;
        /// <summary>
        /// Set when the bridge is reached; the episode finishes 7 s later.
        /// </summary>
        private float endAt;
        private float nextRoar;

        /// <summary>
        /// The window between these two offsets is 600 - 80 = 520 m, the value ServerTick divides
        /// by for Progress.
        /// </summary>
        private float PursuitStartAbs => SegStartD + 80f;
        private float BridgeAbs => SegStartD + 600f;

        public override EpisodeType Type => EpisodeType.Pursuit;

        public override string Title => "KOVALAMA";

        public override bool ShouldStart(float rel) => rel >= 80f;

        /// <summary>Kafanın dünya konumu.</summary>
        public static Vector3 HeadPos(float gap, float x) =>
            new(x, 2.36f, -6.2f - gap);

        /// <summary>Tek kişilik oyunda kovalayan daha yakından başlar, motor ısınmaz.</summary>
        private bool solo;

        public override void ServerBegin()
        {
            // Decided once at start. Players dying later does not switch the pursuer to the solo
            // rules.
            solo = EpisodeDirector.Alive().Count <= 1;
            gap = solo ? 48f : StartGap;
            // Starting at the current bus speed, but no lower than 8, keeps the gap from
            // collapsing or jumping on the first ticks.
            cSpeed = Mathf.Max(8f, Bus.Speed.Value);
            stunUntil = attackUntil = 0f;
            nextRoar = ServerTime + 4f;

            // Stage 1 is running, 2 stunned, 3 attacking and 4 the bridge. I1 counts catches, I2
            // holds the crates left and Mode starts with no bits set.
            D.Stage.Value = 1;
            D.I1.Value = 0;
            D.I2.Value = MaxCrates;
            D.Mode.Value = 0;
            Sync();
            Bus.MessageRpc("Arka camda iki ışık. Far değil... göz. Ve bir şey dört ayak üstünde koşuyor.");
            D.ServerSetObjective("KAÇIN! Biri arka camdan fenerle gözüne tutsun, sandıkları atın, motoru soğutun. Köprüye dayanın!");
        }

        private void Sync()
        {
            // Must run after any change to gap or cSpeed. Clients, LocalDanger and the HUD read
            // only F1 and F2, so a skipped Sync leaves them showing stale values.
            D.F1.Value = gap;
            D.F2.Value = cSpeed;
        }

        public override void ServerTick(float dt)
        {
            float busSpeed = Bus.Speed.Value;
            int stage = D.Stage.Value;
            float window = 520f;

            // With the bus 340 m past the segment start this gives (340 - 80) / 520 = 0.5.
            D.Progress.Value = Mathf.Clamp01((Bus.Distance.Value - PursuitStartAbs) / window);

            // Köprü: durur ve bakar, sonra bölüm kapanır.
            if (stage == 4)
            {
                // On the bridge the gap grows by bus speed plus 6 each second, so the creature
                // falls behind until endAt finishes the episode.
                gap += (busSpeed + 6f) * dt;
                Sync();
                if (ServerTime > endAt) D.ServerFinish(true);
                return;
            }

            // Checked before any chase logic so that no catch can happen on the tick the bus
            // arrives.
            if (Bus.Distance.Value >= BridgeAbs)
            {
                D.Stage.Value = 4;
                endAt = ServerTime + 7f;
                D.Mode.Value = 0;
                D.EventRpc((int)Type, 4, Vector3.zero, gap);
                Bus.MessageRpc("Köprü! Arkanızdaki şey kıyıda durdu... suya bakıp çığlık atıyor. Geçemiyor.");
                D.ServerSetObjective("");
                return;
            }

            // Mod: biri arkayı izliyor mu, içeriden biri fenerle kafasına tutuyor mu
            Vector3 head = HeadPos(gap, 0f);
            // A single watcher sets bit 1. Pinning needs a living player inside the bus whose
            // light passes EpisodeUtil.Lights against the head, and after the first match the
            // Lights call is skipped.
            bool watched = false, penned = false;
            foreach (var who in EpisodeDirector.Alive())
            {
                if (who.Watching.Value) watched = true;
                if (!penned && BusBuilder.IsInside(who.transform.position) && EpisodeUtil.Lights(who, head, 13f, 80f))
                    penned = true;
            }
            int mode = (watched ? 1 : 0) | (penned ? 2 : 0);
            // Written only on change. Mode 0 drives the radio warning, bit 1 the HUD watch prompt
            // and bit 2 the client jitter, eye dimming and HUD label.
            if (D.Mode.Value != mode) D.Mode.Value = mode;

            // The target speed rises from 15.6 to 18.6 as ServerTime goes from 0 to 40 and stays
            // at 18.6 after that.
            float ramp = Mathf.Clamp01(ServerTime / 40f);
            float chase = Mathf.Lerp(15.6f, 18.6f, ramp);
            // BusState.Solo gives 0.8. Otherwise a crew of 1 to 4 maps to 0.88 to 1, and Lerp
            // clamps larger crews to 1. At full ramp with two crew members the target is 18.6 ×
            // 0.92 ≈ 17.1, and pinning cuts it to about 10.3.
            chase *= BusState.Solo
                ? 0.8f
                : Mathf.Lerp(0.88f, 1f, (BusState.Crew - 1) / 3f);
            if (penned) chase *= 0.6f;

            bool stunned = ServerTime < stunUntil;
            // A stun drops the target to 4 and lets the speed fall at 14 per second instead of 4,
            // so a stun bites almost at once.
            if (stunned) chase = 4f;
            cSpeed = Mathf.MoveTowards(cSpeed, chase, (stunned ? 14f : 4f) * dt);

            // While attacking, the pursuer matches the bus, so the gap stays at the post-catch
            // value of 24.
            if (stage == 3) cSpeed = busSpeed;

            // The gap grows when the bus outruns the pursuer. With the bus at 20 and the pursuer
            // at 17, a tick of 0.1 s adds 0.3 m, and the result is held between 0 and 150.
            gap = Mathf.Clamp(gap + (busSpeed - cSpeed) * dt, 0f, 150f);

            // Kovalama motoru da kızdırır; tek kişilik oyunda ısınmaz.
            if (!solo && busSpeed > 12f && !Bus.EngineBroken.Value)
                Bus.EngineHeat.Value = Mathf.Min(99f, Bus.EngineHeat.Value + 0.45f * dt);

            // Stage 3 is held until attackUntil and then returns to 1. Otherwise a stun shows as 2
            // and anything else as 1.
            int want = stage == 3 ? (ServerTime < attackUntil ? 3 : 1)
                     : stunned ? 2 : 1;
            if (D.Stage.Value != want) D.Stage.Value = want;

            // Roars come only within 70 m, 5 to 9 s apart.
            if (ServerTime > nextRoar && gap < 70f)
            {
                nextRoar = ServerTime + Random.Range(5f, 9f);
                D.EventRpc((int)Type, 1, head, gap);
            }

            // The Stage 3 guard stops a single approach from scoring several catches on
            // consecutive ticks.
            if (gap <= 1.2f && D.Stage.Value != 3)
            {
                D.I1.Value++;
                D.Stage.Value = 3;
                attackUntil = ServerTime + 1.3f;
                D.EventRpc((int)Type, 3, head, 0f);
                Bus.Damage.Value += 12f;
                Bus.BumpRpc(1f);
                D.FlickerRpc(1.6f);

                // Players in the rear part of the bus (z below -2.4) are hurt from a point 2 m
                // behind them, and the driver is spared.
                foreach (PlayerController p in EpisodeDirector.AliveInside())
                    if (p.transform.position.z < -2.4f && !p.IsDriving)
                        D.ServerHurt(p, p.transform.position + Vector3.back * 2f, 1.6f, "");

                // The round ends here, before the gap is reset.
                if (D.I1.Value >= MaxCatches)
                {
                    Bus.ServerEndRound("Arkanızdaki şey otobüsü yuttu.", Endings.Swallowed);
                    return;
                }

                Bus.MessageRpc(D.I1.Value == MaxCatches - 1
                    ? "YİNE YETİŞTİ! Arka cam çatladı... Bir daha yetişirse hepimizi yutacak!"
                    : "YETİŞTİ! Pençesi arka cama indi, otobüs savruldu!");
                // After a catch the pursuer restarts at 24 m, crawling at 4 and stunned for 2.4 s,
                // which gives the bus room to pull away.
                gap = 24f;
                cSpeed = 4f;
                stunUntil = ServerTime + 2.4f;
            }

            Sync();
            // This finishes the episode after 240 of ServerTime even if the bridge was never
            // reached.
            if (ServerTime > 240f) D.ServerFinish(true);
        }

        public override void ServerUse(ulong sender, int item, int action)
        {
            // Only action 0 on the crate item counts, and never once the bridge stage has started.
            if (item != CrateItem || action != 0 || D.Stage.Value == 4) return;
            var p = PlayerController.Of(sender);
            if (p == null || p.IsDead || D.I2.Value <= 0) return;
            // Sadece otobüsün içinden, arka bölümden atılabilir
            if (p.transform.position.z > -2.5f || !BusBuilder.IsInside(p.transform.position)) return;

            D.I2.Value--;
            // A throw counts as a hit only inside 48 m. The event carries the gap on a hit and -1
            // on a miss, which ClientEvent uses to pick its sounds.
            bool hit = gap < 48f;
            D.EventRpc((int)Type, 2, Vector3.zero, hit ? gap : -1f);
            if (hit)
            {
                stunUntil = ServerTime + 2.2f;
                Bus.MessageRpc($"{p.DisplayName} sandığı arka camdan fırlattı — tam yüzüne! Sendeledi. ({D.I2.Value} sandık kaldı)");
                return;
            }
            Bus.MessageRpc($"{p.DisplayName} sandığı attı ama çok uzaktaydı, yola düştü. ({D.I2.Value} sandık kaldı)");
        }

        public override string RadioHint()
        {
            // The checks run in order of priority: nobody watching first, then heat above 70, then
            // the distance to the bridge rounded and floored at 0.
            if (D.Mode.Value == 0)
                return "Arkanızı izleyen yok! Biri arka cama geçsin ve fenerini o şeyin gözlerine tutsun.";
            if (Bus.EngineHeat.Value > 70f)
                return "Motor ısınıyor. Tamirci arka kapağa! Motor yanarsa o şey sizi yakalar.";
            return $"Köprüye {Mathf.Max(0, Mathf.RoundToInt(BridgeAbs - Bus.Distance.Value))} metre. Sandıkları yakına gelince atın, uzaktayken boşa gider.";
        }

        /// <summary>Tehlike kovalayanın uzaklığından gelir; 60 m ve üstünde sıfır.</summary>
        public override float LocalDanger(PlayerController me)
        {
            // A gap of 15 m gives 1 - 15/60 = 0.75, and any gap of 60 m or more gives 0.
            return Mathf.Clamp01(1f - D.F1.Value / 60f);
        }

        public override string ClientHud()
        {
            int left = D.I2.Value;
            string crates = left > 0
                ? $"   ·   Sandık: {left}"
                : "   ·   <color=#9a948a>sandık kalmadı</color>";
            string caught = D.I1.Value > 0
                ? $"   ·   <color=#ff6a50>Yetişti: {D.I1.Value}/{MaxCatches}</color>"
                : "";

            // The bridge stage hides the HUD even though the crate and catch strings were already
            // built.
            if (D.Stage.Value == 4) return "";
            if ((D.Mode.Value & 1) == 0)
                return $"<color=#ff6a50>Arkayı izleyen yok!</color> (arka camda [E])" + crates + caught;

            float g = D.F1.Value;
            // The gap is red under 15 m, orange under 35 m and pale beyond that.
            string col = g < 15f ? "#ff4a3a" : g < 35f ? "#ffb060" : "#d8d2c4";
            string pen = (D.Mode.Value & 2) != 0 ? "   ·   <color=#fff0a0>FENERDE, YAVAŞLADI</color>" : "";
            return $"ARKA CAM: <color={col}><b>{Mathf.RoundToInt(g)} m</b></color>{pen}{crates}{caught}";
        }

        // ============================================================ İSTEMCİ

        private float smoothGap = StartGap;
        private Transform beast;
        private Transform crates;
        /// <summary>
        /// A value no stage can equal, so the first ClientTick always picks an animation.
        /// </summary>
        private float lastStage = -1f;
        private readonly List<Transform> crateVis = new();
        /// <summary>
        /// Tuple elements are copies, so ClientTick writes the changed tuple back into the list.
        /// </summary>
        private readonly List<(Transform go, Vector3 vel, float ttl)> flying = new();

        private CharacterRig rig;
        private Transform[] eyes;
        private Material eyeMat;
        private Light glow;
        private AudioSource breath;
        private float stepT, sway;

        public override void ClientBegin()
        {
            // A client that begins mid-chase starts from the current replicated gap instead of
            // StartGap.
            smoothGap = D.F1.Value > 0 ? D.F1.Value : StartGap;

            beast = new GameObject("Kovalayan").transform;
            // The rig can be null. Eyes are then never built, and ClientTick checks both before
            // moving them.
            rig = CharacterRig.Spawn(CharacterLibrary.Named("mon_parasite", "mon_drake"), beast, Height);
            if (rig != null)
            {
                rig.Recolor(new Color(0.035f, 0.03f, 0.035f), 0.88f);
                rig.Anim.Play("crawl_fast", 0f);
                rig.NeckStretch = 0.12f;
                foreach (var rd in rig.Renderers)
                    if (rd != null) rd.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

                // Gözler: iki büyük, iki küçük
                eyeMat = MatLib.Unique(new Color(1.0f, 0.25f, 0.15f), 5f);
                // Indices 0 and 1 are the large 0.30 eyes and 2 and 3 the small 0.18 ones;
                // ClientTick places them in that order.
                eyes = new Transform[4];
                for (int i = 0; i < 4; i++)
                {
                    var go = MatLib.VisualMat(PrimitiveType.Sphere, beast, Vector3.zero,
                        Vector3.one * (i < 2 ? 0.30f : 0.18f), eyeMat, "Goz");
                    go.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    eyes[i] = go.transform;
                }
            }

            var lg = new GameObject("KirmiziIsik");
            lg.transform.SetParent(beast, false);
            glow = lg.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.15f, 0.08f);
            glow.range = 14f;
            glow.intensity = 1.4f;
            glow.shadows = LightShadows.None;

            var bg = new GameObject("Soluk");
            bg.transform.SetParent(beast, false);
            breath = bg.AddComponent<AudioSource>();
            breath.clip = GameAssets.Clip("breath");
            breath.loop = true;
            breath.pitch = 0.45f;
            breath.spatialBlend = 1f;
            breath.rolloffMode = AudioRolloffMode.Linear;
            breath.minDistance = 6f;
            breath.maxDistance = 90f;
            breath.dopplerLevel = 0f;
            // Starts silent, and ClientTick sets the volume from danger on every frame.
            breath.volume = 0f;
            if (breath.clip != null) breath.Play();

            // Sandıklar — otobüsün arka kısmında yığılı
            crates = new GameObject("Sandiklar").transform;
            var crateMat = MatLib.Tex("seat_fabric", Vector2.one, new Color(0.45f, 0.3f, 0.16f));
            // i % 2 alternates x and depth, and i / 2 stacks rows 0.44 apart. Crate 3 sits at
            // (-0.80, 0.66, -5.21), and the yaw formula gives -6, -2, 2 and 6 degrees for crates 0
            // to 3.
            for (int i = 0; i < MaxCrates; i++)
            {
                var go = MatLib.VisualMat(PrimitiveType.Cube, crates,
                    new Vector3(-0.85f + (i % 2) * 0.05f, 0.22f + (i / 2) * 0.44f, -4.75f - (i % 2) * 0.46f),
                    new Vector3(0.5f, 0.42f, 0.42f), crateMat, "Sandik");
                go.transform.localRotation = Quaternion.Euler(0, (i * 17) % 13 - 6, 0);
                crateVis.Add(go.transform);
            }
            // Yığının tamamı tek bir etkileşim alanı
            WorldItem.Create(crates, new Vector3(-0.85f, 0.6f, -4.95f), new Vector3(0.9f, 1.3f, 1.2f), CrateItem,
                p => {
                    int left = D.I2.Value;
                    if (D.Stage.Value == 4) return "";
                    if (left <= 0) return "Sandık kalmadı";
                    return $"KARGO SANDIĞI ({left})\n[E basılı tut] Arka camdan fırlat";
                },
                p => D.I2.Value > 0 ? 1.1f : 0f);

            BuildBridge();
            // Reset again so a re-begun episode replays the stage animation.
            lastStage = -1f;
        }

        private Transform bridge;

        // Kovalamanın sonundaki köprü: korkuluklar, dikmeler, altta koyu su, ayaklar ve kemer.
        private void BuildBridge()
        {
            bridge = new GameObject("Kopru").transform;
            float rails = 5f;
            var steel = MatLib.Tex("metal", new Vector2(8, 1), new Color(0.35f, 0.33f, 0.3f));
            var water = MatLib.Unique(new Color(0.015f, 0.025f, 0.035f));
            if (water.HasProperty("_Smoothness")) water.SetFloat("_Smoothness", 0.95f);
            float len = 60f;

            foreach (float s in new[] { -1f, 1f })
            {
                // Üst ve alt korkuluk + dikmeler
                MatLib.VisualMat(PrimitiveType.Cube, bridge, new Vector3(s * (rails + 1.2f), 0.2f, len * 0.5f), new Vector3(0.12f, 0.12f, len), steel, "Korkuluk");
                MatLib.VisualMat(PrimitiveType.Cube, bridge, new Vector3(s * (rails + 1.2f), -0.25f, len * 0.5f), new Vector3(0.08f, 0.08f, len), steel, "Korkuluk");
                for (int i = 0; i <= 12; i++)
                    MatLib.VisualMat(PrimitiveType.Cube, bridge, new Vector3(s * (rails + 1.2f), -0.2f, i * len / 12f), new Vector3(0.1f, 1f, 0.1f), steel, "Dikme");
                // Koyu su yüzeyi
                MatLib.VisualMat(PrimitiveType.Cube, bridge, new Vector3(s * (rails + 30f), -4.7f, len * 0.5f), new Vector3(56f, 0.1f, len + 30f), water, "Su");
            }
            // Ayaklar
            var concrete = MatLib.Tex("facade_concrete", new Vector2(1, 3), new Color(0.5f, 0.5f, 0.5f));
            foreach (float s in new[] { -1f, 1f })
                MatLib.VisualMat(PrimitiveType.Cube, bridge, new Vector3(s * (rails + 1.6f), 3.3f, 0), new Vector3(0.7f, 8, 0.7f), concrete, "Ayak");
            MatLib.VisualMat(PrimitiveType.Cube, bridge, new Vector3(0, 7.1f, 0), new Vector3(rails * 2 + 4f, 0.6f, 0.7f), concrete, "Kemer");
        }

        public override void ClientEnd()
        {
            if (beast != null) Destroy(beast.gameObject);
            if (crates != null) Destroy(crates.gameObject);
            if (bridge != null) Destroy(bridge.gameObject);
            // Thrown crates are created without a parent, so they are not removed with beast or
            // crates and are destroyed one by one here.
            foreach (var f in flying) if (f.go != null) Destroy(f.go.gameObject);
            flying.Clear();
            crateVis.Clear();
            // Clearing beast makes ClientTick return early after the episode ends.
            beast = crates = bridge = null;
            rig = null;
        }

        public override void ClientTick(float dt)
        {
            if (beast == null) return;

            var busState = BusState.Instance;
            float busSpeed = busState != null ? busState.Speed.Value : 0f;
            float target = D.F1.Value;
            // Büyük sıçramada doğrudan atla, küçük farkta süzülerek yaklaş
            smoothGap = Mathf.Abs(target - smoothGap) > 30f ? target : Mathf.Lerp(smoothGap, target, 6f * dt);

            int stage = D.Stage.Value;
            float speed = D.F2.Value;

            // The sway phase advances faster as the pursuer speeds up.
            sway += dt * (0.6f + speed * 0.05f);
            float swayX = Mathf.Sin(sway) * 1.1f;

            // The body sits 2.125 m farther back than HeadPos for the same gap, with a lateral
            // sway of up to 1.1 m.
            beast.position = new Vector3(swayX, -0.7f,
                -6.2f - smoothGap - 2.125f);
            beast.rotation = Quaternion.Euler(0f, Mathf.Cos(sway) * 6f, 0f);

            if (rig != null)
            {
                // Durum değişince animasyon: saldırı ve çığlık tek seferlik, acı ve koşu döngülü
                if (stage != lastStage)
                {
                    if (stage == 3) rig.Anim.PlayOnce("z_attack", 0.05f, 1.4f);
                    else if (stage == 2) rig.Anim.Play("z_agony", 0.1f);
                    else if (stage == 4) rig.Anim.PlayOnce("z_scream", 0.2f);
                    else rig.Anim.Play("crawl_fast", 0.15f);
                    lastStage = stage;
                }
                // Running playback follows the pursuer speed, from 0.6× to 1.8×, so a speed of 10
                // plays at normal rate.
                if (stage == 1) rig.Anim.SetSpeed(Mathf.Clamp(speed / 10f, 0.6f, 1.8f));

                // Fenerdeyken ve yakınken titremesi, kafasının arkaya çekilip bakması
                rig.Jitter = (D.Mode.Value & 2) != 0 ? 5f : smoothGap < 12 ? 2f : 0f;
                rig.HeadExtra = Quaternion.Euler(-35f, 0, Mathf.Sin(Time.time * 3f) * 8f);

                // Gözler her karede kafanın göz hizasına taşınır
                if (eyes != null && rig.Head != null)
                {
                    Vector3 c = rig.EyeCenter;
                    // Offsets are given for a 1.75 m skeleton and scaled by 8.5 / 1.75 ≈ 4.86, so
                    // the large eyes sit about 0.17 m either side of centre.
                    float k = Height / 1.75f;   // 1.75 m'lik iskelete göre ölçek
                    Vector3 r = beast.right, u = Vector3.up;
                    eyes[0].position = c - r * 0.035f * k;
                    eyes[1].position = c + r * 0.035f * k;
                    eyes[2].position = c - r * 0.06f * k + u * 0.05f * k;
                    eyes[3].position = c + r * 0.06f * k + u * 0.05f * k;

                    // Pinning dims the eyes to 1.5. Otherwise the glow pulses between 4.5 and 7.5.
                    float mood = (D.Mode.Value & 2) != 0 ? 1.5f : 6f + Mathf.Sin(Time.time * 7f) * 1.5f;
                    eyeMat.SetColor("_EmissionColor", new Color(1f, 0.25f, 0.15f) * mood);
                    glow.transform.position = c + Vector3.up * 1.2f;
                }
            }

            // Same formula as LocalDanger, but on the smoothed gap so the audio follows what is
            // drawn.
            float danger = Mathf.Clamp01(1f - smoothGap / 60f);
            if (breath != null) breath.volume = (0.4f + danger * 0.6f) * GameSettings.Sfx;

            // The footstep timer drains faster with speed. At speed 18 the rate is capped at 2,
            // giving a step every 0.21 s.
            stepT -= dt * Mathf.Clamp(speed / 9f, 0.4f, 2f);
            if (stepT <= 0f && stage != 4)
            {
                stepT = 0.42f;
                var sfx = SoundFx.Instance;
                // Step sounds play within 80 m and camera shake within 30 m, and neither happens
                // on the bridge.
                if (sfx != null && smoothGap < 80f)
                    sfx.PlayNamed("bump", beast.position + Vector3.up, 0.5f + danger * 0.5f, Random.Range(0.45f, 0.6f), 90f);
                var me = PlayerController.Local;
                if (me != null && smoothGap < 30f) me.Shake(0.08f + danger * 0.25f);
            }

            // Köprü — segmentin 600. metresinde
            if (bridge != null)
            {
                // Set every frame because the road position has to be converted into bus space
                // again as the bus moves.
                bridge.position = EpisodeUtil.RoadToBus(BridgeAbs, 0f, 0f);
            }

            // Yığında kalan sandık kadarı görünür
            int left = D.I2.Value;
            // Visible crates are the first ones in the stack, up to the count left, and only
            // changed items are toggled.
            for (int i = 0; i < crateVis.Count; i++)
                if (crateVis[i] != null && crateVis[i].gameObject.activeSelf != (i < left))
                    crateVis[i].gameObject.SetActive(i < left);

            // Fırlatılmış sandıklar — arkaya düşüp savruluyor
            for (int i = flying.Count - 1; i >= 0; i--)
            {
                var f = flying[i];
                if (f.go == null) { flying.RemoveAt(i); continue; }
                f.vel += Vector3.down * 12f * dt;
                // Gravity is 12, and bus speed is subtracted so thrown crates fall behind the bus.
                // Hitting the floor at -0.5 reverses and damps the vertical speed and slows
                // horizontal motion.
                Vector3 p = f.go.position + (f.vel + Vector3.back * busSpeed) * dt;
                if (p.y < -0.5f) { p.y = -0.5f; f.vel = new Vector3(f.vel.x * 0.5f, -f.vel.y * 0.25f, f.vel.z * 0.4f); }
                f.go.position = p;
                f.go.Rotate(200f * dt, 90f * dt, 0);
                f.ttl -= dt;
                // Each crate is removed after its 4 s lifetime or once it passes z -120.
                if (f.ttl <= 0f || p.z < -120f) { Destroy(f.go.gameObject); flying.RemoveAt(i); }
                else flying[i] = f;
            }
        }

        public override void ClientEvent(int code, Vector3 pos, float f)
        {
            var sfx = SoundFx.Instance;
            switch (code)
            {
                case 1:   // kükreme — yaratığın kendisinden geliyor
                {
                    if (sfx != null)
                        sfx.PlayNamed("monster_growl", beast != null ? beast.position + Vector3.up * 3f : pos, 1f, Random.Range(0.5f, 0.62f), 120f);
                    break;
                }
                case 2:   // sandık fırlatıldı
                {
                    var go = MatLib.Visual(PrimitiveType.Cube, null, new Vector3(Random.Range(-0.4f, 0.4f), 1.4f, -6.5f),
                        new Vector3(0.5f, 0.42f, 0.42f), new Color(0.45f, 0.3f, 0.16f), 0f, "UcanSandik");
                    // It launches upward and backward with a random sideways drift and lives 4 s.
                    flying.Add((go.transform, new Vector3(Random.Range(-1f, 1f), 3f, -9f), 4f));
                    if (sfx != null)
                    {
                        sfx.PlayNamed("glass_hit", new Vector3(0, 1.4f, -6.2f), 0.8f, 1f, 14f);
                        // Only a hit (f above 0) adds the creature's screech.
                        if (f > 0f) sfx.PlayNamed("monster_screech", beast != null ? beast.position + Vector3.up * 3f : pos, 1f, 0.7f, 90f);
                    }
                    break;
                }
                case 3:   // yakalandı
                {
                    if (sfx != null)
                    {
                        sfx.PlayUINamed("roof_bang", 1f);
                        sfx.PlayUINamed("glass_crack", 0.9f);
                        sfx.PlayUINamed("monster_screech", 0.9f);
                    }
                    GameUI.Flash(new Color(0.4f, 0f, 0f, 0.85f));
                    // The catch event fills the fear value and shakes the local player at full
                    // strength on every client.
                    if (PS1Screen.Instance != null) PS1Screen.Instance.Fear = 1f;
                    if (PlayerController.Local != null) PlayerController.Local.Shake(1f);
                    break;
                }
                case 4:   // köprü
                    if (sfx != null)
                        sfx.PlayNamed("monster_screech", beast != null ? beast.position + Vector3.up * 3f : pos, 1f, 0.55f, 150f);
                    break;
            }
        }
    }
}
