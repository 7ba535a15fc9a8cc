/*
 * Puts Photon PUN behind IMatchMaker. Calls go to PhotonNetwork, and Photon's callbacks come back
 * as this class's events and as a ConnectionState it tracks itself. Connect sets Connecting,
 * reaching the master sets Connected, room calls set Joining, joining sets Joined, and a failed
 * join sets Connected again. Start must run before any room is joined, because it collects the
 * components every created player is handed to. Networked players are kept by actor number and
 * destroyed when their player leaves or this client leaves the room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelvoTo.Multiplayer.PlayerHandling;
using ExitGames.Client.Photon;
using Pelberia.Common.Multiplayer.Avatars;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace BelvoTo.Multiplayer.PhotonImplementation
{
    /// <summary>
    /// The match maker on Photon. A new room's properties are the create options, the lobby options,
    /// the given properties and the password; the lobby lists the lobby options and its own keys.
    /// In a room each player, this client included, has a networked player from the scene's player
    /// prefab, wearing an avatar from its avatar prefab, on a view numbered from the player's actor
    /// number; the match maker components on this object are told of each.
    /// </summary>
    public class PhotonMatchMaker : MonoBehaviourPunCallbacks, IMatchMaker
    {
        private const string PasswordKey = "ROOMPWKEY_OREGJREJG";

        private readonly Dictionary<string, string> _roomOptions = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _lobbyOptions = new Dictionary<string, string>();
        private ConnectionState _connectionState;
        /// <summary>
        /// True from a successful Connect until the master is reached or Disconnect is called. This
        /// lets OnDisconnected tell a failed connection from any other drop.
        /// </summary>
        private bool _connecting;
        private readonly Dictionary<int, NetworkedPlayer> _networkedPlayers = new Dictionary<int, NetworkedPlayer>();
        private IMatchMakerComponent[] _components;

        [SerializeField] private NetworkedPlayer _playerPrefab;
        [SerializeField] private PelberiaAvatar _avatarPrefab;

        /// <summary>
        /// When set, Connect copies the settings' AppVersion into GameVersion before connecting.
        /// </summary>
        public bool useCustomGameVersionOnConnect;

        public event Action EventConnectSucceeded;
        public event Action<string> EventConnectFailed;
        public event Action EventDisconnecting;
        public event Action EventJoinRoomSucceeded;
        public event Action<short, string> EventJoinRoomFailed;
        public event Action EventCreateRoomSucceeded;
        public event Action EventLeftRoom;
        public event Action<string, string> EventRemotePlayerLeftRoom;
        public event Action<ConnectionState, ConnectionState> ConnectionStateChanged;
        public event Action<ConnectionProtocol> OnPhotonConnectedWithProtocol;

        /// <summary>
        /// Write-only. It changes the server in the Photon settings that Connect reads.
        /// </summary>
        public string EnterpriseNameServerAdress { set => PhotonNetwork.PhotonServerSettings.AppSettings.Server = value; }
        public bool OfflineMode { set => PhotonNetwork.OfflineMode = value; }

        public string UserDisplayName
        {
            get => PhotonNetwork.NickName;
            set => PhotonNetwork.NickName = value;
        }

        /// <summary>
        /// Only two Photon states are told apart. Every other one, joining and leaving included,
        /// reads as Disconnected.
        /// </summary>
        public ClientState State => PhotonNetwork.NetworkClientState switch
        {
            Photon.Realtime.ClientState.ConnectedToMasterServer => ClientState.ConnectedToMaster,
            Photon.Realtime.ClientState.Joined => ClientState.Joined,
            _ => ClientState.Disconnected
        };

        private void Start()
        {
            _components = GetComponents<IMatchMakerComponent>();
            for (int i = 0; i < _components.Length; i++)
            {
                // Numbers start at 1 because index 0 of each player's view id array belongs to the
                // networked player. Component i's number is therefore its own index into that
                // array.
                _components[i].Initialize(i + 1);
            }
        }

        public void Connect()
        {
            if (useCustomGameVersionOnConnect)
            {
                PhotonNetwork.GameVersion = PhotonNetwork.PhotonServerSettings.AppSettings.AppVersion;
            }
            // ConnectUsingSettings returns false when it did not start. In that case nothing
            // changes here: there is no Connecting state and no later failure event.
            if (PhotonNetwork.ConnectUsingSettings())
            {
                _connecting = true;
                SetConnectionState(ConnectionState.Connecting);
            }
        }

        public void Disconnect()
        {
            // Cleared before disconnecting, so the OnDisconnected that follows reports no connect
            // failure.
            _connecting = false;
            EventDisconnecting?.Invoke();
            PhotonNetwork.Disconnect();
        }

        public void CreateRoom(string roomName, string password, int maxUsers, Dictionary<string, string> properties,
            string[] expectedUsers, bool isVisible, bool offline)
        {
            // Later pairs win in ToHashtable. Given properties override lobby options, which
            // override room options, and the password is applied last. For example, room option
            // "mode"="a" with property "mode"="b" gives "b". Pairs with a null value are dropped,
            // a null password included. Null properties count as none.
            var roomProperties = ToHashtable(_roomOptions.Concat(_lobbyOptions).Concat(properties ?? new Dictionary<string, string>())
                .Append(new KeyValuePair<string, string>(PasswordKey, password)).Where(pair => pair.Value != null));
            PhotonNetwork.OfflineMode = offline;
            // The lobby sees the lobby option keys plus three fixed keys. Other room properties
            // stay out of the room list.
            var options = new RoomOptions
            {
                MaxPlayers = maxUsers,
                IsVisible = isVisible,
                CustomRoomProperties = roomProperties,
                CustomRoomPropertiesForLobby = new List<string>(_lobbyOptions.Keys) { "DisplayName", "NextSession", PasswordKey }.ToArray()
            };
            // The join call returns whether the request went out, and only then does the state
            // become Joining. The outcome arrives later through the join or create callbacks.
            JoinedOrJoining(PhotonNetwork.JoinOrCreateRoom(roomName, options, TypedLobby.Default));
        }

        /// <summary>
        /// Follows the same Joining rule as CreateRoom, but never creates the room.
        /// </summary>
        public void JoinRoom(string roomName, bool rejoin) => JoinedOrJoining(PhotonNetwork.JoinRoom(roomName));

        public void LeaveRoom() => PhotonNetwork.LeaveRoom();

        public void SetVisibility(bool visible)
        {
            // Does nothing outside a room.
            if (PhotonNetwork.CurrentRoom != null)
            {
                PhotonNetwork.CurrentRoom.IsVisible = visible;
            }
        }

        public void AddOrChangeCreateRoomOption(string key, string value) => SetOption(_roomOptions, key, value);

        public void AddOrChangeCreateLobbyOption(string key, string value) => SetOption(_lobbyOptions, key, value);

        public Dictionary<string, string> GetRoomProperties() =>
            (PhotonNetwork.CurrentRoom?.CustomProperties ?? new Hashtable()).Where(pair => pair.Key is string && pair.Value is string)
                .ToDictionary(pair => (string)pair.Key, pair => (string)pair.Value);

        public bool TryGetRoomProperty<T>(string key, out T value)
        {
            // Outside a room, or when the stored value is not a T, found is false and value is
            // default(T).
            bool found = PhotonNetwork.CurrentRoom?.CustomProperties[key] is T;
            value = found ? (T)PhotonNetwork.CurrentRoom.CustomProperties[key] : default;
            return found;
        }

        /// <summary>
        /// Does nothing outside a room.
        /// </summary>
        public void SetRoomProperties(Dictionary<string, string> properties) =>
            PhotonNetwork.CurrentRoom?.SetCustomProperties(ToHashtable(properties));

        /// <summary>
        /// Returns 0 outside a room.
        /// </summary>
        public int GetMaxUsers() => PhotonNetwork.CurrentRoom?.MaxPlayers ?? 0;

        public override void OnConnectedToMaster()
        {
            // Cleared so that a later disconnect is not taken for a failed connect.
            _connecting = false;
            SetConnectionState(ConnectionState.Connected);
            OnPhotonConnectedWithProtocol?.Invoke(PhotonNetwork.NetworkingClient.LoadBalancingPeer.TransportProtocol);
            EventConnectSucceeded?.Invoke();
        }

        public override void OnDisconnected(DisconnectCause cause)
        {
            // Only a drop while still connecting counts as a connect failure. The state becomes
            // Disconnected either way.
            if (_connecting)
            {
                _connecting = false;
                EventConnectFailed?.Invoke(cause.ToString());
            }
            SetConnectionState(ConnectionState.Disconnected);
        }

        public override void OnCreatedRoom() => EventCreateRoomSucceeded?.Invoke();

        public override void OnJoinedRoom()
        {
            SetConnectionState(ConnectionState.Joined);
            // The player list includes the local player, so this client's own networked player is
            // made here. Later arrivals come through OnPlayerEnteredRoom.
            foreach (var player in PhotonNetwork.PlayerList)
            {
                CreateNetworkedPlayer(player);
            }
            EventJoinRoomSucceeded?.Invoke();
        }

        /// <summary>
        /// A failed create takes the failed-join path: the state goes back to Connected and
        /// EventJoinRoomFailed is raised.
        /// </summary>
        public override void OnCreateRoomFailed(short returnCode, string message) => OnJoinRoomFailed(returnCode, message);

        public override void OnJoinRoomFailed(short returnCode, string message)
        {
            SetConnectionState(ConnectionState.Connected);
            EventJoinRoomFailed?.Invoke(returnCode, message);
        }

        public override void OnLeftRoom()
        {
            // Every networked player, the local one too, is destroyed, and the map is emptied so
            // the next room starts fresh.
            foreach (var netPlayer in _networkedPlayers.Values)
            {
                Destroy(netPlayer.gameObject);
            }
            _networkedPlayers.Clear();
            EventLeftRoom?.Invoke();
        }

        public override void OnPlayerEnteredRoom(Player newPlayer) => CreateNetworkedPlayer(newPlayer);

        public override void OnPlayerLeftRoom(Player otherPlayer)
        {
            // A player with no entry, as when no prefab was set, is only reported. The leave event
            // is raised in both cases.
            if (_networkedPlayers.Remove(otherPlayer.ActorNumber, out var netPlayer))
            {
                Destroy(netPlayer.gameObject);
            }
            EventRemotePlayerLeftRoom?.Invoke(otherPlayer.UserId, otherPlayer.NickName);
        }

        /// <summary>
        /// A scene without a player prefab shows no players. The player's views are numbered in its
        /// own block, the first for the networked player, one more for each match maker component.
        /// </summary>
        private void CreateNetworkedPlayer(Player player)
        {
            if (_playerPrefab == null)
            {
                return;
            }
            // Ids start at the actor's own multiple of MAX_VIEW_IDS. For example, actor 3 with two
            // components gets 3*MAX_VIEW_IDS plus 1, 2 and 3.
            var viewIds = Enumerable.Range(1, _components.Length + 1).Select(i => player.ActorNumber * PhotonNetwork.MAX_VIEW_IDS + i).ToArray();
            // Stored under the actor number, replacing any entry with the same number.
            var netPlayer = _networkedPlayers[player.ActorNumber] = Instantiate(_playerPrefab);
            // The id is assigned directly from the actor number, not allocated, so every client
            // sets the same id for the same player.
            netPlayer.photonView.ViewID = viewIds[0];
            netPlayer.Avatar.PhotonPlayer = player;
            netPlayer.Avatar.SetPlayerName(player.NickName);
            var avatar = Instantiate(_avatarPrefab);
            avatar.Initialize(PelberiaAvatarManager.Instance);
            // The avatar is its own instance, marked local only for this client's player, and
            // handed to the networked player's controller.
            avatar.SetIsLocal(player.IsLocal);
            netPlayer.GetComponent<PelberiaAvatarController>().SetAvatar(avatar);
            // Components are told last, once the networked player and its avatar are in place.
            // Each receives the whole id array.
            foreach (var component in _components)
            {
                component.OnNewPlayerJoined(viewIds, player, netPlayer);
            }
        }

        private void JoinedOrJoining(bool started)
        {
            if (started)
            {
                SetConnectionState(ConnectionState.Joining);
            }
        }

        private static Hashtable ToHashtable(IEnumerable<KeyValuePair<string, string>> pairs)
        {
            var table = new Hashtable();
            foreach (var pair in pairs)
            {
                // A repeated key keeps the last value.
                table[pair.Key] = pair.Value;
            }
            return table;
        }

        private static void SetOption(Dictionary<string, string> options, string key, string value)
        {
            // A null value removes the option, so it is left out of rooms created afterwards.
            if (value == null)
            {
                options.Remove(key);
            }
            else
            {
                options[key] = value;
            }
        }

        private void SetConnectionState(ConnectionState state)
        {
            var old = _connectionState;
            _connectionState = state;
            // Fires only on a real change, passing the new state first and then the old one.
            if (state != old)
            {
                ConnectionStateChanged?.Invoke(state, old);
            }
        }
    }
}
