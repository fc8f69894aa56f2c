/*
 * Checks that each of the three preset methods fills a fresh profile asset with its own display
 * name and the same shape: four layers, 800 particles, density 0.8, layer budget shares totalling
 * one, and a last layer that both trails and sheds residue.
 */
using BelvaBex.AmbientParticlesEssentials;
using UnityEngine;
using Xunit;

public class ParticleProfileTests
{
    [Fact]
    public void EachPresetGivesAProfileThePackageReads()
    {
        var dust = ScriptableObject.CreateInstance<AmbientParticleProfile>();
        dust.ConfigureFloatingDustDefaults();
        var pollen = ScriptableObject.CreateInstance<AmbientParticleProfile>();
        pollen.ConfigurePollenAndSporesDefaults();
        var ash = ScriptableObject.CreateInstance<AmbientParticleProfile>();
        ash.ConfigureAmbientAshDefaults();

        Assert.Equal(new[] { "Floating Dust", "Pollen & Spores", "Ambient Ash" }, new[] { dust.DisplayName, pollen.DisplayName, ash.DisplayName });
        foreach (var p in new[] { dust, pollen, ash })
        {
            Assert.Equal(4, p.LayerCount);
            Assert.Equal(800, p.MaxParticles);
            Assert.Equal(0.8f, p.Density);
            float share = 0f;
            // The shares are summed rather than checked one by one, so any split passes if it
            // totals one to three decimal places.
            for (int i = 0; i < p.LayerCount; i++) share += p.GetLayer(i).budgetShare;
            Assert.Equal(1f, share, 3);
            Assert.True(p.GetLayer(3).trails && p.GetLayer(3).shedResidue);
        }
        Assert.Equal("Rising ember trails", ash.GetLayer(3).name);
        Assert.Equal(30f, pollen.Lifetime);
    }
}
