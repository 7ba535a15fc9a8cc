// Stand-in for Photon.Realtime, Photon's matchmaking client: players, rooms (in PhotonNetwork's
// in-process cloud), options, states, the callback interfaces and the client holding their targets.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime {
    public enum ClientState { Disconnected, ConnectedToMasterServer, Joined }

    public enum DisconnectCause { None, DisconnectByClientLogic, ExceptionOnConnect }

    public interface IConnectionCallbacks {
        void OnConnectedToMaster();
        void OnDisconnected(DisconnectCause cause);
    }

    public interface IMatchmakingCallbacks {
        void OnCreatedRoom();
        void OnJoinedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinRoomFailed(short returnCode, string message);
        void OnLeftRoom();
    }

    public interface IInRoomCallbacks {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public class AppSettings {
        public string AppIdRealtime, AppIdVoice, AppVersion, Server;
        public ConnectionProtocol Protocol;
        public int Port;
    }

    public class TypedLobby {
        public static readonly TypedLobby Default = new TypedLobby();
    }

    public class RoomOptions {
        public int MaxPlayers;
        public bool IsVisible = true;
        public Hashtable CustomRoomProperties;
        public string[] CustomRoomPropertiesForLobby;
    }

    public class Player {
        internal static int _lastUser;
        internal Room _room;

        internal Player() { }

        public int ActorNumber { get; internal set; } = -1;
        public string NickName { get; set; }
        /// <summary>
        /// Photon sets the user ID at authentication, or its server assigns a GUID when none is
        /// given; here each Player takes the next "user" number from a static counter.
        /// </summary>
        public string UserId { get; } = "user" + ++_lastUser;
        public bool IsLocal { get; internal init; }
        public bool IsMasterClient => _room?._players[0] == this;
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>The player of that actor number in this player's room; null when none.</summary>
        public Player Get(int actorNumber) => _room?._players.Find(p => p.ActorNumber == actorNumber);

        /// <summary>
        /// Merges, raises OnPlayerPropertiesUpdate at once and always returns true; Photon online
        /// sends the change to the server, and applies it and calls back only when the server's
        /// event returns.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet) {
            CustomProperties.Merge(propertiesToSet);
            if (_room != null && _room == PhotonNetwork.CurrentRoom) {
                PhotonNetwork.Raise<IInRoomCallbacks>(c => c.OnPlayerPropertiesUpdate(this, propertiesToSet));
            }
            return true;
        }
    }

    /// <summary>MaxPlayers 0: no limit. The first player left (the lowest actor number) is master.</summary>
    public class Room {
        internal readonly List<Player> _players = new List<Player>();
        /// <summary>The buffered RPCs sent here, in order, for players who join later.</summary>
        internal readonly List<(PhotonView view, string method)> _buffered = new List<(PhotonView, string)>();
        int _lastActor;

        public string Name { get; internal set; }
        public int MaxPlayers { get; set; }
        public int PlayerCount => _players.Count;
        public bool IsVisible { get; set; } = true;
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>
        /// As for players: applied and announced at once, where Photon waits for the server's
        /// event.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet) {
            CustomProperties.Merge(propertiesToSet);
            if (this == PhotonNetwork.CurrentRoom) {
                PhotonNetwork.Raise<IInRoomCallbacks>(c => c.OnRoomPropertiesUpdate(propertiesToSet));
            }
            return true;
        }

        internal void Add(Player player) {
            player.ActorNumber = ++_lastActor;
            player._room = this;
            _players.Add(player);
        }

        /// <summary>The cloud drops a room left empty.</summary>
        internal void Remove(Player player) {
            bool wasMaster = player.IsMasterClient;
            _players.Remove(player);
            player._room = null;
            if (PlayerCount == 0 && PhotonNetwork._rooms.GetValueOrDefault(Name) == this) {
                PhotonNetwork._rooms.Remove(Name);
            }
            if (this == PhotonNetwork.CurrentRoom) {
                var master = _players[0];
                PhotonNetwork.Raise<IInRoomCallbacks>(c => c.OnPlayerLeftRoom(player));
                if (wasMaster) {
                    PhotonNetwork.Raise<IInRoomCallbacks>(c => c.OnMasterClientSwitched(master));
                }
            }
        }
    }

    public class LoadBalancingPeer {
        public ConnectionProtocol TransportProtocol { get; internal set; }
    }

    public class LoadBalancingClient {
        internal readonly List<object> _targets = new List<object>();

        public LoadBalancingPeer LoadBalancingPeer { get; } = new LoadBalancingPeer();

        public void AddCallbackTarget(object target) {
            if (!_targets.Contains(target)) {
                _targets.Add(target);
            }
        }

        public void RemoveCallbackTarget(object target) => _targets.Remove(target);
    }
}
