/*
 * Walks from a fresh start through the menu buttons to hosting a local room, then checks that
 * Enter moves the round from Garage to Driving and shows the first stop's counter.
 */
using SonDurak;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class SonDurakStartTests
{
    [Fact]
    public void HostingALocalRoomAndPressingEnterStartsTheRound()
    {
        SonDurakStage.Start();
        Stage.Run("wait", "6");
        Stage.Run("press", "Enter");
        Stage.Run("wait", "1");
        // DEVAM is clicked only when the screen shows it, so the test goes on either way.
        if (Stage.Screen.Contains("DEVAM")) Stage.Run("click", "DEVAM");
        Stage.Run("wait", "1");
        Stage.Run("click", "OYNA");
        Stage.Run("click", "YEREL ODA KUR");
        Stage.Run("wait", "1");
        Assert.True(NetworkManager.Singleton.IsHost);
        Assert.Equal(GamePhase.Garage, BusState.Instance.CurrentPhase);
        Stage.Run("press", "Enter");
        Stage.Run("wait", "1");
        Assert.Equal(GamePhase.Driving, BusState.Instance.CurrentPhase);
        Assert.Contains("Durak 1/8", Stage.Screen);
    }
}
