/*
 * Runs one shared Agora RTC engine, tracks which channels the local player has joined, and relays
 * channel requests to other players through the multiplayer state manager. The engine is created
 * lazily when first needed. It is torn down when the user's network state leaves Connected, and
 * also when the app quits. Outgoing packages are turned into JSON, compressed and passed to
 * UpdateAgoraConnection. Incoming bytes arrive through AgoraConnectionUpdatedEvent, are decoded,
 * and are routed by sync option to registered notifiables whose domain matches. Connection state
 * for each channel lives in a static map that both this class and the engine event handler write.
 * Channels left on pause are rejoined on resume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Agora.Rtc;
using Newtonsoft.Json;
using Photon.Pun;
using Pelberia.Common.Multiplayer;
using Pelberia.PelberiaAppState;
using Pelberia.StateManager;
using UnityEngine;
using BelvoTo.InternalBackend.Analytics;
using BelvoTo.Multiplayer.Utilities;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;
using CHANNEL_PROFILE_TYPE = Agora.Rtc.CHANNEL_PROFILE_TYPE;

namespace Modules.StreamingConnectionManager
{
    public class AgoraConnectionManager : MonoSingleton<AgoraConnectionManager>
    {
        /// <summary>
        /// Copy of the joined channel names, rebuilt by UpdateChannelList after each join or leave
        /// so the inspector mirrors _channelsByName.
        /// </summary>
        [Header("Visualization Only")]
        [SerializeField]
        private List<string> _activeChannels = new List<string>();
        
        [Header("Settings")]
        [SerializeField]
        private string _agoraAppId = "YOUR_AGORA_APP_ID";

        /// <summary>
        /// Receivers of decoded packages. Being a set, registering the same object twice keeps one
        /// entry.
        /// </summary>
        private readonly HashSet<IAgoraConnectionNotifiable> _registeredNotifiables = new();
     
        private MultiplayerStateManager _multiplayerStateManager;
        
        /// <summary>
        /// Joined channels keyed by name, with the options used to join them. Membership here
        /// drives the duplicate-join check in EstablishNewConnection and whether LeaveChannel calls
        /// the engine at all.
        /// </summary>
        private readonly Dictionary<string, ChannelMediaOptions> _channelsByName
            = new Dictionary<string, ChannelMediaOptions>();
        /// <summary>
        /// Channels left because the app paused, held until ReconnectPausedChannels rejoins them.
        /// An entry whose rejoin fails stays for the next resume.
        /// </summary>
        private readonly Dictionary<string, ChannelMediaOptions> _pausedChannelsByName
            = new Dictionary<string, ChannelMediaOptions>();

        private IRtcEngineEx _rtcEngine;
        private IVideoDeviceManager _videoDeviceManager;
        private DeviceInfo[] _videoDeviceInfos;
        private PelberiaUserState _userState;
        
        /// <summary>
        /// Raised synchronously by SetChannelConnectionState with the channel name and its new
        /// state.
        /// </summary>
        public static event Action<string, CONNECTION_STATE_TYPE> OnChannelStateChanged;
        /// <summary>
        /// Static, so ConnectionManagerEventHandler writes to it through the class. A name absent
        /// from the map reads as disconnected.
        /// </summary>
        private static readonly Dictionary<string, CONNECTION_STATE_TYPE> _channelsConnectionState = new();
        
        /// <summary>
        /// True only after Initialize returned 0 and the engine was configured. Teardown resets it,
        /// so the next request builds a fresh engine.
        /// </summary>
        private bool _initialized;
        
        #region Unity Methods

        /// <summary>
        /// Awake returns at the first await, so _userState stays null until the state singleton
        /// resolves. EstablishNewConnection reads _userState, so joins need this to have finished.
        /// </summary>
        private async void Awake()
        {
            await InitializeStateHolders();
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            // Drops the subscription made in InitializeStateHolders, so OnConnectionStateChanged
            // is not called on a destroyed object.
            PelberiaStateManager.ClearAllSubscriptions(this);
        }

        private void OnApplicationQuit()
        {
            // Passes sync as true to the engine's Dispose. The teardown triggered by a state
            // change uses the default false instead.
            TeardownEngine(true);
        }

        #endregion

        #region Connection Establishment and Initialization
        
        /// <summary>
        /// Channels are left before disposal because LeaveChannel calls LeaveChannelEx on the
        /// engine that is about to be released.
        /// </summary>
        private void TeardownEngine(bool sync = false)
        {
            LeaveAllChannels();
            if (_rtcEngine != null)
            {
                _rtcEngine.Dispose(sync);
                _rtcEngine = null;
                _initialized = false;
                Debug.Log("[Agora] Agora Engine destroyed");
            }
        }

        /// <summary>
        /// Does nothing once initialized. After a failed initialization _initialized stays false,
        /// so every later call tries to create the engine again.
        /// </summary>
        private void EnsureAgoraEngineInitialized()
        {
            if (_initialized) return;
            
            InitializeAgoraEngine();
            
            Debug.Log($"[Agora] Agora Engine {(_initialized ? "initialized successfully" : "initialization failed")}");
        }
        
        private async Task InitializeStateHolders()
        {
            _userState = await PelberiaStateManager.GetSingletonAsync<PelberiaUserState>(this);
            PelberiaStateManager.Subscribe(this,
                OnConnectionStateChanged,
                _userState.ConnectionState);
        }
        
        /// <summary>
        /// Any value other than Connected, including a missing state, tears the engine down. The
        /// next join recreates it through EstablishNewConnection.
        /// </summary>
        private void OnConnectionStateChanged()
        {
            if (_userState?.ConnectionState?.Value != PelberiaUserState.NetworkState.Connected)
            {
                TeardownEngine();
            }
        }
        
        #endregion
        
        #region Callback Orchestration
        
        /// <summary>
        /// Must run before any package is sent, because RequestNewConnection, RequestLeaveChannel
        /// and SendAgoraConnectionPackage call _multiplayerStateManager directly. A null argument
        /// leaves incoming packages unhandled.
        /// </summary>
        public void Init(MultiplayerStateManager multiplayerStateManager)
        {
            _multiplayerStateManager = multiplayerStateManager;
            
            if (_multiplayerStateManager != null)
                _multiplayerStateManager.AgoraConnectionUpdatedEvent += OnAgoraConnectionUpdateEvent;
        }
        
        /// <summary>
        /// Null or empty payloads are ignored. Exceptions from decoding, or from a notifiable's
        /// Notify, are logged here and not rethrown.
        /// </summary>
        private void OnAgoraConnectionUpdateEvent(byte[] connectionInfo)
        {
            if (connectionInfo == null || connectionInfo.Length == 0)
                return;
            
            try
            {
                var connectionPackage = AgoraConnectionPackageFromByteArray(connectionInfo);
                
                if (connectionPackage != null)
                    DetermineWhoToNotify(connectionPackage);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }
        
        /// <summary>
        /// None drops the package, and values not listed in the switch are ignored the same way.
        /// </summary>
        private void DetermineWhoToNotify(AgoraConnectionPackage connectionPackage)
        {
            switch (connectionPackage.SyncOptions)
            {
                case AgoraSyncOptions.None:
                    break;
                case AgoraSyncOptions.Everyone:
                    NotifyEveryoneInDomain(connectionPackage);
                    break;
                case AgoraSyncOptions.Specific:
                    NotifySpecificPlayerInDomain(connectionPackage);
                    break;
            }
        }
        
        /// <summary>
        /// Every notifiable whose GetDomain equals the package domain receives the package. One
        /// analytics event is sent for the whole package, and only when at least one notifiable
        /// matched.
        /// </summary>
        private void NotifyEveryoneInDomain(AgoraConnectionPackage connectionPackage)
        {
            var notifiables = _registeredNotifiables
                .Where(registeredNotifiable => connectionPackage.ChannelDomain == registeredNotifiable.GetDomain())
                .ToList();

            if (notifiables.Any())
            {
                var eventName = "Notifying IAgoraNotifiable";
                var additionalEventValues = new Dictionary<string, object>();
                additionalEventValues.Add("Domain", connectionPackage.ChannelDomain);
                additionalEventValues.Add("Player", "All players");
                new CustomAnalyticsEvent(eventName, additionalEventValues);
            }
            
            foreach (var notifiable in notifiables)
            {
                notifiable.Notify(connectionPackage);
            }
        }
        
        private void NotifySpecificPlayerInDomain(AgoraConnectionPackage connectionPackage)
        {
            // Only the client whose actor number, as a string, equals PlayerId goes on. For
            // example, PlayerId "3" reaches only ActorNumber 3. Unlike the Everyone case, only the
            // first matching notifiable in set order is notified.
            if (connectionPackage.PlayerId != PhotonNetwork.LocalPlayer.ActorNumber.ToString()) return;
            
            var targetNotifiable = _registeredNotifiables
                .FirstOrDefault(registeredNotifiable => registeredNotifiable.GetDomain() == connectionPackage.ChannelDomain);
            
            if (targetNotifiable == null)
            {
                Debug.LogError($"[Agora] No Notifiable Component with domain {connectionPackage.ChannelDomain} registered.");
                return;
            }
            
            var eventName = "Notifying IAgoraNotifiable";
            var additionalEventValues = new Dictionary<string, object>();
            additionalEventValues.Add("Domain", connectionPackage.ChannelDomain);
            additionalEventValues.Add("Player", connectionPackage.PlayerId);
            new CustomAnalyticsEvent(eventName, additionalEventValues);
            targetNotifiable.Notify(connectionPackage);
        }
        
        #endregion

        #region Public Agora Methods
        
        /// <summary>
        /// A non-zero result from Initialize returns early with _initialized false, before the
        /// handler is attached or anything is configured.
        /// </summary>
        private void InitializeAgoraEngine()
        {
            // Create RtcEngine
            _rtcEngine = RtcEngine.CreateAgoraRtcEngineEx();
            var eventHandler = new ConnectionManagerEventHandler(this);
            var context = new RtcEngineContext(_agoraAppId, 0, CHANNEL_PROFILE_TYPE.CHANNEL_PROFILE_LIVE_BROADCASTING);
            var initResult = _rtcEngine.Initialize(context);
            if (initResult != 0)
            {
                _initialized = false;
                return;
            }
            // The handler is attached only after a successful Initialize, so connection-state
            // callbacks start from here.
            _rtcEngine.InitEventHandler(eventHandler);
            var cameraCapturerConfiguration = new CameraCapturerConfiguration
            {
                cameraDirection = CAMERA_DIRECTION.CAMERA_REAR
            };
            _rtcEngine.SetCameraCapturerConfiguration(cameraCapturerConfiguration);
            // The engine is set up for video only: the rear camera, every audio path muted or
            // disabled, and an external video-frame source enabled, so frames are pushed in by the
            // app.
            _rtcEngine.MuteAllRemoteAudioStreams(true);
            _rtcEngine.MuteLocalAudioStream(true);
            _rtcEngine.EnableLocalAudio(false);
            _rtcEngine.DisableAudio();
            _rtcEngine.SetExternalVideoSource(true, false, EXTERNAL_VIDEO_SOURCE_TYPE.VIDEO_FRAME, new SenderOptions());
            _initialized = true;
        }
        
        /// <summary>
        /// Joins a freshly named channel locally with localMediaOptions, then sends a Connect
        /// package that describes remoteMediaOptions so the target player can join the same
        /// channel. The generated name is returned even when the join fails, in which case nothing
        /// is sent.
        /// </summary>
        public (bool, string) RequestNewConnection(AgoraSyncOptions syncOptions, 
            string remotePlayerId, string channelDomain, ChannelMediaOptions localMediaOptions,ChannelMediaOptions remoteMediaOptions)
        {
            var succeeded = false;
            var channelName = Guid.NewGuid().ToString();
            // A GUID's four hyphens become 'a', leaving a 36-character name of hex digits and 'a'.
            channelName = channelName.Replace('-', 'a');
            var establishedNewConnection = EstablishNewConnection(localMediaOptions, channelName);
            
            if (establishedNewConnection)
            {
                // When the remote side is to join as audience, the package marks it Source; any
                // other remote role marks it Destination.
                var clientRole = remoteMediaOptions.clientRoleType.GetValue() == CLIENT_ROLE_TYPE.CLIENT_ROLE_AUDIENCE 
                    ? AgoraClientRole.Source 
                    : AgoraClientRole.Destination;
                
                var connectionPackage = 
                    new AgoraConnectionPackage(syncOptions, 
                        remotePlayerId, channelDomain,
                        AgoraConnectionAction.Connect)
                {
                    ChannelName = channelName,
                    ClientRole = clientRole,
                    PublishCamera = remoteMediaOptions.publishCameraTrack.GetValue(),
                    CustomVideoTrackId = (int)remoteMediaOptions.customVideoTrackId.GetValue(),
                    PublishMicrophoneTrack = remoteMediaOptions.publishMicrophoneTrack.GetValue(),
                    PublishCustomVideoTrack = remoteMediaOptions.publishCustomVideoTrack.GetValue(),
                    AutoSubscribeToVideo = remoteMediaOptions.autoSubscribeVideo.GetValue()
                };
                
                var byteArray = AgoraConnectionPackageToByteArray(connectionPackage);
                
                // Needs Init to have supplied a multiplayer state manager.
                _multiplayerStateManager.UpdateAgoraConnection(byteArray);
                
                succeeded = true;
                var eventName = "Joined Agora channel";
                var additionalEventValues = new Dictionary<string, object>();
                additionalEventValues.Add("Channel name", channelName);
                additionalEventValues.Add("Domain", channelDomain);
                additionalEventValues.Add("Player Id", connectionPackage.SendingPlayerId);
                new CustomAnalyticsEvent(eventName, additionalEventValues);
            }
            else
            {
                Debug.LogError("[Agora] Can't establish connection to Agora service.");
            }
            
            return (succeeded, channelName);
        }
        
        /// <summary>
        /// Joins a channel whose name is already known, for example one taken from a received
        /// package, and sends nothing to other players. An analytics event is logged only on
        /// success.
        /// </summary>
        public bool ConnectToAgoraChannelWithId(ChannelMediaOptions connectionOptions, string channelName)
        {
            EnsureAgoraEngineInitialized();
            var success = EstablishNewConnection(connectionOptions, channelName);
            if (success)
            {
                var eventName = "Joined Agora channel";
                var additionalEventValues = new Dictionary<string, object>();
                additionalEventValues.Add("Channel name", channelName);
                additionalEventValues.Add("Player Id", PhotonNetwork.LocalPlayer.ActorNumber.ToString());
                new CustomAnalyticsEvent(eventName, additionalEventValues);
            }
            
            return success;
        }
        
        /// <summary>
        /// Leaves locally without telling other players. Returns false when the channel was not
        /// joined or the engine returned non-zero.
        /// </summary>
        public bool RequestLeaveChannelWithChannelId(string channelName)
        {
            return LeaveChannel(channelName);
        }
        
        /// <summary>
        /// The package is sent only when the local leave returned true. If the channel was not
        /// joined, or LeaveChannelEx failed, other players hear nothing.
        /// </summary>
        public bool RequestLeaveChannel(AgoraConnectionPackage connectionPackage)
        {
            if (!LeaveChannel(connectionPackage.ChannelName)) return false;

            var byteArray = AgoraConnectionPackageToByteArray(connectionPackage);
            _multiplayerStateManager.UpdateAgoraConnection(byteArray);
            return true;
        }
        
        /// <summary>
        /// Creates the engine on first use, so callers get the same instance the channels are
        /// joined on.
        /// </summary>
        public IRtcEngineEx GetActiveRtcEngine()
        {
            EnsureAgoraEngineInitialized();
            return _rtcEngine;
        }
        
        public void RegisterNotifiable(IAgoraConnectionNotifiable notifiable)
        {
            _registeredNotifiables.Add(notifiable);
        }
        
        public void UnregisterNotifiable(IAgoraConnectionNotifiable notifiable)
        {
            if (_registeredNotifiables.Contains(notifiable))
                _registeredNotifiables.Remove(notifiable);
        }
        
        /// <summary>
        /// Sends the package as given, without joining or leaving anything locally.
        /// </summary>
        public void SendAgoraConnectionPackage(AgoraConnectionPackage connectionPackage)
        {
            var byteArray = AgoraConnectionPackageToByteArray(connectionPackage);
            _multiplayerStateManager.UpdateAgoraConnection(byteArray);
        }

        /// <summary>
        /// The guards run in order. The session must be Connected, the engine must be ready, and an
        /// empty name is replaced by the name derived from the room. A name already joined returns
        /// true without joining again, so callers treat it as success.
        /// </summary>
        private bool EstablishNewConnection(ChannelMediaOptions connectionOptions, string channelName = "")
        {
            if (_userState.ConnectionState.Value != PelberiaUserState.NetworkState.Connected)
            {
                Debug.LogError("[Agora] Attempting to create connection with Agora service outside of active session. This is not allowed!");
                return false;
            }

            EnsureAgoraEngineInitialized();
            
            if (!_initialized)
            {
                Debug.LogError("[Agora] Agora Engine has not been initialized");
                return false;
            }
            
            if (string.IsNullOrEmpty(channelName))
            {
                channelName = RoomNameGetter.GetMD5HashedRoomNameAgoraCompatible();
            }
            
            if (_channelsByName.ContainsKey(channelName))
            {
                Debug.LogError("[Agora] Already joined channel");
                return true;
            }
            
            // Overwrites any earlier state for this name, so the watcher below cannot end on a
            // stale Connected or Failed value left from a previous join.
            SetChannelConnectionState(channelName, CONNECTION_STATE_TYPE.CONNECTION_STATE_CONNECTING);
            
            var localUserId = PhotonNetwork.LocalPlayer.ActorNumber;
            // The local actor number is used as the Agora user id, so each player's id in a
            // channel is its actor number.
            var channelConnection = new RtcConnection(channelName, (uint) localUserId);
            // Joins with an empty token string. On a non-zero result the state goes back to
            // Disconnected and the channel is not recorded.
            if (_rtcEngine.JoinChannelEx("", channelConnection, connectionOptions) != 0)
            {
                Debug.LogError("[Agora] Failed to join channel");
                SetChannelConnectionState(channelName, CONNECTION_STATE_TYPE.CONNECTION_STATE_DISCONNECTED);
                return false;
            }
            
            _rtcEngine.UpdateChannelMediaOptionsEx(connectionOptions,
                new RtcConnection(channelName, (uint)localUserId));
            
            _channelsByName.Add(channelName, connectionOptions);
            UpdateChannelList();
            
            
            try
            {
                // Not awaited: the watcher runs on its own, and this method returns true before
                // the outcome is known. The catch only sees exceptions thrown before the watcher's
                // first await.
                UpdateConnectionFailedState(channelName);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            
            return true;
        }
        
        /// <summary>
        /// Waits, with a limit of 5f, for the channel to reach Connected or Failed, logging any
        /// exception the wait throws. The state is then read again; anything but Connected is set
        /// to Failed. For example, a channel still Connecting when the wait ends becomes Failed and
        /// raises OnChannelStateChanged.
        /// </summary>
        private async Task UpdateConnectionFailedState(string channelName)
        {
            try
            {
                await TaskUtil.WaitForCondition(() =>
                {
                    var connectionState = GetChannelConnectionState(channelName);
                    return connectionState == CONNECTION_STATE_TYPE.CONNECTION_STATE_CONNECTED
                        || connectionState == CONNECTION_STATE_TYPE.CONNECTION_STATE_FAILED;
                }, 5f);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            
            var connectionState = GetChannelConnectionState(channelName);

            if (connectionState == CONNECTION_STATE_TYPE.CONNECTION_STATE_CONNECTED) return;
            
            Debug.LogError($"[Agora] Failed to join channel. Channel connection state is now: {connectionState.ToString()}");
            SetChannelConnectionState(channelName, CONNECTION_STATE_TYPE.CONNECTION_STATE_FAILED);
        }
        
        private void LeaveAllChannels()
        {
            // Iterates a copy of the keys because LeaveChannel removes entries from
            // _channelsByName during the loop.
            foreach (var channelName in _channelsByName.Keys.ToArray())
            {
                LeaveChannel(channelName);
            }
            
            _channelsByName.Clear();
        }
        
        /// <summary>
        /// Returns false without touching the engine when the channel is not joined. Otherwise the
        /// channel is removed and marked Disconnected whatever LeaveChannelEx returns, and the
        /// return value only reports whether the engine returned 0.
        /// </summary>
        private bool LeaveChannel(string channelName)
        {
            var localUserId = PhotonNetwork.LocalPlayer.ActorNumber;
            
            if (!_channelsByName.TryGetValue(channelName, out var _))
                return false;
            
            var result = _rtcEngine.LeaveChannelEx(new RtcConnection(channelName, (uint) localUserId));
            Debug.Log($"[Agora] LeaveChannelEx returns {result}");
            _channelsByName.Remove(channelName);
            UpdateChannelList();
            var succeeded = result == 0;
            var eventName = "Left Agora channel";
            var additionalEventValues = new Dictionary<string, object>();
            additionalEventValues.Add("Succeeded", succeeded.ToString());
            additionalEventValues.Add("Channel name", channelName);
            additionalEventValues.Add("Player Id", localUserId.ToString());
            new CustomAnalyticsEvent(eventName, additionalEventValues);
            
            
            SetChannelConnectionState(channelName, CONNECTION_STATE_TYPE.CONNECTION_STATE_DISCONNECTED);
            return succeeded;
        }
        
        private void UpdateChannelList()
        {
            _activeChannels = _channelsByName.Keys.ToList();
        }
        
        /// <summary>
        /// Includes nulls and Auto type names in the JSON before compressing.
        /// AgoraConnectionPackageFromByteArray reverses both steps.
        /// </summary>
        private static byte[] AgoraConnectionPackageToByteArray(AgoraConnectionPackage connectionPackage)
        {
            var json = JsonHelper.ToJson(connectionPackage, false, TypeNameHandling.Auto, NullValueHandling.Include);
            return CompressionUtil.Compress(json);
        }
        
        private static AgoraConnectionPackage AgoraConnectionPackageFromByteArray(byte[] connectionPackage)
        {
            var decompressed = CompressionUtil.Decompress(connectionPackage);
            // Drops any text before the first '{'. With no '{' at all, IndexOf gives -1 and
            // Substring throws, which OnAgoraConnectionUpdateEvent catches and logs.
            var trimmedJson = decompressed.Substring(decompressed.IndexOf("{", StringComparison.Ordinal));
            
            return JsonHelper.FromJson<AgoraConnectionPackage>(trimmedJson);
        }
        #endregion

        #region Focus Handling

        /// <summary>
        /// On pause, joined channels are copied into the paused set, then all are left. TryAdd
        /// keeps an existing entry when a name is already waiting. On resume, the paused channels
        /// are rejoined.
        /// </summary>
        private void OnApplicationPause(bool pauseStatus)
        {
            if (pauseStatus)
            {
                foreach ((string channelName, ChannelMediaOptions mediaOptions) in _channelsByName)
                {
                    _pausedChannelsByName.TryAdd(channelName, mediaOptions);
                }
                
                LeaveAllChannels();
            }
            else
            {
                ReconnectPausedChannels();
            }
        }

        /// <summary>
        /// Iterates a copy because a successful rejoin removes the entry. Rejoins fail while the
        /// session is not Connected, and those entries stay.
        /// </summary>
        private void ReconnectPausedChannels()
        {
            foreach ((string channelName, ChannelMediaOptions mediaOptions) in new Dictionary<string, ChannelMediaOptions>(_pausedChannelsByName))
            {
                Debug.Log("[Agora] Reconnecting to channel: " + channelName);
                if (EstablishNewConnection(mediaOptions, channelName))
                {
                    _pausedChannelsByName.Remove(channelName);
                }
            }
        }
        
        /// <summary>
        /// Writes the state first, then raises OnChannelStateChanged, so handlers reading
        /// GetChannelConnectionState see the new value.
        /// </summary>
        public static void SetChannelConnectionState(string channelId, CONNECTION_STATE_TYPE state)
        {
            _channelsConnectionState[channelId] = state;
            OnChannelStateChanged?.Invoke(channelId, state);
        }
        
        public static CONNECTION_STATE_TYPE GetChannelConnectionState(string channelId)
        {
            if (!_channelsConnectionState.ContainsKey(channelId)) return CONNECTION_STATE_TYPE.CONNECTION_STATE_DISCONNECTED;
            
            return _channelsConnectionState[channelId];
        }

        #endregion
    }
}
