using BelvaBex.AmbientParticlesEssentials;
using BelvaBex.AmbientParticlesEssentials.Demo;
using UnityEngine;

/// <summary>
/// The particles demo scene, built in code as the package's demo scene held it: a main camera that flies
/// (DemoOrbitCamera), the endless ground, and the ambient particle volume with its tuning panel and the three
/// preset profiles.
/// </summary>
public static class ParticlesScene
{
    public static void Build()
    {
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 1.7f, 0f);
        camera.AddComponent<DemoOrbitCamera>();

        var ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
        ground.name = "Endless Ground";
        ground.transform.localScale = new Vector3(10f, 1f, 10f);
        ground.AddComponent<DemoEndlessGround>();

        var dust = ScriptableObject.CreateInstance<AmbientParticleProfile>();
        dust.ConfigureFloatingDustDefaults();
        var pollen = ScriptableObject.CreateInstance<AmbientParticleProfile>();
        pollen.ConfigurePollenAndSporesDefaults();
        var ash = ScriptableObject.CreateInstance<AmbientParticleProfile>();
        ash.ConfigureAmbientAshDefaults();

        var effect = new GameObject("Ambient Particles");
        effect.AddComponent<AmbientBiomeParticles>().SetProfile(dust);
        effect.AddComponent<AmbientParticlesDemo>().SetProfiles(new[] { dust, pollen, ash });
    }
}
