/*
 * Runs the twin-bus episode. The server tracks the twin's distance behind the bus (gap) and its
 * lateral position (twinX), publishes both through D.F1 and D.F2, and steps through phases with
 * D.Mode. In cruise (mode 0) the twin closes in faster the slower the bus goes and during periodic
 * surges; reaching the bus starts a pass alongside (mode 1) that hurts the leftmost player, and
 * mode 2 then falls back to gap 45. Once time runs out or the next stop is near, mode 3 darkens
 * the twin and lets it pull away until the episode finishes. The client builds the twin from
 * primitives and places, lights and sounds it from these values.
 */
using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// İkiz otobüs: a copy of your own bus follows behind and closes in while you drive below a
    /// target speed, surging now and then. When it catches up it pulls alongside on the left,
    /// the leftmost player sees their own copy and gets hurt, then it drops back. Near the end
    /// of the route (or after a while) it switches off its lights and pulls away.
    /// </summary>
    public class EpTwinBus : Episode
    {
        /// <summary>
        /// These are defaults only; ServerBegin randomizes both.
        /// </summary>
        float SafeSpeed = 11f, Duration = 80f;
        /// <summary>
        /// gap is the distance behind and is negative when the twin is ahead. surgeUntil and
        /// nextSurge are ServerTime deadlines, and alongsideT counts seconds spent in mode 1.
        /// </summary>
        float gap, surgeUntil, nextSurge, alongsideT, twinX;
        /// <summary>
        /// Counts completed passes; only two are allowed.
        /// </summary>
        int overtakes;

        // client
        Transform twin;
        Light[] beams; Renderer[] beamDiscs; Light inner;
        AudioSource engine;
        /// <summary>
        /// Client smoothing state; 95 is the fallback gap used before D.F1 holds a positive value.
        /// </summary>
        float smoothGap = 95f, smoothX, flashUntil;
        bool lastLightsOff;

        public override EpisodeType Type => EpisodeType.TwinBus;
        public override string Title => "İKİZ OTOBÜS";
        public override bool ShouldStart(float rel) => rel >= 90f;

        public override void ServerBegin()
        {
            // Smaller crews get a lower safe speed: the factor is 0.88 with one player and 1 with
            // four or more, since Lerp clamps. For example, 11 * 0.88 = 9.68 solo.
            SafeSpeed = Random.Range(10f, 12.5f) * Mathf.Lerp(0.88f, 1f, (BusState.Crew - 1) / 3f);
            Duration = Random.Range(65f, 95f);
            gap = Random.Range(80f, 105f);
            twinX = Bus.BusX.Value;
            overtakes = 0;
            // The first surge comes no earlier than 14 seconds in.
            nextSurge = ServerTime + 14f;
            D.Mode.Value = 0; D.Stage.Value = 1;
            // Publishes the starting gap and x so ClientBegin can read them.
            Sync();
            Bus.MessageRpc("Arkada farlar var. Bir otobüs... bizim hattın otobüsü.");
            D.ServerSetObjective("Arkadaki otobüs, siz yavaşladıkça yaklaşıyor gibi...");
        }

        /// <summary>
        /// The one place where server state reaches clients; it is called at begin and after the
        /// switch on every tick.
        /// </summary>
        void Sync() { D.F1.Value = gap; D.F2.Value = twinX; }

        public override void ServerTick(float dt)
        {
            float v = Bus.Speed.Value;
            int mode = D.Mode.Value;
            // The chase stops when ServerTime passes Duration, when the next stop index reaches 8,
            // or when the upcoming stop (index capped at 7) is less than 90 ahead.
            bool stopping = ServerTime > Duration || Bus.NextStop.Value >= 8 || BusState.StopDistance(Mathf.Min(Bus.NextStop.Value, 7)) - Bus.Distance.Value < 90f;

            switch (mode)
            {
                case 0: // cruise: mimic SafeSpeed, surges
                    if (stopping)
                    {
                        // Only cruise checks stopping, so a pass already under way finishes before
                        // the twin leaves.
                        D.Mode.Value = 3;       // twin disappears; we get a clean end
                        Bus.MessageRpc("Arkadaki farlar söndü. Otobüs sisin içinde... yok oldu.");
                        D.ServerSetObjective("");
                        break;
                    }
                    if (ServerTime > nextSurge)
                    {
                        nextSurge = ServerTime + Random.Range(9f, 14f);
                        surgeUntil = ServerTime + 2.6f;
                        D.EventRpc((int)Type, 1, Vector3.zero, 0f);
                    }
                    // Closing rate is 0.6 times the speed shortfall clamped to -5..9, plus 5
                    // during a surge or 0.4 otherwise. With SafeSpeed 11 at speed 5 it closes 4
                    // per second; at speed 20 the gap opens by 2.6 per second.
                    float push = Mathf.Clamp(SafeSpeed - v, -5f, 9f) * 0.6f + (ServerTime < surgeUntil ? 5f : 0.4f);
                    gap = Mathf.Clamp(gap - push * dt, 0f, 110f);
                    twinX = Mathf.Lerp(twinX, Bus.BusX.Value, 1.5f * dt);
                    // The first two arrivals start a pass and switch the bus lights off; after
                    // that, the gap is reset to 3, keeping the twin right behind.
                    if (gap <= 2.5f && overtakes < 2)
                    {
                        D.Mode.Value = 1; alongsideT = 0f;        // it overtook us: pass on our left
                        Bus.LightsOn.Value = false;
                        D.EventRpc((int)Type, 2, Vector3.zero, 0f);
                        Bus.MessageRpc("Yanımıza geldi! Pencerelerine bakmayın...");
                    }
                    else if (gap <= 2.5f) gap = 3f;               // second pass: stay glued back a while
                    break;
                case 1: // alongside
                    {
                        float busX = Bus.BusX.Value;
                        // The twin moves 3.3 to the bus's left and forward to gap -12.4, which
                        // Place turns into z 0, level with the bus; starting from gap 2.5 that
                        // takes about 3 seconds.
                        twinX = Mathf.MoveTowards(twinX, busX - 3.3f, 2.2f * dt);       // pulling level on our left
                        gap = Mathf.MoveTowards(gap, -12.4f, 5f * dt);
                        alongsideT += dt;
                        // After 6.5 seconds alongside, the live player inside with the smallest x
                        // is hurt, a fear pulse is sent, and the pass is counted.
                        if (alongsideT > 6.5f)
                        {
                            // retaliate: the leftmost player sees their own copy
                            var alive = EpisodeDirector.AliveInside();
                            PlayerController left = null; float bx = 99f;
                            foreach (var p in alive) { float x = p.transform.position.x; if (x < bx) { bx = x; left = p; } }
                            if (left != null)
                                D.ServerHurt(left, left.transform.position + Vector3.left, 2.5f, "{0} öbür otobüsün penceresinde kendini gördü... ve kendisi ona el salladı.");
                            D.FearRpc(Vector3.zero, 20f, 1f);
                            overtakes++;
                            D.Mode.Value = 2; D.EventRpc((int)Type, 3, Vector3.zero, 0f);
                        }
                        break;
                    }
                case 2: // return to cruise distance
                    // Falls back at 9 per second and resumes cruise at 44, with the next surge at
                    // least 10 seconds away.
                    gap = Mathf.MoveTowards(gap, 45f, 9f * dt);
                    twinX = Mathf.MoveTowards(twinX, Bus.BusX.Value, 1.5f * dt);
                    if (gap >= 44f) { D.Mode.Value = 0; nextSurge = ServerTime + 10f; }
                    break;
                case 3: // server finish: pull away
                    // Drifts away at 14 per second and finishes once past 160.
                    gap += 14f * dt;
                    if (gap > 160f) D.ServerFinish(true);
                    break;
            }
            Sync();
            // A hard end 60 seconds after Duration, whatever the mode.
            if (ServerTime > Duration + 60f) D.ServerFinish(true);
        }

        // ------------------------------------------------------------------ client

        public override void ClientBegin()
        {
            // Uses the server's gap only if it is positive, otherwise 95.
            smoothGap = D.F1.Value > 0f ? D.F1.Value : 95f;
            smoothX = D.F2.Value;
            twin = new GameObject("IkizOtobus").transform;
            // Half-width and half-length of the twin's body.
            float hw = 1.4f, hl = 6.2f;
            var bodyMat = MatLib.Tex("metal", new Vector2(3, 1), new Color(0.62f, 0.45f, 0.12f));
            var glassMat = MatLib.Get(new Color(0.04f, 0.04f, 0.045f));
            var glowMat = MatLib.Get(new Color(0.35f, 0.04f, 0.03f), 0.9f);
            MatLib.VisualMat(PrimitiveType.Cube, twin, new Vector3(0, 0.55f, 0), new Vector3(hw * 2f, 1.9f, hl * 2f), bodyMat, "IkizGovde");
            MatLib.VisualMat(PrimitiveType.Cube, twin, new Vector3(0, 2.2f, 0), new Vector3(hw * 2f, 0.6f, hl * 2f), bodyMat, "IkizUst");
            MatLib.VisualMat(PrimitiveType.Cube, twin, new Vector3(0, 1.5f, hl + 0.01f), new Vector3(hw * 2f - 0.2f, 0.95f, 0.04f), glowMat, "IkizOnCam");
            foreach (float sx in new float[] { -1f, 1f })
                MatLib.VisualMat(PrimitiveType.Cube, twin, new Vector3(sx * (hw + 0.01f), 1.5f, -0.4f), new Vector3(0.04f, 0.85f, hl * 2f - 1.6f), glowMat, "IkizYanCam");
            // w < 2 puts a wheel on the left; even w goes at the front and odd w at the back.
            // Rotating 90 on z lays each cylinder on its side.
            for (int w = 0; w < 4; w++)
            {
                var wheel = MatLib.Visual(PrimitiveType.Cylinder, twin, new Vector3(w < 2 ? -hw : hw, -0.22f, w % 2 == 0 ? hl - 1.6f : -hl + 1.8f), new Vector3(0.95f, 0.18f, 0.95f), new Color(0.04f, 0.04f, 0.04f));
                wheel.transform.localRotation = Quaternion.Euler(0, 0, 90f);
            }
            MatLib.VisualMat(PrimitiveType.Cube, twin, new Vector3(0, 2.25f, hl + 0.03f), new Vector3(1.9f, 0.32f, 0.04f), glassMat, "IkizTabela");
            var signObj = new GameObject("IkizTabelaYazi"); signObj.transform.SetParent(twin, false);
            signObj.transform.localPosition = new Vector3(0, 2.25f, hl + 0.06f); signObj.transform.localRotation = Quaternion.Euler(0, 180f, 0);
            var tm = signObj.AddComponent<TextMesh>();
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            tm.font = font; tm.GetComponent<MeshRenderer>().sharedMaterial = font.material;
            tm.text = "13   SON DURAK"; tm.anchor = TextAnchor.MiddleCenter; tm.fontSize = 48; tm.characterSize = 0.035f; tm.color = new Color(1f, 0.25f, 0.1f);
            // lights + ghostly crew
            beams = new Light[2]; beamDiscs = new Renderer[2];
            for (int i = 0; i < 2; i++)
            {
                float sx = i == 0 ? -hw + 0.4f : hw - 0.4f;
                var disc = MatLib.Visual(PrimitiveType.Cylinder, twin, new Vector3(sx, 0.2f, hl + 0.03f), new Vector3(0.3f, 0.03f, 0.3f), new Color(1, 0.95f, 0.8f), 4f, "IkizFar");
                disc.transform.localRotation = Quaternion.Euler(90f, 0, 0);
                beamDiscs[i] = disc.GetComponent<Renderer>();
                var spot = new GameObject("IkizFarIsigi").AddComponent<Light>();
                spot.transform.SetParent(twin, false); spot.transform.localPosition = new Vector3(sx, 0.3f, hl + 0.3f);
                spot.type = LightType.Spot; spot.spotAngle = 50f; spot.range = 40f; spot.intensity = 3f; spot.color = new Color(1f, 0.95f, 0.85f);
                spot.shadows = LightShadows.None; beams[i] = spot;
            }
            inner = new GameObject("IkizIcIsik").AddComponent<Light>();
            inner.transform.SetParent(twin, false); inner.transform.localPosition = new Vector3(0, 1.9f, 0);
            inner.type = LightType.Point; inner.range = 6f; inner.intensity = 1.2f; inner.color = new Color(1f, 0.12f, 0.08f);
            inner.shadows = LightShadows.None;
            // Adds one frozen, recolored figure per spawned player, lined along the twin's right
            // side 1.9 apart from z 3.2 backward; the crew look is chosen by owner client id.
            int k = 0;
            foreach (var p in PlayerController.All)
            {
                if (p == null || !p.IsSpawned) continue;
                var go = new GameObject("Sen").transform; go.SetParent(twin, false);
                go.localPosition = new Vector3(hw - 0.55f, -0.05f, 3.2f - k * 1.9f);      // facing us (they "sit" at our row)
                go.localRotation = Quaternion.Euler(0, 90f, 0);
                var rig = CharacterRig.Spawn(CharacterLibrary.Crew((int)p.OwnerClientId), go, 1.78f);
                if (rig != null)
                {
                    rig.Recolor(new Color(0.55f, 0.08f, 0.06f), 0.35f);
                    rig.Anim.Play("idle", 0f, 0f, 0.4f); rig.Anim.Freeze();
                    rig.HeadExtra = Quaternion.Euler(0f, 0f, 12f);
                }
                k++;
            }
            // engine sound travels with it
            var engineObj = new GameObject("IkizMotor"); engineObj.transform.SetParent(twin, false); engineObj.transform.localPosition = new Vector3(0, 0.5f, 0);
            engine = engineObj.AddComponent<AudioSource>();
            engine.clip = GameAssets.Clip("engine_loop"); engine.loop = true; engine.spatialBlend = 1f;
            engine.rolloffMode = AudioRolloffMode.Linear; engine.maxDistance = 60f; engine.pitch = 0.7f;
            engine.volume = 0.6f * GameSettings.Sfx; if (engine.clip != null) engine.Play();
            // dt 0 makes Place snap straight to the published values.
            Place(0f);
        }

        void Place(float dt)
        {
            if (twin == null) return;
            float g = D.F1.Value;
            // Snaps on the first call or when the gap jumps by more than 25; otherwise both the
            // gap and x ease toward the server values.
            if (dt <= 0f || Mathf.Abs(smoothGap - g) > 25f) smoothGap = g; else smoothGap = Mathf.Lerp(smoothGap, g, 4f * dt);
            smoothX = dt <= 0f ? D.F2.Value : Mathf.Lerp(smoothX, D.F2.Value, 4f * dt);
            float rx = RoadView.Instance != null ? RoadView.Instance.SmoothBusX : 0f;
            // Subtracting the smoothed bus x gives an offset from the bus. z equals -12.4 - gap,
            // so gap 45 puts the centre at -57.4 and gap -12.4 puts it at 0.
            twin.position = new Vector3(smoothX - rx, 0f, -6.2f - smoothGap - 6.2f);
            twin.rotation = Quaternion.identity;
        }

        public override void ClientEnd() { if (twin != null) Object.Destroy(twin.gameObject); twin = null; }

        public override void ClientTick(float dt)
        {
            if (twin == null) return;
            Place(dt);
            bool off = D.Mode.Value == 3;
            // During a surge flash, the beams switch between 9 and 3 every 0.15 seconds.
            bool flick = Time.time < flashUntil && Mathf.Repeat(Time.time, 0.3f) < 0.15f;
            for (int i = 0; i < 2; i++)
            {
                if (beams[i] != null) { beams[i].enabled = !off; beams[i].intensity = flick ? 9f : 3f; }
                if (beamDiscs[i] != null) beamDiscs[i].enabled = !off;
            }
            // The interior light flickers between 1.3 and 0.2 by Perlin noise and goes dark with
            // the headlights in mode 3.
            if (inner != null) inner.intensity = off ? 0f : (Mathf.PerlinNoise(Time.time * 6f, 0.4f) > 0.4f ? 1.3f : 0.2f);
            if (engine != null) engine.volume = (off ? 0f : 0.6f) * GameSettings.Sfx;
            // The power-down sound plays only on the change into the off state.
            if (lastLightsOff != off && off && SoundFx.Instance != null) SoundFx.Instance.PlayNamed("power_down", twin.position + Vector3.up, 0.8f, 0.7f, 60f);
            lastLightsOff = off;
        }

        public override void ClientEvent(int code, Vector3 pos, float f)
        {
            var snd = SoundFx.Instance;
            switch (code)
            {
                case 1: // surge: horn + flash
                    // The flash lasts 2.2 seconds of the server's 2.6-second surge, and the horn
                    // sounds 6 ahead of the twin's centre.
                    flashUntil = Time.time + 2.2f;
                    if (snd != null && twin != null) snd.PlayNamed("horn", twin.position + Vector3.forward * 6f, 1f, 0.72f, 80f);
                    break;
                // Code 2 marks the start of a pass: a non-positional stinger and a screen fear
                // effect.
                case 2: if (snd != null) snd.PlayUINamed("stinger_" + Random.Range(1, 4), 0.8f); if (PS1Screen.Instance != null) PS1Screen.Instance.Fear = 0.8f; break;
                // Code 3 is the drop-back horn, lower-pitched than the surge horn.
                case 3: if (snd != null && twin != null) snd.PlayNamed("horn", twin.position + Vector3.forward * 6f, 1f, 0.6f, 80f); break;
            }
        }

        public override float LocalDanger(PlayerController me)
        {
            // A gap of 30 gives 0.5 and a gap of 0 or less, while alongside, gives 1; danger is
            // zero once the twin is pulling away.
            float g = D.F1.Value;
            if (D.Mode.Value == 3) return 0f;
            return Mathf.Clamp01(1f - g / 60f);     // close = tense
        }
    }
}
