/*
 * Runs the camera episode. A figure lives on a render layer that the cabin camera draws and the
 * player's own camera does not, so it shows only on the shared Cctv screen. While no living player
 * looks at the monitor, the server walks it along the aisle toward the nearest passenger who can
 * be targeted; on contact it hurts that passenger and resets. Watching time builds until it
 * vanishes. D.P, D.Yaw, D.Mode and D.Progress carry this to clients, which turn the screen on,
 * spawn and hide the figure, and smooth, animate and footstep it.
 */
using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// KAMERA. Şoförün üstündeki kamera ekranı kendiliğinden açılır: ekranda kabinde yürüyen biri var,
    /// ama gözle bakınca orada kimse yok. Yalnız kameranın gördüğü bu şey, biri ekranı izlerken
    /// kıpırdamaz; izleyen yokken en yakın yolcuya yürür, yetişirse saldırır. Yeterince izlenince
    /// kameraya doğru yürüyüp ekrandan silinir.
    /// </summary>
    public class EpCamera : Episode
    {
        /// <summary>Yalnız kameraların (kabin kamerası, aynalar) çizdiği katman.</summary>
        public const int ScreenOnlyLayer = 29;

        /// <summary>
        /// Spawn and reset point near the rear door, in bus coordinates.
        /// </summary>
        static readonly Vector3 RearSpot = new Vector3(0f, 0f, -5.2f);
        const float Timeout = 200f;

        Vector3 pos;
        /// <summary>
        /// Server state: seconds watched toward need, the wait after spawn or a hit, the next
        /// glitch time and the stage-2 end time.
        /// </summary>
        float watched, need, cooldown, nextGlitch, endAt;
        bool solo;

        // istemci
        Transform holder;
        CharacterRig rig;
        Camera hiddenFrom;
        /// <summary>
        /// The local camera's mask before the figure's layer was removed; ClientEnd restores it.
        /// </summary>
        int savedMask;
        Vector3 smooth;
        int lastMode = -1;
        /// <summary>
        /// Horizontal distance walked since the last footstep sound.
        /// </summary>
        float stepDist;

        public override EpisodeType Type => EpisodeType.Camera;
        public override string Title => "KAMERA";
        public override bool ShouldStart(float rel) => rel >= 75f;

        // Mode: 0 duruyor, 1 yürüyor, 2 saldırdı, 3 ekran izleniyor
        public override void ServerBegin()
        {
            // Solo is fixed at start. It makes the figure slower and needs 20 s of watching
            // instead of 28, and the monitor counts as seen within 24° instead of 16°.
            solo = EpisodeDirector.Alive().Count <= 1;
            pos = RearSpot;
            watched = 0f;
            need = solo ? 20f : 28f;
            cooldown = 6f;
            nextGlitch = ServerTime + 9f;
            D.P.Value = pos; D.Yaw.Value = 0f;
            D.Stage.Value = 1; D.Mode.Value = 0;
            D.I1.Value = 0;
            D.Progress.Value = 0f;
            // Event code 0 at the monitor plays static and a stinger, starts a flicker and shows
            // the radio line on clients.
            D.EventRpc((int)Type, 0, Cctv.MonitorPos, 0f);
            Bus.MessageRpc("Şoförün üstündeki kamera ekranı kendiliğinden açıldı. Ekranda arka kapının önünde biri duruyor... ama orada kimse yok.");
            D.ServerSetObjective("Ekrandaki şey yalnız ekranda görünüyor. Biri kamera ekranını izlerken kıpırdamıyor.");
        }

        public override void ServerTick(float dt)
        {
            if (D.Stage.Value == 2)
            {
                if (ServerTime > endAt) D.ServerFinish(true);
                return;
            }
            // After 200 s the episode ends as a success even if no one watched.
            if (ServerTime > Timeout)
            {
                Bus.MessageRpc("Ekran karlandı ve söndü. Kabinde kimse yok... hiç olmamış gibi.");
                D.ServerFinish(true);
                return;
            }
            cooldown -= dt;

            bool seen = false;
            foreach (var p in EpisodeDirector.Alive())
                if (EpisodeUtil.Sees(p, Cctv.MonitorPos, solo ? 24f : 16f, 6f)) { seen = true; break; }
            // During a blackout no one counts as watching, so the figure keeps moving.
            if (D.PowerOut.Value) seen = false;   // ekran karanlıksa kimse izleyemez

            // While watched, the figure stays still and only watching time grows. Example: with
            // need 28, 14 s of watching shows 50%.
            if (seen)
            {
                D.Mode.Value = 3;
                watched += dt;
                D.Progress.Value = Mathf.Clamp01(watched / need);
                if (watched >= need)
                {
                    D.Stage.Value = 2;
                    D.Mode.Value = 0;
                    endAt = ServerTime + 3f;
                    D.EventRpc((int)Type, 2, Cctv.MonitorPos, 0f);
                    Bus.MessageRpc("Ekrandaki şey kameraya doğru yürüdü... görüntü karlandı. Gitti.");
                    D.ServerSetObjective("");
                }
                return;
            }

            // Glitches happen only while nobody is watching.
            if (ServerTime > nextGlitch)
            {
                nextGlitch = ServerTime + Random.Range(10f, 16f);
                D.FlickerRpc(0.6f);
                D.EventRpc((int)Type, 3, Cctv.MonitorPos, 0f);
            }

            var group = EpisodeDirector.AliveInside();
            var targets = group.FindAll(p => !p.IsDriving && !p.IsSalted);
            // The driver becomes a target only when no other passenger inside without salt is
            // left.
            if (targets.Count == 0) targets = group.FindAll(p => !p.IsSalted);
            var victim = EpisodeDirector.Nearest(targets, pos, out float d);
            // The figure stands still during cooldown, when it has no target, or within 2.4 m of a
            // salted player.
            if (cooldown > 0f || victim == null || EpisodeUtil.SaltedNear(pos, 2.4f)) { D.Mode.Value = 0; return; }

            // koridordan yürür: önce ortaya, sonra hedefin sırasına, sonra yanına
            var tp = victim.transform.position;
            Vector3 desired;
            // Example: from (0.6, 0, -5.2) toward a victim at z 2, it first steps to x 0 at its
            // own z, then walks the aisle to z 2. Only within 0.8 m of that row does it turn
            // sideways to the victim.
            if (Mathf.Abs(pos.z - tp.z) > 0.8f && Mathf.Abs(pos.x) > 0.25f) desired = new Vector3(0f, 0f, pos.z);
            else if (Mathf.Abs(pos.z - tp.z) > 0.8f) desired = new Vector3(0f, 0f, tp.z);
            else desired = new Vector3(tp.x, 0f, tp.z);
            var dir = desired - pos; dir.y = 0f;
            // Speed rises 0.004 per second and reaches its 0.8 cap at 200 s, the timeout. Example:
            // with a crew at 100 s it walks 1.7 m/s.
            float sp = (solo ? 0.9f : 1.3f) + Mathf.Min(0.8f, ServerTime * 0.004f);
            if (dir.sqrMagnitude > 0.0001f)
            {
                // The step is capped at the remaining distance, so it never overshoots the
                // waypoint.
                pos += dir.normalized * Mathf.Min(sp * dt, dir.magnitude);
                D.Yaw.Value = Quaternion.LookRotation(dir).eulerAngles.y;
            }
            pos.x = Mathf.Clamp(pos.x, -1.1f, 1.1f); pos.z = Mathf.Clamp(pos.z, -5.7f, 5.4f); pos.y = 0f;
            D.P.Value = pos;
            D.Mode.Value = 1;

            // d is the distance measured from the position before this tick's step.
            if (d < 0.9f)
            {
                D.Mode.Value = 2;
                D.I1.Value++;
                D.EventRpc((int)Type, 1, tp + Vector3.up * 1.4f, 0f);
                D.ServerHurt(victim, pos, 2f, "Kimse ekrana bakmıyordu. Görünmeyen bir el {0}'i yere çaldı!");
                pos = RearSpot; D.P.Value = pos; D.Yaw.Value = 0f;
                cooldown = solo ? 8f : 5f;
                // Each hit takes away 5 s of watching progress, but never below 0.
                watched = Mathf.Max(0f, watched - 5f);
                D.Progress.Value = Mathf.Clamp01(watched / need);
            }
        }

        // ------------------------------------------------------------------ istemci

        public override void ClientBegin()
        {
            // Paired with Cctv.Off in ClientEnd. Cctv counts its users, so another user can keep
            // the screen on.
            Cctv.On();
            holder = new GameObject("EkrandakiSey").transform;
            rig = CharacterRig.Spawn(CharacterLibrary.Passenger(13), holder, 1.8f);
            if (rig != null) rig.Recolor(new Color(0.08f, 0.08f, 0.09f), 0.7f);
            else MatLib.Visual(PrimitiveType.Capsule, holder, new Vector3(0f, 0.9f, 0f), new Vector3(0.5f, 0.9f, 0.45f), new Color(0.05f, 0.05f, 0.06f));
            // Includes inactive children, so every part of the figure is on the screen-only layer.
            foreach (var t in holder.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = ScreenOnlyLayer;

            // gözle görülmez: yerel oyuncunun kamerası bu katmanı çizmez
            var me = PlayerController.Local;
            hiddenFrom = me != null ? me.Cam : null;
            if (hiddenFrom != null)
            {
                savedMask = hiddenFrom.cullingMask;
                // Only the local player's camera loses this layer; the cabin camera still draws
                // it.
                hiddenFrom.cullingMask = savedMask & ~(1 << ScreenOnlyLayer);
            }
            smooth = D.P.Value; lastMode = -1;
        }

        public override void ClientEnd()
        {
            Cctv.Off();
            if (hiddenFrom != null) hiddenFrom.cullingMask = savedMask;
            hiddenFrom = null;
            if (holder != null) Destroy(holder.gameObject);
            holder = null; rig = null;
        }

        public override void ClientTick(float dt)
        {
            // Cctv runs this once per frame, which keeps the screen noise and recording LED
            // moving.
            Cctv.Tick();
            if (holder == null) return;
            bool gone = D.Stage.Value == 2;
            if (holder.gameObject.activeSelf == gone) holder.gameObject.SetActive(!gone);
            if (gone) return;

            Vector3 tp = D.P.Value; int m = D.Mode.Value;
            Vector3 prev = smooth;
            // Jumps of more than 3 m, such as the reset to RearSpot after a hit, snap into place
            // instead of sliding.
            smooth = (tp - smooth).sqrMagnitude > 9f ? tp : Vector3.Lerp(smooth, tp, 12f * dt);
            holder.position = smooth;
            holder.rotation = Quaternion.Slerp(holder.rotation, Quaternion.Euler(0f, D.Yaw.Value, 0f), 8f * dt);
            // Animations change only when Mode changes, so the pose chosen at a stop holds until
            // it moves again.
            if (rig != null && m != lastMode)
            {
                if (m == 1) { rig.Anim.Play("clown_walk", 0.1f, 1.2f); rig.HeadExtra = Quaternion.Euler(15f, 0f, 30f); }
                else if (m == 2) rig.Anim.PlayOnce("z_attack", 0.05f, 1.3f);
                else
                {
                    rig.Anim.Play("idle", 0f, 0f, Random.Range(0.2f, 0.8f));
                    rig.Anim.Freeze();
                    // Each stop picks a new random head tilt, so the frozen figure looks different
                    // each time.
                    rig.HeadExtra = Quaternion.Euler(Random.Range(-10f, 25f), Random.Range(-30f, 30f), Random.Range(-40f, 40f));
                }
            }
            // yalnız ayak sesi duyulur
            var step = smooth - prev; step.y = 0f;
            stepDist += step.magnitude;
            // A metal footstep plays every 0.8 m of smoothed movement, the only sound the figure
            // makes.
            if (stepDist > 0.8f)
            {
                stepDist = 0f;
                if (SoundFx.Instance != null) SoundFx.Instance.PlayVariant("step_metal", 3, smooth, 0.45f, 9f);
            }
            lastMode = m;
        }

        public override void ClientEvent(int code, Vector3 pos, float f)
        {
            var fx = SoundFx.Instance;
            switch (code)
            {
                case 0:   // ekran açıldı
                    if (fx != null) { fx.PlayNamed("radio_static", pos, 0.9f, 0.8f, 15f); fx.PlayNamed("stinger_1", pos, 0.8f, 0.9f, 20f); }
                    HorrorDirector.FlickerUntil = Mathf.Max(HorrorDirector.FlickerUntil, Time.time + 1f);
                    GameUI.Toast("Radyo: \"...kabin kamerası... ekranı boş bırakmayın... ekranı...\"");
                    break;
                case 1:   // saldırdı
                    if (fx != null) fx.PlayNamed("stinger_3", pos, 1f, 1f, 20f);
                    if (PS1Screen.Instance != null) PS1Screen.Instance.Fear = 1f;
                    break;
                case 2:   // ekrandan silindi
                    if (fx != null) { fx.PlayNamed("radio_static", pos, 1f, 0.6f, 15f); fx.PlayNamed("power_down", pos, 0.5f, 1.2f, 15f); }
                    if (PS1Screen.Instance != null) PS1Screen.Instance.Fear = Mathf.Max(PS1Screen.Instance.Fear, 0.5f);
                    break;
                case 3:   // ekranda parazit
                    if (fx != null) fx.PlayNamed("radio_static", pos, 0.6f, Random.Range(0.7f, 1f), 12f);
                    break;
            }
        }

        public override float LocalDanger(PlayerController me)
        {
            if (D.Stage.Value != 1) return 0f;
            float d = Vector3.Distance(me.transform.position, smooth);
            // Example: 3 m away while walking gives 0.5, standing still halves that to 0.25, and 6
            // m or more gives 0.
            return Mathf.Clamp01(1f - d / 6f) * (D.Mode.Value == 1 ? 1f : 0.5f);
        }

        public override string ClientHud()
        {
            if (D.Stage.Value != 1) return "";
            // Mode 3 shows the watching progress as a percentage.
            if (D.Mode.Value == 3) return $"KAMERA EKRANI İZLENİYOR   ·   <color=#d8c48a>%{Mathf.RoundToInt(D.Progress.Value * 100f)}</color>";
            return "<color=#ff6a50>Kamera ekranını izleyen yok!</color> (şoförün üstündeki ekran)";
        }
    }
}
