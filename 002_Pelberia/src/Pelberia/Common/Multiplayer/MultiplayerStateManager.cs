using System;
using Photon.Pun;
using UnityEngine;

namespace Pelberia.Common.Multiplayer
{
    /// <summary>
    /// The session's messages: each goes to every player, the sender included, and raises its event
    /// where it arrives.
    /// </summary>
    [RequireComponent(typeof(PhotonView))]
    public class MultiplayerStateManager : MonoBehaviour
    {
        private static MultiplayerManager _multiplayerManager;

        public event Action<string> PrepareToJumpToRoomEvent;
        public event Action<string> SharedSessionStateChangedEvent;
        public event Action SharedSessionStateRequestedEvent;

        /// <summary>
        /// The scene's one unless set; null while there is none.
        /// </summary>
        public static MultiplayerManager MultiplayerManager
        {
            get => _multiplayerManager != null ? _multiplayerManager : _multiplayerManager = FindObjectOfType<MultiplayerManager>();
            set => _multiplayerManager = value;
        }

        public void SendPrepareToJumpToRoom(string sessionSpaceId) =>
            GetComponent<PhotonView>().RPC(nameof(RpcPrepareToJumpToRoom), RpcTarget.All, sessionSpaceId);

        public void SendSharedSessionStateChangedMessage(string json) =>
            GetComponent<PhotonView>().RPC(nameof(RpcSharedSessionStateChanged), RpcTarget.All, json);

        public void SendSharedSessionStateRequestedMessage() =>
            GetComponent<PhotonView>().RPC(nameof(RpcSharedSessionStateRequested), RpcTarget.All);

        [PunRPC]
        private void RpcPrepareToJumpToRoom(string sessionSpaceId) => PrepareToJumpToRoomEvent?.Invoke(sessionSpaceId);

        [PunRPC]
        private void RpcSharedSessionStateChanged(string json) => SharedSessionStateChangedEvent?.Invoke(json);

        [PunRPC]
        private void RpcSharedSessionStateRequested() => SharedSessionStateRequestedEvent?.Invoke();
    }
}
