/*
 * Tests the bus game's route planning, campaign progress and a few shared helpers. Route.Plan maps
 * a seed to eight segment types, with an empty first and a finale last; the other tests check
 * segment bounds against stop distances, progress saved to the prefs file, crew-scaled quotas, the
 * counted CCTV switch and the mob view's smoothing.
 */
using System.Linq;
using SonDurak;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class RouteCampaignTests
{
    [Fact]
    public void ThePlanOfASeedFollowsTheRouteRules()
    {
        for (int seed = 1; seed < 400; seed++)
        {
            // For every seed from 1 to 399, no type in the middle six repeats except Lineside, and
            // Finale appears only last.
            var plan = Route.Plan(seed);
            Assert.Equal(8, plan.Length);
            Assert.Equal(EpisodeType.None, plan[0]);
            Assert.Equal(EpisodeType.Finale, plan[7]);
            var episodes = plan.Skip(1).Take(6).Where(t => t != EpisodeType.Lineside).ToList();
            Assert.Equal(episodes.Count, episodes.Distinct().Count());
            Assert.DoesNotContain(EpisodeType.Finale, episodes);
            var copy = (EpisodeType[])plan.Clone();
            // Planning another seed in between must not change this seed's plan, so a plan depends
            // on its seed alone.
            Route.Plan(seed + 1000);
            Assert.Equal(copy, Route.Plan(seed));
            foreach (var type in episodes)
            {
                Assert.True(Route.Has(seed, type, out float start));
                Assert.Equal(Route.SegStart(System.Array.IndexOf(plan, type)), start);
            }
        }
        int tunnelSeed = Enumerable.Range(1, 400).First(s => Route.Plan(s).Contains(EpisodeType.Tunnel));
        Route.Has(tunnelSeed, EpisodeType.Tunnel, out float tunnel);
        // NoObstacles is true 300 units into a tunnel segment but false 10 units in.
        Assert.True(Route.NoObstacles(tunnelSeed, tunnel + 300f));
        Assert.False(Route.NoObstacles(tunnelSeed, tunnel + 10f));
        Assert.False(Route.Has(tunnelSeed, EpisodeType.Tunnel + 100, out _));
    }

    [Fact]
    public void SegmentsEndAtTheStopsAndTheGateLiesPastTheLast()
    {
        Assert.Equal(0f, Route.SegStart(0));
        Assert.Equal(300f, Route.SegEnd(0));
        Assert.Equal(BusState.StopDistance(2), Route.SegStart(3));
        Assert.Equal(BusState.StopDistance(3), Route.SegEnd(3));
        Assert.Equal(0, Route.SegmentAt(0f));
        Assert.Equal(1, Route.SegmentAt(300f));
        // Segment n ends at stop n and starts at stop n-1; a distance on a boundary belongs to the
        // later segment, and any distance past the end falls in segment 7.
        Assert.Equal(7, Route.SegmentAt(99999f));
        Assert.True(Route.GateDistance > BusState.StopDistance(7) + BusBuilder.HalfLength);

        var bus = SonDurakStage.HostRound();
        // The seed is set after hosting, and the fork checks below expect BusState to answer from
        // that seed's plan.
        bus.Seed.Value = Enumerable.Range(1, 100).First(s => Route.Plan(s).Contains(EpisodeType.Fork));
        int fork = System.Array.IndexOf(Route.Plan(bus.Seed.Value), EpisodeType.Fork);
        Assert.True(BusState.HasFork(fork));
        Assert.InRange(BusState.ForkD(fork), Route.SegStart(fork), Route.SegEnd(fork));
        Assert.False(BusState.HasFork(0) || BusState.HasFork(7));
    }

    [Fact]
    public void CampaignProgressAndNotesAreKeptAcrossARestart()
    {
        System.IO.File.Delete(System.IO.Path.Combine(Application.persistentDataPath, "playerprefs.txt"));
        PlayerPrefs.SetInt("sd_night_unlocked", 1);
        PlayerPrefs.SetInt("sd_nights_done", 0);
        PlayerPrefs.SetInt("sd_notes_found", 0);
        Assert.Equal(1, Campaign.Unlocked);
        Assert.True(Campaign.Complete(1));
        // Completing a night returns true only the first time, and completing night 1 unlocks
        // night 2; completing night 5 later leaves Unlocked at 2.
        Assert.False(Campaign.Complete(1));
        Assert.True(Campaign.MarkNote(2));
        Assert.False(Campaign.MarkNote(2));
        Assert.False(Campaign.MarkNote(5));

        var saved = System.IO.File.ReadAllText(System.IO.Path.Combine(Application.persistentDataPath, "playerprefs.txt"));
        Assert.Contains("sd_night_unlocked=2", saved);
        // Marking note 2 stores 4, one bit per note, and marking it again returns false.
        Assert.Contains("sd_notes_found=4", saved);
        Assert.True(Campaign.Complete(5));
        Assert.Equal(2, Campaign.Unlocked);
    }

    [Fact]
    public void TheQuotaGrowsWithTheCrewAndIsRoundedToFives()
    {
        Assert.True(Campaign.Quota(1, 1) < Campaign.Quota(1, 2));
        Assert.True(Campaign.Quota(1, 4) < Campaign.Quota(5, 4));
        // A crew of nine gets the same quota as a crew of four, so crew size stops counting at
        // four or fewer.
        Assert.Equal(Campaign.Quota(3, 4), Campaign.Quota(3, 9));
        SonDurakStage.HostRound();
        Assert.Equal(0, BusState.Quota % 5);
    }

    [Fact]
    public void TheCctvScreenStaysOnUntilItsLastUserSwitchesItOff()
    {
        SonDurakStage.Start();
        var camera = Stage.Find<BusBuilder>().cctvCamera;
        Cctv.Off();
        Cctv.On();
        Cctv.On();
        Cctv.Off();
        // The screen keeps a count of users: after two Ons, one Off leaves it on and the second
        // turns it off; an Off at zero does not stop the next On from turning it back on.
        Assert.True(camera.enabled);
        Cctv.Off();
        Assert.False(camera.enabled);
        Cctv.Off();
        Cctv.On();
        Assert.True(camera.enabled);
        Cctv.Off();
    }

    [Fact]
    public void MobViewFollowsTheMobList()
    {
        SonDurakStage.Start();
        var list = new NetworkList<Vector4>();
        var view = new MobView("Test", null);
        list.Add(new Vector4(1f, 0f, 5f, 2f));
        list.Add(new Vector4(-1f, 0f, 8f, 0f));
        view.Tick(list, 0.1f);
        Assert.Equal(2, view.Count);
        Assert.Equal(new Vector3(1f, 0f, 5f), view.PositionOf(0));
        list[0] = new Vector4(2f, 0f, 5f, 2f);
        view.Tick(list, 0.05f);
        // After a 0.05 tick the view has moved only part of the way from x 1 toward the new x 2,
        // so positions are smoothed rather than snapped.
        Assert.InRange(view.PositionOf(0).x, 1.1f, 1.9f);
        Assert.True(MobView.IsCrawler(1) == MobView.IsCrawler(4));
        view.Destroy();
    }
}
