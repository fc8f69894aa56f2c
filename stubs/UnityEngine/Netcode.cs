// Stand-in for Netcode for GameObjects (Unity.Netcode, Components, Transports.UTP), Unity.Collections'
// fixed strings and Unity.Profiling. One process, no remote peers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] NetworkObject networkObject;

        public NetworkObject NetworkObject
        {
            get
            {
                // The cache is checked against this GameObject so that a copied field never points at another object.
                if (networkObject == null || networkObject.gameObject != gameObject)
                    networkObject = GetComponentInParent<NetworkObject>();
                return networkObject;
            }
        }
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public bool IsOwner => IsSpawned && NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        [NonSerialized] bool isSceneObject;

        public bool IsSpawned { get; private set; }
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        [NonSerialized] bool isPlayerObject;

        public void Spawn(bool destroyWithScene = false) => SpawnInternal(NetworkManager.ServerClientId, false);
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => SpawnInternal(clientId, true);

        internal void SpawnInScene()
        {
            isSceneObject = true;
            SpawnInternal(NetworkManager.ServerClientId, false);
        }

        void SpawnInternal(ulong owner, bool player)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening)
                throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects");
            if (!nm.IsServer) throw new InvalidOperationException("Only server can spawn NetworkObjects");
            if (IsSpawned) throw new InvalidOperationException("Object is already spawned");
            NetworkObjectId = nm.NextObjectId();
            OwnerClientId = owner;
            isPlayerObject = player;
            IsSpawned = true;
            nm.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            if (player && nm.ConnectedClients.TryGetValue(owner, out var client)) client.PlayerObject = this;
            foreach (var b in GetComponents<NetworkBehaviour>())
            {
                try { b.OnNetworkSpawn(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            var nm = NetworkManager.Singleton;
            if (nm != null)
            {
                nm.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
                if (isPlayerObject && nm.ConnectedClients.TryGetValue(OwnerClientId, out var client) && client.PlayerObject == this)
                    client.PlayerObject = null;
            }
            foreach (var b in GetComponents<NetworkBehaviour>())
            {
                try { b.OnNetworkDespawn(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            if (destroy) Destroy(gameObject);
        }

        // Shutdown leaves in-scene objects in the scene and destroys the ones spawned at run time.
        internal void DespawnOnShutdown() => Despawn(!isSceneObject);

        void OnDestroy() => Despawn(false);
    }

    public sealed class NetworkClient
    {
        public ulong ClientId;
        public NetworkObject PlayerObject;
    }

    public sealed class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public sealed class NetworkSceneManager
    {
        /// <summary>
        /// loadSceneMode is ignored and the scene always loads on its own, with no status returned;
        /// the real NetworkSceneManager can load additively, returns a SceneEventProgressStatus and
        /// synchronizes connected clients.
        /// </summary>
        public void LoadScene(string sceneName, UnityEngine.SceneManagement.LoadSceneMode loadSceneMode)
        {
            UnityEngine.SceneManagement.SceneManager.LoadScene(sceneName);
        }
    }

    public struct NetworkTime
    {
        public NetworkTime(double time) { Time = time; }
        public double Time { get; }
    }

    public sealed class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public class NetworkPrefabsList : ScriptableObject
    {
        public readonly List<NetworkPrefab> PrefabList = new List<NetworkPrefab>();
    }

    public sealed class NetworkPrefabs
    {
        readonly List<NetworkPrefab> prefabs = new List<NetworkPrefab>();
        public readonly List<NetworkPrefabsList> NetworkPrefabsLists = new List<NetworkPrefabsList>();

        public void Add(NetworkPrefab prefab) => prefabs.Add(prefab);
        public bool Contains(GameObject prefab) => prefabs.Any(p => p.Prefab == prefab);
    }

    public sealed class NetworkConfig
    {
        public GameObject PlayerPrefab;
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        // A client finds no server: UTP would give up after its connect attempts; here after this many seconds.
        internal const float ConnectFailAfter = 5f;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public NetworkSceneManager SceneManager { get; } = new NetworkSceneManager();

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        /// <summary>
        /// This is always 0, the server's id, even in a client-only session; in the real library a
        /// client receives its own id from the server when it connects.
        /// </summary>
        public ulong LocalClientId => ServerClientId;
        public string DisconnectReason { get; private set; } = "";
        public NetworkTime ServerTime => new NetworkTime(time);

        readonly Dictionary<ulong, NetworkClient> clients = new Dictionary<ulong, NetworkClient>();
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => clients;
        public IReadOnlyList<ulong> ConnectedClientsIds => clients.Keys.ToList();

        public Action OnServerStarted;
        public Action<ulong> OnClientDisconnectCallback;
        public Action OnTransportFailure;
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;

        double time;
        bool connecting;
        ulong nextObjectId;

        public struct ConnectionApprovalRequest { }

        public sealed class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public bool Pending;
        }

        void Awake() => Singleton = this;

        void OnDestroy()
        {
            Shutdown();
            if (Singleton == this) Singleton = null;
        }

        public void AddNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });

        internal ulong NextObjectId() => nextObjectId++;

        public bool StartHost() => StartServing(true);

        /// <summary>
        /// A client here never reaches a server or joins ConnectedClients; it can only stay
        /// connecting until TickAll ends it as failed, whereas the real client connects through its
        /// transport.
        /// </summary>
        public bool StartClient()
        {
            if (IsListening) return false;
            Begin();
            IsClient = true;
            connecting = true;
            return true;
        }

        void Begin()
        {
            IsListening = true;
            DisconnectReason = "";
            time = 0;
            nextObjectId = 1;
            clients.Clear();
            SpawnManager.SpawnedObjects.Clear();
        }

        bool StartServing(bool host)
        {
            if (IsListening) return false;
            Begin();
            IsServer = true;
            IsHost = IsClient = host;
            foreach (var no in FindObjectsByType<NetworkObject>(FindObjectsSortMode.None))
                if (!no.IsSpawned) no.SpawnInScene();
            if (host) ConnectLocalClient();
            OnServerStarted?.Invoke();
            return true;
        }

        bool ConnectLocalClient()
        {
            bool createPlayer = true;
            if (ConnectionApprovalCallback != null)
            {
                // Pending is never read, so approval is settled as soon as the callback returns;
                // the real manager waits on a pending response until it is completed later.
                var response = new ConnectionApprovalResponse();
                ConnectionApprovalCallback(new ConnectionApprovalRequest(), response);
                if (!response.Approved) return false;
                createPlayer = response.CreatePlayerObject;
            }
            clients[LocalClientId] = new NetworkClient { ClientId = LocalClientId };
            if (createPlayer && NetworkConfig.PlayerPrefab != null)
                Instantiate(NetworkConfig.PlayerPrefab).GetComponent<NetworkObject>().SpawnAsPlayerObject(LocalClientId);
            return true;
        }

        public void Shutdown()
        {
            if (!IsListening) return;
            if (IsHost && clients.ContainsKey(LocalClientId)) OnClientDisconnectCallback?.Invoke(LocalClientId);
            if (!IsListening) return;   // a callback may have shut down already
            foreach (var no in SpawnManager.SpawnedObjects.Values.ToList()) no.DespawnOnShutdown();
            clients.Clear();
            IsListening = IsServer = IsHost = IsClient = connecting = false;
        }

        // Called by the frame loop once a frame with the frame's time step.
        internal static void TickAll(float dt)
        {
            var nm = Singleton;
            if (nm == null || !nm.IsListening) return;
            nm.time += dt;
            if (nm.connecting && nm.time >= ConnectFailAfter)
            {
                nm.connecting = false;
                nm.DisconnectReason = "Failed to connect to server.";
                nm.OnClientDisconnectCallback?.Invoke(nm.LocalClientId);
                nm.Shutdown();
            }
        }
    }

    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    // Instantiate gives each copy of a component its own NetworkVariable/NetworkList (same values, no subscribers).
    internal interface INetworkCopy
    {
        object CopyForInstantiate();
    }

    public class NetworkVariable<T> : INetworkCopy
    {
        T value;
        public OnValueChangedDelegate OnValueChanged;

        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        /// <summary>
        /// Both permissions are dropped, so any code may write Value; the real NetworkVariable
        /// refuses writes from a client without write permission and keeps owner-only values from
        /// other clients.
        /// </summary>
        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            this.value = value;
        }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                T previous = this.value;
                this.value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }

        object INetworkCopy.CopyForInstantiate() => new NetworkVariable<T>(value);
    }

    /// <summary>
    /// This stub has no OnListChanged event, so nothing can observe Add, Clear or index writes,
    /// unlike the real NetworkList.
    /// </summary>
    public class NetworkList<T> : INetworkCopy
    {
        readonly List<T> items = new List<T>();

        public int Count => items.Count;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T item) => items.Add(item);
        public void Clear() => items.Clear();

        object INetworkCopy.CopyForInstantiate()
        {
            var copy = new NetworkList<T>();
            copy.items.AddRange(items);
            return copy;
        }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        public bool TryGet(out NetworkObject networkObject)
        {
            networkObject = null;
            var nm = NetworkManager.Singleton;
            return nm != null && nm.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject);
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
        public static implicit operator NetworkObject(NetworkObjectReference reference) => reference.TryGet(out var no) ? no : null;
    }

    // RPCs run in place, so the sender is always this process's client.
    public struct RpcReceiveParams { public ulong SenderClientId; }
    public struct RpcParams { public RpcReceiveParams Receive; }
    public struct ServerRpcReceiveParams { public ulong SenderClientId; }
    public struct ServerRpcParams { public ServerRpcReceiveParams Receive; }
    public enum RpcTargetUse { Temp, Persistent }

    public static class RpcTarget
    {
        /// <summary>
        /// Both arguments are ignored and an empty RpcParams is returned; the real method builds a
        /// target that sends the RPC to that one client.
        /// </summary>
        public static RpcParams Single(ulong clientId, RpcTargetUse use) => default;
    }

    public enum SendTo { Owner, Server, ClientsAndHost, Everyone, SpecifiedInParams }
    public enum RpcDelivery { Reliable, Unreliable }
    [AttributeUsage(AttributeTargets.Method)] public class RpcAttribute : Attribute { public RpcAttribute(SendTo target) { } public RpcDelivery Delivery; }
    [AttributeUsage(AttributeTargets.Method)] public class ServerRpcAttribute : Attribute { public bool RequireOwnership; }
    [AttributeUsage(AttributeTargets.Method)] public class ClientRpcAttribute : Attribute { }
}

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour { }

    public class NetworkAnimator : NetworkBehaviour
    {
        public void SetTrigger(string triggerName)
        {
            var animator = GetComponent<UnityEngine.Animator>();
            if (animator != null) animator.SetTrigger(triggerName);
        }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : UnityEngine.MonoBehaviour
    {
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };
        }
    }
}

namespace Unity.Collections
{
    // Fixed strings hold at most their size less 3 bytes of UTF-8; a longer text is cut, as in a player build.
    static class FixedText
    {
        internal static string Fit(string s, int maxBytes)
        {
            if (s == null || Encoding.UTF8.GetByteCount(s) <= maxBytes) return s;
            int n = s.Length;
            while (n > 0 && Encoding.UTF8.GetByteCount(s.AsSpan(0, n)) > maxBytes) n--;
            if (n > 0 && char.IsHighSurrogate(s[n - 1])) n--;
            return s.Substring(0, n);
        }

        internal static int Length(string s) => s == null ? 0 : Encoding.UTF8.GetByteCount(s);
    }

    public struct FixedString32Bytes : IEquatable<FixedString32Bytes>
    {
        readonly string text;
        public FixedString32Bytes(string source) { text = FixedText.Fit(source, 29); }
        public int Length => FixedText.Length(text);
        public override string ToString() => text ?? "";
        public bool Equals(FixedString32Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString32Bytes o && Equals(o);
        public override int GetHashCode() => ToString().GetHashCode();
        public static implicit operator FixedString32Bytes(string s) => new FixedString32Bytes(s);
    }

    public struct FixedString128Bytes : IEquatable<FixedString128Bytes>
    {
        readonly string text;
        public FixedString128Bytes(string source) { text = FixedText.Fit(source, 125); }
        public int Length => FixedText.Length(text);
        public override string ToString() => text ?? "";
        public bool Equals(FixedString128Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString128Bytes o && Equals(o);
        public override int GetHashCode() => ToString().GetHashCode();
        public static implicit operator FixedString128Bytes(string s) => new FixedString128Bytes(s);
    }

    public struct FixedString512Bytes : IEquatable<FixedString512Bytes>
    {
        readonly string text;
        public FixedString512Bytes(string source) { text = FixedText.Fit(source, 509); }
        public int Length => FixedText.Length(text);
        public override string ToString() => text ?? "";
        public bool Equals(FixedString512Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString512Bytes o && Equals(o);
        public override int GetHashCode() => ToString().GetHashCode();
        public static implicit operator FixedString512Bytes(string s) => new FixedString512Bytes(s);
    }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        /// <summary>
        /// The name is dropped, and Auto returns a scope whose Dispose does nothing, so no sample
        /// is recorded; the real marker times the scope in the profiler.
        /// </summary>
        public ProfilerMarker(string name) { }
        public AutoScope Auto() => default;

        public readonly struct AutoScope : IDisposable
        {
            public void Dispose() { }
        }
    }
}
