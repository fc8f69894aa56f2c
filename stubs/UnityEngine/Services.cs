// Stand-in for Unity Gaming Services (Core, Authentication, Multiplayer sessions) and Vivox voice: in-process.
// Sessions live in a static registry of this process; creating one starts the Netcode host, joining starts a client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState
    {
        Uninitialized,
        Initialized
    }

    public class InitializationOptions
    {
        internal string Profile = "default";

        public void SetProfile(string profile)
        {
            Profile = profile;
        }
    }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }
        internal static string Profile;

        /// <summary>
        /// In this stub this completes at once after recording the profile and setting the state to
        /// Initialized, unlike Unity Services, which initializes its services asynchronously.
        /// </summary>
        public static Task InitializeAsync(InitializationOptions options)
        {
            Profile = options != null ? options.Profile : "default";
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }
    }
}

namespace Unity.Services.Authentication
{
    using Unity.Services.Core;

    public class AuthenticationService
    {
        public static AuthenticationService Instance { get; } = new AuthenticationService();

        public bool IsSignedIn { get; private set; }
        public string PlayerId { get; private set; }

        public Task SignInAnonymouslyAsync()
        {
            if (UnityServices.State != ServicesInitializationState.Initialized)
                return Task.FromException(new InvalidOperationException("Unity Services are not initialized."));
            // In this stub the player ID is a new GUID made locally on every call, while the real
            // Authentication service gets it by sending a sign-in request to the service.
            PlayerId = Guid.NewGuid().ToString("N");
            IsSignedIn = true;
            return Task.CompletedTask;
        }
    }
}

namespace Unity.Services.Multiplayer
{
    using Unity.Netcode;
    using Unity.Services.Authentication;

    public enum VisibilityPropertyOptions
    {
        Public
    }

    public class SessionProperty
    {
        public string Value { get; }
        public VisibilityPropertyOptions Visibility { get; }

        public SessionProperty(string value, VisibilityPropertyOptions visibility)
        {
            Value = value;
            Visibility = visibility;
        }
    }

    public class SessionOptions
    {
        public int MaxPlayers { get; set; }
        public string Name { get; set; }
        public bool IsPrivate { get; set; }
        public bool IsLocked { get; set; }
        public Dictionary<string, SessionProperty> SessionProperties { get; set; }
        internal bool RelayNetwork;

        public SessionOptions WithRelayNetwork()
        {
            RelayNetwork = true;
            return this;
        }
    }

    public enum FilterField
    {
        AvailableSlots
    }

    public enum FilterOperation
    {
        GreaterOrEqual
    }

    public class FilterOption
    {
        public FilterField Field { get; }
        public string Value { get; }
        public FilterOperation Operation { get; }

        public FilterOption(FilterField field, string value, FilterOperation operation)
        {
            Field = field;
            Value = value;
            Operation = operation;
        }

        /// <summary>
        /// In this stub only AvailableSlots is tested, always with greater-or-equal, whatever Field
        /// and Operation hold; the real query uses the filter's own field and operation. Example:
        /// MaxPlayers 4, three players and Value "2" give 1 &gt;= 2, so the session is dropped.
        /// </summary>
        internal bool Matches(ISessionInfo s)
        {
            int actual = s.AvailableSlots;      // FilterField.AvailableSlots
            int wanted = int.Parse(Value);
            return actual >= wanted;            // FilterOperation.GreaterOrEqual
        }
    }

    public enum SortField
    {
        CreationTime
    }

    public enum SortOrder
    {
        Desc
    }

    public class SortOption
    {
        public SortOrder Order { get; }
        public SortField Field { get; }

        public SortOption(SortOrder order, SortField field)
        {
            Order = order;
            Field = field;
        }
    }

    public class QuerySessionsOptions
    {
        public int Count { get; set; } = 100;
        public List<FilterOption> FilterOptions { get; set; } = new List<FilterOption>();
        public List<SortOption> SortOptions { get; set; } = new List<SortOption>();
    }

    public class QuerySessionsResults
    {
        public IList<ISessionInfo> Sessions { get; internal set; }
    }

    public class SessionException : Exception
    {
        public SessionException(string message) : base(message) { }
    }

    public interface ISessionInfo
    {
        string Id { get; }
        string Name { get; }
        int MaxPlayers { get; }
        int AvailableSlots { get; }
        bool IsLocked { get; }
        bool HasPassword { get; }
        IReadOnlyDictionary<string, SessionProperty> Properties { get; }
    }

    public interface IHostSession
    {
        void SetProperty(string key, SessionProperty property);
        Task SavePropertiesAsync();
    }

    public interface ISession
    {
        string Id { get; }
        string Code { get; }
        bool IsHost { get; }
        IHostSession AsHost();
        Task LeaveAsync();
    }

    // The stored session as the service keeps it (what queries list).
    sealed class SessionRecord : ISessionInfo
    {
        public string Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public int MaxPlayers { get; set; }
        public bool IsPrivate { get; set; }
        public bool IsLocked { get; set; }
        public bool HasPassword => false;
        public long Created { get; set; }
        public List<string> Players { get; } = new List<string>();
        public int AvailableSlots => Math.Max(0, MaxPlayers - Players.Count);
        public Dictionary<string, SessionProperty> Props { get; } = new Dictionary<string, SessionProperty>();
        public IReadOnlyDictionary<string, SessionProperty> Properties => Props;
    }

    // One member's handle on a stored session.
    sealed class LocalSession : ISession, IHostSession
    {
        readonly SessionRecord record;
        readonly string playerId;
        readonly Dictionary<string, SessionProperty> pending = new Dictionary<string, SessionProperty>();

        public LocalSession(SessionRecord record, string playerId, bool isHost)
        {
            this.record = record;
            this.playerId = playerId;
            IsHost = isHost;
        }

        public string Id => record.Id;
        public string Code => record.Code;
        public bool IsHost { get; }

        public IHostSession AsHost()
        {
            if (!IsHost) throw new SessionException("Only the host can change the session.");
            return this;
        }

        public void SetProperty(string key, SessionProperty property)
        {
            pending[key] = property;
        }

        public Task SavePropertiesAsync()
        {
            foreach (var p in pending) record.Props[p.Key] = p.Value;
            pending.Clear();
            return Task.CompletedTask;
        }

        public Task LeaveAsync()
        {
            record.Players.Remove(playerId);
            if (IsHost) MultiplayerService.Sessions.Remove(record);
            return Task.CompletedTask;
        }
    }

    public class MultiplayerService
    {
        public static MultiplayerService Instance { get; } = new MultiplayerService();

        internal static readonly List<SessionRecord> Sessions = new List<SessionRecord>();
        static long created;
        static readonly Random random = new Random();
        const string CodeChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        static string SignedInPlayer()
        {
            var auth = AuthenticationService.Instance;
            if (!auth.IsSignedIn) throw new SessionException("Player is not signed in.");
            return auth.PlayerId;
        }

        static string NewCode()
        {
            while (true)
            {
                var c = new char[6];
                for (int i = 0; i < c.Length; i++) c[i] = CodeChars[random.Next(CodeChars.Length)];
                string code = new string(c);
                if (!Sessions.Any(s => s.Code == code)) return code;
            }
        }

        public Task<ISession> CreateSessionAsync(SessionOptions options)
        {
            try
            {
                string player = SignedInPlayer();
                var record = new SessionRecord
                {
                    Id = Guid.NewGuid().ToString(),
                    Code = NewCode(),
                    Name = options.Name,
                    MaxPlayers = options.MaxPlayers,
                    IsPrivate = options.IsPrivate,
                    IsLocked = options.IsLocked,
                    Created = ++created
                };
                if (options.SessionProperties != null)
                    foreach (var p in options.SessionProperties) record.Props[p.Key] = p.Value;
                record.Players.Add(player);
                if (options.RelayNetwork && !NetworkManager.Singleton.StartHost())
                    throw new SessionException("Could not start the host.");
                Sessions.Add(record);
                return Task.FromResult<ISession>(new LocalSession(record, player, true));
            }
            catch (Exception e)
            {
                return Task.FromException<ISession>(e);
            }
        }

        public Task<QuerySessionsResults> QuerySessionsAsync(QuerySessionsOptions options)
        {
            try
            {
                SignedInPlayer();
                IEnumerable<SessionRecord> found = Sessions.Where(s => !s.IsPrivate);
                foreach (var f in options.FilterOptions ?? new List<FilterOption>())
                    found = found.Where(s => f.Matches(s));
                // In this stub any non-empty sort list puts the newest session first, ignoring
                // each option's field and order, while the real query sorts by the options it is
                // given.
                if (options.SortOptions != null && options.SortOptions.Count > 0)
                    found = found.OrderByDescending(s => s.Created);   // SortField.CreationTime, SortOrder.Desc
                var list = found.Take(options.Count).Cast<ISessionInfo>().ToList();
                return Task.FromResult(new QuerySessionsResults { Sessions = list });
            }
            catch (Exception e)
            {
                return Task.FromException<QuerySessionsResults>(e);
            }
        }

        public Task<ISession> JoinSessionByCodeAsync(string code)
        {
            return Join(Sessions.Find(s => string.Equals(s.Code, code, StringComparison.OrdinalIgnoreCase)), code);
        }

        public Task<ISession> JoinSessionByIdAsync(string id)
        {
            return Join(Sessions.Find(s => s.Id == id), id);
        }

        static Task<ISession> Join(SessionRecord record, string key)
        {
            try
            {
                string player = SignedInPlayer();
                if (record == null) throw new SessionException("Session not found: " + key);
                if (record.IsLocked) throw new SessionException("Session is locked.");
                if (record.AvailableSlots <= 0) throw new SessionException("Session is full.");
                if (!NetworkManager.Singleton.StartClient())
                    throw new SessionException("Could not start the client.");
                record.Players.Add(player);
                return Task.FromResult<ISession>(new LocalSession(record, player, false));
            }
            catch (Exception e)
            {
                return Task.FromException<ISession>(e);
            }
        }
    }
}

namespace Unity.Services.Vivox
{
    using UnityEngine;

    public class LoginOptions { }

    public enum ChatCapability
    {
        AudioOnly
    }

    public enum AudioFadeModel
    {
        InverseByDistance
    }

    public class Channel3DProperties
    {
        public int AudibleDistance { get; }
        public int ConversationalDistance { get; }
        public float AudioFadeIntensity { get; }
        public AudioFadeModel AudioFadeModel { get; }

        public Channel3DProperties(int audibleDistance, int conversationalDistance, float audioFadeIntensity,
            AudioFadeModel audioFadeModel)
        {
            AudibleDistance = audibleDistance;
            ConversationalDistance = conversationalDistance;
            AudioFadeIntensity = audioFadeIntensity;
            AudioFadeModel = audioFadeModel;
        }
    }

    public class VivoxService
    {
        public static VivoxService Instance { get; } = new VivoxService();

        bool initialized;
        internal bool inputMuted;
        // Joined channels, each with its one participant here (the local player) and that player's 3D position.
        internal readonly Dictionary<string, Vector3> channels = new Dictionary<string, Vector3>();

        public bool IsLoggedIn { get; private set; }

        public Task InitializeAsync()
        {
            initialized = true;
            return Task.CompletedTask;
        }

        public Task LoginAsync(LoginOptions options)
        {
            if (!initialized) return Task.FromException(new InvalidOperationException("Vivox is not initialized."));
            IsLoggedIn = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// In this stub the capability and 3D properties are ignored, and the channel only stores a
        /// zero position for the local player; the real Vivox service joins a voice channel that
        /// uses these settings for distance and fading.
        /// </summary>
        public Task JoinPositionalChannelAsync(string channelName, ChatCapability capability,
            Channel3DProperties properties)
        {
            if (!IsLoggedIn) return Task.FromException(new InvalidOperationException("Vivox: not logged in."));
            channels[channelName] = default;
            return Task.CompletedTask;
        }

        public Task LeaveAllChannelsAsync()
        {
            channels.Clear();
            return Task.CompletedTask;
        }

        public void MuteInputDevice()
        {
            inputMuted = true;
        }

        public void UnmuteInputDevice()
        {
            inputMuted = false;
        }

        public void Set3DPosition(GameObject participant, string channelName, bool allowPanning)
        {
            if (!channels.ContainsKey(channelName))
                throw new InvalidOperationException("Vivox: not in channel " + channelName);
            channels[channelName] = participant.transform.position;
        }
    }
}
