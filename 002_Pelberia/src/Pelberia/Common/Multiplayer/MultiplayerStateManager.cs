using System;
using BelvoTo.ContentSystem;
using BelvoTo.Utilities;
using Photon.Pun;
using UnityEngine;

namespace Pelberia.Common.Multiplayer
{
    /// <summary>
    /// The session's messages: each goes to every player, the sender included, and raises its event
    /// where it arrives; a request for the content space goes to the master, which answers the
    /// requester alone.
    /// </summary>
    [RequireComponent(typeof(PhotonView))]
    public class MultiplayerStateManager : MonoBehaviour
    {
        private static MultiplayerManager _multiplayerManager;

        public event Action<string> PrepareToJumpToRoomEvent;
        public event Action<string> SharedSessionStateChangedEvent;
        public event Action SharedSessionStateRequestedEvent;
        public event Action<string> ContentSpaceStateReceivedEvent;
        public event Action ContentSpaceStateErrorEvent;
        public event Action<string> ContentSpaceNameChangedEvent;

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

        public void RequestContentSpaceState() =>
            GetComponent<PhotonView>().RPC(nameof(RpcContentSpaceStateRequested), RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);

        public void SendContentSpaceNameChanged(string name) =>
            GetComponent<PhotonView>().RPC(nameof(RpcContentSpaceNameChanged), RpcTarget.All, name);

        /// <summary>
        /// The master answers with its space as a file, or with an error while it has none loaded.
        /// </summary>
        [PunRPC]
        private void RpcContentSpaceStateRequested(int actorNumber)
        {
            var manager = MonoSingleton<ContentSpaceManager>.SafeInstance;
            var requester = PhotonNetwork.LocalPlayer.Get(actorNumber);
            if (manager == null || manager.ActiveContentSpace == null
                || manager.State.LoadState.Value != ContentSpaceManagerState.SpaceLoadState.Loaded)
            {
                GetComponent<PhotonView>().RPC(nameof(RpcContentSpaceStateError), requester);
                return;
            }
            GetComponent<PhotonView>().RPC(nameof(RpcContentSpaceState), requester, manager.ActiveContentSpace.ToJson());
        }

        [PunRPC]
        private void RpcContentSpaceState(string json) => ContentSpaceStateReceivedEvent?.Invoke(json);

        [PunRPC]
        private void RpcContentSpaceStateError() => ContentSpaceStateErrorEvent?.Invoke();

        [PunRPC]
        private void RpcContentSpaceNameChanged(string name) => ContentSpaceNameChangedEvent?.Invoke(name);

        [PunRPC]
        private void RpcPrepareToJumpToRoom(string sessionSpaceId) => PrepareToJumpToRoomEvent?.Invoke(sessionSpaceId);

        [PunRPC]
        private void RpcSharedSessionStateChanged(string json) => SharedSessionStateChangedEvent?.Invoke(json);

        [PunRPC]
        private void RpcSharedSessionStateRequested() => SharedSessionStateRequestedEvent?.Invoke();
    }
}
