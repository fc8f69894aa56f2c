/*
 * Runs a fork-in-the-road episode on the server. Once the relative route position reaches 140, it
 * reads the true branch for the current segment from BusState.ForkInfo, radios it to the crew and
 * sets the objective. ServerTick then works by stage: stage 1 tracks the approach to the fork at
 * 380, stage 2 follows a correct choice and ends after four seconds, and stage 3 follows a wrong
 * choice, spawning a stalker and periodic scares until the stop nears. ServerDecided moves stage 1
 * to stage 2 or 3, and ServerEnd stops the stalker if the episode ends while in stage 3.
 */
using Unity.Netcode;
using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// YOL AYRIMI. Merkez telsizden doğru yolu söyler; kavşakta o yazan
    /// şeride geçilmeli. Bazı kavşaklarda bir tabela yalan söyler. Yanlış
    /// yola girenin peşine bir şey takılır ve durağa varana kadar dayanmak
    /// gerekir.
    /// </summary>
    public class EpFork : Episode
    {
        public const float StartAt = 140f;
        float endAt;
        float nextScare;
        bool hinted;

        public override EpisodeType Type => EpisodeType.Fork;
        public override string Title => "DOĞRU YOL";
        public override bool ShouldStart(float rel) => rel >= StartAt;
        /// <summary>
        /// ForkInfo is seeded by Bus.Seed and this segment, so ServerBegin, RadioHint and
        /// ServerTick all derive the same truth and liarLeft values.
        /// </summary>
        int Seg => D.Segment.Value;

        public override void ServerBegin()
        {
            D.Stage.Value = 1;
            hinted = false;
            BusState.ForkInfo(Bus.Seed.Value, Seg, out int truth, out _, out _, out _);
            string f = BusState.MapNames[truth];
            Bus.MessageRpc($"Telsiz cızırdadı. MERKEZ: \"Hat 13, sonraki durağınız {f} tarafında. Kavşakta {f} yoluna girin. Başka yola değil.\"");
            D.ServerSetObjective($"Kavşakta {f} yoluna gir. Tabelalara iyi bak.");
        }

        public override string RadioHint()
        {
            // Without a Bus there is no seed to derive the fork from, so the generic route brief
            // is returned.
            if (Bus == null) return Route.Brief(Type);
            BusState.ForkInfo(Bus.Seed.Value, Seg, out int truth, out _, out _, out bool liarLeft);
            string f = BusState.MapNames[truth];
            if (!liarLeft) return $"{f}. Tabelada {f} yazan şeride geçin. Kavşak noktasında hangi şeritteyseniz o yoldasınız.";
            return $"{f}. Tekrar ediyorum, {f}. Ama dikkat: o kavşakta bir tabela yalan söylüyor. Yazısı ters olan tabelaya güvenmeyin.";
        }

        public override void ServerTick(float dt)
        {
            // Fork position in the same relative units as Rel and StartAt.
            float fork = 380f;
            switch (D.Stage.Value)
            {
                case 1:   // kavşağa giden yol
                    {
                        float d = fork - Rel;
                        // Progress runs from StartAt to the fork: Rel 140 gives d 240 and 1 -
                        // 240/240 = 0; Rel 260 gives d 120 and 0.5; Rel 380 gives 1.
                        D.Progress.Value = Mathf.Clamp01(1f - d / (fork - StartAt));
                        // Checked once, when the bus is within 170 of the fork (Rel above 210);
                        // hinted is set before the check, so the whisper is never repeated even
                        // when it is not sent.
                        if (!hinted && d < 170f)
                        {
                            hinted = true;
                            BusState.ForkInfo(Bus.Seed.Value, Seg, out _, out _, out _, out bool liarLeft);
                            if (liarLeft)
                                if (BusState.Solo || Bus.Diff.Value == 0)
                                    Bus.MessageRpc("Telsizden fısıltı: \"...tabelalardan biri tersten yazıyor... ona inanma...\"");
                        }
                        // If no decision arrives, passing 30 beyond the fork ends the episode as a
                        // success.
                        if (Rel > fork + 30f) { D.ServerFinish(true); return; }
                        break;
                    }
                case 2:   // doğru seçim
                    // endAt is set four seconds ahead by ServerDecided.
                    if (ServerTime > endAt) { D.ServerFinish(true); return; }
                    break;
                case 3:   // yanlış seçim
                    {
                        float total = Route.SegEnd(Seg) - Route.SegStart(Seg);
                        // Progress runs from the fork to 70 short of the segment end: with total
                        // 600 the span is 600 - 70 - 380 = 150, so Rel 455 gives 75/150 = 0.5.
                        D.Progress.Value = Mathf.Clamp01((Rel - fork) / (total - 70f - fork));
                        if (ServerTime > nextScare)
                        {
                            // Scares repeat every 9 to 15 seconds, scaled by BusState.Ease.
                            nextScare = ServerTime + Random.Range(9f, 15f) * BusState.Ease;
                            D.FlickerRpc(0.6f);
                            D.SoundRpc("distant_howl", new Vector3(Random.value < 0.5f ? -18f : 18f, 2f, Random.Range(-30f, 30f)), 0.8f, Random.Range(0.75f, 0.95f), 90f);
                            if (HorrorDirector.Instance && Random.value < 0.5f) HorrorDirector.Instance.ServerForceEvent();
                        }
                        // Reaching 70 short of the segment end stops the stalker and finishes the
                        // episode.
                        if (Rel > total - 70f)   // durak göründü
                        {
                            if (HorrorDirector.Instance) HorrorDirector.Instance.ServerStopStalker();
                            Bus.MessageRpc("Lambalar birer birer yandı. Durak tabelası sisten çıktı... Kurtuldunuz. Şimdilik.");
                            D.ServerSetObjective("");
                            D.ServerFinish(true);
                        }
                        break;
                    }
            }
        }

        /// <summary>Şoförler kavşakta karar verince çağrılır.</summary>
        public void ServerDecided(int seg, bool wrong)
        {
            // Decisions for another segment, or any after the first, are ignored, so duplicate
            // calls cannot switch stages twice.
            if (seg != Seg || D.Stage.Value != 1) return;
            D.Progress.Value = 0f;
            if (!wrong)
            {
                D.Stage.Value = 2;
                endAt = ServerTime + 4f;
                D.ServerSetObjective("");
            }
            else
            {
                D.Stage.Value = 3;
                // The first periodic scare waits four seconds after the screech.
                nextScare = ServerTime + 4f;
                D.FlickerRpc(1.5f);
                D.SoundRpc("monster_screech", new Vector3(0f, 2f, -40f), 1f, 0.75f, 120f);
                // The stalker starts farther back when solo. Its speed factor goes from 0.7 with
                // one crew member to 1 with four (Lerp clamps beyond that), times the difficulty
                // multiplier.
                if (HorrorDirector.Instance)
                    HorrorDirector.Instance.ServerSpawnStalker(new Vector3(-3f, -0.7f, BusState.Solo ? -70f : -55f),
                        Mathf.Lerp(0.7f, 1f, (BusState.Crew - 1) / 3f) * Difficulty.EaseMul(Bus.Diff.Value));
                D.ServerSetObjective("YANLIŞ YOL. Durağa kadar dayanın. Arkada bir şey var, durmayın.");
            }
        }

        public override void ServerEnd()
        {
            // Covers an episode ended early from stage 3, so the stalker does not outlive it.
            if (D.Stage.Value == 3 && HorrorDirector.Instance) HorrorDirector.Instance.ServerStopStalker();
        }

        /// <summary>
        /// Only the wrong-road chase reports danger.
        /// </summary>
        public override float LocalDanger(PlayerController me)
            => D.Stage.Value == 3 ? 0.6f : 0f;
    }
}
