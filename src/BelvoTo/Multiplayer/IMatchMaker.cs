using System;
using System.Collections.Generic;

namespace BelvoTo.Multiplayer
{
    /// <summary>
    /// Connects to the multiplayer service and creates, joins and leaves rooms. Room properties are
    /// strings; the options set before a create become the new room's properties, the lobby options
    /// are also listed in the lobby, and a null value removes a key.
    /// </summary>
    public interface IMatchMaker
    {
        event Action EventConnectSucceeded;
        event Action<string> EventConnectFailed;
        event Action EventDisconnecting;
        event Action EventJoinRoomSucceeded;
        event Action<short, string> EventJoinRoomFailed;
        event Action EventCreateRoomSucceeded;
        event Action EventLeftRoom;

        /// <summary>
        /// Raised with the user id and display name of another player who has left the room.
        /// </summary>
        event Action<string, string> EventRemotePlayerLeftRoom;
        event Action<ConnectionState, ConnectionState> ConnectionStateChanged;

        string EnterpriseNameServerAdress { set; }
        bool OfflineMode { set; }
        string UserDisplayName { get; set; }
        ClientState State { get; }

        void Connect();
        void Disconnect();

        /// <summary>
        /// Joins the room of that name, creating it when there is none.
        /// </summary>
        void CreateRoom(string roomName, string password, int maxUsers, Dictionary<string, string> properties,
            string[] expectedUsers, bool isVisible, bool offline);

        void JoinRoom(string roomName, bool rejoin);
        void LeaveRoom();

        void AddOrChangeCreateRoomOption(string key, string value);
        void AddOrChangeCreateLobbyOption(string key, string value);

        Dictionary<string, string> GetRoomProperties();
        bool TryGetRoomProperty<T>(string key, out T value);
        void SetRoomProperties(Dictionary<string, string> properties);
        int GetMaxUsers();
    }
}
