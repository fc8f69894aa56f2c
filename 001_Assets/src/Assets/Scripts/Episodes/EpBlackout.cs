/*
 * Runs the blackout episode on the server and mirrors it on clients through the director's
 * networked fields: PowerOut, Stage (1 the bus has not stopped, 2 the transformer is placed, 3
 * power is back), F1 for the transformer's road distance and I1 for its side. Once the bus nearly
 * stops, the server places the transformer, plays howls and spawns a stalker when someone is
 * outside. Power returns when a living player uses the switch from close by, or after the timeout.
 * Clients build the transformer lazily from stage 2, keep it scrolled with the road and animate
 * its lamp, lever and hum from Stage.
 */
using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// KARARTMA. Uzakta bir trafo patlar ve otobüste akım kesilir: motor susar, farlar ve iç ışıklar
    /// söner, yalnız acil lambalar yanıp söner; sigorta, otomat ve yedek sigorta işe yaramaz.
    /// Otobüs durunca ileride, yol kenarında vızıldayan trafo binası görünür. Biri dışarı çıkıp
    /// trafonun şalterini kaldırınca akım geri gelir ve bölüm biter. Karanlıkta dışarıda bir şey dolaşır.
    /// </summary>
    public class EpBlackout : Episode
    {
        /// <summary>
        /// Item id given to WorldItem.Create and checked in ServerUse to recognise the switch.
        /// </summary>
        public const int ItemTrafo = 1;

        /// <summary>Trafo binasının yoldan uzaklığı (merkez) ve şalterin binaya göre yeri.</summary>
        const float TrafoX = 9.8f;
        /// <summary>
        /// The x is mirrored by Side, so with Side 1 the switch stands 1.3 m nearer the road than
        /// the building centre at 9.8 m.
        /// </summary>
        static readonly Vector3 SwitchLocal = new Vector3(-1.3f, 0.45f, 0f);
        /// <summary>
        /// Compared with ServerTime, so it counts seconds from episode start, not from when the
        /// transformer appears.
        /// </summary>
        const float Timeout = 240f;

        float endAt, nextHowl, stalkAt;
        /// <summary>
        /// Tracks whether this episode spawned a stalker, so ServerEnd and Restore stop one only if
        /// it exists.
        /// </summary>
        bool stalker;

        // istemci
        Transform trafo, lever;
        Renderer lamp;
        Light lampLight;
        AudioSource buzz;
        /// <summary>
        /// True while this client has written RoadView.LampOverride, so ClientEnd clears only an
        /// override it set itself.
        /// </summary>
        bool dimmedLamps;

        public override EpisodeType Type => EpisodeType.Blackout;
        public override string Title => "KARARTMA";
        public override bool ShouldStart(float rel) => rel >= 120f;

        /// <summary>Trafonun yol mesafesi (F1) ve yanı (I1: +1 sağ, -1 sol).</summary>
        float TrafoD => D.F1.Value;
        /// <summary>
        /// Any non-negative I1 gives side 1. ServerBegin stores 1, so the building's face, switch
        /// and lamp all use side 1.
        /// </summary>
        int Side => D.I1.Value < 0 ? -1 : 1;

        /// <summary>
        /// Example: with F1 1022.2, Side 1, bus Distance 1000 and BusX 0, the switch lies at (8.5,
        /// 0.45, 22.2) relative to the bus. The value shifts every tick as the bus moves.
        /// </summary>
        Vector3 SwitchServer()
            => EpisodeUtil.RoadToBusServer(TrafoD + SwitchLocal.z, Side * (TrafoX + SwitchLocal.x), SwitchLocal.y);

        // Stage: 1 otobüs duruyor, 2 trafo bekleniyor, 3 akım geldi
        public override void ServerBegin()
        {
            // PowerOut is what darkens the CCTV screen and makes BusLit and HighBeamHits report
            // false.
            D.PowerOut.Value = true;
            D.Stage.Value = 1;
            D.I1.Value = 1;          // kapı tarafı
            // F1 stays 0 until the bus stops; clients build nothing before stage 2 anyway.
            D.F1.Value = 0f;
            stalker = false;
            nextHowl = ServerTime + 12f;
            D.FlickerRpc(1.5f);
            D.EventRpc((int)Type, 0, new Vector3(18f, 4f, 60f), 0f);
            Bus.MessageRpc("Uzakta mavi bir patlama... Otobüste akım kesildi. Motor sustu, farlar söndü.");
            D.ServerSetObjective("Akım yok. Otobüs duruyor... acil lambalardan başka ışık yok.");
        }

        public override void ServerEnd()
        {
            D.PowerOut.Value = false;
            if (stalker && HorrorDirector.Instance != null) HorrorDirector.Instance.ServerStopStalker();
            stalker = false;
        }

        public override void ServerTick(float dt)
        {
            // Stage 3 only waits out the two-second delay set in Restore, then finishes
            // successfully.
            int st = D.Stage.Value;
            if (st == 3)
            {
                if (ServerTime > endAt) D.ServerFinish(true);
                return;
            }
            if (st == 1)
            {
                // Stage 1 always returns here, so the howls, the stalker and the timeout only run
                // in stage 2.
                if (Bus.Speed.Value > 0.2f) return;
                // otobüs durdu: trafo ileride, yol kenarında
                D.F1.Value = Bus.Distance.Value + 6.2f + 16f;
                // F1 was just set 22.2 m (6.2 + 16) past the bus's current distance, which puts
                // the building ahead of the stopped bus.
                D.Stage.Value = 2;
                // The stalker cannot appear until 20 s after the stop in solo play, or 12 s with a
                // crew.
                stalkAt = ServerTime + (BusState.Solo ? 20f : 12f);
                Bus.MessageRpc("İleride, yol kenarında bir trafo binası vızıldıyor. Biri inip şalterini kaldırmalı.");
                D.ServerSetObjective("Trafo ileride, kapı tarafında. Şalteri kaldırın. Karanlıkta yalnız kalmayın.");
                return;
            }

            if (ServerTime > nextHowl)
            {
                // Example: with Ease 1.5, a roll of 15 puts the next howl 10 s later.
                nextHowl = ServerTime + Random.Range(12f, 18f) / BusState.Ease;
                D.SoundRpc("distant_howl", new Vector3(Random.value < 0.5f ? -25f : 25f, 2f, Random.Range(-40f, 30f)), 0.8f, Random.Range(0.7f, 0.9f), 90f);
            }
            // dışarı çıkan olunca karanlıktan bir şey gelir
            if (!stalker && ServerTime > stalkAt && EpisodeDirector.AliveOutside().Count > 0 && HorrorDirector.Instance != null)
            {
                // Set before spawning, so the stalker spawns at most once per blackout.
                stalker = true;
                // It spawns behind the bus on the side away from the transformer. Its multiplier
                // rises from 0.7 for a crew of one to 1 for four or more, then is scaled by the
                // difficulty ease.
                HorrorDirector.Instance.ServerSpawnStalker(new Vector3(-Side * 6f, -0.7f, BusState.Solo ? -55f : -42f),
                    Mathf.Lerp(0.7f, 1f, (BusState.Crew - 1) / 3f) * Difficulty.EaseMul(Bus.Diff.Value));
                Bus.MessageRpc("Arkada, karanlıkta bir şey yola çıktı. Ona bakarken kıpırdamıyor...");
            }
            // Since ServerTime counts from episode start, power returns by itself after 240 s,
            // with no player credited.
            if (ServerTime > Timeout) Restore(null);
        }

        /// <summary>
        /// The stage-3 guard makes any later call, such as a late switch use, do nothing.
        /// </summary>
        void Restore(PlayerController by)
        {
            if (D.Stage.Value == 3) return;
            D.PowerOut.Value = false;
            Bus.LightsOn.Value = true;
            D.Stage.Value = 3;
            // Gives clients two seconds to show the green lamp and raised lever before ServerTick
            // finishes the episode.
            endAt = ServerTime + 2f;
            if (stalker && HorrorDirector.Instance != null) HorrorDirector.Instance.ServerStopStalker();
            stalker = false;
            D.EventRpc((int)Type, 2, SwitchServer(), 0f);
            if (by != null)
            {
                // Only a restore done by a player counts toward the repairs stat.
                Bus.ServerStat(by.OwnerClientId, BusState.Stat.Repairs);
                Bus.MessageRpc(by.DisplayName + " trafonun şalterini kaldırdı. Akım geldi, motor öksürerek çalıştı.");
            }
            else Bus.MessageRpc("Işıklar bir anda geri geldi... kimse şaltere dokunmamıştı.");
            D.ServerSetObjective("");
        }

        public override void ServerUse(ulong sender, int item, int action)
        {
            if (item != ItemTrafo || action != 0 || D.Stage.Value != 2) return;
            var p = PlayerController.Of(sender);
            if (p == null || p.IsDead) return;
            // Reach is 3.2 m, measured on the ground plane against the switch's current moving
            // position.
            var d = p.transform.position - SwitchServer(); d.y = 0f;
            if (d.magnitude > 3.2f) return;
            Restore(p);
        }

        public override string RadioHint()
        {
            if (D.Stage.Value == 2) return "Bölgede trafo arızası var. Trafo önünüzde, kapı tarafında. Şalteri kaldıran akımı getirir; tamirci daha hızlı.";
            return base.RadioHint();
        }

        // ------------------------------------------------------------------ istemci

        public override void ClientBegin()
        {
            dimmedLamps = false;
        }

        /// <summary>
        /// Parents everything under the road's world transform so it scrolls with the road. Place
        /// then sets its distance along the road.
        /// </summary>
        void BuildTrafo(RoadView rv)
        {
            trafo = new GameObject("Trafo").transform;
            trafo.SetParent(rv.World, false);
            var brick = MatLib.Tex("facade_brick", new Vector2(1.5f, 1f), new Color(0.45f, 0.42f, 0.4f));
            var steel = MatLib.Tex("metal", Vector2.one, new Color(0.3f, 0.3f, 0.32f));
            // The building base sits 0.75 m below the bus origin, and the heights below are offset
            // from it.
            float ground = -0.75f;
            MatLib.SolidMat(PrimitiveType.Cube, trafo, new Vector3(0f, ground + 1.5f, 0f), new Vector3(2.4f, 3f, 3.4f), brick, "TrafoBinasi");
            MatLib.VisualMat(PrimitiveType.Cube, trafo, new Vector3(0f, ground + 3.1f, 0f), new Vector3(2.7f, 0.2f, 3.7f), steel, "TrafoCati");
            // yola bakan duvar: kapı, uyarı levhası, şalter kutusu
            float face = -Side * 1.22f;
            // Uses face, the wall turned toward the road: for Side 1 it is x -1.22 on a building
            // standing at +9.8.
            MatLib.VisualMat(PrimitiveType.Cube, trafo, new Vector3(face, ground + 1.05f, 0.9f), new Vector3(0.05f, 2.1f, 1f), steel, "TrafoKapisi");
            MatLib.Visual(PrimitiveType.Cube, trafo, new Vector3(face * 1.01f, ground + 2.3f, -0.9f), new Vector3(0.04f, 0.45f, 0.45f), new Color(0.95f, 0.8f, 0.1f), 0.3f, "YuksekGerilim");
            // For Side 1 the box sits just outside that wall at x -1.35, and the lever is placed
            // 0.18 m further out.
            var box = new Vector3(-Side * (1.2f + 0.15f), SwitchLocal.y, 0f);
            MatLib.Visual(PrimitiveType.Cube, trafo, box, new Vector3(0.3f, 0.7f, 0.5f), new Color(0.35f, 0.36f, 0.32f), 0f, "SalterKutusu");
            lever = new GameObject("SalterKolu").transform;
            lever.SetParent(trafo, false);
            lever.localPosition = box + new Vector3(-Side * 0.18f, 0f, 0f);
            // 150° about z is the lever's down pose. ClientTick eases it toward 30° once power is
            // back.
            lever.localRotation = Quaternion.Euler(0f, 0f, Side * 150f);   // aşağıda
            MatLib.Visual(PrimitiveType.Cube, lever, new Vector3(0f, 0.2f, 0f), new Vector3(0.06f, 0.4f, 0.06f), new Color(0.75f, 0.1f, 0.05f), 0.2f, "Kol");
            // çatıda yanıp sönen ikaz lambası
            var l = MatLib.Visual(PrimitiveType.Sphere, trafo, new Vector3(face * 0.8f, ground + 3.35f, 0f), new Vector3(0.25f, 0.25f, 0.25f), Color.red, 0f, "IkazLambasi");
            lamp = l.GetComponent<Renderer>();
            lamp.sharedMaterial = MatLib.Unique(new Color(0.3f, 0.02f, 0.02f), 0.01f);
            lampLight = new GameObject("IkazIsigi").AddComponent<Light>();
            lampLight.transform.SetParent(trafo, false);
            lampLight.transform.localPosition = new Vector3(face * 1.2f, ground + 3.2f, 0f);
            lampLight.type = LightType.Point; lampLight.range = 10f; lampLight.intensity = 0f;
            lampLight.color = new Color(1f, 0.1f, 0.05f); lampLight.shadows = LightShadows.None;
            buzz = trafo.gameObject.AddComponent<AudioSource>();
            buzz.clip = GameAssets.Clip("light_buzz"); buzz.loop = true; buzz.spatialBlend = 1f;
            buzz.rolloffMode = AudioRolloffMode.Linear; buzz.maxDistance = 30f; buzz.volume = 0.7f * GameSettings.Sfx;
            if (buzz.clip != null) buzz.Play();

            // The first callback gives the prompt for each stage. The second gives 2 for a
            // mechanic, 3 solo and 4.5 otherwise during stage 2, and 0 in other stages, which
            // matches the radio hint that a mechanic is faster.
            WorldItem.Create(trafo, new Vector3(Side * SwitchLocal.x, SwitchLocal.y, SwitchLocal.z), new Vector3(1.2f, 1.4f, 1.2f), ItemTrafo,
                p => D.Stage.Value == 2 ? "TRAFO\n[E basılı tut] ŞALTERİ KALDIR" : D.Stage.Value == 3 ? "Akım geldi" : "Trafo binası",
                p => D.Stage.Value == 2 ? (p.Role.Value == (int)RoleType.Mechanic ? 2f : BusState.Solo ? 3f : 4.5f) : 0f);
            Place(rv);
        }

        void Place(RoadView rv)
        {
            // Example: with F1 1022.2 and SmoothDistance 1000, the building is placed 22.2 m
            // ahead. Using the smoothed distance keeps it moving with the drawn road.
            trafo.localPosition = new Vector3(Side * TrafoX, 0f, TrafoD - rv.SmoothDistance);
        }

        public override void ClientEnd()
        {
            if (trafo != null) Destroy(trafo.gameObject);
            trafo = null; lever = null; lamp = null; lampLight = null; buzz = null;
            if (dimmedLamps) RoadView.LampOverride = null;
            dimmedLamps = false;
        }

        public override void ClientTick(float dt)
        {
            // trafo patlayınca sokak lambaları da söner
            bool dark = D.PowerOut.Value;
            // The override is written only when PowerOut changes: near-black street lamps during
            // the outage, cleared after it.
            if (dark != dimmedLamps)
            {
                dimmedLamps = dark;
                RoadView.LampOverride = dark ? new Color(0.02f, 0.02f, 0.025f) : (Color?)null;
            }

            var rv = RoadView.Instance;
            int st = D.Stage.Value;
            // F1 holds the transformer distance only from stage 2 on, so nothing is built or
            // placed before then.
            if (rv == null || rv.World == null || st < 2) return;
            if (trafo == null) BuildTrafo(rv);
            Place(rv);

            bool restored = st == 3;
            // The lamp is lit 0.4 s of every 0.8 s until power returns, then stays green.
            bool blink = !restored && Mathf.Repeat(Time.time, 0.8f) < 0.4f;
            if (lamp != null) lamp.sharedMaterial.SetColor("_EmissionColor", restored ? new Color(0.2f, 2.5f, 0.3f) : blink ? new Color(3f, 0.1f, 0.05f) : Color.black);
            if (lampLight != null)
            {
                lampLight.color = restored ? new Color(0.3f, 1f, 0.3f) : new Color(1f, 0.1f, 0.05f);
                lampLight.intensity = restored || blink ? 1.8f : 0f;
            }
            if (lever != null)
                lever.localRotation = Quaternion.Slerp(lever.localRotation, Quaternion.Euler(0f, 0f, restored ? Side * 30f : Side * 150f), 8f * dt);
            // Recomputed each frame so it follows the SFX setting; it drops from 0.7 to 0.25 after
            // the restore.
            if (buzz != null) buzz.volume = (restored ? 0.25f : 0.7f) * GameSettings.Sfx;
        }

        public override void ClientEvent(int code, Vector3 pos, float f)
        {
            var fx = SoundFx.Instance;
            switch (code)
            {
                case 0:   // uzakta trafo patladı, akım kesildi
                    if (fx != null) { fx.PlayNamed("power_down", new Vector3(0f, 1.5f, 0f), 1f, 0.8f, 40f); fx.PlayNamed("crash", pos, 0.6f, 0.6f, 200f); }
                    // The blast only ever raises Fear, never lowers it.
                    if (PS1Screen.Instance != null) PS1Screen.Instance.Fear = Mathf.Max(PS1Screen.Instance.Fear, 0.6f);
                    GameUI.Flash(new Color(0.5f, 0.6f, 1f, 0.35f));
                    break;
                case 2:   // şalter kalktı
                    if (fx != null) { fx.PlayNamed("ratchet", pos, 1f, 0.8f, 25f); fx.PlayNamed("light_buzz", new Vector3(0f, 2.3f, 0f), 0.5f, 1f, 30f); }
                    // Extends a running flicker without shortening it.
                    HorrorDirector.FlickerUntil = Mathf.Max(HorrorDirector.FlickerUntil, Time.time + 0.8f);
                    break;
            }
        }

        public override float LocalDanger(PlayerController me)
        {
            if (D.Stage.Value == 3) return 0f;
            // Gives 0.7 outside and 0.35 inside during stages 1 and 2.
            return me.IsOutside ? 0.7f : 0.35f;
        }

        public override string ClientHud()
        {
            if (D.Stage.Value != 2) return "";
            var rv = RoadView.Instance;
            // Without a RoadView the distance shows 0. Once the bus has passed the transformer the
            // value is clamped to 0 m rather than going negative.
            float dist = rv != null ? TrafoD - rv.SmoothDistance : 0f;
            return $"<color=#ff6a50>ELEKTRİK YOK</color>   ·   Trafo: {Mathf.Max(0, Mathf.RoundToInt(dist))} m ileride, kapı tarafında";
        }
    }
}
