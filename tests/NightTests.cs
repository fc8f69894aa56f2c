/*
 * Plays each night episode and night rule of the game in a locally hosted round, driving it with
 * scripted key presses, waits and teleports, then checking networked values and on-screen text.
 * Round hosts the chosen night, starts the round, and picks the first seed from 1 to 999 whose
 * plan passes the test's predicate and holds no Fork. Approach then places the bus just short of
 * the first distance at which the episode's ShouldStart returns true, so the test's own next step
 * starts it. Several tests write private fields through reflection to skip waiting time. Each step
 * relies on the player and bus positions that the steps before it leave behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SonDurak;
using UnityEngine;
using Xunit;

/// <summary>Son Durak's episodes (twin bus, pursuit, camera, blackout, finale), the horror director, Kemal Usta's
/// notes and the night rules, each played from its planned start in a hosted round.</summary>
public class NightTests
{
    /// <summary>A local room hosted from the start on `night`, its round started with Enter, on a route whose plan
    /// `fits` (and has no fork, so no fork decides itself behind a teleport).</summary>
    static BusState Round(int night, Func<EpisodeType[], bool> fits, out EpisodeType[] plan)
    {
        // The night is chosen before HostLocal so the room is hosted on it. The five frames run
        // before Enter starts the round, and the one-second wait lets the round begin before the
        // seed is read.
        SonDurakStage.Start();
        GameBootstrap.Instance.NightChoice = night;
        GameBootstrap.Instance.HostLocal();
        PlayerCommands.Frames(5);
        Stage.Run("press", "Enter");
        Stage.Run("wait", "1");
        var bus = BusState.Instance;
        // First throws if no seed in 1..999 fits, which fails the test. The seed is written after
        // the round has started, and the plan returned through `plan` is the one for this seed.
        bus.Seed.Value = Enumerable.Range(1, 999).First(s => fits(Route.Plan(s)) && !Route.Plan(s).Contains(EpisodeType.Fork));
        plan = Route.Plan(bus.Seed.Value);
        return bus;
    }

    /// <summary>The round's segment that holds `type`, the bus brought up to just before its start at `speed`.</summary>
    static int Approach(BusState bus, EpisodeType type, float before, float speed)
    {
        // A type that is not in the plan gives -1 here. The `fits` predicates passed to Round keep
        // the episode in the plan for the tests that use it.
        int seg = Array.IndexOf(Route.Plan(bus.Seed.Value), type);
        var ep = EpisodeDirector.Instance.Get(type);
        // Scans whole-number distances 0 to 699 for the first one at which the episode would
        // start. For example, if ShouldStart first returns true at 120 and `before` is 5, the bus
        // lands at SegStart(seg) + 115. If no distance qualifies, First throws.
        float start = Enumerable.Range(0, 700).First(r => ep.ShouldStart(r));
        bus.ServerTeleport(Route.SegStart(seg) + start - before, seg);
        bus.Speed.Value = speed;
        // The 0.1-second wait lets the director run at the new position. The assertion proves the
        // episode has not started yet, so whatever the test does next is what triggers it.
        Stage.Run("wait", "0.1");
        Assert.Equal(EpisodeType.None, EpisodeDirector.Instance.CurrentType);
        return seg;
    }

    /// <summary>
    /// Searches every live object of type T in no set order and returns the first match. It throws
    /// if none matches, so tests pick items by prompt text that only one item carries.
    /// </summary>
    static T Item<T>(Func<T, bool> which) where T : UnityEngine.Object
        => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).First(which);

    /// <summary>A private field of a game object, read or set to bring a test to its moment quickly.</summary>
    static FieldInfo Field(object target, string field) => target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>
    /// GetField returns null when no private instance field has that name, so a misspelt field
    /// fails here with a NullReferenceException rather than silently.
    /// </summary>
    static void Set(object target, string field, object value) => Field(target, field).SetValue(target, value);

    /// <summary>The local player takes the wheel at the driver's seat station.</summary>
    static void TakeTheWheel()
    {
        // Stands the player at a fixed offset from the driver's seat, looking 0.7 units above it,
        // so the E press reaches the seat station.
        SonDurakStage.Face(BusBuilder.DriverSeatPos + new Vector3(0.9f, 0.05f, -0.5f), BusBuilder.DriverSeatPos + new Vector3(0f, 0.7f, 0f));
        Stage.Run("press", "E");
        Assert.True(PlayerController.Local.IsDriving);
    }

    /// <summary>The local player leaves the wheel (E) and steps beside the seat.</summary>
    static void LeaveTheWheel()
    {
        // The same E key that took the wheel releases it. The two frames let the change register
        // before the check.
        Stage.Run("press", "E");
        Stage.Run("frames", "2");
        Assert.False(PlayerController.Local.IsDriving);
    }

    [Fact]
    public void TheTwinBusDropsBackAboveTheSafeSpeedClosesInBelowItAndVanishesBeforeTheStop()
    {
        // Kept in a single line: the player holds W for one second from 5 units short at speed 15,
        // which carries the bus into the episode.
        var bus = Round(0, p => p.Contains(EpisodeType.TwinBus), out _);
        var d = EpisodeDirector.Instance;
        TakeTheWheel();
        int seg = Approach(bus, EpisodeType.TwinBus, 5f, 15f);
        Stage.Run("key", "W 1");
        Assert.Equal(EpisodeType.TwinBus, d.CurrentType);
        Assert.Contains("bizim hattın otobüsü", Stage.Screen);

        // The test reads F1 as the gap between the twin and the bus. It must grow after another
        // second of W, and shrink by more than 3 units after three seconds of S.
        float gap = d.F1.Value;
        Stage.Run("key", "W 1");
        Assert.True(d.F1.Value > gap, "above the safe speed the twin drops back");
        gap = d.F1.Value;
        Stage.Run("key", "S 3");
        Assert.True(d.F1.Value < gap - 3f, "braking lets the twin close in");

        // Jumps to 85 units before this segment's stop. Mode 3 with the lights-out text is
        // expected at once, the episode must end within 8 seconds, and the player's health must
        // read 2 afterwards.
        bus.ServerTeleport(BusState.StopDistance(seg) - 85f, seg);
        Stage.Run("wait", "0.2");
        Assert.Equal(3, d.Mode.Value);
        Assert.Contains("farlar söndü", Stage.Screen);
        Stage.Until(() => d.CurrentType == EpisodeType.None, 8f);
        Assert.Equal(2, PlayerController.Local.Health.Value);
    }

    [Fact]
    public void TheTwinThatCatchesUpDrivesAlongsideAndHurtsTheLeftmostPlayer()
    {
        var bus = Round(0, p => p.Contains(EpisodeType.TwinBus), out _);
        var d = EpisodeDirector.Instance;
        // The player is placed at x -0.9 looking further to -x, making them the leftmost player,
        // which is the one the twin is expected to hurt.
        var p = SonDurakStage.Face(new Vector3(-0.9f, 0.05f, 0f), new Vector3(-3f, 1.6f, 0f));
        Approach(bus, EpisodeType.TwinBus, 1f, 4f);
        Stage.Run("wait", "0.5");
        // Writing the private gap to 2 stands in for the twin catching up, instead of braking for
        // seconds. Mode 1 and dark lights must follow within 0.2 seconds.
        Set(d.Get(EpisodeType.TwinBus), "gap", 2f);
        Stage.Run("wait", "0.2");
        Assert.Equal(1, d.Mode.Value);
        Assert.False(bus.LightsOn.Value);
        Assert.Contains("Yanımıza geldi", Stage.Screen);
        // After 6.5 more seconds alongside, mode 2 is expected and the leftmost player's health
        // drops to 1.
        Stage.Run("wait", "6.5");
        Assert.Equal(2, d.Mode.Value);
        Assert.Equal(1, p.Health.Value);
        Assert.Contains("kendini gördü", Stage.Screen);
    }

    [Fact]
    public void ThePursuerIsStunnedByACrateSlowedByTheRearWatchLightAndStopsAtTheBridge()
    {
        var bus = Round(0, p => p.Contains(EpisodeType.Pursuit), out _);
        var d = EpisodeDirector.Instance;
        TakeTheWheel();
        int seg = Approach(bus, EpisodeType.Pursuit, 2f, 8f);
        Stage.Run("key", "W 0.5");
        Assert.Equal(EpisodeType.Pursuit, d.CurrentType);
        Assert.Contains("Arka camda iki ışık", Stage.Screen);

        // Face with a null position keeps the player where they are and only turns them toward the
        // rear (z -6). W for 3 seconds and S for 0.3 seconds then walk them past z -4.5.
        LeaveTheWheel();
        var p = SonDurakStage.Face(null, new Vector3(1f, 1.6f, -6f));
        Stage.Run("key", "W 3");
        Stage.Run("key", "S 0.3");
        Assert.True(p.transform.position.z < -4.5f, "down the aisle to the back of the bus");
        var crates = Item<WorldItem>(w => w.Prompt(p).StartsWith("KARGO"));
        SonDurakStage.Face(null, crates.transform.position);
        // Holding E for 1.2 seconds throws one crate. I2 must drop from MaxCrates by exactly one,
        // and Stage moves to 2.
        Stage.Run("key", "E 1.2");
        Assert.Equal(EpPursuit.MaxCrates - 1, d.I2.Value);
        Assert.Contains("tam yüzüne! Sendeledi", Stage.Screen);
        Assert.Equal(2, d.Stage.Value);

        // E enters the rear watch station and F is pressed there. Mode 3 follows, and I1 reads 0.
        SonDurakStage.Face(new Vector3(0f, 0.05f, -4.6f), BusStation.ByType[StationType.RearWatch].transform.position);
        Stage.Run("press", "E");
        Stage.Run("press", "F");
        Stage.Run("wait", "0.5");
        Assert.Equal(3, d.Mode.Value);
        Assert.Contains("FENERDE, YAVAŞLADI", d.ClientEpisode.ClientHud());
        Assert.Equal(0, d.I1.Value);

        // 600 units into the segment, Stage 4 is expected. The episode must then end by itself
        // within 7.5 seconds while the round stays in Driving.
        bus.ServerTeleport(Route.SegStart(seg) + 600f, seg);
        Stage.Run("wait", "0.2");
        Assert.Equal(4, d.Stage.Value);
        Assert.Contains("Köprü!", Stage.Screen);
        Stage.Until(() => d.CurrentType == EpisodeType.None, 7.5f);
        Assert.Equal(GamePhase.Driving, bus.CurrentPhase);
    }

    [Fact]
    public void ThePursuerThatCatchesTheBusAThirdTimeSwallowsItAndTheEndingIsKept()
    {
        var bus = Round(0, p => p.Contains(EpisodeType.Pursuit), out _);
        var d = EpisodeDirector.Instance;
        Approach(bus, EpisodeType.Pursuit, 1f, 10f);
        Stage.Run("wait", "0.2");
        // I1 is set one short of MaxCatches so the next catch is the last. Stopping the bus lets
        // the pursuer reach it.
        d.I1.Value = EpPursuit.MaxCatches - 1;
        bus.Speed.Value = 0f;
        Stage.Until(() => bus.CurrentPhase == GamePhase.Finished, 8f);
        Assert.Equal(Endings.Swallowed, bus.Ending.Value);
        // The two frames let the end screen draw its text. Endings.Seen must report the ending as
        // recorded.
        Stage.Run("frames", "2");
        Assert.Contains("YUTULDUNUZ", Stage.Screen);
        Assert.Contains("otobüsü yuttu", Stage.Screen);
        Assert.True(Endings.Seen(Endings.Swallowed));
    }

    [Fact]
    public void TheThingOnTheCameraScreenHoldsStillWhileWatchedAndLeavesTheScreen()
    {
        var bus = Round(0, p => p.Contains(EpisodeType.Camera), out _);
        var d = EpisodeDirector.Instance;
        var screen = Stage.Find<BusBuilder>().cctvCamera;
        TakeTheWheel();
        Approach(bus, EpisodeType.Camera, 1f, 6f);
        Stage.Run("wait", "0.5");
        Assert.Equal(EpisodeType.Camera, d.CurrentType);
        Assert.True(screen.enabled);
        Assert.Contains("kamera ekranı kendiliğinden açıldı", Stage.Screen);

        var ep = d.Get(EpisodeType.Camera);
        SonDurakStage.Face(null, Cctv.MonitorPos);
        // The cooldown is zeroed so the watching counts at once. P is captured so the test can
        // check that the thing's position does not change during a watched second.
        Set(ep, "cooldown", 0f);
        var at = d.P.Value;
        Stage.Run("wait", "1");
        Assert.Equal(3, d.Mode.Value);
        Assert.True(d.Progress.Value > 0f);
        Assert.Equal(at, d.P.Value);
        Assert.Contains("KAMERA EKRANI İZLENİYOR", d.ClientEpisode.ClientHud());

        // With watched preset to 19.5, one more second of watching is enough to make the thing
        // leave (Stage 2). Three seconds later the episode is over and the screen camera is
        // disabled.
        Set(ep, "watched", 19.5f);
        Stage.Run("wait", "1");
        Assert.Equal(2, d.Stage.Value);
        Assert.Contains("Gitti.", Stage.Screen);
        Stage.Run("wait", "3");
        Assert.Equal(EpisodeType.None, d.CurrentType);
        Assert.False(screen.enabled);
    }

    [Fact]
    public void UnwatchedTheThingOnTheScreenWalksToTheNearestPlayerAndStrikes()
    {
        var bus = Round(0, p => p.Contains(EpisodeType.Camera), out _);
        var d = EpisodeDirector.Instance;
        Approach(bus, EpisodeType.Camera, 1f, 6f);
        Stage.Run("wait", "0.3");
        // The player stands at z -2.4 looking toward -z, so no one watches the screen. Mode 1 must
        // come within 0.5 seconds, then the first strike (I1 of 1) within 5 seconds, leaving
        // health at 1.
        var p = SonDurakStage.Face(new Vector3(0f, 0.05f, -2.4f), new Vector3(0f, 1.6f, -8f));
        Set(d.Get(EpisodeType.Camera), "cooldown", 0f);
        Stage.Until(() => d.Mode.Value == 1, 0.5f);
        Stage.Until(() => d.I1.Value == 1, 5f);
        Assert.Equal(1, p.Health.Value);
        Assert.Contains("Kimse ekrana bakmıyordu", Stage.Screen);
    }

    [Fact]
    public void TheBlackoutStopsTheBusUntilSomeoneRaisesTheTransformerSwitch()
    {
        var bus = Round(0, p => p.Contains(EpisodeType.Blackout), out _);
        var d = EpisodeDirector.Instance;
        Approach(bus, EpisodeType.Blackout, 2f, 6f);
        // The episode is expected to stop the bus by itself: within 3 seconds speed is under 0.2
        // with the power out.
        Stage.Until(() => d.Stage.Value == 2, 3f);
        Assert.Equal(EpisodeType.Blackout, d.CurrentType);
        Assert.True(d.PowerOut.Value);
        Assert.True(bus.Speed.Value < 0.2f);
        Assert.False(EpisodeUtil.BusLit());
        Assert.Contains("ELEKTRİK YOK", d.ClientEpisode.ClientHud());

        var sw = Item<WorldItem>(w => w.Prompt(PlayerController.Local).StartsWith("TRAFO"));
        // Standing at y -0.65 beside the switch, against y 0.05 for positions inside the bus, puts
        // the player outside, as IsOutside confirms. Holding E for 3.2 seconds raises the switch.
        var p = SonDurakStage.Face(new Vector3(sw.transform.position.x - 1.6f, -0.65f, sw.transform.position.z), sw.transform.position);
        Assert.True(p.IsOutside);
        Stage.Run("key", "E 3.2");
        Assert.False(d.PowerOut.Value);
        Assert.True(bus.LightsOn.Value);
        Assert.Contains("trafonun şalterini kaldırdı", Stage.Screen);
        Stage.Until(() => d.CurrentType == EpisodeType.None, 2.5f);
    }

    /// <summary>Night 5's finale from its start to the depot: the gate switch thrown from outside, the bus driven in.</summary>
    static void DriveIntoTheDepot(BusState bus, EpisodeDirector d)
    {
        Approach(bus, EpisodeType.Finale, 1f, 8f);
        Stage.Run("wait", "0.3");
        Assert.Equal(EpisodeType.Finale, d.CurrentType);
        Assert.Contains("size bakıyor", d.Objective.Value.ToString());

        // Segment 7 is given explicitly, and the bus stops 7.7 units short of the gate.
        // FinalStopDone, Stage 2, the locked-gate text and the stalker are all expected at once.
        bus.ServerTeleport(Route.GateDistance - 7.7f, 7);
        bus.Speed.Value = 0f;
        Stage.Run("wait", "0.2");
        Assert.True(bus.FinalStopDone);
        Assert.Equal(2, d.Stage.Value);
        Assert.Contains("Depo kapısı KİLİTLİ", Stage.Screen);
        Assert.True(HorrorDirector.Instance.StalkerOn.Value);

        var sw = Item<WorldItem>(w => w.Prompt(PlayerController.Local).Contains("ŞALTERİ İNDİR"));
        SonDurakStage.Face(new Vector3(sw.transform.position.x - 1.5f, -0.65f, sw.transform.position.z), sw.transform.position);
        // Holding E for 2.6 seconds at the gate switch from outside opens the gate.
        Stage.Run("key", "E 2.6");
        Assert.True(d.GateOpen.Value);
        Assert.Contains("KAPI AÇILIYOR", Stage.Screen);

        // Moves the player back to inside floor height (y 0.05) before TakeTheWheel faces the
        // driver's seat. Three and a half seconds of W then drive through the gate.
        PlayerController.Local.transform.position = new Vector3(0.3f, 0.05f, 0f);
        TakeTheWheel();
        Stage.Run("key", "W 3.5");
    }

    [Fact]
    public void OnTheLastNightTheDepotGateOpensToKemalUstasDeskAndPullingThePlugClosesTheLine()
    {
        var bus = Round(5, p => true, out _);
        var d = EpisodeDirector.Instance;
        bus.Money.Value = 300;
        DriveIntoTheDepot(bus, d);
        // Driving through the gate brings Stage 5 and the closed-behind text.
        Assert.Equal(5, d.Stage.Value);
        Assert.Contains("Kapı arkanızdan kapandı", Stage.Screen);
        LeaveTheWheel();

        var desk = Item<WorldItem>(w => w.Prompt(PlayerController.Local).Contains("telsiz"));
        SonDurakStage.Face(new Vector3(desk.transform.position.x - 1.6f, -0.65f, desk.transform.position.z), desk.transform.position);
        // No key is pressed here: standing before the desk for 1.5 seconds brings Stage 6 and the
        // first of Campaign.KemalLines. G then moves to Stage 7, and after 5.2 seconds the round
        // ends on LineClosed.
        Stage.Run("wait", "1.5");
        Assert.Equal(6, d.Stage.Value);
        Assert.Contains(Campaign.KemalLines[0], Stage.Screen);
        Stage.Run("press", "G");
        Assert.Equal(7, d.Stage.Value);
        Assert.Contains("Cızırtı sustu", Stage.Screen);
        Stage.Run("wait", "5.2");
        Assert.Equal(GamePhase.Finished, bus.CurrentPhase);
        Assert.Equal(Endings.LineClosed, bus.Ending.Value);
        Stage.Run("frames", "2");
        Assert.Contains("HAT KAPANDI", Stage.Screen);
        Assert.Contains("Hikâye tamamlandı", Stage.Screen);
        Assert.True(Endings.Seen(Endings.LineClosed));
    }

    [Fact]
    public void TakingTheRadioHandsTheLineOverAndAWrongTurnLeadsToTheOldDepotInstead()
    {
        var bus = Round(5, p => true, out _);
        bus.Money.Value = 300;
        DriveIntoTheDepot(bus, EpisodeDirector.Instance);
        LeaveTheWheel();
        var desk = Item<WorldItem>(w => w.Prompt(PlayerController.Local).Contains("telsiz"));
        SonDurakStage.Face(new Vector3(desk.transform.position.x - 1.6f, -0.65f, desk.transform.position.z), desk.transform.position);
        // Holding E at the desk for 3.1 seconds, instead of pressing G, ends the round on Handover
        // within 5 seconds.
        Stage.Run("key", "E 3.1");
        Assert.Contains("Artık ben inebilirim", Stage.Screen);
        Stage.Until(() => bus.CurrentPhase == GamePhase.Finished, 5f);
        Assert.Equal(Endings.Handover, bus.Ending.Value);

        bus = Round(5, p => true, out _);
        bus.Money.Value = 300;
        // The chained assignment sets both RouteDone and RouteDark to 8 (bit 3). With these set,
        // the same depot drive must end the round at once on OldLine.
        bus.RouteDone.Value = bus.RouteDark.Value = 1 << 3;
        DriveIntoTheDepot(bus, EpisodeDirector.Instance);
        Assert.Equal(GamePhase.Finished, bus.CurrentPhase);
        Assert.Equal(Endings.OldLine, bus.Ending.Value);
    }

    /// <summary>
    /// Matches by exact object name and counts only objects active in the hierarchy.
    /// </summary>
    static bool Shown(string name) => GameObject.live.Any(g => g.name == name && g.activeInHierarchy);

    [Fact]
    public void BetweenEpisodesTheHorrorDirectorPlaysItsEventsAndDuringOneOnlyWhispers()
    {
        // Segment 1 holds Lineside, where the loop below plays events, and no other episode is
        // active there. `plan` is kept to find a real episode afterwards.
        var bus = Round(0, p => p[1] == EpisodeType.Lineside, out var plan);
        var h = HorrorDirector.Instance;
        // The same list object the director appends to, so later reads of `recent` see new events
        // without reading the field again.
        var recent = (List<HorrorEvent>)Field(h, "recent").GetValue(h);
        var shows = new Dictionary<HorrorEvent, Func<bool>>
        {
            [HorrorEvent.FaceInWindow] = () => Shown("PencereYuzu"), [HorrorEvent.FigureOnRoad] = () => Shown("YoldakiFigur"),
            [HorrorEvent.BehindYou] = () => Shown("Arkanda"), [HorrorEvent.SeatGhost] = () => Shown("KoltuktakiHayalet"),
            [HorrorEvent.FoggedWindow] = () => Shown("CamdakiYazi"), [HorrorEvent.Handprints] = () => Shown("ElIzi"),
            [HorrorEvent.Radio] = () => Shown("RadyoSesi"), [HorrorEvent.DoorOpens] = () => bus.DoorOpen.Value,
            [HorrorEvent.LightsOut] = () => !bus.LightsOn.Value,
        };
        var errors = new List<string>();
        // Collects only exception-level logs, so an event that throws fails the test even when its
        // visual check passes.
        Application.LogCallback log = (m, st, t) => { if (t == LogType.Exception) errors.Add(m); };
        Application.logMessageReceived += log;
        SonDurakStage.Face(new Vector3(0f, 0.05f, 0f), new Vector3(0f, 1.6f, 6f));
        bus.ServerTeleport(Route.SegStart(1) + 30f, 1);
        var played = new HashSet<HorrorEvent>();
        for (int i = 0; i < 10; i++)
        {
            // Speed, door and lights are reset before each event so that the previous event's
            // state cannot satisfy the next check. Zeroing nextEvent makes an event due, and the
            // last entry in `recent` is taken as the one played.
            bus.Speed.Value = 10f;
            bus.DoorOpen.Value = false;
            bus.LightsOn.Value = true;
            Set(h, "nextEvent", 0f);
            Stage.Run("wait", "0.5");
            var e = recent.Last();
            played.Add(e);
            Assert.DoesNotContain(e, new[] { HorrorEvent.Knock, HorrorEvent.DistantScream, HorrorEvent.PassengerStare });
            if (shows.TryGetValue(e, out var shown)) Assert.True(shown(), e + " is seen");
        }
        Application.logMessageReceived -= log;
        Assert.Empty(errors);
        // Of the 10 events played, at least 5 must differ.
        Assert.True(played.Count >= 5);

        // Picks the first real episode in the plan, using the enum order (t > None) and skipping
        // Lineside and Finale. It then checks that, while that episode is active, a due event adds
        // nothing to `recent` and pushes nextEvent more than 25 seconds ahead.
        Approach(bus, plan.First(t => t > EpisodeType.None && t != EpisodeType.Lineside && t != EpisodeType.Finale), 1.5f, 8f);
        Stage.Run("wait", "0.3");
        Assert.True(EpisodeDirector.Instance.Active);
        var before = recent.ToList();
        Set(h, "nextEvent", 0f);
        Stage.Run("frames", "2");
        Assert.Equal(before, recent);
        Assert.True((float)Field(h, "nextEvent").GetValue(h) > Time.time + 25f);
    }

    [Fact]
    public void TheStalkerComesForAPlayerOutsideButFreezesWhenWatchedOrInTheHighBeam()
    {
        var bus = Round(0, p => true, out _);
        var h = HorrorDirector.Instance;
        // The player stands outside looking toward +z while the stalker spawns 30 units behind
        // them. Within a second it must have moved closer than z -27 and not be frozen.
        var p = SonDurakStage.Face(new Vector3(3.5f, -0.65f, 0f), new Vector3(3.5f, 1f, 30f));
        h.ServerSpawnStalker(new Vector3(6f, -0.7f, -30f), 1f);
        Stage.Run("wait", "1");
        Assert.False(h.StalkerFrozen.Value);
        Assert.True(h.StalkerPos.Value.z > -27f);

        // The player looks 2.3 units above the stalker. After the first half second, its position
        // must stay exactly the same for a full second.
        SonDurakStage.Face(null, h.StalkerPos.Value + Vector3.up * 2.3f);
        Stage.Run("wait", "0.5");
        var held = h.StalkerPos.Value;
        Stage.Run("wait", "1");
        Assert.True(h.StalkerFrozen.Value);
        Assert.Equal(held, h.StalkerPos.Value);

        // The player now looks away while the stalker spawns at z +30. The high beam alone holds
        // it within 0.01 of z 30, and once the beam is off it must move under z 28 within a
        // second.
        SonDurakStage.Face(null, new Vector3(3.5f, 1f, -30f));
        h.ServerSpawnStalker(new Vector3(3f, -0.7f, 30f), 1f);
        bus.HighBeam.Value = true;
        Stage.Run("wait", "1");
        Assert.True(h.StalkerFrozen.Value);
        Assert.Equal(30f, h.StalkerPos.Value.z, 2);
        bus.HighBeam.Value = false;
        Stage.Run("wait", "1");
        Assert.False(h.StalkerFrozen.Value);
        Assert.True(h.StalkerPos.Value.z < 28f);
    }

    [Fact]
    public void KemalUstasNoteOnTheDashboardIsReadOnceAndCounted()
    {
        // Clears the saved note bitmask. Reading night 1's note must leave it at 2 (bit 1) and
        // show the YENİ mark.
        PlayerPrefs.SetInt("sd_notes_found", 0);
        var bus = Round(1, p => true, out _);
        var note = Item<StoryNote>(n => n.spot == Campaign.NoteSpot.Dashboard);
        Assert.False(StoryNote.Visible(Campaign.NoteSpot.LineBoard, -1));
        var p = SonDurakStage.Face(new Vector3(0.8f, 0.05f, 5f), note.transform.position);
        Assert.Contains("Al ve oku", p.CurrentPrompt);
        Stage.Run("key", "E 1");
        Assert.True(bus.NoteTaken.Value);
        Assert.Contains("KEMAL USTA'NIN NOTU · Torpido", Stage.Screen);
        Assert.Contains("YENİ", Stage.Screen);
        Assert.Contains(Campaign.NoteText(1), Stage.Screen);
        Assert.Equal(2, PlayerPrefs.GetInt("sd_notes_found"));
        // Once read, the note offers no prompt.
        Assert.Equal("", note.Prompt(p));

        // A second TakeNoteRpc followed by ending the round must still report 1 in the Notes
        // column. That column sits at index 2 + Stat.Notes in the '|'-split report.
        bus.TakeNoteRpc();
        bus.ServerEndRound("Test");
        var row = bus.Report.Value.ToString().Split('|');
        Assert.Equal("1", row[2 + (int)BusState.Stat.Notes]);
    }

    [Fact]
    public void OnTheSecondNightTheNoteWaitsOnTheBoardOfStopThreeAndIsTakenOnlyThere()
    {
        // Bit 2 is already set, so night 2's note must show without the YENİ mark.
        PlayerPrefs.SetInt("sd_notes_found", 1 << 2);
        var bus = Round(2, p => true, out _);
        Assert.True(StoryNote.Visible(Campaign.NoteSpot.StopBoard, 2));
        Assert.False(StoryNote.Visible(Campaign.NoteSpot.StopBoard, 1));
        Assert.False(StoryNote.Visible(Campaign.NoteSpot.Dashboard, -1));
        // With the bus 2 units short of stop index 2 (shown as "Durak 3"), TakeNoteRpc from the
        // bus is refused. Only reading it at the board counts.
        bus.ServerTeleport(BusState.StopDistance(2) - 2f, 2);
        Stage.Run("wait", "0.5");
        bus.TakeNoteRpc();
        Assert.False(bus.NoteTaken.Value);

        var note = Item<StoryNote>(n => n.spot == Campaign.NoteSpot.StopBoard && n.stop == 2);
        SonDurakStage.Face(new Vector3(note.transform.position.x - 0.5f, -0.65f, note.transform.position.z - 0.9f), note.transform.position);
        Stage.Run("key", "E 1");
        Assert.True(bus.NoteTaken.Value);
        Assert.Contains("Durak 3 panosu", Stage.Screen);
        Assert.DoesNotContain("YENİ", Stage.Screen);
    }

    [Fact]
    public void OnTheThirdNightAnUncountedRiderAppearsInABackSeatAndIsRemoved()
    {
        var bus = Round(3, p => p[2] == EpisodeType.Lineside, out _);
        SonDurakStage.Face(new Vector3(0.3f, 0.05f, 4f), new Vector3(0.3f, 1.6f, 8f));
        // Jumps 100 units past stop 1 into segment 2, which holds Lineside. Exactly one passenger
        // must appear within 3 seconds, marked Uninvited, in the back half of the seats, and not
        // counted as boarded.
        bus.ServerTeleport(BusState.StopDistance(1) + 100f, 2);
        bus.Speed.Value = 9f;
        Stage.Until(() => Passenger.All.Count == 1, 3f);
        var rider = Passenger.All[0];
        Assert.True(Traits.Has(rider.TraitBits.Value, Trait.Uninvited));
        Assert.True(rider.SeatIndex >= BusBuilder.SeatCount / 2);
        Assert.Equal(0, bus.Boarded.Value);

        var seat = BusBuilder.SeatPosition(rider.SeatIndex);
        // The player stands in the aisle 0.6 units ahead of that seat and looks at the rider, so G
        // is aimed at them. One mimic must then be counted as caught.
        SonDurakStage.Face(BusBuilder.AisleAt(seat.z) + new Vector3(0f, 0.05f, 0.6f), seat + Vector3.up * 0.9f);
        Stage.Run("press", "G");
        Assert.Equal(1, bus.MimicsCaught.Value);
        Assert.Contains("O BİZDEN DEĞİLDİ", Stage.Screen);
    }

    [Fact]
    public void OnTheFourthNightDurakThirteenKnocksAndOpeningTheDoorLetsSomethingIn()
    {
        var bus = Round(4, p => true, out _);
        Assert.True(Shown("Durak13"));
        TakeTheWheel();
        // Jumps to 200 units on segment 0, where the knocking text is expected while the lights
        // are still on. F, pressed at the wheel, must then turn the lights off and leave a hunting
        // passenger aboard.
        bus.ServerTeleport(200f, 0);
        Stage.Run("wait", "0.3");
        Assert.Contains("kapıyı tıklatıyor", Stage.Screen);
        Assert.True(bus.LightsOn.Value);
        Stage.Run("press", "F");
        Stage.Run("wait", "0.2");
        Assert.False(bus.LightsOn.Value);
        Assert.Contains(Passenger.All, x => x.CurrentState == PassengerState.Hunting);
        Assert.Contains("Biri bindi", Stage.Screen);
    }
}
