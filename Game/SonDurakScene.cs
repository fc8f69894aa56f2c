using System.Collections.Generic;
using SonDurak;
using Unity.Netcode;
using Unity.Netcode.Components;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

/// <summary>
/// Son Durak's scene (build index 0), built in code as the editor menu "Son Durak > Sahneyi Kur" built it:
/// the network manager and its prefabs, the game's managers and menus, the lobby camera, the bus at the origin,
/// the road world and the in-scene network objects. Each object is filled while inactive and then woken in
/// order, as a scene load does. Art is missing: GameAssets holds no textures, clips or models.
/// </summary>
public static class SonDurakScene
{
    public static void Build()
    {
        var woken = new List<GameObject>();
        GameObject Make(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            woken.Add(go);
            return go;
        }

        var player = UnityEngine.Player.Prefab("Oyuncu");
        player.AddComponent<NetworkObject>();
        player.AddComponent<CharacterController>();
        player.AddComponent<PlayerController>();
        player.AddComponent<NetworkTransform>();

        var passenger = UnityEngine.Player.Prefab("Yolcu");
        passenger.AddComponent<NetworkObject>();
        passenger.AddComponent<Passenger>();
        var body = passenger.AddComponent<CapsuleCollider>();
        body.isTrigger = true;
        body.center = new Vector3(0f, 0.9f, 0f);
        body.height = 1.8f;
        body.radius = 0.35f;
        passenger.AddComponent<NetworkTransform>();

        var net = Make("NetworkManager");
        net.AddComponent<UnityTransport>();
        var manager = net.AddComponent<NetworkManager>();
        manager.NetworkConfig.PlayerPrefab = player;
        manager.AddNetworkPrefab(player);
        manager.AddNetworkPrefab(passenger);

        var assets = Make("GameAssets");
        var art = assets.AddComponent<GameAssets>();
        art.textures = new Texture2D[0];
        art.clips = new AudioClip[0];
        art.characterModels = new GameObject[0];
        art.animClips = new AnimationClip[0];

        var lobby = Make("LobiKamerasi");
        lobby.tag = "MainCamera";
        lobby.transform.position = new Vector3(6f, 2.5f, 14f);
        lobby.transform.rotation = Quaternion.Euler(8f, 205f, 0f);
        var camera = lobby.AddComponent<Camera>();
        lobby.AddComponent<AudioListener>();
        lobby.AddComponent<PS1Camera>();

        var game = Make("SonDurak");
        var boot = game.AddComponent<GameBootstrap>();
        boot.passengerPrefab = passenger;
        boot.lobbyCamera = camera;
        boot.baseMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        boot.emissiveMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        game.AddComponent<MenuUI>();
        game.AddComponent<GameUI>();
        game.AddComponent<SoundFx>();
        game.AddComponent<ProximityVoice>();
        Make("PS1Ekran").AddComponent<PS1Screen>().screenMaterial = new Material(Shader.Find("SonDurak/PS1Screen"));

        var bus = Make("Otobus");
        bus.AddComponent<BusBuilder>();
        bus.AddComponent<BusVisuals>();
        bus.AddComponent<OutsideView>();

        var world = Make("Dunya");
        world.AddComponent<RoadView>();
        world.AddComponent<Ambience>();

        var state = Make("BusState");
        state.AddComponent<NetworkObject>();
        state.AddComponent<BusState>();
        var episodes = Make("EpisodeDirector");
        episodes.AddComponent<NetworkObject>();
        episodes.AddComponent<EpisodeDirector>();
        var horror = Make("HorrorDirector");
        horror.AddComponent<NetworkObject>();
        horror.AddComponent<HorrorDirector>();

        foreach (var go in woken) go.SetActive(true);
    }
}
