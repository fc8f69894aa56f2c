/*
 * Runs the whole front end and the in-game pause screen with immediate-mode GUI. Update advances a
 * per-page timer and moves through the page state machine: splash, cover, calibration or title,
 * then the sub-pages. While a network session is listening, Update instead handles Esc for
 * pausing. OnGUI scales everything to a virtual canvas 1080 units tall and hands off to one Draw
 * method per page; these read and write GameSettings and GameBootstrap directly. The page, paused
 * and pageTime fields are shared by Update and OnGUI, and Go resets the timer so timed fades
 * restart. Styles are built lazily inside the first OnGUI call because GUI.skin is only usable
 * there.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace SonDurak
{
    // Cream & red bus-ticket themed menu / pause screen.
    // GUI is drawn at a virtual 1080p scale so everything keeps its look at any resolution.
    public class MenuUI : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so if several instances awake, the last one wins and the static
        /// Paused and Open flags follow it.
        /// </summary>
        public static MenuUI Instance { get; private set; }
        /// <summary>
        /// Can only be true during a session, because the out-of-game branch of Update clears
        /// paused every frame; with no instance it is false.
        /// </summary>
        public static bool Paused => Instance != null && Instance.paused;
        /// <summary>
        /// True whenever the menu covers the screen: either the pause screen is up, or no session
        /// is listening and a front-end page is showing.
        /// </summary>
        public static bool Open => Instance != null && (Instance.paused || !Instance.InGame);
        /// <summary>
        /// True once NetworkManager has started as host, server or client; Update and OnGUI both
        /// use this to choose between pause handling and front-end pages.
        /// </summary>
        bool InGame => Unity.Netcode.NetworkManager.Singleton != null
                       && Unity.Netcode.NetworkManager.Singleton.IsListening;

        /// <summary>
        /// None means no front-end page; during a session it stands for the plain pause menu, and
        /// out of a session Update turns it back into Title.
        /// </summary>
        enum Page { Splash, Cover, Calibration, Title, Play, Settings, HowTo, Credits, Endings, None }
        /// <summary>
        /// settingsBack is where the settings TAMAM button returns to on the front end; only the
        /// title's AYARLAR item sets it.
        /// </summary>
        Page page = Page.None, settingsBack = Page.Title;
        bool paused;
        /// <summary>
        /// Index 0 to 3 into the tab names built in DrawSettings; opening settings from the pause
        /// menu resets it to 0.
        /// </summary>
        int settingsTab;
        /// <summary>
        /// Unscaled seconds since the last Go, or since Start; it drives every timed fade and the
        /// automatic splash and cover transitions.
        /// </summary>
        float pageTime;
        /// <summary>
        /// Static, so a later MenuUI instance in the same process starts on Title (or Calibration)
        /// instead of replaying the splash.
        /// </summary>
        static bool splashShown;
        const string Version = "v1.0";

        /// <summary>
        /// The lobby camera's pose is captured once and the orbit offsets are always added to this
        /// base, so the motion never drifts over time.
        /// </summary>
        Vector3 camBasePos;
        Quaternion camBaseRot;
        bool camStored;

        /// <summary>
        /// Flicker is an extra black alpha that decays at 4 per second and is randomly kicked to
        /// 0.3 to 0.8 on the front end; logo, cover and background overlay all dim by it.
        /// </summary>
        float flicker;
        /// <summary>
        /// StudioTime is the length of the studio card, WarnTime the length of the warning after
        /// it, and StudioMin the earliest time a key may skip the card. For example, a key at 3.5 s
        /// jumps pageTime to 4.6, which starts the warning.
        /// </summary>
        const float StudioTime = 4.6f, WarnTime = 5.5f, StudioMin = 3f;

        /// <summary>
        /// white is Unity's built-in white texture, which Fill tints with GUI.color; the two
        /// gradients are built in Start, and logo and cover may stay null.
        /// </summary>
        Texture2D white, gradLeft, gradTop, logo, cover;
        bool coverSting;
        /// <summary>
        /// Recomputed at the start of every OnGUI call from the screen height.
        /// </summary>
        float scale = 1f;
        /// <summary>
        /// DrawPlay rewrites this in upper case every frame, so whatever is typed is shown and sent
        /// in upper case.
        /// </summary>
        string joinCode = "";
        string hovered = "";     // id of the menu item under the mouse (for sound on hover)
        /// <summary>
        /// A value of -1 means nothing is staged. These hold display changes until UYGULA is
        /// pressed, so cycling the selectors does not resize the window at once.
        /// </summary>
        int pendingResolution = -1;
        int pendingWindow = -1;

        Font font, fontBold, fontTitle;
        GUIStyle sSmallRich, sTitle, sItem, sItemHover, sText, sSmall, sLabel, sValue;
        GUIStyle sHeader, sField, sButton, sTab, sTabActive, sCenter;

        /// <summary>
        /// Settings are loaded here rather than in Start, so they are already available when Start
        /// checks GameSettings.Calibrated.
        /// </summary>
        void Awake()
        {
            Instance = this;
            GameSettings.Load();
        }

        /// <summary>
        /// Builds the gradient textures and picks up fonts and images; the page choice below
        /// depends on whether this is the first MenuUI to start.
        /// </summary>
        void Start()
        {
            white = Texture2D.whiteTexture;
            // Horizontal 256×1 alpha ramp used as a left-side vignette; clamp wrapping keeps the
            // edges from blending with the opposite side when stretched.
            gradLeft = new Texture2D(256, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int i = 0; i < 256; i++)
            {
                // Alpha runs from .92 at column 0 down to 0 at column 255; for example i = 0 gives
                // t = 1 and alpha .92, and i = 255 gives t = 0 and alpha 0, eased by SmoothStep.
                float t = Mathf.Clamp01(1f - i / 255f);
                gradLeft.SetPixel(i, 0, new Color(0f, 0f, 0f, Mathf.SmoothStep(0f, .92f, t)));
            }
            gradLeft.Apply();
            // Vertical 1×256 ramp whose alpha rises from 0 at texture row 0 to 1 at row 255, so
            // drawn through GUI it is dark at the top of its rect and clear at the bottom.
            gradTop = new Texture2D(1, 256, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int i = 0; i < 256; i++)
            {
                float t = Mathf.Clamp01(i / 255f);                     // bottom row = screen bottom
                gradTop.SetPixel(0, i, new Color(0f, 0f, 0f, Mathf.SmoothStep(0f, 1f, t)));
            }
            gradTop.Apply();
            // Either texture may come back null; DrawLogo and DrawCover fall back to a text title
            // and a plain black background.
            logo = GameAssets.Tex("ui_logo");
            cover = GameAssets.Tex("ui_cover");
            if (GameAssets.Instance != null)
            { font = GameAssets.Instance.uiFont; fontBold = GameAssets.Instance.uiFontBold; fontTitle = GameAssets.Instance.titleFont; }
            // Only the first start shows the splash; later starts go straight to Title, or to
            // Calibration while brightness has never been confirmed.
            page = splashShown ? Page.Title : Page.Splash;
            if (page == Page.Title && !GameSettings.Calibrated) page = Page.Calibration;
            splashShown = true;
            pageTime = 0f;
        }

        /// <summary>
        /// Every page change made through Go restarts pageTime and plays a soft sound. The pause
        /// menu assigns page directly, which skips both.
        /// </summary>
        void Go(Page p) { page = p; pageTime = 0f; Sfx("pickup", 0.25f); }

        /// <summary>
        /// Does nothing when no SoundFx instance exists, so the menu works without audio.
        /// </summary>
        void Sfx(string name, float vol) { if (SoundFx.Instance != null) SoundFx.Instance.PlayUINamed(name, vol); }

        // ---------- input / state ----------
        void Update()
        {
            // The splash counts at most 0.05 s per frame, so a long loading hitch does not jump
            // past its fades; for example a 0.4 s frame adds only 0.05.
            pageTime += page == Page.Splash
                ? Mathf.Min(Time.unscaledDeltaTime, 0.05f)   // splash animation does not skip ahead on long frames
                : Time.unscaledDeltaTime;
            var kb = Keyboard.current;

            // Test build: F12 / Delete toggles the test mute.
            if (Debug.isDebugBuild && !Application.isEditor && kb != null)
            {
                // In a non-editor debug build, test mute is switched on once on the first Update,
                // after which F12 or Delete toggles it.
                if (!testMuteInit) { testMuteInit = true; GameSettings.TestMute = true; GameSettings.ApplyRuntime(); }
                if (kb.f12Key.wasPressedThisFrame || kb.deleteKey.wasPressedThisFrame)
                {
                    GameSettings.TestMute = !GameSettings.TestMute; GameSettings.ApplyRuntime();
                }
                // Dev shortcut: F11 / Home hosts a local room straight from the title or play page
                if (!InGame && (page == Page.Title || page == Page.Play)
                    && (kb.f11Key.wasPressedThisFrame || kb.homeKey.wasPressedThisFrame)
                    && GameBootstrap.Instance != null && !GameBootstrap.Instance.Busy)
                    GameBootstrap.Instance.HostLocal();
            }

            // During a session this branch only handles the pause menu; the front-end state
            // machine below is skipped entirely.
            if (InGame)
            {
                // Clears any front-end page as soon as a session starts, but keeps page while
                // paused, because there it picks the settings or how-to panel.
                if (page != Page.None && !paused) page = Page.None;
                // The shop handles its own Esc; the frame it closed on is skipped too so the same
                // keypress does not also open the pause menu.
                bool shopOpen = GameUI.ShopOpen || GameUI.ShopClosedFrame == Time.frameCount;
                if (kb != null && kb.escapeKey.wasPressedThisFrame && !shopOpen)
                {
                    // Esc cycles like this: if not paused, it opens the pause menu; from settings
                    // or how-to it saves and returns to the pause menu; from the pause menu it
                    // resumes.
                    if (!paused) { paused = true; page = Page.None; Sfx("click", .4f); }
                    else if (page == Page.Settings || page == Page.HowTo) { GameSettings.Save(); page = Page.None; }
                    else paused = false;
                }
            }
            else
            {
                // Leaving a session while paused therefore never carries a stale pause back into
                // the front end.
                paused = false;
                if (page == Page.None) page = Page.Title;
                // During the studio card a key only fast-forwards to StudioTime, and only after
                // StudioMin. The same keypress cannot also end the warning, because 4.6 is still
                // under the 5.2 threshold.
                if (page == Page.Splash && pageTime < StudioTime)
                    { if (pageTime > StudioMin && AnyKey()) pageTime = StudioTime; }
                else
                {
                    // The warning advances by itself at 10.1 s, which is StudioTime plus WarnTime
                    // and the moment its fade-out reaches zero; a key ends it from 5.2 s on.
                    if (page == Page.Splash && (pageTime > 10.1f || (pageTime > 5.2f && AnyKey())))
                    {
                        // The cover page is used only when its texture loaded; coverSting is reset
                        // so the stinger sound plays again each time the cover appears.
                        if (cover != null) { Go(Page.Cover); coverSting = false; }
                        else Go(GameSettings.Calibrated ? Page.Title : Page.Calibration);
                    }
                    if (page == Page.Cover)
                    {
                        // The stinger plays once, 1.6 s into the cover.
                        if (!coverSting && pageTime > 1.6f)
                        {
                            coverSting = true;
                            Sfx("stinger_2", 0.3f);
                        }
                        // A key is accepted from 1.2 s on, so a fast press leaves the cover before
                        // the 1.6 s stinger sounds.
                        if (pageTime > 1.2f && AnyKey()) Go(GameSettings.Calibrated ? Page.Title : Page.Calibration);
                    }
                }
                // Esc goes back to the title only from sub-pages. Splash, cover and calibration
                // must be passed by their own rules, and leaving settings this way still saves
                // them.
                if (kb != null && kb.escapeKey.wasPressedThisFrame && page != Page.Title && page != Page.Splash
                    && page != Page.Calibration && page != Page.Cover)
                { if (page == Page.Settings) GameSettings.Save(); Go(Page.Title); }

                // Runs only on the front end, so the lobby camera is free to be used normally
                // during a session.
                AnimateMenuCamera();
                var gb = GameBootstrap.Instance;
                // Refreshes the room list every 5 s while the play page is open and nothing is in
                // progress; the title's OYNA item sets LastRefresh to -999 so the first refresh
                // happens at once.
                if (page == Page.Play && gb != null && !gb.Busy && !gb.Refreshing && Time.unscaledTime - gb.LastRefresh > 5f)
                    gb.RefreshRooms();
                if (gb != null)
                {
                    // LAN discovery listens only while the play page is open and is stopped on any
                    // other front-end page.
                    if (page == Page.Play && !gb.LanListening) gb.StartLanListen();
                    else if (page != Page.Play && gb.LanListening) gb.StopLanListen();
                }
            }
            // The flicker decays linearly; a kick of .8 is gone after 0.2 s.
            flicker = Mathf.MoveTowards(flicker, 0f, Time.unscaledDeltaTime * 4f);
            // The chance per frame is deltaTime × 0.25, so a new flicker starts about once every 4
            // s on average, whatever the frame rate.
            if (!InGame && Random.value < Time.unscaledDeltaTime * 0.25f) flicker = Random.Range(.3f, .8f);
        }

        /// <summary>
        /// Makes the forced test mute happen once per component instead of every frame.
        /// </summary>
        bool testMuteInit;

        /// <summary>
        /// Counts a keyboard key or a left mouse click pressed this frame; Update uses it to skip
        /// the splash and cover.
        /// </summary>
        static bool AnyKey()
        {
            var kb = Keyboard.current; var mouse = Mouse.current;
            return (kb != null && kb.anyKey.wasPressedThisFrame) || (mouse != null && mouse.leftButton.wasPressedThisFrame);
        }

        // Slow cinematic camera orbit on the main menu
        void AnimateMenuCamera()
        {
            // Returns early while the lobby camera is missing or inactive, for example during a
            // session.
            var gb = GameBootstrap.Instance;
            var cam = gb != null ? gb.lobbyCamera : null;
            if (cam == null || !cam.gameObject.activeInHierarchy) return;
            // The base pose is taken once, on the first frame the camera is active, and reused
            // from then on.
            if (!camStored) { camBasePos = cam.transform.position; camBaseRot = cam.transform.rotation; camStored = true; }
            float t = Time.unscaledTime;
            // Slow sine offsets of up to ±1.2 on x, ±0.15 on y and ±0.8 on z around the base; at
            // 0.07 rad/s the x cycle lasts about 90 s. Unscaled time keeps it moving when
            // timeScale is 0.
            cam.transform.position = camBasePos + new Vector3(
                Mathf.Sin(t * 0.07f) * 1.2f, Mathf.Sin(t * 0.11f) * 0.15f, Mathf.Sin(t * 0.05f) * 0.8f);
            // Adds a pitch sway of ±1.2° and a yaw sway of ±2.5° on top of the stored rotation;
            // there is no roll.
            cam.transform.rotation = camBaseRot * Quaternion.Euler(
                Mathf.Sin(t * 0.13f) * 1.2f, Mathf.Sin(t * 0.09f) * 2.5f, 0f);
            // Forced every frame, so the FOV setting does not affect the lobby camera.
            cam.fieldOfView = 55f;
        }

        // ---------- styles ----------
        void EnsureStyles()
        {
            // sTitle is assigned first and doubles as the built flag, so all styles are created
            // only once, on the first OnGUI call where GUI.skin exists.
            if (sTitle != null) return;
            Color cream = new Color(.86f, .83f, .76f), soft = new Color(.62f, .60f, .56f), red = new Color(.85f, .12f, .08f);
            // The title style falls back to the bold font when no title font was loaded.
            sTitle = new GUIStyle(GUI.skin.label) { font = fontTitle != null ? fontTitle : fontBold, fontSize = 64, alignment = TextAnchor.MiddleCenter };
            sTitle.normal.textColor = new Color(.8f, .1f, .07f);
            sHeader = new GUIStyle(GUI.skin.label) { font = fontBold, fontSize = 40, alignment = TextAnchor.MiddleLeft };
            sHeader.normal.textColor = cream;
            sItem = new GUIStyle(GUI.skin.label) { font = fontBold, fontSize = 34, alignment = TextAnchor.MiddleLeft, richText = true };
            sItem.normal.textColor = soft;
            // Identical to sItem apart from the red text colour used for the hovered item.
            sItemHover = new GUIStyle(sItem); sItemHover.normal.textColor = red;
            sText = new GUIStyle(GUI.skin.label) { font = font, fontSize = 24, wordWrap = true, richText = true };
            sText.normal.textColor = cream;
            sSmall = new GUIStyle(sText) { fontSize = 18 }; sSmall.normal.textColor = soft;
            sSmallRich = new GUIStyle(sSmall) { richText = true };
            sCenter = new GUIStyle(sText) { alignment = TextAnchor.MiddleCenter };
            sLabel = new GUIStyle(sText) { alignment = TextAnchor.MiddleLeft, wordWrap = false };
            sValue = new GUIStyle(sLabel) { alignment = TextAnchor.MiddleCenter, font = fontBold };
            // Text fields get solid dark backgrounds made by Solid, with a slightly redder one
            // when focused.
            sField = new GUIStyle(GUI.skin.textField) { font = font, fontSize = 24, alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(12, 12, 6, 6) };
            sField.normal.textColor = cream; sField.focused.textColor = Color.white;
            sField.normal.background = Solid(new Color(.08f, .08f, .09f, .95f));
            sField.focused.background = Solid(new Color(.13f, .10f, .10f, .95f));
            sButton = new GUIStyle(GUI.skin.button) { font = fontBold, fontSize = 24 };
            sButton.normal.textColor = cream; sButton.hover.textColor = Color.white;
            sButton.normal.background = Solid(new Color(.12f, .11f, .11f, .95f));
            sButton.hover.background = Solid(new Color(.45f, .06f, .05f, .95f));
            sButton.active.background = Solid(new Color(.6f, .08f, .06f, 1f));
            // Tabs share the button look with smaller text; the active tab copies it and only
            // changes the background and text colour.
            sTab = new GUIStyle(sButton) { fontSize = 22 };
            sTab.normal.background = Solid(new Color(.08f, .08f, .08f, .9f));
            sTabActive = new GUIStyle(sTab);
            sTabActive.normal.background = Solid(new Color(.42f, .05f, .04f, .95f));
            sTabActive.normal.textColor = Color.white;
        }

        /// <summary>
        /// Makes a new 1×1 texture on every call, so it is only used from the one-time
        /// EnsureStyles.
        /// </summary>
        static Texture2D Solid(Color c)
        {
            var t = new Texture2D(1, 1); t.SetPixel(0, 0, c); t.Apply(); return t;
        }

        /// <summary>
        /// The colour c replaces GUI.color instead of multiplying it, so callers that fade must put
        /// their alpha into c; the previous colour is restored afterwards.
        /// </summary>
        void Fill(Rect r, Color c) { var o = GUI.color; GUI.color = c; GUI.DrawTexture(r, white); GUI.color = o; }

        // text + red hover bar; returns true on click (click sounds come from hover too)
        bool MenuItem(Rect r, string text, string id)
        {
            bool over = r.Contains(Event.current.mousePosition);
            // The hover sound plays only on the Repaint event and only when the id changes, so it
            // sounds once per newly entered item. Because hovered is not cleared on leaving,
            // moving back onto the same item is silent.
            if (over && hovered != id && Event.current.type == EventType.Repaint)
            { hovered = id; Sfx("click", .15f); }
            if (over)
                Fill(new Rect(r.x - 26, r.y + r.height * .5f - 2, 16, 4), new Color(.85f, .12f, .08f));
            GUI.Label(new Rect(r.x + (over ? 8 : 0), r.y, r.width, r.height), text, over ? sItemHover : sItem);
            // An invisible button over the whole rect provides the click, so the return value is
            // true in the event where the item is clicked.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        // ---------- drawing ----------
        void OnGUI()
        {
            // A lower depth draws this GUI in front of OnGUI code that uses a higher depth.
            GUI.depth = -10;
            EnsureStyles();
            // Scale is the screen height over 1080, with a floor of 0.5. For example 2560×1440
            // gives 1.333 and a virtual 1920×1080; heights below 540 keep 0.5, so the virtual
            // canvas becomes taller than 1080.
            scale = Mathf.Max(0.5f, Screen.height / 1080f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            // All layout below uses these virtual sizes, so positions are written as if on a
            // 1080-tall screen.
            float w = Screen.width / scale, h = Screen.height / scale;

            if (InGame)
            {
                // Nothing is drawn during normal play; only the pause screen uses this GUI in a
                // session.
                if (!paused) return;
                // A 72% black overlay sits behind every pause panel.
                Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, .72f));
                // The pause screen reuses the settings and how-to panels with inGame set, which
                // centres them and changes where their buttons return.
                if (page == Page.Settings) DrawSettings(w, h, true);
                else if (page == Page.HowTo) DrawHowTo(w, h, true);
                else DrawPause(w, h);
                return;
            }
            switch (page)
            {
                // Splash, cover and calibration paint their own full black backgrounds and skip
                // the shared vignette.
                case Page.Splash: DrawSplash(w, h); break;
                case Page.Cover: DrawCover(w, h); break;
                case Page.Calibration: DrawCalibration(w, h); break;
                // The remaining front-end pages share the left vignette, the red bottom line, the
                // flicker overlay and the version label.
                default:
                    // background: dark vignette from the left
                    GUI.DrawTexture(new Rect(0, 0, w * .62f, h), gradLeft);
                    Fill(new Rect(0, h - 3, w, 3), new Color(.5f, .05f, .04f, .6f));
                    // The flicker overlay reaches at most alpha .4, since flicker never exceeds
                    // .8.
                    if (flicker > 0f) Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, flicker * .5f));
                    switch (page)
                    {
                        case Page.Title: DrawTitle(w, h); break;
                        case Page.Play: DrawPlay(w, h); break;
                        case Page.Settings: DrawSettings(w, h, false); break;
                        case Page.HowTo: DrawHowTo(w, h, false); break;
                        case Page.Credits: DrawCredits(w, h); break;
                        case Page.Endings: DrawEndings(w, h); break;
                    }
                    // Drawn after the page content, bottom left on every shared-background page.
                    GUI.Label(new Rect(30, h - 44, 600, 30), Version, sSmall);
                    break;
            }
        }

        void DrawLogo(float x, float y, float width)
        {
            if (logo != null)
            {
                // Height is derived from the texture's aspect ratio. The alpha fades in over 0.67
                // s after a page change and dims by half of the flicker.
                float aspect = (float)logo.height / logo.width;
                var oldC = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(pageTime * 1.5f) * (1f - flicker * .5f));
                GUI.DrawTexture(new Rect(x, y, width, width * aspect), logo, ScaleMode.ScaleToFit, true);
                GUI.color = oldC;
            }
            else GUI.Label(new Rect(x, y, width, 120), "SON DURAK", sTitle);
        }

        // Studio card, then the content warning
        void DrawSplash(float w, float h)
        {
            Fill(new Rect(0, 0, w, h), Color.black);
            var oldC = GUI.color;
            if (pageTime < StudioTime)
            {
                // The card fades in between 0.3 s and 1.4 s and out over the last 0.9 s before 4.6
                // s. For example at 1.0 s: (0.7 / 1.1) × 1 = 0.64.
                float studioA = Mathf.Clamp01((pageTime - .3f) / 1.1f) * Mathf.Clamp01((StudioTime - pageTime) / .9f);
                GUI.color = new Color(1f, 1f, 1f, studioA);
                var studioStyle = new GUIStyle(sHeader) { alignment = TextAnchor.MiddleCenter, fontSize = 54 };
                studioStyle.normal.textColor = new Color(.86f, .83f, .76f);
                // The label passes through Unity's default label path, so the text picks up the
                // current GUI.color alpha.
                GUI.Label(new Rect(0, h / 2f - 60, w, 80), "SOLLANIA  STUDIOS", studioStyle);
                // The divider line takes studioA directly in its colour, because Fill overrides
                // GUI.color.
                Fill(new Rect(w / 2f - 120, h / 2f + 22, 240, 2), new Color(.6f, .07f, .05f, studioA));
                GUI.Label(new Rect(0, h / 2f + 34, w, 40), "sunar", new GUIStyle(sSmall) { alignment = TextAnchor.MiddleCenter });
                GUI.color = oldC;
                return;
            }
            // Time is rebased so the warning starts at t = 0.
            float t = pageTime - StudioTime;
            // The warning fades in over 1.2 s and out during its last second, reaching zero at t =
            // 5.5, which is pageTime 10.1, exactly when Update moves on.
            float warnA = Mathf.Clamp01(t / 1.2f) * Mathf.Clamp01((WarnTime - t) / 1f);
            GUI.color = new Color(1f, 1f, 1f, warnA);
            var warnStyle = new GUIStyle(sHeader) { alignment = TextAnchor.MiddleCenter };
            warnStyle.normal.textColor = new Color(.8f, .1f, .07f);
            GUI.Label(new Rect(w / 2f - 500, h / 2f - 170, 1000, 60), "UYARI", warnStyle);
            GUI.Label(new Rect(w / 2f - 500, h / 2f - 100, 1000, 200),
                "Bu oyun yanıp sönen ışıklar, ani korkutmalar ve rahatsız edici sesler içerir.\n\nEn iyi deneyim için kulaklık takın ve ışıkları kapatın.", sCenter);
            GUI.Label(new Rect(w / 2f - 500, h - 120, 1000, 40), "devam etmek için bir tuşa basın", new GUIStyle(sSmall) { alignment = TextAnchor.MiddleCenter });
            GUI.color = oldC;
        }

        void DrawTitle(float w, float h)
        {
            // The logo is at most 820 units wide, or half the virtual width on narrow screens.
            DrawLogo(70, 90, Mathf.Min(820, w * .5f));
            float x = 120, y = h * .43f;

            // Forcing LastRefresh far into the past makes Update's 5 s check pass on the next
            // frame, so the room list loads as soon as the play page opens.
            if (MenuItem(new Rect(x, y, 420, 58), "OYNA", "play"))
            { if (GameBootstrap.Instance != null) GameBootstrap.Instance.LastRefresh = -999f; Go(Page.Play); }
            // Recording Title as settingsBack makes TAMAM return here.
            if (MenuItem(new Rect(x, y + 70, 420, 58), "AYARLAR", "settings")) { settingsBack = Page.Title; Go(Page.Settings); }
            if (MenuItem(new Rect(x, y + 140, 420, 58), "NASIL OYNANIR", "howto")) { Go(Page.HowTo); }
            // The seen and total ending counts are shown in smaller grey rich text after the
            // label.
            if (MenuItem(new Rect(x, y + 210, 420, 58), $"SONLAR  <size=20><color=#9a948a>{Endings.SeenCount}/{Endings.Count}</color></size>", "endings")) { Go(Page.Endings); }
            if (MenuItem(new Rect(x, y + 280, 420, 58), "YAPIMCILAR", "credits")) Go(Page.Credits);
            if (MenuItem(new Rect(x, y + 350, 420, 58), "ÇIKIŞ", "quit")) Quit();

            // The label is right-aligned in a 490-wide box near the bottom-right corner, with the
            // coin balance in gold.
            GUI.Label(new Rect(w - 520, h - 44, 490, 30),
                $"<color=#ffd27a>{Shop.Coins} coin</color>   ·   Kulaklıkla oynayın.",
                new GUIStyle(sSmall) { alignment = TextAnchor.MiddleRight, richText = true });
        }

        /// <summary>
        /// Lays out the play column from top to bottom by advancing y. Each control writes straight
        /// into GameBootstrap fields, and the live room list is drawn to the right.
        /// </summary>
        void DrawPlay(float w, float h)
        {
            var gb = GameBootstrap.Instance;
            DrawLogo(70, 50, Mathf.Min(520, w * .3f));

            float x = 110, y = 196, wCol = 640;
            GUI.Label(new Rect(x, y, wCol, 50), "OYNA", sHeader); y += 56f;
            // Without a GameBootstrap only the header is drawn.
            if (gb == null) return;
            GUI.Label(new Rect(x, y, 200, 44), "Adın", sLabel);
            // The name field is limited to 14 characters; a null name is shown as empty.
            gb.PlayerName = GUI.TextField(new Rect(x + 200, y, 360, 44), gb.PlayerName ?? "", 14, sField); y += 58f;

            GUI.Label(new Rect(x, y, 200, 44), "Harita", sLabel);
            // The index is clamped only for display. Clicking anywhere on the button advances the
            // map and wraps at the end, and the choice is stored under "sd_map".
            if (GUI.Button(new Rect(x + 200, y, 360, 44), "‹  " + BusState.MapNames[Mathf.Clamp(gb.MapChoice, 0, BusState.MapNames.Length - 1)] + "  ›", sTab))
            { gb.MapChoice = (gb.MapChoice + 1) % BusState.MapNames.Length; PlayerPrefs.SetInt("sd_map", gb.MapChoice); }
            y += 52f;

            GUI.Label(new Rect(x, y, 200, 44), "Gece", sLabel);
            // Clamped every frame to 0..Unlocked inclusive, so there are Unlocked + 1 choices;
            // with Unlocked = 2 the button cycles 0, 1, 2, 0.
            gb.NightChoice = Mathf.Clamp(gb.NightChoice, 0, Campaign.Unlocked);
            if (GUI.Button(new Rect(x + 200, y, 360, 44), "‹  " + Campaign.Name(gb.NightChoice) + "  ›", sTab))
            { gb.NightChoice = (gb.NightChoice + 1) % (Campaign.Unlocked + 1); PlayerPrefs.SetInt("sd_night_choice", gb.NightChoice); }
            y += 44f;
            GUI.Label(new Rect(x + 200, y, 420, 26), "<color=#9a948a>" + Campaign.Blurb(gb.NightChoice) + "</color>", sSmallRich); y += 30f;

            GUI.Label(new Rect(x, y, 200, 44), "Zorluk", sLabel);
            // In a daily run the button is never highlighted; otherwise it is highlighted for
            // difficulty index 2. Clicks cycle 0 to 2 and persist under "sd_diff".
            if (GUI.Button(new Rect(x + 200, y, 220, 44), "‹  " + Difficulty.Names[Mathf.Clamp(gb.DiffChoice, 0, 2)] + "  ›", gb.DailyRun ? sTab : (gb.DiffChoice == 2 ? sTabActive : sTab)))
            { gb.DiffChoice = (gb.DiffChoice + 1) % 3; PlayerPrefs.SetInt("sd_diff", gb.DiffChoice); }
            // The daily flag is toggled in memory only; this page does not write it to
            // PlayerPrefs.
            if (GUI.Button(new Rect(x + 430, y, 130, 44), gb.DailyRun ? "GÜNLÜK ✓" : "GÜNLÜK", gb.DailyRun ? sTabActive : sTab))
                gb.DailyRun = !gb.DailyRun;
            y += 44f;
            // A negative best means no daily run has been recorded for today, which chooses the
            // "not played yet" text.
            int dailyBest = Difficulty.DailyBest(Difficulty.Today);
            string sub = gb.DailyRun
                ? "Günlük sefer: bugün herkes aynı yolda. " + (dailyBest >= 0 ? "En iyin: " + dailyBest : "Henüz oynamadın.")
                : Difficulty.Blurbs[Mathf.Clamp(gb.DiffChoice, 0, 2)];
            GUI.Label(new Rect(x + 200, y, 420, 26), "<color=#9a948a>" + sub + "</color>", sSmallRich);
            y += 36f;

            // Every control until GUI.enabled is reset is greyed out while a connection attempt is
            // busy.
            GUI.enabled = !gb.Busy;
            GUI.Label(new Rect(x, y, wCol, 36), "ODA KUR  <size=18><color=#9a948a>(internet · sesli sohbet)</color></size>", sText); y += 44f;
            GUI.Label(new Rect(x, y, 200, 44), "Oda adı", sLabel);
            gb.RoomName = GUI.TextField(new Rect(x + 200, y, 360, 44), gb.RoomName ?? "", 30, sField);
            // The placeholder is drawn only on Repaint and only while the room name is empty. It
            // previews a default name built from the player name.
            if (string.IsNullOrEmpty(gb.RoomName) && Event.current.type == EventType.Repaint)
                GUI.Label(new Rect(x + 214, y, 340, 44), $"<color=#6d6860>{gb.PlayerName} otobüsü</color>", sLabel);
            y += 54f;
            if (GUI.Button(new Rect(x, y, 330, 46), gb.RoomPrivate ? "GİZLİ (sadece kodla)" : "HERKESE AÇIK", gb.RoomPrivate ? sTabActive : sTab))
                gb.RoomPrivate = !gb.RoomPrivate;
            if (GUI.Button(new Rect(x + 350, y, 210, 46), "ODA KUR", sButton)) gb.HostOnline();
            y += 70f;

            GUI.Label(new Rect(x, y, wCol, 36), "KODLA KATIL", sText); y += 44f;
            // The join code is limited to 12 characters and shown in upper case, with a grey
            // placeholder while it is empty.
            joinCode = GUI.TextField(new Rect(x, y, 330, 48), (joinCode ?? "").ToUpperInvariant(), 12, sField);
            if (string.IsNullOrEmpty(joinCode) && Event.current.type == EventType.Repaint)
                GUI.Label(new Rect(x + 14, y, 310, 48), "<color=#6d6860>oda kodu</color>", sLabel);
            if (GUI.Button(new Rect(x + 350, y, 210, 48), "KATIL", sButton)) gb.JoinOnline(joinCode);
            y += 76f;

            GUI.Label(new Rect(x, y, wCol, 36), "YEREL AĞ  <size=18><color=#9a948a>(aynı modem / aynı PC · sesli sohbet yok)</color></size>", sText); y += 44f;
            if (GUI.Button(new Rect(x, y, 330, 46), "YEREL ODA KUR", sButton)) gb.HostLocal();
            // Joins a local host on the same machine through the loopback address.
            if (GUI.Button(new Rect(x + 350, y, 210, 46), "AYNI PC'YE KATIL", sTab)) gb.JoinLocal("127.0.0.1");
            // Re-enabled here so the status labels and back item stay usable while busy.
            GUI.enabled = true;
            y += 64f;

            // The status line and GameBootstrap's last error message, shown in red, sit below the
            // buttons when they are non-empty.
            if (!string.IsNullOrEmpty(gb.Status)) GUI.Label(new Rect(x, y, wCol, 60), gb.Status, sText);
            if (!string.IsNullOrEmpty(GameBootstrap.LastMessage))
                GUI.Label(new Rect(x, y + 56, wCol, 60), "<color=#ff7a66>" + GameBootstrap.LastMessage + "</color>", sSmall);

            DrawRoomList(gb, w, h);

            if (MenuItem(new Rect(x, h - 110, 300, 50), "‹ GERİ", "back")) Go(Page.Title);
        }

        // right-hand live room list
        void DrawRoomList(GameBootstrap gb, float w, float h)
        {
            // The panel starts at 42% of the width but never before x = 790, and ends 70 units
            // from the right edge. It is hidden when narrower than 420; for example a 1920 virtual
            // width gives left 806.4 and width 1043.6.
            float left = Mathf.Max(790, w * .42f), top = 90f;
            float width = w - left - 70f, height = h - top - 150f;
            if (width < 420f) return;
            Fill(new Rect(left, top, width, height), new Color(.02f, .02f, .025f, .82f));
            Fill(new Rect(left, top, 4, height), new Color(.6f, .07f, .05f, .9f));

            float ix = left + 30f, iw = width - 60f;
            float y = top + 22f;
            GUI.Label(new Rect(ix, y, iw - 200f, 48), "AÇIK ODALAR", new GUIStyle(sHeader) { fontSize = 34 });
            // Refresh is disabled while connecting or already refreshing, and its label turns to
            // "..." during a refresh.
            GUI.enabled = !gb.Busy && !gb.Refreshing;
            if (GUI.Button(new Rect(ix + iw - 180f, y + 4f, 180f, 42f), gb.Refreshing ? "..." : "YENİLE", sTab))
                gb.RefreshRooms();
            GUI.enabled = true;
            y += 56f;
            GUI.Label(new Rect(ix, y, iw, 30), "Arkadaşının odasını bul, KATIL'a bas. Yerel ağdaki odalar da burada çıkar.", sSmall);
            y += 40f;

            // table header
            float cName = ix, cPlayers = ix + iw * .55f, cJoin = ix + iw - 150f;
            GUI.Label(new Rect(cName, y, iw * .5f, 28), "<color=#9a948a>ODA</color>", sSmall);
            GUI.Label(new Rect(cPlayers, y, 120f, 28), "<color=#9a948a>KİŞİ</color>", sSmall);
            y += 30f;
            Fill(new Rect(ix, y, iw, 2), new Color(.5f, .05f, .04f, .6f)); y += 10f;

            // The list is rebuilt each frame with LAN rooms first and online rooms after them.
            var list = new System.Collections.Generic.List<GameBootstrap.RoomInfo>(gb.LanRooms);
            list.AddRange(gb.Rooms);
            if (list.Count == 0)
            {
                // "Searching" is shown only before the first load finishes with no info text;
                // after that, RoomsInfo is shown as given.
                string msg = (!gb.RoomsLoadedOnce && string.IsNullOrEmpty(gb.RoomsInfo)) ? "Odalar aranıyor..." : gb.RoomsInfo;
                GUI.Label(new Rect(ix, y + 20f, iw, 80), msg, sText);
                return;
            }
            float rowH = 74f;
            // Counts how many 74-unit rows fit in the rest of the panel, with at least one. For
            // example with a height of 1080, rows start at y = 248, and (90 + 840 − 20 − 248) / 74
            // = 8.9 gives 8 rows.
            int visible = Mathf.Max(1, Mathf.FloorToInt((top + height - 20f - y) / rowH));
            for (int i = 0; i < list.Count && i < visible; i++)
            {
                var rm = list[i];
                var rowR = new Rect(ix - 10f, y, iw + 20f, rowH - 8f);
                bool over = rowR.Contains(Event.current.mousePosition);
                Fill(rowR, over ? new Color(.25f, .04f, .03f, .55f) : new Color(.08f, .08f, .09f, .6f));
                // Room names, hosts and statuses pass through Esc, so any angle brackets in them
                // are not read as rich-text tags.
                GUI.Label(new Rect(cName, y + 4f, cPlayers - cName - 10f, 34), (rm.Lan ? "<color=#7fd18b>[YEREL]</color> " : "") + "<b>" + Esc(rm.Name) + "</b>", sLabel);
                string sub = (string.IsNullOrEmpty(rm.Host) ? "" : "Kuran: " + Esc(rm.Host) + "   ") + (string.IsNullOrEmpty(rm.Status) ? "" : Esc(rm.Status));
                GUI.Label(new Rect(cName, y + 36f, cJoin - cName - 10f, 26), "<color=#9a948a>" + sub + "</color>",
                    new GUIStyle(sSmall) { wordWrap = false, clipping = TextClipping.Clip });
                GUI.Label(new Rect(cPlayers, y + 4f, 120f, 34), $"{rm.Players}/{rm.Max}", sLabel);
                var bR = new Rect(cJoin, y + 12f, 150f, 42f);
                // Precedence is: an incompatible version shows a red note, then a locked room
                // shows grey text, and only otherwise is a join button drawn.
                if (!rm.Compatible) GUI.Label(bR, "<color=#ff7a66>farklı sürüm</color>", new GUIStyle(sSmall) { alignment = TextAnchor.MiddleCenter });
                else if (rm.Locked) GUI.Label(bR, "<color=#9a948a>kilitli</color>", new GUIStyle(sSmall) { alignment = TextAnchor.MiddleCenter });
                else
                {
                    // Join buttons are disabled while busy, then re-enabled for the next row.
                    GUI.enabled = !gb.Busy;
                    if (GUI.Button(bR, "KATIL", sButton)) gb.JoinRoom(rm);
                    GUI.enabled = true;
                }
                y += rowH;
            }
            // Rows that did not fit are summarised as a "+N more" count at the panel bottom.
            if (list.Count > visible)
                GUI.Label(new Rect(ix, top + height - 34, iw, 28), $"<color=#9a948a>+{list.Count - visible} oda daha</color>", sSmall);
        }

        /// <summary>
        /// Replaces &lt; and &gt; with look-alike single angle quotes; null or empty input gives an
        /// empty string.
        /// </summary>
        static string Esc(string s) { return string.IsNullOrEmpty(s) ? "" : s.Replace("<", "‹").Replace(">", "›"); }

        void DrawPause(float w, float h)
        {
            DrawLogo(w / 2f - 300f, 110, 600);
            // The pause column is centred horizontally and starts at 42% of the height, with items
            // every 66 units.
            float x = w / 2f - 160f, y = h * .42f;
            GUI.Label(new Rect(x, y - 80f, 400f, 50f), "DURAKLATILDI", new GUIStyle(sHeader) { fontSize = 30 });
            if (MenuItem(new Rect(x, y, 400, 56), "DEVAM ET", "resume")) { paused = false; }
            // The page is set directly, without Go, so there is no page sound; OnGUI's in-game
            // branch then draws the settings panel.
            if (MenuItem(new Rect(x, y + 66, 400, 56), "AYARLAR", "psettings")) { page = Page.Settings; settingsTab = 0; }
            if (MenuItem(new Rect(x, y + 132, 400, 56), "NASIL OYNANIR", "phowto")) page = Page.HowTo;
            if (MenuItem(new Rect(x, y + 198, 400, 56), "ANA MENÜYE DÖN", "leave"))
            {
                // Clearing paused before leaving means that once the session stops listening,
                // Update finds page None and shows the title.
                paused = false;
                GameBootstrap.Instance.Leave();
            }
            if (MenuItem(new Rect(x, y + 264, 400, 56), "MASAÜSTÜNE ÇIK", "pquit")) Quit();

            // The room code appears only when GameBootstrap reports a non-empty join code, so
            // players can share it from the pause menu.
            string code = GameBootstrap.Instance != null ? GameBootstrap.Instance.JoinCode : "";
            if (!string.IsNullOrEmpty(code))
                GUI.Label(new Rect(x, y + 350, 600, 40), "Oda kodu: <b>" + code + "</b>", sText);
        }

        void DrawSettings(float w, float h, bool inGame)
        {
            // The panel is 760 high and at most 1100 wide; it is centred in a session and placed
            // at a fixed offset on the front end.
            float panW = Mathf.Min(1100f, w - 120f), panH = 760f;
            float x = inGame ? (w - panW) / 2 : 100f, y = inGame ? (h - panH) / 2 : 150f;
            Fill(new Rect(x - 30, y - 30, panW + 60, panH + 60), new Color(.02f, .02f, .025f, .88f));
            Fill(new Rect(x - 30, y - 30, 4, panH + 60), new Color(.6f, .07f, .05f, .9f));

            GUI.Label(new Rect(x, y, 600, 50), "AYARLAR", sHeader);
            string[] tabs = { "GÖRÜNTÜ", "SES", "KONTROLLER", "OYUN" };
            for (int i = 0; i < tabs.Length; i++)
                if (GUI.Button(new Rect(x + i * 200, y + 70, 190, 46), tabs[i], i == settingsTab ? sTabActive : sTab))
                { settingsTab = i; Sfx("click", .3f); }

            float yy = y + 145f;
            float lx = x, vx = x + 430, vw = panW - 440;
            switch (settingsTab)
            {
                case 0:
                    var resolutions = Screen.resolutions;
                    // The shown resolution is the staged one if any, otherwise the one
                    // FindCurrentResolution reports.
                    int curRes = pendingResolution >= 0 ? pendingResolution : FindCurrentResolution(resolutions);
                    // With no resolutions listed the index is -1 and the label falls back to the
                    // current screen size; Selector then hides its arrows because count is 0.
                    string curLabel = curRes >= 0 && curRes < resolutions.Length
                        ? $"{resolutions[curRes].width} x {resolutions[curRes].height} @ {Mathf.RoundToInt((float)resolutions[curRes].refreshRateRatio.value)}Hz"
                        : $"{Screen.width} x {Screen.height}";
                    int newRes = Selector(ref yy, lx, vx, vw, "Çözünürlük", curLabel, curRes, resolutions.Length);
                    // A change stays staged only while it differs from the applied index, so
                    // cycling back to the current value clears it and hides UYGULA.
                    pendingResolution = newRes != FindCurrentResolution(resolutions) ? newRes : -1;

                    int curWin = pendingWindow >= 0 ? pendingWindow : GameSettings.WindowMode;
                    int newWin = Selector(ref yy, lx, vx, vw, "Ekran modu", GameSettings.WindowModeNames[curWin], curWin, GameSettings.WindowModeNames.Length);
                    // The window mode is staged the same way: it is compared with the saved
                    // WindowMode and cleared when equal.
                    pendingWindow = newWin != GameSettings.WindowMode ? newWin : -1;

                    // The apply button appears only while something is staged; it writes both
                    // values, clears the staging, then applies the display and saves.
                    if (pendingResolution >= 0 || pendingWindow >= 0)
                    {
                        if (GUI.Button(new Rect(vx, yy, 220, 44), "UYGULA", sButton))
                        {
                            if (pendingResolution >= 0) GameSettings.ResolutionIndex = pendingResolution;
                            if (pendingWindow >= 0) GameSettings.WindowMode = pendingWindow;
                            pendingResolution = pendingWindow = -1;
                            GameSettings.ApplyDisplay(); GameSettings.Save();
                        }
                        yy += 56;
                    }
                    GameSettings.VSync = Toggle(ref yy, lx, vx, "Dikey senkron (VSync)", GameSettings.VSync);
                    // The frame-rate limit row is shown only while VSync is off.
                    if (!GameSettings.VSync)
                        GameSettings.FpsLimitIndex = Selector(ref yy, lx, vx, vw, "Kare hızı sınırı",
                            GameSettings.FpsNames[GameSettings.FpsLimitIndex], GameSettings.FpsLimitIndex, GameSettings.FpsNames.Length);
                    string[] qnames = QualitySettings.names;
                    // A negative saved quality means following Unity's current quality level.
                    int curQuality = GameSettings.Quality >= 0 ? GameSettings.Quality : QualitySettings.GetQualityLevel();
                    // The quality selector is skipped when the project defines no quality levels.
                    if (qnames.Length > 0)
                        GameSettings.Quality = Selector(ref yy, lx, vx, vw, "Grafik kalitesi",
                            qnames[Mathf.Clamp(curQuality, 0, qnames.Length - 1)], curQuality, qnames.Length);
                    GameSettings.PixelLevel = Selector(ref yy, lx, vx, vw, "Retro piksel efekti",
                        GameSettings.PixelNames[GameSettings.PixelLevel], GameSettings.PixelLevel, GameSettings.PixelNames.Length);
                    // Brightness ranges from 0.5 to 1.6 and is shown as a percentage, for example
                    // 1.25 as %125.
                    GameSettings.Brightness = Slider(ref yy, lx, vx, vw, "Parlaklık", GameSettings.Brightness, .5f, 1.6f,
                        $"%{Mathf.RoundToInt(GameSettings.Brightness * 100)}");
                    GameSettings.Fov = Slider(ref yy, lx, vx, vw, "Görüş açısı (FOV)", GameSettings.Fov, 60f, 95f,
                        $"{Mathf.RoundToInt(GameSettings.Fov)}°");
                    GameSettings.FilmEffects = Toggle(ref yy, lx, vx, "Film greni ve renk kayması", GameSettings.FilmEffects);
                    GameSettings.HeadBob = Toggle(ref yy, lx, vx, "Kamera sallanması", GameSettings.HeadBob);
                    break;
                case 1:
                    GameSettings.Master = Slider(ref yy, lx, vx, vw, "Ana ses", GameSettings.Master, 0f, 1f, $"%{Mathf.RoundToInt(GameSettings.Master * 100)}");
                    GameSettings.Sfx = Slider(ref yy, lx, vx, vw, "Efektler", GameSettings.Sfx, 0f, 1f, $"%{Mathf.RoundToInt(GameSettings.Sfx * 100)}");
                    GameSettings.Ambience = Slider(ref yy, lx, vx, vw, "Ortam ve müzik", GameSettings.Ambience, 0f, 1f, $"%{Mathf.RoundToInt(GameSettings.Ambience * 100)}");
                    GUI.Label(new Rect(lx, yy + 10, panW, 80), "Sesli sohbet (yakınlık sesi) sadece internet odalarında çalışır. Oyunda mikrofonu [M] ile açıp kapatabilirsin.", sSmall);
                    break;
                case 2:
                    GameSettings.Sensitivity = Slider(ref yy, lx, vx, vw, "Fare hassasiyeti", GameSettings.Sensitivity, .02f, .3f, GameSettings.Sensitivity.ToString("0.00"));
                    GameSettings.InvertY = Toggle(ref yy, lx, vx, "Y eksenini ters çevir", GameSettings.InvertY);
                    yy += 10;
                    GUI.Label(new Rect(lx, yy, panW, 300), "<b>Tuşlar</b>\nWASD  yürü      Shift  koş      Boşluk  zıpla\nE  kullan / bileti incele      R  yolcuyu koltuğa gönder      G  geri indir\nY  yönetmelik      F  fener (şoförken: kapı)      M  mikrofon\nT  rol aleti      1-6 / tekerlek  çanta      Q  eşyayı kullan      B  depo dükkânı (garajda)\nŞoför:  W/S gaz-fren   A/D direksiyon   T uzun far   Boşluk korna   E kalk\nESC  duraklat      F1  yardım", sText);
                    break;
                case 3:
                    GameSettings.Crosshair = Toggle(ref yy, lx, vx, "Nişangâhı göster", GameSettings.Crosshair);
                    GameSettings.Hints = Toggle(ref yy, lx, vx, "İpuçları ve yön gösterme", GameSettings.Hints);
                    yy += 10;
                    // The button is drawn in both places, but pressing it changes nothing in a
                    // session because of the inGame check. On the front end it clears the
                    // calibrated flag and opens the calibration page.
                    if (GUI.Button(new Rect(lx, yy, 340, 48), "Parlaklığı yeniden ayarla", sButton) && !inGame)
                    { GameSettings.Calibrated = false; Go(Page.Calibration); }
                    break;
            }
            // Applied on every OnGUI event while settings are visible, so sliders take effect
            // live; the values are only written to storage by TAMAM, UYGULA or Esc.
            GameSettings.ApplyRuntime();

            // bottom buttons
            if (GUI.Button(new Rect(x, y + panH - 56, 240, 52), "VARSAYILANLAR", sButton)) ResetDefaults();
            if (GUI.Button(new Rect(x + panW - 240, y + panH - 56, 240, 52), "TAMAM", sButton))
            {
                // In a session TAMAM returns to the pause menu; on the front end it goes to
                // settingsBack.
                GameSettings.Save();
                if (inGame) { page = Page.None; }
                else Go(settingsBack);
            }
        }

        /// <summary>
        /// Uses the saved index when it is in range. Otherwise it takes the last entry that matches
        /// the current screen size, and failing that the last entry; an empty array gives -1.
        /// </summary>
        static int FindCurrentResolution(Resolution[] res)
        {
            if (GameSettings.ResolutionIndex >= 0 && GameSettings.ResolutionIndex < res.Length) return GameSettings.ResolutionIndex;
            for (int i = res.Length - 1; i >= 0; i--)
                if (res[i].width == Screen.width && res[i].height == Screen.height) return i;
            return res.Length - 1;
        }

        /// <summary>
        /// Resolution, window mode, quality and calibration are left untouched.
        /// </summary>
        void ResetDefaults()
        {
            GameSettings.VSync = true; GameSettings.FpsLimitIndex = 2; GameSettings.PixelLevel = 1;
            GameSettings.Brightness = 1f; GameSettings.Fov = 72f; GameSettings.FilmEffects = true; GameSettings.HeadBob = true;
            GameSettings.Master = .9f; GameSettings.Sfx = 1f; GameSettings.Ambience = .8f;
            GameSettings.Sensitivity = .08f; GameSettings.InvertY = false;
            GameSettings.Crosshair = true; GameSettings.Hints = true;
            GameSettings.ApplyRuntime(); Sfx("click", .4f);
        }

        // bus-check style selector row:  LABEL   [ value ]
        int Selector(ref float y, float lx, float vx, float vw, string label, string value, int index, int count)
        {
            GUI.Label(new Rect(lx, y, 420, 44), label, sLabel);
            const float btn = 54f;
            if (count > 0 && GUI.Button(new Rect(vx, y, btn, 44), "‹", sButton)) { index = (index - 1 + count) % count; Sfx("click", .3f); }
            GUI.Label(new Rect(vx + btn, y, vw - btn * 2 - 20, 44), value, sValue);
            if (count > 0 && GUI.Button(new Rect(vx + vw - btn - 20, y, btn, 44), "›", sButton)) { index = (index + 1) % count; Sfx("click", .3f); }
            y += 56; return index;
        }

        /// <summary>
        /// The caller builds the shown text from the value before this event, so the readout
        /// catches up on the next GUI event.
        /// </summary>
        float Slider(ref float y, float lx, float vx, float vw, string label, float value, float min, float max, string shown)
        {
            GUI.Label(new Rect(lx, y, 420, 44), label, sLabel);
            value = GUI.HorizontalSlider(new Rect(vx, y + 16, vw - 140, 24), value, min, max);
            GUI.Label(new Rect(vx + vw - 120, y, 100, 44), shown, sValue);
            y += 56; return value;
        }

        /// <summary>
        /// A single button shows AÇIK or KAPALI and flips the value when clicked, with the active
        /// style while on.
        /// </summary>
        bool Toggle(ref float y, float lx, float vx, string label, bool value)
        {
            GUI.Label(new Rect(lx, y, 420, 44), label, sLabel);
            if (GUI.Button(new Rect(vx, y, 160, 44), value ? "AÇIK" : "KAPALI", value ? sTabActive : sTab)) { value = !value; Sfx("click", .3f); }
            y += 56; return value;
        }

        /// <summary>
        /// Being static readonly, the night and ending counts are joined into the text once, when
        /// the class is first initialised.
        /// </summary>
        public static readonly string HowToText =
            "<b>AMAÇ</b>\nHat 13'ün gece seferini 8 durak boyunca tamamlayın (az kişiyle oynarken kota ve olaylar " +
            "kolaylaşır). DOĞRU YOL görevi: merkez telsizden semti söyler, kavşakta o semte giden şeride geç " +
            "(sahte tabelaya dikkat: yazısı ters olur). Kasayı kotayla depoya getirin. HİKÂYE: " + Campaign.Nights +
            " gece (menü > OYNA > Gece); her gecenin kendi kuralı var, geceyi kotayla bitirince sonraki gece " +
            "açılır. SERBEST SEFER: karışık, hikâyesiz.\n\n" +
            "<b>BİLET KONTROLÜ</b>\nDurakta kapıyı açın; yolcu kontrol lambasının altına gelir. <b>[E]</b> bilet/konuş, " +
            "<b>[R]</b> koltuğa gönder, <b>[G]</b> geri indir. <b>[Y]</b> yönetmelikteki belirtilerden BİRİ bile " +
            "varsa indirin (+50₺); masumu indirmek -40₺. Oturan şüpheliyi de koltuğunda <b>[G]</b> ile kaldırabilirsiniz. Kapının üstündeki <b>YOLCU</b> sayacı kontrolden geçenleri sayar.\n\n" +
            "<b>KARANLIK</b>\nIşıklar sönünce içerideki anomali avlanır: sigortayı kaldırın, feneri <b>[F]</b> yüzüne " +
            "tutun. Dışarıdaki gölgeler <b>bakıldığı sürece</b> donar.\n\n" +
            "<b>ROL ALETLERİ [T]</b>  (herkes her işi yapabilir)\n• <b>Şoför:</b> uzun far öndekileri dondurur; korna (Boşluk) yakındaki ölüleri ürkütür.  • <b>Biletçi:</b> UV lamba: anomalilerin üstündeki izler mor parlar.\n" +
            "• <b>Gözcü:</b> dürbün ([T] ya da sağ tık): uzağı görür, bakınca donanları uzaktan dondurur.  • <b>Tamirci:</b> motor ve sarma iki kat hızlı; motorun yanında [T] radyatöre su.\n\n" +
            "<b>ÇANTA VE DÜKKÂN</b>\nSefer sonunda coin kazanırsınız. Garajda <b>[B]</b> DEPO DÜKKÂNI: pil, sigorta, tamir kiti, sandık, tuz, UV lamba; otobüs yükseltmeleri; üniforma ve nazarlık. Seferde otomattan <b>[G]</b> kasadan da alınır. Çantada <b>[1-6]</b>/tekerlek seç, <b>[Q]</b> kullan.\n\n" +
            "<b>BOŞTA KALMA</b>\nKoltuğa [E] ile otur (yara çabuk kapanır, fener şarj olur). Telsiz [E basılı]: merkezden ipucu. Arka cam [E]: gözcülük.\n\n" +
            "<b>YARALANMA</b>\nİlk darbede yaralanırsın, arkadaşın sarar (E basılı). İkincide ölürsün; sonraki durakta " +
            "yeniden binersin. Kararlarınız sonu belirler: " + Endings.Count + " son (menü > SONLAR).";

        void DrawHowTo(float w, float h, bool inGame)
        {
            // The panel height is clamped to the screen, so very short virtual heights shrink it
            // rather than overflow.
            float panW = Mathf.Min(1150f, w - 120f), panH = Mathf.Min(820f, h - 120f);
            float x = inGame ? (w - panW) / 2 : 100f, y = inGame ? (h - panH) / 2 : 130f;
            Fill(new Rect(x - 30, y - 30, panW + 60, panH + 60), new Color(.02f, .02f, .025f, .88f));
            Fill(new Rect(x - 30, y - 30, 4, panH + 60), new Color(.6f, .07f, .05f, .9f));
            GUI.Label(new Rect(x, y, 600, 50), "NASIL OYNANIR", sHeader);
            // The long help text uses a smaller 19-point copy of the text style.
            GUI.Label(new Rect(x, y + 64, panW, panH - 130), HowToText, new GUIStyle(sText) { fontSize = 19 });
            if (GUI.Button(new Rect(x + panW - 240, y + panH - 56, 240, 52), "TAMAM", sButton))
            { if (inGame) page = Page.None; else Go(Page.Title); }
        }

        void DrawCredits(float w, float h)
        {
            float x = 100f, y = 150f, panW = Mathf.Min(1000f, w - 200f);
            // The panel has a fixed 700 height behind the credit text and back item.
            Fill(new Rect(x - 30, y - 30, panW + 60, 700), new Color(.02f, .02f, .025f, .88f));
            GUI.Label(new Rect(x, y, 600, 50), "YAPIMCILAR", sHeader);
            GUI.Label(new Rect(x, y + 70, panW, 560), "<size=40><b>SOLLANIA STUDIOS</b></size>\n\n" +
                "Tasarım, programlama, ses ve görseller\nSollania Studios\n\n\n<size=18><color=#9a948a>Unity · Mixamo · DejaVu yazı tipleri</color></size>\n\n" +
                "Son durakta görüşürüz.", sText);
            if (MenuItem(new Rect(x, y + 610, 300, 50), "‹ GERİ", "cback")) Go(Page.Title);
        }

        // Ending gallery: found endings shown with their epilogue text, the rest as silhouettes
        void DrawEndings(float w, float h)
        {
            float x = 100f, y = 120f;
            float panW = Mathf.Min(1180f, w - 200f), panH = Mathf.Min(760f, h - 180f);
            Fill(new Rect(x - 30, y - 30, panW + 60, panH + 60), new Color(.02f, .02f, .025f, .9f));
            Fill(new Rect(x - 30, y - 30, 4, panH + 60), new Color(.6f, .07f, .05f, .9f));
            GUI.Label(new Rect(x, y, 700, 50), $"SONLAR   <size=26><color=#9a948a>{Endings.SeenCount}/{Endings.Count}</color></size>", sHeader);

            // Endings fill seven rows per column, so 0-based index 7, which is ending 8, lands at
            // column 1, row 0.
            const int rows = 7;                       // two tall columns — every ending starts visible
            float colW = (panW - 30f) / 2f;
            // Rows are at most 112 high and shrink to fit; with panH 760, (760 − 150) / 7 gives
            // 87.1.
            float rowH = Mathf.Min(112f, (panH - 150f) / rows);
            for (int i = 1; i <= Endings.Count; i++)
            {
                int idx = i - 1, col = idx / rows, row = idx % rows;
                var r = new Rect(x + col * (colW + 30), y + 70 + row * rowH, colW, rowH - 10);
                bool seen = Endings.Seen(i);
                Fill(r, seen ? new Color(.08f, .07f, .06f, .9f) : new Color(.05f, .05f, .055f, .7f));
                // The accent bar is gold for a seen good ending, red for any other seen ending,
                // and grey when unseen.
                Fill(new Rect(r.x, r.y, 4, r.height), seen
                    ? (Endings.Good(i) ? new Color(.8f, .65f, .3f) : new Color(.6f, .07f, .05f)) : new Color(.25f, .25f, .25f));
                string t = seen ? "<b>" + Endings.Title(i) + "</b>" : "<b><color=#6a665e>? ? ?</color></b>";
                // Unseen endings show only their hint in grey italics instead of the epilogue.
                string body = seen ? Endings.Text(i) : "<color=#8a857a><i>" + Endings.Hint(i) + "</i></color>";
                GUI.Label(new Rect(r.x + 16, r.y + 6, r.width - 24, 30), t, sText);
                GUI.Label(new Rect(r.x + 16, r.y + 32, r.width - 24, r.height - 34), "<size=16>" + body + "</size>", sText);
            }
            if (MenuItem(new Rect(x, y + panH - 30, 300, 50), "‹ GERİ", "eback")) Go(Page.Title);
        }

        void DrawCover(float w, float h)
        {
            // Black screen, then the cover image fades in with a slow zoom, a dark top gradient and the logo.
            Fill(new Rect(0, 0, w, h), Color.black);
            var oldC = GUI.color;
            float t = pageTime;

            if (cover != null)
            {
                // The zoom eases from 1.0 to 1.07 over 35 s on the page timer.
                float zoom = 1f + .07f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 35f));   // slow zoom
                float aspect = (float)cover.width / cover.height;
                // Scaled to cover the whole screen without bars: at least w wide and at least h
                // tall once aspect is applied. A 16:9 image on a 1920×1080 virtual canvas starts
                // at exactly 1920 wide.
                float cw = Mathf.Max(w, h * aspect) * zoom, ch = cw / aspect;
                // The anchor is at 56% rather than the centre, so as the image grows, 56% of the
                // overflow goes off the left and top and 44% off the right and bottom.
                var coverR = new Rect(w * .56f - cw * .56f, h * .56f - ch * .56f, cw, ch);
                // The image fades in over 2.2 s and dims by 60% of the current flicker.
                float fadeIn = Mathf.Clamp01(t / 2.2f) * (1f - flicker * .6f);
                GUI.color = new Color(1, 1, 1, fadeIn);
                GUI.DrawTexture(coverR, cover);
                GUI.color = new Color(1, 1, 1, fadeIn * .5f);                       // half-strength darkening at the top
                GUI.DrawTexture(new Rect(0, 0, w, h * .45f), gradTop);
            }

            // logo top-right, fading in
            float lw = Mathf.Min(w * .45f, 900f);
            // The logo fades in between 1.6 s and 3.0 s; its alpha goes through GUI.color for both
            // the texture and the text fallback.
            float logoA = Mathf.Clamp01((t - 1.6f) / 1.4f) * (1f - flicker * .5f);
            if (logo != null)
            {
                float aspect = (float)logo.height / logo.width;
                GUI.color = new Color(1, 1, 1, logoA);
                GUI.DrawTexture(new Rect(w * .75f - lw / 2f, h * .04f, lw, lw * aspect), logo, ScaleMode.ScaleToFit, true);
            }
            else
            {
                GUI.color = new Color(1, 1, 1, logoA);
                GUI.Label(new Rect(w * .75f - lw / 2f, h * .05f, lw, 120), "SON DURAK", sTitle);
            }

            // prompt
            float prompt = Mathf.Clamp01((t - 3f) / 1f) * (.35f + .65f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 1.7f)));
            GUI.color = new Color(1, 1, 1, prompt);
            GUI.Label(new Rect(0, h - 120, w, 40), "devam etmek için bir tuşa basın", new GUIStyle(sText) { alignment = TextAnchor.MiddleCenter });
            // The footer labels fade in with the prompt but top out at 75% alpha.
            GUI.color = new Color(1, 1, 1, Mathf.Clamp01((t - 3f) / 1f) * .75f);   // studio name / version smaller
            GUI.Label(new Rect(30, h - 44, 600, 30), "SOLLANIA STUDIOS", sSmall);
            GUI.Label(new Rect(w - 330, h - 44, 300, 30), Version, new GUIStyle(sSmall) { alignment = TextAnchor.MiddleRight });
            GUI.color = oldC;
        }

        /// <summary>
        /// Shows three grey patches computed through the current shader gamma, with a brightness
        /// slider under them. DEVAM marks calibration done; Esc does not leave this page.
        /// </summary>
        void DrawCalibration(float w, float h)
        {
            Fill(new Rect(0, 0, w, h), Color.black);
            GUI.Label(new Rect(w / 2f - 500, 120, 1000, 60), "PARLAKLIK AYARI", new GUIStyle(sHeader) { alignment = TextAnchor.MiddleCenter });
            GUI.Label(new Rect(w / 2f - 520, 190, 1040, 80), "Soldaki işaret zar zor görünene, sağdaki net görünene kadar ayarlayın.", sCenter);
            // three falloff patches; brighter gamma = more visible distance
            float[] marks = { .035f, .09f, .22f };
            float g = GameSettings.ShaderGamma;
            for (int i = 0; i < 3; i++)
            {
                float v = Mathf.Pow(marks[i], g);
                float x = w / 2f - 300f + i * 300;
                Fill(new Rect(x - 70, h / 2f - 110, 140, 160), new Color(v, v, v));
                Fill(new Rect(x - 40, h / 2f - 80, 80, 100), new Color(v * .4f, v * .4f, v * .4f));
            }
            // The slider covers the same 0.5 to 1.6 range as the settings slider.
            float brightness = GUI.HorizontalSlider(new Rect(w / 2f - 300, h / 2f + 110, 600, 30), GameSettings.Brightness, .5f, 1.6f);
            // Brightness is written only when the slider really moves.
            if (!Mathf.Approximately(brightness, GameSettings.Brightness)) GameSettings.Brightness = brightness;
            // DEVAM sets the calibrated flag and saves before going to the title, so later starts
            // skip this page.
            if (GUI.Button(new Rect(w / 2f - 120, h / 2f + 190, 240, 56), "DEVAM", sButton))
            { GameSettings.Calibrated = true; GameSettings.Save(); Go(Page.Title); }
        }

        /// <summary>
        /// Application.Quit ends the player.
        /// </summary>
        static void Quit() {
            Application.Quit();
        }
    }
}
