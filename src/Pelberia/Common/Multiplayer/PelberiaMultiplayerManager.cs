/*
 * Runs the app's multiplayer sessions on top of an IMatchMaker: it builds room names of the form
 * "{session}_{S|A}_{id}", fills room and lobby create options, creates or joins rooms, and mirrors
 * connection and session facts into PelberiaUserState and PelberiaSessionState. Init must run
 * first: it wires the matchmaker, multiplayer-manager and state-manager events, then waits for the
 * user-state and settings singletons before subscribing to the login, flow, name and network
 * changes that drive connecting and disconnecting. A group jump between content spaces runs as a
 * state machine in JumpState: a prepare event lists spaces, counts down, leaves the room, waits
 * for reconnection and optional tasks, then creates the next room, carrying over the old room's
 * properties. A counter of started jumps lets late async callbacks notice that a newer jump or
 * another state has taken over.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ExitGames.Client.Photon;
using Modules.BackendConnection;
using Modules.PopupSystem;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.PermissionSystem;
using BelvoTo.InternalBackend;
using BelvoTo.InternalBackend.Analytics;
using BelvoTo.Multiplayer;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.StoryArrangement;
using BelvoTo.Utilities;
using BelvoTo.VRVoiceConnector;

using UnityEngine;

using Random = UnityEngine.Random;
using Debug = UnityEngine.Debug;
using System.Diagnostics;
using Pelberia.PelberiaAppState;
using Pelberia.PelberiaAppState.Multiplayer;
using Pelberia.StateManager;
using Photon.Pun;
using Photon.Realtime;
using BelvoTo.ContentSystem.ContentSpaceHandle;
using Pelberia.Modules.PopupSystem;

namespace Pelberia.Common.Multiplayer
{
    /// <summary>
    /// Singleton that also answers PelberiaSessionState's callbacks for starting or joining
    /// sessions; Init registers it through _sessionState.CallbackHandler.
    /// </summary>
    public class PelberiaMultiplayerManager : MonoSingleton<PelberiaMultiplayerManager>, PelberiaSessionState.ICallbackHandler
    {
        /// <summary>
        /// Declaration order matters: IsJumping and the rejection message compare against Ready, so
        /// every state after Ready counts as a jump in progress and Illegal counts as not ready.
        /// </summary>
        public enum JumpStateEnum
        {
            Illegal,
            Ready,
            Preparing,
            CountingDown,
            ExitingOldRoom,
            InBetween,
            Awaiting,
            Entering
        }

        public JumpStateEnum JumpState
        {
            get => _jumpState;
            // Writing the same value again neither logs nor raises OnJumpStateChanged; listeners
            // receive the new state first, then the previous one.
            private set
            {
                var prev = _jumpState;
                _jumpState = value;
                if (_jumpState != prev)
                {
                    Debug.Log($"JumpState changed from {prev.ToString()} to {_jumpState.ToString()}");
                    OnJumpStateChanged?.Invoke(_jumpState, prev);
                }
            }
        }

        /// <summary>
        /// Seconds between a jump being prepared and the old room being left.
        /// </summary>
        private const float RoomJumpCountdownTime = 5f;

        /// <summary>
        /// Content space the current jump travels to; it is set while Preparing and read again when
        /// the new room is created.
        /// </summary>
        public BackendFileInfo JumpTargetFile { get; private set; } = null;
        

        private IMatchMaker _matchMaker;
        private PhotonMatchMaker _photonMatchMaker;

        private const string _defaultPlayerName = "User";

        /// <summary>
        /// Cached by GetProcessId so the nickname suffix stays the same for the whole run.
        /// </summary>
        private string _processId;

        /// <summary>
        /// Room option key for a per-room id built from DateTime ticks at creation; it is copied
        /// into persistent analytics while the user is in the room.
        /// </summary>
        private const string UniqueSessionIdKey = "UniqueSessionId";

        private PelberiaUserState _userState;
        private PelberiaBackendUserSettings _userSettings;
        private bool _showMultiplayer;
        /// <summary>
        /// False until OnLoginOrNameStateChanged has run once, which forces that first evaluation
        /// to act even if nothing changed.
        /// </summary>
        private bool _showMultiplayerInitialized;
        private PelberiaPopup _launchSpaceErrorPopup;

        

        private JumpStateEnum _jumpState = JumpStateEnum.Illegal;

        /// <summary>
        /// Seconds left in the jump countdown, refreshed about every 100 ms while CountingDown and
        /// reset to 0 when the room is left.
        /// </summary>
        public static float RemainingJumpCountDown = 0f;

        private MultiplayerManager _multiplayerManager;

        /// <summary>
        /// Generation number of jumps: each prepare increments it, and async continuations compare
        /// it against the value they started with.
        /// </summary>
        private int _jumpCounter = 0;

        /// <summary>
        /// True from Preparing through Entering.
        /// </summary>
        public bool IsJumping => _jumpState > JumpStateEnum.Ready;

        public bool _AuthorPressent = false;

        public bool AuthorPressent { get => _AuthorPressent; }
        /// <summary>
        /// Room name for the next room to create or join; it is also compared with a room's
        /// NextSession property to decide whether to follow a jump.
        /// </summary>
        private string _nextSessionSpaceId;
        /// <summary>
        /// Max users of the room being left, reused for the jump's new room; -1 until a jump is
        /// prepared.
        /// </summary>
        private int _jumpMaxUsers = -1;
        /// <summary>
        /// Carries the voice setting across a jump; it is created after the new room is requested
        /// and consumed once in OnJoinRoom.
        /// </summary>
        private SessionJumpBag _sessionJumpBag;

        /// <summary>
        /// Snapshot of the old room's properties, taken when the jump is prepared and read by
        /// EnterNewJumpRoom.
        /// </summary>
        private Dictionary<string, string> _preJumpProperties = null;

        /// <summary>
        /// Task factories invoked once each while a jump is Awaiting; the new room is created only
        /// after all of them finish or one throws.
        /// </summary>
        public List<Func<Task>> TasksToAwaitInMiddleOfJump = new List<Func<Task>>();

        private MultiplayerStateManager _multiplayerStateManager;
        private PelberiaSessionState _sessionState = new PelberiaSessionState();
        private string _currentSession;
        private string _permissionKey;
        private Coroutine _connectingRoutine;

        

        public event Action OnLeaveSession;

        public event Action<bool> OnSetPhotonParameters;

        public event Action<JumpStateEnum, JumpStateEnum> OnJumpStateChanged;
        public event Action<string /* reason */> OnJumpRejected;
        public event Action<BackendFileInfo> OnJumpFailed;

        /// <summary>
        /// Must run before any member that touches _matchMaker, _userState or the state managers;
        /// OnDestroy removes the same handlers.
        /// </summary>
        public void Init(IMatchMaker matchMaker, MultiplayerStateManager stateManager,
            MultiplayerManager multiplayerManager)
        {
            _matchMaker = matchMaker;
            _multiplayerStateManager = stateManager;
            _multiplayerManager = multiplayerManager;

            _matchMaker = MatchMakerReference.Implementation;

            _matchMaker.EventLeftRoom += OnLeftRoom;
            _matchMaker.EventDisconnecting += OnDisconnect;
            _matchMaker.EventJoinRoomSucceeded += OnJoinRoom;
            _matchMaker.EventJoinRoomFailed += OnJoinRoomFailed;
            _matchMaker.EventCreateRoomSucceeded += OnJoinRoom;
            _matchMaker.EventConnectSucceeded += OnConnectSucceeded;
            _matchMaker.EventConnectFailed += OnConnectFailed;
            _matchMaker.ConnectionStateChanged += OnConnectionStateChanged;
            _multiplayerManager.PlayerPropsChanged += CheckUserPermission;
            _multiplayerManager.UserLeftSession += CheckUserPermissionUserLeft;


            _multiplayerStateManager.PrepareToJumpToRoomEvent += OnPrepareToJumpToRoomEvent;

            // Photon-specific options are set only when the matchmaker is the Photon
            // implementation.
            _photonMatchMaker = _matchMaker as PhotonMatchMaker;
            if (_photonMatchMaker != null)
            {
                _photonMatchMaker.useCustomGameVersionOnConnect = false;
                _photonMatchMaker.OnPhotonConnectedWithProtocol += OnPhotonConnectedWithProtocol;
            }

            // Registering the handler before Publish means session commands arriving through the
            // published state reach this instance.
            _sessionState.CallbackHandler = this;
            _sessionState.Publish();

            // The nested waits ensure both singletons exist before subscribing, so
            // OnLoginOrNameStateChanged can read them without null checks.
            PelberiaStateManager.WaitForSingleton<PelberiaUserState>(this, () =>
            {
                PelberiaStateManager.WaitForSingleton<PelberiaBackendUserSettings>(this, () =>
                {
                    _userState = PelberiaStateManager.GetSingleton<PelberiaUserState>();
                    _userSettings = PelberiaStateManager.GetSingleton<PelberiaBackendUserSettings>();
                    PelberiaStateManager.Subscribe<PelberiaMultiplayerManager>(this, OnLoginOrNameStateChanged, 
                        _userState.UserLoginState, 
                        _userState.UserFlowState, 
                        _userSettings.UserDisplayName,
                        _userState.ConnectionState);
                });
            });
        }

        /// <summary>
        /// Logs the transport reported by PUN and records an analytics event with the protocol
        /// passed in.
        /// </summary>
        private void OnPhotonConnectedWithProtocol(ConnectionProtocol protocol)
        {
            Debug.Log($"[Photon] Connected with protocol: {Photon.Pun.PhotonNetwork.NetworkingClient.LoadBalancingPeer.TransportProtocol.ToString()}");
            new CustomAnalyticsEvent("PhotonConnected", new Dictionary<string, object> { { "Protocol", protocol.ToString() } });
        }

        public void SetNextSessionSpaceId(string sessionSpaceId)
        {
            _nextSessionSpaceId = sessionSpaceId;
        }

        /// <summary>
        /// Keeps the session part of oldSession (the text before the first underscore) so a jump
        /// stays in the same logical session; otherwise it starts a new GUID. A space id takes
        /// priority over an addressable id. Example: oldSession "abc_S_12" with spaceId "34" gives
        /// "abc_S_34"; no oldSession with addressableId "7" gives "{new guid}_A_7". With neither id
        /// it logs an error and returns null.
        /// </summary>
        public string ConstructSessionSpaceId(string spaceId = null, string addressableId = null, string oldSession = null)
        {
            string sessionId;
            if (oldSession != null)
            {
                sessionId = oldSession.Split('_')[0];
            }
            else
            {
                sessionId = Guid.NewGuid().ToString();
            }

            if (spaceId != null)
            {
                return $"{sessionId}_S_{spaceId}";
            }

            if (addressableId != null)
            {
                return $"{sessionId}_A_{addressableId}";
            }
            
            Debug.LogError("Trying to create session without either space or addressable");
            return null;
        }

        /// <summary>
        /// Reverse of ConstructSessionSpaceId. Example: "abc_S_34" yields "abc", "S" and "34".
        /// Fewer than three parts sets all outputs to null; parts beyond the third are ignored.
        /// </summary>
        public static void SplitSessionId(string sessionSpaceId, out string sessionId, out string sessionType, out string loadableId)
        {
            var splits = sessionSpaceId.Split('_');
            if (splits.Length < 3)
            {
                Debug.LogError($"Invalid sessionspaceId {sessionSpaceId}");
                sessionId = null;
                sessionType = null;
                loadableId = null;
            }
            else
            {
                sessionId = splits[0];
                sessionType = splits[1];
                loadableId = splits[2];
            }
            
        }

        /// <summary>
        /// Starts only from Ready; otherwise OnJumpRejected reports whether a jump is already
        /// running or the manager is not ready. It does not change JumpState itself: the prepared
        /// id goes through the state manager, and the jump begins when PrepareToJumpToRoomEvent
        /// reaches OnPrepareToJumpToRoomEvent.
        /// </summary>
        public void JumpToNewContentSpace(BackendFileInfo contentSpaceFile)
        {
            if (JumpState != JumpStateEnum.Ready)
            {
                if (JumpState > JumpStateEnum.Ready)
                {
                    OnJumpRejected?.Invoke("Jump in progress. Cannot start new jump");
                }
                else
                {
                    OnJumpRejected?.Invoke("Not ready to start room jumps");
                }
                
                return;
            }

            new CustomAnalyticsEvent("GroupTravelToSpace", new Dictionary<string, object>
            {
                {
                    "Destination", new Dictionary<string, string>
                    {
                        { "Id", contentSpaceFile.id },
                        { "Filename", contentSpaceFile.fileName },
                        { "DisplayName", contentSpaceFile.GetDisplayTitle() },
                    }
                }
            });

           
           // Reusing _nextSessionSpaceId keeps the current session part of the id and swaps in the
           // target space.
           var sessionSpaceId = ConstructSessionSpaceId(contentSpaceFile.id, null, _nextSessionSpaceId);
           _multiplayerStateManager.SendPrepareToJumpToRoom(sessionSpaceId);
        }

        /// <summary>
        /// Entry point of a jump, reached from the state-manager event and from OnJoinRoom when a
        /// room advertises a NextSession this client has not followed yet. It moves to Preparing
        /// while spaces are listed, CountingDown for RoomJumpCountdownTime, then ExitingOldRoom
        /// with LeaveRoom; OnLeftRoom and OnConnectSucceeded carry on from there.
        /// </summary>
        private void OnPrepareToJumpToRoomEvent(string sessionSpaceId)
        {
            if (JumpState != JumpStateEnum.Ready)
            {
                Debug.LogWarning($"Ignoring jump request. New jump not legal in state {JumpState.ToString()}");
                return;
            }

            // The captured count lets the callback below bail out if another jump was prepared in
            // the meantime.
            var startedJumpCount = ++_jumpCounter;

            RemainingJumpCountDown = RoomJumpCountdownTime;

            RemainingJumpCountDown = RoomJumpCountdownTime;

            // Taken before the NextSession property is written, so EnterNewJumpRoom sees the room
            // as it was.
            _preJumpProperties = _matchMaker.GetRoomProperties();

            _jumpMaxUsers = _matchMaker.GetMaxUsers();
            
            JumpState = JumpStateEnum.Preparing;
            // Only space ("S") ids are handled here; other types only log an error.
            SplitSessionId(sessionSpaceId, out _, out var sessionType, out var sessionLoadable);
            if (sessionType == "S")
            {
                MonoSingleton<ContentSpaceManager>.Instance.ListAllContentSpaces(async contentSaves =>
                {
                    // Every resumption rechecks both the state and the counter, because leaving
                    // the room, a failed join or a newer jump can change them while the listing is
                    // pending.
                    if (JumpState == JumpStateEnum.Preparing && startedJumpCount == _jumpCounter)
                    {
                        if (contentSaves == null)
                        {
                            Debug.LogError("Could not list content spaces");
                            // Falls back to Ready so a later jump can start.
                            JumpState = JumpStateEnum.Ready;
                            return;
                        }

                        // Matches by file id against the loadable part of the session id.
                        JumpTargetFile = contentSaves.FirstOrDefault(save => save.id == sessionLoadable);

                        if (JumpTargetFile == null)
                        {
                            MonoSingleton<PopupManager>.Instance.CallFadePopup(new PopupSettings()
                            {
                                Message = "Something went wrong. Please try joining room again.",
                                MessageType = PopupManager.MessageType.Error,
                                ActiveTime = 3f
                            });
                            Debug.LogError($"Could not find space with id {sessionLoadable} jump aborted");
                            OnJumpFailed?.Invoke(JumpTargetFile);
                            JumpState = JumpStateEnum.Ready;
                            return;
                        }

                        _nextSessionSpaceId = sessionSpaceId;

                        // Publishing NextSession on the room lets clients that join the old room
                        // later follow the jump through OnJoinRoom.
                        var newProperties = new Dictionary<string, string>();
                        newProperties["NextSession"] = _nextSessionSpaceId;
                        _matchMaker.SetRoomProperties(newProperties);

                        /** make room aware of jump */
                        JumpState = JumpStateEnum.CountingDown;
                        // Uses real time, so Time.timeScale does not affect the countdown.
                        // Example: starting at 100.0 gives jumpTime 105.0, and at 102.3 the
                        // remaining value is 2.7. The loop exits early if the state leaves
                        // CountingDown or a newer jump starts.
                        var jumpTime = Time.realtimeSinceStartup + RoomJumpCountdownTime;
                        while (JumpState == JumpStateEnum.CountingDown && startedJumpCount == _jumpCounter && Time.realtimeSinceStartup < jumpTime)
                        {
                            var currentTime = Time.realtimeSinceStartup;
                            
                            RemainingJumpCountDown = jumpTime - currentTime;
                            await Task.Delay(100);
                        }

                        // Only a countdown that ran out without interruption leaves the room.
                        if (JumpState == JumpStateEnum.CountingDown && startedJumpCount == _jumpCounter)
                        {
                            RemainingJumpCountDown = 0f;
                            JumpState = JumpStateEnum.ExitingOldRoom;
                            Debug.Log($"Leaving room with jumpTarget {JumpTargetFile.MetaData.Title} next session {_nextSessionSpaceId}");
                            // Sets the flow state to None before leaving;
                            // OnLoginOrNameStateChanged counts None among the states that keep
                            // multiplayer wanted.
                            _userState.UserFlowState.Set(PelberiaUserState.FlowState.None);
                            // OnLeftRoom sees ExitingOldRoom and moves to InBetween instead of
                            // treating this as leaving the session.
                            _matchMaker.LeaveRoom();
                        }
                    }
                });
            }
            else
            {
                Debug.LogError("Jumping to addressables unsupported");
            }
        }

        /// <summary>
        /// Metadata keys are the enum's numeric value in decimal; for example, a value of 3 becomes
        /// "3".
        /// </summary>
        public string GetSessionMetaDataKey(MultiplayerManager.SessionDataKey key)
        {
            return ((int) key).ToString("D");
        }

        private void CheckUserPermissionUserLeft(string userId, string userName)
        {
            CheckUserPermission();
        }

        /// <summary>
        /// Recomputed from every player's custom properties whenever any player's properties change
        /// or a user leaves, so AuthorInSession is true while at least one Conference_Author or
        /// ProcedureBuilder is present.
        /// </summary>
        private void CheckUserPermission()
        {
            bool hasPermission = false;
            foreach (var player in PhotonNetwork.PlayerList)
            {
                var customProps = player.CustomProperties;
                _permissionKey = MultiplayerManager.GetUserMetaDataKey(MultiplayerManager.UserDataKey.UserPermission);
                if (   customProps != null
                    && customProps.TryGetValue(_permissionKey, out var permissionValue))
                {
                    var userPermission = (UserPermission) permissionValue;
                    if (userPermission == UserPermission.Conference_Author || userPermission == UserPermission.ProcedureBuilder)
                    {
                        hasPermission = true;
                    }
                }
            }
            _sessionState.AuthorInSession.Set(hasPermission);
        }

        #region NEW_IMPLEMENTATION

        /// <summary>
        /// Raised for both joining and creating a room. Any completed join ends a jump by returning
        /// to Ready, records the room's unique session id for analytics, and publishes the display
        /// name.
        /// </summary>
        private void OnJoinRoom()
        {
            JumpState = JumpStateEnum.Ready;
            _sessionState.UserInSessionState.Set(true);
            if (_matchMaker.TryGetRoomProperty<string>(UniqueSessionIdKey, out string sessionId))
            {
                _currentSession = sessionId;
                // The persistent entry stays on analytics events until OnLeftRoom or OnDisconnect
                // removes it.
                BaseAnalyticsEvent.AddPersistentEntry(UniqueSessionIdKey, sessionId);
            }

            var roomProperties = _matchMaker.GetRoomProperties();
            
            roomProperties.TryGetValue("DisplayName", out var currentSessionName);
            // A missing DisplayName is published as an empty string.
            _sessionState.JoinedSessionName.Set(currentSessionName ?? "");
            
            // If the room has moved on to another session id, this client starts the same jump the
            // others are running.
            if (roomProperties.TryGetValue("NextSession", out var nextSessionId))
            {
                if (_nextSessionSpaceId != nextSessionId)
                {
                    Debug.Log($"Following jump to new room {nextSessionId}");
                    OnPrepareToJumpToRoomEvent(nextSessionId);
                }
            }
            
            // After a jump, the voice setting from before the jump is restored once; a plain join
            // without a jump bag starts with voice off.
            if (_sessionJumpBag != null)
            {
                if (!_sessionJumpBag.DidProcess)
                {
                    PlayerAudio.SetIsVoiceEnabled(_sessionJumpBag.IsVoiceEnabled);
                }
                _sessionJumpBag.DidProcess = true;
            }
            else
            {
                PlayerAudio.SetIsVoiceEnabled(false);
            }
        }

        /// <summary>
        /// A failed join or create resets the jump state to Illegal and disconnects.
        /// </summary>
        private void OnJoinRoomFailed(short returnCode, string message)
        {
            JumpState = JumpStateEnum.Illegal;
            _matchMaker.Disconnect();
        }

        /// <summary>
        /// Skips analytics cleanup while the application is quitting.
        /// </summary>
        private void OnDisconnect()
        {
            if (PlatformState.IsQuitting)
            {
                return;
            }

            BaseAnalyticsEvent.RemovePersistentEntry(UniqueSessionIdKey);
        }
        #endregion

        /// <summary>
        /// While quitting, nothing is unsubscribed or unpublished; otherwise every handler added in
        /// Init is removed before the base singleton teardown.
        /// </summary>
        public override void OnDestroy()
        {
            if(PlatformState.IsQuitting)
            {
                return;
            }
            PelberiaStateManager.ClearAllSubscriptions(this);
            _sessionState.UnPublish();
            if (_matchMaker != null)
            {
                _matchMaker.EventLeftRoom -= OnLeftRoom;
                _matchMaker.EventDisconnecting -= OnDisconnect;
                _matchMaker.EventJoinRoomSucceeded -= OnJoinRoom;
                _matchMaker.EventJoinRoomFailed -= OnJoinRoomFailed;
                _matchMaker.EventCreateRoomSucceeded -= OnJoinRoom;
                _matchMaker.EventConnectSucceeded -= OnConnectSucceeded;
                _matchMaker.EventConnectFailed -= OnConnectFailed;
                _matchMaker.ConnectionStateChanged -= OnConnectionStateChanged;
            }

            if (_photonMatchMaker != null)
            {
                _photonMatchMaker.OnPhotonConnectedWithProtocol -= OnPhotonConnectedWithProtocol;
            }

            if (_multiplayerStateManager != null)
            {
                _multiplayerStateManager.PrepareToJumpToRoomEvent -= OnPrepareToJumpToRoomEvent;
            }

            if (_multiplayerManager != null)
            {
                _multiplayerManager.PlayerPropsChanged -= CheckUserPermission;
                _multiplayerManager.UserLeftSession -= CheckUserPermissionUserLeft;
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Leaving during a jump only advances to InBetween and keeps the session alive; any other
        /// leave clears the session name and presence, raises OnLeaveSession and drops the
        /// analytics session id.
        /// </summary>
        private void OnLeftRoom()
        {
            if (PlatformState.IsQuitting)
            {
                return;
            }

            if (JumpState == JumpStateEnum.ExitingOldRoom)
            {
                JumpState = JumpStateEnum.InBetween;
                return;
            }

            JumpState = JumpStateEnum.Illegal;

            _sessionState.JoinedSessionName.Set("");
            _sessionState.UserInSessionState.Set(false);

            OnLeaveSession?.Invoke();

            BaseAnalyticsEvent.RemovePersistentEntry(UniqueSessionIdKey);
        }

        /// <summary>
        /// Continues a jump only once the old room has been left. Awaiting runs all
        /// TasksToAwaitInMiddleOfJump concurrently; the finally block enters the new room whether
        /// they all finish or one throws, and the return statements keep the call below from
        /// running a second time.
        /// </summary>
        private async void OnConnectSucceeded()
        {
            _userState.PhotonState.Set(PelberiaUserState.PhotonConnectionState.Connected);

            if (JumpState == JumpStateEnum.InBetween)
            {
                Debug.Log($"OnConnectSucceeded jumpTarget {JumpTargetFile.MetaData.Title} next session {_nextSessionSpaceId}");
                JumpState = JumpStateEnum.Awaiting;
                
                if (TasksToAwaitInMiddleOfJump.Count > 0)
                {
                    var tasks = new List<Task>();
                    for (var index = 0; index < TasksToAwaitInMiddleOfJump.Count; index++)
                    {
                        tasks.Add(TasksToAwaitInMiddleOfJump[index].Invoke());
                    }

                    try
                    {
                        await Task.WhenAll(tasks);
                        return;
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                        return;
                    }
                    finally
                    {
                        EnterNewJumpRoom();
                    }
                }
                
                // Reached only when no tasks were registered.
                EnterNewJumpRoom();
            }
        }
        
        /// <summary>
        /// Builds the jump's new room: create options for the target space, then the creator,
        /// creation time and training id copied from the old room, plus the old password, display
        /// name and max users. Keys missing from the snapshot are copied as null.
        /// </summary>
        private void EnterNewJumpRoom()
        {
            SetPelberiaCreateProperties(null, JumpTargetFile);

            var props = new Dictionary<string, string>();

            _preJumpProperties.TryGetValue("CreatorName", out var creatorName);
            _preJumpProperties.TryGetValue("ROOMPWKEY_OREGJREJG", out var password);
            _preJumpProperties.TryGetValue("DisplayName", out var contentSpaceName);
            _preJumpProperties.TryGetValue("CreatedUTC", out var createdUtc);
            _preJumpProperties.TryGetValue("TrainingSpaceMultiuserId", out var trainingSpaceMultiuserId);

            props["CreatorName"] = creatorName;
            props["CreatedUTC"] = createdUtc;
            props["TrainingSpaceMultiuserId"] = trainingSpaceMultiuserId;

            // Entering lasts until OnJoinRoom sets Ready.
            JumpState = JumpStateEnum.Entering;
            CreateRoomHandler(contentSpaceName, password, _jumpMaxUsers, props);
            
            // Created after CreateRoomHandler because that method clears _sessionJumpBag;
            // OnJoinRoom then restores the voice state read here.
            _sessionJumpBag = new SessionJumpBag
            {
                IsVoiceEnabled = PlayerAudio.GetIsVoiceEnabled()
            };
        }

        /// <summary>
        /// A failed connection marks the Photon state as ConnectingFailed, which
        /// OnConnectionStateChanged keeps until a state at or past Joining arrives.
        /// </summary>
        private void OnConnectFailed(string cause)
        {
            JumpState = JumpStateEnum.Illegal;
            _userState.PhotonState.Set(PelberiaUserState.PhotonConnectionState.ConnectingFailed);
        }

        /// <summary>
        /// ConnectionState is compared by order, so Joining and every later state count as
        /// connected.
        /// </summary>
        private void OnConnectionStateChanged(BelvoTo.Multiplayer.ConnectionState state, BelvoTo.Multiplayer.ConnectionState oldState)
        {
            if (state >= BelvoTo.Multiplayer.ConnectionState.Joining)
            {
                _userState.PhotonState.Set(PelberiaUserState.PhotonConnectionState.Connected);
            }
            else if (_userState.PhotonState.Value != PelberiaUserState.PhotonConnectionState.ConnectingFailed)
            {
                _userState.PhotonState.Set(PelberiaUserState.PhotonConnectionState.Disconnected);
            }
        }

        /// <summary>
        /// The room is always named with _nextSessionSpaceId, so callers must set it first.
        /// DisplayName and NextSession are written into props, overwriting any values given, and
        /// offline mode comes from the user state.
        /// </summary>
        private void CreateRoomHandler(string roomName, string password, int maxUsers, Dictionary<string,string> props)
        {
            var offlineMode = _userState.OfflineMode.Value;
            
            _sessionJumpBag = null;

            if (props == null)
            {
                props = new Dictionary<string, string>();
            }

            props["DisplayName"] = roomName;
            props["NextSession"] = _nextSessionSpaceId;

            _matchMaker.CreateRoom(_nextSessionSpaceId, password, maxUsers, props, null, true, offlineMode);
        }

        /// <summary>
        /// Checks version compatibility first and shows a popup on mismatch. Rooms advertising
        /// NextSession are entered through CreateRoomHandler, with that id as the room name, after
        /// the create options are restored: space sessions look up the space file, while other
        /// sessions pass their lobby properties along. Rooms without NextSession are joined by
        /// name. launchFailedCallback runs on every failure path.
        /// </summary>
        private void JoinRoomHandler(RoomEntry selectedRoom, Action launchFailedCallback)
        {
            if (!CheckSessionVersion(selectedRoom, out var message))
            {
                _launchSpaceErrorPopup?.ClosePopup();
                _launchSpaceErrorPopup = MonoSingleton<PopupManager>.Instance.CallRequestPopup(new RequestPopupSettings
                {
                    Header = "Incompatible versions",
                    Message = message,
                    Buttons = new List<PopupButton>()
                    {
                        new PopupButton("Ok", null, global::Common.CVI.StylableButton.ColorTheme.Blue)
                    },
                });
                
                launchFailedCallback?.Invoke();
                return;
            }
            
            _sessionJumpBag = null;
            
            if (selectedRoom.LobbyProperties.TryGetValue("NextSession", out var nextSession))
            {
                var displayName = selectedRoom.LobbyProperties["DisplayName"];
                selectedRoom.LobbyProperties.TryGetValue("ROOMPWKEY_OREGJREJG", out var password);
                var maxUsers = selectedRoom.MaxPlayers;

                _nextSessionSpaceId = nextSession;
                SplitSessionId(_nextSessionSpaceId, out var _, out var sessionType, out var loadableId);
                if (sessionType == "S")
                {
                    MonoSingleton<ContentSpaceManager>.Instance.FindSpaceAndExecute(loadableId, true,
                        (spaceFile) =>
                        {
                            if (spaceFile == null)
                            {
                                Debug.LogError($"Could not find space file with id {loadableId}");
                                launchFailedCallback?.Invoke();
                                return;
                            }

                            SetPelberiaCreateProperties(null, spaceFile);
                            CreateRoomHandler(displayName, password, maxUsers, null);
                        },
                        (error) =>
                        {
                            Debug.LogError($"Could not find space file with id {loadableId}");
                            Debug.LogError(error);
                            launchFailedCallback?.Invoke();
                        });
                }
                else
                {
                    // For non-space sessions the loadable id is passed as the scene file id.
                    SetPelberiaCreateProperties(loadableId, null);
                    CreateRoomHandler(displayName, password, maxUsers, selectedRoom.LobbyProperties);
                }
            }
            else
            {
                _nextSessionSpaceId = selectedRoom.Name;
                _matchMaker.JoinRoom(_nextSessionSpaceId, false);
            }
        }

        /// <summary>
        /// Returns false with a message when the room lacks version info, and true on an exact
        /// match. Otherwise both versions must be at least the oldest compatible version, taken
        /// from the backend response or, if absent, from this client's own version string. Example:
        /// mine 2.1, oldest 2.2 and room 2.4 gives the newer-version message; mine 2.4, oldest 2.2
        /// and room 2.1 gives the older-version message; mine 2.4, room 2.3 and oldest 2.2 passes.
        /// </summary>
        private bool CheckSessionVersion(RoomEntry room, out string message)
        {
            const string defaultMessage = "The session was created with an incompatible version of PelberiaXR.";
            message = defaultMessage;
            if (room.LobbyProperties == null)
            {
                // The room does not provide enough information to conclude if we are compatible.
                return false;
            }
            
            if (!room.LobbyProperties.TryGetValue("PelberiaVersion", out var pelberiaVersion))
            {
                // The room does not provide enough information to conclude if we are compatible.
                return false;
            }

            var myVersion = ApplicationInformationUtility.Instance.ClientInformation.Version;
            var oldestCompatibleVersion = _userState.VersionResponse?.Value?.minimumLiveVersion ?? ApplicationInformationUtility.Instance.VersionString;
            
            if (ApplicationInformationUtility.VersionCompare(myVersion, pelberiaVersion) == 0)
            {
                // Exact match, no need to check further.
                return true;
            }

            // If our version is lower than the oldest compatible version.
            if (ApplicationInformationUtility.VersionCompare(myVersion, oldestCompatibleVersion) < 0)
            {
                message = ApplicationInformationUtility.VersionCompare(pelberiaVersion, myVersion) > 0
                    ? "The session was created using a newer version of PelberiaXR. Please update PelberiaXR to newest version and try again."
                    : "The session was created using an incompatible version of PelberiaXR. Please update PelberiaXR to newest version and try again.";
                
                return false;
            }
            
            // Otherwise, we need to check if the peer is incompatible.
            if (ApplicationInformationUtility.VersionCompare(pelberiaVersion, oldestCompatibleVersion) < 0)
            {
                message = $"The session was created using an older version of PelberiaXR not compatible with this version.";
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Applies the app settings to PUN's server settings and forces secure WebSockets on port
        /// 443. The endpoint is replaced only when non-blank. A blank app id switches the
        /// matchmaker to offline mode; listeners and the return value both get whether an app id
        /// exists.
        /// </summary>
        public bool SetPhotonParameters(ApplicationSettings settings)
        {
            Debug.Log($"SetPhotonParameters appId {settings.photonAppId} voice {settings.photonVoiceAppId}");
            if (!String.IsNullOrWhiteSpace(settings.photonEndpoint))
            {
                Debug.Log($"Endpoint {settings.photonEndpoint}");
                _matchMaker.EnterpriseNameServerAdress = settings.photonEndpoint;
            }

            Photon.Pun.PhotonNetwork.PhotonServerSettings.AppSettings.AppIdRealtime = settings.photonAppId;
            Photon.Pun.PhotonNetwork.PhotonServerSettings.AppSettings.AppIdVoice = settings.photonVoiceAppId;
            Photon.Pun.PhotonNetwork.PhotonServerSettings.AppSettings.AppVersion = settings.photonGameVersion;
            Photon.Pun.PhotonNetwork.GameVersion = settings.photonGameVersion;
            Photon.Pun.PhotonNetwork.PhotonServerSettings.AppSettings.Protocol = ExitGames.Client.Photon.ConnectionProtocol.WebSocketSecure;
            Photon.Pun.PhotonNetwork.PhotonServerSettings.AppSettings.Port = 443;
            bool hasAppId = !String.IsNullOrWhiteSpace(settings.photonAppId);
            OnSetPhotonParameters?.Invoke(hasAppId);
            _matchMaker.OfflineMode = !hasAppId;
            return hasAppId;
        }

        /// <summary>
        /// Fills the matchmaker's pending create options for the next room. Room options hold the
        /// selected space, location and storage container; lobby options hold creator, space name,
        /// creation time and version. Does nothing before Init.
        /// </summary>
        public void SetPelberiaCreateProperties(string sceneFileId, BackendFileInfo contentSpaceFile, bool includeSharedWorkSpace = false, bool isQuickARSession = false)
        {
            if (_matchMaker == null)
            {
                return;
            }

            string selectedSceneDisplayName = "";
            if (contentSpaceFile != null)
            {
                _matchMaker.AddOrChangeCreateRoomOption("Conference_Selected_ContentSpace_Key", contentSpaceFile.id);
                _matchMaker.AddOrChangeCreateRoomOption("Conference_Selected_ContentSpace_IncludeSharedWorkSpace_Key", PelberiaSessionProperties.IncludeSharedWorkSpaceOptions.Get(includeSharedWorkSpace));

                selectedSceneDisplayName = contentSpaceFile.GetDisplayTitle();
            }
            else
            {
                _matchMaker.AddOrChangeCreateRoomOption("Conference_Selected_ContentSpace_Key", null);
                _matchMaker.AddOrChangeCreateRoomOption("Conference_Selected_ContentSpace_IncludeSharedWorkSpace_Key", "false");
            }

            // Space_Physical is "1" for a quick AR session without a space or for a space tagged
            // as physical; otherwise it is null.
            if (contentSpaceFile == null)
            {
                var physicalSpace = isQuickARSession ? "1" : null;
                _matchMaker.AddOrChangeCreateLobbyOption("Space_Physical", physicalSpace);
            }
            else if (contentSpaceFile.tags.Contains("|milarex|physical_space"))
            {
                _matchMaker.AddOrChangeCreateLobbyOption("Space_Physical", "1");
            }
            else
            {
                _matchMaker.AddOrChangeCreateLobbyOption("Space_Physical", null);
            }

            // TrainingSpace is only written when a space file is given.
            if (contentSpaceFile != null)
            {
                var trainingSpace = _userState.InTrainingMode ? "1" : null;
                _matchMaker.AddOrChangeCreateLobbyOption("TrainingSpace", trainingSpace);
            }

            // Ticks give each created room a fresh id.
            _matchMaker.AddOrChangeCreateRoomOption(UniqueSessionIdKey, DateTime.Now.Ticks.ToString());
            _matchMaker.AddOrChangeCreateRoomOption("Conference_Selected_Location_Key", sceneFileId);

            var storageManager = MonoSingleton<ContentSpaceManager>.Instance.StorageManager;
            // Without a storage manager, the container is an empty string.
            var xrContainer = storageManager != null ? storageManager.GetBackendContainer() : "";

            _matchMaker.AddOrChangeCreateRoomOption(GetSessionMetaDataKey(MultiplayerManager.SessionDataKey.XrContainer), xrContainer);

            var nickname = GetUserNickname();
            _matchMaker.AddOrChangeCreateLobbyOption("CreatorName", nickname);
            _matchMaker.AddOrChangeCreateLobbyOption("ContentSpaceName", selectedSceneDisplayName);
            _matchMaker.AddOrChangeCreateLobbyOption("CreatedUTC", DateTime.UtcNow.ToString());
            _matchMaker.AddOrChangeCreateLobbyOption("PelberiaVersion", ApplicationInformationUtility.Instance.ClientInformation.Version);

        }

        /// <summary>
        /// Falls back to a generated name and persists it. Example: random 42 and process id 1234
        /// give "User 421234", since the process id is appended without a separator. Random.Range
        /// with ints excludes 100, so the number runs from 1 to 99.
        /// </summary>
        public string GetUserNickname()
        {
            string nickname = _matchMaker.UserDisplayName;
            if (string.IsNullOrWhiteSpace(nickname))
            {
                nickname = _defaultPlayerName + " " + Random.Range(1, 100) + GetProcessId();
                SetUserNickname(nickname);
            }

            return nickname;
        }

        /// <summary>
        /// Stored in PlayerPrefs as well as on the matchmaker.
        /// </summary>
        public void SetUserNickname(string newUsername)
        {
            PlayerPrefs.SetString("Prefs_Username_k10bg091j2b", newUsername);
            PlayerPrefs.Save();
            _matchMaker.UserDisplayName = newUsername;
        }

        /// <summary>
        /// If the process id cannot be read, a random number from 1 to 999 is cached instead.
        /// </summary>
        private string GetProcessId()
        {
            // Appending process id so that Photon considers this a new player on reconnecting
            if (string.IsNullOrWhiteSpace(_processId))
            {
                try
                {
                    _processId = Process.GetCurrentProcess().Id.ToString();
                }
                catch (Exception e)
                {
                    Debug.LogError("PhotonManager: Exception while trying to get process id - " + e.Message);
                    _processId = Random.Range(1, 1000).ToString();
                }
            }

            return _processId;
        }

        /// <summary>
        /// Adapter for the session-state callback: wraps the arguments in a RoomEntry and follows
        /// the JoinRoomHandler path.
        /// </summary>
        void PelberiaSessionState.ICallbackHandler.JoinLiveContentSpaceSession(string sessionName, int maxPlayers, int currentPlayers, bool refreshed, string password, Dictionary<string, string> lobbyProperties, Action launchFailedCallback)
        {
            var selectedRoom = new RoomEntry(sessionName, maxPlayers, currentPlayers, refreshed, password, lobbyProperties);
            JoinRoomHandler(selectedRoom, launchFailedCallback);
        }

        /// <summary>
        /// Meeting rooms use the meeting id as the session part: appending "_" makes
        /// ConstructSessionSpaceId keep it, so meeting "m1" with space "9" gives "m1_S_9". Meeting
        /// rooms have no password, 25 users and a PelberiaMeeting lobby marker.
        /// </summary>
        public void StartNewPelberiaMeeting(BackendFileInfo fileInfo, PelberiaMeeting meeting)
        {
            var sessionSpaceId = ConstructSessionSpaceId(meeting.spaceId, null, $"{meeting.id}_");
  
            SetNextSessionSpaceId(sessionSpaceId);
            SetPelberiaCreateProperties(null, fileInfo);
            var name = meeting.title;
            var password = "";
            var maxUsers = 25;
            var properties = new Dictionary<string, string>
            {
                { "PelberiaMeeting", "" }
            };
            CreateRoomHandler(name, password, maxUsers, properties);
        }

        public bool GetHostState()
        {
            return _multiplayerManager.IsHost();
        }

        public void LeaveCurrentSpace()
        {
            _matchMaker?.LeaveRoom();
        }

        /// <summary>
        /// Starts a fresh session for an existing space, using an "S" id with a new GUID. A
        /// non-null lobbyProperties dictionary is used directly, so the marker and the keys
        /// CreateRoomHandler writes end up in the caller's dictionary.
        /// </summary>
        void PelberiaSessionState.ICallbackHandler.StartExistingContentSpaceSession(BackendFileInfo spaceFile, string sessionName, string password, int maxUsers, bool isProcedureBuilder, Dictionary<string, string> lobbyProperties)
        {
            SetNextSessionSpaceId(ConstructSessionSpaceId(spaceFile.id, null, null));
            SetPelberiaCreateProperties(null, spaceFile);
            _sessionState.QuickLauncherSpaceState.Set((spaceFile.id, false), true);
            var properties = lobbyProperties ?? new Dictionary<string, string>();
            if (isProcedureBuilder)
            {
                properties["ProcedureBuilderSession"] = "";
            }
            CreateRoomHandler(sessionName, password, maxUsers, properties);
        }

        /// <summary>
        /// Same as the existing-space path, but for an index file: its id becomes an addressable
        /// ("A") id and also the location option, and the quick-AR flag goes into the create
        /// options.
        /// </summary>
        void PelberiaSessionState.ICallbackHandler.StartNewContentSpaceSession(BackendFileInfo indexFile, string sessionName, string password, int maxUsers, bool isQuickAR, bool isProcedureBuilder, Dictionary<string, string> lobbyProperties)
        {
            SetNextSessionSpaceId(ConstructSessionSpaceId(null, indexFile.id, null));
            SetPelberiaCreateProperties(indexFile.id, null, false, isQuickAR);
            _sessionState.QuickLauncherSpaceState.Set((indexFile.id, true), true);
            var properties = lobbyProperties ?? new Dictionary<string, string>();
            if (isProcedureBuilder)
            {
                properties["ProcedureBuilderSession"] = "";
            }
            CreateRoomHandler(sessionName, password, maxUsers, properties);
        }

        /// <summary>
        /// Reacts to login, flow, display-name and network changes; offline mode skips everything.
        /// Multiplayer is wanted once login reaches MainMenu and the flow is None, MainMenu,
        /// InSession or InSpace. It acts only the first time, or when "wanted" differs from
        /// "network not offline". Wanting it while offline starts the retry coroutine; not wanting
        /// it stops that coroutine and disconnects.
        /// </summary>
        private void OnLoginOrNameStateChanged()
        {
            if (PlatformState.IsQuitting)
            {
                return;
            }

            if (_userState.OfflineMode.Value)
            {
                return;
            }
            
            var showMultiplayer = _userState.UserLoginState.Value >= PelberiaUserState.LoginState.MainMenu && _userState.UserFlowState.Value switch
            {
                PelberiaUserState.FlowState.None => true,
                PelberiaUserState.FlowState.MainMenu => true,
                PelberiaUserState.FlowState.InSession => true,
                PelberiaUserState.FlowState.InSpace => true,
                _ => false
            };

            _showMultiplayer = _userState.ConnectionState.Value != PelberiaUserState.NetworkState.Offline;
            Debug.Log($"_showMultiplayer {_showMultiplayer} showMultiplayer {showMultiplayer} _showMutiplayerInitialized {_showMultiplayerInitialized}\nloginstate {_userState.UserLoginState.Value} flow {_userState.UserFlowState.Value}");
            if (showMultiplayer == _showMultiplayer && _showMultiplayerInitialized)
            {
                return;
            }

            _showMultiplayerInitialized = true;
            _showMultiplayer = showMultiplayer;
            if (showMultiplayer)
            {
                if (_userState.ConnectionState.Value == PelberiaUserState.NetworkState.Offline)
                {
                    Debug.Log("Want to try to connect");

                    // Only one connect coroutine runs at a time.
                    if (_connectingRoutine == null)
                    {
                        _connectingRoutine = StartCoroutine(TryToConnect());
                    }
                }
            }
            else
            {
                Debug.Log("Want to disconnect");

                if (_connectingRoutine != null)
                {
                    StopCoroutine(_connectingRoutine);
                    _connectingRoutine = null;
                }

                if (_userState.ConnectionState.Value != PelberiaUserState.NetworkState.Offline)
                {
                    Debug.Log("Trying to disconnect");
                    MatchMakerReference.Implementation.Disconnect();
                }
            }
        }

        /// <summary>
        /// Retries every 3 seconds until the network state reaches Connected, calling Connect only
        /// while the state is Offline, so an attempt already in progress is not restarted. Clears
        /// _connectingRoutine on exit so a later change can start a new one.
        /// </summary>
        private IEnumerator TryToConnect()
        {
            Debug.Log("Coroutine: Trying to connect");
            while (_userState.ConnectionState.Value < PelberiaUserState.NetworkState.Connected)
            {
                if (_userState.ConnectionState.Value == PelberiaUserState.NetworkState.Offline)
                {
                    Debug.Log("Trying to connect");
                    MatchMakerReference.Implementation.Connect();
                }
                yield return new WaitForSeconds(3f);
            }

            _connectingRoutine = null;
        }
    }
}
