// Stand-in for Photon.Pun.PhotonNetwork and ServerSettings: the local client of an in-process cloud.
// An operation changes the cloud and the client's state at once; its callbacks are queued, as a
// server's answers, for the next frame, when a hidden dispatcher ("PhotonMono", made on first use and
// after UnityHost.Reset destroyed it with what was pending) runs them.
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

    public static class PhotonNetwork {
        internal static readonly Dictionary<string, Room> _rooms = new Dictionary<string, Room>();
        static readonly List<(int frame, Action action)> _queue = new List<(int, Action)>();
        static Dispatcher _dispatcher;
        static bool _offline;

        public static ServerSettings PhotonServerSettings { get; } = new ServerSettings();
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Player LocalPlayer { get; private set; } = new Player { IsLocal = true };
        public static string GameVersion { get; set; }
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
            if (_dispatcher == null) {
                _dispatcher = new GameObject("PhotonMono").AddComponent<Dispatcher>();
            }
            _queue.Add((Time.frameCount, action));
        }

        sealed class Dispatcher : MonoBehaviour {
            void Update() {
                while (_queue.Count > 0 && _queue[0].frame < Time.frameCount) {
                    var action = _queue[0].action;
                    _queue.RemoveAt(0);
                    action();
                }
            }

            void OnDestroy() => _queue.Clear();
        }
    }
}
