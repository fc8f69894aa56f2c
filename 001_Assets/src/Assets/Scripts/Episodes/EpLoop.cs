/*
 * Runs a repeating-street episode in which the server decides, lap by lap, whether the street has
 * an anomaly and checks which side the bus ended on. Clients show that lap's anomaly by switching
 * prepared props and global visual overrides. The server keeps all shared state in the director's
 * networked values. Stage is 1 for laps and 2 for the exit, I1 counts correct laps in a row, I2
 * holds the current anomaly index (0 for none), and F1 counts laps. The server also triggers
 * client effects through event codes 1 to 3, which ClientEvent handles.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace SonDurak
{
    /// <summary>Sonsuz döngü bölümü.</summary>
    public class EpLoop : Episode
    {
        public const int AnomalyCount = 11;
        /// <summary>
        /// Index of the anomaly this client is currently showing, written only by Apply; 0 means
        /// none.
        /// </summary>
        public static int ActiveAnomaly;

        /// <summary>
        /// Indexed by anomaly number 1 to AnomalyCount, so the array holds AnomalyCount + 1 entries
        /// and slot 0 lines up with "no anomaly".
        /// </summary>
        public static readonly string[] AnomalyNames =
        {
            "",
            "Kırmızı sokak lambaları",
            "Yolda duran adam",
            "Yolcular şoföre bakıyor",
            "Durak tabelası değişmiş",
            "Direklerde asılı bedenler",
            "Yol kenarında mankenler",
            "Otobüs ışıkları kırmızı",
            "Yolda kan izi",
            "Binalar çok uzun",
            "Radyoda müzik kutusu",
            "Durakta yüzsüz kalabalık"
        };

        /// <summary>
        /// Server-side only: the last non-zero anomaly rolled, so the next roll can avoid repeating
        /// it.
        /// </summary>
        private int lastAnomaly;
        private Transform root;
        private GameObject standingMan;
        private GameObject roadBlood;
        private GameObject crowd;
        private GameObject hanged;
        private GameObject mannequins;
        private TextMesh stopLabel;
        private TextMesh counter;
        private AudioSource music;
        private float fadeT;
        private readonly List<GameObject> objs = new List<GameObject>();
        /// <summary>
        /// Starts at -1 so the first ClientTick always calls Apply, even when the anomaly is 0.
        /// </summary>
        private int shown = -1;

        public override EpisodeType Type => EpisodeType.Loop;
        public override string Title => "SONSUZ DÖNGÜ";
        public override bool ShouldStart(float rel) => rel >= 60f;

        /// <summary>
        /// Absolute road distance where the repeated street begins. The lap end (+148), the exit
        /// finish (+175) and the teleport target (-18) are all offsets from it.
        /// </summary>
        private float LoopStartAbs => SegStartD + 170f;

        /// <summary>
        /// Resets the shared counters, so a stale anomaly or streak never carries over into the
        /// first lap, which always starts normal.
        /// </summary>
        public override void ServerBegin()
        {
            D.Stage.Value = 1;     // 1=calışma turları, 2=çıkış
            D.I1.Value = 0;        // doğru tur sayısı
            D.I2.Value = 0;        // bu turdaki anomali (0=yok)
            D.F1.Value = 0f;       // tur sayacı
            lastAnomaly = 0;
            Bus.MessageRpc("Bu yolu... daha önce görmediniz mi? Bu turda her şeyi aklınızda tutun: sokağın NORMAL hali bu.");
            UpdateObjective();
        }

        private void UpdateObjective()
        {
            D.ServerSetObjective($"Aynı sokak tekrar ediyor. Köprüdeki tabelayı okuyun. Çıkış: {D.I1.Value}/3");
        }

        public override void ServerTick(float dt)
        {
            // A lap ends once the bus passes 148 units into the loop.
            float endAbs = LoopStartAbs + 148f;

            if (D.Stage.Value == 2)
            {
                // In the exit stage the bus is not teleported, so it drives on past endAbs. The
                // run finishes 27 units after the last lap end, at +175.
                if (Bus.Distance.Value > LoopStartAbs + 160f + 15f)
                {
                    Bus.MessageRpc("Döngü kırıldı. Yol nihayet ileri gidiyor...");
                    D.ServerFinish(true);
                }
                return;
            }

            // Tur sonu
            if (Bus.Distance.Value < endAbs) return;

            // The bus's lateral position when the lap ends decides the answer: negative X counts
            // as the left branch.
            bool wentLeft = Bus.BusX.Value < 0f;
            bool anomaly = D.I2.Value != 0;
            // Left is correct only with an anomaly, right only without one. For example, anomaly 0
            // with BusX = 1.2 is correct.
            bool correct = anomaly == wentLeft;   // ANOMALİ varsa sola, yoksa sağa

            // F1 is a float network value, so it is rounded before incrementing.
            int lap = Mathf.RoundToInt(D.F1.Value) + 1;
            D.F1.Value = lap;

            if (correct){
                D.I1.Value++;
            }else{
                // A wrong answer resets the streak to zero, so three correct laps must come in a
                // row.
                D.I1.Value = 0;
                D.FlickerRpc(2.2f);
                D.EventRpc((int)Type, 2, new Vector3(0, 1.6f, 0), 0f);
                if (anomaly) Bus.MessageRpc("YANLIŞ. Bir şey vardı: " + AnomalyNames[Mathf.Clamp(D.I2.Value, 0, AnomalyCount)] + ".");
                else         Bus.MessageRpc("YANLIŞ. Hiçbir şey yoktu... ama siz geri döndünüz.");
                var aliveNow = EpisodeDirector.AliveInside();
                // Half the time, one random living player who is not driving is hurt and pulled
                // from slightly behind.
                if (aliveNow.Count > 0 && Random.value < 0.5f)
                {
                    var v = aliveNow[Random.Range(0, aliveNow.Count)];
                    if (!v.IsDriving)
                        D.ServerHurt(v, v.transform.position - v.transform.forward, 1.5f, "Karanlıktan bir el {0}'i çekti!");
                }
            }

            // Asla bitmez olmasın diye üst sınır
            if (!(correct && D.I1.Value >= 3) && lap >= 10)
            {
                // The lap cap is checked before the exit check, but the condition excludes the
                // exit case. Reaching 3/3 on lap 10 still opens the exit instead of ending the
                // round.
                Bus.ServerEndRound("Döngüden çıkamadınız.", Endings.Loop); return;
            }

            if (correct && D.I1.Value >= 3)
            {
                // yeni anomali YOK → döngü ÇIKIŞ olarak işler
                D.Stage.Value = 2;
                // Clearing the anomaly makes clients show the plain street during the exit stage.
                D.I2.Value = 0;
                D.EventRpc((int)Type, 3, Vector3.zero, 0f);
                D.ServerSetObjective("Çıkış açıldı. Devam edin.");
                return;
            }

            if (correct)
            {
                if (anomaly) Bus.MessageRpc($"Doğru. Bir şey vardı: {AnomalyNames[Mathf.Clamp(D.I2.Value, 0, AnomalyCount)]}. ({D.I1.Value}/3)");
                else         Bus.MessageRpc($"Doğru. Her şey normaldi. ({D.I1.Value}/3)");
            }

            // Overshoot past the lap end is kept on teleport. With Distance = endAbs + 2, the bus
            // lands at LoopStartAbs - 16.
            float excess = Bus.Distance.Value - endAbs;
            // Sends lap + 1 so clients announce the number of the lap that is about to begin.
            D.EventRpc((int)Type, 1, Vector3.zero, lap + 1);
            Bus.ServerTeleport(LoopStartAbs - 18f + excess, D.Segment.Value);   // aynı sokak, başa

            // Yeni anomali kararı — %50 normal, %50 anomali
            int rolled = 0;
            // Half the laps are normal. Otherwise up to 20 candidates are drawn from 1 to 11. The
            // previous anomaly is skipped, and so is anomaly 3 when no spawned passenger is
            // seated. If all 20 draws are rejected, the lap stays normal.
            if (Random.value < 0.5f)
            {
                bool canRider = false;
                foreach (var pz in Passenger.All)
                    if (pz != null && pz.IsSpawned && pz.CurrentState == PassengerState.Seated) { canRider = true; break; }
                for (int tries = 0; tries < 20; tries++)
                {
                    int cand = Random.Range(1, AnomalyCount + 1);
                    if (cand == lastAnomaly) continue;
                    if (cand == 3 && !canRider) continue;
                    rolled = cand; break;
                }
            }
            D.I2.Value = rolled;
            // A normal lap leaves lastAnomaly unchanged, so the next anomaly still avoids the last
            // one that actually appeared.
            if (rolled != 0) lastAnomaly = rolled;
            UpdateObjective();
        }

        public override void ServerEnd()
        {
            // Clears the static index so code reading it after the episode sees no anomaly.
            ActiveAnomaly = 0;
        }

        /// <summary>
        /// Builds every prop anomaly once under the loop zone root, then hides them all. Laps only
        /// toggle visibility and never spawn objects. Without a zone root nothing is built, and the
        /// null checks in Apply and ClientTick skip the missing parts.
        /// </summary>
        public override void ClientBegin()
        {
            var rv = RoadView.Instance;
            root = rv != null ? rv.ZoneRoot(RoadView.Zone.Loop) : null;
            if (root == null) return;
            stopLabel = FindText(root, "LoopStopLabel");
            counter   = FindText(root, "LoopCounter");

            // ===== 2 — Yolda duran adam =====
            standingMan = new GameObject("YoldaDuranAdam");
            standingMan.transform.SetParent(root, false);
            standingMan.transform.localPosition = new Vector3(-1.6f, -0.7f, 112f);
            standingMan.transform.localRotation = Quaternion.LookRotation(Vector3.back);
            // The figure faces back toward the oncoming bus and is frozen in an idle pose, tinted
            // black, with its head tilted down.
            var rigS = CharacterRig.Spawn(CharacterLibrary.Passenger(7), standingMan.transform, 1.8f);
            if (rigS != null)
            {
                rigS.Anim.Play("idle", 0f, 0f, 0.5f);
                rigS.Anim.Freeze();
                rigS.Recolor(Color.black, 0.5f);
                rigS.HeadExtra = Quaternion.Euler(20f, 0, 0);
            }

            // ===== 5 — Direklerde asılı bedenler =====
            hanged = new GameObject("AsiliBedenler");
            hanged.transform.SetParent(root, false);
            // Two bodies hang at z 45 and 95 on the right side, turned -90 and -60 degrees. Each
            // has a thin cylinder above it.
            for (int i = 0; i < 2; i++)
            {
                var t = new GameObject("Asili" + i).transform;
                t.SetParent(hanged.transform, false);
                t.localPosition = new Vector3(5.3f, 1.6f, 45f + i * 50f);
                t.localRotation = Quaternion.Euler(0f, -90f + i * 30f, 0f);
                var rig = CharacterRig.Spawn(CharacterLibrary.Passenger(11 + i*3), t, 1.75f);
                if (rig != null)
                {
                    rig.Anim.Play("falling", 0f, 0.15f, -1);
                    rig.HeadExtra = Quaternion.Euler(10f, 0f, 70f);
                    rig.Recolor(new Color(0.3f,0.3f,0.32f), 0.4f);
                }
                MatLib.Visual(PrimitiveType.Cylinder, t, new Vector3(0, 2.45f, 0), new Vector3(0.025f, 0.55f, 0.025f),
                    new Color(0.35f,0.3f,0.2f), 0f, "Ip");
            }

            // ===== 6 — Yolda mankenler =====
            mannequins = new GameObject("Mankenler");
            mannequins.transform.SetParent(root, false);
            // Six mannequins alternate sides (x = +7.2, -7.2, ...) every 22 units from z 15 to
            // 125. Each faces inward toward the road.
            for (int i = 0; i < 6; i++)
            {
                var t = new GameObject("Manken" + i).transform;
                t.SetParent(mannequins.transform, false);
                float side = i % 2 == 0 ? 1f : -1f;
                t.localPosition = new Vector3(side * 7.2f, -0.65f, 15f + i * 22f);
                t.localRotation = Quaternion.LookRotation(new Vector3(-side, 0, 0));
                var rig = CharacterRig.Spawn(CharacterLibrary.Named("mon_mannequin","mon_drake"), t, 1.8f);
                if (rig != null) { rig.Anim.Play("idle", 0f, 0f, 0.3f); rig.Anim.Freeze(); }
            }

            // ===== 8 — Yolda kan izi =====
            roadBlood = new GameObject("YoldaKan");
            roadBlood.transform.SetParent(root, false);
            var mat = MatLib.Get(new Color(0.35f, 0.01f, 0.01f), 0.15f);
            // Fourteen flat cubes run from z 8 to 125 and wander sideways by sin(i*0.7)*0.6. Their
            // sizes cycle through i%3 and i%4 so neighbouring stains differ.
            for (int i = 0; i < 14; i++)
            {
                var d = MatLib.VisualMat(PrimitiveType.Cube, roadBlood.transform,
                    new Vector3(Mathf.Sin(i * 0.7f) * 0.6f, -0.64f, 8f + i * 9f),
                    new Vector3(0.5f + (i % 3) * 0.3f, 0.01f, 1.5f + (i % 4) * 0.8f), mat, "Kan");
                d.transform.localRotation = Quaternion.Euler(0f, i * 23f, 0f);
            }

            // ===== 11 — Yüzsüz kalabalık =====
            crowd = new GameObject("YuzsuzKalabalik");
            crowd.transform.SetParent(root, false);
            // Five figures stand close together near z 58, alternating 0.7 units in x, and grow
            // slightly taller with each index.
            for (int i = 0; i < 5; i++)
            {
                var t = new GameObject("Kisi" + i).transform;
                t.SetParent(crowd.transform, false);
                t.localPosition = new Vector3(6.4f + (i % 2) * 0.7f, -0.6f, 58f + i * 0.9f);
                t.localRotation = Quaternion.LookRotation(Vector3.left);
                var rig = CharacterRig.Spawn(CharacterLibrary.Named("mon_mannequin", "mon_drake"), t, 1.7f + i * 0.04f);
                if (rig != null)
                {
                    rig.Anim.Play("idle", 0f, 0f, 0.2f * i);
                    rig.Anim.Freeze();
                    rig.Recolor(Color.black, 0.85f);
                }
            }

            // ===== 10 — Radyoda müzik kutusu =====
            var rad = new GameObject("MuzikKutusu");
            rad.transform.position = BusBuilder.RadioPos;
            music = rad.AddComponent<AudioSource>();
            music.clip = GameAssets.Clip("music_box");
            music.loop = true;
            music.spatialBlend = 1f;
            music.rolloffMode = AudioRolloffMode.Linear;
            music.maxDistance = 16f;
            music.volume = 0f;
            if (music.clip != null) music.Play();
            objs.Add(rad);

            // Tracking these roots in objs lets ClientEnd destroy everything this episode created.
            objs.Add(standingMan); objs.Add(hanged); objs.Add(mannequins); objs.Add(roadBlood); objs.Add(crowd);
            shown = -1;
            Apply(0);
        }

        private static TextMesh FindText(Transform t, string name)
        {
            // Inactive children are searched too, so labels are found even when their objects are
            // hidden.
            foreach (var tm in t.GetComponentsInChildren<TextMesh>(true))
                if (tm.gameObject.name == name) return tm;
            return null;
        }

        public override void ClientEnd()
        {
            foreach (var o in objs) { if (o != null) Object.Destroy(o); }
            objs.Clear();
            // Resets the static lamp, building and interior overrides, which outlive this
            // episode's objects.
            Apply(0);
            ActiveAnomaly = 0;
            if (counter != null) counter.text = "ÇIKIŞ";
            if (PS1Screen.Instance != null) PS1Screen.Instance.Fade = 0f;
        }

        /// <summary>
        /// Shows exactly one anomaly and clears all others. Index 3 has no branch here, and index
        /// 10 is handled by the music volume in ClientTick.
        /// </summary>
        private void Apply(int a)
        {
            ActiveAnomaly = a;
            RoadView.LampOverride      = a == 1 ? new Color(1f, 0.05f, 0.03f) : (Color?)null;
            RoadView.TallBuildings     = a == 9;
            BusVisuals.InteriorTint    = a == 7 ? new Color(1f, 0.1f, 0.08f) : (Color?)null;

            if (standingMan != null) standingMan.SetActive(a == 2);
            if (hanged != null) hanged.SetActive(a == 5);
            if (mannequins != null) mannequins.SetActive(a == 6);
            if (roadBlood != null) roadBlood.SetActive(a == 8);
            if (crowd != null) crowd.SetActive(a == 11);

            if (stopLabel != null)
            {
                stopLabel.text = a == 4 ? "GERİ\nDÖN" : "HAT 13\nDURAK";
                stopLabel.color = a == 4 ? Color.red : new Color(0.1f, 0.2f, 0.5f);
            }
        }

        public override void ClientTick(float dt)
        {
            // Outside the lap stage no anomaly is shown, even if I2 were non-zero.
            int a = D.Stage.Value == 1 ? D.I2.Value : 0;
            if (a != shown)
            {
                shown = a;
                Apply(a);
            }
            // Scaled by the player's sound-effects setting every tick, so changing the setting
            // applies immediately.
            if (music != null) music.volume = (a == 10 ? 0.7f : 0f) * GameSettings.Sfx;
            if (counter != null) counter.text = $"ÇIKIŞ  {D.I1.Value}/3";
            if (fadeT > 0f)
            {
                fadeT -= dt;
                // Fade stays at 1 for the first 0.3 s of fadeT = 0.9, then ramps to 0 over 0.6 s.
                // At fadeT = 0.3 it is 0.5.
                if (PS1Screen.Instance != null) PS1Screen.Instance.Fade = Mathf.Clamp01(fadeT / 0.6f);
            }
        }

        public override void ClientEvent(int code, Vector3 pos, float f)
        {
            SoundFx s = SoundFx.Instance;
            switch (code)
            {
                case 1: // tur bitişi
                    // The screen blacks out here while the server teleports the bus back, which
                    // hides the jump. ClientTick then fades it back in.
                    fadeT = 0.9f;
                    GameUI.Chapter($"TUR {Mathf.RoundToInt(f)}");
                    if (PS1Screen.Instance != null) PS1Screen.Instance.Fade = 1f;
                    // Takes the maximum so a longer flicker that is already running is not cut
                    // short.
                    HorrorDirector.FlickerUntil = Mathf.Max(HorrorDirector.FlickerUntil, Time.time + 0.6f);
                    if (s != null) s.PlayUINamed("loop_whoosh", 0.8f);
                    break;
                case 2: // yanlış kapı
                    if (s != null) { s.PlayNamed("monster_screech", pos, 1f, 0.7f, 30f); s.PlayNamed("whispers", pos, 1f, 0.8f, 20f); }
                    if (PS1Screen.Instance != null) PS1Screen.Instance.Fear = 1f;
                    break;
                case 3: // çıkış açıldı
                    if (s != null) s.PlayUINamed("loop_whoosh", 0.5f);
                    break;
            }
        }
    }
}
