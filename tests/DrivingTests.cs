/*
 * Drives the bus game through a scripted harness: `Stage.Run` feeds keys, mouse moves, clicks,
 * frames and waits, and `Stage.Until` polls a condition with a time limit. Each test hosts a
 * round, then drives it through the real controls or writes `BusState` network variables directly.
 * It then checks both the replicated values and the text on screen. Helpers walk the local player
 * to the seat or the hood, spawn passengers with their server state preset, and search seeds for a
 * route with a fork. The constructor and `Dispose` bracket each test around a fresh PlayerPrefs
 * directory.
 */
using System;
using System.IO;
using System.Linq;
using SonDurak;
using Unity.Netcode;
using UnityEngine;
using Xunit;

/// <summary>The driver seat and the round on the road: driving, stops and fares, tickets and traits, forks,
/// traffic and damage, the engine, being left behind, and the end-of-round report. Each test runs on its own
/// PlayerPrefs file (coins, endings and nights of a first run); the shared one is given back afterwards.</summary>
public class DrivingTests : IDisposable
{
    /// <summary>
    /// Name of the environment variable read for the PlayerPrefs location; the constructor and
    /// `Dispose` swap it.
    /// </summary>
    const string PrefsPath = "UNITY_PERSISTENT_DATA_PATH";
    /// <summary>
    /// Captured when the instance is built, before the constructor body redirects the variable. If
    /// the variable was unset this is null, and `Dispose` then removes it again.
    /// </summary>
    readonly string shared = Environment.GetEnvironmentVariable(PrefsPath);

    public DrivingTests()
    {
        // Flushes pending prefs while the variable still names the shared location, so those
        // values are not written into the new temporary directory.
        PlayerPrefs.Save();
        // `CreateTempSubdirectory` makes a new uniquely named directory on every call. Each test
        // therefore starts with no saved coins, endings or unlocked nights, which the coin and
        // night assertions below depend on.
        Environment.SetEnvironmentVariable(PrefsPath, Directory.CreateTempSubdirectory("driving").FullName);
    }

    /// <summary>
    /// xUnit builds a new instance for every test and disposes it afterwards, so the shared path
    /// comes back after each test.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable(PrefsPath, shared);

    static PlayerController Me => PlayerController.Local;

    /// <summary>Turns the local player's view (yaw right, pitch down, in degrees) with the mouse.</summary>
    static void Turn(float yaw, float pitch)
    {
        // The mouse command takes raw deltas, so degrees are divided by the sensitivity. For
        // example, with sensitivity 2 a 10° yaw becomes a delta of 5.
        float s = GameUI.MouseSensitivity;
        // Pitch is negated because a positive argument means looking down, and it is flipped again
        // when the Y axis is inverted. The invariant format keeps a dot as the decimal separator
        // whatever the culture.
        Stage.Run("mouse", FormattableString.Invariant($"{yaw / s} {-pitch / s * (GameSettings.InvertY ? -1f : 1f)}"));
    }

    /// <summary>Holds W until the prompt in front of the player holds the text.</summary>
    static void WalkTo(string prompt)
    {
        // At most 60 steps of 0.1 s, about 6 s of walking, stopping as soon as the prompt text
        // appears.
        for (int i = 0; i < 60 && !Me.CurrentPrompt.Contains(prompt); i++) Stage.Run("key", "W 0.1");
        // Fails the test if the prompt was never reached in those steps.
        Assert.Contains(prompt, Me.CurrentPrompt);
    }

    /// <summary>Walks from the spawn point up the aisle to the driver seat and sits with E.</summary>
    static void TakeTheWheel()
    {
        // Walks forward from spawn first; the turn then aims 8° left and 12° down toward the seat.
        Stage.Run("key", "W 1.2");
        Turn(-8f, 12f);
        WalkTo("Şoför koltuğuna otur");
        // E acts on whatever the current prompt offers, which `WalkTo` just confirmed is the seat.
        Stage.Run("press", "E");
    }

    /// <summary>The local player is at the wheel (the seat itself is the first test's).</summary>
    static BusState AtTheWheel()
    {
        var bus = SonDurakStage.HostRound();
        // Sets the driver directly instead of walking, so only the first test depends on the walk
        // to the seat.
        bus.DriverClientId.Value = Me.OwnerClientId;
        // Two frames let the driver change reach the controller before keys are sent.
        Stage.Run("frames", "2");
        return bus;
    }

    /// <summary>A passenger spawned the way the bus spawns them.</summary>
    static Passenger Spawn(Vector3 at, Action<Passenger> setup)
    {
        var go = UnityEngine.Object.Instantiate(GameBootstrap.Instance.passengerPrefab, at, Quaternion.identity);
        var p = go.GetComponent<Passenger>();
        // Setup runs before `Spawn`, so the passenger's server state is already in place when the
        // object is replicated.
        setup(p);
        // The `true` argument is Netcode's destroy-with-scene flag.
        go.GetComponent<NetworkObject>().Spawn(true);
        return p;
    }

    [Fact]
    public void TheDriverSeatTakesTheWheelForThrottleSteeringDoorHornAndHighBeam()
    {
        var bus = SonDurakStage.HostRound();
        TakeTheWheel();
        Assert.True(Me.IsDriving);
        Assert.Contains("W/S gaz-fren", Stage.Screen);

        // Two seconds of W must build more than 5 speed and 4 distance.
        Stage.Run("key", "W 2");
        Assert.True(bus.Speed.Value > 5f && bus.Distance.Value > 4f);
        Stage.Run("key", "D 1");
        float right = bus.BusX.Value;
        Assert.True(right > 0.5f);
        // Steering left for twice as long must bring the bus back past where right steering left
        // it, by at least 1.
        Stage.Run("key", "A 2");
        Assert.True(bus.BusX.Value < right - 1f);
        Stage.Run("key", "S 2");
        // Two seconds of S must bring speed to exactly zero, so braking clamps at zero and does
        // not reverse.
        Assert.Equal(0f, bus.Speed.Value);

        Stage.Run("press", "T");
        Assert.True(bus.HighBeam.Value);
        Assert.Contains("Uzun far: AÇIK", Stage.Screen);
        Stage.Run("press", "Space");
        Assert.Equal(1, bus.ServerHornCount);
        Stage.Run("press", "F");
        Assert.True(bus.DoorOpen.Value);
        Stage.Run("press", "E");
        // `ulong.MaxValue` is the value meaning nobody is driving.
        Assert.Equal(ulong.MaxValue, bus.DriverClientId.Value);
        Assert.False(Me.IsDriving);
    }

    [Fact]
    public void AtAStopTheDoorCallsTheQueueInAndTheFareIsPaidAtTheTicketCheck()
    {
        var bus = AtTheWheel();
        // Eight metres short of stop 0 must already count as being at the stop.
        bus.Distance.Value = BusState.StopDistance(0) - 8f;
        Stage.Run("frames", "2");
        Assert.True(bus.AtStop.Value);
        Assert.Contains("DURAKTASINIZ", Stage.Screen);
        Stage.Run("press", "F");
        // Opening the door calls the waiting queue; one of them must reach the door within 12 s.
        Stage.Until(() => Passenger.All.Any(p => p.CurrentState == PassengerState.AtDoor), 12f);
        var rider = Passenger.All.First(p => p.CurrentState == PassengerState.AtDoor);

        // Aims 0.9 m above the rider's feet so the rider is under the crosshair.
        SonDurakStage.LookAt(rider.transform.position + Vector3.up * 0.9f);
        Stage.Run("press", "E");
        Assert.Contains("BİLET  ·  " + rider.DisplayName, Stage.Screen);
        Stage.Run("press", "R");
        Assert.Equal(PassengerState.Boarding, rider.CurrentState);
        // The fare counts as collected even for a mimic, but only a non-mimic adds money.
        Assert.Equal(1, bus.FaresCollected.Value);
        Assert.Equal(rider.IsMimic ? 0 : BusState.Fare, bus.Money.Value);
        Stage.Until(() => rider.CurrentState == PassengerState.Seated, 8f);
        // Once seated, the rider stands exactly on the position of the seat index assigned when
        // boarding.
        Assert.Equal(BusBuilder.SeatPosition(rider.SeatIndex), rider.transform.position);
    }

    [Fact]
    public void RidersGetOffAtTheirStopAndPassingAStopLeavesTheQueueAndStrandsTheRest()
    {
        var bus = AtTheWheel();
        var off = Spawn(BusBuilder.SeatPosition(0), p => p.ServerSetupSeated(0, 0, 0, 11));
        var stuck = Spawn(BusBuilder.SeatPosition(1), p => p.ServerSetupSeated(1, 0, 0, 12));
        bus.Distance.Value = BusState.StopDistance(0) - 8f;
        Stage.Run("frames", "2");
        var queue = Passenger.All.Where(p => p.CurrentState == PassengerState.Waiting).ToList();
        Assert.NotEmpty(queue);

        // Both seated riders are set up alike, but one press releases only one of them.
        Stage.Run("press", "F");                         // the first rider for this stop gets off before anyone is called
        Stage.Run("wait", "1");
        Assert.Equal(PassengerState.Leaving, off.CurrentState);
        Assert.Equal(PassengerState.Seated, stuck.CurrentState);
        Assert.All(queue, p => Assert.Equal(PassengerState.Waiting, p.CurrentState));

        Stage.Run("press", "F");
        bus.Speed.Value = 12f;                           // the bus leaves before the others are through
        Stage.Until(() => bus.NextStop.Value == 1, 4f);
        // A rider still aboard when the bus passes the stop has its destination moved on to the
        // next stop.
        Assert.Equal(1, stuck.Dest);
        Assert.All(queue, p => Assert.Equal(PassengerState.Refused, p.CurrentState));
        // Each refused non-mimic costs 5, plus 5 for the stranded rider. For example, a queue of
        // three with one mimic gives -10 - 5 = -15.
        Assert.Equal(-5 * queue.Count(p => !p.IsMimic) - 5, bus.Money.Value);
        Assert.Contains("1 yolcu inemedi", Stage.Screen);
    }

    [Fact]
    public void TheTicketOfAnAnomalyShowsItsFlawAndRefusingItAtTheDoorPays()
    {
        var bus = AtTheWheel();
        var p = Spawn(Passenger.InspectSpot, q => q.ServerSetupAtDoor(3, (int)Trait.BadTicket, 77, 0));
        Stage.Run("frames", "2");
        SonDurakStage.LookAt(p.transform.position + Vector3.up * 0.9f);
        Stage.Run("frames", "1");
        Assert.Contains("[G] İN (reddet)", Me.CurrentPrompt);
        Stage.Run("press", "E");
        // Gathers the GUI text from the item starting with "BİLET" together with the one after it,
        // so both lines of the ticket are searched.
        string ticket = string.Join("\n", GUI.Items.Select(i => i.text).SkipWhile(t => !t.StartsWith("BİLET")).Take(2));
        // Passes if any one of the listed markers appears on the ticket.
        Assert.Contains(new[] { "31.02", "HAT 31", "YOK", "13.13" }, flaw => ticket.Contains(flaw));

        Stage.Run("press", "G");
        Assert.Equal(PassengerState.Fleeing, p.CurrentState);
        Assert.Equal(BusState.MimicReward, bus.Money.Value);
        Assert.Equal(1, bus.MimicsCaught.Value);
        // Refusing at the door leaves the door open.
        Assert.True(bus.DoorOpen.Value);
        Assert.Contains("O BİR ANOMALİYDİ", Stage.Screen);
    }

    [Fact]
    public void SeatingAndEjectingPayForAnomaliesAndFineForInnocents()
    {
        var bus = AtTheWheel();
        int money = 0;
        void Decide(Passenger p, int action, int pay)
        {
            // Action 2 is the R choice and action 1 the G choice, matching the notes on the calls
            // below.
            p.RequestUse(Me, action);
            money += pay;
            // The running total is checked after every decision, so a wrong amount is pinned to
            // the call that made it.
            Assert.Equal(money, bus.Money.Value);
        }

        var innocent = Spawn(Passenger.InspectSpot, q => q.ServerSetupAtDoor(3, (int)Trait.Crying, 21, 0));
        // Expected money is now Fare; after the next call it is still Fare; after the refusal it
        // is Fare - InnocentPenalty.
        Decide(innocent, 2, BusState.Fare);                              // R: seated, fare paid
        Assert.Equal(PassengerState.Boarding, innocent.CurrentState);
        Assert.True(innocent.SeatIndex >= 0);
        var leaves = Spawn(Passenger.InspectSpot, q => q.ServerSetupAtDoor(3, (int)Trait.Wet, 22, 0));
        Decide(leaves, 2, 0);                                            // an anomaly seated pays in leaves
        // Two fares are counted although the anomaly's added no money.
        Assert.Equal(2, bus.FaresCollected.Value);
        var refused = Spawn(Passenger.InspectSpot, q => q.ServerSetupAtDoor(3, (int)Trait.Old, 23, 0));
        Decide(refused, 1, -BusState.InnocentPenalty);                   // G at the door: an innocent sent away
        Assert.Equal(PassengerState.Refused, refused.CurrentState);

        var mimic = Spawn(BusBuilder.SeatPosition(0), q => q.ServerSetupSeated(0, 5, (int)Trait.LongNeck, 24));
        // A seated anomaly pays 25 when thrown out, twice that for the uninvited one below.
        Decide(mimic, 1, 25);                                            // G on a seated anomaly
        Assert.Equal(PassengerState.Fleeing, mimic.CurrentState);
        var uninvited = Spawn(BusBuilder.SeatPosition(2), q => q.ServerSetupSeated(2, 7, (int)Trait.Uninvited, 25));
        Decide(uninvited, 1, 50);                                        // the one the counter never counted
        var rider = Spawn(BusBuilder.SeatPosition(1), q => q.ServerSetupSeated(1, 5, 0, 26));
        Decide(rider, 1, -BusState.InnocentPenalty);
        Assert.Equal(PassengerState.Leaving, rider.CurrentState);
        // The two caught are the long-necked and the uninvited passenger. The two innocents are
        // the one refused at the door and the seated rider.
        Assert.Equal(2, bus.MimicsCaught.Value);
        Assert.Equal(2, bus.InnocentsThrown.Value);
    }

    [Fact]
    public void RolledTraitsMarkAnomaliesOnlyAndKeepTheirStopRules()
    {
        // A fixed seed makes the 2000 rolls repeatable, and the moduli cycle every combination of
        // stop, anomaly and flags.
        var rng = new System.Random(5);
        for (int i = 0; i < 2000; i++)
        {
            int stop = i % 7;
            bool anomaly = i % 2 == 0;
            int t = Traits.Roll(rng, stop, anomaly, i % 3 == 0, i % 6, i % 5 == 0);
            Assert.Equal(anomaly, Traits.IsAnomaly(t));
            if (!anomaly) continue;
            // Stops 0 and 1 allow one anomalous trait; later stops allow up to two.
            Assert.InRange(Traits.CountAnomalies(t), 1, stop <= 1 ? 1 : 2);
            // Twin appears only when the third argument is true.
            if (i % 3 != 0) Assert.False(Traits.Has(t, Trait.Twin));
            // Returned needs both the fifth argument and a stop of 2 or later.
            if (i % 5 != 0 || stop < 2) Assert.False(Traits.Has(t, Trait.Returned));
            if (stop < 2) Assert.False(Traits.Has(t, Trait.Shifter));
        }
        // All of these traits together still do not make an anomaly, so they are cover traits
        // only.
        Assert.False(Traits.IsAnomaly((int)(Trait.Crying | Trait.Drunk | Trait.Nervous | Trait.Phone | Trait.Tired | Trait.Old)));
        Assert.True(Traits.IsAnomaly((int)Trait.Uninvited) && Traits.IsAnomaly((int)Trait.Coins));
    }

    [Fact]
    public void ASeatedAnomalyHuntsInTheDarkUntilAFlashlightDrivesItOut()
    {
        var bus = SonDurakStage.HostRound();
        var mimic = Spawn(BusBuilder.SeatPosition(8), q => q.ServerSetupSeated(8, 7, (int)Trait.GlowEyes, 31));
        Stage.Run("frames", "2");
        // Lights off is what sets the seated anomaly hunting.
        bus.LightsOn.Value = false;
        Stage.Until(() => mimic.CurrentState == PassengerState.Hunting, 5f);
        // Nobody is at the wheel in this test, so F here is the player's own action, not the door.
        Stage.Run("press", "F");
        // Aims at head height, 1.5 m up, so the light falls on its face.
        SonDurakStage.LookAt(mimic.transform.position + Vector3.up * 1.5f);
        Stage.Until(() => mimic.CurrentState == PassengerState.Fleeing, 3f);
        Assert.Equal(25, bus.Money.Value);
        Assert.Equal(1, bus.MimicsCaught.Value);
        Assert.Contains("feneri o şeyin yüzüne tuttu", Stage.Screen);
    }

    /// <summary>New rounds are started, as Enter does in the garage, until one plans a fork (its obstacles and traffic
    /// laid for that seed); the fork's segment.</summary>
    static int ForkRound(BusState bus)
    {
        // `IndexOf` gives -1 when the plan has no fork. The loop also rejects index 0 and keeps
        // starting new rounds until a fork is planned at segment 1 or later.
        int seg;
        while ((seg = Array.IndexOf(Route.Plan(bus.Seed.Value), EpisodeType.Fork)) < 1) bus.ServerStartRound();
        return seg;
    }

    /// <summary>From 60 m before the fork, drives through it keeping to the left or right lane.</summary>
    static void DriveThroughFork(BusState bus, int seg, bool left)
    {
        // Starts 60 m before the fork on its segment at 12 m/s.
        bus.ServerTeleport(BusState.ForkD(seg) - 60f, seg);
        bus.Speed.Value = 12f;
        // Offset from the centre of the chosen lane, x = -3 for the left and +3 for the right. For
        // example, BusX 1 heading left gives 1 - (-3) = 4, so A is pressed.
        float off() => bus.BusX.Value - (left ? -3f : 3f);
        // Each 0.1 s step steers when more than 0.5 m off the lane and otherwise throttles. It
        // stops 5 m past the fork or after 100 steps, about 10 s.
        for (int i = 0; i < 100 && bus.Distance.Value < BusState.ForkD(seg) + 5f; i++)
            Stage.Run("key", (off() > 0.5f ? "A" : off() < -0.5f ? "D" : "W") + " 0.1");
    }

    [Fact]
    public void AtTheForkTheRoadTheRadioNamesLeadsOnToItsMapAndPays()
    {
        var bus = AtTheWheel();
        int seg = ForkRound(bus), seed = bus.Seed.Value;
        // Gives the map the radio names and which side of the fork leads to it.
        BusState.ForkInfo(seed, seg, out int target, out _, out bool left, out _);
        // At 200 m before the fork, the radio line and the distance readout must both be shown.
        bus.ServerTeleport(BusState.ForkD(seg) - 200f, seg);
        Stage.Run("frames", "3");
        Assert.Contains($"Kavşakta {BusState.MapNames[target]} yoluna girin", Stage.Screen);
        // The sign naming the target is the one on the same side as its road.
        var sign = RoadView.Instance.World.Find("Kavsak" + seg).GetComponentsInChildren<TextMesh>().First(t => t.name == (left ? "SolYazi" : "SagYazi"));
        Assert.Contains(BusState.MapNames[target], sign.text);
        Assert.Contains("KAVŞAK 200 m", Stage.Screen);

        DriveThroughFork(bus, seg, left);
        // Driving the named road sets this fork's bit in the done mask and no dark bit.
        Assert.NotEqual(0, bus.RouteDone.Value & (1 << seg));
        Assert.Equal(0, bus.RouteDark.Value);
        Assert.Equal(target, bus.Map.Value);
        Assert.Equal(target, RoadView.Instance.Map);
        Assert.Equal(BusState.ForkReward, bus.Money.Value);
        Assert.Contains("DOĞRU YOL", Stage.Screen);
    }

    [Fact]
    public void TheOtherRoadAtTheForkIsDarkUntilTheNextStopAndCosts()
    {
        var bus = AtTheWheel();
        int seg = ForkRound(bus), seed = bus.Seed.Value;
        BusState.ForkInfo(seed, seg, out _, out int wrong, out bool left, out _);
        DriveThroughFork(bus, seg, !left);
        // The wrong road sets only this fork's bit in the dark mask.
        Assert.Equal(1 << seg, bus.RouteDark.Value);
        Assert.Equal(wrong, bus.Map.Value);
        Assert.Equal(-BusState.ForkPenalty, bus.Money.Value);
        Assert.Equal(1, bus.DarkCount);
        Assert.True(bus.DarkAt(bus.Distance.Value));
        // The dark stretch begins at the fork and ends before the segment end, so points just
        // before the fork and at the end are lit.
        Assert.False(bus.DarkAt(BusState.ForkD(seg) - 1f) || bus.DarkAt(Route.SegEnd(seg)));
        // After this fork no fork is left ahead.
        Assert.Equal(-1, bus.NextFork());
        Assert.Contains("YANLIŞ YOL", Stage.Screen);
    }

    [Fact]
    public void ANewRoundOnAnotherMapLeavesNoRoadsideOfTheLastBesideTheBus()
    {
        var bus = SonDurakStage.HostRound();
        // Looks for any renderer under a parent named "Yamac", the roadside drawn for map 3.
        bool rocks() => UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).Any(r => r.transform.parent?.name == "Yamac");
        bus.Map.Value = 3;
        bus.ServerTeleport(176f, 0);
        Stage.Run("frames", "2");
        Assert.True(rocks());
        // Full damage ends the round, so Enter in the next step starts a new one.
        bus.Damage.Value = 100f;
        Stage.Run("frames", "2");
        Stage.Run("press", "Enter");
        Stage.Run("frames", "2");
        // The new round starts on map 0 and must leave none of map 3's roadside behind.
        Assert.Equal(0, bus.Map.Value);
        Assert.False(rocks());
    }

    [Fact]
    public void RunningIntoACarCostsDamageAndCash()
    {
        var bus = AtTheWheel();
        Transform car = null;
        // Waits up to 48 × 0.25 s = 12 s for a traffic car to appear.
        for (int i = 0; i < 48 && car == null; i++)
        {
            Stage.Run("wait", "0.25");
            car = RoadView.Instance.World.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "TrafikArabasi");
        }
        Assert.NotNull(car);
        // The car's local z plus `SmoothDistance` gives its route distance; the bus is put 14 m
        // behind it, in its lane.
        bus.Distance.Value = car.localPosition.z + RoadView.Instance.SmoothDistance - 14f;
        bus.BusX.Value = car.localPosition.x;
        bus.Speed.Value = 14f;
        Stage.Run("key", "W 1.5");
        Assert.True(bus.Damage.Value > 2f);
        Assert.True(bus.Money.Value < 0);
        // Any one of the three crash messages passes, whichever way the hit was judged.
        Assert.Contains(new[] { "KAZA!", "KAFA KAFAYA", "Arabaya yandan" }, m => Stage.Screen.Contains(m));
    }

    [Fact]
    public void TrashOnTheRoadAndPostsBesideItDamageTheBus()
    {
        var bus = SonDurakStage.HostRound();
        var plan = Route.Plan(bus.Seed.Value);                     // trash on a stretch without an episode
        // The first type 1 obstacle lying on a stretch planned as Lineside.
        var trash = BusState.Generate(bus.Seed.Value).First(o => o.type == 1 && plan[Route.SegmentAt(o.d)] == EpisodeType.Lineside);
        // Starts 14.2 m short of the trash. At 10 m/s the 1.2 s wait covers about 12 m, ending 2.2
        // m short, so the hit must register when the bus is within 6.2 m of it.
        bus.Distance.Value = trash.d - 6.2f - 8f;
        bus.BusX.Value = trash.x;
        bus.Speed.Value = 10f;
        Stage.Run("wait", "1.2");
        // One piece of trash costs exactly 3 damage.
        Assert.Equal(3f, bus.Damage.Value, 0.01f);

        bus.DriverClientId.Value = Me.OwnerClientId;
        bus.Distance.Value = 100f;
        bus.BusX.Value = 3f;
        bus.Speed.Value = 10f;
        // From x = 3, steering right for 3 s runs the bus onto the curb and into a post, adding
        // more than 2 damage.
        Stage.Run("key", "D 3");
        Assert.Contains("Kaldırıma çıktınız!", Stage.Screen);
        Assert.Contains("direğe", Stage.Screen);
        Assert.True(bus.Damage.Value > 3f + 2f);
    }

    [Fact]
    public void TheCurbAtAStopKeepsTheBusOnTheRoad()
    {
        var bus = AtTheWheel();
        bus.Distance.Value = BusState.StopDistance(0) - 6f;
        bus.BusX.Value = 3.5f;
        bus.Speed.Value = 8f;
        Stage.Run("key", "D 1");
        // At a stop the bus is held at most 1.4 inside the curb line; the 0.001 absorbs float
        // error.
        Assert.True(bus.BusX.Value <= BusState.CurbX - 1.4f + 0.001f);
        Assert.DoesNotContain("Kaldırıma çıktınız!", Stage.Screen);
    }

    [Fact]
    public void AnOverheatedEngineBreaksDownAndIsRepairedAtTheHood()
    {
        var bus = SonDurakStage.HostRound();
        TakeTheWheel();
        // Just under 100, so a short drive pushes the heat over.
        bus.EngineHeat.Value = 99.6f;
        Stage.Run("key", "W 1.5");
        Assert.True(bus.EngineBroken.Value);
        Assert.Contains("MOTOR ARIZALI", Stage.Screen);
        // A broken engine caps speed at 4; the extra 0.01 is float slack.
        Assert.True(bus.Speed.Value <= 4.01f);

        Stage.Run("key", "S 1");
        Stage.Run("press", "E");
        // `DeltaAngle` gives the shortest signed turn to face 180°. Subtracting the current pitch
        // lands the view 36° down, toward the hood.
        Turn(Mathf.DeltaAngle(Me.transform.eulerAngles.y, 180f), 36f - Me.HeadPitch.Value);
        WalkTo("MOTORU TAMİR ET");
        // Holding E for 3.2 s completes the repair, leaving heat near 30 within 1.
        Stage.Run("key", "E 3.2");
        Assert.False(bus.EngineBroken.Value);
        Assert.Equal(30f, bus.EngineHeat.Value, 1f);
        Assert.Contains("motoru tamir etti", Stage.Screen);
        // Holding E again on a working engine cools the heat to zero.
        Stage.Run("key", "E 1.7");                       // a running engine is only cooled
        Assert.Equal(0f, bus.EngineHeat.Value);
    }

    [Fact]
    public void APlayerLeftOutsideWhenTheBusLeavesIsBroughtBackForAFine()
    {
        var bus = AtTheWheel();
        Stage.Run("press", "F");
        Stage.Run("press", "E");
        // Turns to face 90° with a level view and walks out through the open door.
        Turn(Mathf.DeltaAngle(Me.transform.eulerAngles.y, 90f), -Me.HeadPitch.Value);
        Stage.Run("key", "W 2.5");
        Assert.True(Me.IsOutside);

        bus.DoorOpen.Value = false;                      // the bus leaves
        bus.Speed.Value = 12f;
        Stage.Run("wait", "2");
        Assert.Contains("GERİDE KALIYORSUN", Stage.Screen);
        // The material of the screen image carries the `_Fade` value sampled each frame.
        var screen = PS1Screen.Instance.GetComponentInChildren<UnityEngine.UI.RawImage>().material;
        float darkest = 0f;
        // Steps up to 300 frames until the 20 fine lands, keeping the highest fade seen.
        for (int frame = 0; frame < 300 && bus.Money.Value != -20; frame++)
        {
            Stage.Run("frames", "1");
            darkest = Mathf.Max(darkest, screen.Get("_Fade", 0f));
        }
        // The fade reaches full black before the player is brought back.
        Assert.Equal(1f, darkest);
        Assert.Equal(-20, bus.Money.Value);
        Assert.True(BusBuilder.IsInside(Me.transform.position));
        Assert.Contains("karanlıkta geride kaldı", Stage.Screen);
        Stage.Run("wait", "1");
        // A second later the fade is fully clear; the default of -1 makes a missing value fail.
        Assert.Equal(0f, screen.Get("_Fade", -1f));
    }

    [Fact]
    public void AWreckEndsTheRoundWithItsReportEndingAndCoinsAndEnterStartsAnother()
    {
        var bus = SonDurakStage.HostRound();
        int coins = Shop.Coins;
        bus.Damage.Value = 100f;
        Stage.Run("frames", "2");
        Assert.Equal(GamePhase.Finished, bus.CurrentPhase);
        var screen = Stage.Screen;
        Assert.Contains(Endings.Title(Endings.Wreck), screen);
        Assert.Contains("Otobüs hurdaya döndü!", screen);
        // The fresh prefs mean the wreck ending has never been seen, so it is marked new.
        Assert.Contains("YENİ SON!", screen);
        Assert.Contains("SEFER KARNESİ", screen);
        // The driver's name is cut to its first 10 characters in the report.
        Assert.Contains(new string(Me.DisplayName.Take(10).ToArray()) + " Şoför", screen);
        Assert.Contains("tamamlanamadı", screen);
        // A wreck pays 10 coins.
        Assert.Equal(coins + 10, Shop.Coins);
        Assert.Contains($"+10 coin  (toplam {coins + 10})", screen);
        Assert.True(Endings.Seen(Endings.Wreck));

        Stage.Run("press", "Enter");
        Assert.Equal(GamePhase.Driving, bus.CurrentPhase);
        // Enter starts a new round with the damage cleared.
        Assert.Equal(0f, bus.Damage.Value);
    }

    [Fact]
    public void AGoodEndingOnTheQuotaCompletesTheNightAndOpensTheNext()
    {
        var bus = SonDurakStage.HostRound();
        // Fresh prefs mean the campaign starts at night 1 with an empty till.
        Assert.Equal(1, bus.Night.Value);
        Assert.Contains($"Kasa: 0₺/{BusState.Quota}₺", Stage.Screen);
        bus.Money.Value = BusState.Quota + 20;
        bus.ServerEndRound("Depoya ulaştınız.", Endings.Shift);
        Stage.Run("frames", "2");
        Assert.Contains("hedef tamam", Stage.Screen);
        Assert.Contains("Gece 2 · Yalancı Tabela açıldı.", Stage.Screen);
        Assert.Equal(2, Campaign.Unlocked);
        // Five rewards add up to 90 on a first run.
        Assert.Equal(40 + 10 + 5 + 25 + 10, Shop.Coins);
        Stage.Run("frames", "2");
        // Two more frames must not award them again.
        Assert.Equal(90, Shop.Coins);

        Stage.Run("click", "GECE 2'YE GEÇ");
        Assert.Equal(GamePhase.Driving, bus.CurrentPhase);
        Assert.Equal(2, bus.Night.Value);
        // Choosing night 2 is saved in prefs under "sd_night_choice".
        Assert.Equal(2, PlayerPrefs.GetInt("sd_night_choice"));
    }

    [Fact]
    public void ADailyRunDrivesTodaysRouteAndKeepsTheBestScore()
    {
        SonDurakStage.Start();
        GameBootstrap.Instance.DailyRun = true;
        // The daily flag is set before hosting so the round started by Enter is a daily one.
        GameBootstrap.Instance.HostLocal();
        Stage.Run("frames", "5");
        Stage.Run("press", "Enter");
        Stage.Run("frames", "2");
        var bus = BusState.Instance;
        int day = Difficulty.Today;
        Assert.Equal(day, bus.DailyDay.Value);
        Assert.Equal(Difficulty.DailySeed(day), bus.Seed.Value);
        // A daily run has night 0, outside the campaign nights.
        Assert.Equal(0, bus.Night.Value);
        Assert.Contains("GÜNLÜK SEFER başladı!", Stage.Screen);

        bus.Money.Value = 100;
        bus.MimicsCaught.Value = 2;
        bus.ServerEndRound("Depoya ulaştınız.", Endings.Shift);
        Stage.Run("frames", "2");
        // Money 100 with 2 mimics caught scores 150, the first score for the day, so it is a
        // record.
        Assert.Contains("GÜNLÜK SEFER puanı: 150 — YENİ REKOR!", Stage.Screen);
        Assert.Equal(150, Difficulty.DailyBest(day));
        int coins = Shop.Coins;

        // Enter replays the daily seed, not a new one.
        Stage.Run("press", "Enter");                     // the same route again, a worse run
        Assert.Equal(Difficulty.DailySeed(day), bus.Seed.Value);
        bus.Money.Value = 40;
        bus.ServerEndRound("Depoya ulaştınız.", Endings.Debt);
        Stage.Run("frames", "2");
        // A score of 40 is shown against the best, which stays 150.
        Assert.Contains("GÜNLÜK SEFER puanı: 40 (en iyin: 150)", Stage.Screen);
        Assert.Equal(150, Difficulty.DailyBest(day));
        Assert.Equal(coins, Shop.Coins);                 // coins once per route
    }
}
