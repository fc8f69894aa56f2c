/*
 * Walks the menu's room flow through the UI: hosting an online session with a join code and a
 * voice channel, joining by code, the room list built from the service and from LAN announcements,
 * and the microphone toggle. PlayPage gives each test a fresh start on the play page, with its
 * room list fetched. ClickButton finds a button by its position relative to a label, and OpenRoom
 * creates sessions on the service as if another game had opened them. The module initializer runs
 * before any test and aims LAN announcements at 127.0.0.1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using SonDurak;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Multiplayer;
using Unity.Services.Vivox;
using UnityEngine;
using Xunit;

public class OnlineTests
{
    // No test announces rooms to the whole network: the LAN announcement goes to this machine.
    [ModuleInitializer]
    internal static void AnnounceOnThisMachine() => Environment.SetEnvironmentVariable("SONDURAK_LAN_ADDRESS", "127.0.0.1");

    [Fact]
    public void HostingOnlineOpensASessionWithACodeJoinsTheVoiceChannelAndPushesTheRoomStatus()
    {
        var gb = PlayPage();
        Stage.Run("click", "ODA KUR");
        // Single fails unless exactly one session on the service has the hosted session's id.
        var room = MultiplayerService.Sessions.Single(s => s.Id == gb.Session.Id);
        Assert.True(NetworkManager.Singleton.IsHost);
        Assert.Matches("^[A-Z0-9]{6}$", gb.JoinCode);
        Assert.Equal(room.Code, gb.JoinCode);
        Assert.Contains("Mikrofon: AÇIK [M]", Stage.Screen);
        Assert.True(VivoxService.Instance.channels.ContainsKey("sondurak_" + room.Id));
        // The room status must be pushed to the session's properties before the round and again
        // after it starts. The six-second wait reaches the first stop of eight.
        Assert.Equal("Garajda · katılabilirsin", room.Properties["status"].Value);
        Stage.Run("press", "Enter");
        Stage.Run("wait", "6");
        Assert.Equal("Yolda · Durak 1/8", room.Properties["status"].Value);
        Stage.Run("press", "Escape");
        Assert.Contains("Oda kodu: " + room.Code, Stage.Screen);
    }

    [Fact]
    public void JoiningByCodeAsksForACodeAndRefusesAnUnknownOne()
    {
        PlayPage();
        ClickButton("KATIL", "KODLA KATIL");
        Assert.Contains("Önce oda kodunu yaz.", Stage.Screen);
        Stage.Run("click", "oda kodu");
        // The code is typed in lower case, while the error quotes ZZ9999, so the test expects the
        // code in upper case by the time it is looked up.
        Stage.Run("type", "zz9999");
        ClickButton("KATIL", "KODLA KATIL");
        Assert.Contains("Odaya katılınamadı. Kod doğru mu?", Stage.Screen);
        Assert.Contains("Session not found: ZZ9999", Stage.Screen);
        Assert.False(NetworkManager.Singleton.IsListening);
    }

    [Fact]
    public void TheRoomListShowsHostedPublicRoomsRefusesAnotherVersionAndJoinsAListedRoom()
    {
        // Clearing the sessions leaves only this test's rooms in the list.
        MultiplayerService.Sessions.Clear();
        var gb = PlayPage();
        gb.PlayerName = "Ali";
        Stage.Run("click", "ODA KUR");
        string id = gb.Session.Id;
        gb = PlayPage();                                     // another player; Ali's room stays on the service
        Assert.Contains("Ali otobüsü", Stage.Screen);
        Assert.Contains("Kuran: Ali   Garajda · katılabilirsin", Stage.Screen);
        Assert.Contains("1/4", Stage.Screen);
        // A room on version 0.9 must be listed with a version warning, while a private room on
        // this version is not listed at all.
        OpenRoom("Eski otobüs", "0.9", false);
        OpenRoom("Gizli otobüs", GameBootstrap.NetVersion, true);
        Stage.Run("click", "YENİLE");
        Assert.Contains("Eski otobüs", Stage.Screen);
        Assert.Contains("farklı sürüm", Stage.Screen);
        Assert.DoesNotContain("Gizli otobüs", Stage.Screen);
        // Joining the old-version room is refused before any network starts.
        gb.JoinRoom(gb.Rooms.Find(r => r.Name == "Eski otobüs"));
        Assert.StartsWith("Bu oda farklı bir oyun sürümünde (v0.9).", gb.Status);
        Assert.False(NetworkManager.Singleton.IsListening);
        ClickButton("KATIL", "Ali otobüsü");
        Assert.Equal(id, gb.Session.Id);
        Assert.False(gb.Session.IsHost);
        Assert.True(NetworkManager.Singleton.IsClient);
        Assert.Equal("Mikrofon: AÇIK [M]", ProximityVoice.Instance.StatusText);
    }

    [Fact]
    public void JoiningAListedRoomThatHasClosedSaysSoAndFetchesTheListAgain()
    {
        MultiplayerService.Sessions.Clear();
        var room = OpenRoom("Veli otobüsü", GameBootstrap.NetVersion, false);
        var gb = PlayPage();
        // The room closes after the list was fetched, so its row is still there to click. After
        // the failed join the list is fetched again, and two frames later the row is gone.
        room.LeaveAsync();
        ClickButton("KATIL", "Veli otobüsü");
        Assert.Equal("Odaya katılınamadı (dolmuş ya da kapanmış olabilir).", gb.Status);
        Assert.False(NetworkManager.Singleton.IsListening);
        Stage.Run("frames", "2");
        Assert.DoesNotContain("Veli otobüsü", Stage.Screen);
    }

    [Fact]
    public void ARoomAnnouncedOnThisMachineIsListedUntilFourSecondsOfSilenceAndJoinsLocally()
    {
        var gb = PlayPage();
        // another game on this machine, hosting (its own loopback address, apart from other runs' rooms)
        using var other = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
        byte[] msg = Encoding.UTF8.GetBytes("SONDURAK|" + GameBootstrap.NetVersion + "|Veli otobüsü|Veli|2|4|Yolda · Durak 3/8");
        other.Send(msg, msg.Length, "127.0.0.1", GameBootstrap.DiscoveryPort);
        Stage.Run("frames", "2");
        Assert.Contains("[YEREL] Veli otobüsü", Stage.Screen);
        Assert.Contains("Kuran: Veli   Yolda · Durak 3/8  ·  yerel ağ", Stage.Screen);
        Assert.Contains("2/4", Stage.Screen);
        // At 3.5 seconds the room is still listed, and it is gone after one more second. Sending
        // again brings it back for the join.
        Stage.Run("wait", "3.5");
        Assert.Contains("Veli otobüsü", Stage.Screen);
        Stage.Run("wait", "1");
        Assert.DoesNotContain("Veli otobüsü", Stage.Screen);
        other.Send(msg, msg.Length, "127.0.0.1", GameBootstrap.DiscoveryPort);
        Stage.Run("frames", "2");
        ClickButton("KATIL", "Veli otobüsü");
        Assert.Equal("127.0.0.2 adresine bağlanılıyor...", gb.Status);
        Assert.True(NetworkManager.Singleton.IsClient);
        Assert.Equal("127.0.0.2", NetworkManager.Singleton.GetComponent<UnityTransport>().ConnectionData.Address);
        Assert.False(gb.LanListening);
    }

    [Fact]
    public void MTogglesTheMicrophoneAndLeavingTheRoomLeavesTheVoiceChannel()
    {
        var gb = PlayPage();
        Stage.Run("click", "ODA KUR");
        string id = gb.Session.Id;
        Stage.Run("press", "M");
        Assert.Contains("Mikrofon: KAPALI [M]", Stage.Screen);
        Assert.True(VivoxService.Instance.inputMuted);
        Stage.Run("press", "M");
        Assert.Contains("Mikrofon: AÇIK [M]", Stage.Screen);
        Assert.False(VivoxService.Instance.inputMuted);
        // A third press leaves the microphone muted. Leaving the room must empty the voice
        // channels and remove the session, and the next room must open with the microphone on.
        Stage.Run("press", "M");                         // left muted: the next room opens with it on
        Stage.Run("press", "Escape");
        Stage.Run("click", "ANA MENÜYE DÖN");
        Assert.Empty(VivoxService.Instance.channels);
        Assert.DoesNotContain(MultiplayerService.Sessions, s => s.Id == id);
        Stage.Run("frames", "2");
        Stage.Run("click", "OYNA");
        Stage.Run("frames", "2");
        Stage.Run("click", "ODA KUR");
        Assert.Contains("Mikrofon: AÇIK [M]", Stage.Screen);
        Assert.False(VivoxService.Instance.inputMuted);
    }

    // A fresh start, through the title page to the play page (its room list fetched).
    static GameBootstrap PlayPage()
    {
        SonDurakStage.Start();
        // The title page is passed only when OYNA is not yet shown, and the DEVAM page is clicked
        // through only when it appears.
        if (!Stage.Screen.Contains("OYNA"))
        {
            Stage.Run("wait", "6");
            Stage.Run("press", "Enter");
            Stage.Run("wait", "1");
        }
        if (Stage.Screen.Contains("DEVAM"))
        {
            Stage.Run("click", "DEVAM");
            Stage.Run("wait", "1");
        }
        Stage.Run("click", "OYNA");
        Stage.Run("frames", "2");
        return GameBootstrap.Instance;
    }

    // Clicks the button TEXT in the row of (beside or just below) the last label holding ROW.
    static void ClickButton(string text, string row)
    {
        // Takes the last label holding ROW, then the first button with exactly TEXT whose top lies
        // from 2 above to under 60 below that label's top. It clicks the button's centre and
        // throws if either is not found.
        var label = GUI.Items.Last(i => i.text.Contains(row));
        var b = GUI.Items.First(i => i.kind == "button" && i.text == text && i.rect.y >= label.rect.y - 2 && i.rect.y < label.rect.y + 60);
        Stage.Run("clickat", (b.rect.x + b.rect.width / 2) + " " + (b.rect.y + b.rect.height / 2));
    }

    // A room opened on the service by another game (its own network not in this process).
    static ISession OpenRoom(string name, string version, bool hidden) => MultiplayerService.Instance.CreateSessionAsync(new SessionOptions
    {
        MaxPlayers = GameBootstrap.MaxPlayers, Name = name, IsPrivate = hidden,
        SessionProperties = new Dictionary<string, SessionProperty> { { "ver", new SessionProperty(version, VisibilityPropertyOptions.Public) } }
    }).Result;
}
