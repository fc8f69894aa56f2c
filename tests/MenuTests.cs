/*
 * Tests drive the menus with Stage commands (press, click, clickat, type, wait, frames) and check
 * the screen text, GUI items, PlayerPrefs and GameSettings. The constructor saves the current
 * prefs, points the persistent data variable at a new temporary folder and reloads the settings
 * through NewRun, so each test starts as a first run; Dispose points it back at the saved value.
 * Title skips the splash and calibration pages, and ClickRow picks a control by the label beside
 * it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using SonDurak;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>Menus, settings and the play page. Each test runs on its own PlayerPrefs file (a first run); the
/// shared one is given back afterwards.</summary>
public class MenuTests : IDisposable
{
    /// <summary>
    /// The tests read this folder back as Application.persistentDataPath, where playerprefs.txt is
    /// kept.
    /// </summary>
    const string PrefsPath = "UNITY_PERSISTENT_DATA_PATH";
    readonly string shared;

    public MenuTests()
    {
        Stage.Run("frames", "0");
        // The value is null when the variable was never set; passing null back in Dispose removes
        // the variable again.
        shared = Environment.GetEnvironmentVariable(PrefsPath);
        // Flushes what was set so far into the shared file before the path moves away from it.
        PlayerPrefs.Save();
        // Each test gets its own object and so its own new, empty "menu…" folder.
        NewRun(Directory.CreateTempSubdirectory("menu").FullName);
    }

    public void Dispose() => NewRun(shared);

    /// <summary>As a new start of the program: PlayerPrefs read from the file in dir and the settings loaded.</summary>
    static void NewRun(string dir)
    {
        Environment.SetEnvironmentVariable(PrefsPath, dir);
        // Clears the private static flag so that Load treats the settings as not yet read and
        // takes them from the new folder's file.
        typeof(GameSettings).GetField("loaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        GameSettings.Load();
    }

    /// <summary>The start with the brightness already set (the menus open on the title page).</summary>
    static void Title()
    {
        // With Calibrated set, Start opens on the title page rather than the brightness page.
        GameSettings.Calibrated = true;
        SonDurakStage.Start();
    }

    /// <summary>Clicks the item with this text (or of this kind) in the row of the label row (any row when
    /// null), at fraction x of its width.</summary>
    static void ClickRow(string row, string text, float x = .5f)
    {
        float Mid(GUI.Item i) => i.rect.y + i.rect.height / 2f;
        // The last item with the label text; null when row is null or no such label exists, and
        // then any row matches.
        var label = GUI.Items.LastOrDefault(i => i.text == row);
        // A match is by text or by kind (such as "slider") and, with a label, its vertical centre
        // must be within 20 px of the label's: a label centred at 110 accepts items centred
        // between 90 and 130.
        var item = GUI.Items.First(i => (i.text == text || i.kind == text) && (label == null || Math.Abs(Mid(i) - Mid(label)) < 20f));
        // Invariant keeps the decimal point a '.', whatever the culture: x = .8 on a rect at 200
        // with width 100 clicks at 280.
        Stage.Run("clickat", FormattableString.Invariant($"{item.rect.x + item.rect.width * x} {Mid(item)}"));
    }

    [Fact]
    public void SplashWarningAndCalibrationLeadToTheTitle()
    {
        SonDurakStage.Start(splash: true);
        // This Enter falls inside the first 3 s and is ignored, so the card is still shown after
        // the wait.
        Stage.Run("press", "Enter");                  // the studio card cannot be skipped in its first 3 s
        Stage.Run("wait", "3.4");
        Assert.Contains("SOLLANIA  STUDIOS", Stage.Screen);
        Stage.Run("press", "Enter");
        Assert.Contains("UYARI", Stage.Screen);
        Stage.Run("wait", "0.4");
        Stage.Run("press", "Enter");                  // nor the warning in its first 0.6 s
        Stage.Run("wait", "0.4");
        Stage.Run("press", "Enter");
        Stage.Run("frames", "1");
        Assert.Contains("PARLAKLIK AYARI", Stage.Screen);
        // The click at 80% of the slider is what gives the 1.38 brightness checked at the end.
        ClickRow(null, "slider", .8f);
        Stage.Run("click", "DEVAM");
        Assert.Contains("NASIL OYNANIR", Stage.Screen);
        Assert.True(GameSettings.Calibrated);
        // The prefs file is read as plain text to prove the calibration was written to disk.
        Assert.Contains("sd2_calib=1", File.ReadAllText(Path.Combine(Application.persistentDataPath, "playerprefs.txt")));
        Assert.Equal(1.38f, GameSettings.Brightness, 2);
    }

    [Fact]
    public void SettingsAreSavedLoadedAgainAndReset()
    {
        Title();
        Stage.Run("click", "AYARLAR");
        foreach (string row in new[] { "Çözünürlük", "Ekran modu" })
        {
            ClickRow(row, "›");
            // Stepping right and then left lands on the current value, so no apply button is
            // offered.
            ClickRow(row, "‹");                       // stepped back to the current one: nothing left to apply
        }
        Assert.Contains("1920 x 1080", Stage.Screen);
        Assert.Contains("Kenarlıksız tam ekran", Stage.Screen);
        Assert.DoesNotContain("UYGULA", Stage.Screen);
        // Clicking the value turns the option off; with VSync off the frame-rate cap row appears
        // and the target is 120.
        ClickRow("Dikey senkron (VSync)", "AÇIK");
        Stage.Run("frames", "1");
        Assert.Contains("Kare hızı sınırı", Stage.Screen);
        Assert.Equal(120, Application.targetFrameRate);
        Stage.Run("click", "SES");
        ClickRow("Ana ses", "slider", .5f);
        Stage.Run("click", "KONTROLLER");
        ClickRow("Y eksenini ters çevir", "KAPALI");
        Stage.Run("click", "OYUN");
        ClickRow("İpuçları ve yön gösterme", "AÇIK");
        Stage.Run("click", "TAMAM");
        Assert.Contains("YAPIMCILAR", Stage.Screen);

        // The live values are set opposite to the saved ones, so the checks below can pass only if
        // the file is read again.
        GameSettings.VSync = GameSettings.Hints = true;
        GameSettings.InvertY = false;
        // The trailing "/." names the same folder by another string.
        NewRun(Application.persistentDataPath + "/.");   // the same file under another name: read again
        Assert.False(GameSettings.VSync || GameSettings.Hints);
        Assert.True(GameSettings.InvertY);
        Assert.Equal(.5f, GameSettings.Master, 2);

        Stage.Run("click", "AYARLAR");
        Stage.Run("click", "VARSAYILANLAR");
        Stage.Run("press", "Escape");                 // Esc leaves the settings and saves them
        Assert.Contains("YAPIMCILAR", Stage.Screen);
        NewRun(Application.persistentDataPath + "/.");
        Assert.True(GameSettings.VSync && GameSettings.Hints);
        Assert.False(GameSettings.InvertY);
        // The defaults: VSync and hints on, Y not inverted, master volume 0.9.
        Assert.Equal(.9f, GameSettings.Master);
    }

    [Fact]
    public void HowToPlayAndCreditsOpenFromTheTitle()
    {
        Title();
        Stage.Run("click", "NASIL OYNANIR");
        Assert.Contains("BİLET KONTROLÜ", Stage.Screen);
        Stage.Run("click", "TAMAM");
        Stage.Run("click", "YAPIMCILAR");
        Assert.Contains("Tasarım, programlama, ses ve görseller", Stage.Screen);
        Stage.Run("click", "GERİ");
        Assert.Contains("ÇIKIŞ", Stage.Screen);
    }

    [Fact]
    public void TheEndingsGalleryShowsTheEndingsSeen()
    {
        // Indexes 0 and Count + 1 fall outside the endings and are refused; a valid ending is news
        // only the first time.
        Assert.False(Endings.MarkSeen(0));
        Assert.False(Endings.MarkSeen(Endings.Count + 1));
        Assert.True(Endings.MarkSeen(Endings.Perfect));
        Assert.False(Endings.MarkSeen(Endings.Perfect));   // only a new ending is news
        Title();
        Stage.Run("click", "SONLAR");
        // One of the 13 endings is seen; the other 12 show as "? ? ?", while an unseen ending's
        // hint is still on the page.
        Assert.Contains("SONLAR   1/13", Stage.Screen);
        Assert.Contains(Endings.Text(Endings.Perfect), Stage.Screen);
        Assert.Contains(Endings.Hint(Endings.Dawn), Stage.Screen);
        Assert.Equal(12, GUI.Items.Count(i => i.text == "? ? ?"));
        Stage.Run("press", "Escape");
        Assert.Contains("YAPIMCILAR", Stage.Screen);
    }

    [Fact]
    public void QuitOnTheTitleEndsTheRun()
    {
        Title();
        Stage.Run("click", "ÇIKIŞ");
        // The finally clears the request so later tests do not run as quitting.
        try { Assert.True(Player.Quitting); }
        finally { Player.quitRequested = false; }
    }

    [Fact]
    public void PlayPageChoicesAreKeptAndHostALocalRoom()
    {
        // Completing night 1 unlocks night 2, so the stored choice of 5 is cut down to 2.
        Campaign.Complete(1);
        PlayerPrefs.SetInt("sd_night_choice", 5);           // more than is unlocked: night 2 at most
        Title();
        var boot = GameBootstrap.Instance;
        Assert.Equal(2, boot.NightChoice);
        Stage.Run("click", "OYNA");
        Stage.Run("click", boot.PlayerName);
        for (int i = boot.PlayerName.Length; i > 0; i--) Stage.Run("press", "Backspace");
        Stage.Run("type", "Ayşe");
        Stage.Run("click", "ŞEHİR");
        Stage.Run("click", "Gece 2");                      // past the last night unlocked: the free run
        Stage.Run("click", "Serbest Sefer");
        // The button shows the current difficulty, and a click steps it on: clicking NORMAL stores
        // Hard, as checked below.
        Stage.Run("click", "NORMAL");
        Stage.Run("click", "GÜNLÜK");
        Assert.Contains("Günlük sefer: bugün herkes aynı yolda.", Stage.Screen);
        Stage.Run("click", "YEREL ODA KUR");
        Stage.Run("frames", "3");
        Assert.True(NetworkManager.Singleton.IsHost);
        Assert.Equal("Ayşe", PlayerController.Local.PlayerName.Value.ToString());
        var bus = BusState.Instance;
        Assert.Equal((1, 1), (bus.Map.Value, bus.Night.Value));
        // The page's choices are written to PlayerPrefs once the room is hosted.
        Assert.Equal((1, 1, Difficulty.Hard, "Ayşe"), (PlayerPrefs.GetInt("sd_map"), PlayerPrefs.GetInt("sd_night_choice"),
            PlayerPrefs.GetInt("sd_diff"), PlayerPrefs.GetString("sd_name")));

        // The daily run replaces the stored choices: today's seed, night 0 and Normal difficulty
        // instead of night 1 and Hard.
        Stage.Run("press", "Enter");                         // the daily run: today's road, night and difficulty
        Assert.Equal((Difficulty.Today, Difficulty.DailySeed(Difficulty.Today)), (bus.DailyDay.Value, bus.Seed.Value));
        Assert.Equal((0, Difficulty.Normal), (bus.Night.Value, bus.Diff.Value));
    }

    [Fact]
    public void JoiningOnTheSamePcEndsInTheDisconnectMessage()
    {
        Title();
        Stage.Run("click", "OYNA");
        Stage.Run("click", "AYNI PC'YE KATIL");
        Assert.True(NetworkManager.Singleton.IsClient && !NetworkManager.Singleton.IsServer);
        Assert.Contains("Bağlanılıyor...", Stage.Screen);
        // After the wait with no host to answer, networking has stopped and the disconnect reason
        // is shown on the play page.
        Stage.Run("wait", "5.5");                          // no host answers: the scene is loaded again
        Assert.False(NetworkManager.Singleton.IsListening);
        Stage.Run("click", "OYNA");
        Assert.Contains("Bağlantı koptu: Failed to connect to server.", Stage.Screen);
    }

    [Fact]
    public void PauseInGameContinuesOpensSettingsQuitsAndLeavesToTheTitle()
    {
        Title();
        Stage.Run("click", "OYNA");
        Stage.Run("click", "YEREL ODA KUR");
        Stage.Run("frames", "3");
        Stage.Run("press", "Escape");
        Assert.Contains("DURAKLATILDI", Stage.Screen);
        Assert.DoesNotContain("HAT 13", Stage.Screen);     // no HUD over the pause menu
        // With the pause menu open, Enter is taken by the menu and the bus stays in the garage
        // phase.
        Stage.Run("press", "Enter");                       // nor does Enter start the round
        Assert.Equal(GamePhase.Garage, BusState.Instance.CurrentPhase);
        Stage.Run("click", "DEVAM ET");
        Assert.Contains("HAT 13", Stage.Screen);
        Stage.Run("press", "B");
        // B opens the shop, and this Esc only closes it: neither the shop nor the pause menu is
        // left open.
        Stage.Run("press", "Escape");                      // the shop takes its own Esc
        Assert.False(GameUI.ShopOpen || MenuUI.Paused);

        Stage.Run("press", "Escape");
        Stage.Run("click", "AYARLAR");
        Assert.Contains("KONTROLLER", Stage.Screen);
        Stage.Run("press", "Escape");
        Stage.Run("click", "NASIL OYNANIR");
        Assert.Contains("BİLET KONTROLÜ", Stage.Screen);
        Stage.Run("click", "TAMAM");
        Stage.Run("click", "MASAÜSTÜNE ÇIK");
        try { Assert.True(Player.Quitting); }
        finally { Player.quitRequested = false; }
        // The pause menu is still there after the quit request, so it can still be left to the
        // title.
        Stage.Run("click", "ANA MENÜYE DÖN");
        Stage.Run("frames", "2");
        Assert.False(NetworkManager.Singleton.IsListening);
        Assert.Contains("YAPIMCILAR", Stage.Screen);
    }
}
