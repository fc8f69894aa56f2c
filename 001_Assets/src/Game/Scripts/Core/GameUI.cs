/*
 * Draws the whole in-game HUD each frame with Unity's immediate-mode OnGUI and handles the HUD's
 * hotkeys in Update. Other game code calls the static entry points (Toast, Flash, Chapter,
 * ShowTicket, Scare, ShowNote, OpenVending), which only record text and a Time.time stamp in
 * static fields. OnGUI later turns each stamp into an age and shows or fades that element from it.
 * Update reads the keyboard to toggle help, rules, shop and vending panels and to let the host
 * start a round. It also watches the networked bus phase to restart the intro montage and decides
 * whether the cursor is locked. OnGUI lays everything out on a virtual 1080-pixel-high canvas. It
 * reads networked state from BusState, PlayerController and EpisodeDirector, and the end-of-round
 * summary grants coins and campaign progress through Shop, Endings and Campaign.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SonDurak
{
    /// <summary>
    /// Game HUD, drawn immediate-mode with OnGUI (no prefab required). Includes the
    /// end-of-round summary and the campaign continue UI.
    /// </summary>
    public class GameUI : MonoBehaviour
    {
        /// <summary>True when the mouse cursor should be free (lobby, pause, etc.).</summary>
        public static bool CursorFree = true;

        public static float MouseSensitivity = 0.08f;

        /// <summary>
        /// Bone is the main text colour, Dim the small-text colour and Blood the title colour for
        /// the styles built in EnsureStyles.
        /// </summary>
        static readonly Color Bone = new Color(0.88f, 0.85f, 0.78f);
        static readonly Color Dim = new Color(0.62f, 0.6f, 0.56f);
        static readonly Color Blood = new Color(0.82f, 0.12f, 0.08f);

        /// <summary>
        /// Intro lines typed out when no campaign night is active (night 0); campaign nights get
        /// their lines from Campaign.Intro instead.
        /// </summary>
        static readonly string[] IntroLines =
        {
            "03:13 — Hat 13 garajı.",
            "Merkez: \"Son sefer sizde. Duraklarda durun, biletleri kontrol edin.\"",
            "Merkez: \"Yönetmeliğe uyun. Ne görürseniz görün... yönetmeliğe uyun.\"",
            "Merkez: \"Kasayı depoya eksiksiz getirin. Ve birbirinizi bırakmayın.\""
        };
        /// <summary>
        /// Total intro length in seconds, shared by DrawIntro's cut-off and fade. The montage
        /// sounds in Update and the title reveal in DrawIntro both fire at 10.2 s, inside this
        /// window.
        /// </summary>
        const float IntroLen = 13f;

        // Toasts
        struct ToastMsg { public string text; public float time; public bool subtitle; }
        /// <summary>
        /// Static, so toasts queued before this component draws are kept. Toast caps the list at
        /// six entries and DrawToasts removes entries older than seven seconds.
        /// </summary>
        static readonly List<ToastMsg> toasts = new List<ToastMsg>();

        /// <summary>
        /// Queues a message for DrawToasts. A message starting with "Radyo:" becomes a centred
        /// subtitle instead of a corner toast. Such messages play no UI sound.
        /// </summary>
        public static void Toast(string msg)
        {
            // Every toast is also written to TestLog with a "MESAJ " prefix.
            TestLog.Log("MESAJ " + msg);
            bool dialog = msg.StartsWith("Radyo:");
            toasts.Add(new ToastMsg { text = msg, time = Time.time, subtitle = dialog });
            // Only the six newest messages are kept, so a burst of seven drops the oldest one.
            if (toasts.Count > 6) toasts.RemoveAt(0);
            if (SoundFx.Instance != null && !dialog)
            {
                // A message containing the lira sign plays the coin sound unless it also contains
                // "(-". Any other non-radio message plays the quieter click. Both volumes are
                // scaled by GameSettings.Sfx.
                if (msg.Contains("₺") && !msg.Contains("(-"))
                    SoundFx.Instance.PlayUI(SoundFx.Instance.coin, 0.45f * GameSettings.Sfx);
                else
                    SoundFx.Instance.PlayUI(SoundFx.Instance.click, 0.25f * GameSettings.Sfx);
            }
        }

        // Death flash
        static Color flashColor;
        /// <summary>
        /// Set by Flash. OnGUI fades the full-screen tint from the colour's own alpha to zero over
        /// 1.2 s after this time.
        /// </summary>
        static float flashTime;
        /// <summary>
        /// Restarts the full-screen flash with a new colour. A second call during a flash replaces
        /// the colour and restarts the fade.
        /// </summary>
        public static void Flash(Color c) { flashColor = c; flashTime = Time.time; }

        static string chapterTitle;
        /// <summary>
        /// Starts at -100 so the age check in DrawChapter fails until Chapter is called; ticketTime
        /// and noteTime use the same default.
        /// </summary>
        static float chapterTime = -100f;
        static Texture2D scareTex;
        /// <summary>
        /// Absolute Time.time at which the scare image stops drawing, not a duration.
        /// </summary>
        static float scareUntil;
        static string ticketWho, ticketText, ticketSpeech;
        static float ticketTime = -100f;
        /// <summary>
        /// Toggled by [Y] in Update and drawn by DrawRules while true; nothing else in this class
        /// clears it.
        /// </summary>
        static bool rulesOpen;
        static string noteTitle, noteText;
        /// <summary>
        /// Shown as a "new" tag beside the note title while the note is visible.
        /// </summary>
        static bool noteNew;
        static float noteTime = -100f;
        /// <summary>
        /// Opened only through OpenVending. Closed by VendingTick (distance, death, timeout or [G])
        /// and by Update whenever the player leaves the game.
        /// </summary>
        public static bool VendingOpen { get; private set; }
        /// <summary>
        /// Reset on every purchase, so the 25 s auto-close in VendingTick counts from the last
        /// activity, not from opening.
        /// </summary>
        static float vendingOpenedAt;

        /// <summary>Whether the shop is open.</summary>
        public static bool ShopOpen { get; private set; }
        /// <summary>
        /// Frame the shop last closed on. The [B]/[G] key that CLOSED it stays
        /// "pressed" for that frame too, so reading the key directly would toggle it straight back open.
        /// </summary>
        public static int ShopClosedFrame = -1;
        /// <summary>
        /// vendingOpenedFrame stops the [G] press that opened the panel from also closing it in
        /// VendingTick. vendingClosedFrame stops OpenVending from reopening it on the frame [G]
        /// closed it.
        /// </summary>
        static int vendingOpenedFrame, vendingClosedFrame = -1;

        /// <summary>
        /// Shows a title typed out over five seconds by DrawChapter and plays the "chapter" sound;
        /// a new call restarts the typing.
        /// </summary>
        public static void Chapter(string title)
        {
            chapterTitle = title;
            chapterTime = Time.time;
            if (SoundFx.Instance != null) SoundFx.Instance.PlayUINamed("chapter", 0.8f);
        }

        /// <summary>
        /// Stores the passenger's ticket for DrawTicket, which shows it for nine seconds from this
        /// call. An empty ticket text shows nothing.
        /// </summary>
        public static void ShowTicket(string who, string ticket, string speech)
        {
            ticketWho = who;
            ticketText = ticket;
            ticketSpeech = speech;
            ticketTime = Time.time;
        }

        /// <summary>
        /// Shows the texture for the given number of seconds; a call with 0 seconds stops a running
        /// scare at once.
        /// </summary>
        public static void Scare(Texture2D tex, float seconds)
        {
            scareTex = tex;
            scareUntil = Time.time + seconds;
        }

        /// <summary>
        /// Shows a found note for 18 seconds. The fresh flag adds the "new" tag in DrawNote.
        /// </summary>
        public static void ShowNote(string title, string text, bool fresh)
        {
            noteTitle = title;
            noteText = text;
            noteNew = fresh;
            noteTime = Time.time;
        }

        /// <summary>
        /// Ignored while already open and on the frame the panel was closed. Without the second
        /// check, the same [G] press that closed it could open it again.
        /// </summary>
        public static void OpenVending()
        {
            if (VendingOpen || Time.frameCount == vendingClosedFrame) return;
            VendingOpen = true;
            vendingOpenedAt = Time.time;
            vendingOpenedFrame = Time.frameCount;
            if (SoundFx.Instance != null) SoundFx.Instance.PlayUINamed("click", 0.4f);
        }

        /// <summary>
        /// Index of the selected shop tab: 0 items, 1 bus upgrades, 2 outfits.
        /// </summary>
        int shopTab;
        /// <summary>
        /// Unscaled time until which shop buttons stay disabled. Each purchase sets it 0.4 s ahead
        /// so one click cannot buy twice.
        /// </summary>
        float buyLock;

        /// <summary>
        /// Built lazily in EnsureStyles on the first OnGUI call; sBig being non-null marks them as
        /// built.
        /// </summary>
        GUIStyle sBig, sNormal, sSmall, sCenter, sPrompt, sTitle, sSub, sButton, sIntro;
        Texture2D white;
        bool showHelp;
        bool pageNew;
        bool seenEndingNew;
        int coinsEarned;
        static Texture2D binoTex;
        /// <summary>
        /// Last bus phase seen. The -1 start makes the first phase observed only recorded, so a
        /// client that joins mid-drive does not get the intro.
        /// </summary>
        int lastPhase = -1;
        float introTime = -100f;
        /// <summary>
        /// Intro sound step 0-3. Starting at 9 (not below 3) keeps the montage in Update silent
        /// until a Driving transition sets it to 0.
        /// </summary>
        int introSfx = 9;
        /// <summary>
        /// GUI scale factor computed each OnGUI call. DrawGame divides camera screen positions by
        /// it to place name tags on the scaled canvas.
        /// </summary>
        float scale = 1f;
        /// <summary>
        /// Ending id whose Endings.MarkSeen result is cached. DrawGame resets it to -1 whenever the
        /// phase is not Finished.
        /// </summary>
        int seenEndingShown = -1;
        int pageShownFor = -1;
        /// <summary>
        /// Round seed for which coins were already awarded. int.MinValue makes the first summary
        /// award once for any real seed.
        /// </summary>
        int coinsShownSeed = int.MinValue;

        /// <summary>
        /// whiteTexture is the source for every Fill call, which tints it through GUI.color.
        /// </summary>
        void Start()
        {
            white = Texture2D.whiteTexture;
            GameSettings.Load();
        }

        /// <summary>
        /// True only with a running network session and a spawned local player. Hotkeys, the open
        /// shop and vending, and the locked cursor all depend on it.
        /// </summary>
        bool InGame => NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening && PlayerController.Local != null;

        /// <summary>
        /// Handles hotkeys, tracks phase changes for the intro and updates the cursor lock every
        /// frame. Hotkeys are skipped while the pause menu is up.
        /// </summary>
        void Update()
        {
            var kb = Keyboard.current;
            var bus = BusState.Instance;
            // During the Finished phase the cursor is freed so the summary buttons can be clicked.
            bool finished = bus != null && bus.IsSpawned && bus.CurrentPhase == GamePhase.Finished;
            if (InGame && kb != null && !MenuUI.Paused)
            {
                if (kb.f1Key.wasPressedThisFrame) showHelp = !showHelp;
                if (kb.yKey.wasPressedThisFrame) rulesOpen = !rulesOpen;
                // [M] toggles the voice mute.
                if (kb.mKey.wasPressedThisFrame && ProximityVoice.Instance != null)
                    ProximityVoice.Instance.ToggleMute();

                // The shop can be used in any phase except Driving. If a round starts with the
                // shop open, the next line closes it.
                bool shopAvailable = bus != null && bus.IsSpawned && bus.CurrentPhase != GamePhase.Driving;
                if (kb.bKey.wasPressedThisFrame && shopAvailable) SetShop(!ShopOpen);
                // Escape closes the shop; it also closes when shopAvailable turns false.
                if (ShopOpen && (!shopAvailable || kb.escapeKey.wasPressedThisFrame)) SetShop(false);
                VendingTick(kb, bus);
                // Only the server starts rounds. Enter (main or numpad) works in any phase except
                // Driving, which matches the garage and summary prompts.
                if (NetworkManager.Singleton.IsServer && bus != null && bus.IsSpawned && bus.CurrentPhase != GamePhase.Driving)
                {
                    if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
                        bus.ServerStartRound();
                }
            }

            if (bus != null && bus.IsSpawned)
            {
                // Phase is read as its raw int so it can be compared with lastPhase, which starts
                // at -1.
                int ph = bus.Phase.Value;
                if (ph != lastPhase)
                {
                    // A real transition into Driving restarts the intro: DrawIntro's clock and the
                    // three-step sound montage below.
                    if (ph == (int)GamePhase.Driving && lastPhase != -1)
                    {
                        introTime = Time.time; introSfx = 0;
                    }
                    lastPhase = ph;
                }
            }

            // Intro radio montage after the round starts.
            if (introSfx < 3 && SoundFx.Instance != null)
            {
                float t = Time.time - introTime;
                // Each branch plays one sound and advances the step, so static plays at 0.3 s, the
                // voice at 3 s and the stinger at 10.2 s after the round starts. Each plays only
                // once.
                if (introSfx == 0 && t > 0.3f)  { SoundFx.Instance.PlayUINamed("radio_static", 0.35f); introSfx = 1; }
                else if (introSfx == 1 && t > 3f)  { SoundFx.Instance.PlayUINamed("radio_voice", 0.5f); introSfx = 2; }
                else if (introSfx == 2 && t > 10.2f) { SoundFx.Instance.PlayUINamed("stinger_3", 0.6f); introSfx = 3; }
            }

            // Leaving the session or losing the local player closes both panels, so they are not
            // open on return.
            if (!InGame) { ShopOpen = false; VendingOpen = false; }
            // The cursor is free outside the game, with the menu open, on the summary screen or in
            // the shop; otherwise it is locked for mouse look.
            CursorFree = !InGame || MenuUI.Open || finished || ShopOpen;
            Cursor.lockState = CursorFree ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = CursorFree;
        }

        void EnsureStyles()
        {
            // GUI.skin can only be read inside OnGUI, so the styles are built on the first OnGUI
            // call instead of in Start.
            if (sBig != null) return;

            // Fonts from GameAssets; the bold one falls back to the regular font.
            Font f = null, fb = null;
            if (GameAssets.Instance != null) { f = GameAssets.Instance.uiFont; fb = GameAssets.Instance.uiFontBold; }
            // With no bold font set, the bold styles use the regular font; if GameAssets is
            // missing, both are null and the skin's default font applies.
            if (fb == null) fb = f;

            // Built from the skin label with rich text enabled, so the <b>, <color> and <size>
            // tags in HUD strings are rendered rather than printed.
            sBig = new GUIStyle(GUI.skin.label)
            {
                font = fb, fontSize = 26, richText = true, wordWrap = false,
                normal = { textColor = Bone }
            };
            sNormal = new GUIStyle(GUI.skin.label)
            {
                font = f, fontSize = 20, wordWrap = true, richText = true,
                normal = { textColor = Bone }
            };
            sSmall = new GUIStyle(sNormal) { fontSize = 16, normal = { textColor = Dim } };
            sCenter = new GUIStyle(sNormal) { alignment = TextAnchor.MiddleCenter };
            sPrompt = new GUIStyle(GUI.skin.label)
            {
                font = fb, fontSize = 22, alignment = TextAnchor.UpperCenter, wordWrap = true, richText = true,
                normal = { textColor = Color.white }
            };
            sTitle = new GUIStyle(GUI.skin.label)
            {
                font = fb, fontSize = 52, alignment = TextAnchor.MiddleCenter,
                normal = { textColor = Blood }
            };
            sSub = new GUIStyle(GUI.skin.label)
            {
                font = f, fontSize = 26, alignment = TextAnchor.MiddleCenter, wordWrap = true, fontStyle = FontStyle.Italic,
                normal = { textColor = new Color(0.95f, 0.9f, 0.75f) }
            };
            sIntro = new GUIStyle(GUI.skin.label)
            {
                font = fb, fontSize = 44, alignment = TextAnchor.MiddleCenter, wordWrap = true,
                normal = { textColor = Bone }
            };
            // Button backgrounds are 1x1 solid textures from Solid: dark grey normally, dark red
            // on hover.
            sButton = new GUIStyle(GUI.skin.button)
            {
                font = fb, fontSize = 22,
                normal = { textColor = Bone, background = Solid(new Color(0.12f, 0.11f, 0.11f, 0.95f)) },
                hover = { textColor = Color.white, background = Solid(new Color(0.45f, 0.06f, 0.05f, 0.95f)) }
            };
        }

        /// <summary>
        /// Makes a 1x1 texture of one colour; Apply uploads the pixel so it can be drawn stretched
        /// as a flat background.
        /// </summary>
        static Texture2D Solid(Color c)
        {
            var t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Draws the HUD layers in a fixed order every GUI event. Later calls paint over earlier
        /// ones, so the shop and rules panels end up on top.
        /// </summary>
        void OnGUI()
        {
            EnsureStyles();
            // The UI is designed at 1080p and scaled to the screen height.
            scale = Mathf.Max(0.5f, Screen.height / 1080f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            // All layout below uses these virtual sizes. On a 1280x720 screen the scale is 0.667,
            // so w is 1920 and h is 1080. Below 540 px of height the 0.5 floor applies and h grows
            // above 1080.
            float w = Screen.width / scale;
            float h = Screen.height / scale;

            var nm = NetworkManager.Singleton;
            // Nothing is drawn outside a network session, not even the flash or scare.
            if (nm == null || !nm.IsListening) return;

            // Death flash
            float fa = Mathf.Clamp01(1f - (Time.time - flashTime) / 1.2f);
            // The tint alpha is the colour's own alpha times fa. At 0.6 s after Flash, fa is 0.5,
            // so a colour with alpha 0.8 is drawn at 0.4.
            if (fa > 0f) Fill(new Rect(0, 0, w, h), new Color(flashColor.r, flashColor.g, flashColor.b, flashColor.a * fa));

            // Jump-scare: the image over the middle of the screen.
            if (Time.time < scareUntil && scareTex != null)
            {
                // GUI.color tints the scare image slightly red and is restored right after so
                // later draws are not tinted.
                var oldC = GUI.color; GUI.color = new Color(1, 0.85f, 0.85f, 1);
                GUI.DrawTexture(new Rect(w * 0.15f, 0, w * 0.7f, h), scareTex, ScaleMode.ScaleToFit);
                GUI.color = oldC;
            }

            // If between scenes, no local player
            if (PlayerController.Local == null)
            {
                // Shown while a session exists but no local player has spawned; the early return
                // skips every other layer.
                GUI.Label(new Rect(0, h / 2f - 20f, w, 40f), "Bağlanılıyor...", sCenter);
                return;
            }

            // Pause: no gameplay panel over the pause menu.
            if (MenuUI.Paused) return;

            // The binocular mask is drawn first, so the HUD stays readable on top of it.
            if (PlayerController.Local.Zoom.Value && !PlayerController.Local.IsDead)
                DrawBinocular(w, h);

            // Draw order sets stacking: condition overlay, main HUD, toasts, intro, chapter,
            // ticket, note, vending, rules, then shop.
            DrawCondition(w, h);
            DrawGame(w, h);
            DrawToasts(w, h);
            DrawIntro(w, h);
            DrawChapter(w, h);
            DrawTicket(w, h);
            DrawNote(w, h);
            DrawVending(w, h);
            if (rulesOpen) DrawRules(w, h);
            if (ShopOpen) DrawShop(w, h);
        }

        // ---------- Ticket: what the passenger shows + the keys ----------
        void DrawTicket(float w, float h)
        {
            // A negative age (a stamp from a later clock) or an age past nine seconds hides the
            // slip.
            float age = Time.time - ticketTime;
            if (age < 0f || age > 9f || string.IsNullOrEmpty(ticketText)) return;
            // Fades in over 0.2 s and out over the last 0.8 s. At age 8.6 the second factor is
            // 0.5, so the slip is half transparent.
            float a = Mathf.Clamp01(age / 0.2f) * Mathf.Clamp01((9f - age) / 0.8f);
            float pw = 540f, ph = 340f; // paper slip on the right side
            float px = w - pw - 40f, py = h * 0.28f;
            Fill(new Rect(px - 6, py - 6, pw + 12, ph + 12), new Color(0f, 0f, 0f, 0.6f * a));
            Fill(new Rect(px, py, pw, ph), new Color(0.86f, 0.82f, 0.7f, 0.97f * a));
            Fill(new Rect(px, py, pw, 46), new Color(0.55f, 0.08f, 0.06f, a));
            // Each UiStyle.C call site in this file uses its own number. Text colour is set on the
            // returned style every frame before drawing, so the fade alpha always applies.
            var head = UiStyle.C(1001, sBig, () => new GUIStyle(sBig) { fontSize = 24 });
            head.normal.textColor = new Color(1f, 0.95f, 0.85f, a);
            GUI.Label(new Rect(px + 16, py + 8, pw - 32, 34), "BİLET  ·  " + ticketWho, head);
            var body = UiStyle.C(1002, sNormal,
                () => new GUIStyle(sNormal) { fontSize = 22, wordWrap = false });
            body.normal.textColor = new Color(0.12f, 0.1f, 0.08f, a);
            GUI.Label(new Rect(px + 22, py + 56, pw - 40, 180), ticketText, body);
            var speech = UiStyle.C(1003, sNormal,
                () => new GUIStyle(sNormal) { fontSize = 20, fontStyle = FontStyle.Italic, wordWrap = true });
            speech.normal.textColor = new Color(0.3f, 0.05f, 0.04f, a);
            GUI.Label(new Rect(px + 22, py + 238, pw - 40, 96), "\"" + ticketSpeech + "\"", speech);
            var hint = UiStyle.C(1004, sSmall, () => new GUIStyle(sSmall) { alignment = TextAnchor.MiddleRight });
            hint.normal.textColor = new Color(0.9f, 0.85f, 0.75f, a * 0.9f);
            // Key legend shown under the slip.
            GUI.Label(new Rect(px, py + ph + 10, pw, 26), "[R] koltuğa gönder   [G] geri indir   [Y] yönetmelik", hint);
        }

        // ---------- The rules list (desk paper) ----------
        void DrawRules(float w, float h)
        {
            float pw = 1080f, ph = 520f;
            float px = (w - pw) / 2f, py = (h - ph) / 2f;
            Fill(new Rect(px - 8, py - 8, pw + 16, ph + 16), new Color(0f, 0f, 0f, 0.7f));
            Fill(new Rect(px, py, pw, ph), new Color(0.9f, 0.88f, 0.8f, 0.97f));
            Fill(new Rect(px, py, pw, 6), new Color(0.6f, 0.07f, 0.05f, 1f));
            var head = UiStyle.C(1005, sBig,
                () => new GUIStyle(sBig) { fontSize = 24, wordWrap = true });
            head.normal.textColor = new Color(0.45f, 0.05f, 0.03f);
            GUI.Label(new Rect(px + 26, py + 18, pw - 52, 70),
                "HAT 13 GECE SEFERİ YÖNETMELİĞİ\nAşağıdakilerden BİRİ bile varsa yolcu otobüse ALINMAZ, kapıdan geri indirilir:", head);
            var ruleStyle = UiStyle.C(1006, sNormal, () => new GUIStyle(sNormal) { fontSize = 22 });
            ruleStyle.normal.textColor = new Color(0.1f, 0.08f, 0.07f);
            // Rounding up puts the odd rule in the left column. With 7 rules, half is 4: rules 1-4
            // go on the left and 5-7 on the right.
            int half = (Traits.Rules.Length + 1) / 2; // rule sheet: two columns
            float colW = (pw - 72) / 2;
            for (int i = 0; i < Traits.Rules.Length; i++)
            {
                // Index 5 with half 4 gives column 1, row 1; rows are 42 units apart from y offset
                // 104.
                int col = i < half ? 0 : 1, row = i < half ? i : i - half;
                GUI.Label(new Rect(px + 36 + col * colW, py + 104 + row * 42, colW - 10, 40),
                    $"{i + 1}.  {Traits.Rules[i]}", ruleStyle);
            }
            var note = UiStyle.C(1007, sSmall,
                () => new GUIStyle(sSmall) { fontSize = 17, wordWrap = true });
            note.normal.textColor = new Color(0.3f, 0.28f, 0.25f);

            // Tonight's extra rule.
            var bus = BusState.Instance;
            // Night 0 (or no spawned bus) may leave this null; the extra-rule strip is drawn only
            // when Campaign returns non-empty text.
            string nightRule = bus != null && bus.IsSpawned ? Campaign.NightRule(bus.Night.Value) : null;
            if (!string.IsNullOrEmpty(nightRule))
            {
                Fill(new Rect(px + 26, py + ph - 104, pw - 52, 46), new Color(0.6f, 0.07f, 0.05f, 0.12f));
                var night = UiStyle.C(1008, sNormal,
                    () => new GUIStyle(sNormal) { fontSize = 20, wordWrap = true, richText = true });
                night.normal.textColor = new Color(0.55f, 0.05f, 0.03f);
                GUI.Label(new Rect(px + 36, py + ph - 100, pw - 72, 44), "<b>BU GECEYE ÖZEL:</b> " + nightRule, night);
            }

            GUI.Label(new Rect(px + 36, py + ph - 52, pw - 72, 44),
                "Ağlayan, sarhoş, yorgun, yaşlı ya da telefona gömülü yolcular normaldir. Emin değilsen bileti incele ve konuştur [E]. Oturan şüpheliyi [G] ile indirebilirsin. Kapatmak için [Y].", note);
        }

        void DrawGame(float w, float h)
        {
            var bus = BusState.Instance;
            var me = PlayerController.Local;
            bool isHost = NetworkManager.Singleton.IsServer;
            // The main HUD needs a spawned bus; without one only the other OnGUI layers draw.
            if (bus == null || !bus.IsSpawned) return;

            // Top left
            int ns = bus.NextStop.Value;
            string stopLabel;
            if (bus.CurrentPhase == GamePhase.Garage) stopLabel = "Garaj";
            else if (ns >= 8) stopLabel = "Sefer bitti";
            else
            {
                // Remaining metres to the next stop: the stop's distance along the route minus the
                // bus's travelled distance, clamped to 0 when displayed.
                float dist = BusState.StopDistance(ns) - bus.Distance.Value;
                // Stops are indexed 0-7. Index 7 shows the red last-stop label; index 3 shows
                // "Durak 4/8". Indexes 8 and up were handled above as the end of the run.
                string isLast = ns == 7 ? "<color=#d4271c>SON DURAK</color>" : $"Durak {ns + 1}/8";
                stopLabel = $"{isLast}  ·  {Mathf.Max(0, Mathf.RoundToInt(dist))} m";
                // Counts spawned passengers waiting outside at the next stop; the count is
                // appended only when non-zero.
                int waiting = 0;
                foreach (var p in Passenger.All)
                    if (p != null && p.IsSpawned && p.IsOutsideQueue && p.StopIndex.Value == ns) waiting++;
                if (waiting > 0) stopLabel += $"  ·  {waiting} bekleyen";
            }
            // Role is clamped into 0-3 so an out-of-range network value still picks one of the
            // role names.
            string roleName = PlayerController.RoleNames[Mathf.Clamp(me.Role.Value, 0, 3)];
            // The quota suffix turns green once the cash reaches BusState.Quota and stays grey
            // below it.
            string quotaMark = bus.Money.Value >= BusState.Quota ? $"<color=#7fd18b>/{BusState.Quota}₺</color>" : $"<color=#9a948a>/{BusState.Quota}₺</color>";
            string line1 = $"HAT 13   <color=#9a948a>|</color>   {stopLabel}";
            string line2 = $"Kasa: <b>{bus.Money.Value}₺</b>{quotaMark}     Hız: {Mathf.RoundToInt(bus.Speed.Value * 3.6f)} km/s     <color=#9a948a>{roleName}</color>";
            // Flat panels near the screen corners.
            float pw = Mathf.Max(470f, sBig.CalcSize(new GUIContent(line1)).x + 40f, sNormal.CalcSize(new GUIContent(line2)).x + 40f);
            // The panel grows to fit its longer line (at least 470 wide) but never exceeds 60% of
            // the screen width.
            pw = Mathf.Min(pw, w * 0.6f);
            Panel(new Rect(24, 24, pw, 96));
            GUI.Label(new Rect(42, 30, pw - 20, 34), line1, sBig);
            GUI.Label(new Rect(42, 70, pw - 20, 30), line2, sNormal);

            Panel(new Rect(w - 344, 24, 320, 118));
            // Damage and engine heat are on a 0-100 scale, so dividing by 100 gives the bar
            // fraction.
            Bar(new Rect(w - 326, 36, 284, 24), "Hasar", bus.Damage.Value / 100f, new Color(0.75f, 0.12f, 0.1f));
            // Mission state (narrative missions). Client reads the server-owned flag.
            var ep = EpisodeDirector.Instance;
            bool hasEp = ep != null && ep.IsSpawned;
            bool power = hasEp && ep.PowerOut.Value;
            bool tire = hasEp && ep.TireFlat.Value;
            // A power cut or a broken engine fills the engine bar red regardless of the heat
            // value.
            bool engineRed = power;
            // The label priority is no power, then broken engine, then normal heat.
            Bar(new Rect(w - 326, 68, 284, 24), power ? "ELEKTRİK YOK" : bus.EngineBroken.Value ? "MOTOR ARIZALI" : "Motor ısısı",
                engineRed || bus.EngineBroken.Value ? 1f : bus.EngineHeat.Value / 100f,
                engineRed || bus.EngineBroken.Value ? new Color(0.9f, 0.1f, 0.05f) : new Color(0.85f, 0.5f, 0.1f));
            // The status line priority is power cut, flat tyre, then lights on or off; only the
            // first condition that applies is shown.
            string lights = power ? "<color=#d4271c>AKÜ BAĞLI DEĞİL</color>"
                : tire ? "<color=#d4271c>LASTİK PATLAK</color>"
                : bus.LightsOn.Value ? "Işıklar açık" : "<color=#d4271c>IŞIKLAR SÖNDÜ</color>";
            GUI.Label(new Rect(w - 326, 100, 300, 30), lights, sNormal);

            // Bottom left: meters in one flat panel
            float panelY = h - 172;
            Panel(new Rect(24, panelY, 470, 148));
            // Battery and stamina are already 0-1 fractions. The battery bar turns red below 20%.
            Bar(new Rect(42, panelY + 14, 434, 20), "Fener pili", me.Battery, me.Battery < 0.2f ? new Color(0.85f, 0.2f, 0.1f) : new Color(0.85f, 0.8f, 0.5f));
            Bar(new Rect(42, panelY + 42, 434, 20), "Nefes", me.Stamina, new Color(0.55f, 0.65f, 0.75f));
            var meters = UiStyle.C(1009, sSmall, () => new GUIStyle(sSmall) { richText = true, wordWrap = false, clipping = TextClipping.Clip });
            GUI.Label(new Rect(42, panelY + 66, 440, 24), ToolLine(me, bus), meters);
            GUI.Label(new Rect(42, panelY + 90, 440, 24), BagLine(me), meters);
            string voiceStatus = ProximityVoice.Instance != null ? ProximityVoice.Instance.StatusText : "Ses: yok";
            GUI.Label(new Rect(42, panelY + 116, 440, 26), $"{voiceStatus}   <color=#9a948a>[F1] yardım</color>", sSmall);

            // Event banner (hint / darkness)
            float y = 150f;
            if (bus.CurrentPhase == GamePhase.Garage)
            {
                string chapter = bus.Night.Value > 0 ? $"<color=#d4271c>{Campaign.Name(bus.Night.Value)}</color>   " : "";
                // Garage banner: the host is told to press Enter, clients are told to wait. Both
                // see the shop key and their coin count; campaign nights are prefixed with the
                // night name.
                Banner(w, y, isHost
                    ? $"{chapter}Herkes geldiyse <b>ENTER</b> ile seferi başlat.\n<color=#ffd27a>[B]</color> Depo dükkânı ({Shop.Coins} coin)   ·   Şoför koltuğu en önde (E)"
                    : $"{chapter}Host'un seferi başlatması bekleniyor...\n<color=#ffd27a>[B]</color> Depo dükkânı ({Shop.Coins} coin)   ·   Koltuklara, motora, sigortaya bir göz at.");
            }
            else if (bus.CurrentPhase == GamePhase.Driving && hasEp && ep.Active && ep.Objective.Value.Length > 0)
            {
                string obj = "<b>" + ep.Objective.Value + "</b>";
                // Near a fork, show the distance to it.
                int fk = bus.NextFork();
                // NextFork returns 0 or less when no fork is ahead, which maps to 9999 so the
                // distance hint stays off.
                float toFork = fk > 0 ? BusState.ForkD(fk) - bus.Distance.Value : 9999f;
                if (fk > 0 && toFork < 260f)
                    obj += $"\n<color=#ffd27a>KAVŞAK {Mathf.Max(0, Mathf.RoundToInt(toFork))} m</color>  <color=#9a948a>· kavşak noktasında hangi şeritteysen o yoldasın</color>";
                Banner(w, y, obj);
                // The progress bar is hidden at the ends (near 0 and near 1), so it shows only
                // while an objective is partly done.
                if (ep.Progress.Value > 0.001f && ep.Progress.Value < 0.999f)
                    Bar(new Rect(w / 2f - 200f, y + 80f, 400f, 12f), "", ep.Progress.Value, new Color(0.85f, 0.75f, 0.45f));
            }
            else if (bus.CurrentPhase == GamePhase.Driving && bus.DarkAt(bus.Distance.Value))
                Banner(w, y, "<color=#ff5a4a><b>YANLIŞ YOL</b></color>  <color=#9a948a>· lambalar yanmıyor · durağa kadar dayan</color>");

            // Client's own episode text
            if (bus.CurrentPhase == GamePhase.Driving && hasEp && ep.Active && ep.ClientEpisode != null)
            {
                string ch = null;
                // An exception thrown by the episode's HUD text only hides the strip instead of
                // breaking the rest of the HUD.
                try { ch = ep.ClientEpisode.ClientHud(); } catch { ch = null; }
                if (!string.IsNullOrEmpty(ch))
                {
                    // Compact strip instead of a full-width banner.
                    var hr = new Rect(w / 2f - 420f, y + 98f, 840f, 34f);
                    // The dark backing is 240 units narrower than the label rect, leaving 120 on
                    // each side, so it sits behind the centred text only.
                    Fill(new Rect(hr.x + 120, hr.y, hr.width - 240, hr.height), new Color(0, 0, 0, 0.55f));
                    GUI.Label(hr, ch, UiStyle.C(1010, sNormal,
                        () => new GUIStyle(sNormal) { alignment = TextAnchor.MiddleCenter, wordWrap = false }));
                }
            }
            else if (bus.CurrentPhase == GamePhase.Driving && bus.AtStop.Value && !bus.DoorOpen.Value)
                Banner(w, y, "DURAKTASINIZ — kapıyı açın (şoför: F)");

            // Warns a living player who is outside while the bus moves faster than 0.5 (bus speed
            // units); drawn 100 units below the main banner.
            if (me.IsOutside && bus.Speed.Value > 0.5f && !me.IsDead)
                Banner(w, y + 100f, "<color=#ff6a50>OTOBÜS GİDİYOR! GERİDE KALIYORSUN!</color>");

            // Drive hints
            if (me.IsDriving && GameSettings.Hints)
                GUI.Label(new Rect(w / 2f - 400f, h - 60f, 800f, 36f), "W/S gaz-fren    A/D direksiyon    F kapı    T uzun far    Boşluk korna    E kalk", UiStyle.C(1011, sSmall, () => new GUIStyle(sSmall) { alignment = TextAnchor.MiddleCenter }));

            // The crosshair, prompt and hold bar need mouse look, so they are hidden while the
            // cursor is free.
            if (!CursorFree)
            {
                // Crosshair: bigger and warmer when a prompt is shown
                if (GameSettings.Crosshair)
                {
                    bool targeted = !string.IsNullOrEmpty(me.CurrentPrompt);
                    // 8-unit square while an interaction prompt exists, 4 otherwise.
                    float cs = targeted ? 8 : 4;
                    Fill(new Rect(w / 2f - cs / 2f, h / 2f - cs / 2f, cs, cs), targeted ? new Color(1f, 0.85f, 0.7f, 0.9f) : new Color(1f, 1f, 1f, 0.6f));
                }

                // Interaction prompt with a drop shadow under the crosshair
                if (!string.IsNullOrEmpty(me.CurrentPrompt))
                {
                    var r = new Rect(w / 2f - 420f, h / 2f + 34f, 840f, 90f);
                    var promptStyle = UiStyle.C(1012, sPrompt, () => new GUIStyle(sPrompt));
                    promptStyle.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
                    // The prompt is drawn twice, first in black offset by 2 units as a shadow,
                    // then in the normal style on top.
                    GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), me.CurrentPrompt, promptStyle);
                    GUI.Label(r, me.CurrentPrompt, sPrompt);
                }
                // HoldProgress is a 0-1 fraction drawn as a bar below the prompt.
                if (me.HoldProgress > 0f)
                    Bar(new Rect(w / 2f - 140f, h / 2f + 120f, 280f, 16f), "", me.HoldProgress, new Color(0.85f, 0.75f, 0.45f));
            }

            if (me.IsStunned)
                Banner(w, h * 0.42f, "<color=#ff6a50>SERSEMLEDİN</color>");

            // Flashlight warning
            if (GameSettings.Hints && !me.IsDriving && !me.IsDead && !me.FlashOn.Value && (me.IsOutside || !bus.LightsOn.Value || power))
                GUI.Label(new Rect(w / 2f - 200f, h - 100f, 400f, 30f), "[F] Fener", UiStyle.C(1013, sSmall, () => new GUIStyle(sSmall) { alignment = TextAnchor.MiddleCenter }));

            // Player name tags.
            var camL = Camera.main;
            if (camL != null)
                foreach (var pp in PlayerController.All)
                {
                    if (pp == null || pp == me || !pp.IsSpawned) continue;
                    // The label anchor is 2.1 units above the player's position;
                    // PS1Camera.WorldToScreen gives screen pixels plus a depth in z.
                    var lp = PS1Camera.WorldToScreen(camL, pp.transform.position + Vector3.up * 2.1f);
                    // Tags are skipped for players behind the camera (z at or below 0) and for
                    // those further than 14 units away.
                    if (lp.z <= 0f || lp.z > 14f) continue;
                    // Screen pixels have y pointing up while GUI y points down, so y is flipped
                    // against Screen.height; both axes are divided by scale to land on the scaled
                    // canvas.
                    float lx = lp.x / scale, ly = (Screen.height - lp.y) / scale;
                    string who = pp.IsDead ? $"{pp.DisplayName} <color=#d4271c>(ölü)</color>"
                        : pp.IsWounded ? $"{pp.DisplayName} <color=#ff6a50>(yaralı)</color>" : pp.DisplayName;
                    GUI.Label(new Rect(lx - 140f, ly - 14f, 280f, 28f), who, UiStyle.C(1014, sSmall, () => new GUIStyle(sSmall) { alignment = TextAnchor.MiddleCenter, normal = { textColor = Bone } }));
                }

            // Help
            if (showHelp) DrawHelp(w, h);

            // The summary draws only in the Finished phase and is hidden while the shop is open.
            // Leaving Finished resets seenEndingShown so the next ending is checked again.
            if (bus.CurrentPhase == GamePhase.Finished)
            {
                if (!ShopOpen) DrawSummary(w, h, bus, isHost);
            }
            else seenEndingShown = -1;
        }

        // ---------- What the role's tool does here ----------
        static string ToolLine(PlayerController me, BusState bus)
        {
            // The UV charge percentage is appended to every role's line while the UV lamp is on.
            // It is left out for role 1, whose own line already shows it.
            string extra = me.UvOn.Value ? $"   <color=#c49bff>UV %{Mathf.RoundToInt(me.UvCharge * 100)}</color>" : "";
            // Roles 0, 1 and 2 get their own tool text; role 3 and any clamped value fall to the
            // default case.
            switch (Mathf.Clamp(me.Role.Value, 0, 3))
            {
                case 0: return (me.IsDriving
                        ? "<color=#ffd27a>[T]</color> Uzun far: " + (bus.HighBeam.Value ? "<color=#fff0a0>AÇIK</color> (öndekiler donar)" : "kapalı") + "   <color=#9a948a>[Boşluk] korna ürkütür</color>"
                        : "<color=#ffd27a>[T]</color> Uzun far <color=#9a948a>(şoför koltuğunda)</color>") + extra;
                case 1: return $"<color=#ffd27a>[T]</color> UV lamba %{Mathf.RoundToInt(me.UvCharge * 100)}" + (me.UvOn.Value ? "  <color=#c49bff>AÇIK · izler parlar</color>" : "  <color=#9a948a>anomalilerin izlerini gösterir</color>");
                case 2: return "<color=#ffd27a>[T]/[Sağ tık]</color> Dürbün" + (me.Zoom.Value ? "  <color=#fff0a0>bakıyorsun</color>" : "  <color=#9a948a>uzağı dondurur</color>") + extra;
                default: return "<color=#ffd27a>[T]</color> Alet çantası <color=#9a948a>(motorda radyatöre su · hızlı tamir/sarma)</color>" + extra;
            }
        }

        // ---------- Bag slots: [1..6] select, [Q] use ----------
        static string BagLine(PlayerController me)
        {
            int bag = me.Bag.Value;
            // Shop.BagTotal is 0 when every slot is empty, and a hint about where to buy is
            // returned instead of slot cells.
            if (Shop.BagTotal(bag) == 0)
                return "<color=#9a948a>Çanta boş · garajda [B] dükkân, seferde otomat [G]</color>";
            var sb = new System.Text.StringBuilder("<color=#9a948a>[Q] kullan</color>  ");
            for (int i = 0; i < 6; i++)
            {
                int n = Shop.BagCount(bag, i);
                // Empty slots are hidden unless selected, so the selected slot always shows, even
                // at x0.
                if (n == 0 && i != me.SelectedItem) continue;
                string cell = $"{i + 1}:{Shop.ItemNames[i]} x{n}";
                sb.Append(i == me.SelectedItem ? $"<color=#ffd27a>[{cell}]</color> "
                    : $"<color={(n > 0 ? "#d8d2c4" : "#6d6860")}>{cell}</color> ");
            }
            return sb.ToString();
        }

        /// <summary>Direction + distance (front/left/right/back + meters).</summary>
        static string DirectionHint(PlayerController me, Vector3 target, string what)
        {
            // Height is flattened so only the horizontal bearing and distance count.
            Vector3 to = target - me.transform.position;
            to.y = 0f;
            float dist = to.magnitude;
            float bearing = Vector3.SignedAngle(me.transform.forward, to, Vector3.up);
            // SignedAngle around up is positive when the target is clockwise, to the right. A
            // target 10 m to the right gives 90 degrees and returns "sağında, 10 m". Within 30
            // degrees counts as ahead, beyond 135 as behind.
            string dir = Mathf.Abs(bearing) < 30f ? "tam önünde"
                : Mathf.Abs(bearing) > 135f ? "arkanda"
                : bearing > 0 ? "sağında" : "solunda";
            return $"{what}: {dir}, {Mathf.RoundToInt(dist)} m";
        }

        // ---------- Help screen (F1) ----------
        void DrawHelp(float w, float h)
        {
            // The help panel is at most 1100x800 with a 60-unit margin on each side on smaller
            // canvases.
            float pw = Mathf.Min(1100f, w - 120f), ph = Mathf.Min(800f, h - 120f);
            float px = (w - pw) / 2f, py = (h - ph) / 2f;
            Fill(new Rect(px - 30, py - 30, pw + 60, ph + 60), new Color(0.02f, 0.02f, 0.025f, 0.9f));
            Fill(new Rect(px - 30, py - 30, 4f, ph + 60), new Color(0.6f, 0.07f, 0.05f, 0.9f));
            var helpBody = UiStyle.C(1015, sNormal, () => new GUIStyle(sNormal) { fontSize = 17 });
            GUI.Label(new Rect(px, py + 10, pw, ph - 40), MenuUI.HowToText, helpBody);
            GUI.Label(new Rect(px, py + ph - 30, pw, 30), "[F1] kapat", sSmall);
        }

        static string DativeSuffix(int n)
        {
            // Picks the suffix from the last digit. Night 2 gives "'YE" (button "GECE 2'YE GEÇ"),
            // night 10 gives "'A" and night 3 falls through to "'E".
            switch (n % 10) { case 2: case 6: case 7: return "'YE"; case 9: case 0: return "'A"; }
            return "'E";
        }

        // ---------- Round report + ending + (host) continue / new run ----------
        void DrawSummary(float w, float h, BusState bus, bool isHost)
        {
            // With no ending, the cache is cleared so a later ending in the same summary is
            // recorded.
            if (bus.Ending.Value <= 0) seenEndingShown = -1;
            Fill(new Rect(0, 0, w, h), new Color(0f, 0f, 0f, 0.6f));
            float pw = Mathf.Min(1300f, w - 60f), ph = Mathf.Min(720f, h - 60f);
            float px = (w - pw) / 2f, py = (h - ph) / 2f;
            int ending = bus.Ending.Value;
            Fill(new Rect(px, py, pw, ph), new Color(0.02f, 0.02f, 0.025f, 0.94f));
            // Endings.Good selects a gold top rule and title colour; other endings keep the red.
            Fill(new Rect(px, py, pw, 4f), Endings.Good(ending) ? new Color(0.75f, 0.6f, 0.25f, 0.9f) : new Color(0.6f, 0.07f, 0.05f, 0.9f));
            var title = UiStyle.C(1016, sTitle, () => new GUIStyle(sTitle));
            title.normal.textColor = Endings.Good(ending) ? new Color(0.9f, 0.78f, 0.45f) : sTitle.normal.textColor;
            GUI.Label(new Rect(px, py + 20, pw, 70), Endings.Title(ending), title);

            // Endings: the first arrival at an ending is marked as new.
            if (ending > 0)
            {
                // MarkSeen runs once per ending id. Its result (whether the ending was new) is
                // cached in seenEndingNew so later frames do not ask again.
                if (seenEndingShown != ending) { seenEndingNew = Endings.MarkSeen(ending); seenEndingShown = ending; }
                string seen = (seenEndingNew ? "<color=#ffd27a>YENİ SON!</color>   " : "")
                    + $"<color=#9a948a>Son {Endings.SeenCount}/13</color>";
                GUI.Label(new Rect(px + pw - 330f, py + 14f, 310f, 26f), seen,
                    UiStyle.C(1017, sSmall, () => new GUIStyle(sSmall) { alignment = TextAnchor.MiddleRight, richText = true }));
            }

            // Coins are awarded once per round (keyed by the round seed).
            if (coinsShownSeed != bus.Seed.Value)
            {
                // AwardRound runs once per round seed. Without this guard every OnGUI call would
                // grant coins again.
                coinsEarned = Shop.AwardRound(bus, ending);
                coinsShownSeed = bus.Seed.Value;
            }
            GUI.Label(new Rect(px + 20, py + 14, 420, 26), $"<color=#ffd27a>+{coinsEarned} coin</color>  <color=#9a948a>(toplam {Shop.Coins})</color>",
                UiStyle.C(1018, sSmall, () => new GUIStyle(sSmall) { richText = true }));

            GUI.Label(new Rect(px + 50, py + 92, pw - 100, 30), bus.EndReason.Value.ToString(), sCenter);

            var statStyle = UiStyle.C(1019, sNormal, () => new GUIStyle(sNormal) { wordWrap = true, alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Italic });
            GUI.Label(new Rect(px + 60, py + 126, pw - 120, 80), Endings.Text(ending), statStyle);

            // Left: round stats
            float lx = px + 50;
            float leftW = pw * 0.45f - 60f;
            int money = bus.Money.Value;
            float my = py + 215f;
            string q = money >= BusState.Quota ? "<color=#7fd18b>hedef tamam</color>" : $"<color=#ff7a66>hedef {BusState.Quota}₺</color>";
            GUI.Label(new Rect(lx, my, leftW, 40), $"Kasa: <b>{money}₺</b>  ·  {q}", sBig);
            my += 46;
            GUI.Label(new Rect(lx, my, leftW, 30), $"Toplanan bilet: {bus.FaresCollected.Value}", sNormal); my += 32;
            GUI.Label(new Rect(lx, my, leftW, 30), $"Durdurulan anomali: {bus.MimicsCaught.Value}   ·   Son durağa ulaşan: {bus.MimicsEscaped.Value}", sNormal); my += 32;
            GUI.Label(new Rect(lx, my, leftW, 30), $"İndirilen masum yolcu: {bus.InnocentsThrown.Value}   ·   Ölüm: {bus.Deaths.Value}", sNormal); my += 40;
            // Comment by final cash: 200 or more, 100 or more, 0 or more, or negative.
            string pay = money >= 200 ? "Efsane ekip! Hat sizden sorulur."
                : money >= 100 ? "Fena değil, müdür memnun."
                : money >= 0 ? "Kıl payı... maaşlar gecikebilir."
                : "Kovuldunuz. Otobüsün anahtarlarını bırakın.";
            GUI.Label(new Rect(lx, my, leftW, 30), $"<i>{pay}</i>", sNormal);

            // Campaign: a good ending completes the night and opens the next one.
            int night = bus.Night.Value;
            // Only a good ending in a campaign night (night above 0) completes the night.
            bool nightDone = night > 0 && Endings.Good(ending);
            if (nightDone)
            {
                // Campaign.Complete runs only when the night differs from the last one recorded;
                // its result drives the "YENİ" tag.
                if (pageShownFor != night) { pageNew = Campaign.Complete(night); pageShownFor = night; }
                my += 40f;
                // After night 5 no next night is announced, and the host gets the replay button
                // instead of the next-night one.
                string next = night < 5 ? Campaign.Name(night + 1) + " açıldı." : "Hikâye tamamlandı.";
                GUI.Label(new Rect(lx, my, leftW, 30),
                    "<color=#d8c48a>" + Campaign.Name(night) + " tamamlandı.</color>  " + next + (pageNew ? "   <color=#ffd27a>YENİ</color>" : ""),
                    UiStyle.C(1020, sSmall, () => new GUIStyle(sSmall) { richText = true, wordWrap = true }));
            }
            else if (night > 0 && ending > 0)
            {
                my += 40f;
                GUI.Label(new Rect(lx, my, leftW, 60),
                    "<color=#ff7a66>" + Campaign.Name(night) + " tamamlanamadı.</color> Kotayla depoya varın, sonraki gece açılsın.",
                    UiStyle.C(1021, sSmall, () => new GUIStyle(sSmall) { richText = true, wordWrap = true }));
            }

            // Divider between the two columns
            Fill(new Rect(px + pw * 0.45f, py + 215f, 2f, ph - 320f), new Color(0.5f, 0.05f, 0.04f, 0.4f));

            // Right: score sheet (rows x stats)
            DrawReport(new Rect(px + pw * 0.45f + 30f, py + 210f, pw * 0.55f - 70f, ph - 320f), bus);

            float by = py + ph - 84f;
            if (isHost)
            {
                var boot = GameBootstrap.Instance;
                // The next-night button needs a completed night below 5 and a GameBootstrap
                // instance; in every other case the host gets the replay or new-run button.
                if (nightDone && night < 5 && boot != null)
                {
                    if (GUI.Button(new Rect(px + 50, by, 300, 56), $"GECE {night + 1}{DativeSuffix(night + 1)} GEÇ", sButton))
                    {
                        boot.NightChoice = night + 1;
                        // The chosen night is saved in PlayerPrefs under "sd_night_choice" before
                        // the round restarts, and the shop is closed first.
                        PlayerPrefs.SetInt("sd_night_choice", boot.NightChoice);
                        SetShop(false);
                        bus.ServerStartRound();
                    }
                }
                else if (GUI.Button(new Rect(px + 50, by, 300, 56), night > 0 ? "GECEYİ TEKRARLA" : "YENİ SEFER (Enter)", sButton))
                {
                    SetShop(false);
                    bus.ServerStartRound();
                }
            }
            else
                GUI.Label(new Rect(px + 50, by + 10, 340, 40), "Host yeni seferi başlatabilir.", sSmall);

            // Any player can open the shop from the summary; opening it hides the summary because
            // DrawGame skips DrawSummary while the shop is open.
            if (GUI.Button(new Rect(px + pw / 2f - 150, by, 300, 56), "DEPO DÜKKÂNI [B]", sButton))
                SetShop(!ShopOpen);
            // Calls GameBootstrap.Instance without a null check, unlike the host branch above.
            if (GUI.Button(new Rect(px + pw - 270, by, 220, 56), "ANA MENÜ", sButton))
                GameBootstrap.Instance.Leave();
        }

        // ---------- Shop: coins earned in rounds are spent in the garage ----------

        /// <summary>Opens or closes the shop.</summary>
        void SetShop(bool open)
        {
            // Repeated calls with the same state do nothing, so the sound and the close frame are
            // recorded only on a real change.
            if (ShopOpen == open) return;
            ShopOpen = open;
            // Records the closing frame in ShopClosedFrame so other code reading the [B]/[G] key
            // can ignore that frame.
            if (!open) ShopClosedFrame = Time.frameCount;
            if (SoundFx.Instance != null) SoundFx.Instance.PlayUINamed(open ? "pickup" : "click", 0.4f);
        }

        // ---------- Vending machine: numbers 1-7 buy with the bus cash ----------
        void VendingTick(Keyboard kb, BusState bus)
        {
            if (!VendingOpen) return;
            var me = PlayerController.Local;
            // The panel closes if the player is missing or dead, is more than 3.2 units from
            // BusBuilder.VendingPos, the bus is gone, or 25 s pass without a purchase.
            if (me == null || me.IsDead || Vector3.Distance(me.transform.position, BusBuilder.VendingPos) > 3.2f
                || bus == null || !bus.IsSpawned || Time.time - vendingOpenedAt > 25f)
            {
                VendingOpen = false;
                return;
            }
            // [G] closes the panel, but not on the frame it was opened with [G].
            if (Time.frameCount != vendingOpenedFrame && kb.gKey.wasPressedThisFrame) { VendingOpen = false; vendingClosedFrame = Time.frameCount; return; }
            // Keys 1-7 map to indexes 0-6; indexes 0-5 are bag items and index 6 is the seventh
            // item.
            Key[] digits = { Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5, Key.Digit6, Key.Digit7 };
            for (int i = 0; i < digits.Length; i++)
            {
                if (kb[digits[i]].wasPressedThisFrame)
                {
                    // Slots 0-5 send 10 + i to BuyRpc, so key 3 sends 12; key 7 sends 0. The
                    // server-side BusState handles the purchase itself.
                    if (i < 6) bus.BuyRpc(10 + i);
                    else bus.BuyRpc(0); // Item 7: first aid kit
                    // Any purchase restarts the 25 s idle timeout checked above.
                    vendingOpenedAt = Time.time;
                }
            }
        }

        void DrawVending(float w, float h)
        {
            var bus = BusState.Instance;
            var me = PlayerController.Local;
            // Drawn only while the panel is open and both the bus and local player exist.
            if (!VendingOpen || bus == null || me == null) return;
            float pw = 520f, ph = 352f;
            float px = w - pw - 40f, py = h * 0.24f;
            Fill(new Rect(px - 6, py - 6, pw + 12, ph + 12), new Color(0f, 0f, 0f, 0.6f));
            Fill(new Rect(px, py, pw, ph), new Color(0.08f, 0.1f, 0.08f, 0.96f));
            Fill(new Rect(px, py, pw, 44), new Color(0.32f, 0.05f, 0.04f, 1f));
            GUI.Label(new Rect(px + 16, py + 6, pw - 32, 34), $"OTOMAT   <size=18><color=#d8d2c4>kasa: {bus.Money.Value}₺</color></size>",
                UiStyle.C(1022, sBig, () => new GUIStyle(sBig) { fontSize = 24, richText = true }));
            var row = UiStyle.C(1023, sNormal,
                () => new GUIStyle(sNormal) { fontSize = 19, wordWrap = false, richText = true });
            float y = py + 56;
            int bag = me.Bag.Value;
            for (int i = 0; i < 6; i++)
            {
                int n = Shop.BagCount(bag, i);
                // A slot holding 3 or more counts as full, matching the 3 cap in the shop tab.
                bool full = n >= 3;
                // The row is greyed when the bus cash is below the item's cash price or the slot
                // is full.
                string col = bus.Money.Value >= Shop.ItemCash[i] && !full ? "#e8e2d4" : "#7d786e";
                GUI.Label(new Rect(px + 18, y, pw - 36, 32), $"<color=#ffd27a>[{i + 1}]</color> <color={col}>{Shop.ItemNames[i]}  —  {Shop.ItemCash[i]}₺</color>   <size=15><color=#9a948a>çantada {n}/3</color></size>", row);
                y += 34;
            }
            // Item 7: first aid kit.
            bool wounded = me.IsWounded;
            // Row 7 is highlighted only while the player is wounded; its price label is fixed
            // text, not taken from Shop.
            GUI.Label(new Rect(px + 18, y, pw - 36, 32), $"<color=#ffd27a>[7]</color> <color={(wounded ? "#e8e2d4" : "#7d786e")}>İlk yardım kiti  —  20₺</color>   <size=15><color=#9a948a>{(wounded ? "hemen sarar" : "yaralı değilsin")}</color></size>", row);
            y += 40;
            GUI.Label(new Rect(px + 18, y, pw - 36, 28), "<color=#9a948a>Para kasadan çıkar (kota!).  [G] kapat</color>",
                UiStyle.C(1024, sSmall, () => new GUIStyle(sSmall) { richText = true }));
        }

        // ---------- Note: a found message ----------
        void DrawNote(float w, float h)
        {
            float age = Time.time - noteTime;
            // Visible for 18 s; an empty note text hides the note.
            if (age < 0f || age > 18f || string.IsNullOrEmpty(noteText)) return;
            // Fades in over 0.4 s and out over the last 1.2 s; at age 17.4 the alpha is 0.5.
            float a = Mathf.Clamp01(age / 0.4f) * Mathf.Clamp01((18f - age) / 1.2f);
            float pw = 620f, ph = 300f;
            float px = 40f, py = h * 0.26f;
            Fill(new Rect(px - 6, py - 6, pw + 12, ph + 12), new Color(0f, 0f, 0f, 0.55f * a));
            Fill(new Rect(px, py, pw, ph), new Color(0.82f, 0.76f, 0.58f, 0.97f * a));
            Fill(new Rect(px, py, 6, ph), new Color(0.45f, 0.08f, 0.05f, a));
            var head = UiStyle.C(1025, sSmall, () => new GUIStyle(sSmall) { fontSize = 17, richText = true, wordWrap = true });
            head.normal.textColor = new Color(0.35f, 0.08f, 0.05f, a);
            GUI.Label(new Rect(px + 24, py + 12, pw - 48, 48),
                "<b>" + noteTitle + "</b>" + (noteNew ? "   <color=#8a1a0a>YENİ · defterine eklendi</color>" : ""), head);
            var body = UiStyle.C(1026, sNormal,
                () => new GUIStyle(sNormal) { fontSize = 22, wordWrap = true, fontStyle = FontStyle.Italic });
            body.normal.textColor = new Color(0.12f, 0.1f, 0.08f, a);
            GUI.Label(new Rect(px + 24, py + 62, pw - 48, ph - 74), noteText, body);
        }

        // ---------- Binoculars look: two round eyepieces, the rest masked black ----------
        void DrawBinocular(float w, float h)
        {
            // The mask texture is built once and kept in a static field.
            if (binoTex == null)
            {
                binoTex = new Texture2D(256, 128, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                var pixels = new Color32[256 * 128];
                for (int y = 0; y < 128; y++)
                {
                    for (int x = 0; x < 256; x++)
                    {
                        // u spans 0-2 across the width and v spans 0-1 down the height, so on the
                        // 256x128 texture both axes cover 128 pixels per unit and the eyepieces
                        // come out as circles in texture space.
                        float u = x / 256f * 2f, v = y / 128f;
                        float left = Vector2.Distance(new Vector2(u, v), new Vector2(0.72f, 0.5f));
                        float right = Vector2.Distance(new Vector2(u, v), new Vector2(1.28f, 0.5f));
                        // Alpha is 0 inside radius 0.36 of either eyepiece centre, rises smoothly
                        // to 1 at 0.44, and is fully black beyond.
                        float alpha = Mathf.SmoothStep(0.36f, 0.44f, Mathf.Min(left, right));
                        pixels[y * 256 + x] = new Color(0f, 0f, 0f, alpha);
                    }
                }
                binoTex.SetPixels32(pixels);
                binoTex.Apply();
            }
            // Stretched over the whole screen with alpha blending, so only the two eyepiece areas
            // stay clear.
            GUI.DrawTexture(new Rect(0, 0, w, h), binoTex, ScaleMode.StretchToFill, true);
            GUI.Label(new Rect(0, h - 96f, w, 30), "<color=#c8c2b4>DÜRBÜN</color>   <size=15><color=#8a857a>bakınca donanları uzaktan da dondurursun</color></size>",
                UiStyle.C(1027, sSmall, () => new GUIStyle(sSmall) { alignment = TextAnchor.MiddleCenter, richText = true }));
        }

        // ---------- Shop: tabs for items / bus / suits ----------
        GUIStyle sTabActiveCache;
        /// <summary>
        /// Builds the highlighted tab style on first use from sButton with a dark red background
        /// and white text, then reuses it.
        /// </summary>
        GUIStyle ShopTabActive()
        {
            if (sTabActiveCache == null)
            {
                sTabActiveCache = new GUIStyle(sButton);
                sTabActiveCache.normal.background = Solid(new Color(0.42f, 0.05f, 0.04f, 0.95f));
                sTabActiveCache.normal.textColor = Color.white;
            }
            return sTabActiveCache;
        }

        /// <summary>
        /// The shop overlay has three tabs. Every buy button is disabled while a purchase lock,
        /// missing coins or a full slot applies, and GUI.enabled is reset to true after each
        /// button.
        /// </summary>
        void DrawShop(float w, float h)
        {
            var me = PlayerController.Local;
            var bus = BusState.Instance;
            if (me == null || bus == null) return;
            float pw = Mathf.Min(1180f, w - 80f), ph = Mathf.Min(760f, h - 80f);
            float px = (w - pw) / 2f, py = (h - ph) / 2f;
            Fill(new Rect(0, 0, w, h), new Color(0f, 0f, 0f, 0.55f));
            Fill(new Rect(px, py, pw, ph), new Color(0.03f, 0.03f, 0.035f, 0.97f));
            Fill(new Rect(px, py, pw, 4f), new Color(0.6f, 0.07f, 0.05f, 0.9f));

            // Top bar
            GUI.Label(new Rect(px + 30, py + 18, 600, 50), "DEPO DÜKKÂNI",
                UiStyle.C(1028, sBig, () => new GUIStyle(sBig) { fontSize = 34 }));
            GUI.Label(new Rect(px + pw - 360, py + 24, 330, 40), $"<color=#ffd27a><b>{Shop.Coins}</b> coin</color>",
                UiStyle.C(1029, sBig,
                    () => new GUIStyle(sBig) { alignment = TextAnchor.MiddleRight, richText = true }));

            // Tabs
            string[] tabs = { "EŞYALAR", "OTOBÜS", "KOZMETİK" };
            for (int t = 0; t < tabs.Length; t++)
                if (GUI.Button(new Rect(px + 30 + t * 200, py + 80, 190, 44), tabs[t],
                    t == shopTab ? ShopTabActive() : sButton))
                { shopTab = t; if (SoundFx.Instance != null) SoundFx.Instance.PlayUINamed("click", 0.3f); }

            float y = py + 145, rowH = 74f;
            float rowX = px + 30, rowW = pw - 60;
            var name = UiStyle.C(1030, sNormal,
                () => new GUIStyle(sNormal) { fontSize = 22, wordWrap = false, richText = true });
            var desc = UiStyle.C(1031, sSmall, () => new GUIStyle(sSmall) { fontSize = 16, wordWrap = true, richText = true });
            // Uses unscaled time so the 0.4 s lock still runs out if time scale changes.
            bool canBuy = Time.unscaledTime > buyLock;

            switch (shopTab)
            {
                case 0: // items for the bag, paid in coins
                    int bag = me.Bag.Value;
                    for (int i = 0; i < 6; i++)
                    {
                        int n = Shop.BagCount(bag, i);
                        Fill(new Rect(rowX, y, rowW, rowH - 8), new Color(0.08f, 0.08f, 0.09f, 0.8f));
                        GUI.Label(new Rect(rowX + 16, y + 4, 420, 32), $"<b>{Shop.ItemNames[i]}</b>   <size=16><color=#9a948a>çantada {n}/3</color></size>", name);
                        GUI.Label(new Rect(rowX + 16, y + 34, rowW - 300, 36), Shop.ItemDesc[i], desc);
                        // Buying needs fewer than 3 of the item, enough coins, and an expired
                        // purchase lock.
                        GUI.enabled = n < 3 && Shop.Coins >= Shop.ItemCoin[i] && canBuy;
                        if (GUI.Button(new Rect(rowX + rowW - 250, y + 12, 230, 44), $"AL · {Shop.ItemCoin[i]} coin", sButton))
                        {
                            // Coins are taken locally before AddItemRpc asks the network side to
                            // add the item to the bag.
                            Shop.Coins -= Shop.ItemCoin[i];
                            me.AddItemRpc(i);
                            buyLock = Time.unscaledTime + 0.4f;
                            if (SoundFx.Instance != null) SoundFx.Instance.PlayUI(SoundFx.Instance.coin, 0.5f);
                        }
                        GUI.enabled = true;
                        y += rowH;
                    }
                    GUI.Label(new Rect(px + 30, py + ph - 60, pw - 60, 30), "Eşyalar çantana girer; seferde [1-6] ile seç, [Q] ile kullan. Seferde otomattan kasadan da alınabilir.", desc);
                    break;

                case 1: // bus upgrades
                    bool hostsRoom = NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
                    for (int i = 0; i < 6; i++)
                    {
                        var up = (Upgrade)i;
                        bool owned = Shop.HasUpgrade(up);
                        Fill(new Rect(rowX, y, rowW, rowH - 8), new Color(0.08f, 0.08f, 0.09f, 0.8f));
                        string tag = owned ? (bus.HasUpgrade(up) ? "  <color=#7fd18b>takılı</color>" : "  <color=#9a948a>sende var</color>") : "";
                        GUI.Label(new Rect(rowX + 16, y + 4, 520, 32), "<b>" + Shop.UpgradeNames[i] + "</b>" + tag, name);
                        GUI.Label(new Rect(rowX + 16, y + 34, rowW - 300, 36), Shop.UpgradeDesc[i], desc);
                        if (!owned)
                        {
                            // Only unowned upgrades show a buy button; BuyUpgrade must return true
                            // before the lock, sound and bus sync run.
                            GUI.enabled = Shop.Coins >= Shop.UpgradePrice[i] && canBuy;
                            if (GUI.Button(new Rect(rowX + rowW - 250, y + 12, 230, 44), $"AL · {Shop.UpgradePrice[i]} coin", sButton)
                                && Shop.BuyUpgrade(up))
                            {
                                buyLock = Time.unscaledTime + 0.4f;
                                if (SoundFx.Instance != null) SoundFx.Instance.PlayUI(SoundFx.Instance.coin, 0.5f);
                                // Only the host writes its active upgrade mask to the networked
                                // bus. A client's upgrades are kept in Shop but leave the current
                                // bus unchanged.
                                if (hostsRoom && bus.IsSpawned) bus.Upgrades.Value = Shop.ActiveUpgradeMask;
                            }
                            GUI.enabled = true;
                        }
                        else if (up == Upgrade.Nazar)
                        {
                            // The Nazar upgrade can be toggled after purchase. The host pushes the
                            // new mask to the bus right away.
                            if (GUI.Button(new Rect(rowX + rowW - 250, y + 12, 230, 44), Shop.NazarEquipped ? "ÇIKAR" : "TAK", sButton))
                            {
                                Shop.NazarEquipped = !Shop.NazarEquipped;
                                if (hostsRoom && bus.IsSpawned) bus.Upgrades.Value = Shop.ActiveUpgradeMask;
                            }
                        }
                        y += rowH;
                    }
                    GUI.Label(new Rect(px + 30, py + ph - 60, pw - 60, 30), hostsRoom ? "Odayı sen kurdun: yükseltmelerin bu otobüste geçerli." : "Otobüs yükseltmeleri ODAYI KURANIN otobüsünde geçerlidir. Aldıkların sen oda kurunca çalışır.", desc);
                    break;

                case 2: // suits
                    for (int i = 0; i < Shop.OutfitNames.Length; i++)
                    {
                        bool owned = Shop.OutfitOwned(i);
                        bool wearing = Shop.Outfit == i;
                        Fill(new Rect(rowX, y, rowW, rowH - 8), new Color(0.08f, 0.08f, 0.09f, 0.8f));
                        // Outfit 0 gets a grey swatch instead of its OutfitColors entry.
                        Fill(new Rect(rowX + 16, y + 14, 40, 40), i == 0 ? new Color(0.5f, 0.5f, 0.5f) : Shop.OutfitColors[i]);
                        GUI.Label(new Rect(rowX + 72, y + 18, 520, 32), "<b>Üniforma: " + Shop.OutfitNames[i] + "</b>" + (wearing ? "  <color=#7fd18b>giyili</color>" : ""), name);
                        if (!owned)
                        {
                            GUI.enabled = Shop.Coins >= Shop.OutfitPrice[i] && canBuy;
                            if (GUI.Button(new Rect(rowX + rowW - 250, y + 12, 230, 44), $"AL · {Shop.OutfitPrice[i]} coin", sButton)
                                && Shop.BuyOutfit(i))
                            {
                                buyLock = Time.unscaledTime + 0.4f;
                                // A successful buy also puts the outfit on, both in Shop and in
                                // the player's networked Outfit value.
                                Shop.Outfit = i; me.Outfit.Value = i;
                                if (SoundFx.Instance != null) SoundFx.Instance.PlayUI(SoundFx.Instance.coin, 0.5f);
                            }
                            GUI.enabled = true;
                        }
                        else if (!wearing)
                        {
                            if (GUI.Button(new Rect(rowX + rowW - 250, y + 12, 230, 44), "GİY", sButton))
                            { Shop.Outfit = i; me.Outfit.Value = i; }
                        }
                        y += rowH;
                    }
                    GUI.Label(new Rect(px + 30, py + ph - 60, pw - 60, 30), "Nazarlık otobüs kozmetiğidir: OTOBÜS sekmesinde.", desc);
                    break;
            }

            // Close
            if (GUI.Button(new Rect(px + pw - 230, py + ph - 66, 200, 50), "KAPAT [B]", sButton))
                SetShop(false);
        }

        // ---------- End-of-round score sheet ----------
        struct ReportRow { public string name; public int role; public int[] v; }

        /// <summary>
        /// Parses the report string: rows separated by ';', fields by '|'. Field 0 is the name,
        /// field 1 the role, and fields 2-11 are ten stats.
        /// </summary>
        static List<ReportRow> ParseReport(string r)
        {
            var list = new List<ReportRow>();
            if (string.IsNullOrEmpty(r)) return list;
            foreach (var part in r.Split(';'))
            {
                var f = part.Split('|');
                // Rows with fewer than 12 fields are skipped entirely.
                if (f.Length < 12) continue;
                var row = new ReportRow { name = f[0], v = new int[10] };
                // A field that fails to parse becomes 0, because TryParse writes 0 on failure.
                int.TryParse(f[1], out row.role);
                for (int i = 0; i < 10; i++) int.TryParse(f[2 + i], out row.v[i]);
                list.Add(row);
            }
            return list;
        }

        void DrawReport(Rect area, BusState bus)
        {
            var rows = ParseReport(bus.Report.Value.ToString());
            GUI.Label(new Rect(area.x, area.y, area.width, 34), "SEFER KARNESİ",
                UiStyle.C(1032, sBig, () => new GUIStyle(sBig) { fontSize = 24 }));
            float y = area.y + 42;

            var colStyle = UiStyle.C(1033, sSmall,
                () => new GUIStyle(sSmall) { fontSize = 15, alignment = TextAnchor.MiddleCenter, richText = true });
            var cell = UiStyle.C(1034, sNormal,
                () => new GUIStyle(sNormal) { fontSize = 18, alignment = TextAnchor.MiddleCenter, wordWrap = false, richText = true });
            var rtitle = UiStyle.C(1035, sNormal,
                () => new GUIStyle(sNormal) { fontSize = 18, wordWrap = false, richText = true, clipping = TextClipping.Clip });

            string[] cols = { "bilet", "doğru", "yanlış", "ölüm", "sarma", "tamir", "kovma", "sürüş" };
            // Only stats 0-7 are shown as columns; stats 8 and 9 are parsed but not displayed
            // here.
            int[] idx = { 0, 1, 2, 3, 4, 5, 6, 7 };
            // The name column is 150 units wide and the rest is split evenly among the eight stat
            // columns.
            float nameW = 150f, colW = (area.width - nameW) / cols.Length;
            for (int i = 0; i < cols.Length; i++)
                GUI.Label(new Rect(area.x + nameW + i * colW, y, colW, 24), "<color=#9a948a>" + cols[i] + "</color>", colStyle);
            y += 26;
            Fill(new Rect(area.x, y, area.width, 2), new Color(0.5f, 0.05f, 0.04f, 0.6f));
            y += 6;

            if (rows.Count == 0)
            {
                GUI.Label(new Rect(area.x, y, area.width, 30), "<color=#9a948a>(karne yok)</color>", rtitle);
                return;
            }

            foreach (var rb in rows)
            {
                GUI.Label(new Rect(area.x, y, nameW, 28),
                    rb.name + " <size=13><color=#9a948a>" + PlayerController.RoleNames[Mathf.Clamp(rb.role, 0, 3)] + "</color></size>", rtitle);
                for (int i = 0; i < idx.Length; i++)
                {
                    int val = rb.v[idx[i]];
                    // Stat 7 is shown as minutes:seconds, so 135 becomes "2:15"; the others are
                    // plain numbers.
                    string text = idx[i] == 7 ? $"{val / 60}:{(val % 60):00}" : val.ToString();
                    // Stats 2 and 3 are red when above zero; other non-zero values are light and
                    // zeros are dimmed.
                    string col = idx[i] == 2 && val > 0 ? "#ff7a66" : idx[i] == 3 && val > 0 ? "#ff7a66"
                               : val > 0 ? "#e8e2d4" : "#6d6860";
                    GUI.Label(new Rect(area.x + nameW + i * colW, y, colW, 28), $"<color={col}>{text}</color>", cell);
                }
                y += 30;
            }

            // Titles for the best player in each stat.
            y += 8;
            var titles = new List<string>();
            // Each title needs at least the given minimum in its stat. Stat 7 needs 60, one minute
            // in the m:ss column above.
            AddTitle(titles, rows, 1, 2, "Keskin Göz");
            AddTitle(titles, rows, 4, 1, "Can Simidi");
            AddTitle(titles, rows, 5, 2, "Usta Eller");
            AddTitle(titles, rows, 6, 1, "Fener Ustası");
            AddTitle(titles, rows, 7, 60, "Direksiyon Kurdu");
            AddTitle(titles, rows, 2, 2, "Kör Biletçi");
            AddTitle(titles, rows, 3, 2, "Hep Ölen");
            if (titles.Count > 0)
                GUI.Label(new Rect(area.x, y, area.width, 90), string.Join("   ·   ", titles),
                    UiStyle.C(1036, sSmall, () => new GUIStyle(sSmall) { fontSize = 17, wordWrap = true, richText = true }));
        }

        /// <summary>
        /// Finds the row with the highest value in one stat that is at least min, and adds that
        /// row's name with the title.
        /// </summary>
        static void AddTitle(List<string> titles, List<ReportRow> rows, int stat, int min, string title)
        {
            int best = -1;
            // Starting at min - 1 with a strict greater-than means values below min never win.
            // With min 2, a best value of 1 adds no title.
            int bestValue = min - 1;
            for (int i = 0; i < rows.Count; i++)
            {
                // Ties keep the earlier row, because a later equal value does not replace the
                // current best.
                if (rows[i].v[stat] > bestValue) { bestValue = rows[i].v[stat]; best = i; }
            }
            if (best >= 0) titles.Add("<color=#ffd27a>" + title + ":</color> " + rows[best].name);
        }

        // ---------- Intro: typed story lines right after the round starts ----------
        void DrawIntro(float w, float h)
        {
            float t = Time.time - introTime;
            // Drawn only during the first IntroLen seconds after introTime; the -100 default keeps
            // it hidden until a round starts.
            if (t < 0f || t > IntroLen) return;
            // The text fades out over the last 1.4 s.
            float fade = Mathf.Clamp01((IntroLen - t) / 1.4f);
            // Letterbox bars grow to 12% of the height over the first 0.8 s and shrink over the
            // last 0.8 s.
            float bar = h * 0.12f * Mathf.Clamp01(t / 0.8f) * Mathf.Clamp01((IntroLen - t) / 0.8f);
            Fill(new Rect(0, 0, w, bar), Color.black);
            Fill(new Rect(0, h - bar, w, bar), Color.black);
            // The black overlay starts at 95% and fades linearly to clear at 2.5 s.
            Fill(new Rect(0, 0, w, h), new Color(0f, 0f, 0f, Mathf.Clamp01(1f - t / 2.5f) * 0.95f));
            float y = h * 0.3f;
            var bus = BusState.Instance;
            int night = bus != null && bus.IsSpawned ? bus.Night.Value : 0;
            // Campaign nights take their intro lines from Campaign.Intro; night 0 uses IntroLines.
            string[] lines = night > 0 ? Campaign.Intro(night) : IntroLines;
            for (int i = 0; i < lines.Length; i++)
            {
                // Line i starts 0.6 + 2.4·i seconds in, so four lines start at 0.6, 3.0, 5.4 and
                // 7.8 s; the loop stops at the first line not yet started.
                float start = 0.6f + i * 2.4f;
                if (t < start) break;
                string line = lines[i];
                // Typed at 34 characters per second. One second after its start a line shows 34
                // characters, clamped to its length.
                int n = Mathf.Clamp(Mathf.FloorToInt((t - start) * 34f), 0, line.Length);
                bool first = i == 0;
                // The first line uses the large intro style at size 40 and the rest the centred
                // style at 24; separate numbers keep the two styles apart.
                var style = UiStyle.C(first ? 1037 : 1137, first ? sIntro : sCenter,
                    () => new GUIStyle(first ? sIntro : sCenter) { fontSize = first ? 40 : 24 });
                style.normal.textColor = new Color(Bone.r, Bone.g, Bone.b, fade * (first ? 1f : 0.85f));
                GUI.Label(new Rect(0, y, w, first ? 60 : 36), line.Substring(0, n), style);
                y += first ? 74 : 40;
            }
            // The closing title appears after 10.2 s and fades in over 0.6 s, on the same second
            // as the stinger in Update.
            if (t > 10.2f)
            {
                var big = UiStyle.C(1038, sIntro, () => new GUIStyle(sIntro) { fontSize = 50 });
                big.normal.textColor = new Color(0.85f, 0.15f, 0.1f, fade * Mathf.Clamp01((t - 10.2f) / 0.6f));
                GUI.Label(new Rect(0, h * 0.62f, w, 80), night > 0 ? $"HAT 13  ·  GECE {night}" : "HAT 13  ·  SON SEFER", big);
            }
        }

        // ---------- Dead / wounded state ----------
        void DrawCondition(float w, float h)
        {
            var me = PlayerController.Local;
            if (me == null) return;
            // The dead overlay replaces the wounded hint; the early return means only one of the
            // two is drawn.
            if (me.IsDead)
            {
                Fill(new Rect(0, 0, w, h), new Color(0f, 0f, 0f, 0.3f));
                GUI.Label(new Rect(0, h * 0.12f, w, 70), "ÖLDÜN", sTitle);
                string watching = string.IsNullOrEmpty(me.SpectateName) ? "Kimse kalmadı..."
                    : "İzliyorsun: <b>" + me.SpectateName + "</b>   <color=#9a948a>[Sol tık] sıradaki</color>";
                GUI.Label(new Rect(0, h * 0.12f + 70f, w, 36), watching, sCenter);
                GUI.Label(new Rect(0, h * 0.12f + 106f, w, 32), "Otobüs bir durakta kapıyı açınca yeniden bineceksin.",
                    UiStyle.C(1039, sSmall, () => new GUIStyle(sSmall) { alignment = TextAnchor.MiddleCenter }));
                // The ghost actions are shown once the cooldown is at or below 0.05 s; before that
                // the seconds left are shown, rounded up.
                float cooldown = me.GhostCooldown;
                string ghost = cooldown > 0.05f ? $"<color=#6d6860>hayalet dinleniyor... {Mathf.CeilToInt(cooldown)}</color>"
                    : "<color=#c8d8ff>HAYALETSİN:</color>  <color=#ffd27a>[E]</color> izlediğinin yanındaki cama vur    <color=#ffd27a>[F]</color> ışıkları titret";
                GUI.Label(new Rect(0, h * 0.12f + 140f, w, 32), ghost,
                    UiStyle.C(1040, sSmall, () => new GUIStyle(sSmall) { alignment = TextAnchor.MiddleCenter, richText = true }));
                return;
            }
            if (me.IsWounded)
                GUI.Label(new Rect(0, h - 190f, w, 30), "<color=#ff6a50>YARALISIN</color> — bir arkadaşın seni sarabilir (sana bakıp E basılı tutar). Bir darbe daha ölümcül.",
                    UiStyle.C(1041, sSmall, () => new GUIStyle(sSmall) { alignment = TextAnchor.MiddleCenter }));
        }

        // ---------- Chapter title, typed out ----------
        void DrawChapter(float w, float h)
        {
            float age = Time.time - chapterTime;
            // The title shows for five seconds; an empty title shows nothing.
            if (age < 0f || age > 5f || string.IsNullOrEmpty(chapterTitle)) return;
            float a = Mathf.Clamp01(age / 0.4f) * Mathf.Clamp01((5f - age) / 1f);
            // Typed at 12 characters per second, so a 24-character title is complete after two
            // seconds.
            int n = Mathf.Clamp(Mathf.FloorToInt(age * 12f), 0, chapterTitle.Length);
            var style = UiStyle.C(1042, sIntro, () => new GUIStyle(sIntro) { fontSize = 54 });
            style.normal.textColor = new Color(0.82f, 0.12f, 0.08f, a);
            Fill(new Rect(0, h * 0.36f, w, 110), new Color(0f, 0f, 0f, 0.45f * a));
            GUI.Label(new Rect(0, h * 0.36f, w, 110), chapterTitle.Substring(0, n), style);
        }

        // ---------- Toasts and radio subtitles ----------
        void DrawToasts(float w, float h)
        {
            // Corner toasts stack upward from h - 210 and subtitles from h - 290, each new one
            // below the older ones.
            float y = h - 210f, subY = h - 290f;
            // Iterating from the end draws the newest first and makes RemoveAt safe inside the
            // loop.
            for (int i = toasts.Count - 1; i >= 0; i--)
            {
                var t = toasts[i];
                float age = Time.time - t.time;
                // Expired entries are removed while drawing, which keeps the list short between
                // Toast calls.
                if (age > 7f) { toasts.RemoveAt(i); continue; }
                // Full opacity until age 6, then a one-second fade; at age 6.5 the alpha is 0.5.
                float a = Mathf.Clamp01(7f - age);
                if (t.subtitle)
                {
                    var sub = UiStyle.C(1043, sSub, () => new GUIStyle(sSub));
                    sub.normal.textColor = new Color(0.95f, 0.9f, 0.75f, a);
                    Fill(new Rect(w / 2f - 520f, subY, 1040f, 56f), new Color(0f, 0f, 0f, 0.5f * a));
                    // Substring(6) drops the six-character "Radyo:" prefix that marked the message
                    // as a subtitle in Toast.
                    GUI.Label(new Rect(w / 2f - 510f, subY, 1020f, 56f), t.text.Substring(6).Trim(), sub);
                    subY -= 62f;   // eski altyazı yenisinin üstünde
                }
                else
                {
                    Fill(new Rect(24, y - 4, 640, 36), new Color(0f, 0f, 0f, 0.55f * a));
                    Fill(new Rect(24, y - 4, 3, 36), new Color(0.6f, 0.07f, 0.05f, a));
                    var style = UiStyle.C(1044, sNormal, () => new GUIStyle(sNormal) { wordWrap = false });
                    style.normal.textColor = new Color(Bone.r, Bone.g, Bone.b, a);
                    GUI.Label(new Rect(38, y, 620, 32), t.text, style);
                    y -= 42f;
                }
            }
        }

        /// <summary>
        /// Draws a solid rectangle by tinting the white texture through GUI.color and restores the
        /// previous colour so later draws are not tinted.
        /// </summary>
        void Fill(Rect r, Color c)
        {
            var old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, white);
            GUI.color = old;
        }

        /// <summary>
        /// A dark translucent panel with a 3-unit red strip on its left edge.
        /// </summary>
        void Panel(Rect r)
        {
            Fill(r, new Color(0.01f, 0.01f, 0.015f, 0.62f));
            Fill(new Rect(r.x, r.y, 3f, r.height), new Color(0.6f, 0.07f, 0.05f, 0.85f));
        }

        /// <summary>
        /// Draws a faint track, then a fill whose width is the value clamped to 0-1, so 1.3 draws a
        /// full bar and -0.2 draws none. Label text is drawn only when non-empty.
        /// </summary>
        void Bar(Rect r, string label, float v, Color c)
        {
            Fill(r, new Color(1f, 1f, 1f, 0.08f));
            Fill(new Rect(r.x, r.y, r.width * Mathf.Clamp01(v), r.height), new Color(c.r, c.g, c.b, 0.85f));
            if (!string.IsNullOrEmpty(label))
            {
                var style = UiStyle.C(1045, sSmall, () => new GUIStyle(sSmall) { alignment = TextAnchor.MiddleLeft });
                style.normal.textColor = Color.white;
                GUI.Label(new Rect(r.x + 8, r.y, r.width, r.height), label, style);
            }
        }

        /// <summary>
        /// A 920x80 centred strip with a red top line; the text is centred inside an 880-wide rect.
        /// </summary>
        void Banner(float w, float y, string text)
        {
            Fill(new Rect(w / 2f - 460f, y - 6f, 920f, 80f), new Color(0.01f, 0.01f, 0.015f, 0.65f));
            Fill(new Rect(w / 2f - 460f, y - 6f, 920f, 2f), new Color(0.6f, 0.07f, 0.05f, 0.85f));
            GUI.Label(new Rect(w / 2f - 440f, y, 880f, 68f), text, sCenter);
        }
    }
}
