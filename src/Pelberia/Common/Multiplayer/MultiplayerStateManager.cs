/*
 * Carries the session's shared messages over this object's PhotonView. Each send or request method
 * makes one RPC, and the matching private Rpc method raises an event on the receiving client.
 * Messages sent to all reach the sender too, so listeners there also see their own messages.
 * Requests to the master include the asker's actor number, which the master uses to answer that
 * player alone. The static lookups find the scene's objects once and keep them until those objects
 * are destroyed.
 */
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
        private static MultiplayerStateManager _instance;

        public event Action<string> PrepareToJumpToRoomEvent;
        public event Action<string> SharedSessionStateChangedEvent;
        public event Action SharedSessionStateRequestedEvent;
        public event Action<string> ContentSpaceStateReceivedEvent;
        public event Action ContentSpaceStateErrorEvent;
        public event Action<string> ContentSpaceNameChangedEvent;
        public event Action<byte[]> AgoraConnectionUpdatedEvent;
        /// <summary>
        /// On the master: the browser's root, the role asked for, the asking player, the address.
        /// </summary>
        public event Action<GameObject, int, int, string> RequestActiveBrowserRoleEvent;
        public event Action<int> RequestGetActiveBrowserStateEvent;
        public event Action<string, int, int, string, string> UpdateActiveBrowserEvent;
        public event Action<string, string, string> SynchronizeBrowserDataEvent;
        public event Action SetActiveBrowserIdleEvent;

        /// <summary>
        /// The scene's one; null while there is none.
        /// </summary>
        public static MultiplayerStateManager Instance => _instance != null ? _instance : _instance = FindObjectOfType<MultiplayerStateManager>();

        /// <summary>
        /// The scene's one unless set; null while there is none.
        /// </summary>
        public static MultiplayerManager MultiplayerManager
        {
            // Unity treats a destroyed object as null, so a destroyed manager is looked up again.
            // A failed lookup is retried on the next read.
            get => _multiplayerManager != null ? _multiplayerManager : _multiplayerManager = FindObjectOfType<MultiplayerManager>();
            set => _multiplayerManager = value;
        }

        public void SendPrepareToJumpToRoom(string sessionSpaceId) =>
            View.RPC(nameof(RpcPrepareToJumpToRoom), RpcTarget.All, sessionSpaceId);

        /// <summary>
        /// The JSON is passed on unchanged, and every client raises SharedSessionStateChangedEvent
        /// with it.
        /// </summary>
        public void SendSharedSessionStateChangedMessage(string json) =>
            View.RPC(nameof(RpcSharedSessionStateChanged), RpcTarget.All, json);

        /// <summary>
        /// Carries nothing about the asker. Every client, the sender included, raises
        /// SharedSessionStateRequestedEvent.
        /// </summary>
        public void SendSharedSessionStateRequestedMessage() =>
            View.RPC(nameof(RpcSharedSessionStateRequested), RpcTarget.All);

        /// <summary>
        /// Looked up on every call; RequireComponent keeps one on this object.
        /// </summary>
        private PhotonView View => GetComponent<PhotonView>();

        /// <summary>
        /// The local actor number goes along so the master knows who asked.
        /// </summary>
        public void RequestActiveBrowser(string viewerId, int role, string url) =>
            View.RPC(nameof(RpcRequestActiveBrowser), RpcTarget.MasterClient, viewerId, role, PhotonNetwork.LocalPlayer.ActorNumber, url);

        /// <summary>
        /// To every player, or to the target player alone (0: everyone).
        /// </summary>
        public void UpdateActiveBrowserState(string browserId, int role, int activePlayer, int targetPlayer, string url, string title)
        {
            // Sent as one array, which the RPC spreads over RpcUpdateActiveBrowser's five
            // parameters. targetPlayer itself is not sent.
            var arguments = new object[] { browserId, role, activePlayer, url, title };
            if (targetPlayer == 0)
            {
                View.RPC(nameof(RpcUpdateActiveBrowser), RpcTarget.All, arguments);
            }
            else
            {
                // For example, targetPlayer 4 sends only to the player in the current room with
                // actor number 4.
                View.RPC(nameof(RpcUpdateActiveBrowser), PhotonNetwork.LocalPlayer.Get(targetPlayer), arguments);
            }
        }

        /// <summary>
        /// The asker's actor number reaches listeners on the master in the form
        /// UpdateActiveBrowserState takes as its target.
        /// </summary>
        public void GetActiveBrowser() =>
            View.RPC(nameof(RpcGetActiveBrowser), RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);

        public void SynchronizeBrowserData(string browserId, string url, string title) =>
            View.RPC(nameof(RpcSynchronizeBrowserData), RpcTarget.All, browserId, url, title);

        /// <summary>
        /// Tells the others that no browser is active any more.
        /// </summary>
        public void SetActiveBrowserIdle() => View.RPC(nameof(RpcSetActiveBrowserIdle), RpcTarget.Others);

        [PunRPC]
        private void RpcRequestActiveBrowser(string viewerId, int role, int player, string url)
        {
            // viewerId picks a viewer in the content space manager. A viewer without a content
            // object drops the request.
            var browserRoot = MonoSingleton<ContentSpaceManager>.Instance.GetViewer(viewerId).contentObject;
            if (browserRoot != null)
            {
                RequestActiveBrowserRoleEvent?.Invoke(browserRoot, role, player, url);
            }
        }

        [PunRPC]
        private void RpcUpdateActiveBrowser(string browserId, int role, int activePlayer, string url, string title) =>
            UpdateActiveBrowserEvent?.Invoke(browserId, role, activePlayer, url, title);

        [PunRPC]
        private void RpcGetActiveBrowser(int player) => RequestGetActiveBrowserStateEvent?.Invoke(player);

        [PunRPC]
        private void RpcSynchronizeBrowserData(string browserId, string url, string title) => SynchronizeBrowserDataEvent?.Invoke(browserId, url, title);

        [PunRPC]
        private void RpcSetActiveBrowserIdle() => SetActiveBrowserIdleEvent?.Invoke();

        /// <summary>
        /// The viewer's owner lock, on every client: held by that user, or released (null).
        /// </summary>
        public void SendViewerOwnerLock(string viewerId, string userId) =>
            View.RPC(nameof(RpcViewerOwnerLock), RpcTarget.AllBuffered, viewerId, userId);

        [PunRPC]
        private void RpcViewerOwnerLock(string viewerId, string userId)
        {
            // Only a viewer that is a ViewerRoot holds a lock; any other viewer ignores the
            // message.
            if (MonoSingleton<ContentSpaceManager>.Instance.GetViewer(viewerId).viewer is BelvoTo.ContentSystem.Viewers.ViewerRoot root)
            {
                if (userId == null)
                {
                    root.ReleaseOwnerLock();
                }
                else
                {
                    root.SetOwnerLock(userId);
                }
            }
        }

        /// <summary>
        /// The bytes are forwarded unchanged, and the event fires on every client, this one
        /// included.
        /// </summary>
        public void UpdateAgoraConnection(byte[] connectionPackage) =>
            View.RPC(nameof(RpcAgoraConnectionUpdated), RpcTarget.All, connectionPackage);

        /// <summary>
        /// Only the master answers. The reply comes back as ContentSpaceStateReceivedEvent or
        /// ContentSpaceStateErrorEvent.
        /// </summary>
        public void RequestContentSpaceState() =>
            View.RPC(nameof(RpcContentSpaceStateRequested), RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);

        public void SendContentSpaceNameChanged(string name) =>
            View.RPC(nameof(RpcContentSpaceNameChanged), RpcTarget.All, name);

        /// <summary>
        /// The master answers with its space as a file, or with an error while it has none loaded.
        /// </summary>
        [PunRPC]
        private void RpcContentSpaceStateRequested(int actorNumber)
        {
            // SafeInstance may be null, and the space counts only once it is fully loaded. Any
            // missing piece gives the error reply.
            var manager = MonoSingleton<ContentSpaceManager>.SafeInstance;
            var requester = PhotonNetwork.LocalPlayer.Get(actorNumber);
            if (manager == null || manager.ActiveContentSpace == null
                || manager.State.LoadState.Value != ContentSpaceManagerState.SpaceLoadState.Loaded)
            {
                View.RPC(nameof(RpcContentSpaceStateError), requester);
                return;
            }
            // The whole active space goes to the requester as one JSON string.
            View.RPC(nameof(RpcContentSpaceState), requester, manager.ActiveContentSpace.ToJson());
        }

        [PunRPC]
        private void RpcAgoraConnectionUpdated(byte[] connectionPackage) => AgoraConnectionUpdatedEvent?.Invoke(connectionPackage);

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
