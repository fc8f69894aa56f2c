/*
 * Drives the particles demo scene, reloaded for every test, and checks the ambient effect's public
 * behaviour: particles following a moving camera, profile swaps and resets, clamped setters, wind
 * from an angle or a WindZone, trail residue, and the demo's panel, fly camera and ground. Most
 * tests advance simulated time with Stage.Run before reading particle counts, so their assertions
 * rely on the effect having emitted during those waits.
 */
using System.Linq;
using BelvaBex.AmbientParticlesEssentials;
using BelvaBex.AmbientParticlesEssentials.Demo;
using UnityEngine;
using Xunit;

public class ParticlesDemoTests
{
    /// <summary>
    /// Loading the scene afresh each time keeps settings changed by an earlier test from carrying
    /// over.
    /// </summary>
    static AmbientBiomeParticles Effect()
    {
        Stage.Load("AmbientParticlesDemo");
        return Stage.Find<AmbientBiomeParticles>();
    }

    /// <summary>
    /// A missing system reads as zero particles instead of throwing, so a layer that was never
    /// created counts as empty.
    /// </summary>
    static int Count(ParticleSystem system) => system == null ? 0 : system.particleCount;

    static ParticleSystem.Particle[] Particles(ParticleSystem system)
    {
        var buffer = new ParticleSystem.Particle[system.particleCount];
        system.GetParticles(buffer);
        return buffer;
    }

    [Fact]
    public void TheVolumeKeepsItsParticlesAroundAMovingObserver()
    {
        var effect = Effect();
        var camera = Camera.main.transform;
        Stage.Run("wait", "1");
        var fine = effect.GetLayerSystem(0);
        Assert.InRange(Count(fine), 100, effect.ParticleCount);
        Assert.True(Particles(fine).Max(p => (p.position - camera.position).magnitude) < effect.SpawnRadius * 2f);

        // A 200-unit jump followed by the same bound shows the volume moved with the camera rather
        // than staying where it first spawned.
        camera.position += new Vector3(200f, 0f, 0f);
        Stage.Run("wait", "1");
        Assert.InRange(Count(fine), 100, effect.ParticleCount);
        Assert.True(Particles(fine).Max(p => (p.position - camera.position).magnitude) < effect.SpawnRadius * 2f);
    }

    [Fact]
    public void SetProfileAndResetToProfileTakeTheProfilesSettings()
    {
        var effect = Effect();
        var ash = ScriptableObject.CreateInstance<AmbientParticleProfile>();
        ash.ConfigureAmbientAshDefaults();
        effect.SetProfile(ash);
        Assert.Same(ash, effect.Profile);
        // Index 1 is the second layer; its name comes from the ash preset, so this confirms
        // SetProfile rebuilt the layers from the new profile.
        Assert.Equal("Round glowing embers", effect.GetLayerName(1));

        effect.SetDensity(0.3f);
        effect.SetLayerEnabled(2, false);
        effect.ResetToProfile();
        Assert.Equal(ash.Density, effect.Density);
        Assert.True(effect.IsLayerEnabled(2));
    }

    [Fact]
    public void ALayerToggledOffEmptiesAndTheOthersKeepTheirShare()
    {
        var effect = Effect();
        Stage.Run("wait", "0.5");
        Assert.True(Count(effect.GetLayerSystem(1)) > 0);
        effect.SetLayerEnabled(1, false);
        Stage.Run("wait", "0.5");
        // The disabled layer is checked through a maxParticles cap of zero, while layer 0 still
        // holding particles shows the other layers keep emitting.
        Assert.Equal(0, effect.GetLayerSystem(1).main.maxParticles);
        Assert.True(Count(effect.GetLayerSystem(0)) > 0);
    }

    [Fact]
    public void TuningSettersClampToTheirRanges()
    {
        var effect = Effect();
        effect.SetDensity(5f);
        effect.SetParticleCount(99999);
        effect.SetSpawnRadius(0f);
        effect.SetParticleSize(-1f);
        effect.SetOpacity(2f);
        effect.SetTrailAmount(9f);
        effect.SetGlobalBrightness(-3f);
        // The values match the setters in order: density 5 clamps to 1, count 99999 to 1200,
        // radius 0 up to 2, size -1 up to 0.1, opacity 2 to 1, trail 9 to 5, brightness -3 up to
        // 0.
        Assert.Equal(new[] { 1f, 1200f, 2f, 0.1f, 1f, 5f, 0f },
            new[] { effect.Density, effect.ParticleCount, effect.SpawnRadius, effect.ParticleSizeMultiplier, effect.OpacityMultiplier, effect.TrailAmount, effect.GlobalBrightness });
    }

    [Fact]
    public void WindFollowsItsAngleAndAWindZone()
    {
        var effect = Effect();
        effect.SetWind(450f, 3f);
        // An angle of 450 wraps to 90 and a strength of 3 clamps to 1.5; an angle of 90 points
        // along world +X.
        Assert.Equal(90f, effect.WindAngle);
        Assert.Equal(1.5f, effect.WindStrength);
        Assert.True((effect.WindDirection - Vector3.right).magnitude < 1e-4f);

        var zone = new GameObject("Wind").AddComponent<WindZone>();
        zone.mode = WindZoneMode.Directional;
        zone.windMain = 0.7f;
        zone.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        // After one frame the effect takes its wind from the zone: a yaw of 180 becomes the angle,
        // windMain 0.7 the strength, and wind is switched on.
        effect.WindSource = zone;
        Stage.Run("frames", "1");
        Assert.True(effect.WindEnabled);
        Assert.Equal(180f, effect.WindAngle, 3);
        Assert.Equal(0.7f, effect.WindStrength, 3);
    }

    [Fact]
    public void WindWispsAppearOnlyWithDirectionalWind()
    {
        var effect = Effect();
        Stage.Run("wait", "0.5");
        Assert.Equal(0, Count(effect.WindParticleSystem));
        effect.SetWind(30f, 1f);
        effect.SetWindEnabled(true);
        Stage.Run("wait", "0.5");
        Assert.True(Count(effect.WindParticleSystem) > 0);
        effect.SetWindVisuals(false);
        Stage.Run("wait", "0.5");
        Assert.Equal(0, effect.WindParticleSystem.main.maxParticles);
    }

    [Fact]
    public void TheTrailLayerLeavesWakeMotesAndResidue()
    {
        var effect = Effect();
        Stage.Run("wait", "3");
        Assert.True(Count(effect.GetLayerSystem(3)) > 0);
        Assert.True(Count(effect.TrailResidueSystem) > 0);
        // The wake mesh must be the only MeshFilter under the effect; Single() fails if there are
        // none or several.
        var wake = effect.GetComponentsInChildren<MeshFilter>().Single().sharedMesh;
        Assert.True(wake.vertices.Length > 0);
    }

    [Fact]
    public void TheDemoPanelSwitchesProfilesSetsDensityAndHidesWithF1()
    {
        var effect = Effect();
        Assert.Contains("toggle Floating Dust on", Stage.Screen);
        Stage.Run("click", "Pollen & Spores");
        Assert.Equal("Pollen & Spores", effect.Profile.DisplayName);
        Assert.Contains("label Current Effect: Pollen & Spores", Stage.Screen);

        // Takes the first slider after the item whose text starts with "Density", so that label
        // must come before its slider in GUI.Items.
        var slider = GUI.Items.SkipWhile(i => !i.text.StartsWith("Density")).First(i => i.kind == "slider");
        Stage.Run("clickat", $"{slider.rect.x + slider.rect.width / 4f} {slider.rect.y + slider.rect.height / 2f}");
        Assert.InRange(effect.Density, 0.2f, 0.3f);

        Stage.Run("press", "F1");
        Stage.Run("frames", "1");
        Assert.Empty(GUI.Items);
        Stage.Run("press", "F1");
        Stage.Run("frames", "1");
        Assert.Contains("AMBIENT PARTICLES ESSENTIALS", Stage.Screen);
    }

    [Fact]
    public void TheFlyCameraMovesForwardWithWAndTurnsWithQAndE()
    {
        Effect();
        var camera = Stage.Find<DemoOrbitCamera>().transform;
        var start = camera.position;
        Stage.Run("key", "W 1");
        Assert.InRange(camera.position.z - start.z, 4.5f, 5.5f);
        Stage.Run("key", "E 0.5");
        // Half a second of E turns the yaw to 50–55 degrees, about 100–110 degrees a second; the
        // same time on Q brings it back near zero, with DeltaAngle handling the wrap past 360.
        Assert.InRange(camera.eulerAngles.y, 50f, 55f);
        Stage.Run("key", "Q 0.5");
        Assert.InRange(Mathf.DeltaAngle(0f, camera.eulerAngles.y), -1f, 1f);
    }

    [Fact]
    public void TheEndlessGroundFollowsTheCamera()
    {
        Effect();
        var ground = Stage.Find<DemoEndlessGround>().transform;
        Camera.main.transform.position = new Vector3(43f, 2f, -27f);
        Stage.Run("frames", "1");
        // Both horizontal coordinates snap to a 10-unit grid, 43 to 40 and -27 to -30, and the
        // height stays zero whatever the camera's height.
        Assert.Equal(new Vector3(40f, 0f, -30f), ground.position);
    }
}
