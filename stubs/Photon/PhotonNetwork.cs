// Stand-in for Photon.Pun.PhotonNetwork, ServerSettings and DefaultPool: the local client of an
// in-process cloud. An operation changes the cloud and the client's state at once; its callbacks are
// queued, as a server's answers, for the next frame, when a hidden dispatcher ("PhotonMono", made on
// first use and after UnityHost.Reset destroyed it with what was pending) runs them. In LateUpdate the
// dispatcher has the local client's views write their streams, SerializationRate times a second.
// Networked prefabs come from the DefaultPool's ResourceCache (in Unity, a Resources folder).
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Realtime;
using UnityEngine;
using S = Photon.Realtime.ClientState;

namespace Photon.Pun {
    public class ServerSettings {
        public AppSettings AppSettings = new AppSettings();
    }

    public class DefaultPool {
        /// <summary>The prefabs by name; the example and the tests fill it. Keep a prefab inactive, as a
        /// prefab asset is out of the scene: it then gets no messages, and its clones are active.</summary>
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();
    }

    public static class PhotonNetwork {
        public const int MAX_VIEW_IDS = 1000;
        internal static readonly Dictionary<string, Room> _rooms = new Dictionary<string, Room>();
        static readonly List<(int frame, Action action)> _queue = new List<(int, Action)>();
        static Dispatcher _dispatcher;
        static bool _offline;
        static double _nextSerialization;

        public static ServerSettings PhotonServerSettings { get; } = new ServerSettings();
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Player LocalPlayer { get; private set; } = new Player { IsLocal = true };
        public static string GameVersion { get; set; }
        public static int SerializationRate { get; set; } = 10;
        public static DefaultPool PrefabPool { get; } = new DefaultPool();
        public static S NetworkClientState { get; private set; }
        public static bool IsConnected => NetworkClientState != S.Disconnected;
        public static bool InRoom => NetworkClientState == S.Joined;
        public static Room CurrentRoom => LocalPlayer._room;
        public static Player[] PlayerList => CurrentRoom?._players.ToArray() ?? new Player[0];
        public static Player MasterClient => PlayerList.FirstOrDefault();
        public static bool IsMasterClient => InRoom ? LocalPlayer.IsMasterClient : _offline;

        public static string NickName {
            get => LocalPlayer.NickName;
            set => LocalPlayer.NickName = value;
        }

        /// <summary>Set while disconnected: connected at once, no server needed (OnConnectedToMaster).</summary>
        public static bool OfflineMode {
            get => _offline;
            set {
                if (value && !IsConnected) {
                    Connected();
                }
                _offline = value;
            }
        }

        /// <summary>OnConnectedToMaster, or OnDisconnected(ExceptionOnConnect) when PhotonHost made the
        /// cloud unreachable.</summary>
        public static bool ConnectUsingSettings() {
            if (IsConnected) {
                Debug.LogError("ConnectUsingSettings() failed: connected already");
                return false;
            }
            NetworkingClient.LoadBalancingPeer.TransportProtocol = PhotonServerSettings.AppSettings.Protocol;
            if (PhotonHost.Reachable) {
                Connected();
            }
            else {
                Raise<IConnectionCallbacks>(c => c.OnDisconnected(DisconnectCause.ExceptionOnConnect));
            }
            return true;
        }

        /// <summary>OnLeftRoom when in a room, then OnDisconnected.</summary>
        public static void Disconnect() {
            if (IsConnected) {
                Leave();
                _offline = false;
                NetworkClientState = S.Disconnected;
                Raise<IConnectionCallbacks>(c => c.OnDisconnected(DisconnectCause.DisconnectByClientLogic));
            }
        }

        /// <summary>Joins the cloud's room of that name, else creates it: OnCreatedRoom, OnJoinedRoom.</summary>
        public static bool JoinOrCreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby) {
            if (NetworkClientState != S.ConnectedToMasterServer || _rooms.ContainsKey(roomName)) {
                return JoinRoom(roomName);
            }
            var room = _rooms[roomName] = new Room { Name = roomName, MaxPlayers = roomOptions.MaxPlayers, IsVisible = roomOptions.IsVisible };
            room.CustomProperties.Merge(roomOptions.CustomRoomProperties);
            Raise<IMatchmakingCallbacks>(c => c.OnCreatedRoom());
            return Enter(room);
        }

        /// <summary>OnJoinedRoom; OnJoinRoomFailed 32758 when the cloud has no such room, 32765 when full.</summary>
        public static bool JoinRoom(string roomName) {
            if (NetworkClientState != S.ConnectedToMasterServer) {
                Debug.LogError("Matchmaking failed: the client is " + NetworkClientState);
                return false;
            }
            var room = _rooms.GetValueOrDefault(roomName);
            if (room != null && (room.MaxPlayers == 0 || room.PlayerCount < room.MaxPlayers)) {
                return Enter(room);
            }
            var (code, message) = room == null ? ((short)32758, "Game does not exist") : ((short)32765, "Game full");
            Raise<IMatchmakingCallbacks>(c => c.OnJoinRoomFailed(code, message));
            return true;
        }

        /// <summary>OnLeftRoom, then OnConnectedToMaster: the client is back on the master server.</summary>
        public static bool LeaveRoom() {
            if (!InRoom) {
                Debug.LogError("LeaveRoom() failed: not in a room");
                return false;
            }
            Leave();
            Connected();
            return true;
        }

        /// <summary>The prefab's clone, owned by the local client: its views hold the local actor number
        /// before their Awake. In a room or offline only; null with an error otherwise.</summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation) {
            if (!InRoom && !_offline) {
                Debug.LogError($"Failed to Instantiate prefab: {prefabName}. Client should be in a room. Current connectionStateDetailed: {NetworkClientState}");
                return null;
            }
            var prefab = PrefabPool.ResourceCache.GetValueOrDefault(prefabName);
            if (prefab == null) {
                Debug.LogError($"DefaultPool failed to load \"{prefabName}\". Make sure it's in a \"Resources\" folder.");
                return null;
            }
            bool active = prefab.activeSelf;
            prefab.SetActive(false);
            var go = UnityEngine.Object.Instantiate(prefab);
            prefab.SetActive(active);
            go.transform.position = position;
            go.transform.rotation = rotation;
            foreach (var view in go.GetComponentsInChildren<PhotonView>(true)) {
                view.OwnerActorNr = LocalPlayer.ActorNumber;
            }
            go.SetActive(true);
            if (PlayerList.Length > 1) {
                Debug.Log($"[Photon] Instantiate {prefabName} to Others");
            }
            return go;
        }

        /// <summary>For the view's owner, or the master client; PUN's error otherwise. The room drops the
        /// view's buffered RPCs; the object goes at the end of the frame.</summary>
        public static void Destroy(GameObject targetGo) {
            var view = targetGo ? targetGo.GetComponent<PhotonView>() : null;
            if (view == null) {
                Debug.LogError("Failed to 'network-remove' GameObject because has no PhotonView components: " + targetGo?.name);
                return;
            }
            if (InRoom && !view.IsMine && !IsMasterClient) {
                Debug.LogError($"Failed to 'network-remove' GameObject. Client is neither owner nor MasterClient taking over for owner who left: View {view.ViewID} on {targetGo.name}");
                return;
            }
            if (InRoom) {
                CurrentRoom._buffered.RemoveAll(b => b.view == view);
                if (PlayerList.Length > 1) {
                    Debug.Log($"[Photon] Destroy of view {view.ViewID} to Others");
                }
            }
            UnityEngine.Object.Destroy(targetGo);
        }

        public static void AddCallbackTarget(object target) => NetworkingClient.AddCallbackTarget(target);

        public static void RemoveCallbackTarget(object target) => NetworkingClient.RemoveCallbackTarget(target);

        static void Connected() {
            NetworkClientState = S.ConnectedToMasterServer;
            Raise<IConnectionCallbacks>(c => c.OnConnectedToMaster());
        }

        static bool Enter(Room room) {
            room.Add(LocalPlayer);
            NetworkClientState = S.Joined;
            Raise<IMatchmakingCallbacks>(c => c.OnJoinedRoom());
            return true;
        }

        static void Leave() {
            if (InRoom) {
                CurrentRoom.Remove(LocalPlayer);
                Raise<IMatchmakingCallbacks>(c => c.OnLeftRoom());
            }
        }

        internal static void Reset() {
            _rooms.Clear();
            _queue.Clear();
            _offline = false;
            NetworkClientState = S.Disconnected;
            SerializationRate = 10;
            PrefabPool.ResourceCache.Clear();
            Player._lastUser = 0;
            LocalPlayer = new Player { IsLocal = true };
        }

        internal static void Raise<T>(Action<T> call) => Queue(() => {
            foreach (var target in NetworkingClient._targets.OfType<T>().ToList()) {
                try {
                    call(target);
                }
                catch (Exception e) {
                    Debug.LogException(e);
                }
            }
        });

        internal static void Queue(Action action) {
            Dispatch();
            _queue.Add((Time.frameCount, action));
        }

        internal static void Dispatch() {
            if (_dispatcher == null) {
                _dispatcher = new GameObject("PhotonMono").AddComponent<Dispatcher>();
            }
        }

        sealed class Dispatcher : MonoBehaviour {
            void Update() {
                while (_queue.Count > 0 && _queue[0].frame < Time.frameCount) {
                    var action = _queue[0].action;
                    _queue.RemoveAt(0);
                    action();
                }
            }

            void LateUpdate() {
                if (!InRoom || Time.timeAsDouble < _nextSerialization - 1e-5) {
                    return;
                }
                _nextSerialization = Time.timeAsDouble + 1.0 / SerializationRate;
                foreach (var view in FindObjectsOfType<PhotonView>()) {
                    if (view.IsMine) {
                        view.Serialize(true, null);
                    }
                }
            }

            void OnDestroy() {
                _queue.Clear();
                _nextSerialization = 0;
            }
        }
    }
}
