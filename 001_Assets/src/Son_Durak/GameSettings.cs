/*
 * Keeps the player's video, audio and input options in static fields and stores them in
 * PlayerPrefs under "sd2_" keys. Load reads every key once per session, using the same defaults as
 * the field initializers, then calls ApplyRuntime. Save writes the fields back but applies
 * nothing, so callers also run ApplyRuntime and ApplyDisplay. Display mode changes happen only
 * through ApplyDisplay. The read-only properties turn PixelLevel, Brightness and FilmEffects into
 * shader values.
 */
using UnityEngine;
namespace SonDurak
{
    /// <summary>
    /// Global video + audio settings. Persists in PlayerPrefs and drives the PS1
    /// pixel renderer. Defaults keep the retro look.
    /// </summary>
    public static class GameSettings
    {
        /// <summary>
        /// Not persisted; while true, ApplyRuntime sets the listener volume to zero whatever Master
        /// holds.
        /// </summary>
        public static bool TestMute; // build mute button

        public static readonly string[] PixelNames = { "Kapalı (net)", "Hafif", "Orta", "Retro", "PS1" };
        /// <summary>
        /// Indexed by PixelLevel, parallel to PixelNames; ApplyRuntime clamps the index, so level 3
        /// gives 360 and a stray level 9 gives 240.
        /// </summary>
        public static readonly int[] PixelHeights = { 0, 720, 540, 360, 240 }; // 0 = off
        public static readonly string[] WindowModeNames = { "Pencere", "Kenarlıksız tam ekran", "Tam ekran" };
        /// <summary>
        /// Parallel to FpsNames; the saved value is the index, not the rate, so reordering these
        /// arrays changes what stored settings mean.
        /// </summary>
        public static readonly int[] FpsOptions = { 30, 60, 120, 144, 0 }; // 0 = unlimited (when VSync off)
        public static readonly string[] FpsNames = { "30", "60", "120", "144", "Sınırsız" };

        /// <summary>
        /// Index into Screen.resolutions, which varies with the display; when it is out of range,
        /// ApplyDisplay keeps the current resolution and only sets the mode.
        /// </summary>
        public static int ResolutionIndex = -1; // -1 = current native
        public static int WindowMode = 1; // borderless
        public static bool VSync = true;
        public static int FpsLimitIndex = 2; // 120 FPS
        public static int Quality = -1; // -1 = leave default
        public static int PixelLevel = 1;
        public static float Brightness = 1f;
        public static float Fov = 72f;
        public static bool FilmEffects = true;
        public static bool HeadBob = true;

        public static float Master = 0.9f;
        public static float Sfx = 1f;
        public static float Ambience = 0.8f;
        public static float Sensitivity = 0.08f;
        public static bool InvertY = false;
        public static bool Crosshair = true;
        public static bool Hints = true;
        public static bool Calibrated = false;

        static bool loaded;

        public static void Load()
        {
            // Repeated calls do nothing, so edits made in memory after the first load are not
            // replaced by stored values.
            if (loaded) return;
            loaded = true;
            ResolutionIndex = PlayerPrefs.GetInt("sd2_res", -1);
            WindowMode = PlayerPrefs.GetInt("sd2_win", 1);
            // Booleans are stored as 1 or 0, and only exactly 1 reads back as true.
            VSync = PlayerPrefs.GetInt("sd2_vsync", 1) == 1;
            FpsLimitIndex = PlayerPrefs.GetInt("sd2_fps", 2);
            Quality = PlayerPrefs.GetInt("sd2_quality", -1);
            PixelLevel = PlayerPrefs.GetInt("sd2_pixel", 1);
            Brightness = PlayerPrefs.GetFloat("sd2_bright", 1f);
            Fov = PlayerPrefs.GetFloat("sd2_fov", 72f);
            FilmEffects = PlayerPrefs.GetInt("sd2_film", 1) == 1;
            HeadBob = PlayerPrefs.GetInt("sd2_bob", 1) == 1;
            Master = PlayerPrefs.GetFloat("sd2_master", 0.9f);
            Sfx = PlayerPrefs.GetFloat("sd2_sfx", 1f);
            Ambience = PlayerPrefs.GetFloat("sd2_amb", 0.8f);
            Sensitivity = PlayerPrefs.GetFloat("sd2_sens", 0.08f);
            InvertY = PlayerPrefs.GetInt("sd2_invy", 0) == 1;
            Crosshair = PlayerPrefs.GetInt("sd2_cross", 1) == 1;
            Hints = PlayerPrefs.GetInt("sd2_hints", 1) == 1;
            Calibrated = PlayerPrefs.GetInt("sd2_calib", 0) == 1;
            ApplyRuntime();
        }

        public static void Save()
        {
            PlayerPrefs.SetInt("sd2_res", ResolutionIndex);
            PlayerPrefs.SetInt("sd2_win", WindowMode);
            PlayerPrefs.SetInt("sd2_vsync", VSync ? 1 : 0);
            PlayerPrefs.SetInt("sd2_fps", FpsLimitIndex);
            PlayerPrefs.SetInt("sd2_quality", Quality);
            PlayerPrefs.SetInt("sd2_pixel", PixelLevel);
            PlayerPrefs.SetFloat("sd2_bright", Brightness);
            PlayerPrefs.SetFloat("sd2_fov", Fov);
            PlayerPrefs.SetInt("sd2_film", FilmEffects ? 1 : 0);
            PlayerPrefs.SetInt("sd2_bob", HeadBob ? 1 : 0);
            PlayerPrefs.SetFloat("sd2_master", Master);
            PlayerPrefs.SetFloat("sd2_sfx", Sfx);
            PlayerPrefs.SetFloat("sd2_amb", Ambience);
            PlayerPrefs.SetFloat("sd2_sens", Sensitivity);
            PlayerPrefs.SetInt("sd2_invy", InvertY ? 1 : 0);
            PlayerPrefs.SetInt("sd2_cross", Crosshair ? 1 : 0);
            PlayerPrefs.SetInt("sd2_hints", Hints ? 1 : 0);
            PlayerPrefs.SetInt("sd2_calib", Calibrated ? 1 : 0);
            // Flushes the prefs to disk.
            PlayerPrefs.Save();
        }

        public static void ApplyRuntime()
        {
            // Master is clamped to 0..1 only here; the stored value itself may lie outside that
            // range.
            AudioListener.volume = TestMute ? 0f : Mathf.Clamp01(Master);
            PS1Camera.PixelEffect = PixelLevel > 0;
            PS1Camera.PixelHeight = PixelHeights[Mathf.Clamp(PixelLevel, 0, PixelHeights.Length - 1)];
            QualitySettings.vSyncCount = VSync ? 1 : 0;
            int f = FpsOptions[Mathf.Clamp(FpsLimitIndex, 0, FpsOptions.Length - 1)];
            // With VSync on, -1 leaves pacing to vSyncCount; with VSync off, the "unlimited" entry
            // (0) also maps to -1. Example: VSync off, FpsLimitIndex 2 gives 120.
            Application.targetFrameRate = VSync ? -1 : (f > 0 ? f : -1);
            // A Quality of -1 or past the defined levels leaves the level alone; the equality
            // check skips reapplying the current level.
            if (Quality >= 0 && Quality < QualitySettings.names.Length
                && QualitySettings.GetQualityLevel() != Quality)
                QualitySettings.SetQualityLevel(Quality, true);
            GameUI.MouseSensitivity = Sensitivity;
        }

        /// <summary>Applies window mode and, if one is chosen, the stored resolution.</summary>
        public static void ApplyDisplay()
        {
            // 0 is windowed, 2 is exclusive full screen, and any other value falls back to
            // borderless.
            FullScreenMode mode = WindowMode == 0 ? FullScreenMode.Windowed
                : (WindowMode == 2 ? FullScreenMode.ExclusiveFullScreen : FullScreenMode.FullScreenWindow);
            var res = Screen.resolutions;
            if (ResolutionIndex >= 0 && ResolutionIndex < res.Length)
            {
                var r = res[ResolutionIndex];
                Screen.SetResolution(r.width, r.height, mode, r.refreshRateRatio);
            }
            else
                Screen.fullScreenMode = mode;
        }

        /// <summary>Shader gamma derived from the brightness setting; higher brightness gives a lower value.</summary>
        public static float ShaderGamma => 0.9f / Mathf.Clamp(Brightness, 0.4f, 2f);
        public static float ColorLevels
        {
            get
            {
                // Higher pixel levels quantize to fewer color steps; level 0 keeps 255, and any
                // level above 3 or below 0 gets 24.
                switch (PixelLevel) { case 0: return 255f; case 1: return 64f; case 2: return 48f; case 3: return 32f; default: return 24f; }
            }
        }
        public static float Dither
        {
            get
            {
                // Dither strength rises with pixel level, from none at level 0 to full at 4 or any
                // other unlisted value.
                switch (PixelLevel) { case 0: return 0f; case 1: return 0.5f; case 2: return 0.7f; case 3: return 0.9f; default: return 1f; }
            }
        }
        /// <summary>
        /// Both film values drop to zero when FilmEffects is off.
        /// </summary>
        public static float Grain => FilmEffects ? 0.035f : 0f;
        public static float Aberration => FilmEffects ? 0.6f : 0f;
    }
}
