/*
 * Plays a round's crew jobs through the player's commands and checks the game's state and
 * on-screen text after each step. Each test usually hosts a round with SonDurakStage.HostRound,
 * places and aims the local player with SonDurakStage.Face, sends commands through Stage.Run and
 * asserts on networked values, prompts and Stage.Screen. The helpers below spawn remote mates and
 * seated passengers, use bag items, deal damage and set private fields by reflection. The
 * constructor and Dispose run the same reset, so every test begins and ends with the same shop,
 * bag, upgrade, outfit and test-switch state.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using SonDurak;
using Unity.Netcode;
using UnityEngine;
using Xunit;

/// <summary>The crew's jobs in a round, played through the player's commands: walking, stations, seats, the
/// vending machine and the depot shop, bag items, flashlight and role tools, requests, weather, mirrors, CCTV,
/// nazar, death and the development keys.</summary>
public class CrewTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so this reads the coin balance before
    /// the first reset, and each Dispose writes that same balance back.
    /// </summary>
    readonly int coins = Shop.Coins;

    /// <summary>
    /// xUnit makes a new instance for each test and calls Dispose after it; running Dispose here as
    /// well means a test starts clean even if an earlier one left state behind.
    /// </summary>
    public CrewTests() => Dispose();

    /// <summary>No bag, upgrade, outfit or test switch is carried into a test or left behind.</summary>
    public void Dispose()
    {
        // Local is null when no player exists yet, as in
        // ShopRulesForCoinsOwnershipTheNazarAndBagCounts, which never hosts a round.
        if (PlayerController.Local != null) PlayerController.Local.Bag.Value = 0;
        Shop.SavedBag = 0;
        Shop.Outfit = 0;
        Shop.NazarEquipped = true;
        Shop.Coins = coins;
        // Both stored entries are set back to 0, so ownership bought in one test is not seen by
        // the next.
        PlayerPrefs.SetInt("sd_upgrades", 0);
        PlayerPrefs.SetInt("sd_outfits", 0);
        // Turning the debug build off also turns the development keys off (see the last test: F8
        // does nothing without it).
        Debug.isDebugBuild = false;
        EpisodeDirector.GodMode = false;
        GameSettings.TestMute = false;
        // Called last, after TestMute and the other switches are back to their defaults.
        GameSettings.ApplyRuntime();
    }

    static PlayerController Me => PlayerController.Local;

    static Vector3 Station(StationType t) => BusStation.ByType[t].transform.position;

    /// <summary>
    /// The command parser reads numbers with the invariant culture, so values such as 180 /
    /// MouseSensitivity must be written with '.' whatever the machine's culture is.
    /// </summary>
    static string Inv(FormattableString s) => FormattableString.Invariant(s);

    /// <summary>
    /// `press` holds a key for one frame only, so the digit and then Q reach the game on separate
    /// frames. SelectedItem is 1 after Digit2 in the vending test, so digit n picks slot n-1.
    /// </summary>
    static void Use(int digit)
    {
        Stage.Run("press", "Digit" + digit);
        Stage.Run("press", "Q");
    }

    /// <summary>
    /// Each call costs one health point; in these tests two calls kill a player with no nazar.
    /// </summary>
    static void Hurt() => EpisodeDirector.Instance.ServerHurt(Me, Me.transform.position + Vector3.forward, 1f, "");

    /// <summary>Another crew member (a remote player object) standing at 'at'.</summary>
    static PlayerController Mate(ulong id, Vector3 at)
    {
        var go = UnityEngine.Object.Instantiate(NetworkManager.Singleton.NetworkConfig.PlayerPrefab);
        go.transform.position = at;
        go.GetComponent<NetworkObject>().SpawnAsPlayerObject(id);
        return go.GetComponent<PlayerController>();
    }

    static Passenger Spawned(Vector3 at, Action<Passenger> setup)
    {
        // setup runs before Spawn, so the seat, destination and traits are in place when the
        // object is spawned.
        var go = UnityEngine.Object.Instantiate(GameBootstrap.Instance.passengerPrefab, at, Quaternion.identity);
        setup(go.GetComponent<Passenger>());
        go.GetComponent<NetworkObject>().Spawn(true);
        // Two frames let the new passenger take up the state setup gave it before the caller looks
        // at it.
        Stage.Run("frames", "2");
        return go.GetComponent<Passenger>();
    }

    /// <summary>
    /// Places the passenger on the seat's own position, so a player sitting there is the one
    /// displaced (see APassengerSeatIsGivenUpAndCannotBeTaken).
    /// </summary>
    static Passenger Seated(int seat, int dest = 5, int traits = 0)
        => Spawned(BusBuilder.SeatPosition(seat), p => p.ServerSetupSeated(seat, dest, traits, 1234));

    /// <summary>
    /// GetField returns null for an unknown name, so a misspelt field ends in a
    /// NullReferenceException. Only fields declared on the object's runtime type are found.
    /// </summary>
    static void SetField(object o, string name, object value)
        => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);

    /// <summary>
    /// Stands just behind the driver seat, faces it and presses E to sit at the wheel; tests that
    /// need F, T, S or W to steer the bus call this first.
    /// </summary>
    static void Drive()
    {
        SonDurakStage.Face(new Vector3(0.2f, 0.05f, 3.8f), Station(StationType.DriverSeat));
        Stage.Run("press", "E");
    }

    // ---------- moving and interacting ----------

    [Fact]
    public void WalkingLookingSprintingAndJumping()
    {
        SonDurakStage.HostRound();
        // `key W 1` holds W for 60 frames, which is one second, then releases it and runs one more
        // frame; the 3 m gain checks the walking speed within 0.05.
        float z = Me.transform.position.z;
        Stage.Run("key", "W 1");
        Assert.Equal(z + 3f, Me.transform.position.z, 1);
        // A mouse delta of 180 / MouseSensitivity turns the view exactly 180°, so the player now
        // faces -z and the sprint below lowers z.
        Stage.Run("mouse", Inv($"{180f / GameUI.MouseSensitivity} 0"));
        Assert.Equal(180f, Me.transform.eulerAngles.y, 0);
        z = Me.transform.position.z;
        Stage.Run("key", "LeftShift+W 1");
        // Sprinting covers 5.2 m in the held second, against 3 m walking, and draws stamina below
        // 0.9.
        Assert.Equal(z - 5.2f, Me.transform.position.z, 1);
        Assert.True(Me.Stamina < 0.9f);
        Stage.Run("press", "Space");
        // Ten frames after the one-frame Space press give the jump time to lift the player above
        // 0.4 m.
        Stage.Run("frames", "10");
        Assert.True(Me.transform.position.y > 0.4f);
    }

    [Fact]
    public void ACrewMemberChecksATicketSeatsTheRiderAndTalksToTheSeated()
    {
        var bus = SonDurakStage.HostRound();
        // The bus is put at stop 0's distance and allowed three frames before the door opens, so
        // riders there start walking to it.
        bus.Distance.Value = BusState.StopDistance(0);
        Stage.Run("frames", "3");
        bus.DoorOpen.Value = true;
        // Waits up to 15 s for any rider to reach the door.
        Stage.Until(() => Passenger.All.Any(p => p.CurrentState == PassengerState.AtDoor), 15f);   // an old rider needs 11 s
        var atDoor = Passenger.All.First(p => p.CurrentState == PassengerState.AtDoor);
        SonDurakStage.Face(new Vector3(0.2f, 0.05f, 3f), atDoor.transform.position + Vector3.up * 1.2f);
        Stage.Run("press", "E");
        // E on the rider at the door opens the ticket panel, titled with that rider's name.
        Assert.Contains("BİLET  ·  " + atDoor.DisplayName, Stage.Screen);
        // R is what moves the rider from AtDoor to Boarding here.
        Stage.Run("press", "R");
        Assert.Equal(PassengerState.Boarding, atDoor.CurrentState);

        // Picks seat 5 when the accepted rider took seat 4, so the passenger spawned here never
        // shares a seat with them.
        var seated = Seated(atDoor.SeatIndex == 4 ? 5 : 4);   // not the seat the accepted rider took
        SonDurakStage.Face(new Vector3(0f, 0.05f, 0.3f), seated.transform.position + Vector3.up * 0.9f);
        Stage.Run("press", "E");
        // E on a seated passenger prints their name followed by a quoted line of speech.
        Assert.Contains(seated.DisplayName + ": \"", Stage.Screen);
    }

    [Fact]
    public void HoldingEOnKemalUstasNoteReadsIt()
    {
        var bus = SonDurakStage.HostRound();
        // Night 1 is set before facing the note, because the note's position comes from
        // Campaign.NoteBusPos(1).
        bus.Night.Value = 1;   // the first night's note lies on the dashboard
        SonDurakStage.Face(new Vector3(0.6f, 0.05f, 4.6f), Campaign.NoteBusPos(1));
        Assert.Contains("[E basılı tut] Al ve oku", Me.CurrentPrompt);
        // Half a second of holding E is too short to take the note; the full second below takes it
        // and opens the note's text.
        Stage.Run("key", "E 0.5");
        Assert.False(bus.NoteTaken.Value);
        Stage.Run("key", "E 1");
        Assert.True(bus.NoteTaken.Value);
        Assert.Contains("KEMAL USTA'NIN NOTU", Stage.Screen);
    }

    [Fact]
    public void InAChaseCratesAreThrownFromTheStackAndAddedFromTheBag()
    {
        var bus = SonDurakStage.HostRound();
        var ep = EpisodeDirector.Instance;
        // Uses the first seed from 1 to 1000 whose route plans a pursuit; First throws if none of
        // them does.
        int seed = Enumerable.Range(1, 1000).First(s => Route.Has(s, EpisodeType.Pursuit, out _));
        bus.Seed.Value = seed;
        Route.Has(seed, EpisodeType.Pursuit, out float start);
        // Jumping 90 m past the pursuit's start distance puts the bus inside that episode, so
        // three frames later it is the current one.
        bus.ServerTeleport(start + 90f, Route.SegmentAt(start + 90f));
        Stage.Run("frames", "3");
        Assert.Equal(EpisodeType.Pursuit, ep.CurrentType);
        // In this test I2 counts the crates on the stack: holding E on it takes one off, and using
        // a crate from the bag puts one back.
        int crates = ep.I2.Value;
        SonDurakStage.Face(new Vector3(0f, 0.05f, -4.2f), new Vector3(-0.85f, 0.6f, -4.95f));
        Assert.Contains("KARGO SANDIĞI", Me.CurrentPrompt);
        Stage.Run("key", "E 1.2");
        Assert.Equal(crates - 1, ep.I2.Value);
        // A bag holding exactly one crate, so emptying the bag shows the crate was used rather
        // than kept.
        Me.Bag.Value = Shop.BagSet(0, (int)ItemType.Crate, 1);
        Use(4);
        Assert.Equal(crates, ep.I2.Value);
        Assert.Equal(0, Me.Bag.Value);
    }

    [Fact]
    public void HoldingEOnAWoundedMateDressesTheWound()
    {
        SonDurakStage.HostRound();
        // The mate stands 1.5 m behind the player with one health point, which makes it the
        // wounded target of the prompt.
        var mate = Mate(1, new Vector3(0f, 0f, -1.5f));
        mate.Health.Value = 1;
        SonDurakStage.Face(new Vector3(0f, 0.05f, 0f), mate.transform.position + Vector3.up);
        Assert.Contains("YARALI", Me.CurrentPrompt);
        // Two seconds is under the 3.5 s hold a non-mechanic needs on a mate (see
        // TheMechanicIsQuickerButHisWaterNeedsTheEngineAndTime), so health stays at 1.
        Stage.Run("key", "E 2");
        Assert.Equal(1, mate.Health.Value);
        // The 3.6 s hold alone passes the 3.5 s mark, which shows that the earlier 2 s hold did
        // not count toward it.
        Stage.Run("key", "E 3.6");
        Assert.Equal(2, mate.Health.Value);
        Assert.Contains("yarasını sardı", Stage.Screen);
    }

    // ---------- lights, radio, vending, shop ----------

    [Fact]
    public void TheBreakerBringsTheLightsBackButNotWithoutPower()
    {
        var bus = SonDurakStage.HostRound();
        var builder = Stage.Find<BusBuilder>();
        bus.LightsOn.Value = false;
        // A second with the lights off is given for the interior lights to go out and the first
        // emergency light to come on.
        Stage.Run("wait", "1");
        Assert.All(builder.interiorLights, l => Assert.False(l.enabled));
        Assert.True(builder.emergencyLights[0].enabled);
        SonDurakStage.Face(new Vector3(-0.2f, 0.05f, 3f), Station(StationType.Breaker));
        Assert.Equal("[E] SİGORTAYI KALDIR", Me.CurrentPrompt);
        Stage.Run("press", "E");
        Stage.Run("wait", "1");
        Assert.True(builder.interiorLights[0].enabled);
        Assert.Contains("sigortayı kaldırdı, ışıklar geldi.", Stage.Screen);

        // With PowerOut set, the breaker's prompt changes and E leaves the lights off.
        EpisodeDirector.Instance.PowerOut.Value = true;
        bus.LightsOn.Value = false;
        Stage.Run("frames", "2");
        Assert.Equal("Akım yok...", Me.CurrentPrompt);
        Stage.Run("press", "E");
        Assert.False(bus.LightsOn.Value);
    }

    [Fact]
    public void TheRadioGivesAHintAndThenOnlyStatic()
    {
        SonDurakStage.HostRound();
        SonDurakStage.Face(new Vector3(0.2f, 0.05f, 4.6f), Station(StationType.Radio));
        // Each 1.5 s hold uses the radio once: the first gives the dispatcher's hint and the
        // second only static.
        Stage.Run("key", "E 1.5");
        Assert.Contains("TELSİZ · Merkez: ", Stage.Screen);
        Stage.Run("key", "E 1.5");
        Assert.Contains("Telsizde sadece cızırtı", Stage.Screen);
    }

    [Fact]
    public void TheVendingMachineChargesTheFlashlightAndSellsForBusCash()
    {
        var bus = SonDurakStage.HostRound();
        // With the cabin lights off the flashlight drains during the three seconds it is on, so
        // the machine's recharge to exactly 1 can be seen.
        bus.LightsOn.Value = false;   // nothing charges the flashlight but the machine
        Stage.Run("press", "F");
        Stage.Run("wait", "3");
        Stage.Run("press", "F");
        Assert.True(Me.Battery < 0.99f);
        SonDurakStage.Face(new Vector3(-0.2f, 0.05f, 3.3f), Station(StationType.Vending));
        // A 2.6 s hold at the machine charges the flashlight fully.
        Stage.Run("key", "E 2.6");
        Assert.Equal(1f, Me.Battery);
        Assert.Contains("Fener doldu.", Stage.Screen);
        bus.Money.Value = 50;
        // G opens the machine's menu, where Digit1 buys a battery for 10₺ from the bus cash: 50
        // becomes 40.
        Stage.Run("press", "G");
        Assert.Contains("[1] Pil  —  10₺", Stage.Screen);
        Stage.Run("press", "Digit1");
        Assert.Equal(40, bus.Money.Value);
        Assert.Equal(1, Shop.BagCount(Me.Bag.Value, (int)ItemType.Battery));
        // Once G has closed the menu, Digit2 buys nothing and only selects bag slot 1.
        Stage.Run("press", "G");
        Assert.False(GameUI.VendingOpen);
        Stage.Run("press", "Digit2");
        Assert.Equal(40, bus.Money.Value);
        Assert.Equal(1, Me.SelectedItem);
    }

    [Fact]
    public void TheVendingMachineWantsCashRoomPowerAWoundAndACustomerAtHand()
    {
        var bus = SonDurakStage.HostRound();
        SonDurakStage.Face(new Vector3(-0.2f, 0.05f, 3.3f), Station(StationType.Vending));
        Stage.Run("press", "G");
        // Five is below the battery's 10₺ price, so the purchase is refused with the price in the
        // message.
        bus.Money.Value = 5;
        Stage.Run("press", "Digit1");
        Assert.Contains("Kasada yeterli para yok (10₺ lazım).", Stage.Screen);
        bus.Money.Value = 100;
        // A bag already holding three batteries turns down a fourth, even with 100 in the cash.
        Me.Bag.Value = Shop.BagSet(0, (int)ItemType.Battery, 3);
        Stage.Run("press", "Digit1");
        Assert.Contains("Çantanda zaten 3 Pil var.", Stage.Screen);
        // Digit7 buys the medkit: it is refused at full health and, at one health point, heals one
        // point and costs MedkitPrice.
        Stage.Run("press", "Digit7");
        Assert.Contains("Yaralı değilsin.", Stage.Screen);
        Me.Health.Value = 1;
        Stage.Run("press", "Digit7");
        Assert.Equal(2, Me.Health.Value);
        Assert.Equal(100 - BusState.MedkitPrice, bus.Money.Value);

        // With the power out the machine's prompt and menu purchases both report the dark screen.
        EpisodeDirector.Instance.PowerOut.Value = true;
        Stage.Run("frames", "1");
        Assert.Equal("Otomatın ekranı karanlık (akım yok)", Me.CurrentPrompt);
        Stage.Run("press", "Digit2");
        Assert.Contains("Otomatın ekranı karanlık (akım yok).", Stage.Screen);
        EpisodeDirector.Instance.PowerOut.Value = false;
        // The player steps away from the machine and then calls BuyRpc(11) directly; the cash
        // stays at 80 and the bag still holds the same three batteries.
        SonDurakStage.Face(new Vector3(0f, 0.05f, -3f), Vector3.zero);
        bus.BuyRpc(11);
        Assert.Equal(80, bus.Money.Value);
        Assert.Equal(Shop.BagSet(0, (int)ItemType.Battery, 3), Me.Bag.Value);
    }

    [Fact]
    public void TheDepotShopSellsItemsUpgradesAndOutfitsForCoins()
    {
        // Starts the game and hosts without HostRound; the B key opens the coin shop only in this
        // state (after Enter it no longer does).
        SonDurakStage.Start();
        GameBootstrap.Instance.HostLocal();
        Stage.Run("frames", "5");
        var bus = BusState.Instance;
        Shop.Coins = 500;
        Stage.Run("press", "B");
        // Each click buys the item drawn with that exact price label, so the coin total goes down
        // by 15 + 180 + 90 = 285, from 500 to 215.
        Stage.Run("click", "AL · 15 coin");
        Assert.Equal(1, Shop.BagCount(Me.Bag.Value, (int)ItemType.Battery));
        Stage.Run("wait", "0.5");
        // The tab buttons switch the shop's page before the next price label is clicked; the
        // half-second waits come before each tab click.
        Stage.Run("click", "OTOBÜS");
        Stage.Run("click", "AL · 180 coin");
        Assert.True(bus.HasUpgrade(Upgrade.Cctv));
        Stage.Run("wait", "0.5");
        Stage.Run("click", "KOZMETİK");
        Stage.Run("click", "AL · 90 coin");
        // The outfit bought from the cosmetics page shows up as outfit 4 on the local player.
        Assert.Equal(4, Me.Outfit.Value);
        Assert.Equal(500 - 15 - 180 - 90, Shop.Coins);
        Stage.Run("press", "B");
        Assert.False(GameUI.ShopOpen);
        // After Enter, B leaves the shop closed.
        Stage.Run("press", "Enter");
        Stage.Run("press", "B");
        Assert.False(GameUI.ShopOpen);
    }

    [Fact]
    public void ShopRulesForCoinsOwnershipTheNazarAndBagCounts()
    {
        Shop.Coins = 300;
        // Armor takes 220 of the 300 coins (80 remain); buying it again is refused because it is
        // owned, and CCTV at 180 is refused because 80 does not cover it.
        Assert.True(Shop.BuyUpgrade(Upgrade.Armor));
        Assert.False(Shop.BuyUpgrade(Upgrade.Armor));
        Assert.False(Shop.BuyUpgrade(Upgrade.Cctv));
        Assert.Equal(80, Shop.Coins);
        // Outfit 0 cannot be bought, and of outfits 1 and 2 only the first succeeds.
        Assert.False(Shop.BuyOutfit(0));
        Assert.True(Shop.BuyOutfit(1));
        Assert.False(Shop.BuyOutfit(2));
        // Choosing an outfit that is not owned leaves the value read back at 0.
        Shop.Outfit = 2;
        Assert.Equal(0, Shop.Outfit);
        Shop.Coins = 120;
        Assert.True(Shop.BuyUpgrade(Upgrade.Nazar));
        // With the nazar unequipped, the active mask holds only Armor's bit even though the nazar
        // is owned.
        Shop.NazarEquipped = false;
        Assert.Equal(1 << (int)Upgrade.Armor, Shop.ActiveUpgradeMask);
        // Setting item 2 to 9 stores 3, so one bag holds two of item 1 and three of item 2: the
        // total is 2 + 3 = 5.
        int bag = Shop.BagSet(Shop.BagSet(0, 1, 2), 2, 9);
        Assert.Equal(3, Shop.BagCount(bag, 2));
        Assert.Equal(5, Shop.BagTotal(bag));
    }

    // ---------- bag, flashlight, tools ----------

    [Fact]
    public void BagItemsAreUsedWithTheirNumberAndQ()
    {
        var bus = SonDurakStage.HostRound();
        int bag = 0;
        // One of every item, so each Use below has something to take.
        for (int i = 0; i < Shop.ItemCount; i++) bag = Shop.BagSet(bag, i, 1);
        Me.Bag.Value = bag;
        // Lights off, a broken engine and 30 damage give the fuse and the repair kit a job; the
        // kit mends the engine and takes the damage down to 10.
        bus.LightsOn.Value = false;
        bus.EngineBroken.Value = true;
        bus.Damage.Value = 30f;
        Use(1);
        Assert.Contains("Fenere yeni pil taktın.", Stage.Screen);
        Use(2);
        Assert.True(bus.LightsOn.Value);
        Use(3);
        Assert.False(bus.EngineBroken.Value);
        Assert.Equal(10f, bus.Damage.Value, 1);
        Use(5);
        Assert.True(Me.IsSalted);
        Use(6);
        Assert.True(Me.UvOn.Value);
        // Outside a chase the crate is not used and stays as the bag's only item.
        Use(4);
        Assert.Contains("Sandık kovalamada işe yarar", Stage.Screen);
        Assert.Equal(Shop.BagSet(0, (int)ItemType.Crate, 1), Me.Bag.Value);
    }

    [Fact]
    public void ItemsThatCannotHelpStayInTheBag()
    {
        // Hosted without a round, the fuse is refused because there is no trip under way.
        SonDurakStage.Start();
        GameBootstrap.Instance.HostLocal();
        Stage.Run("frames", "5");
        int bag = Shop.BagSet(Shop.BagSet(0, (int)ItemType.Fuse, 1), (int)ItemType.RepairKit, 1);
        Me.Bag.Value = bag;
        Use(2);
        Assert.Contains("Sigortayı seferde kullan.", Stage.Screen);
        // After Enter and a power cut, the fuse is still refused, this time because there is no
        // power at all.
        Stage.Run("press", "Enter");
        EpisodeDirector.Instance.PowerOut.Value = true;
        Use(2);
        Assert.Contains("Akım hiç yok; sigorta burada işe yaramaz.", Stage.Screen);
        Use(3);
        Assert.Contains("Tamir edilecek bir şey yok.", Stage.Screen);
        Use(1);
        Assert.Contains("Çantanda Pil yok.", Stage.Screen);
        // None of the refused uses took anything from the bag.
        Assert.Equal(bag, Me.Bag.Value);
    }

    [Fact]
    public void TheFlashlightRunsDownItsBatteryWhichChargesFourTimesFasterSeated()
    {
        var bus = SonDurakStage.HostRound();
        bus.LightsOn.Value = false;   // no charging
        Stage.Run("press", "F");
        Assert.True(Me.Head.Find("Fener").GetComponent<Light>().enabled);
        // Battery's setter is not public, so reflection sets it to 0.005, little enough to run out
        // within the 1.5 s wait.
        typeof(PlayerController).GetProperty("Battery").SetValue(Me, 0.005f);
        Stage.Run("wait", "1.5");
        Assert.False(Me.FlashOn.Value);
        Assert.Contains("Fenerin söndü!", Stage.Screen);
        // F cannot light a flashlight with a flat battery.
        Stage.Run("press", "F");
        Assert.False(Me.FlashOn.Value);
        Assert.Contains("Fenerin pili bitti.", Stage.Screen);

        // Charging is measured twice over one second each: first standing, then seated on seat 5,
        // and the seated gain must be four times the standing gain to one decimal.
        bus.LightsOn.Value = true;
        float b0 = Me.Battery;
        Stage.Run("wait", "1");
        float standing = Me.Battery - b0;
        SonDurakStage.Face(new Vector3(0f, 0.05f, 0.3f), BusBuilder.SeatPosition(5) + new Vector3(0f, 0.55f, 0f));
        Stage.Run("press", "E");
        b0 = Me.Battery;
        Stage.Run("wait", "1");
        Assert.Equal(4f, (Me.Battery - b0) / standing, 1);
    }

    [Fact]
    public void EachRoleHasItsTool()
    {
        var bus = SonDurakStage.HostRound();
        // The driver's T only gives a hint about using it from the driver seat.
        Stage.Run("press", "T");   // the driver's high beam is for the wheel
        Assert.Contains("Uzun far: şoför koltuğundayken [T].", Stage.Screen);

        Me.Role.Value = (int)RoleType.Conductor;
        Stage.Run("press", "T");
        Assert.True(Me.UvOn.Value);
        // A second T from the conductor is pressed before the role changes.
        Stage.Run("press", "T");

        Me.Role.Value = (int)RoleType.Lookout;
        // The lookout's tool acts only while T is held: half a second of holding narrows the
        // camera below 30°.
        Stage.Run("key", "T 0.5");
        Assert.True(Me.Cam.fieldOfView < 30f);

        Me.Role.Value = (int)RoleType.Mechanic;
        bus.EngineHeat.Value = 80f;
        SonDurakStage.Face(new Vector3(0f, 0.05f, -4.6f), Station(StationType.Engine));
        Stage.Run("press", "T");
        // The mechanic's T at the engine brings 80 heat down to 0 and announces it.
        Assert.Equal(0f, bus.EngineHeat.Value, 1);
        Assert.Contains("radyatöre su döktü", Stage.Screen);
    }

    [Fact]
    public void TheMechanicIsQuickerButHisWaterNeedsTheEngineAndTime()
    {
        var bus = SonDurakStage.HostRound();
        var engine = BusStation.ByType[StationType.Engine];
        var mate = Mate(1, new Vector3(0f, 0f, -1.5f));
        mate.Health.Value = 1;
        // Base holds are 1.5 s at the engine and 3.5 s on a wounded mate; the mechanic's are 0.7 s
        // and 1.5 s.
        Assert.Equal(1.5f, engine.HoldDuration(Me));
        Assert.Equal(3.5f, mate.HoldDuration(Me));
        Me.Role.Value = (int)RoleType.Mechanic;
        Assert.Equal(0.7f, engine.HoldDuration(Me));
        Assert.Equal(1.5f, mate.HoldDuration(Me));

        // Away from the engine, T only says where to go.
        Stage.Run("press", "T");
        Assert.Contains("motor kapağının (arka) yanına git", Stage.Screen);
        SonDurakStage.Face(new Vector3(0f, 0.05f, -4.6f), Station(StationType.Engine));
        // The first T at the engine uses the water while heat is still at its start value; after
        // heat is raised to 80, the next T finds the can empty and the heat stays above 75.
        Stage.Run("press", "T");
        bus.EngineHeat.Value = 80f;
        Stage.Run("press", "T");
        Assert.Contains("Su bidonu boş.", Stage.Screen);
        Assert.True(bus.EngineHeat.Value > 75f);
    }

    // ---------- seats, requests ----------

    [Fact]
    public void PlayersSitInSeatsAndKeepTheRearWatch()
    {
        SonDurakStage.HostRound();
        // Aiming just above seat 4 and pressing E sits the player there; pressing E while seated
        // stands them up again (seat -1).
        SonDurakStage.Face(new Vector3(0f, 0.05f, 0.3f), BusBuilder.SeatPosition(4) + new Vector3(0f, 0.55f, 0f));
        Stage.Run("press", "E");
        Stage.Run("frames", "1");
        Assert.Equal(4, Me.Seat.Value);
        Assert.StartsWith("Oturuyorsun", Me.CurrentPrompt);
        Stage.Run("press", "E");
        Assert.Equal(-1, Me.Seat.Value);

        // E at the rear watch moves the player to RearWatchSpot, and the flashlight still works
        // while watching.
        SonDurakStage.Face(new Vector3(0f, 0.05f, -4.6f), Station(StationType.RearWatch));
        Stage.Run("press", "E");
        Assert.True(Me.Watching.Value);
        Assert.Equal(PlayerController.RearWatchSpot.z, Me.transform.position.z, 2);
        Stage.Run("press", "F");
        Assert.True(Me.FlashOn.Value);
        Stage.Run("press", "E");
        Assert.False(Me.Watching.Value);
    }

    [Fact]
    public void APassengersSeatIsGivenUpAndCannotBeTaken()
    {
        SonDurakStage.HostRound();
        SonDurakStage.Face(new Vector3(0f, 0.05f, 1.6f), BusBuilder.SeatPosition(3) + new Vector3(0f, 0.55f, 0f));
        Stage.Run("press", "E");
        Assert.Equal(3, Me.Seat.Value);
        // A passenger spawned on the player's seat displaces the player, and TrySit on that seat
        // then fails with a message.
        Seated(3);
        Assert.Equal(-1, Me.Seat.Value);
        Me.TrySit(3);
        Stage.Run("frames", "1");
        Assert.Equal(-1, Me.Seat.Value);
        Assert.Contains("Koltuk dolu.", Stage.Screen);
    }

    /// <summary>Drives into a stretch without an episode with a seated passenger bound for the next stop,
    /// the next 18% roll already won (seeded), until the passenger asks.</summary>
    static Passenger AskingPassenger(BusState bus, int traits)
    {
        Drive();
        // First segment from 1 to 6 with no planned episode; First throws if the route plans one
        // on all of them.
        int seg = Enumerable.Range(1, 6).First(s => Route.Plan(bus.Seed.Value)[s] == EpisodeType.None);
        // Starting 370 m before that segment's stop and driving with W for two seconds stays short
        // of it, so any request comes mid-route.
        bus.ServerTeleport(BusState.StopDistance(seg) - 370f, seg);
        var asker = Seated(4, seg, traits);
        // A fixed seed and a check time of 0 make the next request roll happen at once and always
        // give the same result.
        SetField(bus, "rng", new System.Random(14));
        SetField(bus, "reqNextCheck", 0f);
        Stage.Run("key", "W 2");
        return asker;
    }

    [Fact]
    public void APassengerAsksToGetOffMidRouteAndTipsWhenLetOff()
    {
        var bus = SonDurakStage.HostRound();
        var asker = AskingPassenger(bus, 0);
        Assert.Contains(asker.DisplayName + ": \"", Stage.Screen);
        Assert.Contains("(Dur ve kapıyı aç)", Stage.Screen);
        int money = bus.Money.Value;
        // Two seconds on S stop the bus, then F from the driver seat lets the asker off: they turn
        // to Leaving and the cash grows by RequestTip.
        Stage.Run("key", "S 2");
        Stage.Run("press", "F");
        Stage.Run("frames", "2");
        Assert.Equal(PassengerState.Leaving, asker.CurrentState);
        Assert.Equal(money + BusState.RequestTip, bus.Money.Value);
    }

    [Fact]
    public void AMimicsRequestIsATrap()
    {
        var bus = SonDurakStage.HostRound();
        // The same request from a passenger with GlowEyes, once let off, leaves an Uninvited
        // passenger behind and a warning.
        AskingPassenger(bus, (int)Trait.GlowEyes);
        Stage.Run("key", "S 2");
        Stage.Run("press", "F");
        Stage.Run("frames", "2");
        Assert.Contains(Passenger.All, p => Traits.Has(p.TraitBits.Value, Trait.Uninvited));
        Assert.Contains("O yolcu değildi.", Stage.Screen);
    }

    [Fact]
    public void TheLastPassengerAsksToWaitForAFriendWhoComesRunning()
    {
        var bus = SonDurakStage.HostRound();
        bus.ServerTeleport(BusState.StopDistance(2), 2);
        Stage.Run("frames", "2");
        // Every passenger is despawned, so the request below can only come from the last-passenger
        // case.
        foreach (var p in Passenger.All.ToArray()) p.NetworkObject.Despawn(true);   // the stop is empty
        // With seed 14 the roll when the door opens asks to wait for a friend, who arrives within
        // the next seven seconds and belongs to stop 2.
        SetField(bus, "rng", new System.Random(14));
        bus.DoorOpen.Value = true;
        Stage.Run("wait", "1");
        Assert.Contains("Arkadaşım da geliyor", Stage.Screen);
        Stage.Run("wait", "7");
        Assert.Contains("Arkadaşı nefes nefese geldi.", Stage.Screen);
        Assert.Contains(Passenger.All, p => p.StopIndex.Value == 2);
    }

    // ---------- the bus: weather, mirrors, CCTV, nazar ----------

    [Fact]
    public void RainFallsAndTheWipersSweep()
    {
        var bus = SonDurakStage.HostRound();
        var weather = Stage.Find<Weather>();
        var rain = weather.transform.Find("Yagmur").GetComponent<MeshRenderer>();
        var wiper = weather.transform.Find("Silecek");
        // Clear weather hides the rain mesh within 1.5 s.
        bus.Weather.Value = Weather.Clear;
        Stage.Run("wait", "1.5");
        Assert.False(rain.enabled);
        bus.Weather.Value = Weather.Rain;
        bool swept = false;
        // 30 samples six frames apart cover three seconds of rain; one wiper angle under 60° is
        // enough to show it moved.
        for (int i = 0; i < 30; i++)
        {
            Stage.Run("frames", "6");
            swept |= wiper.localEulerAngles.z < 60f;
        }
        Assert.True(rain.enabled);
        Assert.True(swept);
    }

    [Fact]
    public void MirrorsShowTheRoadOnlyToThoseUpFront()
    {
        SonDurakStage.HostRound();
        var cams = UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None);
        var inner = cams.First(c => c.name == "DikizAynasiKamera");
        var side = cams.First(c => c.name == "SolAynaKamera");
        // The inner mirror's glass shows its camera's render texture, flipped by an x scale of -1.
        var glass = GameObject.live.First(g => g.name == "DikizAynasiCam").GetComponent<Renderer>().sharedMaterial;
        Assert.Same(inner.targetTexture, glass.mainTexture);
        Assert.Equal(-1f, glass.mainTextureScale.x);

        // A red fog color marks when a mirror camera copies the fog: the inner mirror does so only
        // for a player at the front looking forward, and the side mirror only once the player
        // drives.
        RenderSettings.fogColor = Color.red;
        SonDurakStage.Face(new Vector3(0f, 0.05f, -3f), new Vector3(0f, 1.6f, -6f));
        Assert.NotEqual(Color.red, inner.backgroundColor);
        SonDurakStage.Face(new Vector3(0f, 0.05f, 3f), new Vector3(0f, 1.6f, 6f));
        Assert.Equal(Color.red, inner.backgroundColor);
        Assert.NotEqual(Color.red, side.backgroundColor);
        Drive();
        Stage.Run("frames", "2");
        Assert.Equal(Color.red, side.backgroundColor);
    }

    [Fact]
    public void TheBigCameraScreenShowsTheCabinWhileDrivingUnlessThePowerIsOut()
    {
        var bus = SonDurakStage.HostRound();
        var b = Stage.Find<BusBuilder>();
        Assert.False(b.cctvCamera.enabled);
        // Setting the CCTV bit turns the cabin camera on; a power cut turns it off and blacks out
        // the screen's emission.
        bus.Upgrades.Value = 1 << (int)Upgrade.Cctv;
        Stage.Run("frames", "2");
        Assert.True(b.cctvCamera.enabled);
        Assert.Same(b.cctvCamera.targetTexture, b.cctvScreen.sharedMaterial.mainTexture);
        EpisodeDirector.Instance.PowerOut.Value = true;
        Stage.Run("frames", "2");
        Assert.False(b.cctvCamera.enabled);
        Assert.Equal(Color.black, b.cctvScreen.sharedMaterial.GetColor("_EmissionColor"));
    }

    [Fact]
    public void TheNazarTakesOneBlowForTheCrewAndCracks()
    {
        var bus = SonDurakStage.HostRound();
        var b = Stage.Find<BusBuilder>();
        // The nazar bit makes the nazar object show; the first hurt leaves health at 2 and cracks
        // it, and the next hurt lands.
        bus.Upgrades.Value = 1 << (int)Upgrade.Nazar;
        Stage.Run("frames", "2");
        Assert.True(b.nazar.gameObject.activeSelf);
        Hurt();
        Stage.Run("frames", "2");
        Assert.Equal(2, Me.Health.Value);
        Assert.True(b.nazarCrack.activeSelf);
        Assert.Contains("nazarlık ÇATLADI!", Stage.Screen);
        Hurt();
        Assert.Equal(1, Me.Health.Value);
    }

    // ---------- death ----------

    [Fact]
    public void TheDeadWatchMatesHauntAndBoardAgainAtAStop()
    {
        var bus = SonDurakStage.HostRound();
        // Two mates give the dead player someone to watch: the first is watched at once, and a
        // click moves to the second.
        var first = Mate(1, new Vector3(0.5f, 0f, -2f));
        var second = Mate(2, new Vector3(-0.5f, 0f, 2f));
        Hurt();
        Hurt();
        Stage.Run("frames", "2");
        Assert.True(Me.IsDead);
        Assert.Contains("ÖLDÜN", Stage.Screen);
        Assert.Equal(first.DisplayName, Me.SpectateName);
        Stage.Run("clickat", "10 10");
        Assert.Equal(second.DisplayName, Me.SpectateName);
        // E while dead leaves a handprint object and starts a cooldown of over four seconds.
        Stage.Run("press", "E");
        Stage.Run("wait", "0.1");
        Assert.Contains(GameObject.live, g => g.name == "ElIzi");
        Assert.True(Me.GhostCooldown > 4f);

        // Reaching stop 0 and opening the door brings the dead player back inside the bus.
        bus.Distance.Value = BusState.StopDistance(0);
        Stage.Run("frames", "2");
        bus.DoorOpen.Value = true;
        Stage.Run("frames", "2");
        Assert.False(Me.IsDead);
        Assert.True(BusBuilder.IsInside(Me.transform.position));
        Assert.Contains("durakta otobüse bindi", Stage.Screen);
    }

    [Fact]
    public void AloneTheDeadWakeOnTheBackSeatUntilTheChancesRunOut()
    {
        var bus = SonDurakStage.HostRound();
        // Hard allows one wake-up: the first death ends in the back seat after four seconds with a
        // cash penalty, and the second ends the round with everyone dead.
        bus.Diff.Value = Difficulty.Hard;   // one chance
        Hurt();
        Hurt();
        Stage.Run("wait", "4");
        Assert.False(Me.IsDead);
        Assert.Contains("Arka koltukta uyandın... Bir daha olursa uyanamayacaksın. (-15₺)", Stage.Screen);
        Hurt();
        Hurt();
        Stage.Run("frames", "2");
        Assert.Equal(GamePhase.Finished, bus.CurrentPhase);
        Assert.Equal("Hepiniz öldünüz.", bus.EndReason.Value.ToString());
    }

    // ---------- papers, help and the development build ----------

    [Fact]
    public void YShowsTheRulesSheetAndF1TheHelp()
    {
        SonDurakStage.HostRound();
        // Y and F1 each toggle their sheet: a second press closes it.
        Stage.Run("press", "Y");
        Assert.Contains("HAT 13 GECE SEFERİ YÖNETMELİĞİ", Stage.Screen);
        Assert.Contains("1.  " + Traits.Rules[0], Stage.Screen);
        Stage.Run("press", "Y");
        Assert.DoesNotContain("YÖNETMELİĞİ", Stage.Screen);
        Stage.Run("press", "F1");
        Assert.Contains("BİLET KONTROLÜ", Stage.Screen);
        Stage.Run("press", "F1");
        Assert.DoesNotContain("[F1] kapat", Stage.Screen);
    }

    [Fact]
    public void TheDevelopmentBuildLogsMutesAndAnswersTheDebugKeys()
    {
        var bus = SonDurakStage.HostRound();
        var ep = EpisodeDirector.Instance;
        // Without the debug build F8 leaves god mode off.
        Stage.Run("press", "F8");
        Assert.False(EpisodeDirector.GodMode);

        Debug.isDebugBuild = true;
        // One frame with the debug build on mutes the audio; F12 brings the sound back.
        Stage.Run("frames", "1");
        Assert.Equal(0f, AudioListener.volume);
        Stage.Run("press", "F12");
        Assert.True(AudioListener.volume > 0f);
        Stage.Run("press", "F8");
        Assert.True(EpisodeDirector.GodMode);
        // The god-mode message is written to test_log.txt in the persistent data folder.
        Assert.Contains("MESAJ [Test] Ölümsüzlük AÇIK",
            File.ReadAllText(Path.Combine(Application.persistentDataPath, "test_log.txt")));
        // F10 drops health to 1; F7 moves the bus to 45 m before stop 0; F5 puts it in a segment
        // with a planned episode.
        Stage.Run("press", "F10");
        Assert.Equal(1, Me.Health.Value);
        Stage.Run("press", "F7");
        Assert.Equal(BusState.StopDistance(0) - 45f, bus.Distance.Value, 0);
        Stage.Run("press", "F5");   // just before the next planned episode
        Assert.NotEqual(EpisodeType.None, Route.Plan(bus.Seed.Value)[Route.SegmentAt(bus.Distance.Value)]);
        // F11 turns the autopilot on and logs the player's state.
        Stage.Run("press", "F11");
        Assert.True(bus.DebugAutopilot);
        Assert.Contains("OYUNCU dışarıda=False şoför=True konum=(0.00, ",
            File.ReadAllText(Path.Combine(Application.persistentDataPath, "test_log.txt")));
        // Waits up to 20 half-second steps, ten seconds, for the autopilot to reach the episode.
        for (int i = 0; i < 20 && !ep.Active; i++) Stage.Run("wait", "0.5");
        Assert.True(ep.Active);
        Stage.Run("press", "F9");
        Assert.False(ep.Active);
        // The private recent list is read by reflection; after F6 it holds exactly one event.
        var events = (System.Collections.IList)typeof(HorrorDirector).GetField("recent", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(HorrorDirector.Instance);
        Stage.Run("press", "F6");
        Assert.Single(events);
    }
}
