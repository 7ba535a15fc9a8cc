/*
 * Relays Photon room callbacks as plain events and publishes the local user's data as player
 * properties under numeric keys. Players in the events are identified by actor number as a string,
 * plus their nickname. The host is whichever client Photon marks as master.
 */
using System;
using BelvoTo.ContentSystem.PermissionSystem;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace Pelberia.Common.Multiplayer
{
    /// <summary>
    /// The session's players. On joining, the local user's permission becomes a player property, so
    /// the others see the local role. Players are told by actor number and nickname.
    /// </summary>
    public class MultiplayerManager : MonoBehaviourPunCallbacks
    {
        public enum UserDataKey
        {
            UserPermission,
            Platform,
            PlatformMode,
            AnchorAlignmentState,
            AnchorAlignmentSystem,
            AvatarEquipment
        }

        public enum SessionDataKey
        {
            XrContainer = 5
        }

        public event Action PlayerPropsChanged;
        public event Action<string, string> UserLeftSession;
        public event Action<string, string> UserJoinedSession;
        public event Action JoinedSession;
        public event Action LeftSession;
        public event Action Connected;

        /// <summary>
        /// The key is the enum's number as a decimal string, so UserPermission gives "0" and
        /// AvatarEquipment "5". Reordering the enum changes the keys.
        /// </summary>
        public static string GetUserMetaDataKey(UserDataKey key) => ((int)key).ToString("D");

        public bool IsHost() => PhotonNetwork.IsMasterClient;

        public bool InSession() => PhotonNetwork.InRoom;

        public override void OnJoinedRoom()
        {
            // Published on every join, so each room receives the local permission as an int under
            // the UserPermission key.
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable
            {
                { GetUserMetaDataKey(UserDataKey.UserPermission), (int)PermissionManager.Permission }
            });
            JoinedSession?.Invoke();
        }

        public override void OnLeftRoom() => LeftSession?.Invoke();

        public override void OnConnectedToMaster() => Connected?.Invoke();

        public override void OnPlayerEnteredRoom(Player newPlayer) => UserJoinedSession?.Invoke(newPlayer.ActorNumber.ToString(), newPlayer.NickName);

        /// <summary>
        /// The event carries neither the player nor the changed keys, so listeners must read the
        /// properties again.
        /// </summary>
        public override void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) => PlayerPropsChanged?.Invoke();

        public override void OnPlayerLeftRoom(Player otherPlayer) => UserLeftSession?.Invoke(otherPlayer.ActorNumber.ToString(), otherPlayer.NickName);
    }
}
