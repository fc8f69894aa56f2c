using System;
using System.Linq;
using SonDurak;
using Unity.Netcode;
using UnityEngine;
using Xunit;

/// <summary>The route's episodes (tunnel, inspector, loop, fork, crossing), each started by EpisodeDirector where
/// Route.Plan puts it and played by the local player at the wheel.</summary>
public class EpisodeTests
{
    /// <summary>
    /// Shortcuts re-read on every use, so they follow whichever director and local player the
    /// current round has spawned.
    /// </summary>
    static EpisodeDirector D => EpisodeDirector.Instance;
    static PlayerController Me => PlayerController.Local;

    /// <summary>A local round whose seed plans the episode (new rounds are started, as Enter does in the garage, until
    /// one does and <paramref name="accept"/> likes how it began); the bus is put 2 m short of the episode's start in
    /// its segment with the local player at the wheel and driven over it, so EpisodeDirector starts it.</summary>
    static BusState Begin(EpisodeType type, float start, out int seg, int night = 1, Func<int, bool> accept = null)
    {
        var bus = SonDurakStage.HostRound();
        GameBootstrap.Instance.NightChoice = night;
        // ServerStartRound is called again after a rejected round. The 500 tries bound the search,
        // so a type no seed plans ends in the exception below instead of a hang.
        for (int round = 0; round < 500; round++)
        {
            bus.ServerStartRound();
            if (!Route.Has(bus.Seed.Value, type, out float s)) continue;
            // Looked up one metre past the planned start, so a start lying exactly on a segment
            // boundary still resolves to the episode's own segment.
            seg = Route.SegmentAt(s + 1f);
            bus.DriverClientId.Value = NetworkManager.Singleton.LocalClientId;
            // With start 105 the bus lands at s + 103. At 8 m/s with W held it crosses the start
            // within the 3 s allowed below.
            bus.ServerTeleport(s + start - 2f, seg);
            bus.Speed.Value = 8f;
            // One frame at the new spot with no episode shows that the teleport alone starts
            // nothing. Only driving over the start does.
            Stage.Run("frames", "1");
            Assert.Equal(EpisodeType.None, D.CurrentType);
            Stage.Until(() => D.CurrentType == type, 3f, "W");
            Assert.True(bus.Distance.Value >= s + start);
            // The accept check runs after the episode has begun, so it can read the episode's
            // Mode. A rejected round is replaced by the next ServerStartRound.
            if (accept == null || accept(seg)) return bus;
        }
        throw new Xunit.Sdk.XunitException("No round began with " + type);
    }

    /// <summary>
    /// Tunnel lamps are found only by this object name. Renaming them makes the count stay 0.
    /// </summary>
    static int TunnelLightsOn() => UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Count(l => l.name == "TunelIsigi" && l.enabled);

    [Fact]
    public void TunnelRunnerComesAlongsideBreaksInWhenTheBusSlowsClimbsOnTheRoofKillsTheLightsAndTheExitEndsIt()
    {
        var bus = Begin(EpisodeType.Tunnel, 105f, out int seg);
        // Mouth is 150 m into the segment. Later spots are fractions of 460 m past it: 0.56 gives
        // 257.6 m and 0.87 gives 400.2 m.
        float mouth = Route.SegStart(seg) + 150f;
        Stage.Until(() => D.Stage.Value == 1, 5f, "W");
        // Stage 1 must not come before the bus has reached the mouth.
        Assert.True(bus.Distance.Value >= mouth);
        Assert.Equal(1, D.Mode.Value);                                     // duvarda, arkadan koşuyor
        Assert.True(D.P.Value.z < -30f && Mathf.Abs(D.P.Value.x) > 4f);
        Stage.Until(() => D.Mode.Value == 2, 13f, "W");                          // yanımıza geldi
        Assert.True(TunnelLightsOn() > 0);

        // Health starts at 2. Holding S brakes the bus below 3 m/s, which is what lets the runner
        // in.
        Stage.Until(() => Me.Health.Value < 2, 15f, "S");                       // yavaşladık: arka camı kırıp girdi
        Assert.True(bus.Speed.Value < 3f);
        Assert.Contains("Arka cam patladı", Stage.Screen);

        // The driver is set again so the W held by the next Until drives the bus.
        bus.DriverClientId.Value = NetworkManager.Singleton.LocalClientId;   // direksiyona geri
        bus.ServerTeleport(mouth + 0.56f * 460f, seg);
        bus.Speed.Value = 15f;
        Stage.Until(() => D.Mode.Value == PuzzleMode.GizemTunel, 3f, "W");       // tavanda: tünel lambaları söner
        // Two frames let the lamps be switched off before they are counted.
        Stage.Run("frames", "2");
        Assert.Equal(0, TunnelLightsOn());
        Stage.Until(() => !bus.LightsOn.Value, 5f, "W");                         // otobüsün ışıkları da
        Assert.Equal(EpisodeType.Tunnel, D.CurrentType);

        bus.ServerTeleport(mouth + 0.87f * 460f, seg);
        Stage.Until(() => D.CurrentType == EpisodeType.None, 8f, "W");
        // The episode may only end once the bus is more than 480 m past the mouth, beyond the 460
        // m the fractions use.
        Assert.True(bus.Distance.Value > mouth + 480f);
        Assert.Contains("Tünelden çıktınız", Stage.Screen);
    }

    [Fact]
    public void InspectorWalksOnlyUnwatchedFreezesUnderTheMonitorAndLeavesAtAStopWithTheDoorOpen()
    {
        var bus = Begin(EpisodeType.Inspector, 55f, out int seg);
        Assert.Equal(1, D.Stage.Value);                                    // av
        Assert.Equal(0, D.Mode.Value);
        Vector3 rear = D.P.Value;
        Assert.Contains("Arka kapının önünde biri duruyor", Stage.Screen);

        // No key is held, so the driver faces the road. That is when the inspector walks.
        Stage.Until(() => D.Mode.Value == 1, 7f);                                // şoför yola bakıyor: yürür
        Stage.Run("wait", "1");
        // The inspector must have moved at least half a metre forward (z rising) in that second.
        Assert.True(D.P.Value.z > rear.z + 0.5f);

        SonDurakStage.LookAt(Cctv.MonitorPos);                                           // kamera ekranına bakınca donar
        Stage.Run("frames", "2");
        Assert.Equal(0, D.Mode.Value);
        Vector3 held = D.P.Value;
        Stage.Run("wait", "1.5");
        // Exact equality: while watched, the inspector must not drift at all.
        Assert.Equal(held, D.P.Value);

        // From 4 m short of the stop, standing still, AtStop must turn true within a second.
        bus.ServerTeleport(BusState.StopDistance(seg) - 4f, seg);         // durakta durup kapıyı açınca iner
        bus.Speed.Value = 0f;
        Stage.Until(() => bus.AtStop.Value, 1f);
        // F opens the door. The inspector leaves only at a stop with the door open.
        Stage.Run("press", "F");
        Assert.True(bus.DoorOpen.Value);
        Stage.Until(() => D.CurrentType == EpisodeType.None, 12f);
        Assert.Contains("Kontrolör indi", Stage.Screen);
    }

    [Fact]
    public void SaltKeepsTheUnwatchedInspectorFrozen()
    {
        Begin(EpisodeType.Inspector, 55f, out _);
        Me.Bag.Value = Shop.BagSet(0, (int)ItemType.Salt, 1);
        Stage.Run("press", "Digit5");
        Stage.Run("press", "Q");
        Assert.True(Me.IsSalted);
        Vector3 rear = D.P.Value;
        // Eight seconds covers the first wait. Salt must keep Mode 0, the position exactly
        // unchanged and health at 2.
        Stage.Run("wait", "8");                                            // ilk bekleme geçti, kimse bakmıyor
        Assert.Equal(0, D.Mode.Value);
        Assert.Equal(rear, D.P.Value);
        Assert.Equal(2, Me.Health.Value);
    }

    /// <summary>One lap of the loop street: the bus is put mid-road 20 m before the lap's end at the bridge, the
    /// driver steers into a lane (A: left, D: right) and drives on until the lap ends.</summary>
    static void Lap(BusState bus, int seg, string lane)
    {
        // The lap ends 170 + 148 = 318 m into the segment, so the bus starts at 298 m.
        float lapEnd = Route.SegStart(seg) + 170f + 148f;
        // F1 holds the lap count as a float and is rounded before comparing.
        int laps = Mathf.RoundToInt(D.F1.Value);
        bus.ServerTeleport(lapEnd - 20f, seg);
        // Mid-road, so only the lane key held decides which side the bus takes.
        bus.BusX.Value = 0f;
        bus.Speed.Value = 12f;
        Stage.Run("key", "W+" + lane + " 0.6");
        // Also stops when the episode has ended, because a finishing lap may not raise the count.
        Stage.Until(() => Mathf.RoundToInt(D.F1.Value) > laps || D.CurrentType != EpisodeType.Loop, 2f, "W");
    }

    [Fact]
    public void LoopRepeatsTheStreetUntilThreeLapsInARowTakeTheRightLaneAtTheBridgeThenTheExitEndsIt()
    {
        var bus = Begin(EpisodeType.Loop, 60f, out int seg);
        Assert.Equal(1, D.Stage.Value);
        // ActiveAnomaly is read again before each lap, and the correct lane follows from it.
        Lap(bus, seg, EpLoop.ActiveAnomaly != 0 ? "D" : "A");              // yanlış şerit: sayaç sıfır, aynı sokak
        Assert.Equal(0, D.I1.Value);
        Assert.Contains("YANLIŞ", Stage.Screen);
        // A wrong lap puts the bus back before the street's 170 m mark.
        Assert.True(bus.Distance.Value < Route.SegStart(seg) + 170f);
        for (int right = 1; right <= 3; right++)                          // anomali varsa sol, yoksa sağ
        {
            Lap(bus, seg, EpLoop.ActiveAnomaly != 0 ? "A" : "D");
            // I1 counts correct laps in a row. The wrong lap above left it at 0.
            Assert.Equal(right, D.I1.Value);
        }
        Assert.Equal(2, D.Stage.Value);                                    // çıkış açıldı: bu tur başa dönmez
        Stage.Until(() => D.CurrentType == EpisodeType.None, 4f, "W");
        Assert.Contains("Döngü kırıldı", Stage.Screen);
        // Breaking the loop does not end the round.
        Assert.Equal(GamePhase.Driving, bus.CurrentPhase);
    }

    [Fact]
    public void TenLoopLapsWithoutTheExitEndTheRound()
    {
        var bus = Begin(EpisodeType.Loop, 60f, out int seg);
        // Ten laps, every one wrong. The tenth ends the round with ending 9.
        for (int lap = 1; lap <= 10; lap++)
            Lap(bus, seg, EpLoop.ActiveAnomaly != 0 ? "D" : "A");
        Assert.Equal(GamePhase.Finished, bus.CurrentPhase);
        Assert.Equal(9, bus.Ending.Value);
        Assert.Equal("Döngüden çıkamadınız.", bus.EndReason.Value.ToString());
    }

    static bool FakeSign(int seg)
    {
        // Only the last flag is used: whether this round's fork has the fake, mirrored sign.
        BusState.ForkInfo(BusState.Instance.Seed.Value, seg, out _, out _, out _, out bool fake);
        return fake;
    }

    /// <summary>Drives up to the fork's signs and reads them as the driver sees them: the lane key (A or D) of the
    /// sign that names the radio's district forwards, and of the other one.</summary>
    static (string right, string other) ReadForkSigns(BusState bus, int seg, out string district)
    {
        // 48 m before the fork. Two frames let the objective text and the signs be set up.
        bus.ServerTeleport(BusState.ForkD(seg) - 48f, seg);
        Stage.Run("frames", "2");
        string objective = D.Objective.Value.ToString();
        // Single throws unless exactly one district name appears in the objective.
        district = BusState.MapNames.Single(n => objective.Contains("Kavşakta " + n + " yoluna"));
        var signs = UnityEngine.Object.FindObjectsByType<TextMesh>(FindObjectsSortMode.None)
            .Where(t => t.transform.parent.name == "Kavsak" + seg).ToDictionary(t => t.name, t => t.text);
        // Only the left sign is read. If it does not name the district forwards, the right lane
        // (D) is taken as correct.
        bool left = signs["SolYazi"].Contains(district);
        return left ? ("A", "D") : ("D", "A");
    }

    /// <summary>Puts the bus mid-road at the given speed before the fork and holds the lane key through it.</summary>
    static void TakeFork(BusState bus, int seg, string lane, float speed)
    {
        // Mid-road and 12 m short, so the held lane key alone picks the branch. The fork is
        // decided once the segment's RouteDone bit is set.
        bus.ServerTeleport(BusState.ForkD(seg) - 12f, seg);
        bus.BusX.Value = 0f;
        bus.Speed.Value = speed;
        Stage.Until(() => (bus.RouteDone.Value & (1 << seg)) != 0, 3f, lane);
    }

    [Fact]
    public void ForkFollowingTheRadiosDistrictPastTheMirroredFakeSignIsTheRightRoadAndEndsIt()
    {
        // Night 0, and only a round whose fork has the fake sign is accepted.
        var bus = Begin(EpisodeType.Fork, EpFork.StartAt, out int seg, 0, FakeSign);
        Assert.Equal(1, D.Stage.Value);
        var lanes = ReadForkSigns(bus, seg, out string district);
        Assert.Contains("Telsiz cızırdadı", Stage.Screen);
        var signs = UnityEngine.Object.FindObjectsByType<TextMesh>(FindObjectsSortMode.None)
            .Where(t => t.transform.parent.name == "Kavsak" + seg).Select(t => t.text).ToList();
        Assert.Contains(signs, t => t.Contains(BusState.Mirror(district)));    // sahte tabela: aynı semt, ters yazı

        TakeFork(bus, seg, lanes.right, 12f);
        Assert.Equal(2, D.Stage.Value);
        Assert.Contains("DOĞRU YOL", Stage.Screen);
        // The correct road brings no stalker.
        Assert.False(HorrorDirector.Instance.StalkerOn.Value);
        Stage.Until(() => D.CurrentType == EpisodeType.None, 5f, "W");
    }

    [Fact]
    public void AWrongTurnAtTheForkBringsTheStalkerUntilTheNextStopComesInSight()
    {
        var bus = Begin(EpisodeType.Fork, EpFork.StartAt, out int seg);
        var lanes = ReadForkSigns(bus, seg, out _);
        TakeFork(bus, seg, lanes.other, 6f);                               // yavaşça, yanlış şeride
        Assert.Equal(3, D.Stage.Value);
        Assert.Contains("YANLIŞ YOL", D.Objective.Value.ToString());
        Stage.Run("wait", "1");
        Assert.True(HorrorDirector.Instance.StalkerOn.Value);             // arkada bir şey yola çıktı
        // 69 m before the segment's end counts as the next stop being in sight, which ends the
        // episode within a second.
        bus.ServerTeleport(Route.SegEnd(seg) - 69f, seg);                  // durak göründü
        Stage.Until(() => D.CurrentType == EpisodeType.None, 1f);
        Assert.False(HorrorDirector.Instance.StalkerOn.Value);
        Assert.Contains("Kurtuldunuz", Stage.Screen);
    }

    /// <summary>From the wheel: stand up and walk (W) towards a point until within reach, then look at it.</summary>
    static void WalkTo(Vector3 point, float reach)
    {
        // E is pressed only when driving. If pressed on foot, it would act on whatever is in view.
        if (Me.IsDriving) Stage.Run("press", "E");
        // Distance is measured on the ground plane, so height differences do not keep the player
        // out of reach.
        Func<float> dist = () => Vector2.Distance(new Vector2(Me.transform.position.x, Me.transform.position.z), new Vector2(point.x, point.z));
        // At most 40 steps of 0.2 s, about 8 s of walking, before the reach assertion fails.
        for (int i = 0; i < 40 && dist() > reach; i++)
        {
            // Looking at head height keeps the walk level. The last look below aims at the point
            // itself.
            SonDurakStage.LookAt(new Vector3(point.x, Me.Head.position.y, point.z));
            Stage.Run("key", "W 0.2");
        }
        Assert.True(dist() <= reach);
        SonDurakStage.LookAt(point);
    }

    /// <summary>
    /// Single throws unless exactly one WorldItem sits under the switch box.
    /// </summary>
    static Transform SwitchBox() => UnityEngine.Object.FindObjectsByType<WorldItem>(FindObjectsSortMode.None).Single(w => w.transform.parent.name == "SalterKutusu").transform;

    /// <summary>With the bus brought to the barrier, no coast hillside rock ("Yamac") stands within 3 m of the switch
    /// box: the roadside keeps no room round it, so such a rock can bar the walk or the look.</summary>
    static bool SwitchBoxClear(int seg)
    {
        // The bus is moved 25 m before the rails, and one frame lets the roadside there be placed
        // before it is searched.
        BusState.Instance.ServerTeleport(Route.SegStart(seg) + 330f - 25f, seg);
        Stage.Run("frames", "1");
        // 6 m square means 3 m each side. The 100 m height makes vertical position irrelevant.
        var near = new Bounds(SwitchBox().position, new Vector3(6f, 100f, 6f));
        // Renderers with no parent are skipped by the null-conditional.
        return !UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).Any(r => r.transform.parent?.name == "Yamac" && r.bounds.Intersects(near));
    }

    [Fact]
    public void CrossingBarrierHoldsTheBusTheGhostTrainPassesAndTheSwitchBoxLiftsTheBarrierSoTheBusCrosses()
    {
        // Mode 0 is the barrier variant. The switch box must also be reachable.
        var bus = Begin(EpisodeType.Crossing, 140f, out int seg, accept: s => D.Mode.Value == 0 && SwitchBoxClear(s));
        float rails = Route.SegStart(seg) + 330f;
        Assert.Contains("tren çanı", Stage.Screen);
        bus.ServerTeleport(rails - 25f, seg);
        bus.Speed.Value = 6f;
        Stage.Until(() => bus.Distance.Value >= rails - 9.7f, 4f, "W");         // bariyere dayandı
        Stage.Run("key", "W 0.5");
        // The barrier holds the bus at rails − 9.6 m, to two decimals, even with W held another
        // half second.
        Assert.Equal(rails - 9.6f, bus.Distance.Value, 2);
        Stage.Until(() => D.Stage.Value == 2, 1f);                               // çan çalıyor, tren yok
        Stage.Until(() => D.Stage.Value == 3, 14f);                              // hayalet tren geçiyor
        Stage.Until(() => D.Stage.Value == 4, 36f);                              // geçti, bariyer inik kaldı
        Stage.Run("key", "W 0.5");
        // The barrier is still down after the train, so the bus has not moved.
        Assert.Equal(rails - 9.6f, bus.Distance.Value, 2);

        // F opens the door, so the walk can leave the bus. IsOutside confirms it.
        Stage.Run("press", "F");
        WalkTo(SwitchBox().position, 1.4f);
        Assert.True(Me.IsOutside);
        Stage.Run("wait", "0.5");                                                // bakış yürüyüşten durulsun
        SonDurakStage.LookAt(SwitchBox().position);
        // W keeps walking until the prompt shows, in case something stands between the player and
        // the box.
        Stage.Until(() => Me.CurrentPrompt.Contains("BARİYERİ KALDIR"), 1f, "W");  // önünde bir çit varsa ona dek
        // E is held 3.2 s to work the switch.
        Stage.Run("key", "E 3.2");
        Assert.Equal(5, D.Stage.Value);
        // A negative ServerBarrierD means no barrier holds the bus.
        Assert.True(bus.ServerBarrierD < 0f);
        Assert.Contains("bariyeri kaldırdı", Stage.Screen);

        bus.DriverClientId.Value = NetworkManager.Singleton.LocalClientId;   // direksiyona dönüldü
        Stage.Run("press", "F");
        Stage.Until(() => D.CurrentType == EpisodeType.None, 7f, "W");
        // These checks treat Distance + 6.2 as the bus's front and Distance − 6.2 as its rear.
        // Here the front must be at least 30 m past the rails.
        Assert.True(bus.Distance.Value + 6.2f > rails + 30f);
    }

    [Fact]
    public void StallOnTheRailsTheEngineDiesThereAndRepairingItGetsTheBusOffBeforeTheTrain()
    {
        // Mode 1 is the stall variant, where the barriers are already up.
        var bus = Begin(EpisodeType.Crossing, 140f, out int seg, accept: _ => D.Mode.Value == 1);
        float rails = Route.SegStart(seg) + 330f;
        Assert.True(bus.ServerBarrierD < 0f);                              // bariyerler kalkık
        bus.ServerTeleport(rails - 15f, seg);
        bus.Speed.Value = 6f;
        Stage.Until(() => D.Stage.Value == 6, 3f, "W");
        Assert.True(bus.EngineBroken.Value);
        Assert.Contains("RAYLARIN ÜSTÜNDE", Stage.Screen);
        Stage.Run("key", "W 0.5");
        // The front is still past rails − 1.7 with W held, so the dead engine keeps the bus on the
        // rails.
        Assert.True(bus.Distance.Value + 6.2f > rails - 1.7f);             // otobüs raylarda kaldı

        WalkTo(BusBuilder.EnginePos, 1.2f);                                 // motoru tamir et
        Assert.Contains("MOTORU TAMİR ET", Me.CurrentPrompt);
        Stage.Run("key", "E 3.2");
        Assert.False(bus.EngineBroken.Value);
        Assert.Contains("motoru tamir etti", Stage.Screen);
        bus.DriverClientId.Value = NetworkManager.Singleton.LocalClientId;
        Stage.Until(() => bus.Distance.Value - 6.2f > rails + 1.7f, 4f, "W");    // raylardan çıktı
        // Braking after the rear clears rails + 1.7 keeps the bus in place. Unchanged Damage then
        // shows the train never hit it.
        Stage.Run("key", "S 2");
        float damage = bus.Damage.Value;
        Stage.Until(() => D.Stage.Value == 3, 40f);
        Assert.Contains("Kıl payı", Stage.Screen);
        Assert.Equal(damage, bus.Damage.Value);
    }
}
